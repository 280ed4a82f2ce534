using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Belnozo.World;

/// <summary>
/// Guards the sky-light shortcut: an empty chunk open to the sky is handed the shared all-sky
/// light instead of a solve. A world filled with the shortcut and one filled with it forced off
/// must light every cell alike, and open air over the land must read full daylight either way.
/// </summary>
public static class SkyLightSelfTest
{
    private const int Seed = 4242;

    /// <summary>How far round the site, in blocks, every cell is compared.</summary>
    private const int Reach = 48;

    private static readonly Lazy<(int x, int z)> Site = new(FindPlains);

    /// <summary>The plains column nearest the origin of the seed's world, where the fills stand.</summary>
    public static (int x, int z) PlainsSite => Site.Value;

    public static int Run()
    {
        Console.WriteLine("Sky light:");

        int failures = 0;
        failures += Check("every cell round a plains site is lit alike with the sky-light shortcut taken and forced off", ShortcutLightsAsTheSolve);
        failures += Check("open air over the plains reads full daylight and no block light once it is lit", OpenAirIsDaylight);

        Console.WriteLine(failures == 0 ? "All sky light checks passed." : $"{failures} sky light check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// A world of the seed filled round the plains site to <paramref name="radius"/> chunks with
    /// <paramref name="jobs"/> chunk jobs at once, and settled: the disc is ready and nothing has
    /// been pending for a few updates running. Throws when the disc is not ready within
    /// <paramref name="giveUp"/>.
    /// </summary>
    /// <param name="seconds">How long the disc took to fill.</param>
    public static VoxelWorld Fill(int radius, int jobs, TimeSpan giveUp, out double seconds)
    {
        var (x, z) = PlainsSite;
        var world = new VoxelWorld(null, Seed)
        {
            RenderRadius = radius,
            MaxPendingJobs = Math.Max(1, jobs),
        };
        try
        {
            int h = world.Generator.GetHeight(x, z);
            var eye = new Vector3(x + 0.5f, h + 4, z + 0.5f);
            long needed = StreamProbe.DiscChunks(radius);
            var clock = Stopwatch.StartNew();
            while (world.ReadyWithin(radius) < needed)
            {
                world.Update(eye);
                if (clock.Elapsed > giveUp)
                    throw new TimeoutException($"the world did not fill radius {radius} within {giveUp.TotalSeconds:F0} s");
                if (world.PendingJobs > 0) Thread.Yield();
            }
            seconds = clock.Elapsed.TotalSeconds;

            // One quiet update can still be followed by work a late result queues, so three in a
            // row are waited for; the settle gives up quietly and leaves the checks to judge.
            int quiet = 0;
            var settle = Stopwatch.StartNew();
            while (quiet < 3 && settle.Elapsed < giveUp)
            {
                world.Update(eye);
                if (world.PendingJobs == 0 && world.RemeshQueueCount == 0) quiet++;
                else { quiet = 0; Thread.Sleep(1); }
            }
            return world;
        }
        catch
        {
            world.Dispose();
            throw;
        }
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"  ERROR  {name}: {e.Message}");
            string? frame = e.StackTrace?.Split(Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame != null) Console.WriteLine($"         {frame}");
            return 1;
        }

        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    /// <summary>Walks out from the origin in rings of 64 blocks to the first plains column.</summary>
    private static (int x, int z) FindPlains()
    {
        var generator = new TerrainGenerator(Seed);
        for (int ring = 0; ring <= 64; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    if (generator.GetBiome(dx * 64, dz * 64) == Biome.Plains) return (dx * 64, dz * 64);
                }
        throw new InvalidOperationException($"no plains within {64 * 64} blocks of the origin of seed {Seed}");
    }

    /// <summary>
    /// Two worlds filled alike, the second with the shortcut forced off, compared cell by cell
    /// over every height of the square round the site.
    /// </summary>
    private static bool ShortcutLightsAsTheSolve()
    {
        var giveUp = TimeSpan.FromSeconds(2 * 60);
        VoxelWorld.DisableSkyLightShortcut = false;
        using var taken = Fill(4, Math.Max(4, Environment.ProcessorCount - 2), giveUp, out _);
        VoxelWorld forced;
        // The flag is static, so it is put back in finally whatever the fill does.
        VoxelWorld.DisableSkyLightShortcut = true;
        try { forced = Fill(4, Math.Max(4, Environment.ProcessorCount - 2), giveUp, out _); }
        finally { VoxelWorld.DisableSkyLightShortcut = false; }
        using var solved = forced;

        var (sx, sz) = PlainsSite;
        long compared = 0, differ = 0;
        for (int x = sx - Reach; x <= sx + Reach; x++)
            for (int z = sz - Reach; z <= sz + Reach; z++)
                for (int y = 0; y < VoxelWorld.Height; y++)
                {
                    var at = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
                    var a = taken.SampleLight(at);
                    var b = solved.SampleLight(at);
                    compared++;
                    if (a == b) continue;
                    // Only the first three are printed; every one is counted.
                    if (++differ <= 3)
                        Console.WriteLine($"    ({x},{y},{z}): sky {a.Sky} block {a.Block} with the shortcut, sky {b.Sky} block {b.Block} solved");
                }
        Console.WriteLine($"    {compared - differ:N0} of {compared:N0} cells lit alike");
        return differ == 0;
    }

    /// <summary>
    /// Over every ready column of the square round the site, the air from the top of the world
    /// down to the first block in the way is full sky with no block light.
    /// </summary>
    private static bool OpenAirIsDaylight()
    {
        VoxelWorld.DisableSkyLightShortcut = false;
        using var world = Fill(4, Math.Max(4, Environment.ProcessorCount - 2), TimeSpan.FromSeconds(2 * 60), out double seconds);

        var (sx, sz) = PlainsSite;
        int columns = 0, dim = 0;
        for (int x = sx - Reach; x <= sx + Reach; x++)
            for (int z = sz - Reach; z <= sz + Reach; z++)
            {
                if (!world.IsColumnDetailReady(VoxelWorld.FloorDiv(x, Chunk.Size), VoxelWorld.FloorDiv(z, Chunk.Size)))
                    continue;
                columns++;
                for (int y = VoxelWorld.Height - 1; y >= 0 && world.GetBlock(x, y, z) == BlockType.Air; y--)
                {
                    var (sky, block) = world.SampleLight(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
                    if (sky == 1f && block == 0f) continue;
                    if (++dim <= 3) Console.WriteLine($"    ({x},{y},{z}) under open sky reads sky {sky}, block {block}");
                    break;
                }
            }
        Console.WriteLine($"    filled in {seconds:F1} s; {columns - dim} of {columns} ready columns full daylight down to the ground");
        // A square with no ready column proves nothing.
        if (columns == 0) { Console.WriteLine("    FLOOR: no column round the site was ready to read"); return false; }
        return dim == 0;
    }
}
