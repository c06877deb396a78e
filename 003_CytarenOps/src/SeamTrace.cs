using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops;

// A seam traced by hand on a model, stroke by stroke, open until Close resamples and smooths it into a closed line;
// once closed, its handles can be dragged or taken out, and the points between them follow.

public sealed class SeamTrace
{
    private readonly List<double[]> pts = new();    // the path so far; closed, resampled, smoothed once Close has made it one
    private readonly List<int> strokes = new();     // each stroke's first point: a break in the movement, never filled across
    private readonly List<double[]> held = new();   // a jump not yet taken: held to see whether it was a jab of the hand
    private readonly List<int> handles = new();     // indices of points along the closed path that a drag can move
    private int dragHandle = -1;                    // the handle a drag is moving, if there is one
    private List<double[]>? rawPts, dragBase;       // what was traced before Close resampled it, and the points a drag measures from
    private List<int>? rawStrokes;
    private const int JumpSamples = 3;              // points held at a new place before the trace follows a jump to it

    public bool Closed { get; private set; }
    public IReadOnlyList<double[]> Points => pts;
    public IReadOnlyList<int> Handles => handles;
    public int Count => pts.Count;
    public int Strokes => strokes.Count;
    public double[]? Anchor => pts.Count > 0 ? pts[0] : null;
    public double[]? LooseEnd => pts.Count > 0 ? pts[^1] : null;
    // the first point of the stroke in hand
    public int LastStroke => strokes.Count > 0 ? strokes[^1] : 0;

    // a trace already closed, taken from the given line, with its handles placed
    public static SeamTrace FromLine(IEnumerable<double[]> line, double handleSpacing)
    {
        var t = new SeamTrace();
        // Only the first three coordinates are copied, into new arrays, so later edits never reach
        // the caller's points.
        foreach (var p in line) t.pts.Add(new[] { p[0], p[1], p[2] });
        t.Closed = true;
        // Closed is set first because Length counts the closing segment only once the trace is
        // closed.
        t.PlaceHandles(handleSpacing);
        return t;
    }

    // distance along the path, around once if it is closed
    public double Length
    {
        get
        {
            double d = 0;
            for (int i = 1; i < pts.Count; i++) d += Dist(pts[i - 1], pts[i]);
            // With two points the closing segment would retrace the only one, so it is added only
            // from three points up.
            if (Closed && pts.Count > 2) d += Dist(pts[^1], pts[0]);
            return d;
        }
    }

    private static double Dist(double[] a, double[] b) => Math.Sqrt(G3.Dist2(a, b));

    // a fresh stroke begins at the current end of the path
    public void BeginStroke()
    {
        if (Closed) return;
        held.Clear();
        strokes.Add(pts.Count);
    }

    // add a picked point: by the hand it moved, or as a jump following only once it has held still at the new place
    public void Add(double[] p, double limit)
    {
        if (Closed || p == null) return;
        if (strokes.Count == 0) strokes.Add(0);     // no stroke begun yet: the first one starts at the beginning

        // The first point, or any within limit of the end, is taken at once and cancels a pending
        // jump.
        if (pts.Count == 0 || Dist(pts[^1], p) <= limit)
        {
            held.Clear();
            Append(p);
            return;
        }

        // the hand jumped: set the point aside; if the next points keep to this place it was where they said to go, and they are carried through the jump
        if (held.Count > 0 && Dist(held[^1], p) > limit) held.Clear();
        held.Add(new[] { p[0], p[1], p[2] });
        // With limit 1 and the end at 0, picks at 10, 10.2 and 10.4 each lie within 1 of the one
        // before, so the third carries all three in; a pick at 15 would restart the count.
        if (held.Count < JumpSamples) return;
        foreach (var h in held) Append(h);
        held.Clear();
    }

    private void Append(double[] p)
    {
        // A point within 1e-9 of the end (squared 1e-18) is dropped, so a resting hand adds no
        // repeats or zero-length segments.
        if (pts.Count > 0 && G3.Dist2(pts[^1], p) < 1e-18) return;
        pts.Add(new[] { p[0], p[1], p[2] });
    }

    public void ForgetHeld() => held.Clear();

    // set the trace back: the last stroke goes; a closed shape is first reopened to what was traced
    public bool UndoStroke()
    {
        if (Closed)
        {
            // Only a trace closed by Close keeps what was traced; one built by FromLine cannot be
            // reopened.
            if (rawPts == null) return false;
            Closed = false;
            handles.Clear();
            pts.Clear();
            pts.AddRange(rawPts);
            strokes.Clear();
            strokes.AddRange(rawStrokes!);
            rawPts = null;
            rawStrokes = null;
        }
        // a stroke whose points were all jumps left no record of its own, so set back a little more when the last one would not go
        while (strokes.Count > 1 && strokes[^1] >= pts.Count) strokes.RemoveAt(strokes.Count - 1);
        if (strokes.Count == 0) return false;
        int start = strokes[^1];
        strokes.RemoveAt(strokes.Count - 1);
        held.Clear();
        if (start < pts.Count) pts.RemoveRange(start, pts.Count - start);
        return true;
    }

    public void Clear()
    {
        pts.Clear();
        strokes.Clear();
        held.Clear();
        handles.Clear();
        rawPts = null;
        rawStrokes = null;
        dragBase = null;
        dragHandle = -1;
        Closed = false;
    }

    // close the shape: the path is resampled at the given spacing, smoothed over the given distance, and the handles
    // take their places; what was traced is kept so that it can be set back
    public void Close(double spacing, double smooth, double handleSpacing)
    {
        if (Closed || pts.Count < 3) return;
        held.Clear();
        // Copied before resampling replaces pts, so UndoStroke can bring back the hand-traced
        // points and strokes.
        rawPts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList();
        rawStrokes = strokes.ToList();
        var line = Resample(pts, spacing);
        // Smoothing distance in points: smooth 2 at spacing 0.5 gives reach 4, a window of 9
        // points.
        int reach = (int)Math.Round(smooth / Math.Max(spacing, 1e-12));
        if (reach > 0) line = Smooth(line, reach);
        pts.Clear();
        pts.AddRange(line);
        Closed = true;
        PlaceHandles(handleSpacing);
    }

    // the closed line resampled at the given spacing, never under 3 points; null while the trace is open
    public List<double[]>? Line(double spacing) => Closed ? Resample(pts, spacing) : null;

    public static List<double[]> Resample(IList<double[]> line, double spacing)
    {
        int m = line.Count;
        double per = 0;
        // The perimeter includes the segment from the last point back to the first, so any input
        // is treated as closed.
        for (int i = 0; i < m; i++) per += Dist(line[i], line[(i + 1) % m]);
        var line2 = new List<double[]>();
        if (m == 0 || per <= 0) return line2;
        // Perimeter 10 at spacing 3 gives 4 points, 2.5 apart; a tiny perimeter still gives 3.
        int n = Math.Max(3, (int)Math.Ceiling(per / Math.Max(spacing, 1e-12)));
        double target = per / n, walked = 0, at = 0;
        int e = 0;
        double seg = Dist(line[0], line[1 % m]);
        for (int k = 0; k < n; k++)
        {
            at = k * target;
            // e stops at the closing segment, so rounding near the end cannot walk off the path.
            while (walked + seg < at && e < m - 1) { walked += seg; e++; seg = Dist(line[e], line[(e + 1) % m]); }
            // f is capped at 1 for the same rounding; a zero-length segment yields its start
            // point.
            double f = seg > 0 ? Math.Min(1, (at - walked) / seg) : 0;
            var a = line[e]; var b = line[(e + 1) % m];
            line2.Add(new[] { a[0] + (b[0] - a[0]) * f, a[1] + (b[1] - a[1]) * f, a[2] + (b[2] - a[2]) * f });
        }
        return line2;
    }

    // reach is the half width of the window averaged over, around the closed path; the box average is taken twice
    private static List<double[]> Smooth(List<double[]> line, int reach)
    {
        int n = line.Count;
        // The window is held under half the points so it never wraps onto itself: 20 points allow
        // reach 4, a window of 9.
        reach = Math.Min(reach, (n - 1) / 4);
        if (reach <= 0) return line;
        var cur = line;
        // Two box passes weight nearer points more, a triangular window rather than an even one.
        for (int pass = 0; pass < 2; pass++)
        {
            var next = new List<double[]>(n);
            var acc = new double[3];
            // The sum starts as the window centred on point 0, wrapping to the end of the path for
            // negative indices.
            for (int i = -reach; i <= reach; i++)
            {
                var p = cur[((i % n) + n) % n];
                for (int a = 0; a < 3; a++) acc[a] += p[a];
            }
            double w = 2 * reach + 1;
            for (int i = 0; i < n; i++)
            {
                next.Add(new[] { acc[0] / w, acc[1] / w, acc[2] / w });
                // The window slides one point: its oldest leaves, the next enters; the double
                // modulo keeps negative indices in range.
                var drop = cur[(((i - reach) % n) + n) % n];
                var add = cur[(((i + reach + 1) % n) + n) % n];
                for (int a = 0; a < 3; a++) acc[a] += add[a] - drop[a];
            }
            cur = next;
        }
        return cur;
    }

    // handles along the closed path, about one per spacing, between MinHandles and MaxHandles and never more than
    // there are points. Their spacing is the shape's, so the same shape with more points in it has the same handles
    private void PlaceHandles(double spacing)
    {
        handles.Clear();
        int m = pts.Count;
        if (m < 3) return;
        int want = (int)Math.Round(Length / Math.Max(spacing, 1e-12));
        // Raising to MinHandles can lift want above m on a path under 8 points, hence the cap to m
        // again.
        want = Math.Max(MinHandles, Math.Min(MaxHandles, Math.Min(want, m)));
        want = Math.Min(want, m);
        // spread the handles at equal steps along the distance, rather than equal steps along the points
        double per = Length, walked = 0;
        for (int i = 0, k = 0; k < m && i < want; k++)
        {
            // A handle goes at the first point whose distance along the path reaches i/want of the
            // perimeter: 100 and 8 handles aim at 0, 12.5, 25 and on. Point 0 is always a handle,
            // and handles come out ascending.
            if (walked >= per * i / want) { handles.Add(k); i++; }
            walked += Dist(pts[k], pts[(k + 1) % m]);
        }
    }

    private const int MinHandles = 8, MaxHandles = 40;

    // a handle at the given point, kept in order among the others; returns its place among them
    public int InsertHandle(int point)
    {
        // BinarySearch relies on handles staying ascending; a point already a handle is not added
        // twice.
        int at = handles.BinarySearch(point);
        if (at >= 0) return at;
        at = ~at;
        handles.Insert(at, point);
        return at;
    }

    // a drag carries the path at that handle: the points up to the handles either side move with it, measured from
    // where they were when the drag started, and the rest stay as they were
    public void BeginDrag(int handle)
    {
        if (!Closed || handle < 0 || handle >= handles.Count) return;
        dragHandle = handle;
        // A snapshot: every DragTo measures from it, so moves do not pile up during a drag.
        dragBase = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList();
    }

    public void DragTo(double[] target, Func<double[], double[]?>? snap)
    {
        if (dragBase == null || handles.Count < 2) return;
        // Neighbours wrap around: dragging the first handle reaches back to the last.
        int n = handles.Count, i = handles[dragHandle];
        var delta = G3.Sub(target, dragBase[i]);
        Follow(i, handles[(dragHandle + n - 1) % n], -1, delta, snap);
        Follow(i, handles[(dragHandle + 1) % n], 1, delta, snap);
        // The handle point lands exactly on target; snap applies only to the points between.
        pts[i] = new[] { target[0], target[1], target[2] };
    }

    private void Follow(int from, int to, int dir, double[] delta, Func<double[], double[]?>? snap)
    {
        int m = pts.Count;
        double per = 0;
        // Arc length in the snapshot from the handle to its neighbour, walking in dir with
        // wrap-around.
        for (int i = from; i != to; i = (i + dir + m) % m) per += Dist(dragBase![i], dragBase[(i + dir + m) % m]);
        if (per <= 0) return;
        double walked = 0;
        for (int i = from; i != to;)
        {
            int j = (i + dir + m) % m;
            walked += Dist(dragBase![i], dragBase[j]);
            // The neighbour handle itself stays where it is.
            if (j != to)
            {
                // Cosine falloff: the full move at the handle, half at mid-arc, none at the
                // neighbour, with no kink at either end.
                double carry = 0.5 * (1 + Math.Cos(Math.PI * walked / per));
                var p = G3.Add(dragBase[j], G3.Mul(delta, carry));
                pts[j] = snap?.Invoke(p) ?? p;
            }
            i = j;
        }
    }

    public void EndDrag()
    {
        dragBase = null;
        dragHandle = -1;
    }

    // take out a handle: the path between its neighbours straightens back to a line
    public bool DeleteHandle(int handle, Func<double[], double[]?>? snap)
    {
        int n = handles.Count, m = pts.Count;
        if (handle < 0 || handle >= n || n <= 3) return false;
        // Neighbours are read before RemoveAt shifts the indices.
        int from = handles[(handle + n - 1) % n], to = handles[(handle + 1) % n];
        handles.RemoveAt(handle);
        var a = pts[from];
        var b = pts[to];
        // Counted forward with wrap-around: m 100, from 90, to 10 gives 20, so the 19 points
        // between are laid on a straight line and both handles stay.
        int len = (((to - from) % m) + m) % m;
        for (int k = 1; k < len; k++)
        {
            double f = (double)k / len;
            var p = new[] { a[0] + (b[0] - a[0]) * f, a[1] + (b[1] - a[1]) * f, a[2] + (b[2] - a[2]) * f };
            pts[(from + k) % m] = snap?.Invoke(p) ?? p;
        }
        return true;
    }
}
