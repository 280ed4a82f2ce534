namespace Belnozo.Entities;

using System.Numerics;

/// <summary>
/// Reading the stars of a mob sitting in the save. The save keeps only a kind and a facing, so the
/// boost is recovered, not stored: ask how far the mob deviates from its kind's unboosted defaults.
/// </summary>
public static class MobBoosts
{
    /// <summary>
    /// How many boosts are set: the count of set flags.
    /// </summary>
    public static int Stars(MobBoost boosts) => BitOperations.PopCount((uint)boosts);

    /// <summary>
    /// Above, by more than a small relative slack, so that values sitting exactly at a clamped
    /// ceiling, or differing only by rounding, don't read as a boost.
    /// </summary>
    internal static bool Above(float value, float than)
        => value - than > 0.001f * MathF.Max(1f, MathF.Abs(than));

    /// <summary>The boosts <paramref name="placed"/> carries over <paramref name="plain"/>: the kind's unboosted default.</summary>
    public static MobBoost Between(MobKind placed, MobKind plain)
    {
        // With no stat above its default, the result stays None.
        var boosts = MobBoost.None;
        // Each stat is tested on its own, so a mob can carry any mix of flags; for example, health
        // plus size gives Stars of 2.
        if (Above(placed.BaseHealth, plain.BaseHealth)) boosts |= MobBoost.Health;
        if (Above(placed.ChaseSpeedMetres, plain.ChaseSpeedMetres)) boosts |= MobBoost.Speed;
        if (Above(placed.HeightMetres, plain.HeightMetres)) boosts |= MobBoost.Size;
        // Skittish mobs and mobs with zero damage never read damage, attack-rate or reach boosts,
        // even if those stats differ.
        if (placed.Temper != MobTemper.Skittish && placed.BaseDamage > 0)
        {
            if (Above(placed.BaseDamage, plain.BaseDamage)) boosts |= MobBoost.Damage;
            // Reversed arguments on purpose: a faster attack rate means a shorter interval, so the
            // boost shows when the placed interval is below the plain one.
            if (Above(plain.AttackInterval, placed.AttackInterval)) boosts |= MobBoost.AttackRate;
            // Reach counts only when it also grows relative to height; a longer reach that merely
            // follows a larger size reads back as size.
            if (Above(placed.AttackRangeMetres, plain.AttackRangeMetres)
                && Above(placed.AttackRangeMetres / placed.HeightMetres, plain.AttackRangeMetres / plain.HeightMetres))
                boosts |= MobBoost.Reach;
        }
        return boosts;
    }
}
