/*
 * Drives the main window through a scripted session by calling its own handlers and methods
 * directly, then reading the resulting state from the project, the undo stack, the lists, the
 * result card and the status line. Small local helpers turn that UI state into values the checks
 * can compare. While arrange runs are going, a callback stored in `progressSeen` watches each
 * progress report, takes screenshots and presses Stop at chosen moments. The steps build on each
 * other: `plate`, `small`, `fresh` and the undo history carry over from one section to the next,
 * so reordering or removing a section changes what the later checks see. The log ends with the
 * outcome and the window's log text, and the exit code is 0, 20 or 1.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Cytaren.Ops.Arrange;

namespace PlateFit.App;

/// <summary>
/// A self-test run on this window. It opens the given project and moves the
/// smallest object to a plate of its own. It adds and removes copies with the
/// plus and the minus and checks the rows of the objects list. It fills plates
/// with the most that fit, stopping part way, arranges every plate, and names,
/// renames and reorders plates. Last it saves the project and reads it back.
/// Every check is written to <c>selftest.log</c> in the given folder, one line
/// per check, with screenshots beside it. The application then exits with the
/// result code.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Runs the whole session on the UI thread. Each await gives the window time to process events
    /// and render between steps.
    /// </summary>
    private async Task SmoothSelfTest(string file, string outDir)
    {
        // Result code: 0 while every check passes, 20 from the first failed check on, and 1 if an
        // exception ends the run before any check has failed.
        var rc = 0;
        // Collects one line per check, plus notes, for `selftest.log`.
        var log = new List<string>();
        Directory.CreateDirectory(outDir);
        // Records a check without stopping the run. Only the first failure sets rc, and later
        // failures leave it at 20.
        Action<bool, string> check = (ok, what) =>
        {
            log.Add((ok ? "ok   " : "FAIL ") + what);
            if (!ok && rc == 0) rc = 20;
        };

        // Snapshot of the objects list rows, taken again on each call because refreshes rebuild
        // the list.
        List<ListBoxItem> Rows() => ObjectsList.Items.Cast<ListBoxItem>().ToList();
        // Finds a shape's grouped row: a row whose Tag is a non-empty item list whose first item
        // has that design. Returns null when the shape has no such row.
        Func<Design, ListBoxItem> rowOf = d =>
            Rows().FirstOrDefault(li => li.Tag is List<Item> ld && ld.Count > 0 && ld[0].Design == d);
        // Reads the result card, whose cells are TextBlocks laid out as name, value, name, value.
        // It returns the value after the first matching name, or null if the name is absent. An
        // odd last cell is skipped because the loop needs i + 1.
        Func<string, string> fact = name =>
        {
            var cells = ResultRows.Children.OfType<TextBlock>().ToList();
            for (var i = 0; i + 1 < cells.Count; i += 2)
                if (cells[i].Text == name) return cells[i + 1].Text;
            return null;
        };
        // Card text used only in check messages.
        Func<string> card = () => CardText();
        // Text of a plate's row in the plates list. It finds the row whose Tag is that same
        // PlateInfo object and takes the last TextBlock in its DockPanel. It returns "" if the
        // row, panel or text is missing.
        Func<PlateInfo, string> plateRow = pl =>
        {
            var li = PlatesList.Items.OfType<ListBoxItem>()
                .FirstOrDefault(x => ReferenceEquals(x.Tag, pl));
            var sp = li?.Content as DockPanel;
            var d = sp?.Children.OfType<TextBlock>().LastOrDefault();
            return d?.Text ?? "";
        };
        // Sends a key down to the open rename box, as the keyboard would. If no box is open,
        // nothing happens.
        Action<Key> press = key =>
        {
            renameBox?.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                PresentationSource.FromVisual(this), 0, key) { RoutedEvent = Keyboard.KeyDownEvent });
        };
        try
        {
            // A failed open, where proj stays null, is turned into an exception so the catch sets
            // rc to 1.
            await Open(Path.GetFullPath(file), false);
            if (proj == null) throw new Exception("did not open");
            // The card must be hidden before the first arrange, because later checks read it as
            // the outcome of a run.
            check(ResultCard.Visibility != Visibility.Visible,
                "no result card before anything is arranged");

            // the unlocked plate with the most on it
            var plate = proj.Plates.Where(pl => !pl.Locked)
                .OrderByDescending(pl => proj.On(pl.Id).Count()).First().Id;
            // First() throws when every plate is locked, which ends the run through the catch.
            Canvas.PlateId = plate;
            RefreshAll();
            var plates0 = proj.Plates.Count;
            // One group per design. The list is expected to show exactly one row per group.
            var groups = proj.On(plate).GroupBy(i => i.Design).ToList();
            check(Rows().Count == groups.Count, string.Format(IC,
                "plate {0}: {1} objects of {2} shapes are {3} rows in the list",
                plate, proj.On(plate).Count(), groups.Count, Rows().Count));
            // Passes when no shape repeats. For a shape placed 3 times, the row must hold 3 items
            // and its automation name must end with ", 3 on this plate".
            check(groups.Where(g => g.Count() > 1).All(g =>
            {
                var li = rowOf(g.Key);
                return li != null && ((List<Item>)li.Tag).Count == g.Count()
                    && (AutomationProperties.GetName(li) ?? "").EndsWith(", " + g.Count().ToString()
                        + " on this plate", StringComparison.Ordinal);
            }), "a shape that is there several times is one row with its count (" + groups.Count(g => g.Count() > 1) + " such)");
            check(groups.All(g => Canvas.Thumb(g.Key, ThumbPx) != null), "every shape has its small picture");
            // Short pauses before each screenshot let the window lay out and render what the
            // previous step changed.
            await Task.Delay(300);
            Shot(outDir, "s1_open.png");

            // the smallest movable object gets moved off to a plate of its own
            var small = proj.On(plate).Where(i => !i.LockPosition).OrderBy(i => i.Design.Area).First();
            // Selection is set on the canvas and then synced to the list. Later steps rely on both
            // agreeing.
            Canvas.Selection.Clear(); Canvas.Selection.Add(small); SyncSelectionToList();
            // A null target asks for a new plate, so success is checked as one plate more than
            // before.
            var moved = await MoveSelectionTo(null);
            check(moved && proj.Plates.Count == plates0 + 1,
                "the smallest object (" + small.Name + ") moved to a new plate: " + StatusText.Text);
            // Everything after this needs the new plate, so the run stops here.
            if (!moved) throw new Exception("no plate to try the copies on");
            // The plate the canvas shows after the move is taken as the new one. The next checks
            // expect it to hold only `small`.
            var fresh = proj.PlateById(Canvas.PlateId);

            // the plus: one copy, one step to undo
            var steps = undo.Count;
            // Plus through the button path: one copy is added next to the original, giving 2
            // objects, 1 of them a copy.
            await AddOneOf(small);
            check(proj.On(fresh.Id).Count() == 2 && proj.On(fresh.Id).Count(i => i.IsCopy) == 1,
                "the plus adds one copy: " + StatusText.Text);
            check(undo.Count == steps + 1, "that is one step to undo");
            // The card counts copies and objects separately. Here that is 1 copy added and "2
            // objects" on the plate.
            check(fact("Copies added") == "1" && fact("On plate " + fresh.Id) == "2 objects",
                "the card says so: " + card());

            // and one more with the plus key: what stood on the plate stays
            // where it was and stays selected
            double sx = small.X, sy = small.Y, sa = small.Angle;
            // Reselects the original so the plus key acts on it rather than on the copy just
            // added.
            Canvas.Selection.Clear(); Canvas.Selection.Add(small); SyncSelectionToList();
            // true is the plus-key direction and false the minus.
            await StepSelected(true);
            var group = proj.On(fresh.Id).ToList();
            check(group.Count == 3 && group.Count(i => i.IsCopy) == 2,
                "the plus key adds another: " + StatusText.Text);
            // Exact equality is intended: the original's pose must not be touched at all when a
            // copy is added.
            check(small.X == sx && small.Y == sy && small.Angle == sa,
                "what stood on the plate stays where it was");
            check(Canvas.Selection.Count == 1 && Canvas.Selection.Contains(small),
                "and stays selected, so the plus can be pressed again");
            // `lastCheck` holds the plate check left by the last change. Zero errors means no
            // overlaps or spacing problems were found.
            check(lastCheck != null && lastCheck.Errors == 0, "the plate has no problems");

            // in the list the shape is one row, with its count: picking the
            // row picks every piece that stands on the plate, picking a
            // copy picks that one, and picking the row again unpicks them all
            var row = rowOf(small.Design);
            // Only one row is expected because the new plate holds nothing but this shape and its
            // copies.
            check(Rows().Count == 1 && row != null && ((List<Item>)row.Tag).Count == 3,
                "the three are one row: " + (row == null ? "none" : AutomationProperties.GetName(row)));
            await Task.Delay(300);
            Shot(outDir, "s2_three_of_one.png");
            var shape = small.Design;
            // group[1] is one of the three pieces on the plate. Picking it alone must mark the
            // shape's row without widening the canvas selection.
            Canvas.Selection.Clear(); Canvas.Selection.Add(group[1]); SyncSelectionToList();
            check(rowOf(shape).IsSelected && Canvas.Selection.Count == 1,
                "one copy picked on the plate: its shape's row shows it, and only that copy is selected");
            Canvas.Selection.Clear(); SyncSelectionToList();
            // Setting IsSelected on a row goes through the list's selection handling, which must
            // select every piece in the row's item list.
            rowOf(shape).IsSelected = true;
            check(Canvas.Selection.Count == 3 && group.All(Canvas.Selection.Contains),
                "the row picked in the list selects all three");
            rowOf(shape).IsSelected = false;
            check(Canvas.Selection.Count == 0, "and unpicked, none");

            // opened, each of the three is on a row of its own under the
            // shape's: picking that row picks only that one, and the
            // shape's row picks the rest of them with it
            openGroups.Add(shape); RefreshObjects();
            // Once the shape is opened, the rows whose Tag is a single Item are its sub-rows. The
            // group row keeps a list Tag.
            var sub = Rows().Where(li => li.Tag is Item).ToList();
            // 4 rows: the shape's own row plus one for each of the three pieces.
            check(Rows().Count == 4 && sub.Count == 3,
                "opened, each of the three has a row of its own under it");
            // Picking a sub-row must not select the group row, or that would pull in the other
            // two.
            sub[0].IsSelected = true;
            check(Canvas.Selection.Count == 1
                && Canvas.Selection.Contains((Item)sub[0].Tag)
                && !rowOf(shape).IsSelected,
                "one of those rows selects that one object");
            // The group row selects all its pieces, and each sub-row must then show as selected
            // too.
            rowOf(shape).IsSelected = true;
            check(Canvas.Selection.Count == 3 && sub.All(k => k.IsSelected),
                "the shape's row selects them all, and their rows show it");
            // Unpicking one piece also unpicks the group row, because it no longer stands for the
            // whole selection.
            sub[1].IsSelected = false;
            check(Canvas.Selection.Count == 2
                && !Canvas.Selection.Contains((Item)sub[1].Tag)
                && !rowOf(shape).IsSelected,
                "one unpicked leaves the other two");
            await Task.Delay(200);
            Shot(outDir, "s3_rows_of_copies.png");
            // Closes the group again so later steps see one row per shape.
            openGroups.Remove(shape);

            // and the minus takes one back: the project's own object stays
            Canvas.Selection.Clear(); RefreshObjects();
            // The minus acts on the project's own object, yet it must remove a copy and keep
            // `small` in the project.
            Canvas.Selection.Add(small); SyncSelectionToList();
            steps = undo.Count;
            await StepSelected(false);
            check(proj.On(fresh.Id).Count() == 2 && proj.Items.Contains(small)
                && undo.Count == steps + 1, "the minus key takes a copy away: " + StatusText.Text);
            // RemoveOneOf gets every piece on the plate and takes away the one remaining copy.
            RemoveOneOf(proj.On(fresh.Id).ToList());
            check(proj.On(fresh.Id).Count() == 1 && proj.Items.Contains(small),
                "the minus takes the other copy; the project's own object stays");
            steps = undo.Count;
            // With only the original left, nothing is removed and no undo step is pushed.
            RemoveOneOf(proj.On(fresh.Id).ToList());
            check(proj.On(fresh.Id).Count() == 1 && undo.Count == steps,
                "with no copy left it changes nothing: " + StatusText.Text);

            // Two steps back undo the RemoveOneOf and the minus key. The third call pushed no
            // step, so the plate returns to 3 pieces.
            Undo_Click(null, null); Undo_Click(null, null);
            check(proj.On(fresh.Id).Count() == 3, "two steps back and the three are there again");

            // These three settings together choose filling a plate with as many copies as fit.
            GoalMost.IsChecked = true;                     // put as many as will fit on
            MostCombo.SelectedIndex = 1;
            MostSpreadCheck.IsChecked = false;
            var sketches = 0;                              // layouts of a search's best so far
            var finished = 0;                              // layouts of a finished search
            var atStop = -1;                               // what the plate held when stopped
            var stopOffered = false;
            var onPlate = false;                           // a best layout drawn on it meanwhile
            // Starts at infinity so the first distance measured becomes the minimum.
            var towerGap = double.PositiveInfinity;        // nearest any to the drawn tower
            // Counts reports that had a tower to measure against, and reports whose tower had no
            // place yet.
            var withTower = 0; var towerPending = 0;
            // Shared by the first two fills. For each report with poses, it uses the report's
            // tower box, or else the box the canvas draws. It then keeps the smallest distance
            // from any placed pose to that box. Reports flagged as tower-pending are only counted.
            Action<ArrangeProgress> towerSeen = pr =>
            {
                if (pr.Poses == null) return;
                if (pr.TowerPending) { towerPending++; return; }
                var towerBox = pr.Tower ?? Canvas.TowerBody(out _);
                if (towerBox == null) return;
                withTower++;
                foreach (var kv in pr.Poses)
                    if (kv.Value.Placed)
                        towerGap = Math.Min(towerGap, Checks.DistanceToBox(
                            kv.Key.Design, kv.Value.X, kv.Value.Y, kv.Value.Angle, towerBox.Value));
            };
            var stopLabel = "";
            var sketchLabel = "";
            var statusAtStop = "";
            // Only consecutive duplicates are dropped, so a text shown again later is listed
            // again.
            var said = new List<string>();                 // what the status line showed meanwhile
            // Runs for each progress report of the next arrange. It is cleared right after the run
            // so later runs do not feed it.
            progressSeen = pr =>
            {
                if (!string.IsNullOrEmpty(StatusText.Text)
                    && (said.Count == 0 || said[^1] != StatusText.Text)) said.Add(StatusText.Text);
                towerSeen(pr);
                // Status text is still collected for reports without poses.
                if (pr.Poses == null) return;              // nothing new to look at yet
                if (BtnStop.Visibility == Visibility.Visible && BtnStop.IsEnabled) stopOffered = true;
                if (Canvas.Preview != null && Canvas.PreviewPlate == Canvas.PlateId) onPlate = true;
                // The post-increment makes this true only for the first unfinished report, so the
                // best-so-far screenshot and label are taken once.
                if (!pr.Finished && sketches++ == 0)       // a search's best so far: the window shows it
                {
                    sketchLabel = BtnStop.Content as string;
                    Canvas.UpdateLayout();
                    Shot(outDir, "s4_best_so_far.png");
                }
                // `finished` is incremented below this block, so this part runs only on the first
                // finished report.
                if (pr.Finished && finished == 0)
                {
                    // Placed plus copies is what the shown layout held. Without a finished report
                    // `atStop` stays -1, and the check below fails.
                    atStop = pr.Placed + pr.Copies;        // what held when it was stopped
                    stopLabel = BtnStop.Content as string;
                    Canvas.UpdateLayout();
                    Shot(outDir, "s5_finished_layout.png");
                    // Presses Stop while the finished layout is shown. The status text is read
                    // straight after to see what Stop reports.
                    Stop_Click(null, null);                // keep that layout
                    statusAtStop = StatusText.Text;
                }
                if (pr.Finished) finished++;
            };
            // Request() builds the run from the settings chosen above.
            var r = await RunArrange(Request(), "Filling plate " + fresh.Id + " with the most that fit...");
            progressSeen = null;
            // A note, not a check: it logs the counts and at most the first 12 status texts.
            log.Add(string.Format(IC, "     the run showed {0} layouts of its searches and {1} finished ones; the status line said: {2}",
                sketches, finished, string.Join(" // ", said.Take(12))));
            check(r != null, "the plate was filled: " + StatusText.Text);
            check(finished > 0 && onPlate, "the plate showed the best layout while the run went on");
            check(said.Any(s => s.Contains("placed")), "the status line said how many were placed");
            check(said.Any(s => s.Contains("Looking for the most that fit on plate " + fresh.Id)),
                "and what the run was doing");
            // The Stop label is read on a finished search. The best-so-far label is only reported.
            check(stopOffered && stopLabel == "Stop and keep this",
                "Stop was offered: \"" + stopLabel + "\"" + (sketchLabel.Length > 0
                    ? " (and \"" + sketchLabel + "\" for a search's best so far)" : ""));
            check(statusAtStop.StartsWith("Finishing with the best so far", StringComparison.Ordinal),
                "pressed, the status line says it is finishing: " + statusAtStop);
            // Once the run is over, the Stop button must be hidden and the preview cleared, so the
            // canvas shows the project again.
            check(BtnStop.Visibility != Visibility.Visible && Canvas.Preview == null,
                "after the run the button is gone and the plate shows the project");
            var onFresh = proj.On(fresh.Id).Count();
            // Keeping the stopped layout must not lose pieces. For example, if the shown layout
            // held 14, the plate must hold at least 14.
            check(onFresh >= atStop && atStop > 0, string.Format(IC,
                "the layout shown when Stop was pressed held {0}; the plate holds {1}", atStop, onFresh));
            check(lastCheck != null && lastCheck.Errors == 0, "the plate has no problems");
            check((fact("Search") ?? "").Contains("stopped early") && StatusText.Text.Contains("Stopped early"),
                "the card and the status line say it was stopped early: " + card());
            check(fact("Smallest gap") != null && fact("Copies added") != null,
                "the card names each value");
            await Task.Delay(300);
            Shot(outDir, "s6_result_card.png");
            // A single undo takes back the whole fill and hides the card, leaving the three pieces
            // from before.
            Undo_Click(null, null);
            check(ResultCard.Visibility != Visibility.Visible && proj.On(fresh.Id).Count() == 3,
                "a step back takes the copies and the card away");
            // Redo restores the filled plate but not the card, which only a new arrange shows.
            Redo_Click(null, null);
            check(proj.On(fresh.Id).Count() == onFresh, "and a step forward brings the copies back");
            var anyCard = ResultCard.Visibility == Visibility.Visible;
            check(!anyCard, "the card stays away until the next arrange");

            // the busiest plate again, stopped part way through: what is on it
            // then is what stays on it
            Canvas.PlateId = plate;                        // it started with the most
            Canvas.Selection.Clear(); RefreshAll();
            // Pieces on the busiest plate before filling. Copies are excluded again when compared
            // afterward.
            var own = proj.On(plate).Count();
            var pressed = false;
            var shownAtStop = 0;
            var label = "";
            var clock = new Stopwatch();
            // Presses Stop once, on the first unfinished report with poses while Stop is enabled.
            // The clock then times how long the run takes to wrap up.
            progressSeen = pr =>
            {
                towerSeen(pr);
                if (pr.Poses == null || pressed || pr.Finished || !BtnStop.IsEnabled) return;
                pressed = true;
                shownAtStop = pr.Placed + pr.Copies;       // what the plate showed by then
                label = BtnStop.Content as string;
                Canvas.UpdateLayout();
                Shot(outDir, "s7_stop_and_finish.png");
                Stop_Click(null, null);
                clock.Start();
            };
            var r2 = await RunArrange(Request(), "Filling plate " + plate + " with the most that fit...");
            progressSeen = null;
            check(r2 != null, "plate " + plate + " was filled: " + StatusText.Text);
            // If no search reported a best so far before finishing, nothing was pressed. That case
            // is logged and is not a failure.
            if (!pressed) log.Add("     (no search took long enough to be stopped at its best so far: nothing to check there)");
            if (pressed)
            {
                var end = proj.On(plate).Count();
                check(label == "Stop and finish this", "for a search's best so far the button reads \"" + label + "\"");
                check(clock.Elapsed.TotalSeconds < 60, string.Format(IC, "the run wrapped up in {0:0.0} s", clock.Elapsed.TotalSeconds));
                // The fill may only add copies: the non-copy count must equal the count before,
                // and nothing may be left unplaced.
                check(proj.On(plate).Count(i => !i.IsCopy) == own && r2.Unplaced.Count == 0,
                    "every object the plate had is still on it");
                // Finishing may shift things a little. With 40 shown at Stop, at least 36 must end
                // up on the plate.
                check(end >= 0.9 * shownAtStop, string.Format(IC,
                    "the layout shown held {0}; finished, the plate holds {1}", shownAtStop, end));
                check(lastCheck != null && lastCheck.Errors == 0, "the plate has no problems");
            }
            // Covers both fills. It passes when no report had a tower, and otherwise needs the
            // nearest placed piece more than 0.5 mm from it. An infinite gap prints as 0.
            check(withTower == 0 || towerGap > 0.5, string.Format(IC,
                "no layout the runs showed had a piece on the prime tower drawn with it ({0} layouts with a tower, the nearest piece {1:0.#} mm from it; {2} shown before their tower had a place)",
                withTower, double.IsInfinity(towerGap) ? 0 : towerGap, towerPending));
            await Task.Delay(300);
            Shot(outDir, "s8_busiest_filled.png");

            // Switches to packing onto as few plates as possible, starting from the busiest plate.
            GoalPack.IsChecked = true;                     // back to as few plates as possible
            Canvas.PlateId = plate;
            Canvas.Selection.Clear(); RefreshAll();
            // Widens the scope from one plate to all plates.
            ScopeAll.IsChecked = true;                     // every plate
            GoalPack.IsChecked = true;
            var followed = new List<int>();               // the plate shown in turn meanwhile
            progressSeen = pr =>
            {
                // Records the canvas plate whenever it differs from the last one recorded, giving
                // the sequence of plates the window showed.
                if (pr.Poses != null && (followed.Count == 0 || followed[^1] != Canvas.PlateId))
                    followed.Add(Canvas.PlateId);
            };
            // A null message leaves the status text to the run itself.
            var r3 = await RunArrange(Request(), null);
            progressSeen = null;
            check(r3 != null && followed.Distinct().Count() > 1,
                "arranging every plate, the window showed each in turn: plates " +
                string.Join(", ", followed.Distinct()));
            check(Canvas.PlateId == plate, "and came back to plate " + plate + ", the one that was on screen");
            // The all-plates arrange is undone and the scope set back to one plate, so the next
            // steps work on the state from before.
            Undo_Click(null, null);
            ScopePlate.IsChecked = true;

            // the plus where there is no room: nothing added, nothing undone,
            // and no empty plate left behind
            Canvas.PlateId = fresh.Id;                     // the crowded one now
            Canvas.Selection.Clear(); RefreshAll();
            // The project's item and plate counts, taken before trying to add.
            var had = proj.Items.Count; var platesNow = proj.Plates.Count;
            steps = undo.Count;
            var gapWas = SpacingBox.Text;
            // A spacing of 100 leaves no room for another copy. The earlier text is put back right
            // after, so later runs use the usual spacing.
            SpacingBox.Text = "100";
            await AddOneOf(small);
            SpacingBox.Text = gapWas;
            // A failed plus must change nothing at all: no items, no new plate and no undo step.
            check(proj.Items.Count == had && proj.Plates.Count == platesNow && undo.Count == steps,
                "the plus where there is no room adds nothing and makes no new plate: " + StatusText.Text);
            check(StatusText.Text.Contains("has no room for one more"), "and the status line says why");

            // a name: one undo step, shown in the plates list
            Canvas.PlateId = plate;
            // Names the busiest plate, which is back on screen.
            RefreshAll();
            var named = proj.PlateById(plate);
            var old = named.Name;
            steps = undo.Count;
            // Leading and trailing spaces must be trimmed. Quotes, ampersand and angle brackets
            // must be kept as typed.
            SetPlateName(named, "   Tags & \"spares\" <A>  ");
            check(named.Name == "Tags & \"spares\" <A>" && undo.Count == steps + 1,
                "plate " + plate + " is named: " + StatusText.Text);
            check(plateRow(named).Contains("Tags & \"spares\" <A>"),
                "its row in the list shows the name: " + plateRow(named));
            // Undo and redo must switch between the old and the new name.
            Undo_Click(null, null);
            check(named.Name == old, "a step back gives it its name from before (\"" + old + "\")");
            Redo_Click(null, null);
            check(named.Name == "Tags & \"spares\" <A>", "and a step forward the new one");
            SetPlateName(named, "Halloween keychains");
            // A named plate's row reads "Plate N · name", and an unnamed one just "Plate N".
            check(named.Name == "Halloween keychains"
                && plateRow(named) == "Plate " + named.Id + " · Halloween keychains",
                "named again: " + plateRow(named));

            // the rename box opens in the plate's row
            RenamePlate(fresh);
            // Lets the rename box be laid out in the row before it is read.
            UpdateLayout();
            await Task.Delay(250);
            // The new plate has no name yet, so its row shows only "Plate N" while the box holds
            // the empty name.
            check(renameBox != null && renameBox.Text == fresh.Name
                && plateRow(fresh) == "Plate " + fresh.Id,
                "a box to type the name in opens in the plate's row, after \"" + plateRow(fresh) + "\"");
            Shot(outDir, "s9_rename.png");
            // Escape must close the box and drop the typed text, leaving the name empty.
            if (renameBox != null) { renameBox.Text = "not this"; press(Key.Escape); }
            check(renameBox == null && fresh.Name == "", "Esc leaves the name as it was");
            RenamePlate(fresh);
            UpdateLayout();
            await Task.Delay(100);
            // Enter must close the box and keep the typed name.
            if (renameBox != null) { renameBox.Text = "Spares"; press(Key.Enter); }
            check(renameBox == null && fresh.Name == "Spares",
                "Enter keeps what was typed: " + plateRow(fresh));

            // the order can be changed right there in the plates list: a plate
            // dragged onto another takes its place, the ones between move over,
            // and the objects keep the numbers of their plates
            check(DropIndex(0, 2, false) == 1 && DropIndex(0, 2, true) == 2
                  && DropIndex(3, 0, false) == 0 && DropIndex(3, 0, true) == 1
                  && DropIndex(1, 2, false) == 1 && DropIndex(2, 1, true) == 2,
                "dropped on a plate's upper half the dragged plate lands before it, on its lower half after it");
            // The row of the second plate, used as the drag target.
            var second = PlatesList.Items.OfType<ListBoxItem>()
                .First(x => ReferenceEquals(x.Tag, proj.Plates[1]));
            UpdateLayout();
            MarkPlateDrop(second, true);                   // a drag over it, as the pointer does
            UpdateLayout();
            // The drop line counts as shown only if the adorner held in `plateDropLine` is among
            // that row's adorners.
            var marked = plateDropLine != null
                && AdornerLayer.GetAdornerLayer(second)?.GetAdorners(second)
                    is { } eds && eds.Contains(plateDropLine);
            await Task.Delay(100);
            Shot(outDir, "s10_drop_line.png");
            MarkPlateDrop(null, false);                    // the pointer went off before the drop
            // After the drag ends, the field is cleared and the row has no adorners left.
            check(marked && plateDropLine == null
                && AdornerLayer.GetAdornerLayer(second).GetAdorners(second) == null,
                "a line along the row shows where a dragged plate would land, and goes when the drag ends");
            // Reordering needs at least three plates. With fewer, this part is skipped and nothing
            // is logged.
            if (proj.Plates.Count >= 3)
            {
                var first = proj.Plates[0];
                // Sorted names of the first plate's objects, to check they travel with it.
                var its = proj.On(first.Id).Select(i => i.Name).OrderBy(n => n).ToList();
                var platesNow2 = proj.Plates.Count;
                steps = undo.Count;
                // Ids are expected to be renumbered 1 to N in list order. The moved plate becomes
                // plate 2 and still holds the same objects.
                MovePlateTo(first, DropIndex(0, 2, false));
                check(proj.Plates.IndexOf(first) == 1 && first.Id == 2
                    && proj.Plates.Select(p => p.Id).SequenceEqual(Enumerable.Range(1, platesNow2))
                    && proj.On(2).Select(i => i.Name).OrderBy(x => x).SequenceEqual(its),
                    "plate 1 dropped on the upper half of plate 3 is plate 2, with its objects: " + StatusText.Text);
                check(undo.Count == steps + 1, "that is one step to undo");
                await Task.Delay(200);
                Shot(outDir, "s11_plate_dropped.png");       // rows in the new order, the items carried along
                // From index 1 onto the lower half of the last plate gives the last index, N - 1.
                MovePlateTo(first, DropIndex(1, platesNow2 - 1, true));   // the last plate, lower half
                check(proj.Plates.IndexOf(first) == platesNow2 - 1 && first.Id == platesNow2,
                    "dropped on the lower half of the last plate it is the last");
                // Two steps back undo both moves, returning plate 1 and its objects.
                Undo_Click(null, null); Undo_Click(null, null);
                check(proj.Plates.IndexOf(first) == 0 && first.Id == 1
                    && proj.On(1).Select(i => i.Name).OrderBy(x => x).SequenceEqual(its),
                    "two steps back and it is plate 1 again");
                check(named.Name == "Halloween keychains" && fresh.Name == "Spares",
                    "the names went along and came back");
            }
            // the named plate, with its rename box open again
            Canvas.PlateId = fresh.Id;
            // Opens the rename box on the new plate again and types a name without pressing Enter.
            RefreshAll();
            RenamePlate(fresh);
            UpdateLayout();
            await Task.Delay(100);
            if (renameBox != null) renameBox.Text = "Spares & \"extras\" <B>";

            // and saved, with the name that is half typed when Save begins: the
            // press has to take the field's text first, or the typing is lost
            var saved = await Save(Path.Combine(outDir, "smooth.3mf"));
            // Save returns the path written, or null on failure.
            check(saved != null, "saved: " + StatusText.Text);
            // Save must take the half-typed name from the open box before writing, or it would
            // save "Spares".
            check(fresh.Name == "Spares & \"extras\" <B>",
                "the name being typed when Save began is kept");
            if (saved != null)
            {
                // The saved file is loaded on a worker thread. The result is a new project,
                // separate from the one on screen.
                var back = await Task.Run(() => ArrangeProject.Load(saved));
                check(back.Plates.Count == proj.Plates.Count && back.Items.Count == proj.Items.Count,
                    $"read back: {back.Plates.Count} plates, {back.Items.Count} objects");
                // Matches plates by id. Every plate's name, empty ones too, must match the file.
                check(proj.Plates.All(pl => back.PlateById(pl.Id) is { } p && p.Name == pl.Name),
                    "every plate has its name in the file: " + string.Join(", ",
                        back.Plates.Where(p => p.Name.Length > 0)
                            .Select(p => p.Id + " \"" + p.Name + "\"")));
                // Runs the plate checks again on the loaded copy, for the two plates worked on.
                var check2 = Checks.Run(back, Pack(), new[] { plate, fresh.Id });
                check(check2.Errors == 0, "the two plates worked on have no problems in the saved project ("
                    + check2.Errors + ")");
                // Runs only when a fourth argument "verify" was given and a slicer is found.
                if (args.Length >= 4 && args[3] == "verify" && Slicer() is { } sl)
                {
                    var ps = Pack();
                    // Slices only the named plate and logs each report line before checking the
                    // outcome.
                    var rep = await Task.Run(() => Verify.Run(saved, back, new[] { fresh.Id }, ps, null, default, sl));
                    foreach (var l in rep.Lines) log.Add("verify: " + l.Trim());
                    check(rep.Ok, "Bambu Studio sliced the named plate " + fresh.Id + " of the saved project and the G-code keeps every gap");
                }
            }
        }
        catch (Exception ex) { rc = rc == 0 ? 1 : rc; log.Add("FAILED: " + ex); }
        // Cleared here as well, because an exception can leave a handler set.
        progressSeen = null;
        log.Add("result: " + (rc == 0 ? "OK" : "FAILED (" + rc + ")") + ", version " + Version);
        // The log is followed by the window's log text, one line per line, prefixed "  | ".
        // TrimEnd also drops any trailing '\r' left by splitting on '\n'.
        File.WriteAllLines(Path.Combine(outDir, "selftest.log"), log.Concat(LogBox.Text.Split('\n').Select(l => "  | " + l.TrimEnd())));
        // The exit code is rc: 0 when everything passed.
        Application.Current.Shutdown(rc);
    }
}
