/*
 * Runs two scripted self tests of the main window: one drives an already-saved project through
 * arrange, copies, undo, filling a plate, the update check, save and re-read, and the other drives
 * model files through the open dialog, packing onto the fewest plates, save and re-read. Each test
 * steps the window's own controls and awaits the same handlers the user would, so later steps see
 * the state that earlier ones left. Both write screenshots and a log into the output folder and
 * end the application with an exit code that names the failing step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Cytaren.Ops;
using Cytaren.Ops.Arrange;
using Checks = Cytaren.Ops.Arrange.Checks;
using Cytaren.Shared;

namespace PlateFit.App;

public partial class MainWindow : Window
{
	// The self test: open the file, arrange the fullest plate, save it,
	// read it back and report. The exit code says which step failed.
	private async Task SelfTest(string file, string outDir)
	{
		// Later failures overwrite earlier codes, so the result is mostly the last step that
		// failed; 6 and 7 are set only when nothing failed before, and an exception forces 1.
		int rc = 0;
		var log = new List<string>();
		Directory.CreateDirectory(outDir);
		try
		{
			await Open(Path.GetFullPath(file), false);
			if (proj is null) throw new Exception("did not open");
			// Picks the unlocked plate with the most objects; when every plate is locked, First
			// throws and the test ends with code 1.
			var pl = proj.Plates.Where(p => !p.Locked).OrderByDescending(p => proj.On(p.Id).Count()).First();
			Canvas.PlateId = pl.Id;
			RefreshAll();
			// Keeps the plate id so the later checks and slices look at this plate, whatever the
			// canvas shows by then.
			int tested = pl.Id;
			// The await yields the UI thread so layout and rendering can run before the screenshot
			// is taken.
			await Task.Delay(300);
			Shot(outDir, "01_open.png");
			log.Add("open: " + StatusText.Text);

			// Pack, then spread. Each step logs the status, the card and the check.
			ScopePlate.IsChecked = true;
			GoalPack.IsChecked = true;
			if (await RunArrange(Request()) is null) throw new Exception("arrange failed");
			await Task.Delay(300);
			Shot(outDir, "02_arranged.png");
			log.Add("arrange: " + StatusText.Text);
			log.Add("arrange card: " + CardText());
			log.Add("check: " + CheckText.Text);
			// The property pattern skips a null lastCheck, so a missing check does not count as
			// errors.
			if (lastCheck is { Errors: > 0 }) { rc = 2; log.Add("ERRORS after arrange"); }

			GoalSpread.IsChecked = true;
			await RunArrange(Request());
			await Task.Delay(300);
			Shot(outDir, "03_spread.png");
			log.Add("spread: " + StatusText.Text);
			log.Add("spread card: " + CardText());
			if (lastCheck is { Errors: > 0 }) { rc = 2; log.Add("ERRORS after spread"); }

			GoalPack.IsChecked = true;
			// When the plate has no objects, the copies and undo step is skipped.
			var first = Canvas.OnPlate.FirstOrDefault();
			if (first != null)
			{
				Canvas.Selection.Clear();
				Canvas.Selection.Add(first);
				SyncSelectionToList();
				await Fill(2);
				await Task.Delay(300);
				Shot(outDir, "04_two_copies.png");
				log.Add("copies: " + StatusText.Text);
				log.Add("copies card: " + CardText());
				// One undo must remove both copies made by Fill(2); any copy still on the plate
				// sets code 3.
				Undo_Click(null, null);
				log.Add("undo: " + Canvas.OnPlate.Count(i => i.IsCopy) + " copies left");
				if (Canvas.OnPlate.Any(i => i.IsCopy)) { rc = 3; log.Add("undo left copies"); }
			}

			// Then print as many as fit, save the filled plate and, when
			// asked, verify it with the slicer.
			int count0 = Canvas.OnPlate.Count();
			// Clears the selection left by the copies step before the fill runs.
			Canvas.Selection.Clear();
			SyncSelectionToList();
			GoalMost.IsChecked = true;
			MostCombo.SelectedIndex = 1;
			MostSpreadCheck.IsChecked = true;
			var outMost = await RunArrange(Request(),
				"Filling plate " + Canvas.PlateId + "...");
			await Task.Delay(300);
			Shot(outDir, "05_most.png");
			log.Add("most: " + StatusText.Text);
			log.Add("most card: " + CardText());
			// An arrange that returned nothing fails the test.
			if (outMost is null)
			{
				// Code 8 is set only here, and it skips both the save and the slice of the filled
				// plate.
				rc = 8; log.Add("print the most failed");
			}
			else if (lastCheck is { Errors: > 0 })
			{
				rc = 2; log.Add("ERRORS after print the most");
			}
			else
			{
				var mostFile = await Save(Path.Combine(outDir, "05_most.3mf"));
				if (mostFile is null) { rc = 4; log.Add("could not save the filled plate"); }
				else if (args.Length >= 4 && args[3] == "verify" && Slicer() != null)
				{
					var filled = await Task.Run(() => ArrangeProject.Load(mostFile, null, default));
					var ps = Pack();
					string slicer = Slicer();
					var r = await Task.Run(() => Verify.Run(mostFile, filled, [tested], ps, null, default, slicer));
					foreach (var l in r.Lines) log.Add("verify most: " + l.Trim());
					if (!r.Ok && rc == 0) rc = 7;
				}
			}
			// Undo runs even when the fill failed; the object count must then match count0, the
			// count taken before the fill.
			Undo_Click(null, null);
			if (Canvas.OnPlate.Count() != count0)
				{ rc = 3; log.Add("undo after print the most: " + Canvas.OnPlate.Count() + " objects, not " + count0); }

			GoalPack.IsChecked = true;

			// The update check must read the version it is handed and keep
			// an odd page out.
			var newer = ReadUpdate("{\"version\": \"99.0.0\", \"page\": \"" + PageUrl + "\"}", Version);
			// The same version must not count as newer.
			var older = ReadUpdate("{\"version\": \"" + Version + "\"}", Version);
			// An older version with a file URL as its page must not count as newer, and its page
			// must be replaced by PageUrl.
			var evil = ReadUpdate("{\"version\": \"1.0.0\", \"page\": \"file:///C:/Windows/notepad.exe\"}", Version);
			log.Add(string.Format(IC, "update check: newer {0}, same {1}, older {2}, odd page kept out {3}",
				newer.Newer, older.Newer, evil.Newer, evil.Page == PageUrl));
			if (!newer.Newer || older.Newer || evil.Newer || evil.Page != PageUrl)
				{ rc = 9; log.Add("update check reads version.json wrong"); }

			string f = await Save(Path.Combine(outDir, "selftest.3mf"));
			log.Add("save: " + (f ?? "FAILED"));
			if (f is null) rc = 4;
			else
			{
				var back = await Task.Run(() => ArrangeProject.Load(f));
				var c = Checks.Run(back, Pack(), [tested]);
				log.Add(string.Format(IC, "re-read: {0} objects, {1} errors, {2} warnings",
					back.Items.Count, c.Errors, c.Warnings));
				// Compares against the in-memory project after the undo, so the saved file must
				// hold the same number of objects.
				if (back.Items.Count != proj.Items.Count)
					{ rc = 5; log.Add("object count changed on save"); }
				// Lists each line of the check in the log, but only when no earlier step has
				// failed.
				if (c.Errors > 0 && rc == 0) { rc = 6; foreach (var l in c.Lines) log.Add("  " + l); }
				if (args.Length >= 4 && args[3] == "verify" && Slicer() != null)
				{
					var ps = Pack();
					string slicer = Slicer();
					var r = await Task.Run(() => Verify.Run(f, back, [tested], ps, null, default, slicer));
					foreach (var l in r.Lines) log.Add("verify: " + l.Trim());
					if (!r.Ok && rc == 0) rc = 7;
				}
			}
			AboutShot(outDir);
		}
		catch (Exception e) { rc = 1; log.Add("FAILED: " + e); }
		// Runs after the try block, so the log is written even after an exception; the text of
		// LogBox follows it, each line indented with "  | ".
		File.WriteAllLines(Path.Combine(outDir, "selftest.log"),
			log.Concat(LogBox.Text.Split('\n').Select(l => "  | " + l.TrimEnd())));
		// The code becomes the process exit code.
		Application.Current.Shutdown(rc);
	}

	// The model import, all the way: the open dialog, the models opened as a
	// project, the fewest-plates target, the saved file and, when asked, a
	// slice that must keep every gap.
	private async Task ImportSelfTest(string modelArg, string outDir)
	{
		int rc = 0;
		var log = new List<string>();
		Directory.CreateDirectory(outDir);
		// Logs each result as ok or FAIL; the first failure sets code 20, and later failures keep
		// it.
		Action<bool, string> check = (ok, what) => { log.Add((ok ? "ok   " : "FAIL ") + what); if (!ok && rc == 0) rc = 20; };
		try
		{
			// Several model paths arrive as one argument, separated by '|'.
			var files = modelArg.Split('|').Select(Path.GetFullPath).ToList();
			// A slicer path is handed to the dialog only when it is set and the file exists;
			// otherwise the dialog gets null.
			string slicer = !string.IsNullOrEmpty(set.SlicerPath) && File.Exists(set.SlicerPath) ? set.SlicerPath : null;

			// The open dialog, shown off screen; its current choice is what
			// opens the models.
			var dlg = new OpenModelDialog(null, files, true, AppSettings.Dir, slicer)
			{ WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false };
			dlg.Show();
			// Wait until the dialog is ready before reading it.
			await dlg.Ready;
			await Task.Delay(600);
			Shot(outDir, "00_open_a_model.png", dlg);

			// The choice is read before the dialog closes; a null choice ends the test.
			var req = dlg.Current();
			dlg.Close();
			check(req is not null, "the dialog starts with a printer, print settings and a filament" +
				(req is not null ? ": " + req.Machine + " · " + req.Process + " · " + string.Join(" + ", req.Filaments) : ""));
			if (req is null) throw new Exception("no printer preset to start from");
			// Three copies of the first file, one of each other.
			req.Copies = files.Select((_, i) => i == 0 ? 3 : 1).ToList();

			// With the first file opened three times, the count is files.Count + 2; two files, for
			// example, give 3 + 1 = 4 objects.
			int want = files.Count + 2;
			bool opened = await OpenModels(files, req);
			check(opened && proj is not null, "the models became a project and opened: " + StatusText.Text);
			if (!opened || proj is null) throw new Exception("the project did not open");
			check(proj.Items.Count == want, want + " objects: three of the first file, one of each other (" + proj.Items.Count + ")");
			// A single file shows under its own file name, and several files show under the name
			// that ModelImport builds from the request.
			check(ShownName(proj.SourcePath) == (files.Count == 1 ? Path.GetFileName(files[0]) : ModelImport.DisplayName(req)),
				"it shows under the model's own name: " + ShownName(proj.SourcePath));
			check(string.Equals(ShownFolder(proj.SourcePath), Path.GetDirectoryName(files[0]), StringComparison.OrdinalIgnoreCase),
				"saving is offered beside the model: " + ShownFolder(proj.SourcePath));

			// Objects are named after their files, without the extension.
			check(!proj.Items.Any(i =>
				System.Text.RegularExpressions.Regex.IsMatch(i.Name ?? "",
					@"\.(stl|obj|3mf|amf|glb|ply|off)(_\d+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
				"objects are named after their files, without the extension: " + string.Join(", ", proj.Items.Select(i => i.Name).Distinct()));
			await Task.Delay(300);
			Shot(outDir, "01_open.png");

			// Pack onto the fewest plates; every plate must check clean and
			// every object must be on a plate.
			ScopeFewest.IsChecked = true;
			GoalPack.IsChecked = true;
			var outPack = await RunArrange(Request());
			check(outPack is not null, "packed onto the fewest plates: " + StatusText.Text);
			// Checks every plate, not just one, since the packing may have used several.
			var after = Checks.Run(proj, Pack(), proj.Plates.Select(p => p.Id));
			check(after.Errors == 0, "the check finds no problems on any plate (" + after.Errors + " problems, " + after.Warnings + " warnings)");
			check(proj.Items.All(i => i.Plate > 0), "every object is on a plate");
			await Task.Delay(300);
			Shot(outDir, "02_fewest_plates.png");

			// Save, read back and, when asked, slice and verify.
			var saved = await Save(Path.Combine(outDir, "import_arranged.3mf"));
			check(saved is not null, "saved: " + StatusText.Text);
			if (saved is not null)
			{
				var back = await Task.Run(() => ArrangeProject.Load(saved));
				var rb = Checks.Run(back, Pack(), back.Plates.Select(p => p.Id));
				check(back.Items.Count == want && rb.Errors == 0, string.Format(IC,
					"read back: {0} objects, {1} problems", back.Items.Count, rb.Errors));
				if (args.Length >= 4 && args[3] == "verify" && Slicer() != null)
				{
					// Verify the first plate that holds objects.
					var ps = Pack();
					string sl = Slicer();
					// First throws when no plate holds objects; the catch then keeps any earlier
					// code, or sets 1.
					int first = back.Plates.Where(p => back.On(p.Id).Any()).Select(p => p.Id).First();
					var r = await Task.Run(() => Verify.Run(saved, back, [first], ps, null, default, sl));
					foreach (var l in r.Lines) log.Add("verify: " + l.Trim());
					check(r.Ok, "Bambu Studio sliced plate " + first + " and the G-code keeps every gap");
				}
			}
		}
		catch (Exception e) { rc = rc == 0 ? 1 : rc; log.Add("FAILED: " + e); }
		// The last log line gives the result and the version, so each log can be matched to the
		// build that wrote it.
		log.Add("result: " + (rc == 0 ? "OK" : "FAILED (" + rc + ")") + ", version " + Version);
		File.WriteAllLines(Path.Combine(outDir, "selftest.log"),
			log.Concat(LogBox.Text.Split('\n').Select(l => "  | " + l.TrimEnd())));
		Application.Current.Shutdown(rc);
	}
}
