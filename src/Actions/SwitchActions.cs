using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Database;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Rollback;
using OBRIVIA.Updater.Utils;
using Microsoft.Extensions.Logging;
using System.IO;

namespace OBRIVIA.Updater.Actions
{
    /// <summary>
    /// Provides methods to perform switch operations, including starting, committing, and rolling back switches.
    /// </summary>
    /// <remarks>
    /// This class encapsulates the logic for managing switch processes, such as verify what version to use, routing requests to versions, 
    /// restoring previous version in case of failures, and applying configuration changes. It is designed 
    /// to be used within the context of the Obrivia switch lifecycle.
    /// </remarks>
    public class SwitchActions : BaseActions
    {
        /// <summary>
        /// Rebuilt on every rollback from the saved rollback info, so it always targets the context
        /// and versions recorded when the switch started.
        /// </summary>
        private SwitchRollbackService _rollbackService;
        /// <summary>
        /// Starts the switch operation by deploying on IIS the version to use in runtime for the first time.
        /// </summary>
        /// <remarks>
        /// This method performs the following steps:
        /// <list type="number">
        /// <item>Verifies the physical path.</item>
        /// <item>Create a new rollback info.</item>
        /// <item>Deploys the new version application and obtains new urls.</item>
        /// </list>
        /// </remarks>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override async Task StartOperation()
        {
            try
            {
                // Started before any check, so a cancel request during path or database
                // verification ends up in the OperationCanceledException handler below.
                TrackingUtils.StartCancellationVerifier();
                string downloadedVersionPath = PathUtils.BuildPhysicalPath(
                    Settings.Cnf.ProjectName,
                    Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.CallingApp.PhysicalPath,
                    SwitchSettings.Cnf.Version);

                //If no exist we have inconsistent data anc we cannot continue with switch
                if (!Directory.Exists(downloadedVersionPath))
                {
                    // Thrown rather than returned so the handler below marks the version as
                    // deleted and reports VERSION_NOT_FOUND.
                    throw new ObriviaVersionNotFoundException($"Version directory '{downloadedVersionPath}' not found.");
                }

                //Before doing anything, verify databases exist, if not, send an error and remove the version.
                if (!await DatabaseHelper.VerifyDatabases(downloadedVersionPath))
                {
                    // Checked before anything is deployed. If a database is missing, the version
                    // is treated the same as a missing folder: its record is marked deleted and
                    // the switch never starts.
                    throw new ObriviaVersionNotFoundException("Some required databases do not exist.");
                }

                // Rollback info is required and need to be the version we want to switch
                SwitchSettings.Cnf.Rollback.SetAllNewVersion(SwitchSettings.Cnf.Version);

                // The rollback file is written only after deployment returns, so a deployment that
                // throws leaves no rollback file for this run.
                var deployedUrls = Settings.Cnf.CallingApp.DeploymentService.DeployVersionApplication();
                RollbackInfoSerializer.SaveToFile(Settings.Cnf.Rollback, Settings.Cnf.EncryptationKey, Settings.Cnf.StartedAt);

                // The warm-up is fire-and-forget: its failures are never observed and do not delay
                // the completion report. First() throws InvalidOperationException if deployment
                // returned no URLs, and the filters below do not catch that exception.
                _ = Task.Run(() => Settings.Cnf.Tracker.WarmUpApplicationAsync(deployedUrls.First(), Settings.Cnf.CallingApp.Context));

                await Task.Run(() => Settings.Cnf.Tracker.SendCompletedAsync(
                    deployedUrls.First(),
                    Settings.Cnf.ProjectName,
                    Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.Action,
                    Settings.Cnf.Operation,
                    SwitchSettings.Cnf.Version,
                    Settings.Cnf.StartedAt
                ));
            }
            catch (Exception ex) when (ex is ConfigurationDatabaseNotFoundException
                                          || ex is ObriviaVersionNotFoundException)
            {
                // Set before the cleanup and failure report below, as RollbackOperation does
                // before restoring.
                Settings.Cnf.IgnoreCancellationToken = true;
                var exceptionMessage = ex.Message + $" The version '{SwitchSettings.Cnf.Version}' cannot be prepared for deployment.";
                TrackingUtils.Log(exceptionMessage, LogLevel.Warning, null, nameof(StartOperation));

                // A version with no folder or no databases cannot be switched to, so its record in
                // the configuration database is marked deleted.
                await DatabaseHelper.MarkVersionAsDeleted(SwitchSettings.Cnf.Version);

                // The exception is not rethrown: the caller sees a completed call, and the failure
                // is reported only through the tracker.
                await Settings.Cnf.Tracker.SendHandledFailedAsync(
                Settings.Cnf.ProjectName,
                Settings.Cnf.CallingApp.Context,
                Settings.Cnf.Action,
                Settings.Cnf.Operation,
                UpdaterErrorCode.VERSION_NOT_FOUND,
                exceptionMessage,
                SwitchSettings.Cnf.StartedAt
            );
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged here. Nothing deployed so far is undone by this
                // method.
                TrackingUtils.Log("The update was cancelled by another process or user.", LogLevel.Warning, null, nameof(StartOperation));
            }
        }

        /// <summary>
        /// Finalizes the switch operation by updating the IIS physical path used to look for the webconfig and other settings in runtime.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override async Task CommitOperation()
        {
            try
            {
                TrackingUtils.Log($"Starting version switch process for '{Settings.Cnf.CallingApp.Context}'.", LogLevel.Information, null, nameof(CommitOperation));

                TrackingUtils.StartCancellationVerifier();

                // Database renames and application relocation run concurrently. If either throws,
                // WhenAll rethrows after both have finished, and the one that succeeded is not
                // undone here.
                await Task.WhenAll(
                     Task.Run(() => DatabaseHelper.SwitchDatabaseNames(SwitchSettings.Cnf.Version)),
                     Task.Run(() => Settings.Cnf.CallingApp.DeploymentService.RelocateApplication(SwitchSettings.Cnf.CompanionApp, SwitchSettings.Cnf.Version))
                 );

                // Runs only after both renames and relocation have completed. Records are copied
                // from the previous version's configuration database into the calling
                // application's configuration database.
                await DatabaseHelper.TransferVersionRecords();

                // A commit deploys nothing new, so an empty string is reported in place of a URL.
                await Task.Run(() => Settings.Cnf.Tracker.SendCompletedAsync(
                    "",
                    Settings.Cnf.ProjectName,
                    Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.Action,
                    Settings.Cnf.Operation,
                    SwitchSettings.Cnf.Version,
                    Settings.Cnf.StartedAt
                ));
                TrackingUtils.Log($"Version switch completed successfully for '{Settings.Cnf.CallingApp.Context}'.", LogLevel.Information, null, nameof(CommitOperation));

            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught; any other failure propagates to the caller.
                TrackingUtils.Log("The swith version action was cancelled by another process or user.", LogLevel.Warning, null, nameof(CommitOperation));
            }

        }

        /// <summary>
        /// Restores the system to its previous state by reverting the application, configuration, and related data back to the recorded snapshot.
        /// </summary>
        /// <remarks>
        /// This method is invoked when an error, cancellation, or timeout occurs during the update, deletion, or switch operation. 
        /// It relies on the <see cref="RollbackInfo"/> object stored in global settings to determine what needs to be restored. 
        /// Using this data, the method can:
        /// <list type="bullet">
        /// <item><description>Revert the file system to the previous /wwwroot configuration.</description></item>
        /// <item><description>Restore databases and associated packages to their earlier version.</description></item>
        /// <item><description>Reset application settings and reload the affected app pool.</description></item>
        /// </list>
        /// If <see cref="RollbackInfo"/> is not available, the rollback cannot proceed and the error is logged. 
        /// Importantly, the rollback logic must never re-trigger itself (no nested rollback), as doing so would compromise system consistency and potentially prevent recovery.
        /// </remarks>
        /// <returns>A task representing the asynchronous rollback operation.</returns>
        public override async Task RollbackOperation(UpdaterOperation failedOperation = UpdaterOperation.None, UpdaterErrorCode errorCode = UpdaterErrorCode.UNKNOWN)
        {
            // Logs and returns instead of throwing, so a missing rollback never raises a further
            // error from inside the rollback.
            if (Settings.Cnf.Rollback == null)
            {
                TrackingUtils.Log("Rollback process cannot start due to missing data.", LogLevel.Error, null, nameof(RollbackOperation));
                return;
            }
            // Uses the saved rollback info rather than SwitchSettings, so it restores exactly the
            // versions recorded at start.
            _rollbackService = new SwitchRollbackService(Settings.Cnf.Rollback.Context,
                                                         Settings.Cnf.Rollback.CurrentVersion, Settings.Cnf.Rollback.NewVersion);
            // Set first, because a rollback can follow a cancellation and still has to run every
            // step below.
            Settings.Cnf.IgnoreCancellationToken = true;

            TrackingUtils.Log("Starting rollback process due to switch process failure or cancellation.", LogLevel.Warning, null, nameof(RollbackOperation));

            // Brackets the restore together with RestoreEnvironmentAfterRollback: this call must
            // run before the parallel steps and that one after them.
            _rollbackService.PrepareEnvironmentForRollback(Settings.Cnf.Rollback.Application);
            var rollbackDatabasesTask = Task.Run(() => _rollbackService.RollbackDatabases(Settings.Cnf.Rollback.Databases));
            var rollbackPackagesTask = Task.Run(() => _rollbackService.RollbackPackages(Settings.Cnf.Rollback.Packages));
            var rollbackApplicationTask = Task.Run(() => _rollbackService.RollbackApplication(Settings.Cnf.Rollback.Application));
            // Databases, packages and application are restored independently and concurrently. App
            // settings are restored only after all three have finished.
            await Task.WhenAll(rollbackDatabasesTask, rollbackPackagesTask, rollbackApplicationTask);

            _rollbackService.RollbackAppSettings(Settings.Cnf.Rollback.AppSettings);

            _rollbackService.RestoreEnvironmentAfterRollback(Settings.Cnf.Rollback.Application);
            // Deleted only after every restore step has succeeded. If any step throws, the file
            // remains.
            RollbackInfoSerializer.DeleteFile(Settings.Cnf.StartedAt);

            // Only a version-not-found failure marks the new version deleted; other error codes
            // leave its status unchanged.
            if (errorCode == UpdaterErrorCode.VERSION_NOT_FOUND)
            {
                await DatabaseHelper.MarkVersionAsDeleted(Settings.Cnf.Rollback.NewVersion);
            }

            TrackingUtils.Log("Rollback process completed successfully.", LogLevel.Warning, null, nameof(RollbackOperation));
        }
    }
}
