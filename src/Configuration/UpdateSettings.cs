using OBRIVIA.Updater.Actions;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Rollback;
using Microsoft.Extensions.Logging;

namespace OBRIVIA.Updater.Configuration
{
    /// <summary>
    /// Represents the settings for the update operation. Inherits from the base <see cref="Settings"/> class.
    /// </summary>
    public class UpdateSettings : Settings
    {
        private readonly UpdateMetadata _metadata;
        private readonly AppInstanceData _companionApp;
        private readonly UpdateActions _actions;
        /// <summary>
        /// This field is not readonly because the Rollback getter fills it on first access.
        /// </summary>
        private RollbackInfo _rollback;
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateSettings"/> class.
        /// </summary>
        /// <param name="request">The update request containing callback URL and other parameters.</param>
        /// <param name="operation">The operation type to be performed (e.g., install, rollback, or commit).</param>
        public UpdateSettings(UpdaterUpdateRequest request, UpdaterOperation operation) : base(
           request.CallingApp, request.Metadata.ProjectName, request.Callback, UpdaterAction.UpdateVersion, operation, request.StartedAt)
        {
            // The base constructor has already run and read request.Metadata.ProjectName and
            // request.CallingApp. A null Metadata or CallingApp therefore fails there with a
            // NullReferenceException, before any ArgumentException below.
            _metadata = request.Metadata;
            _companionApp = request.CompanionApp;
            _actions = new UpdateActions();
            // Validation runs last because it reads _metadata and _companionApp. It relies on
            // Operation, which the base constructor has already set.
            ValidateRequest();
        }

        internal override void ValidateRequest()
        {
            if (string.IsNullOrWhiteSpace(_metadata.ProjectName))
            {
                throw new ArgumentException("ProjectName is required.");
            }

            // A Rollback request needs only ProjectName. The package id, feed URL, both versions
            // and the companion app are required for every other operation.
            if (Operation == UpdaterOperation.Rollback)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_metadata.PackageId))
            {
                throw new ArgumentException("PackageId is required for Start/Commit.");
            }

            if (string.IsNullOrWhiteSpace(_metadata.NugetUrl))
            {
                throw new ArgumentException("NugetUrl is required for Start/Commit.");
            }

            if (string.IsNullOrWhiteSpace(_metadata.CurrentVersion))
            {
                throw new ArgumentException("CurrentVersion is required for Start/Commit.");
            }

            if (string.IsNullOrWhiteSpace(_metadata.NewVersion))
            {
                throw new ArgumentException("NewVersion is required for Start/Commit.");
            }

            if (_companionApp == null)
            {
                throw new ArgumentException("CompanionApp is required for Start/Commit.");
            }
        }

        /// <summary>
        /// Gets companion application instance data containg key information to make adjustments between switch ops.
        /// </summary>
        public override AppInstanceData CompanionApp => _companionApp;

        /// <summary>
        /// Gets the NuGet package identifier for the Obrivia.App dll, which determines the namespace of the requested version.
        /// </summary>
        public string PackageNamespace => _metadata.PackageId;

        /// <summary>
        /// Gets the current version of the Obrivia.App solution.
        /// </summary>
        public override string CurrentVersion => _metadata.CurrentVersion;

        /// <summary>
        /// Gets the NuGet package URL for the Obrivia.App.
        /// </summary>
        public string NugetUrl => _metadata.NugetUrl;

        /// <summary>
        /// Gets and Sets the new version of the Obrivia.App solution.
        /// </summary>
        public string NewVersion
        {
            get => _metadata.NewVersion;
            set
            {
                _metadata.NewVersion = value;
                // The metadata is updated first, then every version held by the rollback info.
                // Reading Rollback here can create it or load it from file on the first access.
                Rollback.SetAllNewVersion(value);
            }
        }

        /// <summary>
        /// Gets rollback information for the operation, containing databases, packages, and application details.
        /// </summary>
        public override RollbackInfo Rollback
        {
            get
            {
                // The first access decides between loading and creating. Operation is get-only, so
                // the cached instance stays valid for this settings object.
                if (_rollback != null) return _rollback;

                // Commit and Rollback continue an earlier run, so they read the rollback info
                // saved under that run's StartedAt, decrypted with EncryptationKey.
                if (Operation == UpdaterOperation.Rollback || Operation == UpdaterOperation.Commit)
                {
                    Tracker.Log("Obtaining rollback instance...", LogLevel.Warning, "UpdateSettings.Rollback");
                    _rollback = RollbackInfoSerializer.LoadFromFile(EncryptationKey, StartedAt);
                    return _rollback;
                }
                else
                {
                    // Any other operation, None included, gets a new instance.
                    Tracker.Log("Creating new rollback info for update process...", LogLevel.Warning, "UpdateSettings.Rollback");
                    // CurrentVersion and the calling app's path, context and pool are captured on
                    // first access. They record the state to return to if the update is rolled
                    // back.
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
        }

        /// <summary>
        /// Gets a value indicating whether prerelease versions are allowed for this update.
        /// </summary>
        public bool PreReleaseVersions => _metadata.PreReleaseVersions;

        /// <summary>
        /// Gets the settings instance for the <see cref="UpdateSettings"/> .
        /// </summary>
        public static UpdateSettings Cnf => Settings.Get<UpdateSettings>();

        /// <summary>
        /// Gets the base actions instance for <see cref="UpdateActions"/> .
        /// </summary>
        public override BaseActions Actions => _actions;

    }
}
