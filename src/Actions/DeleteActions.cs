using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Database;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Extensions.Logging;
using System.IO;

namespace OBRIVIA.Updater.Actions
{
    /// <summary>
    /// Provides methods to perform delete operations, including verifying the existence of specified application version and removing them if exist.
    /// </summary>
    public class DeleteActions : BaseActions
    {

        /// <summary>
        /// Starts the delete operation by vefifying the existence of the specified app version and removing it if exist.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override async Task StartOperation()
        {
            // Cancellation is switched off for the rest of the deletion:
            // ThrowIfCancellationRequested does nothing from here on, and nothing in this method
            // switches it back on.
            Settings.Cnf.IgnoreCancellationToken = true;

            TrackingUtils.Log($"Starting deletion process for downloaded version '{DeleteSettings.Cnf.Version}' [{Settings.Cnf.CallingApp.Context}].", LogLevel.Information, null, nameof(StartOperation));

            string downloadedVersionPath = PathUtils.BuildPhysicalPath(
                Settings.Cnf.ProjectName,
                Settings.Cnf.CallingApp.Context,
                Settings.Cnf.CallingApp.PhysicalPath,
                DeleteSettings.Cnf.Version);

            // A missing directory is only logged as a warning. The steps below still run, so a
            // repeated delete of the same version still ends marked as deleted and reported
            // completed.
            if (Directory.Exists(downloadedVersionPath))
            {
                await DatabaseHelper.DeleteDownloadedVersionDatabases(downloadedVersionPath);
                await Settings.Cnf.CallingApp.DeploymentService.DeleteVersionApplication(downloadedVersionPath);
            }
            else
            {
                TrackingUtils.Log($"Version directory '{downloadedVersionPath}' not found. No Action needed.", LogLevel.Warning, null, nameof(StartOperation));
            }

            // This runs whether or not the directory existed.
            await DatabaseHelper.MarkVersionAsDeleted(DeleteSettings.Cnf.Version);

            // The await waits for the completion report before the final log line.
            await Task.Run(() => Settings.Cnf.Tracker.SendCompletedAsync(
                "",
                Settings.Cnf.ProjectName,
                Settings.Cnf.CallingApp.Context,
                Settings.Cnf.Action,
                Settings.Cnf.Operation,
                DeleteSettings.Cnf.Version,
                Settings.Cnf.StartedAt
            ));

            TrackingUtils.Log($"Completed deletion process for downloaded version '{DeleteSettings.Cnf.Version}'.", LogLevel.Information, null, nameof(StartOperation));
        }

        /// <summary>
        /// <inheritdoc cref="BaseActions.CommitOperation"/>
        /// It does nothing, action completes on Start phase.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override Task CommitOperation()
        {
            // Every step, including marking and reporting, already ran in StartOperation.
            return Task.CompletedTask;
        }

        /// <summary>
        /// <inheritdoc cref="BaseActions.RollbackOperation"/>
        /// It does nothing, action completes on Start phase.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override Task RollbackOperation(UpdaterOperation failedOperation = UpdaterOperation.None, UpdaterErrorCode errorCode = UpdaterErrorCode.UNKNOWN)
        {
            // Nothing is undone here, so a failure partway through StartOperation leaves whatever
            // was already removed.
            return Task.CompletedTask;
        }
    }
}
