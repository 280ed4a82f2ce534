using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnozo.Entities;

/// <summary>
/// What a player has done in one dungeon, keyed by the site its entrance stands on.
/// </summary>
public sealed class SavedDungeon
{
    /// <summary>Where the dungeon's site stands.</summary>
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>The dungeon's blueprint id.</summary>
    public string Dungeon { get; set; } = "";

    /// <summary>Rooms (by their index in the layout) whose spawners were cleared.</summary>
    public List<int> ClearedRooms { get; set; } = new();

    /// <summary>Rooms whose boss was killed.</summary>
    public List<int> KilledBosses { get; set; } = new();

    /// <summary>Bosses (by their index in the blueprint) whose loot was paid.</summary>
    public List<int> FelledBosses { get; set; } = new();

    /// <summary>Doors a lever opened.</summary>
    public List<int> OpenedDoors { get; set; } = new();

    /// <summary>Chests that were opened.</summary>
    public List<int> OpenedChests { get; set; } = new();

    /// <summary>Rooms whose fight was running when the save was made; kept only for the dungeon
    /// the player stood in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? FightRooms { get; set; }

    /// <summary>Hatches held shut when the save was made, as (room, door) pairs; kept only for
    /// the dungeon the player stood in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int[]>? HeldHatches { get; set; }

    /// <summary>Where the player last touched a checkpoint; null when never.</summary>
    public float? CheckpointX { get; set; }
    public float? CheckpointY { get; set; }
    public float? CheckpointZ { get; set; }
}
