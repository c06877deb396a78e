/*
 * Handles pointer movement over the 3D view and runs a scripted screenshot check of the whole
 * window. Movement is routed in priority order: an active plane drag, then an unfinished stroke,
 * then trace mode, then hover highlighting when no button is held, and finally camera tumble or
 * pan once a press has moved far enough. The wheel zooms by changing the camera distance. SelfTest
 * walks the steps with fixed delays so each view can render before it is snapped. It checks undo,
 * locked joints, the build output, logging, update parsing and saved defaults, then exits with 0
 * or the code of the last failed check.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Cytaren.Ops;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    // ===== plane dragging and camera =====

void MoveTo(Point p)
{
    // A plane drag takes every move, so no hover or camera change happens while it lasts.
    if (planeDragging) { DragPlaneTo(p); return; }
    // While a stroke has a start point, movement only moves its end point and repaints the
    // overlay.
    if (Overlay.StrokeA is not null)
    {
        Overlay.StrokeB = p;
        Overlay.InvalidateVisual();
        return;
    }
    if (traceMode && dragButton is null) { TraceMove(p); return; }
    if (dragButton is null)
    {
        // The grip is only tested outside draw and face modes. The ring hit test is skipped,
        // giving -1, when drawing or when the grip is already hot.
        bool gt = !drawMode && !faceMode && Overlay.GripAt(p);
        int h = (drawMode || gt) ? -1 : Overlay.RingAt(p);
        // Repainting and the cursor change happen only when the hover state changes, not on every
        // move; a null cursor falls back to the inherited one.
        if (h != Overlay.Hover || gt != Overlay.GripHot)
        {
            Overlay.Hover = h; Overlay.GripHot = gt;
            ViewHost.Cursor = (drawMode || faceMode) ? Cursors.Cross
                : gt ? Cursors.SizeAll : (h >= 0 ? Cursors.Hand : null!);
            Overlay.InvalidateVisual();
        }
        return;
    }
    // A press must travel at least 3 pixels from where it started before the camera moves. After
    // that, pressMoved stays set, so smaller steps are applied too.
    if (!pressMoved)
    {
        var d = p - pressPoint;
        if (d.Length < 3) return;
    }
    pressMoved = true;
    double dx = p.X - lastMouse.X, dy = p.Y - lastMouse.Y;
    lastMouse = p;
    // The tumble button is right in draw, trace and face modes and left otherwise; any other held
    // button pans.
    if (dragButton == ((drawMode || traceMode || faceMode) ? MouseButton.Right : MouseButton.Left))
    {   // tumble
        // Each pixel turns the camera 0.4 degrees. Pitch is clamped to -89..88.5, so pitch 88 with
        // dy 5 gives 90, clamped to 88.5.
        yaw -= dx * 0.4;
        pitch = Math.Max(-89, Math.Min(88.5, pitch + dy * 0.4));
    }
    else
    {   // pan
        double yr = yaw * Math.PI / 180, pr = pitch * Math.PI / 180;
        // fwd is the unit view direction from yaw and pitch in degrees with z up. The pitch clamp
        // keeps it off vertical, so the cross product with z never has zero length.
        var fwd = new Vector3D(-Math.Cos(pr) * Math.Cos(yr), -Math.Cos(pr) * Math.Sin(yr), -Math.Sin(pr));
        var right = Vector3D.CrossProduct(fwd, new Vector3D(0, 0, 1)); right.Normalize();
        var up = Vector3D.CrossProduct(right, fwd); up.Normalize();
        // Pan speed grows with distance: at dist 1000, a 10 pixel move shifts the target 13 units.
        double s = dist * 0.0013;
        target = target - right * (dx * s) + up * (dy * s);
    }
    UpdateCamera();
}

void View_MouseWheel(object sender, MouseWheelEventArgs e)
{
    // Each unit of wheel delta scales distance by 0.9985. One 120 notch gives about 0.835, roughly
    // 16% closer; negative deltas zoom out, and 10 is the floor.
    dist = Math.Max(10, dist * Math.Pow(0.9985, e.Delta));
    UpdateCamera();
}

    // ===== screenshot test =====

async Task SelfTest(string jobPath, string outDir)
{
    Directory.CreateDirectory(outDir);
    await OpenJobPath(jobPath, true);
    await Task.Delay(2500);
    Snap(Path.Combine(outDir, "1_model.png"));
    ShowStep(2);
    // Picks the second object row, or the first when there is only one.
    SelectObject(objectRows[Math.Min(1, objectRows.Count - 1)], 0, true);
    if (planesList.Items.Count > 0) planesList.SelectedIndex = 0;
    await Task.Delay(5000);
    Snap(Path.Combine(outDir, "2_cuts.png"));
    // The tilt before the change is kept so the log can show whether undo restored it. -1 in the
    // log means there are no planes.
    double before = current.Plan.Planes.Count > 0 ? current.Plan.Planes[0].TiltA : 0;
    tiltASlider.Value = 12;
    await Task.Delay(5000);
    Snap(Path.Combine(outDir, "3_tilted_cut.png"));
    Undo();
    await Task.Delay(800);
    LogAsync(string.Format(IC, "selftest: tilt {0} -> 12 -> undo -> {1} (undo stack {2}, redo {3})",
        before, current.Plan.Planes.Count > 0 ? current.Plan.Planes[0].TiltA : -1, undo.Count, redo.Count));
    ShowStep(1);
    await Task.Delay(600);
    Snap(Path.Combine(outDir, "4_scale.png"));
    await DoRun(false);
    ViewPieces.IsChecked = true; ShowStep(3);
    await Task.Delay(4500);
    Snap(Path.Combine(outDir, "5_pieces_joints.png"));
    int rc = 0;

    // pin a joint, run again, and prove the joint did not move.
    var jointsBefore = lastResult.Pairs.Select(mp => mp.PinText).ToList();
    // Joints are compared as pin text in order; any difference after the locked re-run sets code
    // 3.
    LockFromLastRun();
    int lockedFaces = LockedFaces;
    await DoRun(false);
    var jointsAfter = lastResult.Pairs.Select(mp => mp.PinText).ToList();
    LogAsync(string.Format(IC, "selftest: locked {0} face(s); locked re-run {1}", lockedFaces,
        jointsBefore.SequenceEqual(jointsAfter) ? "kept every joint" : "CHANGED THE JOINTS"));
    if (!jointsBefore.SequenceEqual(jointsAfter)) rc = 3;
    Snap(Path.Combine(outDir, "5b_locked.png"));
    ViewGallery.IsChecked = true; ShowStep(4);
    await Task.Delay(1500);
    Snap(Path.Combine(outDir, "6_plates_print.png"));
    // Open every closed group of the print step, look at it in two places,
    // then close them again.
    var opened = Logical<Expander>(steps[4].Item3).Where(x => !x.IsExpanded).ToList();
    foreach (var x in opened) x.IsExpanded = true;
    await Task.Delay(400);
    StepScroll.ScrollToVerticalOffset(StepScroll.ScrollableHeight * 0.4);
    await Task.Delay(500);
    Snap(Path.Combine(outDir, "6b_print_supports.png"));
    StepScroll.ScrollToBottom();
    await Task.Delay(500);
    Snap(Path.Combine(outDir, "6c_print_plates.png"));
    foreach (var x in opened) x.IsExpanded = false;
    ViewAssembly.IsChecked = true; ShowStep(5);
    await Task.Delay(1500);
    Snap(Path.Combine(outDir, "7_assembly_export.png"));
    StepScroll.ScrollToBottom();
    await Task.Delay(500);
    Snap(Path.Combine(outDir, "7b_slice_check.png"));
    StepScroll.ScrollToTop();
    ViewPlate.IsChecked = true;
    await Task.Delay(4500);
    Snap(Path.Combine(outDir, "8_plate.png"));

    // Point the next build at an absolute path, then check that the file
    // was written and that it passed its check.
    job.OutputPath = Path.Combine(Path.GetFullPath(outDir), "selftest_build.3mf");
    RebindSettingsOnly();
    job.Save(Path.Combine(outDir, "selftest_job.json"));
    await DoRun(true);
    // Code 2 covers both a missing file and a status that reports a failed check.
    if (!File.Exists(job.OutputPath)) { rc = 2; LogAsync("selftest: BUILD WROTE NOTHING"); }
    else if (StatusText.Text.Contains("CHECK FOUND")) { rc = 2; LogAsync("selftest: THE BUILT FILE FAILED ITS CHECK"); }

    // the areas kept clear in the job
    LogAsync(string.Format(IC, "selftest: {0} area(s) kept clear: {1}",
        job.KeepOuts == null ? 0 : job.KeepOuts.Count,
        job.KeepOuts == null ? "-" : string.Join("; ", job.KeepOuts.Select(b =>
            string.Format(IC, "{0:0},{1:0}-{2:0},{3:0}", b[0], b[1], b[2], b[3])))));

    // the filament map argument the slicer would get for plate 1
    string fm = Slicer.FilamentMapArg(job.OutputPath, 1);
    LogAsync("selftest: plate 1 slice argument" + (fm != null && fm.Length > 0 ? fm : " (no Manual filament map)"));
    // A note written through the engine log must appear in the window log after flushing, or code
    // 8 is set.
    Log.Write("selftest: engine note reached the window");
    FlushLog();
    if (!LogBox.Text.Contains("selftest: engine note reached the window"))
    { rc = 8; LogAsync("selftest: ENGINE NOTES DO NOT REACH THE LOG"); }

    // The update check: a newer version, the same version, and an older one
    // whose page is not allowed.
    var newer = ReadUpdate("{\"version\": \"99.0.0\", \"page\": \"" + PageUrl + "\", \"notes\": \"x\"}", AppVersion);
    var same = ReadUpdate("{\"version\": \"" + AppVersion + "\"}", AppVersion);
    var weird = ReadUpdate("{\"version\": \"1.0.0\", \"page\": \"file:///C:/Windows/notepad.exe\"}", AppVersion);
    LogAsync(string.Format(IC, "selftest: update check reads newer {0}, same {1}, older {2}, odd page kept out {3}",
        newer.Newer, same.Newer, weird.Newer, weird.Page == PageUrl));
    if (!newer.Newer || same.Newer || weird.Newer || weird.Page != PageUrl)
    { rc = 9; LogAsync("selftest: UPDATE CHECK READS version.json WRONG"); }

    // the defaults for a new project round-trip through the settings
    if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SCALECUT_SETTINGS")))
    {
        var savedCorner = job.TowerCorner;
        job.TowerCorner = TowerCorner.FrontRight;
        job.PieceInfillPattern = "gyroid";
        SaveDefaults();
        var n = NewJob();
        bool roundtrip = n.TowerCorner == TowerCorner.FrontRight && n.PieceInfillPattern == "gyroid"
            && n.Objects.Count == 0 && n.SourcePath == "";
        ForgetDefaults();
        bool cleared = NewJob().TowerCorner == TowerCorner.FrontLeft;
        job.TowerCorner = savedCorner;
        job.PieceInfillPattern = "";
        LogAsync("selftest: defaults for new projects " + ((roundtrip && cleared) ? "round-trip" : "DO NOT ROUND-TRIP"));
        if (!(roundtrip && cleared)) rc = 7;
    }

    LogToggle.IsChecked = true;            // open the log
    ShowStep(0);
    await Task.Delay(800);
    Snap(Path.Combine(outDir, "9_log.png"));
    // the About dialog, snapped on its own
    var about = BuildAboutWindow();
    about.Show();
    await Task.Delay(800);
    // The About window is snapped through its own content rather than the main window.
    Snap(Path.Combine(outDir, "10_about.png"), (FrameworkElement)about.Content);
    about.Close();
    LogAsync("selftest: version " + AppVersion + ", build " + BuildDate + ", result " + (rc == 0 ? "OK" : "FAILED (" + rc + ")"));
    FlushLog();
    File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
    // The process exit code is the last failure code, or 0.
    Application.Current.Shutdown(rc);
}
}
