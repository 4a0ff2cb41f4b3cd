/*
 * Message types for reporting updater progress. They are a completion message, a failure message,
 * and a generic status message with a timestamp. The failure message carries an error code, the
 * message text, the inner exception text and the failed step. The file also gives a readable
 * description for each UpdaterStep.
 */
namespace OBRIVIA.Updater.Models
{
  public class ActionCompletedMessage
  {
    /// <summary>
    /// ProjectName, Context, Version, Action and Operation identify which run finished. The
    /// required keyword makes every object initializer set each of them.
    /// </summary>
    public required string ProjectName { get; set; }
    public required UpdaterRequestContext Context { get; set; }
    public required string Version { get; set; }
    public required UpdaterAction Action { get; set; }
    public required UpdaterOperation Operation { get; set; }
    /// <summary>
    /// Not required, so it stays an empty string unless the sender sets it.
    /// </summary>
    public string StatusEndpoint { get; set; } = string.Empty;
    public required DateTime CompletedAt { get; set; }
    public required DateTime StartedAt { get; set; }
  }

  public class ActionFailedMessage
  {
    public required string ProjectName { get; set; }
    public required UpdaterRequestContext Context { get; set; }
    public required UpdaterAction FailedAction { get; set; }
    public required UpdaterOperation FailedOperation { get; set; }
    public required UpdaterErrorCode ErrorCode { get; set; }
    public required string ErrorMessage { get; set; }
    /// <summary>
    /// StackTrace may be null, while InnerException is required and must be given as a string even
    /// when there was no inner exception.
    /// </summary>
    public string? StackTrace { get; set; }
    public required string InnerException { get; set; }
    /// <summary>
    /// Not required; when left unset it holds the enum's default value.
    /// </summary>
    public UpdaterStep FailedStep { get; set; }
    public required DateTime FailedAt { get; set; }
    public required DateTime StartedAt { get; set; }
  }

  public class StatusMessage
  {
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Stamped with the local time when the object is created, unless it is overwritten afterwards.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
  }

  public static class UpdateStepExtensions
  {
    /// <summary>
    /// Returns a human-readable description of the given UpdateStep.
    /// </summary>
    /// <param name="step">The update step enumeration value.</param>
    /// <returns>A short descriptive message explaining the step.</returns>
    public static string GetDescription(this UpdaterStep step)
    {
      // A value with no arm is printed through its ToString. That gives the member name, or the
      // number for a value cast from an integer that matches no member.
      return step switch
      {
        UpdaterStep.None => "No update step specified",
        UpdaterStep.ObtainResources => "Downloading NuGet packages and preparing update files",
        UpdaterStep.PrepareDatabases => "Creating and preparing cloned or restored databases",
        UpdaterStep.DeployDatabaseUpdates => "Applying DACPAC updates to target databases",
        UpdaterStep.DeployNewVersion => "Deploying the new application version (IIS/Kestrel)",
        UpdaterStep.MarkVersionAsDownloaded => "Marking the new version as downloaded in the configuration database",
        UpdaterStep.SwitchDatabaseNames => "Renaming databases to activate the updated versions",
        UpdaterStep.RelocateApplication => "Relocating application to activate the new version",
        UpdaterStep.RollbackDatabases => "Rolling back database state (restore or delete clones)",
        UpdaterStep.RollbackApplication => "Rolling back the application (restore previous deployment)",
        UpdaterStep.RollbackPackages => "Cleaning up downloaded packages and extracted files",
        UpdaterStep.RollbackAppSettings => "Restoring original appsettings.json from backup",
        UpdaterStep.MarkVersionAsAvailable => "Marking the version as available in the configuration database",
        UpdaterStep.VerifyDatabases => "Verifying that all required databases for the target version exist",
        UpdaterStep.DeployVersionApplication => "Deploying the application instance for the target version",
        UpdaterStep.TransferVersionRecords => "Copying version records from the source configuration database to the current one",
        UpdaterStep.DeleteVersionDatabases => "Deleting databases associated with the downloaded version",
        UpdaterStep.DeleteVersionApplication => "Removing the application, pool, and files from the system",
        UpdaterStep.MarkVersionAsDeleted => "Marking the version as deleted in the configuration database",
        _ => $"Unknown step: {step}"
      };
    }
  }
}
