using NuGet.Versioning;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using ISettings = NuGet.Configuration.ISettings;
using PackageSource = NuGet.Configuration.PackageSource;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using OBRIVIA.Updater.Tracking;
using OBRIVIA.Updater.Nuget;
using Microsoft.Extensions.Logging;
using OBRIVIA.Updater.Configuration;

namespace OBRIVIA.Updater.Package
{
    public static class NuGetHelper
    {
        private const string _fallbackSourceUrl = "https://api.nuget.org/v3/index.json";
        /// <summary>
        /// One shared listener built when the class is first used. Each NuGet call first sets
        /// CurrentAction so progress is reported against the right step.
        /// </summary>
        private static NuGetOperationListener _nugetLogger = new NuGetOperationListener(Settings.Cnf.Tracker);

        /// <summary>
        /// Saves all NuGet resources needed for the updating process
        /// </summary>
        [Trace(UpdaterStep.ObtainResources)]
        public static async Task ObtainUpdateResources()
        {
            // Rollback entries from an earlier run are cleared; DownloadPackage and ExtractPackage
            // refill them during this run.
            UpdateSettings.Cnf.Rollback.Packages.Clear();

            try
            {
                TrackingUtils.Log("Starting to obtain NuGet resources for the main package.", LogLevel.Information);
                NuGetVersion mainPackageVersion = await ObtainNugetResource(
                                                                Settings.Cnf.CallingApp.MainPackage,
                                                                UpdateSettings.Cnf.PackageNamespace,
                                                                UpdateSettings.Cnf.NugetUrl,
                                                                UpdateSettings.Cnf.PreReleaseVersions,
                                                                UpdateSettings.Cnf.NewVersion
                                                            );
                // The resolved main version replaces NewVersion, so the database package below is
                // requested at exactly that version, even when NewVersion started out null.
                UpdateSettings.Cnf.NewVersion = mainPackageVersion.ToString();
                
                TrackingUtils.Log($"Successfully obtained NuGet resource for main package. Version: {UpdateSettings.Cnf.NewVersion}", LogLevel.Information);

                // The database package is only fetched in the BACK context.
                if (Settings.Cnf.CallingApp.Context == UpdaterRequestContext.BACK)
                {
                    TrackingUtils.Log("Obtaining NuGet resources for the database package.", LogLevel.Information);
                    await ObtainNugetResource(
                            AvailableNuGetPackages.DATABASE,
                            UpdateSettings.Cnf.PackageNamespace,
                            UpdateSettings.Cnf.NugetUrl,
                            UpdateSettings.Cnf.PreReleaseVersions,
                            UpdateSettings.Cnf.NewVersion
                        );

                    TrackingUtils.Log("Successfully obtained NuGet resource for database package.", LogLevel.Information);
                }
            }
            catch (OperationCanceledException)
            {
                TrackingUtils.Log("The Nuget resources could not be obtained because the operation was canceled.", LogLevel.Warning);
            }
            catch (Exception)
            {
                // Any other failure cancels the shared operation before rethrowing, so work
                // watching the same token also stops.
                Settings.Cnf.CancelOperation();
                throw;
            }
        }

        /// <summary>
        /// Obtains the specified or latest version of a NuGet package, downloads it along with its dependencies,
        /// extracts the package content to the specified destination path, and prepares the final content structure.
        /// </summary>
        /// <param name="packageType">Type of the NuGet package to evaluate and download.</param>
        /// <param name="packageNamespace">Namespace used to build the package identifier and its local paths.</param>
        /// <param name="nugetUrl">URL of the remote NuGet package source.</param>
        /// <param name="preReleaseVersions">Indicates whether pre-release versions are taken when the latest version is resolved.</param>
        /// <param name="version">If specified, the version is searched; otherwise, the latest available version is obtained.</param>
        /// <returns>
        /// The <see cref="Task"/> that represents the asynchronous operation. The task result contains the resolved package version.
        /// </returns>
        /// <exception cref="Exception">
        /// Thrown when no version of the package can be obtained, dependencies cannot be resolved,
        /// or any download/extraction operation fails.
        /// </exception>
        private static async Task<NuGetVersion> ObtainNugetResource(AvailableNuGetPackages packageType, string packageNamespace, string nugetUrl, bool preReleaseVersions, string? version = null)
        {
            var packageId = PathUtils.BuildPackageId(packageNamespace, packageType);
            var packageBasePath = PathUtils.BuildPackageBasePath(packageNamespace, packageType);
            var cachePath = PathUtils.BuildCachePath(packageNamespace, packageType);
            // Checked before any network access, so a canceled run does no remote work.
            Settings.Cnf.ThrowIfCancellationRequested();
            TrackingUtils.Log($"Resolving NuGet resource for package '{packageId}'", LogLevel.Information);

            // The TryParse result is ignored. A null or unparseable version leaves
            // requestedVersion null, which means the latest version is resolved.
            NuGetVersion.TryParse(version, out NuGetVersion? requestedVersion);
            SourceRepository remoteRepository = GetRepository(nugetUrl, "Remote repository", false);
            TrackingUtils.Log($"Accessing remote repository: {remoteRepository.PackageSource.Source}", LogLevel.Information);
            NuGetVersion versionFound = await GetLatestOrRequestedVersion(packageId, requestedVersion, preReleaseVersions, remoteRepository);

            // A null here comes from GetLatestOrRequestedVersion swallowing its failure.
            if (versionFound is null)
            {
                throw new Exception($"No version could be obtained for package '{packageId}' at '{remoteRepository.PackageSource.Source}'.");
            }
            // If the resolved version matches the installed one, the operation is canceled and
            // nothing is downloaded. The version is still returned and written back to NewVersion.
            if(IsSameVersion(UpdateSettings.Cnf.CurrentVersion, versionFound))
            {
                TrackingUtils.Log("Application is already at the latest version. Update is not required.", LogLevel.Warning);
                Settings.Cnf.CancelOperation();
                return versionFound;
            }

            // Local sources are created on disk if missing, so the cache folder exists before it
            // is queried.
            SourceRepository cacheRepository = GetRepository(cachePath, "Cache repository", true);
            TrackingUtils.Log("Retrieving package dependencies...", LogLevel.Information);
            // Dependencies are read from the remote feed, not the cache, since the cache may not
            // yet hold the package.
            IEnumerable<PackageDependency> packageDependencies = await GetDependencies(packageId, versionFound, remoteRepository);
            var missingPackages = await CheckMissingPackages(packageId,
                                                            versionFound,
                                                            packageDependencies,
                                                            preReleaseVersions,
                                                            cacheRepository,
                                                            remoteRepository);
            TrackingUtils.Log($"{missingPackages.Count()} missing packages to be downloaded.", LogLevel.Information);

            // Each missing package is fetched from its own source URL, which may be the fallback
            // public feed rather than nugetUrl.
            foreach (var missingPackage in missingPackages)
            {
                Settings.Cnf.ThrowIfCancellationRequested();
                TrackingUtils.Log($"Downloading missing package '{missingPackage.Id}' version '{missingPackage.Version}'", LogLevel.Information);
                var sourceRepository = GetRepository(missingPackage.NugetUrl, missingPackage.Id, false);
                await DownloadPackage(missingPackage.Id, missingPackage.Version, sourceRepository, cachePath);
            }

            SourceRepository destinationRepository = GetRepository(packageBasePath, "Source repository", true);

            TrackingUtils.Log($"Extracting main package '{packageId}'...", LogLevel.Information);
            // The main package is extracted before its dependencies. Dependencies use the minimum
            // version of their range, the same version that was checked and downloaded above.
            string mainPackagePath = await ExtractPackage(packageId, versionFound, cacheRepository, destinationRepository);
            Dictionary<string, string> extractedPackagePaths = new Dictionary<string, string>();

            foreach (PackageDependency dependency in packageDependencies)
            {
                Settings.Cnf.ThrowIfCancellationRequested();
                TrackingUtils.Log($"Extracting dependency '{dependency.Id}' version '{dependency.VersionRange.MinVersion}'...", LogLevel.Information);
                var extractedPath = await ExtractPackage(dependency.Id, dependency.VersionRange.MinVersion, cacheRepository, destinationRepository);
                // Keyed by dependency id; a repeated id makes Add throw.
                extractedPackagePaths.Add(dependency.Id, extractedPath);
            }

            string contentPath = PathUtils.BuildContentPath(packageNamespace, packageType);
            await NuGetPackageHelper.PrepareContent(packageId, mainPackagePath, extractedPackagePaths, contentPath);

            return versionFound;
        }

        private static bool IsSameVersion(string currentVersion, NuGetVersion requestedVersion)
        {
            try
            {
                // An unparseable current version counts as different, so the update goes ahead.
                if (!NuGetVersion.TryParse(currentVersion, out var parsedCurrentVersion))
                {
                    TrackingUtils.Log($"the requested version '{currentVersion}' has an invalid structure.", LogLevel.Warning);
                    return false;
                }
                else if (parsedCurrentVersion == requestedVersion)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                TrackingUtils.Log($"Could not check if version '{currentVersion}' is equal to version '{requestedVersion.ToString()}': {ex.Message}.", LogLevel.Warning);
                return false;
            }

        }

        /// <summary>
        /// Returns the packages absent from the cache. Each dependency is looked up at its range's
        /// minimum version exactly. The main package is appended last. On any failure the list is
        /// reset to just the main package from the remote feed.
        /// </summary>
        internal static async Task<List<CustomPackageIdentity>> CheckMissingPackages(string packageId,
                                                                                        NuGetVersion version,
                                                                                        IEnumerable<PackageDependency> packageDependencies,
                                                                                        bool preReleaseVersions,
                                                                                        SourceRepository cacheRepository,
                                                                                        SourceRepository remoteRepository)
        {
            List<CustomPackageIdentity> missingPackages = new List<CustomPackageIdentity>();

            try
            {
                foreach (PackageDependency dependency in packageDependencies)
                {
                    var dependencyVersionFound = await GetLatestOrRequestedVersion(
                                                                    dependency.Id,
                                                                    dependency.VersionRange.MinVersion,
                                                                    preReleaseVersions,
                                                                    cacheRepository);

                    if (dependencyVersionFound == null)
                    {
                        var remoteVersionFound = await GetLatestOrRequestedVersion(
                                                                    dependency.Id,
                                                                    dependency.VersionRange.MinVersion,
                                                                    preReleaseVersions,
                                                                    remoteRepository);

                        // A dependency missing from both the cache and the remote feed is assumed
                        // to live on the public nuget.org feed.
                        string url = remoteVersionFound != null ? remoteRepository.PackageSource.Source : _fallbackSourceUrl;
                        // Whenever the minimum version is set, both branches yield it, because the
                        // remote lookup only returns an exact match.
                        NuGetVersion resolvedVersion = remoteVersionFound ?? dependency.VersionRange.MinVersion;
                        PackageIdentity packageIdentity = new PackageIdentity(dependency.Id, resolvedVersion);

                        missingPackages.Add(new CustomPackageIdentity(packageIdentity, url));
                    }
                }

                var versionFound = await GetLatestOrRequestedVersion(
                                                                packageId,
                                                                version,
                                                                preReleaseVersions,
                                                                cacheRepository);

                if (versionFound == null)
                {
                    PackageIdentity mainPackageIdentity = new PackageIdentity(packageId, version);
                    missingPackages.Add(new CustomPackageIdentity(mainPackageIdentity, remoteRepository.PackageSource.Source));
                }
            }
            catch (Exception ex)
            {
                TrackingUtils.Log($"It was not possible to check whether version '{version.ToString()}' of the '{packageId}' package is already downloaded: {ex.Message}.", LogLevel.Warning);
                // Dependencies found earlier are dropped, so after a failure only the main package
                // is downloaded.
                missingPackages.Clear();
                PackageIdentity mainPackageIdentity = new PackageIdentity(packageId, version);
                missingPackages.Add(new CustomPackageIdentity(mainPackageIdentity, remoteRepository.PackageSource.Source));
            }

            return missingPackages;
        }

        /// <summary>
        /// Downloads a NuGet package and saves it as a local file within the Cache source repository.
        /// </summary>
        /// <param name="packageId">Unique identifier of the NuGet package to download.</param>
        /// <param name="version">Specifies the version of the NuGet package to be downloaded.</param>
        /// <param name="remoteRepository">Instance of <see cref="SourceRepository"/> that represents the NuGet source where the package is located.</param>
        /// <param name="outputPath">The file system directory where the downloaded package will be saved.</param>
        /// <returns>
        /// The <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="Exception">
        /// Thrown when the package (with the specific version) cannot be copied from the feed.
        /// </exception>
        private static async Task DownloadPackage(string packageId, NuGetVersion version, SourceRepository remoteRepository, string outputPath)
        {
            // The file name keeps the version text as given, e.g. "A.B" at "1.2.0" becomes
            // "A.B.1.2.0.nupkg". ExtractPackage builds the same name for its rollback path.
            string filePath = Path.Combine(outputPath, packageId + "." + version.OriginalVersion + ".nupkg");
            try
            {
                FindPackageByIdResource resource = await remoteRepository.GetResourceAsync<FindPackageByIdResource>(Settings.Cnf.CancellationToken);

                Directory.CreateDirectory(outputPath);

                // The package is buffered in memory and written only after a successful copy, so a
                // failed copy leaves no partial .nupkg in the cache.
                using var packageStream = new MemoryStream();

                _nugetLogger.CurrentAction(NuGetAction.CopyingNupkg);

                // NoCache forces a fresh query instead of reusing a cached HTTP response.
                var hasSucceeded = await resource.CopyNupkgToStreamAsync(
                                                            packageId,
                                                            version,
                                                            packageStream,
                                                            new SourceCacheContext { NoCache = true },
                                                            _nugetLogger,
                                                            Settings.Cnf.CancellationToken);

                // A false result means the feed did not deliver that id and version.
                if (!hasSucceeded)
                {
                    throw new Exception("Error copying nupkg file of version " + version.OriginalVersion + " to folder");
                }

                await File.WriteAllBytesAsync(filePath, packageStream.ToArray());

                TrackingUtils.Log($"Package {packageId} version {version.OriginalVersion} downloaded successfully in {filePath}", LogLevel.Information);
            }
            catch (Exception)
            {
                Settings.Cnf.CancelOperation();
                throw;
            }
            finally
            {
                // Runs even when the download failed, so rollback knows the intended file path. An
                // existing entry is removed first because Add throws on a duplicate key, and the
                // newest path wins.
                if (UpdateSettings.Cnf.Rollback.Packages.ContainsKey(packageId))
                {
                    UpdateSettings.Cnf.Rollback.Packages.Remove(packageId);
                }

                UpdateSettings.Cnf.Rollback.Packages.Add(packageId, new PackageRollbackInfo(packageId, filePath));
            }
        }

        /// <summary>
        /// Extracts the contents of a NuGet package downloaded from a source repository to a destination repository.
        /// </summary>
        /// <param name="packageId">Unique identifier of the NuGet package to extract.</param>
        /// <param name="version">Specifies the version of the NuGet package to be extracted.</param>
        /// <param name="sourceRepository">Instance of <see cref="SourceRepository"/> from which the package will be downloaded. Must be a local directory type.</param>
        /// <param name="destinationRepository">Instance of <see cref="SourceRepository"/> where the package contents will be extracted to. Must be a local directory type.</param>
        /// <returns>
        /// A string representing the extracted package folder path.
        /// </returns>
        /// <exception cref="InvalidOperationException">Thrown when the source repository is not a local file-based repository.</exception>
        /// <exception cref="Exception">Thrown when the package cannot be downloaded from the source repository.</exception>
        private static async Task<string> ExtractPackage(string packageId, NuGetVersion version, SourceRepository sourceRepository, SourceRepository destinationRepository)
        {
            string destinationPath = destinationRepository.PackageSource.Source;
            string extractedPackagePath = Path.Combine(destinationPath, $"{packageId}.{version}");
            try
            {
                // Extraction reads the .nupkg from the local cache folder, so only file-based
                // sources are accepted.
                if (!sourceRepository.PackageSource.SourceUri.IsFile)
                {
                    throw new InvalidOperationException($"The package source '{sourceRepository.PackageSource.Source}' is not a local file-based source. Only local sources are supported for NuGet package extraction.");
                }

                string originPath = sourceRepository.PackageSource.Source;
                PackageIdentity identity = new PackageIdentity(packageId, version);

                DownloadResource resource = await sourceRepository.GetResourceAsync<DownloadResource>(Settings.Cnf.CancellationToken);
                PackageDownloadContext context = new PackageDownloadContext(new SourceCacheContext());

                _nugetLogger.CurrentAction(NuGetAction.ResolvingDownload);

                using DownloadResourceResult downloadResult = await resource.GetDownloadResourceResultAsync(
                                                                        identity,
                                                                        context,
                                                                        destinationPath,
                                                                        _nugetLogger,
                                                                        Settings.Cnf.CancellationToken);

                // Any status other than Available, such as not found, stops extraction for this
                // package.
                if (downloadResult.Status != DownloadResourceResultStatus.Available)
                {
                    throw new Exception($"Error downloading the package from repository '{originPath}'.");
                }

                TrackingUtils.Log($"Package {packageId} version {version} has been downloaded and is ready for extraction.", LogLevel.Information);

                // Default NuGet settings rooted at the cache path supply the signature policy used
                // during extraction.
                ISettings nugetSettings = NuGet.Configuration.Settings.LoadDefaultSettings(originPath);

                // Side-by-side paths put each package in a "{id}.{version}" folder under the
                // destination.
                PackagePathResolver packagePathResolver = new PackagePathResolver(destinationPath, true);

                _nugetLogger.CurrentAction(NuGetAction.ConfiguringExtractionContext);

                // Defaultv3 layout is used and XML documentation files are not extracted.
                PackageExtractionContext packageExtractionContext = new PackageExtractionContext(
                        packageSaveMode: PackageSaveMode.Defaultv3,
                        xmlDocFileSaveMode: XmlDocFileSaveMode.Skip,
                        clientPolicyContext: NuGet.Packaging.Signing.ClientPolicyContext.GetClientPolicy(nugetSettings, _nugetLogger),
                        logger: _nugetLogger);

                // Removes an earlier extracted folder of this package before extracting. A folder
                // counts only if the text after "{packageId}." parses as a version. For id "A",
                // "A.1.0.0" matches but "A.B.2.0.0" does not, so another package sharing the
                // prefix is kept. Only the first match is removed.
                string? dir = Directory.EnumerateDirectories(destinationPath, packageId + ".*").FirstOrDefault(d => NuGetVersion.TryParse(Path.GetFileName(d)[packageId.Length..].TrimStart('.'), out _));
                await FileSystemUtils.DeleteDirectoryAsync(dir, true);

                await PackageExtractor.ExtractPackageAsync(
                                            downloadResult.PackageSource,
                                            downloadResult.PackageStream,
                                            packagePathResolver,
                                            packageExtractionContext,
                                            Settings.Cnf.CancellationToken);

                TrackingUtils.Log($"Package {packageId} was successfully extracted to {destinationPath}.", LogLevel.Information);
            }
            catch (Exception)
            {
                Settings.Cnf.CancelOperation();
                throw;
            }
            finally
            {
                // A package already present in the cache was never downloaded, so no entry exists
                // yet. One is added pointing at the cached .nupkg, keeping the indexer below from
                // failing. This also runs on failure.
                if (!UpdateSettings.Cnf.Rollback.Packages.ContainsKey(packageId))
                {
                    string path = Path.Combine(sourceRepository.PackageSource.Source, packageId + "." + version.OriginalVersion + ".nupkg");
                    UpdateSettings.Cnf.Rollback.Packages.Add(packageId, new PackageRollbackInfo(packageId, path));
                }

                UpdateSettings.Cnf.Rollback.Packages[packageId].ExtractedPackagePath = extractedPackagePath;
            }

            return extractedPackagePath;
        }

        /// <summary>
        /// Returns null on any failure: no versions, no match, a source error, or cancellation,
        /// since the catch also takes OperationCanceledException. Callers must check for null
        /// rather than expect an exception.
        /// </summary>
        private static async Task<NuGetVersion> GetLatestOrRequestedVersion(string packageId, NuGetVersion? specificVersion, bool preReleaseVersions, SourceRepository repository)
        {
            try
            {
                FindPackageByIdResource resource = await repository.GetResourceAsync<FindPackageByIdResource>(Settings.Cnf.CancellationToken);

                _nugetLogger.CurrentAction(NuGetAction.ResolvingVersions);

                IEnumerable<NuGetVersion> versions = await resource.GetAllVersionsAsync(
                                                                    packageId,
                                                                    new SourceCacheContext { NoCache = true },
                                                                    _nugetLogger,
                                                                    Settings.Cnf.CancellationToken);

                if (!versions.Any())
                {
                    throw new Exception($"No versions found for package {packageId} at {repository.PackageSource.Source}.");
                }

                if (specificVersion is null)
                {
                    // The filter uses equality, so true considers only pre-releases and false only
                    // stable versions. With 1.0.0 and 1.1.0-beta published, false yields 1.0.0 and
                    // true yields 1.1.0-beta.
                    NuGetVersion? latestVersion = versions.Where(v => v.IsPrerelease == preReleaseVersions).Max(v => v);

                    // Max over an empty sequence of NuGetVersion returns null rather than
                    // throwing, so this covers a feed with no version of the wanted kind.
                    if (latestVersion is null)
                    {
                        throw new Exception($"The latest version for package {packageId} at {repository.PackageSource.Source} could not be obtained.");
                    }

                    return latestVersion!;
                }

                // Only an exact match is accepted; a higher version that would satisfy a range is
                // not taken.
                NuGetVersion? requestedVersion = versions.Where(v => v == specificVersion).FirstOrDefault();

                if (requestedVersion is null)
                {
                    throw new Exception($"The requested version '{specificVersion.OriginalVersion}' for package {packageId} at {repository.PackageSource.Source} could not be obtained.");
                }

                return requestedVersion!;
            }
            catch (Exception)
            {
                return null!;
            }
        }

        /// <summary>
        /// Returns an object of type <see cref="SourceRepository"/> based on the provided package source path, specifying whether the source is local or remote.
        /// </summary>
        /// <param name="path">Path to the NuGet package source. Either a file path or a remote URL.</param>
        /// <param name="isLocal">Flag indicating whether the package source is local (<see langword="true"/>) or remote (<see langword="false"/>).</param>
        /// <returns>SourceRepository corresponding to the package source.</returns>
        /// <exception cref="Exception">Thrown when an error occurs while creating the repository.</exception>
        /// <remarks>
        /// If <paramref name="isLocal"/> is <see langword="true"/>, the specified directory will be created if it does not exist.
        /// </remarks>
        private static SourceRepository GetRepository(string path, string name, bool isLocal)
        {
            try
            {
                // The same core V3 providers serve both http feeds and local folders, so one
                // method builds either kind.
                PackageSource sourcePackage = new PackageSource(path, name);

                //Creates the directory
                if (isLocal) { Directory.CreateDirectory(path); }

                IEnumerable<Lazy<INuGetResourceProvider>>? providers = Repository.Provider.GetCoreV3();
                SourceRepository repository = new SourceRepository(sourcePackage, providers);

                return repository;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Obtains the dependencies (Nuget packages) of a given package from a remote source repository.
        /// </summary>
        /// <param name="packageId">Unique identifier of the NuGet package.</param>
        /// <param name="version">Version of the NuGet package for which dependencies are required.</param>
        /// <param name="repository">The source repository used to resolve package information (could be local or remote).</param>
        /// <returns>
        /// A collection of <see cref="PackageDependency"/> representing the package dependencies.
        /// </returns>
        private static async Task<IEnumerable<PackageDependency>> GetDependencies(string packageId, NuGetVersion version, SourceRepository repository)
        {
            // ResolvePackage returns only the direct dependencies of this package for net9.0;
            // transitive dependencies are not followed here.
            _nugetLogger.CurrentAction(NuGetAction.ResolvingDependencies);

            DependencyInfoResource resource = await repository.GetResourceAsync<DependencyInfoResource>(Settings.Cnf.CancellationToken);
            var dependencyInfo = await resource.ResolvePackage(
                                                    new PackageIdentity(packageId, version),
                                                    NuGetFramework.ParseFolder("net9.0"),
                                                    new SourceCacheContext { NoCache = true },
                                                    _nugetLogger,
                                                    Settings.Cnf.CancellationToken);

            return dependencyInfo.Dependencies;
        }

    }
}
