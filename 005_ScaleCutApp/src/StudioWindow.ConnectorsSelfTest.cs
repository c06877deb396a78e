/*
 * Drives the Studio window through the manual-connector workflow and logs a pass or fail line for
 * each step. ConnectorsSelfTest loads the input and makes sure one object has a cut plane. It then
 * opens a ConnectorWindow off screen and feeds it presses, moves, key presses and right-clicks,
 * each converted from face coordinates to canvas points. The pins placed in the dialog go into the
 * job through Accept and KeepConnectors. They are then followed through the Studio's undo history,
 * a preview run, the exploded view, a reopened dialog and a written build, and each stage is
 * compared against one captured copy of the pins. Every early return, and the end of the method,
 * goes through the shared finish routine, which writes the log and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Cytaren.Ops;
using static Cytaren.Ops.Features;

namespace ScaleCut.App;

/// <summary>
/// Self-test for manual connectors. It opens the Joints step, lays connectors on a face by clicking, moves one by dragging, checks keyboard
/// edits and Undo, keeps them in the job, and checks that a preview and a build cut them where they were put. Snapshots and a log are written
/// to the output folder. Exit code: 0 = all checks passed, 20 = a check failed, 1 = the test itself crashed.
/// </summary>
public partial class StudioWindow
{
    /// <summary>
    /// Takes the input file (a job .json or a project), the folder for snapshots and the log, and a
    /// scale percentage that is used only when a project is opened.
    /// </summary>
    async Task ConnectorsSelfTest(string file, string outDir, string scaleText)
    {
        Directory.CreateDirectory(outDir);
        // Only the first problem sets the exit code: check sets 20 only while rc is still 0, and
        // the catch block sets 1 only if no check has failed yet.
        int rc = 0;
        // A failed check does not stop the run, so later checks still log their results.
        Action<bool, string> check = (ok, what) => { LogAsync("connectortest: " + (ok ? "ok   " : "FAIL ") + what); if (!ok && rc == 0) rc = 20; };
        // Logs the final result, flushes the log and pauses briefly before copying LogBox.Text
        // into log.txt, then shuts down with rc as the process exit code.
        Func<Task> finish = async () =>
        {
            LogAsync("connectortest: version " + AppVersion + ", result " + (rc == 0 ? "OK" : "FAILED (" + rc + ")"));
            FlushLog(); await Task.Delay(100);
            File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
            Application.Current.Shutdown(rc);
        };
        Func<IEnumerable<LockedPin>, string> text = pins => string.Join("  ", pins.Select(p => string.Format(IC, "{0}@{1:0.###},{2:0.###}", p.Size, p.U, p.V)));
        // Compares two pin sequences in order, using exact double equality on U and V together
        // with Size, so a pin that moved by any amount, or a change in order, counts as different.
        Func<IEnumerable<LockedPin>, IEnumerable<LockedPin>, bool> same = (a, b) =>
            a.Select(p => (p.U, p.V, p.Size)).SequenceEqual(b.Select(p => (p.U, p.V, p.Size)));
        try
        {
            // The same loading the Studio does when it is given a 3mf or a project
            string path = Path.GetFullPath(file);
            // A .json is opened as a job without being added to the recent list, and it keeps its
            // own scale. Any other file opens as a project with a fresh job, and the scale is then
            // applied.
            if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) await OpenJobPath(path, addRecent: false);
            else
            {
                await OpenProjectPath(path, freshJob: true, asked: false);
                // A missing scale becomes "200", and text that does not parse or is not positive
                // also falls back to 200; for example, "-5" gives 200.
                if (!double.TryParse(scaleText ?? "200", NumberStyles.Float, IC, out double scale) || scale <= 0) scale = 200.0;
                // A null ws means the open failed. Otherwise the scale is set as a percent of the
                // current size, and the bindings and the automatic plan are rebuilt.
                if (ws != null) { job.ScaleMode = ScaleMode.PercentOfCurrent; job.ScaleValue = scale; RebindAll(keepResults: false); await AutoPlan(true); }
            }
            check(ws != null, "opened: " + StatusText.Text);
            if (ws == null) { await finish(); return; }
            // A fresh start keeps nothing
            if (!MateFaces.ByHand(job)) job.Connector = ConnectorType.PrintedPins;
            foreach (ObjectPlan op in job.Objects) op.Mates = null;
            // With no object that has planes, the first object gets one plane through its middle
            ObjectPlan hp = job.Objects.FirstOrDefault(o => o.Include && o.Planes.Count > 0);
            if (hp == null)
            {
                hp = job.Objects[0];
                ObjectInfo pinfo = ws.Info(hp.ObjectId);
                hp.Planes.Add(new PlaneSpec { Axis = 2, Pos = (pinfo.Mn[2] + pinfo.Mx[2]) / 2 });
            }
            // The plan and rowNow lambdas query again on every call, so they see the current
            // objects after rebinds, undo and redo. If the id is no longer found, First throws and
            // the catch block records the failure.
            string id = hp.ObjectId;        // the object is found again by its id
            RebindAll(keepResults: false);
            // Clears the history so that later counts of undo steps start from this prepared
            // state.
            ResetHistory();
            Func<ObjectPlan> plan = () => job.Objects.First(o => o.ObjectId == id);
            Func<ObjectRow> rowNow = () => objectRows.First(r => r.Plan.ObjectId == id);
            SelectObject(rowNow());
            ShowStep(3);                                                // the Joints step
            // The pauses let the step lay itself out and scroll before the snapshot is taken.
            await Task.Delay(800);
            StepScroll.ScrollToBottom(); await Task.Delay(600);
            Snap(Path.Combine(outDir, "0_joints_step.png"));
            // The hand-placement card must be visible, and its combo must hold this exact row
            // instance.
            check(handCard.Visibility == Visibility.Visible && ReferenceEquals(handObjectCombo.SelectedItem, rowNow()), "the Joints step offers Place connectors for " + rowNow().Name);
            // Without any cut face there is nothing to place connectors on, so the run ends here.
            List<MateFace> faces = await FacesFor(rowNow());
            check(faces != null && faces.Count > 0, "its cut faces were found: " + (faces == null ? "none" : faces.Count.ToString(IC)));
            if (faces == null || faces.Count == 0) { await finish(); return; }
            // Box holds the face's min U, min V, max U, max V in face units, and multiplying by S
            // gives millimetres; for example, a width of 0.5 with S=100 logs as 50 mm.
            foreach (MateFace f in faces)
                LogAsync(string.Format(IC, "connectortest: {0}: {1} automatic, outline {2}+{3} loop(s), {4:0.#} x {5:0.#} mm", f.Title, f.Auto.Count, f.OutlineNeg.Count, f.OutlinePos.Count, (f.Box[2] - f.Box[0]) * f.S, (f.Box[3] - f.Box[1]) * f.S));
            // The dialog itself, marked quiet and shown off screen
            ConnectorWindow win = new ConnectorWindow(this, rowNow().Name, faces) { Quiet = true, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false };
            win.Show(); await Task.Delay(700);                          // let the window build
            // Tests the largest face by area; on a tie, OrderByDescending keeps list order, so the
            // earlier face is used.
            int fi = faces.IndexOf(faces.OrderByDescending(f => f.AreaMm2).First());
            win.ShowFace(fi); await Task.Delay(400);                    // laid out, and the pins drawn
            // st is the state object of the face shown now. It is changed in place by the dialog's
            // edits, so later reads of st.Pins and st.ByHand see those edits until another face is
            // shown.
            ConnectorWindow.FaceState st = win.Current; MateFace face = st.Face; ConnectorWindow.FaceView cv = win.Canvas;
            Snap(Path.Combine(outDir, "1_face_automatic.png"), win.Content as FrameworkElement);
            check(!st.ByHand && same(st.Pins, face.Auto) && st.Bad == 0, "the face starts automatic, with the " + face.Auto.Count + " connector(s) a run would give it, all of them fitting");
            // Zoom divided by S gives pixels per millimetre, since S converts face units to mm.
            check(cv.ActualWidth > 200 && cv.Zoom > 0, string.Format(IC, "the face is drawn ({0:0} x {1:0} px, {2:0.##} px to the mm)", cv.ActualWidth, cv.ActualHeight, cv.Zoom / face.S));
            // Click: a free spot grows one connector
            string smallest = face.Sizes[^1].Name, largest = face.Sizes[0].Name;
            int n0 = st.Pins.Count;
            // Free spots are computed against the current pins, so any spot returned should accept
            // at least the smallest size.
            List<double[]> free = ConnectorWindow.FreeSpots(face, smallest, st.Pins);
            check(free.Count > 0, "the face has free spots for another " + smallest + ": " + free.Count);
            if (free.Count == 0) { win.Close(); await finish(); return; }
            // Takes a spot a third of the way into the list rather than the first one; for
            // example, with 9 spots it uses index 3.
            double[] spot = free[free.Count / 3];
            // A press followed by a release at the same point acts as a click; ToScreen maps face
            // coordinates to canvas pixels.
            win.Press(cv.ToScreen(spot[0], spot[1]), false); win.Release();
            check(st.Pins.Count == n0 + 1 && st.ByHand, "a click adds a connector, and the face is placed by hand from then on");
            LockedPin added = st.Pins[^1];
            // Exact equality requires the click to map back to the same face coordinates with no
            // snapping or rounding.
            check(added.U == spot[0] && added.V == spot[1], string.Format(IC, "it sits exactly where the click was ({0:0.###}, {1:0.###})", added.U, added.V));
            // The size is worked out against every pin except the new one, which is the set that
            // existed when the click was made.
            FaceCheck.Size bigHere = face.LargestAt(spot[0], spot[1], st.Pins.Take(st.Pins.Count - 1), out _);
            check(bigHere != null && added.Size == bigHere.Name, "it has the largest size the spot takes: " + added.Size);
            check(win.Selected == st.Pins.Count - 1 && win.InfoText.StartsWith(face.SizeNamed(added.Size).Label, StringComparison.Ordinal), "it is selected and described: " + win.InfoText);
            check(st.Bad == 0, "every connector on the face fits");
            // Undo takes back all of that: the new one, and going by hand
            check(win.Undo() && st.Pins.Count == n0 && !st.ByHand && same(st.Pins, face.Auto), "undo takes the new connector away, and the face is automatic again");
            check(!win.Undo(), "with nothing more to take back, undo does nothing");
            // A click again puts the same one back, and keeps this time
            win.Press(cv.ToScreen(spot[0], spot[1]), false); win.Release();
            added = st.Pins[^1];
            // This second click is not undone, so the face stays placed by hand for the rest of
            // the run.
            check(st.Pins.Count == n0 + 1 && st.ByHand && added.U == spot[0] && added.V == spot[1], "the same click puts it back");
            // Drag: with the other pins as they are, a spot well away from this one is dragged to
            List<LockedPin> others = st.Pins.Take(st.Pins.Count - 1).ToList();
            List<double[]> freeB = ConnectorWindow.FreeSpots(face, added.Size, others).Where(p => Math.Abs(p[0] - spot[0]) + Math.Abs(p[1] - spot[1]) > 3.0 / face.S).ToList();
            if (freeB.Count > 0)
            {
                // Uses the spot two thirds of the way into the list, and drags there through a
                // midpoint so the dialog sees an actual move before the release.
                double[] target = freeB[freeB.Count * 2 / 3];
                win.Press(cv.ToScreen(added.U, added.V), false);
                win.Move(cv.ToScreen((added.U + target[0]) / 2, (added.V + target[1]) / 2), false);
                win.Move(cv.ToScreen(target[0], target[1]), false);
                win.Release();
                check(added.U == target[0] && added.V == target[1], string.Format(IC, "a drag moves it to ({0:0.###}, {1:0.###})", target[0], target[1]));
                // added is read again from the list after undo before its position is checked.
                win.Undo(); added = st.Pins[^1];
                check(added.U == spot[0] && added.V == spot[1], "undo puts it back where the drag began");
                // and once more
                win.Press(cv.ToScreen(added.U, added.V), false);
                win.Move(cv.ToScreen(target[0], target[1]), false); win.Release();
                check(added.U == target[0] && added.V == target[1], "and the drag again moves it");
            }
            // Dragged off the face, the connector shows as not fitting, and a release there puts it back where it was
            double[] fb = face.Box;
            // The target spot is 4 mm left of the face's box, at half its height.
            double px = fb[0] - 4.0 / face.S;           // 4 mm past the face's left edge: clearly off
            double py = (fb[1] + fb[3]) / 2;
            double hereU = added.U, hereV = added.V;
            check(!face.OnFace(px, py), "a spot beside the face is off it");
            win.Press(cv.ToScreen(added.U, added.V), false);
            win.Move(cv.ToScreen(px, py), false);
            // The problem flag is read while the button is still down, before the release moves
            // the pin back.
            bool shownOff = st.Problems[st.Pins.Count - 1] != null;
            win.Release();
            check(shownOff && added.U == hereU && added.V == hereV && win.InfoText.EndsWith("It is back where it was.", StringComparison.Ordinal), "dragged off the face it shows as not fitting, and goes back on release: " + win.InfoText);
            // A click too near the surface is left out too: a half-millimetre grid around the face's centre is searched for a spot on the face
            // that is too close to its surface. If there is none, the check is just not made
            double[] tooClose = null; string why = null;
            // Each grid step is 0.5 mm in face units. gx and gy are half the box size in steps
            // plus 2, so the search reaches slightly past the box; for example, a 20 mm wide box
            // gives gx=22, or 45 columns.
            double cx = (fb[0] + fb[2]) / 2, cy = (fb[1] + fb[3]) / 2, grid = 0.5 / face.S;
            int gx = (int)((fb[2] - fb[0]) / 2 / grid) + 2, gy = (int)((fb[3] - fb[1]) / 2 / grid) + 2;
            // Both loops stop at the first matching spot because their conditions also test
            // tooClose.
            for (int ix = -gx; ix <= gx && tooClose == null; ix++)
                for (int iy = -gy; iy <= gy && tooClose == null; iy++)
                {
                    double qx = cx + ix * grid, qy = cy + iy * grid;
                    // The spot must lie on the face, fit no size at all, and have a reason that
                    // begins with the too-close text.
                    if (face.OnFace(qx, qy) && face.LargestAt(qx, qy, st.Pins, out string pw) == null && pw.StartsWith("Too close to the surface", StringComparison.Ordinal))
                    { tooClose = new[] { qx, qy }; why = pw; }
                }
            if (tooClose != null)
            {
                int beforeClose = st.Pins.Count;
                // Hovers first so the press is made on a spot the dialog has already evaluated.
                win.Move(cv.ToScreen(tooClose[0], tooClose[1]), false);     // hover there first
                win.Press(cv.ToScreen(tooClose[0], tooClose[1]), false); win.Release();
                // The click must leave the count unchanged, and the info line must show the same
                // reason LargestAt gave.
                check(st.Pins.Count == beforeClose && win.InfoText == why, "a click too near the surface adds nothing and says why: " + win.InfoText);
            }
            else LogAsync("connectortest: (no spot on this face is too near the surface for the smallest size)");
            // Editing in place: select one, nudge it with the keyboard, change its size, and remove it
            win.Press(cv.ToScreen(added.U, added.V), false); win.Release();
            check(win.Selected == st.Pins.IndexOf(added), "a click on a connector selects it");
            // one press of the arrow: the pin moves or, with no room, stays and the info says why
            double uBefore = added.U; bool nudged = win.KeyPressed(Key.Right);
            check(nudged && (Math.Abs(added.U - (uBefore + 0.5 / face.S)) < 1e-9 || added.U == uBefore), string.Format(IC, "the right arrow nudges it {0} mm, or says why it can't: {1}", 0.5, win.InfoText));
            // Only runs when there is a second size to switch to; the choice is then reset with
            // null.
            if (face.Sizes.Count > 1) { win.ChooseSize(smallest); check(added.Size == smallest, "picking a size changes the selected connector to " + face.SizeNamed(smallest).Label); win.ChooseSize(null); }
            await Task.Delay(300);
            Snap(Path.Combine(outDir, "2_face_by_hand.png"), win.Content as FrameworkElement);
            // Right-clicks the first pin when automatic pins existed. The count then returns to
            // n0, because one pin was added earlier.
            if (n0 > 0)
            {
                LockedPin c = st.Pins[0];
                win.RightPress(cv.ToScreen(c.U, c.V)); win.RightRelease();
                check(st.Pins.Count == n0 && !st.Pins.Contains(c), "a right-click on a connector removes it");
            }
            // Another click adds one, Delete removes it, and a click adds it again
            List<double[]> free2 = ConnectorWindow.FreeSpots(face, largest, st.Pins);
            if (free2.Count == 0) free2 = ConnectorWindow.FreeSpots(face, smallest, st.Pins);
            if (free2.Count > 0)
            {
                // Adds a pin at the middle spot, deletes it with the key, and clicks again so that
                // it stays. The new pin must be selected after the add for Delete to remove it.
                double[] c = free2[free2.Count / 2];
                int before = st.Pins.Count;
                win.Press(cv.ToScreen(c[0], c[1]), false); win.Release();
                check(st.Pins.Count == before + 1, "another click adds another: " + win.InfoText);
                win.KeyPressed(Key.Delete);
                check(st.Pins.Count == before && win.Selected < 0, "Delete removes the selected one");
                win.Press(cv.ToScreen(c[0], c[1]), false); win.Release();
            }
            // The face the dialog shows now
            List<LockedPin> mine = st.Pins.Select(p => new LockedPin { U = p.U, V = p.V, Size = p.Size }).ToList();
            check(st.Bad == 0 && mine.Count > 0, "the face ends with " + mine.Count + " connector(s) placed by hand, all fitting: " + text(mine));
            int emptied = -1;
            if (faces.Count > 1)
            {
                // Empties a different face (1 when the tested face is 0, otherwise 0), then
                // switches back to check that the tested face kept its pins.
                emptied = fi == 0 ? 1 : 0;
                win.ShowFace(emptied); await Task.Delay(200);
                win.RemoveAll();
                check(win.Current.ByHand && win.Current.Pins.Count == 0, faces[emptied].Title + ": Remove all leaves it placed by hand with none");
                win.ShowFace(fi); await Task.Delay(200);
                check(same(win.Current.Pins, mine), "coming back to the first face finds it as it was left");
            }
            int changed = win.Faces.Count(f => f.Changed);
            // Expects the tested face plus the emptied face, if it had anything to remove. For
            // example, an emptied face with 0 automatic pins and no locked pins gives 0+1>0, so 2
            // faces are counted; with locked pins and 0 automatic pins it gives 0, so 1 face is
            // counted.
            check(changed == 1 + (emptied >= 0 && faces[emptied].Auto.Count + (faces[emptied].Locked == null ? 1 : 0) > 0 ? 1 : 0), changed + " face(s) count as changed");
            await Task.Delay(300);
            Snap(Path.Combine(outDir, "3_before_done.png"), win.Content as FrameworkElement);
            // Done: the job keeps the pins, undoably
            int undoBefore = undo.Count;
            win.Accept();
            // KeepConnectors returns how many faces went into the job, and that must match the
            // dialog's count of changed faces.
            int kept = KeepConnectors(win, id);
            check(kept == changed && plan().Mates != null && plan().Mates.Count == changed, "Done keeps " + changed + " face(s) in the job: " + StatusText.Text);
            // A kept face is matched to the dialog's face by plane, negative cell and positive
            // cell.
            LockedMate keptHere = plan().Mates.FirstOrDefault(m => m.Plane == face.Plane && m.CellNeg == face.CellNeg && m.CellPos == face.CellPos);
            check(keptHere != null && same(keptHere.Pins, mine), "the job has the first face's connectors exactly as placed");
            check(undo.Count == undoBefore + 1, "that is one step to undo");
            // The Joints step text uses the singular for one face and the plural otherwise.
            check(lockText.Text.Contains(changed + (changed == 1 ? " cut face keeps" : " cut faces keep")), "the Joints step says so: " + lockText.Text);
            // The Studio's own undo and redo must remove and restore the whole Done step at once.
            Undo();
            check(plan().Mates == null, "undo takes them out of the job");
            Redo();
            check(plan().Mates != null && plan().Mates.Count == changed, "redo puts them back");
            ShowStep(3);
            await Task.Delay(500); StepScroll.ScrollToBottom(); await Task.Delay(500);
            Snap(Path.Combine(outDir, "4_joints_step_kept.png"));
            // A preview run: the kept pins are cut where they are put
            await DoRun(write: false);
            check(lastResult != null, "the Preview ran: " + StatusText.Text);
            if (lastResult != null)
            {
                // Only pairs for this object, this plane and these two cells are counted. The
                // comparison ignores order but needs each placed pin at exactly its coordinates
                // and size.
                List<LockedPin> cut = lastResult.Pairs.Where(p => p.A.Plan != null && p.A.Plan.ObjectId == id && p.Plane == face.Plane && p.A.Cell == face.CellNeg && p.B.Cell == face.CellPos)
                                               .SelectMany(p => p.Pins).Select(p => new LockedPin { U = p.U, V = p.V, Size = p.Spec.Name }).ToList();
                check(cut.Count == mine.Count && mine.All(m => cut.Any(c => c.U == m.U && c.V == m.V && c.Size == m.Size)),
                      "the Preview cut all " + mine.Count + " where they were put: " + text(cut));
                if (emptied >= 0)
                {
                    int place = lastResult.Pairs.Where(p => p.A.Plan != null && p.A.Plan.ObjectId == id && p.Plane == faces[emptied].Plane && p.A.Cell == faces[emptied].CellNeg && p.B.Cell == faces[emptied].CellPos)
                                       .SelectMany(p => p.Pins).Count();
                    check(place == 0, "the emptied face has none");
                }
                foreach (string w in lastResult.Warnings) LogAsync("connectortest: warning: " + w);
                // These warning phrases would mean that a kept pin was moved out, dropped or could
                // not be cut.
                check(!lastResult.Warnings.Any(w => w.Contains("no longer fit") || w.Contains("dropped") || w.Contains("connector holes could be made")), "no connector was dropped or flagged");
                ViewPieces.IsChecked = true;
                await Task.Delay(2500);
                Snap(Path.Combine(outDir, "5_preview.png"));
                // The exploded view of the object's pieces: select the object again, and wait until its scene is shown
                SelectObject(rowNow());
                ViewExploded.IsChecked = true;
                // Polls every 100 ms, up to 300 times (about 30 s), until the exploded scene for
                // this object is the one shown; the checks run whether or not it arrived.
                for (int w = 0; w < 300 && (explodedKey == null || !explodedKey.StartsWith(id + ":", StringComparison.Ordinal) || !ReferenceEquals(SceneVisual.Content, explodedScene)); w++) await Task.Delay(100);
                // Pin and coupon pieces are not counted among the object's pieces.
                int shown = lastResult.Pieces.Count(p => p.Src.Id == id && !p.IsPins && !p.IsCoupon);
                check(explodedPieces.Count == shown && ExplodeBar.Visibility == Visibility.Visible, "the Exploded view shows the " + shown + " pieces of the object, with its slider");
                ExplodeSlider.Value = 0;
                check(explodedPieces.All(p => p.Move.OffsetX == 0 && p.Move.OffsetY == 0 && p.Move.OffsetZ == 0), "with the slider at Together nothing is moved");
                // Together, the pieces' bounds span the object's own size
                ObjectInfo inf = rowNow().Info; double eScale = CutPipeline.ScaleFor(ws, lastJob, lastJob.Objects.First(o => o.ObjectId == id));
                double[] size = inf.SizeAt(eScale);
                // The bounds start at ±1e30, so the first piece sets them.
                double[] lo3 = { 1e30, 1e30, 1e30 }, hi3 = { -1e30, -1e30, -1e30 };
                foreach (ExplodedItem pp in explodedPieces) for (int k = 0; k < 3; k++) { lo3[k] = Math.Min(lo3[k], pp.Mn[k]); hi3[k] = Math.Max(hi3[k], pp.Mx[k]); }
                check(Enumerable.Range(0, 3).All(k => Math.Abs(hi3[k] - lo3[k] - size[k]) < 0.6),
                      string.Format(IC, "together they measure {0:0.#} x {1:0.#} x {2:0.#} mm, the object's size ({3:0.#} x {4:0.#} x {5:0.#})",
                                    hi3[0] - lo3[0], hi3[1] - lo3[1], hi3[2] - lo3[2], size[0], size[1], size[2]));
                await Task.Delay(700); Snap(Path.Combine(outDir, "6_together.png"));
                ExplodeSlider.Value = 100;
                double spread = explodedPieces.Max(p => new Vector3D(p.Move.OffsetX, p.Move.OffsetY, p.Move.OffsetZ).Length);
                // Spreading apart is required only when there are at least two pieces.
                check(shown < 2 || spread > 1, string.Format(IC, "at Apart the pieces move away from the middle (up to {0:0.#} mm)", spread));
                // The loose connector pegs are shown too
                int pegs = lastResult.Pairs.Where(p => p.A.Src.Id == id).Sum(p => p.Pins.Count(q => !q.PlugOnA && !q.PlugOnB));
                check(explodedPins.Count == pegs, "the " + pegs + " loose connector(s) are shown between them");
                UpdateScene(true);
                await Task.Delay(900); Snap(Path.Combine(outDir, "7_exploded.png"));
                // Leaves the slider partway apart.
                ExplodeSlider.Value = 45;
            }
            // After the run the faces are found again, and the dialog opened anew shows what the job keeps
            faces = await FacesFor(rowNow());
            MateFace again = faces?.FirstOrDefault(f => f.Plane == face.Plane && f.CellNeg == face.CellNeg && f.CellPos == face.CellPos);
            check(again != null && again.Locked != null && same(again.Locked, mine), "opened again, the face shows the connectors the job keeps");
            if (again != null)
            {
                ConnectorWindow win2 = new ConnectorWindow(this, rowNow().Name, faces) { Quiet = true, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false };
                win2.Show(); await Task.Delay(500);
                win2.ShowFace(faces.IndexOf(again)); await Task.Delay(200);
                // A face reopened from the job is placed by hand and starts unchanged.
                check(win2.Current.ByHand && !win2.Current.Changed, "it is marked as placed by hand, and unchanged");
                win2.BackToAutomatic();
                check(!win2.Current.ByHand && same(win2.Current.Pins, again.Auto), "Back to automatic shows the automatic connectors again");
                // Going back to automatic and keeping must drop that face from the job, and one
                // undo must bring back exactly the captured pins.
                win2.Accept(); KeepConnectors(win2, id);
                check(plan().Mates == null || !plan().Mates.Any(m => m.Plane == face.Plane && m.CellNeg == face.CellNeg && m.CellPos == face.CellPos), "and the job no longer keeps that face");
                Undo();
                check(plan().Mates != null && plan().Mates.Any(m => m.Plane == face.Plane && m.CellNeg == face.CellNeg && m.CellPos == face.CellPos && same(m.Pins, mine)), "undo brings the hand-placed face back");
            }
            // A build: the file is written and checked, and the face's connectors are cut as placed
            job.OutputPath = Path.Combine(Path.GetFullPath(outDir), "selftest_build.3mf");
            RebindSettingsOnly();
            job.Save(Path.Combine(outDir, "selftest_job.json"));
            await DoRun(write: true);
            check(File.Exists(job.OutputPath), "the build wrote a file");
            // A status containing "CHECK FOUND" means the check of the written file reported a
            // problem.
            check(!StatusText.Text.Contains("CHECK FOUND"), "the built file passes its check: " + StatusText.Text);
            if (lastResult != null)
            {
                // Only the number of pins on the face is compared for the build, not their
                // positions.
                List<PinPos> cutB = lastResult.Pairs.Where(p => p.A.Plan != null && p.A.Plan.ObjectId == id && p.Plane == face.Plane && p.A.Cell == face.CellNeg && p.B.Cell == face.CellPos)
                                          .SelectMany(p => p.Pins).ToList();
                check(cutB.Count == mine.Count, "the build cut the same " + mine.Count + " connector(s) on that face");
            }
        }
        catch (Exception ex) { rc = rc == 0 ? 1 : rc; LogAsync("connectortest: FAILED: " + ex); }
        // Runs after a crash as well, so the log and the exit code are always written.
        await finish();
    }
}
