namespace Cytaren.Ops;

// One level of the strings: a part of the model that one of the old layer
// heights can reach. Every number here is in the model's own units, Z running
// downward (Z = 0 is the top).
//
// SlotLo..SlotHi: where each heading's strands go -- the model's Z from the
//   lower old line (+ Embed, layer tops in) to the upper one's top.
// BandLo..BandHi: where the printed form of those layers sits (old line minus
//   the layer height; the printed form starts at BandLo).
// Margin mm: band widened, between OLD lines only, to slot-to-slot distance.
// Planes: the faces printed under this level.
// Strands, LongestSpan: how many strands cover it and how long the longest
//   one runs.
public sealed class StringLevel
{
    /// <summary>
    /// These are fields, not properties. System.Text.Json skips fields under default options.
    /// </summary>
    public double SlotLo, SlotHi, BandLo, BandHi, Margin;
    /// <summary>
    /// Null until assigned, so check it before iterating.
    /// </summary>
    public double[] Planes;
    public int Strands;
    public double LongestSpan;
    // SalvageCut only: mesh area inside the slot, sheet over strand span.
    public double StrandArea, FillerArea;
}
