/*
 * Builds a bounding-volume hierarchy over a triangle mesh and answers ray queries against it. The
 * constructor computes triangle centroids, and Build recursively reorders the prim array while
 * filling flat per-node box and child arrays; the centroids are then dropped. Cast walks the tree
 * with a stack the caller supplies and tests leaf triangles. VertexAO casts a fixed hemisphere of
 * rays from every vertex in parallel, and each worker passes its own stack to Cast, which only
 * reads the tree.
 */
using System;
using System.Threading.Tasks;

namespace Cytaren.Core
{
  // Flat-array BVH over triangles, nearest-hit. Median split on longest axis.
  public sealed class Bvh
  {
    private readonly float[] V;
    private readonly int[] T;
    /// <summary>
    /// A permutation of triangle indices, reordered in place by Build; each leaf owns the
    /// contiguous range nfirst..nfirst+ncount.
    /// </summary>
    private int[] prim;
    private float[] nmin, nmax;         // 6 per node
    private int[] nfirst, ncount;       // leaf: ncount>0 ; else nfirst = left child, left+1 = right
    private int nodes;
    private float[] cen;

    public Bvh(SurfaceMesh m)
    {
      V = m.V; T = m.T;
      int nt = m.NT;
      prim = new int[nt];
      cen = new float[3 * nt];
      for (int i = 0; i < nt; i++)
      {
        prim[i] = i;
        for (int c = 0; c < 3; c++)
          cen[3 * i + c] = (V[3 * T[3 * i] + c] + V[3 * T[3 * i + 1] + c] + V[3 * T[3 * i + 2] + c]) / 3f;
      }
      // A binary tree whose leaves each hold at least one triangle has at most 2n-1 nodes, so 2*nt
      // slots suffice; Max keeps the arrays non-empty.
      int maxNodes = Math.Max(1, 2 * nt);
      nmin = new float[3 * maxNodes]; nmax = new float[3 * maxNodes];
      nfirst = new int[maxNodes]; ncount = new int[maxNodes];
      nodes = 1;
      Build(0, 0, nt);
      // Build relies on the centroids, so it cannot run again after this.
      cen = null;
    }

    private void Bounds(int node, int first, int count)
    {
      float mnx = float.MaxValue, mny = float.MaxValue, mnz = float.MaxValue;
      float mxx = float.MinValue, mxy = float.MinValue, mxz = float.MinValue;
      for (int i = first; i < first + count; i++)
      {
        int t = prim[i];
        for (int c = 0; c < 3; c++)
        {
          int v = 3 * T[3 * t + c];
          float x = V[v], y = V[v + 1], z = V[v + 2];
          if (x < mnx) mnx = x; if (y < mny) mny = y; if (z < mnz) mnz = z;
          if (x > mxx) mxx = x; if (y > mxy) mxy = y; if (z > mxz) mxz = z;
        }
      }
      nmin[3 * node] = mnx; nmin[3 * node + 1] = mny; nmin[3 * node + 2] = mnz;
      nmax[3 * node] = mxx; nmax[3 * node + 1] = mxy; nmax[3 * node + 2] = mxz;
    }

    private void Build(int node, int first, int count)
    {
      Bounds(node, first, count);
      if (count <= 4)
      {
        nfirst[node] = first; ncount[node] = count; return;
      }
      // centroid bounds for split axis
      float cx0 = float.MaxValue, cy0 = float.MaxValue, cz0 = float.MaxValue;
      float cx1 = float.MinValue, cy1 = float.MinValue, cz1 = float.MinValue;
      for (int i = first; i < first + count; i++)
      {
        int t = prim[i];
        for (int c = 0; c < 3; c++)
        {
          float v = cen[3 * t + c];
          if (v < (c == 0 ? cx0 : c == 1 ? cy0 : cz0)) { if (c == 0) cx0 = v; else if (c == 1) cy0 = v; else cz0 = v; }
          if (v > (c == 0 ? cx1 : c == 1 ? cy1 : cz1)) { if (c == 0) cx1 = v; else if (c == 1) cy1 = v; else cz1 = v; }
        }
      }
      int axis = 0; float ext = cx1 - cx0;
      if (cy1 - cy0 > ext) { axis = 1; ext = cy1 - cy0; }
      if (cz1 - cz0 > ext) { axis = 2; ext = cz1 - cz0; }
      // Zero extent means every centroid coincides, so no plane separates them and the range
      // becomes a leaf whatever its size.
      if (ext <= 0) { nfirst[node] = first; ncount[node] = count; return; }
      // Splits at the midpoint of the centroid range: x centroids spanning 0 to 8 give split 4,
      // and centroids below 4 go left.
      float split = ((axis == 0 ? cx0 : axis == 1 ? cy0 : cz0) + (axis == 0 ? cx1 : axis == 1 ? cy1 : cz1)) / 2;
      int i0 = first, i1 = first + count - 1;
      while (i0 <= i1)
        if (cen[3 * prim[i0] + axis] < split) i0++;
        else { int tmp = prim[i0]; prim[i0] = prim[i1]; prim[i1] = tmp; i1--; }
      int lc = i0 - first;
      // Forces both sides to be non-empty, since an empty side would recreate the same range and
      // recurse without end.
      if (lc == 0 || lc == count) lc = count / 2;
      // Children are allocated as an adjacent pair, so only the left index is stored and the right
      // is left+1.
      int left = nodes; nodes += 2;
      nfirst[node] = left; ncount[node] = 0;
      Build(left, first, lc);
      Build(left + 1, first + lc, count - lc);
    }

    /// <summary>
    /// Clips the interval [0, tmax] against each axis slab; Cast passes its nearest hit so far,
    /// which prunes boxes lying wholly beyond it.
    /// </summary>
    private bool HitBox(int n, float ox, float oy, float oz, float ix, float iy, float iz, float tmax)
    {
      float lo = 0, hi = tmax;
      return Slab(nmin[3 * n], nmax[3 * n], ox, ix, ref lo, ref hi)
          && Slab(nmin[3 * n + 1], nmax[3 * n + 1], oy, iy, ref lo, ref hi)
          && Slab(nmin[3 * n + 2], nmax[3 * n + 2], oz, iz, ref lo, ref hi);
    }

    private static bool Slab(float lo, float hi, float o, float inv, ref float tmin, ref float tmax)
    {
      // An infinite inverse comes from a zero direction component: the ray runs parallel to the
      // slab and hits only if the origin lies between its planes.
      if (float.IsInfinity(inv) || float.IsNaN(inv)) return o >= lo && o <= hi;
      float a = (lo - o) * inv, b = (hi - o) * inv;
      if (a > b) { float tmp = a; a = b; b = tmp; }
      if (a > tmin) tmin = a;
      if (b < tmax) tmax = b;
      return tmin <= tmax;
    }

    // Möller-Trumbore; returns t, or -1. anyHit stops at first positive hit.
    public float Cast(float ox, float oy, float oz, float dx, float dy, float dz,
      float tmax, bool anyHit, int skip, int[] stack, out int hitTri)
    {
      // skip excludes one triangle index (-1 excludes none); hits at distance 1e-4 or less are
      // ignored so that a ray starting on a surface does not report it.
      hitTri = -1;
      float ix = 1 / dx, iy = 1 / dy, iz = 1 / dz;
      int sp = 0; stack[sp++] = 0;
      float best = tmax;
      while (sp > 0)
      {
        int n = stack[--sp];
        if (!HitBox(n, ox, oy, oz, ix, iy, iz, best)) continue;
        if (ncount[n] > 0)
        {
          for (int ii = nfirst[n]; ii < nfirst[n] + ncount[n]; ii++)
          {
            int t = prim[ii];
            if (t == skip) continue;
            int a = 3 * T[3 * t], b = 3 * T[3 * t + 1], c = 3 * T[3 * t + 2];
            float e1x = V[b] - V[a], e1y = V[b + 1] - V[a + 1], e1z = V[b + 2] - V[a + 2];
            float e2x = V[c] - V[a], e2y = V[c + 1] - V[a + 1], e2z = V[c + 2] - V[a + 2];
            float px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
            float det = e1x * px + e1y * py + e1z * pz;
            if (Math.Abs(det) < 1e-12f) continue;
            float inv = 1 / det;
            float tx = ox - V[a], ty = oy - V[a + 1], tz = oz - V[a + 2];
            float u = (tx * px + ty * py + tz * pz) * inv;
            if (u < 0 || u > 1) continue;
            float qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
            float v = (dx * qx + dy * qy + dz * qz) * inv;
            if (v < 0 || u + v > 1) continue;
            float dist = (e2x * qx + e2y * qy + e2z * qz) * inv;
            // With anyHit the first hit nearer than best returns at once, so the result is a hit
            // but not necessarily the nearest.
            if (dist > 1e-4f && dist < best) { best = dist; hitTri = t; if (anyHit) return dist; }
          }
        }
        else { stack[sp++] = nfirst[n]; stack[sp++] = nfirst[n] + 1; }
      }
      return hitTri < 0 ? -1 : best;
    }

    // Per-vertex ambient occlusion: fraction of hemisphere rays (around the vertex
    // normal) that escape within maxDist. Cosine-weighted spiral directions, rotated
    // per vertex by a golden-ratio angle.
    public float[] VertexAO(SurfaceMesh m, int rays, float maxDist, float offset)
    {
      int nv = m.NV;
      var ao = new float[nv];
      var sd = new float[3 * rays];
      double golden = Math.PI * (3 - Math.Sqrt(5));
      for (int i = 0; i < rays; i++)
      {
        // Equal-area rings on the unit disc lifted onto the hemisphere give cosine weighting: with
        // 4 rays, i = 0 gives r ≈ 0.354 and z ≈ 0.935.
        double r = Math.Sqrt((i + 0.5) / rays), phi = i * golden;
        sd[3 * i] = (float)(r * Math.Cos(phi));
        sd[3 * i + 1] = (float)(r * Math.Sin(phi));
        sd[3 * i + 2] = (float)Math.Sqrt(Math.Max(0.0, 1.0 - r * r));
      }
      // Each worker gets one 256-entry traversal stack, which is returned after each vertex and so
      // reused instead of reallocated.
      Parallel.For(0, nv, () => new int[256], (v, st, stack) =>
      {
        float nx = m.VN[3 * v], ny = m.VN[3 * v + 1], nz = m.VN[3 * v + 2];
        float tx, ty, tz;
        // Crosses the normal with the x axis, or with y when the normal lies near x, so the
        // tangent does not degenerate.
        if (Math.Abs(nx) < 0.9f) { tx = 0; ty = nz; tz = -ny; }
        else { tx = -nz; ty = 0; tz = nx; }
        float len = (float)Math.Sqrt(tx * tx + ty * ty + tz * tz);
        tx /= len; ty /= len; tz /= len;
        float bx = ny * tz - nz * ty, by = nz * tx - nx * tz, bz = nx * ty - ny * tx;
        // The fractional part of v·0.618034 turns each vertex's pattern: vertex 2 gives 0.236068,
        // about 1.48 radians.
        double rot = v * 0.618034 % 1 * 2 * Math.PI;
        float cr = (float)Math.Cos(rot), sr = (float)Math.Sin(rot);
        float ox = m.V[3 * v] + nx * offset, oy = m.V[3 * v + 1] + ny * offset, oz = m.V[3 * v + 2] + nz * offset;
        int open = 0;
        for (int k = 0; k < rays; k++)
        {
          float lx = sd[3 * k] * cr - sd[3 * k + 1] * sr, ly = sd[3 * k] * sr + sd[3 * k + 1] * cr, lz = sd[3 * k + 2];
          float dx = lx * tx + ly * bx + lz * nx, dy = lx * ty + ly * by + lz * ny, dz = lx * tz + ly * bz + lz * nz;
          if (Cast(ox, oy, oz, dx, dy, dz, maxDist, true, -1, stack, out _) < 0) open++;
        }
        // The share of rays that escaped: 48 open out of 64 gives 0.75.
        ao[v] = (float)open / rays;
        return stack;
      }, _ => { });
      return ao;
    }
  }
}
