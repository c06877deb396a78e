/*
 * Two plain data holders with no behaviour: CharmJob carries the settings of a job, each with a
 * default value, and CharmRun gathers what the job produced: counts, output paths, the smallest
 * gap and warnings.
 */
using System;
using System.Collections.Generic;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public sealed class CharmJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string DonorPath { get; set; } = "";
    public double SizeMm { get; set; } = 40;
    public int StrandLinks { get; set; } = 7;
    public double LoopMm { get; set; } = 40;
    public double LinkScale { get; set; } = 0.75;
    public List<string> Names { get; set; } = new();
    public string Font { get; set; } = "Arial Black";
    public string ChainColor { get; set; } = "#B0B5BC";
    public string TextColor { get; set; } = "#FFFFFF";
    public bool Loop { get; set; }
    public string Object { get; set; } = "";
}

public sealed class CharmRun
{
    public int Charms, Links;
    public List<string> Outputs = new();
    /// <summary>
    /// Starts at double.MaxValue, so it keeps that value until a smaller gap is stored.
    /// </summary>
    public double TightestGap = double.MaxValue;
    public List<string> Warnings = new();
}
