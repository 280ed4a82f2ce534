using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The bluff fixture: two villages on open land with a bluff laid across the straight way between
/// them, its gully off to one side, and the road the planner builds over it.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>The bluff's land, the villages sited on it, and the pair the road runs between.</summary>
    private sealed record BluffFixture(BluffLand Land, SettlementSites Sites, SettlementSite A, SettlementSite B);

    /// <summary>
    /// A pair of neighbouring villages on open land, and a bluff laid across the middle of the way
    /// between them, square to it and long enough that its gully stands off the straight line;
    /// null when the land holds no pair far enough apart. With <paramref name="hidden"/> the gully
    /// is walled but for single columns only the lattice sees.
    /// </summary>
    private static BluffFixture? BluffFixtureFor(bool hidden)
    {
        var open = new SettlementSites(WrapSeed, StepLand.Level(BluffLand.Plains));
        var neighbours = new List<SettlementSite>();
        for (int cz = -3; cz <= 3; cz++)
            for (int cx = -3; cx <= 3; cx++)
            {
                if (open.In(cx, cz) is not { } home) continue;
                open.NeighboursOf(home, neighbours);
                foreach (var partner in neighbours)
                {
                    Vector2 a = new(home.X, home.Z), b = new(partner.X, partner.Z);
                    // The bluff needs room clear of both villages' keep-outs either side of it.
                    if (Vector2.Distance(a, b) <= home.KeepOut + partner.KeepOut + BluffLand.Through * 2) continue;
                    var first = RoadSource.IsCanonicalPair(home, partner) ? home : partner;
                    var second = RoadSource.IsCanonicalPair(home, partner) ? partner : home;
                    Vector2 middle = (a + b) * 0.5f;
                    Vector2 along = Vector2.Normalize(b - a);
                    Vector2 across = new(-along.Y, along.X);
                    float half = BluffLand.GapAt + BluffLand.GapFloor + BluffLand.GapSide + BluffLand.Through;
                    var land = new BluffLand(new Range(middle - across * half, middle + across * half), hidden);
                    return new BluffFixture(land, new SettlementSites(WrapSeed, land), first, second);
                }
            }
        return null;
    }

    /// <summary>
    /// The road the planner builds between the fixture's villages over the bluff: what its relief
    /// search said, if it was asked, the deepest it cuts into the bluff, how many of its columns on
    /// the bluff stand in the gully, and how many columns it lays on the bluff at all.
    /// </summary>
    private static (RoadSource.BluffSearch? search, int deepestCut, int inGully, int built) BluffRoad(BluffFixture fixture)
    {
        var source = new RoadSource(fixture.Sites, fixture.Land, WrapSeed);
        int deepest = 0, inGully = 0, built = 0;
        foreach (var road in source.WholeRoadsFor(fixture.A, fixture.B))
        {
            var along = RoadSource.AlongOf(road.Points);
            for (float s = 0f; s <= along[^1]; s++)
            {
                var (point, height, _) = RoadSource.At(road.Points, road.Heights, along, s);
                int x = (int)MathF.Floor(point.X), z = (int)MathF.Floor(point.Y);
                int natural = fixture.Land.NaturalHeight(x, z);
                // Only the bluff's own columns count: the land either side is plain.
                if (natural <= BluffLand.Plains) continue;
                built++;
                deepest = Math.Max(deepest, natural - (int)MathF.Round(height));
                if (fixture.Land.InGap(point)) inGully++;
            }
        }
        RoadSource.BluffSearch? search = null;
        foreach (var asked in source.BluffSearches)
        {
            search = asked;
            break;
        }
        return (search, deepest, inGully, built);
    }
}
