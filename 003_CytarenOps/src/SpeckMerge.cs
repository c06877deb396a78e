using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// clean the paint out of a .3mf: a cluster of triangles of one colour that is bordered by
/// exactly one other colour, and is smaller than the given area, is a speck - it gets the
/// colour round it. the same holds for a small colour inside a split triangle that none of
/// its neighbours carries.
/// </summary>
public static class SpeckMerge
{
  /// <summary>merges the specks of one project; a dry run only reports them.</summary>
  public static SpeckRun Run(SpeckJob job, Action<string> log = null, CancellationToken ct = default)
  {
    log ??= _ => { };
    string inp = Path.GetFullPath(job.InputPath);
    if (!File.Exists(inp)) throw new FileNotFoundException("not found: " + inp);
    if (!inp.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
      throw new ArgumentException("speck merge needs a painted .3mf project");
    SpeckRun run = new SpeckRun
    {
      OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
        ? Path.Combine(Path.GetDirectoryName(inp),
                       Path.GetFileNameWithoutExtension(inp) + " (specks merged).3mf")
        : Path.GetFullPath(job.OutputPath)
    };
    // the purge is measured on the untouched input, so the figure after the write can be set
    // against it.
    Workspace first = Workspace.Open(inp, log);
    run.PurgeBefore = PurgeEstimate.ForProject(first, LayerUsage.Measure(first)).Text;

    string ser = StringPipeline.Extract(inp);
    try
    {
      List<MeshEdit> upd = new List<MeshEdit>();
      // a mesh that several components point to is merged only once, keyed by its model file and
      // id.
      HashSet<string> done = new HashSet<string>();
      foreach (SrcObject o in Project.Load(ser).Where(x => x.ItemM != null))
        foreach (Component c in o.Comps)
        {
          ct.ThrowIfCancellationRequested();
          o.Parts.TryGetValue(c.ObjectId, out SrcPart pt);
          // only plain parts are cleaned; a part of any other subtype keeps its paint.
          if (pt != null && !string.IsNullOrEmpty(pt.Subtype) && pt.Subtype != "normal_part") continue;
          if (!done.Add(c.Path + "#" + c.ObjectId)) continue;
          Mesh m = Project.GetMesh(ser, c);
          // skipped when the paint list does not line up with the triangles, or when no triangle
          // carries paint.
          if (m.P.Count != m.NT || !Enumerable.Range(0, m.NT).Any(t => m.P[t] != null)) continue;
          string ex = pt?.Get("extruder") ?? o.Extruder ?? "1";
          if (!int.TryParse(ex, NumberStyles.Integer, IC, out int ext) || ext < 1) ext = 1;
          // the merge runs on the placed mesh, so the area limit is in real mm2; the edit below
          // still keeps the untransformed geometry.
          List<string> merged = Merge(m.Transformed(MeshInterchange.Mul(c.M, o.ItemM)),
                                      ext, job.UnderMm2, run);
          if (merged == null) continue;
          Mesh to = new Mesh();
          to.V.AddRange(m.V);
          to.T.AddRange(m.T);
          to.P.AddRange(merged);
          upd.Add(new MeshEdit
          {
            ModelFile = c.Path,
            MeshId = c.ObjectId,
            Mesh = to,
            OldTriangles = m.NT,

            //only the paint changed; the geometry, the patches and the userDatas went back
            //the way they were read
            Extras = (src, t) => t < src.Count ? src[t] : null
          });
          log($"{pt?.Get("name") ?? o.Name ?? c.ObjectId}: {run.Specks} speck(s) merged");
        }

      log(string.Format(IC, "{0:N0} speck(s), {1:N0} triangles, {2:F1} mm2 took the color round them{3}",
        run.Specks, run.Triangles, run.AreaMm2,
        run.ByColor.Count == 0 ? "" :
          " (" + string.Join(", ", run.ByColor.OrderBy(k => k.Key).Select(k => "filament " + k.Key + ": " + k.Value)) + ")"));
      // a dry run still counts; a null output path tells the caller nothing was written.
      if (job.DryRun || upd.Count == 0) { run.OutputPath = null; return run; }
      ProjectRewrite.Write(inp, run.OutputPath, upd);

      //and what that merge buys back
      Workspace latest = Workspace.Open(run.OutputPath, log);
      try { run.PurgeAfter = PurgeEstimate.ForProject(latest, LayerUsage.Measure(latest)).Text; }
      finally { latest.Discard(); }
      log($"wrote {run.OutputPath}");
      return run;
    }
    finally { StringPipeline.Cleanup(ser); }
  }

  private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

  /// <summary>
  /// the new paint strings of one mesh, or null when nothing changed. a triangle without
  /// paint counts as the object's own filament; a split triangle takes no part in the first pass.
  /// </summary>
  internal static List<string> Merge(Mesh m, int ext, double under, SpeckRun run)
  {
    int n = m.NT;
    int[] paint = new int[n];
    for (int t = 0; t < n; t++)
    {
      string s = m.P[t];
      if (s == null) { paint[t] = ext; continue; }
      PaintNode root = PaintGeo.Parse(s);
      // -1 keeps split triangles out of every cluster; as a neighbour, like -2 for an open edge,
      // it always stops the merge.
      if (root.Kids != null) { paint[t] = -1; continue; }   //an island is never one speck
      paint[t] = root.State == 0 ? ext : root.State;
    }
    double[] area = new double[n];
    for (int t = 0; t < n; t++)
    {
      double[] a = PaintRefs.Vtx(m, m.T[3 * t]), b = PaintRefs.Vtx(m, m.T[3 * t + 1]),
               c = PaintRefs.Vtx(m, m.T[3 * t + 2]);
      double[] x = G3.Cross(G3.Sub(b, a), G3.Sub(c, a));
      // half the length of the cross product: legs of 2 and 3 mm at a right angle give 6 / 2 = 3
      // mm2.
      area[t] = Math.Sqrt(G3.Dot(x, x)) / 2.0;
    }
    EdgeIndex E = new EdgeIndex(m);
    int[] comp = new int[n];
    Array.Fill(comp, -1);
    List<string> strs = m.P.ToList();
    bool did = false;
    List<int> grp = new List<int>();
    Stack<int> st = new Stack<int>();
    for (int s0 = 0; s0 < n; s0++)
    {
      if (comp[s0] >= 0 || paint[s0] < 0) continue;
      grp.Clear();
      st.Push(s0);
      // marked when pushed, not when popped, so no triangle enters the stack twice.
      comp[s0] = s0;
      double size = 0;
      HashSet<int> neighbors = new HashSet<int>();
      bool boundary = false;
      while (st.Count > 0)
      {
        int t = st.Pop(); grp.Add(t);
        size += area[t];
        if (size >= under) boundary = true;   //grew past the line: it is real, keep walking for it
        for (int k = 0; k < 3; k++)
        {
          int o = E.Partner(3 * t + k);
          if (o < 0) { neighbors.Add(-2); continue; }
          int u = o / 3;
          if (paint[u] == paint[s0]) { if (comp[u] < 0) { comp[u] = s0; st.Push(u); } }
          else neighbors.Add(paint[u]);
        }
      }

      // a cluster with no neighbour at all, a whole closed mesh in one colour, stays as well.
      if (boundary || neighbors.Count != 1) continue;   //surrounded by one colour only
      int other = neighbors.First();
      if (other < 0) continue;                          //an open edge or a split triangle
      // the object's own filament is written as no paint, not as a uniform string.
      string txt = other == ext ? null : Paint.Uniform(other);
      foreach (int t in grp) strs[t] = txt;
      run.Specks++;
      run.Triangles += grp.Count;
      run.AreaMm2 += size;
      // counted under the speck's own colour, not the one it took.
      run.ByColor.TryGetValue(paint[s0], out int c);
      run.ByColor[paint[s0]] = c + 1;
      did = true;

    }
    //then the small colours inside split triangles that no neighbour carries
    HashSet<int>[] cols = new HashSet<int>[n];
    // built from the strings after the first pass, so merged clusters already show their new
    // colour.
    for (int i = 0; i < n; i++)
    {
      cols[i] = new HashSet<int>();
      string s = strs[i];
      if (s == null) { cols[i].Add(ext); continue; }
      foreach (PaintNode l in PaintGeo.Leaves(PaintGeo.Parse(s))) cols[i].Add(l.State == 0 ? ext : l.State);
    }
    for (int i = 0; i < n; i++)
    {
      string s = strs[i];
      if (s == null) continue;
      PaintNode root = PaintGeo.Parse(s);
      if (root.Kids == null) continue;
      Dictionary<int, double> size = new Dictionary<int, double>();
      foreach (PaintNode l in PaintGeo.Leaves(root))
      {
        int state = l.State == 0 ? ext : l.State;
        // the leaf's cross product, times the triangle's area, is the size each colour is tested
        // against the limit with.
        double a = Math.Abs((l.B[0] - l.A[0]) * (l.C[1] - l.A[1]) - (l.C[0] - l.A[0]) * (l.B[1] - l.A[1]));
        size.TryGetValue(state, out double c);
        size[state] = c + a * area[i];
      }
      int main = size.OrderByDescending(kv => kv.Value).First().Key;   //the state reigning most of this island
      HashSet<int> nb = new HashSet<int>();
      bool open = false;
      for (int k = 0; k < 3; k++)
      {
        int o = E.Partner(3 * i + k);
        // a colour stays if any neighbour carries it anywhere on its triangle, split or not.
        if (o < 0) open = true; else nb.UnionWith(cols[o / 3]);
      }
      if (open) continue;
      List<int> gone = size.Where(kv => kv.Key != main && kv.Value < under && !nb.Contains(kv.Key))
                           .Select(kv => kv.Key).ToList();
      if (gone.Count == 0) continue;
      int mainState = main == ext ? 0 : main;
      string mapped = PaintGeo.MapStates(s, st => gone.Contains(st == 0 ? ext : st) ? mainState : st);
      PaintNode nr = mapped == null ? null : PaintGeo.Parse(mapped);
      // when the mapping leaves one unsplit triangle of the own filament, the paint is dropped
      // instead.
      strs[i] = nr == null || (nr.Kids == null && nr.State == 0) ? null : mapped;
      foreach (int g in gone)
      {
        run.Specks++;
        run.AreaMm2 += size[g];
        run.ByColor.TryGetValue(g, out int c);
        run.ByColor[g] = c + 1;
      }
      run.Triangles++;
      did = true;
    }
    return did ? strs : null;
  }

}
