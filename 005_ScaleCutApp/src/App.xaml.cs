/*
 * Installs process-wide error handling at startup and gives unnamed controls an accessible name.
 * Background-task, AppDomain and dispatcher exceptions all go through LogError, and dispatcher
 * exceptions also show a message box. KeepControlsNamed scans a window's visual tree once straight
 * away. It then rescans on an idle timer only when layout has changed. NameControl takes names
 * from tooltips or from nearby TextBlocks in the logical tree.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Cytaren.Ops;
using Cytaren.Core;

namespace ScaleCut.App;

/// <summary>App lifecycle: crash handling, error logging and accessible names for controls.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // This shell identifies itself to the shared workspace/export services
        Workspace.AppFolder = "ScaleCutStudio";
        Exporter.AppName = "Scale & Cut Studio";
        Task.Run(() => Workspace.SweepCacheHourly());
        // SetObserved marks the task exception as handled after it is logged.
        TaskScheduler.UnobservedTaskException += (_, a) => { LogError(a.Exception); a.SetObserved(); };
        // ExceptionObject need not be an Exception, so anything else is wrapped using its string
        // form.
        AppDomain.CurrentDomain.UnhandledException += (_, a) => LogError(a.ExceptionObject as Exception ?? new Exception(Convert.ToString(a.ExceptionObject)));
        base.OnStartup(e);
    }

    private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogError(e.Exception);
        MessageBox.Show(ProjectFile.PlainMessage(e.Exception), "Scale & Cut Studio - unexpected error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;            // keep everything non-destructive alive rather than dying
    }

    /// <summary>Give every freshly-added interactive control with no accessible name one derived from its
    /// tooltip (button text) or the nearest preceding label.  Re-scans on layout change while the window is open.</summary>
    public static void KeepControlsNamed(Window w)
    {
        // Starts true so the first tick runs; LayoutUpdated sets it again after each layout pass.
        bool changed = true;
        w.LayoutUpdated += (_, _) => changed = true;
        var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromSeconds(1) };
        // Skips the walk when no layout pass has happened since the last scan.
        timer.Tick += (_, _) => { if (!changed) return; changed = false; NameControlsUnder(w); };
        // Stopping on Closed keeps the timer from running against a closed window.
        w.Closed   += (_, _) => timer.Stop();
        timer.Start();
        NameControlsUnder(w);
    }

    private static void NameControlsUnder(DependencyObject d)
    {
        if (d is Control c) NameControl(c);
        // Recurses through the visual tree, so templated children are reached as well as logical
        // ones.
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) NameControlsUnder(VisualTreeHelper.GetChild(d, i));
    }

    private static void NameControl(Control c)
    {
        // An explicit or earlier-assigned name is never overwritten.
        if (!string.IsNullOrEmpty(AutomationProperties.GetName(c))) return;
        string? name = null;
        if (c is ButtonBase b)
        {
            if (b.Content is string) return;                 // already text
            // An explicit string tooltip wins over text found inside the button's content.
            name = b.ToolTip as string ?? FirstText(b.Content as DependencyObject);
        }
        else if (c is Selector || c is TextBoxBase || c is RangeBase)
        {
            // Input controls prefer a visible label to their tooltip; other control types are left
            // unnamed.
            name = LabelBefore(c) ?? c.ToolTip as string;
        }
        if (!string.IsNullOrEmpty(name)) AutomationProperties.SetName(c, name);
    }

    private static string? FirstText(DependencyObject? d)
    {
        if (d == null) return null;
        if (d is TextBlock tb && !string.IsNullOrEmpty(tb.Text)) return tb.Text;
        foreach (var ch in LogicalTreeHelper.GetChildren(d))
        {
            var s = FirstText(ch as DependencyObject);
            if (s != null) return s;
        }
        return null;
    }

    /// <summary>Text of the closest TextBlock preceding the control among its parents' children.</summary>
    private static string? LabelBefore(DependencyObject c)
    {
        // Climbs at most three parents; e.g. StackPanel [TextBlock "Width", Slider] yields "Width"
        // on the first hop.
        for (int hops = 0; hops < 3; hops++)
        {
            var parent = LogicalTreeHelper.GetParent(c);
            if (parent == null) return null;
            string? last = null;
            foreach (var ch in LogicalTreeHelper.GetChildren(parent))
            {
                // Only TextBlocks before the control count, and the last one seen is the closest.
                if (ch == c) break;
                if (ch is TextBlock tb && !string.IsNullOrEmpty(tb.Text)) last = tb.Text;
            }
            if (last != null) return last;
            c = parent;
        }
        return null;
    }

    public static void LogError(Exception? ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScaleCutStudio");
            Directory.CreateDirectory(dir);
            // A null exception still writes a line holding only the timestamp.
            File.AppendAllText(Path.Combine(dir, "errors.log"), DateTime.Now + " " + ex + System.Environment.NewLine);
        }
        catch { /* logging must never throw */ }
    }
}
