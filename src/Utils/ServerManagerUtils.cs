using OBRIVIA.Updater.Configuration;
using Microsoft.Web.Administration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System.Collections;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Provides utility methods for managing IIS application pools and applications via the ServerManager API.
    /// </summary>
    public static class ServerManagerUtils
    {
        /// <summary>
        /// Creates a new application under the specified virtual path and binds it to the given application pool.
        /// </summary>
        /// <param name="poolName">The name of the application pool to assign to the new application.</param>
        /// <param name="virtualPath">The virtual path (e.g., "/api/v1/MyService") where the application will be registered.</param>
        /// <param name="physicalPath">The file system path to the application's files.</param>
        /// <exception cref="System.Exception">
        /// Thrown if the site cannot be found, if an application already exists at the specified virtual path, or if an unexpected error occurs while adding the application.
        /// </exception>
        public static IEnumerable<string> CreateApplicationInstance(string poolName, string virtualPath, string physicalPath, string protocol)
        {
            // The site is taken from the configured calling app's IIS instance id rather than
            // passed in. A missing site only becomes an error inside the try, where it gets
            // wrapped with the virtual path.
            ServerManager serverManager = new();
            var site = serverManager.Sites
                          .FirstOrDefault(s => s.Id == Settings.Cnf!.CallingApp!.IIS!.InstanceId);

            try
            {
                if (site == null)
                    throw new InvalidOperationException($"No site could be found with the id '{Settings.Cnf!.CallingApp!.IIS!.InstanceId}'");

                // Check if an application already exists at the specified virtual path
                bool appExists = site.Applications.Any(app => app.Path.Equals(virtualPath, StringComparison.OrdinalIgnoreCase));
                // An existing application returns its URLs without touching IIS, so repeating the
                // call with the same path gives the same result.
                if (appExists)
                {
                    TrackingUtils.Log($"Application with VirtualPath '{virtualPath}' already exists in site '{site.Name}'. Skipping creation.", LogLevel.Warning);
                    return BuildAppUrls(site, virtualPath, protocol);
                }

                TrackingUtils.Log($"Starting creation of application '{virtualPath}' in site '{site.Name}'...", LogLevel.Information);

                // The loop ends only by break, return or throw. Because the retry filter is i <
                // IOOperationAttempts, there are IOOperationAttempts + 1 tries. With 3 configured,
                // tries run for i = 0, 1, 2, 3 and the fourth failure is rethrown.
                for (var i = 0; true; i++)
                {
                    // This is checked before every try, so a cancel that arrives during the retry
                    // delay stops before another change is written to IIS.
                    Settings.Cnf!.ThrowIfCancellationRequested();

                    try
                    {
                        // Add the new application and set its application pool
                        var newApp = site.Applications.Add(virtualPath, physicalPath);

                        // Assign the provided application pool
                        newApp.ApplicationPoolName = poolName;

                        // Enable "Preload Enabled"
                        newApp.SetAttributeValue("preloadEnabled", true);

                        // Commit changes to IIS configuration
                        serverManager.CommitChanges();

                        TrackingUtils.Log($"Successfully added application '{virtualPath}' to site '{site.Name}'.", LogLevel.Information);

                        break;
                    }
                    catch (Exception ex) when (i < Settings.Cnf.IOOperationAttempts)
                    {
                        TrackingUtils.Log($"[Retry {i + 1}/{Settings.Cnf.IOOperationAttempts}] Failed to create '{virtualPath}' in site '{site.Name}': {ex.Message}", LogLevel.Warning);
                        Thread.Sleep(Settings.Cnf.IOOperationDelay);

                        // A failed CommitChanges can leave the added application pending in this
                        // manager's in-memory configuration. A new ServerManager reloads the
                        // stored configuration, so the next Add does not run into that leftover.
                        serverManager.Dispose();
                        serverManager = new ServerManager();
                        // The Site object belongs to the disposed manager, so it is fetched again.
                        // First throws if the site has vanished between tries, and the outer
                        // handler wraps that.
                        site = serverManager.Sites.First(s => s.Id == Settings.Cnf!.CallingApp!.IIS!.InstanceId);
                    }
                    catch (Exception ex)
                    {
                        // This is reached only when i equals IOOperationAttempts. The bare rethrow
                        // keeps the original exception for the outer handler to wrap.
                        TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while creating '{virtualPath}' in site '{site.Name}': {ex.Message}", LogLevel.Error);
                        throw;
                    }
                }

                // The site here comes from the manager that committed, so its bindings match the
                // configuration just written.
                return BuildAppUrls(site, virtualPath, protocol);
            }
            catch (OperationCanceledException) // Just propagate cancel exceptions
            {
                // Cancellation passes through unwrapped so callers can tell it apart from a
                // failure. Every other exception is wrapped with the virtual path.
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error creating application with VirtualPath '{virtualPath}': {ex.Message}", ex);
            }
            finally
            {
                // This disposes whichever manager is current, including one recreated inside the
                // retry loop.
                serverManager.Dispose();
            }
        }

        /// <summary>
        /// Removes an application and from its site with the specified virtual path.
        /// </summary>
        /// <param name="virtualPath">The virtual path that identifies the application to remove.</param>
        /// <exception cref="System.Exception">
        /// Thrown if the site or application does not exist, or if an unexpected error occurs while removing application.
        /// </exception>
        public static void RemoveApplicationInstance(string virtualPath, long siteId)
        {
            // The same pattern as creation is used, but the site id comes from the caller.
            ServerManager serverManager = new();
            var site = serverManager.Sites.FirstOrDefault(s => s.Id == siteId);

            try
            {
                if (site == null)
                    throw new InvalidOperationException($"No site could be found with the id '{siteId}'");

                // Check if the application exists in the site
                bool appExists = site.Applications.Any(app => app.Path.Equals(virtualPath, StringComparison.OrdinalIgnoreCase));
                // A missing application is not an error, so removal can be repeated without
                // failing.
                if (!appExists)
                {
                    TrackingUtils.Log($"Application with VirtualPath '{virtualPath}' does not exist in site '{site.Name}'. Skipping removal.", LogLevel.Warning);
                    return;
                }

                TrackingUtils.Log($"Starting removal of application '{virtualPath}' from site '{site.Name}'...", LogLevel.Information);

                for (int i = 0; true; i++)
                {
                    Settings.Cnf!.ThrowIfCancellationRequested();
                    
                    try
                    {
                        // Remove the specified application
                        var app = site.Applications[virtualPath];

                        site.Applications.Remove(app);

                        // Commit changes to IIS configuration
                        serverManager.CommitChanges();

                        TrackingUtils.Log($"Successfully removed application '{virtualPath}' from site '{site.Name}'.", LogLevel.Information);
                        break;
                    }
                    catch (Exception ex) when (i < Settings.Cnf.IOOperationAttempts)
                    {
                        TrackingUtils.Log($"[Retry {i + 1}/{Settings.Cnf.IOOperationAttempts}] Failed to remove '{virtualPath}' from site '{site.Name}': {ex.Message}", LogLevel.Warning);
                        Thread.Sleep(Settings.Cnf.IOOperationDelay);

                        // A fresh manager drops the removal left pending by the failed commit. The
                        // site is fetched again because the old Site belongs to the disposed
                        // manager.
                        serverManager.Dispose();
                        serverManager = new ServerManager();
                        site = serverManager.Sites.First(s => s.Id == siteId);
                    }
                    catch (Exception ex)
                    {
                        TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while removing '{virtualPath}' from site '{site.Name}': {ex.Message}", LogLevel.Error);
                        throw;
                    }
                }
            }

            catch (OperationCanceledException) // Just propagate cancel exceptions
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error removing application with virtual path '{virtualPath}': {ex.Message}", ex);
            }
            finally
            {
                serverManager.Dispose();
            }
        }

        /// <summary>
        /// Creates a new application pool for the given version
        /// </summary>
        /// <param name="version">The application version</param>
        /// <exception cref="System.Exception">Thrown when something weird happens with IIS</exception>
        public static ApplicationPool CreateApplicationPool(string version)
        {
            ServerManager serverManager = new();
            // The name combines project name, calling app context and version, so each version
            // gets its own pool.
            var poolName = PathUtils.BuildPoolName(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp!.Context, version);

            try
            {
                bool poolExists = serverManager.ApplicationPools.Any(pool => pool.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase));
                // An existing pool is returned as it is. Its settings are not changed to match the
                // ones applied below.
                if (poolExists)
                {
                    TrackingUtils.Log($"Application pool '{poolName}' already exists. Skipping creation.", LogLevel.Warning);
                    return serverManager.ApplicationPools[poolName];
                }

                TrackingUtils.Log($"Starting creation of application pool '{poolName}' with version '{version}'...", LogLevel.Information);

                for (int i = 0; true; i++)
                {
                    Settings.Cnf!.ThrowIfCancellationRequested();

                    try
                    {
                        ApplicationPool appPool = serverManager.ApplicationPools.Add(poolName);

                        appPool.ManagedRuntimeVersion = "";                                // No managed code
                        appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;      // Set the Integrated mode of the app pool
                        appPool.AutoStart = true;                                          // Set the start automatically of the app pool
                        appPool.StartMode = StartMode.AlwaysRunning;                       // Set the start mode to AlwaysRunning
                        appPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem; // Set the user to Local System
                        appPool.ProcessModel.IdleTimeout = TimeSpan.Zero;                  // Set the idle timeout to 0 so it doesn't stop
                        // Zero turns off interval recycling, so the pool restarts only at the two
                        // daily times below, 01:00 and 15:00.
                        appPool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(0);  //Disable time periods
                        appPool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("01:00:00"));  //Set one restart schedule
                        appPool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("15:00:00"));  //Set other restart schedule
                        serverManager.CommitChanges();

                        TrackingUtils.Log($"Successfully created application pool '{poolName}' with settings: PipelineMode=Integrated, Identity=LocalSystem, StartMode=AlwaysRunning, IdleTimeout=None.", LogLevel.Information);

                        return appPool;
                    }
                    catch (Exception ex) when (i < Settings.Cnf.IOOperationAttempts)
                    {
                        TrackingUtils.Log($"[Retry {i + 1}/{Settings.Cnf.IOOperationAttempts}] Failed to create application pool '{poolName}': {ex.Message}", LogLevel.Warning);
                        Thread.Sleep(Settings.Cnf.IOOperationDelay);

                        // There is no pool object to fetch again here. Add runs on the new manager
                        // at the next try, without the pool left pending by the failed commit.
                        serverManager.Dispose();
                        serverManager = new ServerManager();
                    }
                    catch (Exception ex)
                    {
                        TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while creating application pool '{poolName}': {ex.Message}", LogLevel.Error);
                        throw;
                    }
                }

            }
            catch (OperationCanceledException) //Just propagate cancel exceptions
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error creating application pool '{poolName}': {ex.Message}", ex);
            }
            finally
            {
                serverManager.Dispose();
            }
        }

        /// <summary>
        /// Removes an application pool in IIS by name
        /// </summary>
        /// <param name="poolName">The application pool name</param>
        /// <exception cref="System.Exception">Thrown when something weird happens with IIS</exception>
        public static void RemoveApplicationPool(string poolName)
        {
            ServerManager serverManager = new();

            try
            {
                // A missing pool is not an error, so removal can be repeated without failing.
                bool poolExists = serverManager.ApplicationPools.Any(pool => pool.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase));

                if (!poolExists)
                {
                    TrackingUtils.Log($"Application pool '{poolName}' does not exist. Skipping removal.", LogLevel.Warning);
                    return;
                }

                TrackingUtils.Log($"Starting removal of application pool '{poolName}'...", LogLevel.Information);

                for (int i = 0; true; i++)
                {
                    Settings.Cnf!.ThrowIfCancellationRequested();

                    try
                    {
                        // The pool is looked up on each try from the current manager, which may
                        // have been recreated.
                        var appPool = serverManager.ApplicationPools[poolName];
                        serverManager.ApplicationPools.Remove(appPool);
                        serverManager.CommitChanges();

                        TrackingUtils.Log($"Application pool '{poolName}' was successfully removed.", LogLevel.Information);

                        break;
                    }
                    catch (Exception ex) when (i < Settings.Cnf.IOOperationAttempts)
                    {
                        TrackingUtils.Log($"[Retry {i + 1}/{Settings.Cnf.IOOperationAttempts}]: {ex.Message}", LogLevel.Warning);
                        Thread.Sleep(Settings.Cnf.IOOperationDelay);

                        serverManager.Dispose();
                        serverManager = new ServerManager();
                    }
                    catch (Exception ex)
                    {
                        TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while removing application pool '{poolName}': {ex.Message}", LogLevel.Error);
                        throw;
                    }
                }
            }
            catch (OperationCanceledException) // Just propagate cancel exceptions
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error removing application pool '{poolName}': {ex.Message}", ex);
            }
            finally
            {
                serverManager.Dispose();
            }
        }

        /// <summary>
        /// Starts an existing application pool in IIS by name.
        /// </summary>
        /// <param name="poolName">The name of the application pool to start.</param>
        /// <exception cref="System.Exception">Thrown when something goes wrong when managing the application pool in IIS.</exception>
        public static void StartApplicationPool(string poolName)
        {
            ServerManager serverManager = new();

            try
            {
                // A blank name returns with a warning instead of throwing.
                if (string.IsNullOrWhiteSpace(poolName))
                {
                    TrackingUtils.Log("Application pool name must be provided to start an application pool.", LogLevel.Warning);
                    return;
                }

                if (!serverManager.ApplicationPools.Any(pool => pool.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase)))
                {
                    TrackingUtils.Log($"Application pool '{poolName}' does not exist. Skipping start process.", LogLevel.Warning);
                    return;
                }

                var appPool = serverManager.ApplicationPools[poolName];

                // Starting counts as done, so a pool already on its way up is not started a second
                // time.
                if (appPool.State == ObjectState.Started || appPool.State == ObjectState.Starting)
                {
                    TrackingUtils.Log($"Application pool '{poolName}' is already in state '{appPool.State}'. No action needed.", LogLevel.Warning);
                    return;
                }

                for (int i = 0; true; i++)
                {
                    Settings.Cnf!.ThrowIfCancellationRequested();

                    try
                    {
                        // Start changes runtime state, not configuration, so no CommitChanges is
                        // needed.
                        appPool.Start();
                        TrackingUtils.Log($"Application pool '{poolName}' started successfully.", LogLevel.Information);
                        break;
                    }
                    catch (Exception ex) when (i < Settings.Cnf.IOOperationAttempts)
                    {
                        TrackingUtils.Log($"[Retry {i + 1}/{Settings.Cnf.IOOperationAttempts}] Failed to start application pool '{poolName}': {ex.Message}", LogLevel.Warning);
                        Thread.Sleep(Settings.Cnf.IOOperationDelay);

                        serverManager.Dispose();
                        serverManager = new ServerManager();
                        // The pool object is tied to its manager, so it is looked up again on the
                        // new one before the next try.
                        appPool = serverManager.ApplicationPools[poolName];
                    }
                    catch (Exception ex)
                    {
                        TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while starting application pool '{poolName}': {ex.Message}", LogLevel.Error);
                        throw;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error starting application pool '{poolName}': {ex.Message}", ex);
            }
            finally
            {
                serverManager.Dispose();
            }
        }

        /// <summary>
        /// Stops an existing application pool in IIS by name.
        /// </summary>
        /// <param name="poolName">The name of the application pool to stop.</param>
        /// <exception cref="System.Exception">Thrown when something goes wrong when managing the application pool in IIS.</exception>
        public static void StopApplicationPool(string poolName)
        {
            ServerManager serverManager = new();

            try
            {
                if (string.IsNullOrWhiteSpace(poolName))
                {
                    TrackingUtils.Log("Application pool name must be provided to stop an application pool.", LogLevel.Warning);
                    return;
                }

                if (!serverManager.ApplicationPools.Any(pool => pool.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase)))
                {
                    TrackingUtils.Log($"Application pool '{poolName}' does not exist. Skipping stop process.", LogLevel.Warning);
                    return;
                }

                var appPool = serverManager.ApplicationPools[poolName];

                // Stopping counts as done, so a pool already shutting down is not stopped a second
                // time.
                if (appPool.State == ObjectState.Stopped || appPool.State == ObjectState.Stopping)
                {
                    TrackingUtils.Log($"Application pool '{poolName}' is already in state '{appPool.State}'. No action needed.", LogLevel.Warning);
                    return;
                }

                for (int i = 0; true; i++)
                {
                    Settings.Cnf!.ThrowIfCancellationRequested();

                    try
                    {
                        appPool.Stop();
                        TrackingUtils.Log($"Application pool '{poolName}' stopped successfully.", LogLevel.Information);
                        break;
                    }
                    catch (Exception ex) when (i < Settings.Cnf.IOOperationAttempts)
                    {
                        TrackingUtils.Log($"[Retry {i + 1}/{Settings.Cnf.IOOperationAttempts}] Failed to stop application pool '{poolName}': {ex.Message}", LogLevel.Warning);
                        Thread.Sleep(Settings.Cnf.IOOperationDelay);

                        serverManager.Dispose();
                        serverManager = new ServerManager();
                        // The pool object is tied to its manager, so it is looked up again on the
                        // new one before the next try.
                        appPool = serverManager.ApplicationPools[poolName];
                    }
                    catch (Exception ex)
                    {
                        TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while stopping application pool '{poolName}': {ex.Message}", LogLevel.Error);
                        throw;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error stopping application pool '{poolName}': {ex.Message}", ex);
            }
            finally
            {
                serverManager.Dispose();
            }
        }

        /// <summary>
        /// Determines whether there is an IIS application assigned to a specific physical directory path
        /// and returns the associated site and application if found.
        /// </summary>
        /// <param name="physicalPath">The physical directory path to check for an assigned IIS application.</param>
        /// <param name="site">When this method returns, contains the <see cref="Site"/> associated with the matched application, or <c>null</c> if none is found.</param>
        /// <param name="foundApp">When this method returns, contains the <see cref="Application"/> found at the given path, or <c>null</c> if none is found.</param>
        /// <returns>
        /// <c>true</c> if an IIS application with an assigned application pool is found for the given path; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasAnApplicationAssigned(string physicalPath, out Site? site, out Application? foundApp)
        {
            using ServerManager serverManager = new();

            // The outs are cleared first so they are null on every false return.
            site = null;
            foundApp = null;

            // Sites are scanned in enumeration order and the first match with a pool wins. Each
            // application is compared through its first virtual directory, after expanding
            // environment variables such as %SystemDrive%. The match ignores case but nothing
            // else, so a trailing separator on one side prevents a match.
            foreach (var currentSite in serverManager.Sites)
            {
                // Busca una aplicación que use el mismo physicalPath en su VirtualDirectory
                var app = currentSite.Applications
                    .FirstOrDefault(app => string.Equals(Environment.ExpandEnvironmentVariables(app.VirtualDirectories[0].PhysicalPath), physicalPath, StringComparison.OrdinalIgnoreCase));

                // An application without a pool name does not count as assigned, and the search
                // moves on to the next site.
                if (app != null && !string.IsNullOrEmpty(app.ApplicationPoolName))
                {
                    site = currentSite;
                    foundApp = app;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one URL per site binding of the given protocol. Throws InvalidOperationException
        /// when no binding matches.
        /// </summary>
        public static List<string> BuildAppUrls(Site site, string virtualPath, string protocol)
        {
            var bindings = site.Bindings.Where(b => b.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase));

            var urls = new List<string>();

            // Normalize virtual path
            virtualPath = virtualPath.StartsWith("/") ? virtualPath : "/" + virtualPath;

            foreach (var binding in bindings)
            {
                // The limit of 3 keeps any further colons inside the host part.
                var parts = binding.BindingInformation.Split(':', 3); // Format is often IP:Port:Host
                var ip = parts[0];
                // Port 80 is the only port left out of the URL, whatever the protocol.
                var port = parts[1] != "80" ? $":{parts[1]}" : ""; // Hide default ports
                var host = parts[2];

                string domain;

                if (string.IsNullOrEmpty(host) || host == "*")
                {
                    // No host header, fallback to IP (or localhost if wildcard)
                    domain = ip == "*" ? "localhost" + port : ip + port;
                }
                else
                {
                    // Host header is defined
                    domain = host + port;
                }

                urls.Add($"{protocol}://{domain}{virtualPath}");
            }

            // An empty result is turned into an exception, so callers never receive zero URLs.
            if (!urls.Any())
            {
                TrackingUtils.Log($"No bindings found for protocol '{protocol}' in site '{site.Name}'.", LogLevel.Warning);
                throw new InvalidOperationException($"No bindings found for protocol '{protocol}' in site '{site.Name}'.");
            }

            return urls;
        }
    }
}
