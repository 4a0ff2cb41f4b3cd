/*
 * Stores a run's database models as encrypted, indented JSON at a path built from the run's start
 * time, and rebuilds them later keyed by connection name. SaveToFile copies only five fields of
 * each model into a DTO. LoadFromFile needs the same key and start time to find and decrypt the
 * file, and it passes that start time to every rebuilt model. A save must come before a load for
 * the same start time, or the load throws FileNotFoundException.
 */
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Newtonsoft.Json;

namespace OBRIVIA.Updater.Database
{

    public static class DatabaseModelSerializer
    {
        /// <summary>
        /// Saves the database models to an encrypted file in JSON format.
        /// </summary>
        public static void SaveToFile(Dictionary<string, DatabaseModel> models, byte[] key, DateTime startAt)
        {
            string modelsFilePath = PathUtils.BuildDataModelsFilePath(startAt);
            TrackingUtils.Log($"Saving database models to: {modelsFilePath}", Microsoft.Extensions.Logging.LogLevel.Information);

            // CreateDirectory does nothing when the folder already exists, so saving again in the
            // same run still works.
            Directory.CreateDirectory(Path.GetDirectoryName(modelsFilePath)!);
            // The dictionary keys are not written. Loading rebuilds the keys from ConnectionName.
            var dtos = models.Values.Select(model => new DatabaseModelDto
            {
                ConnectionName = model.ConnectionName,
                DacpacName = model.DacpacName,
                ConnectionString = model.ConnectionString,
                ShouldUpdateDatabase = model.ShouldUpdateDatabase,
                ShouldCreateBackup = model.ShouldCreateBackup
            });
            // WriteAllText replaces any file already saved for this start time.
            File.WriteAllText(modelsFilePath, EncryptUtils.Encrypt(JsonConvert.SerializeObject(dtos, Formatting.Indented), key));
        }

        /// <summary>
        /// Loads the database models, keyed by connection name, from the encrypted file.
        /// </summary>
        public static Dictionary<string, DatabaseModel> LoadFromFile(byte[] key, DateTime startAt)
        {
            string modelsFilePath = PathUtils.BuildDataModelsFilePath(startAt);
            TrackingUtils.Log("Loading database models from cache: " + modelsFilePath, Microsoft.Extensions.Logging.LogLevel.Information);

            if (!File.Exists(modelsFilePath))
            {
                throw new FileNotFoundException($"Database models cache file not found: {modelsFilePath}");
            }

            // A file whose JSON is the literal null deserializes to null and ends here as
            // InvalidDataException.
            var dtos = JsonConvert.DeserializeObject<List<DatabaseModelDto>>(EncryptUtils.Decrypt(File.ReadAllText(modelsFilePath), key))
                ?? throw new InvalidDataException("Database models file is present but contains invalid or empty data.");

            // If two saved models share a ConnectionName, ToDictionary throws ArgumentException.
            return dtos.ToDictionary(dto => dto.ConnectionName, dto =>
                new DatabaseModel(dto.ConnectionName, dto.DacpacName, dto.ConnectionString, dto.ShouldUpdateDatabase, dto.ShouldCreateBackup, startAt));
        }
    }
}
