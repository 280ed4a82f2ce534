using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The fixed numbers the world checks share, and the small geometry they all lean on.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>The world most checks build; fixed so every run walks the same land.</summary>
    private const int Seed = 4242;

    /// <summary>The seed the settlement sites on the wrap fixtures' own land are drawn from.</summary>
    private const int WrapSeed = 4242;

    /// <summary>Twelve: a cell radius of twelve is the 25-cell square the survey uses, and the
    /// near wall of the shut rooms and the depth the light fixtures are read at.</summary>
    private const int GateDip = 12;

    /// <summary>The fixtures' land height, and the dimmest torchlight a bore may fall to.</summary>
    private const int MinTorchlight = 74;

    /// <summary>The top of the band a plane held at 60 may read back at.</summary>
    private const int JoinSeed = 62;

    /// <summary>The square the water round a village is read over; only columns within 176 are
    /// counted.</summary>
    private const int VillageWaterReach = 176;

    /// <summary>The radius of a pond (or a ridge) laid on a fixture's way round.</summary>
    private const float PondRadius = 48f;

    /// <summary>Decks farther apart than this are two crossings, not one junction: the road's own
    /// join gap.</summary>
    private const float PondClearance = 24f;

    /// <summary>How far a ramp's end may lie from the gate it is built into.</summary>
    private const float GateDipInside = 8f;

    /// <summary>The level fixture land a gate stands on.</summary>
    private const int GateHigh = 100;

    /// <summary>The radius of the drawn rim a gate sits inside.</summary>
    private const float GateRimReach = 150f;

    /// <summary>The number of cliff cells round the drawn rim.</summary>
    private const float JoinMountainClear = 96f;

    /// <summary>The held range: how far out from the village it stands, how wide either side of
    /// the gate's bearing, and how broad each of its ridges is.</summary>
    private const float HeldRangeAt = 160f;
    private const float HeldRangeHalfDegrees = 45f;
    private const float HeldRangeRadius = 48f;

    /// <summary>What a float32 coordinate at world scale may be off by.</summary>
    private const float FloatCoordSlack = 0.01f;

    /// <summary>Runs one invariant as <see cref="Check(string, Func{bool})"/> does, and clears
    /// <paramref name="ok"/> when it fails; a later failure never sets it back.</summary>
    private static void Check(string name, ref bool ok, Func<bool> test)
    {
        if (Check(name, test) != 0) ok = false;
    }

    /// <summary>The sharpest turn, in degrees, a road takes running in from
    /// <paramref name="before"/> over the first deck to <paramref name="leaving"/>, across to
    /// <paramref name="arriving"/> and over the second deck out to <paramref name="after"/>.</summary>
    private static float DeckTurn(BridgeFeature first, Vector2 before, Vector2 leaving,
        BridgeFeature second, Vector2 arriving, Vector2 after)
        => BridgeFeature.Bend(new[] { before, first.Span.A, leaving, arriving, second.Span.B, after }).TurnDegrees;

    /// <summary>Two decks lie side by side when they run within 30 degrees of parallel and the
    /// middle of each stands within both half-widths and a join gap of the other.</summary>
    private static bool SideBySide(BridgeFeature a, BridgeFeature b)
    {
        Vector2 alongA = a.Span.B - a.Span.A, alongB = b.Span.B - b.Span.A;
        if (alongA.LengthSquared() == 0f || alongB.LengthSquared() == 0f) return false;
        // Either direction counts as parallel: two ramps may lay their decks either way round.
        float cos = MathF.Abs(Vector2.Dot(Vector2.Normalize(alongA), Vector2.Normalize(alongB)));
        if (cos < MathF.Cos(30f * MathF.PI / 180f)) return false;
        float reach = BridgeFeature.HalfWidthFor(a.Length) + BridgeFeature.HalfWidthFor(b.Length) + PondClearance;
        Vector2 middleA = (a.Span.A + a.Span.B) * 0.5f, middleB = (b.Span.A + b.Span.B) * 0.5f;
        return DistanceToPolyline(middleA, b.Path) <= reach && DistanceToPolyline(middleB, a.Path) <= reach;
    }

    /// <summary>The least distance between two decks laid by different ramps, measured from every
    /// waypoint of one to the other's path.</summary>
    private static float NearestDecksApart(List<(string from, BridgeFeature decks)> crossings)
    {
        float best = float.MaxValue;
        for (int a = 0; a < crossings.Count; a++)
        for (int b = 0; b < crossings.Count; b++)
        {
            if (a == b || crossings[a].from == crossings[b].from) continue;
            foreach (Vector2 point in crossings[a].decks.Path)
                best = MathF.Min(best, DistanceToPolyline(point, crossings[b].decks.Path));
        }
        return best;
    }

    /// <summary>The block light curve voxel.vert ships, for a level out of <see cref="LightField.Max"/>:
    /// blockL * (0.40 + 0.60 * blockL).</summary>
    private static float BlockCurve(int level)
    {
        float blockL = level / (float)LightField.Max;
        return blockL * (0.40f + 0.60f * blockL);
    }

    /// <summary>The sky light curve voxel.vert ships, sky * (0.30 + 0.70 * sky), lifted so no sky
    /// at all still reads at the interior floor and full sky reads exactly 1.</summary>
    private static float SkyCurve(float sky, float floor)
        => floor + (1f - floor) * (sky * (0.30f + 0.70f * sky));

    /// <summary>Whether a chunk's cached opaque top at a column is what a fresh scan of its blocks
    /// finds: the highest opaque block's local y, or -1 for none.</summary>
    private static bool ColumnAgrees(Chunk chunk, int x, int z)
    {
        int top = -1;
        for (int y = Chunk.Size - 1; y >= 0 && top < 0; y--)
            if (Blocks.IsOpaque(chunk.Get(x, y, z))) top = y;
        return chunk.TopOpaque(x, z) == top;
    }

    /// <summary>A straight band from one point to another, and how far a point stands from it.</summary>
    private readonly record struct Range(Vector2 From, Vector2 To)
    {
        public float Distance(Vector2 point) => DistanceToChord(point, From, To);
    }

    /// <summary>What the river-field probe carries from column to column: the world, the worst step
    /// found so far and the query grid it reads within.</summary>
    private struct RiverProbe
    {
        public TerrainGenerator generator;
        public RiverNetwork network;
        public float worst;
        public int halfExtent;
        public int gridSide;
        public int skippedOutsideGrid;
    }

    /// <summary>The world a yard column is read from.</summary>
    private struct YardProbe
    {
        public TerrainGenerator generator;
    }

    /// <summary>
    /// How far the river field's clearance moves, in metres, from a column to each column touching
    /// it; the worst is kept. A column whose neighbours leave the query grid is skipped and counted.
    /// </summary>
    private static void ProbeRiverStep(int x, int z, ref RiverProbe probe)
    {
        probe.network ??= RiverNetworkCache.Get(probe.generator, WorldRings.Snapshot, probe.generator.NetworkLandform);
        if (x - 1 < -probe.halfExtent || x + 1 >= probe.halfExtent || z - 1 < -probe.halfExtent || z + 1 >= probe.halfExtent)
        {
            probe.skippedOutsideGrid++;
            return;
        }
        float here = probe.network.Sample(x, z).Clearance;
        foreach (var (dx, dz) in new[] { (1, 0), (0, 1), (1, 1), (1, -1) })
        {
            float there = probe.network.Sample(x + dx, z + dz).Clearance;
            // Where no channel is listed near, the field reads MaxValue: there is nothing to step.
            if (here == float.MaxValue || there == float.MaxValue) continue;
            probe.worst = MathF.Max(probe.worst, MathF.Abs(there - here) * WorldScale.MetresPerVoxel);
        }
    }

    /// <summary>A column as the generator shapes it, with the surface its biome lays of itself.</summary>
    private static ColumnShape ReadYardColumn(int x, int z, out BlockType natural, ref YardProbe probe)
    {
        natural = Biomes.Get(probe.generator.GetBiome(x, z)).Surface;
        return probe.generator.ShapedColumn(x, z);
    }

    /// <summary>Whether a square's ground reading at a column is its smoothed mean rounded to a whole
    /// block, not floored.</summary>
    private static bool PlazaReadingHolds(ITerrainSampler terrain, int x, int z, string what)
    {
        float mean = PlazaFeature.SmoothedNaturalUnrounded(terrain, x, z);
        int reading = PlazaFeature.SmoothedNatural(terrain, x, z);
        int rounded = (int)MathF.Round(mean, MidpointRounding.AwayFromZero);
        if (reading == rounded) return true;
        Console.WriteLine($"    {what} is {reading} over a mean of {mean:0.00}, where rounding gives {rounded}"
            + (reading == (int)MathF.Floor(mean) ? ": the mean was floored" : ""));
        return false;
    }

    /// <summary><paramref name="v"/> turned by <paramref name="degrees"/> about the vertical.</summary>
    private static Vector2 Rotated(Vector2 v, float degrees)
    {
        float a = degrees * MathF.PI / 180f;
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>The distance from a point to the chord from <paramref name="a"/> to
    /// <paramref name="b"/>, its ends included.</summary>
    private static float DistanceToChord(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float lengthSquared = ab.LengthSquared();
        // A chord of no length is its one point.
        if (lengthSquared == 0f) return Vector2.Distance(point, a);
        float t = Math.Clamp(Vector2.Dot(point - a, ab) / lengthSquared, 0f, 1f);
        return Vector2.Distance(point, a + ab * t);
    }
}
