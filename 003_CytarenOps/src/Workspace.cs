using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public class Workspace
{
    // --- the project file, its unpacked copy in the cache folder, and the file's size and time
    // when it was opened (RestoreMissing compares them before it rebuilds the copy) -------------
    public string SourcePath;          // the project file's full path
    public string Root;                // the unpacked cache folder
    public long SourceLength;          // the file's length and last write time when it was opened
    public DateTime SourceTimeUtc;

    // parts are placed by their component matrices and turned as their object is turned (see PartMesh)
    public bool AsPlaced { get; internal set; }

    /// <param name="asPlaced">place parts by their component matrices and their object's turn;
    /// false: only once AdoptAsPlaced accepts the file</param>
    public static Workspace Open(string path, Action<string>? log, bool asPlaced = false)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists)
            throw new FileNotFoundException("Project not found", path);
        try
        {
            return OpenFile(fi, log, asPlaced);
        }
        catch (Exception ex)
        {
            // Failures while opening are passed through ProjectFile.Explain; the not-found case
            // above is thrown as is.
            throw ProjectFile.Explain(fi.Name, ex);
        }
    }

    /// <summary>the object's item matrix with its scale divided out  -  null when the matrix is only
    /// a uniform scale (no turn) or has no usable scale   *</summary>
    public static double[]? TurnOf(SrcObject so)
    {
        var m = so?.ItemM;
        if (m == null || m.Length < 9) return null;
        // s is the cube root of |det| of the 3x3 part, the uniform scale. A plain scale of 2 gives
        // det 8, s = 2, and u becomes the unit matrix, so null.
        var s = Math.Pow(Math.Abs(m[0] * (m[4] * m[8] - m[5] * m[7])
                                - m[1] * (m[3] * m[8] - m[5] * m[6])
                                + m[2] * (m[3] * m[7] - m[4] * m[6])), 1.0 / 3.0);
        // The negated test also rejects NaN. A singular matrix (s near 0) counts as not turned.
        if (!(s > 1e-12) || double.IsInfinity(s)) return null;
        // Only the first nine entries are filled, so the returned turn carries no translation. A
        // mirror survives as a negative determinant and is returned as a turn.
        var u = new double[12];
        bool same = true;
        for (int i = 0; i < 9; i++) { u[i] = m[i] / s; if (Math.Abs(u[i] - ((i % 4 == 0) ? 1 : 0)) > 1e-9) same = false; }
        return same ? null : u;   // the unit matrix: no turn
    }

    /// <summary>the object with this id is turned   *</summary>
    public bool IsTurned(string objectId)
        => TurnOf(Objects.FirstOrDefault(o => o.Id == objectId)) != null;

    /// <summary>this project carries a turned object   *</summary>
    public bool AnyTurned => Objects.Any(o => TurnOf(o) != null);

    /// <summary>a component whose own matrix mirrors it   *</summary>
    private static bool Mirrors(double[]? m)
        => m != null && m.Length >= 9
           && (m[0] * (m[4] * m[8] - m[5] * m[7])
               - m[1] * (m[3] * m[8] - m[5] * m[6])
               + m[2] * (m[3] * m[7] - m[4] * m[6])) < 0;

    /// <summary>no object is turned and no component is mirrored  -  then both ways of placing the
    /// parts agree   *</summary>
    public bool SameEitherWay => !AnyTurned && !Objects.Any(o => o.Comps.Any(c => Mirrors(c.M)));

    /// <summary>accept the file as placed   - true when it already is, or when both ways of
    /// placing its parts agree   *</summary>
    public bool AdoptAsPlaced()
    {
        if (AsPlaced) return true;
        if (!SameEitherWay) return false;
        // Meshes already cached under the other way of placing stay valid only because
        // SameEitherWay holds here; AsPlaced never goes back to false.
        AsPlaced = true;
        return true;
    }

    static Workspace OpenFile(FileInfo fi, Action<string>? log, bool asPlaced)
    {
        // --- key = path + size + last write time of this archive (with hashing) ------------
        string key;
        // The first 16 hex digits (64 bits) of the hash name the folder. A changed size or time
        // gives a new folder, and the old one is left for the sweep.
        using (var sha = SHA1.Create())
            key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks)))
                .Replace("-", "").Substring(0, 16);
        var root = Path.Combine(CacheFolder, "src_" + key);

        if (!CacheComplete(fi.FullName, root))
        {
            log?.Invoke("Extracting " + fi.Name + " ...");
            Directory.CreateDirectory(CacheFolder);
            ProjectFile.Unpack(fi.FullName, root);
        }
        else
        {
            try { Directory.SetLastWriteTimeUtc(root, DateTime.UtcNow); }   // keep the cache fresh so that the sweep
            catch (IOException) { }                                         //   does not throw away a project in use
            catch (UnauthorizedAccessException) { }
        }
        // Runs after both extraction and reuse, so every file in the folder is dated today either
        // way.
        DateToday(root);

        var w = new Workspace { SourcePath = fi.FullName, Root = root, SourceLength = fi.Length, SourceTimeUtc = fi.LastWriteTimeUtc, AsPlaced = asPlaced };

        log?.Invoke("Loading meshes ...");
        w.Objects = Project.Load(root);
        // ownerOf must be filled before the first PartMesh call below, since placing as placed
        // looks up each component's owner.
        foreach (var o in w.Objects)
            foreach (var c in o.Comps) w.ownerOf[c] = o;        // which object a component belongs to
        foreach (var o in w.Objects)
        {
            if (string.IsNullOrEmpty(o.Name)) o.Name = "Object_" + o.Id;
            var info = new ObjectInfo
            {
                Id = o.Id, Name = o.Name, Parts = o.Comps.Count,
                Mn = new double[] { 1e30, 1e30, 1e30 }, Mx = new double[] { -1e30, -1e30, -1e30 }
            };
            bool hasSolid = o.Comps.Any(o.IsPrinted);     // only printed components count towards the
            foreach (var c in o.Comps)                    //   box and the volume, unless none is printed
            {
                var m = w.PartMesh(c);
                info.Triangles += m.NT; info.PaintedTriangles += m.P.Count(p => p != null);
                if (!hasSolid || o.IsPrinted(c))
                {
                    m.BBox(out var mn, out var mx);
                    for (int k = 0; k < 3; k++) { info.Mn[k] = Math.Min(info.Mn[k], mn[k]); info.Mx[k] = Math.Max(info.Mx[k], mx[k]); }
                    info.RawVolume += m.Volume();
                }
            }
            double[] T = o.ItemM ?? Project.Identity();
            // ItemScale is the cube root of |det|, the geometric mean of the axis scales: scales
            // 1, 2, 4 give det 8 and ItemScale 2. A missing item matrix gives 1.
            double det = T[0] * (T[4] * T[8] - T[5] * T[7]) - T[1] * (T[3] * T[8] - T[5] * T[6]) + T[2] * (T[3] * T[7] - T[4] * T[6]);
            info.ItemScale = Math.Pow(Math.Abs(det), 1.0 / 3.0);
            w.Infos.Add(info);
        }
        w.Printer = ReadPrinter(Path.Combine(root, "Metadata", "project_settings.config"));

        log?.Invoke(string.Format(IC, "Loaded {0}: {1} objects, printer {2}, usable {3:F0}-{4:F0} x {5:F0}-{6:F0} x {7:F0} mm",
            fi.Name, w.Objects.Count, w.Printer.Preset, w.Printer.UseX0, w.Printer.UseX1, w.Printer.UseY0, w.Printer.UseY1, w.Printer.MaxH));
        return w;
    }

    /// <summary>every entry the file has is already on disk with its exact length   *</summary>
    public static bool CacheComplete(string zipPath, string root)
    {
        // the model file first: without it nothing has been unpacked
        if (!File.Exists(Path.Combine(root, "3D", "3dmodel.model"))) return false;
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            // Compared without regard to case, as paths usually are on the platform; the last
            // entry of a duplicated name sets the expected length.
            var needed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in zip.Entries)                  // duplicate names land on one file in
                if (!e.FullName.EndsWith("/")) needed[e.FullName] = e.Length;   // the unpacked folder
            foreach (var kv in needed)
            {
                var fi = new FileInfo(Path.Combine(root, kv.Key));
                if (!fi.Exists || fi.Length != kv.Value) return false;
            }
        }
        return true;
    }

    /// <summary>date every file in the unpacked folder today, so that the cache sweep spares a
    /// project that is in use   *</summary>
    internal static void DateToday(string root)
    {
        var now = DateTime.UtcNow;
        try { foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) File.SetLastWriteTimeUtc(f, now); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>bring back anything the cache lost.   cheap when nothing is missing (one pass over
    /// the file's entries), synchronous when something is. false when the file is not on disk any
    /// more or has changed since it was opened   *</summary>
    public bool RestoreMissing(Action<string>? log)
        => RestoreMissing(SourcePath, Root, SourceLength, SourceTimeUtc, log);

    /// <param name="sourceLength">the file's length when it was opened; zero skips the comparison
    /// with the file on disk</param>
    /// <param name="sourceTimeUtc">the file's last write time when it was opened</param>
    internal static bool RestoreMissing(string sourcePath, string root, long sourceLength, DateTime sourceTimeUtc,
                                        Action<string>? log)
    {
        var fi = new FileInfo(sourcePath);
        // && binds tighter than ||: a missing file always fails, and the size and time check
        // applies only when sourceLength > 0.
        if (!fi.Exists || sourceLength > 0 && (fi.Length != sourceLength || fi.LastWriteTimeUtc != sourceTimeUtc)) return false;
        if (CacheComplete(sourcePath, root)) return true;
        log?.Invoke("Some unpacked files of " + fi.Name + " were missing (Windows' temporary-file cleanup?) - unpacking them again ...");
        // extract the entries that are missing, have another length, or share their name
        string prefix0 = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(sourcePath))
            foreach (var e in zip.Entries)
            {
                if (e.FullName.EndsWith("/")) continue;
                var dest = Path.GetFullPath(Path.Combine(root, e.FullName));
                if (!dest.StartsWith(prefix0, StringComparison.OrdinalIgnoreCase)) continue;   // a file outside the cache: leave it be
                var disk = new FileInfo(dest);
                if (disk.Exists && disk.Length == e.Length
                    && zip.Entries.Count(x => x.FullName == e.FullName) == 1) continue;         // verified
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                e.ExtractToFile(dest, true);
                File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);   // dated today, so the sweep spares it
            }
        return true;
    }

    /// <summary>permanently delete this project's extracted data; the source file on disk is untouched   *</summary>
    public void Discard()
    {
        Project.Forget(Root);
        // Errors are swallowed; a folder left behind is removed later by the sweep.
        try { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // --- housekeeping of the disposable half of user data (the unpacked project cache) ----------
    public static string CacheFolder => Path.Combine(Path.GetTempPath(), AppFolder);
    public static string AppFolder = "CytarenStudio";
    const string SweepMarker = "last-sweep";

    /// <summary>delete the least recently used entries of the cache folder while they are older than
    /// maxAge or the cache is larger than maxBytes; never one used within the last hour   *</summary>
    public static long SweepCache(TimeSpan maxAge, long maxBytes, string? folder = null)
    {
        folder = folder ?? CacheFolder;
        if (!Directory.Exists(folder)) return 0;
        var now = DateTime.UtcNow;
        var entries = new List<(FileSystemInfo Info, DateTime Used, long Size)>();
        foreach (var e in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            // The sweep's own marker is never counted or deleted.
            if (e.Name == SweepMarker) continue;
            long size = 0;
            // A folder whose size cannot be read counts as 0 bytes but can still expire by age.
            try { size = e is DirectoryInfo d ? d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : ((FileInfo)e).Length; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            entries.Add((e, e.LastWriteTimeUtc, size));
        }
        long total = entries.Sum(e => e.Size);
        long freed = 0;
        // Oldest first, so the first entry that is neither expired nor over budget ends the loop,
        // and every later one is newer still.
        foreach (var e in entries.OrderBy(e => e.Used))
        {
            bool expired = now - e.Used > maxAge, overBudget = total > maxBytes;
            if (!expired && !overBudget) break;
            // Later entries are newer, so they are all within the hour too.
            if (now - e.Used < TimeSpan.FromHours(1)) break;     // never one used within the last hour
            try
            {
                if (e.Info is DirectoryInfo d)
                {
                    Project.Forget(d.FullName);
                    d.Delete(true);
                }
                else e.Info.Delete();
                // Only a successful delete lowers total; a failed one leaves the budget unchanged
                // and the loop moves on.
                total -= e.Size;
                freed += e.Size;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return freed;
    }

    /// <summary>ran at most once an hour (a marker file, so every window of the studio agrees)   *</summary>
    public static long SweepCacheHourly()
    {
        try
        {
            Directory.CreateDirectory(CacheFolder);
            var marker = Path.Combine(CacheFolder, SweepMarker);
            if (File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromHours(1)) return 0;
            // The marker is written before sweeping, so a sweep that throws still counts as this
            // hour's run.
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o", IC));
            // 14 days, or 8 GiB (8,589,934,592 bytes).
            return SweepCache(TimeSpan.FromDays(14), 8 * 1024L * 1024 * 1024);
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Throws when no entry has this id.
    /// </summary>
    public ObjectInfo Info(string id) => Infos.First(i => i.Id == id);
    public SrcObject Object(string id) => Objects.First(o => o.Id == id);

    /// <summary>a derived value, cached per key for the life of this workspace. It is built outside
    /// the lock, so two callers may both build it; the last one built is kept   *</summary>
    public T Derived<T>(string key, Func<T> build) where T : class
    {
        lock (derived) if (derived.TryGetValue(key, out var v)) return (T)v;
        var d = build();
        lock (derived) derived[key] = d;
        return d;
    }

    readonly Dictionary<string, object> derived = new();

    public Mesh PartMesh(Component c)
    {
        // PartShells calls PartMesh while already holding cacheLock; C# locks are reentrant, so
        // this nesting does not deadlock.
        lock (cacheLock)
        {
            if (!partMeshes.TryGetValue(c, out var m))
            {
                // the build plate is the working frame: place the raw part (component matrix), then
                // - for a file taken as placed - turn it as its object is turned
                if (!AsPlaced)
                {
                    m = Project.GetMesh(Root, c).Transformed(c.M);
                }
                else
                {
                    m = Project.GetMesh(Root, c).Transformed(c.M, mirrorPaint: true);
                    if (ownerOf.TryGetValue(c, out var owner) && TurnOf(owner) is { } turn)
                        m = m.Transformed(turn, mirrorPaint: true);
                }
                partMeshes[c] = m;                  // cached transformed mesh
            }
            return m;
        }
    }

    public List<Mesh> PartShells(Component c)        // edge-connected shells of a part (cached)
    {
        lock (cacheLock)
        {
            if (!partShells.TryGetValue(c, out var s)) { s = PartMesh(c).Shells(); partShells[c] = s; }
            return s;
        }
    }

    readonly Dictionary<Component, Mesh> partMeshes = new();
    readonly Dictionary<Component, List<Mesh>> partShells = new();
    readonly Dictionary<Component, SrcObject> ownerOf = new();   // component -> the object it belongs to
    readonly object cacheLock = new object();

    /// <summary>
    /// Points are "XxY" strings, e.g. "256x0" gives {256, 0}. A malformed point throws and fails
    /// the whole read.
    /// </summary>
    static double[] Pt(string s) { var p = s.Trim().Split('x'); return new[] { double.Parse(p[0], IC), double.Parse(p[1], IC) }; }

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static PrinterInfo ReadPrinter(string path)
    {
        var p = new PrinterInfo();
        // Without a settings file the defaults are returned with HasSettings false.
        if (!File.Exists(path)) return p;
        p.HasSettings = true;
        using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
        {
            var root = doc.RootElement;
            Func<string, string?> str = k => root.TryGetProperty(k, out var el) ? (el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString()) : null;
            Func<string, string[]> arr = k =>
            {
                if (!root.TryGetProperty(k, out var el) || el.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
                return el.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.ToString()).ToArray();
            };
            p.Model = str("printer_model") ?? "";
            p.Preset = str("printer_settings_id") ?? "";
            var pa = arr("printable_area");
            double faZ = 0;
            if (pa.Length >= 3)
            {
                var pts = pa.Select(Pt).ToList();
                // With printable_area 0x0, 256x0, 256x256, 0x256 the bed is 256 x 256 and the
                // usable area spans 0-256 on both axes.
                p.BedW = pts.Max(q => q[0]); p.BedD = pts.Max(q => q[1]);
                p.UseX0 = pts.Min(q => q[0]); p.UseX1 = p.BedW;
                p.UseY0 = pts.Min(q => q[1]); p.UseY1 = p.BedD;
                faZ = p.UseY0;                       // the printable area's front edge
            }
            // Keep-out regions, each as the bounding rect of its polygon:
            //   bed_exclude_area                          always
            //   the load-line swatch                      when the machine's start g-code draws it
            //   wrapping_exclude_area,
            //   head_wrap_detect_zone                     when wrapping detection is on, clipped to the bed
            Func<string[], double[]?> poly = q =>
            {
                // Entries without an "x" are skipped. Fewer than three points, or a rect 0.01 or
                // less across, yield no keep-out.
                var pl = q.Where(s => s.Contains("x")).Select(Pt).ToList();
                if (pl.Count < 3) return null;
                var raw = new[] { pl.Min(t => t[0]), pl.Min(t => t[1]), pl.Max(t => t[0]), pl.Max(t => t[1]) };
                return raw[2] - raw[0] > 0.01 && raw[3] - raw[1] > 0.01 ? raw : null;   // a polygon's bounding rect
            };
            var ko = poly(arr("bed_exclude_area"));
            if (ko != null) p.KeepOuts.Add(ko);
            if (BambuStudio.DrawsLoadLine(p.Model, p.Preset, str("machine_start_gcode")))
                p.KeepOuts.Add(new[] { 240.0, faZ, 300.0, faZ + 8 });   // the load-line swatch
            if (str("enable_wrapping_detection") == "1" || str("enable_wrapping_detection") == "true")
                foreach (var k in new[] { "wrapping_exclude_area", "head_wrap_detect_zone" })
                {
                    var r = poly(arr(k));
                    if (r == null) continue;
                    // Clipped to the bed and behind the printable area's front edge; dropped if
                    // nothing is left.
                    r = new[] { Math.Max(r[0], 0), Math.Max(r[1], faZ), Math.Min(r[2], p.BedW), Math.Min(r[3], p.BedD) };
                    if (r[2] > r[0] && r[3] > r[1]) p.KeepOuts.Add(r);
                }
            double mh; if (double.TryParse(str("printable_height"), NumberStyles.Float, IC, out mh)) p.MaxH = mh;

            // per-extruder areas: the usable region is where every nozzle reaches (the
            // intersection of the extruders' areas), and the lowest height limit wins
            var exa = arr("extruder_printable_area");
            if (exa.Length > 0)
            {
                double x0 = -1e9, y0 = -1e9,
                       x1 = 1e9, y1 = 1e9;
                foreach (var e in exa)
                {
                    // Each extruder's area is one comma-separated string of points. Areas 0-256
                    // and 20-276 in X leave 20-256 usable. BedW and BedD still come from
                    // printable_area.
                    var pts = e.Split(',').Select(Pt).ToList();
                    x0 = Math.Max(x0, pts.Min(q => q[0])); x1 = Math.Min(x1, pts.Max(q => q[0]));
                    y0 = Math.Max(y0, pts.Min(q => q[1])); y1 = Math.Min(y1, pts.Max(q => q[1]));
                }
                p.UseX0 = x0; p.UseX1 = x1; p.UseY0 = y0; p.UseY1 = y1;
            }
            foreach (var s in arr("extruder_printable_height"))
                if (double.TryParse(s, NumberStyles.Float, IC, out var eh) && eh > 0) p.MaxH = Math.Min(p.MaxH, eh);

            p.PrimeTower = str("enable_prime_tower") == "1";
            p.Supports = str("enable_support") == "1";
            p.Nozzles = Math.Max(1, arr("nozzle_diameter").Length);
            Func<string, double, double> G = (k, def) =>
            {
                // An array value's first element wins over the raw text: ["0.2"] gives 0.2.
                var s = str(k); var a = arr(k);
                if (a.Length > 0) s = a[0];
                double v; return double.TryParse(s, NumberStyles.Float, IC, out v) ? v : def;
            };
            p.Tower = new Arrange.TowerSpec
            {
                Enabled = p.PrimeTower,
                Width = G("prime_tower_width", 60), BrimWidth = G("prime_tower_brim_width", -1),
                LayerHeight = G("layer_height", 0.20), InfillGap = G("prime_tower_infill_gap", 1.5),
                RibWall = str("prime_tower_rib_wall") == "1" || str("prime_tower_rib_wall") == "true",
                RibWidth = G("prime_tower_rib_width", 8), ExtraRibLength = G("prime_tower_extra_rib_length", 0),
                SavingMode = string.Equals(str("prime_volume_mode"), "Saving", StringComparison.OrdinalIgnoreCase),
            };
            var vols = arr("filament_prime_volume"); var cls = arr("filament_change_length");
            var dias = arr("filament_diameter");
            // The filament count follows filament_colour, at least 1 even when no colour is
            // listed.
            int nf = Math.Max(1, arr("filament_colour").Length);
            for (int i = 0; i < nf; i++)
            {
                // G1 runs at once, so it reads the current i. Indexes beyond an array fall back to
                // the default.
                Func<string[], double, double> G1 = (a, def) => { double v; return i < a.Length && double.TryParse(a[i], NumberStyles.Float, IC, out v) ? v : def; };
                p.TowerFilaments.Add(new Arrange.Filament { Id = i + 1, PrimeVolume = G1(vols, 45), ChangeLength = G1(cls, 0), Diameter = G1(dias, 1.75) });
            }
            p.FilamentColors = arr("filament_colour");
            p.FilamentNames = arr("filament_settings_id");
            p.FilamentTypes = arr("filament_type");
            p.SupportType = str("support_type") ?? "";
            // Missing brim settings keep PrinterInfo's defaults.
            p.BrimType = str("brim_type") ?? p.BrimType;
            p.BrimWidth = G("brim_width", p.BrimWidth);
            p.Filaments = Math.Max(1, p.FilamentColors.Length);
        }
        return p;
    }

    // --- data ---------------------------------------------------------
    public List<SrcObject> Objects = new();
    public List<ObjectInfo> Infos = new();
    public PrinterInfo Printer = new();
}
