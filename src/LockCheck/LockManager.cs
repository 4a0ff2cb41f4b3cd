/*
 * Finds the processes that hold a file or directory open and, on request, closes them.
 * GetLockingProcess runs the handle executable on the path and parses its output into a set, which
 * drops duplicate entries by process id and start time. UnlockResource calls GetLockingProcess
 * with w3wp processes and Process instances included, closes each process it finds, and writes one
 * trace line per process to the caller's builder. Both methods throw PlatformNotSupportedException
 * on any platform other than Windows.
 */
using OBRIVIA.Updater.LockCheck.Windows;

namespace OBRIVIA.Updater.LockCheck
{
  internal class LockManager
  {
    public static async Task<IEnumerable<ProcessInfo>> GetLockingProcess(string path, bool includeW3wp, bool withInstance)
    {
      if (OperatingSystem.IsWindows())
      {
        var processesSet = new HashSet<ProcessInfo>();
        string? result = await HandleRunner.Run(path);
        // Null or empty output means there is no lock data, so an empty array is returned and
        // nothing is parsed.
        if (string.IsNullOrEmpty(result)) return Array.Empty<ProcessInfo>();
        HandleRunner.ParseResult(result, includeW3wp, withInstance, processesSet);
        return processesSet;
      }
      else
      {
        throw new PlatformNotSupportedException("Current OS platform is not supported");
      }
    }

    public static async Task UnlockResource(string path, System.Text.StringBuilder traceBuilder)
    {
      if (OperatingSystem.IsWindows())
      {
        var processes = await GetLockingProcess(path, true, true);

        foreach (var p in processes)
        {
          // Entries without a Process instance are skipped and get no trace line.
          if (p.Instance != null)
          {
            try
            {
              traceBuilder.AppendLine($" - PID: {p.Id}, Name: {p.Name}");

              // Explorer is never killed; only the window for this PID is closed, and no line
              // saying it was terminated is traced.
              if (p.Name.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
              {
                NativeMethods.CloseExplorerWindow(p.Id);
              }
              else
              {
                // A close request is tried first. Kill runs only when CloseMainWindow returns
                // false, as it does for a process with no main window.
                if (!p.Instance.CloseMainWindow())
                {
                  p.Instance.Kill();
                }

                traceBuilder.AppendLine($"   → Process '{p.Name}' (PID {p.Id}) was terminated.");
              };
            }
            catch (Exception ex)
            {
              traceBuilder.AppendLine($"   → Failed to terminate process '{p.Name}' (PID {p.Id}): {ex.Message}");
            }
          }
        }

        // Waits one second after all close requests are made and before returning to the caller.
        await Task.Delay(1000);
      }
      else
      {
        throw new PlatformNotSupportedException("Current OS platform is not supported");
      }
    }
  }
}
