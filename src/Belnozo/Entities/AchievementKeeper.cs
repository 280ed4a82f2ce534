using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Keeps score of what its player has done and hands out rewards. It is told
/// when things happen and decides WHAT those things add up to; it does not
/// look for anything itself.
///
/// <para>
/// So this is where the WORK of it lives, exactly once. Both worlds call
/// <see cref="Earn"/>; <see cref="Watch"/> runs over the player's own state,
/// which is the same on either side. What remains to keep apart is whether
/// earning one should also record it.
/// </para>
///
/// <para>
/// That is <see cref="Mirror"/>. The mirror OBSERVES and records nothing;
/// the host and a solo run keep their log.
/// </para>
/// </summary>
public sealed class AchievementKeeper
{
    private readonly AchievementBook _book;

    private readonly HashSet<string> _earned;
    private readonly Dictionary<string, int> _counts;
    private readonly HashSet<string> _bosses;
    private int _villages;
    private bool _watching;

    public AchievementKeeper(AchievementBook book)
    {
        _book = book;
        _earned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _bosses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _watching = true;
        // Default to the live library so a plain AchievementKeeper still works;
        // the client overrides this with the session's GENERATED set so that
        // "felled every boss" can ever be reached.
        Dungeons = () => DungeonLibrary.Dungeons.All;
    }

    /// <summary>
    /// The dungeons THIS world has. Bosses are counted against this list, so
    /// it must be the session's own.
    /// </summary>
    public Func<IEnumerable<DungeonBlueprint>> Dungeons { get; init; }

    /// <summary>Raised once per earned achievement, with the reward actually paid.</summary>
    public event Action<Achievement, AchievementReward> Unlocked;

    /// <summary>
    /// Observe without recording: while set, the hooks and <see cref="Earn"/>
    /// change nothing - not what has been earned, how often, or which bosses
    /// are down.
    /// </summary>
    public bool Mirror { get; set; }

    public bool Has(string id) => _earned.Contains(id);

    /// <summary>How many of the available achievements are earned.</summary>
    public int Count => Achievements.All.Count(a => _earned.Contains(a.Id));

    /// <summary>The points (and the rest) one achievement is worth - what the
    /// log shows against it, so the promise is on the screen and not a thing
    /// that happens afterwards.</summary>
    public AchievementReward RewardFor(Achievement achievement) => _book.RewardFor(achievement);

    /// <summary>A counted thing's running total, for the log's progress line.</summary>
    public int Tally(string name) => _counts.GetValueOrDefault(name);

    /// <summary>
    /// One mob is gone. It counts only when a PLAYER was the last thing to hit
    /// it and the mob was not an ally.
    /// </summary>
    public void OnMobKilled(Mob mob)
    {
        // A kill is counted only when a player landed the last hit on a mob that is not an ally;
        // the mirror counts nothing at all.
        if (Mirror || mob.LastAttacker is not Player who || mob.Ally) return;

        // The kill count goes up before the weapon check, so a kill with a weapon that has no
        // achievement still moves the milestone. The 500th kill earns it.
        CountUp(Kills, who, "milestone.kills", 500);

        // The weapon that landed the blow decides the kill achievement.
        if (mob.StruckWith is { } weapon && Achievements.ForKill(weapon) is { } kill)
            Earn(kill, who);
    }

    /// <summary>One crafting finished.</summary>
    public void OnCrafted(Player player, ItemDefinition made, IEnumerable<ForgeMaterial> spent)
    {
        if (Mirror) return;

        switch (made.Category)
        {
            case ItemCategory.Weapon:
                // A weapon whose archetype has no craft achievement earns nothing here, but its
                // metals below still count.
                if (Achievements.ForCraft(made.Archetype) is { } craft) Earn(craft, player);
                break;

            case ItemCategory.Armour:
                // Any armour, rather than three kinds of it.
                Earn("craft.armour", player);
                break;

            // Each piece of furniture earns the single-craft achievement, which pays only the
            // first time, and it also moves the counter, which pays at 50.
            case ItemCategory.Asset:
                Earn("craft.furniture", player);
                CountUp(Furniture, player, "craft.furniture.many", 50);
                break;
        }

        // Every metal spent earns its own achievement, whatever it was spent
        // on. Keyed to the material rather than to the item it made. Earn is a
        // no-op on repeats, which is every craft after the first with that metal.
        foreach (ForgeMaterial material in spent)
            if (Achievements.ForMetal(material) is { } work) Earn(work, player);
    }

    /// <summary>
    /// One named boss is down, naming the dungeon and its boss mob. When every
    /// boss of this world's dungeons is down, the milestone is earned.
    /// </summary>
    public void OnBossFelled(DungeonBlueprint dungeon, DungeonBoss boss, Player player)
    {
        if (Mirror) return;

        // This is a set, so felling the same boss twice adds nothing. The key uses the same form
        // as the one Recall and Bosses use, so all three agree.
        _bosses.Add(Achievements.BossKey(dungeon.Id, boss.Mob));
        if (AllBossesFelled()) Earn("milestone.bosses", player);
    }

    /// <summary>True when this world has bosses and every one of them is down.</summary>
    private bool AllBossesFelled()
    {
        var (standing, total) = Bosses();
        // A world with no bosses never earns the milestone, because 0 down of 0 would otherwise
        // count as all of them.
        return total > 0 && standing == total;
    }

    /// <summary>One catch, and the rare quarry alongside it. The fishing UI
    /// owns the ANNOUNCEMENT; this only owns the reward.</summary>
    public void OnCaught(Player player, FishSpecies fish)
    {
        if (Mirror) return;

        Earn("fish.catch", player);

        if (fish.Giant) Earn("fish.giant", player);
    }

    public void OnDungeonCompleted(DungeonBlueprint dungeon, Player player)
    {
        // There is no Mirror check here because the private Earn refuses while mirroring.
        Earn("dungeon.complete", player);
    }

    /// <summary>
    /// Looks over the player's own state and earns what it shows: learned gear
    /// tiers, riding, a house, being mayor, learned abilities and villages.
    /// </summary>
    /// <param name="villagesVisited">The authoritative running total, and the
    /// ONLY thing that moves the village milestone.</param>
    /// <param name="dungeons">The saved dungeons of this world; they are
    /// recalled once after each restore.</param>
    public void Watch(Player player, VehicleKind? riding, bool ownsHouse, bool mayor,
                       int villagesVisited = 0, IEnumerable<SavedDungeon> dungeons = null)
    {
        // This is stored before the Mirror check, so a mirror's progress bar still shows the
        // village total it has been handed.
        _villages = villagesVisited;

        if (Mirror) return;

        foreach (var (use, tier) in GearTier.All())
            if (GearTier.Knows(player, use, tier)) Earn(Achievements.Learn(use, tier), player);

        // Whatever you are on it, once.
        if (riding is { } kind) Earn(Achievements.Ride(kind), player);

        if (ownsHouse) Earn("town.house", player);
        if (mayor) Earn("town.mayor", player);

        if (player.Learned.Count > 0) Earn("dungeon.ability", player);

        // Ten visits earn the milestone. This is the only path to it, so Progress caps its bar at
        // the same 10.
        if (villagesVisited >= 10) Earn("milestone.villages", player);

        // The recall runs only once after each RestoreFrom, and only on a call that passes the
        // saved dungeons. Until such a call comes, the flag stays set.
        if (_watching && dungeons is not null)
        {
            _watching = false;
            Recall(dungeons, player);
        }
    }

    /// <summary>
    /// Count what the saved dungeons show, against the dungeons the current
    /// seed actually has - a saved dungeon this seed lacks is passed over.
    /// </summary>
    private void Recall(IEnumerable<SavedDungeon> memories, Player player)
    {
        // This is taken as a list once, so each memory's lookup does not call the dungeon source
        // again.
        List<DungeonBlueprint> today = Dungeons().ToList();

        foreach (SavedDungeon memory in memories)
        {
            DungeonBlueprint dungeon = today.FirstOrDefault(d =>
                string.Equals(d.Id, memory.Dungeon, StringComparison.OrdinalIgnoreCase));
            // A saved dungeon that this seed does not generate is skipped, so its bosses never
            // count.
            if (dungeon is null) continue;

            foreach (DungeonBoss boss in dungeon.Bosses)
                if (memory.KilledBosses.Contains(boss.Room))
                    _bosses.Add(Achievements.BossKey(dungeon.Id, boss.Mob));

            // A completed dungeon pays on recall too. Earn pays an achievement only once, so an
            // achievement that was already restored is not paid again.
            if (DungeonKeeper.IsComplete(dungeon, memory)) Earn("dungeon.complete", player);
        }

        // This runs after every memory has been read, so bosses from several dungeons add up
        // before the milestone is checked.
        if (AllBossesFelled()) Earn("milestone.bosses", player);
    }

    // --- Progress, for the log's little bars ------------------------------------

    /// <summary>How many of this seed's dungeon bosses are down, and how
    /// many there are.</summary>
    public (int Down, int Total) Bosses()
    {
        List<(string Key, string Mob)> on = Achievements.BossesIn(Dungeons());
        // Only keys of bosses in this world's dungeons are counted. A stored key for a dungeon
        // that is gone is kept but never matches.
        return (on.Count(b => _bosses.Contains(b.Key)), on.Count);
    }

    /// <summary>The bosses this world still has to fell, in dungeon order, for
    /// the log's line beneath the bar.</summary>
    public List<string> BossesStanding() => Achievements
        .BossesIn(Dungeons())
        .Where(b => !_bosses.Contains(b.Key))
        .Select(b => b.Line)
        .ToList();

    /// <summary>
    /// How far along an achievement is, as (have, need) where there IS a
    /// count to show - and null when there is none.
    /// </summary>
    public (int Have, int Need)? Progress(Achievement achievement) => achievement.Id switch
    {
        "milestone.kills" => (Math.Min(Tally(Kills), 500), 500),
        "craft.furniture.many" => (Math.Min(Tally(Furniture), 50), 50),
        "milestone.villages" => (Math.Min(_villages, 10), 10),
        "milestone.bosses" when Bosses() is ({ } down, > 0 and var total) => (down, total),
        _ => null,
    };

    /// <summary>Counters the log keys those bars on.</summary>
    public const string Kills = "kills";
    public const string Furniture = "furniture";

    private void CountUp(string name, Player player, string achievement, int goal)
    {
        // The new total is written first and then compared, so the call that reaches the goal
        // pays, and calls after it reach Earn but pay nothing.
        if ((_counts[name] = _counts.GetValueOrDefault(name) + 1) >= goal) Earn(achievement, player);
    }

    /// <summary>Pay out an achievement unless it has been paid out before.</summary>
    /// <returns>True when this was the first time.</returns>
    public bool Earn(string id, Player player)
    {
        Achievement achievement = Achievements.Find(id);
        // An unknown id returns false and pays nothing.
        return achievement is not null && Earn(achievement, player);
    }

    private bool Earn(Achievement achievement, Player player)
    {
        // A set add that fails means the achievement was already earned. This is the one place
        // that blocks a double payout and a mirror payout.
        if (Mirror || !_earned.Add(achievement.Id)) return false;

        AchievementReward reward = _book.RewardFor(achievement);
        if (reward.Experience > 0) player.GainExperience(reward.Experience);
        // Points are added even when they are zero. Experience and coins are paid only when
        // positive.
        player.Attributes.Unspent += reward.Points;
        if (reward.Coins > 0) player.GiveCoins(reward.Coins);

        // Listeners are told after the player has been paid, and only on the first unlock.
        Unlocked?.Invoke(achievement, reward);
        return true;
    }

    // --- Persistence: the header's mutable state ------------------------------

    /// <summary>
    /// Copy what this keeper holds into the save's header: the earned ids in
    /// catalogue order, the positive counters, and the felled bosses sorted.
    /// </summary>
    public void CaptureTo(List<string> earned, Dictionary<string, int> counts, List<string> bosses)
    {
        earned.Clear();
        // The ids are written in catalogue order rather than set order, so the same state always
        // saves the same list.
        earned.AddRange(Achievements.All.Where(a => _earned.Contains(a.Id)).Select(a => a.Id));

        counts.Clear();
        foreach (var (name, n) in _counts)
            if (n > 0) counts[name] = n;

        bosses.Clear();
        // Ordinal sorting gives a stable order for the save.
        bosses.AddRange(_bosses.Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Load the header's state. Ids that no longer name an achievement are
    /// dropped.
    /// </summary>
    public void RestoreFrom(IEnumerable<string> ids, IReadOnlyDictionary<string, int> counts = null,
        IEnumerable<string> bosses = null)
    {
        _earned.Clear();
        foreach (string id in ids ?? Array.Empty<string>())
        {
            Achievement found = Achievements.Find(id);
            // The id is stored as the catalogue spells it, not as the save spells it.
            if (found is not null) _earned.Add(found.Id);
        }

        _counts.Clear();
        foreach (var (name, n) in counts ?? new Dictionary<string, int>())
            if (n > 0) _counts[name] = n;

        _bosses.Clear();
        foreach (string mob in bosses ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(mob)) _bosses.Add(mob);

        // A new world has done none of this yet, and the detective should
        // take its first look at it - its earlier look was the last world's.
        _villages = 0;
        // This arms the single recall in Watch for the restored world.
        _watching = true;
    }

    /// <summary>
    /// Replaces the earned ids, counters and felled bosses wholesale with the
    /// given ones. Unlike <see cref="RestoreFrom"/> it leaves the village
    /// total and the pending recall alone.
    /// </summary>
    public void ApplyState(IEnumerable<string> ids, IReadOnlyDictionary<string, int> counts,
        IEnumerable<string> bosses)
    {
        _earned.Clear();
        foreach (string id in ids ?? Array.Empty<string>())
        {
            Achievement found = Achievements.Find(id);
            if (found is not null) _earned.Add(found.Id);
        }

        _counts.Clear();
        foreach (var (name, n) in counts ?? new Dictionary<string, int>())
            if (n > 0) _counts[name] = n;

        _bosses.Clear();
        foreach (string mob in bosses ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(mob)) _bosses.Add(mob);
    }

    /// <summary>
    /// Show the reward for something that did not happen HERE without paying
    /// the reward again: the achievement is marked earned and announced with
    /// what was paid.
    ///
    /// Returns false when the id names no achievement.
    /// </summary>
    public bool ShowUnlocked(string id, AchievementReward paid)
    {
        Achievement achievement = Achievements.Find(id);
        if (achievement is null) return false;

        // This ignores Mirror and pays nothing. It only marks the achievement and announces what
        // was paid elsewhere.
        _earned.Add(achievement.Id);
        // The reward is clamped before it reaches the listeners.
        Unlocked?.Invoke(achievement, paid.Clamped());
        return true;
    }
}
