using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// A free-form building design: whole blocks and quarter-block detail laid cell by cell, by
/// material name as a structure file names them, with its doors, its upper floor mark, its
/// furniture, its guard posts, its FOR SALE board and its settler's spot. It is what the building
/// forge edits, what <see cref="BuildingDatabase"/> keeps (<see cref="BuildingBlueprint.Format"/>
/// <see cref="BuildingBlueprint.FreeFormFormat"/>) and what <see cref="BuildingExport"/>
/// publishes as a structure.
/// </summary>
public sealed class FreeBuilding
{
    /// <summary>Blocks across the forge's grid, on x and on z.</summary>
    public const int Span = 256;

    /// <summary>Courses up the forge's grid.</summary>
    public const int Height = 96;

    /// <summary>The lowest course an upper floor may lie on: a storey needs three courses under
    /// its slab.</summary>
    public const int LowestUpperFloor = 4;

    /// <summary>How far from the building's blocks a board may stand.</summary>
    public const int YardReach = 2;

    /// <summary>Courses a FOR SALE board stands tall, and cells either side of its middle.</summary>
    public const int SignTall = 6;
    public const int SignHalfWidth = 1;

    /// <summary>Courses a guard stands tall.</summary>
    public const int GuardTall = 4;

    /// <summary>Fewest cells a found upper floor covers.</summary>
    public const int FloorMinimum = 8;

    private readonly Dictionary<(int x, int y, int z), string> _blocks = new();
    private readonly Dictionary<(int qx, int qy, int qz), string> _quarters = new();
    private readonly List<StructureDoor> _doors = new();
    private readonly List<BuildingFurnitureItem> _furniture = new();
    private readonly List<StructureGuardPost> _guards = new();

    /// <summary>Everything a design holds at one moment, for undo.</summary>
    public sealed class Snapshot
    {
        internal Dictionary<(int x, int y, int z), string> Blocks { get; init; } = new();
        internal Dictionary<(int qx, int qy, int qz), string> Quarters { get; init; } = new();
        internal List<StructureDoor> Doors { get; init; } = new();
        internal List<BuildingFurnitureItem> Furniture { get; init; } = new();
        internal List<StructureGuardPost> Guards { get; init; } = new();
        internal StructureSaleSign? SaleSign { get; init; }
        internal (int X, int Z)? NpcSpawn { get; init; }
        internal BuildingFloorMark? UpperMark { get; init; }
        internal int Price { get; init; }
    }

    /// <summary>Whether a block cell lies on the forge's grid.</summary>
    public static bool InBounds(int x, int y, int z) => x >= 0 && x < Span && y >= 0 && y < Height && z >= 0 && z < Span;

    /// <summary>Block cell to material name.</summary>
    public IReadOnlyDictionary<(int x, int y, int z), string> BlockCells => _blocks;

    /// <summary>Quarter cell (four to a block edge) to material name.</summary>
    public IReadOnlyDictionary<(int qx, int qy, int qz), string> QuarterCells => _quarters;

    public int BlockCount => _blocks.Count;
    public int QuarterCount => _quarters.Count;

    public IReadOnlyList<StructureDoor> Doors => _doors;
    public IReadOnlyList<BuildingFurnitureItem> Furniture => _furniture;
    public IReadOnlyList<StructureGuardPost> GuardPosts => _guards;

    public StructureSaleSign? SaleSign { get; private set; }

    /// <summary>The column the building's settler stands on; null for none.</summary>
    public (int X, int Z)? NpcSpawn { get; private set; }

    /// <summary>The second floor: the course its slab lies on and the box it covers; null for a
    /// single storey.</summary>
    public BuildingFloorMark? UpperMark { get; private set; }

    public bool HasUpperFloor => UpperMark != null;

    public int Price { get; set; }

    /// <summary>The structure this design publishes over; null for a new one.</summary>
    public string? Source { get; set; }

    /// <summary>Counts every change, so a reader can tell the design moved on.</summary>
    public int Version { get; private set; }

    /// <summary>Pieces of furniture that could not be stood when the design was opened.</summary>
    public int DroppedFurniture { get; private set; }

    /// <summary>Whether the storeys' headroom follows the blocks; a design carried across from
    /// the shell model keeps the heights it was given.</summary>
    public bool HeadroomMeasured { get; private set; } = true;

    private int _wallHeight = BuildingDesign.WallHeight, _upperWallHeight = BuildingDesign.WallHeight;

    private void Changed() => Version++;

    // MARK: Opening and saving

    /// <summary>A saved design opened in the forge: a free-form one as it was saved, an older
    /// one carried across.</summary>
    public static FreeBuilding Open(BuildingBlueprint blueprint)
    {
        if (!blueprint.IsFreeForm) return FromLegacy(blueprint);
        var design = new FreeBuilding
        {
            Source = blueprint.Source, Price = blueprint.Price, HeadroomMeasured = blueprint.HeadroomMeasured,
            _wallHeight = blueprint.WallHeight, _upperWallHeight = blueprint.UpperWallHeight,
        };
        foreach (var (cell, material) in StructureCells.Replay(blueprint.Ops, quarter: false))
            design._blocks[cell] = material;
        foreach (var (cell, material) in StructureCells.Replay(blueprint.QuarterOps, quarter: true))
            design._quarters[cell] = material;
        design._doors.AddRange(blueprint.Doors.Select(Copy));
        if (blueprint.GuardPosts is { } posts) design._guards.AddRange(posts.Select(g => g.Copy()));
        design.SaleSign = blueprint.SaleSign?.Copy();
        design.NpcSpawn = blueprint.NpcSpawn is { } spawn ? (spawn.X, spawn.Z) : null;
        design.UpperMark = blueprint.SecondFloor?.Copy();
        design._furniture.AddRange(blueprint.Furniture.Select(f => f.Copy()));
        return design;
    }

    /// <summary>A shell-model design carried into the free-form forge: every cell it publishes,
    /// its settler, its furniture and price, an upper floor mark on its slab, and the headroom it
    /// was given. A design of a special building starts from the library's own structure.</summary>
    public static FreeBuilding FromLegacy(BuildingBlueprint print)
    {
        FreeBuilding design;
        if (print.Source is { Length: > 0 } family && StructureLibrary.IsSpecial(family) && StructureLibrary.Find(family) is { } special)
            design = FromStructure(special);
        else
        {
            design = new FreeBuilding();
            var shell = new BuildingDesign(print);
            foreach (var (cell, block) in BuildingExport.PublishedCells(shell))
                design._blocks[(cell.x, cell.y, cell.z)] = BuildingExport.NameOf(block);
            if (shell.NpcSpawn is { } spawn) design.NpcSpawn = (spawn.X, spawn.Z);
            if (print.UpperFloor.Count > 0)
                design.UpperMark = new BuildingFloorMark
                {
                    Y = print.WallHeight + 1,
                    X0 = print.UpperFloor.Min(c => c.X), X1 = print.UpperFloor.Max(c => c.X),
                    Z0 = print.UpperFloor.Min(c => c.Z), Z1 = print.UpperFloor.Max(c => c.Z),
                };
        }
        design.Source = print.Source;
        design.Price = print.Price;
        design.HeadroomMeasured = false;
        design._wallHeight = print.WallHeight;
        design._upperWallHeight = print.UpperWallHeight;
        design._furniture.Clear();
        design._furniture.AddRange(print.Furniture.Select(f => f.Copy()));
        return design;
    }

    /// <summary>A structure file brought into the forge: its blocks and detail, doors, board,
    /// guards and settler, and its upper floor where one is found.</summary>
    public static FreeBuilding FromStructure(StructureDefinition definition)
    {
        var design = new FreeBuilding { Source = definition.Name, Price = definition.Price };
        StructureCells cells = StructureCells.Of(definition);
        foreach (var (cell, material) in cells.Blocks) design._blocks[cell] = material;
        foreach (var (cell, material) in cells.Quarters) design._quarters[cell] = material;
        design._doors.AddRange(definition.Doors.Select(Copy));
        // A structure that marks no doors has only its DOOR blocks: each box of them is a doorway.
        if (definition.Doors.Count == 0)
            foreach (StructureOp box in StructureCells.Boxes(design._blocks.Where(c => c.Value == "DOOR").ToDictionary(c => c.Key, c => c.Value)))
                design.AddDoor(new StructureDoor { X0 = box.X0, X1 = box.X1, Y0 = box.Y0, Y1 = box.Y1, Z0 = box.Z0, Z1 = box.Z1 }, out _);
        if (definition.GuardPosts is { } posts) design._guards.AddRange(posts.Select(g => g.Copy()));
        design.SaleSign = definition.SaleSign?.Copy();
        if (definition.NpcSpawnX is int sx && definition.NpcSpawnZ is int sz) design.NpcSpawn = (sx, sz);
        design.UpperMark = definition.Storeys > 1 || cells.Quarters.Count > 0 ? design.FindSecondFloor() : null;
        return design;
    }

    /// <summary>The saved form: every cell as boxes, so the same design saves to the same
    /// bytes.</summary>
    public BuildingBlueprint ToBlueprint(string id, string name) => new()
    {
        Id = id, Name = name, Format = BuildingBlueprint.FreeFormFormat,
        Source = Source, Price = Price,
        WallHeight = Headroom(false), UpperWallHeight = Headroom(true), HeadroomMeasured = HeadroomMeasured,
        Ops = StructureCells.Boxes(_blocks),
        QuarterOps = StructureCells.Boxes(_quarters),
        Doors = _doors.Select(Copy).ToList(),
        GuardPosts = _guards.Count == 0 ? null : _guards.Select(g => g.Copy()).ToList(),
        SaleSign = SaleSign?.Copy(),
        NpcSpawn = NpcSpawn is (int nx, int nz) ? new BuildingFootCell { X = nx, Z = nz } : null,
        SecondFloor = UpperMark?.Copy(),
        Furniture = _furniture.Select(f => f.Copy()).ToList(),
    };

    /// <summary>Every cell the design publishes: its blocks, the collision of its furniture and
    /// then its glow where nothing solid stands over the building's own columns, and a clear
    /// standing spot at the settler's column, over its own floor or, where it has none, over
    /// cobble.</summary>
    public Dictionary<(int px, int py, int pz), string> PublishedCells()
    {
        var cells = _blocks.ToDictionary(c => (c.Key.x, c.Key.y, c.Key.z), c => c.Value);
        var columns = _blocks.Keys.Select(c => (c.x, c.z)).ToHashSet();
        // The furniture's collision is baked over every block a piece fills, as the shell model
        // bakes it (BuildingDesign.Build) and as --refit-design and DesignSync take it up, so a
        // piece stops a walker in the world; its glow, below, may take a CLIP cell.
        foreach (BuildingFurnitureItem item in _furniture.Where(f => !BuildingDesign.WalkedOver(f.AssetId)))
            foreach (var p in FurnitureBlocks(item, _ => true))
                if (columns.Contains((p.X, p.Z)) && !SolidAt(p.X, p.Y, p.Z))
                    cells[p] = "CLIP";
        foreach (BuildingFurnitureItem item in _furniture)
            foreach (var p in FurnitureGlow(item))
                if (columns.Contains((p.X, p.Z))
                    && (!cells.TryGetValue(p, out string? inside) || inside == "CLIP" || !BuildingPalette.IsSolid(inside)))
                    cells[p] = "GLOW";
        if (NpcSpawn is (int sx, int sz))
        {
            for (int y = 1; y <= BuildingExport.StandingHeight; y++) cells.Remove((sx, y, sz));
            if (!cells.TryGetValue((sx, 0, sz), out string? floor) || !BuildingPalette.IsSolid(floor))
                cells[(sx, 0, sz)] = "COBBLE";
        }
        return cells;
    }

    // MARK: Cells

    public string? BlockAt(int x, int y, int z) => _blocks.GetValueOrDefault((x, y, z));

    public string? QuarterAt(int qx, int qy, int qz) => _quarters.GetValueOrDefault((qx, qy, qz));

    /// <summary>Whether a block cell holds something a body cannot pass.</summary>
    public bool SolidAt(int x, int y, int z) => _blocks.TryGetValue((x, y, z), out string? material) && BuildingPalette.IsSolid(material);

    /// <summary>Lays a block. A block you can see clears the detail in its cell. Refused off the
    /// grid, for a material that is no block, and where the cell already holds it.</summary>
    public bool SetBlock(int x, int y, int z, string material)
    {
        if (!InBounds(x, y, z) || !BuildingPalette.IsBlock(material)) return false;
        if (_blocks.TryGetValue((x, y, z), out string? was) && was == material) return false;
        _blocks[(x, y, z)] = material;
        if (!StructureCells.SharesWithDetail(material))
            for (int qy = y * 4; qy < y * 4 + 4; qy++)
                for (int qz = z * 4; qz < z * 4 + 4; qz++)
                    for (int qx = x * 4; qx < x * 4 + 4; qx++)
                        _quarters.Remove((qx, qy, qz));
        Changed();
        return true;
    }

    public bool RemoveBlock(int x, int y, int z)
    {
        if (!_blocks.Remove((x, y, z))) return false;
        Changed();
        return true;
    }

    /// <summary>Lays a quarter of detail. Refused for a material that is no detail, in the land
    /// under the first course, and in a block you can see.</summary>
    public bool SetQuarter(int qx, int qy, int qz, string material)
    {
        if (!BuildingPalette.IsQuarter(material) || !InBounds(qx / 4, qy / 4, qz / 4)) return false;
        if (!StructureCells.KeepsDetail(_blocks, qx, qy, qz)) return false;
        if (_quarters.TryGetValue((qx, qy, qz), out string? was) && was == material) return false;
        _quarters[(qx, qy, qz)] = material;
        Changed();
        return true;
    }

    public bool RemoveQuarter(int qx, int qy, int qz)
    {
        if (!_quarters.Remove((qx, qy, qz))) return false;
        Changed();
        return true;
    }

    /// <summary>The box round every block and detail: low corner, then high corner; null for an
    /// empty design.</summary>
    public (int X0, int Y0, int Z0, int X1, int Y1, int Z1)? Bounds()
    {
        if (_blocks.Count == 0 && _quarters.Count == 0) return null;
        var cells = _blocks.Keys.Concat(_quarters.Keys.Select(q => (x: (int)Math.Floor(q.qx / 4.0), y: q.qy / 4, z: (int)Math.Floor(q.qz / 4.0)))).ToList();
        return (cells.Min(c => c.x), cells.Min(c => c.y), cells.Min(c => c.z),
            cells.Max(c => c.x), cells.Max(c => c.y), cells.Max(c => c.z));
    }

    // MARK: Doors

    /// <summary>The door the building is entered by: of the doors that open onto +X, the one on
    /// the lowest course; null when no door opens that way.</summary>
    public static StructureDoor? FrontOf(IEnumerable<StructureDoor> doors, Func<StructureDoor, string> face)
    {
        StructureDoor? front = null;
        foreach (StructureDoor door in doors)
            if (face(door) == "+X" && (front is null || door.Y0 < front.Y0)) front = door;
        return front;
    }

    public StructureDoor? FrontDoor => FrontOf(_doors, FaceOf);

    /// <summary>The face a door opens onto: the side of it from which nothing of the building
    /// stands in the way out, checked +X, -X, +Z, -Z; empty for a door between two rooms.</summary>
    public string FaceOf(StructureDoor door)
    {
        // A door one block wide is one deep both ways, so it may open onto any of the four.
        bool acrossZ = door.X0 == door.X1, acrossX = door.Z0 == door.Z1;
        if (acrossZ)
        {
            if (OpenToward(door, 1, 0)) return "+X";
            if (OpenToward(door, -1, 0)) return "-X";
        }
        if (acrossX)
        {
            if (OpenToward(door, 0, 1)) return "+Z";
            if (OpenToward(door, 0, -1)) return "-Z";
        }
        return "";
    }

    /// <summary>Whether nothing solid stands anywhere past the door along a direction, on its
    /// rows.</summary>
    private bool OpenToward(StructureDoor door, int dx, int dz)
    {
        foreach (var ((x, y, z), material) in _blocks)
        {
            if (y < door.Y0 || y > door.Y1 || !BuildingPalette.IsSolid(material)) continue;
            bool past = dx != 0
                ? z >= door.Z0 && z <= door.Z1 && (dx > 0 ? x > door.X1 : x < door.X0)
                : x >= door.X0 && x <= door.X1 && (dz > 0 ? z > door.Z1 : z < door.Z0);
            if (past) return false;
        }
        return true;
    }

    /// <summary>Why a doorway cannot be marked, or null when it can: it is one block deep, every
    /// cell of it holds a block to open, it has a jamb either side on every row, and it meets no
    /// other door (<paramref name="except"/> aside).</summary>
    public string? DoorProblem(StructureDoor door, StructureDoor? except)
    {
        if (door.X0 > door.X1 || door.Y0 > door.Y1 || door.Z0 > door.Z1) return "A DOOR HAS NO SIZE";
        bool acrossZ = door.X0 == door.X1, acrossX = door.Z0 == door.Z1;
        if (!acrossZ && !acrossX) return "A DOOR IS ONE BLOCK DEEP";
        for (int y = door.Y0; y <= door.Y1; y++)
            for (int z = door.Z0; z <= door.Z1; z++)
                for (int x = door.X0; x <= door.X1; x++)
                    if (BlockAt(x, y, z) is not { } held || StructureCells.SharesWithDetail(held))
                        return "NOTHING THERE TO OPEN - LAY THE DOOR'S BLOCKS FIRST";
        for (int y = door.Y0; y <= door.Y1; y++)
        {
            // A door one block wide stands in a wall that runs either way: its jambs may be on
            // either axis.
            bool jambs = acrossZ && SolidAt(door.X0, y, door.Z0 - 1) && SolidAt(door.X0, y, door.Z1 + 1)
                || acrossX && SolidAt(door.X0 - 1, y, door.Z0) && SolidAt(door.X1 + 1, y, door.Z0);
            if (!jambs) return "A DOOR NEEDS A WALL BLOCK EITHER SIDE FOR ITS HINGES";
        }
        foreach (StructureDoor other in _doors)
        {
            if (ReferenceEquals(other, except)) continue;
            if (door.X0 <= other.X1 && other.X0 <= door.X1 && door.Y0 <= other.Y1 && other.Y0 <= door.Y1
                && door.Z0 <= other.Z1 && other.Z0 <= door.Z1)
                return "THERE IS A DOOR THERE ALREADY";
        }
        return null;
    }

    public bool AddDoor(StructureDoor door, out string? why)
    {
        why = DoorProblem(door, null);
        if (why != null) return false;
        door.Face = FaceOf(door);
        _doors.Add(door);
        Changed();
        return true;
    }

    /// <summary>Keeps a door as it is given, unchecked.</summary>
    public void KeepDoor(StructureDoor door)
    {
        _doors.Add(door);
        Changed();
    }

    public bool RemoveDoor(StructureDoor door)
    {
        if (!_doors.Remove(door)) return false;
        Changed();
        return true;
    }

    // MARK: Floors

    /// <summary>The course furniture of a storey stands on.</summary>
    public int FurnitureBaseY(bool upper) => upper && UpperMark is { } mark ? mark.Y + 1 : 1;

    /// <summary>The highest course of a storey: under the upper slab for the ground floor, the
    /// top of the building otherwise.</summary>
    public int StoreyTop(bool upper)
    {
        int top = Bounds() is { } b ? b.Y1 : FurnitureBaseY(upper);
        if (!upper && UpperMark is { } mark) return mark.Y - 1;
        return top;
    }

    /// <summary>Courses of headroom in a storey: measured from the blocks, or the heights a
    /// carried-across design was given.</summary>
    public int Headroom(bool upper)
    {
        if (!HeadroomMeasured) return upper ? _upperWallHeight : _wallHeight;
        return Math.Max(1, StoreyTop(upper) - FurnitureBaseY(upper) + 1);
    }

    /// <summary>The lowest course above the ground where a slab of solid blocks covers at least
    /// <see cref="FloorMinimum"/> cells inside the ground floor's walls, with room to stand over
    /// it; null where there is none.</summary>
    public BuildingFloorMark? FindSecondFloor()
    {
        if (Bounds() is not { } b) return null;
        for (int y = LowestUpperFloor; y <= b.Y1 - 1; y++)
        {
            var slab = new List<(int x, int z)>();
            for (int z = b.Z0 + 1; z < b.Z1; z++)
                for (int x = b.X0 + 1; x < b.X1; x++)
                    if (SolidAt(x, y, z) && !SolidAt(x, y + 1, z) && !SolidAt(x, y + 2, z)) slab.Add((x, z));
            if (slab.Count < FloorMinimum) continue;
            return new BuildingFloorMark
            {
                Y = y, X0 = slab.Min(c => c.x), X1 = slab.Max(c => c.x), Z0 = slab.Min(c => c.z), Z1 = slab.Max(c => c.z),
            };
        }
        return null;
    }

    /// <summary>Marks the second floor: refused too low to leave a storey under it, off the
    /// grid, or where any cell of it is not solid.</summary>
    public bool SetUpperMark(BuildingFloorMark mark, out string? why)
    {
        why = null;
        if (mark.Y < LowestUpperFloor) why = "THAT IS THE GROUND FLOOR - A SECOND FLOOR NEEDS THREE COURSES UNDER IT";
        else if (mark.X0 > mark.X1 || mark.Z0 > mark.Z1 || !InBounds(mark.X0, mark.Y, mark.Z0) || !InBounds(mark.X1, mark.Y, mark.Z1))
            why = "THE FLOOR RUNS OFF THE GRID";
        else
        {
            // As the plan's own check has it, the mark holds where any cell of it at its height
            // is solid, not every one: the floor it hangs from need not fill it.
            bool floor = false;
            for (int z = mark.Z0; z <= mark.Z1 && !floor; z++)
                for (int x = mark.X0; x <= mark.X1 && !floor; x++)
                    floor = SolidAt(x, mark.Y, z);
            if (!floor) why = "MARK A FLOOR OF SOLID BLOCKS";
        }
        if (why != null) return false;
        UpperMark = mark.Copy();
        Changed();
        return true;
    }

    public void ClearUpperMark()
    {
        if (UpperMark == null) return;
        UpperMark = null;
        _furniture.RemoveAll(f => f.Upper);
        Changed();
    }

    /// <summary>Whether a column of a storey has a solid floor to stand a piece on and room over
    /// it.</summary>
    public bool InteriorFloorCell(int x, int z, bool upper)
    {
        int y = FurnitureBaseY(upper);
        if (upper && UpperMark is { } mark && (x < mark.X0 || x > mark.X1 || z < mark.Z0 || z > mark.Z1)) return false;
        return SolidAt(x, y - 1, z) && !SolidAt(x, y, z);
    }

    /// <summary>Whether a ground-floor column is open floor a body may stand on.</summary>
    public bool OpenFloor(int x, int z) => InteriorFloorCell(x, z, false);

    /// <summary>Every column of a storey that is open floor, within the building's box.</summary>
    public IEnumerable<(int, int)> FloorColumns(bool upper)
    {
        if (Bounds() is not { } b) yield break;
        for (int z = b.Z0; z <= b.Z1; z++)
            for (int x = b.X0; x <= b.X1; x++)
                if (InteriorFloorCell(x, z, upper)) yield return (x, z);
    }

    // MARK: Furniture

    /// <summary>Whether a ground-floor piece stands over a column.</summary>
    public bool FurnitureCovers(int x, int z) =>
        _furniture.Any(f => !f.Upper && FurnitureClip(f).Any(c => c.X == x && c.Z == z));

    /// <summary>How many quarter cells a piece is mounted over its storey's floor: a hanging
    /// piece under the storey's ceiling, anything else at its own mount.</summary>
    public int MountFor(AssetBlueprint asset, bool upper)
    {
        if (!asset.HangsFromCeiling || asset.Cells.Count == 0) return asset.MountCells;
        int column = asset.Cells.Max(c => c.Y) + 1;
        return Math.Max(asset.MountCells, Headroom(upper) * BuildingDesign.CellsPerBlock - column);
    }

    /// <summary>The course a piece stands on.</summary>
    public int StandY(BuildingFurnitureItem item) => FurnitureBaseY(item.Upper) + Math.Max(0, item.Y);

    /// <summary>The blocks a piece fills solidly enough to collide with.</summary>
    public IEnumerable<(int X, int Y, int Z)> FurnitureClip(BuildingFurnitureItem item)
    {
        if (BuildingDesign.ResolveAsset(item.AssetId) is not { } asset) yield break;
        int baseY = StandY(item), mount = MountFor(asset, item.Upper);
        var counts = new Dictionary<(int, int, int), int>();
        foreach (var (x, y, z, _) in BuildingDesign.FurnitureCells(asset, item.Rotation))
        {
            var key = (item.X + x / BuildingDesign.CellsPerBlock, baseY + (y + mount) / BuildingDesign.CellsPerBlock,
                item.Z + z / BuildingDesign.CellsPerBlock);
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }
        foreach (var (cell, count) in counts)
            if (count >= BuildingDesign.ClipThreshold) yield return cell;
    }

    /// <summary>The blocks of a piece that hold a cell of fire.</summary>
    private IEnumerable<(int X, int Y, int Z)> FurnitureGlow(BuildingFurnitureItem item)
        => FurnitureBlocks(item, block => Blocks.Emission(block) > 0);

    /// <summary>The blocks of a piece that hold a cell the test passes.</summary>
    private IEnumerable<(int X, int Y, int Z)> FurnitureBlocks(BuildingFurnitureItem item, Func<BlockType, bool> holds)
    {
        if (BuildingDesign.ResolveAsset(item.AssetId) is not { } asset) return [];
        int baseY = StandY(item), mount = MountFor(asset, item.Upper);
        var lit = new HashSet<(int X, int Y, int Z)>();
        foreach (var (x, y, z, block) in BuildingDesign.FurnitureCells(asset, item.Rotation))
            if (holds(block))
                lit.Add((item.X + x / BuildingDesign.CellsPerBlock, baseY + (y + mount) / BuildingDesign.CellsPerBlock,
                    item.Z + z / BuildingDesign.CellsPerBlock));
        return lit;
    }

    /// <summary>Whether a piece may stand with its corner at a cell of a storey: every column
    /// under it floored, nothing solid in its way, and no other piece of that storey under it.</summary>
    public bool CanPlaceFurniture(string assetId, int x, int z, int rotation, bool upper, out string? why)
    {
        why = null;
        if (BuildingDesign.ResolveAsset(assetId) is not { } asset) { why = "NO SUCH PIECE"; return false; }
        if (upper && UpperMark == null) { why = "MARK THE SECOND FLOOR FIRST"; return false; }
        var piece = new BuildingFurnitureItem { AssetId = assetId, X = x, Z = z, Rotation = rotation, Upper = upper };
        var columns = BuildingDesign.FurnitureCells(asset, rotation)
            .Select(c => (X: x + c.X / BuildingDesign.CellsPerBlock, Z: z + c.Z / BuildingDesign.CellsPerBlock)).Distinct().ToList();
        if (columns.Count == 0) { why = "THE PIECE IS EMPTY"; return false; }
        foreach (var (cx, cz) in columns)
            if (!InteriorFloorCell(cx, cz, upper)) { why = "IT NEEDS A FLOOR UNDER IT"; return false; }
        var clip = FurnitureClip(piece).ToHashSet();
        foreach (var (cx, cy, cz) in clip)
            if (SolidAt(cx, cy, cz)) { why = "SOMETHING STANDS IN THE WAY"; return false; }
        foreach (BuildingFurnitureItem other in _furniture)
        {
            if (other.Upper != upper) continue;
            if (FurnitureClip(other).Any(clip.Contains)) { why = "ANOTHER PIECE STANDS THERE"; return false; }
        }
        return true;
    }

    public bool PlaceFurniture(string assetId, int x, int z, int rotation, bool upper, out string? why)
    {
        if (!CanPlaceFurniture(assetId, x, z, rotation, upper, out why)) return false;
        _furniture.Add(new BuildingFurnitureItem { AssetId = assetId, X = x, Z = z, Rotation = rotation, Upper = upper });
        Changed();
        return true;
    }

    /// <summary>Stands each piece that fits; the rest are counted in
    /// <see cref="DroppedFurniture"/>.</summary>
    public void AdoptFurniture(IEnumerable<BuildingFurnitureItem> items)
    {
        DroppedFurniture = 0;
        foreach (BuildingFurnitureItem item in items.ToList())
            if (!PlaceFurniture(item.AssetId, item.X, item.Z, item.Rotation, item.Upper, out _))
                DroppedFurniture++;
    }

    /// <summary>Keeps the pieces as they are given, unchecked, in place of the design's own.</summary>
    public void KeepFurniture(IEnumerable<BuildingFurnitureItem> items)
    {
        _furniture.Clear();
        _furniture.AddRange(items.Select(f => f.Copy()));
        Changed();
    }

    public bool RemoveFurniture(BuildingFurnitureItem item)
    {
        if (!_furniture.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes out the piece of a storey that stands over a column; null where none does.</summary>
    public BuildingFurnitureItem? RemoveFurnitureAt(int x, int z, bool upper)
    {
        BuildingFurnitureItem? found = _furniture.LastOrDefault(f => f.Upper == upper
            && (f.X == x && f.Z == z || FurnitureClip(f).Any(c => c.X == x && c.Z == z)));
        if (found == null) return null;
        _furniture.Remove(found);
        Changed();
        return found;
    }

    // MARK: The yard: board, guards, settler

    /// <summary>Whether a column lies within <see cref="YardReach"/> of the building's box.</summary>
    private bool InYard(int x, int z, int reach = YardReach) => Bounds() is { } b
        && x >= b.X0 - reach && x <= b.X1 + reach && z >= b.Z0 - reach && z <= b.Z1 + reach;

    /// <summary>Whether something may stand at a cell: on the ground at course 0 or on a solid
    /// block, with nothing solid in the cells it fills.</summary>
    private string? StandProblem(IEnumerable<(int X, int Z)> columns, int y, int tall)
    {
        foreach (var (x, z) in columns)
        {
            if (!InBounds(x, y, z)) return "OFF THE GRID";
            for (int up = y; up < y + tall; up++)
                if (SolidAt(x, up, z)) return "SOMETHING STANDS IN THE WAY";
        }
        return null;
    }

    /// <summary>Why the FOR SALE board cannot stand at a cell facing a way, or null when it can:
    /// near the building, standing on the ground or on a solid block, and clear of the building
    /// across its width and all the way up.</summary>
    public string? SaleSignProblem(int x, int y, int z, string face)
    {
        if (!StructureSaleSign.Faces.Contains(face)) return "A BOARD FACES +X, -X, +Z OR -Z";
        if (!InYard(x, z)) return "TOO FAR FROM THE BUILDING";
        if (y > 0 && !SolidAt(x, y - 1, z)) return "A BOARD STANDS ON SOMETHING";
        var (sx, sz) = StructureSaleSign.Step(face);
        // The board spans across the way it faces.
        var columns = Enumerable.Range(-SignHalfWidth, 2 * SignHalfWidth + 1).Select(i => (x + sz * i, z + sx * i));
        return StandProblem(columns, y, SignTall);
    }

    public bool PlaceSaleSign(int x, int y, int z, string face, out string? why)
    {
        why = SaleSignProblem(x, y, z, face);
        if (why != null) return false;
        SaleSign = new StructureSaleSign { X = x, Y = y, Z = z, Face = face };
        Changed();
        return true;
    }

    /// <summary>Keeps the board as given, or none.</summary>
    public void KeepSaleSign(StructureSaleSign? sign)
    {
        SaleSign = sign?.Copy();
        Changed();
    }

    /// <summary>Whether a guard already stands on a column.</summary>
    public bool GuardCovers(int x, int z) => _guards.Any(g => g.X == x && g.Z == z);

    /// <summary>Why a guard cannot stand at a cell, or null when one can: near the building, on
    /// the ground or a solid block, with room for a body.</summary>
    public string? GuardProblem(int x, int y, int z)
    {
        // A guard keeps to the ground a village holds round the building: its elbow room and yard.
        if (!InYard(x, z, VillagePlacement.ElbowRoom + VillagePlacement.YardReach)) return "TOO FAR FROM THE BUILDING";
        if (y > 0 && !SolidAt(x, y - 1, z)) return "A GUARD STANDS ON SOMETHING";
        return StandProblem([(x, z)], y, GuardTall);
    }

    /// <summary>Posts a guard facing a way; a guard already on the column turns to face it.</summary>
    public bool PlaceGuard(int x, int y, int z, string face, out string? why)
    {
        why = null;
        if (_guards.FirstOrDefault(g => g.X == x && g.Z == z) is { } standing)
        {
            standing.Face = face;
            Changed();
            return true;
        }
        why = GuardProblem(x, y, z);
        if (why != null) return false;
        _guards.Add(new StructureGuardPost { X = x, Y = y, Z = z, Face = face });
        Changed();
        return true;
    }

    public void RemoveGuard(int x, int z)
    {
        if (_guards.RemoveAll(g => g.X == x && g.Z == z) > 0) Changed();
    }

    /// <summary>Keeps the posts as given, or none.</summary>
    public void KeepGuards(IEnumerable<StructureGuardPost>? posts)
    {
        _guards.Clear();
        if (posts != null) _guards.AddRange(posts.Select(g => g.Copy()));
        Changed();
    }

    /// <summary>Stands the settler on a column with a floor; a second press on the same column
    /// takes them off it.</summary>
    public bool PlaceNpcSpawn(int x, int z)
    {
        if (NpcSpawn == (x, z))
        {
            NpcSpawn = null;
            Changed();
            return true;
        }
        if (!SolidAt(x, 0, z) || SolidAt(x, 1, z)) return false;
        NpcSpawn = (x, z);
        Changed();
        return true;
    }

    /// <summary>Keeps the settler's column as given, or none.</summary>
    public void KeepNpcSpawn((int X, int Z)? spawn)
    {
        NpcSpawn = spawn;
        Changed();
    }

    // MARK: Undo

    public Snapshot Take() => new()
    {
        Blocks = new(_blocks), Quarters = new(_quarters),
        Doors = _doors.Select(Copy).ToList(), Furniture = _furniture.Select(f => f.Copy()).ToList(),
        Guards = _guards.Select(g => g.Copy()).ToList(), SaleSign = SaleSign?.Copy(), NpcSpawn = NpcSpawn,
        UpperMark = UpperMark?.Copy(), Price = Price,
    };

    public void Restore(Snapshot snapshot)
    {
        _blocks.Clear();
        foreach (var (cell, material) in snapshot.Blocks) _blocks[cell] = material;
        _quarters.Clear();
        foreach (var (cell, material) in snapshot.Quarters) _quarters[cell] = material;
        _doors.Clear();
        _doors.AddRange(snapshot.Doors.Select(Copy));
        _furniture.Clear();
        _furniture.AddRange(snapshot.Furniture.Select(f => f.Copy()));
        _guards.Clear();
        _guards.AddRange(snapshot.Guards.Select(g => g.Copy()));
        SaleSign = snapshot.SaleSign?.Copy();
        NpcSpawn = snapshot.NpcSpawn;
        UpperMark = snapshot.UpperMark?.Copy();
        Price = snapshot.Price;
        Changed();
    }

    private static StructureDoor Copy(StructureDoor d) => new()
    {
        X0 = d.X0, X1 = d.X1, Y0 = d.Y0, Y1 = d.Y1, Z0 = d.Z0, Z1 = d.Z1, Face = d.Face,
    };
}
