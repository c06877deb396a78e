/*
 * Lets the user give an object's size in a chosen unit and on a chosen side, and turns it into a
 * percent scale on the job or on the object's own override. BuildSizeRow makes the controls and
 * restores the saved unit and side. UpdateSizeRow shows the size the pipeline would produce now.
 * ApplySize reads the typed text through ParseSize, divides it by the size at scale 1, writes the
 * percent and refreshes. The sizeLoading flag and the box's Tag are shared between them, and
 * SmoothSelfTest drives the Preview and Build paths and exits with a result code.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;
using Cytaren.Formats;
using Cytaren.Ops;
using Microsoft.Win32;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Holds "unitIndex,sideIndex" as SaveSizePrefs writes it.
    /// </summary>
    private static string SizePrefsFile => Path.Combine(SettingsDir, "size.txt");

    private void BuildSizeRow(Panel card)
    {
        card.Children.Add(new TextBlock { Text = "Or give a size", Style = St("Label"), Margin = new Thickness(0, 10, 0, 4) });
        StackPanel f = new() { Orientation = Orientation.Horizontal };
        sizeDimCombo = new ComboBox { Width = 118, ItemsSource = SizeDims, SelectedIndex = 0, VerticalAlignment = VerticalAlignment.Center };
        sizeBox = new TextBox { Width = 92, TextAlignment = TextAlignment.Right, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "The size to make it. A unit typed with the number counts too: 600, 60 cm, 24 in, 6 ft or 5'10\"" };
        sizeUnitCombo = new ComboBox { Width = 64, ItemsSource = SizeUnits, SelectedIndex = 0, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(sizeDimCombo, "Which side the size is for");
        AutomationProperties.SetName(sizeBox, "Size");
        AutomationProperties.SetName(sizeUnitCombo, "Unit of the size");
        AutomationProperties.SetAutomationId(sizeBox, "SizeBox");
        f.Children.Add(sizeDimCombo);
        f.Children.Add(sizeBox);
        f.Children.Add(sizeUnitCombo);
        card.Children.Add(f);
        sizeHint = Hint(card, "", 6);
        sizeHint.TextWrapping = TextWrapping.Wrap;

        sizeLoading = true;
        try
        {
            // A missing file gives an empty array, so both combos keep index 0. NumberStyles.None
            // rejects signs and spaces, and each entry that is not a number or is out of range is
            // skipped on its own.
            string[] saved = File.Exists(SizePrefsFile) ? File.ReadAllText(SizePrefsFile).Split(',') : [];
            if (saved.Length >= 1 && int.TryParse(saved[0], NumberStyles.None, IC, out int u) && u >= 0 && u < SizeUnits.Length)
            {
                sizeUnitCombo.SelectedIndex = u;
            }
            if (saved.Length >= 2 && int.TryParse(saved[1], NumberStyles.None, IC, out int dm) && dm >= 0 && dm < SizeDims.Length)
            {
                sizeDimCombo.SelectedIndex = dm;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        sizeLoading = false;

        sizeBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplySize(); e.Handled = true; } };
        // Tag holds the text UpdateSizeRow last wrote, so leaving the box applies only a value the
        // user actually changed.
        sizeBox.LostKeyboardFocus += (_, _) => { if (sizeBox.Tag as string != sizeBox.Text) ApplySize(); };
        // A new side or unit is saved and forces the box to redisplay, even while it has focus.
        sizeDimCombo.SelectionChanged += (_, _) => { if (!sizeLoading) { SaveSizePrefs(); UpdateSizeRow(true); } };
        sizeUnitCombo.SelectionChanged += (_, _) => { if (!sizeLoading) { SaveSizePrefs(); UpdateSizeRow(true); } };
    }

    private void SaveSizePrefs()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(SizePrefsFile, sizeUnitCombo!.SelectedIndex.ToString(IC) + "," + sizeDimCombo!.SelectedIndex.ToString(IC));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Uses the selected object when it is included; otherwise the included object with the longest
    /// side; with none included it falls back to the selection, which may be null.
    /// </summary>
    private ObjectRow? SizeRow => current is { Include: true } ? current : objectRows.Where(r => r.Include).OrderByDescending(r => r.Info.Longest).FirstOrDefault() ?? current;

    /// <summary>
    /// Side index 1 reads size[0], 2 reads size[1], 0 reads size[2], and any other index takes the
    /// largest of the three.
    /// </summary>
    private static double DimOf(double[] size, int dim) => dim switch { 1 => size[0], 2 => size[1], 0 => size[2], _ => Math.Max(size[0], Math.Max(size[1], size[2])) };

    /// <summary>
    /// Divides by the unit's millimetre factor. Unit 3 keeps up to three decimals, unit 0 one, and
    /// the rest two.
    /// </summary>
    private static string SizeText(double mm, int unit)
    {
        double v = mm / SizeUnitMm[unit];
        return v.ToString(unit == 3 ? "0.###" : unit == 0 ? "0.#" : "0.##", IC);
    }

    private void UpdateSizeRow(bool force = false)
    {
        // Returns when the row has not been built yet.
        if (sizeBox is null) return;
        ObjectRow? r = ws is null ? null : SizeRow;
        // All three controls are disabled while there is no object to size.
        sizeDimCombo!.IsEnabled = sizeUnitCombo!.IsEnabled = sizeBox.IsEnabled = r is not null;
        if (r is null)
        {
            sizeBox.Text = "";
            sizeBox.Tag = "";
            sizeHint!.Text = "";
            return;
        }
        int dim = Math.Max(0, sizeDimCombo!.SelectedIndex), unit = Math.Max(0, sizeUnitCombo!.SelectedIndex);
        // The size shown is the object's size at the scale the pipeline would apply for its plan.
        // The negated comparison also catches NaN, and in that case only the hint is cleared.
        double scale = CutPipeline.ScaleFor(ws!, job, r.Plan);
        if (!(scale > 0) || double.IsInfinity(scale))
        {
            sizeHint!.Text = "";
            return;
        }
        double mm = DimOf(r.Info.SizeAt(scale), dim);
        // Unless forced, the text is left alone while the user is typing in the box.
        if (force || !sizeBox.IsKeyboardFocused)
        {
            sizeBox.Text = SizeText(mm, unit);
            sizeBox.Tag = sizeBox.Text;
        }
        // With unit 0 the aside is in feet from 914.4 mm up, otherwise in inches: 1000 mm gives
        // feet, 500 mm gives inches. Every other unit gets millimetres.
        string aside = unit == 0 ? SizeText(mm, mm >= 914.4 ? 3 : 2) + (mm >= 914.4 ? " ft" : " in") : SizeText(mm, 0) + " mm";
        // Only with several included objects does the hint say whether the change is shared or
        // limited to this object's own scale.
        sizeHint!.Text = $"{r.Name} is {SizeText(mm, unit)} {SizeUnits[unit]} {SizeWords[dim]} now ({aside})." +
            (objectRows.Count(o => o.Include) > 1 ? (r.Plan.ScaleOverride is null ? " Every object scales with it." : " It has a scale of its own, so only it changes.") : "");
    }

    /// <summary>
    /// Returns millimetres, or NaN when the text matches neither pattern. unitTyped is the unit
    /// index written with the number, or -1 when none was written.
    /// </summary>
    internal static double ParseSize(string text, int unit, out int unitTyped)
    {
        unitTyped = -1;
        // Curly quotes and prime marks become ASCII ' and " so the patterns below match them.
        string s = (text ?? "").Trim().ToLowerInvariant().Replace("”", "\"").Replace("″", "\"").Replace("’", "'").Replace("′", "'");
        // Feet with optional inches: 5'10" gives 5 × 304.8 + 10 × 25.4 = 1778 mm with unitTyped 2,
        // while 6 ft alone gives unitTyped 3.
        Match two = System.Text.RegularExpressions.Regex.Match(s, @"^(\d+(?:\.\d+)?)\s*(?:'|ft|feet|foot)\s*(?:(\d+(?:\.\d+)?)\s*(?:""|in|inch|inches)?)?$");
        if (two.Success)
        {
            double v = double.Parse(two.Groups[1].Value, IC) * 304.8 + (two.Groups[2].Success ? double.Parse(two.Groups[2].Value, IC) * 25.4 : 0);
            unitTyped = two.Groups[2].Success ? 2 : 3;
            return v;
        }
        // A bare number or one with a metric or inch unit. A leading dot, a comma or a sign fails
        // the match.
        Match one = System.Text.RegularExpressions.Regex.Match(s, @"^(\d+(?:\.\d+)?)\s*(mm|cm|m|in|inch|inches|"")?$");
        if (!one.Success) return double.NaN;
        double n = double.Parse(one.Groups[1].Value, IC);
        switch (one.Groups[2].Value)
        {
            // m reports unit 1 just like cm, so "1.2 m" returns 1200 and the combo moves to index
            // 1.
            case "mm": unitTyped = 0; return n; case "cm": unitTyped = 1; return n * 10; case "m": unitTyped = 1; return n * 1000; case "in" or "inch" or "inches" or "\"": unitTyped = 2; return n * 25.4;
            // With no unit typed, the number is taken in the combo's unit.
            default: return n * SizeUnitMm[unit];
        }
    }

    private void ApplySize()
    {
        if (ws is null || sizeBox is null || busy) return;
        ObjectRow? r = SizeRow;
        if (r is null) return;
        int dim = Math.Max(0, sizeDimCombo!.SelectedIndex), unit = Math.Max(0, sizeUnitCombo!.SelectedIndex);
        double want = ParseSize(sizeBox.Text, unit, out int typedUnit);
        // Bad or non-positive input resets the box to the current size.
        if (double.IsNaN(want) || want <= 0) { StatusText.Text = "Type a size, such as 600, 60 cm, 24 in or 6 ft."; UpdateSizeRow(true); return; }
        // Size at scale 1, so want/now is an absolute scale: 600 wanted against 200 gives 3.
        double now = DimOf(r.Info.SizeAt(1), dim);
        if (!(now > 0)) return;
        double scale = want / now;
        // Refuses any result whose longest side would pass 5000 mm.
        if (scale * r.Info.Longest > 5000) { StatusText.Text = string.Create(IC, $"{r.Name} would come out {scale * r.Info.Longest / 1000:F1} m long: the most is {5} m."); UpdateSizeRow(true); return; }
        CommitEdits();
        if (job.ScaleMode == ScaleMode.LongestSideMm) job.ScaleMode = ScaleMode.PercentOfCurrent;
        // Under PercentOfOriginal the scale is used as it is; otherwise it is divided by the
        // item's own scale, so 3 against an ItemScale of 1.5 gives 200 %. Max keeps a zero
        // ItemScale from dividing by zero.
        double pct = Math.Round(job.ScaleMode == ScaleMode.PercentOfOriginal ? scale * 100 : scale / Math.Max(1e-12, r.Info.ItemScale) * 100, 4);
        // An object with its own scale keeps the change to itself.
        if (r.Plan.ScaleOverride is not null) r.Plan.ScaleOverride = pct;
        else job.ScaleValue = pct;
        // A unit typed with the number becomes the combo's unit; sizeLoading keeps the change
        // handler from saving and redrawing in the middle, and the save follows here.
        if (typedUnit >= 0 && typedUnit != unit) { sizeLoading = true; sizeUnitCombo.SelectedIndex = typedUnit; sizeLoading = false; SaveSizePrefs(); }
        RebindSettingsOnly();
        Checkpoint("size");
        RefreshAll();
        UpdateSizeRow(true);
        StatusText.Text = string.Create(IC, $"{r.Name} will be {SizeText(want, sizeUnitCombo.SelectedIndex)} {SizeUnits[sizeUnitCombo.SelectedIndex]} {SizeWords[dim]}: {pct:0.##} %.");
    }

    private void AddPlanRow(Panel p)
    {
        WrapPanel give = new() { Margin = new Thickness(0, 0, 0, 2) };
        AutomationProperties.SetAutomationId(Btn(give, "Plan the cuts and preview", async (_, _) => await PlanAndPreview(), "Primary",
            tip: "Plans cuts for every object that is bigger than the plate, then shows the pieces on their plates"), "PlanAndPreview");
        p.Children.Add(give);
        Hint(p, "Or place the cuts yourself on the Cuts step.", 0).Margin = new Thickness(0, 0, 0, 8);
    }

    /// <summary>
    /// Plans first, and stops when an included object that does not fit still has no cut planes.
    /// The gallery opens only when the result belongs to the job as it is now.
    /// </summary>
    private async Task PlanAndPreview()
    {
        if (ws is null || busy) return;
        await AutoPlan(true);
        if (objectRows.Any(r => r.Include && !r.Fits && r.Plan.Planes.Count == 0)) return;
        await DoRun(false);
        if (lastResult is null || lastKey is null || lastKey != CutCache.KeyOf(ws, job)) return;
        ViewGallery.IsChecked = true;
        StatusText.Text += " · Build 3MF writes the project";
    }

    // Self-test: the same paths the buttons run, on a job: Preview, the gallery of all the plates, the same Preview
    // again, a moved cut, Pieces, the cut moved back, Build twice, with the times logged. Exit code 0 when every check passes.
    private async Task SmoothSelfTest(string jobPath, string outDir)
    {
        Directory.CreateDirectory(outDir);
        int rc = 0;
        // Logs each check; the first failure sets the exit code to 20 and later ones leave it.
        Action<bool, string> check = (ok, what) =>
        {
            LogAsync($"smooth: {(ok ? "ok   " : "FAIL ")}{what}");
            if (!ok && rc == 0) rc = 20;
        };
        // Writes the log box to log.txt and then shuts the app down with the code.
        Func<Task> finish = async () =>
        {
            LogAsync($"smooth: version {AppVersion}, result {(rc == 0 ? "OK" : "FAILED (" + rc + ")")}");
            FlushLog();
            await Task.Delay(100);
            File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
            Application.Current.Shutdown(rc);
        };
        await OpenJobPath(jobPath, true);
        check(ws != null, "the job opened: " + StatusText.Text);
        if (ws == null) { await finish(); return; }
        // Counts included objects whose object is present in the opened workspace.
        int objects = job.Objects.Count(p => p.Include && ws.Objects.Any(o => o.Id == p.ObjectId));
        var sw = Stopwatch.StartNew();

        await DoRun(false);
        double first = sw.Elapsed.TotalSeconds;
        check(lastResult != null, "the first Preview made a result: " + StatusText.Text);
        if (lastResult == null) { await finish(); return; }
        // A first Preview must cut every object and reuse none.
        check(cutCache.Cut == objects && cutCache.Reused == 0, string.Create(IC, $"it cut all {objects} objects ({first:F1} s with the plate pictures and the thin-wall check)"));
        check(lastResult.Extras.PlatesDrawn && lastResult.Extras.ThinWallsChecked, "the plate pictures and the thin-wall check came after the result");

        // The gallery: every plate of the job, with its picture
        ViewGallery.IsChecked = true;
        await Task.Delay(800);
        int tiles = PlatesPanel.Children.Count;
        int withPicture = PlatesPanel.Children.OfType<Border>().Count(b => b.Child is StackPanel sp && sp.Children.OfType<Image>().Any());
        check(tiles == lastResult.Plates && withPicture == tiles, $"All plates shows {tiles} plates, {withPicture} with their picture");
        Snap(Path.Combine(outDir, "1_all_plates.png"));

        // The same Preview again: nothing is cut again
        sw.Restart();
        await DoRun(false);
        double again = sw.Elapsed.TotalSeconds;
        check(cutCache.ReusedWhole, string.Create(IC, $"the same Preview again uses the first whole: {again:F1} s against {first:F1} s"));

        // Move a cut of one object and preview: the other objects are taken as they were, and the views mark the result
        ObjectRow? row = objectRows.FirstOrDefault(r => r.Include && r.Plan.Planes.Count > 0 && r.Plan.Planes[0].Seam == null)
            ?? objectRows.FirstOrDefault(r => r.Include && r.Plan.Planes.Count > 0);
        check(row != null, "an object with a cut to move");
        if (row == null) { await finish(); return; }
        SelectObject(row, 0, true);
        ShowStep(2);
        planesList!.SelectedIndex = 0;

        // Plate view, then the cut moved by one
        ViewPlate.IsChecked = true;
        await Task.Delay(1200);
        check(StaleBar.Visibility != Visibility.Visible, "no mark while the views show the job as it is");
        double pos0 = posSlider!.Value;
        // Moves the cut one step up, or down when it already sits at the maximum.
        double dir = pos0 + 1 <= posSlider.Maximum ? 1 : -1;
        posSlider.Value = pos0 + dir;
        await Task.Delay(1200);
        check(StaleBar.Visibility == Visibility.Visible && StaleText.Text.StartsWith("From the last Preview", StringComparison.Ordinal), "after moving a cut the Plate view says it shows the last Preview: \"" + StaleText.Text + "\" [" + StaleButton.Content + "]");
        Snap(Path.Combine(outDir, "2_older_result.png"));

        sw.Restart();
        await DoRun(false);
        double one = sw.Elapsed.TotalSeconds;
        // Only the moved object's work is redone: cut plus reused must equal the object count, and
        // with two or more objects at least one must be reused.
        check(!cutCache.ReusedWhole && cutCache.CutObjects.Contains(row.Plan.ObjectId) && cutCache.Reused + cutCache.Cut == objects && cutCache.Reused >= Math.Min(1, objects - 1),
            string.Create(IC, $"the Preview after it cut {cutCache.Cut} of {objects} objects and took the rest as they were: {one:F1} s against {first:F1} s"));
        await Task.Delay(900);
        check(StaleBar.Visibility != Visibility.Visible, "the mark is gone after that Preview");

        // Pieces: the pieces of that Preview, with no mark
        ViewPieces.IsChecked = true;
        await Task.Delay(1500);
        check(StaleBar.Visibility != Visibility.Visible, "Pieces shows the pieces of the Preview with no mark");
        Snap(Path.Combine(outDir, "3_pieces.png"));

        // The cut moved back: Pieces follows the edit by itself
        posSlider.Value = pos0;
        sw.Restart();
        bool live = false;
        string? during = null;
        // Polls every 100 ms for up to 1200 rounds, until the shown result is the live one and its
        // task has finished; the first mark text seen along the way is kept for the log.
        for (int i = 0; i < 1200 && !live; i++)
        {
            await Task.Delay(100);
            if (during == null && StaleBar.Visibility == Visibility.Visible) during = StaleText.Text;
            BuildResult? shown = ResultFor(current, out JobSettings s, out bool k);
            live = k && ReferenceEquals(shown, liveResult) && liveTask!.IsCompleted;
        }
        double follow = sw.Elapsed.TotalSeconds;
        check(live, string.Create(IC, $"Pieces followed the edit by itself in {follow:F1} s (the mark meanwhile: \"{during}\")"));
        await Task.Delay(2500);
        check(StaleBar.Visibility != Visibility.Visible, "and shows them with no mark");
        Snap(Path.Combine(outDir, "4_pieces_followed.png"));

        // Build 3MF: writes the file and checks it, then again with nothing changed
        job.OutputPath = Path.Combine(Path.GetFullPath(outDir), "selftest_build.3mf");
        RebindSettingsOnly();
        job.Save(Path.Combine(outDir, "selftest_job.json"));
        sw.Restart();
        await DoRun(true);
        double build = sw.Elapsed.TotalSeconds;
        check(File.Exists(job.OutputPath), "the Build wrote a file: " + StatusText.Text);
        check(!StatusText.Text.Contains("CHECK FOUND"), "the built file passes its check");
        // The Build should take the moved object from the last Preview rather than cut it again.
        check(!cutCache.CutObjects.Contains(row.Plan.ObjectId), string.Create(IC, $"the Build did not cut {row.Name} again ({cutCache.Cut} of {objects} objects cut, {build:F1} s with the check of the file)"));
        sw.Restart();
        await DoRun(true);
        double rebuild = sw.Elapsed.TotalSeconds;
        // A second Build with nothing changed must reuse the whole result.
        check(cutCache.ReusedWhole && File.Exists(job.OutputPath), string.Create(IC, $"a Build with nothing changed only writes: {rebuild:F1} s"));

        ViewGallery.IsChecked = true;
        ShowStep(5);
        await Task.Delay(1200);
        Snap(Path.Combine(outDir, "5_built.png"));
        LogAsync(string.Create(IC, $"smooth: times in seconds: first Preview {first:F1}, same again {again:F1}, one cut moved {one:F1}, Pieces follow {follow:F1}, Build {build:F1}, Build again {rebuild:F1}"));
        await finish();
    }
}
