using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Belnozo.World.Farlands;
using Belnozo.World.Features;

namespace Belnozo.World.Lod;

/// <summary>
/// The per-column arrays are Span-wide squares that carry a one-cell border ring, so column (cx,
/// cz) lives at (cx + 1) + (cz + 1) * Span and cx, cz may run from -1 to Span - 2.
/// </summary>
public sealed record LodTile(IReadOnlyList<LodWindow> Windows,
    int Stride, int TileOriginX, int TileOriginZ,
    int MinTopCell, int MaxTopCell)
{
    public required int[] TopCell { get; init; }
    public required int[] WaterCell { get; init; }
    public required int[] WaterTop { get; init; }
    public required BlockType[] Surface { get; init; }
    public required BlockType[] Filler { get; init; }
    public required int Span { get; init; }

    public required int[] DeckTop { get; init; }
    public required int[] DeckBottom { get; init; }

    /// <summary>
    /// Every accessor below shifts by one on both axes to skip the border; indexing the arrays
    /// directly without that shift reads the neighbouring column.
    /// </summary>
    public int TopCellAt(int cx, int cz) => TopCell[(cx + 1) + (cz + 1) * Span];
    public int BottomCellAt(int cx, int cz) => BottomCell[(cx + 1) + (cz + 1) * Span];
    /// <summary>
    /// Rebuilds the block at cellY from stored column data instead of the mesh, using the same
    /// filler depth the builder derives from Stride.
    /// </summary>
    public BlockType GroundBlockAt(int cx, int cellY, int cz) =>
        LodTileBuilder.GroundCell(cellY, TopCell[(cx + 1) + (cz + 1) * Span],
            WaterCell[(cx + 1) + (cz + 1) * Span], BottomCell[(cx + 1) + (cz + 1) * Span],
            false, Surface[(cx + 1) + (cz + 1) * Span], Filler[(cx + 1) + (cz + 1) * Span],
            LodTileBuilder.FillerDepthCells(Stride), false);
    public int WaterCellAt(int cx, int cz) => WaterCell[(cx + 1) + (cz + 1) * Span];
    public int WaterTopAt(int cx, int cz) => WaterTop[(cx + 1) + (cz + 1) * Span];
    public BlockType SurfaceAt(int cx, int cz) => Surface[(cx + 1) + (cz + 1) * Span];
    public BlockType FillerAt(int cx, int cz) => Filler[(cx + 1) + (cz + 1) * Span];

    public int DeckTopAt(int cx, int cz) => DeckTop[(cx + 1) + (cz + 1) * Span];
    public int DeckBottomAt(int cx, int cz) => DeckBottom[(cx + 1) + (cz + 1) * Span];
    public required int[] BottomCell { get; init; }

    // First window base (for callers that read a single tile's vertical
    // extent); totals across windows.
    public int BaseCellY => Windows.Count > 0 ? Windows[0].BaseCellY : 0;
    /// <summary>
    /// Sums SizeY over all windows, so it is 0 for a tile with no windows.
    /// </summary>
    public int TotalWindowCells
    {
        get { int sum = 0; foreach (var w in Windows) sum += w.SizeY; return sum; }
    }
}

// One vertical window of a tile. Each window owns its own mesh
// (origin = BaseCellY).
public sealed record LodWindow(MeshData Mesh, int BaseCellY, int SizeY);

/// <summary>
/// Builds the far ring's tiles: 32 by 32 cells of <c>stride</c> voxels a side (and a one-cell
/// ring round them), each column sampled at its stride's centre from the shaped ground - its top
/// cell, the floor a plate hangs from, the water standing over it and an island's deck - and the
/// cells from the lowest ground to the highest meshed in vertical windows. A full build stamps the
/// trees and the buildings over the ground; a quick one reads the bare land and asks the planner
/// nothing.
/// </summary>
public static class LodTileBuilder
{
    private const int Core = LodTileData.Core;
    private const int Span = Core + 2;

    /// <summary>The trees and buildings over a tile, as cells: column index (the 34-wide grid) to
    /// cell y to block.</summary>
    public sealed record StructureOverlay(Dictionary<int, Dictionary<int, BlockType>> Structures);

    /// <summary>How many cells under a column's top are filler before the stone: four voxels,
    /// never less than a cell.</summary>
    public static int FillerDepthCells(int stride) => Math.Max(1, 4 / Math.Max(1, stride));

    /// <summary>
    /// The block of one cell of a column: nothing under a plate's floor, the ground up to the top
    /// (the surface on top, filler under it, stone below), water up to the water cell, air over
    /// it. <paramref name="submerged"/> shows the filler on a top that water covers.
    /// <paramref name="waterFirst"/> asks the water arm before the floor (the fault the audit
    /// proves it can see).
    /// </summary>
    public static BlockType GroundCell(int cellY, int topCell, int waterCell, int bottomCell, bool submerged,
        BlockType surface, BlockType filler, int fillerDepth, bool waterFirst = false)
    {
        if (waterFirst && cellY <= waterCell) return BlockType.Water;
        if (bottomCell > 0 && cellY < bottomCell) return BlockType.Air;
        if (cellY <= topCell)
        {
            if (cellY == topCell) return submerged ? filler : surface;
            return cellY > topCell - fillerDepth ? filler : BlockType.Stone;
        }
        if (cellY <= waterCell) return BlockType.Water;
        return BlockType.Air;
    }

    /// <summary>The quick tile: the bare land with no feature, island, tree or building, and no
    /// call on the planner.</summary>
    public static LodTile BuildQuick(TerrainGenerator generator, int stride, int firstChunkX, int firstChunkZ, BlockOverrides? overrides)
        => Build(generator, stride, firstChunkX, firstChunkZ, LodTileData.Core * 2 - 1, overrides, null, quick: true);

    /// <summary>
    /// The tile whose corner is (<paramref name="tileOriginX"/>, <paramref name="tileOriginZ"/>),
    /// meshed in windows of at most <paramref name="maxWindowCells"/> cells. Edits in
    /// <paramref name="overrides"/> raise the columns they build on. <paramref name="fastTrees"/>
    /// stamps each tree as a trunk and one cell of crown.
    /// </summary>
    public static LodTile Build(TerrainGenerator generator, int stride, int tileOriginX, int tileOriginZ,
        int maxWindowCells = 63, BlockOverrides? overrides = null, LodTreeTemplates? templates = null,
        bool quick = false, bool fastTrees = false)
    {
        stride = Math.Max(1, stride);
        maxWindowCells = Math.Clamp(maxWindowCells, 1, 63);
        var fault = generator.FarlandsFault;
        int count = Span * Span;
        var top = new int[count];
        var bottom = new int[count];
        var water = new int[count];
        var waterTop = new int[count];
        var surface = new BlockType[count];
        var filler = new BlockType[count];
        var deckTop = new int[count];
        var deckBottom = new int[count];
        Array.Fill(deckTop, int.MinValue);
        Array.Fill(deckBottom, int.MinValue);

        var features = new List<WorldFeature>();
        var context = new IsleContext(false, default);
        var region = RectI.FromSize(tileOriginX, tileOriginZ, Core * stride, Core * stride).Expanded(stride);
        if (!quick)
        {
            generator.Features.Collect(region.Expanded(24), features);
            var isles = new List<SkyIsle>();
            generator.Isles.Near(region.Expanded(24), isles);
            context = new IsleContext(isles.Count > 0, Biomes.Get(Biome.FloatingIslands));
        }
        var rings = WorldRings.Snapshot;
        int sea = generator.SeaLevel;

        for (int row = -1; row <= Core; row++)
            for (int col = -1; col <= Core; col++)
            {
                int i = (col + 1) + ((row + 1) * Span);
                int wx = tileOriginX + (col * stride) + (stride / 2), wz = tileOriginZ + (row * stride) + (stride / 2);
                generator.ShapeColumn(wx, wz, features, rings, in context, out var shape, out _, out var isle);
                if (overrides != null)
                {
                    int edited = overrides.TopLayerInColumn(wx, wz);
                    if (edited > shape.Height && overrides.TryGet(wx, edited, wz, out var placed) && placed != BlockType.Air)
                        shape.Height = edited;
                }
                surface[i] = shape.Surface;
                filler[i] = shape.Filler;
                if (shape.Height < 0)
                {
                    top[i] = -1;
                    bottom[i] = 0;
                    water[i] = -1;
                    waterTop[i] = -1;
                }
                else
                {
                    top[i] = shape.Height / stride;
                    int floor = shape.Floor <= 0 || (fault & FarFault.LodNoBottom) != 0 ? 0
                        : (fault & FarFault.LodFloorUp) != 0 ? (shape.Floor + stride - 1) / stride
                        : shape.Floor / stride;
                    bottom[i] = Math.Min(floor, Math.Max(top[i], 0));
                    bool wet = shape.WaterLevel > shape.Height;
                    water[i] = wet ? shape.WaterLevel / stride : -1;
                    waterTop[i] = wet ? shape.WaterLevel : -1;
                }
                // The old sea: every column without water of its own filled to the sea's level,
                // sky included.
                if ((fault & FarFault.LodOldSea) != 0 && water[i] < 0 && (shape.Height < 0 || shape.WaterLevel < 0) && shape.Height < sea)
                {
                    water[i] = sea / stride;
                    waterTop[i] = sea;
                }
                if (context.Present && isle.Height > 0)
                {
                    deckTop[i] = isle.Height / stride;
                    deckBottom[i] = Math.Min(isle.Floor / stride, deckTop[i]);
                }
            }

        // The buildings and the trees a full build stamps over its ground.
        var structures = new Dictionary<int, Dictionary<int, BlockType>>();
        var trees = new Dictionary<int, Dictionary<int, BlockType>>();
        if (!quick)
        {
            structures = StructureCells(generator, stride, tileOriginX, tileOriginZ, features);
            TreeCells(generator, stride, tileOriginX, tileOriginZ, templates ?? new LodTreeTemplates(), trees, null, top, fastTrees);
        }

        // The range the windows cover: from the lowest cell any column needs to the highest.
        int lowest = int.MaxValue, highest = int.MinValue, minTop = int.MaxValue, maxTop = int.MinValue;
        for (int i = 0; i < count; i++)
        {
            if ((fault & FarFault.LodAllBottoms) != 0) lowest = Math.Min(lowest, bottom[i]);
            if (top[i] >= 0)
            {
                lowest = Math.Min(lowest, bottom[i] > 0 ? bottom[i] : top[i]);
                highest = Math.Max(highest, top[i]);
                minTop = Math.Min(minTop, top[i]);
                maxTop = Math.Max(maxTop, top[i]);
            }
            else if ((fault & FarFault.LodVoidAsGround) != 0)
            {
                minTop = Math.Min(minTop, top[i]);
                maxTop = Math.Max(maxTop, top[i]);
            }
            if (water[i] >= 0)
            {
                lowest = Math.Min(lowest, Math.Max(0, top[i] + 1));
                highest = Math.Max(highest, water[i]);
            }
            if (deckTop[i] != int.MinValue)
            {
                lowest = Math.Min(lowest, deckBottom[i]);
                highest = Math.Max(highest, deckTop[i]);
            }
        }
        foreach (var cells in structures.Values.Concat(trees.Values))
            foreach (int y in cells.Keys)
                highest = Math.Max(highest, y);
        if (minTop == int.MaxValue) minTop = maxTop = -1;

        var windows = new List<LodWindow>();
        if (highest >= 0 && lowest <= highest)
        {
            lowest = Math.Max(0, lowest);
            int fillerDepth = FillerDepthCells(stride);
            bool waterFirst = (fault & FarFault.LodWaterFirst) != 0;
            for (int baseCell = lowest; baseCell <= highest; baseCell += maxWindowCells)
            {
                int sizeY = Math.Min(maxWindowCells, highest - baseCell + 1);
                var data = new LodTileData(sizeY, stride);
                for (int row = -1; row <= Core; row++)
                    for (int col = -1; col <= Core; col++)
                    {
                        int i = (col + 1) + ((row + 1) * Span);
                        structures.TryGetValue(i, out var built);
                        trees.TryGetValue(i, out var grown);
                        for (int y = 0; y < sizeY; y++)
                        {
                            int cell = baseCell + y;
                            var block = GroundCell(cell, top[i], water[i], bottom[i], water[i] > top[i], surface[i], filler[i], fillerDepth, waterFirst);
                            if (block == BlockType.Air && deckTop[i] != int.MinValue && cell <= deckTop[i] && cell >= deckBottom[i])
                                block = cell == deckTop[i] ? BlockType.GrassPlains : cell > deckTop[i] - fillerDepth ? BlockType.Dirt : BlockType.Stone;
                            // Buildings overwrite whatever is there; trees only fill air.
                            if (built != null && built.TryGetValue(cell, out var wall))
                                block = wall;
                            else if (block == BlockType.Air && grown != null && grown.TryGetValue(cell, out var wood))
                                block = wood;
                            if (block != BlockType.Air) data.Set(col, y, row, block);
                        }
                    }
                // One group per chunk column the tile covers: a column is 32 blocks, so 32 / stride cells.
                var mesh = ChunkMesher.Build(new LodVolume(data), Core, tileOriginX, baseCell * stride, tileOriginZ, new NoLight(),
                    sizeY <= Chunk.Size ? 1 : 2, null, null, Math.Max(1, Chunk.Size / stride));
                windows.Add(new LodWindow(mesh, baseCell, sizeY));
            }
        }

        return new LodTile(windows, stride, tileOriginX, tileOriginZ, minTop, maxTop)
        {
            TopCell = top,
            BottomCell = bottom,
            WaterCell = water,
            WaterTop = waterTop,
            Surface = surface,
            Filler = filler,
            Span = Span,
            DeckTop = deckTop,
            DeckBottom = deckBottom,
        };
    }

    /// <summary>
    /// The tree roots the far forest accepts in an area: the same roots, on the same shaped
    /// ground, the near forest grows there.
    /// </summary>
    public static IEnumerable<(int X, int Z)> DebugAcceptedTreeRoots(TerrainGenerator generator, RectI area)
    {
        var trees = new List<TerrainGenerator.GrownTree>();
        generator.GrownTrees(area, trees, askFeatures: true);
        return trees.Select(t => (t.X, t.Z));
    }

    /// <summary>
    /// The trees a tile stamps, as cells of the 34-wide grid: each tree's trunk from the cell over
    /// its column's top (<paramref name="localTopOut"/>, the tile's own top cells, or the tree's
    /// ground where none are given) and its crown over that. Stamps are added to
    /// <paramref name="cells"/> when one is given; the tile cells of the roots go to
    /// <paramref name="rootsOut"/>.
    /// </summary>
    public static Dictionary<int, Dictionary<int, BlockType>> DebugTreeOverlay(TerrainGenerator generator, int stride,
        int tileOriginX, int tileOriginZ, LodTreeTemplates? templates = null,
        Dictionary<int, Dictionary<int, BlockType>>? cells = null, int[]? localTopOut = null,
        HashSet<(int, int)>? rootsOut = null)
    {
        cells ??= new Dictionary<int, Dictionary<int, BlockType>>();
        TreeCells(generator, Math.Max(1, stride), tileOriginX, tileOriginZ, templates ?? new LodTreeTemplates(), cells, rootsOut, localTopOut, false);
        return cells;
    }

    /// <summary>The buildings over a tile, as cells of the 34-wide grid.</summary>
    public static StructureOverlay DebugStructureOverlay(TerrainGenerator generator, int stride, int tileOriginX, int tileOriginZ)
    {
        stride = Math.Max(1, stride);
        var region = RectI.FromSize(tileOriginX, tileOriginZ, Core * stride, Core * stride).Expanded(stride);
        var features = new List<WorldFeature>();
        generator.Features.Collect(region, features);
        return new StructureOverlay(StructureCells(generator, stride, tileOriginX, tileOriginZ, features));
    }

    // Every tree rooted under the tile or its ring, stamped as cells.
    private static void TreeCells(TerrainGenerator generator, int stride, int tileOriginX, int tileOriginZ, LodTreeTemplates templates,
        Dictionary<int, Dictionary<int, BlockType>> into, HashSet<(int, int)>? rootsOut, int[]? tops, bool fast)
    {
        var region = RectI.FromSize(tileOriginX, tileOriginZ, Core * stride, Core * stride).Expanded(stride);
        var trees = new List<TerrainGenerator.GrownTree>();
        generator.GrownTrees(region, trees, askFeatures: true);
        foreach (var tree in trees)
        {
            int rx = VoxelWorld.FloorDiv(tree.X - tileOriginX, stride), rz = VoxelWorld.FloorDiv(tree.Z - tileOriginZ, stride);
            if (rx < -1 || rx > Core || rz < -1 || rz > Core) continue;
            int root = (rx + 1) + ((rz + 1) * Span);
            int ground = tops != null ? tops[root] : tree.Ground / stride;
            // No tree stands over a column of sky.
            if (ground < 0) continue;
            rootsOut?.Add((rx, rz));
            var info = Biomes.Get(generator.NaturalBiome(tree.X, tree.Z));
            float spread = MathF.Max(1e-3f, info.MaxTreeHeight - info.MinTreeHeight);
            var template = templates.Get(in info, stride, LodTreeTemplates.BucketOf((tree.Height - info.MinTreeHeight) / spread));
            var trunk = template.TrunkBlock == BlockType.Air ? BlockType.Wood : template.TrunkBlock;
            var crown = template.CanopyBlock == BlockType.Air ? trunk : template.CanopyBlock;
            int trunkCells = fast ? 1 : template.TrunkCells;
            for (int y = 0; y < trunkCells; y++)
                Stamp(into, rx, rz, ground + 1 + y, trunk, true);
            int canopyCells = fast ? Math.Min(1, template.CanopyCells) : template.CanopyCells;
            for (int c = 0; c < canopyCells; c++)
            {
                int radius = fast ? 0 : (int)MathF.Round(template.CanopyRadiusPerCell[c] / (float)stride);
                int y = ground + 1 + trunkCells + c;
                for (int dz = -radius; dz <= radius; dz++)
                    for (int dx = -radius; dx <= radius; dx++)
                        if ((dx * dx) + (dz * dz) <= (radius * radius) + radius)
                            Stamp(into, rx + dx, rz + dz, y, crown, false);
            }
        }
    }

    // One stamped cell, kept to the 34-wide grid: a trunk over anything, a crown only into a
    // cell still empty.
    private static void Stamp(Dictionary<int, Dictionary<int, BlockType>> into, int cx, int cz, int y, BlockType block, bool trunk)
    {
        if (cx < -1 || cx > Core || cz < -1 || cz > Core || y < 0) return;
        int column = (cx + 1) + ((cz + 1) * Span);
        if (!into.TryGetValue(column, out var cells)) into[column] = cells = new Dictionary<int, BlockType>();
        if (trunk) cells[y] = block;
        else cells.TryAdd(y, block);
    }

    // The buildings the features raise over the tile, stamped into scratch chunks and read back a
    // cell at a time: the commonest block of a cell where at least half a layer of it is built.
    private static Dictionary<int, Dictionary<int, BlockType>> StructureCells(TerrainGenerator generator, int stride,
        int tileOriginX, int tileOriginZ, List<WorldFeature> features)
    {
        var result = new Dictionary<int, Dictionary<int, BlockType>>();
        var region = RectI.FromSize(tileOriginX - stride, tileOriginZ - stride, Span * stride, Span * stride);
        foreach (var building in features.OfType<StructureFeature>().Distinct())
        {
            var area = building.Bounds;
            if (!area.Overlaps(region)) continue;
            int minX = Math.Max(area.MinX, region.MinX), maxX = Math.Min(area.MaxX, region.MaxX);
            int minZ = Math.Max(area.MinZ, region.MinZ), maxZ = Math.Min(area.MaxZ, region.MaxZ);
            int y0 = Math.Max(0, building.GroundY - 4), y1 = Math.Min(VoxelWorld.Height - 1, building.GroundY + building.Prefab.SizeY + 4);
            var tally = new Dictionary<(int Column, int Cell), Dictionary<BlockType, int>>();
            for (int cy = y0 / Chunk.Size; cy <= y1 / Chunk.Size; cy++)
                for (int cz = VoxelWorld.FloorDiv(minZ, Chunk.Size); cz <= VoxelWorld.FloorDiv(maxZ, Chunk.Size); cz++)
                    for (int cx = VoxelWorld.FloorDiv(minX, Chunk.Size); cx <= VoxelWorld.FloorDiv(maxX, Chunk.Size); cx++)
                    {
                        var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                        building.Stamp(chunk);
                        if (chunk.IsEmpty) continue;
                        for (int ly = 0; ly < Chunk.Size; ly++)
                            for (int lz = 0; lz < Chunk.Size; lz++)
                                for (int lx = 0; lx < Chunk.Size; lx++)
                                {
                                    var block = chunk.Get(lx, ly, lz);
                                    if (block == BlockType.Air || !Blocks.IsOpaque(block)) continue;
                                    int wx = chunk.OriginX + lx, wz = chunk.OriginZ + lz;
                                    if (wx < minX || wx > maxX || wz < minZ || wz > maxZ) continue;
                                    int tx = VoxelWorld.FloorDiv(wx - tileOriginX, stride), tz = VoxelWorld.FloorDiv(wz - tileOriginZ, stride);
                                    if (tx < -1 || tx > Core || tz < -1 || tz > Core) continue;
                                    var key = ((tx + 1) + ((tz + 1) * Span), (chunk.OriginY + ly) / stride);
                                    if (!tally.TryGetValue(key, out var kinds)) tally[key] = kinds = new Dictionary<BlockType, int>();
                                    kinds[block] = kinds.GetValueOrDefault(block) + 1;
                                }
                    }
            int least = Math.Max(1, stride * stride / 2);
            foreach (var ((column, cell), kinds) in tally)
            {
                if (kinds.Values.Sum() < least) continue;
                if (!result.TryGetValue(column, out var cells)) result[column] = cells = new Dictionary<int, BlockType>();
                cells[cell] = kinds.MaxBy(k => k.Value).Key;
            }
        }
        return result;
    }
}
