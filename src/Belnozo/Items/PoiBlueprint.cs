using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.World.Farlands;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// A point of interest as the bench draws it and the world places it: everything in it stands in
/// the placement's local space, around the site at (0, 0). The catalogue keeps one file of these
/// per place (<see cref="PoiDatabase"/>).
/// </summary>
public sealed class PoiBlueprint
{
    /// <summary>What a press of the wall-gate tool does, or would do.</summary>
    public enum WallGateMark
    {
        /// <summary>There is no wall to put a gate through.</summary>
        NoWall,
        /// <summary>The press is too far from the wall.</summary>
        OffTheWall,
        /// <summary>A gate already stands where the press snaps to.</summary>
        AlreadyThere,
        /// <summary>A gate would be put where the press snaps to.</summary>
        Ok,
        /// <summary>A gate was put.</summary>
        Added,
        /// <summary>No gate is near enough to lift.</summary>
        NoneNear,
        /// <summary>A gate was, or would be, lifted.</summary>
        Removed,
    }

    /// <summary>How near (Chebyshev, in cells) a press must come to the wall, or to a gate, to
    /// count.</summary>
    public const int GateReach = 3;

    /// <summary>The most steps one stretch of wall runs; a longer click lays only its end.</summary>
    public const int MaxWallSteps = 320;

    /// <summary>The margin a place's reach keeps past its outermost cell.</summary>
    public const int ReachMargin = 4;

    /// <summary>The widest reach a sky place may have and still fit its claim on a host plate.</summary>
    public const int SkyReachMax = 92;

    /// <summary>The editor's canvas reach for a place on the land.</summary>
    public const int DefaultEditorReach = 160;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public PoiSize Size { get; set; }
    public int Tier { get; set; } = 1;

    /// <summary>The place's share of its pool, in percent.</summary>
    public int Chance { get; set; }

    public PoiPurpose Purpose { get; set; }
    public PoiHabitat Habitat { get; set; }
    public PoiIcon Icon { get; set; }

    /// <summary>A story place is laid by the story alone and never drawn in the wilds.</summary>
    public bool Story { get; set; }

    /// <summary>Stood beside river bridges instead of in the wilds.</summary>
    public bool Bridges { get; set; }

    /// <summary>Who lives at the place, by role; empty for nobody.</summary>
    public string Resident { get; set; } = "";

    /// <summary>How many cells of ground around the site must be buildable.</summary>
    public int Footing { get; set; }

    /// <summary>The ground is levelled dead flat instead of within a band.</summary>
    public bool Flat { get; set; }

    /// <summary>How an island place's island is shaped; null is every default, and is left out
    /// of the file.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PoiIsland? Island { get; set; }

    public List<PoiBuilding> Buildings { get; set; } = new();
    public List<PoiSpawner> Spawners { get; set; } = new();
    public List<PoiBoss> Bosses { get; set; } = new();
    public List<PoiChest> Chests { get; set; } = new();
    public List<PoiResource> Resources { get; set; } = new();
    public List<PoiProp> Props { get; set; } = new();

    /// <summary>Blocks laid straight into the world.</summary>
    public List<AssetCellData> Blocks { get; set; } = new();

    /// <summary>The castle wall, one cell a step.</summary>
    public List<PoiCell> Walls { get; set; } = new();

    /// <summary>The wall stands as a ruin.</summary>
    public bool WallsRuined { get; set; }

    /// <summary>Gates through the castle wall.</summary>
    public List<PoiCell> WallGates { get; set; } = new();

    /// <summary>Where the place's roads join the world's.</summary>
    public List<PoiCell> Gates { get; set; } = new();

    public List<PoiCell> Roads { get; set; } = new();
    public List<PoiCell> Trees { get; set; } = new();

    /// <summary>Doors down into the dungeons the place carries.</summary>
    public List<PoiDungeonDoor> Doors { get; set; } = new();

    /// <summary>Tilled field cells.</summary>
    public List<PoiCell> Plots { get; set; } = new();

    /// <summary>The cliff line the ground is cut to.</summary>
    public List<PoiCell> Cliffs { get; set; } = new();

    /// <summary>The island's shape, never null: <see cref="Island"/> or every default.</summary>
    [JsonIgnore]
    public PoiIsland IslandNudges
    {
        get => Island ?? new PoiIsland();
        set => Island = value;
    }

    [JsonIgnore]
    public bool IsIsland => Habitat == PoiHabitat.Island;

    [JsonIgnore]
    public bool IsSky => Habitat == PoiHabitat.Sky;

    /// <summary>A micro place; a sky place is always one.</summary>
    [JsonIgnore]
    public bool IsMicro => Size == PoiSize.Micro || IsSky;

    /// <summary>How far the editor's canvas reaches: the land's default, or for an island the
    /// whole hull and its pad when that is wider.</summary>
    [JsonIgnore]
    public int EditorReach => IsIsland
        ? Math.Max(DefaultEditorReach, (int)MathF.Ceiling(IslandHulls.MaxExtent(this)) + IslandHulls.PadMargin(this))
        : DefaultEditorReach;

    /// <summary>How far from the site the place's content reaches, with a margin: the ground it
    /// claims. Flax sown round a farm stands inside the reach the farm already had and does not
    /// push it.</summary>
    public int Reach()
    {
        double far = 0;
        void At(double x, double z) => far = Math.Max(far, Math.Sqrt(x * x + z * z));
        void Cell(int x, int z)
        {
            // The cell's far corner, so a cell's whole square is inside the reach.
            At(x < 0 ? x : x + 1, z < 0 ? z : z + 1);
        }
        foreach (PoiBuilding b in Buildings)
        {
            if (StructureLibrary.Find(b.Structure) is { } definition)
            {
                var (x0, z0, sx, sz) = StructureFeature.Anchor(b.X, b.Z, definition.SizeX, definition.SizeZ, b.Rotation);
                Cell(x0, z0);
                Cell(x0 + sx - 1, z0);
                Cell(x0, z0 + sz - 1);
                Cell(x0 + sx - 1, z0 + sz - 1);
            }
            else Cell(b.X, b.Z);
        }
        foreach (PoiCell c in Roads) Cell(c.X, c.Z);
        foreach (PoiCell c in Trees) Cell(c.X, c.Z);
        foreach (PoiCell c in Plots) Cell(c.X, c.Z);
        foreach (PoiCell c in Walls) Cell(c.X, c.Z);
        foreach (PoiCell c in WallGates) Cell(c.X, c.Z);
        foreach (PoiCell c in Gates) Cell(c.X, c.Z);
        foreach (PoiCell c in Cliffs) Cell(c.X, c.Z);
        foreach (AssetCellData c in Blocks) Cell(c.X, c.Z);
        foreach (PoiProp p in Props) Cell(p.X, p.Z);
        foreach (PoiSpawner s in Spawners) Cell(s.X, s.Z);
        foreach (PoiChest c in Chests) Cell(c.X, c.Z);
        foreach (PoiBoss b in Bosses) Cell(b.X, b.Z);
        foreach (PoiDungeonDoor d in Doors) Cell(d.X, d.Z);
        foreach (PoiResource r in Resources)
            if (r.Kind != World.ResourceKind.Flax) Cell(r.X, r.Z);
        return Math.Max(Footing, (int)Math.Ceiling(far) + ReachMargin);
    }

    /// <summary>What keeps this place off the sky plates, or null when nothing does (and always
    /// null for a place that is not a sky place).</summary>
    public string? SkyProblem()
    {
        if (!IsSky) return null;
        if (Doors.Count > 0) return "A SKY PLACE STANDS ON ONE PLATE - IT HAS NO DUNGEON DOOR";
        if (Walls.Count > 0) return "A SKY PLACE STANDS ON ONE PLATE - IT HAS NO CASTLE WALL";
        if (Cliffs.Count > 0) return "A SKY PLACE STANDS ON ONE LEVEL PLATE - IT HAS NO CLIFF LINE";
        if (Reach() > SkyReachMax) return $"TOO WIDE FOR A SKY PLATE - KEEP IT WITHIN {SkyReachMax} OF THE MIDDLE";
        return null;
    }

    /// <summary>What keeps this place off the islands, or null when nothing does (and always null
    /// for a place that is not an island place).</summary>
    public string? IslandProblem()
    {
        if (!IsIsland) return null;
        if (Doors.Count > 0) return "NO DUNGEON HANGS UNDER AN ISLAND YET - TAKE THE DOOR OUT";
        if (!IslandHulls.Fits(this)) return "TOO WIDE FOR AN ISLAND - BRING IT IN TOWARD THE MIDDLE";
        return null;
    }

    /// <summary>Drops island settings that say nothing: a place off the islands, or one whose
    /// island is every default, carries none.</summary>
    public void NormaliseIsland()
    {
        if (!IsIsland || Island is { IsDefault: true }) Island = null;
    }

    /// <summary>A fresh copy of the place turned by quarter rounds: a cell (x, z) goes to
    /// (-z - 1, x) each quarter, things that face turn with it, and a building keeps its whole
    /// footprint on the turned footprint.</summary>
    public PoiBlueprint Turned(int quarters)
    {
        PoiBlueprint copy = JsonSerializer.Deserialize<PoiBlueprint>(JsonSerializer.Serialize(this))!;
        int turns = ((quarters % 4) + 4) % 4;
        for (int q = 0; q < turns; q++) copy.TurnQuarter();
        return copy;
    }

    private void TurnQuarter()
    {
        foreach (PoiBuilding b in Buildings)
        {
            // A structure is anchored at its centre, and an even depth puts the extra cell on the
            // high side, so the centre moves with the footprint rather than with the cell.
            int odd = StructureLibrary.Find(b.Structure) is { } definition
                ? ((b.Rotation & 1) == 0 ? definition.SizeZ : definition.SizeX) & 1
                : 1;
            (b.X, b.Z) = (-b.Z - odd, b.X);
            b.Rotation = (b.Rotation + 1) & 3;
        }
        foreach (PoiCell c in Roads.Concat(Trees).Concat(Plots).Concat(Walls).Concat(WallGates).Concat(Gates).Concat(Cliffs))
            (c.X, c.Z) = (-c.Z - 1, c.X);
        foreach (AssetCellData c in Blocks) (c.X, c.Z) = (-c.Z - 1, c.X);
        foreach (PoiProp p in Props) { (p.X, p.Z) = (-p.Z - 1, p.X); p.Rotation = (p.Rotation + 1) & 3; }
        foreach (PoiSpawner s in Spawners) (s.X, s.Z) = (-s.Z - 1, s.X);
        // A chest inside a building also keeps its cell in the building's own space
        // (InteriorLocalX/Z), which turns with the building and is left as it is.
        foreach (PoiChest c in Chests) { (c.X, c.Z) = (-c.Z - 1, c.X); c.Rotation = (c.Rotation + 1) & 3; }
        foreach (PoiBoss b in Bosses) { (b.X, b.Z) = (-b.Z - 1, b.X); b.Rotation = (b.Rotation + 1) & 3; }
        foreach (PoiResource r in Resources) (r.X, r.Z) = (-r.Z - 1, r.X);
        foreach (PoiDungeonDoor d in Doors) (d.X, d.Z) = (-d.Z - 1, d.X);
    }

    /// <summary>Lays the castle wall from the last corner to this one, one cell a step of the
    /// longer axis, or takes those cells out when <paramref name="erase"/> is set. With no last
    /// corner, or a stretch longer than <see cref="MaxWallSteps"/>, only the clicked cell
    /// counts.</summary>
    public void DrawWall((int X, int Z)? from, (int X, int Z) to, bool erase = false)
    {
        List<(int X, int Z)> line = WallLine(from, to);
        if (erase)
        {
            var gone = line.ToHashSet();
            Walls.RemoveAll(c => gone.Contains((c.X, c.Z)));
            return;
        }
        var laid = Walls.Select(c => (c.X, c.Z)).ToHashSet();
        foreach (var cell in line)
            if (laid.Add(cell)) Walls.Add(new PoiCell { X = cell.X, Z = cell.Z });
    }

    private static List<(int X, int Z)> WallLine((int X, int Z)? from, (int X, int Z) to)
    {
        long n = from is { } a ? Math.Max(Math.Abs((long)to.X - a.X), Math.Abs((long)to.Z - a.Z)) : 0;
        if (n == 0 || n > MaxWallSteps) return [to];
        (int X, int Z) start = from!.Value;
        var path = new List<(int X, int Z)>((int)n + 1);
        for (long t = 0; t <= n; t++)
            path.Add(((int)(start.X + ((long)to.X - start.X) * t / n), (int)(start.Z + ((long)to.Z - start.Z) * t / n)));
        return path;
    }

    /// <summary>Where a gate pressed at <paramref name="spot"/> would stand: snapped onto the
    /// nearest wall cell, and what the press would do there. Nothing is changed.</summary>
    public (WallGateMark Mark, PoiCell? Cell) WallGateToMark((int X, int Z) spot)
    {
        if (Walls.Count == 0) return (WallGateMark.NoWall, null);
        PoiCell nearest = Walls.MinBy(c => Chebyshev(c, spot) * 1_000_000L + Square(c, spot))!;
        if (Chebyshev(nearest, spot) > GateReach) return (WallGateMark.OffTheWall, null);
        if (WallGates.Any(g => Chebyshev(g, (nearest.X, nearest.Z)) <= GateReach))
            return (WallGateMark.AlreadyThere, nearest);
        return (WallGateMark.Ok, new PoiCell { X = nearest.X, Z = nearest.Z });
    }

    /// <summary>The gate a lifting press at <paramref name="spot"/> would take out, if any.
    /// Nothing is changed.</summary>
    public (WallGateMark Mark, PoiCell? Cell) WallGateToLift((int X, int Z) spot)
    {
        PoiCell? near = WallGates.Where(g => Chebyshev(g, spot) <= GateReach)
            .MinBy(g => Chebyshev(g, spot) * 1_000_000L + Square(g, spot));
        return near is null ? (WallGateMark.NoneNear, null) : (WallGateMark.Removed, near);
    }

    /// <summary>Puts a gate through the wall where a press at <paramref name="spot"/> snaps to,
    /// or with <paramref name="remove"/> lifts the gate nearest it.</summary>
    public WallGateMark MarkWallGate((int X, int Z) spot, bool remove = false)
    {
        if (remove)
        {
            var (lift, gate) = WallGateToLift(spot);
            if (gate is not null) WallGates.Remove(gate);
            return lift;
        }
        var (mark, cell) = WallGateToMark(spot);
        if (mark != WallGateMark.Ok) return mark;
        WallGates.Add(cell!);
        return WallGateMark.Added;
    }

    private static long Chebyshev(PoiCell c, (int X, int Z) spot) =>
        Math.Max(Math.Abs((long)c.X - spot.X), Math.Abs((long)c.Z - spot.Z));

    private static long Square(PoiCell c, (int X, int Z) spot) =>
        ((long)c.X - spot.X) * ((long)c.X - spot.X) + ((long)c.Z - spot.Z) * ((long)c.Z - spot.Z);
}

/// <summary>A door cut in a building's interior wall, into a dungeon declared under the same
/// poi.</summary>
public sealed class PoiInteriorDoor
{
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>The dungeon this door leads into.</summary>
    public string Dungeon { get; set; } = "";

    /// <summary>Which of the dungeon entrance's mouths this door is bolted to: false the lower,
    /// true the upper.</summary>
    public bool Upper { get; set; }
}

/// <summary>A building standing inside a placement's footprint, in the placement's local
/// space.</summary>
public sealed class PoiBuilding
{
    /// <summary>How high a building may be raised above the ground it stands on.</summary>
    public const int MaxLift = 192;

    public int X { get; set; }
    public int Z { get; set; }
    public int Rotation { get; set; }
    public string Structure { get; set; } = "";
    public bool Furnished { get; set; }

    /// <summary>The gap between the ground a building stands on and its foundation floor - written
    /// out only where it is set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Lift { get; set; }

    public List<BuildingFurnitureItem> Furniture { get; set; } = new();

    /// <summary>Doors cut in the building's interior wall, into dungeons placed in this poi.</summary>
    public List<PoiInteriorDoor> Doors { get; set; } = new();
}

/// <summary>One cell in the blueprint's local space.</summary>
public sealed class PoiCell
{
    public int X { get; set; }
    public int Z { get; set; }
}

/// <summary>An ornament in a point of interest, such as a tree.</summary>
public sealed class PoiProp
{
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>Which ornament it is, by its definition's id.</summary>
    public string AssetId { get; set; } = "";

    /// <summary>Which way it faces, 0-3 - the same rotation a building is placed with.</summary>
    public int Rotation { get; set; }
}

/// <summary>A boss placed in a point of interest.
///
/// <see cref="Card"/> is the boss themselves. <see cref="Appears"/> says whether the boss waits
/// for its arena to be cleared, and <see cref="Respawn"/> whether it comes back after a
/// kill.</summary>
public sealed class PoiBoss
{
    public const float OutOfTheDoor = 2.5f;

    /// <summary>The highest a boss is raised.</summary>
    public const int MaxRise = 256;

    public const string AppearsCleared = "cleared";
    public const string AppearsAlways = "always";

    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>Written out only where it is not zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Rise { get; set; }

    public int Rotation { get; set; }

    public int? Building { get; set; }

    /// <summary>The boss themselves.</summary>
    public DungeonBoss Card { get; set; } = new();

    /// <summary>AppearsCleared withholds the boss until its arena is cleared; AppearsAlways does
    /// not. Any other spelling reads as Cleared.</summary>
    public string Appears { get; set; } = AppearsCleared;

    /// <summary>"never" makes the boss a one-time event.</summary>
    public string Respawn { get; set; } = "never";

    /// <summary>The music played for the fight; empty for the default.</summary>
    public string Music { get; set; } = "";

    /// <summary>
    /// Only a case-insensitive "always" stops the wait; any other value, empty included, means the
    /// boss waits for the clear.
    /// </summary>
    public bool WaitsForTheClear => !string.Equals(Appears, AppearsAlways, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compared without regard to case; every other value lets the boss come back.
    /// </summary>
    public bool OnceOnly => string.Equals(Respawn, "never", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A point monsters spawn at in a point of interest.</summary>
public sealed class PoiSpawner
{
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>Written out only where it is not zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Rise { get; set; }

    /// <summary>Which monster is spawned.</summary>
    public string Mob { get; set; } = "wolf";
    public int Count { get; set; } = 2;

    /// <summary>When the spawn point is filled again.</summary>
    public string Respawn { get; set; } = "onReEntry";

    /// <summary>Stat changes applied to the monsters this point puts down.</summary>
    public MobStatOverride Override { get; set; } = new();

    /// <summary>How its monsters are held: loose, or penned in. Written out only where penned.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Entities.MobHarness Harness { get; set; }

    /// <summary>What the point stands: a pack where unset, or a boss
    /// (<see cref="Entities.MobKind.SpawnerBoss"/>). Written out only where set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Kind { get; set; }
}

/// <summary>A chest placed in a point of interest - and inside a building the point of interest
/// carries, when <see cref="InteriorBuilding"/> says so.</summary>
public sealed class PoiChest
{
    public int X { get; set; }
    public int Z { get; set; }
    public string Asset { get; set; } = "loot_chest_common";

    public int Rotation { get; set; }

    /// <summary>The building (by its index in a placement's Buildings) this chest sits inside;
    /// null where the chest stands in the open.</summary>
    public int? InteriorBuilding { get; set; }

    /// <summary>The cell in <see cref="InteriorBuilding"/>'s local space this chest stands at -
    /// which is how it is matched back to its furniture item.</summary>
    public int? InteriorLocalX { get; set; }
    public int? InteriorLocalZ { get; set; }

    /// <summary>What is put inside it.</summary>
    public List<LootEntry> Loot { get; set; } = new();
}

/// <summary>A resource pit placed in a point of interest.</summary>
public sealed class PoiResource
{
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>Which ore the pit holds where it does not take its ring's.</summary>
    public World.ResourceKind Kind { get; set; } = World.ResourceKind.Copper;

    /// <summary>Which pit model, by asset id. Empty is the default pit for the ore.</summary>
    public string Asset { get; set; } = "";

    /// <summary>True where this cell's ore is its ring's own (<see cref="World.WorldRings.OreAt"/>)
    /// rather than <see cref="Kind"/>.</summary>
    public bool RingOre { get; set; }

    /// <summary>What ore a pit holds at a cell - its ring's where <see cref="RingOre"/> is set,
    /// else <see cref="Kind"/>.</summary>
    public World.ResourceKind KindAt(int worldX, int worldZ)
    {
        if (!RingOre)
        {
            return Kind;
        }

        // The stored Kind is not consulted at all while RingOre is set.
        return World.WorldRings.OreAt(worldX, worldZ);
    }

    /// <summary>Which pit stands at a cell, for the ore <see cref="KindAt"/> says it holds.</summary>
    public string AssetFor(int worldX, int worldZ)
    {
        World.ResourceKind kind = KindAt(worldX, worldZ);
        if (!RingOre)
        {
            return Asset.Length > 0
                ? Asset
                : World.ResourceSpots.PitAsset(kind);
        }

        // With RingOre set, the stored asset is used only for its shape; an asset with no known
        // shape falls back to the shape type's default.
        PitShape shape = World.ResourceSpots.ShapeOf(Asset).GetValueOrDefault();
        return World.ResourceSpots.PitAsset(kind, shape);
    }

    /// <summary>How long the pit takes to come back, in seconds.</summary>
    public float RespawnSeconds { get; set; }

    /// <summary>
    /// Ignores RingOre and always uses the stored Kind.
    /// </summary>
    public string AssetFor() =>
        Asset.Length > 0 ? Asset : World.ResourceSpots.PitAsset(Kind);
}

/// <summary>A way into a dungeon, sitting in a point of interest and naming which dungeon in the
/// same blueprint it leads into.</summary>
public sealed class PoiDungeonDoor
{
    public int X { get; set; }
    public int Z { get; set; }
    public string Dungeon { get; set; } = "";
}
