namespace Cytaren.Ops.Arrange;

public static class Arranger
{
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    private const double GramsPerMm = 2;
    // What one object that stays, and that no nozzle of a map can reach at all, counts for: more than any
    // number of objects that are only placed a little out of reach.
    private const int StrandedOutline = 1000;

    /// <summary>Arrange every given plate (the unlocked ones, or just <see cref="ArrangeRequest.Plate"/>), and work out the filament map.</summary>
    public static ArrangeOutcome Run(ArrangeProject proj, ArrangeRequest req, Action<string>? log = null, CancellationToken ct = default)
    {
        // With a no-op log every later call can log without a null check.
        log ??= _ => { };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var outc = new ArrangeOutcome();
        // The copies of each template, one list per template, when the run fills a plate with copies
        List<List<Item>>? sets = null;
        var issues = req.Pack.Problems();
        if (issues.Count > 0) { throw new InvalidOperationException(string.Join(" ", issues)); }
        // Changes for this run (Stop, MeasuredSupports) go on a clone, so req.Pack is left as
        // given.
        var S = req.Pack.Clone(); S.Stop = req.Stop;
        // One view for everything this run places
        var shown = req.Shown = new Shown(req.Progress);

        // Plans: each is (plate, movable items placed there, other items on that plate (held fixed), optional subset)
        var plans = new List<Tuple<PlateInfo, List<Item>, List<Item>, HashSet<Item>>>();
        // Locked plates are never arranged in any scope.
        var plates = proj.Plates.Where(p => !p.Locked).ToList();

        // Measure the supports Bambu Studio would add, for the objects this run places
        if (req.MeasureSupports)
        {
            int fillPlate = req.Fill?.Template?.Plate ?? req.Plate;
            var measureItems = (req.Fill != null
                    ? proj.Items.Where(i => i.Plate == fillPlate).Concat(req.Fill.Templates)
                    : req.Scope == Scope.Plate ? proj.Items.Where(i => i.Plate == req.Plate)
                    : proj.Items.Where(i => plates.Any(p => p.Id == i.Plate) || i.Plate == 0))
                .Where(i => !i.IsCopy && !i.LockPosition
                    && (i.HasSupports || (req.MeasurePainted && proj.Printer.MultiNozzle && i.Design.Painted))).ToList();
            // Supports are measured only on the saved project file, and only when Bambu Studio is
            // found.
            if (measureItems.Count > 0 && File.Exists(proj.SourcePath))
            {
                var slicer = req.Slicer ?? Verify.FindBambu();
                if (slicer != null)
                {
                    // Turns measured: 1 with no turning, 4 with quarter turns, else
                    // req.MeasureTurns but at least 1.
                    int turns = S.Turns == Turns.None ? 1 : S.Turns == Turns.Quarter ? 4 : Math.Max(1, req.MeasureTurns);
                    try
                    {
                        // Say what the measurement is doing, so a long measurement does not look like a program that has stopped
                        Action<string> showProg = line =>
                        {
                            log(line);
                            const string prefix = "measuring supports: ";
                            // Only lines like "measuring supports: Cube..." reach the view, shown
                            // as "Measuring supports: Cube". TrimEnd removes every trailing dot.
                            if (line.StartsWith(prefix, StringComparison.Ordinal) && line.EndsWith("...", StringComparison.Ordinal))
                                shown.Say(null, "Measuring supports: " + line[prefix.Length..].TrimEnd('.'));
                        };
                        // How far along the slicing is
                        var tally = new Told(part =>
                            shown.Say(null, string.Format(IC, "Measuring supports in Bambu Studio: {0:0} % done", 100.0 * part)));
                        // Parallel slicing is ProcessorCount / 8 clamped to 1..3: 4 cores give 1,
                        // 16 give 2, 32 or more give 3.
                        var probe = SupportProbe.Measure(proj, measureItems, turns, slicer, showProg,
                            ct, tally, Math.Max(1, Math.Min(3, Environment.ProcessorCount / 8)),
                            req.MeasureBudgetSeconds);
                        outc.Notes.AddRange(probe.Lines);
                        // A measurement places supports: stop adding the estimate for what was measured.
                        S.MeasuredSupports = true;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        outc.Notes.Add("supports could not be measured, so they get the extra room instead: "
                            + ProjectFile.PlainMessage(ex));
                    }
                    // A turn Bambu will not place: say which, once for each design.
                    foreach (var d in measureItems.Select(i => i.Design).Distinct())
                    {
                        // This runs even when the measurement failed, and only for the first item
                        // of each design.
                        SupportProbe.UsableTurns(measureItems.First(i => i.Design == d), out var barred);
                        if (barred.Count > 0)
                            outc.Notes.Add(d.Name + ": turns left out because Bambu warns there: " + string.Join(", ", barred));
                    }
                }
            }
        }

        if (req.Fill != null && req.Fill.Template != null)
        {
            // Place copies of the template onto its plate and arrange everything there together
            var tpl = req.Fill.Template;
            // A template whose plate is unknown fills the first plate.
            var plate = proj.PlateById(tpl.Plate) ?? proj.Plates[0];
            if (plate.Locked) throw new InvalidOperationException($"Plate {plate.Id} is locked in Bambu Studio.");
            var existing = proj.On(plate.Id).ToList();
            // Distinct stops a template listed twice from getting two sets of copies.
            var chosen = req.Fill.Templates.Distinct().ToList();
            if (chosen.Count == 0) throw new InvalidOperationException($"Nothing on plate {plate.Id} to copy (pinned objects are not copied).");
            int per = req.Fill.Count > 0 ? req.Fill.Count : EstimateMax(proj, plate, chosen, S);
            // With AnyMix and no fixed count, each template gets its own estimate as if alone.
            // Otherwise every template gets per copies.
            var copyLists = (req.Fill.AnyMix && req.Fill.Count == 0)
                ? chosen.Select(x => MakeCopies(proj, x, EstimateMax(proj, plate, new List<Item> { x }, S))).ToList()
                : chosen.Select(x => MakeCopies(proj, x, per)).ToList();
            // per becomes the longest list, so the interleave reaches every copy: lists of 3 and 2
            // give a0 b0 a1 b1 a2.
            per = copyLists.Max(l => l.Count);
            // One from each candidate per pass: whatever number fits is a fair mix of them all
            var copies = new List<Item>();
            for (int i = 0; i < per; i++)
                foreach (var l in copyLists) if (i < l.Count) copies.Add(l[i]);
            outc.Copies.AddRange(copies);
            sets = copyLists;
            // KeepOthers holds everything already on the plate still. Otherwise only pinned
            // objects stay.
            var movableF = req.Fill.KeepOthers ? new List<Item>() : existing.Where(i => !i.LockPosition).ToList();
            var stayF = existing.Except(movableF).ToList();
            movableF.AddRange(copies);
            // A fixed count makes every copy required. With Count 0 all copies are optional and
            // the packer places as many as fit.
            var optF = req.Fill.Count > 0 ? new HashSet<Item>() : new HashSet<Item>(copies);
            plans.Add(Tuple.Create(plate, movableF, stayF, optF));
        }
        else
        {
            if (req.Scope == Scope.FewestPlates)
            {
                // Repack everything into as few plates as will hold it: fill plate by plate, in order
                var left = proj.Items.Where(i => !i.LockPosition && (plates.Any(p => p.Id == i.Plate) || (req.IncludeOffPlate && i.Plate == 0))).ToList();
                var held = proj.Items.Where(i => i.LockPosition).ToList();
                foreach (var pl in plates)
                {
                    // Once everything is placed, the later plates are not arranged and get no
                    // change.
                    if (left.Count == 0) break;
                    ct.ThrowIfCancellationRequested();
                    var heldHere = held.Where(i => i.Plate == pl.Id).ToList();
                    shown.Say(pl, "Packing plate " + pl.Id);
                    var ch = ArrangePlate(proj, pl, left, heldHere, new HashSet<Item>(), req, S, log, ct);
                    shown.Choice(ch);
                    outc.Plates.Add(ch);
                    var placedHere = ch.Result.Poses.Where(kv => kv.Value.Placed).Select(kv => kv.Key).ToList();
                    left = left.Except(placedHere).ToList();
                    log(string.Format(IC, "plate {0}: {1} placed, {2} left", pl.Id, placedHere.Count, left.Count));
                }
                Overflow(proj, left, req, S, outc, log, ct);
                Finish(outc, sw);
                return outc;
            }
            {
                var targets = req.Scope == Scope.Plate ? plates.Where(p => p.Id == req.Plate).ToList() : plates;
                if (req.Scope == Scope.Plate && targets.Count == 0)
                    throw new InvalidOperationException(proj.PlateById(req.Plate)?.Locked == true ? $"Plate {req.Plate} is locked in Bambu Studio." : $"No plate {req.Plate}.");
                foreach (var pl in targets)
                {
                    var on = proj.On(pl.Id).ToList();
                    if (req.IncludeOffPlate)
                    {
                        // Off-plate objects, taken onto the first target plate only
                        if (req.Scope == Scope.AllPlates ? pl == targets[0] : true) on.AddRange(proj.Items.Where(i => i.Plate == 0));
                    }
                    // With a selection, unselected objects stay where they are.
                    var movable = on.Where(i => !i.LockPosition && (req.Selection == null || req.Selection.Contains(i))).ToList();
                    var fixedItems = on.Except(movable).ToList();
                    plans.Add(Tuple.Create(pl, movable, fixedItems, new HashSet<Item>()));
                }
            }
        }

        // Pack each plan
        var leftoverList = new List<Item>();
        foreach (var plan in plans)
        {
            ct.ThrowIfCancellationRequested();
            // A plan with nothing to move adds no plate change at all.
            if (plan.Item2.Count == 0) continue;
            {
            bool findMax = req.Fill != null && req.Fill.Count == 0;
            var Sp = S;
            // A fill that looks for the most copies is packed rather than spread, because
            // spreading is judged by gaps, not by count. The spreading with S follows once the
            // count is known.
            if (findMax && S.Goal == Goal.Spread) { Sp = S.Clone(); Sp.Goal = Goal.Pack; }
            shown.Say(plan.Item1, findMax ? "Looking for the most that fit on plate " + plan.Item1.Id
                : req.Fill != null ? "Finding room for the copies on plate " + plan.Item1.Id
                : S.Goal == Goal.Spread ? "Spreading plate " + plan.Item1.Id
                : "Packing plate " + plan.Item1.Id);
            // Sets go in only when finding the most without AnyMix, so only then are copies
            // counted in whole sets.
            var ch = ArrangePlate(proj, plan.Item1, plan.Item2, plan.Item3, plan.Item4, req, Sp, log, ct, false,
                findMax && !req.Fill!.AnyMix ? sets : null);
            // The copies come in whole sets: each set keeps only as many as the smallest one placed.
            if (sets is { Count: > 1 } && findMax && !req.Fill!.AnyMix)
            {
                // Whole sets are kept. If three sets placed 5, 4 and 6 copies, whole is 4, and
                // each set keeps its first 4 placed copies in list order. The rest are marked
                // unplaced, and OptionalPlaced and PlacedArea drop with each one.
                int whole = sets.Min(l => l.Count(c => ch.Result.Poses.ContainsKey(c) && ch.Result.Poses[c].Placed));
                foreach (var l in sets)
                {
                    int kept = 0;
                    foreach (var c in l)
                        if (ch.Result.Poses.TryGetValue(c, out var cp) && cp.Placed && ++kept > whole)
                        { cp.Placed = false; ch.Result.OptionalPlaced--; ch.Result.PlacedArea -= c.Design.Area; }
                }
                foreach (var o in ch.Options.Where(o => o.Chosen)) o.Copies = ch.Result.OptionalPlaced;
            }
            shown.Choice(ch);
            // Unplaced optional copies are not a loss. Only required objects left out go to Rescue
            // or to new plates.
            var lost = ch.Result.Poses.Where(kv => !kv.Value.Placed && !plan.Item4.Contains(kv.Key)).Select(kv => kv.Key).ToList();
            // Rescue is only for plain arrangements, never for fills.
            if (lost.Count > 0 && req.Fill == null)
            {
                // Last resort: find room for what was left out.
                var rescued = Rescue(proj, plan.Item1, plan.Item2, plan.Item3, req, S, lost, log, ct);
                if (rescued != null)
                {
                    // The evaluations of both searches are counted together
                    rescued.Result.Evaluations += ch.Result.Evaluations;
                    ch = rescued;
                    lost = ch.Result.Poses.Where(kv => !kv.Value.Placed && !plan.Item4.Contains(kv.Key)).Select(kv => kv.Key).ToList();
                }
            }
            // A fill in Spread mode was packed to find the most that fit: now spread the ones that fit
            if (!ReferenceEquals(Sp, S))
            {
                var layoutObjects = plan.Item2.Where(i => ch.Result.Poses.TryGetValue(i, out var q) && q.Placed).ToList();
                if (layoutObjects.Count > 0)
                {
                    log(string.Format(IC, "plate {0}: spreading the {1} that fit", plan.Item1.Id, layoutObjects.Count));
                    shown.Say(plan.Item1, "Spreading the " + layoutObjects.Count + " that fit");
                    // The spread is confined to the map the packing chose, and runs silently so
                    // the view keeps the packing.
                    var looked = ArrangePlate(proj, plan.Item1, layoutObjects, plan.Item3, new HashSet<Item>(),
                        req.WithMap(ch.PackedMap).Silent(), S, log, ct);
                    looked.CostNote ??= ch.CostNote;
                    // Both runs' evaluations are counted whichever layout is kept.
                    long evaluationsBoth = ch.Result.Evaluations + looked.Result.Evaluations;
                    // The spread is kept only if it places every object that fit. Its options are
                    // replaced by the packing's, since it tried one map only.
                    if (looked.Result.RequiredPlaced == looked.Result.Required)
                    {
                        looked.Result.Evaluations = evaluationsBoth;
                        // Keep the packing's map options, with the chosen one at the spread's gap
                        looked.Options.Clear();
                        foreach (var o in ch.Options) { if (o.Chosen) o.Gap = looked.Result.Gap; looked.Options.Add(o); }
                        ch = looked;
                    }
                    else
                    {
                        // Spread evenly from the packed layout instead, kept only when it holds all of them with wider gaps
                        var spread = SpreadLayout(proj, ch, layoutObjects, plan.Item3, req, S, ct);
                        // The even spread from the packed poses is kept only when it places all of
                        // them and widens the gap by more than 0.05 mm.
                        if (spread.Result.RequiredPlaced == spread.Result.Required
                            && spread.Result.Gap > ch.Result.Gap + 0.05)
                        {
                            log(string.Format(IC, "plate {0}: spread from the filled layout, gaps {1:0.##} mm",
                                plan.Item1.Id, spread.Result.Gap));
                            spread.Result.Evaluations += evaluationsBoth;
                            ch = spread;
                        }
                        else log(string.Format(IC, "  spread evenly fit {0} of the {1}: kept the tight layout",
                            looked.Result.RequiredPlaced, looked.Result.Required));
                    }
                }
            }
            shown.Choice(ch);
            outc.Plates.Add(ch);
            leftoverList.AddRange(lost);
            }
        }
        // Drop optional copies that were not placed
        if (req.Fill != null)
            outc.Copies.RemoveAll(c => outc.Plates.All(p => !p.Result.Poses.ContainsKey(c) || !p.Result.Poses[c].Placed) && !leftoverList.Contains(c));

        // Overflow: leftovers go on new plates
        Overflow(proj, leftoverList, req, S, outc, log, ct);
        Finish(outc, sw);
        return outc;
    }

    /// <summary>
    /// Re-place a layout for another filament map without losing any of it. The objects the map cannot reach
    /// move, first with the pieces right around them, then with everything within 80 mm; when that does not
    /// bring them all back, the whole layout (or, with <paramref name="mix"/>, the set <see cref="SetForMap"/>
    /// picks) is packed again. Null when nothing brings every object back, else the result and how many
    /// objects were re-placed.
    /// </summary>
    private static Tuple<PackResult, int>? Repair(
        PackResult from, int[] map, Func<int[], PlateProblem> problemFor,
        List<Item> fixedItems, PackSettings S, CancellationToken ct, HashSet<Item>? mix = null)
    {
        // This packer is used only to read each object's allowed range under the map.
        var probe = new Packer(problemFor(map), S, null, ct);
        var poses = from.Poses.Where(kv => kv.Value.Placed).ToList();
        var bad = new List<Item>();
        foreach (var kv in poses)
        {
            // Objects the map puts out of reach where they are
            var b = probe.Allowed(kv.Key, kv.Value.Angle);
            // 1e-6 of slack, so a pose on the boundary counts as reachable.
            if (kv.Value.X < b.X0 - 1e-6 || kv.Value.X > b.X1 + 1e-6 || kv.Value.Y < b.Y0 - 1e-6 || kv.Value.Y > b.Y1 + 1e-6)
                bad.Add(kv.Key);
        }
        if (bad.Count == 0) return Tuple.Create(from, 0);
        // The local passes run only when few objects are out of reach: at most max(3, a quarter of
        // those placed). That is 5 of 20, or 3 of 8.
        bool small = bad.Count <= Math.Max(3, poses.Count / 4);
        // Past that size, only a run that can choose which copies to keep (mix) falls through to
        // the full repack. Any other run gives up.
        if (!small && mix == null) return null;
        Func<List<Item>, List<Item>, PackSettings, PackResult> on = (move, stay, settings) =>
        {
            var prob = problemFor(map);
            prob.Movable = move;
            prob.Fixed = stay.Concat(fixedItems).ToList();
            prob.Optional = new HashSet<Item>();
            // Whole-set counting is off in repairs.
            prob.Sets = null;
            return new Packer(prob, settings, null, ct).Run(1.0, true);
        };
        var settingsR = S.Clone();
        settingsR.CoarseCell = Math.Min(S.CoarseCell, 0.5);
        if (settingsR.Turns == Turns.Free) settingsR.StepDegrees = Math.Min(S.StepDegrees, 5);
        settingsR.Peek = null;
        var outlines = bad.Select(i => { var at = from.Poses[i]; return i.Design.Rotated(at.Angle).Offset(at.X, at.Y); }).ToList();
        // How far around the objects out of reach the pieces that move with them may lie
        double[] plan = small ? new[] { 0.0, 80.0 } : new double[] { };
        for (int pass = 0; pass < plan.Length; pass++)
        {
            ct.ThrowIfCancellationRequested();
            if (S.Stop.IsCancellationRequested) return null;
            var move = poses.Where(kv => bad.Contains(kv.Key) || outlines.Any(b =>
            {
                var box = b.Inflate(plan[pass]);
                return box.Overlaps(kv.Key.Design.Rotated(kv.Value.Angle).Offset(kv.Value.X, kv.Value.Y));
            })).Select(kv => kv.Key).ToList();
            // The objects that stay become fresh Items at their current poses. The packer then
            // sees them where the layout put them, and the originals are not touched.
            var stay = poses.Where(kv => !move.Contains(kv.Key)).Select(kv => new Item
            {
                ObjectId = kv.Key.ObjectId, Instance = kv.Key.Instance, Name = kv.Key.Name, Design = kv.Key.Design,
                Plate = kv.Key.Plate, X = kv.Value.X, Y = kv.Value.Y, Angle = kv.Value.Angle,
                Brim = kv.Key.Brim, HasSupports = kv.Key.HasSupports, SupportMargin = kv.Key.SupportMargin
            }).ToList();
            var result = on(move, stay, settingsR);
            // A pass succeeds only when every moved object is placed again.
            if (result.RequiredPlaced >= move.Count)
            {
                var combined = new PackResult
                {
                    Required = from.Required, RequiredPlaced = from.RequiredPlaced, OptionalPlaced = from.OptionalPlaced,
                    PlacedArea = from.PlacedArea, TowerAt = from.TowerAt,
                    Evaluations = from.Evaluations + result.Evaluations, Seconds = from.Seconds + result.Seconds,
                    Gap = Math.Min(from.Gap, result.Gap)
                };
                foreach (var kv in from.Poses) combined.Poses[kv.Key] = kv.Value;
                foreach (var obj in move) combined.Poses[obj] = result.Poses[obj];
                return Tuple.Create(combined, move.Count);
            }
        }
        // Pack the whole set again, with more effort and time than a normal pass
        var all = mix != null
            ? SetForMap(from, mix, probe, problemFor(map).Printer, S)
            : poses.Select(kv => kv.Key).ToList();
        for (int pass = 0; pass < 2; pass++)
        {
            ct.ThrowIfCancellationRequested();
            if (S.Stop.IsCancellationRequested) return null;
            var settingsC = settingsR.Clone();
            settingsC.Effort = Math.Max(3, S.Effort);
            settingsC.Seed = S.Seed + pass;
            // Two full repacks with seeds S.Seed and S.Seed + 1, effort at least 3 and at least
            // 180 s each.
            settingsC.TimeLimitSeconds = Math.Max(S.TimeLimitSeconds, 180);
            var result = on(all, new List<Item>(), settingsC);
            if (result.RequiredPlaced >= all.Count)
            {
                var combined = new PackResult
                {
                    Required = from.Required, RequiredPlaced = from.RequiredPlaced, OptionalPlaced = from.OptionalPlaced,
                    PlacedArea = all.Sum(i => i.Design.Area), TowerAt = from.TowerAt,
                    Evaluations = from.Evaluations + result.Evaluations, Seconds = from.Seconds + result.Seconds,
                    Gap = result.Gap
                };
                // Objects placed before but left out of the repack set are marked unplaced at the
                // object's own stored position.
                foreach (var kv in from.Poses)
                    combined.Poses[kv.Key] = kv.Value.Placed
                        ? new Pose { X = kv.Key.X, Y = kv.Key.Y, Angle = kv.Key.Angle, Placed = false }
                        : kv.Value;
                foreach (var obj in all) combined.Poses[obj] = result.Poses[obj];
                return Tuple.Create(combined, all.Count);
            }
        }
        return null;
    }

    /// <summary>
    /// The objects a full repack under another map places: every placed object that is not a copy, and as
    /// many copies as the layout had, taken first from the designs that can put the most of their footprint
    /// outside the area both nozzles reach. All placed objects when no design gains anything there.
    /// </summary>
    private static List<Item> SetForMap(PackResult from, HashSet<Item> copies, Packer probe, PrinterSpec pr, PackSettings S)
    {
        var placed = from.Poses.Where(kv => kv.Value.Placed).Select(kv => kv.Key).ToList();
        // Every placed non-copy is kept. n is how many copies the layout placed, and the repack
        // keeps exactly that many copies.
        var set = placed.Where(i => !copies.Contains(i)).ToList();
        int n = placed.Count - set.Count;
        var classes = copies.GroupBy(i => i.Design)
            .Select(g => Tuple.Create(g, StripWorth(g.First(), probe, pr.Shared, S))).ToList();
        // When no design gains anything outside the shared area, the placed objects are kept as
        // they were.
        if (classes.All(t => t.Item2 <= 0)) return placed;
        // Designs that can put the most footprint outside the shared area come first, rounded to
        // 0.1 so near-equal ones tie. Ties go to the smaller area. A design's copies can be taken
        // even if none of them was placed before.
        foreach (var t in classes.OrderByDescending(t => Math.Round(t.Item2, 1)).ThenBy(t => t.Item1.Key.Area))
            foreach (var c in t.Item1)
            {
                if (n == 0) break;
                set.Add(c); n--;
            }
        return set;
    }

    /// <summary>
    /// The most footprint one copy can put outside the shared area, at the edge of where the map lets it
    /// go, over every turn it may take, per mm of its depth.
    /// </summary>
    private static double StripWorth(Item it, Packer probe, Box shared, PackSettings S)
    {
        double worth = 0;
        foreach (double ang in Packer.AnglesOf(it, S))
        {
            var b = probe.Allowed(it, ang);
            // An allowed range with X0 > X1 has no position for that turn.
            if (b.X0 > b.X1) continue;
            double depth = Math.Max(1, it.Design.Rotated(ang).H);
            // The copy is put at the leftmost x the map allows and its area left of the shared
            // area is measured. The next line does the same at the rightmost x, measuring to the
            // right. Depth is at least 1 mm, so a flat turn cannot divide by near zero.
            worth = Math.Max(worth, AreaBetween(new Item { Design = it.Design, X = b.X0, Angle = ang }, double.NegativeInfinity, shared.X0) / depth);
            worth = Math.Max(worth, AreaBetween(new Item { Design = it.Design, X = b.X1, Angle = ang }, shared.X1, double.PositiveInfinity) / depth);
        }
        return worth;
    }

    /// <summary>Mm² of one turn's footprint whose x lies between <paramref name="x0"/> and <paramref name="x1"/>.</summary>
    private static double AreaBetween(Item at, double x0, double x1)
    {
        var bx = at.Design.Rotated(at.Angle).Offset(at.X, at.Y);
        // The strip is clamped to the footprint's box ±1 mm. No overlap gives 0.
        x0 = Math.Max(x0, bx.X0 - 1);
        x1 = Math.Min(x1, bx.X1 + 1);
        if (x0 >= x1) return 0;
        // A strip from x0 to x1, a millimetre deeper than the footprint on either side
        var cut = new Clipper2Lib.PathsD { new Clipper2Lib.PathD { new(x0, bx.Y0 - 1), new(x1, bx.Y0 - 1), new(x1, bx.Y1 + 1), new(x0, bx.Y1 + 1) } };
        // The outline is unioned under EvenOdd before the cut, and the last argument is Clipper2's
        // decimal precision. Abs is taken because the area's sign follows path orientation.
        return Math.Abs(Clipper2Lib.Clipper.Area(Clipper2Lib.Clipper.Intersect(
            Clipper2Lib.Clipper.Union(Checks.Posed(at, 0, false), Clipper2Lib.FillRule.EvenOdd), cut, Clipper2Lib.FillRule.NonZero, 4)));
    }

    /// <summary>
    /// Spread a layout the copies just filled, starting from where they were packed. The map, the tower
    /// and the notes are the packed layout's; only the poses come from the spreading.
    /// </summary>
    private static PlateChange SpreadLayout(ArrangeProject proj, PlateChange from, List<Item> kept,
        List<Item> fixedItems, ArrangeRequest req, PackSettings S, CancellationToken ct)
    {
        var pr = proj.Printer;
        var plate = from.Plate;
        var mapP = new PlateProblem
        {
            Printer = pr, Movable = kept, Fixed = fixedItems, Optional = new HashSet<Item>(), Map = from.PackedMap
        };
        // The tower stays where the packing put it
        mapP.Tower = from.HasTower
            ? TowerBox(plate, new[] { from.TowerX, from.TowerY }, new[] { from.TowerW, from.TowerD }, from.TowerBrim)
            : null;
        mapP.KeepOuts = req.KeepLoadLineClear && pr.LoadLine.HasValue
            ? pr.KeepOuts.Concat(new[] { new KeepOut { Name = "Load line", Area = pr.LoadLine.Value } }).ToList()
            : pr.KeepOuts;
        var settings = S.Clone();
        if (settings.Turns == Turns.Free) settings.StepDegrees = Math.Min(S.StepDegrees, 5);
        var spread = new PlateChange
        {
            Plate = plate,
            Map = from.Map, MapMode = from.MapMode, MapChanged = from.MapChanged, PackedMap = from.PackedMap,
            Purge = from.Purge, CostNote = from.CostNote,
            HasTower = from.HasTower, TowerX = from.TowerX, TowerY = from.TowerY,
            TowerW = from.TowerW, TowerD = from.TowerD, TowerBrim = from.TowerBrim,
            Result = new Packer(mapP, settings, null, ct).SpreadFrom(from.Result.Poses)
        };
        spread.Notes.AddRange(from.Notes);
        // Options are new objects, so the packed layout's options keep their gaps.
        foreach (var o in from.Options)
            spread.Options.Add(new MapOption
            {
                Map = o.Map, Label = o.Label, Placed = o.Placed, Required = o.Required, Copies = o.Copies,
                Gap = o.Chosen ? spread.Result.Gap : o.Gap, Purge = o.Purge, Chosen = o.Chosen
            });
        return spread;
    }

    private static void Finish(ArrangeOutcome o, System.Diagnostics.Stopwatch sw)
    {
        o.Seconds = sw.Elapsed.TotalSeconds;
        // Evaluations are summed per plate, and each plate's notes are prefixed with its id.
        o.Evaluations = o.Plates.Sum(p => p.Result.Evaluations);
        foreach (var p in o.Plates) foreach (var n in p.Notes) o.Notes.Add("plate " + p.Plate.Id + ": " + n);
    }

    /// <summary>True when the project is to print by object (a plate's own mode, else the file's).</summary>
    public static bool PrintsByObject(ArrangeProject proj, PlateInfo? plate)
        => (plate is not null && !string.IsNullOrEmpty(plate.PrintSequence) ? plate.PrintSequence : proj.PrintSequence) == "by object";

    /// <summary>
    /// Last resort for a plate that left objects out. When one of them does not fit even alone, the tower is
    /// kept where the project has it, the edge margin dropped and the brim allowed past the plate edge, in
    /// turn. Otherwise, for a plate whose objects were all already on it, narrower gaps are tried, and a
    /// plate that is valid as it is stays as it was. Null when none of that holds everything.
    /// </summary>
    private static PlateChange? Rescue(ArrangeProject proj, PlateInfo plate, List<Item> movable, List<Item> fixedItems,
        ArrangeRequest req, PackSettings S, List<Item> lost, Action<string> log, CancellationToken ct)
    {
        var none = new HashSet<Item>();
        // What-if runs only: nothing in the log and shown nowhere
        Action<string> quiet = _ => { };
        req = req.Silent();
        // What-if runs never need the full search time the plate asked for
        var quick = S.Clone(); quick.TimeLimitSeconds = Math.Min(S.TimeLimitSeconds, 30);
        Func<ArrangeRequest, PackSettings, PlateChange> measure = (r, s) =>
            ArrangePlate(proj, plate, movable, fixedItems, none, r, s, quiet, ct);
        bool towerKept = !double.IsNaN(plate.TowerX);

        // One object of each design that was left out, tried alone on the plate
        bool alone = lost.GroupBy(i => i.Design).Select(g => g.First()).Any(i =>
        {
            ct.ThrowIfCancellationRequested();
            return !ArrangePlate(proj, plate, new List<Item> { i }, fixedItems, none, req, quick, quiet, ct).Result.AllPlaced;
        });
        if (alone)
        {
            var lostNames = string.Join(", ", lost.Select(i => i.Name).Distinct().Take(3));
            var tight = quick.Clone(); tight.EdgeMargin = 0;
            var keepT = towerKept ? req.WithTower(TowerPlace.Keep) : req;
            var modes = new List<Tuple<ArrangeRequest, PackSettings, string>>();
            // The project's tower spot is tried first when the plate has one and the request did
            // not already keep it. Then come no edge margin, both together, and brim overhang with
            // each. The first mode that places everything wins, and its reason goes in the notes.
            if (towerKept && req.Tower != TowerPlace.Keep)
                modes.Add(Tuple.Create(keepT, quick, "the prime tower stays where the project has it, as " + lostNames + " has no room otherwise"));
            modes.Add(Tuple.Create(req, tight,
                "no edge margin, as " + lostNames + " has no room otherwise"));
            if (towerKept && req.Tower != TowerPlace.Keep)
                modes.Add(Tuple.Create(keepT, tight, "the prime tower stays where the project has it and no edge margin, as " + lostNames + " has no room otherwise"));
            var emB = tight.Clone();
            emB.BrimMayOverhang = true;
            modes.Add(Tuple.Create(req, emB,
                "no edge margin and the brim may reach past the plate edge (Bambu clips it), as " + lostNames + " has no room otherwise"));
            if (towerKept && req.Tower != TowerPlace.Keep)
                modes.Add(Tuple.Create(keepT, emB,
                    "the prime tower stays where the project has it, no edge margin and the brim may reach past the plate edge, as " + lostNames + " has no room otherwise"));
            foreach (var m in modes)
            {
                ct.ThrowIfCancellationRequested();
                var ch = measure(m.Item1, m.Item2);
                if (ch.Result.AllPlaced)
                {
                    ch.Notes.Add(m.Item3);
                    log(string.Format(IC, "plate {0}: {1}", plate.Id, m.Item3));
                    return ch;
                }
            }
        }

        // Only a plate whose objects were all on it already, with no overlap and nothing off the plate
        if (movable.Any(i => i.IsCopy || !i.Placed || i.Plate != plate.Id)) return null;
        var check = Checks.Run(proj, S, new[] { plate.Id }, true);
        if (check.Problems.Any(q => q.Level == Severity.Error && (q.Other != null || q.Text.Contains("off the plate"))))
            return null;
        if (!check.MinGap.TryGetValue(plate.Id, out double have)) return null;
        // Each narrower gap is tried only below the asked spacing and not below the gap the plate
        // already has. With spacing 3 and a current gap of 1.2 mm, only 2 mm is tried.
        foreach (double ask in new[] { 2.0, 1.0, 0.5 })
        {
            if (ask >= S.Spacing || ask < have) continue;
            ct.ThrowIfCancellationRequested();
            var sNew = quick.Clone(); sNew.Spacing = ask;
            var ch1 = measure(req, sNew);
            if (!ch1.Result.AllPlaced) continue;
            ch1.Notes.Add(string.Format(IC, "gaps of {0:0.#} mm keep all {1} objects on this plate; {2:0.#} mm would need another plate. Choose: raise Spacing and arrange again to spread them over more plates", ask, movable.Count, S.Spacing));
            log(string.Format(IC, "plate {0}: all {1} fit at {2:0.#} mm gaps", plate.Id, movable.Count, ask));
            return ch1;
        }
        // A layout that is already valid stays where it is
        if (Checks.Run(proj, S, new[] { plate.Id }, false).Errors > 0) return null;
        var res = new PackResult
        {
            Required = movable.Count, RequiredPlaced = movable.Count,
            PlacedArea = movable.Sum(i => i.Design.Area), Gap = double.IsInfinity(have) ? 0 : have
        };
        foreach (var i in movable) res.Poses[i] = new Pose { X = i.X, Y = i.Y, Angle = i.Angle, Placed = true };
        var asIs = new PlateChange
        {
            Plate = plate, Result = res,
            Purge = PurgeModel.Estimate(proj, movable.Concat(fixedItems).ToList(), CurrentMap(proj, plate, proj.Filaments.Count))
        };
        asIs.Notes.Add(string.Format(IC, "left as it was: it holds all {0} objects with {1:0.##} mm gaps, and {2:0.#} mm would need another plate. Choose: raise Spacing to spread them, or keep this", movable.Count, res.Gap, S.Spacing));
        log(string.Format(IC, "plate {0}: left as it was, it already holds everything", plate.Id));
        return asIs;
    }

    /// <summary>Leftovers across new plates.</summary>
    private static void Overflow(ArrangeProject proj, List<Item> left, ArrangeRequest req, PackSettings S,
        ArrangeOutcome outc, Action<string> log, CancellationToken ct)
    {
        if (left.Count == 0) return;
        if (!req.Overflow) { outc.Unplaced.AddRange(left); return; }
        // New plate ids continue past every existing and new one, starting at 1 when there are
        // none.
        int nextId = proj.Plates.Select(p => p.Id).Concat(outc.NewPlates.Select(p => p.Id)).DefaultIfEmpty(0).Max() + 1;
        while (left.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Existing and new plates together are capped at 36. What is left is listed as
            // unplaced.
            if (proj.Plates.Count + outc.NewPlates.Count >= ProjectFile.MaxPlates) { outc.Notes.Add(string.Format(IC, "{0} object(s) left off: one Bambu Studio project holds at most {1} plates. Save this one, then arrange the rest in a copy", left.Count, ProjectFile.MaxPlates)); outc.Unplaced.AddRange(left); break; }
            var pl = new PlateInfo { Id = nextId++, IsNew = true, MapMode = "" };
            var ch = ArrangePlate(proj, pl, left, new List<Item>(), new HashSet<Item>(), req, S, log, ct, isNew: true);
            var placed = ch.Result.Poses.Where(kv => kv.Value.Placed).Select(kv => kv.Key).ToList();
            // A new plate that places nothing ends the loop, so an object that never fits cannot
            // open plates without end.
            if (placed.Count == 0) { outc.Unplaced.AddRange(left); break; }
            outc.NewPlates.Add(pl);
            outc.Plates.Add(ch);
            left = left.Except(placed).ToList();
            log(string.Format(IC, "new plate {0}: {1} placed", pl.Id, placed.Count));
        }
    }

    /// <summary>Roughly how many copies will fit: the free bed area over each set's share, at spacing-wide gaps.</summary>
    private static int EstimateMax(ArrangeProject proj, PlateInfo plate, List<Item> sets, PackSettings S)
    {
        // Example: a 256 × 256 bed with nothing on it has 65536 mm² free. One 400 mm² design at 5
        // mm spacing has a share of (20 + 5)² × 0.75 = 468.75. The estimate is then ceil(139.8) +
        // 2 = 142 copies.
        double free = proj.Printer.Bed.W * proj.Printer.Bed.H - proj.On(plate.Id).Sum(i => i.Design.Area);
        double share = Math.Max(1, sets.Sum(t => (Math.Sqrt(t.Design.Area) + S.Spacing) * (Math.Sqrt(t.Design.Area) + S.Spacing)) * 0.75);
        // The total is capped near 400 across all templates (integer division: 3 templates give
        // 133 each). The estimate is never below 1.
        return Math.Max(1, Math.Min(400 / sets.Count, (int)Math.Ceiling(free / share) + 2));
    }

    /// <summary>n copies of a placed object: same geometry, fresh copy-instance numbers (original not pinned so clones move freely).</summary>
    private static List<Item> MakeCopies(ArrangeProject proj, Item t, int n)
    {
        var list = new List<Item>();
        // Copy instance numbers start after the object's highest existing instance, or at 0 when
        // it has none.
        int firstInstance = proj.Items.Where(i => i.ObjectId == t.ObjectId).Select(i => i.Instance).DefaultIfEmpty(-1).Max() + 1;
        for (int i = 0; i < n; i++)
            list.Add(new Item
            {
                ObjectId = t.ObjectId, Name = t.Name, Instance = firstInstance + i, Plate = t.Plate,
                OrigPlate = t.OrigPlate, Design = t.Design, Transform = t.Transform,
                X0 = t.X0, Y0 = t.Y0, Angle0 = t.Angle0, X = t.X, Y = t.Y, Angle = t.Angle,
                Brim = t.Brim, HasSupports = t.HasSupports, SupportMargin = t.SupportMargin,
                IsCopy = true, CopyOf = t.CopyOf ?? t
            });
        return list;
    }

    /// <summary>
    /// Arrange movable + fixed on a plate; searches through the nozzle maps to minimize purge.
    /// <paramref name="sets"/> is the copies as separate tasks: one list per template, so copies are
    /// counted in whole sets.
    /// </summary>
    private static PlateChange ArrangePlate(ArrangeProject proj, PlateInfo plate, List<Item> movable, List<Item> fixedItems,
        HashSet<Item> optional, ArrangeRequest req, PackSettings S, Action<string> log, CancellationToken ct, bool isNew = false, List<List<Item>>? sets = null)
    {
        var pr = proj.Printer;
        var ch = new PlateChange { Plate = plate };
        var shown = req.Shown;
        var towerShown = new TowerShown();
        // The search is drawn only with both a view and a progress sink. Otherwise any Peek is
        // cleared on a clone, so what-if runs draw nothing.
        if (shown != null && req.Progress != null)
        {
            // The view draws this plate's search as it runs
            S = S.Clone();
            S.Peek = peek => shown.Sketch(plate, peek, towerShown);
        }
        else if (S.Peek != null) { S = S.Clone(); S.Peek = null; }
        bool Stopping() => req.Stop.IsCancellationRequested;
        var shared = pr.Shared;
        var all = movable.Concat(fixedItems).ToList();
        bool byObject = PrintsByObject(proj, plate);
        // Printing by object raises the gap to the toolhead clearance radius.
        if (byObject && pr.ClearanceRadius > 0 && S.Spacing < pr.ClearanceRadius)
        {
            // Each object needs its own whole clearance cylinder, gaps included
            ch.Notes.Add(string.Format(IC, "print by object: gaps of at least the toolhead clearance, {0:0.#} mm", pr.ClearanceRadius));
            S = S.Clone(); S.Spacing = pr.ClearanceRadius;
        }
        // The filaments in use, in order, and the tallest object
        var used = all.SelectMany(i => i.Filaments).Distinct().OrderBy(x => x).ToArray();
        double modelHeight = all.Count == 0 ? 0 : all.Max(i => i.Design.Height);
        bool tower = TowerEstimate.Needed(proj.Tower, used.Length) && !byObject;
        var tsize = tower ? TowerEstimate.Size(proj.Tower, proj.Filaments, pr.Nozzles.Count, used.Length, modelHeight) : new double[2];
        // The tower's margin is its brim plus the overshoot.
        double tbrim = tower ? TowerEstimate.Brim(proj.Tower, modelHeight) + TowerEstimate.Overshoot(proj.Tower) : 0;
        if (tsize[0] <= 0 || tsize[1] <= 0) tower = false;
        // A tower spot found apart from the corners, when no corner is clear of the fixed objects
        double[]? spot = null;
        double backL = TowerEstimate.BackReach(proj.Tower);
        // Where a tower of this size in that corner would be
        Func<TowerPlace, double[]> corner = place => TowerEstimate.Corner(place, shared, tsize[0], tsize[1], tbrim, req.TowerMargin, plate.TowerX, plate.TowerY, backL);
        List<TowerPlace> places;
        if (!tower) places = new List<TowerPlace> { TowerPlace.Keep };
        else if (req.Tower != TowerPlace.Best) places = new List<TowerPlace> { req.Tower == TowerPlace.Keep && (double.IsNaN(plate.TowerX) || isNew) ? TowerPlace.BackLeft : req.Tower };
        else places = new List<TowerPlace> { TowerPlace.BackLeft, TowerPlace.BackRight, TowerPlace.FrontLeft, TowerPlace.FrontRight };
        int nfA = proj.Filaments.Count;
        var cur = CurrentMap(proj, plate, nfA);
        var maps = new List<int[]?>();
        // The plate's own manual map, complete for every filament
        bool mixedFixed = plate.ManualMap && plate.Maps.Length >= nfA;
        // Only fixed objects placed on this plate count when judging how a map strands objects.
        var stay = fixedItems.Where(i => i.Placed && i.Plate == plate.Id).ToList();
        Func<int[]?, int> stranded = m => Stranded(pr, stay, m, S);
        if (pr.Nozzles.Count < 2) maps.Add(null);
        else if (req.Nozzles == NozzleMode.Manual && req.ManualMap != null) maps.Add(Fix(proj, req.ManualMap, nfA));
        else if (req.Nozzles == NozzleMode.Current) maps.Add(mixedFixed ? cur : null);
        else
        {
            // Candidate nozzle maps: the current one, then the ones MapsByAccess finds
            maps.Add(mixedFixed ? cur : null);
            foreach (var m in MapsByAccess(proj, movable, used, cur, stranded, all))
                if (!maps.Any(x => x != null && x.SequenceEqual(m))) maps.Add(m);
            // Only the maps that leave the fewest objects that stay out of reach; when the current one is not
            // among them, the cheapest purge goes first
            int least = maps.Min(stranded);
            // A total of StrandedOutline or more means some staying object's bare footprint is out
            // of reach under every map.
            if (least >= StrandedOutline) log(string.Format(IC, "  plate {0}: no filament map reaches every object that stays where it is, so it leaves out the fewest; the check says which", plate.Id));
            // When the current map is among those stranding the fewest, the order is kept so it
            // stays first and wins ties in Rank. Otherwise the survivors are sorted by purge.
            bool currentStrandsMore = stranded(maps[0]) > least;
            maps = maps.Where(m => stranded(m) == least).ToList();
            if (currentStrandsMore) maps = maps.OrderBy(m => PurgeModel.Estimate(proj, all, m).Grams).ToList();
        }
        // The problem for one map, with the tower at a spot (or none), and the printer's keep-outs
        Func<int[]?, double[]?, PlateProblem> problem = (map, tw) => new PlateProblem
        {
            Printer = pr, Movable = movable, Fixed = fixedItems, Optional = optional, Map = map, Sets = sets,
            Tower = tw == null ? null : TowerBox(plate, tw, tsize, tbrim),
            KeepOuts = req.KeepLoadLineClear && pr.LoadLine.HasValue ? pr.KeepOuts.Concat(new[] { new KeepOut { Name = "Load line", Area = pr.LoadLine.Value } }).ToList() : pr.KeepOuts
        };
        // The fixed objects' outlines, which the tower must keep its gap from
        var fixedOutlines = fixedItems.Select(i => Tuple.Create(Checks.Bounds(i), Checks.Posed(i, 0, false))).ToList();
        Func<double[]?, bool> clear = at =>
        {
            if (at == null) return true;
            // The tower's box with its brim must miss every keep-out and keep TowerGap from every
            // fixed outline. The box test first skips the costly distance for outlines far away.
            var br = new Box(at[0] - tbrim, at[1] - tbrim, at[0] + tsize[0] + tbrim, at[1] + tsize[1] + tbrim);
            if (pr.KeepOuts.Any(k => k.Area.Overlaps(br))) return false;
            var twc = new Clipper2Lib.PathsD { new Clipper2Lib.PathD { new(br.X0, br.Y0), new(br.X1, br.Y0), new(br.X1, br.Y1), new(br.X0, br.Y1) } };
            foreach (var fo in fixedOutlines)
            {
                var bx0 = fo.Item1.Inflate(S.TowerGap);
                if (bx0.Overlaps(br) && Checks.Distance(fo.Item2, twc) < S.TowerGap) return false;
            }
            return true;
        };
        if (tower && fixedOutlines.Count > 0)
        {
            places = places.Where(pl => clear(corner(pl))).ToList();
            if (places.Count == 0)
            {
                // No corner is clear: the project's own spot, else the clear spot nearest the default corner on a 5 mm grid
                var def = corner(req.Tower == TowerPlace.Best || req.Tower == TowerPlace.Keep ? TowerPlace.BackLeft : req.Tower);
                var keep = !double.IsNaN(plate.TowerX) && clear(corner(TowerPlace.Keep)) ? corner(TowerPlace.Keep) : null;
                if (keep == null)
                {
                    double best = double.MaxValue;
                    // The scan covers the shared area less margin, brim and size, with the back
                    // reach taken off the high sides. The 1e-9 lets the last 5 mm step land on the
                    // upper bound despite rounding.
                    double xLo = shared.X0 + req.TowerMargin + tbrim, xHi = shared.X1 - req.TowerMargin - tbrim - tsize[0] - backL,
                           yLo = shared.Y0 + req.TowerMargin + tbrim, yHi = shared.Y1 - req.TowerMargin - tbrim - tsize[1] - backL;
                    for (double y = yLo; y <= yHi + 1e-9; y += 5)
                        for (double x = xLo; x <= xHi + 1e-9; x += 5)
                        {
                            double dd = (x - def[0]) * (x - def[0]) + (y - def[1]) * (y - def[1]);
                            if (dd < best && clear(new[] { x, y })) { best = dd; keep = new[] { x, y }; }
                        }
                }
                spot = keep; if (keep == null) ch.Notes.Add("no free spot for the prime tower");
            }
        }
        // With no clear corner and no free spot, the tower still goes to the project's spot, as
        // computed by the Keep corner.
        double[]? towerAt = tower ? (spot ?? (places.Count > 0 ? corner(places[0]) : corner(TowerPlace.Keep))) : null;
        if (tower && spot == null && places.Count > 1)
        {
            // The corner whose quick look places the most
            Candidate? best = null;
            foreach (var pl in places)
            {
                var c = new Candidate { Map = maps[0], Tower = corner(pl), Why = pl.ToString() };
                var probe = new Packer(problem(c.Map, c.Tower), S, null, ct);
                c.Look = probe.Run(0.2, false); c.Extent = probe.CoarseExtent;
                if (best == null || Beats(c, best)) best = c;
            }
            towerAt = best!.Tower;
            ch.Notes.Add("tower " + best.Why);
        }
        // Whether the tower is placed among the objects instead of in its corner
        bool towerAfter = false;
        if (tower && spot == null && req.Tower != TowerPlace.Keep)
        {
            // A quick look with the tower in the corner, and one with it placed among the objects
            var atCorner = towerAt!;
            var together = new Packer(problem(maps[0], atCorner), S, null, ct).Run(0.25, false);
            var prob = problem(maps[0], null);
            // Tower width, depth, brim, then the corner spot's x and y.
            prob.TowerAfter = new[] { tsize[0], tsize[1], tbrim, atCorner[0], atCorner[1] };
            prob.TowerRange = TowerRange(shared, new[] { tsize[0] + backL, tsize[1] + backL }, tbrim, req.TowerMargin);
            var floating = new Packer(prob, S, null, ct).Run(0.25, false);
            log(string.Format(IC, "  tower: in the corner {0}+{1} fit; among the objects {2}+{3}{4}",
                together.RequiredPlaced, together.OptionalPlaced, floating.RequiredPlaced, floating.OptionalPlaced,
                floating.TowerAt == null ? " but no free spot for it" : string.Format(IC, " with it at ({0:0.#}, {1:0.#})", floating.TowerAt[0], floating.TowerAt[1])));
            // The floating tower is taken only if it found a spot and the quick look placed more
            // required or more optional objects that way.
            if (floating.TowerAt != null && (floating.RequiredPlaced > together.RequiredPlaced || floating.OptionalPlaced > together.OptionalPlaced))
            {
                towerAfter = true;
                ch.Notes.Add(string.Format(IC, "prime tower moved off the {0} corner: {1} fit with it among the objects, {2} in the corner",
                    req.Tower == TowerPlace.Best ? "best" : req.Tower.ToString().Replace("Back", "back ").Replace("Front", "front ").ToLowerInvariant(),
                    floating.RequiredPlaced + floating.OptionalPlaced, together.RequiredPlaced + together.OptionalPlaced));
            }
        }
        // The footprint where the tower is drawn
        Func<double[]?, Box?> body = at => at == null ? null : new Box(at[0], at[1], at[0] + tsize[0], at[1] + tsize[1]);
        towerShown.Pending = tower && towerAfter;
        towerShown.Body = tower && !towerAfter ? body(towerAt) : null;
        Func<int[]?, PlateProblem> problemFor = m =>
        {
            if (!towerAfter) return problem(m, towerAt);
            var pp = problem(m, null);
            pp.TowerAfter = new[] { tsize[0], tsize[1], tbrim, towerAt![0], towerAt[1] };
            pp.TowerRange = TowerRange(shared, new[] { tsize[0] + backL, tsize[1] + backL }, tbrim, req.TowerMargin);
            return pp;
        };
        int[]? preferred = maps[0];
        // A quick look at each map
        var probes = new List<Candidate>();
        if (maps.Count > 1)
        {
            // In Spread mode, a map whose purge alone outweighs what a wider gap could be worth is not tried
            bool spread = S.Goal == Goal.Spread && optional.Count == 0 && req.Priority != NozzlePriority.MostRoom;
            // The purge a Spread map may exceed the cheapest complete one by, in grams. It equals
            // how many mm the bed is wider than the shared area: a 350 mm bed with a 300 mm shared
            // area allows 50 g. It is 0 under LeastPurge.
            double allowance = req.Priority == NozzlePriority.LeastPurge ? 0 : GramsPerMm * Math.Max(0, pr.Bed.W - shared.W) / 2;
            int pruned = 0;
            foreach (var m in maps)
            {
                ct.ThrowIfCancellationRequested();
                // A stop request still leaves at least one probe to choose from.
                if (Stopping() && probes.Count > 0) break;
                // A null map without a plate manual map means Bambu groups the filaments, so it is
                // costed by the cheapest split.
                var f = m == null && !mixedFixed ? AutoFlush(proj, all, used, cur) : PurgeModel.Estimate(proj, all, m ?? cur);
                if (spread)
                {
                    var done = probes.Where(x => x.Look!.RequiredPlaced == x.Look.Required).ToList();
                    // Only probes that placed everything set the bar. So nothing is pruned until
                    // one full placement has been seen.
                    if (done.Count > 0 && Math.Round(f.Grams, 1) > done.Min(x => Math.Round(x.Purge!.Grams, 1)) + allowance)
                    {
                        pruned++;
                        continue;
                    }
                }
                var c = new Candidate { Map = m, Tower = towerAt, Purge = f };
                var probe = new Packer(problemFor(m), S, null, ct);
                c.Look = probe.Run(S.Goal == Goal.Spread ? 0.4 : 0.25, false); // a spread is judged by its gaps
                c.Extent = probe.CoarseExtent;
                probes.Add(c);
                // Packing with nothing optional: the first map that places everything is enough
                if (probes.Count == 1 && S.Goal == Goal.Pack && optional.Count == 0 && c.Look.RequiredPlaced == c.Look.Required) break;
            }
            if (pruned > 0) log(string.Format(IC, "  {0} filament map{1} not tried: the purge alone outweighs any wider gap", pruned, pruned == 1 ? "" : "s"));
            preferred = Choose(probes, req.Priority, S.Goal).Map;
        }
        PackResult? keepColor = null;
        if (optional.Count > 0 && probes.Count > 1)
        {
            // With copies to place, the most promising maps are packed in full
            Func<Candidate, double> grams = c => c.Purge == null ? 0 : Math.Round(c.Purge.Grams, 1);
            double worth = req.Priority == NozzlePriority.Balanced ? optional.Average(i => CopyGrams(i.Design)) : 0;
            if (worth > 0) log(string.Format(IC, "  a copy is worth ~{0:0.#} g of purge (about what it weighs)", worth));
            // Two candidates with the same kind (required/copies/rounded grams) count as the same
            // outcome, and only one of them is packed in full.
            var kind = probes.ToDictionary(c => c, c => c.Look!.RequiredPlaced + "/" + c.Look.OptionalPlaced + "/" + Math.Round(grams(c)));
            // The best two with different outcomes, the map with the most room, and the roomiest of the cheapest
            var tried = new List<Candidate>();
            foreach (var c in Rank(probes, req.Priority, S.Goal, worth))
            {
                if (tried.Count >= 2) break;
                if (tried.All(x => kind[x] != kind[c])) tried.Add(c);
            }
            var roomiest = probes.OrderByDescending(c => Opening(pr, movable, c.Map)).ThenBy(grams).First();
            if (!tried.Contains(roomiest)) tried.Add(roomiest);
            double least = probes.Min(grams);
            var cheapRoom = probes.Where(c => grams(c) <= least + 0.05).OrderByDescending(c => Opening(pr, movable, c.Map)).First();
            if (!tried.Contains(cheapRoom)) tried.Add(cheapRoom);
            var real = new Dictionary<Candidate, PackResult>();
            var fine = S.Clone();
            fine.CoarseCell = Math.Min(S.CoarseCell, 0.5);
            var finer = fine.Clone();
            if (finer.Turns == Turns.Free) finer.StepDegrees = Math.Min(S.StepDegrees, 5);
            // Show the best full packing so far
            Action showBest = () =>
            {
                if (shown == null || real.Count == 0) return;
                var r = real[Rank(real.Keys.ToList(), req.Priority, S.Goal, worth)[0]];
                shown.Choice(plate, r, tower ? (towerAfter ? body(r.TowerAt) : body(towerAt)) : null, tower && towerAfter && r.TowerAt == null);
            };
            foreach (var cand in tried)
            {
                ct.ThrowIfCancellationRequested();
                if (Stopping() && real.Count > 0) break;
                if (shown != null && real.Count > 0) shown.Say(plate, "Trying another way to share the colors between the nozzles");
                // A candidate that is both cheapRoom and roomiest gets the finer settings, since
                // cheapRoom is checked first.
                var r = new Packer(problemFor(cand.Map), ReferenceEquals(cand, cheapRoom) ? finer : ReferenceEquals(cand, roomiest) ? fine : S, null, ct).Run(1.0, true);
                real[cand] = r;
                // Copies in sets count in whole sets
                int kept = r.OptionalPlaced;
                // With several sets, copies count as the smallest set times the number of sets.
                // Sets that placed 5 and 4 count as 8.
                if (sets is { Count: > 1 }) kept = sets.Min(l => l.Count(x => r.Poses.ContainsKey(x) && r.Poses[x].Placed)) * sets.Count;
                cand.Look = new PackResult { Required = r.Required, RequiredPlaced = r.RequiredPlaced, OptionalPlaced = kept, PlacedArea = r.PlacedArea, Gap = r.Gap, Evaluations = r.Evaluations };
                showBest();
            }
            var best = Rank(probes, req.Priority, S.Goal, worth).First(c => real.ContainsKey(c));
            // Up to two cheaper maps of an outcome not packed yet, that came close to the best in the quick look
            foreach (var cand in probes.Where(c => !real.ContainsKey(c) && grams(c) < grams(best) && c.Look!.RequiredPlaced >= best.Look!.RequiredPlaced
                    && c.Look.OptionalPlaced >= best.Look.OptionalPlaced - 1 && real.Keys.All(x => kind[x] != kind[c]))
                .OrderBy(grams).Take(2).ToList())
            {
                ct.ThrowIfCancellationRequested();
                if (Stopping()) break;
                if (shown != null) shown.Say(plate, "Trying the same count with less purging");
                var r = new Packer(problemFor(cand.Map), S, null, ct).Run(1.0, true);
                real[cand] = r;
                tried.Add(cand);
                int kept = r.OptionalPlaced;
                if (sets is { Count: > 1 }) kept = sets.Min(l => l.Count(x => r.Poses.ContainsKey(x) && r.Poses[x].Placed)) * sets.Count;
                cand.Look = new PackResult { Required = r.Required, RequiredPlaced = r.RequiredPlaced, OptionalPlaced = kept, PlacedArea = r.PlacedArea, Gap = r.Gap, Evaluations = r.Evaluations };
                if (cand.Look.RequiredPlaced == best.Look!.RequiredPlaced && cand.Look.OptionalPlaced >= best.Look.OptionalPlaced) best = cand;
                showBest();
            }
            // The full packing that placed the most, and the layout it found
            var most = real.Keys.OrderByDescending(c => c.Look!.RequiredPlaced).ThenByDescending(c => c.Look!.OptionalPlaced).ThenBy(grams).First();
            var mostTower = real[most].TowerAt;
            // With a floating tower, repairs hold it where the most's packing put it.
            Func<int[]?, PlateProblem> repairProblem = m => towerAfter && mostTower != null ? problem(m, mostTower) : problemFor(m);
            var value = Rank(real.Keys.ToList(), req.Priority, S.Goal, worth)[0];
            double room = BestOpening(pr, movable, most.Map, S);
            Func<Candidate, double> bestRoom = c => BestOpening(pr, movable, c.Map, S);
            // Whether a map's purge saving pays for the copies the chosen packing has fewer than the most
            bool pays(Candidate c) => value.Look!.RequiredPlaced < most.Look!.RequiredPlaced
                || grams(c) < grams(value) + (most.Look.OptionalPlaced - value.Look.OptionalPlaced) * worth - 0.05;

            // When the chosen packing places fewer than the most, try to keep the most's layout under a cheaper map
            var repairs = value.Look!.RequiredPlaced < most.Look!.RequiredPlaced || value.Look.OptionalPlaced < most.Look.OptionalPlaced
                ? probes.Where(c => !ReferenceEquals(c, most) && grams(c) < grams(most) && c.Map != null
                        && pays(c) && bestRoom(c) >= 0.3 * room
                        && (!real.ContainsKey(c) || c.Look!.RequiredPlaced < most.Look.RequiredPlaced || c.Look.OptionalPlaced < most.Look.OptionalPlaced))
                    .OrderBy(grams).ThenByDescending(bestRoom).Take(2).ToList()
                : new List<Candidate>();
            foreach (var cand in repairs)
            {
                ct.ThrowIfCancellationRequested();
                if (Stopping()) break;
                if (shown != null) shown.Say(plate, string.Format(IC, "Trying to keep all {0} with less purging", most.Look.RequiredPlaced + most.Look.OptionalPlaced));
                // The full repack may choose copies by design only when copies are not counted in
                // whole sets.
                var fixedR = Repair(real[most], cand.Map!, repairProblem, fixedItems, S, ct, sets == null ? optional : null);
                if (fixedR == null)
                    log(string.Format(IC, "  {0}: could not keep all {1} copies", PurgeModel.Describe(proj, cand.Map, used), most.Look.OptionalPlaced));
                else
                {
                    log(string.Format(IC, "  {0}: the same {1} copies with {2} piece{3} re-placed", PurgeModel.Describe(proj, cand.Map, used), most.Look.OptionalPlaced, fixedR.Item2, fixedR.Item2 == 1 ? "" : "s"));
                    real[cand] = fixedR.Item1;
                    if (!tried.Contains(cand)) tried.Add(cand);
                    cand.Look = new PackResult { Required = most.Look.Required, RequiredPlaced = most.Look.RequiredPlaced, OptionalPlaced = most.Look.OptionalPlaced, PlacedArea = most.Look.PlacedArea, Gap = fixedR.Item1.Gap, Evaluations = fixedR.Item1.Evaluations };
                    break;
                }
            }
            showBest();
            best = Rank(real.Keys.ToList(), req.Priority, S.Goal, worth)[0];
            log(string.Format(IC, "  packed in full: {0}", string.Join(", ", tried.Select(c => (ReferenceEquals(c, best) ? "*" : "") + c.Look!.OptionalPlaced + " copies at "
                + (c.Map == null ? "Bambu's grouping" : string.Join("", c.Map.Select(n => pr.NozzleById(n)?.Name.Substring(0, 1) ?? "?")))))));
            preferred = best.Map;
            keepColor = real[best];
            // What another map would give for its purge: more copies for more purge, or far less purge for fewer copies
            {
                var gm1 = real.Keys.Where(c => c.Look!.RequiredPlaced == best.Look!.RequiredPlaced && c.Look.OptionalPlaced > best.Look.OptionalPlaced)
                    .OrderByDescending(c => c.Look!.OptionalPlaced).ThenBy(grams).FirstOrDefault();
                var gm0 = real.Keys.OrderBy(grams).ThenByDescending(c => c.Look!.OptionalPlaced).First();
                if (gm1 != null)
                    ch.CostNote = string.Format(IC, "{0} more fit{1} with {2}, for ~{3:0.#} g more purge{4}; that map's Use button takes {5}",
                        gm1.Look!.OptionalPlaced - best.Look!.OptionalPlaced, gm1.Look.OptionalPlaced - best.Look.OptionalPlaced == 1 ? "s" : "",
                        gm1.Map == null ? "Bambu Studio's own grouping" : PurgeModel.Describe(proj, gm1.Map, used),
                        grams(gm1) - grams(best), gm1.Purge != null && gm1.Purge.Flushes > 0 ? string.Format(IC, " and {0} flushes", gm1.Purge.Flushes) : "",
                        gm1.Look.OptionalPlaced - best.Look.OptionalPlaced == 1 ? "it" : "them");
                else if (!ReferenceEquals(gm0, best) && best.Look!.OptionalPlaced > gm0.Look!.OptionalPlaced && grams(best) - grams(gm0) > 20 && grams(best) > 2 * grams(gm0))
                    ch.CostNote = string.Format(IC, "{0} more cop{1} than with {2} (~{3:0.#} g purge), for ~{4:0} g more purge{5}; that map's Use button takes fewer",
                        best.Look!.OptionalPlaced - gm0.Look!.OptionalPlaced, best.Look.OptionalPlaced - gm0.Look.OptionalPlaced == 1 ? "y" : "ies",
                        gm0.Map == null ? "Bambu Studio's own grouping" : PurgeModel.Describe(proj, gm0.Map, used),
                        grams(gm0), grams(best) - grams(gm0), best.Purge != null && best.Purge.Flushes > 0 ? string.Format(IC, " and {0} flushes", best.Purge.Flushes) : "");
            }
        }

        ch.Result = keepColor ?? new Packer(problemFor(preferred), S, log, ct).Run(1.0, true);
        if (towerAfter)
        {
            if (ch.Result.TowerAt != null) towerAt = ch.Result.TowerAt;
            else
            {
                ch.Notes.Add("no room for the prime tower among the objects: it stays in the corner");
                towerShown.Pending = false; towerShown.Body = body(towerAt);
                // A floating tower that found no spot is packed again with the tower at its
                // corner.
                ch.Result = new Packer(problem(preferred, towerAt), S, log, ct).Run(1.0, true);
            }
        }
        if (probes.Count > 1)
            foreach (var c in Rank(probes, req.Priority, S.Goal, optional.Count > 0 && req.Priority == NozzlePriority.Balanced ? optional.Average(i => CopyGrams(i.Design)) : 0).Take(6))
                ch.Options.Add(new MapOption { Map = c.Map, Label = PurgeModel.Describe(proj, c.Map, used), Placed = c.Look!.RequiredPlaced, Required = c.Look.Required, Copies = c.Look.OptionalPlaced, Gap = c.Look.Gap, Purge = c.Purge, Chosen = c.Map == preferred });
        // The chosen option shows the final packing's numbers
        foreach (var o in ch.Options.Where(o => o.Chosen)) { o.Placed = ch.Result.RequiredPlaced; o.Copies = ch.Result.OptionalPlaced; o.Gap = ch.Result.Gap; }
        ch.PackedMap = preferred;

        // No map is written when everything lies in the area both nozzles reach and nothing that stays needs one
        if (preferred != null && !mixedFixed && !UsesStrips(pr, preferred, ch.Result) && stranded(null) == 0) preferred = null;
        ch.Map = preferred;
        if (preferred != null && (!mixedFixed || !preferred.SequenceEqual(cur))) { ch.MapChanged = true; ch.MapMode = "Manual"; }

        var printed = all.Where(i => !ch.Result.Poses.ContainsKey(i) || ch.Result.Poses[i].Placed).ToList();
        ch.Purge = preferred == null && !mixedFixed ? AutoFlush(proj, printed, used, cur) : PurgeModel.Estimate(proj, printed, preferred ?? cur);
        // An existing plate that ends with nothing placed keeps its map. Only a plate with
        // something placed gets a tower.
        if (ch.Result.RequiredPlaced + ch.Result.OptionalPlaced == 0 && !isNew) { ch.MapChanged = false; ch.Map = null; }
        else if (tower && towerAt != null) { ch.HasTower = true; ch.TowerX = towerAt[0]; ch.TowerY = towerAt[1]; ch.TowerW = tsize[0]; ch.TowerD = tsize[1]; ch.TowerBrim = tbrim; }

        log(string.Format(IC, "plate {0}: {1}/{2} placed{3}, gaps {4:0.##} mm, {5} layouts in {6:0.0} s",
            plate.Id, ch.Result.RequiredPlaced, ch.Result.Required,
            ch.Result.OptionalPlaced > 0 ? " + " + ch.Result.OptionalPlaced + " copies" : "", ch.Result.Gap, ch.Result.Evaluations, ch.Result.Seconds));
        return ch;
    }

    /// <summary>
    /// The order map candidates are shown and chosen in: the most objects placed, then the most copies
    /// (with <see cref="NozzlePriority.Balanced"/>, the copy count worth most once each copy is weighed
    /// against its purge), then by the priority among those; the rest follow by count and purge.
    /// </summary>
    private static List<Candidate> Rank(List<Candidate> looks, NozzlePriority pri, Goal goal, double copyWorth = 0)
    {
        // Ties always go to the first candidate, which is the current map when it survived.
        var baseline = looks[0]; // the first choice, which wins a tie
        // Without spreading, a smaller coarse extent ranks as a wider gap.
        Func<Candidate, double> gap = c => goal == Goal.Spread ? c.Look!.Gap : -c.Extent;
        Func<Candidate, double> grams = c => c.Purge == null ? 0 : Math.Round(c.Purge.Grams, 1);
        var sorted = looks.OrderByDescending(c => c.Look!.RequiredPlaced).ThenByDescending(c => c.Look!.OptionalPlaced).ToList();
        int r0 = sorted[0].Look!.RequiredPlaced, o0 = sorted[0].Look!.OptionalPlaced;
        if (pri == NozzlePriority.Balanced && copyWorth > 0 && o0 > 0)
        {
            // Balanced picks the copy count that nets the most once purge is taken off. With worth
            // 5 g, 10 copies at 30 g nets 20 and 12 copies at 45 g nets 15, so o0 becomes 10.
            // Candidates with more copies than that go to the tail.
            var best = looks.Where(c => c.Look!.RequiredPlaced == r0).OrderByDescending(c => Math.Round(c.Look!.OptionalPlaced * copyWorth - grams(c), 1)).ThenBy(grams).ThenByDescending(c => c.Look!.OptionalPlaced).First();
            o0 = best.Look!.OptionalPlaced;
        }
        var same = looks.Where(c => c.Look!.RequiredPlaced == r0 && c.Look!.OptionalPlaced == o0).ToList();
        IOrderedEnumerable<Candidate> ordered;
        if (pri == NozzlePriority.MostRoom) ordered = same.OrderByDescending(gap).ThenBy(grams).ThenBy(c => c == baseline ? 0 : 1);
        else if (pri == NozzlePriority.LeastPurge) ordered = same.OrderBy(grams).ThenByDescending(gap).ThenBy(c => c == baseline ? 0 : 1);
        else if (goal == Goal.Spread)
        {
            // Gaps within 10% of the widest (at least 1 mm) tie; beyond that each mm narrower costs 2 g
            double spread = same.Max(c => c.Look!.Gap), tol = Math.Max(1, 0.1 * spread);
            // Example: the widest gap is 12 mm, so tol is 1.2 mm. A map at 9 mm gaps with 4 g
            // purge costs 4 + 2 × (12 − 1.2 − 9) = 7.6 g.
            Func<Candidate, double> cost = c => grams(c) + GramsPerMm * Math.Max(0, spread - tol - c.Look!.Gap);
            ordered = same.OrderBy(c => Math.Round(cost(c), 1)).ThenByDescending(gap).ThenBy(c => c == baseline ? 0 : 1);
        }
        else ordered = same.OrderBy(grams).ThenBy(c => c == baseline ? 0 : 1).ThenByDescending(gap);
        var rest = looks.Except(same).OrderByDescending(c => c.Look!.RequiredPlaced).ThenByDescending(c => c.Look!.OptionalPlaced).ThenBy(grams);
        return ordered.Concat(rest).ToList();
    }

    private static Candidate Choose(List<Candidate> looks, NozzlePriority pri, Goal goal, double copyWorth = 0) => Rank(looks, pri, goal, copyWorth)[0];

    /// <summary>Roughly what one copy of this design weighs in grams, at least three.</summary>
    private static double CopyGrams(Design d) => Math.Max(3, d.Area * d.Height * 0.00124 * 0.45);

    /// <summary>
    /// The cheapest purge over every split of the used filaments between the two nozzles, as when Bambu
    /// Studio groups the filaments itself; the current map's estimate when there are not exactly two nozzles.
    /// </summary>
    private static PurgeEstimate AutoFlush(ArrangeProject proj, List<Item> items, int[] used, int[] current)
    {
        var pr = proj.Printer;
        var best = PurgeModel.Estimate(proj, items, current);
        if (pr.Nozzles.Count != 2 || used.Length == 0 || used.Length > 10) return best;
        int n0 = pr.Nozzles[0].Id, n1 = pr.Nozzles[1].Id;
        // At most 2^10 = 1024 splits. Filaments not in use keep their current nozzle. A split must
        // be cheaper by 1e-9 to beat the current map.
        for (int bits = 0; bits < 1 << used.Length; bits++)
        {
            var m = (int[])current.Clone();
            bool ok = true;
            for (int i = 0; i < used.Length && ok; i++)
            {
                int v = (bits & (1 << i)) != 0 ? n1 : n0;
                if (!proj.Filaments[used[i] - 1].AllowedOn(v)) ok = false;
                else m[used[i] - 1] = v;
            }
            if (!ok) continue;
            var est = PurgeModel.Estimate(proj, items, m);
            if (est.Grams < best.Grams - 1e-9) best = est;
        }
        return best;
    }

    /// <summary>
    /// Where the tower's corner may lie when it is placed among the objects: the shared area less the
    /// tower's <paramref name="margin"/>, its brim and its size.
    /// </summary>
    private static Box TowerRange(Box shared, double[] size, double brim, double margin) =>
        new Box(shared.X0 + margin + brim, shared.Y0 + margin + brim,
            shared.X1 - margin - brim - size[0], shared.Y1 - margin - brim - size[1]);

    /// <summary>Bambu's per-plate prime-tower spot, with its brim drawn round it.</summary>
    private static Box TowerBox(PlateInfo plate, double[] at, double[] size, double brim)
    {
        var drawn = new Box(at[0] - brim, at[1] - brim, at[0] + size[0] + brim, at[1] + size[1] + brim);
        // When Bambu recorded the plate's own tower shape, it is joined to the drawn box at the
        // same spot.
        return !plate.TowerReal.HasValue ? drawn : drawn.Union(plate.TowerReal.Value.Offset(at[0], at[1]));
    }

    /// <summary>
    /// More objects wins, then more copies, then more placed area; in Spread mode a tie goes to the map
    /// with the clearly wider gaps.
    /// </summary>
    private static bool Gains(Candidate a, Candidate b, Goal goal)
    {
        var x = a.Look!; var y = b.Look!;
        if (x.RequiredPlaced != y.RequiredPlaced) return x.RequiredPlaced > y.RequiredPlaced;
        if (x.OptionalPlaced != y.OptionalPlaced) return x.OptionalPlaced > y.OptionalPlaced;
        if (Math.Abs(x.PlacedArea - y.PlacedArea) > 1e-6) return x.PlacedArea > y.PlacedArea;
        return goal == Goal.Spread && x.Gap > y.Gap + 0.5;
    }

    private static bool Beats(Candidate a, Candidate b)
    {
        var x = a.Look!; var y = b.Look!;
        if (x.RequiredPlaced != y.RequiredPlaced) return x.RequiredPlaced > y.RequiredPlaced;
        if (x.OptionalPlaced != y.OptionalPlaced) return x.OptionalPlaced > y.OptionalPlaced;
        if (Math.Abs(x.PlacedArea - y.PlacedArea) > 1e-6) return x.PlacedArea > y.PlacedArea;
        // Gaps within 0.25 mm tie, and then the smaller coarse extent wins.
        if (Math.Abs(x.Gap - y.Gap) > 0.25) return x.Gap > y.Gap;
        return a.Extent < b.Extent;
    }

    /// <summary>How many assignments differ.</summary>
    private static int Distance(int[] a, int[] b)
    {
        int n = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] != b[i]) n++;
        return n;
    }

    /// <summary>How unevenly the used filaments are split between nozzle 1 and the others.</summary>
    private static int Imbalance(int[] m, int[] used)
    {
        // Counts filaments on nozzle id 1 against all the others.
        int n1 = used.Count(f => m[f - 1] == 1), n0 = used.Length - n1;
        return Math.Abs(n1 - n0);
    }

    /// <summary>The plate's nozzle map when it covers every filament, else the project's; unknown nozzles become 1.</summary>
    public static int[] CurrentMap(ArrangeProject proj, PlateInfo plate, int nf)
    {
        var m = plate.Maps.Length >= nf ? plate.Maps : proj.ProjectMap;
        var o = new int[nf];
        // A nozzle id the printer does not have, or a missing entry, becomes 1.
        for (int i = 0; i < nf; i++) o[i] = i < m.Length && proj.Printer.NozzleById(m[i]) != null ? m[i] : 1;
        return o;
    }

    /// <summary>Manual map, fixed to each filament's main nozzle when its own is missing or disallowed.</summary>
    private static int[] Fix(ArrangeProject proj, int[] map, int nf)
    {
        var o = new int[nf];
        for (int i = 0; i < nf; i++)
        {
            int v = i < map.Length ? map[i] : 1;
            var f = proj.Filaments[i];
            if (proj.Printer.NozzleById(v) == null || !f.AllowedOn(v))
                v = proj.Printer.Nozzles.Select(z => z.Id).FirstOrDefault(z => f.AllowedOn(z));
            o[i] = v == 0 ? 1 : v;
        }
        return o;
    }

    /// <summary>
    /// Maps that leave the fewest objects that stay out of reach, one per way of painting the designs' parts
    /// (the cheapest purge, then the one closest to the current map). Ordered in fronts of purge against
    /// opening, widest opening first, at most fourteen, with the four cheapest added.
    /// </summary>
    private static List<int[]> MapsByAccess(ArrangeProject proj, List<Item> movable, int[] used, int[] current,
        Func<int[]?, int> stranded, List<Item>? all = null)
    {
        var pr = proj.Printer;
        var res = new List<int[]>();
        if (pr.Nozzles.Count != 2 || used.Length == 0) return res;
        var shared = pr.Shared;
        // No map is built when both reaches lie inside the shared area, since then every map
        // reaches the same places.
        if (pr.Nozzles.All(n => n.Reach.X0 >= shared.X0 - 1e-6 && n.Reach.X1 <= shared.X1 + 1e-6 && n.Reach.Y0 >= shared.Y0 - 1e-6 && n.Reach.Y1 <= shared.Y1 + 1e-6)) return res;
        if (used.Length > 12) return res; // 2^12 maps is as many as are tried
        var designs = movable.Select(i => i.Design).Distinct().ToList();
        // With measured supports every map is a candidate of its own
        bool any = designs.Any(d => d.MeasuredBoxes != null && d.MeasuredBoxes.Count > 0);
        var best = new Dictionary<string, Tuple<int[], double>>();
        int n1 = pr.Nozzles[0].Id, n2 = pr.Nozzles[1].Id;
        int fewest = int.MaxValue;
        for (int bits = 0; bits < (1 << used.Length); bits++)
        {
            var m = (int[])current.Clone();
            bool ok = true;
            for (int i = 0; i < used.Length && ok; i++)
            {
                int v = (bits & (1 << i)) != 0 ? n2 : n1;
                if (!proj.Filaments[used[i] - 1].AllowedOn(v)) ok = false;
                else m[used[i] - 1] = v;
            }
            if (!ok) continue;
            int st = stranded(m);
            if (st > fewest) continue;
            if (st < fewest) { fewest = st; best.Clear(); }
            // Part-resolved signature: which nozzle each part of each design paints with
            var sig = string.Join(";", designs.Select(d => string.Join(",", d.Hulls.Select(h =>
            {
                var nz = h.Filaments.Select(f => m[f - 1]).Distinct().ToList();
                return nz.Count == 1 ? nz[0] : 0;
            }))));
            if (any) sig = string.Join(",", m);
            else if (!sig.Split(',', ';').Any(s => s != "0") && st >= stranded(null)) continue; // changes nothing for them
            double grams = PurgeModel.Estimate(proj, all ?? movable, m).Grams;
            // Cheapest per signature. At equal purge, the map fewer assignments away from the
            // current one wins.
            if (!best.TryGetValue(sig, out var b) || grams < b.Item2 - 1e-6 || (Math.Abs(grams - b.Item2) <= 1e-6 && Distance(m, current) < Distance(b.Item1, current)))
                best[sig] = Tuple.Create(m, grams);
        }
        // Fronts of maps no other beats on both purge and opening
        var pool = best.Values.Select(t => Tuple.Create(t.Item1, Math.Round(t.Item2, 1), Math.Round(Opening(pr, movable, t.Item1), 1))).ToList();
        while (res.Count < 14 && pool.Count > 0)
        {
            // A front is every map that no other map matches on both purge and opening while
            // beating it on one. Fronts are peeled off in turn until 14 maps are taken. The last
            // front can go past 14, which Take(14) trims.
            var front = pool.Where(a => !pool.Any(b => b.Item3 >= a.Item3 && b.Item2 <= a.Item2 && (b.Item3 > a.Item3 || b.Item2 < a.Item2)))
                .OrderByDescending(a => a.Item3).ThenBy(a => a.Item2).ToList();
            res.AddRange(front.Select(a => a.Item1));
            pool = pool.Except(front).ToList();
        }
        var valley = res.Take(14).ToList();
        // The four cheapest maps are added whatever front they fell in, so at most 18 come back.
        // Contains compares array references, which match because both lists hold the arrays
        // stored in best.
        foreach (var a in best.Values.OrderBy(t => t.Item2).Take(4))
            if (!valley.Contains(a.Item1)) valley.Add(a.Item1);
        return valley;
    }

    /// <summary>
    /// The room a map leaves the movable objects to move in, at 0° and 90°, summed over every object.
    /// </summary>
    internal static double Opening(PrinterSpec pr, List<Item> movable, int[]? m)
    {
        if (m == null) return 0;
        return movable.GroupBy(i => i.Design)
            .Sum(g => g.Count() * (Opened(pr, g.Key, m, 0) + Opened(pr, g.Key, m, Math.PI / 2)))
;
    }

    /// <summary>
    /// The room a map leaves the movable objects to move in, at each design's best allowed angle, summed over every object.
    /// </summary>
    internal static double BestOpening(PrinterSpec pr, List<Item> movable, int[]? m, PackSettings S)
    {
        if (m == null) return 0;
        return movable.GroupBy(i => i.Design)
            .Sum(g => g.Count() * Packer.AnglesOf(g.First(), S).Max(a => Opened(pr, g.Key, m, a)));
    }

    private static double Opened(PrinterSpec pr, Design d, int[] m, double ang)
    {
        // The range the design's footprint may move in on the bed, narrowed by each nozzle's reach for the
        // parts it paints, less what the shared area alone would leave it
        double c = Math.Cos(ang), s = Math.Sin(ang);
        var obj = Box.Empty;
        foreach (var h in d.Hulls) obj = obj.Union(h.Rotated(c, s));
        if (obj.IsEmpty) return 0;
        var shared = pr.Shared;
        // lo..hi is the x offset range the footprint may take on the bed. Each nozzle narrows it
        // to where its reach covers the parts it paints, and y works the same way.
        double lo = pr.Bed.X0 - obj.X0, hi = pr.Bed.X1 - obj.X1, ylo = pr.Bed.Y0 - obj.Y0, yhi = pr.Bed.Y1 - obj.Y1;
        foreach (var n in pr.Nozzles)
        {
            var r = Box.Empty;
            foreach (var h in d.Hulls) if (h.Filaments.Any(f => f - 1 < m.Length && m[f - 1] == n.Id)) r = r.Union(h.Rotated(c, s));
            if (r.IsEmpty) continue;
            lo = Math.Max(lo, n.Reach.X0 - r.X0); hi = Math.Min(hi, n.Reach.X1 - r.X1);
            ylo = Math.Max(ylo, n.Reach.Y0 - r.Y0); yhi = Math.Min(yhi, n.Reach.Y1 - r.Y1);
        }
        // The room the shared area alone would give is taken off, so a map scores only what the
        // outer strips add.
        double left = Math.Max(0, shared.W - obj.W), below = Math.Max(0, shared.H - obj.H);
        return Math.Max(0, hi - lo - left) + Math.Max(0, yhi - ylo - below);
    }

    /// <summary>
    /// How badly a map strands the objects that stay: <see cref="StrandedOutline"/> for each whose bare
    /// footprint the map cannot reach where it is, plus one for each whose placed item it cannot; 0 when it serves every one.
    /// </summary>
    private static int Stranded(PrinterSpec pr, List<Item> stay, int[]? map, PackSettings S)
    {
        if (stay.Count == 0) return 0;
        // The edge margin is dropped, so sitting close to the plate edge never counts as stranded.
        // Poses get 0.05 mm of slack.
        var edgeless = S.Clone(); edgeless.EdgeMargin = 0;
        var probe = new Packer(new PlateProblem { Printer = pr, Map = map }, edgeless, null, default);
        bool Outside(Item shape, Item at) { var b = probe.Allowed(shape, at.Angle); return at.X < b.X0 - 0.05 || at.X > b.X1 + 0.05 || at.Y < b.Y0 - 0.05 || at.Y > b.Y1 + 0.05; }
        // Example: one staying object whose bare footprint is out of reach, with brim too, scores
        // 1001. One reachable bare but not with its brim scores 1.
        return stay.Sum(i => (Outside(new Item { Design = i.Design }, i) ? StrandedOutline : 0) + (Outside(i, i) ? 1 : 0));
    }

    /// <summary>True when a placed object reaches outside the area both nozzles share.</summary>
    private static bool UsesStrips(PrinterSpec pr, int[] map, PackResult r)
    {
        if (pr.Nozzles.Count < 2) return false;
        var shared = pr.Shared;
        foreach (var kv in r.Poses)
        {
            if (!kv.Value.Placed) continue;
            // The footprint shrinks by 1e-3 with a 1e-6 tolerance, so an edge on the shared
            // boundary counts as inside.
            var b = kv.Key.Design.Rotated(kv.Value.Angle).Offset(kv.Value.X, kv.Value.Y).Inflate(-1e-3);
            if (!shared.Contains(b, 1e-6)) return true;
        }
        return false;
    }

    /// <summary>
    /// One filament map tried: its tower spot, quick or full look, coarse extent and purge. Why
    /// names the tower corner.
    /// </summary>
    private sealed class Candidate
    {
        public int[]? Map;
        public double[]? Tower;
        public PackResult? Look;
        public long Extent;
        public PurgeEstimate? Purge;
        public string Why = "";
    }
}
