/*
 * Collects model files and lets the user choose a printer, a compatible print process and up to
 * sixteen filaments with colors, plus the unit and the up axis the files were drawn in. The
 * constructor builds the window and starts LoadAsync, which reads the slicer presets on a worker
 * task while MeasureAsync sizes each model, then fills the printer box. MachineChanged rebuilds
 * the process box and the filament rows from the selected printer. Accept turns the choices into
 * an ImportRequest through Current and writes them to import.json. LoadPrefs reads that file back
 * to seed the next opening and the dialog-free Default path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Cytaren.Ops;

namespace Cytaren.Shared;

/// <summary>
/// Pick the printer and the filament for a model. A model has no settings of its own, so adding
/// models to a project asks once what they will be printed with.
///
/// The presets are Bambu Studio's, read from its own files (Cytaren.Ops.SlicerPresets). Read on a
/// background task, so the window comes up at once instead of waiting on an empty box.
/// </summary>
public sealed class OpenModelDialog : Window
{
    /// <summary>
    /// When false, no copies boxes are built and Current gives every model one copy.
    /// </summary>
    private readonly bool showCopies;
    private readonly string settingsDir;
    private readonly string slicerExe;
    /// <summary>
    /// Loaded in the constructor and replaced in Accept. StartProcess and StartFilaments read it
    /// again whenever the printer changes, so the remembered choices keep guiding later refills.
    /// </summary>
    private OpenModelDialog.Prefs prefs;
    /// <summary>
    /// Full paths in the order they were added, with no two equal when case is ignored. The first
    /// entry sets the starting folder of Add files.
    /// </summary>
    private readonly List<string> models = new();
    /// <summary>
    /// Keyed by full path. A missing key means the model is still being measured; a null value
    /// means it could not be measured, and its size column is left blank.
    /// </summary>
    private readonly Dictionary<string, double[]?> sizes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set to 1 when a path is added and clamped to 1..500 on edit. Entries for models left out
    /// stay here, but Current reads only the paths still in models.
    /// </summary>
    private readonly Dictionary<string, int> copies = new(StringComparer.OrdinalIgnoreCase);
    public ImportRequest? Request { get; private set; }
    /// <summary>The reading Bambu Studio's presets took; null when it could not be read. Set before the
    /// dialog closes, so whoever asked can put an imported print together without reading them again.</summary>
    public SlicerPresets? Presets => presets;

    /// <summary>
    /// Null when there is no Application or no such resource. St and Br fall back to plain values,
    /// so the dialog still builds outside the app's theme.
    /// </summary>
    private static object? Res(string key) => Application.Current?.TryFindResource(key);
    private static Style? St(string key) => Res(key) as Style;
    private static Brush Br(string key, Brush fallback) => Res(key) as Brush ?? fallback;

    /// <summary>
    /// Models are added and prefs loaded before BuildUi, because ShowFiles reads models. LoadAsync
    /// starts last, because it uses controls that BuildUi creates.
    /// </summary>
    public OpenModelDialog(Window? owner, IEnumerable<string> files, bool showCopies,
        string settingsDir, string? slicerExe = null)
    {
        this.showCopies = showCopies;
        this.settingsDir = settingsDir;
        this.slicerExe = slicerExe;
        foreach (var f in files) AddModel(f);
        prefs = LoadPrefs(settingsDir);
        Title = "Open a model";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = Br("Surface", Brushes.White);
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Foreground = Br("Ink", Brushes.Black);
        ShowInTaskbar = false;
        if (owner is not null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; Icon = owner.Icon; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BuildUi();
        // Started but not awaited, so ShowDialog can put the window up while the presets are still
        // being read.
        Ready = LoadAsync();
    }

    /// <summary>When the presets arrive. The choices are filled then; Open is disabled until they are.</summary>
    public Task Ready { get; }

    /// <summary>
    /// Any read or parse failure gives a fresh Prefs. A JSON null in a list or name is replaced
    /// with an empty value, so callers can index and compare without null checks.
    /// </summary>
    public static OpenModelDialog.Prefs LoadPrefs(string? dir)
    {
        try
        {
            if (!string.IsNullOrEmpty(dir) && File.Exists(PrefsPath(dir)))
            {
                // Deserializing the literal null gives null, which the ?? turns into defaults.
                var p = System.Text.Json.JsonSerializer.Deserialize<OpenModelDialog.Prefs>(File.ReadAllText(PrefsPath(dir))) ?? new();
                if (p.Filaments == null) p.Filaments = new();
                if (p.Colors == null) p.Colors = new();
                p.Machine ??= ""; p.Process ??= "";
                return p;
            }
        }
        catch (Exception) { }
        return new();
    }

    private static string PrefsPath(string? dir) => Path.Combine(dir ?? "", "import.json");

    /// <summary>
    /// An empty folder skips the write, and write errors are swallowed, so failing to remember the
    /// choices never stops the model from opening.
    /// </summary>
    private static void SavePrefs(string? dir, OpenModelDialog.Prefs p)
    {
        try
        {
            if (string.IsNullOrEmpty(dir)) return;
            Directory.CreateDirectory(dir);
            File.WriteAllText(PrefsPath(dir), System.Text.Json.JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception) { }
    }

    /// <summary>The answer without asking: last time's printer, process and filaments, else whatever
    /// comes first. Null when there is no printer, process or filament to use.</summary>
    public static ImportRequest? Default(IEnumerable<string> files, SlicerPresets sp, string settingsDir)
    {
        // Uses the same start rules as the dialog. Unlike Current, it sets no copies, unit or up
        // axis, so those keep whatever ImportRequest starts with.
        if (sp == null || sp.Slicer == null) return null;
        var prefs = LoadPrefs(settingsDir);
        var machine = StartMachine(sp, prefs);
        if (machine == null) return null;
        var process = StartProcess(sp, machine, prefs);
        var filaments = StartFilaments(sp, machine, prefs);
        if (process == null || filaments.Count == 0) return null;
        var req = new ImportRequest { Machine = machine.Name, Process = process.Name, Filaments = filaments.Select(f => f.Name).ToList(), SlicerExe = sp.Slicer.Exe };
        foreach (var f in files) req.Models.Add(Path.GetFullPath(f));
        // Colors are matched to filaments by position. With three filaments and one valid
        // remembered color, filament 1 gets that color and filaments 2 and 3 get DefaultColors[1]
        // and DefaultColors[2].
        for (int i = 0; i < filaments.Count; i++)
            req.Colors.Add(i < prefs.Colors.Count && ModelImport.IsColor(prefs.Colors[i])
                ? prefs.Colors[i] : ModelImport.DefaultColors[i % ModelImport.DefaultColors.Length]);
        return req;
    }

    /// <summary>
    /// The presets are handed back even on Cancel, so the caller can use them without reading the
    /// slicer's folder again.
    /// </summary>
    public static ImportRequest? Ask(Window? owner, IEnumerable<string> files, bool showCopies,
        string settingsDir, string? slicerExe, out SlicerPresets? presets)
    {
        var w = new OpenModelDialog(owner, files, showCopies, settingsDir, slicerExe);
        bool ok = w.ShowDialog() == true;
        presets = w.presets;
        return ok ? w.Request : null;
    }

    /// <summary>
    /// Paths are made absolute before the duplicate check, so two spellings of the same file count
    /// once.
    /// </summary>
    private void AddModel(string f)
    {
        var full = Path.GetFullPath(f);
        if (models.Contains(full, StringComparer.OrdinalIgnoreCase)) return;
        models.Add(full);
        copies[full] = 1;
    }

    /// <summary>Remembered between opens: the printer, the process and the filaments last used here.</summary>
    public sealed class Prefs
    {
        public string Machine { get; set; } = "";
        public string Process { get; set; } = "";
        public List<string> Filaments { get; set; } = new();
        public List<string> Colors { get; set; } = new();
        /// <summary>Printer presets are chosen from the user's own printers; the switch shows the rest
        /// as well.</summary>
        public bool ShowAll { get; set; }
    }
    /// <summary>
    /// Tries in turn: the remembered printer by name, the slicer's current printer, the first of
    /// the user's own printers, the first "BBL" printer with a "0.4" nozzle, then any printer. The
    /// result is null only when Machines is empty.
    /// </summary>
    static SlicerPreset? StartMachine(SlicerPresets sp, OpenModelDialog.Prefs prefs) =>
        sp.Find("machine", prefs.Machine)
        ?? sp.Find("machine", sp.Current().Machine)
        ?? sp.Machines.FirstOrDefault(sp.IsMine)
        ?? sp.Machines.FirstOrDefault(m => m.Vendor == "BBL" && m.Nozzle == "0.4")
        ?? sp.Machines.FirstOrDefault();

    /// <summary>
    /// Only processes compatible with this printer are searched by name, so a remembered process
    /// that belongs to another printer falls through to the slicer's current one and then to
    /// DefaultProcess.
    /// </summary>
    static SlicerPreset? StartProcess(SlicerPresets sp, SlicerPreset machine, OpenModelDialog.Prefs prefs)
    {
        var compatible = sp.CompatibleWith(machine, "process");
        return compatible.FirstOrDefault(p => p.Name == prefs.Process)
            ?? compatible.FirstOrDefault(p => p.Name == sp.Current().Process)
            ?? sp.DefaultProcess(machine);
    }

    /// <summary>
    /// The remembered list is taken whole or not at all. If any remembered name has no compatible
    /// preset, the result is one filament: the first of the slicer's current filaments that is
    /// compatible, else DefaultFilament. It is empty when both of those fail.
    /// </summary>
    static List<SlicerPreset> StartFilaments(SlicerPresets sp, SlicerPreset machine, OpenModelDialog.Prefs prefs)
    {
        var compatible = sp.CompatibleWith(machine, "filament");
        var chosen = prefs.Filaments.Select(n => compatible.FirstOrDefault(p => p.Name == n)).ToList();
        // An empty remembered list also fails this test, so a first run falls back to a single
        // filament.
        if (chosen.Count > 0 && chosen.All(p => p != null)) return chosen!;
        var one = sp.Current().Filaments.Select(n => compatible.FirstOrDefault(p => p.Name == n)).FirstOrDefault(p => p != null)
            ?? sp.DefaultFilament(machine);
        return one != null ? new List<SlicerPreset> { one } : new List<SlicerPreset>();
    }

    // ---- UI ------------------------------------------------------------------
    private StackPanel body = null!;
    private StackPanel filesPanel = null!;
    private StackPanel filamentPanel = null!;
    private StackPanel choices = null!;
    /// <summary>
    /// Each ComboBox item is a ComboBoxItem whose Tag holds its SlicerPreset; Selected reads that
    /// Tag back.
    /// </summary>
    private ComboBox machineBox = null!, processBox = null!, unitBox = null!, upBox = null!;
    private CheckBox allBox = null!;
    private TextBlock sizeText = null!, hintText = null!, noteText = null!, waitText = null!;
    private Button okBtn = null!, addFilamentBtn = null!;
    /// <summary>
    /// True while the code fills machineBox or sets allBox itself, so their change handlers do not
    /// start MachineChanged or FillMachines again partway through. FillMachines calls
    /// MachineChanged once itself when the filling is done.
    /// </summary>
    private bool filling;

    /// <summary>
    /// Root is the row's DockPanel; it is used to take the row out and to find its remove button.
    /// Color holds a #RRGGBB string, upper-cased when it comes from input.
    /// </summary>
    private sealed class FilamentRow { public ComboBox Box = null!; public Button Swatch = null!; public string Color = "#808080"; public FrameworkElement Root = null!; public TextBlock Number = null!; }
    /// <summary>
    /// The order here is the filament numbering and the order the filaments and colors go into the
    /// request.
    /// </summary>
    private readonly List<FilamentRow> rows = new();

    /// <summary>
    /// The choices panel starts collapsed and Open starts disabled; LoadAsync shows the choices, or
    /// NoSlicer explains why they stay hidden.
    /// </summary>
    private void BuildUi()
    {
        body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        body.Children.Add(new TextBlock { Text = "Open a model", Style = St("Title") });
        body.Children.Add(new TextBlock
        {
            Text = "Pick the printer and filament to print it with. They become the project's settings, the same ones Bambu Studio would give it.",
            Style = St("Muted"), FontSize = 12.5, Margin = new Thickness(0, 3, 0, 14),
        });
        filesPanel = new StackPanel();
        body.Children.Add(new Border { Style = St("Card"), Child = filesPanel, Padding = new Thickness(12, 9, 12, 9) });

        waitText = new TextBlock { Text = "Reading the printer presets …", Style = St("Muted"), FontSize = 12.5, Margin = new Thickness(0, 6, 0, 10) };
        body.Children.Add(waitText);

        choices = new StackPanel { Visibility = Visibility.Collapsed };

        machineBox = new ComboBox();
        // The printer box is the only one with a handler: the process box and the filament rows
        // depend on the printer, not on each other.
        machineBox.SelectionChanged += (s, e) => { if (!filling) MachineChanged(); };
        System.Windows.Automation.AutomationProperties.SetName(machineBox, "Printer");
        allBox = new CheckBox { Content = "Show every printer", Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Lists every printer preset the slicer knows, not only the printers you have set up in it" };
        // Both ticking and unticking refill the list and keep the selected printer, even when it
        // is not one of the user's own.
        allBox.Checked += (s, e) => { if (!filling) FillMachines(Selected(machineBox)); };
        allBox.Unchecked += (s, e) => { if (!filling) FillMachines(Selected(machineBox)); };
        choices.Children.Add(Row("Printer", machineBox, allBox));

        processBox = new ComboBox();
        System.Windows.Automation.AutomationProperties.SetName(processBox, "Print settings");
        choices.Children.Add(Row("Print settings", processBox));

        filamentPanel = new StackPanel();
        choices.Children.Add(filamentPanel);
        addFilamentBtn = new Button { Content = "Add a filament", Style = St("Chip"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(110, 0, 0, 10),
            ToolTip = "A second color or material, for example for painted labels or a support interface" };
        // New rows start on the printer's default filament. AddFilamentRow ignores the click when
        // no printer is selected or sixteen rows already exist.
        addFilamentBtn.Click += (s, e) => { AddFilamentRow(DefaultFilamentFor(Selected(machineBox)), null); Renumber(); };
        choices.Children.Add(addFilamentBtn);

        var ex = new Expander { Header = "Size and direction", Style = St("Advanced"), Margin = new Thickness(0, 2, 0, 4) };
        var adv = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        unitBox = new ComboBox { Width = 150, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The unit box index picks from UnitScales and the up box index picks from UpValues, so
        // each name array must stay in step with its value array.
        foreach (var n in UnitNames) unitBox.Items.Add(n);
        unitBox.SelectedIndex = 0;
        // This handler fires once while SelectedIndex is set below, before sizeText exists;
        // ShowSize returns early in that case.
        unitBox.SelectionChanged += (s, e) => ShowSize();
        System.Windows.Automation.AutomationProperties.SetName(unitBox, "The file is in");
        adv.Children.Add(Row("The file is in", unitBox));
        upBox = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 280 };
        foreach (var n in UpNames) upBox.Items.Add(n);
        upBox.SelectedIndex = 0;
        upBox.SelectionChanged += (s, e) => ShowSize();
        System.Windows.Automation.AutomationProperties.SetName(upBox, "Up in the file");
        adv.Children.Add(Row("Up in the file", upBox));
        ex.Content = adv;
        choices.Children.Add(ex);

        sizeText = new TextBlock { Style = St("Label"), Margin = new Thickness(0, 4, 0, 0) };
        choices.Children.Add(sizeText);
        hintText = new TextBlock { Style = St("Muted"), FontSize = 12.5, Foreground = Br("Warn", Brushes.DarkOrange), Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed };
        choices.Children.Add(hintText);

        body.Children.Add(choices);

        noteText = new TextBlock { Style = St("Muted"), Margin = new Thickness(0, 14, 0, 0) };
        body.Children.Add(noteText);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0) };
        okBtn = new Button { Content = "Open", Style = St("Primary"), IsDefault = true, Padding = new Thickness(22, 7, 22, 7), IsEnabled = false };
        okBtn.Click += (s, e) => Accept();
        buttons.Children.Add(cancel);
        buttons.Children.Add(okBtn);
        body.Children.Add(buttons);

        Content = new Border { Background = Br("Surface", Brushes.White), Child = body };
        ShowFiles();
    }

    private static TextBlock Label(string text, double width = 110) =>
        new() { Text = text, Style = St("Label"), Width = width, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The right-hand element is added before the control, so LastChildFill gives the control
    /// whatever width is left between the label and it.
    /// </summary>
    private static DockPanel Row(string label, FrameworkElement control, FrameworkElement? right = null)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        var l = Label(label); DockPanel.SetDock(l, Dock.Left); row.Children.Add(l);
        if (right != null) { DockPanel.SetDock(right, Dock.Right); row.Children.Add(right); }
        row.Children.Add(control);
        return row;
    }

    // ---- files ---------------------------------------------------------------
    private void ShowFiles()
    {
        // Rebuilds every file row from scratch. A remove button appears only when more than one
        // model is listed, so the list can never be emptied from here.
        filesPanel.Children.Clear();
        foreach (var f in models.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            if (models.Count > 1)
            {
                var rm = new Button { Style = St("Ghost"), Padding = new Thickness(6, 2, 6, 2), ToolTip = "Leave this file out",
                    Content = new TextBlock { Text = "\uE711", FontFamily = Res("Icons") as FontFamily ?? new FontFamily("Segoe MDL2 Assets"), FontSize = 10 } };
                System.Windows.Automation.AutomationProperties.SetName(rm, "Leave out " + Path.GetFileName(f));
                var path = f;
                // The path's measured size stays in sizes. Removing a model can change the biggest
                // and smallest sizes, so ShowSize runs again, and UpdateOk runs so Open reflects
                // the change.
                rm.Click += (s, e) => { models.Remove(path); ShowFiles(); ShowSize(); UpdateOk(); };
                DockPanel.SetDock(rm, Dock.Right); row.Children.Add(rm);
            }
            if (showCopies)
            {
                var box = new TextBox { Width = 44, Text = copies[f].ToString(IC), ToolTip = "How many of it", HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center };
                System.Windows.Automation.AutomationProperties.SetName(box, "Copies of " + Path.GetFileName(f));
                var path = f;
                box.LostFocus += (s, e) =>
                {
                    // Text that is not an integer counts as 1, and the result is clamped. "abc"
                    // becomes 1, "0" becomes 1, and "900" becomes 500. The box is rewritten with
                    // the stored value.
                    if (!int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Integer, IC, out int c)) c = 1;
                    c = Math.Max(1, Math.Min(500, c)); copies[path] = c; box.Text = c.ToString(IC);
                };
                var lab = new TextBlock { Text = "copies", Style = St("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
                DockPanel.SetDock(lab, Dock.Right); row.Children.Add(lab);
                DockPanel.SetDock(box, Dock.Right); row.Children.Add(box);
            }

            // The path in Tag is how ShowSize finds which model this size text belongs to.
            var size = new TextBlock { Style = St("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0), Tag = f };
            DockPanel.SetDock(size, Dock.Right); row.Children.Add(size);

            row.Children.Add(new TextBlock { Text = Path.GetFileName(f), FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = f });
            filesPanel.Children.Add(row);
        }
        var add = new Button { Content = "Add files …", Style = St("Chip"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "More models for the same project" };
        add.Click += (s, e) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = ModelImport.DialogFilter, Multiselect = true, Title = "Add models" };
            // GetDirectoryName can throw ArgumentException on a bad path; the picker then opens in
            // its own default folder.
            try { if (models.Count > 0) dlg.InitialDirectory = Path.GetDirectoryName(models[0]); } catch (ArgumentException) { }
            if (dlg.ShowDialog(this) != true) return;
            foreach (var f in dlg.FileNames) AddModel(f);
            // Started without waiting for it. Only the newly added paths have no entry in sizes,
            // so only those are measured. Their rows show "measuring …" until then.
            ShowFiles(); _ = MeasureAsync();
        };
        filesPanel.Children.Add(add);
    }

    /// <summary>
    /// Runs on the UI thread. Only the preset load and each measurement are moved to worker tasks,
    /// so every control update after an await happens back on the UI thread.
    /// </summary>
    private async Task LoadAsync()
    {
        // Measure the models while the printer presets are read off disk: each comes back the moment it
        // is done, and this waits for both.
        var measured = MeasureAsync();
        // Reading the presets is a whole folder of files: done on a worker thread, so the window comes
        // up at once instead of waiting on an empty box.
        string exe = slicerExe;
        SlicerPresets? loaded = null;
        // Uses the given slicer executable if it resolves to an install, and otherwise detects
        // one. Any exception counts as no presets.
        try { loaded = await Task.Run(() => SlicerPresets.Load(SlicerInstall.FromExe(exe) ?? SlicerInstall.Detect())); }
        catch (Exception) { loaded = null; }
        presets = loaded;
        // Without a slicer or any printer preset, the choices stay hidden and Open stays disabled.
        // The measuring is still awaited so Ready completes only after both tasks finish.
        if (loaded == null || loaded.Slicer == null || loaded.Machines.Count == 0)
        {
            NoSlicer();
            await measured;
            return;
        }
        filling = true;
        // The box is ticked when show-all was remembered, or when none of the printers are the
        // user's own, because otherwise the list would hold only the start printer. filling stops
        // the Checked handler from filling the printers before FillMachines does it once.
        allBox.IsChecked = prefs.ShowAll || !loaded.Machines.Any(loaded.IsMine);
        filling = false;
        // FillMachines ends in MachineChanged, which fills the process box and the filament rows,
        // so every choice is set from this one call.
        FillMachines(StartMachine(loaded, prefs));

        // Say where the presets come from, so a printer the user never set up in Bambu Studio is not a
        // mystery.
        string sver = "";
        // If the version cannot be read, the note leaves it out.
        try { sver = FileVersionInfo.GetVersionInfo(loaded.Slicer.Exe).ProductVersion ?? ""; } catch (Exception) { }
        noteText.Text = "The presets are " + loaded.Slicer.Name + (sver.Length > 0 ? " " + sver : "")
            + "'s on this PC, your own included. They start the way you left them here, or the way " + loaded.Slicer.Name + " has them now.";
        waitText.Visibility = Visibility.Collapsed;
        choices.Visibility = Visibility.Visible;
        await measured;
        // MachineChanged has already updated Open; this runs again once the measuring is done as
        // well.
        UpdateOk();
    }

    /// <summary>
    /// Puts the download button directly under the explanation, which replaces the waiting text in
    /// waitText.
    /// </summary>
    private void NoSlicer()
    {
        waitText.Text = "Opening a model file needs Bambu Studio on this PC (it is free). Its printer presets become the project's settings. Install it, start it once and pick your printer, then open the model here again. A project (.3mf) saved by Bambu Studio opens without it.";
        waitText.Foreground = Br("Ink", Brushes.Black);
        var get = new Button { Content = "Get Bambu Studio", Style = St("Chip"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), ToolTip = "Opens bambulab.com/download/studio in your browser" };
        get.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("https://bambulab.com/download/studio") { UseShellExecute = true }); } catch (Exception) { } };
        body.Children.Insert(body.Children.IndexOf(waitText) + 1, get);
    }

    /// <summary>
    /// Measures one model at a time on a worker task and skips any path that already has an entry.
    /// It loops over a copy of models, because the list can change while a measurement is being
    /// awaited. ShowSize runs once, after the last one.
    /// </summary>
    private async Task MeasureAsync()
    {
        foreach (var f in models.ToList())
        {
            if (sizes.ContainsKey(f)) continue;
            var path = f;
            var size = await Task.Run(() => ModelImport.SizeOf(path));
            // A null result is stored as well, so that model is not measured again and its size
            // shows as blank.
            sizes[path] = size;
        }
        ShowSize();
    }

    // ---- presets -------------------------------------------------------------
    private SlicerPresets? presets;

    /// <summary>
    /// Null when nothing is selected or the item carries no preset.
    /// </summary>
    private static SlicerPreset? Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as SlicerPreset;

    private static ComboBoxItem ItemFor(SlicerPresets sp, SlicerPreset p)
    {
        var name = p.Name;
        // The user's own presets are marked "yours". Other printer presets show their vendor
        // unless it is "BBL" or empty. Process and filament presets that are not the user's get no
        // suffix.
        if (p.User) name += "   ·   yours";
        else if (p.Kind == "machine" && p.Vendor != "BBL" && p.Vendor.Length > 0) name += "   ·   " + p.Vendor;
        return new ComboBoxItem { Content = name, Tag = p };
    }

    /// <summary>
    /// Selects the item whose preset is the very same object as select, falling back to the first
    /// item. An empty list leaves the box with no selection, which keeps Open disabled.
    /// </summary>
    private static void Fill(ComboBox box, SlicerPresets sp, IEnumerable<SlicerPreset> list, SlicerPreset? select)
    {
        box.Items.Clear();
        foreach (var p in list)
        {
            var item = ItemFor(sp, p);
            box.Items.Add(item);
            if (select != null && ReferenceEquals(p, select)) box.SelectedItem = item;
        }
        if (box.SelectedItem == null && box.Items.Count > 0) box.SelectedIndex = 0;
    }

    private void FillMachines(SlicerPreset? select)
    {
        filling = true;
        var all = presets!.Machines;
        // The user's own printers (and the one to select); the switch shows the rest as well.
        var machines = allBox.IsChecked == true ? all : all.Where(m => presets!.IsMine(m) || ReferenceEquals(m, select)).ToList();
        if (machines.Count == 0) machines = all;   // never leave the printer box empty
        Fill(machineBox, presets!, machines, select);
        filling = false;
        MachineChanged();
    }

    private SlicerPreset? DefaultFilamentFor(SlicerPreset? machine) =>
        machine == null ? null : presets!.DefaultFilament(machine);

    /// <summary>
    /// Keeps the chosen process if it is compatible with the new printer, and otherwise picks
    /// StartProcess. Keeps every filament row and its color only when all of them are selected and
    /// compatible; otherwise the rows are replaced by StartFilaments with the remembered colors.
    /// </summary>
    private void MachineChanged()
    {
        var machine = Selected(machineBox);
        if (machine == null) { UpdateOk(); return; }
        var process = Selected(processBox);
        var processes = presets!.CompatibleWith(machine, "process");
        Fill(processBox, presets!, processes, process != null && processes.Contains(process) ? process : StartProcess(presets!, machine, prefs));

        var filaments = presets!.CompatibleWith(machine, "filament");
        var wanted = rows.Select(r => Selected(r.Box)).ToList();
        var colors = rows.Select(r => r.Color).ToList();
        // Switching to a printer where one of two selected filaments is not listed gives
        // StartFilaments instead, such as the remembered set or a single default filament.
        var use = wanted.Count > 0 && wanted.All(p => p != null && filaments.Contains(p!)) ? wanted!
            : StartFilaments(presets!, machine, prefs);
        // A reference check: use is the same list as wanted only when the rows were kept, so
        // remembered colors are used only for rows that were replaced.
        if (use != wanted) colors = prefs.Colors.ToList();
        filamentPanel.Children.Clear(); rows.Clear();
        for (int i = 0; i < use.Count; i++)
            AddFilamentRow(use[i], i < colors.Count ? colors[i] : null, filaments);
        Renumber();
        UpdateOk();
    }

    private void AddFilamentRow(SlicerPreset? select, string? color, List<SlicerPreset>? list = null)
    {
        var machine = Selected(machineBox);
        // Sixteen rows is the limit; the add button is hidden at that count by Renumber.
        if (machine == null || rows.Count >= 16) return;
        list ??= presets!.CompatibleWith(machine, "filament");
        // A null or invalid color takes DefaultColors by row index, wrapping when the rows
        // outnumber the palette.
        var row = new FilamentRow { Color = ModelImport.IsColor(color) ? color!.ToUpperInvariant() : ModelImport.DefaultColors[rows.Count % ModelImport.DefaultColors.Length] };
        row.Box = new ComboBox();
        Fill(row.Box, presets!, list, select);
        row.Swatch = new Button { Width = 28, Height = 28, Padding = new Thickness(0), Margin = new Thickness(0, 0, 8, 0), ToolTip = "The filament's color in the project. Click to change it." };
        row.Swatch.Click += (s, e) => PickColor(row);
        Paint(row);
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        row.Number = Label("Filament");
        DockPanel.SetDock(row.Number, Dock.Left); panel.Children.Add(row.Number);
        DockPanel.SetDock(row.Swatch, Dock.Left); panel.Children.Add(row.Swatch);
        var remove = new Button { Style = St("Ghost"), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0), ToolTip = "Take this filament out",
            Content = new TextBlock { Text = "\uE711", FontFamily = Res("Icons") as FontFamily ?? new FontFamily("Segoe MDL2 Assets"), FontSize = 10 } };
        // The last row cannot be removed, so the list of filaments is never emptied from here.
        remove.Click += (s, e) => { if (rows.Count <= 1) return; rows.Remove(row); filamentPanel.Children.Remove(row.Root); Renumber(); };
        // The tag lets Renumber find this button among the row's children.
        remove.Tag = "remove";
        DockPanel.SetDock(remove, Dock.Right); panel.Children.Add(remove);
        panel.Children.Add(row.Box);
        row.Root = panel;
        rows.Add(row);
        filamentPanel.Children.Add(panel);
    }

    /// <summary>
    /// A single row reads just "Filament". With more, rows are numbered from 1 and show their
    /// remove buttons. Hidden, rather than collapsed, keeps the space of a lone row's remove button
    /// so the box does not change width.
    /// </summary>
    private void Renumber()
    {
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].Number.Text = rows.Count == 1 ? "Filament" : "Filament " + (i + 1).ToString(IC);
            System.Windows.Automation.AutomationProperties.SetName(rows[i].Box, "Filament " + (i + 1).ToString(IC));
            System.Windows.Automation.AutomationProperties.SetName(rows[i].Swatch, "Color of filament " + (i + 1).ToString(IC));
            foreach (var w in ((DockPanel)rows[i].Root).Children.OfType<Button>().Where(b => b.Tag as string == "remove"))
                w.Visibility = rows.Count > 1 ? Visibility.Visible : Visibility.Hidden;
        }
        addFilamentBtn.Visibility = rows.Count >= 16 ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- colors --------------------------------------------------------------
    private static Color ColorOf(string hex)
    {
        // Only the first seven characters are converted, so an eight-digit value such as
        // "#RRGGBBAA" loses its last two digits. A string that cannot be parsed paints gray.
        try { return (Color)ColorConverter.ConvertFromString(hex.Length > 7 ? hex[..7] : hex); }
        catch (FormatException) { return Colors.Gray; }
    }

    private void Paint(FilamentRow r)
    {
        r.Swatch.Content = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(ColorOf(r.Color)), BorderBrush = Br("LineStrong", Brushes.Gray), BorderThickness = new Thickness(1) };
    }

    /// <summary>
    /// The popup closes when the user clicks outside it, and also once a color is taken. The chosen
    /// color is written to the row straight away, with nothing to confirm.
    /// </summary>
    private void PickColor(FilamentRow r)
    {
        var pop = new Popup { PlacementTarget = r.Swatch, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        var body = new StackPanel { Margin = new Thickness(10) };
        var grid = new WrapPanel { Width = 240 };
        foreach (var hex in ModelImport.DefaultColors)
        {
            var b = new Button { Width = 26, Height = 26, Margin = new Thickness(2), Padding = new Thickness(0), ToolTip = hex,
                Content = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(ColorOf(hex)),
                    BorderBrush = Br("LineStrong", Brushes.Gray), BorderThickness = new Thickness(1) } };
            System.Windows.Automation.AutomationProperties.SetName(b, hex);
            b.Click += (s, e) => { r.Color = hex; Paint(r); pop.IsOpen = false; };
            grid.Children.Add(b);
        }
        body.Children.Add(grid);
        var custom = new DockPanel { Margin = new Thickness(2, 8, 2, 0) };
        var use = new Button { Content = "Use", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
        DockPanel.SetDock(use, Dock.Right); custom.Children.Add(use);
        var box = new TextBox { Text = r.Color, ToolTip = "A color as #RRGGBB" };
        System.Windows.Automation.AutomationProperties.SetName(box, "Color as #RRGGBB");
        custom.Children.Add(box);
        Action take = () =>
        {
            // A missing leading # is added, so "ff8800" is checked as "#ff8800" and stored as
            // "#FF8800" when IsColor accepts it. An invalid value only turns the text red and
            // leaves the popup open.
            var v = box.Text.Trim(); if (!v.StartsWith("#")) v = "#" + v;
            if (ModelImport.IsColor(v)) { r.Color = v.ToUpperInvariant(); Paint(r); pop.IsOpen = false; }
            else box.Foreground = Br("Bad", Brushes.Red);
        };
        use.Click += (s, e) => take();
        box.KeyDown += (s, e) => { if (e.Key == Key.Enter) { take(); e.Handled = true; } };
        body.Children.Add(custom);
        pop.Child = new Border { Background = Br("Surface", Brushes.White), BorderBrush = Br("LineStrong", Brushes.Gray),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = body };
        pop.IsOpen = true;
    }

    // ---- size ----------------------------------------------------------------
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly string[] UnitNames = { "millimeters", "centimeters", "inches", "meters" };
    private static readonly double[] UnitScales = { 1, 10, 25.4, 1000 };
    private static readonly string[] UpNames = { "Z is up (as it is)", "Y is up (many GLB, OBJ and game models)", "−Y is up", "X is up", "−X is up", "−Z is up (upside down)" };
    private static readonly string[] UpValues = { "z", "y", "-y", "x", "-x", "-z" };

    /// <summary>
    /// The decimals shown shrink as the size grows: 123.4 shows "123", 12.34 shows "12.3" and 1.234
    /// shows "1.23".
    /// </summary>
    private static string Mm(double v) => v >= 100 ? v.ToString("0", IC) : v >= 10 ? v.ToString("0.#", IC) : v.ToString("0.##", IC);

    private void ShowSize()
    {
        // Selection handlers can fire while BuildUi is still creating these controls, before
        // sizeText exists.
        if (unitBox == null || upBox == null || sizeText == null) return;
        // Math.Max turns a SelectedIndex of -1 into 0, so an empty selection reads as millimeters
        // and "z".
        double scale = UnitScales[Math.Max(0, unitBox.SelectedIndex)];
        string up = UpValues[Math.Max(0, upBox.SelectedIndex)];
        double biggest = 0, smallest = double.MaxValue;
        // Size at the chosen scale and stood up the chosen way, so what this shows is the size of the
        // model as it will go on the print bed, not the size in the file.
        foreach (var row in filesPanel.Children.OfType<DockPanel>())
            foreach (var tb in row.Children.OfType<TextBlock>())
            {
                if (tb.Tag is not string path) continue;
                if (!sizes.TryGetValue(path, out var raw)) { tb.Text = "measuring …"; continue; }
                if (raw == null) { tb.Text = ""; continue; }
                // Stood gives the raw size rearranged for the chosen up axis; the scale then
                // converts file units to millimeters.
                var s = ModelImport.Stood(raw, up);
                tb.Text = Mm(s[0] * scale) + " × " + Mm(s[1] * scale) + " × " + Mm(s[2] * scale) + " mm";
                // Each model's largest side in millimeters. The hints compare the largest of these
                // with the smallest of them.
                double biggestOne = Math.Max(s[0], Math.Max(s[1], s[2])) * scale;
                biggest = Math.Max(biggest, biggestOne); smallest = Math.Min(smallest, biggestOne);
            }
        sizeText.Text = "";
        // A model drawn in inches almost always comes in a few millimetres wide; say so where the size is read.
        string? hint = null;
        // A model 2 units across read as millimeters gives 2, which is under 5, so the hint
        // suggests inches or meters. One 30 units across read as meters gives 30000 mm, over
        // 20000, so the second hint reports 30 m.
        if (biggest > 0 && biggest < 5) hint = "At this size the model is only " + Mm(biggest) + " mm across. If it was drawn in inches or meters, pick that under Size and direction.";
        else if (smallest != double.MaxValue && smallest > 20000) hint = "At this size the model is " + (smallest / 1000).ToString("0.#", IC) + " m across. If that is not right, pick the unit it was drawn in under Size and direction.";
        hintText.Text = hint ?? "";
        hintText.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Open needs presets, at least one model, a printer, a process and every filament row
    /// selected.
    /// </summary>
    private void UpdateOk() =>
        okBtn.IsEnabled = presets != null && models.Count > 0 && Selected(machineBox) != null && Selected(processBox) != null
            && rows.Count > 0 && rows.All(r => Selected(r.Box) != null);

    // ---- accept --------------------------------------------------------------
    /// <summary>The answer as it stands: the printer, the process and the filaments chosen, with the
    /// files listed in this dialog. The same answer Open gives, without closing the dialog.</summary>
    public ImportRequest? Current()
    {
        // The same conditions as UpdateOk, checked again here, so a caller that asks while the
        // choices are incomplete gets null instead of a partial answer.
        if (presets == null || Selected(machineBox) == null || Selected(processBox) == null || rows.Count == 0 || rows.Any(r => Selected(r.Box) == null) || models.Count == 0) return null;
        var req = new ImportRequest
        {
            Machine = Selected(machineBox)!.Name,
            Process = Selected(processBox)!.Name,
            SlicerExe = presets.Slicer!.Exe,
            UnitScale = UnitScales[Math.Max(0, unitBox.SelectedIndex)],
            Up = UpValues[Math.Max(0, upBox.SelectedIndex)],
        };
        // Models and copies are added in the same order, so Copies[i] is the count for Models[i].
        foreach (var f in models) { req.Models.Add(f); req.Copies.Add(showCopies ? copies[f] : 1); }
        // Filaments and colors are added row by row, so each color sits at the same index as its
        // filament.
        foreach (var r in rows) { req.Filaments.Add(Selected(r.Box)!.Name); req.Colors.Add(r.Color); }
        return req;
    }

    private void Accept()
    {
        // Moving focus to Open raises LostFocus on a copies box being edited, which stores its
        // value before Current reads it.
        okBtn.Focus();
        var req = Current();
        if (req == null) return;
        Request = req;
        // ShowAll is remembered only when the user has printers of their own. When they have none,
        // the box is ticked anyway, so it does not show a real choice.
        prefs = new Prefs { Machine = req.Machine, Process = req.Process, Filaments = req.Filaments.ToList(), Colors = req.Colors.ToList(),
            ShowAll = allBox.IsChecked == true && presets!.Machines.Any(presets!.IsMine) };
        SavePrefs(settingsDir, prefs);
        // Setting DialogResult closes the window and makes ShowDialog in Ask return true.
        DialogResult = true;
    }
}
