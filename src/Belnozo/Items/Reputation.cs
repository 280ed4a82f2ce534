namespace Belnozo.Items;

/// <summary>
/// A player's standing in a village, in whole points. A village's 100% value steps with its
/// buildings; the meter, its band, the price of a house and the odds at the ballot all read the
/// points against that value and never past 100%. Points above it are overflow. A standing is
/// added to without wrapping and is never below nought.
/// </summary>
public static class Reputation
{
    /// <summary>The points that fill a village's meter: 100 up to fifteen buildings, 200 up to twenty-five, 300 past that.</summary>
    public static int PointsForFull(int buildings) => buildings <= 15 ? 100 : buildings <= 25 ? 200 : 300;

    /// <summary>The meter in percent, 0 to 100; nought for a standing below nought or a village with no 100% value.</summary>
    public static int Percent(int points, int forFull)
    {
        if (forFull <= 0 || points <= 0) return 0;
        if (points >= forFull) return 100;
        return (int)((long)points * 100 / forFull);
    }

    /// <summary>The points above a village's 100% value, worked out without wrapping.</summary>
    public static int OverflowOf(int points, int forFull)
    {
        if (forFull <= 0) return 0;
        return (int)Math.Max(0L, (long)points - forFull);
    }

    /// <summary>A standing with some points added: never below nought, never past the top of an int.</summary>
    public static int Plus(int current, long amount)
    {
        // The amount is held within two ints' reach either way first, so the sum cannot wrap a long.
        long sum = Sound(current) + Math.Clamp(amount, -2L * int.MaxValue, 2L * int.MaxValue);
        return (int)Math.Clamp(sum, 0L, int.MaxValue);
    }

    /// <summary>A standing taken in from a record or the wire: nought or more.</summary>
    public static int Sound(int standing) => Math.Max(0, standing);

    /// <summary>The band a percent reads as, by quarters of the meter, each quarter's top inclusive.</summary>
    public static Standing StandingAt(int percent) =>
        percent <= 25 ? Standing.NotKnown
        : percent <= 50 ? Standing.WellKnown
        : percent <= 75 ? Standing.Popular
        : Standing.Revered;

    /// <summary>A band as the meter names it.</summary>
    public static string Name(Standing standing) => standing switch
    {
        Standing.NotKnown => "NOT KNOWN",
        Standing.WellKnown => "WELL KNOWN",
        Standing.Popular => "POPULAR",
        _ => "REVERED",
    };

    /// <summary>The name of the band a percent reads as.</summary>
    public static string NameAt(int percent) => Name(StandingAt(percent));

    /// <summary>The town board's chip: the band, the percent and min(points, full) of full.</summary>
    public static string ChipText(int points, int forFull)
    {
        int full = Math.Max(0, forFull);
        int shown = full == 0 ? 0 : Math.Clamp(points, 0, full);
        int percent = Percent(points, forFull);
        return $"{NameAt(percent)} {percent}% - {shown}/{full}";
    }

    /// <summary>The chip as a mirror draws it from the percent and count it was told.</summary>
    public static string PlainChipText(int percent, int earned, int forFull) =>
        $"{NameAt(percent)} {Math.Clamp(percent, 0, 100)}% - {Math.Max(0, earned)}/{Math.Max(0, forFull)}";

    /// <summary>A standing of 50% opens the ballot.</summary>
    public static bool MayStand(int percent) => percent >= 50;

    /// <summary>The chance of winning the ballot: none below 50%, a roll at 50%, rising every point to a certainty at 100%.</summary>
    public static float MayorOdds(int percent)
    {
        if (!MayStand(percent)) return 0f;
        return 0.2f + 0.8f * (Math.Min(percent, 100) - 50) / 50f;
    }

    /// <summary>What a good name takes off a house: nothing up to 50%, then a twentieth for each ten points, a quarter at 100%.</summary>
    public static float PropertyDiscount(int percent) => Math.Clamp(percent - 50, 0, 50) * 0.005f;

    /// <summary>A price with the discount of a standing taken off.</summary>
    public static int PriceWith(int price, int percent) => (int)MathF.Round(price * (1f - PropertyDiscount(percent)));
}
