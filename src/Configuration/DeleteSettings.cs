using OBRIVIA.Updater.Actions;
using OBRIVIA.Updater.Models;

namespace OBRIVIA.Updater.Configuration
{
    /// <summary>
    /// Represents the settings for the delete operation. Inherits from the base <see cref="Settings"/> class.
    /// </summary>
    public class DeleteSettings : Settings
    {
        private readonly UpdaterDeleteRequest _request;
        private readonly DeleteActions _actions;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteSettings"/> class.
        /// </summary>
        /// <param name="request">The delete request containing callback URL and other parameters.</param>
        /// <param name="operation">The operation type to be performed (e.g., start, rollback, or commit).</param>
        public DeleteSettings(UpdaterDeleteRequest request, UpdaterOperation operation) : base(
           request.CallingApp, request.ProjectName, request.Callback, UpdaterAction.DeleteVersion, operation, request.StartedAt)
        {
            _request = request;
            _actions = new DeleteActions();
            ValidateRequest();
        }

        internal override void ValidateRequest()
        {
            if (string.IsNullOrWhiteSpace(_request.ProjectName))
            {
                throw new ArgumentException("ProjectName is required.");
            }

            if (string.IsNullOrWhiteSpace(_request.Version))
            {
                throw new ArgumentException("Version is required.");
            }
        }

        /// <summary>
        /// Gets the downloaded version to delete.
        /// </summary>
        public string Version => _request.Version;

        /// <summary>
        /// A deletion has no companion application.
        /// </summary>
        public override AppInstanceData CompanionApp => null!;

        /// <summary>
        /// A deletion does not change the current version.
        /// </summary>
        public override string CurrentVersion => string.Empty;

        /// <summary>
        /// A deletion completes on its Start phase and keeps no rollback information.
        /// </summary>
        public override RollbackInfo Rollback => null!;

        /// <summary>
        /// Gets the settings instance for the <see cref="DeleteSettings"/> .
        /// </summary>
        public static DeleteSettings Cnf => Settings.Get<DeleteSettings>();

        /// <summary>
        /// Gets the base actions instance for <see cref="DeleteActions"/> .
        /// </summary>
        public override BaseActions Actions => _actions;
    }
}
