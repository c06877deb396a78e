
namespace Cytaren.Ops.Arrange;

#pragma warning disable CS1591

/// <summary>How parts are packed onto a plate.</summary>
public sealed class PackSettings
{
    public Turns Turns;
    public double Spacing = 3;
    public double EdgeMargin = 1;
    public double TowerGap = 3;
    public double SupportMargin = 2;
    public Goal Goal;
    public Anchor Anchor;
    public double StepDegrees = 10;
    public int Effort = 2;
    public int Seed = 1;
    /// <summary>How many cores to use. 0 = let it decide (a plate small enough that parallel work loses time is solved on one).</summary>
    public int Threads;
    /// <summary>Spacing and edge margin rise by measured support contact; the tower never moves once placed.</summary>
    public bool MeasuredSupports;
    public double CoarseCell = 1, FineCell = 0.25;
    public double MaxExtraSpread = 40;
    public double TimeLimitSeconds = 90;
    /// <summary>How far a support reach may stick past the edge margin; the export's gate uses the same value.</summary>
    public double MeasuredAllowance = 0.5;
    /// <summary>Internal: the tower's support reach crossed the edge margin being kept.</summary>
    public bool BrimMayOverhang;
    /// <summary>Polled often; on cancel the best sizes found so far are kept.</summary>
    public CancellationToken Stop;
    /// <summary>Called, rarely and from the solving thread only, with the best arrangement found so far.</summary>
    public Action<PackPeek> Peek;

    /// <summary>
    /// Shallow copy: the copy keeps the same Stop token and Peek delegate, so it is cancelled with
    /// the original and reports to the same callback.
    /// </summary>
    public PackSettings Clone() => (PackSettings)MemberwiseClone();

    /// <summary>Every setting that is off, with what to set it to; empty when all are sensible.</summary>
    public List<string> Problems()
    {
        // Every failing check is collected, not just the first, so all of them can be shown at
        // once.
        var p = new List<string>();
        void In(string name, double v, double lo, double hi)
        {
            // NaN fails every comparison, so it would pass any range without this explicit test.
            // The invariant culture keeps the decimal point a dot in every locale.
            if (double.IsNaN(v) || v < lo || v > hi) p.Add(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0} has to be between {1:0.###} and {2:0.###} (it is {3:0.###}).", name, lo, hi, v));
        }
        In("Spacing", Spacing, 0, 100);
        In("The edge margin", EdgeMargin, 0, 50);
        In("The gap to the prime tower", TowerGap, 0, 50);
        In("The room for supports", SupportMargin, 0, 30);
        In("The turn step", StepDegrees, 1, 90);
        // Effort is a whole number checked through the double overload, so only 1, 2 and 3 pass.
        In("Effort", Effort, 1, 3);
        In("The search grid", CoarseCell, 0.1, 5);
        In("The fine grid", FineCell, 0.05, 1);
        In("The time limit", TimeLimitSeconds, 1, 86400);
        // Zero stays allowed because it means the thread count is chosen automatically.
        In("Threads", Threads, 0, 4096);
        return p;
    }
}

/// <summary>One plate of one build volume, with what is on it already.</summary>
public sealed class PlateProblem
{
    public PrinterSpec Printer;
    /// <summary>Whole sets, grouped by model, in plate order.</summary>
    public List<List<Item>> Sets;
    /// <summary>Per petal index, which model it belongs to.</summary>
    public int[] Map;
    public List<Item> Movable = new();
    public List<Item> Fixed = new();
    public HashSet<Item> Optional = new();     // among Movable
    public List<KeepOut> KeepOuts = new();     // not touched, still avoided
    /// <summary>Height 0 only.</summary>
    public Box? Tower;
    /// <summary>Where each height of the tower is under the parts already on the plate.</summary>
    public double[] TowerAfter;
    public Box TowerRange;
}

public sealed class Pose
{
    public double X, Y, Angle; public bool Placed;
}

/// <summary>A snapshot of the best arrangement found so far, boxes not handles so the stored search structures stay untouched.</summary>
public sealed class PackPeek
{
    public int RequiredPlaced;
    public int OptionalPlaced;
    public int Required;
    public double Gap;
    public Dictionary<Item, Pose> Poses = new();
}

public sealed class PackResult
{
    public Dictionary<Item, Pose> Poses = new();
    public int Required, RequiredPlaced, OptionalPlaced;
    public double PlacedArea, Gap;               // smallest clearance between two placed footprints, hull to hull
    public double[] TowerAt;
    public long Evaluations;
    public double Seconds;

    /// <summary>
    /// Optional parts are not counted here. The plate is complete once every required part is down.
    /// </summary>
    public bool AllPlaced => RequiredPlaced == Required;
    /// <summary>
    /// This list is rebuilt on each read, in no promised order. It holds every posed item that did
    /// not land, including optional ones.
    /// </summary>
    public List<Item> Unplaced => Poses.Where(kv => !kv.Value.Placed).Select(kv => kv.Key).ToList();
}
#pragma warning restore CS1591
