/*
 * Builds and refreshes the scale step of the studio window, where the user sets the final object
 * size, sees which included objects fit the printer, and can give single objects their own scale.
 * BuildScaleStep creates the controls and keeps the unit label, chip panel, results panel and
 * override grid in fields. UpdateScaleResults redraws from those fields together with job, ws and
 * objectRows, so it does nothing until the step has been built. Size values reach job through
 * bindings, the chips or grid edits.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using WinForms = System.Windows.Forms;

namespace ScaleCut.App;
public partial class StudioWindow : Window
{
    // Scale step
    FrameworkElement BuildScaleStep()
    {
        var s = new StackPanel();
        var sizeCard = Card(s, "Final size");
        Segmented(sizeCard, nameof(JobSettings.ScaleMode),
            new Choice(ScaleMode.PercentOfCurrent, "% of current", "Percentage of the size the objects have in the project now"),
            new Choice(ScaleMode.PercentOfOriginal, "% of original", "Percentage of the raw model size"),
            new Choice(ScaleMode.LongestSideMm, "Longest side", "Longest side of each object in millimeters"));

        var big = new Grid { Margin = new Thickness(0, 2, 0, 6) };
        big.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        big.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var scaleBox = new TextBox { FontSize = 18, TextAlignment = TextAlignment.Right, Padding = new Thickness(8, 5, 8, 5) };
        // With the LostFocus trigger, typed text reaches JobSettings.ScaleValue only when the box
        // loses focus.
        scaleBox.SetBinding(TextBox.TextProperty, Bind(nameof(JobSettings.ScaleValue), UpdateSourceTrigger.LostFocus));
        // Enter pushes the typed value at once, so the user does not have to leave the box first.
        scaleBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) scaleBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource(); };
        big.Children.Add(scaleBox);
        scaleUnit = new TextBlock { Text = "%", FontSize = 18, Foreground = Th.B("InkSoft"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(scaleUnit, 1);
        big.Children.Add(scaleUnit);
        sizeCard.Children.Add(big);
        scaleChips = new WrapPanel();
        foreach (int v in new[] { 100, 150, 200, 250, 300, 400 })
        {
            int vv = v;
            Btn(scaleChips, $"{v} %", (_, _) =>
            {
                // Pending edits are committed before the chip changes the settings.
                CommitEdits();
                // The chips hold percentages, so Longest side mode switches to % of current. For
                // example, 200 % then means twice the current size, not 200 mm.
                if (job.ScaleMode == ScaleMode.LongestSideMm) job.ScaleMode = ScaleMode.PercentOfCurrent;
                job.ScaleValue = vv;
                // The settings are rebound, then a "scale-chip" checkpoint is taken, and only then
                // are all views refreshed.
                RebindSettingsOnly();
                Checkpoint("scale-chip");
                RefreshAll();
            }, "Chip");
        }
        sizeCard.Children.Add(scaleChips);
        BuildSizeRow(sizeCard);

        var resultCard = Card(s, "At this size");
        scaleResults = new StackPanel();
        resultCard.Children.Add(scaleResults);

        var adv = Advanced(s, "Different scale per object");
        Hint(adv, "Leave blank to use the value above (same unit).");
        scaleGrid = MakeGrid(adv, 320);
        // Rows come from the Objects path of the grid's data context.
        scaleGrid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Objects"));
        scaleGrid.Columns.Add(Col("Object", nameof(ObjectRow.Name), true, true));
        scaleGrid.Columns.Add(Col("Scale", nameof(ObjectPlan.ScaleOverride), false, false));
        // Each cell edit runs AfterGridEdit, so an override feeds the same refresh path as the
        // other controls.
        scaleGrid.CellEditEnding += (_, _) => AfterGridEdit();
        return s;
    }

    void UpdateScaleResults()
    {
        // The panel is null until BuildScaleStep has run.
        if (scaleResults == null) return;
        scaleResults.Children.Clear();
        scaleUnit.Text = job.ScaleMode == ScaleMode.LongestSideMm ? "mm" : "%";
        scaleChips.Visibility = Visibility.Visible;
        // The unit label and chips are reset before the project check, so they update even when no
        // project is open.
        UpdateSizeRow(false);
        if (ws == null) { Hint(scaleResults, "Open a project first."); return; }
        var rows = objectRows.Where(o => o.Include).ToList();
        // Only included objects that neither fit nor have cut planes are counted. With three
        // included objects, one too big with no planes and one too big with planes, over is 1 and
        // the singular message is shown.
        int over = rows.Count(o => !o.Fits && o.Plan.Planes.Count == 0);
        scaleResults.Children.Add(new TextBlock
        {
            Text = over == 0 ? "Everything fits the printer or already has cuts."
                : (over == 1 ? "1 object is bigger than the plate and needs cuts." : $"{over} objects are bigger than the plate and need cuts."),
            Foreground = over == 0 ? Th.B("Good") : Th.B("Warn"),
            Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap
        });
        if (over > 0) AddPlanRow(scaleResults);
        foreach (var o in rows)
        {
            var line = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock { Text = o.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            var size = new TextBlock { Text = o.SizeText, Style = St("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            Grid.SetColumn(size, 1);
            line.Children.Add(size);
            // "fits" gets the good tone, "needs cuts" the warn tone, and any other status the info
            // tone.
            var st = Pill(o.Status, o.Status == "fits" ? "good" : o.Status == "needs cuts" ? "warn" : "info");
            st.Margin = new Thickness(0);
            Grid.SetColumn(st, 2);
            line.Children.Add(st);
            scaleResults.Children.Add(line);
        }
        // Width and depth come from the usable bounds and height from MaxHeight, with no decimals.
        // For example, X0 10 and X1 230 show as 220.
        Hint(scaleResults, string.Format(IC, "Printer area {0:F0} × {1:F0} × {2:F0} mm", job.UsableX1 - job.UsableX0, job.UsableY1 - job.UsableY0, job.MaxHeight), 8);
    }
}
