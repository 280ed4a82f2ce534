using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Which <see cref="SwingStyle"/> the spine catalogue speaks in, for a blow
/// in a combo — and for which one a finisher is.
/// </summary>
public static class SwingStyles
{
    /// <summary>The style of the last blow of the stock set for
    /// <paramref name="weapon"/> — its finisher.</summary>
    public static SwingStyle FinisherFor(Archetype? weapon)
    {
        // The finisher is the last blow of the set, so the index is the blow count minus one.
        SwingSet set = SwingSets.OfStock(weapon);
        return SwingSets.ContactClass(set, SwingContact.BlowCount(set) - 1);
    }

    /// <summary>The style of the blow the combo is ON, in the stock set for
    /// <paramref name="weapon"/>. <paramref name="blow"/> wraps round the
    /// set's chain length under the current tuning.</summary>
    public static SwingStyle InCombo(Archetype? weapon, int blow)
    {
        SwingSet set = SwingSets.OfStock(weapon);
        CombatConfig tuning = CombatTuning.Current;
        // The blow is wrapped with % before lookup, so the chain length must be above zero and the
        // blow must not be negative, or the lookup fails or gets a negative index.
        return SwingSets.ContactClass(set,
            SwingSets.BlowAt(set, blow % SwingSets.ChainLength(set, tuning), tuning));
    }
}
