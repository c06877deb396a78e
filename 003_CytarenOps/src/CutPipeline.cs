/*
 * Turns each included object of a job into printable pieces. It scales the object and cuts its
 * parts along the plan's planes, then puts pins, plugs, keys, inserts or labels across the faces
 * that two pieces share. It restores paint, sets each piece's support and print settings, and
 * packs everything onto plates. Run drives the pass: it calls CutObject for each object and takes
 * per-object or whole-job results from a CutCache when their hash keys match. SetFeatures writes
 * Features' static connector settings before each object is cut, so those settings always belong
 * to the object cut last. Plate pictures, project files and the thin-wall check come after
 * packing.
 */
using System.Drawing;
using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>How one run goes: what it may take from the last one, which object alone it cuts, and whether the
/// plate pictures and the thin-wall check wait for the caller.</summary>
public class RunOptions
{
    /// <summary>
    /// Null means nothing is reused or stored. Otherwise results are looked up by key, and what
    /// this run cuts replaces them.
    /// </summary>
    public CutCache Cache;
    /// <summary>
    /// When set, only this object is cut and the result is marked Partial; the whole-job entry of
    /// the cache is neither read nor written.
    /// </summary>
    public string OnlyObject;
    /// <summary>
    /// With this set, plate pictures are still drawn when the run writes files, but the thin-wall
    /// check is left to the caller either way.
    /// </summary>
    public bool DeferExtras;
}

/// <summary>
/// Scales, cuts, joins and packs the job's objects into printable pieces: the engine behind ScaleCut's
/// Preview and Build, and `cytaren cut`.
/// </summary>
public static class CutPipeline
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>The scale from the object's own coordinates to millimetres on the plate.</summary>
    public static double ScaleFor(Workspace ws, JobSettings js, ObjectPlan plan)
    {
        // LongestSideMm makes the longest side v mm: 200 over a 50-unit side gives 4.
        // PercentOfOriginal divides by 100, and any other mode also multiplies by the item's own
        // scale. A plan's override replaces the job value.
        var info = ws.Info(plan.ObjectId);
        double v = plan.ScaleOverride ?? js.ScaleValue;
        return js.ScaleMode switch
        {
            ScaleMode.LongestSideMm => v / info.Longest,
            ScaleMode.PercentOfOriginal => v / 100,
            _ => v / 100 * info.ItemScale,
        };
    }

    /// <summary>Throws when the job can't be cut as it stands, with what to change.</summary>
    public static void CheckJob(Workspace ws, JobSettings js)
    {
        var list = js.Problems();
        // A scale of 0 over 0 is NaN; !(s > 0) rejects it along with zero and negative scales, and
        // infinity from dividing by a zero side is caught separately.
        foreach (var plan in js.Objects.Where(p => p.Include && ws.Objects.Any(o => o.Id == p.ObjectId)))
            if (!(ScaleFor(ws, js, plan) > 0) || double.IsInfinity(ScaleFor(ws, js, plan)))
                list.Add((plan.Name ?? plan.ObjectId) + ": its size is not a size: type a scale above 0.");
        // The problems from the settings and from every object go into one message.
        if (list.Count > 0) throw new InvalidOperationException(string.Join(" ", list));
    }

    /// <summary>Each cut's frame, about the middle of the object.</summary>
    public static List<PlaneFrame> Frames(Workspace ws, SrcObject so, List<PlaneSpec> planes)
    {
        // Frames come back in the order of the planes, so cut k always uses frames[k].
        var info = ws.Info(so.Id);
        return planes.Select(p => p.Frame(info)).ToList();
    }

    /// <summary>The filaments an object prints with: its own, its parts', and every painted state.</summary>
    public static HashSet<int> FilamentsOf(SrcObject so, Func<Component, Mesh> partMesh)
    {
        var set = new HashSet<int>();
        // A missing, unparsable or non-positive extruder falls back: the object's to 1, and a
        // part's to the object's.
        int Fil(string s, int or) => int.TryParse(s, NumberStyles.Integer, IC, out int n) && n > 0 ? n : or;
        int own = Fil(so.Extruder, 1);
        foreach (var c in so.Comps)
        {
            if (!so.IsPrinted(c)) continue;
            int fil = so.Parts.TryGetValue(c.ObjectId ?? "", out var sp) ? Fil(sp.Get("extruder"), own) : own;
            set.Add(fil);
            var m = partMesh(c);
            var seen = new HashSet<string>();
            foreach (string p in m.P)
            {
                // Tags starting with CAP and the HOLE tag are skipped, and each distinct tag is
                // parsed only once per part.
                if (string.IsNullOrEmpty(p) || p.StartsWith("CAP") || p == "HOLE" || !seen.Add(p)) continue;
                PaintNode n;
                // A tag that fails to resolve or parse is passed over, so it does not stop the
                // run.
                try { n = PaintGeo.Parse(PaintRefs.Resolve(p)); } catch { continue; }
                // A leaf in state 0 prints with the part's own filament.
                foreach (var l in PaintGeo.Leaves(n)) set.Add(l.State == 0 ? fil : l.State);
            }
        }
        return set;
    }

    /// <summary>Leaves room for the prime tower the printer builds for this height and number of filaments.</summary>
    public static void SizeTower(PrinterInfo printer, JobSettings js, double mm, int n)
    {
        // The tower's width and depth go into the job, where the packing reads them later.
        var size = Arrange.TowerEstimate.Size(printer.Tower, printer.TowerFilaments, printer.Nozzles, n, mm);
        js.TowerRoomMm = size[0];
        js.TowerRoomDepthMm = size[1];
    }

    /// <summary>A name that can stand in a file name.</summary>
    public static string Safe(string s) => ColorPartsPipeline.Safe(s);

    /// <summary>
    /// A null RunOptions means no cache, every object cut, and extras not deferred.
    /// </summary>
    public static BuildResult Run(Workspace ws, JobSettings js, string dir, bool write, Action<string> log,
        Action<double, string> progress, CancellationToken ct, RunOptions how = null)
        => Run(ws, js, dir, write, log, progress, ct, how ?? new RunOptions(), null);

    /// <summary>The cutting pass alone, handing every connector face it finds to the sink and stopping there.</summary>
    internal static BuildResult Run(Workspace ws, JobSettings js, string dir, bool write, Action<string> log,
        Action<double, string> progress, CancellationToken ct, MateFaces.Sink faces)
        => Run(ws, js, dir, write, log, progress, ct, new RunOptions(), faces);

    /// <summary>
    /// The full pass: reuse or cut each object, gather its pieces and joints, pack the plates, then
    /// draw, write and check as the options ask. A face sink ends the pass early by throwing
    /// MateFaces.Done after the cutting.
    /// </summary>
    static BuildResult Run(Workspace ws, JobSettings js, string dir, bool write, Action<string> log,
        Action<double, string> progress, CancellationToken ct, RunOptions how, MateFaces.Sink faces)
    {
        CheckJob(ws, js);
        // the warnings the cutting and the connectors write go to this run's log
        using var lines = log != null ? Log.To(log) : null;
        if (write) Writer.CheckSettingsSource(ws, js, log);
        Directory.CreateDirectory(dir);
        var cache = how.Cache;
        // Keeps included plans whose object exists, narrowed to OnlyObject. A second plan for the
        // same object is dropped in favour of the first. Group numbers follow this order.
        var plans = js.Objects.Where(p => p.Include && ws.Objects.Any(o => o.Id == p.ObjectId)
            && (how.OnlyObject == null || p.ObjectId == how.OnlyObject)).GroupBy(p => p.ObjectId).Select(g => g.First()).ToList();

        // The whole-job key is made only for a full run with a cache and no sink, so partial runs
        // and face passes neither reuse nor replace the stored full result.
        string whole = cache != null && how.OnlyObject == null && faces == null ? CutCache.KeyOf(ws, js) : null;
        BuildResult res;
        if (whole != null && cache.Whole == whole && cache.Last != null)
        {
            // A hit hands back the very same BuildResult object, so what follows (preview folder,
            // pictures, writes) changes the cached one too.
            res = cache.Last;
            // Begin clears the counters before the reuse is marked; every plan counts as reused.
            cache.Begin(); cache.ReusedWhole = true; cache.Reused = plans.Count;
            log?.Invoke("nothing changed since the last run: its pieces are used as they are");
        }
        else
        {
            cache?.Begin();
            res = new BuildResult { PreviewDir = dir, Partial = how.OnlyObject != null };
            var filaments = new HashSet<int>();
            double tallest = 0;
            int group = 0;
            foreach (var plan in plans)
            {
                ct.ThrowIfCancellationRequested();
                var so = ws.Object(plan.ObjectId);
                // Cutting moves progress from 0 toward 0.9 one object at a time: with 3 plans it
                // reports 0, 1/3 and 2/3, then packing reports 0.9.
                progress?.Invoke((double)group / Math.Max(1, plans.Count), "Cutting " + so.Name);
                // A face sink turns off per-object reuse, because a cached cut would skip the
                // connector search that feeds the sink.
                string key = cache != null && faces == null ? CutCache.KeyOf(ws, js, plan) : null;
                ObjectCut one;
                // An object is reused only when its stored key equals the key of the plan as it
                // now stands, which covers the source, the settings, the scale and the plan.
                if (key != null && cache.Objects.TryGetValue(plan.ObjectId, out one) && one.Key == key)
                    cache.Reused++;
                else
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    one = CutObject(ws, js, so, plan, log, ct, faces);
                    // The key is stored even when it is null. The result and its time are kept
                    // only when there is both a cache and a key.
                    one.Key = key;
                    if (cache != null && key != null)
                    {
                        one.Seconds = clock.Elapsed.TotalSeconds;
                        cache.Objects[plan.ObjectId] = one;
                        cache.Cut++; cache.CutObjects.Add(plan.ObjectId);
                    }
                }
                // Reused pieces are the cached objects themselves, so their group is overwritten
                // with this run's position.
                foreach (var pc in one.Pieces) pc.Group = group;
                res.Pieces.AddRange(one.Pieces);
                res.Pairs.AddRange(one.Pairs);
                res.Warnings.AddRange(one.Warnings);
                // Counts of the same pin spec or hardware name from different objects add up.
                foreach (var kv in one.PinCounts) res.PinCounts[kv.Key] = res.PinCounts.GetValueOrDefault(kv.Key) + kv.Value;
                foreach (var kv in one.Hardware) res.Hardware[kv.Key] = res.Hardware.GetValueOrDefault(kv.Key) + kv.Value;
                res.ExpectedVolumeCm3 += one.VolumeCm3;
                res.PaintCheck.Add(one.PaintCheck);
                res.OtherPaintCheck.Add(one.OtherPaintCheck);
                // Distinct filaments across all objects set the tower's size, read through the
                // workspace's Derived lookup under a key per object.
                filaments.UnionWith(ws.Derived("filaments:" + so.Id, () => FilamentsOf(so, ws.PartMesh)));
                // Pin pieces are left out of the tallest height; an object with no other pieces
                // counts as 0.
                tallest = Math.Max(tallest, one.Pieces.Where(p => !p.IsPins).Select(p => p.SizeZ).DefaultIfEmpty(0).Max());
                group++;
            }
            // A face pass stops here, before packing, writing or caching.
            if (faces != null) throw new MateFaces.Done();
            // Joint ids run from 1 across all objects in the order the pairs were gathered, while
            // face labels count within their own object, so a label and an id can differ.
            for (int i = 0; i < res.Pairs.Count; i++) res.Pairs[i].Id = i + 1;

            // the pieces packed onto plates, around the prime tower
            progress?.Invoke(0.9, "Packing the plates");
            // The tower is sized for the tallest piece, capped at the job's maximum height.
            if (js.PrimeTower) SizeTower(ws.Printer, js, Math.Min(js.MaxHeight, tallest), filaments.Count);
            res.Towers = new Packer(js).Pack(res.Pieces, res.Unplaced);
            // The count is the highest plate index plus one, so pieces on plates 0 and 2 give 3.
            // No pieces gives 0.
            res.Plates = res.Pieces.Count == 0 ? 0 : res.Pieces.Max(p => p.Plate) + 1;
            foreach (var u in res.Unplaced) res.Warnings.Add(u + " does not fit on a plate");
            log?.Invoke(string.Format(IC, "{0} pieces on {1} plates, {2} joints", res.Pieces.Count, res.Plates, res.Pairs.Count));
            // Only a fresh full result is stored, under the key worked out above.
            if (whole != null) { cache.Whole = whole; cache.Last = res; }
        }

        // Set again because a reused result keeps the folder of the run that made it.
        res.PreviewDir = dir;
        if (write || !how.DeferExtras) DrawPlates(res, js, log, ct);
        if (write)
        {
            progress?.Invoke(0.95, "Writing " + Path.GetFileName(js.OutputPath));
            res.OutputPath = Path.GetFullPath(js.OutputPath);
            res.OutputPaths = [];
            // Bambu Studio opens no more than MaxPlates plates, so a longer build goes into one project per that many
            int files = Math.Max(1, (res.Plates + ProjectFile.MaxPlates - 1) / ProjectFile.MaxPlates);
            for (int f = 0; f < files; f++)
            {
                // The first file keeps the output path, and later ones add _2, _3 before the
                // extension: out.3mf, then out_2.3mf.
                string path = f == 0 ? res.OutputPath
                    : Path.Combine(Path.GetDirectoryName(res.OutputPath)!, Path.GetFileNameWithoutExtension(res.OutputPath) + "_" + (f + 1).ToString(IC) + Path.GetExtension(res.OutputPath));
                // One file is written straight from the whole result. Several files go through
                // WritePart, which shifts each share's plates to begin at 0.
                if (files == 1) Writer.Write(ws, js, res);
                else WritePart(ws, js, res, f * ProjectFile.MaxPlates, path);
                res.OutputPaths.Add(path);
                log?.Invoke("wrote " + path);
            }
            if (js.WriteAssembledView) WriteAssembled(ws, js, res, log);
        }
        // Thin walls are checked after writing, on the pieces as turned for printing.
        if (!how.DeferExtras) CheckThinWalls(res, js, log, ct);
        progress?.Invoke(1, "Done");
        return res;
    }

    /// <summary>Sets the connector settings Features works with from the job.</summary>
    static void SetFeatures(JobSettings js, double S)
    {
        // These are static on Features, so every object's cut overwrites the previous object's
        // settings, scale included.
        Features.S = S;
        Features.ClearV = js.ClearanceVerticalMm;
        Features.ClearH = js.ClearanceHorizontalMm;
        Features.HoleExtra = js.HoleExtraDepthMm;
        Features.MouthCh = js.MouthChamferMm;
        Features.WallMin = js.MinWallMm;
        // A band of 0 is used when cut faces are not painted.
        Features.PaintBand = js.PaintCutFaces ? js.PaintBandMm : 0;
        Features.UseTeardrop = js.TeardropHoles;
        Features.TargetPins = js.PinsPerIsland;
        Features.MaxPins = js.MaxPinsPerIsland;
        var ins = Inserts.Find(js.InsertSize);
        // Auto builds the same printed pins as PrintedPins. Each hardware kind gives one spec that
        // is not printed, whose length spans both pieces: two magnet thicknesses, or two insert
        // pockets. The insert hole is narrowed by twice the vertical clearance. Any other type
        // gives no specs, so faces are glued.
        Features.Specs = js.Connector switch
        {
            ConnectorType.PrintedPins or ConnectorType.Auto => js.PinSizes.Select(p => new Features.PinSpec { D = p.D, L = p.L }).ToArray(),
            ConnectorType.Plugs => js.PinSizes.Select(p => new Features.PinSpec { D = p.D, L = p.L, Kind = "Plug" }).ToArray(),
            ConnectorType.SnapFit => js.PinSizes.Select(p => new Features.PinSpec { D = p.D, L = p.L, Kind = "Snap", BarbMm = js.SnapBarbMm }).ToArray(),
            ConnectorType.SteelDowels => [new() { D = js.DowelDiameterMm, L = js.DowelLengthMm, Kind = "Dowel", Printed = false }],
            ConnectorType.Magnets => [new() { D = js.MagnetDiameterMm, L = 2 * js.MagnetThicknessMm, Extra = js.MagnetExtraDepthMm, Kind = "Magnet", Printed = false }],
            ConnectorType.ScrewInserts => [new() { D = ins.InsertHoleMm - 2 * js.ClearanceVerticalMm, L = 2 * ins.PocketDepthMm, Extra = 0,
                Kind = "Insert", Label = "Insert_" + ins.Name, Printed = false }],
            _ => [],
        };
    }

    /// <summary>One object cut into its pieces, with the connectors across every cut face.</summary>
    static ObjectCut CutObject(Workspace ws, JobSettings js, SrcObject so, ObjectPlan plan, Action<string> log,
        CancellationToken ct, MateFaces.Sink faces)
    {
        var one = new ObjectCut();
        double S = ScaleFor(ws, js, plan);
        SetFeatures(js, S);
        // Planes are converted to their cutting form once, and the frames are built from them in
        // the same order.
        var planes = plan.Planes.Select(p => p.ForCutting()).ToList();
        var frames = Frames(ws, so, planes);
        log?.Invoke(string.Format(IC, "{0}: scale {1:0.###}, {2} cut(s)", so.Name, S, planes.Count));

        // every part cut along the planes; the bits of a cell say which side of each plane it lies on
        var cells = new SortedDictionary<int, Piece>();
        var byPart = new List<(Component C, List<KeyValuePair<Mesh, int>> Work)>();
        foreach (var c in so.Comps)
        {
            ct.ThrowIfCancellationRequested();
            // The expected volume is the printed source parts at scale in cm³, mm³ times S³ over
            // 1000, so S = 2 makes 1000 units³ into 8 cm³.
            if (so.IsPrinted(c)) one.VolumeCm3 += Math.Abs(ws.PartMesh(c).Volume()) * S * S * S / 1000;
            // Every shell starts in cell 0, with no plane bit set yet.
            var work = ws.PartShells(c).Select(sh => new KeyValuePair<Mesh, int>(sh, 0)).ToList();
            byPart.Add((c, CutWork(work, planes, frames, S, ct)));
        }
        // Cells are numbered by bits, with bit k set on the positive side of plane k: cell 5 lies
        // on the positive side of planes 0 and 2. A cell's piece is made on first use.
        Piece CellPiece(int cell)
        {
            if (!cells.TryGetValue(cell, out var pc))
                cells[cell] = pc = new Piece { Src = so, Plan = plan, Cell = cell, S = S, Name = so.Name };
            return pc;
        }
        // Clears and rebuilds the cells, so a second call replaces the pieces of the first. In a
        // cell, each part's non-empty shells merge into one OutPart.
        void Fill(IEnumerable<(Component C, List<KeyValuePair<Mesh, int>> Work)> parts)
        {
            cells.Clear();
            foreach (var (c, work) in parts)
            {
                so.Parts.TryGetValue(c.ObjectId ?? "", out var sp);
                foreach (var g in work.Where(w => w.Key.NT > 0).GroupBy(w => w.Value))
                    CellPiece(g.Key).Parts.Add(new OutPart { Src = sp, M = Mesh.Merge(g.Select(w => w.Key)) });
            }
        }
        Fill(byPart);

        // keys are moulded into the halves: plan them on the plain cut, then cut the printed parts again with them
        if (js.KeyConnector && planes.Count > 0)
        {
            // Key faces are planned on the plain cut, so the key positions come from the faces as
            // they are without keys.
            var keyFaces = Keys.PlanFaces(cells, planes, frames, js, S);
            // keys locked in the plan stay where they were
            foreach (var f in keyFaces)
                if (plan.Mates?.FirstOrDefault(m => m.Plane == f.Plane && m.CellNeg == f.CellNeg && m.CellPos == f.CellPos && m.Keys.Count > 0) is { } locked)
                {
                    // Locked keys are copied into new KeyPos objects, so later steps leave the
                    // plan's locks as they were.
                    f.Keys = locked.Keys.Select(k => new KeyPos { A = k.A, S0 = k.S0, S1 = k.S1, TabOnNeg = k.TabOnNeg }).ToList();
                    f.SlideAlongU = locked.KeysSlideAlongU;
                }
            if (keyFaces.Any(f => f.Keys.Count > 0))
            {
                var again = new List<(Component, List<KeyValuePair<Mesh, int>>)>();
                foreach (var c in so.Comps)
                {
                    var work = ws.PartShells(c).Select(sh => new KeyValuePair<Mesh, int>(sh, 0)).ToList();
                    // Printed parts are cut again with tabs and recesses. Parts that are not
                    // printed keep the plain cut.
                    again.Add((c, so.IsPrinted(c) ? KeyWork(work, planes, frames, keyFaces, js, S, ct) : CutWork(work, planes, frames, S, ct)));
                }
                Fill(again);
            }
            // A pair is made for each planned face whose two cells both hold pieces, whether or
            // not it got keys.
            foreach (var f in keyFaces)
                if (cells.TryGetValue(f.CellNeg, out var a) && cells.TryGetValue(f.CellPos, out var b))
                    one.Pairs.Add(new MatePair { Plane = f.Plane, A = a, B = b, Keys = f.Keys, KeyShape = js.KeyShape, KeysSlideAlongU = f.SlideAlongU });
        }

        // Cells holding only modifiers or negative parts make no piece.
        var pieces = cells.Values.Where(p => p.Parts.Any(q => q.Printed)).ToList();
        for (int i = 0; i < pieces.Count; i++)
        {
            // A lone piece keeps the object's name; otherwise pieces become Name_cut_1, Name_cut_2
            // and so on in cell order.
            pieces[i].Name = pieces.Count == 1 ? so.Name : so.Name + "_cut_" + (i + 1).ToString(IC);
            // Orient only picks Rot and a note. The meshes are turned later, once holes and paint
            // are done.
            Orient(js, pieces[i], frames);
        }
        pieces = PieceBodies.Separate(pieces, log);
        foreach (var pc in pieces) pc.UpdateBox();

        // connectors on every face two pieces share
        var reqs = pieces.ToDictionary(p => p, p => new List<Features.HoleReq>());
        // Drilled screw paths planned for insert faces, applied to each piece after its holes.
        var drills = pieces.ToDictionary(p => p, p => new List<Inserts.Drill>());
        var labels = new List<Features.LabelSpec>();
        // Pins, plugs, dowels, magnets, inserts and face labels are placed only when the job does
        // not use keys.
        if (!js.KeyConnector)
        {
            var grids = new Dictionary<Piece, Features.VoxGrid>();
            Features.VoxGrid Grid(Piece p)
            {
                // Each piece's voxel grid is built when first needed and shared by every face the
                // piece meets.
                if (!grids.TryGetValue(p, out var g)) { Features.Components(p.PrintedMeshes, 1.5, out g); grids[p] = g; }
                return g;
            }
            for (int k = 0; k < planes.Count; k++)
            {
                string tag = "CAP:" + k;
                var F = frames[k];
                // A piece takes part in cut k only when a printed part has a triangle tagged with
                // that cut's face.
                bool Has(Piece p) => p.Parts.Any(q => q.Printed && q.M.P.Contains(tag));
                // Every pair with A on the negative side of plane k and B on the positive side is
                // tried; FindPins returning null means they share no face.
                foreach (var A in pieces.Where(p => (p.Cell & (1 << k)) == 0 && Has(p)))
                    foreach (var B in pieces.Where(p => (p.Cell & (1 << k)) != 0 && Has(p)))
                    {
                        ct.ThrowIfCancellationRequested();
                        var all = A.Parts.Select(p => p.M).ToList();
                        var allB = B.Parts.Select(p => p.M).ToList();
                        var auto = Features.FindPins(all, allB, Grid(A), Grid(B), k, F, out _, out _, out double area, A.PrintedMeshes, B.PrintedMeshes);
                        if (auto == null) continue;
                        // When either piece was split into separate bodies, a spot is allowed only
                        // where both bodies have the cut face; null means no such check.
                        Func<double, double, string> more = A.Separated || B.Separated
                            ? (u, v) => PieceBodies.OnBodies(u, v, A, B, pieces, k, F) ? null : "A connector has to sit where both pieces have the cut face."
                            : null;
                        var locked = plan.Mates?.FirstOrDefault(m => m.Plane == k && m.CellNeg == A.Cell && m.CellPos == B.Cell);
                        // A face pass hands the face to the sink with its automatic and locked
                        // pins and places nothing.
                        if (faces != null)
                        {
                            faces.Add(k, A, B, F, S, auto, locked, Features.CheckFor(all, allB, k, F, A.PrintedMeshes, B.PrintedMeshes), area, more);
                            continue;
                        }
                        // Locked pins keep their place; a size no longer among the specs takes the
                        // first spec. Automatic pins without a spec, or off the bodies, are
                        // dropped.
                        var pins = locked != null
                            ? locked.Pins.Select(p => new Features.PinPos { U = p.U, V = p.V,
                                Spec = Features.Specs.FirstOrDefault(s => s.Name == p.Size) ?? Features.Specs[0] }).ToList()
                            : auto.Where(p => p.Spec != null && (more == null || more(p.U, p.V) == null)).ToList();
                        var pair = new MatePair { Plane = k, A = A, B = B, Pins = pins };
                        one.Pairs.Add(pair);
                        if (js.MateLabels)
                        {
                            // The label is the pair's number within this object.
                            pair.Label = one.Pairs.Count.ToString(IC);
                            var label = Label(pair.Label, js, k, F, all, allB, pins, A.PrintedMeshes, B.PrintedMeshes);
                            if (label != null) labels.Add(label);
                            else one.Warnings.Add(A.Name + " | " + B.Name + ": no room for the face label " + pair.Label);
                        }
                        if (pins.Count == 0)
                        {
                            // With no connector specs at all, a bare face is not warned about.
                            if (Features.Specs.Length > 0) one.Warnings.Add(A.Name + " | " + B.Name + ": no connector fits this face, glue it flat");
                            continue;
                        }
                        // a teardrop's tip points up on faces that print standing
                        double tu = F.U[2], tv = F.W[2], tl = Math.Sqrt(tu * tu + tv * tv);
                        // tu and tv are the z parts of the frame's U and W axes. Teardrops are
                        // made only when their length is over 0.3, with the tip along (tu, tv)/tl:
                        // tu 0.6 and tv 0.8 give tl 1 and tip (0.6, 0.8). Otherwise the tip is (0,
                        // 1).
                        bool tear = Features.UseTeardrop && tl > 0.3;
                        foreach (var p in pins)
                        {
                            var sp = p.Spec;
                            bool plug = sp.Kind == "Plug";
                            // A plug is moulded on A's side, and B gets a plain hole; A's plug
                            // side has no teardrop.
                            p.PlugOnA = plug;
                            reqs[A].Add(new Features.HoleReq { Plane = k, Dir = -1, F = F, U = p.U, V = p.V, D = sp.D, Spec = sp, Plug = plug,
                                Teardrop = tear && !plug, TipU = tear ? tu / tl : 0, TipV = tear ? tv / tl : 1 });
                            // An insert gets a pocket in A only. B gets a screw path from the face
                            // point, and if no screw fits, B gets a warning instead.
                            if (sp.Kind != "Insert")
                                reqs[B].Add(new Features.HoleReq { Plane = k, Dir = 1, F = F, U = p.U, V = p.V, D = sp.D, Spec = sp,
                                    Teardrop = tear, TipU = tear ? tu / tl : 0, TipV = tear ? tv / tl : 1 });
                            else
                            {
                                var d = Inserts.PlanScrew(B, F.Pt(p.U, p.V, F.D), F.N, Inserts.Find(js.InsertSize), S);
                                if (d != null) { d.Plane = k; d.U = p.U; d.V = p.V; drills[B].Add(d); p.ScrewMm = d.ScrewMm; }
                                else one.Warnings.Add(B.Name + ": no screw fits behind an insert on cut " + (k + 1).ToString(IC));
                            }
                            // Counted for every pin, even one whose screw could not be planned.
                            one.PinCounts[sp] = one.PinCounts.GetValueOrDefault(sp) + 1;
                        }
                    }
            }
        }
        // A face pass returns before any piece is changed.
        if (faces != null) return one;

        // Built from the untouched source meshes, the reference the paint checks compare against.
        var paintSrc = new PaintSurvival.SourceIndex(so.Comps.Select(ws.PartMesh));
        var otherSrc = new PaintSurvival.OtherIndex(so.Comps.Select(ws.PartMesh));
        foreach (var pc in pieces)
        {
            var done = new List<Features.HoleReq>();
            // Holes and plugs are counted from done, the list handed to ApplyHoles.
            if (reqs[pc].Count > 0) Features.ApplyHoles(pc.PrintedMeshes, reqs[pc], pc.Name, done);
            pc.Plugs = done.Count(r => r.Plug);
            pc.Holes = done.Count(r => !r.Plug);
            Inserts.Apply(pc, drills[pc], S, one.Warnings);
            // the paint the cut split is put back on the pieces, and checked against the source
            var parts = pc.Parts.Select(p => p.M).ToList();
            // Snapshots are taken before cap painting and reference resolving, so the checks
            // compare paint before and after against the source.
            var before = PaintSurvival.Snapshot(parts);
            var otherBefore = PaintSurvival.SnapshotOther(parts);
            if (js.PaintCutFaces || labels.Count > 0) Features.PaintCaps(pc.PrintedMeshes, k => frames[k], labels);
            Features.ResolveRefs(parts, false, js.KeepSplitPaint);
            one.PaintCheck.Add(PaintSurvival.Check(parts, before, paintSrc, S, js.KeepSplitPaint));
            one.OtherPaintCheck.Add(PaintSurvival.CheckOther(parts, otherBefore, otherSrc, S));
            // turned for printing once the connectors are in
            if (pc.Rot != null)
                foreach (var p in pc.Parts)
                    p.M = p.M.Transformed(new[] { pc.Rot[0], pc.Rot[3], pc.Rot[6], pc.Rot[1], pc.Rot[4], pc.Rot[7], pc.Rot[2], pc.Rot[5], pc.Rot[8], 0, 0, 0 });
            // The rotation above passes Rot's entries in column order. The box is refreshed
            // afterwards so it is in the printing frame.
            pc.UpdateBox();
            // Open edges are warned about only when every printed source part was closed;
            // otherwise they are recorded as inherited from the source.
            int open = pc.PrintedMeshes.Sum(m => m.OpenEdges());
            if (open > 0)
            {
                if (so.Comps.Where(so.IsPrinted).Any(c => ws.PartMesh(c).OpenEdges() > 0)) pc.InheritedOpenEdges = open;
                else one.Warnings.Add(pc.Name + ": " + open.ToString(IC) + " open edges");
            }
            Support(ws, js, plan, pc);
        }

        // the hardware and the printed pins that go with them
        foreach (var kv in one.PinCounts)
        {
            var sp = kv.Key;
            switch (sp.Kind)
            {
                case "Dowel": one.Hardware[string.Format(IC, "steel dowel pin Ø{0} × {1} mm", sp.D, sp.L)] = kv.Value; break;
                // Each magnet joint takes two discs, one per piece; the spec length is two
                // thicknesses, so the label halves it and the count doubles.
                case "Magnet": one.Hardware[string.Format(IC, "disc magnet Ø{0} × {1} mm", sp.D, sp.L / 2)] = 2 * kv.Value; break;
                case "Insert":
                    one.Hardware[sp.Label.Replace("Insert_", "") + " heat-set insert"] = kv.Value;
                    // Screws are grouped by length over this object's pairs, and a pin with no
                    // planned screw is left out.
                    foreach (var g in one.Pairs.SelectMany(p => p.Pins).Where(p => p.Spec == sp && p.ScrewMm > 0).GroupBy(p => p.ScrewMm))
                        one.Hardware[string.Format(IC, "{0} × {1} mm screw", sp.Label.Replace("Insert_", ""), g.Key)] = g.Count();
                    break;
            }
        }
        // Plugs are moulded onto a piece, so only the other printed kinds get a separate piece of
        // loose pins.
        var printed = one.PinCounts.Where(kv => kv.Key.Printed && kv.Key.Kind != "Plug").ToList();
        if (printed.Count > 0)
        {
            var pins = new Piece { Name = "Alignment_Pins_" + so.Name, Src = new SrcObject { Id = so.Id + "_pins", Name = "Alignment_Pins", Extruder = so.Extruder },
                S = S, IsPins = true, SupportSetting = "off" };
            foreach (var kv in printed)
            {
                int n = (int)Math.Ceiling(kv.Value * (1 + js.SparesPercent / 100));
                pins.Parts.Add(new OutPart { M = Features.PinGrid(kv.Key, n) });
            }
            // The pins piece gets its own wall-loop count, whatever the job sets for other pieces.
            pins.Extra["wall_loops"] = js.PinWallLoops.ToString(IC);
            pins.UpdateBox();
            pieces.Add(pins);
        }
        // one block per connector size with its hole, to try the fit before printing everything
        if (js.FitTestCoupons && one.PinCounts.Count > 0)
        {
            var coupons = new Piece { Name = "Fit_Test_Coupons_" + so.Name, Src = new SrcObject { Id = so.Id + "_coupons", Name = "Fit_Test_Coupons", Extruder = so.Extruder },
                S = S, IsCoupon = true, SupportSetting = "off" };
            double x = 0;
            foreach (var sp in one.PinCounts.Keys.GroupBy(p => p.Name).Select(g => g.First()))
            {
                // Sizes are divided by S because the block is built in the object's units and
                // scaled like any piece. In mm, a block is the diameter plus two minimum walls
                // plus 6 wide, and the hole depth plus 2 tall.
                double w = (sp.D + 2 * js.MinWallMm + 6) / S, h = (sp.Depth + 2) / S;
                // One face is tagged CAP:0 so the hole request on plane 0 finds a cut face to open
                // into.
                var box = Features.Box(x, 0, 0, x + w, w, h, [null, null, null, null, null, "CAP:0"]);
                var F = PlaneFrame.Make(2, h, 0, 0, new[] { x + w / 2, w / 2, h });
                coupons.Holes += Features.ApplyHoles([box], [new Features.HoleReq { Plane = 0, Dir = -1, F = F, U = x + w / 2, V = w / 2, D = sp.D, Spec = sp }], coupons.Name);
                Features.ResolveRefs([box], false);
                coupons.Parts.Add(new OutPart { M = box });
                // Blocks sit in a row, 3 mm apart on the plate.
                x += w + 3 / S;
            }
            coupons.UpdateBox();
            pieces.Add(coupons);
        }
        one.Pieces = pieces;
        return one;
    }

    /// <summary>The work cut along every plane in turn: seams by SeamCuts, the rest by their ring plan.</summary>
    static List<KeyValuePair<Mesh, int>> CutWork(List<KeyValuePair<Mesh, int>> work, List<PlaneSpec> planes,
        List<PlaneFrame> frames, double S, CancellationToken ct)
    {
        // Planes are cut in order; each one may split shells, and the halves carry their cell bits
        // forward.
        for (int k = 0; k < planes.Count; k++) work = CutOne(work, planes, frames, k, S, ct);
        return work;
    }

    static List<KeyValuePair<Mesh, int>> CutOne(List<KeyValuePair<Mesh, int>> work, List<PlaneSpec> planes,
        List<PlaneFrame> frames, int k, double S, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var pl = planes[k];
        // The plan sees only the shells this plane applies to, but Apply is given all the work, so
        // the other shells are handled there.
        if (pl.Seam != null)
            return SeamCuts.Plan(pl, frames[k], k, work.Where(w => pl.Applies(w.Value)).ToList(), S).Apply(work, pl, k);
        return RingCuts.Apply(work, pl, frames[k], k,
            pl.Rings != null ? RingCuts.Plan(pl, frames[k], work.Where(w => pl.Applies(w.Value)).ToList(), S) : null);
    }

    /// <summary>The printed work cut again, with key tabs and their recesses on the planes that have keys.</summary>
    static List<KeyValuePair<Mesh, int>> KeyWork(List<KeyValuePair<Mesh, int>> work, List<PlaneSpec> planes,
        List<PlaneFrame> frames, List<Keys.FacePlan> keyFaces, JobSettings js, double S, CancellationToken ct)
    {
        for (int k = 0; k < planes.Count; k++)
        {
            var here = keyFaces.Where(f => f.Plane == k).ToList();
            // A plane with no keys gets the plain cut.
            if (!here.Any(f => f.Keys.Count > 0)) { work = CutOne(work, planes, frames, k, S, ct); continue; }
            var nw = new List<KeyValuePair<Mesh, int>>();
            foreach (var w in work)
            {
                ct.ThrowIfCancellationRequested();
                // A shell this plane does not apply to keeps its mesh and cell.
                if (!planes[k].Applies(w.Value)) { nw.Add(w); continue; }
                Keys.Split(w.Key, k, here, planes, frames, js.KeyShape, S, js.KeyDepth, js.KeyWidth, js.KeyAngleDeg, js.KeyClearanceMm,
                    out var neg, out var pos);
                if (neg.NT > 0) nw.Add(new KeyValuePair<Mesh, int>(neg, w.Value));
                // Empty halves are dropped, and the positive half gets bit k: a cell-1 shell split
                // at plane 2 gives cells 1 and 5.
                if (pos.NT > 0) nw.Add(new KeyValuePair<Mesh, int>(pos, w.Value | (1 << k)));
            }
            work = nw;
        }
        return work;
    }

    /// <summary>Supports, brim and the piece's own print settings, as the job and the object's plan ask.</summary>
    static void Support(Workspace ws, JobSettings js, ObjectPlan plan, Piece pc)
    {
        if (js.AnalyzeSupports) pc.Analysis = SupportAnalysis.Analyze(pc.PrintedMeshes, pc.S, js.SupportAngle);
        // With no analysis, Auto counts as not needed. More than 100 mm² of overhang, or any
        // floating island, means supports are needed.
        bool needed = pc.Analysis != null && (pc.Analysis.OverhangMm2 > 100 || pc.Analysis.FloatingIslands > 0);
        // The plan's own choice wins, and any other value takes the job's mode.
        var mode = plan.Support switch
        {
            PieceSupport.On => SupportMode.On, PieceSupport.Off => SupportMode.Off, PieceSupport.Auto => SupportMode.Auto,
            _ => js.SupportMode,
        };
        switch (mode)
        {
            case SupportMode.On: pc.PrintsWithSupports = true; pc.SupportSetting = "on"; break;
            case SupportMode.Off: pc.PrintsWithSupports = false; pc.SupportSetting = "off"; break;
            case SupportMode.Auto: pc.PrintsWithSupports = needed; pc.SupportSetting = needed ? "on (needed)" : "off (not needed)"; break;
            // Following the project writes no support keys, and whether the piece prints with
            // supports comes from the printer settings.
            default: pc.PrintsWithSupports = ws.Printer.Supports; pc.SupportSetting = "as the project has it"; break;
        }
        if (mode != SupportMode.FollowProject)
        {
            pc.Extra["enable_support"] = pc.PrintsWithSupports ? "1" : "0";
            if (pc.PrintsWithSupports)
            {
                pc.Extra["support_type"] = js.SupportType;
                pc.Extra["support_threshold_angle"] = js.SupportAngle.ToString(IC);
                if (js.SupportOnPlateOnly) pc.Extra["support_on_build_plate_only"] = "1";
                if (js.SupportFilament > 0) pc.Extra["support_filament"] = js.SupportFilament.ToString(IC);
                if (js.SupportInterfaceFilament > 0) pc.Extra["support_interface_filament"] = js.SupportInterfaceFilament.ToString(IC);
            }
        }
        // More than 2000 mm² of overhang counts as large supports, and only when the piece prints
        // with them.
        pc.LargeSupports = pc.PrintsWithSupports && pc.Analysis != null && pc.Analysis.OverhangMm2 > 2000;
        // A null brim leaves the project's brim, and the width reserved around the piece comes
        // from the printer settings instead.
        string brim = js.Brim switch { BrimMode.Auto => "auto_brim", BrimMode.Outer => "outer_only", BrimMode.Ears => "brim_ears", BrimMode.None => "no_brim", _ => null };
        if (brim != null)
        {
            pc.Extra["brim_type"] = brim;
            if (js.Brim != BrimMode.None) pc.Extra["brim_width"] = js.BrimWidthMm.ToString(IC);
            pc.BrimMm = js.Brim == BrimMode.None ? 0 : js.BrimWidthMm;
        }
        else pc.BrimMm = ws.Printer.BrimType == "no_brim" ? 0 : ws.Printer.BrimWidth;
        // A plan's value overrides the job's; when both are null, the key is not written and the
        // project's setting stays.
        if ((plan.InfillPercent ?? js.PieceInfillPercent) is { } infill) pc.Extra["sparse_infill_density"] = infill.ToString(IC) + "%";
        if ((plan.WallLoops ?? js.PieceWallLoops) is { } walls) pc.Extra["wall_loops"] = walls.ToString(IC);
        if (js.PieceTopLayers is { } top) pc.Extra["top_shell_layers"] = top.ToString(IC);
        if (js.PieceBottomLayers is { } bottom) pc.Extra["bottom_shell_layers"] = bottom.ToString(IC);
        if (!string.IsNullOrEmpty(js.PieceInfillPattern)) pc.Extra["sparse_infill_pattern"] = js.PieceInfillPattern;
    }

    /// <summary>
    /// Pieces on a plate take these colours in turn, starting over after the last one.
    /// </summary>
    static readonly Color[] Palette =
    [
        Color.FromArgb(79, 129, 189), Color.FromArgb(192, 80, 77), Color.FromArgb(155, 187, 89), Color.FromArgb(128, 100, 162),
        Color.FromArgb(75, 172, 198), Color.FromArgb(247, 150, 70), Color.FromArgb(170, 170, 170), Color.FromArgb(222, 200, 60),
    ];

    /// <summary>A piece's mesh where it stands on its plate, in mm.</summary>
    static Mesh Placed(Piece pc, Mesh m)
    {
        // The angle is in degrees. The mesh is moved so C is at the origin, turned about z and
        // scaled by S, then placed at Tx, Ty. By default it is lifted by S times C's height above
        // its lowest point, so with C at 10, lowest at 0 and S 2, it rises 20 and its bottom sits
        // at z 0.
        double c = Math.Cos(pc.Angle * Math.PI / 180), s = Math.Sin(pc.Angle * Math.PI / 180), S = pc.S;
        double tz = pc.Tz ?? S * (pc.C[2] - pc.Mn[2]);
        var moved = new Mesh();
        moved.V.AddRange(m.V); moved.T.AddRange(m.T);
        moved.Translate(-pc.C[0], -pc.C[1], -pc.C[2]);
        return moved.Transformed(new[] { S * c, S * s, 0, -S * s, S * c, 0, 0, 0, S, pc.Tx, pc.Ty, tz });
    }

    /// <summary>A picture of every plate as it will print, and of each object put back together, in the preview folder.</summary>
    public static void DrawPlates(BuildResult res, JobSettings js, Action<string> log, CancellationToken ct)
    {
        Directory.CreateDirectory(res.PreviewDir);
        int cols = Packer.ColumnCount(res.Plates);
        for (int p = 0; p < res.Plates; p++)
        {
            ct.ThrowIfCancellationRequested();
            // Plate p sits at column p % cols and row p / cols, 1.2 bed sizes apart, with rows
            // going toward negative y. With 3 columns, plate 4 is at 1.2·BedW and -1.2·BedD.
            double ox = p % cols * js.BedW * 1.2, oy = -(p / cols) * js.BedD * 1.2;
            // A dark slab 1 mm thick stands for the bed.
            var shown = new List<PieceRender.Piece> { new() { M = Features.Box(ox, oy, -1, ox + js.BedW, oy + js.BedD, 0), C = Color.FromArgb(60, 60, 64) } };
            int i = 0;
            foreach (var pc in res.Pieces.Where(q => q.Plate == p))
            {
                var color = Palette[i++ % Palette.Length];
                foreach (var m in pc.PrintedMeshes) shown.Add(new PieceRender.Piece { M = Placed(pc, m), C = color });
            }
            // File numbers add PictureOffset, so a later project file's plates are numbered where
            // the full build has them.
            PieceRender.Shaded(shown, Path.Combine(res.PreviewDir, "plate_" + (p + 1 + res.PictureOffset).ToString(IC) + "_iso.png"),
                512, 512, 30, 35, Color.White);
        }
        // Assemblies show each object's pieces in its own coordinates, without plate placement;
        // pins and coupons are left out.
        foreach (var grp in res.Pieces.Where(q => !q.IsPins && !q.IsCoupon && q.Src != null).GroupBy(q => q.Src.Id))
        {
            ct.ThrowIfCancellationRequested();
            var shown = new List<PieceRender.Piece>();
            int i = 0;
            foreach (var pc in grp)
            {
                var color = Palette[i++ % Palette.Length];
                foreach (var m in pc.PrintedMeshes) shown.Add(new PieceRender.Piece { M = m, C = color });
            }
            PieceRender.Shaded(shown, Path.Combine(res.PreviewDir, "assembly_" + Safe(grp.First().Src.Name) + ".png"), 640, 640, 30, 25, Color.White);
        }
        res.Extras.PlatesDrawn = true;
        log?.Invoke("plate pictures drawn in " + res.PreviewDir);
    }

    /// <summary>Notes the pieces with walls thinner than the nozzle.</summary>
    public static void CheckThinWalls(BuildResult res, JobSettings js, Action<string> log, CancellationToken ct)
    {
        // The line width is 1.05 times the nozzle, rounded: 0.4 gives 0.42, and walls are measured
        // up to four lines, 1.68 mm.
        double nozzle = js.ThinWallNozzleMm, line = Math.Round(1.05 * nozzle, 2);
        var thin = new List<string>();
        foreach (var pc in res.Pieces.Where(p => !p.IsPins && !p.IsCoupon))
        {
            ct.ThrowIfCancellationRequested();
            double S = pc.S;
            // Scaled to mm so the thicknesses compare with the nozzle.
            var m = Mesh.Merge(pc.PrintedMeshes.Select(x => x.Transformed(new[] { S, 0, 0, 0, S, 0, 0, 0, S, 0, 0, 0 })));
            if (m.NT == 0) continue;
            var bands = ThinWallPipeline.Tally(m, WallThickness.Measure(m, 4 * line).Triangle, nozzle, line);
            // the first two bands are the walls under the nozzle
            if (bands[0].Triangles + bands[1].Triangles > 0) thin.Add(pc.Name);
        }
        res.Extras.ThinWallNote = thin.Count == 0 ? null
            : "note: " + (thin.Count == 1 ? thin[0] + " has" : thin.Count.ToString(IC) + " pieces have") + " walls thinner than the "
              + nozzle.ToString("0.##", IC) + " mm nozzle (cytaren thin draws where)";
        if (res.Extras.ThinWallNote != null) log?.Invoke(res.Extras.ThinWallNote);
        res.Extras.ThinWallsChecked = true;
    }

    /// <summary>Keeps the connectors of the last run where they are: each face's pins go into its object's plan.
    /// Returns how many faces were locked.</summary>
    public static int LockConnectors(JobSettings js, BuildResult result)
    {
        int n = 0;
        // Faces are grouped by object, plane and cells, so pieces split from one cell merge their
        // pins into one lock. Faces without pins or made keys are left out.
        foreach (var face in result.Pairs.Where(p => p.A.Plan != null && (p.Pins.Count > 0 || p.Keys.Any(k => k.Made)))
                     .GroupBy(p => (p.A.Plan.ObjectId, p.Plane, NegCell: p.A.Cell, PosCell: p.B.Cell)))
        {
            var plan = js.Objects.FirstOrDefault(o => o.ObjectId == face.Key.ObjectId);
            if (plan == null) continue;
            plan.Mates ??= new List<LockedMate>();
            // An earlier lock for the same face is replaced, not added to.
            plan.Mates.RemoveAll(m => m.Plane == face.Key.Plane && m.CellNeg == face.Key.NegCell && m.CellPos == face.Key.PosCell);
            plan.Mates.Add(new LockedMate
            {
                Plane = face.Key.Plane, CellNeg = face.Key.NegCell, CellPos = face.Key.PosCell,
                Pins = face.SelectMany(p => p.Pins).Select(p => new LockedPin { U = p.U, V = p.V, Size = p.Spec.Name }).ToList(),
                Keys = face.SelectMany(p => p.Keys).Where(k => k.Made).Select(k => new LockedKey { A = k.A, S0 = k.S0, S1 = k.S1, TabOnNeg = k.TabOnNeg }).ToList(),
                KeysSlideAlongU = face.First().KeysSlideAlongU,
            });
            n++;
        }
        return n;
    }

    /// <summary>How the piece is turned for printing: as designed, its largest cut face down, or whichever of its
    /// cut faces and sides down needs the least support. Rot's rows are the new axes, its last row is up.</summary>
    static void Orient(JobSettings js, Piece pc, List<PlaneFrame> frames)
    {
        // AsDesigned leaves Rot null, and the piece prints as it is.
        if (js.Orientation == OrientMode.AsDesigned) return;
        var printed = pc.PrintedMeshes;
        // each cut face this piece has, with its area and the way it faces out of the piece
        var faces = new List<(double[] Up, double Area, string Note)>();
        for (int k = 0; k < frames.Count; k++)
        {
            string tag = "CAP:" + k;
            double area = 0;
            foreach (var m in printed)
                for (int t = 0; t < m.NT; t++)
                    if (m.P[t] == tag)
                    {
                        var a = PaintRefs.Vtx(m, m.T[3 * t]);
                        var n = G3.Cross(G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 1]), a), G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 2]), a));
                        // Each tagged triangle adds half the length of its edge cross product,
                        // which is its area.
                        area += Math.Sqrt(G3.Dot(n, n)) / 2;
                    }
            // the piece on the positive side has its cut face looking back along the normal
            bool pos = (pc.Cell & (1 << k)) != 0;
            // The up direction is the cut's normal for the positive side and its reverse for the
            // negative side.
            if (area > 0) faces.Add((pos ? frames[k].N : G3.Mul(frames[k].N, -1), area, "cut " + (k + 1).ToString(IC) + " face down"));
        }
        if (js.Orientation == OrientMode.BestFace)
        {
            // BestFace picks the largest cut face. A piece with no cut face keeps its design pose.
            if (faces.Count == 0) return;
            var best = faces.OrderByDescending(f => f.Area).First();
            pc.Rot = Turn(best.Up); pc.OrientNote = best.Note;
            return;
        }
        // OrderBy keeps ties in order, so the design pose, tried first with an empty note, wins a
        // tie and leaves Rot null.
        var tries = new List<(double[] Up, string Note)> { (new[] { 0.0, 0, 1 }, "") };
        tries.AddRange(faces.Select(f => (f.Up, f.Note)));
        string[] sides = ["left side down", "right side down", "front down", "back down", "upside down"];
        double[][] ups = [[1, 0, 0], [-1, 0, 0], [0, 1, 0], [0, -1, 0], [0, 0, -1]];
        for (int i = 0; i < ups.Length; i++) tries.Add((ups[i], sides[i]));
        var pick = tries.OrderBy(t => SupportAnalysis.OverhangArea(printed, Turn(t.Up), pc.S, js.SupportAngle)).First();
        if (pick.Note.Length == 0) return;
        pc.Rot = Turn(pick.Up); pc.OrientNote = pick.Note;
    }

    /// <summary>A turn that points the given direction up.</summary>
    static double[] Turn(double[] up)
    {
        up = G3.Norm(up);
        // The helper axis is z unless up is nearly vertical, then y. Up (0, 0, 1) gives x (1, 0,
        // 0) and y (0, 1, 0), the identity.
        var x = G3.Norm(G3.Cross(Math.Abs(up[2]) < 0.9 ? new[] { 0.0, 0, 1 } : new[] { 0.0, 1, 0 }, up));
        var y = G3.Cross(up, x);
        return [x[0], x[1], x[2], y[0], y[1], y[2], up[0], up[1], up[2]];
    }

    /// <summary>Writes the plates from `first` on, up to MaxPlates of them, as a project of their own.</summary>
    static void WritePart(Workspace ws, JobSettings js, BuildResult res, int first, string path)
    {
        // The last share may hold fewer plates: 25 plates with a limit of 10, starting at 20,
        // gives 5.
        int n = Math.Min(ProjectFile.MaxPlates, res.Plates - first);
        int all = Packer.ColumnCount(res.Plates), cols = Packer.ColumnCount(n);
        var here = res.Pieces.Where(p => p.Plate >= first && p.Plate < first + n).ToList();
        var was = here.Select(p => (p.Plate, p.Tx, p.Ty)).ToList();
        string output = js.OutputPath;
        try
        {
            // the plates are laid out again as this project's own grid
            foreach (var pc in here)
            {
                int at = pc.Plate - first;
                // Each piece's old grid offset is swapped for the one of its new slot. If the
                // column counts were 3 overall and 2 here, plate 5 written from 4 becomes plate 1:
                // Tx shifts by (1 − 2)·1.2·BedW, and Ty rises by 1.2·BedD.
                pc.Tx += (at % cols - pc.Plate % all) * js.BedW * 1.2;
                pc.Ty -= (at / cols - pc.Plate / all) * js.BedD * 1.2;
                pc.Plate = at;
            }
            js.OutputPath = path;
            // Towers are taken by plate, while joints, warnings and counts go into each file
            // whole.
            Writer.Write(ws, js, new BuildResult
            {
                Pieces = here, Plates = n, Towers = res.Towers.Skip(first).Take(n).ToList(), Pairs = res.Pairs, Warnings = res.Warnings,
                PinCounts = res.PinCounts, Hardware = res.Hardware, PreviewDir = res.PreviewDir, PictureOffset = first,
            });
        }
        finally
        {
            // The job's path and the pieces' places are put back even when writing throws, so the
            // next file and the result see the full layout.
            js.OutputPath = output;
            for (int i = 0; i < here.Count; i++) (here[i].Plate, here[i].Tx, here[i].Ty) = was[i];
        }
    }

    /// <summary>Every finished piece put back where it belongs in the model, on one plate, as `output.assembled.3mf`.</summary>
    static void WriteAssembled(Workspace ws, JobSettings js, BuildResult res, Action<string> log)
    {
        // the pieces as the assembly picture takes them, the turn for printing undone
        var pieces = res.Pieces.Where(q => !q.IsPins && !q.IsCoupon && q.Src != null).Select(pc =>
        {
            // The rotation matrix is passed in row order, the reverse of the turn made for
            // printing, so the piece is back in the object's frame.
            var R = pc.Rot;
            var back = new Piece { Name = pc.Name, Src = pc.Src, S = pc.S, Plate = 0, Extra = pc.Extra, Parts = pc.Parts.Select(p => new OutPart
                { Src = p.Src, M = R == null ? p.M : p.M.Transformed([R[0], R[1], R[2], R[3], R[4], R[5], R[6], R[7], R[8], 0, 0, 0]) }).ToList() };
            back.UpdateBox();
            return back;
        }).ToList();
        if (pieces.Count == 0) return;
        // the model, scaled, stands in the middle of the plate
        var lo = Enumerable.Range(0, 3).Select(k => pieces.Min(pc => pc.S * pc.Mn[k])).ToArray();
        var hi = Enumerable.Range(0, 3).Select(k => pieces.Max(pc => pc.S * pc.Mx[k])).ToArray();
        foreach (var pc in pieces)
        {
            pc.Tx = pc.S * pc.C[0] + js.BedW / 2 - (lo[0] + hi[0]) / 2;
            pc.Ty = pc.S * pc.C[1] + js.BedD / 2 - (lo[1] + hi[1]) / 2;
            pc.Tz = pc.S * pc.C[2] - lo[2];
        }
        string output = js.OutputPath;
        bool guide = js.WriteAssemblyGuide;
        try
        {
            // out.3mf becomes out.assembled.3mf, and no assembly guide is written for it.
            js.OutputPath = Path.ChangeExtension(output, null) + ".assembled.3mf";
            js.WriteAssemblyGuide = false;
            Writer.Write(ws, js, new BuildResult { Pieces = pieces, Plates = 1 });
            log?.Invoke("wrote " + js.OutputPath);
        }
        finally { js.OutputPath = output; js.WriteAssemblyGuide = guide; }
    }

    /// <summary>The number painted on both faces of a joint, at a free spot of the face, or null when none is free.</summary>
    static Features.LabelSpec Label(string text, JobSettings js, int k, PlaneFrame F, List<Mesh> A, List<Mesh> B,
        List<Features.PinPos> pins, List<Mesh> printedA, List<Mesh> printedB)
    {
        const double px = 0.2;
        var outline = TextPaint.Outline(text, null, js.LabelHeightMm);
        var box = Clipper2Lib.Clipper.GetBounds(outline);
        double w = box.right - box.left, h = box.bottom - box.top;
        double[] R2 = [1, 0], U2 = [0, 1];
        var at = Features.FindLabelSpot(A, B, k, F, pins, w, h, R2, U2, 1, printedA, printedB);
        if (at == null) return null;
        // The mask is 0.2 mm pixels with a pixel of margin on each side: 3 mm of width gives 17
        // rows. Row r runs along the width, and column 0 is the top.
        int nr = (int)Math.Ceiling(w / px) + 2, nc = (int)Math.Ceiling(h / px) + 2;
        var mask = new bool[nr, nc];
        for (int r = 0; r < nr; r++)
            for (int c = 0; c < nc; c++)
            {
                var p = new Clipper2Lib.PointD((r + 0.5 - nr / 2.0) * px, (nc / 2.0 - c - 0.5) * px);
                // Counting the outlines that hold the point and keeping odd counts leaves the
                // holes in letters empty.
                mask[r, c] = outline.Count(o => Clipper2Lib.Clipper.PointInPolygon(p, o) == Clipper2Lib.PointInPolygonResult.IsInside) % 2 == 1;
            }
        return new Features.LabelSpec { Plane = k, State = js.LabelFilament, U = at[0], V = at[1], R2 = R2, U2 = U2, Mask = mask, MmPerPx = px };
    }
}
