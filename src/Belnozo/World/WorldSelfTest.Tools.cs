using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    // The seeds --wateralone walks.
    private const int WaterAloneSeeds = 100;

    /// <summary>
    /// `--wateralone x z [water]`: the seeds, of the first hundred, whose roads within
    /// <paramref name="water"/> planner cells of (<paramref name="x"/>, <paramref name="z"/>) take a
    /// way over water alone - a crossing with no land to stand a bridge's pier on - each way with
    /// its ends and length. These are the seeds a <see cref="WaterAloneCrossings"/> row comes from.
    /// </summary>
    public static void PrintWaterAloneSeeds(int x, int z, int water)
    {
        int cx = FeaturePlanner.CellOf(x), cz = FeaturePlanner.CellOf(z);
        var area = new RectI((cx - water) * FeaturePlanner.CellSize, (cz - water) * FeaturePlanner.CellSize,
            ((cx + water + 1) * FeaturePlanner.CellSize) - 1, ((cz + water + 1) * FeaturePlanner.CellSize) - 1);
        Console.WriteLine($"water alone: seeds 0..{WaterAloneSeeds - 1}, {water} cell(s) round ({x},{z})");
        int found = 0;
        var features = new List<WorldFeature>();
        for (int seed = 0; seed < WaterAloneSeeds; seed++)
        {
            var generator = new TerrainGenerator(seed);
            generator.PrepareRivers().Wait();
            features.Clear();
            generator.Features.Collect(area, features);
            var ways = generator.Roads.WaterAloneWays
                .Where(w => w.Length > 1 && w.Any(p => area.Contains((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y))))
                .ToList();
            if (ways.Count == 0) continue;
            found++;
            Console.WriteLine($"  seed {seed}: {ways.Count} way(s) over water alone");
            foreach (var way in ways)
            {
                float length = 0f;
                for (int i = 1; i < way.Length; i++) length += Vector2.Distance(way[i - 1], way[i]);
                Console.WriteLine($"    ({way[0].X:F0},{way[0].Y:F0}) -> ({way[^1].X:F0},{way[^1].Y:F0}), {length:F0} long, {way.Length} points");
            }
        }
        Console.WriteLine($"  {found} seed(s) of {WaterAloneSeeds} take a way over water alone here");
    }

    /// <summary>
    /// `--mountaincrossing seed x z [water]`: the road nearest (<paramref name="x"/>,
    /// <paramref name="z"/>) among those planned within <paramref name="water"/> planner cells of it,
    /// walked 320 voxels each way from its nearest point: the deck against the ground as nature
    /// left it, the biome, and where a bore or a bridge carries it; then the climb and the steepest
    /// grade over that stretch.
    /// </summary>
    public static void MountainCrossingReport(int seed, float x, float z, int water)
    {
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        int cx = FeaturePlanner.CellOf((int)MathF.Floor(x)), cz = FeaturePlanner.CellOf((int)MathF.Floor(z));
        water = Math.Max(0, water);
        var features = new List<WorldFeature>();
        generator.Features.Collect(new RectI((cx - water) * FeaturePlanner.CellSize, (cz - water) * FeaturePlanner.CellSize,
            ((cx + water + 1) * FeaturePlanner.CellSize) - 1, ((cz + water + 1) * FeaturePlanner.CellSize) - 1), features);
        var at = new Vector2(x, z);
        RoadFeature? road = null;
        int nearest = -1;
        float best = float.MaxValue;
        foreach (var candidate in features.OfType<RoadFeature>().Distinct())
            for (int i = 0; i < candidate.Centreline.Count; i++)
            {
                float d = Vector2.Distance(candidate.Centreline[i], at);
                if (d >= best) continue;
                best = d;
                road = candidate;
                nearest = i;
            }
        if (road is null)
        {
            Console.WriteLine($"mountain crossing: seed {seed}, no road within {water} cell(s) of ({x:F0},{z:F0})");
            return;
        }
        var line = road.Centreline;
        var along = new float[line.Count];
        for (int i = 1; i < line.Count; i++) along[i] = along[i - 1] + Vector2.Distance(line[i - 1], line[i]);
        Console.WriteLine($"mountain crossing: seed {seed}, the {road.Name.ToLowerInvariant()} nearest ({x:F0},{z:F0}) passes {best:F0} away;" +
            $" {line.Count} points, {along[^1]:F0} long, {road.Bores.Count} bore(s), {road.Bridged.Count} bridged stretch(es)");
        float lowest = float.MaxValue, highest = float.MinValue, steepest = 0f;
        float last = float.NegativeInfinity;
        for (int i = 0; i < line.Count; i++)
        {
            if (MathF.Abs(along[i] - along[nearest]) > 320f) continue;
            var p = line[i];
            int px = (int)MathF.Floor(p.X), pz = (int)MathF.Floor(p.Y);
            float deck = road.Heights[Math.Min(i, road.Heights.Length - 1)];
            lowest = MathF.Min(lowest, deck);
            highest = MathF.Max(highest, deck);
            if (i > 0 && along[i] > along[i - 1])
                steepest = MathF.Max(steepest, MathF.Abs(deck - road.Heights[Math.Min(i - 1, road.Heights.Length - 1)]) / (along[i] - along[i - 1]));
            if (along[i] - last < 16f && i != nearest) continue;
            last = along[i];
            int natural = generator.NaturalHeight(px, pz);
            bool bored = road.Bores.Any(b => b.Bounds.Contains(px, pz) && b.Contains(p));
            bool bridged = road.Bridged.Any(s => along[i] >= s.Item1 && along[i] <= s.Item2);
            Console.WriteLine($"  {along[i] - along[nearest],7:F0}  ({p.X,7:F0},{p.Y,7:F0})  deck {deck,6:F1}  natural {natural,4}" +
                $"  {(deck >= natural ? $"fill {deck - natural,5:F1}" : $"cut  {natural - deck,5:F1}")}  {generator.GetBiome(px, pz),-14}" +
                $"{(bored ? " BORE" : "")}{(bridged ? " BRIDGE" : "")}{(i == nearest ? "  <- nearest" : "")}");
        }
        Console.WriteLine($"  over the stretch the deck runs {lowest:F1}..{highest:F1}, steepest grade {steepest * 100f:F1}%");
    }
}
