/*
 * Identifies an operation; RollbackOperation treats None as the configured operation and maps only
 * Start and Commit to a service.
 */
namespace OBRIVIA.Updater.Models
{
    public enum UpdaterOperation
    {
        None = 0,
        Start = 1,
        Commit = 2,
        Rollback = 3,
    }
}
