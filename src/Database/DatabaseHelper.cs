using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using PostSharp.Patterns.Diagnostics;
using System.Data;

namespace OBRIVIA.Updater.Database;

/// <summary>
/// Provides database-related operations for the Obrivia.NET updater process,
/// including backup, restore, deployment, and switching between active and standby database versions.
/// </summary>
public static class DatabaseHelper
{
    /// <summary>
    /// Holds all loaded database models, keyed by database name.
    /// </summary>
    private static Dictionary<string, DatabaseModel> _dataModels = [];

    /// <summary>
    /// Holds the connection string for the configuration database ("ConfConnectionString").
    /// </summary>
    private static string _confConnectionString = "";

    /// <summary>
    /// Listener instance for logging database operations.
    /// </summary>
    private static DatabaseOperationListener? _databaseLogger = new(Settings.Cnf.Tracker);

    /// <summary>
    /// Prepares all configured databases for an update:
    /// 1. Backs up the current "Active_" database if required.
    /// 2. Restores the standby "Inactive_" database from the latest backup if required.
    /// </summary>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "UpdateDatabases")]
    public static async Task PrepareDatabases()
    {
        // Every public operation in this class is a no-op outside the BACK context;
        // VerifyDatabases returns true there.
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        try
        {
            // Check if cancellation has been requested before proceeding with operations
            Settings.Cnf.ThrowIfCancellationRequested();

            // A forced load rereads the configuration database and rebuilds the rollback's
            // database list for the current version.
            await LoadDataModels(Settings.Cnf.CallingApp.PhysicalPath, UpdateSettings.Cnf.CurrentVersion, UpdateSettings.Cnf.Rollback, true);

            TrackingUtils.Log("Starting database preparation process (backup and restore)...", LogLevel.Information);

            // Selects databases that are both updated and backed up, plus the configuration
            // database. SwitchDatabaseNames and DeleteDownloadedVersionDatabases use the same
            // filter, and LoadDataModels creates rollback entries for the same set.
            List<DatabaseModel> dbs = [.. _dataModels.Values.Where(model => (model.ShouldUpdateDatabase && model.ShouldCreateBackup) || model.IsConf)];

            // This runs alongside NuGetHelper.ObtainUpdateResources in StartOperation, so the new
            // version may not be known yet. Thread.Sleep blocks the thread, and cancellation is
            // the only other way out of the loop.
            while (string.IsNullOrEmpty(UpdateSettings.Cnf.NewVersion))
            {
                Settings.Cnf.ThrowIfCancellationRequested();
                TrackingUtils.Log("waiting a second until the new version is detected...", LogLevel.Warning);
                Thread.Sleep(1000);
            }

            foreach (DatabaseModel model in dbs)
            {
                // Check if cancellation has been requested periodically
                Settings.Cnf.ThrowIfCancellationRequested();

                TrackingUtils.Log($"Backing up and restoring database '{model.DatabaseName}'...", LogLevel.Information);
                // The staged copy is named with NewVersion, which is why the loop above waits for
                // it.
                await DatabaseUtils.BackupAndRestoreDB(model, _databaseLogger, UpdateSettings.Cnf.NewVersion);
            }

            TrackingUtils.Log("Database preparation process completed successfully.", LogLevel.Information);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and swallowed; the caller's WhenAll sees this task as
            // completed.
            TrackingUtils.Log("The databases could not be prepared because the operation was cancelled.", LogLevel.Warning);
        }
        catch (Exception)
        {
            // Cancel the operation using cancellation token
            Settings.Cnf.CancelOperation();
            // Any other failure cancels the shared operation so concurrent tasks stop at their
            // next check, then rethrows.
            throw;
        }
    }

    /// <summary>
    /// Deploys the applicable DACPACs to update databases for the new version.
    /// </summary>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "DeployDatabaseUpdates")]
    public static async Task DeployDatabaseUpdates()
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        _ = Settings.Get<UpdateSettings>();

        try
        {
            // Check if cancellation has been requested before proceeding with operations
            Settings.Cnf.ThrowIfCancellationRequested();

            // Without force, this reuses the models already in memory, or the models file written
            // by the last forced load.
            await LoadDataModels(Settings.Cnf.CallingApp.PhysicalPath, UpdateSettings.Cnf.CurrentVersion);

            // Unlike preparation and switch, this also includes databases that are updated without
            // a backup.
            List<DatabaseModel> dbs = [.. _dataModels.Values.Where(model => model.ShouldUpdateDatabase)];

            TrackingUtils.Log("Starting database update process (apply DACPACs)...", LogLevel.Information);

            foreach (DatabaseModel model in dbs)
            {
                // Check if cancellation has been requested periodically
                Settings.Cnf.ThrowIfCancellationRequested();

                _databaseLogger?.CurrentAction(DatabaseAction.DeployDatabaseDacPac);
                TrackingUtils.Log($"Updating database '{model.DatabaseName}' using DACPAC deployment...", LogLevel.Information);
                DatabaseUtils.RunDeploy(
                    model,
                    Settings.Cnf.ProjectName,
                    UpdateSettings.Cnf.PackageNamespace,
                    UpdateSettings.Cnf.NewVersion,
                    _confConnectionString,
                    _databaseLogger);
            }

            // Deleted only after every DACPAC has been applied. A cancellation or failure earlier
            // leaves the package content in place.
            await FileSystemUtils.DeleteDirectoryAsync(PathUtils.BuildContentPath(UpdateSettings.Cnf.PackageNamespace, AvailableNuGetPackages.DATABASE), true);

            TrackingUtils.Log("Database update process completed successfully.", LogLevel.Information);
        }
        catch (OperationCanceledException)
        {
            TrackingUtils.Log("The new dacpac could not be applied to the databases because the operation was cancelled.", LogLevel.Warning);
        }
        catch (Exception)
        {
            // Cancel the operation using cancellation token
            Settings.Cnf.CancelOperation();
            throw;
        }
    }

    /// <summary>
    /// Switches active and standby database instances by renaming.
    /// </summary>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "SwitchDatabaseNames")]
    public static async Task SwitchDatabaseNames(string version)
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        try
        {
            // Check if cancellation has been requested before proceeding with operations
            Settings.Cnf.ThrowIfCancellationRequested();

            // Not forced: reuses the models loaded by VerifyDatabases or PrepareDatabases, or
            // their saved file.
            await LoadDataModels(Settings.Cnf.CallingApp.PhysicalPath, Settings.Cnf.CurrentVersion);

            TrackingUtils.Log("Starting database version switch process...", LogLevel.Information);

            List<DatabaseModel> dbs = [.. _dataModels.Values.Where(model => (model.ShouldUpdateDatabase && model.ShouldCreateBackup) || model.IsConf)];

            // Databases are switched one at a time. A failure partway leaves the earlier ones
            // already switched.
            foreach (DatabaseModel model in dbs)
            {
                // Check if cancellation has been requested periodically
                Settings.Cnf.ThrowIfCancellationRequested();

                // The active database moves to a name built from the current version, and the copy
                // built from `version` takes over the plain name. Step 2 must free the plain name
                // before step 3 can use it.
                string backupDatabaseName = PathUtils.BuildDatabaseName(model.DatabaseName, Settings.Cnf.CurrentVersion);
                string newDatabaseName = PathUtils.BuildDatabaseName(model.DatabaseName, version);

                TrackingUtils.Log($"Switching database '{model.DatabaseName}' to version {version}", LogLevel.Information);

                // 1) If a backup with the given name already exists, drop it
                if (await DatabaseUtils.DatabaseExists(model.MasterConnectionString, backupDatabaseName))
                {
                    TrackingUtils.Log($"Deleting existing backup database: '{backupDatabaseName}'", LogLevel.Information);
                    await DatabaseUtils.DeleteDB(model.MasterConnectionString, backupDatabaseName);
                    TrackingUtils.Log($"Deleted old backup database '{backupDatabaseName}'", LogLevel.Information);
                }

                // 2) Rename the current (active) database to the backup name
                TrackingUtils.Log($"Renaming current active database '{model.DatabaseName}' -> '{backupDatabaseName}'", LogLevel.Information);
                await DatabaseUtils.RenameDB(model.MasterConnectionString, model.DatabaseName, backupDatabaseName);

                // 3) Rename the new (inactive) database to become the active one
                TrackingUtils.Log($"Promoting new database '{newDatabaseName}' -> '{model.DatabaseName}'", LogLevel.Information);
                await DatabaseUtils.RenameDB(model.MasterConnectionString, newDatabaseName, model.DatabaseName);
            }

            TrackingUtils.Log("Database switch process completed successfully.", LogLevel.Information);
        }
        catch (OperationCanceledException)
        {
            TrackingUtils.Log("Databases switch cannot be done because the operation was canceled.", LogLevel.Warning);
        }
        catch (Exception)
        {
            // Cancel the operation using cancellation token
            Settings.Cnf.CancelOperation();
            throw;
        }
    }

    /// <summary>
    /// Transfers version records from the current version's configuration database to the calling application's configuration database.
    /// </summary>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "TransferVersionRecords")]
    public static async Task TransferVersionRecords()
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        // Every row except the current and switch versions is copied.
        const string query = @"SELECT * FROM Versions WHERE VersionNumber NOT IN (@CurrentVersion, @SwitchVersion)";

        try
        {
            TrackingUtils.Log($"Starting transfer of version records between configuration databases.", LogLevel.Information);
            // Target database connection string
            string confConnectionString = await GetConfConnectionString(PathUtils.BuildConfigFilePath(Settings.Cnf.CallingApp.PhysicalPath));

            // Get source database connection string
            string sourceConfConnectionString = await GetConfConnectionString(
                                                PathUtils.BuildConfigFilePath(
                                                     PathUtils.BuildPhysicalPath(Settings.Cnf.ProjectName,
                                                     Settings.Cnf.CallingApp.Context,
                                                     Settings.Cnf.CallingApp.PhysicalPath,
                                                     Settings.Cnf.CurrentVersion)));

            // Execute query against source database with parameters to filter versions
            DataTable sourceVersionRecords = await DatabaseUtils.ExecuteQueryWithRetry(sourceConfConnectionString, query, new Dictionary<string, object>
                {
                    { "@CurrentVersion", Settings.Cnf.CurrentVersion },
                    { "@SwitchVersion", SwitchSettings.Cnf.Version }
                });

            // Early exit if no records to transfer.
            if (sourceVersionRecords.Rows.Count == 0)
            {
                TrackingUtils.Log("No version records to transfer.", LogLevel.Information);
                return;
            }

            // Prepare connection
            using SqlConnection connection = new(confConnectionString);
            await connection.OpenAsync();

            // Prepare command to transfer version records.
            using SqlCommand command = new("pNet_TransferVersionRecords", connection)
            {
                CommandType = CommandType.StoredProcedure
            };

            // Add the source data table as a parameter
            SqlParameter tableParameter = new()
            {
                ParameterName = "@VersionRecords",
                SqlDbType = SqlDbType.Structured,
                TypeName = "dbo.Tbl_Versions",
                Value = sourceVersionRecords
            };
            command.Parameters.Add(tableParameter);

            SqlParameter returnParameter = new()
            {
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.ReturnValue
            };
            command.Parameters.Add(returnParameter);

            // Execute the stored procedure
            await command.ExecuteNonQueryAsync();

            // Read only after execution, when the return value is available. A return code of 0 is
            // treated as failure; any other value counts as success.
            int returnCode = (int)returnParameter.Value!;
            if (returnCode == 0)
            {
                throw new System.Exception($"Stored procedure pNet_TransferVersionRecords failed with return code {returnCode}.");
            }

            TrackingUtils.Log($"Transfer complete: {sourceVersionRecords.Rows.Count} version record(s) processed successfully.", LogLevel.Information);
        }
        catch (OperationCanceledException)
        {
            TrackingUtils.Log("Transfer versions operation canceled. Transaction rolled back.", LogLevel.Warning);
        }
        catch (SqlException sqlEx)
        {
            // SQL errors cancel the shared operation first and are then rethrown wrapped in an
            // exception that carries the SQL message.
            Settings.Cnf.CancelOperation();
            throw new System.Exception($"Stored procedure error: {sqlEx.Message}", sqlEx);
        }
        catch (Exception)
        {
            // Cancel the operation using cancellation token
            Settings.Cnf.CancelOperation();
            throw;
        }
    }

    /// <summary>
    /// Verifies that all required databases exist before attempting to switch versions.
    /// This prevents a catastrophic state where some databases have been renamed to staged
    /// versions but switching would fail due to missing target databases.
    /// </summary>
    /// <param name="versionPath">The path of the staged version to verify.</param>
    /// <returns>True if all databases exist and switch can proceed; otherwise, false.</returns>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "VerifyDatabases")]
    public static async Task<bool> VerifyDatabases(string versionPath)
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return true; }

        try
        {
            // Load data models for the staged version to check target database names
            await LoadDataModels(versionPath, SwitchSettings.Cnf.Version, force: true);

            // Verify each database that will be switched
            foreach (DatabaseModel model in _dataModels.Values)
            {
                // Backed-up databases are checked under their versioned staged name. The
                // configuration database and databases that are not backed up are checked under
                // their own name.
                string databaseName = StagedDatabaseName(model, SwitchSettings.Cnf.Version);
                if (!await DatabaseUtils.DatabaseExists(model.MasterConnectionString, databaseName))
                {
                    TrackingUtils.Log(
                        $"Database '{databaseName}' does not exist. Switch cannot proceed.",
                        LogLevel.Warning);
                    // The first missing database ends the check. The current-version reload below
                    // is skipped, so the cache still holds the staged version's models.
                    return false;
                }
            }

            // Load data models for the current version
            await LoadDataModels(Settings.Cnf.CallingApp.PhysicalPath, SwitchSettings.Cnf.CurrentVersion, SwitchSettings.Cnf.Rollback, true);
            TrackingUtils.Log("All databases verified successfully for switch operation.", LogLevel.Information);
            return true;
        }
        catch (ConfigurationDatabaseNotFoundException)
        {
            // Re-throw configuration database exceptions as they are critical
            throw;
        }
        catch (Exception ex)
        {
            throw new ApplicationException(
                $"Unexpected error while verifying databases for version '{SwitchSettings.Cnf.Version}'.", ex);
        }
    }

    /// <summary>
    /// Deletes all databases associated with a downloaded version.
    /// </summary>
    /// <remarks>
    /// This method is typically used to clean up database resources related to a version
    /// that has been downloaded or staged but may not be activated.
    /// keeping the active database intact.
    /// </remarks>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "DeleteDownloadedVersionDatabases")]
    public static async Task DeleteDownloadedVersionDatabases(string downloadedVersionPath)
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        try
        {
            // The forced load replaces the cached models and the models file with those of the
            // version being deleted.
            await LoadDataModels(downloadedVersionPath, DeleteSettings.Cnf.Version, force: true);

            TrackingUtils.Log($"Starting cleanup of databases for staged version '{DeleteSettings.Cnf.Version}'.", LogLevel.Information);

            // Uses the same selection as preparation, so only the copies the update created are
            // deleted.
            List<DatabaseModel> inactiveDbs = [.. _dataModels.Values.Where(model => (model.ShouldUpdateDatabase && model.ShouldCreateBackup) || model.IsConf)];

            foreach (DatabaseModel model in inactiveDbs)
            {
                string databaseName = StagedDatabaseName(model, DeleteSettings.Cnf.Version);

                // Check if database exists before attempting deletion
                if (!await DatabaseUtils.DatabaseExists(model.MasterConnectionString, databaseName))
                {
                    TrackingUtils.Log($"Database '{databaseName}' does not exists. Skipping database deletion.", LogLevel.Warning);
                    continue;
                }

                // Delete database using master connection string  
                TrackingUtils.Log($"Deleting database '{databaseName}' associated with staged version.", LogLevel.Information);
                await DatabaseUtils.DeleteDB(model.MasterConnectionString, databaseName);
            }

            TrackingUtils.Log($"Completed deletion of all databases related to version '{DeleteSettings.Cnf.Version}'.", LogLevel.Information);
        }
        catch (ConfigurationDatabaseNotFoundException ex)
        {
            // Skip database deletion but not throw exception, as the version files will still be deleted
            // which is the primary purpose of this operation
            TrackingUtils.Log($"{ex.Message} Skipping database deletion.", LogLevel.Warning);
        }
        catch (Exception ex)
        {
            throw new Exception($"Unexpected error while deleting databases of version '{DeleteSettings.Cnf.Version}'", ex);
        }
    }

    /// <summary>
    /// Name of a database in a staged version: a database that the update backs up is staged as a copy under its versioned name,
    /// except the configuration database, whose staged connection string already holds that name.
    /// </summary>
    private static string StagedDatabaseName(DatabaseModel model, string version) =>
        model.ShouldUpdateDatabase && model.ShouldCreateBackup && !model.IsConf ? PathUtils.BuildDatabaseName(model.DatabaseName, version) : model.DatabaseName;

    /// <summary>
    /// Marks a version as available by updating its VersionStatus to "Available"
    /// and updating the flxUpdatedDate to the current UTC date in the current database.
    /// </summary>
    /// <remarks>
    /// This method updates the version status and modification date to indicate
    /// that the version is now available for use.
    /// </remarks>
    /// <param name="version">The version to mark as available.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "MarkVersionAsAvailable")]
    public static async Task MarkVersionAsAvailable(string version)
    {
        await ChangeVersionStatus(version, VersionStates.Available);
    }

    /// <summary>
    /// Marks a version as downloaded by updating its VersionStatus to "Downloaded"
    /// and updating the flxUpdatedDate to the current UTC date in the current database.
    /// </summary>
    /// <remarks>
    /// This method updates the version status and modification date to indicate
    /// that the version has been downloaded and is ready for use. It compares against
    /// the version stored in the VersionStatus table in the current configuration database.
    /// </remarks>
    /// <param name="version">The version to mark as downloaded.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "MarkVersionAsDownloaded")]
    public static async Task MarkVersionAsDownloaded(string version)
    {
        await ChangeVersionStatus(version, VersionStates.Downloaded);
    }

    /// <summary>
    /// Marks a version as deleted by updating its VersionStatus to "Deleted"
    /// and updating the flxUpdatedDate to the current UTC date in the configuration database.
    /// </summary>
    /// <remarks>
    /// This method updates the version status and modification date to indicate
    /// that the version has been deleted and is no longer available for use.
    /// </remarks>
    /// <param name="version">The version to mark as deleted.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Log(AttributeExclude = true)]
    [LogException]
    [LogOperation(TaskCategory = "MarkVersionAsDeleted")]
    public static async Task MarkVersionAsDeleted(string version)
    {
        await ChangeVersionStatus(version, VersionStates.Deleted);
    }

    /// <summary>
    /// Always writes to the calling application's configuration database. The status is stored as
    /// the enum's integer value, so reordering VersionStates changes the meaning of stored rows.
    /// When no row matches, a warning is logged and nothing is thrown.
    /// </summary>
    private static async Task ChangeVersionStatus(string version, VersionStates targetStatus)
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        try
        {
            string confConnectionString = await GetConfConnectionString(PathUtils.BuildConfigFilePath(Settings.Cnf.CallingApp.PhysicalPath));

            TrackingUtils.Log($"Connecting to config database to mark version '{version}' as {targetStatus.ToString()}...", LogLevel.Information);

            using SqlConnection cn = new(confConnectionString);
            cn.Open();
            using SqlCommand cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE Versions SET VersionStatus = @VersionStatus, flxUpdatedDate = @ChangeDate WHERE VersionNumber = @Version";
            _ = cmd.Parameters.AddWithValue("@Version", version);
            _ = cmd.Parameters.AddWithValue("@VersionStatus", (int)targetStatus);
            _ = cmd.Parameters.AddWithValue("@ChangeDate", DateTime.UtcNow);
            int rowsAffected = cmd.ExecuteNonQuery();

            if (rowsAffected > 0)
            {
                TrackingUtils.Log($"Successfully marked version '{version}' as {targetStatus.ToString()}. Rows affected: {rowsAffected}.", LogLevel.Information);
            }
            else
            {
                TrackingUtils.Log($"No matching version found with status 'Downloaded' for '{version}'. No changes made.", LogLevel.Warning);
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Unexpected error while marking version '{version}' as {targetStatus.ToString()}.", ex);
        }
    }

    /// <summary>
    /// Loads all database configuration models from the application configuration (appsettings.Development.json or IIS environment variables)
    /// and the associated DacPac definitions from the DbConnectionStrings table.
    /// </summary>
    public static async Task LoadDataModels(string physicalPath, string version, RollbackInfo? rollback = null, bool force = false)
    {
        if (Settings.Cnf.CallingApp.Context != UpdaterRequestContext.BACK) { return; }

        try
        {
            TrackingUtils.Log("Starting to load database configuration models (from DbConnectionStrings)...", LogLevel.Information);
            string appsettinsPath = PathUtils.BuildConfigFilePath(physicalPath);

            // Caching rule: a non-empty cache is reused unless forced; an empty cache without
            // force is filled from the models file.
            if (_dataModels.Count > 0 && !force)
            {
                TrackingUtils.Log("Database configuration models already loaded. Skipping reload.", LogLevel.Information);
                return;
            }

            // If not forcing reload and no models are loaded yet, just load them from file
            // This is an optimization to avoid unnecessary reloads during normal operation
            if (_dataModels.Count == 0 && !force)
            {
                // Reads the file written by the last forced load with the same key and StartedAt.
                _dataModels = DatabaseModelSerializer.LoadFromFile(Settings.Cnf.EncryptationKey, Settings.Cnf.StartedAt);
                return;
            }
            else
            {
                TrackingUtils.Log("Initializing connection to configuration database...", LogLevel.Information);
                // Retrieve the connection string for the configuration database
                _confConnectionString = await GetConfConnectionString(appsettinsPath);

                // If we are forcing a reload, clear existing models and rollback info
                _dataModels.Clear();
                // The rollback's database list is cleared together with the models so that both
                // describe the same set.
                rollback?.Databases.Clear();

                // Query the configuration database to load database connection strings and DacPac definitions
                DataTable dbConnsTable = await DatabaseUtils.ExecuteQueryWithRetry(_confConnectionString, "SELECT * FROM DbConnectionStrings");

                // Bail out early if there are no configured databases
                if (dbConnsTable == null || dbConnsTable.Rows.Count == 0)
                {
                    TrackingUtils.Log("No entries found in DbConnectionStrings. No databases to configure.", LogLevel.Warning);
                    // With no rows, the cache stays empty and the models file is not rewritten.
                    return;
                }

                foreach (DataRow row in dbConnsTable.Rows)
                {
                    // Read the Active flag. If 0, skip this DACPAC entry
                    _ = bool.TryParse(row["Active"]?.ToString(), out bool active);
                    if (active)
                    {
                        // Read connection string identifier
                        string dbId = row["ConnStringId"].ToString()!;
                        string dacPacName = row["DacPacName"]?.ToString() ?? "";
                        _ = bool.TryParse(row["UpdateDataModel"]?.ToString(), out bool updateModel);
                        _ = bool.TryParse(row["UpdateDataModel"]?.ToString(), out bool backupModel);

                        // Read connection string from appsettings.Development.json using the ConnStringId
                        string connStr = JsonConfigUtils.ReadJsonValue(appsettinsPath, $"ConnectionStrings:{dbId}");
                        // The configuration entry always uses the string already returned and
                        // checked by GetConfConnectionString.
                        connStr = dbId.Equals("ConfConnectionString", StringComparison.OrdinalIgnoreCase) ? _confConnectionString : connStr;
                        if (string.IsNullOrEmpty(connStr))
                        {
                            throw new InvalidOperationException($"Connection string not found for '{dbId}'.");
                        }

                        // Build the in-memory model
                        DatabaseModel model = new(dbId, dacPacName, connStr, updateModel, backupModel, Settings.Cnf.StartedAt);
                        // Add throws on a duplicate ConnStringId. The handler below then clears
                        // the cache and cancels the operation.
                        _dataModels.Add(dbId, model);
                        // Rollback entries cover exactly the databases that preparation backs up
                        // and the switch renames.
                        if (model.IsConf || (model.ShouldUpdateDatabase && model.ShouldCreateBackup))
                        {
                            // Create rollback info for this database
                            DatabaseRollbackInfo databaseRollback = new(model.DatabaseName, model.MasterConnectionString, version);

                            // Add to the list of databases being configured
                            rollback?.Databases.Add(dbId, databaseRollback);
                        }

                        TrackingUtils.Log($"Loaded config for database '{dbId}': Update={updateModel}, Backup={backupModel}", LogLevel.Information);
                    }
                }

                // Serialize and save all loaded database models to the models file for future use
                DatabaseModelSerializer.SaveToFile(
                    _dataModels,
                    Settings.Cnf.EncryptationKey,
                    Settings.Cnf.StartedAt
                );

                TrackingUtils.Log("Finished loading all database configuration models.", LogLevel.Information);
            }
        }
        catch (Exception)
        {
            // Clears the cache so a partial set is never reused. The next unforced load then falls
            // back to the models file.
            _dataModels.Clear();
            Settings.Cnf.CancelOperation();
            throw;
        }
    }

    /// <summary>
    /// Returns the original string; only a copy pointed at master is used for the existence check.
    /// </summary>
    private static async Task<string> GetConfConnectionString(string appsettinsPath)
    {
        // We need to retrieve the configuration anyway because we need to know the connection string to the configuration DB.
        // Read the configuration DB connection string from appsettings.Development.json (path placed based on project structure: "ConnectionStrings.ConfConnectionString")
        string confConnectionString = JsonConfigUtils.ReadJsonValue(appsettinsPath, "ConnectionStrings:ConfConnectionString");
        if (string.IsNullOrEmpty(confConnectionString))
        {
            throw new KeyNotFoundException("Could not obtain the connection string from the configuration database.");
        }

        // Extract the configuration database name from the conn string and verify it exists
        SqlConnectionStringBuilder builder = new(confConnectionString);
        string configurationDatabase = builder.InitialCatalog;

        // The existence check connects to master, because connecting to the catalog itself would
        // fail if it did not exist.
        builder.InitialCatalog = "master";

        // Verify that the configuration database exists
        if (!await DatabaseUtils.DatabaseExists(builder.ConnectionString, configurationDatabase))
        {
            // This exception type is handled specially by StartOperation, VerifyDatabases and
            // DeleteDownloadedVersionDatabases.
            throw new ConfigurationDatabaseNotFoundException(configurationDatabase);
        }

        return confConnectionString;
    }
}
