using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The world's fingerprint: every voxel of the chunks round a few named sites of seed 4242, folded
/// in order into one 64-bit print, so a change anywhere in generation shows as a changed print.
/// The sites are found in that seed's own ground the first time they are asked for.
/// </summary>
public static class WorldPrint
{
    /// <summary>A named place to print round, a world column.</summary>
    public readonly record struct Site(string Name, int X, int Z);

    /// <summary>The seed the sites are found in.</summary>
    public const int SiteSeed = 4242;

    // How far out the sites are searched for, and how coarsely.
    private const int SearchReach = 8192;
    private const int SearchStep = 32;

    private static readonly Lazy<Site[]> _sites = new(FindSites);

    /// <summary>
    /// The sites: the world's spawn first (the point on a road nearest the heart, where a new
    /// arrival stands), then the village nearest the heart, the highest mountain ground round it,
    /// a shaft in the Hollows, and the nearest river, lake, coast and forest.
    /// </summary>
    public static Site[] Sites => _sites.Value;

    /// <summary>
    /// Every chunk of the chunk columns within <paramref name="radius"/> columns of the site's
    /// column (a disc, as the game streams it), each column bottom to top, laid by the generator
    /// as it stands.
    /// </summary>
    public static Chunk[] Generate(TerrainGenerator generator, Site site, int radius)
    {
        radius = Math.Max(0, radius);
        int ccx = VoxelWorld.FloorDiv(site.X, Chunk.Size), ccz = VoxelWorld.FloorDiv(site.Z, Chunk.Size);
        var chunks = new List<Chunk>();
        for (int dz = -radius; dz <= radius; dz++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                if ((dx * dx) + (dz * dz) > radius * radius) continue;
                for (int cy = 0; cy < VoxelWorld.Layers; cy++)
                {
                    var chunk = new Chunk(new ChunkPos(ccx + dx, cy, ccz + dz));
                    generator.Generate(chunk);
                    chunks.Add(chunk);
                }
            }
        return [.. chunks];
    }

    /// <summary>
    /// The print of the chunks: FNV-1a over each chunk's position and then every voxel of it in
    /// index order, so a changed, moved or swapped voxel moves the print.
    /// </summary>
    public static ulong Print(IReadOnlyList<Chunk> chunks)
    {
        const ulong Prime = 1099511628211UL;
        ulong hash = 14695981039346656037UL;
        void Mix(int value)
        {
            unchecked
            {
                for (int b = 0; b < 4; b++)
                {
                    hash ^= (byte)(value >> (b * 8));
                    hash *= Prime;
                }
            }
        }
        foreach (var chunk in chunks)
        {
            Mix(chunk.Pos.X);
            Mix(chunk.Pos.Y);
            Mix(chunk.Pos.Z);
            for (int y = 0; y < Chunk.Size; y++)
                for (int z = 0; z < Chunk.Size; z++)
                    for (int x = 0; x < Chunk.Size; x++)
                        Mix((int)chunk.Get(x, y, z));
        }
        return hash;
    }

    /// <summary>
    /// Prints each site's print on a world of <paramref name="seed"/> with its rivers drawn, the
    /// chunks within <paramref name="radius"/> columns of it, with the time each took, and one
    /// print over them all.
    /// </summary>
    public static void Run(int seed, int radius)
    {
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        Console.WriteLine($"worldprint: seed {seed}, radius {radius} column(s) round each site");
        ulong all = 14695981039346656037UL;
        foreach (var site in Sites)
        {
            var timer = Stopwatch.StartNew();
            var chunks = Generate(generator, site, radius);
            ulong print = Print(chunks);
            unchecked { all = (all ^ print) * 1099511628211UL; }
            int empty = chunks.Count(c => c.IsEmpty);
            Console.WriteLine($"  {site.Name,-17} ({site.X,6},{site.Z,6})  {print:x16}  {chunks.Length} chunks, {empty} empty," +
                $" {timer.ElapsedMilliseconds} ms");
        }
        Console.WriteLine($"  all sites {all:x16}");
    }

    // Each site is the nearest column of its kind to the world's heart, searched square by square
    // outward on a grid; a kind that is nowhere in reach stands at the heart.
    private static Site[] FindSites()
    {
        var generator = new TerrainGenerator(SiteSeed);
        generator.PrepareRivers().Wait();
        int sea = generator.SeaLevel;

        var settlements = new List<SettlementSite>();
        (int X, int Z)? village = null;
        for (int r = 0; r < 40 && village == null; r++)
        {
            settlements.Clear();
            generator.Settlements.Collect(0, 0, r, settlements);
            if (settlements.Count > 0)
            {
                var nearest = settlements.MinBy(s => ((long)s.X * s.X) + ((long)s.Z * s.Z))!;
                village = (nearest.X, nearest.Z);
            }
        }

        (int X, int Z) highest = (0, 0);
        int top = int.MinValue;
        for (int z = -SearchReach / 4; z <= SearchReach / 4; z += SearchStep * 2)
            for (int x = -SearchReach / 4; x <= SearchReach / 4; x += SearchStep * 2)
            {
                int h = generator.NaturalHeight(x, z);
                if (h > top) { top = h; highest = (x, z); }
            }

        (int X, int Z) hollows = Nearest((x, z) => generator.NaturalBiome(x, z) == Biome.Hollows);
        (int X, int Z) shaft = hollows;
        bool found = false;
        for (int r = 0; r <= 256 && !found; r += 4)
            for (int dz = -r; dz <= r && !found; dz += 4)
                for (int dx = -r; dx <= r && !found; dx += 4)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r && generator.ShapedColumn(hollows.X + dx, hollows.Z + dz).Chasm)
                    {
                        shaft = (hollows.X + dx, hollows.Z + dz);
                        found = true;
                    }

        return
        [
            Named("plains road spawn", generator.FindRoadSpawn() ?? (0, 0)),
            Named("village", village ?? (0, 0)),
            Named("mountain", highest),
            Named("Hollows shaft", shaft),
            Named("river", Nearest((x, z) => generator.IsRiver(x, z) && !generator.IsLake(x, z))),
            Named("lake", Nearest(generator.IsLake)),
            Named("coast", Nearest((x, z) => generator.NaturalHeight(x, z) < sea - 8 && generator.WaterSurface(x, z) == -1)),
            Named("forest", Nearest((x, z) => generator.NaturalBiome(x, z) == Biome.Forest && generator.WaterSurface(x, z) == -1
                && generator.NaturalHeight(x, z) > sea)),
        ];
    }

    private static Site Named(string name, (int X, int Z) at) => new(name, at.X, at.Z);

    private static (int X, int Z) Nearest(Func<int, int, bool> wanted)
    {
        for (int ring = 0; ring * SearchStep <= SearchReach; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    int x = dx * SearchStep, z = dz * SearchStep;
                    if (wanted(x, z)) return (x, z);
                }
        return (0, 0);
    }
}
