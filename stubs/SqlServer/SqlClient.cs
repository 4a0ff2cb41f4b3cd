// Stand-in for Microsoft.Data.SqlClient against the SQL Server stand-in (SQL Server can't run here).
// Server-level statements (ALTER DATABASE ... SET SINGLE_USER/MULTI_USER, DROP DATABASE, the rename batch)
// are carried out on the server's files; every other statement runs in SQLite on the connection's database,
// where DB_ID(name) looks the name up in the server's catalog. Columns declared bit come back as bool.
// A stored procedure's body is SQLite SQL kept in its database's table sys_procedures(name, definition);
// a table-valued parameter becomes a temp table named after it; the return value is what the last SELECT returns.
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        private static readonly Dictionary<string, string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Data Source"] = "Data Source", ["Server"] = "Data Source", ["Address"] = "Data Source", ["Addr"] = "Data Source",
            ["Network Address"] = "Data Source", ["Initial Catalog"] = "Initial Catalog", ["Database"] = "Initial Catalog",
        };

        /// <summary>Reads a connection string, keeping each keyword as written but for the synonyms of the two read here.</summary>
        public SqlConnectionStringBuilder(string? connectionString)
        {
            var parsed = new DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (string key in parsed.Keys)
            {
                string written = Regex.Match(connectionString!, $@"(?:^|;)\s*({Regex.Escape(key)})\s*=", RegexOptions.IgnoreCase).Groups[1].Value;
                this[Keywords.GetValueOrDefault(key, written is "" ? key : written)] = parsed[key];
            }
        }

        public string DataSource
        {
            get => TryGetValue("Data Source", out var value) ? value.ToString()! : "";
            set => this["Data Source"] = value;
        }

        public string InitialCatalog
        {
            get => TryGetValue("Initial Catalog", out var value) ? value.ToString()! : "";
            set => this["Initial Catalog"] = value;
        }
    }

    public sealed class SqlConnection(string connectionString) : IDisposable
    {
        public string ConnectionString { get; } = connectionString;

        internal ServerFolder Server { get; } = new(connectionString);

        internal SqliteConnection? Sqlite { get; private set; }

        /// <summary>Opens the database the connection string names; master, or none, is the server's catalog.</summary>
        public void Open() => SqlException.Map(() =>
        {
            string database = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            Sqlite = database is "" || database.Equals("master", StringComparison.OrdinalIgnoreCase)
                ? Server.OpenMaster()
                : ServerFolder.OpenFile((Server.Find(database) ?? throw new SqlException($"Cannot open database \"{database}\" requested by the login. The login failed.")).DataFile);
            Sqlite.CreateFunction("DB_ID", (string name) => Server.Find(name)?.Id);
            return 0;
        });

        /// <summary>
        /// This runs synchronously and returns an already completed task, unlike SqlClient.
        /// </summary>
        public Task OpenAsync()
        {
            Open();
            return Task.CompletedTask;
        }

        public SqlCommand CreateCommand() => new("", this);

        public void Dispose() => Sqlite?.Dispose();
    }

    public sealed class SqlTransaction
    {
        internal SqlTransaction(SqlConnection connection) => Connection = connection;

        public SqlConnection Connection { get; }
    }

    public sealed class SqlCommand(string cmdText, SqlConnection connection) : IDisposable
    {
        private static readonly Regex AlterDatabase = new(@"^\s*ALTER DATABASE \[((?:[^\]]|\]\])+)\] SET (SINGLE_USER|MULTI_USER)\b", RegexOptions.IgnoreCase);
        private static readonly Regex DropDatabase = new(@"^\s*DROP DATABASE \[((?:[^\]]|\]\])+)\]\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex RenameBatch = new(@"\bMODIFY NAME\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// The transaction is ignored, so statements are neither grouped nor rolled back, unlike
        /// SqlClient.
        /// </summary>
        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction? transaction) : this(cmdText, connection) { }

        public string CommandText { get; set; } = cmdText;

        public CommandType CommandType { get; set; } = CommandType.Text;

        public SqlParameterCollection Parameters { get; } = [];

        public int ExecuteNonQuery() => Execute(command =>
        {
            using var reader = command.ExecuteReader();
            SetReturnValue(reader);
            return reader.RecordsAffected;
        });

        /// <summary>
        /// This runs synchronously, unlike SqlClient.
        /// </summary>
        public Task<int> ExecuteNonQueryAsync() => Task.FromResult(ExecuteNonQuery());

        public object? ExecuteScalar() => Execute(command =>
        {
            using var reader = command.ExecuteReader();
            return reader.Read() ? Value(reader, 0) : null;
        });

        public void Dispose() { }

        /// <summary>Loads the rows of the statement's first result into the table.</summary>
        internal int Fill(DataTable dataTable) => Execute(command =>
        {
            using var reader = command.ExecuteReader();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Every column except bit is typed object, whereas SqlClient types each column
                // from its SQL type.
                dataTable.Columns.Add(reader.GetName(i), IsBit(reader, i) ? typeof(bool) : typeof(object));
            }

            while (reader.Read())
            {
                dataTable.Rows.Add([.. Enumerable.Range(0, reader.FieldCount).Select(i => Value(reader, i))]);
            }

            return dataTable.Rows.Count;
        });

        private T Execute<T>(Func<SqliteCommand, T> run) => SqlException.Map(() =>
        {
            if (ServerStatement() is int done)
            {
                return (T)(object)done;
            }

            var sqlite = connection.Sqlite ?? throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            using var command = sqlite.CreateCommand();
            command.CommandText = CommandType == CommandType.StoredProcedure ? ProcedureBody(sqlite) : CommandText;
            foreach (var parameter in Parameters.Where(p => p.Direction == ParameterDirection.Input))
            {
                if (parameter.Value is DataTable table)
                {
                    CreateTempTable(sqlite, parameter.ParameterName.TrimStart('@'), table);
                }
                else
                {
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                }
            }

            return run(command);
        });

        /// <summary>Carries out the statements that act on the server's databases rather than inside one; null for any other.</summary>
        private int? ServerStatement()
        {
            Match match;
            if ((match = AlterDatabase.Match(CommandText)).Success)
            {
                // SINGLE_USER and MULTI_USER only check here that the database exists; no user
                // mode changes and no connections are closed.
                _ = connection.Server.Get(match.Groups[1].Value.Replace("]]", "]"));
            }
            else if ((match = DropDatabase.Match(CommandText)).Success)
            {
                connection.Server.Drop(match.Groups[1].Value.Replace("]]", "]"));
            }
            else if (RenameBatch.IsMatch(CommandText))
            {
                // The batch text is never run. The parameters @pCurrent and @pTarget must both be
                // present, or First throws. The rename happens only when the target name is free
                // and the current database exists. Otherwise the statement still returns -1 and
                // makes no change.
                string current = (string)Parameters.First(p => p.ParameterName == "@pCurrent").Value!;
                string target = (string)Parameters.First(p => p.ParameterName == "@pTarget").Value!;
                if (connection.Server.Find(target) == null && connection.Server.Find(current) != null)
                {
                    connection.Server.Rename(current, target);
                }
            }
            else
            {
                return null;
            }

            return -1;
        }

        private string ProcedureBody(SqliteConnection sqlite)
        {
            // The schema part is dropped. For example, "[dbo].[Load]" looks up only "Load".
            string name = CommandText.Split('.').Last().Trim('[', ']');
            using var command = ServerFolder.Command(sqlite, "SELECT definition FROM sys_procedures WHERE name = $p0", name);
            return command.ExecuteScalar() as string ?? throw new SqlException($"Could not find stored procedure '{CommandText}'.");
        }

        private static void CreateTempTable(SqliteConnection sqlite, string name, DataTable table)
        {
            static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
            var columns = table.Columns.Cast<DataColumn>().ToArray();
            ServerFolder.Execute(sqlite, $"CREATE TEMP TABLE {Quote(name)} ({string.Join(", ", columns.Select(c => Quote(c.ColumnName)))})");
            string insert = $"INSERT INTO temp.{Quote(name)} VALUES ({string.Join(", ", columns.Select((_, i) => $"$p{i}"))})";
            foreach (DataRow row in table.Rows)
            {
                ServerFolder.Execute(sqlite, insert, row.ItemArray);
            }
        }

        /// <summary>Gives the return value parameter what the last SELECT returned (0 when none did).</summary>
        private void SetReturnValue(SqliteDataReader reader)
        {
            object? last = null;
            do
            {
                last = reader.Read() ? Value(reader, 0) : last;
            }
            while (reader.NextResult());

            // Only ReturnValue parameters get a value back. SqlClient also fills Output and
            // InputOutput parameters, but these are never sent or set here.
            foreach (var parameter in Parameters.Where(p => p.Direction == ParameterDirection.ReturnValue))
            {
                // When no SELECT returned a row, the return value is 0. For example, a last SELECT
                // that returns 5 sets 5.
                parameter.Value = Convert.ToInt32(last ?? 0);
            }
        }

        private static bool IsBit(SqliteDataReader reader, int ordinal) =>
            reader.GetDataTypeName(ordinal).Equals("bit", StringComparison.OrdinalIgnoreCase);

        private static object Value(SqliteDataReader reader, int ordinal) =>
            reader.IsDBNull(ordinal) ? DBNull.Value : IsBit(reader, ordinal) ? reader.GetBoolean(ordinal) : reader.GetValue(ordinal);
    }

    public sealed class SqlParameter
    {
        public string ParameterName { get; set; } = "";

        public SqlDbType SqlDbType { get; set; }

        public int Size { get; set; }

        public string TypeName { get; set; } = "";

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public object? Value { get; set; }
    }

    public sealed class SqlParameterCollection : Collection<SqlParameter>
    {
        public new SqlParameter Add(SqlParameter value)
        {
            base.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) =>
            Add(new SqlParameter { ParameterName = parameterName, SqlDbType = sqlDbType, Size = size });

        public SqlParameter AddWithValue(string parameterName, object value) =>
            Add(new SqlParameter { ParameterName = parameterName, Value = value });
    }

    public sealed class SqlDataAdapter(SqlCommand selectCommand) : IDisposable
    {
        public int Fill(DataTable dataTable) => selectCommand.Fill(dataTable);

        public void Dispose() { }
    }

    public sealed class SqlError(string message)
    {
        public string Message { get; } = message;
    }

    public sealed class SqlException : DbException
    {
        internal SqlException(string message, Exception? innerException = null) : base(message, innerException) { }

        /// <summary>Runs the work and reports SQLite's errors as SQL Server's.</summary>
        internal static T Map<T>(Func<T> work)
        {
            try
            {
                return work();
            }
            catch (SqliteException ex)
            {
                // The SqlException made here has only a message and inner exception, with none of
                // the error number or Errors details that SqlClient fills in.
                throw new SqlException(ex.Message, ex);
            }
        }
    }
}
