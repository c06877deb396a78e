/*
 * Turns file paths from the open command, the recent list or a drag and drop into a loaded project
 * and fills the window's plate, object and nozzle panels from it. Model files are first imported
 * on a worker thread into a project file, which Open then loads. A successful Open resets the edit
 * state and calls RefreshAll, which rebuilds the plate list with a check badge per plate and then
 * the object list for the canvas plate. Every method reads and writes the window's shared fields
 * (proj, busy, cts, loadingUi, manualMap), and loadingUi keeps list rebuilds from feeding back
 * into the selection handlers.
 */
using Cytaren.Ops;
using Cytaren.Ops.Arrange;
// Cytaren.Ops has a Checks and a Packer of its own.
using Checks = Cytaren.Ops.Arrange.Checks;
using Packer = Cytaren.Ops.Arrange.Packer;
using Cytaren.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PlateFit.App;

public partial class MainWindow : Window
{
    // ============================================================ opening
    async Task OpenFiles(IList<string> files)
    {
        // Paths that need import are opened together as one project. Any other mix is refused when
        // there is more than one path. For example, two model files become one project, while a
        // project and a model file together only show the message.
        if (files is null || files.Count == 0 || busy) return;
        var models = files.Where(ModelImport.NeedsImport).ToList();
        if (models.Count == files.Count) await OpenModels(models);
        else if (files.Count > 1)
            MessageBox.Show(this, "Open one project at a time, or several model files together: they become one project.",
                "Plate Fit Studio", MessageBoxButton.OK, MessageBoxImage.Information);
        else await Open(files[0]);
    }

    // Model files → Bambu Studio becomes the source of the plates → project, then opened.
    async Task<bool> OpenModels(IList<string> files, ImportRequest given = null)
    {
        if (busy) return false;
        if (!await OfferToSave("opening a model")) return false;
        SlicerPresets presets = null;
        // The editor path is passed only when it is set and the file exists, and null otherwise.
        var editor = !string.IsNullOrEmpty(set.SlicerPath) && File.Exists(set.SlicerPath) ? set.SlicerPath : null;
        // A request passed in by the caller skips the dialog, and then presets stays null.
        var req = given ?? OpenModelDialog.Ask(this, files, showCopies: true, AppSettings.Dir, editor, out presets);
        if (req is null) return false;
        Busy(true, "Making a project from " + ModelImport.DisplayName(req) + "...");
        cts = new CancellationTokenSource();
        ImportResult res = null;
        try
        {
            // The token is read here on the UI thread, before the worker starts.
            var token = cts.Token;
            res = await Task.Run(() => ModelImport.Run(req, Log, token, presets, null));
            foreach (var n in res.Notes) Log("note: " + n);
        }
        catch (OperationCanceledException) { Status("Canceled."); }
        catch (Exception ex)
        {
            App.LogError(ex);
            Status("Could not open " + ModelImport.DisplayName(req) + ": " + ProjectFile.PlainMessage(ex));
            if (!selfTesting) MessageBox.Show(this, ProjectFile.PlainMessage(ex), "Could not open the model",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Busy(false, null); }
        // res stays null after a cancel or an error, so nothing is opened and false is returned.
        if (res is null) return false;
        // asked is true because OfferToSave already ran above, so the user is not asked a second
        // time.
        await Open(res.ProjectPath, asked: true);
        // Success means the window now holds the project that was just made. The paths are
        // compared without regard to case.
        return proj is not null && string.Equals(proj.SourcePath, res.ProjectPath, StringComparison.OrdinalIgnoreCase);
    }

    void BuildRecent()
    {
        RecentPanel.Children.Clear();
        // Only files that still exist are listed, and at most the first five of them.
        var recent = set.Recent.Where(File.Exists).Take(5).ToList();
        if (recent.Count == 0) return;
        RecentPanel.Children.Add(new TextBlock { Text = "Recent", Style = (Style)FindResource("Muted"),
            Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Left });
        foreach (var p in recent)
        {
            var b = new Button { Style = (Style)FindResource("Ghost"), Content = ShownName(p), ToolTip = p,
                HorizontalAlignment = HorizontalAlignment.Left };
            // Each button opens the path of its own row.
            var path = p; b.Click += async (_, _) => await Open(path);
            RecentPanel.Children.Add(b);
        }
    }

    public async Task Open(string path, bool asked = false)
    {
        if (busy) return;
        // This test runs before the import test, so a sliced plate file only gets the message and
        // is never imported.
        if (path.EndsWith(".gcode.3mf", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "This is a sliced plate file (.gcode.3mf). Open the project .3mf it was sliced from.",
                "Plate Fit Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Model files, not project files: import first, then open what was made.
        if (File.Exists(path) && ModelImport.NeedsImport(path)) { await OpenModels(new[] { path }); return; }
        // OpenModels passes asked so the save question is not asked twice.
        if (!asked && !await OfferToSave("opening another project")) return;
        Busy(true, "Opening " + ShownName(path) + "...");
        cts = new CancellationTokenSource();
        try
        {
            // The packer cache is cleared before loading, so nothing cached for the previous
            // project is used for the new one.
            Packer.ClearCache();
            var p = await Task.Run(() => ArrangeProject.Load(path, Log, cts.Token));
            proj = p;
            undo.Clear();
            redo.Clear();
            // With manualMap cleared, BuildNozzles seeds it again from the new project's
            // assignments.
            manualMap = null;
            unsaved = false;
            OptionRows.Children.Clear();
            OptionsPanel.Visibility = Visibility.Collapsed;
            ShowResult(null, null, null);
            openGroups.Clear();
            Canvas.Project = p;
            Canvas.Selection.Clear();
            Canvas.ForgetShapes();
            // open on a plate that already has things on it
            Canvas.PlateId = p.Plates.FirstOrDefault(pl => p.On(pl.Id).Any())?.Id ?? p.Plates[0].Id;
            set.AddRecent(path);
            set.Save();
            BuildRecent();
            ProjectText.Text = ShownName(path) + "  ·  " + (p.Printer.Preset.Length > 0 ? p.Printer.Preset : p.Printer.Model);
            EmptyState.Visibility = Visibility.Collapsed;
            HintBar.Visibility = Visibility.Visible;
            BuildNozzles();
            RefreshAll();
            // For example, 1 plate, 3 objects and 2 filaments read "name: 1 plate, 3 objects, 2
            // filaments." The plural s is left out only when a count is exactly 1.
            Status(string.Format(IC, "{0}: {1} plate{2}, {3} object{4}, {5} filament{6}. Choose how to arrange and press Arrange.",
                ShownName(path), p.Plates.Count, p.Plates.Count == 1 ? "" : "s", p.Items.Count, p.Items.Count == 1 ? "" : "s",
                p.Filaments.Count, p.Filaments.Count == 1 ? "" : "s"));
            foreach (var n in p.Notes) Log("note: " + n);
        }
        catch (OperationCanceledException) { Status("Canceled."); }
        catch (Exception ex)
        {
            App.LogError(ex);
            Status("Could not open " + ShownName(path) + ": " + ProjectFile.PlainMessage(ex));
            if (!selfTesting) MessageBox.Show(this, ProjectFile.PlainMessage(ex), "Could not open the project",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Busy(false, null); }
    }

    // ---------------- drag & drop a project onto the window
    void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor. Anything else is refused while it is dragged over
        // the window.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops are ignored while an operation runs.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || busy) return;
        // This takes the first dropped .3mf that ModelImport reports as a project. A project wins
        // over any model files dropped with it.
        var proj = files.FirstOrDefault(x => x.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase) && ModelImport.IsProject(x));
        if (proj is not null) { await Open(proj); return; }
        // Model files are only considered when no project was dropped, and all of them are
        // imported together as one project.
        var models = files.Where(x => File.Exists(x) && ModelImport.NeedsImport(x)).ToList();
        if (models.Count > 0) { await OpenModels(models); return; }
        // STEP files only get an explanation, and any other file type is ignored without a
        // message.
        var step = files.FirstOrDefault(x => x.EndsWith(".step", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".stp", StringComparison.OrdinalIgnoreCase));
        if (step is not null)
            MessageBox.Show(this, Path.GetFileName(step) + " is a STEP file, which can't be opened here.\n\nOpen it in Bambu Studio and save it as a project (.3mf), or export it as STL, then open that here.",
                "Plate Fit Studio", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Check every plate once, so the plate list and its status knobs can say what is broken.
    // A huge project is not checked: arranging it is slow enough already.
    Checks CheckEveryPlate()
    {
        // A null result means no check was run, so RefreshAll counts zero errors and zero warnings
        // on every plate.
        if (proj is null || proj.Items.Count > 800) return null;
        // The ids of all plates are passed, so one run covers the whole project.
        try { return Checks.Run(proj, Pack(), proj.Plates.Select(p => p.Id), false); }
        catch (Exception ex) { App.LogError(ex); return null; }
    }

    void Mark(TextBlock badge, PlateInfo pl, int objects, int errs, int warns)
    {
        // Locked wins over errors, and errors win over warnings.
        badge.Text = pl.Locked ? "\uE72E" : errs > 0 ? "\uE783" : warns > 0 ? "\uE7BA" : "\uE73E";
        badge.Foreground = (Brush)FindResource(pl.Locked ? "InkMuted" : errs > 0 ? "Bad" : warns > 0 ? "Warn" : "Good");
        // An empty plate overrides both the glyph and the color, whatever lock or check state it
        // has.
        if (objects == 0) { badge.Text = "\uE739"; badge.Foreground = (Brush)FindResource("InkMuted"); }
        // The tooltip follows the same order, but with the empty case first. For example, 2 errors
        // give "2 problems on this plate".
        badge.ToolTip = objects == 0 ? "Nothing on this plate"
            : pl.Locked ? "Locked in the project: arranging leaves it alone"
            : errs > 0 ? errs + (errs == 1 ? " problem" : " problems") + " on this plate"
            : warns > 0 ? warns + (warns == 1 ? " warning" : " warnings") + " on this plate"
            : "No problems found on this plate";
    }

    void RefreshAll()
    {
        if (proj is null) return;
        // loadingUi is set while the list is rebuilt, so setting SelectedItem below is ignored by
        // PlatesList_SelectionChanged.
        loadingUi = true;
        PlatesList.Items.Clear();
        plateMarks.Clear();
        var scan = CheckEveryPlate();
        foreach (var pl in proj.Plates)
        {
            var items = proj.On(pl.Id).ToList();
            var row = new DockPanel { Tag = pl };
            var badge = new TextBlock { FontFamily = (FontFamily)FindResource("Icons"), FontSize = 13, Margin = new Thickness(0, 1, 8, 0) };
            // Each badge is stored under its plate id, replacing the one from the previous
            // rebuild.
            plateMarks[pl.Id] = badge;
            int errs = scan is null ? 0 : scan.Problems.Count(p => p.Plate == pl.Id && p.Level == Severity.Error), warns = scan is null ? 0 : scan.Problems.Count(p => p.Plate == pl.Id && p.Level == Severity.Warning);
            Mark(badge, pl, items.Count, errs, warns);
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var count = new TextBlock { Text = items.Count + (items.Count == 1 ? " object" : " objects"), Style = (Style)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
            // The plate's name is shown only when it is not empty. A locked plate shows "(locked)"
            // even when it is also new.
            row.Children.Add(new TextBlock { Text = "Plate " + pl.Id + (pl.Name.Length > 0 ? " · " + pl.Name : "") + (pl.Locked ? " (locked)" : pl.IsNew ? " (new)" : ""), TextTrimming = TextTrimming.CharacterEllipsis });
            var li = new ListBoxItem { Content = row, Tag = pl };
            AutomationPropertiesHelper(li, "Plate" + pl.Id);
            li.ContextMenu = PlateMenu(pl);
            PlatesList.Items.Add(li);
            // The row of the canvas plate is selected again after the rebuild.
            if (pl.Id == Canvas.PlateId) PlatesList.SelectedItem = li;
        }
        // off-plate group
        if (proj.OffPlate > 0 && proj.Items.Any(i => i.Plate == 0))
        {
            PlatesList.Items.Add(new ListBoxItem { Content = new TextBlock
            {
                Text = proj.Items.Count(i => i.Plate == 0) + " object(s) on no plate",
                Style = (Style)FindResource("Muted")
            }, IsEnabled = false });
        }
        // RefreshObjects runs while loadingUi is still true. RefreshTower and the later steps run
        // after it is cleared.
        RefreshObjects();
        loadingUi = false;
        RefreshTower();
        ShowChecks();
        Canvas.InvalidateVisual();
        UpdateButtons();
    }

    static void AutomationPropertiesHelper(FrameworkElement e, string id) => System.Windows.Automation.AutomationProperties.SetAutomationId(e, id);

    void RefreshObjects()
    {
        // The caller's loadingUi value is restored at the end, so a call from RefreshAll leaves it
        // true.
        bool lu = loadingUi; loadingUi = true;
        ObjectsList.Items.Clear();
        var items = Canvas.OnPlate.ToList();
        ObjectsTitle.Text = "Objects on plate " + Canvas.PlateId;
        // forget groups that are no longer on this plate
        openGroups.RemoveWhere(d => !items.Any(i => ReferenceEquals(i.Design, d)));
        foreach (var group in items.GroupBy(i => i.Design).Select(g => g.ToList()))
        {
            // A design with a single item gets a plain row and no group header.
            if (group.Count == 1)
            {
                ObjectsList.Items.Add(ObjectRow(group[0], group, false));
                continue;
            }
            var open = openGroups.Contains(group[0].Design);
            ObjectsList.Items.Add(GroupRow(group, open));
            if (open)
                foreach (var it in group) ObjectsList.Items.Add(ObjectRow(it, group, true));
        }
        // Row selection is copied from the model while loadingUi is set, so ListSelectionChanged
        // is not triggered.
        foreach (ListBoxItem li in ObjectsList.Items) li.IsSelected = RowSelected(li);
        loadingUi = lu;
    }

    void PlatesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loadingUi || proj is null) return;
        // Rows without a PlateInfo tag, such as the off-plate summary, do nothing.
        if ((PlatesList.SelectedItem as ListBoxItem)?.Tag is not PlateInfo pl) return;
        Canvas.PlateId = pl.Id;
        // The selection is cleared when the plate changes.
        Canvas.Selection.Clear();
        RefreshObjects();
        RefreshTower();
        ShowChecks();
        Canvas.InvalidateVisual();
        UpdateButtons();
    }

    void ObjectsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loadingUi) return;
        ListSelectionChanged(e);
        Canvas.InvalidateVisual();
        UpdateButtons();
    }

    // selection changed from the canvas → show it in the list
    void SyncSelectionToList()
    {
        // loadingUi blocks ObjectsList_SelectionChanged while IsSelected is set, so the canvas
        // selection is not written back.
        loadingUi = true;
        foreach (ListBoxItem li in ObjectsList.Items) li.IsSelected = RowSelected(li);
        var first = ObjectsList.Items.Cast<ListBoxItem>().FirstOrDefault(li => li.IsSelected);
        // The list scrolls to the first selected row only.
        if (first is not null) ObjectsList.ScrollIntoView(first);
        loadingUi = false;
        UpdateButtons();
    }

    // ------------------------------------------------------------ nozzles
    void BuildNozzles()
    {
        FilamentRows.Children.Clear();
        var ps = proj.Printer;
        // The card is hidden for single-nozzle printers, and nothing more is built.
        NozzleCard.Visibility = ps.MultiNozzle ? Visibility.Visible : Visibility.Collapsed;
        if (!ps.MultiNozzle) return;
        var shared = ps.Shared;
        // a desk only one nozzle can use, shown so the mode below is not a surprise
        var lines = new List<string>();
        foreach (var n in ps.Nozzles)
        {
            // This is the width of the nozzle's reach outside the shared strip, on both sides
            // together. For example, with a shared strip of 25..325 and a reach of 0..325, the
            // result is 0 + 25 = 25 mm.
            double onlyHere = Math.Max(n.Reach.X1 - shared.X1, 0) + Math.Max(shared.X0 - n.Reach.X0, 0);
            // Strips narrower than 0.5 mm are not listed.
            if (onlyHere > 0.5) lines.Add(string.Format(IC, "{0} only: {1:0.#} mm", n.Name.ToLowerInvariant(), onlyHere));
        }
        NozzleHint.Text = "The strip only one nozzle reaches can hold objects whose colors are all on that nozzle"
            + (lines.Count > 0 ? " (" + string.Join(", ", lines) + ")." : ".");
        // hand-tunable map, seeded from current assignments
        var plate = proj.PlateById(Canvas.PlateId) ?? proj.Plates[0];
        var cur = Arranger.CurrentMap(proj, plate, proj.Filaments.Count);
        // The map is reseeded only when it is missing or its length no longer matches the filament
        // count. Otherwise the hand-made choices survive a rebuild.
        if (manualMap is null || manualMap.Length != cur.Length) manualMap = (int[])cur.Clone();
        foreach (var f in proj.Filaments)
        {
            var host = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            Color color;
            // A color string that cannot be parsed shows a gray swatch.
            try { color = (Color)ColorConverter.ConvertFromString(f.Color); }
            catch (Exception) { color = Colors.Gray; }
            var sw = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(color), BorderBrush = (Brush)FindResource("LineStrong"),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(sw, Dock.Left);
            host.Children.Add(sw);
            var segHost = new Border { Style = (Style)FindResource("SegmentHost") };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var n in ps.Nozzles)
            {
                // Each filament has its own radio group, so it picks exactly one nozzle. Nozzles
                // the filament is not allowed on are disabled.
                var rb = new RadioButton { Style = (Style)FindResource("Segment"), Content = n.Name, GroupName = "fil" + f.Id,
                    Tag = Tuple.Create(f.Id, n.Id), Padding = new Thickness(10, 3, 10, 3),
                    IsEnabled = f.AllowedOn(n.Id) };
                // Filament ids index manualMap from 1, so id 1 is entry 0.
                rb.IsChecked = manualMap[f.Id - 1] == n.Id;
                // The handler is attached after IsChecked is set, so the initial state does not
                // write to manualMap.
                rb.Checked += Filament_Checked;
                AutomationPropertiesHelper(rb, "Fil" + f.Id + n.Name);
                sp.Children.Add(rb);
            }
            segHost.Child = sp;
            DockPanel.SetDock(segHost, Dock.Right);
            host.Children.Add(segHost);
            // Only the text before the first '@' of the preset name is shown, and the full preset
            // appears in the tooltip.
            host.Children.Add(new TextBlock { Text = f.Id + "  " + f.Type + (f.Preset.Length > 0 ? " · " + f.Preset.Split('@')[0].Trim() : ""),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = f.Preset + " " + f.Color });
            FilamentRows.Children.Add(host);
        }
        // NozzleMode_Changed is called with a null sender and null event args.
        NozzleMode_Changed(null, null);
    }

    void Filament_Checked(object sender, RoutedEventArgs e)
    {
        var t = (Tuple<int, int>)((RadioButton)sender).Tag;
        // The tag holds the filament id and the nozzle id. Ids past the end of the map are
        // ignored.
        if (manualMap is not null && t.Item1 - 1 < manualMap.Length) manualMap[t.Item1 - 1] = t.Item2;
    }
}
