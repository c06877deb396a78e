/*
 * Turns one model into charm files ready to print. Run checks the job and loads the model, which
 * is either a plain mesh or the object of a 3MF project with the most triangles or a matching
 * name. It scales the model so its largest extent equals the asked size, then builds one charm per
 * name with BuildOne. BuildOne makes the plate, the optional raised name and the chain: it hands a
 * straight run of links to Strand, or grows a closed loop until its gap and threading checks pass.
 * The chain and name colours are appended to the model's filament colour list as extra slots. The
 * charms are packed in rows over as many beds as needed, and warnings and the smallest gap are
 * collected in the CharmRun.
 */
using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;
using Clipper2Lib;

namespace Cytaren.Ops;

/// <summary>
/// Charm maker. Takes a model, scales it to the size the user asked for and puts a
/// print-in-place chain on it: a plate with an optional name joins the model to a chain
/// whose links are all printed in one piece with the charm.
///
/// The charms of all the names are laid out in rows across the bed, and when one bed is
/// full the next file takes the rest.
/// </summary>
public static class CharmPipeline
{
    public static CharmRun Run(CharmJob job, Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        // Shared static state in PaintRefs and Solid is reset before any mesh is loaded or solid
        // is built.
        Core.PaintRefs.Reset();
        Core.Solid.ResetSources();
        string input = Path.GetFullPath(job.InputPath);
        if (!File.Exists(input)) throw new FileNotFoundException("not found: " + input);
        if (string.IsNullOrWhiteSpace(job.DonorPath) || !File.Exists(job.DonorPath!))
            throw new ArgumentException("a donor project (--donor) gives the printer and its settings");
        // The negated comparisons make a NaN size fail too, while exactly 10 and 200 pass.
        if (!(job.SizeMm >= 10) || !(job.SizeMm <= 200)) throw new ArgumentException("a charm 10 to 200 mm wide");

        var run = new CharmRun();
        string outPath = string.IsNullOrWhiteSpace(job.OutputPath)
            ? Path.Combine(Path.GetDirectoryName(input)!, Path.GetFileNameWithoutExtension(input) + " (charm).3mf")
            : Path.GetFullPath(job.OutputPath);
        var colors = new List<string>();
        var model = LoadModel(input, job, colors, log);
        Bounds(model.Select(p => p.m), out var lo, out var hi);

        // The largest extent of the bounding box becomes SizeMm. For example, a 40 x 20 x 5 model
        // with a size of 50 gets a scale of 1.25.
        double scale = job.SizeMm / Math.Max(hi[2] - lo[2], Math.Max(hi[0] - lo[0], hi[1] - lo[1]));
        double cx = (lo[0] + hi[0]) / 2, cy = (lo[1] + hi[1]) / 2;
        foreach (var (m, _) in model)
            for (int i = 0; i < m.NV; i++)
            {
                // Each vertex is centred on the box's middle in x and y, and z is shifted so the
                // lowest point sits at 0 before scaling.
                m.V[3 * i] = (m.V[3 * i] - cx) * scale;
                m.V[3 * i + 1] = (m.V[3 * i + 1] - cy) * scale;
                m.V[3 * i + 2] = (m.V[3 * i + 2] - lo[2]) * scale;
            }
        // The bounds are recomputed for the scaled model; the log, the height warning and the
        // fallback of topY use them.
        Bounds(model.Select(p => p.m), out lo, out hi);
        log(string.Format(IC, "charm: {0:F1} x {1:F1} x {2:F1} mm, {3} part(s)", hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2], model.Count));
        if (hi[2] - lo[2] > 0.6 * job.SizeMm)
            run.Warnings.Add(string.Format(IC, "the charm stands {0:F0} mm tall - a charm prints best lying flat", hi[2] - lo[2]));

        // Slots are 1-based, so with 4 filament colours the chain gets slot 5 and the name gets
        // slot 6.
        int chainSlot = colors.Count + 1;
        colors.Add(job.ChainColor);
        int textSlot = 0;
        if (job.Names.Count > 0)
        {
            textSlot = colors.Count + 1;
            colors.Add(job.TextColor);
        }
        // A single null stands for one charm without a name, so at least one charm is always
        // built.
        List<string?> names = job.Names.Count > 0 ? job.Names : new List<string?> { null };

        // The model is cut at z 0.3, and the highest point of that outline within 6 mm of x 0 (the
        // model's centre) sets where the plate joins. If no such point exists, the model's top y
        // is used.
        double topY = TopNear(Section.At(Mesh.Merge(model.Select(p => p.m)), 0.3), 0, 6, hi[1]);
        var band = new List<Pack.PackObj>();
        var charmPieces = new List<PieceRender.Piece>();
        double sc = job.LinkScale;
        // Every link dimension scales linearly with LinkScale, while Twist, Seg and Sec stay
        // fixed.
        var cc = new ChainCfg { A = 10 * sc, B = 8 * sc, Pitch = 14 * sc, Amp = 3.8 * sc, P = 2.5 * sc, Q = 1.4 * sc, Twist = 0.5, Seg = 72, Sec = 16 };

        foreach (var nm in names)
        {
            ct.ThrowIfCancellationRequested();
            band.Add(BuildOne(model, nm, job, cc, topY, chainSlot, textSlot, colors, run, log));
        }
        run.Charms = band.Count;

        // Lay the copies out as one arrangement, the way a plate full of one model sits.
        Bounds(band[0].Parts.Select(p => p.Mesh), out var blo, out var bhi);
        // Every charm gets the cell size of the first one, which is its box plus an 8 mm margin. A
        // 40 x 60 mm charm gives cells of 48 x 68, so 4 per row and 4 rows, for 16 per bed.
        double w = bhi[0] - blo[0] + 8, h = bhi[1] - blo[1] + 8;
        // Both counts are at least 1, so a charm bigger than the area still gets a bed of its own.
        int perRow = Math.Max(1, (int)(212 / w)), rows = Math.Max(1, (int)(300 / h));
        int perBed = perRow * rows;
        for (int b = 0; b * perBed < band.Count; b++)
        {
            ct.ThrowIfCancellationRequested();
            var bed = band.Skip(b * perBed).Take(perBed).ToList();
            charmPieces.Clear();
            for (int i = 0; i < bed.Count; i++)
            {
                int rr = i / perRow, cI = i % perRow;
                // Columns step right from x 110 and rows step down from y 310. The offset of -blo
                // + 4 puts each charm's box 4 mm inside its cell, which is half the margin.
                bed[i].T = new[] { 110 + cI * w - blo[0] + 4, 310 - (rr + 1) * h - blo[1] + 4, 0 };
                foreach (var q in bed[i].Parts)
                {
                    // The preview pieces use a translation-only transform: an identity 3x3 matrix
                    // followed by the bed offset T that WriteObjects also receives.
                    var m = q.Mesh.Transformed(new[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, bed[i].T[0], bed[i].T[1], bed[i].T[2] });
                    // Extruder 0 is mapped to the first colour, just like extruder 1.
                    charmPieces.Add(new PieceRender.Piece { M = m, C = PieceRender.Hex(colors[Math.Max(1, q.Extruder) - 1]) });
                }
            }
            // The second and later beds get " (2).3mf", " (3).3mf" and so on after the output
            // name.
            string file = b == 0 ? outPath
                : Path.Combine(Path.GetDirectoryName(outPath)!, Path.GetFileNameWithoutExtension(outPath) + " (" + (b + 1) + ").3mf");
            var cfg = new Cfg
            {
                SlotColors = colors, TowerX = 30, TowerY = 30,
                Designer = "",
                Description = "Charms on print-in-place chains, made with Cytaren 3D Studio from " + Path.GetFileName(job.InputPath),
            };
            string made = Pack.WriteObjects(bed, cfg, Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file),
                job.DonorPath, charmPieces, log);
            // If WriteObjects wrote to a different path, that file replaces any existing file at
            // the wanted name.
            if (!string.Equals(Path.GetFullPath(made), file, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(file)) File.Delete(file);
                File.Move(made, file);
            }
            run.Outputs.Add(file);
            log($"wrote {file} ({bed.Count} charm(s))");
        }
        return run;
    }

    /// <summary>
    /// One charm: the plate, the links, and the name. Without a loop the charm hangs from
    /// a short strand; with one, a closed loop of links is laid out and widened until
    /// every pair threads and the plate clears all links but the one it joins.
    /// </summary>
    static Pack.PackObj BuildOne(List<(Mesh m, int extruder)> model, string? name, CharmJob job, ChainCfg cc,
        double topY, int chainSlot, int textSlot, List<string> colors, CharmRun run, Action<string> log)
    {
        var obj = new Pack.PackObj(name ?? "charm");
        PathsD? letters = null;
        double letterH = 0, textW = 0;
        if (name is not null)
        {
            letterH = 6;
            // The letters are 6 mm tall, and their outline width sets how wide the plate is.
            letters = TextPaint.Outline(name, job.Font, letterH);
            var b = Clipper.GetBounds(letters);
            textW = b.right - b.left;
        }
        // A 30 mm wide name gives a 38 mm plate, while short names keep the 14 mm minimum.
        double plateW = Math.Max(14, textW + 8);
        double plateH = name is not null ? letterH + 6 : 6;  // a plain model is a flat plate six mm deep
        double link = 2.4;                    // the plate's thickness
        double barW = 8;                      // how wide the neck is
        // The plate reaches 3 mm below topY into the charm and extends plateH beyond it in +y. The
        // chain is built further along +y.
        double barTop = topY - 3;             // the plate starts just under the top edge of the charm
        double barBot = barTop + plateH;
        var solids = model.Select(p => Solid.FromMesh(p.m)).ToList();
        // The solids are unioned only when there is more than one.
        var charmAll = solids.Count == 1 ? solids[0] : Solid.Batch(solids, Solid.Op.Union);
        // A probe link at the origin measures how far a link reaches below z 0.
        Chain.One(new double[3], new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, cc, 0, 0).M.Bounds(out var linkLo, out _);
        double zc = -linkLo[2]; // lifts a lying-flat link so its bottom sits on the bed

        // In Strand the lower y of the plate arrives as barBot and the upper y as barTop.
        if (!job.Loop) return Strand(obj, model, name, job, cc, charmAll, letters, plateW, plateH, link, barTop, barBot, zc,
            chainSlot, textSlot, colors, run, log);

        // The loop size starts at LoopMm and only grows as attempts fail.
        double ring = job.LoopMm;
        double minLen = 4;
        List<Chain.Link>? links = null;
        int band = -1, fails = 0, count = 0;
        double tight = 0, pitch = 0, plateGap = 0, ringTop = 0;
        Solid? pad = null;
        Mesh? padMesh = null;
        double[]? plate = null;
        // The search stops at 14 attempts. If none passes, the last layout is kept and the
        // warnings below report its gaps.
        for (int attempt = 0; attempt < 14; attempt++)
        {
            // The links are laid along a closed loop; an even count lets neighbours alternate.
            double a = 0.65 * ring;
            ringTop = barBot + minLen;
            // The path is placed by its centre, a - cc.B above ringTop.
            double cy = ringTop + a - cc.B;
            var frame = Chain.Path(0, cy, ring, a, 2.0, 2000);
            var cfgNow = new ChainCfg { A = cc.A, B = cc.B, Pitch = cc.Pitch, Amp = cc.Amp, P = cc.P, Q = cc.Q,
                Twist = cc.Twist, Seg = cc.Seg, Sec = cc.Sec, Clear = cc.Clear };
            links = Chain.Lay(frame, cfgNow, zc, out pitch, out count);
            // With an odd count, the pitch is stretched to the path length over count + 1 and the
            // links are laid again, aiming for an even count.
            if (count % 2 != 0)
            {
                cfgNow.Pitch = Chain.Length(frame) / (count + 1);
                links = Chain.Lay(frame, cfgNow, zc, out pitch, out count);
            }
            band = -1;
            double bestY = double.MaxValue;
            // Only odd indices can be the band link, and the one with the lowest y wins.
            for (int i = 0; i < links.Count; i++)
                if (i % 2 == 1 && links[i].Pos[1] < bestY) { bestY = links[i].Pos[1]; band = i; }
            var bl = links[band];
            // ringTop moves to cc.B along the band link's normal from its position; the neck must
            // reach this point.
            ringTop = bl.Pos[1] + bl.N[1] * cc.B;

            // The band link is the lowest odd link; every neighbouring pair must thread.
            fails = 0;
            tight = double.MaxValue;
            Mesh[] cm = new Mesh[links.Count];
            for (int i = 0; i < links.Count; i++) cm[i] = links[i].M;
            // The index wraps around, so the last and first links are checked as a pair too. A
            // linking number within 0.2 of ±1 passes, so 0.85 passes and 0.7 fails.
            for (int i = 0; i < links.Count; i++)
            {
                int j = (i + 1) % links.Count;
                if (Math.Abs(Math.Abs(Chain.LinkingNumber(links[i].Center, links[j].Center)) - 1) > 0.2) fails++;
                tight = Math.Min(tight, Chain.MinDist(cm[i], cm[j]));
            }

            // The plate and its neck up into the band link, less the charm. The neck is
            // lengthened until the plate clears every other link.
            var shape = Round(-plateW / 2, barTop, plateW / 2, barBot, 2.5);
            // The neck starts 1.5 mm inside the plate and ends 2.5 mm past ringTop, so it overlaps
            // the band link.
            var neck = Round(-barW / 2, barBot - 1.5, barW / 2, ringTop + 2.5, 1.5);
            // The charm's solid is subtracted, so the plate never fills into the model.
            pad = Solid.Extrude(new[] { shape }, link, null, false).Union(Solid.Extrude(new[] { neck }, link, null, false)).Minus(charmAll);
            plate = shape;
            padMesh = pad.ToMesh();
            padMesh.P.Clear();
            plateGap = double.MaxValue;
            // The band link is skipped because it is meant to merge with the plate.
            for (int i = 0; i < links.Count; i++)
                if (i != band) plateGap = Math.Min(plateGap, Chain.MinDist(padMesh, cm[i]));
            if (tight >= 0.35 && plateGap >= 0.45 && fails == 0) break;
            // Poor threading or tight links enlarge the loop by 12%, so 30 becomes 33.6 and then
            // 37.6. A plate that is too close lengthens the neck by 2 mm. Both can happen in the
            // same attempt.
            if (tight < 0.35 || fails > 0) ring *= 1.12;
            if (plateGap < 0.45) minLen += 2;
        }
        // Each charm overwrites this, so the count of the last charm is what remains.
        run.Links = count;

        // The band link and the plate become one piece.
        var plateM = Solid.FromMesh(links![band].M).Union(pad!).ToMesh();
        plateM.P.Clear();
        // More than one shell means the plate and band link did not fuse into one body.
        if (plateM.Shells().Count != 1)
            run.Warnings.Add((name ?? "chain") + ": the plate's neck does not reach its link - the charm would fall off");

        var pieces = new Part { Name = "chain", Extruder = chainSlot, Color = job.ChainColor, Mesh = new Mesh() };
        // The fused plate takes the band link's place in the chain part.
        for (int i = 0; i < links.Count; i++) pieces.Mesh.Add(i == band ? plateM : links[i].M);
        obj.Parts.Add(pieces);

        if (letters is not null)
        {
            var span = Clipper.GetBounds(letters);
            double mid = (barTop + barBot) / 2;
            var fl = Clipper.TranslatePaths(letters, 0, mid);
            var list = fl.Select(pth => pth.SelectMany(q => new[] { q.x, q.y }).ToArray()).ToList();
            // The letters are 0.8 mm thick and stand on the plate's top at z 2.4. They are clipped
            // to the plate outline, since that solid is 3.4 mm tall and only its xy shape limits
            // them, and the charm is subtracted from them.
            var tm = Solid.Extrude(list, 0.8, null, false).Translate(0, 0, link)
                .Intersect(Solid.Extrude(new[] { plate! }, link + 1, null, false)).Minus(charmAll).ToMesh();
            tm.P.Clear();
            obj.Parts.Add(new Part { Name = "name", Extruder = textSlot, Color = job.TextColor, Mesh = tm });
        }
        foreach (var (m, ex) in model)
            obj.Parts.Add(new Part { Name = "charm", Extruder = ex, Color = colors[Math.Max(1, ex) - 1], Mesh = Clone(m) });
        // This keeps the smallest gap across all charms.
        run.TightestGap = Math.Min(run.TightestGap, Math.Min(tight, plateGap));
        log(string.Format(IC, "  {0}: {1} links, pitch {2:F1} mm, {3}/{4} threaded, tightest gap {5:F2} mm, bar {6:F2} mm from the next link",
            name ?? "chain", count, pitch, count - fails, count, tight, plateGap));
        if (fails > 0) run.Warnings.Add((name ?? "chain") + $": {fails} link pair(s) not threaded");
        // These thresholds are below the acceptance limits of 0.35 and 0.45, so a loop that passed
        // the search never warns here.
        if (tight < 0.3 || plateGap < 0.4) run.Warnings.Add(string.Format(IC, "{0}: a gap of {1:F2} mm may print welded", name ?? "chain", Math.Min(tight, plateGap)));
        return obj;
    }

    /// <summary>
    /// A strand: the charm hangs from a short straight run of links, the first of which
    /// is joined to the plate through its neck.
    /// </summary>
    static Pack.PackObj Strand(Pack.PackObj obj, List<(Mesh m, int extruder)> model, string? name, CharmJob job, ChainCfg cc,
        Solid charmAll, PathsD? letters, double barW, double barH, double link, double barBot, double barTop, double zc,
        int chainSlot, int textSlot, List<string> colors, CharmRun run, Action<string> log)
    {
        // A strand always has at least two links.
        int nl = Math.Max(2, job.StrandLinks);
        double neck = 3;
        // Here pitch is the neck's width, 1.2 times B capped at 8 mm. The links themselves are
        // spaced by cc.Pitch.
        double pitch = Math.Min(8, 1.2 * cc.B);
        var chain = new List<Chain.Link>();
        // x0 is the y of the first link. With a scale of 1 (A 10, P 2.5) it is barTop + 11.75.
        double x0 = barTop + neck + cc.A - 0.5 * cc.P;
        // The links run along +y, and the last argument alternates 1, 0, 1, … between neighbours.
        for (int i = 0; i < nl; i++)
            chain.Add(Chain.One(new[] { 0.0, x0 + i * cc.Pitch }, new[] { 0, 1.0, 0 }, new[] { -1.0, 0, 0 },
                cc, zc, (i + 1) % 2));

        // the plate, and a neck up into the first link as high as the chain
        double charmZ = zc + 0.6 * cc.P;
        var shape = Round(-barW / 2, barBot, barW / 2, barTop, 2.5);
        // The neck ends at x0 - A + 0.5 P, which works out to barTop plus the 3 mm neck length.
        var neckShape = Round(-pitch / 2, barTop - 1.5, pitch / 2, x0 - cc.A + 0.5 * cc.P, 1.5);
        var big = Solid.Extrude(new[] { shape }, link, null, false).Union(Solid.Extrude(new[] { neckShape }, charmZ, null, false))
            .Minus(charmAll);
        var bigMesh = big.ToMesh();
        bigMesh.P.Clear();

        // Each pair of neighbours must thread; the tightest gap counts the next-but-one too.
        int fails = 0;
        double tight = double.MaxValue, plateGap = double.MaxValue;
        // An open strand has nl - 1 pairs with no wrap-around, and links two apart are also
        // measured for the tightest gap.
        for (int i = 0; i + 1 < nl; i++)
        {
            if (Math.Abs(Math.Abs(Chain.LinkingNumber(chain[i].Center, chain[i + 1].Center)) - 1) > 0.2) fails++;
            tight = Math.Min(tight, Chain.MinDist(chain[i].M, chain[i + 1].M));
            if (i + 2 < nl) tight = Math.Min(tight, Chain.MinDist(chain[i].M, chain[i + 2].M));
        }
        // The check starts at link 1, because link 0 is fused with the plate.
        for (int i = 1; i < nl; i++) plateGap = Math.Min(plateGap, Chain.MinDist(bigMesh, chain[i].M));

        // the first link and the plate become one piece
        var plateM = Solid.FromMesh(chain[0].M).Union(big).ToMesh();
        plateM.P.Clear();
        if (plateM.Shells().Count != 1)
            run.Warnings.Add((name ?? "chain") + ": the plate's neck does not reach the first link - the charm would fall off");
        var pieces = new Part { Name = "chain", Extruder = chainSlot, Color = job.ChainColor, Mesh = new Mesh() };
        for (int i = 0; i < nl; i++) pieces.Mesh.Add(i == 0 ? plateM : chain[i].M);
        obj.Parts.Add(pieces);

        if (letters is not null)
        {
            var fl = Clipper.TranslatePaths(letters, 0, (barBot + barTop) / 2);
            var list = fl.Select(pth => pth.SelectMany(q => new[] { q.x, q.y }).ToArray()).ToList();
            var tm = Solid.Extrude(list, 0.8, null, false).Translate(0, 0, link)
                .Intersect(Solid.Extrude(new[] { shape }, link + 1, null, false)).Minus(charmAll).ToMesh();
            tm.P.Clear();
            obj.Parts.Add(new Part { Name = "name", Extruder = textSlot, Color = job.TextColor, Mesh = tm });
        }
        foreach (var (m, ex) in model)
            obj.Parts.Add(new Part { Name = "charm", Extruder = ex, Color = colors[Math.Max(1, ex) - 1], Mesh = Clone(m) });
        run.Links = nl;
        run.TightestGap = Math.Min(run.TightestGap, Math.Min(tight, plateGap));
        log(string.Format(IC, "  {0}: a strand of {1} links, pitch {2:F1} mm, {3}/{4} threaded, tightest gap {5:F2} mm, plate {6:F2} mm from the second link",
            name ?? "chain", nl, cc.Pitch, nl - 1 - fails, nl - 1, tight, plateGap));
        if (fails > 0) run.Warnings.Add((name ?? "chain") + $": {fails} link pair(s) not threaded");
        if (tight < 0.3 || plateGap < 0.4) run.Warnings.Add(string.Format(IC, "{0}: a gap of {1:F2} mm may print welded", name ?? "chain", Math.Min(tight, plateGap)));
        return obj;
    }

    /// <summary>
    /// Returns each mesh with its extruder and appends the model's filament colours to colors, so
    /// their slot numbers line up.
    /// </summary>
    static List<(Mesh m, int extruder)> LoadModel(string input, CharmJob job, List<string> colors, Action<string> log)
    {
        var outList = new List<(Mesh, int)>();
        // A file that is not 3MF becomes one mesh on extruder 1 with a single default colour.
        if (!input.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
        {
            var m = MeshFile.Read(input);
            m.P.Clear();
            colors.Add("#2F6FB3");
            outList.Add((m, 1));
            return outList;
        }
        // The project is unpacked to a staging folder, which the finally block removes even when
        // loading throws.
        string stage = StringPipeline.Extract(input);
        try
        {
            var printer = Workspace.ReadPrinter(Path.Combine(stage, "Metadata", "project_settings.config"));
            colors.AddRange(printer.FilamentColors.Length > 0 ? printer.FilamentColors : new[] { "#2F6FB3" });
            var objs = Project.Load(stage).Where(o => o.ItemM is not null).ToList();
            // With no object named, the object with the most triangles over its components is
            // used. Otherwise it is the first object whose name contains the text, ignoring case.
            var src = string.IsNullOrWhiteSpace(job.Object)
                ? objs.OrderByDescending(x => x.Comps.Sum(c => Project.GetMesh(stage, c).NT)).FirstOrDefault()
                : objs.FirstOrDefault(x => (x.Name ?? "").IndexOf(job.Object!, StringComparison.OrdinalIgnoreCase) >= 0);
            if (src is null) throw new ArgumentException("no object to make a charm of");
            foreach (var c in src.Comps)
            {
                src.Parts.TryGetValue(c.ObjectId, out var part);
                // Parts with a subtype other than "normal_part" are left out, while parts with no
                // subtype are kept.
                if (part is not null && !string.IsNullOrEmpty(part.Subtype) && part.Subtype != "normal_part") continue;
                string ex = part?.Get("extruder") ?? src.Extruder ?? "1";
                // The extruder comes from the part, then the object, then "1". Anything unparsable
                // or below 1 becomes 1.
                if (!int.TryParse(ex, NumberStyles.Integer, IC, out int e) || e < 1) e = 1;
                // Each component is placed by its own matrix combined with the object's item
                // matrix.
                outList.Add((Project.GetMesh(stage, c).Transformed(MeshInterchange.Mul(c.M, src.ItemM!)), e));
            }
            log($"from {src.Name ?? src.Id}, {colors.Count} filament(s)");
            return outList;
        }
        finally { StringPipeline.Cleanup(stage); }
    }

    /// <summary>
    /// The highest point of the outline no further than half from mid across, sampled
    /// along every edge; the fallback when no point lies there.
    /// </summary>
    static double TopNear(PathsD outline, double mid, double half, double fallback)
    {
        double top = double.MinValue;
        foreach (var path in outline)
        {
            // Starting from the last point makes the closing edge of each path count too.
            int prev = path.Count - 1;
            for (int i = 0; i < path.Count; i++)
            {
                double x0 = path[prev].x, y0 = path[prev].y, x1 = path[i].x, y1 = path[i].y;
                // Nine evenly spaced points per edge, ends included, are tested against the x
                // window.
                for (int k = 0; k <= 8; k++)
                {
                    double x = x0 + (x1 - x0) * k / 8, y = y0 + (y1 - y0) * k / 8;
                    if (Math.Abs(x - mid) > half) continue;
                    if (y > top) top = y;
                }
                prev = i;
            }
        }
        return top == double.MinValue ? fallback : top;
    }

    /// <summary>
    /// Builds a rounded rectangle as a flat x, y array. Each of the four corners adds an arc of 7
    /// points in 15° steps, counterclockwise from the top-right, for 28 points in total.
    /// </summary>
    static double[] Round(double x0, double y0, double x1, double y1, double r)
    {
        var pts = new List<double>();
        double[][] corners = {
            new[] { x1 - r, y1 - r, 0.0 }, new[] { x0 + r, y1 - r, 90.0 },
            new[] { x0 + r, y0 + r, 180.0 }, new[] { x1 - r, y0 + r, 270.0 }
        };
        foreach (var cn in corners)
            for (int k = 0; k <= 6; k++)
            {
                // The top-right arc runs from 0° to 90°, going from (x1, y1 - r) to (x1 - r, y1).
                // Straight edges join each arc to the next.
                double a = (cn[2] + 90.0 * k / 6) * Math.PI / 180;
                pts.Add(cn[0] + r * Math.Cos(a));
                pts.Add(cn[1] + r * Math.Sin(a));
            }
        return pts.ToArray();
    }

    /// <summary>
    /// New lists are filled from the source, so later changes to one list's membership do not touch
    /// the other.
    /// </summary>
    static Mesh Clone(Mesh m)
    {
        var o = new Mesh();
        o.V.AddRange(m.V);
        o.T.AddRange(m.T);
        o.P.AddRange(m.P);
        return o;
    }

    /// <summary>
    /// With no meshes, lo stays at double.MaxValue and hi stays at double.MinValue.
    /// </summary>
    static void Bounds(IEnumerable<Mesh> ms, out double[] lo, out double[] hi)
    {
        lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        hi = new[] { double.MinValue, double.MinValue, double.MinValue };
        foreach (var m in ms)
        {
            m.BBox(out var a, out var b);
            for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], a[i]); hi[i] = Math.Max(hi[i], b[i]); }
        }
    }

    /// <summary>
    /// Invariant culture keeps decimal points as "." in logs and when extruder numbers are parsed.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
}
