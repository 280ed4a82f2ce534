using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The water-crossing checks: the shared sweeps of roads, bridges and settlements they read, the
/// locals the split bridge and deck measurements hand one another, and the run that calls them.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>The worlds the crossing checks share, each swept over two cells round the origin.</summary>
    private static readonly int[] SharedCrossingSeeds = { Seed, 1, 29694, 1721463370, 771 };

    /// <summary>
    /// Every water-crossing check in turn, under the planner's own layouts; returns how many failed.
    /// </summary>
    private static int RunWaterCrossingChecks()
    {
        int fails = 0;
        var crossings = new mn { sweeps = SharedCrossingSeeds.Select(seed => SweepCrossings(seed, 2)).ToList() };

        fails += Check("a road round a range goes round it where it can, and over the lowest of it where it cannot",
            () => RangeRoutingHolds());
        fails += Check("a range with a way round is not bored", () => RangeWithWayRoundHolds());
        fails += Check("a range with no way round is bored once, and the bore is sound", () => RangeWithoutWayRoundHolds());
        fails += Check("a ramp into a gate bores the ridge across its way and paves the rest",
            () => RampIntoBoreHolds());
        fails += Check("a bore seals the caves beside it", () => BoresSealTheirCaves());
        fails += Check("a bore's headwall shows as a wall of its own", () => PortalBlocksShow());
        fails += Check("a bore keeps off the rivers under its range", () => BoresKeepOffRivers());
        fails += Check("a shore route takes the gully, not the riser's face", () => ShoreRouteTakesTheGully());
        fails += Check("a bluff road takes the gully through it", () => BluffRoadTakesTheGully());
        fails += Check("a bluff road refuses a gap only the lattice sees", () => BluffRoadRefusesTheLatticeGap());
        fails += Check("a ramp takes the dry way round its village", () => Reported(WayRoundFaults()));
        fails += Check("a portal in the water turns round the bubble", () => Reported(PortalTurnFaults()));
        fails += Check("a portal on a mountain turns toward the gate, and one behind a range holds", () => Reported(PortalFaults()));
        fails += Check("a ramp meets its gate at the village's own ground", () => Reported(WithDrawnLayout<List<string>>(RampMeetsGateFaults)));
        fails += Check("no river runs under a village", () => NoRiverUnderAnyVillage());
        fails += Check("bridges stand in their blocks as they were drawn", () => crossings.MeasureBridgesInTheirBlocks());
        fails += Check("the roads on the decks keep to them", () => crossings.MeasureDecksAndTheirRoads());
        fails += Check("every stretch of road left to a bridge has one", () => crossings.WalkRoadsLeftToBridges());

        Console.WriteLine(fails != 0 ? $"{fails} water-crossing check(s) FAILED." : "All water-crossing checks passed.");
        return fails;
    }

    /// <summary>Prints each fault a fixture found; passes only when there are none.</summary>
    private static bool Reported(List<string> faults)
    {
        foreach (string fault in faults) Console.WriteLine("    " + fault);
        return faults.Count == 0;
    }

    /// <summary>One world's roads, bridges and villages over the cells within
    /// <paramref name="cellRadius"/> of the origin, each feature once.</summary>
    private static CrossingSweep SweepCrossings(int seed, int cellRadius)
    {
        var generator = new TerrainGenerator(seed);
        var roads = new List<RoadFeature>();
        var bridges = new List<BridgeFeature>();
        var collected = new List<WorldFeature>();
        var seenRoads = new HashSet<string>();
        var seenBridges = new HashSet<(Vector2, Vector2, int)>();
        for (int cz = -cellRadius; cz <= cellRadius; cz++)
            for (int cx = -cellRadius; cx <= cellRadius; cx++)
            {
                generator.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), collected);
                foreach (var road in collected.OfType<RoadFeature>())
                    if (seenRoads.Add(CentrelineKey(road))) roads.Add(road);
                foreach (var bridge in collected.OfType<BridgeFeature>())
                    if (seenBridges.Add((bridge.Span.A, bridge.Span.B, bridge.DeckY))) bridges.Add(bridge);
            }
        var sites = AllSites(generator, cellRadius).ToList();
        // The bridges that stand within a village's keep-out.
        var near = bridges.Where(b => sites.Any(s =>
            DistanceToPolyline(new Vector2(s.X, s.Z), b.Path) <= s.KeepOut)).ToList();
        return new CrossingSweep(seed, cellRadius, generator, roads, bridges, sites, new List<WaterRun>(), near);
    }

    /// <summary>The point <paramref name="along"/> voxels down a line, and the heading there.</summary>
    private static (Vector2, Vector2) OnPath(IReadOnlyList<Vector2> line, float along)
    {
        var (point, ahead) = PointAndAhead(line, along);
        return (point, ahead);
    }

    /// <summary>
    /// The longest run of water under a deck's line, a voxel a sample, and how wide the water is
    /// straight across the deck at the middle of that run.
    /// </summary>
    private static (int run, int width) ChannelUnder(BridgeFeature bridge, Func<int, int, bool> wet)
    {
        int best = 0, run = 0;
        float bestEnd = 0f;
        float length = bridge.Length;
        for (float along = 0f; along <= length; along++)
        {
            var (point, _) = PointAndAhead(bridge.Path, along);
            run = wet((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y)) ? run + 1 : 0;
            if (run > best)
            {
                best = run;
                bestEnd = along;
            }
        }
        if (best == 0) return (0, 0);
        var (middle, heading) = PointAndAhead(bridge.Path, bestEnd - (best - 1) * 0.5f);
        var side = new Vector2(-heading.Y, heading.X);
        int width = 1;
        foreach (float sign in new[] { -1f, 1f })
            for (int step = 1; step <= 256; step++)
            {
                Vector2 at = middle + side * (sign * step);
                if (!wet((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y))) break;
                width++;
            }
        return (best, width);
    }

    /// <summary>Counts a fault of a bridge measurement, keeping the first one's words.</summary>
    private static void juf(string fault, ref nk tally)
    {
        tally.faults++;
        if (tally.first.Length == 0) tally.first = fault;
    }

    /// <summary>
    /// Walks every stretch of road one world leaves to a bridge: each must have a bridge under its
    /// middle, and no bridge may lie over another.
    /// </summary>
    private static void juh(CrossingSweep sweep, ref mv walk)
    {
        int stretches = 0;
        foreach (RoadFeature road in sweep.Roads)
            foreach ((float start, float end) in road.Bridged)
            {
                stretches++;
                Vector2 middle = OnPath(road.Centreline, (start + end) * 0.5f).Item1;
                var carrier = sweep.Bridges
                    .Where(b => DistanceToPolyline(middle, b.Path) <= BridgeFeature.HalfWidthFor(b.Length) + 2f)
                    .MinBy(b => DistanceToPolyline(middle, b.Path));
                if (carrier == null)
                {
                    walk.orphaned++;
                    if (walk.first.Length == 0)
                        walk.first = $"seed {sweep.Seed}: the road through ({middle.X:0},{middle.Y:0}) leaves {end - start:0} voxels to a bridge that is not there";
                    continue;
                }
                walk.carriers.Add(carrier);
            }
        for (int a = 0; a < sweep.Bridges.Count; a++)
            for (int b = a + 1; b < sweep.Bridges.Count; b++)
            {
                var one = sweep.Bridges[a];
                var other = sweep.Bridges[b];
                // A bridge laid over another runs along it, their middles on each other's decks.
                Vector2 middleOne = (one.Span.A + one.Span.B) * 0.5f, middleOther = (other.Span.A + other.Span.B) * 0.5f;
                if (DistanceToPolyline(middleOne, other.Path) > BridgeFeature.HalfWidthFor(other.Length)
                    || DistanceToPolyline(middleOther, one.Path) > BridgeFeature.HalfWidthFor(one.Length)) continue;
                walk.overlapping++;
                if (walk.first.Length == 0)
                    walk.first = $"seed {sweep.Seed}: the bridge from ({one.Span.A.X:0},{one.Span.A.Y:0}) lies over the one from ({other.Span.A.X:0},{other.Span.A.Y:0})";
            }
        walk.stretches += stretches;
        walk.walked.Add($"{sweep.Seed}: {stretches}");
    }

    /// <summary>The running count of bridge faults.</summary>
    private struct nk
    {
        public int faults;
        public string first;
    }

    /// <summary>The blocks a world's bridges are read from.</summary>
    private struct nm
    {
        public Sampler sampler;
    }

    /// <summary>The bridge being read.</summary>
    private struct nn
    {
        public BridgeFeature bridge;
    }

    /// <summary>Which side of the deck a cable is looked for on.</summary>
    private struct mq
    {
        public float way;
    }

    /// <summary>A deck's line and its two ends, and the readings taken along it.</summary>
    private sealed class mp
    {
        public IReadOnlyList<Vector2> path;
        public Vector2 entry;
        public Vector2 exit;

        /// <summary>The column <paramref name="along"/> down the deck and <paramref name="offset"/>
        /// to its right.</summary>
        public (int, int) uaa(float along, float offset)
        {
            var (point, ahead) = PointAndAhead(path, along);
            Vector2 at = point + new Vector2(ahead.Y, -ahead.X) * offset;
            return ((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y));
        }

        /// <summary>How many columns across the deck at <paramref name="along"/> carry its planks.</summary>
        public float uab(float along, ref nm blocks, ref nn held)
        {
            var columns = new HashSet<(int, int)>();
            foreach (float sign in new[] { -1f, 1f })
                for (float offset = 0f; offset <= 10f; offset += 0.5f)
                {
                    var (x, z) = uaa(along, sign * offset);
                    bool plank = false;
                    for (int y = held.bridge.DeckY - 2; y <= held.bridge.DeckY + 20 && !plank; y++)
                        plank = blocks.sampler.At(x, y, z) == BlockType.Plank;
                    if (!plank) break;
                    columns.Add((x, z));
                }
            return columns.Count;
        }

        /// <summary>Whether a waypoint stays within 16 of the straight line between the deck's ends.</summary>
        public bool uac(Vector2 waypoint) => DistanceToChord(waypoint, entry, exit) <= 16f;

        /// <summary>Whether the cable on the <paramref name="cable"/>'s side runs between
        /// <paramref name="lo"/> and <paramref name="hi"/> over the deck at <paramref name="at"/>.</summary>
        public bool uad(float at, int lo, int hi, ref nm blocks, ref nn held, ref mq cable)
        {
            for (float offset = 0.5f; offset <= 9f; offset += 0.5f)
            {
                var (x, z) = uaa(at, cable.way * offset);
                for (int y = held.bridge.DeckY + lo; y <= held.bridge.DeckY + hi; y++)
                    if (blocks.sampler.At(x, y, z) == BlockType.ForgeIron) return true;
            }
            return false;
        }
    }

    /// <summary>The worlds the decks are measured in.</summary>
    private sealed class mr
    {
        public List<(CrossingSweep, string)> worlds;

        /// <summary>Adds the first shared world swept again under the drawn village.</summary>
        public bool uae()
        {
            worlds.Add((SweepCrossings(SharedCrossingSeeds[0], 2), " under the drawn village"));
            return true;
        }
    }

    /// <summary>One world being measured: its generator, the ground it reads, and the bridges that
    /// carry each road.</summary>
    private sealed class mt
    {
        public TerrainGenerator generator;
        public ITerrainSampler sampler;
        public Dictionary<RoadFeature, List<BridgeFeature>> carriers;

        /// <summary>Whether a column is river water.</summary>
        public bool uaf(int x, int z) => sampler.IsRiver(x, z);

        /// <summary>Whether a road is a ramp into a gate.</summary>
        public bool uag(RoadFeature road) => road.IsRamp;
    }

    /// <summary>The middle of a stretch of road left to a bridge.</summary>
    private sealed class mu
    {
        public Vector2 middle;

        /// <summary>Whether a bridge's deck reaches the stretch's middle.</summary>
        public bool uah(BridgeFeature bridge) => uai(bridge) <= BridgeFeature.HalfWidthFor(bridge.Length) + 2f;

        /// <summary>How far a bridge's deck line is from the stretch's middle.</summary>
        public float uai(BridgeFeature bridge) => DistanceToPolyline(middle, bridge.Path);
    }

    /// <summary>The running tally of the stretches walked.</summary>
    private struct mv
    {
        public int stretches;
        public int orphaned;
        public int overlapping;
        public HashSet<BridgeFeature> carriers;
        public string first;
        public List<string> walked;
    }

    private sealed partial class mn
    {
        /// <summary>The shared sweeps the measurements read.</summary>
        public List<CrossingSweep> sweeps;
    }
}
