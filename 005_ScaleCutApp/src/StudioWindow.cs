/*
 * Adds a scripted end-to-end self-test for the studio window, along with the rule that picks a
 * recommended connector and the code that builds the connector cards. HandySelfTest drives the
 * real controls in order on one shared window state: it opens a project, sizes the first object,
 * plans and previews cuts, drags a cut by its grip, puts a cut on a face, previews two pieces,
 * walks the hold buttons and fit choices, and builds a 3MF. Along the way it writes snapshots and
 * a log into the output folder, then shuts the app down with a result code. Recommended maps a
 * hold index (0 glued, 1 taken apart, 2 snapped) to a connector, and HoldOf maps a connector back
 * to that index. BuildConnectorGuide fills connectorCard, connectorPill and connectorOrder, and
 * the test reads those to check which cards show and which one is marked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Cytaren.Ops;

namespace ScaleCut.App;

/// <summary>
/// The handy self-test: the steps with their own plumbing, end to end -- model size in inches,
/// a cut dragged by its grip and put on a flat face with the eyedropper, a full Preview, the
/// joints glued, taken apart and snapped, the fit, and the 3MF coming out full size.
/// </summary>
public partial class StudioWindow
{
    /// <summary>
    /// Each step relies on what the earlier ones left behind, such as the first row, its plan and
    /// the scale S, so the steps cannot be reordered freely. The Task.Delay waits give bindings,
    /// rendering and background work time to settle before the next check reads them.
    /// </summary>
    async Task HandySelfTest(string projectPath, string outDir)
    {
        Directory.CreateDirectory(outDir);
        // rc is the exit code. It stays 0 until the first failed check sets it to 20, and later
        // failures leave it at 20.
        int rc = 0;
        void check(bool ok, string what)
        {
            LogAsync("handy: " + (ok ? "ok   " : "FAIL ") + what);
            if (!ok && rc == 0) rc = 20;
        }
        async Task finish()
        {
            // The log is flushed, and after a short wait the visible LogBox text is copied to
            // log.txt. Shutdown then passes rc out as the process exit code.
            LogAsync("handy: version " + AppVersion + ", result " + (rc == 0 ? "OK" : "FAILED (" + rc + ")"));
            FlushLog();
            await Task.Delay(100);
            File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
            System.Windows.Application.Current.Shutdown(rc);
        }

        bool opened = await OpenProjectPath(projectPath, freshJob: true);
        check(opened && ws != null && objectRows.Count > 0, "the project opened: " + StatusText.Text);
        // Every later step uses objectRows[0], so a failed open ends the test at once with rc
        // already set to 20.
        if (!opened || ws == null || objectRows.Count == 0) { await finish(); return; }

        ObjectRow row = objectRows[0];
        SelectObject(row, 0);
        ObjectInfo info = row.Info;
        // This is the model's unscaled Z extent taken from its bounds. Times the scale S it gives
        // the printed height, so "6 in tall" means rawTall * S must come to 152.4.
        double rawTall = info.Mx[2] - info.Mn[2];

        // --- Size in inches and feet: the box takes either the same way --------------------------------
        int u;
        // ParseSize returns millimeters. The second argument is the unit index currently chosen,
        // and u reports the unit that was typed, with -1 when the text has none. The checks use 1
        // for cm, 2 for inches and 3 for feet.
        check(Math.Abs(ParseSize("600", 0, out u) - 600.0) < 1e-9 && u == -1, "600 in millimeters is 600 mm");
        check(Math.Abs(ParseSize("24 in", 0, out u) - 609.6) < 1e-9 && u == 2, "24 in is 609.6 mm");
        check(Math.Abs(ParseSize("6ft", 0, out u) - 1828.8) < 1e-9 && u == 3, "6ft is 1828.8 mm");
        // Feet and inches together: 5 ft 10 in is 70 in, and 70 × 25.4 = 1778 mm, with u reported
        // as inches.
        check(Math.Abs(ParseSize("5'10\"", 0, out u) - 1778.0) < 1e-9 && u == 2, "5'10\" is 1778 mm");
        check(Math.Abs(ParseSize("60 cm", 2, out u) - 600.0) < 1e-9 && u == 1, "60 cm is 600 mm whatever unit is chosen");
        // With no unit typed, the chosen unit applies: 2.5 × 25.4 = 63.5 mm.
        check(Math.Abs(ParseSize("2.5", 2, out u) - 63.5) < 1e-9 && u == -1, "2.5 with inches chosen is 63.5 mm");
        check(double.IsNaN(ParseSize("tall", 0, out u)) && double.IsNaN(ParseSize("", 0, out u))
            && double.IsNaN(ParseSize("-5", 0, out u)), "words, nothing and a minus are no size");

        ShowStep(1);
        // The checks below measure the Z height, so dimension index 0 is the one under test. Unit
        // index 2 is inches.
        sizeDimCombo.SelectedIndex = 0;
        sizeUnitCombo.SelectedIndex = 2;
        await Task.Delay(300);
        sizeBox.Text = "6";
        ApplySize();
        await Task.Delay(600);
        double S = CutPipeline.ScaleFor(ws, job, row.Plan);
        check(Math.Abs(rawTall * S - 152.4) < 0.01, string.Format(IC,
            "6 inches tall: the model comes out {0:0.##} mm tall at {1:0.##} % ({2})", rawTall * S, job.ScaleValue, sizeHint.Text));
        check(sizeBox.Text == "6" && sizeHint.Text.Contains("6 in tall") && sizeHint.Text.Contains("152.4 mm"),
            "the box and the line under it say so: \"" + sizeHint.Text + "\"");
        Snap(Path.Combine(outDir, "1_size_in_inches.png"), null, 1);

        // Typing a unit switches the unit combo to feet and leaves only the number "1" in the box,
        // giving 304.8 mm.
        sizeBox.Text = "1 ft";
        ApplySize();
        await Task.Delay(600);
        S = CutPipeline.ScaleFor(ws, job, row.Plan);
        check(Math.Abs(rawTall * S - 304.8) < 0.01 && sizeUnitCombo.SelectedIndex == 3 && sizeBox.Text == "1",
            string.Format(IC, "\"1 ft\" typed: {0:0.##} mm tall, and the unit follows what was typed ({1} {2})",
                rawTall * S, sizeBox.Text, sizeUnitCombo.SelectedItem));
        sizeBox.Text = "nonsense";
        ApplySize();
        // Text that is no size must leave the scale exactly as it was and put the previous "1"
        // back in the box.
        check(Math.Abs(CutPipeline.ScaleFor(ws, job, row.Plan) - S) < 1e-12 && sizeBox.Text == "1",
            "something that is no size changes nothing: " + StatusText.Text);

        // Bigger than the plate: the step says so and offers a button for it.
        check(!row.Fits && scaleResults.Children.OfType<TextBlock>().Any(t => t.Text.Contains("bigger than the plate")),
            "at 1 ft tall it is bigger than the plate, and the step says so");
        // The button is found by its caption among the WrapPanels inside scaleResults.
        var cutsButton = scaleResults.Children.OfType<WrapPanel>().SelectMany(w => w.Children.OfType<Button>())
            .FirstOrDefault(b => b.Content is string s && s.Contains("Plan the cut"));
        check(cutsButton != null, "with a button to plan the cuts and preview");
        Snap(Path.Combine(outDir, "2_needs_cuts.png"), null, 1);

        // --- Plan the cuts ------------------------------------------------------------------------------
        await PlanAndPreview();
        // Pin and coupon pieces are left out of the count. More than one real piece, with nothing
        // left unplaced, shows the cuts were actually made.
        check(row.Plan.Planes.Count > 0 && lastResult != null && lastResult.Pieces.Count(p => !p.IsPins && !p.IsCoupon) > 1
              && lastResult.Unplaced.Count == 0,
            string.Format(IC, "the button planned {0} cut(s) and previewed: {1}", row.Plan.Planes.Count, StatusText.Text));
        check(ViewGallery.IsChecked == true && StaleBar.Visibility != Visibility.Visible, "and shows All plates, with no mark");
        await Task.Delay(800);
        Snap(Path.Combine(outDir, "3_planned_and_previewed.png"), null, 1);

        // --- One cut across Z ---------------------------------------------------------------------------
        sizeUnitCombo.SelectedIndex = 0;
        sizeBox.Text = "100";
        ApplySize();
        await Task.Delay(400);
        S = CutPipeline.ScaleFor(ws, job, row.Plan);
        // From here on the model is 100 mm tall, and cut positions are given as model millimeters
        // times S.
        check(Math.Abs(rawTall * S - 100.0) < 0.01, string.Format(IC, "100 mm tall for the rest: scale {0:0.###}", S));

        ViewModel.IsChecked = true;
        ShowStep(2);
        ClearPlanes();
        // A single cut across axis 2, which is Z, selected so that the view shows its grip.
        AddPlane(2);
        planesList.SelectedIndex = 0;
        // Sets the camera angles for the view, followed by a wait for the grip to be drawn.
        yaw = -55; pitch = 28;
        UpdateCamera();
        await Task.Delay(2500);
        check(Overlay.Grip.HasValue, "the selected cut has a grip in the 3D view");
        // planeLevels is filled in the background, so this polls up to 50 × 100 ms, 5 s in all,
        // before giving up.
        for (int i = 0; i < 50 && planeLevels == null; i++) await Task.Delay(100);
        // The flat faces must include 10·S and 28·S. No level may lie within 0.3 mm of 0 or of
        // 40·S, which keeps the object's two ends out of the list.
        check(planeLevels != null && planeLevels.Any(l => Math.Abs(l - 10 * S) < 1e-6)
              && planeLevels.Any(l => Math.Abs(l - 28 * S) < 1e-6)
              && !planeLevels.Any(l => l < 0.3 || l > 40 * S - 0.3),
            "the flat faces across Z were found, without the object's two ends: "
            + (planeLevels == null ? "none" : string.Join(", ", planeLevels.OrderBy(l => l).Select(l => l.ToString("0.##", IC)))) + " mm");

        // --- the grip: pressing and moving on it moves the cut -----------------------------------------
        Point grip = Overlay.Grip.HasValue && CurrentView.Project(Overlay.Grip.Value, out var gp, out var dp) ? gp : default;
        Snap(Path.Combine(outDir, "4_grip.png"), null, 1);

        double posBefore = posSlider.Value;
        PressAt(grip, MouseButton.Left);
        check(planeDragging, "pressing the mouse on the grip takes hold of the cut");
        if (planeDragging)
        {
            // Moves 30 px along the drag arrow. The expected travel is 30 / planeDragPxPerMm, so
            // at 4 px/mm that is 7.5 mm, and the check allows 0.051 mm of difference.
            Point to = grip + planeDragDir * 30;
            MoveTo(to);
            double movedMm = posSlider.Value - posBefore;
            double expect = 30 / planeDragPxPerMm;
            check(Math.Abs(movedMm - expect) <= 0.051,
                string.Format(IC, "30 pixels along its arrow move the cut {0:0.00} mm (the screen says {1:0.00} mm there)", movedMm, expect));
            check(Overlay.GripText != null && Overlay.GripText.Contains("mm"), "the grip says where the cut is: " + Overlay.GripText);

            // near a flat face the cut catches on it, and the grip says so
            double below = 10 * S + 0.4;  // just past the face at 10 mm
            MoveTo(grip + planeDragDir * ((below - posBefore) * planeDragPxPerMm));
            check(Math.Abs(posSlider.Value - 10 * S) < 1e-9 && Overlay.GripText != null
                  && Overlay.GripText.Contains("flat face"),
                string.Format(IC, "dragged to {0:0.00} mm it catches on the plate's top face at {1:0.00} mm: {2}",
                    below, posSlider.Value, Overlay.GripText));
            Snap(Path.Combine(outDir, "5_grip_on_a_face.png"), null, 1);

            await ReleaseAt(grip, MouseButton.Left, true);
            // The slider is in scaled millimeters while the plan stores raw model coordinates,
            // which is why the position is checked as Mn[2] + 10.
            check(!planeDragging && Math.Abs(row.Plan.Planes[0].Pos - (info.Mn[2] + 10.0)) < 1e-9,
                "letting go leaves the cut there: " + StatusText.Text);
        }

        // --- the eyedropper: aim at a flat face and the cut goes on it --------------------------------
        posSlider.Value = 17 * S;
        await Task.Delay(600);

        SetFaceMode(true);
        check(faceMode && ViewHint.Text == FaceHintText, "On a face is on, and the view says what to do");
        // a corner of the view, beside the model
        Point empty = new Point(6, Viewport.ActualHeight - 6);
        await CutAlongFace(empty);
        check(faceMode && StatusText.Text.Contains("shows no model"),
            "a click beside the model says so and waits for another: " + StatusText.Text);

        // a point on the top of the step at 28 mm
        CurrentView.Project(ToScene(info.Mn[0] + 70, info.Mn[1] + 30, info.Mn[2] + 28, info, S), out Point real, out _);
        await CutAlongFace(real);
        await Task.Delay(800);
        PlaneSpec top = row.Plan.Planes[0];
        check(!faceMode && top.Axis == 2 && Math.Abs(top.Pos - (info.Mn[2] + 28)) < 1e-6
              && top.TiltA == 0 && top.TiltB == 0,
            string.Format(IC, "a click on the step's top puts the cut on it: across {0} at {1:0.00} mm ({2})",
                top.AxisName, (top.Pos - info.Mn[2]) * S, StatusText.Text));
        Snap(Path.Combine(outDir, "6_on_a_face.png"), null, 1);

        // --- Preview: two pieces, with closed faces ---------------------------------------------------
        await DoRun(false);
        BuildResult br = lastResult;
        check(br != null && br.Pieces.Count(p => !p.IsPins && !p.IsCoupon) == 2,
            "a Preview of it makes two pieces: " + StatusText.Text);
        if (br != null)
        {
            check(!br.Warnings.Any(w => w.Contains("open edges")),
                "with closed cut faces" + (br.Warnings.Count > 0 ? " (warnings: " + string.Join(" | ", br.Warnings) + ")" : ""));
            double pieceVol = br.Pieces.Where(p => !p.IsPins && !p.IsCoupon).Sum(p => p.VolumeCm3);
            // The pieces' volume may not exceed the expected volume by more than 0.01 cm3 and must
            // stay above 99.5 % of it. The gap allows for the pin holes.
            check(pieceVol <= br.ExpectedVolumeCm3 + 0.01 && pieceVol > 0.995 * br.ExpectedVolumeCm3,
                string.Format(IC, "and all of the model in them but the pin holes: {0:0.00} of {1:0.00} cm3",
                    pieceVol, br.ExpectedVolumeCm3));
            var heights = br.Pieces.Where(p => !p.IsPins && !p.IsCoupon).Select(p => p.SizeZ).OrderBy(x => x).ToList();
            // The cut at 28 mm splits the model into pieces of 12·S and 28·S, each allowed within
            // 0.05 mm.
            check(heights.Count == 2 && Math.Abs(heights[0] - 12 * S) < 0.05 && Math.Abs(heights[1] - 28 * S) < 0.05,
                "one piece " + (heights.Count > 0 ? heights[0].ToString("0.##", IC) : "?") + " mm tall, the other "
                + (heights.Count > 1 ? heights[1].ToString("0.##", IC) : "?") + " mm");
        }

        ViewPieces.IsChecked = true;
        await Task.Delay(2500);
        Snap(Path.Combine(outDir, "7_pieces.png"), null, 1);

        // --- the connector step: glued, taken apart, snapped, back -------------------------------------
        ShowStep(3);
        await Task.Delay(500);
        // cards lists the shown cards in order by looking up each RadioButton in connectorCard.
        // marked lists the connectors whose Recommended pill is visible.
        Func<string> cards = () => string.Join(", ", connectorCards.Children.OfType<RadioButton>()
            .Select(rb => connectorOrder.First(t => connectorCard[t] == rb).ToString()));
        Func<string> marked = () => string.Join(", ", connectorPill.Where(kv => kv.Value.Visibility == Visibility.Visible)
            .Select(kv => kv.Key.ToString()));
        // Glued shows all six cards in this order, with PrintedPins marked.
        check(holdButtons[0].IsChecked == true && cards() == "PrintedPins, Plugs, Dovetail, Puzzle, SteelDowels, None"
              && marked() == "PrintedPins", "glued: " + cards() + "; recommended " + marked() + " (" + connectorWhy.Text + ")");
        Snap(Path.Combine(outDir, "8_joints_glued.png"), null, 1);

        holdButtons[1].IsChecked = true;  // taken apart
        await Task.Delay(500);
        // Choosing taken apart also switches the job's connector to the recommended Magnets, since
        // the model is 100 mm tall.
        check(job.Connector == ConnectorType.Magnets && cards() == "Magnets, ScrewInserts"
              && marked() == "Magnets",
            "taken apart again, a small model: " + cards() + "; recommended and chosen " + job.Connector + " (" + connectorWhy.Text + ")");
        sizeBox.Text = "400";
        ApplySize();
        await Task.Delay(500);
        // At 400 mm the recommendation moves to ScrewInserts, but the connector already chosen is
        // not overwritten.
        check(marked() == "ScrewInserts" && job.Connector == ConnectorType.Magnets,
            "the same model 400 mm tall: recommended " + marked() + ", and the choice made stays " + job.Connector
            + " (" + connectorWhy.Text + ")");
        // Sets the size back to 100 mm for the remaining steps.
        sizeBox.Text = "100";
        ApplySize();

        holdButtons[2].IsChecked = true;  // snapped
        await Task.Delay(400);
        check(job.Connector == ConnectorType.SnapFit && cards() == "SnapFit" && marked() == "SnapFit",
            "snapped together: " + cards());
        holdButtons[0].IsChecked = true;
        await Task.Delay(400);
        check(job.Connector == ConnectorType.PrintedPins, "back to glued: " + job.Connector);

        // tiles in an even grid: keys are recommended
        job.PlanMode = CutPlanMode.Grid;
        RebindSettingsOnly();
        check(marked() == "Puzzle", "tiles in an even grid: recommended " + marked() + " (" + connectorWhy.Text + ")");
        job.PlanMode = CutPlanMode.Free;
        RebindSettingsOnly();

        // --- how tight, and that the numbers are editable ----------------------------------------------
        RadioButton[] fitButtons = fitChoices[^1];  // the last joint's fit choices
        check(FitOf() == 0 && fitButtons[0].IsChecked == true, "the fit starts as Glue fit: " + fitHints[^1].Text);
        fitButtons[1].IsChecked = true; // Press fit
        await Task.Delay(300);
        // Exact comparisons work here because each fit assigns fixed constants rather than
        // computing them.
        check(job.ClearanceVerticalMm == 0.1 && job.ClearanceHorizontalMm == PressH && job.KeyClearanceMm == 0.1
              && fitButtons[1].IsChecked == true,
            string.Format(IC, "Press fit sets {0} / {1} mm and {2} mm for keys: {3}",
                job.ClearanceVerticalMm, job.ClearanceHorizontalMm, job.KeyClearanceMm, fitHints[^1].Text));
        Snap(Path.Combine(outDir, "9_joints_press_fit.png"), null, 1);

        // The value is set on the job directly, and Checkpoint records it so that Undo can return
        // to 0.17 after Glue fit changes it.
        job.ClearanceVerticalMm = 0.17; // a number of one's own, as a text box leaves it
        RebindSettingsOnly();
        Checkpoint("own");
        check(FitOf() == 2 && fitButtons[2].IsChecked == true, "a number of one's own reads as My own");
        fitButtons[0].IsChecked = true; // and Glue fit puts the old numbers back
        await Task.Delay(300);
        check(job.ClearanceVerticalMm == 0.2 && job.ClearanceHorizontalMm == GlueH && job.KeyClearanceMm == 0.2,
            "Glue fit puts the numbers every job had before back");
        Undo();
        await Task.Delay(300);
        check(job.ClearanceVerticalMm == 0.17, "and one Ctrl+Z takes that back");
        Redo();

        // --- export: full size, closed faces -----------------------------------------------------------
        job.OutputPath = Path.Combine(Path.GetFullPath(outDir), "selftest_build.3mf");
        RebindSettingsOnly();
        job.Save(Path.Combine(outDir, "selftest_job.json"));
        await DoRun(true);   // the Build
        check(File.Exists(job.OutputPath) && !StatusText.Text.Contains("CHECK FOUND"),
            "the Build wrote a file that passes its check: " + StatusText.Text);

        await finish();
    }

    /// <summary>
    /// Maps a connector to its hold index: 1 for taken apart, 2 for snapped, and 0, glued, for
    /// everything else.
    /// </summary>
    static int HoldOf(ConnectorType c) => c switch
    {
        ConnectorType.Magnets or ConnectorType.ScrewInserts => 1,
        ConnectorType.SnapFit => 2,
        _ => 0
    };

    /// <summary>
    /// What to recommend for how the pieces are held, and the one line that says why: snapped
    /// gets snap fits; taken apart gets magnets, or screw inserts once the model is big enough
    /// to be heavy; glued gets keys on an even grid and loose pins otherwise.
    /// </summary>
    ConnectorType Recommended(int how, out string why)
    {
        // how is the hold index: 2 snapped, 1 taken apart, and any other value is treated as
        // glued.
        if (how == 2) { why = "Barbed pins lock into their sockets, so nothing has to be glued."; return ConnectorType.SnapFit; }
        if (how == 1)
        {
            // Finds the longest scaled side among the included rows. Scales that are zero,
            // negative or infinite are skipped, and with no workspace longest stays 0, which gives
            // Magnets.
            double longest = 0;
            if (ws != null)
                foreach (ObjectRow r in objectRows.Where(r => r.Include))
                {
                    double sc = CutPipeline.ScaleFor(ws, job, r.Plan);
                    if (sc > 0 && !double.IsInfinity(sc)) longest = Math.Max(longest, r.Info.Longest * sc);
                }
            // The threshold is inclusive: a model exactly HeavyFromMm long already gets
            // ScrewInserts.
            if (longest >= HeavyFromMm)
            {
                why = "Pieces of a model this big are heavy: screws hold them, and they come apart again.";
                return ConnectorType.ScrewInserts;
            }
            why = "Light pieces lift apart and click back together with magnets.";
            return ConnectorType.Magnets;
        }
        // Glued: keys when tiling on a grid, loose pins in every other plan mode.
        if (job.PlanMode == CutPlanMode.Grid)
        {
            why = "Tiles line up along every edge with keys that slide together.";
            return ConnectorType.Puzzle;
        }
        why = "Loose pins line the pieces up for gluing, and are the easiest to print.";
        return ConnectorType.PrintedPins;
    }

    /// <summary>
    /// cards.Children must hold RadioButtons in the same order as order, each with a StackPanel
    /// content whose first child is the name TextBlock. Anything else makes the casts below throw.
    /// </summary>
    void BuildConnectorGuide(StackPanel card, StackPanel cards, params ConnectorType[] order)
    {
        connectorCards = cards;
        connectorOrder.Clear();
        connectorOrder.AddRange(order);
        // each card gets the word "Recommended" as a pill, hidden on all but one
        for (int i = 0; i < order.Length; i++)
        {
            RadioButton rb = (RadioButton)cards.Children[i];
            connectorCard[order[i]] = rb;
            StackPanel content = (StackPanel)rb.Content;
            TextBlock name = (TextBlock)content.Children[0];
            content.Children.RemoveAt(0);
            // The name is moved into a DockPanel. The pill is added first and docked right, so the
            // name fills the rest of the row.
            DockPanel head = new();
            Border pill = Pill("Recommended", "good");
            pill.Margin = new Thickness(8, 0, 0, 0);
            pill.Visibility = Visibility.Collapsed;
            pill.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(pill, Dock.Right);
            head.Children.Add(pill);
            head.Children.Add(name);
            content.Children.Insert(0, head);
            // The pill is stored by connector type so the recommendation code can show just one of
            // them.
            connectorPill[order[i]] = pill;
        }
        // before the cards: how the pieces will be held, and why the recommended one
        int at = card.Children.IndexOf(cards);
        TextBlock holdLabel = new() { Text = "The pieces will be", Style = St("Label"), Margin = new Thickness(0, 0, 0, 4) };
        Border holdHost = new() { Style = St("SegmentHost"), Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        StackPanel segs = new() { Orientation = Orientation.Horizontal };
        holdButtons = new RadioButton[HoldTexts.Length];
        for (int i = 0; i < HoldTexts.Length; i++)
        {
            // k copies i so that each handler keeps its own index instead of the loop's final
            // value.
            int k = i;
            RadioButton seg = new()
            {
                Style = St("Segment"), Content = HoldTexts[i], GroupName = "hold", ToolTip = HoldTips[i]
            };
            AutomationProperties.SetAutomationId(seg, "Hold" + i);
            // While holdLoading is set, checking a segment from code does not call SetHold.
            seg.Checked += (_, _) => { if (!holdLoading) SetHold(k); };
            holdButtons[i] = seg;
            segs.Children.Add(seg);
        }
        holdHost.Child = segs;
        connectorWhy = new TextBlock
        {
            Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        };
        card.Children.Insert(at, connectorWhy);
        card.Children.Insert(at, holdHost);
        card.Children.Insert(at, holdLabel);
    }
}
