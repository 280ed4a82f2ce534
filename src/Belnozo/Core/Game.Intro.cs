using System.Numerics;
using System.Runtime;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Lod;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>Every lightning strike's position falls somewhere on a ring around the boat, this close,
    /// this high over the horizon. The ring is what keeps a storm alive past the camera's beyond-sight
    /// distance: a strike anywhere else sat outside the frustum and the scene went still.</summary>
    private void TickIntroLightning(IntroSession s, float dt)
    {
        // The ring only runs once the ocean has been raised or the real world swapped in; before
        // either there is no storm to feed.
        if (!s.OceanUp && !s.Swapped)
            return;
        // During the landing, strikes belong only to the dark and torch shots; every other landing
        // shot stays quiet.
        if (s.Part == IntroPart.Landing
            && s.Moment.Shot is not (IntroShot.LandingDark or IntroShot.LandingTorch))
            return;
        s.NextStrike -= dt;
        if (s.NextStrike > 0f)
            return;

        // The next strike comes 2.5 to 7 seconds after this one, drawn fresh each time.
        s.NextStrike = 2.5f + s.Random.NextSingle() * 4.5f;
        float angle = s.Random.NextSingle() * MathF.Tau;
        // The ring's radius is drawn between 90 and 290 metres, converted to voxels, so strikes
        // never fall right on the boat.
        float range = WorldScale.ToVoxels(90f + s.Random.NextSingle() * 200f);
        // Without a boat the ring centres on the camera, so strikes still land near the view.
        var around = s.Boat?.Position ?? _camera!.Position;
        var at = new Vector3(
            around.X + MathF.Cos(angle) * range,
            IntroBrim,
            around.Z + MathF.Sin(angle) * range);
        // The camera position is passed so the strike can be judged against the viewer, not
        // against the ring's centre.
        _weather!.StrikeAt(at, _camera!.Position);
    }

    /// <summary>Raises the ocean as the biome it is and carries the player onto its boat. The lake was
    /// loaded while the moon came up; its chunks are already where they belong.</summary>
    private void StandUpOcean(IntroSession s, TerrainGenerator ocean)
    {
        s.OceanUp = true;
        _menuVista = false;
        EndTitleShow();
        // Raising a new world here replaces the title vista, which is why the show is ended first.
        BeginWorld(24229, null, ocean, null, null);
        // Both radii are only ever lowered, never raised, for the sea: a radius already below the
        // cap stays as it was.
        _world.RenderRadius = Math.Min(_world.RenderRadius, 10);
        _world.ViewRadius = Math.Min(_world.ViewRadius, 72);

        // The opening ends at its fixed second of the song; the boat starts that far back along the course.
        s.BoatSpeed = OpeningSpeedMetres;
        // Along is negative before the opening ends: with the song 10 s short of OpeningEnds, the
        // boat sits 10 × OpeningSpeedMetres behind the course start.
        s.Along = -(s.Timeline.OpeningEnds - s.Song.Seconds) * OpeningSpeedMetres;
        var at = CoursePoint(s, s.Along, 0f);
        FinishWorld(null, null, at, false, false);

        var config = s.Config;
        // The steering pull is acceleration over damping; damping is floored at 0.1 so a zero
        // setting cannot divide by zero.
        var pull = config.SteerMetresPerSecondSquared / MathF.Max(0.1f, config.SteerDamping);
        // The course is built from a fixed seed, so every new game gets the same gauntlet.
        s.Course = GauntletCourse.Build(
            config.MinigameSeconds, 19f, pull, config.CourseHalfWidthMetres,
            27262, true, config.ThrottleShare);
        // The 19 here is the same speed given to the course above and used again by RestartRun and
        // EndRun; change them together.
        s.Gauntlet = new Gauntlet(s.Course, config, 19f);
        PlaceIntroBoat(s, at, s.HeadingYaw);

        _weather!.Trim = IntroSky;
        // Strikes are driven by TickIntroLightning and StrikeBolt while the opening runs, not by
        // the weather itself.
        _weather.OwnStrikes = false;
        _weather.Stand(WeatherKind.Storm, at, s.Heading, 600f);
        WaterSwell.Storm = 3f;
        // Told stays unsubscribed through the opening; GiveControl subscribes it again.
        _vehicles!.Announce -= Told;
        Console.WriteLine($"Intro: the ocean is up; the course is " +
            $"{s.Course.Length:F0} m with {s.Course.Hazards.Count} hazards.");
    }

    /// <summary>The sky as the biome says it: overcast, thick and high at first; then clearing toward the
    /// clear equilibrium for the montage, ending as clear as the opening's weather ever gets.</summary>
    private WeatherLook IntroSky(WeatherLook look)
    {
        // Before the session exists, or before any clearing, the sky reads as fully overcast.
        float clear = _intro?.Clear ?? 0f;
        // Cloud cover is only ever capped, never raised: 0.58 at the start, 0.42 once fully clear.
        var cover = float.Lerp(0.58f, 0.42f, clear);
        // The cover cap goes on the look itself, while the haze and fog below go on a copy of its
        // air.
        var foggyLook = look with { CloudCover = MathF.Min(look.CloudCover, cover) };
        var air = look.Air with
        {
            HazeStartMetres = float.Lerp(160f, 480f, clear),
            HazeEndMetres = float.Lerp(1100f, 3200f, clear)
        };

        // The biome's fog thins away as the sky clears, and never sits lower than the opening needs.
        air = air with
        {
            FogDensity = look.Air.FogDensity > 0f
                ? MathF.Min(look.Air.FogDensity, float.Lerp(0.35f, 0f, clear))
                : look.Air.FogDensity,
            FogBaseMetres = look.Air.FogBaseMetres > 0f
                ? MathF.Max(look.Air.FogBaseMetres, DraftingSearchBlocks)
                : look.Air.FogBaseMetres
        };
        // The capped cover and the reworked air are put together here; neither is meant to stand
        // without the other.
        return foggyLook with { Air = air };
    }

    /// <summary>The opening's far fog thins as the weather clears.</summary>
    private FogFrame IntroFog(FogFrame fog)
    {
        var s = _intro;
        // With no clearing yet the fog frame passes through untouched.
        if (s == null || s.Clear <= 0f)
            return fog;
        // At Clear 0.5 the far fog is halved; at Clear 1 it is gone entirely.
        var whole = fog with { FarPixels = fog.FarPixels * (1f - s.Clear) };
        return whole;
    }

    /// <summary>The sea point the gauntlet's coordinates name, in voxels.</summary>
    private static Vector3 CoursePoint(IntroSession s, float along, float across)
    {
        // Along runs down the heading and across runs to the right, both in metres until converted
        // here.
        return s.Origin + s.Heading * WorldScale.ToVoxels(along) + s.Right * WorldScale.ToVoxels(across);
    }

    private void PlaceIntroBoat(IntroSession s, Vector3 at, float facing)
    {
        // Any earlier boat is removed first, so only one intro boat is ever in the vehicle list.
        if (s.Boat != null)
            _vehicles!.Remove(s.Boat);
        var boat = _machines.ForKind(VehicleKind.Boat);
        s.Boat = _vehicles!.Place(boat, at, facing, true);
        s.Boat.Afloat = true;
        s.Boat.Aground = false;
        s.Boat.Headway = s.BoatSpeed;
        // The player is seated before the ride is settled, so the ride settles on a seated player.
        _vehicles.Seat(_player, s.Boat);
        SettleRide();
    }

    /// <summary>One frame of the boat along the rail, with its rider carried on the same pose.</summary>
    private void SailIntroBoat(IntroSession s, float dt, float along, float across, float yawOff, float speed)
    {
        var b = s.Boat;
        if (b == null)
            return;
        var later = CoursePoint(s, along, across);
        // Only horizontal travel counts as distance moved; the swell's vertical motion is left
        // out.
        var moved = new Vector2(later.X - b.Position.X, later.Z - b.Position.Z).Length();
        b.Position = later;
        b.Facing = s.HeadingYaw + yawOff;
        b.Headway = speed;
        b.Afloat = true;
        b.Aground = false;
        _vehicles!.Carry(b, dt, moved);
        // The player is moved to the same pose as the hull, so the rider never lags a frame
        // behind.
        _player.Position = later;
        _player.Facing = b.Facing;
    }

    /// <summary>The opening's run-up: the boat keeps the fixed speed that brings it to the course's start
    /// as the opening ends, weaving gently from side to side.</summary>
    private void SailOpening(IntroSession s, float dt)
    {
        var t = s.Song.Seconds;
        s.BoatSpeed = OpeningSpeedMetres;
        s.Along = -(s.Timeline.OpeningEnds - t) * OpeningSpeedMetres;
        // The weave eases to nothing over the last 4 seconds, so the boat reaches the course start
        // at across zero.
        s.Across = MathF.Sin(t * CastReleaseSeconds) * 2.2f * MathF.Min(1f, (s.Timeline.OpeningEnds - t) / 4f);
        // The yaw is the derivative of the weave over the forward speed, so the bow points along
        // the weaving path.
        var yaw = MathF.Cos(t * CastReleaseSeconds) * CastReleaseSeconds * 2.2f / OpeningSpeedMetres;
        SailIntroBoat(s, dt, s.Along, s.Across, yaw, s.BoatSpeed);
    }

    /// <summary>The rudder's count begins with the music's run.</summary>
    private void StartRun(IntroSession s)
    {
        s.Part = IntroPart.Run;
        // Falls back to the score's own clock when the song time is unavailable.
        s.RunSongStart = SongSeconds(s) ?? s.Song.Seconds;
        s.Run.Set(0f);
        s.Gauntlet.Reset();
        s.Passed.Clear();

        s.ChaseAcross = s.Across;
        s.SpeedKick = 0f;
        _player.Heal(_player.MaxHealth);

        Sfx.Play("boat_gust", 0.9f, 1f);
        Console.WriteLine($"Intro: the run begins at {s.RunSongStart:F2} s into the song.");
    }

    /// <summary>One frame of the rudder game: the song's clock, the player's handling, the boat along the
    /// rail, and the death and restart around the music that outlives one.</summary>
    private void TickRun(IntroSession s, float dt, float? song)
    {
        var g = s.Gauntlet;
        if (s.Dying >= 0f)
        {
            s.Dying += dt;
            var c = s.Config;
            // The score fades only once the hold is over, only if the song is playing and audible,
            // and only once.
            if (s.Dying >= c.DeathHoldSeconds && _music.ScoreVolume > 0f && s.Scored)
                _music.FadeScore(0f, c.DeathFadeSeconds);
            // The restart waits for both the hold and the fade to finish.
            if (s.Dying >= c.DeathHoldSeconds + c.DeathFadeSeconds)
                RestartRun(s);
            return;
        }

        // The race runs in the song's own seconds, counted from the run's start.
        s.Run.Tick(dt, song == null ? null : song.Value - s.RunSongStart);
        if (s.Reviving >= 0f)
        {
            s.Reviving += dt;
            if (s.Reviving >= s.Config.RestartFadeSeconds)
                s.Reviving = -1f;
        }

        // The player steers the boat the whole way down: right to go right, forward to keep it going or
        // pick it up, back to hold it back. WASD and the arrow keys do the same.
        var steer = 0f;
        if (_keyboard.IsKeyPressed(Key.D) || _keyboard.IsKeyPressed(Key.Right)) steer += 1f;
        if (_keyboard.IsKeyPressed(Key.A) || _keyboard.IsKeyPressed(Key.Left)) steer -= 1f;
        var throttle = 0f;
        if (_keyboard.IsKeyPressed(Key.W) || _keyboard.IsKeyPressed(Key.Up)) throttle += 1f;
        if (_keyboard.IsKeyPressed(Key.S) || _keyboard.IsKeyPressed(Key.Down)) throttle -= 1f;

        g.Step(dt, steer, throttle);
        // Each frame's crashes, strikes, leaps and dives are turned into their effects here.
        foreach (var crash in g.Crashes)
            Crash(s, crash);
        foreach (var strike in g.Strikes)
            StrikeBolt(s, g.Course.Hazards[strike]);
        foreach (var leap in g.SharkLeaps)
            SharkSplash(s, g.Course.Hazards[leap], 0f, true);
        foreach (var dive in g.SharkDives)
            SharkSplash(s, g.Course.Hazards[dive], 1f, false);
        CloseCalls(s, g);

        // The boat goes where the rail goes, heading with it; its rider is carried on the same pose.
        s.SpeedKick = MathF.Max(MathF.Max(g.Wind, g.Hurry), s.SpeedKick - dt * 0.8f);
        SailIntroBoat(s, dt, g.Along, g.Across, g.Heading, g.Speed);

        // Sustained wind is boat audio, positional on the hull and gone with the gauntlet.
        if (g.Wind > 0.2f && s.Boat != null)
        {
            Sfx.Loop(IntroWindHandle, "boat_luff", s.Boat.DrawnPosition, Math.Clamp(g.Wind, 0f, 1f), 1.1f);
            // Spray is thrown against the boat's side offset, more often as the wind grows.
            if (s.Random.NextSingle() < g.Wind * 0.5f)
                _entities!.SpawnSpray(s.Boat.Position, -s.Right * MathF.Sign(g.Across), 0.8f * g.Wind);
            // The gust plays once per wind spell; the flag only resets after the wind falls to
            // 0.05 or less.
            if (!s.WindHeard)
            {
                Sfx.PlayVaried("boat_gust", 0.9f, 0.08f);
                s.WindHeard = true;
            }
        }
        else
        {
            Sfx.StopLoop(IntroWindHandle);
            // Between 0.05 and 0.2 the loop stops but the flag holds, so a flickering wind doesn't
            // replay the gust.
            if (g.Wind <= 0.05f)
                s.WindHeard = false;
        }

        // Death is checked after the hits are applied, so a fatal crash ends the run in the same
        // frame.
        if (!_player.IsAlive)
        {
            Die(s);
            return;
        }

        // The clock ran out: the run is won.
        if (s.Run.Seconds >= s.Config.MinigameSeconds)
            EndRun(s);
    }

    /// <summary>One hazard hit: the hurt flash, the jolt, the hull's tumble, and the cue and the spray
    /// that belong to what was struck.</summary>
    private void Crash(IntroSession s, GauntletCrash crash)
    {
        // The effects sit 0.6 m above the hazard's point on the water.
        var at = CoursePoint(s, crash.Along, crash.Across) + new Vector3(0f, WorldScale.ToVoxels(0.6f), 0f);
        var wreck = crash.Hazard.Kind == HazardKind.Wreck;
        var grab = crash.Hazard.Kind == HazardKind.Shark;

        // No damage once the run's closing stretch has begun.
        if (!s.Timeline.Closing(s.Run.Seconds))
            _player.ApplyDamage(_player.MaxHealth * crash.Share, Vector3.Zero, null);
        // The jolt only ever grows here: a wreck outweighs a shark, which outweighs anything else.
        s.Jolt = MathF.Max(s.Jolt, wreck ? 0.55f : grab ? 0.45f : 0.25f);
        s.Flash = 1f;
        if (s.Boat != null)
        {
            VehicleKeeper.Knock(s.Boat, wreck ? 14f : grab ? 10f : 6f);
            if (wreck)
            {
                Sfx.PlayVariedAt("hit_hard", at, 1f, 0.06f);
                Sfx.PlayVariedAt("boat_creak", at, 1f, 0.08f);
            }
            else if (grab)
            {
                Sfx.PlayVariedAt("hit_flesh", at, 1f, 0.06f);
                Sfx.PlayVariedAt("wolf_snarl", at, 0.5f, 0.1f);
            }
            else
            {
                Sfx.PlayVariedAt("hit_hard", at, 0.55f, 0.1f);
            }
        }

        _entities!.SpawnSplash(at, wreck ? 1.2f : grab ? 1.4f : 0.6f);
        if (wreck)
            _entities.SpawnGatherPuff(at, new Vector3(0.32f, 0.22f, 0.14f), 1.4f);
        else if (!grab)
            _entities.SpawnGatherPuff(at, new Vector3(0.55f, 0.4f, 0.25f), 1.2f);
    }

    /// <summary>A shark's leap or dive: spray across the boat's width where it meets the water, its cues,
    /// and a jolt when a dive comes close to the boat.</summary>
    private void SharkSplash(IntroSession s, Hazard shark, float phase, bool leaping)
    {
        // Phase 0 places a leaping shark, phase 1 a diving one.
        var (across, _) = Gauntlet.SharkAt(in shark, phase);
        var at = CoursePoint(s, shark.Along, across);

        // The splash sits on the swell's surface.
        at.Y = WaterSwell.SurfaceY(IntroBrim, at.X, at.Z, _elapsed, 1f);

        // Three splashes across the boat's width, the centre one tallest.
        var span = WorldScale.ToVoxels(4.8f);
        // The three splashes are 4.8 m apart; the outer two are 0.3 smaller than the centre one.
        for (var lane = -1; lane <= 1; lane++)
            _entities!.SpawnSplash(at + s.Right * (lane * span), (leaping ? 1.3f : 1.7f) - MathF.Abs(lane) * 0.3f);
        Sfx.PlayVariedAt(leaping ? "splash" : "boat_splash", at, 1f, 0.08f);
        Sfx.PlayVariedAt("boat_splash", at, leaping ? 0.7f : 1f, SharkDiveShare);
        if (leaping)
            Sfx.PlayVariedAt("swing", at, 0.7f, 0.1f);

        // The close call is read where the boat actually is.
        if (!leaping && s.Boat is { } boat && Vector3.Distance(boat.Position, at) < WorldScale.ToVoxels(14f))
            s.Jolt = MathF.Max(s.Jolt, 0.14f);
    }

    /// <summary>One lightning bolt's strike, where it landed: the sky answers the cue, its sound carries
    /// over, the sea answers with a spray, and the boat feels it.</summary>
    private void StrikeBolt(IntroSession s, Hazard bolt)
    {
        var at = CoursePoint(s, bolt.Along, bolt.Across);
        _weather!.StrikeAt(at, _camera!.Position);
        _entities!.SpawnSplash(at, 1.4f);
        Sfx.PlayVariedAt("thunder_crack", at, 1f, 0.05f);
        s.Jolt = MathF.Max(s.Jolt, 0.3f);
    }

    /// <summary>The close calls: a reef or rapid the boat has just passed within a narrow margin, while
    /// the boat is not in its grace.</summary>
    private void CloseCalls(IntroSession s, Gauntlet g)
    {
        var hazards = g.Course.Hazards;
        for (var i = 0; i < hazards.Count; i++)
        {
            var h = hazards[i];
            // Hazards are read in order along the course, so the first one still ahead ends the
            // scan.
            if (h.Along > g.Along) break;
            // Only hazards passed within the last 6 m count, and each is judged once per run.
            if (h.Along < g.Along - 6f || s.Passed.Contains(i))
                continue;
            if (h.Kind is not (HazardKind.Reef or HazardKind.Rapid))
                continue;
            // A hazard is marked as passed even when it was not a close call, so it is never read
            // again.
            s.Passed.Add(i);
            // Near is the gap left beyond the hit radius and a one-metre margin; a close call is a
            // gap of 0 to 1.3.
            var near = MathF.Abs(g.Across - h.Across) - h.HitRadius - 1f;
            if (near > 0f && near < 1.3f && g.Grace <= 0f)
            {
                s.CloseCall = 0.9f;
                Sfx.Play("swing_2", 0.7f, 0.8f);
            }
        }
    }

    private void Die(IntroSession s)
    {
        // Dying at zero or above is what TickRun checks to run the death hold instead of the race.
        s.Dying = 0f;
        s.Deaths++;
        s.Jolt = 0.8f;
        if (s.Boat != null)
            _entities!.SpawnSplash(s.Boat.Position, 1.5f);
        Sfx.Play("player_die", 0.9f, 1f);
        Console.WriteLine($"Intro: the run ended in death at {s.Run.Seconds:F1} s " +
                          $"(death {s.Deaths}).");
    }

    private void RestartRun(IntroSession s)
    {
        // Minus one ends the dying state; reviving starts from zero for the restart fade.
        s.Dying = -1f;
        s.Reviving = 0f;
        s.Gauntlet.Reset();
        // The passed hazards are cleared so close calls count again on the new run.
        s.Passed.Clear();
        s.ChaseAcross = 0f;
        s.Run.Set(0f);

        // The boat stays, so the player is put back aboard rather than re-seated in a new one.
        _player.Respawn(CoursePoint(s, 0f, 0f));
        if (s.Boat is { } boat)
            _vehicles!.Seat(_player, boat);
        _weather!.Stand(WeatherKind.Storm, CoursePoint(s, 0f, 0f), s.Heading, 600f);

        // The boat too is back where the run began, bow toward the rail's end, at the gauntlet's speed.
        SailIntroBoat(s, 0, 0, 0, 0, 19f);

        // The song goes back to the run's beginning and fades in again.
        if (s.Scored)
        {
            _music.SeekScore(TimeSpan.FromSeconds(s.RunSongStart));
            _music.FadeScore(1f, s.Config.RestartFadeSeconds);
        }

        Console.WriteLine("Intro: the run starts again.");
    }

    /// <summary>The run is won: the second cutscene follows.</summary>
    private void EndRun(IntroSession s)
    {
        // The part changes before the cutscene starts, so TickRun does not run again after the
        // win.
        s.Part = IntroPart.Title;
        s.After.Set(0f);
        s.Moment = s.Timeline.AfterRun(0f);
        // The boat keeps the spot where the run ended, so the cutscene starts from there.
        s.Along = s.Gauntlet.Along;
        s.Across = s.Gauntlet.Across;
        s.BoatSpeed = 19f;
        BeginSecondCutscene(s);
        Console.WriteLine($"Intro: the run is over after {s.Deaths} death(s).");
    }

    /// <summary>The real world is generated underneath while the sea shot is on screen. The landing is
    /// found on a worker; once it is known, the world and its LOD ring stream around it and the main
    /// thread uploads whatever is ready.</summary>
    private void TickRealWorld(IntroSession s, float dt)
    {
        if (s.Swapped || s.RealWorld is not { } real)
            return;
        s.RealSeconds += dt;
        if (!real.CanGenerate)
            return;

        // The search is started once on a worker; its result is read on a later frame.
        if (s.Landing == null && !s.SiteFailed)
        {
            var moonward = new Vector2(s.Heading.X, s.Heading.Z);
            s.Landing = Task.Run(() => LandTheStory(s, real, moonward));
            return;
        }
        if (s.Site == null)
        {
            if (s.Landing is { IsCompleted: true } found)
            {
                // A failed or empty search falls back to laying the story at the road, once only,
                // since SiteFailed blocks another search.
                if (found.IsFaulted || found.Result == null)
                {
                    // No landing was found: the story is laid at the road instead.
                    s.SiteFailed = true;
                    // The old task is dropped before the road task replaces it.
                    s.Landing = null;
                    Console.WriteLine($"Intro: the landing could not be found: {found.Exception?.GetBaseException().Message}");
                    s.Landing = Task.Run(() => LayTheStory(s, real, Landfall.AtRoad(real)));
                    return;
                }
                s.Site = found.Result;
                Console.WriteLine($"Intro: {(s.Site.Beach ? "the beach" : "no beach would do; the road")} at {s.Site.Landing:F0}, {s.RealSeconds:F1} s after NEW GAME.");
            }
            // Streaming waits until a site is known; nothing is loaded around an unknown eye.
            if (s.Site == null)
                return;
        }

        var site = s.Site;
        real.MaxPendingJobs = StageJobs(s);
        // The stage renderer is made on the main thread, on the first frame a site is known.
        s.RealRenderer ??= NewStageRenderer();
        real.Update(site.Eye);
        s.RealLod!.Update(real.Generator, real, site.Eye, real.RenderRadius, real.ViewRadius, _elapsed,
            GraphicsTuning.Current.LodCrossfadeSeconds);
        s.RealRenderer.UploadPending(s.RealLod, _elapsed, GraphicsTuning.Current.LodUploadBytesPerFrame);
    }

    /// <summary>The story's place in the real world. A story already told is relayed into this world;
    /// otherwise the farm is found and laid, then the town, the mills and the camp. It runs on a worker:
    /// the search reads far too many columns to be done in a frame.</summary>
    private static LandfallSite LandTheStory(IntroSession s, VoxelWorld world, Vector2 moonward)
    {
        // A story the world can no longer take is laid afresh below.
        if (s.Given is { Landing: { } landing } given && landing.IsSound())
            try
            {
                var told = StoryWorld.Relay(world.Generator, given);
                s.Farm = told.Farm;
                s.Town = told.Town;
                s.Mills = told.Mills;
                s.Camp = told.Camp;
                // The homesteads already told of stand too, installed before the land is requested.
                if (s.ToldHomesteads is { Count: > 0 } told2)
                    HomesteadWorks.Install(world.Generator, told2, null);
                return told.Site;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Story: the world's places could not be laid: {ex.GetBaseException().Message}");
            }
        try
        {
            var (founded, farm) = StoryFarmstead.LandAndLay(world.Generator, moonward, () => Landfall.AtRoad(world), null);

            s.Farm = farm;
            s.Town = KeepTheStoryTown(world, farm);
            s.Mills = LayTheMills(world, s.Town, Array.Empty<SavedStorySite>());
            s.Camp = StoryCamp.Keep(world.Generator, s.Town, Array.Empty<SavedStorySite>());
            return founded;
        }
        catch (Exception ex)
        {
            s.Farm = null;
            Console.WriteLine($"Story: the farm could not be laid: {ex.GetBaseException().Message}");
            // Without a farm the landing is still searched for, and the road is the last resort.
            return Landfall.Find(world, moonward) ?? Landfall.AtRoad(world);
        }
    }

    /// <summary>The landing without a found farm: the farm, town, mills and camp are laid at the given
    /// site.</summary>
    private static LandfallSite LayTheStory(IntroSession s, VoxelWorld world, LandfallSite site)
    {
        try
        {
            // When the site refuses a proper farm, one is laid anyway.
            s.Farm = StoryFarmstead.Lay(world.Generator, site, null) ?? StoryFarmstead.LayAnyway(world.Generator, site, null);
        }
        catch (Exception ex)
        {
            s.Farm = null;
            Console.WriteLine($"Story: the farm could not be laid: {ex.GetBaseException().Message}");
        }
        // The town is chosen even when the farm failed; a null farm is passed on as it is.
        s.Town = KeepTheStoryTown(world, s.Farm);

        s.Mills = LayTheMills(world, s.Town, Array.Empty<SavedStorySite>());
        s.Camp = StoryCamp.Keep(world.Generator, s.Town, Array.Empty<SavedStorySite>());
        return site;
    }

    /// <summary>The story's town: the known one, or one chosen near the farm, laid into the world.</summary>
    private static SavedStoryTown? KeepTheStoryTown(VoxelWorld world, StoryFarm? farm, SavedStoryTown? known = null)
    {
        try
        {
            // A known town is laid as it is; otherwise one is chosen near the farm.
            var town = known ?? StoryTown.Choose(world.Generator, farm);
            if (town != null)
                StoryTown.Lay(world.Generator, town, null);
            return town;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Story: the story's town could not be chosen: {ex.GetBaseException().Message}");
            return null;
        }
    }

    private static StoryMillsLaid? LayTheMills(VoxelWorld world, SavedStoryTown? town, IReadOnlyList<SavedStorySite> saved)
    {
        // No town means no mills.
        if (town == null)
            return null;
        try
        {
            return StoryMills.Lay(world.Generator, town, saved);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Story: the armorer's mills could not be laid: {ex.GetBaseException().Message}");
            return null;
        }
    }

    private LodRenderer NewStageRenderer()
        => new(_gl, Path.Combine(Paths.Shaders, "voxel.vert"), Path.Combine(Paths.Shaders, "voxel.frag"));

    /// <summary>Whether the real world around the landing stands complete enough to cut to.</summary>
    private static bool RealWorldReady(IntroSession s)
        => s.Site is { } site && s.RealWorld is { } real && TitleShow.Standing(real, s.RealLod, site.Eye);

    /// <summary>The cut to the real world: the staged world, its LOD ring and renderer become the game's,
    /// the story's places are taken over, and the boat waits at the landing under the storm.</summary>
    private void SwapToRealWorld(IntroSession s)
    {
        // The swap happens only once; a second call does nothing.
        if (s.Swapped)
            return;
        s.Swapped = true;
        var site = s.Site!;

        var retiringField = _lodField;
        if (retiringField != null)
        {
            _lodField = null;
            // The old LOD field is disposed on a worker so the cut doesn't stall the frame.
            Task.Run(retiringField.Dispose);
        }
        var retiring = s.RealRenderer;
        if (retiring != null)
        {
            // The staged renderer takes the place of the old one, which is disposed first.
            _lodRenderer!.Dispose();
            _lodRenderer = retiring;
            s.RealRenderer = null;
        }
        BeginWorld(s.Seed, null, null, null, (s.RealWorld!, s.RealLod!));
        // The session gives up the world and its LOD ring once the game owns them.
        s.RealWorld = null;
        s.RealLod = null;
        AdoptTheToldMayors();

        // Reinstate the places already laid.
        _storyFarm = s.Farm;
        _storyTown = s.Town;
        _storyMills = s.Mills;
        _storyCamp = s.Camp;
        // The camp is marked absent even though its place is kept.
        _campLaid = CampState.Absent;
        _world.RenderRadius = 8;
        _world.ViewRadius = StageViewChunks();

        _world.MaxPendingJobs = 4;

        FinishWorld(null, null, site.Rest, true, false);
        _weather!.Trim = IntroSky;
        _weather.OwnStrikes = false;
        _weather.Stand(WeatherKind.Storm, site.Landing, -site.Seaward, 600f);
        _vehicles!.Announce -= Told;
        // The boat is cleared before PlaceIntroBoat, so the old hull is left to the old world and
        // not removed from the new one.
        s.Boat = null; s.BoatSpeed = 0f;
        // The bow faces landward, opposite the seaward direction.
        PlaceIntroBoat(s, site.FunnelFoot, MathF.Atan2(-site.Seaward.Z, -site.Seaward.X));

        s.Funnel = site.FunnelFoot;
        Console.WriteLine($"Intro: the real world is in, {s.RealSeconds:F1} s after NEW GAME.");
    }

    /// <summary>The player takes control: the score is released, the weather and the settings return to
    /// play, and the boat is left behind.</summary>
    private void GiveControl(IntroSession s)
    {
        var music = _music.ScorePosition;
        var length = _music.ScoreLength;
        var score = music == null || length == null
            ? "the song over"
            : $"the song at {music.Value.TotalSeconds:F2} s of {length.Value.TotalSeconds:F2}";
        // The session is dropped at once, so the intro ticks stop from this frame.
        _intro = null;

        // The collector's latency mode goes back to what it was before the cutscenes.
        GCSettings.LatencyMode = s.WasLatency;

        _screen = Screen.None;
        SetMouseCaptured(true);
        _music.ReleaseScore();
        _stage.Volume = AudioTuning.Current.MasterVolume;
        _nature.Volume = AudioTuning.Current.MasterVolume * AudioTuning.Current.NatureVolume;

        // The storm gives way to clear weather unless the sky has already cleared.
        if (!s.Cleared)
            _weather.Summon(WeatherKind.Clear, _player.Position, _camera!.FlatForward);
        _weather.Trim = null;
        _weather.OwnStrikes = true;
        WaterSwell.Storm = 0f;
        _entities!.SuppressWildSpawns = false;
        // Removed first and then added, so Told is never subscribed twice.
        _vehicles!.Announce -= Told;
        _vehicles.Announce += Told;
        _player.Heal(_player.MaxHealth);

        // The player steps out beside the boat, standing and walking from here.
        if (s.Boat is { } boat)
        {
            // The player gets out before the boat is removed.
            _vehicles.Eject(_player, false);
            _vehicles.Remove(boat);
        }
        _player.Animation.Stop();
        _camera!.FovDegrees = 70f;
        ApplyViewDistance(_viewChunks);
        // At least 4 jobs; otherwise all cores but two.
        _world.MaxPendingJobs = Math.Max(4, Environment.ProcessorCount - 2);
        if (_lodField is { } viewField)
            viewField.WorkerLimit = int.MaxValue;
        _facingYaw = _camera.Yaw;
        _player.Facing = _camera.Yaw;

        // A broken wreck stays in the world; an unbroken one is disposed with the staged models.
        if (s.Wreck is { Broken: true } kept)
            _wreckage = kept;
        else
            s.Wreck?.Dispose();
        // The wreck is let go either way: kept by the world or disposed.
        s.Wreck = null;
        _introModels?.Dispose();
        _introModels = null;
        s.Word = null;
        Console.WriteLine($"Intro: the player has the world, {score}. " +
                          $"Seed {_seed}, at {_player.Position:F0}.");
        if (Online) OnlineLanded();
        BeginShoreQuest(s);
    }
}
