using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Turns model files into slicer projects: Bambu Studio's command line puts the models on the plate
/// with the chosen printer, print settings and filaments, and saves the result as a .3mf.
/// </summary>
public static class ModelImport
{
    /// <summary>
    /// Invariant culture keeps numbers in keys and slicer arguments the same in every locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Model files the slicer reads itself.</summary>
    static readonly string[] Native = new[] { ".stl", ".obj", ".3mf", ".amf" };

    /// <summary>Model files read here and handed to the slicer as STL.</summary>
    static readonly string[] Converted = new[] { ".glb", ".ply", ".off" };

    /// <summary>Filament colors used when neither the request nor the preset gives one.</summary>
    public static readonly string[] DefaultColors = new[] { "#00AE42", "#FFFFFF", "#161616", "#F4EE2A", "#F72323", "#0A2989", "#FF6A13", "#8E9089", "#5E43B7", "#00B1B7", "#E8AFCF", "#9D432C", "#C2A35B", "#68724D", "#BECF00", "#D1D3D5" };

    /// <summary>Every model file that can be opened.</summary>
    public static IEnumerable<string> Extensions { get { return Native.Concat(Converted); } }
    public static string DialogFilter
    {
        get
        {
            var all = string.Join(";", Extensions.Select(e => "*" + e));
            return "3D models (" + all + ")|" + all;
        }
    }

    public static bool IsModelFile(string path)
    {
        var ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
        return Extensions.Contains(ext);
    }

    /// <summary>A 3mf that already is a project (has both project and model settings) is opened as is.</summary>
    public static bool IsProject(string path)
    {
        if (!path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path)) return false;
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            // Both settings entries must be there; a bare model .3mf lacks them.
            return zip.GetEntry("Metadata/project_settings.config") is not null
                && zip.GetEntry("Metadata/model_settings.config") is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>True for a model file that has to be turned into a project before opening.</summary>
    public static bool NeedsImport(string path)
    {
        if (!IsModelFile(path)) return false;
        // Any other model type always needs importing; a .3mf only when it isn't already a
        // project.
        return !path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase) || !IsProject(path);
    }

    /// <summary>Where this tool keeps the .3mf projects it makes, one per model, so opening the same
    /// file twice reuses the earlier result instead of slicing it again.</summary>
    public static string ImportsFolder { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Workspace.AppFolder, "imports"); } }

    /// <summary>The request a project was made from, if this tool made it (the same files and settings
    /// open the same project again).</summary>
    public static ImportRequest Origin(string projectPath)
    { try { var side = projectPath + ".import.json"; return System.IO.File.Exists(side) ? JsonSerializer.Deserialize<ImportRequest>(System.IO.File.ReadAllText(side)) : null; } catch (Exception) { return null; } }

    /// <summary>A name for the project: the first model's, with how many more files went into it.</summary>
    public static string DisplayName(ImportRequest r)
    {
        if (r == null || r.Models.Count == 0) return "";
        var first = System.IO.Path.GetFileNameWithoutExtension(r.Models[0]);
        // E.g. three files starting with gear.stl give "gear + 2 more".
        return r.Models.Count == 1 ? first : first + " + " + (r.Models.Count - 1) + " more";
    }

    /// <summary>A model's size along x, y and z, or null when it can't be read.</summary>
    public static double[] SizeOf(string path)
    {
        try
        {
            double[] mn, mx;
            if (path.EndsWith(".stl", StringComparison.OrdinalIgnoreCase) && StlBox(path, out mn, out mx))
                return new[] { mx[0] - mn[0], mx[1] - mn[1], mx[2] - mn[2] };
            // Files over 64 MiB are not parsed into a mesh, so their size is unknown (null).
            if (new FileInfo(path).Length > 64L * 1024 * 1024) return null;
            ReadMesh(path).BBox(out mn, out mx);
            // The negated test is also true when a bound is NaN, so such a box gives null.
            if (!(mx[0] >= mn[0])) return null;
            return new[] { mx[0] - mn[0], mx[1] - mn[1], mx[2] - mn[2] };
        }
        catch (Exception) { return null; }
    }

    /// <summary>A model's longest side, 0 when it can't be read.</summary>
    public static double LongestSide(string path)
    {
        var size = SizeOf(path);
        return size != null ? Math.Max(size[0], Math.Max(size[1], size[2])) : 0;
    }

    /// <summary>A size with the model's up axis turned onto z.</summary>
    public static double[] Stood(double[] size, string up)
    {
        if (size == null) return null;
        switch ((up ?? "z").Trim().ToLowerInvariant())
        {
            // Only the axis matters for a size, not its sign, so +y and -y give the same result.
            case "y": case "+y": case "-y": return new[] { size[0], size[2], size[1] };
            case "x": case "+x": case "-x": return new[] { size[2], size[1], size[0] };
            default: return new[] { size[0], size[1], size[2] };
        }
    }

    /// <summary>The bounding box of a binary STL, read straight from the file.</summary>
    static bool StlBox(string path, out double[] mn, out double[] mx)
    {
        mn = new[] { 1e30, 1e30, 1e30 };
        mx = new[] { -1e30, -1e30, -1e30 };
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
        using (var br = new BinaryReader(fs))
        {
            if (fs.Length < 84) return false;
            fs.Position = 80;
            var count = br.ReadUInt32();
            // A binary STL is an 84-byte header and count, then 50 bytes per triangle; 1000
            // triangles make exactly 50,084 bytes. ASCII or damaged files fail this test, and
            // SizeOf then reads them as a mesh. The ulong sum cannot overflow for any uint count.
            if ((long)(84ul + 50ul * count) != fs.Length || count == 0) return false;
            var buf = new byte[4096 * 50];
            long left = count;
            while (left > 0)
            {
                // Reads at most 4096 triangles (204,800 bytes) per pass. The inner loop repeats
                // because Read may return fewer bytes than asked.
                var bytes = (int)Math.Min(left, 4096) * 50;
                var got = 0;
                while (got < bytes)
                {
                    var n = fs.Read(buf, got, bytes - got);
                    if (n <= 0) return false;
                    got += n;
                }
                for (var t = 0; t < bytes; t += 50)
                    for (var v = 0; v < 3; v++)
                        for (var k = 0; k < 3; k++)
                        {
                            // Skips the 12-byte normal at the start of each record. The three
                            // vertices follow at offsets 12, 24 and 36, and the last 2 bytes are
                            // not read.
                            var x = BitConverter.ToSingle(buf, t + 12 + v * 12 + k * 4);
                            // A single NaN or infinite coordinate would otherwise spoil the box,
                            // so it is skipped.
                            if (float.IsNaN(x) || float.IsInfinity(x)) continue;
                            if (x < mn[k]) mn[k] = x;
                            if (x > mx[k]) mx[k] = x;
                        }
                left -= bytes / 50;
            }
        }
        // False when no finite coordinate was seen, since the box then still holds its ±1e30
        // starting values.
        return mx[0] >= mn[0];
    }

    static Mesh ReadMesh(string path)
    {
        var ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
        if (ext == ".ply") return MeshInterchange.ReadPly(path);
        if (ext == ".off") return MeshInterchange.ReadOff(path);
        return MeshFile.Read(path);
    }

    /// <summary>The slicer's rotation that turns a model's up axis onto z (null when it already is z).</summary>
    internal static string[] TurnFor(string up)
    {
        switch ((up ?? "z").Trim().ToLowerInvariant())
        {
            case "+y": case "y": return new[] { "--rotate-x", "90" };
            case "-y": return new[] { "--rotate-x", "-90" };
            case "+x": case "x": return new[] { "--rotate-y", "-90" };
            case "-x": return new[] { "--rotate-y", "90" };
            case "-z": return new[] { "--rotate-x", "180" };
            case "+z": case "z": case "": return null;
            default:
                throw new ArgumentException("the up direction has to be z, y, -y, x, -x or -z (it is " + up + ")");
        }
    }

    /// <summary>The same request, the same files and the same preset files build the same project.</summary>
    static string Key(ImportRequest r, SlicerInstall slicer, IEnumerable<SlicerPreset> presets)
    {
        var sb = new System.Text.StringBuilder();
        // The slicer executable's stamp is part of the key, so replacing the slicer builds new
        // projects. "R" formatting keeps scales that differ in any digit apart. Null and empty
        // color lists give the same key.
        sb.Append(slicer.Name).Append('|').Append(FileStamp(slicer.Exe)).Append('|').Append(r.Machine).Append('|').Append(r.Process).Append('|')
          .Append(string.Join(";", r.Filaments)).Append('|').Append(string.Join(";", r.Colors ?? new List<string>())).Append('|').Append(r.UnitScale.ToString("R", IC)).Append('|').Append((r.Up ?? "z").ToLowerInvariant());
        // The full path is lowercased, so one file reached by different relative paths or letter
        // case gives one key. The copy count and file stamp are included, so editing a model makes
        // a new project.
        for (var i = 0; i < r.Models.Count; i++) sb.Append('|').Append(System.IO.Path.GetFullPath(r.Models[i]).ToLowerInvariant()).Append('*').Append(r.CopiesOf(i)).Append('*').Append(FileStamp(r.Models[i]));
        foreach (var p in presets) sb.Append('|').Append(p.Name).Append('*').Append(FileStamp(p.File));
        using var sha = SHA256.Create();
        // The first 5 hash bytes are 10 hex characters, e.g. "gear_3fa09c1b2e.3mf".
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Take(5).Select(b => b.ToString("x2", IC)));
    }

    /// <summary>A file's size and change time, "?" for a missing or unreadable file.</summary>
    static string FileStamp(string path)
    {
        // "?" keeps the key computable even when a file can't be read.
        try { var f = new FileInfo(path); return f.Exists ? f.Length.ToString(IC) + "@" + f.LastWriteTimeUtc.Ticks.ToString(IC) : "?"; }
        catch (Exception) { return "?"; }
    }

    static string SafeName(string s)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (var c in s) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
        var t = sb.ToString().Trim().TrimEnd('.');
        // Names are cut to 60 characters. Trailing dots and spaces are trimmed, and an empty
        // result becomes "model".
        if (t.Length > 60) t = t.Substring(0, 60).TrimEnd();
        return t.Length != 0 ? t : "model";
    }

    /// <summary>Makes a project from <paramref name="req"/> with the slicer: one object per model file
    /// (with its copies), arranged on the plate, the chosen printer and print settings, one filament per
    /// chosen preset (the preset's own color, or a default, when no color is given), the up axis turned
    /// onto z and the model unit scaled.</summary>
    /// <returns>The result with the saved .3mf's path (made again only when the files or the presets changed).</returns>
    public static ImportResult Run(ImportRequest req, Action<string> log = null, CancellationToken ct = default, SlicerPresets presets = null, string output = null)
    {
        log ??= _ => { };
        var clock = Stopwatch.StartNew();   // how long the whole thing took
        if (req == null || req.Models == null || req.Models.Count == 0) throw new ProjectOpenException("There is no model file to open.");
        foreach (var m in req.Models)
        {
            if (!File.Exists(m)) throw new ProjectOpenException(System.IO.Path.GetFileName(m) + " is no longer at " + m + ".");
            if (!IsModelFile(m)) throw new ProjectOpenException(System.IO.Path.GetFileName(m) + ": this kind of file can't be opened. " + (IsStep(m) ? "Open a STEP file in Bambu Studio and save it as a project (.3mf), then open that." : "Open an STL, OBJ, 3MF, GLB, PLY or OFF file."));
        }
        // !(x > 0) also rejects NaN. Zero, negative, infinite and values above one million are
        // refused.
        if (!(req.UnitScale > 0) || double.IsInfinity(req.UnitScale) || req.UnitScale > 1_000_000) throw new ProjectOpenException("The size of a model unit has to be a number above 0.");
        // Called before the slicer is looked for, so a bad up value fails without touching the
        // installation.
        var turn = TurnFor(req.Up);

        // Order of preference: the requested executable, the one the given presets came from, then
        // a detected install.
        var slicer = SlicerInstall.FromExe(req.SlicerExe) ?? presets?.Slicer ?? SlicerInstall.Detect();
        if (slicer == null || !slicer.Found) throw new ProjectOpenException("Opening a model file needs Bambu Studio installed (it is free): its printer presets become the project's settings. Install it, or open a project (.3mf) saved by Bambu Studio.");
        // Presets loaded for another executable (paths compared ignoring case) are loaded again
        // for this one.
        if (presets == null || presets.Slicer == null || !string.Equals(presets.Slicer.Exe, slicer.Exe, StringComparison.OrdinalIgnoreCase))
            presets = SlicerPresets.Load(slicer);

        var machine = presets.Find("machine", req.Machine);
        if (machine == null) throw new ProjectOpenException(string.IsNullOrEmpty(req.Machine) ? "Pick a printer first." : "The printer preset \"" + req.Machine + "\" is not among " + slicer.Name + "'s presets.");
        var process = string.IsNullOrEmpty(req.Process) ? presets.DefaultProcess(machine) : presets.Find("process", req.Process, machine.Vendor);
        if (process == null) throw new ProjectOpenException(string.IsNullOrEmpty(req.Process) ? "No print settings preset goes with " + machine.Name + "." : "The print settings preset \"" + req.Process + "\" is not among " + slicer.Name + "'s presets.");
        var filaments = new List<SlicerPreset>();
        if (req.Filaments == null || req.Filaments.Count == 0)
        {
            var f0 = presets.DefaultFilament(machine);
            if (f0 == null) throw new ProjectOpenException("No filament preset goes with " + machine.Name + ".");
            filaments.Add(f0);
        }
        else foreach (var f in req.Filaments)
        {
            var fp = presets.Find("filament", f, machine.Vendor);
            if (fp == null) throw new ProjectOpenException("The filament preset \"" + f + "\" is not among " + slicer.Name + "'s presets.");
            filaments.Add(fp);
        }
        // 16 equals DefaultColors' length, so the default picked below never repeats a color.
        if (filaments.Count > 16) throw new ProjectOpenException("A project holds at most 16 filaments.");

        var res = new ImportResult { Machine = machine.Name, Process = process.Name, Filaments = filaments.Select(f => f.Name).ToList(), Slicer = slicer.Name };

        // the same files and settings build the same project; a changed request, a changed model
        // file or a changed preset makes a new one (an explicit output path is where the caller
        // wanted it, whatever is there)
        var resolved = req.Clone();   // resolved names, so the saved request is what was built from
        resolved.Machine = machine.Name; resolved.Process = process.Name;
        resolved.Filaments = res.Filaments.ToList();
        resolved.Models = req.Models.Select(System.IO.Path.GetFullPath).ToList();
        if (string.IsNullOrEmpty(output))
        {
            var key = Key(resolved, slicer, new[] { machine, process }.Concat(filaments));
            output = System.IO.Path.Combine(ImportsFolder, SafeName(DisplayName(resolved)) + "_" + key + ".3mf");
            // Reuse needs both the request file and a readable project. A stray or half-copied
            // .3mf under the same name is built over.
            if (File.Exists(output) && Origin(output) is not null && IsProject(output))
            {
                // Marks the project as used; Used reads this time, so Sweep keeps projects that
                // are opened often.
                try { File.SetLastWriteTimeUtc(output + ".import.json", DateTime.UtcNow); } catch (Exception) { }   // last used
                res.ProjectPath = output; res.Reused = true;
                Count(output, res);
                res.Seconds = clock.Elapsed.TotalSeconds;
                log("project made before from the same files and settings: " + output);
                return res;
            }
        }
        output = System.IO.Path.GetFullPath(output);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output));
        // A private folder per run, deleted in the finally block whether or not the run succeeds.
        var work = System.IO.Path.Combine(Workspace.CacheFolder, "import_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(work);
        try
        {
            // the slicer reads its settings from files
            var differs = new List<List<string>>();   // per preset, the settings it changes against its parent
            // Each call appends to differs, so the order of the write calls below (process, then
            // the filaments in order, then the printer) is the order of the entries later written
            // to different_settings_to_system. Reordering these calls reorders that list.
            Func<SlicerPreset, string, string> write = (p, file) =>
            {
                var flat = presets.Flatten(p, out var differ);
                differs.Add(differ);
                var path = System.IO.Path.Combine(work, file);
                File.WriteAllText(path, flat.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                return path;
            };
            var processFile = write(process, "process.json");
            var filamentFiles = filaments.Select((f, i) => write(f, "filament" + (i + 1).ToString(IC) + ".json")).ToList();
            var machineFile = write(machine, "machine.json");

            // STL, OBJ, 3MF and AMF go to the slicer as they are; GLB, PLY and OFF are read here
            // and written as STL
            var inputs = new List<string>();
            for (var i = 0; i < resolved.Models.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var model = resolved.Models[i];
                var ext = System.IO.Path.GetExtension(model).ToLowerInvariant();
                if (Native.Contains(ext)) { inputs.Add(model); continue; }
                log("reading " + System.IO.Path.GetFileName(model) + " ...");
                Mesh mesh; try { mesh = ReadMesh(model); } catch (Exception ex) { throw new ProjectOpenException(System.IO.Path.GetFileName(model) + " can't be read: " + ProjectFile.PlainMessage(ex), ex); }
                if (mesh is null || mesh.NT == 0) throw new ProjectOpenException(System.IO.Path.GetFileName(model) + " holds no triangles.");
                // A subfolder per model keeps two converted models with the same file name from
                // overwriting each other.
                var sub = System.IO.Path.Combine(work, "m" + i.ToString(IC)); Directory.CreateDirectory(sub);
                var stl = System.IO.Path.Combine(sub, SafeName(System.IO.Path.GetFileNameWithoutExtension(model)) + ".stl");
                MeshFile.Write(stl, mesh, System.IO.Path.GetFileNameWithoutExtension(model));
                inputs.Add(stl);
            }

            var colors = new List<string>();
            for (var i = 0; i < filaments.Count; i++)
            {
                // Color order: the requested one, then the preset's default_filament_colour, then
                // DefaultColors by position. An invalid request adds a note and falls through.
                var c = (resolved.Colors != null && i < resolved.Colors.Count ? (resolved.Colors[i] ?? "") : "").Trim();
                if (c.Length > 0 && !IsColor(c)) { res.Notes.Add("filament " + (i + 1).ToString(IC) + ": \"" + c + "\" is no color (#RRGGBB), a default is used"); c = ""; }
                if (c.Length == 0) c = presets.Text(filaments[i], "default_filament_colour") ?? "";
                if (!IsColor(c)) c = DefaultColors[i % DefaultColors.Length];
                colors.Add(c.ToUpperInvariant());
            }
            // Colors are resolved only after Key has run. The key therefore holds the requested
            // colors, while the saved request holds the final ones.
            resolved.Colors = colors;

            var args = new List<string> { "--load-settings", machineFile + ";" + processFile, "--load-filaments", string.Join(";", filamentFiles), "--filament-colour", string.Join(";", colors), "--arrange", "1", "--ensure-on-bed" };
            // One count per model, in model order, e.g. "1,3,1". The list is passed only when some
            // model has more than one copy.
            if (resolved.Models.Select((m, i) => resolved.CopiesOf(i)).Any(c => c > 1)) { args.Add("--clone-objects"); args.Add(string.Join(",", resolved.Models.Select((m, i) => resolved.CopiesOf(i).ToString(IC)))); }
            // A scale of 1 is left out. The invariant culture keeps the decimal point a '.' in
            // every locale.
            if (Math.Abs(resolved.UnitScale - 1) > 1e-12) { args.Add("--scale"); args.Add(resolved.UnitScale.ToString("R", IC)); }
            if (turn is not null) args.AddRange(turn);
            // "made.3mf" must match the name RunSlicer waits for in the work folder. The model
            // files go last, after all options.
            args.AddRange(new[] { "--export-3mf", "made.3mf", "--outputdir", work });
            args.AddRange(inputs);

            log("making a project with " + slicer.Name + ": " + machine.Name + ", " + process.Name + ", " + string.Join(" + ", res.Filaments) + " ...");
            // The project is written before its .import.json. A failure in between leaves a
            // project without a request file, which the reuse check rejects, so the next run
            // builds it again.
            Finish(RunSlicer(slicer, args, work, resolved, ct), output, resolved, filaments.Count, differs, res);
            File.WriteAllText(output + ".import.json", JsonSerializer.Serialize(resolved, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            res.ProjectPath = output;
            Count(output, res);
            res.Seconds = clock.Elapsed.TotalSeconds;
            log(string.Format(IC, "made {0}: {1} object{2} on {3} plate{4}, {5:0.0} s", output, res.Objects, res.Objects == 1 ? "" : "s", res.Plates, res.Plates == 1 ? "" : "s", res.Seconds));
            return res;
        }
        finally { try { Directory.Delete(work, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    /// <summary>A filament's color as the slicer writes it: hex (#RRGGBB, or with alpha #RRGGBBAA).</summary>
    public static bool IsColor(string c)
    {
        return c != null && Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$");
    }

    static bool IsStep(string path)
    {
        var ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
        return ext == ".step" || ext == ".stp";
    }

    /// <summary>How many objects and plates the project's model_settings.config holds, best effort.</summary>
    static void Count(string project, ImportResult res)
    {
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(project);
            var e = zip.GetEntry("Metadata/model_settings.config"); if (e is null) return;
            using var s = new StreamReader(e.Open());
            var xml = s.ReadToEnd();
            res.Objects = Regex.Matches(xml, "<object\\s+id=").Count;
            res.Plates = Regex.Matches(xml, "<plate>").Count;
        }
        catch (Exception) { }
    }

    /// <summary>How long the slicer may keep running after its answer and its project are on disk
    /// before it is killed.</summary>
    internal static TimeSpan HungExitGrace = TimeSpan.FromSeconds(20);

    /// <summary>Runs the slicer (up to three times when it stops without an answer) and returns the
    /// project it made.</summary>
    static string RunSlicer(SlicerInstall slicer, List<string> args, string work, ImportRequest req, CancellationToken ct)
    {
        var answer = System.IO.Path.Combine(work, "result.json");
        var made = System.IO.Path.Combine(work, "made.3mf");
        var why = "";
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Clears the previous attempt's files so they can't be taken for this run's answer.
            // File.Delete does not throw for a file that isn't there.
            try { File.Delete(answer); File.Delete(made); } catch (IOException) { }
            var psi = new ProcessStartInfo(slicer.Exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            ChildProcesses.Track(p);
            // Starts once both result.json and made.3mf exist. A slicer that keeps running after
            // writing them is killed after HungExitGrace, and its files are then read as if it had
            // exited normally.
            var done = new Stopwatch();   // runs from when the answer and the project are there
            while (!p.WaitForExit(250))
            {
                if (ct.IsCancellationRequested)
                {
                    try { p.Kill(true); } catch (Exception) { }
                    ct.ThrowIfCancellationRequested();
                }
                if (!done.IsRunning)
                {
                    if (File.Exists(answer) && File.Exists(made)) done.Start();
                }
                else if (done.Elapsed > HungExitGrace)
                {
                    try { p.Kill(true); p.WaitForExit(10000); } catch (Exception) { }
                    break;
                }
            }
            var code = -1; var said = "";
            if (File.Exists(answer))
            {
                try { using (var j = JsonDocument.Parse(File.ReadAllText(answer))) { if (j.RootElement.TryGetProperty("return_code", out var x)) code = x.GetInt32(); if (j.RootElement.TryGetProperty("error_string", out var t)) said = t.GetString() ?? ""; } }
                catch (Exception) { }
            }
            // Success needs return code 0 and a non-empty project file.
            if (code == 0 && File.Exists(made) && new FileInfo(made).Length > 0) return made;
            // Only a missing answer is retried. An answer with a non-zero code, or code 0 with an
            // empty project, throws at once. The exit code is shown as eight hex digits, so -1
            // reads as FFFFFFFF.
            if (!File.Exists(answer)) { why = slicer.Name + " stopped without an answer" + (p.HasExited ? " (exit 0x" + p.ExitCode.ToString("X8", IC) + ")" : ""); continue; }
            throw new ProjectOpenException(Refusal(code, said, slicer, req));
        }
        // Reached after three attempts that all ended without an answer; why describes the last
        // one.
        throw new ProjectOpenException(why + ". Try again; if it keeps happening, open the model in " + slicer.Name + " and save it as a project.");
    }

    static string Refusal(int code, string said, SlicerInstall slicer, ImportRequest req)
    {
        var name = req.Models.Count == 1 ? System.IO.Path.GetFileName(req.Models[0]) : "one of the files";
        if (code == -6 || said.IndexOf("can not be parsed", StringComparison.OrdinalIgnoreCase) >= 0) return slicer.Name + " can't read " + name + ": the file is damaged or not a 3D model it knows.";
        if (code == -17) return slicer.Name + " refused one of the presets (it does not go with this printer). Pick another process or filament.";
        return slicer.Name + " could not make the project" + (string.IsNullOrWhiteSpace(said) ? " (return code " + code.ToString(IC) + ")." : ": " + said.Trim().TrimEnd('.') + ".");
    }

    /// <summary>A name without a model file's extension; a "_N" suffix after the extension stays.</summary>
    internal static string WithoutModelExt(string name)
    {
        // "gear.stl" becomes "gear", "gear.stl_2" becomes "gear_2", and "a.b.STL" becomes "a.b".
        var m = Regex.Match(name, @"^(.+?)\.(stl|obj|3mf|amf|glb|ply|off|step|stp)(_\d+)?$", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value + m.Groups[3].Value : name;
    }

    /// <summary>
    /// Copies the slicer's project into place, rewriting only the model and project settings;
    /// every other entry is copied unchanged.
    /// </summary>
    static void Finish(string made, string target, ImportRequest req, int filaments, List<List<string>> differs, ImportResult res)
    {
        // Written beside the target and moved into place, so a failed run never leaves a
        // half-written project under the real name. Sweep removes leftover .partial files after a
        // day.
        var tmp = target + ".partial";
        using (var src = ZipFile.OpenRead(made))
        using (var fs = File.Create(tmp))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            foreach (var entry in src.Entries)
            {
                // Entries over 4 MiB (4,194,304 bytes) use the fastest compression.
                var of = zip.CreateEntry(entry.FullName, entry.Length > 4_194_304 ? CompressionLevel.Fastest : CompressionLevel.Optimal);
                of.LastWriteTime = entry.LastWriteTime;
                using var outS = of.Open();
                if (entry.FullName == "Metadata/model_settings.config" || entry.FullName == "Metadata/project_settings.config")
                {
                    string text; using (var sr = new StreamReader(entry.Open(), new UTF8Encoding(false))) text = sr.ReadToEnd();
                    text = entry.FullName == "Metadata/model_settings.config" ? Names(text) : Settings(text, filaments, differs);
                    var buf = new UTF8Encoding(false).GetBytes(text); outS.Write(buf, 0, buf.Length);
                }
                else using (var inS = entry.Open()) inS.CopyTo(outS);
            }
        }
        // File.Move without overwrite throws when the target exists, so the old project goes
        // first.
        if (File.Exists(target)) File.Delete(target);
        File.Move(tmp, target);
    }

    /// <summary>Names in the slicer's model_settings.config without the model file's extension.</summary>
    static string Names(string xml)
    {
        return Regex.Replace(xml, @"(<metadata\s+key=""name""\s+value="")([^""]*)("")", m => m.Groups[1].Value + WithoutModelExt(m.Groups[2].Value) + m.Groups[3].Value);
    }

    /// <summary>
    /// The project's settings file: empty nozzle statistics lists dropped, the settings each preset
    /// changes against its parent written to "different_settings_to_system", and with more than one
    /// filament the filament maps grown to one entry per filament.</summary>
    internal static string Settings(string json, int filaments, List<List<string>> differs)
    {
        json = DropEmptyList(json, "extruder_nozzle_stats");
        json = DropEmptyList(json, "extruder_nozzle_stats_new");
        if (differs.Any(d => d.Count > 0))
        {
            // One entry per preset, each holding that preset's changed keys joined with ';'. The
            // list is written only when some preset changes anything.
            json = SetList(json, "different_settings_to_system", differs.Select(d => string.Join(";", d)).ToList());
        }
        if (filaments > 1)
        {
            // Existing entries are kept and only the missing ones are added with the fill value; a
            // list is never shortened.
            json = Grow(json, "filament_map", filaments, "1");
            json = Grow(json, "filament_nozzle_map", filaments, "0");
            json = Grow(json, "filament_volume_map", filaments, "0");
        }
        return json;
    }

    /// <summary>
    /// Matches one quoted string, including backslash escapes. The captured text stays escaped,
    /// which is why Grow passes escaped: true.
    /// </summary>
    static readonly Regex ListEntry = new Regex("\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

    static Match FindList(string json, string key)
    {
        // The body cannot contain ']', so only the first flat list with this key is found.
        return Regex.Match(json, "(\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[)([^\\]]*)(\\])");
    }

    static string DropEmptyList(string json, string key)
    {
        // Only an empty list matches. The line is removed together with its trailing comma and
        // newline.
        var m = Regex.Match(json, "[ \\t]*\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[\\s*\\](\\s*,)?[ \\t]*\\r?\\n?");
        if (!m.Success) return json;
        var before = json.Substring(0, m.Index);
        var after = json.Substring(m.Index + m.Length);
        if (!m.Groups[1].Success)
        {
            // the list was the last key: the comma before must not linger
            before = Regex.Replace(before, ",(\\s*)$", "$1");
        }
        return before + after;
    }

    static string Grow(string json, string key, int count, string fill)
    {
        var m = FindList(json, key);
        if (!m.Success) return json;
        var vals = ListEntry.Matches(m.Groups[2].Value).Cast<Match>().Select(x => x.Groups[1].Value).ToList();
        if (vals.Count >= count) return json;
        while (vals.Count < count) vals.Add(fill);
        return SetList(json, key, vals, escaped: true);
    }

    static string SetList(string json, string key, List<string> values, bool escaped = false)
    {
        // Raw values get backslashes and quotes escaped; values that are already escaped are left
        // alone.
        Func<string, string> esc = v => escaped ? v : v.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var m = FindList(json, key);
        // Added lines use the file's own line ending.
        var nl = json.Contains("\r\n") ? "\r\n" : "\n";
        if (!m.Success)
        {
            // a key the file doesn't have is added at its top
            var at = json.IndexOf('{'); if (at < 0) return json;
            var addedSep = "," + nl + "        ";
            return json.Substring(0, at + 1) + nl + "    \"" + key + "\": [" + nl
                + "        " + string.Join(addedSep, values.Select(v => "\"" + esc(v) + "\"")) + nl + "    ],"
                + json.Substring(at + 1);
        }
        var body = m.Groups[2].Value;
        string iv;
        string closeInd;
        if (body.Contains("\n"))
        {
            // A multi-line list keeps its entries' indentation (8 spaces when none is found) and
            // the closing bracket's indentation.
            var indMatch = Regex.Match(body, "\\n([ \\t]*)\\S");
            iv = indMatch.Groups[1].Value;
            closeInd = Regex.Match(body, "\\n([ \\t]*)$").Groups[1].Value;
            if (iv.Length == 0) iv = "        ";
            body = nl + iv + string.Join("," + nl + iv, values.Select(v => "\"" + esc(v) + "\"")) + nl + closeInd;
        }
        else
        {
            // A single-line list stays on one line.
            body = string.Join(", ", values.Select(v => "\"" + esc(v) + "\""));
        }
        return json.Substring(0, m.Groups[2].Index) + body + json.Substring(m.Groups[2].Index + m.Groups[2].Length);
    }

    /// <summary>Deletes projects not used for <paramref name="days"/> days, keeping the
    /// <paramref name="keepNewest"/> most recently used, and partial files older than a day.</summary>
    public static void Sweep(int days = 60, int keepNewest = 12)
    {
        try
        {
            if (!Directory.Exists(ImportsFolder)) return;
            // Both rules must hold: the keepNewest most recently used are always kept, and of the
            // rest only those unused for more than days are deleted. With 20 projects and the
            // defaults, at most 8 can go.
            var old = new DirectoryInfo(ImportsFolder).GetFiles("*.3mf").OrderByDescending(Used).ToList()
                .Skip(keepNewest).Where(f => (DateTime.UtcNow - Used(f)).TotalDays > days);
            foreach (var f in old)
            {
                // The request file goes with its project.
                try { f.Delete(); File.Delete(f.FullName + ".import.json"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            foreach (var partial in Directory.GetFiles(ImportsFolder, "*.partial"))
            {
                try { if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(partial)).TotalHours > 24) File.Delete(partial); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>When a project was last used: its request file's time when that is newer.</summary>
    static DateTime Used(FileInfo f)
    {
        var side = new FileInfo(f.FullName + ".import.json");
        // The later of the project's and its request file's write times.
        return side.Exists && side.LastWriteTimeUtc > f.LastWriteTimeUtc ? side.LastWriteTimeUtc : f.LastWriteTimeUtc;
    }
}
