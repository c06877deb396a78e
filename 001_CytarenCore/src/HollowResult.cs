/*
 * Plain holders for what a hollowing run reads and what it reports: the shell mesh, cavity,
 * removed volume, holes cut and warnings.
 */
using System.Collections.Generic;

namespace Cytaren.Core;

public sealed class HollowResult
{
    public Mesh Mesh;
    public double RemovedCm3;
    public double WallMm;
    public int DrainHoles;
    public double VoxelMm;
    public Mesh Cavity;
    public bool LedHole;
    public bool OpenBottom;
    public bool Drilled;
    public List<string> Warnings = new();
}

public sealed class HollowOptions
{
    public double WallMm = 2.0;
    public int DrainHoles;
    public double DrainDiaMm = 4.0;
    /// <summary>
    /// Zero or less lets the run choose the voxel size itself.
    /// </summary>
    public double VoxelMm;
    public double LedHoleDiaMm;
    public double[] LedAt;
    public bool OpenBottom;
    public bool SelfSupporting;
}
