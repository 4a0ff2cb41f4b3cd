/*
 * Contract for rollback entries that can be stamped with a new version string.
 */
namespace OBRIVIA.Updater.Models
{
    public interface IRollbackAction
    {
        void SetNewVersion(string newVersion);
    }
}
