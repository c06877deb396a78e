namespace Cytaren.Ops.Arrange;

/// <summary>Axis-aligned rectangle: X0,Y0 the low corner, X1,Y1 the high one</summary>
public struct Box
{
    /// <summary>
    /// The corners are inverted, so the first Union or min/max step takes the other box as it is.
    /// Empty reports IsEmpty.
    /// </summary>
    public static readonly Box Empty = new(double.MaxValue, double.MaxValue,
        double.MinValue, double.MinValue);

    public double X0, Y0, X1, Y1;
    public Box(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

    public double W => X1 - X0;
    public double H => Y1 - Y0;
    /// <summary>
    /// Zero width or height counts as empty, and so does a NaN coordinate.
    /// </summary>
    public bool IsEmpty => !(X1 > X0 && Y1 > Y0);

    public Box Inflate(double d) => new(X0 - d, Y0 - d, X1 + d, Y1 + d);
    public Box Offset(double dx, double dy) => new(X0 + dx, Y0 + dy, X1 + dx, Y1 + dy);
    public Box Union(Box b) => new(Math.Min(X0, b.X0), Math.Min(Y0, b.Y0),
        Math.Max(X1, b.X1), Math.Max(Y1, b.Y1));
    /// <summary>
    /// Boxes that do not meet give an inverted result, so check IsEmpty.
    /// </summary>
    public Box Intersect(Box b) => new(Math.Max(X0, b.X0), Math.Max(Y0, b.Y0),
        Math.Min(X1, b.X1), Math.Min(Y1, b.Y1));

    /// <summary>
    /// Boxes that only touch along an edge do not overlap.
    /// </summary>
    public bool Overlaps(Box b) => X0 < b.X1 && b.X0 < X1 && Y0 < b.Y1 && b.Y0 < Y1;

    /// <summary>Contains with a small tolerance for rounding</summary>
    public bool Contains(Box b, double eps = 1e-6) =>
        b.X0 >= X0 - eps && b.X1 <= X1 + eps && b.Y0 >= Y0 - eps && b.Y1 <= Y1 + eps;

    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "x {0:0.##}-{1:0.##}, y {2:0.##}-{3:0.##}", X0, X1, Y0, Y1);
}

/// <summary>One physical nozzle of a multi-nozzle machine, with the area it reaches</summary>
public sealed class Nozzle
{
    public int Id;
    public string Name = "";
    public Box Reach = new(0, 0, 0, 0);
    /// <summary>
    /// MaxValue sets no height limit of the nozzle's own.
    /// </summary>
    public double MaxHeight = double.MaxValue;
}

/// <summary>A machine keep-out area</summary>
public sealed class KeepOut
{
    public string Name = "";
    public Box Area = new(0, 0, 0, 0);
}

/// <summary>Everything the arranger reads from the printer and project</summary>
public sealed class PrinterSpec
{
    public string Model = "";
    public string Preset = "";
    public Box Bed = new(0, 0, 0, 0);
    public List<double[]> BedOutline = [];
    public double MaxHeight = 250.0;
    public List<Nozzle> Nozzles = [];
    public List<KeepOut> KeepOuts = [];
    public Box? LoadLine;
    public double ClearanceRadius;
    public double ClearanceHeightToRod;
    public double ClearanceHeightToLid;

    // Distance between plate origins in the grid: the bed's extent and a fifth more.
    public double StrideX => Bed.X1 * 1.2;
    /// <summary>
    /// This uses the high edge rather than the width. A bed from 0 to 256 in x gives a 307.2
    /// stride.
    /// </summary>
    public double StrideY => Bed.Y1 * 1.2;

    public bool MultiNozzle => Nozzles.Count > 1;
    /// <summary>The part of the bed that every nozzle reaches</summary>
    public Box Shared
    {
        get
        {
            var s = Bed;
            // With no nozzles this is the whole bed. Reaches that miss each other give an empty
            // box.
            foreach (var n in Nozzles) s = s.Intersect(n.Reach);
            return s;
        }
    }

    public Nozzle? NozzleById(int id) => Nozzles.FirstOrDefault(n => n.Id == id);

    /// <summary>Columns in the grid of plate origins: the square root of the
    /// plate count, rounded up, and at least one</summary>
    public static int Columns(int plates)
    {
        double r = Math.Sqrt(plates);
        double rr = Math.Round(r, MidpointRounding.AwayFromZero);
        // This is the ceiling of the square root: 4 plates give 2 columns, 5 give 3, and 0 gives
        // 1.
        return Math.Max(1, r > rr ? (int)rr + 1 : (int)rr);
    }

    /// <summary>Origin (x,y) of plate i in the grid: columns along x, rows
    /// going down in y</summary>
    public double[] Origin(int i, int plates)
    {
        int cols = Columns(plates);
        // Example: with 5 plates (3 columns), plate 4 sits at column 1, row 1, which is (StrideX,
        // -StrideY).
        return new[] { (i % cols) * StrideX, -((i / cols) * StrideY) };
    }
}

/// <summary>One filament of the project</summary>
public sealed class Filament
{
    public int Id;
    public string Color = "#808080";
    public string Type = "";
    public string Preset = "";
    /// <summary>Allowed on nozzle N: bit N-1 (-1 when every nozzle is allowed)</summary>
    public int Allowed = -1;
    public double PrimeVolume = 45;
    public double Diameter = 1.75;
    public double ChangeLength;

    /// <summary>
    /// Nozzle numbers start at 1. With Allowed at -1 every bit is set, so any nozzle passes.
    /// </summary>
    public bool AllowedOn(int nozzle) => (Allowed & (1 << (nozzle - 1))) != 0;

    public override string ToString() => Id + " " + Type + " " + Color;
}

/// <summary>One convex hull of a part in XY</summary>
public sealed class PartHull
{
    public string Name = "";
    public int[] Filaments = [];
    public double[] X = [], Y = [];

    /// <summary>Bounds of the corners rotated by (cos,sin), without allocating
    /// the rotated hull</summary>
    public Box Rotated(double cos, double sin)
    {
        // A hull with no points gives Box.Empty.
        var b = Box.Empty;
        for (int k = 0; k < X.Length; k++)
        {
            // This is the standard rotation by the angle whose cosine and sine are given.
            double rx = X[k] * cos - Y[k] * sin, ry = X[k] * sin + Y[k] * cos;
            if (rx < b.X0) b.X0 = rx;
            if (rx > b.X1) b.X1 = rx;
            if (ry < b.Y0) b.Y0 = ry;
            if (ry > b.Y1) b.Y1 = ry;
        }
        return b;
    }
}

/// <summary>Vertical band where one filament is used</summary>
public struct ZUse
{
    public int Filament; public double Z0, Z1;
    public ZUse(int f, double z0, double z1) { Filament = f; Z0 = z0; Z1 = z1; }
}

/// <summary>One printable body with its outline, hulls and the heights
/// where each filament occurs on it</summary>
public sealed class Design
{
    public Dictionary<int, List<double[]>> Measured = null!;
    public Dictionary<int, string> MeasuredWarnings = null!;
    public Dictionary<int, Dictionary<int, Box>> MeasuredBoxes = null!;
    public double MeasureSeconds;
    public bool Painted;
    public string Key = "";

    public string Name = "";
    public List<double[]> Outline = [];
    public List<PartHull> Hulls = [];
    public double Area; public double Height;
    public double W, D;
    public double FirstArea, FirstIxx, FirstIyy, FirstW, FirstD;
    public int Triangles;
    public int[] Filaments = [];
    public Dictionary<int, List<double[]>> ByFilament = new();
    public Dictionary<int, List<double[]>> TopPaint = new();
    /// <summary>Heights where each filament is used</summary>
    public List<ZUse> Uses = [];

    /// <summary>Bounds of all hulls rotated by ang</summary>
    public Box Rotated(double ang)
    {
        double c = Math.Cos(ang), s = Math.Sin(ang);
        var b = Box.Empty;
        // With no hulls the result is Box.Empty.
        foreach (var h in Hulls) b = b.Union(h.Rotated(c, s));
        return b;
    }
}

/// <summary>One part instance on one plate: a part printed three times is
/// one Design and three items</summary>
public sealed class Item
{
    public int Index;     // order within its plate
    public int Instance;

    public int Plate;
    public int OrigPlate;
    public Design Design = null!;

    public double Brim;

    public double SupportMargin;

    public bool HasSupports;

    /// <summary>3x3 matrix followed by the translation in indices 9-11</summary>
    public double[] Transform = null!;

    public string ObjectId = "";
    public string Name = "";
    public bool Placed = true;

    public int[] Filaments => Design.Filaments;

    public bool LockPosition;
    public bool LockRotation;

    public double X0, Y0;
    public double Angle0;
    public double X, Y, Angle;
    public bool IsCopy;
    public Item? CopyOf;

    public override string ToString() => $"{Name} #{Instance} (plate {Plate})";
}

/// <summary>A project plate</summary>
public sealed class PlateInfo
{
    public bool Locked;
    public bool IsNew;

    public int Id;
    public int SourceId;
    public string Name = "";

    public string MapMode = "";
    public int[] Maps = [];
    /// <summary>
    /// Only these two map modes count as manual.
    /// </summary>
    public bool ManualMap => MapMode == "Manual" || MapMode == "Nozzle Manual";

    public bool TowerMoved;

    /// <summary>Where the wipe tower stands on this plate, NaN where unknown</summary>
    public double TowerX = double.NaN, TowerY = double.NaN;
    public Box? TowerReal;

    public string PrintSequence = "";

    public override string ToString() => "Plate " + Id + (Name.Length > 0 ? " (" + Name + ")" : "");
}

/// <summary>Wipe tower settings of the project</summary>
public sealed class TowerSpec
{
    public bool Enabled = true;
    public double Width = 60.0;
    public double BrimWidth = -1.0;
    public double LayerHeight = 0.2;
    public double InfillGap = 1.5;
    public double RibWidth = 8.0;
    public double ExtraRibLength;
    public bool RibWall;
    public bool SavingMode;
    public bool SmoothTimelapse;
    public bool WrappingDetection;
}
