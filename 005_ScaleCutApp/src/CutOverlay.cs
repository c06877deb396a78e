using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ScaleCut.App;

/// <summary>The camera, mapped from clip-space to pixels. Built once per render; project points by hand.</summary>
public struct ViewRay {
    Point3D pos;
    Vector3D look, right, up;
    double tanHalf, w, h;

    public ViewRay(PerspectiveCamera cam, double width, double height) {
        pos = cam.Position;
        w = width;
        h = height;
        look = cam.LookDirection;
        look.Normalize();
        // UpDirection must not be parallel to LookDirection, or right has no length to normalise.
        right = Vector3D.CrossProduct(look, cam.UpDirection);
        right.Normalize();
        // Unit length without normalising, since right and look are unit and perpendicular.
        up = Vector3D.CrossProduct(right, look);
        tanHalf = Math.Tan(cam.FieldOfView * Math.PI / 360.0);  // vertical FOV, half, in radians
    }

    public Point3D Eye => pos;

    public Vector3D Look => look;

    public bool Project(Point3D p, out Point screen, out double depth) {
        var d = p - pos;
        depth = Vector3D.DotProduct(d, look);
        // Points behind or almost at the eye have no screen position; every caller skips them.
        if (depth < 1e-3) { screen = default; return false; }
        // tanHalf spans the half width and tanHalf*h/w the half height. With w=800, h=600,
        // tanHalf=1 and depth 10, a point 10 to the right lands at x=800, and one 7.5 up lands at
        // y=0.
        double x = Vector3D.DotProduct(d, right) / (depth * tanHalf);
        double y = Vector3D.DotProduct(d, up) / (depth * tanHalf * h / w);
        screen = new Point((x + 1) * w / 2, (1 - y) * h / 2);
        return true;
    }

    /// <summary>
    /// World length of one pixel at this depth: depth 10, tanHalf 1, w 800 give 0.025.
    /// </summary>
    public double PixelSize(double depth) => 2 * depth * tanHalf / w;

    /// <summary>The line through a screen pixel, origin at the eye.</summary>
    public Vector3D Through(Point s) {
        // The direction reaches depth 1 along look and is not normalised.
        double x = 2 * s.X / w - 1, y = 1 - 2 * s.Y / h;
        return look + right * (x * tanHalf) + up * (y * tanHalf * h / w);
    }

    /// <summary>Screen direction (x right, y down) expressed as a world direction in the view plane.</summary>
    public Vector3D Across(Vector dir) {
        var a = right * dir.X - up * dir.Y;      // up grows upward on screen, screen y grows down
        a.Normalize();
        return a;
    }
}

/// <summary>One laid-off cut, handed to the overlay to draw.</summary>
public sealed class RingView {
    public int Index;
    public Point3D[][] Loops;             // polylines in world space, each drawn closed
    public Point3D Center;
    public bool Cut, Blocked, Suggested;
}

/// <summary>The line being drawn, handed to the overlay to draw.</summary>
public sealed class TraceView {
    public Point3D[] Line = Array.Empty<Point3D>();
    public bool Closed;
    public int Bold = -1;                 // an open line's extent, set when it meets a surface; closed gets no end marks
    public bool AnchorHot, LooseHot;
    public Point3D[] Handles = Array.Empty<Point3D>();
    public int HotHandle = -1;
    public Func<Point3D, bool> Hidden;    // true for points hidden behind the model: drawn faint, not pickable
}

/// <summary>A labelled spot drawn over the model.</summary>
public sealed class ViewMark {
    public Point3D At;
    public string Text;
    public Color Color;
}

/// <summary>
/// The cut drawn over the model: stroke (screen), trace line (world), rings and marks. Pure WPF, no 3D.
/// Drawn last, on top of the model.
/// </summary>
public sealed class CutOverlay : FrameworkElement {
    static readonly Color
        CutColor = Color.FromRgb(249, 115, 22),
        WholeColor = Color.FromRgb(37, 99, 235),
        BlockedColor = Color.FromRgb(220, 38, 38),
        SuggestColor = Color.FromRgb(202, 138, 4),
        AnchorColor = Color.FromRgb(22, 163, 74);
    static readonly Typeface LabelFace = new("Segoe UI Semibold");

    public PerspectiveCamera Camera;
    public List<RingView> Rings = new();
    public int Hover = -1;
    public Point? StrokeA, StrokeB;
    public TraceView Trace;
    public readonly List<ViewMark> Marks = new();
    public bool MarksShown;
    public Point3D? Grip;                 // the dragged end, lit while it moves; axis and text are for the drag readout
    public Vector3D GripAxis;             // the direction the end moves along
    public bool GripHot, GripDragging;
    public string GripText;
    const double GripReachPx = 15;        // a press on the knob catches it from this far off; the knob is smaller than this
    /// <summary>
    /// Measured to the projected grip centre; a grip behind the camera is never caught.
    /// </summary>
    public bool GripAt(System.Windows.Point p) =>
        Grip is { } g && Camera != null && View.Project(g, out var px, out _) && (p - px).Length <= GripReachPx;

    void DrawGrip(DrawingContext dc, ViewRay view) {
        if (Grip is not { } wp || !view.Project(wp, out var sp, out var depth)) return;
        bool lit = GripHot || GripDragging;
        var orange = new SolidColorBrush(CutColor); orange.Freeze();
        var cap = new Pen(Brushes.White, 5.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        cap.Freeze();
        var line = new Pen(orange, 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        line.Freeze();
        // About 60 pixels of world length at the grip's depth, never under 1 unit, so the axis
        // direction is measurable once projected.
        double step = Math.Max(1.0, view.PixelSize(depth) * 60);
        // When the axis points nearly at the camera its projection is under 8 px; the arrows are
        // left out and only the knob is drawn.
        if (view.Project(wp + GripAxis * step, out var off, out _) && (off - sp).Length >= 8) {
            var d = off - sp; d.Normalize();
            var n = new Vector(-d.Y, d.X);
            double len = lit ? 34 : 28;
            // One arrow each way along the axis; shafts start 11 px out, clear of the knob's 8.5
            // or 10.5 px radius.
            foreach (double s in new[] { -1, 1 }) {
                var tip = sp + d * (s * len);
                var shaft = sp + d * (s * 11);
                // The wider white stroke underneath gives the orange shaft an outline.
                dc.DrawLine(cap, shaft, tip);
                dc.DrawLine(line, shaft, tip);
                // the head is a filled arrow at the tip
                var head = new StreamGeometry();
                using (var gc = head.Open()) {
                    // Tip 7 px past the shaft end, base 5.5 px either side of it.
                    gc.BeginFigure(tip + d * (s * 7), true, true);
                    gc.LineTo(tip + n * 5.5, true, false);
                    gc.LineTo(tip - n * 5.5, true, false);
                }
                head.Freeze();
                dc.DrawGeometry(orange, new Pen(Brushes.White, 1), head);
            }
        }
        double r = lit ? 10.5 : 8.5;
        dc.DrawEllipse(orange, new Pen(Brushes.White, 2), sp, r, r);
        dc.DrawEllipse(Brushes.White, null, sp, 2.5, 2.5);
        if (GripDragging && !string.IsNullOrEmpty(GripText)) {
            var text = new FormattedText(GripText, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, LabelFace, 12.5, Brushes.White, 1.25);
            var back = new Rect(sp.X + 16, sp.Y - 30, text.Width + 14, text.Height + 6);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(235, 22, 27, 38)), null, back, 5, 5);
            dc.DrawText(text, new Point(back.X + 7, back.Y + 3));
        }
    }

    /// <summary>
    /// Blocked outranks suggested, which outranks cut; a ring with none of these flags gets
    /// WholeColor.
    /// </summary>
    public static Color ColorOf(RingView r) =>
        r.Blocked ? BlockedColor : r.Suggested ? SuggestColor : r.Cut ? CutColor : WholeColor;

    /// <summary>
    /// Before layout ActualWidth and ActualHeight are 0; the floor of 1 keeps Project and PixelSize
    /// from dividing by zero.
    /// </summary>
    ViewRay View => new ViewRay(Camera, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

    /// <summary>
    /// Draw order is stacking order: rings, their numbers, grip, stroke, trace, then marks on top.
    /// </summary>
    protected override void OnRender(DrawingContext dc) {
        if (Camera == null) return;
        var view = View;

        // OrderBy is stable, so the other rings keep their list order.
        foreach (var r in Rings.OrderBy(q => q.Index == Hover ? 1 : 0)) {     // hovered ring last so it sits on top
            var g = Outline(r, view);
            if (g == null) continue;
            var color = ColorOf(r);
            bool hover = r.Index == Hover;
            // Only the hovered ring is filled, at alpha 60, and its edge is opaque and twice as
            // thick.
            var edge = new Pen(new SolidColorBrush(Color.FromArgb(hover ? (byte)255 : (byte)170, color.R, color.G, color.B)),
                hover ? 2.5 : 1.25);
            edge.Freeze();
            dc.DrawGeometry(hover ? new SolidColorBrush(Color.FromArgb(60, color.R, color.G, color.B)) : null, edge, g);
        }
        if (Rings.Count > 1)   // a lone cut gets no number
        foreach (var r in Rings) {
            if (!view.Project(r.Center, out var c, out _)) continue;
            // Labels count from 1 while Index counts from 0.
            var t = new FormattedText((r.Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelFace, 11.5, Brushes.White, 1.25);
            // At least 9 px; a wider number widens the disc to half the text width plus 5.
            double rad = Math.Max(9, t.Width / 2 + 5);
            dc.DrawEllipse(new SolidColorBrush(ColorOf(r)), new Pen(Brushes.White, r.Index == Hover ? 2 : 1), c, rad, rad);
            dc.DrawText(t, new Point(c.X - t.Width / 2, c.Y - t.Height / 2));
        }
        DrawGrip(dc, view);

        if (StrokeA.HasValue && StrokeB.HasValue) {
            var pen = new Pen(new SolidColorBrush(CutColor), 2.5) { DashCap = PenLineCap.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawLine(pen, StrokeA.Value, StrokeB.Value);
            dc.DrawEllipse(Brushes.White, pen, StrokeA.Value, 3.5, 3.5);
            dc.DrawEllipse(Brushes.White, pen, StrokeB.Value, 3.5, 3.5);
        }
        if (Trace != null) DrawTrace(dc, view);
        if (MarksShown) foreach (var m in Marks) DrawMark(dc, view, m);
    }

    void DrawTrace(DrawingContext dc, ViewRay view) {
        var t = Trace;
        if (t.Line.Length == 0) return;
        var faint = new Pen(new SolidColorBrush(Color.FromArgb(150, CutColor.R, CutColor.G, CutColor.B)), 1.25);
        faint.Freeze();
        // The whole line goes down faint first; the heavy stroke from Bold on is drawn over it,
        // always open.
        DrawLine(dc, view, t.Line, 0, t.Closed, faint);
        if (t.Bold >= 0) {   // its on-surface extent, drawn heavier so it reads as the line that will cut
            var bold = new Pen(new SolidColorBrush(CutColor), 2.5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            bold.Freeze();
            DrawLine(dc, view, t.Line, t.Bold, false, bold);
        }
        var knob = new Pen(new SolidColorBrush(CutColor), 1.75);
        knob.Freeze();
        var hidden = new Pen(new SolidColorBrush(Color.FromArgb(70, CutColor.R, CutColor.G, CutColor.B)), 1);
        hidden.Freeze();
        for (int i = 0; i < t.Handles.Length; i++) {     // every handle, not just the ends
            if (!view.Project(t.Handles[i], out var sp, out _)) continue;
            // The hot handle is drawn full size even when hidden.
            bool hot = i == t.HotHandle;
            if (!hot && t.Hidden != null && t.Hidden(t.Handles[i]))   // a hidden handle is drawn faint and small
                dc.DrawEllipse(null, hidden, sp, 3, 3);
            else dc.DrawEllipse(hot ? new SolidColorBrush(CutColor) : Brushes.White, knob, sp, hot ? 6.5 : 4.5, hot ? 6.5 : 4.5);
        }
        if (t.Closed) return;
        DrawEnd(dc, view, t.Line[0], AnchorColor, t.AnchorHot);              // the anchored end, where the stroke began
        // A single-point line gets only the anchor mark.
        if (t.Line.Length > 1) DrawEnd(dc, view, t.Line[^1], CutColor, t.LooseHot);
    }

    void DrawEnd(DrawingContext dc, ViewRay view, Point3D p, Color c, bool hot) {
        if (!view.Project(p, out var sp, out _)) return;
        // Trace is non-null here because only DrawTrace calls this.
        byte alpha = Trace.Hidden != null && Trace.Hidden(p) ? (byte)90 : (byte)255;
        var mark = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        double r = hot ? 8 : 6;
        dc.DrawEllipse(mark, new Pen(new SolidColorBrush(Color.FromArgb(alpha, 255, 255, 255)), 1.5), sp, r, r);
    }

    static void DrawLine(DrawingContext dc, ViewRay view, Point3D[] line, int from, bool closed, Pen pen) {
        var g = new StreamGeometry();
        using (var gc = g.Open()) {
            bool open = false;
            Point first = default;
            bool whole = true;                       // a closed line whose every point is in view, seam included
            for (int i = from; i < line.Length; i++) {
                // A point behind the camera breaks the figure, and whole turns false so a closed
                // line is never joined across the gap.
                if (!view.Project(line[i], out var sp, out _)) { open = false; whole = false; continue; }   // past the camera: leave a gap
                if (open) gc.LineTo(sp, true, true);
                else { gc.BeginFigure(sp, false, false); open = true; if (i == from) first = sp; }
            }
            // first is set only when the point at from projects, which whole guarantees.
            if (closed && open && whole) gc.LineTo(first, true, true);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    static void DrawMark(DrawingContext dc, ViewRay view, ViewMark m) {
        if (!view.Project(m.At, out var sp, out _)) return;
        var c = new SolidColorBrush(m.Color);
        c.Freeze();
        var ring = new Pen(Brushes.White, 1.5);
        ring.Freeze();
        dc.DrawEllipse(c, ring, sp, 6.5, 6.5);
        var halo = new Pen(c, 1.5);
        halo.Freeze();
        dc.DrawEllipse(null, halo, sp, 11, 11);
        var t = new FormattedText(m.Text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LabelFace, 12, Brushes.White, 1.25);
        var back = new Rect(sp.X + 14, sp.Y - t.Height / 2 - 2, t.Width + 12, t.Height + 4);
        dc.DrawRoundedRectangle(c, null, back, 4, 4);
        dc.DrawText(t, new Point(back.X + 6, back.Y + 2));
    }

    public int HandleAt(System.Windows.Point p) {
        if (Camera == null || Trace == null) return -1;
        var view = View;
        int best = -1;
        // Handles farther than 10 px are never picked; the nearest unhidden one within reach wins.
        double bd = 10;
        for (int i = 0; i < Trace.Handles.Length; i++)
            if (view.Project(Trace.Handles[i], out var sp, out _)) {
                var d = (sp - p).Length;
                if (d < bd && !(Trace.Hidden != null && Trace.Hidden(Trace.Handles[i]))) { bd = d; best = i; }   // a hidden handle cannot be picked
            }
        return best;
    }

    public int LineAt(System.Windows.Point p) {   // the nearest line point, unless it is hidden
        if (Camera == null || Trace == null) return -1;
        var view = View;
        int best = -1;
        double bd = 6;
        var line = Trace.Line;
        for (int i = 0; i < line.Length; i++)
            if (view.Project(line[i], out var sp, out _)) {
                var d = (sp - p).Length;
                if (d < bd) { bd = d; best = i; }
            }
        // Hidden is tested only on the nearest point within 6 px, so a hidden nearest point
        // returns -1 even when a visible one is also in reach.
        return best >= 0 && Trace.Hidden != null && Trace.Hidden(line[best]) ? -1 : best;
    }

    /// <summary>A ring's outline as screen geometry; null when no point of it is in view.</summary>
    static StreamGeometry Outline(RingView r, ViewRay view) {
        // EvenOdd makes inner loops of a ring cut holes in its fill.
        var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
        bool any = false;
        using (var gc = g.Open())
            foreach (var loop in r.Loops) {
                bool open = false;
                foreach (var w in loop) {
                    // A point behind the camera splits the loop, and each run becomes its own
                    // closed figure.
                    if (!view.Project(w, out var sp, out _)) { open = false; continue; }
                    if (open) gc.LineTo(sp, true, false);
                    else { gc.BeginFigure(sp, true, true); open = true; any = true; }
                }
            }
        g.Freeze();
        return any ? g : null;
    }

    /// <summary>An edge near the point wins; otherwise the nearest ring whose fill holds it.</summary>
    public int RingAt(System.Windows.Point p) {
        if (Camera == null) return -1;
        var view = View;
        int best = -1;
        double bestD = 8;                 // edge snap, in pixels
        double bestDepth = double.MaxValue;
        int fill = -1;
        foreach (var r in Rings) {
            if (!view.Project(r.Center, out var c, out var centerDepth)) continue;
            // Checked before any edge or fill test, so a click within 10 px of a projected centre
            // returns that ring at once, even when another ring's edge is nearer.
            if ((c - p).Length < 10) return r.Index;   // a number sits on its ring; clicking the number is clicking the ring
            bool inside = false;
            foreach (var loop in r.Loops) {
                Point first = default, prev = default;
                bool havePrev = false;
                bool cont = false;
                foreach (var w in loop) {
                    if (!view.Project(w, out var sp, out _)) { havePrev = cont = false; continue; }
                    if (!havePrev) { first = prev = sp; havePrev = cont = true; continue; }
                    double ed = DistanceToSegment(p, prev, sp);
                    if (ed < bestD) { bestD = ed; best = r.Index; }
                    // Even-odd ray cast to the right. The straddle test guarantees sp.Y differs
                    // from prev.Y, so the division never sees zero. Parity runs over all loops of
                    // the ring, so a point in a hole counts as outside.
                    if ((prev.Y > p.Y) != (sp.Y > p.Y) &&
                        p.X < prev.X + (p.Y - prev.Y) / (sp.Y - prev.Y) * (sp.X - prev.X)) inside = !inside;
                    prev = sp;
                }
                // Closes the last unbroken run back to its own start; after a gap, first restarts
                // with the new run.
                if (cont) {
                    double ed = DistanceToSegment(p, prev, first);
                    if (ed < bestD) { bestD = ed; best = r.Index; }
                    if ((prev.Y > p.Y) != (first.Y > p.Y) &&
                        p.X < prev.X + (p.Y - prev.Y) / (first.Y - prev.Y) * (first.X - prev.X)) inside = !inside;
                }
            }
            // Among rings that hold the point, the one whose centre is nearest the camera wins;
            // any edge hit within 8 px still takes precedence.
            if (inside && centerDepth < bestDepth) { bestDepth = centerDepth; fill = r.Index; }
        }
        return best >= 0 ? best : fill;
    }

    static double DistanceToSegment(Point p, Point a, Point b) {
        var ab = b - a;
        // t is p projected onto ab, clamped to 0..1; a zero-length segment measures to a. For
        // p=(5,5), a=(0,0), b=(10,0): t=0.5, distance 5.
        double t = ab.LengthSquared > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / ab.LengthSquared)) : 0;
        return (a + t * ab - p).Length;
    }
}
