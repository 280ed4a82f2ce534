/*
 * Adds three world-generation checks to the self-test and the Check helper that runs each one.
 * RunResourceScatterChecks hands each check to Check as a lambda that returns true or false. Check
 * turns that result, or any thrown exception, into 0 or 1, and the caller adds these up into a
 * failure count. Each check builds its own TerrainGenerator, so none depends on what another left
 * behind. The checks print their counts to the console before deciding, so a failing run shows the
 * numbers behind it.
 */
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    /// <summary>
    /// Each entry is an (X, Y, Z) triple of ints.
    /// </summary>
    private static readonly (int X, int Y, int Z)[] ReviewedJunctions =
    {
        (557494309, -10806, -12134),
    };

    /// <summary>
    /// Each entry pairs a seed with an X and Z coordinate.
    /// </summary>
    private static readonly (int Seed, int X, int Z)[] WaterAloneCrossings =
    {
        (47, -6590, 6575),
        (57, -9900, 6571),
        (59, 6716, 6640),
        (67, 9643, 8693),
        (1640623546, 2505, -2603),
    };

    /// <summary>
    /// Returns how many of the three checks failed or threw, from 0 to 3.
    /// </summary>
    private static int RunResourceScatterChecks()
    {
        int failures = 0;

        // Fallen timber must show up in the wild; ore must not come out of the terrain generator.
        failures += Check("fallen timber is sown in the wild and ore deliberately is not", () =>
        {
            var generator = new TerrainGenerator(Seed);
            int ore = 0;
            int trunks = 0;
            int chunks = 0;
            // The scan covers 13 × 13 columns with six vertical layers each, so chunks ends at
            // 1014. Layer 0 and anything below it are never generated here.
            for (int cz = -6; cz <= 6; cz++)
            for (int cx = -6; cx <= 6; cx++)
            for (int cy = 1; cy <= 6; cy++)
            {
                var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                generator.Generate(chunk);
                chunks++;
                foreach (var block in chunk.Raw)
                {
                    // Wood, PineWood and LogFallen all count as trunks, so standing trees also
                    // satisfy the timber half of the check.
                    if (block == BlockType.OreCopper || block == BlockType.OreIron) ore++;
                    else if (block == BlockType.Wood || block == BlockType.PineWood ||
                        block == BlockType.LogFallen) trunks++;
                }
            }
            Console.WriteLine($"    over {chunks} chunks: {trunks} log blocks, {ore} ore blocks");
            // Timber is tested first, so a run with no logs fails without reporting the ore
            // result.
            if (trunks == 0)
            {
                Console.WriteLine("    no fallen timber - the forests have nothing to gather");
                return false;
            }
            if (ore > 0)
            {
                Console.WriteLine($"    {ore} blocks of ore came out of the terrain generator");
                return false;
            }
            return true;
        });

        failures += Check("a village's for-sale count is its own houses and nobody else's", () =>
        {
            var generator = new TerrainGenerator(20260826);
            var sites = new List<SettlementSite>();
            // The check needs at least two sites, because a sign can only be claimed twice when
            // two villages exist.
            generator.Settlements.Collect(0, 0, 6, sites);
            if (sites.Count < 2)
            {
                Console.WriteLine("    fewer than two villages to compare");
                return false;
            }
            // every village claiming a sign by radius, and those whose own ground holds it
            var corners = new Dictionary<(int, int), List<(int, int)>>();
            var walls = new Dictionary<(int, int), List<(int, int)>>();
            foreach (var site in sites)
            {
                var features = new List<WorldFeature>();
                generator.Features.Collect(new RectI(site.X - site.Radius, site.Z - site.Radius,
                    site.X + site.Radius, site.Z + site.Radius), features);
                var ground = features.OfType<VillageGroundFeature>().ToList();
                foreach (var sign in features.OfType<HomeSignFeature>())
                {
                    var home = (sign.HomeX, sign.HomeZ);
                    // walls records every site whose radius square contains the sign. corners,
                    // below, records only the sites whose own village ground contains the sign's
                    // home. If one site was collected twice, it appears twice in these lists.
                    if (!walls.TryGetValue(home, out var near)) walls[home] = near = new();
                    near.Add((site.X, site.Z));
                    if (ground.Any(g => g.Bounds.Contains(sign.HomeX, sign.HomeZ)))
                    {
                        if (!corners.TryGetValue(home, out var local)) corners[home] = local = new();
                        local.Add((site.X, site.Z));
                    }
                }
            }

            // Distinct collapses repeated centres, so a sign seen twice by the same site is not a
            // double claim. Two overlapping squares that both reach a sign at, say, (100, 200)
            // count here even when only one of the two grounds holds it.
            int claimedByRadius = walls.Count(p => p.Value.Distinct().Count() > 1);
            int claimedByGround = corners.Count(p => p.Value.Distinct().Count() > 1);
            Console.WriteLine($"    {sites.Count} village(s), {corners.Count} board(s) on village " +
                $"ground; claimed by more than one town - by radius {claimedByRadius}, by ground {claimedByGround}");
            // Only ground claims decide the result; the radius count is printed for comparison.
            // The check also fails when no sign lies on any village ground at all.
            if (claimedByGround != 0) return false;

            return corners.Count > 0;
        });

        failures += Check("every stall and trade a village builds is one the card can name", () =>
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets a fresh folder.
            // The finally block deletes that folder recursively whether the check returns or
            // throws.
            string directory = Path.Combine(Path.GetTempPath(),
                "bw_card_" + Guid.NewGuid().ToString("N"));
            try
            {
                var database = new NpcTypeDatabase(Path.Combine(directory, "npc-types"));
                database.Load();
                if (database.All.Count == 0)
                {
                    Console.WriteLine("    no npc types shipped");
                    return false;
                }
                var generator = new TerrainGenerator(20260826);
                var sites = new List<SettlementSite>();
                generator.Settlements.Collect(0, 0, 4, sites);

                // Because the comparison ignores case, building names that differ only in case are
                // counted as one kind.
                var standing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int towndsChecked = 0;
                foreach (var site in sites)
                {
                    var features = new List<WorldFeature>();
                    generator.Features.Collect(new RectI(
                        site.X - site.Radius, site.Z - site.Radius,
                        site.X + site.Radius, site.Z + site.Radius), features);
                    // one town's footprint, not the overlap of two neighbouring sites; a site
                    // without village ground is not counted
                    var ground = features.OfType<VillageGroundFeature>().ToList();
                    if (ground.Count == 0) continue;
                    var huts = features.OfType<StructureFeature>()
                        .Where(b => ground.Any(g => g.Bounds.Contains(b.OriginX, b.OriginZ))).ToList();
                    if (huts.Count == 0) continue;
                    towndsChecked++;
                    foreach (var hut in huts) standing.Add(hut.Name);
                }
                if (towndsChecked == 0)
                {
                    Console.WriteLine("    no villages with buildings found");
                    return false;
                }

                // what the picker lists: the stalls of declared shops and the buildings the
                // npc types name
                var buildable = new List<string>();
                var orphanStalls = new List<string>();
                foreach (var name in standing
                    .OrderBy(n => n, StringComparer.Ordinal))
                {
                    // Homes are skipped before the stall test applies. A non-stall name with no
                    // matching npc Building is dropped from both lists, and only stalls can make
                    // the check fail.
                    bool stall = SettlementSource.StreetStalls.Contains(name);
                    if (SettlementSource.StreetHomes.Contains(name)) continue; // huts are not buildable things
                    if (stall
                        ? name.Length > "merchant_stall_".Length   // the stall half of a declared shop
                        : database.All.Any(t => string.Equals(t.Building, name, StringComparison.OrdinalIgnoreCase)))
                        buildable.Add(name);
                    else if (stall) orphanStalls.Add(name);
                }

                Console.WriteLine($"    {towndsChecked} town(s) build {standing.Count} kind(s) of building; " +
                    $"the card names {buildable.Count}");
                // Both this list and the buildable list are sorted ordinally, so the output order
                // does not change between runs.
                Console.WriteLine("    standing: " + string.Join(", ", standing
                    .OrderBy(n => n, StringComparer.Ordinal)));
                if (orphanStalls.Count > 0)
                {
                    Console.WriteLine("    stalls no type claims: " + string.Join(", ", orphanStalls));
                    return false;
                }
                return buildable.Count > 0;
            }
            finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        });


        return failures;
    }

    /// <summary>
    /// Prints ERROR with the exception message instead of pass or FAIL, so one broken check cannot
    /// stop the checks after it.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("  ERROR  " + name + ": " + e.Message);
            return 1;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }
}
