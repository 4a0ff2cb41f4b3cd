using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;

namespace OBRIVIA.Updater.Rollback;

/// <summary>
/// Implements the rollback logic to revert application and database changes
/// when an update fails according to defined rollback types (backup switch or mirroring).
/// </summary>
public class SwitchRollbackService(UpdaterRequestContext context, string currentVersion, string newVersion) : RollbackService(context, currentVersion, newVersion)
{
    /// <summary>
    /// Executes the physical rollback of the application's folders and configuration files.
    /// </summary>
    /// <param name="application">The details and rollback state of the application to revert.</param>
    public override async Task RollbackApplication(ApplicationRollbackInfo application)
    {
        TrackingUtils.Log($"Starting rollback of application at '{application.PhysicalPath}'.", Microsoft.Extensions.Logging.LogLevel.Warning);

        try
        {
            // Calculate the physical path used during the new version deployment to handle cleanup or switching
            var physicalNewVersionPath = PathUtils.BuildPhysicalPath(application.ProjectName, Context, application.PhysicalPath, NewVersion);

            // Existence is checked once, before any move, so the branch chosen rests on this
            // snapshot and not on the state left by an earlier move.
            var isPhysicalActive = Directory.Exists(application.PhysicalPath);
            var isTempActive = Directory.Exists(application.TemporaryPhysicalPath);
            var isOldBackupActive = Directory.Exists(application.OldPhysicalPath);

            // STRATEGY A: Backup (Copy) -> We move the old folder back to the active path
            if (isOldBackupActive && isTempActive)
            {
                TrackingUtils.Log($"Restoring application folder to version '{CurrentVersion}': Moving '{application.OldPhysicalPath}' -> '{application.PhysicalPath}'.", Microsoft.Extensions.Logging.LogLevel.Warning);

                // Only the backup is moved back here; the temporary folder is left where it is.
                await FileSystemUtils.MoveDirectoryAsync(application.OldPhysicalPath, application.PhysicalPath);
            }
            // STRATEGY B: Mirroring (Active Swap) -> We move the active folder to the new version path, and restore the old folder as the physical path
            else if (isOldBackupActive && isPhysicalActive)
            {
                TrackingUtils.Log($"Restoring application folder to version '{CurrentVersion}': Moving '{application.PhysicalPath}' -> '{physicalNewVersionPath}' and '{application.OldPhysicalPath}' -> '{application.PhysicalPath}'.", Microsoft.Extensions.Logging.LogLevel.Warning);

                // The active folder has to be moved aside first so the destination is free when
                // the old folder is moved back into it; swapping these two moves would target an
                // existing path.
                await FileSystemUtils.MoveDirectoryAsync(application.PhysicalPath, physicalNewVersionPath);

                await FileSystemUtils.MoveDirectoryAsync(application.OldPhysicalPath, application.PhysicalPath);
            }
            else
            {
                // Even when no folder is moved, the updater folder step below still runs.
                TrackingUtils.Log($"No rollback action performed for application path '{application.PhysicalPath}'.", Microsoft.Extensions.Logging.LogLevel.Warning);
            }

            // Restore updater folder to revert its state
            var physicalNewUpdaterFolder = PathUtils.BuildUpdaterFolderPath(physicalNewVersionPath);
            var physicalUpdaterFolder = PathUtils.BuildUpdaterFolderPath(application.PhysicalPath);

            // The updater folder is only moved back when the active path has none, so an existing
            // one there is never overwritten.
            if (Directory.Exists(physicalNewUpdaterFolder) && !Directory.Exists(physicalUpdaterFolder))
            {
                TrackingUtils.Log($"Restoring updater folder to version '{CurrentVersion}': Moving '{physicalNewUpdaterFolder}' -> '{physicalUpdaterFolder}'.", Microsoft.Extensions.Logging.LogLevel.Warning);

                await FileSystemUtils.MoveDirectoryAsync(physicalNewUpdaterFolder, physicalUpdaterFolder);
            }

            TrackingUtils.Log("Application rollback completed successfully.", Microsoft.Extensions.Logging.LogLevel.Warning);
        }
        catch (Exception ex)
        {
            TrackingUtils.Log($"Error during rollback of application: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            // Moves completed before the failure are not undone; the original error is kept as the
            // inner exception.
            throw new ApplicationException("An error occurred while rolling back the application.", ex);
        }
    }

    /// <summary>
    /// Executes the database rollback logic based on the configured deployment rollback strategy.
    /// </summary>
    /// <param name="databases">Dictionary of database configurations to revert.</param>
    public override async Task RollbackDatabases(Dictionary<string, DatabaseRollbackInfo> databases)
    {
        // Databases are only reverted for the BACK context; every other context returns here
        // without logging and leaves all databases untouched.
        if (Context != UpdaterRequestContext.BACK) return;

        TrackingUtils.Log("Starting rollback of database states.", Microsoft.Extensions.Logging.LogLevel.Warning);
        try
        {
            // A failure on one database stops the loop, so later databases are skipped and earlier
            // renames stay in place.
            foreach (var database in databases.Values)
            {
                var connectionString = database.MasterConnectionString;

                TrackingUtils.Log($"Starting rollback for database '{database.DatabaseName}'.", Microsoft.Extensions.Logging.LogLevel.Warning);

                var existsOriginalTheBackup = await DatabaseUtils.DatabaseExists(connectionString, database.DatabaseName);
                var existsAnyNew = await DatabaseUtils.DatabaseExists(connectionString, database.NewDatabaseName);
                var existsBackupDatabase = await DatabaseUtils.DatabaseExists(connectionString, database.OldDatabaseName);

                // STRATEGY A: Backup (Copy) -> The old copy and the new database exist. Rename old back to original.
                if (existsBackupDatabase && existsAnyNew)
                {
                    TrackingUtils.Log($"Restoring database version to '{CurrentVersion}': Renaming '{database.OldDatabaseName}' -> '{database.DatabaseName}'.", Microsoft.Extensions.Logging.LogLevel.Warning);

                    // The updated database keeps its new name; only the old copy is renamed back.
                    await DatabaseUtils.RenameDB(connectionString, database.OldDatabaseName, database.DatabaseName);
                }
                // STRATEGY B: Mirroring (Swap) -> Both names exist. Rename back to initial names.
                else if (existsOriginalTheBackup && existsBackupDatabase)
                {
                    // The original name has to be freed by the first rename before the old copy
                    // can take it in the second.
                    TrackingUtils.Log($"Restoring database version to '{CurrentVersion}': Renaming Replacing '{database.DatabaseName}' -> '{database.NewDatabaseName}' and '{database.OldDatabaseName}' -> {database.DatabaseName}.", Microsoft.Extensions.Logging.LogLevel.Warning);

                    // Moving the updated database aside to 'database.NewDatabaseName'
                    await DatabaseUtils.RenameDB(connectionString, database.DatabaseName, database.NewDatabaseName);

                    // Renaming 'database.OldDatabaseName' back to 'database.DatabaseName' to restore the original state
                    await DatabaseUtils.RenameDB(connectionString, database.OldDatabaseName, database.DatabaseName);
                }
                else
                {
                    // Reached when neither pattern matches; that database is left as found and the
                    // loop moves on.
                    TrackingUtils.Log($"No rollback operation applied for database '{database.DatabaseName}'. Expected databases not found.", Microsoft.Extensions.Logging.LogLevel.Warning);
                }
            }
            TrackingUtils.Log("Database rollback completed successfully.", Microsoft.Extensions.Logging.LogLevel.Warning);
        }
        catch (Exception Exe)
        {
            TrackingUtils.Log($"Error during rollback of databases: {Exe.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            throw new ApplicationException("An error occurred while rolling back databases.", Exe);
        }
    }
}
