/*
 * A fixed catalogue of printer build volumes held in the static array All. Each preset gives the
 * bed width, depth and height, the X/Y range a print may use, an optional first-tower clearance
 * and rectangular keep-out zones near the bed; ToString yields the preset's name.
 */
namespace Cytaren.Ops;

/// <summary>
/// Printer build volumes, with the keep-out zones near the bed where a printer has them.
/// </summary>
public class PrinterPreset
{
    public string Name;
    public double BedW, BedD, H;
    /// <summary>
    /// Usable range on the bed, which can be narrower than it: the dual-nozzle H2C / H2D preset
    /// allows X only from 25 to 325 on a 350-wide bed.
    /// </summary>
    public double X0, X1, Y0, Y1;
    public double TowerMinX;               // suggested (not enforced) first-tower clearance, 0 = none
    /// <summary>
    /// Each zone is four numbers {xLo, yLo, xHi, yHi}; the empty default means a preset has no
    /// zones.
    /// </summary>
    public double[][] KeepOuts = Array.Empty<double[]>();   // {xLo,yLo,xHi,yHi} near-bed zones

    /// <summary>
    /// One zone spanning X 240 to 300 and Y 0 to 8. Four presets hold this same array instance, so
    /// changing its contents changes all four.
    /// </summary>
    static readonly double[][] H2LoadLine =
        { new[] { 240.0, 0, 300, 8 } };

    public static readonly PrinterPreset[] All =
    {
        new() { Name = "Bambu Lab H2C / H2D (both nozzles)", BedW = 350, BedD = 320, H = 320,
                X0 = 25, X1 = 325, Y0 = 0,  Y1 = 320, TowerMinX = 40, KeepOuts = H2LoadLine },
        new() { Name = "Bambu Lab H2C / H2D (single nozzle)", BedW = 350, BedD = 320, H = 325,
                X0 = 0,  X1 = 350, Y0 = 0,  Y1 = 320, TowerMinX = 40, KeepOuts = H2LoadLine },
        new() { Name = "Bambu Lab H2S", BedW = 340, BedD = 320, H = 340,
                X0 = 0,  X1 = 340, Y0 = 0,  Y1 = 320, KeepOuts = H2LoadLine },
        new() { Name = "Bambu Lab H3C", BedW = 330, BedD = 320, H = 325,
                X0 = 0,  X1 = 330, Y0 = 0,  Y1 = 320, TowerMinX = 40, KeepOuts = H2LoadLine },
        new() { Name = "Bambu Lab A2L", BedW = 330, BedD = 320, H = 325,
                X0 = 0,  X1 = 330, Y0 = 0,  Y1 = 320 },
        new() { Name = "Bambu Lab X1 / P1 / P2S / A1", BedW = 256, BedD = 256, H = 256,
                X0 = 0,  X1 = 256, Y0 = 0,  Y1 = 256, KeepOuts = new[] { new double[] { 0, 0, 18, 28 } } },
        new() { Name = "Bambu Lab X2D (both nozzles)", BedW = 256, BedD = 256, H = 256,
                X0 = 20.5, X1 = 256, Y0 = 0, Y1 = 256 },
        new() { Name = "Bambu Lab A1 mini", BedW = 180, BedD = 180, H = 180,
                X0 = 0,  X1 = 180, Y0 = 0,  Y1 = 180 },
        new() { Name = "Prusa CORE One", BedW = 250, BedD = 220, H = 270,
                X0 = 0,  X1 = 250, Y0 = 0,  Y1 = 220 },
        new() { Name = "Prusa MK4S", BedW = 250, BedD = 210, H = 220,
                X0 = 0,  X1 = 250, Y0 = 0,  Y1 = 210 },
        new() { Name = "Prusa XL", BedW = 360, BedD = 360, H = 360,
                X0 = 0,  X1 = 360, Y0 = 0,  Y1 = 360 },
        new() { Name = "Creality K1 Max", BedW = 300, BedD = 300, H = 300,
                X0 = 0,  X1 = 300, Y0 = 0,  Y1 = 300 },
    };

    /// <summary>
    /// Anything that shows a preset as text shows its Name.
    /// </summary>
    public override string ToString() => Name;
}
