/*
 * Describes one database the updater works on, built from a named connection string. On first use
 * it derives the database name, a connection string to master, an SMO Server on that master
 * connection, and a file backup device. Derived values are cached in fields, so later reads reuse
 * the first result.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace OBRIVIA.Updater.Models
{
  public class DatabaseModel
  {
    private string _databaseName;
    private string _masterConnection;
    private Server _server;
    private BackupDeviceItem _backup;
    private readonly string _connectionName;
    private readonly string _dacpacName;
    private readonly string _connectionString;
    private readonly bool _shouldUpdateDatabase;
    private readonly bool _shouldCreateBackup;
    private readonly bool _isConfigurationDatabase;
    private readonly DateTime _startedAt;

    public DatabaseModel(string connectionName, string dacpacName, string connectionString, bool shouldUpdateDatabase, bool shouldCreateBackup, DateTime startedAt)
    {
      _connectionName = connectionName;
      // Marked as the configuration database only when the connection name is
      // ConfConnectionString, compared without regard to case.
      _isConfigurationDatabase = _connectionName.Equals("ConfConnectionString", StringComparison.OrdinalIgnoreCase);
      _dacpacName = dacpacName;
      _connectionString = connectionString;
      _shouldUpdateDatabase = shouldUpdateDatabase;
      _shouldCreateBackup = shouldCreateBackup;
      _startedAt = startedAt;
    }

    public string ConnectionName => _connectionName;

    public string DacpacName => _dacpacName;

    public string ConnectionString => _connectionString;

    public bool ShouldUpdateDatabase => _shouldUpdateDatabase;

    public bool ShouldCreateBackup => _shouldCreateBackup;

    public bool IsConf => _isConfigurationDatabase;

    public string DatabaseName
    {
      get
      {
        // An empty InitialCatalog is not kept as a cached result, so the string is parsed again on
        // every read until it has a catalog.
        if (string.IsNullOrEmpty(_databaseName))
        {
          SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionString);
          _databaseName = builder.InitialCatalog;
        }
        return _databaseName;
      }
    }

    public string MasterConnectionString
    {
      get
      {
        if (string.IsNullOrEmpty(_masterConnection))
        {
          SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionString);
          // Keeps the server and credentials and replaces only the catalog. For example,
          // Server=db1;Database=Sales becomes Data Source=db1;Initial Catalog=master, because the
          // builder writes keywords in their canonical form.
          builder.InitialCatalog = "master";
          _masterConnection = builder.ConnectionString;
        }
        return _masterConnection;
      }
    }

    public Server ServerInstance
    {
      get
      {
        if (_server == null)
        {
          SqlConnection conn = new SqlConnection(MasterConnectionString);
          // The Server is created once and shared by every later reader of this model, and it
          // always connects to master rather than to the database itself.
          _server = new Server(new ServerConnection(conn));
        }

        return _server;
      }
    }

    /// <summary>
    /// Recomputed on each read from the database name and the start time given to the constructor.
    /// </summary>
    public string BackupFileName => OBRIVIA.Updater.Utils.PathUtils.BuildBackupFileName(DatabaseName, _startedAt);
    
    public BackupDeviceItem Backup
    {
      get
      {
        // The device takes the BackupFileName as of its first access, and later reads return that
        // same device.
        if (_backup == null)
        {
          _backup = new BackupDeviceItem(BackupFileName, DeviceType.File);
        }
        return _backup;
      }
    }
  }
}
