/*
 * Builds and runs the main window: the constructor loads the saved settings, fills the settings
 * panel from them, wires the canvas's edit and selection events, and leaves command-line handling
 * to Start once the window has loaded. Busy and UpdateButtons share the busy flag, the open
 * project, the plate on screen and the undo and redo stacks to decide which buttons respond.
 * ReadSettings copies the panel back into the settings, and Pack and Request turn them into the
 * input for an arrangement or a verify run. Verify saves first, then slices on a worker thread
 * that the Cancel button can stop, and the About dialog reads an update file fetched over HTTP.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cytaren.Ops;
using Cytaren.Ops.Arrange;

namespace PlateFit.App;

/// <summary>
/// The window's start, its state (busy, status, log, undo), the settings panel read into a
/// request, and the buttons the view wires to them.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Snapshots of the project for undo and redo; UpdateButtons enables Undo and Redo only while
    /// the matching stack holds at least one.
    /// </summary>
    private readonly Stack<Snapshot> undo = new();
    private readonly Stack<Snapshot> redo = new();
    // The shapes whose objects are shown one row each.
    private readonly HashSet<Design> openGroups = new();
    // The state mark in front of each plate's row, by plate id.
    private readonly Dictionary<int, TextBlock> plateMarks = new();
    // What the running arrangement says it is doing.
    private string doing = "";

    /// <summary>
    /// Order matters: the named controls exist only after InitializeComponent, and the settings
    /// must be loaded before the window size and ShowSettings read them.
    /// </summary>
    public MainWindow(string[] args)
    {
        InitializeComponent();
        // A null argument array becomes empty, so the Length checks in the next line and in Start
        // need no null test.
        this.args = args ?? Array.Empty<string>();
        // Self-tests never stop to ask.
        selfTesting = this.args.Length > 0 && this.args[0].StartsWith("--selftest", StringComparison.Ordinal);
        set = AppSettings.Load();
        Title = App.Name + " " + Version;
        Width = set.WindowWidth;
        Height = set.WindowHeight;
        if (set.Maximized) WindowState = WindowState.Maximized;
        ShowSettings();
        // A drag, a turn or a nudge on the plate is one undo step, and the list follows the
        // plate's selection.
        Canvas.EditStarting += () => pending = Take();
        // Pushes the snapshot taken when the edit started only if one was taken, then clears it,
        // so a second end without a new start pushes nothing.
        Canvas.EditEnded += () =>
        {
            if (pending != null) Push(pending);
            pending = null;
            AfterEdit();
        };
        Canvas.SelectionChanged += SyncSelectionToList;
        // Names the slicer that was found, or tells where the settings file lives so a path can be
        // set by hand.
        SlicerText.Text = Slicer() is { } sl ? "Bambu Studio: " + sl
            : "Bambu Studio was not found. Set \"SlicerPath\" in " + Path.Combine(AppSettings.Dir, "settings.json") + ".";
        BuildRecent();
        UpdateButtons();
        App.KeepControlsNamed(this);
        // Start waits for Loaded, so self-tests and file opening begin only once the window is up
        // and can own dialogs.
        Loaded += async (_, _) => await Start();
    }

    // PlateFit.App --selftest[-smooth|-plates|-import] FILE OUTDIR [verify]: one self-test, then
    // exit with its result. PlateFit.App FILE...: open those files.
    async Task Start()
    {
        // A self-test needs a flag, a file and an output folder, so at least three arguments; with
        // three or more arguments and an unknown first one, the switch matches nothing and they
        // are treated as files.
        if (args.Length >= 3)
            switch (args[0])
            {
                case "--selftest": await SelfTest(args[1], args[2]); return;
                case "--selftest-smooth": await SmoothSelfTest(args[1], args[2]); return;
                case "--selftest-plates": await PlatesSelfTest(args[1], args[2]); return;
                case "--selftest-import": await ImportSelfTest(args[1], args[2]); return;
            }
        // Only arguments that name existing files are opened; flags and missing paths drop out
        // here.
        var files = args.Where(File.Exists).ToList();
        if (files.Count > 0) await OpenFiles(files);
    }

    // ============================================================ state

    void Status(string s)
    {
        // Each status line is also written to the log with a "-- " prefix.
        StatusText.Text = s;
        Log("-- " + s);
    }

    void Log(string s)
    {
        // Loading, importing and saving log from worker threads: their lines go through the
        // window's thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => Log(s))); return; }
        // Runs only on the window's thread, because the check above reposts calls from other
        // threads.
        LogBox.AppendText(s + Environment.NewLine);
        // Trimming starts only past 500,000 characters and cuts down to the last 350,000, so the
        // box then grows by 150,000 characters before it is cut again, instead of cutting on every
        // line.
        if (LogBox.Text.Length > 500_000) LogBox.Text = LogBox.Text[^350_000..];
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Busy hides or shows progress and Cancel, locks the settings panel while work runs, and
    /// refreshes the buttons because most of them depend on the busy flag.
    /// </summary>
    void Busy(bool on, string? what = null)
    {
        busy = on;
        Progress.IsIndeterminate = on;
        Progress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        BtnCancel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.IsEnabled = !on;
        if (what != null) Status(what);
        UpdateButtons();
    }

    void UpdateButtons()
    {
        // "open" needs a project and no running work; "any" also needs at least one object
        // selected on the plate.
        bool open = proj != null && !busy;
        bool any = open && Canvas.Selection.Count > 0;
        // The index of the plate on screen in the project's list, or -1 with no project or no such
        // plate, which disables moving the plate both up and down.
        int at = proj?.Plates.FindIndex(p => p.Id == Canvas.PlateId) ?? -1;
        BtnOpen.IsEnabled = !busy;
        BtnSave.IsEnabled = BtnArrange.IsEnabled = BtnAddPlate.IsEnabled = BtnRemoveEmpty.IsEnabled = BtnVerify.IsEnabled = open;
        BtnUndo.IsEnabled = open && undo.Count > 0;
        BtnRedo.IsEnabled = open && redo.Count > 0;
        BtnPlateUp.IsEnabled = open && at > 0;
        // Evaluated past the open test only when open is true, so proj is not null here; Down
        // stays off on the last plate.
        BtnPlateDown.IsEnabled = open && at >= 0 && at < proj.Plates.Count - 1;
        BtnLockPos.IsEnabled = BtnLockTurn.IsEnabled = BtnMoveTo.IsEnabled = BtnFill.IsEnabled = BtnAddCopies.IsEnabled = any;
        // Removing a copy needs at least one copy among the selected items.
        BtnRemoveCopy.IsEnabled = any && Canvas.Selection.Any(i => i.IsCopy);
        FillHint.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// With one model, its file name; with several, the name they were opened under; else the
    /// project's file name.
    /// </summary>
    static string ShownName(string projectPath)
    {
        // No origin or an empty model list gives the project's file name; exactly one model gives
        // that model's file name; two or more give the name from DisplayName.
        var origin = ModelImport.Origin(projectPath);
        if (origin == null || origin.Models.Count == 0) return Path.GetFileName(projectPath);
        return origin.Models.Count != 1 ? ModelImport.DisplayName(origin) : Path.GetFileName(origin.Models[0]);
    }

    static string? ShownFolder(string projectPath)
    {
        // If GetDirectoryName throws ArgumentException on the model's path, the project's folder
        // is returned instead.
        var origin = ModelImport.Origin(projectPath);
        try
        {
            // The first model's folder, else the project's own.
            return origin != null && origin.Models.Count > 0 ? Path.GetDirectoryName(origin.Models[0]) : Path.GetDirectoryName(projectPath);
        }
        catch (ArgumentException) { return Path.GetDirectoryName(projectPath); }
    }

    // True when the work may be dropped: saved, nothing to save, or No.
    async Task<bool> OfferToSave(string doing)
    {
        // Self-tests, no project and no unsaved changes all let the caller go on without asking.
        if (selfTesting || proj == null || !unsaved) return true;
        var r = MessageBox.Show(this, "The arrangement has not been saved.\n\nSave it before " + doing + "?",
            App.Name, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (r == MessageBoxResult.Cancel) return false;
        if (r == MessageBoxResult.No) return true;
        // Yes saves; when Save returns null the save did not happen, so the work is kept and the
        // caller stops.
        return await Save(null) != null;
    }

    // ============================================================ settings panel

    static string? Picked(ComboBox c) => (c.SelectedItem as FrameworkElement)?.Tag as string;

    /// <summary>
    /// Selects the item whose Tag equals the given tag; an unknown tag, for example from an older
    /// settings file, falls back to the first item.
    /// </summary>
    static void Pick(ComboBox c, string tag) =>
        c.SelectedItem = c.Items.OfType<FrameworkElement>().FirstOrDefault(i => (string)i.Tag == tag) ?? c.Items[0];

    /// <summary>
    /// The tag of the first checked button, or of the first button when none is checked.
    /// </summary>
    static string? CheckedOf(params RadioButton[] rbs) => (rbs.FirstOrDefault(r => r.IsChecked == true) ?? rbs[0]).Tag as string;

    /// <summary>
    /// Checks the button with the given tag, or the first one when no tag matches.
    /// </summary>
    static void CheckOne(string tag, params RadioButton[] rbs) => (rbs.FirstOrDefault(r => (string)r.Tag == tag) ?? rbs[0]).IsChecked = true;

    // A box that does not hold a number keeps the value it had.
    static double Num(TextBox b, double was) => double.TryParse(b.Text, NumberStyles.Float, IC, out var v) ? v : was;

    /// <summary>
    /// An unknown or null name gives the enum's default, its first member, so a bad "Scope" string
    /// becomes Scope.Plate; this Enum.TryParse overload is case-sensitive.
    /// </summary>
    static T As<T>(string s) where T : struct, Enum => Enum.TryParse<T>(s, out var v) ? v : default;

    // The settings into the panel.
    void ShowSettings()
    {
        CheckOne(set.Scope, ScopePlate, ScopeAll, ScopeFewest);
        CheckOne(set.Goal, GoalPack, GoalSpread, GoalMost);
        // A saved index outside the list is pulled into range: with three items a saved 7 becomes
        // 2 and -1 becomes 0.
        MostCombo.SelectedIndex = Math.Clamp(set.MostMode, 0, MostCombo.Items.Count - 1);
        MostSpreadCheck.IsChecked = set.MostSpread;
        SpacingBox.Text = set.Spacing.ToString(IC);
        EdgeBox.Text = set.EdgeMargin.ToString(IC);
        CheckOne(set.Turns, TurnFree, TurnQuarter, TurnNone);
        StepBox.Text = set.StepDegrees.ToString(IC);
        Pick(AnchorCombo, set.Anchor);
        Pick(EffortCombo, set.Effort.ToString(IC));
        OverflowCheck.IsChecked = set.Overflow;
        DropEmptyCheck.IsChecked = set.DropEmptyPlates;
        TowerGapBox.Text = set.TowerGap.ToString(IC);
        LoadLineCheck.IsChecked = set.KeepLoadLine;
        Pick(NozzleModeCombo, set.Nozzles);
        Pick(PriorityCombo, set.Priority);
        SupportBox.Text = set.SupportMargin.ToString(IC);
        (set.MeasureSupports ? SupportMeasure : SupportRoom).IsChecked = true;
        Pick(MeasureTurnsCombo, set.MeasureTurns.ToString(IC));
        MeasurePaintedCheck.IsChecked = set.MeasurePainted;
        Pick(TowerCombo, set.Tower);
    }

    // The panel into the settings.
    void ReadSettings()
    {
        // The reverse of ShowSettings; number boxes whose text does not parse keep the setting's
        // old value through Num.
        set.Scope = CheckedOf(ScopePlate, ScopeAll, ScopeFewest);
        set.Goal = CheckedOf(GoalPack, GoalSpread, GoalMost);
        // SelectedIndex is -1 when nothing is selected, which is stored as 0.
        set.MostMode = Math.Max(0, MostCombo.SelectedIndex);
        set.MostSpread = MostSpreadCheck.IsChecked == true;
        set.Spacing = Num(SpacingBox, set.Spacing);
        set.EdgeMargin = Num(EdgeBox, set.EdgeMargin);
        set.Turns = CheckedOf(TurnFree, TurnQuarter, TurnNone);
        set.StepDegrees = Num(StepBox, set.StepDegrees);
        set.Anchor = Picked(AnchorCombo);
        // The combo's tag text is parsed with the invariant culture, the same culture ShowSettings
        // used to write it.
        set.Effort = int.Parse(Picked(EffortCombo), IC);
        set.Overflow = OverflowCheck.IsChecked == true;
        set.DropEmptyPlates = DropEmptyCheck.IsChecked == true;
        set.TowerGap = Num(TowerGapBox, set.TowerGap);
        set.KeepLoadLine = LoadLineCheck.IsChecked == true;
        set.Nozzles = Picked(NozzleModeCombo);
        set.Priority = Picked(PriorityCombo);
        set.SupportMargin = Num(SupportBox, set.SupportMargin);
        set.MeasureSupports = SupportMeasure.IsChecked == true;
        set.MeasureTurns = int.Parse(Picked(MeasureTurnsCombo), IC);
        set.MeasurePainted = MeasurePaintedCheck.IsChecked == true;
        set.Tower = Picked(TowerCombo);
    }

    /// <summary>
    /// Reads the panel first, so every arrangement or verify uses what the panel shows even if it
    /// was never saved.
    /// </summary>
    PackSettings Pack()
    {
        ReadSettings();
        // Goal: "Spread", or "Most" with spreading ticked, gives Goal.Spread; "Pack" and "Most"
        // without spreading give Goal.Pack.
        return new PackSettings
        {
            Spacing = set.Spacing,
            EdgeMargin = set.EdgeMargin,
            TowerGap = set.TowerGap,
            SupportMargin = set.SupportMargin,
            StepDegrees = set.StepDegrees,
            Effort = set.Effort,
            Turns = As<Turns>(set.Turns),
            Anchor = As<Anchor>(set.Anchor),
            // Printing the most packs the copies in, then spreads them when asked to.
            Goal = set.Goal == "Spread" || (set.Goal == "Most" && set.MostSpread) ? Goal.Spread : Goal.Pack,
        };
    }

    // The arrangement the panel asks for, on the plate on screen; printing the most fills it
    // with copies of what is on it.
    ArrangeRequest Request()
    {
        // Object initializers run in written order, so Pack() refreshes the settings before Scope,
        // Nozzles and the rest are read from them; the selection is copied, null when empty, and
        // the manual map is cloned, so later changes on the canvas do not reach the request.
        var r = new ArrangeRequest
        {
            Pack = Pack(),
            Plate = Canvas.PlateId,
            Scope = As<Scope>(set.Scope),
            Selection = Canvas.Selection.Count > 0 ? new HashSet<Item>(Canvas.Selection) : null,
            Nozzles = As<NozzleMode>(set.Nozzles),
            ManualMap = set.Nozzles == "Manual" && manualMap != null ? (int[])manualMap.Clone() : null,
            Priority = As<NozzlePriority>(set.Priority),
            Overflow = set.Overflow,
            MeasureSupports = set.MeasureSupports,
            MeasureTurns = set.MeasureTurns,
            MeasurePainted = set.MeasurePainted,
            KeepLoadLineClear = set.KeepLoadLine,
            Tower = As<TowerPlace>(set.Tower),
            IncludeOffPlate = OffPlateCheck.IsChecked == true,
            Slicer = Slicer(),
        };
        // Filling with copies applies only to the "Most" goal with a project open; the flag is
        // true when the most-mode index equals MostMode.Pieces.
        if (set.Goal == "Most" && proj != null)
            r.Fill = FillRequest.WholePlate(proj, r.Plate, set.MostMode == (int)MostMode.Pieces);
        return r;
    }

    // The Bambu Studio the settings name, else the one installed; null when there is none.
    string? Slicer() =>
        !string.IsNullOrEmpty(set.SlicerPath) && File.Exists(set.SlicerPath) ? set.SlicerPath : Verify.FindBambu();

    // ============================================================ buttons

    async void Open_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while work runs, even if the button's enabled state has not caught up.
        if (busy) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = OpenFilter, Multiselect = true, Title = "Open a project or models" };
        if (dlg.ShowDialog(this) == true) await OpenFiles(dlg.FileNames);
    }

    /// <summary>
    /// Cancels the token of the running work; before any run cts is null and the click does
    /// nothing.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e) => cts?.Cancel();

    void About_Click(object sender, RoutedEventArgs e) => AboutWindow().ShowDialog();

    // Plus and minus: one copy more or fewer of what is selected on the plate.
    async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // While a text box has focus, plus and minus are left to it, so typing a negative number
        // does not add or remove copies.
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key is Key.Add or Key.OemPlus) { e.Handled = true; await StepSelected(true); }
        else if (e.Key is Key.Subtract or Key.OemMinus) { e.Handled = true; await StepSelected(false); }
    }

    // Save, then slice the plate on screen in Bambu Studio and check the G-code keeps every gap.
    async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Saves first, so the slicer reads the file as it is now; without a slicer it shows the
        // same message as the slicer line.
        if (proj == null || busy) return;
        var slicer = Slicer();
        if (slicer == null) { VerifyText.Text = SlicerText.Text; return; }
        // Save returns the saved path, or null when the save did not happen, which ends the
        // verify.
        var saved = await Save(null);
        if (saved == null) return;
        // The plate and settings are taken on the window's thread before the worker starts.
        int plate = Canvas.PlateId;
        var ps = Pack();
        Busy(true, "Slicing plate " + plate + " in Bambu Studio...");
        // A fresh token source for this run is what the Cancel button cancels.
        cts = new CancellationTokenSource();
        try
        {
            var token = cts.Token;
            // The worker loads the saved file anew from disk and verifies only the plate on
            // screen.
            var rep = await Task.Run(() => Verify.Run(saved, ArrangeProject.Load(saved, Log, token), new[] { plate }, ps, Log, token, slicer));
            foreach (var l in rep.Lines) Log("verify: " + l.Trim());
            // On failure each plate gives its error text, or its warning when the error is empty,
            // joined into one line.
            VerifyText.Text = rep.Ok
                ? "Plate " + plate + " sliced, and the G-code keeps every gap."
                : "Plate " + plate + ": " + string.Join(" ", rep.Plates.Select(p => p.Error.Length > 0 ? p.Error : p.Warning)).Trim() + " See the log.";
            Status(VerifyText.Text);
        }
        catch (OperationCanceledException) { Status("Canceled."); }
        catch (Exception ex)
        {
            // Cancellation is reported above as "Canceled."; any other failure is logged in full
            // and shown as a plain message.
            App.LogError(ex);
            Status("Could not verify: " + ProjectFile.PlainMessage(ex));
        }
        finally { Busy(false); }
    }

    // ============================================================ about

    static string Version
    {
        // The informational version when the assembly carries one, else the assembly version; a
        // leading '+' (index 0) is kept as it stands.
        get
        {
            var asm = typeof(MainWindow).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            string v = info != null ? info.InformationalVersion : asm.GetName().Version.ToString();
            // "1.4.2+abc" shows as "1.4.2".
            int plus = v.IndexOf('+');
            return plus > 0 ? v[..plus] : v;
        }
    }

    static UpdateInfo ReadUpdate(string json, string current)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        var info = new UpdateInfo { Version = (root.GetProperty("version").GetString() ?? "").Trim() };
        // Only a https page is taken; anything else keeps the app's own.
        if (root.TryGetProperty("page", out var page) && page.ValueKind == System.Text.Json.JsonValueKind.String)
            if (page.GetString()!.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                info.Page = page.GetString()!;
        if (root.TryGetProperty("notes", out var notes) && notes.ValueKind == System.Text.Json.JsonValueKind.String)
            info.Notes = notes.GetString()!.Trim();
        // Newer only when both strings parse as versions and the remote one is greater: "1.5"
        // against "1.4.2" is newer, while "v1.5" does not parse and gives false.
        info.Newer = System.Version.TryParse(info.Version, out var v) && System.Version.TryParse(current, out var c) && v > c;
        return info;
    }

    /// <summary>
    /// Shell execute hands the address to the system's default handler; a failure is logged instead
    /// of thrown.
    /// </summary>
    static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { App.LogError(ex); }
    }

    Window AboutWindow()
    {
        var body = new StackPanel { Width = 420 };
        body.Children.Add(new TextBlock { Text = App.Name, Style = (Style)FindResource("Title") });
        body.Children.Add(new TextBlock { Text = "Version " + Version, Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 2, 0, 12) });
        body.Children.Add(new TextBlock
        {
            Text = "Arranges the plates of Bambu Studio projects: packs, spreads and fills them, shares the filaments between the nozzles, and checks every gap.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        var updText = new TextBlock { Text = "You have version " + Version + ".", Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 6) };
        var check = new Button { Content = "Check for updates", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
        var page = new Button { Content = "Open the Plate Fit Studio page", Style = (Style)FindResource("Ghost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-6, 6, 0, 12) };
        // Captured by the page button, so after a successful check that button opens the page the
        // update file named.
        string pageUrl = PageUrl;
        page.Click += (_, _) => OpenUrl(pageUrl);
        // Disables the button while checking; any failure, a timeout after 10 seconds or a bad
        // file, leaves found null and shows a short message.
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false;
            updText.Text = "Checking…";
            UpdateInfo found = null;
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PlateFitStudio/" + Version);
                found = ReadUpdate(await http.GetStringAsync(VersionUrl), Version);
            }
            catch { }
            check.IsEnabled = true;
            // The button is enabled again on both paths, before this early return.
            if (found == null) { updText.Text = "Could not check right now. The page always has the latest version."; return; }
            pageUrl = found.Page;
            updText.Text = found.Newer
                ? "Version " + found.Version + " is out (you have " + Version + ")." + (found.Notes.Length > 0 ? " " + found.Notes : "")
                : "You have the latest version, " + Version + ".";
        };
        body.Children.Add(updText);
        body.Children.Add(check);
        body.Children.Add(page);
        // IsDefault and IsCancel let Enter and Escape both close the dialog.
        var ok = new Button { Content = "Close", Padding = new Thickness(18, 5, 18, 5), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        body.Children.Add(ok);
        var win = new Window
        {
            Title = "About " + App.Name,
            Content = new Border { Padding = new Thickness(26, 22, 26, 20), Background = (System.Windows.Media.Brush)FindResource("Surface"), Child = body },
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontFamily = FontFamily,
            FontSize = 13,
        };
        // WPF takes an owner only once it has been shown.
        if (IsLoaded) { win.Owner = this; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // Close is wired after the window exists because the handler needs the window.
        ok.Click += (_, _) => win.Close();
        return win;
    }
}
