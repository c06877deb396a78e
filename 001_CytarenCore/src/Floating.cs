using System.Globalization;
using Clipper2Lib;

namespace Cytaren.Core;

/// <summary>
/// Islands that start in mid-air: regions of a layer's section with nothing of the layer below
/// under them, the way a slicer sees floating regions.
/// </summary>
public static class Floating
{
    public sealed class Island
    {
        public double X, Y, Z, Area;
        public override string ToString() =>
            string.Create(CultureInfo.InvariantCulture, $"{Area:F2} mm2 at X {X:F1}, Y {Y:F1}, Z {Z:F2}");
    }

    /// <summary>
    /// Sections the mesh at the middle of every layer above the first. A region of at least minArea
    /// that does not meet the layer below, grown by grow, is an island.
    /// </summary>
    public static List<Island> Find(Mesh m, double layer, double minArea, double grow)
    {
        var found = new List<Island>();
        if (m.NT == 0) return found;
        m.BBox(out var mn, out var mx);
        PathsD below = null;
        for (int k = 0; mn[2] + (k + 0.5) * layer < mx[2]; k++)
        {
            double z = mn[2] + (k + 0.5) * layer;
            var sec = Section.At(m, z);
            if (below != null)
            {
                var support = Clip.Offset(below, grow);
                foreach (var r in Clip.Regions(sec))
                {
                    var p = Clip.Paths(r);
                    double a = Math.Abs(Clip.Area(p));
                    if (a < minArea) continue;
                    if (Clip.Intersect(p, support).Count > 0) continue;
                    // Centroid of the region, holes counted negative by their winding.
                    double sx = 0, sy = 0, sa = 0;
                    foreach (var path in p)
                        for (int i = 0; i < path.Count; i++)
                        {
                            var q0 = path[i]; var q1 = path[(i + 1) % path.Count];
                            double c = q0.x * q1.y - q1.x * q0.y;
                            sa += c; sx += (q0.x + q1.x) * c; sy += (q0.y + q1.y) * c;
                        }
                    found.Add(new Island { X = sa != 0 ? sx / (3 * sa) : r.Outer[0].X, Y = sa != 0 ? sy / (3 * sa) : r.Outer[0].Y, Z = z, Area = a });
                }
            }
            below = sec;
        }
        return found;
    }
}
