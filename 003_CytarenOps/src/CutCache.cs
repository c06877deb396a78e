using System.Security.Cryptography;
using System.Text;
using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>
/// What the last runs cut, so the next one cuts only the objects whose cuts or settings changed,
/// and a run with nothing changed takes the whole last result.
/// </summary>
public class CutCache
{
    internal readonly Dictionary<string, ObjectCut> Objects = new();
    internal string Whole;
    internal BuildResult Last;

    /// <summary>The last run took the whole result before it.</summary>
    public bool ReusedWhole { get; internal set; }
    /// <summary>How many objects the last run took as they were, and how many it cut.</summary>
    public int Reused { get; internal set; }
    public int Cut { get; internal set; }
    public HashSet<string> CutObjects { get; } = new();

    public void Clear()
    {
        Objects.Clear();
        Whole = null; Last = null;
        Begin();
    }

    internal void Begin()
    {
        ReusedWhole = false; Reused = 0; Cut = 0;
        CutObjects.Clear();
    }

    /// <summary>How long the object took to cut the last time; 0 when it has not been cut.</summary>
    public double SecondsFor(string objectId) => Objects.TryGetValue(objectId, out var c) ? c.Seconds : 0;

    /// <summary>The whole job as it would be cut: the project and every included object's plan.</summary>
    public static string KeyOf(Workspace ws, JobSettings js) =>
        Hash(Source(ws) + js.SettingsJson() + string.Concat(js.Objects.Where(p => p.Include).Select(p => ScaleOf(ws, js, p) + JobSettings.PlanJson(p))));

    /// <summary>One object as it would be cut.</summary>
    public static string KeyOf(Workspace ws, JobSettings js, ObjectPlan plan) =>
        Hash(Source(ws) + js.SettingsJson() + ScaleOf(ws, js, plan) + JobSettings.PlanJson(plan));

    static string Source(Workspace ws) => ws.SourcePath + "|" + ws.SourceLength + "|" + ws.SourceTimeUtc.Ticks + "|";

    static string ScaleOf(Workspace ws, JobSettings js, ObjectPlan plan) =>
        ws.Objects.Any(o => o.Id == plan.ObjectId) ? CutPipeline.ScaleFor(ws, js, plan).ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "";

    static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}

/// <summary>One object's pieces and what joins them, as one cut made them.</summary>
internal sealed class ObjectCut
{
    public string Key;
    public double Seconds;
    public List<Piece> Pieces = new();
    public List<MatePair> Pairs = new();
    public List<string> Warnings = new();
    public Dictionary<Features.PinSpec, int> PinCounts = new();
    public Dictionary<string, int> Hardware = new();
    public double VolumeCm3;
    public PaintSurvival.Report PaintCheck = new(), OtherPaintCheck = new();
}
