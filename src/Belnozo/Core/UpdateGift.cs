using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Hands an update note's gift to the player: the coins to the purse, the experience to his
/// levels, and each item into the bag in whole stacks, or at his feet when the bag is full.
/// </summary>
public static class UpdateGift
{
    /// <summary>
    /// Gives the gift, finding each item through <paramref name="find"/>; an id it does not know
    /// is passed over. Returns one line for each thing given: "+ 5 COINS", "+ 99 POOR QUALITY
    /// FISHING BAIT".
    /// </summary>
    public static List<string> Hand(Player player, Func<string, ItemDefinition?> find, QuestReward gift)
    {
        var lines = new List<string>();
        if (gift.Coins > 0)
        {
            player.GiveCoins(gift.Coins);
            lines.Add($"+ {gift.Coins} COINS");
        }
        if (gift.Experience > 0)
        {
            player.GainExperience(gift.Experience);
            lines.Add($"+ {gift.Experience} XP");
        }
        foreach (QuestRewardItem piece in gift.Items)
        {
            if (find(piece.ItemId) is not { } made)
            {
                Console.WriteLine($"Update notes: no '{piece.ItemId}' in the item library - the gift is a piece short.");
                continue;
            }
            int stack = Math.Max(1, made.MaxStack);
            for (int left = piece.Count; left > 0; left -= stack)
            {
                ItemDefinition copy = made.Clone();
                copy.Count = Math.Min(stack, left);
                player.GiveOrDrop(copy);
            }
            lines.Add($"+ {piece.Count} {made.Name.ToUpperInvariant()}");
        }
        return lines;
    }
}
