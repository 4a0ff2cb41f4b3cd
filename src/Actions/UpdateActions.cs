/*
 * Runs the three stages of an application update against shared static configuration held in
 * Settings.Cnf and UpdateSettings.Cnf. StartOperation downloads packages and prepares databases in
 * parallel. It then deploys database updates and the new application side by side, marks the
 * version as downloaded, saves rollback data to a file and reports completion. CommitOperation
 * switches database names and relocates the application in parallel, then reports completion.
 * RollbackOperation picks a rollback service from the failed operation, undoes databases,
 * packages, application and app settings, deletes the rollback file and marks the version as
 * available again.
 */
using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Database;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Package;
using OBRIVIA.Updater.Rollback;
using OBRIVIA.Updater.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OBRIVIA.Updater.Actions
{
    /// <summary>
    /// Implements the update and switch operations for OBRIVIA Updater.
    /// </summary>
    public class UpdateActions : BaseActions
    {
        /// <summary>
        /// Assigned on each RollbackOperation call from the operation being undone, and left null
        /// when that operation has no matching service.
        /// </summary>
        private RollbackService _rollbackService;

        /// <summary>
        /// Starts the update operation. Downloads packages, prepares databases, and deploys database updates.
        /// </summary>
        /// <returns>A task that represents the asynchronous update operation.</returns>
        public override async Task StartOperation()
        {
            // Only cancellation is caught and logged here; any other exception from a phase
            // propagates to the caller unchanged.
            try
            {
                TrackingUtils.Log($"Starting new version preparation process for '{Settings.Cnf.CallingApp.Context}'.", LogLevel.Information, null);
                TrackingUtils.StartCancellationVerifier();
                // Phase 1: Download resources and prepare databases in parallel.
                var prepareTasks = new[] {
                    Task.Run(() => NuGetHelper.ObtainUpdateResources()),
                    Task.Run(() => DatabaseHelper.PrepareDatabases())
                };

                // Phase 2 starts only after both preparation tasks finish; if either throws,
                // WhenAll rethrows and nothing is deployed.
                await Task.WhenAll(prepareTasks);

                // Phase 2: Deploy database updates and the new application version.
                var dbUpdateTask = Task.Run(() => DatabaseHelper.DeployDatabaseUpdates());
                // The application deployment starts alongside the database update, so the two run
                // concurrently rather than one after the other.
                Task<System.Collections.Generic.IEnumerable<string>> deployTask = Task.Run(() => Settings.Cnf.CallingApp.DeploymentService.DeployNewVersionApplication());
                await Task.WhenAll(dbUpdateTask);

                // The deployment result is read only after the database update has completed, so
                // the steps below need both to have succeeded.
                System.Collections.Generic.IEnumerable<string> deployedUrls = await deployTask;

                // Marked as downloaded only after both deployments, so a failure in either leaves
                // the version unmarked.
                await DatabaseHelper.MarkVersionAsDownloaded(UpdateSettings.Cnf.NewVersion);

                UpdateSettings.Cnf.Rollback.SetAllNewVersion(UpdateSettings.Cnf.NewVersion);
                // Stamps every rollback entry with the new version before saving, so the saved
                // file records it; the file is identified by StartedAt, which RollbackOperation
                // later uses to delete it.
                RollbackInfoSerializer.SaveToFile(UpdateSettings.Cnf.Rollback, Settings.Cnf.EncryptationKey, Settings.Cnf.StartedAt);

                // The warm-up is started without being awaited, so its outcome does not hold up
                // completion. First() throws if no URL was returned, and that exception is not
                // caught here.
                _ = Task.Run(() => Settings.Cnf.Tracker.WarmUpApplicationAsync(deployedUrls.First(), Settings.Cnf.CallingApp.Context));
                await Task.Run(() => Settings.Cnf.Tracker.SendCompletedAsync(deployedUrls.First(), Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.Action, Settings.Cnf.Operation, UpdateSettings.Cnf.NewVersion, Settings.Cnf.StartedAt));
                TrackingUtils.Log($"New version preparation completed successfully for '{Settings.Cnf.CallingApp.Context}'.", LogLevel.Information, null);
            }
            catch (OperationCanceledException)
            {
                TrackingUtils.Log($"The update was cancelled by another process or user.", LogLevel.Warning, null);
            }
        }

        /// <summary>
        /// Commits the new version by switching database names and relocating the application.
        /// </summary>
        /// <returns>A task that represents the asynchronous commit operation.</returns>
        public override async Task CommitOperation()
        {
            try
            {
                TrackingUtils.Log($"Starting version switch process for '{Settings.Cnf.CallingApp.Context}'.", LogLevel.Information, null);
                TrackingUtils.StartCancellationVerifier();
                // Switch database names and relocate the application.
                var switchTasks = new[] {
                    Task.Run(() => DatabaseHelper.SwitchDatabaseNames(UpdateSettings.Cnf.NewVersion)),
                    Task.Run(() => Settings.Cnf.CallingApp.DeploymentService.RelocateApplication(UpdateSettings.Cnf.CompanionApp, UpdateSettings.Cnf.NewVersion))
                };
                await Task.WhenAll(switchTasks);

                // An empty string is passed where StartOperation passes the first deployed URL,
                // because the switch produces no URL.
                await Task.Run(() => Settings.Cnf.Tracker.SendCompletedAsync("", Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.Action, Settings.Cnf.Operation, UpdateSettings.Cnf.NewVersion, Settings.Cnf.StartedAt));
                TrackingUtils.Log($"Version switch completed successfully for '{Settings.Cnf.CallingApp.Context}'.", LogLevel.Information, null);
            }
            catch (OperationCanceledException)
            {
                TrackingUtils.Log($"The swith version action was cancelled by another process or user.", LogLevel.Warning, null);
            }
        }

        /// <summary>
        /// Rolls back the failed update operation to restore the previous state.
        /// </summary>
        /// <param name="failedOperation">The operation that failed and triggered the rollback.</param>
        /// <param name="errorCode">The error code associated with the failure.</param>
        /// <returns>A task representing the rollback operation.</returns>
        public override async Task RollbackOperation(UpdaterOperation failedOperation = UpdaterOperation.None, UpdaterErrorCode errorCode = UpdaterErrorCode.UNKNOWN)
        {
            // Without saved rollback data there is nothing to restore, so the method logs an error
            // and returns without touching anything.
            if (Settings.Cnf.Rollback == null)
            {
                TrackingUtils.Log($"Rollback process cannot start due to missing data.", LogLevel.Error, null);
                return;
            }

            // The default None falls back to the configured operation, for example a failed Commit
            // run called with no argument gets a SwitchRollbackService. Rollback or an unknown
            // value maps to null below.
            var operation = failedOperation == UpdaterOperation.None ? Settings.Cnf.Operation : failedOperation;
            _rollbackService = operation switch
            {
                UpdaterOperation.Start => new UpdateRollbackService(Settings.Cnf.Rollback.Context, Settings.Cnf.Rollback.CurrentVersion, Settings.Cnf.Rollback.NewVersion),
                UpdaterOperation.Commit => new SwitchRollbackService(Settings.Cnf.Rollback.Context, Settings.Cnf.Rollback.CurrentVersion, Settings.Cnf.Rollback.NewVersion),
                _ => null
            };

            if (_rollbackService == null)
            {
                TrackingUtils.Log($"Rollback service could not be determined for the given operation.", LogLevel.Error, null);
                return;
            }

            // Set before any rollback step runs and not reset in this method.
            Settings.Cnf.IgnoreCancellationToken = true;

            TrackingUtils.Log($"Starting rollback process due to update failure or cancellation.", LogLevel.Warning, null);
            _rollbackService.PrepareEnvironmentForRollback(Settings.Cnf.Rollback.Application);

            var tasks = new[]
            {
                Task.Run(() => _rollbackService.RollbackDatabases(Settings.Cnf.Rollback.Databases)),
                Task.Run(() => _rollbackService.RollbackPackages(Settings.Cnf.Rollback.Packages)),
                Task.Run(() => _rollbackService.RollbackApplication(Settings.Cnf.Rollback.Application)),
            };
            // App settings and environment restoration run only after all three parallel rollbacks
            // succeed; if one throws, WhenAll rethrows and the remaining steps and file deletion
            // are skipped.
            await Task.WhenAll(tasks);
            _rollbackService.RollbackAppSettings(Settings.Cnf.Rollback.AppSettings);
            _rollbackService.RestoreEnvironmentAfterRollback(Settings.Cnf.Rollback.Application);
            // The rollback file is removed only after every restore step above has completed.
            RollbackInfoSerializer.DeleteFile(Settings.Cnf.StartedAt);

            await DatabaseHelper.MarkVersionAsAvailable(UpdateSettings.Cnf.NewVersion);

            TrackingUtils.Log($"Rollback process completed successfully.", LogLevel.Warning, null);
        }
    }
}
