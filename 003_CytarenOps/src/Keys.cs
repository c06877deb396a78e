/*
 * Plans interlocking keys where a model is split by planes, and cuts the pieces with them.
 * PlanFaces pairs the cells on each side of each plane and calls Plan. Plan rasterises both cells'
 * cap triangles in the plane frame, keeps the area they share, and spaces keys along its long
 * direction, alternating which side carries the tab. Split builds each key as a prism extruded
 * from Profile: a tab joined to one half-space and a clearance-widened cut taken out of the other.
 * It then intersects the shell with both half-spaces. Lengths ending in Mm are millimetres, and
 * dividing by S turns them into model units.
 */
using Clipper2Lib;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Interlocking keys along mate caps.
/// </summary>
public static class Keys
{
    /// <summary>
    /// Grid spacing in millimetres; neighbourhood widths in columns below are also counted at this
    /// spacing.
    /// </summary>
    const double SampleMm = 0.5;      // raster sampling step
    /// <summary>
    /// About cos 45°, so a plane within 45° of horizontal counts as level.
    /// </summary>
    const double LevelCut = 0.7071;   // |nz| at or above which a plane counts as level

    /// <summary>Locations for one key group on one cap: overlap of the two parts' cap
    /// faces projected onto the plane, staircased in U.</summary>
    public static List<KeyPos> Plan(List<Mesh> A, List<Mesh> B, int k,
        PlaneFrame F, KeyShape shape, double S, double depthMm, double widthMm,
        double angleDeg, double pitchMm, out bool slideAlongU, out bool touching)
    {
        // Both out flags stay false on every early return; touching becomes true only once a
        // shared raster cell is found.
        slideAlongU = false; touching = false;
        var outKeys = new List<KeyPos>();
        string tag = "CAP:" + k;
        var tA = CapTris(A, tag, F);
        var tB = CapTris(B, tag, F);
        if (tA.Count == 0 || tB.Count == 0) return outKeys;
        // The step is in model units, so S = 2 gives a 0.25-unit grid that is still 0.5 mm.
        double step = SampleMm / S;
        double[] bb = Bounds(tA, tB)!;
        if (bb == null) return outKeys;
        // Cell counts include one extra column so the far edge of the box is covered.
        int nu = (int)Math.Ceiling((bb[2] - bb[0]) / step) + 1;
        int nw = (int)Math.Ceiling((bb[3] - bb[1]) / step) + 1;
        // Cap the raster at forty million cells.
        if ((long)nu * nw > 40_000_000)
        {
            // Widens the step so that area / step² is about 4e7. For example, a 4000×4000 box at
            // step 0.5 would need 8001² cells; the new step is √0.4 ≈ 0.632, giving 6326 per side.
            step = Math.Sqrt((bb[2] - bb[0]) * (bb[3] - bb[1]) / 4e7);
            nu = (int)Math.Ceiling((bb[2] - bb[0]) / step) + 1;
            nw = (int)Math.Ceiling((bb[3] - bb[1]) / step) + 1;
        }
        // A cell is set when its centre lies in any triangle; cells set in both grids are the
        // contact area.
        var KA = Raster(tA, bb, step, nu, nw); var KB = Raster(tB, bb, step, nu, nw);
        var sh = new bool[nu, nw];
        int su0 = nu, su1 = -1, sw0 = nw, sw1 = -1;
        for (int a = 0; a < nu; a++) for (int b = 0; b < nw; b++)
            if (KA[a, b] && KB[a, b]) { sh[a, b] = true;
                su0 = Math.Min(su0, a); su1 = Math.Max(su1, a);
                sw0 = Math.Min(sw0, b); sw1 = Math.Max(sw1, b); }
        // No shared cell means the caps do not overlap in projection, so the pair is not touching.
        if (su1 < 0) return outKeys;
        touching = true;
        // True when the shared area is narrower in U than in W. Keys then run across the narrow U
        // width and are spaced along W.
        slideAlongU = (su1 - su0) < (sw1 - sw0);
        int cnt = slideAlongU ? nw : nu;            // columns perpendicular to the run
        int along = slideAlongU ? nu : nw;
        bool alongU = slideAlongU;
        // Indexes the shared grid as (column along the long direction, cell across it), whichever
        // axis is long.
        Func<int, int, bool> S_ = (i, j) => alongU ? sh[j, i] : sh[i, j];
        double s0 = slideAlongU ? bb[1] : bb[0], w0 = slideAlongU ? bb[0] : bb[1];
        double[] chord = new double[cnt], rLo = new double[cnt], rHi = new double[cnt];
        for (int i = 0; i < cnt; i++)
        {
            int c = 0, lo = -1, hi = -1;
            for (int j = 0; j < along; j++)
                if (S_(i, j)) { c++; if (lo < 0) lo = j; hi = j; }
            // The chord is the overlap width measured across one column, counting only shared
            // cells even if there are gaps.
            chord[i] = c * step;
            // rLo and rHi are the first and last shared cell edges across the column, in plane
            // coordinates. Both are 0 for an empty column.
            rLo[i] = lo >= 0 ? w0 + lo * step : 0;
            rHi[i] = hi >= 0 ? w0 + (hi + 1) * step : 0;
        }
        // Adds a 1.5 mm margin to each side of the key profile. For a 6 mm wide, 8 mm deep spline
        // this is 3.6 + 1.5 = 5.1 mm, so zCol = 11 columns.
        double zKey = KeyHalfWidthMm(shape, depthMm, widthMm, angleDeg) + 1.5;
        int zCol = (int)Math.Ceiling(zKey / SampleMm);
        double bridgeChord = 2;
        // Columns whose overlap is at least 2 mm everywhere within ±zKey.
        var notched = new bool[cnt];
        for (int i = 0; i < cnt; i++)
        {
            bool ok = true;
            for (int d = -zCol; d <= zCol && ok; d++)
            {
                int e = i + d;
                // A column whose window runs past either end fails, so keys never sit within zCol
                // columns of the run ends.
                ok = e >= 0 && e < cnt && chord[e] * S >= bridgeChord;
            }
            notched[i] = ok;
        }
        int tabIdx = 0;
        for (int i = 0; i < cnt;)
        {
            if (!notched[i]) { i++; continue; }
            int lo = i; while (i < cnt && notched[i]) i++;
            int hi = i - 1;
            // The run length is in millimetres, measured between the centres of its first and last
            // columns.
            double len = (hi - lo) * SampleMm;
            double span = 2 * zKey;
            // Keys are spaced at least the pitch apart, and at least the key span plus 4 mm. For
            // example, a 45 mm run with a 20 mm pitch and a 10.2 mm span gives 1 + 2 = 3 keys.
            int nTab = 1 + (int)Math.Floor(len / Math.Max(pitchMm, span + 4));
            for (int t = 0; t < nTab; t++)
            {
                // A single key goes in the middle. Otherwise keys are spread evenly from the first
                // to the last column of the run.
                int cI = nTab == 1 ? (lo + hi) / 2 : lo + (int)Math.Round((hi - lo) * (double)t / (nTab - 1));
                double A0 = double.MaxValue, A1 = double.MinValue, ch = 0; int n2 = 0;
                for (int d = -zCol; d <= zCol; d++)
                {
                    int e = cI + d;
                    // Empty columns in the window are skipped, so the cross extent and mean chord
                    // come only from columns with contact.
                    if (e < 0 || e >= cnt || chord[e] <= 0) continue;
                    A0 = Math.Min(A0, rLo[e]); A1 = Math.Max(A1, rHi[e]); ch += chord[e]; n2++;
                }
                // 1 mm of slack at both run ends.
                outKeys.Add(new KeyPos { A = s0 + (cI + 0.5) * step,
                    S0 = A0 - 1.0 / S, S1 = A1 + 1.0 / S, MeanChord = n2 > 0 ? ch / n2 : 0,
                    TabOnNeg = (tabIdx++ & 1) == 0 });
            }
        }
        return outKeys;
    }

    /// <summary>How far the key profile extends to either side of its run: the neck
    /// half-width or semicircle radius of a spline key, or a dovetail's half-width
    /// plus its angle-derived flare.</summary>
    public static double KeyHalfWidthMm(KeyShape shape, double depthMm,
        double widthMm, double angleDeg)
        => shape == KeyShape.Dovetail
            ? widthMm / 2 + depthMm * Math.Tan(angleDeg * Math.PI / 180)
            : Math.Max(widthMm / 2, HeadRadiusMm(widthMm, depthMm));
    /// <summary>Semicircle radius of a spline key.</summary>
    static double HeadRadiusMm(double neckMm, double depthMm)
        => Math.Min(depthMm * 0.45, neckMm * 0.85);

    /// <summary>Key profile; u runs along the cut line, v = offset into negative.
    /// Spline: semicircle on a neck of width `w`. Dovetail: trapezoid, base
    /// `w`, top widened by tan(angle)·depth per side.</summary>
    public static PathsD Profile(KeyShape shape, double depthMm, double widthMm, double angleDeg)
    {
        var p = new PathsD();
        if (shape == KeyShape.Dovetail)
        {
            // Both shapes start 0.5 mm below the cut line, so the key overlaps the body it is
            // joined to.
            double hw = widthMm / 2, flare = depthMm * Math.Tan(angleDeg * Math.PI / 180);
            p.Add(new PathD(new[] { new PointD(-hw, -0.5), new PointD(hw, -0.5),
                new PointD(hw + flare, depthMm), new PointD(-hw - flare, depthMm) }));
            // The union with no clip paths turns the outline into a single Clipper polygon set.
            return Clip.Union(p, null);
        }
        // The circle centre sits one radius below the full depth, so the head's top reaches
        // exactly depthMm.
        double r = HeadRadiusMm(widthMm, depthMm), cy = depthMm - r, hw2 = widthMm / 2;
        var outline = new PathD(new[] { new PointD(-hw2, -0.5), new PointD(hw2, -0.5),
            new PointD(hw2, cy), new PointD(-hw2, cy) });
        var head = new PathD(); const int seg = 48;
        // The head is drawn as a 48-sided polygon; the neck rectangle overlaps its lower half
        // before the union.
        for (int i = 0; i < seg; i++) { double a = 2 * Math.PI * i / seg;
            head.Add(new PointD(r * Math.Cos(a), cy + r * Math.Sin(a))); }
        p.Add(outline); p.Add(head);
        return Clip.Union(p, null);
    }

    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Keys planned for one cap face between a negative and a positive cell.</summary>
    public sealed class FacePlan
    {
        /// <summary>
        /// Plane is the plane index; CellNeg and CellPos are the cell bitmasks on its negative and
        /// positive sides.
        /// </summary>
        public int Plane, CellNeg, CellPos;
        public bool SlideAlongU;
        public List<KeyPos> Keys = new();
    }

    /// <summary>Plans keys for every cap face shared by cells on either side of each plane.</summary>
    public static List<FacePlan> PlanFaces(SortedDictionary<int, Piece> cells, List<PlaneSpec> planes,
        List<PlaneFrame> frames, JobSettings js, double S)
    {
        var faces = new List<FacePlan>();
        for (int k = 0; k < planes.Count; k++)
        {
            string tag = "CAP:" + k;
            // Bit k of a cell mask gives its side of plane k. Only cells with a printed part
            // painted with this plane's cap tag take part.
            var neg = cells.Values.Where(pc => (pc.Cell & (1 << k)) == 0
                && pc.Parts.Any(p => p.Printed && p.M.P.Contains(tag))).ToList();
            var pos = cells.Values.Where(pc => (pc.Cell & (1 << k)) != 0
                && pc.Parts.Any(p => p.Printed && p.M.P.Contains(tag))).ToList();
            foreach (var A in neg) foreach (var B in pos)
            {
                var keys = Plan(A.PrintedMeshes, B.PrintedMeshes, k, frames[k], js.KeyShape, S,
                        js.KeyDepth, js.KeyWidth, js.KeyAngleDeg, js.KeyPitchMm,
                        out bool along, out bool touching);
                // Plan still runs for local cuts, so the touching flag still decides whether the
                // face is recorded.
                if (planes[k].Local) keys.Clear();      // LOCAL cut: no keys
                // On a level plane, the FullProjectRules option puts every tab on one side: the
                // negative piece when the normal points up, otherwise the positive piece.
                if (js.FullProjectRules && Math.Abs(frames[k].N[2]) >= LevelCut)
                    foreach (var kp in keys) kp.TabOnNeg = frames[k].N[2] > 0;
                // Faces with contact are kept even when they have no keys; Split skips those.
                if (touching)
                    faces.Add(new FacePlan { Plane = k, CellNeg = A.Cell, CellPos = B.Cell,
                        Keys = keys, SlideAlongU = along });
            }
        }
        return faces;
    }

    /// <summary>
    /// Splits a shell along plane k into negative and positive pieces, adding key tabs
    /// to one side and clearance cuts to the other.
    /// </summary>
    public static void Split(Mesh shell, int k, List<FacePlan> faces, List<PlaneSpec> planes,
        List<PlaneFrame> frames, KeyShape shape, double S, double depthMm, double widthMm,
        double angleDeg, double clearanceMm, out Mesh neg, out Mesh pos,
        Solid.TraceStats? trace = null)
    {
        var F = frames[k];
        shell.BBox(out var bmin, out var bmax);
        var center = new[] { (bmin[0] + bmax[0]) / 2, (bmin[1] + bmax[1]) / 2, (bmin[2] + bmax[2]) / 2 };
        // The half-space boxes are sized by the shell's diagonal plus 10 mm, so they always
        // enclose the whole shell.
        double R = Math.Sqrt(G3.Dist2(bmin, bmax)) + 10 / S;
        string tag = "CAP:" + k;
        var profile = Profile(shape, depthMm, widthMm, angleDeg);
        var hole = Clip.Offset(profile, clearanceMm, true);
        // Everything returned by Keep is disposed in the finally block, even when a solid
        // operation throws.
        var disp = new List<Solid>();   // every solid made here is disposed at the end
        Solid Keep(Solid s) { disp.Add(s); return s; }
        try
        {
            // Each half-space box carries the cap tag, so the new cut faces can be found by it
            // later.
            var halfNeg = Keep(Halfspace(F, false, center, R, tag));
            var halfPos = Keep(Halfspace(F, true, center, R, tag));
            var tabsN = new List<Solid>(); var cutsN = new List<Solid>();
            var cutsP = new List<Solid>(); var tabsP = new List<Solid>();

            foreach (var face in faces)
            {
                if (face.Keys.Count == 0) continue;
                // The box is pulled back 0.05 mm from each other plane, so a key stays inside the
                // negative cell and does not cross neighbouring cut planes.
                var recessN = new List<Solid>();    // the negative cell's extent across the other planes
                for (int d = 0; d < planes.Count; d++)
                    if (d != k && planes[d].Applies(face.CellNeg))
                        recessN.Add(Keep(Halfspace(frames[d], (face.CellNeg & (1 << d)) != 0, center, R, "HOLE", 0.05 / S)));
                Solid? roomN = recessN.Count > 0 ? Keep(Solid.Batch(recessN, Solid.Op.Intersect)) : null;
                foreach (var key in face.Keys)
                {
                    var group = Keep(Prism(F, key, face.SlideAlongU, profile, S, 0, 0));
                    // The cut uses the widened profile and is extended by the clearance at both
                    // ends, so the tab fits inside it with a gap all round.
                    var cut = Keep(Prism(F, key, face.SlideAlongU, hole, S, clearanceMm / S, clearanceMm / S));
                    if (roomN != null)
                    {
                        group = Keep(group.Intersect(roomN));
                        cut = Keep(cut.Intersect(roomN));
                    }
                    // The tab joins its owner's half-space and the matching cut is removed from
                    // the other one.
                    if (key.TabOnNeg) { tabsN.Add(group); cutsP.Add(cut); }
                    else { tabsP.Add(group); cutsN.Add(cut); }
                    key.Made = true;
                }
            }

            Solid Shape(Solid h, List<Solid> add, List<Solid> sub)
            {
                var s = h;
                if (add.Count > 0) s = Keep(Solid.Batch(new[] { s }.Concat(add).ToList(), Solid.Op.Union));
                // All cuts are joined first and subtracted in one step; the joined solid is
                // disposed here and not kept.
                if (sub.Count > 0) { using var bad = Solid.Batch(sub, Solid.Op.Union); s = Keep(s.Minus(bad)); }
                return s;
            }
            var N = Shape(halfNeg, tabsN, cutsN);
            var P = Shape(halfPos, tabsP, cutsP);

            var shellS = Keep(Solid.FromMesh(shell));
            using (var nSol = shellS.Intersect(N))
            {
                neg = nSol.IsEmpty ? new Mesh() : nSol.ToMesh();
                // Tally must follow the intersection directly, since it reads Solid.LastTrace,
                // which the next operation replaces.
                Tally(trace, nSol.IsEmpty);
            }
            using (var pSol = shellS.Intersect(P))
            {
                pos = pSol.IsEmpty ? new Mesh() : pSol.ToMesh();
                Tally(trace, pSol.IsEmpty);
            }
            var pts = Points(shell);
            // Edges shorter than 1e-5 are collapsed, given the original shell's vertex positions.
            neg.CollapseShortEdges(1e-5, pts);
            pos.CollapseShortEdges(1e-5, pts);
        }
        finally
        {
            foreach (var s in disp) s.Dispose();
        }
    }

    /// <summary>
    /// Returns the distinct vertex positions of a mesh as exact coordinate triples; repeated
    /// positions appear once.
    /// </summary>
    public static HashSet<(double, double, double)> Points(Mesh m)
    {
        var set = new HashSet<(double, double, double)>();
        for (int i = 0; i < m.NV; i++) set.Add((m.V[3 * i], m.V[3 * i + 1], m.V[3 * i + 2]));
        return set;
    }

    static void Tally(Solid.TraceStats? into, bool empty)
    {
        // Adds the counts from the most recent solid operation to the running total. It does
        // nothing when there is no total, the result is empty, or no trace was recorded.
        if (into == null || empty || Solid.LastTrace == null) return;
        into.Kept += Solid.LastTrace.Kept; into.Split += Solid.LastTrace.Split;
        into.Tool += Solid.LastTrace.Tool; into.Unknown += Solid.LastTrace.Unknown;
        into.Retraced += Solid.LastTrace.Retraced; into.Unmatched += Solid.LastTrace.Unmatched;
    }

    static Solid Halfspace(PlaneFrame F, bool positive, double[] center, double R, string paint, double inset = 0)
    {
        // Builds a box in the frame's (U, W, N) coordinates, 2R wide around the projected centre
        // and extending R from the offset plane, then rotates it into model space.
        double pu = F.Pu(center), pv = F.Pv(center);
        // A positive inset moves the plane into the chosen side, so the half-space shrinks by that
        // amount.
        double d = positive ? F.D + inset : F.D - inset;
        using var box = Solid.Box(pu - R, pv - R, positive ? d : d - R, pu + R, pv + R,
            positive ? d + R : d, paint);
        return box.Transform(new[] { F.U[0], F.U[1], F.U[2], F.W[0], F.W[1], F.W[2], F.N[0], F.N[1], F.N[2], 0, 0, 0 });
    }
    static Solid Prism(PlaneFrame F, KeyPos key, bool slideAlongU, PathsD outline, double S, double before, double after)
    {
        double[] ax = slideAlongU ? F.W : F.U, cross = slideAlongU ? F.U : F.W;
        // The profile's v axis points from the tab's owner into the other piece: +N when the tab
        // is on the negative side.
        double[] ny = key.TabOnNeg ? F.N : G3.Mul(F.N, -1);
        // Flipping the symmetric profile's x axis leaves its shape alone but keeps the transform
        // from mirroring the extruded solid.
        if (G3.Dot(G3.Cross(ax, ny), cross) < 0) ax = G3.Mul(ax, -1);  // keep the frame right-handed
        // The extrusion starts at S0 on the slide axis and sits at A on the other axis, on the
        // plane.
        double along = slideAlongU ? key.S0 : key.A, across = slideAlongU ? key.A : key.S0;
        var org = F.Pt(along, across, F.D);
        // The origin is moved back by 'before' along the extrusion axis, and the length grows by
        // before + after.
        double z = -before;
        double span = key.S1 - key.S0 + before + after;
        // Profile points are in millimetres and are divided by S to get model units before
        // extrusion.
        using var blank = Solid.Extrude(outline.Select(path => path.SelectMany(pt => new[] { pt.x / S, pt.y / S }).ToArray()).ToList(),
            span, "HOLE", false);
        return blank.Transform(new[] { ax[0], ax[1], ax[2], ny[0], ny[1], ny[2], cross[0], cross[1], cross[2],
            org[0] + cross[0] * z, org[1] + cross[1] * z, org[2] + cross[2] * z });
    }

    // ---- projection helpers -------------------------------------------------

    sealed class Tri2 { public double ax, ay, bx, by, cx, cy; }

    static List<Tri2> CapTris(List<Mesh> parts, string tag, PlaneFrame F)
    {
        var list = new List<Tri2>();
        foreach (var m in parts)
        {
            // Meshes whose paint list does not match their triangle count are skipped, since the
            // tags cannot be matched to triangles.
            if (m.P.Count != m.NT) continue;
            for (int t = 0; t < m.NT; t++)
            {
                if (m.P[t] != tag) continue;
                var a = PaintRefs.Vtx(m, m.T[3 * t]); var b = PaintRefs.Vtx(m, m.T[3 * t + 1]); var c = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                list.Add(new Tri2 { ax=F.Pu(a), ay=F.Pv(a), bx=F.Pu(b), by=F.Pv(b), cx=F.Pu(c), cy=F.Pv(c) });
            }
        }
        return list;
    }
    static double[]? Bounds(List<Tri2> a, List<Tri2> b)
    {
        // Callers must pass non-empty lists, because Min and Max throw on an empty sequence.
        var B = new[]{ a.Min(t=>Math.Min(t.ax,Math.Min(t.bx,t.cx))), a.Min(t=>Math.Min(t.ay,Math.Min(t.by,t.cy))),
                       a.Max(t=>Math.Max(t.ax,Math.Max(t.bx,t.cx))), a.Max(t=>Math.Max(t.ay,Math.Max(t.by,t.cy))) };
        var C = new[]{ b.Min(t=>Math.Min(t.ax,Math.Min(t.bx,t.cx))), b.Min(t=>Math.Min(t.ay,Math.Min(t.by,t.cy))),
                       b.Max(t=>Math.Max(t.ax,Math.Max(t.bx,t.cx))), b.Max(t=>Math.Max(t.ay,Math.Max(t.by,t.cy))) };
        var R = new[]{ Math.Max(B[0],C[0]), Math.Max(B[1],C[1]), Math.Min(B[2],C[2]), Math.Min(B[3],C[3]) };
        // Returns [uMin, vMin, uMax, vMax] for the overlap of the two boxes, or null when the
        // overlap has no area.
        return R[0] < R[2] && R[1] < R[3] ? R : null;
    }
    static bool[,] Raster(List<Tri2> tris, double[] bb, double step, int nu, int nw)
    {
        var o = new bool[nu, nw];
        foreach (var t in tris)
        {
            // Only cells inside the triangle's bounding box, clamped to the grid, are tested.
            int i0 = Math.Max(0, (int)Math.Floor((Math.Min(t.ax, Math.Min(t.bx, t.cx)) - bb[0]) / step));
            int i1 = Math.Min(nu - 1, (int)Math.Ceiling((Math.Max(t.ax, Math.Max(t.bx, t.cx)) - bb[0]) / step));
            int j0 = Math.Max(0, (int)Math.Floor((Math.Min(t.ay, Math.Min(t.by, t.cy)) - bb[1]) / step));
            int j1 = Math.Min(nw - 1, (int)Math.Ceiling((Math.Max(t.ay, Math.Max(t.by, t.cy)) - bb[1]) / step));
            for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
            {
                // A cell already set by an earlier triangle is not tested again.
                if (o[i, j]) continue;
                double x = bb[0] + (i + 0.5) * step, y = bb[1] + (j + 0.5) * step;
                double d1 = (x - t.bx) * (t.ay - t.by) - (t.ax - t.bx) * (y - t.by);
                double d2 = (x - t.cx) * (t.by - t.cy) - (t.bx - t.cx) * (y - t.cy);
                double d3 = (x - t.ax) * (t.cy - t.ay) - (t.cx - t.ax) * (y - t.ay);
                bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0, hasPos = d1 > 0 || d2 > 0 || d3 > 0;
                // The centre is inside or on an edge when the three edge cross products do not
                // take both signs; this works with either winding.
                if (!(hasNeg && hasPos)) o[i, j] = true;
            }
        }
        return o;
    }
}
