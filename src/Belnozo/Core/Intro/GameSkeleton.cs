/*
 * Runs a scripted skeleton encounter as a chain of stages stored in a SkeletonRun. The stages are
 * an opening scene, an approach that tries to trigger a leap, the leap, an optional held dodge
 * lesson ending in a back flip, a slam check, and then an open fight. Each Tick method reads
 * run.Clock and run.Bones and advances with run.Enter. A missing, dead or wrong-state skeleton
 * usually falls through to StartSkeletonFight, which ends scripting and hands out the defeat
 * quest. A lost skeleton can respawn at a den near its last seen spot.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    Mob SpawnSkeleton(Vector3 feet, Vector3 toward)
    {
        var kind = SkeletonKind;
        // Feet are settled before the scale lookup so the scales come from the column the skeleton
        // actually stands in.
        feet = SettleFeet(feet, kind);
        var scales = WorldRings.MobScalesAt((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Z));
        // Lifted 0.05 above the feet; Scripted stays true until StartSkeletonFight clears it.
        var skeleton = _entities.SpawnAt(kind, feet + Vector3.UnitY * 0.05f, persistent: true,
            scales: SkeletonFight.Scales(scales));
        skeleton.Scripted = true;
        // Yaw is measured from +X toward +Z, so toward (0,0,1) gives π/2.
        skeleton.Facing = MathF.Atan2(toward.Z, toward.X);
        return skeleton;
    }

    void TickSkeletonScene(SkeletonRun run, float dt)
    {
        var player = _player.Position;
        var bones = run.Bones;
        // With no skeleton the scene jumps to Approach, which then starts the fight at once
        // because bones is null.
        if (bones is null) { run.Enter(SkeletonStage.Approach); return; }
        _facingYaw = MathF.Atan2(bones.Feet.Z - player.Z, bones.Feet.X - player.X);

        // The Rattled flag keeps the voice from replaying on every tick after 0.35 s.
        if (!run.Rattled && run.Clock >= 0.35f)
        {
            run.Rattled = true;
            Audio.Sfx.PlayAt(bones.Kind.Voice, bones.Position);
        }
        // Until 2.5 s the skeleton stands and turns toward the player; it then walks at 2.2 m'
        // worth of voxels until control returns at 5.3 s.
        if (run.Clock < 2.5f) { bones.Halt(); bones.TurnToward(player, dt, 8f); }
        else bones.Stalk(_world, player, WorldScale.ToVoxels(2.2f), dt);

        if (run.Clock < 5.3f) return;
        run.Enter(SkeletonStage.Approach);
        Console.WriteLine($"Quest: control back - the skeleton {WolfPack.FlatMetres(bones.Feet, player):F1} m off.");
    }

    void TickSkeletonApproach(SkeletonRun run, float dt)
    {
        var bones = run.Bones;
        // Any damage to the skeleton skips the scripted leap and starts the fight.
        if (bones is null || !bones.IsAlive || bones.Health < bones.MaxHealth) { StartSkeletonFight(run); return; }
        var player = _player.Position;
        var dist = WolfPack.FlatMetres(bones.Feet, player);

        // Within 3 m it backs off toward a point 4.5 m from the player, which restores room for a
        // leap.
        if (dist < 3f) { bones.Stalk(_world, WolfPack.BackOff(player, bones.Feet, 4.5f), WorldScale.ToVoxels(2.2f), dt); return; }

        // TryStart is checked last, so the leap only starts once range, footing, the player being
        // alive and a clear sight line all pass.
        if (dist <= 7f
            && bones.OnGround && _player.IsAlive
            && WolfPack.ClearLine(bones.Position, PlayerEye, IsCameraBlocked)
            && SpecialMoves.TryStart(bones, Items.MobSpecialAttack.Leap, _player))
        {
            bones.Halt();
            run.Enter(SkeletonStage.Leap);
            Console.WriteLine($"Quest: the skeleton leaps from {dist:F1} m.");
            return;
        }

        // After 30 s with no leap, the approach gives up and the fight starts.
        if (run.Clock >= 30f) { StartSkeletonFight(run); return; }
        bones.Stalk(_world, player, WolfPack.LeadSpeed(dist, bones.Kind.ChaseSpeed), dt);
    }

    void TickSkeletonLeap(SkeletonRun run)
    {
        var bones = run.Bones;
        if (bones is null || !bones.IsAlive
            || bones.Animation.Clip is not { Move: MoveKind.Leap } clip
            || SkeletonFight.Moments(clip) is not { } moments)
        { StartSkeletonFight(run); return; }

        var elapsed = bones.Animation.Elapsed;
        if (elapsed < moments.Takeoff) bones.Halt();

        // The dodge lesson pauses the leap only while the skeleton is airborne at the point
        // HoldsForDodge picks, and only if the player can flip.
        if (SkeletonFight.HoldsForDodge(elapsed, moments.Slam, !bones.OnGround) && _player.CanFlipOnCue)
        { HoldForDodge(run, bones); return; }

        if (elapsed >= moments.Slam)
        {
            // Run.Tries counts leaps that reached the slam without a dodge hold; the third such
            // leap starts the fight.
            run.Tries++;
            if (run.Tries >= 3) StartSkeletonFight(run);
            else run.Enter(SkeletonStage.Approach);
        }
    }

    void HoldForDodge(SkeletonRun run, Mob bones)
    {
        run.Enter(SkeletonStage.DodgeLesson);
        HoldForLesson(Lessons.Dodge, bones.Position, () => FlipOutFromUnder(run));
        Console.WriteLine("Quest: held for DODGE - the skeleton " +
                          $"{WolfPack.FlatMetres(bones.Feet, _player.Position):F1} m off " +
                          $"and {(bones.Feet.Y - _player.Position.Y) * 0.5f:F1} m up.");
    }

    /// <summary>The back flip.</summary>
    void FlipOutFromUnder(SkeletonRun run)
    {
        // The stored health is the baseline for the slam check; Judged is reset so that check runs
        // once.
        run.HealthAtDodge = _player.Health;
        run.Judged = false;
        run.Taught = true;
        var flipped = _player.TryDodge(SkeletonFight.BackFlip(_facingYaw), _facingYaw, taught: true);
        run.Enter(SkeletonStage.Slam);
        Console.WriteLine($"Quest: the back flip - {(flipped ? "taken" : "refused")}.");
    }

    void TickSkeletonSlam(SkeletonRun run)
    {
        var bones = run.Bones;
        if (bones is null || !bones.IsAlive) { StartSkeletonFight(run); return; }
        if (bones.OnGround) bones.Halt();

        // The slam counts as underway once the strike time has passed, or if the clip or its
        // timings are missing.
        var underway = bones.Animation.Clip is not { Move: MoveKind.Leap } clip
                       || SkeletonFight.Moments(clip) is not (_, var strike) || bones.Animation.Elapsed >= strike;
        if (!underway) return;

        if (!run.Judged)
        {
            run.Judged = true;
            // A 0.01 tolerance applies; for example, dodging at 20 and reading 19.995 afterwards
            // still counts as dodged.
            var safe = _player.Health >= run.HealthAtDodge - 0.01f;
            if (safe) _entities.AddText(_player.Position + Vector3.UnitY * Player.Height, "DODGED", new Vector4(0.78f, 0.9f, 1f, 1f));
            Console.WriteLine($"Quest: the slam comes down - {(safe ? "dodged" : "it caught the player")}.");
        }
        // The fight waits until the leap animation finishes playing.
        if (bones.Animation.Clip is { Move: MoveKind.Leap } && bones.Animation.IsPlaying) return;
        StartSkeletonFight(run);
    }

    void StartSkeletonFight(SkeletonRun run)
    {
        ClearLessonHold();
        var bones = run.Bones;
        if (bones is not null) { bones.Scripted = false; if (bones.IsAlive) bones.Alert(); }
        run.Enter(SkeletonStage.Fight);
        // The quest is only given here when it is the next one, so a repeat call does not give it
        // twice.
        if (_quests.Next?.Id == Quests.DefeatTheSkeletonId) _quests.Give();
        Console.WriteLine("Quest: the skeleton's fight is on.");
    }

    void TickSkeletonReturning(SkeletonRun run, float dt)
    {
        // Respawn waits 2.5 s, a free story state, the player near LastSeen, and a found den.
        if (run.Clock < 2.5f || !FreeForTheStory()) return;
        if (!WolfPack.Near(WolfPack.Nearness.WhileLastSeen, [], run.LastSeen, _player.Position)) return;
        if (FindStoryDen(run, dt, WolfPack.ReturnMetres, SkeletonKind) is not { } den) return;

        run.Bones = SpawnSkeleton(den.Lead, den.Toward);
        Audio.Sfx.PlayAt(run.Bones.Kind.Voice, run.Bones.Position, 0.9f);
        Console.WriteLine($"Quest: the skeleton back, {WolfPack.FlatMetres(den.Lead, _player.Position):F0} m off{(run.Taught ? "" : ", its lesson still to come")}.");
        // A skeleton that already taught the dodge goes straight to the fight.
        if (run.Taught) StartSkeletonFight(run);
        else run.Enter(SkeletonStage.Approach);
    }

    void FinishSkeleton(SkeletonRun run)
    {
        run.Enter(SkeletonStage.Done);
        ClearLessonHold();
        if (_quests.Next?.Id == Quests.DefeatTheSkeletonId) _quests.Give();
        _quests.Complete("defeat_the_skeleton", holdNext: true);
        // Wild spawns are switched back on only outside a dungeon.
        if (_dungeons.Inside is null) _entities.SuppressWildSpawns = false;
        QueueMeal();
    }

    void RestoreSkeleton()
    {
        _skeleton = SkeletonFight.Restored(_quests);
        // LastSeen becomes the wreck chest position, or null when there is no chest.
        if (_skeleton is not null) _skeleton.LastSeen = _wreckChest?.Position;
    }
}
