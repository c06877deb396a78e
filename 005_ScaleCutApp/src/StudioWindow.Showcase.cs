/*
 * Drives the studio window through a fixed script of steps, views and camera angles, saves a PNG
 * of each state into the output folder, and then shuts the application down. The job is opened
 * first; after that, each stage sets controls, then waits with fixed delays or polls until
 * measuring or the exploded scene is done, and then calls Snap. The tilt stage saves the job as
 * JSON beforehand and restores it afterwards, so later stages start from the untilted job. The
 * connector picker, the model dialog and the about window are separate windows, captured by their
 * own content. The measuring wait and the capture code are shared helpers.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Cytaren.Core;
using Cytaren.Ops;
using Cytaren.Shared;
namespace ScaleCut.App
{
    public partial class StudioWindow : Window
    {
        /// <summary>
        /// There are three entries here and three in HoldTips, paired by index, so entry i of each
        /// describes the same way of holding the pieces together.
        /// </summary>
        static readonly string[] HoldTexts = { "Glued", "Taken apart again", "Snapped together" };
        static readonly string[] HoldTips =
        {
            "Connectors line the pieces up; glue holds them",
            "Magnets or screws hold the pieces, and they come apart again",
            "Barbed pins lock the pieces with no glue"
        };
        async Task Showcase(string jobPath, string outDir, string? modelPath = null)
        {
            showcase = true;
            Directory.CreateDirectory(outDir);
            WindowState = WindowState.Normal;
            Left = 20; Top = 20; Width = 1600; Height = 960;
            await OpenJobPath(jobPath, addRecent: false);
            // These paths are assigned after the job has opened, so they replace the ones loaded
            // from the job file before the settings are rebound and the project card is refreshed.
            var lab = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "3D Prints");
            job.OutputPath = Path.Combine(lab, "RoboOctopus_200pct_cut.3mf");
            job.SettingsSourcePath = Path.Combine(lab, "RoboOctopus_0.24mm_High_Quality.3mf");
            RebindSettingsOnly();
            UpdateProjectCard();
            ResetHistory();
            // Joins a file name onto outDir, so every snapshot lands in the same folder.
            string P(string n) => Path.Combine(outDir, n);
            ShowStep(0);
            SelectObject(objectRows[0], 0, true);
            yaw = -50; pitch = 24;
            UpdateScene(true);
            // The first snapshot comes only after a fixed five-second wait, because nothing here
            // polls for the opened job to finish drawing.
            await Task.Delay(5000);
            Snap(P("01_project_overview.png"), scale: 2);
            // 02 — plane 1 selected, once the measurement has finished
            string savedStatus = StatusText.Text;
            ShowStep(2);
            SelectObject(objectRows[0], 0, true);
            planesList.SelectedIndex = 0;
            // Waits until measuring has finished, so the snapshot shows the measured verdict and
            // not the placeholder.
            await WaitStats();
            await Task.Delay(800);
            verdictPanel.BringIntoView();
            await Task.Delay(700);
            Snap(P("02_cut_planner.png"), scale: 2);
            // 03 — tilted cut at 8°, stand on the angled plane. Snapped, then restored.
            string beforeTilt = job.ToJson();
            tiltASlider.Value = 8;
            standCombo.SelectedIndex = 2;
            yaw = -88; pitch = 10;
            UpdateScene(true);
            await Task.Delay(800);
            await WaitStats();
            await Task.Delay(1500);
            verdictPanel.BringIntoView();
            await Task.Delay(700);
            Snap(P("03_tilted_cut.png"), scale: 2);
            Restore(beforeTilt, "Restored");
            // Puts back the status text captured before step 02, so later snapshots do not show
            // the restore message.
            StatusText.Text = savedStatus;
            // 04 — scale
            ShowStep(1);
            yaw = 35; pitch = 18; UpdateScene(true);
            await Task.Delay(2500);
            Snap(P("04_scale.png"), scale: 2);
            // 05 — pieces and connectors
            await DoRun(write: false);
            SelectObject(objectRows[0], 0, true);
            yaw = -90; pitch = 28;
            ViewPieces.IsChecked = true;
            ShowStep(3);
            await Task.Delay(6000);
            Snap(P("05_pieces_and_connectors.png"), scale: 2);
            // 06 — plate packing and print setup
            PlateCombo.SelectedIndex = 0;
            yaw = -62; pitch = 38;
            ViewPlate.IsChecked = true;
            ShowStep(4);
            await Task.Delay(6000);
            Snap(P("06_plate_and_print_setup.png"), scale: 2);
            // 07 — all plates and export
            ViewGallery.IsChecked = true;
            ShowStep(5);
            await Task.Delay(2000);
            Snap(P("07_plates_and_export.png"), scale: 2);
            // 08 — assembly guide and assembling steps
            ViewAssembly.IsChecked = true;
            ShowStep(3);
            await Task.Delay(500);
            StepScroll.ScrollToBottom();
            await Task.Delay(1500);
            Snap(P("08_assembly_guide.png"), scale: 2);
            // 10 — tile-grid projects only: the whole model with no plane selected
            if (job.PlanMode == CutPlanMode.Grid)
            {
                // This stage is captured only in grid mode; other plan modes go straight on to the
                // exploded view.
                ViewModel.IsChecked = true; ShowStep(2);
                SelectObject(objectRows[0], 0, true);
                planesList.SelectedIndex = -1;   // back to the whole model
                StepScroll.ScrollToTop();
                yaw = -62; pitch = 42; UpdateScene(true);
                await Task.Delay(4000);
                Snap(P("10_tile_grid.png"), scale: 2);
            }
            // Runs in every plan mode, so the exploded stage always starts from the model view
            // with the first object selected.
            ViewModel.IsChecked = true;
            SelectObject(objectRows[0], 0, true);
            // 12 — exploded view. Waits up to 90 s for the exploded scene to be the one shown.
            ExplodeSlider.Value = 55;
            yaw = -62; pitch = 20;
            ViewExploded.IsChecked = true;
            ShowStep(3);
            // The loop stops as soon as the exploded scene exists and is the one SceneVisual
            // shows; after 900 tries of 100 ms it carries on anyway.
            for (int i = 0; i < 900 && (explodedScene == null || !ReferenceEquals(SceneVisual.Content, explodedScene)); i++)
                await Task.Delay(100);
            UpdateScene(true);
            await Task.Delay(600);
            StepScroll.ScrollToBottom();
            await Task.Delay(2500);
            Snap(P("12_exploded_view.png"), scale: 2);
            // 13 — the connector picker on its largest face, opened off-screen.
            var faces = Cytaren.Ops.MateFaces.ByHand(job) ? await FacesFor(objectRows[0]) : null;
            if (faces != null)
            {
                // Placed far off-screen and shown without activation, so it can lay out and render
                // without covering the main window.
                var cw = new ConnectorWindow(this, objectRows[0].Name, faces) { Quiet = true, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false };
                cw.Show();
                await Task.Delay(500);
                var body = (FrameworkElement)cw.Content;
                // Grow the window so that its content comes out at 1400 x 768.
                cw.Width += 1400 - body.ActualWidth;
                cw.Height += 768 - body.ActualHeight;
                await Task.Delay(300);    // layout settles at the new window size
                // The face with the largest AreaMm2 is chosen. OrderByDescending is stable, so if
                // areas tie, the earliest face wins.
                cw.ShowFace(faces.IndexOf(faces.OrderByDescending(f => f.AreaMm2).First()));
                await Task.Delay(500);
                var cur = cw.Current;
                var fv = cw.Canvas;
                string size = cur.Face.Sizes[cur.Face.Sizes.Count - 1].Name;   // the last size
                var spots = ConnectorWindow.FreeSpots(cur.Face, size, cur.Pins);
                if (spots.Count > 0)
                {
                    // Integer division picks a spot about a third of the way through the list:
                    // with 7 spots index 2, and with 1 or 2 spots index 0.
                    double[] pick = spots[spots.Count / 3];
                    cw.Press(fv.ToScreen(pick[0], pick[1]), false);
                    cw.Release();
                }
                // The free spots are worked out again after the press and release, so the hover
                // spot comes from the list as it stands after the click.
                spots = ConnectorWindow.FreeSpots(cur.Face, size, cur.Pins);
                if (spots.Count > 0)
                {
                    // About two thirds of the way through: with 7 spots index 4, and with 1 spot
                    // index 0.
                    double[] hover = spots[spots.Count * 2 / 3];
                    cw.Move(fv.ToScreen(hover[0], hover[1]), false);          // preview ring
                }
                await Task.Delay(500);         // animations and the preview to settle
                Snap(P("13_place_connectors.png"), body, scale: 2);
                cw.Close();
            }
            // 14 — Open-a-model dialog with the model loaded.
            if (!string.IsNullOrEmpty(modelPath) && File.Exists(modelPath))
            {
                // The model path is made absolute, and this whole stage is skipped when no path is
                // given or the file does not exist.
                var dlg = new OpenModelDialog(null, new[] { Path.GetFullPath(modelPath) },
                    showCopies: false, settingsDir: SettingsDir)
                { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false };
                dlg.Show();
                // Ready is awaited before the fixed delay, so the snapshot is not taken while the
                // model is still loading.
                await dlg.Ready;
                await Task.Delay(900);
                Snap(P("14_open_a_model.png"), (FrameworkElement)dlg.Content, scale: 2);
                dlg.Close();
            }
            // The about window is captured last, although its file is numbered 09.
            var about = BuildAboutWindow();
            about.Show();
            await Task.Delay(1000);
            Snap(P("09_about.png"), (FrameworkElement)about.Content, scale: 2);
            about.Close();
            // Ends the application once every snapshot file has been written.
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Gives the debounced refresh 600 ms to start, then polls every 250 ms. It returns
        /// silently after 720 polls (three minutes), so a stalled measurement still lets the script
        /// go on.
        /// </summary>
        async Task WaitStats()
        {
            await Task.Delay(600);      // let the debounced refresh start
            for (int i = 0; i < 720; i++)            // up to three minutes while measuring
            {
                // Done means the panel has at least one child and no Border among them wraps a
                // TextBlock that reads "Measuring …"; an empty panel counts as still waiting.
                if (!verdictPanel.Children.OfType<Border>().Any(b => (b.Child as TextBlock)?.Text == "Measuring …") && verdictPanel.Children.Count > 0)
                    return;
                await Task.Delay(250);
            }
        }
        // Logical-tree walk that yields each element of type T, without descending into a match.
        static IEnumerable<T> Logical<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first in the order LogicalTreeHelper gives the children. When the root itself
            // matches, only the root is yielded.
            if (root is T hit) yield return hit;
            else foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject d)
                    foreach (var inner in Logical<T>(d)) yield return inner;
                else if (child is T direct)
                    yield return direct;
            }
        }
        /// <summary>
        /// Renders the element, or the whole window content when none is given, into a PNG at path.
        /// An existing file at that path is overwritten.
        /// </summary>
        void Snap(string path, FrameworkElement? el = null, double scale = 1)
        {
            FlushLog();
            // Layout is brought up to date first, so ActualWidth and ActualHeight match what is on
            // screen.
            UpdateLayout();
            el = el ?? (FrameworkElement)Content;
            el.UpdateLayout();
            // Scale multiplies the pixel size: an 800 x 600 element at scale 2 gives 1600 x 1200.
            // Max(1) keeps the bitmap from having a zero size.
            int w = Math.Max(1, (int)Math.Round(el.ActualWidth * scale)), h = Math.Max(1, (int)Math.Round(el.ActualHeight * scale));
            // The DPI is raised by the same factor, 192 at scale 2, so the element is drawn larger
            // and not cropped.
            var rtb = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(el);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
            using var fs = File.Create(path); enc.Save(fs);
        }

        // ---- Units ----
        static readonly string[] SizeUnits = { "mm", "cm", "in", "ft" };
        /// <summary>
        /// Millimetres per unit, paired by index with SizeUnits; for example, 8 in is 8 x 25.4 =
        /// 203.2 mm, and a foot is 12 x 25.4 = 304.8 mm.
        /// </summary>
        static readonly double[] SizeUnitMm = { 1, 10, 25.4, 304.8 };
        /// <summary>
        /// There are four dimensions here and four words in SizeWords, paired by index, so Height
        /// goes with "tall" and Longest side with "long".
        /// </summary>
        static readonly string[] SizeDims = { "Height", "Width (X)", "Depth (Y)", "Longest side" };
        static readonly string[] SizeWords = { "tall", "wide", "deep", "long" };
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Each instance gets its own TranslateTransform3D, so no two items share a transform.
        /// </summary>
        sealed class ExplodedItem
        {
            public Piece Piece;
            public Vector3D Out;
            public double[] Mn, Mx;
            public TranslateTransform3D Move = new();
        }
        /// <summary>
        /// Starts out not newer, with an empty version and empty notes, and Page already holding a
        /// default address.
        /// </summary>
        sealed class UpdateInfo
        {
            public bool Newer;
            public string Version = "";
            public string Page = "https://downloads.example/scale-cut-studio/";
            public string Notes = "";
        }
    }
}
