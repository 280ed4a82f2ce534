using System;
using System.Text.Json.Serialization;

namespace Belnozo.Core
{
    /// <summary>
    /// A character's attribute points and life-skill levels, with the experience behind
    /// each skill. Combat attributes are bought with unspent points; life skills are
    /// levelled by experience.
    /// </summary>
    public sealed class PlayerAttributes
    {
        /// <summary>The highest value any attribute or skill can reach.</summary>
        public const int Max = 99;

        public int Health { get; set; }
        public int Stamina { get; set; }
        public int Damage { get; set; }
        public int Forging { get; set; }
        public int Harvesting { get; set; }
        public int Cooking { get; set; }
        public int Fishing { get; set; }
        public int Farming { get; set; }
        public int Smithing { get; set; }

        public int ForgingXp { get; set; }
        public int HarvestingXp { get; set; }
        public int CookingXp { get; set; }
        public int FishingXp { get; set; }
        public int FarmingXp { get; set; }
        public int SmithingXp { get; set; }

        /// <summary>
        /// Points once spent on skills under the old rules, kept so they still count as
        /// spent. Null on a sheet that never had them recorded.
        /// </summary>
        public int? LegacySkillPoints { get; set; }

        public int Unspent { get; set; }

        /// <summary>
        /// Any attribute that is not a life skill has no experience stored and reads as zero.
        /// </summary>
        private int StoredXp(Attribute which) => which switch
        {
            Attribute.Forging    => ForgingXp,
            Attribute.Harvesting => HarvestingXp,
            Attribute.Cooking    => CookingXp,
            Attribute.Fishing    => FishingXp,
            Attribute.Farming    => FarmingXp,
            Attribute.Smithing   => SmithingXp,
            _                    => 0,
        };

        /// <summary>
        /// Writes for anything but a life skill are dropped, so the combat attributes never hold
        /// experience.
        /// </summary>
        private void SetStoredXp(Attribute which, int xp)
        {
            switch (which)
            {
                case Attribute.Forging:    ForgingXp = xp; break;
                case Attribute.Harvesting: HarvestingXp = xp; break;
                case Attribute.Cooking:    CookingXp = xp; break;
                case Attribute.Fishing:    FishingXp = xp; break;
                case Attribute.Farming:    FarmingXp = xp; break;
                case Attribute.Smithing:   SmithingXp = xp; break;
            }
        }

        /// <summary>
        /// A skill's experience, never below what its current level implies and never
        /// above the cap. Zero for anything that is not a life skill.
        /// </summary>
        public long XpOf(Attribute which)
        {
            if (!LifeSkills.Is(which))
                return 0;
            // A level raised by SetSkillLevel or a loaded sheet counts as at least that level's
            // experience, so gains start from there and not from a lower stored figure.
            var stored = Math.Max((long)StoredXp(which), LifeSkills.XpForLevel(Get(which)));
            return Math.Min(LifeSkills.MaxXp, stored);
        }

        /// <summary>Adds experience to a skill; true when that raised its level.</summary>
        public bool AddXp(Attribute which, long amount)
        {
            if (!LifeSkills.Is(which) || amount <= 0)
                return false;

            // Capped at MaxXp before the cast to int; whether the cap fits in an int is up to
            // LifeSkills.
            var xp = Math.Min(LifeSkills.MaxXp, XpOf(which) + amount);
            SetStoredXp(which, (int)xp);

            var before = Get(which);
            // The level only rises here; experience never lowers a level that was set higher by
            // hand.
            var after = Math.Max(before, LifeSkills.LevelAt(xp));
            if (after == before)
                return false;

            Set(which, after);
            return true;
        }

        public void SetSkillLevel(Attribute which, int level)
        {
            if (!LifeSkills.Is(which))
                return;
            // Out-of-range levels are clamped to 0..Max, and the stored experience is reset to
            // exactly what that level implies, which may lower it.
            level = Math.Clamp(level, 0, Max);
            Set(which, level);
            SetStoredXp(which, (int)LifeSkills.XpForLevel(level));
        }

        /// <summary>
        /// Any value not listed, including Cooking, falls through to Cooking; Set mirrors this, so
        /// an unknown attribute reads and writes Cooking.
        /// </summary>
        public int Get(Attribute which) => which switch
        {
            Attribute.Health     => Health,
            Attribute.Stamina    => Stamina,
            Attribute.Damage     => Damage,
            Attribute.Forging    => Forging,
            Attribute.Harvesting => Harvesting,
            Attribute.Fishing    => Fishing,
            Attribute.Farming    => Farming,
            Attribute.Smithing   => Smithing,
            _                    => Cooking,
        };

        private void Set(Attribute which, int value)
        {
            switch (which)
            {
                case Attribute.Health:     Health = value; break;
                case Attribute.Stamina:    Stamina = value; break;
                case Attribute.Damage:     Damage = value; break;
                case Attribute.Forging:    Forging = value; break;
                case Attribute.Harvesting: Harvesting = value; break;
                case Attribute.Fishing:    Fishing = value; break;
                case Attribute.Farming:    Farming = value; break;
                case Attribute.Smithing:   Smithing = value; break;
                default:                   Cooking = value; break;
            }
        }

        /// <summary>Puts one unspent point into an attribute that takes points.</summary>
        public bool Spend(Attribute which)
        {
            // A point is spent only on an attribute LifeSkills allows, only while one is unspent,
            // and never past Max.
            if (!LifeSkills.IsSpendable(which) || Unspent <= 0 || Get(which) >= Max)
                return false;
            Set(which, Get(which) + 1);
            Unspent--;
            return true;
        }

        /// <summary>Hands back every point spent on the combat attributes.</summary>
        public void Refund()
        {
            // Only the combat attributes are refunded; legacy skill points stay counted as spent.
            Unspent += Health + Stamina + Damage;
            Health = Stamina = Damage = 0;
        }

        /// <summary>
        /// Legacy points count as spent so SettleFor does not grant them again; a missing record
        /// counts as zero.
        /// </summary>
        public int Spent => Health + Stamina + Damage + LegacySkillPoints.GetValueOrDefault();

        /// <summary>
        /// Records the skill levels as legacy spent points, once, for a sheet that has
        /// none recorded yet.
        /// </summary>
        public void KeepLegacySkillPoints()
        {
            // Runs only while the record is null, so later calls keep the first total even after
            // the skills change.
            LegacySkillPoints ??= Forging + Harvesting + Cooking + Fishing + Farming + Smithing;
        }

        /// <summary>Raises each skill to the level its stored experience has earned.</summary>
        public void SettleSkills()
        {
            // This only raises levels; a level above what the stored experience earns is kept,
            // though never past the curve's top, and none below nought.
            var top = LifeSkills.LevelAt(LifeSkills.MaxXp);
            foreach (var skill in LifeSkills.All)
            {
                var level = Get(skill);
                var settled = Math.Clamp(Math.Max(level, LifeSkills.LevelAt(StoredXp(skill))), 0, top);
                if (settled != level)
                    Set(skill, settled);
            }
        }

        /// <summary>Tops up unspent points to what a character of this level is owed.</summary>
        public void SettleFor(int level)
        {
            // Points are only ever added, never taken back. For example, owed 20 with 12 spent and
            // 5 unspent adds 3; owed 15 adds none.
            var owed = TotalPointsBy(level);
            var had = Spent + Unspent;
            if (owed > had)
                Unspent += owed - had;
        }

        /// <summary>
        /// Points given on reaching a level: a tenth-level amount from the table, a fifth-level
        /// amount, or the ordinary per-level amount, from the combat tuning.
        /// </summary>
        public static int PointsForReaching(int level)
        {
            // Level 1 is the start, so it gives nothing.
            if (level <= 1)
                return 0;

            var tuning = CombatTuning.Current;
            // Past the world's top level, every level gives the ordinary amount, with no fifth or
            // tenth bonus.
            if (level > Belnozo.World.WorldRings.MaxLevel)
                return tuning.AttributePointsPerLevel;

            // A tenth level is also a fifth level, so it is tested first and takes the table
            // amount, not the fifth amount.
            if (level % 10 == 0)
            {
                var byTenth = tuning.AttributePointsByTenth;
                if (byTenth == null || byTenth.Length == 0)
                    return tuning.AttributePointsPerLevel;
                // Level 10 reads entry 0 and level 20 reads entry 1; levels past the table's end
                // reuse the last entry.
                return byTenth[Math.Min(level / 10, byTenth.Length) - 1];
            }

            if (level % 5 == 0)
                return tuning.AttributePointsOnFifth;

            return tuning.AttributePointsPerLevel;
        }

        public static int TotalPointsBy(int level)
        {
            var total = 0;
            // Starts at 2 because reaching level 1 gives nothing; a level of 1 or below totals
            // zero.
            for (var l = 2; l <= level; l++)
                total += PointsForReaching(l);
            return total;
        }

        public PlayerAttributes Clone() => new()
        {
            Health = Health,
            Stamina = Stamina,
            Damage = Damage,
            Forging = Forging,
            Harvesting = Harvesting,
            Cooking = Cooking,
            Fishing = Fishing,
            Farming = Farming,
            Smithing = Smithing,
            Unspent = Unspent,
            ForgingXp = ForgingXp,
            HarvestingXp = HarvestingXp,
            CookingXp = CookingXp,
            FishingXp = FishingXp,
            FarmingXp = FarmingXp,
            SmithingXp = SmithingXp,
            LegacySkillPoints = LegacySkillPoints,
        };

        /// <summary>
        /// Unlisted values name themselves COOKING, matching Get.
        /// </summary>
        public static string NameOf(Attribute which) => which switch
        {
            Attribute.Health     => "HEALTH",
            Attribute.Stamina    => "STAMINA",
            Attribute.Damage     => "DAMAGE",
            Attribute.Forging    => "FORGING",
            Attribute.Harvesting => "HARVESTING",
            Attribute.Fishing    => "FISHING",
            Attribute.Farming    => "FARMING",
            Attribute.Smithing   => "SMITHING",
            _                    => "COOKING",
        };

        /// <summary>What one more point buys, for the attributes that take points.</summary>
        public static string NextBenefitOf(Attribute which) => which switch
        {
            Attribute.Health  => $"+{CombatTuning.Current.HealthPerPoint:0.#} MAX HEALTH",
            Attribute.Stamina => $"+{CombatTuning.Current.StaminaPerPoint:0.#} MAX STAMINA",
            Attribute.Damage  => $"+{CombatTuning.Current.DamageDpsPerPoint:0.##} DAMAGE / SEC",
            _                 => "",
        };

        public static string EffectOf(Attribute which) => which switch
        {
            Attribute.Health     => $"+{CombatTuning.Current.HealthPerPoint:0.#} MAX HEALTH, FASTER RECOVERY",
            Attribute.Stamina    => $"+{CombatTuning.Current.StaminaPerPoint:0.#} MAX STAMINA, FASTER RECOVERY",
            Attribute.Damage     => $"+{CombatTuning.Current.DamageDpsPerPoint:0.##} DAMAGE A SECOND, ANY WEAPON",
            Attribute.Forging    => "WORK BETTER MATERIALS, AND WORK THEM BETTER",
            Attribute.Harvesting => "MORE FROM EVERY NODE, AND RARER FINDS",
            Attribute.Fishing    => "USE BETTER BAIT, LAND RARER FISH, AND CATCH TWO AT ONCE",
            Attribute.Farming    => "GROW CROPS FASTER, YIELD DOUBLE, ALWAYS KEEP A SEED, LONGER BUFFS",
            Attribute.Smithing   => "SMELT ORE TO INGOTS AND ALLOYS, FASTER, FURTHER, TWICE OVER",
            _                    => $"COOK {CombatTuning.Current.CookSecondsPerCookingPoint:0.##}S FASTER A POINT, AND BETTER MEAT",
        };
    }
}
