using Belnozo.Animation;
using Belnozo.Audio;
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
    private (int X, int Z, string Name)? RaidTown() => _gear?.Town ?? ReportedTown();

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
        if (person.TypeId != Incident.MayorType || person.Site.X != town.X || person.Site.Z != town.Z) return null;
        bool cutShort = _quests.IsOn(Quests.BanditRaidId) && _gear is null && _questCards.Card is null && !StoryScenePlaying;
        return RaidDue || cutShort ? Raid.AskLine : null;
    }

    /// <summary>RELENTLESS is next: every quest before it done, none on, and the gear's ending has had its say.</summary>
    private bool RaidDue => Quests.AllBeforeFinished(_quests, Quests.BanditRaidId) && !_quests.Finished(Quests.BanditRaidId) && _quests.Active is null
        && _gear is null && _questCards.Card is null && !StoryScenePlaying;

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
        if (_stage is { } stage) stage.FightScale = 1f;
    }

    /// <summary>A raid is never saved midway: a save in it asks the mayor for it again.</summary>
    private void RestoreRaid() => ResetRaid();

    /// <summary>The mayor's gold line chosen: RELENTLESS begins, and the mayor has his say before the bell.</summary>
    private void RaidChosen(Villager person)
    {
        if (RaidOffer(person) is null) return;
        // A save cut short in the fight has the quest on already: only the raid is stood again.
        if (!_quests.IsOn(Quests.BanditRaidId))
        {
            // A held group start calls this again once the party has answered.
            if (GroupStartHeld(Quests.BanditRaid, () => RaidChosen(person))) return;
            if (!_quests.Start(Quests.BanditRaid, holdFirst: true)) return;
        }
        _raid = new RaidRun(RaidStage.Fight) { Town = RaidTown(), MayorVillager = person, OpeningPending = true, Kit = TakeTheCaptainsKit() };
        var shot = WrenScene.Shots(_player.Position, person.Feet, person.Feet,
            (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked).twoShot;
        var cutscene = OpenCutscene("mayor");
        cutscene.Talk = MayorTalk(person, Raid.MayorLines(MayorName(person)));
        cutscene.Pose = shot;
        cutscene.Subject = person.Eye;
        var toMayor = WrenScene.Flat(person.Feet - _player.Position);
        if (toMayor.LengthSquared() > 0.0001f) _storyFacing = MathF.Atan2(toMayor.Z, toMayor.X);
        Console.WriteLine($"Quest: RELENTLESS - the mayor of {_raid.Town?.Item3 ?? "the town"} asked about the far lands.");
    }

    /// <summary>The raid's opening, before the captain has his hands back: the mayor's say, then the
    /// field stood and the song's scene - the gates, the surrounded town, the leap - until control.</summary>
    private void TickRaidOpening(RaidRun run, float dt)
    {
        if (run.Beat == 0)
        {
            // The bell waits for the mayor's talk to be over.
            if (_cutscene is { Name: "mayor" } said)
            {
                if (said.Talk is { Over: false }) return;
                said.Close();
            }
            StandTheRaid(run);
            string song = Path.Combine(Paths.Music, Raid.Song);
            run.Scored = File.Exists(song) && _music.PlayScore(song, TimeSpan.Zero, 0f, Raid.SongGain);
            run.SongClock = 0f;
            var cut = OpenCutscene("raid");
            cut.Pose = RaidSongShot(run, cut, 0f, dt);
            run.NextBeat();
            return;
        }
        if (_cutscene is not { Name: "raid" } scene)
        {
            // The scene was skipped: the fight is the captain's from here.
            var stand = OpenCutscene("raid");
            run.OpeningPending = false;
            BeginTheRaidFight(run, stand, RaidSongSeconds(run));
            return;
        }
        run.SongClock += dt;
        float t = RaidSongSeconds(run);
        scene.Pose = RaidSongShot(run, scene, t, dt);
        if (t >= Raid.SurroundedAt && t < Raid.BanditEyesAt && scene.Talk is null && run.MayorVillager is { } villager)
            scene.Talk = MayorTalk(villager, Raid.SurroundedLines(MayorName(villager)));
        if (t >= Raid.BanditEyesAt && scene.Talk is not null) scene.Talk = null;
        RaidWalk(run, dt, t >= Raid.GuardsChargeAt ? Raid.ChargeMetresPerSecond : Raid.WalkInMetresPerSecond);
        if (!run.Staged && t >= Raid.BirdsEyeAt)
        {
            StageForTheBirds(run);
            run.Staged = true;
        }
        LeapAndSmash(run, t, dt);
        if (t >= Raid.ControlAt)
        {
            run.OpeningPending = false;
            BeginTheRaidFight(run, scene, t);
        }
    }

    /// <summary>The field the bell rings on: the ways in and the gathering place, the mayor, the
    /// girl and the guards in their line, and the waves at the three gates walking in.</summary>
    private void StandTheRaid(RaidRun run)
    {
        ChooseTheWays(run);
        if (run.MayorVillager is { } villager)
        {
            StandTheMayorIn(run, villager);
            _villagers.Remove(villager);
        }
        var (mayorAt, girlAt, captainAt) = Raid.Gathered(run.Middle, run.Look);
        if (run.Mayor is { } mayor) PlaceStoryPerson(mayor, RaidGround(run, mayorAt, 2f) ?? mayorAt, run.Look);
        _player.TeleportTo(RaidGround(run, captainAt, 2f) ?? captainAt);
        _facingYaw = _player.Facing = MathF.Atan2(run.Look.Z, run.Look.X);
        _storyFacing = _player.Facing;
        run.Girl = SpawnStoryPerson(Raid.GirlDesign, RaidGround(run, girlAt, 2f) ?? girlAt, run.Look);
        for (int i = 0; i < Raid.Guards; i++)
        {
            var near = Raid.GuardFrom(run.Middle, run.Look, i);
            near.Y = SurfaceTopAt(near.X, near.Z, run.Middle.Y);
            if (SpawnStoryPerson(i % 2 == 0 ? Incident.GuardDesign : Incident.GuardDesign2, RaidGround(run, near, 3f) ?? near, run.Look) is not { } guard) continue;
            guard.Spared = false;
            guard.Defends = true;
            guard.HealthFloor = Raid.KnockOutHealth;
            var spot = Raid.GuardSpot(run.Middle, run.Look, i);
            spot.Y = SurfaceTopAt(spot.X, spot.Z, run.Middle.Y);
            run.Bound[guard] = RaidGround(run, spot, 2f) ?? spot;
            run.Guards.Add(guard);
        }
        var sides = new[] { run.MainSide, run.FirstSide, run.SecondSide };
        for (int w = 0; w < run.Ways.Count && w < sides.Length; w++)
        {
            var way = run.Ways[w];
            var across = new Vector3(-way.Out.Z, 0f, way.Out.X);
            int count = w == 0 ? Raid.MainSideCount : Raid.OtherSideCount;
            for (int i = 0; i < count; i++)
            {
                int wave = i / Math.Max(1, count / Raid.Waves);
                float along = (i % 3) * Raid.SwarmAlongMetres;
                float outside = Raid.WayOutsideMetres[w] + wave * Raid.WaveGapMetres + along;
                float aside = ((i % 3) - 1) * Raid.SwarmAcrossMetres * 0.5f;
                var want = way.At + way.Out * V(outside) + across * V(aside);
                want.Y = SurfaceTopAt(want.X, want.Z, way.At.Y);
                // The first at the main gate is the brute who leaps the line.
                bool leaper = w == 0 && i == 0;
                int n = run.Arrivals++;
                var design = leaper ? Ambush.BruteDesign : Raid.ArrivalDesign(n);
                if (SpawnRaidBandit(design, want, rifle: !leaper && w != 0 && Raid.ArrivalRifle(n)) is not { } bandit) continue;
                bandit.Scripted = true;
                bandit.Abilities.Add(nameof(MobSpecialAttack.Leap));
                bandit.Abilities.Add(nameof(MobSpecialAttack.Whirlwind));
                bandit.Facing = MathF.Atan2(-way.Out.Z, -way.Out.X);
                bool brute = design == Ambush.BruteDesign;
                run.Pace[bandit] = brute ? 1f : Raid.SwarmPace(_raidRandom.NextSingle());
                var target = way.At - way.Out * V(Raid.SwarmOffAtSmashMetres) + across * V(aside);
                target.Y = SurfaceTopAt(target.X, target.Z, way.At.Y);
                run.Bound[bandit] = target;
                run.Bandits.Add(bandit);
                sides[w].Add(bandit);
                if (leaper) run.Leaper = bandit;
            }
        }
        Console.WriteLine($"Quest: the bell - {run.Guards.Count} guards at the line, {run.Bandits.Count} bandits at {run.Ways.Count} ways in.");
    }

    /// <summary>A bandit of the raid stood on the field: a rifle only within the field's ceiling of
    /// guns, and a design that comes with a gun in hand past it handed his camp blade.</summary>
    private Mob? SpawnRaidBandit(string design, Vector3 at, bool rifle = false)
    {
        var standing = _raid?.Bandits.Where(b => b.IsAlive && _entities.Mobs.Contains(b)).ToList() ?? [];
        int guns = standing.Count(b => !Payback.CarriesABlade(b));
        rifle = Raid.RifleHanded(rifle, standing.Count, guns);
        if (SpawnBandit(design, at, rifle) is not { } bandit) return null;
        Raid.KeepToTheBlade(bandit, design, standing.Count, guns, _items);
        bandit.ShotDamageAdjust = Raid.BulletEase;
        return bandit;
    }

    /// <summary>The town's half of the fight: each of its fighters takes the foe he is given, runs to
    /// him and swings on his own beat; knocked out or getting up, he sits it out.</summary>
    private void TownFights(RaidRun run, float dt)
    {
        var fighters = run.Guards.Concat(run.Townsfolk.Keys).Concat(new[] { run.Mayor }.OfType<Mob>())
            .Where(f => f.IsAlive && !run.Downed.ContainsKey(f) && !run.KnockedOut.ContainsKey(f) && !run.Rising.ContainsKey(f))
            .Distinct().ToList();
        var foes = run.Bandits.Where(b => b.IsAlive).ToList();
        var foeOf = AssignFoes(run, fighters, foes);
        foreach (var fighter in fighters)
        {
            float rest = run.Rest.GetValueOrDefault(fighter) - dt;
            run.Rest[fighter] = rest;
            if (!foeOf.TryGetValue(fighter, out var foe))
            {
                fighter.Halt();
                continue;
            }
            float reach = Vigil.ReachMetres(fighter.Kind);
            if (fighter.SwingingScripted)
            {
                fighter.Halt();
                fighter.TurnToward(foe.Position, dt, 10f);
                if (fighter.SwingScripted(dt) && WolfPack.FlatMetres(fighter.Feet, foe.Feet) <= reach * 1.4f)
                {
                    run.Rest[fighter] = fighter.Kind.AttackInterval;
                    RaidStrikes(fighter, foe, run.Guards.Contains(fighter) ? Raid.GuardBlow
                        : ReferenceEquals(fighter, run.Mayor) ? Raid.MayorBlow : Raid.TownsfolkBlow);
                }
            }
            else if (WolfPack.FlatMetres(fighter.Feet, foe.Feet) > reach)
            {
                fighter.SprintBlend = 1f;
                fighter.Stalk(_world, foe.Feet, V(3.2f), dt);
            }
            else
            {
                fighter.SprintBlend = 0f;
                fighter.Halt();
                fighter.TurnToward(foe.Position, dt, 10f);
                if (rest <= 0f) fighter.BeginScriptedSwing();
            }
        }
    }

    /// <summary>One of the town's blows: the raid's own weight, a push away from him, and the damage
    /// shown as a floating number.</summary>
    private void RaidStrikes(Mob fighter, Mob foe, float blow)
    {
        float before = foe.Health;
        foe.ApplyDamage(blow, WrenScene.Flat(foe.Feet - fighter.Feet) * V(3f), fighter);
        float dealt = before - foe.Health;
        if (dealt > 0.5f) _entities.AddText(foe.Position, $"-{dealt:F0}", new Vector4(1f, 0.45f, 0.4f, 1f));
        Sfx.PlayAt("hit_flesh", foe.Position, 0.9f, 1f);
    }

    /// <summary>The fight's mix: through the fight the blows, shots and cries go under the story's hand
    /// and the song up, eased each way over <see cref="Raid.FightMixSeconds"/>; the talk is never touched.</summary>
    private void KeepTheRaidMix(RaidRun run, float dt)
    {
        bool fighting = run.Stage is RaidStage.Fight or RaidStage.Rout && !run.OpeningPending;
        float rate = dt / Raid.FightMixSeconds;
        float sounds = fighting ? Raid.FightSoundScale : 1f;
        if (_stage is not null)
            _stage.FightScale = Toward(_stage.FightScale, sounds, rate * (1f - Raid.FightSoundScale));
        if (fighting && run.Scored)
            _music.ScoreGain = Toward(_music.ScoreGain, Raid.FightSongGain, rate * (Raid.FightSongGain - Raid.SongGain));
    }

    /// <summary>A value moved toward another by at most a step.</summary>
    private static float Toward(float from, float to, float step) =>
        from < to ? MathF.Min(to, from + step) : MathF.Max(to, from - step);

    /// <summary>The raid survived at the song's end: those still standing break and run, and the
    /// town stands down; the field is the bandits' rout for a moment.</summary>
    private void WinTheRaid(RaidRun run)
    {
        foreach (var bandit in run.Bandits.Where(b => b.IsAlive).ToList())
        {
            bandit.BreakAndRun();
            run.Fled.Add(bandit);
        }
        foreach (var fighter in run.Guards.Concat(run.Townsfolk.Keys)) fighter.StandDown();
        run.Enter(RaidStage.Rout);
        Console.WriteLine($"Quest: the town held to the song's end - {run.Fled.Count} bandit(s) break and run.");
    }

    /// <summary>The raid's frame: its clocks, and the stage's own tick.</summary>
    private void TickRaid(float dt)
    {
        if (_raid is not { } run) return;
        run.Tick(dt);
        KeepTheRaidMix(run, dt);
        switch (run.Stage)
        {
            case RaidStage.Fight when run.OpeningPending:
                TickRaidOpening(run, dt);
                break;
            case RaidStage.Fight:
            case RaidStage.Rout:
                run.FightClock += dt;
                run.SongClock += dt;
                if (run.Stage == RaidStage.Fight) TownFights(run, dt);
                TickTheDowned(run, dt);
                KnockOutTheBeaten(run);
                // The fight is won when no bandit stands.
                if (run.Bandits.Count > 0 && run.Bandits.All(b => !b.IsAlive)) { BeginTheShock(run); break; }
                if (run.Stage == RaidStage.Fight)
                {
                    // Or survived: the town held until the song played out.
                    float song = RaidSongSeconds(run), length = RaidSongLength(run);
                    if (!run.Scored && run.FightClock > 120f || run.Scored && !_music.ScoreActive || Ambush.Survived(song, length)) WinTheRaid(run);
                }
                else if (run.InStage >= Raid.RoutSeconds)
                {
                    BeginTheShock(run);
                    Console.WriteLine("Quest: the bandits are gone into the trees - the field stands in shock.");
                }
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
