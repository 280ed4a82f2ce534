/*
 * Runs the world boss gunship's end states and the fight's camera. DriveTheGrab pins the ship and
 * frames the grab cutscene; EndTheGrab puts the player on the island; crash, stall, sink and break
 * each end the flight differently. WorldBossCamera places the camera by fight stage, adding only
 * shake in the flight stages and leaving the grab to the cutscene pose. WorldBossKey decides which
 * keys the fight consumes. Strike and HearFar scale effects and volume by distance from the
 * camera. Shared state lives on the WorldBossRun: Grab, Ship, Sinking, BreakAt and Shake.
 */
using System;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private void DropTheStandIn(WorldBossRun run)
    {
        if (run.StandIn is not { } standIn) return;
        // The reference is cleared before dismissing, and the mob is only dismissed if it is still
        // in the list.
        run.StandIn = null;
        if (_entities.Mobs.Contains(standIn)) _entities.Dismiss(standIn);
    }

    private void DriveTheGrab(WorldBossRun run, float dt)
    {
        var fight = run.Fight;
        var arena = run.Arena;
        // The cutscene is created on the first call and reused after that, while its subject is
        // reset to the heart on every call.
        run.Grab ??= OpenCutscene("world boss grab");
        var grab = run.Grab;
        grab.Subject = fight.Heart;
        float clock = fight.StageClock;

        // Until the crash, the player and ship are pinned one scaled unit below the grab plane
        // each frame with zero airspeed, so flight physics cannot move them.
        if (!fight.Crashed && run.Ship is { } ship)
        {
            _player.TeleportTo(fight.GrabPlane - new Vector3(0f, V(1f), 0f));
            ship.Position = _player.Position;
            ship.Facing = fight.GrabFacing;
            ship.Pitch = fight.GrabPitch;
            ship.Bank = fight.GrabBank;
            ship.Airspeed = 0f;
            _player.Facing = fight.GrabFacing;
            _facingYaw = fight.GrabFacing;
        }

        Vector3 heart = fight.Heart;
        var shot = fight.Island(_camera.AspectRatio);
        // For the first 3.7 seconds the shot sits behind and beside the plane, scaled by the
        // square root of Big (at least 1). With Big=4 the size is 2: 32 back, 18 aside and 10 up
        // before V, and FOV is min(70, 74) = 70.
        if (clock < 3.7f)
        {
            float size = MathF.Sqrt(MathF.Max(1f, fight.Big));
            Vector3 toward = heart - fight.GrabPlane;
            toward.Y = 0f;
            // The direction is flattened to the horizontal. If the heart is straight above or
            // below the plane, it falls back to arena.Toward so a zero vector is never normalized.
            toward = toward.LengthSquared() > 0.0001f ? Vector3.Normalize(toward) : arena.Toward;
            // This is toward rotated a quarter turn in the XZ plane.
            var side = new Vector3(-toward.Z, 0f, toward.X);
            Vector3 eye = fight.GrabPlane - toward * V(16f * size) + side * V(9f * size) + new Vector3(0f, V(5f * size), 0f);
            grab.Pose = CameraPose.Looking(eye, Vector3.Lerp(fight.GrabPlane, heart, 0.55f),
                MathF.Min(70f, 62f + 4f * (fight.Big - 1f)));
        }
        else if (!fight.Crashed)
        {
            // After the opening shot, the island eye is raised 3 units and looks at the plane,
            // narrowing the FOV by 4 but never below 66.
            grab.Pose = CameraPose.Looking(shot.Eye + new Vector3(0f, V(3f), 0f), fight.GrabPlane, MathF.Max(66f, shot.Fov - 4f));
        }
        else
        {
            // After the crash, the camera aims halfway between the crash point and the island look
            // point.
            grab.Pose = CameraPose.Looking(shot.Eye, Vector3.Lerp(arena.CrashPoint, shot.Look, 0.5f), shot.Fov);
        }

        if (run.Shake > 0f && grab.Pose is { } pose)
        {
            pose.Eye = pose.Eye + Shake(run.Shake);
            grab.Pose = pose;
        }
    }

    private void EndTheGrab(WorldBossRun run)
    {
        // The cutscene is closed only if it is the one playing, but the reference is dropped
        // either way.
        if (run.Grab != null && _cutscene == run.Grab) run.Grab.Close();
        run.Grab = null;
        _player.TeleportTo(run.Arena.PlayerStart);
        _player.Heal(_player.MaxHealth);
        Caption(run, "ON THE ISLAND", IsleWords);
    }

    private void CrashTheGunship(WorldBossRun run)
    {
        if (run.Ship is { } ship)
        {
            // Records where the wreck appears, with a fixed velocity of 6 scaled units along the
            // arena direction. WantsWreck flags it for spawning.
            run.BreakAt = (ship.DrawnPosition, ship.Facing, ship.Pitch, ship.Bank, Vector3.Normalize(run.Arena.Toward) * V(6f));
            run.WantsWreck = true;
            _vehicles.Eject(_player, false);
            _vehicles.Remove(ship);
            run.Ship = null;
        }
        _player.TeleportTo(run.Arena.PlayerStart);
        Vector3 at = run.Arena.CrashPoint;
        // This is a 40-particle dust puff, and shake starts at full strength.
        _entities.Puff(at, 40, new Vector3(0.45f, 0.38f, 0.30f), 7f, 0.6f, 0.12f, true);
        _entities.SpawnSummonBurst(at, V(3f));
        run.Shake = 1f;
    }

    private void StallTheGunship(WorldBossRun run)
    {
        // The caption shows even when there is no ship.
        Caption(run, "TOO CLOSE", "STALLED - DIVE TO GET YOUR SPEED BACK");
        if (run.Ship is not { } ship) return;
        Vector3 away = _player.Position - run.Fight.Heart;
        // This is the horizontal angle pointing from the heart to the player, away from the boss.
        run.SpinTo = MathF.Atan2(away.Z, away.X);
        run.SpinFor = HowlSpinSeconds;
        ship.Airspeed = 6f;
        // The nose is raised to at least HowlNoseUp, and the stall timer restarts at zero.
        ship.Pitch = MathF.Max(ship.Pitch, HowlNoseUp);
        run.Stalling = true;
        run.StallFor = 0f;
    }

    private void SinkTheGunship(WorldBossRun run)
    {
        if (run.Ship is { } ship)
        {
            _vehicles.Eject(_player, false);
            // The hull is kept as Sinking rather than removed, and its starting height lets SinkIt
            // stop the descent.
            run.Sinking = ship;
            run.SinkingFrom = ship.Position.Y;
            run.Ship = null;
        }
        // This sears the player for one more than their current health.
        _player.Sear(_player.Health + 1f, true);
    }

    private void SinkIt(WorldBossRun run, float dt)
    {
        if (run.Sinking is not { } sinking) return;
        // The hull drops 2 scaled units per second until it is 6 below where it started, about
        // three seconds. Its nose keeps tipping at 0.35 rad/s, bottoming out at -0.5.
        if (run.SinkingFrom - sinking.Position.Y < V(6f))
        {
            Vector3 pos = sinking.Position;
            pos.Y = sinking.Position.Y - V(2f) * dt;
            sinking.Position = pos;
        }
        sinking.Pitch = MathF.Max(-0.5f, sinking.Pitch - dt * 0.35f);
        sinking.Airspeed = 0f;
    }

    private void ClearTheSunk(WorldBossRun run)
    {
        if (run.Sinking is { } sinking) _vehicles.Remove(sinking);
        run.Sinking = null;
    }

    private void BreakTheGunship(WorldBossRun run)
    {
        if (run.Ship is { } ship)
        {
            // Unlike a crash, the wreck keeps the plane's current velocity.
            run.BreakAt = (ship.DrawnPosition, ship.Facing, ship.Pitch, ship.Bank, run.PlaneVelocity);
            run.WantsWreck = true;
            _vehicles.Eject(_player, false);
            _vehicles.Remove(ship);
            run.Ship = null;
        }
        _player.Sear(_player.Health + 1f, true);
    }

    private bool WorldBossKey(Key key)
    {
        // Returns true when the fight consumes the key.
        if (_worldBoss is not { } run) return false;

        // An ally run consumes only H, or E while the orb is waiting.
        if (run.Ally)
            return key is Key.E or Key.H
                && (key == Key.H || run.Fight.Orb == WorldBossFight.OrbState.Waiting);

        if (run.Fight.Stage == FightStage.Victory && run.Fight.Shattered && key == Key.E)
        {
            EndWorldBossFight(true, false);
            return true;
        }
        // Escape only resets the hold timer, and only when skipping is allowed.
        if (key == Key.Escape && WorldBossSkippable(run))
        {
            run.EscapeHeld = 0f;
            return true;
        }
        if (WorldBossGunner && key is Key.B or Key.E or Key.F or Key.H or Key.Q or Key.R or Key.T or Key.V)
            return true;
        // On the isle, E tries the orb; a failed strike shows a climbing hint, and the key is
        // consumed either way.
        if (key == Key.E && run.Fight.Stage == FightStage.Isle && run.Fight.Orb == WorldBossFight.OrbState.Waiting)
        {
            if (!run.Fight.StrikeOrb(CaptainChest)) Told("CLIMB UP TO THE ORB TO STRIKE IT");
            return true;
        }
        return key == Key.H;
    }

    private void WorldBossCamera(float dt)
    {
        if (_worldBoss is not { } run) return;
        // Online runs leave the camera alone until launch.
        if (run.Online && !run.Launched) return;
        var fight = run.Fight;
        var arena = run.Arena;

        if (!run.Arrived)
        {
            // Before arrival the camera sits 8 units behind the plane start along PlaneFacing, 3
            // up, level.
            _camera.Position = fight.PlaneStart
                - new Vector3(MathF.Cos(arena.PlaneFacing), 0f, MathF.Sin(arena.PlaneFacing)) * V(8f)
                + new Vector3(0f, V(3f), 0f);
            _camera.Yaw = arena.PlaneFacing;
            _camera.Pitch = 0f;
            return;
        }

        if (fight.Stage is FightStage.Approach or FightStage.Gunship)
        {
            // These stages are positioned elsewhere, so only half-strength shake is added here.
            if (run.Shake > 0f) _camera.Position += Shake(run.Shake * 0.5f);
            return;
        }
        if (fight.Stage == FightStage.Grab) return;

        var shot = fight.Island(_camera.AspectRatio);
        Vector3 look = shot.Look;
        // While aiming, the camera targets the strike point if the boss is stunned, otherwise the
        // crown. Without aiming, a stun pulls the look 35% toward the strike point.
        if (_player.IsAiming)
            look = fight.StunOpen
                ? fight.StrikePoint + new Vector3(0f, fight.Scaled(1.6f), 0f)
                : fight.Pose.World(fight.CrownLocal);
        else if (fight.StunOpen)
            look = Vector3.Lerp(shot.Look, fight.StrikePoint + new Vector3(0f, fight.Scaled(2f), 0f), 0.35f);

        var pose = CameraPose.Looking(shot.Eye + Shake(run.Shake), look, shot.Fov);
        _camera.Position = pose.Eye;
        _camera.Yaw = pose.Yaw;
        _camera.Pitch = pose.Pitch;
        _camera.ClampPitch();
        _camera.FovDegrees = pose.Fov;
        _storyLens = true;
    }

    private Vector3 Shake(float strength)
    {
        if (strength <= 0f) return Vector3.Zero;
        // Three sines at unrelated rates keep the axes out of step, with a peak offset of 0.35
        // scaled units times strength.
        float t = _elapsed * 47f;
        return new Vector3(MathF.Sin(t * 1.3f), MathF.Sin(t * 1.7f + 1f), MathF.Sin(t * 1.1f + 2f)) * V(0.35f) * strength;
    }

    private void Strike(WorldBossRun run, Vector3 at, ImpactKind kind)
    {
        run.Impacts.Add(new WorldBossImpact { At = at, Kind = kind, Seed = Random.Shared.Next() });

        // The further away a strike lands, the bigger its flash and puff, so it still reads
        // at a distance.
        float dist = Vector3.Distance(_camera.Position, at);
        // Half the distance gives planeUnits. At distance 1000, planeUnits is 500, so reach is 3
        // and speed is 25. The floors hold below about 42 units for reach and 120 for speed.
        float planeUnits = dist / 2f;
        float reach = MathF.Max(0.25f, planeUnits * 0.006f);
        float speed = MathF.Max(6f, planeUnits * 0.05f);
        switch (kind)
        {
            case ImpactKind.Hide:
                _entities.Puff(at, 4, Stone * 0.7f, speed, 1f, reach);
                _entities.Puff(at, 3, Spark, speed * 1.6f, 0.4f, reach * 0.55f); break;
            case ImpactKind.Face:
                _entities.Puff(at, 4, Pale, speed * 1.4f, WorldBossNameUnder, reach * 0.8f);
                _entities.Puff(at, 3, Violet, speed, 0f, reach); break;
            case ImpactKind.Flyer:
                _entities.Puff(at, 4, Spark, speed * 1.8f, 0.4f, reach * 0.6f);
                _entities.Puff(at, 3, new Vector3(0.85f, 0.55f, 1f), speed * 1.3f, 0.2f, reach * 0.7f); break;
        }
    }

    private void HearFar(string name, Vector3 at, float volume, float pitch)
    {
        float dist = Vector3.Distance(_camera.Position, at) / 2f;
        // Volume falls linearly with half the distance. Camera distance 700 gives 350, so the
        // factor is 0.5, with a floor of 0.25 from 525 onward.
        Sfx.Play(name, volume * Math.Clamp(1f - dist / 700f, 0.25f, 1f), pitch);
    }
}
