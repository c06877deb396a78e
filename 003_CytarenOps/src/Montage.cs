/*
 * Joins image files into one labelled PNG grid; the arguments are the output path, the column
 * count, then each tile written as path|label.
 */
namespace Cytaren.Ops;

using System.Drawing;

public static class Montage
{
    public static int Run(string[] a)
    {
        int cols = int.Parse(a[2]);
        var tiles = new List<Bitmap>();
        var labels = new List<string>();
        foreach (var spec in a.Skip(3))
        {
            // "a.png|front" gives tile a.png labelled front; a spec without a bar gets an empty
            // label.
            var parts = spec.Split('|');
            tiles.Add(new Bitmap(parts[0]));
            labels.Add(parts.Length > 1 ? parts[1] : "");
        }
        using var grid = Cytaren.Core.SurfaceRaster.Grid(tiles, labels, cols);
        grid.Save(a[1], System.Drawing.Imaging.ImageFormat.Png);
        Log.Write($"wrote {a[1]} ({grid.Width}x{grid.Height})");
        return 0;
    }
}
