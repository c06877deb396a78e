using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops;

// Necklace with a Seahawks pendant: a shield carrying a hawk, an optional abstract skyline, a football stamped "12" and a banner, fused to one link of a print-in-place chain laid around an elliptical loop.
//
// The highest odd-numbered link carries the pendant and prints in filament 1; every other link takes its filament from a repeating digit pattern.

public sealed class HypeCfg
{
    public double BedW = 330, BedD = 320;
    public double LoopCx = 165, LoopCy = 205;     // loop and pendant center on the bed
    public double LoopA = 143, LoopB = 100, LoopN = 2; // loop semi-axes and shape exponent
    public double Backer = 3.2, Body = 1.6, ArtA = 1.2, ArtB = 0.9; // layer thicknesses: backer, body, then two art layers
    public double Keyline = 1.6, HawkW = 100, HawkCy = 30;           // keyline width around the shield; hawk width and height on the shield
    public double SkyW = 90, SkyCy = -10, SkyH = 20;                 // skyline width, height on the shield and building height
    public double BallW = 62, BallCy = -36, BallH = 28;              // the football, set just above the banner
    public double BanCy = -60, BanH = 16, BanTop = 36, BanBot = 28;
    public string BanText = "SEAHAWKS", Font = "Impact";
    public double BailW = 16;        // half-width of the bail at the pendant top
    public bool Skyline = true;      // off: the pendant has no skyline
    public ChainCfg Chain = new ChainCfg { A = 10, B = 8, Pitch = 14, Amp = 3.8, P = 2.5, Q = 1.4, Twist = 0.5, Seg = 72, Sec = 16 };
    // Which filament (1..4 = part order below: navy, green, grey, white) prints each link, repeated around the loop: "1213" = navy, green, navy, grey.
    public string LinkPattern = "1213";
}

public static class Hype
{
    /// <summary>
    /// Must equal the Y of the shield's apex point (0,72). The brow and bail are placed from this
    /// constant, not from the outline.
    /// </summary>
    private const double ShieldTop = 72; // shield apex local-Y, added to LoopCy at build time - the bail sits just below it
    /// <summary>
    /// Right half of the shield, from the bottom tip to the apex, with both ends on x = 0. Build
    /// mirrors it into a full outline.
    /// </summary>
    static readonly V2[] Shield = {
        new(0,-80),new(26,-73),new(42,-60),new(50,-38),new(54,-14),new(58,14),new(60,34),new(52,54),new(34,66),new(14,72),new(0,72)};

    public static List<Part> Build(HypeCfg h, Action<string> log)
    {
        // ---- the necklace, threaded and level ----
        double bz0 = 0, bz1 = h.Backer, c1 = bz1 + h.Body, a1 = c1 + h.ArtA, bz2 = a1 + h.ArtB;
        var navy = new Part { Name = "navy", Extruder = 1, Color = "#002244", Z0 = c1, Z1 = a1 };
        var green = new Part { Name = "green", Extruder = 2, Color = "#69BE28", Z0 = a1, Z1 = bz2 };
        var grey = new Part { Name = "grey", Extruder = 3, Color = "#A5ACAF", Z0 = bz0, Z1 = bz1 }; // third filament
        var white = new Part { Name = "white", Extruder = 4, Color = "#FFFFFF", Z0 = a1, Z1 = bz2 };          // fourth filament
        var parts = new List<Part> { navy, green, grey, white };

        var pts = Chain.Path(h.LoopCx, h.LoopCy, h.LoopA, h.LoopB, h.LoopN, 2000);
        // One link is built at the origin with an identity frame only to measure it. lz lifts
        // every laid link so its lowest point rests on the bed.
        Chain.One(new double[3], new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, h.Chain, 0, 0).M.Bounds(out double[] lo, out double[] hi);
        double lz = -lo[2];
        double linkH = hi[2] - lo[2];
        int n = 0;
        var links = Chain.Lay(pts, h.Chain, lz, out double pitch, out n);
        // An odd count is re-laid with the pitch set to loop length over n + 1, aiming for an even
        // count: 61 links on 860 mm become pitch 860/62, about 13.87 mm. This overwrites
        // h.Chain.Pitch in the caller's config.
        if (n % 2 != 0) { h.Chain.Pitch = Chain.Length(pts) / (n + 1); links = Chain.Lay(pts, h.Chain, lz, out pitch, out n); }
        log($"  chain: {n} links, pitch {pitch:F2} mm, loop {Chain.Length(pts):F0} mm round, link {linkH:F2} mm tall");

        // Articulation report: every neighbouring pair threaded (linking number +-1), the tightest gap, and links two apart that come close.
        double tight = double.MaxValue; int tightAt = 0, notThreaded = 0;
        for (int i = 0; i < links.Count; i++)
        {
            // The index wraps, so the last link is checked against the first and the loop is
            // closed.
            int j = (i + 1) % links.Count;
            if (Math.Abs(Math.Abs(Chain.LinkingNumber(links[i].Center, links[j].Center)) - 1) > 0.2) notThreaded++;
            double d = Chain.MinDist(links[i].M, links[j].M);
            if (d < tight) { tight = d; tightAt = i; }
        }
        int nearOther = 0; // links two apart
        for (int i = 0; i < links.Count; i++)
        {
            int j2 = (i + 2) % links.Count;
            if (Chain.MinDist(links[i].M, links[j2].M) < 0.3) nearOther++;
        }
        log($"  articulation: {links.Count - notThreaded}/{links.Count} neighboring pairs threaded, " +
            $"tightest gap {tight:F2} mm at link {tightAt}, {nearOther} non-neighbor clashes");
        // The pendant link is the odd-indexed link furthest up in Y. With fewer than two links no
        // index qualifies and hero stays 0.
        int hero = 0; double best = double.MinValue;
        for (int i = 0; i < links.Count; i++)
            if (links[i].Pos[1] > best && i % 2 == 1) { best = links[i].Pos[1]; hero = i; }

        string pat = h.LinkPattern ?? "";
        // Each character must be a digit from 1 to parts.Count, so '1' to '4'. A null or empty
        // pattern is rejected too, after the chain has already been laid.
        if (pat.Length == 0 || pat.Any(ch => ch < '1' || ch > '0' + parts.Count))
            throw new ArgumentException($"links: '{pat}' - each link's filament is a digit 1 to {parts.Count}, e.g. 1213");
        for (int i = 0; i < links.Count; i++)
        {
            // The pendant link always takes filament 1 whatever the pattern. Otherwise link 5 with
            // "1213" reads '2', the green part at index 1.
            int f = i == hero ? 1 : pat[i % pat.Length] - '0';
            parts[f - 1].Extra.Add(links[i].M);
        }

        // ---- the shield ----
        double cx = h.LoopCx, cy = h.LoopCy;
        V2 Shift(V2 v) => new(v.X + cx, v.Y + cy);
        var file = new List<V2>(Shield);
        // Only the inner points are mirrored; the first and last lie on x = 0 and would be
        // repeated.
        for (int i = Shield.Length - 2; i >= 1; i--) file.Add(new(-Shield[i].X, Shield[i].Y));
        var face = Poly.Round(file.Select(Shift).ToList(), 4.0, 8);                                   // the navy face
        var art = Poly.Round(Poly.Offset(file.Select(Shift).ToList(), h.Keyline, 4.0), 4.0, 8);       // the shield grown by the keyline
        var lug = links[hero];                                                                     // the bail: a trapezoid from just under the shield rim up to the pendant link
        // Reference for the bail top: the pendant link's center, moved along its N vector by the
        // section semi-axis B.
        double bailD = lug.Pos[1] + lug.N[1] * h.Chain.B;
        double brow = cy + ShieldTop - 9;                                  // 9 mm below the shield apex
        // The trapezoid is 2(BailW+3) wide at the brow and 2·BailW at the link end, 38 and 32 mm
        // with the defaults. It runs 2.5 mm past bailD into the link.
        var lugOutl = Poly.Round(new List<V2> { new(cx - h.BailW - 3, brow), new(cx + h.BailW + 3, brow), new(cx + h.BailW, bailD + 2.5), new(cx - h.BailW, bailD + 2.5) }, 2.5, 5);
        grey.Solids.Add(new Region(Poly.ClipBelow(art, brow - 0.6))); // grey keyline backer, clipped below the bail
        navy.Extra.Add(Prism(new Region(face), bz1, a1));
        // The tab runs from the bed (bz0) up to a1, through every layer below the art.
        var tab = Prism(new Region(lugOutl), bz0, a1);
        navy.Extra.Add(tab);
        // Bail vs link clearance: every link other than the pendant's must stay clear of the tab.
        double gBail = double.MaxValue; int gLink = -1;
        for (int i = 0; i < links.Count; i++)
        {
            // The pendant link is meant to overlap the tab, so only the other links are measured.
            // Anything under 0.3 mm is reported as fused.
            if (i == hero) continue;
            double d = Chain.MinDist(tab, links[i].M);
            if (d < gBail) { gBail = d; gLink = i; }
        }
        log($"  bail: fused to link {hero}, nearest other link {gBail:F2} mm away (link {gLink})");
        if (gBail < 0.3) log($"  WARNING: the bail tab touches link {gLink} ({gBail:F2} mm) - that link prints fused to the pendant");

        var hawk = Art.Hawk(h.HawkW / 46.5, cx, cy + h.HawkCy, 0.9, 12, 2.2, true);
        grey.Extra.Add(Prism(hawk.Head, a1, bz2));
        green.Extra.Add(Prism(new Region(hawk.Eye), a1, bz2));
        white.Extra.Add(Prism(new Region(hawk.Beak), a1, bz2));
        foreach (var t in hawk.Tips) white.Extra.Add(Prism(new Region(t), a1, bz2));

        if (h.Skyline) foreach (var s in Skyline(cx, cy + h.SkyCy, h.SkyW, h.SkyH)) grey.Extra.Add(Prism(s, a1, bz2)); // the skyline in grey
        var ball = Football(cx, cy + h.BallCy, h.BallW, h.BallH);
        white.Extra.Add(Prism(new Region(ball), a1, bz2));
        // Raised by ArtB so the digits stand on top of the white football rather than in the same
        // layer.
        foreach (var g in Text.Row("12", h.Font, h.BallH * 0.52, 0.1, 1.6, cx, cy + h.BallCy)) navy.Extra.Add(Prism(g, a1 + h.ArtB, bz2 + h.ArtB));
        var banner = Poly.Round(new List<V2> { new(cx - h.BanTop, cy + h.BanCy + h.BanH / 2), new(cx + h.BanTop, cy + h.BanCy + h.BanH / 2),
                                               new(cx + h.BanBot, cy + h.BanCy - h.BanH / 2), new(cx - h.BanBot, cy + h.BanCy - h.BanH / 2) }, 2.0, 4);
        green.Extra.Add(Prism(new Region(banner), a1, bz2));
        // Raised by ArtB like the football digits, so the letters sit on top of the green banner.
        foreach (var l in Text.Row(h.BanText, h.Font, h.BanH * 0.46, 0.0, 1.1, cx, cy + h.BanCy)) white.Extra.Add(Prism(l, a1 + h.ArtB, bz2 + h.ArtB));
        foreach (var g in Text.Row("12", h.Font, 11, 0.1, 1.6, cx, (brow + bailD) / 2 + 1)) green.Extra.Add(Prism(g, a1, bz2)); // a small "12" between the shield rim and the bail
        return parts;
    }

    static Mesh Prism(Region r, double z0, double z1) { var m = new Mesh(); m.Prism(r, z0, z1); return m; }

    static List<V2> Football(double cx, double cy, double w, double h)
    { // a football profile: two circular arcs
        // R is the radius of the circle through both tips and the top point (half-chord r, sagitta
        // d). Defaults w 62, h 28 give r 31, d 14, R ≈ 41.3 and a half-angle near 48.6°. R ≥ r for
        // any d > 0, so Asin stays in range; h = 0 divides by zero.
        double r = w / 2, d = h / 2, R = (r * r + d * d) / (2 * d), w2 = Math.Asin(r / R);
        var pts = new List<V2>();
        for (int i = 0; i <= 40; i++) { double a = -w2 + 2 * w2 * i / 40; pts.Add(new V2(cx + R * Math.Sin(a), cy - (R - d) + R * Math.Cos(a))); }
        // The lower arc is mirrored and runs back from the right tip to the left. Both arcs share
        // their end points, and Dedup removes the repeats.
        for (int i = 0; i <= 40; i++) { double a = w2 - 2 * w2 * i / 40; pts.Add(new V2(cx + R * Math.Sin(a), cy + (R - d) - R * Math.Cos(a))); }
        return Poly.Dedup(pts, 1e-07);
    }

    static List<Region> Skyline(double cx, double cy, double w, double h)
    { // two building clusters around a tall tower (a needle), drawn in abstract rectangles
        var rs = new List<Region>();
        // Building offsets and sizes are fractions of w and h. They are measured from the left
        // edge at cx - w/2 and the bottom at cy - h/2.
        double bot = cy - h / 2;
        foreach (var (ox, bw, bh) in new[] { (-0.50, 0.07, .38), (-0.418, 0.055, .58), (-0.351, 0.08, .30), (-0.259, 0.065, .66), (-0.182, 0.050, .44),
                                             (0.070, 0.075, .50), (0.157, 0.060, .76), (0.229, 0.085, .40), (0.326, 0.055, .60), (0.393, 0.075, .34) })
        {
            double x0 = cx + ox * w, x1 = x0 + bw * w, by = bot + bh * h;
            rs.Add(new Region(new List<V2> { new(x0, bot), new(x1, bot), new(x1, by), new(x0, by) }));
        }
        // The needle is drawn in units of s = h/16, so its tip at bot + 16s reaches the full
        // height h.
        double ax = cx - 0.09 * w, s = h / 16;
        rs.Add(new Region(Poly.Round(new List<V2> { new(ax - 3.4 * s, bot), new(ax - 1.1 * s, bot + 8.4 * s), new(ax - 5.4 * s, bot + 9.2 * s), new(ax - 4.2 * s, bot + 11.6 * s),
            new(ax - 1.2 * s, bot + 12.4 * s), new(ax - 0.8 * s, bot + 16.0 * s), new(ax + 0.8 * s, bot + 16.0 * s), new(ax + 1.2 * s, bot + 12.4 * s),
            new(ax + 4.2 * s, bot + 11.6 * s), new(ax + 5.4 * s, bot + 9.2 * s), new(ax + 1.1 * s, bot + 8.4 * s), new(ax + 3.4 * s, bot) }, 0.5 * s, 2)));
        return rs;
    }
}
