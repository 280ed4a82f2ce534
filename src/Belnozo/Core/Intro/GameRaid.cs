using Belnozo.Animation;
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

    /// <summary>The mayor's line that opens RELENTLESS: once the gear is done, the mayor of the town the
    /// captain reported to is asked about the far lands. A raid a save cut short is asked for again.</summary>
    private string? RaidOffer(Villager person)
    {
        if (_raid is not null || RaidTown() is not { } town) return null;
        if (person.TypeId != Incident.MayorType || person.Site.X != town.x || person.Site.Z != town.z) return null;
        bool due = _quests.IsOn(Quests.BanditRaidId)
            || (_quests.Active is null && _quests.Finished(Quests.AFullSetOfGearId) && !_quests.Finished(Quests.BanditRaidId));
        bool free = due
            && _gear is null && _questCards.Card is null && !StoryScenePlaying;
        return free ? Raid.AskLine : null;
    }

    /// <summary>E beside one of the town lying knocked out helps them back up.</summary>
    private (string Label, Action Use)? RaidUse()
    {
        if (_raid is not { Stage: RaidStage.Fight } run || !_player.IsAlive) return null;
        var near = run.KnockedOut.Keys
            .Where(p => p.IsAlive && WolfPack.FlatMetres(p.Feet, _player.Position) <= Raid.HelpUpMetres)
            .OrderBy(p => WolfPack.FlatMetres(p.Feet, _player.Position))
            .FirstOrDefault();
        if (near is null) return null;
        return (Raid.HelpUpPrompt, () => HelpUp(run, near));
    }

    /// <summary>One of the town back on their feet: some health back, fighting again, and the bandits
    /// free to go for them.</summary>
    private void HelpUp(RaidRun run, Mob person)
    {
        if (!run.KnockedOut.Remove(person)) return;
        person.Heal(person.MaxHealth * Raid.HelpUpHealth);
        person.Defends = true;
        person.Spared = false;
        person.Scripted = false;
        var rise = AnimationLibrary.TryGet(Raid.RiseClip);
        if (rise is not null) person.Animation.Start(rise);
        run.Rising[person] = run.FightClock;
        CallBack(person, Raid.HelpedUpLine);
    }

    /// <summary>One of the town beaten to the floor of their health lies out: no longer hunted nor hurt,
    /// until the captain helps them up.</summary>
    private void KnockOut(RaidRun run, Mob person, bool said)
    {
        if (run.KnockedOut.ContainsKey(person)) return;
        run.KnockedOut[person] = run.FightClock;
        run.Rising.Remove(person);
        run.Downed.Remove(person);
        person.Defends = false;
        person.Spared = true;
        person.Scripted = true;
        person.SprintBlend = 0f;
        person.Halt();
        var fall = AnimationLibrary.TryGet(Raid.FallClip);
        if (fall is not null) person.Animation.Start(fall);
        if (said) CallBack(person, Raid.KnockedOutLine);
    }

    /// <summary>The town's beaten: whoever of its fighters sits at the floor of their health is knocked out.</summary>
    private void KnockOutTheBeaten(RaidRun run)
    {
        var fighters = run.Guards.Concat(run.Townsfolk.Keys).Concat(new[] { run.Mayor }.OfType<Mob>()).Distinct().ToList();
        foreach (var person in fighters)
            if (person.IsAlive && !run.KnockedOut.ContainsKey(person) && person.Health <= Raid.KnockOutHealth + 0.001f)
                KnockOut(run, person, said: true);
    }

    /// <summary>The mayor stands with his town for the fight: he is hunted and hurt like the rest, and
    /// beaten down he is knocked out, never killed.</summary>
    private void ReadyTheMayor(RaidRun run)
    {
        if (run.Mayor is not { IsAlive: true } mayor) return;
        mayor.Scripted = false;
        mayor.Spared = false;
        mayor.Defends = true;
        mayor.HealthFloor = Raid.KnockOutHealth;
    }

    /// <summary>A mayor stood at the villager's feet, in his own body if he has one, for the talks after the fight.</summary>
    private void StandTheMayorIn(RaidRun run, Villager villager)
    {
        var ahead = new Vector3(MathF.Cos(villager.Facing), 0f, MathF.Sin(villager.Facing));
        string body = villager.AvatarKey.StartsWith("npc:", StringComparison.Ordinal) ? villager.AvatarKey[4..] : "mayor";
        run.Mayor = SpawnStoryPerson(body, villager.Feet, ahead) ?? SpawnStoryPerson("mayor", villager.Feet, ahead);
    }

    /// <summary>The song's length in seconds; the last known one, or the stand-in, when the score is not playing.</summary>
    private float RaidSongLength(RaidRun run) =>
        run.Scored && _music.ScoreLength is { TotalSeconds: > 1 } length ? (float)length.TotalSeconds : SongSecondsFallback;

    /// <summary>No raid: its bandits are sent away, and the state cleared.</summary>
    private void ResetRaid()
    {
        if (_raid is { } run)
            foreach (var bandit in run.Bandits.ToArray()) _entities?.Dismiss(bandit);
        _raid = null;
    }

    /// <summary>A raid is never saved midway: a save in it asks the mayor for it again.</summary>
    private void RestoreRaid() => ResetRaid();

    /// <summary>The raid's frame: its clocks, and the stage's own tick.</summary>
    private void TickRaid(float dt)
    {
        if (_raid is not { } run) return;
        run.Tick(dt);
        switch (run.Stage)
        {
            case RaidStage.Fight:
            case RaidStage.Rout:
                run.FightClock += dt;
                TickTheDowned(run, dt);
                KnockOutTheBeaten(run);
                // The fight is won when no bandit stands.
                if (run.Bandits.Count > 0 && run.Bandits.All(b => !b.IsAlive)) BeginTheShock(run);
                break;
            case RaidStage.Shock:
                TickRaidShock(run, dt);
                break;
            case RaidStage.Hall:
                TickRaidHall(run, dt);
                break;
            case RaidStage.Map:
                TickRaidMap(run);
                break;
            case RaidStage.More:
                TickRaidMore(run, dt);
                break;
            case RaidStage.Won:
                TickRaidWon(run, dt);
                break;
        }
    }
}
