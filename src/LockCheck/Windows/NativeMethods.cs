using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace OBRIVIA.Updater.LockCheck.Windows;

/// <summary>
/// P/Invoke wrappers for process, icon and Explorer window queries; every member assumes Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class NativeMethods
{
  /// <summary>
  /// Limited query access is enough for the start time and image path, and is granted for more
  /// processes than full query access.
  /// </summary>
  private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
  private const string EXPL_CLASS1 = "CabinetWClass";
  private const string EXPL_CLASS2 = "ExploreWClass";

  /// <summary>
  /// This overload wraps the handle in a SafeProcessHandle, so disposing it closes the handle; the
  /// IntPtr overload below must be paired with CloseHandle.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern SafeProcessHandle OpenProcess(
      int dwDesiredAccess,
      [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,
      int dwProcessId);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
  private static extern bool GetProcessTimes(
      SafeProcessHandle handle, out long creation, out long exit, out long kernel, out long user);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  internal struct SHFILEINFO
  {
    public IntPtr hIcon;
    public int iIcon;
    public uint dwAttributes;

    /// <summary>
    /// The buffer sizes must match the native struct, because Marshal.SizeOf of this struct is
    /// passed as cbFileInfo.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szDisplayName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
    public string szTypeName;
  }

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
  internal static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
  internal static extern bool QueryFullProcessImageName(
      IntPtr hProcess, int flags, StringBuilder exeName, ref int size);

  [DllImport("kernel32.dll", SetLastError = true)]
  internal static extern bool CloseHandle(IntPtr hObject);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  internal static extern IntPtr SHGetFileInfo(
      string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

  [DllImport("user32.dll", SetLastError = true)]
  internal static extern bool DestroyIcon(IntPtr hIcon);

  internal const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
  internal const uint SHGFI_ICON = 0x00000100;
  internal const uint SHGFI_SMALLICON = 0x00000001;
  internal const uint SHGFI_LARGEICON = 0x00000000;
  private const uint WM_CLOSE = 0x0010;

  public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

  [DllImport("user32.dll")]
  private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

  [DllImport("user32.dll")]
  private static extern bool IsWindowVisible(IntPtr hWnd);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

  [DllImport("user32.dll")]
  private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

  /// <summary>
  /// Posts WM_CLOSE to the first visible Explorer folder window owned by the given process, without
  /// waiting for it to close. If no window matches, nothing happens.
  /// </summary>
  internal static void CloseExplorerWindow(int explorerPid)
  {
    EnumWindows((hWnd, lParam) =>
    {
      // 1) Only windows that are visible
      if (!IsWindowVisible(hWnd)) return true;

      // 2) Only windows owned by explorer.exe
      GetWindowThreadProcessId(hWnd, out uint pid);
      if (pid != explorerPid) return true;

      // 3) Window class must be CabinetWClass or ExploreWClass (Explorer)
      var cls = new StringBuilder(256);
      // Longer class names are truncated to the buffer, so they cannot match either Explorer
      // class.
      GetClassName(hWnd, cls, cls.Capacity);
      if (cls.ToString() != EXPL_CLASS1 && cls.ToString() != EXPL_CLASS2) return true;

      // Everything matches → close it
      PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

      // Returning false stops EnumWindows after the first match.
      return false;  // close just one
    }, IntPtr.Zero);
  }

  internal static DateTime GetProcessStartTime(SafeProcessHandle handle)
  {
    // GetProcessTimes populates 64-bit FILETIME values (100-ns since 1-Jan-1601 UTC)
    if (GetProcessTimes(handle, out long creation, out _, out _, out _))
      return DateTime.FromFileTime(creation);          // convert to local time
    // MinValue signals that the start time could not be read.
    return DateTime.MinValue;
  }

  internal static Bitmap LoadProcessIcon(int pid, bool smallIcon = true)
  {
    // Extracting icons requires shell32 – available on Windows 7+.
    if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) return null!;
    // Returns null on older Windows despite the non-nullable return type.
    return GetProcessIcon(pid, smallIcon); // nullable bitmap
  }

  // 2) Convenience wrapper around OpenProcess so the call-site stays safe.
  internal static SafeProcessHandle OpenProcessLimited(int pid)
   => OpenProcess((int)PROCESS_QUERY_LIMITED_INFORMATION, false, pid);

  // 3) Returns the icon of a process executable or null if it cannot be obtained.
  [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
  private static Bitmap? GetProcessIcon(int pid, bool smallIcon)
  {
    // 4) Need read access (query) only.
    IntPtr hProc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
    // Zero means the process has exited or access was denied.
    if (hProc == IntPtr.Zero) return null;
    try
    {
      // 5) Query the on-disk location of the running image.
      var buf = new StringBuilder(1024);
      // size goes in as the buffer capacity in characters and comes back as the path length.
      int size = buf.Capacity;
      if (!QueryFullProcessImageName(hProc, 0, buf, ref size)) return null;

      string exePath = buf.ToString();

      // 6) Use SHGetFileInfo to grab the icon handle (small or large).
      var shFileInfo = new SHFILEINFO();
      // SHGFI_LARGEICON is zero, so only the small-icon flag changes the request.
      uint uFlags = SHGFI_ICON | (smallIcon ? SHGFI_SMALLICON : SHGFI_LARGEICON);

      if (SHGetFileInfo(exePath, FILE_ATTRIBUTE_NORMAL, ref shFileInfo, //NOSONAR
              (uint)Marshal.SizeOf(shFileInfo), uFlags) is var hRes && hRes == IntPtr.Zero
          || shFileInfo.hIcon == IntPtr.Zero)
        return null;

      // 8) Clone so we can free the unmanaged handle safely.
      // shFileInfo.hIcon is a handle to the icon. Icon.FromHandle() doesn't clone the icon.
      // The icon has to be cloned since the handle is freed at the end of the method.
      using var icon = (Icon)Icon.FromHandle(shFileInfo.hIcon).Clone();
      // The clone keeps its own copy, so the shell's icon handle can be destroyed here.
      DestroyIcon(shFileInfo.hIcon); //NOSONAR

      return icon?.ToBitmap();

    }
    finally
    {
      // Runs on every return path, including the early null returns.
      CloseHandle(hProc);
    }
  }
}
