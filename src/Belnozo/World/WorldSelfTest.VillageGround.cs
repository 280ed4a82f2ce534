/*
 * Runs deterministic self-checks of the generated terrain. Each check is a static bool method that
 * prints an indented diagnostic to the console and returns false at the first expectation that
 * fails. Some checks build small fixtures in code, such as drawn water maps, a fake terrain and
 * hand-made column shapes, and test ShoreRoute, VillageGroundFeature or TerrainGenerator.Paved
 * directly. Others build a TerrainGenerator from the shared Seed and survey real roads, rivers and
 * villages through helpers such as FindSite, AllSites, VillageAt and the probe structs. The one
 * check that changes global layout settings restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// Deterministic checks of the terrain itself.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>
    /// Runs ShoreRoute.Find on three drawn maps. A pond must be walked round on dry cells, and the
    /// same search must give the same route twice. A dry neck must be used when one exists. A
    /// channel with no dry crossing must let a charged search wade only a little and must stop an
    /// uncharged search entirely.
    /// </summary>
    public static bool ShoreRouteBendsRoundTheHead()
    {
        // a pond wider than it is deep: the route has to go round its head, not across it
        var pond = new DrawnWater(new[]
        {
            "####~~~####",
            "####~~~####",
            "####~~~####",
            "####~~~####",
            "###########",
            "###########",
        });
        // Both ends are dry cells in row 1, on either side of the three wet columns 4 to 6, which
        // run down to row 3.
        int x0 = 2, y0 = 1, x1 = 8, y1 = 1; // both sides at the same depth, with water between them
        // The bounds rectangle covers columns 0 to 10 and rows 0 to 5, the whole drawing, so the
        // dry rows 4 and 5 are reachable.
        var route = ShoreRoute.Find(pond, (x0, y0), (x1, y1), new RectI(0, 0, 10, 5));
        if (route == null)
        {
            Console.WriteLine("    the bay was not wrapped at all");
            return false;
        }
        // Every node of the route must be dry, including the two end points.
        foreach (var (x, y) in route)
            if (pond.IsWet(x, y))
            {
                Console.WriteLine($"    the bay wrap stands in the water at ({x},{y})");
                return false;
            }
        // Rows 0 to 3 are cut by water at columns 4 to 6, so a dry route from x=2 to x=8 must
        // reach row 4 or 5 somewhere.
        if (!route.Any(n => n.Y >= 4))
        {
            Console.WriteLine("    the bay wrap never went round the head of the bay");
            return false;
        }
        // Repeats the identical search and compares node by node, so any order-dependent
        // tie-breaking in the search shows up as a mismatch.
        var again = ShoreRoute.Find(pond, (x0, y0), (x1, y1), new RectI(0, 0, 10, 5));
        if (again == null || !route.SequenceEqual(again))
        {
            Console.WriteLine("    the same search twice gave two different routes");
            return false;
        }

        // with a neck on the dry line the route must take it
        var neck = new DrawnWater(new[]
        {
            "###~~~###",
            "###~~~###",
            "#########",
            "###~~~###",
            "###~~~###",
        });
        // Columns 3 to 5 are wet in every row except row 2, so any dry route from (1,0) to (7,0)
        // has to pass through (3..5, 2).
        var dry = ShoreRoute.Find(neck, (1, 0), (7, 0), new RectI(0, 0, 8, 4));
        if (dry == null || !dry.Any(n => n.Y == 2 && n.X is >= 3 and <= 5))
        {
            Console.WriteLine("    the isthmus was not taken");
            return false;
        }
        // where neither side has dry ground a charged pass may still wade, but the neck is a single
        // node, so that crossing may not exceed the span it replaces
        var channel = new DrawnWater(new[]
        {
            "#########",
            "~~#~~~~~~",
            "~~~~~~~~~",
            "~~#~~~~~~",
            "#########",
        });
        // In the channel, column 2 is dry in rows 1 and 3 and only row 2 is wet all the way
        // across. A crossing there wades a single node. uncharged: false lets the search enter
        // water, and the large budget keeps it from giving up before it finds a route.
        var charged = ShoreRoute.Find(channel, (6, 0), (6, 4), new RectI(0, 0, 8, 4), uncharged: false,
            budget: 10_000_000);
        if (charged == null)
        {
            Console.WriteLine("    the charged pass found nothing, which it cannot do");
            return false;
        }
        // Counts the route's wet nodes. Routes that wade more than two nodes fail, even though
        // only one is needed at column 2.
        int waded = charged.Count(n => channel.IsWet(n.X, n.Y));
        if (waded > 2)
        {
            Console.WriteLine($"    the crossing waded {waded} nodes where the neck is one");
            return false;
        }
        // an uncharged search across the channel must find nothing at all
        if (ShoreRoute.Find(channel, (6, 0), (6, 4), new RectI(0, 0, 8, 4), budget: 10_000_000) is null)
        {
            return true;
        }
        Console.WriteLine("    a dry route was found across a channel that has none - standing water is not being blocked at all");
        return false;
    }

    /// <summary>
    /// Walks the centreline of a road found on the Seed world. For each column inside the road
    /// bounds and off a bridge, it scans upward from the ground for the player's headroom. A solid
    /// block that is not road surface fails the check and prints the nearest village and the
    /// features at that column.
    /// </summary>
    public static bool RoadLeavesHeadroom()
    {
        var generator = new TerrainGenerator(Seed);
        var road = FindRoad(generator);
        if (road == null)
        {
            return false;
        }
        var sampler = new Sampler(generator);
        // Gives one block above the player's rounded-up height. For example, a height of 1.8
        // rounds up to 2, so rows ground+1 to ground+3 are scanned.
        int headroom = (int)MathF.Ceiling(Player.Height) + 1;
        foreach (var point in WalkCentreline(road))
        {
            // Centreline points are 2D, so point.Y is the world Z. Both coordinates are truncated
            // to whole columns.
            int x = (int)point.X;
            int z = (int)point.Y;
            if (!road.Bounds.Contains(x, z) || OnABridge(generator, x, z))
            {
                continue;
            }
            int ground = generator.GetHeight(x, z);
            for (int y = ground + 1; y <= ground + headroom; y++)
            {
                var block = sampler.At(x, y, z);
                if (!Blocks.IsSolid(block))
                {
                    continue;
                }
                // A road-surface block above the ground ends the scan for this column, so nothing
                // above it is checked there.
                if (IsRoadSurface(block))
                {
                    break;
                }
                // The remaining lines only build the failure message. The distance is NaN when
                // Nearest returns nothing, and the single-cell rectangle collects just the
                // features covering this column.
                var nearest = generator.Settlements.Nearest(x, z, 6);
                float distance = nearest is { } site
                    ? MathF.Sqrt((float)(x - site.X) * (x - site.X) + (float)(z - site.Z) * (z - site.Z))
                    : float.NaN;
                var here = new List<WorldFeature>();
                generator.Features.Collect(new RectI(x, z, x, z), here);
                string name = nearest?.Name ?? "none";
                Console.WriteLine(
                    $"    {block} stands {y - ground} above the carriageway at ({x},{z}); nearest village {name} is {distance:F0} away. Features here: "
                    + string.Join(", ", here.Select(f => f.GetType().Name).Distinct()));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Surveys the 7 by 7 block of settlement cells around the origin. In each village it samples
    /// the built disc every 4 blocks and fails if a sample's natural height is 92 or below or if it
    /// lies on a river. It also requires at least three villages, so an empty survey cannot pass.
    /// </summary>
    public static bool VillagesStandOnDryGround()
    {
        var generator = new TerrainGenerator(Seed);
        int villages = 0;
        for (int cz = -3; cz <= 3; cz++)
            for (int cx = -3; cx <= 3; cx++)
            {
                if (generator.Settlements.In(cx, cz) is not { } site)
                {
                    continue;
                }
                villages++;
                // The built area leaves a 24-block margin inside the site radius. With Radius 100,
                // built is 76, giving 39 offsets per axis, from -76 to 76.
                int built = site.Radius - 24;
                for (int dz = -built; dz <= built; dz += 4)
                    for (int dx = -built; dx <= built; dx += 4)
                    {
                        // Keeps only samples inside the disc. (76,0) stays because 76² equals
                        // built², while the corner (76,76) is skipped.
                        if (dx * dx + dz * dz > built * built)
                        {
                            continue;
                        }
                        int x = site.X + dx;
                        int z = site.Z + dz;
                        if (generator.NaturalHeight(x, z) <= 92 || generator.IsRiver(x, z))
                        {
                            Console.WriteLine(
                                $"    {site.Name} has water at ({x},{z}), {(int)MathF.Sqrt(dx * dx + dz * dz)} out of {built} built");
                            return false;
                        }
                    }
            }
        if (villages < 3)
        {
            Console.WriteLine($"    only {villages} villages in 49 cells — the survey is now too strict");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Probes the river field at pairs of touching columns through ProbeRiverStep. The RiverProbe
    /// struct is passed by ref and accumulates the worst step and the count of probes skipped
    /// outside the query grid. The fixed Random seed makes every run sample the same columns.
    /// </summary>
    public static bool RiverFieldIsContinuousAtColumns()
    {
        RiverProbe probe = default;
        probe.generator = new TerrainGenerator(Seed);
        var network = RiverNetworkCache.Get(probe.generator, WorldRings.Snapshot, probe.generator.NetworkLandform);
        var random = new Random(20260824);
        probe.worst = 0f;
        int nearGeometry = 0;
        probe.halfExtent = network.Lattice.HalfExtent;
        probe.gridSide = network.GridSide;
        probe.skippedOutsideGrid = 0;
        // Anchors are the places where a seam between pieces of river geometry could show: segment
        // end points, falls and shore edges.
        var anchors = new List<(float X, float Z)>();
        foreach (var segment in network.Segments)
        {
            anchors.Add((segment.AX, segment.AZ));
            anchors.Add((segment.BX, segment.BZ));
        }
        foreach (var fall in network.Falls)
        {
            anchors.Add((fall.X, fall.Z));
        }
        foreach (var edge in network.ShoreEdges)
        {
            // Turns a shore-edge cell index into a world position at 4 blocks per cell, offset by
            // the lattice half extent. For example, CellX 3 with HalfExtent 100 gives 12 - 100 =
            // -88.
            anchors.Add((edge.CellX * 4f - network.Lattice.HalfExtent, edge.CellZ * 4f - network.Lattice.HalfExtent));
        }
        // columns around the network's own geometry, where a seam would show
        if (anchors.Count > 0)
        {
            for (int i = 0; i < 100_000; i++)
            {
                var (ax, az) = anchors[random.Next(anchors.Count)];
                // Random.Next's upper bound is exclusive, so each offset falls in -64..64 around
                // the chosen anchor.
                int x = (int)ax + random.Next(-64, 65);
                int z = (int)az + random.Next(-64, 65);
                ProbeRiverStep(x, z, ref probe);
                nearGeometry++;
            }
        }
        // and columns anywhere at all
        for (int i = 0; i < 20_000; i++)
        {
            // Scattered columns are drawn from -20000 up to 19999 on each axis.
            ProbeRiverStep(random.Next(-20000, 20000), random.Next(-20000, 20000), ref probe);
        }
        Console.WriteLine(
            $"    {nearGeometry} columns near the network's own geometry, {anchors.Count} anchors; worst step {probe.worst:F4} m " +
            $"(bound {0.70710677f:F4} + {FloatCoordSlack:F4} slack); {probe.skippedOutsideGrid} probe(s) skipped outside the query grid (+/-{probe.halfExtent}, {probe.gridSide} cells)");
        // The pass threshold is the printed bound plus 0.01.
        if (probe.worst <= 0.71710676f)
        {
            return true;
        }
        Console.WriteLine(
            $"    the river field moves {probe.worst:F4} m between touching columns, past " +
            $"the {0.70710677f:F4} m the freeboard rule assumes");
        return false;
    }

    /// <summary>
    /// Passes only when the first site found has a plaza and at least five structures.
    /// </summary>
    public static bool VillageIsBuilt()
    {
        var generator = new TerrainGenerator(Seed);
        var site = FindSite(generator);
        if (site is null)
        {
            return false;
        }
        var (plaza, structures) = VillageAt(generator, site.Value);
        return plaza != null && structures.Count >= 5;
    }

    /// <summary>
    /// Surveys up to 10 sites per seed and counts the street homes in each built village. Any
    /// village with more than four fails at once. The check also needs the cap of four to be
    /// reached somewhere and at least five villages to be seen. Once the cap has been seen, the
    /// remaining seeds are skipped.
    /// </summary>
    public static bool VillagesCapTheirHouses()
    {
        int biggest = 0;
        int villages = 0;
        int houses = 0;
        // Indexed by home count 0 to 4. Counts above 4 have already returned, so the index stays
        // in range.
        var tally = new int[5];
        foreach (int seed in new[] { Seed, Seed, 1, 2026, 29694, 771, 1721463370 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (var site in AllSites(generator, 10))
            {
                var structures = VillageAt(generator, site).Item2;
                // Sites that produced no structures are not counted as villages.
                if (structures.Count == 0)
                {
                    continue;
                }
                villages++;
                int homes = structures.Count(b => SettlementSource.StreetHomes.Contains(b.Name));
                if (homes > 4)
                {
                    Console.WriteLine($"    seed {seed}, {site.Name}: {homes} houses");
                    return false;
                }
                biggest = Math.Max(biggest, homes);
                houses += homes;
                tally[homes]++;
            }
            // biggest carries across seeds, so the loop stops after the first seed that pushes it
            // to 4.
            if (biggest >= 4)
            {
                break;
            }
        }
        Console.WriteLine(
            $"    {villages} village(s), {(float)houses / Math.Max(1, villages):0.00} " +
            $"houses each on average, biggest {biggest} of 4 - " +
            string.Join(" ", tally.Select((count, homes) => $"{homes}:{count}")));
        if (biggest < 4)
        {
            Console.WriteLine($"    cap never reached: max seen {biggest} across {villages} villages");
            return false;
        }
        return villages >= 5;
    }

    /// <summary>
    /// Compares each unordered pair of structures once, because j starts past i. Any overlap
    /// between their reserved rectangles fails the check.
    /// </summary>
    public static bool BuildingsKeepApart()
    {
        var generator = new TerrainGenerator(Seed);
        var site = FindSite(generator);
        if (site is null)
        {
            return false;
        }
        var structures = VillageAt(generator, site.Value).Item2;
        for (int i = 0; i < structures.Count; i++)
            for (int j = i + 1; j < structures.Count; j++)
            {
                if (structures[i].Reserved.Overlaps(structures[j].Reserved))
                {
                    return false;
                }
            }
        return true;
    }

    /// <summary>
    /// Checks that a 13 by 13 square centred on the site sits exactly at the site's GroundY. It
    /// then checks that the ground at each building's footprint centre matches either its platform
    /// height or its threshold height.
    /// </summary>
    public static bool PlazaAndBuildingsStandOnTheirGround()
    {
        var generator = new TerrainGenerator(Seed);
        var site = FindSite(generator);
        if (site is null)
        {
            return false;
        }
        var (plaza, structures) = VillageAt(generator, site.Value);
        if (plaza == null)
        {
            return false;
        }
        var centre = site.Value;
        for (int z = centre.Z - 6; z <= centre.Z + 6; z++)
            for (int x = centre.X - 6; x <= centre.X + 6; x++)
            {
                if (generator.GetHeight(x, z) != centre.GroundY)
                {
                    return false;
                }
            }
        foreach (var building in structures)
        {
            int ground = generator.GetHeight(building.Footprint.CentreX, building.Footprint.CentreZ);
            if (ground != building.GroundY && ground != building.ThresholdY)
            {
                Console.WriteLine(
                    $"    {building.Name} stands on ground at {ground}, platform {building.GroundY}, threshold {building.ThresholdY}");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Guards the fixture before using it. 1212 / 9 is 134.67, which integer division floors to 134
    /// while rounding would give 135. A plaza reading that rounds instead of flooring would
    /// therefore fail PlazaReadingHolds.
    /// </summary>
    public static bool PlazaReadingIsFloored()
    {
        var terrain = new OneLowColumn(135, 4);
        int total = 1212;
        if (terrain.NaturalHeight(4, 0) != 134 || total / 9 != 134)
        {
            Console.WriteLine("    the fixture no longer separates a floored mean from a rounded " +
                              $"one (total {total}, floored {total / 9}) — this check proves nothing");
            return false;
        }
        return PlazaReadingHolds(terrain, 0, 0, "the plaza's reading");
    }

    /// <summary>
    /// Clears the layout override and resets the cached layouts, so SquareIsOneLevel reads the
    /// shipped layouts. The finally block restores the override and resets again, even when the
    /// check throws, so later checks reload under the original setting.
    /// </summary>
    public static bool SquareIsOneLevelWithShippedLayouts()
    {
        string? saved = Paths.SettlementsOverride;
        try
        {
            Paths.SettlementsOverride = null;
            SettlementLayouts.Reset();
            return SquareIsOneLevel();
        }
        finally
        {
            Paths.SettlementsOverride = saved;
            SettlementLayouts.Reset();
        }
    }

    /// <summary>
    /// The four cases pin ClampHeight to limiting its first argument to within the third of the
    /// second. 200 and 0 are pulled to 105 and 95, while 102 and 100 pass unchanged.
    /// </summary>
    public static bool HeightClampHoldsBothWays()
    {
        return SettlementSource.ClampHeight(200, 100, 5) == 105
            && SettlementSource.ClampHeight(0, 100, 5) == 95
            && SettlementSource.ClampHeight(102, 100, 5) == 102
            && SettlementSource.ClampHeight(100, 100, 5) == 100;
    }

    /// <summary>
    /// Passes only if at least one village in the survey has street buildings on more than one
    /// GroundY. In sites with a radius under 116, street buildings that share a rotation must also
    /// differ by at most 3 between neighbours. Neighbours are taken in the order VillageAt returns
    /// them, not sorted by position.
    /// </summary>
    public static bool StreetsStepWithTheGround()
    {
        bool stepped = false;
        foreach (int seed in new[] { Seed, 1, 29694 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (var site in AllSites(generator, 7))
            {
                var street = VillageAt(generator, site).Item2
                    .Where(b => SettlementSource.IsStreetBuilding(b.Name))
                    .ToList();
                if (street.Select(b => b.GroundY).Distinct().Count() > 1)
                {
                    stepped = true;
                }
                if (site.Radius < 116)
                {
                    foreach (var row in street.GroupBy(b => b.Rotation))
                    {
                        var neighbours = row.ToList();
                        for (int i = 1; i < neighbours.Count; i++)
                        {
                            if (Math.Abs(neighbours[i].GroundY - neighbours[i - 1].GroundY) > 3)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        }
        return stepped;
    }

    /// <summary>
    /// Returns true as soon as any surveyed village shows more than 10 blocks of natural relief
    /// over its full disc, sampled every 8 blocks. lowest &lt;= highest guards against a disc that
    /// yielded no samples.
    /// </summary>
    public static bool SomeVillageStandsOnAHill()
    {
        foreach (int seed in new[] { Seed, 1, 29694 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (var site in AllSites(generator, 7))
            {
                int lowest = int.MaxValue;
                int highest = int.MinValue;
                for (int dz = -site.Radius; dz <= site.Radius; dz += 8)
                    for (int dx = -site.Radius; dx <= site.Radius; dx += 8)
                    {
                        if (dx * dx + dz * dz > site.Radius * site.Radius)
                        {
                            continue;
                        }
                        int height = generator.NaturalHeight(site.X + dx, site.Z + dz);
                        lowest = Math.Min(lowest, height);
                        highest = Math.Max(highest, height);
                    }
                if (lowest <= highest && highest - lowest > 10)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Checks that each village's plane lies within 2 of the midpoint of the natural heights over
    /// its built disc. For example, ground ranging from 80 to 95 gives mid 80 + 15/2 = 87, so a
    /// GroundY of 85 to 89 passes.
    /// </summary>
    public static bool PlaneSitsMidBuiltGround()
    {
        foreach (int seed in new[] { Seed, 1, 29694 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (var site in AllSites(generator, 7))
            {
                int built = site.Radius - 24;
                int lowest = int.MaxValue;
                int highest = int.MinValue;
                for (int dz = -built; dz <= built; dz += 8)
                    for (int dx = -built; dx <= built; dx += 8)
                    {
                        if (dx * dx + dz * dz > built * built)
                        {
                            continue;
                        }
                        int height = generator.NaturalHeight(site.X + dx, site.Z + dz);
                        lowest = Math.Min(lowest, height);
                        highest = Math.Max(highest, height);
                    }
                // If the radius is 24 or less, built is not positive, the sampling loops never
                // run, and this guard skips the site.
                if (lowest <= highest)
                {
                    int mid = lowest + (highest - lowest) / 2;
                    if (Math.Abs(site.GroundY - mid) > 2)
                    {
                        Console.WriteLine($"    seed {seed}: {site.Name} plane {site.GroundY}, " +
                                          $"built ground {lowest}..{highest} (mid {mid})");
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Places a drawn cliff line at X=60 for Z -20 to 20 on a fake terrain of height 50. Past the
    /// line at x=75, the ground must return to the natural height. Inside it at x=55, and on the
    /// undrawn side at x=-75, it must stay between 58 and JoinSeed. With the true flag, heights
    /// from x=40 to 110 must change by no more than 3 per column.
    /// </summary>
    public static bool DrawnCliffHoldsThePlane()
    {
        var site = new SettlementSite(0, 0, 60, 90, "Test", Biome.Plains, float.PositiveInfinity, null, null, null, 0);
        var terrain = new FakeTerrain(50);
        var layout = new SettlementLayout();
        for (int z = -20; z <= 20; z++)
        {
            layout.Cliffs.Add(new SettlementLayoutCell { X = 60, Z = z });
        }
        float[] rim = VillageGroundFeature.BuildRim(in site, layout);
        int past = VillageGroundFeature.HeightAt(terrain, in site, rim, 75, 0, false, null);
        if (past != 50)
        {
            Console.WriteLine($"    past the drawn line the ground is {past}, not natural 50");
            return false;
        }
        int inside = VillageGroundFeature.HeightAt(terrain, in site, rim, 55, 0, false, null);
        if (inside < 58 || inside > JoinSeed)
        {
            Console.WriteLine("    inside the drawn line the plane did not hold");
            return false;
        }
        inside = VillageGroundFeature.HeightAt(terrain, in site, rim, -75, 0, false, null);
        if (inside < 58 || inside > JoinSeed)
        {
            Console.WriteLine("    an undrawn bearing lost the automatic rim");
            return false;
        }
        int previous = int.MinValue;
        for (int x = 40; x <= 110; x++)
        {
            int height = VillageGroundFeature.HeightAt(terrain, in site, rim, x, 0, true, null);
            if (previous != int.MinValue && Math.Abs(height - previous) > 3)
            {
                Console.WriteLine($"    the road ramp strides {Math.Abs(height - previous)} at x={x}");
                return false;
            }
            previous = height;
        }
        return true;
    }

    /// <summary>
    /// Puts a small cottage at X=95 on a fake terrain of height 72. From x=60 to 105 the ground
    /// must stay within 2 of the site plane, and by x=140 it must be back at 72. Somewhere between,
    /// neighbouring columns must differ by at least 10, so the rise is a sheer cut face rather than
    /// a slope.
    /// </summary>
    public static bool CutFaceSparesTheBuilding()
    {
        var site = new SettlementSite(0, 0, 60, 90, "Test", Biome.Plains, float.PositiveInfinity, null, null, null, 0);
        var terrain = new FakeTerrain(72);
        var layout = new SettlementLayout();
        layout.Buildings.Add(new SettlementLayoutBuilding { Structure = "cottage_small", X = 95, Z = 0 });
        float[] rim = VillageGroundFeature.BuildRim(in site, layout);
        for (int x = 60; x <= 105; x++)
        {
            int height = VillageGroundFeature.HeightAt(terrain, in site, rim, x, 0, false, null);
            if (Math.Abs(height - site.GroundY) > 2)
            {
                Console.WriteLine($"    the cut presses the building: ground {height} at x={x}");
                return false;
            }
        }
        if (VillageGroundFeature.HeightAt(terrain, in site, rim, 140, 0, false, null) != 72)
        {
            Console.WriteLine("    the high ground never comes back");
            return false;
        }
        int previous = int.MinValue;
        int stride = 0;
        for (int x = 60; x <= 140; x++)
        {
            int height = VillageGroundFeature.HeightAt(terrain, in site, rim, x, 0, false, null);
            if (previous != int.MinValue)
            {
                stride = Math.Max(stride, Math.Abs(height - previous));
            }
            previous = height;
        }
        if (stride < 10)
        {
            Console.WriteLine($"    the cut face is not sheer; biggest stride {stride}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads claimed yard columns round village buildings, leaving out footprints and rivers. A
    /// column whose surface differs from the natural block counts as paved. One that keeps the
    /// natural block counts as unpaved and must not be reported as Paved. The check needs both
    /// kinds of column, so a survey with only one kind cannot pass.
    /// </summary>
    public static bool UnpavedYardsAreNotFloors()
    {
        YardProbe probe = default;
        probe.generator = new TerrainGenerator(Seed);
        int unpaved = 0;
        int barren = 0;
        int paved = 0;
        foreach (var site in AllSites(probe.generator, 6))
        {
            foreach (var building in VillageAt(probe.generator, site).Item2)
            {
                // The yard is the footprint grown by the building's apron on every side.
                var yard = building.Footprint.Expanded(building.Apron);
                // The 400 cap in the loop conditions and after each site stops the survey once 400
                // unpaved columns have been read. Outer loops keep iterating, but no further
                // columns are read.
                for (int z = yard.MinZ; z <= yard.MaxZ && unpaved < 400; z++)
                    for (int x = yard.MinX; x <= yard.MaxX && unpaved < 400; x++)
                    {
                        if (building.Footprint.Contains(x, z) || probe.generator.IsRiver(x, z))
                        {
                            continue;
                        }
                        var shape = ReadYardColumn(x, z, out BlockType natural, ref probe);
                        if (!shape.Claimed)
                        {
                            continue;
                        }
                        if (shape.Surface != natural)
                        {
                            paved++;
                        }
                        else
                        {
                            unpaved++;
                            if (TerrainGenerator.Paved(in shape, natural))
                            {
                                barren++;
                            }
                        }
                    }
            }
            if (unpaved >= 400)
            {
                break;
            }
        }
        if (unpaved == 0)
        {
            Console.WriteLine("    no claimed-but-unpaved yard ground was found at all - either buildings stopped claiming their yards or this seed has no villages");
            return false;
        }
        Console.WriteLine($"    {unpaved} yard column(s) claimed and left as the biome laid them, {barren} still barren; {paved} genuinely paved");
        if (barren > 0)
        {
            Console.WriteLine("    ground nobody paved is still being treated as a floor");
            return false;
        }
        if (paved == 0)
        {
            Console.WriteLine("    not one yard column was paved, so this cannot tell levelled ground from a floor");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Needs the tundra to have a mantle, otherwise the check proves nothing. A claimed column that
    /// keeps the tundra surface must not count as Paved, while a cobble street with the same mantle
    /// must.
    /// </summary>
    public static bool TundraYardTakesItsMantle()
    {
        var tundra = Biomes.Get(Biome.Tundra);
        if (tundra.Mantle == default)
        {
            Console.WriteLine("    the tundra no longer wears a mantle - this check is stale");
            return false;
        }
        var levelled = new ColumnShape { Height = 200, Claimed = true, Surface = tundra.Surface, Mantle = tundra.Mantle };
        if (TerrainGenerator.Paved(in levelled, tundra.Surface))
        {
            Console.WriteLine("    a levelled tundra yard still counts as a floor, so the snow stops at the wall");
            return false;
        }
        var street = new ColumnShape { Height = 200, Claimed = true, Surface = BlockType.Cobble, Mantle = tundra.Mantle };
        if (!TerrainGenerator.Paved(in street, tundra.Surface))
        {
            Console.WriteLine("    a paved street reads as bare ground, so snow would lie on it");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Pins Paved through four fixed cases. A claimed cobble column is paved. A claimed column
    /// keeping the natural grass is not. A claimed column with the default surface is paved. An
    /// unclaimed cobble column is not. Being claimed is therefore required, and a surface that
    /// differs from the natural one marks the column as paved.
    /// </summary>
    public static bool PavedMeansALaidSurface()
    {
        BlockType grass = BlockType.GrassPlains;
        var road = new ColumnShape { Height = MinTorchlight, Claimed = true, Surface = BlockType.Cobble };
        if (!TerrainGenerator.Paved(in road, grass))
        {
            Console.WriteLine("    a paved road would grow grass through it");
            return false;
        }
        var levelled = new ColumnShape { Height = MinTorchlight, Claimed = true, Surface = grass };
        if (TerrainGenerator.Paved(in levelled, grass))
        {
            Console.WriteLine("    levelled but unpaved ground is still counted as a floor");
            return false;
        }
        var unset = new ColumnShape { Height = MinTorchlight, Claimed = true };
        // Confirms the default surface really is the default value before relying on it in the
        // next case.
        if (unset.Surface != default)
        {
            Console.WriteLine("    ColumnShape's default surface is no longer Air - this note is stale");
            return false;
        }
        if (!TerrainGenerator.Paved(in unset, grass))
        {
            Console.WriteLine("    a default-surfaced column reads as unpaved, which is how the first fix managed to be a no-op that its own test agreed with");
            return false;
        }
        var unclaimed = new ColumnShape { Height = MinTorchlight, Surface = BlockType.Cobble };
        return !TerrainGenerator.Paved(in unclaimed, grass);
    }
}
