using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using Cytaren.Formats;
using Microsoft.Win32;

namespace Cytaren.Ops;

/// <summary>
/// A slicer install: where its executable, bundled profiles and user data live.
/// </summary>
public sealed class SlicerInstall
{
    public string Name = "";
    public string Exe = "";
    public string Profiles = "";
    public string DataDir = "";
    public string ConfName = "";

    /// <summary>
    /// Both the executable and the profiles folder must exist; an executable alone does not count.
    /// </summary>
    public bool Found => File.Exists(Exe) && Directory.Exists(Profiles);

    public static SlicerInstall Bambu() => new()
    {
        Name = "Bambu Studio",
        Exe = BambuStudio.Exe,
        Profiles = Path.Combine(BambuStudio.Resources, "profiles"),
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BambuStudio"),
        ConfName = "BambuStudio.conf",
    };

    public static SlicerInstall Orca()
    {
        string dir = OrcaFolder();
        return new SlicerInstall
        {
            Name = "OrcaSlicer",
            Exe = Path.Combine(dir, "orca-slicer.exe"),
            Profiles = Path.Combine(dir, "resources", "profiles"),
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OrcaSlicer"),
            ConfName = "OrcaSlicer.conf",
        };
    }

    /// <summary>An install from a slicer executable the user chose. The profiles sit next to it.</summary>
    public static SlicerInstall? FromExe(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return null;
        // A file name starting with "orca" in any case takes Orca's data folder and config name;
        // every other executable is treated as Bambu Studio.
        var inst = Path.GetFileName(exe).StartsWith("orca", StringComparison.OrdinalIgnoreCase) ? Orca() : Bambu();
        inst.Exe = Path.GetFullPath(exe);
        var profiles = Path.Combine(Path.GetDirectoryName(inst.Exe)!, "resources", "profiles");
        // If no profiles sit beside the chosen executable, the default install's profiles path
        // stays, so Found may still be true.
        if (Directory.Exists(profiles)) inst.Profiles = profiles;
        return inst;
    }

    /// <summary>Whichever usable install turns up: Bambu first, then Orca. Null if neither.</summary>
    public static SlicerInstall? Detect()
    {
        var bambu = Bambu();
        // When both slicers are installed, Bambu Studio always wins.
        if (bambu.Found) return bambu;
        var orca = Orca();
        return orca.Found ? orca : null;
    }

    /// <summary>
    /// Where OrcaSlicer is installed. $CYTAREN_ORCA_SLICER points at the folder — or
    /// straight at orca-slicer.exe — and wins. Next comes the registry's uninstall key,
    /// where installers record their folder; Program Files is only the last guess.
    /// </summary>
    private static string OrcaFolder()
    {
        string? cytaren = Environment.GetEnvironmentVariable("CYTAREN_ORCA_SLICER");
        if (!string.IsNullOrWhiteSpace(cytaren))
        {
            // Values pasted with surrounding spaces or quotes would otherwise match neither a file
            // nor a folder.
            cytaren = cytaren.Trim().Trim('"');
            // The file check comes first, so a path naming orca-slicer.exe resolves to its
            // containing folder.
            if (File.Exists(cytaren)) return Path.GetDirectoryName(Path.GetFullPath(cytaren))!;
            if (Directory.Exists(cytaren)) return Path.GetFullPath(cytaren);
        }
        try
        {
            // Machine-wide installs are searched before per-user ones, each in both the 64-bit and
            // 32-bit uninstall views.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (string uninstall in new[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                })
                using (var parent = root.OpenSubKey(uninstall))
                {
                    if (parent is null) continue;
                    foreach (string child in parent.GetSubKeyNames())
                    using (var entry = parent.OpenSubKey(child))
                    {
                        if (entry?.GetValue("DisplayName") is not string name
                            || !name.StartsWith("OrcaSlicer", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string dir = (entry.GetValue("InstallLocation") as string ?? "").Trim('"');
                        // An entry whose folder lacks orca-slicer.exe is skipped and the search
                        // goes on.
                        if (dir.Length > 0 && File.Exists(Path.Combine(dir, "orca-slicer.exe"))) return dir;
                    }
                }
        }
        catch (Exception) { /* a registry we cannot read is a guess we do not make either */ }
        // This folder may not exist; Found then reports false.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OrcaSlicer");
    }
}

/// <summary>
/// One preset the slicer would accept as a single <c>--load-settings</c> file.
/// </summary>
public sealed class SlicerPreset
{
    public bool User;
    public bool Instantiable;

    public string Kind = "";
    public string Name = "";
    public string File = "";
    public string Vendor = "";
    public string Inherits = "";
    public string PrinterModel = "";
    public string Nozzle = "";

    public override string ToString() => Name;
}

/// <summary>
/// A build: one printer, one print process and the printer's filaments.
/// </summary>
public sealed class SlicerChoice
{
    public string Machine = "";
    public string Process = "";
    public List<string> Filaments = new();
}
