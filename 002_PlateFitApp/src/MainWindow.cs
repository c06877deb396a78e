/*
 * Edits the project's plates and objects from the main window and saves the result. Each editing
 * handler returns at once while an arrangement or save is busy, and takes a snapshot of the
 * project with Take. It pushes that snapshot on the undo stack only once the change is sure, then
 * refreshes the canvas and the status line. Moving objects to a plate runs an arrangement limited
 * to that plate and folds its undo steps into one. If the objects do not all fit, the snapshot is
 * restored. Saving checks that the source file is unchanged, refuses to write over the source or
 * its models, and writes on a worker thread while marked busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cytaren.Ops;
using Cytaren.Ops.Arrange;

namespace PlateFit.App;

// The multi-plate arrangement studio: bed editing, arrangement, gap tuning,
// per-plate nozzle map and export.
public partial class MainWindow : Window
{
    // The other ways to place what was selected, one press away on the status line.
    private void ShowOptions(PlateChange? cur, ArrangeRequest r, Snapshot? start = null,
        Snapshot? pushed = null)
    {
        // Rows from an earlier call are cleared first, so the panel never keeps stale options,
        // even when it is hidden below.
        OptionRows.Children.Clear();
        // The panel is hidden when there is no plate change, when there is only one option to
        // pick, or when the request carried a non-empty Fill list.
        if (cur == null || cur.Options.Count < 2 || r.Fill is { Count: > 0 })
        {
            OptionsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        OptionsPanel.Visibility = Visibility.Visible;
        // At most five options are listed, in the order the change holds them.
        foreach (var o in cur.Options.Take(5))
        {
            var row = new DockPanel() { Margin = new Thickness(0, 0, 0, 6) };
            var use = new Button
            {
                Content = o.Chosen ? "In use" : "Use",
                IsEnabled = !o.Chosen,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The click handler runs later than this loop and reads these captured values, not the
            // loop's state.
            var opt = o;
            int plate = cur.Plate.Id;
            use.Click += async (_, _) =>
            {
                // The click builds a fresh request from the current settings, narrowed to this one
                // plate with no selection, so the whole plate is arranged again under the option's
                // map.
                var req = Request();
                req.Scope = Scope.Plate;
                req.Plate = plate;
                req.Selection = null;
                // An option without a map leaves nozzle choice to the engine. Otherwise its map is
                // cloned, so the run gets its own array and not the one the option holds.
                if (opt.Map == null)
                    req.Nozzles = NozzleMode.Auto;
                else
                {
                    req.Nozzles = NozzleMode.Manual;
                    req.ManualMap = (int[])opt.Map!.Clone();
                }
                // The fill is repeated only when the first request had an empty Fill list, a start
                // snapshot was given, and the snapshot pushed for that run is still on top of the
                // undo stack, meaning nothing was done since. The run then begins from that start
                // snapshot.
                bool refill = r.Fill is { Count: 0 } && start != null && undo.Count > 0
                    && ReferenceEquals(undo.Peek(), pushed);
                req.Fill = refill ? r.Fill : null;
                await RunArrange(req, (refill ? "Filling" : "Arranging") + " plate " + plate
                    + " with that filament map...", refill ? start : null);
            };
            // The button is docked right and added before the text, so the text, as the last
            // child, takes the remaining width.
            DockPanel.SetDock(use, Dock.Right);
            row.Children.Add(use);

            var text = new StackPanel();
            // A chosen option placing 7 of 8 with 2 copies and a 3.14 mm gap reads "★ 7/8 + 2 ·
            // gaps ~3.1 mm · " followed by its purge text. With no copies, the "+" part is left
            // out.
            text.Children.Add(new TextBlock()
            {
                Text = string.Create(IC, $"{(o.Chosen ? "★ " : "")}{o.Placed}/{o.Required}{(o.Copies > 0 ? " + " + o.Copies : "")} · gaps ~{o.Gap:0.0} mm · {o.Purge}"),
                FontWeight = o.Chosen ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
            text.Children.Add(new TextBlock()
            {
                Text = o.Label,
                Style = (Style)FindResource("Muted"),
                FontSize = 11.5,
            });
            row.Children.Add(text);
            OptionRows.Children.Add(row);
        }
    }

    // Pin where the selected objects are, for the next arrangement. Every object of
    // a plate a move has just filled again comes back to where the user put it.
    private void LockPos_Click(object sender, RoutedEventArgs e)
    {
        // No change is made while an arrangement or save is running.
        if (busy)
            return;
        var sel = Canvas.Selection.ToList();
        if (sel.Count == 0)
            return;
        // The snapshot is pushed before any flag changes, so one undo restores every selected
        // object's pin.
        Push(Take());
        // Toggle rule: if every selected object is already pinned, all are unpinned; if any is
        // not, all are pinned. For example, two of three pinned gives all three pinned.
        bool on = !sel.All(i => i.LockPosition);
        foreach (var i in sel)
            i.LockPosition = on;
        RefreshObjects();
        Canvas.InvalidateVisual();
        Status(on
            ? $"Pinned: arranging leaves {(sel.Count == 1 ? "it" : "them")} where {(sel.Count == 1 ? "it is." : "they are.")}"
            : "Unpinned.");
    }

    /// <summary>
    /// Same toggle as pinning, applied to the rotation lock. A mixed selection gets the lock on all
    /// objects, and a fully locked selection gets it off all.
    /// </summary>
    private void LockTurn_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
            return;
        var sel = Canvas.Selection.ToList();
        if (sel.Count == 0)
            return;
        Push(Take());
        bool on = !sel.All(i => i.LockRotation);
        foreach (var i in sel)
            i.LockRotation = on;
        RefreshObjects();
        Canvas.InvalidateVisual();
        Status(on
            ? $"Turn kept: arranging moves but does not turn {(sel.Count == 1 ? "it." : "them.")}"
            : "Free to turn again.");
    }

    // The copies the engine added, gone: each copy here stands for as many again at
    // export; the objects every plate shares are untouched.
    private void RemoveCopy_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
            return;
        // Only copies in the selection count. Other selected objects are ignored, and with no
        // copies selected, no undo step is pushed.
        var cps = Canvas.Selection.Where(i => i.IsCopy).ToList();
        if (cps.Count == 0)
            return;
        Push(Take());
        foreach (var it in cps)
            proj!.Items.Remove(it);
        // The selection is cleared so it does not keep items that have left the project.
        Canvas.Selection.Clear();
        RefreshAll();
        Status($"{cps.Count} cop{(cps.Count == 1 ? "y" : "ies")} removed.");
    }

    // After any change of the plate list: renumber, keep the current plate, rebuild.
    private void PlatesRenumbered(Dictionary<int, int>? map, string status)
    {
        // With a renumbering map, the view follows its plate to the new id. If that plate is gone
        // from the map, the view falls back to the first plate.
        if (map != null)
            Canvas.PlateId = map.TryGetValue(Canvas.PlateId, out var n) ? n : proj!.Plates[0].Id;
        // A second check catches an id that is still missing, including when no map was given.
        if (proj!.PlateById(Canvas.PlateId) == null)
            Canvas.PlateId = proj.Plates[0].Id;
        // The nozzle controls are rebuilt because plate ids and order may have changed.
        BuildNozzles();
        RefreshAll();
        Status(status);
    }

    // One more building plate than the project has, added after the current one.
    private void AddPlate_Click(object sender, RoutedEventArgs e)
    {
        if (proj == null || busy)
            return;
        // The snapshot is taken before AddPlate but pushed only after it succeeds, so a refused
        // add leaves no undo step.
        var before = Take();
        var created = proj.AddPlate();
        // A null result is taken as the plate limit being reached.
        if (created == null)
        {
            Status("A project holds at most " + ProjectFile.MaxPlates
                + " plates: Bambu Studio's command line opens no more.");
            return;
        }
        Push(before);
        Canvas.PlateId = created.Id;
        Canvas.Selection.Clear();
        RefreshAll();
        Status($"Plate {created.Id} added. To fill it, select objects on another plate and choose Move to plate.");
    }

    // Every plate nothing is on, one chosen on the menu, or them all: how a flow
    // adds plates as it goes and finds, afterwards, that some always were spares.
    private void RemoveEmpty_Click(object sender, RoutedEventArgs e)
    {
        if (proj == null || busy)
            return;
        var before = Take();
        var map = proj.RemoveEmptyPlates(out int gone, false);
        // When nothing was removed, the project is left as it was and no undo step is pushed.
        if (gone == 0)
        {
            Status("Every plate has something on it (a locked plate stays).");
            return;
        }
        Push(before);
        PlatesRenumbered(map, string.Create(IC, $"{gone} empty plate{(gone == 1 ? "" : "s")} taken out. The project has {proj.Plates.Count} plate{(proj.Plates.Count == 1 ? "" : "s")} now, numbered 1 to {proj.Plates.Count}."));
    }

    /// <summary>
    /// Takes out one plate through the project. A null map means the removal was refused, and the
    /// message blames a single remaining plate or else objects on it.
    /// </summary>
    private void RemovePlate(PlateInfo pl)
    {
        if (proj == null || busy || pl == null)
            return;
        var before = Take();
        var map = proj.RemovePlate(pl);
        if (map == null)
        {
            Status(proj.Plates.Count <= 1
                ? "A project has at least one plate."
                : $"Plate {pl.Id} has objects on it: move them to another plate first.");
            return;
        }
        Push(before);
        PlatesRenumbered(map, "Plate taken out. The rest are numbered 1 to " + proj.Plates.Count + ".");
    }

    // The plate the user has in view, moved along the row: another arrangement,
    // another soak, another pass at the nozzle map, in the order the bed is cut.
    private void PlateUp_Click(object sender, RoutedEventArgs e) =>
        MovePlate(proj?.PlateById(Canvas.PlateId), -1);

    private void PlateDown_Click(object sender, RoutedEventArgs e) =>
        MovePlate(proj?.PlateById(Canvas.PlateId), +1);

    /// <summary>
    /// Shifts a plate one place in the list: by is -1 for up and +1 for down. Out-of-range moves do
    /// nothing; the first plate moved up gives j = -1 and returns.
    /// </summary>
    private void MovePlate(PlateInfo? pl, int by)
    {
        if (proj == null || busy || pl == null)
            return;
        int i = proj.Plates.IndexOf(pl), j = i + by;
        if (i < 0 || j < 0 || j >= proj.Plates.Count)
            return;
        Push(Take());
        // The id is read before the move and again after it, so the message can report both.
        int was = pl.Id;
        proj.MovePlate(pl, j);
        Canvas.PlateId = pl.Id;
        // No map is passed because the canvas was already pointed at the moved plate.
        PlatesRenumbered(null, string.Create(IC, $"Plate {was} is plate {pl.Id} now; its objects, nozzle map and prime tower went with it."));
    }

    // "Move the selected objects here", "Rename this plate", the row, "Remove this
    // empty plate": a plate's buttons, wherever it is seen.
    private ContextMenu PlateMenu(PlateInfo pl)
    {
        var menu = new ContextMenu();
        // A local helper that adds one menu item, running the action on click and enabled by the
        // flag.
        void Item(string text, Action act, bool on)
        {
            var it = new MenuItem() { Header = text, IsEnabled = on };
            it.Click += (_, _) => act();
            menu.Items.Add(it);
        }
        int ix = proj!.Plates.IndexOf(pl);
        // The empty test and the index are computed when the menu is built.
        bool empty = !proj.On(pl.Id).Any();
        Item("Move the selected objects here", async () => await MoveSelectionTo(pl),
            Canvas.Selection.Any(i => i.Plate != pl.Id));
        menu.Items.Add(new Separator());
        Item(pl.Name.Length > 0 ? "Rename this plate" : "Name this plate",
            () => RenamePlate(pl), true);
        Item("Move plate up", () => MovePlate(pl, -1), ix > 0);
        Item("Move plate down", () => MovePlate(pl, +1), ix >= 0 && ix < proj.Plates.Count - 1);
        Item("Take out this empty plate", () => RemovePlate(pl), empty && proj.Plates.Count > 1);
        // The first item, the move, is re-checked each time the menu opens, since the selection
        // and the busy state can change after it was built. The other items keep their build-time
        // states.
        menu.Opened += (_, _) =>
            ((MenuItem)menu.Items[0]).IsEnabled = !busy && Canvas.Selection.Any(i => i.Plate != pl.Id);
        return menu;
    }

    // Move the selected objects to a plate's bed, laid out again there; or to a new
    // plate of their own.
    private void MoveTo_Click(object sender, RoutedEventArgs e)
    {
        if (proj == null || busy)
            return;
        var menu = new ContextMenu() { PlacementTarget = BtnMoveTo, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        // Every plate but the one in view is offered with its object count. Locked plates are
        // listed but disabled.
        foreach (var p in proj.Plates.Where(p => p.Id != Canvas.PlateId))
        {
            var target = p;
            int held = proj.On(p.Id).Count();
            var it = new MenuItem()
            {
                Header = $"Plate {p.Id}" + (p.Name.Length > 0 ? " · " + p.Name : "")
                    + $"   ({held}" + (held == 1 ? " object)" : " objects)"),
                IsEnabled = !p.Locked,
            };
            it.Click += async (_, _) => await MoveSelectionTo(target);
            menu.Items.Add(it);
        }

        // The separator is added only when other plates were listed.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        // "A new plate" is disabled at the plate limit.
        var add = new MenuItem() { Header = "A new plate", IsEnabled = proj.Plates.Count < ProjectFile.MaxPlates };
        add.Click += async (_, _) => await MoveSelectionTo(null);
        menu.Items.Add(add);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Moves the selection to a target plate, or to a new plate when the target is null, and
    /// returns whether it worked.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> MoveSelectionTo(PlateInfo? target)
    {
        if (proj == null || busy)
            return false;
        CommitRename();
        // With a target, objects already on it are left out. With null, every selected object
        // moves.
        var sel = Canvas.Selection.Where(i => target == null || i.Plate != target.Id).ToList();
        if (sel.Count == 0)
        {
            Status("Select the objects to move first.");
            return false;
        }
        if (target != null && target.Locked)
        {
            Status($"Plate {target.Id} is locked in the project.");
            return false;
        }

        // The snapshot comes before AddPlate, so restoring it also drops a plate added here.
        var before = Take();
        bool added = target == null;
        target ??= proj.AddPlate();
        if (target == null)
        {
            Status("A project holds at most " + ProjectFile.MaxPlates + " plates.");
            return false;
        }
        foreach (var it in sel)
        {
            // Moved objects are marked placed and unpinned, so the arrangement may lay them out.
            it.Plate = target.Id;
            it.Placed = true;
            it.LockPosition = false;
        }
        Canvas.PlateId = target.Id;
        Canvas.Selection.Clear();
        foreach (var it in sel)
            Canvas.Selection.Add(it);

        var req = Request();
        req.Scope = Scope.Plate;
        req.Plate = target.Id;
        req.Fill = null;
        req.Overflow = false;
        // Only the newcomers are arranged when the target already holds other objects. Moving 3
        // onto a plate with 5 gives 8 > 3, so those 3 are laid out around the rest. Alone, they
        // get the whole plate.
        req.Selection = proj.On(target.Id).Count() > sel.Count ? new HashSet<Item>(sel) : null;
        req.Pack.Goal = Goal.Pack;
        // The undo count is recorded to spot a step that RunArrange pushes.
        int steps = undo.Count;
        var r = await RunArrange(req, string.Create(IC, $"Moving {sel.Count} object{(sel.Count == 1 ? "" : "s")} to plate {target.Id}..."),
            null);
        // the objects before it, and its own moves, recorded as one
        bool ok = r != null && r.Unplaced.Count == 0 && sel.All(i => i.Plate == target.Id && i.Placed);
        if (undo.Count > steps)
            undo.Pop();
        // Failure means no result, an unplaced object, or a selected object left off the target or
        // unplaced. The whole move is then rolled back to the snapshot.
        if (!ok)
        {
            Restore(before);
            ShowResult(null, null, null);
            RefreshAll();
            Status(r == null
                ? "Not moved; nothing changed."
                : string.Create(IC, $"{(sel.Count == 1 ? "It does" : "They do")} not fit on plate {target.Id} with the gaps set, so nothing moved. Try a smaller gap, fewer objects, or a new plate."));
            return false;
        }

        // The status appends the text RunArrange left on the status line.
        Push(before);
        Status(string.Create(IC, $"{sel.Count} object{(sel.Count == 1 ? "" : "s")} moved to {(added ? "the new " : "")}plate {target.Id}. {StatusText.Text}"));
        return true;
    }

    /// <summary>
    /// Saving from the button asks for a path; the returned path is not used here.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await Save(null);

    /// <summary>
    /// Returns null when the source is unchanged since it was opened; otherwise it returns a
    /// message explaining why saving is refused.
    /// </summary>
    private string? SourceChanged()
    {
        var f = new FileInfo(proj!.SourcePath);
        if (!f.Exists)
        {
            return f.Name + " is no longer at\n" + proj.SourcePath
                + "\n\nSaving takes everything but the arrangement from it: open it from where it is now, then arrange and save.";
        }

        // A recorded length of zero or less skips the check. Otherwise the file's length and last
        // write time must both match the values recorded at open.
        if (proj.SourceLength <= 0 || (f.Length == proj.SourceLength && f.LastWriteTimeUtc == proj.SourceTimeUtc))
            return null;
        return f.Name + " was saved again after it was opened here (in Bambu Studio, perhaps).\n\nOpen it again to arrange that version: this arrangement was made for the one before.";
    }

    private async Task<string?> Save(string? target)
    {
        if (proj == null || busy)
            return null;
        var changed = SourceChanged();
        if (changed != null)
        {
            Status("Not saved: " + ShownName(proj.SourcePath) + " changed since it was opened.");
            // The warning box is skipped during self-tests; the status line still reports it.
            if (!selfTesting)
                MessageBox.Show(this, changed, "Plate Fit Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // A given target skips both the dialog and the check against the source paths.
        if (target == null)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "3MF project (*.3mf)|*.3mf",
                Title = "Save the arranged project",
                InitialDirectory = ShownFolder(proj.SourcePath),
                FileName = Path.GetFileNameWithoutExtension(ShownName(proj.SourcePath)) + " - arranged.3mf",
            };
            if (dlg.ShowDialog(this) != true)
                return null;
            target = dlg.FileName;
            var origin = ModelImport.Origin(proj.SourcePath);
            // Full paths are compared case-insensitively, so saving over the project or over any
            // model file it was imported from is refused.
            bool onSource = string.Equals(Path.GetFullPath(target), Path.GetFullPath(proj.SourcePath),
                    StringComparison.OrdinalIgnoreCase)
                || (origin != null
                    && origin.Models.Any(m => string.Equals(Path.GetFullPath(target), Path.GetFullPath(m),
                        StringComparison.OrdinalIgnoreCase)));
            if (onSource)
            {
                MessageBox.Show(this, origin != null
                    ? "Save under a new name: the model file stays as it was."
                    : "Save under a new name: the original project stays as it was.",
                    "Plate Fit Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
        }

        Busy(true, "Saving " + Path.GetFileName(target!) + "...");
        try
        {
            var path = target!;
            ArrangeWriter.Report rep;
            try
            {
                // The project is copied to a local for the worker thread's lambda.
                var p = proj;
                rep = await Task.Run(() => ArrangeWriter.Write(p, path, true, Log));
                // The unsaved flag is cleared only after Write has returned.
                unsaved = false;
                // The filament reminder is added on multi-nozzle printers when a plate with a
                // manual map is new or holds an object moved off its original plate or position.
                string manual = proj!.Plates.Where(pl => pl.ManualMap
                        && (pl.IsNew || proj.Items.Any(i => i.Plate == pl.Id
                            && (i.Plate != i.OrigPlate || i.X != i.X0 || i.Y != i.Y0))))
                    .ToList().Count > 0 && proj.Printer.MultiNozzle
                    ? " Load the filaments on the nozzles the plate's map asks for." : "";
                Status(string.Create(IC, $"Saved {Path.GetFileName(rep.Path)}: {rep.Moved} moved, {rep.Copies} cop{(rep.Copies == 1 ? "y" : "ies")} added, {rep.NewPlates} new plate{(rep.NewPlates == 1 ? "" : "s")}.{manual}"));
                foreach (var n in rep.Notes)
                    Log("note: " + n);
                return rep.Path;
            }
            catch (Exception ex)
            {
                // A failure is logged, shown on the status line and in a box, and returns null, so
                // callers see that nothing was saved.
                App.LogError(ex);
                Status("Could not save: " + ProjectFile.PlainMessage(ex));
                MessageBox.Show(this, ProjectFile.PlainMessage(ex), "Could not save", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }
        }
        finally
        {
            // The busy state is cleared on every path, including the returns inside the try.
            Busy(false);
        }
    }
}
