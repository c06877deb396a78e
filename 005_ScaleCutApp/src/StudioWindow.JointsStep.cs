/*
 * Builds the Connectors step of the studio window and keeps it in step with the job: a card to
 * pick the connector type, cards for that type's sizes and fit, hand placement, locking, and seam
 * painting. Inputs are named by nameof of JobSettings properties and handed to helpers such as
 * Num, Check and Choices. Each card's Border is kept in a field so UpdateConnectorCards can show
 * only the cards that matter for job.Connector and job.KeyConnector. Locked connectors live in
 * each ObjectPlan's Mates list: LockFromLastRun copies them from the last run, KeepConnectors
 * takes them from a ConnectorWindow, and UnlockAll and CutsChanged clear them. FacesFor cuts a
 * cloned job on a worker task before the hand-placement window opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cytaren.Core;
using Cytaren.Ops;

namespace ScaleCut.App;

public partial class StudioWindow
{
    // The Connectors step.
    FrameworkElement BuildJointsStep()
    {
        // Cards are appended to this panel in code order, so the order of the Card calls below is
        // the order on screen.
        var page = new StackPanel();

        // ---- Q1: which connector ----
        var q1 = Card(page, "Connectors", null);
        // The returned option cards go to BuildConnectorGuide together with every connector type,
        // so the guide covers the same nine choices.
        var options = OptionCards(q1, "Connector", new[]
        {
            new Choice(ConnectorType.PrintedPins, "Printed pins",
                "Loose pins printed with the job; holes on both faces. Easiest to print."),
            new Choice(ConnectorType.Plugs, "Plugs on the piece",
                "Pegs printed onto one piece (the face that prints facing up), holes in the other. Nothing to lose."),
            new Choice(ConnectorType.SnapFit, "Snap-fit pins",
                "Barbed split pins that lock into a grooved socket - no glue."),
            new Choice(ConnectorType.Dovetail, "Dovetail keys",
                "Keys molded across every cut face, alternating sides. They slide together and line up exactly."),
            new Choice(ConnectorType.Puzzle, "Puzzle keys",
                "Round knobs molded across every cut face, alternating sides. They slide together like jigsaw pieces."),
            new Choice(ConnectorType.ScrewInserts, "Screws & inserts",
                "A pocket for a heat-set insert in one piece, a counterbored screw hole in the other. Bolted, and it comes apart again."),
            new Choice(ConnectorType.SteelDowels, "Steel dowel pins", "Holes only; buy dowel pins."),
            new Choice(ConnectorType.Magnets, "Magnets", "Pockets for disc magnets so pieces can come apart."),
            new Choice(ConnectorType.None, "None", "Flat faces for plain gluing."),
        });
        BuildConnectorGuide(q1, options,
            ConnectorType.PrintedPins, ConnectorType.Plugs, ConnectorType.SnapFit, ConnectorType.Dovetail,
            ConnectorType.Puzzle, ConnectorType.ScrewInserts, ConnectorType.SteelDowels, ConnectorType.Magnets, ConnectorType.None);

        // ---- Q2: sizes (pins & snap) ----
        var sizes = Card(page, "Sizes", null);
        // Card returns the inner panel. Its Parent is cast to Border and kept so
        // UpdateConnectorCards can collapse the whole card. The cast needs Card to place the panel
        // directly inside a Border.
        pinSizesCard = (Border)sizes.Parent;
        pinSizesBox = new TextBox();
        // The text is parsed only on LostFocus or Enter, not on every keystroke, so a half-typed
        // entry such as "3x" is never applied.
        pinSizesBox.LostFocus += (_, _) => ParsePinSizes();
        pinSizesBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ParsePinSizes(); };
        sizes.Children.Add(new TextBlock
        {
            Text = "Diameter × total length (mm), largest first",
            Style = St("Label"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        sizes.Children.Add(pinSizesBox);
        Hint(sizes, "Every separate island on a cut face gets its own connectors; smaller sizes are used where the wall is thin or a moving joint is close.", 4);

        // ---- Snap-fit pins ----
        var snap = Card(page, "Snap-fit pins", "Pins use the sizes above; each is split and barbed so it locks into a groove in its socket.");
        // Kept so the barb setting shows only when the connector is SnapFit.
        snapCard = (Border)snap.Parent;
        Num(snap, "Barb height", nameof(JobSettings.SnapBarbMm), "mm",
            "How far the barb stands proud of the pin shaft. Higher holds harder but is harder to push home.");

        // ---- Keys ----
        var keys = Card(page, "Keys", "Several keys across each cut face, alternating direction, cut into the faces themselves.");
        // Shown for key connectors (job.KeyConnector), which have their own fit and gap settings
        // in place of the Fit card.
        keysCard = (Border)keys.Parent;
        Num(keys, "Reach into the neighbor", nameof(JobSettings.KeyDepthMm), "mm",
            "0 = 8 mm for a dovetail, 12 mm for a puzzle knob");
        Num(keys, "Neck width", nameof(JobSettings.KeyWidthMm), "mm",
            "0 = 10 mm for a dovetail, 8 mm for a puzzle knob");
        // The flare sits in its own panel so it can hide for puzzle knobs while the rest of the
        // keys card stays visible.
        keyAnglePanel = new StackPanel();
        Num(keyAnglePanel, "Dovetail flare", nameof(JobSettings.KeyAngleDeg), "°");
        keys.Children.Add(keyAnglePanel);
        // Inserted at the current child count, so the fit choice lands after reach, width and
        // flare. The Fit card adds a second one, but UpdateConnectorCards never shows both cards
        // at once.
        AddFitChoice(keys, keys.Children.Count);
        Num(keys, "Gap all round", nameof(JobSettings.KeyClearanceMm), "mm", "Clearance between a key and its slot. 0.2 mm slides on a Bambu printer.");
        Num(keys, "One key per", nameof(JobSettings.KeyPitchMm), "mm", "Roughly one key per this length of cut face.");
        Hint(keys, "0 in reach or width = the key type's default. Keys slide in from the open side, so assemble in the order of the guide.", 4);

        // ---- Screws and inserts ----
        var ins = Card(page, "Screws & inserts", null);
        insertsCard = (Border)ins.Parent;
        // Each choice stores the size's Name and shows a label built from it. "0.#" drops a
        // trailing zero, so a 4.0 mm hole shows as "4" and a 5.6 mm hole as "5.6".
        Choices(ins, "Insert size", nameof(JobSettings.InsertSize),
            Inserts.Sizes.Select(z => new Choice(z.Name, string.Format(IC, "{0}  ({1:0.#} mm hole, {2:0.#} mm insert)", z.Name, z.InsertHoleMm, z.InsertLengthMm))).ToArray(), width: 230);
        Hint(ins, "Brass heat-set inserts and socket-head screws (ISO 4762). The screw length is picked per joint so the head sits just below the surface; the result lists what to buy.", 4);

        // ---- Dowels ----
        var dow = Card(page, "Steel dowels", null);
        dowelCard = (Border)dow.Parent;
        Num(dow, "Diameter", nameof(JobSettings.DowelDiameterMm), "mm");
        Num(dow, "Length", nameof(JobSettings.DowelLengthMm), "mm");

        // ---- Magnets ----
        var mag = Card(page, "Magnets", null);
        magnetCard = (Border)mag.Parent;
        Num(mag, "Diameter", nameof(JobSettings.MagnetDiameterMm), "mm");
        Num(mag, "Thickness", nameof(JobSettings.MagnetThicknessMm), "mm");
        Num(mag, "Extra depth for glue", nameof(JobSettings.MagnetExtraDepthMm), "mm");

        // ---- Fit ----
        var fit = Card(page, "Fit", "How tight the connectors sit in their holes.");
        fitCard = (Border)fit.Parent;
        AddFitChoice(fit, fit.Children.Count);
        Num(fit, "Vertical holes", nameof(JobSettings.ClearanceVerticalMm), "mm",
            "Clearance each side of a connector in a hole that prints upright. 0.2 mm is a slip fit on a Bambu printer; raise it if pins are tight.");
        Num(fit, "Holes in vertical faces", nameof(JobSettings.ClearanceHorizontalMm), "mm",
            "Clearance each side of a connector in a hole that prints lying down, which comes out a little tighter.");
        Check(fit, "Add fit-test coupons (print them first)", nameof(JobSettings.FitTestCoupons),
            "Small blocks with one hole of every connector size, vertical and sideways, so you can check the fit before printing everything.");

        // The advanced panel lives inside the Fit card, so it is hidden whenever that card is: for
        // None and for key connectors.
        var adv = Advanced(fit, "More connector options");
        Num(adv, "Connectors per island", nameof(JobSettings.PinsPerIsland));
        Num(adv, "At most per island", nameof(JobSettings.MaxPinsPerIsland));
        Num(adv, "Spare printed pins", nameof(JobSettings.SparesPercent), "%");
        Num(adv, "Pin wall loops", nameof(JobSettings.PinWallLoops), null, "Makes printed pins nearly solid.");
        Check(adv, "Teardrop holes in vertical faces (no sagging roof)", nameof(JobSettings.TeardropHoles));
        Num(adv, "Extra hole depth", nameof(JobSettings.HoleExtraDepthMm), "mm", "Holes are this much deeper than needed so connectors never hold the faces apart.");
        Num(adv, "Hole mouth chamfer", nameof(JobSettings.MouthChamferMm), "mm");
        Num(adv, "Minimum wall around holes", nameof(JobSettings.MinWallMm), "mm");

        // ---- Hand placement ----
        var hand = Card(page, "Place connectors by hand",
            "See each cut face of an object flat, with the connectors a run would give it. Move them, add more or take some away: a face you change keeps exactly what you set, and the others stay automatic.");
        handCard = (Border)hand.Parent;
        // Lists the same objectRows collection that also feeds UpdateLockCard, by Name.
        handObjectCombo = new ComboBox { ItemsSource = objectRows, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 0, 8) };
        handObjectCombo.SelectionChanged += (_, _) =>
        {
            // Skipped while suppressSelection is set, so a selection made in code does not call
            // SelectObject again.
            if (!suppressSelection) SelectObject(handObjectCombo.SelectedItem as ObjectRow);
        };
        hand.Children.Add(handObjectCombo);
        var buttons = new WrapPanel();
        // Acts on the field current, not directly on the combo's SelectedItem.
        Btn(buttons, "Place connectors…", async (_, _) => await PlaceConnectors(current), "Chip",
            tip: "Cuts this object the way a Preview does and shows its cut faces");
        hand.Children.Add(buttons);

        // ---- Keep the connectors ----
        var keep = Card(page, "Keep these connectors",
            "Lock the connectors the last Preview or Build placed: the next run reuses them exactly, so a new scale or setting moves nothing you have checked. "
            + "Changing an object's cuts unlocks it.");
        lockText = new TextBlock { Style = St("Label"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        keep.Children.Add(lockText);
        var lockButtons = new WrapPanel();
        Btn(lockButtons, "Lock from the last run", (_, _) => LockFromLastRun(), "Chip",
            tip: "Write every connector of the last Preview or Build into the job (save the job to keep them)");
        Btn(lockButtons, "Unlock all", (_, _) => UnlockAll(), "Chip");
        keep.Children.Add(lockButtons);

        // ---- Seams ----
        var paint = Card(page, "Seams", null);
        Check(paint, "Paint cut faces to match the surface they meet", nameof(JobSettings.PaintCutFaces),
            "A band inside every cut edge takes the neighboring surface color, so no default-color line shows at the glue seam.");
        Num(paint, "Color band width", nameof(JobSettings.PaintBandMm), "mm");
        Check(paint, "Keep exact paint detail on triangles split by a cut", nameof(JobSettings.KeepSplitPaint));
        Check(paint, "Paint matching numbers on both faces of every joint", nameof(JobSettings.MateLabels),
            "Painted only (no geometry change). On vertical faces they add color changes.");
        Num(paint, "Label filament", nameof(JobSettings.LabelFilament), "#");
        Num(paint, "Label height", nameof(JobSettings.LabelHeightMm), "mm");

        return page;
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a hidden card takes no room in the stack.
    /// </summary>
    static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    void UpdateConnectorCards()
    {
        // The card fields are null until BuildJointsStep has run. Only pinSizesCard is tested, so
        // the other card fields are assumed to be set with it. handCard and gridPanel are tested
        // separately below.
        if (pinSizesCard == null) return;
        var ct = job.Connector;
        // Snap-fit pins read the same size list as printed pins and plugs, so all three show the
        // Sizes card.
        pinSizesCard.Visibility = Shown(ct is ConnectorType.PrintedPins or ConnectorType.Plugs or ConnectorType.SnapFit);
        snapCard.Visibility = Shown(ct == ConnectorType.SnapFit);
        keysCard.Visibility = Shown(job.KeyConnector);
        keyAnglePanel.Visibility = Shown(ct == ConnectorType.Dovetail);
        insertsCard.Visibility = Shown(ct == ConnectorType.ScrewInserts);
        dowelCard.Visibility = Shown(ct == ConnectorType.SteelDowels);
        magnetCard.Visibility = Shown(ct == ConnectorType.Magnets);
        // For example, with Dovetail the Keys card shows and Fit hides; with None both hide.
        fitCard.Visibility = Shown(ct != ConnectorType.None && !job.KeyConnector);
        // Hand placement shows only while the job places connectors one by one.
        if (handCard != null) handCard.Visibility = Shown(MateFaces.ByHand(job));
        if (gridPanel != null) gridPanel.Visibility = Shown(job.PlanMode == CutPlanMode.Grid);
        UpdateConnectorGuide();
        UpdateLockCard();
    }

    // How many cut faces currently keep connectors someone set (Mates)
    int LockedFaces => job.Objects.Sum(o => o.Mates == null ? 0 : o.Mates.Count);

    void UpdateLockCard()
    {
        if (lockText == null) return;
        int n = LockedFaces;
        // n counts faces across job.Objects, but the names come from objectRows through each row's
        // Plan.
        var objs = objectRows.Where(r => r.Plan.Mates != null && r.Plan.Mates.Count > 0).Select(r => r.Name).ToList();
        // With n = 1 this reads "1 cut face keeps its connectors (Vase)."; with n = 3, "3 cut
        // faces keep their connectors (…)".
        lockText.Text = n == 0
            ? "Nothing locked: every run places the connectors afresh."
            : $"{n}{(n == 1 ? " cut face keeps its" : " cut faces keep their")} connectors ({string.Join(", ", objs)}).";
        lockText.Foreground = n == 0 ? Th.B("InkSoft") : Th.B("Accent");
    }

    // Signature of an object's cuts.
    static string PlanesKey(ObjectPlan p) =>
        string.Join(";", p.Planes.Select(q => $"{q.Axis},{q.Pos.ToString("R", IC)},{q.TiltA.ToString("R", IC)},{q.TiltB.ToString("R", IC)},{q.CondMask},{q.CondValue},{q.Reorient},"
            + (q.Rings == null ? "all" : string.Join("/", q.Rings.Select(r => string.Join(" ", r.Select(x => x.ToString("R", IC))))))
            + $",{q.SeamFace},"
            + (q.Seam == null ? "" : string.Join("/", q.Seam.Select(r => string.Join(" ", r.Select(x => x.ToString("R", IC))))))));

    // Adopt what the last run placed: each cut face's connectors become part of the job (saved with
    // it), and the next run reuses them instead of recomputing.
    void LockFromLastRun()
    {
        // Pending edits are committed first, so the cut comparison below sees what is on screen.
        CommitEdits();
        if (lastResult == null || lastJob == null)
        {
            MessageBox.Show(this, "Run Preview or Build first - the connectors it places are the ones that get locked.", "Lock connectors");
            return;
        }
        // Only included objects of the last run are checked. An object that is gone from the job
        // now, or whose PlanesKey text differs, blocks the whole lock, because its stored
        // positions would belong to other cuts.
        var changed = lastJob.Objects.Where(o => o.Include)
            .Select(o => new { Now = job.Objects.FirstOrDefault(p => p.ObjectId == o.ObjectId), Last = o })
            .Where(x => x.Now == null || PlanesKey(x.Now) != PlanesKey(x.Last)).ToList();
        if (changed.Count > 0)
        {
            MessageBox.Show(this,
                "The cuts of " + string.Join(", ", changed.Select(x => Names.Short(x.Last.Name))) +
                " changed after the last run. Run Preview again, then lock.", "Lock connectors");
            return;
        }
        // The returned count is used only in the status line. The loop below copies the Mates
        // found on lastJob's objects after this call.
        int n = CutPipeline.LockConnectors(lastJob, lastResult);
        // New LockedMate, LockedPin and LockedKey objects are built, so the job's lists are not
        // the same instances as lastJob's. An object with no match in the job, or with null Mates,
        // keeps whatever Mates it already had.
        foreach (var o in lastJob.Objects)
        {
            var p = job.Objects.FirstOrDefault(x => x.ObjectId == o.ObjectId);
            if (p == null || o.Mates == null) continue;
            p.Mates = o.Mates.Select(m => new LockedMate
            {
                Plane = m.Plane,
                CellNeg = m.CellNeg,
                CellPos = m.CellPos,
                KeysSlideAlongU = m.KeysSlideAlongU,
                Pins = [.. m.Pins.Select(q => new LockedPin { U = q.U, V = q.V, Size = q.Size })],
                Keys = [.. m.Keys.Select(k => new LockedKey { A = k.A, S0 = k.S0, S1 = k.S1, TabOnNeg = k.TabOnNeg })],
            }).ToList();
        }
        // The checkpoint is taken after every object is written, so one Ctrl+Z undoes the whole
        // lock.
        Checkpoint("lock");
        RefreshAll();
        Status($"{n} cut face(s) locked. Save the job to keep them; Ctrl+Z undoes.");
    }

    void UnlockAll()
    {
        // Returns early so an empty unlock adds no undo step and no status message.
        if (LockedFaces == 0) return;
        foreach (var p in job.Objects) p.Mates = null;
        Checkpoint("unlock");
        RefreshAll();
        Status("All connectors unlocked: the next run places them afresh.");
    }

    // Pops up normally; a self-test logs instead of hanging on a modal box.
    void Tell(string text, string title)
    {
        // Under self-test the message only goes to the log, so no modal box can stall the run.
        if (selfTesting) LogAsync($"{title}: {text}");
        else MessageBox.Show(this, text, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    async Task<List<MateFace>> FacesFor(ObjectRow row)
    {
        // Every failure path tells the user and returns null. PlaceConnectors treats null as
        // "stop".
        if (ws == null || row == null) { Tell("Open a project first.", "Place connectors"); return null; }
        CommitEdits();
        if (!MateFaces.ByHand(job))
        {
            Tell(job.KeyConnector
                    ? "Sliding keys run along a whole cut face, so there are no single connectors to place. Pins, plugs, dowels, magnets and inserts are placed one by one."
                    : "This job joins its pieces on flat faces. Choose pins, plugs, dowels, magnets or inserts under Connectors to place them.",
                "Place connectors");
            return null;
        }
        // Without cuts there are no cut faces, so nothing is cut and the user is sent to the Cuts
        // step.
        if (row.Plan.Planes.Count == 0)
        {
            Tell($"{row.Name} has no cuts yet. Plan or add its cuts on the Cuts step first.", "Place connectors");
            return null;
        }
        // Checked before EnsureProject and RunBusy, so a second run never starts while one is
        // running.
        if (busy) { Tell("Another operation is still running.", "Place connectors"); return null; }
        if (!await EnsureProject()) return null;

        List<MateFace> faces = null;
        var name = row.Name;
        var id = row.Plan.ObjectId;
        await RunBusy("Place connectors", async ct =>
        {
            // The job is cloned and ws captured on the UI thread. The worker then cuts a fixed
            // copy, unaffected by edits made while it runs.
            var snap = job.Clone();
            var w = ws;
            StatusText.Text = $"Cutting {name} to find its faces …";
            // faces is set only inside this lambda. If the work never assigns it, it stays null
            // and the method returns null with no message.
            faces = await Task.Run(() => Engine(() => MateFaces.For(w, snap, id, LogAsync, ct, ProgressAsync)), ct);
        });
        if (faces == null) return null;
        if (faces.Count == 0)
        {
            Tell($"The pieces of {name} share no cut face to put a connector on.", "Place connectors");
            return null;
        }
        // The faces exist, but none carries a size, so the window would have nothing to place.
        if (faces.All(f => f.Sizes.Count == 0))
        {
            Tell("The job has no connector size yet. Give it at least one under Sizes, then place the connectors.", "Place connectors");
            return null;
        }
        // For example "Vase: 1 cut face." or "Vase: 4 cut faces."
        Status($"{name}: {faces.Count}" + (faces.Count == 1 ? " cut face." : " cut faces."));
        return faces;
    }

    async Task PlaceConnectors(ObjectRow row)
    {
        var faces = await FacesFor(row);
        if (faces == null) return;
        var win = new ConnectorWindow(this, row.Name, faces);
        // Ask returning false, the cancel path, leaves the job untouched.
        if (!win.Ask()) return;
        KeepConnectors(win, row.Plan.ObjectId);
    }

    // Save the cut faces a window changed into one object; the next run reuses them.
    int KeepConnectors(ConnectorWindow win, string objectId)
    {
        // The plan is looked up in the job by ObjectId. If it is not found, nothing is written and
        // 0 is returned.
        var plan = job.Objects.FirstOrDefault(o => o.ObjectId == objectId);
        if (plan == null) return 0;
        // ApplyTo reports how many faces it changed. With 0 no checkpoint is taken, so the undo
        // history gets no empty step.
        int n = win.ApplyTo(plan);
        if (n == 0) { Status($"No cut face of {Names.Short(plan.Name)} was changed."); return 0; }
        Checkpoint("connectors");
        RefreshAll();
        UpdateLockCard();
        // kept can differ from n. For example, changing 2 faces when 1 was already locked can give
        // kept = 3, which reads "3 keep the connectors set for them".
        var kept = plan.Mates == null ? 0 : plan.Mates.Count;
        Status($"{n} cut face{(n == 1 ? "" : "s")} of {Names.Short(plan.Name)} changed; "
            + (kept switch { 1 => "1 keeps the connectors set for it", 0 => "all its faces are automatic", _ => $"{kept} keep the connectors set for them" })
            + ". Preview shows them; Ctrl+Z undoes.");
        return n;
    }

    // The object's cuts changed, so its connectors no longer fit: fall back to computing them.
    void CutsChanged(ObjectPlan plan)
    {
        // Only clears when something was locked, so a plan with no Mates gets no message.
        if (plan == null || plan.Mates == null) return;
        plan.Mates = null;
        UpdateLockCard();
        StatusText.Text = $"The cuts of {Names.Short(plan.Name)} changed, so its connectors are unlocked (Ctrl+Z to undo).";
    }

    void ParsePinSizes()
    {
        var sizes = new ObservableCollection<PinSize>();
        // Matches pairs like "5x20", "5 × 20" or "3.5*12" anywhere in the text, with a dot for
        // decimals. For "5x20, 3.5 × 12" this yields two sizes in typed order, and text between
        // the pairs is ignored.
        foreach (Match m in Regex.Matches(pinSizesBox.Text ?? "", @"(\d+(?:\.\d+)?)\s*[xX×*]\s*(\d+(?:\.\d+)?)"))
        {
            var d = double.Parse(m.Groups[1].Value, IC);
            var l = double.Parse(m.Groups[2].Value, IC);
            // A pair with a zero diameter or length, such as "0x20", is dropped.
            if (d > 0 && l > 0) sizes.Add(new PinSize { D = d, L = l });
        }
        // An entry with no valid pair keeps the old sizes. Comparing the formatted text avoids an
        // undo checkpoint when nothing really changed.
        if (sizes.Count > 0 && FormatPinSizes(sizes) != FormatPinSizes(job.PinSizes))
        {
            job.PinSizes = sizes;
            Checkpoint("pins");
        }
        // Always rewrites the box from job.PinSizes, so rejected input reverts and accepted input
        // shows in canonical form.
        pinSizesBox.Text = FormatPinSizes(job.PinSizes);
    }
}
