using System;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core;

// THE DOORS - the server-side authority for the bag, the hotbar and what the body wears, gathered. A request names a SQUARE and the content it
// saw; this class re-addresses it and re-does the square's own acceptance test, so a stale packet finds nothing and does nothing. It returns a Verdict
// so a refusal can say the same words on the same player's screen either side of the wire.
public static class BagRequests
{
    // WORDS a bag refusal must NOT be able to drift from - named once, here, so a reworded refusal cannot reach one site and miss the other.
    public const string BagFullSwap  = "YOUR BAG IS FULL - MAKE ROOM FOR WHAT COMES OFF";
    public const string CannotUse    = "YOU CANNOT USE THAT";
    public const string NoSlotForSplit = "THE BAG IS FULL - NO SLOT FOR THE NEW STACK";
    public const string BagFull      = "YOUR BAG IS FULL";
    public const string HandIsTheBars = "THE HAND IS THE BAR'S TO EMPTY";
    public const string MountOut     = "PUT YOUR MACHINE AWAY FIRST  H";

    // THE LOOKUP THAT TRUSTS THE NAME, NOT THE FIELD. A request is a square AND THE CONTENT THE REQUESTER SAW - asked fresh, every time.
    // Count sentinel is -1: a request at -1 accepts any count; otherwise a stack must still hold the count the requester saw.
    public static ItemDefinition Named(Player player, int square, string id, int count = -1)
    {
        // An OUT-OF-RANGE SQUARE IS A MISS
        if (square < 0 || square >= 30) return null;
        var item = player.Inventory.At(square);
        if (item is null) return null;  // the square no longer holds it - stale
        // AND THE NAME - the square's CURRENT content along with its emptiness.
        if (!string.Equals(item.Id, id ?? "", StringComparison.OrdinalIgnoreCase)) return null;
        // THE ACCEPTED COUNT - PINNED TO WHAT THE REQUESTER SAW.
        if (count >= 0 && item.Stackable && item.Count != count) return null;
        return item;
    }

    // An empty square holds only an empty claim.
    public static bool Holds(Player player, int square, string id)
    {
        if (square < 0 || square >= 30) return false;
        var item = player.Inventory.At(square);
        // Names compare case-insensitively, and a null id counts as "".
        if (item is not null) return string.Equals(item.Id, id ?? "", StringComparison.OrdinalIgnoreCase);
        return string.IsNullOrEmpty(id);
    }

    /// <summary>
    /// A stow request (to &lt; 0) carries an empty OtherId, and Apply skips the destination check
    /// for it.
    /// </summary>
    public static ItemRequest MoveOf(Player player, int from, int to, ItemFlags flags = ItemFlags.None)
    {
        var request = new ItemRequest
        {
            Kind = ItemKind.Move,
            Flags = flags,
            From = (short)from,
            To = (short)to,
            Id = player.Inventory.At(from)?.Id ?? "",
            OtherId = to < 0 ? "" : player.Inventory.At(to)?.Id ?? "",
            Count = CountOf(player.Inventory.At(from))
        };
        return request;
    }

    public static ItemRequest AtSquare(Player player, ItemKind kind, ItemDefinition item, int amount = 0) =>
        new ItemRequest { Kind = kind, From = (short)player.Inventory.IndexOf(item), Id = item.Id, Count = CountOf(item), Amount = amount };

    public static ItemRequest SortOf() => new ItemRequest { Kind = ItemKind.Sort };

    public static ItemRequest UnequipOf(EquipSlot slot) => new ItemRequest { Kind = ItemKind.Unequip, Slot = (byte)slot };

    public static ItemRequest DropCoinsOf(int amount) => new ItemRequest { Kind = ItemKind.DropCoins, Amount = amount };

    public static ItemRequest CombineOf(Player player, ItemDefinition target, ItemDefinition dragged) =>
        new ItemRequest
        {
            Kind = ItemKind.Combine,
            From = (short)player.Inventory.IndexOf(target),
            To = (short)player.Inventory.IndexOf(dragged),
            Id = target.Id,
            OtherId = dragged.Id
        };

    /// <summary>
    /// Always 0 for an empty square or a non-stackable, which matches Named ignoring count for
    /// those.
    /// </summary>
    private static int CountOf(ItemDefinition item) => item is null || !item.Stackable ? 0 : item.Count;

    // Squares 24..29 are the reserve, one per hotbar row; -1 stows a reserve item off the hotbar.
    public static Verdict Move(Player player, int from, int to, bool noMerge = false, bool follow = true)
    {
        var inventory = player.Inventory;
        // A bad source square is stale, because the requester saw something that is gone. A bad
        // destination is a plain refusal.
        if (from < 0 || from >= 30) return Verdict.Stale;
        var item = inventory.At(from);
        if (item is null) return Verdict.Stale;
        if (to < -1 || to >= 30) return Verdict.No();

        bool fromReserve = Inventory.IsReserve(from);
        // Only a reserve item can be stowed with -1.
        if (to == -1 && !fromReserve) return Verdict.No();
        // Moving onto the same square succeeds and changes nothing.
        if (to == from) return Verdict.Ok;

        bool toReserve = to >= 0 && Inventory.IsReserve(to);
        // Row is square minus 24, so square 27 is row 3.
        int fromRow = fromReserve ? from - 24 : -1;
        int toRow = toReserve ? to - 24 : -1;

        // A merge is tried first. Only when it is skipped or fails does the item reorder, store,
        // swap or stow. When to < 0, Merge is never called.
        if (to < 0 || noMerge || !Merge(player, from, to))
        {
            if (!fromReserve && !toReserve) inventory.Reorder(from, to);
            else if (!fromReserve) player.Hotbar.Store(toRow, item);
            else if (toReserve) player.Hotbar.Swap(fromRow, toRow);
            else player.Hotbar.Stow(fromRow, to);
        }

        if (follow && toReserve)
        {
            int selected = player.Hotbar.SelectedIndex;
            // && binds before ||. Re-selects the held row when the move touched it, so the hand
            // follows the new content.
            if (!fromReserve && toRow == selected || fromReserve && (toRow == selected || fromRow == selected))
                player.UseHotbarSlot(selected);
        }
        return Verdict.Ok;
    }

    // The item in the main hand never merges away.
    private static bool Merge(Player player, int from, int to) =>
        !ReferenceEquals(player.Equipment.MainHand, player.Inventory.At(from)) && player.Inventory.TryMerge(from, to);

    public static Verdict Sort(Player player)
    {
        player.Inventory.Sort();
        return Verdict.Ok;
    }

    public static Verdict Split(Player player, int square, int amount)
    {
        var item = player.Inventory.At(square);
        if (item is null || !item.Stackable || item.Count <= 1) return Verdict.Stale;
        // At least 1 always stays behind. With 10 in the stack, amount 15 becomes 9 and amount 0
        // becomes 1.
        amount = Math.Clamp(amount, 1, item.Count - 1);
        var split = item.Clone();
        split.Count = amount;
        // The original shrinks only after the new stack finds a slot, so a failed split changes
        // nothing.
        if (!player.Inventory.TryAddNewSlot(split)) return Verdict.No(NoSlotForSplit);
        item.Count -= amount;
        return Verdict.Ok;
    }

    public static Verdict Equip(Player player, ItemDefinition item)
    {
        // While the mount is in use, only the same mount can be equipped again.
        if (item.Slot == EquipSlot.Mount && player.MountInUse)
        {
            var mount = player.Equipment.Get(EquipSlot.Mount);
            if (mount is not null && !ReferenceEquals(mount, item)) return Verdict.No(MountOut);
        }
        if (item.Category == ItemCategory.Weapon)
        {
            int square = player.Inventory.IndexOf(item);
            // This hotbar placement stays even when the equip below fails, which is why
            // EquipPressed checks Version.
            if (!Inventory.IsReserve(square)) player.Hotbar.TryStoreInFirstEmpty(item);
        }
        if (!player.EquipFromInventory(item))
        {
            // Refusal words in order: gear tier first, then a full bag, then the generic line.
            return Verdict.No(!GearTier.Allows(player, item) ? GearTier.Refusal(item)
                : player.Inventory.IsFull ? BagFullSwap
                : CannotUse);
        }
        if (item.Category == ItemCategory.Weapon)
        {
            int row = player.Hotbar.IndexOf(item);
            if (row >= 0) player.UseHotbarSlot(row);
        }
        return Verdict.Ok;
    }

    // Reports the request when the equip went through or the bag changed anyway.
    public static Verdict EquipPressed(Player player, ItemDefinition item, Action<ItemRequest> report)
    {
        // Built before Equip, so From is the square the item held when it was pressed.
        var request = AtSquare(player, ItemKind.Equip, item);
        int version = player.Inventory.Version;
        var verdict = Equip(player, item);
        if (verdict.Done || player.Inventory.Version != version) report?.Invoke(request);
        return verdict;
    }

    public static Verdict Unequip(Player player, EquipSlot slot)
    {
        // The main hand is never emptied by a request.
        if (slot == EquipSlot.MainHand) return Verdict.No(HandIsTheBars);
        if (player.Equipment.Get(slot) is null) return Verdict.Stale;
        if (slot == EquipSlot.Mount && player.MountInUse) return Verdict.No(MountOut);
        if (!player.UnequipToInventory(slot)) return Verdict.No(BagFull);
        return Verdict.Ok;
    }

    public static Verdict Drop(Player player, ItemDefinition item, EntityManager ground)
    {
        // With no ground, the item is relinquished and no entity is spawned.
        if (ground is not null) ground.DropFromInventory(player, item);
        else player.RelinquishItem(item);
        return Verdict.Ok;
    }

    public static Verdict DropCoins(Player player, int amount, EntityManager ground)
    {
        // A non-positive amount is refused before anything is spent.
        if (amount <= 0 || !player.TrySpend(amount)) return Verdict.No();
        // Without ground the coins are still spent, but nothing lands.
        if (ground is not null)
        {
            var coins = Coins.Mint();
            coins.Count = amount;
            ground.DropLooseFor(player, coins);
        }
        return Verdict.Ok;
    }

    public static Verdict Eat(Player player, ItemDefinition item, bool taught = false)
    {
        Meal meal = player.Eat(item, taught);
        // One is consumed only when the meal was actually eaten.
        if (meal != Meal.Eaten) return Verdict.No(Meals.Says(meal));
        player.ConsumeOne(item);
        return Verdict.Ok;
    }

    public static Verdict Apply(Player player, in ItemRequest r, EntityManager? ground = null, bool taught = false)
    {
        switch (r.Kind)
        {
            case ItemKind.Move:
                // Move, Equip, Eat and Separate leave count unpinned. Drop and Split pin it.
                if (Named(player, r.From, r.Id) is null) return Verdict.Stale;
                if (r.To >= 0 && !Holds(player, r.To, r.OtherId)) return Verdict.Stale;
                return Move(player, r.From, r.To, (r.Flags & ItemFlags.NoMerge) != 0, (r.Flags & ItemFlags.NoFollow) == 0);
            case ItemKind.Equip:
            {
                var item = Named(player, r.From, r.Id);
                return item is null ? Verdict.Stale : Equip(player, item);
            }
            case ItemKind.Unequip:
                // The raw byte is checked before it is trusted as an EquipSlot.
                if (!Enum.IsDefined((EquipSlot)r.Slot)) return Verdict.No();
                return Unequip(player, (EquipSlot)r.Slot);
            case ItemKind.Drop:
            {
                var item = Named(player, r.From, r.Id, r.Count);
                return item is null ? Verdict.Stale : Drop(player, item, ground);
            }
            case ItemKind.DropCoins:
                return DropCoins(player, r.Amount, ground);
            case ItemKind.Eat:
            {
                var item = Named(player, r.From, r.Id);
                return item is null ? Verdict.Stale : Eat(player, item, taught);
            }
            case ItemKind.Sort:
                return Sort(player);
            case ItemKind.Split:
                return Named(player, r.From, r.Id, r.Count) is not null ? Split(player, r.From, r.Amount) : Verdict.Stale;
            case ItemKind.Combine:
            {
                var target = Named(player, r.From, r.Id);
                var dragged = Named(player, r.To, r.OtherId);
                // A drag onto its own square is treated as stale.
                if (target is null || dragged is null || ReferenceEquals(target, dragged)) return Verdict.Stale;
                PairResult result = PairDoors.Combine(player, target, dragged);
                return result.Done ? Verdict.Ok : Verdict.No(result.Notice ?? "");
            }
            case ItemKind.Separate:
            {
                var item = Named(player, r.From, r.Id);
                if (item is null) return Verdict.Stale;
                PairResult result = PairDoors.Separate(player, item);
                return result.Done ? Verdict.Ok : Verdict.No(result.Notice ?? "");
            }
            default:
                // An unknown kind is neither stale nor refused.
                return new Verdict(ItemOutcome.NotNow);
        }
    }

    public readonly record struct Verdict(ItemOutcome Outcome, string Line = "")
    {
        public bool Done => Outcome == ItemOutcome.Done;

        // Nothing REJECTED is silent - a refusal SAYS WHY when it has words.
        public static Verdict No(string line = "") => new(ItemOutcome.Refused, line);

        public static readonly Verdict Ok = new(ItemOutcome.Done);
        public static readonly Verdict Stale = new(ItemOutcome.Stale);
    }
}
