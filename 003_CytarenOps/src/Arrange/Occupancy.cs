using System.Numerics;

namespace Cytaren.Ops.Arrange;

/// <summary>
/// One bit per bed pixel. Plus, for every power-of-two window width, one bit per pixel meaning "something is
/// already there within that many pixels to the right". A candidate is then a few shifts and ors rather than a
/// pixel-by-pixel test.
/// </summary>
internal sealed class Occupancy
{
    /// <summary>Pixels along x, y.</summary>
    public readonly int W, H;
    /// <summary>64-bit words along a row.</summary>
    public readonly int RowWords;
    /// <summary>Words per stored row, padded.</summary>
    public readonly int Stride;
    /// <summary>Number of levels.</summary>
    public readonly int K;
    /// <summary>Level k bit x covers width 2^k.</summary>
    private readonly ulong[][] L;

    public Occupancy(int w, int h)
    {
        // A zero or negative size still gives a one-pixel plate, so every array has at least one
        // row and one word.
        W = Math.Max(1, w);
        H = Math.Max(1, h);
        // Words for W bits, rounded up: W = 100 gives 2.
        RowWords = (W + 63) >> 6;
        // Padding lets Update and OrShift read up to a row's width past any word without leaving
        // that row's storage. Padding words are never written, so they read as empty.
        Stride = RowWords * 2 + 1;
        // For W = 100 the loop ends at K = 7, giving level widths 1 to 64. The widest level is
        // never over W.
        K = 1;
        while ((1 << K) <= W) K++;                          // smallest power of two above the width
        L = new ulong[K][];
        for (int k = 0; k < K; k++) L[k] = new ulong[Stride * H];
    }

    private Occupancy(Occupancy o)
    {
        W = o.W; H = o.H; RowWords = o.RowWords; Stride = o.Stride; K = o.K;
        L = new ulong[K][];
        // Every level is copied, so stamping the clone leaves the source untouched.
        for (int k = 0; k < K; k++) L[k] = (ulong[])o.L[k].Clone();
    }

    public Occupancy Clone() => new(this);

    /// <summary>Whether the plate is occupied there; outside the plate it reads free.</summary>
    public bool Get(int x, int y)
    {
        if (x < 0 || y < 0 || x >= W || y >= H) return false;
        return (L[0][y * Stride + (x >> 6)] & (1UL << (x & 63))) != 0;
    }

    /// <summary>Sets or clears bits x0..x1 of one level-0 row, walking a word at a time.</summary>
    private static void SetBits(ulong[] a, int row, int x0, int x1, bool on)
    {
        int w0 = x0 >> 6, w1 = x1 >> 6;
        for (int w = w0; w <= w1; w++)
        {
            ulong m = ulong.MaxValue;
            // Both ends are inclusive: x0 = 3 and x1 = 5 in one word keep bits 3, 4 and 5.
            if (w == w0) m &= ulong.MaxValue << (x0 & 63);
            if (w == w1) m &= ulong.MaxValue >> (63 - (x1 & 63));
            if (on) a[row + w] |= m; else a[row + w] &= ~m;
        }
    }

    /// <summary>Fills a rectangle in one go.</summary>
    public void FillRect(int x0, int y0, int x1, int y1)
    {
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
        // Here x1 and y1 are exclusive, unlike in SetBits. A rectangle that is clipped away
        // entirely returns before Update.
        x1 = Math.Min(W, x1); y1 = Math.Min(H, y1);
        if (x0 >= x1 || y0 >= y1) return;
        for (int y = y0; y < y1; y++) SetBits(L[0], y * Stride, x0, x1 - 1, true);
        Update(y0, y1);
    }

    /// <summary>Puts down or lifts a mask at (q, r).</summary>
    public void Stamp(Mask m, int q, int r, bool on = true)
    {
        for (int j = 0; j < m.MH; j++)
        {
            int y = r + j;
            if (y < 0 || y >= H) continue;
            var rs = m.Rows[j];
            // Mask rows are (start, length) pairs. The part of a run that falls off the plate is
            // cut away, and the run is still stamped.
            for (int i = 0; i < rs.Length; i += 2)
            {
                int x0 = q + rs[i], x1 = x0 + rs[i + 1] - 1;
                if (x0 < 0) x0 = 0;
                if (x1 >= W) x1 = W - 1;
                if (x0 <= x1) SetBits(L[0], y * Stride, x0, x1, on);
            }
        }
        Update(Math.Max(0, r), Math.Min(H, r + m.MH));
    }

    /// <summary>Whether the mask at (q, r) would cross anything already stamped; what lies off the plate is not counted.</summary>
    public bool Hits(Mask m, int q, int r)
    {
        for (int j = 0; j < m.MH; j++)
        {
            int y = r + j;
            if (y < 0 || y >= H) continue;
            var rs = m.Rows[j];
            int b = y * Stride;
            for (int i = 0; i < rs.Length; i += 2)
            {
                int x0 = q + rs[i], x1 = x0 + rs[i + 1] - 1;
                if (x0 < 0) x0 = 0;
                if (x1 >= W) x1 = W - 1;
                for (int x = x0; x <= x1;)
                {
                    int w = x >> 6;
                    ulong v = L[0][b + w] >> (x & 63);
                    int take = Math.Min(64 - (x & 63), x1 - x + 1);
                    // Shift counts on ulong wrap modulo 64, so 1UL << 64 is 1. A full 64-bit take
                    // has to skip this mask, or v would become zero.
                    if (take < 64) v &= (1UL << take) - 1;
                    if (v != 0) return true;
                    x += take;
                }
            }
        }
        return false;
    }

    /// <summary>Rebuilds the derived levels over rows y0..y1-1, combining the level below with itself shifted by half the width.</summary>
    private void Update(int y0, int y1)
    {
        for (int y = y0; y < y1; y++)
        {
            int b = y * Stride;
            // Levels are rebuilt upward because level k reads level k-1 of the same row. That
            // level must already be current. Level k bit x ends up as the or of level-0 bits x to
            // x + 2^k - 1.
            for (int k = 1; k < K; k++)
            {
                var lo = L[k - 1]; var hi = L[k];
                int off = 1 << (k - 1), wo = off >> 6, bo = off & 63;
                for (int w = 0; w < RowWords; w++)
                {
                    ulong sh = lo[b + w + wo] >> bo;
                    // The second word is needed only for a partial shift. With bo = 0 the shift
                    // would be by 64, which acts as 0 and would or in the word unshifted.
                    if (bo != 0) sh |= lo[b + w + wo + 1] << (64 - bo);
                    hi[b + w] = lo[b + w] | sh;
                }
            }
        }
    }

    /// <summary>
    /// dst |= forbidden cells for a mask at row r, for words wLo..wHi: each run of the mask is covered by at most
    /// two windows of the largest power-of-two width not above its length.
    /// </summary>
    public void Forbidden(Mask m, int r, int wLo, int wHi, ulong[] dst)
    {
        // dst is shared scratch, so it is cleared first. The result is then ored together over
        // every row of the mask.
        for (int w = wLo; w <= wHi; w++) dst[w] = 0;
        for (int j = 0; j < m.MH; j++)
        {
            int y = r + j;
            if (y < 0 || y >= H) continue;
            int b = y * Stride;
            var rs = m.Rows[j];
            for (int i = 0; i < rs.Length; i += 2)
            {
                // A run at offset s of length full forbids column q if anything lies in q + s to q
                // + s + full - 1. For full = 10, k = 3: windows of 8 at s and at s + 2 together
                // cover exactly those ten pixels.
                int s = rs[i], full = rs[i + 1];
                int k = BitOperations.Log2((uint)full);
                if (k >= K) k = K - 1;
                var lv = L[k];
                OrShift(lv, b, s, wLo, wHi, dst);
                int part = 1 << k;
                if (full != part) OrShift(lv, b, s + full - part, wLo, wHi, dst);  // the tail of the run
            }
        }
    }

    private void OrShift(ulong[] lv, int b, int s, int wLo, int wHi, ulong[] dst)
    {
        // Column q of dst takes bit q + s of the level. Reads beyond the row's storage are
        // dropped, so those columns count as free.
        int wo = s >> 6, bo = s & 63;
        int last = b + Stride - 1;  // the last word of this row's storage
        if (bo == 0)
        {
            for (int w = wLo; w <= wHi; w++) { int i = b + w + wo; if (i <= last) dst[w] |= lv[i]; }
            return;
        }
        for (int w = wLo; w <= wHi; w++)
        {
            int i = b + w + wo;
            if (i > last) break;
            ulong v = lv[i] >> bo;
            if (i + 1 <= last) v |= lv[i + 1] << (64 - bo);
            dst[w] |= v;
        }
    }

    /// <summary>
    /// The first position where the mask fits, scanning rows from one end and, within a row, columns from one end;
    /// rStop ends the row scan early.
    /// </summary>
    public bool FindFirst(Mask m, int qLo, int qHi, int rLo, int rHi,
                          bool rowsUp, bool colsUp, int rStop, ulong[] scratch, out int q, out int r)
    {
        q = r = 0;
        // Unlike Hits, the search keeps the whole mask on the plate, so the highest column is W -
        // MW.
        qLo = Math.Max(qLo, 0); qHi = Math.Min(qHi, W - m.MW);
        rLo = Math.Max(rLo, 0); rHi = Math.Min(rHi, H - m.MH);
        if (qLo > qHi || rLo > rHi) return false;
        int w0 = qLo >> 6, w1 = qHi >> 6;
        int step = rowsUp ? 1 : -1;
        // rStop clips the scan on the side it moves toward. Rows beyond it are never tried.
        int start = rowsUp ? rLo : rHi, stop = rowsUp ? Math.Min(rHi, rStop) : Math.Max(rLo, rStop);
        for (int rr = start; rowsUp ? rr <= stop : rr >= stop; rr += step)
        {
            // scratch must hold at least qHi / 64 + 1 words. The first row with any free bit gives
            // the answer.
            Forbidden(m, rr, w0, w1, scratch);
            int c = colsUp ? FirstZero(scratch, qLo, qHi) : LastZero(scratch, qLo, qHi);
            if (c >= 0) { q = c; r = rr; return true; }
        }
        return false;
    }

    /// <summary>The position with the first column where the mask fits over all rows; qStop caps the columns searched.</summary>
    public bool FindColumnFirst(Mask m, int qLo, int qHi, int rLo, int rHi, bool colsUp, bool rowsUp,
                                int qStop, ulong[] scratch, out int q, out int r)
    {
        q = r = 0;
        qLo = Math.Max(qLo, 0); qHi = Math.Min(qHi, W - m.MW);
        rLo = Math.Max(rLo, 0); rHi = Math.Min(rHi, H - m.MH);
        if (colsUp) qHi = Math.Min(qHi, qStop); else qLo = Math.Max(qLo, qStop);
        if (qLo > qHi || rLo > rHi) return false;
        bool have = false;
        int bestQ = 0, bestR = 0;
        int rStart = rowsUp ? rLo : rHi, rEnd = rowsUp ? rHi : rLo, step = rowsUp ? 1 : -1;
        for (int rr = rStart; rowsUp ? rr <= rEnd : rr >= rEnd; rr += step)
        {
            int qa = qLo, qb = qHi;
            // Once a fit is known, later rows search only strictly better columns. A tie keeps the
            // row found first, and an empty range ends the scan.
            if (have) { if (colsUp) qb = bestQ - 1; else qa = bestQ + 1; }
            if (qa > qb) break;
            Forbidden(m, rr, qa >> 6, qb >> 6, scratch);
            int c = colsUp ? FirstZero(scratch, qa, qb) : LastZero(scratch, qa, qb);
            if (c >= 0) { have = true; bestQ = c; bestR = rr; }
        }
        q = bestQ; r = bestR;
        return have;
    }

    /// <summary>
    /// The position within (q0,r0) +- radius where the mask fits that is nearest to (q0,r0) by squared distance;
    /// false when nothing fits there at all. Rows are visited by distance from r0, and the search stops once the
    /// row distance alone is no better than the best so far.
    /// </summary>
    public bool FindNearest(Mask m, int qLo, int qHi, int rLo, int rHi, int q0, int r0, int radius,
                            ulong[] scratch, out int q, out int r)
    {
        q = r = 0;
        // The window is a square around (q0, r0), so a fit near a corner can lie farther away than
        // radius.
        qLo = Math.Max(Math.Max(qLo, 0), q0 - radius); qHi = Math.Min(Math.Min(qHi, W - m.MW), q0 + radius);
        rLo = Math.Max(Math.Max(rLo, 0), r0 - radius); rHi = Math.Min(Math.Min(rHi, H - m.MH), r0 + radius);
        if (qLo > qHi || rLo > rHi) return false;
        int w0 = qLo >> 6, w1 = qHi >> 6;
        long best = long.MaxValue;
        for (int ring = 0; ring <= radius; ring++)
        {
            // Every later row is at least ring^2 away. With a best of 5 found at ring 1, ring 2 is
            // still tried (4 < 5) and ring 3 stops (9 >= 5).
            if ((long)ring * ring >= best) break;
            for (int side = 0; side < (ring == 0 ? 1 : 2); side++)
            {
                int rr = side == 0 ? r0 - ring : r0 + ring;
                if (rr < rLo || rr > rHi) continue;
                Forbidden(m, rr, w0, w1, scratch);
                // Within one row, only the nearest free column at or left of q0 and the one at or
                // right of q0 can win.
                int near = q0 < qLo ? -1 : LastZero(scratch, qLo, Math.Min(q0, qHi));
                int far = q0 > qHi ? -1 : FirstZero(scratch, Math.Max(q0, qLo), qHi);
                if (q0 < qLo) far = FirstZero(scratch, qLo, qHi);
                if (q0 > qHi) near = LastZero(scratch, qLo, qHi);
                int[] cs = { near, far };
                for (int t = 0; t < cs.Length; t++)
                {
                    int c = cs[t];
                    if (c < 0) continue;
                    long d = (long)(c - q0) * (c - q0) + (long)ring * ring;
                    // Strict less-than keeps the first of equal distances: the row above r0 before
                    // the row below, and the left column before the right.
                    if (d < best) { best = d; q = c; r = rr; }
                }
            }
        }
        return best != long.MaxValue;
    }

    private static int FirstZero(ulong[] a, int lo, int hi)
    {
        int w0 = lo >> 6, w1 = hi >> 6;
        for (int w = w0; w <= w1; w++)
        {
            ulong v = ~a[w];
            if (w == w0) v &= ulong.MaxValue << (lo & 63);
            if (w == w1) v &= ulong.MaxValue >> (63 - (hi & 63));
            // A zero bit marks an allowed column. lo and hi are inclusive, and -1 means none was
            // found.
            if (v != 0) return (w << 6) + BitOperations.TrailingZeroCount(v);
        }
        return -1;
    }

    private static int LastZero(ulong[] a, int lo, int hi)
    {
        int w0 = lo >> 6, w1 = hi >> 6;
        for (int w = w1; w >= w0; w--)
        {
            ulong v = ~a[w];
            if (w == w0) v &= ulong.MaxValue << (lo & 63);
            if (w == w1) v &= ulong.MaxValue >> (63 - (hi & 63));
            // 63 minus the leading zeros is the highest set bit, which is the rightmost allowed
            // column.
            if (v != 0) return (w << 6) + 63 - BitOperations.LeadingZeroCount(v);
        }
        return -1;
    }
}
