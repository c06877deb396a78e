/*
 * Works out z positions for layers of several heights, and includes small helpers for widths and
 * heights. Planes lists the mid-heights of a stack that has one first layer and then repeats at a
 * fixed height. Choose runs Planes for every height and walks every one-plane-per-height pick from
 * Combinations. It keeps the pick whose surrounding band lies furthest from the neighbouring
 * planes. StrandWidth and DesignHeight are independent arithmetic.
 */
namespace Cytaren.Ops;

public static class StringBands {
    /// <summary>
    /// The first layer is centred at first/2, and layer m (from 1) above it at first+(m-0.5)*h. For
    /// example, first .2, h .1 and range [.3,.5] give .35 and .45.
    /// </summary>
    public static List<double> Planes(double first, double h, double lo, double hi) {
        var r = new List<double>();
        if (first / 2 >= lo && first / 2 <= hi) r.Add(first / 2);
        // The index range is padded by one on each side so rounding never drops an in-range plane,
        // and m0 stays at least 1 so the first layer is not added twice.
        long m0 = Math.Max(1, (long)Math.Floor((lo - first) / h) - 1), m1 = (long)Math.Ceiling((hi - first) / h) + 1;
        for (long m = m0; m <= m1; m++) { double z = first + (m - 0.5) * h; if (z >= lo && z <= hi) r.Add(z); }
        return r;
    }

    public sealed class Band { public double Lo, Hi, Margin; public double[] Planes; }

    public static Band Choose(double zlo, double zhi, IList<double> heights, double first) {
        // The .001 shrink keeps chosen planes strictly inside (zlo, zhi), while the wider ±1
        // window in free also finds neighbours lying outside it.
        var hit = heights.Select(h => Planes(first, h, zlo + .001, zhi - .001)).ToList();
        if (hit.Any(c => c.Count == 0)) return null;
        var free = heights.Select(h => Planes(first, h, zlo - 1, zhi + 1)).ToList();
        Band best = null;
        foreach (var combo in Combinations(hit)) {
            double lo0 = combo.Min(), hi0 = combo.Max();
            double below = double.NegativeInfinity, above = double.PositiveInfinity;
            bool clash = false;
            for (int i = 0; i < heights.Count && !clash; i++) foreach (var z in free[i]) {
                // Another plane of the same height inside [lo0, hi0] would put two layers of one
                // height in the band, so that pick is dropped; otherwise the nearest planes below
                // and above place the band edges halfway to them, falling back to .2 away when
                // none lies in the window.
                if (Math.Abs(z - combo[i]) < 1e-9) continue;
                if (z >= lo0 - 1e-9 && z <= hi0 + 1e-9) { clash = true; break; }
                if (z < lo0) below = Math.Max(below, z); else above = Math.Min(above, z);
            }
            if (clash) continue;
            if (double.IsNegativeInfinity(below)) below = lo0 - .2;
            if (double.IsPositiveInfinity(above)) above = hi0 + .2;
            var band = new Band { Lo = (lo0 + below) / 2, Hi = (hi0 + above) / 2, Planes = combo.ToArray() };
            band.Margin = Math.Min(lo0 - band.Lo, band.Hi - hi0);
            // Margin is the smaller gap between the chosen planes and a band edge; the 1e-12
            // tolerance lets an earlier pick win ties.
            if (best == null || band.Margin > best.Margin + 1e-12) best = band;
        }
        return best;
    }

    static IEnumerable<List<double>> Combinations(List<List<double>> sets, int i = 0) {
        // This is a Cartesian product with one value per set, in set order, and its size is the
        // product of the set sizes.
        if (i == sets.Count) { yield return new List<double>(); yield break; }
        foreach (double z in sets[i]) foreach (var rest in Combinations(sets, i + 1)) { var l = new List<double> { z }; l.AddRange(rest); yield return l; }
    }

    public static double StrandWidth(double designWidth, double designHeight, double h, double lineWidth, out bool clamped) {
        // Width is scaled so that width×height matches the design at height h, with .03 added once
        // it exceeds lineWidth; it is never below designWidth and is capped at .65, setting
        // clamped. For example, .4×.2 at h .1 gives req .8, wall .83, and a result of .65 with
        // clamped set.
        double req = designWidth * designHeight / h;
        double wall = req <= lineWidth + 1e-9 ? req : req + 0.03;
        double w = Math.Max(designWidth, Math.Min(0.65, wall));
        clamped = wall > 0.65 + 1e-9;
        return Math.Round(w, 3);
    }

    public static double DesignHeight(double thickness) {
        var quarters = new double[] { .08, .10, .12, .16, .20, .24, .28, .32 };
        // Returns the largest listed height not above thickness+.005; for example .15 gives .12,
        // and a thickness below every entry is returned unchanged.
        return quarters.Where(h => h <= thickness + .005).DefaultIfEmpty(thickness).Max();
    }
}
