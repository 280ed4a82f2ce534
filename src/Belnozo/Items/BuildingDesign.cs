using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Belnozo.World.Features;
using Belnozo.Core;
using Belnozo.World;
using BlockType = Belnozo.World.BlockType;

namespace Belnozo.Items;

/// <summary>
/// One building's shape — the editable model the building editor manipulates, and the thing
/// <see cref="BuildingDatabase"/> saves and places. It is plain data with no awareness of screens or
/// input, which is what lets the editor, the save system and the game all share it.
/// </summary>
public sealed partial class BuildingDesign
{
    /// <summary>Cells across the design grid, in both X and Z.</summary>
    public const int GridSize = 48;

    public const int WallHeight = 5;

    /// <summary>Rise cap for the hip roof.</summary>
    public const int RoofRiseCap = 6;

    /// <summary>
    /// Fewest cells a floor needs before it can be confirmed. The upper floor is held to the same bar.
    /// </summary>
    public const int MinFoundationCells = 12;

    /// <summary>Block the gable ends of a pitched roof are filled with.</summary>
    private const BlockType GableInfill = BlockType.Plaster;

    /// <summary>Deck block of a castle roof.</summary>
    private const BlockType CastleDeck = BlockType.Cobble;

    private static AssetDatabase? _fallbackAssets;
    private static BuildingDatabase? _fallbackDesigns;

    /// <summary>Detail cells of an asset that fill one block before that block counts as solid.</summary>
    public const int ClipThreshold = 16;

    /// <summary>Blocks a staircase is wide.</summary>
    public const int StairWidth = 3;

    /// <summary>Steps a staircase climbs — one per block of ground floor wall.</summary>
    public int StairSteps => GroundWallHeight;

    public bool FoundationConfirmed { get; private set; }
    public bool HasUpperFloor { get; private set; }
    public BuildingRoofStyle RoofStyle { get; set; }
    public int Price { get; set; }
    public BuildingRidge? RidgeAxis { get; set; }

    /// <summary>Resolves an asset id using plain disk defaults.</summary>
    private static AssetBlueprint? DefaultResolveAsset(string id)
    {
        // Lazy load under double-checked locking: a lock-free read first, then a second read
        // inside the lock so two threads cannot both load the database.
        var assets = Volatile.Read(in _fallbackAssets);
        if (assets == null)
            lock (FallbackGate)
            {
                var second = Volatile.Read(in _fallbackAssets);
                // The database is loaded fully before it is published, so a reader outside the
                // lock never sees one that is only half loaded.
                if (second == null) { second = new AssetDatabase(Paths.AssetDesigns); second.Load(); Volatile.Write(ref _fallbackAssets, second); }
                assets = second;
            }
        return assets.Find(id);
    }

    /// <summary>Resolves a design using plain disk defaults.</summary>
    private static BuildingBlueprint? DefaultResolveDesign(string source)
    {
        var designs = Volatile.Read(in _fallbackDesigns);
        if (designs == null)
            lock (FallbackGate)
            {
                var second = Volatile.Read(in _fallbackDesigns);
                if (second == null) { second = new BuildingDatabase(Paths.Buildings); second.Load(); Volatile.Write(ref _fallbackDesigns, second); }
                designs = second;
            }
        // Sources are compared without regard to case. The first match wins when more than one
        // design shares a source.
        return designs.All.FirstOrDefault(d => string.Equals(d.Source, source, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Drops the cached designs and assets so they are read from disk again.
    /// </summary>
    public static void ResetFallbacks()
    {
        // Both caches are cleared under the same lock the loaders take, so a load cannot put back
        // a database while the reset is running.
        lock (FallbackGate)
        {
            Volatile.Write(ref _fallbackAssets, null);
            Volatile.Write(ref _fallbackDesigns, null);
        }
    }

    /// <summary>Furniture set down into this design. Read-only from outside; use <see cref="PlaceFurniture"/>.</summary>
    public IReadOnlyList<BuildingFurnitureItem> Furniture => _furniture;

    /// <summary>
    /// Ground of a floor, in blocks: the first floor stands on the foundation, the second on its
    /// own slab.
    /// </summary>
    public int FurnitureBaseY(bool upper) => upper ? UpperWallBottom : GroundWallBottom;

    /// <summary>Blocks of head room in a floor — its wall height.</summary>
    public int Headroom(bool upper) => upper ? UpperWallHeight : GroundWallHeight;

    /// <summary>
    /// Detail cells an asset is raised off its floor. An asset that hangs from the ceiling is raised
    /// far enough for its top to meet the ceiling, and never less than its own mount.
    /// </summary>
    public int MountFor(AssetBlueprint asset, bool upper)
    {
        // Standing assets, and hanging ones with no cells, keep their own mount.
        if (!asset.HangsFromCeiling || asset.Cells.Count == 0) return asset.MountCells;
        // Height of the asset's cell column, one past its highest cell.
        int column = asset.Cells.Max(c => c.Y) + 1;
        // With the default wall height of 5 blocks and 4 cells per block the ceiling sits 20 cells
        // up, so a hanging asset 3 cells tall is raised 17. The Max keeps a larger declared mount.
        return Math.Max(asset.MountCells, Headroom(upper) * CellsPerBlock - column);
    }

    /// <summary>
    /// Converts an asset's cells to design coordinates. Yaw is the only rotation offered.
    ///
    /// Turning a cell by 90° moves the footprint into negative coordinates, so the result is
    /// NORMALISED to the origin once here.
    ///
    /// Y is untouched: furniture rests on a floor and every rotation used here is about the vertical.
    /// </summary>
    public static List<(int X, int Y, int Z, BlockType Block)> FurnitureCells(AssetBlueprint asset, int rotation)
    {
        var cells = new List<(int, int, int, BlockType)>(asset.Cells.Count);
        foreach (var c in asset.Cells)
        {
            // Turns the cell a quarter turn per step about the vertical axis; ((r % 4) + 4) % 4
            // folds negative and large rotations into 0..3, so -1 and 7 both act as 3.
            var (x, z) = (((rotation % 4) + 4) % 4) switch
            {
                1 => (-c.Z, c.X),
                2 => (-c.X, -c.Z),
                3 => (c.Z, -c.X),
                _ => (c.X, c.Z),
            };
            cells.Add((x, c.Y, z, c.Block));
        }
        // An asset with no cells is returned as is, since Min over an empty list would throw.
        if (cells.Count == 0) return cells;
        // Shifts every cell so the smallest X, Y and Z become 0. A cell at (1, 0, 2) turned once
        // lands at (-2, 0, 1), and this brings the footprint back to non-negative block offsets
        // from the item's anchor.
        int minX = cells.Min(c => c.Item1), minY = cells.Min(c => c.Item2), minZ = cells.Min(c => c.Item3);
        for (int i = 0; i < cells.Count; i++)
        {
            var (x, y, z, block) = cells[i];
            cells[i] = (x - minX, y - minY, z - minZ, block);
        }
        return cells;
    }

    /// <summary>
    /// Horizontal half extent of an asset at a rotation, in blocks. Swapping X and Z is what makes an
    /// asset turn as a whole piece.
    /// </summary>
    public static (float HalfX, float HalfZ) FurnitureHalfExtent(AssetBlueprint asset, int rotation)
    {
        var cells = FurnitureCells(asset, rotation);
        if (cells.Count == 0) return (0f, 0f);
        // X and Z are read after normalisation, so a rotated asset reports its extents already
        // swapped. An asset 8 cells across gives (8 / 4) * 0.5 = 1 block of half extent.
        return ((cells.Max(c => c.Item1) + 1) * (1f / CellsPerBlock) * 0.5f,
                (cells.Max(c => c.Item3) + 1) * (1f / CellsPerBlock) * 0.5f);
    }

    /// <summary>
    /// Blocks an item fills solidly enough to collide with — those holding at least
    /// <see cref="ClipThreshold"/> of its detail cells.
    /// </summary>
    public IEnumerable<(int x, int y, int z)> FurnitureClip(BuildingFurnitureItem item)
    {
        var asset = ResolveAsset(item.AssetId);
        if (asset == null) yield break;
        int baseY = FurnitureBaseY(item.Upper), mount = MountFor(asset, item.Upper);
        var wallCells = new Dictionary<(int, int, int), int>();
        foreach (var (x, y, z, _) in FurnitureCells(asset, item.Rotation))
        {
            // Integer division maps detail cells to blocks: cells 0 to 3 fall in block 0 and 4 to
            // 7 in block 1. The mount is added before dividing, so a mount of 2 pushes cells 2 and
            // 3 up into the next block.
            var key = (item.X + x / CellsPerBlock, baseY + (y + mount) / CellsPerBlock, item.Z + z / CellsPerBlock);
            wallCells.TryGetValue(key, out int count);
            wallCells[key] = count + 1;
        }
        foreach (var (cell, count) in wallCells)
            if (count >= ClipThreshold) yield return cell;
    }

    /// <summary>
    /// Blocks of an item that hold a light-emitting detail cell, each returned once.
    /// </summary>
    public IEnumerable<(int x, int y, int z)> FurnitureGlow(BuildingFurnitureItem item)
    {
        var asset = ResolveAsset(item.AssetId);
        if (asset == null) yield break;
        int baseY = FurnitureBaseY(item.Upper), mount = MountFor(asset, item.Upper);
        var emitters = new HashSet<(int, int, int)>();
        foreach (var (x, y, z, block) in FurnitureCells(asset, item.Rotation))
            if (Blocks.Emission(block) > 0) emitters.Add((item.X + x / CellsPerBlock, baseY + (y + mount) / CellsPerBlock, item.Z + z / CellsPerBlock));
        foreach (var (cx, cy, cz) in emitters) yield return (cx, cy, cz);
    }

    /// <summary>
    /// True for an asset that is walked over rather than around: a relic, or one whose cells all lie
    /// in a single layer.
    /// </summary>
    public static bool WalkedOver(AssetBlueprint asset)
    {
        if (Relics.Is(asset.Id)) return true;
        // Every cell must share the first cell's height, so an asset with no cells is not walked
        // over unless it is a relic.
        return asset.Cells.Count > 0 && asset.Cells.TrueForAll(c => c.Y == asset.Cells[0].Y);
    }

    public static bool WalkedOver(string assetId)
    {
        var a = ResolveAsset(assetId);
        return a != null && WalkedOver(a);
    }

    /// <summary>
    /// Returns the cells at detail resolution, offset by the item's block position. The mount is
    /// not applied and cells are not divided into blocks, so this is a different space from
    /// FurnitureClip.
    /// </summary>
    public List<(int X, int Y, int Z, BlockType Block)> FurnitureVoxels(BuildingFurnitureItem item)
    {
        var asset = ResolveAsset(item.AssetId);
        if (asset == null) return new List<(int, int, int, BlockType)>();
        int baseY = FurnitureBaseY(item.Upper);
        var cells = FurnitureCells(asset, item.Rotation);
        for (int i = 0; i < cells.Count; i++)
        {
            var (x, y, z, block) = cells[i];
            // X and Z are added straight to item.X and item.Z without dividing by CellsPerBlock.
            cells[i] = (item.X + x, baseY + y, item.Z + z, block);
        }
        return cells;
    }

    // MARK: Editing

    /// <summary>Fixed block heights by column for each floor — what makes <see cref="CarriedAt"/> a lookup instead of a scan.</summary>
    private Dictionary<(int, int), HashSet<int>>? _carriedGroundColumns;
    private Dictionary<(int, int), HashSet<int>>? _carriedUpperColumns;

    /// <summary>Drops the cached column heights so they are rebuilt on next use.</summary>
    private void InvalidateCarriedColumns()
    {
        _carriedGroundColumns = null;
        _carriedUpperColumns = null;
    }

    /// <summary>The courses each column's fixed fittings - the interior blocks that stand in a
    /// floor's storey - fill, built once and kept until the plan changes.</summary>
    private Dictionary<(int, int), HashSet<int>> CarriedHeights(bool upper)
    {
        var cached = upper ? _carriedUpperColumns : _carriedGroundColumns;
        if (cached != null) return cached;
        int bottom = FurnitureBaseY(upper), top = upper ? UpperWallTop : GroundWallTop;
        var columns = new Dictionary<(int, int), HashSet<int>>();
        foreach (var ((x, y, z), block) in _interior.Concat(_extras))
        {
            if (y < bottom || y > top || !Blocks.IsSolid(block)) continue;
            if (!columns.TryGetValue((x, z), out var ys)) columns[(x, z)] = ys = new HashSet<int>();
            ys.Add(y);
        }
        if (upper) _carriedUpperColumns = columns;
        else _carriedGroundColumns = columns;
        return columns;
    }

    /// <summary>
    /// True when a block belongs to a fixed fitting of a floor.
    /// </summary>
    private bool CarriedAt(int x, int y, int z, bool upper) =>
        CarriedHeights(upper).TryGetValue((x, z), out var ys) && ys.Contains(y);

    /// <summary>Whether a cell is open interior floor that furniture may stand on.</summary>
    public bool InteriorFloorCell(int x, int z, bool upper) => InteriorFloorCell(x, z, upper, false);

    /// <summary>
    /// The interior's own floor — the footprint with the boundary ring taken out, without the stair
    /// well, the slab holes, fixed fittings and the NPC's spawn.
    ///
    /// <paramref name="rim"/> takes the boundary cells back, for assets that stand against a wall.
    /// </summary>
    private bool InteriorFloorCell(int x, int z, bool upper, bool rim)
    {
        // A fixed fitting at floor height excludes the cell even when it lies inside the plan.
        if (CarriedAt(x, FurnitureBaseY(upper), z, upper)) return false;
        var cells = upper ? _upper : _foundation;
        // The boundary ring is where the walls go, so it counts as floor only when rim is set.
        if (!cells.Contains((x, z)) || (!rim && IsBoundary(cells, x, z))) return false;
        if (upper && _slabHoles.Contains((x, z))) return false;
        // On the upper floor the stair landing row is excluded too, because includeLanding is
        // passed as upper.
        foreach (var (cx, cz, _) in PlacedStairColumns(upper))
            if (cx == x && cz == z) return false;
        // The NPC's spot is kept clear only on the ground floor.
        if (!upper && NpcSpawn is (int nx, int nz) && nx == x && nz == z) return false;
        return true;
    }

    private HashSet<(int, int)> FurnitureFootprint(bool upper, BuildingFurnitureItem? except = null)
    {
        var footprint = new HashSet<(int, int)>();
        foreach (var other in _furniture)
        {
            // except lets a caller leave one item out, such as the one being moved.
            if (other.Upper != upper || ReferenceEquals(other, except)) continue;
            foreach (var (x, _, z) in FurnitureClip(other)) footprint.Add((x, z));
        }
        return footprint;
    }

    /// <summary>
    /// Sets down an asset at a cell, resolved through <see cref="ResolveAsset"/>. Unresolvable ids are
    /// refused.
    /// </summary>
    public bool PlaceFurniture(string assetId, int x, int z, int rotation, bool upper, out string reason)
    {
        if (!CanPlaceFurniture(assetId, x, z, rotation, upper, out reason)) return false;
        // The rotation is stored folded into 0..3, whatever the caller passed.
        _furniture.Add(new BuildingFurnitureItem { AssetId = assetId, X = x, Z = z, Rotation = ((rotation % 4) + 4) % 4, Upper = upper });
        return true;
    }

    /// <summary>The checks <see cref="PlaceFurniture"/> applies, without placing anything.</summary>
    public bool CanPlaceFurniture(string assetId, int x, int z, int rotation, bool upper, out string reason)
    {
        reason = "";
        if (!FoundationConfirmed) { reason = "CONFIRM THE FOUNDATION FIRST"; return false; }
        if (upper && !HasUpperFloor) { reason = "THERE IS NO SECOND FLOOR"; return false; }
        var asset = ResolveAsset(assetId);
        if (asset == null || asset.Cells.Count == 0) { reason = "THAT ASSET IS NOT IN THE LIBRARY"; return false; }
        var cells = FurnitureCells(asset, rotation);
        // Height in whole blocks, counted from the same detail cells the drawing uses.
        int height = (cells.Max(c => c.Item2) + MountFor(asset, upper)) / CellsPerBlock + 1;
        int ceiling = upper ? UpperWallHeight : GroundWallHeight;
        if (height > ceiling) { reason = $"TOO TALL - {height} BLOCKS UNDER A {ceiling} BLOCK CEILING"; return false; }
        var occupied = FurnitureFootprint(upper);
        // Distinct makes each block column be checked once, however many detail cells fall in it.
        foreach (var (u, v) in cells.Select(c => (c.Item1 / CellsPerBlock, c.Item3 / CellsPerBlock)).Distinct())
            {
                int col = x + u, row = z + v;
                if (!upper && NpcSpawn is (int nx, int nz) && nx == col && nz == row) { reason = "THE NPC STANDS THERE"; return false; }
                // A ring cell passes only through StandsAgainstWall, and the reason returned comes
                // from WhyNotFloor for the same cell.
                if (!InteriorFloorCell(col, row, upper) && !StandsAgainstWall(asset, col, row, upper))
                { reason = WhyNotFloor(col, row, upper); return false; }
                // Furniture already placed on this floor blocks the column, counted by its clip
                // blocks only.
                if (occupied.Contains((col, row))) { reason = "SOMETHING ALREADY STANDS THERE"; return false; }
            }
        // The asset's own blocks have to be free, not just the cell it stands in.
        foreach (var (col, b, row) in DrawnBlocks(asset, x, z, rotation, upper))
        {
            if (CarriedAt(col, b, row, upper))
            { reason = $"A FIXED FITTING IS IN THE WAY AT {col}, {b}, {row}"; return false; }
        }
        return true;
    }

    /// <summary>
    /// Blocks an asset placed here would occupy, each returned once, rounded the same way
    /// <see cref="FurnitureClip"/> rounds.
    /// </summary>
    private IEnumerable<(int x, int y, int z)> DrawnBlocks(AssetBlueprint asset, int x, int z, int rotation, bool upper)
    {
        int baseY = FurnitureBaseY(upper), mount = MountFor(asset, upper);
        var seen = new HashSet<(int, int, int)>();
        foreach (var (cx, cy, cz, _) in FurnitureCells(asset, rotation))
        {
            var cell = (x + cx / CellsPerBlock, baseY + (cy + mount) / CellsPerBlock, z + cz / CellsPerBlock);
            if (seen.Add(cell)) yield return cell;
        }
    }

    /// <summary>
    /// Furniture items the last load could not place. <see cref="DroppedFurnitureReason"/> holds the
    /// first reason, so the editor can report it on open.
    /// </summary>
    public int DroppedFurniture { get; private set; }

    public string DroppedFurnitureReason { get; private set; } = "";
    private void NoteDropped(string assetId, string reason)
    {
        DroppedFurniture++;
        // Only the first reason is kept; later drops still raise the count.
        if (DroppedFurnitureReason.Length == 0) DroppedFurnitureReason = assetId + ": " + reason;
    }

    /// <summary>
    /// Removes one already placed item. Returns false when the item was never here.
    /// </summary>
    public bool RemoveFurniture(BuildingFurnitureItem item) => _furniture.Remove(item);

    /// <summary>
    /// Replaces every item, re-checking each against the current plan AND the items already placed.
    /// </summary>
    public void AdoptFurniture(IEnumerable<BuildingFurnitureItem> items)
    {
        // Placing again through PlaceFurniture checks each item against those adopted before it,
        // so the order of items decides which ones collide and are dropped.
        _furniture.Clear();
        DroppedFurniture = 0;
        DroppedFurnitureReason = "";
        foreach (var item in items)
        {
            if (!PlaceFurniture(item.AssetId, item.X, item.Z, item.Rotation, item.Upper, out var why))
            {
                NoteDropped(item.AssetId, why);
                continue;
            }
            // Adopting restores an item at the height it was sitting at.
            _furniture[^1].Y = item.Y;
        }
    }

    public BuildingFurnitureItem? RemoveFurnitureAt(int x, int z, bool upper)
    {
        foreach (var item in _furniture)
        {
            if (item.Upper != upper) continue;
            foreach (var (cx, _, cz, _) in FurnitureVoxels(item))
                if (item.X + (cx - item.X) / CellsPerBlock == x && item.Z + (cz - item.Z) / CellsPerBlock == z) { _furniture.Remove(item); return item; }
        }
        return null;
    }

    /// <summary>
    /// True when an item's footprint — the same set a wall test lands on — covers a column.
    /// </summary>
    public bool FurnitureCovers(int x, int z, bool upper = false) =>
        FurnitureFootprint(upper).Contains((x, z));

    // MARK: Stair

    /// <summary>The one staircase, or null when there is none.</summary>
    public BuildingStair? Stair { get; private set; }

    /// <summary>
    /// Raises or lowers the ground floor's walls. Refused once the foundation is confirmed.
    /// </summary>
    public bool SetGroundWallHeight(int height)
    {
        // Wall heights are fixed once walls exist, because wall blocks were written for the old
        // height band.
        if (FoundationConfirmed || height < 1) return false;
        GroundWallHeight = height;
        return true;
    }

    /// <summary>Raises or lowers the upper floor's wall run, under the same rule as the ground one.</summary>
    public bool SetUpperWallHeight(int height)
    {
        // Locked once the upper floor is confirmed, for the same reason.
        if (HasUpperFloor || height < 1) return false;
        UpperWallHeight = height;
        return true;
    }

    /// <summary>Ground floor walls stand on the foundation itself, which is a full block.</summary>
    public static int GroundWallBottom => 1;

    /// <summary>Last block of ground floor wall.</summary>
    public int GroundWallTop => GroundWallHeight;

    /// <summary>Upper floor slab: the block directly above the top of the ground floor's walls.</summary>
    public int UpperSlabY => GroundWallHeight + 1;

    /// <summary>
    /// One block above the slab, which sits one block above the ground floor's walls. With ground
    /// walls of 5 the slab is at 6 and the upper walls start at 7.
    /// </summary>
    public int UpperWallBottom => GroundWallHeight + 2;
    /// <summary>
    /// Upper walls of 5 over ground walls of 5 run from 7 to 11.
    /// </summary>
    public int UpperWallTop => GroundWallHeight + 1 + UpperWallHeight;

    // MARK: Footprint

    public int FoundationCount => _foundation.Count;
    public int WallCount => _walls.Count;
    public int UpperCount => _upper.Count;

    public IEnumerable<(int X, int Z)> FoundationCells => _foundation;
    public IEnumerable<(int X, int Z)> UpperCells => _upper;
    public IEnumerable<KeyValuePair<(int X, int Y, int Z), BuildingMaterial>> WallCells => _walls;

    private readonly HashSet<(int X, int Z)> _foundation = new();
    private readonly Dictionary<(int X, int Y, int Z), BuildingMaterial> _walls = new();
    private readonly HashSet<(int X, int Z)> _upper = new();

    /// <summary>
    /// XZ blocks the roof overlaps past the floor plan; 0 or 1, with 1 the default.
    /// </summary>
    public int RoofOverhang { get; set; } = 1;

    /// <summary>Which ruin pattern a damaged roof uses, 1 to 3.</summary>
    public int RoofVariant { get; set; } = 1;

    public BuildingCondition RoofCondition { get; set; } = BuildingCondition.Intact;

    /// <summary>
    /// How far the walls have decayed, independent of <see cref="RoofCondition"/>. Defaults to
    /// <see cref="BuildingCondition.Intact"/>.
    /// </summary>
    public BuildingCondition WallCondition { get; set; } = BuildingCondition.Intact;

    public int WallVariant { get; set; } = 1;

    /// <summary>
    /// Per-cell non-wall blocks, keyed X,Y,Z into the same space <see cref="BuildingExtraCell"/> uses.
    /// Lives on the design rather than in the editor session so a re-opened design comes back exactly
    /// as its decorations were left.
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z), BlockType> _extras = new();

    /// <summary>
    /// Per-cell blocks of the interior, kept apart from <see cref="_extras"/>.
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z), BlockType> _interior = new();

    /// <summary>
    /// Upper-floor cells left as floor but with the slab opened over them.
    /// </summary>
    private readonly HashSet<(int X, int Z)> _slabHoles = new();

    /// <summary>Interior cells.</summary>
    public int InteriorCount => _interior.Count;
    public IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> InteriorCells => _interior;
    public void ImportInterior(int x, int y, int z, BlockType block)
    {
        if (block == BlockType.Air) return;
        _interior[(x, y, z)] = block;
        InvalidateCarriedColumns();
    }
    public IEnumerable<(int X, int Z)> SlabHoleCells => _slabHoles;
    /// <summary>
    /// A slab hole is kept only over an upper floor cell; other cells are ignored.
    /// </summary>
    public void ImportSlabHole(int x, int z) { if (_upper.Contains((x, z))) _slabHoles.Add((x, z)); }

    public string? Source { get; set; }

    /// <summary>Where the NPC stands on the ground floor, or null when no spot is set.</summary>
    public (int X, int Z)? NpcSpawn { get; private set; }

    /// <summary>
    /// Sets the NPC's spot, or clears it when the same cell is chosen again. Refused off the
    /// foundation, in the stairway and under furniture.
    /// </summary>
    public bool PlaceNpcSpawn(int x, int z)
    {
        if (!FoundationConfirmed || !_foundation.Contains((x, z))) return false;
        foreach (var (cx, cz, _) in PlacedStairColumns(false))
            if (cx == x && cz == z) return false;
        if (FurnitureCovers(x, z)) return false;
        // Choosing the current spot again clears it, so one click toggles.
        bool same = NpcSpawn is (int sx, int sz) && sx == x && sz == z;
        NpcSpawn = same ? null : (x, z);
        return true;
    }

    /// <summary>Decorations the design holds.</summary>
    public int ExtraCount => _extras.Count;
    public IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> ExtraCells => _extras;

    public BlockType? ExtraAt(int x, int y, int z) =>
        _extras.TryGetValue((x, y, z), out var block) ? block : null;

    /// <summary>
    /// Writes one decoded decoration. Air is ignored.
    /// </summary>
    public void ImportExtra(int x, int y, int z, BlockType block)
    {
        if (block == BlockType.Air) return;
        _extras[(x, y, z)] = block;
        InvalidateCarriedColumns();
    }

    /// <summary>
    /// Re-paints one decoration with a building material's block — the editor's colour tool.
    /// Returns false where there is no decoration.
    /// </summary>
    public bool PaintExtra(int x, int y, int z, BuildingMaterial material)
    {
        if (!_extras.ContainsKey((x, y, z))) return false;
        _extras[(x, y, z)] = BuildingMaterials.Block(material);
        InvalidateCarriedColumns();
        return true;
    }

    /// <summary>
    /// Erases one decoration. Floors and walls are not extras and are not removed here.
    /// </summary>
    public bool RemoveExtra(int x, int y, int z)
    {
        if (!_extras.Remove((x, y, z))) return false;
        InvalidateCarriedColumns();
        return true;
    }

    /// <summary>
    /// Detail cells across one block.
    /// </summary>
    public const int CellsPerBlock = 4;

    private readonly List<BuildingFurnitureItem> _furniture = new();

    /// <summary>
    /// Blocks tall.
    /// </summary>
    public int GroundWallHeight { get; private set; } = WallHeight;

    /// <summary>Blocks tall on the upper floor.</summary>
    public int UpperWallHeight { get; private set; } = WallHeight;

    public BuildingDesign() { }

    /// <summary>
    /// Seeds from what <see cref="BuildingDatabase"/> read off disk. A free-form design is refused
    /// rather than partially loaded.
    /// </summary>
    public BuildingDesign(BuildingBlueprint blueprint)
    {
        // Thrown rather than returned, so a free-form blueprint never produces a half-built shell.
        if (blueprint.IsFreeForm)
            throw new InvalidOperationException($"'{blueprint.Id}' is a free-form design - open it with FreeBuilding.Open, not the shell model.");

        // Heights below 1 are raised to 1, the same floor that the setters enforce.
        GroundWallHeight = Math.Max(1, blueprint.WallHeight);
        UpperWallHeight = Math.Max(1, blueprint.UpperWallHeight);
        foreach (var c in blueprint.Foundation)
            if (InGrid(c.X, c.Z)) _foundation.Add((c.X, c.Z));
        foreach (var c in blueprint.UpperFloor)
            if (InGrid(c.X, c.Z) && _foundation.Contains((c.X, c.Z)))
                _upper.Add((c.X, c.Z));
        // Holes are read after the upper floor, because each one is checked against it.
        foreach (var c in blueprint.SlabHoles)
            if (_upper.Contains((c.X, c.Z))) _slabHoles.Add((c.X, c.Z));
        foreach (var c in blueprint.Walls)
            if (InGrid(c.X, c.Z)) _walls[(c.X, c.Y, c.Z)] = c.Material;

        // A saved design with any foundation counts as confirmed, and one with any upper cells as
        // having an upper floor. Neither is checked again against the size or connection rules.
        FoundationConfirmed = _foundation.Count > 0;
        HasUpperFloor = _upper.Count > 0;
        RoofStyle = blueprint.Roof;
        Price = blueprint.Price;
        RidgeAxis = blueprint.Ridge;
        RoofOverhang = Math.Clamp(blueprint.RoofOverhang, 0, 1);
        RoofCondition = blueprint.RoofCondition;
        RoofVariant = Math.Clamp(blueprint.RoofVariant, 1, 3);
        WallCondition = blueprint.WallCondition;
        WallVariant = Math.Clamp(blueprint.WallVariant, 1, 3);
        Source = blueprint.Source;
        // A spawn that no longer sits on the plan is forgotten rather than kept.
        if (blueprint.NpcSpawn is { } spawn && InGrid(spawn.X, spawn.Z) && _foundation.Contains((spawn.X, spawn.Z)))
            NpcSpawn = (spawn.X, spawn.Z);
        foreach (var c in blueprint.Interior)
            if (InGrid(c.X, c.Z)) _interior[(c.X, c.Y, c.Z)] = c.Block;
        foreach (var c in blueprint.Extras)
            if (InGrid(c.X, c.Z)) _extras[(c.X, c.Y, c.Z)] = c.Block;
        // The stair is checked after the floors and flags are set, since StairFits needs
        // HasUpperFloor and both plans. It runs before furniture, which it would otherwise collide
        // with.
        if (blueprint.Stair is { } s && StairFits(s.X, s.Z, s.Rotation))
            Stair = new BuildingStair { X = s.X, Z = s.Z, Rotation = s.Rotation };
        // Furniture goes last, so it is checked against the stair, the spawn and the fixed
        // fittings already loaded.
        foreach (var item in blueprint.Furniture)
        {
            if (!PlaceFurniture(item.AssetId, item.X, item.Z, item.Rotation, item.Upper, out var why))
                NoteDropped(item.AssetId, why);
        }
    }

    // MARK: Cells

    public static bool InGrid(int x, int z) => x >= 0 && z >= 0 && x < GridSize && z < GridSize;

    public bool InFoundation(int x, int z) => _foundation.Contains((x, z));
    public bool InUpper(int x, int z) => _upper.Contains((x, z));

    /// <summary>Material a block carries, or null where it is empty.</summary>
    public BuildingMaterial? WallAt(int x, int y, int z) =>
        _walls.TryGetValue((x, y, z), out var m) ? m : null;

    // MARK: Foundation

    /// <summary>
    /// Sets or clears every cell inside the rectangle spanned by two corner cells. This is what
    /// makes drag two-corners rather than thirty-six separate clicks.
    /// </summary>
    public void PaintFoundationRect(int x0, int z0, int x1, int z1, bool paint)
    {
        // The plan is frozen once confirmed, because walls were raised on its outline.
        if (FoundationConfirmed) return;
        for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
            {
                if (!InGrid(x, z)) continue;
                if (paint) _foundation.Add((x, z));
                else _foundation.Remove((x, z));
            }
    }

    /// <summary>Erases a single cell, for the brush's other mouse button.</summary>
    public void EraseFoundation(int x, int z)
    {
        if (!FoundationConfirmed) _foundation.Remove((x, z));
    }

    /// <summary>
    /// A floor that is too small or that splits into islands is refused.
    /// </summary>
    public bool FoundationValid() => _foundation.Count >= MinFoundationCells && IsConnected(_foundation);

    /// <summary>
    /// Confirms the foundation and raises walls around its whole outline at once.
    /// </summary>
    public bool ConfirmFoundation(BuildingMaterial material)
    {
        if (FoundationConfirmed || !FoundationValid()) return false;
        FoundationConfirmed = true;
        // Walls are raised only on the ring, from GroundWallBottom to GroundWallTop inclusive, so
        // the default height of 5 gives 5 blocks per ring column.
        foreach (var (x, z) in BoundaryCells(_foundation))
            for (int y = GroundWallBottom; y <= GroundWallTop; y++)
                _walls[(x, y, z)] = material;
        return true;
    }

    /// <summary>
    /// Turns the foundation back into brushes. The walls, any upper floor, the stair and the
    /// furniture are withdrawn rather than left over a footprint that may change.
    /// </summary>
    public void ReopenFoundation()
    {
        // Interior, extras and the NPC spot are left as they are.
        FoundationConfirmed = false;
        HasUpperFloor = false;
        Stair = null;
        _walls.Clear();
        _upper.Clear();
        _slabHoles.Clear();
        _furniture.Clear();
    }

    // MARK: Walls

    /// <summary>A cell belongs to a wall where it lies on a floor's boundary, within that floor's own height band.</summary>
    public bool OnWallLattice(int x, int y, int z)
    {
        // Each band is tested against its own floor's outline, so the upper ring can lie on the
        // ground floor's interior.
        if (y >= GroundWallBottom && y <= GroundWallTop)
            return _foundation.Contains((x, z)) && IsBoundary(_foundation, x, z);
        if (y >= UpperWallBottom && y <= UpperWallTop)
            return _upper.Contains((x, z)) && IsBoundary(_upper, x, z);
        return false;
    }

    public bool PlaceWall(int x, int y, int z, BuildingMaterial material)
    {
        if (!FoundationConfirmed || !OnWallLattice(x, y, z)) return false;
        _walls[(x, y, z)] = material;
        return true;
    }

    /// <summary>Clears a cell back to empty.</summary>
    public bool RemoveWall(int x, int y, int z) => _walls.Remove((x, y, z));

    // MARK: Upper floor

    public void PaintUpperRect(int x0, int z0, int x1, int z1, bool paint)
    {
        if (!FoundationConfirmed || HasUpperFloor) return;
        for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
            {
                // Only cells over the foundation can be painted; erasing works on any cell.
                if (paint && _foundation.Contains((x, z))) _upper.Add((x, z));
                else if (!paint) _upper.Remove((x, z));
            }
    }

    /// <summary>
    /// The same minimum as the ground floor, and for the same reason.
    /// </summary>
    public bool UpperValid() => _upper.Count >= MinFoundationCells && IsConnected(_upper);

    public bool ConfirmUpperFloor(BuildingMaterial material)
    {
        if (!FoundationConfirmed || HasUpperFloor || !UpperValid()) return false;
        HasUpperFloor = true;
        foreach (var (x, z) in BoundaryCells(_upper))
            for (int y = UpperWallBottom; y <= UpperWallTop; y++)
                _walls[(x, y, z)] = material;
        return true;
    }

    /// <summary>Withdraws the second floor entirely. Lighter than reopening the ground floor, since the ground outline and its walls do not move.</summary>
    public void RemoveUpperFloor()
    {
        _upper.Clear();
        _slabHoles.Clear();
        HasUpperFloor = false;
        Stair = null;
        _furniture.RemoveAll(f => f.Upper);
        // Takes every wall block from UpperWallBottom up. ToList copies the keys first, because
        // removing while enumerating a dictionary would throw.
        foreach (var k in _walls.Keys.Where(k => k.Y >= UpperWallBottom).ToList()) _walls.Remove(k);
    }

    /// <summary>Unit step a staircase climbs in: +X at rotation 0, +Z at 1, -X at 2, -Z at 3.</summary>
    public static (int dx, int dz) StairDirection(int rotation) => (rotation & 3) switch
    {
        0 => (1, 0), 1 => (0, 1), 2 => (-1, 0), _ => (0, -1)
    };

    /// <summary>
    /// Step across a staircase's width. Derived from <see cref="StairDirection"/> so the two can never
    /// disagree about which way is forward.
    /// </summary>
    public static (int dx, int dz) StairSide(int rotation)
    {
        var (dx, dz) = StairDirection(rotation);
        // Forward turned a quarter to the left: at rotation 0 (1, 0) gives a side of (0, 1).
        return (-dz, dx);
    }

    /// <summary>
    /// Plan cells of a straight staircase, three wide, one row per step with the step index;
    /// <paramref name="includeLanding"/> adds the row at the top.
    /// </summary>
    public static IEnumerable<(int X, int Z, int S)> StairColumns(int x, int z, int rotation, int steps, bool includeLanding)
    {
        var (dx, dz) = StairDirection(rotation);
        var (sx, sz) = StairSide(rotation);
        const int half = 1;
        // Without the landing the rows run from 0 to steps - 1, one per step. The landing adds row
        // steps, which is the first row on the upper floor.
        int last = includeLanding ? steps : steps - 1;
        for (int i = 0; i <= last; i++)
            for (int w = -half; w <= half; w++)
                yield return (x + dx * i + sx * w, z + dz * i + sz * w, i);
    }

    /// <summary>Stair columns of the single placed <see cref="Stair"/>, or none where there is none.</summary>
    public IEnumerable<(int X, int Z, int S)> PlacedStairColumns(bool includeLanding)
    {
        var s = Stair;
        return s == null ? Array.Empty<(int, int, int)>()
                         : StairColumns(s.X, s.Z, s.Rotation, StairSteps, includeLanding);
    }

    /// <summary>
    /// Whether a staircase fits: every step on interior ground floor, clear of walls and furniture,
    /// and its landing on interior upper floor clear of furniture.
    /// </summary>
    public bool StairFits(int x, int z, int rotation)
    {
        if (!HasUpperFloor) return false;
        var columns = StairColumns(x, z, rotation, StairSteps, false).ToList();
        foreach (var (cx, cz, _) in columns)
        {
            if (!_foundation.Contains((cx, cz))) return false;
            // The boundary ring is the wall's line, not floor a person walks on.
            if (IsBoundary(_foundation, cx, cz)) return false;
            // Checked only at the first wall block height, which is enough to catch a wall
            // standing in the column.
            if (WallAt(cx, GroundWallBottom, cz) != null) return false;
            if (FurnitureCovers(cx, cz)) return false;
            // The upper floor is checked too, so nothing upstairs stands over the open well.
            if (FurnitureCovers(cx, cz, upper: true)) return false;
        }
        // And the run has to reach the upper floor, not end in a ring of wall.
        var (dx, dz) = StairDirection(rotation);
        var (sx, sz) = StairSide(rotation);
        for (int w = -1; w <= 1; w++)
        {
            // The landing row is one past the last step, where the climb meets the upper floor.
            int tx = x + dx * StairSteps + sx * w, tz = z + dz * StairSteps + sz * w;
            if (FurnitureCovers(tx, tz, upper: true)) return false;
            if (!_upper.Contains((tx, tz)) || IsBoundary(_upper, tx, tz)) return false;
        }
        return true;
    }

    /// <summary>Records a stairway. Returns false when <see cref="StairFits"/> does.</summary>
    public bool PlaceStair(int x, int z, int rotation)
    {
        if (!StairFits(x, z, rotation)) return false;
        // Rotation is stored as 0..3 using the low two bits.
        Stair = new BuildingStair { X = x, Z = z, Rotation = rotation & 3 };
        return true;
    }

    public void RemoveStair() => Stair = null;

    // MARK: Building

    /// <summary>
    /// Writes the whole building into a world through a caller's <paramref name="set"/>: the caller
    /// owns <i>when</i>, this owns <i>what</i>.
    /// </summary>
    public void Build(Action<int, int, int, BlockType> set, bool includeRoof = true)
    {
        // One deck block per foundation column.
        foreach (var (x, z) in _foundation)
            set(x, 0, z, BlockType.Dirt);
        foreach (var ((x, y, z), material) in _walls)
        {
            // The upper walls are written later, after the upper slab.
            if (y>GroundWallTop) continue;
            if (!BuildingRuin.KeepsWall(WallCondition, WallVariant, x, y, z, GroundWallBottom, GroundWallTop)) continue;
            set(x, y, z, BuildingMaterials.Block(material));
        }

        var mask = Mask(_foundation);
        int groundEave = GroundWallTop + 1;
        // The ground floor roof covers only the columns with no upper floor over them.
        if (includeRoof && _foundation.Any(cell => !_upper.Contains(cell)))
            BuildRoof(mask, _foundation, groundEave, GroundWallBottom, cell => !_upper.Contains(cell));

        if (HasUpperFloor)
        {
            var holes = StairHoles();
            // The slab is left open over the stair well and over declared slab holes.
            foreach (var (x, z) in _upper)
                if (!holes.Contains((x, z)) && !_slabHoles.Contains((x, z)))
                    set(x, UpperSlabY, z, BlockType.Dirt);
            foreach (var kvp in _walls)
            {
                var ((x, y, z), material) = kvp;
                if (y < UpperWallBottom) continue;
                if (!BuildingRuin.KeepsWall(WallCondition, WallVariant, x, y, z, UpperWallBottom, UpperWallTop)) continue;
                set(x, y, z, BuildingMaterials.Block(material));
            }
            if (includeRoof)
                BuildRoof(Mask(_upper), _upper, UpperWallTop + 1, UpperWallBottom, _ => true);
        }

        // Each step is a solid column up to one block above its index, so its top is something to
        // stand on.
        foreach (var (x, z, s) in PlacedStairColumns(false))
            for (int y = 1; y <= s + 1; y++)
                set(x, y, z, BlockType.DarkPlank);

        // Furniture goes in after the shell, so whatever it is set down over is already there.
        foreach (var item in _furniture)
        {
            // An asset that is walked over takes up no solid block.
            if (WalkedOver(item.AssetId)) continue;
            foreach (var (x, y, z) in FurnitureClip(item))
                if (!WallAt(x, y, z).HasValue) set(x, y, z, BlockType.Clip);
        }

        // The extras go in last, each with its own block.
        foreach (var ((x, y, z), block) in _extras) set(x, y, z, block);

        // Roofs one floor's plan at baseY. Columns an extra already claims at or above that height are
        // left open, and each roof block is kept or dropped by the roof's condition.
        void BuildRoof(bool[,] mask, HashSet<(int X, int Z)> plan, int baseY, int wallBottom, Func<(int X, int Z), bool> wanted)
        {
            if (plan.Count == 0) return;
            if (RoofStyle == BuildingRoofStyle.None) return;
            int overhang = Math.Clamp(RoofOverhang, 0, 1);
            var featureOwned = new HashSet<(int, int)>();
            // A column with an extra at or above the roof base is kept clear of roof.
            foreach (var ((ex, ey, ez), _) in _extras)
                if (ey >= baseY) featureOwned.Add((ex, ez));

            bool Wanted((int X, int Z) cell) => wanted(cell) && !featureOwned.Contains(cell);

            void Put(int x, int y, int z, BlockType block)
            {
                // A block counts as supported only if the wall under the eave exists and survives
                // the wall's own condition.
                bool supported = _walls.ContainsKey((x, baseY - 1, z))
                    && BuildingRuin.KeepsWall(WallCondition, WallVariant, x, baseY - 1, z, wallBottom, baseY - 1);
                if (BuildingRuin.KeepsRoof(RoofCondition, RoofVariant, x, y - baseY, z, supported))
                    set(x, y, z, block);
            }

            if (RoofStyle == BuildingRoofStyle.Castle)
            {
                foreach (var (x, z) in plan.Where(Wanted))
                {
                    Put(x, baseY, z, CastleDeck);
                    if (IsBoundary(plan, x, z))
                    {
                        Put(x, baseY + 1, z, BlockType.Plaster);
                        // A checkerboard of raised blocks on the ring gives the battlements.
                        if (((x + z) & 1) == 0) Put(x, baseY + 2, z, BlockType.Plaster);
                    }
                }
                return;
            }

            if (RoofStyle == BuildingRoofStyle.Flat)
            {
                var covered = plan.Where(Wanted).ToList();
                if (covered.Count == 0) return;
                foreach (var (cx, cz) in covered)
                    for (int dz = -overhang; dz <= overhang; dz++)
                        for (int dx = -overhang; dx <= overhang; dx++)
                        {
                            int x = cx + dx, z = cz + dz;
                            if (!InGrid(x, z)) continue;
                            // Overhang cells off the plan are roofed, but a plan cell that is not
                            // wanted is skipped.
                            if (!plan.Contains((x, z)) || Wanted((x, z))) Put(x, baseY, z, BlockType.Thatch);
                        }
                return;
            }

            if (RoofStyle == BuildingRoofStyle.Hip)
            {
                // The rise grid is padded by one cell on every side of the design grid.
                int[,] rises = HipRoof.Rises(mask, RoofRiseCap);
                // Rise index i maps to design X i - 1 because of the one-cell padding.
                for (int i = 0; i < GridSize + 2; i++)
                    for (int j = 0; j < GridSize + 2; j++)
                    {
                        int rise = rises[i, j];
                        if (rise < 0 || !Wanted((i - 1, j - 1))) continue;
                        // With no overhang only cells on the plan are roofed.
                        // Each column is roofed from the eave up to its rise, so every course
                        // rests on the one below.
                        if (overhang != 0 || plan.Contains((i - 1, j - 1)))
                            for (int y = baseY; y <= baseY + rise; y++)
                                Put(i - 1, y, j - 1, BlockType.Thatch);
                    }
                return;
            }

            var cells = plan.Where(Wanted).ToList();
            if (cells.Count == 0) return;
            int minX = cells.Min(c => c.X), maxX = cells.Max(c => c.X);
            int minZ = cells.Min(c => c.Z), maxZ = cells.Max(c => c.Z);
            int width = maxX - minX + 1 + 2 * overhang;
            int depth = maxZ - minZ + 1 + 2 * overhang;
            GableRoof.Ridge ridge = RidgeAxis switch
            {
                BuildingRidge.AlongZ => GableRoof.Ridge.AlongZ,
                BuildingRidge.AlongX => GableRoof.Ridge.AlongX,
                _ => GableRoof.RidgeFor(width, depth),
            };
            // Courses are given relative to a box widened by the overhang on each side, and
            // shifted back to design coordinates below.
            foreach (var course in GableRoof.Build(width, depth, width + depth, ridge, overhang > 0))
            {
                int x = minX - overhang + course.X, z = minZ - overhang + course.Z;
                if (!Wanted((x, z))) continue;
                if (course.IsInfill)
                {
                    // A gable is left open where a feature already stands just outside it.
                    var outside = ridge == GableRoof.Ridge.AlongX
                        ? (x <= minX ? (x - 1, z) : (x + 1, z))
                        : (z <= minZ ? (x, z - 1) : (x, z + 1));
                    if (featureOwned.Contains(outside)) continue;
                }
                Put(x, baseY + course.Y, z, course.IsInfill ? GableInfill : BlockType.Thatch);
            }
        }
    }

    // MARK: Roof

    /// <summary>Columns over the stair's steps past the first, where the upper slab is left open.</summary>
    private HashSet<(int X, int Z)> StairHoles()
    {
        var holes = new HashSet<(int X, int Z)>();
        foreach (var (cx, cz, s) in PlacedStairColumns(false))
            if (s >= 1) holes.Add((cx, cz));
        return holes;
    }

    // MARK: Save

    /// <summary>
    /// The saved form. Cells leave in a fixed order, so the same building saves to the same bytes
    /// every time.
    /// </summary>
    public BuildingBlueprint ToBlueprint(string id, string name)
    {
        var bp = new BuildingBlueprint
        {
            Id = id, Name = name, WallHeight = GroundWallHeight, UpperWallHeight = UpperWallHeight,
            Roof = RoofStyle, Price = Price, Ridge = RidgeAxis, RoofOverhang = RoofOverhang,
            RoofCondition = RoofCondition, RoofVariant = RoofVariant,
            WallCondition = WallCondition, WallVariant = WallVariant,
            Source = Source,
            NpcSpawn = NpcSpawn is (int nx, int nz) ? new BuildingFootCell { X = nx, Z = nz } : null,
        };
        // Sorting by floor, Z, X and then id with an ordinal comparison keeps the output stable
        // whatever order the items were added in.
        foreach (var f in _furniture.OrderBy(f => f.Upper).ThenBy(f => f.Z).ThenBy(f => f.X).ThenBy(f => f.AssetId, StringComparer.Ordinal))
            bp.Furniture.Add(new BuildingFurnitureItem { AssetId = f.AssetId, X = f.X, Y = f.Y, Z = f.Z, Rotation = f.Rotation, Upper = f.Upper });
        bp.Stair = Stair == null ? null : new BuildingStair { X = Stair.X, Z = Stair.Z, Rotation = Stair.Rotation };
        foreach (var e in _extras.OrderBy(e => e.Key.Y).ThenBy(e => e.Key.Z).ThenBy(e => e.Key.X))
        {
            var (x, y, z) = e.Key;
            bp.Extras.Add(new BuildingExtraCell { X = x, Y = y, Z = z, Block = e.Value });
        }
        foreach (var e in _interior.OrderBy(e => e.Key.Y).ThenBy(e => e.Key.Z).ThenBy(e => e.Key.X))
        {
            var (x, y, z) = e.Key;
            bp.Interior.Add(new BuildingExtraCell { X = x, Y = y, Z = z, Block = e.Value });
        }
        foreach (var (x, z) in _foundation.OrderBy(c => c.Z).ThenBy(c => c.X))
            bp.Foundation.Add(new BuildingFootCell { X = x, Z = z });
        foreach (var (x, z) in _upper.OrderBy(c => c.Z).ThenBy(c => c.X))
            bp.UpperFloor.Add(new BuildingFootCell { X = x, Z = z });
        foreach (var (x, z) in _slabHoles.OrderBy(c => c.Z).ThenBy(c => c.X))
            bp.SlabHoles.Add(new BuildingFootCell { X = x, Z = z });
        foreach (var kvp in _walls.OrderBy(k => k.Key.Y).ThenBy(k => k.Key.Z).ThenBy(k => k.Key.X))
        {
            var (x, y, z) = kvp.Key;
            bp.Walls.Add(new BuildingWallCell { X = x, Y = y, Z = z, Material = kvp.Value });
        }
        return bp;
    }

    private static bool[,] Mask(HashSet<(int X, int Z)> cells)
    {
        var mask = new bool[GridSize, GridSize];
        // Cells come only from in-grid plans, so the index stays inside the mask.
        foreach (var (x, z) in cells) mask[x, z] = true;
        return mask;
    }

    /// <summary>
    /// Whether an asset may stand on a cell of the boundary ring: any asset where that column holds
    /// no wall, and only a mounted one where it does.
    /// </summary>
    private bool StandsAgainstWall(AssetBlueprint asset, int x, int z, bool upper)
    {
        if (!InteriorFloorCell(x, z, upper, true)) return false;
        bool wall = false;
        // Looks for a wall at any height in the column.
        foreach (var key in _walls.Keys)
            if (key.X == x && key.Z == z) { wall = true; break; }
        if (!wall) return true;
        // Where a column holds a wall, only an asset with a mount may stand there.
        return asset.MountCells > 0;
    }

    private string WhyNotFloor(int x, int z, bool upper)
    {
        var cells = upper ? _upper : _foundation;
        if (!cells.Contains((x, z)))
            return $"OFF THE {(upper ? "UPPER FLOOR" : "FOUNDATION")} AT {x}, {z}";
        if (upper && _slabHoles.Contains((x, z)))
            return "OVER THE STAIR OPENING";
        if (CarriedAt(x, FurnitureBaseY(upper), z, upper))
            return "A FIXED FITTING STANDS THERE";
        foreach (var (cx, cz, _) in PlacedStairColumns(upper))
            if (cx == x && cz == z) return "IN THE STAIRWAY";
        // Any wall in the column, at any height, gives this reason.
        foreach (var kvp in _walls.Keys)
            if (kvp.Item1 == x && kvp.Item3 == z)
                return $"{x}, {z} IS WALL - ONLY WALL MOUNTED PIECES HANG THERE";
        return "MUST STAND ON OPEN FLOOR";
    }

    /// <summary>Whether anything has been claimed at a cell on either floor.</summary>
    public bool HasColumn(int x, int z) => _foundation.Contains((x, z)) || _upper.Contains((x, z));

    /// <summary>True where a cell misses at least one of its four neighbours.</summary>
    private static bool IsBoundary(HashSet<(int X, int Z)> cells, int x, int z) =>
        !cells.Contains((x + 1, z)) || !cells.Contains((x - 1, z)) || !cells.Contains((x, z + 1)) || !cells.Contains((x, z - 1));

    private static IEnumerable<(int X, int Z)> BoundaryCells(HashSet<(int X, int Z)> cells) =>
        cells.Where(c => IsBoundary(cells, c.X, c.Z));

    /// <summary>Whether the cells form one piece, joined through their edges.</summary>
    private static bool IsConnected(HashSet<(int X, int Z)> cells)
    {
        // An empty set counts as not connected, so validation fails before any size test matters.
        if (cells.Count == 0) return false;
        var reached = new HashSet<(int X, int Z)> { cells.First() };
        var queue = new Queue<(int X, int Z)>(reached);
        while (queue.Count > 0)
        {
            var (x, z) = queue.Dequeue();
            foreach (var next in new[] { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
                if (cells.Contains(next) && reached.Add(next)) queue.Enqueue(next);
        }
        // A flood fill from one cell; the set is one piece only if every cell was reached.
        return reached.Count == cells.Count;
    }

    private static readonly object FallbackGate = new();

    /// <summary>How asset ids are looked up. Defaults to the asset designs on disk.</summary>
    public static Func<string, AssetBlueprint?> ResolveAsset { get; set; } = DefaultResolveAsset;

    /// <summary>How designs are looked up by source. Defaults to the building designs on disk.</summary>
    public static Func<string, BuildingBlueprint?> ResolveDesign { get; set; } = DefaultResolveDesign;
}
