/*
 * Drives the main window through a scripted self-test of a project with several plates, recording
 * each outcome in a log and saving screenshots into the output folder. It opens the project, works
 * on the unlocked plate with the most objects, and checks each plate's marks against Checks.Run.
 * It then arranges that plate, moves two objects to a new plate with undo and redo, moves the
 * plate up one place, packs onto the fewest plates, saves, and reads the file back. The log is
 * written and the application shuts down with the run's exit code. Shot takes each picture, and
 * AboutShot renders the About window off screen for its picture.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using Cytaren.Ops.Arrange;

// PlateFit Studio: the many-plates self-test.
namespace PlateFit.App;

public partial class MainWindow
{
    // A project with several plates: does it open showing each plate's condition, does arranging a
    // plate clear its problems, does moving objects on to a new plate work and undo, are plates
    // renumbered when one goes up one place, and does packing onto the fewest plates leave a project
    // that checks out and saves?
    async Task PlatesSelfTest(string file, string outDir)
    {
        // The exit code starts at 0. The first failed check sets it to 20, and an exception sets 1
        // only if no check has failed, so the code shows which kind of failure came first.
        var rc = 0;
        var log = new List<string>();
        Directory.CreateDirectory(outDir);
        // A failed check is logged but does not stop the run, so one log lists every failure.
        void check(bool ok, string what) { log.Add((ok ? "ok   " : "FAIL ") + what); if (!ok && rc == 0) rc = 20; }
        // A plate with no mark entry gets empty text, which matches neither mark this test
        // compares against.
        string markOf(int id) => plateMarks.TryGetValue(id, out var m) ? m.Text : "";
        try
        {
            await Open(Path.GetFullPath(file), false);
            // Throwing here goes to the catch below, which gives exit code 1.
            if (proj is null) throw new Exception("did not open");
            var plates0 = proj.Plates.Count;
            var items0 = proj.Items.Count;
            check(plates0 >= 3, "a project of several plates: " + plates0);

            // A plate with several objects on it, to work with.
            var busiest = proj.Plates.Where(pl => !pl.Locked).OrderByDescending(pl => proj.On(pl.Id).Count()).First();
            Canvas.PlateId = busiest.Id;
            RefreshAll();
            // The delay lets the window render before the screenshot is taken.
            await Task.Delay(300);
            Shot(outDir, "p1_open.png");

            // Each plate's condition is shown at once.
            var result = Checks.Run(proj, Pack(), proj.Plates.Select(p => p.Id), outlineOnly: false);
            // Only unlocked plates that hold objects are compared; empty and locked plates are
            // skipped.
            foreach (var pl in proj.Plates.Where(p => proj.On(p.Id).Any() && !p.Locked))
            {
                var bad = result.Problems.Any(p => p.Plate == pl.Id && p.Level == Severity.Error);
                check((markOf(pl.Id) == "\uE783") == bad, "plate " + pl.Id + " is marked " + (bad ? "as having problems" : "as it is") + " on opening");
            }

            // Arranging that plate leaves it with no problems, and its mark shows that.
            var wasBad = markOf(busiest.Id) == "\uE783";
            // Both toggles are set before Request() is called.
            ScopePlate.IsChecked = true; GoalPack.IsChecked = true;
            var was = await RunArrange(Request());
            check(was is not null && lastCheck is not null && lastCheck.Errors == 0, "plate " + busiest.Id + " arranged with no problems: " + StatusText.Text);
            check(markOf(busiest.Id) == "\uE73E", "its mark in the list shows that at once" + (wasBad ? " (it was marked as having problems before)" : ""));
            await Task.Delay(300);
            Shot(outDir, "p2_arranged.png");

            // Moving two of them on to a new plate is one undo step.
            var two = Canvas.OnPlate.Take(2).ToList();
            // The undo depth and object count are taken before the move, so the checks below can
            // compare against them.
            var steps = undo.Count;
            var here = Canvas.OnPlate.Count();
            Canvas.Selection.Clear();
            foreach (var o in two) Canvas.Selection.Add(o);
            SyncSelectionToList();
            // The checks below expect that a null target creates a new plate at the end of the
            // list.
            var put = await MoveSelectionTo(null);
            check(put && proj.Plates.Count == plates0 + 1, "two objects moved to a new plate: " + StatusText.Text);
            var fresh = proj.Plates[^1];
            check(two.All(i => i.Plate == fresh.Id) && proj.On(busiest.Id).Count() == here - 2,
                  "they stand on plate " + fresh.Id + ", and plate " + busiest.Id + " has two fewer");
            check(Checks.Run(proj, Pack(), new[] { fresh.Id }).Errors == 0, "the new plate has no problems");
            check(undo.Count == steps + 1, "the move is one step to undo");
            await Task.Delay(300);
            Shot(outDir, "p3_moved_to_new_plate.png");
            // Undo, redo, undo leaves the project as it was after arranging, so later steps start
            // without the extra plate.
            Undo_Click(null, null);
            check(proj.Plates.Count == plates0 && two.All(i => i.Plate == busiest.Id) && proj.On(busiest.Id).Count() == here, "undo puts them back and takes the new plate away");
            Redo_Click(null, null);
            check(proj.Plates.Count == plates0 + 1 && two.All(i => i.Plate == proj.Plates[^1].Id), "redo moves them again");
            Undo_Click(null, null);

            // One plate one place up, keeping its objects.
            var at = proj.Plates.IndexOf(busiest);
            var names = proj.On(busiest.Id).Select(i => i.Name).OrderBy(n => n).ToList();
            // The first plate cannot move up, so this step is skipped for it.
            if (at > 0)
            {
                Canvas.PlateId = busiest.Id;
                RefreshAll();
                PlateUp_Click(null, null);
                check(busiest.Id == at && Canvas.PlateId == at && proj.On(at).Select(i => i.Name).OrderBy(n => n).SequenceEqual(names),
                      "plate " + (at + 1) + " is plate " + at + " now, with its objects: " + StatusText.Text);
                check(proj.Plates.Select(p => p.Id).SequenceEqual(Enumerable.Range(1, proj.Plates.Count)), "the plates are numbered 1 to " + proj.Plates.Count);
                await Task.Delay(300);
                Shot(outDir, "p4_plate_up.png");
                Undo_Click(null, null);
                // After undo, the id is back to at + 1.
                check(busiest.Id == at + 1 && proj.On(at + 1).Count() == names.Count, "undo puts the plate back");
            }

            // Packing onto the fewest plates, dropping the ones that empty.
            ScopeFewest.IsChecked = true; GoalPack.IsChecked = true; DropEmptyCheck.IsChecked = true;
            var packed = await RunArrange(Request());
            check(packed is not null, "packed onto the fewest plates: " + StatusText.Text);
            // This passes if the plate count dropped, or if no plate was left empty.
            check(proj.Plates.Count < plates0 || !proj.Plates.Any(p => proj.On(p.Id).Count() == 0), "plates left: " + proj.Plates.Count + " of " + plates0);
            // Locked plates may stay empty.
            check(!proj.Plates.Any(p => !p.Locked && proj.On(p.Id).Count() == 0), "no plate is empty");
            check(proj.Plates.Select(p => p.Id).SequenceEqual(Enumerable.Range(1, proj.Plates.Count)), "they are numbered 1 to " + proj.Plates.Count);
            // A Plate value above 0 means the item sits on some plate.
            check(proj.Items.Count == items0 && proj.Items.All(i => i.Plate > 0), "all " + items0 + " objects are on them");
            result = Checks.Run(proj, Pack(), proj.Plates.Select(p => p.Id));
            check(result.Errors == 0, "the check finds no problems on any plate (" + result.Errors + ")");
            check(proj.Plates.All(p => markOf(p.Id) == "\uE73E"), "every plate in the list is marked as good");
            await Task.Delay(300);
            Shot(outDir, "p5_fewest_plates.png");

            // And the project saves and reads back, with everything on its own plate and a picture
            // of each plate.
            var platesNow = proj.Plates.Count;
            // ObjectId#Instance identifies each item across save and load. A duplicate key makes
            // ToDictionary throw, which ends the run in the catch.
            var whereTheyStand = proj.Items.ToDictionary(i => i.ObjectId + "#" + i.Instance, i => i.Plate);
            var saved = await Save(Path.Combine(outDir, "plates.3mf"));
            check(saved is not null, "saved: " + StatusText.Text);
            if (saved is not null)
            {
                // Loading runs on a worker thread so the UI thread is not blocked.
                var back = await Task.Run(() => ArrangeProject.Load(saved));
                check(back.Plates.Count == platesNow, "read back: " + back.Plates.Count + " plates");
                check(back.Items.Count == items0 && back.Items.All(i => whereTheyStand.TryGetValue(i.ObjectId + "#" + i.Instance, out var pl) && pl == i.Plate),
                      "every object is on the plate it was put on");
                var again = Checks.Run(back, Pack(), back.Plates.Select(p => p.Id));
                check(again.Errors == 0, "the saved project has no problems (" + again.Errors + ")");
                using (var z = System.IO.Compression.ZipFile.OpenRead(saved))
                {
                    var pics = z.Entries.Select(x => x.FullName).Where(n => Regex.IsMatch(n, @"^Metadata/plate_\d+\.png$")).ToList();
                    // The count must equal the plate count and every number from 1 to that count
                    // must be present, so no picture remains for a dropped plate.
                    check(pics.Count == platesNow && Enumerable.Range(1, platesNow).All(i => pics.Contains("Metadata/plate_" + i + ".png")),
                          "it holds a picture for each of its " + platesNow + " plates and none for the ones left out (" + pics.Count + ")");
                }
                // This step runs only when the fourth argument is "verify" and Slicer() returns a
                // value.
                if (args.Length >= 4 && args[3] == "verify" && Slicer() is { } slicer)
                {
                    var ps = Pack();
                    // Only the first two plates of the read-back project are passed.
                    var report = await Task.Run(() => Verify.Run(saved, back, back.Plates.Select(p => p.Id).Take(2), ps, null, default, slicer));
                    foreach (var line in report.Lines) log.Add("verify: " + line.Trim());
                    check(report.Ok, "Bambu Studio sliced the first plates of the saved project and the G-code keeps every gap");
                }
            }
        }
        catch (Exception ex) { rc = rc == 0 ? 1 : rc; log.Add("FAILED: " + ex); }
        log.Add("result: " + (rc == 0 ? "OK" : "FAILED (" + rc + ")") + ", version " + Version);
        // The window's log text follows, with each line indented and prefixed by "  | ".
        File.WriteAllLines(Path.Combine(outDir, "selftest.log"), log.Concat(LogBox.Text.Split('\n').Select(l => "  | " + l.TrimEnd())));
        // rc becomes the process exit code.
        Application.Current.Shutdown(rc);
    }

    // The About window, shown off screen just long enough to take its picture.
    void AboutShot(string outDir)
    {
        var w = AboutWindow();
        // With no owner and a position far off screen, hidden from the taskbar and not activated,
        // the window can be rendered without the user seeing it or losing focus.
        w.Owner = null;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -20000; w.Top = -20000; w.ShowInTaskbar = false; w.ShowActivated = false;
        w.Show();
        // The finally block closes the window even if taking the picture throws.
        try { Shot(outDir, "06_about.png", w); }
        finally { w.Close(); }
    }

    // One picture of a window, as it is at this moment.
    void Shot(string dir, string name, Window? win = null)
    {
        win ??= this;
        try
        {
            win.UpdateLayout();
            // Device scale turns into DPI. For example, M11 = 1.5 gives 144 DPI, so content 800
            // units wide renders as 1200 pixels.
            var scale = PresentationSource.FromVisual(win) is { } s ? 96 * s.CompositionTarget.TransformToDevice.M11 : 96;
            // The window's content is rendered without its frame. A content that is not a
            // FrameworkElement makes the cast throw, which the catch below handles.
            var card = (FrameworkElement)win.Content;
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth * scale / 96), (int)Math.Ceiling(card.ActualHeight * scale / 96), scale, scale, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(card);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var fs = File.Create(Path.Combine(dir, name));
            encoder.Save(fs);
        }
        catch (Exception ex) { App.LogError(ex); }
    }
}
