namespace Belnozo.Items;

/// <summary>
/// Rod and bait rules, minted in one place so the stores sell what casting
/// reads - a pole is a tool, bait is ammo, and one id's names and prices cannot disagree.
/// </summary>
public static class Tackle
{
    public const string PoleId = "fishing_pole";

    public static readonly string[] BaitIds = { "bait_poor", "bait_medium", "bait_high" };
    public static readonly string[] BaitNames = { "Poor Quality Fishing Bait", "Medium Quality Fishing Bait", "High Quality Fishing Bait" };

    /// <summary>The short word for a bait quality.</summary>
    public static string ShortName(BaitQuality bait) => bait switch
    {
        BaitQuality.High => "HIGH QUALITY BAIT",
        BaitQuality.Medium => "MEDIUM QUALITY BAIT",
        _ => "POOR QUALITY BAIT"
    };

    public static bool IsPole(ItemDefinition? item) =>
        item != null && item.Category == ItemCategory.Tool
        && string.Equals(item.Id, PoleId, StringComparison.OrdinalIgnoreCase);

    public static BaitQuality? QualityOf(ItemDefinition? item)
    {
        // Only ammo of the bait kind counts; a pole or other ammo gives null.
        if (item == null || item.Category != ItemCategory.Ammo || item.Ammo != AmmoKind.Bait) return null;
        int at = Array.FindIndex(BaitIds, id => string.Equals(id, item.Id, StringComparison.OrdinalIgnoreCase));
        // A bait id outside BaitIds falls back to index 0, so unknown bait counts as Poor instead
        // of null.
        return (BaitQuality?)(at < 0 ? 0 : at);
    }

    public static int Count(Inventory bag, BaitQuality bait) =>
        bag.AmmoOf(AmmoKind.Bait).Where(i => QualityOf(i) == bait).Sum(i => i.Count);

    /// <summary>What the hook takes: what was asked for when there is any, otherwise the
    /// best bait the fisher can use, otherwise whatever is in the bag.</summary>
    public static BaitQuality? Choose(Inventory bag, BaitQuality? wanted, int fishing)
    {
        // A requested quality wins even when the fishing skill cannot use it, provided the bag
        // holds some.
        if (wanted is { } asked && Count(bag, asked) > 0) return asked;
        // Best first: from High down to Poor, the first quality with stock that the skill allows.
        for (int q = (int)BaitQuality.High; q >= (int)BaitQuality.Poor; q--)
            if (Count(bag, (BaitQuality)q) > 0 && FishingSkill.CanUse((BaitQuality)q, fishing)) return (BaitQuality)q;
        // Fallback, worst first: with nothing usable, the cheapest bait in the bag goes on the
        // hook.
        for (int q = (int)BaitQuality.Poor; q <= (int)BaitQuality.High; q++)
            if (Count(bag, (BaitQuality)q) > 0) return (BaitQuality)q;
        return null;
    }

    /// <summary>The next kind with stock, wrapping.</summary>
    public static BaitQuality? Next(Inventory bag, BaitQuality? from)
    {
        // With no starting kind, -1 makes the first step land on index 0, Poor.
        int at = from != null ? (int)from : -1;
        for (int i = 1; i <= 3; i++)
        {
            // Adding 3 keeps the sum non-negative before the modulo; from High (2), i=1 gives
            // (2+1+3)%3 = 0, Poor. At i=3 the walk returns to the start kind, so a lone stocked
            // kind is found again.
            var bait = (BaitQuality)((at + i + 3) % 3);
            if (Count(bag, bait) > 0) return bait;
        }
        return null;
    }

    /// <summary>The four items, minted once.</summary>
    public static IEnumerable<ItemDefinition> Mint()
    {
        yield return new ItemDefinition
        {
            Id = PoleId, Name = "Fishing Pole", Category = ItemCategory.Tool, Slot = EquipSlot.MainHand,
            Rarity = Rarity.Common, MaxStack = 1, Price = 60,
            Visual = new ItemVisual { Primary = "#8A5A32", Secondary = "#2A2A2E", Accent = "#C9A227" }
        };

        (string dark, string mid, string light)[] colours =
        {
            ("#7A5A3A", "#8C8C90", "#B07A5A"), // poor: dull cord, rust hooks
            ("#D47A8A", "#7A8C70", "#E8A0A8"), // medium
            ("#E8C040", "#C83A2A", "#F2E8A0")  // high: gold cord, red hook
        };
        // Prices and rarity follow BaitIds by index; the tables must keep the same length and
        // order.
        int[] prices = { 2, 6, 15 };
        Rarity[] rarity = { Rarity.Common, Rarity.Uncommon, Rarity.Rare };

        for (int q = 0; q < BaitIds.Length; q++)
            yield return new ItemDefinition
            {
                Id = BaitIds[q], Name = BaitNames[q], Category = ItemCategory.Ammo, Ammo = AmmoKind.Bait,
                Slot = EquipSlot.MainHand, Rarity = rarity[q], MaxStack = 99, Price = prices[q],
                Visual = new ItemVisual { Primary = colours[q].dark, Secondary = colours[q].mid, Accent = colours[q].light }
            };
    }
}
