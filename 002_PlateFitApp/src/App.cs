/*
 * Starts the WPF application and sets the workspace folder. It launches the hourly cache sweep on
 * a background task and sends unhandled exceptions from tasks, the app domain and the dispatcher
 * to an append-only error log before showing the main window with the command-line arguments. A
 * helper gives unnamed controls accessible names taken from nearby labels or tooltips. User
 * settings are loaded from JSON, upgraded from older setting versions, kept within sane window
 * sizes and saved back, with a recent-files list capped at ten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PlateFit.App;

public partial class App : Application {
    public const string Name = "Plate Fit Studio";

    protected override void OnStartup(StartupEventArgs e) {
        // Set before the sweep task starts and before the window is created.
        Cytaren.Ops.Workspace.AppFolder = "PlateFitStudio";
        System.Threading.Tasks.Task.Run(() => Cytaren.Ops.Workspace.SweepCacheHourly());
        // Marking the exception observed after logging makes the runtime treat it as handled.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, a) => { LogError(a.Exception); a.SetObserved(); };
        // ExceptionObject need not be an Exception, so anything else is wrapped using its string
        // form.
        AppDomain.CurrentDomain.UnhandledException += (s, a) => LogError(a.ExceptionObject as Exception ?? new Exception(Convert.ToString(a.ExceptionObject)));
        base.OnStartup(e);
        var w = new MainWindow(e.Args);
        MainWindow = w;
        w.Show();
    }

    private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        LogError(e.Exception);
        System.Windows.MessageBox.Show(Cytaren.Ops.ProjectFile.PlainMessage(e.Exception), "Plate Fit Studio - unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Handled keeps the application running after the message box, instead of letting the
        // dispatcher end it.
        e.Handled = true;
    }

    // Give every interactive control with no accessible name its label's text
    // (the TextBlock in front of it, or its tooltip). Some controls are only
    // created after the first layout, so after a layout change this re-checks
    // once a second while the window is open: names already set are skipped.
    public static void KeepControlsNamed(Window w) {
        // Starts true so the first tick scans even without a layout event; each later scan needs a
        // new LayoutUpdated since the previous one.
        var changed = true;
        w.LayoutUpdated += (s, e) => changed = true;
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle) {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Scans run at ApplicationIdle priority, at most once a second, however many layout
        // updates fire between ticks.
        timer.Tick += (s, e) => { if (changed) { changed = false; NameControlsUnder(w); } };
        w.Closed += (s, e) => timer.Stop();
        timer.Start();
        NameControlsUnder(w);
    }

    /// <summary>
    /// Depth-first walk of the visual tree, so controls inside templates are reached as well as
    /// those in the logical tree.
    /// </summary>
    static void NameControlsUnder(DependencyObject d) {
        if (d is Control c) NameControl(c);
        int n = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++) NameControlsUnder(VisualTreeHelper.GetChild(d, i));
    }

    static void NameControl(Control c) {
        // An existing name is never overwritten, which makes repeated scans harmless.
        if (!string.IsNullOrEmpty(AutomationProperties.GetName(c))) return;
        string label = null;
        if (c is ButtonBase b) {
            if (b.Content is string) return;           // the button already reads its own words
            // The tooltip wins; otherwise the first non-empty TextBlock found depth-first in the
            // content's logical tree.
            label = b.ToolTip as string ?? FirstText(b.Content as DependencyObject);
        } else if (c is Selector || c is TextBoxBase || c is RangeBase) {
            // For these kinds the visible label wins over the tooltip; other control types are
            // left unnamed.
            label = LabelBefore(c) ?? c.ToolTip as string;
        }
        if (!string.IsNullOrEmpty(label)) AutomationProperties.SetName(c, label);
    }

    static string FirstText(DependencyObject d) {
        if (d == null) return null;
        if (d is TextBlock tb && !string.IsNullOrEmpty(tb.Text)) return tb.Text;
        foreach (object o in LogicalTreeHelper.GetChildren(d))
            if (FirstText(o as DependencyObject) is string t) return t;
        return null;
    }

    static string LabelBefore(DependencyObject c) {
        // Checks up to three levels. At each level it keeps the last non-empty TextBlock that
        // comes before the control, or before its ancestor, among the parent's children. Example:
        // a Grid holding TextBlock "Spacing" and a Border around a TextBox finds nothing beside
        // the TextBox, then finds "Spacing" beside the Border.
        for (int up = 0; up < 3; up++) {
            var p = LogicalTreeHelper.GetParent(c);
            if (p == null) return null;
            string last = null;
            foreach (object o in LogicalTreeHelper.GetChildren(p)) {
                if (o == c) break;
                if (o is TextBlock tb && !string.IsNullOrEmpty(tb.Text)) last = tb.Text;
            }
            if (last != null) return last;
            c = p;
        }
        return null;
    }

    public static void LogError(Exception ex) {
        // Any failure while writing the log is swallowed, so the exception handlers that call this
        // cannot throw again.
        try {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlateFitStudio");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "errors.log"),
                $"{DateTime.Now} {ex}{Environment.NewLine}");
        } catch { }
    }
}

// What printing the most copies: whole sets as the plate has them, or any of its shapes.
// AppSettings.MostMode holds it as a number.
public enum MostMode { Sets, Pieces }

// User settings, stored as JSON in the roaming application data folder.
public sealed class AppSettings {
    /// <summary>
    /// These initializers apply to a new instance and to any property missing from the stored JSON.
    /// </summary>
    public double Spacing { get; set; } = 3;
    public double EdgeMargin { get; set; } = 1;
    public double TowerGap { get; set; } = 3;
    public int SettingsVersion { get; set; } = 4;
    public double SupportMargin { get; set; } = 2;
    public double StepDegrees { get; set; } = 10;
    public string Turns { get; set; } = "Free";
    public string Goal { get; set; } = "Pack";
    /// <summary>
    /// 0 is Sets and 1 is Pieces, following MostMode's order.
    /// </summary>
    public int MostMode { get; set; } = 1;
    public bool MostSpread { get; set; } = true;
    public string Anchor { get; set; } = "Center";
    public string Scope { get; set; } = "Plate";
    public string Nozzles { get; set; } = "Auto";
    public string Priority { get; set; } = "Balanced";
    public bool MeasureSupports { get; set; } = true;
    public bool MeasurePainted { get; set; }
    public int MeasureTurns { get; set; } = 12;
    public string SlicerPath { get; set; } = "";
    public bool KeepLoadLine { get; set; } = true;
    public string Tower { get; set; } = "BackLeft";
    public int Effort { get; set; } = 2;
    public bool Overflow { get; set; } = true;
    public bool DropEmptyPlates { get; set; } = true;
    public List<string> Recent { get; set; } = new();
    public double WindowWidth { get; set; } = 1480;
    public double WindowHeight { get; set; } = 900;
    public bool Maximized { get; set; }

    /// <summary>
    /// A non-empty PLATEFIT_SETTINGS variable replaces the default file location.
    /// </summary>
    static string PathOf() => Environment.GetEnvironmentVariable("PLATEFIT_SETTINGS")
        is { Length: > 0 } p ? p
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PlateFitStudio", "settings.json");

    public static string Dir => Path.GetDirectoryName(Path.GetFullPath(PathOf()));

    public static AppSettings Load() {
        try {
            if (File.Exists(PathOf())) {
                var s = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathOf())) ?? new AppSettings();
                // Settings written by older versions are brought up to the
                // current defaults where those changed.
                int prev = File.ReadAllText(PathOf()).Contains("\"SettingsVersion\"") ? s.SettingsVersion : 1;
                // A file without a SettingsVersion key counts as version 1. Example: such a file
                // with MostMode 0 becomes Pieces and gets MeasureSupports turned on, while its
                // TowerGap stays as stored.
                if (prev < 3 && s.MostMode == 0) s.MostMode = 1;
                // Only version-2 files holding exactly 4 are reset; any other gap the user chose
                // is kept.
                if (prev == 2 && Math.Abs(s.TowerGap - 4) < 1e-9) s.TowerGap = 3;
                if (prev < 4) s.MeasureSupports = true;
                s.SettingsVersion = 4;
                // An explicit null list in the JSON would otherwise break AddRecent.
                s.Recent ??= new();
                s.Recent.RemoveAll(r => string.IsNullOrWhiteSpace(r));
                // A hand-edited or damaged settings.json must not put the window
                // off screen or at an absurd size; out of range falls back to the
                // fields' initializers.
                if (!(s.WindowWidth >= 600 && s.WindowWidth <= 20000)) s.WindowWidth = 1480;
                // NaN fails both comparisons, so it also falls back.
                if (!(s.WindowHeight >= 400 && s.WindowHeight <= 20000)) s.WindowHeight = 900;
                return s;
            }
        } catch (Exception ex) { App.LogError(ex); }
        return new AppSettings();
    }

    public void Save() {
        try {
            var p = PathOf();
            var dir = Path.GetDirectoryName(p);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Rewrites the whole file; a failed write is only logged, so the caller cannot tell
            // whether it was saved.
            File.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        } catch (Exception ex) { App.LogError(ex); }
    }

    public void AddRecent(string path) {
        // Paths differing only in case count as the same file. Example: reopening the fifth entry
        // moves it to the front and leaves the count unchanged.
        Recent.RemoveAll(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, path);
        if (Recent.Count > 10) Recent.RemoveRange(10, Recent.Count - 10);
    }
}
