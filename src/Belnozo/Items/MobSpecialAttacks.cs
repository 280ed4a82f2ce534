/*
 * Gives each special attack its set of tuning dials as flags, which Has tests one dial against.
 * Only Shriek has levels, up to five, and every other attack has one; LevelOf clamps a tuned level
 * into that range. Label turns an attack's name into spaced capitals, and All holds every attack
 * value.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;
using System.IO.Compression;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Items
{
    // Which tuning dials each special attack exposes, and how its level and label read.
    public static class MobSpecialAttacks
    {
        public const int ShriekLevels = 5;

        public static AbilityDial DialsOf(MobSpecialAttack attack)
        {
            switch (attack)
            {
                case MobSpecialAttack.Charge:
                case MobSpecialAttack.VenomSpit:
                case MobSpecialAttack.Whirlwind:
                case MobSpecialAttack.Leap:
                case MobSpecialAttack.BoulderHeave:
                    // These five attacks take damage and cooldown only, with no duration, speed or
                    // radius.
                    return AbilityDial.Damage | AbilityDial.Cooldown;
                case MobSpecialAttack.GroundSlam:
                case MobSpecialAttack.Fissure:
                    return AbilityDial.Damage | AbilityDial.Cooldown | AbilityDial.Duration;
                case MobSpecialAttack.Shriek:
                    return AbilityDial.Damage | AbilityDial.Cooldown | AbilityDial.Duration
                        | AbilityDial.Speed | AbilityDial.Radius;
                case MobSpecialAttack.Shackle:
                    return AbilityDial.Cooldown | AbilityDial.Duration | AbilityDial.Speed | AbilityDial.Radius;
                case MobSpecialAttack.Chains:
                    return AbilityDial.Cooldown | AbilityDial.Duration | AbilityDial.Speed;
                case MobSpecialAttack.SummonKin:
                    return AbilityDial.Cooldown | AbilityDial.Duration;
                case MobSpecialAttack.Regenerate:
                case MobSpecialAttack.Mend:
                case MobSpecialAttack.Burrow:
                    return AbilityDial.Cooldown;
                case MobSpecialAttack.TailSwipe:
                    return AbilityDial.Damage | AbilityDial.Cooldown | AbilityDial.Radius;
                case MobSpecialAttack.VenomFall:
                    return AbilityDial.Damage | AbilityDial.Cooldown | AbilityDial.Duration | AbilityDial.Radius;
                case MobSpecialAttack.TailWhack:
                    return AbilityDial.Damage | AbilityDial.Cooldown;
                default:
                    // An attack not listed here has no dials, so Has answers false for every dial
                    // on it.
                    return AbilityDial.None;
            }
        }

        /// <summary>
        /// The test is a bitwise AND, so a dial made of several flags counts as present if any one
        /// of its bits is in the attack's set.
        /// </summary>
        public static bool Has(MobSpecialAttack attack, AbilityDial dial) =>
            (DialsOf(attack) & dial) != 0;

        public static int MaxLevel(MobSpecialAttack attack) =>
            attack == MobSpecialAttack.Shriek ? ShriekLevels : 1;

        /// <summary>
        /// A null tuning reads as level 1. Any level is held between 1 and the attack's top: a
        /// Shriek tuned to 7 reads 5, and a Charge tuned to 3 reads 1.
        /// </summary>
        public static int LevelOf(MobSpecialAttack attack, AbilityTuning tuned) =>
            Math.Clamp(tuned?.Level ?? 1, 1, MaxLevel(attack));

        // "GroundSlam" reads as "GROUND SLAM"
        public static string Label(MobSpecialAttack attack)
        {
            string name = attack.ToString();
            var label = new System.Text.StringBuilder(name.Length + 4);
            foreach (char c in name)
            {
                // The first letter never gets a space. Every later capital starts a new word, even
                // one straight after another capital.
                if (char.IsUpper(c) && label.Length > 0)
                    label.Append(' ');
                label.Append(char.ToUpperInvariant(c));
            }
            return label.ToString();
        }

        /// <summary>
        /// The values come in the order of their underlying numbers.
        /// </summary>
        public static readonly MobSpecialAttack[] All = Enum.GetValues<MobSpecialAttack>();
    }
}
