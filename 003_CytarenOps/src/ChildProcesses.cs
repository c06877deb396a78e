using System.Diagnostics;

namespace Cytaren.Ops;

/// <summary>The programs this process started (the slicer); those still running when it exits are stopped with it.</summary>
public static class ChildProcesses
{
    static readonly List<Process> running = new();

    static ChildProcesses()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            lock (running)
                foreach (var p in running)
                    try { if (!p.HasExited) p.Kill(true); } catch { }
        };
    }

    public static void Track(Process p)
    {
        lock (running)
        {
            running.RemoveAll(x => { try { return x.HasExited; } catch { return true; } });
            running.Add(p);
        }
    }
}
