using System.Text.Json.Serialization;

namespace Belnozo.Items;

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
