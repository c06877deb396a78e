/*
 * Builds mesh connectivity in compressed-row form: triangles per vertex, the 1-ring of neighbours,
 * and the neighbour across each triangle edge. The smoothing methods read the 1-ring that Build
 * fills in, so they only work on an instance returned by Build. F holds named per-vertex float
 * fields that Save and Load write to and read from a binary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cytaren.Core
{
  public sealed class SurfaceFields
  {
    // Per-vertex fields
    public Dictionary<string, float[]> F = new();

    public int[] AdjStart, Adj;   // 1-ring
    public int[] VTStart, VT;     // incident triangles
    public int[] TT;              // 3 per tri, neighbour across edge i (i->i+1), -1 bnd

    public static SurfaceFields Build(SurfaceMesh m)
    {
      var f = new SurfaceFields();
      int nv = m.NV, nt = m.NT;

      var cnt = new int[nv + 1];
      for (int i = 0; i < m.T.Length; i++) cnt[m.T[i] + 1]++;
      // Counting sort: counts go in cnt[v+1] and the prefix sum turns them into start offsets;
      // with vertex 0 in 2 triangles and vertex 1 in 3, VTStart begins 0, 2, 5.
      for (int v = 0; v < nv; v++) cnt[v + 1] += cnt[v];
      f.VTStart = (int[])cnt.Clone();
      f.VT = new int[m.T.Length];
      // A separate cursor copy, so VTStart keeps the start offsets while entries are placed.
      var fill = (int[])cnt.Clone();
      for (int t = 0; t < nt; t++)
        for (int c = 0; c < 3; c++)
        { int v = m.T[3 * t + c]; f.VT[fill[v]++] = t; }

      var adjLists = new int[nv][];
      // Each iteration writes only its own adjLists slot, so no locking is needed.
      Parallel.For(0, nv, v =>
      {
        var list = new List<int>(8);
        for (int k = f.VTStart[v]; k < f.VTStart[v + 1]; k++)
        {
          int t = f.VT[k];
          for (int c = 0; c < 3; c++)
          {
            int u = m.T[3 * t + c];
            if (u != v && !list.Contains(u)) list.Add(u);
          }
        }
        adjLists[v] = list.ToArray();
      });
      f.AdjStart = new int[nv + 1];
      for (int v = 0; v < nv; v++) f.AdjStart[v + 1] = f.AdjStart[v] + adjLists[v].Length;
      f.Adj = new int[f.AdjStart[nv]];
      for (int v = 0; v < nv; v++) Array.Copy(adjLists[v], 0, f.Adj, f.AdjStart[v], adjLists[v].Length);

      f.TT = new int[3 * nt];
      Parallel.For(0, nt, t =>
      {
        for (int e = 0; e < 3; e++)
        {
          // Searches the triangles around u for one whose edge runs w to u; a neighbour with the
          // same winding on that edge is not matched and the entry stays -1.
          int u = m.T[3 * t + e], w = m.T[3 * t + ((e + 1) % 3)];
          int found = -1;
          for (int k = f.VTStart[u]; k < f.VTStart[u + 1] && found < 0; k++)
          {
            int s = f.VT[k];
            if (s == t) continue;
            for (int c = 0; c < 3; c++)
              // s's edge c runs w->u iff t's edge e runs u->w
              if (m.T[3 * s + c] == w && m.T[3 * s + ((c + 1) % 3)] == u) { found = s; break; }
          }
          f.TT[3 * t + e] = found;
        }
      });
      return f;
    }

    public Dictionary<int, float[]> SmoothPositions(SurfaceMesh m, int[] checkpoints)
    {
      int nv = m.NV;
      float[] cur = (float[])m.V.Clone(), nxt = new float[cur.Length];
      var snaps = new Dictionary<int, float[]>();
      // checkpoints must be non-empty, or Max throws; checkpoints of 0 or below are never
      // recorded.
      int max = checkpoints.Max();
      for (int it = 1; it <= max; it++)
      {
        Parallel.For(0, nv, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, v =>
        {
          int a = AdjStart[v], b = AdjStart[v + 1];
          double sx = 0, sy = 0, sz = 0;
          for (int k = a; k < b; k++)
          {
            int u = Adj[k];
            sx += cur[3 * u]; sy += cur[3 * u + 1]; sz += cur[3 * u + 2];
          }
          int d = b - a;
          // Isolated vertex: no neighbours to average, so it is left fixed.
          if (d == 0)
          {
            nxt[3 * v] = cur[3 * v]; nxt[3 * v + 1] = cur[3 * v + 1]; nxt[3 * v + 2] = cur[3 * v + 2];
            return;
          }
          // Moves each vertex halfway towards its neighbour average: a vertex at 0 with neighbours
          // at 2 and 4 moves to 1.5.
          nxt[3 * v] = (float)(0.5 * cur[3 * v] + 0.5 * sx / d);
          nxt[3 * v + 1] = (float)(0.5 * cur[3 * v + 1] + 0.5 * sy / d);
          nxt[3 * v + 2] = (float)(0.5 * cur[3 * v + 2] + 0.5 * sz / d);
        });
        (cur, nxt) = (nxt, cur);
        // Cloned because the two buffers keep being swapped and overwritten.
        if (checkpoints.Contains(it)) snaps[it] = (float[])cur.Clone();
      }
      return snaps;
    }

    public float[] SmoothScalar(float[] src, int iters)
    {
      int nv = src.Length;
      float[] cur = (float[])src.Clone(), nxt = new float[nv];
      for (int it = 0; it < iters; it++)
      {
        Parallel.For(0, nv, v =>
        {
          int a = AdjStart[v], b = AdjStart[v + 1];
          double s = 0;
          for (int k = a; k < b; k++) s += cur[Adj[k]];
          // src must have one value per vertex of the adjacency; with zero iterations a copy of
          // src is returned.
          nxt[v] = b > a ? (float)(0.5 * cur[v] + 0.5 * s / (b - a)) : cur[v];
        });
        (cur, nxt) = (nxt, cur);
      }
      return cur;
    }

    public void Save(string path)
    {
      // Layout: field count, then per field a length-prefixed key, the element count, and the raw
      // 4-byte floats.
      using var w = new BinaryWriter(File.Create(path));
      w.Write(F.Count);
      foreach (var kv in F)
      {
        w.Write(kv.Key);
        w.Write(kv.Value.Length);
        var bytes = new byte[kv.Value.Length * 4];
        Buffer.BlockCopy(kv.Value, 0, bytes, 0, bytes.Length);
        w.Write(bytes);
      }
    }

    public void Load(string path)
    {
      using var r = new BinaryReader(File.OpenRead(path));
      int n = r.ReadInt32();
      for (int i = 0; i < n; i++)
      {
        string k = r.ReadString();
        int len = r.ReadInt32();
        var bytes = r.ReadBytes(len * 4);
        var a = new float[len];
        Buffer.BlockCopy(bytes, 0, a, 0, bytes.Length);
        // Fields with the same key are overwritten and other existing fields are kept.
        F[k] = a;
      }
    }
  }
}
