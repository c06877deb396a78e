// Stretch.cs - stretching a mesh along a direction, in two kinds.
//
//   Insert  splits the mesh along a cutting plane and moves the part on the shift side
//           away by the shift. The gap between the halves is bridged with new wall
//           triangles, painted from the face each one was cut from.
//
//   Remove  takes out the slab between two planes: everything at or past the upper
//           plane moves back by the shift. It is refused when a corner lies inside the
//           slab, or when a face spanning the slab is not parallel to the shift.

using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Cytaren.Core;

/// <summary>
/// Insert and Remove both return a result with Refused set and the input mesh when they refuse.
/// Otherwise Source and Whole have one entry per output triangle.
/// </summary>
public static class Stretch
{
    // INSERT: the part of `m` on the `shift` side of plane n.x = d moves off that way by
    // `shift` (a direction * depth). The gap between old and new positions is bridged by
    // new walls. The other side stays put and keeps its paint. `mmPerUnit` scales how
    // finely the new walls' paint is encoded.
    public static StretchResult Insert(Mesh m, double[] n, double d, double[] shift,
        double mmPerUnit = 1.0)
    {
        var res = new StretchResult();
        // The negated test also refuses a NaN product. The positive n·shift is also what WallPaint
        // divides by, so that divisor is never zero.
        if (!(G3.Dot(n, shift) > 0)) { res.Refused = "the stretch must go away from the plane"; res.Mesh = m; return res; }
        // With no corner near the plane, every sd below is clearly positive or negative, so the
        // two ends of each cut edge differ in sign.
        d = ClearOf(m, n, d);                    // nudge the split off every corner
        res.D0 = res.D1 = d;

        int nvOld = m.NV;
        // signed distance of each old point: > 0 is the side that is pushed
        var sd = new double[nvOld];
        for (int i = 0; i < nvOld; i++) sd[i] = n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2] - d;

        // Old corners stay; those on the pushed side move by the shift.
        var V = new List<double>(m.V.Count + 64);
        for (int i = 0; i < nvOld; i++)
        {
            // Only a strictly positive sd moves the corner, which matches the npush count below.
            double pushed = sd[i] > 0 ? 1 : 0;
            V.Add(m.V[3 * i]     + pushed * shift[0]);
            V.Add(m.V[3 * i + 1] + pushed * shift[1]);
            V.Add(m.V[3 * i + 2] + pushed * shift[2]);
        }

        // triangles wholly on one side are copied as they are; a split triangle is made over again
        var Tris = new List<int>(m.T.Count + 64);
        var faceP = new List<string>(m.NT + 64);
        var cut = new Dictionary<long, int>(LongMix.I);      // near vertex for each cut edge
        var farCut = new Dictionary<long, int>(LongMix.I);   // far vertex (shifted copy) for each cut edge
        int AddCut(int a, int b, bool farSide)
        {
            (int lo, int hi) = a < b ? (a, b) : (b, a);
            // Putting the lower index first gives both triangles on an edge the same key, so they
            // reuse one cut vertex and the halves stay joined. The uint cast keeps hi from
            // sign-extending into lo's bits.
            var key = ((long)lo << 32) | (uint)hi;
            // Near and far points are kept in separate maps because every cut edge needs both.
            var map = farSide ? farCut : cut;
            if (map.TryGetValue(key, out int v)) return v;
            // t runs from lo toward hi, and the signs differ, so t lies in (0,1). Example: sd[lo]
            // = 1 and sd[hi] = -3 give t = 0.25.
            double t = sd[lo] / (sd[lo] - sd[hi]);                // where the cut crosses this edge
            // This is the index the new point gets, taken before its three coordinates are
            // appended.
            v = V.Count / 3;
            for (int k = 0; k < 3; k++)
                V.Add(m.V[3 * lo + k] + t * (m.V[3 * hi + k] - m.V[3 * lo + k]) + (farSide ? shift[k] : 0));
            map[key] = v; return v;
        }

        // Each cut edge: its two near cut points, their far copies, and the split triangle.
        var wallA = new List<(int p, int q, int pf, int qf, int src)>();
        var faceSrc = new List<int>(m.NT + 64);    // the source triangle each output took its paint from (-1: a bridging wall)
        var whole = new List<bool>(m.NT + 64);     // the paint passed over whole
        // Tris, faceP, faceSrc and whole grow in step, with one entry per output triangle in the
        // same order.
        for (int t = 0; t < m.NT; t++)
        {
            int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
            bool A = sd[a] > 0, B = sd[b] > 0, C = sd[c] > 0;
            int npush = (A ? 1 : 0) + (B ? 1 : 0) + (C ? 1 : 0);
            string paint = PaintOf(m, t);
            if (npush == 0 || npush == 3)
            {                                       // wholly on one side of the cut
                Tris.Add(a); Tris.Add(b); Tris.Add(c); faceP.Add(paint);
                faceSrc.Add(t);
                whole.Add(true);
                continue;
            }
            res.Split++;
            // This adds exactly three entries, one for each piece below, so that Source and Whole
            // stay aligned with faceP.
            for (int r = 0; r < 3; r++) { faceSrc.Add(t); whole.Add(false); }   // the three pieces keep the split triangle as source
            // rotate so the lone corner is `a`, keeping the winding a->b->c
            if (npush == 1) { if (B) { int tmp = a; a = b; b = c; c = tmp; } else if (C) { int tmp = a; a = c; c = b; b = tmp; } }
            else            { if (!B) { int tmp = a; a = b; b = c; c = tmp; }
                              else if (!C) { int tmp = a; a = c; c = b; b = tmp; } }
            // ab and ac are the near cut points on edges a-b and a-c; nc and mc are their shifted
            // copies. Both rotations above are cyclic, so the winding is kept.
            int ab = AddCut(a, b, false), ac = AddCut(a, c, false);
            int nc = AddCut(a, b, true), mc = AddCut(a, c, true);
            string refP = Ref(paint, m, t, null), shR = Ref(paint, m, t, shift);
            if (npush == 1)
            {
                // The pushed corner moved by the shift, so its piece joins the far copies and its
                // paint is registered against the shifted points.
                Tris.Add(a); Tris.Add(nc); Tris.Add(mc); faceP.Add(shR);     // the pushed corner
                Tris.Add(ab); Tris.Add(b); Tris.Add(c); faceP.Add(refP);     // the part that stays
                Tris.Add(ab); Tris.Add(c); Tris.Add(ac); faceP.Add(refP);
                // The order of p and q differs between the two cases, while the walls below use a
                // single vertex order for both.
                wallA.Add((ac, ab, mc, nc, t));
            }
            else
            {
                Tris.Add(a); Tris.Add(ab); Tris.Add(ac); faceP.Add(refP);    // the part that stays
                Tris.Add(nc); Tris.Add(b); Tris.Add(c); faceP.Add(shR);      // the pushed part
                Tris.Add(nc); Tris.Add(c); Tris.Add(mc); faceP.Add(shR);
                wallA.Add((ab, ac, nc, mc, t));
            }
        }

        // Bridge each cut edge to its far copy with two triangles, painted from the split face.
        foreach (var w in wallA)
        {
            var (pA, pB) = WallPaint(m, w.src, n, d, shift, V, w.p, w.q, w.pf, w.qf, mmPerUnit);
            Tris.Add(w.q); Tris.Add(w.p); Tris.Add(w.pf); faceP.Add(pA);
            Tris.Add(w.q); Tris.Add(w.pf); Tris.Add(w.qf); faceP.Add(pB);
            // Walls have no source triangle, so they are marked -1 in Source. Their paint is newly
            // encoded, so they are never whole.
            res.Bridged += 2; whole.Add(false); whole.Add(false);
            faceSrc.Add(-1); faceSrc.Add(-1);
        }

        var closedMesh = new Mesh();
        closedMesh.V.AddRange(V);
        closedMesh.T.AddRange(Tris);
        closedMesh.P.AddRange(faceP);
        res.Mesh = closedMesh;
        res.Source = faceSrc.ToArray();
        res.Whole = whole.ToArray();
        return res;
    }

    // REMOVE: the slab d0 < n.x < d1 is taken out - every corner at or past d1 moves back
    // by `shift`. Faces spanning the slab are repainted from where their points came from.
    public static StretchResult Remove(Mesh m, double[] n, double d0, double d1, double[] shift,
        double mmPerUnit = 1.0)
    {
        var res = new StretchResult { Mesh = m };
        // The negated test also refuses NaN bounds.
        if (!(d1 > d0)) { res.Refused = "the slab is empty"; return res; }
        d0 = ClearOf(m, n, d0);
        d1 = ClearOf(m, n, d1);
        res.D0 = d0;
        res.D1 = d1;

        int nv = m.NV;
        // height of each point along n, and how many lie inside the slab
        var h = new double[nv];
        int inside = 0;
        for (int i = 0; i < nv; i++)
        {
            h[i] = n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2];
            // The bounds are strict. After ClearOf no corner lies within 2e-4 of either plane, so
            // each corner is clearly inside or outside.
            if (h[i] > d0 && h[i] < d1) inside++;
        }
        if (inside > 0)
        {
            res.Refused = string.Format("the shape changes between the two planes ({0:N0} corner(s) lie between them) - taking that out would distort it", inside);
            return res;
        }

        // faces spanning the slab must run parallel to the shift
        var dir = G3.Norm(shift);
        var spanning = new List<int>();
        for (int t = 0; t < m.NT; t++)
        {
            int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
            // Since no corner lies inside the slab, a face with one or two corners at or past d1
            // crosses the whole slab.
            int above = (h[a] >= d1 ? 1 : 0) + (h[b] >= d1 ? 1 : 0) + (h[c] >= d1 ? 1 : 0);
            if (above == 0 || above == 3) continue;
            var nrm = G3.Cross(G3.Sub(PaintRefs.Vtx(m, b), PaintRefs.Vtx(m, a)), G3.Sub(PaintRefs.Vtx(m, c), PaintRefs.Vtx(m, a)));
            double len = Math.Sqrt(G3.Dot(nrm, nrm));
            // This is the cosine between the face normal and the shift. Above 1e-6 the face is not
            // parallel to the shift, and moving its upper corners would tilt it. Zero-area faces
            // pass.
            if (len > 0 && Math.Abs(G3.Dot(nrm, dir)) / len > 1e-6)
            {
                res.Refused = "the shape changes between the two planes (a face crosses them at a slant) - taking that out would distort it";
                return res;
            }
            spanning.Add(t);
        }

        var outMesh = new Mesh();
        for (int i = 0; i < nv; i++)
        {
            // Corners below d0 stay; those at or past d1 move back, which closes the slab.
            double back = h[i] >= d1 ? -1 : 0;
            outMesh.V.Add(m.V[3 * i]     + back * shift[0]);
            outMesh.V.Add(m.V[3 * i + 1] + back * shift[1]);
            outMesh.V.Add(m.V[3 * i + 2] + back * shift[2]);
        }
        outMesh.T.AddRange(m.T);
        // Triangles and their order are unchanged, so each output face is its own source and keeps
        // its paint unless repainted below.
        res.Source = Enumerable.Range(0, m.NT).ToArray();
        res.Whole = Enumerable.Repeat(true, m.NT).ToArray();
        for (int t = 0; t < m.NT; t++) outMesh.P.Add(PaintOf(m, t));

        // Repaint each shortened face: a point past d0 is looked up where it was before the
        // move, on the original surface found by a short ray along the face normal.
        TriBvh bvh = null;
        foreach (int t in spanning)
        {
            var nt = G3.Norm(G3.Cross(G3.Sub(PaintRefs.Vtx(outMesh, outMesh.T[3 * t + 1]), PaintRefs.Vtx(outMesh, outMesh.T[3 * t])),
                                      G3.Sub(PaintRefs.Vtx(outMesh, outMesh.T[3 * t + 2]), PaintRefs.Vtx(outMesh, outMesh.T[3 * t]))));
            // A unit normal gives 1 here. Below 0.5 the shortened face has no usable normal, so
            // the whole removal is refused and the input mesh is returned.
            if (G3.Dot(nt, nt) < 0.5) { res.Refused = "a face would fold over"; res.Mesh = m; return res; }
            res.Split++;
            // The tree is built once, over the input mesh, and only if some face needs repainting.
            if (bvh == null) bvh = new TriBvh(m, 6);
            var p0 = PaintRefs.Vtx(outMesh, outMesh.T[3 * t]);
            var p1 = PaintRefs.Vtx(outMesh, outMesh.T[3 * t + 1]);
            var p2 = PaintRefs.Vtx(outMesh, outMesh.T[3 * t + 2]);
            double size = Math.Sqrt(Math.Max(G3.Dist2(p0, p1), Math.Max(G3.Dist2(p1, p2), G3.Dist2(p2, p0))));
            // The offset scales with the face, and the 1e-9 keeps it positive for a zero-size
            // face. Example: size 10 gives eps ≈ 0.001.
            double eps = 1e-4 * size + 1e-9;
            int self = t;
            Func<double, double, int> colorAt = (u, v) =>
            {
                var q = G3.Add(p0, G3.Add(G3.Mul(G3.Sub(p1, p0), u), G3.Mul(G3.Sub(p2, p0), v)));
                // An output point past d0 came from past d1 in the input, so adding the shift back
                // gives its position before the move.
                var orig = G3.Dot(n, q) > d0 ? G3.Add(q, shift) : q;
                // The ray starts eps in front of the point and runs 2*eps back along the normal,
                // so it finds the input surface within eps on either side.
                int hit = bvh.Raycast(G3.Add(orig, G3.Mul(nt, eps)), new[] { -nt[0], -nt[1], -nt[2] }, 2 * eps, out double dist, null);
                if (hit < 0) hit = self;
                int col = PaintRefs.ColorAt(m, hit, orig);
                // A miss falls back to the face itself, and a negative colour becomes 0.
                return col >= 0 ? col : 0;
            };
            outMesh.P[t] = PaintGeo.Encode(colorAt, size * mmPerUnit, 0.3, 12);
            res.Whole[t] = false;
        }
        res.Mesh = outMesh;
        return res;
    }

    // Paint of triangle t: null when the mesh has no paint entry for it.
    private static string PaintOf(Mesh m, int t)
    {
        return t < m.P.Count ? m.P[t] : null;
    }

    // The paint a piece of a split triangle carries: null stays null, a paint reference
    // (`@`) is kept as it is, and any other paint is registered against the triangle's
    // points (moved by `by`, or unmoved when `by` is null) and referenced.
    private static string Ref(string paint, Mesh m, int t, double[] by)
    {
        if (paint is null) return null;
        // A paint that is already a reference passes through without being registered again.
        if (paint.Length > 0 && paint[0] == '@') return paint;
        var pts = new double[9];
        for (int k = 0; k < 3; k++)
            for (int dim = 0; dim < 3; dim++)
                pts[3 * k + dim] = m.V[3 * m.T[3 * t + k] + dim] + (by is null ? 0 : by[dim]);
        return "@" + PaintRefs.Add(paint, pts);
    }

    // Which paint the two new bridging walls of a cut edge take. `src` is the split
    // triangle. Unpainted gives null; a uniform paint is copied; otherwise each point of
    // a wall is moved back along the shift onto the cutting plane and its colour is
    // looked up on the source triangle there.
    private static System.Tuple<string, string> WallPaint(Mesh m, int src, double[] n, double d, double[] shift,
        List<double> V, int x, int y, int xf, int yf, double mmPerUnit)
    {
        string ps = PaintOf(m, src);
        if (ps is null) return System.Tuple.Create<string, string>(null, null);
        // A reference is resolved to its paint text before parsing.
        if (ps.Length > 0 && ps[0] == '@') ps = PaintRefs.Resolve(ps);
        PaintNode root = PaintGeo.Parse(ps);
        // A tree with no children is one colour, so both walls get the same uniform paint and
        // nothing is sampled.
        if (root.Kids is null) { var u = Paint.Uniform(Paint.Dominant(ps)); return System.Tuple.Create<string, string>(u, u); }
        double[] o = PaintRefs.Vtx(m, m.T[3 * src]), b = PaintRefs.Vtx(m, m.T[3 * src + 1]), c = PaintRefs.Vtx(m, m.T[3 * src + 2]);
        double ns = G3.Dot(n, shift);
        Func<double[], int> colorAt = p =>
        {
            // ab is how many shifts p lies past the plane: 0 for a near cut point and 1 for its
            // far copy, since n·(p+shift) - d = ns. Subtracting ab*shift lands p on the cutting
            // plane.
            double ab = (G3.Dot(n, p) - d) / ns;
            var q = new[] { p[0] - ab * shift[0], p[1] - ab * shift[1], p[2] - ab * shift[2] };
            PaintGeo.Bary(o, b, c, q, out double u, out double v);
            // clamp onto the source triangle
            if (u < 0) u = 0; if (v < 0) v = 0; if (u + v > 1) { double s = 1 / (u + v); u *= s; v *= s; }
            return PaintGeo.ColorAt(root, u, v);
        };
        // The vertex orders (y, x, xf) and (y, xf, yf) match the wall triangles (q, p, pf) and (q,
        // pf, qf) built in Insert.
        return System.Tuple.Create(EncodeWall(V, y, x, xf, colorAt, mmPerUnit), EncodeWall(V, y, xf, yf, colorAt, mmPerUnit));
    }

    // One wall's paint encoded from a colour lookup over its own triangle.
    private static string EncodeWall(List<double> V, int i0, int i1, int i2, Func<double[], int> colorAt, double mmPerUnit)
    {
        var p0 = new[] { V[3 * i0], V[3 * i0 + 1], V[3 * i0 + 2] };
        var p1 = new[] { V[3 * i1], V[3 * i1 + 1], V[3 * i1 + 2] };
        var p2 = new[] { V[3 * i2], V[3 * i2 + 1], V[3 * i2 + 2] };
        double size = Math.Sqrt(Math.Max(G3.Dist2(p0, p1),
                      Math.Max(G3.Dist2(p1, p2), G3.Dist2(p2, p0)))) * mmPerUnit;
        return PaintGeo.Encode((u, v) => colorAt(G3.Add(p0, G3.Add(G3.Mul(G3.Sub(p1, p0), u), G3.Mul(G3.Sub(p2, p0), v)))),
                               size, 0.3, 12);
    }

    // Moves the plane offset d off every corner of m (none closer than 2e-4), trying
    // steps of 0.00137 alternately above and below; after 200 tries, half a step up.
    public static double ClearOf(Mesh m, double[] n, double d)
    {
        bool Clear(double dd)
        {
            for (int i = 0; i < m.NV; i++)
                if (Math.Abs(n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2] - dd) < 0.0002) return false;
            return true;
        }
        if (Clear(d)) return d;
        for (int k = 1; k <= 200; k++)
        {
            // Integer division pairs the steps: k = 1..4 give offsets +0.00137, -0.00137, +0.00274
            // and -0.00274. Each try scans every corner.
            double c = d + (k % 2 == 1 ? 1 : -1) * ((k + 1) / 2) * 0.00137;
            if (Clear(c)) return c;
        }
        return d + 0.000685;
    }
}
