/*
 * Builds a fixed fish catalogue in the static constructor and answers queries over it. Pick
 * chooses a catch in two steps: TableFor gives the species that can bite in a water and biome,
 * TierOdds (with weights from FishingSkill) decides the tier, and a draw weighted by each species'
 * Weight picks the fish within that tier. Food value, sale price, cooking time, fight difficulty,
 * item ids and colours are derived from each species' tier and its Giant, Skeleton and Plan flags.
 * Mint turns every species into a raw and a cooked ItemDefinition, the raw one naming the cooked
 * id as what it becomes.
 */
namespace Belnozo.Items;

/// <summary>The catalogue of fish: the species, where each bites, what a catch is worth
/// as food and how hard it fights on the line.</summary>
public static class FishBook
{
    /// <summary>Length from which a fish counts as a giant.</summary>
    public const float GiantFrom = 3f;
    /// <summary>Skeleton time given to the cooked form of a skeleton fish.</summary>
    public const float SkeletonSeconds = 300f;

    // Beach catches.
    public static readonly FishSpecies Crab, Snail, Clam, Lobster, Starfish;
    // Deep-sea catches, all tier 2.
    public static readonly FishSpecies Shark, Octopus, Whale;
    // River commons.
    public static readonly FishSpecies Cod, Bass, Catfish, Walleye;
    /// <summary>
    /// Bonefin is also the Hollows entry in Uniques and the only species built with Skeleton set,
    /// so it is reachable both by name and through the fresh-water tables.
    /// </summary>
    public static readonly FishSpecies Bonefin;
    // One unique catch per fresh-water biome.
    private static readonly FishSpecies[] Uniques;
    /// <summary>Every species.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<FishSpecies> All;
    /// <summary>
    /// DeepSea contains the whole Beach list plus the three tier-2 ocean species, so tiers 0 and 1
    /// at sea come from beach catches.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<FishSpecies> Beach, DeepSea, RiverCommon;

    // Heals, stamina by tier.
    private static readonly System.ValueTuple<float, float>[] Feeds = [(10f, 0f), (24f, 15f), (50f, 35f)];
    // Raw, cooked.
    private static readonly System.ValueTuple<int, int>[] Sells = [(6, 10), (15, 20), (50, 75)];

    public const float OpeningFill = 0.3f;

    public const float FightGraceSeconds = 0.6f;

    /// <summary>
    /// The ocean and the beach share the plains unique; every other biome is its own home.
    /// </summary>
    public static Belnozo.World.Biome FreshHome(
        Belnozo.World.Biome biome) => biome is Belnozo.World.Biome.Ocean or
        Belnozo.World.Biome.Beach ? Belnozo.World.Biome.Plains : biome;
    /// <summary>
    /// Goes through FreshHome and then searches Uniques in order, so Ocean resolves to Plains and
    /// returns the Mossback Pike; a biome with no unique falls back to Uniques[0], the Golden
    /// Trout.
    /// </summary>
    public static FishSpecies UniqueTo(
        Belnozo.World.Biome biome) {
        Belnozo.World.Biome Home = FreshHome(biome);
        foreach (FishSpecies Unique in Uniques)
        {
            if (Unique.Home == Home)
            {
                return Unique;
            }
        }

        return Uniques[0];
    }
    /// <summary>
    /// Every entry in Uniques is built with a Home, which is why the value is taken without a null
    /// check; the order follows the Uniques array.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Belnozo.World.Biome> FreshBiomes =>
        System.Linq.Enumerable.Select(Uniques, Unique => Unique.Home!.Value);

    /// <summary>
    /// The order of assignments matters: Bonefin must exist before Uniques includes it, Uniques
    /// before All spreads it, and Beach before DeepSea copies it.
    /// </summary>
    static FishBook()
    {
        Crab = new("crab", "Crab", 0, 0.32f, FishPlan.Crab, "#C8462E", "#E8A070", "#8A2A1A");
        Snail = new("sea_snail", "Sea Snail", 0, 0.22f, FishPlan.Snail, "#B89A70", "#D8C8A8", "#6A5040");
        Clam = new("clam", "Clam", 0, 0.25f, FishPlan.Clam, "#D8C8B0", "#F0E8D8", "#A08A70");
        Lobster = new("lobster", "Lobster", 1, 0.58f, FishPlan.Lobster, "#2F4660", "#5A6E7A", "#B04030");
        Starfish = new("starfish", "Starfish", 1, 0.46f, FishPlan.Star, "#E8742A", "#F2A060", "#C04A20");
        // Only these three set Weight, so in the deep-sea tier-2 pool a shark comes up 45 times in
        // 100, an octopus 35 and a whale 20.
        Shark = new("shark", "Shark", 2, 4.6f, FishPlan.Shark, "#6E7C88", "#E8ECEE", "#4A5560", Weight: 45f);
        Octopus = new("octopus", "Octopus", 2, 3.6f, FishPlan.Octopus, "#A04A6A", "#D88AA0", "#6A2A44", Weight: 35f);
        Whale = new("whale", "Whale", 2, 9f, FishPlan.Whale, "#6584A0", "#D6DEE4", "#44607A", Weight: 20f);
        Cod = new("cod", "Cod", 0, 0.52f, FishPlan.Fish, "#7A7450", "#E8E2C8", "#5A5438");
        Bass = new("bass", "Bass", 0, 0.46f, FishPlan.Fish, "#4C6B3A", "#D8D8A8", "#2E4424");
        Catfish = new("catfish", "Catfish", 1, 0.92f, FishPlan.Fish, "#5A5248", "#C8BEA8", "#3A342E");
        Walleye = new("walleye", "Walleye", 1, 0.76f, FishPlan.Fish, "#B8A050", "#F0EAD0", "#6A5A2A");
        Bonefin = new("bonefin", "Bonefin", 2, 1.25f, FishPlan.Fish, "#D8D2C0", "#EFEADC", "#8A8274",
            Home: Belnozo.World.Biome.Hollows, Skeleton: true);
        Uniques =
        [
            new("golden_trout", "Golden Trout", 2, 1.22f, FishPlan.Fish, "#C99A2E", "#F2D57A", "#E07B39", Home: Belnozo.World.Biome.Forest),
            new("mossback_pike", "Mossback Pike", 2, 1.42f, FishPlan.Fish, "#4F6B2E", "#C9C79A", "#2F4A1E", Home: Belnozo.World.Biome.Plains),
            new("dune_gar", "Dune Gar", 2, 1.50f, FishPlan.Eel, "#C2A06A", "#EAD9B0", "#8A6A3A", Home: Belnozo.World.Biome.WickedPlains),
            new("ridge_char", "Ridge Char", 2, 1.26f, FishPlan.Fish, "#5B6E7A", "#E86A4A", "#F0F0EA", Home: Belnozo.World.Biome.MegaMountains),
            new("frostfin_salmon", "Frostfin Salmon", 2, 1.32f, FishPlan.Fish, "#8FB3C9", "#E6F0F5", "#FFFFFF", Home: Belnozo.World.Biome.Tundra),
            new("summit_sturgeon", "Summit Sturgeon", 2, 1.80f, FishPlan.Fish, "#6B6E70", "#C9C2B0", "#3D3F40", Home: Belnozo.World.Biome.Mountains),
            new("duskfin", "Duskfin", 2, 1.30f, FishPlan.Fish, "#4A3560", "#8D7AA8", "#C59BE8", Home: Belnozo.World.Biome.Scourlands),
            new("glowcap_eel", "Glowcap Eel", 2, 1.60f, FishPlan.Eel, "#3E5C4A", "#B8E0A0", "#D7F25A", Home: Belnozo.World.Biome.Sporewood),
            new("dustjaw", "Dustjaw", 2, 1.30f, FishPlan.Fish, "#8C6A4A", "#D1B28A", "#5A4030", Home: Belnozo.World.Biome.Desert),
            new("salt_ghost", "Salt Ghost", 2, 1.20f, FishPlan.Fish, "#E8E4DA", "#FFFFFF", "#B8B0A0", Home: Belnozo.World.Biome.Whitepan),
            new("glass_eel", "Glass Eel", 2, 1.50f, FishPlan.Eel, "#9ED8E8", "#E0F6FA", "#C79BF2", Home: Belnozo.World.Biome.Glasswaste),
            new("ember_koi", "Ember Koi", 2, 1.30f, FishPlan.Fish, "#E2552A", "#F2A55A", "#2A2220", Home: Belnozo.World.Biome.Ashpeaks),
            new("glacier_pike", "Glacier Pike", 2, 1.50f, FishPlan.Fish, "#A9C8D8", "#F2F8FA", "#6E8FA6", Home: Belnozo.World.Biome.Rimefall),
            new("thunder_eel", "Thunder Eel", 2, 1.70f, FishPlan.Eel, "#3A4258", "#F2E35A", "#7D88A8", Home: Belnozo.World.Biome.Stormcrown),
            new("mire_gar", "Mire Gar", 2, 1.50f, FishPlan.Eel, "#4E5A3A", "#9AA27A", "#2E3424", Home: Belnozo.World.Biome.Shallows),
            Bonefin,
            new("sky_koi", "Sky Koi", 2, 1.30f, FishPlan.Fish, "#F2F2F2", "#FFFFFF", "#E85A3A", Home: Belnozo.World.Biome.FloatingIslands),
        ];
        All =
        [
            Crab, Snail, Clam, Lobster, Starfish, Shark, Octopus, Whale,
            Cod, Bass, Catfish, Walleye,
            .. Uniques,
        ];
        Beach = [Crab, Snail, Clam, Lobster, Starfish];
        DeepSea = [.. Beach, Shark, Octopus, Whale];
        RiverCommon = [Cod, Bass, Catfish, Walleye];
    }

    /// <summary>
    /// Any water other than Beach and DeepSea is treated as fresh water, and each call builds a new
    /// list of the four commons plus that biome's unique.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<FishSpecies> TableFor(FishWater water, Belnozo.World.Biome biome) => water switch
    {
        FishWater.Beach => Beach,
        FishWater.DeepSea => DeepSea,
        _ => [.. RiverCommon, UniqueTo(biome)],
    };

    /// <summary>
    /// Each row gives weights for tiers 0, 1 and 2 and sums to 100; any bait other than Medium or
    /// High gets the first-tier-heavy row.
    /// </summary>
    public static float[] TierWeights(BaitQuality bait) => bait switch
    {
        BaitQuality.Medium => [45f, 40f, 15f],
        BaitQuality.High => [20f, 45f, 35f],
        _ => [70f, 25f, 5f],
    };

    /// <summary>
    /// Weight for a tier the table lacks moves down to the nearest lower tier it has, and the
    /// result is normalised to sum to 1. With weights of 70, 25 and 5 at the beach, which has no
    /// tier 2, the 5 moves to tier 1 and the odds come out as 0.7, 0.3 and 0.
    /// </summary>
    public static float[] TierOdds(FishWater water, Belnozo.World.Biome biome,
        BaitQuality bait, int fishing)
    {
        System.Collections.Generic.IReadOnlyList<FishSpecies> Table = TableFor(water, biome);
        float[] Weights = FishingSkill.TierWeights(bait, fishing);
        float[] By = new float[3];
        for (int Tier = 2; Tier >= 0; Tier--)
        {
            int Landing = Tier;
            // Tier 0 is never checked, so it keeps whatever weight reaches it; every table shown
            // here has a tier-0 species.
            while (Landing > 0 && !System.Linq.Enumerable.Any(Table, Item => Item.Tier == Landing))
            {
                Landing = Landing - 1;
            }
            By[Landing] += Weights[Tier];
        }
        float Total = System.Linq.Enumerable.Sum(By);
        for (int Tier = 0; Tier < 3; Tier++)
        {
            By[Tier] /= Total;
        }
        return By;
    }

    /// <summary>
    /// Two random draws are used, the first for the tier and the second for the species. With odds
    /// 0.7, 0.3, 0 and a roll of 0.8, the running total is 0.7 after tier 0 (no stop) and 1.0 after
    /// tier 1, so tier 1 is chosen.
    /// </summary>
    public static FishSpecies Pick(FishWater water, Belnozo.World.Biome biome,
        BaitQuality bait, int fishing, System.Random random)
    {
        System.Collections.Generic.IReadOnlyList<FishSpecies> Table = TableFor(water, biome);
        float[] Odds = TierOdds(water, biome, bait, fishing);
        double Roll = random.NextDouble();
        int Tier = 0;
        double Cumulative = 0;
        // Only tiers 0 and 1 are tested, so any roll at or above their combined odds lands in tier
        // 2 and the tier is always set.
        while (Tier < 2)
        {
            Cumulative += Odds[Tier];
            if (Roll < Cumulative)
            {
                break;
            }

            Tier = Tier + 1;
        }
        System.Collections.Generic.List<FishSpecies> Pool = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Table, Item => Item.Tier == Tier));
        // If the chosen tier has no species in the table, the whole table becomes the pool
        // instead.
        if (Pool.Count == 0)
        {
            Pool = System.Linq.Enumerable.ToList(Table);
        }
        // Weights are subtracted in list order until the value drops below zero. In the deep-sea
        // tier-2 pool a draw of 0.5 gives 50; subtracting 45 leaves 5 and subtracting 35 goes
        // negative, so the Octopus is returned.
        double Pick = random.NextDouble() * System.Linq.Enumerable.Sum(Pool, Item => Item.Weight);
        foreach (FishSpecies Candidate in Pool)
        {
            Pick -= Candidate.Weight;
            if (Pick < 0)
            {
                return Candidate;
            }
        }
        // Reached only if rounding leaves the value at or above zero after every weight; the last
        // candidate is returned then.
        return Pool[Pool.Count - 1];
    }

    /// <summary>A skeleton gives nothing to eat.</summary>
    public static float HealsFor(FishSpecies fish) => fish.Skeleton ? 0f : Feeds[fish.Tier].Item1;
    /// <summary>
    /// Feeds is indexed directly by tier, so tier must be 0, 1 or 2; tier-0 fish restore no
    /// stamina.
    /// </summary>
    public static float StaminaFor(FishSpecies fish) => fish.Skeleton ? 0f : Feeds[fish.Tier].Item2;
    /// <summary>
    /// Any tier other than 0 or 1, including negative ones, maps to Haunch.
    /// </summary>
    public static MeatCut MeatOfTier(int tier) => tier switch
    {
        0 => MeatCut.Scrap,
        1 => MeatCut.Cut,
        _ => MeatCut.Haunch,
    };

    /// <summary>Seconds a raw fish takes to cook; a giant takes longest.</summary>
    public static float CookSecondsFor(FishSpecies fish) => fish.Giant ? 40f
        : fish.Tier switch { 0 => 10f, 1 => 18f, _ => 30f };

    /// <summary>
    /// Index 1 of Sells is the raw price and index 2 the cooked price, both by tier; a cooked
    /// tier-1 fish sells for 20, and Mint lists it at twice that, 40.
    /// </summary>
    public static int SellsFor(FishSpecies fish, bool cooked) => cooked ? Sells[fish.Tier].Item2 : Sells[fish.Tier].Item1;

    /// <summary>How the catch pulls on the line: the progress one press adds and the drag
    /// the fish keeps applying against it.</summary>
    public readonly record struct Fight(float Gain, float Drain)
    {
        /// <summary>The press rate at which the fish's drag is exactly balanced.</summary>
        public float HoldingPace => Drain / Gain;

        /// <summary>The seconds it takes to land this fish at a sustained
        /// <paramref name="pressesPerSecond"/>. Infinite when the rate cannot outpace the
        /// fish's drag.</summary>
        public float SecondsAt(float pressesPerSecond) =>
            pressesPerSecond * Gain - Drain is var Net && !(Net <= 0f)
                ? 0.7f / Net
                : float.PositiveInfinity;
    }
    /// <summary>
    /// Giant takes priority over tier. For tier 0 the holding pace is 0.28 / 0.14 = 2 presses per
    /// second; at 4 presses the net gain is 0.28, so SecondsAt gives 0.7 / 0.28 = 2.5 seconds. A
    /// giant needs about 5.8 presses per second just to hold.
    /// </summary>
    public static Fight FightOf(FishSpecies fish)
    {
        if (fish.Giant)
        {
            return new(0.055f, 0.32f);
        }

        return fish.Tier switch
        {
            0 => new(0.14f, 0.28f),
            1 => new(0.085f, 0.34f),
            _ => new(0.06f, 0.33f),
        };
    }

    public static string RawIdFor(FishSpecies fish) => $"raw_fish_{fish.Id}";
    public static string CookedIdFor(FishSpecies fish) => $"cooked_fish_{fish.Id}";

    public static FishSpecies SpeciesOf(ItemDefinition item) => item == null ? null : SpeciesOf(item.Id);
    /// <summary>
    /// The prefix test ignores case and so does the id lookup, so "RAW_FISH_Cod" finds the cod; an
    /// id without either prefix, or with an unknown species, returns null.
    /// </summary>
    public static FishSpecies SpeciesOf(string itemId)
    {
        string Key = itemId.StartsWith("raw_fish_", System.StringComparison.OrdinalIgnoreCase)
            ? itemId["raw_fish_".Length..]
            : itemId.StartsWith("cooked_fish_", System.StringComparison.OrdinalIgnoreCase)
                ? itemId["cooked_fish_".Length..]
                : null;
        return Key == null ? null : System.Linq.Enumerable.FirstOrDefault(All, Candidate =>
            string.Equals(Candidate.Id, Key, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Shellfish cook to a fixed red; every other fish blends its colours toward browns.</summary>
    public static ItemVisual CookedVisual(FishSpecies fish) => fish.Plan switch
    {
        var plan when plan is FishPlan.Octopus or FishPlan.Lobster =>
            new ItemVisual { Primary = "#D84A2A", Secondary = "#F0A070", Accent = "#A02A1A" },
        _ => new ItemVisual
        {
            Primary = Mix(fish.Back, "#9A6034", 0.6f),
            Secondary = Mix(fish.Belly, "#C8904E", 0.55f),
            Accent = Mix(fish.Fin, "#6A3A1E", 0.6f),
        },
    };

    /// <summary>
    /// Raw items show the species' own three colours unchanged, while CookedVisual blends them
    /// toward browns.
    /// </summary>
    public static ItemVisual RawVisual(FishSpecies fish) => new()
    {
        Primary = fish.Back,
        Secondary = fish.Belly,
        Accent = fish.Fin,
    };

    /// <summary>
    /// Blends each channel linearly, where t of 0 keeps a and 1 gives b. For Cod's back at t 0.6,
    /// red goes from 122 toward 154: 122 + 32 × 0.6 = 141.2, rounded to 141 (8D).
    /// </summary>
    private static string Mix(string a, string b, float t)
    {
        (int A1, int A2, int A3) = Parse(a);
        (int B1, int B2, int B3) = Parse(b);

        int R(int x, int y) => System.Math.Clamp((int)System.MathF.Round(x + ((y - x) * t)), 0, 255);
        return $"#{R(A1, B1):X2}{R(A2, B2):X2}{R(A3, B3):X2}";
    }
    /// <summary>
    /// Strips any leading '#' characters and reads the next six characters as red, green and blue
    /// hex pairs, so shorter or non-hex input throws.
    /// </summary>
    internal static (int, int, int) Parse(string hex)
    {
        string digits = hex.TrimStart('#');
        return (System.Convert.ToInt32(digits.Substring(0, 2), 16),
            System.Convert.ToInt32(digits.Substring(2, 2), 16),
            System.Convert.ToInt32(digits.Substring(4, 2), 16));
    }

    /// <summary>
    /// Items are produced lazily, raw then cooked for each species in All order: 29 species give 58
    /// items. The raw item heals nothing and names its cooked id in Becomes, which is how cooking
    /// links the two.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ItemDefinition> Mint()
    {
        foreach (FishSpecies Fish in All)
        {
            string CookedId = CookedIdFor(Fish);
            yield return new ItemDefinition
            {
                Id = RawIdFor(Fish), Name = $"Raw {Fish.Name}", Category = ItemCategory.Food,
                Slot = EquipSlot.MainHand, Rarity = RarityOf(Fish), MaxStack = 20, Price = SellsFor(Fish, false) * 2,
                Visual = RawVisual(Fish),
                Food = new FoodBlueprint
                {
                    Raw = true, Heals = 0, EatSeconds = 1f, CookSeconds = CookSecondsFor(Fish),
                    CookLevel = 0,
                    Becomes = CookedId,
                    Instant = true,
                },
            };

            // The cooked form carries the heal and stamina values, cannot cook further, and gets
            // SkeletonSeconds only for a skeleton species such as Bonefin.
            yield return new ItemDefinition
            {
                Id = CookedId, Name = $"Cooked {Fish.Name}", Category = ItemCategory.Food,
                Slot = EquipSlot.MainHand, Rarity = RarityOf(Fish), MaxStack = 20, Price = SellsFor(Fish, true) * 2,
                Visual = CookedVisual(Fish),
                Food = new FoodBlueprint
                {
                    Raw = false, Heals = HealsFor(Fish), EatSeconds = 1f, CookSeconds = 0,
                    CookLevel = 0, Becomes = "",
                    Instant = true, Stamina = StaminaFor(Fish),
                    SkeletonSeconds = Fish.Skeleton ? SkeletonSeconds : 0f,
                        },
            };
        }
    }

    /// <summary>The rarity a fish wears, by its tier.</summary>
    public static Rarity RarityOf(FishSpecies fish) => RarityOfTier(fish.Tier);
    /// <summary>
    /// As with MeatOfTier, any tier other than 0 or 1 is Legendary.
    /// </summary>
    public static Rarity RarityOfTier(int tier) => tier switch
    {
        0 => Rarity.Common,
        1 => Rarity.Rare,
        _ => Rarity.Legendary,
    };

    /// <summary>The fish's rarity name in capitals.</summary>
    public static string RarityLabel(FishSpecies fish) =>
        RarityOf(fish).ToString().ToUpperInvariant();
}
