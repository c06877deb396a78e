using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace ScaleCut.App
{
  public partial class StudioWindow
  {
    /// <summary>A segmented face picker; the first option is always "follow the line".</summary>
    RadioButton[] FaceButtons(Panel p, string group, Action<SeamFace> picked) {
      var host = new Border { Style = St("SegmentHost"), Margin = new(0, 0, 0, 8) };
      var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
      var labels = new[] { (SeamFace.Follow, "Follow the line",
          "The cut runs exactly along your line: a flat middle for the pins, with ramps out to the line"),
        (SeamFace.Step, "Keep a step",
          "The same, with a wider level ledge along the line, so neither piece ends in a thin edge"),
        (SeamFace.Flat, "Flat plane",
          "One flat cut through your line's average, easiest to print and glue. It leaves your line by as much as the line strays from flat") };
      var btns = new RadioButton[labels.Length];
      for (int i = 0; i < labels.Length; i++) {
        // Copied into a local because the loop variable i is shared by every iteration. A lambda
        // that read labels[i] would see i == labels.Length when it runs.
        var face = labels[i].Item1;
        btns[i] = new RadioButton { Style = St("Segment"), Content = labels[i].Item2, GroupName = group,
          ToolTip = labels[i].Item3, Tag = "face" + i };
        // UpdateTracePanel checks a button from code inside suppressFace, so setting the shown
        // face does not call the picked handler back and start another round of updates.
        btns[i].Checked += (s, e) => { if (!suppressFace) picked(face); };
        row.Children.Add(btns[i]);
      }
      host.Child = row;
      p.Children.Add(host);
      return btns;
    }

    /// <summary>A cut line drawn on the model with the mouse instead of numbers.
    /// The trace panel lets a new cut be drawn, and an existing cut's line be adjusted.</summary>
    void BuildTracePanel(Panel top) {
      var p = new StackPanel { Margin = new(0, 6, 0, 0), Visibility = Visibility.Collapsed };
      tracePanel = p;
      traceText = new TextBlock { Style = St("Label"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
      p.Children.Add(traceText);
      traceFaceButtons = FaceButtons(p, "traceface", f => { traceFace = f; UpdateTracePanel(); });
      var row = new WrapPanel();
      traceCutButton = Btn(row, "Cut here", (s, e) => FinishTrace(), "Primary", null,
          "Make the cut along this line (Enter)");
      traceCloseButton = Btn(row, "Close the line", (s, e) => CloseTraceStraight(), "Chip", null,
          "Join the loose end straight back to the start");
      traceUndoButton = Btn(row, "Take back", (s, e) => TraceUndo(), "Chip", null,
          "Take the last stroke back (Backspace)");
      Btn(row, "Clear", (s, e) => ClearTrace(), "Chip", null, "Start the line over");
      p.Children.Add(row);
      top.Children.Add(p);
    }

    /// <summary>The panel for a cut traced from the model.</summary>
    void BuildSeamEditor(Panel ed) {
      var p = new StackPanel { Visibility = Visibility.Collapsed };
      seamEditor = p;
      seamText = new TextBlock { Style = St("Label"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
      p.Children.Add(seamText);
      seamFaceButtons = FaceButtons(p, "seamface", f => PlaneEditorChanged("face"));
      var row = new WrapPanel();
      Btn(row, "Edit the line", (s, e) => EditSeamLine(),
          "Chip", "\ue70f", "Move this cut's line with handles on the model");
      p.Children.Add(row);
      Hint(p, "The pieces slide straight apart along the flat middle's normal. Pins, labels and plugs go on the flat middle.", 0);
      ed.Children.Add(p);
    }

    // ---------- drawing the line ----------

    /// <summary>Switches between looking at the model and tracing a cut on it. Turning on
    /// leaves the draw mode, since the two modes draw differently.</summary>
    void SetTraceMode(bool on) {
      if (on && (ws is null || current is null || busy)) return;
      // Written as a negated >= so a NaN scale is turned away too. 0.01 is the 1 % shown in the
      // message.
      if (on && !(TraceS >= 0.01)) {
        StatusText.Text = "Set a scale of at least " + 1.0.ToString("0.##", IC) +
            " % on the Scale step, then trace the cut.";
        return;
      }
      if (on == traceMode) return;                           // already in that state
      if (on) SetDrawMode(false);                            // the two modes draw differently
      traceMode = on;
      traceDrawing = false;
      if (traceDrag >= 0) { trace?.EndDrag(); traceDrag = -1; }
      if (on) {
        // The same model keeps its trace, so a half-drawn line survives turning tracing off and
        // on. A different model starts from empty.
        if (trace == null || traceObject != current.Plan.ObjectId) {
          trace = new SeamTrace();
          traceObject = current.Plan.ObjectId;
          traceEditing = null;
          traceFit = null;
          traceFace = SeamFace.Follow;
          traceLeftAnchor = false;
        }
        if (ViewModel.IsChecked != true) ViewModel.IsChecked = true;
        PrepareTraceTrees();
      }
      tracePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
      ViewHost.Cursor = on ? Cursors.Cross : null;
      traceButton.Background = on ? Th.B("AccentSoft") : Th.B("Surface");
      traceButton.BorderBrush = on ? Th.B("Accent") : Th.B("LineStrong");
      ShowRings();
      ShowTrace(true);
      UpdateTracePanel();
      if (on) {
        ViewHint.Text = trace.Closed ? TraceEditHintText : TraceHintText;
        HintBar.Visibility = Visibility.Visible;
        tracePanel.BringIntoView();
      } else {
        if (traceEditing != null) {                          // an edit leaves with the model it began from
          trace = null;
          traceEditing = null;
          traceFit = null;
          traceObject = null;
        }
        Overlay.Marks.Clear();
        UpdateScene(false);
      }
    }

    /// <summary>Drops the open trace and the triangle trees it needed. Called when the
    /// model is closed or replaced, so nothing stale is left behind.</summary>
    void ForgetTrace() {
      SetTraceMode(false);
      trace = null;
      traceEditing = null;
      traceFit = null;
      traceObject = null;
      // Trees built for the current workspace are kept. Otherwise bumping the version makes any
      // build still running throw its result away.
      if (!ReferenceEquals(traceTreesWs, ws)) {
        traceTrees = null;
        traceTreesWs = null;
        traceTreesFor = null;
        traceTreesVersion++;  // a half-built set must not land against the new model
      }
      Overlay?.Marks.Clear();
    }

    /// <summary>Builds the accelerated trees the mouse is raycast against, one per part,
    /// without blocking.</summary>
    async void PrepareTraceTrees() {
      // Workspace and object are captured before the await, so the trees are recorded against what
      // they were built from, not whatever is current when they finish.
      var w = ws;
      var forObject = current.Plan.ObjectId;
      if (ReferenceEquals(traceTreesWs, w) && traceTreesFor == forObject) return;
      int ver = ++traceTreesVersion;
      // While trees are building, TraceHit returns null and the panel shows the "getting ready"
      // text.
      traceTrees = null;
      traceTreesWs = w;
      traceTreesFor = forObject;
      var so = w.Object(forObject);
      List<TriBvh> trees;
      try {
        trees = await Task.Run(() => so.Comps.Select(c => new TriBvh(w.PartMesh(c), 6)).ToList());
      } catch (Exception ex) {
        if (ver != traceTreesVersion) return;
        // Clearing this lets the next call get past the early return above and build again.
        traceTreesFor = null;  // a later model switch retries
        StatusText.Text = "Could not get the model ready for tracing: " + ex.Message;
        return;
      }
      if (ver != traceTreesVersion) return;
      traceTrees = trees;
      UpdateTracePanel();
    }

    /// <summary>The rings analysis behind RingCuts for plane <paramref name="i"/>. When a
    /// traced line that is not a flat plane comes before it, the analysis runs through
    /// the engine.</summary>
    static RingPlan AnalyzeRings(Workspace w, SrcObject so, List<PlaneSpec> planes, int i, double S) {
      // Only planes before i count. A traced, non-flat seam on plane i itself does not send its
      // own analysis through Engine.
      bool tracedBefore = planes.Take(i).Any(p => p.Seam != null && p.SeamFace != SeamFace.Flat);
      return tracedBefore ? Engine(() => RingCuts.Analyze(w, so, planes, i, S)) : RingCuts.Analyze(w, so, planes, i, S);
    }

    /// <summary>
    /// Scene space is centred on the box in x and y, rests on its floor in z, and is scaled by S.
    /// With Mn=(0,0,0), Mx=(100,40,20) and S=0.5, scene (10,0,5) maps to object (70,20,10).
    /// </summary>
    static double[] ToObject(System.Windows.Media.Media3D.Point3D p, ObjectInfo info, double S) =>
        new[] { p.X / S + (info.Mn[0] + info.Mx[0]) / 2, p.Y / S + (info.Mn[1] + info.Mx[1]) / 2,
          p.Z / S + info.Mn[2] };
    /// <summary>The print scale the trace is drawn at.</summary>
    double TraceS => CutPipeline.ScaleFor(ws, job, current.Plan);
    System.Windows.Media.Media3D.Point3D TraceScene(double[] q) => ToScene(q[0], q[1], q[2], current.Info, TraceS);

    /// <summary>Where a screen position meets the model, nearest hit over all parts.</summary>
    double[] TraceHit(System.Windows.Point s) {
      if (traceTrees == null) return null;
      var ray = CurrentView;
      var o = ToObject(ray.Eye, current.Info, TraceS);
      var d = ray.Through(s);
      d.Normalize();
      var dir = new[] { d.X, d.Y, d.Z };
      double best = double.MaxValue, tt = 0;
      foreach (var bv in traceTrees) {
        // Each tree is searched only up to the best hit so far, so later parts can only replace it
        // with a nearer one. 1e30 stands for no limit on the first tree.
        if (bv.Raycast(o, dir, best < double.MaxValue ? best : 1e30, out tt, null) >= 0 && tt < best) best = tt;
      }
      // dir is unit length, so best is the distance from the eye in model units.
      return best < double.MaxValue ? G3.Add(o, G3.Mul(dir, best)) : null;
    }

    /// <summary>True when the model's own surface comes between the eye and a scene point,
    /// by a little more than a print layer. The margin is what keeps a point lying ON the
    /// surface (the anchor, the handles, the picked hit) from hiding itself.</summary>
    bool TraceHidden(System.Windows.Media.Media3D.Point3D scene) {
      if (traceTrees == null || current == null) return false;
      const double Layer = 1.0;
      double S = TraceS;
      var eye = ToObject(CurrentView.Eye, current.Info, S);
      var dir = G3.Sub(ToObject(scene, current.Info, S), eye);
      double dist = Math.Sqrt(G3.Dot(dir, dir));
      if (dist <= 0) return false;
      dir = G3.Mul(dir, 1 / dist);
      // 1 mm printed is 1/S model units. At S=0.25 the ray stops 4 units short of the point.
      double tMax = dist - Layer / S;                  // stop a layer short of the point itself
      if (tMax <= 0) return false;
      double t = 0;
      foreach (var bv in traceTrees) if (bv.Raycast(eye, dir, tMax, out t, null) >= 0) return true;
      return false;
    }

    /// <summary>The model point under the screen position of <paramref name="q"/>, unless it
    /// is further than <paramref name="reach"/> from <paramref name="q"/>.</summary>
    double[] TraceSnap(double[] q, double reach) {
      if (!CurrentView.Project(TraceScene(q), out var sp, out _)) return null;
      var h = TraceHit(sp);
      return h != null && G3.Dist2(h, q) <= reach * reach ? h : null;
    }

    /// <summary>How far one step of the line may run between screen samples: about 36
    /// pixels at that depth, never below 2 mm at print scale.</summary>
    double TraceJumpLimit(double[] hit) {
      double S = TraceS;
      var ray = CurrentView;
      if (!ray.Project(TraceScene(hit), out _, out var depth)) return 2 / S;
      // The screen allowance is converted from print scale back to model units. With 0.1 per pixel
      // and S=0.5, the limit is max(3.6, 2)/0.5 = 7.2 units.
      return Math.Max(36 * ray.PixelSize(depth), 2) / S;
    }

    /// <summary>The spacing a traced line is resampled at: a 4000th of its printed
    /// length, never below half a millimetre at print scale.</summary>
    double TraceSpacing(double S) => Math.Max(0.5, trace.Length * S / 4000) / S;

    void TracePress(System.Windows.Point p) {
      if (traceTrees == null) return;
      if (trace.Closed) {                                          // editing existing handles
        int h = Overlay.HandleAt(p);
        // A press on the line between handles inserts a handle there and drags it at once.
        if (h < 0) { int m = Overlay.LineAt(p); if (m >= 0) h = trace.InsertHandle(m); }
        if (h < 0) return;
        traceDrag = h;
        trace.BeginDrag(h);
        Overlay.Trace.HotHandle = h;
        ShowTrace(false);
      } else {
        if (trace.Count == 0) {                                    // start the line on the model
          var p0 = TraceHit(p);
          if (p0 == null) { StatusText.Text = "Start the line on the model."; return; }
          StatusText.Text = "";
          traceLeftAnchor = false;
          trace.BeginStroke();
          // The first point has nothing to jump from, so its step limit is effectively unbounded.
          trace.Add(p0, 1e30);
        } else {
          trace.BeginStroke();
          // A press away from the loose end first carries the line over to here.
          if (CurrentView.Project(TraceScene(trace.LooseEnd), out var end, out _) &&
              (p - end).Length > TraceReachPx)
            TraceAlong(end, p);
        }
        traceLast = p;
        traceDrawing = !trace.Closed;   // while drawing, the loose end rides back out to the cursor
        ShowTrace(false);
      }
    }

    void TraceMove(System.Windows.Point p) {
      if (trace == null) return;
      if (traceDrag >= 0) {
        var q = TraceHit(p);
        if (q == null) return;
        // Handles snap only to surface within 10 mm printed of where they are moved.
        double reach = 10 / TraceS;
        trace.DragTo(q, v => TraceSnap(v, reach));
        ShowTrace(false);
      } else if (traceDrawing) {
        TraceAlong(traceLast, p);
        traceLast = p;
        if (!trace.Closed) ShowTrace(false);
      } else {
        TraceHover(p);
      }
    }

    /// <summary>With the mouse up, picks the part of the line under the cursor and shows it:
    /// the handle waiting to be dragged, or the loose end or start of an open line.
    /// Behind the model they are not offered.</summary>
    void TraceHover(System.Windows.Point p) {
      var tv = Overlay.Trace;
      if (tv == null) return;
      int hot = trace.Closed ? Overlay.HandleAt(p) : -1;
      bool onLine = trace.Closed && hot < 0 && Overlay.LineAt(p) >= 0;
      bool loose = false, anchor = false;
      if (!trace.Closed && trace.Count > 0) {
        var ray = CurrentView;
        // The start is offered only from three points on, matching the count that TraceSample
        // needs before it will close.
        if (trace.Count > 2 && ray.Project(TraceScene(trace.Anchor), out var a, out _) &&
            (p - a).Length <= TraceReachPx)
          anchor = !TraceHidden(TraceScene(trace.Anchor));
        if (!anchor && ray.Project(TraceScene(trace.LooseEnd), out var l, out _) &&
            (p - l).Length <= TraceReachPx)
          loose = !TraceHidden(TraceScene(trace.LooseEnd));
      }
      // onLine is not kept on the view, so hovering over the line always takes the full path below
      // to get the hand cursor.
      if (hot == tv.HotHandle && loose == tv.LooseHot && anchor == tv.AnchorHot && !onLine) {
        ViewHost.Cursor = hot >= 0 ? Cursors.Hand : Cursors.Cross;
        return;
      }
      tv.HotHandle = hot;
      tv.LooseHot = loose;
      tv.AnchorHot = anchor;
      ViewHost.Cursor = hot >= 0 || onLine ? Cursors.Hand : Cursors.Cross;
      Overlay.InvalidateVisual();
    }

    void TraceRelease() {
      if (traceDrag >= 0) {
        trace.EndDrag();
        traceDrag = -1;
        TraceChanged();
      } else if (traceDrawing) {
        traceDrawing = false;
        trace.ForgetHeld();
        TraceChanged();
      }
    }

    void TraceRightClick(System.Windows.Point p) {
      if (trace == null || !trace.Closed) return;
      int h = Overlay.HandleAt(p);
      if (h < 0) return;
      double reach = 10 / TraceS;
      if (trace.DeleteHandle(h, v => TraceSnap(v, reach))) TraceChanged();
    }

    /// <summary>Carries the line from one screen position to another in samples about
    /// three pixels apart, stopping once the line closes.</summary>
    void TraceAlong(System.Windows.Point from, System.Windows.Point to) {
      double screen = (to - from).Length;
      // A 30-pixel move gives 10 samples. A zero-length move still gives one.
      int steps = Math.Max(1, (int)Math.Ceiling(screen / 3));   // about three pixels, however far back the camera is
      // Sampling stops once the line closes, so nothing is added after the join.
      for (int i = 1; i <= steps && !trace.Closed; i++) {
        TraceSample(from + (to - from) * ((double)i / steps));
      }
    }

    void TraceSample(System.Windows.Point s) {
      var hit = TraceHit(s);
      if (hit == null) { trace.ForgetHeld(); return; }   // off the model: hold the loose end where it was
      trace.Add(hit, TraceJumpLimit(hit));
      if (trace.Count < 3) return;
      // Once the line has begun and the mouse has wandered away from the start, putting it
      // back on the start point is what closes it, unless the model hides the start.
      var ray = CurrentView;
      if (!ray.Project(TraceScene(trace.Anchor), out var sp, out var depth)) return;
      double near = (s - sp).Length;
      // Straying more than 28 pixels from the start arms closing. Without this, the first strokes
      // next to the start would close the line at once.
      if (near > 28) { traceLeftAnchor = true; return; }
      if (!traceLeftAnchor || near > TraceReachPx || TraceHidden(TraceScene(trace.Anchor))) return;
      double S = TraceS;
      // Closing also needs the hit to be near the start on the model. Pixel size 0.05 gives
      // max(2.1, 5) = 5 mm printed, or 10 units at S=0.5.
      double reach = Math.Max(42 * ray.PixelSize(depth), 5) / S;  // the start is mouse-sized on screen
      if (G3.Dist2(hit, trace.Anchor) <= reach * reach) CloseTrace();
    }

    void CloseTrace() {
      double S = TraceS;
      trace.Close(TraceSpacing(S), TraceSmoothMm / S, TraceHandleMm / S);
      traceDrawing = false;
      TraceChanged();
    }

    /// <summary>Closes an open line of at least three points, joining its loose end back
    /// to the start.</summary>
    void CloseTraceStraight() {
      if (trace == null || trace.Closed || trace.Count < 3) return;
      CloseTrace();
    }

    bool TraceUndo() {
      // Undo waits until the mouse is up, so a stroke or drag in progress is never taken apart.
      if (trace == null || traceDrawing || traceDrag >= 0 || !trace.UndoStroke()) return false;
      // An emptied line must leave the start again before it can close.
      if (trace.Count == 0) traceLeftAnchor = false;
      TraceChanged();
      return true;
    }

    void ClearTrace() {
      if (trace == null) return;
      trace.Clear();
      traceFit = null;
      traceLeftAnchor = false;
      TraceChanged();
      ViewHint.Text = TraceHintText;
    }

    /// <summary>The check behind everything: a closed line is fitted at the print scale,
    /// and where the fit reports a problem a marker is drawn on the model.</summary>
    void TraceChanged() {
      traceFit = null;
      if (trace != null && trace.Closed && current != null) {
        var info = current.Info;
        double S = TraceS;
        // Unlike ToObject, this centre takes the middle of the box in z as well.
        var center = new[] { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2,
          (info.Mn[2] + info.Mx[2]) / 2 };
        // An open line has no fit, so TraceCanCut is false until the line closes.
        traceFit = SeamCuts.Fit(trace.Line(TraceSpacing(S)), center, S);
      }
      Overlay.Marks.Clear();
      if (traceFit?.ProblemAt != null)
        Overlay.Marks.Add(new ViewMark { At = TraceScene(traceFit.ProblemAt), Text = "Here", Color = System.Windows.Media.Colors.Red });
      ShowTrace(true);
      UpdateTracePanel();
      if (traceMode) ViewHint.Text = trace != null && trace.Closed ? TraceEditHintText : TraceHintText;
    }

    /// <summary>Shows the trace: the line with its handles on the overlay and, when asked,
    /// a band along all of it in the 3D view.</summary>
    void ShowTrace(bool band) {
      if (Overlay == null) return;
      if (!traceMode || trace == null || current == null) {
        Overlay.Trace = null;
        TraceVisual.Content = null;
        Overlay.InvalidateVisual();
        return;
      }
      var line = new System.Windows.Media.Media3D.Point3D[trace.Count];
      var info = current.Info;
      double S = TraceS;
      for (int i = 0; i < line.Length; i++) {
        var q = trace.Points[i];
        line[i] = ToScene(q[0], q[1], q[2], info, S);
      }
      // The hover handle is carried into the new view. The clamp below drops it if handles were
      // removed.
      int hot = traceDrag >= 0 ? traceDrag : (Overlay.Trace != null ? Overlay.Trace.HotHandle : -1);
      Overlay.Trace = new TraceView {
        Line = line,
        Closed = trace.Closed,
        Hidden = TraceHidden,
        Bold = traceDrawing ? Math.Max(0, trace.LastStroke - 1) :
               traceDrag >= 0 ? 0 : -1,
        Handles = trace.Handles.Select(h => line[h]).ToArray(),
        HotHandle = hot >= trace.Handles.Count ? -1 : hot
      };
      if (band) TraceVisual.Content = line.Length > 1
          ? BandAlong(line, trace.Closed, System.Windows.Media.Color.FromRgb(249, 115, 22)) : null;
      Overlay.InvalidateVisual();
    }

    /// <summary>A tube strip along a polyline, closed when asked, thinned to at most about
    /// 1500 points.</summary>
    System.Windows.Media.Media3D.Model3D BandAlong(IList<System.Windows.Media.Media3D.Point3D> line, bool closed,
      System.Windows.Media.Color col) {
      // 4500 points give step 3, or 1500 tube points.
      int step = Math.Max(1, line.Count / 1500);
      var pts = new List<System.Windows.Media.Media3D.Point3D>();
      for (int i = 0; i < line.Count; i += step) pts.Add(line[i]);
      // An open tube must still reach the loose end. A closed one wraps round to its first point.
      if (!closed && pts[^1] != line[^1]) pts.Add(line[^1]);
      // The radius is 0.3 % of the model's longest side at print scale, never below 0.3.
      double r = Math.Max(0.3, 0.003 * current.Info.Longest * TraceS);
      return SceneBuilder.TubeAlong(pts, closed, r, col);
    }

    void UpdateTracePanel() {
      if (tracePanel == null || !traceMode || trace == null) return;
      string msg;
      bool bad = false;
      if (traceTrees == null) msg = "Getting the model ready for tracing …";
      else if (trace.Count == 0) msg = "Drag along the model where the cut should go. Right-drag turns the model: carry on from the orange end, all the way round to the green start.";
      else if (!trace.Closed) msg = string.Format(IC, "{0:F0} mm so far. Drag on from the orange end, or click further along to join it up straight. Back at the green start, it closes.", trace.Length * TraceS);
      else if (traceFit == null || traceFit.Problem != null) { msg = traceFit?.Problem ?? "That line can't be cut along."; bad = true; }
      else if (traceFace == SeamFace.Flat) msg = string.Format(IC, "Closed: {0:F0} mm long. A flat cut leaves your line by up to {1:F1} mm.", traceFit.LengthMm, traceFit.StrayMm);
      else msg = string.Format(IC, "Closed: {0:F0} mm long, up to {1:F1} mm off flat. Drag a handle to move it, or right-click one to remove it.", traceFit.LengthMm, traceFit.StrayMm);
      traceText.Text = msg;
      traceText.Foreground = bad ? Th.B("Bad") : Th.B("InkSoft");
      suppressFace = true;
      // Buttons are found by casting the face to an index, so the labels array must stay in
      // SeamFace value order: Follow, Step, Flat.
      traceFaceButtons[(int)traceFace].IsChecked = true;
      suppressFace = false;
      traceCutButton.IsEnabled = TraceCanCut;
      traceCutButton.Content = traceEditing != null ? "Update the cut" : "Cut here";
      traceUndoButton.IsEnabled = trace.Strokes > 0;
      traceCloseButton.Visibility = !trace.Closed && trace.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    bool TraceCanCut => trace != null && trace.Closed && traceFit?.Problem == null && traceFit?.Plane != null;

    /// <summary>Adds the closed line as a new cut, or makes it an edit of the cut it was
    /// adjusted from, which keeps that cut's condition and reorientation.</summary>
    void FinishTrace() {
      if (!TraceCanCut || current == null) return;
      var plan = current.Plan;
      var spec = traceFit.Plane;
      // Follow is stored as null. FaceName and EditSeamLine read null as Follow.
      spec.SeamFace = traceFace == SeamFace.Follow ? null : traceFace;
      // If the cut being edited is no longer in the plan, IndexOf gives -1 and the line is added
      // as a new cut.
      int i = traceEditing != null ? plan.Planes.IndexOf(traceEditing) : -1;
      bool edit = i >= 0;
      if (edit) {
        spec.CondMask = traceEditing.CondMask;
        spec.CondValue = traceEditing.CondValue;
        spec.Reorient = traceEditing.Reorient;
        plan.Planes[i] = spec;
      } else {
        plan.Planes.Add(spec);
        i = plan.Planes.Count - 1;
      }
      // Cleared before leaving the mode, so turning tracing on again for the same model does not
      // bring the finished line back.
      trace = null;
      traceEditing = null;
      traceFit = null;
      traceObject = null;
      SetTraceMode(false);
      CutsChanged(plan);
      Checkpoint("trace" + plan.Planes.Count + "-" + undo.Count);
      RefreshCutsPanel(i);
      UpdateScaleResults();
      UpdateScene(false);
      StatusText.Text = edit ? "Moved the traced cut." : "Added a cut along the traced line (Ctrl+Z to undo).";
    }

    void EditSeamLine() {
      int i = planesList.SelectedIndex;
      if (current == null || i < 0 || i >= current.Plan.Planes.Count || current.Plan.Planes[i].Seam == null) return;
      var spec = current.Plan.Planes[i];
      // Leaving first lets the SetTraceMode(true) below get past its already-on check and refresh
      // the panel. Because traceObject matches, it keeps the loaded line instead of starting over.
      SetTraceMode(false);
      trace = SeamTrace.FromLine(spec.Seam, TraceHandleMm / TraceS);
      traceObject = current.Plan.ObjectId;
      traceEditing = spec;
      traceFace = spec.SeamFace ?? SeamFace.Follow;
      traceLeftAnchor = true;                                // an adopted line's end is already on the model
      SetTraceMode(true);
      TraceChanged();          // shows the loaded line; turning the mode on does not raise Changed
      UpdateScene(false);                                    // hide the cut being adjusted while it is traced
    }

    static double SeamLength(PlaneSpec pl) {
      double len = 0;
      // The modulo adds the closing segment from the last point back to the first.
      for (int j = 0; j < pl.Seam.Count; j++) len += Math.Sqrt(G3.Dist2(pl.Seam[j], pl.Seam[(j + 1) % pl.Seam.Count]));
      return len;
    }

    static string FaceName(PlaneSpec pl) => pl.SeamFace switch {
      SeamFace.Step => "keeps a step",
      SeamFace.Flat => "flat plane",
      _ => "follows the line"
    };

    /// <summary>How far the traced points lie off the cut's flat plane, at print scale.</summary>
    double SeamStray(PlaneSpec pl, double S) {
      var F = pl.Frame(current.Info);
      return pl.Seam.Max(p => Math.Abs(F.H(p) - F.D)) * S;
    }

    void FillSeamRow(PlaneRow row, ObjectPlan plan, double S, int i) {
      var pl = plan.Planes[i];
      row.Title = string.Format(IC, "Traced line, {0:F0} mm", SeamLength(pl) * S);
      var bits = new List<string> { FaceName(pl), AppliesText(plan, i) };
      // Reorient 0 means no side is stood on the cut.
      if (pl.Reorient != 0) bits.Add((pl.Reorient > 0 ? "+" : "−") + " side stands on it");
      row.Detail = string.Join(" · ", bits);
    }
  }
}
