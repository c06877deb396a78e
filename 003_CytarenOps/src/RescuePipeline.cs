/*
 * Repairs, optionally merges, cleans up, rescales and writes one mesh file, recording each stage
 * in a RescueRun. Run is a single linear pipeline: read, diagnose, repair if needed, union closed
 * bodies, drop tiny scraps, scale and seat on the plate, check solidity and wall thickness, then
 * write. The mesh variable is replaced by a new mesh at the repair, merge and scrap steps, so
 * later steps always work on the latest result. Cancellation is checked between stages, so a
 * cancelled run stops before writing anything.
 */
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>Repair, merge, scale and report a whole mesh file.</summary>
public static class RescuePipeline
{
    static readonly System.Globalization.CultureInfo IC
        = System.Globalization.CultureInfo.InvariantCulture;

    public static RescueRun Run(RescueJob job, Action<string>? log = null,
                                CancellationToken ct = default)
    {
        // A null log becomes a no-op, so Say can call it unconditionally.
        log ??= _ => {};

        // Static state in PaintRefs and Solid is reset first, so it does not carry over from a
        // previous run.
        PaintRefs.Reset();
        Solid.ResetSources();

        string src = Path.GetFullPath(job.InputPath);
        if (!File.Exists(src)) throw new FileNotFoundException("not found: " + src);
        // Zero is allowed and means "not set"; the scale step then falls through to the next
        // option.
        if (job.HeightMm < 0 || job.LongestMm < 0) throw new ArgumentException("sizes must be positive");

        // With no output path given, the result goes beside the input as "<name> (rescued).stl".
        var run = new RescueRun
        {
            OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
                ? Path.Combine(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src) + " (rescued).stl")
                : Path.GetFullPath(job.OutputPath)
        };
        string ext = Path.GetExtension(run.OutputPath).ToLowerInvariant();
        if (ext != ".stl" && ext != ".obj")
            throw new ArgumentException("write .stl or .obj - a slicer opens it with your printer's settings");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each message is both kept in run.Steps and passed to the caller's log.
        void Say(string s) { run.Steps.Add(s); log(s); }

        var mesh = MeshFile.Read(src);
        mesh.P.Clear();
        run.TrianglesBefore = mesh.NT;
        mesh.BBox(out var lo0, out var hi0);
        run.SizeBefore = new[] { hi0[0]-lo0[0], hi0[1]-lo0[1], hi0[2]-lo0[2] };

        var before = MeshDoctor.Diagnose(mesh);
        run.BodiesBefore = MeshDoctor.ShellsOf(mesh).Count;
        run.OpenEdgesBefore = mesh.OpenEdges();
        // Index 5 completes "bod" as "body" or "bodies" depending on the count.
        Say(string.Format(IC, "read {0:N0} triangles, {1:F1} x {2:F1} x {3:F1}, {4} bod{5}; {6}",
            mesh.NT, run.SizeBefore[0], run.SizeBefore[1], run.SizeBefore[2],
            run.BodiesBefore, run.BodiesBefore == 1 ? "y" : "ies", before.Text));
        ct.ThrowIfCancellationRequested();

        if (!before.Clean)
        {
            var rr = MeshDoctor.Repair(mesh, null);
            mesh = rr.Mesh;
            mesh.P.Clear();
            run.Repair = rr.Text;
            Say("repaired: " + rr.Text);
        }
        ct.ThrowIfCancellationRequested();

        if (job.MergeBodies)
        {
            var shells = mesh.Shells();
            if (shells.Count > 1)
            {
                var solids = new List<Solid>();
                var loose  = new List<Solid>();
                var open   = new List<Mesh>();

                foreach (var p in shells)
                {
                    double vol = p.Volume();
                    // A shell with negative volume is inside out; its flipped copy is tested for
                    // solidity, but the sign of the original volume decides which list it joins.
                    var oriented = vol < 0 ? Flip(p) : p;
                    if (Math.Abs(vol) < 1e-9 || !Solid.IsSolid(oriented, out _)) { open.Add(p); continue; }

                    // Outward-facing solids are unioned; inside-out ones are taken away from them.
                    (vol > 0 ? solids : loose).Add(Solid.FromMesh(oriented));
                }

                // Unioning only happens with two or more outward solids or at least one inside-out
                // one; otherwise the mesh is left as is, open sheets included.
                if (solids.Count > 1 || loose.Count > 0)
                {
                    var joined = Solid.Batch(solids, Solid.Op.Union);
                    if (loose.Count > 0) joined = joined.Minus(Solid.Batch(loose, Solid.Op.Union));
                    mesh = joined.ToMesh();
                    mesh.P.Clear();
                    int kept = mesh.Shells().Count;

                    // Open or flat sheets cannot be unioned, so they are appended unchanged.
                    foreach (var p in open)
                    {
                        // b is the vertex count before appending; adding it to each index makes
                        // the copied triangles point at the copied vertices.
                        int b = mesh.NV;
                        mesh.V.AddRange(p.V);
                        foreach (int t in p.T) mesh.T.Add(t + b);
                    }

                    Say($"merged {solids.Count + loose.Count} bodies into {kept}"
                        + (open.Count > 0 ? $"; {open.Count} open or flat sheet(s) kept as they are" : ""));
                }
            }
        }

        if (!job.KeepScraps)
        {
            // A model with a few disconnected flakes would otherwise print as several pieces.
            var parts = mesh.Shells();
            if (parts.Count > 1)
            {
                var vols = parts.Select(p => Math.Abs(p.Volume())).ToList();
                double big = vols.Max();
                int biggestAt = vols.IndexOf(big);

                // A piece is dropped only when it is tiny AND lies within the main body's box.
                double[] plateLo, plateHi; parts[biggestAt].BBox(out plateLo, out plateHi);
                bool WithinPlate(Mesh p) { p.BBox(out var plo, out var phi);
                    // The margin is 2 % of the main body's extent on each axis; for a body 100 mm
                    // wide, a piece may reach 2 mm past either side in x.
                    for (int k = 0; k < 3; k++) { double m = 0.02 * (plateHi[k] - plateLo[k]);
                        if (plo[k] < plateLo[k] - m || phi[k] > plateHi[k] + m) return false; }
                    return true; }
                // A piece survives if its volume is at least 0.5 % of the largest or it sticks out
                // of the main body's box; with big = 1000, a piece of volume 4 inside the box is
                // dropped.
                var keep = parts.Where((p, i) => vols[i] >= 0.005 * big || !WithinPlate(p)).ToList();
                if (keep.Count < parts.Count)
                {
                    Say($"dropped {parts.Count - keep.Count} scrap(s) under 0.5 % of the main body");
                    // The mesh is rebuilt from the surviving pieces only, using the same index
                    // offset as the merge step.
                    mesh = new Mesh();
                    foreach (var p in keep)
                    {
                        int b = mesh.NV;
                        mesh.V.AddRange(p.V);
                        foreach (int t in p.T) mesh.T.Add(t + b);
                    }
                }
            }
        }
        ct.ThrowIfCancellationRequested();

        // scale: the height wins over the longest side
        mesh.BBox(out var lo, out var hi);
        // Example: HeightMm 50 on a 25 mm tall model gives s = 2. With HeightMm 0 and LongestMm
        // 100 on a 40 x 80 x 20 box, s = 100 / 80 = 1.25. With both 0, s = 1. A flat model with
        // zero height also falls through to LongestMm.
        double s =
            job.HeightMm  > 0 && hi[2] > lo[2] ? job.HeightMm  / (hi[2] - lo[2]) :
            job.LongestMm > 0 ? job.LongestMm / Math.Max(hi[0]-lo[0], Math.Max(hi[1]-lo[1], hi[2]-lo[2])) : 1;

        // x and y are centred on the origin using the box centre measured before scaling, so the
        // model is centred as well as resized.
        double cx = (lo[0]+hi[0]) / 2, cy = (lo[1]+hi[1]) / 2;
        for (int i = 0; i < mesh.NV; i++)
        {
            mesh.V[3*i]   = (mesh.V[3*i]   - cx) * s;
            mesh.V[3*i+1] = (mesh.V[3*i+1] - cy) * s;
            mesh.V[3*i+2] = (mesh.V[3*i+2] - lo[2]) * s;          // stand on the plate
        }

        mesh.BBox(out var lo2, out var hi2);
        run.SizeAfter = new[] { hi2[0]-lo2[0], hi2[1]-lo2[1], hi2[2]-lo2[2] };
        // The scale message is skipped when nothing was resized, though the model is still moved.
        if (Math.Abs(s - 1) > 1e-12)
            Say(string.Format(IC, "scaled {0:0.###} x to {1:F1} x {2:F1} x {3:F1} mm, standing on the plate",
                s, run.SizeAfter[0], run.SizeAfter[1], run.SizeAfter[2]));

        run.TrianglesAfter = mesh.NT;
        run.BodiesAfter    = mesh.Shells().Count;
        run.Solid = Solid.IsSolid(mesh, out var why);
        if (!run.Solid) run.Warnings.Add("still not a closed solid: " + why);
        if (run.BodiesAfter > 1)
            run.Warnings.Add(run.BodiesAfter + " separate pieces: they print apart (or one floats) - join or glue them");

        ct.ThrowIfCancellationRequested();

        // A 0.4 mm nozzle gives res = 0.42, and the measuring distance becomes max(1.68, 2) = 2.
        double res = Math.Round(1.05 * job.NozzleMm, 2);
        var dims = WallThickness.Measure(mesh, Math.Max(4 * res, 2), 15);
        run.Thin = ThinWallPipeline.Tally(mesh, dims.Triangle, job.NozzleMm, res);
        Say("walls: " + ThinWallPipeline.Describe(run.Thin) + (run.Thin.Any(b => b.Triangles > 0) ? " (cytaren thin --thicken can push them out)" : ""));

        ct.ThrowIfCancellationRequested();

        MeshFile.Write(run.OutputPath, mesh, Path.GetFileNameWithoutExtension(src));
        Say(string.Format(IC, "wrote {0} ({1:F1} s)", run.OutputPath, sw.Elapsed.TotalSeconds));
        return run;
    }

    /// <summary>The same mesh with the winding of every triangle reversed.</summary>
    static Mesh Flip(Mesh m)
    {
        var o = new Mesh(); o.V.AddRange(m.V);
        // Swapping the second and third index of each triangle reverses its winding while keeping
        // the same vertices.
        for (int t = 0; t < m.NT; t++) { o.T.Add(m.T[3*t]); o.T.Add(m.T[3*t+2]); o.T.Add(m.T[3*t+1]); }
        return o;
    }
}
