/*
 * Records what an update changed so that it can be undone: database names before and after, the
 * application's old and temporary paths and pool, appsettings snapshots, and downloaded package
 * paths. Each Dto class is a mutable mirror of an info class with the same property names, in
 * which derived values are plain strings. The current version given at construction fixes each
 * item's old names and paths. New-version database and application names stay empty until
 * SetAllNewVersion runs.
 */
using OBRIVIA.Updater.Utils;

namespace OBRIVIA.Updater.Models
{
  public class RollbackInfoDto
  {
    public string PhysicalPath { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string NewVersion { get; set; } = string.Empty;
    public UpdaterRequestContext Context { get; set; }
    public UpdaterAction Action { get; set; }
    public ApplicationRollbackDto Application { get; set; } = new();
    public List<AppSettingsRollbackDto> AppSettings { get; set; } = new();
    public Dictionary<string, DatabaseRollbackDto> Databases { get; set; } = new();
    public Dictionary<string, PackageRollbackDto> Packages { get; set; } = new();
  }

  public class DatabaseRollbackDto
  {
    public string MasterConnectionString { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string OldDatabaseName { get; set; } = string.Empty;
    public string NewDatabaseName { get; set; } = string.Empty;
  }

  public class ApplicationRollbackDto
  {
    public string ProjectName { get; set; } = string.Empty;
    public string PoolName { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public string OldPhysicalPath { get; set; } = string.Empty;
    public string TemporaryPhysicalPath { get; set; } = string.Empty;
    public string TemporaryVirtualPath { get; set; } = string.Empty;
    public string TemporaryPoolName { get; set; } = string.Empty;
  }

  public class PackageRollbackDto
  {
    public string Id { get; set; } = string.Empty;
    public string PackagePath { get; set; } = string.Empty;
    public string ExtractedPackagePath { get; set; } = string.Empty;
    public string? ContentPath { get; set; }
  }

  public class AppSettingsRollbackDto
  {
    public string FilePath { get; set; } = string.Empty;
    public string ContentSnapshot { get; set; } = string.Empty;
  }

  public class RollbackInfo
  {
    public string PhysicalPath { get; }
    public string CurrentVersion { get; }
    public string NewVersion { get; set; } = string.Empty;
    public UpdaterRequestContext Context { get; }
    public UpdaterAction Action { get; }
    public Dictionary<string, DatabaseRollbackInfo> Databases { get; set; } = new();
    /// <summary>
    /// The required keyword makes callers set Application and AppSettings in the object
    /// initializer, so SetAllNewVersion can call Application without a null check.
    /// </summary>
    public required ApplicationRollbackInfo Application { get; set; }
    public required List<AppSettingsRollbackInfo> AppSettings { get; set; }
    public Dictionary<string, PackageRollbackInfo> Packages { get; set; } = new();

    public RollbackInfo(
      string physicalPath,
      string currentVersion,
      UpdaterRequestContext context,
      UpdaterAction action)
    {
      PhysicalPath = physicalPath;
      CurrentVersion = currentVersion;
      Context = context;
      Action = action;
    }

    public void SetAllNewVersion(string version)
    {
      // Only NewVersion, each database and the application receive the version; Packages and
      // AppSettings are left unchanged.
      NewVersion = version;

      foreach (var db in Databases.Values)
      {
        db.SetNewVersion(version);
      }

      Application.SetNewVersion(version);
    }
  }

  public class DatabaseRollbackInfo : IRollbackAction
  {
    public string MasterConnectionString { get; }
    public string DatabaseName { get; }
    public string OldDatabaseName { get; }
    public string NewDatabaseName { get; set; } = string.Empty;

    public DatabaseRollbackInfo(string databaseName, string masterConnStr, string currentVersion)
    {
      DatabaseName = databaseName;
      MasterConnectionString = masterConnStr;
      // The old name is fixed here from currentVersion. NewDatabaseName stays empty until
      // SetNewVersion is called.
      OldDatabaseName = OBRIVIA.Updater.Utils.PathUtils.BuildDatabaseName(databaseName, currentVersion);
    }

    public void SetNewVersion(string newVersion)
    {
      // A later call with another version overwrites the new name, and OldDatabaseName is not
      // affected.
      NewDatabaseName = OBRIVIA.Updater.Utils.PathUtils.BuildDatabaseName(DatabaseName, newVersion);
    }
  }

  public class ApplicationRollbackInfo : IRollbackAction
  {
    /// <summary>
    /// Kept so that SetNewVersion can build paths and pool names for the same project and context.
    /// </summary>
    private UpdaterRequestContext _context;
    private string _physicalPath;

    public string ProjectName { get; }
    public string PoolName { get; }
    public string PhysicalPath => _physicalPath;
    public string OldPhysicalPath { get; }
    public string TemporaryPhysicalPath { get; set; } = string.Empty;
    public string TemporaryVirtualPath { get; set; } = string.Empty;
    public string TemporaryPoolName { get; set; } = string.Empty;

    public ApplicationRollbackInfo(string projectName, UpdaterRequestContext context, string physicalPath, string poolName, string currentVersion)
    {
      _context = context;
      _physicalPath = physicalPath;
      ProjectName = projectName;
      PoolName = poolName;
      // Only the old path uses the current version; the temporary path, virtual path and pool name
      // are set by SetNewVersion.
      OldPhysicalPath = OBRIVIA.Updater.Utils.PathUtils.BuildPhysicalPath(projectName, context, physicalPath, currentVersion);
    }

    public void SetNewVersion(string newVersion)
    {
      TemporaryPhysicalPath = OBRIVIA.Updater.Utils.PathUtils.BuildPhysicalPath(ProjectName, _context, _physicalPath, newVersion);
      TemporaryVirtualPath = OBRIVIA.Updater.Utils.PathUtils.BuildVirtualPath(ProjectName, _context, newVersion);
      TemporaryPoolName = OBRIVIA.Updater.Utils.PathUtils.BuildPoolName(ProjectName, _context, newVersion);
    }
  }

  public class AppSettingsRollbackInfo
  {
    public string FilePath { get; set; } = string.Empty;
    public string ContentSnapshot { get; set; } = string.Empty; // BASE64

    /// <summary>
    /// This constructor leaves both values empty, for code that fills them in itself.
    /// </summary>
    public AppSettingsRollbackInfo() { }
    public AppSettingsRollbackInfo(string physicalPath)
    {
      FilePath = OBRIVIA.Updater.Utils.PathUtils.BuildConfigFilePath(physicalPath);
      // The snapshot is read once, at construction. The object must therefore be built before the
      // file changes, so that it holds the content to restore.
      ContentSnapshot = JsonConfigUtils.ReadJsonFileAsBase64(FilePath);
    }
  }

  public class PackageRollbackInfo
  {
    public string Id { get; set; }
    public string PackagePath { get; set; }
    /// <summary>
    /// ExtractedPackagePath starts empty and ContentPath starts as null until the caller sets them
    /// after construction.
    /// </summary>
    public string ExtractedPackagePath { get; set; } = string.Empty;
    public string? ContentPath { get; set; }

    public PackageRollbackInfo(string packageId, string packagePath)
    {
      Id = packageId;
      PackagePath = packagePath;
    }
  }
}
