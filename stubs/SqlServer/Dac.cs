// Stand-in for DacFx (Microsoft.SqlServer.Dac) against the SQL Server stand-in (SQL Server can't run here).
// A .dacpac is a zip; its schema model is SQL Server's and is not compared here. Deploy creates the target
// database when it is absent and runs the package's predeploy.sql and postdeploy.sql parts, SQLite SQL, with
// each $(Variable) taken from SqlCommandVariableValues. Only the members the updater calls are here.
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Microsoft.SqlServer.Dac
{
    public enum DacSchemaModelStorageType { Memory }

    public enum DacOperationStatus { Running, Completed, Faulted }

    public sealed class DacPackage : IDisposable
    {
        private DacPackage(string name, string preDeploy, string postDeploy) => (Name, PreDeploy, PostDeploy) = (name, preDeploy, postDeploy);

        internal string Name { get; }

        internal string PreDeploy { get; }

        internal string PostDeploy { get; }

        /// <summary>
        /// Load has already read both scripts and closed the zip, so this Dispose has nothing to
        /// release.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// modelStorageType is ignored, and no schema model is read or checked, whereas DacFx loads
        /// the package's model.
        /// </summary>
        public static DacPackage Load(string fileName, DacSchemaModelStorageType modelStorageType)
        {
            using var zip = ZipFile.OpenRead(fileName);
            string Part(string name)
            {
                var entry = zip.GetEntry(name);
                if (entry == null) return "";
                using var reader = new StreamReader(entry.Open());
                return reader.ReadToEnd();
            }

            return new DacPackage(Path.GetFileNameWithoutExtension(fileName), Part("predeploy.sql"), Part("postdeploy.sql"));
        }
    }

    public sealed class DacDeployOptions
    {
        public string AdditionalDeploymentContributorArguments { get; set; } = "";

        public string AdditionalDeploymentContributors { get; set; } = "";

        public bool BlockOnPossibleDataLoss { get; set; } = true;

        public bool CreateNewDatabase { get; set; }

        public bool DropDmlTriggersNotInSource { get; set; } = true;

        public bool GenerateSmartDefaults { get; set; }

        public bool IncludeCompositeObjects { get; set; }

        public IDictionary<string, string> SqlCommandVariableValues { get; } = new Dictionary<string, string>();

        public bool VerifyDeployment { get; set; } = true;
    }

    public sealed class DacMessage(string message)
    {
        public string Message { get; } = message;

        public override string ToString() => Message;
    }

    public sealed class DacMessageEventArgs(DacMessage message) : EventArgs
    {
        public DacMessage Message { get; } = message;
    }

    public sealed class DacProgressEventArgs(string message, DacOperationStatus status) : EventArgs
    {
        public string Message { get; } = message;

        public DacOperationStatus Status { get; } = status;
    }

    public sealed class DacServices(string connectionString)
    {
        private readonly ServerFolder _server = new(connectionString);

        public event EventHandler<DacMessageEventArgs>? Message;

        public event EventHandler<DacProgressEventArgs>? ProgressChanged;

        /// <summary>Describes what Deploy will do: the database it creates, if any, and the scripts it runs.</summary>
        public string GenerateDeployReport(DacPackage package, string targetDatabaseName, DacDeployOptions? options = null)
        {
            options ??= new DacDeployOptions();
            string action = _server.Find(targetDatabaseName) == null ? "Create" : "Update";
            return $"-- {action} database [{targetDatabaseName}] from package {package.Name}{Environment.NewLine}" +
                $"-- predeploy.sql{Environment.NewLine}{Script(package.PreDeploy, options)}{Environment.NewLine}" +
                $"-- postdeploy.sql{Environment.NewLine}{Script(package.PostDeploy, options)}{Environment.NewLine}";
        }

        public void Deploy(DacPackage package, string targetDatabaseName, bool upgradeExisting = false, DacDeployOptions? options = null)
        {
            options ??= new DacDeployOptions();
            string operation = $"Deploying package {package.Name} to [{targetDatabaseName}]";
            ProgressChanged?.Invoke(this, new DacProgressEventArgs(operation, DacOperationStatus.Running));
            try
            {
                bool exists = _server.Find(targetDatabaseName) != null;
                // DacFx raises DacServicesException in this case; this stub throws
                // InvalidOperationException.
                if (exists && !upgradeExisting)
                {
                    throw new InvalidOperationException($"The database '{targetDatabaseName}' already exists and upgradeExisting is false.");
                }

                if (!exists)
                {
                    Message?.Invoke(this, new DacMessageEventArgs(new DacMessage($"Creating database [{targetDatabaseName}]")));
                    string dataFile = Path.Combine(_server.Path, targetDatabaseName + ".mdf");
                    _server.Add(targetDatabaseName, dataFile, targetDatabaseName, Path.Combine(_server.Path, targetDatabaseName + "_log.ldf"), targetDatabaseName + "_log");
                    ServerFolder.OpenFile(dataFile).Dispose();
                }

                var target = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = targetDatabaseName };
                using var connection = new SqlConnection(target.ConnectionString);
                connection.Open();
                foreach (var (part, script) in new[] { ("predeploy.sql", package.PreDeploy), ("postdeploy.sql", package.PostDeploy) }.Where(p => p.Item2.Trim() != ""))
                {
                    Message?.Invoke(this, new DacMessageEventArgs(new DacMessage($"Running {part}")));
                    new SqlCommand(Script(script, options), connection).ExecuteNonQuery();
                }

                ProgressChanged?.Invoke(this, new DacProgressEventArgs(operation, DacOperationStatus.Completed));
            }
            catch (Exception ex)
            {
                ProgressChanged?.Invoke(this, new DacProgressEventArgs($"{operation}: {ex.Message}", DacOperationStatus.Faulted));
                throw;
            }
        }

        private static string Script(string script, DacDeployOptions options) =>
            Regex.Replace(script, @"\$\((\w+)\)", m => options.SqlCommandVariableValues.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
    }
}
