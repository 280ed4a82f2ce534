using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

/// <summary>
/// RN1, the terminal rule, and the group of the network's geometry checks.
/// </summary>
public static partial class RiverNetworkSelfTest
{
    /// <summary>
    /// RN1: every course runs downhill node to node, and every trunk ends in salt water - at the
    /// ocean, through a lagoon's inlet, or at a lake whose outlet course carries on to one.
    /// </summary>
    private static bool TerminalRule(int seed)
    {
        Drainage d = Solve(seed);
        // A lake's outlet is the course that leaves it.
        var outletOf = new Dictionary<int, int>();
        foreach (Course course in d.Courses)
            if (course.UpstreamLake >= 0) outletOf.TryAdd(course.UpstreamLake, course.Id);
        int trunks = 0, salt = 0, rises = 0, mostHops = 0;
        string first = "";
        foreach (Course course in d.Courses)
        {
            ReadOnlySpan<CoursePoint> points = d.PointsOf(course);
            for (int i = 1; i < points.Length; i++)
            {
                int a = points[i - 1].Node, b = points[i].Node;
                if (a < 0 || b < 0 || d.H[b] <= d.H[a]) continue;
                rises++;
                if (first.Length == 0) first = $"course {course.Id} climbs from {d.H[a]} to {d.H[b]} at its point {i}";
            }
            if (!course.IsTrunk) continue;
            trunks++;
            if (FollowsToSaltWater(d, outletOf, course, out int hops))
            {
                salt++;
                mostHops = Math.Max(mostHops, hops);
            }
            else if (first.Length == 0)
            {
                first = $"trunk {course.Id}, rooted at {course.Root} {course.RootBody}, never reaches salt water";
            }
        }
        Console.WriteLine($"    seed {seed}: {salt} of {trunks} trunks end in salt water (up to {mostHops} lake(s) passed on the way); "
            + $"{rises} step(s) climb along a course" + (first.Length > 0 ? " - first: " + first : ""));
        return trunks > 0 && salt == trunks && rises == 0;
    }

    /// <summary>The checks of the network's shape: its valleys, the water where courses meet and where
    /// waters stand side by side, and the lake floors.</summary>
    private static int RunGeometryChecks()
    {
        int failures = 0;
        failures += RunValleyChecks();
        failures += RunJunctionWaterCheck();
        failures += RunStraitWaterCheck();
        failures += Check("the lake floors: Sample and LakeLevel agree where a cell holds more than one lake, RiverWithin agrees with the water round the lakes, and FallNear marks the columns within reach of a lip",
            AssertLakeFloors);
        return failures;
    }

    /// <summary>Whether a village's rim is worth walking: a river runs within 96 of its keep-out.</summary>
    private static bool RimWalkSite(TerrainGenerator generator, RiverNetwork network, SettlementSite site) =>
        new SiteRiverWalk { generator = generator, network = network }.RiverNearSite(site);

    /// <summary>
    /// The chunks of the water band round a rim point - two chunks either way across, chunk layers
    /// <paramref name="layer0"/> to <paramref name="layer1"/> up - generated the way the world
    /// generates them, every Water voxel above the sea plane handed to <paramref name="visit"/>.
    /// </summary>
    private static void WalkWaterBand(TerrainGenerator generator, RiverNetwork network, int layer0, int layer1, int x, int z,
        ref int walked, Action<int, int, int> visit)
    {
        int cx0 = VoxelWorld.FloorDiv(x, Chunk.Size), cz0 = VoxelWorld.FloorDiv(z, Chunk.Size);
        for (int cy = layer0; cy <= layer1; cy++)
            for (int cz = cz0 - 2; cz <= cz0 + 2; cz++)
                for (int cx = cx0 - 2; cx <= cx0 + 2; cx++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.Generate(chunk);
                    walked++;
                    for (int y = 0; y < Chunk.Size; y++)
                    {
                        int wy = chunk.OriginY + y;
                        if (wy <= TerrainGenerator.Sea) continue;
                        for (int lz = 0; lz < Chunk.Size; lz++)
                            for (int lx = 0; lx < Chunk.Size; lx++)
                                if (chunk.Get(lx, y, lz) == BlockType.Water)
                                    visit(chunk.OriginX + lx, wy, chunk.OriginZ + lz);
                    }
                }
    }

    /// <summary>One Water voxel above the sea plane, counted inside or outside the village's keep-out;
    /// the first inside is kept for the report.</summary>
    private static void TallyWater(SettlementSite site, float keepOut, int x, int y, int z,
        ref int inside, ref int outside, ref string first)
    {
        float dx = x + 0.5f - site.X, dz = z + 0.5f - site.Z;
        if (dx * dx + dz * dz < keepOut * keepOut)
        {
            inside++;
            if (first.Length == 0) first = $"Water at ({x},{y},{z}), {MathF.Sqrt(dx * dx + dz * dz):0} from the village at ({site.X},{site.Z}) inside its keep-out of {keepOut:0}";
        }
        else
        {
            outside++;
        }
    }

    /// <summary>RN10's test of one column, in the form the column sweep calls it: its counts handed
    /// through the highland scan.</summary>
    private static void TestColumn(TerrainGenerator generator, RiverNetwork network, int x, int z, ref int tested, ref int violations,
        ref int exemptSea, ref int exemptSeaReach, ref int exemptLake, ref int exemptBank, ref int exemptRaised,
        ref int worstHeight, ref int worstX, ref int worstZ)
    {
        var scan = new HighlandScan
        {
            generator = generator, network = network, tested = tested, violations = violations,
            exemptSea = exemptSea, exemptSeaReach = exemptSeaReach, exemptLake = exemptLake, exemptBank = exemptBank,
            exemptRaised = exemptRaised, worstHeight = worstHeight, worstX = worstX, worstZ = worstZ,
        };
        CheckHighlandColumn(x, z, ref scan);
        (tested, violations, exemptSea, exemptSeaReach, exemptLake, exemptBank, exemptRaised, worstHeight, worstX, worstZ) =
            (scan.tested, scan.violations, scan.exemptSea, scan.exemptSeaReach, scan.exemptLake, scan.exemptBank,
                scan.exemptRaised, scan.worstHeight, scan.worstX, scan.worstZ);
    }

    /// <summary>RN16's ink read at one point of a course, in the form the course walk calls it: its
    /// counts and trail handed through the ink scan.</summary>
    private static void CourseContinuityInk(TerrainGenerator generator, float wx, float wz, ref int gapViolations,
        ref int notInkedOnCourse, ref int? lastInkedCx, ref int? lastInkedCz)
    {
        var scan = new InkScan { generator = generator, gapViolations = gapViolations, notInkedOnCourse = notInkedOnCourse };
        var trail = new InkTrail { lastInkedCx = lastInkedCx, lastInkedCz = lastInkedCz };
        CheckInkedCourse(wx, wz, ref scan, ref trail);
        (gapViolations, notInkedOnCourse, lastInkedCx, lastInkedCz) =
            (scan.gapViolations, scan.notInkedOnCourse, trail.lastInkedCx, trail.lastInkedCz);
    }

    /// <summary>
    /// RN6: a basin the network breached instead of filling holds no water on its floor - no
    /// lake and no river at any of its nodes - and its carved floor holds no pit a step deeper than
    /// every column round it, which would hold a puddle the breach never drains.
    /// </summary>
    private static bool Test_Rn6_A_breached_basin_keeps_its_floor_dry_and_flat()
    {
        bool ok = true;
        int basins = 0, nodes = 0, wet = 0, pits = 0;
        string first = "";
        foreach (int seed in Seeds)
        {
            var generator = new TerrainGenerator(seed);
            RiverNetwork network = generator.RiversFor(WorldRings.Snapshot);
            Drainage d = network.Drainage;
            var lattice = d.Lattice;
            var breached = new HashSet<int>();
            for (int i = 0; i < network.Depressions.Length; i++)
                if (network.Depressions[i].Kind == DepressionKind.Breach) breached.Add(i);
            basins += breached.Count;
            for (int node = 0; node < d.DepId.Length; node++)
            {
                int dep = d.DepId[node];
                if (dep < 0 || !breached.Contains(dep)) continue;
                int x = lattice.WorldX(node), z = lattice.WorldZ(node);
                nodes++;
                if (network.LakeLevel(x, z) >= 0 || generator.IsRiver(x, z))
                {
                    wet++;
                    if (first.Length == 0) first = $"seed {seed}: the breached basin {dep} holds water at ({x},{z})";
                    continue;
                }
                int here = generator.CarveOn(network, x, z).Height;
                bool pit = true;
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    if (generator.CarveOn(network, x + dx, z + dz).Height <= here + 1) { pit = false; break; }
                if (!pit) continue;
                pits++;
                if (first.Length == 0) first = $"seed {seed}: the breached basin {dep}'s floor is pitted at ({x},{z}), {here} with every neighbour higher by more than 1";
            }
        }
        Console.WriteLine($"    {basins} breached basin(s), {nodes} floor node(s): {wet} wet [gate 0], {pits} pitted [gate 0]"
            + (first.Length > 0 ? " - first: " + first : ""));
        if (wet > 0 || pits > 0) ok = false;
        if (nodes == 0)
        {
            Console.WriteLine("    no breached basin in the seeds' networks, so nothing was checked");
            ok = false;
        }
        return ok;
    }
}
