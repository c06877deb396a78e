/*
 * Shows a running arrangement search on screen, and runs the plate list's inline renaming and
 * drag-to-reorder. Watch hooks a request's cancel token and progress callback to this window.
 * Progress comes back through the dispatcher to OnProgress, which draws the best layout as a
 * canvas preview and updates the Stop button and status text. Unwatch tears the preview down and
 * returns to the plate the run began on. Renaming swaps a row's label for a TextBox that commits
 * through SetPlateName. Dragging a row computes a target index with DropIndex, and MovePlateTo
 * applies it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cytaren.Ops.Arrange;

namespace PlateFit.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A fresh source is made for each run in Watch; Stop_Click cancels it, and OnProgress and
        /// RunStatus read it to know that finishing was asked for.
        /// </summary>
        private CancellationTokenSource stopCts;
        private ArrangeProgress shownBest;
        private Stopwatch runClock;
        private DispatcherTimer runTimer;
        private bool watching;
        /// <summary>
        /// A run counter: each Watch takes a new number, and OnProgress drops callbacks carrying an
        /// older one, so late progress from an earlier run cannot touch the current preview.
        /// </summary>
        private int runNo;
        /// <summary>
        /// The plate shown when the run began; Unwatch returns to it if progress switched the
        /// canvas to another plate.
        /// </summary>
        private int watchedFrom;
        /// <summary>
        /// When set, this is called after OnProgress has handled each progress report.
        /// </summary>
        internal Action<ArrangeProgress> progressSeen;
        /// <summary>
        /// The longest plate name allowed, used both as the edit box's MaxLength and as the cut in
        /// CleanName.
        /// </summary>
        private const int PlateNameMost = 60;
        private TextBox renameBox;
        /// <summary>
        /// Set while a rename editor is open, and calling it commits that edit; cleared once the
        /// edit ends either way.
        /// </summary>
        private Action renameEnd;
        private Point plateDragFrom;
        private PlateInfo plateDragged;
        private ListBoxItem plateDropMark;
        /// <summary>
        /// Whether the drop line is drawn below plateDropMark rather than above it; DragOver
        /// compares against both to skip redrawing an unchanged mark.
        /// </summary>
        private bool plateDropAfter;
        private Adorner plateDropLine;
        private const string PlateDragFormat = "PlateFitStudio.Plate";
        internal const double ThumbPx = 30d;
        private readonly AppSettings set;
        private ArrangeProject proj;
        private CancellationTokenSource cts;
        private bool busy;
        private bool loadingUi;
        private Snapshot pending;
        private Checks lastCheck;
        private int[] manualMap;
        private readonly string[] args;
        private bool unsaved;
        private bool closingAfterSave;
        private bool selfTesting;
        private const string OpenFilter = "Projects and models|*.3mf;*.stl;*.obj;*.amf;*.glb;*.ply;*.off|3MF projects (*.3mf)|*.3mf|Models (*.stl;*.obj;*.3mf;*.amf;*.glb;*.ply;*.off)|*.stl;*.obj;*.3mf;*.amf;*.glb;*.ply;*.off|All files|*.*";
        public const string PageUrl = "https://platefit.example/plate-fit-studio/";
        private const string VersionUrl = "https://platefit.example/plate-fit-studio/version.json";

        private void Watch(ArrangeRequest r)
        {
            // The callback wraps every report in BeginInvoke, so OnProgress always runs on the UI
            // thread, whatever thread reports it.
            stopCts = new CancellationTokenSource();
            r.Stop = stopCts.Token;
            int run = ++runNo;
            shownBest = null;
            doing = "";
            watching = true;
            // A run number captured now, so the closure carries it to OnProgress.
            watchedFrom = Canvas.PlateId;
            runClock = Stopwatch.StartNew();
            r.Progress = pr => Dispatcher.BeginInvoke(new Action(() => OnProgress(pr, run)));
            HashSet<Item> selection = r.Selection;
            bool othersStay = r.Fill != null && r.Fill.KeepOthers;
            // An item is treated as staying put in the preview if it is locked, if the fill keeps
            // the other items, or if there is a selection and the item is outside it; with no
            // selection only the first two rules apply.
            Canvas.PreviewStays = it => it.LockPosition || othersStay || (selection != null && !selection.Contains(it));
            BtnStop.Content = "Stop and keep this";
            // Stop stays disabled until a progress report shows a layout that can be kept.
            BtnStop.IsEnabled = false;
            BtnStop.Visibility = Visibility.Visible;
            // The timer is created once and reused across runs; its one-second tick keeps the
            // elapsed time in the status moving between progress reports.
            if (runTimer == null)
            {
                runTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                runTimer.Tick += (s, e) => RunStatus();
            }
            runTimer.Start();
        }

        private void Unwatch()
        {
            bool wasWatching = watching;
            watching = false;
            runTimer?.Stop();
            Canvas.Preview = null;
            Canvas.PreviewStays = null;
            Canvas.PreviewTower = null;
            Canvas.PreviewTowerPending = false;
            // The return to the starting plate happens only if a run was actually being watched
            // and that plate still exists in the project.
            if (wasWatching && proj != null && Canvas.PlateId != watchedFrom && proj.PlateById(watchedFrom) != null)
                Canvas.PlateId = watchedFrom;
            BtnStop.Visibility = Visibility.Collapsed;
            Canvas.InvalidateVisual();
        }

        private void OnProgress(ArrangeProgress pr, int run)
        {
            // Reports that arrive after Unwatch, from an older run, or with no project loaded are
            // ignored.
            if (!watching || run != runNo || proj == null) return;
            if (!string.IsNullOrEmpty(pr.Doing)) doing = pr.Doing;
            if (pr.Poses != null && pr.Plate != null)
            {
                shownBest = pr;
                // The best layout is remembered even when its plate is not in the project, but it
                // is only drawn when the plate is.
                if (proj.Plates.Contains(pr.Plate))
                {
                    if (pr.Plate.Id != Canvas.PlateId) ShowPlateQuietly(pr.Plate.Id);
                    Canvas.Preview = pr.Poses;
                    Canvas.PreviewPlate = pr.Plate.Id;
                    Canvas.PreviewTower = pr.Tower;
                    Canvas.PreviewTowerPending = pr.TowerPending;
                    Canvas.InvalidateVisual();
                }
                // Stop is enabled only if cancellation has not been asked for, and the layout is
                // finished or has placed every required item. For example, Placed 3 of Required 5
                // with Finished false leaves it disabled.
                BtnStop.IsEnabled = !stopCts.IsCancellationRequested && (pr.Finished || !(pr.Placed < pr.Required));
                BtnStop.Content = pr.Finished ? "Stop and keep this" : "Stop and finish this";
                BtnStop.ToolTip = pr.Finished
                    ? "End the search and keep the layout on the plate now"
                    : "End the search and finish the layout it has reached: a piece or two may still move or drop out";
            }
            RunStatus();
            progressSeen?.Invoke(pr);
        }

        private void ShowPlateQuietly(int plateId)
        {
            // loadingUi is raised during the change and restored to its earlier value, not to
            // false, so a call made while already loading leaves it raised.
            bool wasLoading = loadingUi;
            loadingUi = true;
            Canvas.PlateId = plateId;
            Canvas.Selection.Clear();
            foreach (ListBoxItem row in PlatesList.Items)
                if (row.Tag is PlateInfo pl && pl.Id == plateId)
                    PlatesList.SelectedItem = row;
            loadingUi = wasLoading;
            RefreshObjects();
        }

        private void RunStatus()
        {
            if (!watching) return;
            bool stopping = stopCts.IsCancellationRequested;
            // The order of choice is: the finishing message once Stop was pressed, then the last
            // non-empty step the search reported, then a plain default.
            string text = stopping ? "Finishing with the best so far" : doing.Length > 0 ? doing : "Arranging";
            if (shownBest != null)
            {
                // For example, Placed 4 and Copies 2 with Finished true and Gap 3.24 appends " ·
                // best so far: 6 placed, gaps 3.2 mm".
                int count = shownBest.Placed + shownBest.Copies;
                text += shownBest.Finished
                    ? string.Format(IC, stopping ? " · {0} placed, gaps {1:0.#} mm" : " · best so far: {0} placed, gaps {1:0.#} mm", count, shownBest.Gap)
                    : shownBest.Placed < shownBest.Required
                        ? string.Format(IC, " · {0} of {1} placed so far", shownBest.Placed, shownBest.Required)
                        : string.Format(IC, " · {0} placed so far", count);
            }
            TimeSpan elapsed = runClock.Elapsed;
            // Minutes are total minutes and seconds are padded, so 125 seconds shows as "2:05".
            text += string.Format(IC, " · {0}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
            StatusText.Text = text;
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            // A second click, or a click when no run has started, does nothing.
            if (stopCts == null || stopCts.IsCancellationRequested) return;
            stopCts.Cancel();
            BtnStop.IsEnabled = false;
            RunStatus();
        }

        private void ShowResult(string title, List<KeyValuePair<string, string>> facts, IEnumerable<string> notes)
        {
            // Rows are rebuilt from scratch on every call; with no facts the card is hidden and
            // the notes are left as they were.
            ResultRows.Children.Clear();
            ResultRows.RowDefinitions.Clear();
            if (facts == null || facts.Count == 0)
            {
                ResultCard.Visibility = Visibility.Collapsed;
                return;
            }
            ResultTitle.Text = title;
            foreach (var fact in facts)
            {
                int row = ResultRows.RowDefinitions.Count;
                ResultRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = fact.Key,
                    Style = (Style)FindResource("Label"),
                    Margin = new Thickness(0, 2, 12, 2),
                    VerticalAlignment = VerticalAlignment.Top
                };
                var value = new TextBlock
                {
                    Text = fact.Value,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2),
                    FontWeight = row == 0 ? FontWeights.SemiBold : FontWeights.Normal
                };
                // The value carries both the key and the value in its automation name, so a screen
                // reader reads the pair as one.
                AutomationProperties.SetName(value, fact.Key + ": " + fact.Value);
                Grid.SetRow(label, row);
                Grid.SetRow(value, row);
                Grid.SetColumn(value, 1);
                ResultRows.Children.Add(label);
                ResultRows.Children.Add(value);
            }
            // Null notes count as none, and blank notes are dropped before joining.
            List<string> shown = (notes ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            ResultNote.Text = string.Join(Environment.NewLine, shown);
            ResultNote.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            bool wasShown = ResultCard.Visibility == Visibility.Visible;
            ResultCard.Visibility = Visibility.Visible;
            // Bringing the card into view is queued at Loaded priority so it runs after layout. It
            // only happens when the card has just appeared or has notes, so refreshing a card
            // already on screen does not scroll.
            if (!wasShown || shown.Count > 0)
                Dispatcher.BeginInvoke(new Action(() => ResultCard.BringIntoView()), DispatcherPriority.Loaded);
        }

        internal string CardText()
        {
            if (ResultCard.Visibility != Visibility.Visible) return "(no card)";
            List<TextBlock> blocks = ResultRows.Children.OfType<TextBlock>().ToList();
            var parts = new List<string>();
            // This pairs blocks in order as label then value, which matches the order ShowResult
            // adds them in; a leftover odd block is skipped. The result looks like "Title [A: 1 |
            // B: 2 | note one / note two]".
            for (int i = 0; i + 1 < blocks.Count; i += 2)
                parts.Add(blocks[i].Text + ": " + blocks[i + 1].Text);
            if (ResultNote.Visibility == Visibility.Visible)
                parts.Add(ResultNote.Text.Replace(Environment.NewLine, " / "));
            return ResultTitle.Text + " [" + string.Join(" | ", parts) + "]";
        }

        private static string Sentence(string s)
        {
            // A null or blank input returns "", and "  hello" becomes "Hello.".
            s = (s ?? "").Trim();
            if (s.Length == 0) return s;
            s = char.ToUpperInvariant(s[0]) + s.Substring(1);
            return s.EndsWith(".", StringComparison.Ordinal) ? s : s + ".";
        }

        private void CommitRename()
        {
            renameEnd?.Invoke();
        }

        private static string CleanName(string s)
        {
            string name = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // A second Trim follows the cut, so a cut that lands after a space leaves no trailing
            // space.
            return name.Length <= PlateNameMost ? name : name.Substring(0, PlateNameMost).Trim();
        }

        private void RenamePlate(PlateInfo pl)
        {
            if (proj == null || busy || pl == null) return;
            // Any rename already open elsewhere is committed first, so only one editor exists at a
            // time.
            CommitRename();
            ListBoxItem item = PlatesList.Items.OfType<ListBoxItem>().FirstOrDefault(x => x.Tag == pl);
            DockPanel panel = item?.Content as DockPanel;
            if (panel == null) return;
            // The last TextBlock in the row is taken as the name label. It is reset to "Plate N"
            // and docked left, so the box fills the rest of the row.
            TextBlock label = panel.Children.OfType<TextBlock>().LastOrDefault();
            if (label == null) return;

            var box = new TextBox
            {
                Text = pl.Name,
                MaxLength = PlateNameMost,
                Padding = new Thickness(4, 1, 4, 1),
                Margin = new Thickness(0, -3, 8, -3),
                ToolTip = "A name for plate " + pl.Id + ". Enter keeps it, Esc leaves it as it was"
            };
            AutomationProperties.SetName(box, "Name of plate " + pl.Id);
            AutomationProperties.SetAutomationId(box, "PlateName");
            label.Text = "Plate " + pl.Id;
            label.Margin = new Thickness(0, 0, 8, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(label, Dock.Left);
            panel.Children.Add(box);

            // This flag makes end run once: pressing Enter commits, and the focus loss that
            // follows would otherwise commit a second time.
            bool done = false;
            Action<bool> end = keep =>
            {
                if (done) return;
                done = true;
                renameBox = null;
                renameEnd = null;
                if (keep)
                {
                    SetPlateName(pl, box.Text);
                    return;
                }
                // Cancelling changes nothing in the project; RefreshAll rebuilds the list, and
                // that removes the editor. Keeping does the same through SetPlateName.
                RefreshAll();
            };
            renameBox = box;
            renameEnd = () => end(true);
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    end(true);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    end(false);
                }
            };
            box.LostKeyboardFocus += (s, e) => end(true);
            // Focus is set at Input priority, after the box has joined the visual tree, so Focus
            // and SelectAll take effect.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                box.SelectAll();
            }), DispatcherPriority.Input);
        }

        internal void SetPlateName(PlateInfo pl, string name)
        {
            if (proj == null || pl == null) return;
            name = CleanName(name);
            // An unchanged name, after cleaning, still refreshes the list, because that is what
            // removes the edit box.
            if (name == pl.Name)
            {
                RefreshAll();
                return;
            }
            // A snapshot is taken and pushed before the name changes.
            Push(Take());
            pl.Name = name;
            RefreshAll();
            Status(name.Length == 0
                ? "Plate " + pl.Id + " has no name now."
                : "Plate " + pl.Id + " is named \"" + name + "\". Bambu Studio shows the name on the plate.");
        }

        internal void MovePlateTo(PlateInfo pl, int to)
        {
            if (proj == null || busy || pl == null) return;
            int from = proj.Plates.IndexOf(pl);
            // The target is clamped into range, so with 5 plates a request for 9 becomes 4 and one
            // for -1 becomes 0.
            to = Math.Max(0, Math.Min(proj.Plates.Count - 1, to));
            if (from < 0 || to == from) return;
            Push(Take());
            // The old id is kept for the message, because the move renumbers the plate and pl.Id
            // then reads its new id.
            int oldId = pl.Id;
            proj.MovePlate(pl, to);
            Canvas.PlateId = pl.Id;
            PlatesRenumbered(null, string.Format(IC, "Plate {0} is plate {1} now; its objects, nozzle map and prime tower went with it.", oldId, pl.Id));
        }

        private static DependencyObject Up(DependencyObject at)
        {
            // Visual and Visual3D nodes climb the visual tree; other elements, such as a Run
            // inside a TextBlock, have only a logical parent.
            if (at is Visual || at is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(at);
            return LogicalTreeHelper.GetParent(at);
        }

        private static bool Within<T>(DependencyObject at) where T : DependencyObject
        {
            // The walk stops at the enclosing ListBoxItem, so only elements inside the row are
            // checked.
            for (; at != null && !(at is ListBoxItem); at = Up(at))
                if (at is T) return true;
            return false;
        }

        private static ListBoxItem RowUnder(DependencyObject at)
        {
            while (at != null && !(at is ListBoxItem)) at = Up(at);
            return at as ListBoxItem;
        }

        private void PlatesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            plateDragged = null;
            // Presses inside a TextBox, such as the rename editor, never start a drag, so text can
            // still be selected with the mouse.
            if (busy || Within<TextBox>(e.OriginalSource as DependencyObject)) return;
            ListBoxItem row = RowUnder(e.OriginalSource as DependencyObject);
            plateDragged = row?.Tag as PlateInfo;
            plateDragFrom = e.GetPosition(PlatesList);
        }

        private void PlatesList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            plateDragged = null;
        }

        private void PlatesList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (plateDragged == null || e.LeftButton != MouseButtonState.Pressed || busy || proj == null || proj.Plates.Count < 2) return;
            Point at = e.GetPosition(PlatesList);
            // The drag starts only once the pointer has moved 2 px beyond the system minimum on at
            // least one axis.
            if (Math.Abs(at.Y - plateDragFrom.Y) < SystemParameters.MinimumVerticalDragDistance + 2 &&
                Math.Abs(at.X - plateDragFrom.X) < SystemParameters.MinimumHorizontalDragDistance + 2)
                return;
            PlateInfo dragged = plateDragged;
            // The pending drag is cleared before DoDragDrop, which blocks until the drop, so moves
            // during the drag cannot start a second one.
            plateDragged = null;
            try
            {
                DragDrop.DoDragDrop(PlatesList, new DataObject(PlateDragFormat, dragged), DragDropEffects.Move);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException || ex is InvalidOperationException)
            {
                App.LogError(ex);
                Status("The plate could not be dragged just now. The arrows above the list move it too.");
            }
            MarkPlateDrop(null, false);
        }

        private bool PlateDropAt(DragEventArgs e, out PlateInfo target, out bool after, out ListBoxItem row)
        {
            target = null;
            after = false;
            row = RowUnder(e.OriginalSource as DependencyObject);
            if (row == null || !(row.Tag is PlateInfo)) return false;
            target = (PlateInfo)row.Tag;
            // A pointer in the lower half of a row means the drop goes after that plate.
            after = e.GetPosition(row).Y > row.ActualHeight / 2;
            return true;
        }

        private void MarkPlateDrop(ListBoxItem row, bool after)
        {
            if (plateDropLine != null)
            {
                AdornerLayer old = AdornerLayer.GetAdornerLayer(plateDropLine.AdornedElement);
                old?.Remove(plateDropLine);
                plateDropLine = null;
            }
            plateDropMark = row;
            plateDropAfter = after;
            if (row == null) return;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(row);
            if (layer == null) return;
            plateDropLine = new DropLine(row, after, (Brush)FindResource("Accent"));
            layer.Add(plateDropLine);
        }

        private void PlatesList_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(PlateDragFormat)) return;
            PlateInfo target;
            bool after;
            ListBoxItem row;
            // Dropping a plate onto itself is refused, and so is any drop while busy; the drop
            // line is then cleared.
            bool ok = !busy && PlateDropAt(e, out target, out after, out row) && target != e.Data.GetData(PlateDragFormat);
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (!ok)
            {
                MarkPlateDrop(null, false);
                return;
            }
            PlateDropAt(e, out target, out after, out row);
            // The adorner is redrawn only when the row or side changes, or when the line is
            // missing.
            if (row != plateDropMark || after != plateDropAfter || plateDropLine == null)
                MarkPlateDrop(row, after);
        }

        private void PlatesList_DragLeave(object sender, DragEventArgs e)
        {
            MarkPlateDrop(null, false);
        }

        private void PlatesList_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(PlateDragFormat)) return;
            e.Handled = true;
            MarkPlateDrop(null, false);
            var dragged = e.Data.GetData(PlateDragFormat) as PlateInfo;
            // The drop is checked again at drop time, because the state may have changed since the
            // last DragOver.
            if (dragged == null || busy || proj == null || !PlateDropAt(e, out PlateInfo target, out bool after, out _) || target == dragged) return;
            MovePlateTo(dragged, DropIndex(proj.Plates.IndexOf(dragged), proj.Plates.IndexOf(target), after));
        }

        /// <summary>
        /// Returns the index the dragged plate should hold after the move. When it starts before
        /// the insertion point, taking it out moves that point down by one. With A B C D, dropping
        /// A (0) on the lower half of C (2) gives at = 3, then 2, for B C A D. Dropping D (3) on
        /// the upper half of B (1) gives 1.
        /// </summary>
        internal static int DropIndex(int from, int target, bool after)
        {
            int at = target + (after ? 1 : 0);
            return from >= at ? at : at - 1;
        }

        private void PlatesList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F2 || busy || proj == null) return;
            e.Handled = true;
            // F2 renames the plate the canvas shows, not necessarily the focused row.
            RenamePlate(proj.PlateById(Canvas.PlateId));
        }

        private void PlatesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click inside the rename box is left alone, so it can select words there.
            if (busy || proj == null || Within<TextBox>(e.OriginalSource as DependencyObject)) return;
            ListBoxItem row = RowUnder(e.OriginalSource as DependencyObject);
            if (row?.Tag is PlateInfo pl) RenamePlate(pl);
        }
    }
}
