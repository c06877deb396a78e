using System;
using System.Collections.Generic;
using System.Linq;

namespace Cytaren.Ops.Arrange;

// The print tower's size and placement, following Bambu Studio's estimate: depth from the purge
// volume per layer, floored by the depth the plate's maximum object height requires, plus brim,
// overshoot and rib-wall reach.
public static class TowerEstimate
{
    // (height, depth) anchors, mm.
    private static readonly double[,] MinDepthPerHeight =
    {
        { 5, 5 }, { 100, 20 }, { 250, 40 }, { 350, 60 },
    };

    // Minimum tower depth for a height, interpolated linearly between the anchors.
    public static double LimitDepthByHeight(double h)
    {
        int n = MinDepthPerHeight.GetLength(0);
        for (int i = 0; i < n; i++)
        {
            // Heights at or below the first anchor get its 5 mm; heights past the last anchor get
            // 60 mm.
            if (MinDepthPerHeight[i, 0] >= h) return MinDepthPerHeight[i, 1];
            if (i + 1 == n) return MinDepthPerHeight[i, 1];
            if (MinDepthPerHeight[i + 1, 0] > h)
            {
                double h1 = MinDepthPerHeight[i, 0], h2 = MinDepthPerHeight[i + 1, 0];
                double d1 = MinDepthPerHeight[i, 1], d2 = MinDepthPerHeight[i + 1, 1];
                // Linear interpolation between neighbouring anchors, e.g. h = 50 gives 5 + 45/95 ×
                // 15 ≈ 12.1 mm.
                return d1 + (h - h1) / (h2 - h1) * (d2 - d1);
            }
        }
        return 0;
    }

    // AUTO brim for a tower with a height: h/100 × 8 mm, capped at 8 mm.
    public static double AutoBrim(double h) => h >= 100 ? 8 : h / 100 * 8;

    // Whether the plate needs a tower: enabled, with filaments, and either several filaments or
    // smooth timelapse / wrapping detection.
    public static bool Needed(TowerSpec t, int plateFilaments) =>
        t.Enabled && plateFilaments != 0 &&
        (plateFilaments > 1 || t.SmoothTimelapse || t.WrappingDetection);

    // The tower's x-y footprint: the Bambu Studio estimate, with the depth expanded for
    // non-rib walls.
    public static double[] Size(TowerSpec t, IList<Filament> all, int nozzles, int plateFilaments, double maxHeight)
    {
        double[] est = BambuEstimate(t, all, nozzles, plateFilaments, maxHeight);
        if (!t.RibWall)
            // Non-rib walls: two nozzles scale the depth by 1.12, otherwise by
            // (filaments + 1) / (filaments − 1).
            est[1] *= nozzles == 2 ? 1.12 : (plateFilaments + 1d) / Math.Max(1, plateFilaments - 1);
        return est;
    }

    // The Bambu Studio estimate itself, expansion left off.
    public static double[] BambuEstimate(TowerSpec t, IList<Filament> all, int nozzles, int plateFilaments, double maxHeight)
    {
        if (!Needed(t, plateFilaments)) return new double[] { 0, 0 };
        double volumeMargin = t.SavingMode ? 15.0 : (all.Count > 0 ? all.Max(f => f.PrimeVolume) : 45.0);
        double oneLoopVolume = 0;
        if (all.Count > 0)
        {
            double changeLength = all.Max(f => f.ChangeLength);
            double maxD = all.Max(f => f.Diameter);
            // Volume of a filament cylinder, e.g. 10 mm of 1.75 mm filament ≈ 24.1 mm³.
            oneLoopVolume = changeLength * Math.PI * maxD * maxD / 4;
        }
        bool wp = t.SmoothTimelapse || t.WrappingDetection;
        int volumeFilaments = nozzles == 2 ? plateFilaments : plateFilaments - 1;
        // Without this, a single filament would give plateFilaments − 1 = 0 and so zero purge
        // volume.
        if (plateFilaments == 1 && t.SmoothTimelapse) volumeFilaments = 1; // smooth timelapse with a single filament
        double volume = volumeMargin * volumeFilaments;
        // With 3 filaments only 3/2 = 1 extra loop is added.
        if (nozzles == 2) volume += oneLoopVolume * (plateFilaments / 2); // half the filaments take a second loop (integer division)
        // A non-positive layer height would make the divisions below fail or go negative, so 0.08
        // mm stands in.
        double h = t.LayerHeight > 0 ? t.LayerHeight : 0.08;

        if (t.RibWall)
        {
            double vol = Math.Sqrt(volume / h * t.InfillGap);
            if (wp || plateFilaments > 1)
            {
                double before = vol;
                vol = Math.Max(LimitDepthByHeight(maxHeight), vol);
                // Half the depth, capped at the rib width, is added along the diagonal (÷√2); the
                // main depth grows by the extra rib length but never falls below the unfloored
                // value.
                vol = Math.Min(t.RibWidth, vol / 2) / Math.Sqrt(2) + Math.Max(vol + t.ExtraRibLength, before);
                return new[] { vol, vol };
            }
            return new[] { 0.0, 0.0 };
        }
        double size = (volume / (h * t.Width) * t.InfillGap);
        // A zero size stays zero unless timelapse or wrapping detection forces the height floor.
        if (wp || size > 1e-9) size = Math.Max(LimitDepthByHeight(maxHeight), size);
        return new[] { t.Width, size };
    }

    // The brim margin the tower keeps from the other objects: the configured width, or the
    // height-based AUTO brim when it is negative.
    public static double Brim(TowerSpec t, double maxHeight) =>
        t.BrimWidth >= 0 ? t.BrimWidth : AutoBrim(maxHeight);

    // The wall overshoot past the tower's bounds.
    public static double Overshoot(TowerSpec t) => t.RibWall ? Math.Max(1, t.RibWidth * 0.7) : 1;

    // Rib walls reach one rib width further back.
    public static double BackReach(TowerSpec t) => t.RibWall ? t.RibWidth : 0;

    // Where the tower's corner goes inside the shared extents, kept margin + brim from the edges;
    // back pulls the back and right corners in. Without a keep point (NaN) the default is the
    // back-left corner; otherwise the keep point is clamped into the allowed range.
    public static double[] Corner(TowerPlace place, Box shared, double w, double d,
        double brim, double margin, double keepX, double keepY, double back = 0)
    {
        double xMin = shared.X0 + margin + brim, xMax = shared.X1 - margin - brim - w;
        double yMin = shared.Y0 + margin + brim, yMax = shared.Y1 - margin - brim - d;
        // When the extents are narrower than the tower plus margins, the range collapses to the
        // minimum edge.
        if (xMax < xMin) xMax = xMin;
        if (yMax < yMin) yMax = yMin;
        double xMaxR = Math.Max(xMin, xMax - back), yMaxR = Math.Max(yMin, yMax - back);
        return place switch
        {
            TowerPlace.BackLeft => new[] { xMin, yMaxR },
            TowerPlace.BackRight => new[] { xMaxR, yMaxR },
            TowerPlace.FrontLeft => new[] { xMin, yMin },
            TowerPlace.FrontRight => new[] { xMaxR, yMin },
            _ => double.IsNaN(keepX) || double.IsNaN(keepY)
                ? new[] { xMin, yMaxR }
                : new[] { Math.Min(Math.Max(keepX, xMin), xMax), Math.Min(Math.Max(keepY, yMin), yMax) },
        };
    }
}
