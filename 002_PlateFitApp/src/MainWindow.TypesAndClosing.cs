using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Cytaren.Ops.Arrange;

namespace PlateFit.App;

/// <summary>
/// The main window: the drop line for reordering rows, undo snapshots, update details
/// and what happens when the window closes.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A thin line drawn at the top or bottom edge of the row it sits on -- used
    /// as the reorder drop line for the plate and object rows.</summary>
    private sealed class DropLine : Adorner
    {
        private readonly bool after;
        private readonly Brush brush;
        public DropLine(UIElement row, bool after, Brush brush) : base(row)
        {
            this.after = after;
            this.brush = brush;
            // Not hit-testable, so the line never takes drag-over events from the row under it.
            IsHitTestVisible = false;
        }
        protected override void OnRender(DrawingContext dc)
        {
            var s = AdornedElement.RenderSize;
            dc.DrawRoundedRectangle(brush, null,
                new Rect(2, (after ? s.Height : 0) - 1.5, Math.Max(0, s.Width - 4), 3), 1.5, 1.5);
        }
    }

    /// <summary>One undo step: everything an arrange or a plate edit can change, copied
    /// out. Poses are keyed by the item.</summary>
    private sealed class Snapshot
    {
        public List<Item> Items = null!;
        public Dictionary<Item, double[]> Poses = new();
        public Dictionary<PlateInfo, Tuple<string, int[], double, double, bool>> PlateState = new();
        public Dictionary<PlateInfo, int> Numbers = new();
        public Dictionary<PlateInfo, string> Names = new();
        public List<PlateInfo> Plates = null!;
        public int Shown;
    }

    /// <summary>What is known about a newer release.</summary>
    private sealed class UpdateInfo
    {
        public bool Newer;
        public string Version = "";
        public string Page = PageUrl;
        public string Notes = "";
    }

    // -- lifecycle

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!closingAfterSave && !selfTesting && proj != null && unsaved)
        {
            // The close is cancelled before the await, since a Closing handler cannot wait. After
            // a successful save the window closes again, and closingAfterSave lets that second
            // close skip this prompt.
            e.Cancel = true;
            if (busy) { Status("Press Cancel first, or wait: it is still working."); return; }
            if (await OfferToSave("closing"))
            {
                closingAfterSave = true;
                // Queued rather than called here, so Close runs after this handler has returned.
                Dispatcher.BeginInvoke(new Action(Close));
            }
            return;
        }

        ReadSettings();
        set.Maximized = WindowState == WindowState.Maximized;
        // Only the restored size is stored, so a maximized or minimized window never overwrites
        // it.
        if (WindowState == WindowState.Normal)
        {
            set.WindowWidth = Width;
            set.WindowHeight = Height;
        }
        set.Save();
        cts?.Cancel();
    }
}
