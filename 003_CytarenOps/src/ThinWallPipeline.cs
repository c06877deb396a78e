using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>Finds the walls too thin to print and, on request, thickens them.
///
/// Without a target thickness it only reports: which walls are thin, where, and how much
/// area each band covers.  With one, the thin walls are pushed outwards in a copy, leaving
/// the input alone.  When the job names parts, only objects whose name contains one of
/// them are reported and thickened; the other parts of the same placed objects are measured
/// with them, so they still count as the wall across a gap, but they are never moved.</summary>
public static class ThinWallPipeline
{
    /// <summary>
    /// Numbers in the log always use a decimal point, whatever the machine's culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The three bands, shared by the tally and the colours of the map.</summary>
    public static List<ThinBand> Bands(double nozzle, double line) =>
        new ()
        {
            new () { Name = "under half the nozzle - may not print",     Below = 0.5 * nozzle, Color = Color.FromArgb (222, 38, 38) },
            new () { Name = "under the nozzle - one weak bead",          Below = nozzle,       Color = Color.FromArgb (243, 140, 18) },
            new () { Name = "under two lines - fragile",                 Below = 2 * line,     Color = Color.FromArgb (230, 200, 30) },
        };

    public static ThinWallRun Run (ThinWallJob job, Action<string>? log = null,
                                  CancellationToken ct = default)
    {
        log ??= _ => { };
        var src = Path.GetFullPath (job.InputPath);
        if (!File.Exists (src)) throw new FileNotFoundException ("not found: " + src);
        var suffix = Path.GetExtension (src).ToLowerInvariant ();

        var run = new ThinWallRun ();
        var thickening = job.ThickenToMm > 0;
        if (thickening)
        {
            run.OutputPath = string.IsNullOrWhiteSpace (job.OutputPath)
                ? Path.Combine (Path.GetDirectoryName (src)!,
                                Path.GetFileNameWithoutExtension (src) + " (thickened)" + suffix)
                : Path.GetFullPath (job.OutputPath);
        }
        // A null map path derives one beside the output or input, such as "part
        // (thickened).thin.png". An empty path draws no map.
        if (job.MapPath is null) run.MapPath = Path.ChangeExtension (run.OutputPath ?? src, null) + ".thin.png";
        else if (job.MapPath.Length != 0) run.MapPath = Path.GetFullPath (job.MapPath);

        // the nozzle and wall line from the project's settings, unless the job gives them
        var proj = suffix == ".3mf" ? StringPipeline.Extract (src) : null;
        // The extracted project is removed on every exit, including errors and cancellation.
        try
        {
        // The job's value wins, then the project setting, then 0.4.
        run.Nozzle = job.NozzleMm ?? (proj is null ? null : StringPipeline.ProjectNumber (proj, "nozzle_diameter")) ?? 0.4;
        run.LineWidth = job.LineWidthMm ?? (proj is null ? null : StringPipeline.ProjectNumber (proj, "outer_wall_line_width"))
                     ?? Math.Round (1.05 * run.Nozzle, 2);
        log (string.Create (IC, $"nozzle {run.Nozzle:0.##} mm, wall line {run.LineWidth:0.###} mm") +
             (thickening ? string.Create (IC, $", thickening to {job.ThickenToMm:0.##} mm") : ""));

        // one part per normal part of each placed object; in a bare mesh there is only
        // the object itself
        List<(ThinPart Part, Mesh Mesh)> parts;
        if (proj is null)
        {
            var mesh = MeshFile.Read (src);
            var part = new ThinPart
            {
                ModelFile = Path.GetFileName (src), MeshId = "1",
                Name = Path.GetFileNameWithoutExtension (src),
                M = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }, Group = 0,
            };
            parts = [(part, mesh)];
        }
        else
        {
            var seen = new HashSet<string>();
            parts = [];
            var group = 0;
            foreach (var o in Project.Load (proj).Where (o => o.ItemM is not null))
            {
                foreach (var c in o.Comps)
                {
                    o.Parts.TryGetValue (c.ObjectId, out var sp);
                    // Modifiers and other non-normal subtypes are skipped. A part with no subtype
                    // or no entry counts as normal.
                    if (sp is { } && !string.IsNullOrEmpty (sp.Subtype) && sp.Subtype != "normal_part")
                        continue;
                    // A component reached again by the same file and id is taken once, at its
                    // first placement.
                    if (!seen.Add (c.Path + "#" + c.ObjectId)) continue;
                    var name = sp?.Get ("name") ?? o.Name ?? c.ObjectId;
                    var part = new ThinPart
                    {
                        ModelFile = c.Path, MeshId = c.ObjectId, Name = name,
                        M = MeshInterchange.Mul (c.M, o.ItemM!), Group = group,
                        Context = job.Parts.Count != 0 &&
                                  !job.Parts.Any (n => name.Contains (n, StringComparison.OrdinalIgnoreCase)),
                    };
                    parts.Add ((part, Project.GetMesh (proj, c)));
                }
                group++;
            }
            // only the placed objects that hold a chosen part are kept
            var wanted = new HashSet<int> (parts.Where (p => !p.Part.Context).Select (p => p.Part.Group));
            // Placed objects with no chosen part are dropped whole. With no part names nothing is
            // context, so every object is kept.
            parts = [.. parts.Where (p => wanted.Contains (p.Part.Group))];
        }

        // how far to look for the opposite wall: past two lines and past the target
        var measure = Math.Max (4 * run.LineWidth, 1.5 * job.ThickenToMm);

        foreach (var group in parts.GroupBy (p => p.Part.Group))
        {
            // Cancellation is checked only between placed objects.
            ct.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            var members = group.ToList();
            foreach (var (part, mesh) in members)
                part.World = mesh.Transformed (part.M);   // each part at its own place in the scene

            // measured together, so a wall gets the distance to whatever comes within reach,
            // even when that is another part
            var joined = new Mesh();
            var verticesAt = new int[members.Count];
            var trianglesAt = new int[members.Count];
            for (var i = 0; i < members.Count; i++)
            {
                var w = members[i].Part.World;
                verticesAt[i] = joined.NV;
                trianglesAt[i] = joined.NT;
                joined.V.AddRange (w.V);
                // Triangle indices are shifted by the vertex offset so each part's triangles still
                // point at its own vertices. A part starting at vertex 500 has its vertex 0 become
                // 500.
                foreach (var t in w.T) joined.T.Add (t + verticesAt[i]);
            }
            // Slices a per-triangle array to part i's range. This works because the triangles were
            // appended in member order.
            double[] Own (double[] arr, int i) => arr.Skip (trianglesAt[i]).Take (members[i].Part.World.NT).ToArray();

            var map = WallThickness.Measure (joined, measure);

            // which bands each part's own triangles are in - the distance has been allowed
            // to cross between parts, the tally has not
            for (var i = 0; i < members.Count; i++)
            {
                var part = members[i].Part;
                part.Before = Own (map.Triangle, i);
                part.Bands  = Tally (part.World, part.Before, run.Nozzle, run.LineWidth);
                // A part with no triangles reads as infinity, shown as "fine everywhere".
                part.ThinnestMm = part.Before.Length == 0 ? double.PositiveInfinity : part.Before.Min();
                if (!part.Context)
                    log ($"{part.Name}: thinnest {Mm (part.ThinnestMm)}; " +
                         Describe (part.Bands));
            }
            if (members.Count > 1)
                log (string.Create (IC, $"  ({members.Count} parts measured together, {clock.Elapsed.TotalSeconds:F1} s)"));

            // Parts measured together are thickened together, as one mesh, and what changed
            // in each part is written back as that part's own vertices
            if (thickening && members.Any (m => !m.Part.Context && m.Part.ThinnestMm < job.ThickenToMm))
            {
                // a context part never moves - its vertices are left exactly where they are
                var frozen = new HashSet<int>();
                // Indices are in the joined mesh's numbering.
                for (var i = 0; i < members.Count; i++)
                    if (members[i].Part.Context)
                        for (var v = 0; v < members[i].Part.World.NV; v++) frozen.Add (verticesAt[i] + v);
                // Taken before any move, so a seam can be blamed on thickening only if it was
                // closed before.
                var wasSolid = members.Select (m => Cytaren.Core.Solid.IsSolid (m.Part.World, out _)).ToArray();
                var mesh = joined;
                var m = map;
                // go at it again while it still helps; once a round stops helping, keep the
                // answer so far
                var best = AreaBelow (mesh, m.Triangle, job.ThickenToMm);
                for (var round = 0; round < 3 && best > 0; round++)
                {
                    var next = Thicken (mesh, m, job.ThickenToMm, out _, keep: frozen);
                    var nextMap = WallThickness.Measure (next, measure);
                    // moves that made a wall thinner are put back before the round is judged
                    for (var i = 0; i < 3; i++)
                        if (Revert (next, mesh, m, nextMap, job.ThickenToMm) == 0) break;
                        else nextMap = WallThickness.Measure (next, measure);
                    var was = best;
                    best = AreaBelow (next, nextMap.Triangle, job.ThickenToMm);
                    // A round that does not lower the weighted area is dropped, and mesh and m
                    // stay at the previous round.
                    if (best >= was) break;
                    // A gain under 5% is still kept but ends the loop. From 10, 9.6 stops and 9.4
                    // goes on.
                    var worthIt = best < 0.95 * was;
                    (mesh, m) = (next, nextMap);
                    if (!worthIt) break;
                }
                for (var i = 0; i < members.Count; i++)
                {
                    var part = members[i].Part;
                    // the part's triangles are unchanged, so its own vertices are taken back
                    // out of the joined mesh and nothing else
                    if (part.Context) continue;
                    var before = part.World;
                    var out3mf = new Mesh();
                    // V holds three coordinates per vertex, so the vertex offset is tripled.
                    out3mf.V.AddRange (mesh.V.Skip (3 * verticesAt[i]).Take (before.V.Count));
                    out3mf.T.AddRange (before.T);
                    if (before.P.Count == before.NT) out3mf.P.AddRange (before.P);
                    part.Moved = 0;
                    // Reverted vertices were copied back exactly, so the exact comparison counts
                    // only real moves.
                    for (var v = 0; v < before.NV; v++)
                        if (out3mf.V[3 * v] != before.V[3 * v] ||
                            out3mf.V[3 * v + 1] != before.V[3 * v + 1] ||
                            out3mf.V[3 * v + 2] != before.V[3 * v + 2])
                            part.Moved++;
                    // A part with no moved vertex keeps Thickened null and is never written.
                    if (part.Moved == 0) continue;
                    part.Thickened = out3mf;
                    // m is the map of the accepted mesh, so After matches out3mf.
                    part.After = Own (m.Triangle, i);
                    part.BandsAfter = Tally (out3mf, part.After, run.Nozzle, run.LineWidth);
                    // moving vertices can open a seam; a part that was not closed to begin
                    // with is not blamed for it
                    part.Solid = Cytaren.Core.Solid.IsSolid (out3mf, out var why) || !wasSolid[i];
                    log (string.Create (IC, $"  {part.Name} thickened: {part.Moved:N0} vertices moved, thinnest now ") +
                         $"{Mm (part.After.Min())}; {Describe (part.BandsAfter)}" +
                         (part.Solid ? (wasSolid[i] ? "" : " (the part was not a closed solid to begin with - cytaren repair closes it)")
                                     : " - NOT a closed solid any more: " + why));
                }
            }
        }

        if (thickening)
        {
            var changed = parts.Select (p => p.Part).Where (p => p.Thickened is not null && p.Moved > 0).ToList();
            if (changed.Count == 0)
            {
                log ("nothing thinner than " + job.ThickenToMm.ToString ("0.##", IC) + " mm - no file written");
                // A null output path tells the caller no file was written.
                run.OutputPath = null;
            }
            else if (proj is null)
            {
                // the thickened mesh is in the scene's frame; it is written in the part's own
                MeshFile.Write (run.OutputPath!, changed[0].Thickened!.Transformed (StringPipeline.Invert (changed[0].M)));
                log ("wrote " + run.OutputPath);
            }
            else
            {
                var edits = changed.Select (p => new MeshEdit
                {
                    ModelFile = p.ModelFile, MeshId = p.MeshId,
                    OldTriangles = parts.First (x => x.Part == p).Mesh.NT,
                    Mesh = p.Thickened!.Transformed (StringPipeline.Invert (p.M)),
                    // the triangle order did not change, so the object's own paint means the
                    // same faces it did before
                    Extras = (src, t) => t < src.Count ? src[t] : null,
                }).ToList();
                ProjectRewrite.Write (src, run.OutputPath!, edits);
                log ("wrote " + run.OutputPath);
            }
        }

        // Context parts stay out of the result and the map.
        foreach (var p in parts.Select (x => x.Part).Where (p => !p.Context)) run.Parts.Add (p);

        if (run.MapPath is not null)
            Draw (run, run.MapPath!, Path.GetFileName (src), log);
        return run;
        }
        finally { if (proj is not null) StringPipeline.Cleanup (proj); }
    }

    static string Mm (double v) => double.IsInfinity (v) ? "fine everywhere" : v.ToString ("0.00", IC) + " mm";

    /// <summary>Tallies a mesh's triangles into the three bands by their measured
    /// thickness.</summary>
    internal static List<ThinBand> Tally (Mesh m, double[] tri, double nozzle, double line)
    {
        var bands = Bands (nozzle, line);
        for (var t = 0; t < m.NT; t++)
        {
            var x = tri[t];
            // Bands run narrowest first, so a triangle lands in its tightest band. A triangle
            // thicker than all bands is not counted.
            var band = bands.FirstOrDefault (b => x < b.Below);
            if (band is null) continue;
            band.Triangles++;
            band.AreaMm2 += Area (m, t);
        }
        return bands;
    }

    internal static string Describe (List<ThinBand> bands)
    {
        var parts = bands.Where (b => b.Triangles > 0)
                         .Select (b => string.Create (IC, $"{b.AreaMm2:N0} mm2 {b.Name}")).ToList();
        return parts.Count == 0 ? "nothing too thin" : string.Join (", ", parts);
    }

    static double Area (Mesh m, int t)
    {
        var a = PaintRefs.Vtx (m, m.T[3 * t]);
        var n = G3.Cross (G3.Sub (PaintRefs.Vtx (m, m.T[3 * t + 1]), a), G3.Sub (PaintRefs.Vtx (m, m.T[3 * t + 2]), a));
        // The cross product's length is twice the area. Legs of 2 and 3 give 6, so the area is 3.
        return Math.Sqrt (G3.Dot (n, n)) / 2;
    }

    // Finds the vertices the last round left under the target and thinner than they were,
    // and puts every moved vertex of their triangles back where it was.  Returns the
    // vertices moved back
    static int Revert (Mesh next, Mesh prev, ThicknessMap before, ThicknessMap after, double target)
    {
        var seeds = new HashSet<int>();
        for (var v = 0; v < next.NV; v++)
            if (after.Vertex[v] < target && after.Vertex[v] < before.Vertex[v] - 0.01)
                seeds.Add (v);
        if (seeds.Count == 0) return 0;
        var keep = new HashSet<int> (seeds);
        // Seeds grow to whole triangles, so no moved triangle is left half reverted.
        for (var t = 0; t < next.NT; t++)
        {
            var a = next.T[3 * t]; var b = next.T[3 * t + 1]; var c = next.T[3 * t + 2];
            if (seeds.Contains (a) || seeds.Contains (b) || seeds.Contains (c)) { keep.Add (a); keep.Add (b); keep.Add (c); }
        }
        var back = 0;
        // Only vertices that actually moved are counted, so a zero return means the mesh was
        // unchanged.
        foreach (var v in keep)
            if (next.V[3 * v] != prev.V[3 * v] || next.V[3 * v + 1] != prev.V[3 * v + 1] ||
                next.V[3 * v + 2] != prev.V[3 * v + 2])
            {
                for (var k = 0; k < 3; k++) next.V[3 * v + k] = prev.V[3 * v + k];
                back++;
            }
        return back;
    }

    static double AreaBelow (Mesh m, double[] tri, double target)
    {
        double a = 0;
        for (var t = 0; t < m.NT; t++)
            if (tri[t] < target) a += Area (m, t) * (target - tri[t]);
        return a;
    }

    /// <summary>Pushes each vertex thinner than the target outwards along the sum of its
    /// triangles' normals, by half its shortfall, smoothed so that a vertex moves at least
    /// half as far as its neighbours do on average.  Vertices in keep stay where they
    /// are.</summary>
    public static Mesh Thicken (Mesh m, ThicknessMap map, double target, out int moved,
                                HashSet<int>? movedSet = null, HashSet<int>? keep = null)
    {
        var nv = m.NV;
        var push = new double[nv];
        for (var v = 0; v < nv; v++)
        {
            // Infinity means no opposite wall was found within reach.
            var t = map.Vertex[v]; if (double.IsInfinity (t) || t >= target) continue;
            // half the shortfall, never more than the target itself
            push[v] = Math.Min (target, (target - t) / 2);
        }

        // neighbours, and the triangle normal summed once per incident corner
        var inc = new List<int>?[nv];
        var sum = new double[3 * nv];
        for (var t = 0; t < m.NT; t++)
        {
            var (a, b, c) = (m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2]);
            var na = PaintRefs.Vtx (m, a);
            var n = G3.Cross (G3.Sub (PaintRefs.Vtx (m, b), na), G3.Sub (PaintRefs.Vtx (m, c), na));
            // Each corner records the next corner as a neighbour. The unnormalised cross product
            // weights each normal by its triangle's area.
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                (inc[p] ??= new List<int> (6)).Add (q);
                sum[3 * p] += n[0]; sum[3 * p + 1] += n[1]; sum[3 * p + 2] += n[2];
            }
        }
        for (var pass = 0; pass < 3; pass++)
        {
            var next = (double[])push.Clone();
            for (var v = 0; v < nv; v++)
                if (inc[v] is { Count: > 0 } nb)
                    next[v] = Math.Max (push[v], .5 * nb.Average (u => push[u]));
            push = next;
        }

        var o = new Mesh();
        // A copy, so the input mesh is left as it was.
        o.V.AddRange (m.V); o.T.AddRange (m.T);
        // Paint is carried only when there is one entry per triangle.
        if (m.P.Count == m.NT) o.P.AddRange (m.P);
        moved = 0;
        for (var v = 0; v < nv; v++)
        {
            var d = push[v]; if (d <= 0) continue;
            // Kept vertices are skipped only after smoothing, so their push still spreads to the
            // neighbours that may move.
            if (keep is not null && keep.Contains (v)) continue;
            var len = Math.Sqrt (sum[3 * v] * sum[3 * v] + sum[3 * v + 1] * sum[3 * v + 1] + sum[3 * v + 2] * sum[3 * v + 2]);
            if (len < 1e-300) continue;   // a vertex whose triangles cancel has no normal to push along
            for (var k = 0; k < 3; k++) o.V[3 * v + k] += d * sum[3 * v + k] / len;
            moved++;
            movedSet?.Add (v);
        }
        return o;
    }

    static void Draw (ThinWallRun run, string file, string caption, Action<string> log)
    {
        Func<double[], Mesh, Color[]> tint = (tri, m) =>
        {
            var bands = Bands (run.Nozzle, run.LineWidth);
            var colors = new Color[m.NT];
            for (var t = 0; t < m.NT; t++)
            {
                var band = bands.FirstOrDefault (b => tri[t] < b.Below);
                // Triangles thicker than every band get no band colour.
                colors[t] = band is null ? Color.Empty : band.Color;
            }
            return colors;
        };
        var rows = new List<ErrorMap.Row>();
        var before = new ErrorMap.Row { Title = string.Create (IC, $"wall thickness for a {run.Nozzle:0.##} mm nozzle: ") +
            Describe (Merge (run.Parts.Select (p => p.Bands))) };
        foreach (var p in run.Parts) before.Layers.Add (new () { M = p.World, Tri = tint (p.Before, p.World) });
        rows.Add (before);
        if (run.Parts.Any (p => p.Thickened is not null))
        {
            var after = new ErrorMap.Row { Title = "after thickening: " +
                Describe (Merge (run.Parts.Select (p => p.BandsAfter ?? p.Bands))) };
            foreach (var p in run.Parts)
                after.Layers.Add (p.Thickened is null
                    ? new () { M = p.World, Tri = tint (p.Before, p.World) }
                    : new () { M = p.Thickened, Tri = tint (p.After, p.Thickened) });
            rows.Add (after);
        }
        var keys = Bands (run.Nozzle, run.LineWidth)
            .Select (b => (b.Color, string.Create (IC, $"< {b.Below:0.##} mm: {b.Name}"))).ToList();
        ErrorMap.Render (file, rows, keys, caption);
        log ("map: " + file);
    }

    static List<ThinBand> Merge (IEnumerable<List<ThinBand>> all)
    {
        List<ThinBand>? sum = null;
        foreach (var list in all)
        {
            // This assumes every list has the same bands in the same order, as Bands gives. The
            // first list is copied with zero counts, then added like the rest.
            sum ??= list.Select (b => new ThinBand { Name = b.Name, Below = b.Below, Color = b.Color }).ToList();
            for (var i = 0; i < list.Count; i++)
            {
                sum[i].AreaMm2 += list[i].AreaMm2;
                sum[i].Triangles += list[i].Triangles;
            }
        }
        // No parts gives an empty list, which Describe reports as nothing too thin.
        return sum ?? [];
    }
}
