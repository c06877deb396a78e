namespace Cytaren.Ops;

/// <summary>Repair, merge, scale and report a whole mesh file (rescue).</summary>
public sealed class RescueJob
{
    public string InputPath { get; set; } = "";
    /// <summary>.stl or .obj; empty writes "name (rescued).stl" beside the input.</summary>
    public string OutputPath { get; set; } = "";
    /// <summary>Target height; wins over LongestMm. 0 = no target.</summary>
    public double HeightMm { get; set; }
    public double LongestMm { get; set; }
    public bool MergeBodies { get; set; } = true;
    public bool KeepScraps { get; set; }
    public double NozzleMm { get; set; } = 0.4;
}

public sealed class RescueRun
{
    public string OutputPath = "";
    public List<string> Steps = new();
    public List<string> Warnings = new();
    public int TrianglesBefore, TrianglesAfter;
    public int BodiesBefore, BodiesAfter;
    public int OpenEdgesBefore;
    public double[] SizeBefore = [], SizeAfter = [];
    /// <summary>MeshDoctor.Repair's words, when the mesh needed it.</summary>
    public string? Repair;
    public bool Solid;
    public List<ThinBand> Thin = new();
}
