using Belnozo.Items;

namespace Belnozo.Core.StoryBot;

/// <summary>
/// Inventory comparisons for the balance instrumentation.
/// </summary>
internal static class BotBag
{
    /// <summary>A client's inventory as item id -> count.</summary>
    public static Dictionary<string, int> Of(Player player)
    {
        var counts = new Dictionary<string, int>();
        // Reference set: an item object that shows up both in the inventory and in the hotbar or
        // equipment is counted once.
        var seen = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        // Everything possessed, including what is worn or wielded, each item counted once.
        void Take(ItemDefinition? item)
        {
            if (item is null || !seen.Add(item)) return;
            // A Count of zero or below still counts as one item. Stacks add their Count under
            // their id.
            counts[item.Id] = counts.GetValueOrDefault(item.Id) + Math.Max(1, item.Count);
        }
        foreach (var item in player.Inventory.Items) Take(item);
        foreach (var (_, item) in player.Equipment.Worn) Take(item);
        // Only hotbar slots 0-5 are read.
        for (int i = 0; i < 6; i++) Take(player.Hotbar[i]);
        counts["coins"] = player.Coins;
        // No coins means no key, so a bag with none compares equal to one that never had the key.
        if (counts["coins"] == 0) counts.Remove("coins");
        return counts;
    }

    /// <summary>Same function over a save, restored into a scratch player so the
    /// client's own mapping does the counting.</summary>
    public static Dictionary<string, int> Of(SaveData character)
    {
        var scratch = new Player();
        // The restore fills a fresh player. The live client's player is never touched.
        SaveSystem.Restore(character, scratch);
        return Of(scratch);
    }

    /// <summary>The same bag with the scenic flowers taken away: count by count, down to
    /// zero - an item the character simply never carried stays missing.</summary>
    public static Dictionary<string, int> WithoutScenic(IReadOnlyDictionary<string, int> held, IReadOnlyDictionary<string, int> scenic)
    {
        var left = new Dictionary<string, int>(held);
        foreach (var (id, count) in scenic)
            if (left.TryGetValue(id, out var there))
            {
                // Example: 5 held, 3 scenic leaves 2. 3 held, 5 scenic removes the id rather than
                // going negative.
                if (there - count <= 0) left.Remove(id);
                else left[id] = there - count;
            }
        return left;
    }

    /// <summary>How much of the character's self a death takes away, when the save is what
    /// survives: the experience lost in absolute terms, and the levels lost.
    /// </summary>
    public static (int Experience, int Levels) ProgressLost(int heldLevel, int heldExperience, int serverLevel, int serverExperience)
    {
        long held = TotalExperience(heldLevel, heldExperience);
        long server = TotalExperience(serverLevel, serverExperience);
        // A death that gains or keeps progress reports nothing lost. Gains are never returned as
        // negatives.
        if (held <= server) return (0, 0);
        // The experience difference is capped at int.MaxValue. Levels lost are never negative.
        return ((int)Math.Min(int.MaxValue, held - server), Math.Max(0, heldLevel - serverLevel));
    }

    /// <summary>Experience in absolute terms rather than within the current level: the sum of the
    /// requirements for every level below this one, plus the experience within it.
    /// </summary>
    public static long TotalExperience(int level, int experience)
    {
        // Negative experience counts as zero.
        long total = Math.Max(0, experience);
        // Example: level 3 with 10 experience gives ExperienceForLevel(1) + ExperienceForLevel(2)
        // + 10. Level 0 or 1 adds nothing below.
        for (int i = 1; i < Math.Max(1, level); i++) total += Player.ExperienceForLevel(i);
        return total;
    }

    /// <summary>Every item the two inventories disagree on, spent and gained.
    /// </summary>
    public static (Dictionary<string, (int After, int Before)> Spent, Dictionary<string, (int Before, int After)> Gained)
        Compare(IReadOnlyDictionary<string, int> held, IReadOnlyDictionary<string, int> server)
    {
        var spent = new Dictionary<string, (int After, int Before)>();
        var gained = new Dictionary<string, (int Before, int After)>();
        // Union of both key sets, so an item present on only one side still shows up.
        foreach (var id in held.Keys.Union(server.Keys))
        {
            // A missing id counts as zero.
            int here = held.GetValueOrDefault(id), there = server.GetValueOrDefault(id);
            // spent keeps (held, server) under the names (After, Before). gained keeps (held,
            // server) as (Before, After).
            if (here > there) spent[id] = (here, there);
            else if (there > here) gained[id] = (here, there);
        }
        return (spent, gained);
    }
}
