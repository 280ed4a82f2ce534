using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Threading;
using Belnozo.Core;
using Belnozo.Items;
using Silk.NET.OpenGL;

namespace Belnozo.World;

/// <summary>
/// Headless streaming probes: what one column of chunks costs to generate, and how long a world
/// with no window takes to fill a disc of chunks round one spot. Uploads go to a stand-in card
/// (the world's upload emulator), so no GL context is needed.
/// </summary>
public static class StreamProbe
{
    /// <summary>What one <see cref="StreamCost"/> run saw once the disc settled (or the run gave up).</summary>
    public sealed record StreamRun(
        int Target,
        int Ready,
        int MeshedParts,
        int ReceivedParts,
        int Uploads,
        int MeshesWaiting,
        double FillSeconds,
        bool Stalled,
        double UpdateP50Ms,
        double UpdateP99Ms);

    /// <summary>
    /// Loads the biome and ring libraries the generator reads, as the game does before it makes a
    /// world. The other feature libraries load themselves when first asked.
    /// </summary>
    public static void LoadLibraries()
    {
        var biomes = new BiomeDatabase(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);
        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);
    }

    /// <summary>
    /// Chunks in the disc of <paramref name="radius"/> columns round the centre: every column with
    /// dx² + dz² ≤ r² counts all its layers, as <see cref="VoxelWorld.ReadyWithin"/> counts them.
    /// </summary>
    public static int DiscChunks(int radius)
    {
        int columns = 0;
        for (int dz = -radius; dz <= radius; dz++)
            for (int dx = -radius; dx <= radius; dx++)
                if ((dx * dx) + (dz * dz) <= radius * radius)
                    columns++;
        return columns * VoxelWorld.Layers;
    }

    /// <summary>
    /// Generates the column of chunks at chunk (<paramref name="cx"/>, <paramref name="cz"/>) from
    /// the ground up, <paramref name="layers"/> chunks high, and prints what each chunk cost.
    /// </summary>
    public static void ChunkCost(int seed, int cx, int cz, int layers)
    {
        LoadLibraries();
        var generator = new TerrainGenerator(seed);
        var sw = Stopwatch.StartNew();
        generator.PrepareRivers().Wait();
        Console.WriteLine($"== chunk cost: seed {seed}, column ({cx},{cz}), {layers} chunks high");
        Console.WriteLine($"  rivers prepared in {sw.Elapsed.TotalMilliseconds:F1} ms");

        // The first chunk pays for caches the rest share, so it is timed on its own and left out
        // of the mean.
        double total = 0, first = 0;
        int solid = 0;
        for (int cy = 0; cy < layers; cy++)
        {
            var chunk = new Chunk(new ChunkPos(cx, cy, cz));
            sw.Restart();
            generator.Generate(chunk);
            double ms = sw.Elapsed.TotalMilliseconds;
            if (cy == 0) first = ms;
            else total += ms;
            if (!chunk.IsEmpty) solid++;
            Console.WriteLine($"  y {cy,2} (blocks {chunk.OriginY,4}..{chunk.OriginY + Chunk.Size - 1,4}):" +
                $" {ms,8:F3} ms{(chunk.IsEmpty ? "  empty" : "")}");
        }
        Console.WriteLine($"  first chunk {first:F3} ms; the other {layers - 1} average {total / Math.Max(1, layers - 1):F3} ms;" +
            $" {solid} of {layers} hold blocks; {first + total:F1} ms in all");
    }

    /// <summary>
    /// Fills the disc of <paramref name="radius"/> columns round block (<paramref name="x"/>,
    /// <paramref name="z"/>) in a world with no window on <paramref name="jobs"/> jobs, then lets
    /// it settle: every chunk Ready and no mesh waiting. Stops at <paramref name="giveUp"/>
    /// whatever happened. Prints to <paramref name="log"/> when one is given.
    /// </summary>
    public static StreamRun StreamCost(int seed, int x, int z, int radius, int jobs, TimeSpan giveUp, TextWriter? log)
    {
        LoadLibraries();
        var world = new VoxelWorld((GL?)null, seed)
        {
            MaxPendingJobs = Math.Max(1, jobs),
            RenderRadius = radius,
        };
        // The stand-in card keeps the last non-empty mesh of each part, the way a card keeps its
        // buffers; an empty mesh frees the part's buffer.
        var card = new Dictionary<ChunkPos, int>();
        var cardGate = new object();
        world.UploadEmulator = (pos, mesh) =>
        {
            lock (cardGate)
            {
                if (mesh.IsEmpty) card.Remove(pos);
                else card[pos] = mesh.OpaqueIndices.Length + mesh.WaterIndices.Length + mesh.GlassIndices.Length;
            }
        };

        int target = DiscChunks(radius);
        int h = world.Generator.GetHeight(x, z);
        var eye = new Vector3(x + 0.5f, h + 4, z + 0.5f);
        log?.WriteLine($"== stream cost: seed {seed} at ({x},{z}), radius {radius}, {world.MaxPendingJobs} jobs," +
            $" {target} chunks in the disc");

        var updates = new List<double>();
        var clock = Stopwatch.StartNew();
        var frame = new Stopwatch();
        double fill = -1;
        int quiet = 0;
        int lastPercent = -1;
        bool stalled = false;
        while (true)
        {
            frame.Restart();
            world.Update(eye);
            updates.Add(frame.Elapsed.TotalMilliseconds);

            int ready = world.ReadyWithin(radius);
            if (log is not null && target > 0 && ready * 10 / target * 10 > lastPercent)
            {
                lastPercent = ready * 10 / target * 10;
                log.WriteLine($"  {lastPercent,3}% Ready ({ready}/{target}) at {clock.Elapsed.TotalSeconds:F2} s");
            }
            if (fill < 0 && ready >= target)
                fill = clock.Elapsed.TotalSeconds;
            // Settled once the disc is full and nothing is pending for a few frames running.
            if (fill >= 0 && world.PendingJobs == 0 && world.RemeshQueueCount == 0)
            {
                if (++quiet >= 5) break;
            }
            else quiet = 0;
            if (clock.Elapsed > giveUp)
            {
                stalled = true;
                break;
            }
            if (world.PendingJobs > 0) Thread.Yield();
        }

        int received;
        int uploads;
        lock (cardGate)
        {
            uploads = card.Count;
            received = 0;
            foreach (var pos in card.Keys)
                if (world.IsDrawable(pos)) received++;
        }
        var run = new StreamRun(
            Target: target,
            Ready: world.ReadyWithin(radius),
            MeshedParts: world.DrawableCount,
            ReceivedParts: received,
            Uploads: uploads,
            MeshesWaiting: world.PendingJobs + world.RemeshQueueCount,
            FillSeconds: fill < 0 ? clock.Elapsed.TotalSeconds : fill,
            Stalled: stalled,
            UpdateP50Ms: ProbeStats.Percentile(updates, 50),
            UpdateP99Ms: ProbeStats.Percentile(updates, 99));

        if (log is not null)
        {
            log.WriteLine(stalled
                ? $"  GAVE UP after {clock.Elapsed.TotalSeconds:F1} s: Ready {run.Ready}/{target}, pending {world.PendingJobs}"
                : $"  filled in {run.FillSeconds:F2} s, settled at {clock.Elapsed.TotalSeconds:F2} s");
            log.WriteLine($"  parts meshed {run.MeshedParts}, held by the card {run.ReceivedParts}, upload tally {run.Uploads}," +
                $" meshes still waiting {run.MeshesWaiting}");
            log.WriteLine($"  {updates.Count} Update() calls: p50 {run.UpdateP50Ms:F2} ms, p99 {run.UpdateP99Ms:F2} ms");
        }
        while (world.PendingJobs > 0 && clock.Elapsed < giveUp + TimeSpan.FromSeconds(30)) Thread.Sleep(5);
        world.Dispose();
        return run;
    }
}
