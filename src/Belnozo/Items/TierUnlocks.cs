using Belnozo.Rendering;
using Belnozo.World;


namespace Belnozo.Items;

/// <summary>One heading of what opens at a new tier, and the things under it.</summary>
public sealed record TierUnlock(string Heading, IReadOnlyList<string> Items);

/// <summary>
/// What changes for you when you cross into the next tier: the wares shops sell, the
/// lessons teachers give, and the vehicles that can be built.
/// </summary>
public static class TierUnlocks
{
    public const string NothingNew = "NOTHING NEW TO SELL, TEACH OR BUILD";
    public const string ShopsSell = "SHOPS SELL";
    public const string LessonsTaught = "LESSONS TAUGHT";
    public const string VehiclesHeading = "VEHICLES";

    public const string GarageForSale   = "AN ENGINEER'S GARAGE CAN BE BOUGHT";
    public const string StallForSale   = "A WRIGHT'S STALL CAN BE BOUGHT";

    private static readonly ForgeMaterial[] Metals =
    {
        ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Copper,
        ForgeMaterial.Brass, ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel
    };

    /// <summary>The shopkeepers whose stock hangs on what a ring affords to make.</summary>
    private const string WrightStall = "merchant_stall_vehicles";
    private static readonly string[] Teachers = { "blacksmith", "armorer", "engineer" };

    public static IReadOnlyList<TierUnlock> Between(int from, int to) => Between(from, to, null);

    /// <summary>
    /// What opens between two tiers: new wares, new lessons and new vehicles, in that order.
    /// Empty when the tier does not rise. With a list of standing structures, lessons and
    /// vehicles count only where their building stands.
    /// </summary>
    public static IReadOnlyList<TierUnlock> Between(int from, int to, IEnumerable<string>? standing)
    {
        var unlocks = new List<TierUnlock>();
        // A tier that stays the same or drops opens nothing and yields an empty list.
        if (to <= from) return unlocks;

        // A null standing list means the building filter is off: Stands answers true for every
        // structure.
        var has = standing?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Stands(string structure) => has == null || has.Contains(structure);

        // -- Shops sell: the materials the ring opens, then the shapes it adds
        var wares = new List<string>();
        foreach (ForgeMaterial metal in Metals)
            if (RingGear.MaterialOffered(metal, to) && !RingGear.MaterialOffered(metal, from))
                wares.Add(Upper(metal.ToString()));

        // New shapes are listed only when both tiers have a spec with archetypes; a missing or
        // empty side adds no shapes.
        var below = WorldRings.SpecForTier(from)?.Archetypes;
        var above = WorldRings.SpecForTier(to)?.Archetypes;
        if (below is { Count: > 0 } && above is { Count: > 0 })
            foreach (string shape in above)
                if (!below.Any(b => string.Equals(b, shape, StringComparison.OrdinalIgnoreCase)))
                    wares.Add(Upper(shape) + "S");

        if (wares.Count > 0) unlocks.Add(new TierUnlock(ShopsSell, wares));

        // -- Lessons taught
        var taught = new List<string>();
        foreach (string teacher in Teachers)
        {
            if (!Stands(TeacherBuilding(teacher))) continue;
            var already = Trainings.OfferedBy(teacher, from).Select(o => o.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (TrainingOffer offer in Trainings.OfferedBy(teacher, to))
                if (!already.Contains(offer.Id) && !taught.Contains(Trainings.Skill(offer)))
                    taught.Add(Trainings.Skill(offer));
        }

        if (taught.Count > 0) unlocks.Add(new TierUnlock(LessonsTaught, taught));

        // -- Vehicles buildable: the wright's hull list (he answers to the stall), the
        //    engineer's garage, and the buildings themselves the first time the ring
        //    affords any of it.
        var rigs = new List<string>();

        if (RingGear.WrightAppears(to) && !RingGear.WrightAppears(from))
        {
            // With no standing list, which buildings exist is unknown, so a single combined line
            // stands in for both.
            if (has == null) rigs.Add("A WRIGHT AND THE ENGINEER'S GARAGE");
            else
            {
                rigs.Add(Stands("engineers_garage") ? $"THE ENGINEER'S GARAGE OPENS" : $"{GarageForSale}");
                rigs.Add(Stands(WrightStall) ? "THE WRIGHT'S STALL OPENS" : StallForSale);
            }
        }

        // Hulls are listed only where the wright's stall stands, or when the building filter is
        // off.
        if (Stands(WrightStall))
            foreach (VehicleKind kind in System.Enum.GetValues<VehicleKind>())
                if (RingGear.VehicleSold(kind, to) && !RingGear.VehicleSold(kind, from)) rigs.Add(Upper(kind.ToString()));

        if (rigs.Count > 0)
            unlocks.Add(new TierUnlock(VehiclesHeading, rigs));

        return unlocks;
    }

    private static string TeacherBuilding(string teacher) => teacher switch
    {
        "engineer" => "engineers_garage",
        _ => teacher  // blacksmith, armorer: the lessons stand in their own shops
    };

    private static string Upper(string text) => text.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
}
