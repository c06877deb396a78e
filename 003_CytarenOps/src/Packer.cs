using Cytaren.Core;

namespace Cytaren.Ops;

public class Packer
{
    private readonly JobSettings js;
    private readonly int BW, BD;
    private readonly int R;

    /// The tower's footprint in whole millimetres.
    private int TW => (int)Math.Ceiling(js.TowerW);
    private int TD => (int)Math.Ceiling(js.TowerD);

    /// Leftmost point a tower may stand at: the tower's minimum x less the
    /// inset, but never left of the usable area.
    private int TowerX0Min => (int)Math.Max(js.UsableX0, js.TowerMinX - js.TowerInsetMm);

    public Packer(JobSettings js)
    {
        this.js = js;
        BW = (int)Math.Ceiling(js.BedW);
        BD = (int)Math.Ceiling(js.BedD);
        // Each piece is padded by half the gap plus one cell, so two neighbours keep at least the
        // gap between them: a gap of 5 gives R 4.
        R = (int)Math.Ceiling(js.PieceGapMm / 2) + 1;
    }

    /// How many columns the plates are laid out in: the square root of
    /// their count, rounded up, and at least one.
    public static int ColumnCount(int count)
    {
        double root = Math.Sqrt(count);
        double nearest = Math.Round(root, MidpointRounding.AwayFromZero);
        // Rounds the square root up: 5 plates give 3 columns, 4 give 2, and 0 gives 1.
        return Math.Max(1, root > nearest ? (int)nearest + 1 : (int)nearest);
    }

    /// Packs every piece onto as few plates as it can. Returns each
    /// plate's tower spot, or null where none exists.
    public List<int[]> Pack(List<Piece> pieces, List<string> unplaced)
    {
        // Clears earlier results so Pack can run on the same pieces again. Masks are rebuilt
        // because SupportRoomCut is back to zero.
        foreach (Piece pc in pieces) { pc.Plate = -1; pc.Tx = pc.Ty = 0; pc.EdgeRoomCut = pc.SupportRoomCut = 0; pc.TowerTight = false; BuildMasks(pc); }
        // group first, then the biggest footprints first
        List<Piece> order = [.. pieces.OrderBy(p => p.Group).ThenByDescending(p => p.FootArea).ThenBy(p => p.Name)];
        List<bool[,]> plates = [];
        // Arrays hash by reference, so this set tracks plate instances. A plate that is replaced
        // must be swapped in the set as well.
        HashSet<bool[,]> tight = [];
        foreach (Piece pc in order)
        {
            if (pc.SizeZ > js.MaxHeight + 0.01) { unplaced.Add(pc.Name); continue; }
            bool done = false;
            for (int i = 0; i < plates.Count && !done; i++) done = TryPlace(plates[i], pc, i);
            if (!done)
            {
                bool[,] fresh = NewPlate();
                // A fresh plate is kept only if the piece lands on it.
                if (TryPlace(fresh, pc, plates.Count)) plates.Add(fresh);
                else if (PlaceTight(fresh, pc, plates.Count)) { plates.Add(fresh); if (pc.TowerTight) tight.Add(fresh); }
                else unplaced.Add(pc.Name);
            }
        }
        // With full project rules each plate is narrowed to its usable area.
        // A plate holding a single piece that prints with supports or a brim
        // gets that piece moved toward the middle of the usable area.
        if (js.FullProjectRules && (js.UsableX0 > 0 || js.UsableX1 < BW))
            for (int pi = 0; pi < plates.Count; pi++)
            {
                List<Piece> here = [.. pieces.Where(p => p.Plate == pi)];
                if (here.Count != 1) continue;
                if (!here[0].PrintsWithSupports && here[0].BrimMm <= 0) continue;
                // supports already took the room they need, and tight plates
                // were built around the tower as-is: leave either one alone
                if (here[0].SupportRoomCut > 0 || here[0].TowerTight) continue;
                bool wasTight = tight.Remove(plates[pi]);
                plates[pi] = CenterAlone(here[0], wasTight);
                if (wasTight) tight.Add(plates[pi]);
            }
        // Tight plates search for their tower under the same plain-post settings they were packed
        // with.
        List<int[]> towers = plates.Select(p => tight.Contains(p)
            ? WithPlainTower(() => FindTower(p, null, 0, 0)) : FindTower(p, null, 0, 0)).ToList();
        int cols = ColumnCount(plates.Count);
        foreach (Piece pc in pieces.Where(p => p.Plate >= 0))
        {
            int col = pc.Plate % cols, row = pc.Plate / cols;
            // Plates sit 1.2 bed sizes apart, with rows going toward negative y. With 3 columns,
            // plate 4 moves 1.2 bed widths right and 1.2 depths down. This must run after towers
            // and centring, which work in plate coordinates.
            pc.Tx += col * js.BedW * 1.2;
            pc.Ty += -row * js.BedD * 1.2;
        }
        return towers;
    }

    /// Squeeze a part onto a fresh plate that it doesn't fit normally, by
    /// cutting its edge room and its support room step by step, and at last
    /// by treating the tower as a plain post.
    private bool PlaceTight(bool[,] plate, Piece pc, int index)
    {
        int full = SupportRoom(pc, js);
        int step = Math.Max(1, full / 3);
        // Entry 0 keeps the uncut masks so a failed squeeze can put them back.
        Dictionary<int, List<Mask>> built = new() { [0] = pc.Masks };
        // how far the part's edge room may be cut, down to plain R
        int edge = Math.Max(0, LimitRoom(pc) - R);
        bool Try()
        {
            // e runs 0, 2, 4... and always ends on edge itself: edge 5 gives 0, 2, 4, 5. With edge
            // 0 only 0 is tried.
            for (int e = 0; e <= edge; e = e < edge ? Math.Min(edge, e + 2) : edge + 1)
            {
                pc.EdgeRoomCut = e;
                // wanted is how much support room is removed. With full 10 and step 3 it runs 0,
                // 3, 6, 9, then 10, so the last try always drops the support room entirely. With
                // full 0 only 0 is tried.
                for (int cut = full; cut > -step; cut -= step)
                {
                    int wanted = full - Math.Max(0, cut);
                    // Grow depends on SupportRoomCut, so masks must be rebuilt per cut. They are
                    // cached because every edge pass repeats the same cuts.
                    if (pc.SupportRoomCut != wanted)
                    {
                        pc.SupportRoomCut = wanted;
                        if (built.TryGetValue(wanted, out List<Mask>? masks)) pc.Masks = masks;
                        else { BuildMasks(pc); built[wanted] = pc.Masks; }
                    }
                    if (TryPlace(plate, pc, index)) return true;
                }
            }
            return false;
        }
        if (Try()) return true;
        // one more trick: shrink this plate's tower to a plain post, then do
        // the whole squeeze again. Only when the tower is actually bigger
        // than that.
        if ((js.TowerW > js.TowerSizeMm || js.TowerD > js.TowerSizeMm)
            && WithPlainTower(Try)) { pc.TowerTight = true; return true; }
        // On failure the piece is left with no cuts and its original masks.
        pc.EdgeRoomCut = 0;
        pc.SupportRoomCut = 0;
        pc.Masks = built[0];
        return false;
    }

    /// The clear room in millimetres a part printing with supports keeps
    /// around itself: the job's support room, or for large supports a share
    /// of the part's height capped at 40mm, whichever is more. Zero for
    /// anything that doesn't print with supports.
    public static int SupportRoom(Piece pc, JobSettings js)
    {
        if (!pc.PrintsWithSupports) return 0;
        // With a share of 0.2, a 150mm part gives 30 and a 250mm part gives 50, capped at 40.
        double standOff = pc.LargeSupports ? Math.Min(40.0, js.SupportRoomPerHeight * pc.SizeZ) : 0;
        return (int)Math.Ceiling(Math.Max(js.SupportRoomMm, standOff));
    }

    /// Runs the packing with the tower treated as a plain post, then puts
    /// the real tower size back.
    private T WithPlainTower<T>(Func<T> f)
    {
        // This mutates the shared settings. They are restored in finally, so an exception can't
        // leave the plain size in place.
        double r = js.TowerRoomMm, d = js.TowerRoomDepthMm;
        js.TowerRoomMm = Math.Min(js.TowerW, js.TowerSizeMm);
        js.TowerRoomDepthMm = Math.Min(js.TowerD, js.TowerSizeMm);
        try { return f(); }
        finally { js.TowerRoomMm = r; js.TowerRoomDepthMm = d; }
    }

    private int Grow(Piece pc) => R + Math.Max(0, SupportRoom(pc, js) - pc.SupportRoomCut);

    /// How much room a part wants from the edge of the usable area: its
    /// brim plus a millimetre, and with supports at least 15mm or its
    /// support room; never less than R.
    private int LimitRoom(Piece pc)
    {
        int room = R;
        if (pc.PrintsWithSupports) room = Math.Max(room, Math.Max(15, SupportRoom(pc, js)));
        return Math.Max(R, Math.Max((int)Math.Ceiling(pc.BrimMm) + 1, room));
    }

    /// How close a part may come to the edge of the usable area, less its
    /// edge-room cut. int.MaxValue when the whole bed is usable.
    public int LimitRoomLeft(Piece pc) => js.UsableX0 > 0 || js.UsableX1 < BW || js.UsableY0 > 0 || js.UsableY1 < BD
        ? Math.Max(R, LimitRoom(pc) - pc.EdgeRoomCut) : int.MaxValue;

    /// Does this part fit a plate all by itself?
    public bool FitsEmptyPlate(List<Mesh> meshes, double S)
    {
        Piece pc = new() { S = S };
        foreach (Mesh m in meshes) pc.Parts.Add(new OutPart { M = m });
        pc.UpdateBox();
        if (pc.SizeZ > js.MaxHeight) return false;
        BuildMasks(pc);
        return TryPlace(NewPlate(), pc, 0);
    }

    // ---------------- footprints ----------------

    public class Mask
    {
        public double Angle;
        public double QMinX, QMinY;
        public int W, H;
        public List<int[]>[] Runs;   // per quantized row: [x0,x1) runs
        public double[] Hull;        // convex hull of the footprint in mm (keep-out check)
    }

    public void BuildMasks(Piece pc)
    {
        double S = pc.S;
        double x0 = (pc.Mn[0] - pc.C[0]) * S, y0 = (pc.Mn[1] - pc.C[1]) * S;
        // The raster is 0.5mm, with two spare cells so vertices on the far edge still land inside.
        int W = (int)Math.Ceiling((pc.Mx[0] - pc.Mn[0]) * S / 0.5) + 2;
        int H = (int)Math.Ceiling((pc.Mx[1] - pc.Mn[1]) * S / 0.5) + 2;
        bool[,] m = new bool[W, H];
        // If any part is flagged printed, only printed parts make the footprint; otherwise every
        // part does.
        bool anyPrinted = pc.Parts.Any(p => p.Printed);
        foreach (OutPart part in pc.Parts)
        {
            if (anyPrinted && !part.Printed) continue;
            List<double> v = part.M.V; List<int> t = part.M.T;
            for (int q = 0; q < t.Count; q += 3)
            {
                double ax = ((v[3 * t[q]] - pc.C[0]) * S - x0) / 0.5, ay = ((v[3 * t[q] + 1] - pc.C[1]) * S - y0) / 0.5;
                double bx = ((v[3 * t[q + 1]] - pc.C[0]) * S - x0) / 0.5, by = ((v[3 * t[q + 1] + 1] - pc.C[1]) * S - y0) / 0.5;
                double cx = ((v[3 * t[q + 2]] - pc.C[0]) * S - x0) / 0.5, cy = ((v[3 * t[q + 2] + 1] - pc.C[1]) * S - y0) / 0.5;
                FillTri(m, ax, ay, bx, by, cx, cy);
            }
        }
        List<double[]> cells = [];
        // Each filled 0.5mm cell becomes its centre point in mm, relative to C. Rotations and the
        // 1mm masks start from these points.
        for (int i = 0; i < W; i++) for (int j = 0; j < H; j++) if (m[i, j]) cells.Add([x0 + (i + 0.5) * 0.5, y0 + (j + 0.5) * 0.5]);
        // floor area of the footprint, before any padding
        pc.FootArea = cells.Count * 0.5 * 0.5;
        pc.Masks = [];
        int gap = Grow(pc);
        // hull for the keep-out check, only when there are keep-outs
        double[]? hull = js.KeepOuts is { Count: > 0 } ? HullOf(cells) : null;
        // rotation step, kept between 1 and 90 degrees
        int step = Math.Max(1, Math.Min(90, js.RotationStepDeg));
        for (int angle = 0; angle < 360; angle += step)
        {
            double ang = angle * Math.PI / 180, ca = Math.Cos(ang), sa = Math.Sin(ang);
            double minx = 1e30, miny = 1e30, maxx = -1e30, maxy = -1e30;
            double[,] rot = new double[cells.Count, 2];
            for (int k = 0; k < cells.Count; k++)
            {
                double rx = cells[k][0] * ca - cells[k][1] * sa, ry = cells[k][0] * sa + cells[k][1] * ca;
                rot[k, 0] = rx; rot[k, 1] = ry;
                minx = Math.Min(minx, rx); miny = Math.Min(miny, ry); maxx = Math.Max(maxx, rx); maxy = Math.Max(maxy, ry);
            }
            // An empty footprint would keep the ±1e30 sentinels; collapsing them keeps the mask a
            // few cells wide.
            if (cells.Count == 0) { minx = maxx = miny = maxy = 0; }
            // Moving the minimum back by gap and adding gap again to the size leaves gap on every
            // side. The extra cell holds the floor of the far edge.
            minx -= gap; miny -= gap;
            int bw = (int)Math.Ceiling(maxx - minx) + gap + 1, bh = (int)Math.Ceiling(maxy - miny) + gap + 1;
            bool[,] b = new bool[bw, bh];
            for (int k = 0; k < cells.Count; k++) b[(int)(rot[k, 0] - minx), (int)(rot[k, 1] - miny)] = true;
            // dilate by square gap
            bool[,] col = new bool[bw, bh];
            // Two passes, across then down, make a square dilation: clearance reaches gap cells on
            // both axes at once, so diagonals get more than gap.
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) if (b[i, j]) for (int x = Math.Max(0, i - gap); x <= Math.Min(bw - 1, i + gap); x++) col[x, j] = true;
            bool[,] full = new bool[bw, bh];
            for (int i = 0; i < bw; i++) for (int j = 0; j < bh; j++) if (col[i, j]) for (int y = Math.Max(0, j - gap); y <= Math.Min(bh - 1, j + gap); y++) full[i, y] = true;
            Mask mk = new() { Angle = angle, QMinX = minx, QMinY = miny, W = bw, H = bh, Runs = new List<int[]>[bh] };
            if (hull != null)
            {
                mk.Hull = new double[hull.Length];
                for (int k = 0; k < hull.Length; k += 2)
                {
                    // The hull gets the same rotation and shift as the cells, so hull plus mask
                    // position is in plate millimetres.
                    mk.Hull[k] = hull[k] * ca - hull[k + 1] * sa - minx;
                    mk.Hull[k + 1] = hull[k] * sa + hull[k + 1] * ca - miny;
                }
            }
            for (int j = 0; j < bh; j++)
            {
                mk.Runs[j] = [];
                int i = 0;
                while (i < bw)
                {
                    while (i < bw && !full[i, j]) i++;
                    if (i >= bw) break;
                    int s = i;
                    while (i < bw && full[i, j]) i++;
                    mk.Runs[j].Add([s, i]);
                }
            }
            pc.Masks.Add(mk);
        }
    }

    public static double[] HullOf(IEnumerable<double[]> points)
    {
        List<double[]> p = points.OrderBy(q => q[0]).ThenBy(q => q[1]).ToList();
        if (p.Count < 3) return p.SelectMany(q => new[] { q[0], q[1] }).ToArray();
        List<double[]> stack = [];
        void Push(double[] q)
        {
            while (stack.Count >= 2)
            {
                double[] a = stack[^2], b = stack[^1];
                // Only strict left turns stay, so collinear and repeated points drop out and the
                // hull comes out counter-clockwise.
                if ((b[0] - a[0]) * (q[1] - a[1]) - (b[1] - a[1]) * (q[0] - a[0]) > 0) break;
                stack.RemoveAt(stack.Count - 1);
            }
            stack.Add(q);
        }
        foreach (double[] q in p) Push(q);
        // The upper chain may only pop its own points, never the lower chain.
        int lower = stack.Count + 1;
        for (int i = p.Count - 2; i >= 0; i--)
        {
            double[] q = p[i];
            while (stack.Count >= lower)
            {
                double[] a = stack[^2], b = stack[^1];
                if ((b[0] - a[0]) * (q[1] - a[1]) - (b[1] - a[1]) * (q[0] - a[0]) > 0) break;
                stack.RemoveAt(stack.Count - 1);
            }
            stack.Add(q);
        }
        // The last point repeats the first.
        stack.RemoveAt(stack.Count - 1);
        return stack.SelectMany(q => new[] { q[0], q[1] }).ToArray();
    }

    /// Does this convex hull (counter-clockwise, in mm), shifted by
    /// (ox, oy), overlap the box?
    public static bool HullHits(double[] hull, double ox, double oy, double[] box)
    {
        int n = hull.Length / 2;
        if (n == 0) return false;
        double hx0 = 1e30, hy0 = 1e30, hx1 = -1e30, hy1 = -1e30;
        for (int k = 0; k < n; k++)
        {
            double x = hull[2 * k] + ox, y = hull[2 * k + 1] + oy;
            hx0 = Math.Min(hx0, x); hx1 = Math.Max(hx1, x); hy0 = Math.Min(hy0, y); hy1 = Math.Max(hy1, y);
        }
        // Bounding boxes are compared first, with touching edges counting as no overlap. This also
        // covers the box's own axes.
        if (hx1 <= box[0] || hx0 >= box[2] || hy1 <= box[1] || hy0 >= box[3]) return false;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double off = hull[2 * j] + ox, offy = hull[2 * j + 1] + oy;
            double ex = hull[2 * i] + ox - off, ey = hull[2 * i + 1] + oy - offy;
            bool outside = true;
            foreach (double[] corner in new[] { new[] { box[0], box[1] }, new[] { box[2], box[1] }, new[] { box[2], box[3] }, new[] { box[0], box[3] } })
                if (ex * (corner[1] - offy) - ey * (corner[0] - off) > 0) { outside = false; break; }
            if (outside) return false;
        }
        return true;
    }

    private bool HullOnKeepOut(Mask m, int x, int y)
    {
        if (m.Hull == null) return false;
        // Hull is only built when keep-outs exist, so KeepOuts is set whenever this runs.
        foreach (double[] box in js.KeepOuts!)
        {
            if (box == null || box.Length < 4) continue;
            // Each keep-out is grown by 1mm on every side.
            if (HullHits(m.Hull, x, y, [box[0] - 1, box[1] - 1, box[2] + 1, box[3] + 1])) return true;
        }
        return false;
    }

    private static void FillTri(bool[,] g, double ax, double ay, double bx, double by, double cx, double cy)
    {
        int W = g.GetLength(0), H = g.GetLength(1);
        int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
        int maxX = Math.Min(W - 1, (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx))));
        int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
        int maxY = Math.Min(H - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy))));
        // The cell under vertex a is always set, so a sliver or zero-area triangle still leaves a
        // mark.
        g[Math.Min(W - 1, Math.Max(0, (int)ax)), Math.Min(H - 1, Math.Max(0, (int)ay))] = true;
        double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (Math.Abs(area) < 1e-12) return;
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                double px = x + 0.5, py = y + 0.5;
                double w0 = (bx - px) * (cy - py) - (cx - px) * (by - py);
                double w1 = (cx - px) * (ay - py) - (ax - px) * (cy - py);
                double w2 = (ax - px) * (by - py) - (bx - px) * (ay - py);
                // Either sign counts, so triangle winding doesn't matter. The test is at cell
                // centres.
                if ((w0 >= 0 && w1 >= 0 && w2 >= 0) || (w0 <= 0 && w1 <= 0 && w2 <= 0)) g[x, y] = true;
            }
    }

    // ---------------- placement ----------------

    /// An empty plate: everything outside the usable area and inside a
    /// keep-out zone is marked taken.
    private bool[,] NewPlate()
    {
        bool[,] g = new bool[BW, BD];
        for (int x = 0; x < BW; x++)
            for (int y = 0; y < BD; y++)
                if (x < js.UsableX0 || x >= js.UsableX1 || y < js.UsableY0 || y >= js.UsableY1) g[x, y] = true;
        if (js.KeepOuts != null)
            foreach (double[] box in js.KeepOuts)
            {
                if (box == null || box.Length < 4) continue;
                // Floor and ceil mark every cell a keep-out touches, even partly.
                for (int x = Math.Max(0, (int)Math.Floor(box[0])); x < Math.Min(BW, (int)Math.Ceiling(box[2])); x++)
                    for (int y = Math.Max(0, (int)Math.Floor(box[1])); y < Math.Min(BD, (int)Math.Ceiling(box[3])); y++) g[x, y] = true;
            }
        return g;
    }

    /// A plate's rows as prefix sums, so "is anything in this run?"
    /// comes back in constant time.
    private static int[,] Prefix(bool[,] plate)
    {
        int w = plate.GetLength(0), h = plate.GetLength(1);
        // Indexed [row, column], w+1 wide: cells [cs, ce) of row j hold p[j,ce] - p[j,cs] taken
        // cells.
        int[,] p = new int[h, w + 1];
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                p[j, i + 1] = p[j, i] + (plate[i, j] ? 1 : 0);
        return p;
    }

    /// Where a part's mask may stand (X/Y) and which columns and rows of
    /// the plate are checked against it (Cols/Rows).
    private struct Area { public int X0, X1, Y0, Y1, Cols0, Cols1, Rows0, Rows1; }

    private bool Clear(int[,] pre, Area area, Mask m, int x, int y)
    {
        // Only the usable window is tested, so padding that hangs past it doesn't block a spot.
        // AreaFor sets the distance to the edge instead.
        for (int j = Math.Max(0, area.Rows0 - y); j < Math.Min(m.H, area.Rows1 - y); j++)
            foreach (int[] run in m.Runs[j])
            {
                int cs = Math.Max(area.Cols0, x + run[0]), ce = Math.Min(area.Cols1, x + run[1]);
                if (cs < ce && pre[y + j, ce] - pre[y + j, cs] > 0) return false;
            }
        return !HullOnKeepOut(m, x, y);
    }

    private static void Mark(bool[,] plate, Mask m, int x, int y)
    {
        int w = plate.GetLength(0);
        int h = plate.GetLength(1);
        // Clipped to the plate, so padding past the bed is dropped.
        for (int j = Math.Max(0, -y); j < Math.Min(m.H, h - y); j++)
            foreach (int[] run in m.Runs[j])
                for (int i = Math.Max(0, x + run[0]); i < Math.Min(w, x + run[1]); i++) plate[i, y + j] = true;
    }

    /// Puts a plate's lone piece on a fresh plate, moved along x as near the
    /// middle of the usable area as it fits with a tower still seated.
    /// tightTower sizes that tower as a plain post.
    private bool[,] CenterAlone(Piece pc, bool tightTower)
    {
        Mask m = pc.Masks.First(q => q.Angle == pc.Angle);
        bool[,] plate = NewPlate();
        int W = plate.GetLength(0), H = plate.GetLength(1);
        // This recovers the mask origin from Tx/Ty, undoing what TryPlace stored.
        int px = (int)Math.Round(pc.Tx + m.QMinX), py = (int)Math.Round(pc.Ty + m.QMinY);
        Area area = AreaFor(pc, W, H);
        int[,] pre = Prefix(plate);
        // This is the mask's left edge when centred in the usable x range: usable 10..210 and
        // width 60 give 80.
        int wanted = (int)Math.Round((js.UsableX0 + js.UsableX1) / 2 - m.W / 2.0);
        bool Fits(int cx, int cy) => cx >= area.X0 && cx + m.W <= area.X1
            && Clear(pre, area, m, cx, cy) && (tightTower ? WithPlainTower(() => FindTower(plate, m, cx, cy)) : FindTower(plate, m, cx, cy)) != null;
        // Walks from the middle back toward the current spot in 2mm steps, so the first fit is the
        // one nearest the middle. The current spot itself is never retested; if nothing fits, the
        // piece stays there.
        for (int d = 0; d < Math.Abs(px - wanted); d += 2)
        {
            int cx = px > wanted ? wanted + d : wanted - d;
            if (Fits(cx, py)) { pc.Tx += cx - px; px = cx; break; }
        }
        Mark(plate, m, px, py);
        return plate;
    }

    /// Tries every angle of the piece and keeps the spot whose top edge is
    /// lowest, then whose right edge is leftmost; a spot only counts if the
    /// plate can still seat a tower. Marks the winner on the plate.
    private bool TryPlace(bool[,] plate, Piece pc, int plateIdx)
    {
        int W = plate.GetLength(0), H = plate.GetLength(1);
        int[,] pre = Prefix(plate);
        Mask? best = null;
        int bx = 0, by = 0;
        long bestKey = long.MaxValue;
        Area area = AreaFor(pc, W, H);
        foreach (Mask m in pc.Masks)
        {
            // With full project rules the size check is skipped, since padding may hang past the
            // bed.
            if (!js.FullProjectRules && (m.W > W || m.H > H)) continue;
            bool found = false;
            for (int by2 = area.Y0; by2 + m.H <= area.Y1 && !found; by2 += 2)
                for (int bx2 = area.X0; bx2 + m.W <= area.X1; bx2 += 2)
                    if (Clear(pre, area, m, bx2, by2))
                    {
                        // Top edge first, right edge second, packed into one number: top 120 and
                        // right 85 give 1200085. This holds while right edges stay under 10000mm.
                        long key = (long)(by2 + m.H) * 10000 + bx2 + m.W;
                        // Keys never fall in this scan order (rows upward, x rightward), so once a
                        // clear spot can't beat the best, nothing later for this mask can either.
                        if (key >= bestKey) { found = true; break; }
                        // A clear spot with no room left for a tower is passed over and the scan
                        // goes on.
                        if (FindTower(plate, m, bx2, by2) != null)
                        {
                            bestKey = key;
                            best = m; bx = bx2; by = by2; found = true;
                            break;
                        }
                    }
        }
        if (best == null) return false;
        Mark(plate, best, bx, by);
        pc.Plate = plateIdx;
        pc.Angle = best.Angle;
        // Mask coordinates are relative to C, so Tx/Ty say where C lands on the plate.
        pc.Tx = bx - best.QMinX;
        pc.Ty = by - best.QMinY;
        return true;
    }

    private Area AreaFor(Piece pc, int W, int H)
    {
        Area a = new() { X0 = 0, X1 = W, Y0 = 0, Y1 = H, Cols0 = 0, Cols1 = W, Rows0 = 0, Rows1 = H };
        if (!js.FullProjectRules) return a;
        int grow = Grow(pc), room = Math.Max(R, LimitRoom(pc) - pc.EdgeRoomCut);
        a.Cols0 = Math.Max(0, (int)Math.Ceiling(js.UsableX0));
        a.Cols1 = Math.Min(W, (int)Math.Floor(js.UsableX1));
        a.Rows0 = Math.Max(0, (int)Math.Ceiling(js.UsableY0));
        a.Rows1 = Math.Min(H, (int)Math.Floor(js.UsableY1));
        // The mask starts grow before the piece body, so the body ends up room inside a usable
        // edge, or R inside a bed edge. UsableX0 20, room 15, grow 4: X0 is 31 and the body starts
        // at 35.
        a.X0 = a.Cols0 + (a.Cols0 > 0 ? room : R) - grow;
        a.X1 = a.Cols1 - (a.Cols1 < BW ? room : R) + grow;
        a.Y0 = a.Rows0 + (a.Rows0 > 0 ? room : R) - grow;
        a.Y1 = a.Rows1 - (a.Rows1 < BD ? room : R) + grow;
        return a;
    }

    /// Looks for a free tower spot, from the back row of the usable area
    /// forward and from the chosen corner inward; the mask at (px, py)
    /// counts as taken. (-1, -1) when the job has no tower, null if the
    /// plate can't seat one.
    private int[]? FindTower(bool[,] plate, Mask? tm, int px, int py)
    {
        // The sentinel is non-null, so placements never fail for lack of a tower.
        if (!js.PrimeTower) return [-1, -1];
        int W = plate.GetLength(0), H = plate.GetLength(1);
        int[,] ps = new int[W + 1, H + 1];
        bool[,]? tmask = null;
        if (tm != null)
        {
            tmask = new bool[W, H];
            for (int j = Math.Max(0, -py); j < Math.Min(tm.H, H - py); j++)
                foreach (int[] run in tm.Runs[j])
                    for (int i = Math.Max(0, px + run[0]); i < Math.Min(W, px + run[1]); i++) tmask![i, py + j] = true;
        }
        for (int i = 0; i < W; i++)
            for (int j = 0; j < H; j++)
                ps[i + 1, j + 1] = ps[i, j + 1] + ps[i + 1, j] - ps[i, j] + ((plate[i, j] || (tmask != null && tmask[i, j])) ? 1 : 0);
        int sw = TW, sd = TD;
        int yBot = (int)js.UsableY1 - sd, xRight = (int)js.UsableX1 - sw;
        bool Free(int x, int y) => x >= 0 && y >= 0 && x + sw <= W && y + sd <= H
            && ps[x + sw, y + sd] - ps[x, y + sd] - ps[x + sw, y] + ps[x, y] == 0;
        bool leftFirst = js.TowerCorner == TowerCorner.BackLeft;
        // y counts down from the back edge, 2mm at a time.
        for (int y = yBot; y >= (int)js.UsableY0; y -= 2)
        {
            // near-corner candidates first, farthest-from-a-corner last
            if (leftFirst)
            {
                for (int x = TowerX0Min; x <= xRight; x += 2)
                    if (Free(x, y)) return [x, y];
            }
            else
            {
                for (int x = xRight; x >= TowerX0Min; x -= 2)
                    if (Free(x, y)) return [x, y];
            }
        }
        return null;
    }
}
