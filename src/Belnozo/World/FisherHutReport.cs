/*
 * Prints a console report on the bridges generated for a seed in a square around the origin. For
 * each river bridge it tells whether the first place offered beside bridges rolls, whether a place
 * already stands there, and where one would fit. Run prepares rivers, collects features once, then
 * prints one line per bridge and a closing tally. WetAcross and Banks only read the generator.
 */
using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// Where do rivers cross, and what would each crossing need to hold a fisher's hut?
/// </summary>
internal static class FisherHutReport
{
    public static int Run(string[] args)
    {
        int seed = int.Parse(args[1]);
        // The radius falls back to 2 when the third argument is missing or not an integer.
        int radius = args.Length > 2 && int.TryParse(args[2], out int r) ? r : 2;
        bool banks = args.Contains("banks");
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();

        // Each radius unit is 1024, so radius 2 collects features from -2048 to 2048 on both axes.
        int reach = radius * 1024;
        var generated = new List<Features.WorldFeature>();
        generator.Features.Collect(new Features.RectI(-reach, -reach, reach, reach), generated);

        // Distinct drops repeated entries of the same feature, so each bridge and place is counted
        // once.
        var bridges = generated.OfType<Features.BridgeFeature>().Distinct().ToList();
        var placesBeside = generated.OfType<Features.PoiFeature>().Distinct().Where(p => p.Blueprint.Bridges).ToList();

        var pois = Features.PoiPlacementSource.Pois;
        var fisher = pois.BesideBridges.FirstOrDefault();
        Console.WriteLine($"seed {seed}, cells +-{radius}: {bridges.Count} bridges, {bridges.Count(b => !b.OverSea)} over rivers, " +
            $"{placesBeside.Count} place(s) beside them; place offered: {fisher?.Id ?? "none"} at {(fisher == null ? 0 : pois.ChanceOf(fisher))}%");

        int rolled = 0, standing = 0, built = 0, consulted = 0;
        // Ordering by the first endpoint's X, then Y, keeps the output order fixed for the same
        // set of bridges.
        foreach (var bridge in bridges.OrderBy(b => b.Span.Item1.X).ThenBy(b => b.Span.Item1.Y))
        {
            (Vector2 a, Vector2 b) = bridge.Span;
            string span = $"({a.X:0},{a.Y:0})->({b.X:0},{b.Y:0})";
            // Sea bridges are printed but not counted in consulted, so the closing percentage
            // covers river bridges only.
            if (bridge.OverSea) { Console.WriteLine($"  sea   {span} len {bridge.Length:0}"); continue; }
            consulted++;
            // The roll is made with the offered place as the only candidate, and a non-null result
            // counts as chosen.
            bool chosen = fisher != null && Features.BridgeSide.Roll(pois, [fisher], bridge) != null;
            if (chosen) rolled++;

            // A place counts as standing at this bridge when its site is within 80 of the span's
            // midpoint.
            var over = placesBeside.FirstOrDefault(p => Vector2.Distance(new Vector2(p.SiteX, p.SiteZ), (a + b) * 0.5f) < 80f);
            if (over != null) standing++;

            string fit = "";
            if (fisher != null)
            {
                var roads = generated.OfType<Features.RoadFeature>().ToList();
                var stand = Features.BridgeSide.Find(fisher, bridge, generator, generator.Roads.RoadWithin,
                    (x, z) => Features.BridgeSide.RoadClaims(roads, generator, x, z), _ => false);
                if (stand != null) { built++; var dock = stand.Value.Pier.Build(); fit = $"fits at ({stand.Value.X},{stand.Value.Z}) turn {stand.Value.Turn} level {stand.Value.Level} (water {stand.Value.Water}) cut {stand.Value.Cut} bank {stand.Value.Bank} " + $"dock: {dock.Drop} steps, deck {dock.Deck}, {dock.Length} long; lateral {stand.Value.Lateral} path {stand.Value.Path.Count}"; }
                else fit = "fits nowhere";
            }
            Console.WriteLine($"  river {span} len {bridge.Length:0} deck {bridge.DeckY} wet {WetAcross(generator, a, b)}{(chosen ? " ROLLED" : "")}{(over != null ? $" STANDS at ({over.SiteX},{over.SiteZ})" : "")}  {fit}");
            if (banks) Banks(generator, a, b);
        }
        Console.WriteLine($"river bridges {consulted}: rolled {rolled}, a place stands beside {standing}, one would fit beside {built} " +
            $"({(consulted == 0 ? 0 : 100 * built / consulted)}% of them)");
        return 0;
    }

    private static int WetAcross(TerrainGenerator g, Vector2 a, Vector2 b)
    {
        // Samples ceil(length)+1 evenly spaced points from a to b inclusive and counts the river
        // cells among them. A span of 10.3 gives 12 samples, and a zero-length span samples only
        // a.
        int steps = (int)MathF.Ceiling(Vector2.Distance(a, b));
        int wet = 0;
        for (int i = 0; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(a, b, steps == 0 ? 0f : (float)i / steps);
            if (g.IsRiver((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y))) wet++;
        }
        return wet;
    }

    /// <summary>At each end, the river's surface and how far it swells from the natural ground at offsets across the bridge.</summary>
    private static void Banks(TerrainGenerator g, Vector2 a, Vector2 b)
    {
        for (int end = 0; end < 2; end++)
        {
            Vector2 mid = end == 0 ? a : b;
            Vector2 towards = Vector2.Normalize(end == 0 ? b - a : a - b);
            // Of the four facings, picks the one with the largest dot product with the direction
            // across the bridge from this end.
            var horizontal = Enumerable.Range(0, 4).MaxBy(
                t => { var (dx, dz) = Features.BridgeSide.Facing(t); return dx * towards.X + dz * towards.Y; });
            var (across, along) = Features.BridgeSide.Facing(horizontal);

            foreach (int lateral in new[] { -28, -20, -12, 12, 20, 28 })
            {
                // Shifts the sample line sideways by lateral, perpendicular to the facing.
                int px = (int)MathF.Floor(mid.X) - along * lateral;
                int pz = (int)MathF.Floor(mid.Y) + across * lateral;

                // The shore this side of the bridge: where water meets dry land.
                int? shore = null;
                bool wasWater = false;
                // Finds the first step where a river cell follows a dry one. A river cell at step
                // -28 never counts.
                for (int step = -28; step <= 28 && shore == null; step++)
                {
                    bool water = g.IsRiver(px + across * step, pz + along * step);
                    if (water && wasWater) shore = step;
                    wasWater = !water;
                }
                if (shore == null) { Console.WriteLine($"      end {end} lateral {lateral,3}: no shore"); continue; }

                int surface = g.WaterSurface(px + across * shore.Value, pz + along * shore.Value);
                int wide = 0, deep = 0;
                // From the shore, counts up to 40 consecutive river cells onward and keeps the
                // greatest depth of the surface above natural ground.
                for (int step = 0; step < 40 && g.IsRiver(px + across * (shore.Value + step), pz + along * (shore.Value + step)); step++)
                { wide++; deep = Math.Max(deep, surface - g.NaturalHeight(px + across * (shore.Value + step), pz + along * (shore.Value + step))); }

                // The bank, stepping up from the water.
                string bank = string.Join(",", Enumerable.Range(1, 14).Select(k => g.NaturalHeight(px + across * (shore.Value - k), pz + along * (shore.Value - k)) - surface));
                // Bank rise lists natural height minus surface for the 14 cells behind the shore,
                // nearest first.
                Console.WriteLine($"      end {end} lateral {lateral,3}: water {surface} wide {wide,2} deepest {deep} bank rise {bank}");
            }
        }
    }
}
