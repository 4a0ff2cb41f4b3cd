/*
 * Undoes a partly applied update. For the application, the new temporary folder is removed when
 * both it and the original folder exist, and an empty parent of the old path is then deleted. For
 * databases, and only in the BACK context, each new database is dropped when both it and the
 * original are present. Every failure is logged and rethrown, wrapped in an ApplicationException.
 */
using OBRIVIA.Updater.Tracking;
using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Extensions.Logging;


namespace OBRIVIA.Updater.Rollback;

public class UpdateRollbackService : RollbackService
{
    public UpdateRollbackService(UpdaterRequestContext context, string currentVersion, string newVersion) : base(context, currentVersion, newVersion) { }

    [Trace(UpdaterStep.RollbackApplication)]
    public override async Task RollbackApplication(ApplicationRollbackInfo application)
    {
        try
        {
            TrackingUtils.Log($"Starting rollback of application at '{application.PhysicalPath}'.", LogLevel.Warning);

            bool oldAppExists = Directory.Exists(application.PhysicalPath);
            bool tempAppExists = Directory.Exists(application.TemporaryPhysicalPath);

            // Deletion happens only when both folders exist, so the original stays as the restored
            // version; any other combination is logged and left untouched.
            if (oldAppExists && tempAppExists)
            {
                TrackingUtils.Log($"Restoring application folder to version '{CurrentVersion}': Deleting '{application.TemporaryPhysicalPath}'.", LogLevel.Warning);
                await FileSystemUtils.DeleteDirectoryAsync(application.TemporaryPhysicalPath!, recursive: true);

                // The parent of OldPhysicalPath, not of the temporary path, is checked. It is
                // removed non-recursively, and only when empty.
                string? parent = Path.GetDirectoryName(application.OldPhysicalPath);
                if (FileSystemUtils.IsDirectoryEmpty(parent))
                    await FileSystemUtils.DeleteDirectoryAsync(parent!, recursive: false);
            }
            else
            {
                TrackingUtils.Log($"No rollback action performed for application path '{application.PhysicalPath}'.", LogLevel.Warning);
            }

            TrackingUtils.Log("Application rollback completed successfully.", LogLevel.Warning);
        }
        catch (Exception ex)
        {
            TrackingUtils.Log($"Error during rollback of application: {ex.Message}", LogLevel.Error);
            // The original exception is kept as the inner exception.
            throw new ApplicationException("An error occurred while rolling back the application.", ex);
        }
    }

    [Trace(UpdaterStep.RollbackDatabases)]
    public override async Task RollbackDatabases(Dictionary<string, DatabaseRollbackInfo> databases)
    {
        try
        {
            // In any other context the method does nothing and logs nothing.
            if (Context == UpdaterRequestContext.BACK)
            {
                TrackingUtils.Log("Starting rollback of database states.", LogLevel.Warning);

                foreach (var db in databases.Values)
                {
                    // This one connection string serves both existence checks and the delete.
                    string masterConnString = db.MasterConnectionString!;
                    TrackingUtils.Log($"Starting rollback for database '{db.DatabaseName}'.", LogLevel.Warning);

                    bool dbExists = await DatabaseUtils.DatabaseExists(masterConnString, db.DatabaseName);
                    bool newDbExists = await DatabaseUtils.DatabaseExists(masterConnString, db.NewDatabaseName!);
                    
                    // Only the new database is dropped, and only when the original still exists to
                    // fall back to.
                    if (dbExists && newDbExists)
                    {
                        TrackingUtils.Log($"Restoring database version to '{CurrentVersion}': Deleting '{db.NewDatabaseName!}'.", LogLevel.Warning);
                        await DatabaseUtils.DeleteDB(masterConnString, db.NewDatabaseName!);
                    }
                    else
                    {
                        TrackingUtils.Log($"No rollback operation applied for database '{db.DatabaseName}'. Expected databases not found.", LogLevel.Warning);
                    }
                }

                await Task.CompletedTask;
                TrackingUtils.Log("Database rollback completed successfully.", LogLevel.Warning);
            }
        }
        catch (Exception ex)
        {
            TrackingUtils.Log($"Error during rollback of databases: {ex.Message}", LogLevel.Error);
            // The original error is kept as the inner exception for the caller.
            throw new ApplicationException("An error occurred while rolling back databases.", ex);
        }


    }
}
