using System.Drawing;
using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>Report the walls too thin to print and, with a target thickness, thicken them (thin).</summary>
public sealed class ThinWallJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>Null draws the map beside the output or input; empty draws none.</summary>
    public string? MapPath { get; set; }
    /// <summary>Null takes the project's setting, else 0.4.</summary>
    public double? NozzleMm { get; set; }
    public double? LineWidthMm { get; set; }
    /// <summary>0 only reports.</summary>
    public double ThickenToMm { get; set; }
    /// <summary>Names - empty reports every part.</summary>
    public List<string> Parts { get; set; } = new();
}

/// <summary>One band of thickness and what of a mesh falls in it.</summary>
public sealed class ThinBand
{
    public string Name = "";
    /// <summary>Walls thinner than this, mm.</summary>
    public double Below;
    public Color Color;
    public int Triangles;
    public double AreaMm2;
}

/// <summary>One part as measured and, when asked, thickened.</summary>
public sealed class ThinPart
{
    public string ModelFile = "", MeshId = "", Name = "";
    /// <summary>The part's transform into the scene.</summary>
    public double[] M = null!;
    /// <summary>The placed object it belongs to; parts of one object are measured together.</summary>
    public int Group;
    /// <summary>Measured with its object but neither reported nor moved.</summary>
    public bool Context;
    public Mesh World = null!;
    /// <summary>Per-triangle thickness before and after thickening.</summary>
    public double[] Before = [], After = [];
    public List<ThinBand> Bands = new();
    public List<ThinBand>? BandsAfter;
    public double ThinnestMm;
    public Mesh? Thickened;
    public int Moved;
    public bool Solid = true;
}

public sealed class ThinWallRun
{
    /// <summary>Null when nothing was written.</summary>
    public string? OutputPath;
    public string? MapPath;
    public double Nozzle, LineWidth;
    public List<ThinPart> Parts = new();
}
