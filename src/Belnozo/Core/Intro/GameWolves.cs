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

/// <summary>The wolf pack of SHIPWRECKED: queued, ticked, its cutscene, and its approach and leap up
/// to the landing of the bite.</summary>
public sealed partial class Game
{
/// <summary>The leap clip and its crouch and flight times, looked up once.</summary>
private (AnimationClip Clip, float Crouch, float Flight) PounceMove =>
    _pounce ??= WolfPack.Pounce(AnimationLibrary.TryGet("leap-mob"));

/// <summary>Whether the pack keeps the land quiet: above ground, during a run, near the pack.</summary>
private bool PackHushesTheLand => _dungeons.Inside == null && _pack is { } pack
    && pack.Stage is not (PackStage.Due or PackStage.Done)
    && WolfPack.Near(pack.Stage, Standing(pack), pack.LastSeen, _player.Position);

private static IEnumerable<Vector3> Standing(PackRun pack) =>
    pack.Wolves.Where(w => w.IsAlive && !pack.Fallen.Contains(w)).Select(w => w.Feet);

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
