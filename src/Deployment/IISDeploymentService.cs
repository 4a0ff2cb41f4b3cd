using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Extensions.Logging;

namespace OBRIVIA.Updater.Deployment
{
    /// <summary>
    /// Deployment service implementation that supports both IIS (ASP.NET Core ANCM) hosting
    /// and direct Kestrel hosting (via appsettings-driven <c>IPHOST</c> block).
    /// Provides high-level operations for deploying, locating, relocating and removing IIS application versions
    /// as part of switch and update workflows. This implementation encapsulates calls to ServerManager utilities
    /// and file system utilities while exposing a focused API for service workflows.
    /// </summary>
    public class IISDeploymentService : DeploymentService
    {
        /// <summary>
        /// Deploys the new application version.
        /// Builds the prepared version of the application, creates the isolated pool(s) and hosting entry points (IIS site,
        /// Kestrel appsettings <c>IPHOST</c> block, or both) and applies binding information.
        /// </summary>
        /// <returns>An enumerable with the accessible URL[s] for the deployed instance.</returns>
        public override async Task<IEnumerable<string>> DeployNewVersionApplication()
        {
            TrackingUtils.Log($"Deploying new version '{UpdateSettings.Cnf.NewVersion}' for context '{Settings.Cnf.CallingApp.Context}'. Preparing application files and configuring IIS/Kestrel.");

            try
            {
                string contentPath = PathUtils.BuildContentPath(
                    UpdateSettings.Cnf.PackageNamespace,
                    Settings.Cnf.CallingApp.MainPackage
                );

                // Cancellation is checked between every step, so a cancel stops before the next
                // file or IIS change and the method returns an empty result instead of a partial
                // URL list.
                Settings.Cnf.ThrowIfCancellationRequested();

                var versionPath = PathUtils.BuildPhysicalPath(
                                                Settings.Cnf.ProjectName,
                                                Settings.Cnf.CallingApp.Context,
                                                Settings.Cnf.CallingApp.PhysicalPath,
                                                UpdateSettings.Cnf.NewVersion
                                            );

                await ApplyDeploymentContent(
                                    Settings.Cnf.CallingApp.PhysicalPath,
                                    versionPath,
                                    contentPath,
                                    Settings.Cnf.CallingApp.Context,
                                    Settings.Cnf.CallingApp.Hosting
                                );

                string appVirtual = PathUtils.BuildVirtualPath(
                                                    Settings.Cnf.ProjectName,
                                                    Settings.Cnf.CallingApp.Context,
                                                    UpdateSettings.Cnf.NewVersion
                                                );

                // This is the companion app's context combined with the new version, so the
                // deployed copy points at the companion's versioned path and not its live one.
                string appsettingVirtual = PathUtils.BuildVirtualPath(
                                                            Settings.Cnf.ProjectName,
                                                            UpdateSettings.Cnf.CompanionApp.Context,
                                                            UpdateSettings.Cnf.NewVersion
                                                        );

                // The live and versioned virtual paths of both this app and its companion are
                // passed together, so the new version's appsettings can be rewritten from live
                // addresses to versioned ones for the given hosting mode.
                ChangeAppSettings(
                    versionPath,
                    Settings.Cnf.CallingApp.IIS.VirtualPath,
                    appVirtual,
                    UpdateSettings.Cnf.CompanionApp.IIS.VirtualPath,
                    appsettingVirtual,
                    UpdateSettings.Cnf.NewVersion,
                    Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.CallingApp.Hosting
                );

                // This is recorded only after ChangeAppSettings has returned, so a rollback entry
                // exists only for a folder whose appsettings were actually rewritten.
                UpdateSettings.Cnf.Rollback.AppSettings.Add(new AppSettingsRollbackInfo(versionPath));

                Settings.Cnf.ThrowIfCancellationRequested();

                // The pool has to exist before the instance, because the instance is created with
                // pool.Name.
                var pool = ServerManagerUtils.CreateApplicationPool(UpdateSettings.Cnf.NewVersion);

                Settings.Cnf.ThrowIfCancellationRequested();

                var accessibleUrls = ServerManagerUtils.CreateApplicationInstance(
                    pool.Name,
                    appVirtual,
                    versionPath,
                    Settings.Cnf.CallingApp.Protocol
                );

                TrackingUtils.Log($"New version '{UpdateSettings.Cnf.NewVersion}' deployed successfully for context '{Settings.Cnf.CallingApp.Context}'. Accessible URL[s]: {string.Join(", ", accessibleUrls)}");
                return accessibleUrls;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as an empty URL list and does not call CancelOperation;
                // callers must treat an empty result as "not deployed".
                TrackingUtils.Log("The deployment of the new application version was canceled by the user or system.", LogLevel.Warning);
                return Array.Empty<string>();
            }
            catch
            {
                // Any other failure cancels the shared operation so later workflow steps stop, and
                // the bare throw keeps the original stack.
                Settings.Cnf.CancelOperation();
                throw;
            }
        }

        /// <summary>
        /// Relocates the application to make the specified version the active deployment and cancels the operation on error.
        /// Performs the full relocation sequence: stops application pools, swaps folders (backup/new), reconfigures 
        /// appsettings <c>IPHOST</c>, removes the old app instance and pool, then starts the primary pool.
        /// </summary>
        /// <param name="companionApp">The companion application instance model.</param>
        /// <param name="version">The application version that should become active after relocation.</param>
        /// <returns>A task that completes when the relocation completes or fails.</returns>
        public override async Task RelocateApplication(AppInstanceData companionApp, string version)
        {
            TrackingUtils.Log($"Relocating application to activate version '{version}' for context '{Settings.Cnf.CallingApp.Context}'.");

            try
            {
                // Rutas calculadas
                string rollbackDestPath = PathUtils.BuildPhysicalPath(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context, Settings.Cnf.CallingApp.PhysicalPath, Settings.Cnf.CurrentVersion);
                // This is the folder of the version being activated. rollbackDestPath is where the
                // current version's folder will be, and the live application is moved there as its
                // backup.
                string newVersionPath = PathUtils.BuildPhysicalPath(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context, Settings.Cnf.CallingApp.PhysicalPath, version);

                // Virtual paths
                string rollbackVirtual = PathUtils.BuildVirtualPath(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context, version);
                // The virtual path and pool name refer to the side-by-side instance of the version
                // being activated. It is removed once its files become the live application.
                string newPoolName = PathUtils.BuildPoolName(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context, version);

                // Paths principales y secundarios
                string updatePath = PathUtils.BuildUpdaterFolderPath(Settings.Cnf.CallingApp.PhysicalPath);
                // The updater folder moves from the live path into the new version folder. That
                // way it ends up back under the live path after the swap, and it does not go into
                // the backup.
                string regularUpdatePath = PathUtils.BuildUpdaterFolderPath(newVersionPath);

                Settings.Cnf.ThrowIfCancellationRequested();

                // Stop pools
                ServerManagerUtils.StopApplicationPool(Settings.Cnf.CallingApp.IIS.PoolName);
                // Both pools are stopped before any folder is deleted or moved, so neither process
                // holds files in the paths being changed.
                ServerManagerUtils.StopApplicationPool(newPoolName);

                Settings.Cnf.ThrowIfCancellationRequested();

                // Clean corresponding backups
                await FileSystemUtils.DeleteDirectoryAsync(rollbackDestPath, true);

                Settings.Cnf.ThrowIfCancellationRequested();

                // Copy current appsettings to next version
                string currentConfig = PathUtils.BuildConfigFilePath(Settings.Cnf.CallingApp.PhysicalPath);
                string nextConfig = PathUtils.BuildConfigFilePath(newVersionPath);

                // The live config is copied while both folders are still in their original places.
                // It must happen before the live folder is moved away.
                CopyAppSettings(
                    currentConfig,
                    nextConfig,
                    Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.CallingApp.Hosting
                );

                Settings.Cnf.ThrowIfCancellationRequested();

                // Move updater folder to new version
                TrackingUtils.Log($"Copying updater folder to new application.");
                // This move has to come before the live folder is moved to the backup path, or the
                // updater would leave with it.
                await FileSystemUtils.MoveDirectoryAsync(updatePath, regularUpdatePath);
                TrackingUtils.Log($"Successfully updater moved {updatePath} -> '{regularUpdatePath}'.");

                Settings.Cnf.ThrowIfCancellationRequested();

                // Move current app -> rollback dest
                TrackingUtils.Log($"Moving current application from '{Settings.Cnf.CallingApp.PhysicalPath}' to backup at '{rollbackDestPath}'.");

                // From here until the move into the live path completes, nothing sits at
                // CallingApp.PhysicalPath.
                await FileSystemUtils.MoveDirectoryAsync(Settings.Cnf.CallingApp.PhysicalPath, rollbackDestPath);

                TrackingUtils.Log($"Successfully moved current application to backup: '{rollbackDestPath}'.");

                Settings.Cnf.ThrowIfCancellationRequested();

                string appVirtualPath = PathUtils.BuildVirtualPath(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context, Settings.Cnf.CurrentVersion);
                // The companion's versioned path uses the opposite context with the current
                // version, matching how DeployNewVersionApplication builds it for a new version.
                string companionVirtual = PathUtils.BuildVirtualPath(Settings.Cnf.ProjectName, UpdaterRequestContextExtension.Opposite(Settings.Cnf.CallingApp.Context), Settings.Cnf.CurrentVersion);

                // Change appsettings -> rollback dest
                ChangeAppSettings(
                    rollbackDestPath,
                    Settings.Cnf.CallingApp.IIS.VirtualPath,
                    appVirtualPath,
                    companionApp.IIS.VirtualPath,
                    companionVirtual,
                    Settings.Cnf.CurrentVersion,
                    Settings.Cnf.CallingApp.Context,
                    Settings.Cnf.CallingApp.Hosting
                );

                Settings.Cnf.ThrowIfCancellationRequested();

                // Move new version to original path
                TrackingUtils.Log($"Relocating new application version from '{newVersionPath}' to '{Settings.Cnf.CallingApp.PhysicalPath}'.");
                // This is the swap itself. The primary pool is started only after the instance and
                // pool of the activated version are removed, so it never serves a half-moved
                // folder.
                await FileSystemUtils.MoveDirectoryAsync(newVersionPath, Settings.Cnf.CallingApp.PhysicalPath);
                TrackingUtils.Log($"Successfully relocated new application to '{Settings.Cnf.CallingApp.PhysicalPath}'.");

                Settings.Cnf.ThrowIfCancellationRequested();

                // Remove the version's application instance and pool
                ServerManagerUtils.RemoveApplicationInstance(rollbackVirtual, Settings.Cnf.CallingApp.IIS.InstanceId);
                // The version pool was stopped at the start, so it can be removed here without
                // stopping it again.
                ServerManagerUtils.RemoveApplicationPool(newPoolName);

                // Start primary pool
                ServerManagerUtils.StartApplicationPool(Settings.Cnf.CallingApp.IIS.PoolName);

                TrackingUtils.Log($"Application successfully relocated and new version '{version}' is now active for context '{Settings.Cnf.CallingApp.Context}'.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns normally without CancelOperation. Moves and stopped pools
                // from earlier steps are left as they are.
                TrackingUtils.Log("The application could not be relocated because the operation was canceled.", LogLevel.Warning);
            }
            catch
            {
                Settings.Cnf.CancelOperation();
                throw;
            }
        }

        /// <summary>
        /// Deploys a version directory as an IIS application (or refreshes the Kestrel <c>IPHOST</c> entry) for switch operations.
        /// Removes existing hosting entry for the version (if any), recreates the isolated pool and the hosting entry,
        /// and applies bindings. Rethrows exceptions to abort the enclosing update or switch operation.
        /// </summary>
        /// <returns>An enumerable of accessible URLs for the deployed version.</returns>
        public override IEnumerable<string> DeployVersionApplication()
        {
            try
            {
                string versionPath = PathUtils.BuildPhysicalPath(
                                                Settings.Cnf.ProjectName,
                                                Settings.Cnf.CallingApp.Context,
                                                Settings.Cnf.CallingApp.PhysicalPath,
                                                SwitchSettings.Cnf.Version
                                            );

                string appVirtualPath = PathUtils.BuildVirtualPath(
                                                    Settings.Cnf.ProjectName,
                                                    Settings.Cnf.CallingApp.Context,
                                                    SwitchSettings.Cnf.Version
                                                );

                // An existing application on this folder is removed so that recreating the pool
                // and instance does not collide with it.
                if (ServerManagerUtils.HasAnApplicationAssigned(
                                        versionPath,
                                        out Microsoft.Web.Administration.Site site,
                                        out Microsoft.Web.Administration.Application application))
                {
                    TrackingUtils.Log($"Found application '{application.Path}' under site '{site.Name}' pointing to downloaded version.");

                    // The instance is removed first, so the pool has no application left when it
                    // is stopped and removed.
                    ServerManagerUtils.RemoveApplicationInstance(application.Path, site.Id);

                    ServerManagerUtils.StopApplicationPool(application.ApplicationPoolName);
                    ServerManagerUtils.RemoveApplicationPool(application.ApplicationPoolName);
                }

                Settings.Cnf.ThrowIfCancellationRequested();

                // CreateApplicationPool builds the pool from the version, so a removed pool with
                // the same name is recreated fresh.
                var pool = ServerManagerUtils.CreateApplicationPool(SwitchSettings.Cnf.Version);

                Settings.Cnf.ThrowIfCancellationRequested();

                var accessibleUrls = ServerManagerUtils.CreateApplicationInstance(
                                                    pool.Name,
                                                    appVirtualPath,
                                                    versionPath,
                                                    Settings.Cnf.CallingApp.Protocol
                                                );

                TrackingUtils.Log($"Version '{SwitchSettings.Cnf.Version}' deployed successfully for context '{Settings.Cnf.CallingApp.Context}'. Accessible URL[s]: {string.Join(", ", accessibleUrls)}");
                return accessibleUrls;
            }
            catch (OperationCanceledException)
            {
                TrackingUtils.Log($"The application version '{SwitchSettings.Cnf.Version}' could not be deployed for switch process because the operation was canceled.", LogLevel.Warning);
                // As in the other deploy method, cancellation yields no URLs rather than an
                // exception.
                return Array.Empty<string>();
            }
            catch
            {
                Settings.Cnf.CancelOperation();
                throw;
            }
        }

        /// <summary>
        /// Deletes an application version's files and removes any IIS application instance pointing to the specified physical location.
        /// </summary>
        /// <param name="downloadedVersionPath">The physical path of the downloaded version to remove.</param>
        /// <returns>A task that completes when deletion finishes or when an error is thrown.</returns>
        public override async Task DeleteVersionApplication(string downloadedVersionPath)
        {
            try
            {
                TrackingUtils.Log($"Deleting application and files for version '{DeleteSettings.Cnf.Version}' in context '{Settings.Cnf.CallingApp.Context}'.");

                // Search for an IIS application instance assigned to the specified downloaded version path
                if (ServerManagerUtils.HasAnApplicationAssigned(downloadedVersionPath, out Microsoft.Web.Administration.Site site, out Microsoft.Web.Administration.Application application))
                {
                    TrackingUtils.Log($"Found application '{application.Path}' under site '{site.Name}' pointing to downloaded version.");

                    // Remove the IIS application instance
                    ServerManagerUtils.RemoveApplicationInstance(application.Path, site.Id);

                    // Stop the application pool using the specific version name to avoid
                    // stopping other application pools that could belong to other hosted
                    // applications (for example: app1-v1.0.0.0 and app2-v1.0.0.0).
                    ServerManagerUtils.StopApplicationPool(application.ApplicationPoolName);

                    // Remove the application pool after it's stopped to release file locks.
                    ServerManagerUtils.RemoveApplicationPool(application.ApplicationPoolName);
                }

                // Delete the downloaded version directory
                TrackingUtils.Log($"Deleting downloaded version directory: '{downloadedVersionPath}'...");
                // Files are deleted only after the pool is stopped and removed, so the worker
                // process holds no locks on them.
                await FileSystemUtils.DeleteDirectoryAsync(downloadedVersionPath, recursive: true);

                // Remove the versions folder when empty
                string versionsDir = Path.GetDirectoryName(downloadedVersionPath);
                if (FileSystemUtils.IsDirectoryEmpty(versionsDir))
                {
                    TrackingUtils.Log($"Deleting empty versions directory: '{versionsDir}'.");

                    // The delete is non-recursive, so only the versions folder itself goes, and
                    // only when it is empty.
                    await FileSystemUtils.DeleteDirectoryAsync(versionsDir, recursive: false);
                }

                TrackingUtils.Log($"Downloaded version '{DeleteSettings.Cnf.Version}' has been completely removed from IIS and disk for context '{Settings.Cnf.CallingApp.Context}'.");
            }
            catch (Exception e)
            {
                // Unlike the other methods, every exception here, OperationCanceledException
                // included, is wrapped, and the shared operation is not canceled.
                throw new Exception($"Unexpected error while deleting IIS application version '{DeleteSettings.Cnf.Version}'", e);
            }
        }
    }
}
