using Cytaren.Core;
using Cytaren.Formats;
using Clipper2Lib;

namespace Cytaren.Ops;

/// <summary>
/// The settings for a suspended-text piece: the text, its font and size, the
/// donor project and output path, the colours and the frame built around it.
/// </summary>
public sealed class SuspendTextJob
{
    public string Text { get; set; } = "";
    public string Font { get; set; } = "Arial Black";
    public double HeightMm { get; set; } = 30;
    public double DepthMm { get; set; } = 10;
    public bool Bold { get; set; }
    public List<double> LayerHeights { get; set; } = [0.16, 0.20];
    /// <summary>Hole diameter (mm) of the frame's suspension eye. 0 / negative = off.</summary>
    public double FrameLoopMm { get; set; } = 0;
    public double Spacing { get; set; } = 2;
    public int Lines { get; set; } = 6;
    public bool Bar { get; set; } = true;
    public string OutputPath { get; set; } = "";
    /// <summary>Donor working .3mf (plate gcode + settings template).</summary>
    public string DonorPath { get; set; } = "";
    /// <summary>hex #RRGGBB / #RRGGBBAA.</summary>
    public string TextColor { get; set; } = "#FFFFFF";
    public string FrameColor { get; set; } = "#000000";

    // ---- the frame ------------------------------------------------------
    // The frame is a *built* plate around the text: by default a contour - the
    // text's plan shape offset outward `FrameGap`, the plate extending
    // `FrameWall` past that void, and nothing of the text in it.
    public string FrameShape { get; set; } = "contour";   // auto | ring | hexagon | square | contour
    public double FrameGap { get; set; } = 15;
    public double FrameWall { get; set; } = 5;
}
