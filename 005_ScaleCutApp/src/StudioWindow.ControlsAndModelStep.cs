/*
 * Builds the wizard's form controls and its step navigation, and fills the Model step with the
 * project card and the object list. Each helper creates one control, binds it through Bind(path,
 * trigger), adds it to the panel it is given (directly or through Field) and returns it so callers
 * can adjust it further. BuildSteps builds every step's content once, and AddStep records it in
 * steps and adds a nav radio button whose Checked handler calls ShowStep. ShowStep commits pending
 * edits before it swaps the content. UpdateProjectCard rebuilds the project card from ws,
 * objectRows and recent on every call, and SetAllIncluded changes every row's plan and then
 * refreshes the rows, the list and that card.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;

namespace ScaleCut.App;

/// A step-by-step wizard: "Model", "Scale", "Cuts", "Joints", "Print" and "Export".
public partial class StudioWindow : System.Windows.Window
{
    /// <summary>
    /// Numeric text box that writes to the source when it loses focus, or earlier when Enter is
    /// pressed. With nullable set, TargetNullValue "" shows a null source value as an empty box,
    /// and WPF writes an empty box back as null.
    /// </summary>
    private System.Windows.Controls.TextBox Num(System.Windows.Controls.Panel p, string label, string path, string? unit = null, string? tip = null, bool nullable = false) {
        var t = new System.Windows.Controls.TextBox { TextAlignment = System.Windows.TextAlignment.Right };
        var b = Bind(path, System.Windows.Data.UpdateSourceTrigger.LostFocus);
        if (nullable) {
            b.TargetNullValue = "";
        }

        t.SetBinding(System.Windows.Controls.TextBox.TextProperty, b);
        // Enter forces UpdateSource, so a typed value takes effect without the user tabbing away;
        // other keys wait for LostFocus.
        t.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) {
                var be = t.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                be?.UpdateSource();
            } };
        return Field(p, label, t, unit, tip, 96);
    }
    /// <summary>
    /// The label is a wrapping TextBlock rather than plain content, so long labels break onto new
    /// lines; each toggle writes to the source at once.
    /// </summary>
    private System.Windows.Controls.CheckBox Check(System.Windows.Controls.Panel p, string label, string path, string? tip = null) {
        var c = new System.Windows.Controls.CheckBox { Content = new System.Windows.Controls.TextBlock { Text = label, TextWrapping = System.Windows.TextWrapping.Wrap }, ToolTip = tip };
        c.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Bind(path, System.Windows.Data.UpdateSourceTrigger.PropertyChanged));
        p.Children.Add(c);
        return c;
    }
    /// <summary>
    /// The combo shows each Choice's Text and binds SelectedValue to its Value, so the source value
    /// must equal one of the Values for an item to show as selected.
    /// </summary>
    private System.Windows.Controls.ComboBox Choices(System.Windows.Controls.Panel p, string label, string path, Choice[] items, string? tip = null, double width = 190) {
        var c = new System.Windows.Controls.ComboBox { ItemsSource = items, DisplayMemberPath = "Text", SelectedValuePath = "Value" };
        c.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, Bind(path, System.Windows.Data.UpdateSourceTrigger.PropertyChanged));
        return Field(p, label, c, null, tip, width);
    }
    /// <summary>
    /// Binds Text instead of the selection, so typed entries that are not among items are accepted;
    /// the value is written when the combo loses focus.
    /// </summary>
    private System.Windows.Controls.ComboBox EditableCombo(System.Windows.Controls.Panel p, string label, string path, string[] items, string? tip = null) {
        var c = new System.Windows.Controls.ComboBox { ItemsSource = items, IsEditable = true };
        c.SetBinding(System.Windows.Controls.ComboBox.TextProperty, Bind(path, System.Windows.Data.UpdateSourceTrigger.LostFocus));
        return Field(p, label, c, null, tip, 190);
    }
    /// <summary>
    /// One radio card per Choice, stacked vertically; each card's IsChecked is bound two-way
    /// through EnumBoolConverter with that choice's Value as the parameter.
    /// </summary>
    private StackPanel OptionCards(System.Windows.Controls.Panel p, string path, Choice[] items) {
        var sp = new System.Windows.Controls.StackPanel();
        // Building the group name from the path keeps two card sets bound to different paths from
        // unchecking each other.
        var group = "opt_" + path;
        foreach (var c in items) {
            var inner = new System.Windows.Controls.StackPanel();
            inner.Children.Add(new System.Windows.Controls.TextBlock {
                Text = c.Text, FontWeight = System.Windows.FontWeights.SemiBold
            });
            // The hint line is optional; a Choice with a null Hint gets only its bold title.
            if (c.Hint != null) {
                inner.Children.Add(new System.Windows.Controls.TextBlock {
                    Text = c.Hint, Style = St("Muted"), Margin = new System.Windows.Thickness(0, 2, 0, 0)
                });
            }

            var rb = new System.Windows.Controls.RadioButton {
                Style = St("OptionCard"), Content = inner, GroupName = group
            };
            rb.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) {
                Mode = System.Windows.Data.BindingMode.TwoWay, Converter = new EnumBoolConverter(), ConverterParameter = c.Value,
                NotifyOnSourceUpdated = true, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            });
            sp.Children.Add(rb);
        }

        p.Children.Add(sp);
        return sp;
    }
    /// <summary>
    /// Horizontal segmented variant of OptionCards: segments show Text, carry Hint as a tooltip and
    /// use a "seg_" group prefix, so they never share a radio group with option cards on the same
    /// path.
    /// </summary>
    private System.Windows.Controls.Border Segmented(System.Windows.Controls.Panel p, string path, params Choice[] items) {
        var host = new System.Windows.Controls.Border {
            Style = St("SegmentHost"), Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var c in items) {
            var seg = new System.Windows.Controls.RadioButton {
                Style = St("Segment"), Content = c.Text, GroupName = "seg_" + path, ToolTip = c.Hint
            };
            seg.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) {
                Mode = System.Windows.Data.BindingMode.TwoWay, Converter = new EnumBoolConverter(), ConverterParameter = c.Value,
                NotifyOnSourceUpdated = true, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            });
            sp.Children.Add(seg);
        }

        host.Child = sp;
        p.Children.Add(host);
        return host;
    }
    /// <summary>
    /// Adds a collapsible Expander and returns the empty panel inside it, so callers add their
    /// advanced fields to the returned panel, not to p.
    /// </summary>
    private System.Windows.Controls.StackPanel Advanced(System.Windows.Controls.Panel p, string header) {
        var sp = new System.Windows.Controls.StackPanel();
        p.Children.Add(new System.Windows.Controls.Expander {
            Style = St("Advanced"), Header = header, Content = sp
        });
        return sp;
    }
    /// <summary>
    /// Without a glyph the content is just the text. With a glyph the icon is drawn in the Icons
    /// font, and the 7-unit gap to the text is applied only when text is non-empty, so an icon-only
    /// button (text "") gets no trailing space.
    /// </summary>
    private System.Windows.Controls.Button Btn(System.Windows.Controls.Panel p, string text, System.Windows.RoutedEventHandler h, string? style = null, string? glyph = null, string? tip = null) {
        object content = text;
        if (glyph != null) {
            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new System.Windows.Controls.TextBlock {
                Text = glyph, FontFamily = Icons, Margin = new System.Windows.Thickness(0, 1, text.Length > 0 ? 7 : 0, 0)
            });
            if (text.Length > 0) {
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = text });
            }

            content = sp;
        }

        var b = new System.Windows.Controls.Button {
            Content = content, ToolTip = tip, Margin = new System.Windows.Thickness(0, 0, 6, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        if (style != null) {
            b.Style = St(style);
        }

        b.Click += h;
        p.Children.Add(b);
        return b;
    }
    /// <summary>
    /// Labelled path field with a Browse button. The button is added first and docked right, so the
    /// text box, added last, fills the remaining width of the DockPanel.
    /// </summary>
    private System.Windows.Controls.TextBox PathBox(System.Windows.Controls.Panel p, string label, string path, bool save, string filter, string? tip = null) {
        p.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Style = St("Label"), Margin = new System.Windows.Thickness(0, 4, 0, 3) });
        var dock = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4), ToolTip = tip };
        var browse = new System.Windows.Controls.Button {
            Content = "Browse…", Margin = new System.Windows.Thickness(6, 0, 0, 0), Padding = new System.Windows.Thickness(9, 4, 9, 4)
        };
        System.Windows.Controls.DockPanel.SetDock(browse, System.Windows.Controls.Dock.Right);
        dock.Children.Add(browse);
        var tb = new System.Windows.Controls.TextBox();
        tb.SetBinding(System.Windows.Controls.TextBox.TextProperty, Bind(path, System.Windows.Data.UpdateSourceTrigger.LostFocus));
        dock.Children.Add(tb);
        browse.Click += (s, e) => {
            // save picks SaveFileDialog and otherwise OpenFileDialog; both take the same filter
            // string.
            FileDialog dlg = save ? new SaveFileDialog { Filter = filter } : new OpenFileDialog { Filter = filter };
            // Seeds the dialog with the folder and file name already typed. If the text cannot be
            // split as a path, the exception is swallowed and the dialog opens without them.
            try {
                if (!string.IsNullOrEmpty(tb.Text)) {
                    dlg.InitialDirectory = Path.GetDirectoryName(tb.Text);
                    dlg.FileName = Path.GetFileName(tb.Text);
                }
            } catch {
            }
            // ShowDialog returns bool?, so only an explicit true counts. Setting tb.Text does not
            // reach the source under the LostFocus trigger, which is why UpdateSource is called by
            // hand.
            if (dlg.ShowDialog(this) == true) {
                tb.Text = dlg.FileName;
                var be = tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                be?.UpdateSource();
            }
        };
        p.Children.Add(dock);
        return tb;
    }
    /// <summary>
    /// Maps "bad", "warn" and "good" to matching foreground and soft background brush keys; any
    /// other level, such as "info", falls back to InkSoft on SurfaceAlt.
    /// </summary>
    private static System.Windows.Controls.Border Pill(string text, string level) {
        var (fg, bg) = level == "bad" ? ("Bad", "BadSoft") : level == "warn" ? ("Warn", "WarnSoft") : level == "good" ? ("Good", "GoodSoft") : ("InkSoft", "SurfaceAlt");
        var pill = new System.Windows.Controls.Border {
            CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(9, 3, 9, 3), Margin = new System.Windows.Thickness(0, 0, 6, 6), Background = Th.B(bg)
        };
        pill.Child = new System.Windows.Controls.TextBlock { Text = text, Foreground = Th.B(fg), FontSize = 12D };
        return pill;
    }
    /// <summary>
    /// Read-only-shaped grid: no generated columns and no add/delete rows, so callers add their
    /// columns, typically made with Col.
    /// </summary>
    private System.Windows.Controls.DataGrid MakeGrid(System.Windows.Controls.Panel p, double maxHeight) {
        var g = new System.Windows.Controls.DataGrid {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, MaxHeight = maxHeight, Margin = new System.Windows.Thickness(0, 4, 0, 4)
        };
        p.Children.Add(g);
        return g;
    }
    /// <summary>
    /// Invariant culture keeps numbers in the same format on every locale, and null cells show as
    /// empty. Only editable columns get FiniteNumberRule; star makes a column take the remaining
    /// width instead of sizing to content.
    /// </summary>
    private static System.Windows.Controls.DataGridTextColumn Col(string header, string path, bool star = false, bool readOnly = true) {
        var b = new System.Windows.Data.Binding(path) { ConverterCulture = System.Globalization.CultureInfo.InvariantCulture, TargetNullValue = "" };
        if (!readOnly) {
            b.ValidationRules.Add(FiniteNumberRule.Instance);
        }

        return new System.Windows.Controls.DataGridTextColumn {
            Header = header, Binding = b, IsReadOnly = readOnly, Width = star ? new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) : System.Windows.Controls.DataGridLength.Auto
        };
    }
    /// <summary>
    /// Call order sets each step's index: 0 Model, 1 Scale, 2 Cuts, 3 Joints, 4 Print, 5 Export.
    /// ShowStep treats index 2 as the Cuts step, so reordering these calls changes that behaviour.
    /// All six contents are built here, before any step is shown.
    /// </summary>
    private void BuildSteps() {
        AddStep("Model", "\uE81E", "Project & objects", "Pick the objects to include. Select one to see it.", BuildModelStep());
        AddStep("Scale", "\uE740", "Scale", "Set the final size. Anything bigger than the printer gets cut.", BuildScaleStep());
        AddStep("Cuts", "\uE8C6", "Cuts", "Draw or trace a cut on the model, place straight or tilted planes, or let the planner place them.", BuildCutsStep());
        AddStep("Joints", "\uE71B", "Joints & seams", "How pieces line up, how tight they fit and how the glue seam looks.", BuildJointsStep());
        AddStep("Print", "\uE749", "Print setup", "Orientation, supports and the printer's build volume.", BuildPrintStep());
        AddStep("Export", "\uE896", "Build & export", "Write the Bambu Studio project, check it and export extras.", BuildExportStep());
    }
    /// <summary>
    /// idx is read before the Add, so it equals this step's position in both steps and navButtons.
    /// </summary>
    private void AddStep(string nav, string glyph, string title, string hint, System.Windows.FrameworkElement content) {
        var idx = steps.Count;
        steps.Add(System.Tuple.Create(title, hint, content));
        var inner = new System.Windows.Controls.StackPanel();
        inner.Children.Add(new System.Windows.Controls.TextBlock {
            Text = glyph, FontFamily = Icons, FontSize = 19, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        inner.Children.Add(new System.Windows.Controls.TextBlock {
            Text = nav, FontSize = 11.5, Margin = new System.Windows.Thickness(0, 5, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        var rb = new System.Windows.Controls.RadioButton {
            Style = St("NavItem"), Content = inner, GroupName = "nav", ToolTip = title
        };
        // The handler captures idx, so each nav button always shows its own step.
        rb.Checked += (s, e) => ShowStep(idx);
        navButtons.Add(rb);
        NavPanel.Children.Add(rb);
    }
    /// <summary>
    /// Switching to the step already shown does nothing. Otherwise CommitEdits runs first, so edits
    /// still pending in the outgoing step's controls reach the model before its content is
    /// detached.
    /// </summary>
    private void ShowStep(int i) {
        if (i == currentStep) {
            return;
        }

        CommitEdits();
        currentStep = i;
        // Draw and trace modes are switched off for every step except Cuts.
        if (i != 2) {
            SetDrawMode(false);
            SetTraceMode(false);
        }

        ShowRings();
        StepTitle.Text = steps[i].Item1;
        StepHint.Text = steps[i].Item2;
        StepHost.Content = steps[i].Item3;
        // Selecting the nav button raises Checked and calls ShowStep again. currentStep is already
        // i at that point, so the nested call returns at once; this lets ShowStep be called from
        // code as well as from a click.
        if (navButtons[i].IsChecked != true) {
            navButtons[i].IsChecked = true;
        }

        StepScroll.ScrollToTop();
        // Entering Cuts with a workspace open turns the ViewModel toggle on if it is not already
        // on.
        if (i == 2 && ws != null) {
            if (ViewModel.IsChecked != true) {
                ViewModel.IsChecked = true;
            }
        }
    }
    private System.Windows.FrameworkElement BuildModelStep() {
        var sp = new System.Windows.Controls.StackPanel();
        projectPanel = Card(sp, "Project", null);
        var objectsCard = Card(sp, "Objects", "Check what to include; select an object to view it and edit its cuts.");
        objectsList = new System.Windows.Controls.ListBox {
            Style = St("PlainList"), ItemsSource = objectRows, MaxHeight = 470
        };
        // Each row shows an Include checkbox bound two-way, Name and SizeText, and a status badge
        // that takes its text and colours from Status, StatusBg and StatusFg.
        objectsList.ItemTemplate = ParseTemplate("<Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions><CheckBox IsChecked=\"{Binding Include, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}\" VerticalAlignment=\"Center\" Margin=\"0,0,9,0\"/><StackPanel Grid.Column=\"1\"><TextBlock Text=\"{Binding Name}\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\"/><TextBlock Text=\"{Binding SizeText}\" FontSize=\"11.5\" Foreground=\"#7C8594\"/></StackPanel><Border Grid.Column=\"2\" CornerRadius=\"9\" Padding=\"8,2\" Margin=\"8,0,0,0\" Background=\"{Binding StatusBg}\" VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Status}\" FontSize=\"11.5\" Foreground=\"{Binding StatusFg}\"/></Border></Grid>");
        objectsList.SelectionChanged += (s, e) => {
            // suppressSelection lets code change the selected item without triggering
            // SelectObject.
            if (!suppressSelection) {
                SelectObject(objectsList.SelectedItem as ObjectRow, 0, true);
            }
        };
        objectsCard.Children.Add(objectsList);
        var buttons = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        Btn(buttons, "Include all", (s, e) => SetAllIncluded(true), "Chip");
        Btn(buttons, "Include none", (s, e) => SetAllIncluded(false), "Chip");
        objectsCard.Children.Add(buttons);
        return sp;
    }
    /// <summary>
    /// Name for display: with no origin record or no models it uses the project's file name; with
    /// several models it uses ModelImport.DisplayName; with exactly one it uses that model's file
    /// name, so a project imported from one model file shows the model's name.
    /// </summary>
    private static string ShownName(string projectPath) {
        var origin = Cytaren.Ops.ModelImport.Origin(projectPath);
        if (origin == null || origin.Models.Count == 0) {
            return Path.GetFileName(projectPath);
        }

        if (origin.Models.Count != 1) {
            return Cytaren.Ops.ModelImport.DisplayName(origin);
        }

        return Path.GetFileName(origin.Models[0]);
    }
    /// <summary>
    /// Folder of the first source model when an origin exists, otherwise the project's folder; an
    /// ArgumentException on the model path falls back to the project's folder.
    /// </summary>
    private static string? ShownFolder(string projectPath) {
        var origin = Cytaren.Ops.ModelImport.Origin(projectPath);
        try {
            return origin != null && origin.Models.Count > 0 ? Path.GetDirectoryName(origin.Models[0]) : Path.GetDirectoryName(projectPath);
        } catch (System.ArgumentException) {
            return Path.GetDirectoryName(projectPath);
        }
    }
    private void UpdateProjectCard() {
        if (projectPanel == null) {
            return;
        }

        // Keeps the first child and removes everything after it, so each call rebuilds the card
        // rather than adding more lines.
        while (projectPanel.Children.Count > 1) {
            projectPanel.Children.RemoveAt(1);
        }

        if (ws == null) {
            Hint(projectPanel, "Nothing open. Open a Bambu Studio project (.3mf), a model (STL, OBJ, 3MF, GLB, PLY, OFF), or a saved job to continue earlier work.", 0);
        } else {
            projectPanel.Children.Add(new System.Windows.Controls.TextBlock {
                Text = ShownName(ws.SourcePath), FontWeight = System.Windows.FontWeights.SemiBold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            // showcase hides the folder line here, and also the Recent list below.
            if (!showcase) {
                projectPanel.Children.Add(new System.Windows.Controls.TextBlock {
                    Text = ShownFolder(ws.SourcePath), Style = St("Muted"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextWrapping = System.Windows.TextWrapping.NoWrap
                });
            }

            // Summary such as "P · 4 objects, 3 included", where P is the printer preset or
            // "unknown printer" when the preset is empty; the counts are taken from objectRows at
            // the time of the call.
            projectPanel.Children.Add(new System.Windows.Controls.TextBlock {
                Margin = new System.Windows.Thickness(0, 6, 0, 0), Style = St("Label"),
                Text = string.Format(IC, "{0} · {1} objects, {2} included", string.IsNullOrEmpty(ws.Printer.Preset) ? "unknown printer" : ws.Printer.Preset, objectRows.Count, objectRows.Count(r => r.Include))
            });
            // A workspace without printer settings gets a warning explaining where the settings
            // must come from before export.
            if (!ws.Printer.HasSettings) {
                projectPanel.Children.Add(new System.Windows.Controls.TextBlock {
                    Margin = new System.Windows.Thickness(0, 6, 0, 0), Foreground = Th.B("Warn"), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12,
                    Text = "Not saved by Bambu Studio, so it has no print settings. Pick the printer on the Print step, and on the Export step a Bambu Studio project to take the settings from - or save this file from Bambu Studio first."
                });
            }
        }

        var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        // Open is styled Primary only when nothing is open; Save job is offered only when a
        // workspace exists.
        Btn(actions, "Open…", OpenProject_Click, ws == null ? "Primary" : null, "\uE838", "Open a Bambu Studio project or a model file (STL, OBJ, 3MF, GLB, PLY, OFF)");
        Btn(actions, "Open job…", OpenJob_Click);
        if (ws != null) {
            Btn(actions, "Save job…", (s, e) => SaveJob());
        }

        projectPanel.Children.Add(actions);
        // Lists up to five recent entries, skipping those whose file no longer exists.
        var recentFiles = recent.Where(File.Exists).Take(5).ToList();
        if (recentFiles.Count > 0 && !showcase) {
            projectPanel.Children.Add(new System.Windows.Controls.TextBlock {
                Text = "Recent", Style = St("Muted"), Margin = new System.Windows.Thickness(0, 6, 0, 2)
            });
            foreach (var file in recentFiles) {
                var link = new System.Windows.Controls.Button {
                    Style = St("Ghost"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Padding = new System.Windows.Thickness(4, 3, 4, 3), ToolTip = file,
                    Content = new System.Windows.Controls.TextBlock {
                        Text = ShownName(file), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Foreground = Th.B("Accent")
                    }
                };
                link.Click += async (s, e) => {
                    // A .json entry is opened as a saved job; any other extension is opened as a
                    // project or model.
                    if (file.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)) {
                        await OpenJobPath(file, true);
                    } else {
                        await OpenProjectPath(file, true, false);
                    }
                };
                projectPanel.Children.Add(link);
            }
        }
    }
    /// <summary>
    /// Sets Include on each row's Plan and not through the row, so the rows are refreshed next;
    /// Items.Refresh then re-creates the list items so the checkboxes and badges show the new
    /// state. Checkpoint records the change under "include-all", and the project card is rebuilt so
    /// its included count matches.
    /// </summary>
    private void SetAllIncluded(bool on) {
        foreach (var row in objectRows) {
            row.Plan.Include = on;
        }

        RefreshAll();
        foreach (var row in objectRows) {
            row.Refresh(ws, job);
        }

        objectsList.Items.Refresh();
        Checkpoint("include-all");
        UpdateProjectCard();
    }
}
