using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clipper2Lib;

namespace Cytaren.Core;

// Makes a model bendable by cutting it into segments along its longest horizontal axis, with a pin joint
// between each pair of neighbouring segments. Each joint is a pin standing upright through three stacked
// disks. One segment carries the top and bottom disks and the pin. The other carries the middle disk,
// which has a hole bored for the pin. The cut faces are bevelled by the wiggle angle so the segments can
// tip against each other.
public sealed class FlexiJoint
{
    // Section center and wall interval at the joint, model mm.
    public double[] Center;
    public double Z0, Z1;
    // Radius of the disks around the pin.
    public double DiskR;
    // Radius of the pin.
    public double PinR;
    public double HalfWidth;            // how far the bevelled cut reaches across the axis
    /// <summary>
    /// Null means the joint was placed; otherwise it holds the reason it was skipped.
    /// </summary>
    public string Skipped;
    public override string ToString() =>
        Skipped is null ? string.Format(CultureInfo.InvariantCulture, "pin D{0:F1} in a D{1:F1} joint at ({2:F1}, {3:F1}), {4:F1} mm tall", 2 * PinR, 2 * DiskR, Center[0], Center[1], Z1 - Z0)
                        : "skipped: " + Skipped;
}

public sealed class FlexiResult
{
    public List<Mesh> Segments = new();
    public List<FlexiJoint> Joints = new();
}

public static class Flexi
{
    public static FlexiResult Build(Mesh m, FlexiOptions o, Action<string> log = null)
    {
        log ??= _ => { };
        var r = new FlexiResult();
        m.BBox(out var bMin, out var bMax);
        // A given axis is flattened to the horizontal plane; otherwise the longer side of the box
        // is used, with x winning ties.
        double[] u = o.Axis is { } ax ? G3.Norm(new double[] { ax[0], ax[1], 0 })
                   : (bMax[0] - bMin[0] >= bMax[1] - bMin[1] ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 });
        double[] v = { -u[1], u[0], 0 };
        double proj0 = double.MaxValue, proj1 = double.MinValue;
        for (int i = 0; i < m.NV; ++i)
        {
            double p = m.V[3 * i] * u[0] + m.V[3 * i + 1] * u[1];
            proj0 = Math.Min(proj0, p); proj1 = Math.Max(proj1, p);
        }
        // Padded 1 mm past the model, so the joint extrusions always overshoot its top and bottom
        // and the body intersection trims them.
        double zLo = bMin[2] - 1, zHi = bMax[2] + 1;

        // Work out each joint first, and segment the model only where a joint has actually been placed.
        Solid.ResetSources();
        var body = Solid.FromMesh(m);
        var placed = new List<(double s, FlexiJoint j)>();
        for (int i = 1; i < o.Segments; ++i)
        {
            // Example: 4 segments over a span of 0 to 100 put the cuts at 25, 50 and 75.
            double s = proj0 + (proj1 - proj0) * i / o.Segments;
            var j = Place(m, u, v, s, o);
            r.Joints.Add(j);
            log($"  joint {i}: {j}");
            if (j.Skipped is null) placed.Add((s, j));
        }
        // With no joint placed, the input mesh is returned whole as the only segment.
        if (placed.Count == 0) { r.Segments.Add(m); return r; }

        // Each joint contributes two solids: the part with the pin and the part with the hole. Segment k is
        // the body clipped to the hole part of joint k-1 and the pin part of joint k.
        var studs = new List<Solid>(); var holes = new List<Solid>();
        // Twice the widest extent plus 10 mm, so the half-space polygons always cover the model.
        double reach = Math.Max(bMax[0] - bMin[0], bMax[1] - bMin[1]) * 2 + 10;
        foreach (var it in placed)
        {
            JointRegions(it.j, u, v, o, zLo, zHi, reach, out var stud, out var hole);
            studs.Add(stud); holes.Add(hole);
        }

        for (int k = 0; k <= placed.Count; ++k)
        {
            var seg = body;
            if (k > 0) seg = seg.Intersect(holes[k - 1]);
            if (k < placed.Count) seg = seg.Intersect(studs[k]);
            var sm = seg.ToMesh();
            // A segment that comes out empty is dropped, so there can be fewer segments than cuts
            // plus one.
            if (sm.NT > 0) r.Segments.Add(sm);
        }
        return r;
    }

    // Sizes one joint at axis position s. The joint sits at the centroid of the largest region of the
    // cross-section there, and its height is the section's extent at that point. The disk radius comes from
    // the free space around it in the horizontal slice at mid-height. The reach of the cut comes from the
    // slice's extent across the axis. A joint without enough height or room is marked skipped.
    private static FlexiJoint Place(Mesh m, double[] u, double[] v, double s, FlexiOptions o)
    {
        var j = new FlexiJoint();
        var cut = Clip.Regions(Section.Plane(m.V, m.T, null, new[] { u[0] * s, u[1] * s, 0 }, new[] { u[0], u[1], 0 }, v, Clip.Precision, false));
        if (cut.Count == 0) { j.Skipped = "the model is not there"; j.Center = new[] { u[0] * s, u[1] * s }; return j; }
        // Absolute area, so the winding direction of a region does not decide which one is
        // largest.
        var poly = cut.OrderByDescending(r => Math.Abs(Clip.Area(Clip.Paths(r)))).First();
        // The mean of the outer vertices, not the area centroid.
        double cx = poly.Outer.Average(p => p.X), cy = poly.Outer.Average(p => p.Y);
        // Vertical scanline through the centroid: the heights where it crosses the outline.
        var xs = new List<double>();
        foreach (var path in Clip.Paths(poly))
            for (int i = 0, n = path.Count - 1; i < path.Count; n = i++)
            {
                double x0 = path[i].x, x1 = path[n].x;
                // Strict comparisons count a vertex lying on the scanline only once, and they
                // ensure x0 differs from x1 before the division.
                if ((x0 > cx) != (x1 > cx))
                    xs.Add(path[i].y + (cx - x0) / (x1 - x0) * (path[n].y - path[i].y));
            }
        xs.Sort();
        double zLo = double.NaN, zHi = double.NaN;
        // The interval that contains the centroid; failing that, the outermost pair.
        for (int i = 0; i + 1 < xs.Count; i += 2)
            if (xs[i] <= cy && cy <= xs[i + 1]) { zLo = xs[i]; zHi = xs[i + 1]; }
        if (double.IsNaN(zLo) && xs.Count >= 2) { zLo = xs[0]; zHi = xs[xs.Count - 1]; }
        var center = new[] { u[0] * s + v[0] * cx, u[1] * s + v[1] * cx };
        j.Center = center; j.Z0 = zLo; j.Z1 = zHi;
        // Smallest height of each of the three layers.
        double minLayer = 0.6;
        // Example: with a gap of 0.5, the joint needs at least 3·0.6 + 2·0.5 = 2.8 mm of height.
        if (double.IsNaN(zLo) || zHi - zLo < 3 * minLayer + 2 * o.VerticalGap)
        { j.Skipped = string.Format(CultureInfo.InvariantCulture, "only {0:F1} mm tall there", zHi - zLo); return j; }
        double zm = (zLo + zHi) / 2;
        var half = Section.At(m, zm);
        double free = DistanceToEdge(half, center[0], center[1]);
        // Example: free 10 and clearance 0.3 give a disk radius of 7.2 and a pin radius of 2.88,
        // leaving 4.02 of wall around the pin.
        j.DiskR = Math.Min(0.75 * free - o.Clearance, 12);
        j.HalfWidth = Math.Max(RayToEdge(half, center[0], center[1], v[0], v[1]),
                               RayToEdge(half, center[0], center[1], -v[0], -v[1]));
        // The reach is capped at 1.5 times the disk room, so a far edge across the axis cannot
        // stretch the bevel.
        j.HalfWidth = Math.Min(j.HalfWidth, Math.Max(free, j.DiskR + o.Clearance) * 1.5);
        j.PinR = Math.Max(1.0, 0.4 * j.DiskR);
        if (j.DiskR < 2.5 || j.DiskR - j.PinR - o.Clearance < 1)
        { j.Skipped = string.Format(CultureInfo.InvariantCulture, "only {0:F1} mm to the edge there", free); return j; }
        return j;
    }

    // Distance along the ray from (x, y) in direction (dx, dy) to the nearest edge it crosses; 0 if none.
    private static double RayToEdge(PathsD region, double x, double y, double dx, double dy)
    {
        double best = double.MaxValue;
        foreach (var path in region)
            for (int i = 0, n = path.Count - 1; i < path.Count; n = i++)
            {
                double ex = path[n].x, ey = path[n].y;
                double e1 = path[i].x - ex, e2 = path[i].y - ey;
                // Solve (x, y) + t*(dx, dy) = (ex, ey) + s*(e1, e2) for ray parameter t, with 0 <= s <= 1.
                double den = dx * e2 - dy * e1;
                // Edges parallel to the ray cannot be crossed and are skipped.
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((ex - x) * e2 - (ey - y) * e1) / den;
                double sp = ((ex - x) * dy - (ey - y) * dx) / den;
                // t must be strictly positive, so an edge through the start point is not a hit at
                // distance zero.
                if (t > 0 && sp >= 0 && sp <= 1) best = Math.Min(best, t);
            }
        return best == double.MaxValue ? 0 : best;
    }


    private static double DistanceToEdge(PathsD region, double x, double y)
    {
        double best = double.MaxValue; bool inside = false;
        foreach (var path in region)
            for (int i = 0, n = path.Count - 1; i < path.Count; n = i++)
            {
                double ex = path[n].x, ey = path[n].y, fx = path[i].x, fy = path[i].y;
                double dx = fx - ex, dy = fy - ey, len2 = dx * dx + dy * dy;
                // A zero-length edge is measured from its single point.
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - ex) * dx + (y - ey) * dy) / len2)) : 0;
                double ddx = ex + t * dx - x, ddy = ey + t * dy - y;
                best = Math.Min(best, Math.Sqrt(ddx * ddx + ddy * ddy));
                // Even-odd test; the crossing condition ensures ey differs from fy, so the
                // division is defined.
                if (ey > y != fy > y && x < ex + (y - ey) / (fy - ey) * (fx - ex)) inside = !inside;
            }
        return inside ? best : 0; // a joint outside the model has nothing to be free of
    }

    /// <summary>
    /// With 96 sides, a 12 mm disk misses a true circle by about 0.006 mm.
    /// </summary>
    private const int JointSeg = 96;

    // The two regions of a joint, in model space. STUD is the half-space on the -u side of the cut, with
    // the bottom and top disks and the pin through them. HOLE is the half-space on the +u side, with the
    // middle disk, bored for the pin. Both half-spaces are cleared around the disks, and the cut faces are
    // bevelled by the wiggle angle.
    private static void JointRegions(FlexiJoint j, double[] u, double[] v, FlexiOptions o,
                                     double zLo, double zHi, double far, out Solid stud, out Solid hole)
    {
        double c = o.Clearance, th = Math.Tan(o.WiggleDeg * Math.PI / 180);
        double d = j.DiskR, p = j.PinR;
        // Three layers along the joint: bottom and top disk on the stud side, the middle disk on the hole
        // side. Each layer is a third of the height that is left after the two gaps.
        double zm = j.Z0 + (j.Z1 - j.Z0 - 2 * o.VerticalGap) / 3, zp = j.Z1 - (j.Z1 - j.Z0 - 2 * o.VerticalGap) / 3;
        const int seg = JointSeg;
        // A disk of radius r as a closed polyline.
        double[] DiskLoop(double r) { var loop = new double[2 * seg]; for (int i = 0; i < seg; ++i) {
            double a = 2 * Math.PI * i / seg; loop[2 * i] = r * Math.Cos(a); loop[2 * i + 1] = r * Math.Sin(a); } return loop; }
        double L = Math.Max(j.HalfWidth, d + c);
        // The cut face leans by the wiggle angle out to L, so the gap there is c/2 + L·tan(wiggle)
        // on each side.
        double V = c / 2 + L * th;
        // The two half-spaces, each stopping half the clearance short of the cut and bevelled beyond L.
        double[] lowSide = { -c / 2, 0, -V, L, -V, far, -far, far, -far, -far, -V, -far, -V, -L };
        double[] highSide = { c / 2, 0, V, -L, V, -far, far, -far, far, far, V, far, V, L };

        Func<IList<double[]>, double, double, Solid> msolid = (loops, a, b) =>
            Solid.Extrude(loops.ToList(), b - a, null, false).Transform(Place2D(u, v, j.Center, a));

        var clear = msolid(new[] { DiskLoop(d + c) }, zLo, zHi);
        // The tie reaches d+2c+1 from the center, which is c+1 past the cleared ring, so it
        // overlaps the body that is left.
        var stub_ = new[] { 0, -d, 0, +d, -d - 2 * c - 1, +d, -d - 2 * c - 1, -d }; // ties a disk to the -u side
        var base_ = new[] { 0, +d, 0, -d, +d + 2 * c + 1, -d, +d + 2 * c + 1, +d }; // ties a disk to the +u side
        var knuckles = msolid(new[] { DiskLoop(d) }, zLo, zm)
                 .Union(msolid(new[] { stub_ }, zLo, zm))
                 .Union(msolid(new[] { DiskLoop(d) }, zp, zHi))
                 .Union(msolid(new[] { stub_ }, zp, zHi));
        // The pin runs the full padded height through all three layers; the body intersection
        // trims its ends.
        var pin = msolid(new[] { DiskLoop(p) }, zLo, zHi);
        var holding = msolid(new[] { DiskLoop(d) }, zm + o.VerticalGap, zp - o.VerticalGap)
                .Union(msolid(new[] { base_ }, zm + o.VerticalGap, zp - o.VerticalGap))
                   .Minus(msolid(new[] { DiskLoop(p + c) }, zLo, zHi));
        // Clearing comes before the unions, because subtracting the clear cylinder afterwards
        // would also remove the disks, stubs and pin.
        stud = msolid(new[] { lowSide }, zLo, zHi).Minus(clear).Union(knuckles).Union(pin);
        hole = msolid(new[] { highSide }, zLo, zHi).Minus(clear).Union(holding);
    }

    private static double[] Place2D(double[] u, double[] v, double[] c, double z0)
        => new[] { u[0], u[1], 0.0, v[0], v[1], 0.0, 0.0, 0.0, 1.0, c[0], c[1], z0 };
}
