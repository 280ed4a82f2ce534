namespace Belnozo.Entities;

/// <summary>
/// Builds the report shown for a village from the world's features and the
/// keepers of boards and homes.
/// </summary>
public sealed class VillageReports
{
    internal const string StallPrefix = "merchant_stall_";

    private readonly Belnozo.World.TerrainGenerator generator;
    private readonly Belnozo.Items.NpcTypeDatabase types;
    private readonly TownBoardKeeper boards;
    private readonly HomeKeeper homes;

    public VillageReports(
        Belnozo.World.TerrainGenerator generator, Belnozo.Items.NpcTypeDatabase types,
        TownBoardKeeper boards, HomeKeeper homes)
    {
        this.generator = generator;
        this.types = types;
        this.boards = boards;
        this.homes = homes;
    }

    /// <summary>
    /// Whether the village at a site has its mayor. When unset, the town board
    /// keeper is asked instead.
    /// </summary>
    public System.Func<int, int, bool> Mayored { get; set; }

    /// <summary>
    /// The name of the mayor of the village at a site, if one is known.
    /// </summary>
    public System.Func<int, int, string> MayorNameOf { get; set; }

    /// <summary>
    /// The key a person is listed under: the display word in upper case, with
    /// the Mayor's assistant listed as the mayor.
    /// </summary>
    internal static string PersonKey(string word)
    {
        // Surrounding spaces and case do not matter, so " mayor " and "Mayor" give the same key.
        string key = word.Trim().ToUpperInvariant();
        return key == "MAYOR'S ASSISTANT" ? "MAYOR" : key;
    }

    /// <summary>
    /// Every stall and every person that any village can hold, sorted. Stalls
    /// are told apart by their building's prefix; people are the npc types of
    /// general kind that have a building.
    /// </summary>
    public static (System.Collections.Generic.IReadOnlyList<string> Stalls, System.Collections.Generic.IReadOnlyList<string> People) Roster(
        Belnozo.Items.NpcTypeDatabase types)
    {
        System.Collections.Generic.SortedSet<string> stalls = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
        System.Collections.Generic.SortedSet<string> people = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
        foreach (Belnozo.Items.NpcTypeBlueprint npcTypeBlueprint in types.All)
        {
            // Types without a building cannot appear in any village and are left off the roster.
            if (npcTypeBlueprint.Building.Length == 0)
                continue;
            if (npcTypeBlueprint.Building.StartsWith(StallPrefix, System.StringComparison.OrdinalIgnoreCase))
            {
                // Stall names are keyed in upper case after the prefix, so "merchant_stall_Food"
                // gives "FOOD"; an empty rest is dropped.
                string str = npcTypeBlueprint.Building.Substring(StallPrefix.Length).ToUpperInvariant();
                if (str.Length > 0)
                    stalls.Add(str);
            }
            else if (npcTypeBlueprint.Merchant.Kind == Belnozo.Items.MerchantKind.General)
                people.Add(PersonKey(npcTypeBlueprint.Display));
        }

        return (System.Linq.Enumerable.ToArray(stalls), System.Linq.Enumerable.ToArray(people));
    }

    /// <summary>
    /// The report for the village at this site, or failing that the nearest
    /// village within a short distance; null where there is none. Trades,
    /// stalls and homes for sale are only filled in once the village has been
    /// visited.
    /// </summary>
    public VillageReport For(int siteX, int siteZ)
    {
        System.Nullable<Belnozo.World.Features.SettlementSite> settlementSite1;
        System.Nullable<Belnozo.World.Features.SettlementSite> settlementSite;
        settlementSite = generator.Settlements.SiteAt(siteX, siteZ);
        // When no village sits exactly at the site, the nearest one within 6 is used instead, so
        // the report can name a village other than the one asked for.
        settlementSite1 = settlementSite.HasValue ? settlementSite : generator.Settlements.Nearest(siteX, siteZ, 6);
        Belnozo.World.Features.SettlementSite? nullable = settlementSite1;
        if (!nullable.HasValue)
            return null;
        Belnozo.World.Features.SettlementSite settlementSite2 = nullable.GetValueOrDefault();
        int num = boards.PercentAt(settlementSite2.X, settlementSite2.Z);
        bool flag = boards.VisitedAt(settlementSite2.X, settlementSite2.Z);
        // Trades, stalls, homes and tier start empty or zero and are only filled in below; an
        // unvisited village is returned with them so.
        VillageReport report = new VillageReport(settlementSite2.Name, settlementSite2.X, settlementSite2.Z, flag, num, Belnozo.Items.Reputation.StandingAt(num), boards.MayorOf(settlementSite2.X, settlementSite2.Z), (System.Collections.Generic.IReadOnlyList<string>) System.Array.Empty<string>(), (System.Collections.Generic.IReadOnlyList<string>) System.Array.Empty<string>(), 0, 0, this.MayorNameOf?.Invoke(settlementSite2.X, settlementSite2.Z) ?? "");
        if (!flag)
            return report;
        System.Collections.Generic.List<Belnozo.World.Features.WorldFeature> found = new System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>();
        // The search square reaches at least 160 out from the site on each side, even for a
        // smaller radius, so a village whose radius is 40 is still searched 160 out.
        int num2 = System.Math.Max(settlementSite2.Radius, 160);
        generator.Features.Collect(new Belnozo.World.Features.RectI(settlementSite2.X - num2, settlementSite2.Z - num2, settlementSite2.X + num2, settlementSite2.Z + num2), found);
        // Ground features mark the village's own land; buildings of a neighbouring village inside
        // the square are told apart by them.
        var ground = new System.Collections.Generic.List<Belnozo.World.Features.VillageGroundFeature>(System.Linq.Enumerable.OfType<Belnozo.World.Features.VillageGroundFeature>((System.Collections.IEnumerable) found));
        // With no ground found at all, every feature in the square counts as this village's.
        bool Mine(int x, int z) => ground.Count == 0 || System.Linq.Enumerable.Any<Belnozo.World.Features.VillageGroundFeature>((System.Collections.Generic.IEnumerable<Belnozo.World.Features.VillageGroundFeature>) ground, (System.Func<Belnozo.World.Features.VillageGroundFeature, bool>) (t => t.Bounds.Contains(x, z)));
        System.Collections.Generic.List<string> trades = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> merchants = new System.Collections.Generic.List<string>();
        int num3 = Belnozo.World.VillageTiers.Of(settlementSite2.X, settlementSite2.Z);
        // Whether the assistant stands in for the mayor decides which trades stand down.
        bool flag2 = VillagerSpawner.AssistantStandsIn(this.types, (this.Mayored ?? new System.Func<int, int, bool>(this.boards.MayorOf)).Invoke(settlementSite2.X, settlementSite2.Z));
        foreach (Belnozo.World.Features.StructureFeature structureFeature in System.Linq.Enumerable.OfType<Belnozo.World.Features.StructureFeature>((System.Collections.IEnumerable) found))
        {
            if (Mine(structureFeature.OriginX, structureFeature.OriginZ))
            {
                // Stall names are matched without regard to case but listed in upper case, so the
                // same stall in two cases appears once.
                if (structureFeature.Name.StartsWith(StallPrefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    string trade = structureFeature.Name.Substring(StallPrefix.Length).ToUpperInvariant();
                    // The vehicles stall only counts where the village's tier brings a wright.
                    if ((!string.Equals(trade, "VEHICLES", System.StringComparison.Ordinal) || Belnozo.Items.RingGear.WrightAppears(num3)) && trade.Length > 0 && !merchants.Contains(trade))
                        merchants.Add(trade);
                }
                else
                {
                    // One building can house several general npc types, so every type naming this
                    // building is checked and each may add a trade.
                    foreach (Belnozo.Items.NpcTypeBlueprint npcTypeBlueprint in this.types.All)
                    {
                        // Only general merchants whose building matches by name count, and those
                        // standing down while the assistant stands in are left out.
                        if (npcTypeBlueprint.Merchant.Kind == Belnozo.Items.MerchantKind.General && string.Equals(npcTypeBlueprint.Building, structureFeature.Name, System.StringComparison.OrdinalIgnoreCase) && !VillagerSpawner.StandsDown(npcTypeBlueprint.Id, flag2))
                        {
                            // A trade taught by the engineer only counts where
                            // training for it is offered at this tier.
                            if (Belnozo.Items.Trainings.TeacherOf(npcTypeBlueprint.Id) != Belnozo.Items.Teacher.Engineer || System.Linq.Enumerable.Any<Belnozo.Items.TrainingOffer>(Belnozo.Items.Trainings.OfferedBy(npcTypeBlueprint.Id, num3)))
                            {
                                string upperInvariant = PersonKey(npcTypeBlueprint.Display);
                                // The same trade found in several buildings is listed once.
                                if (!trades.Contains(upperInvariant))
                                    trades.Add(upperInvariant);
                            }
                        }
                    }
                }
            }
        }
        // Ordinal sorting keeps the order the same under any culture, matching the ordinal sets in
        // Roster.
        trades.Sort((System.Collections.Generic.IComparer<string>) System.StringComparer.Ordinal);
        merchants.Sort((System.Collections.Generic.IComparer<string>) System.StringComparer.Ordinal);
        // Tier is filled in only here, so an unvisited village reports tier 0.
        return report with { Trades = trades, Merchants = merchants, HomesForSale = this.ForSale(found, ground), Tier = num3 };
    }

    /// <summary>
    /// The home signs on the village's ground whose homes nobody owns yet.
    /// </summary>
    private int ForSale(System.Collections.Generic.List<Belnozo.World.Features.WorldFeature> found, System.Collections.Generic.List<Belnozo.World.Features.VillageGroundFeature> ground)
    {
        int forSale = 0;
        foreach (Belnozo.World.Features.WorldFeature worldFeature in found)
        {
            // A sign counts when its home lies on this village's ground, or anywhere in the square
            // when no ground was found, and nobody owns that home.
            if (worldFeature is Belnozo.World.Features.HomeSignFeature sign && (ground.Count <= 0 || System.Linq.Enumerable.Any<Belnozo.World.Features.VillageGroundFeature>((System.Collections.Generic.IEnumerable<Belnozo.World.Features.VillageGroundFeature>) ground, (System.Func<Belnozo.World.Features.VillageGroundFeature, bool>) (g => g.Bounds.Contains(sign.HomeX, sign.HomeZ)))) && !this.homes.Owns(sign.HomeX, sign.HomeZ))
                ++forSale;
        }
        return forSale;
    }
}
