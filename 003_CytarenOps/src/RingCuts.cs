/*
 * Plans how one cutting plane divides a set of mesh shells, including which closed sections
 * ("rings") it cuts and which side each piece of surface ends up on. Earlier planes are first
 * replayed through Apply (or SeamCuts) to get the pieces plane k meets, each tagged with a bit set
 * of the planes whose positive side it lies on. Plan splits each piece, groups section outlines
 * into rings per cell, marks small ones minor and picks rings near the requested points.
 * DecideCell then runs union-find over node ids to give every surface component a side, so that
 * only the cut rings separate the halves. Its ShellPlan flip arrays are read back by Apply, in
 * component order, when the real split happens; Caught is a separate check on whether the two
 * halves collide when pulled apart along the normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public static class RingCuts
{
    /// <summary>
    /// TipReachMm and TipAreaMm2 are compared after scaling by S (lengths by S, areas by S²);
    /// TipOfBiggest is a fraction of the largest ring area in the same cell.
    /// </summary>
    private const double TipReachMm = 10, TipAreaMm2 = 500, TipOfBiggest = 0.1;
    /// <summary>
    /// Sets a sampling stride of NT / MaxSamples, at least 1, in FindContacts and InTheWay; for
    /// example 10000 triangles give step 2 and 5000 samples, while 3999 triangles give step 1.
    /// </summary>
    private const int MaxSamples = 4000;

    // Plans plane k against the pieces the planes before it leave; loops are thinned for transfer.
    public static RingPlan Analyze(Workspace ws, SrcObject so, List<PlaneSpec> planes, int k, double S)
    {
        // ForCutting is applied to every plane before frames are built, so WorkBefore and Plan
        // both see the same converted planes.
        planes = planes.Select(p => p.ForCutting()).ToList();
        var frames = CutPipeline.Frames(ws, so, planes);
        var work = WorkBefore(ws, so, planes, frames, k, S);
        // Only pieces whose bit set plane k applies to are planned; the rest are ignored here.
        var rings = Plan(planes[k], frames[k], work.Where(w => planes[k].Applies(w.Value)).ToList(), S);
        // The per-shell decisions are dropped, so callers of Analyze get ring data but For then
        // returns a plain split for every shell.
        rings.Shells.Clear();
        foreach (var ri in rings.Rings)
            foreach (var lp in ri.Loops)
                lp.Xyz = Thin(lp.Xyz, 720);
        return rings;
    }

    internal static List<KeyValuePair<Mesh, int>> WorkBefore(Workspace ws, SrcObject so,
        List<PlaneSpec> planes, List<PlaneFrame> frames, int k, double S)
    {
        // Every shell of every component starts in cell 0, meaning it is on the positive side of
        // no plane yet.
        var work = so.Comps.SelectMany(c => ws.PartShells(c))
            .Select(sh => new KeyValuePair<Mesh, int>(sh, 0)).ToList();
        for (int j = 0; j < k; j++) {
            var pl = planes[j];
            // Each earlier plane is applied in order, so plane j sees the pieces planes 0..j-1
            // produced; a plane with no ring points gets a null plan and Apply falls back to plain
            // bounding-box tests and splits.
            if (pl.Seam != null)
                work = SeamCuts.Plan(pl, frames[j], j, work.Where(w => pl.Applies(w.Value)).ToList(), S)
                               .Apply(work, pl, j);
            else
                work = Apply(work, pl, frames[j], j,
                    pl.Rings != null ? Plan(pl, frames[j], work.Where(w => pl.Applies(w.Value)).ToList(), S) : null);
        }
        return work;
    }

    internal static List<KeyValuePair<Mesh, int>> Apply(List<KeyValuePair<Mesh, int>> work,
        PlaneSpec pl, PlaneFrame F, int k, RingPlan? rings)
    {
        var nw = new List<KeyValuePair<Mesh, int>>();
        double lo = 0, hi = 0;
        foreach (var w in work) {
            // The piece is passed through unchanged, keeping its bit set.
            if (!pl.Applies(w.Value)) { nw.Add(w); continue; }      // the next plane still sees this piece, whole
            // For a shell the plan did not decide, For yields a default ShellPlan (not whole, no
            // flips), so with a plan present it is always sent to Split, even when it lies on one
            // side.
            var r = rings != null ? rings.For(w.Key) : new ShellPlan();
            if (r.Whole) {
                // Setting bit k records the positive side; for example Value 0b01 with k = 1
                // becomes 0b11.
                nw.Add(r.WholePos
                    ? new KeyValuePair<Mesh, int>(w.Key, w.Value | (1 << k))
                    : w);
                continue;
            }
            w.Key.BBox(out var mn, out var mx);
            F.Range(mn, mx, ref lo, ref hi);
            // The box shortcut is taken only without a plan; a box touching the plane from below,
            // hi == D, counts as wholly negative.
            if (rings == null && hi <= F.D) { nw.Add(w); continue; }
            if (rings == null && lo >= F.D) {
                nw.Add(new KeyValuePair<Mesh, int>(w.Key, w.Value | (1 << k)));
                continue;
            }
            // The callback hands out flip decisions in the order Split reports components on each
            // side, so FlipPos and FlipNeg must be indexed in the same component order the probe
            // produced in Plan.
            int nextPos = 0, nextNeg = 0;
            var split = Cutter.Split(w.Key, F.N, F.D, true, $"CAP:{k}",
                r.FlipPos == null ? null : ((isPos, tris, V) =>
                    isPos ? r.FlipPos![nextPos++] : r.FlipNeg![nextNeg++]),
                null);
            // An empty half is dropped; the negative half keeps the cell, and the positive half
            // gains bit k.
            if (split.Neg.NT > 0) nw.Add(new KeyValuePair<Mesh, int>(split.Neg, w.Value));
            if (split.Pos.NT > 0) nw.Add(new KeyValuePair<Mesh, int>(split.Pos, w.Value | (1 << k)));
        }
        return nw;
    }

    private static double[] Thin(double[] xyz, int maxPoints)
    {
        int n = xyz.Length / 3;
        if (n <= maxPoints) return xyz;
        var o = new double[3 * maxPoints];
        for (int q = 0; q < maxPoints; q++) {
            // The long cast keeps q * n from overflowing; for n = 1000 and 720 points, q = 719
            // picks point 998.
            int id = (int)((long)q * n / maxPoints);
            for (int a = 0; a < 3; a++) o[3 * q + a] = xyz[3 * id + a];
        }
        return o;
    }

    // `work` is pairs of a piece and the bit set of planes whose positive side it lies on.
    public static RingPlan Plan(PlaneSpec pl, PlaneFrame F, List<KeyValuePair<Mesh, int>> work, double S = 1)
    {
        var plan = new RingPlan();
        var items = new List<Item>();
        var nodes = new List<Node>();
        double lo = 0, hi = 0;
        // Each piece becomes an Item plus one whole node, or one node per connected component on
        // each side of the plane.
        foreach (var w in work) {
            var it = new Item { M = w.Key, Cell = w.Value };
            items.Add(it);
            w.Key.BBox(out var mn, out var mx);
            F.Range(mn, mx, ref lo, ref hi);
            // The piece's box range along the normal is tested against D; a piece that only
            // touches the plane is treated as lying wholly on one side.
            if (hi <= F.D || lo >= F.D)
                it.WholeNode = AddWhole(nodes, it, lo >= F.D, mn, mx);
            else {
                it.P = new SectionProbe();
                it.R = Cutter.Split(w.Key, F.N, F.D, true, "CAP", null, it.P);
                // Without section loops, a piece with triangles on both sides is Open and gets no
                // node; one with a single non-empty side lands whole there.
                if (it.P.LoopPos == null) {
                    if (it.R.Neg.NT > 0 && it.R.Pos.NT > 0)
                        it.Open = true;
                    else                                    // only one side got anything: lands whole
                        it.WholeNode = AddWhole(nodes, it, it.R.Pos.NT > 0, mn, mx);
                } else {
                    // Node arrays are indexed by the probe's component index on each side, which
                    // LoopPos/LoopNeg and PosTri/NegTri also use.
                    it.PosNode = it.P.Pos.Select((tris, c) => AddSurface(nodes, it, true, c, tris, F)).ToArray();
                    it.NegNode = it.P.Neg.Select((tris, c) => AddSurface(nodes, it, false, c, tris, F)).ToArray();
                }
            }
        }

        // Rings are found per cell.
        var cells = items.GroupBy(i => i.Cell).OrderBy(g => g.Key).ToList();
        // Maps each cell's bit set to its rings, largest area first.
        var rings = new Dictionary<int, List<Ring>>();
        foreach (var cg in cells) {
            var cr = FindRings(cg.ToList(), nodes);
            MarkMinor(cr, nodes, S);
            rings[cg.Key] = cr;
        }

        // Major rings are numbered first, minor ones after.
        foreach (var r in rings.Values.SelectMany(l => l).Where(r => !r.Info.Minor)
                       .Concat(rings.Values.SelectMany(l => l).Where(r => r.Info.Minor))) {
            // Index is the ring's position in plan.Rings: every major ring of every cell in
            // ascending cell order, then every minor ring.
            r.Info.Index = plan.Rings.Count;
            plan.Rings.Add(r.Info);
        }
        // Without ring points every ring is picked; otherwise each point picks the single nearest
        // candidate, so two points can pick the same ring and a ring nobody picks stays unpicked.
        if (pl.Rings == null)
            foreach (var i in plan.Rings) i.Picked = true;
        else {
            var pick = rings.Values.SelectMany(l => l)
                .Where(r => !pl.RingsAlongLine || !r.Info.Minor).ToList();
            foreach (var pt in pl.Rings) {
                Ring? best = null;
                double bd = double.MaxValue;
                foreach (var r in pick) {
                    var d = DistanceTo(r, pt, F);
                    if (d < bd) { bd = d; best = r; }
                }
                if (best != null) best.Info.Picked = true;
            }
        }

        // The contact distance is 0.02 divided by S; with S = 1 it is 0.02, with S = 10 it is
        // 0.002.
        foreach (var cg in cells)
            DecideCell(cg.ToList(), rings[cg.Key], nodes, plan, 0.02 / Math.Max(S, 1e-9));

        // Boxes gather every node by the side DecideCell chose, not by the side it was cut on; a
        // box stays null if no node lands on that side.
        foreach (var n in nodes) {
            double[] b;
            if (!n.Side) b = plan.NegBox ??= new[] { 1e30, 1e30, 1e30, -1e30, -1e30, -1e30 };
            else b = plan.PosBox ??= new[] { 1e30, 1e30, 1e30, -1e30, -1e30, -1e30 };
            for (int k = 0; k < 3; k++) {
                b[k] = Math.Min(b[k], n.Mn[k]);
                b[3 + k] = Math.Max(b[3 + k], n.Mx[k]);
            }
            // Counts nodes sent across the plane from the side they lie on.
            if (n.Side != n.IsPos) plan.Moved++;
        }
        return plan;
    }

    private static int AddWhole(List<Node> nodes, Item it, bool isPos, double[] mn, double[] mx)
    {
        // A whole node's box is the shell's own box and its area is the shell's full surface area.
        var nd = new Node { Id = nodes.Count, It = it, IsPos = isPos, Mn = mn, Mx = mx, Area = it.M.SurfaceArea() };
        nodes.Add(nd);
        return nd.Id;
    }

    // Flags specks (under 1 mm² at scale) and small tips: rings whose sides touch no other ring
    // and reach no farther than TipReachMm from the plane.
    private static void MarkMinor(List<Ring> rings, List<Node> nodes, double S)
    {
        if (rings.Count == 0) return;
        // ringsAt counts how many rings of this cell each node borders; a count of 1 means the
        // node touches no other ring.
        var ringsAt = new Dictionary<int, int>();
        foreach (var r in rings)
            foreach (int id in r.Neg.Concat(r.Pos)) {
                ringsAt.TryGetValue(id, out int cnt);
                ringsAt[id] = cnt + 1;
            }
        double biggest = rings.Max(r => r.Info.Area);
        foreach (var r in rings) {
            // With S = 2, a ring of area 0.2 scales to 0.8 mm² and is a speck; one of area 30 with
            // the largest ring at 1000 scales to 120 mm², which is under 500 and under 0.1 × 1000,
            // so it is tested as a tip.
            r.Info.Speck = r.Info.Area * S * S < 1;
            if (r.Info.Speck || r.Info.Area * S * S > TipAreaMm2 || r.Info.Area > TipOfBiggest * biggest) continue;
            // A side is a tip when every node on it borders only this ring and its farthest point
            // lies within TipReachMm of the plane; either side qualifying is enough.
            Func<List<int>, bool> tip = side =>
                side.All(n => ringsAt[n] == 1) && side.Max(n => nodes[n].Reach) * S <= TipReachMm;
            r.Info.Tip = tip(r.Neg) || tip(r.Pos);
        }
    }

    private static int AddSurface(List<Node> nodes, Item it, bool isPos, int comp, List<int> tris, PlaneFrame F)
    {
        var nd = new Node { Id = nodes.Count, It = it, IsPos = isPos, Comp = comp };
        var V = it.P.V;
        // tris holds vertex indices in threes; V is a flat xyz array, so vertex i starts at 3 * i.
        for (int t = 0; t < tris.Count; t += 3) {
            int a = 3 * tris[t], b = 3 * tris[t + 1], c = 3 * tris[t + 2];
            for (int d = 0; d < 3; d++) {
                nd.Mn[d] = Math.Min(nd.Mn[d], Math.Min(V[a + d], Math.Min(V[b + d], V[c + d])));
                nd.Mx[d] = Math.Max(nd.Mx[d], Math.Max(V[a + d], Math.Max(V[b + d], V[c + d])));
            }
            double ux = V[b] - V[a], uy = V[b + 1] - V[a + 1], uz = V[b + 2] - V[a + 2];
            double wx = V[c] - V[a], wy = V[c + 1] - V[a + 1], wz = V[c + 2] - V[a + 2];
            double cx = uy * wz - uz * wy, cy = uz * wx - ux * wz, cz = ux * wy - uy * wx;
            // Each triangle adds half the length of the cross product of two edges, its area.
            nd.Area += 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
            // Reach is the largest distance of any vertex of the component from the plane,
            // measured as |H - D|.
            nd.Reach = Math.Max(nd.Reach, Math.Max(Math.Abs(F.H(V[a], V[a + 1], V[a + 2]) - F.D),
                Math.Max(Math.Abs(F.H(V[b], V[b + 1], V[b + 2]) - F.D), Math.Abs(F.H(V[c], V[c + 1], V[c + 2]) - F.D))));
        }
        nodes.Add(nd);
        return nd.Id;
    }

    // Section islands of different shells that overlap in the plane form one ring; biggest first.
    private static List<Ring> FindRings(List<Item> items, List<Node> nodes)
    {
        var islands = new List<Island>();
        // Whole and Open pieces have no polygons and contribute no islands.
        foreach (var it in items.Where(i => i.P != null && i.P.Polys != null)) {
            var P = it.P;
            var byPoly = new Dictionary<int, Island>();
            for (int j = 0; j < P.Polys.Length; j++)
                if (P.IsOuter[j]) {
                    var isl = new Island { It = it, Outer = j, Box = Box(P.Polys[j]), Area = Math.Abs(P.Area[j]) };
                    byPoly[j] = isl;
                    islands.Add(isl);
                }
            // Holes are attached in a second pass so that the parent island already exists; each
            // hole's area is taken off its island.
            for (int j = 0; j < P.Polys.Length; j++)
                if (!P.IsOuter[j]) {
                    byPoly[P.Parent[j]].Holes.Add(j);
                    byPoly[P.Parent[j]].Area -= Math.Abs(P.Area[j]);
                }
        }

        var uf = Enumerable.Range(0, islands.Count).ToArray();
        for (int i = 0; i < islands.Count; i++)
            for (int j = i + 1; j < islands.Count; j++)
                if (islands[i].It != islands[j].It && Overlap(islands[i], islands[j]))
                    uf[Find(uf, j)] = Find(uf, i);

        var found = new List<Ring>();
        var byRoot = new Dictionary<int, Ring>();
        for (int i = 0; i < islands.Count; i++) {
            var isl = islands[i];
            int root = Find(uf, i);
            if (!byRoot.TryGetValue(root, out var ring)) {
                ring = new Ring { Info = new RingInfo { Cell = isl.It.Cell } };
                byRoot[root] = ring;
                found.Add(ring);
            }
            ring.Islands.Add(isl);
            ring.Info.Area += isl.Area;
            var owner = isl.It;
            var P = owner.P;
            // Every loop of the island, outer and holes, adds its 3D points and links the ring to
            // the node on each side bounded by that loop.
            foreach (int v in new[] { isl.Outer }.Concat(isl.Holes)) {
                ring.Info.Loops.Add(new RingLoop { Xyz = P.Loops3D[v], Hole = v != isl.Outer });
                int neg = owner.NegNode![P.LoopNeg[v]];
                int pos = owner.PosNode![P.LoopPos[v]];
                if (!ring.Neg.Contains(neg)) ring.Neg.Add(neg);
                if (!ring.Pos.Contains(pos)) ring.Pos.Add(pos);
                // Looped nodes are later used as hosts by JoinCavities.
                nodes[neg].Looped = true;
                nodes[pos].Looped = true;
            }
        }
        foreach (var ring in found) {
            // The ring's center is an interior point of its largest island.
            var biggest = ring.Islands.OrderByDescending(x => x.Area).First();
            ring.Info.Center = InsidePoint(biggest);
        }
        return found.OrderByDescending(r => r.Info.Area).ToList();
    }

    private static int Find(int[] p, int x)
    {
        // Path halving: each step points x at its grandparent, shortening later searches.
        while (p[x] != x) {
            p[x] = p[p[x]];
            x = p[x];
        }
        return x;
    }

    private static double[] Box(double[] poly)
    {
        // Returns [minX, minY, maxX, maxY] of a flat xy polygon in plane coordinates.
        var b = new[] { 1e30, 1e30, -1e30, -1e30 };
        for (int i = 0; i < poly.Length; i += 2) {
            b[0] = Math.Min(b[0], poly[i]);
            b[1] = Math.Min(b[1], poly[i + 1]);
            b[2] = Math.Max(b[2], poly[i]);
            b[3] = Math.Max(b[3], poly[i + 1]);
        }
        return b;
    }

    private static bool InIsland(Island isl, double x, double y)
    {
        var P = isl.It.P;
        // A point counts as in the island when it is inside the outer polygon and inside no hole.
        if (!Cutter.PointInPoly(P.Polys[isl.Outer], x, y)) return false;
        foreach (int h in isl.Holes)
            if (Cutter.PointInPoly(P.Polys[h], x, y)) return false;
        return true;
    }

    private static bool Overlap(Island a, Island b)
    {
        // Boxes that do not overlap reject at once; otherwise outline points of each island are
        // tested inside the other.
        if (a.Box[0] > b.Box[2] || b.Box[0] > a.Box[2] || a.Box[1] > b.Box[3] || b.Box[1] > a.Box[3]) return false;
        return AnyInside(a, b) || AnyInside(b, a);
    }

    // Samples up to about 256 points of a's outline against b.
    private static bool AnyInside(Island a, Island b)
    {
        var poly = a.It.P.Polys[a.Outer];
        int n = poly.Length / 2;
        // The stride is n / 256, at least 1; a 100-point outline is tested at every point, a
        // 600-point one at every second point.
        int step = Math.Max(1, n / 256);
        for (int i = 0; i < n; i += step)
            if (InIsland(b, poly[2 * i], poly[2 * i + 1])) return true;
        return false;
    }

    // The middle of the widest span along a few horizontal scan lines, lifted back to 3D.
    private static double[] InsidePoint(Island isl)
    {
        var P = isl.It.P;
        var b = isl.Box;
        // If no scan line crosses the island, the box center is used.
        double x = (b[0] + b[2]) / 2, y = (b[1] + b[3]) / 2, best = -1;
        foreach (double f in new[] { 0.5, 0.35, 0.65, 0.2, 0.8 }) {
            double yy = b[1] + f * (b[3] - b[1]);
            var xs = new List<double>();
            foreach (int pi in new[] { isl.Outer }.Concat(isl.Holes)) {
                var poly = P.Polys[pi];
                int n = poly.Length / 2;
                // Each edge whose ends straddle the scan line adds the x where it crosses it.
                for (int i = 0, j = n - 1; i < n; j = i++)
                    if ((poly[2 * i + 1] > yy) != (poly[2 * j + 1] > yy))
                        xs.Add(poly[2 * j] + (yy - poly[2 * j + 1]) / (poly[2 * i + 1] - poly[2 * j + 1]) * (poly[2 * i] - poly[2 * j]));
            }
            xs.Sort();
            // After sorting, crossings pair up into inside spans (even-odd); the widest span wins,
            // and earlier scan lines win ties.
            for (int s = 0; s + 1 < xs.Count; s += 2)
                if (xs[s + 1] - xs[s] > best) {
                    best = xs[s + 1] - xs[s];
                    x = (xs[s] + xs[s + 1]) / 2;
                    y = yy;
                }
        }
        // The normal is U × W; a point is lifted as x·U + y·W + D·normal.
        var nrm = new[] { P.U[1] * P.W[2] - P.U[2] * P.W[1], P.U[2] * P.W[0] - P.U[0] * P.W[2], P.U[0] * P.W[1] - P.U[1] * P.W[0] };
        return new[] {
            P.U[0] * x + P.W[0] * y + nrm[0] * P.D,
            P.U[1] * x + P.W[1] * y + nrm[1] * P.D,
            P.U[2] * x + P.W[2] * y + nrm[2] * P.D };
    }

    // Distance from a point to a ring: height over the plane combined with the in-plane
    // distance to the ring's outlines (zero inside an island).
    private static double DistanceTo(Ring r, double[] p, PlaneFrame F)
    {
        double h = F.H(p) - F.D;
        double best = double.MaxValue;
        foreach (var isl in r.Islands) {
            var P = isl.It.P;
            // The point is projected onto the plane's U and W axes to compare with the 2D
            // outlines.
            double u = P.U[0] * p[0] + P.U[1] * p[1] + P.U[2] * p[2];
            double w = P.W[0] * p[0] + P.W[1] * p[1] + P.W[2] * p[2];
            if (InIsland(isl, u, w)) { best = 0; break; }
            foreach (int pi in new[] { isl.Outer }.Concat(isl.Holes)) {
                var poly = P.Polys[pi];
                int n = poly.Length / 2;
                for (int i = 0, j = n - 1; i < n; j = i++) {
                    double x0 = poly[2 * j], y0 = poly[2 * j + 1];
                    double dx = poly[2 * i] - x0, dy = poly[2 * i + 1] - y0;
                    double len2 = dx * dx + dy * dy;
                    // t is the clamped projection of the point onto the edge, so the closest point
                    // stays on the segment; a zero-length edge uses its start.
                    double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((u - x0) * dx + (w - y0) * dy) / len2)) : 0;
                    double ex = x0 + t * dx - u, ey = y0 + t * dy - w;
                    double d2 = ex * ex + ey * ey;
                    if (d2 < best) best = d2;
                }
            }
        }
        // Height 3 and in-plane distance 4 give 5; a ring with no outline points falls back to
        // height alone.
        return Math.Sqrt(h * h + (best == double.MaxValue ? 0 : best));
    }

    private sealed class Item
    {
        public Mesh M = null!;
        public int Cell;
        /// <summary>
        /// P and R stay unset for pieces that never reach Split in Plan.
        /// </summary>
        public SectionProbe P = null!;
        public SplitResult R = null!;
        public bool Open;       // cut through, but no loops found - stays open on both sides
        public int[]? PosNode, NegNode;     // piece -> side node
        /// <summary>
        /// -1 when the piece was split into surface nodes or left Open.
        /// </summary>
        public int WholeNode = -1;
    }
    private sealed class Node
    {
        public int Id;
        public Item It = null!;
        public bool IsPos;
        /// <summary>
        /// The box starts inverted so the first triangle sets it.
        /// </summary>
        public double[] Mn = { 1e30, 1e30, 1e30 }, Mx = { -1e30, -1e30, -1e30 };
        public double Area;
        public bool Looped;     // bounded by a section loop
        public double Reach;    // farthest distance from the plane
        /// <summary>
        /// Written by DecideCell and read by Plan and Apply through the flip arrays.
        /// </summary>
        public bool Side;       // chosen: false = negative
        public int Comp = -1;   // component index on its side; -1 = whole shell
    }
    private sealed class Island
    {
        public Item It = null!;
        public int Outer;                               // outer polygon index
        public List<int> Holes = new();
        public double[] Box = null!;
        public double Area;
    }
    private sealed class Ring
    {
        public RingInfo Info = null!;
        public List<Island> Islands = new();
        public List<int> Neg = new(), Pos = new();      // node ids on each side
    }
    private sealed class Contact
    {
        /// <summary>
        /// A and B are global node ids with A &lt; B; Hits counts sampled centroids linking them.
        /// </summary>
        public int A, B, Hits;
    }

    // Decides which picked rings of one cell get cut and which side every node lands on.
    // `all` - every node of the plane, ids global.
    private static void DecideCell(List<Item> items, List<Ring> rings, List<Node> all, RingPlan plan, double touch)
    {
        // The cell's own nodes; ids still index the global list, which the union-find array spans.
        var nodes = items.SelectMany(it => it.WholeNode >= 0 ? new[] { it.WholeNode }
            : (it.PosNode ?? new int[0]).Concat(it.NegNode ?? new int[0])).Select(i => all[i]).ToList();

        // a rejected cut grows the blocked set, so this terminates
        var blocked = new HashSet<Ring>();
        List<Contact>? contacts = null;
        List<int>? also = null;
        var uf = Enumerable.Range(0, all.Count).ToArray();
        while (true) {
            // The union-find is rebuilt from scratch on every pass, because blocked rings,
            // contacts and picks change between passes.
            for (int k = 0; k < uf.Length; k++) uf[k] = k;
            bool Cut(Ring r) => r.Info.Picked && !blocked.Contains(r);
            JoinRings(uf, rings, Cut);
            JoinCavities(uf, items, all);
            // a cut ring whose two sides are still joined cannot split the cell
            var broken = rings.Where(r => Cut(r) && Find(uf, r.Neg[0]) == Find(uf, r.Pos[0])).ToList();
            if (broken.Count > 0) {
                foreach (var r in broken) blocked.Add(r);
                continue;
            }
            // Contacts are merged only after the broken-ring check, so a contact never blocks a
            // ring.
            if (contacts != null) JoinContacts(uf, rings, contacts, Cut);
            if (!rings.Any(Cut)) {              // nothing to cut: everything on the negative side
                foreach (var n in nodes) n.Side = false;
            } else {
                var sideOf = Color(uf, nodes, rings, Cut);
                // A ring whose sides the two-coloring forces onto one color is blocked and the
                // pass restarts.
                if (sideOf != null) { blocked.Add(sideOf); continue; }
                // Contacts are computed at most once per cell and only when the coloring moved a
                // node or left an uncut component spanning both sides.
                if (contacts == null && items.Count > 1 && NeedsContacts(uf, nodes, rings, Cut)) {
                    contacts = FindContacts(items, all, touch);
                    continue;
                }
            }
            // RingsToFree runs only when some ring was blocked.
            also = blocked.Count > 0 ? RingsToFree(rings, items, all) : new List<int>();
            var newly = rings.Where(r => also.Contains(r.Info.Index)).ToList();
            // Only when every ring to free is minor are they picked and the blocks cleared; each
            // such pass turns unpicked rings into picked ones, so this branch can repeat only
            // finitely often.
            if (also.Count > 0 && newly.All(r => r.Info.Minor)) {
                foreach (var r in newly) r.Info.Picked = true;
                blocked.Clear();
                continue;
            }
            break;
        }
        // A ring is cut only if picked and not blocked on the final pass.
        foreach (var r in rings) r.Info.Cut = r.Info.Picked && !blocked.Contains(r);
        // The rings RingsToFree returned on the final pass are reported even when they were not
        // picked.
        if (also != null) plan.AlsoCut.AddRange(also);

        foreach (var it in items) {
            // Open pieces get no ShellPlan, so For gives them a plain split.
            if (it.Open) continue;
            if (it.WholeNode >= 0) { plan.Shells[it.M] = new ShellPlan { Whole = true, WholePos = all[it.WholeNode].Side }; continue; }
            var sides = it.PosNode!.Concat(it.NegNode!)
                .Select(i => all[i].Side).Distinct().ToList();
            // A split piece that no cut ring passes through and whose nodes all landed on one side
            // is kept whole there.
            if (!rings.Any(r => r.Info.Cut && r.Islands.Any(x => x.It == it)) && sides.Count == 1) {
                plan.Shells[it.M] = new ShellPlan { Whole = true, WholePos = sides[0] };
                continue;
            }
            var flip = new ShellPlan();
            // FlipPos[c] is true when positive component c lands negative; FlipNeg[c] when
            // negative component c lands positive.
            var fp = it.PosNode!.Select(i => !all[i].Side).ToArray();
            var fn = it.NegNode!.Select(i => all[i].Side).ToArray();
            // Flip arrays are set only if something actually flips; otherwise the piece splits
            // plainly.
            if (fp.Any(x => x) || fn.Any(x => x)) { flip.FlipPos = fp; flip.FlipNeg = fn; }
            plan.Shells[it.M] = flip;
        }
    }

    // A ring's nodes on each side merge; an uncut ring also joins its two sides.
    private static void JoinRings(int[] uf, List<Ring> rings, Func<Ring, bool> cut)
    {
        foreach (var r in rings) {
            bool c = cut(r);
            // All nodes on one side of a ring are merged into the first node of that side.
            for (int k = 1; k < r.Neg.Count; k++) uf[Find(uf, r.Neg[k])] = Find(uf, r.Neg[0]);
            for (int k = 1; k < r.Pos.Count; k++) uf[Find(uf, r.Pos[k])] = Find(uf, r.Pos[0]);
            if (!c) uf[Find(uf, r.Pos[0])] = Find(uf, r.Neg[0]);
        }
    }

    // A node no loop bounds merges onto the smallest looped node of the same side whose box holds it.
    private static void JoinCavities(int[] uf, List<Item> items, List<Node> all)
    {
        foreach (var it in items.Where(i => i.PosNode != null))
            foreach (var arr in new[] { it.PosNode!, it.NegNode! })
                foreach (var b in arr.Where(i => !all[i].Looped)) {
                    Node? host = null;
                    double vol = double.MaxValue;
                    foreach (var ai in arr) {
                        var a = all[ai];
                        if (ai != b && a.Looped && Contains(a, all[b])) {
                            // Sum of box extents, not a volume: extents 2, 3 and 4 give 9.
                            double v = a.Mx[0] - a.Mn[0] + a.Mx[1] - a.Mn[1] + a.Mx[2] - a.Mn[2];
                            if (v < vol) { vol = v; host = a; }
                        }
                    }
                    // Nodes with no host are left on their own.
                    if (host != null) uf[Find(uf, b)] = Find(uf, host.Id);
                }
    }
    private static bool Contains(Node outer, Node inner)
    {
        for (int k = 0; k < 3; k++)
            if (inner.Mn[k] < outer.Mn[k] || inner.Mx[k] > outer.Mx[k]) return false;
        return true;
    }

    // Two-colors the components across cut rings, orienting each connected group by face area.
    // Returns a ring that breaks the coloring, or null once every node has its side.
    private static Ring? Color(int[] uf, List<Node> nodes, List<Ring> rings, Func<Ring, bool> cut)
    {
        var adj = new Dictionary<int, List<KeyValuePair<int, Ring>>>();
        foreach (var r in rings.Where(cut)) {
            // The graph joins the components on the two sides of each cut ring, keyed by
            // union-find root.
            int sn = Find(uf, r.Neg[0]), sp = Find(uf, r.Pos[0]);
            if (!adj.TryGetValue(sn, out var l)) adj[sn] = l = new List<KeyValuePair<int, Ring>>();
            l.Add(new KeyValuePair<int, Ring>(sp, r));
            if (!adj.TryGetValue(sp, out l)) adj[sp] = l = new List<KeyValuePair<int, Ring>>();
            l.Add(new KeyValuePair<int, Ring>(sn, r));
        }
        var groups = nodes.GroupBy(n => Find(uf, n.Id)).ToDictionary(g => g.Key, g => g.ToList());
        var col = new Dictionary<int, bool>();
        // Each connected group is colored breadth-first, starting false (negative).
        foreach (int start in adj.Keys.ToList()) {
            if (col.ContainsKey(start)) continue;
            var q = new List<int> { start };
            col[start] = false;
            for (int n = 0; n < q.Count; n++)
                foreach (var kv in adj[q[n]]) {
                    bool want = !col[q[n]];
                    if (col.TryGetValue(kv.Key, out bool ec)) {
                        // An already-colored neighbour with the wrong color means the group cannot
                        // be two-colored; that ring is returned.
                        if (ec != want) return kv.Value;
                        continue;
                    }
                    col[kv.Key] = want;
                    q.Add(kv.Key);
                }

            double neg = 0, pos = 0;                // parts vary in size - weigh the faces
            foreach (int id in q)
                if (groups.TryGetValue(id, out var gp)) foreach (var nd in gp) {
                    // Color true means positive, so a node counts toward pos when its color
                    // matches its own side.
                    if (nd.IsPos == col[id]) pos += nd.Area;
                    else neg += nd.Area;
                }
            // The group is flipped when more face area would cross the plane than stay; for
            // example, neg 30 against pos 10 flips it.
            if (neg > pos) foreach (int id in q) col[id] = !col[id];
        }
        foreach (var g in groups) {
            // Components no cut ring borders go by area majority, with ties going negative.
            if (!col.TryGetValue(g.Key, out bool cv))
                cv = g.Value.Where(n => n.IsPos).Sum(n => n.Area) > g.Value.Where(n => !n.IsPos).Sum(n => n.Area);
            foreach (var nd in g.Value) nd.Side = cv;
        }
        return null;
    }

    private static bool NeedsContacts(int[] uf, List<Node> nodes, List<Ring> rings, Func<Ring, bool> cut)
    {
        var rs = new HashSet<int>();
        // rs holds the roots of components bordering a cut ring.
        foreach (var r in rings.Where(cut)) { rs.Add(Find(uf, r.Neg[0])); rs.Add(Find(uf, r.Pos[0])); }
        foreach (var g in nodes.GroupBy(n => Find(uf, n.Id))) {
            if (g.Any(n => n.Side != n.IsPos)) return true;     // coloring already moved a node
            if (rs.Contains(g.Key)) continue;
            // An uncut component that holds nodes from both sides needs contacts to decide it.
            if (g.Any(n => n.IsPos) && g.Any(n => !n.IsPos)) return true;
        }
        return false;
    }

    // Shell contacts within `touch`. A sampled triangle centroid near, or inside, another
    // shell's same-side half counts as a hit; pairs are ordered by hit count.
    private static List<Contact> FindContacts(List<Item> items, List<Node> all, double touch)
    {
        var sides = new List<SideMesh>();
        foreach (var it in items.Where(i => !i.Open)) {
            // A whole piece is one side mesh whose every triangle maps to its node.
            if (it.WholeNode >= 0) sides.Add(Side(it, all[it.WholeNode].IsPos, it.M,
                Enumerable.Repeat(it.WholeNode, it.M.NT).ToArray(), it.WholeNode));
            else {
                // Split halves map each triangle to the node of its probe component; the first
                // node is the fallback.
                sides.Add(Side(it, true, it.R.Pos,
                    it.P.PosTri.Select(c => it.PosNode![c]).ToArray(), it.PosNode![0]));
                sides.Add(Side(it, false, it.R.Neg,
                    it.P.NegTri.Select(c => it.NegNode![c]).ToArray(), it.NegNode![0]));
            }
        }

        var hits = new Dictionary<long, int>();
        double dist = 0;
        foreach (var a in sides) {
            // Only the same side of other pieces, with boxes within touch, are tested.
            var others = sides.Where(b => b.It != a.It && b.IsPos == a.IsPos && BoxesTouch(a, b, touch)).ToList();
            if (others.Count == 0) continue;
            int n = a.TriNode.Length, step = Math.Max(1, n / MaxSamples);
            var c = new double[3];
            for (int t = 0; t < n; t += step) {
                int id = a.TriNode[t];
                for (int d = 0; d < 3; d++)
                    c[d] = (a.M.V[3 * a.M.T[3 * t] + d] + a.M.V[3 * a.M.T[3 * t + 1] + d] + a.M.V[3 * a.M.T[3 * t + 2] + d]) / 3;
                foreach (var b in others) {
                    // Centroids outside b's box grown by touch are skipped before the BVH query.
                    if (c[0] < b.Mn[0] - touch || c[1] < b.Mn[1] - touch || c[2] < b.Mn[2] - touch
                        || c[0] > b.Mx[0] + touch || c[1] > b.Mx[1] + touch || c[2] > b.Mx[2] + touch) continue;
                    // Nearest returns a triangle within touch or a negative value; a centroid
                    // enclosed by b is matched to b's nearest triangle at any distance.
                    int tri = b.Bvh.Nearest(c, touch, out dist, null);
                    if (tri < 0 && Inside(b, c))
                        tri = b.Bvh.Nearest(c, 1e30, out dist, null);
                    if (tri >= 0) {
                        int o = b.NodeOf(tri);
                        // The smaller id goes into the high 32 bits, so both orders of a pair
                        // share one key.
                        long key = ((long)Math.Min(id, o) << 32) | (uint)Math.Max(id, o);
                        hits[key] = hits.TryGetValue(key, out int h) ? h + 1 : 1;
                    }
                }
            }
        }
        // Ties are ordered by A, then B, so the merge order in JoinContacts is repeatable.
        return hits.Select(kv => new Contact { A = (int)(kv.Key >> 32), B = (int)(kv.Key & 0xffffffff), Hits = kv.Value })
                   .OrderByDescending(c => c.Hits).ThenBy(c => c.A).ThenBy(c => c.B).ToList();
    }
    private sealed class SideMesh
    {
        public Item It = null!;
        public bool IsPos;
        public Mesh M = null!;
        public int[] TriNode = null!;
        public int Fallback;
        public double[] Mn = null!, Mx = null!;
        TriBvh? bvh;
        /// <summary>
        /// The BVH is built on first use and reused for later queries.
        /// </summary>
        public TriBvh Bvh => bvh ??= new TriBvh(M, 6);
        /// <summary>
        /// Triangles past the end of TriNode are credited to Fallback.
        /// </summary>
        public int NodeOf(int tri) => tri < TriNode.Length ? TriNode[tri] : Fallback;
    }
    /// <summary>
    /// Roughly unit length (each component is about 1/√3).
    /// </summary>
    private static readonly double[] RayDir = { 0.5773, 0.5801, 0.5744 };  // skewed off the axes - avoids grazing rays

    private static SideMesh Side(Item it, bool isPos, Mesh m, int[] triNode, int fallback)
    {
        m.BBox(out var mn, out var mx);
        return new SideMesh { It = it, IsPos = isPos, M = m, TriNode = triNode,
            Fallback = fallback, Mn = mn, Mx = mx };
    }

    private static bool BoxesTouch(SideMesh a, SideMesh b, double touch)
    {
        for (int k = 0; k < 3; k++)
            if (a.Mn[k] > b.Mx[k] + touch || b.Mn[k] > a.Mx[k] + touch) return false;
        return true;
    }

    private static bool Inside(SideMesh b, double[] p)
    {
        var h = new List<(double t, int tri)>();
        b.Bvh.RaycastAll(p, RayDir, 1e30, h, null);
        // An odd number of hits along the ray counts as inside.
        return h.Count % 2 == 1;
    }

    // Merges contacting components, strongest contact first, unless both already hold a cut ring.
    private static void JoinContacts(int[] uf, List<Ring> rings, List<Contact> contacts, Func<Ring, bool> cut)
    {
        var adj = new HashSet<int>();           // components holding a cut ring
        foreach (var r in rings.Where(cut)) { adj.Add(Find(uf, r.Neg[0])); adj.Add(Find(uf, r.Pos[0])); }
        foreach (var kv in contacts) {
            int ra = Find(uf, kv.A), rb = Find(uf, kv.B);           // roots move as we merge
            // Components that both hold a cut ring are never merged by a contact.
            if (ra == rb || adj.Contains(ra) && adj.Contains(rb)) continue;
            uf[rb] = ra;
            // After a merge, ra inherits rb's cut ring mark.
            if (adj.Remove(rb)) adj.Add(ra);
        }
    }

    // --- look-ahead ---

    // Whether either side, moved along its normal, runs into the other side.
    public static bool Caught(List<Mesh> neg, List<Mesh> pos, PlaneFrame F, double tolerance)
        => InTheWay(pos, neg, F, F.N, -1, tolerance) || InTheWay(neg, pos, F, G3.Mul(F.N, -1), 1, tolerance);

    // Casts rays from `mover` along `dir` against `other`; side: -1 = samples at/below the
    // plane are skipped, 1 = samples at/above it.
    private static bool InTheWay(List<Mesh> mover, List<Mesh> other, PlaneFrame F, double[] dir, int side, double tolerance)
    {
        var oBvh = new List<TriBvh>();
        int n = 0, hit = 0;
        var p = new double[3];
        double dist = 0;
        foreach (var m in mover) {
            // Each sampled triangle gives four points: its centroid and, for each vertex v, (v1 +
            // v2 + v3 + 2v) / 5.
            int step = Math.Max(1, m.NT / MaxSamples);
            for (int t = 0; t < m.NT; t += step)
                for (int i = -1; i < 3; i++) {      // centroid, then each vertex pulled in
                    for (int d = 0; d < 3; d++) {
                        double c = m.V[3 * m.T[3 * t] + d] + m.V[3 * m.T[3 * t + 1] + d] + m.V[3 * m.T[3 * t + 2] + d];
                        p[d] = i < 0 ? c / 3 : (c + 2 * m.V[3 * m.T[3 * t + i] + d]) / 5;
                    }
                    // A point counts only when side × (H - D) exceeds tolerance; with side -1 and
                    // tolerance 0.1, a point at height -0.5 is kept and one at 0.2 is skipped.
                    if (side * (F.H(p) - F.D) <= tolerance) continue;
                    // The other side's BVHs are built only once a point survives the test.
                    if (oBvh.Count == 0) oBvh.AddRange(other.Select(o => new TriBvh(o, 6)));
                    n++;
                    foreach (var bvh in oBvh)
                        if (bvh.Raycast(p, dir, 1e30, out dist, null) >= 0) { hit++; break; }
                }
        }
        // Needs at least 2 hits, or n / 500 when that is larger; with 3000 counted points that is
        // 6, and with none it is false.
        return hit >= Math.Max(2, n / 500);
    }

    // The unpicked rings to cut as well so that every ring cut still splits its cell:
    // starting from all of them, biggest first, each is dropped while the rest still split.
    // If even all of them do not split, nothing is freed.
    private static List<int> RingsToFree(List<Ring> rings, List<Item> items, List<Node> all)
    {
        // Candidates are the unpicked rings, largest first.
        var also = rings.Where(r => !r.Info.Picked).OrderByDescending(r => r.Info.Area).ToList();
        // True when every picked ring and every ring in set still has its two sides in separate
        // components.
        Func<HashSet<Ring>, bool> splits = set => {     // `set` = rings freed beyond the picked ones
            var uf = Enumerable.Range(0, all.Count).ToArray();
            JoinRings(uf, rings, r => r.Info.Picked || set.Contains(r));
            JoinCavities(uf, items, all);
            return rings.Where(r => r.Info.Picked || set.Contains(r))
                        .All(r => Find(uf, r.Neg[0]) != Find(uf, r.Pos[0]));
        };
        var touched = new HashSet<Ring>(also);
        // If even freeing all candidates does not split, the list is empty.
        if (!splits(touched)) return new List<int>();
        foreach (var r in also) {
            touched.Remove(r);
            // A ring is kept only if dropping it would stop the rest from splitting.
            if (!splits(touched)) touched.Add(r);
        }
        return touched.Select(r => r.Info.Index).OrderBy(i => i).ToList();
    }
}

/// <summary>The rings one plane cuts through, and what becomes of each shell it meets.</summary>
public sealed class RingPlan
{
    /// <summary>
    /// Ordered by Index: major rings first, then minor.
    /// </summary>
    public List<RingInfo> Rings = new();
    /// <summary>
    /// Keyed by the mesh instance; For returns a plain split for any mesh missing here.
    /// </summary>
    public Dictionary<Mesh, ShellPlan> Shells = new();
    public double[]? NegBox, PosBox;      // min xyz, max xyz of what lands on each side
    /// <summary>
    /// Nodes placed on the side opposite to where they were cut.
    /// </summary>
    public int Moved;
    /// <summary>
    /// Indices of unpicked rings that also had to be cut for the blocked ones to split.
    /// </summary>
    public List<int> AlsoCut = new();
    /// <summary>A shell the plan did not decide on is split plainly.</summary>
    public ShellPlan For(Mesh m) => Shells.TryGetValue(m, out var s) ? s : new ShellPlan();
    /// <summary>The cut face: the cut rings together.</summary>
    public double CutArea => Rings.Where(r => r.Cut).Sum(r => r.Area);
}

/// <summary>One closed section of a plane through one cell.</summary>
public sealed class RingInfo
{
    /// <summary>
    /// Cell is the bit set of planes on whose positive side the ring lies; Index is its position in
    /// RingPlan.Rings.
    /// </summary>
    public int Cell, Index;
    public double Area;
    public double[] Center = null!;
    public bool Picked, Cut, Speck, Tip;
    /// <summary>
    /// A speck or a tip.
    /// </summary>
    public bool Minor => Speck || Tip;
    /// <summary>Picked, but the object stays joined around it, so it is not cut.</summary>
    public bool Blocked => Picked && !Cut;
    public List<RingLoop> Loops = new();
}

public sealed class RingLoop
{
    public double[] Xyz = null!;
    public bool Hole;
}

/// <summary>How one shell is cut: kept whole on one side, or split with its parts sent across.</summary>
public sealed class ShellPlan
{
    /// <summary>
    /// WholePos is read only when Whole is set.
    /// </summary>
    public bool Whole, WholePos;
    /// <summary>
    /// Indexed by component on each side, in the order the split produces them.
    /// </summary>
    public bool[]? FlipPos, FlipNeg;
}
