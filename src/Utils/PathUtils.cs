using OBRIVIA.Updater.Models;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Utilities to manipulate paths.
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// Get the log source name based on a given context.
        /// </summary>
        /// <param name="context">Context operation for the updater.</param>
        /// <returns>Source log name.</returns>
        public static string BuildLogSourceName(UpdaterRequestContext context)
        {
            // Relies on the string form of context. The result is "ObriviaUpdate." followed by it.
            return $"ObriviaUpdate.{context}";
        }

        /// <summary>
        /// Get the physical application path in where the application will be updated.
        /// </summary>
        /// <param name="packageNamespace">Package namespace.</param>
        /// <param name="packageType">Specific package type.</param>
        public static string BuildContentPath(string packageNamespace, AvailableNuGetPackages packageType)
        {
            var basePath = BuildPackageBasePath(packageNamespace, packageType);
            // Installed content lives in an "InstalledVersion" folder under the package base path
            // from BuildPackageBasePath.
            return Path.Combine(basePath, "InstalledVersion");
        }

        /// <summary>
        /// Get the base Application virtual path.
        /// </summary>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="context">Context operation for the updater.</param>
        /// <param name="version">Version of the project to update.</param>
        /// <returns>Binding virtual path.</returns>
        public static string BuildVirtualPath(string projectName, UpdaterRequestContext context, string version)
        {
            var internalProjectName = BuildInternalProjectName(projectName);
            // Example: project "Proyecto Beta" and version "1.2.0" give
            // "/Proyecto_Beta.<PathName>.1.2.0". BuildPhysicalPath and BuildPoolName join the same
            // three parts, so these names stay aligned.
            return $"/{internalProjectName}.{context.PathName()}.{version}";
        }

        public static string BuildPortNumber(UpdaterRequestContext context)
        {
            // The leading ':' lets the result be appended directly after a host name.
            return $":{context.PortNumber()}";
        }

        /// <summary>
        /// Build the physical path in which the program binaries will be copied and backed up.
        /// </summary>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="context">Context operation for the updater.</param>
        /// <param name="physicalPath">Current physical path for the given application.</param>
        /// <param name="version">Version number to update.</param>
        /// <returns>Physical path where the new application version will be.</returns>
        public static string BuildPhysicalPath(string projectName, UpdaterRequestContext context, string physicalPath, string version)
        {
            var internalProjectName = BuildInternalProjectName(projectName);
            // Versions are stored beside the application folder, not inside it. Parent is null for
            // a drive root, and Path.Combine then throws ArgumentNullException.
            var parentFolder = new DirectoryInfo(physicalPath).Parent?.FullName;
            var versionFolder = ".versions";
            // Example: physicalPath C:\sites\app gives
            // C:\sites\.versions\Proyecto_Beta.<PathName>.1.2.0.
            var result = Path.Combine(parentFolder, versionFolder, $"{internalProjectName}.{context.PathName()}.{version}");
            var directoryPath = Path.GetDirectoryName(result);

            // Only the shared ".versions" folder is created here, not the version folder itself.
            // The Hidden attribute is added only when that folder is first created.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
                var dirInfo = new DirectoryInfo(directoryPath);
                dirInfo.Attributes |= FileAttributes.Hidden;
            }

            return result;
        }

        /// <summary>
        /// Build a context based application pool name.
        /// </summary>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="context">Context operation for the updater.</param>
        /// <param name="version">Version of the project to update.</param>
        /// <returns>Application pool name.</returns>
        public static string BuildPoolName(string projectName, UpdaterRequestContext context, string version)
        {
            var internalProjectName = BuildInternalProjectName(projectName);
            return $"{internalProjectName}.{context.PathName()}.{version}.ApplicationPool";
        }

        /// <summary>
        /// Build ready-to-add database name based on a given name and a version.
        /// </summary>
        /// <param name="name">Database name.</param>
        /// <param name="version">Version of the new application.</param>
        /// <returns>Database name normalized.</returns>
        public static string BuildDatabaseName(string name, string version)
        {
            // Example: "Sales" and "1.2.3" give "Sales_1_2_3". The name part is used as given,
            // without BuildInternalProjectName.
            return name + "_" + version.Replace(".", "_");
        }

        /// <summary>
        /// Build the backup file name for a database.
        /// </summary>
        /// <param name="databaseName">Database name.</param>
        /// <param name="startedAt">The timestamp indicating when the process started.</param>
        /// <returns>Backup file name.</returns>
        public static string BuildBackupFileName(string databaseName, DateTime startedAt)
        {
            // The 14-digit yyyyMMddHHmmss stamp has one-second resolution, so two runs started in
            // the same second get the same name. Every startedAt-based name below uses the same
            // format, which ties one run's files together.
            return $"{databaseName}_{startedAt.ToString("yyyyMMddHHmmss")}.bak";
        }

        /// <summary>
        /// Build the physical path for the database data file.
        /// </summary>
        /// <param name="defaultFile">The default file path obtained from server settings.</param>
        /// <param name="projectName">The name of the project associated with the database data file.</param>
        /// <param name="startedAt">The timestamp indicating when the process started.</param>        
        /// <returns>The full file path for the database data file.</returns>
        public static string BuildDataFilePath(string defaultFile, string projectName, DateTime startedAt)
        {
            var internalProjectName = BuildInternalProjectName(projectName);
            // defaultFile is treated as a directory. The "_Data" and "_Log" suffixes keep the data
            // and log files of one run distinct.
            var databaseName = $"{internalProjectName}_{startedAt.ToString("yyyyMMddHHmmss")}_Data";
            return Path.Combine(defaultFile, $"{databaseName}.mdf");
        }

        /// <summary>
        /// Builds the file path for the log file based on the provided default file path, project name, and the starting timestamp.
        /// </summary>
        /// <param name="defaultFile">The default directory path where the log file will be created.</param>
        /// <param name="projectName">The name of the project, which will be included in the log file name.</param>
        /// <param name="startedAt">The timestamp representing when the process started, used for log file naming.</param>        
        /// <returns>The constructed file path for the log file.</returns>
        public static string BuildLogFilePath(string defaultFile, string projectName, DateTime startedAt)
        {
            var internalProjectName = BuildInternalProjectName(projectName);
            var databaseName = $"{internalProjectName}_{startedAt.ToString("yyyyMMddHHmmss")}_Log";
            return Path.Combine(defaultFile, $"{databaseName}.ldf");
        }

        /// <summary>
        /// Builds the file path for the database configuration snapshot file.
        /// </summary>
        /// <param name="startedAt">The timestamp representing when the process started, used for file naming.</param>
        /// <returns>The constructed file path for the database configuration snapshot file.</returns>
        public static string BuildDataModelsFilePath(DateTime startedAt)
        {
            // The cache folder sits under the updater's base directory and is not created here.
            var baseDir = AppContext.BaseDirectory;
            var cacheDir = Path.Combine(baseDir, "cache");
            var filePath = Path.Combine(cacheDir, $"database_config_snapshot_{startedAt.ToString("yyyyMMddHHmmss")}.dmk");

            return filePath;
        }

        /// <summary>
        /// Builds the file path for the rollback info file.
        /// </summary>
        /// <param name="startedAt">The timestamp representing when the process started, used for file naming.</param>
        /// <returns>The constructed file path for the rollback info file.</returns>
        public static string BuildRollbackFilePath(DateTime startedAt)
        {
            var baseDir = AppContext.BaseDirectory;
            var cacheDir = Path.Combine(baseDir, "cache");
            var filePath = Path.Combine(cacheDir, $"rollback_info_{startedAt.ToString("yyyyMMddHHmmss")}.rkb");

            return filePath;
        }

        /// <summary>
        /// Builds the file path for the cancellation signal file.
        /// </summary>
        /// <returns>The constructed file path for the cancellation signal file.</returns>
        public static string BuildCancellationSignalPath()
        {
            var baseDir = AppContext.BaseDirectory;
            var cacheDir = Path.Combine(baseDir, "cache");
            // The name has no timestamp, so all runs of one updater installation share this signal
            // path.
            var filePath = Path.Combine(cacheDir, "cancel.signal");

            return filePath;
        }

        /// <summary>
        /// Builds a file path for the fallback log file within the application folder.
        /// </summary>
        /// <param name="physicalPath">Original physical path of the application.</param>
        /// <param name="startedAt">The timestamp representing when the process started, used for log file naming.</param>
        /// <returns>Fallback log file path.</returns>
        public static string BuildFallbackLogPath(string physicalPath, DateTime startedAt)
        {
            return Path.Combine(physicalPath, "updater", "logs", "fallback_update_trace" + $"_{startedAt.ToString("yyyyMMddHHmmss")}.log");
        }

        /// <summary>
        /// Builds a file path for the deployment log file within the application folder.
        /// </summary>
        /// <param name="physicalPath">Original physical path of the application.</param>
        /// <param name="databaseName">Database name.</param>
        /// <param name="startedAt">The timestamp representing when the process started, used for log file naming.</param>
        /// <returns>Deployment log file path.</returns>
        public static string BuildDeployLogPath(string physicalPath, string databaseName, DateTime startedAt)
        {
            return Path.Combine(physicalPath, "updater", "logs", $"deploy_log_{databaseName}_{startedAt.ToString("yyyyMMddHHmmss")}.sql");
        }

        /// <summary>
        /// Builds a file path for the application configuration file json.
        /// </summary>
        /// <param name="physicalPath">Original physical path of the application.</param>
        /// <returns>Configuration json file path.</returns>
        public static string BuildConfigFilePath(string physicalPath)
        {
            return Path.Combine(physicalPath, "conf", "appsettings.json");
        }
        /// <summary>
        /// Builds a file path for the handle tool.
        /// </summary>
        /// <returns>Handle file path.</returns>
        public static string BuildHandlePath()
        {
            // This should point to the same location in PkgObriviaUpdater/tools regarding of where the updater is currently running.
            var updaterPath = Assembly.GetEntryAssembly().Location;
            // The path is resolved from the entry assembly's folder, not the current directory, so
            // the tool is found however the updater was launched.
            var runPath = Path.GetDirectoryName(updaterPath);
            return Path.Combine(runPath, "tools", "handle.exe");
        }

        /// <summary>
        /// Creates a standardized internal project name from a display name by stripping
        /// diacritics and replacing non-alphanumeric characters with underscores.
        /// Used for consistent path naming across IIS paths, database names, backup files and log paths.
        /// </summary>
        /// <param name="projectName">The raw project name entered by the user.</param>
        /// <returns>A normalized, path-safe project name. For example: 'Proyecto Beta' → 'Proyecto_Beta'.</returns>
        private static string BuildInternalProjectName(string projectName)
        {
            var sb = new StringBuilder();
            // FormD splits accented letters into a base letter plus combining marks, and the check
            // below drops the marks, so "é" becomes "e".
            var normalized = projectName.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    // Every other character, including spaces, dots and hyphens, becomes its own
                    // underscore without collapsing, so "A - B" gives "A___B". Because dots are
                    // removed, the '.' separators in the virtual path and pool name stay
                    // unambiguous. IsLetterOrDigit is Unicode-aware, so letters from other scripts
                    // are kept.
                    if (char.IsLetterOrDigit(c))
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        sb.Append("_");
                    }
                }
            }
            // Recomposes any sequences still in decomposed form.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Builds the path to the install.map.json file for the installed package.
        /// </summary>
        /// <param name="packagePath">Package path.</param>
        public static string BuildInstallMapPath(string packagePath)
        {
            return Path.Combine(packagePath, "tools", "install.map.json");
        }

        /// <summary>
        /// Builds the package ID.
        /// </summary>
        /// <param name="packageNamespace">The namespace of the project.</param>
        /// <param name="packageType">A specific type of the given package.</param>
        public static string BuildPackageId(string packageNamespace, AvailableNuGetPackages packageType)
        {
            // Must match the package id built in BuildPackageBasePath.
            return packageNamespace + "." + packageType.Name();
        }

        /// <summary>
        /// Builds the base path of a nuGet package.
        /// </summary>
        /// <param name="packageNamespace">Nuget package namespace.</param>
        /// <param name="packageType">The type of nuGet package.</param>
        public static string BuildPackageBasePath(string packageNamespace, AvailableNuGetPackages packageType)
        {
            var packageId = packageNamespace + "." + packageType.Name();
            // The package root is always C:\ObriviaPackages, whatever the current directory.
            var cacheRoot = Path.GetFullPath(Path.Combine("C:" + Path.DirectorySeparatorChar, "ObriviaPackages"));
            return Path.Combine(cacheRoot, packageId);
        }

        public static string BuildCachePath(string packageNamespace, AvailableNuGetPackages packageType)
        {
            // This per-package cache is separate from the "cache" folder under the updater's base
            // directory.
            return Path.Combine(BuildPackageBasePath(packageNamespace, packageType), "cache");
        }

        public static string BuildUpdaterFolderPath(string physicalPath)
        {
            return Path.Combine(physicalPath, "updater");
        }

        /// <summary>
        /// Builds the Cookie header for the HTTP request.
        /// </summary>
        /// <param name="headers">Current Headers.</param>
        public static string BuildCookieHeader(Dictionary<string, string> headers)
        {
            // Names and values are joined without escaping, so {a:1, b:2} gives "a=1; b=2". An
            // empty dictionary gives an empty string.
            return string.Join("; ", headers.Select(kvp => kvp.Key + "=" + kvp.Value));
        }

        /// <summary>
        /// Clean paths based on file/folder principles:
        ///      - Selects only file folders and verifies it exist.
        ///      - Selects only folders and verifies it exist.
        ///      - Normalized all folders and files.
        ///      - Creates 2 groups in order to avoid redundant permissions.
        /// </summary>
        public static (string[] exactFiles, string[] permissionRoots) FilterResourcePaths(string[] paths)
        {
            // Paths that exist neither as a file nor as a directory are dropped silently.
            // Duplicates are matched case-insensitively, and the first spelling is kept.
            var normalized = paths
                .Select(p =>
                {
                    // Relative paths resolve against the current directory. Trimming the trailing
                    // separator makes "C:\x\" and "C:\x" group together.
                    var full = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
                    return new
                    {
                        Original = p,
                        Normalized = full,
                        IsDirectory = Directory.Exists(full),
                        Exists = Directory.Exists(full) || File.Exists(full)
                    };
                })
                .Where(x => x.Exists)
                .GroupBy(x => x.Normalized, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Directories first, then shorter paths (parents before children)
            normalized.Sort((a, b) =>
            {
                // Comparing b to a puts directories first. Within each kind, shorter paths come
                // first, so each returned list is ordered parents before children.
                int cmp = b.IsDirectory.CompareTo(a.IsDirectory);
                return cmp == 0 ? a.Normalized.Length.CompareTo(b.Normalized.Length) : cmp;
            });

            var exactFiles = new List<string>();
            var permissionRoots = new List<string>();

            // Anythinig covered by a subpath can be removed
            foreach (var item in normalized)
            {
                // An entry is dropped when any other entry is its ancestor. Example: C:\app and
                // C:\app\bin\x.dll give permissionRoots [C:\app] and no exact files.
                bool covered = normalized.Any(other =>
                    !StringComparer.OrdinalIgnoreCase.Equals(
                        other.Normalized,
                        item.Normalized
                    ) &&
                    IsSubPath(
                        other.Normalized,
                        item.Normalized
                    )
                );

                if (covered)
                    continue;

                // The caller's original spelling is returned, not the normalized form.
                if (item.IsDirectory)
                    permissionRoots.Add(item.Original);
                else
                    exactFiles.Add(item.Original);
            }

            return (exactFiles.ToArray(), permissionRoots.ToArray());
        }

        private static bool IsSubPath(string basePath, string path)
        {
            // Appending the separator stops C:\app from covering C:\app2. The comparison ignores
            // case, as Windows paths do.
            return path.StartsWith(basePath + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
