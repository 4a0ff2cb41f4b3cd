/*
 * Builds a ProcessInfo from one comma-separated record: it takes the name, PID and path, opens a
 * limited query handle to that process, optionally attaches a live Process object, and adds the
 * start time and a small icon through NativeMethods.
 */
using System.Diagnostics;
using System.Drawing;
using Microsoft.Win32.SafeHandles;

namespace OBRIVIA.Updater.LockCheck.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class ProcessInfoWindows : ProcessInfo
{
  public static new ProcessInfo? Create(string data, bool withInstance)
  {
    // --- parse CSV ------------------------------------------------------
    string[] parts = data.Split(',', 5);
    // Split stops at five pieces, so any commas after the fourth stay inside the path field; a
    // record with fewer than five fields yields null.
    if (parts.Length != 5)
      return null;

    string name = parts[0].Trim();
    // A PID that does not parse becomes -1 and is rejected below, e.g. "abc" gives -1 and then
    // null.
    int pid = int.TryParse(parts[1].Trim(), out int p) ? p : -1;
    string path = parts[4].Trim();

    // -------------------------------------------------------------------
    if (pid is -1)
      return null;

    using SafeProcessHandle handle = NativeMethods.OpenProcessLimited(pid);
    // If the process cannot be opened, no ProcessInfo is produced; the using declaration disposes
    // the handle on every return.
    if (handle.IsInvalid)
      return null;

    Process? proc = null;
    if (withInstance)
    {
      try
      {
        proc = Process.GetProcessById(pid);
      }
      catch (ArgumentException)
      {
        /* process exited – keep proc == null */
      }
    }

    // A failed GetProcessTimes call gives DateTime.MinValue rather than an exception.
    DateTime startTime = NativeMethods.GetProcessStartTime(handle);

    // 3) Grab a small icon.
    Bitmap? icon = NativeMethods.LoadProcessIcon(pid);

    return new ProcessInfoWindows(pid, startTime, name, path, icon, proc);
  }

  private ProcessInfoWindows(int pid,
                              DateTime startTime,
                              string name,
                              string path,
                              Bitmap? icon,
                              Process? instance) : base(pid, startTime, name, path, icon, instance)
  { }
}
