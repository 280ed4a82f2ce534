using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// The metal ladder, written in one place: what each metal is worth,
/// what a rung is called, and what learning it is named.
/// </summary>
public static class GearTier
{
    public const int Free = 0;

    public const int Highest = 5;

    /// <summary>
    /// Anything not listed is Free and needs no learning.
    /// </summary>
    public static int Of(ForgeMaterial material) => material switch
    {
        ForgeMaterial.Skysteel => 5,
        ForgeMaterial.Steel => 4,
        ForgeMaterial.Iron => 3,
        ForgeMaterial.Copper or ForgeMaterial.Brass => 2,
        ForgeMaterial.Leather or ForgeMaterial.WoolRust or ForgeMaterial.WoolBlue
            or ForgeMaterial.WoolGreen or ForgeMaterial.LeatherTan or ForgeMaterial.LeatherDark
            or ForgeMaterial.Stone => 1,
        _ => Free,
    };

    /// <summary>
    /// The metals named for a rung, by its use.
    /// </summary>
    public static string MetalsOf(GearUse use, int tier) => tier switch
    {
        5 => "SKYSTEEL",
        4 => "STEEL",
        3 => "IRON",
        2 => use == GearUse.Wear ? "BRASS AND COPPER" : "COPPER",
        1 => use == GearUse.Wear ? "LEATHER AND WOOL" : "STONE",
        _ => "PLAIN GEAR",
    };

    public static string Display(GearUse use, int tier) =>
        (use == GearUse.Wear ? "WEAR" : "WIELD") + " " + MetalsOf(use, tier);

    /// <summary>
    /// The learning's name for a rung of a use.
    /// </summary>
    public static string LearnId(GearUse use, int tier) =>
        $"gear.{(use == GearUse.Wear ? "wear" : "wield")}.{tier}";

    /// <summary>
    /// The rung and its use of a learning's name, or null when the name is
    /// no rung's.
    /// </summary>
    public static (GearUse Use, int Tier)? RungOf(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Names are compared without regard to case, so "GEAR.WEAR.3" finds wear tier 3.
        foreach (var (use, tier) in All())
            if (string.Equals(id, LearnId(use, tier), StringComparison.OrdinalIgnoreCase))
                return (use, tier);
        return null;
    }

    /// <summary>
    /// The ten rungs: both uses, every tier above the free one.
    /// </summary>
    public static IEnumerable<(GearUse Use, int Tier)> All()
    {
        foreach (var use in new[] { GearUse.Wear, GearUse.Wield })
            for (var tier = 1; tier <= Highest; tier++)
                yield return (use, tier);
    }

    /// <summary>
    /// The use a learning says it teaches — null when not a gear learning.
    /// </summary>
    public static GearUse? Teaching(string teaches) => teaches?.Trim().ToLowerInvariant() switch
    {
        "wear" => GearUse.Wear,
        "wield" => GearUse.Wield,
        _ => null,
    };

    public static string TeachesValue(GearUse use) => use == GearUse.Wear ? "wear" : "wield";

    /// <summary>
    /// The highest metal an item touches, as a rung of the ladder, with
    /// its use — null for an item that touches no metal.
    /// </summary>
    public static (GearUse Use, int Tier)? Demands(ItemDefinition item)
    {
        // Each weapon of a pair is judged on its own; if only one touches metal its demand stands,
        // and on a tie the right-hand weapon's demand wins.
        if (item.Pair is { } pair)
        {
            // A pair needs the higher of its weapons.
            var a = Demands(pair.Right);
            var b = Demands(pair.Left);
            return (a, b) switch
            {
                (null, var only) => only,
                (var only, null) => only,
                (var x, var y) => x.Value.Tier >= y.Value.Tier ? x : y,
            };
        }

        var top = Free;
        // A Forge blueprint wins over an ArmourForge one; an item with both is judged only as
        // something to wield.
        if (item.Forge is { } blueprint)
        {
            foreach (var cell in blueprint.Cells) top = Math.Max(top, Of(cell.Material));
            return top > Free ? (GearUse.Wield, top) : null;
        }
        if (item.ArmourForge is { } armourBlueprint)
        {
            foreach (var cell in armourBlueprint.Cells) top = Math.Max(top, Of(cell.Material));
            return top > Free ? (GearUse.Wear, top) : null;
        }

        // Anything else touches no metal.
        return null;
    }

    /// <summary>
    /// Every tier the ring stands above the item's own adds the tuning's
    /// out-of-tier durability cost; a plain item counts as tier 1.
    /// </summary>
    public static float WearMultiplier(ItemDefinition item, int ringTier)
    {
        // For example, a plain item under a tier 4 ring counts as tier 1, so three tiers out each
        // add the tuning's per-tier cost.
        const int floor = 1;           // a plain item still thinks as tier 1
        var usedBy = Math.Max(floor, Demands(item)?.Tier ?? 0);
        var out_ = Math.Max(0, ringTier - usedBy);
        return 1f + CombatTuning.Current.OutOfTierDurabilityPerTier * out_;
    }

    /// <summary>
    /// Whether the player may use an item: the highest metal it contains
    /// must be learnt, by its use.
    /// </summary>
    public static bool MayUse(Player player, ItemDefinition item)
    {
        var demand = Demands(item);
        // An item with no metal demand is always allowed.
        return demand == null || Knows(player, demand.Value.Use, demand.Value.Tier);
    }

    /// <summary>
    /// Whether the player has learnt a rung — free metals need no learning.
    /// </summary>
    public static bool Knows(Player player, GearUse use, int tier) =>
        tier <= 0 || player.KnowsTraining(LearnId(use, tier));

    /// <summary>
    /// Whether the player may learn a rung now: it is not known yet and
    /// the rung below it is.
    /// </summary>
    public static bool MayLearn(Player player, GearUse use, int tier) =>
        tier > Free && tier <= Highest && !Knows(player, use, tier) && Knows(player, use, tier - 1);

    /// <summary>
    /// Whether the ladder gates wearing and wielding at all — the tuning
    /// file's switch.
    /// </summary>
    public static bool GateOn => CombatTuning.Current.EquipTierGate;

    /// <summary>
    /// Whether a player may use an item at all: switched off, or everything
    /// unlocked, every item is allowed; otherwise its metal must be learnt.
    /// </summary>
    public static bool Allows(Player player, ItemDefinition item) =>
        !GateOn || player.UnlockedAll || MayUse(player, item);

    /// <summary>
    /// The refusal's words, naming what it wants.
    /// </summary>
    public static string Refusal(ItemDefinition item)
    {
        var demand = Demands(item);
        // With no metal demand the refusal cannot name a rung, so general words are used instead.
        if (demand == null) return "YOU CANNOT USE THAT";
        return "YOU HAVE NOT LEARNT TO " + Display(demand.Value.Use, demand.Value.Tier);
    }
}
