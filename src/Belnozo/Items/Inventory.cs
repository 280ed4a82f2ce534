namespace Belnozo.Items;

/// The player's inventory: a bag of slots; equipped gear reads the best item
/// held in each equip slot.
public sealed class Inventory
{
    public const int Capacity = 24;

    /// Six reserve slots behind the 6-wide hotbar, used once the bag is full.
    /// Count still reads only the 24-slot bag.
    public const int ReserveSlots = 6;
    public const int AddressableSlots = Capacity + ReserveSlots;

    public static int ReserveIndex(int hotbarSlot)
        => hotbarSlot is < 0 or >= ReserveSlots ? -1 : Capacity + hotbarSlot;
    public static bool IsReserve(int index) => index >= Capacity && index < AddressableSlots;

    int _version;

    /// Places an item at a specific bag slot; refuses occupied/out-of-range/coin.
    /// The load path, where slot indices come from the save file.
    public bool Place(int index, ItemDefinition item)
    {
        if (index < 0 || index >= _slots.Length || _slots[index] != null) return false;
        if (Coins.Is(item.Id)) return false;
        _slots[index] = item;
        _version++;
        return true;
    }

    /// The slot an item sits in, or -1 if it isn't held.
    public int IndexOf(ItemDefinition item)
    {
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i] == item) return i;
        return -1;
    }

    public IEnumerable<ItemDefinition> BagItems
    {
        get { for (int i = 0; i < Capacity; i++) { var it = _slots[i]; if (it != null) yield return it; } }
    }

    public int Version => _version;

    /// The held items in slot order — a dense snapshot, rebuilt only on change
    /// (the hotbar reads Count + indexer every frame; this keeps it alloc-free).
    public IReadOnlyList<ItemDefinition> Items
    {
        get
        {
            if (_builtVersion != _version)
            {
                _dense.Clear();
                foreach (var it in _slots) if (it != null) _dense.Add(it);
                _builtVersion = _version;
            }
            return _dense;
        }
    }
    public int Count
    {
        // Only bag slots are counted, so items in the reserve row never add to Count even though
        // Items lists them.
        get { int n = 0; for (int i = 0; i < Capacity; i++) if (_slots[i] != null) n++; return n; }
    }
    /// <summary>
    /// Full means neither the bag nor the reserve row has room, so a full bag with a free reserve
    /// slot is not full.
    /// </summary>
    public bool IsFull => FreeSlot() < 0;

    int FreeSlot()
    {
        for (int i = 0; i < Capacity; i++) if (_slots[i] == null) return i;
        // The bag is filled first and reserve slots are used only once all 24 bag slots are taken.
        for (int i = Capacity; i < AddressableSlots; i++) if (_slots[i] == null) return i;
        return -1;
    }

    /// First free bag slot (0-23), or -1 — never a slot in the reserve row.
    public int FreeBagSlot()
    {
        for (int i = 0; i < Capacity; i++) if (_slots[i] == null) return i;
        return -1;
    }

    /// True if the item fit (stacked or placed) in the bag or reserve row.
    public bool TryAdd(ItemDefinition item)
    {
        if (Coins.Is(item.Id)) return false; // pickups become money, never slots
        if (item.Stackable)
        {
            // Bag-first fill, then the reserve row.
            foreach (var existing in _slots)
            {
                if (item.Count <= 0) break;
                // Merging walks every slot, bag first and then the reserve row, so the bag stacks
                // are topped up before the reserve ones; the version moves on each partial top-up
                // even if no slot is placed later.
                if (existing == null || !existing.Stackable || existing.Id != item.Id
                    || existing.Count >= existing.MaxStack) continue;
                int space = existing.MaxStack - existing.Count;
                int moved = Math.Min(item.Count, space);
                existing.Count += moved;
                item.Count -= moved;
                _version++;
            }
            // When a merge empties the incoming item it is never stored, so the caller's object
            // isn't held afterwards.
            if (item.Count <= 0) return true; // fully merged, nothing left to place
        }
        int slot = FreeSlot();
        // A stackable item that merged partly and then found no free slot returns false but has
        // still lost the merged count.
        if (slot < 0) return false;
        _slots[slot] = item;
        _version++;
        return true;
    }

    /// As TryAdd but a fresh stack never merges — every add gets its own slot and
    /// its own kept stats.
    public bool TryAddNewSlot(ItemDefinition item)
    {
        int slot = FreeSlot();
        if (slot < 0) return false;
        _slots[slot] = item;
        _version++;
        return true;
    }

    /// Ammo stacks of a given kind, in slot order (the range weapon draws from these).
    public IEnumerable<ItemDefinition> AmmoOf(AmmoKind kind)
        => Items.Where(i => i.Category == ItemCategory.Ammo && i.Ammo == kind && i.Count > 0);

    /// Total ammo of a kind across all stacks.
    public int AmmoCount(AmmoKind kind) => AmmoOf(kind).Sum(i => i.Count);

    public bool Remove(ItemDefinition item)
    {
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i] == item) { _slots[i] = null; _version++; return true; }
        return false;
    }

    /// Pulls up to `wanted` from a held stack; only emptying the stack (which
    /// removes it) moves the version.
    public int TakeFrom(ItemDefinition stack, int wanted)
    {
        if (wanted <= 0 || !Contains(stack)) return 0;
        int take = Math.Min(wanted, stack.Count);
        if (take <= 0) return 0;
        stack.Count -= take;
        // Remove moves the version only when the stack empties; a partial take changes Count in
        // place, and the dense snapshot still shows the right count because it holds the same
        // objects.
        if (stack.Count <= 0) Remove(stack);
        return take;
    }

    public bool Contains(ItemDefinition item)
        => Array.Exists(_slots, i => i == item);

    /// The item in a slot, or null.
    public ItemDefinition? At(int index) => index < 0 || index >= _slots.Length ? null : _slots[index];

    /// Drag-to-swap between two slots; returns false if either index is invalid.
    public bool Reorder(int from, int to)
    {
        if (from < 0 || from >= _slots.Length) return false;
        if (to < 0 || to >= _slots.Length || to == from) return false;
        if (_slots[from] == null) return false;
        (_slots[from], _slots[to]) = (_slots[to], _slots[from]);
        _version++;
        return true;
    }

    public static bool CanMerge(ItemDefinition source, ItemDefinition target)
        => !ReferenceEquals(source, target) && source.Stackable && target.Stackable
           && source.Id == target.Id && target.Count < target.MaxStack;

    /// Drag `from` onto `to` when both hold the same stackable item: tops up
    /// `to` to its limit and keeps any leftover in place. No-op (returns false,
    /// caller falls back to Reorder) otherwise — different items, full target,
    /// or non-stackable.
    public bool TryMerge(int from, int to)
    {
        var source = At(from); var target = At(to);
        if (source == null || target == null || !CanMerge(source, target)) return false;
        int moved = Math.Min(source.Count, target.MaxStack - target.Count);
        target.Count += moved;
        source.Count -= moved;
        // A source slot emptied by the merge is cleared, while a leftover stays in the from slot.
        if (source.Count <= 0) _slots[from] = null;
        _version++;
        return true;
    }

    /// The item filling an equip slot: the best one held, or null.
    /// Ammo never equips — its Slot byte is a stack size, not a gear slot.
    public ItemDefinition? BestFor(EquipSlot slot)
    {
        ItemDefinition? best = null;
        foreach (var item in _slots)
        {
            // Ammo is skipped before SlotOf, since its Slot value would otherwise read as a gear
            // slot.
            if (item == null || item.Category == ItemCategory.Ammo) continue;
            if (SlotOf(item) != slot) continue;
            // A strict greater-than means that on equal scores the item in the lowest slot wins.
            if (best == null || item.PowerScore() > best.PowerScore()) best = item;
        }
        return best;
    }

    /// The equip slot an item belongs in. Weapons share the main hand, so a
    /// weapon that persisted with another slot still lands there.
    public static EquipSlot SlotOf(ItemDefinition item)
        => item.Category == ItemCategory.Weapon
            ? EquipSlot.MainHand
            : item.Slot;

    /// Reorders the bag by category, then slot, then power, then name.
    public void Sort()
    {
        var all = new List<ItemDefinition>(BagItems);
        all.Sort((a, b) =>
        {
            int c = a.Category.CompareTo(b.Category);
            if (c != 0) return c;
            c = SlotOf(a).CompareTo(SlotOf(b));
            if (c != 0) return c;
            // Power is compared b to a, so stronger items come first within a slot; the name then
            // breaks ties so the order is deterministic.
            int p = b.PowerScore().CompareTo(a.PowerScore());
            return p != 0 ? p : string.CompareOrdinal(a.Name, b.Name);
        });
        // Only the bag is cleared and refilled from BagItems; reserve items stay where they are.
        // Every slot past the sorted count ends up empty.
        Array.Clear(_slots, 0, Capacity);
        for (int i = 0; i < all.Count; i++) _slots[i] = all[i];
        _version++;
    }

    readonly ItemDefinition?[] _slots = new ItemDefinition?[Capacity + ReserveSlots];

    // Dense snapshot for callers that want directly indexable order; rebuilt
    // lazily whenever the inventory's version moves.
    int _builtVersion = -1;
    readonly List<ItemDefinition> _dense = new();
}
