using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using System.Numerics;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private static int _claimSkipped;

    internal static int RunClaim()
    {
        var total =
            0
            + ClaimOffice()
            + ClaimPatch()
            + ClaimScreen()
            + ClaimWiring();
        if (_claimSkipped > 0)
            Console.WriteLine($"  (BW_HS_ONLY is set: {_claimSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        // Reset so a later run of this section starts its count from zero.
        _claimSkipped = 0;
        return total;
    }

    /// <summary>
    /// Runs a check unless BW_HS_ONLY ("name|name") narrows the run to other
    /// checks. Skipped checks are counted so the section can say so LOUDLY
    /// rather than being silent about checks that did not run.
    /// </summary>
    private static int ClaimCheck(string name, Func<bool> test)
    {
        var only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        // Any part matching anywhere in the name keeps the check; parts are matched by
        // containment, ignoring case.
        if (!string.IsNullOrEmpty(only) && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
        {
            _claimSkipped++;
            return 0;
        }
        return Check(name, test);
    }

    /// <summary>The keep-out scene around the host's feet, plus whatever a
    /// test adds.</summary>
    private static WildScene ClaimScene(ClaimHost host, params IWildKeepOut[] shapes) => WildScene.FromShapes(
        WildScene.WindowAround((int)host.Feet.X, (int)host.Feet.Z, host.Rules),
        shapes, host.Rules);

    /// <summary>A straight north-south road at <paramref name="x"/>.</summary>
    private static IWildKeepOut RoadAt(double x, double z0, double z1, int margin = 75) =>
        new WildKeepOut(KeepOutShape.Stroke(
                new[] { new Vector2((float)x, (float)z0), new Vector2((float)x, (float)z1) },
                RoadFeature.HalfWidth), margin, OffenderKind.Road, "A ROAD");

    /// <summary>The DRY grid - squares, rings outward from the origin, on which
    /// a desk can be chosen; at most 24, cached.</summary>
    private static SquareKey[] DrySquares(TerrainGenerator world)
    {
        lock (_drySquares)
        {
            // One cached grid under key 0 regardless of which world is passed; the first world
            // asked decides the result for the whole run.
            if (_drySquares.TryGetValue(0, out var cached)) return cached;
            var rules = ClaimBook;
            var found = new List<SquareKey>();
            // Rings stop at 14 or once 24 squares are found, so the grid can come back with fewer
            // than 24, or empty.
            for (var ring = 0; ring <= 14 && found.Count < 24; ring++)
                for (var oz = -ring; oz <= ring; oz++)
                    for (var ox = -ring; ox <= ring; ox++)
                    {
                        // Only the cells on the ring's outer edge are visited, so each square is
                        // tested once as rings grow outward.
                        if (Math.Max(Math.Abs(ox), Math.Abs(oz)) != ring) continue;
                        // Squares step two spans apart, leaving a one-span gap between neighbours;
                        // e.g. Span 100 gives ox 1 at MinX 200.
                        var key = new SquareKey(ox * rules.Span * 2, oz * rules.Span * 2);
                        if (HomesteadOffice.ChooseDesk(world, rules, key, Vector3.Zero) is not null) found.Add(key);
                    }
            return _drySquares[0] = found.ToArray();
        }
    }

    /// <summary>The dry square at least <paramref name="gap"/> away from
    /// <paramref name="from"/>'s own square, by gap between their edges.</summary>
    private static SquareKey? DryFar(TerrainGenerator world, SquareKey from, int gap)
    {
        var rules = ClaimBook;
        foreach (var candidate in DrySquares(world))
        {
            // Edge-to-edge gap along x, zero when the squares overlap or touch; e.g. with Span
            // 100, squares at MinX 0 and 300 give 300 - (0 + 100) = 200.
            double dx = Math.Max(0, Math.Max(from.MinX - (candidate.MinX + rules.Span), candidate.MinX - (from.MinX + rules.Span)));
            double dz = Math.Max(0, Math.Max(from.MinZ - (candidate.MinZ + rules.Span), candidate.MinZ - (from.MinZ + rules.Span)));
            // Returns the first dry square in ring order that is far enough, so the nearest
            // qualifying one, not the farthest; null when none of the cached squares reach the
            // gap.
            if (Math.Sqrt(dx * dx + dz * dz) >= gap) return candidate;
        }
        return null;
    }

    /// <summary>The square <paramref name="span"/> blocks to the east.</summary>
    private static SquareKey East(SquareKey key, int span) => new(key.MinX + span, key.MinZ);

    /// <summary>Squares where no desk fits but the keep-out scene still passes;
    /// at most 12, cached.</summary>
    private static SquareKey[] BareSquares(TerrainGenerator world)
    {
        lock (_bareSquares)
        {
            // Like the dry grid, cached once under key 0 for the first world asked.
            if (_bareSquares.TryGetValue(0, out var cached)) return cached;
            var rules = ClaimBook;
            var found = new List<SquareKey>();
            for (var ring = 1; ring < 60 && found.Count < 12; ring++)
            {
                SquareKey[] spots =
                [
                    new SquareKey(ring * 608, -ring * 400),
                    new SquareKey(-ring * 608, ring * 400),
                    new SquareKey(ring * 400, ring * 608),
                ];
                foreach (var key in spots)
                {
                    // A square that fits a desk is not bare, so it is skipped before the scene
                    // check.
                    if (HomesteadOffice.DeskFits(world, rules, key)) continue;
                    var host = new ClaimHost(world);
                    host.StandIn(key);
                    if (ClaimScene(host).Check(key).Ok) found.Add(key);
                }
            }
            return _bareSquares[0] = found.ToArray();
        }
    }

    /// <summary>Stands the host one block east of the homestead's desk.</summary>
    private static void AtDesk(ClaimHost host, string id)
    {
        var record = host.Keeper.Get(id)!;
        // The added 0.5 puts the feet at the centre of the desk block and the extra 1 moves them
        // one block east.
        host.Feet = new Vector3(record.FounderX + record.Desk.X + 0.5f + 1f, 130f, record.FounderZ + record.Desk.Z + 0.5f);
    }

    private static HomesteadOffice.ClaimResult ClaimIn(ClaimHost host, SquareKey square)
    {
        host.StandIn(square);
        return HomesteadOffice.Claim(host, ClaimScene(host), square);
    }

    /// <summary>Fills the bag with ballast, then removes
    /// <paramref name="leaveFree"/> pieces of it again.</summary>
    private static void FillTheBag(Player player, int leaveFree = 0)
    {
        var added = 0;
        // Names stay unique through the running counter, so each ballast piece is a separate item.
        while (!player.Inventory.IsFull)
            player.Inventory.TryAdd(ItemDefinition.NewAsset("ballast_" + added++, "BALLAST"));
        // Take on fewer matches than leaveFree frees only as many as exist; ToList copies first so
        // relinquishing does not change the sequence being enumerated.
        foreach (var item in player.Inventory.Items.Where(i => i.Id.StartsWith("asset_ballast", StringComparison.Ordinal)).Take(leaveFree).ToList())
            player.RelinquishItem(item);
    }
}
