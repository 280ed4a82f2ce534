using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Items
{
    /// <summary>The larder, and the kitchen.</summary>
    /// <remarks>
    /// A creature's height picks the cut that comes off it, and what it
    /// gives for killing it picks the cooking level it needs.
    /// </remarks>
    public static class Larder
    {
        /// <summary>A creature yields a cut from this height in metres.</summary>
        public const float CutFrom = 1.5f;

        /// <summary>At or beyond this height, it yields a <see cref="MeatCut.Haunch"/>.</summary>
        public const float HaunchFrom = 2.5f;

        /// <summary>
        /// Eating time ceiling; the haunch's row uses exactly this 5 seconds, so no cut eats
        /// longer.
        /// </summary>
        public const float MaxEatSeconds = 5f;
        /// <summary>
        /// Base cook seconds are clamped into 1..60 before cooking level shortens them.
        /// </summary>
        public const float MaxCookSeconds = 60f;
        public const float MinCookSeconds = 1f;

        /// <summary>
        /// The healing bonus starts here, and this is also the level returned for rewards beyond
        /// the last band.
        /// </summary>
        public const int HealBonusLevel = 50;
        public const int HealBonusMoreLevel = 99;

        /// <summary>
        /// A fraction of healing: 0.25 from level 50, 0.50 from level 99, nothing below 50.
        /// </summary>
        public const float HealBonus = .25f;
        public const float HealBonusMore = .50f;
        public const int DoubleYieldLevel = 60;

        /// <summary>How many cooked foods the merchant stocks.</summary>
        public const int MerchantMeatCount = 4;

        /// <summary>
        /// The level a cook needs for a creature, read off what it gives for
        /// killing it. Beyond the last band it is <see cref="HealBonusLevel"/>.
        /// </summary>
        public static int CookLevelFor(int experienceReward)
        {
            // Bands ascend by ceiling, so the first ceiling at or above the reward wins: a reward
            // of 25 passes 16 and 19 and stops at 29, giving level 10.
            foreach (var (ceiling, level) in Bands)
                if (experienceReward <= ceiling)
                    return level;

            // Any reward above 109 lands here, at level 50.
            return HealBonusLevel;
        }

        /// <summary>Seconds to cook, shortened by cooking level and never below <see cref="MinCookSeconds"/>.</summary>
        public static float CookSecondsFor(float baseSeconds, int cooking) => 
            MathF.Max(MinCookSeconds, 
                Math.Clamp(baseSeconds, MinCookSeconds, MaxCookSeconds) - Math.Max(0, cooking) * CombatTuning.Current.CookSecondsPerCookingPoint);

        /// <summary>
        /// The 99 check comes first; testing 50 first would cap every cook at the lower bonus.
        /// </summary>
        public static float HealBonusAt(int cooking) => 
            cooking >= HealBonusMoreLevel ? HealBonusMore : cooking < HealBonusLevel ? 0f : HealBonus;

        /// <summary>Double yield from <see cref="DoubleYieldLevel"/>.</summary>
        public static int YieldAt(int cooking) => cooking >= DoubleYieldLevel ? 2 : 1;

        /// <summary>The animals cooking unlocks at a level.</summary>
        public static IReadOnlyList<string> MeatsAt(int level) =>
            Ladder.TryGetValue(level, out var names) ? names : [];

        /// <summary>
        /// The merchant's stock: the first cooked foods by cook level, then by
        /// the creature's reward, then by name.
        /// </summary>
        public static List<ItemDefinition> MerchantStock(ItemDatabase items) => items.All
            .Where(i => i is {Food: {Raw: false} })
            .OrderBy(i => i.Food.CookLevel)
            .ThenBy(i => Reward.TryGetValue(i.Id, out var xp) ? xp : int.MaxValue)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MerchantMeatCount)
            .ToList();

        /// <summary>The rungs, in order.</summary>
        public static IEnumerable<int> LadderLevels => Ladder.Keys;


        /// <summary>
        /// The design id a meat item is drawn with: raw and cooked meat both
        /// use the creature's <c>meat_</c> design.
        ///
        /// Null for everything else.
        /// </summary>
        public static string DesignIdFor(string itemId)
        {
            // Raw is tested before cooked; the two prefixes never overlap, so the order only
            // matters if a new prefix shares a start.
            if (itemId.StartsWith("raw_meat_", StringComparison.OrdinalIgnoreCase))
                return "meat_" + itemId.Substring("raw_meat_".Length);

            if (itemId.StartsWith("cooked_meat_", StringComparison.OrdinalIgnoreCase))
                return "meat_" + itemId.Substring("cooked_meat_".Length);

            // Null rather than empty, so callers can tell non-meat apart from an empty design
            // suffix.
            return null;
        }


        /// <summary>Whether a design id is a meat design's.</summary>
        public static bool IsMeatDesignId(string assetId) => assetId.StartsWith("meat_", StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether a design is a meat design: a <c>meat_</c> id with red awning cells.</summary>
        public static bool IsMeatDesign(AssetBlueprint print) => 
            IsMeatDesignId(print.Id) && print.Cells.Any(c => c.Block == BlockType.AwningRed);


        // THE COOK RUNG----------------

        /// <summary>The cut a creature cooks to, from its height in metres.</summary>
        public static MeatCut CutFor(float heightMetres) =>
            heightMetres >= HaunchFrom ? MeatCut.Haunch
            : heightMetres >= CutFrom ? MeatCut.Cut
            : MeatCut.Scrap;

        /// <summary>The hit points a cut heals.</summary>
        public static float HealsFor(MeatCut cut) => Row(cut).heals;

        /// <summary>
        /// Heals, cook seconds, eat seconds. Any cut not named here, including future ones, gets
        /// the haunch row.
        /// </summary>
        private static (float heals, float seconds, float eat) Row(MeatCut cut) => cut switch
        {
            MeatCut.Scrap => (15, 15, 2),
            MeatCut.Cut => (35, 30, 3.5f),
            _ => (70, 55, 5),   // the haunch
        };


        // THE FOOD'S NAMES----------------

        /// <summary>The raw cut: what a creature yields.</summary>
        public static string RawIdFor(string creatureId) => "raw_meat_" + Slug(creatureId);

        /// <summary>The cooked meat the raw cut becomes.</summary>
        public static string CookedIdFor(string creatureId) => "cooked_meat_" + Slug(creatureId);

        /// <summary>
        /// Lowercases, turns every non-letter-or-digit into an underscore, collapses runs and trims
        /// the ends: "Giant Rat!" becomes "giant_rat". Ids that are all symbols fall back to
        /// "creature", so two such creatures share an id.
        /// </summary>
        private static string Slug(string id)
        {
            // char.IsLetterOrDigit admits non-ASCII letters, so they pass through unchanged.
            var s = new string(id.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            while (s.Contains("__")) s = s.Replace("__", "_");
            var trimmed = s.Trim('_');
            return string.IsNullOrEmpty(trimmed) ? "creature" : trimmed;
        }

        /// <summary>
        /// Names use the display name, not the slug, so two creatures with the same name get
        /// identically named meats.
        /// </summary>
        public static string RawNameFor(string creatureName) => "Raw " + creatureName + " Meat";
        public static string CookedNameFor(string creatureName) => "Cooked " + creatureName + " Meat";


        /// <summary>
        /// A raw and a cooked meat for each creature that yields a cut,
        /// recording the creature on its cooking rung and its reward.
        ///
        /// <para>
        /// The raw meat sells for healing × 0.2, the cooked for healing × 0.5.
        /// </para>
        /// </summary>
        public static IEnumerable<ItemDefinition> Mint(IEnumerable<MobBlueprint> creatures)
        {
            // This is a lazy iterator; Ladder and Reward are only filled as items are pulled, and
            // repeated enumeration re-adds to them.
            foreach (var creature in creatures)
            {
                // Creatures with no cut, or no id to slug, yield nothing and never reach the
                // ladder.
                if (Meat.CutFrom(creature) is not { } cut || string.IsNullOrWhiteSpace(creature.Id))
                    continue;

                // A blank name falls back to the id as written, not the slug.
                var name = string.IsNullOrWhiteSpace(creature.Name) ? creature.Id : creature.Name;
                var (heals, cookSeconds, eatSeconds) = Row(cut);
                var rawId = RawIdFor(creature.Id);
                var cookedId = CookedIdFor(creature.Id);
                var level = CookLevelFor(creature.ExperienceReward);

                // Rungs are created on demand; the SortedDictionary keeps LadderLevels ascending
                // whatever order creatures arrive in.
                if (!Ladder.TryGetValue(level, out var names))
                    Ladder[level] = names = [];
                // Name checks are case-sensitive, so "Rat" and "rat" both appear on a rung.
                if (!names.Contains(name))
                    names.Add(name);
                // Keyed by cooked id so MerchantStock can sort cooked items by the creature's
                // reward; a later creature with the same slug overwrites it.
                Reward[cookedId] = creature.ExperienceReward;

                // Raw meat heals nothing and points at the cooked id it becomes. Price example: a
                // cut heals 35, so 35 × 0.2 = 7.
                yield return new ItemDefinition
                {
                    Id = rawId,
                    Name = RawNameFor(name),
                    Category = ItemCategory.Food,
                    Slot = EquipSlot.MainHand,
                    Rarity = Rarity.Common,
                    MaxStack = 20,
                    Price = (int)MathF.Round(heals * 0.2f),
                    Visual = new(){Primary = "#B4514F", Secondary = "#8C3B39", Accent     = "#D9807E"},
                    Food = new FoodBlueprint{Raw = true, Heals = 0, EatSeconds = eatSeconds, CookSeconds = cookSeconds, CookLevel = level, Becomes = cookedId},
                };

                // Cooked meat has no cook time and becomes nothing. Price for a cut: 35 × 0.5 =
                // 17.5, which MathF.Round takes to 18 by banker's rounding.
                yield return new ItemDefinition
                {
                    Id = cookedId,
                    Name = CookedNameFor(name),
                    Category = ItemCategory.Food,
                    Slot = EquipSlot.MainHand,
                    Rarity = Rarity.Common,
                    MaxStack = 20,
                    Price = (int)MathF.Round(heals * 0.5f),
                    Visual = new(){Primary = "#8A5A32", Secondary = "#5E3B20", Accent     = "#C79355"},
                    Food = new FoodBlueprint{Raw = false, Heals = heals, EatSeconds = eatSeconds, CookSeconds = 0, CookLevel = level, Becomes = ""},
                };
            }
        }
        
        /// <summary>
        /// Ceilings must stay ascending, since CookLevelFor takes the first match.
        /// </summary>
        private static readonly (int ceiling, int level)[] Bands =
        [
            (16, 0), (19, 5), (29, 10), (59, 15), (63, 20), (69, 25), (79, 30), (89, 35),
            (99, 40), (109, 45),
        ];

        /// <summary>
        /// Shared static state filled by Mint; it is not locked, so concurrent minting needs
        /// outside care.
        /// </summary>
        private static readonly SortedDictionary<int, List<string>> Ladder = new();
        private static readonly Dictionary<string, int> Reward = new(StringComparer.OrdinalIgnoreCase);
    }
}
