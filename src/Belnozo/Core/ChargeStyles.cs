using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// What each <see cref="ChargeStyle"/> is: the weapon that draws it, its move's name, its place in the
/// per-style dials, and how the body moves when it is let go - the step in (the lunge) and the lift
/// (the hop), each as the seconds after the release it starts, how long it lasts and its speed.
/// </summary>
public static class ChargeStyles
{
    /// <summary>How many styles there are: one entry in every per-style dial each.</summary>
    public static int Count => Enum.GetValues<ChargeStyle>().Length;

    /// <summary>The entry a style takes in every per-style dial (see <see cref="Player.ChargeDial"/>).</summary>
    public static int Index(ChargeStyle style) => (int)style;

    /// <summary>The charge a set draws; null for a set that draws none.</summary>
    public static ChargeStyle? Of(SwingSet set) => Player.ChargeStyleOf(set);

    /// <summary>The charge a weapon draws; null for one that draws none.</summary>
    public static ChargeStyle? Of(ItemDefinition? weapon) => weapon is null ? null : Of(SwingSets.Of(weapon));

    /// <summary>The move's name as the screen prints it ("ROCKBREAKER").</summary>
    public static string NameOf(ChargeStyle style) => SwingContact.ChargeName(style).ToUpperInvariant();

    // The step into each move, in ChargeStyle order: seconds after the release, seconds long, metres a
    // second. The lance's is a run through the line; the pick's a short step, under the axe's.
    private static readonly (float Start, float Seconds, float MetresPerSecond)[] Lunges =
    {
        (0f, 0.15f, 5f),     // Flurry
        (0f, 0.15f, 4f),     // Hook and Chop
        (0f, 0.2f, 4.5f),    // Crescent Wave
        (0f, 0.35f, 9f),     // Lancer's Charge
        (0.05f, 0.2f, 3.5f), // Cleaver
        (0.05f, 0.2f, 4f),   // Skyrend
        (0.05f, 0.15f, 2f),  // Rockbreaker
    };

    // The lift at the end of each move, in ChargeStyle order: only Skyrend leaves the ground.
    private static readonly (float Start, float Seconds, float MetresPerSecond)[] Hops =
    {
        (0f, 0f, 0f),
        (0f, 0f, 0f),
        (0f, 0f, 0f),
        (0f, 0f, 0f),
        (0f, 0f, 0f),
        (0f, 0.12f, 4f),
        (0f, 0f, 0f),
    };

    /// <summary>The step a released charge takes into its move. An unknown style throws.</summary>
    public static (float Start, float Seconds, float MetresPerSecond) Lunge(ChargeStyle style) => Lunges[Checked(style)];

    /// <summary>The lift a released charge takes; nothing for a style that stays on the ground. An unknown style throws.</summary>
    public static (float Start, float Seconds, float MetresPerSecond) Hop(ChargeStyle style) => Hops[Checked(style)];

    private static int Checked(ChargeStyle style) => (uint)style < (uint)Lunges.Length
        ? (int)style
        : throw new ArgumentOutOfRangeException(nameof(style), style, "no such charge style");
}
