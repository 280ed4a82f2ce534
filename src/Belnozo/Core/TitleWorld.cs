using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.Core;

/// <summary>
/// The title's world: a fixed planned round of scenes, prepared in order.
/// Nothing here is random, so a scene never changes content between runs.
/// </summary>
public sealed class TitleWorld
{
    /// <summary>The natural bridge over a small side river.</summary>
    public const int BridgeSeed = 86;

    /// <summary>
    /// The village scene's starting seed.
    /// </summary>
    public const int VillageSeed = 479;

    /// <summary>
    /// How many consecutive seeds, from <see cref="VillageSeed"/> on, the
    /// village scene may try.
    /// </summary>
    public const int VillageSeedsTried = 40;

    /// <summary>
    /// How far the drainage network of a title frame is built, in blocks a
    /// side.
    /// </summary>
    public const int RiverHalfExtent = 4096;

    /// <summary>
    /// How far around each scene's own eye its planned features are made
    /// before that scene may open, in blocks a side.
    /// </summary>
    private const int PlanAhead = 3400;

    /// <summary>
    /// The layout pinned on the village scene's own seed.
    /// </summary>
    public static readonly TitleLayoutPin VillageLayout = new(1492, 7713, "large--all-buildings", 200);

    /// <summary>
    /// The planned scenes, in round order.
    /// </summary>
    public IReadOnlyList<TitleScene> Scenes { get; }

    private TitleWorld(IReadOnlyList<TitleScene> scenes)
    {
        Scenes = scenes;
    }

    /// <summary>
    /// Abandon every scene, prepared or not - whatever preparation is still
    /// running or has not begun yet finds its token already set.
    /// </summary>
    public void Abandon()
    {
        foreach (TitleScene scene in Scenes)
            scene.Abandon();
    }

    /// <summary>
    /// The planned round, unbuilt: nothing is generated, ringed or streamed
    /// yet, so this is cheap enough to call freely.
    /// </summary>
    public static TitleWorld Plan()
    {
        // The bridge always opens the round; spots flagged BeforeVillage follow it, then the
        // village, then the remaining spots, each group in catalogue order.
        var built = new List<TitleScene> { new TitleScene(TitleSceneKind.Bridge, BridgeSeed) };
        built.AddRange(TitleSpot.All.Where(s => s.BeforeVillage).Select(s => new TitleScene(s)));
        built.Add(new TitleScene(TitleSceneKind.Village, VillageSeed, VillageSeedsTried));
        built.AddRange(TitleSpot.All.Where(s => !s.BeforeVillage).Select(s => new TitleScene(s)));
        TitleScene[] scenes = [.. built];

        // BW_TITLE_FIRST rotates the round to start at the scene whose Name matches, ignoring
        // case. An unknown name gives FindIndex -1, clamped to 0, so the round keeps its planned
        // order.
        string? want = Environment.GetEnvironmentVariable("BW_TITLE_FIRST");
        int start = want == null ? 0 : Math.Max(0, Array.FindIndex(scenes, s => string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase)));
        var ordered = new List<TitleScene>();
        // Rotating rather than moving one scene keeps every scene and their relative order; with
        // five scenes and a match at index 2, the order becomes 2, 3, 4, 0, 1.
        ordered.AddRange(scenes.Skip(start));
        ordered.AddRange(scenes.Take(start));
        return new TitleWorld(ordered.AsReadOnly());
    }

    /// <summary>
    /// Build the whole world on this thread, driving scene preparation in
    /// round order until a scene is showable and stopping there.
    /// </summary>
    public static TitleWorld Build()
    {
        TitleWorld world = Plan();
        // Preparation stops at the first showable scene, so later scenes stay unprepared and cost
        // nothing here; a scene that returns false is skipped and the next one is tried.
        foreach (TitleScene scene in world.Scenes)
            if (scene.Prepare())
                break;

        return world;
    }

    /// <summary>
    /// Build the whole world on a background thread.
    /// </summary>
    public static Task<TitleWorld> Start()
    {
        // Continuations run asynchronously so that whoever awaits the task does not resume on this
        // worker thread inside TrySetResult.
        var done = new TaskCompletionSource<TitleWorld>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                // Any exception Build lets through reaches the awaiting caller through the task
                // instead of ending the process on an unobserved thread.
                done.TrySetResult(Build());
            }
            catch (Exception exception) // exception-policy: allow - propagate a worker failure through the task.
            {
                done.TrySetException(exception);
            }
        })
        { IsBackground = true, Name = "TitleWorld" }.Start();
        return done.Task;
    }

    /// <summary>
    /// Reconstruct one seed's exploration frame: the unplanned generator, the
    /// drainage network built for it, and the network drawn as the generator's
    /// surface. Deterministic in the seed; the overload with a drawnFor
    /// argument also hands back the rings the frame was drawn under, so a
    /// search can later redraw just the frame.
    /// </summary>
    internal static (TerrainGenerator Generator, RiverNetwork Network) Land(int seed) =>
        Land(seed, out _);

    internal static (TerrainGenerator Generator, RiverNetwork Network) Land(int seed, out RingsSnapshot drawnFor)
    {
        // The rings are read once and the same snapshot feeds drainage, river network and drawing,
        // so all three agree even if WorldRings.Snapshot changes meanwhile; the caller gets that
        // same snapshot for later redraws.
        RingsSnapshot rings = drawnFor = WorldRings.Snapshot;
        TerrainGenerator generator = TerrainGenerator.Unplanned(seed);
        RiverNetwork network = RiverNetworkCache.BuildUncached(
            DrainageCache.BuildUncached(
                generator,
                rings,
                generator.NetworkLandform,
                new DrainageBuildOptions { HalfExtent = RiverHalfExtent }),
            generator, rings);
        // The surface is drawn only after the network exists, because the ground is drawn from it.
        generator.DrawFrom(network, rings);
        return (generator, network);
    }

    /// <summary>
    /// The same seed redrawn against a rings snapshot, keeping the drainage
    /// (the expensive part) and letting only the ground under it reconcile.
    /// </summary>
    internal static TerrainGenerator Redrawn(int seed, RiverNetwork network, RingsSnapshot? rings)
    {
        // A fresh unplanned generator on the same seed is used for each redraw, so features
        // registered or fences set on an earlier candidate's generator do not carry over.
        var generator = TerrainGenerator.Unplanned(seed);
        generator.DrawFrom(network, rings);
        return generator;
    }

    /// <summary>
    /// One seed's frame on the game's planned terrain, with the drainage built
    /// out to <paramref name="halfExtent"/> blocks a side.
    /// </summary>
    internal static (TerrainGenerator Generator, RiverNetwork Network) LandPlanned(int seed, int halfExtent)
    {
        // Unlike Land, this uses the planned constructor and a captured siting context, and the
        // drainage half extent is the caller's rather than RiverHalfExtent.
        RingsSnapshot? rings = WorldRings.Snapshot;
        var generator = new TerrainGenerator(seed);
        // Sited in the captured siting context, as a real play stance would be.
        var network = RiverNetworkCache.BuildUncached(
            DrainageCache.BuildUncached(
                generator,
                rings,
                generator.NetworkLandform,
                new DrainageBuildOptions { HalfExtent = halfExtent }),
            generator, rings, siting: SitingContext.Capture());
        generator.DrawFrom(network, rings);
        return (generator, network);
    }

    /// <summary>
    /// Make <paramref name="generator"/>'s planned features across at least
    /// <paramref name="reach"/> blocks around <paramref name="eye"/>.
    /// </summary>
    internal static void PlanRound(TerrainGenerator generator, Vector3 eye, int reach = PlanAhead)
    {
        // Truncating toward zero puts the square within one block of the eye; with reach 3400 and
        // eye x 10.7 it spans x -3390 to 3410.
        int x = (int)eye.X;
        int z = (int)eye.Z;
        generator.Features.Collect(
            new RectI(x - reach, z - reach, x + reach, z + reach), []);
    }
}
