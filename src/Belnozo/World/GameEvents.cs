/*
 * Defines three immutable value records with positional fields and value equality, grouping cloud
 * sizes as integer cell and voxel counts, float min/max bounds, and float plan limits.
 */
namespace Belnozo.World;

public readonly record struct CloudBox(
    int CellX, int CellZ, int LengthCells, int CellVoxels,
    int ShiftVoxels, int BaseVoxels, int ThicknessVoxels);

public readonly record struct CloudExtent(
    float MinX, float MinY, float MinZ,
    float MaxX, float MaxY, float MaxZ);

public readonly record struct CloudPlan(
    int FineCellVoxels,
    int CoarsestCellVoxels,
    int FineReachVoxels,
    int ReachVoxels,
    int Rings,
    float FadeFarVoxels,
    float SquashStartVoxels,
    float SquashLimitVoxels,
    float MaxCoverage);
