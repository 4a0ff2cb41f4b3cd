// Stand-in for a SQL Server instance (SQL Server can't run here). A server is the folder that the connection
// string's Data Source names (absolute, or relative to the current directory). Its master database is the
// catalog file master.mdf in that folder: one row per database with its SQLite data file and the logical
// and physical names of its files. Each database is one SQLite file. The work is handed to Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed record DatabaseEntry(long Id, string Name, string DataFile, string DataName, string LogFile, string LogName);

    internal sealed class ServerFolder
    {
        public ServerFolder(string connectionString)
        {
            Path = System.IO.Path.GetFullPath(new SqlConnectionStringBuilder(connectionString).DataSource);
        }

        public string Path { get; }

        /// <summary>Opens a SQLite file without pooling, so that a dropped or replaced file is never reused.</summary>
        public static SqliteConnection OpenFile(string file)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>Opens the catalog; a folder that doesn't exist is a server that can't be reached.</summary>
        public SqliteConnection OpenMaster()
        {
            if (!Directory.Exists(Path))
            {
                throw new SqlException($"A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server '{Path}' was not found or was not accessible.");
            }

            var master = OpenFile(System.IO.Path.Combine(Path, "master.mdf"));
            Execute(master, "CREATE TABLE IF NOT EXISTS databases (name TEXT NOT NULL UNIQUE COLLATE NOCASE, data_file TEXT NOT NULL, data_name TEXT NOT NULL, log_file TEXT NOT NULL, log_name TEXT NOT NULL)");
            return master;
        }

        public DatabaseEntry? Find(string name)
        {
            using var master = OpenMaster();
            using var command = Command(master, "SELECT rowid, name, data_file, data_name, log_file, log_name FROM databases WHERE name = $p0", name);
            using var reader = command.ExecuteReader();
            return reader.Read() ? new DatabaseEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5)) : null;
        }

        public DatabaseEntry Get(string name) =>
            Find(name) ?? throw new SqlException($"Database '{name}' does not exist. Make sure that the name is entered correctly.");

        /// <summary>Registers a database whose data file is in place; a file that another database uses can't be taken.</summary>
        public void Add(string name, string dataFile, string dataName, string logFile, string logName)
        {
            using var master = OpenMaster();
            using var command = Command(master, "SELECT name FROM databases WHERE data_file = $p0 OR log_file = $p0 OR data_file = $p1 OR log_file = $p1", dataFile, logFile);
            if (command.ExecuteScalar() is string owner)
            {
                throw new SqlException($"The file '{dataFile}' cannot be overwritten. It is being used by database '{owner}'.");
            }

            Execute(master, "INSERT INTO databases VALUES ($p0, $p1, $p2, $p3, $p4)", name, dataFile, dataName, logFile, logName);
        }

        public void Rename(string name, string newName) => Update("name", Get(name).Name, newName);

        public void RenameFile(string name, string column, string newLogicalName) => Update(column, Get(name).Name, newLogicalName);

        public void Drop(string name)
        {
            var entry = Get(name);
            Update(null, entry.Name, null);
            File.Delete(entry.DataFile);
        }

        private void Update(string? column, string name, string? value)
        {
            using var master = OpenMaster();
            Execute(master, column == null ? "DELETE FROM databases WHERE name = $p0" : $"UPDATE databases SET {column} = $p1 WHERE name = $p0", name, value);
        }

        internal static int Execute(SqliteConnection connection, string sql, params object?[] values)
        {
            using var command = Command(connection, sql, values);
            return command.ExecuteNonQuery();
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, params object?[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue($"$p{i}", values[i] ?? DBNull.Value);
            }

            return command;
        }
    }
}
