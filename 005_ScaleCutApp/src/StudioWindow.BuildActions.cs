/*
 * Drives the studio window's build actions: automatic cut planning, Preview and Build runs,
 * checking the written 3MF, slicing each plate in Bambu Studio, opening outputs and exporting
 * STLs. Long actions go through RunBusy, read a Clone of the job so later UI edits cannot change
 * their input, and push heavy engine calls to Task.Run wrapped in Engine, which resets shared
 * paint and solid state afterwards. DoRun records lastResult and lastJob, which Check file, Slice
 * check, Export STLs and the split-file lookup in OutputFiles reuse later. Most handlers call
 * CommitEdits first so the job holds any pending field edits.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using Brush = System.Windows.Media.Brush;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
namespace ScaleCut.App;
public partial class StudioWindow
{   private async Task AutoPlan(bool all)
    {
        if (ws is null)
        {   MessageBox.Show(this, "Open a project first.", "Auto-plan"); return;
        }
        CommitEdits();
        // With all set, the list holds every included object that has no cuts and does not fit;
        // otherwise it holds only the current selection, or is empty when nothing is selected.
        List<ObjectRow> rows = all
            ? objectRows.Where(r => r.Plan.Include && r.Plan.Planes.Count == 0 && !r.Fits).ToList()
            : current is null ? [] : [current];
        if (rows.Count == 0)
        {   Status(all
                ? "Nothing to plan: every included object fits or already has cuts."
                : "Select an object first.");
            return;
        }
        // Only a single-object run can hit existing cuts, because the all-objects list already
        // leaves out objects with planes; that case asks before replacing them.
        if (!all && rows[0].Plan.Planes.Count > 0 &&
            MessageBox.Show(this, $"Replace the cuts of {rows[0].Name} with an automatic plan?",
                "Auto-plan", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;
        await RunBusy("Auto-plan", async ct =>
        {
            // The planner reads this snapshot, while the results are written back to the live
            // r.Plan after each await.
            var snap = job.Clone();
            var w = ws;
            int n = 0;
            foreach (ObjectRow r in rows)
            {   ct.ThrowIfCancellationRequested();
                // n is post-incremented, so with three rows the bar shows 0, then 1/3, then 2/3 as
                // each object starts.
                Progress.Value = (double)n++ / rows.Count;
                StatusText.Text = "Planning cuts for " + r.Name + " …";
                var plan = snap.Objects.First(o => o.ObjectId == r.Plan.ObjectId);
                double S = CutPipeline.ScaleFor(w, snap, plan);
                SrcObject src = w.Object(r.Plan.ObjectId)!;
                LogAsync("Auto-planning " + r.Name);
                int found = 0;
                string name = r.Name;
                // n has already been incremented, so (n - 1) / rows.Count is this object's
                // starting fraction, the same value the progress bar was just given.
                double at = (n - 1.0) / rows.Count;
                // The callback is handed to the planner running under Task.Run, so the shared
                // counter uses Interlocked; only log lines containing ": cut " advance it.
                var note = new Action<string>(line =>
                {   LogAsync(line);
                    if (line.Contains(": cut "))
                        ProgressAsync(at,
                            string.Format(IC, "Planning cuts for {0} … {1} so far", name, Interlocked.Increment(ref found)));
                });
                var planned = await Task.Run(() => Engine(
                    () => Planner.Plan(w, src, S, snap, note, ct)), ct);
                CutsChanged(r.Plan);
                r.Plan.Planes.Clear();
                foreach (var s in planned) r.Plan.Planes.Add(s);
                r.Refresh(w, job);
            }
            // One checkpoint covers the whole batch, after every object has received its planes.
            Checkpoint("autoplan");
            RefreshCutsPanel(0);
            UpdateScaleResults();
            UpdateScene(false);
            Status("Auto-plan done for "
                + string.Join(", ", rows.Select(j => j.Name + " (" + j.Plan.Planes.Count + ")"))
                + ". Review the cuts, then Preview.");
        });
    }

    private async void Preview_Click(object sender, RoutedEventArgs e) => await DoRun(false);

    private async void Build_Click(object sender, RoutedEventArgs e)
    {
        if (ws is null)
        {   MessageBox.Show(this, "Open a project first.", "Build");
            return;
        }
        CommitEdits();
        // A project Bambu Studio never saved has no print settings; writing
        // one would produce a file Bambu Studio rejects. Settings recovered
        // from project.config are fine, and so are printer-only settings with
        // a stock process and filament preset.
        string? unusable = Writer.UnusableSettingsSource(job);
        // Building stops when the project carries no printer settings and no usable settings
        // source is set, for example an empty SettingsSourcePath or one that
        // UnusableSettingsSource rejects.
        if (!ws.Printer.HasSettings &&
            (string.IsNullOrEmpty(job.SettingsSourcePath) || unusable is not null))
        {   MessageBox.Show(this,
                Path.GetFileName(ws.SourcePath) + " was not saved by Bambu Studio, so it has no print " +
                "settings to write.\n\nOpen it in Bambu Studio, pick your printer and save it as a " +
                "project, then open that here - or choose a Bambu Studio project for the same printer " +
                "under \"Take print settings from\" on this step.",
                "Build", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowStep(5);
            return;
        }
        // Here the project has its own settings but the chosen source is unusable, so the user may
        // fall back to them; any answer other than Yes returns to step 5.
        if (unusable is not null &&
            MessageBox.Show(this,
                "The print settings file " + unusable + ".\n\nBuild with the project's own print settings instead?",
                "Build", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {   ShowStep(5);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Filter = "Bambu Studio project (*.3mf)|*.3mf"
        };
        // Any exception while deriving the initial folder or file name from OutputPath is ignored,
        // and the dialog keeps its defaults.
        try
        {   dlg.InitialDirectory = Path.GetDirectoryName(job.OutputPath);
            dlg.FileName = Path.GetFileName(job.OutputPath);
        }
        catch
        {
        }
        if (dlg.ShowDialog(this) != true)
            return;
        // Full paths are compared case-insensitively, so a relative or differently cased spelling
        // of the source file is still refused.
        if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(job.SourcePath), StringComparison.OrdinalIgnoreCase))
        {   MessageBox.Show(this,
                "Choose a different file name so the source project is not overwritten.",
                "Build");
            return;
        }
        // The chosen path is stored, rebound and checkpointed before the run, so DoRun's snapshot
        // writes to it.
        job.OutputPath = dlg.FileName;
        RebindSettingsOnly();
        Checkpoint("output");
        await DoRun(true);
    }

    /// <summary>
    /// With write false the pipeline runs into PreviewDir as a preview; with write true it writes
    /// the project to the job's output path.
    /// </summary>
    private async Task DoRun(bool write)
    {
        if (ws is null)
        {   MessageBox.Show(this, "Open a project first.", "Scale & Cut Studio");
            return;
        }
        if (busy)
        {   MessageBox.Show(this, "Another operation is still running.",
                write ? "Build" : "Preview");
            return;
        }
        CommitEdits();
        if (!await EnsureProject())
            return;
        // These are assigned inside the busy lambda, so after RunBusy they stay null when the run
        // was canceled or threw.
        BuildResult? shown = null;
        JobSettings? ran = null;
        await RunBusy(write ? "Build" : "Preview", async ct =>
        {
            var snap = job.Clone();
            var w = ws;
            string pdir = PreviewDir;
            // DeferExtras keeps the extra outputs out of the pipeline run; StartExtras starts them
            // after RunBusy returns.
            var how = new RunOptions { Cache = cutCache, DeferExtras = true };
            // Counts included plans whose object still exists in the workspace; ReuseNote receives
            // this count.
            int objects = snap.Objects.Count(p => p.Include &&
                w.Objects.Any(o => o.Id == p.ObjectId));
            var sw = Stopwatch.StartNew();
            var res = await Task.Run(() => Engine(
                () => CutPipeline.Run(w, snap, pdir, write, LogAsync, ProgressAsync, ct, how)), ct);
            lastResult = res;
            lastJob = snap;
            RememberRun(w, snap);
            shown = res;
            ran = snap;
            // The predicate selects every cache key except those starting with "obj:".
            ClearModelCache(k => !k.StartsWith("obj:"));
            string? check = null;
            // The saved state is taken from the live job after the write, and the autosave is then
            // dropped.
            if (write)
            {   savedJob = job.ToJson();
                ForgetAutosave();
            }
            if (write && snap.VerifyAfterBuild)
            {
                StatusText.Text = "Checking " + Path.GetFileName(snap.OutputPath) + " …";
                // Open edges a piece inherits from an imported volume are passed to every Verifier
                // call, one call per written file, and their error counts are summed.
                var inherited = InheritedOpenEdges(res);
                int errors = 0;
                foreach (string file in res.OutputPaths)
                {
                    var report = await Task.Run(() => Verifier.Run(file, snap, LogAsync, inherited), ct);
                    errors += report.Errors;
                }
                check = errors == 0 ? "checked OK" : "CHECK FOUND " + errors + " PROBLEM(S), see the log";
            }
            ShowResult(res, snap, write, check);
            // For example: "12 pieces on 3 plates · 8 joints · 0 warning(s) · 42 s".
            string keep = string.Format(IC, "{0} pieces on {1} plates · {2} joints · {3} warning(s) · {4:F0} s",
                res.Pieces.Count, res.Plates, res.Pairs.Count, res.Warnings.Count, sw.Elapsed.TotalSeconds);
            string msg;
            // A split build reads like "Wrote 2 files, out.3mf and more · …"; a single file omits
            // both the count and "and more".
            if (write)
                msg = "Wrote " + (res.OutputPaths.Count > 1 ? res.OutputPaths.Count + " files, " : "")
                    + Path.GetFileName(snap.OutputPath)
                    + (res.OutputPaths.Count > 1 ? " and more" : "")
                    + " · " + keep + ReuseNote(objects)
                    + (check is null ? "" : " · " + check);
            else
                msg = keep + ReuseNote(objects);
            if (res.Unplaced.Count > 0)
                msg += " · " + res.Unplaced.Count + " piece(s) don't fit a plate!";
            Status(msg);
        });
        // Only a finished run counts: a canceled or failed one starts no extras.
        if (shown is not null && ReferenceEquals(lastResult, shown))
            StartExtras(shown, ran);
        // During self-tests the deferred extras are awaited, and any exception they raise is
        // swallowed.
        if (selfTesting) try { await extrasTask!; } catch { }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        CommitEdits();
        if (!File.Exists(job.OutputPath))
        {   MessageBox.Show(this, "The output file does not exist yet. Build the 3MF first.",
                "Check file");
            return;
        }
        await RunBusy("Check file", async ct =>
        {
            var snap = job.Clone();
            StatusText.Text = "Checking " + Path.GetFileName(snap.OutputPath) + " …";
            // Inherited edge counts apply only when the last run wrote this same output path;
            // otherwise the verifier gets null.
            var inherited = lastResult is not null && lastJob is not null &&
                            string.Equals(lastJob.OutputPath, snap.OutputPath, StringComparison.OrdinalIgnoreCase)
                ? InheritedOpenEdges(lastResult) : null;
            List<string> files = OutputFiles(snap.OutputPath);
            int objects = 0, plates = 0, errors = 0;
            foreach (string file in files)
            {
                var report = await Task.Run(() => Verifier.Run(file, snap, LogAsync, inherited), ct);
                objects += report.Objects;
                plates += report.Plates;
                errors += report.Errors;
            }
            Status(errors == 0
                ? string.Format(IC, "Check OK: {0} objects on {1} plates, all inside the plate, no overlaps, closed meshes, valid paint.", objects, plates)
                : "Check found " + errors + " problem(s) - see the log.");
            if (errors > 0)
                LogToggle.IsChecked = true;
        });
    }

    /// <summary>The files behind the 3MF path the result shows: one project
    /// per 36 plates when a long build was split.</summary>
    private List<string> OutputFiles(string output)
    {
        // The split list is used only when the last result wrote this very path and every part
        // still exists; otherwise the single path is checked.
        if (lastResult is not null && lastResult.OutputPaths.Count > 1 &&
            string.Equals(lastResult.OutputPath, output, StringComparison.OrdinalIgnoreCase) &&
            lastResult.OutputPaths.All(File.Exists))
            return lastResult.OutputPaths;
        return [output];
    }

    /// <summary>For one build: how many open edges each cut piece gets from
    /// an imported volume, by piece name.</summary>
    private static Dictionary<string, int> InheritedOpenEdges(BuildResult res) =>
        res.Pieces.Where(p => p.InheritedOpenEdges > 0)
            .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.Max(p => p.InheritedOpenEdges));

    /// <summary>Runs engine work, then resets paint references and cached
    /// solid sources and collects garbage.</summary>
    private static T Engine<T>(Func<T> work)
    {
        // The finally block also runs when the work throws or is canceled, so the shared paint
        // references and solid sources are reset on every exit.
        try { return work(); }
        finally
        {   PaintRefs.Reset();
            Solid.ResetSources();
            // Collects, waits for finalizers and then returns, so finalizers have run before the
            // caller resumes.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Counts literal "&lt;plate&gt;" tags in Metadata/model_settings.config. A missing entry gives
    /// 0, and a file that is not a zip throws to the caller.
    /// </summary>
    private static int CountPlates(string file)
    {
        using var z = ZipFile.OpenRead(file);
        var e = z.GetEntry("Metadata/model_settings.config");
        if (e is null)
            return 0;
        using var r = new StreamReader(e.Open());
        return Regex.Matches(r.ReadToEnd(), "<plate>").Count;
    }

    /// The slicer the settings reference, or a freshly detected one.
    private string? SlicerExe()
    {
        // A configured path that exists wins. Otherwise the detected executable is stored in the
        // job and rebound. When neither exists the job path stays unchanged and null is returned.
        if (!string.IsNullOrEmpty(job.BambuStudioPath) && File.Exists(job.BambuStudioPath))
            return job.BambuStudioPath;
        string found = BambuStudio.Exe;
        if (!File.Exists(found))
            return null;
        job.BambuStudioPath = found;
        RebindSettingsOnly();
        return found;
    }

    private async void Slice_Click(object sender, RoutedEventArgs e)
    {
        CommitEdits();
        if (!File.Exists(job.OutputPath))
        {   MessageBox.Show(this, "Build the 3MF first.", "Slice check");
            return;
        }
        string? exe = SlicerExe();
        if (exe is null)
        {   MessageBox.Show(this,
                "Bambu Studio was not found at\n" + job.BambuStudioPath +
                "\n\nPick bambu-studio.exe in the Slice check section.",
                "Slice check");
            return;
        }
        int plates;
        try
        {   plates = CountPlates(job.OutputPath);
        }
        catch (Exception ex)
        {   MessageBox.Show(this, "Could not read " + Path.GetFileName(job.OutputPath) + ": " + ex.Message,
                "Slice check");
            return;
        }
        if (plates == 0)
        {   MessageBox.Show(this, Path.GetFileName(job.OutputPath) + " has no plates to slice.",
                "Slice check");
            return;
        }
        await RunBusy("Slice check", async ct =>
        {
            sliceRows.Clear();
            double hours = 0, grams = 0;
            int ok = 0;
            string output = job.OutputPath;
            double price = job.FilamentPricePerKg;
            double perHour = Math.Max(0, job.PrinterCostPerHour);
            // The filament map string is only logged here; each plate is sliced through
            // Slicer.SlicePlate.
            string map = Slicer.FilamentMapArg(output, 1);
            if (map.Length > 0)
                LogAsync("plates use a Manual filament map: slicing with" + map);
            var files = OutputFiles(output);
            // For a split build the count read from job.OutputPath covers that one file only, so
            // the total comes from the last result.
            if (files.Count > 1)
                plates = lastResult!.Plates;
            for (int p = 1; p <= plates; p++)
            {
                ct.ThrowIfCancellationRequested();
                StatusText.Text = "Bambu Studio is slicing plate " + p + " of " + plates + " …";
                Progress.Value = (p - 1.0) / plates;
                // Plates are numbered across files in blocks of 36. Plate 40 with two files maps
                // to file index 39 / 36 = 1 and plate 39 % 36 + 1 = 4. Math.Min keeps the index on
                // the last file.
                var file = files[Math.Min(files.Count - 1, (p - 1) / 36)];
                int plate = files.Count > 1 ? (p - 1) % 36 + 1 : p;
                var r = await Task.Run(() => Slicer.SlicePlate(exe, file, plate, 3, ct), ct);
                sliceRows.Add(new SliceRow
                {
                    Plate = p,
                    Status = r.Ok ? "OK" : "FAILED",
                    Hours = r.Ok ? r.Hours.ToString("F1", IC) : "",
                    Grams = r.Ok ? r.Grams.ToString("F0", IC) : "",
                    Tries = r.Tries,
                    Message = r.Ok ? r.Warning : r.Error
                });
                // Failed plates add a row but contribute nothing to the hours, grams or OK count.
                if (r.Ok)
                {   ok++;
                    hours += r.Hours;
                    grams += r.Grams;
                }
                // Rewritten after every plate. With 30 h, 1500 g and a price of 20 per kg it shows
                // "1.3 days · 1.50 kg · about 30.00 in filament". The printer-time part appears
                // only when the hourly cost is positive, because the Math.Max above turns negative
                // costs into 0.
                sliceSummary.Text = string.Format(IC,
                    "{0} of {1} plates sliced · {2:F0} h ({3:F1} days) · {4:F2} kg · about {5:F2} in filament{6}",
                    ok, p, hours, hours / 24, grams / 1000, grams / 1000 * price,
                    perHour > 0 ? string.Format(IC, " + {0:F2} printer time = {1:F2}",
                        hours * perHour, grams / 1000 * price + hours * perHour) : "");
            }
            Status(string.Format(IC,
                "Slice check: {0}/{1} plates OK · {2:F0} h · {3:F2} kg{4}",
                ok, plates, hours, grams / 1000,
                perHour > 0 ? string.Format(IC, " · about {0:F2} with printer time",
                    grams / 1000 * price + hours * perHour) : ""));
        });
    }

    private void OpenBambu_Click(object sender, RoutedEventArgs e)
    {
        CommitEdits();
        // The cut 3MF when one was written, otherwise the imported project.
        string target = File.Exists(job.OutputPath) ? job.OutputPath : job.SourcePath;
        string? exe = SlicerExe();
        if (exe is null)
        {   MessageBox.Show(this,
                "Bambu Studio was not found at\n" + job.BambuStudioPath + "\nSet the path in the Slice check section.",
                "Open in Bambu Studio");
            return;
        }
        // The fallback source path may also be empty or gone, so the target is checked again
        // before launching.
        if (string.IsNullOrEmpty(target) || !File.Exists(target))
        {   MessageBox.Show(this, "Nothing to open yet.", "Open in Bambu Studio");
            return;
        }
        // The path is quoted so spaces in it stay one argument.
        Launch(exe, $"\"{target}\"");
    }

    private void Launch(string exe, string args)
    {
        // With UseShellExecute false the exe must be a real executable path. Start failures are
        // logged and shown to the user.
        try
        {   Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
        }
        catch (Exception ex)
        {   App.LogError(ex); MessageBox.Show(this, "Could not start " + Path.GetFileName(exe) + ": " + ex.Message,
                "Scale & Cut Studio");
        }
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute true hands the path or URL to its default handler; failures are only
        // logged, without a message box.
        try
        {   Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    private async void ExportStl_Click(object sender, RoutedEventArgs e)
    {
        if (lastResult is null)
        {   MessageBox.Show(this, "Run Preview or Build first.", "Export STLs");
            return;
        }
        using var dlg = new FolderBrowserDialog
        {
            Description = "Folder for the STL files",
            UseDescriptionForTitle = true
        };
        // The folder is preselected only when the output file exists; any exception from the path
        // calls is ignored.
        try
        {   if (File.Exists(job.OutputPath))
                dlg.SelectedPath = Path.GetDirectoryName(job.OutputPath);
        }
        catch
        {
        }
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;
        // The result and folder are captured before the await, so a run started later does not
        // change what gets exported.
        var res = lastResult;
        string dir = dlg.SelectedPath;
        await RunBusy("Export STLs", ct => WriteStlFiles(res, dir, ct));
    }

    private void OpenGuide_Click(object sender, RoutedEventArgs e)
    {
        // The guide sits beside the output with its extension swapped: out.3mf gives
        // out.assembly.html. The null! value is caught by the is null test below.
        string path = string.IsNullOrEmpty(job.OutputPath) ? null! : Path.ChangeExtension(job.OutputPath, ".assembly.html");
        if (path is null || !File.Exists(path))
        {   MessageBox.Show(this, "Build the 3MF first (with “Write an assembly guide” checked).",
                "Assembly guide");
            return;
        }
        OpenUrl(path);
    }

    private void OpenAssembled_Click(object sender, RoutedEventArgs e)
    {
        CommitEdits();
        // ChangeExtension with null strips the extension, so out.3mf becomes out.assembled.3mf.
        string path = string.IsNullOrEmpty(job.OutputPath) ? null!
            : Path.ChangeExtension(job.OutputPath, null) + ".assembled.3mf";
        if (path is null || !File.Exists(path))
        {   MessageBox.Show(this, "Build the 3MF first (with “assembled view” checked).",
                "Assembled view");
            return;
        }
        string? exe = SlicerExe();
        if (exe is null)
        {   MessageBox.Show(this,
                "Bambu Studio was not found at\n" + job.BambuStudioPath + "\nSet the path in the Slice check section.",
                "Assembled view");
            return;
        }
        Launch(exe, $"\"{path}\"");
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        string output = job.OutputPath;
        // An existing output is selected in Explorer. Otherwise its folder is opened if it exists.
        // With neither, nothing happens.
        if (!string.IsNullOrEmpty(output) && File.Exists(output))
        {   Launch("explorer.exe", $"/select,\"{output}\"");
            return;
        }
        if (!string.IsNullOrEmpty(output) && Directory.Exists(Path.GetDirectoryName(output)))
            Launch("explorer.exe", $"\"{Path.GetDirectoryName(output)}\"");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // cts is null when nothing has started. Cancel only signals the token, and each operation
        // stops at its next check.
        cts?.Cancel();
        StatusText.Text = "Canceling …";
    }

    private static BitmapImage LoadImage(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        // IgnoreImageCache makes a rewritten file at the same path load fresh.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bmp.UriSource = new Uri(path);
        bmp.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bmp.Freeze();
        return bmp;
    }
}
