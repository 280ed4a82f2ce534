using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// What the road-and-water checks' split pieces share: the lake-road tally and the walks that
/// fill it, and the small readings of decks, yards and lips those checks take.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>The least number of centreline columns near lowered shores the lake check must walk.</summary>
    private const long RoundLakesLoweredShoreFloor = 150L;

    /// <summary>The running tally of roads walked against lakes.</summary>
    private struct LakeRoadTally
    {
        public string first;
        public List<WorldFeature> nearby;
        public List<int> sweptSeeds;
        public int roads;
        public int exposedRoads;
        public int chordLake;
        public long total;
        public long lakeColumns;
        public long loweredShoreColumns;
        public int offenders;
    }

    /// <summary>Every road of one world over an 11x11 block of cells round the origin, walked against
    /// its lakes; each road once.</summary>
    private static void SweepLakeRoads(int seed, ref LakeRoadTally tally)
    {
        tally.sweptSeeds.Add(seed);
        var gen = new TerrainGenerator(seed);
        var found = new List<WorldFeature>();
        var seen = new HashSet<string>();
        // No lowered shore is looked for here, so the box holds no column.
        var none = new RectI(0, 0, -1, -1);
        for (int cz = -5; cz <= 5; cz++)
            for (int cx = -5; cx <= 5; cx++)
            {
                gen.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), found);
                foreach (RoadFeature road in found.OfType<RoadFeature>())
                {
                    if (!seen.Add(CentrelineKey(road))) continue;
                    tally.roads++;
                    if (ChordCrossesLake(gen, road, ref tally)) tally.exposedRoads++;
                    WalkLakeColumns(gen, seed, road, none, ref tally);
                }
            }
    }

    /// <summary>Whether the straight chord between a road's ends crosses lake water, so the road had
    /// a lake in its way; every chord point on a lake is tallied.</summary>
    private static bool ChordCrossesLake(TerrainGenerator gen, RoadFeature road, ref LakeRoadTally tally)
    {
        var points = road.Centreline;
        if (points.Count < 2) return false;
        Vector2 a = points[0], b = points[^1];
        int steps = Math.Max(1, (int)Vector2.Distance(a, b));
        int onLake = 0;
        for (int s = 0; s <= steps; s++)
        {
            Vector2 at = Vector2.Lerp(a, b, s / (float)steps);
            if (gen.IsLake((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y))) onLake++;
        }
        tally.chordLake += onLake;
        return onLake > 0;
    }

    /// <summary>Walks a road's centreline: every column is counted, those in the lowered-shore box
    /// apart, and a column on a lake that no deck carries is an offender.</summary>
    private static void WalkLakeColumns(TerrainGenerator gen, int seed, RoadFeature road, RectI box, ref LakeRoadTally tally)
    {
        foreach (Vector2 point in WalkCentreline(road))
        {
            int x = (int)point.X, z = (int)point.Y;
            tally.total++;
            if (box.Contains(x, z)) tally.loweredShoreColumns++;
            if (!gen.IsLake(x, z)) continue;
            tally.lakeColumns++;
            gen.Features.Collect(new RectI(x - 24, z - 24, x + 24, z + 24), tally.nearby);
            var here = point;
            if (tally.nearby.OfType<BridgeFeature>().Any(bridge => UnderBridge(bridge, here, 2f, 33f))) continue;
            tally.offenders++;
            if (tally.first.Length == 0) tally.first = $"seed {seed}: a road on the lake at ({x},{z}), off any deck";
        }
    }

    /// <summary>
    /// Whether a point lies under a bridge: within the deck's half-width and <paramref name="beside"/>
    /// of its path, or on the line of the deck no more than <paramref name="ramp"/> past either end,
    /// where its ramps carry the road on.
    /// </summary>
    private static bool UnderBridge(BridgeFeature bridge, Vector2 point, float beside, float ramp)
    {
        float across = BridgeFeature.HalfWidthFor(bridge.Length) + beside;
        if (DistanceToPolyline(point, bridge.Path) <= across) return true;
        Vector2 a = bridge.Span.A, b = bridge.Span.B;
        Vector2 along = b - a;
        float length = along.Length();
        if (length == 0f) return false;
        along /= length;
        float at = Vector2.Dot(point - a, along);
        float off = MathF.Abs(Vector2.Dot(point - a, new Vector2(-along.Y, along.X)));
        return off <= across && at >= -ramp && at <= length + ramp;
    }

    /// <summary>The first column a bridging point of interest has built on that a road runs over, or
    /// null when its yard is clear.</summary>
    private static (int, int)? RoadInYard(TerrainGenerator gen, PoiFeature poi)
    {
        var box = poi.Bounds;
        for (int z = box.MinZ; z <= box.MaxZ; z++)
            for (int x = box.MinX; x <= box.MaxX; x++)
                if (poi.Built(x, z) && gen.Roads.RoadWithin(x + 0.5f, z + 0.5f, RoadFeature.HalfWidth))
                    return (x, z);
        return null;
    }

    /// <summary>How near a road's river crossing comes to the lip: the least distance from the lip to
    /// any river column the line passes over, or MaxValue when it crosses no river.</summary>
    private static float NearestRiverToLip(List<Vector2> line, LipLand land)
    {
        float nearest = float.MaxValue;
        foreach (Vector2 point in WalkLine(line))
        {
            if (!land.IsRiver((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y))) continue;
            nearest = MathF.Min(nearest, Vector2.Distance(point, LipLand.Lip));
        }
        return nearest;
    }
}
