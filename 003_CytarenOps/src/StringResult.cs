using Cytaren.Formats;

namespace Cytaren.Ops;

// The outcome of a string job: the output written, the mesh the strings were
// stamped in, the model's numbers before and after, the levels, and the
// problems (a warning each; silence is not clearing them).
public sealed class StringResult
{
    public string OutputPath;
    public StringCandidate Strings;
    public double FirstLayer, DesignWidth, DesignHeight, StrandWidth;
    public int OldTriangles, NewTriangles;
    public double OldVolume, NewVolume;
    /// <summary>
    /// Both lists start empty, never null. Every warning added here must reach the user.
    /// </summary>
    public List<StringLevel> Levels = new();
    public List<string> Warnings = new();
    public List<string> Notes = new();
}
