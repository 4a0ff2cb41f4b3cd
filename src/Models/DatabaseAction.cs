/*
 * Lists database actions, with None meaning that no action applies.
 */
namespace OBRIVIA.Updater.Models
{
    public enum DatabaseAction
    {
        None = 0,
        BackupDatabase = 1,
        RestoreDatabase = 2,
        DeployDatabaseDacPac = 3,
    }
}
