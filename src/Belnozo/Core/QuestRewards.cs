using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// What finishing a quest pays - experience, the coins, and any items - and the parts that turn
/// that into something the world accepts: the items made whole, and given or dropped.
/// </summary>
///
/// <remarks>
/// A reward as plain data, like a <see cref="Quest"/>: what a quest pays is something an author
/// can write down and have paid when the quest is finished. Item ids are text an author writes.
/// </remarks>
public sealed class QuestRewardItem
{
    /// <summary>The item's global id - "cooked_meat_wolf", or a mod's "stone_longsword".</summary>
    public string ItemId { get; set; } = "";

    /// <summary>How many of it.</summary>
    public int Count { get; set; } = 1;
}

/// <summary>What one quest pays when it is finished.</summary>
public sealed class QuestReward
{
    /// <summary>The ceiling a file's experience is read at.</summary>
    public const int MaxExperience = 20000;

    /// <summary>The ceiling a file's coins are read at.</summary>
    public const int MaxCoins = 100_000;

    /// <summary>The ceiling on an item's count in one reward.</summary>
    public const int MaxCount = 999;

    /// <summary>How many line items one reward carries.</summary>
    public const int MaxItems = 10;

    /// <summary>Experience, through <see cref="Player.GainExperience"/>.</summary>
    public int Experience { get; set; }

    /// <summary>Coins, added to the wallet.</summary>
    public int Coins { get; set; }

    /// <summary>Items, by global id, made whole from the item library before they are given.</summary>
    public List<QuestRewardItem> Items { get; set; } = [];

    /// <summary>A deep copy.</summary>
    public QuestReward Copy()
    {
        return new QuestReward
        {
            Experience = Experience,
            Coins = Coins,
            Items = Items.Select(i => new QuestRewardItem { ItemId = i.ItemId, Count = i.Count }).ToList(),
        };
    }

    /// <summary>
    /// What it keeps of what can be read off a file: never a negative number, an item's count
    /// between one and <see cref="MaxCount"/>, and at most <see cref="MaxItems"/> pieces. An item
    /// id with nothing to it is no piece at all.
    /// </summary>
    public QuestReward Clamped()
    {
        return new QuestReward
        {
            Experience = Math.Clamp(Experience, 0, MaxExperience),
            Coins = Math.Clamp(Coins, 0, MaxCoins),
            Items = Items.Where(i => i != null && !string.IsNullOrWhiteSpace(i.ItemId))
                .Take(MaxItems)
                .Select(i => new QuestRewardItem { ItemId = i.ItemId, Count = Math.Clamp(i.Count, 1, MaxCount) })
                .ToList(),
        };
    }

    /// <summary>Same payment - ids compared by name without case.</summary>
    public bool SameAs(QuestReward other)
    {
        return Experience == other.Experience
               && Coins == other.Coins
               && Items.Count == other.Items.Count
               && Items.Zip(other.Items).All(p => p.First.Count == p.Second.Count
                                                  && string.Equals(p.First.ItemId, p.Second.ItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The reward as its one line - "+24 XP - +15 COINS - 2 ITEMS". A reward that pays nothing
    /// reads "PAYS NOTHING".
    /// </summary>
    public string Line()
    {
        List<string> parts = [];
        if (Experience > 0)
        {
            parts.Add($"+{Experience} XP");
        }

        if (Coins > 0)
        {
            parts.Add($"+{Coins} COINS");
        }

        if (Items.Count > 0)
        {
            parts.Add(Items.Count == 1 ? "1 ITEM" : $"{Items.Count} ITEMS");
        }

        // Items are counted by line, not by how many of each: one line of ten cuts reads "1 ITEM".
        return parts.Count == 0 ? "PAYS NOTHING" : string.Join(" - ", parts);
    }
}

/// <summary>
/// Where a quest's reward comes from, and what is done with it once it is decided.
/// </summary>
public static class QuestRewards
{
    /// <summary>
    /// Make the items whole from the item library and give them to the player, or drop them beside
    /// them. Returns the reward's lines, each "+ COPPER ORE" or "+ 5 COOKED MEAT WOLF".
    /// </summary>
    /// <param name="ground">Where a piece that did not fit goes while the items are given.</param>
    public static List<string> HandItems(Player player, QuestReward reward, ItemDatabase items, Action<ItemDefinition>? ground = null)
    {
        List<string> lines = [];
        // The player's own drop handler is kept and put back in finally, so a throwing give cannot
        // leave the borrowed one installed.
        Action<ItemDefinition> wasGround = player.Ground;
        if (ground != null)
        {
            player.Ground = ground;
        }

        try
        {
            foreach (QuestRewardItem piece in reward.Items)
            {
                ItemDefinition? made = items.Find(piece.ItemId);
                if (made == null)
                {
                    // An unknown id is logged and skipped; it gets no line, and the rest still
                    // pay.
                    Console.WriteLine($"Quest: no '{piece.ItemId}' in the item library - the reward is a piece short.");
                    continue;
                }

                // A max stack of zero or less is treated as one, so the loop always moves forward.
                int stack = Math.Max(1, made.MaxStack);
                int left = piece.Count;
                while (left > 0)
                {
                    ItemDefinition copy = made.Clone();
                    copy.Count = Math.Min(stack, left);
                    player.GiveOrDrop(copy);
                    // Splits the count into full stacks and a remainder: 25 with a stack of 10
                    // gives 10, 10 and 5.
                    left -= stack;
                }

                lines.Add(piece.Count == 1 ? $"+ {made.Name.ToUpperInvariant()}" : $"+ {piece.Count} {made.Name.ToUpperInvariant()}");
            }
        }
        finally
        {
            player.Ground = wasGround;
        }

        return lines;
    }

    /// <summary>What a finished quest pays when no file says otherwise - the experience and, for the few that say so, items.</summary>
    public static QuestReward Default(Quest quest)
    {
        QuestReward reward = new() { Experience = quest.Xp };
        // Ids are compared exactly here, though the book matches them without case.
        if (quest.Id == "a_full_set_of_gear")
        {
            reward.Items.AddRange(Intro.Gear.SetIds.Select(id => new QuestRewardItem { ItemId = id, Count = 1 }));
        }

        if (quest.Id == "bandit_raid")
        {
            // A longsword and ten cooked wolf cuts.
            reward.Items.Add(new() { ItemId = "stone_longsword", Count = 1 });
            reward.Items.Add(new() { ItemId = "cooked_meat_wolf", Count = 10 });
        }

        return reward;
    }
}

/// <summary>
/// The plain-data reward book an author's quest rewards land in: quest-rewards.json - one entry
/// for every quest's reward that is set, and none for a quest that keeps what the game pays by default.
/// </summary>
public sealed class QuestRewardBook
{
    /// <summary>The file's name in the library.</summary>
    public const string FileName = "quest-rewards.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string path;
    private readonly Dictionary<string, QuestReward> _set;

    public QuestRewardBook(string path)
    {
        this.path = path;
        // Case-insensitive so a lookup finds a reward under any casing of its quest id.
        _set = new Dictionary<string, QuestReward>(StringComparer.OrdinalIgnoreCase);
    }

    public static QuestRewardBook In(string folder)
    {
        return new QuestRewardBook(Path.Combine(folder, FileName));
    }

    /// <summary>Every quest a reward can name - the story and the side quests, in their own order.</summary>
    public static IEnumerable<Quest> Payable => Quests.All.Concat(Quests.Side);

    /// <summary>The file into memory - absent, or torn, is no rewards at all, and each quest keeps what the game pays.</summary>
    public void Load()
    {
        // Cleared first, so a missing or unreadable file leaves no rewards from an earlier load.
        _set.Clear();
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            Dictionary<string, QuestReward> rewards = JsonSerializer.Deserialize<Document>(File.ReadAllText(path), JsonOptions)?.Rewards ?? new Dictionary<string, QuestReward>();
            foreach ((string id, QuestReward reward) in rewards)
            {
                if (reward == null)
                {
                    continue;
                }

                // File ids are matched to quests exactly; ids naming no known quest are dropped,
                // and stored under the quest's own id.
                Quest? quest = Payable.FirstOrDefault(q => q.Id == id);
                if (quest != null)
                {
                    // Clamped on reading, so hand-edited numbers outside the ceilings never reach
                    // a payout.
                    _set[quest.Id] = reward.Clamped();
                }
            }
        }
        catch (Exception error)
        {
            Console.WriteLine($"Quest rewards failed to load: {error.Message}");
        }
    }

    /// <summary>What a quest pays on finishing it - the author's if it is written down, the game's own if not.</summary>
    public QuestReward RewardFor(Quest quest)
    {
        // A copy either way, so a caller editing what it gets changes neither the book nor later
        // defaults.
        return (_set.TryGetValue(quest.Id, out QuestReward? set) ? set : QuestRewards.Default(quest)).Copy();
    }

    /// <summary>Whether the book sets a quest's reward rather than leaving it to the game's own.</summary>
    public bool IsSet(Quest quest)
    {
        return _set.ContainsKey(quest.Id);
    }

    /// <summary>Write a quest's reward - or return it to the game's own when what it is set to already says exactly that.</summary>
    public void Set(Quest quest, QuestReward reward)
    {
        QuestReward clean = reward.Clamped();
        // Compared after clamping, so a reward that only clamps down to the default is not written
        // down.
        if (clean.SameAs(QuestRewards.Default(quest)))
        {
            _set.Remove(quest.Id);
        }
        else
        {
            _set[quest.Id] = clean;
        }
    }

    /// <summary>The editor's save - quest order, set rewards only.</summary>
    public void Save()
    {
        Document document = new();
        // Walks quests in their order rather than the dictionary, so the file lists rewards in
        // quest order and ids as the quests spell them.
        foreach (Quest quest in Payable)
        {
            if (_set.TryGetValue(quest.Id, out QuestReward? reward))
            {
                document.Rewards[quest.Id] = reward;
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(document, JsonOptions));
    }

    private sealed class Document
    {
        public Dictionary<string, QuestReward> Rewards { get; set; } = new();
    }
}
