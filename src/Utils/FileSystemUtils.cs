using OBRIVIA.Updater.Configuration;
using System.Text;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Utilities to interact with the file system.
    /// </summary>
        public static class FileSystemUtils
    {
        /// <summary>
        /// Copies a directory from a source path to a destination path, preserving the folder structure.
        /// </summary>
        /// <param name="source">Source directory.</param>
        /// <param name="destination">Destination directory.</param>
        /// <param name="copySecurity">If the copied files and folders need to preserve all the security/ACL from source folder.</param>
        /// <returns>Async operation that represents the copy.</returns>
        public static Task CopyDirectoryAsync(string source, string destination, bool copySecurity = false)
        {
            if (!Directory.Exists(source))
            {
                throw new DirectoryNotFoundException($"The origin directory '{source}' does not exist.");
            }
            return ExecuteWithRetryAndUnlockAsync(() =>
            {
                return Task.Run(() =>
                {
                    foreach (var sourceFile in Directory.EnumerateFiles(source, "*.*", SearchOption.AllDirectories))
                    {
                        var relativePath = Path.GetRelativePath(source, sourceFile);
                        var destinationFile = Path.Join(destination, relativePath);
                        var destinationDir = Path.GetDirectoryName(destinationFile);

                        Directory.CreateDirectory(destinationDir);
                        File.Copy(sourceFile, destinationFile, overwrite: true);

                        if (OperatingSystem.IsWindows() && copySecurity)
                        {
                            var sourceDirSecurity = new DirectoryInfo(Path.GetDirectoryName(sourceFile));
                            var destinationDirSecurity = new DirectoryInfo(destinationDir);
                            var dSecurity = sourceDirSecurity.GetAccessControl();
                            dSecurity.SetAccessRuleProtection(true, true);
                            destinationDirSecurity.SetAccessControl(dSecurity);

                            var sourceFileSecurity = new FileInfo(sourceFile);
                            var destinationFileSecurity = new FileInfo(destinationFile);
                            var fSecurity = sourceFileSecurity.GetAccessControl();
                            fSecurity.SetAccessRuleProtection(true, true);
                            destinationFileSecurity.SetAccessControl(fSecurity);
                        }
                    }
                });
            }, source, $"Unexpected error moving directory from {source} to {destination}");
        }

        /// <summary>
        /// Gets the size of a directory.
        /// </summary>
        /// <param name="path">Path of the directory to check.</param>
        /// <returns>Size of the directory.</returns>
        public static long GetDirectorySize(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            return dirInfo.GetFiles("*.*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        public static bool IsDirectoryEmpty(string path)
        {
            return Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Moves a directory (source) to another (destination). It can rename the directory depending on the destination parameter.
        /// </summary>
        /// <param name="source">Source directory.</param>
        /// <param name="destination">Destination directory.</param>
        /// <returns>Async operation that represents the move.</returns>
        public static Task MoveDirectoryAsync(string source, string destination)
        {
            if (!Directory.Exists(source))
            {
                throw new DirectoryNotFoundException($"The origin directory '{source}' does not exists.");
            }
            return ExecuteWithRetryAndUnlockAsync(() =>
            {
                return Task.Run(() =>
                {
                    Directory.Move(source, destination);
                });
            }, source, $"Unexpected error moving directory from {source} to {destination}");
        }

        /// <summary>
        /// Delete a directory and - optionally - recursive inside it.
        /// </summary>
        /// <param name="path">Directory path.</param>
        /// <param name="recursive">If the deletion should be recursive.</param>
        /// <returns>Async operation that represents the deletion.</returns>
        public static Task DeleteDirectoryAsync(string path, bool recursive = false)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return Task.CompletedTask;
            }
            return ExecuteWithRetryAndUnlockAsync(() =>
            {
                return Task.Run(() =>
                {
                    Directory.Delete(path, recursive);
                });
            }, path, $"Unexpected error deleting {path}");
        }

        /// <summary>
        /// Delete a file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <returns>Async operation that represents the deletion.</returns>
        public static Task DeleteFileAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return Task.CompletedTask;
            }
            return ExecuteWithRetryAndUnlockAsync(() =>
            {
                return Task.Run(() =>
                {
                    File.Delete(path);
                });
            }, path, $"Unexpected error deleting {path}");
        }

        /// <summary>
        /// Performs an asynchronous operation with retry logic in case of exceptions during file or directory manipulation (e.g., locked files).
        /// </summary>
        /// <param name="operation">Async operation to execute.</param>
        /// <param name="path">Path file or directory that we are going to unlock if it is locked.</param>
        /// <param name="errorMessagePrefix">An individual prefix error message that we are going to throw if the operation fail.</param>
        /// <returns>Async operation that represents the repeatable operation.</returns>
        private static async Task ExecuteWithRetryAndUnlockAsync(Func<Task> operation, string path, string errorMessagePrefix)
        {
            var traceBuilder = new StringBuilder();

            try
            {
                // 1) Try the operation immediately
                var succeeded = await TryOperationAsync(operation, traceBuilder, Settings.Cnf.IOOperationAttempts, Settings.Cnf.IOOperationDelay);
                if (succeeded)
                {
                    return;
                }

                // 2) If it failed, unlock and try again
                await LockCheck.LockManager.UnlockResource(path, traceBuilder);
                traceBuilder.AppendLine($"Retrying operation after unlocking the resource '{path}'...");

                await operation();

                traceBuilder.AppendLine($"Operation succeeded after unlocking the resource '{path}'.");
            }
            catch (OperationCanceledException)
            {
                // Re-throw so the caller is explicitly aware of the cancellation request.
                throw;
            }
            catch (Exception ex)
            {
                var trace = traceBuilder.ToString();

                // If traceBuilder is empty, we only send the ex.Message. Otherwise, we combine them.
                var errorDetails = string.IsNullOrEmpty(trace)
                    ? ex.Message
                    : $"{Environment.NewLine}{trace}{ex.Message}";

                throw new Exception($"{errorMessagePrefix}.{Environment.NewLine}Details: {errorDetails}", ex);
            }
        }

        /// <summary>
        /// Tries to execute an asynchronous operation with retries and delay in case of failure.
        /// </summary>
        /// <param name="action">Asynchronous operation that may throw an exception.</param>
        /// <param name="traceBuilder">StringBuilder used to store trace information about the execution.</param>
        /// <param name="attempts">Amount of retries in case of exception.</param>
        /// <param name="delay">Time between each retries.</param>
        /// <returns>Async operation that represents the repeatable methodology.</returns>
        private static async Task<bool> TryOperationAsync(Func<Task> action, StringBuilder traceBuilder, int attempts, int delay)
        {
            if (attempts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(attempts), "Attempts must be greater than zero.");
            }

            int retryAttempt = 0;

            while (true)
            {
                Settings.Cnf.ThrowIfCancellationRequested();

                try
                {
                    await action();
                    if (retryAttempt > 1)
                    {
                        traceBuilder.AppendLine($"Operation succeeded after {retryAttempt - 1} retries.");
                    }
                    return true;
                }
                catch (Exception ex) when (retryAttempt < attempts)
                {
                    retryAttempt++;
                    traceBuilder.AppendLine($"Retry attempt {retryAttempt} failed: {ex.Message}");
                    await Task.Delay(delay);
                }
                catch (Exception ex)
                {
                    traceBuilder.AppendLine($"Maximum retry attempts reached ({attempts}). Operation failed: {ex.Message}");
                    return false;
                }
            }
        }
    }
}
