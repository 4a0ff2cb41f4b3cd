/*
 * Runs the handle executable located by PathUtils.BuildHandlePath against a target path and
 * captures its standard output. ParseResult then turns each output line after the first into a
 * ProcessInfo and adds it to a set the caller supplies. LockManager chains the two, passing Run's
 * text straight to ParseResult.
 */
using OBRIVIA.Updater.Utils;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace OBRIVIA.Updater.LockCheck.Windows
{
  [SupportedOSPlatform("windows")]
  public static class HandleRunner
  {
    public static async Task<string> Run(string targetPath)
    {
      string handlePath = PathUtils.BuildHandlePath();

      if (!File.Exists(handlePath))
      {
        throw new FileNotFoundException($"Handle executable not found in '{handlePath}'");
      }

      var startInfo = new ProcessStartInfo
      {
        FileName = handlePath,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
      };
      startInfo.ArgumentList.Add("-accepteula");
      startInfo.ArgumentList.Add("-nobanner");
      startInfo.ArgumentList.Add("-v");
      // With an empty target, no path argument is passed and the tool runs without a path filter.
      if (!string.IsNullOrEmpty(targetPath))
        startInfo.ArgumentList.Add(targetPath);

      using var proc = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start handle.exe");
      // Standard output is read to the end before waiting for exit. Otherwise a full output pipe
      // could block the child while this method waits for it to exit.
      string handleOutput = await proc.StandardOutput.ReadToEndAsync();
      await proc.WaitForExitAsync();
      return handleOutput;
    }    

    public static IEnumerable<ProcessInfo> ParseResult(string handleOutput, bool includeW3wp, bool withInstance, HashSet<ProcessInfo> result)
    {
      string[] lines = handleOutput.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

      // The first line is treated as a header and skipped, so output with fewer than two non-empty
      // lines adds nothing to the set.
      if (lines.Length < 2) return result;

      foreach (string line in lines.Skip(1))
      {
        var info = ProcessInfoWindows.Create(line, withInstance);
        // A null from Create is dropped. Entries named w3wp.exe, in any letter case, are kept only
        // when includeW3wp is true.
        if (info != null && (includeW3wp || !info.Name.Equals("w3wp.exe", StringComparison.OrdinalIgnoreCase)))
          result.Add(info);
      }

      return result;
    }
  }
}
