/*
 * Lets the user drag the selected plain cut along its axis on the model view and snap it to the
 * heights of flat faces. UpdateHandle places the grip at the middle of the object's bounds, moved
 * to the cut's position, and calls FindLevels. FindLevels gets flat-face heights from FlatFaces on
 * a background task, keeps them in planeLevels and converts them to printed millimetres.
 * StartPlaneDrag, DragPlaneTo and EndPlaneDrag run in that order: the first measures how the axis
 * shows on screen, the second turns mouse movement into a slider value, and the third clears the
 * drag state. SetFaceMode switches the click-a-face mode on and off.
 */
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using DColor = System.Drawing.Color;
using M = System.Math;

namespace ScaleCut.App;

// Dragging the selected cut along its axis on the model view. The cut snaps to the heights of the
// object's flat faces: faces whose normal lies within about 2° of the axis and whose area is at
// least 20 mm² at the printed size.
public partial class StudioWindow : Window
{
    const double CatchPx = 7; // a dragged line snaps to a face within 7 screen pixels
    const double FlatCos = 0.9994; // 2° from flat
    const double FlatMinMm2 = 20; // and at least 20 mm² of area at the printed size
    bool planeDragging;
    bool faceMode;
    Point planeDragFrom;
    System.Windows.Vector planeDragDir;
    double planeDragValue;
    double planeDragPxPerMm;
    double[] planeLevels; // sorted heights (printed mm) the cut can land on; null = none found yet
    /// <summary>
    /// The object, axis and scale that planeLevels was last requested for; a matching request is
    /// skipped, and a result arriving under an older key is dropped.
    /// </summary>
    string planeLevelsKey;
    Button faceButton;
    const string FaceHintText = "Click a flat face of the model: the selected cut lands on it · Right-drag pan · Esc to leave";

    // The selected plain cut when it can be dragged on the model view; else null.
    PlaneSpec GripCut
    {
        get
        {
            var row = current;
            // Returns null whenever the model view is off, another mode is active or work is in
            // progress, so no grip is shown then.
            if (ws == null || row == null || planesList == null || ViewModel.IsChecked != true || drawMode || traceMode || busy) return null;
            int i = planesList.SelectedIndex;
            if (i < 0 || i >= row.Plan.Planes.Count || planeEditor == null || planeEditor.Visibility != Visibility.Visible) return null;
            var s = row.Plan.Planes[i];
            // Cuts with a seam cannot be dragged.
            return s.Seam == null ? s : null;
        }
    }

    void UpdateHandle()
    {
        if (Overlay == null) return;
        // While dragging, the selected cut is read directly, so the grip stays even if GripCut's
        // conditions stop holding partway through.
        var s = planeDragging
            ? (current != null && planesList.SelectedIndex >= 0 && planesList.SelectedIndex < current.Plan.Planes.Count
                ? current.Plan.Planes[planesList.SelectedIndex] : null)
            : GripCut;
        if (s == null)
        {
            if (Overlay.Grip != null) { Overlay.Grip = null; Overlay.GripHot = false; Overlay.InvalidateVisual(); }
            // Face mode is left once the model view or the current object is gone.
            if (faceMode && (ViewModel.IsChecked != true || current == null)) SetFaceMode(false);
            return;
        }
        var o = current.Info;
        double S = CutPipeline.ScaleFor(ws, job, current.Plan);
        var d = new[] { (o.Mn[0] + o.Mx[0]) / 2, (o.Mn[1] + o.Mx[1]) / 2, (o.Mn[2] + o.Mx[2]) / 2 };
        d[s.Axis] = s.Pos;
        Overlay.Grip = ToScene(d[0], d[1], d[2], o, S);
        Overlay.GripAxis = new Vector3D(s.Axis == 0 ? 1 : 0, s.Axis == 1 ? 1 : 0, s.Axis == 2 ? 1 : 0);
        Overlay.InvalidateVisual();
        FindLevels(current, s.Axis, S);
    }

    async void FindLevels(ObjectRow row, int axis, double S)
    {
        string key = row.Plan.ObjectId + ":" + axis + ":" + S.ToString("R", IC);
        if (key == planeLevelsKey) return;
        planeLevelsKey = key;
        planeLevels = null;
        var w = ws;
        var so = w.Object(row.Plan.ObjectId);
        var info = row.Info;
        Tuple<double[], double[]> faces;
        try
        {
            // The derived cache key has no scale, since FlatFaces works in model units; only the
            // scale-dependent filtering below runs again when S changes.
            faces = await Task.Run(() => w.Derived("flat:" + so.Id + ":" + axis, () => FlatFaces(w, so, axis)));
        }
        catch (Exception e) { App.LogError(e); return; }
        // Another call may have changed the key during the await; this stale result is then thrown
        // away.
        if (key != planeLevelsKey) return;
        double len = (info.Mx[axis] - info.Mn[axis]) * S;
        var levels = new List<double>();
        for (int k = 0; k < faces.Item1.Length; k++)
        {
            double y = (faces.Item1[k] - info.Mn[axis]) * S;
            // Area scales by S², so with S = 2 a 6 mm² face becomes 24 mm² and is kept. Faces
            // within 0.3 mm of either end of the object are skipped.
            if (faces.Item2[k] * S * S < FlatMinMm2 || y <= 0.3 || y >= len - 0.3) continue;
            levels.Add(y); // the list is biggest first
        }
        planeLevels = levels.ToArray();
    }

    // Flat faces of the object, as (height above its bottom in model units, area in model mm²).
    static Tuple<double[], double[]> FlatFaces(Workspace w, SrcObject so, int axis)
    {
        var area = new Dictionary<long, double>();
        foreach (var c in so.Comps)
        {
            if (!so.IsPrinted(c)) continue;
            var m = w.PartMesh(c);
            for (int i = 0; i < m.NT; i++)
            {
                // Each corner index is multiplied by 3 because V stores x, y and z in sequence.
                int a = 3 * m.T[3 * i], b = 3 * m.T[3 * i + 1], d = 3 * m.T[3 * i + 2];
                var e1 = new Vector3D(m.V[b] - m.V[a], m.V[b + 1] - m.V[a + 1], m.V[b + 2] - m.V[a + 2]);
                var e2 = new Vector3D(m.V[d] - m.V[a], m.V[d + 1] - m.V[a + 1], m.V[d + 2] - m.V[a + 2]);
                // The length of the cross product is twice the triangle's area.
                var n = Vector3D.CrossProduct(e1, e2);
                double len = n.Length;
                double along = axis == 0 ? n.X : axis == 1 ? n.Y : n.Z;
                // Keeps a triangle only when its normal is within about 2° of the axis; degenerate
                // triangles with zero area are skipped.
                if (len <= 0 || M.Abs(along) < FlatCos * len) continue;
                // Triangles are grouped by centroid height rounded to 0.001 units, so coplanar
                // pieces across all printed parts add up into one face.
                long key = (long)M.Round((m.V[a + axis] + m.V[b + axis] + m.V[d + axis]) / 3 * 1000);
                area.TryGetValue(key, out double s);
                area[key] = s + len / 2;
            }
        }
        // Only the 60 largest faces are kept, in order of decreasing area.
        var top = area.OrderByDescending(kv => kv.Value).Take(60).ToList();
        return Tuple.Create(top.Select(kv => kv.Key / 1000.0).ToArray(), top.Select(kv => kv.Value).ToArray());
    }

    bool StartPlaneDrag(Point p)
    {
        if (!Overlay.Grip.HasValue || GripCut == null) return false;
        var ray = CurrentView;
        if (!ray.Project(Overlay.Grip.Value, out var a, out var z)) return false;
        // A length along the axis that covers about 60 screen pixels, at least 1 unit.
        double depth = M.Max(1, ray.PixelSize(z) * 60);
        // If that length projects to under 8 pixels, the axis points nearly at the viewer. True is
        // still returned, so the click counts as handled, but no drag begins.
        if (!ray.Project(Overlay.Grip.Value + Overlay.GripAxis * depth, out var b, out _) || (b - a).Length < 8)
        {
            StatusText.Text = "Turn the view a little: from here this cut slides straight toward you.";
            return true;
        }
        var ds = b - a;
        // Screen pixels per millimetre along the axis; DragPlaneTo divides by this to turn mouse
        // motion into millimetres.
        planeDragPxPerMm = ds.Length / depth;
        ds.Normalize();
        planeDragDir = ds;
        planeDragFrom = p;
        planeDragValue = posSlider.Value;
        planeDragging = true;
        Overlay.GripDragging = true;
        Overlay.GripText = null;
        Overlay.InvalidateVisual();
        return true;
    }

    void DragPlaneTo(Point p)
    {
        // Only the part of the mouse movement along the projected axis counts; sideways motion has
        // no effect.
        double d = ((p.X - planeDragFrom.X) * planeDragDir.X + (p.Y - planeDragFrom.Y) * planeDragDir.Y) / planeDragPxPerMm;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) d *= 0.2;
        double v = M.Max(posSlider.Minimum, M.Min(posSlider.Maximum, planeDragValue + d));
        bool sticky = false;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0 && planeLevels != null && planeLevels.Length > 0)
        {
            // Example: with 4 px per mm, a level at 12.0 and v = 13.5, the gap is 6 px, which is
            // within CatchPx, so v becomes 12.0.
            double best = planeLevels.OrderBy(l => M.Abs(l - v)).First();
            if (M.Abs(best - v) * planeDragPxPerMm <= CatchPx) { v = best; sticky = true; }
        }
        // Without a snap, the value is rounded to 0.05 mm: 12.337 → 246.74 → 247 → 12.35.
        if (!sticky) v = M.Round(v * 20) / 20.0;
        Overlay.GripText = v.ToString("0.00", IC) + " mm" + (sticky ? " · on a flat face" : "");
        // When the value has not changed, the overlay is still redrawn so that the new GripText
        // shows.
        if (M.Abs(v - posSlider.Value) > 1e-9) posSlider.Value = v;
        else Overlay.InvalidateVisual();
    }

    void EndPlaneDrag()
    {
        planeDragging = false;
        Overlay.GripDragging = false;
        Overlay.GripText = null;
        // Puts the grip back through GripCut, now that planeDragging is false.
        UpdateHandle();
        if (current != null && planesList.SelectedIndex >= 0)
            StatusText.Text = string.Format(IC, "Cut {0} of {1} is at {2:0.00} mm. Shift drags finely, Alt passes over flat faces.",
                planesList.SelectedIndex + 1, current.Name, posSlider.Value);
    }

    void SetFaceMode(bool on)
    {
        if (on && (current == null || ws == null || planesList.SelectedIndex < 0)) on = false;
        // These side effects run even when face mode was already on.
        if (on) { SetDrawMode(false); SetTraceMode(false); ViewModel.IsChecked = true; }
        if (faceMode == on) return;
        faceMode = on;
        if (faceButton != null) faceButton.Tag = on ? "on" : null;
        if (faceButton != null) faceButton.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        ViewHost.Cursor = on ? Cursors.Cross : null;
        if (on) { ViewHint.Text = FaceHintText; return; }
        // Leaving face mode rebuilds the scene; entering it only changes the hint.
        UpdateScene(false);
    }
}
