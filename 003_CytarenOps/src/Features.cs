/*
 * Places connector pins between two meshes joined at a cut plane, cuts matching holes into their
 * cap triangles, paints the caps, and splits parts into voxel solids. FindPins and CheckFor both
 * project the cap triangles tagged "CAP:k" onto the plane with CapIndex. They also collect nearby
 * non-cap triangles with Obstacles and flag pinched cap components. Each then tests candidate
 * spots against these. ApplyHoles takes the chosen spots as HoleReq objects and rebuilds each
 * affected cap component through RebuildCap, which keeps a change only if the open-edge count does
 * not grow. The static tunables and Specs are shared by every method, and millimetre values are
 * divided by S to get model units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>
/// Connectors between two joined parts: cylindrical holes on the cut faces, and the
/// matching negatives so the parts dry-fit.
/// </summary>
public static class Features
{
    /// <summary>
    /// Millimetres per model unit. Every mm setting is divided by S before it is compared with mesh
    /// coordinates, and model distances are multiplied by S to report mm. For example, with S = 5,
    /// FindPins' 2.5 mm sample step becomes 0.5 units.
    /// </summary>
    public static double S = 5.0;

    /// <summary>Extra hole depth past half the pin length, in mm.</summary>
    public static double HoleExtra = 1.5;

    /// <summary>Slight funnel at the hole mouth (mm), so the inserted pin finds the hole.</summary>
    public static double MouthCh = 0.6;

    /// <summary>Minimum wall between hole wall and surface.</summary>
    public static double WallMin = 2.0;
    /// <summary>
    /// Width in mm of the strip along each cap seam where PaintCaps copies the state of the surface
    /// across the seam. It becomes bandW = PaintBand / S, and a value of zero turns band painting
    /// off.
    /// </summary>
    public static double PaintBand = 4.0;
    /// <summary>
    /// Passed by PaintCaps to PaintGeo.Encode, after the triangle's longest edge in mm.
    /// </summary>
    public static double CapMinEdge = 0.6;
    /// <summary>
    /// Clearance per side in mm, used by HoleDV. For D = 5 the hole is 5 + 2·0.2 = 5.4 mm.
    /// </summary>
    public static double ClearV = 0.2;
    /// <summary>
    /// Clearance per side in mm, used by HoleDT. For D = 5 the hole is 5 + 2·0.25 = 5.5 mm.
    /// </summary>
    public static double ClearH = 0.25;
    /// <summary>
    /// Only changes Rc, the reach used when testing clearance. A teardrop's tip sits at r·√2 from
    /// the axis (see Shape), so the reach widens by that factor. HoleReq.Teardrop decides
    /// separately which shape is actually cut.
    /// </summary>
    public static bool UseTeardrop = true;
    /// <summary>
    /// When this is 1 or less, SelectPins returns after its first pin. FindPins stops trying
    /// smaller specs once a group has max(1, min(2, TargetPins)) pins.
    /// </summary>
    public static int TargetPins = 2;
    /// <summary>
    /// SelectPins considers a third pin only when this is 3 or more.
    /// </summary>
    public static int MaxPins = 3;
    /// <summary>
    /// Area threshold in mm² for a third pin. SelectPins counts each valid sample as 6.25 mm², so
    /// 12000 needs more than 1920 valid samples.
    /// </summary>
    public static double ThirdPinArea = 12000;

    /// <summary>The two coordinate indices other than the given axis.</summary>
    public static void Axes(int ax, out int i1, out int i2)
    {
        // Returns the other two indices in ascending order. Any value other than 0 or 1 is treated
        // as axis 2.
        if (ax == 0) { i1 = 1; i2 = 2; return; }
        if (ax == 1) { i1 = 0; i2 = 2; return; }
        i1 = 0;
        i2 = 1;
    }

    /// <summary>
    /// One connector size in mm. D is the diameter and L the full length across both parts, so each
    /// part gets a hole about L/2 deep.
    /// </summary>
    public class PinSpec
    {
        public double D;
        public double L;
        public double Extra = -1; // hole depth = L/2 + Extra; <0 = inherit the global default
        public bool Printed = true;
        public string Label;        // overrides the generated size name

        /// <summary>The size name as it appears in file names and object names.</summary>
        public string Name => Label ?? Kind switch
        {
            "Magnet" => "Magnet_D" + Num(D) + "x" + Num(L / 2),
            "Dowel" => "Dowel_D" + Num(D) + "x" + Num(L),
            "Snap" => "Snap_D" + Num(D) + "x" + Num(L),
            "Plug" => "Plug_D" + Num(D) + "x" + Num(L / 2),
            _ => "D" + Num(D) + "x" + Num(L),
        };
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in Name. For example, Kind "Pin" with
        /// D=8 and L=20 gives "D8x20", and a Magnet with D=6 and L=4 gives "Magnet_D6x2".
        /// </summary>
        private static string Num(double v) => v.ToString(CultureInfo.InvariantCulture);
        /// <summary>Hole diameter with the vertical clearance.</summary>
        public double HoleDV => D + 2 * ClearV;
        /// <summary>Hole diameter with the horizontal clearance.</summary>
        public double HoleDT => D + 2 * ClearH;
        /// <summary>Hole depth on the part: half the pin length plus a small margin.</summary>
        public double Depth => L / 2 + (Extra >= 0 ? Extra : HoleExtra);
        /// <summary>Minimum edge/wall clearance needed to cut a hole around a printed pin.</summary>
        public double Rc => (UseTeardrop ? HoleDT / 2 * Math.Sqrt(2) : HoleDT / 2) + WallMin;
        /// <summary>Suggested spacing between pins of this size, in mm.</summary>
        public double Sep => Math.Max(15.0, 3 * D);
        /// <summary>
        /// Chooses the naming scheme in Name, the hole profile in RebuildCap ("Snap" gets barb
        /// rings), and the mesh PinGrid builds.
        /// </summary>
        public string Kind = "Pin";
        /// <summary>Barb overhang of a snap pin, in mm.</summary>
        public double BarbMm = 0.45;
        public PinSpec(){}
    }
    /// <summary>
    /// Default sizes, largest first. FindPins tries them in this order and keeps the first that
    /// reaches its pin target, so the order sets the preference. Worked for D=8, L=20 with
    /// teardrop: HoleDT = 8.5, Depth = 10 + 1.5 = 11.5, Rc = 4.25·√2 + 2 ≈ 8.01, Sep = max(15, 24)
    /// = 24 mm.
    /// </summary>
    public static PinSpec[] Specs = [
     new() { D=8, L=20 },
     new() { D=6, L=14 },
     new() { D=5, L=10 },
     new() { D=4, L=8 },
    ];

    /// <summary>
    /// A mask image placed on one cap plane. StateAt maps a plane point to State where the mask is
    /// set, and to 0 everywhere else.
    /// </summary>
    public class LabelSpec
    {
        public int Plane;
        public int State;
        public double U, V;
        public double[] R2, U2;
        public bool[,] Mask;
        public double MmPerPx;
        /// <summary>
        /// Offsets the point from the centre (U,V), converts it to mm with S, and projects it on
        /// the R2 and U2 axes. Those become a row and a column with the mask centred on the point;
        /// rows grow along R2 and columns shrink along U2. Example: a 100×100 mask at 0.5 mm/px,
        /// point 5 mm along R2 from the centre: cr = 5, rr = floor(10 + 50) = 60, rc = 50.
        /// </summary>
        public int StateAt(double px, double py)
        {
            double dx = (px - U) * S, dy = (py - V) * S;
            double cr = dx * R2[0] + dy * R2[1], cu = dx * U2[0] + dy * U2[1];
            int nr = Mask.GetLength(0), nc = Mask.GetLength(1);
            int rr = (int)Math.Floor(cr / MmPerPx + nr / 2.0);
            int rc = (int)Math.Floor(nc / 2.0 - cu / MmPerPx);
            if (rr < 0 || rc < 0 || rr >= nr || rc >= nc || !Mask[rr, rc]) return 0;
            return State;
        }
    }

    /// <summary>
    /// A cap triangle's corners in plane coordinates. Part (index into the parts list) and Tri
    /// (triangle index in that mesh) form the Part&lt;&lt;32 | Tri keys used with PinchedCapTris.
    /// </summary>
    public class CapTri
    {
        public int Part;
        public int Tri;
        public double ax, ay, bx, by, cx, cy;
    }

    // --- connector positions on the cut faces ---------------------------

    /// <summary>The valid region of one cut face over its bounding box.</summary>
    public sealed class FaceCheck
    {
        /// <summary>
        /// Per-side data filled by CheckFor: the cap index, the printed-only cap index (null when
        /// every part is printed), obstacle triangles, pinched-triangle keys, and the mean cap
        /// height.
        /// </summary>
        internal Grid2<CapTri> ciA, ciB, mineA, mineB;
        internal Grid2<Obs> oA, oB;
        internal HashSet<long> badA, badB;
        internal PlaneFrame F;
        internal double dA, dB;
        /// <summary>
        /// Intersection of the two sides' cap bounding boxes as [u0, v0, u1, v1] in plane units.
        /// CheckFor does not test it for emptiness, so min may exceed max.
        /// </summary>
        public double[] Box = new double[4];
        public double S;
        public double WallMm;
        /// <summary>
        /// OutlineNeg comes from side A and OutlinePos from side B, each using the printed parts
        /// when a non-empty list was given.
        /// </summary>
        public List<double[][]> OutlineNeg = new(), OutlinePos = new();
        public List<Size> Sizes = new();
        /// <summary>
        /// Tries an exact name first, then the name with commas turned into dots (so "D2,5x…"
        /// matches the invariant "D2.5x…"), then the first size. It returns null only when Sizes is
        /// empty.
        /// </summary>
        public Size SizeNamed(string name) =>
            Sizes.FirstOrDefault(z => z.Name == name) ?? Sizes.FirstOrDefault(z => z.Name == (name ?? "").Replace(',', '.')) ?? Sizes.FirstOrDefault();
        /// <summary>
        /// True when at least one cap triangle of each side covers the spot. Unlike Why, it accepts
        /// spots where a cap lies over itself.
        /// </summary>
        public bool OnFace(double u, double v) =>
            Containing(ciA, u, v, out _) > 0 && Containing(ciB, u, v, out _) > 0;
        /// <summary>
        /// Snapshot of one PinSpec's mm values taken when CheckFor runs. RadiusMm is Rc minus
        /// WallMin, the hole's reach without the wall.
        /// </summary>
        public sealed class Size
        {
            public double D, L, HoleMm, DepthMm, RadiusMm, ReachMm;
            /// <summary>
            /// Label example: a Magnet with D=6 and L=4 reads "Magnet 6 x 2 mm". The "Insert" case
            /// strips the "Insert_" prefix from Name.
            /// </summary>
            public string Name = "", Kind = "Pin";
            public string Label => Kind switch
            {
                "Magnet" => "Magnet " + D.ToString("0.##", CultureInfo.InvariantCulture) + " x " + (L / 2).ToString("0.##", CultureInfo.InvariantCulture) + " mm",
                "Dowel" => "Dowel " + D.ToString("0.##", CultureInfo.InvariantCulture) + " x " + L.ToString("0.##", CultureInfo.InvariantCulture) + " mm",
                "Insert" => "Insert " + Name.Replace("Insert_", ""),
                "Plug" => "Plug " + D.ToString("0.##", CultureInfo.InvariantCulture) + " mm, " + (L / 2).ToString("0.##", CultureInfo.InvariantCulture) + " mm long",
                "Snap" => "Snap pin " + D.ToString("0.##", CultureInfo.InvariantCulture) + " x " + L.ToString("0.##", CultureInfo.InvariantCulture) + " mm",
                _ => "Pin " + D.ToString("0.##", CultureInfo.InvariantCulture) + " x " + L.ToString("0.##", CultureInfo.InvariantCulture) + " mm",
            };
        }
        /// <summary>Tells a person, in plain words, why a spot on the cut face would not
        /// hold this connector; null when it would hold one as planned.</summary>
        public string Why(double u, double v, Size z, out double wallMm)
        {
            // wallMm stays NaN on every early return, so a caller can tell a coverage failure from
            // a measured wall.
            wallMm = double.NaN;
            if (z == null) return "There is no connector size to place.";
            // Over rather than Containing, so a spot exactly on an edge shared by two triangles
            // counts once instead of twice.
            int n1 = Over(ciA, u, v, out var a1), n2 = Over(ciB, u, v, out var a2);
            if (n1 == 0 || n2 == 0) return "A connector has to sit where both pieces have the cut face.";
            if (n1 != 1 || n2 != 1) return "The cut face lies over itself here, so a hole can't be cut.";
            if (!OnMaterial(mineA, u, v) || !OnMaterial(mineB, u, v))
                return "Only a modifier or negative part is cut here, and that is no material to hold a connector.";
            // The key packs the part index in the high 32 bits and the triangle index in the low
            // bits, matching PinchedCapTris.
            if (badA.Contains((long)a1.Part << 32 | (uint)a1.Tri) || badB.Contains((long)a2.Part << 32 | (uint)a2.Tri))
                return "The outline of the cut face is pinched here, so a hole can't be cut.";
            // Converts the size's depth and reach from mm to model units.
            double depth = z.DepthMm / S, rc = z.ReachMm / S;
            double dist = Math.Min(Nearest(oA, u, v, dA, -1, depth, rc), Nearest(oB, u, v, dB, 1, depth, rc));
            // The result is infinite when no obstacle lies within 2·rc, which is Nearest's cap.
            // Otherwise it is the distance in mm minus the hole radius. Example with S=5, ReachMm
            // 8.01 and RadiusMm 6.01: a distance of 1.5 units (7.5 mm) leaves 1.49 mm of wall.
            wallMm = dist >= rc * 2 ? double.PositiveInfinity : dist * S - z.RadiusMm;
            // rc is (RadiusMm + WallMin) / S, so this test is the same as a wall thinner than
            // WallMin at CheckFor time. A wall of 0 or less means the hole breaks through.
            if (dist < rc)
                return string.Format(CultureInfo.InvariantCulture, wallMm <= 0
                    ? "The hole would break through the surface here."
                    : "Too close to the surface: {0:0.#} mm of wall would be left around the hole, and the job asks for {1:0.#} mm.",
                    wallMm, WallMm);
            return null;
        }

        /// <summary>Distance from the connector's axis to the nearest obstacle, capped at twice rc.</summary>
        private double Nearest(Grid2<Obs> g, double u, double v, double d, int dir, double depth, double rc)
        {
            // The connector axis runs from the cap height d for depth units along dir. Only
            // obstacles whose boxes meet the square of half-width rc around the spot are measured.
            // There is no early exit, because Why reports the actual wall.
            var pin0 = F.Pt(u, v, d);
            var pin1 = F.Pt(u, v, d + dir * depth);
            double best = rc * 2;
            foreach (var t in g.Query(u - rc, v - rc, u + rc, v + rc))
            {
                double dist = G3.SegTriDist(pin0, pin1, t.a, t.b, t.c);
                if (dist < best) best = dist;
            }

            return best;
        }
    }

    /// <summary>Clearance analysis of one cut face, or null when either side has no cap.</summary>
    public static FaceCheck CheckFor(List<Mesh> A, List<Mesh> B, int k, PlaneFrame F,
        List<Mesh> printedA = null, List<Mesh> printedB = null)
    {
        // This tag must equal the paint string of the cap triangles on plane k.
        string tag = "CAP:" + k;
        var res = new FaceCheck { F = F, S = S, WallMm = WallMin };
        res.ciA = CapIndex(A, tag, F, out res.dA, out var ba);
        res.ciB = CapIndex(B, tag, F, out res.dB, out var bb);
        // A side without any cap triangles gives null, before any further index is built.
        if (res.ciA.Items.Count == 0 || res.ciB.Items.Count == 0) return null;
        res.mineA = OnlyPrinted(A, printedA, tag, F);
        res.mineB = OnlyPrinted(B, printedB, tag, F);
        res.Box = new[] { Math.Max(ba[0], bb[0]), Math.Max(ba[1], bb[1]), Math.Min(ba[2], bb[2]), Math.Min(ba[3], bb[3]) };
        // Obstacles are gathered deep and wide enough for the largest Depth + Rc of any spec, so
        // one index serves every size. It is zero when Specs is empty.
        double clr = Specs.Length > 0 ? Specs.Max(s => s.Depth + s.Rc) / S : 0;
        // Side A's holes go toward lower F.H (dir −1) and side B's toward higher (dir +1). Nearest
        // in Why uses the same pairing.
        res.oA = Obstacles(A, tag, F, res.dA, -1, clr);
        res.oB = Obstacles(B, tag, F, res.dB, 1, clr);
        res.badA = PinchedCapTris(A, tag);
        res.badB = PinchedCapTris(B, tag);
        // Sizes mirror Specs in the same order.
        foreach (var sp in Specs)
            res.Sizes.Add(new FaceCheck.Size { Name = sp.Name, Kind = sp.Kind, D = sp.D, L = sp.L, HoleMm = sp.HoleDT,
                DepthMm = sp.Depth, ReachMm = sp.Rc, RadiusMm = sp.Rc - WallMin });
        res.OutlineNeg = CapOutline(printedA is { Count: > 0 } ? printedA : A, tag, F);
        res.OutlinePos = CapOutline(printedB is { Count: > 0 } ? printedB : B, tag, F);
        return res;
    }

    /// <summary>Boundary loops of one cut face in plane coordinates, with coincident corners merged.</summary>
    private static List<double[][]> CapOutline(List<Mesh> parts, string tag, PlaneFrame F)
    {
        // Builds the loops separately for each part. Corners are merged by their projected
        // position, rounded to 1e-6 units, so vertices with different indices or heights at the
        // same plane point share one id.
        var res = new List<double[][]>();
        foreach (var m in parts)
        {
            var idOf = new Dictionary<(long, long), int>();
            var at = new List<double[]>();
            int Id(int vi)
            {
                double u = F.Pu(m.V[3 * vi], m.V[3 * vi + 1], m.V[3 * vi + 2]);
                double v = F.Pv(m.V[3 * vi], m.V[3 * vi + 1], m.V[3 * vi + 2]);
                // Example: u = 1.2345674 gives a key component of 1234567.
                var key = ((long)Math.Round(u * 1e6), (long)Math.Round(v * 1e6));
                if (!idOf.TryGetValue(key, out int id))
                {
                    id = at.Count;
                    idOf[key] = id;
                    at.Add(new[] { u, v });
                }

                return id;
            }

            var edges = new HashSet<long>(LongMix.I);
            for (int t = 0; t < m.NT; t++)
            {
                if (m.P[t] != tag) continue;
                int i = Id(m.T[3 * t]), j = Id(m.T[3 * t + 1]), k = Id(m.T[3 * t + 2]);
                // Skips triangles that collapse once corners are merged, since they have no area
                // in the plane.
                if (i == j || j == k || i == k) continue;
                // Each directed edge packs its start id in the high bits and its end id in the low
                // bits.
                edges.Add((long)i << 32 | (uint)j);
                edges.Add((long)j << 32 | (uint)k);
                edges.Add((long)k << 32 | (uint)i);
            }

            var next = new Dictionary<int, List<int>>();
            foreach (long e in edges)
            {
                int a = (int)(e >> 32), b = (int)(e & 0xFFFFFFFF);
                // An edge whose reverse also exists is shared by two cap triangles and is
                // interior. Only the remaining directed edges form the outline. A vertex may have
                // several outgoing boundary edges, hence the list.
                if (edges.Contains((long)b << 32 | (uint)a)) continue;
                if (!next.TryGetValue(a, out var outs)) next[a] = outs = [];
                outs.Add(b);
            }

            while (next.Count > 0)
            {
                // Each step takes and removes the last outgoing edge of the current corner, so
                // every pass of the outer loop uses up edges and ends. A walk stops on returning
                // to start or reaching a corner with no outgoing edge left. The 2,000,000 limit
                // caps a single walk.
                int start = next.Keys.First(), cur = start;
                var loop = new List<double[]>();
                for (int s = 0; s < 2000000; s++)
                {
                    if (!next.TryGetValue(cur, out var outs)) break;
                    int nx = outs[^1];
                    outs.RemoveAt(outs.Count - 1);
                    if (outs.Count == 0) next.Remove(cur);
                    loop.Add(at[cur]);
                    cur = nx;
                    if (cur == start) break;
                }

                // Walks with fewer than three corners enclose no area and are dropped.
                if (loop.Count >= 3) res.Add(loop.ToArray());
            }
        }

        return res;
    }

    /// <summary>Cap index of the printed parts only, or null when every part is printed.</summary>
    private static Grid2<CapTri> OnlyPrinted(List<Mesh> all, List<Mesh> printed, string tag, PlaneFrame F)
    {
        // Only the counts are compared. When there is no printed list, or it has as many meshes as
        // all, the result is null, and OnMaterial then accepts every spot.
        if (printed == null || printed.Count == all.Count) return null;
        return CapIndex(printed, tag, F, out _, out _);
    }

    /// <summary>
    /// A null index means every part is material, so every spot passes.
    /// </summary>
    private static bool OnMaterial(Grid2<CapTri> mine, double u, double v) =>
        mine == null || Containing(mine, u, v, out _) >= 1;

    /// <summary>Tagged cap triangles of all parts, projected onto the plane, with their bounding box and mean height.</summary>
    private static Grid2<CapTri> CapIndex(List<Mesh> parts, string tag, PlaneFrame F, out double dAvg, out double[] bb)
    {
        // Projects every triangle tagged with tag and indexes it by its plane bounding box. bb
        // starts inverted (1e30 / −1e30), so with no tagged triangles it stays inverted and dAvg
        // is 0.
        var idx = new Grid2<CapTri>(3);
        double dSum = 0; int dN = 0;
        bb = new[] { 1e30, 1e30, -1e30, -1e30 };
        for (int p = 0; p < parts.Count; p++)
        {
            var m = parts[p]; var V = m.V;
            for (int t = 0; t < m.NT; t++)
            {
                if (m.P[t] != tag) continue;
                int i1 = 3 * m.T[3 * t], i2 = 3 * m.T[3 * t + 1], i3 = 3 * m.T[3 * t + 2];
                var c = new CapTri
                {
                    Part = p,
                    Tri = t,
                    ax = F.Pu(V[i1], V[i1 + 1], V[i1 + 2]),
                    ay = F.Pv(V[i1], V[i1 + 1], V[i1 + 2]),
                    bx = F.Pu(V[i2], V[i2 + 1], V[i2 + 2]),
                    by = F.Pv(V[i2], V[i2 + 1], V[i2 + 2]),
                    cx = F.Pu(V[i3], V[i3 + 1], V[i3 + 2]),
                    cy = F.Pv(V[i3], V[i3 + 1], V[i3 + 2]),
                };
                double x0 = Math.Min(c.ax, Math.Min(c.bx, c.cx)), x1 = Math.Max(c.ax, Math.Max(c.bx, c.cx));
                double y0 = Math.Min(c.ay, Math.Min(c.by, c.cy)), y1 = Math.Max(c.ay, Math.Max(c.by, c.cy));
                idx.Add(c, x0, y0, x1, y1);
                bb[0] = Math.Min(bb[0], x0);
                bb[1] = Math.Min(bb[1], y0);
                bb[2] = Math.Max(bb[2], x1);
                bb[3] = Math.Max(bb[3], y1);
                // One vertex per triangle is sampled for the mean height returned in dAvg.
                dSum += F.H(V[i1], V[i1 + 1], V[i1 + 2]);
                dN++;
            }
        }

        dAvg = dN > 0 ? dSum / dN : 0;
        return idx;
    }

    /// <summary>
    /// Point-in-triangle test by the signs of three edge cross products. A triangle is skipped only
    /// when the signs are mixed, so either winding is accepted. A spot on a shared edge or vertex
    /// counts once for each triangle that touches it. hit is the last triangle found.
    /// </summary>
    private static int Containing(Grid2<CapTri> g, double u, double v, out CapTri hit)
    {
        hit = null;
        int n = 0;
        foreach (var t in g.Query(u, v, u, v))
        {
            double s1 = (u - t.bx) * (t.ay - t.by) - (t.ax - t.bx) * (v - t.by);
            double s2 = (u - t.cx) * (t.by - t.cy) - (t.bx - t.cx) * (v - t.cy);
            double s3 = (u - t.ax) * (t.cy - t.ay) - (t.cx - t.ax) * (v - t.ay);
            bool neg = s1 < 0 || s2 < 0 || s3 < 0, pos = s1 > 0 || s2 > 0 || s3 > 0;
            if (neg && pos) continue;
            n++;
            hit = t;
        }

        return n;
    }

    /// <summary>Containing count; where more than one triangle covers the spot, a lower count
    /// found a fraction of a micron aside wins.</summary>
    private static int Over(Grid2<CapTri> g, double u, double v, out CapTri hit)
    {
        // Only when several triangles cover the spot does it try four offsets of about a micron in
        // model units. The smallest non-zero count wins. Example: a spot on the edge between two
        // triangles gives 2, and an offset that lands inside one of them gives 1.
        int n = Containing(g, u, v, out hit);
        if (n <= 1) return n;
        foreach (var o in Aside)
        {
            int m = Containing(g, u + o[0], v + o[1], out var t);
            // m ≥ 1 is required, so an offset that falls off the cap cannot pass as 0.
            if (m >= 1 && m < n) { n = m; hit = t; }
        }

        return n;
    }

    /// <summary>Tiny offsets 'Over' tries around a spot.</summary>
    private static readonly double[][] Aside =
    [
        [1e-6, 3.7e-7], [-6.1e-7, 1e-6], [2.3e-7, -1e-6], [-1e-6, -4.3e-7],
    ];

    /// <summary>
    /// An obstacle triangle with its three 3-D corners.
    /// </summary>
    internal class Obs { public double[] a, b, c; }

    /// <summary>
    /// Collects every triangle not tagged with this plane's tag, including caps of other planes. It
    /// keeps those whose height range overlaps the slab reaching reach units from d on the hole
    /// side: below d for dir &lt; 0, above for dir &gt; 0. A 1e-6 tolerance applies on the cap
    /// side. Triangles are indexed by their projected box.
    /// </summary>
    private static Grid2<Obs> Obstacles(List<Mesh> parts, string tag, PlaneFrame F, double d, int dir, double reach)
    {
        var g = new Grid2<Obs>(1);
        foreach (var m in parts)
        {
            for (int t = 0; t < m.NT; t++)
            {
                if (m.P[t] == tag) continue;
                var a = PaintRefs.Vtx(m, m.T[3 * t]);
                var b = PaintRefs.Vtx(m, m.T[3 * t + 1]);
                var c = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                double ha = F.H(a), hb = F.H(b), hc = F.H(c);
                double lo = Math.Min(ha, Math.Min(hb, hc)), hi = Math.Max(ha, Math.Max(hb, hc));
                bool near = dir < 0 ? hi >= d - reach && lo <= d + 1e-6 : lo <= d + reach && hi >= d - 1e-6;
                if (!near) continue;
                double ax = F.Pu(a), bx = F.Pu(b), cx = F.Pu(c);
                double ay = F.Pv(a), by = F.Pv(b), cy = F.Pv(c);
                g.Add(new Obs { a = a, b = b, c = c }, Math.Min(ax, Math.Min(bx, cx)), Math.Min(ay, Math.Min(by, cy)), Math.Max(ax, Math.Max(bx, cx)), Math.Max(ay, Math.Max(by, cy)));
            }
        }

        return g;
    }

    /// <summary>Distance from the connector's axis to the nearest obstacle, capped at twice rc;
    /// stops early once it falls below rc.</summary>
    private static double Clearance(Grid2<Obs> g, PlaneFrame F, double u, double v, double d, int dir, double depth, double rc)
    {
        // Same measure as FaceCheck.Nearest, but it returns as soon as a distance drops below rc.
        // Callers only compare the result with rc.
        var pin0 = F.Pt(u, v, d);
        var pin1 = F.Pt(u, v, d + dir * depth);
        double best = rc * 2;
        foreach (var t in g.Query(u - rc, v - rc, u + rc, v + rc))
        {
            double dist = G3.SegTriDist(pin0, pin1, t.a, t.b, t.c);
            if (dist < best) { best = dist; if (best < rc) return best; }
        }

        return best;
    }

    /// <summary>
    /// Squared distance between two points in the plane, using only the first two coordinates.
    /// </summary>
    private static double D2(double[] p, double[] q) =>
        (p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]);
    /// <summary>
    /// Maps each directed edge of a tagged triangle to that triangle; a later triangle overwrites
    /// an earlier one on the same directed edge. A flood fill then joins triangles across reversed
    /// edges. comp maps each triangle to its component number, which indexes the returned member
    /// lists.
    /// </summary>
    private static List<List<int>> CapComponents(Mesh m, string tag, out Dictionary<long, int> edgeTri, out Dictionary<int, int> comp)
    {
        // Edge-connected components of the tagged region of one part.
        edgeTri = new Dictionary<long, int>(LongMix.I);
        for (int t = 0; t < m.NT; t++)
        {
            if (m.P[t] != tag) continue;
            for (int i = 0; i < 3; i++)
                edgeTri[(long)m.T[3 * t + i] << 32 | (uint)m.T[3 * t + (i + 1) % 3]] = t;
        }

        comp = new Dictionary<int, int>(); // tagged triangle → component
        var roots = new List<List<int>>();
        foreach (int t0 in edgeTri.Values.Distinct().ToList())
        {
            if (comp.ContainsKey(t0)) continue;
            var members = new List<int> { t0 };
            int id = roots.Count;
            roots.Add(members);
            var stack = new Stack<int>();
            stack.Push(t0);
            comp[t0] = id;
            while (stack.Count > 0)
            {
                int t = stack.Pop();
                for (int i = 0; i < 3; i++)
                {
                    // The neighbour across edge i is the triangle that owns the same edge in
                    // reverse order.
                    long key = (long)m.T[3 * t + (i + 1) % 3] << 32 | (uint)m.T[3 * t + i];
                    if (edgeTri.TryGetValue(key, out int o) && !comp.ContainsKey(o))
                    {
                        comp[o] = id;
                        members.Add(o);
                        stack.Push(o);
                    }
                }
            }
        }

        return roots;
    }

    /// <summary>Tagged triangles of components whose boundary passes twice through one vertex.</summary>
    public static HashSet<long> PinchedCapTris(List<Mesh> parts, string tag)
    {
        // Returns keys (Part<<32 | Tri).
        var bad = new HashSet<long>(LongMix.I);
        for (int pi = 0; pi < parts.Count; pi++)
        {
            // Components are found separately for each part, so keys never mix triangles of
            // different parts.
            CapComponents(parts[pi], tag, out var edgeTri, out var comp);
            // A boundary edge has no opposite edge; a vertex that starts two of them
            // within one component is a pinch.
            var sealed_ = new HashSet<long>(LongMix.I);
            var brokenIn = new HashSet<int>();
            foreach (var e in edgeTri)
            {
                int u = (int)(e.Key >> 32), v = (int)(e.Key & 0xFFFFFFFF);
                if (edgeTri.ContainsKey((long)v << 32 | (uint)u)) continue;
                int cc = comp[e.Value];
                // The key is component << 32 | start vertex. A second boundary edge starting at
                // the same vertex in the same component marks it pinched, as when two cap patches
                // touch at one corner.
                if (!sealed_.Add((long)cc << 32 | (uint)u)) brokenIn.Add(cc);
            }

            // Every triangle of a pinched component is marked, not only those at the pinch, keyed
            // as part << 32 | triangle.
            foreach (var kv in comp)
                if (brokenIn.Contains(kv.Value)) bad.Add((long)pi << 32 | (uint)kv.Key);
        }

        return bad;
    }

    /// <summary>Connector positions on the cut face shared by both sides, per pair of solid
    /// pieces they join, with the size that fits best; null when there is no shared cap.</summary>
    public static List<PinPos> FindPins(List<Mesh> A, List<Mesh> B, VoxGrid gA, VoxGrid gB, int k, PlaneFrame F,
        out double dA, out double dB, out double validArea, List<Mesh> printedA = null, List<Mesh> printedB = null)
    {
        string tag = "CAP:" + k;
        var ciA = CapIndex(A, tag, F, out dA, out var ba);
        var ciB = CapIndex(B, tag, F, out dB, out var bb);
        var mineA = OnlyPrinted(A, printedA, tag, F);
        var mineB = OnlyPrinted(B, printedB, tag, F);
        validArea = 0;
        // With no cap on either side there is nothing to join. validArea was already set to 0 for
        // the out parameter.
        if (ciA.Items.Count == 0 || ciB.Items.Count == 0) return null;
        double bx0 = Math.Max(ba[0], bb[0]), by0 = Math.Max(ba[1], bb[1]), bx1 = Math.Min(ba[2], bb[2]), by1 = Math.Min(ba[3], bb[3]);
        // An empty overlap of the two sides' cap boxes means the caps cannot share a spot.
        if (bx0 >= bx1 || by0 >= by1) return null;
        double dmm = 2.5, hmm = 2.5;
        double dU = dmm / S, dV = hmm / S;
        // Obstacles are collected once, far enough for the largest spec, and reused for every size
        // below.
        double reach = Specs.Length > 0 ? Specs.Max(s => s.Depth + s.Rc) / S : 0;
        var oA = Obstacles(A, tag, F, dA, -1, reach);
        var oB = Obstacles(B, tag, F, dB, 1, reach);
        var bad = PinchedCapTris(A, tag);
        var badB = PinchedCapTris(B, tag);
        var valid = new List<double[]>();
        bool seen = false;
        // Samples sit on a 2.5 mm lattice that starts a fraction of a step inside the overlap box,
        // so the first row and column fall inside the box.
        for (double u0 = bx0 + 0.37 * dU; u0 < bx1; u0 += dU)
            for (double v0 = by0 + 0.61 * dV; v0 < by1; v0 += dV)
            {
                int nA = Containing(ciA, u0, v0, out var tA);
                if (nA == 0) continue;
                int nB = Containing(ciB, u0, v0, out var tB);
                if (nB == 0) continue;
                // seen becomes true once both sides cover a sample, even if it is rejected later.
                // So null means the caps never overlap, and an empty list means they overlap but
                // no spot qualified.
                seen = true;
                if (nA != 1 || nB != 1) continue; // the cap lies over itself here
                if (!OnMaterial(mineA, u0, v0) || !OnMaterial(mineB, u0, v0)) continue;
                if (bad.Contains((long)tA.Part << 32 | (uint)tA.Tri) || badB.Contains((long)tB.Part << 32 | (uint)tB.Tri)) continue;
                // The A-side voxel label times 1e6 plus the B-side label keys each sample by the
                // pair of solid pieces it joins. For example, labels 3 and 7 give 3000007. A null
                // grid or a miss contributes 0.
                double label = LabelNear(gA, F, u0, v0, dA, -1) * 1e6 + LabelNear(gB, F, u0, v0, dB, 1);
                valid.Add(new[] { u0, v0, label });
            }

        if (!seen) return null;
        var pins = new List<PinPos>();
        foreach (var grp0 in valid.GroupBy(c => c[2]))
        {
            var grp = new List<double[]>();
            PinSpec use = null;
            double bestArea = 0;
            // Specs are tried in order. A spec is adopted only when it gives more pins than the
            // best so far, and the search stops once the target is reached. Example with
            // TargetPins 2: if the 8 mm spec fits one pin and the 6 mm spec two, the 6 mm spec is
            // kept.
            foreach (var sp in Specs)
            {
                double depth = sp.Depth / S, rc = sp.Rc / S;
                var ok = new List<double[]>();
                foreach (var c in grp0)
                    if (Clearance(oA, F, c[0], c[1], dA, -1, depth, rc) >= rc && Clearance(oB, F, c[0], c[1], dB, 1, depth, rc) >= rc)
                        ok.Add(c);
                var sel = SelectPins(ok, sp);
                // bestArea is the area in mm² of the samples the adopted spec clears, at 2.5 × 2.5
                // mm each.
                if (sel.Count > grp.Count) { grp = sel; use = sp; bestArea = ok.Count * dmm * hmm; }
                if (grp.Count >= Math.Max(1, Math.Min(2, TargetPins))) break;
            }

            // use stays null only when grp is empty, so no PinPos is created without a spec.
            foreach (var c in grp) pins.Add(new PinPos { U = c[0], V = c[1], Spec = use });
            validArea += bestArea;
        }

        return pins;
    }
    /// <summary>
    /// p1 is the valid sample farthest from their centroid. p2 is the one farthest from p1, kept
    /// only when at least Sep apart. p3 maximises the smaller distance to p1 and p2 and needs the
    /// same spacing plus enough area. The area assumes FindPins' 2.5 mm sample grid.
    /// </summary>
    private static List<double[]> SelectPins(List<double[]> valid, PinSpec sp)
    {
        var res = new List<double[]>();
        if (valid.Count == 0) return res;
        double area = valid.Count * (2.5 * 2.5);
        // Squared Sep in model units. Example: D=6 gives Sep = 18 mm, which is 3.6 units with S=5,
        // so minD2 = 12.96.
        double minD2 = (sp.Sep / S) * (sp.Sep / S);
        double[] cen = { valid.Average(p => p[0]), valid.Average(p => p[1]) };
        var p1 = valid.OrderByDescending(p => D2(p, cen)).First();
        res.Add(p1);
        if (TargetPins <= 1) return res;
        var p2 = valid.OrderByDescending(p => D2(p, p1)).First();
        if (D2(p2, p1) >= minD2) res.Add(p2);
        if (res.Count == 2 && MaxPins >= 3 && area > ThirdPinArea)
        {
            var p3 = valid.OrderByDescending(p => Math.Min(D2(p, p1), D2(p, p2))).First();
            if (Math.Min(D2(p3, p1), D2(p3, p2)) >= minD2)
                res.Add(p3);
        }

        return res;
    }

    /// <summary>A free spot on the shared cap for a design (decal, lettering) of the given size,
    /// turned by R2/U2, or null when none is usable. The margin keeps it off the cut-face
    /// boundary and away from the connectors; null pins skips the connector clearance.</summary>
    public static double[] FindLabelSpot(List<Mesh> A, List<Mesh> B, int k, PlaneFrame F, List<PinPos> pins,
        double wMm, double hMm, double[] R2, double[] U2, double marginMm,
        List<Mesh> printedA = null, List<Mesh> printedB = null)
    {
        string tag = "CAP:" + k;
        var ciA = CapIndex(A, tag, F, out _, out var ba);
        var ciB = CapIndex(B, tag, F, out _, out var bb);
        var mineA = OnlyPrinted(A, printedA, tag, F);
        var mineB = OnlyPrinted(B, printedB, tag, F);
        if (ciA.Items.Count == 0 || ciB.Items.Count == 0) return null;
        double bx0 = Math.Max(ba[0], bb[0]), by0 = Math.Max(ba[1], bb[1]), bx1 = Math.Min(ba[2], bb[2]), by1 = Math.Min(ba[3], bb[3]);
        if (bx0 >= bx1 || by0 >= by1) return null;
        // Half-width and half-height of the design plus the margin, in model units.
        double uR = (wMm / 2 + marginMm) / S, uU = (hMm / 2 + marginMm) / S;
        double d = 3 / S;
        var valid = new List<double[]>();
        for (double u0 = bx0 + 0.29 * d; u0 < bx1; u0 += d)
            for (double v0 = by0 + 0.53 * d; v0 < by1; v0 += d)
            {
                bool ok = true;
                // Probes a 5×5 set of points at −1, −½, 0, ½ and 1 of the half extents, turned by
                // R2/U2. Each probe must lie on exactly one cap triangle per side and on printed
                // material.
                for (int ai = -2; ai <= 2 && ok; ai++)
                    for (int bi = -2; bi <= 2; bi++)
                    {
                        double pu = ai / 2.0 * uR, pv = bi / 2.0 * uU;
                        double xu = u0 + pu * R2[0] + pv * U2[0], xv = v0 + pu * R2[1] + pv * U2[1];
                        if (Containing(ciA, xu, xv, out _) != 1 || Containing(ciB, xu, xv, out _) != 1
                            || !OnMaterial(mineA, xu, xv) || !OnMaterial(mineB, xu, xv)) ok = false;
                    }

                if (ok && pins != null)
                    foreach (var p in pins)
                    {
                        // Each pin keeps out a rectangle. Its half sizes are the design's half
                        // sizes plus the margin plus md = 1.5 × the hole radius + 2 mm. Example:
                        // HoleDT 8.5 gives md = 6.375 + 2 = 8.375 mm. The pin offset is expressed
                        // along R2/U2 and tested against that rectangle.
                        double md = p.Spec.HoleDT / 2 * 1.5 + 2, mu = (wMm / 2 + marginMm + md) / S, mv = (hMm / 2 + marginMm + md) / S;
                        double du = p.U - u0, dv = p.V - v0, su = du * R2[0] + dv * R2[1], sv = du * U2[0] + dv * U2[1];
                        if (Math.Abs(su) < mu && Math.Abs(sv) < mv) { ok = false; break; }
                    }

                if (ok) valid.Add(new[] { u0, v0 });
            }

        if (valid.Count == 0) return null;
        // Among all valid spots, the one nearest their centroid is returned.
        var cen = new[] { valid.Average(p => p[0]), valid.Average(p => p[1]) };
        return valid.OrderBy(p => D2(p, cen)).First();
    }
    /// <summary>
    /// Returns M points around the origin. A circle starts at angle 0. A teardrop puts its tip at
    /// distance r·√2 in direction (0,1) and spreads the other M−1 points over the 270° arc from
    /// 135° to 405°. The tip is then turned so it points along (tipU, tipV).
    /// </summary>
    private static double[][] Shape(double r, bool teardrop, int M, double tipU, double tipV)
    {
        var o = new double[M][];
        if (!teardrop)
            for (int i = 0; i < M; i++)
            {
                double t = 2 * Math.PI * i / M;
                o[i] = [r * Math.Cos(t), r * Math.Sin(t)];
            }
        else
        {
            o[0] = [0, r * Math.Sqrt(2)];
            for (int i = 1; i < M; i++)
            {
                // Example with M=40: i=1 gives 135°, i=39 gives 405°, a step of 270/38 ≈ 7.1°.
                double th = (135 + 270.0 * (i - 1) / (M - 2)) * Math.PI / 180;
                o[i] = [r * Math.Cos(th), r * Math.Sin(th)];
            }

            // (0,1) is the unturned tip direction, so the rotation is skipped for it. Otherwise
            // (0,1) maps to (tipU, tipV).
            if (tipU != 0 || tipV != 1)
                for (int i = 0; i < M; i++)
                {
                    double a = o[i][0], b = o[i][1];
                    o[i] = [a * tipV + b * tipU, -a * tipU + b * tipV];
                }
        }

        return o;
    }

    /// <summary>
    /// Swaps b and c when the triangle's normal points against want, so the stored winding faces
    /// within 90° of want. Appends the triangle to the mesh's own lists.
    /// </summary>
    private static void AddTri(Mesh m, int a, int b, int c, double[] want, string paint)
    {
        var va = PaintRefs.Vtx(m, a);
        if (G3.Dot(G3.Cross(G3.Sub(PaintRefs.Vtx(m, b), va), G3.Sub(PaintRefs.Vtx(m, c), va)), want) < 0)
        {
            (b, c) = (c, b);
        }

        m.T.Add(a);
        m.T.Add(b);
        m.T.Add(c);
        m.P.Add(paint);
    }
    /// <summary>
    /// Same orientation rule, but appends to separate triangle and paint lists. Vertex positions
    /// are still read from m, so the vertices must already be added.
    /// </summary>
    private static void AddTri(Mesh m, List<int> T, List<string> P, int a, int b, int c, double[] want, string paint)
    {
        var va = PaintRefs.Vtx(m, a);
        if (G3.Dot(G3.Cross(G3.Sub(PaintRefs.Vtx(m, b), va), G3.Sub(PaintRefs.Vtx(m, c), va)), want) < 0)
        {
            (b, c) = (c, b);
        }

        T.Add(a);
        T.Add(b);
        T.Add(c);
        P.Add(paint);
    }
    /// <summary>
    /// Appends one vertex's three coordinates and returns m.NV − 1 as its index.
    /// </summary>
    private static int AddV(Mesh m, double[] p)
    {
        m.V.Add(p[0]);
        m.V.Add(p[1]);
        m.V.Add(p[2]);
        return m.NV - 1;
    }
    /// <summary>
    /// One mouth to cut. Plane selects the "CAP:k" tag, F is its frame, Dir is the side along F.H
    /// the hole goes, and U,V is the mouth centre. TipU and TipV give the teardrop tip direction,
    /// with (0,1) as the default.
    /// </summary>
    public class HoleReq
    {
        public int Plane;
        public int Dir;
        public PlaneFrame F;
        public double U, V, D;
        public bool Teardrop;
        /// <summary>Plug recess: a cylinder pocket of the pin diameter and half its length,
        /// chamfered at the bottom and cut the other way.</summary>
        public bool Plug;
        public double TipU;
        public PinSpec Spec;
        public double TipV = 1;
    }

    /// <summary>
    /// Cut one mouth hole per request into the joint cap it lands on. A cap component whose
    /// holes can't be cut is left untouched and a plain-language warning is logged; the
    /// others keep theirs. Returns how many mouths were cut.
    /// </summary>
    public static int ApplyHoles(List<Mesh> parts, List<HoleReq> reqs, string name, List<HoleReq> succeeded = null)
    {
        // Requests are handled plane by plane. The frame of a group's first request is used for
        // all of them.
        int placed = 0;
        foreach (var grp in reqs.GroupBy(r => r.Plane))
        {
            int k = grp.Key;
            var F = grp.First().F;
            string tag = "CAP:" + k;
            var ci = CapIndex(parts, tag, F, out double dAvg, out var ba);
            // Bucket by part, then by component: a mouth must land in one coherent patch
            // of its joint cap.
            var valid = new Dictionary<int, List<KeyValuePair<HoleReq, int>>>();
            foreach (var h in grp)
            {
                // Over resolves spots on shared triangle edges. A spot over no cap or over
                // overlapping caps is skipped with a warning.
                int n = Over(ci, h.U, h.V, out var covering);
                if (n != 1)
                {
                    Log.Write("  WARN " + name + ": pin location not inside exactly one cap");
                    continue;
                }

                // Buckets requests by the part that owns the covering triangle, keeping that
                // triangle's index for grouping by component.
                if (!valid.TryGetValue(covering.Part, out var lst)) valid[covering.Part] = lst = [];
                lst.Add(new KeyValuePair<HoleReq, int>(h, covering.Tri));
            }

            foreach (var kv in valid)
            {
                var m = parts[kv.Key];
                // The open-edge count before any change. RebuildCap refuses any result that raises
                // it.
                int baseOpen = m.OpenEdges();
                var comps = CapComponents(m, tag, out var edge, out var comp);
                var removed = new HashSet<int>();
                var addT = new List<int>();
                var addP = new List<string>();
                // Each cap component is rebuilt once with all its mouths. removed, addT and addP
                // gather accepted changes across components of this part. Each later rebuild is
                // checked together with the earlier accepted ones, and a refused component leaves
                // them intact.
                foreach (var tris in kv.Value.GroupBy(h => comp[h.Value]))
                {
                    var compTris = comps[tris.Key];
                    var holes = tris.Select(h => h.Key).ToList();
                    if (RebuildCap(m, compTris, holes, tag, F, name, removed, addT, addP, baseOpen))
                    {
                        placed += holes.Count;
                        succeeded?.AddRange(holes);
                    }
                }

                if (removed.Count > 0)
                {
                    // Rebuild the triangle and paint lists without the removed triangles,
                    // followed by the new ones.
                    var kept = m.Other == null ? null : Enumerable.Range(0, m.NT).Where(t => !removed.Contains(t)).Select(m.OtherAt)
                        .Concat(Enumerable.Repeat<OtherPaint>(null, addP.Count)).ToList();
                    Compose(m, removed, addT, addP, out var t2, out var p2);
                    m.T = t2;
                    m.P = p2;
                    m.Other = kept;
                }
            }
        }

        return placed;
    }
    private static void Compose(Mesh m, HashSet<int> removed, List<int> addT, List<string> addP,
        out List<int> T2, out PaintList P2)
    {
        // Keeps each surviving triangle and its paint in their original order, then appends the
        // new ones in the same order for both lists.
        T2 = [];
        P2 = new PaintList { Capacity = m.P.Count + addP.Count };
        for (int t = 0; t < m.NT; t++)
            if (!removed.Contains(t))
            {
                T2.Add(m.T[3 * t]);
                T2.Add(m.T[3 * t + 1]);
                T2.Add(m.T[3 * t + 2]);
                P2.Add(m.P[t]);
            }

        T2.AddRange(addT);
        P2.AddRange(addP);
    }
    private static bool RebuildCap(Mesh m, List<int> tris, List<HoleReq> holes, string tag, PlaneFrame F, string name,
        HashSet<int> removed, List<int> addT, List<string> addP, int baseOpen = 0)
    {
        // 1) the cap area's boundary loops, as one directed-edge walk
        var ct = new HashSet<int>(tris);
        // All directed edges of the component, used to tell interior edges (reverse present) from
        // boundary edges.
        var has = new HashSet<long>(LongMix.I);
        foreach (int t in tris)
            for (int i = 0; i < 3; i++)
                has.Add((long)m.T[3 * t + i] << 32 | (uint)m.T[3 * t + (i + 1) % 3]);
        var succ = new Dictionary<int, int>();
        foreach (int t in tris)
            for (int i = 0; i < 3; i++)
            {
                int a = m.T[3 * t + i], b = m.T[3 * t + (i + 1) % 3];
                if (has.Contains((long)b << 32 | (uint)a)) continue; // interior edge
                // A vertex that starts two boundary edges cannot be walked as simple loops. The
                // rebuild is refused before anything has been added to the mesh.
                if (succ.ContainsKey(a)) { Log.Write("  WARN " + name + ": non-manifold cap boundary, holes skipped"); return false; }
                succ[a] = b;
            }

        var loops = new List<List<int>>();
        var seen = new HashSet<int>();
        // Follows boundary successors from each unvisited vertex. A walk must come back to its
        // start with at least three vertices; ending elsewhere, as when a tail runs into a loop,
        // refuses the rebuild.
        foreach (int start in succ.Keys)
        {
            if (seen.Contains(start)) continue;
            var loop = new List<int>();
            int v = start;
            while (seen.Add(v))
            {
                loop.Add(v);
                if (!succ.TryGetValue(v, out int n)) break; // dangling vertex
                v = n;
            }

            if (v != start || loop.Count < 3) { Log.Write("  WARN " + name + ": open cap boundary, holes skipped"); return false; }
            loops.Add(loop);
        }

        int n2 = loops.Count;
        var pts = new double[n2][];
        var signed = new double[n2];
        double hSum = 0;
        int cN = 0;
        // Projects each loop to plane coordinates and takes its signed area for nesting. The
        // heights of all boundary vertices are averaged into dAvg, where every mouth's top ring is
        // placed.
        for (int l = 0; l < n2; l++)
        {
            var q = new double[loops[l].Count * 2];
            for (int i = 0; i < loops[l].Count; i++)
            {
                int b = 3 * loops[l][i];
                double x = m.V[b], y = m.V[b + 1], z = m.V[b + 2];
                q[2 * i] = F.Pu(x, y, z);
                q[2 * i + 1] = F.Pv(x, y, z);
                hSum += F.H(x, y, z);
                cN++;
            }

            pts[l] = q;
            signed[l] = Cutter.SignedArea(q);
        }

        double dAvg = hSum / cN;

        // 2) nest the loops; colored loops are outer boundaries
        int[] parent = Cutter.Nest(pts, signed, out bool[] color);
        int dir = holes[0].Dir;
        // The bottom fan of each mouth is oriented to face along −dir times the plane normal.
        double[] Nout = G3.Mul(F.N, -dir);
        // Its sign decides at the triangulation step whether triangles are kept or reversed, so
        // the rebuilt cap matches the side it belongs to.
        int sa = -dir * F.Sign; // outer loop winding
        // The coordinate count before any mouth vertices are added. It is used to roll them back
        // when the rebuild is refused.
        int baseV = m.V.Count;
        var added = new List<int>();
        var fill = new List<string>();

        // Each mouth is a stack of rings joined by quads, closed by a fan at the bottom;
        // its top ring joins the cap.
        var prepared = new List<KeyValuePair<HoleReq, int[]>>();
        foreach (var h in holes)
        {
            double botH, dirSw;
            double[][][] rings;
            double[] sd;
            if (h.Plug)
            {
                // A plug recess: radius D/2, chamfer min(0.8, 0.12·D) mm, depth L/2, cut toward
                // −dir. Example: D=6, L=12 gives R = 3 mm, a chamfer of 0.72 mm and a 6 mm deep
                // pocket narrowing to 2.28 mm at the bottom.
                double R = h.Spec.D / 2 / S, cham = Math.Min(0.8, h.Spec.D * 0.12) / S, r = h.Spec.L / 2 / S;
                rings = [Shape(R, false, 40, 0, 1), Shape(R, false, 40, 0, 1), Shape(R - cham, false, 40, 0, 1)];
                sd = [0, r - cham, r];
                dirSw = -dir;
                botH = r;
            }
            else if (h.Spec.Kind == "Snap")
            {
                // A snap hole: a mouth funnel, the straight shaft to 55 % of the depth, a widening
                // by BarbMm at 62 % and back at 70 %, then straight to the bottom. Example: depth
                // 11.5 mm gives rings at 0, 0.6, 6.325, 7.13, 8.05 and 11.5 mm.
                double R = h.Spec.HoleDV / 2 / S, mouth = MouthCh / S, depth = h.Spec.Depth / S, barb = h.Spec.BarbMm / S;
                double shaft = depth * 0.55, wall = depth * 0.62, gap = depth * 0.70;
                rings = [Shape(R + mouth, false, 40, 0, 1), Shape(R, false, 40, 0, 1), Shape(R, false, 40, 0, 1),
                    Shape(R + barb, false, 40, 0, 1), Shape(R, false, 40, 0, 1), Shape(R, false, 40, 0, 1)];
                sd = [0, mouth, shaft, wall, gap, depth];
                dirSw = dir;
                botH = depth;
            }
            else
            {
                // A plain hole uses the horizontal-clearance diameter when teardrop and the
                // vertical one otherwise. It has three rings: a wider mouth at the surface, full
                // radius at MouthCh, and full radius at the bottom.
                double R = (h.Teardrop ? h.Spec.HoleDT : h.Spec.HoleDV) / 2 / S, mouth = MouthCh / S, depth = h.Spec.Depth / S;
                rings = [Shape(R + mouth, h.Teardrop, 40, h.TipU, h.TipV), Shape(R, h.Teardrop, 40, h.TipU, h.TipV), Shape(R, h.Teardrop, 40, h.TipU, h.TipV)];
                sd = [0, mouth, depth];
                dirSw = dir;
                botH = depth;
            }

            int R2n = rings.Length;
            var ring = new int[R2n][];
            for (int r = 0; r < R2n; r++)
            {
                ring[r] = new int[40];
                for (int i = 0; i < 40; i++)
                    ring[r][i] = AddV(m, F.Pt(h.U + rings[r][i][0], h.V + rings[r][i][1], dAvg + dirSw * sd[r]));
            }

            int bot = AddV(m, F.Pt(h.U, h.V, dAvg + dirSw * botH)); // pole, only for the fan cap
            for (int a = 0; a < R2n - 1; a++)
                for (int i = 0; i < 40; i++)
                {
                    // Each quad between neighbouring rings becomes two triangles. AddTri orients
                    // them using the direction between the centroid and the axis point at the same
                    // height.
                    int a0 = ring[a][i], a1 = ring[a][(i + 1) % 40], d0 = ring[a + 1][(i + 1) % 40], d1 = ring[a + 1][i];
                    foreach (var t in new[] { new[] { a0, a1, d0 }, new[] { a0, d0, d1 } })
                    {
                        // Hole walls face the axis, plug walls face away from it.
                        var c = G3.Mul(G3.Add(G3.Add(PaintRefs.Vtx(m, t[0]), PaintRefs.Vtx(m, t[1])), PaintRefs.Vtx(m, t[2])), 1.0 / 3);
                        var footC = F.Pt(h.U, h.V, F.H(c));
                        AddTri(m, added, fill, t[0], t[1], t[2], h.Plug ? G3.Sub(c, footC) : G3.Sub(footC, c), "HOLE");
                    }
                }

            // The fan from the pole closes the last ring, so the mouth is a closed pocket apart
            // from its top ring.
            for (int i = 0; i < 40; i++)
                AddTri(m, added, fill, bot, ring[R2n - 1][i], ring[R2n - 1][(i + 1) % 40], Nout, "HOLE");
            // The top ring is kept so the cap can be triangulated around it as a hole.
            prepared.Add(new KeyValuePair<HoleReq, int[]>(h, ring[0]));
        }

        // 3) per outer loop: assign its inner loops and the mouths, triangulate, wind outward
        var assigned = new bool[prepared.Count];
        var capT = new List<int>();
        for (int e = 0; e < n2; e++)
        {
            if (!color[e]) continue;
            // Loops nested directly inside this outer loop become triangulation holes. holeIdx
            // holds the vertex position where each hole starts in ps/pi.
            var odds = Enumerable.Range(0, n2).Where(x => parent[x] == e).ToList();
            var ps = new List<double>(pts[e]);
            var pi = new List<int>(loops[e]);
            var holeIdx = new List<int>();
            foreach (int o in odds)
            {
                holeIdx.Add(pi.Count);
                ps.AddRange(pts[o]);
                pi.AddRange(loops[o]);
            }

            for (int h = 0; h < prepared.Count; h++)
            {
                var req = prepared[h].Key;
                // A mouth goes to the first outer loop that contains its centre without any of
                // that loop's inner loops also containing it.
                if (assigned[h] || !Cutter.PointInPoly(pts[e], req.U, req.V) || odds.Any(o => Cutter.PointInPoly(pts[o], req.U, req.V))) continue;
                assigned[h] = true;
                holeIdx.Add(pi.Count);
                foreach (int vi in prepared[h].Value)
                {
                    double x = m.V[3 * vi], y = m.V[3 * vi + 1], z = m.V[3 * vi + 2];
                    ps.Add(F.Pu(x, y, z));
                    ps.Add(F.Pv(x, y, z));
                    pi.Add(vi); // the mouth's top ring
                }
            }

            var p = ps.ToArray();
            // The outer loop, its inner loops and the assigned mouth rings are triangulated
            // together. The resulting indices point into pi, which maps them back to mesh
            // vertices.
            var tri = Earcut.Triangulate(p, holeIdx.ToArray());
            Earcut.RemoveSlivers(p, tri, 0.0001);
            Earcut.WindPositive(p, tri);
            Earcut.CloseGaps(p, tri, holeIdx.ToArray());
            for (int t = 0; t < tri.Count; t += 3)
            {
                int i = tri[t], j = tri[t + 1], k = tri[t + 2];
                // For a positive outer winding the triangles are kept as is; otherwise two corners
                // are swapped, reversing every cap triangle.
                if (sa >= 0) { capT.Add(pi[i]); capT.Add(pi[j]); capT.Add(pi[k]); }
                else { capT.Add(pi[i]); capT.Add(pi[k]); capT.Add(pi[j]); }
            }
        }

        if (assigned.Any(x => !x))
        {
            Log.Write("  WARN " + name + ": a pin mouth was not placed in any cap loop, holes skipped");
            // Only vertices have been added so far, so trimming V back to baseV undoes the whole
            // attempt.
            m.V.RemoveRange(baseV, m.V.Count - baseV);
            return false;
        }

        // Candidate additions: earlier accepted components' triangles, then this component's mouth
        // walls, then its new cap.
        var addedT = new List<int>(addT);
        addedT.AddRange(added);
        addedT.AddRange(capT);
        var addedP = new List<string>(addP);
        addedP.AddRange(fill);
        for (int i = 0; i < capT.Count; i += 3) addedP.Add(tag);
        // Validate the whole result: the open-edge count has to stay where it was.
        var doomedAll = new HashSet<int>(removed);
        doomedAll.UnionWith(ct);
        Compose(m, doomedAll, addedT, addedP, out var T2, out var P2);
        // A temporary mesh shares V and uses the composed lists, giving an open-edge count without
        // changing m.
        int open = new Mesh { V = m.V, T = T2, P = P2 }.OpenEdges();
        if (open > baseOpen)
        {
            Log.Write("  WARN " + name + ": " + (open - baseOpen) + " open edges after pin holes, holes skipped");
            m.V.RemoveRange(baseV, m.V.Count - baseV);
            return false;
        }

        // Committed only after the check passes. removed, addT and addP now hold the accepted
        // state for the next component and for ApplyHoles.
        removed.UnionWith(ct);
        addT.Clear();
        addT.AddRange(addedT);
        addP.Clear();
        addP.AddRange(addedP);
        return true;
    }
    /// <summary>
    /// Returns the plane index after a "CAP:" or "CAPR:" prefix, or −1 for null and other paint. A
    /// non-numeric suffix makes int.Parse throw.
    /// </summary>
    private static int CapPlane(string s)
    {
        if (s == null) return -1;
        if (s.StartsWith("CAP:")) return int.Parse(s[4..]);
        if (s.StartsWith("CAPR:")) return int.Parse(s[5..]);
        return -1;
    }
    /// <summary>
    /// Paint every joint cap triangle ('CAP:'/'CAPR:'): a spot within the paint band of the
    /// cap's seam takes the state of the outer surface nearest across the seam, and labels
    /// on that plane paint over it. Caps with neither stay unpainted.
    /// </summary>
    public static void PaintCaps(List<Mesh> parts, Func<int, PlaneFrame> frameOfPlane,
        List<LabelSpec> labels = null)
    {
        // frameOfPlane is called once per plane index, and the result is cached for later
        // triangles.
        double bandW = PaintBand / S;
        var frames = new Dictionary<int, PlaneFrame>();
        PlaneFrame frame(int k)
        {
            if (!frames.TryGetValue(k, out var F))
            {
                frames[k] = F = frameOfPlane(k);
            }

            return F;
        }

        foreach (var m in parts)
        {
            // Maps every directed edge of the mesh to its triangle, so the neighbour across a cap
            // edge is found by the reversed key.
            var has = new Dictionary<long, int>(m.T.Count, LongMix.I);
            for (int t = 0; t < m.NT; t++)
            {
                for (int i = 0; i < 3; i++)
                {
                    has[(long)m.T[3 * t + i] << 32 | (uint)m.T[3 * t + (i + 1) % 3]] = t;
                }
            }

            // Seam edges of the caps per plane, as UV segments over the painting band.
            var segs = new Dictionary<int, Grid2<Seg>>();
            // Seam segments are the cap edges whose neighbour is neither a cap nor a hole. Each
            // stores the neighbour triangle so its colour can be sampled. Grid boxes are grown by
            // bandW so a point query finds every segment within the band.
            for (int t = 0; t < m.NT; t++)
            {
                int planeIdx = CapPlane(m.P[t]);
                if (planeIdx < 0) continue;
                var F = frame(planeIdx);
                if (!segs.TryGetValue(planeIdx, out var grid))
                {
                    segs[planeIdx] = grid = new Grid2<Seg>(1);
                }

                for (int i = 0; i < 3; i++)
                {
                    int a = m.T[3 * t + i], b = m.T[3 * t + (i + 1) % 3];
                    // An edge with no neighbour across it gives no seam.
                    if (!has.TryGetValue((long)b << 32 | (uint)a, out int nb)) continue;
                    string np = m.P[nb];
                    if (np != null && (np.StartsWith("CAP") || np == "HOLE")) continue; // another cap or a hole: not a seam
                    var s = new Seg { A3 = PaintRefs.Vtx(m, a), B3 = PaintRefs.Vtx(m, b), Tri = nb };
                    s.ax = F.Pu(s.A3);
                    s.ay = F.Pv(s.A3);
                    s.bx = F.Pu(s.B3);
                    s.by = F.Pv(s.B3);
                    grid.Add(s, Math.Min(s.ax, s.bx) - bandW, Math.Min(s.ay, s.by) - bandW, Math.Max(s.ax, s.bx) + bandW, Math.Max(s.ay, s.by) + bandW);
                }
            }

            // New paint is stored aside and written after all triangles are sampled, so CapPlane
            // reads the original tags throughout.
            var done = new Dictionary<int, string>();
            for (int t = 0; t < m.NT; t++)
            {
                int planeIdx = CapPlane(m.P[t]);
                if (planeIdx < 0) continue;
                var F = frame(planeIdx);
                var labsL = labels?.Where(l => l.Plane == planeIdx).ToList();
                segs.TryGetValue(planeIdx, out var g);
                bool bandOk = g != null && g.Items.Count > 0 && bandW > 0;
                // With neither a seam band nor labels on this plane, the cap triangle's paint
                // becomes null.
                if (!bandOk && labsL?.Count is null or 0) { done[t] = null; continue; }
                var a3 = PaintRefs.Vtx(m, m.T[3 * t]);
                var b3 = PaintRefs.Vtx(m, m.T[3 * t + 1]);
                var c3 = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                // The triangle's longest edge in mm, passed to PaintGeo.Encode.
                double eMax = Math.Sqrt(Math.Max(G3.Dist2(a3, b3), Math.Max(G3.Dist2(b3, c3), G3.Dist2(c3, a3)))) * S;
                double u1θ=F.Pu(a3), v1θ=F.Pv(a3), u2θ=F.Pu(b3), v2θ=F.Pv(b3), u3θ=F.Pu(c3), v3θ=F.Pv(c3);
                // Copies for the lambda. gg is null when the band is off, so only labels are
                // sampled.
                var m0 = m; var gg = bandOk ? g : null; var labs = labsL;
                Func<double, double, int> sample = (u, v) =>
                {
                    // (u,v) are triangle parameters: the sampled point is A + u·(B−A) + v·(C−A) in
                    // plane coordinates.
                    double au = u1θ + u * (u2θ - u1θ) + v * (u3θ - u1θ), av = v1θ + u * (v2θ - v1θ) + v * (v3θ - v1θ);
                    // Labels are checked in list order; the first non-zero state wins over the
                    // band.
                    if (labs != null)
                        foreach (var ls in labs) { int q = ls.StateAt(au, av); if (q > 0) return q; }

                    if (gg == null) return 0;
                    Seg best = null;
                    // The search starts at bandW, so only segments closer than the band count, and
                    // the nearest one wins.
                    double bd = bandW;
                    double tb = 0;
                    foreach (var e in gg.Query(au, av, au, av))
                    {
                        double vx = e.bx - e.ax, vy = e.by - e.ay, l2 = vx * vx + vy * vy;
                        // Projects the point onto the segment and clamps the parameter to [0, 1].
                        // A zero-length segment uses its first end.
                        double tt = l2 > 0 ? ((au - e.ax) * vx + (av - e.ay) * vy) / l2 : 0;
                        tt = tt < 0 ? 0 : (tt > 1 ? 1 : tt);
                        double ex = e.ax + tt * vx - au, ey = e.ay + tt * vy - av, dd = Math.Sqrt(ex * ex + ey * ey);
                        if (dd < bd)
                        {
                            bd = dd;
                            best = e;
                            tb = tt;
                        }
                    }

                    if (best == null) return 0;
                    // Samples the neighbour triangle's colour at the 3-D point the same fraction
                    // along the seam edge. A non-positive state counts as unpainted.
                    int sc = PaintRefs.ColorAt(m0, best.Tri, G3.Add(best.A3, G3.Mul(G3.Sub(best.B3, best.A3), tb)));
                    return sc > 0 ? sc : 0;
                };
                done[t] = PaintGeo.Encode(sample, eMax, CapMinEdge, 14);
            }

            foreach (var kv in done) m.P[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// Resolve the temporary '@index' paint refs: the exact paint re-encoded per triangle,
    /// or the dominant state in uniform mode. 'HOLE' marks are cleared, and cap tags
    /// ('CAP'/'CAPR') unless kept. Support and seam paint with corner geometry is
    /// re-encoded too.
    /// </summary>
    public static void ResolveRefs(List<Mesh> parts, bool keepCapTags, bool exact = true)
    {
        foreach (var m in parts)
        {
            for (int t = 0; t < m.NT; t++)
            {
                // "HOLE" marks are always cleared, "CAP"/"CAPR" tags unless keepCapTags is set,
                // and "@n" refers to entry n of PaintRefs.Str and PaintRefs.Geo.
                string ss = m.P[t];
                if (ss == null) continue;
                if (ss == "HOLE") m.P[t] = null;
                else if (ss.StartsWith("CAP")) { if (!keepCapTags) m.P[t] = null; }
                else if (ss[0] == '@')
                {
                    if (!exact)
                    {
                        // Uniform: the triangle carries its dominant state as one region.
                        var net = PaintRefs.Str[int.Parse(ss[1..])];
                        m.P[t] = Paint.Uniform(Paint.Dominant(net));
                    }
                    else
                    {
                        int rf = int.Parse(ss[1..]);
                        m.P[t] = EncodeFor(m, t, PaintRefs.Str[rf], PaintRefs.Geo[rf]);
                    }
                }
            }

            // Triangles whose extra data has corner geometry get their support and seam paint
            // re-encoded the same way.
            if (m.Other != null)
                for (int t = 0; t < m.NT; t++)
                {
                    var o = m.OtherAt(t);
                    if (o?.Corners != null)
                        m.Other[t] = OtherPaint.Read(EncodeFor(m, t, o.Supports, o.Corners), EncodeFor(m, t, o.Seam, o.Corners));
                }
        }
    }

    /// <summary>Encode a reference's paint at the triangle's corners, given as its geometry.</summary>
    private static string EncodeFor(Mesh m, int t, string paint, double[] g)
    {
        // g holds the reference triangle's corners as nine numbers. Each sample point on this
        // triangle, A + u·(B−A) + v·(C−A), is looked up in the reference paint at those corners.
        // The mixed test exists only when the parent paint has children; it converts its three
        // points to barycentrics of the reference triangle.
        if (paint == null) return null;
        var a3 = PaintRefs.Vtx(m, m.T[3 * t]);
        var b3 = PaintRefs.Vtx(m, m.T[3 * t + 1]);
        var c3 = PaintRefs.Vtx(m, m.T[3 * t + 2]);
        double eMax = Math.Sqrt(Math.Max(G3.Dist2(a3, b3), Math.Max(G3.Dist2(b3, c3), G3.Dist2(c3, a3)))) * S;
        var pa = new[] { g[0], g[1], g[2] };
        var pb = new[] { g[3], g[4], g[5] };
        var pc = new[] { g[6], g[7], g[8] };
        var parent = PaintGeo.Parse(paint);
        Func<double, double, int> sample = (u, v) => PaintRefs.StateAt(parent, pa, pb, pc,
            G3.Add(a3, G3.Add(G3.Mul(G3.Sub(b3, a3), u), G3.Mul(G3.Sub(c3, a3), v))));
        Func<double[], double[], double[], bool> mixed = null;
        if (parent.Kids != null)
            mixed = (x, y, z) =>
            {
                Func<double[], double[]> bc = uv =>
                {
                    var pp = G3.Add(a3, G3.Add(G3.Mul(G3.Sub(b3, a3), uv[0]), G3.Mul(G3.Sub(c3, a3), uv[1])));
                    PaintGeo.Bary(pa, pb, pc, pp, out double p1, out double p2);
                    return new[] { p1, p2 };
                };
                return PaintGeo.Mixed(parent, bc(x), bc(y), bc(z));
            };
        return PaintGeo.Encode(sample, mixed, eMax, 0.30, 12);
    }
    public class VoxGrid
    {
        /// <summary>
        /// Mn is the grid origin and H the cell size in model units. Label is flat, indexed as
        /// (i·Ny + j)·Nz + k, with 0 for empty cells and component ids from 1.
        /// </summary>
        public double[] Mn;
        public double H;
        public int Nx, Ny, Nz;
        public int[] Label;
        public int LabelOf(double[] p)
        {
            // Points outside the grid read as 0, the same as an empty cell.
            int i = (int)Math.Floor((p[0] - Mn[0]) / H), j = (int)Math.Floor((p[1] - Mn[1]) / H), k = (int)Math.Floor((p[2] - Mn[2]) / H);
            return i < 0 || j < 0 || k < 0 || i >= Nx || j >= Ny || k >= Nz ? 0 : Label[((long)i * Ny + j) * Nz + k];
        }
    }
    public class Comp
    {
        /// <summary>
        /// Id is the voxel label value, starting at 1. Mn/Mx bound the centres of the component's
        /// voxels.
        /// </summary>
        public int Id;
        public long Voxels;
        public double[] Mn = { 1e30, 1e30, 1e30 };
        public double[] Mx = { -1e30, -1e30, -1e30 };
    }

    public static List<Comp> Components(List<Mesh> parts, double voxMm) => Components(parts, voxMm, out _);
    public static List<Comp> Components(List<Mesh> parts, double voxMm, out VoxGrid grid)
    {
        // The voxel size is converted to model units. The grid covers the union of all parts'
        // bounding boxes.
        double vox = voxMm / S;
        var mn = new[] { 1e30, 1e30, 1e30 };
        var mx = new[] { -1e30, -1e30, -1e30 };
        foreach (var m in parts)
        {
            m.BBox(out var a, out var b);
            for (int k = 0; k < 3; k++)
            {
                mn[k] = Math.Min(mn[k], a[k]);
                mx[k] = Math.Max(mx[k], b[k]);
            }
        }

        // The +1 gives the maximum corner a cell of its own.
        int nx = (int)Math.Ceiling((mx[0] - mn[0]) / vox) + 1, ny = (int)Math.Ceiling((mx[1] - mn[1]) / vox) + 1, nz = (int)Math.Ceiling((mx[2] - mn[2]) / vox) + 1;
        // per (i,j) column: z of surface crossings and the crossing direction
        var cols = new List<double>[nx * ny];
        foreach (var m in parts)
        {
            for (int t = 0; t < m.NT; t++)
            {
                var a = PaintRefs.Vtx(m, m.T[3 * t]);
                var b = PaintRefs.Vtx(m, m.T[3 * t + 1]);
                var c = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                // Twice the signed area of the triangle's xy projection. Near-vertical triangles
                // have almost none and cannot cross a z column, so they are skipped.
                double area = (b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]);
                if (Math.Abs(area) < 1e-18) continue;
                double x0 = Math.Min(a[0], Math.Min(b[0], c[0])), x1 = Math.Max(a[0], Math.Max(b[0], c[0]));
                double y0 = Math.Min(a[1], Math.Min(b[1], c[1])), y1 = Math.Max(a[1], Math.Max(b[1], c[1]));
                // Index range of column centres inside the triangle's xy box. The −0.5 and the
                // small nudge match the centre positions used below.
                int i0 = Math.Max(0, (int)Math.Ceiling((x0 - mn[0]) / vox - 0.5 - 0.000618)), i1 = Math.Min(nx - 1, (int)Math.Floor((x1 - mn[0]) / vox - 0.5 - 0.000618));
                int j0 = Math.Max(0, (int)Math.Ceiling((y0 - mn[1]) / vox - 0.5 - 0.000618)), j1 = Math.Min(ny - 1, (int)Math.Floor((y1 - mn[1]) / vox - 0.5 - 0.000618));
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        // Nudged so a column on a triangle's own 2-D edge crosses once, not twice.
                        double px = mn[0] + (i + 0.5 + 0.000618) * vox, py = mn[1] + (j + 0.5 + 0.000618) * vox;
                        // barycentrics of (i,j) in the triangle's 2-D projection
                        double w0 = ((b[0] - px) * (c[1] - py) - (c[0] - px) * (b[1] - py)) / area;
                        double w1 = ((c[0] - px) * (a[1] - py) - (a[0] - px) * (c[1] - py)) / area;
                        double w2 = 1 - w0 - w1;
                        if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                        double zh = w0 * a[2] + w1 * b[2] + w2 * c[2];
                        var lst = cols[i * ny + j];
                        if (lst == null) cols[i * ny + j] = lst = [];
                        lst.Add(zh);
                        // The sign follows the triangle's xy winding. These signs are summed along
                        // the column as a winding count.
                        lst.Add(area > 0 ? -1 : 1); // crossing direction
                    }
            }
        }

        // sample each column at voxel centres; toggle inside/outside at each crossing
        var solid = new bool[(long)nx * ny * nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var lst = cols[i * ny + j];
                if (lst == null) continue;
                var cr = new List<KeyValuePair<double, int>>();
                for (int r = 0; r < lst.Count; r += 2)
                    cr.Add(new KeyValuePair<double, int>(lst[r], (int)lst[r + 1]));
                cr.Sort((p, r) => p.Key.CompareTo(r.Key));
                // depth is the winding count below the current voxel centre; a voxel is solid
                // where it is positive.
                int depth = 0, ci = 0;
                for (int k = 0; k < nz; k++)
                {
                    double vz = mn[2] + (k + 0.5) * vox;
                    // Example: a column crossed at z = 1 with +1 and at z = 3 with −1 is solid
                    // only for centres between 1 and 3.
                    while (ci < cr.Count && cr[ci].Key < vz) { depth += cr[ci].Value; ci++; }
                    if (depth > 0) solid[((long)i * ny + j) * nz + k] = true;
                }
            }

        // flood-fill 6-connected solid components
        var label = new int[solid.Length];
        var comps = new List<Comp>();
        var q = new Queue<long>();
        // Breadth-first flood fill over the six face neighbours. Ids are assigned from 1 in scan
        // order.
        for (long s0 = 0; s0 < solid.Length; s0++)
        {
            if (!solid[s0] || label[s0] != 0) continue;
            var c = new Comp();
            comps.Add(c);
            int id = comps.Count;
            c.Id = id;
            label[s0] = id;
            q.Enqueue(s0);
            while (q.Count > 0)
            {
                long v = q.Dequeue();
                c.Voxels++;
                // Decodes the flat index back into (i, j, k), matching the (i·ny + j)·nz + k
                // layout.
                int k = (int)(v % nz), j = (int)(v / nz % ny), i = (int)(v / nz / ny);
                var p = new[] { mn[0] + (i + 0.5) * vox, mn[1] + (j + 0.5) * vox, mn[2] + (k + 0.5) * vox };
                for (int d = 0; d < 3; d++)
                {
                    c.Mn[d] = Math.Min(c.Mn[d], p[d]);
                    c.Mx[d] = Math.Max(c.Mx[d], p[d]);
                }

                if (i > 0) Visit(v - (long)ny * nz, solid, label, id, q);
                if (i < nx - 1) Visit(v + (long)ny * nz, solid, label, id, q);
                if (j > 0) Visit(v - nz, solid, label, id, q);
                if (j < ny - 1) Visit(v + nz, solid, label, id, q);
                if (k > 0) Visit(v - 1, solid, label, id, q);
                if (k < nz - 1) Visit(v + 1, solid, label, id, q);
            }
        }

        grid = new VoxGrid { Mn = mn, H = vox, Nx = nx, Ny = ny, Nz = nz, Label = label };
        // The list is sorted by voxel count, largest first. Ids keep their label values, so a
        // component's list position is not its Id.
        return comps.OrderByDescending(c => c.Voxels).ToList();
    }

    // Label a solid, unlabelled voxel and queue it.
    private static void Visit(long n, bool[] solid, int[] label, int id, Queue<long> q)
    {
        // Only solid, unlabelled cells are taken, so each voxel is queued once.
        if (solid[n] && label[n] == 0)
        {
            label[n] = id;
            q.Enqueue(n);
        }
    }

    /// <summary>A square grid of n pins (or snap pins) of one size, spaced D + 6 mm apart.</summary>
    public static Mesh PinGrid(PinSpec sp, int n)
    {
        // Rows of ceil(√n) pins, filled row by row with centres D + 6 mm apart. Example: n = 5
        // gives 3 columns and 2 rows.
        int cols = (int)Math.Ceiling(Math.Sqrt(n));
        double sp25 = (sp.D + 6) / S;
        var ms = new List<Mesh>();
        for (int k = 0; k < n; k++)
            ms.Add(sp.Kind == "Snap" ? SnapPin(k % cols * sp25, k / cols * sp25, sp) : Pin(k % cols * sp25, k / cols * sp25, sp));
        return Mesh.Merge(ms);
    }
    /// <summary>A snap pin: a chamfered cylinder with two barb rings, its cross-section notched
    /// in towards the axis on both sides so its halves can flex.</summary>
    private static Mesh SnapPin(double cx, double cy, PinSpec sp)
    {
        // The profile, with heights zs and radii rs, has chamfered ends and two barbs of BarbMm
        // over 0.30–0.45 L and 0.55–0.70 L.
        double R = sp.D / 2 / S, L = sp.L / S;
        double cham = Math.Min(0.8, sp.D * 0.12) / S;
        double barb = sp.BarbMm / S;
        double gap = Math.Max(0.45, sp.D * 0.10) / S; // notch width at the rim
        double sd = Math.Max(0.30, 0.15 * sp.D / 2) / S; // notch tip off the axis
        const int seg = 48;
        var zs = new[] { 0, cham, 0.30 * L, 0.38 * L, 0.45 * L, 0.55 * L, 0.62 * L, 0.70 * L, L - cham, L };
        var rs = new[] { R - cham, R, R, R + barb, R, R, R + barb, R, R, R - cham };
        var m = new Mesh();
        // Half the angle the notch takes out of the rim: asin(gap / 2R), limited to asin(0.95).
        double dd = Math.Asin(Math.Min(0.95, gap / 2 / Math.Max(R, 1e-6)));
        int K = 2 * (seg + 1); // two arcs, each followed by its notch point
        var ring = new int[zs.Length][];
        var rim = new double[zs.Length][][];
        for (int ei = 0; ei < zs.Length; ei++)
        {
            ring[ei] = new int[K];
            rim[ei] = new double[K][];
            int kk = 0;
            foreach (int t0 in (int[])[0, 1])
            {
                // The upper arc runs from dd to π−dd and ends at the notch point −sd on the x
                // axis. The lower arc runs from π+dd to 2π−dd and ends at +sd. Each ring is a
                // closed outline through both notches.
                double a0 = dd + t0 * Math.PI, a1 = Math.PI - dd + t0 * Math.PI;
                for (int sgi = 0; sgi < seg; sgi++)
                {
                    double th = a0 + (a1 - a0) * sgi / (seg - 1);
                    rim[ei][kk] = [cx + rs[ei] * Math.Cos(th), cy + rs[ei] * Math.Sin(th), zs[ei]];
                    kk++;
                }

                rim[ei][kk] = [cx + (t0 == 0 ? -sd : sd), cy, zs[ei]];
                kk++;
            }

            for (kk = 0; kk < K; kk++)
                ring[ei][kk] = AddV(m, rim[ei][kk]);
        }

        for (int ei = 0; ei + 1 < zs.Length; ei++)
            for (int k = 0; k < K; k++)
            {
                int kn = (k + 1) % K;
                // The averaged edge direction of this band, turned a quarter turn clockwise. This
                // points outward for the counter-clockwise ring and is the orientation target for
                // AddTri.
                double ox = rim[ei][kn][0] - rim[ei][k][0] + rim[ei + 1][kn][0] - rim[ei + 1][k][0];
                double oy = rim[ei][kn][1] - rim[ei][k][1] + rim[ei + 1][kn][1] - rim[ei + 1][k][1];
                var w = new double[] { oy, -ox, 0 };
                int a = ring[ei][k], b = ring[ei][kn], c = ring[ei + 1][kn], d = ring[ei + 1][k];
                AddTri(m, a, b, c, w, null);
                AddTri(m, a, c, d, w, null);
            }

        // The end caps are fans from a pole on the axis to the notched rings.
        int pole0 = AddV(m, [cx, cy, zs[0]]), pole1 = AddV(m, [cx, cy, zs[^1]]);
        for (int k = 0; k < K; k++)
        {
            int kn = (k + 1) % K;
            AddTri(m, pole0, ring[0][k], ring[0][kn], [0, 0, -1], null);
            AddTri(m, pole1, ring[^1][k], ring[^1][kn], [0, 0, 1], null);
        }

        return m;
    }
    private static Mesh Pin(double cx, double cy, PinSpec sp)
    {
        // Four rings of 48 points: chamfered to R − cham at both ends and full radius between. The
        // chamfer is min(0.8, 0.12·D) mm, e.g. 0.72 mm for D=6.
        double R = sp.D / 2 / S;
        double cham = Math.Min(0.8, sp.D * 0.12) / S;
        double L = sp.L / S;
        var zs = new[] { 0, cham, L - cham, L };
        var rs = new[] { R - cham, R, R, R - cham };
        var m = new Mesh();
        var ring = new int[4][];
        for (int ei = 0; ei < 4; ei++)
        {
            ring[ei] = new int[48];
            for (int k = 0; k < 48; k++)
            {
                double t = 2 * Math.PI * k / 48;
                ring[ei][k] = AddV(m, [cx + rs[ei] * Math.Cos(t), cy + rs[ei] * Math.Sin(t), zs[ei]]);
            }
        }

        // Poles at z = 0 and z = L close both ends with fans. Side walls are oriented away from
        // the axis.
        int pole0 = AddV(m, [cx, cy, 0]), pole1 = AddV(m, [cx, cy, L]);
        for (int ei = 0; ei < 3; ei++)
            for (int k = 0; k < 48; k++)
            {
                int a = ring[ei][k], b = ring[ei][(k + 1) % 48], c = ring[ei + 1][(k + 1) % 48], d = ring[ei + 1][k];
                foreach (var t in new[] { new[] { a, b, c }, new[] { a, c, d } })
                {
                    var cc = G3.Mul(G3.Add(G3.Add(PaintRefs.Vtx(m, t[0]), PaintRefs.Vtx(m, t[1])), PaintRefs.Vtx(m, t[2])), 1.0 / 3);
                    AddTri(m, t[0], t[1], t[2], [cc[0] - cx, cc[1] - cy, 0], null);
                }
            }

        // end caps
        for (int k = 0; k < 48; k++)
        {
            AddTri(m, pole0, ring[0][k], ring[0][(k + 1) % 48], [0, 0, -1], null);
            AddTri(m, pole1, ring[3][k], ring[3][(k + 1) % 48], [0, 0, 1], null);
        }

        return m;
    }

    /// <summary>
    /// An axis-aligned box; faceTags gives each face's paint in the order x0, x1, y0, y1,
    /// z0, z1 (null leaves it unpainted).
    /// </summary>
    public static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1, string[] faceTags = null)
    {
        // Eight corners, bottom face (z0) first, then top face (z1). AddTri orients each triangle
        // to its face normal, so the corner order within a face does not matter.
        var m = new Mesh();
        double[][] v =
        [
            [x0, y0, z0], [x1, y0, z0], [x1, y1, z0], [x0, y1, z0],
            [x0, y0, z1], [x1, y0, z1], [x1, y1, z1], [x0, y1, z1],
        ];
        foreach (var p in v)
        {
            AddV(m, p);
        }

        int[][] faces =
        [
            [0, 3, 7, 4], // x0
            [1, 2, 6, 5], // x1
            [0, 1, 5, 4], // y0
            [3, 2, 6, 7], // y1
            [0, 1, 2, 3], // z0
            [4, 5, 6, 7], // z1
        ];
        double[][] nrm =
        [
            [-1, 0, 0],
            [1, 0, 0],
            [0, -1, 0],
            [0, 1, 0],
            [0, 0, -1],
            [0, 0, 1],
        ];
        for (int fi = 0; fi < 6; fi++)
        {
            var f = faces[fi];
            // A null or short faceTags leaves the remaining faces unpainted.
            string pa = faceTags != null && fi < faceTags.Length ? faceTags[fi] : null;
            AddTri(m, f[0], f[1], f[2], nrm[fi], pa);
            AddTri(m, f[0], f[2], f[3], nrm[fi], pa);
        }

        return m;
    }
    /// <summary>
    /// A cap seam edge in plane coordinates and in 3-D. Tri is the non-cap triangle across the
    /// edge, whose colour is sampled.
    /// </summary>
    private sealed class Seg
    {
        public double ax, ay, bx, by;
        public double[] A3, B3;
        public int Tri;
    }
    /// <summary>Voxel component label one to three voxels off the cap, or 0.</summary>
    private static int LabelNear(VoxGrid g, PlaneFrame F, double u, double v, double d, int dir)
    {
        // Probes 1, 2 and 3 voxel sizes from the cap toward the hole side and returns the first
        // non-zero component label.
        if (g == null) return 0;
        for (int off = 1; off <= 3; off++)
        {
            int lb = g.LabelOf(F.Pt(u, v, d + dir * off * g.H));
            if (lb != 0) return lb;
        }

        return 0;
    }
    /// <summary>
    /// A connector spot in plane coordinates with the size chosen for it. FindPins fills U, V and
    /// Spec.
    /// </summary>
    public class PinPos
    {
        public double U, V;
        public PinSpec Spec;
        public bool PlugOnA, PlugOnB;
        public double ScrewMm;
    }
}
