using Attribute = Belnozo.Core.Attribute;

namespace Belnozo.Core;

/// <summary>
/// The life skills: the six work of the hands.
/// </summary>
public static class LifeSkills
{
    public static readonly Attribute[] All =
        [Attribute.Forging, Attribute.Harvesting, Attribute.Cooking, Attribute.Fishing, Attribute.Farming, Attribute.Smithing];

    /// <summary>
    /// Relies on the six skills lying next to each other in the enum, from Forging to Smithing, in
    /// the same order as All.
    /// </summary>
    public static bool Is(Attribute which) => which >= Attribute.Forging && which <= Attribute.Smithing;

    public static bool IsSpendable(Attribute which) => which >= Attribute.Health && which <= Attribute.Damage;

    /// <summary>
    /// The skill's place in a list of skills, or -1.
    /// </summary>
    public static int IndexOf(Attribute which) => Is(which) ? (int)which - (int)Attribute.Forging : -1;

    /// <summary>
    /// What the screen says under each: what moves the bar.
    /// </summary>
    public static string Hint(Attribute which) => which switch
    {
        Attribute.Forging => "PROGRESS BY FORGING ITEMS.",
        Attribute.Harvesting => "PROGRESS BY GATHERING RESOURCES.",
        Attribute.Cooking => "PROGRESS BY COOKING MEALS.",
        Attribute.Fishing => "PROGRESS BY CATCHING FISH.",
        Attribute.Farming => "PROGRESS BY TENDING AND HARVESTING CROPS.",
        Attribute.Smithing => "PROGRESS BY SMELTING ORE.",
        _ => "",
    };

    static (double Base, double Exponent, long[] Table) _table = (double.NaN, double.NaN, []);

    static long[] Table()
    {
        var config = LifeSkillTuning.Current;

        // Tuning values that are not finite fall back to defaults; the rest are clamped.
        var curveBase = double.IsFinite(config.CurveBase) ? Math.Clamp(config.CurveBase, 1, 1_000_000) : 40;
        var exponent = double.IsFinite(config.CurveExponent) ? Math.Clamp(config.CurveExponent, 1, 4) : 1.8;

        // The table is rebuilt only when the clamped tuning changes; the NaN seed never equals
        // itself, so the first call always builds it.
        if (_table.Base == curveBase && _table.Exponent == exponent)
            return _table.Table;

        var value = new long[100];

        for (var level = 1; level < value.Length; level++)
            value[level] = Math.Max(value[level - 1] + 1, Math.Min(int.MaxValue - 1000L, (long)Math.Round(curveBase * Math.Pow(level, exponent))));

        _table = (curveBase, exponent, value);
        return value;
    }

    /// <summary>
    /// Experience needed to stand at a level: the curve's base times the level raised to its exponent.
    /// Levels past 99 count as 99, and no entry climbs past what an <see cref="int"/> holds.
    /// </summary>
    public static long XpForLevel(int level) => level <= 0 ? 0 : Table()[Math.Min(level, Table().Length - 1)];

    public static long MaxXp => Table()[^1];

    /// <summary>
    /// The level a total of experience stands at: the highest level whose threshold it reaches.
    /// </summary>
    public static int LevelAt(long xp)
    {
        var table = Table();
        (int low, int high) = (0, table.Length - 1);

        while (low < high)
        {
            // Rounding the midpoint up keeps the search moving when low + 1 == high, where
            // rounding down would loop forever with low = middle.
            int middle = (low + high + 1) / 2;
            // Finds the highest level whose threshold is at most xp; negative xp still gives 0
            // because table[0] is 0.
            if (table[middle] <= xp) low = middle; else high = middle - 1;
        }

        return low;
    }
}
