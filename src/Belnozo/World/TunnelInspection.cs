using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The tunnels the generator plans round a spot, <c>radius</c> planner cells each way: listed
/// portal to portal, or audited for how the bore meets and runs under the ground.
/// </summary>
public static partial class TunnelInspection
{
    /// <summary>Every tunnel in the area: its portals, their floors and the ground at each, and its length.</summary>
    public static void List(int seed, int x, int z, int radius)
    {
        var (generator, tunnels) = Find(seed, x, z, radius);
        Console.WriteLine($"tunnels: seed {seed}, round ({x},{z}), {radius} cell(s) of {FeaturePlanner.CellSize}: {tunnels.Count} tunnel(s)");
        foreach (var tunnel in tunnels)
        {
            var (entry, entryFloor) = tunnel.EntryPortal;
            var (exit, exitFloor) = tunnel.ExitPortal;
            Console.WriteLine($"  ({entry.X,7:F0},{entry.Y,7:F0}) floor {entryFloor,5:F1} ground {Ground(generator, entry),3}" +
                $" -> ({exit.X,7:F0},{exit.Y,7:F0}) floor {exitFloor,5:F1} ground {Ground(generator, exit),3}" +
                $"  length {tunnel.Length,6:F1}, {tunnel.Centreline.Count} centreline points");
        }
    }

    /// <summary>
    /// Each tunnel walked along its centreline a block at a time, the floor taken straight
    /// between the portals: the least and most natural ground over the floor inside the bore,
    /// the stretches where the ground stands lower than the floor (the bore in the open), and how
    /// far each portal's floor sits from the ground at its mouth.
    /// </summary>
    public static void Audit(int seed, int x, int z, int radius)
    {
        var (generator, tunnels) = Find(seed, x, z, radius);
        Console.WriteLine($"tunnel audit: seed {seed}, round ({x},{z}), {radius} cell(s) of {FeaturePlanner.CellSize}: {tunnels.Count} tunnel(s)");
        int open = 0;
        foreach (var tunnel in tunnels)
        {
            var (entry, entryFloor) = tunnel.EntryPortal;
            var (exit, exitFloor) = tunnel.ExitPortal;
            var points = tunnel.Centreline;
            float length = Math.Max(1f, tunnel.Length);
            float walked = 0f;
            int least = int.MaxValue, most = int.MinValue, bare = 0, samples = 0;
            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                float leg = Vector2.Distance(a, b);
                for (float d = 0f; d < leg; d += 1f)
                {
                    var at = Vector2.Lerp(a, b, leg > 0f ? d / leg : 0f);
                    float floor = entryFloor + ((exitFloor - entryFloor) * Math.Clamp((walked + d) / length, 0f, 1f));
                    int cover = generator.NaturalHeight((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y)) - (int)MathF.Floor(floor);
                    least = Math.Min(least, cover);
                    most = Math.Max(most, cover);
                    if (cover < 0) bare++;
                    samples++;
                }
                walked += leg;
            }
            if (bare > 0) open++;
            Console.WriteLine($"  ({entry.X,7:F0},{entry.Y,7:F0}) -> ({exit.X,7:F0},{exit.Y,7:F0}) length {tunnel.Length,6:F1}:" +
                $" ground over the floor {least}..{most} over {samples} steps, {bare} under the floor{(bare > 0 ? " OPEN" : "")};" +
                $" mouths off the ground by {Ground(generator, entry) - entryFloor:F1} and {Ground(generator, exit) - exitFloor:F1}");
        }
        Console.WriteLine($"  {open} of {tunnels.Count} tunnel(s) leave their bore in the open somewhere");
    }

    private static (TerrainGenerator Generator, List<TunnelFeature> Tunnels) Find(int seed, int x, int z, int radius)
    {
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        int reach = (radius * FeaturePlanner.CellSize) + (FeaturePlanner.CellSize / 2);
        var found = new List<WorldFeature>();
        generator.Features.Collect(new RectI(x - reach, z - reach, x + reach, z + reach), found);
        // The road source makes a tunnel feature for each cell its bore crosses: one bore, one key.
        var tunnels = found.OfType<TunnelFeature>()
            .GroupBy(t => t.Bore.Key).Select(g => g.First())
            .OrderBy(t => t.EntryPortal.Point.X).ThenBy(t => t.EntryPortal.Point.Y)
            .ToList();
        return (generator, tunnels);
    }

    private static int Ground(TerrainGenerator generator, Vector2 at) =>
        generator.NaturalHeight((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y));
}
