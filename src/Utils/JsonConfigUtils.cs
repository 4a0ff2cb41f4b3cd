using Microsoft.Extensions.Configuration;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Utilities to edit JSON files.
    /// </summary>
    public static class JsonConfigUtils
    {
        /// <summary>
        /// Update a JSON file.
        /// </summary>
        /// <param name="filePath">JSON file path.</param>
        /// <param name="property">Property to update. Use ':' if it's a child property (ex: RemoteConfiguration:ClientId).</param>
        /// <param name="value">New value.</param>
        public static void UpdateJson(string filePath, string property, object value)
        {
            // A missing file is only reported on the console and nothing is written. Unlike
            // ReadJsonValue, no exception reaches the caller.
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"The file {filePath} doesn't exists.");
                return;
            }

            var json = JsonNode.Parse(File.ReadAllText(filePath));

            // "RemoteConfiguration:ClientId" yields ["RemoteConfiguration", "ClientId"]. A
            // property without ':' is a single top-level key.
            var keys = property.Split(':');

            var parent = json;
            JsonNode obj = null;
            string lastKey = null;

            foreach (var key in keys)
            {
                if (parent == null)
                {
                    Console.WriteLine($"Error navigating in JSON. The property '{key}' was not found.");
                    return;
                }

                obj = parent;
                lastKey = key;

                // Missing intermediate objects are created, but the final key is not; it is
                // assigned after the loop. The check compares text, so an earlier key spelled like
                // the last one is not created either. Indexing by name needs each node on the way
                // to be an object.
                if (parent[key] == null && key != keys.Last())
                {
                    parent[key] = new JsonObject();
                }
                parent = parent[key];
            }

            if (obj != null && lastKey != null)
            {
                // The dynamic cast makes JsonValue.Create bind to the overload for the runtime
                // type of value.
                obj[lastKey] = JsonValue.Create((dynamic)value);
            }

            // The whole document is re-serialized indented, so the file's original spacing is not
            // kept.
            var modifiedJson = JsonSerializer.Serialize(json, new JsonSerializerOptions()
            {
                WriteIndented = true,
            });

            File.WriteAllText(filePath, modifiedJson);
        }

        /// <summary>
        /// Read a value from JSON.
        /// </summary>
        /// <param name="filePath">File path of the JSON.</param>
        /// <param name="property">Property to read. Use ':' if it's a child property (ex: RemoteConfiguration:ClientId).</param>
        /// <returns>Value as string.</returns>
        public static string ReadJsonValue(string filePath, string property)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"The file {filePath} doesn't exists.", Path.GetFileName(filePath));
            }

            // The document is disposed when the method returns, so the value is turned into a
            // string before then.
            using var jsonDoc = JsonDocument.Parse(File.ReadAllText(filePath));
            var keys = property.Split(':');
            var currentElement = jsonDoc.RootElement;
            foreach (var key in keys)
            {
                // TryGetProperty throws if the current element is not an object, for example when
                // the path passes through an array or a scalar.
                if (!currentElement.TryGetProperty(key, out var nextElement))
                {
                    throw new ArgumentException($"The property {property} doesn't exists in JSON file.");
                }
                currentElement = nextElement;
            }

            // A string value comes back without quotes. Numbers, booleans, objects and arrays come
            // back as their JSON text.
            return currentElement.ToString();
        }

        /// <summary>
        /// Read the whole JSON file and returns the base64 string of it.
        /// </summary>
        /// <param name="filePath">JSON file path.</param>
        /// <returns>Base64 as string.</returns>
        /// <exception cref="FileNotFoundException">If the JSON file doesn't exists.</exception>
        public static string ReadJsonFileAsBase64(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"The file {filePath} doesn't exist.", Path.GetFileName(filePath));
            }

            var json = File.ReadAllText(filePath);
            // ReadAllText drops any byte order mark and GetBytes adds none, so the Base64 encodes
            // UTF-8 text without a BOM.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Writes the file content of a given base64 string in the file output passed.
        /// </summary>
        /// <param name="base64">Base64 string to write.</param>
        /// <param name="outputFilePath">Output file path to write the decoded base64 result.</param>
        public static void WriteJsonFileWithBase64(string base64, string outputFilePath)
        {
            // Invalid Base64 throws FormatException before the file is touched. Otherwise the file
            // is overwritten with the decoded bytes.
            var filebytes = Convert.FromBase64String(base64);
            File.WriteAllBytes(outputFilePath, filebytes);
        }

        /// <summary>
        /// Gets configuration instance based on a given JSON configuration file.
        /// </summary>
        /// <param name="filePath">JSON file path.</param>
        /// <returns>Configuration instance.</returns>
        public static IConfiguration GetConfiguration(string filePath)
        {
            // SetBasePath needs an absolute path, so GetFullPath resolves a relative one against
            // the current directory. With optional: false, Build throws if the file is missing.
            var configurationBuilder = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Path.GetFullPath(filePath)))
                .AddJsonFile(Path.GetFileName(filePath), optional: false, reloadOnChange: false);

            return configurationBuilder.Build();
        }
    }
}
