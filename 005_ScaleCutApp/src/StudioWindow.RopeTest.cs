using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Media.TextFormatting;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using Microsoft.Win32;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Opens a job and walks the first cut as far as cutting it, driving the mouse
    /// itself. Standing in for the user so a change to handle moving, to the line or
    /// to what gets seen can be tested and seen in a picture. <paramref name="says"/>
    /// is what the card has to say once the cut exists.
    /// </summary>
    async Task RopeTest(string jobPath, string outDir, string? says)
    {
        int n = 0;
        // Each failed check adds one to n, and n becomes the exit code, so 0 means every check
        // passed.
        void ok(bool c, string what) { if (!c) n++; LogAsync((c ? "ropetest: ok  " : "ropetest: BAD ") + what); }
        await OpenJobPath(jobPath);
        ShowStep(2);
        SelectObject(objectRows[0]);
        var plan = current.Plan!;
        var info = current.Info!;
        double S = TraceS;
        var src = ws.Object(plan.ObjectId);

        if (says != null)
        {
            // A job whose cut is a traced line: select it, and say what it says.
            ok(plan.Planes[0].Seam != null, "the job's cut is a traced one");
            ok(flatEditor.Visibility != Visibility.Visible && seamEditor.Visibility == Visibility.Visible,
                "the card shows the line's options");
            await WaitStats();
            await Task.Delay(500); // let the verdict be drawn
            string got = string.Join(" | ", verdictPanel.Children.OfType<Border>()
                .Select(b => (b.Child as TextBlock)?.Text));
            LogAsync($"ropetest: says {got} / {statsDetail.Text}");
            ok(got.Contains(says), $"it says: {says}");
            if (says.Contains("joined"))
                ok(Overlay.Marks.Count > 0, "and the view points at where");
            yaw = -55; pitch = 25; UpdateCamera();
            await Task.Delay(1500);
            Snap(Path.Combine(outDir, "j1_says.png"));
            FlushLog();
            File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
            // Exits with the number of failed checks.
            Application.Current.Shutdown(n);
            return;
        }

        // A plane with no cut, and the trace described as it would have been drawn.
        var base_ = plan.Planes[0].Clone();
        var rings = RingCuts.Analyze(ws, src, new() { base_ }, 0, S);
        PaintRefs.Reset();
        // Prefers the largest ring that is picked and not minor, and falls back to the largest of
        // all. First() throws if the analysis found no rings.
        var ring = rings.Rings.Where(r => !r.Minor && r.Picked).OrderByDescending(r => r.Area).FirstOrDefault()
                   ?? rings.Rings.OrderByDescending(r => r.Area).First();
        ClearPlanes();
        var fr = base_.Frame(info);
        double big = 0;
        // Xyz holds flat x,y,z triples, so k steps by 3. big ends as the farthest loop point from
        // the ring centre.
        foreach (var l in ring.Loops) for (int k = 0; k < l.Xyz.Length; k += 3)
            big = Math.Max(big, Math.Sqrt(G3.Dist2(ring.Center, new[] { l.Xyz[k], l.Xyz[k + 1], l.Xyz[k + 2] })));
        // The wobble is 6 mm in model units, or 12% of the ring's reach if that is smaller. For
        // example, with S = 1 and big = 100, that is min(6, 12) = 6.
        double amp = Math.Min(6 / S, big * 0.12);

        // What to trace along: points on the mesh, found by casting in from outside the
        // ring, with a wobble along the plane's normal.
        var surf = src.Comps.Select(c => new TriBvh(ws.PartMesh(c))).ToList();
        var aim = new List<double[]>(); var aimOut = new List<double[]>();
        for (int k = 0; k < 240; k++)
        {
            double th = 2 * Math.PI * k / 240;
            // Sin(3θ) gives three bumps along the normal on one trip round the ring.
            double bump = amp * Math.Sin(3 * th);
            var o = new[] { fr.U[0] * Math.Cos(th) + fr.W[0] * Math.Sin(th),
                            fr.U[1] * Math.Cos(th) + fr.W[1] * Math.Sin(th),
                            fr.U[2] * Math.Cos(th) + fr.W[2] * Math.Sin(th) };
            var from = G3.Add(G3.Add(ring.Center, G3.Mul(fr.N, bump)), G3.Mul(o, big * 1.6));
            var back = G3.Mul(o, -1);
            double whack = double.MaxValue;
            // Keeps the nearest hit over all components. A ray that hits nothing leaves whack at
            // MaxValue and its angle is dropped, so aim and aimOut always grow together and stay
            // index-aligned.
            foreach (var s in surf) if (s.Raycast(from, back, big * 2.6, out double dd) >= 0 && dd < whack) whack = dd;
            if (whack < double.MaxValue) { aim.Add(G3.Add(from, G3.Mul(back, whack))); aimOut.Add(o); }
        }
        // At least 200 of the 240 rays have to land on the mesh.
        ok(aim.Count > 200, $"{aim.Count} points to trace through");
        var scene = ToScene(ring.Center[0], ring.Center[1], ring.Center[2], info, S);
        UpdateScene(true); await Task.Delay(4000); UpdateLayout();
        target = scene; dist = Math.Max(60, big * S * 4.5);
        Func<double[], Point> screen = D =>
        {
            // The same projection the view draws with, from model units to view pixels.
            CurrentView.Project(ToScene(D[0], D[1], D[2], info, S), out Point p, out _);
            return p;
        };
        Action<double[]> hover = o =>
        {
            // turn the model so that the side o points to faces the camera
            double u = o[0] * fr.U[0] + o[1] * fr.U[1] + o[2] * fr.U[2];
            double w = o[0] * fr.W[0] + o[1] * fr.W[1] + o[2] * fr.W[2];
            double up = o[0] * fr.N[0] + o[1] * fr.N[1] + o[2] * fr.N[2];
            yaw = Math.Atan2(w, u) * 180 / Math.PI;
            // Rounding can push the dot product just past ±1, where Asin gives NaN, hence the
            // clamp.
            pitch = Math.Asin(Math.Clamp(up, -1, 1)) * 180 / Math.PI;
            UpdateCamera();
        };

        SetTraceMode(true);
        ok(traceMode && tracePanel.Visibility == Visibility.Visible, "Trace a cut turns tracing on and shows its panel");
        // The model is made ready for tracing in the background; wait for it.
        for (int tries = 0; traceTrees == null && tries < 600; tries++) await Task.Delay(100);
        ok(traceTrees != null, "the model is ready to be traced");
        ok(!traceCutButton.IsEnabled, "there is nothing to cut yet");

        // A press off the model starts nothing.
        hover(aimOut[0]);
        await Task.Delay(1200);
        // (3, 3) is the view's corner, away from the model.
        PressAt(new Point(3, 3), MouseButton.Left);
        await ReleaseAt(new Point(3, 3), MouseButton.Left, true);
        ok(trace.Count == 0, "a press off the model starts nothing");

        // Right-drag turns the model. It is drawn on the overlay, so the line has to stop
        // drawing while it happens, or every turn leaves part of the old one behind.
        double yaw0 = yaw;
        PressAt(screen(aim[0]), MouseButton.Right);
        MoveTo(new Point(screen(aim[0]).X + 40, screen(aim[0]).Y));
        await ReleaseAt(new Point(screen(aim[0]).X + 40, screen(aim[0]).Y), MouseButton.Right, true);
        ok(yaw != yaw0 && trace.Count == 0, "right-drag turns the model and draws nothing");

        // The ring is drawn in six strokes. Every stroke has to lay something; the
        // second is taken back and drawn again.
        hover(aimOut[0]);
        // With 240 points, each stroke covers 40. The last stroke takes whatever is left, so with
        // 230 points it covers points 190 to 230.
        int strokes = 6, p0 = aim.Count / strokes;
        for (int i = 0, begin = 0; i < strokes && !trace.Closed; i++)
        {
            // The loop stops early once the line closes.
            int end = i == strokes - 1 ? aim.Count : begin + p0;
            Func<Task> stroke = async () =>
            {
                PressAt(screen(aim[begin]), MouseButton.Left);
                for (int k = begin + 1; k < end; k++)
                    MoveTo(screen(aim[k]));
                // The last stroke ends at aim.Count, which wraps to aim[0], so its release lands
                // back on the start.
                await ReleaseAt(screen(aim[end % aim.Count]), MouseButton.Left, true);
            };
            hover(aimOut[(begin + end) / 2 % aim.Count]);
            // Only the first stroke waits long enough for the view to settle after the turn.
            await Task.Delay(i == 0 ? 600 : 80);
            int before = trace.Count;
            await stroke();
            ok(trace.Count > before, $"stroke {i + 1} lays {trace.Count - before} points");
            if (i == 1) // it reads taken away, and a second stroke goes
            {
                await Task.Delay(300); Snap(Path.Combine(outDir, "t1_laying.png"));
                int had = trace.Count;
                // Take back must return to the count from before this stroke, and stroking again
                // must reach the count from after it.
                ok(TraceUndo() && trace.Count == before, "take back removes the last stroke");
                await stroke();
                ok(trace.Count == had, "and the same stroke lays the same line again");
                SetTraceMode(false);
                ok(!traceMode && trace != null && trace.Count == had, "Esc leaves tracing and keeps the line");
                SetTraceMode(true);
                ok(traceMode && trace.Count == had, "coming back carries on with it");
            }
            begin = end;
        }
        if (!trace.Closed)
        {
            LogAsync($"ropetest: the loose end is {Math.Sqrt(G3.Dist2(trace.LooseEnd, trace.Anchor)) * S:F1} mm from the start");
            hover(G3.Norm(G3.Sub(trace.Anchor, ring.Center)));
            // With the start in sight, a click on it closes the line; otherwise the
            // panel's button does.
            if (!TraceHidden(TraceScene(trace.Anchor)))
            {
                var pt = screen(trace.Anchor);
                PressAt(pt, MouseButton.Left);
                await ReleaseAt(pt, MouseButton.Left, true);
                ok(trace.Closed, "a click on the green start closes the line");
            }
            else
            {
                ok(traceCloseButton.Visibility == Visibility.Visible, "with the start out of sight, Close the line is there");
                CloseTraceStraight();
            }
        }
        await Task.Delay(300); Snap(Path.Combine(outDir, "t2_closed.png"));
        ok(trace.Closed, "back at the start, the line closes");
        ok(traceFit != null && traceFit.Problem == null, "the line can be cut along: "
            + (traceFit == null ? "no fit" : traceFit.Problem ?? $"{traceFit.LengthMm:F0} mm, strays {traceFit.StrayMm:F1} mm"));
        ok(traceCutButton.IsEnabled, "and Cut here is on");
        // How far each point of the line is from where the mouse went, sorted: the
        // median is the typical distance, the last the worst.
        var sorted = trace.Points.Select(p =>
        {
            // Brute-force nearest aim point, which is quadratic in the number of points but small
            // here.
            var q = aim.OrderBy(a => G3.Dist2(p, a)).First();
            return Math.Sqrt(G3.Dist2(p, q)) * S;
        }).OrderBy(x => x).ToList();
        // The median has to stay under 5 mm and the worst under 30 mm.
        ok(sorted[sorted.Count / 2] < 5 && sorted[sorted.Count - 1] < 30,
            $"the line follows the mouse: typically {sorted[sorted.Count / 2]:F2} mm from it, at most {sorted[sorted.Count - 1]:F2} mm");

        hover(aimOut[0]); await Task.Delay(100);

        // and it can be taken apart: one handle moved on to the skin, one out of reach
        // round the back, one taken away and one clicked back into existence.
        Func<int> mid = () =>
        {
            // the handle nearest the middle of the view that the mouse can reach
            int best = -1;
            double bestDist2 = double.MaxValue;
            for (int i = 0; i < trace.Handles.Count; i++)
            {
                var s = screen(trace.Points[trace.Handles[i]]);
                // Skips handles whose screen spot hits another handle or none, such as ones round
                // the back or covered by another.
                if (Overlay.HandleAt(s) != i) continue;
                // This is the squared pixel distance from the view's centre (300, 300), not a
                // depth.
                var dist2 = (s.X - 300) * (s.X - 300) + (s.Y - 300) * (s.Y - 300);
                if (dist2 < bestDist2) { bestDist2 = dist2; best = i; }
            }
            return best;
        };
        int h = mid();
        ok(h >= 0, $"{trace.Handles.Count} handles, and one is in view");
        var s0 = screen(trace.Points[trace.Handles[h]]);
        ok(Overlay.HandleAt(s0) == h, "the mouse finds it");
        var was = (double[])trace.Points[trace.Handles[h]].Clone();
        // The modulo wraps to handle 0 when h is the last handle.
        var beforeNext = (double[])trace.Points[trace.Handles[(h + 1) % trace.Handles.Count]].Clone();
        PressAt(s0, MouseButton.Left);
        MoveTo(new Point(s0.X, s0.Y - 10));
        MoveTo(new Point(s0.X, s0.Y - 25));
        await ReleaseAt(new Point(s0.X, s0.Y - 25), MouseButton.Left, true);
        var moved = trace.Points[trace.Handles[h]];
        ok(Math.Sqrt(G3.Dist2(moved, was)) * S > 0.5, $"dragging moves it {Math.Sqrt(G3.Dist2(moved, was)) * S:F1} mm");
        double near = double.MaxValue;
        foreach (var tr in surf)
            if (tr.Nearest(moved, 5 / S, out double nd, new double[3]) >= 0) near = Math.Min(near, nd);
        ok(near * S < 0.05, $"and it lands on the skin ({near * S:F3} mm)");
        // A squared distance under 1e-18 means the point moved by less than 1e-9 model units, so
        // it did not move.
        ok(G3.Dist2(trace.Points[trace.Handles[(h + 1) % trace.Handles.Count]], beforeNext) < 1e-18,
            "the next handle stays where it was");
        ok(traceFit != null && traceFit.Problem == null, "the line still works");

        // a handle round the back is there, but the mouse can't pick it
        int hidden = -1;
        for (int i = 0; i < trace.Handles.Count && hidden < 0; i++)
            if (TraceHidden(TraceScene(trace.Points[trace.Handles[i]]))) hidden = i;
        ok(hidden >= 0 && Overlay.HandleAt(screen(trace.Points[trace.Handles[hidden]])) != hidden,
            "a handle round the back is out of reach");

        // right-click takes one away; a click on the line puts one back
        int n0 = trace.Handles.Count, hr = mid();
        s0 = screen(trace.Points[trace.Handles[hr]]);
        PressAt(s0, MouseButton.Right);
        await ReleaseAt(s0, MouseButton.Right, true);
        ok(trace.Handles.Count == n0 - 1, "right-click takes a handle away");

        // and a click on the line, where the taken handle was, puts one back
        int hb = Math.Max(0, hr - 1), ha = Math.Min(trace.Handles.Count - 1, hr);
        int wantIn = (trace.Handles[hb] + trace.Handles[ha]) / 2;
        // The click is only tried where that point is in view and no handle already sits under it.
        // Otherwise the check is skipped.
        if (!TraceHidden(TraceScene(trace.Points[wantIn])) && Overlay.HandleAt(screen(trace.Points[wantIn])) < 0)
        {
            var sp = screen(trace.Points[wantIn]);
            PressAt(sp, MouseButton.Left); await ReleaseAt(sp, MouseButton.Left, true);
            ok(trace.Handles.Count == n0, "a click on the line makes a new one");
        }
        await Task.Delay(300); Snap(Path.Combine(outDir, "t3_handles.png"));

        // and it answers for itself: a line that goes back on itself can't be cut,
        // and the view points at where
        var good = trace;
        var other = new List<double[]>();
        for (int k = 0; k < 120; k++)
        {
            // With x = sin θ and y = sin 2θ, θ = 0 and θ = π both give (0, 0). The figure-eight
            // crosses itself once at the ring centre, so one mark is expected.
            double th = 2 * Math.PI * k / 120, amp2 = big * 0.5;
            other.Add(G3.Add(G3.Add(ring.Center, G3.Mul(fr.U, amp2 * Math.Sin(th))),
                             G3.Mul(fr.W, amp2 * Math.Sin(2 * th))));
        }
        // The handle spacing is converted from mm to model units.
        trace = SeamTrace.FromLine(other, TraceHandleMm / S);
        TraceChanged();
        ok(traceFit.Problem != null && !traceCutButton.IsEnabled,
            $"a line that doubles back can't be cut: {traceFit.Problem}");
        ok(Overlay.Marks.Count == 1, "and the view points at where");
        await Task.Delay(300); Snap(Path.Combine(outDir, "t4_doubles_back.png"));
        // Putting the same object back returns the line to exactly its earlier state.
        trace = good;
        TraceChanged();
        ok(traceCutButton.IsEnabled && Overlay.Marks.Count == 0, "back on the good line");

        // Cut here is the same command as the screen's button, and leaves tracing
        FinishTrace();
        plan = current.Plan!;
        ok(!traceMode && plan.Planes.Count == 1 && plan.Planes[0].Seam != null,
            "Cut here makes the cut and leaves tracing");
        job.Save(Path.Combine(outDir, "traced_job.json"));
        ok(planeRows[0].Title.StartsWith("Traced line", StringComparison.Ordinal),
            $"the list says what it is: {planeRows[0].Title} · {planeRows[0].Detail}");
        ok(flatEditor.Visibility != Visibility.Visible && seamEditor.Visibility == Visibility.Visible,
            "the card shows the line's options, not a plane's");

        // What the traced cut comes to: the verdict says it divides the object and
        // that its curved face can't lie flat.
        await WaitStats(); await Task.Delay(500);
        string verdict = string.Join(" | ", verdictPanel.Children.OfType<Border>()
            .Select(b => (b.Child as TextBlock)?.Text));
        LogAsync($"ropetest: says {verdict} / {statsDetail.Text}");
        yaw = -55; pitch = 25; UpdateScene(true); await Task.Delay(1500);
        Snap(Path.Combine(outDir, "t5_cut.png"));
        ok(verdict.Contains("Divides"), "it divides the object");
        ok(verdict.Contains("can't lie flat"), "and says a curved face can't lie flat");

        // Take the cut away and bring it back: the trace's points and handles are in
        // the job, so a cut comes back exactly as it was made.
        string jsonBefore = job.ToJson();
        Undo(); await Task.Delay(200);
        ok(current.Plan.Planes.Count == 0, "undo takes the cut away");
        Redo(); await WaitStats(); await Task.Delay(300);
        ok(job.ToJson() == jsonBefore, "redo brings it back");
        plan = current.Plan!;

        // And the two other ways to face a cut that has a line: a step, and a flat plane.
        seamFaceButtons[1].IsChecked = true;
        ok(plan.Planes[0].SeamFace == SeamFace.Step, "Keep a step goes into the job");
        await WaitStats(); await Task.Delay(300);
        LogAsync($"ropetest: with a step, says {string.Join(" | ", verdictPanel.Children.OfType<Border>().Select(b => (b.Child as TextBlock)?.Text))}");
        seamFaceButtons[2].IsChecked = true;
        ok(plan.Planes[0].SeamFace == SeamFace.Flat, "Flat plane goes into the job");
        await WaitStats(); await Task.Delay(300);
        string flatSays = string.Join(" | ", verdictPanel.Children.OfType<Border>().Select(b => (b.Child as TextBlock)?.Text));
        LogAsync($"ropetest: flat, says {flatSays} / {statsDetail.Text}");
        ok(flatSays.Contains("Flat cut"), "a flat one is measured as a flat cut");
        UpdateScene(false); await Task.Delay(1200); Snap(Path.Combine(outDir, "t6_flat.png"));

        // back to following the line, the default
        seamFaceButtons[0].IsChecked = true;
        // A null SeamFace is how the default, following the line, is stored.
        ok(plan.Planes[0].SeamFace == null, "Follow the line is the default, and leaves nothing in the job");
        await WaitStats();
        var curved = plan.Planes[0];

        // Edit: the line comes back, it is the same plane that was cut rather than a
        // new one, and tweaking one handle gives a cut that says so.
        string jsonBeforeEdit = job.ToJson();
        EditSeamLine();
        ok(traceMode && trace.Closed && (string)traceCutButton.Content == "Update the cut", "Edit the line brings its handles back");
        for (int k = 0; k < 600 && traceTrees == null; k++) await Task.Delay(100);
        await Task.Delay(200);
        int handleMoves = 0;
        // Steps round about twelve sides of the model (every 20th of 240). Max(1, …) keeps the
        // step above 0 when there are fewer than 12 points. The loop stops once a handle has moved
        // and the line can be cut.
        for (int i = 0; i < aimOut.Count && (handleMoves <= 0 || !TraceCanCut); i += Math.Max(1, aimOut.Count / 12))
        {
            EditSeamLine();
            hover(aimOut[i]);
            int m = mid();
            if (m >= 0)
            {
                var s = screen(trace.Points[trace.Handles[m]]);
                PressAt(s, MouseButton.Left); MoveTo(new Point(s.X, s.Y + 5));
                await ReleaseAt(new Point(s.X, s.Y + 5), MouseButton.Left, true);
                handleMoves++;
            }
        }
        ok(TraceCanCut, $"a moved line can be cut along, after {handleMoves} tr{(handleMoves == 1 ? "y" : "ies")}");
        FinishTrace();
        plan = current.Plan!;
        // The plan still holds exactly one plane, and it is a different object from the one before
        // the edit.
        ok(plan.Planes.Count == 1 && !ReferenceEquals(plan.Planes[0], curved) && plan.Planes[0].Seam != null,
            "the cut is changed, not added to");

        // ...and undo brings the line back as it was
        Undo(); await Task.Delay(200);
        // Undo must restore the job text from before the edit began.
        ok(job.ToJson() == jsonBeforeEdit, "undo brings the old line back");

        // and the finished file is the same as any other
        await WaitStats(); await BuildAndFinish(outDir, 2, ok, () => n);
    }
}
