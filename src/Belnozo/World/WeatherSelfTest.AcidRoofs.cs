using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// Headless proofs of the weather: falls and respawns, the acid rain's
/// damage and hiss, what a surface is roofed against, when a head counts as
/// inside a building, drops kept out of a room, the rain bed's volume and the
/// shelter a parapet gives.
/// </summary>
public static partial class WeatherSelfTest
{
    #region Player tests

    /// <summary>
    /// A throw past the safe fall, a death and a respawn: the respawned player
    /// must owe nothing for the fall they died in. A short drop after a
    /// teleport in mid-rise must cost nothing either.
    /// </summary>
    private static bool TestFallingKills()
    {
        var flat = new Flat();

        var rising = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
        Simulate(rising, flat, Vector3.Zero, 0.5f);
        float before = rising.Position.Y;
        rising.Hurl(new Vector3(0f, WorldScale.ToVoxels(30f), 0f));
        Simulate(rising, flat, Vector3.Zero, 0.5f);
        // The doubled height change over half a second gives metres, so a rise of 3 voxels per
        // half second reads as 1.5; the stage needs more than 6 and must still be rising.
        float risen = (rising.Position.Y - before) * 0.5f;

        if (risen <= 6f || rising.Velocity.Y <= 0f)
        {
            Console.WriteLine($"    half a second in the player is {risen:0.0} m up and "
                + $"{(rising.Velocity.Y > 0f ? "rising" : "falling")}; the check needs a rise past the safe fall");
            return false;
        }

        // Searing the whole health, piercing, kills the player in mid-air without any
        // landing.
        rising.Sear(rising.Health, piercing: true);
        if (rising.IsAlive)
        {
            Console.WriteLine("    the player survived a sear of their whole health");
            return false;
        }

        // The respawn puts the player back at the throw's starting height, which ends the fall
        // they died in; a second of settling must then cost nothing.
        rising.Respawn(new Vector3(0.5f, before, 0.5f));
        Simulate(rising, flat, Vector3.Zero, 1f);
        if (rising.Health != rising.MaxHealth)
        {
            Console.WriteLine($"    the respawned player was charged {rising.MaxHealth - rising.Health:0.0} "
                + "health for the fall they died in");
            return false;
        }

        var teleported = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
        Simulate(teleported, flat, Vector3.Zero, 0.5f);
        teleported.Hurl(new Vector3(0f, WorldScale.ToVoxels(30f), 0f));
        Simulate(teleported, flat, Vector3.Zero, 0.5f);
        if (teleported.Velocity.Y <= 0f)
        {
            Console.WriteLine("    the second player was already falling at the teleport");
            return false;
        }

        // The teleport lands the player three metres above the spot where the throw began, while
        // they are still rising; the fall must be measured from here, not from the peak of the
        // throw.
        teleported.TeleportTo(new Vector3(0.5f, before + WorldScale.ToVoxels(3f), 0.5f));
        // The first six ticks always run, so a player still standing on the ground at the teleport
        // cannot end the loop early; after that the loop stops at the landing, or at 179 ticks,
        // about three seconds.
        for (int i = 0; i < 179 && (i <= 5 || !teleported.OnGround); i++)
        {
            teleported.Update(flat, 1f / 60f, Vector3.Zero, false, false, false);
        }
        if (!teleported.OnGround)
        {
            Console.WriteLine("    the teleported player never landed");
            return false;
        }
        if (teleported.Health != teleported.MaxHealth)
        {
            Console.WriteLine($"    a three-metre drop after the teleport cost "
                + $"{teleported.MaxHealth - teleported.Health:0.0} health: the fall was measured from "
                + "the throw's peak");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Headless proof of the acid rain's arithmetic: the configured damage a
    /// second under open sky and for a wader, nothing under a roof or for a
    /// diver, no hurt sound, a capped tint, a reset regen clock, no
    /// invulnerability afterwards, and nothing in a dungeon or a weak shower.
    /// </summary>
    private static bool TestAcidBurn()
    {
        WeatherConfig cfg = WeatherTuning.Current;

        var recorder = new Recorder();
        Sfx.Override = recorder;
        try
        {
            var ground = new Ground(63);
            int feet = 64;
            ground.Put(20, 70, 20, BlockType.Stone);                              // a roof over one column
            // Three metres of water puts the diver's head under; the 1.5 m puddle wets the wader
            // past the swim threshold with the head in the air.
            for (int y = feet; y < feet + WorldScale.ToVoxelsInt(3f); y++)
                ground.Put(30, y, 30, BlockType.Water);                           // a pool the eyes are under
            for (int y = feet; y < feet + WorldScale.ToVoxelsInt(1.5f); y++)
                ground.Put(40, y, 40, BlockType.Water);                           // a puddle only the boots are under

            var underTheSky = AcidPlayer(10, 10, ground);
            var underARoof = AcidPlayer(20, 20, ground);
            var underTheSurface = AcidPlayer(30, 30, ground);
            var paddling = AcidPlayer(40, 40, ground);

            int head = (int)MathF.Floor(feet + Player.Height);
            // The checks on the stage come first: if the roof is not seen, or the diver and wader
            // are not under and over the surface as meant, the damage results below would mean
            // nothing.
            if (SkyCover.Probe(ground, 20, head, 20, 512, Overhead.AnythingSolid) != Cover.Sheltered
                || !underTheSurface.IsUnderwater || paddling.IsUnderwater || !paddling.IsSwimming)
            {
                Console.WriteLine($"    the stage is wrong: roofed column "
                    + $"{SkyCover.Probe(ground, 20, head, 20, 512, Overhead.AnythingSolid)}, "
                    + $"diver under {underTheSurface.IsUnderwater}, wader under {paddling.IsUnderwater} "
                    + $"and swimming {paddling.IsSwimming} at {paddling.Submersion:P0} - the wader must be past the "
                    + "swim threshold with their head in the air");
                return false;
            }

            var clocks = new Dictionary<Player, AcidRain>
            {
                [underTheSky] = new(),
                [underARoof] = new(),
                [underTheSurface] = new(),
                [paddling] = new(),
            };
            // The clock runs in 1/60 s steps for six seconds, so each player takes about 360 ticks
            // and the expected loss is six seconds' worth of the configured damage.
            for (float t = 0f; t < 6f; t += 1f / 60f)
                foreach (var (player, rain) in clocks)
                    rain.Tick(1f / 60f, ground, player, WeatherKind.AcidRain, 1f, false, cfg);

            float expected = cfg.AcidDamagePerSecond * 6f;
            foreach (var (name, player, burns) in new[]
                     {
                         ("open", underTheSky, true),
                         ("roofed", underARoof, false),
                         ("diver", underTheSurface, false),
                         ("wader", paddling, true),
                     })
            {
                float lost = player.MaxHealth - player.Health;
                // The burn may stray 20% from the configured rate, which allows for tick rounding
                // and cooldowns; a sheltered player must lose exactly nothing.
                bool ok = burns ? MathF.Abs(lost - expected) <= expected * 0.20f : lost == 0f;
                if (!ok)
                {
                    Console.WriteLine($"    the {name} player lost {lost:0.0} health in six seconds; "
                        + $"{(burns ? $"about {expected:0}" : "none")} was due");
                    return false;
                }
            }

            if (recorder.Count("player_hurt") != 0)
            {
                Console.WriteLine($"    the rain played player_hurt {recorder.Count("player_hurt")} time(s)");
                return false;
            }
            if (underTheSky.DamageFlash <= 0f || underTheSky.DamageFlash > cfg.AcidStingFlash + 1e-6f)
            {
                Console.WriteLine($"    the open player's damage tint is {underTheSky.DamageFlash}; "
                    + $"a sting of at most {cfg.AcidStingFlash} was due");
                return false;
            }
            if (underTheSky.TimeSinceCombat != 0f)
            {
                Console.WriteLine($"    the open player's regen clock reads {underTheSky.TimeSinceCombat}; "
                    + "the sear should have reset it");
                return false;
            }

            // The burn is damage, not a ban on damage: a blow that lands after
            // the sting must land in full.
            float before = underTheSky.Health;
            underTheSky.ApplyDamage(10f, Vector3.Zero, null);
            if (MathF.Abs(before - underTheSky.Health - 10f) > 0.001f)
            {
                Console.WriteLine($"    a blow of 10 after the rain took {before - underTheSky.Health}; "
                    + "the rain handed out invulnerability");
                return false;
            }

            // The second sear lands on a dead player and must leave health at zero, not take it
            // below.
            underTheSky.Sear(underTheSky.Health, piercing: true);
            underTheSky.Sear(5f, piercing: true);
            if (underTheSky.Health != 0f)
            {
                Console.WriteLine($"    searing a dead player left health at {underTheSky.Health}");
                return false;
            }

            // A dungeon refuses everyone in it, and so does a weak shower.
            var dungeon = AcidPlayer(12, 12, ground);
            var dungeonRain = new AcidRain();
            var showerRain = new AcidRain();
            // Both clocks tick the same player for six seconds: one with the dungeon flag set, one
            // at strength 0.1. Either clock doing damage would show in the one health check.
            for (float t = 0f; t < 6f; t += 1f / 60f)
            {
                dungeonRain.Tick(1f / 60f, ground, dungeon, WeatherKind.AcidRain, 1f, true, cfg);
                showerRain.Tick(1f / 60f, ground, dungeon, WeatherKind.AcidRain, 0.1f, false, cfg);
            }
            if (dungeon.Health != dungeon.MaxHealth)
            {
                Console.WriteLine($"    a player in a dungeon, or under a shower at strength 0.1, lost "
                    + $"{dungeon.MaxHealth - dungeon.Health:0.0} health");
                return false;
            }

            return true;
        }
        finally
        {
            Sfx.Override = null;
        }
    }

    /// <summary>
    /// Six seconds of searing must hear the hiss between once and once per
    /// cooldown, never once per tick.
    /// </summary>
    private static bool TestSirenCooldown()
    {
        WeatherConfig cfg = WeatherTuning.Current;
        var recorder = new Recorder();
        Sfx.Override = recorder;
        try
        {
            var ground = new Ground(63);
            var player = new Player { Position = new Vector3(10.5f, 64f, 10.5f) };
            // A tick of zero length settles the player's state on the ground before the rain
            // starts.
            player.Update(ground, 0f, Vector3.Zero, false, false, false);
            var rain = new AcidRain();

            int ticks = 0;
            const float seconds = 6f, step = 1f / 60f;
            for (float t = 0f; t < seconds; t += step)
                if (rain.Tick(step, ground, player, WeatherKind.AcidRain, 1f, false, cfg))
                    ticks++;

            // Dividing six seconds by the hiss cooldown and rounding up gives the most hisses
            // allowed; at least one must be heard, which proves the searing was reached.
            int most = (int)MathF.Ceiling(seconds / cfg.AcidHissSeconds);
            int heard = recorder.Count("acid_hiss");
            if (heard > most || heard == 0)
            {
                Console.WriteLine($"    {heard} hisses in six seconds over {ticks} searing ticks; "
                    + $"between one and {most} were due");
                return false;
            }
            return true;
        }
        finally
        {
            Sfx.Override = null;
        }
    }

    #endregion
    #region Overhead tests

    /// <summary>
    /// The probe and the roof it reports: open sky, a slab far up, glass, a
    /// grass tuft, water, an unloaded column and a slab high up, and a walk
    /// whose limit stops short of a slab or reaches it.
    /// </summary>
    private static bool TestSkyCover()
    {
        var ground = new Ground(63);
        ground.Put(6, 104, 6, BlockType.Stone);        // a slab forty voxels up
        ground.Put(7, 80, 7, BlockType.Glass);         // a pane of glass
        ground.Put(8, 66, 8, BlockType.GrassTuft);     // a grass tuft
        ground.Put(9, 70, 9, BlockType.Water);         // water
        ground.Unloaded.Add((10, 10));                 // an unloaded column
        ground.Put(11, 200, 11, BlockType.Stone);      // a slab high up

        foreach (var (what, x, expect, roof) in new (string, int, Cover, int?)[]
                 {
                     ("nothing above", 5, Cover.Open, null),
                     ("a slab forty voxels up", 6, Cover.Sheltered, 104),
                     ("a pane of glass", 7, Cover.Sheltered, 80),
                     ("a grass tuft", 8, Cover.Open, null),
                     ("water", 9, Cover.Open, null),
                     ("an unloaded column", 10, Cover.Unknown, 64),
                     ("a slab high up", 11, Cover.Sheltered, 200),
                 })
        {
            var probe = SkyCover.Probe(ground, x, 64, x, 512, Overhead.AnythingSolid);
            var roofAt = SkyCover.RoofAbove(ground, x, 64, x, 512, Overhead.AnythingSolid);
            if (probe != expect || roofAt != roof)
            {
                Console.WriteLine($"    under {what} the probe says {probe} with a roof at {roofAt?.ToString() ?? "none"}; "
                    + $"{expect} with {roof?.ToString() ?? "none"} was due");
                return false;
            }
            if (SkyCover.IsOpen(ground, x, 64, x) != (expect == Cover.Open))
            {
                Console.WriteLine($"    under {what} IsOpen says {SkyCover.IsOpen(ground, x, 64, x)}");
                return false;
            }
        }

        // A walk given less room stops short of the slab; one given the
        // slab's own height still finds it.
        if (SkyCover.Probe(ground, 11, 64, 11, 150, Overhead.AnythingSolid) != Cover.Open
            || SkyCover.RoofAbove(ground, 11, 64, 11, 150, Overhead.AnythingSolid).HasValue)
        {
            Console.WriteLine("    a walk stopped at 150 still found the slab at 200");
            return false;
        }
        if (SkyCover.Probe(ground, 11, 64, 11, 200, Overhead.AnythingSolid) != Cover.Sheltered)
        {
            Console.WriteLine("    a walk to 200 missed the slab at 200: the lid is exclusive");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The one roof question at the ears: a block in the ears' cell or over
    /// it, a lid at the shelter ceiling and one voxel past it, and foliage,
    /// which never roofs.
    /// </summary>
    private static bool TestRoofed()
    {
        var ground = new Ground(63);
        // The shelter ceiling at ear height 66 marks where the drops start; a lid at that height
        // counts as a roof and one voxel above it does not.
        int ceiling = SkyCover.ShelterCeiling(66);
        ground.Put(1, 66, 1, BlockType.Cobble);             // block filling the ears' own cell
        ground.Put(2, 67, 2, BlockType.Cobble);             // block one voxel over the ears
        ground.Put(3, ceiling, 3, BlockType.Cobble);        // lid at the shelter ceiling
        ground.Put(4, ceiling + 1, 4, BlockType.Cobble);    // lid one voxel past it
        ground.Put(5, 66, 5, BlockType.LeavesOak);          // foliage at the ears...
        ground.Put(5, 67, 5, BlockType.LeavesOak);          // ...and over them

        foreach (var (what, x, covered) in new[]
                 {
                     ("a block filling the ears' own cell", 1, true),
                     ("a block one voxel over the ears", 2, true),
                     ("a lid at the height the drops start", 3, true),
                     ("a lid one voxel above where the drops start", 4, false),
                     ("leaves at the ears and over them", 5, false),
                     ("nothing at all", 6, false),
                 })
        {
            if (SkyCover.Roofed(ground, x, 66, x) != covered)
            {
                Console.WriteLine($"    with {what} the one roof question answers {!covered}; {covered} was due");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The enclosure test: open ground, a canopy, a bare lid, a market
    /// awning, a walled hall under a narrow roof and a hedge round it; then a
    /// roof with the world still streaming round it, a head whose own column
    /// has not streamed in, and unloaded columns weighed exactly as walls.
    /// </summary>
    private static bool TestInsideAWalledBuilding()
    {
        var ground = new Ground(63);
        if (SkyCover.Inside(ground, 0, 66, 0))
        {
            Console.WriteLine("    open ground read as inside a building");
            return false;
        }

        PlaceOnHead(BlockType.LeavesOak, ref ground);
        if (SkyCover.Inside(ground, 0, 66, 0))
        {
            Console.WriteLine("    a canopy read as a building: standing under an oak is standing out in the rain");
            return false;
        }

        // A shingle lid alone on the head column, with no walls, is still outdoors, since the sky
        // reaches the head from the sides.
        PlaceOnHead(BlockType.ShingleDark, ref ground);
        if (SkyCover.Inside(ground, 0, 66, 0))
        {
            Console.WriteLine("    a bare lid on nothing read as a building: the rain is falling four metres away on every side of it");
            return false;
        }

        // Air is put back in place of the lid so that it does not stay for the awning and hall
        // stages that follow.
        PlaceOnHead(BlockType.Air, ref ground);

        // The narrow roof: a market awning, open under it.
        for (int z = -1; z <= 1; z++)
            for (int x = -1; x <= 1; x++)
                ground.Put(x, 72, z, BlockType.AwningRed);
        if (SkyCover.Inside(ground, 0, 66, 0))
        {
            Console.WriteLine("    a market awning read as a building: the sky reaches the head a step away");
            return false;
        }

        // A walled hall built around a narrow roof.
        for (int z = -2; z <= 2; z++)
            for (int x = -2; x <= 2; x++)
                ground.Put(x, 72, z, BlockType.ShingleDark);
        // The plaster walls go around the 5x5 roof; the same walls in leaves below must then make
        // it outdoors again, since foliage never shelters.
        PlaceHallWalls(BlockType.Plaster, ref ground);
        if (!SkyCover.Inside(ground, 0, 66, 0))
        {
            Console.WriteLine("    a walled room under a narrow roof did not read as inside");
            return false;
        }

        PlaceHallWalls(BlockType.LeavesOak, ref ground);
        if (SkyCover.Inside(ground, 0, 66, 0))
        {
            Console.WriteLine("    a hedge round a narrow roof read as a building");
            return false;
        }

        // A roof whose surroundings have not streamed in yet.
        var remeshed = new Ground(63);
        for (int z = -1; z <= 1; z++)
            for (int x = -1; x <= 1; x++)
                remeshed.Put(x, 72, z, BlockType.ShingleDark);
        // Only the roof's own 3x3 has streamed in, out to eight voxels on every side, so the roof
        // alone must carry the verdict of inside.
        for (int z = -8; z <= 8; z++)
            for (int x = -8; x <= 8; x++)
                if (Math.Abs(x) > 1 || Math.Abs(z) > 1)
                    remeshed.Unloaded.Add((x, z));
        if (!SkyCover.Inside(remeshed, 0, 66, 0))
        {
            Console.WriteLine("    a roof with the world still streaming round it read as outdoors");
            return false;
        }

        var streaming = new Ground(63);
        for (int z = -16; z <= 16; z++)
            for (int x = -16; x <= 16; x++)
                streaming.Unloaded.Add((x, z));
        streaming.WorldCalls = 0;
        float shelter = SkyCover.Shelter(streaming, 0, 66, 0);
        int calls = streaming.WorldCalls;
        // Three reads a column over every column means the unloaded head column did not cut the
        // walk short; each unloaded column is still asked about in full.
        if (shelter < 1f || calls != 3 * SkyCover.ShelterColumns)
        {
            Console.WriteLine($"    a head whose own column has not streamed in reads {shelter:0.000} sheltered "
                + $"at {calls} asks of the world; fully inside at {3 * SkyCover.ShelterColumns} - three a column, "
                + "every one of them read - is what this file settled on");
            return false;
        }

        // A column that has not arrived weighs exactly what a stone column does.
        foreach (var (what, missing) in new (string, Func<int, int, bool>)[]
                 {
                     ("one column beside the head", (x, z) => x == 1 && z == 0),
                     ("everything past three voxels", (x, z) => Math.Abs(x) > 3 || Math.Abs(z) > 3),
                     ("a quarter of the disc", (x, z) => x > 0 && z > 0),
                     ("the head's own column", (x, z) => x == 0 && z == 0),
                 })
        {
            var unloaded = new Ground(63);
            var walled = new Ground(63);
            // The unloaded and walled grids cover the same columns, and the stone runs from the
            // boots to one past the shelter ceiling, so both grounds differ only in how those
            // columns are known.
            for (int z = -17; z <= 17; z++)
                for (int x = -17; x <= 17; x++)
                {
                    if (!missing(x, z))
                        continue;
                    unloaded.Unloaded.Add((x, z));
                    for (int y = 64; y <= SkyCover.ShelterCeiling(66) + 1; y++)
                        walled.Put(x, y, z, BlockType.Stone);
                }
            float streamed = SkyCover.Shelter(unloaded, 0, 66, 0);
            float stone = SkyCover.Shelter(walled, 0, 66, 0);
            // A tolerance of 0.0001 asks for the same weight, not a near one: an unloaded column
            // that counted for more or less than stone would show here.
            if (MathF.Abs(streamed - stone) > 0.0001f)
            {
                Console.WriteLine($"    with {what} still streaming a head in an open field reads {streamed:0.0000} sheltered, "
                    + $"where the same field with stone standing in those columns reads {stone:0.0000}; "
                    + "a column that has not arrived is worth a wall and nothing more");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Once the roof cache has settled, no drop falls into a room under a
    /// stone lid or a closed room, while a canopy lets drops through.
    /// </summary>
    private static bool TestDropsIndoors()
    {
        WeatherConfig cfg = WeatherTuning.Current;
        var camera = new Vector3(0.5f, 67.5f, 0.5f);
        if (WeatherLook.Of(WeatherKind.Storm, 1f).Precip != Precip.Rain)
        {
            Console.WriteLine("    a storm at full intensity is not raining, so this proves nothing");
            return false;
        }

        var drops = new List<DrawnDrop>();
        foreach (var (what, room) in new[]
                 {
                     ("a stone lid", RoofedGround(BlockType.Stone, false)),
                     ("a closed room", RoofedGround(BlockType.Plaster, true)),
                 })
        {
            var roofs = new RoofCache();
            // 240 frames at 0.05 s let the roof cache settle over twelve seconds; then only the
            // next 60 frames are counted, and a single drop in the room fails the test.
            for (int i = 0; i < 240; i++)
                DropsIndoors(room, roofs, drops, 0.05f * i, cfg, camera);
            int worst = 0;
            for (int i = 0; i < 60; i++)
                worst = Math.Max(worst, DropsIndoors(room, roofs, drops, 12f + 0.05f * i, cfg, camera));
            if (worst > 0)
            {
                Console.WriteLine($"    under {what}, four seconds in, a settled second still let {worst} drops through into the room");
                return false;
            }
        }

        // The same settling is used under the canopy, so when no drop comes through, the fault is
        // that leaves were read as a roof and not that the cache was slow.
        var canopy = RoofedGround(BlockType.LeavesOak, false);
        var canopyRoofs = new RoofCache();
        int through = 0;
        for (int i = 0; i < 240; i++)
            DropsIndoors(canopy, canopyRoofs, drops, 0.05f * i, cfg, camera);
        for (int i = 0; i < 60; i++)
            through = Math.Max(through, DropsIndoors(canopy, canopyRoofs, drops, 12f + 0.05f * i, cfg, camera));
        if (through == 0)
        {
            Console.WriteLine("    a canopy kept every drop off: the tree was treated as a roof");
            return false;
        }

        return true;
    }

    #endregion
    #region Keeper tests

    /// <summary>
    /// The rain bed's volume under a full storm: full under open sky and a
    /// canopy, softened under a bare lid, and muffled in a walled hall, which
    /// is the only one of them the keeper calls inside.
    /// </summary>
    private static bool TestRainBedVolume()
    {
        var recorder = new LoopRecorder();
        // The loop sink in place before the test is kept and put back afterwards, not cleared, so
        // whatever was set before is not lost.
        ILoopSink saved = Sfx.LoopOverride;
        Sfx.LoopOverride = recorder;
        try
        {
            WeatherConfig cfg = WeatherTuning.Current;
            var ground = new Ground(64) { PendingJobs = 0 };
            var keeper = new WeatherKeeper(ground, new Random(5), WeatherTerrain.Level(Biome.Plains, 64));
            var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
            var ears = new Vector3(0.5f, 66f, 0.5f);
            int head = (int)MathF.Floor(player.Position.Y + Player.Height);

            keeper.Summon(WeatherKind.Storm, player.Position, Vector3.UnitX);
            // Twenty seconds at 0.1 s steps let the storm rise to full strength; below 0.999 the
            // volume limits below would be meaningless.
            for (int i = 0; i < 200; i++)
                keeper.Update(0.1f, player, null, false, ears);
            if (keeper.Strength < 0.999f || keeper.Current != WeatherKind.Storm)
            {
                Console.WriteLine($"    twenty seconds on the sky is {keeper.Current} at strength {keeper.Strength:0.000}, "
                    + "so the volumes below prove nothing");
                return false;
            }

            float full = cfg.WeatherVolume;
            // The walled hall is the only case held to one exact volume, 30% of full; the bare lid
            // may fall anywhere from 55% to 80%.
            float muffled = full * 0.3f;
            foreach (var (what, roof, walls, least, most, inside) in new[]
                     {
                         ("open sky", BlockType.Air, BlockType.Air, full, full, false),
                         ("a canopy", BlockType.LeavesOak, BlockType.Air, full, full, false),
                         ("a bare lid with no walls under it", BlockType.ShingleDark, BlockType.Air, full * 0.55f, full * 0.8f, false),
                         ("a walled hall", BlockType.ShingleDark, BlockType.Plaster, muffled, muffled, true),
                     })
            {
                SetRoof(roof, ground, head);
                WallPlate(ground, head, walls);
                // A 0.6 s update lets the keeper pick up the new roof and walls; the calls are
                // then cleared, so RenewBeds records only this case's bed.
                keeper.Update(0.6f, player, null, false, ears);
                recorder.Calls.Clear();
                keeper.RenewBeds(ears);
                if (keeper.Inside != inside)
                {
                    Console.WriteLine($"    under {what} the keeper says inside is {keeper.Inside}; {inside} was due");
                    return false;
                }
                if (!recorder.Renewed("weather:rain", out LoopRecorder.Call bed)
                    || bed.Volume < least - 0.0001f || bed.Volume > most + 0.0001f)
                {
                    Console.WriteLine($"    under {what} the rain bed was {recorder.Describe()}; "
                        + $"between {least:0.000} and {most:0.000} was due");
                    return false;
                }
            }

            return true;
        }
        finally
        {
            Sfx.LoopOverride = saved;
        }
    }

    /// <summary>
    /// Behind a chest-high parapet the keeper's shelter is what the ears
    /// read, not what the boots read.
    /// </summary>
    private static bool TestParapet()
    {
        var ground = new Ground(64) { PendingJobs = 0 };
        var keeper = new WeatherKeeper(ground, new Random(11), WeatherTerrain.Level(Biome.Plains, 64));
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
        var ears = new Vector3(0.5f, 66f, 0.5f);
        int boots = (int)MathF.Floor(player.Position.Y);
        int head = (int)MathF.Floor(player.Position.Y + Player.Height);

        // The parapet is two voxels high and stands four voxels out on every side, so it covers
        // the boots and leaves the ears' height open.
        for (int y = 0; y < 2; y++)
            for (int i = -4; i <= 4; i++)
            {
                ground.Put(i, boots + y, -4, BlockType.Cobble);
                ground.Put(i, boots + y, 4, BlockType.Cobble);
                ground.Put(-4, boots + y, i, BlockType.Cobble);
                ground.Put(4, boots + y, i, BlockType.Cobble);
            }

        float atEars = SkyCover.Shelter(ground, 0, head, 0);
        float atBoots = SkyCover.Shelter(ground, 0, boots, 0);
        // The boots must read at least 0.2 more sheltered than the ears, or a keeper reading the
        // boots could not be told apart from one reading the ears.
        if (atBoots - atEars < 0.2f)
        {
            Console.WriteLine($"    the stage is wrong: the parapet reads {atBoots:0.000} at the boots and {atEars:0.000} "
                + "at the ears, so the two heights prove nothing apart");
            return false;
        }

        keeper.Summon(WeatherKind.Storm, player.Position, Vector3.UnitX);
        for (int i = 0; i < 200; i++)
            keeper.Update(0.1f, player, null, false, ears);
        if (MathF.Abs(keeper.Shelter - atEars) > 0.01f)
        {
            Console.WriteLine($"    behind a chest-high parapet the keeper reads {keeper.Shelter:0.000} sheltered; "
                + $"the ears read {atEars:0.000} and the boots {atBoots:0.000}");
            return false;
        }

        return true;
    }

    #endregion
}
