using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>One part of a piece: its mesh in the source object's coordinates and the part it was cut from.</summary>
public class OutPart
{
    public SrcPart Src;
    public Mesh M;
    /// <summary>Modifiers and negative parts travel with the piece but are not printed.</summary>
    public bool Printed => Src == null || Src.Printed;
}

/// <summary>One printable piece: the parts of one cell of one object, and where it lands on which plate.</summary>
public class Piece
{
    public string Name = "";
    public SrcObject Src;
    public ObjectPlan Plan;
    public int Cell, Group;
    public double S = 1;
    public double[] Rot;                     // turn before printing, rows are the new axes; null keeps it as designed
    public string OrientNote = "";
    public bool Separated;
    public List<OutPart> Parts = new();
    public List<Mesh> PrintedMeshes => Parts.Where(p => p.Printed).Select(p => p.M).ToList();
    public double VolumeCm3 => Parts.Where(x => x.Printed).Sum(x => Math.Abs(x.M.Volume())) * S * S * S / 1000;

    // its box in the source's coordinates, and the point it is placed about
    public double[] Mn = new double[3], Mx = new double[3], C = new double[3];
    public double SizeX, SizeY, SizeZ;       // in mm
    public int Triangles;

    // on the plate
    public int Plate = -1;
    public double Tx, Ty, Angle;
    public double? Tz;
    public double FootArea;
    public List<Packer.Mask> Masks = new();
    public int EdgeRoomCut, SupportRoomCut;
    public bool TowerTight;

    // printing
    public bool PrintsWithSupports, LargeSupports;
    public string SupportSetting = "off";
    public double BrimMm;
    public PieceAnalysis? Analysis;
    public Dictionary<string, string> Extra = new();
    public int Holes, Plugs;
    public int InheritedOpenEdges;
    public bool IsPins, IsCoupon;

    /// <summary>Box, centre and size from the printed parts, or from all of them when none is printed.</summary>
    public void UpdateBox()
    {
        var use = Parts.Any(p => p.Printed) ? Parts.Where(p => p.Printed) : Parts;
        Mn = new[] { 1e30, 1e30, 1e30 }; Mx = new[] { -1e30, -1e30, -1e30 };
        Triangles = 0;
        foreach (var p in Parts) Triangles += p.M.NT;
        foreach (var p in use)
        {
            if (p.M.NT == 0) continue;
            p.M.BBox(out var a, out var b);
            for (int k = 0; k < 3; k++) { Mn[k] = Math.Min(Mn[k], a[k]); Mx[k] = Math.Max(Mx[k], b[k]); }
        }
        if (Mn[0] > Mx[0]) { Mn = new double[3]; Mx = new double[3]; }
        C = new[] { (Mn[0] + Mx[0]) / 2, (Mn[1] + Mx[1]) / 2, (Mn[2] + Mx[2]) / 2 };
        SizeX = (Mx[0] - Mn[0]) * S; SizeY = (Mx[1] - Mn[1]) * S; SizeZ = (Mx[2] - Mn[2]) * S;
    }
}

/// <summary>Two pieces that meet across a cut, with what joins them there.</summary>
public class MatePair
{
    public int Id, Plane;
    public Piece A, B;
    public List<Features.PinPos> Pins = new();
    public List<KeyPos> Keys = new();
    public KeyShape KeyShape;
    public bool KeysSlideAlongU;
    public string Label;
    public string PinText => Keys.Count(k => k.Made) > 0
        ? Keys.Count(k => k.Made) + " " + KeyShape.ToString().ToLowerInvariant() + " key(s)"
        : Pins.Count == 0 ? "none (glue)"
        : string.Join(", ", Pins.GroupBy(p => p.Spec.Name).Select(g => g.Count() + " × " + g.Key));
}

/// <summary>What comes after the result: the plate pictures and the thin-wall check.</summary>
public class BuildExtras
{
    public bool PlatesDrawn, ThinWallsChecked;
    public string? ThinWallNote;
}

/// <summary>Everything one run made: the pieces, the plates they are packed on, and what joins them.</summary>
public class BuildResult
{
    public List<Piece> Pieces = new();
    public int Plates;
    public List<int[]> Towers = new();
    public List<MatePair> Pairs = new();
    public List<string> Warnings = new();
    public List<string> Unplaced = new();
    public Dictionary<Features.PinSpec, int> PinCounts = new();
    public Dictionary<string, int> Hardware = new();
    public string PreviewDir = "";
    public int PictureOffset;
    public string OutputPath;
    public List<string> OutputPaths = new();
    public bool Partial;
    public double ExpectedVolumeCm3;
    public PaintSurvival.Report PaintCheck = new(), OtherPaintCheck = new();
    public BuildExtras Extras = new();
}
