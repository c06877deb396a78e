/*
 * Lets a user place, move and remove connector pins on each cut face of one object. Each face is
 * wrapped in a FaceState that holds a working pin list, a by-hand flag, per-pin problems and an
 * undo stack, and FaceView draws the current face and converts between screen pixels and face
 * coordinates. The mouse and key handlers change the current face, and each edit first pushes a
 * copy through Remember, then ends in Changed, which re-checks the pins, relabels the face list
 * and redraws. After Ask returns, ApplyTo writes only the faces whose pins or mode differ from how
 * they opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cytaren.Ops;
using static Cytaren.Ops.Features;

namespace ScaleCut.App;

/// <summary>
/// Connectors placed by hand. Each cut face of one object (MateFaces.For) is drawn flat with the connectors
/// a run would give it; a click adds one, a drag moves one, a right-click or Delete takes one away. A face
/// that is changed keeps exactly what is set (MateFaces.Fix), the others stay automatic.
/// </summary>
public sealed class ConnectorWindow : Window
{
    /// <summary>One face as the window holds it.</summary>
    public sealed class FaceState
    {
        public MateFace Face;
        /// <summary>
        /// The working pins; Undo, RemoveAll and BackToAutomatic replace the whole list, while
        /// drags, nudges and resizes edit pins in place.
        /// </summary>
        public List<LockedPin> Pins;
        public bool ByHand;
        /// <summary>
        /// One entry per pin, null where that pin fits; only Check recomputes it, so every edit
        /// reaches Check, directly or through Changed, before this is read again.
        /// </summary>
        public List<string> Problems = new();
        /// <summary>
        /// Per-face snapshots taken before each edit, so undoing on one face never touches another.
        /// </summary>
        internal readonly Stack<(List<LockedPin> Pins, bool ByHand)> History = new();
        /// <summary>
        /// A copy of the pins as the window opened, which Changed compares against.
        /// </summary>
        internal List<LockedPin> StartPins;
        internal bool StartByHand;
        public int Bad => Problems.Count(p => p != null);
        /// <summary>
        /// Compares the mode and every pin's U, V and Size in order, so a face that is edited and
        /// then edited back counts as unchanged and is not written.
        /// </summary>
        public bool Changed => ByHand != StartByHand || !Same(Pins, StartPins);
        internal void Check() => Problems = Face.Problems(Pins);
    }

    /// <summary>The face drawn flat: outlines of both pieces, the connectors, and the ring under the mouse.</summary>
    public sealed class FaceView : FrameworkElement
    {
        /// <summary>
        /// Null until ShowFace sets it; OnRender then paints only the blank background.
        /// </summary>
        public FaceState State;
        public int Selected = -1;
        public double[] Hover;            // face coordinates of the preview ring
        public string HoverSize;
        public double Zoom;               // pixels per face unit
        double ox, oy;                    // the face's Box corner at (ox, oy) on screen, v upwards

        /// <summary>
        /// u runs right from Box[0] and v runs up from Box[1], so screen y subtracts. For example,
        /// with Box [0,0,100,50] in a 548×348 view, Fit gives Zoom 5, ox 24 and oy 299, so (0,0)
        /// lands at (24,299) and (100,50) at (524,49).
        /// </summary>
        public Point ToScreen(double u, double v) { Fit(); return new(ox + (u - State.Face.Box[0]) * Zoom, oy - (v - State.Face.Box[1]) * Zoom); }

        /// <summary>The face point under p; within half a pixel of a spot of the FreeSpots grid it is that spot exactly.</summary>
        public double[] ToFace(Point p)
        {
            Fit();
            var b = State.Face.Box;
            double u = b[0] + (p.X - ox) / Zoom, v = b[1] + (oy - p.Y) / Zoom, step = Step(State.Face);
            // Finds the centre of the grid cell holding the point, using the same centres
            // FreeSpots uses, b + (k + 0.5)·step. With step 1 and u − b[0] = 3.2, Round(2.7) = 3
            // gives the centre at 3.5.
            double su = b[0] + (Math.Round((u - b[0]) / step - 0.5) + 0.5) * step, sv = b[1] + (Math.Round((v - b[1]) / step - 0.5) + 0.5) * step;
            // The snap happens only within half a pixel of the drawn centre, so a press at a
            // spot's screen position yields that FreeSpots spot exactly, while presses elsewhere
            // stay free.
            return (ToScreen(su, sv) - p).Length <= 0.5 ? new[] { su, sv } : new[] { u, v };
        }

        // The whole face box fits the view with a margin, v upwards.
        void Fit()
        {
            var b = State.Face.Box;
            const double pad = 24;
            // The smaller of the two axis scales after a 24 px pad on each side, so the whole box
            // fits. The 1e-9 floors keep a zero-sized box from dividing by zero and keep the zoom
            // positive in a tiny view.
            Zoom = Math.Max(1e-9, Math.Min((ActualWidth - 2 * pad) / Math.Max(1e-9, b[2] - b[0]), (ActualHeight - 2 * pad) / Math.Max(1e-9, b[3] - b[1])));
            ox = (ActualWidth - (b[2] - b[0]) * Zoom) / 2;
            oy = (ActualHeight + (b[3] - b[1]) * Zoom) / 2;
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (State == null) return;
            Fit();
            // Where both pieces have the face is where the two fills overlap.
            DrawLoops(dc, State.Face.OutlineNeg, Color.FromArgb(70, 37, 99, 235));
            DrawLoops(dc, State.Face.OutlinePos, Color.FromArgb(70, 249, 115, 22));
            double s = State.Face.S;
            for (int i = 0; i < State.Pins.Count; i++)
            {
                var p = State.Pins[i];
                var z = State.Face.SizeNamed(p.Size);
                // RadiusMm / S converts millimetres into face units, because S is the millimetres
                // per face unit (Describe multiplies U by S to print mm). Zoom then converts to
                // pixels, with 3 px as the minimum and 1 mm used for an unknown size. For example,
                // 2 mm with S 0.5 and Zoom 5 gives 20 px.
                double r = Math.Max(3, (z == null ? 1 : z.RadiusMm) / s * Zoom);
                // Guarded by the count because Problems is only as long as it was at the last
                // Check.
                bool bad = i < State.Problems.Count && State.Problems[i] != null;
                // Red marks a pin that does not fit, green a face placed by hand, and grey an
                // automatic face.
                var fill = new SolidColorBrush(bad ? Color.FromRgb(220, 38, 38) : State.ByHand ? Color.FromRgb(22, 163, 74) : Color.FromRgb(100, 116, 139));
                dc.DrawEllipse(fill, new Pen(i == Selected ? Brushes.Black : Brushes.White, i == Selected ? 3 : 1.5), ToScreen(p.U, p.V), r, r);
            }
            // HoverSize is null when no size fits under the mouse, and then no ring is drawn.
            if (Hover != null && State.Face.SizeNamed(HoverSize) is { } hz)
            {
                double r = Math.Max(3, hz.RadiusMm / s * Zoom);
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(22, 163, 74)), 1.5) { DashStyle = DashStyles.Dash }, ToScreen(Hover[0], Hover[1]), r, r);
            }
        }

        void DrawLoops(DrawingContext dc, List<double[][]> loops, Color col)
        {
            // EvenOdd leaves the inner loops of an outline, the holes, unfilled.
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var gc = g.Open())
                foreach (var loop in loops)
                {
                    // A loop with fewer than three points encloses nothing and is skipped.
                    if (loop.Length < 3) continue;
                    gc.BeginFigure(ToScreen(loop[0][0], loop[0][1]), true, true);
                    for (int i = 1; i < loop.Length; i++) gc.LineTo(ToScreen(loop[i][0], loop[i][1]), true, false);
                }
            g.Freeze();
            // The outline uses the fill's colour at a stronger alpha, so each piece's edge stays
            // visible where the two fills overlap.
            dc.DrawGeometry(new SolidColorBrush(col), new Pen(new SolidColorBrush(Color.FromArgb(200, col.R, col.G, col.B)), 1), g);
        }
    }

    /// <summary>
    /// A nudge in millimetres; KeyPressed divides it by the face's S to turn it into face units.
    /// </summary>
    const double NudgeMm = 0.5;
    const double GrabPx = 4;              // a press this close to a connector's rim still takes it

    public bool Quiet;                    // for self-tests: no message boxes
    public readonly List<FaceState> Faces;
    public readonly FaceView Canvas = new() { ClipToBounds = true, Focusable = true };
    public FaceState Current => Canvas.State;
    public int Selected => Canvas.Selected;
    public string InfoText => info.Text;

    readonly ListBox faceList = new() { MinWidth = 220 };
    readonly TextBlock info = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    readonly ComboBox sizeCombo = new() { Margin = new Thickness(0, 0, 0, 8) };
    string chosenSize;                    // null: each new connector gets the largest size its spot takes
    /// <summary>
    /// Index of the pin being dragged, or -1 when there is none.
    /// </summary>
    int dragging = -1;
    /// <summary>
    /// A copy of the dragged pin's position at the press, restored when Release rejects the drop.
    /// </summary>
    LockedPin dragFrom;
    /// <summary>
    /// settingSize is true while code rewrites the size combo, so its SelectionChanged handler does
    /// not call ChooseSize back.
    /// </summary>
    bool moved, modal, settingSize;

    public ConnectorWindow(Window owner, string objectName, List<MateFace> faces)
    {
        Faces = faces.Select(f =>
        {
            // A face starts by hand when it already has Locked pins. StartPins is a separate copy,
            // so later in-place edits to Pins cannot alter the start state.
            var st = new FaceState { Face = f, Pins = f.Current, ByHand = f.Locked != null };
            st.StartPins = Copy(st.Pins); st.StartByHand = st.ByHand;
            st.Check();
            return st;
        }).ToList();
        Title = "Place connectors - " + Names.Short(objectName);
        Width = 1100; Height = 720;
        if (owner != null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; Icon = owner.Icon; }

        var root = new DockPanel { Margin = new Thickness(10) };
        var side = new StackPanel { Width = 260, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(side, Dock.Right);
        DockPanel.SetDock(faceList, Dock.Left);
        root.Children.Add(side);
        root.Children.Add(faceList);
        // Added last, so the DockPanel gives the canvas all the space left between the two side
        // panels.
        root.Children.Add(new Border { Child = Canvas, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(10, 0, 0, 0) });
        Content = root;

        foreach (var st in Faces) faceList.Items.Add(st.Face.Title);
        // The index is -1 while the list has no selection, and that case is ignored.
        faceList.SelectionChanged += (_, _) => { if (faceList.SelectedIndex >= 0) ShowFace(faceList.SelectedIndex); };

        side.Children.Add(new TextBlock { Text = "Size of a new connector", Margin = new Thickness(0, 0, 0, 4) });
        side.Children.Add(sizeCombo);
        sizeCombo.SelectionChanged += (_, _) => { if (!settingSize) ChooseSize((sizeCombo.SelectedItem as ComboBoxItem)?.Tag as string); };
        side.Children.Add(info);
        side.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 8),
            Text = "Click to add a connector, drag to move it, right-click or Delete to remove it, arrow keys to nudge it. Ctrl+Z undoes." });
        void AddButton(string text, Action act)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(8, 4, 8, 4) };
            b.Click += (_, _) => act();
            side.Children.Add(b);
        }
        // Wrapped in a lambda because Undo returns a bool and the button needs an Action.
        AddButton("Undo", () => Undo());
        AddButton("Remove all on this face", RemoveAll);
        AddButton("Back to automatic", BackToAutomatic);
        AddButton("Done", Accept);
        AddButton("Cancel", Close);

        // The mouse is captured so a drag keeps following the pointer outside the canvas. Shift
        // skips the hit test, so a press always adds a new pin, even on top of an existing one.
        Canvas.MouseLeftButtonDown += (_, e) => { Canvas.Focus(); Canvas.CaptureMouse(); Press(e.GetPosition(Canvas), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); };
        Canvas.MouseMove += (_, e) => Move(e.GetPosition(Canvas), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        Canvas.MouseLeftButtonUp += (_, _) => { Canvas.ReleaseMouseCapture(); Release(); };
        Canvas.MouseRightButtonDown += (_, e) => RightPress(e.GetPosition(Canvas));
        Canvas.MouseRightButtonUp += (_, _) => RightRelease();
        // Handled at window level, before the focused control sees the key. Ctrl+Z always undoes,
        // and other keys are left alone while a TextBox has focus so typing still works.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { Undo(); e.Handled = true; }
            else if (!(e.OriginalSource is TextBox) && KeyPressed(e.Key)) e.Handled = true;
        };
        Closing += (_, e) =>
        {
            // The confirmation appears only for a modal window closed without Done, outside
            // self-tests, and with at least one changed face. Answering Cancel keeps the window
            // open.
            if (modal && DialogResult != true && !Quiet && Faces.Any(f => f.Changed)
                && MessageBox.Show(this, "Close without keeping the connectors you placed?", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                e.Cancel = true;
        };
        if (Faces.Count > 0) ShowFace(0);
    }

    /// <summary>Shows the window; true when Done was pressed.</summary>
    public bool Ask()
    {
        // Makes Accept end the dialog through DialogResult and turns on the close confirmation.
        modal = true;
        return ShowDialog() == true;
    }

    public void Accept()
    {
        // DialogResult can only be set on a window shown with ShowDialog, so a window that is not
        // modal is just closed.
        if (modal) DialogResult = true;
        else Close();
    }

    /// <summary>Writes every changed face into the object's plan: by hand keeps its pins, automatic drops them. Returns how many faces changed.</summary>
    public int ApplyTo(ObjectPlan plan)
    {
        int n = 0;
        foreach (var st in Faces.Where(f => f.Changed))
        {
            // A face by hand passes its pins, even an empty list. An automatic face passes null.
            MateFaces.Fix(plan, st.Face, st.ByHand ? st.Pins : null);
            n++;
        }
        return n;
    }

    public void ShowFace(int i)
    {
        // The drag index, selection and hover belong to the previous face's pins, so they are
        // cleared.
        dragging = -1;
        Canvas.State = Faces[i];
        Canvas.Selected = -1;
        Canvas.Hover = null;
        // When the change comes from code, this selects the face's row. The list's handler then
        // calls back with the same index, where this check stops the recursion.
        if (faceList.SelectedIndex != i) faceList.SelectedIndex = i;
        settingSize = true;
        sizeCombo.Items.Clear();
        sizeCombo.Items.Add(new ComboBoxItem { Content = "Largest that fits", Tag = null });
        foreach (var z in Current.Face.Sizes) sizeCombo.Items.Add(new ComboBoxItem { Content = z.Label, Tag = z.Name });
        // Item 0 is "Largest that fits" with a null tag, so the index is FindIndex + 1. A
        // chosenSize this face lacks gives -1 + 1 = 0, which shows Largest, and the handler stays
        // muted through settingSize.
        sizeCombo.SelectedIndex = Math.Max(0, Current.Face.Sizes.FindIndex(z => z.Name == chosenSize) + 1);
        settingSize = false;
        Say(Describe());
        Canvas.InvalidateVisual();
        // Forces layout so that ActualWidth and ActualHeight, which Fit reads, are current for
        // coordinate calls made right after.
        Canvas.UpdateLayout();
    }

    /// <summary>Spots on a grid over the face where another connector of this size fits beside the others.</summary>
    public static List<double[]> FreeSpots(MateFace face, string size, IEnumerable<LockedPin> pins)
    {
        var others = pins.ToList();
        var b = face.Box;
        double step = Step(face);
        var spots = new List<double[]>();
        for (int j = 0; b[1] + (j + 0.5) * step < b[3]; j++)
            for (int i = 0; b[0] + (i + 0.5) * step < b[2]; i++)
            {
                double u = b[0] + (i + 0.5) * step, v = b[1] + (j + 0.5) * step;
                if (face.Why(u, v, size, others, out _) == null) spots.Add(new[] { u, v });
            }
        return spots;
    }

    // The spot grid: every millimetre, or 60 spots across a big face.
    static double Step(MateFace face) => Math.Max(1.0 / face.S, Math.Max(face.Box[2] - face.Box[0], face.Box[3] - face.Box[1]) / 60);

    public void Press(Point at, bool shift)
    {
        if (Current == null) return;
        var p = Canvas.ToFace(at);
        int hit = shift ? -1 : PinAt(at);
        if (hit >= 0)
        {
            Canvas.Selected = dragging = hit;
            dragFrom = Copy(Current.Pins[hit]);
            moved = false;
            // The snapshot is pushed when the drag starts, so one undo restores the pre-drag
            // position. Release pops it again if the pin did not move or the drop was rejected.
            Remember();
            Say(Describe());
            Canvas.InvalidateVisual();
            return;
        }
        string why = null;
        // A chosen size is used if one is set; otherwise the largest size that fits at the point,
        // in which case LargestAt can set a reason when nothing fits.
        var z = chosenSize != null ? Current.Face.SizeNamed(chosenSize) : Current.Face.LargestAt(p[0], p[1], Current.Pins, out why);
        // With a size in hand, Why rechecks that exact spot, and its answer replaces any reason
        // LargestAt gave. Without a size, LargestAt's reason is kept, or the no-sizes message is
        // used.
        if (z != null) why = Current.Face.Why(p[0], p[1], z.Name, Current.Pins, out _);
        else why ??= "This job has no connector sizes.";
        if (why != null) { Say(why); return; }
        Remember();
        // The new pin is appended and selected. Changed then rechecks and redraws.
        Current.Pins.Add(new LockedPin { U = p[0], V = p[1], Size = z.Name });
        Current.ByHand = true;
        Canvas.Selected = Current.Pins.Count - 1;
        Changed();
    }

    public void Move(Point at, bool shift)
    {
        if (Current == null) return;
        var p = Canvas.ToFace(at);
        if (dragging >= 0)
        {
            var pin = Current.Pins[dragging];
            // While dragging, the pin follows the pointer even into spots where it does not fit.
            // Problems are shown live, and only Release decides whether the drop stays.
            pin.U = p[0]; pin.V = p[1];
            moved = true;
            Current.Check();
            Say(Current.Problems[dragging] ?? Describe());
        }
        else
        {
            // No preview is shown over an existing pin, because a press there grabs the pin
            // instead of adding one.
            Canvas.Hover = PinAt(at) >= 0 ? null : p;
            Canvas.HoverSize = chosenSize ?? Current.Face.LargestAt(p[0], p[1], Current.Pins, out _)?.Name;
        }
        Canvas.InvalidateVisual();
    }

    public void Release()
    {
        if (dragging < 0) return;
        int i = dragging;
        dragging = -1;
        var pin = Current.Pins[i];
        // A press without movement only selected the pin, so the snapshot from Press is dropped to
        // keep the undo history free of empty steps.
        if (!moved) { Current.History.Pop(); return; }
        // The pin is checked against the other pins only, so it does not collide with itself.
        string why = Current.Face.Why(pin.U, pin.V, pin.Size, Current.Pins.Where((_, j) => j != i), out _);
        if (why != null)
        {
            pin.U = dragFrom.U; pin.V = dragFrom.V;
            Current.History.Pop();
            // Check is run again because Move left Problems computed for the rejected position.
            Current.Check();
            Say(why + " It is back where it was.");
            Canvas.InvalidateVisual();
            return;
        }
        Current.ByHand = true;
        Changed();
    }

    /// <summary>
    /// Selects the pin under the pointer, or clears the selection. RightRelease then removes it, so
    /// a right-click on empty space removes nothing.
    /// </summary>
    public void RightPress(Point at) => Canvas.Selected = PinAt(at);

    public void RightRelease()
    {
        if (Canvas.Selected >= 0) RemoveAt(Canvas.Selected);
    }

    /// <summary>Takes back the last change on this face; false when there is none.</summary>
    public bool Undo()
    {
        if (Current == null || Current.History.Count == 0) return false;
        var (pins, byHand) = Current.History.Pop();
        // The popped list is already a copy taken by Remember, so it becomes the working list
        // directly. The selection is cleared because its index may not exist in the restored list.
        Current.Pins = pins;
        Current.ByHand = byHand;
        Canvas.Selected = -1;
        Changed();
        return true;
    }

    /// <summary>Arrows nudge the selected connector, Delete removes it. True when the key was used.</summary>
    public bool KeyPressed(Key key)
    {
        if (Current == null) return false;
        if (key is Key.Delete or Key.Back)
        {
            // Without a selection, Delete is reported unused and passes on to other controls.
            if (Canvas.Selected < 0) return false;
            RemoveAt(Canvas.Selected);
            return true;
        }
        // v points up on screen, so Up is +1 and Down is -1.
        double du = key == Key.Right ? 1 : key == Key.Left ? -1 : 0, dv = key == Key.Up ? 1 : key == Key.Down ? -1 : 0;
        if (du == 0 && dv == 0) return false;
        // Arrows count as used even with nothing selected, so they are marked handled and do not
        // move focus in the lists.
        if (Canvas.Selected < 0) return true;
        int i = Canvas.Selected;
        var pin = Current.Pins[i];
        // For example, with S 0.5 mm per unit, one press moves 0.5 / 0.5 = 1 face unit.
        double u = pin.U + du * NudgeMm / Current.Face.S, v = pin.V + dv * NudgeMm / Current.Face.S;
        string why = Current.Face.Why(u, v, pin.Size, Current.Pins.Where((_, j) => j != i), out _);
        // A rejected nudge leaves the pin in place and pushes nothing onto the history.
        if (why != null) { Say(why); return true; }
        Remember();
        pin.U = u; pin.V = v;
        Current.ByHand = true;
        Changed();
        return true;
    }

    /// <summary>The size for new connectors, and for the selected one; null gives each spot the largest it takes.</summary>
    public void ChooseSize(string name)
    {
        chosenSize = name;
        // A named size also resizes the selected pin as an undoable by-hand edit. Null only
        // changes what new pins get.
        if (name != null && Current != null && Canvas.Selected >= 0 && Current.Pins[Canvas.Selected].Size != name)
        {
            Remember();
            Current.Pins[Canvas.Selected].Size = name;
            Current.ByHand = true;
            Changed();
        }
        settingSize = true;
        // Re-syncs the combo when called from code, with settingSize set because changing
        // SelectedIndex fires the handler that calls this method.
        if (Current != null) sizeCombo.SelectedIndex = Math.Max(0, Current.Face.Sizes.FindIndex(z => z.Name == name) + 1);
        settingSize = false;
    }

    public void RemoveAll()
    {
        if (Current == null) return;
        Remember();
        // An empty list by hand is kept as an explicit face with no connectors, unlike Back to
        // automatic.
        Current.Pins = new List<LockedPin>();
        Current.ByHand = true;
        Canvas.Selected = -1;
        Changed();
    }

    public void BackToAutomatic()
    {
        if (Current == null) return;
        Remember();
        // The automatic pins are copied so that edits never change Face.Auto. With ByHand false,
        // ApplyTo writes null for this face.
        Current.Pins = Copy(Current.Face.Auto);
        Current.ByHand = false;
        Canvas.Selected = -1;
        Changed();
    }

    void RemoveAt(int i)
    {
        Remember();
        Current.Pins.RemoveAt(i);
        Current.ByHand = true;
        Canvas.Selected = -1;
        Changed();
    }

    int PinAt(Point at)
    {
        // Searches from the last pin back, because later pins are drawn on top and so win where
        // pins overlap. The hit radius is the drawn radius plus GrabPx.
        for (int i = Current.Pins.Count - 1; i >= 0; i--)
        {
            var z = Current.Face.SizeNamed(Current.Pins[i].Size);
            double r = Math.Max(3, (z == null ? 1 : z.RadiusMm) / Current.Face.S * Canvas.Zoom) + GrabPx;
            if ((Canvas.ToScreen(Current.Pins[i].U, Current.Pins[i].V) - at).Length <= r) return i;
        }
        return -1;
    }

    /// <summary>
    /// A deep copy, since drags, nudges and resizes change pins in place and would otherwise alter
    /// the snapshot.
    /// </summary>
    void Remember() => Current.History.Push((Copy(Current.Pins), Current.ByHand));

    void Changed()
    {
        Current.Check();
        // The row is found by reference and relabelled, so the list shows which faces are by hand.
        faceList.Items[Faces.IndexOf(Current)] = Current.Face.Title + (Current.ByHand ? "  (by hand)" : "");
        Say(Describe());
        Canvas.InvalidateVisual();
    }

    /// <summary>
    /// A selected pin shows its size, its position in mm (face units × S, so U 20 with S 0.5 prints
    /// 10) and its problem. Without a selection, the text summarises the face.
    /// </summary>
    string Describe()
    {
        if (Current == null) return "";
        int i = Canvas.Selected;
        if (i >= 0 && i < Current.Pins.Count)
        {
            var pin = Current.Pins[i];
            var z = Current.Face.SizeNamed(pin.Size);
            return (z == null ? pin.Size : z.Label) + string.Format(CultureInfo.InvariantCulture, " at {0:0.#}, {1:0.#} mm. ", pin.U * Current.Face.S, pin.V * Current.Face.S)
                + (Current.Problems[i] ?? "It fits.");
        }
        return string.Format(CultureInfo.InvariantCulture, "{0}: {1} connector(s), {2}. {3:0} mm² of cut face.", Current.Face.Title, Current.Pins.Count,
            Current.ByHand ? "placed by hand" : "automatic", Current.Face.AreaMm2)
            + (Current.Bad > 0 ? " " + Current.Bad + " do not fit." : "");
    }

    void Say(string text) => info.Text = text ?? "";

    static LockedPin Copy(LockedPin p) => new() { U = p.U, V = p.V, Size = p.Size };
    static List<LockedPin> Copy(IEnumerable<LockedPin> pins) => pins.Select(Copy).ToList();
    /// <summary>
    /// Exact, order-sensitive comparison, so the same pins in another order count as a change.
    /// </summary>
    static bool Same(List<LockedPin> a, List<LockedPin> b) =>
        a.Select(p => (p.U, p.V, p.Size)).SequenceEqual(b.Select(p => (p.U, p.V, p.Size)));
}
