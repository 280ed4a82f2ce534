using Belnozo.Items;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// A picture of a player's bag, worn items, hand cell and selection, stamped with the put-down mark
/// current when it was made.
/// </summary>
public sealed record KitSnapshot(
    ItemDefinition?[] Bag, Dictionary<EquipSlot, ItemDefinition> Worn, int HandCell, int Selected)
{
    /// <summary>The latest put-down mark at the time the snapshot was taken.</summary>
    public long Mark { get; init; } = PutDown.Latest;
}
