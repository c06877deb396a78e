namespace Cytaren.Ops;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cytaren.Formats;

/// <summary>
/// Everything a repaint job says - deliberately a document of its own, separate from the 3MF
/// it rewrites. A job file is what a queue, a test or another tool hands the worker:
///
/// <code>
/// {
///   "SourcePath": "model.3mf",
///   "OutputPath": "model-relief.3mf",
///   "Scheme":     "relief4",
///   "Recipe":     "auto",
///   "Objects":    [ { "ObjectId": "7", "Plate": 1 }, { "ObjectId": "7", "Plate": 3 } ],
///   "Params":     { "min_wall_mm": 0.8 },
///   "DonorPath":  "donor.3mf",
///   "ProfileDir": "...\filament"
/// }
/// </code>
///
/// The GUI driving this class does to it exactly what the CLI does to the same class.
/// </summary>
public sealed class PaintJob
{
    /// <summary>
    /// Null properties are left out of the file; reading a file without them leaves each property
    /// at its initialiser value.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string? SourcePath { get; set; }
    public string? OutputPath { get; set; }
    public string Scheme { get; set; } = "relief4";

    /// <summary>auto | deco | relief.</summary>
    public string Recipe { get; set; } = "auto";

    public List<PaintObject> Objects { get; set; } = new();

    /// <summary>Process-setting overrides.</summary>
    public Dictionary<string, double> Params { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Per-component carve colours.</summary>
    public Dictionary<string, string> Colors { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Extra per-filament keys to index.</summary>
    public List<string> ExtraExpandKeys { get; set; } = new(PerFilamentKeys.Extra);

    /// <summary>Donor settings to transplant, or null for none.</summary>
    public string? DonorPath { get; set; }
    public string? ProfileDir { get; set; }
    public string? MachinePreset { get; set; }

    // Object placement: the spacing between plates.
    public double PlateStride { get; set; }

    /// <summary>Where on its plate the repainted object sits.</summary>
    public double PlaceX { get; set; }
    public double PlaceY { get; set; }

    // Purge-tower placement. null = leave the project's tower where the template put it.
    public double? TowerX { get; set; }
    public double? TowerY { get; set; }
    // Tower footprint, mm edge.
    public double? TowerWidth { get; set; }

    // What the slot-identity fields of each filament's catalogue row are stamped with.
    // null = keep the default.
    public int? SlotTemplate { get; set; }
    public string? SlotPresetId { get; set; }
    public string? SlotFilamentId { get; set; }

    public string? ExpandKeysPath { get; set; }
    public string? CacheDir { get; set; }

    /// <summary>What a donor that lacks the source project's filaments (a printer transplant)
    /// does about it.</summary>
    public FilamentMapMode FilamentMaps { get; set; }

    /// <summary>What a line-up *larger* than the source project has to repaint.</summary>
    public ExpandMode Expand { get; set; }

    /// <summary>The filament count the source project was laid out for (before any expansion
    /// or transplant). 0 means not supplied.</summary>
    public int SourceFilaments { get; set; }

    public bool UseCache { get; set; } = true;

    /// <summary>The object's own move on its plate, in mm (0 = untouched).</summary>
    public double ItemDx { get; set; } = 0.0;
    public double ItemDy { get; set; } = 0.0;
    public string? ItemMoveObjectId { get; set; }
    public bool RedrawThumbnails { get; set; } = true;
    public double ThumbnailYaw { get; set; } = 0.0;   // camera azimuth around Z, degrees
    public double ThumbnailPitch { get; set; } = -35.0; // and elevation - negative looks down
    public string ThumbnailMode { get; set; } = "t";
    public bool ResetObjectExtruder { get; set; } = true;
    public bool BakePlacement { get; set; } = true;
    public bool DeterministicIds { get; set; } = true;
    public bool LegacyFloatTransform { get; set; } = false;

    public string BambuStudioPath { get; set; } = BambuStudio.Exe;

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static PaintJob FromJson(string json)
    {
        // A file holding the JSON literal null deserializes to null and is rejected here.
        var j = JsonSerializer.Deserialize<PaintJob>(json, Json)
                ?? throw new InvalidDataException("paint job file is empty");
        // An explicit null in the file overrides the initialiser, so the collections are restored
        // to empty.
        j.Objects = j.Objects ?? new();
        // Rewrapped because the deserializer builds the dictionary with the default case-sensitive
        // comparer; keys that differ only in case make this constructor throw.
        j.Params = new(j.Params ?? new(), StringComparer.OrdinalIgnoreCase);
        j.Colors = new(j.Colors ?? new(), StringComparer.OrdinalIgnoreCase);
        return j;
    }

    public static PaintJob Load(string path) => FromJson(File.ReadAllText(path));
    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, ToJson(), new UTF8Encoding(false));

    /// <summary>Reasons a job cannot run, in the shape the GUI shows and the CLI prints.</summary>
    public List<string> Validate()
    {
        var errs = new List<string>();
        if (string.IsNullOrWhiteSpace(SourcePath)) errs.Add("no source project");
        else if (!File.Exists(SourcePath)) errs.Add("source project not found: " + SourcePath);
        if (string.IsNullOrWhiteSpace(OutputPath)) errs.Add("no output path");
        if (Objects.Count == 0) errs.Add("no objects selected to repaint");
        // The donor file is checked only when one is named.
        if (!string.IsNullOrEmpty(DonorPath) && !File.Exists(DonorPath))
            errs.Add("donor settings not found: " + DonorPath);
        // A donor without a machine preset name is always an error, even if the donor file exists.
        if (!string.IsNullOrEmpty(DonorPath) && string.IsNullOrEmpty(MachinePreset))
            errs.Add("a printer transplant needs a machine preset name");
        return errs;
    }
}

/// <summary>How the filament_maps of a painted project follow its new slots: all on the first head, or each
/// slot keeping the map it (or its template filament) had.</summary>
public enum FilamentMapMode { Reset, CarryOver }

/// <summary>How a larger line-up is laid out: each new filament copied from its template filament, or the old
/// filaments kept in their places and the new ones appended.</summary>
public enum ExpandMode { Template, Positional }
