using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using System.IO.Compression;
using System.Collections;
using System.Globalization;
using System.Text;
using Clipper2Lib;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// How many filament changes a print needs.
/// </summary>
public static class PurgeEstimate
{
    /// <summary>
    /// Invariant culture keeps the separators in Text the same on every machine, since Text is
    /// shown to the user.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    public sealed class Result
    {
        public int Changes, Flushes, HotendSwaps, MaxPerLayer, LayersWithChanges, Filaments;
        public double FlushMm3, Grams;
        /// <summary>
        /// The hotend-swap clause appears only when at least one swap happened; grams are rounded
        /// to whole numbers.
        /// </summary>
        public string Text => string.Format(IC, "{0} filament(s), up to {1} on one layer, about {2:N0} filament changes on {3:N0} layers{4}, about {5:N0} g purged", Filaments, MaxPerLayer, Changes, LayersWithChanges, HotendSwaps > 0 ? string.Format(IC, " ({0:N0} of them a hotend swap with no purge)", HotendSwaps) : "", Grams);
    }

    /// <summary>
    /// Held works as a least-recently-used list: index 0 is the newest filament and Held[^1] is the
    /// one evicted next.
    /// </summary>
    sealed class Rack
    {
        // Held[0] is the active hotend; the others hold filaments that can be
        // swapped in without a purge. Each nozzle has its own rack.
        public readonly List<int> Held = new List<int>();
        /// <summary>
        /// At least 1 when built in Run, even if the project gives 0 or a negative count.
        /// </summary>
        public int Capacity = 1;
        /// <summary>
        /// -1 means nothing is loaded yet, so the first filament a nozzle takes is never counted as
        /// a change.
        /// </summary>
        public int Current = -1;
    }

    /// <summary>The number a filament change needs, as a function of state.</summary>
    public static Result Estimate(IList<HashSet<int>> layers, IList<string> colors, Func<int, int>? extruderOf = null, double multiplier = 1.0, double density = 1.24, Func<string, string, double>? flushOf = null, int[]? hotends = null)
    {
        // Every filament index in layers must be below colors.Count, or the flush matrix lookup
        // throws.
        int n = colors.Count;
        flushOf ??= PaintWriter.Predict;
        var w = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                w[i, j] = i == j ? 0 : flushOf(colors[i], colors[j]) * multiplier;
        // With no extruderOf, every filament goes through nozzle 0.
        return Run(layers, w, extruderOf ?? (s => 0), density, hotends);
    }

    static Result Run(IList<HashSet<int>> layers, double[,] flush, Func<int, int> extruderOf, double density, int[]? hotends)
    {
        var r = new Result();
        var seen = new HashSet<int>();
        var racks = new Dictionary<int, Rack>();

        // Cost of letting filament x enter rack [rk]: nothing if it is already
        // loaded, nothing if a hotend is free, otherwise the least recently
        // used one must be flushed out.
        Func<Rack, int, double> cost = (rk, x) => rk.Held.Contains(x) ? 0 : rk.Held.Count < rk.Capacity ? 0 : flush[rk.Held[^1], x];

        // Racks carry over between layers, so a filament left loaded at the end of one layer is
        // free at the start of the next.
        foreach (var step in layers)
        {
            if (step.Count == 0) continue; // nothing printed: no change
            // Filaments counts distinct filaments on non-empty layers only.
            seen.UnionWith(step);
            r.MaxPerLayer = Math.Max(r.MaxPerLayer, step.Count);
            int changes = 0;
            // Each nozzle is handled on its own, and a layer's changes add up across nozzles.
            foreach (var g in step.GroupBy(extruderOf))
            {
                // A nozzle index past the end of hotends gets a single hotend.
                if (!racks.TryGetValue(g.Key, out var rk))
                    racks[g.Key] = rk = new Rack { Capacity = hotends != null && g.Key < hotends.Length ? Math.Max(1, hotends[g.Key]) : 1 };
                // Order the layer's filaments so the rack unloads each at most
                // once: what the nozzle holds first, then the cheapest entry.
                var need = new HashSet<int>(g);
                while (need.Count > 0)
                {
                    // Cost is recomputed on every pass because each load changes the rack. Ties go
                    // to the lowest index so results repeat.
                    int next = need.Contains(rk.Current) ? rk.Current : need.OrderBy(x => cost(rk, x)).ThenBy(x => x).First();
                    need.Remove(next);
                    if (next == rk.Current) continue;
                    // Loading into an empty nozzle is free and is neither a change nor a flush.
                    if (rk.Current >= 0)
                    {
                        changes++;
                        if (rk.Held.Contains(next)) r.HotendSwaps++; // already held: a hotend swap
                        else if (rk.Held.Count >= rk.Capacity)
                        {
                            // A flush is counted only when the rack is full and does not hold the
                            // filament. Entering a free hotend counts as a change with no purge:
                            // with capacity 2 holding A, loading B adds 1 change and 0 mm³.
                            r.Flushes++;
                            r.FlushMm3 += cost(rk, next);
                        }
                    }
                    // Move the filament to the front so the least recently used one stays last.
                    if (rk.Held.Contains(next)) rk.Held.Remove(next);
                    else if (rk.Held.Count >= rk.Capacity) rk.Held.RemoveAt(rk.Held.Count - 1); // the one that got flushed
                    rk.Held.Insert(0, next);
                    rk.Current = next;
                }
            }
            if (changes > 0) r.LayersWithChanges++;
            r.Changes += changes;
        }
        r.Filaments = seen.Count;
        // mm³ / 1000 gives cm³, times density in g/cm³: 5000 mm³ at 1.24 gives 6.2 g.
        r.Grams = r.FlushMm3 / 1000.0 * density;
        return r;
    }

    /// <summary>The estimate for the project as written.</summary>
    public static Result ForProject(Workspace ws, LayerUsage u)
    {
        var pj = ProjectPurge.Read(ws);
        int n = pj.Colors.Count;
        var per = new List<HashSet<int>>();
        // Each layer gets the union of filaments any part uses on it. Entry f is the 1-based
        // filament, and entries past the project's colour count are dropped so they stay inside
        // the matrix.
        for (int k = 0; k < u.Layers; k++)
        {
            var h = new HashSet<int>();
            foreach (var arr in u.ByPart.Values)
                for (int f = 1; f < arr.Length && f <= n; f++)
                    if (arr[f] != null && arr[f][k]) h.Add(f - 1);
            per.Add(h);
        }
        // Layer indices are 0-based, so add 1 to get the original filament for NozzleOfOriginal.
        return Best(per, pj.Colors, pj, s => s + 1);
    }

    /// <summary>The estimate for the project as a job would rewrite it.</summary>
    public static Result ForJob(Workspace ws, LayerUsage u, RemapJob job)
    {
        var pj = ProjectPurge.Read(ws);
        var map = RemapPipeline.Inventory(ws);
        var parts = RemapPipeline.PartMaps(job, map, null, null);
        // Layer indices in ForJob point into real, so mixed slots never reach the estimate
        // themselves.
        var real = job.Slots.Where(x => !x.IsMixed).ToList();
        // By new filament (1-based): the real filaments it prints with.
        var orig = new List<int[]> { new int[0] };
        foreach (var x in job.Slots)
            orig.Add(x.IsMixed
                ? x.MixOf.Select(c => real.FindIndex(y => string.Equals(y.Key, c, StringComparison.OrdinalIgnoreCase))).Where(i => i >= 0).ToArray()
                : new[] { real.IndexOf(x) });
        // For each real filament, the lowest original filament that prints with it.
        var firstOrig = new int[real.Count];
        var layers = new List<HashSet<int>>();
        for (int k = 0; k < u.Layers; k++) layers.Add(new HashSet<int>());
        foreach (var p in map.Parts)
        {
            if (p.Comp == null || !u.ByPart.TryGetValue(p.Comp, out var arr)) continue;
            var maps = parts[p];
            for (int f = 1; f < arr.Length && f < maps.Length; f++)
            {
                if (arr[f] == null) continue;
                // A part map entry of 0, or one past orig, contributes nothing.
                foreach (int s in maps[f] is int o && o > 0 && o < orig.Count ? orig[o] : Array.Empty<int>())
                {
                    // 0 means not yet set, because f starts at 1.
                    if (firstOrig[s] == 0 || f < firstOrig[s]) firstOrig[s] = f;
                    for (int k = 0; k < u.Layers; k++) if (arr[f][k]) layers[k].Add(s);
                }
            }
        }
        // A real filament no part uses keeps firstOrig 0 and is placed as if it came from original
        // filament 1.
        return Best(layers, real.Select(x => FilamentLibrary.Normalize(x.Color) ?? "#808080").ToList(), pj,
            s => Math.Max(1, firstOrig[s]));
    }

    static Result Best(List<HashSet<int>> layers, IList<string> colors, ProjectPurge pj, Func<int, int> origOfSlot)
    {
        int n = colors.Count;
        var w = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                w[i, j] = i == j ? 0 : pj.Flush(colors[i], colors[j]) * pj.Multiplier;
        // One nozzle or fewer than two filaments: nothing to split.
        if (pj.Nozzles < 2 || n < 2) return Run(layers, w, _ => 0, pj.Density, pj.Hotends);
        // Manual mapping follows the project's own filament_map.
        if (!pj.AutoMap) return Run(layers, w, s => pj.NozzleOfOriginal(origOfSlot(s)), pj.Density, pj.Hotends);
        // Automatic mapping: try every split of the line-up across the
        // nozzles, keeping the one with the least flush.
        Result? best = null;
        // Each bit of the mask sends one filament to nozzle 0 or 1, so only two nozzles are tried.
        // Only 12 filaments are varied, capping the search at 4096 runs: with 3 filaments it is 8
        // runs.
        int select = 1 << Math.Min(n, 12);
        for (int x = 0; x < select; x++)
        {
            int mask = x;
            var r = Run(layers, w, s => (mask >> s) & 1, pj.Density, pj.Hotends);
            // Flushes within 1e-9 count as equal; fewer changes breaks the tie, then the earliest
            // mask wins.
            if (best == null || r.FlushMm3 < best.FlushMm3 - 1e-9 || (Math.Abs(r.FlushMm3 - best.FlushMm3) < 1e-9 && r.Changes < best.Changes)) best = r;
        }
        return best!;
    }
}

/// <summary>
/// The numbers Prepare edits: per-extruder maps and the flush matrix, read
/// from project_settings.config.
/// </summary>
public sealed class ProjectPurge
{
    public List<string> Colors = new();
    public List<int> Map = new();
    public int Nozzles = 1;
    /// <summary>Per nozzle: how many hotends it can hold.</summary>
    public int[] Hotends = { 1 };
    public bool AutoMap = true;
    public double Multiplier = 1.0, Density = 1.24;
    /// <summary>
    /// Keyed "from&gt;to" on normalised colours. When two filaments share a colour, the later
    /// matrix entry for that pair wins.
    /// </summary>
    readonly Dictionary<string, double> matrix = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The nozzle (0-based) that would print original filament k (1-based),
    /// from the project's own filament_map.
    /// </summary>
    public int NozzleOfOriginal(int k)
    {
        // Out-of-range filaments fall back on nozzle 0.
        if (k < 1 || k > Map.Count) return 0;
        // filament_map is 1-based; 0 or negative entries clamp to nozzle 0.
        return Math.Max(0, Map[k - 1] - 1);
    }

    /// <summary>
    /// Pairs missing from the project matrix use the predicted flush.
    /// </summary>
    public double Flush(string a, string b) => matrix.TryGetValue(a + ">" + b, out var w) ? w : PaintWriter.Predict(a, b);

    public static ProjectPurge Read(Workspace ws)
    {
        var j = new ProjectPurge();
        var ci = CultureInfo.InvariantCulture;
        var p = Path.Combine(ws.Root, "Metadata", "project_settings.config");
        // With no settings file: no colours, one nozzle, one hotend, automatic mapping, multiplier
        // 1, density 1.24.
        if (!File.Exists(p)) return j;
        using var doc = JsonDocument.Parse(File.ReadAllText(p));
        var root = doc.RootElement;
        List<string> arr(string key) => root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
        j.Colors = arr("filament_colour").Select(c => FilamentLibrary.Normalize(c) ?? "#808080").ToList();
        // An unparseable entry maps to filament 1.
        j.Map = arr("filament_map").Select(x => int.TryParse(x, out var v) ? v : 1).ToList();
        j.Nozzles = Math.Max(1, arr("nozzle_diameter").Count);
        var hot = arr("extruder_max_nozzle_count").Select(x => int.TryParse(x, out var v) ? Math.Max(1, v) : 1).ToArray();
        // Hotend counts are used only when there is exactly one per nozzle; otherwise each nozzle
        // gets 1.
        j.Hotends = hot.Length == j.Nozzles ? hot : Enumerable.Repeat(1, j.Nozzles).ToArray();
        // A missing mode counts as automatic; any value not starting with "Auto" means manual.
        j.AutoMap = !root.TryGetProperty("filament_map_mode", out var mm) || (mm.GetString() ?? "").StartsWith("Auto", StringComparison.OrdinalIgnoreCase);
        // Only the first multiplier and density entries are read.
        if (arr("flush_multiplier") is var m && m.Count > 0 && double.TryParse(m[0], NumberStyles.Float, ci, out var a)) j.Multiplier = a;
        if (arr("filament_density") is var d && d.Count > 0 && double.TryParse(d[0], NumberStyles.Float, ci, out var den)) j.Density = den;
        var vol = arr("flush_volumes_matrix");
        int n = j.Colors.Count;
        // The matrix is n×n flattened row by row: the flush from x to y is at x*n + y, so with n =
        // 3, 1→2 is index 5. A shorter list is ignored, and unparseable entries fall back on
        // prediction.
        if (n > 0 && vol.Count >= n * n)
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                    if (x != y && double.TryParse(vol[x * n + y], NumberStyles.Float, ci, out var w)) j.matrix[j.Colors[x] + ">" + j.Colors[y]] = w;
        return j;
    }
}
