// Stand-in for SQL Server Management Objects (SMO) against the SQL Server stand-in (SQL Server can't run here).
// Server reads the catalog of the server's folder; Backup copies a database's SQLite file to its backup device's
// file under BackupDirectory, with a header of its logical file names; Restore creates or replaces a database
// from that file at the relocated physical names. Only the members the updater calls are here.
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public sealed class ServerConnection(SqlConnection sqlConnection)
    {
        public SqlConnection SqlConnectionObject { get; } = sqlConnection;
    }

    public sealed class ServerMessageEventArgs(SqlError error) : EventArgs
    {
        public SqlError Error { get; } = error;
    }

    public delegate void ServerMessageEventHandler(object sender, ServerMessageEventArgs e);
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum BackupActionType { Database }

    public enum BackupCompressionOptions { On }

    public enum BackupTruncateLogType { Truncate }

    public enum DeviceType { File }

    public sealed class Server(ServerConnection serverConnection)
    {
        internal ServerFolder Folder { get; } = new(serverConnection.SqlConnectionObject.ConnectionString);

        public DatabaseCollection Databases => new(Folder);

        /// <summary>
        /// Unlike SMO, which reports the configured backup folder, this creates and returns the
        /// Backup subfolder of the server folder.
        /// </summary>
        public string BackupDirectory => Directory.CreateDirectory(Path.Combine(Folder.Path, "Backup")).FullName;

        public string DefaultFile => Folder.Path;

        public void KillDatabase(string database) => Folder.Drop(database);
    }

    public sealed class DatabaseCollection
    {
        private readonly ServerFolder _folder;

        internal DatabaseCollection(ServerFolder folder) => _folder = folder;

        public Database? this[string name] => _folder.Find(name) is { } entry ? new Database(_folder, entry) : null;

        public bool Contains(string name) => _folder.Find(name) != null;

        /// <summary>Nothing to reload: every lookup reads the catalog.</summary>
        public void Refresh() { }
    }

    public sealed class Database
    {
        internal Database(ServerFolder folder, DatabaseEntry entry)
        {
            // Always one file group holding one data file, plus one log file, where SQL Server
            // databases may have several.
            FileGroups = [new FileGroup([new DataFile(folder, entry.Name, entry.DataName)])];
            LogFiles = [new LogFile(folder, entry.Name, entry.LogName)];
        }

        public List<FileGroup> FileGroups { get; }

        public List<LogFile> LogFiles { get; }
    }

    public sealed class FileGroup
    {
        internal FileGroup(List<DataFile> files) => Files = files;

        public List<DataFile> Files { get; }
    }

    public abstract class DatabaseFile
    {
        private readonly ServerFolder _folder;
        private readonly string _database;
        private readonly string _column;

        internal DatabaseFile(ServerFolder folder, string database, string name, string column)
        {
            (_folder, _database, _column, Name) = (folder, database, column, name);
        }

        /// <summary>The logical file name.</summary>
        public string Name { get; private set; }

        public void Rename(string newName)
        {
            _folder.RenameFile(_database, _column, newName);
            Name = newName;
        }
    }

    public sealed class DataFile : DatabaseFile
    {
        internal DataFile(ServerFolder folder, string database, string name) : base(folder, database, name, "data_name") { }
    }

    public sealed class LogFile : DatabaseFile
    {
        internal LogFile(ServerFolder folder, string database, string name) : base(folder, database, name, "log_name") { }
    }

    public sealed class BackupDeviceItem(string name, DeviceType deviceType)
    {
        public string Name { get; } = name;

        public DeviceType DeviceType { get; } = deviceType;
    }

    public sealed class BackupDeviceList : List<BackupDeviceItem>;

    public sealed class RelocateFile
    {
        public string LogicalFileName { get; set; } = "";

        public string PhysicalFileName { get; set; } = "";
    }

    public sealed class PercentCompleteEventArgs(int percent) : EventArgs
    {
        public int Percent { get; } = percent;
    }

    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    public abstract class BackupRestoreBase
    {
        public string Database { get; set; } = "";

        public BackupDeviceList Devices { get; } = [];

        public event PercentCompleteEventHandler? PercentComplete;

        public event ServerMessageEventHandler? Complete;

        /// <summary>The file of the (first) device; a relative name is in the server's backup directory.</summary>
        internal string DevicePath(Server server) => Path.Combine(server.BackupDirectory, Devices[0].Name);

        internal void Completed(string message)
        {
            // Reported once at 100, where SMO raises PercentComplete at each
            // PercentCompleteNotification step.
            PercentComplete?.Invoke(this, new PercentCompleteEventArgs(100));
            Complete?.Invoke(this, new ServerMessageEventArgs(new SqlError(message)));
        }
    }

    public sealed class Backup : BackupRestoreBase
    {
        public BackupActionType Action { get; set; }

        public string BackupSetDescription { get; set; } = "";

        public string BackupSetName { get; set; } = "";

        public BackupCompressionOptions CompressionOption { get; set; }

        public bool Incremental { get; set; }

        public BackupTruncateLogType LogTruncation { get; set; }

        /// <summary>
        /// Compression, incremental, log truncation and backup set names are ignored: this always
        /// writes a full copy over the device file, where SQL Server appends a backup set unless
        /// told to initialize the media.
        /// </summary>
        public void SqlBackup(Server srv)
        {
            var entry = srv.Folder.Get(Database);
            string file = DevicePath(srv);
            File.Copy(entry.DataFile, file, true);
            using (var backup = ServerFolder.OpenFile(file))
            {
                ServerFolder.Execute(backup, "CREATE TABLE backup_header AS SELECT $p0 AS data_name, $p1 AS log_name", entry.DataName, entry.LogName);
            }

            Completed($"BACKUP DATABASE successfully processed database '{entry.Name}' to '{file}'.");
        }
    }

    public sealed class Restore : BackupRestoreBase
    {
        public bool NoRecovery { get; set; }

        public bool ReplaceDatabase { get; set; }

        public List<RelocateFile> RelocateFiles { get; } = [];

        /// <summary>
        /// NoRecovery is ignored: the restored database is usable at once instead of being left
        /// restoring.
        /// </summary>
        public void SqlRestore(Server srv)
        {
            string file = DevicePath(srv);
            if (!File.Exists(file))
            {
                throw new SqlException($"Cannot open backup device '{file}'. Operating system error 2(The system cannot find the file specified.).");
            }

            string dataName, logName;
            using (var backup = ServerFolder.OpenFile(file))
            using (var command = ServerFolder.Command(backup, "SELECT data_name, log_name FROM backup_header"))
            {
                using var reader = command.ExecuteReader();
                reader.Read();
                (dataName, logName) = (reader.GetString(0), reader.GetString(1));
            }

            if (srv.Folder.Find(Database) != null)
            {
                if (!ReplaceDatabase)
                {
                    throw new SqlException($"The database '{Database}' already exists. Use WITH REPLACE to overwrite it.");
                }

                srv.Folder.Drop(Database);
            }

            // A file that isn't relocated goes to DefaultFile, named after the database, where SQL
            // Server would restore it to the physical path recorded in the backup.
            string Relocated(string logicalName, string defaultName) =>
                RelocateFiles.FirstOrDefault(f => f.LogicalFileName == logicalName)?.PhysicalFileName ?? Path.Combine(srv.DefaultFile, defaultName);
            string dataFile = Relocated(dataName, Database + ".mdf");
            string logFile = Relocated(logName, Database + "_log.ldf");

            srv.Folder.Add(Database, dataFile, dataName, logFile, logName);
            File.Copy(file, dataFile, true);
            using (var restored = ServerFolder.OpenFile(dataFile))
            {
                ServerFolder.Execute(restored, "DROP TABLE backup_header");
            }

            Completed($"RESTORE DATABASE successfully processed database '{Database}' from '{file}'.");
        }
    }
}
