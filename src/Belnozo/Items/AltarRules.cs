using System.Linq;
using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// What raising a taught ability at an altar entails, and what it costs:
/// one relic per tier, up to tier five.
/// </summary>
public static class AltarRules
{
    /// <summary>Every relic this character is carrying.</summary>
    public static int RelicsCarried(Player player)
    {
        // This counts items, not stacks: two stacks of 3 make 6 relics.
        return player.Inventory.Items.Where(Relics.IsItem).Sum(i => i.Count);
    }

    /// <summary>
    /// What happens if the altar is offered this ability - nothing is taken or
    /// written unless the answer is AltarOutcome.Raised.
    /// </summary>
    public static AltarOutcome Judge(Player player, string ability)
    {
        if (!player.IsAlive)
            return AltarOutcome.Dead;
        if (!player.Knows(ability))
            return AltarOutcome.NotKnown;
        // Five is the highest tier; an ability already at 5 takes no relic.
        if (player.TierOf(ability) >= 5)
            return AltarOutcome.AtMax;
        if (RelicsCarried(player) < 1)
            return AltarOutcome.NoRelic;
        return AltarOutcome.Raised;
    }

    /// <summary>
    /// Offers a taught ability at an altar: takes a relic and raises the tier,
    /// or takes nothing. The new tier back is what the altar's line is spoken for.
    /// </summary>
    public static (AltarOutcome Outcome, int Tier) Offer(Player player, string ability)
    {
        var outcome = Judge(player, ability);
        // Nothing has been taken yet, so the current tier is returned as it is.
        if (outcome != AltarOutcome.Raised)
            return (outcome, player.TierOf(ability));

        // The new tier is worked out before the relic is taken, so what gets taught is always
        // exactly one above the tier that was judged.
        var raised = player.TierOf(ability) + 1;
        // Taking can still fail if the relic count changed after Judge, and then nothing is
        // taught.
        if (!TakeRelics(player, 1))
            return (AltarOutcome.NoRelic, player.TierOf(ability));

        player.TeachAbility(ability, raised);
        // Reads the tier back from the player and does not return raised, so the line shows
        // whatever TeachAbility actually stored.
        return (AltarOutcome.Raised, player.TierOf(ability));
    }

    private static bool TakeRelics(Player player, int count)
    {
        if (RelicsCarried(player) < count)
            return false;
        // ToList takes a snapshot first, so emptying a stack does not upset the loop over the
        // inventory.
        foreach (var relic in player.Inventory.Items.Where(Relics.IsItem).ToList())
        {
            if (count <= 0)
                break;
            // TakeFrom reports how many it took; whatever is still owed is taken from the next
            // relic stack.
            count -= player.Inventory.TakeFrom(relic, count);
        }

        return true;
    }

    /// <summary>What the altar says for each outcome.</summary>
    public static string Line(AltarOutcome outcome, string ability, int tier)
    {
        return outcome switch
        {
            AltarOutcome.Raised => $"{AbilityTiers.NameOf(ability)} RAISED TO TIER {tier}",
            AltarOutcome.NoRelic => "YOU HAVE NO RELIC TO OFFER",
            AltarOutcome.NotKnown => "A BOSS MUST TEACH YOU THIS FIRST",
            AltarOutcome.AtMax => AbilityTiers.NameOf(ability) + " IS AT ITS HIGHEST TIER",
            AltarOutcome.NoAltar => "MOVE CLOSER TO THE ALTAR",
            _ => "THE DEAD OFFER NOTHING"
        };
    }
}
