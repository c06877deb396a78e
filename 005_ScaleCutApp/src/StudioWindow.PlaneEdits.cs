/*
 * Edits the cut planes of the current object: it applies changes from the plane editor controls,
 * adds, removes and clears planes, measures the selected cut after a pause, turns a line dragged
 * across the 3D view into a new cut, and finds the rings a cut passes through. Most edits change
 * the PlaneSpec in place, then call CutsChanged and Checkpoint before refreshing the panel and the
 * scene. Background work runs on cloned planes with the workspace captured first. The counters
 * statsVersion and ringVersion are bumped on each run, and a result whose number is no longer
 * current is dropped. ringsMoved and ringsWereAll record which plane was just moved and whether
 * all its major rings were picked, so FindRings can carry the pick over to the new rings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using Forms = System.Windows.Forms;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
  /// <summary>
  /// Each source tag edits one property of the selected plane. Positions are shown in millimetres
  /// at scale S and stored in model units as Mn + mm / S. For example, with Mn = 10, a slider value
  /// of 50 and S = 0.5, Pos becomes 110.
  /// </summary>
  void PlaneEditorChanged(string source)
  {
    // The method sets control values itself while this flag is raised, so those echoes return here
    // and stop.
    if (suppressPlaneEvents || ws == null || current == null) return;
    ObjectPlan plan = current.Plan;
    int index = planesList.SelectedIndex;
    if (index < 0 || index >= plan.Planes.Count) return;
    PlaneSpec pl = plan.Planes[index];
    ObjectInfo info = current.Info;
    double S = CutPipeline.ScaleFor(ws, job, plan);
    bool replace = false;
    // Only position edits need the scale. Written as !(S >= 0.01), the test also rejects a NaN
    // scale, and LoadPlaneEditor puts the controls back to the stored plane.
    if (source is "slider" or "box" && !(S >= 0.01))
    {
      StatusText.Text = "Set a scale of at least " + (0.01 * 100).ToString("0.##", IC) + " % on the Scale step, then move the cut.";
      LoadPlaneEditor();
      return;
    }
    switch (source)
    {
      case "axis":
        int axis = Array.FindIndex(axisButtons, (RadioButton b) => b.IsChecked == true);
        if (axis >= 0 && axis != pl.Axis)
        {
          pl.Axis = axis;
          // A new axis recentres the plane in the bounding box and drops the tilts and ring pick,
          // and the whole editor is reloaded at the end.
          pl.Pos = (info.Mn[axis] + info.Mx[axis]) / 2;
          pl.TiltA = 0; pl.TiltB = 0; pl.Rings = null;
          replace = true;
        }
        break;
      case "slider":
        pl.Pos = info.Mn[pl.Axis] + posSlider.Value / S;
        // The value is mirrored into the box while events are suppressed, so the box does not run
        // this method a second time.
        suppressPlaneEvents = true; posBox.Text = posSlider.Value.ToString("F2", IC); suppressPlaneEvents = false;
        break;
      case "box":
        if (!double.TryParse(posBox.Text, NumberStyles.Float, IC, out double mm) || !double.IsFinite(mm))
        {
          // Text that does not parse is replaced with the current position in millimetres, and
          // nothing is changed.
          posBox.Text = ((pl.Pos - info.Mn[pl.Axis]) * S).ToString("F2", IC);
          return;
        }
        // An unchanged value returns here, so retyping the same number adds no checkpoint.
        if (Math.Abs(info.Mn[pl.Axis] + mm / S - pl.Pos) < 1e-9) return;
        pl.Pos = info.Mn[pl.Axis] + mm / S;
        // The slider is clamped to its range, but Pos keeps the typed value even when it lies
        // outside that range.
        suppressPlaneEvents = true; posSlider.Value = Math.Max(0, Math.Min(posSlider.Maximum, mm)); suppressPlaneEvents = false;
        break;
      case "tiltA-slider":
        // Snaps to half degrees: a slider value of 12.3 gives 24.6, which rounds to 25, which
        // gives 12.5.
        pl.TiltA = Math.Round(tiltASlider.Value * 2) / 2;
        suppressPlaneEvents = true; tiltABox.Text = pl.TiltA.ToString("0.#", IC); suppressPlaneEvents = false;
        break;
      case "tiltB-slider":
        pl.TiltB = Math.Round(tiltBSlider.Value * 2) / 2;
        suppressPlaneEvents = true; tiltBBox.Text = pl.TiltB.ToString("0.#", IC); suppressPlaneEvents = false;
        break;
      case "tiltA-box":
        if (!double.TryParse(tiltABox.Text, NumberStyles.Float, IC, out mm) || !double.IsFinite(mm) || Math.Abs(mm - pl.TiltA) <= 1e-9) return;
        // A typed tilt may reach ±85 degrees, but the slider only shows up to ±60.
        pl.TiltA = Math.Max(-85, Math.Min(85, mm));
        suppressPlaneEvents = true; tiltASlider.Value = Math.Max(-60, Math.Min(60, pl.TiltA)); suppressPlaneEvents = false;
        break;
      case "tiltB-box":
        if (!double.TryParse(tiltBBox.Text, NumberStyles.Float, IC, out mm) || !double.IsFinite(mm) || Math.Abs(mm - pl.TiltB) <= 1e-9) return;
        pl.TiltB = Math.Max(-85, Math.Min(85, mm));
        suppressPlaneEvents = true; tiltBSlider.Value = Math.Max(-60, Math.Min(60, pl.TiltB)); suppressPlaneEvents = false;
        break;
      case "applies":
        int k = appliesCombo.SelectedIndex;
        // Entry 0 means the cut always applies. After it, each earlier plane j has two entries: k
        // = 2j+1 sets bit j in the mask with value 0, and k = 2j+2 sets it with the bit on. For
        // example, k = 4 gives j = 1, mask 2 and value 2. Any other k leaves the condition as it
        // was.
        if (k == 0) { pl.CondMask = 0; pl.CondValue = 0; }
        else if (k > 0 && k <= 2 * index)
        {
          int j = (k - 1) / 2;
          pl.CondMask = 1 << j;
          pl.CondValue = (k - 1) % 2 == 1 ? 1 << j : 0;
        }
        break;
      case "stand":
        // Entry 1 maps to -1, entry 2 to 1, and anything else to 0.
        pl.Reorient = standCombo.SelectedIndex == 1 ? -1 : standCombo.SelectedIndex == 2 ? 1 : 0;
        break;
      case "face":
        int f = Array.FindIndex(seamFaceButtons, (RadioButton b) => b.IsChecked == true);
        // A null SeamFace counts as button 0, so choosing the face already set returns early.
        if (f < 0 || f == ((int?)pl.SeamFace ?? 0)) return;
        pl.SeamFace = f == 0 ? null : (SeamFace)f;
        break;
    }
    CutsChanged(plan);
    if (index < planeRows.Count) FillPlaneRow(planeRows[index], plan, info, S, index);
    Checkpoint("plane-" + source + "-" + index);
    // Only edits that move or tilt the plane discard the rings. Before that, the code records
    // whether every major ring was picked so FindRings can rebuild the same choice.
    if (source != "applies" && source != "stand" && source != "face")
    {
      if (pl.Rings == null) ringsWereAll = true;
      else if (rings != null) ringsWereAll = rings.Rings.Where(r => !r.Minor).All(r => r.Picked);
      ForgetRings();
      ringsMoved = pl;
    }
    // An axis change reloads the editor. Other edits only schedule new stats and redraw.
    if (replace) LoadPlaneEditor();
    else { ScheduleStats(); UpdateScene(false); }
  }

  /// <summary>
  /// The new plane is set through the middle of the bounding box. Setting ringsWereAll makes
  /// FindRings pick all of its major rings.
  /// </summary>
  void AddPlane(int axis)
  {
    if (current == null || ws == null) return;
    ObjectInfo info = current.Info;
    PlaneSpec pl = new() { Axis = axis, Pos = (info.Mn[axis] + info.Mx[axis]) / 2 };
    current.Plan.Planes.Add(pl);
    CutsChanged(current.Plan);
    Checkpoint("add");
    ringsMoved = pl; ringsWereAll = true;
    RefreshCutsPanel(current.Plan.Planes.Count - 1);
    UpdateScaleResults();
    UpdateScene(false);
  }

  /// <summary>
  /// Deletes bit r and shifts the higher bits down by one. For v = 0b1011 and r = 1, the low part
  /// is 0b1 and the high part is 0b10 shifted to 0b100, giving 0b101.
  /// </summary>
  static int RemoveBit(int v, int r) => (v & ((1 << r) - 1)) | ((v >> (r + 1)) << r);

  /// <summary>
  /// Plane conditions are bitmasks indexed by plane position. A condition on the removed plane is
  /// dropped, and bits for later planes shift down so they still point at the same planes.
  /// </summary>
  void RemovePlane(int i)
  {
    if (current == null || i < 0 || i >= current.Plan.Planes.Count) return;
    ObjectPlan plan = current.Plan;
    plan.Planes.RemoveAt(i);
    foreach (PlaneSpec p in plan.Planes)
    {
      if ((p.CondMask & (1 << i)) != 0) { p.CondMask &= ~(1 << i); p.CondValue &= ~(1 << i); }
      p.CondMask = RemoveBit(p.CondMask, i);
      p.CondValue = RemoveBit(p.CondValue, i);
    }
    CutsChanged(plan);
    Checkpoint("remove");
    // Selects the plane before the removed one, or the first plane.
    RefreshCutsPanel(Math.Max(0, i - 1));
    UpdateScaleResults();
    UpdateScene(false);
  }

  void ClearPlanes()
  {
    if (current == null || current.Plan.Planes.Count == 0) return;
    current.Plan.Planes.Clear();
    CutsChanged(current.Plan);
    Checkpoint("clear");
    RefreshCutsPanel(0);
    UpdateScaleResults();
    UpdateScene(false);
    StatusText.Text = "Removed all cuts of " + current.Name + " (Ctrl+Z to undo).";
  }

  /// <summary>
  /// Restarting the timer on every call means the tick only fires after the edits pause.
  /// </summary>
  void ScheduleStats()
  {
    statsTimer.Stop();
    statsTimer.Start();
  }

  /// <summary>
  /// Measures the selected cut. FindRings runs first, and the plane is cloned again afterwards
  /// because FindRings can change its ring pick. After each await, a changed statsVersion means a
  /// newer run has started, and this one stops.
  /// </summary>
  async void StatsTimer_Tick(object sender, EventArgs e)
  {
    statsTimer.Stop();
    int i = planesList.SelectedIndex;
    if (ws == null || current == null || i < 0 || i >= current.Plan.Planes.Count || busy) return;
    PlaneSpec pl = current.Plan.Planes[i].Clone();
    SrcObject so = ws.Object(current.Plan.ObjectId);
    double S = CutPipeline.ScaleFor(ws, job, current.Plan);
    Workspace w = ws;
    int ver = ++statsVersion;
    verdictPanel.Children.Clear();
    verdictPanel.Children.Add(Pill("Measuring …", "info"));
    try
    {
      await FindRings();
      if (ver != statsVersion || current == null || i >= current.Plan.Planes.Count) return;
      pl = current.Plan.Planes[i].Clone();
      // Seam cuts and partly picked ring sets have their own stats views and skip the full
      // evaluation.
      if (pl.Seam != null) { await ShowSeamStats(i, ver, S); return; }
      if (pl.Rings != null && rings != null
          && !rings.Rings.Where(r => !r.Minor).All(r => r.Picked))
      {
        ShowPickedRingStats(S);
        return;
      }
      if (!(S >= 0.01))
      {
        verdictPanel.Children.Clear();
        statsDetail.Text = "Set a scale of at least " + (0.01 * 100).ToString("0.##", IC)
          + " % to see this cut's numbers.";
        return;
      }
      // The clone, the object and the captured workspace let the evaluation run off the UI thread.
      PlaneStats st = await Task.Run(() => Planner.EvaluateObject(w, so, pl, S));
      if (ver != statsVersion) return;
      // When the cut is limited to picked rings, the tiny-loop count is cleared.
      if (pl.Rings != null) st.TinyLoops = 0;
      verdictPanel.Children.Clear();
      foreach (KeyValuePair<string, string> v in st.Verdicts) verdictPanel.Children.Add(Pill(v.Value, v.Key));
      // A tilted cut whose normal has a vertical part above 0.5 leaves the upper piece resting on
      // a slope unless reorientation is set.
      if (pl.Tilted && Math.Abs(pl.Frame(current.Info).N[2]) > 0.5 && pl.Reorient == 0)
        verdictPanel.Children.Add(Pill("Upper piece will sit on a slope - let it stand on this face", "warn"));
      statsDetail.Text = string.Format(IC,
        "Cut face {0:N0} mm² in {1} loop{2} through {3} part{4}. "
        + "Sides {5:F0}×{6:F0}×{7:F0} and {8:F0}×{9:F0}×{10:F0} mm.",
        st.AreaMm2, st.Loops, st.Loops == 1 ? "" : "s", st.PartsCrossed,
        st.PartsCrossed == 1 ? "" : "s",
        st.NegSizeMm[0], st.NegSizeMm[1], st.NegSizeMm[2],
        st.PosSizeMm[0], st.PosSizeMm[1], st.PosSizeMm[2]);
      if (pl.Rings != null && rings != null) statsDetail.Text = RingStats(S);
    }
    catch (Exception ex)
    {
      App.LogError(ex);
      // An error from a run that is no longer current is only logged.
      if (ver == statsVersion)
      {
        verdictPanel.Children.Clear();
        statsDetail.Text = ProjectFile.PlainMessage(ex);
      }
    }
  }

  // Drawing cuts by dragging a line across the 3D view.
  void SetDrawMode(bool on)
  {
    // Turning draw mode on needs an object, an idle window and a usable scale. Turning it off is
    // always allowed.
    if (on && (ws == null || current == null || busy)) return;
    if (on && !(CutPipeline.ScaleFor(ws, job, current.Plan) >= 0.01))
    {
      StatusText.Text = "Set a scale of at least " + (0.01 * 100).ToString("0.##", IC)
        + " % on the Scale step, then draw the cut.";
      return;
    }
    if (on == drawMode) return;
    // Draw mode and trace mode exclude each other.
    if (on) SetTraceMode(false);
    drawMode = on;
    if (on && ViewModel.IsChecked != true) ViewModel.IsChecked = true;
    Overlay.StrokeA = Overlay.StrokeB = null;
    Overlay.InvalidateVisual();
    ViewHost.Cursor = on ? Cursors.Cross : null;
    drawButton.Background = on ? Th.B("AccentSoft") : Th.B("Surface");
    drawButton.BorderBrush = on ? Th.B("Accent") : Th.B("LineStrong");
    if (on) { ViewHint.Text = DrawHintText; HintBar.Visibility = Visibility.Visible; }
    else UpdateScene(false);
  }

  /// <summary>
  /// Converts model coordinates to the scene: x and y are centred on the bounding box, z is
  /// measured from its bottom, and all three are multiplied by S. For example, with Mn x = 0, Mx x
  /// = 100 and S = 2, x = 60 maps to 20.
  /// </summary>
  Point3D ToScene(double x, double y, double z, ObjectInfo info, double S) =>
    new((x - (info.Mn[0] + info.Mx[0]) / 2) * S, (y - (info.Mn[1] + info.Mx[1]) / 2) * S,
      (z - info.Mn[2]) * S);

  /// <summary>
  /// A size of at least 1 pixel avoids zero sizes before layout has run.
  /// </summary>
  ViewRay CurrentView => new(Camera, Math.Max(1, Viewport.ActualWidth), Math.Max(1, Viewport.ActualHeight));

  // The cut plane under a drawn line: through the eye and both ends of the line,
  // placed at the camera distance along the middle ray. A square line close to an
  // axis-parallel slice comes out exactly axis-shaped.
  PlaneSpec PlaneFromLine(Point a, Point b, bool square)
  {
    ViewRay v = CurrentView;
    ObjectInfo info = current.Info;
    double S = CutPipeline.ScaleFor(ws, job, current.Plan);
    double[] ct = { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2,
      (info.Mn[2] + info.Mx[2]) / 2 };
    // The normal comes from the two rays through the line ends. It is near zero when the ends
    // project along the same ray, and then no plane is returned.
    Vector3D normal = Vector3D.CrossProduct(v.Through(a), v.Through(b));
    if (normal.Length < 1e-9) return null;
    normal.Normalize();
    Vector3D ray = v.Through(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2));
    Point3D p = v.Eye + ray * dist;
    // Reverses ToScene to get a model-space point on the plane.
    double[] pt = { p.X / S + ct[0], p.Y / S + ct[1], p.Z / S + info.Mn[2] };
    if (square)
    {
      // A square line snaps to an axis when its face lies within 12 degrees of that axis and the
      // line is within 3 degrees of perpendicular to it.
      Vector3D along = v.Across(b - a);
      Vector3D face = Vector3D.CrossProduct(along, v.Look);
      face.Normalize();
      for (int axis = 0; axis < 3; axis++)
      {
        var axisV = new Vector3D(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
        if (Math.Abs(Vector3D.DotProduct(face, axisV)) > Math.Cos(12 * Math.PI / 180)
            && Math.Abs(Vector3D.DotProduct(along, axisV)) < Math.Sin(3 * Math.PI / 180))
          return new PlaneSpec { Axis = axis, Pos = pt[axis] };
      }
    }
    return PlaneSpec.Through(new[] { normal.X, normal.Y, normal.Z }, pt, ct);
  }

  /// <summary>
  /// The plane is added to the plan before ring analysis, so it sits at index ai among the cloned
  /// planes. It is removed again when the analysis fails or finds no major ring.
  /// </summary>
  async Task AddDrawnCut(Point a, Point b, bool square)
  {
    SetDrawMode(false);
    if (current == null || ws == null) return;
    // A drag shorter than 12 pixels is treated as a click rather than a line.
    if ((b - a).Length < 12)
    {
      StatusText.Text = "That line is too short to draw a cut with. Click Draw a cut and drag across the model.";
      return;
    }
    ObjectRow row = current;
    ObjectPlan plan = row.Plan;
    SrcObject so = ws.Object(plan.ObjectId);
    double S = CutPipeline.ScaleFor(ws, job, plan);
    Workspace w = ws;
    if (!(S >= 0.01))
    {
      StatusText.Text = "Set a scale of at least " + (0.01 * 100).ToString("0.##", IC)
        + " % on the Scale step, then draw the cut.";
      return;
    }
    PlaneSpec pl = PlaneFromLine(a, b, square);
    if (pl == null) return;
    ViewRay view = CurrentView;
    ObjectInfo info = row.Info;
    plan.Planes.Add(pl);
    List<PlaneSpec> planes = plan.Planes.Select(p => p.Clone()).ToList();
    int ai = planes.Count - 1;
    StatusText.Text = "Finding the rings under that line …";
    RingPlan rings;
    try
    {
      rings = await Task.Run(() => AnalyzeRings(w, so, planes, ai, S));
    }
    catch (Exception ex)
    {
      plan.Planes.Remove(pl);
      StatusText.Text = "Could not cut there: " + ex.Message;
      return;
    }
    // The await allows other edits, so the plane may already have been removed. If the user
    // switched objects, the cut stays with all its rings and only a checkpoint is taken.
    if (!plan.Planes.Contains(pl)) return;
    if (row != current) { Checkpoint("draw" + plan.Planes.Count); return; }
    var major = rings.Rings.Where(r => !r.Minor).ToList();
    if (major.Count == 0)
    {
      plan.Planes.Remove(pl);
      StatusText.Text = "That line does not cross " + row.Name + ". Try again across the model.";
      return;
    }
    // Keeps the rings the line covers, or all major rings when the line covers none.
    List<RingInfo> picked = major.Where(r => LineCovers(r, a, b, view, info, S)).ToList();
    if (picked.Count == 0) picked = major;
    pl.Rings = RingList(picked, rings);
    CutsChanged(plan);
    Checkpoint("draw" + plan.Planes.Count);
    RefreshCutsPanel(ai);
    UpdateScaleResults();
    UpdateScene(false);
    // Minor rings are never picked, and this count drives the note about small tips.
    int hidden = rings.Rings.Count - major.Count;
    StatusText.Text = (picked.Count == major.Count
      ? "Added a cut through " + (major.Count == 1 ? "the one ring" : "all " + major.Count + " rings") + " under the line."
      : string.Format(IC,
          "Added a cut through {0} of the {1} rings. Click a ring in the 3D view to change that.",
          picked.Count, major.Count))
      + (hidden > 0 ? " Small tips the plane touches stay whole." : "");
  }

  // The ring's cross-section mostly runs along the drawn line.
  static bool LineCovers(RingInfo r, Point a, Point b, ViewRay view, ObjectInfo info, double S)
  {
    // Each loop vertex is projected to the screen and placed along the line, with t = 0 at a and t
    // = 1 at b. The ring counts as covered when its span [lo, hi] overlaps [0, 1] by at least half
    // its length. For example, lo = 0.6 and hi = 1.4 give an overlap of 0.4 against a span of 0.8,
    // so it counts. hi < lo means no vertex projected.
    Vector v = b - a;
    double len2 = v.LengthSquared, lo = double.MaxValue, hi = double.MinValue;
    double cx = (info.Mn[0] + info.Mx[0]) / 2, cy = (info.Mn[1] + info.Mx[1]) / 2, zMin = info.Mn[2];
    foreach (RingLoop loop in r.Loops)
      for (int k = 0; k < loop.Xyz.Length; k += 3)
        if (view.Project(new Point3D((loop.Xyz[k] - cx) * S, (loop.Xyz[k + 1] - cy) * S,
          (loop.Xyz[k + 2] - zMin) * S), out Point q, out double _))
        {
          double t = ((q.X - a.X) * v.X + (q.Y - a.Y) * v.Y) / len2;
          lo = Math.Min(lo, t); hi = Math.Max(hi, t);
        }
    if (hi < lo) return false;
    double overlap = Math.Min(hi, 1) - Math.Max(lo, 0);
    return overlap > 0 && overlap >= 0.5 * (hi - lo);
  }

  static List<double[]> RingList(IEnumerable<RingInfo> picked, RingPlan plan)
  {
    List<RingInfo> all = picked.ToList();
    // Null stands for every ring, minor ones included. Any other pick is kept as copies of the
    // ring centres.
    return all.Count != plan.Rings.Count ? all.Select(r => (double[])r.Center.Clone()).ToList() : null;
  }

  void ForgetRings()
  {
    // Bumping ringVersion makes any FindRings run still in progress drop its result.
    ringVersion++;
    rings = null;
    ShowRings();
  }

  async Task FindRings()
  {
    int index = planesList.SelectedIndex;
    int ver = ++ringVersion;
    // Seam cuts have no rings.
    if (ws == null || current == null || index < 0 || index >= current.Plan.Planes.Count
      || current.Plan.Planes[index].Seam != null)
    {
      rings = null;
      ShowRings();
      return;
    }
    ObjectPlan plan = current.Plan;
    SrcObject so = ws.Object(plan.ObjectId);
    double S = CutPipeline.ScaleFor(ws, job, plan);
    Workspace w = ws;
    List<PlaneSpec> planes = plan.Planes.Select(p => p.Clone()).ToList();
    RingPlan r;
    try { r = await Task.Run(() => AnalyzeRings(w, so, planes, index, S)); }
    catch (Exception ex) { LogAsync("rings: " + ex.Message); return; }
    if (ver != ringVersion) return;
    rings = r;
    // After a cut moved, carry its ring pick over to the new rings so nudging
    // the cut keeps what was picked.
    PlaneSpec pl = plan.Planes[index];
    // This runs only for the plane the user just moved, and only if it had a pick or the plan mode
    // is not Individual. The new pick is every major ring if all were picked before, otherwise the
    // rings whose Picked flag is set.
    if (ReferenceEquals(ringsMoved, pl) && (pl.Rings != null || job.PlanMode != CutPlanMode.Individual))
    {
      bool was = pl.Rings != null;
      int kept = was ? pl.Rings.Count : 0;
      pl.Rings = RingList(r.Rings.Where(r => !r.Minor && (ringsWereAll || r.Picked)), r);
      snapshot = job.ToJson();
      FillPlaneRow(planeRows[index], plan, current.Info, S, index);
      // When the pick appears, disappears or changes size, the rings are analysed again with the
      // updated planes.
      if (was != (pl.Rings != null) || (was && kept != pl.Rings.Count))
      {
        List<PlaneSpec> again = plan.Planes.Select(p => p.Clone()).ToList();
        try { r = await Task.Run(() => AnalyzeRings(w, so, again, index, S)); }
        catch (Exception ex) { LogAsync("rings: " + ex.Message); return; }
        if (ver != ringVersion) return;
        rings = r;
      }
    }
    // The carry-over happens once per move.
    if (ReferenceEquals(ringsMoved, pl)) ringsMoved = null;
    ShowRings();
  }
}
