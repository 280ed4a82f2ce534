using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>The game's side of THE RAID: the town it comes to, who fights for that town, the pace
/// of the bandits' moves across the field, and the captain's kit held for the fight.</summary>
public sealed partial class Game
{
    /// <summary>The town the raid comes to: the one the captain reported to.</summary>
    private (int x, int z, string biome)? RaidTown() =>
        _storyTown is { } town ? (town.X, town.Z, town.Name) : null;

    /// <summary>The town's own who fight in the raid: its guards and the townsfolk standing with them.</summary>
    private IEnumerable<Mob> TownFighters(RaidRun run) => run.Guards.Concat(run.Townsfolk.Keys).Distinct();

    private CaptainsKit TakeTheCaptainsKit() => CaptainsKit.Take(_player);

    private float RaidSongSeconds(RaidRun run) => run.Scored && _music.ScorePosition is { } at ? (float)at.TotalSeconds : run.SongClock;

    /// <summary>A death in the raid's fight is the raid's to answer: the fight starts again, and
    /// the kit is kept.</summary>
    private bool RaidTakesTheDeath => _raid is { Stage: RaidStage.Fight };

    /// <summary>The raid holds the land from its first blow until it is done.</summary>
    private bool RaidHolds => _raid is { Stage: not RaidStage.Done };

    /// <summary>Whether a bandit of the raid may throw this move now: the leaps and the whirlwinds
    /// are paced across the whole field. Anyone else's moves are not the raid's to hold.</summary>
    private bool RaidAllowsMove(Mob mob, MobSpecialAttack attack)
    {
        if (_raid is not { } run || !run.Bandits.Contains(mob)) return true;
        return attack switch
        {
            MobSpecialAttack.Leap => run.Leaping.Count < Raid.LeapsAtOnce && run.FightClock - run.LastLeapAt >= Raid.LeapEverySeconds,
            MobSpecialAttack.Whirlwind => run.Whirling.Count < Raid.WhirlwindsAtOnce && run.FightClock - run.LastWhirlAt >= Raid.WhirlwindEverySeconds,
            _ => true,
        };
    }

    /// <summary>A bandit's move has begun: the field's clock for that move starts again from now.</summary>
    private void RaidMoveStarted(Mob mob, MobSpecialAttack attack)
    {
        if (_raid is not { } run || !run.Bandits.Contains(mob)) return;
        if (attack == MobSpecialAttack.Leap)
        {
            run.LastLeapAt = run.FightClock;
            run.Leaping.Add(mob);
        }
        else if (attack == MobSpecialAttack.Whirlwind)
        {
            run.LastWhirlAt = run.FightClock;
            run.Whirling.Add(mob);
        }
    }

    /// <summary>
    /// Who of the town fights whom: each fighter keeps the foe he had while that foe still stands
    /// and has room, and the rest take the nearest foe with room, no foe taking more than his share
    /// of the town. The choice is kept on the run, so a fighter does not switch his man with
    /// nothing changed.
    /// </summary>
    internal static Dictionary<Mob, Mob> AssignFoes(RaidRun run, IReadOnlyList<Mob> fighters, IReadOnlyList<Mob> foes)
    {
        var result = new Dictionary<Mob, Mob>();
        var standing = foes.Where(f => f.IsAlive).ToList();
        if (standing.Count == 0) return result;
        int share = (fighters.Count + standing.Count - 1) / standing.Count;
        var load = standing.ToDictionary(f => f, _ => 0);
        foreach (var fighter in fighters)
        {
            if (run.FoeOf.TryGetValue(fighter, out var kept) && load.TryGetValue(kept, out int taken) && taken < share)
            {
                result[fighter] = kept;
                load[kept] = taken + 1;
            }
        }
        foreach (var fighter in fighters)
        {
            if (result.ContainsKey(fighter)) continue;
            var nearest = standing.Where(f => load[f] < share)
                .OrderBy(f => Vector3.DistanceSquared(f.Feet, fighter.Feet)).First();
            result[fighter] = nearest;
            load[nearest]++;
        }
        foreach (var (fighter, foe) in result) run.FoeOf[fighter] = foe;
        return result;
    }
}
