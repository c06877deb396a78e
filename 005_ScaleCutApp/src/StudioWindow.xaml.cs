/*
 * This is the main window's core. It holds the job settings, the row collections, the camera, and
 * the undo and redo stacks, and it offers small builders that lay out form rows bound to the job.
 * The constructor wires four DispatcherTimers: the log flush every 200 ms, the stats every 350 ms,
 * a one-shot 300 ms refresh, and a one-shot 5 s autosave. On load it either runs a self-test or
 * showcase named on the command line, opens a file passed as the first argument, or offers to
 * restore an autosave. Unsaved compares the job's JSON with savedJob, and the close prompt, the
 * autosave and the restore all hang on that comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Cytaren.Formats;
using Cytaren.Ops;
using Media = System.Windows.Media;

namespace ScaleCut.App
{
    public partial class StudioWindow : Window
    {
        readonly CutCache cutCache = new CutCache();
        Dictionary<string, string> lastObjectKeys = new Dictionary<string, string>();
        Task extrasTask = Task.CompletedTask;
        Task liveTask = Task.CompletedTask;

        JobSettings job = new JobSettings();
        readonly ObservableCollection<ObjectRow> objectRows = new ObservableCollection<ObjectRow>();
        readonly ObservableCollection<PieceRow> pieceRows = new ObservableCollection<PieceRow>();
        readonly ObservableCollection<PlaneRow> planeRows = new ObservableCollection<PlaneRow>();
        readonly ObservableCollection<SliceRow> sliceRows = new ObservableCollection<SliceRow>();
        readonly string appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScaleCutStudio");
        readonly StringBuilder pendingLog = new StringBuilder();

        double yaw = -55, pitch = 25, dist = 900;
        Point3D target = new Point3D(0, 0, 0);

        bool ringsWereAll = true;

        readonly Dictionary<string, Tuple<Model3DGroup, double[], double[]>> modelCache =
            new Dictionary<string, Tuple<Model3DGroup, double[], double[]>>();

        readonly Stack<string> undo = new Stack<string>();
        readonly Stack<string> redo = new Stack<string>();

        readonly List<Tuple<string, string, FrameworkElement>> steps = new List<Tuple<string, string, FrameworkElement>>();
        readonly List<RadioButton> navButtons = new List<RadioButton>();
        int currentStep = -1;
        List<string> recent = new List<string>();

        readonly List<string> modelOrder = new List<string>();
        readonly List<ExplodedItem> explodedPieces = new List<ExplodedItem>();
        readonly List<ExplodedItem> explodedPins = new List<ExplodedItem>();

        public StudioWindow()
        {
            InitializeComponent();
            Overlay.Camera = Camera;
            // The hook is set for every row. A toggle refreshes that row when a workspace is open,
            // records a checkpoint, and updates the scale results and the project card.
            ObjectRow.IncludeChanged = r =>
            {
                if (ws != null) r.Refresh(ws, job);
                Checkpoint("include");
                UpdateScaleResults();
                UpdateProjectCard();
            };
            BuildSteps();
            // Bind paths resolve against this JobSettings, since it is the window's DataContext.
            DataContext = job;
            // SourceUpdated bubbles up from any binding inside StepHost that has
            // NotifyOnSourceUpdated set, as Bind does, so every committed field edit calls
            // OnSettingEdited.
            StepHost.AddHandler(Binding.SourceUpdatedEvent,
                new EventHandler<DataTransferEventArgs>((s, e) => OnSettingEdited()));
            logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            logTimer.Tick += (s, e) => FlushLog();
            logTimer.Start();
            // Log lines go to LogAsync and are shown by the 200 ms flush timer, not written one by
            // one.
            Log.Sink = LogAsync;
            statsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            statsTimer.Tick += StatsTimer_Tick;
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The timer stops itself, so restarting it pushes RefreshAll back 300 ms, and a burst
            // of requests runs it once.
            refreshTimer.Tick += (s, e) => { refreshTimer.Stop(); RefreshAll(); };
            LoadRecent();
            ShowStep(0);
            UpdateCamera();
            UpdateEmptyState();
            UpdateProjectCard();

            // The autosave timer is created but not started here; OfferAutosave starts it after a
            // restore.
            autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            autosaveTimer.Tick += (s, e) => Autosave();
            Closing += Window_Closing;
            Loaded += Window_Loaded;
        }

        /// <summary>
        /// This is false when no workspace is open or no saved snapshot exists, so a job that was
        /// never saved or loaded is never called unsaved.
        /// </summary>
        bool Unsaved { get { return ws != null && savedJob != null && job.ToJson() != savedJob; } }

        static string AutosaveFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScaleCutStudio", "autosave"); }
        }
        // One file per running process, so two instances do not share a file.
        static string AutosaveFile
        {
            get { return Path.Combine(AutosaveFolder, Process.GetCurrentProcess().Id.ToString(IC) + ".scjob.json"); }
        }

        // Whether to drop the work before switching to another job or closing. True on Save and Discard, false on Cancel.
        bool OfferToSave(string doing)
        {
            // Self-test and showcase runs never prompt.
            if (selfTesting || !Unsaved) return true;
            var r = MessageBox.Show(this,
                "The cuts and settings of this job have not been saved.\n\nSave the job before " + doing + "?",
                "Scale & Cut Studio", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Cancel) return false;
            if (r == MessageBoxResult.No) return true;
            SaveJob();
            // If the save failed or was abandoned, the job is still Unsaved, so this returns false
            // and the switch or close is held back.
            return !Unsaved;
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel keeps the window open, and the running work and the autosave file are left as
            // they were.
            if (!OfferToSave("closing")) { e.Cancel = true; return; }
            cts?.Cancel();
            autosaveTimer.Stop();
            // A normal close deletes the autosave, so only an abnormal end leaves one behind.
            ForgetAutosave();
        }
        // Written while there is work, removed when saved or closed normally. A leftover file means the app ended while Unsaved.
        void Autosave()
        {
            // The timer is one-shot: each tick stops it, and something else has to start it again.
            autosaveTimer.Stop();
            if (selfTesting) return;
            try
            {
                // With nothing unsaved, any earlier autosave of this process is removed instead.
                if (!Unsaved) { ForgetAutosave(); return; }
                Directory.CreateDirectory(AutosaveFolder);
                string path = AutosaveFile, tmp = path + ".tmp";
                // The JSON goes to a .tmp file first and is then moved over the real file, so a
                // crash mid-write leaves only the .tmp and not a partial autosave.
                File.WriteAllText(tmp, job.ToJson());
                File.Move(tmp, path, true);
            }
            catch (Exception ex) { App.LogError(ex); }
        }
        static void ForgetAutosave()
        {
            // Other instances may still have theirs, named after their own process.
            try { File.Delete(AutosaveFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Offered once at start: an autosave is the work of an instance that ended with a changed job.
        async Task OfferAutosave()
        {
            try
            {
                if (!Directory.Exists(AutosaveFolder)) return;
                var files = new DirectoryInfo(AutosaveFolder).GetFiles("*.scjob.json")
                    .Where(f =>
                    {
                        // A file belongs to a running instance while a process of this app with that id is alive.
                        int pid;
                        // The id is the part of the name before the first dot. A name that does
                        // not parse is treated as left over and offered.
                        if (!int.TryParse(f.Name.Substring(0, f.Name.IndexOf('.')), NumberStyles.Integer, IC, out pid)) return true;
                        try
                        {
                            // A file is skipped only while a live process with that id has a name
                            // starting with "ScaleCut"; an id reused by another program counts as
                            // left over.
                            using (var p = Process.GetProcessById(pid))
                                return !p.ProcessName.StartsWith("ScaleCut", StringComparison.OrdinalIgnoreCase);
                        }
                        catch (ArgumentException) { return true; }
                    })
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                if (files.Count == 0) return;
                // Only the newest file is offered, but every one found is deleted either way.
                var newest = files[0];
                var open = MessageBox.Show(this, string.Format(IC, "The app ended on {0:g}" +
                    " with work that was not saved.\n\nOpen that job again?", newest.LastWriteTime), "Scale & Cut Studio",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                // The text is read before the files are deleted below.
                var text = open ? File.ReadAllText(newest.FullName) : null;
                // Only IOException is swallowed per file; other errors fall to the outer catch and
                // are logged.
                foreach (var f in files) { try { f.Delete(); } catch (IOException) { } }
                if (!open) return;
                // Into the working folder, not where the autosave lived, so the next open does not sweep it away.
                var path = Path.Combine(Cytaren.Ops.Workspace.CacheFolder,
                    "restored_" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".scjob.json");
                Directory.CreateDirectory(Cytaren.Ops.Workspace.CacheFolder);
                File.WriteAllText(path, text);
                await OpenJobPath(path, false);
                savedJob = "";                       // restored from an earlier save, so "saved" is not its state
                // The restored work counts as unsaved, so autosaving starts again for it.
                autosaveTimer.Start();
            }
            catch (Exception ex) { App.LogError(ex); }
        }

        async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App.KeepControlsNamed(this);
            var args = Environment.GetCommandLineArgs();
            // The sweep runs in the background and is not awaited.
            Task.Run(SweepOldPreviews);
            // --showcase sets selfTesting too, which turns off the save prompt and the autosave.
            selfTesting = args.Any(a => a.StartsWith("--selftest", StringComparison.Ordinal) || a == "--showcase");
            // IndexOf needs an exact match, so "--selftest" does not match "--selftest-rings".
            // Each mode needs two arguments after its flag; the first mode that matches runs and
            // returns.
            int si = Array.IndexOf(args, "--selftest");
            if (si >= 0 && args.Length > si + 2) { await SelfTest(args[si + 1], args[si + 2]); return; }
            int ri = Array.IndexOf(args, "--selftest-rings");
            if (ri >= 0 && args.Length > ri + 2) { await RingSelfTest(args[ri + 1], args[ri + 2]); return; }
            int ro = Array.IndexOf(args, "--selftest-rope");
            if (ro >= 0 && args.Length > ro + 2) { await RopeSelfTest(args[ro + 1], args[ro + 2], args.Length > ro + 3 ? args[ro + 3] : null); return; }
            int co = Array.IndexOf(args, "--selftest-connectors");
            if (co >= 0 && args.Length > co + 2) { await ConnectorsSelfTest(args[co + 1], args[co + 2], args.Length > co + 3 ? args[co + 3] : null); return; }
            int so = Array.IndexOf(args, "--selftest-smooth");
            if (so >= 0 && args.Length > so + 2) { await SmoothSelfTest(args[so + 1], args[so + 2]); return; }
            int ho = Array.IndexOf(args, "--selftest-handy");
            if (ho >= 0 && args.Length > ho + 2) { await HandySelfTest(args[ho + 1], args[ho + 2]); return; }
            int io = Array.IndexOf(args, "--selftest-import");
            if (io >= 0 && args.Length > io + 2) { await ImportSelfTest(args[io + 1], args[io + 2], args.Length > io + 3 ? args[io + 3] : null); return; }
            int sh = Array.IndexOf(args, "--showcase");
            if (sh >= 0 && args.Length > sh + 2) { await Showcase(args[sh + 1], args[sh + 2], args.Length > sh + 3 ? args[sh + 3] : null); return; }
            // args[0] is the program path, so args[1] is the first user argument. A .json file
            // opens as a job, and anything else opens as a project.
            if (args.Length > 1 && File.Exists(args[1]))
            {
                if (args[1].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    await OpenJobPath(args[1], true);
                else
                    await OpenProjectPath(args[1], true, false);
            }
            else await OfferAutosave();
        }

        // ---------------- small builders ----------------

        Style St(string k) { return (Style)FindResource(k); }
        static Media.FontFamily Icons { get { return (Media.FontFamily)System.Windows.Application.Current.FindResource("Icons"); } }

        static DataTemplate ParseTemplate(string xaml)
        {
            // The fragment is wrapped in the WPF and XAML namespaces, so callers pass only the
            // template's inner XAML.
            return (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" + xaml + "</DataTemplate>");
        }

        StackPanel Card(Panel host, string title, string hint = null)
        {
            var p = new StackPanel();
            // Title and hint are both optional. The returned inner panel receives the card's
            // contents.
            if (title != null) p.Children.Add(new TextBlock { Text = title, Style = St("Section") });
            // The negative top margin pulls the hint up under the section title.
            if (hint != null) p.Children.Add(new TextBlock { Text = hint, Style = St("Muted"),
                Margin = new Thickness(0, -4, 0, 8) });
            host.Children.Add(new Border { Style = St("Card"), Child = p });
            return p;
        }

        TextBlock Hint(Panel p, string text, double top = 4)
        {
            var t = new TextBlock { Text = text, Style = St("Muted"), Margin = new Thickness(0, top, 0, 2) };
            p.Children.Add(t); return t;
        }

        // A label + control row. The control is whatever you bind to it.
        T Field<T>(Panel p, string label, T editor, string unit = null, string tip = null, double width = 96)
            where T : FrameworkElement
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition
                { Width = width > 0 ? new GridLength(width) : new GridLength(1.4, GridUnitType.Star) });
            // The unit column is 38 px wide when there is a unit and collapses to 0 when there is
            // none.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(unit != null ? 38 : 0) });
            g.Children.Add(new TextBlock { Text = label, Style = St("Label"), Margin = new Thickness(0, 0, 10, 0) });
            // The label is in column 0 by default, and the editor goes in column 1.
            Grid.SetColumn(editor, 1);
            g.Children.Add(editor);
            if (unit != null)
            {
                var u = new TextBlock { Text = unit, Style = St("Muted"), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
                Grid.SetColumn(u, 2);
                g.Children.Add(u);
            }
            if (tip != null) g.ToolTip = tip;
            p.Children.Add(g);
            return editor;
        }

        // Bind a field to a job property. By default the value is written back when the field loses focus,
        // not on every keystroke.
        Binding Bind(string path, UpdateSourceTrigger trig = UpdateSourceTrigger.LostFocus)
        {
            // NotifyOnSourceUpdated is what lets StepHost's handler see the edit. FiniteNumberRule
            // checks the value before it is written, and ConverterCulture IC parses numbers the
            // same way whatever the user's locale.
            return new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = trig,
                ConverterCulture = IC, NotifyOnSourceUpdated = true,
                ValidationRules = { FiniteNumberRule.Instance } };
        }
    }
}
