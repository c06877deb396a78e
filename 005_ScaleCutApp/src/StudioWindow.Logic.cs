using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cytaren.Ops;
using Cytaren.Shared;

namespace ScaleCut.App;
public partial class StudioWindow
{
    /// <summary>Put the scene's current piece selection into the object rows, then the cut cards underneath.</summary>
    void RefreshAll()
    {
        if (ws == null) return;
        foreach (var r in objectRows) r.Refresh(ws, job);
        RefreshCutsPanel(planesList.SelectedIndex);
        UpdateScaleResults();
        UpdatePrinterSummary();
        UpdateConnectorCards();
        // Did this change what a shrunk piece should be scaled by?
        double shouldScale = 0;
        // If ScaleFor throws, shouldScale stays 0. A failed calculation then neither marks the
        // scene stale nor replaces the scale already shown.
        try { if (current != null) shouldScale = CutPipeline.ScaleFor(ws, job, current.Plan); } catch { }
        // The stale test uses a relative tolerance. With scaleShown 0.5, a new scale of
        // 0.5000000001 differs by 1e-10, which is under 5e-10, so it does not count as stale. Both
        // values must be positive and finite for any change to count.
        bool staleScale = scaleShown > 0 && shouldScale > 0 && !double.IsInfinity(shouldScale)
            && Math.Abs(shouldScale - scaleShown) > 1e-9 * scaleShown;
        // scaleShown only takes a positive, finite scale. Otherwise the last good value stays for
        // the next comparison.
        if (shouldScale > 0 && !double.IsInfinity(shouldScale)) scaleShown = shouldScale;
        UpdateScene(staleScale);
    }

    /// <summary>Make the panels match the job in memory (new project, open .scjob.json, undo, redo).</summary>
    /// <param name="objIndex">Which product to show (e.g. restore the one you were looking at).</param>
    /// <param name="planeIndex">Index into that product's plane cards (same restore after undo).</param>
    void RebindAll(bool keepResults, int objIndex = 0, int planeIndex = 0)
    {
        ForgetTrace();                       // a picture drawn for the old part must not show on the new one
        RefreshFilamentCombos();
        RebindSettingsOnly();
        if (ws != null) Names.SetFrom(ws.Infos.Select(i => i.Name));   // whose names these are
        suppressSelection = true;
        objectRows.Clear();
        if (ws != null)
            foreach (var plan in job.Objects)
            {
                var info = ws.Infos.FirstOrDefault(i => i.Id == plan.ObjectId);
                if (info == null) continue;
                var row = new ObjectRow { Plan = plan, Info = info };
                row.Refresh(ws, job);
                objectRows.Add(row);
            }
        suppressSelection = false;
        if (!keepResults)
        {
            pieceRows.Clear();
            sliceRows.Clear();
            PlatesPanel.Children.Clear();
            AssemblyPanel.Children.Clear();
            PlateCombo.ItemsSource = null;
            lastResult = null; lastJob = null;        // a project that loaded must not print an old pile
            resultPanel.Children.Clear();
            Hint(resultPanel, "Run Preview or Build to see the pieces here.");
            supportsText.Text = "Run Preview to analyze every piece.";
            sliceSummary.Text = "";
        }
        // current is cleared before SelectObject, so nothing from the old job is treated as the
        // selection.
        current = null;
        // objIndex is clamped to the last row. For example, objIndex 5 with 3 rows selects row 2.
        SelectObject(objectRows.Count > 0 ? objectRows[Math.Min(objIndex, objectRows.Count - 1)] : null,
                     planeIndex, refit: !keepResults);
        UpdateScaleResults();
        UpdateProjectCard();
        UpdateLockCard();
        UpdateEmptyState();
        // The job's printer name comes first, then the project's preset, then "printer unknown".
        string pr = !string.IsNullOrEmpty(job.PrinterName) ? job.PrinterName
                  : (ws != null && !string.IsNullOrEmpty(ws.Printer.Preset)) ? ws.Printer.Preset : "printer unknown";
        ProjectText.Text = ws == null ? "No project open" : $"{ShownName(ws.SourcePath)}  ·  {pr}";
    }

    /// <summary>No project open: the pick-a-project screen instead of an empty camera.</summary>
    void UpdateEmptyState()
    {
        bool none = ws == null;
        EmptyState.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
        CameraBar.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
        HintBar.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
    }

    // ===================================================================== log & progress

    void LogAsync(string s)
    {
        // This can run on any thread, since the imports pass it to Task.Run work. Nothing reaches
        // the screen until FlushLog runs on the UI thread.
        lock (pendingLog) pendingLog.AppendLine(s);
    }

    void FlushLog()
    {
        string chunk;
        // The pending text is swapped out under the lock and appended outside it. Worker threads
        // calling LogAsync never wait on the TextBox, and no line is written twice or lost.
        lock (pendingLog) { if (pendingLog.Length == 0) return; chunk = pendingLog.ToString(); pendingLog.Clear(); }
        LogBox.AppendText(chunk);
        // Trimming to the last 350,000 characters once the log passes 500,000 leaves 150,000 of
        // headroom. The full-text rewrite then happens only once in a while, not on every flush.
        if (LogBox.Text.Length > 500_000) LogBox.Text = LogBox.Text[^350_000..];
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Progress comes from worker threads, so it is posted to the dispatcher. The fraction is
    /// clamped to 0..1 before it reaches the bar.
    /// </summary>
    void ProgressAsync(double f, string s) => Dispatcher.BeginInvoke(() =>
    {
        Progress.Value = Math.Max(0, Math.Min(1, f));
        StatusText.Text = s;
    });

    void Status(string s)
    {
        StatusText.Text = s;
        LogAsync("-- " + s);
    }

    // ===================================================================== busy state & cancel

    async Task RunBusy(string what, Func<CancellationToken, Task> work)
    {
        // Only one operation runs at a time. busy is set before the first await, so a second call
        // arriving during the await is turned away.
        if (busy) { MessageBox.Show(this, "Another operation is still running.", what); return; }
        busy = true;
        cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            // This is inside the try, so a failure here is reported like a failure of the work,
            // and the finally still clears the busy state.
            await StopBackground();       // nothing else may be working on the engine's files
            await work(cts.Token);
        }
        catch (OperationCanceledException) { Status(what + " canceled."); }
        catch (Exception e)
        {
            LogAsync("ERROR in " + what + ": " + e);
            App.LogError(e);
            StatusText.Text = what + " failed: " + ProjectFile.PlainMessage(e);
            MessageBox.Show(this, ProjectFile.PlainMessage(e), what + " failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The finally always runs, whether the work finished, was canceled or threw. The
            // buttons come back, the bar resets, and whatever the work logged is flushed.
            busy = false;
            SetBusy(false);
            Progress.Value = 0;
            FlushLog();
            ScheduleStale();
        }
    }

    void SetBusy(bool b)
    {
        // The draw, trace and face modes are closed on entry only. Leaving the busy state does not
        // reopen them.
        if (b)                                      // mode keys are suspended while busy, so close the modes too
        {
            SetDrawMode(false); SetTraceMode(false); SetFaceMode(false);
        }
        BtnPreview.IsEnabled = BtnBuild.IsEnabled = BtnFile.IsEnabled = !b;
        BtnCancel.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
        Progress.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
        StepHost.IsEnabled = !b;
        EmptyState.IsEnabled = !b;
        UpdateUndoButtons();
        Cursor = b ? Cursors.AppStarting : null;
    }

    // ===================================================================== open / save / export

    void LoadRecent()
    {
        try
        {
            string f = Path.Combine(appDir, "recent.txt");
            // Blank lines are dropped and duplicates are removed ignoring case, keeping the first.
            // A missing or unreadable file leaves the list as it was.
            if (File.Exists(f)) recent = File.ReadAllLines(f).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { }
    }

    void AddRecent(string path)
    {
        try
        {
            // The same path, in any case, and entries whose file no longer exists are removed
            // before the path goes to the top. The list is then capped at 10.
            recent.RemoveAll(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase) || !File.Exists(r));
            recent.Insert(0, path);
            if (recent.Count > 10) recent = recent.Take(10).ToList();
            Directory.CreateDirectory(appDir);
            File.WriteAllLines(Path.Combine(appDir, "recent.txt"), recent);
        }
        catch { }
    }

    void File_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = BtnFile, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void add(string text, string gesture, RoutedEventHandler h, bool enabled)
        {
            var mi = new MenuItem { Header = text, InputGestureText = gesture, IsEnabled = enabled };
            mi.Click += h;
            menu.Items.Add(mi);
        }
        add("Open project or model…", "Ctrl+O", OpenProject_Click, true);
        add("Open job…", "", OpenJob_Click, true);
        add("Save job…", "Ctrl+S", (s, a) => SaveJob(), ws != null);
        menu.Items.Add(new Separator());
        add("Use these settings for new projects", "", (s, a) => SaveDefaults(), ws != null);
        add("Forget my default settings", "", (s, a) => ForgetDefaults(), File.Exists(DefaultsFile));
        // At most 6 entries are shown, and only ones still on disk.
        var shown = recent.Where(File.Exists).Take(6).ToList();
        if (shown.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (var f in shown)
            {
                string ff = f;
                add(ShownName(f), "", async (s, a) =>
                {
                    // A recent .json path opens as a job. Any other path opens as a project with a
                    // fresh job.
                    if (ff.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) await OpenJobPath(ff);
                    else await OpenProjectPath(ff, freshJob: true);
                }, true);
            }
        }
        menu.IsOpen = true;
    }

    async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = OpenFilter,
            Multiselect = true,
            Title = "Open a project or a model"
        };
        if (dlg.ShowDialog(this) != true) return;
        await OpenFiles(dlg.FileNames);
    }

    /// <summary>Open whatever was asked for: one project, one model, or several models that are one object.</summary>
    async Task OpenFiles(IList<string> files)
    {
        if (files == null || files.Count == 0) return;
        var models = files.Where(ModelImport.NeedsImport).ToList();
        // Only a selection made entirely of models is imported. A mixed selection falls through,
        // and with more than one file it is refused.
        if (models.Count == files.Count)                       // all recognized models
        {
            await OpenModels(models);
            return;
        }
        // Otherwise it's projects: one, or the rare "one object made of several solids" case.
        if (files.Count > 1)
        {
            MessageBox.Show(this, "Open one project at a time, or several model files together: they become one project.",
                            AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // .json is a job; anything else is handed to the opener to figure out.
        if (files[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase)) await OpenJobPath(files[0]);
        else await OpenProjectPath(files[0], freshJob: true);
    }

    /// <summary>
    /// Open 3D models (loose parts or several objects): ask how, make a Bambu Studio project, then open THAT.
    /// The source files stay untouched; the job remembers how to make the project again if you lose it.
    /// </summary>
    async Task<bool> OpenModels(IList<string> files, ImportRequest given = null)
    {
        if (busy) return false;
        if (!OfferToSave("opening a model")) return false;
        SlicerPresets presets = null;
        // A given request skips the dialog, and presets then stays null.
        ImportRequest req = given ?? OpenModelDialog.Ask(this, files, showCopies: false, SettingsDir, null, out presets);
        if (req == null) return false;
        ImportResult result = null;
        await RunBusy("Open model", async ct =>
        {
            StatusText.Text = "Making a project from " + ModelImport.DisplayName(req) + " …";
            result = await Task.Run(() => ModelImport.Run(req, LogAsync, ct, presets));
        });
        // result stays null when RunBusy turned the call away, the user canceled, or the import
        // threw, since RunBusy only reports these.
        if (result == null) return false;                  // busy, canceled, or the import failed
        foreach (var n in result.Notes) LogAsync("note: " + n);
        return await OpenProjectPath(result.ProjectPath, freshJob: true, asked: true);
    }

    async void OpenJob_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Scale & Cut job (*.scjob.json;*.json)|*.scjob.json;*.json" };
        if (dlg.ShowDialog(this) == true) await OpenJobPath(dlg.FileName);
    }

    // --- shared settings ----------------------------------------------------------

    static string SettingsDir
    {
        get
        {
            // The SCALECUT_SETTINGS environment variable overrides the folder. A value of only
            // whitespace counts as unset, and any other value is trimmed.
            string dir = Environment.GetEnvironmentVariable("SCALECUT_SETTINGS");
            if (string.IsNullOrWhiteSpace(dir))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScaleCutStudio");
            return dir.Trim();
        }
    }
    static string DefaultsFile => Path.Combine(SettingsDir, "defaults.scjob.json");

    /// <summary>A fresh project starts from your saved defaults when you have any; otherwise from the app.</summary>
    static JobSettings NewJob()
    {
        try
        {
            if (File.Exists(DefaultsFile))
            {
                var d = JobSettings.Load(DefaultsFile);
                // Saved defaults hold no cuts, paths or keep-outs. They are cleared again here in
                // case the file was edited by hand.
                d.Objects.Clear();                       // the cuts of one project are not the defaults
                d.SourcePath = d.OutputPath = d.SettingsSourcePath = "";
                d.KeepOuts = null;                       // an opening moves with the part it was drawn on
                return d;
            }
        }
        catch (Exception e) { App.LogError(e); }
        return new JobSettings { TowerCorner = TowerCorner.BackLeft };
    }

    /// <summary>Remember the look of the current job as the starting point for new projects.</summary>
    void SaveDefaults()
    {
        if (ws == null) return;
        // Pending edits are committed first so the defaults include them.
        CommitEdits();
        try
        {
            var d = job.Clone();
            d.Objects.Clear();                           // what the parts get cut into is not a setting
            d.SourcePath = d.OutputPath = d.SettingsSourcePath = "";
            d.KeepOuts = null;                           // an opening is of one part
            Directory.CreateDirectory(SettingsDir);
            d.Save(DefaultsFile);
            Status("Saved these settings as the defaults for projects you open from now on (the printer always comes from the project).");
        }
        catch (Exception ex) { MessageBox.Show(this, "Could not save the defaults: " + ex.Message, AppName); }
    }

    void ForgetDefaults()
    {
        try { if (File.Exists(DefaultsFile)) File.Delete(DefaultsFile); Status("Projects you open from now on start from the app's own settings."); }
        catch (Exception ex) { MessageBox.Show(this, "Could not remove the defaults: " + ex.Message, AppName); }
    }

    /// <summary>Is the project still where it was? Show it again if a program rewrote it.</summary>
    async Task<bool> EnsureProject()
    {
        if (ws == null) return false;
        var was = ws;
        bool fresh;
        try { fresh = await Task.Run(() => was.RestoreMissing(LogAsync)); }
        catch (Exception e) { MessageBox.Show(this, "Could not read " + Path.GetFileName(was.SourcePath) + " again: " + e.Message, AppName); return false; }
        if (fresh) return true;
        if (!File.Exists(was.SourcePath))
        {
            MessageBox.Show(this, "The project file is no longer at\n" + was.SourcePath
                + "\n\nOpen it from where it is now. Save the job first (File > Save job) to keep your cuts.",
                AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var r = MessageBox.Show(this, Path.GetFileName(was.SourcePath)
            + " was saved again since you opened it.\n\nLoad the new version? Your cuts and settings stay as they are.",
            AppName, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return false;
        await OpenProjectPath(was.SourcePath, freshJob: false);
        // The reload may fail or leave the old scene in place. Only a different, non-null scene
        // counts as success.
        return ws != null && !ReferenceEquals(ws, was);       // the new scene, if the reload worked
    }

    async Task OpenJobPath(string path, bool addRecent = true)
    {
        if (!OfferToSave("opening another job")) return;
        JobSettings j;
        try { j = JobSettings.Load(path); }
        catch (Exception e) { MessageBox.Show(this, "Could not read the job: " + e.Message, "Open job"); return; }
        // A cut nothing can apply (axis 7, a face that isn't one of the six) must not reach the engine,
        // where it silently becomes a plan of 0 cuts that warns as 'could not cut out the object'.
        var bad = j.Objects.FirstOrDefault(o => o.Planes.Any(p =>
            p.Axis is < 0 or > 2 || (p.SeamFace is { } f && !Enum.IsDefined(typeof(SeamFace), f))));
        if (bad != null)
        {
            MessageBox.Show(this, $"Could not read the job: a cut of {bad.Name ?? bad.ObjectId} has an axis or a face that no cut has. "
                + "Fix it in the job file, or remove that cut.", "Open job");
            return;
        }
        // Rebuilding from models happens only when every model file still exists. Otherwise it
        // falls through to asking for the project file.
        if ((string.IsNullOrEmpty(j.SourcePath) || !File.Exists(j.SourcePath)) && j.Import is { Models.Count: > 0 })
        {
            // The project this job was made for is gone: make it again from the models, exactly as before.
            if (j.Import.Models.All(File.Exists))
            {
                ImportResult again = null;
                await RunBusy("Open job", async ct =>
                {
                    StatusText.Text = "Making the project again from " + ModelImport.DisplayName(j.Import) + " …";
                    again = await Task.Run(() => ModelImport.Run(j.Import, LogAsync, ct));
                });
                // A failed or canceled rebuild ends the open. The picker is not offered.
                if (again == null) return;
                j.SourcePath = again.ProjectPath;
            }
        }
        if (string.IsNullOrEmpty(j.SourcePath) || !File.Exists(j.SourcePath))
        {
            MessageBox.Show(this, "The job's source project was not found:\n" + j.SourcePath + "\n\nPick the project file.", "Open job");
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Bambu Studio project (*.3mf)|*.3mf" };
            if (dlg.ShowDialog(this) != true) return;
            j.SourcePath = dlg.FileName;
        }
        var jobBefore = job;
        var wsBefore = ws;
        // The loaded job is installed before the project opens, because the project is opened with
        // freshJob set to false.
        job = j;
        if (addRecent) AddRecent(Path.GetFullPath(path));
        if (!await OpenProjectPath(j.SourcePath, freshJob: false))
        {
            // If the open failed but did replace the scene, the new job is kept.
            if (ReferenceEquals(ws, wsBefore)) job = jobBefore;     // nothing opened: the old job must not turn
            return;                                                 // into a half-applied one over the old scene
        }
        StatusText.Text = "Loaded job " + Path.GetFileName(path) + " · " + StatusText.Text;
    }

    void SaveJob()
    {
        if (ws == null) return;
        CommitEdits();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Scale & Cut job (*.scjob.json)|*.scjob.json",
            FileName = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(job.SourcePath) ? "job" : ShownName(job.SourcePath)) + ".scjob.json"
        };
        try { if (!string.IsNullOrEmpty(job.SourcePath)) dlg.InitialDirectory = ShownFolder(job.SourcePath); } catch { }
        if (dlg.ShowDialog(this) != true) return;
        job.Save(dlg.FileName);
        // The JSON snapshot is taken after the save succeeds. If Save throws, this line and the
        // rest are skipped.
        savedJob = job.ToJson();
        ForgetAutosave();
        AddRecent(dlg.FileName);
        UpdateProjectCard();
        Status("Saved job " + dlg.FileName);
    }

    // ===================================================================== drag & drop, keys

    async void Window_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // Drops are ignored while an operation runs.
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) || busy) return;
        var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
        // A job wins over everything else; otherwise all models dropped together are one import.
        var job = files.FirstOrDefault(x => x.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
               ?? files.FirstOrDefault(x => x.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase) && ModelImport.IsProject(x));
        if (job != null)
        {
            if (job.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) await OpenJobPath(job);
            else await OpenProjectPath(job, freshJob: true);
            return;
        }
        // Only models that exist on disk are imported, all as one import.
        var models = files.Where(x => File.Exists(x) && ModelImport.NeedsImport(x)).ToList();
        if (models.Count > 0) { await OpenModels(models); return; }
        // The check matches .step or .stp at the end of the path, in any case. This message
        // appears only when nothing else in the drop could be opened.
        string step = files.FirstOrDefault(x => Regex.IsMatch(x, @"\.(step|stp)$", RegexOptions.IgnoreCase));
        if (step != null)
            MessageBox.Show(this,
                Path.GetFileName(step) + " is a STEP file, which can't be opened here.\n\n" +
                "Open it in Bambu Studio and save it as a project (.3mf), or export it as STL, then open that here.",
                AppName, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Undo, redo and trace keys are left to a focused TextBox. Ctrl+S and Ctrl+O work even
        // while typing.
        bool typing = Keyboard.FocusedElement is TextBox;
        // Escape ends modes before anything else.
        if (e.Key == Key.Escape && faceMode) { SetFaceMode(false); e.Handled = true; return; }
        if (e.Key == Key.Escape && drawMode) { SetDrawMode(false); e.Handled = true; return; }
        if (e.Key == Key.Escape && traceMode) { SetTraceMode(false); e.Handled = true; return; }
        // Backspace, or Ctrl+Z, takes back the last part of the outline before anything else handles them.
        if (traceMode && !typing && (e.Key == Key.Back || ctrl && e.Key == Key.Z) && TraceUndo()) { e.Handled = true; return; }
        if (traceMode && !typing && e.Key == Key.Enter && TraceCanCut) { FinishTrace(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Z && !typing) { Undo(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Y && !typing) { Redo(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.S) { SaveJob(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.O) { OpenProject_Click(this, null); e.Handled = true; return; }
        if (e.Key == Key.F5 && !busy) { Preview_Click(this, null); e.Handled = true; }
    }

    // below: the app's name, version, and what's under them

    /// <summary>Program name for the title bar, window titles and dialogs.</summary>
    public const string AppName = "Scale & Cut Studio";

    /// <summary>The app's own version (read from its assembly).</summary>
    public static string AppVersion
    {
        get
        {
            var asm = typeof(StudioWindow).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            string v = info != null ? info.InformationalVersion : asm.GetName().Version.ToString();
            // For example, "1.4.2+abc" becomes "1.4.2". A '+' at index 0 leaves the string whole.
            int plus = v.IndexOf('+');                       // a "+<suffix>" after the version is not shown
            return plus > 0 ? v[..plus] : v;
        }
    }

    /// <summary>The shared engine's version (major.minor.build), or "unknown".</summary>
    public static string EngineVersion
    {
        get
        {
            var v = typeof(CutPipeline).Assembly.GetName().Version;
            return v != null ? v.ToString(3) : "unknown";
        }
    }

    /// <summary>When this build was made (from the assembly's "BuildDate" metadata; "unknown" without it).</summary>
    public static string BuildDate
    {
        get
        {
            foreach (var a in typeof(StudioWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (a.Key == "BuildDate") return a.Value;
            return "unknown";
        }
    }
}
