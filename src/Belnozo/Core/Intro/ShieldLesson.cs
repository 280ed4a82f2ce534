using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>
/// The lesson that teaches combining a shield with a sword: when it is due, the
/// cards it shows, and the pair it makes.
/// </summary>
public static partial class ShieldLesson
{
    /// <summary>Seconds on the clock before the lesson may begin.</summary>
    public const float DueSeconds = 3.2f;

    /// <summary>The latest second it waits for a fight or for the scene.</summary>
    public const float LatestSeconds = 20.0f;

    /// <summary>How long the scene may go unheld before the bag is let go.</summary>
    public const float SceneLostSeconds = 3f;

    /// <summary>How long the card holds to be read once work's done.</summary>
    public const float LandedSeconds = 0.55f;

    /// <summary>The objective line that names the make.</summary>
    public const string ObjectiveText = "COMBINE YOUR SHIELD WITH YOUR SWORD";

    /// <summary>What the step may do this tick.</summary>
    public enum DueVerdict
    {
        Wait,
        Begin,
        SkipForTheScene,
    }

    /// <summary>What the lesson may do at this clock.</summary>
    public static DueVerdict Due(float clock, bool free, bool otherHold, bool inFight,
        bool online, bool sceneHeld)
    {
        // Every check below needs the clock past 3.2 s, the player free and no other lesson
        // holding; any of these failing waits whatever else holds.
        if (clock < DueSeconds || !free || otherHold)
            return DueVerdict.Wait;
        // A fight delays the lesson only until 20 s; from then on it begins even mid-fight.
        if (inFight && clock < LatestSeconds)
            return DueVerdict.Wait;
        // Online, the lesson waits for the scene to be held; if it still is not by 20 s, the step
        // is skipped instead of waiting forever.
        if (online && !sceneHeld)
            return clock >= LatestSeconds ? DueVerdict.SkipForTheScene : DueVerdict.Wait;
        return DueVerdict.Begin;
    }

    /// <summary>May the round be taken hold of yet? The scene has to be looking on.</summary>
    public static bool MayHold(bool online, bool sceneHeld) => !online || sceneHeld;

    /// <summary>Has the lesson lost its audience for long enough to let the bag go?</summary>
    public static bool LetsGoOfTheBag(bool online, bool sceneHeld, float unheldSeconds) =>
        online && !sceneHeld && unheldSeconds >= SceneLostSeconds;

    public static readonly MoveLesson Pack = new(
        "SHIELD", LessonButton.Left,
        "TAKE IT UP WITH YOUR SWORD - RIGHT MOUSE RAISES IT",
        "DRAG THE SHIELD ONTO YOUR SWORD");
    public static readonly MoveLesson Press = new(
        "SHIELD", LessonButton.Left, "THE SHIELD GOES ON YOUR LEFT ARM", "PRESS COMBINE");

    /// <summary>The card the stage needs - the combiner's own once the box is up.</summary>
    public static MoveLesson CardFor(bool boxUp) => boxUp ? Press : Pack;

    /// <summary>The blade and the shield to join, or null. The round shield is
    /// preferred; of the blades that take it, the wielded one comes first, then
    /// the forged sword, then any other.</summary>
    public static (ItemDefinition Blade, ItemDefinition Shield)? CoupleOf(Player player)
    {
        ItemDefinition? first = null;
        foreach (var item in player.Inventory.Items)
            if (Shields.Joinable(item) && (first is null || (item.Id == "wooden_roundshield" && first.Id != "wooden_roundshield")))
                first = item;
        if (first is null) return null;
        ItemDefinition? blade = null;
        // Lower rank wins and ties keep the earlier item: 0 for the wielded blade, 1 for the
        // forged sword, 2 for the rest.
        var bestRank = int.MaxValue;
        foreach (var item in player.Inventory.Items)
        {
            // Only blades that take the chosen shield are ranked; if none do, the result is null
            // even when some other shield could have been joined.
            if (!Shields.CanJoin(item, first)) continue;
            var rank = ReferenceEquals(item, player.Wielded) ? 0 : item.Id == "forged_sword_3" ? 1 : 2;
            if (rank < bestRank) { bestRank = rank; blade = item; }
        }
        return blade is null ? null : (blade, first);
    }

    /// <summary>The weapon carrying a shield in the bag, else in the main hand, or null.</summary>
    public static ItemDefinition? PairOf(Player player)
    {
        var shield = player.Inventory.Items.FirstOrDefault(Shields.Carries);
        // The main hand is checked only when nothing in the bag carries a shield, so a bag item
        // always wins.
        if (shield is null && Shields.Carries(player.Equipment.MainHand))
            shield = player.Equipment.MainHand;
        return shield;
    }

    public static bool Paired(Player player) => PairOf(player) is not null;

    /// <summary>Takes the paired weapon into hand, unless it is there already.</summary>
    public static bool TakeUpThePair(Player player)
    {
        var shield = PairOf(player);
        return shield is not null &&
               (ReferenceEquals(player.Wielded, shield) || player.TakeUpInHand(shield));
    }

    /// <summary>Whether the lesson has a pair to make: no weapon carries a shield yet, and the bag
    /// holds a blade and a shield that join.</summary>
    public static bool Teaches(Player player) => !Paired(player) && CoupleOf(player) is not null;

    /// <summary>Why there is no pair to make, told plain.</summary>
    public static string WhyNot(Player player)
    {
        if (Paired(player)) return "a shield is on a weapon's arm already";
        return player.Inventory.Items.Any(Shields.IsShield)
            ? "no sword in the bag takes the shield"
            : "the bag holds no shield";
    }

    public static ItemDefinition? PairIn(Player player)
    {
        // No pairing is tried unless Teaches allows it for this player.
        var taken = Teaches(player) ? CoupleOf(player) : null;
        var made = taken is null
            ? null
            : PairDoors.CombineAtRest(player, taken.Value.Blade, taken.Value.Shield).Made;
        // The result of taking up the pair is not checked; the made weapon is returned even if it
        // could not be taken into hand.
        if (made is not null) TakeUpThePair(player);
        return made;
    }

    /// <summary>The run a load restores: due again while the shipwreck quest is on
    /// and pairing the shield is next or current, else null.</summary>
    public static ShieldRun? Restored(QuestKeeper quests) =>
        quests.IsOn("shipwrecked") &&
        (quests.Next?.Id == "pair_the_shield" ||
         quests.Objective?.Id == "pair_the_shield")
            ? new ShieldRun(ShieldStage.Due) { Clock = 1.7f }
            : null;
}
