/*
 * holds the inputs of one quote: file paths, slicer executable, copies, default and per-material
 * or per-slot filament prices, hourly, setup and per-plate charges, markup, currency and customer.
 */
using Cytaren.Formats;

namespace Cytaren.Ops;

public sealed class QuoteJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string BambuPath { get; set; } = BambuStudio.Exe;
    public int Copies { get; set; } = 1;
    public double PricePerKg { get; set; } = 100;
    public Dictionary<string, double> MaterialPrices { get; set; } = new() { ["ASA"] = 180, ["ABS"] = 180, ["PC"] = 180 };
    public Dictionary<int, double> SlotPrices { get; set; } = new();
    public double PerHour { get; set; } = 3;
    public double Setup { get; set; } = 5;
    public double PerPlate { get; set; }
    public double Markup { get; set; }
    public string Currency { get; set; } = "$";
    public string Customer { get; set; } = "";
}
