using OBRIVIA.Updater.Actions;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Tracking;
using OBRIVIA.Updater.Utils;

namespace OBRIVIA.Updater.Configuration
{
    /// <summary>
    /// Base settings of one updater run: the request data shared by every action, the tracker and the cancellation state.
    /// The instance given to <see cref="Initialize"/> is the one every component reads through <see cref="Cnf"/>.
    /// </summary>
    public abstract class Settings
    {
        /// <summary>
        /// Each settings instance has its own source. CancelOperation cancels it and nothing here
        /// resets it, so the token stays cancelled for the rest of the run.
        /// </summary>
        private readonly CancellationTokenSource _cancellationSource = new();

        /// <summary>
        /// Initializes the settings shared by every action.
        /// </summary>
        /// <param name="callingApp">The application instance that invoked the updater.</param>
        /// <param name="projectName">The name of the project.</param>
        /// <param name="callback">The status endpoint and headers of the admin application.</param>
        /// <param name="action">The requested action.</param>
        /// <param name="operation">The requested operation.</param>
        /// <param name="startedAt">The timestamp when the process started.</param>
        protected Settings(AppInstanceData callingApp, string projectName, StatusCallback callback, UpdaterAction action, UpdaterOperation operation, DateTime startedAt)
        {
            // The constructor does not publish this instance. Cnf keeps returning the instance
            // last passed to Initialize until Initialize is called with this one.
            CallingApp = callingApp;
            ProjectName = projectName;
            Action = action;
            Operation = operation;
            StartedAt = startedAt;
            // The fallback log path is built from the calling app's physical path and the start
            // time, so two runs of the same app started at different times get different paths.
            Tracker = new TrackingService(callback, PathUtils.BuildFallbackLogPath(callingApp.PhysicalPath, startedAt), callingApp.Context);
            // UpdateSettings.Rollback passes this key and StartedAt to load the rollback file for
            // Commit and Rollback runs.
            EncryptationKey = EncryptUtils.GenerateEncryptationKey(callback);
        }

        /// <summary>
        /// Gets the settings of the current run.
        /// </summary>
        public static Settings Cnf { get; private set; } = null!;

        /// <summary>
        /// Sets the settings of the current run.
        /// </summary>
        public static void Initialize(Settings settings) => Cnf = settings;

        /// <summary>
        /// Gets the settings of the current run as the given settings type.
        /// </summary>
        public static T Get<T>() where T : Settings => (T)Cnf;

        /// <summary>
        /// Gets the application instance that invoked the updater.
        /// </summary>
        public AppInstanceData CallingApp { get; }

        /// <summary>
        /// Gets the name of the project.
        /// </summary>
        public string ProjectName { get; }

        /// <summary>
        /// Gets the requested action.
        /// </summary>
        public UpdaterAction Action { get; }

        /// <summary>
        /// Gets the requested operation.
        /// </summary>
        public UpdaterOperation Operation { get; }

        /// <summary>
        /// Gets the timestamp when the process started; it names the files shared by the operations of one action.
        /// </summary>
        public DateTime StartedAt { get; }

        /// <summary>
        /// Gets the tracking service that logs and notifies the admin application.
        /// </summary>
        public TrackingService Tracker { get; }

        /// <summary>
        /// Gets the key that encrypts the files shared by the operations of one action.
        /// </summary>
        public byte[] EncryptationKey { get; }

        /// <summary>
        /// Gets or sets whether cancellation requests are ignored, as during a rollback or a deletion.
        /// </summary>
        public bool IgnoreCancellationToken { get; set; }

        /// <summary>
        /// Gets the token that signals the cancellation of the operation.
        /// </summary>
        public CancellationToken CancellationToken => _cancellationSource.Token;

        /// <summary>
        /// Gets the number of retries of an IO operation.
        /// </summary>
        public int IOOperationAttempts { get; } = 3;

        /// <summary>
        /// Gets the delay between the retries of an IO operation, in milliseconds.
        /// </summary>
        public int IOOperationDelay { get; } = 1000;

        /// <summary>
        /// Throws an <see cref="OperationCanceledException"/> if the operation was cancelled and cancellations are not ignored.
        /// </summary>
        public void ThrowIfCancellationRequested()
        {
            // While cancellations are ignored, a pending cancellation is skipped, not cleared.
            // Once the flag is set back to false, the next check throws.
            if (!IgnoreCancellationToken)
            {
                // This throws OperationCanceledException only if CancelOperation has been called
                // on this instance.
                CancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Requests the cancellation of the operation.
        /// </summary>
        public void CancelOperation() => _cancellationSource.Cancel();

        /// <summary>
        /// Validates the request of the action.
        /// </summary>
        internal abstract void ValidateRequest();

        /// <summary>
        /// Gets the actions that carry out the requested action.
        /// </summary>
        public abstract BaseActions Actions { get; }

        /// <summary>
        /// Gets the companion application instance.
        /// </summary>
        public abstract AppInstanceData CompanionApp { get; }

        /// <summary>
        /// Gets the current version of the application.
        /// </summary>
        public abstract string CurrentVersion { get; }

        /// <summary>
        /// Gets the rollback information of the action.
        /// </summary>
        public abstract RollbackInfo Rollback { get; }
    }
}
