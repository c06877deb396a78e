/*
 * Retargets a project to another printer. Run unzips the source into a uniquely named cache folder
 * and merges a donor's project settings into the source's settings, guided by the machine preset's
 * keys and the per-filament keys. It then writes the merged config back and repackages the folder
 * to the output path. The temporary folder is deleted in a finally block, and errors from that
 * deletion are ignored. AvailableMachines lists preset names from a profile folder.
 */
using System.IO.Compression;
using Cytaren.Formats;

namespace Cytaren.Ops {
    public sealed class TransplantResult {
        public string OutputPath;
        public string Machine;
        /// <summary>
        /// Number of keys read from the chosen machine preset.
        /// </summary>
        public int PrinterKeys;
        public int CarriedProcessValues, LeftOnTarget;
        public List<string> Warnings = [];
    }

    /// <summary>Rewrites a project's settings for another printer, merging in a donor's settings.</summary>
    public static class Transplant {
        public static TransplantResult Run(string sourcePath, string outputPath,
            string donorPath, string machinePreset, string profileDir,
            IEnumerable<string> extraFilamentKeys = null,
            Action<string> log = null, CancellationToken ct = default) {
            log ??= Log.Write;
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("source project not found: " + sourcePath);
            if (!File.Exists(donorPath)) throw new FileNotFoundException("donor not found: " + donorPath);
            if (string.IsNullOrWhiteSpace(machinePreset)) throw new ArgumentException("a machine preset name is required");

            ct.ThrowIfCancellationRequested();
            var result = new TransplantResult { Machine = machinePreset };
            // Eight hex characters of a new GUID keep concurrent runs in separate folders.
            string dir = Path.Combine(Workspace.CacheFolder, "transplant_" + Guid.NewGuid().ToString("N")[..8]);
            try {
                log("extracting " + Path.GetFileName(sourcePath) + " ...");
                ZipFile.ExtractToDirectory(sourcePath, dir, true);
                string settings = Path.Combine(dir, "Metadata", "project_settings.config");
                // Checked before any merging, so a project without settings fails early with a
                // clear message.
                if (!File.Exists(settings)) throw new InvalidDataException("project has no Metadata/project_settings.config");

                var keys = new HashSet<string>(PerFilamentKeys.Default);
                // When the caller passes null, PerFilamentKeys.Extra is added to the defaults
                // instead.
                foreach (var k in extraFilamentKeys ?? PerFilamentKeys.Extra) keys.Add(k);
                var machineKeys = MachineKeys.Keys(profileDir, machinePreset, log);
                result.PrinterKeys = machineKeys.Count;

                string original = File.ReadAllText(settings);
                // The donor's settings text and the project's original text are merged, and the
                // result replaces the config file.
                string merged = ProjectSettingsEditor.Merge(ReadSettings(donorPath), original,
                    machineKeys, keys, log);
                File.WriteAllText(settings, merged, new System.Text.UTF8Encoding(false));

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
                PaintWriter.Package(dir, outputPath, true);
                result.OutputPath = Path.GetFullPath(outputPath);
                // Size in MB is bytes divided by 1048576, so 5,242,880 bytes prints as 5.0.
                log("wrote " + result.OutputPath + " (" + (new FileInfo(result.OutputPath).Length / 1048576.0).ToString("F1") + " MB)");
                return result;
            } finally { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>Project file, or the settings inside a donor 3MF.</summary>
        static string ReadSettings(string path) {
            // The donor can be a .3mf, in which case the settings are read from its zip entry, or
            // any other file, which is read whole as settings text.
            if (path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)) {
                using var z = ZipFile.OpenRead(path);
                var e = z.GetEntry("Metadata/project_settings.config")
                    ?? throw new InvalidDataException(Path.GetFileName(path) + " has no project settings to donate");
                using var r = new StreamReader(e.Open());
                return r.ReadToEnd();
            }
            return File.ReadAllText(path);
        }

        /// <summary>Installed machine presets, for the picker.</summary>
        public static List<string> AvailableMachines(string profileDir) {
            // A missing or empty profile folder yields an empty list rather than an exception.
            if (string.IsNullOrEmpty(profileDir) || !Directory.Exists(profileDir)) return [];
            // Preset names are file names without ".json", excluding any that contain " template
            // ", sorted case-insensitively.
            return Directory.GetFiles(profileDir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !n.Contains(" template "))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
