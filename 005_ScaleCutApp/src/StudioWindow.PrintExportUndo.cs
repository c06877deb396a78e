/*
 * Builds the print-and-export steps of the studio window and keeps the undo/redo history of the
 * job settings. The controls bind by property name to the window's DataContext, which is the job.
 * RebindSettingsOnly and Restore reset that context so every control shows a new or restored job.
 * Changes go through Checkpoint, which stores the whole job as JSON, merges quick edits to one
 * field into a single undo step, and restarts the autosave and refresh timers. Two flags,
 * restoring and suppressSelection, stop code-driven rebinding and selection from being recorded as
 * user edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using Microsoft.Win32;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Writes each size as its D and L values, with at most two decimals, joined by "x", using IC;
    /// for example D 5 and L 12.5 give "5x12.5", and two sizes give "5x12.5, 3x8".
    /// </summary>
    static string FormatPinSizes(IEnumerable<PinSize> sizes) =>
        string.Join(", ", sizes.Select(s => s.D.ToString("0.##", IC) + "x" + s.L.ToString("0.##", IC)));


    // ---------------- Step 5: print & export -------------------------------------------

    FrameworkElement BuildPrintStep()
    {
        // Each settings helper gets the job property it edits through nameof, so renaming a
        // property keeps the path in step with it.
        StackPanel p = new();

        // Overall settings ---------------------------------------------------------------
        var presetCard = Card(p, "Orientation",
            "Pieces with print-in-place parts always keep their designed orientation.");
        // Each option card carries the OrientMode value it selects, a short title and a one-line
        // explanation.
        OptionCards(presetCard, "Orientation",
        [
            new(OrientMode.AsDesigned,       "As designed",
                "Pieces print the way the project has them (plus any manual “stands on this face”)."),
            new(OrientMode.BestFace,         "Largest cut face down",
                "Flat, clean glue face on the plate; pieces stand on their biggest cut."),
            new(OrientMode.FewestSupports,   "Fewest supports",
                "Tries each cut face down and keeps the orientation with the least steep overhang."),
        ]);

        var supports = Card(p, "Supports");
        Choices(supports, "Supports", nameof(job.SupportMode),
        [
            new(SupportMode.FollowProject, "Use project setting"),
            new(SupportMode.Auto,          "Only where needed"),
            new(SupportMode.On,            "On for every piece"),
            new(SupportMode.Off,           "Off for every piece"),
        ], tip: "“Only where needed” turns supports on for pieces with floating regions that have no print-in-place parts.");
        Num(supports, "Overhang threshold", nameof(job.SupportAngle), "°");

        // Advanced returns a panel inside the supports card, and the finer support controls below
        // go into it.
        var fine = Advanced(supports, "Support style");
        // The listed strings are only the offered entries; the combo is editable, so other type
        // names can be typed in.
        EditableCombo(fine, "Type", nameof(job.SupportType),
            ["tree(auto)", "normal(auto)", "tree(manual)", "normal(manual)"]);
        EditableCombo(fine, "Style", nameof(job.SupportStyle),
            ["default", "grid", "snug", "tree_slim", "tree_strong", "tree_hybrid", "tree_organic"]);
        Check(fine, "Supports on the build plate only", nameof(job.SupportOnPlateOnly));
        Check(fine, "Analyze pieces for overhangs and floating regions", nameof(job.AnalyzeSupports));
        // Both filament combos are kept in fields so RefreshFilamentCombos can swap in a fresh
        // choice list later.
        supportFilCombo = FilamentCombo(fine, "Support filament", nameof(job.SupportFilament),
            "The filament that prints the support bodies.");
        interfaceFilCombo = FilamentCombo(fine, "Interface filament", nameof(job.SupportInterfaceFilament),
            "The filament that prints the layers touching the piece. PETG under PLA (or PLA under PETG) barely sticks, so supports peel off clean.");
        Hint(fine, "Pick a different material for the interface, such as PETG for a PLA print, and load it in the AMS. Bambu Studio prints it only where supports touch the piece.", 2);

        // Kept in a field so the support analysis result can replace this placeholder text later.
        supportsText = new TextBlock { Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Text = "Run Preview to analyze every piece." };
        supports.Children.Add(supportsText);

        // Brim -----------------------------------------------------------------------------
        var build = Card(p, "Brim & strength", "Leave blank to keep the project's values.");
        Choices(build, "Brim", nameof(job.Brim),
        [
            new(BrimMode.FollowProject, "Use project setting"),
            new(BrimMode.Auto,          "Auto"),
            new(BrimMode.Outer,         "Outer brim"),
            new(BrimMode.Ears,          "Mouse ears"),
            new(BrimMode.None,          "No brim"),
        ], tip: "Tall pieces standing on a cut face often benefit from a brim.");
        Num(build, "Brim width", nameof(job.BrimWidthMm), "mm");
        Num(build, "Infill", nameof(job.PieceInfillPercent), "%", null, true);
        // The empty string value stands for keeping the project's own infill pattern.
        Choices(build, "Infill pattern", nameof(job.PieceInfillPattern),
        [
            new("", "Project setting"), new("gyroid", "Gyroid"), new("grid", "Grid"),
            new("cubic", "Cubic"), new("adaptivecubic", "Adaptive cubic"), new("triangles", "Triangles"),
            new("tri-hexagon", "Tri-hexagon"), new("honeycomb", "Honeycomb"), new("3dhoneycomb", "3D honeycomb"),
            new("crosshatch", "Cross hatch"), new("lightning", "Lightning"), new("zig-zag", "Rectilinear"),
            new("alignedrectilinear", "Aligned rectilinear"), new("line", "Line"), new("concentric", "Concentric"),
        ], tip: "Gyroid is strong in every direction and is what Bambu Studio uses by default.");
        Num(build, "Wall loops", nameof(job.PieceWallLoops), null, null, true);
        Num(build, "Top shell layers", nameof(job.PieceTopLayers), null, "Solid layers on top of every piece. Blank = the project's.", true);
        Num(build, "Bottom shell layers", nameof(job.PieceBottomLayers), null, "Solid layers at the bottom of every piece - a cut face printed face down is a bottom. Blank = the project's.", true);
        Num(build, "Warn about walls thinner than", nameof(job.ThinWallNozzleMm), "mm",
            tip: "After cutting, every piece's walls are measured at the final size against this nozzle and the thin spots are listed - a scale-down thins every wall. 0 = do not check.");

        var lines = Advanced(build, "Per-object overrides");
        // The ItemsSource binding resolves against the DataContext, so it follows the new job
        // whenever RebindSettingsOnly or Restore resets that context.
        overridesGrid = MakeGrid(lines, 300);
        overridesGrid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(job.Objects)));
        overridesGrid.Columns.Add(Col("Object", "Name", star: true, readOnly: true));
        // Offers every PieceSupport enum value and writes the chosen one to the row's Support
        // property.
        overridesGrid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Supports", ItemsSource = Enum.GetValues(typeof(PieceSupport)),
            SelectedItemBinding = new Binding("Support"),
        });
        overridesGrid.Columns.Add(Col("Infill %", "InfillPercent", readOnly: false));
        overridesGrid.Columns.Add(Col("Walls", "WallLoops", readOnly: false));
        // The edit is recorded later through AfterGridEdit, because at this point the cell's value
        // has not reached the job yet.
        overridesGrid.CellEditEnding += (_, _) => AfterGridEdit();

        // Hollowing -------------------------------------------------------------------------
        var hollow = Card(p, "Hollow",
            "For lamps, light boxes and light weight. With normal sparse infill a hollow shell usually prints MORE plastic (two extra walls round the cavity), so leave it at 0 otherwise.");
        Num(hollow, "Wall thickness", nameof(job.HollowWallMm), "mm",
            tip: "0 = print solid. Hollowing runs before the cuts, so every piece gets a wall and a capped cross-section; the cavity's roof is shaped to print without supports.");
        Num(hollow, "Drain holes per shell", nameof(job.HollowDrainHoles),
            tip: "Bored at the lowest points. 0 leaves the cavity sealed.");
        Num(hollow, "Drain hole diameter", nameof(job.HollowDrainDiaMm), "mm");

        // Printer ---------------------------------------------------------------------------
        var printer = Card(p, "Printer");
        // Item 0 is a plain string placeholder and the rest are PrinterPreset objects, so choosing
        // index 0 takes the printer read from the loaded project.
        presetCombo = new ComboBox();
        var presetItems = new List<object> { "Detected from the project" };
        presetItems.AddRange(PrinterPreset.All);
        presetCombo.ItemsSource = presetItems;
        presetCombo.SelectionChanged += (_, _) =>
        {
            // UpdatePrinterSummary sets the selection from code with suppressSelection on, and
            // that must not apply a preset again or add an undo step.
            if (suppressSelection || presetCombo.SelectedIndex < 0) return;
            // Pending typed text is read in before the preset overwrites job values, otherwise it
            // would be lost when the DataContext is reset.
            CommitEdits();
            if (presetCombo.SelectedItem is PrinterPreset preset) job.ApplyPreset(preset);
            else if (ws != null) job.ApplyPrinter(ws.Printer);
            // Resets the bindings so the controls show the values the preset changed; this also
            // calls UpdatePrinterSummary, which selects the matching entry again under
            // suppression.
            RebindSettingsOnly();
            Checkpoint("printer");
            RefreshAll();
        };
        printer.Children.Add(presetCombo);
        printerSummary = new TextBlock { Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
        printer.Children.Add(printerSummary);

        var volume = Advanced(printer, "Build volume");
        Num(volume, "Usable X from", nameof(job.UsableX0), "mm");
        Num(volume, "Usable X to", nameof(job.UsableX1), "mm");
        Num(volume, "Usable Y from", nameof(job.UsableY0), "mm");
        Num(volume, "Usable Y to", nameof(job.UsableY1), "mm");
        Num(volume, "Max height", nameof(job.MaxHeight), "mm");
        Num(volume, "Bed width", nameof(job.BedW), "mm");
        Num(volume, "Bed depth", nameof(job.BedD), "mm");
        Hint(volume, "Dual-nozzle printers print multi-color parts only where both nozzles reach (H2C / H2D: X 25–325).", 4);

        // Plates ----------------------------------------------------------------------------
        var plates = Card(p, "Plates");
        Num(plates, "Gap between pieces", nameof(job.PieceGapMm), "mm");
        Num(plates, "Packing rotation step", nameof(job.RotationStepDeg), "°",
            tip: "Smaller steps pack tighter but take longer.");
        Check(plates, "Keep room for a prime tower on every plate", nameof(job.PrimeTower));
        Choices(plates, "Prime tower corner", nameof(job.TowerCorner),
        [
            new(TowerCorner.BackLeft,  "Back left",  "Next to the waste chute of Bambu printers"),
            new(TowerCorner.BackRight, "Back right", "Where version 3.0 and older put it"),
        ], tip: "Back left keeps the tower next to the waste chute of Bambu printers.");
        Num(plates, "Prime tower area", nameof(job.TowerSizeMm), "mm");
        Num(plates, "Prime tower minimum X", nameof(job.TowerMinX), "mm");
        Hint(plates, "Pieces and the tower also stay off the areas the printer keeps clear: the X1 / P1 calibration corner and the H2 series' load line (shown in red on the Plate view).", 4);
        return p;
    }

    ComboBox? presetCombo;
    TextBlock? printerSummary;
    ComboBox? supportFilCombo, interfaceFilCombo;

    // -- Support & interface filaments ---------------------------------------------------
    // 1-based filament numbers. Choices come from the project's own filament
    // slots, so an AMS project offers its filaments; a value not in the project
    // (a value read from another project, say) stays listed so it is not wiped.
    ComboBox FilamentCombo(Panel p, string label, string path, string tip)
    {
        // Choice items show their Text and store their Value, and PropertyChanged writes a new
        // selection to the job at once.
        var box = new ComboBox { DisplayMemberPath = "Text", SelectedValuePath = "Value", ItemsSource = FilamentChoices() };
        box.SetBinding(Selector.SelectedValueProperty, Bind(path, UpdateSourceTrigger.PropertyChanged));
        return Field(p, label, box, tip: tip);
    }

    List<Choice> FilamentChoices()
    {
        // Value 0 means the project's setting, and project slots are numbered from 1; for example
        // slot index 2 becomes value 3.
        var items = new List<Choice> { new(0, "Project setting") };
        if (ws != null)
            for (int i = 0; i < ws.Printer.Filaments; i++)
            {
                // The regex removes everything from the first "@" to the end, with the spaces
                // before it, so "PLA Basic @BBL X1C" becomes "PLA Basic"; the name and colour
                // arrays may be shorter than the slot count, and a missing name shows as
                // "Filament".
                string name = i < ws.Printer.FilamentNames.Length
                    ? Regex.Replace(ws.Printer.FilamentNames[i] ?? "", @"\s*@.*$", "") : "";
                string color = i < ws.Printer.FilamentColors.Length ? ws.Printer.FilamentColors[i] : "";
                items.Add(new(i + 1, (i + 1).ToString(IC) + "   " + (name.Length > 0 ? name : "Filament") +
                    (color.Length > 0 ? "  " + color : "")));
            }
        // A chosen value missing from the project is added so the combo can still show it; if both
        // values are the same missing number, the second check finds the first added entry, so it
        // is listed only once.
        foreach (int v in new[] { job.SupportFilament, job.SupportInterfaceFilament })
            if (v > 0 && !items.Any(x => (int)x.Value == v))
                items.Add(new(v, v.ToString(IC) + "   (not in this project)"));
        return items;
    }

    /// <summary>
    /// A new list is built for each box because the extra "not in this project" entries depend on
    /// the job's current values.
    /// </summary>
    void RefreshFilamentCombos()
    {
        foreach (var box in new[] { supportFilCombo, interfaceFilCombo })
            if (box != null) box.ItemsSource = FilamentChoices();
    }

    /// <summary>
    /// Example result: printer "P", usable X 0–256, Y 0–256, height 250, one keep-out box
    /// {0,0,20,20} gives "P · usable X 0–256, Y 0–256, height 250 mm · keeps 1 area clear (X 0–20,
    /// Y 0–20)".
    /// </summary>
    void UpdatePrinterSummary()
    {
        if (printerSummary == null) return;
        int keep = job.KeepOuts?.Count ?? 0;
        // Each keep-out array is read as X from [0] to [2] and Y from [1] to [3].
        printerSummary.Text = string.Format(IC, "{0}usable X {1:F0}–{2:F0}, Y {3:F0}–{4:F0}, height {5:F0} mm{6}",
            string.IsNullOrEmpty(job.PrinterName) ? "" : job.PrinterName + " · ",
            job.UsableX0, job.UsableX1, job.UsableY0, job.UsableY1, job.MaxHeight,
            keep == 0 ? "" : string.Format(IC, " · keeps {0} area{1} clear ({2})", keep, keep == 1 ? "" : "s",
                string.Join(", ", job.KeepOuts!.Select(b => string.Format(IC, "X {0:0}–{1:0}, Y {2:0}–{3:0}", b[0], b[2], b[1], b[3])))));
        if (slicerText != null)
        {
            // When the chosen path does not exist, the default BambuStudio.Exe is used, and the
            // text then adds "(the one installed here)".
            string exe = File.Exists(job.BambuStudioPath ?? "") ? job.BambuStudioPath : BambuStudio.Exe;
            string version = "";
            // If reading the version info fails, the version is left empty and the summary still
            // shows.
            try { if (File.Exists(exe)) version = FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? ""; }
            catch (Exception) { }
            slicerText.Text = File.Exists(exe)
                ? "Bambu Studio " + version + (exe != job.BambuStudioPath ? " (the one installed here)" : "")
                : "Bambu Studio was not found - pick bambu-studio.exe above.";
        }
        // This selection comes from code, so the flag keeps the preset combo's handler from
        // applying a preset and making a checkpoint.
        suppressSelection = true;
        var match = PrinterPreset.All.FirstOrDefault(p => p.Name == job.PrinterName);
        // When no preset name matches the job's printer name, the "Detected from the project"
        // placeholder is selected.
        presetCombo!.SelectedItem = match != null ? match : presetCombo.Items[0];
        suppressSelection = false;
    }
    FrameworkElement BuildExportStep()
    {
        StackPanel p = new();

        var output = Card(p, "Output");
        PathBox(output, "Project file to write", nameof(job.OutputPath), save: true, filter: "Bambu Studio project|*.3mf");
        PathBox(output, "Take print settings from (optional)", nameof(job.SettingsSourcePath), save: false,
            filter: "Bambu Studio project|*.3mf|project_settings.config|*.config",
            tip: "Pick a 3MF you saved with another preset (e.g. 0.24 mm High Quality) to use its printer, filament and process settings.");
        Hint(output, "Empty = keep the source project's printer, filament and process settings.");

        Check(output, "Check the file after building", nameof(job.VerifyAfterBuild));
        Check(output, "Write an assembly guide (HTML + text)", nameof(job.WriteAssemblyGuide));
        Check(output, "Also write an assembled view (.assembled.3mf) to check the fit in Bambu Studio",
            nameof(job.WriteAssembledView), tip: "Every finished piece - holes, keys and all - put back where it belongs, on one plate.");
        Check(output, "Render cut-face previews", nameof(job.RenderFaces));

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        Btn(actions, "Build 3MF…", Build_Click, style: "Primary", glyph: "\uE74E");
        Btn(actions, "Open in Bambu Studio", OpenBambu_Click, glyph: "\uE8A7");
        output.Children.Add(actions);

        var result = Card(p, "Result");
        resultPanel = new StackPanel();
        result.Children.Add(resultPanel);
        // The placeholder hint goes into resultPanel, so the Result card is not empty before the
        // first run.
        Hint(resultPanel, "Run Preview or Build to see the pieces here.");

        piecesGrid = MakeGrid(result, 330);
        piecesGrid.IsReadOnly = true;
        // The grid shows the pieceRows collection directly and is read-only, so the rows change
        // only when that collection is changed.
        piecesGrid.ItemsSource = pieceRows;
        var plateCol = Col("Plate", "Plate");
        plateCol.MinWidth = 48;
        piecesGrid.Columns.Add(plateCol);
        var nameCol = Col("Piece", "Name", star: true);
        nameCol.MinWidth = 90;
        // Long piece names are cut off with an ellipsis, and the tooltip shows the full name.
        var nameStyle = new Style(typeof(TextBlock));
        nameStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        nameStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("Name")));
        nameCol.ElementStyle = nameStyle;
        piecesGrid.Columns.Add(nameCol);
        piecesGrid.Columns.Add(Col("Size (mm)", "SizeText"));
        piecesGrid.Columns.Add(Col("Joints", "Connectors"));
        piecesGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Select a piece in the table and its plate comes up in 3D, so the
        // table stops being the only view of the result.
        piecesGrid.SelectionChanged += (_, _) =>
        {
            // Rows whose piece has a negative plate index are skipped, and so is a cleared
            // selection, which gives no PieceRow.
            if (piecesGrid.SelectedItem is not PieceRow row || row.Piece.Plate < 0) return;
            // The plate number is used as the combo index, so this relies on the combo listing
            // plates in index order.
            PlateCombo.SelectedIndex = row.Piece.Plate;
            // If the plate view is already on, setting IsChecked again changes nothing, so the
            // scene is refit directly instead.
            if (ViewPlate.IsChecked != true) ViewPlate.IsChecked = true;
            else UpdateScene(refit: true);
        };

        var tools = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        Btn(tools, "Check file", Verify_Click, style: "Chip", glyph: "\uE9D9",
            tip: "Re-read the output: bounds, overlaps, closed meshes, paint");
        Btn(tools, "Export STLs…", ExportStl_Click, style: "Chip", glyph: "\uE896",
            tip: "One STL per piece in print orientation (no color)");
        Btn(tools, "Assembly guide", OpenGuide_Click, style: "Chip", glyph: "\uE8A5");
        Btn(tools, "Show in folder", OpenFolder_Click, style: "Chip", glyph: "\uE838");
        Btn(tools, "Assembled view", OpenAssembled_Click, style: "Chip", glyph: "\uE8B9",
            tip: "Open the pieces put back together in Bambu Studio (needs “assembled view” checked)");
        result.Children.Add(tools);

        // Slicing runs Bambu Studio's own command line.
        var verify = Card(p, "Slice check", "Slices every plate with Bambu Studio's command line for print time and filament.");
        Num(verify, "Filament price", nameof(job.FilamentPricePerKg), "/ kg");
        Num(verify, "Printer time", nameof(job.PrinterCostPerHour), "/ h",
            tip: "What an hour of printing costs you (power and wear, or your shop's hourly rate). 0 leaves it out of the total.");
        PathBox(verify, "bambu-studio.exe", nameof(job.BambuStudioPath), save: false,
            filter: "bambu-studio.exe|bambu-studio.exe|Programs|*.exe",
            tip: "Any Bambu Studio build works, for example a faster self-built one.");
        // UpdatePrinterSummary later fills this hint with the slicer version, or with a "not
        // found" note.
        slicerText = Hint(verify, "");

        var vbar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        Btn(vbar, "Slice all plates", Slice_Click, glyph: "\uE768");
        verify.Children.Add(vbar);

        sliceSummary = new TextBlock { Style = St("Label"), Margin = new Thickness(0, 4, 0, 4) };
        verify.Children.Add(sliceSummary);
        // Bound to sliceRows, so the results of a slice run show here as rows are added to that
        // collection.
        sliceGrid = MakeGrid(verify, 260);
        sliceGrid.IsReadOnly = true;
        sliceGrid.ItemsSource = sliceRows;
        sliceGrid.Columns.Add(Col("Plate", "Plate"));
        sliceGrid.Columns.Add(Col("Result", "Status"));
        sliceGrid.Columns.Add(Col("Hours", "Hours"));
        sliceGrid.Columns.Add(Col("Grams", "Grams"));
        sliceGrid.Columns.Add(Col("Message", "Message", star: true));
        return p;
    }

    // ---------------- state, undo/redo, staleness -------------------------------------

    bool suppressSelection;

    // Edits stop the preview from re-running on every keystroke and on every
    // mouse-wheel click: the controls settle for a moment, then the preview
    // updates on its own.
    void OnSettingEdited()
    {
        // Restore rebinds every control, which can raise edit events; without this check each one
        // would push an undo step and clear redo.
        if (restoring) return;
        Checkpoint("setting");
        UpdateConnectorCards();
        ScheduleRefresh();
        // Runs last, so the status line shows the range error for the value that was just
        // recorded.
        ShowOutOfRange();
    }

    // -- Undo/Redo: full-job snapshots --------------------------------------------------

    /// The same check the build itself runs, so an out-of-range value offers the
    /// way back instead of only surfacing when Build is pressed.
    void ShowOutOfRange()
    {
        if (ws == null) return;
        // Only InvalidOperationException is caught, and its message goes to the status line; other
        // exceptions still propagate.
        try { CutPipeline.CheckJob(ws, job); }
        catch (InvalidOperationException ex) { StatusText.Text = ex.Message; }
    }

    // A DataGrid's cell edit ends before the binding for it runs, so let that land first.
    void AfterGridEdit()
    {
        // Queued at Input priority, so it runs after the cell's binding has written the new value
        // to the job.
        Dispatcher.BeginInvoke(() => {
            Checkpoint("grid");
            ScheduleRefresh();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The snapshot field holds the JSON of the current state, and the undo stack holds the states
    /// before it; the first call only seeds the snapshot, and a change that leaves the JSON
    /// unchanged records nothing.
    /// </summary>
    void Checkpoint(string? key)
    {
        if (restoring || ws == null) return;
        string json = job.ToJson();
        if (snapshot == null) { snapshot = json; return; }
        if (json == snapshot) return;

        // A change with the same key within 900 ms of the last checkpoint replaces the snapshot
        // without pushing, so typing "1", "12", "120" quickly in one field becomes one undo step
        // back to the value before "1"; a null key always pushes.
        if (key == null || key != lastCheckpointKey || (DateTime.Now - lastCheckpointTime).TotalMilliseconds >= 900)
            undo.Push(snapshot);
        // Any new change makes the redo states no longer apply, so they are dropped.
        redo.Clear();
        snapshot = json;
        lastCheckpointKey = key;
        lastCheckpointTime = DateTime.Now;
        UpdateUndoButtons();

        // Debounced autosave.
        autosaveTimer.Stop();
        // Stop then Start restarts the countdown, so autosave runs once after a burst of edits
        // rather than on each one.
        autosaveTimer.Start();

        ScheduleStale();
    }

    void ResetHistory()
    {
        undo.Clear(); redo.Clear();
        // The current state becomes both the undo baseline and the saved state, so nothing can be
        // undone past a load or save.
        snapshot = job.ToJson(); savedJob = snapshot;
        lastCheckpointKey = null;
        UpdateUndoButtons();
    }

    void UpdateUndoButtons()
    {
        // Always shown as a button; just disabled while there is nothing to step back to.
        BtnUndo.IsEnabled = !busy && undo.Count > 0;
        BtnRedo.IsEnabled = !busy && redo.Count > 0;
    }

    /// <summary>
    /// Pending typed text is read in before the count check, so an edit still in a text box is
    /// taken in before stepping back.
    /// </summary>
    void Undo()
    {
        if (busy || ws == null) return;
        CommitEdits();
        if (undo.Count == 0) return;
        // The current state goes onto redo and the popped state becomes current; Redo does the
        // reverse with the two stacks swapped.
        redo.Push(snapshot);
        Restore(undo.Pop(), "Undone");
    }

    void Redo()
    {
        if (busy || ws == null || redo.Count == 0) return;
        undo.Push(snapshot);
        Restore(redo.Pop(), "Redone");
    }

    void Restore(string json, string what)
    {
        // The selected object and plane positions are kept so RebindAll can select them again; an
        // object that is no longer found (IndexOf gives -1) falls back to 0.
        int obj = current != null ? Math.Max(0, objectRows.IndexOf(current)) : 0;
        int plane = planesList.SelectedIndex;
        // Set inside try/finally so that if parsing or rebinding throws, the flag is still cleared
        // and later checkpoints keep working.
        restoring = true;
        try
        {
            job = JobSettings.FromJson(json);
            // The restored job is matched to the loaded project's objects before the controls are
            // rebound to it.
            job.SyncObjects(ws!);
            // The snapshot must equal the restored state, because the next Checkpoint compares
            // against it and pushes it onto undo.
            snapshot = json;
            RebindAll(true, obj, plane);
        }
        finally { restoring = false; }
        // Clearing the key makes the next edit always push its own undo step, instead of merging
        // into the state from before the undo.
        lastCheckpointKey = null;
        UpdateUndoButtons();
        StatusText.Text = what + ".";
        ScheduleStale();
    }

    // Make sure text that was typed but not committed (no Tab pressed yet) is read in.
    void CommitEdits()
    {
        // Only the focused text box can hold uncommitted text; the pin-size and plane boxes are
        // also parsed by hand after their bindings update.
        if (Keyboard.FocusedElement is TextBox tb)
        {
            var be = tb.GetBindingExpression(TextBox.TextProperty);
            be?.UpdateSource();
            if (ReferenceEquals(tb, pinSizesBox)) ParsePinSizes();
            if (ReferenceEquals(tb, posBox)) PlaneEditorChanged("box");
            if (ReferenceEquals(tb, tiltABox)) PlaneEditorChanged("tiltA-box");
            if (ReferenceEquals(tb, tiltBBox)) PlaneEditorChanged("tiltB-box");
        }
        // Commits any open row edit in both grids, so values typed into a cell are read in as
        // well.
        foreach (var grid in new[] { scaleGrid, overridesGrid })
            grid?.CommitEdit(DataGridEditingUnit.Row, true);
    }

    void RebindSettingsOnly()
    {
        // Setting null and then the job forces every binding to read again, even though the preset
        // code changed the same job object in place.
        DataContext = null;
        DataContext = job;
        // The pin-size box is filled by hand here rather than through a binding, using
        // FormatPinSizes.
        if (pinSizesBox != null) pinSizesBox.Text = FormatPinSizes(job.PinSizes);
        UpdateConnectorCards();
        UpdatePrinterSummary();
    }

    void ScheduleRefresh()
    {
        // The full re-plan is debounced.
        refreshTimer.Stop();
        // Restarting the timer means only the last edit in a quick series starts the re-plan.
        refreshTimer.Start();
    }
}
