/*
 * Runs Bambu Studio headless on one plate of a 3MF project and turns its result.json into a
 * PlateSlice of hours, grams per filament slot and warnings. SlicePlate first refuses projects
 * over ProjectFile.MaxPlates, then reads any manual filament map for the plate through
 * FilamentMapArg. Each attempt starts the process in a fresh cache folder and polls it, stopping
 * it once a complete result.json has sat for HungExitGrace. A nonzero return code becomes an
 * operator sentence through Refusal and ends the attempts, while a missing result.json counts as a
 * crash and is retried.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Xml;

namespace Cytaren.Ops;

/// <summary>
/// Outcome of one plate: Ok is set true only after a result.json with sliced plates is read, and
/// ByFilament sums grams by filament id.
/// </summary>
public class PlateSlice
{
    public int Plate, Tries, Filaments;
    public bool Ok;
    public double Hours, Grams;
    public Dictionary<int, double> ByFilament = [];
    public GcodeWaste? Waste;
    public string Warning = "", Error = "";
}

public class VerifyReport
{
    public int Errors, Objects, Plates, BadPaint;
    public double PiecesVolumeCm3, PinsVolumeCm3;
    public List<string> Lines = [];
}

public static class Slicer
{
    /// <summary>
    /// Bambu Studio can hang or fail at exit after it has already written a
    /// complete result.json (return code, every plate's numbers). Once that file
    /// has been there this long and parses, the process is stopped and its answer
    /// is used. The file says whether the work finished, not the exit code.
    /// </summary>
    internal static TimeSpan HungExitGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A half-written or unreadable file throws and reads as false, so the grace period keeps
    /// waiting instead of killing the process early.
    /// </summary>
    static bool ResultComplete(string rj)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(rj));
            return doc.RootElement.TryGetProperty("return_code", out _);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Which filament rides which extruder. Bambu Studio leaves its answer in the
    /// plate metadata of the 3MF: when the map mode is manual, the project's
    /// `filament_maps` is passed on to the headless slice, which would otherwise
    /// build its own map.
    /// </summary>
    public static string FilamentMapArg(string file, int plate)
    {
        try
        {
            using var z = ZipFile.OpenRead(file);
            var entry = z.GetEntry("Metadata/model_settings.config");
            if (entry == null) return "";

            var doc = new XmlDocument();
            using (var s = entry.Open()) doc.Load(s);

            // Plates are matched by their plater_id metadata against the plate number as an
            // invariant-culture string; the first match decides.
            foreach (XmlElement p in doc.SelectNodes("/config/plate")!)
            {
                if (p.SelectSingleNode("metadata[@key='plater_id']") is not XmlElement pid ||
                    pid.GetAttribute("value").Trim() !=
                    plate.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    continue;

                string mode = (p.SelectSingleNode("metadata[@key='filament_map_mode']") as XmlElement)?.GetAttribute("value") ?? "";
                string maps = (p.SelectSingleNode("metadata[@key='filament_maps']") as XmlElement)?.GetAttribute("value") ?? "";
                // Any other mode, including a missing one, yields no argument, so Bambu Studio
                // builds its own map.
                if (mode != "Manual" && mode != "Nozzle Manual") return "";

                // Tokens containing non-digits are dropped: maps "1 2 x" gives " --filament-map
                // 1,2", and SlicePlate splits that on spaces into two arguments.
                var keep = maps.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                               .Where(x => x.All(char.IsDigit)).ToArray();
                return keep.Length == 0 ? "" : " --filament-map " + string.Join(",", keep);
            }
        }
        catch (Exception) { }
        return "";
    }

    /// <summary>
    /// Bambu Studio's SliceResult codes, each turned into the sentence that names
    /// the plate's cause and what the operator can do about it. Any other code
    /// passes on Bambu Studio's own message.
    /// </summary>
    public static string Refusal(int code, string? said)
    {
        switch (code)
        {
            // The three known codes get a cause and a remedy written for the operator.
            case -101: return "two things on this plate print through each other, usually one piece's supports and another piece, or the prime tower (Bambu Studio's G-code conflict, -101). Give them more room: a bigger gap, fewer pieces on the plate, or no supports on that piece";
            case -102: return "something on this plate prints where a nozzle can't reach, usually a brim or supports past the edge of what both nozzles print (Bambu Studio's -102). Move it in from that edge, or turn the brim or supports off on that piece";
            case -104: return "something on this plate prints off the plate (Bambu Studio's -104). Move it in from the edge";
        }
        // Unknown codes pass Bambu Studio's error_string, trimmed, or a generic sentence with the
        // code when that is blank.
        return string.IsNullOrWhiteSpace(said) ? $"Bambu Studio refused this plate (return code {code})" : said.Trim();
    }

    public static PlateSlice SlicePlate(string exe, string file, int plate, int retries, CancellationToken ct)
    {
        var r = new PlateSlice { Plate = plate };

        // Projects with more plates than Bambu Studio's headless CLI can handle
        // are refused before it starts, with the operator's move.
        int total = ProjectFile.PlateCount(file);
        // This refusal happens before any attempt, so Tries stays 0 and Ok stays false.
        if (total > ProjectFile.MaxPlates) { r.Error = ProjectFile.TooManyPlates(total); return r; }

        string filamentMap = FilamentMapArg(file, plate);

        // A retries value below 1 still gives one attempt; only crashes move on to the next
        // attempt.
        for (int attempt = 1; attempt <= Math.Max(1, retries); attempt++)
        {
            ct.ThrowIfCancellationRequested();
            r.Tries = attempt;

            // Each attempt gets its own folder named with eight hex characters of a GUID, and the
            // finally block deletes it after success, refusal, crash or cancellation.
            string dir = Path.Combine(Workspace.CacheFolder, "slice_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            try
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add("--slice");
                psi.ArgumentList.Add(plate.ToString());
                psi.ArgumentList.Add("--outputdir");
                psi.ArgumentList.Add(dir);
                foreach (string arg in filamentMap.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    psi.ArgumentList.Add(arg);
                psi.ArgumentList.Add(file);
                using var proc = Process.Start(psi)!;
                ChildProcesses.Track(proc);

                string rj = Path.Combine(dir, "result.json");
                var resultSeen = new Stopwatch();
                bool hung = false;
                // Polls every 500 ms; on cancellation the whole process tree is killed before the
                // exception leaves, and the folder is still deleted.
                while (!proc.WaitForExit(500))
                {
                    if (ct.IsCancellationRequested)
                    {
                        try { proc.Kill(true); } catch { }
                        ct.ThrowIfCancellationRequested();
                    }
                    if (!resultSeen.IsRunning)
                    {
                        // The grace period starts once result.json exists; only a
                        // complete file after that lets the process be stopped.
                        if (File.Exists(rj)) resultSeen.Start();
                    }
                    else if (resultSeen.Elapsed > HungExitGrace && ResultComplete(rj))
                    {
                        try { proc.Kill(true); proc.WaitForExit(10000); } catch { }
                        hung = true;
                        break;
                    }
                }

                // With no result.json the exit code is shown in hex and the loop retries; Error
                // keeps only the latest crash.
                if (!File.Exists(rj))
                {
                    r.Error = $"Bambu Studio crashed (exit 0x{proc.ExitCode:X8})";
                    continue;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(rj));
                var root = doc.RootElement;
                // A missing return_code counts as -1, which Refusal reports with its generic
                // sentence.
                int rc = root.TryGetProperty("return_code", out var rcE) ? rcE.GetInt32() : -1;

                // A zero return code with no sliced plates is still a refusal, not a retry.
                if (rc != 0 || !root.TryGetProperty("sliced_plates", out var plates) || plates.GetArrayLength() == 0)
                {
                    r.Error = Refusal(rc, root.TryGetProperty("error_string", out var e) ? e.GetString() : null);
                    // The plate's own warning_message, flattened to one line, replaces the Refusal
                    // text when present.
                    if (root.TryGetProperty("sliced_plates", out var sp) && sp.GetArrayLength() > 0 &&
                        sp[0].TryGetProperty("warning_message", out var sw) &&
                        !string.IsNullOrWhiteSpace(sw.GetString()))
                        r.Error = sw.GetString()!.Trim().Replace('\n', ' ');
                    r.Ok = false;
                    return r;
                }

                var first = plates[0];
                // total_predication is in seconds: 5400 gives 1.5 hours.
                r.Hours = first.TryGetProperty("total_predication", out var p) ? p.GetDouble() / 3600.0 : 0;
                double grams = 0; int n = 0;
                if (first.TryGetProperty("filaments", out var fs))
                    foreach (var f in fs.EnumerateArray())
                    {
                        double g = f.TryGetProperty("total_used_g", out var gg) ? gg.GetDouble() : 0;
                        grams += g; n++;
                        // Without a numeric id the running count stands in, so two filaments
                        // without ids become slots 1 and 2; repeated slots are summed.
                        int slot = f.TryGetProperty("id", out var fid) && fid.ValueKind == JsonValueKind.Number
                            ? fid.GetInt32() : n;
                        r.ByFilament[slot] = r.ByFilament.TryGetValue(slot, out double had) ? had + g : g;
                    }
                r.Grams = grams;
                r.Filaments = n;
                r.Warning = first.TryGetProperty("warning_message", out var w) ? w.GetString() : "";

                // Only the first G-code file is read, and a failure there leaves Waste null
                // without failing the plate.
                string? gc = Directory.GetFiles(dir, "*.gcode").FirstOrDefault();
                if (gc != null)
                {
                    try { r.Waste = GcodeWaste.Read(gc); }
                    catch (Exception) { r.Waste = null; }
                }

                // The hung note goes in front of any Bambu Studio warning; TrimEnd drops the
                // trailing space when there was none.
                if (hung) r.Warning = ("(Bambu Studio hung after finishing and was stopped) " + r.Warning).TrimEnd();
                r.Ok = true;
                r.Error = "";
                return r;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
        // Reached only after every attempt crashed, with Ok false and the last crash message in
        // Error.
        return r;
    }
}
