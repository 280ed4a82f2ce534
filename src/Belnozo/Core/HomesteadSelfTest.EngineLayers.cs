/*
 * Runs three engine self-checks on the feature planner's layers and adds their EngineCheck results
 * into one int. The first lays eight named layers of awkward features and checks each layer's hull
 * bounds. It then checks that Collect over thousands of seeded areas names exactly the features
 * that Touches would accept one by one, through a thread's substitute layer, a relaid layer and an
 * emptied one. The second lays twelve homesteads both one call at a time and in one batch, and
 * compares the results. The third installs an empty ledger and checks that counters, Collect
 * answers and cold chunk hashes do not move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core
{
    static partial class HomesteadSelfTest
    {
        /// <summary>
        /// Each check gets a fresh planner or world and its own fixed Random seed, so the same
        /// areas and sites come up on every run.
        /// </summary>
        static int EngineLayers() =>
            EngineCheck("a layer's Bounds skip drops nothing (HR29): Collect answers exactly what testing feature by feature would - areas that touch a layer's edge by a voxel, miss it by a voxel, lie in the gap between layers or sit inside a feature; a feature with an inverted rectangle, a layer of nothing else, an area turned inside out; the layer a thread reads in place of the planner's; a layer replaced and taken away - and says each layer's bounds", () =>
            {
                // A planner with no layers yet, so the only features Collect can find are the ones
                // laid below.
                var planner = BareFeatures();
                var random = new Random(4401);

                // Forty features close together, so a layer holds many.
                var crowd = Enumerable.Range(0, 40).Select(index =>
                    index % 6 == 0 ? Box(2400 + index * 90, 63, 320, 320, "wall " + index)
                        : index % 6 == 1 ? Box(2400 + (index - 1) * 90 + 320, 63, 60, 320, "corner " + index)
                        : Box(2400 + (index / 6 * 12 + index % 6) * 120, -1040 + (index % 5) * 120, 44, 44, "row " + index)).ToList();
                // A single 21 by 21 box set apart from the crowd, so layer b's hull is exactly
                // that box.
                var lone = new List<WorldFeature> { Box(500, 500, 21, 21, "lone") };
                // The first box has MaxX and MaxZ below MinX and MinZ. The edge areas and the
                // between-layer areas leave it out, but Agrees still expects it wherever Touches
                // accepts it.
                var messy = new List<WorldFeature>
                {
                    new BoxFeature(new RectI(0, 0, -1, -1), "inverted"),
                    Box(-2200, -40, 101, 81, "left"),
                };
                // One box wide enough to cover every random area drawn below, so almost every
                // Collect should find this layer.
                var dense = new List<WorldFeature> { new BoxFeature(new RectI(-9_000, -9_000, 9_000, 9_000), "huge") };
                var stride = new List<WorldFeature>
                {
                    Box(1000, 1000, 100, 100, "across x"),
                    Box(-50, 2040, 90, 20, "across z"),
                };
                var fringe = new List<WorldFeature>
                {
                    Box(1020, 1020, 10, 10, "corner"),
                    Box(-1030, -1030, 20, 20, "far corner"),
                };
                var isolated = new List<WorldFeature> { Box(1100, 1100, 50, 50, "alone in its cell") };
                var turned = new List<WorldFeature>
                {
                    new BoxFeature(new RectI(1030, 600, 1020, 590), "inside out"),
                };

                var layered = new List<(string Layer, List<WorldFeature> Features)>
                {
                    ("a", crowd),
                    ("b", lone),
                    ("c", messy),
                    ("d", dense),
                    ("e", stride),
                    ("f", fringe),
                    ("g", isolated),
                    ("h", turned),
                };

                // Laid in list order. Agrees expects features in that same layer order.
                foreach (var (layer, features) in layered)
                    planner.SetLayer(layer, features);

                // A layer's bounds are the hull of its features, none when it has none.
                foreach (var (layer, features) in layered)
                {
                    // BoundsOf is the reference hull. A layer whose only feature is inverted, such
                    // as h, must still match whatever BoundsOf gives for it.
                    if (planner.LayerBounds(layer) != FeaturePlanner.BoundsOf(features))
                        return Say($"    layer {layer}'s bounds are {planner.LayerBounds(layer)}, not the hull of its features {FeaturePlanner.BoundsOf(features)}");
                }

                // A key that was never laid must give null, not an empty rectangle.
                if (planner.LayerBounds("nothing") != null)
                    return Say("    a layer that is not laid has bounds");

                var areas = new List<RectI>();
                for (var index = 0; index < 1500; index++)
                {
                    // Next's upper limit is exclusive, so corners run from -3400 to 3399 and sizes
                    // from 1 to 89.
                    var x = random.Next(-3_400, 3_400);
                    var z = random.Next(-3_400, 3_400);
                    // One area in three is a single voxel, where MinX equals MaxX and MinZ equals
                    // MaxZ.
                    areas.Add(index % 3 == 0 ? new RectI(x, z, x, z)
                        : RectI.FromSize(x, z, random.Next(1, 90), random.Next(1, 90)));
                }
                // Around and over every feature laid: just touching each of its four sides and
                // missing it by one voxel - the seams the skip could get wrong.
                foreach (var feature in layered.SelectMany(l => l.Features).Where(f => f.Bounds.MaxX >= f.Bounds.MinX))
                {
                    // Each pair below differs by one voxel. The first area shares the feature's
                    // edge line, and the second starts just past it. For a box from 1000 to 1099,
                    // the first area starts at x 1099 and the second at 1100.
                    var bounds = feature.Bounds;
                    areas.Add(new RectI(bounds.MaxX, bounds.MinZ, bounds.MaxX + 40, bounds.MaxZ));
                    areas.Add(new RectI(bounds.MaxX + 1, bounds.MinZ, bounds.MaxX + 40, bounds.MaxZ));
                    areas.Add(new RectI(bounds.MinX - 40, bounds.MinZ, bounds.MinX, bounds.MaxZ));
                    areas.Add(new RectI(bounds.MinX - 40, bounds.MinZ, bounds.MinX - 1, bounds.MaxZ));
                    areas.Add(new RectI(bounds.MinX, bounds.MaxZ, bounds.MaxX, bounds.MaxZ + 40));
                    areas.Add(new RectI(bounds.MinX, bounds.MaxZ + 1, bounds.MaxX, bounds.MaxZ + 40));
                    areas.Add(new RectI(bounds.MinX, bounds.MinZ - 40, bounds.MaxX, bounds.MinZ));
                    areas.Add(new RectI(bounds.MinX, bounds.MinZ - 40, bounds.MaxX, bounds.MinZ - 1));
                    // Diagonal corners, which meet the box only at one voxel or miss it by one on
                    // both axes.
                    areas.Add(new RectI(bounds.MaxX, bounds.MaxZ, bounds.MaxX + 5, bounds.MaxZ + 5));
                    areas.Add(new RectI(bounds.MaxX + 1, bounds.MaxZ + 1, bounds.MaxX + 5, bounds.MaxZ + 5));
                    areas.Add(new RectI(bounds.MinX - 5, bounds.MinZ - 5, bounds.MinX, bounds.MinZ));
                    // A single voxel one step in from the min corner, which lies inside the
                    // feature rather than on its edge.
                    areas.Add(new RectI(bounds.MinX + 1, bounds.MinZ + 1, bounds.MinX + 1, bounds.MinZ + 1));
                }

                // Every valid feature, tagged with the layer it came from.
                var everything = layered.SelectMany(l => l.Features.Select(f => (l.Layer, f)))
                    .Where(t => t.f.Bounds.MaxX >= t.f.Bounds.MinX).ToList();
                for (var index = 0; index < 2500; index++)
                {
                    var first = everything[random.Next(everything.Count)];
                    var second = everything[random.Next(everything.Count)];
                    // Only pairs from two different layers are used, so the area spans the gap
                    // between their hulls.
                    if (first.Layer == second.Layer)
                        continue;
                    // The smallest rectangle that holds both features' bounds.
                    var between = new RectI(Math.Min(first.f.Bounds.MinX, second.f.Bounds.MinX), Math.Min(first.f.Bounds.MinZ, second.f.Bounds.MinZ),
                        Math.Max(first.f.Bounds.MaxX, second.f.Bounds.MaxX), Math.Max(first.f.Bounds.MaxZ, second.f.Bounds.MaxZ));
                    // Hulls 3500 or wider on either axis are dropped, which skips most pairs that
                    // involve layer d's huge box.
                    if (between.MaxX - between.MinX < 3_500 && between.MaxZ - between.MinZ < 3_500)
                        areas.Add(between);
                }
                // Three more areas, the last one turned inside out.
                areas.Add(new RectI(500, 500, 1150, 1150));
                // This overlaps the region that the inside-out box in layer h names.
                areas.Add(new RectI(1010, 580, 1040, 610));
                // An inverted query area, so Collect and Touches must treat a backwards area the
                // same way.
                areas.Add(new RectI(1030, 1030, 1020, 1020));

                // One list reused by every Collect call in Agrees.
                var got = new List<WorldFeature>();
                // Collect over every area must name exactly the features that touch it, tested one
                // by one: each layer's in the order laid, then the thread's own layer last.
                bool Agrees(string when, List<(string Layer, List<WorldFeature> Features)> laid, List<WorldFeature>? mine)
                {
                    // Any mismatch stops at the first area that fails, and names that area and
                    // both counts.
                    foreach (var area in areas)
                    {
                        planner.Collect(area, got);
                        // mine is null when no thread layer is in force, and an empty list stands
                        // in for it then.
                        var expected = laid.SelectMany(l => l.Features).Concat(mine ?? new List<WorldFeature>())
                            .Where(f => f.Touches(area)).ToList();
                        if (!SameFeatures(got, expected))
                            return Say($"    {when}: Collect over {area} answers {got.Count} features, feature by feature {expected.Count}");
                    }
                    return true;
                }
                if (!Agrees("with four layers laid", layered, null))
                    return false;

                // A layer a thread reads in place of layer b is seen instead of it.
                var in_place = new List<WorldFeature> { Box(-100, -100, 400, 400, "mine"), Box(2800, 2800, 50, 50, "mine far") };
                // The thread layer holds only while the using block is open. Disposing it must
                // restore b, which the check after the block confirms.
                using (planner.WithLayerOnThisThread("b", in_place))
                {
                    // b leaves the expected list, and in_place is passed as the thread's layer so
                    // it is expected last.
                    var substituted = layered.Where(l => l.Layer != "b").ToList();
                    if (!Agrees("with a thread's layer in place of b", substituted, in_place))
                    {
                        // Returns from inside the using block, so the thread layer is still
                        // disposed before the check ends.
                        return false;
                    }
                }
                if (!Agrees("after the thread's layer was put back", layered, null))
                    return false;

                // A layer laid again moves to the end, and its bounds change with its features.
                var smaller = crowd.Take(7).ToList();
                // Relaying a key that already exists replaces its features and moves it behind
                // every other layer.
                planner.SetLayer("a", smaller);
                // Skip(1) drops a because a was first in layered. It is then appended, matching
                // its new place at the end.
                var relaid = new List<(string Layer, List<WorldFeature> Features)>(layered.Skip(1))
                {
                    ("a", smaller),
                };
                if (!Agrees("after layer a was replaced", relaid, null))
                    return false;
                if (planner.LayerBounds("a") != FeaturePlanner.BoundsOf(smaller))
                    return Say("    the replaced layer keeps its old bounds");

                // And a layer taken away altogether.
                planner.SetLayer("d", Array.Empty<WorldFeature>());
                // Built from relaid, not layered, so a's new place at the end is kept.
                var remaining = relaid.Where(l => l.Layer != "d").ToList();
                if (!Agrees("after layer d was taken away", remaining, null))
                    return false;
                if (planner.LayerBounds("d") != null)
                    return Say("    a layer taken away still has bounds");

                return true;
            })
            + EngineCheck("many homesteads are laid at once as they are laid one at a time (a load): SetLayers and SetClearSquares(many) leave the same layers in the same order with the same bounds, the same squares and the same answer to every wild place; the planner's version moves once for each where one at a time it moves for every homestead - and not at all when nothing differs; a layer laid again moves to the end; one given nothing is gone", () =>
            {
                // Two planners fed the same data, one by single calls and one by batch calls.
                var one_at_a_time = BareFeatures();
                var at_once = BareFeatures();
                var random = new Random(4403);
                var work = new List<(string Home, IReadOnlyList<RectI> Squares)>();
                var many = new List<(string Layer, IReadOnlyList<WorldFeature> Features)>();
                for (var index = 0; index < 12; index++)
                {
                    // Two hex digits, so index 10 gives "homestead:0a".
                    var home = "homestead:" + index.ToString("x2");
                    // Two clear squares side by side, and a layer of two boxes over them.
                    var x = random.Next(-9_000, 9_000) / 8 * 8;
                    var z = random.Next(-9_000, 9_000) / 8 * 8;
                    // Two inclusive 200 by 200 squares. The second starts one voxel after the
                    // first ends, at x + 200.
                    work.Add((home, new[] { new RectI(x, z, x + 199, z + 199), new RectI(x + 200, z, x + 399, z + 199) }));
                    // Box a covers both squares, and box b sits inside the first square.
                    many.Add((home, new WorldFeature[]
                    {
                        new BoxFeature(new RectI(x, z, x + 399, z + 199), "a" + index), new BoxFeature(new RectI(x + 20, z + 20, x + 30, z + 30), "b" + index),
                    }));
                }
                foreach (var (home, squares) in work)
                    one_at_a_time.SetClearSquares(home, squares);
                foreach (var (home, features) in many)
                    one_at_a_time.SetLayer(home, features);

                // The start is read from at_once only. The 24 test below holds only because both
                // fresh planners begin at the same Version.
                var version = at_once.Version;
                at_once.SetClearSquares(work);
                at_once.SetLayers(many);

                // Twelve homesteads times two calls each gives 24 moves one at a time. The batch
                // makes two calls, so it should move twice.
                if (at_once.Version != version + 2 || one_at_a_time.Version != version + 24)
                    return Say($"    the version moved {at_once.Version - version} times in a batch and {(one_at_a_time.Version - version)} one at a time (want 2 and 24)");
                if (!one_at_a_time.LayerKeys.SequenceEqual(at_once.LayerKeys))
                    return Say("    the layers are not in the same order");
                if (one_at_a_time.ClearSquareCount != at_once.ClearSquareCount)
                    return Say("    the squares are not the same");
                foreach (var (layer, _) in many)
                {
                    // Layer(layer) gives the layer's features, which are compared with
                    // SameFeatures the same way as Collect's answers.
                    if (!SameFeatures(at_once.Layer(layer), one_at_a_time.Layer(layer)))
                        return Say($"    layer {layer} differs");
                    if (at_once.LayerBounds(layer) != one_at_a_time.LayerBounds(layer)
                        || !at_once.ClearSquaresOf(layer).SequenceEqual(one_at_a_time.ClearSquaresOf(layer)))
                    {
                        return Say($"    layer {layer}'s bounds or squares differ");
                    }
                }
                for (var probe = 0; probe < 4_000; probe++)
                {
                    // Sites range over -9400 to 9399, a little past the homestead corners, with a
                    // reach from 0 to 199.
                    var site = new WildPoiSite(random.Next(-9_400, 9_400), random.Next(-9_400, 9_400), random.Next(0, 200));
                    if (at_once.Withheld(site) != one_at_a_time.Withheld(site))
                        return Say($"    a place at ({site.X}, {site.Z}) reach {site.Reach} is withheld by one and not the other");
                }

                // Laying the same arrangement again: nothing turns when nothing changed.
                version = at_once.Version;
                at_once.SetClearSquares(work);
                at_once.SetLayers(many);
                // A second identical SetClearSquares and SetLayers pair must leave Version
                // unchanged.
                if (at_once.Version != version)
                    return Say("    laying what is laid moved the version");

                // A layer laid again moves to the end, with its new features; a layer given
                // nothing is gone.
                var home_to_spot = many[3].Layer;
                var spot = new WorldFeature[] { new BoxFeature(new RectI(0, 0, 10, 10), "fresh") };
                // The casts make both tuple elements IReadOnlyList, so the array literal takes a
                // single element type.
                at_once.SetLayers(new[] { (home_to_spot, (IReadOnlyList<WorldFeature>)spot), (many[5].Layer, (IReadOnlyList<WorldFeature>)Array.Empty<WorldFeature>()) });
                one_at_a_time.SetLayer(home_to_spot, spot);
                one_at_a_time.SetLayer(many[5].Layer, Array.Empty<WorldFeature>());
                // [^1] is the last key, which must be the relaid homestead.
                if (!one_at_a_time.LayerKeys.SequenceEqual(at_once.LayerKeys) || at_once.LayerKeys[^1] != home_to_spot || at_once.LayerKeys.Contains(many[5].Layer))
                    return Say("    a layer laid again is not at the end, or a layer given nothing is not gone");
                if (at_once.LayerBounds(home_to_spot) != FeaturePlanner.BoundsOf(spot))
                    return Say("    the layer laid again keeps its old bounds");
                return true;
            })
            + EngineCheck("an empty ledger changes nothing (GATE G1, in this process): installing no homesteads lays no layer and no square, moves no version, plans no cell and changes no Collect over the planned country - and the same chunks hash alike, cold, with the call and without it", () =>
            {
                // A world with planned country, unlike the bare planners used above.
                var world = EngineWorld();
                var ring = new RectI(-1_400, -1_400, 1_400, 1_400);
                // The ring grown by 1024 is warmed before anything is read. The baselines are
                // therefore taken with those cells already planned, and a ColdPlans change can
                // only come from Install.
                world.Features.Warm(ring.Expanded(1024));
                var random = new Random(4402);
                var areas = Enumerable.Range(0, 300).Select(_ =>
                {
                    var x = random.Next(-1_600, 1_600);
                    var z = random.Next(-1_600, 1_600);
                    // One area in four is a single voxel. Some areas pass the ring's ±1400 edge
                    // but stay inside the warmed region.
                    return random.Next(4) == 0 ? new RectI(x, z, x, z) : RectI.FromSize(x, z, random.Next(1, 200), random.Next(1, 200));
                }).ToList();

                var before = world.Features.Version;
                var cold = world.Features.ColdPlans;
                var squares = world.Features.ClearSquareCount;
                // Collect answers recorded before Install, to compare with the answers after it
                // index by index.
                var as_planned = areas.Select(area => CollectAll(world.Features, area)).ToList();

                // An empty record list with a null last argument.
                var installed = HomesteadWorks.Install(world, Array.Empty<HomesteadRecord>(), null);

                var after = areas.Select(area => CollectAll(world.Features, area)).ToList();
                // Install's own report must show nothing laid, no squares set and no audit due.
                if (installed.Laid != 0 || installed.Squares != 0 || installed.AuditDue.Count != 0)
                    return Say("    Install of nothing laid something");
                if (world.Features.Version != before || world.Features.ColdPlans != cold || world.Features.ClearSquareCount != squares)
                    return Say("    Install of nothing moved the planner's version, planned a cell or set a square");
                for (var index = 0; index < areas.Count; index++)
                {
                    if (!SameFeatures(as_planned[index], after[index]))
                        return Say($"    Collect over {areas[index]} answers differently after Install of nothing");
                }

                // And the world as the engine warms it does not change either way.
                var with = FreshEngineWorld();
                HomesteadWorks.Install(with, Array.Empty<HomesteadRecord>(), null);
                var without = FreshEngineWorld();
                // The same arguments for both worlds, so the digests line up index by index.
                var with_columns = ColumnDigests(with, -3, -2, 5);
                var without_columns = ColumnDigests(without, -3, -2, 5);
                for (var index = 0; index < with_columns.Length; index++)
                {
                    if (with_columns[index] != without_columns[index])
                        return Say($"    chunk column {index} hashes {with_columns[index]:x16} with Install of nothing and {without_columns[index]:x16} without");
                }
                return true;
            });
    }
}
