using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.IO.Compression;

namespace OBRIVIA.Updater.Rollback
{

    public abstract class RollbackService
    {
        protected string CurrentVersion { get; }
        protected string NewVersion { get; }
        protected UpdaterRequestContext Context { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RollbackService"/> class.
        /// </summary>
        /// <param name="context">Request context of the update process.</param>
        /// <param name="currentVersion">Current version of the application or package.</param>
        /// <param name="newVersion">New version to be applied during the update process.</param>
        public RollbackService(UpdaterRequestContext context, string currentVersion, string newVersion)
        {
            Context = context;
            CurrentVersion = currentVersion;
            NewVersion = newVersion;
        }

        /// <summary>
        /// Rolls back the changes made to the application in IIS, including restarting the application pool,
        /// turning off the application, removing the application instance, deleting the application pool,
        /// and removing the temporary directory.
        /// </summary>

        public abstract Task RollbackApplication(ApplicationRollbackInfo application);

        /// <summary>
        /// Prepares the environment for rollback, including stopping the application pool and removing the app instance.
        /// </summary>
        /// <param name="application">The application rollback information.</param>
        public void PrepareEnvironmentForRollback(ApplicationRollbackInfo application)
        {
            switch (Settings.Cnf.CallingApp.Hosting)
            {
                case HostingEnvironment.IIS:
                    ServerManagerUtils.StopApplicationPool(application.TemporaryPoolName);
                    ServerManagerUtils.StopApplicationPool(application.PoolName);
                    ServerManagerUtils.RemoveApplicationInstance(application.TemporaryVirtualPath, Settings.Cnf.CallingApp.IIS.InstanceId);
                    ServerManagerUtils.RemoveApplicationPool(application.TemporaryPoolName);
                    break;
                case HostingEnvironment.Kestrel:
                    throw new NotImplementedException("PrepareEnvironmentForRollback is not implemented in kestrel environments yet.");
                default:
                    break;
            }
        }

        /// <summary>
        /// Restores the environment after rollback, starting the application pool.
        /// </summary>
        /// <param name="application">The application rollback information.</param>
        public void RestoreEnvironmentAfterRollback(ApplicationRollbackInfo application)
        {
            switch (Settings.Cnf.CallingApp.Hosting)
            {
                case HostingEnvironment.IIS:
                    ServerManagerUtils.StartApplicationPool(application.PoolName);
                    break;
                case HostingEnvironment.Kestrel:
                    throw new NotImplementedException("RestoreEnvironmentAfterRollback is not implemented in kestrel environments yet.");
                default:
                    break;
            }
        }

        /// <summary>
        /// Rolls back the database to its original name after switching to the new version.
        /// </summary>

        public abstract Task RollbackDatabases(Dictionary<string, DatabaseRollbackInfo> databases);

        /// <summary>
        /// Rolls back the NuGet package by recursively deleting the extracted directory.
        /// </summary>
        public async Task RollbackPackages(Dictionary<string, PackageRollbackInfo> packages)
        {
            TrackingUtils.Log("Starting rollback of NuGet packages and temporary content.", Microsoft.Extensions.Logging.LogLevel.Warning);

            try
            {
                foreach (var package in packages.Values)
                {
                    // 1. Delete the downloaded .nupkg file (physical save)
                    if (File.Exists(package.PackagePath))
                    {
                        TrackingUtils.Log($"Deleting package file: {package.PackagePath}", Microsoft.Extensions.Logging.LogLevel.Warning);
                        File.Delete(package.PackagePath);
                    }
                    else
                    {
                        TrackingUtils.Log($"Package file not found: {package.PackagePath}", Microsoft.Extensions.Logging.LogLevel.Warning);
                    }

                    // 2. Delete the extracted published output folder
                    if (Directory.Exists(package.ExtractedPackagePath))
                    {
                        TrackingUtils.Log($"Deleting extracted package folder: {package.ExtractedPackagePath}", Microsoft.Extensions.Logging.LogLevel.Warning);
                        await FileSystemUtils.DeleteDirectoryAsync(package.ExtractedPackagePath, true);
                    }
                    else
                    {
                        TrackingUtils.Log($"Extracted package folder not found: {package.ExtractedPackagePath}", Microsoft.Extensions.Logging.LogLevel.Warning);
                    }
                    if (Directory.Exists(package.ContentPath))
                    {
                        TrackingUtils.Log($"Deleting content folder: {package.ContentPath}", Microsoft.Extensions.Logging.LogLevel.Warning);
                        await FileSystemUtils.DeleteDirectoryAsync(package.ContentPath, true);
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(package.ContentPath))
                            TrackingUtils.Log($"Content folder not found: {package.ContentPath}", Microsoft.Extensions.Logging.LogLevel.Warning);
                    }
                }

                TrackingUtils.Log("Rollback of packages completed successfully.", Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            catch (Exception ex)
            {
                TrackingUtils.Log($"Error during rollback of packages: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                throw new ApplicationException($"An error occurred while rolling back NuGet packages.", ex);
            }
        }

        /// <summary>
        /// Restores the appsettings files from their saved content snapshots.
        /// </summary>
        public void RollbackAppSettings(List<AppSettingsRollbackInfo> settings)
        {
            AppSettingsRollbackInfo setting = new AppSettingsRollbackInfo();
            try
            {
                TrackingUtils.Log("Starting rollback of AppSettings files.", Microsoft.Extensions.Logging.LogLevel.Warning);

                foreach (AppSettingsRollbackInfo s in settings)
                {
                    setting = s;

                    if (!File.Exists(setting.FilePath))
                    {
                        TrackingUtils.Log($"'{setting.FilePath}' does not exists. Skipping restoration.", Microsoft.Extensions.Logging.LogLevel.Warning);
                        continue;
                    }

                    JsonConfigUtils.WriteJsonFileWithBase64(setting.ContentSnapshot, setting.FilePath);
                    TrackingUtils.Log($"'{setting.FilePath}' restored successfully.", Microsoft.Extensions.Logging.LogLevel.Warning);
                }

                TrackingUtils.Log("Rollback of AppSettings completed successfully.", Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            catch (Exception ex)
            {
                TrackingUtils.Log($"Error restoring appsettings file '{setting.FilePath}': {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                throw new ApplicationException($"An error occurred while restoring the appsettings.json file '{setting.FilePath}'.", ex);
            }
        }
    }
}
