using System.Globalization;
using Cytaren.Formats;
using Features = Cytaren.Ops.Features;

namespace Cytaren.Ops;

/// <summary>One face the pieces can share, with the connectors that are there and the spots where another one can go.</summary>
public sealed class MateFace
{
    public int Plane;
    public int CellNeg;
    public int CellPos;
    public string NameNeg = "";
    public string NamePos = "";
    public Cytaren.Core.PlaneFrame F;

    public double S = 1;
    public System.Collections.Generic.List<double[][]> OutlineNeg = new(), OutlinePos = new();
    public double AreaMm2;

    internal List<Features.FaceCheck> Checks = new();
    internal List<Func<double, double, string>> More = new();
    public System.Collections.Generic.List<Features.FaceCheck.Size> Sizes = new();
    public Features.FaceCheck.Size SizeNamed(string name) =>
        Checks.Count == 0 ? null : Checks[0].SizeNamed(name);
    public double WallMm;             // plastic between a pin and the edge, or between two pins
    public System.Collections.Generic.List<LockedPin> Auto = new();
    public System.Collections.Generic.List<LockedPin> Locked; // the ones the job file keeps
    public System.Collections.Generic.List<LockedPin> Current => (Locked ?? Auto)
        .Select(p => new LockedPin { U = p.U, V = p.V, Size = p.Size }).ToList();
    public double[] Box          // everything it can be seen at
    {
        get
        {
            var b = new[] { 1e30, 1e30, -1e30, -1e30 };
            foreach (var f in OutlineNeg.Concat(OutlinePos))
                foreach (var e in f) { b[0] = Math.Min(b[0], e[0]); b[1] = Math.Min(b[1], e[1]); b[2] = Math.Max(b[2], e[0]); b[3] = Math.Max(b[3], e[1]); }
            // With no outline points, a unit box is returned so callers always get a range that is
            // not empty.
            return b[0] > b[2] ? new[] { 0.0, 0.0, 1.0, 1.0 } : b;
        }
    }

    /// <summary>null if a connector of this size fits here; otherwise
    /// why not, and how many mm of plastic are left between this pin and the edge of the face
    /// or of this piece.</summary>
    public string Why(double u, double v, string size, IEnumerable<LockedPin> others, out double wallMm)
    {
        wallMm = double.NaN;
        var geo = SizeNamed(size);
        if (geo == null) return "This job has no connector sizes.";
        string why = "A connector has to sit where both pieces have the cut face.";
        for (int i = 0; i < Checks.Count; i++)
        {
            // A face can have several checks, one per pair of pieces. The first check that passes,
            // together with its extra test in More, accepts the spot.
            string w = Checks[i].Why(u, v, geo, out double m);
            if (w == null && More[i] != null) w = More[i](u, v);
            if (w == null) { why = null; wallMm = m; break; }
            // A rejection only replaces the default message when the spot lies on that check's
            // face. If it lies on several, the last one's reason is kept.
            if (Checks[i].OnFace(u, v)) { why = w; wallMm = m; }
        }
        if (why != null) return why;
        if (others != null)
            foreach (var o in others)
            {
                // If another pin's size is not in this job, it is measured as if it had this pin's
                // size.
                var other = SizeNamed(o.Size) ?? geo;
                // U and V are scaled by S into millimetres before comparing against sizes in mm.
                double d = Math.Sqrt((o.U - u) * (o.U - u) + (o.V - v) * (o.V - v)) * S;
                // For example, radii of 2 and 3 mm with a 1.5 mm wall need the middles to be 6.5
                // mm apart.
                double need = geo.RadiusMm + other.RadiusMm + WallMm;
                if (d < need)
                    return string.Format(CultureInfo.InvariantCulture,
                        "Too close to another connector: their middles are {0:0.#} mm apart, and these two need {1:0.#} mm.",
                        d, need);
            }
        return null;
    }
    /// <summary>The first size in the list that fits here, or null and why the last one tried does not fit.</summary>
    public Features.FaceCheck.Size LargestAt(double u, double v, IEnumerable<LockedPin> others, out string why)
    {
        why = "This job has no connector sizes.";
        // The list is made once so that the caller's sequence is not enumerated again for each
        // size.
        var o = others == null ? null : others.ToList();
        // Sizes are tried in list order, so the result is the largest only if the list runs from
        // largest down. If the list is empty, the no-sizes message is returned.
        foreach (var s in Sizes)
        {
            why = Why(u, v, s.Name, o, out _);
            if (why == null) return s;
        }
        return null;
    }
    /// <summary>One problem (null if none) per pin, each checked against all the others,
    /// in the order they are in.</summary>
    public List<string> Problems(IList<LockedPin> pins)
    {
        var why = new List<string>();
        // Because each pin is checked against all the others, two pins that are too close both get
        // a problem.
        for (int i = 0; i < pins.Count; i++)
            why.Add(Why(pins[i].U, pins[i].V, pins[i].Size,
                pins.Where((p, j) => j != i), out _));
        return why;
    }

    public bool OnFace(double u, double v) => Checks.Any(c => c.OnFace(u, v));

    /// <summary>Which two shapes this face joins, for the list and the file name of a report.</summary>
    public string Title => "Cut " + (Plane + 1).ToString(CultureInfo.InvariantCulture) + ": " + ShortNeg + " | " + ShortPos;
    public string ShortNeg => Short(NameNeg);
    public string ShortPos => Short(NamePos);
    static string Short(string name)
    {
        name = name ?? "";
        int i = name.LastIndexOf("_cut_", StringComparison.Ordinal);
        // Everything after the last "_cut_" is kept. For example, "vase_cut_2_a" gives "2 a".
        if (i >= 0) return name.Substring(i + 5).Replace('_', ' ');
        int t = name.LastIndexOf("_tile_", StringComparison.Ordinal);
        if (t >= 0) return "tile " + name.Substring(t + 6).Replace('_', ' ');
        return name;
    }
}

/// <summary>
/// Every face the pieces of one shape could share, found by running the cutting
/// pass on that shape alone and collecting the faces it reports.
/// </summary>
public static class MateFaces
{
    internal sealed class Done : Exception { }
    internal sealed class Sink
    {
        public readonly List<MateFace> Faces = new();
        public void Add(int plane, Piece a, Piece b, Cytaren.Core.PlaneFrame f, double s, List<Features.PinPos> auto,
            LockedMate locked, Features.FaceCheck check, double areaMm2, Func<double, double, string> more)
        {
            if (check == null) return;
            // one entry per pair of shapes on this plane, adding their pieces
            var mf = Faces.FirstOrDefault(x => x.Plane == plane && x.CellNeg == a.Cell && x.CellPos == b.Cell);
            if (mf == null)
            {
                mf = new MateFace { Plane = plane, CellNeg = a.Cell, CellPos = b.Cell,
                    NameNeg = a.Name, NamePos = b.Name, F = f, S = s, Sizes = check.Sizes, WallMm = check.WallMm };
                if (locked != null)
                    mf.Locked = locked.Pins.Select(p => new LockedPin { U = p.U, V = p.V, Size = p.Size }).ToList();
                Faces.Add(mf);
            }
            mf.AreaMm2 += areaMm2;
            // Checks and More are added together so that the same index pairs them in Why.
            mf.Checks.Add(check);
            mf.More.Add(more);
            mf.OutlineNeg.AddRange(check.OutlineNeg);
            mf.OutlinePos.AddRange(check.OutlinePos);
            foreach (var p in auto)
                if (more == null || more(p.U, p.V) == null)
                    mf.Auto.Add(new LockedPin { U = p.U, V = p.V, Size = p.Spec.Name });
        }
    }

    /// <summary>Whether the job has connectors that are not keyed, so they can be placed by hand.</summary>
    public static bool ByHand(JobSettings js) => js.Connector != ConnectorType.None && !js.KeyConnector;

    /// <summary>
    /// The faces one object could be cut along, as the job is set at the moment.
    /// Only that object is included, and its orientation is kept as it is.
    /// </summary>
    public static List<MateFace> For(Workspace ws, JobSettings js, string objectId, Action<string> log = null,
        CancellationToken ct = default, Action<double, string> progress = null)
    {
        // The settings are cloned so the caller's job is not changed.
        js = js.Clone();
        foreach (var o in js.Objects) o.Include = o.ObjectId == objectId;
        js.Orientation = OrientMode.AsDesigned;
        var sink = new Sink();
        if (!js.Objects.Any(o => o.Include && o.Planes.Count > 0) || !ByHand(js)) return sink.Faces;

        // the cutting pass changes the shared scale; put it back afterwards
        double oldScale = Features.S;
        try { CutPipeline.Run(ws, js, Path.Combine(Workspace.CacheFolder, "faces"),
            false, log, progress, ct, sink); }
        catch (Done) { /* that is all there is to find out */ }
        finally { Features.S = oldScale; }

        return sink.Faces.OrderBy(f => f.Plane).ThenBy(f => f.CellNeg).ThenBy(f => f.CellPos).ToList();
    }

    /// <summary>Store the pins for this face in the plan, or (null) take them away.</summary>
    public static void Fix(ObjectPlan plan, MateFace face, IEnumerable<LockedPin> pins)
    {
        var mm = plan.Mates ?? new List<LockedMate>();
        int at = mm.FindIndex(m => m.Plane == face.Plane && m.CellNeg == face.CellNeg && m.CellPos == face.CellPos);
        if (pins == null) { if (at >= 0) mm.RemoveAt(at); }
        else
        {
            var v = new LockedMate
            {
                Plane = face.Plane, CellNeg = face.CellNeg, CellPos = face.CellPos,
                Pins = pins.Select(p => new LockedPin { U = p.U, V = p.V, Size = p.Size }).ToList()
            };
            if (at >= 0) mm[at] = v; else mm.Add(v);
        }
        // An empty list is stored as null.
        plan.Mates = mm.Count == 0 ? null : mm;
    }
}
