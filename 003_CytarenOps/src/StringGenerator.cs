/*
 * Turns a project file into one where a hanging model is tied to its frame by thin printed
 * strings, or first builds a frame round it. Open unpacks the project into a staging directory,
 * picks a reference object and the copies congruent with it, and has Index place each part's mesh
 * in world coordinates under a path:object key. Classify splits those parts into hanging and
 * holding ones, and Run lays out strings level by level, fills slots left by old strings and cuts
 * new slots with pocket prisms. Write then builds a new archive from the source. The Model
 * instance carries all shared state between these steps, and every public entry point removes the
 * staging directory in a finally block.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;
using Clipper2Lib;

namespace Cytaren.Ops;

/// <summary>
/// Lays out strings between a hanging model and its frame, cuts their slots into the parts and
/// writes the project back.
/// </summary>
public static class StringGenerator
{
    /// <summary>
    /// All number formatting and parsing goes through the invariant culture, so the written XML and
    /// the log read the same on any system locale.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// The key under which BuildFrame stores the new frame in World and Names; Run keeps it out of
    /// the meshes it hands to Write, which splits every key at its last colon.
    /// </summary>
    private const string FrameKey = "+frame";

    /// <summary>
    /// Write and FillFilament recover the model file path and object id by splitting this key at
    /// its last colon.
    /// </summary>
    private static string KeyOf(Component c) => c.Path + ":" + c.ObjectId;

    /// <summary>
    /// State shared by Open, Index, TurnUpright, Classify, Run and Write: Stage is the unpacked
    /// project directory, World and ToWorld are keyed with KeyOf, and Names gives each key a
    /// display name for logs and results.
    /// </summary>
    private sealed class Model
    {
        public string Stage = null!;
        public List<SrcObject> Objs = null!;
        public SrcObject Ref = null!;
        public StringCandidate? Strings;
        public List<SrcObject> Copies = new();
        public List<string> RefKeys = new();
        /// <summary>
        /// The transform from each key's object-local mesh to world space; Run applies its inverse
        /// to put a rewritten mesh back into its own file's frame.
        /// </summary>
        public Dictionary<string, double[]> ToWorld = new();
        public Dictionary<string, Mesh> World = new();
        public Dictionary<string, string> Names = new();
        /// <summary>New object transforms (the upright turn), saved into the project.</summary>
        public Dictionary<string, double[]> NewItemM = new();
    }

    /// <summary>
    /// A part to be added to the project: Local is its geometry in the reference object's frame,
    /// and Extruder holds one filament number per object id, for the reference and each copy.
    /// </summary>
    private sealed class NewPart
    {
        public string Name = null!;
        public Mesh Local = null!;
        public Dictionary<string, int> Extruder = new();
    }

    // ---------------------------------------------------------------- opening and checking

    private static Model Open(string projectPath, Action<string>? log)
    {
        // Everything later reads the project from this staging directory, so callers must pass
        // Stage to StringPipeline.Cleanup when done.
        var md = new Model { Stage = StringPipeline.Extract(projectPath) };
        md.Objs = Project.Load(md.Stage);
        // Only objects that have an item transform and at least one component can hold strings or
        // take part in the layout.
        var placed = md.Objs.Where(o => o.ItemM != null && o.Comps.Count > 0).ToList();
        if (placed.Count == 0)
        {
            throw new InvalidOperationException("the project has no placed objects");
        }

        // Existing string candidates; the one with the most sheets wins, and Strings stays null
        // when none is found.
        var cands = StringPipeline.Find(md.Stage, md.Objs, log);
        md.Strings = cands.OrderByDescending(c => c.Sheets).FirstOrDefault();
        // The reference is the object Find() saw holding strings, else the heaviest object.
        md.Ref = md.Strings != null
            ? placed.First(o => o.Id == md.Strings.UsedBy[0])
            : placed.OrderByDescending(o => o.Comps.Sum(c => Project.GetMesh(md.Stage, c).NT)).First();
        // Each other placed object that Congruent accepts becomes a copy that receives the same
        // strings as the reference.
        foreach (var o in placed.Where(o => !ReferenceEquals(o, md.Ref)))
        {
            if (Congruent(md.Ref, o)) { md.Copies.Add(o); }
        }
        // Index needs Ref and Copies set, so it runs only after both are chosen.
        Index(md);
        return md;
    }

    /// <summary>
    /// The parts of the reference object and its copies in world coordinates, keyed by
    /// path:object so two copies of one file are told apart. RefKeys lists the reference
    /// object's parts in order.
    /// </summary>
    private static void Index(Model md)
    {
        // Clearing first lets Index run again after TurnUpright has changed the item transforms.
        md.World.Clear();
        md.ToWorld.Clear();
        md.Names.Clear();
        for (var i = 0; i < md.Ref.Comps.Count; i++)
        {
            var c = md.Ref.Comps[i];
            // Component transform first, then the item transform; TurnUpright composes its turn in
            // the same order.
            var toWorld = MeshInterchange.Mul(c.M, md.Ref.ItemM);
            Register(md, c, toWorld, md.Ref, i);
            foreach (var o in md.Copies)
            {
                // A copy's component at index i is registered with the reference's transform, so
                // its world mesh sits where the reference's does; Congruent lets copies differ
                // only in X and Y translation.
                Register(md, o.Comps[i], toWorld, o, i);
            }
        }
        // RefKeys can repeat a key when a component repeats, which is why callers apply Distinct.
        md.RefKeys = md.Ref.Comps.Select(KeyOf).ToList();
    }

    /// <summary>
    /// Turns the model and its copies a quarter turn about X, round the middle of the reference
    /// model, and records the new object transforms.
    /// </summary>
    private static void TurnUpright(Model md, Action<string>? log)
    {
        // With the translation at indices 9 to 11, a point maps as x' = x·r0 + y·r3 + z·r6, so
        // this matrix sends (x, y, z) to (x, z, -y).
        double[] rot = { 1, 0, 0, 0, 0, -1, 0, 1, 0 };
        // The combined world box of the reference's parts gives the centre of the turn.
        var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
        foreach (var k in md.RefKeys.Distinct())
        {
            md.World[k].BBox(out var a, out var b);
            for (var i = 0; i < 3; i++)
            {
                lo[i] = Math.Min(lo[i], a[i]);
                hi[i] = Math.Max(hi[i], b[i]);
            }
        }
        var cx = (lo[0] + hi[0]) / 2;
        var cy = (lo[1] + hi[1]) / 2;
        var cz = (lo[2] + hi[2]) / 2;
        // After the turn a point's new z is cz − (y − cy), so the lowest new z comes from hi[1];
        // dz moves that point to z = 0. Example: y from 10 to 30 and z from 0 to 40 give cy = cz =
        // 20, lowest new z = 10, dz = −10.
        var dz = -(cz - (hi[1] - cy));
        // A transform that turns about the point o (its translation is o − R·o, which keeps o
        // fixed) and then shifts by dz in Z.
        double[] About(double ox, double oy, double oz) => new[]
        {
            rot[0], rot[1], rot[2], rot[3], rot[4], rot[5], rot[6], rot[7], rot[8],
            ox - (ox * rot[0] + oy * rot[3] + oz * rot[6]),
            oy - (ox * rot[1] + oy * rot[4] + oz * rot[7]),
            oz - (ox * rot[2] + oy * rot[5] + oz * rot[8]) + dz,
        };
        var refM = md.Ref.ItemM;
        foreach (var o in new[] { md.Ref }.Concat(md.Copies))
        {
            // Each copy turns about its own middle: the reference centre moved by the copy's X and
            // Y offset from the reference. Z needs no offset because Congruent demands an equal Z
            // translation.
            var px = cx + o.ItemM[9] - refM[9];
            var py = cy + o.ItemM[10] - refM[10];
            // The turn is composed after the object's existing placement, and the result is kept
            // in NewItemM so that Write can store it.
            o.ItemM = MeshInterchange.Mul(o.ItemM, About(px, py, cz));
            md.NewItemM[o.Id] = o.ItemM;
        }
        // Re-indexing rebuilds World from the turned transforms, so Classify and BuildFrame see
        // the model as it now lies.
        Index(md);
        // The old Z span becomes the depth and the old Y span the height after the turn, so the
        // sizes are printed in that order.
        log?.Invoke(string.Create(IC, $"turned the model upright: {hi[0] - lo[0]:F0} x {hi[2] - lo[2]:F0} x {hi[1] - lo[1]:F0} mm as it now lies"));
    }

    private static void Register(Model md, Component c, double[] toWorld, SrcObject owner, int index)
    {
        // The first registration of a key wins; if a later object uses the same file object, it
        // keeps the first transform and mesh.
        var k = KeyOf(c);
        if (md.ToWorld.ContainsKey(k))
        {
            return;
        }
        md.ToWorld[k] = toWorld;
        // The mesh comes from the staged project in object-local coordinates and is moved into
        // world space here.
        var m = Project.GetMesh(md.Stage, c).Transformed(toWorld);
        // The per-triangle paint may be shorter than the mesh; pad it so indexing stays safe.
        while (m.P.Count < m.NT) { m.P.Add(null); }
        md.World[k] = m;
        // The display name is the part's "name" metadata when present, else "part " plus the
        // object id.
        md.Names[k] = owner.Parts.TryGetValue(c.ObjectId, out var part) && part.Get("name") != null
            ? part.Get("name")! : "part " + c.ObjectId;
    }

    /// <summary>
    /// Two objects hold the same model when every component has the same geometry-to-object
    /// transform and they sit at the same place. Then one set of strings serves both.
    /// </summary>
    private static bool Congruent(SrcObject a, SrcObject b)
    {
        // Components are compared by position, so a different count can never match.
        if (a.Comps.Count != b.Comps.Count)
        {
            return false;
        }
        for (var i = 0; i < a.Comps.Count; i++)
        {
            // All twelve values of each component transform must agree to within 1e-6.
            for (var j = 0; j < 12; j++)
            {
                if (Math.Abs(a.Comps[i].M[j] - b.Comps[i].M[j]) > 1e-6)
                {
                    return false;
                }
            }
        }
        // The rotation part of the item transform must agree to within 1e-9. X and Y translation
        // (9 and 10) are not compared, so copies may sit anywhere in the plane.
        for (var j = 0; j < 9; j++)
        {
            if (Math.Abs(a.ItemM[j] - b.ItemM[j]) > 1e-9)
            {
                return false;
            }
        }
        // The Z translation must match too, so every copy stands at the same height as the
        // reference.
        return Math.Abs(a.ItemM[11] - b.ItemM[11]) < 1e-6;
    }

    /// <summary>The parts of a project and which of them hang, without changing anything.</summary>
    public static GenerateInventory Inspect(string projectPath, Action<string>? log = null)
    {
        // Open runs before the try, so the staging directory is removed only once Open has
        // returned.
        var md = Open(projectPath, log);
        try
        {
            // A null list makes Classify group the parts by touch instead of by name.
            return Classify(md, null, log);
        }
        finally
        {
            StringPipeline.Cleanup(md.Stage);
        }
    }

    /// <summary>
    /// Who hangs and who holds, over the parts in world coordinates. Unless the hanging parts are
    /// given, parts that touch at any of fifteen heights are grouped together, and the group that
    /// spans the most in XY is the frame.
    /// </summary>
    private static GenerateInventory Classify(Model md, List<string>? suspended, Action<string>? log)
    {
        // Copies only counts the extra objects; the parts listed are those of the reference alone.
        var inv = new GenerateInventory { ObjectName = md.Ref.Name, Copies = md.Copies.Count };
        // The model's own strings follow whatever we decide about it, so they are not parts for
        // us to judge.
        var strKey = md.Strings is { } sc && sc.UsedBy.Contains(md.Ref.Id) ? sc.Key : null;
        // ks holds the parts to judge, with the strings excluded. The parts dictionary below still
        // gets an entry for the strings so the inventory lists them.
        var ks = md.RefKeys.Where(k => k != strKey).Distinct().ToList();
        var parts = new Dictionary<string, GeneratePart>();
        // Each distinct reference part gets its Z range and triangle count, whether it is strings
        // or not.
        foreach (var k in md.RefKeys.Distinct())
        {
            StringPipeline.ZRange(md.World[k], out var zlo, out var zhi);
            var p = new GeneratePart
            {
                Key = k, Name = md.Names[k], IsStrings = k == strKey,
                Triangles = md.World[k].NT, ZLo = zlo, ZHi = zhi,
            };
            parts[k] = p;
            inv.Parts.Add(p);
        }

        // Given names match either a key or a display name. Parts in neither, and the strings
        // part, stay not suspended.
        if (suspended != null && suspended.Count > 0)
        {
            foreach (var k in ks)
            {
                parts[k].Suspended = suspended.Contains(k) || suspended.Contains(md.Names[k]);
            }
        }
        else
        {
            // The probe heights span the lowest to the highest point of the judged parts.
            var zmin = ks.Min(k => parts[k].ZLo);
            var zmax = ks.Max(k => parts[k].ZHi);

            // Two parts touch when their sections, each grown by 0.15 mm, overlap at some height.
            var parent = ks.ToDictionary(k => k, k => k);
            // Union-find over part keys: Find follows parent links to a group root and shortens
            // the path on the way back.
            string Find(string k) => parent[k] == k ? k : parent[k] = Find(parent[k]);
            // Fifteen probes at i/16 of the range, never at the very ends. Example: zmin 0 and
            // zmax 32 give z = 2, 4, …, 30.
            for (var i = 1; i <= 15; i++)
            {
                var z = zmin + (zmax - zmin) * i / 16.0;
                // Growing each section by 0.15 mm makes parts whose gap is under 0.3 mm count as
                // touching.
                var segs = ks.Select(k => Clip.Offset(Section.At(md.World[k], z), 0.15, false)).ToList();
                for (var a = 0; a < ks.Count; a++)
                {
                    for (var b = a + 1; b < ks.Count; b++)
                    {
                        // Pairs already in one group need no clipping.
                        if (Find(ks[a]) == Find(ks[b]))
                        {
                            continue;
                        }
                        // A part with no section at this height cannot touch anything; overlaps of
                        // 0.001 mm² or less are ignored.
                        if (segs[a].Count > 0 && segs[b].Count > 0
                            && Clip.Area(Clip.Intersect(segs[a], segs[b])) > 0.001)
                        {
                            // Merging the two roots joins the groups for every later check.
                            parent[Find(ks[a])] = Find(ks[b]);
                        }
                    }
                }
            }

            // Each group is the set of keys sharing one root.
            var comps = ks.GroupBy(Find).ToList();
            // With a single group nothing can hang; the loop below then marks every part as frame.
            if (comps.Count < 2)
            {
                inv.Warnings.Add(
                    "every part touches every other one, so the hanging model cannot be told from its frame; choose the hanging parts yourself");
            }
            // The frame is the component that spans the most in XY.
            Func<IEnumerable<string>, double> spread = ks2 =>
            {
                // The spread of a group is the squared diagonal of its combined XY box; squaring
                // keeps the order and saves a root.
                double x0 = 1e30, y0 = 1e30, x1 = -1e30, y1 = -1e30;
                foreach (var k in ks2)
                {
                    md.World[k].BBox(out var lo, out var hi);
                    x0 = Math.Min(x0, lo[0]); y0 = Math.Min(y0, lo[1]);
                    x1 = Math.Max(x1, hi[0]); y1 = Math.Max(y1, hi[1]);
                }
                return (x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0);
            };
            // OrderByDescending is stable, so on equal spread the first group in GroupBy order
            // becomes the frame.
            var frame = comps.OrderByDescending(g => spread(g)).First();
            foreach (var k in ks)
            {
                // Every group other than the frame hangs, so several separate hanging pieces are
                // allowed.
                parts[k].Suspended = comps.Count >= 2 && !frame.Contains(k);
            }
        }

        // These two lists are rebuilt the same way whether the split came from names or from
        // touch.
        var susK = ks.Where(k => parts[k].Suspended).ToList();
        var fK = ks.Where(k => !parts[k].Suspended).ToList();
        // The usable height is where both sides exist: the higher of the two lows and the lower of
        // the two highs. Example: hanging 10–50 and frame 0–40 give 10–40.
        if (susK.Count > 0 && fK.Count > 0)
        {
            inv.ZLo = Math.Max(susK.Min(k => parts[k].ZLo), fK.Min(k => parts[k].ZLo));
            inv.ZHi = Math.Min(susK.Max(k => parts[k].ZHi), fK.Max(k => parts[k].ZHi));
        }
        log?.Invoke("hanging: " + string.Join(", ", susK.Select(k => parts[k].Name))
            + " | frame: " + string.Join(", ", fK.Select(k => parts[k].Name)));
        return inv;
    }

    // ---------------------------------------------------------------- the run

    public static GenerateResult Run(GenerateJob job, Action<string>? log = null,
        Action<double, string>? progress = null, CancellationToken ct = default)
    {
        // A no-op logger lets the rest of Run call log without null checks.
        log ??= _ => { };
        // Validate returns its problems as strings; any problem stops the run before the project
        // is opened.
        var problems = job.Validate();
        if (problems.Count > 0)
        {
            throw new ArgumentException(string.Join("; ", problems));
        }
        var res = new GenerateResult();
        // Duplicate heights are dropped and the rest sorted, so heights[0] is the smallest layer
        // height.
        var heights = job.LayerHeights.Distinct().OrderBy(h => h).ToList();

        PaintRefs.Reset();

        progress?.Invoke(0.03, "reading the project");
        // Open is outside the try, so Cleanup in the finally runs only once the staging directory
        // exists.
        var md = Open(job.SourcePath, log);
        try
        {
            // The first layer height comes from the job, then the project's setting, then 0.2 mm.
            res.FirstLayer = job.FirstLayer ?? StringPipeline.ProjectNumber(md.Stage, "initial_layer_print_height") ?? 0.2;
            // The outer wall line width defaults to 0.42 when the project does not set it.
            var lineW = StringPipeline.ProjectNumber(md.Stage, "outer_wall_line_width") ?? 0.42;
            // Unless the job fixes it, StringBands derives the strand width from the smallest
            // layer height and the wall line width.
            res.StrandWidth = job.StrandWidth ?? StringBands.StrandWidth(0.4, 0.2, heights[0], lineW, out _);

            // ---------------------------------------------------------------- the suspended part

            progress?.Invoke(0.08, job.MakeFrame ? "building the frame" : "telling the hanging model from the frame");
            GenerateInventory inv;
            List<string> susK, fK;
            // Building a frame: the optional turn comes first, so classification and the frame
            // outline both see the model as it will be printed.
            if (job.MakeFrame)
            {
                if (job.Upright)
                {
                    TurnUpright(md, log);
                }
                // Without an explicit list, every solid part hangs, since the new frame will be
                // the only holder.
                inv = Classify(md, job.Suspended is { Count: > 0 } ? job.Suspended : AllSolids(md), log);
                // The strings part is kept out of both lists; it is replaced or added later.
                susK = inv.Parts.Where(p => p.Suspended && !p.IsStrings).Select(p => p.Key).ToList();
                fK = inv.Parts.Where(p => !p.Suspended && !p.IsStrings).Select(p => p.Key).ToList();
                if (susK.Count == 0)
                {
                    throw new InvalidOperationException("no part to hang");
                }
                res.Frame = BuildFrame(md, susK, job, res, log);
                // The frame's world mesh was stored under FrameKey by BuildFrame, so it can serve
                // as a frame part from here on.
                fK.Add(FrameKey);
                // With a new frame the height range is the hanging parts' full height, since the
                // frame reaches from the plate to the model's top.
                inv.ZLo = susK.Min(k => { StringPipeline.ZRange(md.World[k], out var z, out _); return z; });
                inv.ZHi = susK.Max(k => { StringPipeline.ZRange(md.World[k], out _, out var z) ; return z; });
            }
            else
            {
                inv = Classify(md, job.Suspended, log);
                res.Warnings.AddRange(inv.Warnings);
                susK = inv.Parts.Where(p => p.Suspended && !p.IsStrings).Select(p => p.Key).ToList();
                fK = inv.Parts.Where(p => !p.Suspended && !p.IsStrings).Select(p => p.Key).ToList();
            }
            // Strings need both ends anchored, so one part on each side is required.
            if (susK.Count == 0 || fK.Count == 0)
            {
                throw new InvalidOperationException(
                    "need at least one hanging part and one frame part - for a model without a frame, use "
                    + "'make a suspended model' (--suspend)");
            }
            // Names holds FrameKey as well, set by BuildFrame, so this lookup works with a new
            // frame too.
            res.SuspendedParts = susK.Select(k => md.Names[k]).ToList();
            res.FrameParts = fK.Select(k => md.Names[k]).ToList();
            if (md.Copies.Count > 0)
            {
                res.Notes.Add($"{md.Copies.Count} more plate(s) hold the same model; they get the same strings");
            }

            // ---------------------------------------------------------------- existing strings

            var strKey = inv.Parts.FirstOrDefault(p => p.IsStrings)?.Key;
            // Existing strings are only overwritten when the job asks for it.
            if (strKey != null && !job.ReplaceExisting)
            {
                throw new InvalidOperationException("the project already has strings; tick 'replace the existing strings' to generate new ones");
            }

            // Aliases for the part lists whose sections set each level's strings.
            var susAll = susK; var fAll = fK;  // the still-hanging model, by world mesh
            // both also holds FrameKey when a frame was built, and the old slot search below skips
            // that key.
            var both = susK.Concat(fK).ToList();
            // Slots are cut into every world mesh except the strings, including the copies and a
            // built frame.
            var others = md.World.Keys.Where(k => k != strKey).ToList();
            // The list order becomes the order of new object ids in Write.
            var newParts = new List<NewPart>();               // the frame, and any slot fills
            // The height intervals of the old string sheets.
            var oldBands = new List<Tuple<double, double>>();
            // Old strings leave slots in the parts; this block fills them with new parts before
            // new strings are laid out.
            if (strKey != null)
            {
                // Each part gets its own list of fill solids, later merged into one part per host.
                var fills = both.ToDictionary(k => k, _ => new List<Mesh>());
                // Each shell of the old strings is handled separately; shells taller than 0.45 mm
                // are taken not to be string sheets and are skipped.
                foreach (var shell in md.World[strKey].Shells())
                {
                    StringPipeline.ZRange(shell, out var z0, out var z1);
                    if (z1 - z0 > 0.45)
                    {
                        continue;
                    }
                    // Old bands make new levels move away from them and decide which triangles set
                    // a fill's colour.
                    oldBands.Add(Tuple.Create(z0, z1));
                    res.OldLevels++;
                    // The sections are taken at the shell's middle height.
                    var zc = (z0 + z1) / 2;
                    // The sheet's outline is grown by 0.8 mm so that the pocket search reaches a
                    // little past the old strand ends.
                    var sheet = Clip.Offset(Section.At(shell, zc), 0.8, false);
                    // Only parts whose Z range meets the shell are sectioned.
                    var px = both.Where(k => k != FrameKey)
                        .Where(k => { StringPipeline.ZRange(md.World[k], out var a, out var b); return b >= z0 && a <= z1; })
                        .ToDictionary(k => k, k => Section.At(md.World[k], zc));
                    if (px.Count == 0)
                    {
                        continue;
                    }
                    // Closing the parts' union (grow by 0.8, then shrink by 0.8) fills notches
                    // under about 1.6 mm wide. Keeping what lies in the sheet and removing the
                    // union itself leaves the slots the old strings made.
                    var union = Clip.Union(new PathsD(px.Values.SelectMany(q => q)), null);
                    foreach (var region in Clip.Regions(Clip.Difference(
                        Clip.Intersect(Clip.Offset(Clip.Offset(union, 0.8, false), -0.8, false), sheet), union)))
                    {
                        // Each region gives its outer outline and holes as one set of paths.
                        var pocket = Clip.Paths(region);
                        // Regions under 0.05 mm² are ignored.
                        if (Clip.Area(pocket) < 0.05)
                        {
                            continue;
                        }
                        // The pocket belongs to the part its ring overlaps most.
                        var ring = Clip.Offset(pocket, 0.3, false);
                        // The ring is the pocket grown by 0.3 mm, and the part whose section
                        // overlaps it most gets the fill.
                        var part = px.OrderByDescending(kv => Clip.Area(Clip.Intersect(ring, kv.Value)))
                            .First().Key;
                        // The first try extrudes the pocket as it is. The second opens it by 0.03
                        // mm to drop slivers and simplifies it at 0.005 mm before extruding again.
                        var piece = Closed(new[] { new StepCell(pocket, z0, z1) })
                            ?? Closed(new[] { new StepCell(Clipper.SimplifyPaths(
                                Clip.Offset(Clip.Offset(pocket, -0.03, true), 0.03, true), 0.005), z0, z1) });
                        // An unfilled slot is only reported; the run goes on.
                        if (piece == null)
                        {
                            res.Warnings.Add(string.Create(IC, $"{md.Names[part]}: an old slot at z {z0:F2} could not be filled cleanly; left open"));
                            // When this environment variable names a directory, the failed outline
                            // and its Z range are saved there as JSON.
                            var dir = Environment.GetEnvironmentVariable("CYTAREN_STRINGS_DUMP");
                            if (!string.IsNullOrEmpty(dir))
                            {
                                Directory.CreateDirectory(dir);
                                File.WriteAllText(Path.Combine(dir, string.Create(IC, $"fill_{z0:F3}_{res.Warnings.Count}.json")),
                                    System.Text.Json.JsonSerializer.Serialize(new[]
                                    {
                                        new { zlo = z0, zhi = z1, loop = pocket.Select(pp => pp.Select(q => new[] { q.x, q.y })) },
                                    }));
                            }
                        }
                        else
                        {
                            fills[part].Add(piece);
                            res.SlotsFilled++;
                        }
                    }
                }
                // Only parts that received at least one fill get a new part.
                var keep = both.Where(k => fills[k].Count > 0).ToList();
                foreach (var k in keep)
                {
                    // The merged fills are moved into the reference object's frame. Write gives
                    // new parts an identity component transform, so Local must already be in
                    // object coordinates.
                    var np = new NewPart
                    {
                        Name = "slot fill - " + md.Names[k],
                        Local = Mesh.Merge(fills[k]).Transformed(StringPipeline.Invert(md.Ref.ItemM)),
                    };
                    // Keys in both come from the reference's parts, so the index finds the
                    // matching component in every copy.
                    var idx = md.RefKeys.IndexOf(k);
                    foreach (var o in new[] { md.Ref }.Concat(md.Copies))
                    {
                        // Each object's fill colour is computed from that object's own component
                        // and paint.
                        np.Extruder[o.Id] = FillFilament(md, o, idx, oldBands);
                    }
                    newParts.Add(np);
                }
                log($"existing strings: {res.OldLevels} levels removed; {res.SlotsFilled} slot fills in {keep.Count} part(s)");
            }

            // ---------------------------------------------------------------- the strings

            var zFrom = job.ZFrom ?? (inv.ZLo + Math.Max(1.5, job.Spacing / 2));
            // By default levels start and stop at least 1.5 mm, or half a spacing, inside the
            // usable height. Example: ZLo 10 and spacing 8 give zFrom 14.
            var zTo = job.ZTo ?? (inv.ZHi - Math.Max(1.5, job.Spacing / 2));
            // The largest XY box diagonal of any part; the ray length passed to Layout is twice
            // this plus 50, so every ray leaves every section.
            double z0x = 0;
            foreach (var k in both)
            {
                md.World[k].BBox(out var lo, out var hi);
                z0x = Math.Max(z0x, Math.Sqrt((hi[0] - lo[0]) * (hi[0] - lo[0]) + (hi[1] - lo[1]) * (hi[1] - lo[1])));
            }

            var strings = new List<Mesh>();
            var prisms = new List<PocketPrism>();
            var level = 0;
            var targets = new List<double>();
            // Targets run from zFrom to zTo inclusive, with a 1e-9 tolerance so rounding in the
            // sum does not drop the last one.
            for (var zd = zFrom; zd <= zTo + 1e-9; zd += job.Spacing)
            {
                targets.Add(zd);
            }
            foreach (var target in targets)
            {
                // Cancellation is checked once per level.
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(0.12 + 0.33 * level / Math.Max(1, targets.Count), string.Create(IC, $"laying out strings at z {target:F1}"));
                var zd = target;
                // A target within 0.5 mm of an old band moves up 0.25 mm at a time, at most ten
                // times (2.5 mm in all).
                for (var k = 0; k < 10 && oldBands.Any(b => zd + 0.5 > b.Item1 && zd - 0.5 < b.Item2); k++)
                {
                    zd += 0.25;
                }
                // A band near this height that holds one plane of every layer height.
                var band = FindBand(zd, heights, res.FirstLayer);
                // Without a suitable band the level is skipped with a warning, and the level
                // counter does not advance.
                if (band == null)
                {
                    res.Warnings.Add(string.Create(IC, $"no band at z {zd:F2} holds one plane of every layer height; level skipped"));
                    continue;
                }
                // Both sides are sectioned at the band's middle height.
                var mid = (band.Lo + band.Hi) / 2;
                var susUnion = Clip.Union(new PathsD(susAll.SelectMany(k => Section.At(md.World[k], mid))), null);
                var fUnion = Clip.Union(new PathsD(fAll.SelectMany(k => Section.At(md.World[k], mid))), null);
                // If either side is absent at this height, the level is skipped silently.
                if (Clip.Area(susUnion) <= 0 || Clip.Area(fUnion) <= 0)
                {
                    continue;
                }

                var lvl = new GeneratedLevel { BandLo = band.Lo, BandHi = band.Hi, Planes = band.Planes, Shortest = 1e9 };
                // Layout gets the level index so that the twist advances per level; the counter
                // advances even when no string fits.
                var made = Layout(susUnion, fUnion, job, res.StrandWidth, level, z0x * 2 + 50, lvl);
                level++;
                if (made.Count == 0)
                {
                    res.Warnings.Add(string.Create(IC, $"z {zd:F2}: no string fits"));
                    continue;
                }
                // lvl was filled in by Layout with counts and span lengths.
                res.Levels.Add(lvl);
                // Strips that overlap are joined before extrusion, so the sheet is one outline.
                var laid = Clip.Union(new PathsD(made.SelectMany(p => p)), null);
                // Each sheet is a solid between the band's limits; a sheet that will not close
                // stops the whole run.
                var sheet = Closed(new[] { new StepCell(laid, band.Lo, band.Hi) })
                    ?? throw new InvalidOperationException(string.Create(IC, $"the strings at z {band.Lo:F2} do not close into a solid"));
                strings.Add(sheet);
                foreach (var p in made)
                {
                    // Each strip is one rectangle, so its offset by the clearance is one path, and
                    // poly[0] is the whole outline.
                    var poly = job.Clearance > 0 ? Clip.Offset(p, job.Clearance, false) : p;
                    // The prism removes material exactly in the band's height range.
                    prisms.Add(new PocketPrism
                    {
                        Poly = Ccw(poly[0]).ToArray(),
                        Z0 = band.Lo, Z1 = band.Hi,
                    });
                }
                // The log shows the band, its planes, the strand count, the shortest and longest
                // free spans, and how many strands were rejected.
                log(string.Create(IC, $"z {band.Lo:F3}-{band.Hi:F3} (planes {string.Join("/", band.Planes.Select(p => p.ToString("0.00", IC)))}): {lvl.Strands} strings, {lvl.Shortest:F0}-{lvl.Longest:F0} mm in the air{(lvl.Rejected > 0 ? ", " + lvl.Rejected.ToString() + " left out" : "")}"));
            }
            // A run with no level at all fails instead of writing an unchanged project.
            if (res.Levels.Count == 0)
            {
                throw new InvalidOperationException("no string level could be laid out: check the height range, spacing and span limits");
            }

            // ---------------------------------------------------------------- cut the slots

            var newMeshes = new Dictionary<string, Mesh>();
            // ti counts every mesh visited, so progress moves on even past meshes that need no
            // cut.
            var ti = 0;
            var pn = 0;
            // Cancellation is checked once per mesh.
            foreach (var k in others)
            {
                ct.ThrowIfCancellationRequested();
                ti++;
                md.World[k].BBox(out var lo, out var hi);
                // Only prisms whose bounding box meets the mesh's box in Z, X and Y are handed to
                // Pockets.Cut.
                var near = prisms.Where(p => p.Z1 > lo[2] && p.Z0 < hi[2])
                    .Where(p => p.Poly.Max(v => v.x) > lo[0] && p.Poly.Min(v => v.x) < hi[0])
                    .Where(p => p.Poly.Max(v => v.y) > lo[1] && p.Poly.Min(v => v.y) < hi[1])
                    .ToList();
                if (near.Count == 0)
                {
                    continue;
                }
                progress?.Invoke(0.45 + 0.4 * ti / others.Count, "cutting slots in " + md.Names[k]);
                var t0 = System.Diagnostics.Stopwatch.StartNew();
                // When this variable names a directory, the mesh and its prisms are saved there
                // before cutting.
                var dump = Environment.GetEnvironmentVariable("CYTAREN_POCKETS_DUMP");
                if (!string.IsNullOrEmpty(dump))
                {
                    DumpPockets(dump, md.Names[k], md.World[k], near);
                }
                // pn reports how many pockets were actually cut; with none, the mesh is left as it
                // was.
                var res2 = Pockets.Cut(md.World[k], near, out pn);
                if (pn == 0)
                {
                    continue;
                }
                // More bad edges after the cut than before it is reported, not acted on.
                var defsIn = md.World[k].OpenEdges() + md.World[k].NonManifoldEdges();
                var defsOut = res2.OpenEdges() + res2.NonManifoldEdges();
                if (defsOut > defsIn)
                {
                    res.Warnings.Add(string.Create(IC, $"{md.Names[k]}: {defsOut} bad edges after cutting its slots (was {defsIn})"));
                }
                // SlotsCut sums the pockets over all meshes, copies included.
                res.SlotsCut += pn;
                newMeshes[k] = res2;
                log(string.Create(IC, $"  {md.Names[k]}: {pn} slot(s), {md.World[k].NT:N0} -> {res2.NT:N0} triangles, {t0.Elapsed.TotalSeconds:F1} s"));
            }
            res.MeshesChanged = newMeshes.Count;

            // All sheets are merged into one mesh, which must be watertight before anything is
            // written.
            var allSheets = Mesh.Merge(strings);
            res.StringTriangles = allSheets.NT;
            if (allSheets.OpenEdges() != 0 || allSheets.NonManifoldEdges() != 0)
            {
                throw new InvalidOperationException("the generated strings are not watertight");
            }

            // ---------------------------------------------------------------- write

            progress?.Invoke(0.9, "writing " + Path.GetFileName(job.OutputPath));
            // Everything goes back into its own plate's frame.
            var newMd = new Dictionary<string, Mesh>();
            // Each rewritten mesh goes back into its own file's frame through the inverse of the
            // transform Index gave it.
            foreach (var kv in newMeshes.Where(kv => kv.Key != FrameKey))
            {
                newMd[kv.Key] = kv.Value.Transformed(StringPipeline.Invert(md.ToWorld[kv.Key]));
            }
            // The frame, in its own color if one was given, else the color of the object itself.
            if (res.Frame != null)
            {
                // The frame is taken with its slots when it was cut, else as BuildFrame made it.
                var fm = newMeshes.TryGetValue(FrameKey, out var v) ? v : md.World[FrameKey];
                var frameExtruder = new Dictionary<string, int>();
                foreach (var o in new[] { md.Ref }.Concat(md.Copies))
                {
                    // A positive FrameFilament wins; otherwise each object's own extruder is used,
                    // and 1 when it has none.
                    frameExtruder[o.Id] = job.FrameFilament > 0 ? job.FrameFilament : ObjectFilament(o);
                }
                // Placed first in the list, the frame gets the first new object id in Write.
                newParts.Insert(0, new NewPart
                {
                    Name = "frame",
                    Local = fm.Transformed(StringPipeline.Invert(md.Ref.ItemM)),
                    Extruder = frameExtruder,
                });
            }
            // Existing strings are replaced in place, in their own file's frame, rather than added
            // as a part.
            if (strKey != null)
            {
                newMd[strKey] = allSheets.Transformed(StringPipeline.Invert(md.ToWorld[strKey]));
            }
            else
            {
                // Without existing strings, a new "strings" part is added in the reference's
                // frame, with the job's filament or 1.
                res.NewPart = true;
                var np = new NewPart
                {
                    Name = "strings",
                    Local = allSheets.Transformed(StringPipeline.Invert(md.Ref.ItemM)),
                };
                foreach (var o in new[] { md.Ref }.Concat(md.Copies))
                {
                    np.Extruder[o.Id] = job.Filament > 0 ? job.Filament : 1;
                }
                newParts.Add(np);
            }
            // Write copies the source archive, not the staging directory, editing only the entries
            // it has to.
            Write(md, job.SourcePath, job.OutputPath, newMd, newParts);

            // The full path is reported so the caller can find the output whatever the working
            // directory.
            res.OutputPath = Path.GetFullPath(job.OutputPath);
            res.Notes.Add(string.Create(IC, $"{res.Strands} strings on {res.Levels.Count} levels; each prints as one bead at {string.Join(" and ", heights.Select(h => h.ToString("0.00", IC)))} mm (first layer {res.FirstLayer:0.00} mm)"));
            if (res.Frame != null)
            {
                var f = res.Frame;
                // Hexagon and square frames stand on a flat side; other shapes stand on a foot.
                res.Notes.Add(string.Create(IC, $"{f.Shape} frame {f.Width:F0} x {f.Depth:F0} mm round the model, {f.Z1 - f.Z0:F0} mm tall: stand the print up on its {(f.Shape is "hexagon" or "square" ? "flat side" : "flat foot")} once it is off the plate"));
            }
            if (res.SlotsFilled > 0)
            {
                res.Notes.Add($"{res.SlotsFilled} old string slots filled by 'slot fill' parts in the color of the part around them");
            }
            // ForStrings returns null when the project already has the settings the strings need,
            // and a fixed note is used then.
            res.Notes.Add(ProjectSettings.ForStrings(res.OutputPath, true)
                ?? "the project already prints walls with Arachne and no supports, which the strings need");
            progress?.Invoke(1, "done");
            log("wrote " + res.OutputPath);
            return res;
        }
        finally
        {
            // The staging directory is removed whether the run succeeds, fails or is cancelled.
            StringPipeline.Cleanup(md.Stage);
        }
    }

    // A closed, manifold solid from these cells, built with ever longer runs until one closes;
    // null when none does.
    private static Mesh? Closed(IList<StepCell> cells)
    {
        // Longer run limits are tried only after shorter ones fail to give a closed solid.
        foreach (var runMax in new[] { 10, 20, 40 })
        {
            var m = Stepped.Build(cells, runMax);
            // A result counts only when it has triangles and no open or non-manifold edges.
            if (m.NT > 0 && m.OpenEdges() == 0 && m.NonManifoldEdges() == 0)
            {
                return m;
            }
        }
        return null;
    }

    private static void DumpPockets(string dir, string name, Mesh m, List<PocketPrism> prisms)
    {
        // The dump directory is created when it does not exist.
        Directory.CreateDirectory(dir);
        // Characters other than letters, digits, '_', '.' and '-' in the part name become '_', so
        // any name gives a usable file name.
        var path = Path.Combine(dir, Regex.Replace(name, "[^A-Za-z0-9_.-]", "_"));
        // The counts come first, then the raw vertex and triangle arrays, each value written in
        // its element type's binary form.
        using (var w = new BinaryWriter(File.Create(path + ".mesh")))
        {
            w.Write(m.NV);
            w.Write(m.NT);
            foreach (var v in m.V) { w.Write(v); }
            foreach (var t in m.T) { w.Write(t); }
        }
        File.WriteAllText(path + ".prisms.json", System.Text.Json.JsonSerializer.Serialize(
            prisms.Select(p => new { z0 = p.Z0, z1 = p.Z1, loop = p.Poly.Select(q => new[] { q.x, q.y }) })));
    }

    private static List<string> AllSolids(Model md)
    {
        // The strings part is excluded only when the reference object uses it, as in Classify.
        var sk = md.Strings != null && md.Strings.UsedBy.Contains(md.Ref.Id) ? md.Strings.Key : null;
        return md.RefKeys.Where(k => k != sk).Distinct().ToList();
    }

    private static int ObjectFilament(SrcObject o)
    {
        // A missing, unparsable or non-positive extruder value falls back to 1.
        return o.Extruder != null && int.TryParse(o.Extruder, NumberStyles.Integer, IC, out var x) && x > 0 ? x : 1;
    }

    /// <summary>
    /// A closed frame round the suspended parts, from the plate (or the model's lowest point, if
    /// that is lower) up to the model's highest point.
    /// </summary>
    private static FrameInfo BuildFrame(Model md, List<string> sus, GenerateJob job, GenerateResult res, Action<string>? log)
    {
        // Outline gives the 2D footprint of the frame round the hanging meshes and fills info with
        // its size and shape.
        var buf = SuspendFrame.Outline(sus.Select(k => md.World[k]), job.FrameShape, job.FrameGap,
            job.FrameWall, job.FrameFoot, job.FrameLoopMm, out var info);
        // The hanging parts' combined Z range sets the frame's height.
        var zlo = double.MaxValue; var zhi = double.MinValue;
        foreach (var k in sus)
        {
            StringPipeline.ZRange(md.World[k], out var a, out var b);
            zlo = Math.Min(zlo, a); zhi = Math.Max(zhi, b);
        }
        // The frame starts on the plate, or lower if the model reaches below it.
        info.Z0 = Math.Min(0, zlo);
        info.Z1 = zhi;
        // Frames under 3 mm tall are refused.
        if (info.Z1 - info.Z0 < 3)
        {
            throw new InvalidOperationException("the model is too flat to hang in a frame (under 3 mm tall)");
        }
        // The footprint is extruded into a closed solid; failure stops the run.
        var mesh = Closed(new[] { new StepCell(buf, info.Z0, info.Z1) })
            ?? throw new InvalidOperationException("the frame did not close into a solid");
        // Storing the frame in World under FrameKey lets the rest of Run treat it like any other
        // part.
        md.World[FrameKey] = mesh;
        md.Names[FrameKey] = "frame";

        // The bed: 330 x 320 mm unless the project gives its printable area.
        var bedW = 330.0; var bedD = 320.0;
        // printable_area is read as "XxY" pairs; with three or more points, the bed size is the
        // extent of their X and Y. Example: 0x0, 256x0, 256x256, 0x256 gives a 256 × 256 mm bed.
        var pa = StringPipeline.ProjectString(md.Stage, "printable_area");
        if (pa != null)
        {
            var pts = Regex.Matches(pa, @"(-?[\d.]+)x(-?[\d.]+)").Cast<Match>()
                .Select(m => new[] { double.Parse(m.Groups[1].Value, IC), double.Parse(m.Groups[2].Value, IC) }).ToList();
            if (pts.Count >= 3)
            {
                bedW = pts.Max(n => n[0]) - pts.Min(n => n[0]);
                bedD = pts.Max(n => n[1]) - pts.Min(n => n[1]);
            }
        }
        // Overhang measures how far the frame's box passes the bed edges at its current place.
        var over = SuspendFrame.Overhang(info.X0, info.Y0, info.X1, info.Y1, bedW, bedD);
        // A frame bigger than the bed takes precedence; the overhang warning is given only when
        // the frame fits.
        if (info.Width > bedW || info.Depth > bedD)
        {
            res.Warnings.Add(string.Create(IC, $"the frame is {info.Width:F0} x {info.Depth:F0} mm, bigger than the {bedW:F0} x {bedD:F0} mm bed: scale the model down or use a smaller gap, wall or the contour shape"));
        }
        else if (over > 0.01)
        {
            res.Warnings.Add(string.Create(IC, $"the frame reaches {over:F1} mm past the edge of its plate: move the object in Bambu Studio before slicing"));
        }

        log?.Invoke(string.Create(IC, $"frame: {info.Shape}, {info.Width:F0} x {info.Depth:F0} mm, {info.Z1 - info.Z0:F0} mm tall, round a model {2 * info.ModelRadius:F0} mm across ({mesh.NT:N0} triangles)"));
        if (info.LoopHole > 0)
        {
            log?.Invoke(string.Create(IC, $"  hanging loop on top: a {info.LoopHole:F1} mm hole, front to back once it stands"));
        }
        // Without the upright turn, a model over 1.2 times taller in Z than deep in Y gets a note
        // that it would hang on its side.
        if (!job.Upright)
        {
            double zymin = double.MaxValue, zymax = double.MinValue;
            foreach (var k in sus)
            {
                md.World[k].BBox(out var lo, out var hi);
                zymin = Math.Min(zymin, lo[1]); zymax = Math.Max(zymax, hi[1]);
            }
            if (zhi - zlo > 1.2 * (zymax - zymin))
            {
                res.Notes.Add("the model stands upright on the plate, so stood up on the frame's foot it hangs on its side - 'Hang it upright' (--upright) turns it onto its back first so it hangs upright");
            }
        }
        return info;
    }

    /// <summary>The path's points, counterclockwise.</summary>
    private static List<PointD> Ccw(PathD p)
    {
        // A negative Clipper area means clockwise, so those points are reversed.
        var pts = p.ToList();
        if (Clipper.Area(p) < 0)
        {
            pts.Reverse();
        }
        return pts;
    }

    /// <summary>
    /// The filament a slot fill gets: the most common paint of the part's triangles within the
    /// old string bands, unpainted ones counting as the part's (else the object's) filament.
    /// </summary>
    private static int FillFilament(Model md, SrcObject o, int index, List<Tuple<double, double>> bands)
    {
        // The component at the same index in this object, so copies use their own mesh and paint.
        var c = o.Comps[index];
        var k = KeyOf(c);
        var m = md.World[k];
        // The fallback is the part's extruder, then the object's, then 1; only positive parsed
        // values count.
        var fallback = o.Parts.TryGetValue(c.ObjectId, out var part) && part.Get("extruder") != null
            && int.TryParse(part.Get("extruder"), NumberStyles.Integer, IC, out var fe) && fe > 0
            ? fe
            : o.Extruder != null && int.TryParse(o.Extruder, NumberStyles.Integer, IC, out var fo) && fo > 0 ? fo : 1;
        // Counts per filament number of the triangles near old bands.
        var counts = new Dictionary<int, double>();
        for (var t = 0; t < m.NT; t++)
        {
            // A triangle's height is the mean Z of its three vertices, from V laid out as x, y, z
            // per vertex.
            var zc = (m.V[3 * m.T[3 * t] + 2] + m.V[3 * m.T[3 * t + 1] + 2] + m.V[3 * m.T[3 * t + 2] + 2]) / 3;
            // Only triangles within 0.4 mm of an old band vote.
            if (!bands.Any(b => zc > b.Item1 - 0.4 && zc < b.Item2 + 0.4))
            {
                continue;
            }
            // Register pads P to NT entries, so every triangle has a paint entry; a dominant value
            // of zero or less means unpainted and takes the fallback.
            var e = m.P.Count == m.NT ? Paint.Dominant(m.P[t]) : 0;
            if (e <= 0) { e = fallback; }
            counts[e] = counts.TryGetValue(e, out var n) ? n + 1 : 1;
        }
        // The most common filament wins, the first one counted on a tie; with no votes the
        // fallback is used.
        return counts.Count > 0 ? counts.OrderByDescending(kv => kv.Value).First().Key : fallback;
    }

    private static string CounterpartOf(Model md, string key)
    {
        // A reference key maps to itself.
        if (md.RefKeys.Contains(key))
        {
            return key;
        }
        // A copy's key maps to the reference key at the same component index; a key found nowhere
        // is returned unchanged.
        foreach (var o in md.Copies)
        {
            for (var i = 0; i < o.Comps.Count; i++)
            {
                if (KeyOf(o.Comps[i]) == key)
                {
                    return md.RefKeys[i];
                }
            }
        }
        return key;
    }

    /// <summary>
    /// A band round z, tried as given and then nudged by up to 0.4 mm either way in 0.02 mm steps.
    /// </summary>
    private static StringBands.Band? FindBand(double z, IList<double> heights, double first)
    {
        // Offsets are tried nearest first: z, z+0.02, z−0.02, and so on up to ±0.4 mm.
        for (var k = 0; k <= 20; k++)
        {
            foreach (var off in new[] { 1, -1 })
            {
                var t = z + off * k * 0.02;
                // Each try asks StringBands for a band in a 0.21 mm window centred on t; the first
                // band found is used.
                var b = StringBands.Choose(t - 0.105, t + 0.105, heights, first);
                if (b != null) return b;
            }
        }
        return null;
    }

    /// <summary>
    /// The strings of one level: along each line and its opposite, a straight strand from the
    /// hanging model's outer edge to the frame's wall, embedded at both ends.
    /// </summary>
    private static List<PathsD> Layout(PathsD susp, PathsD frame, GenerateJob job, double width,
        int level, double reach, GeneratedLevel lv)
    {
        // Every ray starts from the centroid of the hanging section.
        var hub = Centroid(susp);
        var made = new List<PathsD>();
        // A strand's free length must miss both the model and the frame.
        var avoid = Clip.Union(susp, frame);
        for (var line = 0; line < job.Lines; line++)
        {
            for (var which = 0; which < 2; which++)
            {
                var theta = (job.StartAngle + level * job.Twist + (double)line * 180 / job.Lines
                    + which * 180) * Math.PI / 180;
                var d = new PointD(Math.Cos(theta), Math.Sin(theta));
                // Both lists hold the distances along the ray where it is inside each region.
                var runs = Inside(susp, hub, d, reach);
                var skins = Inside(frame, hub, d, reach);
                // NaN marks "no pair found"; top0 and top1 become the outer and inner ends of the
                // model span, botX0 and botX1 the near and far sides of the frame wall.
                double top0 = double.NaN, top1 = 0, botX0 = double.NaN, botX1 = 0;
                foreach (var skin in skins)
                {
                    // The last span of the model before the first frame span that has one.
                    var pre = runs.Where(r => r.Item2 <= skin.Item1 + 1e-6).ToList();
                    // A frame span with no model span ending before it cannot anchor a strand from
                    // this hub.
                    if (pre.Count == 0)
                    {
                        continue;
                    }
                    // The model span that ends last before the wall gives the model's outer edge
                    // on this ray.
                    var run = pre.OrderBy(r => r.Item2).Last();
                    top0 = run.Item2; top1 = run.Item1;
                    botX0 = skin.Item1; botX1 = skin.Item2;
                    break;
                }
                // A value is not equal to itself only when it is NaN, so this tests whether no
                // pair was found.
                if (botX0 != botX0 || top0 != top0)
                {
                    lv.Rejected++;
                    continue;
                }
                // The free span is the gap between the model's edge and the frame's wall.
                var len = botX0 - top0;
                if (len < job.MinSpan || len > job.MaxSpan)
                {
                    lv.Rejected++;
                    continue;
                }
                // The embedding is capped at the wall's thickness along the ray less 0.8 mm.
                // Example: Embed 2 and a 2.5 mm wall give e1 = 1.7.
                var e1 = Math.Min(job.Embed, botX1 - botX0 - 0.8); // into the frame's wall
                var e0 = Math.Min(job.Embed, top0 - top1 - 0.8);
                // Anchors shorter than 0.6 mm at either end reject the strand.
                if (e1 < 0.6 || e0 < 0.6)
                {
                    lv.Rejected++;
                    continue;
                }
                // The strand's free length must clear both the model and the frame.
                var col = Rect(hub, d, top0 + 0.6, botX0 - 0.6, width / 2 + 0.3);
                // The test strip starts and stops 0.6 mm short of both ends and is 0.3 mm wider on
                // each side than the strand; any overlap over 0.001 mm² rejects it.
                if (Clip.Area(Clip.Intersect(col, avoid)) > 1e-3)
                {
                    lv.Rejected++;
                    continue;
                }

                // The strand runs from e0 inside the model to e1 inside the wall.
                made.Add(Rect(hub, d, top0 - e0, botX0 + e1, width / 2));
                lv.Strands++;
                lv.Shortest = Math.Min(lv.Shortest, len);
                lv.Longest = Math.Max(lv.Longest, len);
            }
        }
        return made;
    }

    /// <summary>
    /// The spans of a ray from the hub that lie inside the region, as distances from the hub,
    /// sorted and merged where they touch.
    /// </summary>
    private static List<Tuple<double, double>> Inside(PathsD region, PointD hub, PointD d, double reach)
    {
        // ClipperD works to three decimal places, i.e. 0.001 mm.
        var c = new ClipperD(3);
        // The ray is an open path from the hub to reach along d.
        c.AddOpenSubject(new PathD { hub, new PointD(hub.x + d.x * reach, hub.y + d.y * reach) });
        c.AddClip(region);
        var segs = new PathsD();
        // The pieces of the open path that lie inside the region are returned in segs.
        c.Execute(ClipType.Intersection, FillRule.NonZero, new PathsD(), segs);
        var spans = new List<Tuple<double, double>>();
        foreach (var p in segs)
        {
            if (p.Count >= 2)
            {
                // Projecting the ends onto d turns each piece into a pair of distances from the
                // hub.
                var t0 = (p[0].x - hub.x) * d.x + (p[0].y - hub.y) * d.y;
                var t1 = (p[p.Count - 1].x - hub.x) * d.x + (p[p.Count - 1].y - hub.y) * d.y;
                spans.Add(Tuple.Create(Math.Min(t0, t1), Math.Max(t0, t1)));
            }
        }
        // After sorting by start, spans that overlap or come within 1e-4 of each other are merged.
        spans.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var merged = new List<Tuple<double, double>>();
        foreach (var s in spans)
        {
            if (merged.Count > 0 && s.Item1 <= merged[merged.Count - 1].Item2 + 1e-4)
            {
                merged[merged.Count - 1] = Tuple.Create(merged[merged.Count - 1].Item1, Math.Max(merged[merged.Count - 1].Item2, s.Item2));
            }
            else
            {
                merged.Add(s);
            }
        }
        return merged;
    }

    private static PathsD Rect(PointD hub, PointD d, double t0, double t1, double half)
    {
        // u is d turned 90° counterclockwise, the strip's sideways direction.
        var u = new PointD(-d.y, d.x);
        PointD P(double t, double s) => new(hub.x + d.x * t + u.x * s, hub.y + d.y * t + u.y * s);
        // The corners in this order, with t1 > t0, run counterclockwise.
        return new PathsD { new PathD { P(t0, -half), P(t1, -half), P(t1, half), P(t0, half) } };
    }

    private static PointD Centroid(PathsD region)
    {
        // Shoelace sums over every path; holes of the opposite orientation subtract from the area
        // and the moments.
        double a = 0, cx = 0, cy = 0;
        foreach (var p in region)
        {
            for (var i = 0; i < p.Count; i++)
            {
                var q = p[i]; var r = p[(i + 1) % p.Count];
                var cr = q.x * r.y - r.x * q.y;
                a += cr; cx += (q.x + r.x) * cr; cy += (q.y + r.y) * cr;
            }
        }
        // For a region of zero area the first point stands in for the centroid.
        return Math.Abs(a) < 1e-12 ? region[0][0] : new PointD(cx / (3 * a), cy / (3 * a));
    }

    // ---------------------------------------------------------------- writing

    private static void Write(Model md, string src, string dst,
        Dictionary<string, Mesh> meshes, List<NewPart> newParts)
    {
        // The rewritten meshes, grouped by the model file they live in.
        var byPath = meshes.GroupBy(kv => kv.Key.Substring(0, kv.Key.LastIndexOf(':')))
            .ToDictionary(g => g.Key, g => g.ToList());
        // The face count of each rewritten object's mesh as staged, which FixCounts updates to the
        // new count.
        var newFaces = meshes.Keys.ToDictionary(k => k,
            k => Project.GetMesh(md.Stage, new Component
            {
                Path = k.Substring(0, k.LastIndexOf(':')),
                ObjectId = k.Substring(k.LastIndexOf(':') + 1),
            }).NT);
        // New objects are added to the file of the reference's first component.
        var defPath = md.Ref.Comps[0].Path;
        var newObjIds = new List<string>();
        if (newParts.Count > 0)
        {
            // New ids start one past the highest object id in any .model file under the staging 3D
            // folder. Example: highest 7 and two new parts give 8 and 9.
            var nextId = 0;
            foreach (var p in Directory.GetFiles(Path.Combine(md.Stage, "3D"), "*.model", SearchOption.AllDirectories))
            {
                foreach (Match m in Regex.Matches(File.ReadAllText(p), @"<object\s[^>]*\bid=""(\d+)"""))
                {
                    nextId = Math.Max(nextId, int.Parse(m.Groups[1].Value, IC));
                }
            }
            for (var i = 0; i < newParts.Count; i++)
            {
                newObjIds.Add((nextId + 1 + i).ToString(IC));
            }
        }
        // Every new part is attached to the reference and to each copy.
        var addTo = new[] { md.Ref }.Concat(md.Copies).ToList();

        // The archive is written under a temporary name and only replaces dst once it is complete.
        var tmp = dst + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst))!);
        using (var inZip = ZipFile.OpenRead(src))
        using (var ms = File.Create(tmp))
        using (var outZip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            // Entries keep their order, names and times.
            foreach (var e in inZip.Entries)
            {
                var ne = outZip.CreateEntry(e.FullName, CompressionLevel.Optimal);
                ne.LastWriteTime = e.LastWriteTime;
                using var src2 = e.Open();
                using var dst2 = ne.Open();
                // Edited entries are mesh files with changes, model_settings.config always, and,
                // when parts are added or objects turned, the default model file and
                // 3D/3dmodel.model; all others are copied byte for byte.
                if (!byPath.ContainsKey(e.FullName) && e.FullName != "Metadata/model_settings.config"
                    && !((newParts.Count > 0 || md.NewItemM.Count > 0) && (e.FullName == defPath || e.FullName == "3D/3dmodel.model")))
                {
                    src2.CopyTo(dst2);
                    continue;
                }
                // The entry is read as UTF-8 text and written back below as UTF-8 without a byte
                // order mark.
                var xml = new StreamReader(src2, System.Text.Encoding.UTF8).ReadToEnd();
                if (byPath.TryGetValue(e.FullName, out var objs))
                {
                    foreach (var kv in objs)
                    {
                        // The object id is the part of the key after its last colon.
                        xml = StringPipeline.ReplaceMesh(xml, kv.Key.Substring(kv.Key.LastIndexOf(':') + 1), kv.Value);
                    }
                }
                if (newParts.Count > 0 && e.FullName == defPath)
                {
                    var newObjs = new System.Text.StringBuilder();
                    // Only the mesh element of each new object's wrapper is kept.
                    for (var i = 0; i < newParts.Count; i++)
                    {
                        // ReplaceMesh fills a throwaway wrapper so the new mesh comes out in the
                        // project's own XML form.
                        var wrap = StringPipeline.ReplaceMesh(
                            "<object id=\"" + newObjIds[i] + "\"><mesh></mesh></object>", newObjIds[i], newParts[i].Local);
                        var mesh = wrap.Substring(wrap.IndexOf("<mesh>", StringComparison.Ordinal),
                            wrap.IndexOf("</mesh>", StringComparison.Ordinal) + 7 - wrap.IndexOf("<mesh>", StringComparison.Ordinal));
                        newObjs.Append("  <object id=\"").Append(newObjIds[i]).Append("\" type=\"model\">\n   ")
                            .Append(mesh).Append("\n  </object>\n");
                    }
                    // New objects go just before the last </resources>.
                    var t = xml.LastIndexOf("</resources>", StringComparison.Ordinal);
                    xml = xml.Substring(0, t) + newObjs + xml.Substring(t);
                }
                if (newParts.Count > 0 && e.FullName == "3D/3dmodel.model")
                {
                    // Each new object is referenced with an identity transform, since Local is
                    // already in object coordinates.
                    var items = new System.Text.StringBuilder();
                    foreach (var id in newObjIds)
                    {
                        items.Append("<component p:path=\"/").Append(defPath).Append("\" objectid=\"").Append(id)
                            .Append("\" transform=\"1 0 0 0 1 0 0 0 1 0 0 0\"/>");
                    }
                    foreach (var o in addTo)
                    {
                        // The new components go just before the first </components> after each
                        // object's opening tag.
                        var hit = Regex.Match(xml, @"<object\s[^>]*\bid=""" + Regex.Escape(o.Id) + @"""[^>]*>");
                        var k = xml.IndexOf("</components>", hit.Index, StringComparison.Ordinal);
                        xml = xml.Substring(0, k) + items + xml.Substring(k);
                    }
                }
                if (e.FullName == "3D/3dmodel.model")
                {
                    foreach (var kv in md.NewItemM)
                    {
                        // Each turned object's item transform is replaced with its new 12-value
                        // transform.
                        xml = Regex.Replace(xml,
                            @"(<item\s[^>]*\bobjectid=""" + Regex.Escape(kv.Key) + @"""[^>]*\btransform="")[^""]*("")",
                            m => m.Groups[1].Value + Matrix(kv.Value) + m.Groups[2].Value);
                    }
                }
                if (e.FullName == "Metadata/model_settings.config")
                {
                    foreach (var kv in md.NewItemM)
                    {
                        // Instance 0's assembly transform gets the same quarter turn through
                        // Turned.
                        xml = Regex.Replace(xml,
                            @"(<assemble_item\s+object_id=""" + Regex.Escape(kv.Key) + @"""\s+instance_id=""0""\s+transform="")([^""]*)("")",
                            m => m.Groups[1].Value + Turned(m.Groups[2].Value) + m.Groups[3].Value);
                    }
                    foreach (var kv in meshes)
                    {
                        // Face counts are corrected for each rewritten mesh, from the staged count
                        // to the new one.
                        xml = StringPipeline.FixCounts(xml, kv.Key.Substring(kv.Key.LastIndexOf(':') + 1),
                            newFaces[kv.Key], kv.Value.NT);
                    }
                    for (var i = 0; i < newParts.Count; i++)
                    {
                        foreach (var o in addTo)
                        {
                            // Each new part is listed under every object, with that object's
                            // filament.
                            xml = AddPart(xml, o.Id, newObjIds[i], newParts[i].Name,
                                newParts[i].Local.NT, newParts[i].Extruder[o.Id]);
                        }
                    }
                }
                var outBytes = new System.Text.UTF8Encoding(false).GetBytes(xml);
                dst2.Write(outBytes, 0, outBytes.Length);
            }
        }
        // An existing output file is deleted first, because File.Move does not overwrite here.
        if (File.Exists(dst))
        {
            File.Delete(dst);
        }
        File.Move(tmp, dst);
    }

    /// <summary>A transform as space-separated round-trip numbers.</summary>
    private static string Matrix(double[] m)
        => string.Join(" ", m.Select(v => v.ToString("R", IC)));

    private static string Turned(string transform)
    {
        // The transform is read as twelve numbers; any other count leaves the text unchanged.
        var v = transform.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, IC)).ToArray();
        if (v.Length != 12)
        {
            return transform;
        }
        // Only the rotation is turned, by the same quarter turn as TurnUpright; the original
        // translation is put back afterwards.
        var r = MeshInterchange.Mul(v, new double[] { 1, 0, 0, 0, 0, -1, 0, 1, 0, 0, 0, 0 });
        r[9] = v[9]; r[10] = v[10]; r[11] = v[11];
        return Matrix(r);
    }

    /// <summary>
    /// Add a part to an object's metadata in model_settings.config, so the new geometry loads as
    /// a separate, removable part with its own filament rather than fused into the host.
    /// </summary>
    private static string AddPart(string xml, string objectId, string partId, string name, int tris, int filament)
    {
        // The object must appear with exactly this tag; without it the XML is returned unchanged.
        var hit = Regex.Match(xml, @"<object id=""" + Regex.Escape(objectId) + @""">");
        if (!hit.Success)
        {
            return xml;
        }
        var k = xml.IndexOf("</object>", hit.Index, StringComparison.Ordinal);
        // The part gets an identity 4×4 matrix, its escaped name, its filament and its face count.
        var part = "    <part id=\"" + partId + "\" subtype=\"normal_part\">\n"
            + "      <metadata key=\"name\" value=\"" + System.Security.SecurityElement.Escape(name) + "\"/>\n"
            + "      <metadata key=\"matrix\" value=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\"/>\n"
            + "      <metadata key=\"extruder\" value=\"" + filament.ToString(IC) + "\"/>\n"
            + "      <mesh_stat face_count=\"" + tris.ToString(IC) + "\" edges_fixed=\"0\" degenerate_facets=\"0\" facets_removed=\"0\" facets_reversed=\"0\" backwards_edges=\"0\"/>\n"
            + "    </part>\n  ";
        xml = xml.Substring(0, k) + part + xml.Substring(k);

        // The first face_count metadata found after the object's tag is raised by the new part's
        // triangles.
        var fc = Regex.Match(xml.Substring(hit.Index), @"<metadata face_count=""(\d+)""/>");
        if (fc.Success)
        {
            var p = hit.Index + fc.Index;
            xml = xml.Substring(0, p) + "<metadata face_count=\"" + (long.Parse(fc.Groups[1].Value, IC) + tris).ToString(IC) + "\"/>" + xml.Substring(p + fc.Length);
        }
        return xml;
    }
}
