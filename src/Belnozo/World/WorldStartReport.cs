/*
 * Runs a headless start-up timing check. It builds a VoxelWorld with no GL context and a no-op
 * upload hook, then calls Update for one fixed player position in a busy loop. It logs when
 * generation first becomes possible, then when the count of generated chunks within the chosen
 * radius reaches the target, or it gives up at the timeout. Afterwards it waits for pending jobs,
 * up to 240 s on the same clock, before disposing the world.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Threading;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.World;

public static class WorldStartReport
{
    public const int TargetChunks = 200;

    public static void Run(int seed, int wx, int wz,
        int jobs, int targetChunks, TimeSpan giveUp, TextWriter log)
    {
        StreamProbe.LoadLibraries();
        // Picks the smallest render radius whose chunk disc holds the target, up to 64.
        int radius = RadiusFor(targetChunks);
        var sw = Stopwatch.StartNew();
        var world = new VoxelWorld((GL?)null, seed)
        {
            MaxPendingJobs = Math.Max(1, jobs),
            RenderRadius = radius,
        };
        double after = sw.Elapsed.TotalMilliseconds;
        // There is no GL, so uploads are discarded.
        world.UploadEmulator = (_, _) => { };
        // Places the player at the centre of the column at a fixed height of 188.
        var player = new Vector3(wx + 0.5f, 188f, wz + 0.5f);

        log.WriteLine($"== world start: seed {seed} at ({wx},{wz}), {world.MaxPendingJobs} jobs," +
            $" {Environment.ProcessorCount} logical processors, target {targetChunks} chunks (radius {radius})");
        log.WriteLine($"  VoxelWorld construction returned in {after:F1} ms" +
            " (PrepareRivers already started on its own dedicated thread inside it)");

        // Started after construction, so construction time is reported apart from the readiness
        // and generation times.
        var clock = Stopwatch.StartNew();
        double readyAt = -1;
        double firstAt = -1;
        bool ready = false;
        long updates = 0;
        while (true)
        {
            world.Update(player);
            updates++;
            if (!ready && world.CanGenerate)
            {
                readyAt = clock.Elapsed.TotalSeconds;
                ready = true;
                log.WriteLine($"  READY (CanGenerate first true): {readyAt:F3} s");
            }
            // Chunks are counted only after readiness, since generation cannot start before it.
            if (ready && world.GeneratedWithin(radius) >= targetChunks)
            {
                firstAt = clock.Elapsed.TotalSeconds;
                log.WriteLine($"  FIRST{targetChunks} (chunks generated): {firstAt:F3} s");
                break;
            }
            if (clock.Elapsed > giveUp)
            {
                log.WriteLine($"  GAVE UP after {clock.Elapsed.TotalSeconds:F1} s:" +
                    $" ready={ready} generated={world.GeneratedWithin(radius)}/{targetChunks} pending={world.PendingJobs}");
                break;
            }
            // Yields instead of sleeping, so the timings are not rounded up to a sleep interval.
            Thread.Yield();
        }
        // firstAt is set only when the target is reached, so a timeout skips these lines.
        if (ready && firstAt > 0)
        {
            log.WriteLine($"  added by the gate (= READY itself - generation cannot start before it): {readyAt:F3} s");
            log.WriteLine($"  200 chunks once unblocked (FIRST200 - READY, informational): {firstAt - readyAt:F3} s");
        }
        log.WriteLine($"  {updates} Update() calls total; pending jobs at exit {world.PendingJobs}");
        while (world.PendingJobs > 0 && clock.Elapsed.TotalSeconds < 240) Thread.Sleep(5);
        world.Dispose();
    }

    static int RadiusFor(int target)
    {
        for (int radius = 1; radius < 64; radius++)
            if (StreamProbe.DiscChunks(radius) >= target) return radius;
        return 64;
    }
}
