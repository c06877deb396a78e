/*
 * Two plain data holders: SpeckJob carries input and output paths, an area threshold in mm2
 * (default 2.0) and a dry-run flag, and SpeckRun collects counts, area, per-colour tallies, purge
 * text and warnings.
 */
using System.Buffers;
using System.IO.Compression;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public sealed class SpeckJob {
	public string InputPath { get; set; } = "";
	public string OutputPath { get; set; } = "";
	public double UnderMm2 { get; set; } = 2.0;
	public bool DryRun { get; set; }
}

public sealed class SpeckRun {
	public string? OutputPath;
	public int Specks;
	public int Triangles;
	public double AreaMm2;
	public Dictionary<int, int> ByColor = [];
	public string? PurgeBefore, PurgeAfter;
	public List<string> Warnings = [];
}
