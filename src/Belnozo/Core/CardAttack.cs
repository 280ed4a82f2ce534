using System;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// A card's attack pace: the seconds between blows a spawner's or a boss's card holds over its
/// design's own, stepped a tenth of a second a press and held between 0.3 and 5 seconds. A card
/// stepped back onto the design's own pace holds none of its own.
/// </summary>
public static class CardAttack
{
    public const float Step = 0.1f, Floor = 0.3f, Ceiling = 5f;

    /// <summary>The design's own seconds between blows; a mob with no design in the library keeps a blueprint's stock pace.</summary>
    public static float DesignInterval(MobBlueprint? design) => (design ?? new MobBlueprint()).AttackInterval;

    /// <summary>The pace the card fights at: its own, or the design's.</summary>
    public static float Interval(MobStatOverride card, MobBlueprint? design) =>
        card.AttackInterval ?? DesignInterval(design);

    /// <summary>One press on the pace: null when it lands back on the design's own.</summary>
    public static float? Stepped(float? current, float own, int step)
    {
        float next = Math.Clamp(MathF.Round(((current ?? own) + step * Step) * 10f) / 10f, Floor, Ceiling);
        return MathF.Abs(next - own) < 0.001f ? null : next;
    }
}
