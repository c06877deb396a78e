
namespace Cytaren.Ops;

// One object's mesh and the parts that make it up, for the dialogs and the
// job runner to read without touching ops' internals. Suspension follows the
// part, not the object — a frame might need one part kept on the bed (the
// shaft of a bell pull) and the rest suspended.

public sealed class GeneratePart
{
    public string Key;
    public string Name;
    public bool Suspended;
    public bool IsStrings;
    public int Triangles;
    public double ZLo, ZHi;
}

public sealed class GenerateInventory
{
    public string ObjectName;
    public List<GeneratePart> Parts = new();
    public int Copies;
    public double ZLo, ZHi;
    public bool HasStrings => Parts.Any(p => p.IsStrings);
    /// <summary>
    /// This needs at least one suspended part and one bed part. String parts count as neither, so
    /// strings alone never make a frame.
    /// </summary>
    public bool HasFrame => Parts.Any(p => p.Suspended && !p.IsStrings) &&
                            Parts.Any(p => !p.Suspended && !p.IsStrings);
    public List<string> Warnings = new();
}

public sealed class GeneratedLevel
{
    public double BandLo, BandHi;
    public double[] Planes;
    public int Strands, Rejected;
    public double Shortest, Longest;
}

public sealed class GenerateResult
{
    public string OutputPath;
    public List<GeneratedLevel> Levels = new();
    /// <summary>
    /// This is summed from the levels on every read, e.g. levels of 3 and 4 strands give 7, and is
    /// never stored separately.
    /// </summary>
    public int Strands => Levels.Sum(l => l.Strands);
    public int OldLevels;
    public int SlotsCut, SlotsFilled;
    public int StringTriangles;
    public double StrandWidth, FirstLayer;
    public bool NewPart;
    public int MeshesChanged;
    public List<string> SuspendedParts = new();
    public List<string> Warnings = new();
    public List<string> Notes = new();
    public FrameInfo Frame;
    public List<string> FrameParts = new();
}
