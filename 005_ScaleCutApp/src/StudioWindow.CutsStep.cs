/*
 * Builds the Cuts step of the studio window: a picker for the current object, plan-mode and grid
 * settings, buttons to auto-plan, add, draw or trace cuts, the list of existing cuts, an editor
 * for the selected cut, and planner options. Controls that later code must read or refresh are
 * stored in fields of the partial class, and their events call members defined elsewhere, such as
 * SelectObject, AutoPlan, AddPlane, RemovePlane and PlaneEditorChanged. Most inputs of the
 * selected-cut editor report to PlaneEditorChanged with a source string naming the control that
 * fired. Settings controls are keyed by JobSettings property names through nameof.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using StudioSettings = Cytaren.Ops.JobSettings;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Returns one StackPanel holding, in order, the object card, the Cuts list card, the
    /// selected-cut editor card and the Planner options section.
    /// </summary>
    private FrameworkElement BuildCutsStep()
    {
        var stack = new StackPanel();

        var pick = Card(stack, null);
        cutsObjectCombo = new ComboBox { ItemsSource = objectRows, DisplayMemberPath = "Name", FontWeight = FontWeights.SemiBold };
        // While suppressSelection is set, code can change the combo's selection without
        // SelectObject running.
        cutsObjectCombo.SelectionChanged += (_, _) => { if (!suppressSelection) SelectObject(cutsObjectCombo.SelectedItem as ObjectRow); };
        pick.Children.Add(cutsObjectCombo);
        cutsObjectInfo = new TextBlock { Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 6, 0, 10) };
        pick.Children.Add(cutsObjectInfo);

        // The Segmented control is tied to the PlanMode setting by name, with two choices: Free
        // follows the model and Grid cuts equal tiles.
        Segmented(pick, nameof(StudioSettings.PlanMode),
            new Choice(CutPlanMode.Free, "Follow the model",
                "Auto-plan puts seams on creases and color lines and keeps clear of moving joints"),
            new Choice(CutPlanMode.Grid, "Even grid of tiles",
                "Auto-plan cuts equal tiles that line up - for signs, panels, maps and other big flat models"));

        // The tile-count inputs are kept in a field, so other members can reach the grid options
        // as one group.
        gridPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        Num(gridPanel, "Tiles across (X)", nameof(StudioSettings.GridColumns), tip: "0 = as few as fit the plate");
        Num(gridPanel, "Tiles deep (Y)", nameof(StudioSettings.GridRows), tip: "0 = as few as fit the plate");
        Num(gridPanel, "Tiles up (Z)", nameof(StudioSettings.GridLayers), tip: "0 = as few as fit the plate");
        Hint(gridPanel, "0 = as few tiles as fit the plate. Every candidate grid is cut and test-packed, so a tile that only fits on paper is never chosen.", 0);
        pick.Children.Add(gridPanel);

        var auto = new WrapPanel();
        // AutoPlan(false) plans the current object and AutoPlan(true) plans every included object;
        // the handler is async so it awaits the planning call.
        Btn(auto, "Auto-plan", async (_, _) => await AutoPlan(false), "Primary", glyph: "\uE945",
            tip: "Plan cuts for this object: fits the plate, avoids moving joints and slivers, prefers hidden seams");
        Btn(auto, "Auto-plan all", async (_, _) => await AutoPlan(true),
            tip: "Plan every included object that doesn't have cuts yet");
        pick.Children.Add(auto);

        var add = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        add.Children.Add(new TextBlock { Text = "Add a cut across", Style = St("Label"), Margin = new Thickness(0, 0, 8, 6) });
        foreach (int a in new[] { 0, 1, 2 })
        {
            int ax = a;
            // Substring(a, 1) gives the labels X, Y and Z, and the matching axis index 0, 1 or 2
            // goes to AddPlane.
            Btn(add, "XYZ".Substring(a, 1), (_, _) => AddPlane(ax), "Chip", glyph: "\uE710");
        }
        // The button is kept in drawButton, and each click flips drawMode through SetDrawMode.
        drawButton = Btn(add, "Draw a cut", (_, _) => SetDrawMode(!drawMode), "Chip", glyph: "\uE70F",
            tip: "Drag a line across the model in the 3D view. The cut goes straight back from your line, " +
                 "through the rings you crossed; hold Shift to keep it exactly as drawn instead of squaring it up");
        // The trace button toggles traceMode in the same way, and BuildTracePanel adds its own
        // controls to the object card.
        traceButton = Btn(add, "Trace a cut", (_, _) => SetTraceMode(!traceMode), "Chip", glyph: "\uE76D",
            tip: "Trace a line around the model with the mouse, turning it as you go. The cut follows your line, so its seam can run along a crease or a color edge");
        pick.Children.Add(add);
        BuildTracePanel(pick);

        var list = Card(stack, "Cuts");
        planesEmpty = Hint(list, "No cuts.");
        // Each row binds Number, Title and Detail from its item and has a delete button marked
        // with the Tag "delete".
        planesList = new ListBox
        {
            ItemsSource = planeRows, Style = St("PlainList"),
            ItemTemplate = ParseTemplate(
                "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions>" +
                "<Border Width=\"24\" Height=\"24\" CornerRadius=\"12\" Background=\"#E8EFFE\" VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Number}\" Foreground=\"#2563EB\" FontWeight=\"SemiBold\" FontSize=\"12\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>" +
                "<StackPanel Grid.Column=\"1\" Margin=\"10,0,6,0\"><TextBlock Text=\"{Binding Title}\" FontWeight=\"SemiBold\"/><TextBlock Text=\"{Binding Detail}\" FontSize=\"11.5\" Foreground=\"#7C8594\" TextTrimming=\"CharacterEllipsis\"/></StackPanel>" +
                "<Button Grid.Column=\"2\" Tag=\"delete\" Padding=\"6,4\" Background=\"Transparent\" BorderBrush=\"Transparent\" ToolTip=\"Remove this cut\" VerticalAlignment=\"Center\"><TextBlock Text=\"&#xE74D;\" FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" Foreground=\"#7C8594\"/></Button></Grid>"),
        };
        planesList.MaxHeight = 240;
        // While suppressPlaneEvents is set, code can change the list selection without the editor
        // reloading.
        planesList.SelectionChanged += (_, _) => { if (!suppressPlaneEvents) LoadPlaneEditor(); };
        // One handler on the list catches the Click events that bubble up from every row. The Tag
        // check picks out the delete button, and the button's DataContext gives the PlaneRow whose
        // Index goes to RemovePlane.
        planesList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is Button b && b.Tag as string == "delete" &&
                b.DataContext is PlaneRow r) RemovePlane(r.Index);
        }));
        list.Children.Add(planesList);
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        Btn(actions, "Remove all", (_, _) => ClearPlanes(), "Chip");
        list.Children.Add(actions);

        // Selected plane editor.
        planeEditor = new Border { Style = St("Card") };
        var editor = new StackPanel();
        planeEditor.Child = editor;
        stack.Children.Add(planeEditor);
        editor.Children.Add(new TextBlock { Text = "Selected cut", Style = St("Section") });

        // Rings the selected cut crosses.
        ringsPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
        ringsText = new TextBlock { Style = St("Label"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        ringsPanel.Children.Add(ringsText);
        ringChips = new WrapPanel();
        ringsPanel.Children.Add(ringChips);
        var rb = new WrapPanel();
        Btn(rb, "All rings", (_, _) => SetAllRings(true), "Chip",
            tip: "Cut every ring, an ordinary cut");
        Btn(rb, "None", (_, _) => SetAllRings(false), "Chip",
            tip: "Leave every ring whole, then click the ones to cut");
        alsoCutButton = Btn(rb, "Cut those too", (_, _) => CutSuggestedRings(),
            "Chip", tip: "Also cut the rings shown in yellow, which keep the object joined around the one you picked");
        ringsPanel.Children.Add(rb);
        Hint(ringsPanel, "Click a ring in the 3D view or its number here. A ring left out stays whole and moves" +
             " with the piece it stays joined to.", 2);
        editor.Children.Add(ringsPanel);

        BuildSeamEditor(editor);

        // outer keeps the card's panel while editor points at flatEditor, so the axis, position,
        // face and tilt controls below all go into flatEditor as one group. editor is set back to
        // outer further down.
        var outer = editor;
        editor.Children.Add(flatEditor = new StackPanel());
        editor = flatEditor;

        var axes = new Border { Style = St("SegmentHost"), Margin = new Thickness(0, 0, 0, 10) };
        var axisRow = new StackPanel { Orientation = Orientation.Horizontal };
        axisButtons = new RadioButton[3];
        for (int a = 0; a < 3; a++)
        {
            // A for loop shares one variable across iterations, so each handler gets its own copy
            // in ax.
            int ax = a;
            axisButtons[a] = new RadioButton { Style = St("Segment"), Content = "Across " + "XYZ".Substring(a, 1), GroupName = "cutaxis", Padding = new Thickness(14, 5, 14, 5) };
            // Checking any axis button reports the source "axis", and PlaneEditorChanged reads
            // which button is checked.
            axisButtons[a].Checked += (_, _) => PlaneEditorChanged("axis");
            axisRow.Children.Add(axisButtons[a]);
        }
        axes.Child = axisRow;
        editor.Children.Add(axes);

        editor.Children.Add(new TextBlock { Text = "Position", Style = St("Label"), Margin = new Thickness(0, 2, 0, 0) });
        posSlider = new Slider { Minimum = 0, Maximum = 100, SmallChange = .25, LargeChange = 5, Margin = new Thickness(0, 4, 0, 4) };
        posSlider.ValueChanged += (_, _) => PlaneEditorChanged("slider");
        editor.Children.Add(posSlider);
        {
            var box = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            posBox = new TextBox { Width = 84, TextAlignment = TextAlignment.Right };
            // Typed text is only committed on Enter or when the box loses focus, both with the
            // source "box".
            posBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) PlaneEditorChanged("box"); };
            posBox.LostFocus += (_, _) => PlaneEditorChanged("box");
            box.Children.Add(posBox);
            box.Children.Add(new TextBlock
            {
                Text = "mm", Style = St("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(7, 0, 0, 0),
                ToolTip = "Millimeters from the object's lowest point along this axis"
            });
            var nudges = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(nudges, Dock.Right);
            foreach (double d in new[] { -1.0, -.25, .25, 1 })
            {
                double dd = d;
                // The label shows a Unicode minus for negative steps, so -0.25 reads "−0.25" on
                // the button, while the tooltip uses the number's own format, "Nudge -0.25 mm".
                var nb = new Button
                {
                    Style = St("Ghost"),
                    Content = (d > 0 ? "+" : "−") + Math.Abs(d).ToString("0.##", IC),
                    Padding = new Thickness(6, 3, 6, 3),
                    ToolTip = "Nudge " + d.ToString("0.##", IC) + " mm"
                };
                // The new value is clamped to the slider's range. With a range of 0 to 100, a
                // value of 99.5 plus 1 becomes 100. Setting Value raises ValueChanged, so a nudge
                // reaches PlaneEditorChanged as "slider".
                nb.Click += (_, _) => posSlider.Value = Math.Max(posSlider.Minimum,
                    Math.Min(posSlider.Maximum, posSlider.Value + dd));
                nudges.Children.Add(nb);
            }
            // DockPanel docks its children in order and lets the last one fill the rest. Putting
            // the nudges first docks them right before the box and leaves the "mm" label as the
            // filling child.
            box.Children.Insert(0, nudges);
            editor.Children.Add(box);
        }

        var sideRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The button is kept in faceButton, and each click flips faceMode through SetFaceMode.
        faceButton = Btn(sideRow, "On a face", (_, _) => SetFaceMode(!faceMode), "Chip",
            tip: "Click a flat face of the model in the 3D view: this cut lands on it. In the view, the round grip slides the cut and catches on flat faces");
        editor.Children.Add(sideRow);

        tiltALabel = new TextBlock();
        tiltBLabel = new TextBlock();
        // Each call builds a labelled slider and text box for one tilt and hands both back through
        // the out parameters.
        TiltRow(editor, tiltALabel, out tiltASlider, out tiltABox, "tiltA");
        TiltRow(editor, tiltBLabel, out tiltBSlider, out tiltBBox, "tiltB");
        var quick = new WrapPanel();
        // Straight zeroes both tilts. The preset buttons below only set the first tilt, to 15, 30
        // or 45 degrees.
        Btn(quick, "Straight", (_, _) => { tiltASlider.Value = 0; tiltBSlider.Value = 0; }, "Chip", tip: "Reset the tilt");
        foreach (int deg in new[] { 15, 30, 45 })
        {
            int dg = deg;
            Btn(quick, dg + "°", (_, _) => tiltASlider.Value = dg, "Chip");
        }
        editor.Children.Add(quick);
        Hint(editor, "Tilted cuts can follow a sloped surface or hide the seam along a detail. Pieces are still checked against the plate when you Preview.");

        // From here controls go back into the outer card, outside flatEditor.
        editor = outer;
        // Changing the "Applies to" choice reports the source "applies".
        appliesCombo = Field<ComboBox>(editor, "Applies to", new ComboBox(),
            tip: "Limit this cut to the pieces on one side of an earlier cut (e.g. quarter only the bottom half).", width: 190);
        appliesCombo.SelectionChanged += (_, _) => PlaneEditorChanged("applies");
        // The three choices have indexes 0, 1 and 2: as designed, the minus-side piece stands on
        // the cut face, or the plus-side piece does.
        standCombo = Field<ComboBox>(editor, "Print orientation", new ComboBox
        {
            ItemsSource = new object[]
            {
                "As designed", "\u2212 side piece stands on this face", "+ side piece stands on this face"
            }
        }, tip: "Lay a piece on its flat cut face (clean bottom, fewer supports).", width: 190);
        standCombo.SelectionChanged += (_, _) => PlaneEditorChanged("stand");

        // A 1-pixel line separates the editor inputs from the verdict and stats shown below it.
        editor.Children.Add(new Border { Height = 1, Background = Th.B("Line"), Margin = new Thickness(0, 10, 0, 10) });
        verdictPanel = new WrapPanel();
        editor.Children.Add(verdictPanel);
        statsDetail = new TextBlock { Style = St("Muted"), FontSize = 12 };
        editor.Children.Add(statsDetail);

        var adv = Advanced(stack, "Planner options");
        Check(adv, "Avoid cutting through moving joints", nameof(StudioSettings.AvoidJoints),
            "Print-in-place hinges and sockets are detected from the cross-section.");
        // With UpdateSourceTrigger.PropertyChanged, SeamPreference is updated while the slider is
        // dragged, within its range of 0 to 2.
        Field<Slider>(adv, "Hide seams on edges & color lines",
            new Slider { Minimum = 0, Maximum = 2, SmallChange = .1, LargeChange = .5, TickFrequency = .5, IsSnapToTickEnabled = false },
            tip: "How strongly the planner prefers cut positions whose outline runs along creases, panel lines or color changes (0 = ignore).", width: 150)
            .SetBinding(Slider.ValueProperty, Bind(nameof(StudioSettings.SeamPreference), UpdateSourceTrigger.PropertyChanged));
        Num(adv, "Automatic cuts may tilt up to", nameof(StudioSettings.AutoPlanTiltDeg), "°",
            "0 keeps every automatic cut square to the axes. A tilted cut can follow a " +
            "crease or color line no square cut reaches, but its face will not lie flat on the plate.");
        Num(adv, "Smallest piece", nameof(StudioSettings.MinPieceMm), "mm",
            "The planner avoids leaving pieces thinner than this along the cut direction.");
        Num(adv, "Fit margin", nameof(StudioSettings.FitMarginMm), "mm");
        adv.Children.Add(new TextBlock { Text = "Small fragments", Style = St("Section"), Margin = new Thickness(0, 10, 0, 4) });
        Check(adv, "Keep small clipped fragments attached to their neighbor", nameof(StudioSettings.StepAroundFragments),
            "Detail tips a cut would clip off stay on the piece they grow from; the cut steps around them.");
        Num(adv, "Largest fragment", nameof(StudioSettings.FragmentMaxCm3), "cm³");
        Num(adv, "Largest fragment vs piece", nameof(StudioSettings.FragmentMaxRatio), "×");

        return stack;
    }

    /// <summary>
    /// Builds one four-column row: the given label in a 96-pixel column, a slider from -60 to 60
    /// degrees in the star column, a 58-pixel text box and a degree sign. The slider reports source
    /// plus "-slider" and the box source plus "-box", so "tiltA" gives "tiltA-slider" or
    /// "tiltA-box". The box commits on Enter or on losing focus.
    /// </summary>
    private void TiltRow(Panel p, TextBlock label, out Slider slider, out TextBox box, string source)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        label.Style = St("Label");
        grid.Children.Add(label);
        var sl = new Slider { Minimum = -60, Maximum = 60, SmallChange = .5, LargeChange = 5, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(sl, 1);
        grid.Children.Add(sl);
        var tb = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(tb, 2);
        grid.Children.Add(tb);
        var unit = new TextBlock { Text = "°", Style = St("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
        Grid.SetColumn(unit, 3);
        grid.Children.Add(unit);
        sl.ValueChanged += (_, _) => PlaneEditorChanged(source + "-slider");
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) PlaneEditorChanged(source + "-box"); };
        tb.LostFocus += (_, _) => PlaneEditorChanged(source + "-box");
        p.Children.Add(grid);
        // Out parameters must be assigned before the method returns, so the new controls are
        // handed back here.
        slider = sl; box = tb;
    }
}
