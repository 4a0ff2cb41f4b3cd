/*
 * Lists the top-level actions the updater can be asked to perform.
 */
namespace OBRIVIA.Updater.Models
{
    public enum UpdaterAction
    {
        ValidateEnvironment = 0,
        UpdateVersion = 1,
        SwitchVersion = 2,
        DeleteVersion = 3,
    }
}
