/*
 * Builds a layered badge as four parts, each on its own extruder: a base plate shaped like a tag
 * with a hanging loop and hole, and three coloured layers stacked on top of it over the same z
 * range. Build reads a Cfg and mirrors a half profile into the plate outline. It then walks the
 * fixed named head outline, replacing each tip vertex with three points, and moves and scales the
 * result. Next it rounds the corners except at kept vertices and cuts the rounded loop into pieces
 * between the indices that Poly.RoundSel reports through map. Hawk builds the same head pieces
 * with its own centre and scale and can mirror them horizontally.
 */
namespace Cytaren.Ops;

using Cytaren.Core;

public sealed class Cfg
{
    /// <summary>
    /// The plate spans z 0 to Base, and the coloured layers span Base to Base+Relief, so 3.2 to 4.0
    /// with these values.
    /// </summary>
    public double Base = 3.2, Relief = 0.8;
    /// <summary>
    /// HalfW multiplies the x of each body profile point; TopY and BotY are its end heights, and
    /// TabX is where the loop meets the top edge.
    /// </summary>
    public double HalfW = 21, TopY = 23, BotY = -26.5, TabX = 6.2;
    /// <summary>
    /// The loop arc and the hole share the centre (0, LoopCy). The frame ring starts FrameIn inside
    /// the silhouette and is FrameW wide.
    /// </summary>
    public double LoopCy = 27, LoopR = 6.2, HoleR = 2.7, FrameIn = 2.2, FrameW = 1.7;

    // the badge artwork: head placement, feather tip cut and the number label
    public double HeadScale = 0.66, HeadCx = 0.4, HeadCy = 7, TipCut = 9;
    public double NumH = 8.8, NumCy = -11.3, NumGap = 1.5;
    public string NumText = "12", NumFont = "Impact";
    public double Corner = 2, Soften = 0.4;
    public List<string> SlotColors;

    // scales the artwork AND the z heights together; 1 leaves the build unchanged
    public double Scale = 1;

    // Face: which filament fills the throat of the head ("gray" keeps it in
    // the grey head, "green" or "white" moves it to that part). Number
    // shows/hides the label text.
    public bool Number = true;
    /// <summary>
    /// The eye outline is offset outward by this much to cut the socket in the head; 0 or less cuts
    /// the eye shape itself.
    /// </summary>
    public double Socket = 1.3;
    public string Face = "gray", Description = "Original seahawk badge, four filaments", Designer = "Sam Ortley";
    public double TowerX = 259.454, TowerY = 247.937;
}

public static class Art
{
    public sealed class HawkParts
    {
        public Region Head;
        public List<V2> Beak;
        public List<V2> Eye;
        public List<V2> Silhouette;
        public List<List<V2>> Tips = new();
    }

    /// <summary>
    /// Returns the head pieces with a caller-given centre and scale. A negative x scale mirrors the
    /// outline when faceRight is set.
    /// </summary>
    public static HawkParts Hawk(double scale, double cx, double cy,
        double soften, double tipCut, double socket, bool faceRight)
    {
        // scale + horizontal flip applied here
        var loop = new List<V2>();
        var idx = new Dictionary<string, int>();
        foreach (var (name, vx, vy) in Outline)
        {
            var v = new V2(vx, vy);
            if (Array.IndexOf(Tips, name) >= 0)
            {
                // Neighbours wrap around the outline, so the point before the first entry is the
                // last entry.
                var prev = new V2(Outline[(Array.FindIndex(Outline, p => p.Item1 == name) - 1 + Outline.Length) % Outline.Length].Item2,
                    Outline[(Array.FindIndex(Outline, p => p.Item1 == name) - 1 + Outline.Length) % Outline.Length].Item3);
                var next = new V2(Outline[(Array.FindIndex(Outline, p => p.Item1 == name) + 1) % Outline.Length].Item2,
                    Outline[(Array.FindIndex(Outline, p => p.Item1 == name) + 1) % Outline.Length].Item3);
                idx[name + "a"] = loop.Count;
                loop.Add(v + (prev - v).Norm * tipCut);
                idx[name] = loop.Count;
                loop.Add(v);
                idx[name + "b"] = loop.Count;
                loop.Add(v + (next - v).Norm * tipCut);
            }
            else
            {
                idx[name] = loop.Count;
                loop.Add(v);
            }
        }
        Poly.Bounds(loop, out var x0, out var y0, out var x1, out var y1);
        var acx = (x0 + x1) / 2; var acy = (y0 + y1) / 2;
        var sx = faceRight ? -scale : scale;
        V2 Tx(V2 v) => new(cx + (v.X - acx) * sx, cy + (v.Y - acy) * scale);
        var keep = new HashSet<int> { idx["cereTop"], idx["gape"] };
        foreach (var t in Tips) { keep.Add(idx[t + "a"]); keep.Add(idx[t + "b"]); }
        var soft = Poly.RoundSel(loop.Select(Tx).ToList(), soften, 3, keep, out var map);

        var P0 = new HawkParts { Silhouette = soft };
        P0.Beak = Slice(soft, map[idx["gape"]], map[idx["cereTop"]]);
        foreach (var t in Tips) P0.Tips.Add(Slice(soft, map[idx[t + "a"]], map[idx[t + "b"]]));
        var nextAt = new Dictionary<int, int>();
        foreach (var t in Tips) nextAt[map[idx[t + "a"]]] = map[idx[t + "b"]];
        var silPts = new List<V2>();
        {
            var i0 = map[idx["cereTop"]];
            while (true) { silPts.Add(soft[i0]); if (i0 == map[idx["gape"]]) break; i0 = nextAt.TryGetValue(i0, out var nx) ? nx : (i0 + 1) % soft.Count; }
            P0.Eye = Poly.Round(Eye.Select(Tx).ToList(), soften, 3);
            P0.Head = new Region(silPts);
            P0.Head.Hole(Poly.Cw(socket > 0 ? Poly.Offset(P0.Eye, socket) : P0.Eye));
            return P0;
        }
    }

    /// <summary>
    /// Named points in order around the head. Slice and the head walk step forward through this
    /// order, so reordering changes which points each piece gets.
    /// </summary>
    static readonly (string Name, double X, double Y)[] Outline = {
        ("beakTip", -22.5, -3.8), ("culmen3", -20.4, 0.4), ("culmen2", -17.2, 3.6),
        ("culmen1", -14.2, 6.2), ("cereTop", -11.0, 8.0), ("browTip", -13.8, 11.0),
        ("crownF", -7.0, 14.6), ("crownB", 2.5, 16.6), ("f3", 21.0, 16.2), ("n2", 8.0, 12.0),
        ("f2", 24.0, 8.5), ("n1", 8.5, 5.0), ("f1", 21.0, -1.0), ("nape", 7.0, -3.5),
        ("neckCut", 3.0, -7.0), ("breast", -2.5, -9.0), ("jaw", -9.0, -4.6), ("gape", -11.2, 0.6),
        ("hookCut", -18.4, 0.0)
    };
    /// <summary>
    /// Each of these vertices becomes three loop points: one TipCut back along the incoming edge,
    /// the apex, and one TipCut along the outgoing edge.
    /// </summary>
    static readonly string[] Tips = { "f1", "f2", "f3" };

    static readonly V2[] Eye = { new(-6.6, 6.8), new(-3.4, 10.6), new(0.6, 11.0),
        new(2.8, 9.2), new(0.2, 6.6), new(-3.6, 5.8) };

    /// <summary>
    /// Copies loop[a] through loop[b] inclusive, wrapping past the end. With 10 points, a=8 and b=1
    /// give 8, 9, 0, 1; with a==b the result is one point.
    /// </summary>
    static List<V2> Slice(List<V2> loop, int a, int b)
    {
        var o = new List<V2>();
        for (var i = a; ; i = (i + 1) % loop.Count) { o.Add(loop[i]); if (i == b) break; }
        return o;
    }

    public const string Navy = "#002244", Green = "#69BE28", Gray = "#A5ACAF", White = "#FFFFFF";

    public static List<Part> Build(Cfg c)
    {
        var b = c.Base; var st = c.Base + c.Relief;
        // navy body
        var body = new List<V2> { new(0, c.BotY), new(0.410 * c.HalfW, -19.8), new(0.725 * c.HalfW, -12.8), new(0.925 * c.HalfW, -5.0), new(c.HalfW, 2.0), new(c.HalfW, 17.5), new(0.71 * c.HalfW, c.TopY) };
        var silRaw = new List<V2>(body);
        // Mirrors the points in reverse and stops before index 0, so the bottom centre point (x=0)
        // is not duplicated.
        for (var i = body.Count - 1; i >= 1; i--) silRaw.Add(new V2(-body[i].X, body[i].Y));

        var tag = new List<V2>(body);
        tag.Add(new V2(c.TabX, c.TopY));
        // Half circle in 24 steps from (LoopR, LoopCy) over the top to (-LoopR, LoopCy), joining
        // the two TabX corners.
        const int seg = 24;
        for (var i = 0; i <= seg; i++) { var a = Math.PI * i / seg; tag.Add(new V2(Math.Cos(a) * c.LoopR, c.LoopCy + Math.Sin(a) * c.LoopR)); }
        tag.Add(new V2(-c.TabX, c.TopY));
        for (var i = body.Count - 1; i >= 1; i--) tag.Add(new V2(-body[i].X, body[i].Y));
        var nav = new Region(Poly.Round(tag, c.Corner, 5));
        nav.Hole(Poly.Cw(Poly.Circle(new V2(0, c.LoopCy), c.HoleR)));

        // The outer edge is inset 2.2 and the inner edge 3.9, which leaves a ring 1.7 wide.
        var frame = new Region(Poly.Round(Poly.Offset(silRaw, -c.FrameIn), 1.2));
        frame.Hole(Poly.Cw(Poly.Round(Poly.Offset(silRaw, -(c.FrameIn + c.FrameW)), 0.8)));

        // the head outline, with the feather tips cut back
        var loop = new List<V2>();
        var idx = new Dictionary<string, int>();
        for (var i = 0; i < Outline.Length; i++)
        {
            var (name, vx, vy) = Outline[i];
            var v = new V2(vx, vy);
            if (Array.IndexOf(Tips, name) >= 0)
            {
                var prev = new V2(Outline[(i - 1 + Outline.Length) % Outline.Length].X, Outline[(i - 1 + Outline.Length) % Outline.Length].Y);
                var next = new V2(Outline[(i + 1) % Outline.Length].X, Outline[(i + 1) % Outline.Length].Y);
                idx[name + "a"] = loop.Count;
                // Example: f2 sits at (24, 8.5) and the point before it, n2, at (8, 12). The unit
                // direction is about (-0.977, 0.214), so with TipCut 9 this point lands near
                // (15.21, 10.42).
                loop.Add(v + (prev - v).Norm * c.TipCut);
                idx[name] = loop.Count;
                loop.Add(v);
                idx[name + "b"] = loop.Count;
                loop.Add(v + (next - v).Norm * c.TipCut);
            }
            else
            {
                idx[name] = loop.Count;
                loop.Add(v);
            }
        }
        var s = c.HeadScale;
        Poly.Bounds(loop, out var x0, out var y0, out var x1, out var y1);
        var acx = (x0 + x1) / 2; var acy = (y0 + y1) / 2;
        // Centres the outline's bounding box on (HeadCx, HeadCy) and scales it by HeadScale about
        // that centre.
        V2 Tx(V2 v) => new(c.HeadCx + (v.X - acx) * s, c.HeadCy + (v.Y - acy) * s);
        // These vertices stay sharp so that slices ending on them meet the head outline at exactly
        // the same points.
        var keep = new HashSet<int> { idx["cereTop"], idx["gape"], idx["neckCut"] };
        foreach (var t in Tips) { keep.Add(idx[t + "a"]); keep.Add(idx[t + "b"]); }
        // map turns an index into loop into the index of the same vertex in soft.
        var soft = Poly.RoundSel(loop.Select(Tx).ToList(), c.Soften, 3, keep, out var map);

        var bill = Slice(soft, map[idx["gape"]], map[idx["cereTop"]]);
        var tipRegs = Tips.Select(t => Slice(soft, map[idx[t + "a"]], map[idx[t + "b"]])).ToList();
        var throat = Slice(soft, map[idx["neckCut"]], map[idx["gape"]]);
        // Each entry jumps from a tip's first cut point to its last, so the head walk skips the
        // tip, which goes to the white part instead.
        var nextAt = Tips.ToDictionary(t => map[idx[t + "a"]], t => map[idx[t + "b"]]);
        // a coloured face leaves the throat out of the grey head
        if (c.Face != "gray") nextAt[map[idx["neckCut"]]] = map[idx["gape"]];
        var headPts = new List<V2>();
        var i0 = map[idx["cereTop"]];
        // Walks forward from cereTop to gape, taking the jumps. The stretch from gape back to
        // cereTop, which is the bill, is left out, and the region closes between the two ends.
        while (true) { headPts.Add(soft[i0]); if (i0 == map[idx["gape"]]) break; i0 = nextAt.TryGetValue(i0, out var nx) ? nx : (i0 + 1) % soft.Count; }
        var eye = Poly.Round(Eye.Select(Tx).ToList(), c.Soften, 3);
        var mono = new Region(headPts);
        // The eye itself is added to the green layer, so the socket here keeps the grey head from
        // covering that area.
        mono.Hole(Poly.Cw(c.Socket > 0 ? Poly.Offset(eye, c.Socket) : eye));

        // The plate is the only part starting at z 0; the other three all share the range b to st.
        var navp = new Part { Name = "navy-tag", Extruder = 1, Color = Navy, Z0 = 0, Z1 = b };
        navp.Solids.Add(nav);

        var greenp = new Part { Name = "green-accents", Extruder = 2, Color = Green, Z0 = b, Z1 = st };
        greenp.Solids.Add(frame);
        greenp.Solids.Add(new Region(eye));
        if (c.Number)
            foreach (var area in Text.Row(c.NumText, c.NumFont, c.NumH, 0.12, c.NumGap, c.HeadCx, c.NumCy))
                greenp.Solids.Add(area);

        var grayp = new Part { Name = "grey-hawk", Extruder = 3, Color = Gray, Z0 = b, Z1 = st };
        grayp.Solids.Add(mono);
        var whitep = new Part { Name = "white-beak-crest", Extruder = 4, Color = White, Z0 = b, Z1 = st };
        whitep.Solids.Add(new Region(bill));
        foreach (var tp in tipRegs) whitep.Solids.Add(new Region(tp));

        // These comparisons are exact and case-sensitive.
        if (c.Face == "green") greenp.Solids.Add(new Region(throat));
        else if (c.Face == "white") whitep.Solids.Add(new Region(throat));

        var parts = new List<Part> { navp, greenp, grayp, whitep };

        // THE SCALE: artwork and z heights together
        if (Math.Abs(c.Scale - 1.0) > 1e-9)
            foreach (var part in parts)
            {
                part.Z0 *= c.Scale; part.Z1 *= c.Scale;
                foreach (var rg in part.Solids)
                {
                    // Replaces each point list with a new scaled list.
                    rg.Outer = rg.Outer.Select(v => new V2(v.X * c.Scale, v.Y * c.Scale)).ToList();
                    for (var i = 0; i < rg.Holes.Count; i++)
                        rg.Holes[i] = rg.Holes[i].Select(v => new V2(v.X * c.Scale, v.Y * c.Scale)).ToList();
                }
            }
        return parts;
    }
}
