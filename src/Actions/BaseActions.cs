using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;

namespace OBRIVIA.Updater.Actions
{
    /// <summary>
    /// Base class for handling startup operations such as downloading, deleting, and switching application versions.
    /// </summary>
    public abstract class BaseActions
    {
        /// <summary>
        /// Start state of operations.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public abstract Task StartOperation();

        /// <summary>
        /// Finish state of operations.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public abstract Task CommitOperation();

        /// <summary>
        /// If process was failed or cancelled, do rollback operation.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public abstract Task RollbackOperation(UpdaterOperation failedOperation = UpdaterOperation.None, UpdaterErrorCode errorCode = UpdaterErrorCode.UNKNOWN);
    }
}
