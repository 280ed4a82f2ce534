using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// `--village biome [out=village_biome.png] [overview=1]`: a village of the biome drawn from above
/// as the generator lays it - the nearest one the world's seed sites in that biome, its buildings,
/// walls and streets stamped over the ground. The overview widens the square past the village's
/// own radius.
/// </summary>
public static class VillageShot
{
    /// <summary>The seed whose villages are looked in.</summary>
    public const int Seed = 4242;

    // How many settlement cells out a village of the biome is looked for.
    private const int ReachCells = 24;

    public static int Run(string biomeName, string output, float overview)
    {
        if (!Enum.TryParse<Biome>(biomeName, ignoreCase: true, out var biome))
        {
            Console.WriteLine($"--village: no biome {biomeName}; one of {string.Join(", ", Enum.GetNames<Biome>())}");
            return 2;
        }
        var generator = new TerrainGenerator(Seed);
        var sites = new List<SettlementSite>();
        SettlementSite? found = null;
        for (int r = 0; r <= ReachCells && found is null; r++)
        {
            generator.Settlements.Collect(0, 0, r, sites);
            found = sites.Where(s => s.Biome == biome)
                .OrderBy(s => ((long)s.X * s.X) + ((long)s.Z * s.Z)).Cast<SettlementSite?>().FirstOrDefault();
        }
        if (found is not { } site)
        {
            Console.WriteLine($"--village: seed {Seed} sites no {biome} village within {ReachCells} cells of the heart");
            return 1;
        }
        int radius = Math.Max(16, (int)MathF.Ceiling(site.Radius * Math.Max(0.25f, overview)));
        // The picture stays near a thousand pixels across whatever the village's size.
        int scale = Math.Clamp(1024 / ((2 * radius) + 1), 1, 8);
        Console.WriteLine($"village: {site.Name}, {biome}, at ({site.X},{site.Z}), radius {site.Radius}; drawing {radius} round it");
        WorldReport.Shot(Seed, site.X, site.Z, radius, scale, output, TerrainDials.DefaultLandform, null);
        return 0;
    }
}
