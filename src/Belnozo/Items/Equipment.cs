#nullable enable

namespace Belnozo.Items;

/// <summary>
/// What a body wears and holds, one thing to a slot, and the stat totals of it all. The totals
/// are summed when the gear changes, not on every read, so a piece edited while it is worn
/// counts its new numbers only once <see cref="RefreshIfEquipped"/> is called.
/// </summary>
public sealed class Equipment
{
    private readonly Dictionary<EquipSlot, ItemDefinition> _worn = new();

    /// <summary>The summed stats of everything worn and held.</summary>
    public StatBlock Totals { get; private set; } = new();

    public ItemDefinition? MainHand => Get(EquipSlot.MainHand);

    /// <summary>Said each time the totals are summed again.</summary>
    public event Action? Changed;

    public ItemDefinition? Get(EquipSlot slot) => _worn.GetValueOrDefault(slot);

    /// <summary>Every filled slot with what fills it, in slot order.</summary>
    public IEnumerable<(EquipSlot Slot, ItemDefinition Item)> Worn =>
        _worn.OrderBy(pair => pair.Key).Select(pair => (pair.Key, pair.Value)).ToList();

    /// <summary>
    /// What a body may take at all: weapons, armour, a mount, food and tools. Materials, assets
    /// and ammunition are carried, never worn.
    /// </summary>
    public static bool CanEquip(ItemDefinition item) => item.Category is ItemCategory.Weapon or ItemCategory.Armour
        or ItemCategory.Vehicle or ItemCategory.Food or ItemCategory.Tool;

    /// <summary>
    /// Puts a thing in its slot and returns what it displaced, or null. A thing no body takes is
    /// refused: nothing changes and null comes back.
    /// </summary>
    public ItemDefinition? Equip(ItemDefinition item)
    {
        if (!CanEquip(item)) return null;
        var slot = Inventory.SlotOf(item);
        var displaced = Get(slot);
        _worn[slot] = item;
        Recount();
        return displaced;
    }

    /// <summary>Takes what a slot holds off the body and returns it, or null for an empty slot.</summary>
    public ItemDefinition? Unequip(EquipSlot slot)
    {
        if (!_worn.Remove(slot, out var item)) return null;
        Recount();
        return item;
    }

    /// <summary>Sums the totals again when <paramref name="item"/> is worn; anything else is left alone.</summary>
    public void RefreshIfEquipped(ItemDefinition item)
    {
        if (_worn.Values.Any(worn => ReferenceEquals(worn, item))) Recount();
    }

    /// <summary>
    /// The stats a blow struck with <paramref name="weapon"/> carries: everything worn, with the
    /// weapon in place of whatever the main hand holds. A null weapon is an empty hand, which
    /// strikes with the bare fist's own numbers.
    /// </summary>
    public StatBlock StatsFor(ItemDefinition? weapon)
    {
        var stats = new StatBlock();
        foreach (var (slot, item) in _worn)
            if (slot != EquipSlot.MainHand) stats.Add(item.Resolved);
        stats.Add(weapon?.Resolved ?? Fist);
        return stats;
    }

    /// <summary>The bare fist: a light blow at a quick pace, and no reach beyond the arm's own.</summary>
    private static readonly StatBlock Fist = new() { [StatKind.Damage] = 4f, [StatKind.AttackSpeed] = 1.4f };

    private void Recount()
    {
        var totals = new StatBlock();
        foreach (var item in _worn.Values) totals.Add(item.Resolved);
        Totals = totals;
        Changed?.Invoke();
    }
}
