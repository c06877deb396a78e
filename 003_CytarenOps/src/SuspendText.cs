using System.Globalization;
using Cytaren.Core;
using Clipper2Lib;

namespace Cytaren.Ops;

/// <summary>Hang a sign of your own writing on strings inside a frame</summary>
public static class SuspendText
{
    /// <summary>
    /// Numbers in the log go out the same whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>The text shaped for print: the letters as a mesh lying on its
    /// base, and how many separate pieces it came out as</summary>
    public static Mesh Letters(string text, string font, double heightMm,
        double depthMm, bool bar, bool bold, out int bodies)
    {
        // the letters as outline curves, on the line they are written on
        var outline = TextPaint.Outline(text, font, heightMm, bold);
        if (outline.Count == 0) throw new ArgumentException("the text has no letters to make");
        if (bar)
        {
            // a bar along the baseline, under all the letters, ties them together
            var b = Clipper.GetBounds(outline);
            // The bar is at least 2.5 mm thick and grows with the letters: 30 mm letters get a 4.2
            // mm bar. It reaches 1 mm up into the letters and 1 mm past each end, so it fuses with
            // them.
            double thick = Math.Max(2.5, 0.14 * heightMm),
                bl = Baseline(outline, heightMm);
            var bar_ = new PathD
            {
                new(b.left - 1, bl - thick), new(b.right + 1, bl - thick),
                new(b.right + 1, bl + 1), new(b.left - 1, bl + 1),
            };
            // The last argument is the precision Clipper rounds to, in decimal places, here and in
            // every union below.
            outline = Clipper.Union(outline, new PathsD { bar_ }, FillRule.NonZero, 4);
        }
        // Small pieces, such as the dot of an i, are bridged to their nearest
        // neighbour so the text holds together.
        outline = Bridge(Clipper.Union(outline, new PathsD(), FillRule.NonZero, 4), heightMm);

        // Centre it on the origin and extrude it to the depth.
        var b2 = Clipper.GetBounds(outline);
        // The middle of the bounds moves to the origin, so the letters are centred both ways.
        outline = Clipper.TranslatePaths(outline, -(b2.left + b2.right) / 2,
            -(b2.top + b2.bottom) / 2);
        var m = Solid.Extrude(
            outline.Select(p => p.SelectMany(q => new[] { q.x, q.y }).ToArray()).ToList(),
            depthMm).ToMesh();
        m.P.Clear();

        // A count above one means the bridging left pieces apart, and the caller refuses that.
        bodies = m.Shells().Count;
        return m;
    }

    /// <summary>Join each small piece of the outline (under a quarter of the
    /// area of the largest) to the nearest other piece with a bar, until none
    /// is left apart. The bar is 6% of the letter height wide, at least
    /// 1.2 mm, and reaches half its width into both pieces.</summary>
    internal static PathsD Bridge(PathsD outline, double heightMm)
    {
        // the bar's width grows with the letters
        double depth = Math.Max(1.2, 0.06 * heightMm);
        // Each pass joins one pair, so the guard caps the work at 200 bridges. The outline as it
        // then stands is returned.
        for (int guard = 0; guard < 200; guard++)
        {
            // Positive area picks the outer boundaries. Holes run the other way round and are
            // never joined.
            var outerList = outline.Where(p => Clipper.Area(p) > 0).ToList();
            if (outerList.Count <= 1) return outline;
            // Only pairs with at least one small piece are joined: full-size
            // letters that stand apart are left as they are.
            double biggest = outerList.Max(p => Clipper.Area(p));
            double bd = double.MaxValue;
            PointD pa = default, pb = default;
            for (int i = 0; i < outerList.Count; i++)
                for (int j = i + 1; j < outerList.Count; j++)
                {
                    // A pair where both pieces are at least a quarter of the largest is skipped.
                    if (Clipper.Area(outerList[i]) >= 0.25 * biggest
                        && Clipper.Area(outerList[j]) >= 0.25 * biggest) continue;
                    double d = Closest(outerList[i], outerList[j], out var x, out var y);
                    if (d < bd) { bd = d; pa = x; pb = y; }
                }
            if (bd == double.MaxValue) return outline; // no small piece left
            double dx = pb.x - pa.x, dy = pb.y - pa.y, len = Math.Sqrt(dx * dx + dy * dy);
            // When the two points coincide there is no direction, so the bar lies along x.
            double ux = len > 1e-9 ? dx / len : 1, uy = len > 1e-9 ? dy / len : 0;
            double nx = -uy * depth / 2, ny = ux * depth / 2;
            // The bar runs past both points by half its width. With 30 mm letters that is 1.8 mm
            // wide and 0.9 mm past each end.
            double over = depth / 2;
            var bridge = new PathD
            {
                new(pa.x - ux * over + nx, pa.y - uy * over + ny),
                new(pa.x - ux * over - nx, pa.y - uy * over - ny),
                new(pb.x + ux * over - nx, pb.y + uy * over - ny),
                new(pb.x + ux * over + nx, pb.y + uy * over + ny),
            };
            // The bar must wind like the outer boundaries. Wound the other way, NonZero would
            // cancel it against the letters instead of adding it.
            if (Clipper.Area(bridge) < 0) bridge.Reverse(); // outer boundaries, same way round
            outline = Clipper.Union(outline, new PathsD { bridge }, FillRule.NonZero, 4);
        }
        return outline;
    }

    /// <summary>The smallest distance between two outlines, measured from each
    /// point of one to each edge of the other, both ways round, with the point
    /// on a and the point on b where it is reached</summary>
    private static double Closest(PathD a, PathD b, out PointD pa, out PointD pb)
    {
        double best = double.MaxValue;
        // Both outlines must hold at least one point.
        pa = a[0]; pb = b[0];
        // The second pass measures from b to a, so its two points are swapped back in the
        // assignment below.
        foreach (var (from, to, second) in new[] { (a, b, false), (b, a, true) })
            for (int i = 0; i < from.Count; i++)
                for (int j = 0, n = to.Count; j < n; j++)
                {
                    // segment-point-nearest
                    var p = to[j]; var q = to[(j + 1) % n];
                    double ex = q.x - p.x, ey = q.y - p.y, e2 = ex * ex + ey * ey;
                    // This is the projection onto the edge, clamped to its ends. An edge of zero
                    // length counts as its first point.
                    double t = e2 > 0 ? Math.Max(0, Math.Min(1,
                        ((from[i].x - p.x) * ex + (from[i].y - p.y) * ey) / e2)) : 0;
                    double qx = p.x + t * ex, qy = p.y + t * ey;
                    double d = Math.Sqrt((from[i].x - qx) * (from[i].x - qx)
                        + (from[i].y - qy) * (from[i].y - qy));
                    if (d < best)
                    {
                        best = d;
                        if (second) { pa = new(qx, qy); pb = from[i]; }
                        else { pa = from[i]; pb = new(qx, qy); }
                    }
                }
        return best;
    }

    /// <summary>The line the letters stand on: the bottom that most pieces
    /// share, within 3% of the height, the higher one on a tie. Descenders
    /// (J Y g p q) reach below it.</summary>
    private static double Baseline(PathsD outline, double heightMm)
    {
        var bottoms = outline.Where(p => Clipper.Area(p) > 0)
            .Select(p => p.Min(q => q.y)).ToList();
        // With no outer piece, this falls back to the top edge of the bounds.
        if (bottoms.Count == 0) return Clipper.GetBounds(outline).top;
        double tol = 0.03 * heightMm;
        // Each bottom scores how many bottoms lie within the tolerance of it, which is 1.2 mm for
        // 40 mm letters. The highest score wins, then the higher line.
        return bottoms.OrderByDescending(y => bottoms.Count(o => Math.Abs(o - y) < tol))
            .ThenByDescending(y => y).First();
    }

    public static GenerateResult Run(SuspendTextJob job, Action<string>? log = null,
        Action<double, string>? progress = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        // These resets must come before any shaping, so nothing from an earlier run carries over.
        PaintRefs.Reset();
        Solid.ResetSources(); // the letters are ours: nothing to read them from
        if (string.IsNullOrWhiteSpace(job.Text))
            throw new ArgumentException("no text to hang");
        if (string.IsNullOrWhiteSpace(job.DonorPath) || !File.Exists(job.DonorPath))
            throw new ArgumentException("a project already set up for the printer (--donor) gives the printer and its settings");
        // A NaN height fails this pattern too, so it is rejected.
        if (job.HeightMm is not (>= 5 and <= 200))
            throw new ArgumentException("letters 5 to 200 mm tall");
        if (job.DepthMm is not (>= 4 and <= 100))
            throw new ArgumentException("letters 4 to 100 mm deep");

        // With no output path given, the file goes under Documents, named after the text.
        string output = string.IsNullOrWhiteSpace(job.OutputPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Cytaren 3D Studio", Safe(job.Text) + " suspended.3mf")
            : Path.GetFullPath(job.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        progress?.Invoke(0.02, "shaping the letters");

        var letters = Letters(job.Text.Trim(), job.Font, job.HeightMm, job.DepthMm, job.Bar, job.Bold,
            out int bodies);
        letters.BBox(out var mn, out var mx);
        log(string.Create(IC, $"letters: \"{job.Text.Trim()}\" in {job.Font}, {mx[0] - mn[0]:F0} x {mx[1] - mn[1]:F0} mm, {job.DepthMm:F0} mm deep{(job.Bar ? ", standing on a bar" : "")}"));
        // Each separate piece would need strings of its own.
        if (bodies > 1)
            throw new InvalidOperationException("the letters came out as " + bodies
                + " separate pieces, and each would need strings of its own - keep the bar on, or choose a font whose letters touch");

        // The letters go into a project of their own in a scratch folder,
        // which the string generator then reads as its source.
        string solo = Path.Combine(Workspace.CacheFolder, "text_" + Guid.NewGuid()
            .ToString("N")[..8]);
        // The scratch folder is removed in the finally block, whether the run succeeds or throws.
        // A failed delete is ignored.
        Directory.CreateDirectory(solo);
        try
        {
            // Half the sign's width with its frame, and where its middle goes:
            // toward x 216 with the frame kept between x 110 and 322; a sign
            // too wide for that is centred at x 165.
            double half = (mx[0] - mn[0]) / 2 + job.FrameGap + job.FrameWall + 2;
            // Example: letters 100 mm wide with a 5 mm gap and a 3 mm wall give half = 60, so x =
            // max(170, min(262, 216)) = 216.
            double x = Math.Max(110 + half, Math.Min(322 - half, 216));
            // The allowed span from 110 to 322 is 212 wide. Past that the clamp above would
            // invert, so the sign is centred at 165.
            if (2 * half > 212) x = 165;
            var obj = new Pack.PackObj(Safe(job.Text))
            {
                T = [x, 160, 0],
                Parts = { new Part { Name = "letters", Extruder = 1, Color = job.TextColor, Mesh = letters } }
            };
            var cfg = new Cfg
            {
                SlotColors = [job.TextColor, job.FrameColor],
                TowerX = 30, TowerY = 30, Designer = "",
                Description = "Suspended text, made with Cytaren 3D Studio"
            };
            var pieces = new List<PieceRender.Piece> { new()
            {
                // The rotation is left as it is, and the shift matches T above, so the preview
                // stands where the object does.
                M = letters.Transformed([1, 0, 0, 0, 1, 0, 0, 0, 1, x, 160, 0]),
                C = PieceRender.Hex(job.TextColor)
            } };
            string src = Pack.WriteObjects([obj], cfg, solo, "letters", job.DonorPath,
                pieces, log);

            progress?.Invoke(0.1, "hanging the letters in a frame");
            // Filament 2 is the second slot colour, the frame colour set in cfg.
            var r = StringGenerator.Run(new GenerateJob
            {
                SourcePath = src, OutputPath = output,
                MakeFrame = true,
                FrameShape = job.FrameShape,
                FrameGap = job.FrameGap, FrameWall = job.FrameWall,
                FrameLoopMm = job.FrameLoopMm,
                FrameFilament = 2, Filament = 2,
                LayerHeights = [.. job.LayerHeights],
                Spacing = job.Spacing, Lines = job.Lines
            }, log, progress, ct);
            // suspended text prints floating, with strings anchored in the frame
            // at one end and the letters at the other: Bambu Studio reads that
            // as a cantilever and warns. It is bridges, not a cantilever.
            r.Notes.Add("Bambu Studio may warn of a \"floating cantilever\" on a shallow sign: the strings are anchored in the frame and the letters at both ends, so it prints as bridges");
            return r;
        }
        finally { try { Directory.Delete(solo, true); } catch (Exception) { } }
    }

    private static string Safe(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        string t = new((s ?? "").Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray());
        // Bad file-name characters become '_'. Blank text gives "text", and names are cut to 40
        // characters.
        return t.Length == 0 ? "text" : (t.Length > 40 ? t[..40] : t);
    }
}
