using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Cytaren.Formats;

/// <summary>
/// Bambu Studio's install folder. Its resource folder holds the printer and filament
/// PROFILES (JSON).
///
/// Override detection with CYTAREN_BAMBU_STUDIO pointing at the install folder
/// (the one containing bambu-studio.exe) or straight at the exe.
/// </summary>
public static class BambuStudio
{
    /// <summary>
    /// Detection runs once, on first access, so a later change to CYTAREN_BAMBU_STUDIO has no
    /// effect on this process.
    /// </summary>
    static readonly Lazy<string> folder = new(Find);

    /// <summary>The folder that contains bambu-studio.exe.</summary>
    public static string Folder => folder.Value;

    public static string Exe => Path.Combine(Folder, "bambu-studio.exe");

    public static string Resources => Path.Combine(Folder, "resources");

    public static string MachineProfiles => Path.Combine(Resources, "profiles", "BBL", "machine");

    public static string FilamentProfiles => Path.Combine(Resources, "profiles", "BBL", "filament");

    /// <summary>
    /// Whether a machine DRAWS the purge/load line at the rear of the bed: either its
    /// start G-code goes through a load position (G28.14 R0), or the model or preset
    /// names one of H2C/H2D/H2S/H3C.
    /// </summary>
    public static bool DrawsLoadLine(string model, string preset, string startGcode)
    {
        // A null start G-code skips this test and falls through to the name match.
        if (startGcode != null && startGcode.Contains("G28.14 R0")) return true;
        // Word boundaries make "Bambu Lab H2D" match but not "H2DX". A null model or preset
        // concatenates as empty.
        return System.Text.RegularExpressions.Regex.IsMatch(model + " " + preset, @"\b(H2[CDS]|H3C)\b");
    }

    static string Find()
    {
        string env = Environment.GetEnvironmentVariable("CYTAREN_BAMBU_STUDIO");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // Surrounding quotes are stripped so a path copied with quotes still resolves.
            env = env.Trim().Trim('"');
            // Pointing at the exe itself yields the folder that holds it.
            if (File.Exists(env)) return Path.GetDirectoryName(Path.GetFullPath(env))!;
            if (Directory.Exists(env)) return Path.GetFullPath(env);
        }

        // The windows installer writes its location into the registry, which is
        // right for any install location.
        string registry = Installed();
        if (registry != null) return registry;

        string[] guesses =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bambu Studio"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Bambu Studio"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Bambu Studio"),
        };
        // This last default is returned even when nothing is installed there, so callers cannot
        // assume the exe exists.
        return guesses.FirstOrDefault(c => File.Exists(Path.Combine(c, "bambu-studio.exe")))
            ?? @"C:\Program Files\Bambu Studio";
    }

    /// <summary>
    /// HKLM/HKCU Uninstall entries: the standard place an installer records where it
    /// put things (DisplayIcon is conventionally the main exe). We only trust an entry
    /// as Bambu Studio when its DisplayName names Bambu Studio, then confirm the exe
    /// is really there before returning it.
    /// </summary>
    static string Installed()
    {
        try
        {
            // LocalMachine is searched first, so a machine-wide install wins over a per-user one.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (string root in new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            })
            {
                using var key = hive.OpenSubKey(root);
                if (key == null) continue;
                foreach (string sub in key.GetSubKeyNames())
                {
                    using var app = key.OpenSubKey(sub);
                    // A subkey that cannot be opened gives a null app and is skipped.
                    if (app?.GetValue("DisplayName") is not string name ||
                        !name.StartsWith("Bambu Studio", StringComparison.OrdinalIgnoreCase)) continue;

                    foreach (string hint in new[]
                    {
                        app.GetValue("InstallLocation") as string,
                        Dir(app.GetValue("DisplayIcon") as string),
                        Dir(app.GetValue("UninstallString") as string),
                    })
                        if (!string.IsNullOrWhiteSpace(hint) &&
                            File.Exists(Path.Combine(hint.Trim('"'), "bambu-studio.exe")))
                            return hint.Trim('"');
                }
            }
        }
        catch (Exception) { /* best effort */ }
        return null;
    }

    /// <summary>The directory of the exe a hint refers to, tolerating a ",index" icon
    /// suffix and an argument-bearing uninstall command line.</summary>
    static string Dir(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.StartsWith("\""))
        {
            // For a quoted command line, only the text inside the first pair of quotes is kept,
            // which drops arguments. For example, "\"C:\X\bambu-studio.exe\" /S" gives
            // C:\X\bambu-studio.exe.
            int q = s.IndexOf('"', 1);
            s = q > 0 ? s.Substring(1, q - 1) : s.Trim('"');
        }
        int comma = s.LastIndexOf(',');
        // The icon index is cut only when the whole string is not an existing file, so a path that
        // really contains a comma survives. For example, "C:\X\bambu-studio.exe,0" gives
        // C:\X\bambu-studio.exe.
        if (comma > 0 && !File.Exists(s)) s = s.Substring(0, comma);
        // A malformed hint yields null, so the next hint is tried instead of the whole scan
        // ending.
        try { return Path.GetDirectoryName(s); }
        catch (ArgumentException) { return null; }
    }
}
