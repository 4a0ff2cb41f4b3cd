using OBRIVIA.Updater.Actions;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Rollback;
using Microsoft.Extensions.Logging;

namespace OBRIVIA.Updater.Configuration
{
    /// <summary>
    /// Represents the settings for the switch operation. Inherits from the base <see cref="Settings"/> class.
    /// </summary>
    public class SwitchSettings : Settings
    {
        private readonly UpdaterSwitchRequest _request;
        private readonly SwitchActions _actions;
        private RollbackInfo _rollback;

        /// <summary>
        /// Initializes a new instance of the <see cref="SwitchSettings"/> class.
        /// </summary>
        /// <param name="request">The switch request containing callback URL and other parameters.</param>
        /// <param name="operation">The operation type to be performed (e.g., start, rollback, or commit).</param>
        public SwitchSettings(UpdaterSwitchRequest request, UpdaterOperation operation) : base(
           request.CallingApp, request.ProjectName, request.Callback, UpdaterAction.SwitchVersion, operation, request.StartedAt)
        {
            _request = request;
            _actions = new SwitchActions();
            ValidateRequest();
        }

        internal override void ValidateRequest()
        {
            if (string.IsNullOrWhiteSpace(_request.ProjectName))
            {
                throw new ArgumentException("ProjectName is required.");
            }

            if (Operation == UpdaterOperation.Rollback)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_request.CurrentVersion))
            {
                throw new ArgumentException("CurrentVersion is required for Start/Commit.");
            }

            if (string.IsNullOrWhiteSpace(_request.Version))
            {
                throw new ArgumentException("Version is required for Start/Commit.");
            }

            if (_request.CompanionApp == null)
            {
                throw new ArgumentException("CompanionApp is required for Start/Commit.");
            }
        }

        /// <summary>
        /// Gets companion application instance data containg key information to make adjustments between switch ops.
        /// </summary>
        public override AppInstanceData CompanionApp => _request.CompanionApp!;

        /// <summary>
        /// Gets the current version of the Obrivia.App solution.
        /// </summary>
        public override string CurrentVersion => _request.CurrentVersion;

        /// <summary>
        /// Gets the downloaded version to switch to.
        /// </summary>
        public string Version => _request.Version;

        /// <summary>
        /// Gets rollback information for the operation, containing databases and application details.
        /// </summary>
        public override RollbackInfo Rollback
        {
            get
            {
                if (_rollback != null) return _rollback;

                if (Operation == UpdaterOperation.Rollback || Operation == UpdaterOperation.Commit)
                {
                    Tracker.Log("Obtaining rollback instance...", LogLevel.Warning, "SwitchSettings.Rollback");
                    _rollback = RollbackInfoSerializer.LoadFromFile(EncryptationKey, StartedAt);
                    return _rollback;
                }

                Tracker.Log("Creating new rollback info for switch process...", LogLevel.Warning, "SwitchSettings.Rollback");
                _rollback = new RollbackInfo(CallingApp.PhysicalPath, CurrentVersion, CallingApp.Context, Action)
                {
                    Application = new ApplicationRollbackInfo(ProjectName, CallingApp.Context, CallingApp.PhysicalPath, CallingApp.IIS.PoolName, CurrentVersion),
                    AppSettings = [
                        new(CallingApp.PhysicalPath)
                    ]
                };
                return _rollback;
            }
        }

        /// <summary>
        /// Gets the settings instance for the <see cref="SwitchSettings"/> .
        /// </summary>
        public static SwitchSettings Cnf => Settings.Get<SwitchSettings>();

        /// <summary>
        /// Gets the base actions instance for <see cref="SwitchActions"/> .
        /// </summary>
        public override BaseActions Actions => _actions;
    }
}
