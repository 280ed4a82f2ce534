/*
 * Test probes and an automated pilot for the world boss fight, driven by BW_WORLDBOSS environment
 * variables. TickWorldBossProbe can start a fight once from the main menu. After the run arrives
 * it applies a one-time stage skip and any camera, orb, win, death and song probes, then advances
 * _worldBossShotClock. That clock sets when CaptureWorldBossShot saves frames, which ends by
 * closing the window, and it drives the swing cycle. PilotLine and PilotTheAlly read and steer the
 * player on _pilotClock, and BeginDrive starts the farm road journey with its lead pace fitted to
 * the road.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.Entities;
using Belnozo.Online;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Builds one invariant-culture status line. Distances are divided by 2 because the line
    /// reports them in metres. Mobs are grouped by name plus "(unseen)" and "(server's)" tags, so
    /// "3 Hound" and "1 Hound (unseen)" are counted apart.
    /// </summary>
    private string PilotLine(WorldBossRun run)
    {
        var f = run.Fight;
        var feet = _player.Position;
        // Height of the feet above the arena floor. For example, feet at Y 14 over a floor at 10
        // gives 2.0 m.
        float over = (feet.Y - run.Arena.Floor) / 2f;
        float off = Belnozo.Core.WorldBoss.WorldBossMath.Flat(feet, run.Arena.Middle) / 2f;
        string me = run.Ally ? "ally" : "captain";
        string others = string.Join("; ", _remotes.All.Select(r =>
            $"{r.Name} {(r.Visible ? "drawn" : "unseen")} {Vector3.Distance(r.Feet, feet) / 2f:F0} m off, on screen at {OnScreen(r.Feet)}"));
        // The drawing flag is true only when the player is alive and none of the menu-vista,
        // screenshot, scenery-recording or story-alone states holds.
        string view = others + $"; the body of this game on screen at {OnScreen(feet)}, the camera {_camera.Position.X:F0},{_camera.Position.Y:F0},{_camera.Position.Z:F0}, drawing the player {_player.IsAlive && !_menuVista && !_screenshotPending && !RecordingScenery && !_storyAlone}";
        string things = string.Join(", ",
            _entities.Mobs.Where(m => m.IsAlive).GroupBy(m =>
                m.Kind.Name + (m.Unseen ? " (unseen)" : "") + (m.IsPuppet ? " (server's)" : ""))
                .Select(g => $"{g.Count()} {g.Key}"));
        // An ally reports the boss frames it has heard and their age, or -1 s with no session. A
        // captain reports its party, its hounds cap and the frames it has sent.
        string part = run.Ally
            ? $"tellings {_online?.BossFramesHeard ?? 0} (newest {(_online != null ? _online.ClockNow - _online.BossFrameAt : -1):F2} s ago)"
            : $"party {f.Party}, hounds cap {f.HoundsCap}, sent {_online?.BossFramesSent ?? 0}";
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"PILOT {me}: {_pilotClock:F0} s - stage {f.Stage}, move {f.Move}, wave {f.Wave}, orb {f.Orb}, stun {(f.StunOpen ? f.StunLeft.ToString("F1") : "-")}, pillars {f.Pillars.Count}, " +
            $"boss health {f.Health:F0}/{f.MaxHealth:F0}, {part}; body {over:F1} m over the deck, {off:F0} m from its middle, health {_player.Health:F0}/{_player.MaxHealth:F0}, alive {_player.IsAlive}, " +
            $"mouse captured {_mouseCaptured}, screen {_screen}, black {run.Black:F2}; others [{view}]; creatures [{things}]");
    }

    // The ally answers the world boss invitation once, IsleJumpSnap seconds after it shows,
    // however many Tick beats carry it.
    private void AnswerTheIslandsInvitation(Belnozo.Online.OnlineSession session, float dt)
    {
        var invite = session.Party.InviteAt(session.ClockNow);
        // Any invite that is not for the world boss resets both fields. The next world boss invite
        // then starts a fresh countdown.
        if (invite is not { Quest: "worldboss" }) { _pilotAnswerIn = -1f; _pilotAnswered = false; return; }
        if (_pilotAnswered) return;
        if (_pilotAnswerIn < 0f)
        {
            // The first tick that sees the invite only arms the countdown. Ticks after it subtract
            // dt until the delay is spent.
            _pilotAnswerIn = IsleJumpSnap;
            System.Console.WriteLine($"PILOT ally: the island's invitation is up ({invite.Value.Host}, '{invite.Value.Title}') - JOIN in 1.5 s.");
            return;
        }
        _pilotAnswerIn -= dt;
        if (_pilotAnswerIn > 0f) return;
        // Marked before the command is sent, so later ticks return early and Accept goes out once
        // per invite.
        _pilotAnswered = true;
        session.PartyCommand(Belnozo.Online.GqCommandKind.Accept, 0);
        System.Console.WriteLine("PILOT ally: JOIN pressed.");
    }

    // The ally's held keys: while the stun is open it closes on the weak point and fires at it;
    // otherwise it walks a repeating pattern of moves.
    private void PilotTheAlly(WorldBossRun run, float dt, Belnozo.Core.StoryBot.BotKeyboard keys, Belnozo.Core.StoryBot.BotMouse mouse)
    {
        var f = run.Fight;
        var arena = run.Arena;
        float c = _pilotClock;
        // The reach from the middle widens from 0.6 to 0.86 of the radius while the stun is open.
        // This lets the pilot follow the weak point further out.
        bool near = Belnozo.Core.WorldBoss.WorldBossMath.Flat(_player.Position, arena.Middle) < arena.Radius * (f.StunOpen ? 0.86f : 0.6f);
        bool w = false, s = false, a = false, d = false, space = false, fire = false;

        if (f.StunOpen)
        {
            // Counts how long the current stun has lasted. The else branch clears it whenever the
            // stun is closed.
            _pilotStunFor += dt;

            // The hunt: the weak point, every tick, rolling with the hull - it moves, and a
            // stale reading is how it gets struck through where it was.
            var strike = f.StrikePoint - _player.Position;
            var flatFacing = new System.Numerics.Vector3(System.MathF.Cos(_facingYaw), 0f, System.MathF.Sin(_facingYaw));
            // The cross product of the yaw direction with up gives the flat side axis. Projecting
            // onto it and onto the facing splits the target offset into ahead and side parts,
            // halved to metres.
            var flatRight = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(flatFacing, System.Numerics.Vector3.UnitY));
            var flat = new System.Numerics.Vector3(strike.X, 0f, strike.Z);
            float ahead = System.Numerics.Vector3.Dot(flat, flatFacing) / 2f;
            float side = System.Numerics.Vector3.Dot(flat, flatRight) / 2f;
            // The dead zones stop the pilot from jittering back and forth. For example, ahead 2.0
            // holds W, ahead -1.0 holds neither, and side 1.5 holds D.
            if (ahead > 1.6f) w = true; else if (ahead < -1.6f) s = true;
            if (side > 1.2f) d = true; else if (side < -1.2f) a = true;
            // Fires only while both parts are inside RunnersLead, so the shot waits until the weak
            // point is roughly centred.
            fire = System.MathF.Abs(ahead) < RunnersLead && System.MathF.Abs(side) < RunnersLead;
        }
        else
        {
            _pilotStunFor = 0f;
            // The moves repeat every ScourMetres seconds of the pilot clock. Forward needs the
            // body near the middle, then come back, left, right, and a 0.2 s jump window.
            float p = c % ScourMetres;
            if (p >= 4f && p < HowlSpinRate && near) w = true;
            else if (p >= 7f && p < 9.5f) s = true;
            else if (p >= 10f && p < 11.5f) a = true;
            else if (p >= 12f && p < 13.5f) d = true;
            else if (p >= 15f && p < 15.2f) space = true;
        }
        // This flag latches once the player dies, so the fall mode below stops backing off after
        // the first death.
        if (!_player.IsAlive) _pilotFell = true;
        // When WorldBossPilot contains "fall", S is held and W dropped from 14 s to 60 s of the
        // pilot clock, unless the stun is open. This walks the body backwards off the deck.
        if (WorldBossPilot.Contains("fall", System.StringComparison.Ordinal) && !_pilotFell && !f.StunOpen && c >= 14f && c < 60f && _player.IsAlive)
        { s = true; w = false; }
        // Forward is cancelled outside the reach in both branches, so the pilot never walks
        // further from the middle.
        if (!near) w &= false;

        // Every key is written on every tick, true or false. A key from the last tick is released
        // as soon as its condition ends.
        keys.Hold(Silk.NET.Input.Key.W, w);
        keys.Hold(Silk.NET.Input.Key.S, s);
        keys.Hold(Silk.NET.Input.Key.A, a);
        keys.Hold(Silk.NET.Input.Key.D, d);
        keys.Hold(Silk.NET.Input.Key.Space, space);
        mouse.Hold(MouseButton.Left, fire);
    }

    private void TickWorldBossProbe(float dt)
    {
        // Set before the variable is read, so the launch check runs once per game, whether or not
        // BW_WORLDBOSS is present.
        if (!_worldBossAsked && _worldStarted && _intro is null && _arrival is null && _screen == Screen.MainMenu)
        {
            _worldBossAsked = true;
            var name = System.Environment.GetEnvironmentVariable("BW_WORLDBOSS");
            if (!string.IsNullOrWhiteSpace(name))
            {
                // "1" picks the first world boss in the database. Any other value is looked up by
                // name, and a name that is not a world boss is rejected.
                var defn = name == "1" ? _mobDatabase.All.FirstOrDefault(m => m.IsWorldBoss) : _mobDatabase.Find(name);
                if (defn != null && defn.IsWorldBoss)
                {
                    _worldBossShots = System.Environment.GetEnvironmentVariable("BW_WORLDBOSS_SHOTS");
                    if (_worldBossShots != null) System.IO.Directory.CreateDirectory(_worldBossShots);
                    System.Console.WriteLine($"BW_WORLDBOSS: {defn.Name}'s fight begun from the launch.");
                    BeginWorldBossFight(defn);
                }
                else System.Console.WriteLine($"BW_WORLDBOSS: no world boss '{name}'.");
            }
        }

        // Everything below waits for the run to arrive. The shot clock therefore does not advance
        // before arrival.
        if (_worldBoss is not { Arrived: true } run) return;
        if (!_worldBossSkipped)
        {
            // The skip is read once per run, even when its value matches none of the cases.
            _worldBossSkipped = true;
            switch (System.Environment.GetEnvironmentVariable("BW_WORLDBOSS_SKIP"))
            {
                // Jump the fight ahead to the stage BW_WORLDBOSS_SKIP names.
                case "grab":
                    run.Fight.SkipToGrab();
                    break;
                case "isle":
                    run.Fight.SkipToIsle();
                    EndTheGrabIfAny(run);
                    break;
                case "stun":
                    run.Fight.SkipToIsle();
                    EndTheGrabIfAny(run);
                    // "stun" goes through the isle first, including ending the grab, before it
                    // jumps to the fall.
                    run.Fight.SkipToFall();
                    break;
            }
        }
        if (WorldBossAutoFire && run.Fight.Stage == Belnozo.Core.WorldBoss.FightStage.Boat
            && run.SpinFor <= 0f && !run.Stalling
            && run.Fight.WeakPoints is var wp && wp.FindIndex(w => !w.Broken) is var weak)
        {
            // With BW_WORLDBOSS_AIM=flyers the nearest living flyer takes priority over the weak
            // point.
            var f = Environment.GetEnvironmentVariable("BW_WORLDBOSS_AIM") == "flyers"
                ? run.Fight.Flyers.Where(f => !f.Dead).OrderBy(f => Vector3.Distance(f.Position, _player.Position)).FirstOrDefault()
                : null;
            if (weak >= 0 || f != null)
            {
                var aim = f != null ? f.Position : run.Fight.WeakAt(weak);
                // Aims from V(1f) above the player's feet, so pitch is measured from roughly eye
                // height.
                var look = Belnozo.Core.Intro.CameraPose.Looking(_player.Position + new Vector3(0f, V(1f), 0f), aim, _camera.FovDegrees);
                _camera.Yaw = look.Yaw;
                _camera.Pitch = look.Pitch;
            }
        }
        // This is re-applied on every Boat tick after 3 s of the shot clock, so it overrides any
        // aiming done above.
        if (Environment.GetEnvironmentVariable("BW_WORLDBOSS_DIVE") == "1" && run.Fight.Stage == Belnozo.Core.WorldBoss.FightStage.Boat && _worldBossShotClock > 3f)
            _camera.Pitch = -1.2f;
        if (Environment.GetEnvironmentVariable("BW_WORLDBOSS_ORB") == "1" && run.Fight.Stage == Belnozo.Core.WorldBoss.FightStage.Isle && run.Fight.Orb == Belnozo.Core.WorldBoss.WorldBossFight.OrbState.Waiting && run.Fight.Pillars.Count > 0)
        {
            // Settled on the top pillar; each second or so, the strike is asked for - which is checked
            // against the captain's own height, so a test can tell the difference it makes.
            if (_orbProbeAt < 0f) { _player.TeleportTo(run.Fight.Pillars[^1].Top(run.Arena.Floor) + new Vector3(0f, 0.2f, 0f)); _orbProbeAt = _worldBossShotClock; }
            else if (_worldBossShotClock - _orbProbeAt > IsleJumpSnap)
            {
                // After IsleJumpSnap seconds it strikes, logs, and resets to -1. The next tick
                // teleports again, so the check repeats for as long as the orb waits.
                bool struck = run.Fight.StrikeOrb(CaptainChest);
                System.Console.WriteLine($"BW_WORLDBOSS_ORB: the captain at {_player.Position.Y - run.Arena.Floor:F1} over the deck (the stair's top at {run.Fight.Pillars[^1].Up:F1}) - the orb {(struck ? "struck" : "out of reach")}.");
                _orbProbeAt = -1f;
            }
        }
        if (!run.Ally && Environment.GetEnvironmentVariable("BW_WORLDBOSS_WIN") is { } win
            && float.TryParse(win, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float winAt))
        {
            // The timer counts only open-stun time, and closing the stun resets it. For example,
            // BW_WORLDBOSS_WIN=5 beats the boss 5 s into a stun.
            if (!run.Fight.StunOpen) _winProbeFor = 0f;
            else if ((_winProbeFor += dt) >= winAt && _winProbeFor < 1000f)
            {
                System.Console.WriteLine($"BW_WORLDBOSS_WIN: the boss beaten {winAt:F0} s into the stun (health {run.Fight.Health:F0}).");
                // Setting the timer to 1000 stops a repeat within the same stun.
                run.Fight.DamageBoss(1_000_000f); _winProbeFor = 1000f;
            }
        }
        // The 1000 latch sits in the condition itself, so the death fires once. The timer counts
        // only Isle-stage ticks and is never reset.
        if (!run.Ally && run.Fight.Stage == Belnozo.Core.WorldBoss.FightStage.Isle && _dieProbeFor < 1000f && Environment.GetEnvironmentVariable("BW_WORLDBOSS_DIE") is { } die
            && float.TryParse(die, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float dieAt))
        {
            if ((_dieProbeFor += dt) >= dieAt)
            {
                System.Console.WriteLine($"BW_WORLDBOSS_DIE: the captain dies {dieAt:F0} s into the island.");
                // Damage of health plus one is always more than the captain has left.
                _player.Sear(_player.Health + 1f, firstHand: true);
                _dieProbeFor = 1000f;
            }
        }
        if (!_songProbed && run.SongOn) {
            var end = _music.ScoreLength;
            // If the score length is unknown or the variable does not parse, _songProbed stays
            // false and the check is retried every tick.
            if (end is { } n && float.TryParse(Environment.GetEnvironmentVariable("BW_WORLDBOSS_SONG_END"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fromEnd)) {
                _songProbed = true;
                // For example, a 180 s score with BW_WORLDBOSS_SONG_END=20 seeks to 160 s.
                _music.SeekScore(n - TimeSpan.FromSeconds(fromEnd));
                System.Console.WriteLine($"BW_WORLDBOSS_SONG_END: the song put {fromEnd:F0} s from its end ({n.TotalSeconds:F0} s long).");
            }
        }
        // This latches on the first stall, which turns WorldBossRamProbe off for the rest of the
        // run.
        if (run.Stalling) _rammed = true;
        _worldBossShotClock += dt;
    }

    /// <summary>
    /// True during the Boat stage until the first stall, when BW_WORLDBOSS_RAM=1.
    /// </summary>
    private bool WorldBossRamProbe => _worldBoss is { Arrived: true } w
        && w.Fight.Stage == Belnozo.Core.WorldBoss.FightStage.Boat
        && !_rammed && Environment.GetEnvironmentVariable("BW_WORLDBOSS_RAM") == "1";

    // BW_WORLDBOSS_SWING=1: a six-second cycle, the first flag held from 2 s to 4 s into it,
    // the second from 4 s to its end.
    private (bool on, bool off) WorldBossSwingProbe
    {
        get
        {
            if (Environment.GetEnvironmentVariable("BW_WORLDBOSS_SWING") != "1") return (false, false);
            // Trace: a clock of 9.0 gives p 3, so the first flag is on. A clock of 11.0 gives p 5,
            // so the second is on. A clock of 7.0 gives p 1, so neither is on.
            float p = _worldBossShotClock % 6f;
            return (p >= 2f && p < 4f, _worldBossShotClock % 6f >= 4f);
        }
    }

    private void EndTheGrabIfAny(WorldBossRun run)
    {
        // The grab ends first - the rider is put off the ship and the ship removed - then the captain is moved.
        if (run.Ship is { } grab) { _vehicles.Eject(_player, false); _vehicles.Remove(grab); run.Ship = null; }
        _player.TeleportTo(run.Arena.PlayerStart);
    }

    // Saves a frame at each of the probe's times (BW_WORLDBOSS_SHOT_AT, the skip's own, or the
    // default list) with a line on the fight's state, and closes the window after the last.
    private void CaptureWorldBossShot()
    {
        if (_worldBossShots is null || _worldBoss is not { Arrived: true }) return;
        var at = System.Environment.GetEnvironmentVariable("BW_WORLDBOSS_SHOT_AT");
        // Each comma-separated time is parsed with the invariant culture and named by its index
        // and text. For example, "3.5,10" gives 20_at_3_5 at 3.5 s and 21_at_10 at 10 s.
        var times = at is { Length: > 0 } ? at.Split(',').Select((s, i) => (float.Parse(s, System.Globalization.CultureInfo.InvariantCulture), $"2{i}_at_" + s.Replace('.', '_'))).ToArray() : null;
        if (times is null)
        {
            var skip = System.Environment.GetEnvironmentVariable("BW_WORLDBOSS_SKIP");
            // A skip uses its own five times, the last at SkippedSettleSeconds. Without one,
            // WorldBossShotTimes is used.
            times = skip is { Length: > 0 } ? new[] { (2f, $"11_{skip}_a"), (5f, $"12_{skip}_b"), (9f, $"13_{skip}_c"), (14f, $"14_{skip}_d"), (SkippedSettleSeconds, $"15_{skip}_e") } : WorldBossShotTimes;
        }
        // The window closes on the first call after every shot has been taken.
        if (_worldBossShotsTaken >= times.Length) { System.Console.WriteLine("BW_WORLDBOSS_SHOTS: done - closing."); _window.Close(); return; }
        var (t, name) = times[_worldBossShotsTaken];
        if (_worldBossShotClock < t) return;
        // The count goes up before the size check, so a zero-sized framebuffer skips that shot
        // rather than retrying it.
        _worldBossShotsTaken++;
        var enough = _window.FramebufferSize;
        int w = enough.X, h = enough.Y;
        if (w <= 0 || h <= 0) return;
        var px = new byte[w * h * 3];
        // With pack alignment 1, rows are read as exactly w*3 bytes with no padding. Alignment is
        // then restored to 4, the OpenGL default.
        _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        _gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Rgb, PixelType.UnsignedByte, px);
        _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
        // ReadPixels returns the bottom row first, so the rows are flipped before they are written
        // to PNG.
        Belnozo.World.PngFile.Write(System.IO.Path.Combine(_worldBossShots, name + ".png"), w, h, ProbeShot.FlipRows(px, w, h));

        var f = _worldBoss.Fight;
        System.Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"BW_WORLDBOSS_SHOTS: {name} at {_worldBossShotClock:F1} s - {f.Stage}, health {f.Health:F0}, hull {f.Hull:F0}, " +
            $"move {f.Move}, pillars {f.Pillars.Count}, orb {f.Orb}, player {_player.Position.X:F0},{_player.Position.Y:F0},{_player.Position.Z:F0}, " +
            $"captain {_player.Health:F0}/{_player.MaxHealth:F0}, hounds {_worldBoss.Hounds.Count(h => h.IsAlive)}, " +
            $"nose {_worldBoss.NoseOff * 180f / MathF.PI:0.0} deg, guns {_worldBoss.GunsOff * 180f / MathF.PI:0.0} deg off the view, bank {_vehicles.Riding?.Bank ?? 0f:0.00}, " +
            $"airspeed {_vehicles.Riding?.Airspeed ?? 0f:F0}{(_vehicles.Riding is { Stalled: true } ? " STALLED" : "")}, pitch {(_vehicles.Riding?.Pitch ?? 0f) * 180f / MathF.PI:0}, " +
            $"{MathF.Abs((float)MathF.IEEERemainder(_player.Facing - MathF.Atan2(f.Heart.Z - _player.Position.Z, f.Heart.X - _player.Position.X), MathF.PI * 2f)) * 180f / MathF.PI:0} deg off the boss, " +
            $"{System.Numerics.Vector3.Distance(_player.Position, f.Heart) / 2f:F0} m from it, {RoundsLine(f)}"));
    }

    // Starts the drive from the farm: the ambush run, the ride to the village when there is
    // one, the lead's pace and the road's opening cutscene.
    private void BeginDrive(Belnozo.Core.Intro.JourneyRun run)
    {
        var ambush = new Belnozo.Core.Intro.AmbushRun();
        run.Ambush = ambush;
        // Music is hushed for the whole drive setup.
        _music.Hushed = true;
        // The road from the farm to the village, if the farm has one.
        string? village = null;
        if (_storyFarm is { } farm && VillageRoad(farm) is var route and not null)
        {
            run.Ride = route.Value.ride;
            // Start a little way down it.
            run.Ride.Along = 7.2f + V(IsleJumpSnap);
            // The machines are placed before the wagon is looked up, because the wagon is taken
            // from run after placement.
            PlaceTheMachines(run);
            if (run.Wagon is { } road)
            {
                // Seat the player in the wagon at once.
                _vehicles.Seat(_player, road);
                SettleRide();
            }
            village = route.Value.village;
        }
        // The lead's pace.
        _cruise = V(3.8f);
        // The lead fits the ride: if the distance it needs before its shot would run past the
        // road's end, it is slowed to fit.
        if (run.Ride is { } ridePace)
        {
            // The room left is the road ahead minus a V(3f) margin.
            float room = ridePace.Length - ridePace.Along - V(3f);
            float wanted = Belnozo.Core.Intro.Ambush.DistanceToShot(_cruise) + _cruise * 2.25f;
            // The cruise is scaled by room over wanted, with V(IsleJumpSnap) as its floor. For
            // example, 100 of room against 200 wanted halves it. A negative room falls back to the
            // floor.
            if (wanted > room && wanted > 0f) _cruise = MathF.Max(V(IsleJumpSnap), _cruise * room / wanted);
        }
        // How far it has already come when the driving begins.
        _startAlong = run.Ride?.Along ?? 0f;
        var cs = OpenCutscene("road");
        cs.Pose = PulloutShot(run);
        // When there is a village, the cutscene opens on black with the road's caption.
        if (village is not null) { cs.Black = 1f; cs.Caption = "THE ROAD TO " + village.ToUpperInvariant(); }
        ambush.Village = village;
        // The journey enters the Drive stage only after the ambush, ride, pace and cutscene are
        // all set.
        run.Enter(Belnozo.Core.Intro.JourneyStage.Drive);
        // Road lengths and pace are halved for the message so they read in metres.
        Console.WriteLine($"Quest: on the road{ (village is null ? " from the farm" : " to " + village)} - {(run.Ride is { } r ? $"{(r.Length - r.Along) * 0.5f:F0} m of it" : "no road")}, at {_cruise * 0.5f:F1} m/s.");
    }

    // The road to the village, from the world's own generator.
    private (Belnozo.Core.Intro.StoryRide ride, string village)? VillageRoad(StoryFarm farm)
        => VillageRoad(_world.Generator, farm);
}
