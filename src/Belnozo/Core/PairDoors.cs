using System;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The one road for turning a pair into the dual that is one sprite's worth of weapon, and back.
/// </summary>
public static class PairDoors
{
    /// <summary>The words a refusal speaks - the ONE wording the menu and the drag share.</summary>
    public const string HandsBusyNotice = "WAIT FOR YOUR HANDS TO BE FREE";
    public const string BladesMovedNotice = "THE BLADES MOVED - NOTHING COMBINED";
    public const string NoRoomNotice = "NO ROOM IN THE BAG FOR THE SECOND BLADE";
    public const string NotAPairNotice = "THAT IS NOT A PAIR";
    public const string NotPlacedNotice = "PUT THE PAIR IN THE BAG OR ON THE BAR FIRST";

    /// <summary>
    /// What a refusal SAYS. <b>None</b> names nothing - the thing did its job and has no words to say.
    /// </summary>
    public static string NoticeFor(PairRefusal refusal) => refusal switch
    {
        PairRefusal.None => null,
        PairRefusal.HandsBusy => HandsBusyNotice,
        PairRefusal.BladesMoved => BladesMovedNotice,
        PairRefusal.NoRoom => NoRoomNotice,
        PairRefusal.NotPlaced => NotPlacedNotice,
        PairRefusal.NotAPair => NotAPairNotice,
        _ => throw new ArgumentOutOfRangeException(nameof(refusal), refusal, "a refusal with no words")
    };

    /// <summary>
    /// Whether the player's hands are occupied by a swing, sheathing, dodge, meal, throw, reload,
    /// body animation or smash.
    /// </summary>
    public static bool HandsBusy(Player player) => player.IsSwinging || player.Sheathing || player.Dodging || player.IsEating
        || player.ThrowTimer > 0f || player.IsReloading || player.Animation.HoldsBody
        || player.Smash != Entities.SmashPhase.None;

    /// <summary>
    /// Join <paramref name="target"/> and <paramref name="dragged"/> - the two objects the player
    /// MEANT - into one dual, trusting the doors.
    /// </summary>
    public static PairResult Combine(Player player, ItemDefinition target, ItemDefinition dragged)
    {
        if (HandsBusy(player))
        {
            return new PairResult(PairRefusal.HandsBusy);
        }
        // The busy gate runs first, so a refusal leaves the inventory untouched.
        return CombineAtRest(player, target, dragged);
    }

    /// <summary>
    /// <see cref="Combine"/> without the busy gate.
    /// </summary>
    /// <remarks>
    /// Both blades are re-read from the inventory first; if either has left it, or the two no longer
    /// pair, the join is refused as <b>BladesMoved</b>.
    /// </remarks>
    public static PairResult CombineAtRest(Player player, ItemDefinition target, ItemDefinition dragged)
    {
        Inventory inv = player.Inventory;
        int home = inv.IndexOf(target);
        // Re-checking both halves and the pairing here catches a drag whose blades changed since
        // it began; that is reported as BladesMoved, never NotAPair.
        if (home < 0 || inv.IndexOf(dragged) < 0 || !DualPairs.CanPair(target, dragged))
        {
            return new PairResult(PairRefusal.BladesMoved);
        }

        // The hotbar slot the target sits in, or -1 when it is not on the bar, and whether that
        // slot is the selected one.
        int hotbarSlot = Inventory.IsReserve(home) ? home - 24 : -1;
        // With reserve index 27, hotbarSlot is 3. Both this and the wielding check are read before
        // the halves are relinquished, so they describe the hands as they were.
        bool holdingTarget = hotbarSlot >= 0 && player.Hotbar.SelectedIndex == hotbarSlot;

        // Reference checks: only these exact item instances count, not equal copies.
        bool wasWielding = ReferenceEquals(player.Wielded, target) || ReferenceEquals(player.Wielded, dragged);

        // Both halves leave the hands and slots before the join, so the target's slot is free for
        // the dual.
        player.RelinquishItem(target);
        player.RelinquishItem(dragged);
        ItemDefinition made = DualPairs.Join(target, dragged);
        // The dual takes the target's slot; if that fails it goes to the player instead.
        bool joinedInBag = inv.Place(home, made);
        // When the dual did not land in the bag, no slot is known for it, so the re-equip below is
        // skipped.
        if (!joinedInBag)
        {
            player.GiveOrDrop(made);
        }

        // If the player had one of the halves out, they are holding the dual now.
        if (joinedInBag && hotbarSlot >= 0 && (holdingTarget || wasWielding))
        {
            // Select comes first so that SelectedIndex equals hotbarSlot when the slot is used.
            player.Hotbar.Select(hotbarSlot);
            player.UseHotbarSlot(player.Hotbar.SelectedIndex);
        }
        return new PairResult(PairRefusal.None, made);
    }

    /// <summary>
    /// Take <paramref name="pair"/> apart - the inverse door.
    /// </summary>
    public static PairResult Separate(Player player, ItemDefinition pair)
    {
        DualPair dual = pair.Pair;
        if (dual == null)
        {
            // The pair check runs before the busy gate, so a non-pair is named as such even
            // mid-swing.
            return new PairResult(PairRefusal.NotAPair);
        }
        if (HandsBusy(player))
        {
            return new PairResult(PairRefusal.HandsBusy);
        }
        Inventory inv = player.Inventory;
        int slot = inv.IndexOf(pair);
        if (slot < 0)
        {
            return new PairResult(PairRefusal.NotPlaced);
        }
        // Checked before anything moves: the dual's seat holds one half, and the other half needs
        // a free slot, so a full bag refuses with no change.
        if (inv.FreeBagSlot() < 0)
        {
            return new PairResult(PairRefusal.NoRoom);
        }

        // Relinquished first so the dual's slot can take the right half.
        player.RelinquishItem(pair);

        // The RIGHT half takes the dual's seat; the left one goes to the player.
        if (!inv.Place(slot, dual.Right))
        {
            player.GiveOrDrop(dual.Right);
        }
        // The left half goes only after the right half has claimed the seat.
        player.GiveOrDrop(dual.Left);

        // If a half landed in the selected hotbar slot, the hand picks it up.
        ItemDefinition heldNow = player.Hotbar.Selected;
        // Reference checks, so an equal blade already in the selected slot does not trigger a
        // re-equip.
        if (heldNow is not null && (ReferenceEquals(heldNow, dual.Right) || ReferenceEquals(heldNow, dual.Left)))
        {
            player.UseHotbarSlot(player.Hotbar.SelectedIndex);
        }
        return new PairResult(PairRefusal.None);
    }
}

/// <summary>
/// The answer from one of the two doors onto the pair verb - how a refusal reaches the window, and
/// the dual that was made, if any.
/// </summary>
public readonly record struct PairResult(PairRefusal Refusal, ItemDefinition Made = null)
{
    /// <summary>
    /// Only None counts as done; every refusal carries a notice.
    /// </summary>
    public bool Done => Refusal == PairRefusal.None;
    public string Notice => PairDoors.NoticeFor(Refusal);
}
