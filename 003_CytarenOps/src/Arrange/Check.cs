using Clipper2Lib;
using System.Globalization;
namespace Cytaren.Ops.Arrange;

/// <summary>One warning the checker found.</summary>
public sealed class Problem {
    public Severity Level;
    public string Text = "";
    public int Plate;
    public Item? Item, Other;
    /// <summary>The plain line listed for the problem.</summary>
    public override string ToString() => (Level == Severity.Error ? "error: " : "warning: ") + Text;
}

/// <summary>The checker. The result is the same whether it is shown (<see cref="Lines" />)
/// or kept as a list (<see cref="Problems" />).</summary>
public sealed class Checks {
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    public List<Problem> Problems = new();
    /// <summary>The smallest distance between two objects on each plate.</summary>
    public Dictionary<int, double> MinGap = new();
    public int Errors => Problems.Count(p => p.Level == Severity.Error);
    public int Warnings => Problems.Count(p => p.Level == Severity.Warning);
    /// <summary>One line per plate for the smallest gap, one per problem found, and a line for
    /// ''no problems''.</summary>
    public IEnumerable<string> Lines {
        get {
            foreach (var c in MinGap.OrderBy(k => k.Key))
                yield return string.Format(IC, "check plate {0}: smallest gap {1}", c.Key, double.IsInfinity(c.Value) ? "n/a (one object)" : c.Value.ToString("0.00", IC) + " mm");
            foreach (var e in Problems) yield return e.ToString();
            // This line is added only when there are no problems. The gap lines still come before
            // it.
            if (Problems.Count == 0) yield return "check: no problems";
        }
    }

    private void Add(Severity l, int plate, Item? a, Item? b, string t) =>
        Problems.Add(new Problem { Level = l, Plate = plate, Item = a, Other = b, Text = "plate " + plate + ": " + t });
    /// <summary>The part's outline where it lies on the plate, its real cross section when it
    /// was measured, grown by <paramref name="grow"/>. Shared with the support probe.</summary>
    public static PathsD Posed(Item it, double grow = 0, bool outlineOnly = false) {
        // the part's own cross section where it lies, when it was measured
        var measured = outlineOnly ? null : Packer.MeasuredAt(it.Design, it.Angle);
        if (measured != null) {
            var sp = Geo2.ToPaths(measured);
            // Round joins with an arc tolerance of 0.02 mm. The precision argument of 2 is in
            // decimal places.
            if (grow > 1e-9) sp = Clipper.InflatePaths(sp, grow, JoinType.Round, EndType.Polygon, 2, 4, 0.02);
            PathsD r = new();
            // The measured section is already at the part's angle, so it is only moved, not
            // rotated.
            foreach (var ph in sp) { PathD q = new(ph.Count); foreach (var p in ph) q.Add(new PointD(p.x + it.X, p.y + it.Y)); r.Add(q); }
            return r;
        }
        var paths = Geo2.ToPaths(it.Design.Outline);
        if (grow > 1e-9) paths = Clipper.InflatePaths(paths, grow, JoinType.Round, EndType.Polygon, 2, 4, 0.02);
        double cos = Math.Cos(it.Angle), sin = Math.Sin(it.Angle);
        PathsD o = new();
        // Each point is rotated about the design's origin and then moved. For example, (10, 0) at
        // 90° becomes (X, Y + 10).
        foreach (var ph in paths) { PathD q = new(ph.Count); foreach (var p in ph) q.Add(new PointD(p.x * cos - p.y * sin + it.X, p.x * sin + p.y * cos + it.Y)); o.Add(q); }
        return o;
    }
    public static Box Bounds(Item it) => it.Design.Rotated(it.Angle).Offset(it.X, it.Y);

    /// <summary>Checks a plate of a project as the Arranger has it, every plate by default.</summary>
    public static Checks Run(ArrangeProject proj, PackSettings s, IEnumerable<int>? plates = null, bool outlineOnly = false) {
        var r = new Checks();
        PrinterSpec pr = proj.Printer;
        // Ids that match no plate are skipped below.
        foreach (int pid in plates == null ? proj.Plates.Select(p => p.Id).ToList() : plates.ToList()) {
            var pl = proj.PlateById(pid);
            if (pl == null) continue;
            List<Item> list = proj.Items.Where(i => i.Plate == pid && i.Placed).ToList();
            // A manual map is used only when it has an entry for every project filament. A shorter
            // map is handled as automatic.
            int[]? manual = pl.ManualMap && pl.Maps.Length >= proj.Filaments.Count ? pl.Maps : null;
            var outer = list.ToDictionary(i => i, i => Posed(i, 0, outlineOnly));
            var box = list.ToDictionary(i => i, i => Bounds(i));
            bool byObject = Arranger.PrintsByObject(proj, pl);
            if (byObject && pr.ClearanceHeightToRod > 0) {
                int over = list.Count(i => i.Design.Height > pr.ClearanceHeightToRod);
                // A single tall part can be printed last. The warning is added only when more than
                // one part is over the rod height.
                if (over > 1) r.Add(Severity.Warning, pid, null, null, string.Format(IC, "printing by object, only one object may be taller than the {0:0} mm below the toolhead's rod: it has to print last", pr.ClearanceHeightToRod));
            }
            foreach (Item it in list) {
                Box b = box[it];
                if (!pr.Bed.Contains(b, 0.05)) r.Add(Severity.Error, pid, it, null, it.Name + " is off the plate (" + b + ")");
                else if (!pr.Bed.Inflate(-Math.Max(0, it.Brim - 0.05)).Contains(b, 0.05)) r.Add(Severity.Warning, pid, it, null, it.Name + "'s brim reaches past the plate edge");
                // a part has to be printed by the nozzle that can reach it, and under a filament
                // map that is not automatic it is printed by every nozzle carrying one of its
                // filaments. Automatic is left to the slicer, whose assignment is estimated here
                // rather than known. Only when there are two.
                if (pr.MultiNozzle) {
                    if (manual == null) {
                        // the slicer assigns nozzles itself along the line between them, so the
                        // area both reach is the only unambiguous case: outside it the slice
                        // line is where to look.
                        if (!pr.Shared.Contains(b, 0.05)) r.Add(Severity.Error, pid, it, null, it.Name + " is outside the area both nozzles reach, and plate " + pid + "'s filament map is " + (pl.MapMode.Length > 0 ? pl.MapMode : "automatic") + ": set the filaments to the nozzle that reaches it");
                    } else {
                        // each filament's measured box against the reach of the nozzle it is
                        // mapped to. Where none was measured, the hull estimate stands.
                        if (it.Design.MeasuredBoxes != null && it.Design.MeasuredBoxes.ContainsKey(SupportProbe.Key(it.Angle))) {
                            foreach (var fb in it.Design.MeasuredBoxes[SupportProbe.Key(it.Angle)]) {
                                // Filament numbers start at 1. Numbers past the end of the map are
                                // skipped.
                                if (fb.Key - 1 >= manual.Length) continue;
                                Nozzle? fn = pr.NozzleById(manual[fb.Key - 1]);
                                if (fn == null) continue;
                                Box wp = fb.Value.Offset(it.X, it.Y);
                                if (!fn.Reach.Contains(wp, 0.05)) {
                                    r.Add(Severity.Error, pid, it, null, string.Format(IC, "{0}: filament {1} is on the {2} nozzle, which does not reach where it prints ({3})", it.Name, fb.Key, fn.Name.ToLowerInvariant(), wp));
                                    // At most one reach error is added per part: the first
                                    // filament found out of reach.
                                    break;
                                }
                            }
                        } else {
                            double cos = Math.Cos(it.Angle), sin = Math.Sin(it.Angle);
                            bool flagged = false;
                            foreach (PartHull h in it.Design.Hulls) {
                                Box wp = h.Rotated(cos, sin).Offset(it.X, it.Y);
                                foreach (int fi in h.Filaments) {
                                    if (fi - 1 >= manual.Length) continue;
                                    Nozzle? n = pr.NozzleById(manual[fi - 1]);
                                    if (n == null || n.Reach.Contains(wp, 0.05)) continue;
                                    r.Add(Severity.Error, pid, it, null, string.Format(IC, "{0}: filament {1} is on the {2} nozzle, which does not reach it ({3})", it.Name, fi, n.Name.ToLowerInvariant(), wp));
                                    flagged = true;
                                    break;
                                }
                                // This also stops the hull loop, so the hull path keeps the same
                                // one-error-per-part rule.
                                if (flagged) break;
                            }
                        }
                    }
                }
                foreach (KeepOut hz in pr.KeepOuts)
                    if (b.Overlaps(hz.Area) && Clipper.Intersect(outer[it], Rect(hz.Area), FillRule.NonZero, 4).Count > 0)
                        r.Add(Severity.Error, pid, it, null, it.Name + " is on the " + hz.Name.ToLowerInvariant() + " (" + hz.Area + ")");
                if (byObject && pr.ClearanceHeightToLid > 0 && it.Design.Height > pr.ClearanceHeightToLid)
                    r.Add(Severity.Error, pid, it, null, string.Format(IC, "{0} is {1:0} mm tall, past the {2:0} mm the toolhead clears printing by object", it.Name, it.Design.Height, pr.ClearanceHeightToLid));
                // the prime tower, its size estimated from the filaments on the plate and the
                // tallest part
                if (!byObject && !double.IsNaN(pl.TowerX) && proj.Tower.Enabled) {
                    int fils = list.SelectMany(i => i.Filaments).Distinct().Count();
                    if (TowerEstimate.Needed(proj.Tower, fils)) {
                        // list is never empty here, because this runs inside the loop over it. The
                        // tallest part sets the tower height.
                        double h = list.Max(i => i.Design.Height);
                        double[] ts = TowerEstimate.Size(proj.Tower, proj.Filaments, pr.Nozzles.Count, fils, h);
                        double off = TowerEstimate.Brim(proj.Tower, h) + TowerEstimate.Overshoot(proj.Tower);
                        // The tower's corner is at (TowerX, TowerY), and brim plus overshoot pads
                        // every side. For example, a corner at (100, 50), a size of 20 × 15 and a
                        // pad of 3 give the box (97, 47)–(123, 68).
                        Box tw = new Box(pl.TowerX - off, pl.TowerY - off, pl.TowerX + ts[0] + off, pl.TowerY + ts[1] + off);
                        // a real tower's measured outline is added to the estimate
                        if (pl.TowerReal.HasValue) tw = tw.Union(pl.TowerReal.Value.Offset(pl.TowerX, pl.TowerY));
                        // Only parts whose box, grown by the tower gap, reaches the tower are
                        // measured. The warning allows 0.3 mm of slack under TowerGap.
                        if (b.Inflate(s.TowerGap).Overlaps(tw)) {
                            double gp = Distance(outer[it], Rect(tw));
                            if (gp < 0.01) r.Add(Severity.Error, pid, it, null, it.Name + " overlaps the prime tower");
                            else if (gp < s.TowerGap - 0.3) r.Add(Severity.Warning, pid, it, null, string.Format(IC, "{0} is {1:0.0} mm from the prime tower's brim", it.Name, gp));
                        }
                    }
                }
            }
            double minGap = double.PositiveInfinity;
            for (int a = 0; a < list.Count; a++)
                for (int c = a + 1; c < list.Count; c++) {
                    Item A = list[a], B = list[c];
                    double gb = GapOfBoxes(box[A], box[B]);
                    // The box gap never exceeds the real distance between the outlines. A pair is
                    // skipped only when that bound can neither lower the plate's smallest gap nor
                    // fall under the spacing. The first pair is always measured, because nothing
                    // is at or above infinity.
                    if (gb >= minGap && gb >= s.Spacing) continue;
                    double g = Distance(outer[A], outer[B]);
                    minGap = Math.Min(minGap, g);
                    // Under 0.01 mm counts as overlapping. The spacing warning allows 0.05 mm of
                    // slack.
                    if (g < 0.01) r.Add(Severity.Error, pid, A, B, A.Name + " and " + B.Name + " overlap");
                    else if (g < s.Spacing - 0.05) r.Add(Severity.Warning, pid, A, B, string.Format(IC, "{0} and {1} are {2:0.00} mm apart (spacing {3:0.##})", A.Name, B.Name, g, s.Spacing));
                }
            // With fewer than two placed parts the gap stays infinite, and Lines reports it as
            // "n/a".
            r.MinGap[pid] = minGap;
        }
        return r;
    }
    private static PathsD Rect(Box b) => new() { new PathD { new PointD(b.X0, b.Y0), new PointD(b.X1, b.Y0), new PointD(b.X1, b.Y1), new PointD(b.X0, b.Y1) } };

    private static double GapOfBoxes(Box a, Box b) {
        // When the boxes are apart on both axes, the gap runs corner to corner. An x gap of 3 and
        // a y gap of 4 give 5.
        double dx = Math.Max(0, Math.Max(a.X0 - b.X1, b.X0 - a.X1)), dy = Math.Max(0, Math.Max(a.Y0 - b.Y1, b.Y0 - a.Y1));
        return Math.Sqrt(dx * dx + dy * dy);
    }
    /// <summary>The distance from a design posed at that angle and place to a box, zero when
    /// they meet.</summary>
    public static double DistanceToBox(Design shape, double x, double y, double angle, Box box) =>
        Distance(Posed(new Item { Design = shape, X = x, Y = y, Angle = angle }), Rect(box));
    /// <summary>Smallest distance between two shapes, zero when they overlap.</summary>
    public static double Distance(PathsD a, PathsD b) {
        // Pieces with no area, such as edges that only touch, do not count as overlap. They fall
        // through to the segment search, which returns zero for them.
        if (Clipper.Intersect(a, b, FillRule.NonZero, 4).Any(p => Math.Abs(Clipper.Area(p)) > 1e-6)) return 0;
        double best = double.PositiveInfinity;
        var segs = new List<double[]>();
        foreach (var p in b) for (int i = 0; i < p.Count; i++) {
            // The modulo closes each path, so the last point joins back to the first.
            var q = p[i]; var w = p[(i + 1) % p.Count];
            segs.Add(new[] { q.x, q.y, w.x, w.y, Math.Min(q.x, w.x), Math.Max(q.x, w.x), Math.Min(q.y, w.y), Math.Max(q.y, w.y) });
        }
        foreach (var p in a) for (int i = 0; i < p.Count; i++) {
            var A = p[i]; var B = p[(i + 1) % p.Count];
            double axL = Math.Min(A.x, B.x), axH = Math.Max(A.x, B.x), ayL = Math.Min(A.y, B.y), ayH = Math.Max(A.y, B.y);
            foreach (var n in segs) {
                double gx = Math.Max(0, Math.Max(n[4] - axH, axL - n[5])), gy = Math.Max(0, Math.Max(n[6] - ayH, ayL - n[7]));
                // The gap between the two segments' boxes is a lower bound on their distance. A
                // segment pair is skipped when it cannot beat the best distance so far.
                if (gx * gx + gy * gy >= best * best) continue;
                double d = SegSeg(A.x, A.y, B.x, B.y, n[0], n[1], n[2], n[3]);
                if (d < best) best = d;
            }
        }
        return best;
    }
    private static double SegSeg(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy) {
        double d1 = Cross(ax, ay, bx, by, cx, cy), d2 = Cross(ax, ay, bx, by, dx, dy), d3 = Cross(cx, cy, dx, dy, ax, ay), d4 = Cross(cx, cy, dx, dy, bx, by);
        // Only a strict crossing returns here. Collinear or touching segments go on to the
        // endpoint distances, and those reach zero when an endpoint lies on the other segment.
        if (d1 * d2 < 0 && d3 * d4 < 0) return 0;
        return Math.Min(Math.Min(PtSeg(ax, ay, cx, cy, dx, dy), PtSeg(bx, by, cx, cy, dx, dy)),
                        Math.Min(PtSeg(cx, cy, ax, ay, bx, by), PtSeg(dx, dy, ax, ay, bx, by)));
    }
    private static double Cross(double ax, double ay, double bx, double by, double px, double py) => (bx - ax) * (py - ay) - (by - ay) * (px - ax);
    private static double PtSeg(double px, double py, double ax, double ay, double bx, double by) {
        double dx = bx - ax, dy = by - ay, d = dx * dx + dy * dy;
        // For a zero-length segment t stays 0, so the result is the distance to that single point.
        double t = d > 0 ? ((px - ax) * dx + (py - ay) * dy) / d : 0;
        t = Math.Max(0, Math.Min(1, t));
        double ox = ax + t * dx - px, oy = ay + t * dy - py;
        return Math.Sqrt(ox * ox + oy * oy);
    }
}
