namespace Belnozo.Items;

/// <summary>
/// The hotbar: a fixed number of slots backed by the inventory's reserve slots, with one slot selected.
/// </summary>
public sealed class Hotbar
{
    public const int Slots = 6;

    private readonly Inventory _inventory;
    private readonly Equipment _equipment;

    public Hotbar(Inventory inventory, Equipment equipment)
    {
        _inventory = inventory;
        _equipment = equipment;
    }

    /// <summary>
    /// Unequips the main-hand item once it sits in the inventory outside the hotbar's reserve slots.
    /// </summary>
    private void ReleaseWeaponPushedOffTheBar()
    {
        var held = _equipment.MainHand;
        if (held is null) return;
        var at = _inventory.IndexOf(held);
        // An item that is not in the inventory at all stays equipped; only one moved into a
        // non-reserve slot is released.
        if (at < 0 || Inventory.IsReserve(at)) return;
        _equipment.Unequip(EquipSlot.MainHand);
    }

    /// <summary>The selected slot, 0..<see cref="Slots"/>.</summary>
    public int SelectedIndex { get; private set; }

    /// <summary>The item in a hotbar slot, or <c>null</c> for an empty slot or an index out of range.</summary>
    public ItemDefinition? this[int index] => index is >= 0 and < Slots ? _inventory.At(Inventory.ReserveIndex(index)) : null;

    /// <summary>The item in the selected slot.</summary>
    public ItemDefinition? Selected => this[SelectedIndex];

    /// <summary>Selects a slot. Out-of-range indices are ignored.</summary>
    public void Select(int index)
    {
        if (index is >= 0 and < Slots) SelectedIndex = index;
    }

    /// <summary>Moves the selection by <paramref name="delta"/>, wrapping around the ends.</summary>
    public void Cycle(int delta)
    {
        if (delta == 0) return;
        // Adding Slots again keeps the result non-negative when delta is negative: slot 0 moved by
        // -1 becomes slot 5.
        SelectedIndex = ((SelectedIndex + delta) % Slots + Slots) % Slots;
    }

    /// <summary>Moves an inventory item into a hotbar slot; unequips the main-hand item if that pushed it off the bar.</summary>
    public bool Store(int index, ItemDefinition item)
    {
        // A negative reserve index marks a hotbar index that has no reserve slot.
        var reserve = Inventory.ReserveIndex(index);
        if (reserve < 0) return false;
        var from = _inventory.IndexOf(item);
        if (from < 0 || !_inventory.Reorder(from, reserve)) return false;
        // Reordering can shift the held weapon out of the reserve range, so this is checked after
        // every successful move.
        ReleaseWeaponPushedOffTheBar();
        return true;
    }

    /// <summary>Swaps the items held in two hotbar slots; either slot may be empty.</summary>
    public bool Swap(int a, int b)
    {
        var ai = Inventory.ReserveIndex(a);
        var bi = Inventory.ReserveIndex(b);
        if (ai < 0 || bi < 0 || a == b) return false;
        // Swapping two empty slots counts as success with nothing moved.
        if (_inventory.At(ai) is null && _inventory.At(bi) is null) return true;
        // The move always runs from the occupied slot, so a single-item swap also works.
        var moved = _inventory.At(ai) is not null ? _inventory.Reorder(ai, bi) : _inventory.Reorder(bi, ai);
        if (moved) ReleaseWeaponPushedOffTheBar();
        return moved;
    }

    /// <summary>Moves a hotbar slot's item into the bag - into the given bag slot, or the first free one - and refuses when there is none.</summary>
    public bool Stow(int index, int bagIndex = -1)
    {
        var reserve = Inventory.ReserveIndex(index);
        if (reserve < 0 || _inventory.At(reserve) is null) return false;
        // A given bag index outside 0..23 is not refused; it falls back to the first free bag
        // slot.
        var bag = bagIndex is >= 0 and < 24 ? bagIndex : _inventory.FreeBagSlot();
        if (bag < 0 || !_inventory.Reorder(reserve, bag)) return false;
        ReleaseWeaponPushedOffTheBar();
        return true;
    }

    /// <summary>Places an item into the first empty hotbar slot; returns false if all are occupied.</summary>
    public bool TryPlaceInFirstEmpty(ItemDefinition item)
    {
        for (int i = 0; i < Slots; i++)
            if (this[i] is null) return _inventory.Place(Inventory.ReserveIndex(i), item);
        return false;
    }

    /// <summary>Moves an inventory item into the first empty hotbar slot; returns false if all are occupied.</summary>
    public bool TryStoreInFirstEmpty(ItemDefinition item)
    {
        for (int i = 0; i < Slots; i++)
            if (this[i] is null) return Store(i, item);
        return false;
    }

    /// <summary>Hotbar slot index of the given item, or -1.</summary>
    public int IndexOf(ItemDefinition item)
    {
        for (int i = 0; i < Slots; i++) if (ReferenceEquals(this[i], item)) return i;
        return -1;
    }
}
