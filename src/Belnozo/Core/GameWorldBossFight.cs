using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// Put the player's gunship at the fight's start and seat the player in it, clearing away any
    /// gunship a previous attempt left behind.
    /// </summary>
    private void SetTheGunship(WorldBossRun run)
    {
        Vehicle? old = run.Ship;
        if (old != null) // a leftover from a fight left off mid-way
        {
            // The player is put out before the gunship goes, so the seat is never left pointing at
            // a removed vehicle.
            if (ReferenceEquals(_vehicles.Riding, old)) _vehicles.Eject(_player);
            _vehicles.Remove(old);
        }
        float heading = run.Arena.PlaneFacing;
        Vector3 at = run.Fight.PlaneStart;
        _player.TeleportTo(at);
        Vehicle? plane = _vehicles.Place(run.Gunship, at, heading);
        // With no gunship placed, the player stays teleported at the start but unseated, and
        // run.Ship keeps the cleared leftover reference.
        if (plane == null) return;
        _vehicles.Seat(_player, plane);
        _player.FacingFollow = WordPixelMetres;
        plane.Airspeed = 28f;
        plane.Pitch = 0f;
        plane.Throttle = 0.7f;
        run.Ship = plane;
        run.PlaneWas = at;
        // The velocity is seeded along the heading at the same 28 the airspeed is set to, so the
        // first frame's smoothing starts from a moving plane rather than from rest.
        run.PlaneVelocity = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading)) * V(28f);
        _player.Facing = heading;
        _facingYaw = heading;
        _camera.Yaw = heading;
        _camera.Pitch = 0f;
        _steerPitch = 0f;
    }
    // ---- giving the player the good kit, and handing it back
    private KitSnapshot TakeTheKit() => WorldBossKit.Take(_player);

    private void PutOnTheFightKit()
    {
        WorldBossKit kit = WorldBossKit.From(_items);
        kit.PutOn(_player);
        Console.WriteLine($"World boss: kitted out - {string.Join(", ", kit.Armour.Select(a => a.Name))}; " +
                          $"{kit.Sword?.Name ?? "no sword"}, {kit.Musket?.Name ?? "no musket"}; the bar reads " +
                          $"{string.Join(" | ", Enumerable.Range(0, 3).Select(i => _player.Hotbar[i]?.Name ?? "-"))}, the hand holds {_player.Wielded?.Name ?? "nothing"}.");
    }

    private void PutBackTheKit(KitSnapshot kit) => WorldBossKit.PutBack(_player, kit);

    // ---- the end of the fight, the bookkeeping that goes with it
    private void EndWorldBossFight(bool won, bool serverEnded = false)
    {
        WorldBossRun? run = _worldBoss;
        if (run == null) return;
        if (run.Ally) // on another player's fight: leave it the ally's way
        {
            // An ally reports its exit only when the server did not end the fight itself; the
            // host-side teardown below is never run for an ally.
            EndWorldBossAlly(run, tellServer: !serverEnded, won ? "THE FIGHT IS WON" : "YOU LEFT THE FIGHT");
            return;
        }
        // Cleared first, so anything called during the teardown sees no fight running and a second
        // call returns at once.
        _worldBoss = null;
        // An online host reports the end itself, unless the server is the one that ended it.
        if (run.Online && !serverEnded) ReportTheEnd(run);
        DropTheStandIn(run);
        CallOffTheHounds(run);
        ClearTheSunk(run);
        Vehicle? ship = run.Ship;
        if (ship != null)
        {
            if (ReferenceEquals(_vehicles.Riding, ship)) _vehicles.Eject(_player);
            _vehicles.Remove(ship);
        }
        Cutscene? grab = run.Grab; // a fight left off mid-climb leaves the camera's stage open
        if (grab != null && ReferenceEquals(_cutscene, grab)) grab.Close();
        KeepThePillars(run, all: false);
        // The arena comes down: its blocks put back to air, the player's changes forgotten.
        _player.MoveBoost = 1f;
        _player.JumpSnap = 1f;
        // Every isle block goes back to air in one batch, and its override is dropped so the
        // world's own generation shows there again.
        _world.SetBlocks(run.Isle.Select(p => (p.Item1, p.Item2, p.Item3, BlockType.Air)));
        foreach ((int ax, int ay, int az) in run.Isle) _world.ForgetOverride(ax, ay, az);
        run.Wreck?.Dispose();
        PutBackTheKit(run.Kit);
        // Unlock-all is switched back off only when the fight turned it on, that is, when it was
        // off before an online run.
        if (run.Online && !run.UnlockedWas && _player.UnlockedAll) _player.ToggleUnlockAll(); // switch it off again
        // A dead player has to be respawned rather than moved; either way the player ends at the
        // saved return point with full health.
        if (!_player.IsAlive) _player.Respawn(run.ReturnTo);
        else _player.TeleportTo(run.ReturnTo);
        _player.Heal(_player.MaxHealth);
        _camera.Yaw = run.ReturnYaw;
        _camera.Pitch = run.ReturnPitch;
        _facingYaw = run.ReturnYaw;
        _camera.FovDegrees = 70f;
        _day.SetTime(run.TimeWas);
        _entities.ClearMobs();
        // Wild spawns come back only if nothing else still wants them held, the story or a dungeon
        // the player is in.
        if (!StoryHushesTheLand && _dungeons.Inside == null) _entities.SuppressWildSpawns = false;
        PlanAheadOf(run.ReturnTo);
        if (run.SongOn && _music.ScoreLoops) _music.StopScore(2.5f);
        _music.ForgetTheFight(); // the battle theme ended with it; the world's own song comes back
        Told(won ? run.Design.Name.ToUpperInvariant() + " IS BEATEN" : "LEFT THE FIGHT");
        Console.WriteLine($"World boss: {run.Design.Name}'s fight {(won ? "won" : "left")} - the arena taken down, the captain home; " +
                          RoundsLine(run.Fight) + ".");
    }

    private static string RoundsLine(WorldBossFight fight) =>
        $"rounds {fight.RoundsFired} fired: {fight.RoundsOnWeak} on a weak point, {fight.RoundsOnFlyer} on a flyer, {fight.RoundsOnBody} on its hide, {fight.RoundsExpired} spent " +
        $"({fight.HitRate * 100f:F0} per cent hit); the hull lost {fight.HullToBeams:F0} to beams, " +
        $"{fight.HullToThrown:F0} to thrown, {fight.HullToBolts:F0} to bolts, {fight.HullToRams:F0} to rams";

    // ---- the fight, every frame
    private void TickWorldBossFight(float dt)
    {
        WorldBossRun? run = _worldBoss;
        if (run == null) return;
        if (run.Ally) { TickWorldBossAlly(run, dt); return; }
        // An online host waits for the launch; until then no timers, sounds or fight state
        // advance.
        if (run.Online && !run.Launched) return; // not launched yet
        WorldBossFight fight = run.Fight;
        WorldBossArena arena = run.Arena;
        // Set every frame, since other code may switch wild spawns back on mid-fight.
        _entities.SuppressWildSpawns = true;
        run.CaptionFor = MathF.Max(0f, run.CaptionFor - dt);
        bool nose = run.Arrived && fight.Stage == FightStage.Sky && _vehicles.Riding is { Kind: VehicleKind.Plane } && _player.IsAlive;
        bool keysHold = nose && _mouseCaptured && _screen == default && !ModalOpen;
        (bool noseLeft, bool noseRight) = nose ? WorldBossSwingProbe : (false, false);
        run.NoseSwing = SwingTheNose(run.NoseSwing,
            (keysHold && _keyboard.IsKeyPressed(Key.A)) || noseLeft,
            (keysHold && _keyboard.IsKeyPressed(Key.D)) || noseRight, dt);
        run.Shake = MathF.Max(0f, run.Shake - dt * 1.8f);
        run.HitSoundIn -= dt;
        run.PingSoundIn -= dt;
        run.ScorchSoundIn -= dt;
        run.MuzzleFlash = MathF.Max(0f, run.MuzzleFlash - dt);
        run.OrbFlash = MathF.Max(0f, run.OrbFlash - dt);
        // Walked backwards so RemoveAt does not shift entries not yet visited; the impact is a
        // value type, so the aged copy is written back.
        for (int i = run.Impacts.Count - 1; i >= 0; i--)
        {
            WorldBossImpact pop = run.Impacts[i]; pop.Age += dt;
            if (pop.Age >= 0.22f) run.Impacts.RemoveAt(i); else run.Impacts[i] = pop;
        }
        if (!run.Arrived) // waiting for the arena and the air around the gunship to load
        {
            run.Arriving += dt;
            HoldTheGunship(run);
            Vector3 plane = fight.PlaneStart;
            bool ready = _world.IsLoaded((int)arena.Middle.X, arena.DeckTop, (int)arena.Middle.Z) && _world.IsLoaded((int)plane.X, (int)plane.Y, (int)plane.Z);
            // The fight starts once both the arena middle and the gunship's start are loaded, or
            // after the settle timeout even if they are not.
            if (ready || run.Arriving > SkippedSettleSeconds)
            {
                run.Arrived = true;
                StartTheSong(run);
                Console.WriteLine($"World boss: arrived after {run.Arriving:F1} s{(ready ? "" : " (the ground not all there)")}.");
            }
            return;
        }
        // A negative Lost means no loss is playing, so the black fades out over 1.4 s.
        if (run.Lost < 0f) run.Black = MathF.Max(0f, run.Black - dt / 1.4f);
        NameTheFight(run);
        SkyFrame sky = SkyFrame.None;
        IsleFrame isle = IsleFrame.None;
        run.Sight = null;
        if (fight.Stage == FightStage.Sky && _vehicles.Riding is { Kind: VehicleKind.Plane } pilotedPlane && _player.IsAlive)
        {
            if (run.Stalling) run.StallFor += dt; // for the stall's own five seconds
            if (run.SpinFor > 0f) // turning round for the next pass
            {
                run.SpinFor -= dt;
                _camera.Yaw = WorldBossMath.TurnToward(_camera.Yaw, run.SpinTo, dt * HowlSpinRate);
                _player.Facing = WorldBossMath.TurnToward(_player.Facing, run.SpinTo, dt * HowlSpinRate);
                run.NoseSwing = 0f; // the nose let go for the turn
            }
            Vector3 plane = _player.Position + new Vector3(0f, V(1f), 0f); // the cockpit's height
            // The velocity is eased toward the frame's measured motion; at dt 0.016 the blend is
            // 0.16, and from dt 0.1 on it jumps straight to the measured value.
            if (dt > 0f) run.PlaneVelocity = Vector3.Lerp(run.PlaneVelocity, (plane - run.PlaneWas) / dt, MathF.Min(1f, dt * 10f));
            run.PlaneWas = plane;
            float cosP = MathF.Cos(pilotedPlane.Pitch);
            float gunYaw = GunYaw(pilotedPlane.Facing, _camera.Yaw);
            // Both offsets are wrapped into minus pi to pi, so a heading of 350 degrees against a
            // view of 10 reads as minus 20, not 340.
            run.NoseOff = MathF.IEEERemainder(pilotedPlane.Facing - _camera.Yaw, 2f * MathF.PI);
            run.GunsOff = MathF.IEEERemainder(gunYaw - _camera.Yaw, 2f * MathF.PI);
            Vector3 aim = new(MathF.Cos(gunYaw) * cosP, MathF.Sin(pilotedPlane.Pitch), MathF.Sin(gunYaw) * cosP);
            bool fire = (_mouseCaptured && _screen == default && !ModalOpen && _mouse.IsButtonPressed(MouseButton.Left)) || WorldBossAutoFire;
            (Vector3 left, Vector3 right) = Muzzles(run, pilotedPlane);
            Vector3 sightedOn = AimPoint(run, plane, aim, (left + right) * 0.5f);
            // The sight shares the rounds' aim point, so the crosshair never disagrees with where
            // shots land.
            run.Sight = sightedOn; // the same point the rounds fly at
            sky = new SkyFrame(plane, run.PlaneVelocity, aim, fire, sightedOn, left, right, true);
            bool inWater = _player.Submersion > 0.15f;
            if (inWater || _player.OnGround || _player.Walled)
                fight.GroundThePlane(plane, inWater);
        }
        else if (fight.Stage is FightStage.Isle or FightStage.IsleLost)
            isle = new IsleFrame(_player.Position, _player.OnGround, _player.IsAlive, HoundsUp(run));
        if (run.Online) fight.SetParty(WorldBossPlayers(run));
        fight.Tick(dt, sky, isle);
        if (fight.Drag is { } drag)
        {
            _player.Drift(_world, drag * dt);
            if (fight.DragHeading is { } turn) _camera.Yaw = WorldBossMath.TurnToward(_camera.Yaw, turn, dt * 1.6f);
        }
        if (fight.PlayerHit > 0f && _player.IsAlive)
        {
            _player.Sear(_player.MaxHealth * fight.PlayerHit, true);
            _player.Sting(0.9f);
            _player.Hurl(fight.PlayerThrow);
            Sfx.PlayVaried("player_hurt", GravesLookAside);
            Sfx.PlayVaried("hit_hard", 0.8f);
            run.Shake = MathF.Max(run.Shake, GrabBegins);
        }
        else if (fight.PlayerThrow != Vector3.Zero && _player.IsAlive) _player.Hurl(fight.PlayerThrow);
        if (fight.PlayerDrag != Vector3.Zero && _player.IsAlive) _player.Drift(_world, fight.PlayerDrag * dt);
        KeepTheStandIn(run);
        foreach (FightEvent ev in fight.Events) HearAndSee(run, ev);
        HumTheBeams(run);
        run.WhistleIn = MathF.Max(0f, run.WhistleIn - dt);
        run.RumbleIn = MathF.Max(0f, run.RumbleIn - dt);
        if (run.Online) GatherForTheAllies(run);
        // Events are cleared only after sounds, effects and the allies' gathering have all read
        // them.
        fight.ClearEvents();
        TickTheClimb(run, dt);
        if (run.Online) ReportTheFight(run);
        if (run.Online) TellTheAllies(run, dt);
        switch (fight.Stage)
        {
            case FightStage.Sky: SmokeTheHull(run, dt); break;
            case FightStage.Grab: DriveTheGrab(run, dt); break;
            case FightStage.Isle:
                if (run.Grab != null) EndTheGrab(run); // a climb left running
                if (!_player.IsAlive) fight.LoseIsle();
                break;
            case FightStage.Victory: // a while after the win, the fight takes itself down and the player goes home
                run.VictoryFor += dt;
                if (run.VictoryFor > 45f) EndWorldBossFight(won: true);
                break;
        }
        if (fight.Stage is FightStage.SkyLost or FightStage.IsleLost) // down: fade to black, then the fight begins again
        {
            // Lost starts from zero on the first lost frame; black begins after 2.2 s, is full 0.6
            // s later, and the restart comes at 3 s.
            if (run.Lost < 0f) run.Lost = 0f;
            run.Lost += dt;
            if (run.Lost > 2.2f) run.Black = MathF.Min(1f, run.Black + dt / 0.6f);
            if (run.Lost > 3f) BeginAgain(run);
        }
        SinkIt(run, dt);
        TickShards(run, dt);
        if (run.Wreck is { Broken: true } wreck)
            wreck.Step(dt, (x, z) => WreckGround(arena, x, z), -10000f);
    }

    /// <summary>The lost phase begun again: the sky with a fresh gunship, or the island from the
    /// platform, the player healed and given the fight's kit again.</summary>
    private void BeginAgain(WorldBossRun run)
    {
        WorldBossFight fight = run.Fight;
        // Back to minus one so the fade-in branch runs and the next loss starts its timer from
        // zero.
        run.Lost = -1f;
        Console.WriteLine($"World boss: lost at {fight.Stage} - {RoundsLine(fight)}.");
        DropTheStandIn(run);
        CallOffTheHounds(run);
        ClearTheSunk(run);
        run.Wreck?.Dispose();
        run.Wreck = null;
        run.BreakAt = null;
        if (fight.Stage == FightStage.SkyLost)
        {
            fight.RestartSky();
            if (!_player.IsAlive) _player.Respawn(fight.PlaneStart);
            StandTheKitBack("the world boss", run.FightKit);
            _player.Heal(_player.MaxHealth);
            SetTheGunship(run);
            Caption(run, "AGAIN", "BREAK ITS GLOWING FACES WITH THE GATLINGS");
        }
        else // the island lost - back to the platform
        {
            fight.RestartIsle();
            if (!_player.IsAlive) _player.Respawn(run.Arena.PlayerStart);
            else _player.TeleportTo(run.Arena.PlayerStart);
            StandTheKitBack("the world boss", run.FightKit);
            _player.Heal(_player.MaxHealth);
            Caption(run, "AGAIN", IsleWords);
        }
        _respawnTimer = 0f;
        // By now the restart has changed the stage, so this reads the new stage.
        Console.WriteLine($"World boss: the {(fight.Stage == FightStage.Sky ? "air" : "island")} begun again.");
    }

    /// <summary>Hold the player and the gunship at the gunship's start - speed set, wings level - while
    /// the arena loads.</summary>
    private void HoldTheGunship(WorldBossRun run)
    {
        _player.TeleportTo(run.Fight.PlaneStart);
        if (run.Ship is { } hold)
        {
            hold.Airspeed = 28f;
            hold.Pitch = 0f;
            hold.Position = run.Fight.PlaneStart;
        }
    }

    /// <summary>One frame of the gunship's nose: turning left or right swings it that way, up to its
    /// limit a side; with neither or both held it eases back to centre.</summary>
    internal static float SwingTheNose(float swing, bool left, bool right, float dt)
    {
        // Holding both keys cancels out, and the nose eases back to centre as it does with neither
        // held.
        float want = left == right ? 0f : right ? NoseSwingMost : -NoseSwingMost; // a turn to the right swings the nose right; a turn to the left, left
        float step = NoseSwingRate * dt;
        // The last step snaps exactly onto the target instead of overshooting it and oscillating
        // around it.
        float next = MathF.Abs(want - swing) <= step ? want : swing + MathF.Sign(want - swing) * step;
        return Math.Clamp(next, -NoseSwingMost, NoseSwingMost);
    }

    /// <summary>Where the guns look: the view, pulled toward the nose's own heading by as much of its
    /// offset as the swing limit allows.</summary>
    internal static float GunYaw(float noseYaw, float viewYaw) =>
        viewYaw + Math.Clamp(MathF.IEEERemainder(noseYaw - viewYaw, 2f * MathF.PI), -NoseSwingMost, NoseSwingMost);

    /// <summary>How far the gunship's nose is swung right now: the keys' swing in the sky phase, and
    /// nothing otherwise.</summary>
    private float WorldBossNoseSwing =>
        _worldBoss is { Arrived: true, Fight.Stage: FightStage.Sky } run ? run.NoseSwing : 0f;

    /// <summary>Keep the gunship flying through the fight: its bank follows the nose's swing, and its
    /// airspeed has a floor - except while a stall plays out.</summary>
    private void WorldBossFlies(Vehicle aboard)
    {
        WorldBossRun? run = _worldBoss;
        if (run == null || aboard.Kind != VehicleKind.Plane) return;
        _player.FacingFollow = WordPixelMetres; // the nose is off the heading while the guns lead
        // The bank follows the swing, to at most 0.22 at full swing, and only in the sky phase
        // after arrival.
        aboard.BankTrim = run.Arrived && run.Fight.Stage == FightStage.Sky ? run.NoseSwing / NoseSwingMost * 0.22f : 0f;
        if (!run.Arrived || run.Fight.Stage != FightStage.Sky) aboard.Airspeed = MathF.Max(aboard.Airspeed, SceneSeconds);
        else
        {
            if (run.Stalling)
            {
                // A stall holds until the plane is unstalled and back to 17 airspeed, or until
                // five seconds have passed, whichever comes first; only then does the airspeed
                // floor apply again.
                if (!(!aboard.Stalled && aboard.Airspeed >= 17f) && run.StallFor < 5f) return;
                run.Stalling = false;
            }
            aboard.Airspeed = MathF.Max(aboard.Airspeed, SceneSeconds);
        }
    }

    /// <summary>Where the next round means to go: <see cref="WorldBossFight.AimPoint"/> for this run's fight.</summary>
    private static Vector3 AimPoint(WorldBossRun run, Vector3 plane, Vector3 nose, Vector3 muzzles) =>
        run.Fight.AimPoint(plane, nose, muzzles);

    /// <summary>Where a round leaves the gunship - the gunship's muzzle marks carried onto the plane as it
    /// flies, either side of the nose line - else off the player's own position.</summary>
    private (Vector3 Left, Vector3 Right) Muzzles(WorldBossRun run, Vehicle plane)
    {
        VehicleRig? rig = _scene?.VehicleRigFor(plane.Machine);
        // The rig's muzzle marks are used only when a rig exists and both marks are defined;
        // otherwise the muzzles fall back to fixed offsets around the player.
        if (rig != null && WorldBossSeeds.GunMuzzles.Length >= 2)
        {
            (int lx, int ly, int lz) = WorldBossSeeds.GunMuzzles[0];
            (int rx, int ry, int rz) = WorldBossSeeds.GunMuzzles[1];
            return (rig.WorldPoint(new Vector3(lx, ly, lz), plane.DrawnPosition, plane.Facing, plane.Pitch, plane.Bank),
                    rig.WorldPoint(new Vector3(rx, ry, rz), plane.DrawnPosition, plane.Facing, plane.Pitch, plane.Bank));
        }
        Vector3 forward = new(MathF.Cos(plane.Facing), 0f, MathF.Sin(plane.Facing));
        Vector3 side = new(-forward.Z, 0f, forward.X);
        Vector3 mid = _player.Position + forward * V(3f) + new Vector3(0f, V(1.2f), 0f);
        return (mid - side * V(1.8f), mid + side * V(1.8f));
    }

    // ---- the wreck, and everything on it that comes loose
    /// <summary>The hull tells how badly it's hurt: once over a third of it is gone, smoke off the engine
    /// mark, thicker and darker past seventy per cent, with fire in it past sixty.</summary>
    private void SmokeTheHull(WorldBossRun run, float dt)
    {
        Vehicle? ship = run.Ship;
        if (ship == null) return;
        // The hull maximum is floored at 1, so a zero maximum cannot divide by zero; at 40 of 100
        // hull, hurt is 0.6.
        float hurt = 1f - run.Fight.Hull / MathF.Max(1f, run.Fight.HullMax);
        if (hurt < 0.35f) return;
        run.SmokeIn -= dt;
        if (run.SmokeIn > 0f) return;
        run.SmokeIn = hurt > 0.7f ? 0.05f : SharkDiveShare;
        Vector3 from;
        VehicleRig? rig = _scene?.VehicleRigFor(ship.Machine);
        from = rig != null ? rig.WorldPoint(new Vector3(ship.Machine.VentX, ship.Machine.VentY, ship.Machine.VentZ), ship.DrawnPosition, ship.Facing, ship.Pitch, ship.Bank) : _player.Position;
        float blackness = hurt > 0.7f ? SharkDiveShare : WorldBossNameUnder;
        _entities.SpawnSmoke(from, -run.PlaneVelocity * 0.02f, 0.8f + hurt, new Vector3(blackness), hurt > 0.7f ? 4 : 2);
        if (hurt > 0.6f) _entities.Puff(from, 2, new Vector3(1f, 0.55f, 0.15f), 2f, -0.2f, SharkDiveShare, false); // a little fire in the smoke
    }

    /// <summary>The height of the arena floor at a point - off the platform, far below, so the shards
    /// fall past it.</summary>
    private static float WreckGround(WorldBossArena arena, float x, float z)
    {
        // Anything beyond 95 per cent of the radius gets a floor far below, so shards slide off
        // the platform's edge and fall.
        if (WorldBossMath.Flat(new Vector3(x, 0f, z), arena.Middle) >= arena.Radius * 0.95f) return -10000f;
        return arena.Floor;
    }

}
