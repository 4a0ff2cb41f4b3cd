/*
 * Request context values, with NONE at -1, below FRONT at 0 and BACK at 1.
 */
namespace OBRIVIA.Updater.Models
{
    public enum UpdaterRequestContext
    {
        NONE = -1,
        FRONT = 0,
        BACK = 1,
    }
}
