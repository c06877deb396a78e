namespace Cytaren.Ops;

/// What the "operator" sends the machine:  models + copies + (optional) a full profile set.
public sealed class ImportRequest
{
    /// <summary>
    /// Keep members as get/set properties, because Clone copies only what System.Text.Json
    /// serializes.
    /// </summary>
    public List<string> Models { get; set; } = new();                  // model file paths
    /// <summary>
    /// Read in step with Models; CopiesOf counts a missing, zero or negative entry as one copy, so
    /// [3, 0] gives 3, 1, then 1.
    /// </summary>
    public List<int> Copies { get; set; } = new();                    // how many of each object
    public string Machine { get; set; } = "";
    public string Process { get; set; } = "";
    public List<string> Filaments { get; set; } = new();               // one per filament slot
    public List<string> Colors { get; set; } = new();                  // one per filament
    public double UnitScale { get; set; } = 1.0;
    public string Up { get; set; } = "z";
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SlicerExe { get; set; }                              // left out of the JSON while null

    /// <summary>how many of object i</summary>
    public int CopiesOf(int i) => (Copies != null && i < Copies.Count) ? Math.Max(1, Copies[i]) : 1;

    /// <summary>a deep copy, made by a JSON round trip</summary>
    public ImportRequest Clone() =>
        System.Text.Json.JsonSerializer.Deserialize<ImportRequest>(
            System.Text.Json.JsonSerializer.Serialize(this))!;
}

/// <summary>
/// These are fields, which System.Text.Json skips unless the serializer options include fields.
/// </summary>
public sealed class ImportResult
{
    public string ProjectPath = "";
    public int Objects, Plates;
    public string Machine = "", Process = "";
    public List<string> Filaments = new();
    public string Slicer = "";
    public bool Reused;
    public double Seconds;
    public List<string> Notes = new();
}
