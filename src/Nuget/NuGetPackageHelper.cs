/*
 * Builds a deployment content folder from unpacked NuGet package folders, as directed by the
 * install map stored in the main package. The target folder is first recorded in the rollback
 * settings and cleared. Next, the main package's Install entries are copied and that package
 * folder is deleted. Each extracted dependency that the map lists is then copied by its Include
 * entries and its folder deleted. ResolveWithin confines every source and target path to its own
 * root, so a map entry cannot reach outside the package or content folder.
 */
using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace OBRIVIA.Updater.Nuget;

internal static class NuGetPackageHelper
{
    /// <summary>
    /// UpdateSettings.Cnf.Rollback.Packages must already hold an entry for packageId.
    /// </summary>
    internal static async Task PrepareContent(string packageId, string mainPackagePath, Dictionary<string, string> extractedPackagePaths, string baseContentPath)
    {
        TrackingUtils.Log($"Starting deployment content preparation for version '{packageId}'.", LogLevel.Information);

        // The content path is recorded before anything is deleted or copied, so the rollback data
        // names the folder even if a later step throws.
        UpdateSettings.Cnf.Rollback.Packages[packageId].ContentPath = baseContentPath;

        //Delete possible previous content
        await FileSystemUtils.DeleteDirectoryAsync(baseContentPath, recursive: true);

        // The map is read here because the main package folder is deleted a few lines below.
        var installMap = LoadInstallMap(mainPackagePath);

        //Install main package
        TrackingUtils.Log($"Processing main package: {mainPackagePath}", LogLevel.Information);
        await CopyInstallEntries(installMap.Install, mainPackagePath, baseContentPath);
        await FileSystemUtils.DeleteDirectoryAsync(mainPackagePath, recursive: true);

        //Install extracted packages
        foreach (var kvp in extractedPackagePaths)
        {
            // Cancellation is checked once per dependency, between copies.
            Settings.Cnf.ThrowIfCancellationRequested();
            var id = kvp.Key;
            var dependencyPath = kvp.Value;
            // Ids are matched with case-sensitive ==, and the first match wins.
            var dependency = installMap.Dependencies
                .FirstOrDefault(d => d.Id == id);

            // Extracted packages missing from the map are neither copied nor deleted; map
            // dependencies without an extracted path are never visited.
            if (dependency != null)
            {
                TrackingUtils.Log($"Processing dependency: {id} from path {dependencyPath}", LogLevel.Information);
                await CopyInstallEntries(dependency.Include, dependencyPath, baseContentPath);
                await FileSystemUtils.DeleteDirectoryAsync(dependencyPath, recursive: true);
            }
        }

        TrackingUtils.Log($"Deployment content prepared at {baseContentPath}.", LogLevel.Information);
    }
    private static async Task CopyInstallEntries(
           IEnumerable<InstallEntry> entries,
           string sourceRoot,
           string targetRoot)
    {
        foreach (var entry in entries)
        {
            // Every entry is expected to carry both Source and Target.
            string sourcePath = ResolveWithin(sourceRoot, entry.Source!);
            string targetPath = ResolveWithin(targetRoot, entry.Target!);

            // A single missing source aborts the whole preparation.
            if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
                throw new FileNotFoundException($"Source '{sourcePath}' not found.");

            if (Directory.Exists(sourcePath))
            {
                //Copy recursive directory
                await FileSystemUtils.CopyDirectoryAsync(sourcePath, targetPath);

            }
            else
            {
                //copy file
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                // When entries share a target file, the later entry overwrites the earlier one.
                File.Copy(sourcePath, targetPath, overwrite: true);
            }
        }
    }
    private static string ResolveWithin(string root, string relativePath)
    {
        // An empty root resolves against the current directory.
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
        // The trailing separator keeps root "/app" from accepting "/app2/x", which shares the text
        // prefix "/app".
        string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

        // The comparison ignores case. With root "/pkg", the path "../x" resolves to "/x", which
        // matches neither form and throws.
        if (!string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Install map path '{relativePath}' resolves outside of '{root}'.");

        return fullPath;
    }
    private static InstallMap LoadInstallMap(string packagePath)
    {
        if (!Directory.Exists(packagePath))
            throw new DirectoryNotFoundException($"Directory '{packagePath}' not found.");

        var installMapPath = PathUtils.BuildInstallMapPath(packagePath);

        if (!File.Exists(installMapPath))
            throw new FileNotFoundException($"install.map.json not found at expected path: '{installMapPath}'");

        var json = File.ReadAllText(installMapPath);
        // Case-insensitive matching lets "install" and "Install" bind to the same property.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // A null result, as from the JSON literal null, also ends in an exception.
        var installMap = JsonSerializer.Deserialize<InstallMap>(json, options)
                        ?? throw new FileNotFoundException($"File {installMapPath} not found.");

        return installMap;
    }
}
