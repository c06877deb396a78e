/*
 * Plans and cuts screw holes that meet insert pockets in a part. ExitMm casts a ray through every
 * part mesh of a Piece to find how much material lies along a drilling direction. PlanScrew uses
 * that distance to pick the longest listed screw whose seat fits, returning a Drill or null. Apply
 * takes the planned Drills, builds clearance and counterbore cylinders, unions them and subtracts
 * the result from each part mesh. Object-space lengths are millimetres divided by S.
 */
using Cytaren.Core;

namespace Cytaren.Ops;

public sealed class InsertSpec
{
    public string Name;
    public double InsertHoleMm;
    public double InsertLengthMm;
    public double PocketDepthMm;
    public double ClearanceHoleMm;
    public double CounterboreMm;
    public double HeadHeightMm;
    public override string ToString() => Name;
}

public static class Inserts
{
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    public static readonly InsertSpec[] Sizes =
    [
        new InsertSpec { Name = "M3", InsertHoleMm = 4.0, InsertLengthMm = 5.7, PocketDepthMm = 6.5,
            ClearanceHoleMm = 3.4, CounterboreMm = 6.2, HeadHeightMm = 3.0 },
        new InsertSpec { Name = "M4", InsertHoleMm = 5.6, InsertLengthMm = 8.1, PocketDepthMm = 9.0,
            ClearanceHoleMm = 4.5, CounterboreMm = 7.8, HeadHeightMm = 4.0 },
        new InsertSpec { Name = "M5", InsertHoleMm = 6.4, InsertLengthMm = 9.5, PocketDepthMm = 10.5,
            ClearanceHoleMm = 5.5, CounterboreMm = 9.2, HeadHeightMm = 5.0 },
    ];

    public static InsertSpec Find(string name)
        => Sizes.FirstOrDefault(s => string.Equals(s.Name, (name ?? "").Trim(),
               StringComparison.OrdinalIgnoreCase)) ?? Sizes[0];

    /// <summary>
    /// Candidate screw lengths in millimetres; PlanScrew tries them from longest to shortest.
    /// </summary>
    public static readonly double[] ScrewLengths = [6, 8, 10, 12, 16, 20, 25, 30, 35, 40, 45, 50];
    public static double MaxCounterboreMm = 25.0;

    /// <summary>Distance from an object-space point to where an outward ray leaves the part.</summary>
    public static double ExitMm(Piece pc, double[] origin, double[] dir, double S)
    {
        double[] o = G3.Add(origin, G3.Mul(dir, 0.01 / S));
        double best = -1;
        foreach (var f in pc.Parts)
        {
            var h = f.M.RayHits(o, dir, double.MaxValue);
            if (h.Count == 0) continue;
            double t = h[0] + 0.01 / S;
            if (best < 0 || t < best) best = t;
        }
        // The nearest exit over all parts is converted to millimetres, or -1 if no part is hit.
        return best < 0 ? -1 : best * S;
    }

    public sealed class Drill
    {
        public Piece Piece = null!;
        public double[] Origin = null!, Dir = null!;
        public double SeatMm, ExitMm, ScrewMm;
        public InsertSpec Spec = null!;
        public int Plane; public double U, V;
    }

    public static Drill? PlanScrew(Piece pc, double[] origin, double[] dir, InsertSpec spec, double S)
    {
        double exit = ExitMm(pc, origin, dir, S);
        // The part must be at least 2 mm plus the screw head height thick along the ray.
        if (exit < 0 || exit < 2 + spec.HeadHeightMm) return null;
        double screw = -1, seat = 0;
        // The seat lies screw length minus insert length from the origin and must leave head
        // height before the exit. For M3 with a 20 mm exit, seat ≤ 17 is required: 20 gives seat
        // 14.3, so a 20 mm screw is chosen.
        foreach (double ln in ScrewLengths.OrderByDescending(x => x))
        {
            double s = ln - spec.InsertLengthMm;
            if (s < 2.0 || s > exit - spec.HeadHeightMm) continue;
            screw = ln; seat = s;
            break;
        }
        // Rejects the plan if the counterbore depth, exit minus seat, exceeds MaxCounterboreMm.
        if (screw < 0 || exit - seat > MaxCounterboreMm) return null;
        return new Drill
        {
            Piece = pc, Origin = origin, Dir = dir,
            SeatMm = seat, ExitMm = exit, ScrewMm = screw, Spec = spec,
        };
    }

    /// <summary>Drill the holes, counterbore from the exterior down to the seat.
    /// Returns the number drilled; a piece whose mesh cannot be booleaned is left as made
    /// (the pockets are there - drill the matching holes by hand).</summary>
    public static int Apply(Piece pc, List<Drill> drills, double S, List<string> warnings)
    {
        if (drills.Count == 0) return 0;
        var cutters = new List<Solid>();
        try
        {
            foreach (var d in drills)
            {
                // The clearance bore starts 0.5 mm behind the origin and ends 0.3 mm past the
                // seat; the counterbore runs 2 mm beyond the exit to break through the outer
                // surface.
                cutters.Add(Cylinder(d.Origin, d.Dir, -0.5 / S, (d.SeatMm + 0.3) / S,
                    d.Spec.ClearanceHoleMm / 2 / S));
                cutters.Add(Cylinder(d.Origin, d.Dir, d.SeatMm / S, (d.ExitMm + 2.0) / S,
                    d.Spec.CounterboreMm / 2 / S));
            }
            // All cutters are unioned once and then subtracted from each part.
            using var cut = Solid.Batch(cutters, Solid.Op.Union);
            foreach (var f in pc.Parts)
            {
                using var s = Solid.FromMesh(f.M);
                using var r = s.Minus(cut);
                var m = r.ToMesh();
                m.CollapseShortEdges(1e-5, Keys.Points(f.M));
                f.M = m;
            }
            return drills.Count;
        }
        catch (SolidException e)
        {
            warnings.Add(pc.Name + ": screw holes not drilled (" + e.Message +
                         ") - its insert pockets are there, drill the matching holes by hand");
            return 0;
        }
        finally { foreach (var c in cutters) c.Dispose(); }
    }

    private static Solid Cylinder(double[] origin, double[] dir, double z0, double z1, double r)
    {
        // Picks a helper axis not nearly parallel to dir, then builds the perpendicular frame t,
        // u, dir.
        double[] t = G3.Norm(Math.Abs(dir[0]) < 0.9
            ? G3.Cross(new double[] { 1, 0, 0 }, dir) : G3.Cross(new double[] { 0, 1, 0 }, dir));
        double[] u = G3.Cross(dir, t);
        // The segment count scales with radius but stays between 24 and 96.
        int segs = Math.Max(24, Math.Min(96, (int)(r * 40)));
        using var brick = Solid.Cylinder(z1 - z0, r, r, segs, "HOLE");
        return brick.Transform(new double[] { t[0], t[1], t[2], u[0], u[1], u[2], dir[0], dir[1], dir[2],
            origin[0] + dir[0] * z0, origin[1] + dir[1] * z0, origin[2] + dir[2] * z0 });
    }
}
