/*
 * Samples the world on a regular grid clipped to a disc round the origin, then prints biome
 * shares, a coastal and inland split of Beach, the flooded fraction of Shallows, far-biome shares
 * of land, Whitepan relief quantiles and a village count. A first parallel pass fills three flat
 * arrays indexed j * n + i, holding biome code, height and flooded flag. The Beach, Shallows and
 * share reports read only those arrays, so that pass must finish first. The relief pass probes
 * heights afresh round each Whitepan sample, and the village pass asks the generator's settlement
 * grid directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// <b>--farcensus</b> <i>seed</i> [<i>halfExtent</i>] [<i>stride</i>]
/// <para>
/// The far country at a scale where counts mean land: every biome's share of the disc within
/// <paramref name="halfExtent"/> of the origin, the coast and the shallows separated from
/// everything inland, the relief of the Whitepan ground and the villages sited inside the disc.
/// The sample is regular, so a share is an area and a count is a rate.
/// </para>
/// </summary>
public static class FarCensusReport
{
    /// <summary>
    /// Sea level in voxels. Flooded water never stands lower than this, and the relief pass raises
    /// any lower ground to it.
    /// </summary>
    private const int Sea = 92;
    /// <summary>
    /// Stored in the biome array for grid points outside the disc. counts[Outside] is then exactly
    /// the number of clipped points.
    /// </summary>
    private const byte Outside = 255;

    public static void Run(int seed, int halfExtent, int stride, ProbeOptions options)
    {
        Stopwatch sw = Stopwatch.StartNew();
        ProbeTerrain probe = ProbeTerrain.Create(seed, options);

        TerrainGenerator generator = probe.Generator;
        BiomeRules.Reset();
        // The grid runs from -k*stride to +k*stride with k = halfExtent / stride, so it always
        // contains the origin. For example, halfExtent 10000 and stride 64 give k 156, n 313 and
        // origin -9984, and the last column is -9984 + 312*64 = 9984.
        int n = 2 * (halfExtent / stride) + 1;
        int origin = -(halfExtent / stride) * stride;
        // Kept in long because squares of large extents overflow int, and the disc tests below
        // square in long for the same reason.
        long radiusSquared = (long)halfExtent * halfExtent;

        // The pool splits rows.
        byte[] biome = new byte[n * n];
        short[] height = new short[n * n];
        bool[] flooded = new bool[n * n];
        // Each iteration writes only row j of the three arrays, so no two threads touch the same
        // index and no locking is needed.
        Parallel.For(0, n, j =>
        {
            int z = origin + j * stride;
            for (int i = 0; i < n; i++)
            {
                int x = origin + i * stride;
                int at = j * n + i;
                // Corner points of the square fall outside the disc, such as (9984, 9984) when the
                // radius is 10000. Their height stays 0 and their flooded flag stays false.
                if ((long)x * x + (long)z * z > radiusSquared)
                {
                    biome[at] = Outside;
                    continue;
                }
                Biome b = probe.Biome(x, z);
                int h = probe.Height(x, z);
                biome[at] = (byte)b;
                height[at] = (short)h;
                if (b == Biome.Shallows && !probe.IsRiver(x, z))
                {
                    // A shallows column is flooded where the sump lifts the water over its ground.
                    float sump = ProbeTerrain.Smoothstep(0.42f, 0.64f, generator.Corruption.Sump(x, z));
                    // The smoothstep maps the sump value to 0..1, so the water level runs from Sea
                    // to Sea + 7. For example, sump 0.5 gives (int)3.5 = 3 and a level of 95, so
                    // ground at 94 is flooded and ground at 95 is not.
                    flooded[at] = Math.Max(Sea, Sea + (int)(7f * sump)) > h;
                }
            }
        });
        // Sampling time alone, read before the counting and reporting passes add to the stopwatch.
        long sampled = sw.ElapsedMilliseconds;

        // The array has 256 slots so that any byte code, including Outside, indexes it safely.
        long[] counts = new long[256];
        foreach (byte code in biome)
        {
            counts[code]++;
        }
        // land counts every in-disc sample, Ocean included, and natural is land less Ocean. Ocean
        // therefore gets no second percentage in the table below.
        long land = (long)n * n - counts[Outside];
        long ocean = counts[(int)Biome.Ocean];
        long beach = counts[(int)Biome.Beach];
        long natural = land - ocean;
        Console.WriteLine($"Seed {seed}: far census of the disc of radius {halfExtent} round the origin, a sample every {stride} voxels: {land} samples " +
                          $"(world edge {WorldRings.EdgeRadiusVoxels}; rings 2/3/4 corrupt from {BiomeCorruption.InnerRadiusVoxels(2)}/" +
                          $"{BiomeCorruption.InnerRadiusVoxels(3)}/{BiomeCorruption.InnerRadiusVoxels(4)}).");
        Console.WriteLine("  probe: " + options.Describe());
        Console.WriteLine($"  sampled in {sampled} ms on {Environment.ProcessorCount} threads");
        Console.WriteLine("  biome shares (% of samples / % of land):");
        // Only biomes that occur are listed, largest count first.
        foreach (Biome b in Enum.GetValues<Biome>().Where(b => counts[(int)b] > 0).OrderByDescending(b => counts[(int)b]))
        {
            Console.WriteLine($"    {b,-14} {Percent(counts[(int)b], land),7}% {(b == Biome.Ocean ? "" : Percent(counts[(int)b], natural) + "%"),8}");
        }

        // Neighbourhood radius in grid steps, for example 256 / 64 = 4. A stride above 256 gives
        // 0, so only the Beach sample itself is tested and no Beach counts as coastal.
        int reach = 256 / stride;
        long coastal = 0;
        // Each partition keeps its own running count, and Interlocked.Add merges it into coastal
        // once per partition.
        Parallel.For(0, n, () => 0L, (j, _, local) =>
        {
            for (int i = 0; i < n; i++)
            {
                if (biome[j * n + i] != (byte)Biome.Beach)
                {
                    continue;
                }
                bool nearOcean = false;
                // The !nearOcean test in the outer condition ends the search once the inner loop
                // has broken on a hit.
                for (int dz = -reach; dz <= reach && !nearOcean; dz++)
                {
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        // Keeps offsets inside a circle of 256 voxels. At stride 64, dx = 4, dz =
                        // 0 gives 16 * 4096 = 65536, which is kept, while dx = dz = 3 gives 18 *
                        // 4096 = 73728, which is skipped.
                        if ((dx * dx + dz * dz) * stride * stride > 256 * 256)
                        {
                            continue;
                        }
                        int ii = i + dx, jj = j + dz;
                        // Points beyond the grid are ignored, and points outside the disc hold
                        // Outside rather than Ocean, so neither can make a Beach coastal.
                        if (ii >= 0 && jj >= 0 && ii < n && jj < n && biome[jj * n + ii] == (byte)Biome.Ocean)
                        {
                            nearOcean = true;
                            break;
                        }
                    }
                }
                if (nearOcean)
                {
                    local++;
                }
            }
            return local;
        }, local => Interlocked.Add(ref coastal, local));
        Console.WriteLine($"BEACH seed {seed}: {Percent(beach, land)}% of samples; coastal (Ocean within 256) {Percent(coastal, land)}%, inland {Percent(beach - coastal, land)}%; coastal is {Percent(coastal, beach)}% of Beach");

        long shallows = counts[(int)Biome.Shallows];
        // Only in-disc, non-river Shallows samples can be true, so this is a share of Shallows.
        long flood = flooded.LongCount(f => f);
        Console.WriteLine($"SHALLOWS seed {seed}: {Percent(shallows, land)}% of samples ({Percent(shallows, natural)}% of land); flooded {Percent(flood, shallows)}% of Shallows samples");

        Console.WriteLine($"FAR seed {seed}: Rimefall {Percent(counts[(int)Biome.Rimefall], natural)}% of land, Scourlands {Percent(counts[(int)Biome.Scourlands], natural)}%, Hollows {Percent(counts[(int)Biome.Hollows], natural)}%, " +
                          $"Whitepan {Percent(counts[(int)Biome.Whitepan], natural)}%, Wicked Plains {Percent(counts[(int)Biome.WickedPlains], natural)}%, Sporewood {Percent(counts[(int)Biome.Sporewood], natural)}%, " +
                          $"Glasswaste {Percent(counts[(int)Biome.Glasswaste], natural)}%, Ashpeaks {Percent(counts[(int)Biome.Ashpeaks], natural)}%, Stormcrown {Percent(counts[(int)Biome.Stormcrown], natural)}%");

        // Relief over the 256 voxels round each Whitepan sample, with the sea standing in for
        // any ground below it.
        List<int> whitepan = [];
        // The indices are gathered serially so that the parallel pass can write relief[p] without
        // sharing.
        for (int i = 0; i < n * n; i++)
        {
            if (biome[i] == (byte)Biome.Whitepan)
            {
                whitepan.Add(i);
            }
        }
        int[] relief = new int[whitepan.Count];
        Parallel.For(0, whitepan.Count, p =>
        {
            // The flat index splits back into column i % n and row i / n, then into world
            // coordinates the same way as the sampling pass.
            int i = whitepan[p], x = origin + (i % n) * stride, z = origin + (i / n) * stride;
            int lowest = int.MaxValue, highest = int.MinValue;
            // Offsets from -128 to 128 in steps of 32 give nine per axis, so each relief value
            // comes from 81 height probes.
            for (int dz = -128; dz <= 128; dz += 32)
            {
                for (int dx = -128; dx <= 128; dx += 32)
                {
                    int h = Math.Max(Sea, probe.Height(x + dx, z + dz));
                    lowest = Math.Min(lowest, h);
                    highest = Math.Max(highest, h);
                }
            }
            relief[p] = highest - lowest;
        });
        Array.Sort(relief);
        // Nearest-rank quantile on the sorted array. With 10 values, 0.5 picks index ceil(5) - 1 =
        // 4 and 0.9 picks index 8. An empty array prints "-".
        string Quantile(double f) => relief.Length == 0 ? "-" : relief[Math.Max(0, (int)Math.Ceiling(f * relief.Length) - 1)].ToString();
        Console.WriteLine($"WHITEPAN seed {seed}: {relief.Length} samples; relief256 (9x9 at stride 32) median {Quantile(0.5)}, p90 {Quantile(0.9)}");

        // Villages inside the disc, by the biome the site lands on.
        Stopwatch loom = Stopwatch.StartNew();
        // Cells are counted in steps of 1024 voxels plus one on each side. For example, halfExtent
        // 10000 gives 10, a 21 by 21 square of 441 cells.
        int cells = halfExtent / 1024 + 1;
        List<(int cx, int cz)> grid = [];
        for (int cz = -cells; cz <= cells; cz++)
        {
            for (int cx = -cells; cx <= cells; cx++)
            {
                grid.Add((cx, cz));
            }
        }
        // Sites arrive from many threads in no fixed order, but only counts and sorted groups are
        // printed.
        ConcurrentBag<SettlementSite> found = [];
        Parallel.ForEach(grid, c =>
        {
            if (generator.Settlements.In(c.cx, c.cz) is { } site)
            {
                found.Add(site);
            }
        });
        // Sites whose cells reach past the disc are dropped by the same squared-radius test the
        // samples used.
        var villages = found.Where(s => (long)s.X * s.X + (long)s.Z * s.Z <= radiusSquared).ToList();
        // Ties in count are broken by enum order, so the line prints the same way on every run.
        var byBiome = villages.GroupBy(s => s.Biome).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}");
        int onBeach = villages.Count(s => s.Biome == Biome.Beach);
        // The note is appended whenever the probe's river option is anything other than
        // ProbeRivers.Network.
        string planNote = options.Rivers == ProbeRivers.Network ? "" : " [the generator's own plan]";
        Console.WriteLine($"VILLAGES seed {seed}: {villages.Count} sited inside the disc, beach-sited {onBeach}; by site biome: {string.Join(", ", byBiome)}; {loom.ElapsedMilliseconds} ms{planNote}");
        Console.WriteLine($"farcensus done in {sw.Elapsed.TotalSeconds:0.0} s");
    }

    /// <summary>
    /// Two decimals of 100 * part / whole, so Percent(1, 3) gives "33.33". A zero whole prints "-"
    /// rather than dividing by zero.
    /// </summary>
    internal static string Percent(long part, long whole) => whole == 0 ? "-" : $"{100.0 * part / whole:0.00}";
}
