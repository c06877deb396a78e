/*
 * Fills the studio window's result and cuts panels from a build result and from the selected
 * object's cut plan. ShowResult rebuilds the piece grid, plate picker, assembly cards, summary
 * pills, thin-wall and support text, then redraws the scene. SelectObject makes a row current,
 * syncs the object pickers while suppressSelection is set, and calls RefreshCutsPanel, which
 * rebuilds one plane row per cut through FillPlaneRow. LoadPlaneEditor copies the selected plane
 * into the editor controls while suppressPlaneEvents is set. Cut positions are shown in scaled
 * millimetres, measured from the object's minimum on the plane's axis.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SWF = System.Windows.Forms;
using Cytaren.Ops;
using static Cytaren.Ops.Features;
using ScaleCut.App;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    private void ShowResult(BuildResult res, JobSettings snap, bool written, string? verify)
    {
        pieceRows.Clear();
        // Pieces are sorted by plate, then by name. Keys counts made keys over every pair that
        // holds the piece as A or B, matched by reference. A piece in two pairs with 2 and 1 made
        // keys shows 3.
        foreach (var pc in res.Pieces.OrderBy(p => p.Plate).ThenBy(p => p.Name))
            pieceRows.Add(new PieceRow { Piece = pc, Keys = res.Pairs
                .Where(mp => ReferenceEquals(mp.A, pc) || ReferenceEquals(mp.B, pc))
                .Sum(mp => mp.Keys.Count(k => k.Made)) });
        // The work is queued at Loaded priority so it runs after the grid has taken the new rows.
        Dispatcher.BeginInvoke(() =>
        {
            foreach (var ci in new[] { 2, 3 })
            {
                // Setting the width to 0 and then back to SizeToCells makes the column measure its
                // cells again for the new rows.
                piecesGrid.Columns[ci].Width = 0;
                piecesGrid.Columns[ci].Width = new DataGridLength(1, DataGridLengthUnitType.SizeToCells);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);

        // Gives one label per plate, "Plate 1" to "Plate N". A selection is made only when there
        // is at least one plate.
        PlateCombo.ItemsSource = Enumerable.Range(1, res.Plates).Select(i => $"Plate {i}").ToList();
        if (res.Plates > 0) PlateCombo.SelectedIndex = 0;
        FillPlates(res);
        AssemblyPanel.Children.Clear();
        var head = Card(AssemblyPanel, string.Format(IC, "{0} pieces · {1} plates · {2} glue joints", res.Pieces.Count, res.Plates, res.Pairs.Count), null);
        foreach (var kv in res.PinCounts)
            head.Children.Add(new TextBlock { Text = Exporter.ConnectorText(kv.Key, kv.Value), Style = St("Label") });
        foreach (var h in Exporter.HardwareLines(res))
            head.Children.Add(new TextBlock { Text = "Buy: " + h, Style = St("Label") });
        foreach (var w in res.Warnings)
            head.Children.Add(new TextBlock { Text = "⚠ " + w, Foreground = Th.B("Bad"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        // Pin pieces and coupons are left out. The rest get one card per source object, grouped by
        // source id.
        foreach (var grp in res.Pieces.Where(q => !q.IsPins && !q.IsCoupon).GroupBy(q => q.Src.Id))
        {
            var first = grp.First();
            var card = Card(AssemblyPanel, Names.Short(first.Src.Name) + " — " + grp.Count() + (grp.Count() == 1 ? " piece" : " pieces"), null);
            string cand = System.IO.Path.Combine(res.PreviewDir, "assembly_" + CutPipeline.Safe(first.Src.Name) + ".png");
            // The assembly picture is shown only when its file exists and the group has more than
            // one piece.
            if (System.IO.File.Exists(cand) && grp.Count() > 1)
                card.Children.Add(new Image { Source = LoadImage(cand), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform });
            // Each pair is listed under the card of its A piece's source object.
            foreach (var mp in res.Pairs.Where(q => q.A.Src.Id == grp.Key))
            {
                // If any pin plugs on A, the note names A. Otherwise it names B.
                string pl = mp.Pins.Any(p => p.PlugOnA || p.PlugOnB) ? "  (plugs on " + Names.Short(mp.Pins.Any(p => p.PlugOnA) ? mp.A.Name : mp.B.Name) + ")" : "";
                card.Children.Add(new TextBlock { Text = string.Format(IC, "#{0}  {1}  ↔  {2}   ·   {3}{4}{5}", mp.Id, Names.Short(mp.A.Name), Names.Short(mp.B.Name), mp.PinText, pl, string.IsNullOrEmpty(mp.Label) ? "" : "   ·   label " + mp.Label), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            }
        }
        resultPanel.Children.Clear();
        resultPanel.Children.Add(new TextBlock { Text = string.Format(IC, "{0} pieces on {1} plates, {2} glue joints", res.Pieces.Count, res.Plates, res.Pairs.Count), FontWeight = FontWeights.SemiBold });
        // With several outputs, every file name is listed. Otherwise only the name from
        // snap.OutputPath is shown. A verify text that starts with "CHECK" turns the line Bad.
        if (written) resultPanel.Children.Add(new TextBlock { Text = "Wrote " + (res.OutputPaths.Count > 1 ? string.Join(", ", res.OutputPaths.Select(System.IO.Path.GetFileName)) : System.IO.Path.GetFileName(snap.OutputPath)) + (verify != null ? " · " + verify : ""), Style = St("Label"), Foreground = verify != null && verify.StartsWith("CHECK") ? Th.B("Bad") : Th.B("Good") });
        var pills = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        pills.Children.Add(Pill(res.Warnings.Count == 0 ? "no warnings" : res.Warnings.Count + " warning(s)", res.Warnings.Count == 0 ? "good" : "warn"));
        if (res.Unplaced.Count > 0) pills.Children.Add(Pill(res.Unplaced.Count + " piece(s) don't fit", "bad"));
        // Pin kinds named "Insert" get no pill here.
        foreach (var kv in res.PinCounts.Where(kv => kv.Key.Kind != "Insert"))
            pills.Children.Add(Pill(kv.Value + " × " + kv.Key.Name, "info"));
        int made = res.Pairs.Sum(mp => mp.Keys.Count(static k => k.Made));
        // The count is the total of made keys over all pairs. The shape is taken from the first
        // pair that has any keys.
        if (made > 0) pills.Children.Add(Pill(made + " × " + res.Pairs.First(static mp => mp.Keys.Count > 0).KeyShape.ToString().ToLowerInvariant() + " key", "info"));
        // The pill appears only when the check kept or split something.
        if (res.PaintCheck.Kept + res.PaintCheck.Split > 0)
            pills.Children.Add(Pill(res.PaintCheck.Ok ? "paint checked" : "paint check failed", res.PaintCheck.Ok ? "good" : "bad"));
        if (res.OtherPaintCheck.Kept + res.OtherPaintCheck.Split > 0)
            pills.Children.Add(Pill(res.OtherPaintCheck.Ok ? "support and seam paint checked" : "support and seam paint check failed", res.OtherPaintCheck.Ok ? "good" : "bad"));
        resultPanel.Children.Add(pills);
        if (res.Hardware.Count > 0)
            resultPanel.Children.Add(new TextBlock { Text = "To buy: " + string.Join(", ", Exporter.HardwareLines(res)) + ".", Style = St("Label"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        // Upper-cases the first character of the check text and adds a full stop.
        if (res.PaintCheck.Kept + res.PaintCheck.Split > 0)
            resultPanel.Children.Add(new TextBlock { Text = Char.ToUpperInvariant(res.PaintCheck.Text[0]) + res.PaintCheck.Text[1..] + ".", Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        if (res.OtherPaintCheck.Kept + res.OtherPaintCheck.Split > 0)
            resultPanel.Children.Add(new TextBlock { Text = Char.ToUpperInvariant(res.OtherPaintCheck.OtherText[0]) + res.OtherPaintCheck.OtherText[1..] + ".", Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        // Only the first six warnings are listed here. The assembly card lists all of them.
        foreach (var w in res.Warnings.Take(6))
            resultPanel.Children.Add(new TextBlock { Text = w, Foreground = Th.B("Warn"), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        // A new hidden block is made on each result. ShowThinWalls then fills it.
        thinWallText = new TextBlock { Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        resultPanel.Children.Add(thinWallText);
        ShowThinWalls(res);
        // Gives one bullet per piece that has an analysis, with its support setting and any
        // orientation note.
        supportsText.Text = string.Join("\n", res.Pieces.Where(q => q.Analysis != null).Select(q => "• " + Names.Short(q.Name) + ": " + q.Analysis!.Summary + " → supports " + q.SupportSetting + (q.OrientNote.Length > 0 ? ", " + q.OrientNote : "")));
        UpdateScene(refit: true);
    }
    private void SelectObject(ObjectRow? row, int planeIndex = 0, bool refit = true)
    {
        // Compares by reference. Moving away from an object turns its trace mode off.
        bool changed = !ReferenceEquals(row, current);
        if (changed && current is not null) SetTraceMode(false);
        current = row;
        // Raised while the pickers are set in code, so their selection handlers can tell these
        // changes from user picks.
        suppressSelection = true;
        objectsList.SelectedItem = row;
        cutsObjectCombo.SelectedItem = row;
        // handObjectCombo may be null. In that case the null-conditional assignment does nothing.
        handObjectCombo?.SelectedItem = row;
        suppressSelection = false;
        RefreshCutsPanel(planeIndex);
        // The scene is redrawn only in model, pieces or exploded view. A refit is forced whenever
        // the object changed.
        if (ViewModel.IsChecked == true || ViewPieces.IsChecked == true || ViewExploded.IsChecked == true)
            UpdateScene(refit: changed || refit);
        // Any exception from ScaleFor shows a scale of 0 instead.
        try
        { scaleShown = row is not null && ws is not null ? CutPipeline.ScaleFor(ws, job, row.Plan) : 0; }
        catch
        { scaleShown = 0; }
        UpdateSizeRow(force: false);
        // Staleness and live rebuilds are rescheduled only when a different object was picked.
        if (changed) { UpdateStale(); ScheduleLive(); }
    }
    /// <summary>
    /// Each bit of CondMask names an earlier cut that limits this plane, and the same bit of
    /// CondValue picks its side. Mask 0b101 with value 0b001 gives "+ side of cut 1, − side of cut
    /// 3". Only bits 0 to 30 are read.
    /// </summary>
    private string AppliesText(ObjectPlan plan, int i)
    {
        var p = plan.Planes[i];
        if (p.CondMask == 0) return "all pieces";
        var parts = new List<string>();
        for (int c = 0; c < 31; c++)
            if ((p.CondMask & (1 << c)) != 0)
                parts.Add(((p.CondValue & (1 << c)) != 0 ? "+" : "−") + " side of cut " + (c + 1));
        return string.Join(", ", parts);
    }
    private void FillPlaneRow(PlaneRow row, ObjectPlan plan, ObjectInfo info, double S, int i)
    {
        var p = plan.Planes[i];
        row.Index = i;
        // Seam planes are filled entirely by FillSeamRow.
        if (p.Seam is not null)
        {
            FillSeamRow(row, plan, S, i); return;
        }
        // The position is an offset from the minimum, times S. With Mn 10, Pos 30 and S 2, the
        // title reads 40.0 mm.
        row.Title = string.Format(IC, "Across {0} at {1:F1} mm", p.AxisName, (p.Pos - info.Mn[p.Axis]) * S);
        var bits = new List<string>();
        if (p.Tilted) bits.Add(string.Format(IC, "tilted {0:0.#}° / {1:0.#}°", p.TiltA, p.TiltB));
        bits.Add(AppliesText(plan, i));
        if (p.Reorient != 0) bits.Add((p.Reorient > 0 ? "+" : "−") + " side stands on it");
        // A null Rings adds nothing. An empty list reads "no ring picked".
        if (p.Rings != null) bits.Add(p.Rings.Count == 0 ? "no ring picked" : "through " + p.Rings.Count + (p.Rings.Count == 1 ? " ring" : " rings"));
        row.Detail = string.Join(" · ", bits);
    }
    private void RefreshCutsPanel(int keep)
    {
        // Returns early while the list control does not exist yet.
        if (planesList == null) return;
        var plan = current?.Plan;
        // Clearing the rows can raise plane events, so they are muted during the clear.
        suppressPlaneEvents = true;
        planeRows.Clear();
        suppressPlaneEvents = false;
        if (plan == null || ws == null)
        {
            cutsObjectInfo.Text = ws == null ? "Open a project first." : "Select an object.";
            planesEmpty.Visibility = Visibility.Visible; planesEmpty.Text = "No object selected.";
            planeEditor.Visibility = Visibility.Collapsed;
            return;
        }
        var info = current!.Info;
        double S = CutPipeline.ScaleFor(ws, job, plan);
        var sz = info.SizeAt(S);
        // Refresh runs before Fits is read by the text below.
        current!.Refresh(ws, job);
        cutsObjectInfo.Text = string.Format(IC, "{0:F0} × {1:F0} × {2:F0} mm · {3}",
            sz[0], sz[1], sz[2], current!.Fits ? "fits the printer as a whole" : "bigger than the printer");
        for (int i = 0; i < plan.Planes.Count; i++)
        {
            var row = new PlaneRow();
            FillPlaneRow(row, plan, info, S, i);
            planeRows.Add(row);
        }
        planesEmpty.Visibility = plan.Planes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        planesEmpty.Text = current!.Fits ? "No cuts - this object fits the printer." : "No cuts yet. Use Auto-plan or add a cut.";
        // Keeps the earlier selection, clamped to range. With keep 5 and 3 planes, index 2 is
        // selected.
        if (plan.Planes.Count > 0)
            planesList.SelectedIndex = Math.Max(0, Math.Min(keep, plan.Planes.Count - 1));
        else LoadPlaneEditor();
    }
    private void LoadPlaneEditor()
    {
        // Ring picks and overlay marks from the previous plane are cleared first.
        ForgetRings();
        Overlay.Marks.Clear();
        var plan = current?.Plan;
        int sel = planesList.SelectedIndex;
        suppressPlaneEvents = true;
        // The finally block resets the flag on the early return too.
        try
        {
            if (ws == null || plan == null || sel < 0 || sel >= plan.Planes.Count)
            {
                planeEditor.Visibility = Visibility.Collapsed; return;
            }
            planeEditor.Visibility = Visibility.Visible;
            var p = plan.Planes[sel];
            var info = current!.Info;
            double S = CutPipeline.ScaleFor(ws, job, plan);
            axisButtons[p.Axis].IsChecked = true;
            double span = (info.Mx[p.Axis] - info.Mn[p.Axis]) * S;
            // A minimum of 0.01 keeps the slider maximum positive when the span is zero.
            posSlider.Maximum = Math.Max(0.01, span);
            posSlider.Value = Math.Max(0, Math.Min(span, (p.Pos - info.Mn[p.Axis]) * S));
            posBox.Text = ((p.Pos - info.Mn[p.Axis]) * S).ToString("F2", IC);
            tiltALabel.Text = "Tilt toward " + p.TiltAName;
            tiltBLabel.Text = "Tilt toward " + p.TiltBName;
            // The sliders are clamped to ±60°, while the boxes show the stored tilt unclamped.
            tiltASlider.Value = Math.Max(-60, Math.Min(60, p.TiltA)); tiltABox.Text = p.TiltA.ToString("0.#", IC);
            tiltBSlider.Value = Math.Max(-60, Math.Min(60, p.TiltB)); tiltBBox.Text = p.TiltB.ToString("0.#", IC);
            var items = new List<string> { "All pieces" };
            // Options cover only earlier cuts. Index 1+2j is the − side of cut j+1, and 2+2j is
            // its + side.
            for (int j = 0; j < sel; j++) { items.Add("− side of cut " + (j + 1)); items.Add("+ side of cut " + (j + 1)); }
            int idx = 0;
            if (p.CondMask != 0)
            {
                idx = -1;
                // Only a single-bit mask maps to a listed option. Mask 1<<1 with that value bit
                // set gives 1+2+1 = 4, "+ side of cut 2". Any other mask adds a Custom entry and
                // selects it.
                for (int j = 0; j < sel; j++)
                    if (p.CondMask == (1 << j)) idx = 1 + 2 * j + ((p.CondValue & (1 << j)) != 0 ? 1 : 0);
                if (idx < 0) { items.Add("Custom: " + AppliesText(plan, sel)); idx = items.Count - 1; }
            }
            appliesCombo.ItemsSource = items; appliesCombo.SelectedIndex = idx;
            // Reorient 0 selects item 0, a negative value item 1, and a positive value item 2.
            standCombo.SelectedIndex = p.Reorient == 0 ? 0 : (p.Reorient < 0 ? 1 : 2);
            LoadSeamEditor(p, S);
        }
        finally { suppressPlaneEvents = false; }
        // Runs after suppression ends, so the stats and scene reflect the loaded plane.
        ScheduleStats();
        UpdateScene(refit: false);
    }
}
