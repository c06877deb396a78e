/*
 * Finds free squares on a print plate from a loaded model; a[2] to a[5] give the x origin, plate
 * width, depth and clearance. Each triangle's axis-aligned bounding box, widened by the clearance,
 * is marked on a 1 mm grid, and a coarse map is printed. A summed-area table of free cells then
 * tests square sizes from 30 to 140 mm in 5 mm steps. It stops at the first size that doesn't fit
 * and returns 0.
 */
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Looks for free space on the plate: marks every plate cell under a triangle's footprint
/// (plus a clearance), prints a coarse map, then for square sizes from 30 to 140 mm reports
/// the free spot closest to the plate centre.
/// </summary>
public static class PlateSpace
{
    public static int Run(string[] a)
    {
        var m = ModelXml.LoadCache(a[1]);
        double ox = Num.F(a[2]), wx = Num.F(a[3]), wy = Num.F(a[4]), clr = Num.F(a[5]);
        const int G = 1;
        int nx = (int)(wx / G), ny = (int)(wy / G);
        var grid = new bool[nx * ny];
        for (int t = 0; t < m.NT; t++)
        {
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            for (int i = 0; i < 3; i++)
            {
                int v = m.T[3 * t + i];
                double x = m.V[3 * v] - ox, y = m.V[3 * v + 1];
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            // Edges are floored and ceiled outward and clamped to the grid; with x0 10.2 and
            // clearance 2 the first column is 8.
            int i0 = Math.Max(0, (int)Math.Floor((x0 - clr) / G)), i1 = Math.Min(nx - 1, (int)Math.Ceiling((x1 + clr) / G));
            int j0 = Math.Max(0, (int)Math.Floor((y0 - clr) / G)), j1 = Math.Min(ny - 1, (int)Math.Ceiling((y1 + clr) / G));
            for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++) grid[j * nx + i] = true;
        }
        Log.Write($"footprint covers {grid.Count(x => x) * G * G} of {nx * ny * G * G} mm2 " +
            $"(clearance {clr} mm, plate origin x {ox})");
        // Prints every fourth row from the top and every second column.
        for (int j = ny - 1; j >= 0; j -= 4)
        {
            var row = new System.Text.StringBuilder();
            for (int i = 0; i < nx; i += 2) row.Append(grid[j * nx + i] ? '#' : '.');
            Console.WriteLine($"y{j,4} {row}");
        }

        // free = footprint and margin both clear
        int[] sat = new int[(nx + 1) * (ny + 1)];
        // sat has a zero border row and column, so Sum gives the free-cell count of the inclusive
        // rectangle in four lookups.
        int Sum(int i0, int j0, int i1, int j1) =>
            sat[(j1 + 1) * (nx + 1) + i1 + 1] - sat[j0 * (nx + 1) + i1 + 1] - sat[(j1 + 1) * (nx + 1) + i0] + sat[j0 * (nx + 1) + i0];
        for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
            sat[(j + 1) * (nx + 1) + i + 1] = (grid[j * nx + i] ? 0 : 1) + sat[j * (nx + 1) + i + 1] + sat[(j + 1) * (nx + 1) + i] - sat[j * (nx + 1) + i];
        for (int d = 30; d <= 140; d += 5)
        {
            int s = d / G;
            int best = int.MinValue, bi = -1, bj = -1;
            for (int j = 0; j + s <= ny; j++) for (int i = 0; i + s <= nx; i++)
            {
                if (Sum(i, j, i + s - 1, j + s - 1) != s * s) continue;
                // The score is the negative Manhattan distance of the square's centre from the
                // grid centre, and the strict comparison keeps the first square scanned on ties.
                int c = -(Math.Abs(i + s / 2 - nx / 2) + Math.Abs(j + s / 2 - ny / 2));
                if (c > best) { best = c; bi = i; bj = j; }
            }
            // Larger squares cannot fit where a smaller one doesn't, so the search ends here.
            if (bi < 0) { Log.Write($"  {d} x {d} mm: no free spot"); break; }
            Log.Write($"  {d} x {d} mm: fits at x {bi * G}..{(bi + s) * G}, y {bj * G}..{(bj + s) * G}  " +
                $"(center {bi * G + d / 2.0:F1}, {bj * G + d / 2.0:F1})");
        }
        return 0;
    }
}
