/*
 * Shows a traced seam's editor and its verdicts. The stats work runs off the UI thread, then fills
 * verdictPanel with pills and drops marks on the 3D overlay. ShowSeamStats is handed a version
 * number and throws its result away once statsVersion has moved on, so only the newest request
 * paints. Seam analyses are chained through seamAnalysis, so each one waits for the one before it.
 * The file also holds the rope self-test entry point and the cleanup of preview folders, which are
 * keyed by process id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cytaren.Ops;
using Media = System.Windows.Media;

namespace ScaleCut.App
{
    public partial class StudioWindow
    {
        // A traced seam shows its own editor with the face buttons; a flat cut shows the plane editor.
        void LoadSeamEditor(PlaneSpec pl, double S)
        {
            bool seam = pl.Seam != null;
            flatEditor.Visibility = seam ? Visibility.Collapsed : Visibility.Visible;
            seamEditor.Visibility = seam ? Visibility.Visible : Visibility.Collapsed;
            if (!seam) return;
            // suppressFace is raised only while the button is set from the plan, so code that
            // watches the flag can tell this load apart from a user's click.
            suppressFace = true;
            // A null SeamFace falls back to the enum's default value, so the first face button is
            // checked.
            seamFaceButtons[(int)pl.SeamFace.GetValueOrDefault()].IsChecked = true;
            suppressFace = false;
            // SeamLength is in model units and is scaled to mm here, while SeamStray takes S and
            // scales itself.
            seamText.Text = string.Format(IC, "{0:F0} mm long, up to {1:F1} mm off flat.", SeamLength(pl) * S, SeamStray(pl, S));
        }

        async Task ShowSeamStats(int i, int ver, double S)
        {
            var o = current.Plan; var so = ws.Object(o.ObjectId); var w = ws;
            // The planes are cloned, so the background analysis works on a copy that later edits
            // to the plan cannot touch.
            var planes = o.Planes.Select(p => p.Clone()).ToList(); var pl = planes[i];
            Overlay.Marks.Clear(); Overlay.InvalidateVisual();

            // A Follow face is analysed as rings rather than as a seam, and that branch returns
            // before the seam chain below.
            if (pl.SeamFace.GetValueOrDefault() == SeamFace.Follow)
            {
                // The finish is a closed band, handled by the ring analysis.
                var r = await Task.Run(() => RingCuts.Analyze(w, so, planes, i, S));
                // The result is stale if another stats request bumped statsVersion during the
                // await.
                if (ver != statsVersion) return;
                verdictPanel.Children.Clear();
                // Minor rings are left out of both counts: with 3 major rings and 2 of them cut,
                // the pill reads "Flat cut through 2 of 3 rings".
                var major = r.Rings.Where(rr => !rr.Minor).ToList();
                int cut = major.Count(rr => rr.Cut);
                verdictPanel.Children.Add(cut > 0
                    ? Pill("Flat cut through " + cut + " of " + major.Count + " ring" + (major.Count == 1 ? "" : "s"), "good")
                    : Pill("Cuts nothing", "bad"));
                double stray = SeamStray(pl, S);
                // A stray of 0.5 mm or less gets no warning.
                if (stray > 0.5) verdictPanel.Children.Add(Pill("Leaves your line by up to " + stray.ToString("F1", IC) +
                    " mm", "warn"));
                // Area scales by S squared: with S = 2 and CutArea 100 the text shows 400 mm².
                statsDetail.Text = "Cut face " + (r.CutArea * S * S).ToString("N0", IC) + " mm². Sides " + BoxText(r.NegBox, S) +
                    " and " + BoxText(r.PosBox, S) + " mm.";
                return;
            }

            // The first run waits on an already finished null task, so it starts at once.
            var before = seamAnalysis ?? Task.FromResult<SeamPlan>(null);
            var task = Task.Run(async () =>
            {
                await before;
                // The analysis starts only after the previous seam analysis has finished, so two
                // of them never run at once.
                return SeamCuts.Analyze(w, so, planes, i, S);
            });
            // The task is stored before the await, so a call made meanwhile queues behind this
            // one.
            seamAnalysis = task;
            var a = await task;
            // Besides a stale version, this also bails out if the job was closed or plane i was
            // removed while the analysis ran.
            if (a == null || ver != statsVersion || current == null || i >= current.Plan.Planes.Count) return;
            verdictPanel.Children.Clear();
            var info = current.Info;
            // mark skips a null point and maps model coordinates into the scene using the current
            // Info and S.
            Action<double[], string, Media.Color> mark = (at, label, color) =>
            {
                if (at == null) return;
                Overlay.Marks.Add(new ViewMark { At = ToScene(at[0], at[1], at[2], info, S), Text = label, Color = color });
            };
            if (a.Separated)
                verdictPanel.Children.Add(Pill("Divides the object in two", "good"));
            else
            {
                // A positive ShellsNotSeparated means the line reached the object but something
                // else still joins the two sides; zero means it never touched it.
                verdictPanel.Children.Add(Pill(a.ShellsNotSeparated > 0
                    ? "Does not divide the object: it stays joined some other way"
                    : "This line does not reach the object", "bad"));
                mark(a.BridgeAt, "Still joined", Media.Colors.Red);
            }
            if (a.LoosePieces > 0)
            {
                verdictPanel.Children.Add(Pill(a.LoosePieces == 1
                    ? "Also clips one other piece loose" : "Also clips " + a.LoosePieces + " other pieces loose", "warn"));
                mark(a.LooseAt, "Loose piece", Media.Colors.DarkOrange);
            }
            if (a.Separated && a.ThinAt != null)
            {
                verdictPanel.Children.Add(Pill("Leaves a thin edge along " + a.ThinEdgeMm.ToString("F0", IC) + " mm", "warn"));
                mark(a.ThinAt, "Thin edge", Media.Colors.DarkOrange);
            }
            // A room of 0 means no connector size applies, so the flat-middle check is skipped.
            double room = ConnectorRoom();
            if (a.Separated && room > 0 && a.Surface != null &&
                a.Surface.FlatInRadiusMm < room)
                verdictPanel.Children.Add(Pill("Flat middle too narrow for a connector", "warn"));
            if (a.OpenParts.Count > 0)
                verdictPanel.Children.Add(Pill("A part isn't a closed solid, so the cut goes around it", "warn"));
            if (job.KeyConnector)
                verdictPanel.Children.Add(Pill("Sliding keys are skipped on this cut: use pins", "warn"));
            if (a.Separated && SeamStray(pl, S) > 0.5)
                verdictPanel.Children.Add(Pill("A curved face can't lie flat on the plate", "info"));

            statsDetail.Text = a.Separated
                ? "Flat middle " + a.FlatAreaMm2.ToString("N0", IC) + " mm². Sides " + BoxText(a.NegBox, S) + " and " + BoxText(a.PosBox, S) + " mm."
                : "Trace all the way around one part, or check for something else joining the two sides.";
            Overlay.InvalidateVisual();
        }
        static string BoxText(double[] b, double S)
        {
            // b holds the min x, y, z followed by the max x, y, z. For example, [0,0,0,10,20,5]
            // with S = 2 gives "20×40×10".
            return b == null ? "nothing" : (((b[3] - b[0]) * S).ToString("F0", IC) + "×" + ((b[4] - b[1]) * S).ToString("F0", IC) + "×" + ((b[5] - b[2]) * S).ToString("F0", IC));
        }

        async Task RopeSelfTest(string jobPath, string outDir, string says)
        {
            Directory.CreateDirectory(outDir);
            // On any failure the error and the flushed log are written to outDir and the app exits
            // with code 30.
            try { await RopeTest(jobPath, outDir, says); }
            catch (Exception ex)
            {
                LogAsync("ropetest: FAIL " + ex);
                FlushLog();
                File.WriteAllText(Path.Combine(outDir, "log.txt"), LogBox.Text);
                Application.Current.Shutdown(30);
            }
        }

        // Previews of this run go in a folder named after the process.
        string PreviewDir
        {
            // Each run keeps its own folder, so a sweep from another instance can spot it by its
            // live process id.
            get { return Path.Combine(appDir, "preview", Environment.ProcessId.ToString(IC)); }
        }

        // Loose preview pictures go, and the folders of runs whose process is gone.
        void SweepOldPreviews()
        {
            try
            {
                var root = Path.Combine(appDir, "preview");
                if (!Directory.Exists(root)) return;
                // Loose PNGs at the root are deleted no matter which run wrote them.
                foreach (var file in Directory.GetFiles(root, "*.png"))
                {
                    try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                foreach (var dir in Directory.GetDirectories(root))
                {
                    int pid;
                    // Only folders named by plain digits are looked at, because NumberStyles.None
                    // rejects signs and spaces; this run's own folder is skipped.
                    if (!int.TryParse(Path.GetFileName(dir), NumberStyles.None, IC, out pid) || pid == Environment.ProcessId) continue;
                    bool alive;
                    // GetProcessById throws ArgumentException when no process has that id, and
                    // that is what marks a folder as dead.
                    try { using (Process.GetProcessById(pid)) alive = true; }
                    catch (ArgumentException) { alive = false; }
                    if (alive) continue;
                    // Per-item failures are swallowed, so one locked folder does not stop the
                    // sweep.
                    try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
