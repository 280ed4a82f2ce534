using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>
/// The traps of one stood dungeon, lifted out of its rooms' trap records into the world: each
/// room's traps in the order the room lists them, the rooms in the layout's order. Every trap is a
/// pure function of the clock (<see cref="TrapLaw"/>), so two builds of one dungeon agree.
/// </summary>
public sealed class DungeonTraps
{
    private DungeonTraps(DungeonFeature feature, List<PlacedTrap> all)
    {
        Feature = feature;
        All = all;
    }

    /// <summary>The dungeon the traps stand in.</summary>
    public DungeonFeature Feature { get; }

    public IReadOnlyList<PlacedTrap> All { get; }

    public bool Any => All.Count > 0;

    public static DungeonTraps Build(DungeonFeature feature)
    {
        var all = new List<PlacedTrap>();
        for (int room = 0; room < feature.Layout.Rooms.Count; room++)
        {
            PlacedRoom placed = feature.Layout.Rooms[room];
            var (x, y, z) = feature.LocalToWorld(placed.X, placed.Y, placed.Z);
            var origin = new Vector3(x, y, z);
            IReadOnlyList<RoomTrap> traps = RoomTraps.Of(placed.Room);
            for (int i = 0; i < traps.Count; i++)
                if (PlacedTrap.From(traps[i], placed.Index, i, origin) is { } trap) all.Add(trap);
        }
        return new DungeonTraps(feature, all);
    }

    /// <summary>The traps of one room.</summary>
    public List<PlacedTrap> InRoom(int room) => All.Where(t => t.Room == room).ToList();

    /// <summary>What one strike of a trap deals: its own damage, on the creature damage curve at
    /// the dungeon's tier and trimmed as the ring trims its creatures.</summary>
    public float DamageOf(PlacedTrap trap) =>
        trap.BaseDamage * Mob.TierCurve(CombatTuning.Current.MobDamageTierCurve, Feature.Tier) * Feature.MobScales.Damage;
}
