/*
 * Renders a still of the story farm for one seed from the command line. It loads the biome and
 * ring databases into the world rules and builds a terrain generator, then waits for its rivers.
 * It finds a beach along Moonward and lays the farmstead beside it, printing timings and the
 * farm's layout. Finally it draws a terraced picture framing the beach and the farm. It returns 1
 * on bad arguments, no beach or no farm, and 0 once drawn.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>Shots of the story farm: lay it beside the beach the intro would land on, and write the frame.</summary>
internal static class FarmShot
{
    /// <summary>
    /// The same direction goes to both the beach search and the farm laying, so the farm sits by
    /// the beach that was found.
    /// </summary>
    private static readonly Vector2 Moonward = new(-0.936f, -0.352f);

    public static int Run(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[1], out var seed)) { System.Console.WriteLine("usage: Belnozo --farmshot seed [scale] [file]"); return 1; }
        // For example, a scale of 12 becomes 8, and a missing or unparsable scale gives 2.
        var scale = args.Length > 2 && int.TryParse(args[2], out var value) ? Math.Clamp(value, 1, 8) : 2;
        var file = args.Length > 3 ? args[3] : $"farmshot_{seed}.png";
        var biomes = new Items.BiomeDatabase(Paths.Biomes);
        biomes.Load();
        World.BiomeRules.Adopt(biomes);
        var rings = new Items.RingDatabase(Paths.Rings);
        rings.Load();
        World.WorldRings.Adopt(rings);
        var shot = new World.TerrainGenerator(seed);
        // The rivers are polled every 20 ms until ready, before any beach search.
        shot.PrepareRivers();
        while (!shot.RiversReady) Thread.Sleep(20);
        // One stopwatch times every phase, and mark holds each split.
        var watch = Stopwatch.StartNew();
        var site = Landfall.Find(shot, Moonward, null);
        if (site is null) { System.Console.WriteLine($"seed {seed}: no beach - the intro would land on the road, and lay the farm by it."); return 1; }
        var mark = watch.Elapsed.TotalSeconds;
        // Load the structure and POI libraries up front, so the farm's time is its own.
        _ = World.Features.StructureLibrary.All.Count;
        _ = World.Features.PoiPlacementSource.Pois.All.Count;
        System.Console.WriteLine($"  (the structure and POI libraries loaded in {watch.Elapsed.TotalSeconds - mark:F1} s)");
        mark = watch.Elapsed.TotalSeconds;
        // Clearing the profile and snapshotting ColdPlans makes both printed figures count only
        // the farm's own work.
        World.Features.FeaturePlanner.Profile.Clear();
        var plannedBefore = shot.Features.ColdPlans;
        (site, var farm) = StoryFarmstead.LandAndLay(shot, Moonward, () => site, null);
        // Profile values are stopwatch ticks, and dividing by Frequency gives seconds.
        System.Console.WriteLine($"  cells planned by the farm: {shot.Features.ColdPlans - plannedBefore}; " + string.Join(", ", World.Features.FeaturePlanner.Profile.Select(p => $"{p.Key} {(double)p.Value / Stopwatch.Frequency:F2}s")));
        System.Console.WriteLine($"seed {seed}: beach (tier {site.Tier}) found in {mark:F1} s, farm in {watch.Elapsed.TotalSeconds - mark:F1} s.");
        if (farm is null) return 1;
        var rest = new Vector2(site.Rest.X, site.Rest.Z);
        var second = new Vector2((float)farm.Site.X, (float)farm.Site.Z);
        var gap = Vector2.Distance(rest, second);
        System.Console.WriteLine($"  rest {site.Rest:F0}, farm centre {farm.Site.X},{farm.Site.Z} turned {farm.Site.Turn}, {gap / 2:F0} m apart" +
                   $"; door {(farm.Door is { } door ? $"{door.Item1:F0} out {door.Item2:F0}" : "none")}" +
                   $"; way {string.Join(" > ", farm.Way().Select(p => $"{p.X:F0},{p.Z:F0}"))}");
        foreach (var part in farm.Features)
            System.Console.WriteLine($"    {part.Name,-26} {part.Bounds}");
        // Frame the stretch from the beach to the farm.
        var mid = (rest + second) * 0.5f;
        // A gap of 300 gives a radius of 150 + 110 = 260.
        var half = (int)(gap / 2) + 110;
        World.WorldReport.Shot(seed, (int)mid.X, (int)mid.Y, half, scale, file, World.LandformKind.Terraced,
            shot =>
            {
                // The drawn world gets the farm relayed onto it and no extra features.
                StoryFarmstead.Relay(shot, farm.Site);
                return [];
            });
        // For example, rest.X 1000, mid.X 1150, radius 260 and scale 2 give pixel (1000 - 1150 +
        // 260) × 2 = 220.
        System.Console.WriteLine($"  drawn to {Path.GetFullPath(file)} (radius {half}, the beach's rest at pixel {(rest.X - mid.X + half) * scale:F0},{(rest.Y - mid.Y + half) * scale:F0}).");
        return 0;
    }
}
