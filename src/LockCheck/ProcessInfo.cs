/*
 * Holds one process that locks a resource: its id, start time, name, icon, the locked path and its
 * Process object. Equality and hashing use only Id and StartTime. A HashSet therefore keeps one
 * entry per running process, and a later process that reuses the same PID counts as a different
 * one.
 */
using System.Diagnostics;
using System.Drawing;

namespace OBRIVIA.Updater.LockCheck
{
  public abstract class ProcessInfo
  {
    protected ProcessInfo(int pid, DateTime startTime, string name, string path, Bitmap icon, Process instance)
    {
      Id = pid;
      StartTime = startTime;
      Name = name;
      LockedResourcePath = path;
      Icon = icon;
      Instance = instance;
    }

    public int Id { get; }
    public DateTime StartTime { get; }
    public Process Instance { get; set; }
    public string Name { get; set; }
    public Bitmap Icon { get; set; }
    public string LockedResourcePath { get; set; }

    public override int GetHashCode()
    {
      return HashCode.Combine(Id, StartTime);
    }

    public override bool Equals(object? obj)
    {
      return obj is ProcessInfo info && info.Id == Id && info.StartTime == StartTime;
    }
  }
}
