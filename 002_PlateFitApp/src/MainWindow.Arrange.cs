/*
 * Handles the arrange and fill commands, the plate checks and undo/redo for the main window.
 * RunArrange takes a Snapshot of the project, runs Arranger.Run on a worker thread, applies the
 * outcome and then pushes the earlier snapshot onto the undo stack. After that it refreshes the
 * views and reports what changed. Take and Restore copy and put back item poses, plate maps, tower
 * positions, plate numbers and names, and Undo and Redo swap snapshots between the two stacks.
 * ShowChecks runs Checks on the plate on screen and turns the problems into canvas flags, a
 * summary line and clickable entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cytaren.Ops;
using Cytaren.Ops.Arrange;
using Checks = Cytaren.Ops.Arrange.Checks;
using Point = System.Windows.Point;

namespace PlateFit.App;

public partial class MainWindow
{
 void NozzleMode_Changed(object? sender, SelectionChangedEventArgs e)
 {
  // The panel exists only after the window has built; the first selection
  // happens inside InitializeComponent, before it does.
  if (FilamentRows == null) return;
  // Index 2 is the manual mode, the only one in which the filament rows can be edited; in the
  // other modes they are dimmed to 0.75 opacity.
  var manual = NozzleModeCombo.SelectedIndex == 2;
  // The priority row belongs to the first mode only.
  if (PriorityRow != null) PriorityRow.Visibility = NozzleModeCombo.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
  FilamentRows.IsEnabled = manual;
  FilamentRows.Opacity = manual ? 1 : 0.75;
  // Outside manual mode the radios follow the map the plate has now, and a
  // later manual edit starts from it.
  if (proj != null && !manual)
  {
   var plate = proj.PlateById(Canvas.PlateId) ?? proj.Plates[0];
   var now = Arranger.CurrentMap(proj, plate, proj.Filaments.Count);
   // A clone, so that later manual edits do not change the array that CurrentMap returned.
   manualMap = (int[])now.Clone();
   foreach (DockPanel row in FilamentRows.Children)
    foreach (var rb in ((StackPanel)((Border)row.Children[1]).Child).Children.OfType<RadioButton>())
    {
     // Filament numbers start at 1, so filament 1 reads now[0], and its radio is checked when that
     // entry equals the radio's nozzle.
     var tag = (Tuple<int, int>)rb.Tag; // filament, nozzle
     rb.IsChecked = now[tag.Item1 - 1] == tag.Item2;
    }
  }
 }

 // The prime tower's footprint and brim on the plate on screen.
 void RefreshTower()
 {
  if (proj == null) return;
  var t = Canvas.TowerBody(out var skirt);
  if (!proj.Tower.Enabled) { TowerText.Text = "The project has the prime tower turned off."; return; }
  if (t == null) { TowerText.Text = "No tower on this plate: it prints with one filament."; return; }
  // For a body of 35.2 x 40.7 and a skirt of 3, this reads "About 35 x 41 mm plus a 3 mm brim".
  TowerText.Text = string.Format(IC, "About {0:0} x {1:0} mm plus a {2:0.#} mm brim (Bambu Studio's own estimate). Drag it on the plate to move it.", t.Value.W, t.Value.H, skirt);
 }
 /// <summary>
 /// The checks run first, so the object list and the buttons see the new flags and results.
 /// </summary>
 void AfterEdit() { ShowChecks(); RefreshObjects(); UpdateButtons(); }
 void ShowChecks()
 {
  if (proj == null) return;
  var packing = Pack();
  Canvas.ShowLoadLine = LoadLineCheck.IsChecked == true;
  // Only the plate on screen is checked, using the packing just computed.
  lastCheck = Checks.Run(proj, packing, new[] { Canvas.PlateId }, false);

  // A new dictionary each time, so flags from an earlier check do not linger. An item named by
  // several problems, as Item or as Other, keeps the highest Level.
  Canvas.Flags = new Dictionary<Item, Severity>();
  foreach (var p in lastCheck.Problems)
   foreach (var it in new[] { p.Item, p.Other })
    if (it != null && (!Canvas.Flags.TryGetValue(it, out var cur) || p.Level > cur)) Canvas.Flags[it] = p.Level;

  // A plate with no entry gives a gap of 0. An infinite gap, or fewer than two objects, leaves the
  // gap text out.
  lastCheck.MinGap.TryGetValue(Canvas.PlateId, out var gap);
  var count = Canvas.OnPlate.Count();
  var gapText = count < 2 ? "" : (double.IsInfinity(gap) ? "" : string.Format(IC, "Smallest gap between objects: {0:0.00} mm. ", gap));
  // With 1 error and 2 warnings this reads "1 problem, 2 warnings:".
  CheckText.Text = count == 0 ? "This plate is empty." : gapText +
   (lastCheck.Errors == 0 && lastCheck.Warnings == 0 ? "No problems found." : string.Format(IC, "{0} problem{1}, {2} warning{3}:", lastCheck.Errors, lastCheck.Errors == 1 ? "" : "s", lastCheck.Warnings, lastCheck.Warnings == 1 ? "" : "s"));
  CheckText.Foreground = (Brush)FindResource(lastCheck.Errors > 0 ? "Bad" : (lastCheck.Warnings > 0 ? "Warn" : "Good"));

  var current = proj.PlateById(Canvas.PlateId);
  if (current != null && plateMarks.TryGetValue(current.Id, out var mark))
   Mark(mark, current, count, lastCheck.Errors, lastCheck.Warnings);

  ProblemList.Items.Clear();
  // At most 12 problems are listed. Each shows the text after its first colon; without a colon,
  // IndexOf gives -1 and the whole text is kept.
  foreach (var pr in lastCheck.Problems.Take(12))
  {
   var b = new Button { Style = (Style)FindResource("Ghost"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(2) };
   b.Content = new TextBlock { Text = (pr.Level == Severity.Error ? "● " : "○ ") + pr.Text.Substring(pr.Text.IndexOf(':') + 1).Trim(), TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)FindResource(pr.Level == Severity.Error ? "Bad" : "Warn") };
   // Copied into locals so that each button selects the items of its own problem.
   var it = pr.Item; var oth = pr.Other;
   b.Click += (_, _) =>
   {
    Canvas.Selection.Clear();
    if (it != null) Canvas.Selection.Add(it);
    if (oth != null) Canvas.Selection.Add(oth);
    SyncSelectionToList();
    Canvas.InvalidateVisual();
   };
   ProblemList.Items.Add(b);
  }
  Canvas.InvalidateVisual();
 }

 Snapshot Take()
 {
  // The lists are copied, so that Restore can bring back items and plates that were later added or
  // removed. The objects inside are shared, which is why their fields are stored separately below.
  var s = new Snapshot { Items = proj!.Items.ToList(), Plates = proj.Plates.ToList() };
  foreach (var i in proj.Items)
   s.Poses[i] = new[] { i.X, i.Y, i.Angle, i.Plate, i.Placed ? 1.0 : 0, i.LockPosition ? 1.0 : 0, i.LockRotation ? 1.0 : 0 };
  foreach (var p in proj.Plates)
  {
   // Maps is cloned so that later edits to the plate's array do not alter the snapshot.
   s.PlateState[p] = Tuple.Create(p.MapMode, (int[])p.Maps.Clone(), p.TowerX, p.TowerY, p.TowerMoved);
   s.Numbers[p] = p.Id;
   s.Names[p] = p.Name;
  }
  s.Shown = Canvas.PlateId;
  return s;
 }

 void Restore(Snapshot s)
 {
  // The lists are put back before the fields, so that every item and plate in the snapshot is in
  // the project again.
  proj!.Items.Clear(); proj.Items.AddRange(s.Items);
  proj.Plates.Clear(); proj.Plates.AddRange(s.Plates);
  foreach (var kv in s.Poses)
  {
   var i = kv.Key; var v = kv.Value;
   i.X = v[0]; i.Y = v[1]; i.Angle = v[2]; i.Plate = (int)v[3]; i.Placed = v[4] > 0;
   i.LockPosition = v[5] > 0; i.LockRotation = v[6] > 0;
  }
  foreach (var kv in s.PlateState)
  {
   kv.Key.MapMode = kv.Value.Item1; kv.Key.Maps = kv.Value.Item2;
   kv.Key.TowerX = kv.Value.Item3; kv.Key.TowerY = kv.Value.Item4; kv.Key.TowerMoved = kv.Value.Item5;
  }
  bool changed = false;
  // If any plate got its old number back, the plate that was shown when the snapshot was taken is
  // shown again, provided it still exists.
  foreach (var kv in s.Numbers) { if (kv.Key.Id != kv.Value) changed = true; kv.Key.Id = kv.Value; }
  foreach (var kv in s.Names) kv.Key.Name = kv.Value;
  if (changed && proj.PlateById(s.Shown) != null) Canvas.PlateId = s.Shown;
  // Falls back to the first plate, so Plates must not be empty.
  if (proj.PlateById(Canvas.PlateId) == null) Canvas.PlateId = proj.Plates[0].Id;
  // Selected items that are no longer in the project are dropped.
  Canvas.Selection.RemoveWhere(i => !proj.Items.Contains(i));
 }

 /// <summary>
 /// A new action makes the redo history invalid.
 /// </summary>
 void Push(Snapshot s) { undo.Push(s); redo.Clear(); unsaved = true; UpdateButtons(); }

 void Undo_Click(object? sender, RoutedEventArgs e)
 {
  if (proj == null || undo.Count == 0 || busy) return;
  // The present state goes onto redo before the restore, so Redo can return to it.
  redo.Push(Take());
  Restore(undo.Pop());
  unsaved = true;
  ShowResult(null, null, null);
  RefreshAll();
  Status("Undone.");
 }
 void Redo_Click(object? sender, RoutedEventArgs e)
 {
  if (proj == null || redo.Count == 0 || busy) return;
  undo.Push(Take());
  Restore(redo.Pop());
  unsaved = true;
  ShowResult(null, null, null);
  RefreshAll();
  Status("Redone.");
 }

 async void Arrange_Click(object? sender, RoutedEventArgs e) => await ArrangeNow();

 async Task ArrangeNow()
 {
  if (proj == null || busy) return;
  var r = Request();
  if (r.Fill != null && r.Fill.Templates.Count == 0)
  {
   // Nothing it may copy: say so instead of running the search.
   Status(proj.On(r.Plate).Any() ? $"Everything on plate {r.Plate} is pinned, and pinned objects are not copied: unpin one to fill the plate with it."
    : $"Plate {r.Plate} is empty: Print the most fills a plate with copies of what is on it.");
   return;
  }
  await RunArrange(r, r.Fill != null ? $"Filling plate {r.Plate} with the most that fit..." : null);
 }

 async void Fill_Click(object? sender, RoutedEventArgs e) => await Fill(0);
 async void AddCopies_Click(object? sender, RoutedEventArgs e)
 {
  // Empty text, text that is not a number, and numbers below 1 are refused. Larger counts are
  // capped at 500, and a count of 0 (Fill_Click) means fill the plate.
  if (!int.TryParse(CopiesBox.Text.Trim(), out var n) || n < 1) { Status("How many copies? Type a number."); return; }
  await Fill(Math.Min(n, 500));
 }

 async Task Fill(int count)
 {
  if (proj == null || Canvas.Selection.Count == 0) return;
  var r = Request();
  r.Selection = null;   // the copies are what this makes
  // Only selected items on the plate on screen become templates.
  var templates = Canvas.Selection.Where(i => i.Plate == Canvas.PlateId).ToList();
  if (templates.Count == 0) return;
  r.Fill = new FillRequest { Templates = templates, Count = count, KeepOthers = KeepOthersCheck.IsChecked == true };
  await RunArrange(r, count == 0 ? $"Filling plate {Canvas.PlateId}..." : "Adding copies...");
 }
 async Task<ArrangeOutcome?> RunArrange(ArrangeRequest r, string? what = null, Snapshot? from = null)
 {
  if (proj == null || busy) return null;
  CommitRename();
  // Taken before any restore, so a cancel or a failure returns to the state the user saw.
  var before = Take();
  // Re-running starts over from the earlier state.
  if (from != null) Restore(from);
  Busy(true, what ?? (r.Scope == Scope.Plate ? $"Arranging plate {r.Plate}..."
   : r.Scope == Scope.AllPlates ? "Arranging every plate..." : "Packing onto the fewest plates..."));
  cts = new CancellationTokenSource();
  var sw = Stopwatch.StartNew();
  Watch(r);
  try
  {
   var p = proj;
   // Cancelling cts makes the run throw OperationCanceledException, which restores the earlier
   // state. A request through stopCts instead keeps the best layout found so far.
   var outcome = await Task.Run(() => Arranger.Run(p, r, Log, cts.Token));
   var stopped = stopCts != null && stopCts.IsCancellationRequested;
   Unwatch();
   // Applied on the UI thread after the await, never from the worker.
   outcome.Apply(proj);
   // An arrange that left a plate without anything would print an empty
   // tray while the layout looks untouched.
   int dropped = 0;
   if (r.Scope == Scope.FewestPlates && set.DropEmptyPlates)
   {
    // remap maps old plate numbers to new ones, so the plate on screen stays the same plate after
    // renumbering.
    var remap = proj.RemoveEmptyPlates(out dropped, false);
    if (dropped > 0) Canvas.PlateId = remap.TryGetValue(Canvas.PlateId, out var to) ? to : proj.Plates[0].Id;
    if (dropped > 0) Log(string.Format(IC, "{0} empty plate{1} left out; the rest are numbered again", dropped, dropped == 1 ? "" : "s"));
   }
   // Pushed only after a successful apply. The cancel and failure paths push nothing.
   Push(before);
   // Plates dropped as empty are left out here.
   var plates = outcome.Plates.Where(c => proj.Plates.Contains(c.Plate)).ToList();
   var first = plates.Select(c => c.Plate.Id).FirstOrDefault();
   // A first of 0 means no plate was changed, so the view stays where it is.
   if (r.Scope != Scope.Plate && first > 0 && !plates.Any(c => c.Plate.Id == Canvas.PlateId)) Canvas.PlateId = first;
   Canvas.Selection.Clear();
   if (dropped > 0) BuildNozzles();

   RefreshAll();

   // Which plate's own numbers to quote. The current plate when it was part
   // of this run, otherwise the first one that was changed.
   var shown = plates.FirstOrDefault(c => c.Plate.Id == Canvas.PlateId) ?? plates.FirstOrDefault();
   var facts = new List<KeyValuePair<string, string>>();
   void Fact(string name, string value) => facts ?.Add(new KeyValuePair<string, string>(name, value));
   var notes = new List<string>();
   string summary;
   if (shown == null) summary = "Nothing to arrange.";
   else
   {
    var res = shown.Result;
    summary = $"Plate {shown.Plate.Id}: {res.RequiredPlaced} of {res.Required} placed";
    if (r.Fill == null) Fact("Placed", $"{res.RequiredPlaced} of {res.Required} on plate {shown.Plate.Id}");
    else
    {
     var added = outcome.Copies.Count(c => proj.Items.Contains(c));
     var onThis = outcome.Copies.Count(c => proj.Items.Contains(c) && c.Plate == shown.Plate.Id);
     // For example, 5 copies with 3 on this plate gives "Plate 2: 5 copies added (3 on this
     // plate), 9 objects on it".
     summary = $"Plate {shown.Plate.Id}: {added} cop{(added == 1 ? "y" : "ies")} added{(onThis < added ? $" ({onThis} on this plate)" : "")}, {proj.On(shown.Plate.Id).Count()} objects on it";
     Fact("On plate " + shown.Plate.Id, proj.On(shown.Plate.Id).Count() + " objects");
     Fact("Copies added", added + (onThis < added ? $" ({onThis} on this plate)" : ""));
     if (added == 0 && GoalMost.IsChecked == true && set.MostMode == (int)MostMode.Sets && r.Fill!.Templates.Count > 1)
      notes.Add("No whole set more fits; \"any of these, most pieces\" may add some.");
    }
    summary += string.Format(IC, ", gaps {0:0.#} mm", res.Gap);
    Fact("Smallest gap", string.Format(IC, "{0:0.#} mm", res.Gap));
    if (shown.MapChanged && shown.Map != null) Fact("Nozzles", string.Join("   ", shown.Map.Select((n, i) => (i + 1) + " → " + (proj.Printer.NozzleById(n)?.Name ?? "?"))));
    if (shown.Purge != null && proj.Printer.MultiNozzle && shown.Purge.Flushes + shown.Purge.Swaps > 0) Fact("Purge", shown.Purge.ToString().Replace(" g purge", " g"));
    var parts = new List<string>();
    if (outcome.Plates.Count > 1) parts.Add(outcome.Plates.Count + " arranged");
    if (outcome.NewPlates.Count > 0) parts.Add(outcome.NewPlates.Count + " new");
    if (dropped > 0) parts.Add($"{dropped} empty left out, {proj.Plates.Count} in the project now");
    if (parts.Count > 0) Fact("Plates", string.Join("; ", parts));
    if (outcome.Unplaced.Count > 0)
    {
     summary += $"; {outcome.Unplaced.Count} object{(outcome.Unplaced.Count == 1 ? "" : "s")} fit no plate";
     // Lists up to four distinct names and adds " ..." when there are more.
     Fact("Fit no plate", string.Join(", ", outcome.Unplaced.Select(i => i.Name).Distinct().Take(4)) + (outcome.Unplaced.Select(i => i.Name).Distinct().Count() > 4 ? " ..." : ""));
    }
    Fact("Search", string.Format(IC, "{0:0.0} s, {1} layouts tried{2}", sw.Elapsed.TotalSeconds, outcome.Evaluations, stopped ? ", stopped early" : ""));
    summary += stopped ? ". Stopped early: the best found is kept." : ".";
   }
   Log(outcome.Summary(proj));
   foreach (var n in outcome.Notes) Log("note: " + n);

   // Only the first note that asks for a choice or reports a limit is shown under the result.
   var choice = outcome.Notes.FirstOrDefault(n => n.Contains("Choose:") || n.Contains("has no room otherwise") || n.Contains("holds at most"));
   if (choice != null) notes.Add(Sentence(choice));

   // Notes starting with "supports:" are shown without that prefix.
   var measureNotes = outcome.Notes.Where(n => n.StartsWith("supports:") || n.Contains("turns left out")).ToList();
   MeasureText.Text = string.Join(Environment.NewLine, measureNotes.Select(n => n.Replace("supports: ", "")));
   MeasureText.Visibility = measureNotes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

   if (shown != null && shown.MapChanged) BuildNozzles();
   // Given the state this run started from, so the options shown can re-run it from there.
   ShowOptions(shown, r, from ?? before, before);
   if (shown != null && !string.IsNullOrEmpty(shown.CostNote)) notes.Add(Sentence(shown.CostNote));
   ShowResult("Last arrange", facts, notes);

   Status(summary + (notes.Count > 0 && shown != null ? " See the note under Last arrange." : ""));
   return outcome;
  }
  catch (OperationCanceledException)
  {
   Unwatch();
   // The project goes back to how it was before the run, and the undo stack is left unchanged.
   Restore(before);
   RefreshAll();
   Status("Canceled; nothing changed.");
   return null;
  }
  catch (Exception ex)
  {
   Unwatch();
   App.LogError(ex);
   Restore(before);
   RefreshAll();
   Status("Arrange failed: " + ProjectFile.PlainMessage(ex));
   System.Windows.MessageBox.Show(this, ProjectFile.PlainMessage(ex), "Arrange failed", MessageBoxButton.OK, MessageBoxImage.Warning);
   return null;
  }
  finally { Busy(false); }
 }
}
