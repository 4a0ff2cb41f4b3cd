/*
 * Exception types for a missing configuration database or version; both derive from
 * InvalidOperationException, so catch blocks for that base type also catch them.
 */
namespace OBRIVIA.Updater.Models
{
    public class ConfigurationDatabaseNotFoundException : InvalidOperationException
    {
        public ConfigurationDatabaseNotFoundException(string databaseName)
            : base("Database '" + databaseName + "' does not exists.") { }
    }
    public class ObriviaVersionNotFoundException : InvalidOperationException
    {
        public ObriviaVersionNotFoundException(string message) : base(message) { }
    }
}
