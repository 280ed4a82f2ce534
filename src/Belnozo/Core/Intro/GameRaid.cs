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
                // His lines want no answer: each moves on once it has been read.
                if (said.Talk is { } talk)
                {
                    float unanswered = run.Unanswered;
                    Incident.MoveOnUnanswered(ref unanswered, talk, dt);
                    run.Unanswered = unanswered;
                }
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

    /// <summary>The field held as the wagon fight's is: the fallen taken off it, and a breath after each
    /// one cut down another out of the trees, until the song is out.</summary>
    private void KeepTheFieldFull(RaidRun run)
    {
        run.Bandits.RemoveAll(b => !b.IsAlive || !_entities.Mobs.Contains(b));
        float song = RaidSongSeconds(run), length = RaidSongLength(run);
        int due = Ambush.Survived(song, length) ? 0 : Raid.ArrivalsDue(run.Bandits.Count, run.FightClock, run.LastArrivalAt);
        for (int i = 0; i < due; i++) SendRaider(run);
    }

    /// <summary>One bandit of the fight in by a way - most often the one nearest the captain - no
    /// further out than the gathering allows, and never stood on the captain.</summary>
    private void SendRaider(RaidRun run)
    {
        var open = run.Ways.OrderBy(w => WolfPack.FlatMetres(w.At, _player.Position)).ToList();
        for (int attempt = 0; attempt < 5 && run.Ways.Count > 0; attempt++)
        {
            var way = open.Count > 0 && _raidRandom.NextSingle() < Raid.NearWayShare
                ? open[0] : run.Ways[_raidRandom.Next(run.Ways.Count)];
            float reach = MathF.Min(WolfPack.FlatMetres(way.At, run.Middle), Raid.ArrivalFromGatheringMetres);
            var toWay = WrenScene.Flat(way.At - run.Middle);
            var want = run.Middle + (toWay.LengthSquared() > 0.0001f ? Vector3.Normalize(toWay) : way.Out) * V(reach);
            want.Y = SurfaceTopAt(want.X, want.Z, way.At.Y);
            if (RaidGround(run, want, 6f) is not { } at || WolfPack.FlatMetres(at, _player.Position) < 12f) continue;
            int n = run.Arrivals++;
            run.LastArrivalAt = run.FightClock;
            if (SpawnRaidBandit(Raid.ArrivalDesign(n), at, rifle: Raid.ArrivalRifle(n)) is not { } bandit) return;
            bandit.Abilities.Add(nameof(MobSpecialAttack.Leap));
            bandit.Abilities.Add(nameof(MobSpecialAttack.Whirlwind));
            bandit.Alert();
            run.Bandits.Add(bandit);
            return;
        }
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

    /// <summary>Wren's face filmed with no one counted in its way: the memory holds only the two of them.</summary>
    private static IReadOnlyList<(Vector3 Middle, float Height)> NoOneInTheWay => NoBodies;

    private void PutBackTheCaptainsKit(RaidRun run) => StandTheKitBack("the raid", run.Kit);

    /// <summary>How long each beat of the pin holds.</summary>
    private static float PinSeconds(PinBeat beat) => beat switch
    {
        PinBeat.Leap => Raid.PinLeapSeconds,
        PinBeat.Pinned => Raid.PinHeldSeconds,
        PinBeat.Face => Raid.MemoryFaceSeconds,
        PinBeat.Aim => Raid.MemoryAimSeconds,
        PinBeat.Shot => Raid.MemoryShotSeconds,
        PinBeat.Fall => Raid.MemoryFallSeconds,
        PinBeat.ComeBack => Raid.ComeBackSeconds,
        _ => Raid.LaunchSeconds,
    };

    /// <summary>THE PIN, thirty seconds into the fight: the brute leaps the captain and holds him
    /// down, a memory of Wren plays drained and muffled, the captain's eyes flash red and the brute
    /// is thrown along the open way. True while it holds the fight.</summary>
    private bool TickThePin(RaidRun run, float dt)
    {
        if (run.Pin == PinBeat.Done || run.Stage != RaidStage.Fight) return false;
        if (run.Pin == PinBeat.None)
        {
            if (run.FightClock < Raid.PinAt || _screen != Screen.None || run.Dying >= 0f) return false;
            BeginThePin(run);
        }
        // The scene skipped: the fight is the captain's again, enraged.
        if (_cutscene is not { Name: "raid_pin", Closing: false } cut)
        {
            EndThePin(run);
            return false;
        }
        run.InPin += dt;
        run.PinShake = MathF.Max(0f, run.PinShake - dt * Raid.ShakeMetres / Raid.ShakeSeconds);
        cut.White = MathF.Max(0f, cut.White - dt / Raid.MemoryShotSeconds);
        cut.Pose = Shaken(run.Shot, run.PinShake);
        if (run.InPin < PinSeconds(run.Pin)) return true;
        run.InPin = 0f;
        switch (run.Pin)
        {
            case PinBeat.Leap:
                PinTheCaptain(run);
                break;
            case PinBeat.Pinned:
                BeginTheMemory(run, cut);
                break;
            case PinBeat.Face:
                if (run.MemoryRifleman is { } rifleman)
                {
                    rifleman.Aiming = true;
                    if (AnimationLibrary.TryGet(Raid.MemoryRiseClip) is { } rise) rifleman.Animation.Start(rise);
                    var toHer = WrenScene.Flat(run.MemoryWren?.Feet - rifleman.Feet ?? run.Look);
                    var his = rifleman.Feet + Vector3.UnitY * (rifleman.Height * EyeShareOf(rifleman));
                    run.Shot = PeopleShot(his, toHer, Raid.MemoryFaceMetres, 0.05f, 40f, [his], NoOneInTheWay, "the memory - the rifleman", facing: -toHer);
                }
                run.Pin = PinBeat.Aim;
                break;
            case PinBeat.Aim:
                FireTheMemory(run, cut);
                break;
            case PinBeat.Shot:
                if (run.MemoryWren is { } wren && AnimationLibrary.TryGet(Raid.MemoryFallClip) is { } fall) wren.Animation.Start(fall);
                run.Pin = PinBeat.Fall;
                break;
            case PinBeat.Fall:
                ComeBackToThePin(run, cut);
                break;
            case PinBeat.ComeBack:
                ThrowTheBrute(run);
                break;
            default:
                cut.Close();
                EndThePin(run);
                return false;
        }
        return true;
    }

    /// <summary>The pin begun: the captain stood in a clearing off the well, the field held still
    /// and clear of the way he will throw, and the brute in the air at him.</summary>
    private void BeginThePin(RaidRun run)
    {
        run.PinClearing = FindClearing(_player.Position, Raid.ClearingMetres, well: run.Well) ?? FindClearing(run.Middle, Raid.ClearingMetres, well: run.Well);
        if (run.PinClearing is { } clearing)
        {
            _player.TeleportTo(CaptainGround(clearing));
            ClearTheGround(run, clearing, Raid.ClearingMetres);
        }
        HoldTheFieldStill(run);
        var forward = new Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing));
        var (way, throwMetres, throwSide) = OpenestThrow(forward, run.Well);
        run.PinForward = run.ThrowWay = way;
        run.ThrowMetres = throwMetres;
        run.ThrowSide = throwSide;
        ClearTheLane(run, _player.Position, way, throwMetres + Raid.LandingRoomMetres);
        ClearTheGround(run, ThrowEye(_player.Position, way, throwSide), Raid.ThrowEyeRoomMetres);
        _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(way.Z, way.X);
        var from = _player.Position + way * V(Raid.PinLeapFromMetres);
        from.Y = SurfaceTopAt(from.X, from.Z, _player.Position.Y);
        run.Pinner = SpawnStoryPerson(Ambush.BruteDesign, from, -way);
        if (run.Pinner is { } brute)
            brute.LeapToward(new Vector3(_player.Position.X, brute.Feet.Y, _player.Position.Z), Raid.PinLeapSeconds);
        var cut = OpenCutscene("raid_pin");
        run.Shot = CameraPose.Looking(ThrowEye(_player.Position, way, throwSide), _player.Position + Vector3.UnitY * V(1f), 50f);
        cut.Pose = run.Shot;
        run.Pin = PinBeat.Leap;
        run.InPin = 0f;
        Console.WriteLine($"Quest: the pin - the brute leaps the captain {run.FightClock:F1} s into the fight, {(run.PinClearing is null ? "no clearing found" : "in a clearing")}.");
    }

    /// <summary>The brute down on the captain: the captain pinned on his back, the brute over his chest, the ground shaken.</summary>
    private void PinTheCaptain(RaidRun run)
    {
        var forward = run.PinForward;
        if (AnimationLibrary.TryGet(Raid.PinnedClip) is { } pinned) _player.Animation.Start(pinned);
        if (run.Pinner is { } brute)
        {
            var chest = _player.Position - forward * V(Raid.PinChestMetres);
            brute.PlaceFeet(chest + forward * V(Raid.PinStandMetres));
            brute.Facing = MathF.Atan2(-forward.Z, -forward.X);
            if (AnimationLibrary.TryGet(Raid.PinDownClip) is { } down) brute.Animation.Start(down);
            Sfx.PlayAt("hit_flesh", chest, 1f);
        }
        run.PinShake = Raid.ShakeMetres;
        run.Pin = PinBeat.Pinned;
    }

    /// <summary>The memory: the world drained and the song muffled, Wren in a clearing of her own
    /// behind the middle and the bandit who shot her facing her, everyone else unseen.</summary>
    private void BeginTheMemory(RaidRun run, Cutscene cut)
    {
        _storySaturation = Raid.MemorySaturation;
        _music.ScoreMuffle = Raid.MemoryMuffle;
        cut.Wash = Raid.MemoryWash;
        var outward = run.Ways.Count > 0 ? run.Ways[0].Out : -run.Look;
        var her = FindClearing(run.Middle - run.Look * V(Raid.MemoryBehindMetres), Raid.MemoryClearingMetres, run.PinClearing, run.Well) is { } open
            ? open : RoadBeyondTheGate(run, run.Ways.FirstOrDefault(), outward);
        run.MemoryWren = SpawnStoryPerson(WrenScene.DesignId, her, -outward);
        var at = her - outward * V(Raid.MemoryRifleMetres);
        at.Y = SurfaceTopAt(at.X, at.Z, her.Y);
        run.MemoryRifleman = SpawnStoryPerson(Ambush.GruntDesign, at, outward);
        if (run.MemoryRifleman?.Outfit is { } outfit && _items.Find(Ambush.RifleItem) is { } rifle) outfit.Equip(rifle.Clone());
        foreach (var mob in _entities.Mobs.Where(m => m.IsAlive && !m.Unseen && !ReferenceEquals(m, run.MemoryWren) && !ReferenceEquals(m, run.MemoryRifleman)))
        {
            mob.Unseen = true;
            run.MemoryHidden.Add(mob);
        }
        _storyAlone = true;
        var front = -outward;
        var face = run.MemoryWren is { } wren ? wren.Feet + Vector3.UnitY * (wren.Height * EyeShareOf(wren)) : her + Vector3.UnitY * V(1.5f);
        run.Shot = PeopleShot(face, front, Raid.MemoryFaceMetres, 0.05f, 40f, [face], NoOneInTheWay, "the memory - Wren", facing: -front);
        run.Pin = PinBeat.Face;
        Console.WriteLine("Quest: the pin - the memory of Wren, drained and muffled.");
    }

    /// <summary>The memory's shot: heard, a flash, and Wren seen as it strikes.</summary>
    private void FireTheMemory(RaidRun run, Cutscene cut)
    {
        if (run.MemoryRifleman is { } rifleman)
        {
            var aim = new Vector3(MathF.Cos(rifleman.Facing), 0f, MathF.Sin(rifleman.Facing));
            var muzzle = _scene?.RangedMuzzleWorld(rifleman) ?? rifleman.Position + aim * V(0.7f) + Vector3.UnitY * V(0.25f);
            rifleman.FireRecoil = 1f;
            Sfx.PlayAt("musket_fire", muzzle, 1f);
            _entities.SpawnSmoke(muzzle, aim + Vector3.UnitY * 0.2f, 1f, new Vector3(0.8f, 0.8f, 0.82f), 6);
        }
        cut.White = 1f;
        if (run.MemoryWren is { } wren)
        {
            var face = wren.Feet + Vector3.UnitY * (wren.Height * EyeShareOf(wren));
            var front = new Vector3(MathF.Cos(wren.Facing), 0f, MathF.Sin(wren.Facing));
            run.Shot = PeopleShot(face, front, Raid.MemoryFaceMetres * 2f, 0.2f, 46f, [face], NoOneInTheWay, "the memory - Wren falls", facing: -front);
        }
        run.Pin = PinBeat.Shot;
    }

    /// <summary>Back under the brute: the memory put away, the colour and the song back, and the
    /// captain's eyes flashing red, filmed from above - the brute kept out of the shot.</summary>
    private void ComeBackToThePin(RaidRun run, Cutscene cut)
    {
        PutTheMemoryAway(run);
        _storySaturation = 1f;
        _music.ScoreMuffle = 0f;
        cut.Wash = default;
        _scene.PlayerRedEyes = true;
        if (run.Pinner is { } hidden) hidden.Unseen = true;
        var forward = run.PinForward;
        var head = _player.Position - forward * V(Raid.PinHeadBackMetres) + Vector3.UnitY * V(Raid.PinHeadUpMetres);
        var eye = head + forward * V(Raid.EyesShotAlongMetres) + Vector3.UnitY * V(Raid.EyesShotUpMetres);
        run.Shot = CameraPose.Looking(eye, head - forward * V(Raid.EyesShotPastMetres), Raid.EyesShotFov);
        run.Pin = PinBeat.ComeBack;
        Console.WriteLine("Quest: the pin - the captain's eyes flash red.");
    }

    /// <summary>The brute thrown off along the open way, filmed from the side that sees him land.</summary>
    private void ThrowTheBrute(RaidRun run)
    {
        var forward = run.ThrowWay;
        var to = _player.Position + forward * V(run.ThrowMetres);
        to.Y = SurfaceTopAt(to.X, to.Z, _player.Position.Y);
        if (run.Pinner is { } brute)
        {
            brute.Unseen = false;
            brute.Animation.Stop();
            brute.LeapToward(new Vector3(to.X, brute.Feet.Y, to.Z), Raid.LaunchAirSeconds);
            if (AnimationLibrary.TryGet(Raid.TumbleClip) is { } tumble) brute.Animation.Start(tumble);
        }
        if (AnimationLibrary.TryGet(Raid.ThrowOffClip) is { } throwOff) _player.Animation.Start(throwOff);
        var landing = to + Vector3.UnitY * V(0.6f);
        var eye = ThrowEye(_player.Position, forward, run.ThrowSide);
        run.Shot = CameraPose.Looking(OpenEye(eye, _player.Position + Vector3.UnitY * V(1f), RaidBodies(run),
            alsoSees: landing), _player.Position + forward * V(run.ThrowMetres * 0.5f), 50f);
        run.PinShake = Raid.ShakeMetres * 0.5f;
        run.Pin = PinBeat.Launch;
        Console.WriteLine($"Quest: the pin - the brute thrown {run.ThrowMetres:F1} m.");
    }

    /// <summary>The rage the pin gives, held while the fight is live and the captain stands; let go
    /// at the fight's end or a death.</summary>
    private void KeepTheRaidRage(RaidRun run)
    {
        bool raging = run.Raging && run.Stage == RaidStage.Fight && run.Dying < 0f && _player.IsAlive;
        if (raging)
        {
            if (!_player.EnragedBy(run)) _player.AddStatus(StatusKind.Enraged, 1f, Ambush.RageHoldSeconds, run);
        }
        else if (_player.EnragedBy(run))
            _player.ReleaseStatuses(run);
    }

    /// <summary>The captain is down in the fight: the song fades after a hold, then the fight starts again.</summary>
    private void TickRaidDeath(RaidRun run, float dt)
    {
        if (run.Dying < 0f)
        {
            run.Dying = 0f;
            run.Reviving = -1f;
            run.Deaths++;
            Console.WriteLine($"Quest: the captain fell in the raid (death {run.Deaths}) - the fight starts again.");
        }
        run.Dying += dt;
        var t = IntroTuning.Current;
        if (run.Dying >= t.DeathHoldSeconds && run.Scored && _music.ScoreVolume > 0f)
            _music.FadeScore(0f, t.DeathFadeSeconds);
        if (Ambush.RestartDue(run.Dying, IntroTuning.Current)) RestartTheRaid(run);
    }

    /// <summary>The fight from its start: the captain stood back at the gathering with his kit as
    /// the fight began, the pin and the rage called off - to play again at its second - and the song
    /// back where the fight began.</summary>
    private void RestartTheRaid(RaidRun run)
    {
        run.Dying = -1f;
        run.Reviving = 0f;
        var (_, _, captainAt) = Raid.Gathered(run.Middle, run.Look);
        _player.Respawn(RaidGround(run, captainAt, 2f) ?? CaptainGround(captainAt));
        PutBackTheCaptainsKit(run);
        CallOffThePin(run);
        TakeUpBlade();
        _player.DrawWeapon();
        _facingYaw = _player.Facing = MathF.Atan2(run.Look.Z, run.Look.X);
        run.FightClock = run.LastArrivalAt = 0f;
        run.SongClock = run.FightSongStart;
        if (run.Scored)
        {
            PlayTheRaidSongFrom(run, run.FightSongStart);
            _music.FadeScore(1f, IntroTuning.Current.RestartFadeSeconds);
        }
        Console.WriteLine($"Quest: the raid starts again - the song back at {run.FightSongStart:F1} s.");
    }

    /// <summary>The raid's song from a second of it: sought back while it plays, begun there again once it has run out.</summary>
    private void PlayTheRaidSongFrom(RaidRun run, float at)
    {
        if (_music.ScoreActive)
        {
            _music.SeekScore(TimeSpan.FromSeconds(at));
            return;
        }
        string song = Path.Combine(Paths.Music, Raid.Song);
        run.Scored = File.Exists(song) && _music.PlayScore(song, TimeSpan.FromSeconds(at), 0f, Raid.FightSongGain);
    }

    /// <summary>The bandits' rout run out: the field stands in shock.</summary>
    private void EndTheRout(RaidRun run)
    {
        BeginTheShock(run);
        Console.WriteLine("Quest: the bandits are gone into the trees - the field stands in shock.");
    }

    /// <summary>The raid's frame: its clocks, and the stage's own tick.</summary>
    private void TickRaid(float dt)
    {
        if (RaidTakesTheDeath) _hud.DeathNote = "THE FIGHT STARTS AGAIN";
        if (_raid is not { } run) return;
        run.Tick(dt);
        KeepTheRaidMix(run, dt);
        KeepTheRaidRage(run);
        switch (run.Stage)
        {
            case RaidStage.Fight when run.OpeningPending:
                TickRaidOpening(run, dt);
                break;
            case RaidStage.Fight:
            case RaidStage.Rout:
                // A death takes the frame: the fight starts again once it has been seen.
                if (run.Stage == RaidStage.Fight && (run.Dying >= 0f || !_player.IsAlive))
                {
                    TickRaidDeath(run, dt);
                    break;
                }
                if (run.Reviving >= 0f)
                {
                    run.Reviving += dt;
                    if (run.Reviving >= IntroTuning.Current.RestartFadeSeconds) run.Reviving = -1f;
                }
                run.FightClock += dt;
                run.SongClock += dt;
                if (TickThePin(run, dt)) return;
                if (run.Stage == RaidStage.Fight) TownFights(run, dt);
                TickTheDowned(run, dt);
                KnockOutTheBeaten(run);
                if (run.Stage == RaidStage.Fight) KeepTheFieldFull(run);
                // The fight is won when no bandit stands.
                if (run.Bandits.Count > 0 && run.Bandits.All(b => !b.IsAlive)) { BeginTheShock(run); break; }
                if (run.Stage == RaidStage.Fight)
                {
                    // Or survived: the town held until the song played out.
                    float song = RaidSongSeconds(run), length = RaidSongLength(run);
                    if (!run.Scored && run.FightClock > 120f || run.Scored && !_music.ScoreActive || Ambush.Survived(song, length)) WinTheRaid(run);
                }
                else if (run.InStage >= Raid.RoutSeconds) EndTheRout(run);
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
