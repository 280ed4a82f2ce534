using System.Numerics;
using System.Collections.Concurrent;
using Belnozo.Core;
using Belnozo.World.Features;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    /// <summary>
    /// Summons a tornado on a plain, stands the player under its funnel and runs until the
    /// keeper takes hold of the player. Returns whether it did, with the player's last height
    /// and every announcement the keeper made.
    /// </summary>
    private static bool TakeHold(int seed, out Ground ground, out WeatherKeeper keeper, out Player player, out float grabY, out List<string> told)
    {
        // The pending-job count is set equal to its maximum, and both go through the same
        // TornadoBite.MayBite gate that Bite uses below.
        ground = new Ground(64) { PendingJobs = 4, MaxPendingJobs = 4 };
        keeper = new WeatherKeeper(ground, new Random(seed), WeatherTerrain.Level(Biome.Plains, 64));
        player = new Player { Position = new Vector3(0.5f, 65, 0.5f) };
        grabY = 0f;
        told = new List<string>();
        keeper.Announce += told.Add;
        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        // One tick first so the summoned tornado exists as a funnel before its position is read;
        // with no funnel the run reports no hold.
        keeper.Update(1f / 60f, player, null, false, player.Position);
        if (keeper.Funnel is not { } tornado) return false;
        // The funnel's ground point is two-dimensional: its Y is the world Z, so the player stands
        // at the funnel's column at height 65.
        player.Position = new Vector3(tornado.Ground.X, 65f, tornado.Ground.Y);
        // Three hundred ticks at 60 per second give the keeper five seconds to take hold.
        for (var i = 0; i < 300; i++)
        {
            // The player moves before the keeper ticks, so the keeper judges the settled position.
            // grabY is taken before the keeper's tick, so on a hold it is the height the player
            // had when the hold began.
            player.Update(ground, 1f / 60f, Vector3.Zero, false, false, false, null);
            grabY = player.Position.Y;
            keeper.Update(1f / 60f, player, null, false, player.Position);
            if (keeper.Holding) return true;
        }
        return false;
    }

    private static void Simulate(Player player, IVoxelSource world, Vector3 wish, float seconds, bool jump = false)
    {
        // The tick count is the truncated seconds divided by one sixtieth; half a second gives 30
        // steps.
        for (var i = 0; i < (int)(seconds / (1f / 60f)); i++)
            player.Update(world, 1f / 60f, wish, jump, false, false, null);
    }

    /// <summary>Bites at the point through the same gate the keeper applies: a bite tears a
    /// scar or it does not happen.</summary>
    private static int Bite(Ground ground, WeatherScars scars, int cx, int cz, int groundY, System.Random rand)
    {
        var cfg = WeatherTuning.Current;
        // This is the same gate the keeper applies, so a bite the gate refuses tears nothing and
        // reports zero.
        if (!TornadoBite.MayBite(ground.PendingJobs, ground.MaxPendingJobs)) return 0;
        var points = TornadoBite.Cells(ground, (x, y, z) => ground.OverrideAt(x, y, z) is not null,
            ground.FeatureAt, cx, cz, groundY,
            WorldScale.ToVoxelsInt(cfg.TornadoBaseRadiusMetres), cfg.TornadoBiteColumns, cfg.TornadoBiteDepth, rand);
        // The count returned is the number of cells scarred; each scar is given the configured
        // repair time.
        return scars.Tear(points, cfg.TornadoRepairSeconds, null);
    }

    /// <summary>
    /// Land between 96 and 160 voxels high with no feature within a tornado's reach of it,
    /// searched outward along the four axes.
    /// </summary>
    private static bool TryFindBiteSpot(VoxelWorld world, out int bx, out int bz, out int by)
    {
        var generator = world.Generator;
        var reach = WorldScale.ToVoxelsInt(WeatherTuning.Current.TornadoBaseRadiusMetres);
        for (var step = 0; step < 40; step++)
        {
            foreach (var (sx, sz) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) })
            {
                // Each probe sits 16 into a 32-voxel cell, walking outward along one axis. At step
                // 0 all four directions probe (16, 16). At step 2 along -X the probe is at (-48,
                // 16).
                var x = sx * step * 32 + 16;
                var z = sz * step * 32 + 16;
                var height = generator.GetHeight(x, z);
                // Only heights above 96 and up to 160 inclusive are accepted.
                if (height <= 96 || height > 160) continue;
                var featured = false;
                // The feature check covers a square 2·reach+1 wide around the probe and stops at
                // the first featured column.
                for (var fz = z - reach; fz <= z + reach && !featured; fz++)
                    for (var fx = x - reach; fx <= x + reach && !featured; fx++)
                        featured = world.FeatureAt(fx, fz);
                if (featured) continue;
                bx = x;
                bz = z;
                by = height;
                return true;
            }
        }
        bx = bz = by = 0;
        return false;
    }

    /// <summary>
    /// Somewhere the world is known to put a settlement, found through the generator's own
    /// feature registry.
    /// </summary>
    private static bool TryFindVillageColumn(TerrainGenerator generator, out int vx, out int vz)
    {
        var near = new List<WorldFeature>();
        // The search box doubles its half-width from 2048 to 4096 to 8192, and the first plaza
        // found wins.
        for (var half = 2048; half <= 8192; half *= 2)
        {
            generator.Features.Collect(new RectI(-half, -half, half, half), near);
            foreach (var featured in near)
            {
                if (featured is not PlazaFeature plaza) continue;
                vx = plaza.Site.X;
                vz = plaza.Site.Z;
                return true;
            }
        }
        vx = vz = 0;
        return false;
    }

    private static bool TryFindBareColumn(TerrainGenerator generator, out int px, out int pz)
    {
        for (var i = 0; i < 64; i++)
        {
            // Probes step diagonally from (333, -777). The second probe is (430, -724). A column
            // counts as bare only when no feature at all covers it.
            var x = 333 + i * 97;
            var z = -777 + i * 53;
            if (generator.Features.At(x, z).Count != 0) continue;
            px = x;
            pz = z;
            return true;
        }
        px = pz = 0;
        return false;
    }

    /// <summary>Directions spread evenly over the sphere along a Fibonacci spiral.</summary>
    private static Vector3[] SkyRays(int count)
    {
        var rays = new Vector3[count];
        // π·(3 − √5) is about 2.39996 radians, so successive rays never line up in a repeating
        // pattern.
        const float GOLDEN = MathF.PI * (3f - 2.236067977f);   // the golden angle
        for (var i = 0; i < count; i++)
        {
            // Heights are centred in equal bands from near +1 down to near -1. With a count of 4
            // they are 0.75, 0.25, -0.25 and -0.75.
            var lift = 1f - 2f * (i + 0.5f) / count;
            // The clamp keeps rounding near the poles from taking the square root of a small
            // negative number.
            var run = MathF.Sqrt(MathF.Max(0f, 1f - lift * lift));
            var spin = GOLDEN * i;
            rays[i] = new Vector3(MathF.Cos(spin) * run, lift, MathF.Sin(spin) * run);
        }
        return rays;
    }

    /// <summary>The repository's source folder, found from wherever the binary runs; null
    /// when there is no repository around it.</summary>
    private static string? SourceTree()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            // The first folder upward that holds a solution file decides the result. If that
            // folder has no src, the answer is null even when a folder higher up might have one.
            if (!dir.EnumerateFiles("*.slnx").Any() && !dir.EnumerateFiles("*.sln").Any()) continue;
            var src = Path.Combine(dir.FullName, "src");
            return Directory.Exists(src) ? src : null;
        }
        return null;
    }

    /// <summary>The text from the first <paramref name="from"/> up to the next
    /// <paramref name="to"/> after it, or empty when either is missing.</summary>
    private static string Between(string text, string from, string to)
    {
        var start = text.IndexOf(from, StringComparison.Ordinal);
        // The search for the end starts after the whole start marker, so a marker that also
        // appears inside the start marker is not matched there. The result keeps the start marker
        // and drops the end marker.
        var end = start < 0 ? -1 : text.IndexOf(to, start + from.Length, StringComparison.Ordinal);
        return start >= 0 && end >= 0 ? text[start..end] : "";
    }

    private static int Occurrences(string text, string of)
    {
        var count = 0;
        // Matches are counted without overlap: "aaaa" holds "aa" twice.
        for (var at = 0; (at = text.IndexOf(of, at, StringComparison.Ordinal)) >= 0; at += of.Length) count++;
        return count;
    }

    private static int Check(string name, System.Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (System.Exception e) { System.Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); ok = false; }
        System.Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        // A failure counts as 1 and a pass as 0, so summing the results gives the number of
        // failing checks. A thrown exception counts as a failure.
        return ok ? 0 : 1;
    }

    private static readonly int[] DiscIndexAt = BuildDiscIndex();

    private static readonly int[] FogRadii = { 8, 12, 16, 20, 24, 28, 32, 36, 40, 44, 48, 64, 80, 96, 128, 192, 256, 384 };

    /// <summary>
    /// EyeNames, EyeRules and EyeSeen are parallel arrays of 31 entries, read by the same index.
    /// Adding or moving an entry in one means doing the same in all three.
    /// </summary>
    private static readonly string[] EyeNames =
    {
        "the ramp", "the sky's red", "the sky's green", "the sky's blue",
        "the haze's red", "the haze's green", "the haze's blue",
        "the light's red", "the light's green", "the light's blue",
        "the lit fog's brightness", "the shaded fog's brightness",
        "where the haze starts", "where the haze ends",
        "the exposure", "the saturation", "the daylight ceiling", "the shadow scale",
        "the fog's density", "the fog's coverage", "the fog's floor", "the fog's fade",
        "the fog's cloud size", "how far the fog reaches", "the fog's drift",
        "the strike's light gain", "the strike's fog gain",
        "the cloud deck's height", "the cloud cover", "how many drops fall", "the ground haze's amount",
    };

    private static readonly EyeRule[] EyeRules =
    {
        EyeRule.Level, EyeRule.Level, EyeRule.Level, EyeRule.Level,
        EyeRule.Level, EyeRule.Level, EyeRule.Level,
        EyeRule.Level, EyeRule.Level, EyeRule.Level,
        EyeRule.Level, EyeRule.Level,
        EyeRule.Sweep, EyeRule.Sweep,
        EyeRule.Level, EyeRule.Level, EyeRule.Level, EyeRule.Level,
        EyeRule.Level, EyeRule.Level, EyeRule.Floor, EyeRule.Sweep,
        EyeRule.Sweep, EyeRule.Sweep, EyeRule.Drift,
        EyeRule.Level, EyeRule.Level,
        EyeRule.Sweep, EyeRule.Level, EyeRule.Sweep, EyeRule.Level,
    };

    /// <summary>
    /// 0.003921569 is 1/255, one step of an 8-bit channel.
    /// </summary>
    private static readonly float[] EyeSeen =
    {
        0.003921569f, 0.003921569f, 0.003921569f, 0.003921569f,
        0.003921569f, 0.003921569f, 0.003921569f,
        0.003921569f, 0.003921569f, 0.003921569f,
        0.003921569f, 0.003921569f,
        1f, 1f,
        0.003921569f, 0.003921569f, 0.003921569f, 0.003921569f,
        0.003921569f, 0.003921569f, 1f, 1f,
        1f, 1f, 0f,
        0.02f, 0.02f,
        1f, 0.003921569f, 32f, 0.003921569f,
    };

    /// <summary>The kinds of weather a biome may roll.</summary>
    private static WeatherKind[] PickableKinds(Biome b) => WeatherRules.Defaults(b);

    /// <summary>The mean calm over a thousand rolls at the given dial, or null when a roll
    /// drew clear from a list that holds no clear.</summary>
    private static float? CalmShare(int dial)
    {
        var clock = new WeatherClock(new Random(21));
        // The weight function gives Clear a weight of zero, so a roll should never draw Clear. The
        // loop reports it when one does.
        var pickable = Site(Biome.Plains, 100, 0f, dial, static k => k == WeatherKind.Clear ? 0 : 1);
        // A zero-length update starts the clock before the loop reads Calm.
        clock.Update(0f, pickable);
        double clear = 0;
        for (var i = 0; i < 1000; i++)
        {
            // Stepping half a second past the calm forces a roll. The two long updates that follow
            // are made before the calm is added to the total.
            clock.Update(clock.Calm + 0.5f, pickable);
            if (clock.Current == WeatherKind.Clear) { Console.WriteLine($"    at dial {dial} a roll drew nothing from a list with no clear in it"); return null; }
            clock.Update(100000f, pickable);
            clock.Update(100000f, pickable);
            clear += clock.Calm;
        }
        return (float)(clear / 1000);
    }

    /// <summary>The gap count, the variance and the mean of the gaps a storm clock of the
    /// given mean produces over six hundred seconds.</summary>
    private static (int n, float variance, float mean) StormGaps(float meanSeconds)
    {
        var clock = new StormClock(new System.Random(17)) { MeanSeconds = meanSeconds };
        var gaps = new List<float>();
        var run = 0f;
        // Time advances in float steps of 0.01, so t drifts slightly over 60000 steps. The first
        // gap is measured from time zero.
        for (var t = 0.01f; t <= 600f; t += 0.01f)
            if (clock.Tick(0.01f)) { gaps.Add(t - run); run = t; }
        if (gaps.Count == 0) return (0, 0, 0);
        var mean = gaps.Average();
        // This is the population variance, divided by n rather than n − 1.
        var variance = gaps.Sum(i => (i - mean) * (i - mean)) / gaps.Count;
        return (gaps.Count, variance, mean);
    }

    /// <summary>A tornado stood on a plain under a stone roof, run until the keeper takes hold
    /// of the player. Returns whether it held, and the tick it took hold on.</summary>
    private static (bool held, int ticks) GripUnderStone(bool underground, bool goDownWhenHeld = false)
    {
        var ground = new Ground(64) { PendingJobs = 4, MaxPendingJobs = 4 };
        var keeper = new WeatherKeeper(ground, new Random(4242), WeatherTerrain.Level(Biome.Plains, 64));
        var player = new Player { Position = new Vector3(0.5f, 65, 0.5f) };
        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        keeper.Update(1f / 60f, player, null, underground, player.Position);
        if (keeper.Funnel is not { } tornado) return (false, -1);
        player.Position = new Vector3(tornado.Ground.X, 65f, tornado.Ground.Y);
        // The stone roof is a 33-by-33 square at height 89 centred on the funnel's column, 24
        // above the player's starting height of 65.
        var fx = (int)System.MathF.Floor(player.Position.X);
        var fz = (int)System.MathF.Floor(player.Position.Z);
        for (var dx = -16; dx <= 16; dx++)
            for (var dz = -16; dz <= 16; dz++)
                ground.Put(fx + dx, 89, fz + dz, BlockType.Stone);
        // held is passed as the keeper's underground flag. It starts as the caller's choice and is
        // switched on once a hold begins when goDownWhenHeld is set.
        var held = underground;
        for (var i = 0; i < 480; i++)
        {
            player.Update(ground, 1f / 60f, Vector3.Zero, false, false, false, null);
            keeper.Update(1f / 60f, player, null, held, player.Position);
            if (keeper.Holding)
            {
                if (!goDownWhenHeld) return (true, i);
                held = true;
                // One more tick with the flag raised shows whether the hold survives going under.
                keeper.Update(1f / 60f, player, null, held, player.Position);
                return (keeper.Holding, i);
            }
        }
        // 480 ticks is eight seconds without a hold.
        return (false, 480);
    }

    /// <summary>A player set down at the given column and feet height, settled for one
    /// zero-length step.</summary>
    private static Player StandAt(int x, int z, IVoxelSource ground, int feet)
    {
        var player = new Player { Position = new Vector3(x + 0.5f, feet, z + 0.5f) };
        // A zero-length step settles the player against the ground without moving it in time.
        player.Update(ground, 0f, Vector3.Zero, false, false, false, null);
        return player;
    }

    /// <summary>A lid at height 72 across [-8, 8] on both axes.</summary>
    private static void LayLid(Ground ground, BlockType block)
    {
        for (var dz = -8; dz <= 8; dz++)
            for (var dx = -8; dx <= 8; dx++)
                ground.Put(dx, 72, dz, block);
    }

    /// <summary>A five-wide ring of walls around the centre column, from 64 up to 72.</summary>
    private static void RaiseCollar(Ground ground, BlockType block)
    {
        // The walls stand where |d| is 2, giving a 5-by-5 outline with a 3-by-3 open middle.
        for (var d = -2; d <= 2; d++)
            for (var y = 64; y <= 72; y++)
            {
                ground.Put(d, y, 2, block);
                ground.Put(d, y, -2, block);
                ground.Put(2, y, d, block);
                ground.Put(-2, y, d, block);
            }
    }

    /// <summary>A lid at height 72 across [-11, 11], optionally walled in with plaster
    /// from the ground to the lid.</summary>
    private static Ground LidOver(BlockType block, bool walls)
    {
        var ground = new Ground(64);
        for (var dx = -11; dx <= 11; dx++)
            for (var dz = -11; dz <= 11; dz++)
                ground.Put(dx, 72, dz, block);
        if (!walls) return ground;
        // The walls run from 65 to 71, directly under the lid at 72, around the ring at ±11.
        for (var y = 65; y < 72; y++)
            for (var dx = -11; dx <= 11; dx++)
            {
                ground.Put(dx, y, -11, BlockType.Plaster);
                ground.Put(dx, y, 11, BlockType.Plaster);
                ground.Put(-11, y, dx, BlockType.Plaster);
                ground.Put(11, y, dx, BlockType.Plaster);
            }
        return ground;
    }

    /// <summary>Emits a storm's rain and counts the drops that land in open cells under the
    /// lid, between heights 64 and 72.</summary>
    private static int StrayDropsUnderLid(Ground world, RoofCache roofs, List<DrawnDrop> drops, float time, Camera camera, WeatherConfig cfg)
    {
        var weather = new WeatherFrame(WeatherLook.Of(WeatherKind.Storm, 1f), 1f, Vector4.Zero, Vector2.Zero, null, Vector3.Zero, System.Array.Empty<DebrisCube>(), System.Array.Empty<WeatherBolt>(), time, false);
        PrecipCurtain.Emit(camera, weather, world, cfg, roofs, drops);
        var stray = 0;
        foreach (var (pos, _) in drops)
        {
            // The upper bound is 12 because the cell at 11 spans 11 to 12.
            if (pos.Y < 64 || pos.Y >= 72 || pos.X < -11f || pos.X > 12f || pos.Z < -11f || pos.Z > 12f) continue;
            var cell = Blocks.IsSolid(world.GetBlock((int)System.MathF.Floor(pos.X), (int)System.MathF.Floor(pos.Y), (int)System.MathF.Floor(pos.Z)));
            if (!cell) stray++;
        }
        return stray;
    }

    /// <summary>A plate six above the given head height across [-8, 8] on both axes.</summary>
    private static void LayPlate(Ground ground, int head, BlockType block)
    {
        for (var dx = -8; dx <= 8; dx++)
            for (var dz = -8; dz <= 8; dz++)
                ground.Put(dx, head + 6, dz, block);
    }

    /// <summary>A wall around the footprint from the floor up to the plate.</summary>
    private static void WallPlate(Ground ground, int head, BlockType block)
    {
        for (var y = 65; y <= head + 6; y++)
            for (var dx = -8; dx <= 8; dx++)
            {
                ground.Put(dx, y, -8, block);
                ground.Put(dx, y, 8, block);
                ground.Put(-8, y, dx, block);
                ground.Put(8, y, dx, block);
            }
    }

    /// <summary>Emits a storm's rain and counts the drops that land in open cells between
    /// height 63 and the lid.</summary>
    private static int StrayDropsBelow(Ground world, RoofCache roofs, List<DrawnDrop> drops, float time, int lid, Camera camera, WeatherConfig cfg)
    {
        var weather = new WeatherFrame(WeatherLook.Of(WeatherKind.Storm, 1f), 1f, Vector4.Zero, Vector2.Zero, null, Vector3.Zero, System.Array.Empty<DebrisCube>(), System.Array.Empty<WeatherBolt>(), time, false);
        PrecipCurtain.Emit(camera, weather, world, cfg, roofs, drops);
        var stray = 0;
        foreach (var (pos, _) in drops)
        {
            if (pos.Y < 63 || pos.Y >= lid || pos.X < -11f || pos.X > 12f || pos.Z < -11f || pos.Z > 12f) continue;
            var cell = Blocks.IsSolid(world.GetBlock((int)System.MathF.Floor(pos.X), (int)System.MathF.Floor(pos.Y), (int)System.MathF.Floor(pos.Z)));
            if (!cell) stray++;
        }
        return stray;
    }

    /// <summary>The shelter at a column, asked at height 66.</summary>
    private static float ShelterAt(Ground world, int x, int z) => SkyCover.Shelter(world, x, 66, z);

    /// <summary>The shelter at the centre under a plank lid of the given half-width.</summary>
    internal static float ShelterUnderLid(int half) => SkyCover.Shelter(Lid(63, 66, half, 5, BlockType.Plank), 0, 66, 0);

    /// <summary>A single cobble post at the given column, from 64 up.</summary>
    private static Ground Post(int x, int z, int tall)
    {
        var ground = new Ground(63);
        // The post runs from 64 to 65 + tall inclusive.
        for (var y = 64; y <= 66 + tall - 1; y++) ground.Put(x, y, z, BlockType.Cobble);
        return ground;
    }

    /// <summary>A lattice of cobble posts at the given pitch up to the given top, optionally
    /// lidded at height 70.</summary>
    private static Ground PostField(int pitch, int top, bool lidded)
    {
        var ground = new Ground(63);
        for (var wz = -24; wz <= 24; wz += pitch)
            for (var wx = -24; wx <= 24; wx += pitch)
                for (var y = 64; y <= top; y++) ground.Put(wx, y, wz, BlockType.Cobble);
        if (lidded)
            for (var w = -24; w <= 24; w++)
                for (var u = -24; u <= 24; u++) ground.Put(u, 70, w, BlockType.ShingleDark);
        return ground;
    }

    /// <summary>
    /// X is offset by one, so dx lies on the lattice when 1 + dx is a multiple of the pitch. C#'s
    /// negative remainders still compare equal to zero.
    /// </summary>
    private static bool OnPostLattice(int dx, int dz, int pitch) => (1 + dx) % pitch == 0 && dz % pitch == 0;

    private static Ground Court(int across, bool lidded)
    {
        var ground = new Ground(63);
        // With an odd width the walls at ±half span exactly that width. An even width comes out
        // one narrower.
        var half = across / 2;
        for (var y = 64; y <= 72; y++)
            for (var d = -half; d <= half; d++)
            {
                ground.Put(d, y, -half, BlockType.Plaster);
                ground.Put(d, y, half, BlockType.Plaster);
                ground.Put(-half, y, d, BlockType.Plaster);
                ground.Put(half, y, d, BlockType.Plaster);
            }
        if (lidded)
            for (var w = -half; w <= half; w++)
                for (var u = -half; u <= half; u++) ground.Put(u, 72, w, BlockType.ShingleDark);
        return ground;
    }

    /// <summary>A lattice of cobble posts with no lid, open to the sky above each's top.</summary>
    private static Ground OpenPostField(int pitch, int top)
    {
        var ground = new Ground(63);
        for (var wz = -24; wz <= 24; wz += pitch)
            for (var wx = -24; wx <= 24; wx += pitch)
                for (var y = 64; y <= top; y++) ground.Put(wx, y, wz, BlockType.Cobble);
        return ground;
    }

    private static Ground OpenCourt(int across)
    {
        var ground = new Ground(63);
        var half = across / 2;
        for (var y = 64; y <= 72; y++)
            for (var d = -half; d <= half; d++)
            {
                ground.Put(d, y, -half, BlockType.Plaster);
                ground.Put(d, y, half, BlockType.Plaster);
                ground.Put(-half, y, d, BlockType.Plaster);
                ground.Put(half, y, d, BlockType.Plaster);
            }
        return ground;
    }

    private static bool InsideWall(int dx, int dz, int wall) => System.Math.Abs(dx) <= wall && System.Math.Abs(dz) <= wall;

    private static bool OnWall(int dx, int dz, int wall) => InsideWall(dx, dz, wall) && (System.Math.Abs(dx) == wall || System.Math.Abs(dz) == wall);

    /// <summary>The shelter a square wall of the given half-width gives at its centre,
    /// recomputed over ShelterColumns's own columns and weights.</summary>
    internal static float ShelterWithWall(int wall)
    {
        const float SPEAK_BANDS = 0.65f;
        bool box(int dx, int dz) => System.Math.Abs(dx) <= wall && System.Math.Abs(dz) <= wall;
        bool ring(int dx, int dz) => box(dx, dz) && (System.Math.Abs(dx) == wall || System.Math.Abs(dz) == wall);
        var exposure = 0f;
        var speak = 0f;
        var weigh = 0f;
        var peak = 0f;
        var peakN = 0f;
        for (var i = 0; i < SkyCover.ShelterColumns; i++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(i);
            var k = SkyCover.ColumnWeight(i);
            weigh += k;
            var ringed = false;
            foreach (var (rx, rz) in SightLine(dx, dz)) if (ring(rx, rz)) { ringed = true; break; }
            // && binds before ||, so a column counts when it lies outside the box or is the centre
            // itself.
            var censed = !box(dx, dz) || dx == 0 && dz == 0;
            // A column is cold, meaning exposed, unless the wall crosses its sight line or stands
            // on it.
            var cold = ringed || ring(dx, dz) ? 0f : 1f;
            if (censed) { exposure += k * cold; speak += k * (1f - cold); }
            // Only columns within radius 3 (dx² + dz² ≤ 9) that have a clear line feed the
            // loudness share.
            if (dx * dx + dz * dz <= 9 && !ringed && !ring(dx, dz))
            {
                peak += Loudness(dx, dz);
                if (censed) peakN += Loudness(dx, dz);
            }
        }
        var spreadN = peak > 0 ? peakN / peak : 0f;
        // Shelter is 1 minus the weighted exposure, where blocked columns add back 0.65 of their
        // weight scaled by the counted share of near loudness. With no walls nothing is blocked
        // and the result is 0.
        return 1f - (exposure + SPEAK_BANDS * spreadN * speak) / weigh;
    }

    /// <summary>Whether every column the shelter walk called rained on or dry without reading
    /// it agrees with the one roof question.</summary>
    private static bool WalkReadsRoofs(string name, IVoxelSource world, int x, int y, int z, ColumnVerdict[] seen)
    {
        SkyCover.ShelterDetail(world, x, y, z, seen, null);
        for (var i = 0; i < SkyCover.ShelterColumns; i++)
        {
            // Only columns the walk settled without reading are compared against SkyCover.Roofed
            // at the same height.
            if (seen[i] is ColumnVerdict.Dry or ColumnVerdict.Raining)
            {
                var (dx, dz) = SkyCover.ColumnOffset(i);
                var exposed = !SkyCover.Roofed(world, x + dx, y, z + dz);
                if (exposed != (seen[i] == ColumnVerdict.Raining)) { Console.WriteLine($"    in {name} the walk called the column {dx},{dz} {(seen[i] == ColumnVerdict.Raining ? "rained on" : "dry")} without reading it: the one roof question says it is {(exposed ? "open to the sky" : "under a roof")}"); return false; }
            }
        }
        return true;
    }

    /// <summary>A field of one-voxel cobble posts two apart, open to the sky above each's
    /// own top.</summary>
    private static Ground PostGrove(int tall)
    {
        var ground = new Ground(63);
        for (var wz = -20; wz <= 20; wz += 2)
            for (var wx = -20; wx <= 20; wx += 2)
                for (var y = 64; y < 66 + tall; y++) ground.Put(wx, y, wz, BlockType.Cobble);
        return ground;
    }

    /// <summary>The rain bed's volume after the keeper renews its beds for the listener, or
    /// NaN when the rain bed was not renewed.</summary>
    private static float RainVolume(LoopRecorder loops, WeatherKeeper keeper, Vector3 listener)
    {
        loops.Calls.Clear();
        keeper.RenewBeds(listener);
        // NaN never equals anything, so callers must test it with IsNaN.
        return loops.Renewed("weather:rain", out var call) ? call.Volume : float.NaN;
    }

    /// <summary>The cloud plan the engine derives from the given cell size, reach and fine
    /// window, both given in voxels.</summary>
    private static CloudPlan PlanFor(float cellMetres, int radiusVoxels, int windowVoxels, float far, float camFar)
        => CloudField.Plan(new WeatherConfig { CloudCellMetres = cellMetres, CloudRadiusMetres = radiusVoxels * 0.5f, CloudFineRadiusMetres = windowVoxels * 0.5f }, far, camFar);

    /// <summary>The plan's cloud cells, as a share of the square its reach spans.</summary>
    private static double CoverOverReach(in CloudPlan on, float cover, List<CloudBox> boxes)
    {
        CloudField.Boxes(17f, cover, in on, 430, 0f, 0f, boxes);
        long cells = 0;
        // The product is widened to long before multiplying so large boxes do not overflow int.
        foreach (var box in boxes) cells += (long)box.LengthCells * box.CellVoxels * box.CellVoxels;
        // The reach is a half-width, so the covered square is (2·reach)², which is 4·reach².
        return cells / (4.0 * on.ReachVoxels * on.ReachVoxels);
    }

    /// <summary>The plan's cloud cells, as a share of the given area.</summary>
    private static double CoverPerCell(float cover, in CloudPlan on, List<CloudBox> boxes, long square)
    {
        CloudField.Boxes(17f, cover, in on, 430, 0f, 0f, boxes);
        long cells = 0;
        foreach (var box in boxes) cells += (long)box.LengthCells * box.CellVoxels * box.CellVoxels;
        return (double)cells / square;
    }

    /// <summary>How many distinct base heights the cloud boxes keep.</summary>
    private static int BaseHeights(float cover, in CloudPlan plan, List<CloudBox> boxes)
    {
        CloudField.Boxes(17f, cover, in plan, 430, 0f, 0f, boxes);
        var bases = new HashSet<int>();
        foreach (var box in boxes) bases.Add(box.BaseVoxels);
        return bases.Count;
    }
}
