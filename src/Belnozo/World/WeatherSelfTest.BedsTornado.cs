/*
 * Self-checks for the weather sound beds, the tornado's grip on the player, and the ledger that
 * heals torn ground. Each check passes by returning true; at the first expectation that fails it
 * prints one indented line saying what was seen and what was due, then returns false. Checks build
 * a WeatherKeeper or WeatherScars over a new Ground with a fixed seed, directly or through
 * TakeHold, and drive it with fixed time steps. They then read public state such as Strength,
 * Funnel, Holding and Scars.Count. Global state that a check replaces is put back in a finally
 * block: Sfx.LoopOverride in the beds check, and WeatherTuning in the checks that swap a config.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    // The rain, wind and roar beds: silent at strength zero, full under an open
    // sky, muffled under a roof, and the rain stopped for a blizzard.
    public static bool RunWeatherBedsSelfTest()
    {
        // The tuning is read but not swapped here, so every expected volume below scales with
        // whatever WeatherVolume is current.
        var config = WeatherTuning.Current;
        // The recorder is installed as the loop override so each bed call from the keeper lands in
        // recorder.Calls and can be inspected; the previous override is kept so the finally block
        // can put it back even on an early return.
        var recorder = new LoopRecorder();
        var previousSink = Sfx.LoopOverride;
        Sfx.LoopOverride = recorder;
        try
        {
            var ground = new Ground(64) { PendingJobs = 0 };
            // The seed is fixed so repeated runs of the same code see the same weather rolls.
            var keeper = new WeatherKeeper(ground, new Random(9), WeatherTerrain.Level(Biome.Plains, 64));
            var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
            var listener = new Vector3(0.5f, 66f, 0.5f);
            // RenewBeds runs straight after the summon, before any Update, so strength is still
            // zero. The check wants both handles renewed at volume zero rather than stopped or
            // skipped.
            keeper.Summon(WeatherKind.Storm, player.Position, Vector3.UnitX);
            // Clearing first leaves only the calls made by the next RenewBeds in the record.
            recorder.Calls.Clear();
            keeper.RenewBeds(listener);
            if (!recorder.Renewed("weather:rain", out var silentRain) || silentRain.Volume != 0f
                || !recorder.Renewed("weather:wind", out var silentWind) || silentWind.Volume != 0f)
            {
                Console.WriteLine("    at strength zero the beds were " + recorder.Describe() + "; both handles should be renewed at volume zero");
                return false;
            }
            // 200 steps of 0.1 s give twenty seconds, after which strength must read at least
            // 0.999 for the full-volume figures to mean anything.
            for (int i = 0; i < 200; i++) keeper.Update(0.1f, player, null, false, listener);
            if (keeper.Strength < 0.999f || keeper.Current != WeatherKind.Storm)
            {
                Console.WriteLine($"    twenty seconds on the sky is {keeper.Current} at strength {keeper.Strength:0.000}, so the volumes below prove nothing");
                return false;
            }
            recorder.Calls.Clear();
            keeper.RenewBeds(listener);
            // Open-sky weights are 1 for the storm's rain and 0.6 for its wind. For example, a
            // WeatherVolume of 0.5 would give 0.5 and 0.3.
            float rainVolume = 1f * config.WeatherVolume;
            float windVolume = 0.6f * config.WeatherVolume;
            // Besides the volume, the bed must use the named loop and sit exactly at the
            // listener's position.
            if (!recorder.Renewed("weather:rain", out var rain) || MathF.Abs(rain.Volume - rainVolume) > 0.0001f || rain.Name != "rain_loop" || rain.At != listener)
            {
                Console.WriteLine($"    the rain bed came out as {recorder.Describe()}; rain_loop at the listener at {rainVolume:0.000} was due");
                return false;
            }
            if (!recorder.Renewed("weather:wind", out var wind) || MathF.Abs(wind.Volume - windVolume) > 0.0001f || wind.Name != "wind_loop" || wind.At != listener)
            {
                Console.WriteLine($"    the wind bed came out as {recorder.Describe()}; wind_loop at the listener at {windVolume:0.000} was due");
                return false;
            }

            // A roof over the player's head muffles both beds.
            int head = (int)MathF.Floor(player.Position.Y + Player.Height);
            // The head row is the floor of the player's Y plus Player.Height, so the block goes
            // into the cell just above the player's head.
            CoverHead(ground, player, head, BlockType.ShingleDark);
            // One 0.6 s tick runs with the roof in place before the beds are renewed, so the
            // muffled volume is read after the keeper has updated under cover.
            keeper.Update(0.6f, player, null, false, listener);
            recorder.Calls.Clear();
            keeper.RenewBeds(listener);
            // Muffling is a factor of 0.3 on both beds. With WeatherVolume 0.5 that is 0.15 for
            // rain and 0.09 for wind.
            if (!recorder.Renewed("weather:rain", out var roofedRain) || MathF.Abs(roofedRain.Volume - rainVolume * 0.3f) > 0.0001f
                || !recorder.Renewed("weather:wind", out var roofedWind) || MathF.Abs(roofedWind.Volume - windVolume * 0.3f) > 0.0001f)
            {
                Console.WriteLine($"    under a roof the beds were {recorder.Describe()}; {rainVolume * 0.3f:0.000} and {windVolume * 0.3f:0.000} were due");
                return false;
            }
            // The roof is cleared and the keeper ticked again so the blizzard part starts under
            // open sky.
            CoverHead(ground, player, head, BlockType.Air);
            keeper.Update(0.6f, player, null, false, listener);

            keeper.Summon(WeatherKind.Blizzard, player.Position, Vector3.UnitX);
            // A hundred 0.1 s steps, ten seconds, carry the sky from storm to blizzard.
            for (int i = 0; i < 100; i++) keeper.Update(0.1f, player, null, false, listener);
            recorder.Calls.Clear();
            keeper.RenewBeds(listener);
            // Order matters here: the rain stop must appear in the record and come no later than
            // the first renewal of any bed.
            int rainStop = recorder.IndexOfStop("weather:rain");
            int firstRenewal = recorder.FirstRenewal;
            if (rainStop < 0 || firstRenewal < 0 || rainStop > firstRenewal)
            {
                Console.WriteLine("    the blizzard's beds were " + recorder.Describe() + "; the rain should have been stopped before anything was renewed");
                return false;
            }
            // The blizzard's wind is due at weight 1 times WeatherVolume, against the storm's 0.6.
            if (!recorder.Renewed("weather:wind", out var blizzardWind) || MathF.Abs(blizzardWind.Volume - 1f * config.WeatherVolume) > 0.0001f)
            {
                Console.WriteLine($"    the blizzard's wind came out as {recorder.Describe()}; {config.WeatherVolume:0.000} was due");
                return false;
            }

            // The roar is placed near the listener and fades with the distance.
            var second = new WeatherKeeper(new Ground(64) { PendingJobs = 0 }, new Random(31), WeatherTerrain.Level(Biome.Plains, 64));
            var caught = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
            second.Summon(WeatherKind.Tornado, caught.Position, Vector3.UnitX);
            // Twenty seconds with the listener on the player, which lets the funnel form and reach
            // full strength.
            for (int i = 0; i < 200; i++) second.Update(0.1f, caught, null, false, caught.Position);
            // The pattern both requires a standing funnel and binds it for the measurements below.
            if (second.Funnel is not { } funnel || second.Strength < 0.999f)
            {
                Console.WriteLine($"    no funnel stood at full strength ({second.Current} at {second.Strength:0.000}), so the roar proves nothing");
                return false;
            }
            // Funnel.Ground is a horizontal point whose X and Y are world X and Z. The listener
            // goes 40 m along +X from the axis, two voxels above the funnel's GroundY.
            var axis = funnel.Ground;
            var away = new Vector3(axis.X + WorldScale.ToVoxels(40f), funnel.GroundY + 2f, axis.Y);
            recorder.Calls.Clear();
            second.RenewBeds(away);
            // The roar fades linearly to nothing at TornadoRoarMetres. For example, if that were
            // 100, 40 m gives 1 − 0.4 = 0.6 of WeatherVolume. The tolerance is looser than for the
            // other beds.
            float roarVolume = 1f * (1f - 40f / config.TornadoRoarMetres) * config.WeatherVolume;
            if (!recorder.Renewed("weather:tornado", out var roar) || roar.Name != "tornado_loop" || MathF.Abs(roar.Volume - roarVolume) > 0.001f)
            {
                Console.WriteLine($"    the roar came out as {recorder.Describe()}; tornado_loop at {roarVolume:0.000} was due");
                return false;
            }
            // The distance must live in the volume, not in where the sound is placed, so the roar
            // has to sit within 9 voxels of the listener.
            float placed = Vector3.Distance(roar.At, away);
            if (placed > 9f)
            {
                Console.WriteLine($"    the roar was placed {placed:0.0} voxels from the listener; the pan is {config.ThunderPanVoxels} voxels and the distance belongs in the volume");
                return false;
            }
            // Under a funnel the rain bed must still be renewed with a positive volume.
            if (!recorder.Renewed("weather:rain", out var stormRain) || stormRain.Volume <= 0f)
            {
                Console.WriteLine("    under the funnel the beds were " + recorder.Describe() + "; the storm's rain is still falling and must still be heard");
                return false;
            }

            recorder.Calls.Clear();
            // StopBeds has to stop each of the three handles, each one checked by name in the
            // record.
            second.StopBeds();
            foreach (string handle in new[] { "weather:rain", "weather:wind", "weather:tornado" })
            {
                if (recorder.IndexOfStop(handle) < 0)
                {
                    Console.WriteLine($"    leaving the world stopped {recorder.Describe()}; {handle} was left sounding");
                    return false;
                }
            }
            recorder.Calls.Clear();
            // After a stop, a later RenewBeds must bring the tornado and rain beds back.
            second.RenewBeds(away);
            if (!recorder.Renewed("weather:tornado", out _) || !recorder.Renewed("weather:rain", out _))
            {
                Console.WriteLine("    after the stop the beds came back as " + recorder.Describe() + "; the keeper had forgotten they were stopped");
                return false;
            }
            return true;
        }
        finally { Sfx.LoopOverride = previousSink; }
    }

    // A funnel boxed in by mountains demotes to a storm; the wind must ease
    // down to the storm's, never snap or rise on the way.
    public static bool RunTornadoDemoteWindSelfTest()
    {
        // The lambda reads walled each time it is called, so flipping the flag later turns every
        // column except (0, 0) into mountains without rebuilding the terrain.
        bool walled = false;
        var terrain = new WeatherTerrain(
            (x, z) => walled && (x != 0 || z != 0) ? Biome.Mountains : Biome.Plains,
            (_, _) => 64,
            (_, _) => 64);
        var keeper = new WeatherKeeper(new Ground(64) { PendingJobs = 4, MaxPendingJobs = 4 }, new Random(606), terrain);
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
        var config = WeatherTuning.Current;
        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        // 1200 frames at 1/60 s give twenty seconds for the funnel to stand at full strength.
        for (int i = 0; i < 1200; i++) keeper.Update(1f / 60f, player, null, false, player.Position);
        if (keeper.Funnel is null || keeper.Strength < 0.999f)
        {
            Console.WriteLine($"    no funnel stood at full strength ({keeper.Current} at {keeper.Strength:0.000})");
            return false;
        }
        // Reference winds are taken from WeatherLook at strength 1, comparing only the X
        // component, and the standing tornado must match its own look first.
        float tornadoWind = WeatherLook.Of(WeatherKind.Tornado, 1f).WindMetresPerSecond.X;
        float stormWind = WeatherLook.Of(WeatherKind.Storm, 1f).WindMetresPerSecond.X;
        if (MathF.Abs(keeper.Look.WindMetresPerSecond.X - tornadoWind) > 0.001f)
        {
            Console.WriteLine($"    the standing tornado's wind reads {keeper.Look.WindMetresPerSecond.X:0.00} m/s, not the look's {tornadoWind:0.00}");
            return false;
        }

        // Walling in starts only once the funnel stands. The loop ticks for at most 180 frames,
        // three seconds, until Funnel goes null, then one more frame settles the demote.
        walled = true;
        for (int i = 0; i < 180 && keeper.Funnel is not null; i++) keeper.Update(1f / 60f, player, null, false, player.Position);
        keeper.Update(1f / 60f, player, null, false, player.Position);
        if (keeper.Current != WeatherKind.Storm || keeper.Strength < 0.999f)
        {
            Console.WriteLine($"    the boxed-in funnel left the sky {keeper.Current} at strength {keeper.Strength:0.000}, not a storm at full strength");
            return false;
        }
        float afterDemote = keeper.Look.WindMetresPerSecond.X;
        // One frame after the demote the wind may have moved at most 0.25 m/s from the tornado's
        // value.
        if (MathF.Abs(afterDemote - tornadoWind) > 0.25f)
        {
            Console.WriteLine($"    one frame after the demote the wind reads {afterDemote:0.00} m/s; it snapped from {tornadoWind:0.00} toward {stormWind:0.00}");
            return false;
        }
        float last = afterDemote;
        // For RampSeconds plus one second the X wind must never rise by more than 0.0001 from one
        // frame to the next. It must then end within 0.001 of the storm's wind.
        for (float elapsed = 0f; elapsed < config.RampSeconds + 1f; elapsed += 1f / 60f)
        {
            keeper.Update(1f / 60f, player, null, false, player.Position);
            if (keeper.Look.WindMetresPerSecond.X > last + 0.0001f)
            {
                Console.WriteLine($"    the wind rose from {last:0.000} to {keeper.Look.WindMetresPerSecond.X:0.000} m/s while crossing to the storm's");
                return false;
            }
            last = keeper.Look.WindMetresPerSecond.X;
        }
        if (MathF.Abs(last - stormWind) > 0.001f)
        {
            Console.WriteLine($"    a ramp after the demote the wind stands at {last:0.00} m/s; the storm's {stormWind:0.00} was due");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Grabs a player on the funnel's axis, then checks the carry height, the sideways throw, the
    /// landing damage, the sense of the swirl for both spin signs, and the speed cap far from the
    /// axis.
    /// </summary>
    public static bool RunTornadoReliefSelfTest()
    {
        var previous = WeatherTuning.Current;
        // Setting the minimum and maximum carry to the same 12 m fixes how high the carry goes.
        // StrikeDamage is zeroed so the health check below compares against the landing cost
        // alone.
        WeatherTuning.Swap(new WeatherConfig { TornadoCarryMinMetres = 12f, TornadoCarryMaxMetres = 12f, StrikeDamage = 0f });
        try
        {
            var config = WeatherTuning.Current;
            // TakeHold hands back the ground the player moves on, the keeper, the player, the
            // ground height and the lines announced during the grab.
            if (!TakeHold(4242, out var held, out var keeper, out var player, out float ground, out var announcements))
            {
                Console.WriteLine("    the funnel never took hold of a player standing on its axis");
                return false;
            }
            // The grab must announce its line exactly once.
            if (announcements.Count(line => line == "CAUGHT BY THE STORM") != 1)
            {
                Console.WriteLine($"    the grab announced {announcements.Count} line(s): {string.Join(", ", announcements)}");
                return false;
            }
            // Despite its name, lowest is fed through MathF.Max, so it ends holding the highest Y
            // the player reached.
            float startX = player.Position.X, startZ = player.Position.Z, lowest = player.Position.Y;
            bool released = false;
            // Up to 600 frames, ten seconds. Player physics runs before the keeper each frame,
            // released stays set once the hold is lost, and the loop ends on the first grounded
            // frame after release.
            for (int i = 0; i < 600; i++)
            {
                player.Update(held, 1f / 60f, Vector3.Zero, false, false, false);
                keeper.Update(1f / 60f, player, null, false, player.Position);
                lowest = MathF.Max(lowest, player.Position.Y);
                released |= !keeper.Holding;
                if (released && player.OnGround) break;
            }
            if (!released || !player.OnGround)
            {
                Console.WriteLine($"    ten seconds on the player is {(released ? "still in the air" : "still held")} at y = {player.Position.Y:0.0}");
                return false;
            }
            // Height is halved to go from voxels to metres, matching the halving used for
            // distances below. The expected carry adds the throw-up speed squared over 60 to
            // CarryFor at full strength. For example, a carry of 12 and a throw-up speed of 6 give
            // 12.6 m, accepted from 11.6 to 14.6.
            float carried = (lowest - ground) * 0.5f;
            float expected = TornadoLaunch.CarryFor(1f, config) + config.TornadoThrowUpMetresPerSecond * config.TornadoThrowUpMetresPerSecond / 60f;
            if (carried < expected - 1f || carried > expected + 2f)
            {
                Console.WriteLine($"    the funnel carried the player {carried:0.0} m; the promised {expected:0.0} m was due");
                return false;
            }
            // Horizontal distance from the grab point to the landing, halved to metres, must be at
            // least 5 m.
            float drift = MathF.Sqrt(((player.Position.X - startX) / 2f) * ((player.Position.X - startX) / 2f)
                + ((player.Position.Z - startZ) / 2f) * ((player.Position.Z - startZ) / 2f));
            if (drift < 5f)
            {
                Console.WriteLine($"    the throw carried the player only {drift:0.0} m sideways");
                return false;
            }
            // The landing cost is the fraction FallCostOf gives for the 12 m carry, times
            // MaxHealth. The health lost must be positive and within 20% of it.
            float landingCost = TornadoLaunch.FallCostOf(config.TornadoCarryMaxMetres, config.TornadoThrowUpMetresPerSecond) * player.MaxHealth;
            float landingTaken = player.MaxHealth - player.Health;
            if (landingCost <= 0f || MathF.Abs(landingTaken - landingCost) > 0.2f * landingCost)
            {
                Console.WriteLine($"    the landing cost {landingTaken:0.0} health; {landingCost:0.0} was due for a {config.TornadoCarryMaxMetres:0} m carry");
                return false;
            }

            // Seeds have their own swirl, so check both turns of it.
            bool anticlockwise = false, clockwise = false;
            // Seeds 1 to 40 are tried until both signs of Spin have been driven. Seeds where the
            // hold fails are skipped.
            for (int seed = 1; seed <= 40 && !(anticlockwise && clockwise); seed++)
            {
                if (!TakeHold(seed, out var editable, out var other, out var body, out float height, out var lines)) continue;
                // A seed is also skipped if it has no funnel or its spin sign has already been
                // seen.
                if (other.Funnel is not { } spinning || (spinning.Spin < 0f ? anticlockwise : clockwise)) continue;
                // The player is put 2 m off the axis along +X, and one frame lets the hold set its
                // velocity.
                body.Position = new Vector3(spinning.Ground.X + WorldScale.ToVoxels(2f), height, spinning.Ground.Y);
                other.Update(1f / 60f, body, null, false, body.Position);
                if (!other.Holding || other.Funnel is not { } still)
                {
                    Console.WriteLine($"    the funnel of seed {seed} let go on the frame its swirl was to be read");
                    return false;
                }
                var around = new Vector2(body.Position.X, body.Position.Z) - still.Ground;
                var motion = new Vector2(body.Velocity.X, body.Velocity.Z);
                // The 2D cross product of the offset from the axis and the horizontal velocity
                // gives the turn sense. For example, offset (4, 0) and velocity (0, 3) give +12,
                // which must match a positive Spin. Zero is rejected because it shows no swirl.
                float turn = around.X * motion.Y - around.Y * motion.X;
                if (turn == 0f || MathF.Sign(turn) != MathF.Sign(still.Spin))
                {
                    Console.WriteLine($"    a funnel spinning at {still.Spin:0.00} rad/s swirled the player the other way (the turn reads {turn:0.000})");
                    return false;
                }
                if (spinning.Spin < 0f) anticlockwise = true; else clockwise = true;
            }
            if (!anticlockwise || !clockwise)
            {
                Console.WriteLine((anticlockwise ? "    forty seeds gave no funnel turning the other way" : "    forty seeds gave no funnel turning clockwise") + ", so only one spin sense was driven");
                return false;
            }

            // Sixty metres off the axis the hold must not hurl the player
            // faster than the swirl and the capped spring allow.
            if (!TakeHold(4242, out var capped, out var someone, out var released_body, out float level, out _)
                || someone.Funnel is not { } standing)
            {
                Console.WriteLine("    no funnel took hold for the spring's cap to be read");
                return false;
            }
            released_body.Position = new Vector3(standing.Ground.X + WorldScale.ToVoxels(60f), level, standing.Ground.Y);
            someone.Update(1f / 60f, released_body, null, false, released_body.Position);
            if (!someone.Holding)
            {
                Console.WriteLine("    the funnel let go on the frame the spring was to be read");
                return false;
            }
            // Horizontal speed in voxels per second is compared against ToVoxels(32), and the
            // message halves both to report metres per second.
            float hurled = new Vector2(released_body.Velocity.X, released_body.Velocity.Z).Length();
            float allowed = WorldScale.ToVoxels(32f);
            if (hurled > allowed)
            {
                Console.WriteLine($"    sixty metres off the axis the hold hurled the player at {hurled / 2f:0.0} m/s; the swirl and the capped spring together allow {allowed / 2f:0.0} m/s");
                return false;
            }
            return true;
        }
        finally { WeatherTuning.Swap(previous); }
    }

    // Seal the player under a lid: the funnel must throw them rather than
    // hold them against the block, and must do so quickly.
    public static bool RunTornadoCarryStopSelfTest()
    {
        // Swap returns the config it replaced, which the finally block restores.
        var previous = WeatherTuning.Swap(new WeatherConfig { TornadoCarryMinMetres = 12f, TornadoCarryMaxMetres = 12f, StrikeDamage = 0f });
        try
        {
            var config = WeatherTuning.Current;
            if (!TakeHold(5150, out var ground, out var keeper, out var player, out float level, out _))
            {
                Console.WriteLine("    the funnel never took hold of a player standing on its axis");
                return false;
            }
            // A 49 by 49 stone slab is laid eight voxels above the ground level, centred on the
            // player's column, so the rising player meets it.
            int ceiling = (int)MathF.Floor(level) + 8;
            int cleanX = (int)MathF.Floor(player.Position.X), cleanZ = (int)MathF.Floor(player.Position.Z);
            for (int dz = -24; dz <= 24; dz++)
                for (int dx = -24; dx <= 24; dx++)
                    ground.Put(cleanX + dx, ceiling, cleanZ + dz, BlockType.Stone);
            float stuck = 0f;
            // Ticks until the hold is lost, giving up at TornadoHoldSeconds plus half a second.
            // stuck counts every held frame, including the rise before the lid is reached.
            while (keeper.Holding && stuck < config.TornadoHoldSeconds + 0.5f)
            {
                player.Update(ground, 1f / 60f, Vector3.Zero, false, false, false);
                keeper.Update(1f / 60f, player, null, false, player.Position);
                stuck += 1f / 60f;
            }
            if (keeper.Holding)
            {
                Console.WriteLine($"    the funnel still had hold after {stuck:0.00} s under the lid");
                return false;
            }
            // The time held against the lid before the throw is capped.
            float heldBudget = 0.46666667f;
            if (stuck > heldBudget)
            {
                Console.WriteLine($"    the player ground against the lid for {stuck:0.00} s before the throw; the pinned rule allows {heldBudget:0.00} s");
                return false;
            }
            return true;
        }
        finally { WeatherTuning.Swap(previous); }
    }

    // A dead player is let go of, and a respawned one is not thrown.
    public static bool RunTornadoDeadPlayerSelfTest()
    {
        if (!TakeHold(9001, out var _, out var keeper, out var player, out _, out _))
        {
            Console.WriteLine("    the funnel never took hold of a player standing on its axis");
            return false;
        }
        // Twice MaxHealth is seared and the velocity zeroed, so any motion after the next frame
        // comes from the keeper.
        player.Sear(player.MaxHealth * 2f, false);
        player.Hurl(Vector3.Zero);
        if (player.IsAlive)
        {
            Console.WriteLine("    the player survived being seared to death, so the check proves nothing");
            return false;
        }
        // On the first frame with a dead player the hold must be gone and the velocity still zero.
        keeper.Update(1f / 60f, player, null, false, player.Position);
        if (keeper.Holding || player.Velocity != Vector3.Zero)
        {
            Console.WriteLine($"    the funnel {(keeper.Holding ? "still has hold of" : "let go of")} the dead player and left them moving at {player.Velocity.Length():0.0} voxels a second");
            return false;
        }
        // Three seconds pass before the respawn far from the funnel. On the frame after it, the
        // player must not be moving.
        for (int i = 0; i < 180; i++) keeper.Update(1f / 60f, player, null, false, player.Position);
        player.Respawn(new Vector3(4000.5f, 65f, 4000.5f));
        keeper.Update(1f / 60f, player, null, false, player.Position);
        if (player.Velocity != Vector3.Zero)
        {
            Console.WriteLine($"    the respawned player was thrown at {player.Velocity.Length():0.0} voxels a second by a funnel they had died in");
            return false;
        }
        return true;
    }

    // A funnel still standing after a hundred seconds keeps standing through
    // a fresh summon over it.
    public static bool RunTornadoHoldSelfTest()
    {
        var config = WeatherTuning.Current;
        var ground = new Ground(64) { PendingJobs = 4, MaxPendingJobs = 4 };
        var terrain = WeatherTerrain.Level(Biome.Plains, 64);
        var keeper = new WeatherKeeper(ground, new Random(1234), terrain);
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };

        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        // A thousand 0.1 s steps, a hundred seconds. The funnel must still be up before the second
        // summon.
        for (int i = 0; i < 1000; i++) keeper.Update(0.1f, player, null, false, player.Position);
        if (keeper.Funnel is null)
        {
            Console.WriteLine($"    the first summon's funnel had already gone at a hundred seconds (the sky reads {keeper.Current})");
            return false;
        }
        // During the second summon the funnel must stay up on every frame. The loop covers
        // SummonSeconds less two seconds; for example, with 30 s that is 280 frames.
        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        for (int i = 0; i < (int)((config.SummonSeconds - 2f) / 0.1f); i++)
        {
            keeper.Update(0.1f, player, null, false, player.Position);
            if (keeper.Funnel is null)
            {
                Console.WriteLine($"    the funnel lifted {i * 0.1f:0} s into a {config.SummonSeconds:0} s summon; the sky reads {keeper.Current}");
                return false;
            }
        }
        return true;
    }

    // Torn cells heal in batches no larger than the cap, both on their own
    // once the repair window has passed and when the whole ledger is asked back.
    public static bool RunTornadoHealingLedgerSelfTest()
    {
        // A bare ledger over a fresh ground, with no keeper involved.
        var ground = new Ground(63);
        var scars = new WeatherScars(ground, 4500);
        float span = WeatherTuning.Current.TornadoRepairSeconds;

        // At least 300 cells are needed so the drain takes several capped batches.
        var cells = TornadoBite.Cells(ground, (_, _, _) => false, (_, _) => false, 16, 16, 63, 12, 500, 2, new Random(19));
        if (cells.Count < 300)
        {
            Console.WriteLine($"    the floor gave only {cells.Count} cells; three hundred were needed");
            return false;
        }
        // Each torn cell is due to heal once span seconds have passed.
        scars.Tear(cells.Take(300).ToList(), span, null);

        // Measured against the ground, not the ledger: a second past the
        // window exactly one capped batch must have been written.
        int before = ground.SetBlocksCalls;
        // A single update of span plus one second crosses the whole window at once. Exactly one
        // SetBlocks call of 64 cells must result.
        scars.Update(span + 1f);
        if (ground.SetBlocksCalls != before + 1 || ground.LastBatch.Count != 64)
        {
            Console.WriteLine($"    the first frame past the window wrote {ground.SetBlocksCalls - before} batch(es), the last of {ground.LastBatch.Count} cells; one of {64} was due");
            return false;
        }
        int batches = 1;
        // Ticks until the ledger is empty, with 200 batches as a guard against a drain that never
        // ends.
        while (scars.Count > 0 && batches < 200) { scars.Update(1f / 60f); batches++; }
        // Integer division makes this 4 for 300 cells at 64 a batch.
        int drainMinimum = 300 / 64;              // the cap forbids finishing sooner
        if (scars.Count != 0 || batches < drainMinimum)
        {
            Console.WriteLine($"    three hundred cells drained in {batches} frame(s) leaving {scars.Count}; at {64} a frame it takes at least {drainMinimum}");
            return false;
        }

        // Asking for the whole ledger back writes nothing until a tick, and
        // then still yields to the cap.
        scars.Tear(cells.Take(300).ToList(), span, null);
        before = ground.SetBlocksCalls;
        // HealAllSoon must only mark the ledger; the ground's call count may not move until an
        // Update runs.
        scars.HealAllSoon();
        if (ground.SetBlocksCalls != before)
        {
            Console.WriteLine("    asking for the whole ledger back wrote to the ground before a tick had run");
            return false;
        }
        scars.Update(1f / 60f);
        // Even when healing everything, one frame writes exactly the 64-cell cap.
        if (ground.LastBatch.Count != 64)
        {
            Console.WriteLine($"    the cleared sky wrote {ground.LastBatch.Count} cells in one frame; {64} was the cap");
            return false;
        }
        return true;
    }

    // A withdrawn request to heal everything must heal nothing, also when a
    // clear sky is summoned and straight away replaced by a new funnel.
    public static bool RunClearWhileDrainingSelfTest()
    {
        var ground = new Ground(63);
        var scars = new WeatherScars(ground, 4500);
        float span = WeatherTuning.Current.TornadoRepairSeconds;
        var cells = TornadoBite.Cells(ground, (_, _, _) => false, (_, _) => false, 16, 16, 63, 12, 500, 2, new Random(23));
        scars.Tear(cells.Take(200).ToList(), span, null);
        // The request is made and withdrawn at once. The flag must read false, and one frame must
        // heal none of the 200 cells, since their window has not passed.
        scars.HealAllSoon();
        scars.StopHealingAll();
        if (scars.HealingAll) { Console.WriteLine("    the ledger kept the request after it was withdrawn"); return false; }
        scars.Update(1f / 60f);
        if (scars.Count != 200)
        {
            Console.WriteLine($"    a withdrawn request still healed {200 - scars.Count} of the two hundred cells, none of which was due");
            return false;
        }

        const int seed = 4242;
        // A keeper on ground level at 70 with the player standing just above it.
        var world = new WeatherKeeper(new Ground(70) { PendingJobs = 0 }, new Random(seed), WeatherTerrain.Level(Biome.Plains, 70));
        var player = new Player { Position = new Vector3(0.5f, 71f, 0.5f) };
        world.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        // Twenty seconds of funnel must leave at least 150 cells owed, or there is no draining
        // ledger for the clear to act on.
        for (int i = 0; i < 1200; i++) world.Update(1f / 60f, player, null, false, player.Position);
        int owedBeforeClear = world.Scars.Count;
        if (owedBeforeClear < 150)
        {
            Console.WriteLine($"    twenty seconds of funnel left only {owedBeforeClear} cells owed, so a draining ledger was never set up");
            return false;
        }
        world.Summon(WeatherKind.Clear, player.Position, Vector3.UnitX);
        // Straight back into a tornado: the clear's request must not survive it.
        world.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        // Right after the clear and the new tornado, the heal-everything flag must already be off.
        if (world.Scars.HealingAll)
        {
            Console.WriteLine($"    the twist left the clear's request standing over {world.Scars.Count} cells");
            return false;
        }
        int lowestOwed = owedBeforeClear;
        int netHealing = 0;
        // Over one second, lowestOwed keeps the smallest count seen, which must never drop below
        // the count before the clear. netHealing sums only the frames where the count grew, which
        // must happen at least once so the check has something to catch.
        for (int i = 0; i < 60; i++)
        {
            int before = world.Scars.Count;
            world.Update(1f / 60f, player, null, false, player.Position);
            netHealing += Math.Max(0, world.Scars.Count - before);
            lowestOwed = Math.Min(lowestOwed, world.Scars.Count);
        }
        if (lowestOwed < owedBeforeClear)
        {
            Console.WriteLine($"    a second after the twist the ledger had fallen from {owedBeforeClear} cells to {lowestOwed}: the clear was still healing under the new funnel");
            return false;
        }
        if (netHealing == 0)
        {
            Console.WriteLine("    the new funnel took nothing in its first second, so there was nothing for an early heal to take back");
            return false;
        }
        return true;
    }
}
