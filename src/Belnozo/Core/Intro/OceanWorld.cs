/*
 * Builds the intro's sea world: an open-sea terrain generator at a fixed seed and sea floor, with
 * a river network computed over it and drawn in. Start runs that build on a named background
 * thread and returns a task that completes with the world or faults with the thrown exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.World;
using Belnozo.World.Rivers;

namespace Belnozo.Core.Intro;

/// <summary>
/// What the intro draws - the bare OpenSea world with its river network, built off the
/// frame thread.
/// </summary>
public static class OceanWorld
{
    public const int Seed = 24229;

    public const int SeaFloor = 62;

    private const int RiverHalfExtent = 1_024;

    public static TerrainGenerator Build()
    {
        RingsSnapshot absolute = WorldRings.Snapshot;

        TerrainGenerator world = TerrainGenerator.OpenSea(Seed, SeaFloor);
        TerrainGenerator generator = world;
        RingsSnapshot bands = absolute;
        RiverLandform landform = world.NetworkLandform;
        RiverNetwork network = RiverNetworkCache.BuildUncached(
            DrainageCache.BuildUncached(generator, bands, landform,
                DrainageBuildOptions.Default with { HalfExtent = RiverHalfExtent }),
            world, absolute, 0, SitingContext.NoLayouts);
        world.DrawFrom(network, absolute);
        return world;
    }

    public static Task<TerrainGenerator> Start()
    {
        // RunContinuationsAsynchronously keeps code awaiting this task from running on the build
        // thread when the result is set.
        TaskCompletionSource<TerrainGenerator> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try { done.TrySetResult(Build()); }
            catch (Exception e) { done.TrySetException(e); }
        })
        { IsBackground = true, Name = "OceanWorld" }.Start();
        return done.Task;
    }
}
