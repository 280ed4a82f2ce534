using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>A saved dungeon: its rooms in the order they are joined, what waits in them, and the
/// rules it is run by. Rooms, spawners, chests and bosses name rooms by their index in
/// <see cref="Rooms"/>.</summary>
public sealed class DungeonBlueprint
{
    /// <summary>The boss door opens once every room is cleared.</summary>
    public const string BossDoorCleared = "allRoomsCleared";

    /// <summary>The boss door is never shut.</summary>
    public const string BossDoorOpen = "open";

    /// <summary>A death wakes the player in the antechamber.</summary>
    public const string RespawnAntechamber = "antechamber";

    /// <summary>A death wakes the player at the checkpoint before the boss, once reached.</summary>
    public const string RespawnBeforeBossRule = "beforeBoss";

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Tier { get; set; } = 1;

    private string? _theme;

    /// <summary>The dungeon's look, by its word. Stone is the plain look and is held as null, so a
    /// stone dungeon's file carries no key at all; "grid" in any case reads as "grid", and any
    /// other word is kept as written.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Theme
    {
        get => _theme;
        set => _theme = string.IsNullOrWhiteSpace(value) || string.Equals(value, "stone", StringComparison.OrdinalIgnoreCase)
            ? null
            : string.Equals(value, "grid", StringComparison.OrdinalIgnoreCase) ? "grid" : value;
    }

    /// <summary>When cleared rooms fill again: "onReEntry" or "never".</summary>
    public string Repopulate { get; set; } = "onReEntry";

    /// <summary>When the boss door opens: <see cref="BossDoorCleared"/> or <see cref="BossDoorOpen"/>.</summary>
    public string BossDoor { get; set; } = BossDoorCleared;

    /// <summary>Where a death wakes the player: <see cref="RespawnAntechamber"/> or
    /// <see cref="RespawnBeforeBossRule"/>.</summary>
    public string Respawn { get; set; } = RespawnAntechamber;

    public List<DungeonRoomRef> Rooms { get; set; } = new();
    public List<DungeonSpawner> Spawners { get; set; } = new();
    public List<DungeonChest> Chests { get; set; } = new();
    public List<DungeonResource> Resources { get; set; } = new();
    public List<DungeonBoss> Bosses { get; set; } = new();
    public List<DungeonLever> Levers { get; set; } = new();

    /// <summary>The music the dungeon plays.</summary>
    public DungeonPlaylist Playlist { get; set; } = new();

    /// <summary>The boss door rule as a switch: on writes <see cref="BossDoorOpen"/>, off
    /// <see cref="BossDoorCleared"/>.</summary>
    [JsonIgnore]
    public bool OpenBossDoor
    {
        get => string.Equals(BossDoor?.Trim(), BossDoorOpen, StringComparison.OrdinalIgnoreCase);
        set => BossDoor = value ? BossDoorOpen : BossDoorCleared;
    }

    /// <summary>The respawn rule as a switch: on writes <see cref="RespawnBeforeBossRule"/>, off
    /// <see cref="RespawnAntechamber"/>.</summary>
    [JsonIgnore]
    public bool RespawnBeforeBoss
    {
        get => string.Equals(Respawn?.Trim(), RespawnBeforeBossRule, StringComparison.OrdinalIgnoreCase);
        set => Respawn = value ? RespawnBeforeBossRule : RespawnAntechamber;
    }
}
