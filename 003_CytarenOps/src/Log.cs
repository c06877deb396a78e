using System.Diagnostics;

namespace Cytaren.Ops;

/// <summary>Writes one progress line at a time to the current destination.</summary>
public static class Log
{
    /// <summary>
    /// Each line is prefixed with the seconds since first use, as "[  12.3s]". SW is read only when
    /// a line is written, so its later declaration is fine.
    /// </summary>
    public static Action<string> Sink = s => Console.WriteLine($"[{SW.Elapsed.TotalSeconds,6:F1}s] {s}");
    static readonly Stopwatch SW = Stopwatch.StartNew();

    /// <summary>
    /// A null sink drops the line.
    /// </summary>
    public static void Write(string s) => Sink?.Invoke(s);

    /// <summary>Send this scope's lines to the given destination, and put the previous one back when disposed.</summary>
    public static IDisposable To(Action<string> sink)
    {
        // Scopes must be disposed in the reverse order they were opened. Disposing an outer scope
        // first restores a sink that the inner scope then overwrites.
        var prev = Sink;
        Sink = sink;
        return new Restore(() => Sink = prev);
    }

    sealed class Restore(Action undo) : IDisposable
    {
        /// <summary>
        /// A second Dispose does nothing.
        /// </summary>
        public void Dispose() { var u = undo; undo = null; u?.Invoke(); }
    }
}
