using System.Text.Json.Serialization;
using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>
/// How a local seam's cut face is laid out: following the line, keeping a step, or flat.
/// </summary>
public enum SeamFace { Follow, Step, Flat }

/// <summary>
/// One cut (X/Y/Z): the coordinate where it sits along its axis, and the two angles that
/// set its tilt. CondMask/CondValue limit the cut to the cells it applies to.
/// </summary>
public class PlaneSpec
{
    public int Axis { get; set; }          // 0=X 1=Y 2=Z
    public double Pos { get; set; }
    public double TiltA { get; set; }
    public double TiltB { get; set; }
    public int CondMask { get; set; }
    public int CondValue { get; set; }

    public int Reorient { get; set; }

    // local seam nodes; a plane with either of these set is a local plane
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double[]>? Rings { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double[]>? Seam { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public SeamFace? SeamFace { get; set; }

    /// applies within a part
    public bool Applies(int cell) => (cell & CondMask) == CondValue;
    public PlaneSpec Clone() => new()
    {
        Axis = Axis, Pos = Pos, TiltA = TiltA, TiltB = TiltB,
        CondMask = CondMask, CondValue = CondValue, Reorient = Reorient,
        Rings = Rings?.Select(r => (double[])r.Clone()).ToList(),
        RingsAlongLine = RingsAlongLine,
        Seam = Seam?.Select(r => (double[])r.Clone()).ToList(), SeamFace = SeamFace,
    };
    /// a local plane: its section comes from its ring or seam nodes
    [JsonIgnore] public bool Local => Rings != null || Seam != null;

    /// An independent copy to cut with. A Flat seam is resampled to at most about 48
    /// steps along its column, kept as Rings that run along the seam line, and its Seam
    /// is cleared.
    public PlaneSpec ForCutting()
    {
        var p = Clone();
        // The enum is named in full because inside this class SeamFace means the property.
        if (p.Seam != null && p.SeamFace == Cytaren.Ops.SeamFace.Flat)
        {
            // 200 nodes give a step of 4 and keep 50; under 96 nodes the step is 1 and all are
            // kept.
            int cols = Math.Max(1, p.Seam.Count / 48);
            p.Rings = new();
            for (int x = 0; x < p.Seam.Count; x += cols) p.Rings.Add(p.Seam[x]);
            p.RingsAlongLine = true;    // the column runs ALONG the seam line, not across it
            // Rings is set, so Local still holds for the copy after Seam goes.
            p.Seam = null;
        }
        return p;
    }
    /// This copy's Rings are spaced along the seam line rather than across it.
    [JsonIgnore] public bool RingsAlongLine { get; set; }

    [JsonIgnore] public string AxisName => "XYZ".Substring(Axis, 1);
    [JsonIgnore] public bool Tilted => TiltA != 0 || TiltB != 0;
    [JsonIgnore] public string TiltAName => Axis == 2 ? "X" : (Axis == 1 ? "X" : "Y");
    [JsonIgnore] public string TiltBName => Axis == 2 ? "Y" : "Z";
    public PlaneFrame Frame(ObjectInfo info) => Frame(info == null
        ? new[] { 0.0, 0.0, 0.0 }
        : new[] { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2, (info.Mn[2] + info.Mx[2]) / 2 });
    public PlaneFrame Frame(double[] center) => PlaneFrame.Make(Axis, Pos, TiltA, TiltB, center);

    /// A plane through point with the given normal. point must lie in the plane.
    public static PlaneSpec Through(double[] normal, double[] point, double[] center)
    {
        // Pick the normal's largest component; s makes it positive so a flipped normal yields the
        // same angles.
        int ax = 0; for (int i = 1; i < 3; i++) if (Math.Abs(normal[i]) > Math.Abs(normal[ax])) ax = i;
        double s = normal[ax] < 0 ? -1 : 1;
        G3.Axes(ax, out int a, out int b);
        // The clamp keeps rounding noise from making Asin return NaN.
        double tb = Math.Asin(Math.Max(-1, Math.Min(1, s * normal[b])));   // about the other world axis
        double ta = Math.Atan2(s * normal[a], s * normal[ax]);              // about the first one after it
        // Rounded before the frame is built, so Pos is solved against the stored tilts and point
        // stays on the saved plane.
        var sp = new PlaneSpec { Axis = ax, TiltA = Math.Round(ta * 180 / Math.PI, 2), TiltB = Math.Round(tb * 180 / Math.PI, 2) };
        var fr = sp.Frame(center);
        sp.Pos = center[ax] + (fr.H(point) - fr.H(center)) / fr.N[ax];
        return sp;
    }
}
