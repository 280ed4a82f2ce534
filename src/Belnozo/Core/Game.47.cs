using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
namespace Belnozo.Core;
public sealed partial class Game : IDisposable {

// ----- the vigil: the guards' half of the fight -----
//
// Each guard takes on the nearest foe close to his post, runs to it, and swings on his own
// beat. With nothing left to fight he walks back to his post. The mayor stands his ground.
private void FightThemOff(IncidentRun run, VigilRun vigil, List<Mob> foes, float dt) {
    // Guards are taken one by one and each finds his own target, so two guards may chase the same
    // foe.
    foreach (Mob guard in GuardsOf(run)) {
        // Rest counts down every tick, even mid-swing or while walking, so a guard who reaches his
        // foe after his interval has run out swings at once.
        float rest = vigil.Rest.GetValueOrDefault(guard) - dt;
        vigil.Rest[guard] = rest;
        // On the walk home there is no post to hold, so the guard's own feet stand in for it and
        // only foes within 26 m of where he now is count.
        Vector3 post = vigil.AfterTheFight != VigilStage.Leaving
            && vigil.Posts.TryGetValue(guard, out Vector3 stood) ? stood : guard.Feet;
        // The 26 m leash is measured from the post but the choice is by the guard's own distance,
        // so he never runs off after a foe that strays far from his spot.
        Mob? target = foes.Where(f => WolfPack.FlatMetres(f.Feet, post) <= 26f)
            .MinBy(f => Vector3.DistanceSquared(f.Feet, guard.Feet));
        float reach = Vigil.ReachMetres(guard.Kind);
        if (guard.SwingingScripted) {
            // the swing in progress: the blow lands if the foe is still near enough
            guard.Halt();
            if (target != null) {
                guard.TurnToward(target.Position, dt, 10f);
            }
            // The blow only lands when the swing reports it is done and the foe is still within
            // 1.4 times the reach, so a foe that has stepped back in the meantime takes no damage.
            if (guard.SwingScripted(dt) && target != null
                && WolfPack.FlatMetres(guard.Feet, target.Feet) <= reach * 1.4f) {
                // Rest is set only when a blow lands, so a swing that misses leaves the guard free
                // to swing again at once.
                vigil.Rest[guard] = guard.Kind.AttackInterval;
                GuardStrikes(vigil, guard, target);
            }
        } else if (target == null) {
            // nothing left to fight - back to his spot at a walk
            guard.SprintBlend = 0;
            // A 0.6 m slack stops the guard from shuffling back and forth around his exact spot.
            if (WolfPack.FlatMetres(guard.Feet, post) > 0.6f) {
                guard.Stalk(_world, post, V(3.2f), dt);
            } else {
                guard.Halt();
            }
        } else if (WolfPack.FlatMetres(guard.Feet, target.Feet) > reach) {
            guard.SprintBlend = 1;
            guard.Stalk(_world, target.Feet, V(3.2f), dt);
        } else {
            guard.SprintBlend = 0;
            guard.Halt();
            guard.TurnToward(target.Position, dt, 10f);
            if (rest <= 0f) {
                guard.BeginScriptedSwing();
            }
        }
    }
    // The mayor stands his ground and faces the nearest foe
    Mob? mayor = run.Mayor;
    // A dead or absent mayor is left out and the guards fight on without him.
    if (mayor != null && mayor.IsAlive) {
        mayor.Halt();
        mayor.SprintBlend = 0;
        Mob? nearest = foes.MinBy(f => Vector3.DistanceSquared(f.Feet, mayor.Feet));
        if (nearest != null) {
            mayor.TurnToward(nearest.Position, dt, 6f);
        }
    }
}

/// <summary>A guard's scripted blow: his own set blow (6 unless set otherwise), a push away
/// from him, and the damage dealt shown as a floating number.</summary>
private void GuardStrikes(VigilRun vigil, Mob guard, Mob foe) {
    float before = foe.Health;
    foe.ApplyDamage(vigil.Blow.GetValueOrDefault(guard, 6f), WrenScene.Flat(foe.Feet - guard.Feet) * V(3f),
        guard);
    // The number shown is the health actually lost, which may be less than the blow if the foe had
    // less health left, so a blow that deals under half a point shows nothing.
    float dealt = before - foe.Health;
    if (dealt > 0.5f) {
        _entities.AddText(foe.Position, $"-{dealt:F0}",
            new Vector4(1f, 0.45f, 0.4f, 1f));
    }
    Sfx.PlayAt("hit_flesh", foe.Position, 0.9f, 1f);
    // Blows counts only landed hits, and it is reported when the fight ends.
    vigil.Blows++;
}

/// <summary>The fight is over: the guards stand down, are healed in full and spared, and
/// the vigil goes back to the stage it was in before the fight.</summary>
private void StandDown(IncidentRun run, VigilRun vigil) {
    foreach (Mob guard in GuardsOf(run)) {
        guard.StandDown();
        // Healing in full and marking the guard spared means each fight starts him fresh.
        guard.Heal(guard.MaxHealth);
        guard.Spared = true;
        guard.SprintBlend = 0;
    }
    // The vigil goes back to the stage it was in before the fight, so a fight on the walk home
    // carries on with the walk.
    vigil.Stage = vigil.AfterTheFight;
    vigil.Quiet = 2.5f; // a pause before the first line is spoken again
    Console.WriteLine(
        $"Quest: the fight at the wagon is over ({vigil.Blows} blows so far) - back to "
        + (vigil.Stage == VigilStage.Leaving ? "the walk home" : "their posts") + ".");
}

/// <summary>
/// The vigil: each member of the party walks to his own post and, once there, faces whoever
/// is speaking (or the listener, or the middle of the group). The talk only runs once
/// everyone has settled on his spot.
/// </summary>
private void StandAndTalk(IncidentRun run, VigilRun vigil, List<Mob> party, float dt) {
    bool allSettled = true;
    foreach (Mob mob in party) {
        // A member with no post of his own counts his own feet as his spot, so he is settled at
        // once.
        Vector3 spot = vigil.Posts.GetValueOrDefault(mob, mob.Feet);
        if (WolfPack.FlatMetres(mob.Feet, spot) > 0.6f) {
            allSettled = false;
            mob.SprintBlend = 0;
            mob.Stalk(_world, spot, V(1.5f), dt);
        } else {
            mob.Halt();
            // The listener is faced only when no one else is speaking, and the middle only when
            // neither applies to this mob, so the speaker himself turns to his listener.
            Vector3 faceAt = vigil.Speaker is { } s && !ReferenceEquals(s, mob)
                ? s.Position
                : vigil.Listener is { } l && !ReferenceEquals(l, mob) ? l.Position : vigil.Middle;
            mob.TurnToward(faceAt, dt, 4f);
        }
    }
    if (!allSettled) {
        // people still walking to their own spot - not talking yet
        StopTheTalk(vigil, 2.5f);
        return;
    }
    TalkOn(run, vigil, party, dt);
}

/// <summary>
/// The quiet spell and the line it leads to, once the party has settled on its spots.
/// </summary>
private void TalkOn(IncidentRun run, VigilRun vigil, List<Mob> party, float dt) {
    Mob? speaker = vigil.Speaker;
    // A new line is chosen when no one is speaking, or the speaker died or has left the party.
    if (speaker == null || !speaker.IsAlive || !party.Contains(speaker)) {
        vigil.Quiet -= dt;
        if (vigil.Quiet > 0f) {
            return;
        }
        // the last speaker does not speak twice in a row while anyone else is there to
        // speak
        List<Mob> pick = party.Where(m => !ReferenceEquals(m, vigil.LastSpeaker))
            .ToList();
        // With only the last speaker left standing, he is allowed to speak again so that the talk
        // never stalls.
        if (pick.Count == 0) {
            pick = party; // one guard left standing - it is all down to him
        }
        speaker = pick[_vigilRandom.Next(pick.Count)];
        List<Mob> hearers = party.Where(m => !ReferenceEquals(m, speaker)).ToList();
        // Whoever spoke last becomes the listener, so the talk goes back and forth like an
        // exchange, and a speaker alone has no listener.
        vigil.Listener = vigil.LastSpeaker != null && hearers.Contains(vigil.LastSpeaker)
            ? vigil.LastSpeaker : hearers.Count > 0 ? hearers[_vigilRandom.Next(hearers.Count)] : null;
        int line = Vigil.NextLine(_vigilRandom, vigil.LastLine);
        (float pitch, uint seed) = VigilVoice(run, speaker);
        vigil.LastLine = line;
        vigil.Speaker = speaker;
        vigil.Voice = pitch;
        vigil.Notes = Babble.Tune([Vigil.Chatter[line]], seed);
        vigil.NoteAt = 0;
        vigil.LineClock = 0f;
        // A line lasts 42 characters a second, so a line of 84 characters takes 2 s.
        vigil.LineSeconds = Vigil.Chatter[line].Length / 42f;
        vigil.Lines++;
    }
    vigil.LineClock += dt;
    // The line is still clocked and its notes used up while the player is far away, so coming near
    // partway through a line hears only what is left of it.
    bool voicesOn = WolfPack.FlatMetres(vigil.Middle, _player.Position) <= ScourMetres;
    // Each of the line's notes sounds at its own time from the speaker's mouth, in his
    // voice, and is only heard while the player is near the group.
    Vector3 vigilMouth = speaker.Feet
        + Vector3.UnitY * (speaker.Height * DazeMuffleShare);
    Gender vigilGender = speaker.Kind.Gender;
    // Note times are in the same 42-per-second units as the line's length, so a note at 21 sounds
    // 0.5 s in.
    while (vigil.NoteAt < vigil.Notes.Count && vigil.Notes[vigil.NoteAt].At / 42f <= vigil.LineClock) {
        var note = vigil.Notes[vigil.NoteAt++];
        if (voicesOn) {
            Sfx.PlayAt(Babble.Sound(note.Vowel, vigilGender), vigilMouth,
                0.328f * note.Weight,
                Babble.Pitch(vigil.Voice, note.Step, vigilGender));
            vigil.NotesHeard++;
        }
    }
    // A quarter second of tail after the last character lets the final note ring before the
    // speaker is cleared.
    if (vigil.LineClock < vigil.LineSeconds + 0.25f) {
        return;
    }
    vigil.LastSpeaker = speaker;
    vigil.Speaker = null;
    // a lull now and then, a short one most times between one of them ending and the next
    // beginning
    vigil.Quiet = _vigilRandom.NextSingle() < 0.18f ? Rand(RunnersLead, 7f) : Rand(0.5f, 1.8f);

    float Rand(float min, float max) => min + _vigilRandom.NextSingle() * (max - min);
}

private static void StopTheTalk(VigilRun vigil, float quiet) {
    // Keeping a speaker who was cut off as the last speaker stops him from starting again first
    // once the talk resumes.
    if (vigil.Speaker is { } talker) {
        vigil.LastSpeaker = talker;
    }
    vigil.Speaker = null;
    vigil.Notes = new List<Babble.Note>();
    vigil.NoteAt = 0;
    // Max means a call with a quiet of 0 leaves any pause still running as it is.
    vigil.Quiet = MathF.Max(vigil.Quiet, quiet);
}

/// <summary>Which voice this guard or the mayor has when he is talking: the mayor's own,
/// read off the villager reported as him, or a guard's voice in the run's town.</summary>
private static (float Pitch, uint Seed) VigilVoice(IncidentRun run, Mob speaker) {
    // The mayor speaks in his own voice only if a villager was reported as him, and otherwise
    // falls back to a guard's voice.
    if (ReferenceEquals(speaker, run.Mayor) && run.Reported is { } rv) {
        return (DialogueScreen.VoiceOf(rv.Name, rv.Village),
            DialogueScreen.PersonOf(rv.Name, rv.Village));
    }
    string town = run.Town?.Item3 ?? "";
    // Only guard B speaks as "GUARD TWO"; anyone else, the mayor included, speaks as "GUARD".
    string speaks = ReferenceEquals(speaker, run.GuardB) ? "GUARD TWO" : "GUARD";
    return (DialogueScreen.VoiceOf(speaks, town), DialogueScreen.PersonOf(speaks, town));
}

/// <summary>
/// The watch is over: with no home to go to, or with the whole party out of the player's
/// sight, the vigil simply ends; otherwise the party sets off on the walk home.
/// </summary>
private void SetOffHome(IncidentRun run, VigilRun vigil, List<Mob> party) {
    Vector3? home = vigil.Home;
    // A party no one will see walking is dismissed at once rather than walked home.
    if (home == null || party.All(m => WolfPack.FlatMetres(m.Feet, _player.Position) > 60f)) {
        EndTheVigil(run, "gone home out of sight");
        return;
    }
    StopTheTalk(vigil, 0f);
    vigil.Stage = VigilStage.Leaving;
    vigil.Walked = 0f;
    // The stuck check measures from the lead's own feet, so the mayor is used where there is one,
    // else the first in the party.
    vigil.ProgressFrom = (run.Mayor ?? party[0]).Feet;
    vigil.ProgressClock = 0f;
    Console.WriteLine("Quest: five minutes - the party sets off home to "
        + (run.Town?.Item3 ?? "town") + ".");
}

/// <summary>
/// The walk home: the lead walks toward home and the guards follow in formation. Within
/// 30 m of home, out of the player's sight, or after four minutes the vigil ends. A lead
/// that has made less than a metre of progress in three seconds side-steps for a while.
/// </summary>
private void WalkHome(IncidentRun run, VigilRun vigil, List<Mob> party, float dt) {
    vigil.Walked += dt;
    // A dead mayor hands the lead to the first in the party, which is assumed not to be empty
    // here.
    Mob lead = run.Mayor is { IsAlive: true } mayor ? mayor : party[0];
    if (vigil.Home is not { } home || WolfPack.FlatMetres(lead.Feet, home) <= 30f) {
        EndTheVigil(run, "home in town");
        return;
    }
    // The 240 s cap, four minutes, ends a walk that never arrives home.
    if (party.All(m => WolfPack.FlatMetres(m.Feet, _player.Position) > 60f) || vigil.Walked >= 240f) {
        EndTheVigil(run, "out of sight on the walk home");
        return;
    }
    Vector3 toward = WrenScene.Flat(home - lead.Feet);
    vigil.ProgressClock += dt;
    if (vigil.ProgressClock >= 3f) {
        // The lead is stuck if he moved under 1 m in 3 s; he then sidesteps for 2.5 s and flips
        // the side each time, so a second stall tries the other way.
        if (WolfPack.FlatMetres(lead.Feet, vigil.ProgressFrom) < 1f) {
            vigil.Sidestep = 2.5f;
            vigil.SidestepSide = -vigil.SidestepSide;
        }
        vigil.ProgressFrom = lead.Feet;
        vigil.ProgressClock = 0f;
    }
    Vector3 goal = home;
    if (vigil.Sidestep > 0f) {
        vigil.Sidestep -= dt;
        // The side direction is the walking way turned a quarter turn on the ground, and the goal
        // lies 6 m aside and 1 m ahead of the lead.
        Vector3 side = new Vector3(-toward.Z, 0f, toward.X) * vigil.SidestepSide;
        goal = lead.Feet + side * V(6f) + toward * V(1f);
    }
    lead.SprintBlend = 0;
    lead.Stalk(_world, goal, V(1.5f), dt);
    var slots = Incident.Formation(lead.Feet, toward);
    int n = 0;
    foreach (Mob g in GuardsOf(run)) {
        // The first guard takes the formation's second slot and any later guard the third.
        Vector3 slot = n++ == 0 ? slots.Item2 : slots.Item3;
        g.SprintBlend = 0;
        if (WolfPack.FlatMetres(g.Feet, slot) > 0.6f) {
            g.Stalk(_world, slot, V(1.9499999f), dt);
        } else {
            g.Halt();
            g.TurnToward(home, dt, 4f);
        }
    }
}

private void EndTheVigil(IncidentRun run, string why) {
    // The party list is copied first, because dismissing a mob may change it while it is being
    // read.
    foreach (Mob mob in run.Party.ToList()) {
        _entities.Dismiss(mob);
    }
    run.Mayor = run.GuardA = run.GuardB = null;
    run.Bound.Clear();
    run.Vigil = null;
    Console.WriteLine("Quest: the vigil at the wagon is over - " + why + ".");
}

/// <summary>The leap clip and its crouch and flight times, looked up once.</summary>
private (AnimationClip Clip, float Crouch, float Flight) PounceMove =>
    _pounce ??= WolfPack.Pounce(AnimationLibrary.TryGet("leap-mob"));

/// <summary>Whether the pack keeps the land quiet: above ground, during a run, near the pack.</summary>
private bool PackHushesTheLand => _dungeons.Inside == null && _pack is { } pack
    && pack.Stage is not (PackStage.Due or PackStage.Done)
    && WolfPack.Near(pack.Stage, Standing(pack), pack.LastSeen, _player.Position);

private static IEnumerable<Vector3> Standing(PackRun pack) =>
    pack.Wolves.Where(w => w.IsAlive && !pack.Fallen.Contains(w)).Select(w => w.Feet);

private static float V(float metres) => WorldScale.ToVoxels(metres);

private void QueueWolves() {
    if (_pack != null) {
        return;
    }
    _pack = new PackRun(PackStage.Due);
    Console.WriteLine("Quest: the chest is looted and the sword in hand - the wolves are coming.");
}

private void ResetPack() {
    _pack = null;
    ClearLessonHold();
    // The handler is taken off before it is added, so a reset never subscribes it twice.
    _entities.MobKilled -= OnPackWolfKilled;
    _entities.MobKilled += OnPackWolfKilled;
}

/// <summary>
/// A wolf of the run died: counted once, however many ways it is reported.
/// </summary>
private void OnPackWolfKilled(Mob mob) {
    PackRun? pack = _pack;
    // Add to the Fallen set fails for a wolf already counted, so a death reported twice raises
    // Down only once.
    if (pack == null || !pack.Wolves.Contains(mob) || !pack.Fallen.Add(mob)) {
        return;
    }
    pack.Down++;
}

/// <summary>
/// Drives the wolf pack from the first sighting through to the end of the fight.
/// </summary>
private void TickWolves(float dt) {
    PackRun? pack = _pack;
    if (pack == null) {
        return;
    }
    pack.Clock += dt;
    List<Vector3> standing = Standing(pack).ToList();
    if (standing.Count > 0) {
        pack.LastSeen = standing.Aggregate(Vector3.Zero, (sum, at) => sum + at) / standing.Count;
    }
    if (pack.Stage != PackStage.Due && pack.Stage != PackStage.Done) {
        bool hush = PackHushesTheLand;
        // While the run lasts no wild spawns enter the world, nor underground.
        _entities.SuppressWildSpawns = hush || _dungeons.Inside != null;
        if (hush) {
            KeepTheLandQuiet(pack, dt, pack.Wolves);
        }
    }
    // Wolves have gone missing from the world during the run: the ones left go home.
    if (pack.Stage > PackStage.Due && pack.Stage < PackStage.Returning && _player.IsAlive
        && PackMissing(pack) > 0) {
        ClearLessonHold();
        // Wolves that are missing from the world and were never counted as fallen are dropped, so
        // only those still present walk home.
        pack.Wolves.RemoveAll(w => !pack.Fallen.Contains(w) && !_entities.Mobs.Contains(w));
        pack.Enter(PackStage.Returning);
    }
    switch (pack.Stage) {
        case PackStage.Due: TickPackDue(pack, dt); break;
        case PackStage.Scene: TickPackScene(pack, dt); break;
        case PackStage.Approach: TickPackApproach(pack, dt); break;
        case PackStage.Gather: TickPackGather(pack, dt); break;
        case PackStage.Leap: TickPackLeap(pack, dt); break;
        case PackStage.Landing: TickPackLanding(pack, dt); break;
        case PackStage.Recoil: TickPackRecoil(pack, dt); break;
        case PackStage.Close: TickPackClose(pack, dt); break;
        case PackStage.Regather: TickPackRegather(pack, dt); break;
        case PackStage.Fight: TickPackFight(pack, dt); break;
        case PackStage.Returning: TickPackReturning(pack, dt); break;
        default: break;
    }
    // The block lesson holds the pack still; otherwise it is kept on its feet.
    if (!LessonHeld) {
        KeepThePackOnItsFeet(pack, dt);
    }
    // Once a wolf is down the scripted run gives way to the open fight.
    if (pack.Down > 0 && pack.Stage is > PackStage.Due and < PackStage.Underground) {
        StartPackFight(pack, together: true);
    }
    WolfPack.CountDown(pack, _quests);
    // The pack is finished at three kills whatever stage it is in.
    if (pack.Down >= 3 && pack.Stage != PackStage.Done) {
        FinishPack(pack);
    }
}

/// <summary>
/// Spawns the pack once the hunt is due and the player is free for the story.
/// </summary>
private void TickPackDue(PackRun pack, float dt) {
    if (pack.Clock < 3f || !FreeForTheStory()) {
        return;
    }
    Den? den = FindStoryDen(pack, dt, WolfPack.DenMetres, PackKind);
    if (den is { } ready) {
        BeginPackScene(pack, ready);
    }
}

/// <summary>
/// Opens the pack's beat at the chosen den.
/// </summary>
private void BeginPackScene(PackRun pack, Den den) {
    // The story's wolves are the only ones about while the beat runs.
    _entities.SuppressWildSpawns = true;
    SweepForStory(pack.Wolves);
    den = SettleDen(den, PackKind);
    // Only as many wolves are spawned as are still owed, 3 less those already down, and at most
    // the den's three spots.
    SpawnPack(pack, den, 3 - pack.Down);
    pack.Den = den;
    (pack.Watching, pack.ComingEye) = WolfPack.Shots(den,
        _player.Position, (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked);
    pack.Howled = false;
    _player.HoldBlock(false);
    pack.Enter(PackStage.Scene);
    Console.WriteLine($"Quest: the wolf pack comes - watching from {WolfPack.FlatMetres(den.Lead, _player.Position):F0} m, "
        + $"{(den.Lead.Y - _player.Position.Y) * 0.5f:F1} m above the player.");
}

/// <summary>
/// The kind the pack is spawned as: the named "wolf" kind, or the built-in wolf.
/// </summary>
private MobKind PackKind => _entities.ResolveNamed("wolf") ?? MobKind.Wolf;

/// <summary>
/// Spawns the pack's wolves on the den's spots - the lead first, then the two escorts -
/// scripted, scaled for the land they stand on, and facing the den's way.
/// </summary>
private void SpawnPack(PackRun pack, Den den, int count) {
    MobKind kind = PackKind;
    var scale = WolfPack.Scales(
        WorldRings.MobScalesAt((int)MathF.Floor(den.Lead.X), (int)MathF.Floor(den.Lead.Z)));
    ReadOnlySpan<Vector3> spots = [den.Lead, den.Left, den.Right];
    float facing = MathF.Atan2(den.Toward.Z, den.Toward.X);
    for (int i = 0; i < count && i < spots.Length; i++) {
        Mob wolf = _entities.SpawnAt(kind,
            SettleFeet(spots[i], kind) + Vector3.UnitY * 0.05f, 1, true,
            scale);
        wolf.Scripted = true;
        wolf.Facing = facing;
        pack.Wolves.Add(wolf);
    }
}

/// <summary>
/// The watching beat: the wolves hold and face the player, then start to close in.
/// </summary>
private void TickPackScene(PackRun pack, float dt) {
    Vector3 player = _player.Position;
    Mob? lead = pack.Lead;
    if (lead == null) {
        pack.Enter(PackStage.Approach); // the lead died before the run could start
        return;
    }
    _facingYaw = MathF.Atan2(lead.Feet.Z - player.Z, lead.Feet.X - player.X);
    if (!pack.Howled && pack.Clock >= 0.35f) {
        pack.Howled = true;
        Sfx.PlayAt("wolf_howl", lead.Position, 1f, 1f);
    }
    for (int i = 0; i < pack.Wolves.Count; i++) {
        Mob wolf = pack.Wolves[i];
        if (!wolf.IsAlive) {
            continue;
        }
        // For the first 2.5 s the wolves hold still and watch; after that the lead heads for the
        // player and the others hold their flanks.
        if (pack.Clock < 2.5f) {
            wolf.Halt();
            wolf.TurnToward(player, dt, 8f);
        } else {
            Vector3 spot = i == 0 ? player : WolfPack.HoldPoint(player, lead.Feet,
                    WolfPack.FlankOf(i), _elapsed);
            wolf.Stalk(_world, spot, V(3.6f), dt);
        }
    }
    if (pack.Clock < 5.2999997f) {
        return;
    }
    pack.Enter(PackStage.Approach);
    Console.WriteLine($"Quest: control back - the lead {WolfPack.FlatMetres(lead.Feet, player):F1} m off.");
}

/// <summary>
/// The chase proper: the lead closes until it is in reach and has a clear line to the player.
/// </summary>
private void TickPackApproach(PackRun pack, float dt) {
    // Someone is hurt or the lead is dead - the run is off and the fight begins.
    if (PackHurt(pack) || pack.Lead is not { IsAlive: true } lead) {
        StartPackFight(pack, together: true);
        return;
    }
    HoldTheOthers(pack, dt);
    Vector3 player = _player.Position;
    float reach = WolfPack.FlatMetres(lead.Feet, player);
    // Under 1.8 m the lead is too close to leap and backs off to 3.2 m first.
    if (reach < 1.8f) {
        lead.Stalk(_world, WolfPack.BackOff(player, lead.Feet, 3.2f), V(2.4f), dt);
        return;
    }
    // In range, on the ground and with a clear line: the lead stops and starts the leap.
    if (reach <= 5.5f && lead.OnGround
        && _player.IsAlive && WolfPack.ClearLine(lead.Position, PlayerEye, IsCameraBlocked)) {
        lead.Halt();
        if (PounceMove.Clip is { } leap) {
            lead.Animation.Start(leap);
        }
        pack.Enter(PackStage.Gather);
        return;
    }
    // After 30 s without a leap the open fight starts anyway.
    if (pack.Clock >= 30f) {
        StartPackFight(pack, together: true);
        return;
    }
    lead.Stalk(_world, player, WolfPack.LeadSpeed(reach, lead.Kind.ChaseSpeed), dt);
}

/// <summary>
/// The lead crouches facing the player until the crouch time, then leaps at the player.
/// </summary>
private void TickPackGather(PackRun pack, float dt) {
    if (PackHurt(pack) || pack.Lead is not { IsAlive: true } lead) {
        StartPackFight(pack, together: true);
        return;
    }
    HoldTheOthers(pack, dt);
    lead.Halt();
    lead.TurnToward(_player.Position, dt, 14f);
    if (pack.Clock < PounceMove.Crouch) {
        return;
    }
    lead.LeapToward(WolfPack.LeapTarget(_player.Position, lead.Feet), PounceMove.Flight);
    pack.Flight = 0f;
    pack.Enter(PackStage.Leap);
}

/// <summary>
/// In the air: the landing is waited for, and the block lesson may hold the pack mid-flight.
/// </summary>
private void TickPackLeap(PackRun pack, float dt) {
    if (pack.Lead is not { IsAlive: true } lead) {
        StartPackFight(pack, together: true);
        return;
    }
    HoldTheOthers(pack, dt);
    pack.Flight += dt;
    // The 0.1 s floor keeps the lead's take-off from counting as a landing.
    if (lead.OnGround && pack.Flight > 0.1f) {
        pack.Enter(PackStage.Landing);
        return;
    }
    if (WolfPack.HoldsForBlock(pack.Flight, PounceMove.Flight) && _player.IsAlive) {
        HoldForPackLesson(pack, Lessons.Block);
    }
}

/// <summary>
/// The bite: if the lead is close enough it bites; otherwise the leap came down short.
/// </summary>
private void TickPackLanding(PackRun pack, float dt) {
    if (pack.Lead is not { IsAlive: true } lead) {
        StartPackFight(pack, together: true);
        return;
    }
    HoldTheOthers(pack, dt);
    pack.Flight += dt;
    // Nothing happens while the player's guard is still settling.
    if (WolfPack.GuardSettling(_player.Blocking, _player.BlockHeldFor)) {
        return;
    }
    Vector3 player = _player.Position;
    bool landed = lead.OnGround && pack.Flight > 0.1f;
    if (WolfPack.Bites(lead.Feet, player, IsleJumpSnap)
        || (landed && WolfPack.Bites(lead.Feet, player, 2.4f))) {
        BiteFromTheLeap(pack, lead);
        return;
    }
    // One second past the flight time, a leap that still hasn't landed is also counted as short.
    if (landed || pack.Flight > PounceMove.Flight + 1f) {
        Console.WriteLine("Quest: the leap came down short - no bite.");
        pack.Enter(PackStage.Recoil);
    }
}
}
