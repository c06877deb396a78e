/*
 * Runs two scripted self-tests inside the studio window, each of which drives the real UI with
 * simulated clicks, drags, slider moves and button handlers, then exits the application with a
 * result code. RingSelfTest opens a saved job, checks undo, checks the view's projection against
 * WPF, draws cuts, picks rings, and then hands off to BuildAndFinish, which builds, checks the
 * result, saves pictures and the log, and shuts down. ImportSelfTest goes from model files through
 * the open dialog, the import, scaling, automatic planning and a build, and ends by reopening the
 * saved job after its project has been deleted. In both tests a local check delegate logs each
 * result and sets the code to 20 at the first failure. Awaits of WaitStats and fixed delays give
 * the scene and the background analysis time to settle before state is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using Cytaren.Shared;

namespace ScaleCut.App
{
    public partial class StudioWindow : Window
    {
        #region Proving it

        // Walks the app through a whole cut and checks what it did,
        // writing pictures next to the log so somebody can look.
        async Task RingSelfTest(string jobPath, string outDir)
        {
            // The folder is created first so that every later Snap and the final log write have
            // somewhere to go.
            Directory.CreateDirectory(outDir);
            // rc stays 0 until the first failed check and then stays at 20, so one early failure
            // is not hidden by later passes.
            int rc = 0;
            // The delegate captures rc, which is why BuildAndFinish is handed a Func<int> rather
            // than the number: it has to see failures from its own checks as well.
            Action<bool, string> check = delegate(bool ok, string what)
            {
                LogAsync("ringtest: " + (ok ? "ok   " : "FAIL ") + what);
                if (!ok && rc == 0) rc = 20;
            };

            await OpenJobPath(jobPath, true);
            ShowStep(2);
            SelectObject(objectRows[0], 0, true);
            // After undo and redo the code reads current.Plan again instead of relying on these
            // references.
            var plan = current.Plan; var info = current.Info;
            // S converts model units to millimetres: later, 5 / S is a 5 mm margin and a
            // difference multiplied by S is reported in mm.
            double S = CutPipeline.ScaleFor(ws, job, plan);
            var so = ws.Object(plan.ObjectId);
            // The saved job's first cut is kept so later edits can be compared with it and so it
            // can be redrawn later.
            var reference = plan.Planes[0].Clone();
            // This is the middle of the bounding box on each axis; for example, x from 0 to 100
            // gives 50.
            var center = new[] { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2, (info.Mn[2] + info.Mx[2]) / 2 };

            await WaitStats();
            await Task.Delay(400);
            // A null ring list means the plane carries no ring choice of its own, and merely
            // opening the job must not give it one.
            check(plan.Planes[0].Rings == null, "a cut from a saved job stays as it was until it is edited");
            // The slider is nudged by one and undone straight away; the check below requires both
            // the null list and the position, to within 1e-9, to come back.
            posSlider.Value = posSlider.Value + 1;
            Undo();
            await Task.Delay(500);
            await WaitStats(); await Task.Delay(400);
            plan = current.Plan;
            check(plan.Planes[0].Rings == null && Math.Abs(plan.Planes[0].Pos - reference.Pos) < 1e-9,
                  "nor when an edit of it is undone straight away");

            // Planes are cleared and connectors turned off, and the camera is set to a nearly
            // level side view (yaw -90, pitch 5), so a horizontal screen line maps to a level cut;
            // the long delay lets the scene rebuild.
            ClearPlanes();
            job.Connector = ConnectorType.None;
            yaw = -90; pitch = 5; UpdateScene(true);
            await Task.Delay(4000);
            UpdateLayout();

            // The projection has to agree with WPF, or everything below
            // lands in the wrong place.
            var m2d = SceneVisual.TransformToAncestor(Viewport);
            var probe = new[] { new Point3D(0, 0, 0), new Point3D(40, -30, 20), new Point3D(-60, 25, 80) };
            double worst = 0;
            foreach (var p in probe)
            {
                Point mine, theirs; double zz;
                if (CurrentView.Project(p, out mine, out zz) && m2d.TryTransform(p, out theirs))
                    worst = Math.Max(worst, (mine - theirs).Length);
            }
            check(worst < 0.5, string.Format(IC, "projection agrees with WPF to {0:F3} px", worst));

            reference.Frame(center);
            // Maps a model point through ToScene and the current view to window pixels; the
            // success flag of Project is ignored here.
            Func<double, double, double, Point> screen = (x, y, z) =>
            {
                Point pt; double zz;
                CurrentView.Project(ToScene(x, y, z, info, S), out pt, out zz);
                return pt;
            };
            // The line runs from 5 mm left of the model's minimum x to 5 mm right of its maximum,
            // at the middle y, with the reference cut's position as the third coordinate.
            var a = screen(info.Mn[0] - 5 / S, center[1], reference.Pos);
            var b = screen(info.Mx[0] + 5 / S, center[1], reference.Pos);
            SetDrawMode(true);
            check(drawMode, "Draw a cut turns drawing on");
            // Press, move and release make up one drag; the picture is taken before the release so
            // that it shows the line being drawn.
            PressAt(a, MouseButton.Left);
            MoveTo(b);
            Snap(Path.Combine(outDir, "r1_drawing.png"));
            await ReleaseAt(b, MouseButton.Left, true);
            check(!drawMode, "drawing ends with the line");
            check(plan.Planes.Count == 1, "the line added one cut");
            var pl = plan.Planes[0];
            check(pl.Axis == reference.Axis && !pl.Tilted,
                  string.Format(IC, "a level line in a level view is a straight cut (axis {0}, tilt {1}/{2})", pl.Axis, pl.TiltA, pl.TiltB));
            // The position error is converted to millimetres and must be under 8.
            check(Math.Abs(pl.Pos - reference.Pos) * S < 8,
                  string.Format(IC, "it sits where the line was drawn ({0:F2} mm off)", Math.Abs(pl.Pos - reference.Pos) * S));

            await WaitStats(); await Task.Delay(600);
            // Minor rings are the tips and specks; all the others count as real rings.
            var real = rings.Rings.Where(r => !r.Minor).ToList();
            int tips = rings.Rings.Count - real.Count;
            LogAsync(string.Format(IC, "ringtest: {0} ring(s) to choose from, {1} tip(s) and speck(s) not shown", real.Count, tips));
            // Without a ring list on the plane there must be no minor rings; with one there must
            // be minor rings, and the list must hold exactly the real ones, so 3 real and 2 minor
            // rings need a list of 3.
            check(pl.Rings == null ? tips == 0 : tips > 0 && pl.Rings.Count == real.Count,
                  "a line across everything goes through every ring worth cutting and leaves the tips");
            Snap(Path.Combine(outDir, "r2_all_rings.png"));

            // With fewer than two real rings there is nothing to pick, so the test checks the
            // single-ring case, redoes the cut from the buttons, and ends with a two-piece build.
            if (real.Count < 2)
            {
                // Nothing to choose between, and the picker stays out of
                // the way.
                check(Overlay.Rings.Count == 0 && ringsPanel.Visibility != Visibility.Visible, "nothing to pick is shown");
                // One ring means there is nothing to choose between, and
                // the tips were left to the printer.
                check(!rings.Rings.Any(r => r.Minor && r.Cut), "the tips are left whole");

                check(real[0].Cut, "the one ring is cut");

                ClearPlanes();
                AddPlane(reference.Axis);
                await WaitStats(); await Task.Delay(300);
                // The slider measures millimetres from the model's minimum on the cut axis: a Pos
                // of 30 with a minimum of 10 and S of 2 gives 40.
                posSlider.Value = (reference.Pos - info.Mn[reference.Axis]) * S;
                await Task.Delay(500);
                await WaitStats(); await Task.Delay(500);
                var loose = current.Plan.Planes[0];
                check(loose.Rings != null && loose.Rings.Count == 1 && rings != null
                      && !rings.Rings.Any(r => r.Minor && r.Cut),
                      "a cut from the buttons moved there leaves the tips whole too");
                check(Overlay.Rings.Count == 0 && ringsPanel.Visibility != Visibility.Visible, "and shows nothing to pick");
                await BuildAndFinish(outDir, 2, check, () => rc);
                return;
            }

            // The camera is tilted so the rings can be seen from above; ringSpot projects a ring's
            // overlay centre to a screen point for clicking.
            yaw = -60; pitch = 28; UpdateCamera();
            await Task.Delay(800);
            // The first real ring in the list is the one this test treats as the biggest.
            var biggest = real[0];
            Func<int, Point> ringSpot = i =>
            {
                Point c; double zz;
                CurrentView.Project(Overlay.Rings.First(v => v.Index == i).Center, out c, out zz);
                return c;
            };
            var spot = ringSpot(biggest.Index);

            // Turning the view is a drag that starts over the ring, and
            // must not pick it.
            PressAt(spot, MouseButton.Left);
            // A ring count of -1 stands for no ring list, so the comparison also covers the null
            // case.
            double before = yaw;
            int beforeList = pl.Rings == null ? -1 : pl.Rings.Count;
            // A 60-pixel drag has to count as turning the view, so yaw must change while the ring
            // count stays the same.
            MoveTo(new Point(spot.X + 60, spot.Y));
            await ReleaseAt(new Point(spot.X + 60, spot.Y), MouseButton.Left, true);
            check(yaw != before && (pl.Rings == null ? -1 : pl.Rings.Count) == beforeList,
                  "a drag turns the view and picks nothing");

            // Turn back and pick one on its own.
            yaw = -60; pitch = 28; UpdateCamera();
            await Task.Delay(300);
            spot = ringSpot(biggest.Index);
            PressAt(spot, MouseButton.Left);
            // A 1-pixel move still counts as a click, which toggles the ring off and leaves one
            // fewer than all the real rings in the list.
            MoveTo(new Point(spot.X + 1, spot.Y));
            await ReleaseAt(new Point(spot.X + 1, spot.Y), MouseButton.Left, true);
            check(pl.Rings != null && pl.Rings.Count == real.Count - 1, "a click leaves the ring whole");
            check(!Overlay.Rings.First(v => v.Index == biggest.Index).Cut, "the view shows it left whole");

            await WaitStats(); await Task.Delay(400);
            // None empties the ring list without making it null, so the plane still carries an
            // explicit choice.
            SetAllRings(false);
            check(pl.Rings != null && pl.Rings.Count == 0, "None leaves every ring whole");
            await WaitStats();

            ToggleRing(biggest.Index);
            await WaitStats(); await Task.Delay(800);
            check(pl.Rings != null && pl.Rings.Count == 1, "one ring picked");
            real = rings.Rings.Where(r => !r.Minor).ToList();
            LogAsync("ringtest: picking the biggest alone: " + string.Join(", ",
                real.Select(r => (r.Index + 1) + (r.Cut ? " cut" : r.Blocked ? " blocked" : " whole"))) +
                "; also cut " + string.Join(",", rings.AlsoCut));
            // The engine's view must agree: exactly one real ring is either cut or blocked, and
            // the first real ring is the picked one.
            check(real.Count(r => r.Cut) + real.Count(r => r.Blocked) == 1 && real[0].Picked,
                  "the engine agrees: only that ring is picked");
            // Picking a single ring must make the engine move at least one surface.
            check(rings.Moved > 0, rings.Moved + " surface(s) move to stay with what they are joined to");
            Snap(Path.Combine(outDir, "r3_one_ring.png"));

            // Undo goes back past the whole-ring pick, and redo brings
            // it back to the same job.
            string picked = job.ToJson();
            Undo();
            await WaitStats();
            check(current.Plan.Planes[0].Rings != null && current.Plan.Planes[0].Rings.Count == 0,
                  "undo goes back to no ring picked");
            Redo();
            await WaitStats(); await Task.Delay(400);
            check(job.ToJson() == picked, "redo brings the pick back");

            // The pick is remembered on its own, so moving the plane
            // does not lose it.
            plan = current.Plan; pl = plan.Planes[0];
            var kept = pl.Rings[0];
            // Moving the plane by half a millimetre must keep the single pick, tracked by ring
            // index, on the same ring.
            posSlider.Value = posSlider.Value + 0.5;
            await Task.Delay(300);
            await WaitStats(); await Task.Delay(800);
            var after = current.Plan.Planes[0].Rings;
            check(after != null && after.Count == 1
                  && rings.Rings.Single(r => r.Picked && !r.Minor).Index == biggest.Index,
                  "the pick follows the plane");

            // Undo the move, let it recompute, then put the plane across
            // the small ring only, through the view.
            Undo();
            await WaitStats(); await Task.Delay(400);
            plan = current.Plan; pl = plan.Planes[0];
            ClearPlanes();
            await WaitStats();
            yaw = -90; pitch = 5; UpdateCamera();

            // The reference plane is analysed on its own, apart from the live plan, to get the
            // outline loops of the last real ring.
            var rigid = RingCuts.Analyze(ws, so, new List<PlaneSpec> { reference },
                                         0, S).Rings;
            var much = rigid.Where(r => !r.Minor).ToList();
            var small = much.Last();
            double lo = double.MaxValue, hi = double.MinValue;
            // Xyz holds x, y, z triples, so stepping by 3 from index 0 reads only the x values and
            // gives the ring's extent across the view.
            foreach (var l in small.Loops)
                for (int i = 0; i < l.Xyz.Length; i += 3) { lo = Math.Min(lo, l.Xyz[i]); hi = Math.Max(hi, l.Xyz[i]); }
            // The line reaches past the ring by 0.25 times its width on each side, so a 20-unit
            // ring gets 5 extra each side.
            double extra = (hi - lo) * 0.25;
            var x1 = screen(lo - extra, center[1], reference.Pos);
            var x2 = screen(hi + extra, center[1], reference.Pos);
            SetDrawMode(true);
            PressAt(x1, MouseButton.Left);
            MoveTo(x2);
            await ReleaseAt(x2, MouseButton.Left, true);
            await WaitStats(); await Task.Delay(600);
            pl = current.Plan.Planes[0];
            real = rings.Rings.Where(r => !r.Minor).ToList();
            // The shorter line must give the plane a ring list that leaves the first real ring
            // unpicked, and must pick a ring whose centre lies within 5 mm of the small ring's
            // centre.
            check(pl.Rings != null && !real[0].Picked,
                  string.Format(IC, "a short line leaves the big ring whole ({0} of {1} rings picked)",
                  pl.Rings == null ? real.Count : pl.Rings.Count, real.Count));
            check(real.Any(r => r.Picked && Math.Sqrt(G3.Dist2(r.Center, small.Center)) * S < 5),
                  "and takes the ring it crossed");
            Snap(Path.Combine(outDir, "r4_short_line.png"));

            // And what the thing has exists whatever the arithmetic says:
            // cutting that pick (and the rest of the plane's cutting
            // zone, which takes the others the half holds) builds.
            ClearPlanes();
            // This time the cut is added directly from the reference values instead of being
            // drawn, and the cuts panel is refreshed to show it.
            var ring = new PlaneSpec { Axis = reference.Axis, Pos = reference.Pos, TiltA = reference.TiltA, TiltB = reference.TiltB };
            current.Plan.Planes.Add(ring); RefreshCutsPanel(0);
            await WaitStats(); await Task.Delay(400);
            SetAllRings(false);
            await WaitStats();
            // Only the first real ring is picked; if the engine names further rings the cut also
            // has to take, they are accepted so the build matches its suggestion.
            ToggleRing(rings.Rings.Where(r => !r.Minor).First().Index);
            await WaitStats(); await Task.Delay(400);
            if (rings.AlsoCut.Count > 0)
            {
                CutSuggestedRings();
                await WaitStats(); await Task.Delay(400);
            }
            await BuildAndFinish(outDir, 2, check, () => rc);
        }

        /// <summary>
        /// Builds with printed pins and mate labels into outDir, checks the result, saves pictures
        /// and the log, and exits with the code read from rc at that moment.
        /// </summary>
        async Task BuildAndFinish(string outDir, int pieces, Action<bool, string> check, Func<int> rc)
        {
            job.Connector = ConnectorType.PrintedPins; job.MateLabels = true;
            // The output path is made absolute so the build writes into the test folder whatever
            // the current directory is.
            job.OutputPath = Path.Combine(Path.GetFullPath(outDir), "selftest_build.3mf");
            RebindSettingsOnly();
            job.Save(Path.Combine(outDir, "selftest_job.json"));
            await DoRun(true);
            check(File.Exists(job.OutputPath), "the build wrote a file");
            // A status containing "CHECK FOUND" marks a built file that failed its check.
            check(!StatusText.Text.Contains("CHECK FOUND"), "the built file passes its check: " + StatusText.Text);
            // Pin pieces and coupons are not counted as pieces of the model.
            check(lastResult != null && lastResult.Pieces.Count(p => !p.IsPins && !p.IsCoupon) == pieces, pieces + " pieces");
            // A cut through the side of an open object is not a cut that
            // turned out messy: no slicer handles it. Leaving the object
            // open somewhere else is the user's business.
            check(lastResult != null && !lastResult.Warnings.Any(w => w.Contains("open edges") && !w.Contains("already open")),
                  "the cut left no open edges");
            // Every pair that touches the cut is called out, and one that
            // no whole connector fits through says it is glue-only.
            check(lastResult != null && lastResult.Pairs.Count >= 1
                  && (lastResult.Pairs.All(p => p.Pins.Count > 0)
                      || lastResult.Warnings.Any(w => w.Contains("no connector fits"))),
                  "the mate faces have their connectors, or it says why not: " + (lastResult != null ?
                  string.Join("; ", lastResult.Pairs.Select(p => p.PinText)) : "none"));
            // Warnings are logged for the report; when there is no result, an empty list is used
            // so the loop still runs.
            foreach (string w in lastResult != null ? lastResult.Warnings : new List<string>())
                LogAsync("ringtest: warning: " + w);

            // The pieces, and the arrangement, for the report.
            ViewPieces.IsChecked = true;
            // The long delay gives the pieces view time to lay out and render before the picture
            // is taken.
            await Task.Delay(4500);
            Snap(Path.Combine(outDir, "r5_pieces.png"));

            // The log is flushed before LogBox's text is copied to the file, and rc() becomes the
            // process exit code.
            LogAsync("ringtest: result " + (rc() == 0 ? "OK" : "FAILED (" + rc() + ")"));
            FlushLog();
            File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
            Application.Current.Shutdown(rc());
        }

        // The import path, end to end: every file passed as one model
        // opens as a project and becomes the job's source, the scale and
        // the placement come out sensibly, and a build goes through and
        // its check finds nothing.
        async Task ImportSelfTest(string modelArg, string outDir, string scaleText)
        {
            // The check and finish delegates work the same way as in the ring test; finish also
            // records the app version before writing the log and exiting.
            Directory.CreateDirectory(outDir);
            int rc = 0;
            Action<bool, string> check = delegate(bool ok, string what)
            {
                LogAsync("importtest: " + (ok ? "ok   " : "FAIL ") + what);
                if (!ok && rc == 0) rc = 20;
            };
            Func<Task> finish = async delegate
            {
                LogAsync("importtest: version " + AppVersion + ", result " + (rc == 0 ? "OK" : "FAILED (" + rc + ")"));
                FlushLog();
                await Task.Delay(100);
                File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
                Application.Current.Shutdown(rc);
            };

            // Several models arrive as one argument separated by '|', and each is made into a full
            // path.
            var files = modelArg.Split('|').Select(Path.GetFullPath).ToList();
            double scale;
            // A missing, unreadable, zero or negative scale falls back to 200: "150" gives 150,
            // while "abc" or "-5" gives 200.
            if (!double.TryParse(scaleText ?? "200", NumberStyles.Float, IC, out scale) || scale <= 0) scale = 200;

            // Through the same dialog a person would use, including the
            // printer, print settings and colors, so what is checked is
            // the whole of what gets chosen.
            var dlg = new OpenModelDialog(null, files, false, SettingsDir);
            // The dialog is placed far off screen and never activated, so it runs without taking
            // focus; its choice is read after Ready and before it is closed.
            dlg.WindowStartupLocation = WindowStartupLocation.Manual;
            dlg.Left = -20000; dlg.Top = -20000;
            dlg.ShowActivated = false;
            dlg.Show();
            await dlg.Ready;
            await Task.Delay(600);
            Snap(Path.Combine(outDir, "0_open_a_model.png"), (FrameworkElement)dlg.Content);
            var req = dlg.Current();
            dlg.Close();
            check(req != null, "the dialog starts with a printer, print settings and a filament"
                + (req != null ? ": " + req.Machine + " · " + req.Process + " · " + string.Join(" + ", req.Filaments) : ""));
            // Without a printer, print settings and filament there is nothing to import with, so
            // the test finishes early.
            if (req == null) { await finish(); return; }

            bool opened = await OpenModels(files, req);
            check(opened && ws != null, "the model became a project and opened: " + StatusText.Text);
            // Everything below needs an open project, so a failed open ends the test here.
            if (!opened || ws == null) { await finish(); return; }
            check(job.Import != null && job.Import.Models.Count == files.Count,
                  "the job knows which files it was made from");
            check(job.ObjectsAsPlaced && ws.AsPlaced, "objects are read the way the project places them");

            // The model window's title has to be the model's own name, not
            // the project folder it was opened from.
            check(ShownName(ws.SourcePath) == (files.Count == 1
                  ? Path.GetFileName(files[0])
                  : Cytaren.Ops.ModelImport.DisplayName(job.Import)),
                  "it shows under the model's own name: " + ShownName(ws.SourcePath));
            check(string.Equals(Path.GetDirectoryName(job.OutputPath), Path.GetDirectoryName(files[0]), StringComparison.OrdinalIgnoreCase),
                  "the result is offered beside the model: " + job.OutputPath);
            check(ws.Printer.HasSettings && ws.Printer.Preset == req.Machine,
                  "the project has the printer's settings: " + ws.Printer.Preset);
            // Object names must not end in a model extension, optionally followed by _digits:
            // "part.stl" and "part.stl_2" fail, while "part" passes.
            check(objectRows.Count >= files.Count
                  && !objectRows.Any(r => Regex.IsMatch(r.Name ?? "", @"\.(stl|obj|3mf|amf|glb|ply|off)(_\d+)?$", RegexOptions.IgnoreCase)),
                  "objects are named after their files, without the extension: " + string.Join(", ", objectRows.Select(r => r.Name)));
            SelectObject(objectRows[0], 0, true);
            await Task.Delay(3500);
            Snap(Path.Combine(outDir, "1_model.png"));

            // The same files opened the same way find the project that is
            // already there.
            string first = ws.SourcePath;
            // The same request is imported again on a worker thread, and it must report that it
            // reused the project at the same path, compared without regard to case.
            var again = await Task.Run(() => Cytaren.Ops.ModelImport.Run(req, null, default(CancellationToken), null, null));
            check(again.Reused && string.Equals(again.ProjectPath, first, StringComparison.OrdinalIgnoreCase),
                  "opening the same files the same way finds the project made before");

            // Scale in %, as the page has it.
            job.ScaleMode = ScaleMode.PercentOfOriginal; job.ScaleValue = scale;
            RebindAll(false, 0, 0);
            SelectObject(objectRows[0], 0, true);
            ShowStep(1);
            await Task.Delay(1500);
            Snap(Path.Combine(outDir, "2_scale.png"));

            // Place does what the button does.
            await AutoPlan(true);
            ShowStep(2);
            await Task.Delay(2500);
            Snap(Path.Combine(outDir, "3_cuts.png"));
            int cuts = job.Objects.Sum(o => o.Planes.Count);
            LogAsync(string.Format(IC, "importtest: {0} cut(s) planned at {1:0.#} %", cuts, scale));

            // Build on the arrangement the cuts planned.
            job.OutputPath = Path.Combine(Path.GetFullPath(outDir), "selftest_build.3mf");
            RebindSettingsOnly();
            string jobFile = Path.Combine(outDir, "selftest_job.json");
            job.Save(jobFile);
            await DoRun(true);
            check(File.Exists(job.OutputPath), "the build wrote a file");
            check(!StatusText.Text.Contains("CHECK FOUND"), "the built file passes its check: " + StatusText.Text);
            // Every piece must have landed on a plate.
            check(lastResult != null && lastResult.Unplaced.Count == 0, "every piece is on a plate");
            if (lastResult != null) foreach (string w in lastResult.Warnings) LogAsync("importtest: warning: " + w);
            int pieces = lastResult == null ? 0 : lastResult.Pieces.Count(p => !p.IsPins && !p.IsCoupon);
            ViewPieces.IsChecked = true;
            ShowStep(3);
            await Task.Delay(4500);
            Snap(Path.Combine(outDir, "4_pieces.png"));
            ViewGallery.IsChecked = true;
            ShowStep(5);
            await Task.Delay(1500);
            Snap(Path.Combine(outDir, "5_plates.png"));

            // The saved job carries the import and opens again with its
            // project gone.
            string slicedFrom = ws.SourcePath;
            savedJob = job.ToJson();
            try
            {
                File.Delete(slicedFrom);
                File.Delete(slicedFrom + ".import.json");
            }
            catch (IOException) { }
            await OpenJobPath(jobFile, false);
            check(ws != null && File.Exists(ws.SourcePath) && job.Import != null, "the saved job opens again after its project was removed: " + StatusText.Text);
            check(job.Objects.Sum(o => o.Planes.Count) == cuts, "with its " + cuts + " cut(s)");
            // When the build produced no result this passes; otherwise at least one piece must
            // have been made.
            check(lastResult == null || pieces > 0, pieces + " piece(s) were made");
            await finish();
        }

        #endregion
    }
}
