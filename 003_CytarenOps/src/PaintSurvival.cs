/*
 * Checks that triangle paint survived a cut by comparing per-triangle snapshots with the parts'
 * current paint and with painted source triangles indexed by corner positions. The caller takes
 * Snapshot or SnapshotOther of the parts and builds SourceIndex or OtherIndex from the sources,
 * then calls Check or CheckOther, which walk every triangle and tally a Report. A triangle whose
 * snapshot names a parent (an '@' reference or stored corners) must lie inside that parent and is
 * then sampled at seven points. Settled drops samples too near a boundary in the parent's paint
 * before colors are compared. Check fires the static OnWrong and OnOutside hooks on failures.
 */
using System.Globalization;
using Cytaren.Core;

namespace Cytaren.Ops;

public static class PaintSurvival
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Boundary distance before division by S; for example, S = 0.5 gives a margin of 0.9 in mesh
    /// coordinates.
    /// </summary>
    public const double MarginMm = 0.45;

    public sealed class Report
    {
        public long Kept;
        //triangles cut across, each now painted where the new ones say so
        public long Split;
        //points checked on those
        public long Samples;
        //points near a boundary edge, to paint thickness away
        public long Skipped;

        /// <summary>
        /// Sampled points whose color differs from the parent's, plus kept triangles whose paint no
        /// longer matches the source or the snapshot.
        /// </summary>
        public long Wrong;
        //triangles that had paint and ended without any
        public long Lost;
        //no source triangle matches the one that carries the paint
        public long NotFromSource;
        //does not land where its parent was
        public long OutsideParent;

        /// <summary>
        /// Check sets this to its exact flag, and split triangles are then only position-checked.
        /// Add keeps it true only if every merged report was exact.
        /// </summary>
        public bool Exact = true;
        /// <summary>
        /// Skipped samples never count against Ok.
        /// </summary>
        public bool Ok => Wrong == 0 && Lost == 0 && NotFromSource == 0 && OutsideParent == 0;

        public void Add(Report o)
        {
            Kept += o.Kept; Split += o.Split; Samples += o.Samples; Skipped += o.Skipped;
            Wrong += o.Wrong; Lost += o.Lost; NotFromSource += o.NotFromSource; OutsideParent += o.OutsideParent;
            Exact &= o.Exact;
        }

        public string Text => Say("paint check", "colors", "color boundaries");
        public string OtherText => Say("support and seam paint check", "states", "paint boundaries");

        string Say(string check, string what, string boundaries)
        {
            // with nothing counted and nothing lost there is nothing to report.
            if (Kept + Split == 0 && Lost == 0) return check + ": nothing painted";
            // For example, Kept = 1200 with nothing else gives "paint check: 1,200 painted
            // triangles kept whole, 0 split - 0 wrong".
            string s = string.Format(IC, "{0}: {1:N0} painted triangles kept whole, {2:N0} split", check, Kept, Split);
            if (Split > 0 && Exact) s += string.Format(IC, " ({0:N0} points sampled away from {1})", Samples, boundaries);
            if (!Exact) s += " (split paint simplified to one color per triangle, as the job asks)";
            s += Ok ? " - 0 wrong"
                    : string.Format(IC, " - {0} wrong {1}, {2} lost, {3} not from the source, {4} outside their parent",
                                    Wrong, what, Lost, NotFromSource, OutsideParent);
            return s;
        }
    }

    //which material marks a painted source triangle, keyed by where its corners are
    //so the copies the cutter hands back are matched without caring which index they got
    public sealed class SourceIndex
    {
        readonly System.Collections.Generic.Dictionary<long, string> painted = new();

        /// <summary>
        /// Meshes whose P count differs from NT are ignored. A later triangle at the same corner
        /// positions overwrites an earlier one's entry.
        /// </summary>
        public SourceIndex(System.Collections.Generic.IEnumerable<Mesh> sources)
        {
            foreach (Mesh m in sources) if (m.P.Count == m.NT)
                for (int t = 0; t < m.NT; t++) if (m.P[t] != null) painted[TriKey.Of(m, t)] = m.P[t];
        }

        public int Count => painted.Count;
        public bool TryGet(Mesh m, int t, out string paint) => painted.TryGetValue(TriKey.Of(m, t), out paint);
    }

    public sealed class OtherIndex
    {
        readonly System.Collections.Generic.Dictionary<long, OtherPaint> painted = new();
        /// <summary>
        /// Unlike SourceIndex, this has no length check and reads each triangle through OtherAt.
        /// </summary>
        public OtherIndex(System.Collections.Generic.IEnumerable<Mesh> sources)
        {
            foreach (Mesh m in sources)
                for (int t = 0; t < m.NT; t++) if (m.OtherAt(t) != null) painted[TriKey.Of(m, t)] = m.OtherAt(t);
        }
        public bool TryGet(Mesh m, int t, out OtherPaint paint) => painted.TryGetValue(TriKey.Of(m, t), out paint);
    }

    //the paint each part carries, one entry a triangle
    public static System.Collections.Generic.List<string[]> Snapshot(System.Collections.Generic.List<Mesh> parts)
        => parts.Select(m => { var p = new string[m.NT]; if (m.P.Count == m.NT) for (int t = 0; t < m.NT; t++) p[t] = m.P[t]; return p; }).ToList();

    /// <summary>
    /// Unlike Snapshot, this has no length check: it holds whatever OtherAt gives for each triangle
    /// index.
    /// </summary>
    public static System.Collections.Generic.List<Cytaren.Core.OtherPaint[]> SnapshotOther(
        System.Collections.Generic.List<Mesh> parts)
        => parts.Select(m => Enumerable.Range(0, m.NT).Select(m.OtherAt).ToArray()).ToList();

    /// <summary>
    /// Arguments are the mesh, the triangle index, the snapshot's '@' string, the wanted color and
    /// the color found.
    /// </summary>
    public static Action<Mesh, int, string, int, int> OnWrong;
    public static Action<Mesh, int, string> OnOutside;

    public static Report CheckOther(System.Collections.Generic.List<Mesh> parts,
        System.Collections.Generic.List<OtherPaint[]> before, OtherIndex src, double S)
    {
        var r = new Report();
        // S is floored at 1e-9 so a zero or negative value cannot divide by zero.
        double margin = MarginMm / Math.Max(S, 1e-9);
        for (int v = 0; v < parts.Count; v++)
        {
            Mesh m = parts[v];
            var paint = before[v];
            for (int t = 0; t < m.NT; t++)
            {
                OtherPaint p = paint[t];
                // No snapshot paint is only a failure if the source had paint on a triangle at
                // these exact corners.
                if (p == null) { if (src.TryGet(m, t, out _)) r.Lost++; continue; }
                OtherPaint now = m.OtherAt(t);
                // Without stored corners the triangle was kept whole. It must match the source and
                // still hold the very same OtherPaint object.
                if (p.Corners == null)
                {
                    r.Kept++;
                    if (!src.TryGet(m, t, out OtherPaint mine)) r.NotFromSource++;
                    else if (!ReferenceEquals(now, p) || mine.Supports != p.Supports || mine.Seam != p.Seam) r.Wrong++;
                    continue;
                }

                r.Split++;
                double[] C = p.Corners;
                // Corners stores the parent triangle as nine coordinates, three per corner.
                var pa = new[] { C[0], C[1], C[2] };
                var pb = new[] { C[3], C[4], C[5] };
                var pc = new[] { C[6], C[7], C[8] };
                double[] v0 = PaintRefs.Vtx(m, m.T[3 * t]), v1 = PaintRefs.Vtx(m, m.T[3 * t + 1]), v2 = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                // The centroid tolerance is a small share of the margin; with margin 0.45 it is
                // 0.054 + 1e-6.
                if (!Inside(pa, pb, pc, Centroid(v0, v1, v2), margin * 0.12 + 1e-6)) { r.OutsideParent++; continue; }
                // Each channel is compared on its own against the matching channel now on the
                // triangle, with no callback.
                if (p.Supports != null) Compare(r, p.Supports, pa, pb, pc, now?.Supports, v0, v1, v2, margin, null);
                if (p.Seam != null) Compare(r, p.Seam, pa, pb, pc, now?.Seam, v0, v1, v2, margin, null);
            }
        }
        return r;
    }

    public static Report Check(System.Collections.Generic.List<Mesh> parts,
        System.Collections.Generic.List<string[]> before, SourceIndex src, double S, bool exact)
    {
        var r = new Report { Exact = exact };
        double margin = MarginMm / Math.Max(S, 1e-9);
        for (int v = 0; v < parts.Count; v++)
        {
            Mesh m = parts[v];
            var paint = before[v];
            for (int t = 0; t < m.NT; t++)
            {
                string was = paint[t];
                // Cap and hole triangles are skipped entirely: not counted, not compared.
                bool wasCap = was != null && (was.StartsWith("CAP") || was == "HOLE");
                if (wasCap) continue;
                if (was == null) { if (src.TryGet(m, t, out _)) r.Lost++; continue; }

                if (was[0] == '@')
                {
                    r.Split++;
                    // A snapshot of "@17" reads entry 17 of PaintRefs for the parent's paint
                    // string and its nine corner coordinates.
                    int s = int.Parse(was.AsSpan(1), NumberStyles.Integer, IC);
                    string parentPaint = PaintRefs.Str[s];
                    double[] geo = PaintRefs.Geo[s];
                    var pa = new[] { geo[0], geo[1], geo[2] };
                    var pb = new[] { geo[3], geo[4], geo[5] };
                    var pc = new[] { geo[6], geo[7], geo[8] };
                    double[] v0 = PaintRefs.Vtx(m, m.T[3 * t]), v1 = PaintRefs.Vtx(m, m.T[3 * t + 1]), v2 = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                    // A child whose centroid falls outside its parent is not color-checked.
                    if (!Inside(pa, pb, pc, Centroid(v0, v1, v2), margin * 0.12 + 1e-6)) { r.OutsideParent++; OnOutside?.Invoke(m, t, was); continue; }

                    // When the job simplifies split paint, the colors are expected to differ, so
                    // only the count and position are checked.
                    if (!exact) continue;
                    // The copy gives the closure this iteration's index instead of the shared loop
                    // variable.
                    int tt = t;
                    Compare(r, parentPaint, pa, pb, pc, m.P[t], v0, v1, v2, margin, (want, got) => OnWrong?.Invoke(m, tt, was, want, got));
                    continue;
                }

                r.Kept++;
                if (!src.TryGet(m, t, out string mine)) { r.NotFromSource++; continue; }
                // Wrong if the source's paint differs from the snapshot, or if the triangle's
                // current paint changed since the snapshot.
                if (mine != was || m.P[t] != was) r.Wrong++;
            }
        }
        return r;
    }

    //whether the parent's paint around p is one state for a margin each way, and which
    static bool Settled(Cytaren.Core.PaintNode parent, double[] a, double[] b, double[] c, double[] p, double margin, out int state)
    {
        // Clamping lets a point just outside the parent still read the nearest edge's color.
        Cytaren.Core.PaintGeo.Bary(a, b, c, p, out double x, out double y);
        state = Cytaren.Core.PaintGeo.ColorAt(parent, Clamp(x), Clamp(y));
        // A parent with no Kids is one color throughout, so every point is settled.
        if (parent.Kids == null) return true;

        // t runs along edge ab; across is the in-plane direction perpendicular to it, found from
        // the face normal crossed with t.
        double[] t = G3.Norm(G3.Sub(b, a));
        double[] across = G3.Norm(G3.Cross(G3.Cross(G3.Sub(b, a), G3.Sub(c, a)), t));
        //three points two margins out, turned evenly; paint mixed within them is too near
        var ring = new double[3][];
        for (int side = 0; side < 3; side++)
        {
            // The ring angles come out at 90, 210 and 330 degrees.
            double ang = Math.PI / 2 + side * 2 * Math.PI / 3;
            double rr = 2 * margin;
            double[] q = G3.Add(p, G3.Add(G3.Mul(t, Math.Cos(ang) * rr), G3.Mul(across, Math.Sin(ang) * rr)));
            Cytaren.Core.PaintGeo.Bary(a, b, c, q, out double qx, out double qy);
            ring[side] = new[] { qx, qy };
        }
        if (Cytaren.Core.PaintGeo.Mixed(parent, ring[0], ring[1], ring[2])) return false;

        //twelve directions at half and a full margin
        for (int side = 0; side < 12; side++)
        {
            double ang = side * Math.PI / 6;
            for (int rk = 1; rk <= 2; rk++)
            {
                double rr = margin * rk / 2;
                double[] q = G3.Add(p, G3.Add(G3.Mul(t, Math.Cos(ang) * rr), G3.Mul(across, Math.Sin(ang) * rr)));
                Cytaren.Core.PaintGeo.Bary(a, b, c, q, out double qx, out double qy);
                // Probe points that leave the parent triangle are skipped rather than counted as a
                // change.
                if (qx < 0 || qy < 0 || qx + qy > 1) continue;
                if (Cytaren.Core.PaintGeo.ColorAt(parent, qx, qy) != state) return false;
            }
        }
        // These turn the margin into barycentric steps; for example, |ab| = 10 and margin 0.45
        // give h = 0.045. The 1e-12 floor guards degenerate edges.
        double h = margin / Math.Max(1e-12, Math.Sqrt(G3.Dist2(a, b))), k = margin / Math.Max(1e-12, Math.Sqrt(G3.Dist2(a, c)));
        double ml = margin / Math.Max(1e-12, Math.Sqrt(G3.Dist2(b, c)));
        //steps along each side of the triangle, in its own coordinates
        double[][] side0 = { new[] { h, 0.0 }, new[] { -h, 0.0 }, new[] { 0.0, k }, new[] { 0.0, -k }, new[] { ml, -ml }, new[] { -ml, ml } };
        // Each step is tried at half and at full length, catching boundaries the 3D probes may
        // miss on thin triangles.
        foreach (double rr in new[] { 0.5, 1.0 })
        foreach (var dr in side0)
        {
            double qx = x + rr * dr[0], qy = y + rr * dr[1];
            if (qx < 0 || qy < 0 || qx + qy > 1) continue;
            if (Cytaren.Core.PaintGeo.ColorAt(parent, qx, qy) != state) return false;
        }
        return true;
    }

    static double[] Centroid(double[] a, double[] b, double[] c) =>
        new[] { (a[0] + b[0] + c[0]) / 3, (a[1] + b[1] + c[1]) / 3, (a[2] + b[2] + c[2]) / 3 };

    static bool Inside(double[] a, double[] b, double[] c, double[] p, double tol)
    {
        // The tolerance grows by 1e-7 of the longest side, so large triangles absorb rounding; a
        // side of 10 adds 1e-6.
        double[] q = G3.ClosestPtPointTriangle(p, a, b, c);
        double scale = Math.Sqrt(Math.Max(G3.Dist2(a, b), Math.Max(G3.Dist2(b, c), G3.Dist2(c, a))));
        return Math.Sqrt(G3.Dist2(p, q)) <= tol + 1e-7 * scale;
    }

    static double Clamp(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    //corner weights: centre, toward each corner, toward each side
    static readonly double[][] Points =
    {
        new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }, new[] { 0.6, 0.2, 0.2 }, new[] { 0.2, 0.6, 0.2 }, new[] { 0.2, 0.2, 0.6 },
        new[] { 0.45, 0.45, 0.1 }, new[] { 0.1, 0.45, 0.45 }, new[] { 0.45, 0.1, 0.45 },
    };

    static void Compare(Report r, string parentPaint, double[] pa, double[] pb, double[] pc,
        string now, double[] a3, double[] b3, double[] c3, double margin, Action<int, int> onWrong)
    {
        // The parent's paint is parsed once and reused for all seven samples.
        Cytaren.Core.PaintNode area = Cytaren.Core.PaintGeo.Parse(parentPaint);
        Cytaren.Core.PaintNode now0 = now == null ? null : Cytaren.Core.PaintGeo.Parse(now);
        foreach (double[] pt in Points)
        {
            // The sample is placed on the child in 3D, so Settled can locate it inside the parent.
            double[] p = new[] { pt[0] * a3[0] + pt[1] * b3[0] + pt[2] * c3[0],
                                 pt[0] * a3[1] + pt[1] * b3[1] + pt[2] * c3[1],
                                 pt[0] * a3[2] + pt[1] * b3[2] + pt[2] * c3[2] };
            if (!Settled(area, pa, pb, pc, p, margin, out int want)) { r.Skipped++; continue; }
            r.Samples++;
            // The child's own paint is read at the sample's second and third weights; with no
            // paint now, the color found is 0.
            int got = now0 == null ? 0 : Cytaren.Core.PaintGeo.ColorAt(now0, pt[1], pt[2]);
            if (got != want) { r.Wrong++; onWrong?.Invoke(want, got); }
        }
    }

    //paint lives off the mesh's geometry tables, so two different meshes can spell the same
    //triangle in different letters; name it by where its corners rest instead
    static class TriKey
    {
        //started at the corner that rests lowest, keeping the winding, then mixed alike
        public static long Of(Mesh m, int t)
        {
            // These are offsets into V, three doubles per vertex, not vertex indices.
            int a = 3 * m.T[3 * t], b = 3 * m.T[3 * t + 1], c = 3 * m.T[3 * t + 2];
            // For example, a=(1,0,0), b=(0,5,0), c=(0,2,0) gives b before a and c before b, so
            // first is 2 and the order is c, a, b. On ties the earlier corner is kept.
            int first = Less(m, b, a) ? (Less(m, c, b) ? 2 : 1) : (Less(m, c, a) ? 2 : 0);
            int[] v = first == 0 ? new[] { a, b, c } : first == 1 ? new[] { b, c, a } : new[] { c, a, b };
            System.Collections.Generic.List<double> V = m.V;
            // A fixed nonzero seed, so the key depends only on the nine coordinates in their
            // rotated order.
            ulong h = 11400714819323198485UL;
            foreach (int i in v) { h = Mix(h, V[i]); h = Mix(h, V[i + 1]); h = Mix(h, V[i + 2]); }
            return (long)h;
        }

        static ulong Mix(ulong h, double d)
        {
            // Negative zero is folded into positive zero, so corners that compare equal hash
            // alike.
            long v = (BitConverter.DoubleToInt64Bits(d == 0 ? 0.0 : d) ^ (long)h) * unchecked((long)0xbf58476d1ce4e5b9);
            v = (v ^ (v >>> 31)) * unchecked((long)0x94d049bb133111eb);
            return (ulong)((v ^ (v >>> 29)) + 7146057691288625177L);
        }

        static bool Less(Mesh m, int i, int j)
        {
            System.Collections.Generic.List<double> V = m.V;
            // Corners are ordered by x, then y, then z.
            if (V[i] != V[j]) return V[i] < V[j];
            if (V[i + 1] != V[j + 1]) return V[i + 1] < V[j + 1];
            return V[i + 2] < V[j + 2];
        }
    }
}
