using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Database;
using OBRIVIA.Updater.Models;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Settings = OBRIVIA.Updater.Configuration.Settings;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Provides utility methods for performing various database operations such as backup, restore,
    /// schema comparison, and deployment using SMO and DAC services.
    /// </summary>
    public static class DatabaseUtils
    {
        #region Methods

        /// <summary>
        /// Attempts to create a backup database, restore it under a new name, and delete the original backup file.
        /// </summary>
        /// <param name="model">The model containing database and backup configuration.</param>
        /// <param name="listener">The listener that handles backup and restore events.</param>
        /// <param name="newVersion">The version name used to generate the new database name.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task BackupAndRestoreDB(DatabaseModel model, DatabaseOperationListener listener, string newVersion)
        {
            string newDatabaseName = PathUtils.BuildDatabaseName(model.DatabaseName, newVersion);

            // Cancellation is checked between the long steps so that a cancelled run does not
            // start the next one.
            Settings.Cnf.ThrowIfCancellationRequested();

            listener.CurrentAction(DatabaseAction.BackupDatabase, nameof(BackupAndRestoreDB));
            DatabaseUtils.BackupDB(model, listener);

            Settings.Cnf.ThrowIfCancellationRequested();

            listener.CurrentAction(DatabaseAction.RestoreDatabase, nameof(BackupAndRestoreDB));
            DatabaseUtils.RestoreDB(model, newDatabaseName, listener);

            // The backup file is removed only after both steps succeed. If either step throws, the
            // file stays in the server's backup directory.
            await FileSystemUtils.DeleteFileAsync(Path.Combine(model.ServerInstance.BackupDirectory, model.BackupFileName));
        }

        /// <summary>
        /// Backup the database specified in database model.
        /// </summary>
        /// <param name="model">The model of the database to backup.</param>
        public static void BackupDB(DatabaseModel model, DatabaseOperationListener? listener)
        {
            Backup? backupOperation = null;

            try
            {
                backupOperation = new Backup()
                {
                    Action = BackupActionType.Database,
                    BackupSetDescription = model.DatabaseName,
                    BackupSetName = model.DatabaseName,
                    CompressionOption = BackupCompressionOptions.On,
                    Database = model.DatabaseName,
                    Incremental = false,
                    LogTruncation = BackupTruncateLogType.Truncate
                };

                if (listener != null)
                {
                    backupOperation.PercentComplete += listener.OnPercentComplete;
                    backupOperation.Complete += listener.OnComplete;
                }

                backupOperation.Devices.Add(model.Backup);
                backupOperation.SqlBackup(model.ServerInstance);
                // Detach the device after a successful backup, because RestoreDB attaches the same
                // model.Backup device to its own operation.
                backupOperation.Devices.Remove(model.Backup);
            }
            catch (Exception)
            {
                Settings.Cnf.CancelOperation();
                throw;
            }
            finally
            {
                // Unsubscribe so the listener does not keep receiving events from, or stay
                // referenced by, this SMO operation.
                if (backupOperation != null && listener != null)
                {
                    backupOperation.PercentComplete -= listener.OnPercentComplete;
                    backupOperation.Complete -= listener.OnComplete;
                }
            }
        }

        /// <summary>
        /// Restores a database from a backup to a new name and relocates its data and log files.
        /// </summary>
        /// <param name="model">The model containing source database, backup, and server details.</param>
        /// <param name="newDatabaseName">The name for the restored database.</param>
        /// <param name="listener">The listener that handles operation progress and completion messages.</param>
        /// <exception cref="Exception">Thrown when the restore process fails.</exception>
        public static void RestoreDB(DatabaseModel model, string newDatabaseName, DatabaseOperationListener? listener)
        {
            Restore? restoreOperation = null;

            try
            {
                // The logical file names are read from the source database before the restore,
                // because RelocateFile matches files in the backup by logical name. Only the first
                // file of the first filegroup and the first log file are relocated.
                string dataFileName = model.ServerInstance.Databases[model.DatabaseName].FileGroups[0].Files[0].Name;
                string logFileName = model.ServerInstance.Databases[model.DatabaseName].LogFiles[0].Name;

                // Refresh the cached Databases collection so that Contains sees a database created
                // since the collection was loaded, for example by an earlier run with the same
                // version.
                model.ServerInstance.Databases.Refresh();

                if (model.ServerInstance.Databases.Contains(newDatabaseName))
                {
                    // An existing copy under the target name is killed first, so the restore
                    // always starts from this backup and never merges into a leftover database.
                    model.ServerInstance.KillDatabase(newDatabaseName);
                }

                restoreOperation = new Restore()
                {
                    Database = newDatabaseName,
                    NoRecovery = false,
                    ReplaceDatabase = true
                };

                if (listener != null)
                {
                    restoreOperation.PercentComplete += listener.OnPercentComplete;
                    restoreOperation.Complete += listener.OnComplete;
                }

                restoreOperation.Devices.Add(model.Backup);

                // The new physical files go under the server's default data path. Their names are
                // built from the new name and StartedAt, so they never collide with the source
                // database's files.
                RelocateFile dataFile = new()
                {
                    LogicalFileName = dataFileName,
                    PhysicalFileName = PathUtils.BuildDataFilePath(model.ServerInstance.DefaultFile, newDatabaseName, Settings.Cnf.StartedAt)
                };

                RelocateFile logFile = new()
                {
                    LogicalFileName = logFileName,
                    PhysicalFileName = PathUtils.BuildLogFilePath(model.ServerInstance.DefaultFile, newDatabaseName, Settings.Cnf.StartedAt)
                };

                restoreOperation.RelocateFiles.Add(dataFile);
                restoreOperation.RelocateFiles.Add(logFile);
                restoreOperation.SqlRestore(model.ServerInstance);

                // The collection is cached, so without this refresh the lookups below would not
                // find the database that was just restored.
                model.ServerInstance.Databases.Refresh();

                // The logical names are aligned with the new database name, e.g. "Shop_2_1" and
                // "Shop_2_1_log". The restore keeps the source's logical names, and the next
                // backup and restore of this copy reads these names back.
                if (model.ServerInstance.Databases[newDatabaseName].FileGroups[0].Files[0].Name != newDatabaseName)
                {
                    model.ServerInstance.Databases[newDatabaseName].FileGroups[0].Files[0].Rename(newDatabaseName);
                }

                if (model.ServerInstance.Databases[newDatabaseName].LogFiles[0].Name != newDatabaseName + "_log")
                {
                    model.ServerInstance.Databases[newDatabaseName].LogFiles[0].Rename(newDatabaseName + "_log");
                }

            }
            catch (Exception)
            {
                Settings.Cnf.CancelOperation();
                throw;
            }
            finally
            {
                if (restoreOperation != null && listener != null)
                {
                    restoreOperation.PercentComplete -= listener.OnPercentComplete;
                    restoreOperation.Complete -= listener.OnComplete;
                }
            }
        }

        /// <summary>
        /// Executes a DACPAC deployment process for a given database model, optionally generating a backup
        /// and deploying updates based on the provided version and project information.
        /// </summary>
        /// <param name="model">The database model containing connection and deployment configuration.</param>
        /// <param name="projectName">The name of the project being deployed.</param>
        /// <param name="version">The version of the project to deploy.</param>
        /// <param name="confConnectionString">The connection string of the configuration database.</param>
        /// <param name="listener">An optional listener for monitoring deployment operations.</param>
        /// <exception cref="Exception">Thrown when the deployment process encounters a fatal issue.</exception>
        public static void RunDeploy(DatabaseModel model, string projectName, string packageNamespace, string version, string confConnectionString, DatabaseOperationListener? listener)
        {
            DacServices? dacDeployOperation = null;
            string dacpacDirectory = PathUtils.BuildContentPath(packageNamespace, AvailableNuGetPackages.DATABASE);

            try
            {
                if (!Directory.Exists(dacpacDirectory))
                {
                    throw new Exception($"Dacpac's directory {dacpacDirectory} does not exist.");
                }

                // The conf dacpac is found by scanning the directory. Every other database names
                // its dacpac explicitly.
                string dacpacName = model.IsConf ? DatabaseUtils.GetConfDacpacName(dacpacDirectory) : $"{model.DacpacName}.dacpac";
                string dacpacPath = Path.Combine(dacpacDirectory, dacpacName);

                // This also covers GetConfDacpacName finding nothing: its empty name makes
                // dacpacPath the directory itself, which File.Exists rejects.
                if (!File.Exists(dacpacPath))
                {
                    throw new Exception($"Can't find {model.ConnectionName} dacpac in {dacpacPath}");
                }

                // When a backup was made, or for the conf database, the deploy targets the
                // versioned copy. BuildDatabaseName is given the same version as
                // BackupAndRestoreDB, so this is the copy it restored. Otherwise the deploy
                // updates the database in place.
                string databaseName = (model.ShouldCreateBackup || model.IsConf) ? PathUtils.BuildDatabaseName(model.DatabaseName, version) : model.DatabaseName;
                using DacPackage dacPackage = DacPackage.Load(dacpacPath, DacSchemaModelStorageType.Memory);
                dacDeployOperation = new DacServices(confConnectionString);
                // These paths use projectName rather than databaseName. They reach SQL Server only
                // through the deployment contributor arguments below.
                string dataDbFilePremise = PathUtils.BuildDataFilePath(model.ServerInstance.DefaultFile, projectName, Settings.Cnf.StartedAt);
                string logDbFilePremise = PathUtils.BuildLogFilePath(model.ServerInstance.DefaultFile, projectName, Settings.Cnf.StartedAt);

                DacDeployOptions deployOptions = new DacDeployOptions()
                {
                    AdditionalDeploymentContributorArguments = $"DbCreateDatabaseModifier.MdfFilePath={dataDbFilePremise};DbCreateDatabaseModifier.LdfFilePath={logDbFilePremise}",
                    AdditionalDeploymentContributors = "ObriviaDeploymentContributor.DbCreateDatabaseModifier",
                    BlockOnPossibleDataLoss = true,
                    CreateNewDatabase = false,
                    GenerateSmartDefaults = true,
                    IncludeCompositeObjects = true,
                };

                if (model.IsConf)
                {
                    // SQLCMD variables used by the conf dacpac's scripts. deployOptions is new
                    // here, so each key is added only once.
                    deployOptions.SqlCommandVariableValues.Add("OriginDatabaseName", model.DatabaseName);
                    deployOptions.SqlCommandVariableValues.Add("CurrentDacVersion", version);
                }
                else
                {
                    // For other databases, post-deploy verification is skipped, and DML triggers
                    // absent from the dacpac are kept rather than dropped.
                    deployOptions.VerifyDeployment = false;
                    deployOptions.DropDmlTriggersNotInSource = false;
                }

                if (listener != null)
                {
                    dacDeployOperation.Message += listener.OnMessage;
                    dacDeployOperation.ProgressChanged += listener.OnProcessChanged;
                }

                // The report is generated before the deploy so that a failed deploy can still be
                // written to disk along with the planned changes.
                string deployReportContent = dacDeployOperation.GenerateDeployReport(dacPackage, databaseName, deployOptions);

                try
                {
                    // true = upgrade the existing database with this name.
                    dacDeployOperation.Deploy(dacPackage, databaseName, true, deployOptions);
                }
                catch (Exception)
                {
                    // The failure report goes under the calling application's path. Its name is
                    // built from the target database and StartedAt.
                    string deployLogPath = PathUtils.BuildDeployLogPath(Settings.Cnf.CallingApp.PhysicalPath, databaseName, Settings.Cnf.StartedAt);
                    Directory.CreateDirectory(Path.GetDirectoryName(deployLogPath));
                    File.WriteAllText(deployLogPath, deployReportContent);
                    throw;
                }

                
            }
            catch (Exception ex)
            {
                Settings.Cnf.CancelOperation();

                // DacFx can wrap failures in an AggregateException. Only the first inner exception
                // is rethrown so callers see the underlying cause.
                if (ex is AggregateException)
                {
                    var aggregateEx = ex as AggregateException;

                    if (aggregateEx.InnerException != null)
                    {
                        ex = aggregateEx.InnerException;
                    }
                }

                throw ex;
            }
            finally
            {
                if (dacDeployOperation != null && listener != null)
                {
                    dacDeployOperation.ProgressChanged -= listener.OnProcessChanged;
                    dacDeployOperation.Message -= listener.OnMessage;
                }
            }
        }

        /// <summary>
        /// Locates a database package file in the specified directory by applying filtering rules.
        /// </summary>
        /// <param name="dacpacDirectory">The directory containing .dacpac files.</param>
        /// <returns>A .dacpac file name excluding entries containing '_data' or 'master', or an empty string if none is found.</returns>
        public static string GetConfDacpacName(string dacpacDirectory)
        {
            // Only the top directory is searched. Names containing "_data" or "master" are
            // excluded, and the case is ignored.
            var files = Directory.EnumerateFiles(dacpacDirectory, "*.dacpac", SearchOption.TopDirectoryOnly)
                .Where(f =>
                {
                    var fileName = Path.GetFileName(f);
                    return !fileName.Contains("_data", StringComparison.OrdinalIgnoreCase) &&
                           !fileName.Contains("master", StringComparison.OrdinalIgnoreCase);
                });

            // The result is not sorted. If several files pass the filter, which one is returned
            // depends on enumeration order. If none pass, the result is an empty string.
            return files.Select(Path.GetFileName).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Deletes the specified database by forcing it into single-user mode and executing a drop command.
        /// </summary>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="dbName">The name of the database to delete.</param>
        /// <returns>True if the database was deleted successfully; otherwise, false.</returns>
        public static async Task<bool> DeleteDB(string connString, string dbName)
        {
            // Escape ']' for a bracket-quoted identifier: "a]b" becomes "[a]]b]".
            string quotedName = dbName?.Replace("]", "]]");

            // Single-user with immediate rollback disconnects other sessions, which would
            // otherwise make DROP fail. This method returns true or throws; it never returns
            // false.
            await ExecuteSQLWithRetry(connString, $"ALTER DATABASE [{quotedName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;");
            await ExecuteSQLWithRetry(connString, $"DROP DATABASE [{quotedName}];");

            return true;
        }

        /// <summary>
        /// Checks whether the specified database exists on the SQL Server instance.
        /// </summary>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="dbName">The name of the database to check.</param>
        /// <returns>True if the database exists; otherwise, false.</returns>
        public static async Task<bool> DatabaseExists(string connString, string dbName)
        {
            // Escape single quotes inside the string literal: "O'Brien" becomes 'O''Brien'.
            int exists = await ExecuteScalarWithRetry<int>(connString, $"SELECT CASE WHEN DB_ID('{dbName?.Replace("'", "''")}') IS NULL THEN 0 ELSE 1 END");
            return exists.Equals(1);
        }

        /// <summary>
        /// Renames an existing database to the specified target name using transaction control.
        /// </summary>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="currentDbName">The current name of the database to rename.</param>
        /// <param name="newDbName">The new target name for the database.</param>
        public static async Task RenameDB(string connString, string currentDbName, string newDbName)
        {
            // The script is safe to run more than once, which ExecuteSQLWithRetry may do. If the
            // target already exists or the source is gone, it returns without changes. On failure
            // it puts whichever name exists back into multi-user mode, then rethrows.
            const string sql = @"
            DECLARE @Current sysname = @pCurrent;
            DECLARE @Target  sysname = @pTarget;
            DECLARE @sql nvarchar(max);

            IF DB_ID(@Target) IS NOT NULL or DB_ID(@Current) IS NULL
                RETURN; -- Database already renamed.

            BEGIN TRY
                SET @sql = 
                    N'ALTER DATABASE ' + QUOTENAME(@Current) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;'
                    + N'ALTER DATABASE ' + QUOTENAME(@Current) + N' MODIFY NAME = ' + QUOTENAME(@Target) + N';'
                    + N'ALTER DATABASE ' + QUOTENAME(@Target)  + N' SET MULTI_USER;';
                EXEC(@sql);
            END TRY
            BEGIN CATCH
                DECLARE @sqlCatch nvarchar(max);

                IF DB_ID(@Current) IS NOT NULL
                BEGIN
                    SET @sqlCatch = N'ALTER DATABASE ' + QUOTENAME(@Current) + N' SET MULTI_USER;';
                    EXEC(@sqlCatch);
                END;

                IF DB_ID(@Target) IS NOT NULL
                BEGIN
                    SET @sqlCatch = N'ALTER DATABASE ' + QUOTENAME(@Target) + N' SET MULTI_USER;';
                    EXEC(@sqlCatch);
                END;

                THROW;
            END CATCH;";

            await ExecuteSQLWithRetry(connString, sql, cmd =>
            {
                // 128 matches the length of sysname, the type the script declares for both names.
                cmd.Parameters.Add("@pCurrent", SqlDbType.NVarChar, 128).Value = currentDbName;
                cmd.Parameters.Add("@pTarget", SqlDbType.NVarChar, 128).Value = newDbName;
            });
        }

        /// <summary>
        /// Executes a SQL query with retry logic and returns the result as a DataTable.
        /// </summary>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="sql">The SQL query to execute.</param>
        /// <param name="parameters">Optional parameters to include in the query command.</param>
        /// <returns>The result of the query as a DataTable.</returns>
        public static async Task<DataTable> ExecuteQueryWithRetry(string connString, string sql, Dictionary<string, object>? parameters = null)
        {
            int retryAttempt = 0;
            StringBuilder traceBuilder = new StringBuilder();
            DataTable resultTable;

            // IOOperationAttempts counts retries, not total tries. For example, with 3, the query
            // runs up to 4 times with 3 delays in between. Cancellation is checked before every
            // try.
            while (true)
            {
                Settings.Cnf.ThrowIfCancellationRequested();

                try
                {
                    using SqlConnection sqlCn = new SqlConnection(connString);
                    sqlCn.Open();

                    using SqlCommand cmd = new SqlCommand(sql, sqlCn);

                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            // A null value is sent as DBNull, because AddWithValue cannot infer a
                            // type from null.
                            cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                        }
                    }

                    using SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    DataTable dataTable = new DataTable();
                    adapter.Fill(dataTable);

                    resultTable = dataTable;
                    break;
                }
                catch (Exception ex) when (retryAttempt < Settings.Cnf.IOOperationAttempts)
                {
                    retryAttempt++;
                    traceBuilder.AppendLine($"[Retry {retryAttempt}/{Settings.Cnf.IOOperationAttempts}] Failed to execute query '{sql}': {ex.Message}");
                    await Task.Delay(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    traceBuilder.AppendLine($"Maximum retry attempts reached({Settings.Cnf.IOOperationAttempts}) while executing SQL '{sql}': {ex.Message}");
                    string trace = traceBuilder.ToString();
                    string trcMsj = string.IsNullOrEmpty(trace) ? ex.Message : Environment.NewLine + trace + ex.Message;

                    throw new Exception($"Failed to execute QUERY '{sql}'.{Environment.NewLine}Details: {trcMsj}", ex);
                }
            }

            return resultTable;
        }

        /// <summary>
        /// Inserts data into a table using the specified SQL insert statement and parameter values with retry logic,
        /// supporting optional transactions.
        /// </summary>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="sql">The SQL insert command to execute.</param>
        /// <param name="parameters">The parameters to include in the insert command.</param>
        /// <param name="transaction">An optional SQL transaction context to use for the operation.</param>
        public static async Task ExecuteInsertWithRetry(string connString, string sql, Dictionary<string, object> parameters, SqlTransaction? transaction = null)
        {
            int retryAttempt = 0;
            StringBuilder traceBuilder = new StringBuilder();

            while (true)
            {
                Settings.Cnf.ThrowIfCancellationRequested();

                try
                {
                    using SqlConnection? ownCn = transaction == null ? new SqlConnection(connString) : null;
                    SqlConnection sqlCn = ownCn ?? transaction!.Connection;

                    ownCn?.Open();

                    using SqlCommand cmd = new SqlCommand(sql, sqlCn, transaction!);

                    foreach (var param in parameters)
                    {
                        cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                    }

                    // Each retry re-runs the whole statement.
                    await cmd.ExecuteNonQueryAsync();

                    break;
                }
                catch (Exception ex) when (retryAttempt < Settings.Cnf.IOOperationAttempts)
                {
                    retryAttempt++;
                    traceBuilder.AppendLine($"[Retry {retryAttempt}/{Settings.Cnf.IOOperationAttempts}] Failed to execute insert '{sql}': {ex.Message}");
                    await Task.Delay(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    traceBuilder.AppendLine($"Maximum retry attempts reached({Settings.Cnf.IOOperationAttempts}) while executing SQL '{sql}': {ex.Message}");
                    string trace = traceBuilder.ToString();
                    string trcMsj = string.IsNullOrEmpty(trace) ? ex.Message : Environment.NewLine + trace + ex.Message;

                    throw new Exception($"Failed to execute INSERT '{sql}'.{Environment.NewLine}Details: {trcMsj}", ex);
                }
            }
        }

        /// <summary>
        /// Executes a SQL command with retry logic and allows optional parameter assignment.
        /// </summary>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="addParameters">An optional action to add parameters to the SQL command.</param>
        private static async Task ExecuteSQLWithRetry(string connString, string sql, Action<SqlCommand>? addParameters = null)
        {
            StringBuilder traceBuilder = new StringBuilder();
            int retryAttempt = 0;

            while (true)
            {
                Settings.Cnf.ThrowIfCancellationRequested();

                try
                {
                    using SqlConnection sqlCn = new SqlConnection(connString);
                    await sqlCn.OpenAsync();

                    using SqlCommand cmd = new SqlCommand(sql, sqlCn);
                    addParameters?.Invoke(cmd);

                    await cmd.ExecuteNonQueryAsync();

                    break;
                }
                catch (Exception ex) when (retryAttempt < Settings.Cnf.IOOperationAttempts)
                {
                    retryAttempt++;
                    traceBuilder.AppendLine($"[Retry {retryAttempt}/{Settings.Cnf.IOOperationAttempts}] Failed to execute SQL '{sql}': {ex.Message}");
                    await Task.Delay(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    traceBuilder.AppendLine($"Maximum retry attempts reached({Settings.Cnf.IOOperationAttempts}) while executing SQL '{sql}': {ex.Message}");
                    string trace = traceBuilder.ToString();
                    string trcMsj = string.IsNullOrEmpty(trace) ? ex.Message : Environment.NewLine + trace + ex.Message;

                    throw new Exception($"Failed to execute SQL '{sql}'.{Environment.NewLine}Details: {trcMsj}", ex);
                }
            }
        }

        /// <summary>
        /// Executes a scalar SQL query with retry logic and returns the scalar result.
        /// </summary>
        /// <typeparam name="T">The expected return type of the scalar query.</typeparam>
        /// <param name="connString">The connection string to the SQL Server instance.</param>
        /// <param name="sql">The SQL command to execute as a scalar query.</param>
        /// <returns>The result of the scalar query cast to type T.</returns>
        private static async Task<T?> ExecuteScalarWithRetry<T>(string connString, string sql)
        {
            StringBuilder traceBuilder = new StringBuilder();
            int retryAttempt = 0;
            T? result;

            while (true)
            {
                Settings.Cnf.ThrowIfCancellationRequested();

                try
                {
                    using SqlConnection sqlCn = new SqlConnection(connString);
                    sqlCn.Open();

                    using SqlCommand cmd = new SqlCommand(sql, sqlCn);
                    object scalarResult = cmd.ExecuteScalar();

                    // A NULL or empty result yields default(T), e.g. 0 for int, which
                    // DatabaseExists reads as "does not exist".
                    if (scalarResult != null && scalarResult != DBNull.Value)
                    {
                        // Convert.ChangeType requires the value to be convertible to T. An int
                        // column read as int converts directly.
                        result = (T)Convert.ChangeType(scalarResult, typeof(T));
                    }
                    else
                    {
                        result = default;
                    }

                    break;
                }
                catch (Exception ex) when (retryAttempt < Settings.Cnf.IOOperationAttempts)
                {
                    retryAttempt++;
                    traceBuilder.AppendLine($"[Retry {retryAttempt}/{Settings.Cnf.IOOperationAttempts}] Failed to execute scalar SQL '{sql}': {ex.Message}");
                    await Task.Delay(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    traceBuilder.AppendLine($"Maximum retry attempts reached({Settings.Cnf.IOOperationAttempts}) while executing scalar SQL '{sql}': {ex.Message}");
                    string trace = traceBuilder.ToString();
                    string trcMsj = string.IsNullOrEmpty(trace) ? ex.Message : Environment.NewLine + trace + ex.Message;

                    throw new Exception($"Failed to execute scalar SQL '{sql}'.{Environment.NewLine}Details: {trcMsj}", ex);
                }
            }

            return result;
        }

        #endregion Methods
    }
}
