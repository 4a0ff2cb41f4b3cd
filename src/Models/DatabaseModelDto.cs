/*
 * Holds a database's connection name, dacpac name and connection string, with flags for updating
 * it and for creating a backup.
 */
namespace OBRIVIA.Updater.Models
{
    public class DatabaseModelDto
    {
        /// <summary>
        /// Each string defaults to empty, not null, so an unset value reads as empty, and both
        /// flags default to false.
        /// </summary>
        public string ConnectionName { get; set; } = string.Empty;
        public string DacpacName { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        public bool ShouldUpdateDatabase { get; set; }
        public bool ShouldCreateBackup { get; set; }
    }
}
