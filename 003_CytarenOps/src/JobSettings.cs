using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>One object's preferences, set where you look at the model.</summary>
public class JobSettings
{
    /// <summary>The wall of a hollowed model, in mm.</summary>
    public double HollowWallMm { get; set; }
    /// <summary>The voxel size the hollowing works within, in millimetres. 0 lets the software choose.</summary>
    public double HollowVoxelMm { get; set; }
    public TowerCorner TowerCorner { get; set; }
    /// <summary>
    /// When null, the value is left out of the file and stays null on load.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<double[]> KeepOuts { get; set; }        // base polygons: the printer's keep-outs
    public bool FullProjectRules { get; set; }
    /// <summary>Print each object where it was placed in its project, instead of sitting them on the plate ourselves.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool ObjectsAsPlaced { get; set; } = false;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ImportRequest Import { get; set; }
    /// <summary>The width the printer leaves for its prime tower; 0 when it gives none.</summary>
    [JsonIgnore] public double TowerRoomMm { get; set; }
    /// <summary>Its depth, likewise.</summary>
    [JsonIgnore] public double TowerRoomDepthMm { get; set; }
    /// <summary>The tower width to leave on the plate: the printer's own room first, then the size you picked.</summary>
    [JsonIgnore] public double TowerW => TowerRoomMm > 0 ? TowerRoomMm : TowerSizeMm;
    /// <summary>The tower depth to leave on the plate: its own first, then the size you picked.</summary>
    [JsonIgnore] public double TowerD => TowerRoomDepthMm > 0 ? TowerRoomDepthMm : TowerSizeMm;
    public ScaleMode ScaleMode { get; set; }
    public double AutoPlanTiltDeg { get; set; } = 0;
    public CutPlanMode PlanMode { get; set; }
    public int GridColumns { get; set; }
    public int GridRows { get; set; }
    public int GridLayers { get; set; }
    /// <summary>
    /// 0 means use the connector's own default; see KeyDepth and KeyWidth.
    /// </summary>
    public double KeyDepthMm { get; set; } = 0;
    public double KeyWidthMm { get; set; } = 0;
    /// <summary>Whether the joint uses keys rather than pins.</summary>
    [JsonIgnore] public bool KeyConnector => Connector is ConnectorType.Dovetail or ConnectorType.Puzzle;
    /// <summary>Which key to use when the joint has keys.</summary>
    [JsonIgnore] public KeyShape KeyShape => Connector == ConnectorType.Puzzle ? KeyShape.Puzzle : KeyShape.Dovetail;
    /// <summary>How deep the key goes into each half, from the bottom of the cut.</summary>
    [JsonIgnore] public double KeyDepth => KeyDepthMm > 0 ? KeyDepthMm : (Connector == ConnectorType.Puzzle ? 12 : 8);
    /// <summary>The widest part of the key, along the cut.</summary>
    [JsonIgnore] public double KeyWidth => KeyWidthMm > 0 ? KeyWidthMm : (Connector == ConnectorType.Puzzle ? 8 : 10);
    public bool MateLabels { get; set; } = false;
    public bool FitTestCoupons { get; set; } = false;
    /// <summary>How each piece is turned before printing.</summary>
    public OrientMode Orientation { get; set; }
    public SupportMode SupportMode { get; set; } = SupportMode.Off;
    public bool SupportOnPlateOnly { get; set; } = false;
    public BrimMode Brim { get; set; } = BrimMode.None;
    public double? PieceInfillPercent { get; set; }
    public int? PieceWallLoops { get; set; }
    public int SupportFilament { get; set; }
    public int SupportInterfaceFilament { get; set; }
    public int? PieceTopLayers { get; set; }
    public int? PieceBottomLayers { get; set; }
    public bool WriteAssembledView { get; set; }
    public double PrinterCostPerHour { get; set; } = 0;

    /// <summary>
    /// Built fresh on each call. Enums are written by name, and NaN or Infinity are read and
    /// written rather than rejected, so a file can carry non-numbers that NotNumbers then reports.
    /// </summary>
    static JsonSerializerOptions Opts() => new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Settings that are not numbers, each one a line you can understand.</summary>
    List<string> NotNumbers()
    {
        List<string> list = [];
        foreach (var p in typeof(JobSettings).GetProperties())
        {
            // Only settable, non-indexed double and double? properties are checked, so computed
            // values like TowerW and KeyDepth are skipped. A null double? is not a double and
            // passes.
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length != 0) continue;
            if (p.PropertyType != typeof(double) && p.PropertyType != typeof(double?)) continue;
            if (p.GetValue(this) is double d && !double.IsFinite(d))
                list.Add($"The setting {p.Name} is not a number: type a number for it.");
        }
        foreach (var o in Objects)
        {
            if (o.ScaleOverride is {} s && !double.IsFinite(s)) list.Add($"{o.Name ?? o.ObjectId}: its own scale is not a number.");
            if (o.InfillPercent is {} f && !double.IsFinite(f)) list.Add($"{o.Name ?? o.ObjectId}: its infill is not a number.");
            if (o.Planes == null) continue;
            for (int i = 0; i < o.Planes.Count; i++)
            {
                var pl = o.Planes[i];
                // A cut is bad if any position, tilt or ring value is not finite, if a ring is
                // null, or if its axis is outside 0 to 2.
                bool bad = !double.IsFinite(pl.Pos) || !double.IsFinite(pl.TiltA) || !double.IsFinite(pl.TiltB)
                    || pl.Rings?.Any(r => r == null || r.Any(x => !double.IsFinite(x))) == true
                    || pl.Seam?.Any(r => r == null || r.Any(x => !double.IsFinite(x))) == true
                    || pl.Axis is < 0 or > 2;
                if (bad) list.Add($"{o.Name ?? o.ObjectId}: cut {i + 1} is not a place on the model (remove it and make it again).");
            }
        }
        return list;
    }

    public List<string> Problems()
    {
        var list = NotNumbers();
        void Range(string name, double v, double lo, double hi)
        {
            if (!double.IsFinite(v)) return;      // already listed, with the name they use
            if (v < lo || v > hi) list.Add(string.Format(CultureInfo.InvariantCulture, "{0} has to be between {1:0.###} and {2:0.###} (it is {3:0.###}).", name, lo, hi, v));
        }
        // 5000 mm is the limit; the message shows metres, so 6000 x 5000 mm reads as "6 x 5 m".
        if (BedW <= 0 || BedD <= 0) list.Add("The plate has no size.");
        if (BedW > 5000 || BedD > 5000)
            list.Add(string.Format(CultureInfo.InvariantCulture, "A plate of {0:0.#} x {1:0.#} m can't be right: the project's printer settings are damaged. Open it in Bambu Studio, pick the printer and save it again.", BedW / 1000, BedD / 1000));
        if (MaxHeight <= 0) list.Add("The printer's height has to be more than 0.");
        if (UsableX1 <= UsableX0 || UsableY1 <= UsableY0) list.Add("The usable area of the plate has no size: its far edge has to be past its near edge.");
        Range("The gap between pieces", PieceGapMm, 0, 100);
        Range("The fit margin", FitMarginMm, 0, 100);
        Range("The smallest piece", MinPieceMm, 0, 10000);
        Range("The vertical clearance", ClearanceVerticalMm, 0, 5);
        Range("The horizontal clearance", ClearanceHorizontalMm, 0, 5);
        Range("The hole's extra depth", HoleExtraDepthMm, 0, 50);
        Range("The hole's mouth chamfer", MouthChamferMm, 0, 10);
        Range("The smallest wall", MinWallMm, 0, 50);
        Range("The spare connectors", SparesPercent, 0, 1000);
        Range("The prime tower's size", TowerSizeMm, 0, 200);
        Range("The room for supports", SupportRoomMm, 0, 50);
        Range("The room for supports per height", SupportRoomPerHeight, 0, 1);
        Range("The label height", LabelHeightMm, 1, 100);
        Range("The painted band", PaintBandMm, 0, 100);
        Range("The snap barb", SnapBarbMm, 0, 5);
        Range("The hollow wall", HollowWallMm, 0, 100);
        // 0 means the software picks the voxel size, so only a value that was set is range
        // checked.
        if (HollowVoxelMm != 0) Range("The hollowing voxel size", HollowVoxelMm, 0.05, 20);
        Range("The drain hole", HollowDrainDiaMm, 0, 100);
        Range("The automatic cut's tilt", AutoPlanTiltDeg, 0, 45);
        Range("The support angle", SupportAngle, 0, 90);
        Range("The brim", BrimWidthMm, 0, 100);
        // 0 means the connector's default: 12 mm deep and 8 mm wide for Puzzle, 8 mm deep and 10
        // mm wide otherwise.
        if (KeyDepthMm != 0) Range("The key depth", KeyDepthMm, 0.5, 100);
        if (KeyWidthMm != 0) Range("The key width", KeyWidthMm, 0.5, 200);
        Range("The dovetail's flare", KeyAngleDeg, 0, 45);
        Range("The key clearance", KeyClearanceMm, 0, 5);
        Range("The key spacing", KeyPitchMm, 5, 2000);
        // Only the selected connector's sizes are checked; the others may hold anything.
        switch (Connector)
        {
        case ConnectorType.PrintedPins: case ConnectorType.Plugs: case ConnectorType.SnapFit:
            foreach (var ps in PinSizes)
            {
                // Pin sizes are not covered by NotNumbers, so a non-number is listed here. Range
                // skips it, so it is listed once.
                if (!double.IsFinite(ps.D) || !double.IsFinite(ps.L)) list.Add("A pin size is not a number: type a number for it.");
                Range("A pin's diameter", ps.D, 0, 200);
                Range("A pin's length", ps.L, 0, 1000);
            }
            break;
        case ConnectorType.SteelDowels:
            Range("The dowel's diameter", DowelDiameterMm, 0.5, 200);
            Range("The dowel's length", DowelLengthMm, 1, 1000);
            break;
        case ConnectorType.Magnets:
            Range("The magnet's diameter", MagnetDiameterMm, 0.5, 200);
            Range("The magnet's thickness", MagnetThicknessMm, 0.2, 100);
            Range("The magnet's extra depth", MagnetExtraDepthMm, 0, 50);
            break;
        }
        return list;
    }

    /// <summary>A plain text file you can read, send to a person, or keep beside the project.</summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Opts()));

    public static JobSettings Load(string path)
    {
        JobSettings j;
        try { j = JsonSerializer.Deserialize<JobSettings>(File.ReadAllText(path), Opts()); }
        catch (JsonException e)
        {
            // A bad line is easy to find, so say where it is, rather than the library's own wording.
            string where = string.IsNullOrEmpty(e.Path) || e.Path == "$" ? "" : " (" + e.Path.TrimStart('$', '.') + ")";
            // LineNumber counts from 0, hence the +1. A path like "$.Objects[0].Name" is shown as
            // "Objects[0].Name".
            throw new InvalidDataException(e.LineNumber is {} line
                ? Path.GetFileName(path) + ": line " + (line + 1).ToString(CultureInfo.InvariantCulture) + where + " can't be read. Fix that line, or save the job again."
                : Path.GetFileName(path) + " can't be read as a job. Save the job again.", e);
        }
        // A file holding only the JSON literal null deserializes to null.
        if (j == null) throw new InvalidDataException(Path.GetFileName(path) + " holds no job.");
        j.Normalize();
        // A job saved on another machine may point at a Bambu Studio that isn't here: use the one found here instead.
        if (string.IsNullOrWhiteSpace(j.BambuStudioPath) || !File.Exists(j.BambuStudioPath)) j.BambuStudioPath = BambuStudio.Exe;
        return j;
    }

    /// <summary>
    /// A copy made by a JSON round trip. JsonIgnore properties (TowerRoomMm, TowerRoomDepthMm,
    /// TowerInsetMm) come back at their defaults, and Normalize is not run.
    /// </summary>
    public JobSettings Clone() => JsonSerializer.Deserialize<JobSettings>(JsonSerializer.Serialize(this, Opts()), Opts());

    /// <summary>The whole job as the text it saves to.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Opts());

    /// <summary>The job's settings alone, for the print record: without the objects, the output path and the
    /// after-build choices.</summary>
    internal string SettingsJson()
    {
        // The keys match the C# property names because the options set no naming policy.
        var n = JsonSerializer.SerializeToNode(this, (Opts()))!.AsObject();
        foreach (var key in "Objects,OutputPath,VerifyAfterBuild,WriteAssemblyGuide".Split(','))
            n.Remove(key);
        return n.ToJsonString();
    }

    /// <summary>One object's plan, for the print record.</summary>
    internal static string PlanJson(ObjectPlan plan) => JsonSerializer.Serialize(plan, Opts());

    /// <summary>A job back from its text.</summary>
    public static JobSettings FromJson(string s)
    {
        var j = JsonSerializer.Deserialize<JobSettings>(s, Opts());
        // Text holding only null returns null instead of a job.
        j?.Normalize();
        return j;
    }

    // Lists the file left out are made empty and null entries are dropped, so nothing later trips over them.
    void Normalize()
    {
        // Collections holding nulls are replaced with new filtered ones, while Mates, Pins, Keys
        // and KeepOuts are filtered in place.
        if (Objects == null) Objects = [];
        else if (Objects.Any(o => o == null)) Objects = new(Objects.Where(o => o != null));
        foreach (var o in Objects)
        {
            if (o.Planes == null) o.Planes = [];
            else if (o.Planes.Any(p => p == null)) o.Planes = new(o.Planes.Where(p => p != null));
            if (o.Mates != null)
            {
                o.Mates.RemoveAll(m => m == null);
                foreach (var m in o.Mates)
                {
                    if (m.Pins == null) m.Pins = [];
                    else m.Pins.RemoveAll(q => q == null);
                    if (m.Keys == null) m.Keys = [];
                    else m.Keys.RemoveAll(q => q == null);
                }
            }
        }
        if (PinSizes == null) PinSizes = [];
        else if (PinSizes.Any(p => p == null)) PinSizes = new(PinSizes.Where(p => p != null));
        // KeepOuts left out of the file stays null; it is not made empty.
        KeepOuts?.RemoveAll(b => b == null);
    }

    /// <summary>Switch to another printer's plate, keeping the rules the preset carries.</summary>
    public void ApplyPrinter(PrinterInfo p)
    {
        // The preset name is preferred; the model name is used when no preset is given.
        PrinterName = string.IsNullOrEmpty(p.Preset) ? p.Model : p.Preset;
        BedW = p.BedW; BedD = p.BedD; MaxHeight = p.MaxH;
        UsableX0 = p.UseX0; UsableX1 = p.UseX1; UsableY0 = p.UseY0; UsableY1 = p.UseY1;
        // A tower is kept only when the printer has one and uses more than one filament.
        PrimeTower = p.PrimeTower && p.Filaments > 1;
        FullProjectRules = true;
        // 40 mm for models whose name contains H2 or H3, otherwise 0. A null model counts as
        // empty.
        TowerMinX = (p.Model ?? "").Contains("H2") || (p.Model ?? "").Contains("H3") ? 40 : 0;
        // Each polygon array is copied, so editing the job's keep-outs leaves the printer's own
        // untouched.
        KeepOuts = p.KeepOuts.Select(b => (double[])b.Clone()).ToList();
    }

    /// <summary>Apply a known printer preset (its plate + keep-outs).</summary>
    public void ApplyPreset(PrinterPreset p)
    {
        // Unlike ApplyPrinter, this leaves PrimeTower and FullProjectRules as they were.
        PrinterName = p.Name; BedW = p.BedW; BedD = p.BedD; MaxHeight = p.H;
        UsableX0 = p.X0; UsableX1 = p.X1; UsableY0 = p.Y0; UsableY1 = p.Y1;
        TowerMinX = p.TowerMinX;
        KeepOuts = p.KeepOuts.Select(b => (double[])b.Clone()).ToList();
    }

    /// <summary>Bring the per-object list in line with what the source project holds now.</summary>
    public void SyncObjects(Workspace ws)
    {
        // Plans for new objects are appended, and existing plans keep their order.
        foreach (var o in ws.Objects)
            if (!Objects.Any(p => p.ObjectId == o.Id)) Objects.Add(new ObjectPlan { ObjectId = o.Id, Name = o.Name });
        // Walks a snapshot, because removing from Objects while enumerating it would throw.
        foreach (var p in Objects.ToList())
        {
            var o = ws.Objects.FirstOrDefault(x => x.Id == p.ObjectId);
            // A plan whose object is gone is dropped with its cuts; a surviving plan takes the
            // project's current name.
            if (o is null) Objects.Remove(p);
            else p.Name = o.Name;
        }
    }

    /// <summary>Apply NAME=VALUE overrides (comma separated) straight onto the settings.</summary>
    public void ApplyOverrides(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return;
        // Values are split on commas, so a value can never contain one. Example: "GridColumns=3,
        // Connector=magnets".
        foreach (var raw in spec.Split(','))
        {
            int i = raw.IndexOf('=');
            // An entry with no '=' or an empty name before it is skipped without error.
            if (i <= 0) continue;
            var name = raw[..i].Trim();
            var val = raw[(i + 1)..].Trim();
            // The name must match exactly, including case. The suggestions are up to four
            // properties whose names contain the text, ignoring case.
            var p = typeof(JobSettings).GetProperty(name);
            if (p == null)
            {
                var hits = typeof(JobSettings).GetProperties()
                    .Where(x => x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Select(x => x.Name).Take(4).ToList();
                throw new ArgumentException("unknown setting '" + name + "'" + (hits.Count > 0 ? "; did you mean " + string.Join(", ", hits) + "?" : ""));
            }
            // Computed properties such as TowerW have no setter and are refused. JsonIgnore
            // properties with a setter can still be set here.
            if (!p.CanWrite) throw new ArgumentException("setting '" + p.Name + "' is read-only");
            // Nullable types are unwrapped, so "PieceWallLoops=3" sets the int?. An empty value
            // cannot set null; the conversion throws.
            var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            object o;
            try
            {
                // Enum names match without regard to case, and Enum.Parse also accepts a number.
                o = t.IsEnum ? Enum.Parse(t, val, true)
                  : t == typeof(string) ? val
                  : Convert.ChangeType(val, t, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { throw new ArgumentException("setting '" + p.Name + "': cannot read '" + val + "' as " + t.Name + (t.IsEnum ? " (one of " + string.Join(", ", Enum.GetNames(t)) + ")" : "") + " - " + ex.Message); }
            p.SetValue(this, o);
        }
    }

    public string SourcePath { get; set; } = "";
    public string SettingsSourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string BambuStudioPath { get; set; } = BambuStudio.Exe;
    public bool DeterministicIds { get; set; } = true;
    public string IdSeed { get; set; } = "";                       // optional; mixed into the id hash
    /// <summary>How many drain holes go through the hollowed shell.</summary>
    public int HollowDrainHoles { get; set; } = 2;
    /// <summary>The diameter of each of those holes, in mm.</summary>
    public double HollowDrainDiaMm { get; set; } = 4;

    public double SnapBarbMm { get; set; } = 0.45;
    public string PrinterName { get; set; } = "";
    public double BedW { get; set; } = 330;
    public double BedD { get; set; } = 320;
    public double MaxHeight { get; set; } = 320;
    public double UsableX0 { get; set; } = 25;
    public double UsableX1 { get; set; } = 325;
    public double UsableY0 { get; set; }
    public double UsableY1 { get; set; } = 320;
    public double PieceGapMm { get; set; } = 4;
    public int RotationStepDeg { get; set; } = 15;
    public bool PrimeTower { get; set; } = true;
    /// <summary>The prime tower's size, used where the printer gives no room of its own.</summary>
    public double TowerSizeMm { get; set; } = 64;
    public double TowerMinX { get; set; } = 40;
    public double SupportRoomMm { get; set; } = 6;
    /// <summary>How much more room a taller piece's supports ask of the plate, as a fraction of its height.</summary>
    public double SupportRoomPerHeight { get; set; } = 0.1;
    /// <summary>
    /// Not saved: every load or clone resets it to 6.
    /// </summary>
    [JsonIgnore] public double TowerInsetMm { get; set; } = 6;
    public double ScaleValue { get; set; } = 200;
    public bool AvoidJoints { get; set; } = true;
    public double SeamPreference { get; set; } = 1;
    public double MinPieceMm { get; set; } = 80;
    public double FitMarginMm { get; set; } = 3;
    public bool StepAroundFragments { get; set; } = true;
    public double FragmentMaxCm3 { get; set; } = 60;
    public double FragmentMaxRatio { get; set; } = 0.2;
    public ConnectorType Connector { get; set; } = ConnectorType.PrintedPins;
    public ObservableCollection<PinSize> PinSizes { get; set; } =
        [new() { D = 8, L = 20 }, new() { D = 6, L = 14 }, new() { D = 5, L = 10 }, new() { D = 4, L = 8 }];
    public double ClearanceVerticalMm { get; set; } = 0.2;
    public double ClearanceHorizontalMm { get; set; } = 0.25;
    public bool TeardropHoles { get; set; } = true;
    public double HoleExtraDepthMm { get; set; } = 1.5;
    public double MouthChamferMm { get; set; } = 0.6;
    public double MinWallMm { get; set; } = 2;
    public int PinsPerIsland { get; set; } = 2;
    public int MaxPinsPerIsland { get; set; } = 3;
    public double SparesPercent { get; set; } = 15;
    public int PinWallLoops { get; set; } = 6;
    public double DowelDiameterMm { get; set; } = 6;
    public double DowelLengthMm { get; set; } = 20;
    public double MagnetDiameterMm { get; set; } = 6;
    public double MagnetThicknessMm { get; set; } = 3;
    public double MagnetExtraDepthMm { get; set; } = 0.3;
    public string InsertSize { get; set; } = "M3";
    public double KeyAngleDeg { get; set; } = 15;
    public double KeyClearanceMm { get; set; } = 0.2;
    public double KeyPitchMm { get; set; } = 60;
    public int LabelFilament { get; set; } = 2;
    public double LabelHeightMm { get; set; } = 12;
    public bool PaintCutFaces { get; set; } = true;
    public double PaintBandMm { get; set; } = 4;
    public bool KeepSplitPaint { get; set; } = true;
    public string SupportType { get; set; } = "tree(auto)";
    public string SupportStyle { get; set; } = "default";
    public double SupportAngle { get; set; } = 30;
    public bool AnalyzeSupports { get; set; } = true;
    public double BrimWidthMm { get; set; } = 5;
    public string PieceInfillPattern { get; set; } = "";
    public bool RenderFaces { get; set; } = true;
    public bool VerifyAfterBuild { get; set; } = true;
    public bool WriteAssemblyGuide { get; set; } = true;
    public double ThinWallNozzleMm { get; set; } = 0.4;
    public double FilamentPricePerKg { get; set; } = 20;
    /// <summary>One plan per object in the source project.</summary>
    public ObservableCollection<ObjectPlan> Objects { get; set; } = [];
}

/// <summary>What joins two pieces across a cut.</summary>
public enum ConnectorType { PrintedPins, Plugs, SnapFit, SteelDowels, Magnets, ScrewInserts, Dovetail, Puzzle, None, Auto }

/// <summary>What ScaleValue means: a percentage of the size in the project, of the raw model, or the longest side in mm.</summary>
public enum ScaleMode { PercentOfCurrent, PercentOfOriginal, LongestSideMm }

public enum CutPlanMode { Free, Grid, Individual }

public enum OrientMode { AsDesigned, BestFace, FewestSupports }

public enum SupportMode { FollowProject, Auto, On, Off }

public enum BrimMode { FollowProject, Auto, Outer, Ears, None }

public enum KeyShape { Dovetail, Puzzle }

public enum TowerCorner { BackLeft, BackRight, FrontLeft, FrontRight }

/// <summary>One object's own choice of supports, over the job's.</summary>
public enum PieceSupport { Auto, On, Off }
