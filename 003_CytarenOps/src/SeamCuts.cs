using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Turns a line drawn on a model into a seam the model's parts can be cut along: the line is
/// fitted to a plane, built into a surface that follows the form's height along the line,
/// thickened into a thin blade, and the parts are cut by it into the two sides of the seam.
/// </summary>
public static class SeamCuts
{
    /// <summary>The blade's full thickness, and how far an outer edge may be pushed out.</summary>
    const double BladeMm = 0.02, MaxReachMm = 40;
    /// <summary>Loose bits of a cut smaller than this are dropped as crumbs.</summary>
    const double CrumbMm3 = 5;
    /// <summary>How many rounds the surface's outer edge is pushed out of the parts.</summary>
    const int MaxReachRounds = 8;
    /// <summary>Where the form's surface beside the seam lies within this many degrees of the
    /// cut, the piece on one side comes out as a thin edge; stretches of it shorter than
    /// <see cref="ThinEdgeShortestMm"/> are not counted.</summary>
    const double ThinEdgeDegrees = 25, ThinEdgeShortestMm = 4;

    /// <summary>Turns an edited line into something that can be cut along, or tells what is wrong
    /// with it.</summary>
    public static SeamFit Fit(IList<double[]> raw, double[] center, double S)
    {
        var fit = new SeamFit();
        // 0.1/S is 0.1 mm in model units.
        var pts = Thin(raw, 0.1 / S);
        fit.LengthMm = Length(pts) * S;
        // LengthMm is filled in even for a line this short.
        if (pts.Count < 6) { fit.Problem = "That line is too short to cut along."; return fit; }

        var frames = Spread(pts);
        var normals = new List<double[]> { frames[0] };
        // Crossing with x unless the normal lies nearly along x keeps the cross product from
        // nearing zero.
        var u = G3.Norm(G3.Cross(frames[0], Math.Abs(frames[0][0]) < .9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 }));
        var v = G3.Cross(frames[0], u);
        // Candidates come in order: the best-fit normal, then 24 normals tilted 8, 16 and 24
        // degrees around it at 45-degree steps, then the other two principal directions. The first
        // that leaves no unremovable crossing wins.
        foreach (var tilt in new[] { 8.0, 16.0, 24.0 })
            for (int k = 0; k < 8; k++)
            {
                // Adding tan(tilt) of a unit sideways vector to the unit normal tilts it by
                // exactly tilt degrees; e.g. 8 degrees gives e ≈ 0.1405.
                double ang = k * Math.PI / 4, e = Math.Tan(tilt * Math.PI / 180);
                normals.Add(G3.Norm(G3.Add(frames[0], G3.Add(G3.Mul(u, e * Math.Cos(ang)), G3.Mul(v, e * Math.Sin(ang))))));
            }
        normals.Add(frames[2]); normals.Add(frames[1]);

        double[] at = null;
        {
            var C = new double[3];
            double mass = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // Each point is weighted by the segment to its successor, the closing segment
                // included, so densely drawn stretches do not pull the centre.
                double w = Math.Sqrt(G3.Dist2(pts[i], pts[(i + 1) % pts.Count]));
                for (int k = 0; k < 3; k++) C[k] += pts[i][k] * w;
                mass += w;
            }
            for (int k = 0; k < 3; k++) C[k] /= Math.Max(mass, 1e-12);

            foreach (var nOut in normals)
            {
                var pl = PlaneSpec.Through(nOut, C, center);
                var F = pl.Frame(center);
                // at is set on every failed try, so when all fail it holds the crossing from the
                // last candidate.
                var loop = RemoveSmallLoops(pts, F, S, out at);
                if (at == null)
                {
                    pl = PlaneSpec.Through(F.N, C, center);
                    F = pl.Frame(center);
                    pl.Seam = loop;
                    fit.Plane = pl;
                    double stray = loop.Max(p => Math.Abs(F.H(p) - F.D));
                    fit.StrayMm = stray * S;
                    fit.LengthMm = Length(loop) * S;
                    // Area2D gives square model units; times S² it is mm². A loop under 4 mm² is
                    // reported, but the plane and loop are still returned.
                    if (Math.Abs(Area2D(loop, F)) * S * S < 4)
                    {
                        fit.Problem = "That loop is too small to cut along.";
                        fit.ProblemAt = loop[0];
                    }
                    return fit;
                }
            }
        }
        fit.Problem = "The line doubles back on itself as seen along the way the pieces would slide apart, so they could not come apart. Move it where it crosses.";
        fit.ProblemAt = at;
        return fit;
    }

    static double Length(IList<double[]> p)
    {
        double s = 0;
        for (int i = 0; i < p.Count; i++)
            s += Math.Sqrt(G3.Dist2(p[i], p[(i + 1) % p.Count]));
        return s;
    }

    static List<double[]> Thin(IList<double[]> raw, double minGap)
    {
        var outp = new List<double[]>();
        foreach (var p in raw)
            if (outp.Count == 0 || G3.Dist2(outp[outp.Count - 1], p) >= minGap * minGap)
                outp.Add(new[] { p[0], p[1], p[2] });
        // The line is closed, so tail points that come back within the gap of the first would make
        // a zero-length closing segment. At least one point is always kept.
        while (outp.Count > 1 && G3.Dist2(outp[0], outp[outp.Count - 1]) < minGap * minGap)
            outp.RemoveAt(outp.Count - 1);
        return outp;
    }

    /// <summary>The principal directions of a line's points, least spread first: the first is
    /// the normal of the plane the line lies closest to.</summary>
    static double[][] Spread(List<double[]> p)
    {
        var mean = new double[3];
        double mass = 0;
        int K = p.Count;
        var w = new double[K];
        for (int i = 0; i < K; i++)
        {
            // Each point weighs half of its two neighbouring segments, so uneven spacing does not
            // bias the fit.
            w[i] = (Math.Sqrt(G3.Dist2(p[i], p[(i + 1) % K])) +
                    Math.Sqrt(G3.Dist2(p[i], p[(i + K - 1) % K]))) / 2;
            mass += w[i];
            for (int k = 0; k < 3; k++) mean[k] += w[i] * p[i][k];
        }
        for (int k = 0; k < 3; k++) mean[k] /= mass;
        var c = new double[3, 3];
        for (int i = 0; i < K; i++)
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++)
                    c[a, b] += w[i] * (p[i][a] - mean[a]) * (p[i][b] - mean[b]);

        var V = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        // Jacobi rotations on the symmetric covariance each zero one off-diagonal entry. After the
        // sweeps, the diagonal holds the spread along each column of V.
        for (int sweep = 0; sweep < 24; sweep++)
            for (int q = 0; q < 2; q++)
                for (int r = q + 1; r < 3; r++)
                {
                    if (Math.Abs(c[q, r]) < 1e-30) continue;
                    double ang = .5 * Math.Atan2(2 * c[q, r], c[r, r] - c[q, q]);
                    double cs = Math.Cos(ang), sn = Math.Sin(ang);
                    for (int i = 0; i < 3; i++)
                    {
                        double cq = c[i, q], cr = c[i, r];
                        c[i, q] = cs * cq - sn * cr; c[i, r] = sn * cq + cs * cr;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        double cq = c[q, j], cr = c[r, j];
                        c[q, j] = cs * cq - sn * cr; c[r, j] = sn * cq + cs * cr;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        double vq = V[i, q], vr = V[i, r];
                        V[i, q] = cs * vq - sn * vr; V[i, r] = sn * vq + cs * vr;
                    }
                }
        return Enumerable.Range(0, 3).OrderBy(a => c[a, a])
            .Select(a => G3.Norm(new[] { V[0, a], V[1, a], V[2, a] })).ToArray();
    }

    static double Area2D(List<double[]> p, PlaneFrame F)
    {
        double s = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            s += F.Pu(p[j]) * F.Pv(p[i]) - F.Pu(p[i]) * F.Pv(p[j]);
        return s / 2;
    }

    /// <summary>Where the line, seen in the plane, crosses itself, keeps the longer of the two
    /// loops the crossing makes, as long as the shorter one is no more than 12 mm round. Returns
    /// where the crossing is when it cannot be taken out that way, or when too little is left.</summary>
    static List<double[]> RemoveSmallLoops(List<double[]> pts, PlaneFrame F, double S, out double[] crossingAt)
    {
        crossingAt = null;
        var outp = pts.ToList();
        for (int pass = 0; pass < 500; pass++)
        {
            if (!FindCrossing(outp, F, out int i, out int j)) return outp;

            double lens = 0, lenp = 0;
            // The loop between the crossing segments runs from point i+1 to point j. lens is its
            // length and lenp the rest of the line.
            for (int k = i + 1; k < j; k++) lens += Math.Sqrt(G3.Dist2(outp[k], outp[k + 1]));
            for (int k = 0; k < outp.Count; k++) lenp += Math.Sqrt(G3.Dist2(outp[k], outp[(k + 1) % outp.Count]));
            lenp -= lens;
            if (Math.Min(lens, lenp) * S > 12)
            {
                crossingAt = outp[i];
                return outp;
            }
            // Either the small loop's points are cut out, joining point i straight to point j+1,
            // or only the loop is kept. The crossing point itself is never inserted.
            if (lens <= lenp) outp.RemoveRange(i + 1, j - i);
            else outp = outp.GetRange(i + 1, j - i);
            // Under six points is too little to cut along, so the crossing is still reported.
            if (outp.Count < 6)
            {
                crossingAt = outp.Count > 0 ? outp[0] : pts[0];
                return outp;
            }
        }
        crossingAt = outp[0];
        return outp;
    }

    static bool FindCrossing(List<double[]> p, PlaneFrame F, out int first, out int second)
    {
        int K = p.Count;
        var u = new double[K];
        var v = new double[K];
        for (int i = 0; i < K; i++)
        {
            u[i] = F.Pu(p[i]);
            v[i] = F.Pv(p[i]);
        }
        return FindCrossing(u, v, out first, out second);
    }

    /// <summary>Two of the closed line's segments that cross each other in <paramref name="u"/>/<paramref name="v"/>,
    /// found by a sweep along <c>u</c> so that only segments whose <c>u</c> ranges meet are
    /// tested. <paramref name="first"/> is the lower of the two segment indices.</summary>
    static bool FindCrossing(double[] u, double[] v, out int first, out int second)
    {
        int K = u.Length;
        var order = Enumerable.Range(0, K).OrderBy(i => Math.Min(u[i], u[(i + 1) % K])).ToArray();
        var live = new List<int>();
        second = first = -1;
        foreach (int i in order)
        {
            int ni = (i + 1) % K;
            double lo = Math.Min(u[i], u[ni]);
            // Segments ending before this one starts cannot meet it or any later one.
            live.RemoveAll(j => Math.Max(u[j], u[(j + 1) % K]) < lo);
            foreach (int j in live)
            {
                int nj = (j + 1) % K;
                // Neighbouring segments always touch at their shared point, so they are skipped.
                if (j == ni || nj == i || j == i) continue;
                if (!Crosses(u[i], v[i], u[ni], v[ni], u[j], v[j], u[nj], v[nj])) continue;
                // This returns the first crossing found in sweep order, not the lowest indices.
                first = Math.Min(i, j); second = Math.Max(i, j);
                return true;
            }
            live.Add(i);
        }
        return false;
    }

    static bool Crosses(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy)
    {
        double d1 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        double d2 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
        double d3 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
        double d4 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
        // An end lying exactly on the other segment's line counts with the negative side, so a
        // mere touch may or may not count.
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
    }

    /// <summary>
    /// Builds the surface. Along the line it sits at the form's own height; outside the line it
    /// runs out to an edge pushed clear of the parts; inside, it steps down (with a ledge for a
    /// step seam) and ramps to a flat part on the plane itself. The ramp is sized to the line's
    /// height and to the widest circle the line holds, and narrowed until a flat part is left.
    /// </summary>
    public static SeamSurface Surface(PlaneSpec pl, PlaneFrame F, double S,
        double overshootMm = 0.4, Func<double[], double[], double> exit = null)
    {
        var pts = pl.Seam;
        int K = pts.Count;
        var us = new double[K];
        var vs = new double[K];
        var hs = new double[K];
        for (int i = 0; i < K; i++)
        {
            us[i] = F.Pu(pts[i]) * S;
            vs[i] = F.Pv(pts[i]) * S;
            // Heights stay in model units while u and v are scaled to mm. F.Pt below divides u and
            // v by S but takes the height as it is.
            hs[i] = F.H(pts[i]) - F.D;
        }
        // Counter-clockwise in the plane's own axes.
        double twice = 0;
        for (int i = 0, j = K - 1; i < K; j = i++)
            twice += us[j] * vs[i] - us[i] * vs[j];
        // OuterEdge takes the right-hand side as outward, and the turn tests in StripsHold and Zip
        // assume this direction too.
        if (twice < 0)
        {
            Array.Reverse(us);
            Array.Reverse(vs);
            Array.Reverse(hs);
        }
        var line = new Clipper2Lib.PathD(K);
        for (int i = 0; i < K; i++) line.Add(new Clipper2Lib.PointD(us[i], vs[i]));

        var form = new Clipper2Lib.PathsD { line };
        double R = InRadius(form);       // The widest circle inside the line

        double rise = hs.Max(h => Math.Abs(h)) * S;
        // A step seam keeps a ledge inside the line; the ramp down to the flat part is sized to
        // the line's height, within what the line's width allows.
        var step = pl.SeamFace.GetValueOrDefault() == SeamFace.Step;
        // Example with R = 10 mm: a step seam's ledge is 2 mm and any other is 1 mm. Both kinds
        // inset wallFrame by it, but only a step seam reports it in LedgeMm.
        double ledge = step
            ? Math.Min(2.5, 0.2 * R)
            : Math.Min(1, 0.15 * R);
        // Example: R = 10, rise 3 mm, no step. min(3.6, 6) = 3.6 against a floor of min(2, 3) = 2,
        // so the ramp is 3.6 mm. The floor keeps a ramp where the line is flat or narrow.
        double ramp = Math.Max(Math.Min(rise * 1.2, 0.7 * R - ledge),
            Math.Min(2, 0.3 * R));

        // The flat part inside the ramp, with the ramp narrowed until there is one.
        Clipper2Lib.PathsD flat = null;
        // Each failed try narrows the ramp to three quarters. After eight tries flat may still be
        // empty or tiny, and it is used as it is.
        for (int tries = 0; tries < 8; tries++)
        {
            flat = Clean(Clip.Offset(form, -(ledge + ramp), true));
            if (flat.Count > 0 && Math.Abs(Clip.Area(flat)) > .01) break;
            ramp *= .75;
        }
        var ring = OuterEdge(us, vs, hs, overshootMm, F, S, exit);
        bool open = StripsHold(us, vs, ring);
        var frame = open ? new Clipper2Lib.PathsD { ring } : OuterRegion(line, us, vs, ring);
        var wallFrame = Clean(Clip.Offset(form, -ledge, true));
        var levels = new List<Clipper2Lib.PathsD> { frame, form, wallFrame, flat };
        // The ledge level is dropped when the inset leaves nothing. Rows are built from levels
        // afterwards, so the two stay aligned.
        if (wallFrame.Count == 0) levels.RemoveAt(2);
        var surf = new SeamSurface
        {
            RampMm = ramp,
            LedgeMm = step ? ledge : 0,
            OvershootMm = overshootMm,
            FlatAreaMm2 = Math.Abs(Clip.Area(flat)),
            FlatInRadiusMm = InRadius(flat)
        };
        var rows = new List<int[][]>();
        for (int L = 0; L < levels.Count; L++)
            rows.Add(levels[L].Select(p => p.Select((pt, ix) =>
            {
                int vi = surf.V.Count / 3;
                // Taking heights by index holds only for the line and, when open, for the edge.
                // Both have exactly one point per line point, in the same order.
                double h = L == levels.Count - 1 ? 0                    // The flat part: on the plane
                    : (ReferenceEquals(levels[L], form) || open && ReferenceEquals(levels[L], frame))
                        ? hs[ix]                                        // The line's own heights
                        : HeightAt(pt.x, pt.y, us, vs, hs);             // Elsewhere: the nearest point of the line's height
                var w = F.Pt(pt.x / S, pt.y / S, F.D + h);
                surf.V.Add(w[0]); surf.V.Add(w[1]); surf.V.Add(w[2]);
                return vi;
            }).ToArray()).ToArray());

        if (open)
        {
            // The edge has a point for every point of the line: join them strip by strip.
            for (int i = 0; i < K; i++)
            {
                int nx = (i + 1) % K;
                int a = rows[0][0][i], b = rows[0][0][nx];
                int c = rows[1][0][i], e = rows[1][0][nx];
                foreach (var t in new[] { new[] { a, b, c }, new[] { b, e, c } })
                {
                    // Winding is reversed when F.Sign is negative; the zip, annulus and fill below
                    // follow the same rule.
                    if (F.Sign > 0) { surf.T.Add(t[0]); surf.T.Add(t[1]); surf.T.Add(t[2]); }
                    else { surf.T.Add(t[0]); surf.T.Add(t[2]); surf.T.Add(t[1]); }
                    surf.Flat.Add(false);
                }
            }
        }
        else Annulus(levels[0], rows[0], levels[1], rows[1], surf, false, F.Sign);
        for (int l = 1; l + 1 < levels.Count; l++)
        {
            // Zipping is tried only between the line and the next level in, and only when that
            // level is a single counter-clockwise loop. Otherwise, or if a triangle would turn
            // over, the pair is filled as an annulus.
            bool zipped = l == 1 && levels[l + 1].Count == 1 && Clipper2Lib.Clipper.Area(levels[l + 1][0]) > 0
                && Zip(levels[l][0], rows[l][0], levels[l + 1][0], rows[l + 1][0], surf, F.Sign);
            if (!zipped) Annulus(levels[l], rows[l], levels[l + 1], rows[l + 1], surf, false, F.Sign);
        }
        for (int i = 0; i < flat.Count; i++)
            Fill(new List<Clipper2Lib.PathD> { flat[i] }, new List<int[]> { rows[rows.Count - 1][i] }, surf, true, F.Sign);
        return surf;
    }

    /// <summary>
    /// The surface's outer edge: each point of the line pushed out across the line by the
    /// overshoot, and, where a ray out from the edge still runs inside a part, pushed further
    /// out past where it leaves it - never beyond the room before the line comes back, and for
    /// at most <see cref="MaxReachRounds"/> rounds. Each point goes as far out as the furthest
    /// of its neighbours, so the edge stays smooth.
    /// </summary>
    static Clipper2Lib.PathD OuterEdge(double[] us, double[] vs, double[] hs,
        double overshootMm, PlaneFrame F, double S, Func<double[], double[], double> exit)
    {
        int K = us.Length;
        var line = new Clipper2Lib.PathD(K);
        for (int i = 0; i < K; i++) line.Add(new Clipper2Lib.PointD(us[i], vs[i]));
        double cu = 0;
        for (int i = 0, j = K - 1; i < K; j = i++)
        {
            cu += Math.Sqrt((us[i] - us[j]) * (us[i] - us[j]) +
                (vs[i] - vs[j]) * (vs[i] - vs[j]));
        }
        // Enough of the line on each side of a point to judge which way is out there: two
        // millimetres, but no more than an eighth of the line's points.
        int radius = Math.Max(1, (int)Math.Ceiling(2 / Math.Max(cu / K, 1e-6)));
        radius = Math.Min(radius, Math.Max(1, K / 8));
        var nu = new double[K];
        var nv = new double[K];
        var reach = new double[K];
        var dirs = new double[K][];
        var room = new double[K];
        for (int i = 0; i < K; i++)
        {
            int pv = (i + K - radius) % K, nx = (i + radius) % K;
            double au = us[nx] - us[pv], av = vs[nx] - vs[pv];
            double al = Math.Sqrt(au * au + av * av);
            if (al < 1e-9)
            {
                au = us[(i + 1) % K] - us[i];
                av = vs[(i + 1) % K] - vs[i];
                al = Math.Max(Math.Sqrt(au * au + av * av), 1e-9);
            }
            // The line runs counter-clockwise, so turning the chord a quarter turn clockwise
            // points away from its inside.
            nu[i] = av / al;
            nv[i] = -au / al;
            reach[i] = overshootMm;
            if (exit != null)
            {
                dirs[i] = new[]
                {
                    F.U[0] * nu[i] + F.W[0] * nv[i],
                    F.U[1] * nu[i] + F.W[1] * nv[i],
                    F.U[2] * nu[i] + F.W[2] * nv[i]
                };
                // Room is the distance until the ray meets the line again, or MaxReachMm where
                // that is shorter, plus one overshoot. When nothing is met, UntilLine's MaxValue
                // leaves the 40 mm cap.
                room[i] = Math.Min(MaxReachMm, UntilLine(us, vs, i, nu[i], nv[i])) + overshootMm;
            }
        }
        // For smoothing, each edge point takes the deepest reach within half the judging radius on
        // either side.
        int band = Math.Max(1, radius / 2);
        var ring = new Clipper2Lib.PathD(K);
        for (int round = 0; ; round++)
        {
            ring.Clear();
            for (int i = 0; i < K; i++)
            {
                double depth = reach[i];
                for (int k = -band; k <= band; k++)
                    depth = Math.Max(depth, reach[(i + k + K) % K]);
                ring.Add(new Clipper2Lib.PointD(us[i] + nu[i] * depth, vs[i] + nv[i] * depth));
            }
            // Round 0 builds the edge from the overshoot alone. The edge returned at round
            // MaxReachRounds reflects eight rounds of probing.
            if (exit == null || round == MaxReachRounds) return ring;

            // An edge point still inside a part is pushed out past where the ray leaves it; a
            // probe between two points pushes both.
            Func<int, int, double, double, double, bool> probe = (i, j, x, y, h) =>
            {
                // A probe stops once either point has used up its room. It is also skipped where
                // the probe point lies inside the line's own area.
                if (reach[i] >= room[i] || reach[j] >= room[j] || Inside(line, new Clipper2Lib.PointD(x, y)))
                    return false;
                // exit works in model space at the line's height there and returns model units.
                // d·S turns that into mm, and one overshoot is added past the exit.
                double d = exit(F.Pt(x / S, y / S, F.D + h), dirs[i]);
                if (d <= 0) return false;
                reach[i] = Math.Min(room[i], reach[i] + d * S + overshootMm);
                if (j != i) reach[j] = Math.Min(room[j], reach[j] + d * S + overshootMm);
                return true;
            };
            bool moved = false;
            for (int i = 0; i < K; i++)
            {
                int nx = (i + 1) % K;
                moved |= probe(i, i, ring[i].x, ring[i].y, hs[i]);
                moved |= probe(i, nx, (ring[i].x + ring[nx].x) / 2, (ring[i].y + ring[nx].y) / 2,
                    (hs[i] + hs[nx]) / 2);
            }
            if (!moved) return ring;
        }
    }

    /// <summary>How far along (<paramref name="dx"/>, <paramref name="dy"/>) from point
    /// <paramref name="i"/> the line is met again.</summary>
    static double UntilLine(double[] us, double[] vs, int i, double dx, double dy)
    {
        int K = us.Length;
        double best = double.MaxValue;
        for (int j = 0; j < K; j++)
        {
            int nx = (j + 1) % K;
            if (j == i || nx == i) continue;
            double ex = us[nx] - us[j], ey = vs[nx] - vs[j];
            double den = dx * ey - dy * ex;
            if (Math.Abs(den) < 1e-12) continue;
            double rx = us[j] - us[i], ry = vs[j] - vs[i];
            double t = (rx * ey - ry * ex) / den;    // Along the direction
            double s = (rx * dy - ry * dx) / den;    // Along the segment
            // t must be strictly positive and s must lie within the segment. Segments touching
            // point i are skipped, since they meet it at t = 0.
            if (t > 0 && s >= 0 && s <= 1 && t < best) best = t;
        }
        return best;
    }

    /// <summary>Whether every strip between a segment of the line and the matching segment of
    /// the edge keeps its turn, and the edge does not cross itself - so the two can be joined
    /// point for point.</summary>
    static bool StripsHold(double[] us, double[] vs, Clipper2Lib.PathD edge)
    {
        int K = us.Length;
        Func<Clipper2Lib.PointD, double, double, double, double, double> side = (a, bx, by, cx, cy) =>
            (bx - a.x) * (cy - a.y) - (by - a.y) * (cx - a.x);
        for (int i = 0; i < K; i++)
        {
            int nx = (i + 1) % K;
            // Neither the edge side nor the line side of a strip may turn clockwise; one clockwise
            // turn means the strip folds over.
            if (side(edge[i], edge[nx].x, edge[nx].y, us[i], vs[i]) < 0 ||
                side(edge[nx], us[nx], vs[nx], us[i], vs[i]) < 0)
                return false;
        }
        var du = new double[K];
        var dv = new double[K];
        for (int i = 0; i < K; i++) { du[i] = edge[i].x; dv[i] = edge[i].y; }
        return !FindCrossing(du, dv, out _, out _);
    }

    static Clipper2Lib.PathsD OuterRegion(Clipper2Lib.PathD seam, double[] us, double[] vs, Clipper2Lib.PathD edge)
    {
        int K = us.Length;
        var parts = new Clipper2Lib.PathsD { seam };
        for (int i = 0; i < K; i++)
        {
            int nx = (i + 1) % K;
            var a = new Clipper2Lib.PathD
            {
                new Clipper2Lib.PointD(us[i], vs[i]),
                edge[i],
                edge[nx],
                new Clipper2Lib.PointD(us[nx], vs[nx])
            };
            if (Clipper2Lib.Clipper.Area(a) < 0) a.Reverse();
            parts.Add(a);
        }
        // The line's area together with every strip out to the edge, grown by the blade's width.
        var under = new Clipper2Lib.PathsD { Biggest(Clip.Union(parts, null)) };
        return new Clipper2Lib.PathsD { Biggest(Clean(Clip.Offset(under, BladeMm, true))) };
    }

    static Clipper2Lib.PathD Biggest(Clipper2Lib.PathsD a)
    {
        Clipper2Lib.PathD best = null; double bestArea = 0;
        foreach (var p in a)
        {
            double area = Clipper2Lib.Clipper.Area(p);
            if (area > bestArea) { bestArea = area; best = p; }
        }
        return best;
    }

    static Clipper2Lib.PathsD Clean(Clipper2Lib.PathsD a)
    {
        var outp = new Clipper2Lib.PathsD();
        foreach (var p0 in a)
        {
            var p = new Clipper2Lib.PathD(p0.Count);
            foreach (var q in p0)
                if (p.Count == 0 || Math.Abs(p[p.Count - 1].x - q.x) > 1e-6 ||
                    Math.Abs(p[p.Count - 1].y - q.y) > 1e-6) p.Add(q);
            while (p.Count > 1 && Math.Abs(p[0].x - p[p.Count - 1].x) < 1e-6 &&
                Math.Abs(p[0].y - p[p.Count - 1].y) < 1e-6) p.RemoveAt(p.Count - 1);
            // Paths with fewer than three distinct points, or with an area under 1e-6, are
            // dropped, so a level can come back empty.
            if (p.Count >= 3 && Math.Abs(Clipper2Lib.Clipper.Area(p)) > 1e-6) outp.Add(p);
        }
        return outp;
    }

    /// <summary>
    /// The radius of the widest circle that fits inside <paramref name="paths"/>: how far they
    /// can be inset before nothing is left, found by bisection on a copy thinned to about 300
    /// points a path.
    /// </summary>
    static double InRadius(Clipper2Lib.PathsD paths)
    {
        var thin = new Clipper2Lib.PathsD();
        foreach (var p in paths)
        {
            // Only every step-th point is kept, so a 1,200-point path keeps 300.
            int step = Math.Max(1, p.Count / 300);
            var q = new Clipper2Lib.PathD();
            for (int i = 0; i < p.Count; i += step) q.Add(p[i]);
            thin.Add(q);
        }
        double lo = 0, hi = 1;
        foreach (var p in paths)
            foreach (var q in p)
                hi = Math.Max(hi, Math.Max(Math.Abs(q.x), Math.Abs(q.y)));
        // The search starts at twice the largest coordinate, never below 2, and twelve halvings
        // narrow it to hi/4096. Example: coordinates up to 50 mm give hi = 100 and a step of about
        // 0.024 mm.
        hi *= 2;
        // Inset by the middle radius: if anything is left, the circle fits.
        for (int t = 0; t < 12; t++)
        {
            double m = (lo + hi) / 2;
            var g = Clip.Offset(thin, -m, false);
            if (g.Count > 0) lo = m; else hi = m;
        }
        return lo;
    }

    static double HeightAt(double x, double y, double[] us, double[] vs, double[] hs)
    {
        int K = us.Length;
        double best = double.MaxValue, bestH = 0;
        for (int i = 0, j = K - 1; i < K; j = i++)
        {
            double ax = us[j], ay = vs[j];
            double ux = us[i] - ax, uy = vs[i] - ay;
            double den = ux * ux + uy * uy;
            double t = den > 0 ? Math.Max(0, Math.Min(1, ((x - ax) * ux + (y - ay) * uy) / den)) : 0;
            double dx = ax + t * ux - x, dy = ay + t * uy - y;
            double d = dx * dx + dy * dy;
            // The height is interpolated along the nearest segment; an empty line gives 0.
            if (d < best) { best = d; bestH = hs[j] + t * (hs[i] - hs[j]); }
        }
        return bestH;
    }

    /// <summary>
    /// Joins two rings that lie one inside the other with one triangle at a time, starting from
    /// the point of <paramref name="b"/> nearest the first of <paramref name="a"/> and always
    /// taking the shorter of the two diagonals. Where a triangle would turn over, takes back what
    /// it added and returns false, so the caller fills the annulus instead.
    /// </summary>
    static bool Zip(Clipper2Lib.PathD a, int[] aIds, Clipper2Lib.PathD b, int[] bIds,
        SeamSurface surf, int sign)
    {
        int t0 = surf.T.Count, f0 = surf.Flat.Count;
        int A = a.Count, B = b.Count;
        int bAt = 0;
        Func<Clipper2Lib.PointD, Clipper2Lib.PointD, double> Sq = (p, q) =>
            (p.x - q.x) * (p.x - q.x) + (p.y - q.y) * (p.y - q.y);
        double bestD = double.MaxValue;
        for (int j = 0; j < B; j++)
        {
            double d = Sq(a[0], b[j]);
            if (d < bestD) { bestD = d; bAt = j; }
        }
        Action<int, int, int> emit = (p, q, r) =>
        {
            if (sign > 0) { surf.T.Add(p); surf.T.Add(q); surf.T.Add(r); }
            else { surf.T.Add(p); surf.T.Add(r); surf.T.Add(q); }
            surf.Flat.Add(false);
        };
        for (int u = 0, v = 0; u < A || v < B;)
        {
            int hl = u % A, hr = (u + 1) % A, lr = (bAt + v) % B, rr = (bAt + v + 1) % B;
            // Advance along a when its new diagonal is no longer than the one along b; once b is
            // used up, only a advances. Each ring is walked once round, making A + B triangles.
            bool advanceHigh = v >= B || (u < A && Sq(a[hr], b[lr]) <= Sq(a[hl], b[rr]));
            var pa = a[hl]; var pb = advanceHigh ? a[hr] : b[rr]; var pc = b[lr];
            double cross = (pb.x - pa.x) * (pc.y - pa.y) - (pb.y - pa.y) * (pc.x - pa.x);
            // A clockwise triangle in the plane would face the wrong way. Everything added since
            // t0 and f0 is taken back.
            if (cross < 0)
            {
                surf.T.RemoveRange(t0, surf.T.Count - t0);
                surf.Flat.RemoveRange(f0, surf.Flat.Count - f0);
                return false;
            }
            if (advanceHigh) { emit(aIds[hl], aIds[hr], bIds[lr]); u++; }
            else { emit(aIds[hl], bIds[rr], bIds[lr]); v++; }
        }
        return true;
    }

    static void Annulus(Clipper2Lib.PathsD outer, int[][] outerIds, Clipper2Lib.PathsD inner,
        int[][] innerIds, SeamSurface surf, bool flat, int sign)
    {
        var innerUsed = new bool[inner.Count];
        for (int i = 0; i < outer.Count; i++)
        {
            if (Clipper2Lib.Clipper.Area(outer[i]) <= 0) continue;
            var loops = new List<Clipper2Lib.PathD> { outer[i] };
            var ids = new List<int[]> { outerIds[i] };
            // Holes and inner rings are matched to an outer ring by their first point only. Each
            // inner ring goes to the first outer ring that holds it.
            for (int j = 0; j < outer.Count; j++)
                if (Clipper2Lib.Clipper.Area(outer[j]) < 0 && Inside(outer[i], outer[j][0]))
                { loops.Add(outer[j]); ids.Add(outerIds[j]); }
            for (int k = 0; k < inner.Count; k++)
                if (!innerUsed[k] && Inside(outer[i], inner[k][0]))
                { loops.Add(inner[k]); ids.Add(innerIds[k]); innerUsed[k] = true; }
            Fill(loops, ids, surf, flat, sign);
        }
    }

    static bool Inside(Clipper2Lib.PathD poly, Clipper2Lib.PointD p)
    {
        bool io = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) /
                (poly[j].y - poly[i].y) + poly[i].x) io = !io;
        // Even-odd test; points on the border may come out either way.
        return io;
    }

    static void Fill(List<Clipper2Lib.PathD> loops, List<int[]> loopIds, SeamSurface surf, bool flat, int sign)
    {
        var xy = new List<double>();
        var ids = new List<int>();
        var hole = new List<int>();
        for (int ri = 0; ri < loops.Count; ri++)
        {
            // hole holds the start index of each loop after the first. ids maps Earcut's local
            // indices back to surface vertices.
            if (ri > 0) hole.Add(ids.Count);
            for (int i = 0; i < loops[ri].Count; i++)
            {
                xy.Add(loops[ri][i].x);
                xy.Add(loops[ri][i].y);
                ids.Add(loopIds[ri][i]);
            }
        }
        var coords = xy.ToArray();
        var holes = hole.ToArray();
        var tris = Earcut.Triangulate(coords, holes);
        Earcut.RemoveSlivers(coords, tris, 1e-4);
        Earcut.WindPositive(coords, tris);
        Earcut.CloseGaps(coords, tris, holes);
        for (int k = 0; k < tris.Count; k += 3)
        {
            int i0 = ids[tris[k]], i1 = ids[tris[k + 1]], i2 = ids[tris[k + 2]];
            if (sign > 0) { surf.T.Add(i0); surf.T.Add(i1); surf.T.Add(i2); }
            else { surf.T.Add(i0); surf.T.Add(i2); surf.T.Add(i1); }
            surf.Flat.Add(flat);
        }
    }

    /// <summary>
    /// The surface thickened into a thin solid along the plane's normal, half the blade's
    /// thickness to each side. Its faces are painted as cut <paramref name="k"/>'s caps - the flat
    /// part one way, the rest another - and its open edges are closed with side walls.
    /// </summary>
    public static Mesh Blade(SeamSurface surf, PlaneFrame F, int k, double S)
    {
        // BladeMm is in mm and S is mm per model unit. This is 0.01 mm in model units; e.g. S =
        // 0.1 gives 0.1 units.
        double m = BladeMm / 2 / S;     // Half the blade on each side
        int V = surf.V.Count / 3;
        var blade = new Mesh();
        blade.V.Capacity = 6 * V;
        for (int v = 0; v < V; v++)
            for (int i = 0; i < 3; i++) blade.V.Add(surf.V[3 * v + i] + F.N[i] * m);
        for (int v = 0; v < V; v++)
            for (int i = 0; i < 3; i++) blade.V.Add(surf.V[3 * v + i] - F.N[i] * m);
        string cap = "CAP:" + k, rim = "CAPR:" + k;
        var inSurf = new HashSet<long>(LongMix.I);
        int tris = surf.T.Count / 3;
        for (int ti = 0; ti < tris; ti++)
        {
            int i0 = surf.T[3 * ti], i1 = surf.T[3 * ti + 1], i2 = surf.T[3 * ti + 2];
            // Flat triangles get the cut's CAP paint and all others CAPR. CutShell and WhereJoined
            // find cap faces by these two names.
            string p = surf.Flat[ti] ? cap : rim;
            blade.T.Add(i0); blade.T.Add(i1); blade.T.Add(i2); blade.P.Add(p);
            // The lower copy's triangles are wound the other way so both faces of the blade turn
            // outward.
            blade.T.Add(V + i0); blade.T.Add(V + i2); blade.T.Add(V + i1); blade.P.Add(p);
            // Directed edges are packed as two 32-bit halves; the uint cast keeps the low half
            // from sign-extending into the high one.
            inSurf.Add((long)i0 << 32 | (uint)i1);
            inSurf.Add((long)i1 << 32 | (uint)i2);
            inSurf.Add((long)i2 << 32 | (uint)i0);
        }
        for (int ti = 0; ti < tris; ti++)
            for (int j = 0; j < 3; j++)
            {
                int i0 = surf.T[3 * ti + j], i1 = surf.T[3 * ti + (j + 1) % 3];
                // An edge whose reverse is not in the surface lies on its open border. It gets a
                // wall of two triangles joining the upper and lower copies.
                if (inSurf.Contains((long)i1 << 32 | (uint)i0)) continue;
                blade.T.Add(i1); blade.T.Add(i0); blade.T.Add(V + i0); blade.P.Add(rim);
                blade.T.Add(i1); blade.T.Add(V + i0); blade.T.Add(V + i1); blade.P.Add(rim);
            }
        return blade;
    }

    /// <summary>
    /// What cut <paramref name="k"/> does to the work it is handed: every piece cut along the
    /// seam or left whole, with the side each one goes to. The surface is tried with a small
    /// overshoot first and a larger one where that leaves parts unseparated.
    /// </summary>
    public static SeamPlan Plan(PlaneSpec pl, PlaneFrame F, int k,
        List<KeyValuePair<Mesh, int>> work, double S)
    {
        if (pl.Seam.Count < 6 || FindCrossing(pl.Seam, F, out _, out _))
            return new SeamPlan { BadLine = true };
        var lo = new[] { 1e30, 1e30, 1e30 };
        var hi = new[] { -1e30, -1e30, -1e30 };
        foreach (var p in pl.Seam)
            for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], p[i]); hi[i] = Math.Max(hi[i], p[i]); }
        // This is 40 mm in model units. Only parts whose box comes within it of the seam's box are
        // searched for ways out, but all parts are still cut.
        double far = MaxReachMm / Math.Max(S, 1e-9);
        var near = new List<TriBvh>();
        foreach (var w in work)
        {
            w.Key.BBox(out double[] mn, out double[] mx);
            bool out_ = false;
            for (int i = 0; i < 3; i++)
                if (mn[i] > hi[i] + far || mx[i] < lo[i] - far) out_ = true;
            if (!out_ && w.Key.NT > 0) near.Add(new TriBvh(w.Key, 6));
        }
        Func<double[], double[], double> exit = (p, dir) => WayOut(p, dir, near, far);
        SeamPlan plan = null;
        // The larger overshoot is tried only when some shell was left unseparated. If both fail,
        // the second plan is kept.
        foreach (double overshoot in new[] { 0.4, 2.0 })
        {
            plan = new SeamPlan();
            var surf = Surface(pl, F, S, overshoot, exit);
            plan.Surface = surf;
            var blade = Blade(surf, F, k, S);
            double[] smn, smx;
            blade.BBox(out smn, out smx);
            using var tool = Solid.FromMesh(blade);
            foreach (var g in work.GroupBy(w => w.Value).OrderBy(g => g.Key))
                CutCell(plan, g.ToList(), tool, smn, smx, F, k, S);
            if (plan.Separated || plan.ShellsNotSeparated == 0) break;
        }
        MeasureThinEdge(plan, pl, F, near, S);
        return plan;
    }

    /// <summary>
    /// Adds up the stretches of the seam, each at least <see cref="ThinEdgeShortestMm"/> long,
    /// where the form's surface near the line lies within <see cref="ThinEdgeDegrees"/> of the
    /// cut or rises too steeply for the ramp, and marks the worst point of them.
    /// </summary>
    static void MeasureThinEdge(SeamPlan plan, PlaneSpec pl, PlaneFrame F,
        List<TriBvh> trees, double S)
    {
        var seam = pl.Seam;
        int N = seam.Count;
        if (trees.Count == 0 || N < 6) return;
        double pinch = ThinEdgeDegrees * Math.PI / 180;
        // This is 3 mm in model units. A seam point with no triangle that near gets no normal and
        // adds nothing to the window sums.
        double search = 3 / S;
        var lens = new double[N];
        var cut = new double[N][];
        var o = new double[3];
        double dd = 0;
        for (int i = 0; i < N; i++)
        {
            lens[i] = Math.Sqrt(G3.Dist2(seam[i], seam[(i + 1) % N]));
            double reach = double.MaxValue; int t = -1; TriBvh src = null;
            foreach (var b in trees)
            {
                int c = b.Nearest(seam[i], search, out dd, o);
                if (c >= 0 && dd < reach) { reach = dd; t = c; src = b; }
            }
            if (t >= 0) cut[i] = TriNormal(src.Mesh, t);
        }
        double total = lens.Sum();
        if (total <= 0) return;
        // The window spans about 1.5 mm of points, at least one, but never so wide that it wraps
        // onto itself.
        int window = Math.Max(1, (int)Math.Round(1.5 / S / (total / N)));
        window = Math.Min(window, (N - 1) / 2);
        var deep = new bool[N];
        double worst = 0; var at = new double[N];
        for (int i = 0; i < N; i++)
        {
            var forward = G3.Sub(seam[(i + 1) % N], seam[(i + N - 1) % N]);
            double fl = Math.Sqrt(G3.Dot(forward, forward));
            if (fl <= 0) continue;
            forward = G3.Mul(forward, 1 / fl);
            // This is the plane's normal with its part along the seam removed. A turn near 1 means
            // the form there lies almost parallel to the cut.
            var along = G3.Sub(F.N, G3.Mul(forward, G3.Dot(F.N, forward)));
            double an = Math.Sqrt(G3.Dot(along, along));
            if (an <= 1e-9) continue;
            along = G3.Mul(along, 1 / an);
            var into = new double[3];
            for (int k = -window; k <= window; k++)
            {
                var n = cut[(i + k + N) % N];
                if (n != null)
                    for (int ax = 0; ax < 3; ax++) into[ax] += n[ax];
            }
            double il = Math.Sqrt(G3.Dot(into, into));
            if (il <= 1e-9) continue;
            double turn = Math.Abs(G3.Dot(along, into)) / il;
            at[i] = turn;
            // cos 25° ≈ 0.906, so e.g. a turn of 0.95 marks the point thin.
            deep[i] = turn > Math.Cos(pinch);
            double height = Math.Abs(F.H(seam[i]) - F.D) * S;
            double rise = height / Math.Max(plan.Surface.RampMm, 1e-6);
            // tan 65° ≈ 2.14. Example: 3 mm high against a 1.2 mm ramp gives 2.5, so the point is
            // marked and scored sin(atan 2.5) ≈ 0.93 unless its turn is higher.
            if (rise > Math.Tan(65 * Math.PI / 180))
            {
                deep[i] = true;
                at[i] = Math.Max(turn, Math.Cos(Math.PI / 2 - Math.Atan(rise)));
            }
        }
        // Starting the scan at a point that is not thin keeps a stretch that wraps past index 0 in
        // one piece.
        int quiet = Array.IndexOf(deep, false);
        if (quiet < 0)
        {
            plan.ThinEdgeMm = total * S;
            plan.ThinAt = seam[Array.IndexOf(at, at.Max())];
            return;
        }
        for (int span0 = 0; span0 < N; )
        {
            int i = (quiet + span0) % N;
            if (!deep[i]) { span0++; continue; }
            double gap = 0;
            int j = span0, hi = i;
            for (; j < N && deep[(quiet + j) % N]; j++)
            {
                int s = (quiet + j) % N;
                // lens[s] is the segment from s to the next point, so a stretch counts one segment
                // per thin point.
                gap += lens[s];
                if (at[s] > at[hi]) hi = s;
            }
            if (gap * S >= ThinEdgeShortestMm)
            {
                plan.ThinEdgeMm += gap * S;
                if (at[hi] > worst) { worst = at[hi]; plan.ThinAt = seam[hi]; }
            }
            span0 = j;
        }
    }

    static double[] TriNormal(Mesh m, int t)
    {
        var p0 = PaintRefs.Vtx(m, m.T[3 * t]);
        var n = G3.Cross(G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 1]), p0), G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 2]), p0));
        double L = Math.Sqrt(G3.Dot(n, n));
        if (L <= 0) return null;
        return G3.Mul(n, 1 / L);
    }

    /// <summary>
    /// How far along <paramref name="dir"/> from <paramref name="p"/> the work still encloses the
    /// point: nothing when it already starts in the open, else the distance to where the ray has
    /// left every part, stepping a hair past each exit. Past <paramref name="limit"/> no ray is
    /// walked.
    /// </summary>
    static double WayOut(double[] p, double[] dir, List<TriBvh> trees, double limit)
    {
        // The walk starts a hair out at limit·1e-4, so a point on the surface is not taken as
        // inside. With a 40 mm limit that hair is 0.004 mm.
        double t = limit * 1e-4;
        var q = new double[3];
        for (int step = 0; step < 16; step++)
        {
            for (int i = 0; i < 3; i++) q[i] = p[i] + dir[i] * t;
            double reach = 0;
            foreach (var b in trees)
            {
                var hits = new List<(double, int)>();
                b.RaycastAll(q, dir, 1e30, hits);
                // An odd number of hits ahead means the point is inside that part, and the nearest
                // hit is where the ray leaves it. The part that holds the point furthest sets the
                // step.
                if (hits.Count % 2 == 1) reach = Math.Max(reach, hits.Min(h => h.Item1));
            }
            // Nothing encloses the point: 0 if it was already outside at the start, else the
            // distance walked.
            if (reach <= 0) return t <= limit * 1e-4 ? 0 : t;
            t += reach + limit * 1e-4;
            if (t >= limit) return limit;
        }
        // After 16 steps the distance so far is returned, even if the point is still inside.
        return t;
    }

    /// <summary>Cuts one group of the work with the blade and gives every piece a side: cut
    /// pieces by their caps, pieces left whole by the cut pieces they touch, and the rest by
    /// which side of the plane their box centre lies on.</summary>
    static void CutCell(SeamPlan plan, List<KeyValuePair<Mesh, int>> items, Solid tool,
        double[] bmn, double[] bmx, PlaneFrame F, int k, double S)
    {
        var untouched = new List<Mesh>();
        var sides = new List<SidePiece>();
        foreach (var it in items)
        {
            it.Key.BBox(out double[] mn, out double[] mx);
            // Shells whose box misses the blade's box are left whole without cutting.
            if (mx[0] < bmn[0] || mn[0] > bmx[0] || mx[1] < bmn[1] || mn[1] > bmx[1] ||
                mx[2] < bmn[2] || mn[2] > bmx[2]) { untouched.Add(it.Key); continue; }
            var parts = CutShell(plan, it.Key, tool, F, k, S);
            if (parts == null) { untouched.Add(it.Key); continue; }
            plan.Set(it.Key, parts.Select(p => new KeyValuePair<Mesh, bool>(p.M, p.Pos)));
            sides.AddRange(parts);
            plan.ShellsCut++;
        }
        // Nothing was cut in this group, so every piece goes to the negative side.
        if (sides.Count == 0)
        {
            foreach (var m in untouched) plan.Set(m, new[] { new KeyValuePair<Mesh, bool>(m, false) });
            foreach (var it in items)
                if (!untouched.Contains(it.Key)) plan.Set(it.Key, new[] { new KeyValuePair<Mesh, bool>(it.Key, false) });
            return;
        }

        // Pieces the blade did not cut take the side of the cut pieces they touch, a few passes
        // over so that touching a newly placed piece counts too.
        var touch = BladeMm / Math.Max(S, 1e-9);
        var placed = new List<SidePiece>(sides);
        var unsided = untouched.ToList();
        for (int pass = 0; pass < 4 && unsided.Count > 0; pass++)
        {
            bool any = false;
            foreach (var m in unsided.ToList())
            {
                bool? pos = SideByContact(m, placed, touch);
                if (pos == null) continue;
                m.BBox(out double[] pmn, out double[] pmx);
                placed.Add(new SidePiece { M = m, Pos = pos.Value, Mn = pmn, Mx = pmx });
                plan.Set(m, new[] { new KeyValuePair<Mesh, bool>(m, pos.Value) });
                unsided.Remove(m);
                any = true;
            }
            if (!any) break;
        }
        foreach (var m in unsided)
        {
            m.BBox(out double[] mn, out double[] mx);
            // Whatever still touches nothing goes by which side of the plane its box centre lies
            // on.
            bool pos = F.H((mn[0] + mx[0]) / 2, (mn[1] + mx[1]) / 2, (mn[2] + mx[2]) / 2) > F.D;
            placed.Add(new SidePiece { M = m, Pos = pos, Mn = mn, Mx = mx });
            plan.Set(m, new[] { new KeyValuePair<Mesh, bool>(m, pos) });
        }

        foreach (var p in placed)
        {
            // Boxes hold min x, y, z, then max x, y, z. They are made on first use and grow across
            // all groups of the plan.
            double[] box = p.Pos ? plan.PosBox ?? (plan.PosBox = new[] { 1e30, 1e30, 1e30, -1e30, -1e30, -1e30 })
                                 : plan.NegBox ?? (plan.NegBox = new[] { 1e30, 1e30, 1e30, -1e30, -1e30, -1e30 });
            for (int i = 0; i < 3; i++)
            {
                box[i] = Math.Min(box[i], p.Mn[i]);
                box[3 + i] = Math.Max(box[3 + i], p.Mx[i]);
            }
        }
    }

    /// <summary>Cuts one shell with the blade. The bodies that come out are sided by the signed
    /// area of their cap faces; a shell whose largest body has caps facing both ways about
    /// equally, or that lacks a body on either side, was not separated. Small loose bodies are
    /// dropped as crumbs, and bodies with no cap take the side of the smallest piece whose box
    /// holds them.</summary>
    static List<SidePiece> CutShell(SeamPlan plan, Mesh shell, Solid tool, PlaneFrame F,
        int k, double S)
    {
        string cap = "CAP:" + k, rim = "CAPR:" + k;
        Solid s;
        try { s = Solid.FromMesh(shell); }
        catch (SolidException)
        {
            shell.BBox(out double[] omn, out double[] omx);
            plan.OpenParts.Add(string.Format(CultureInfo.InvariantCulture, "a part around ({0:F1}, {1:F1}, {2:F1})",
                (omn[0] + omx[0]) / 2, (omn[1] + omx[1]) / 2, (omn[2] + omx[2]) / 2));
            return null;
        }
        using (s)
        using (var cut = s.Minus(tool))
        {
            // The volumes are compared in mm³. A change under 1e-5 mm³ means the blade took
            // nothing out, so the shell stays whole.
            if (Math.Abs(s.Volume - cut.Volume) * S * S * S < 1e-5) return null; // The seam never touched it
            var mesh = cut.ToMesh();
            // Cap faces are found by paint, so the paint list must match the triangles one for
            // one.
            if (mesh.P.Count != mesh.NT) return null;
            mesh.CollapseShortEdges(1e-5, Keys.Points(shell));
            var parts = new List<SidePiece>();
            var capless = new List<Mesh>();
            // Each body with its volume, the signed area of its caps along the normal, and their area.
            var bodies = new List<Tuple<Mesh, double, double, double>>();
            foreach (var b in mesh.Shells())
            {
                double signed = 0, area = 0;
                for (int t = 0; t < b.NT; t++)
                {
                    string paint = b.P[t];
                    if (paint != cap && paint != rim) continue;
                    var v0 = PaintRefs.Vtx(b, b.T[3 * t]);
                    var n = G3.Cross(G3.Sub(PaintRefs.Vtx(b, b.T[3 * t + 1]), v0), G3.Sub(PaintRefs.Vtx(b, b.T[3 * t + 2]), v0));
                    double a = 0.5 * Math.Sqrt(G3.Dot(n, n));
                    area += a;
                    // Caps facing along the plane's normal add their area; the others take it
                    // away.
                    signed += G3.Dot(n, F.N) > 0 ? a : -a;
                }
                if (area <= 0) capless.Add(b);
                else bodies.Add(Tuple.Create(b, b.Volume(), signed, area));
            }
            if (bodies.Count == 0) return null;
            bodies = bodies.OrderByDescending(x => x.Item2).ToList();
            // The largest body has caps facing both ways about equally, with the signed sum under
            // a fifth of their area. The seam ran through it without parting it.
            if (Math.Abs(bodies[0].Item3) < 0.2 * bodies[0].Item4)
            {
                plan.ShellsNotSeparated++;
                // Only the first unseparated shell's joining point is kept.
                plan.BridgeAt = plan.BridgeAt ?? WhereJoined(bodies[0].Item1, F, cap, rim);
                return null;
            }
            // Bodies are ordered by volume, so these are the largest body on each side. A body
            // whose caps mostly face against the plane's normal goes to the positive side.
            var pos = bodies.FirstOrDefault(x => x.Item3 < 0);
            var neg = bodies.FirstOrDefault(x => x.Item3 > 0);
            if (pos == null || neg == null)
            {
                plan.ShellsNotSeparated++;
                plan.BridgeAt = plan.BridgeAt ?? WhereJoined(bodies[0].Item1, F, cap, rim);
                return null;
            }
            // CrumbMm3 in cubic model units; with S = 0.5 mm a unit, 5 mm³ is 40 cubic units.
            double crumb = CrumbMm3 / (S * S * S);
            foreach (var body in bodies)
            {
                bool side = body == pos || body == neg;
                // The two main bodies are kept however small. Other bodies under 5 mm³ are dropped
                // as crumbs; larger ones are kept as loose pieces on the side their caps give.
                if (!side && body.Item2 < crumb) { plan.Crumbs++; continue; }
                body.Item1.BBox(out double[] mn, out double[] mx);
                parts.Add(new SidePiece { M = body.Item1, Pos = body.Item3 < 0, Mn = mn, Mx = mx });
                if (!side)
                {
                    plan.LoosePieces++;
                    if (plan.LooseAt == null) plan.LooseAt = new[] { (mn[0] + mx[0]) / 2, (mn[1] + mx[1]) / 2, (mn[2] + mx[2]) / 2 };
                }
            }
            foreach (var m in capless)
            {
                m.BBox(out double[] mn, out double[] mx);
                // A body without caps goes with the smallest kept piece, measured by x-extent,
                // whose box holds its box. If there is none, it goes by which side of the plane
                // its box centre lies on.
                var host = parts.Where(p => mn[0] >= p.Mn[0] && mn[1] >= p.Mn[1] && mn[2] >= p.Mn[2] &&
                        mx[0] <= p.Mx[0] && mx[1] <= p.Mx[1] && mx[2] <= p.Mx[2])
                    .OrderBy(p => p.Mx[0] - p.Mn[0]).FirstOrDefault();
                bool side = host != null ? host.Pos
                    : F.H((mn[0] + mx[0]) / 2, (mn[1] + mx[1]) / 2, (mn[2] + mx[2]) / 2) > F.D;
                parts.Add(new SidePiece { M = m, Pos = side, Mn = mn, Mx = mx });
            }
            return parts;
        }
    }

    /// <summary>
    /// A point where the body's cap faces turned one way and those turned the other meet across
    /// the body: where the two sides of a piece the seam did not separate are still joined.
    /// </summary>
    static double[] WhereJoined(Mesh m, PlaneFrame F, string flat, string ramp)
    {
        int V = m.V.Count / 3, T = m.NT;
        // The triangles around each vertex.
        var at = new int[V + 1];
        // A counting sort into compressed rows: the triangles touching vertex v are inc[at[v]] up
        // to inc[at[v+1]-1].
        for (int i = 0; i < m.T.Count; i++) at[m.T[i] + 1]++;
        for (int v = 0; v < V; v++) at[v + 1] += at[v];
        var adj = (int[])at.Clone();
        var inc = new int[m.T.Count];
        for (int t = 0; t < T; t++)
            for (int k = 0; k < 3; k++) inc[adj[m.T[3 * t + k]]++] = t;
        var side = new sbyte[V];
        var queue = new int[V];
        int head = 0, tail = 0;
        for (int t = 0; t < T; t++)
        {
            if (m.P[t] != flat && m.P[t] != ramp) continue;
            var p0 = PaintRefs.Vtx(m, m.T[3 * t]);
            var n = G3.Cross(G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 1]), p0), G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 2]), p0));
            double dd = G3.Dot(n, F.N), L = Math.Sqrt(G3.Dot(n, n));
            // |dd| < 0.05·L picks out normals within about 3 degrees of lying in the plane.
            if (Math.Abs(dd) < .05 * L) continue;   // Cap faces standing across the plane tell no side
            sbyte s = dd > 0 ? (sbyte)1 : (sbyte)-1;
            for (int k = 0; k < 3; k++)
            {
                int v = m.T[3 * t + k];
                if (side[v] == 0) { side[v] = s; queue[tail++] = v; }
            }
        }
        // The two sides grow breadth first from their seeds. The first vertex found next to one of
        // the other side is returned, or null if the fronts never meet.
        while (head < tail)
        {
            int v = queue[head++];
            for (int k = at[v]; k < at[v + 1]; k++)
                for (int j = 0; j < 3; j++)
                {
                    int u = m.T[3 * inc[k] + j];
                    if (side[u] == 0) { side[u] = side[v]; queue[tail++] = u; }
                    else if (side[u] != side[v]) return PaintRefs.Vtx(m, u);
                }
        }
        return null;
    }

    /// <summary>Plans seam <paramref name="k"/> of a project's list against the work as the
    /// earlier seams leave it, without writing a file.</summary>
    public static SeamPlan Analyze(Workspace ws, SrcObject so, List<PlaneSpec> planes, int k, double S)
    {
        var cutting = planes.Select(p => p.ForCutting()).ToList();
        var frames = CutPipeline.Frames(ws, so, cutting);
        var work = RingCuts.WorkBefore(ws, so, cutting, frames, k, S);
        return Plan(cutting[k], frames[k], k, work.Where(w => cutting[k].Applies(w.Value)).ToList(), S);
    }

    /// <summary>A piece of the work with the side of the seam it goes to and its box.</summary>
    sealed class SidePiece
    {
        public Mesh M;
        public bool Pos;
        public double[] Mn, Mx;
        TriBvh tree;
        /// <summary>
        /// The tree is built on first use and kept.
        /// </summary>
        public TriBvh Tree => tree ?? (tree = new TriBvh(M, 6));
    }

    /// <summary>The side of a piece the blade did not cut, by the placed pieces it touches:
    /// sampled triangle centres lying on or inside a placed piece vote for that piece's side.
    /// Null where nothing is touched.</summary>
    static bool? SideByContact(Mesh m, List<SidePiece> placed, double touch)
    {
        m.BBox(out double[] mn, out double[] mx);
        var near = placed.Where(p => p.M != m &&
            mn[0] <= p.Mx[0] + touch && mx[0] >= p.Mn[0] - touch &&
            mn[1] <= p.Mx[1] + touch && mx[1] >= p.Mn[1] - touch &&
            mn[2] <= p.Mx[2] + touch && mx[2] >= p.Mn[2] - touch).ToList();
        if (near.Count == 0) return null;
        int T = m.NT;
        // This samples about 2000 triangles: every step-th one, with the loop's own increment
        // making up the step.
        int step = Math.Max(1, T / 2000);
        int nPos = 0, nNeg = 0;
        var c = new double[3];
        var dir = new[] { .5773, .5801, .5744 };
        double dist = 0;
        for (int t = 0; t < T; t++)
        {
            for (int k = 0; k < 3; k++)
                c[k] = (m.V[3 * m.T[3 * t] + k] + m.V[3 * m.T[3 * t + 1] + k] + m.V[3 * m.T[3 * t + 2] + k]) / 3;
            foreach (var p in near)
            {
                if (c[0] < p.Mn[0] - touch || c[1] < p.Mn[1] - touch || c[2] < p.Mn[2] - touch ||
                    c[0] > p.Mx[0] + touch || c[1] > p.Mx[1] + touch || c[2] > p.Mx[2] + touch) continue;
                // A centre within touch of a piece's surface counts as on it. Otherwise, an odd
                // number of hits along dir means it is inside.
                bool inside = p.Tree.Nearest(c, touch, out dist, null) >= 0;
                if (!inside)
                {
                    var hs = new List<(double, int)>();
                    p.Tree.RaycastAll(c, dir, 1e30, hs);
                    inside = hs.Count % 2 == 1;
                }
                // Each centre votes only for the first nearby piece that holds it.
                if (inside) { if (p.Pos) nPos++; else nNeg++; break; }
            }
            t += step - 1;
        }
        if (nPos == 0 && nNeg == 0) return null;
        // A tie goes to the negative side.
        return nPos > nNeg;
    }
}
