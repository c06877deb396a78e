/*
 * Stores each item's box and lists its id in every cell the box covers, keyed by the cell's packed
 * coordinates. Query visits the cells under the query box and uses a stamp per id to skip repeats
 * without clearing. It keeps items whose boxes overlap the query, touching included, and returns a
 * new list.
 */
namespace Cytaren.Core;

/// <summary>
/// A uniform 2D bucket grid of items with boxes. Query returns each item whose box meets the
/// query box once.
/// </summary>
public sealed class Grid2<T>
{
    readonly double cell;
    readonly Dictionary<long, List<int>> cells = new();
    readonly List<double[]> boxes = new();
    int[] seen = Array.Empty<int>();
    int stamp;

    public readonly List<T> Items = new();

    public Grid2(double cellSize) { cell = cellSize; }

    /// <summary>
    /// i fills the high 32 bits and j the low 32, so each pair of int-range cell indices gets its
    /// own key; Key(1, -1) is 0x1FFFFFFFF.
    /// </summary>
    static long Key(long i, long j) => (i << 32) ^ (j & 0xFFFFFFFFL);

    public void Add(T item, double x0, double y0, double x1, double y1)
    {
        int id = Items.Count;
        Items.Add(item);
        boxes.Add(new[] { x0, y0, x1, y1 });
        // Floor sends negative coordinates to negative cells: x = -0.5 with cell size 1 lands in
        // cell -1.
        long i0 = (long)Math.Floor(x0 / cell), i1 = (long)Math.Floor(x1 / cell);
        long j0 = (long)Math.Floor(y0 / cell), j1 = (long)Math.Floor(y1 / cell);
        for (long i = i0; i <= i1; i++)
            for (long j = j0; j <= j1; j++)
            {
                if (!cells.TryGetValue(Key(i, j), out var l)) cells[Key(i, j)] = l = new List<int>();
                l.Add(id);
            }
    }

    public IEnumerable<T> Query(double x0, double y0, double x1, double y1)
    {
        // The array is replaced with a zeroed one once items outgrow it, so stamps can restart
        // from 0.
        if (seen.Length < Items.Count) { seen = new int[Items.Count]; stamp = 0; }
        int s = ++stamp;
        var found = new List<T>();
        long i0 = (long)Math.Floor(x0 / cell), i1 = (long)Math.Floor(x1 / cell);
        long j0 = (long)Math.Floor(y0 / cell), j1 = (long)Math.Floor(y1 / cell);
        for (long i = i0; i <= i1; i++)
            for (long j = j0; j <= j1; j++)
            {
                if (!cells.TryGetValue(Key(i, j), out var l)) continue;
                foreach (int id in l)
                {
                    if (seen[id] == s) continue;
                    seen[id] = s;
                    var b = boxes[id];
                    if (b[0] <= x1 && b[2] >= x0 && b[1] <= y1 && b[3] >= y0) found.Add(Items[id]);
                }
            }
        return found;
    }
}
