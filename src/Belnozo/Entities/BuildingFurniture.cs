using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Standing furniture of saved building designs, rebuilt from the design database around a
/// position. The list is re-derived only when the position moves far enough, the world's feature
/// plan changes, or the open/hidden cell sets change; otherwise the same list comes back. A
/// structure's own InteriorFurniture is used when present, the design's furniture otherwise.
/// </summary>
public sealed class BuildingFurniture
{
    private readonly VoxelWorld _world;
    private readonly BuildingDatabase _designs;
    private const int Reach = 160;
    private readonly List<WorldFeature> _scratch = new();
    private List<(string Asset, Vector3 Position, bool Surface, int Rotation)> _props = new();
    /// <summary>
    /// Starting at float.MaxValue makes the first distance check fail, so the first call to Near
    /// always rebuilds. A plan version of -1 does the same.
    /// </summary>
    private Vector3 _builtAt = new(float.MaxValue, 0, float.MaxValue);
    private int _plannedVersion = -1;
    private int _openCellsSeen = -1;
    private int _hiddenCellsSeen = -1;
    public BuildingFurniture(VoxelWorld world, BuildingDatabase designs)
    {
        _world = world;
        _designs = designs;
    }

    /// <summary>Floor Y of a storey.</summary>
    public static int BaseYFor(BuildingBlueprint design, bool upper) => upper ? design.WallHeight + 2 : 1;
    /// <summary>A piece's cell-space foot: the storey floor plus its height lift, floored at 0.</summary>
    public static int StandY(BuildingBlueprint design, BuildingFurnitureItem item)
        => BaseYFor(design, item.Upper) + Math.Max(0, item.Y);

    /// <summary>
    /// A hanging fitting's mount derived from the current wall height of its storey. Only
    /// HangsFromCeiling assets with cells are moved; everything else keeps its MountCells.
    /// </summary>
    public static int MountFor(AssetBlueprint asset, BuildingBlueprint design, bool upper)
    {
        if (!asset.HangsFromCeiling || asset.Cells.Count == 0) return asset.MountCells;
        int wallTop = upper ? design.UpperWallHeight : design.WallHeight;
        int mountTop = asset.Cells.Max(c => c.Y) + 1;
        // Mounts are in subcells, four per cell. With wallTop 3 (12 subcells) and a top asset cell
        // at Y 2 (mountTop 3), the mount is max(MountCells, 9), so the fitting's top touches the
        // ceiling.
        return Math.Max(asset.MountCells, wallTop * 4 - mountTop);
    }

    /// <summary>
    /// How far a hanging piece's DRAW sits above its COLLISION seat, in world units:
    /// zero for floor pieces and flush-mounted fittings.
    /// </summary>
    public static float DrawLift(AssetBlueprint asset, BuildingBlueprint design, bool upper)
        => (MountFor(asset, design, upper) - asset.MountCells) * 0.25f;

    /// <summary>
    /// The cells a standing piece blocks, in cell space, in the building's own frame: cells in
    /// which at least 16 of the piece's subcells carry geometry. A walked-over piece claims nothing.
    /// </summary>
    public static IEnumerable<(int X, int Y, int Z)> ClipFor(BuildingBlueprint design, BuildingFurnitureItem item)
    {
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(item.AssetId);
        if (asset == null || BuildingDesign.WalkedOver(asset)) yield break;
        int standY = StandY(design, item);
        int mount = MountFor(asset, design, item.Upper);
        var (publishX, publishZ) = BuildingExport.PublishOffset(design);
        var votes = new Dictionary<(int, int, int), int>(); // grid cell → subcell vote tally
        foreach (var (rx, ry, rz, block) in BuildingDesign.FurnitureCells(asset, item.Rotation))
        {
            // Subcell offsets become grid cells by dividing by 4. The mount is added before the
            // division, so a hanging piece's cells rise with it.
            var grid = (item.X - publishX + rx / 4, standY + (ry + mount) / 4, item.Z - publishZ + rz / 4);
            votes.TryGetValue(grid, out int v);
            votes[grid] = v + 1;
        }
        foreach (var (grid, votesIn) in votes)
            if (votesIn >= 16) yield return grid; // at least 16 subcells carry geometry
    }

    /// <summary>
    /// The cells holding at least one emissive voxel of a piece, placed like ClipFor
    /// (stand height plus mount).
    /// </summary>
    public static IEnumerable<(int X, int Y, int Z)> GlowFor(BuildingBlueprint design, BuildingFurnitureItem item)
    {
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(item.AssetId);
        if (asset == null) yield break;
        int standY = StandY(design, item);
        int mount = MountFor(asset, design, item.Upper);
        var (publishX, publishZ) = BuildingExport.PublishOffset(design);
        var seen = new HashSet<(int, int, int)>();
        foreach (var (rx, ry, rz, block) in BuildingDesign.FurnitureCells(asset, item.Rotation))
        {
            // Only voxels that emit light count.
            if (Blocks.Emission(block) <= 0) continue;
            // The set removes duplicates, so a cell with many emissive voxels is returned once.
            seen.Add((item.X - publishX + rx / 4, standY + (ry + mount) / 4, item.Z - publishZ + rz / 4));
        }
        foreach (var cell in seen) yield return cell;
    }

    /// <summary>
    /// Designs keyed by their source name, case-insensitive; the first design per source wins.
    /// </summary>
    private Dictionary<string, BuildingBlueprint> BySource()
    {
        var map = new Dictionary<string, BuildingBlueprint>(StringComparer.OrdinalIgnoreCase);
        foreach (var design in _designs.All)
            if (!string.IsNullOrEmpty(design.Source)) map.TryAdd(design.Source!, design);
        return map;
    }

    // Standing props are rebuilt only when the position moves 24 units or more, the plan version
    // changes, or the open/hidden cell counts change; otherwise the last set is returned.
    public IReadOnlyList<(string Asset, Vector3 Position, bool Surface, int Rotation)> Near(
        Vector3 position, IReadOnlySet<(int, int)>? openCells = null, IReadOnlySet<(int, int)>? hiddenCells = null)
    {
        int openCount = openCells?.Count ?? 0, hiddenCount = hiddenCells?.Count ?? 0;   // anchored map edits can reveal or hide pieces in place
        float dx = position.X - _builtAt.X, dz = position.Z - _builtAt.Z;
        int version = _world.Generator.Features.Version;
        // The open and hidden sets are compared by count only. Swapping one set for a different
        // set of the same size keeps the cached list.
        if (dx * dx + dz * dz < 24 * 24 && openCount == _openCellsSeen && hiddenCount == _hiddenCellsSeen
            && version == _plannedVersion)
            return _props;

        // The cache keys are recorded before the rebuild, so the next call compares against this
        // position, version and set counts.
        _builtAt = position;
        _plannedVersion = version;
        _openCellsSeen = openCount; _hiddenCellsSeen = hiddenCount;
        var sources = BySource();
        var pieces = new List<(string, Vector3, bool, int)>();
        // With no named designs, nothing can match, so the feature query is skipped and an empty
        // list is cached.
        if (sources.Count == 0) { _props = pieces; return _props; }
        int cx = (int)position.X, cz = (int)position.Z;
        // The query square is 2 × Reach = 320 units per side, centred on the truncated position.
        _world.Generator.Features.Collect(new RectI(cx - Reach, cz - Reach, cx + Reach, cz + Reach), _scratch);
        foreach (var building in _scratch.OfType<StructureFeature>())
        {
            if (!sources.TryGetValue(building.Name, out var design)) continue;
            // A non-null InteriorFurniture replaces the design's furniture entirely, even when it
            // is empty.
            var items = building.InteriorFurniture ?? design.Furniture;
            var (offsetX, offsetZ) = BuildingExport.PublishOffset(design);
            foreach (var item in items)
            {
                var piece = BuildingDesign.ResolveAsset(item.AssetId);
                if (piece == null) continue;
                var (draw, rot) = PieceAt(building, design, item, piece, offsetX, offsetZ);
                // The hidden and open tests use the floored X/Z of the draw position. That is the
                // world column under the piece's centre, not its origin cell.
                bool hidden = hiddenCells != null && hiddenCells.Contains(((int)MathF.Floor(draw.X), (int)MathF.Floor(draw.Z)));
                if (hidden) continue;

                pieces.Add((item.AssetId, draw, openCells != null && openCells.Contains(((int)MathF.Floor(draw.X), (int)MathF.Floor(draw.Z))), rot));
            }
        }
        // Each rebuild assigns a new list, so a list returned earlier is not changed afterwards.
        _props = pieces;
        return _props;
    }

    /// <summary>
    /// A furniture item's published world placement: the position is the piece's cell plus its
    /// half extent, mapped into the building's world frame, raised to the storey's stand height
    /// plus DrawLift; the rotation is the building's plus the item's, modulo 4.
    /// </summary>
    public static (Vector3 DrawPosition, int Rotation) PieceAt(
        StructureFeature building, BuildingBlueprint design, BuildingFurnitureItem item, AssetBlueprint piece,
        int offsetX, int offsetZ)
    {
        var (cx, cz) = BuildingDesign.FurnitureHalfExtent(piece, item.Rotation);
        var (wx, wz) = building.ToWorldPoint(item.X - offsetX + cx, item.Z - offsetZ + cz);
        int standY = StandY(design, item);
        return (new Vector3(wx,
            building.GroundY + 1 + standY + DrawLift(piece, design, item.Upper),
            wz), (building.Rotation + item.Rotation) & 3);
    }
}
