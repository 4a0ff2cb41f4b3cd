/*
 * Error codes for updater failures: NONE is zero, and the failure codes run from 1000 (UNKNOWN) to
 * 1006.
 */
namespace OBRIVIA.Updater.Models
{
    public enum UpdaterErrorCode
    {
        NONE = 0,
        UNKNOWN = 1000,
        VERSION_NOT_FOUND = 1001,
        UPDATE_FAILED = 1002,
        SWITCH_FAILED = 1003,
        ROLLBACK_FAILED = 1004,
        COMMIT_FAILED = 1005,
        HEALTH_CHECK_FAILED = 1006,
    }
}
