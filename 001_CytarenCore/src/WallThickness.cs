namespace Cytaren.Core;

/// <summary>
/// Per-vertex and per-triangle wall thickness: the distance a ray travels inside the surface.
/// Values beyond <see cref="Limit"/> or not measurable are positive infinity.
/// </summary>
public sealed class ThicknessMap
{
    /// <summary>
    /// Indexed by mesh vertex and by triangle, with lengths NV and NT.
    /// </summary>
    public double[] Vertex = null!;
    public double[] Triangle = null!;
    public double Limit;
}

public static class WallThickness
{
    /// <summary>
    /// Measure thickness out to <paramref name="limit"/>: a ray from each vertex into the
    /// surface (along the reversed area-weighted average normal of that vertex's
    /// triangle fan) runs until the parity says it has left the solid; a cone of eight rays
    /// around it gives a median, and the smaller of the two is kept. A triangle takes the
    /// smallest value of its three vertices.
    /// </summary>
    public static ThicknessMap Measure(Mesh m, double limit, double coneDeg = 15.0)
    {
        var map = new ThicknessMap
        {
            Limit = limit,
            Vertex = new double[m.NV],
            Triangle = new double[m.NT],
        };
        var bvh = new TriBvh(m);

        // Face normals (unnormalised, area-weighted) and vertex normal sums, plus the
        // triangles incident to each vertex.
        var fn = new double[3 * m.NT];
        var vn = new double[3 * m.NV];
        var incident = new List<int>[m.NV];
        for (int t = 0; t < m.NT; t++)
        {
            int a0 = m.T[3 * t], b0 = m.T[3 * t + 1], c0 = m.T[3 * t + 2];
            double e1x = m.V[3 * b0] - m.V[3 * a0], e1y = m.V[3 * b0 + 1] - m.V[3 * a0 + 1], e1z = m.V[3 * b0 + 2] - m.V[3 * a0 + 2];
            double e2x = m.V[3 * c0] - m.V[3 * a0], e2y = m.V[3 * c0 + 1] - m.V[3 * a0 + 1], e2z = m.V[3 * c0 + 2] - m.V[3 * a0 + 2];
            // The cross product's length is twice the triangle area, so summing it into vn weights
            // each face by area.
            double cx = e1y * e2z - e1z * e2y, cy = e1z * e2x - e1x * e2z, cz = e1x * e2y - e1y * e2x;
            fn[3 * t] = cx; fn[3 * t + 1] = cy; fn[3 * t + 2] = cz;
            foreach (int v in new[] { a0, b0, c0 })
            {
                vn[3 * v] += cx; vn[3 * v + 1] += cy; vn[3 * v + 2] += cz;
                (incident[v] ??= new(6)).Add(t);
            }
        }

        m.BBox(out double[] lo, out double[] hi);
        // Twice the box diagonal plus 1 exceeds any chord through the model: a 100 mm cube has a
        // diagonal of 173.2, so far is 347.4.
        double far = 2.0 * Math.Sqrt(
            (hi[0] - lo[0]) * (hi[0] - lo[0]) +
            (hi[1] - lo[1]) * (hi[1] - lo[1]) +
            (hi[2] - lo[2]) * (hi[2] - lo[2])) + 1.0;
        // Two consecutive hits closer than this are treated as a graze, not a real exit.
        double touch = 0.0001 * far + 1e-6;
        // Offset of the ray start from the vertex, scaled like touch: a far of 347.4 gives about
        // 0.00035.
        double eps = 1e-6 * far + 1e-7;
        double cos = Math.Cos(coneDeg * Math.PI / 180.0), sin = Math.Sin(coneDeg * Math.PI / 180.0);
        Parallel.For(0, m.NV, v =>
        {
            map.Vertex[v] = double.PositiveInfinity;
            double len = Math.Sqrt(vn[3 * v] * vn[3 * v] + vn[3 * v + 1] * vn[3 * v + 1] + vn[3 * v + 2] * vn[3 * v + 2]);
            // A vertex used by no triangle, or whose area-weighted normals cancel, stays at
            // infinity.
            if (len < 1e-300 || incident[v] == null)
            {
                return;
            }
            // The inward axis: the ray runs THROUGH the wall to the opposite side of the surface.
            double[] dir = G3.Norm(
            [
                -vn[3 * v] / len + 3.1e-6, -vn[3 * v + 1] / len + 5.3e-6, -vn[3 * v + 2] / len + 7.7e-6,
            ]);
            // The start point moves eps inward so the ray does not begin on the surface.
            var p = new double[] { m.V[3 * v] + eps * dir[0], m.V[3 * v + 1] + eps * dir[1], m.V[3 * v + 2] + eps * dir[2] };
            var mine = incident[v];
            // The vertex's own fan is skipped so the ray cannot hit the triangles it starts on.
            Func<int, bool> skip = mine.Contains;
            var hits = new List<(double T, int Tri)>();
            // Parity of the full-length ray decides whether the start point is inside.
            int inside = 0;
            for (int bi = 0; bi < 3 && inside <= 0; bi++)
            {
                // A ray whose total parity says OUTSIDE is retried with slightly tilted
                // directions, up to three seeds in all.
                double[] rd = bi == 0
                    ? dir
                    : G3.Norm([dir[0] + 1e-3 * (bi == 1 ? 0.71 : -0.29), dir[1] + 1e-3 * (bi == 1 ? -0.37 : 0.83), dir[2] + 0.53e-3]);
                hits.Clear();
                bvh.RaycastAll(p, rd, far, hits, skip);
                inside = 0;
                // A face normal along the ray scores +1 and against it -1. With outward normals,
                // the total is positive only when the start lies inside.
                foreach (var (_, tri) in hits)
                {
                    inside += fn[3 * tri] * rd[0] + fn[3 * tri + 1] * rd[1] + fn[3 * tri + 2] * rd[2] > 0 ? 1 : -1;
                }
            }
            // Three tries never gave a positive parity, so the vertex is left at infinity.
            if (inside <= 0)
            {
                return;
            }
            // Walk the hits along a direction up to a maximum and return where the parity
            // first drops to zero, unless the next hit is a graze.
            Func<double[], double, double> exitAt = (double[] dir, double max) =>
            {
                hits.Clear();
                bvh.RaycastAll(p, dir, max, hits, skip);
                hits.Sort((x, y) => x.T.CompareTo(y.T));
                // par starts at the full ray's net count. Each hit whose normal points along the
                // ray lowers it, so it reaches zero where no net crossings out remain ahead within
                // max.
                double par = inside;
                for (int k = 0; k < hits.Count; k++)
                {
                    // Hits within 10 eps of the start are ignored as the surface just left.
                    if (hits[k].T < 10 * eps)
                    {
                        continue;
                    }
                    bool ent = fn[3 * hits[k].Tri] * dir[0] + fn[3 * hits[k].Tri + 1] * dir[1] + fn[3 * hits[k].Tri + 2] * dir[2] > 0;
                    par += ent ? -1 : 1;
                    if (par <= 0)
                    {
                        // A crossing whose next hit is a graze is skipped.
                        if (k + 1 < hits.Count && hits[k + 1].T - hits[k].T < touch)
                        {
                            continue;
                        }
                        // eps is added back to cover the start offset.
                        return hits[k].T + eps;
                    }
                }
                return double.PositiveInfinity;
            };
            double td = exitAt(dir, limit);

            // Cone of eight rays around the normal; the median of their axial distances is
            // compared with the normal ray's own reading.
            double[] helpT = System.Math.Abs(dir[0]) < 0.9
                ? G3.Cross(dir, [1.0, 0.0, 0.0])
                : G3.Cross(dir, [0.0, 1.0, 0.0]);
            // The cross product with the x axis, or with y when dir is nearly parallel to x, gives
            // the perpendicular pair helpT, helpB.
            helpT = G3.Norm(helpT);
            double[] helpB = G3.Cross(dir, helpT);
            var side = new double[8];
            for (int k = 0; k < 8; k++)
            {
                double ang = k * Math.PI / 4.0;
                var d2 = new double[]
                {
                    dir[0] * cos + (helpT[0] * Math.Cos(ang) + helpB[0] * Math.Sin(ang)) * sin,
                    dir[1] * cos + (helpT[1] * Math.Cos(ang) + helpB[1] * Math.Sin(ang)) * sin,
                    dir[2] * cos + (helpT[2] * Math.Cos(ang) + helpB[2] * Math.Sin(ang)) * sin,
                };
                // Cone rays run to limit/cos, and their reading is multiplied by cos to give the
                // axial depth. At 15° cos is 0.966, so a 10.35 slant counts as 10.
                side[k] = exitAt(d2, limit / cos) * cos;
            }
            Array.Sort(side);
            // The median of eight is the mean of the 4th and 5th values. If either is infinite,
            // the median is infinite too.
            double med = (side[3] + side[4]) / 2.0;
            double vert = Math.Min(td, med);
            map.Vertex[v] = vert <= limit ? vert : double.PositiveInfinity;
            return;
        });
        for (int t = 0; t < m.NT; t++)
        {
            // A triangle is as thin as its thinnest corner.
            map.Triangle[t] = Math.Min(map.Vertex[m.T[3 * t]], Math.Min(map.Vertex[m.T[3 * t + 1]], map.Vertex[m.T[3 * t + 2]]));
        }
        return map;
    }
}
