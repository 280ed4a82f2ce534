using System.Collections.Generic;

namespace Belnozo.Items;

/// <summary>The music a dungeon plays, by mood, as track file names. Empty lists leave the mood to
/// the world's music.</summary>
public sealed class DungeonPlaylist
{
    /// <summary>Played while walking the dungeon.</summary>
    public List<string> Dungeon { get; set; } = new();

    /// <summary>Played while a room's fight runs.</summary>
    public List<string> Combat { get; set; } = new();

    /// <summary>Played while a boss fight runs.</summary>
    public List<string> Boss { get; set; } = new();

    /// <summary>How many tracks are listed across every mood.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Count => Dungeon.Count + Combat.Count + Boss.Count;
}
