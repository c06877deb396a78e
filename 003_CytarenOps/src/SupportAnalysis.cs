/*
 * Measures what a set of meshes at scale S asks of supports: downward-facing area clear of the
 * bed, the separate solid parts and whether their boxes overlap, the widest run of empty layers,
 * and layer pieces with nothing beneath them. Face areas come straight from the triangles. The
 * part, gap and floating checks all read the voxel grid that Features.Components fills at 1.5
 * spacing, with Features.S set to S only for that call. PieceAnalysis carries the results and
 * renders them as one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops;

public static class SupportAnalysis
{
    // what these parts need from supports: the area facing down past the threshold, the separate parts and whether any
    // two of them touch, the widest empty band between the lowest and highest layer, and the pieces of a layer that rest
    // on nothing below
    public static PieceAnalysis Analyze(List<Mesh> meshes, double S, double thresholdDeg)
    {
        const double Q = 1.5, vo = 0.003375;            // the grid the parts are counted in, and the volume counted per voxel
        var a = new PieceAnalysis();
        double minz = double.MaxValue;
        // minz is the lowest corner over all meshes in unscaled units, so each face's height is
        // measured against the whole set, not just its own mesh.
        foreach (var m in meshes) { m.BBox(out var mn, out _); minz = Math.Min(minz, mn[2]); }
        double cosT = Math.Cos(thresholdDeg * Math.PI / 180.0);
        foreach (var m in meshes)
        {
            var V = m.V; var T = m.T;
            for (int f = 0; f < T.Count; f += 3)
            {
                int i = 3 * T[f], j = 3 * T[f + 1], k = 3 * T[f + 2];
                double ax = V[j] - V[i], ay = V[j + 1] - V[i + 1], az = V[j + 2] - V[i + 2];
                double bx = V[k] - V[i], by = V[k + 1] - V[i + 1], bz = V[k + 2] - V[i + 2];
                double mx = ay * bz - az * by, my = az * bx - ax * bz, mz = ax * by - ay * bx;
                double dn = Math.Sqrt(mx * mx + my * my + mz * mz);
                if (dn < 1e-18) continue;
                // mz/dn is the z part of the unit normal; at a 45° threshold cosT is about 0.707,
                // so a normal with z of -0.8 counts and one at -0.6 does not.
                if (mz / dn >= -cosT) continue;                        // only triangles pointing downward
                // A face whose lowest corner lies within 0.5 of the bottom, once scaled by S,
                // rests on the bed and is left out.
                if ((Math.Min(V[i + 2], Math.Min(V[j + 2], V[k + 2])) - minz) * S < 0.5) continue;
                // dn is the length of the cross product, twice the triangle's area, and S*S puts
                // that area in scaled units.
                a.OverhangMm2 += 0.5 * dn * S * S;
            }
        }
        // Components reads its scale from the static Features.S, so S is set for the call and put
        // back after; g is the grid the layer checks below read.
        double was = Features.S;
        Features.S = S;
        Features.VoxGrid g;
        var cs = Features.Components(meshes, Q, out g);
        Features.S = was;
        // With vo at 0.003375, a component needs at least 1482 voxels to pass 5 and be kept.
        var big = cs.Where(c => c.Voxels * vo > 5).ToList();     // dust is no part at all
        a.Islands = big.Count;
        // The outer loop stops at the first touching pair; boxes that only meet at a face still
        // count, since the test is a strict less-than.
        for (int i = 0; i < big.Count && !a.PrintInPlace; i++)
            for (int j = i + 1; j < big.Count; j++)
            {
                bool touch = true;
                for (int d = 0; d < 3; d++)
                    if (big[i].Mx[d] < big[j].Mn[d] || big[j].Mx[d] < big[i].Mn[d]) touch = false;
                if (touch) { a.PrintInPlace = true; break; }
            }
        int ny = g.Ny, nz = g.Nz;
        var held = new bool[nz];
        // Label is laid out as (i*Ny + j)*Nz + k, so n % Nz is the layer, and held marks each
        // layer holding any filled voxel.
        for (long n = 0; n < g.Label.Length; n++) if (g.Label[n] != 0) held[n % nz] = true;
        // Both are -1 on an empty grid, and the lo >= 0 test then skips the gap search.
        int lo = Array.IndexOf(held, true), hi = Array.LastIndexOf(held, true);
        for (int k = lo + 1; lo >= 0 && k < hi; k++)    // empty layers strictly between the lowest and highest filled layer
            if (!held[k])
            {
                int e = k;
                while (e + 1 < hi && !held[e + 1]) e++;
                // Heights count from the lowest filled layer: with lo at 2 and layers 5 to 7
                // empty, the gap runs from 4.5 to 9.0; only a strictly wider run replaces the kept
                // one, so ties keep the lower.
                double lower = (k - lo) * Q, upper = (e + 1 - lo) * Q;
                if (upper - lower > a.EmptyToMm - a.EmptyFromMm) (a.EmptyFromMm, a.EmptyToMm) = (lower, upper);
                k = e;
            }
        // each connected piece of a layer that has nothing filled under it anywhere is floating, unless it is too small to count
        var seen = new bool[(long)g.Nx * ny];
        var stack = new Stack<long>();
        for (int k = 1; k < nz; k++)
        {
            Array.Clear(seen);
            for (int i = 0; i < g.Nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    long s = (long)i * ny + j;
                    if (seen[s] || g.Label[s * nz + k] == 0) continue;
                    bool resting = false; int n = 0;
                    seen[s] = true; stack.Push(s);
                    while (stack.Count > 0)
                    {
                        long u = stack.Pop(); n += 1;
                        // One cell with a filled voxel directly beneath it in layer k - 1 is
                        // enough for the whole piece to rest.
                        if (g.Label[u * nz + k - 1] != 0) resting = true;
                        int p = (int)(u / ny), q = (int)(u % ny);
                        if (p > 0) Push(p - 1, q, ny, nz, k, g, seen, stack);
                        if (p < g.Nx - 1) Push(p + 1, q, ny, nz, k, g, seen, stack);
                        if (q > 0) Push(p, q - 1, ny, nz, k, g, seen, stack);
                        if (q < ny - 1) Push(p, q + 1, ny, nz, k, g, seen, stack);
                    }
                    // Each cell covers 1.5 by 1.5, so 2.25; a lone cell at 2.25 is under 4 and
                    // dropped, while two cells at 4.5 count.
                    if (resting || n * 2.25 < 4) continue;
                    a.FloatingIslands += 1; a.FloatingAreaMm2 += n * 2.25;
                }
        }
        return a;
    }

    /// <summary>
    /// Cells are marked seen when pushed, not when popped, so each enters the stack at most once.
    /// </summary>
    private static void Push(int i, int j, int ny, int nz, int k, Features.VoxGrid g, bool[] seen, Stack<long> st)
    {
        long s = (long)i * ny + j;
        if (seen[s] || g.Label[s * nz + k] == 0) return;
        seen[s] = true; st.Push(s);
    }

    // whether the bounding boxes of any two parts overlap, so that they would print as one
    public static bool HasPrintInPlaceParts(List<Mesh> meshes, double S)
    {
        double was = Features.S;
        Features.S = S;
        List<Features.Comp> cs;
        // The finally puts Features.S back even if Components throws.
        try { cs = Features.Components(meshes, 1.5); } finally { Features.S = was; }
        const double vo = 0.003375;
        var big = cs.Where(c => c.Voxels * vo > 5).ToList();   // dust is no part at all
        for (int i = 0; i < big.Count; i++)
            for (int j = i + 1; j < big.Count; j++)
            {
                bool touch = true;
                for (int a = 0; a < 3; a++)
                    if (big[i].Mx[a] < big[j].Mn[a] || big[j].Mx[a] < big[i].Mn[a]) { touch = false; break; }
                if (touch) return true;
            }
        return false;
    }

    /// <summary>
    /// Heights and facing are measured along R[6], R[7], R[8] when R is given, and along z
    /// otherwise, which matches the overhang count in Analyze.
    /// </summary>
    public static double OverhangArea(List<Mesh> meshes, double[]? R, double S, double thresholdDeg)
    {
        double nx = 0, ny = 0, nz = 1;
        if (R != null) { nx = R[6]; ny = R[7]; nz = R[8]; }
        double minz = double.MaxValue;
        foreach (var m in meshes)
            for (int i = 0; i < m.V.Count; i += 3)
                minz = Math.Min(minz, nx * m.V[i] + ny * m.V[i + 1] + nz * m.V[i + 2]);
        double cosT = Math.Cos(thresholdDeg * Math.PI / 180.0);
        double area = 0;
        foreach (var m in meshes)
        {
            var V = m.V; var T = m.T;
            for (int f = 0; f < T.Count; f += 3)
            {
                int i = 3 * T[f], j = 3 * T[f + 1], k = 3 * T[f + 2];
                double ax = V[j] - V[i], ay = V[j + 1] - V[i + 1], az = V[j + 2] - V[i + 2];
                double bx = V[k] - V[i], by = V[k + 1] - V[i + 1], bz = V[k + 2] - V[i + 2];
                double mx = ay * bz - az * by, my = az * bx - ax * bz, mz = ax * by - ay * bx;
                double dn = Math.Sqrt(mx * mx + my * my + mz * mz);
                if (dn < 1e-18) continue;
                // The unscaled normal's dot with that direction, divided by dn, is compared to
                // -cosT as in Analyze.
                if ((nx * mx + ny * my + nz * mz) / dn >= -cosT) continue;   // only triangles pointing downward
                double d0 = nx * V[i] + ny * V[i + 1] + nz * V[i + 2];
                double d1 = nx * V[j] + ny * V[j + 1] + nz * V[j + 2];
                double d2 = nx * V[k] + ny * V[k + 1] + nz * V[k + 2];
                if ((Math.Min(d0, Math.Min(d1, d2)) - minz) * S < 0.5) continue;
                area += 0.5 * dn * S * S;          // triangle area, scaled by S²
            }
        }
        return area;
    }
}

public class ObjectInfo
{
    public string Id, Name;
    public int Parts, Triangles, PaintedTriangles;
    public double[] Mn, Mx;
    public double RawVolume;
    public double ItemScale = 1;
    /// <summary>
    /// The largest of the three box extents in unscaled units; SizeAt gives all three multiplied by
    /// s.
    /// </summary>
    public double Longest => Math.Max(Mx[0] - Mn[0], Math.Max(Mx[1] - Mn[1], Mx[2] - Mn[2]));
    public double[] SizeAt(double s) => new[] { (Mx[0] - Mn[0]) * s, (Mx[1] - Mn[1]) * s, (Mx[2] - Mn[2]) * s };
}

public class PrinterInfo
{
    public string Model = "", Preset = "";
    public double BedW = 256, BedD = 256, MaxH = 250;
    public double UseX0, UseY0, UseX1 = 256, UseY1 = 256;
    public bool PrimeTower;
    public int Filaments = 1;
    public string[] FilamentColors = Array.Empty<string>(), FilamentNames = Array.Empty<string>(), FilamentTypes = Array.Empty<string>();
    public bool HasSettings, Supports;
    public string SupportType = "", BrimType = "auto_brim";
    public double BrimWidth = 5;
    public List<double[]> KeepOuts = new();
    public Arrange.TowerSpec Tower = new();
    public List<Arrange.Filament> TowerFilaments = new();
    public int Nozzles = 1;
}

/// <summary>What one piece asks of supports, as SupportAnalysis measures it.</summary>
public class PieceAnalysis
{
    public double OverhangMm2;
    public int Islands;
    public bool PrintInPlace;
    /// <summary>
    /// Both stay zero when no empty run is found, and Summary then leaves the gap clause out.
    /// </summary>
    public double EmptyFromMm, EmptyToMm;
    public int FloatingIslands;
    public double FloatingAreaMm2;

    /// <summary>
    /// Each optional clause appears only when it applies, and the invariant culture keeps a dot as
    /// decimal point, as in 120 mm² overhang, nothing between 4.5 and 9.0 mm.
    /// </summary>
    public string Summary => string.Format(System.Globalization.CultureInfo.InvariantCulture,
        "{0:F0} mm² overhang{1}{2}{3}", OverhangMm2,
        FloatingIslands > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, ", {0} floating island(s) ({1:F0} mm²)", FloatingIslands, FloatingAreaMm2) : "",
        EmptyToMm > EmptyFromMm ? string.Format(System.Globalization.CultureInfo.InvariantCulture, ", nothing between {0:F1} and {1:F1} mm", EmptyFromMm, EmptyToMm) : "",
        PrintInPlace ? ", parts touching" : "");
}
