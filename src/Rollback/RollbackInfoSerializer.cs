/*
 * Persists the rollback state of an update run as an encrypted file on disk, reads it back, and
 * deletes it. Each method derives the file path from the run's start time, so SaveToFile,
 * LoadFromFile and DeleteFile reach the same file only when given the same startAt. Saving maps
 * RollbackInfo to a DTO graph, serializes it to indented JSON, encrypts it with the caller's key
 * and writes the text. Loading reverses these steps and needs the same key. Save and delete retry
 * failures after a configured delay, while load makes a single attempt.
 */
using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Newtonsoft.Json;

namespace OBRIVIA.Updater.Rollback
{

    public static class RollbackInfoSerializer
    {
        /// <summary>
        /// Saves the RollbackInfo object to a file in JSON format.
        /// </summary>
        public static void SaveToFile(RollbackInfo rollback, byte[] key, DateTime startAt)
        {
            string rollbackFilePath = PathUtils.BuildRollbackFilePath(startAt);
            // Counts retries already made. The catch filter below allows a retry while this is
            // below IOOperationAttempts, so with a setting of 3 the save runs up to 4 times (one
            // first try plus three retries) before the error is rethrown.
            int attempts = 0;

            while (true)
            {
                try
                {
                    TrackingUtils.Log($"Saving rollback info to: {rollbackFilePath}", Microsoft.Extensions.Logging.LogLevel.Information);

                    var directory = Path.GetDirectoryName(rollbackFilePath);
                    // CreateDirectory does nothing when the folder already exists, so repeating it
                    // on every retry is harmless.
                    Directory.CreateDirectory(directory);

                    // Mapping, serialization and encryption are inside the retried block, so an
                    // exception from any of them also counts as a failed attempt and is retried.
                    var dto = ToDto(rollback);
                    var jsonContent = JsonConvert.SerializeObject(dto, Formatting.Indented);
                    string encrypted = EncryptUtils.Encrypt(jsonContent, key);

                    // WriteAllText overwrites any existing file for the same start time, so a
                    // later save replaces the earlier snapshot as a whole.
                    File.WriteAllText(rollbackFilePath, encrypted);

                    TrackingUtils.Log($"Rollback info saved successfully.", Microsoft.Extensions.Logging.LogLevel.Information);
                    // The loop is left only after the write has completed.
                    break;
                }
                catch (Exception ex) when (attempts < Settings.Cnf.IOOperationAttempts)
                {
                    attempts++;
                    TrackingUtils.Log($"[Retry {attempts}/{Settings.Cnf.IOOperationAttempts}] Failed to save rollback info: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Warning);
                    // Blocks the calling thread for IOOperationDelay between attempts.
                    System.Threading.Thread.Sleep(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while saving rollback information in '{rollbackFilePath}': {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                    // Once the retry budget is spent, the original exception is rethrown with its
                    // stack trace intact.
                    throw;
                }
            }

        }

        public static void DeleteFile(DateTime startAt)
        {
            string rollbackFilePath = PathUtils.BuildRollbackFilePath(startAt);
            // Uses the same retry scheme as SaveToFile: up to IOOperationAttempts retries after
            // the first try.
            int attempts = 0;

            while (true)
            {
                try
                {
                    TrackingUtils.Log($"Deleting rollback file: {rollbackFilePath}", Microsoft.Extensions.Logging.LogLevel.Information);

                    // A missing file is not an error. It is logged as a warning and the loop ends
                    // without retrying, so deleting the same file twice is allowed.
                    if (File.Exists(rollbackFilePath))
                    {
                        File.Delete(rollbackFilePath);
                        TrackingUtils.Log($"Rollback file deleted successfully.", Microsoft.Extensions.Logging.LogLevel.Information);
                    }
                    else
                    {
                        TrackingUtils.Log($"Rollback file not found, nothing to delete.", Microsoft.Extensions.Logging.LogLevel.Warning);
                    }

                    break;
                }
                catch (Exception ex) when (attempts < Settings.Cnf.IOOperationAttempts)
                {
                    attempts++;
                    TrackingUtils.Log($"[Retry {attempts}/{Settings.Cnf.IOOperationAttempts}] Failed to delete rollback file: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Warning);
                    System.Threading.Thread.Sleep(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    TrackingUtils.Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while deleting rollback file '{rollbackFilePath}': {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads a RollbackInfo object from a file in JSON format.
        /// </summary>
        internal static RollbackInfo LoadFromFile(byte[] key, DateTime startAt)
        {
            string rollbackFilePath = PathUtils.BuildRollbackFilePath(startAt);
            TrackingUtils.Log("Loading rollback info from cache: " + rollbackFilePath, Microsoft.Extensions.Logging.LogLevel.Information);

            // The existence check is outside the try block, so a missing file reaches the caller
            // as FileNotFoundException rather than being wrapped in IOException.
            if (!File.Exists(rollbackFilePath))
            {
                throw new FileNotFoundException($"Rollback cache file not found: {rollbackFilePath}");
            }

            // Load makes a single attempt. Errors from decryption, parsing and mapping are all
            // wrapped by the catch below.
            try
            {
                string encrypted = File.ReadAllText(rollbackFilePath);
                // Decryption only succeeds with the key that SaveToFile used to encrypt the file.
                string decrypted = EncryptUtils.Decrypt(encrypted, key);

                // The DTO is read back with System.Text.Json, while SaveToFile writes it with
                // Newtonsoft.Json, so the DTO's property names must come out the same under both
                // serializers.
                var dto = System.Text.Json.JsonSerializer.Deserialize<RollbackInfoDto>(decrypted);
                // Deserialize returns null when the decrypted text is the JSON literal null. This
                // InvalidDataException is caught below and becomes the inner exception of the
                // IOException.
                if (dto == null) throw new InvalidDataException("Rollback file is present but contains invalid or empty data.");

                var result = FromDto(dto);
                TrackingUtils.Log("Rollback info loaded successfully from cache.", Microsoft.Extensions.Logging.LogLevel.Information);
                return result;
            }
            catch (Exception ex)
            {
                TrackingUtils.Log("Failed to load rollback info: " + ex.Message, Microsoft.Extensions.Logging.LogLevel.Error);
                // Callers see a single IOException type for every failure after the existence
                // check, with the cause kept as InnerException.
                throw new IOException("Failed to load rollback info from disk.", ex);
            }
        }

        // Helpers

        /// <summary>
        /// Converts a RollbackInfo object to a RollbackInfoDto.
        /// </summary>
        private static RollbackInfoDto ToDto(RollbackInfo rollback)
        {
            // Copies each part into new DTO objects. Databases and Packages keep their original
            // keys, and a null NewVersion is stored as an empty string.
            return new RollbackInfoDto
            {
                PhysicalPath = rollback.PhysicalPath,
                Context = rollback.Context,
                CurrentVersion = rollback.CurrentVersion,
                NewVersion = rollback.NewVersion ?? "",
                Action = rollback.Action,
                Databases = rollback.Databases.ToDictionary(kv => kv.Key, kv => new DatabaseRollbackDto
                {
                    DatabaseName = kv.Value.DatabaseName,
                    MasterConnectionString = kv.Value.MasterConnectionString,
                    OldDatabaseName = kv.Value.OldDatabaseName,
                    NewDatabaseName = kv.Value.NewDatabaseName
                }),
                Application = new ApplicationRollbackDto
                {
                    ProjectName = rollback.Application.ProjectName,
                    PhysicalPath = rollback.Application.PhysicalPath,
                    PoolName = rollback.Application.PoolName,
                    OldPhysicalPath = rollback.Application.OldPhysicalPath,
                    TemporaryPhysicalPath = rollback.Application.TemporaryPhysicalPath,
                    TemporaryVirtualPath = rollback.Application.TemporaryVirtualPath,
                    TemporaryPoolName = rollback.Application.TemporaryPoolName
                },
                Packages = rollback.Packages.ToDictionary(kv => kv.Key, kv => new PackageRollbackDto
                {
                    Id = kv.Value.Id,
                    PackagePath = kv.Value.PackagePath,
                    ExtractedPackagePath = kv.Value.ExtractedPackagePath,
                    ContentPath = kv.Value.ContentPath
                }),
                AppSettings = rollback.AppSettings.Select(kv => new AppSettingsRollbackDto
                {
                    FilePath = kv.FilePath,
                    ContentSnapshot = kv.ContentSnapshot
                }).ToList()
            };
        }

        /// <summary>
        /// Converts a RollbackInfoDto object to a RollbackInfo.
        /// </summary>
        private static RollbackInfo FromDto(RollbackInfoDto dto)
        {
            // The Application entry is rebuilt from the top-level Context, PhysicalPath and
            // CurrentVersion plus the saved project and pool names. Only its temporary physical
            // path, temporary pool name and temporary virtual path come from the saved application
            // values.
            var rollback = new RollbackInfo(dto.PhysicalPath, dto.CurrentVersion, dto.Context, dto.Action)
            {
                NewVersion = dto.NewVersion,
                Application = new ApplicationRollbackInfo(dto.Application.ProjectName, dto.Context, dto.PhysicalPath, dto.Application.PoolName, dto.CurrentVersion)
                {
                    TemporaryPhysicalPath = dto.Application.TemporaryPhysicalPath,
                    TemporaryPoolName = dto.Application.TemporaryPoolName,
                    TemporaryVirtualPath = dto.Application.TemporaryVirtualPath
                },
                AppSettings = dto.AppSettings.Select(kv => new AppSettingsRollbackInfo
                {
                    FilePath = kv.FilePath,
                    ContentSnapshot = kv.ContentSnapshot
                }).ToList()
            };

            foreach (var kv in dto.Databases)
            {
                // Each database is built with the top-level CurrentVersion. In the initializer,
                // dto.Databases[kv.Key] reads the same entry as kv.Value.
                var old = new DatabaseRollbackInfo(kv.Value.DatabaseName, kv.Value.MasterConnectionString, dto.CurrentVersion)
                {
                    NewDatabaseName = dto.Databases[kv.Key].NewDatabaseName
                };
                // Entries are stored under the same key they had in the saved file.
                rollback.Databases[kv.Key] = old;
            }

            foreach (var kv in dto.Packages)
            {
                // Id and PackagePath go through the constructor, and the extracted and content
                // paths are set afterwards. The entry keeps its saved key.
                rollback.Packages[kv.Key] = new PackageRollbackInfo(kv.Value.Id, kv.Value.PackagePath)
                {
                    ExtractedPackagePath = kv.Value.ExtractedPackagePath,
                    ContentPath = kv.Value.ContentPath
                };
            }

            // The result has the same dictionary keys and list order as the data that was saved.
            return rollback;
        }
    }
}
