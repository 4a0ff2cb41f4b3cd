/*
 * Request and response shapes for the updater's update, switch and delete operations. Helpers give
 * each front or back context its folder name, its counterpart, a fixed port and a path to request.
 * All three requests share a status callback endpoint with headers, the calling app and a start
 * time.
 */
namespace OBRIVIA.Updater.Models
{
  public static class UpdaterRequestContextExtension
  {
    public static string PathName(this UpdaterRequestContext target)
    {
      return target switch
      {
        UpdaterRequestContext.FRONT => "Frontend",
        UpdaterRequestContext.BACK => "Backend",
        _ => "",
      };
    }

    public static UpdaterRequestContext Opposite(this UpdaterRequestContext target)
    {
      // Only FRONT and BACK swap with each other; NONE and any other value map to NONE.
      return target switch
      {
        UpdaterRequestContext.FRONT => UpdaterRequestContext.BACK,
        UpdaterRequestContext.BACK => UpdaterRequestContext.FRONT,
        _ => UpdaterRequestContext.NONE,
      };
    }

    public static int PortNumber(this UpdaterRequestContext target)
    {
      // FRONT gives 8001 and BACK gives 8002; -1 marks a context with no port.
      return target switch
      {
        UpdaterRequestContext.FRONT => 8001,
        UpdaterRequestContext.BACK => 8002,
        _ => -1,
      };
    }

    public static string EndpointRequest(this UpdaterRequestContext target)
    {
      // Any other context yields an empty path.
      return target switch
      {
        UpdaterRequestContext.FRONT => "Account/Login",
        UpdaterRequestContext.BACK => "swagger/index.html",
        _ => "",
      };
    }
  }

  public class StatusCallback
  {
    public StatusCallback(string endpoint, Dictionary<string, string> headers)
    {
      Endpoint = endpoint;
      Headers = headers;
    }

    public string Endpoint { get; set; }
    public Dictionary<string, string> Headers { get; set; }
  }

  public class BaseUpdaterRequest
  {
    public required StatusCallback Callback { get; set; }
    public required AppInstanceData CallingApp { get; set; }
    public required DateTime StartedAt { get; set; }
  }

  public class UpdaterUpdateRequest : BaseUpdaterRequest
  {
    public required UpdateMetadata Metadata { get; set; }
    /// <summary>
    /// Optional second app, null when the request names none.
    /// </summary>
    public AppInstanceData? CompanionApp { get; set; } = default;
    public bool UpdateUpdaterRequired { get; set; }
  }

  public class UpdaterSwitchRequest : BaseUpdaterRequest
  {
    public required string ProjectName { get; set; }
    /// <summary>
    /// Both versions default to empty strings when the switch request leaves them unset.
    /// </summary>
    public string CurrentVersion { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public AppInstanceData? CompanionApp { get; set; } = default;
  }

  public class UpdaterDeleteRequest : BaseUpdaterRequest
  {
    public required string ProjectName { get; set; }
    public required string Version { get; set; }
  }

  public class ValidateEnvironmentResponse
  {
    /// <summary>
    /// Both collections start empty, so a response with no issues and no locks reads as empty lists
    /// rather than null.
    /// </summary>
    public IEnumerable<string> Issues { get; set; } = new List<string>();
    public IEnumerable<OBRIVIA.Updater.LockCheck.ProcessInfo> Locks { get; set; } = new List<LockCheck.ProcessInfo>();
  }

  public class UpdateMetadata
  {
    public string PackageId { get; set; } = string.Empty;
    public string NugetUrl { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string NewVersion { get; set; } = string.Empty;
    public required string ProjectName { get; set; }
    public bool PreReleaseVersions { get; set; }
  }    
}
