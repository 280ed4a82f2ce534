using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    //───────────────────────────────── The deck over a river that lies under its approach ─────────────────────────────────
    //
    // Hanging Gardens' deck ended up at ground 150 standing in water at 147 — and the check that
    // is meant to catch exactly that read the water past the deck's end, said it was dry, and
    // called the deck clean.
    //
    // Exercised on SYNTHETIC country rather than a settlement, because the whole fault is where a
    // channel lies — it has to be able to lie past the line's own end.

    private static string? DeckFault()
        => DeckFault("fall", new FallLand(),
                new[] { new Vector2(-100, 0), new Vector2(100, 0) }, crest: 104, mustBend: false)
           ?? DeckFault("bend", new BendLand(), BendLand.Road, crest: 104, mustBend: true);

    private static string? DeckFault(string name, Features.ITerrainSampler land,
        Vector2[] road, int crest, bool mustBend)
    {
        // A single-site planner over the synthetic land; no leaves test, since only decks are
        // asked for.
        var source = new RoadSource(new SettlementSites(1, land), land, seed: 1, leaves: null);
        var decks = source.DecksOver(road);
        if (decks.Count != 1)
            return $"the {name} fixture got {decks.Count} deck(s) over one channel, not one - it is not asking the question";

        var (deck, span) = decks[0];
        if (mustBend && deck.Length <= 2)
            return $"the {name} fixture's deck came out straight between its banks - it is not asking the question";

        int mid = -1;
        // The deck is swept every half voxel along its own polyline, so a bent deck is read where
        // it is drawn and not along the straight chord between its ends.
        for (int i = 0; i + 1 < deck.Length; i++)
            for (float t = Vector2.Distance(deck[i], deck[i + 1]), d = 0; d <= t; d += 0.5f)
            {
                var p = Vector2.Lerp(deck[i], deck[i + 1], d / t);
                mid = Math.Max(mid, land.WaterSurface((int)p.X, (int)p.Y));
            }
        // The fixture must put the crest under the deck itself; otherwise the test below would
        // pass without being put to the question.
        if (mid != crest)
            return $"the {name} fixture's deck stands over water at {mid}, not the crest at {crest} - it is not asking the question";

        int under = WaterUnderDeck(new BridgeFeature(deck, span), land);
        if (under != crest)
            return $"the {name} fixture's deck is judged against water at {under}, not the crest at {crest}"
                 + " - the sweep is not following the line the deck is drawn along";

        // The deck has to sit at least two above the highest water under its line. For a crest at
        // 104, a span of 105 fails and 106 passes.
        if (span < crest + 2)
            return $"the {name} fixture: a deck at {span} over a span holding water at {crest}"
                 + " - the deck was not set from the maximum over the line it is drawn along";
        return null;
    }

    /// <summary>
    /// The clip voxels one stamp of a feature leaves in a scratch chunk, by local coordinates.
    /// </summary>
    private static HashSet<(int, int, int)> ClipStampedBy(StructureFeature feature)
    {
        var chunk = new Chunk(new ChunkPos(0, 0, 0));
        feature.Stamp(chunk);
        var set = new HashSet<(int, int, int)>();
        // Only the scratch chunk at the origin is read, so voxels stamped outside local 0..31 are
        // not counted.
        for (int y = 0; y < 32; y++)
            for (int z = 0; z < 32; z++)
                for (int x = 0; x < 32; x++)
                    if (chunk.Raw[Chunk.Index(x, y, z)] == BlockType.Clip) set.Add((x, y, z));
        return set;
    }

    // What a stamp at (originX, 2, originZ) with the given rotation puts in its buffer: how many
    // voxels it set, and where the lantern went (its local x/z).
    private static (int solid, (int x, int z) lantern) StampToBuffer(int rotation,
        int originX, int originZ)
    {
        var prefab = new ProbePrefab();
        var chunk = new Chunk(new ChunkPos(0, 0, 0));
        // Origin y is fixed at 2, so a prefab taller than 29 above that would leave the chunk.
        var w = new StructureWriter(chunk, prefab, originX, 2, originZ, rotation,
            new StructureRandom(1));
        prefab.Build(w);

        int solid = 0;
        var lantern = (-1, -1);
        for (int y = 0; y < 32; y++)
            for (int z = 0; z < 32; z++)
                for (int x = 0; x < 32; x++)
                {
                    var b = chunk.Get(x, y, z);
                    if (b == BlockType.Air) continue;
                    solid++;
                    if (b == BlockType.Lantern) lantern = (x, z);
                }
        return (solid, lantern);
    }

    // The chunk that owns a world block.
    private static ChunkPos ChunkContaining(int wx, int wy, int wz)
        => new(VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));

    /// <summary>True when this block is one a road's ribbon is laid in.</summary>
    private static bool IsRoadSurface(BlockType block) => block is BlockType.Stone or BlockType.Dirt
        or BlockType.Gravel or BlockType.Sandstone or BlockType.Plank
        or BlockType.Cobble or BlockType.Plaster;

    /// <summary>True when (x,z) lies on a BRIDGE — which sits above both its banks and above
    /// the water, so it is neither "the bank the river cut away" nor "the channel": the
    /// structure-surface sweeps walk over it and have to be able to ask first.</summary>
    private static bool OnABridge(TerrainGenerator generator, int x, int z)
    {
        var found = new List<WorldFeature>();
        generator.Features.Collect(new RectI(x, z, x, z), found);
        foreach (var f in found)
            if (f is BridgeFeature) return true;
        return false;
    }


    /// <summary>True for anything nature, not a builder, puts on a finished surface — grass,
    /// and the trees that grow in it.</summary>
    private static bool IsVegetation(BlockType block) => block is
        BlockType.GrassPlains or BlockType.Wood or BlockType.LeavesOak or BlockType.BushLeaves or BlockType.Cactus;

    // Every cell's spot within cellRadius cells of the origin.
    private static IEnumerable<SettlementSite> AllSites(TerrainGenerator generator, int cellRadius)
    {
        for (int cz = -cellRadius; cz <= cellRadius; cz++)
            for (int cx = -cellRadius; cx <= cellRadius; cx++)
            {
                var spot = generator.Settlements.In(cx, cz);
                if (spot is { } site) yield return site;
            }
    }

    /// <summary>Every feature this spot's village is made of — the square it stands on, and its
    /// buildings, in that order.</summary>
    private static (PlazaFeature? plaza, List<StructureFeature> buildings) VillageAt(
        TerrainGenerator generator, SettlementSite site)
    {
        var found = new List<WorldFeature>();
        // The village reaches past its disc, so the window covers at least 160 each way.
        int reach = Math.Max(site.Radius, 160);
        generator.Features.Collect(new RectI(site.X - reach, site.Z - reach,
            site.X + reach, site.Z + reach), found);
        // The first plaza found is taken; a second plaza in the window, from a neighbouring site,
        // would be ignored.
        var plaza = found.OfType<PlazaFeature>().FirstOrDefault();
        var buildings = found.OfType<StructureFeature>().ToList();
        return (plaza, buildings);
    }

    private static SettlementSite? FindSite(TerrainGenerator generator)
    {
        foreach (var site in AllSites(generator, 9))
            return site;
        return null;
    }

    // The first road that is not a ramp, found near a cell's centre, walking outward ring by ring.
    private static RoadFeature? FindRoad(TerrainGenerator generator)
    {
        var found = new List<WorldFeature>();
        // Rings overlap, so inner cells are collected again on every outer ring; the first
        // non-ramp road met still wins, and inner cells are asked first.
        for (int ring = 0; ring <= 9; ring++)
        for (int cz = -ring; cz <= ring; cz++)
        for (int cx = -ring; cx <= ring; cx++)
        {
            int originX = cx * 1024 + 512;
            int originZ = cz * 1024 + 512;
            // found is never cleared between cells, so a later cell's scan also re-reads every
            // feature gathered so far; the first match is still the earliest one collected.
            generator.Features.Collect(new RectI(originX - 8, originZ - 8,
                originX + 8, originZ + 8), found);
            foreach (var f in found)
                if (f is RoadFeature { IsRamp: false } down) return down;
        }
        return null;
    }

    // The bearing a village's road comes at it from, as IT sees it — the direction of the
    // centreline end that lands nearest the site's centre.
    private static Vector2? RoadBearingFrom(TerrainGenerator generator, SettlementSite site)
    {
        var found = new List<WorldFeature>();
        int reach = site.Radius + 256;
        generator.Features.Collect(new RectI(site.X - reach, site.Z - reach,
            site.X + reach, site.Z + reach), found);
        var here = new Vector2(site.X, site.Z);
        foreach (var road in found.OfType<RoadFeature>())
        {
            var line = road.Centreline;
            // Whichever end is nearer the site is taken as the road's arrival; a tie goes to the
            // first point.
            var near = Vector2.Distance(line[0], here) <= Vector2.Distance(line[^1], here)
                ? line[0] : line[^1];
            float d = Vector2.Distance(near, here);
            // An end beyond the square's rim plus 8 belongs to some other road; one within a voxel
            // of the centre has no usable direction, and normalising a near-zero vector would give
            // NaN.
            if (d > SettlementSites.PlazaRadiusFor(site) + 8 || d < 1f) continue;
            return Vector2.Normalize(near - here);
        }
        return null;
    }

    // A road whose line leaves the cell it is kept BY.
    private static RoadFeature? FindCrossCellRoad(TerrainGenerator generator)
        => FindCrossCellRoadWithEnds(generator).road;

    // The same road, with the number of cells its own line walks through.
    private static (RoadFeature? road, int span) FindCrossCellRoadWithEnds(
        TerrainGenerator generator)
    {
        var found = new List<WorldFeature>();
        // Same ring walk as FindRoad, and found likewise accumulates across cells, so a road
        // collected near an inner cell is re-tested on every later cell.
        for (int ring = 0; ring <= 9; ring++)
        for (int cz = -ring; cz <= ring; cz++)
        for (int cx = -ring; cx <= ring; cx++)
        {
            int originX = cx * 1024 + 512;
            int originZ = cz * 1024 + 512;
            generator.Features.Collect(new RectI(originX - 8, originZ - 8,
                originX + 8, originZ + 8), found);
            foreach (var f in found)
            {
                if (f is not RoadFeature { IsRamp: false } road) continue;
                // Counts distinct cells among the centreline's stops only, not the ground between
                // them. A line from cell 0 to cell 2 with no stop in cell 1 gives a span of 2.
                int span = road.Centreline
                    .Select(p => (FeaturePlanner.CellOf((int)p.X), FeaturePlanner.CellOf((int)p.Y)))
                    .Distinct().Count();
                if (span > 1) return (road, span);
            }
        }
        return (null, 0);
    }

    private static string CentrelineKey(RoadFeature road)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var p in road.Centreline) sb.Append(p.X).Append(',').Append(p.Y).Append(';');
        return sb.ToString();
    }

    /// <summary>The unit direction of the centreline segment whose start lies nearest a point.</summary>
    private static Vector2 Bearing(IReadOnlyList<Vector2> line, Vector2 near)
    {
        float best = float.MaxValue;
        var bearing = Vector2.UnitX;
        for (int i = 0; i < line.Count - 1; i++)
        {
            var d = line[i + 1] - line[i];
            // Zero-length segments from repeated stops are skipped, since normalising them would
            // give NaN. With no usable segment the bearing stays UnitX.
            if (d.LengthSquared() < 1e-6f) continue;
            float db = Vector2.Distance(near, line[i]);
            if (db >= best) continue;
            best = db;
            bearing = Vector2.Normalize(d);
        }
        return bearing;
    }

    /// <summary>
    /// Walk a road's centreline from its first stop to its end, yielding world points every
    /// voxel.
    /// </summary>
    private static IEnumerable<Vector2> WalkCentreline(RoadFeature road)
    {
        var points = road.Centreline;
        for (int i = 0; i < points.Count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            // At least one step, so a segment shorter than a voxel still yields both ends. Each
            // inner stop is yielded twice, as the end of one segment and the start of the next.
            int steps = Math.Max(1, (int)Vector2.Distance(a, b));
            for (int s = 0; s <= steps; s++)
                yield return Vector2.Lerp(a, b, s / (float)steps);
        }
    }

    // A layout with a hall far out east and two cottages facing opposite ways, north and south
    // of the site's heart.
    private static SettlementLayout FarHallLayout() => new()
    {
        Id = "selftest-far-hall", Name = "Selftest Far Hall", Chance = 100,
        Buildings =
        {
            new() { Structure = "town_hall", X = 144, Z = 0, Rotation = 2 },
            new() { Structure = "cottage_small", X = 30, Z = 24, Rotation = 2 },   // north
            new() { Structure = "cottage_small", X = -30, Z = -24, Rotation = 0 }, // south
            new() { Structure = "merchant_stall_vehicles", X = 0, Z = 70, Rotation = 0 },
        },
    };

    // A layout whose weight in the draw is given, with one cottage and one gate.
    private static SettlementLayout WeighedLayout(string id, int chance) => new()
    {
        Id = id, Name = id, Chance = chance,
        Buildings = { new() { Structure = "cottage_small", X = 30, Z = 24, Rotation = 2 } },
        Gates = { new() { X = 0, Z = 120 } },
    };

    // A layout built for the measurement: buildings ringing the village in every heading to its
    // reach at 118 and 148, a grid of three-wide roads across it and one gate.
    private static SettlementLayout ReachingLayout()
    {
        var layout = new SettlementLayout { Id = "selftest-reach", Name = "Selftest Reach", Chance = 100 };
        for (int h = 0; h < 8; h++)
        {
            double a = h * 2 * Math.PI / 8;
            layout.Buildings.Add(new() { Structure = (h & 1) == 0 ? "cottage_wide" : "cottage_small",
                X = (int)Math.Round(Math.Cos(a) * 118), Z = (int)Math.Round(Math.Sin(a) * 118),
                Rotation = h & 3 });
            layout.Buildings.Add(new() { Structure = (h & 1) == 0 ? "cottage_small" : "cottage_wide",
                X = (int)Math.Round(Math.Cos(a + Math.PI / 8) * 148),
                Z = (int)Math.Round(Math.Sin(a + Math.PI / 8) * 148), Rotation = (h + 1) & 3 });
        }
        foreach (int line in new[] { -150, -75, 0, 75, 150 })
            for (int t = -150; t <= 150; t++)
                for (int o = -1; o <= 1; o++)
                {
                    layout.Roads.Add(new() { X = t, Z = line + o });
                    layout.Roads.Add(new() { X = line + o, Z = t });
                }
        layout.Gates.Add(new() { X = 150, Z = 0 });
        return layout;
    }

    private static int GroundTop(Sampler sampler, int wx, int wz, int from)
    {
        // Walks down from `from`, skipping air, water, vegetation and loose cover, so the result
        // is the first built or natural solid. It returns 0 when nothing solid lies above y=1.
        for (int y = from; y > 0; y--)
        {
            var b = sampler.At(wx, y, wz);
            if (b == BlockType.Air || b == BlockType.Water) continue;
            if (IsVegetation(b) || IsLooseCover(b)) continue;
            return y;
        }
        return 0;
    }

    /// <summary>Cover a tent or a string of fairy lights is pitched among, and which no
    /// builder counts as ground any more than grass.</summary>
    private static bool IsLooseCover(BlockType b) => b is
        BlockType.GrassTuft or BlockType.Fern or BlockType.Reed or BlockType.FlowerRed
        or BlockType.FlowerGold or BlockType.FlowerWhite or BlockType.FlowerViolet
        or BlockType.LeavesCanopy or BlockType.DryTuft or BlockType.MushroomCap or BlockType.MushroomStalk
        or BlockType.BushLeaves;


    /// <summary>
    /// The square is the village's one level: every column under the disc stands at the
    /// village's own, and a building claiming a plot from it deviates nowhere, so nothing
    /// between them ever has a face. This checks the village at (6690,2624), Upper Oakford,
    /// by name, and then every site of two more seeds.
    /// </summary>
    private static bool SquareIsOneLevel()
    {
        int provingSites = 0;
        int ringBeyondRim = 0;
        // Every site of a world, square and pins.
        bool SquareHolds(TerrainGenerator generator, SettlementSite site, string where)
        {
            // Walked at its OWN radius — no fixed disc covers a place whose footprint is
            // what the layout drew.
            int r = SettlementSites.PlazaRadiusFor(site);
            var plots = VillageGroundFeature.BuildSquare(
                site, SettlementLayouts.LayoutOf(site));
            bool anchorOffOwnGround = false;
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // Only columns inside the circle of radius r are read; the corners of the
                    // bounding square are skipped.
                    if (dx * dx + dz * dz > r * r) continue;
                    int x = site.X + dx, z = site.Z + dz;
                    // The smoothed reading is what the square is WRITTEN at, so the anchors
                    // must be measured against it and not against the continental height.
                    if (PlazaFeature.SmoothedNatural(generator, x, z) != site.GroundY)
                        anchorOffOwnGround = true;
                    int ground = generator.GetHeight(x, z);
                    if (ground != site.GroundY)
                    {
                        Console.WriteLine($"    {where}: {site.Name}'s square is not one level — ({x},{z}) "
                                          + $"stands at {ground}, the square at {site.GroundY}, "
                                          + $"{MathF.Sqrt(dx * dx + dz * dz):0.0} voxels out of {r}");
                        return false;
                    }
                }
            // A spot whose anchors all agree is EXPECTED to pass clean, and so proves nothing
            // about whether the change had anything to fix. The fixture counts the spots where it did.
            if (anchorOffOwnGround && plots.Length > 0) provingSites++;
            var buildings = VillageAt(generator, site).buildings;
            foreach (var plot in plots)
            {
                // Building and plot are matched by footprint centre alone, so two buildings on one
                // centre would resolve to the first found.
                var building = buildings.FirstOrDefault(b =>
                    b.Footprint.CentreX == plot.CentreX && b.Footprint.CentreZ == plot.CentreZ);
                if (building is null)
                {
                    Console.WriteLine($"    {where}: {site.Name} pins a plot at ({plot.CentreX},{plot.CentreZ}) "
                                      + "to its square that no building stands on");
                    return false;
                }
                // The building stands ON the square at its own deck, and the square reads that
                // deck as ITSELF (GroundY), so its lofted top edge deviates nowhere — the
                // numbers agreeing is the property under test, not the mechanism.
                if (building.ThresholdY != site.GroundY)
                {
                    Console.WriteLine($"    {where}: {building.Name} meets {site.Name}'s square with a step - "
                                      + $"its deck is at {building.ThresholdY}, the square at {site.GroundY}");
                    return false;
                }
                // And the square holds flat right up to that building - no groove where the
                // two used to fight (the ring of cells just outside the plot).
                var ring = plot.Expanded(1);
                for (int z = ring.MinZ; z <= ring.MaxZ; z++)
                    for (int x = ring.MinX; x <= ring.MaxX; x++)
                    {
                        // Ring cells that are under a building, or in front of another building's
                        // door, are left out, since those are meant to differ from the square.
                        bool standsOnIt = buildings.Any(b => b.StandsOn(x, z));
                        bool looksOntoIt = buildings.Any(b =>
                            b != building && b.DoorApproach is { } door && door.Contains(x, z));
                        if (standsOnIt || looksOntoIt) continue;
                        // Cells of the ring outside the square's disc are counted, so the
                        // fixture can tell it was asked to hold level beyond the circle too.
                        bool plazaCell = (x - site.X) * (x - site.X)
                                       + (z - site.Z) * (z - site.Z) > r * r;
                        if (plazaCell) ringBeyondRim++;
                        int ground = generator.GetHeight(x, z);
                        if (ground != site.GroundY)
                        {
                            Console.WriteLine($"    {where}: a groove where {building.Name} meets "
                                              + $"{site.Name}'s square - ({x},{z}) beside the plot reads "
                                              + $"{ground}, the square {site.GroundY}");
                            return false;
                        }
                    }
            }
            return true;
        }
        var generator = new TerrainGenerator(829987108);
        if (generator.Settlements.In(6, 2) is not { } first)
        {
            Console.WriteLine("    seed 829987108 has no village in cell (6,2) any"
                              + " more — the reported case is not being exercised at all");
            return false;
        }
        if (!SquareHolds(generator, first, "seed 829987108"))
            return false;
        // And the reported column, by name.
        var (_, buildings) = VillageAt(generator, first);
        // Walks a cross of nine cells each way through the reported column; a cell a building
        // stands on is exempt on that axis only.
        for (int dz = -4; dz <= 4; dz++)
        {
            int xGround = generator.GetHeight(6690 + dz, 2624);
            int zGround = generator.GetHeight(6690, 2624 + dz);
            bool belongsOnX = buildings.Any(b => b.StandsOn(6690 + dz, 2624));
            bool belongsOnZ = buildings.Any(b => b.StandsOn(6690, 2624 + dz));
            // && binds tighter than ||, so each axis is tested on its own: unowned and off level.
            if (!belongsOnX && xGround != first.GroundY || !belongsOnZ && zGround != first.GroundY)
            {
                Console.WriteLine($"    the reported column is not level at {dz} voxels: x reads {xGround}, "
                                  + $"z reads {zGround}, and Upper Oakford's square is {first.GroundY}");
                return false;
            }
        }
        foreach (int seedOther in new[] { Seed, 1 })
        {
            var other = new TerrainGenerator(seedOther);
            foreach (var site in AllSites(other, 4))
            {
                if (!SquareHolds(other, site, $"seed {seedOther}")) return false;
            }
        }
        // Both counters guard against a pass that proves nothing: at least one site had to need
        // levelling, and at least one ring had to reach past the disc.
        if (provingSites == 0)
        {
            Console.WriteLine("    no village walked had both an anchor off its own ground and a"
                              + " building pinned to its square — the fixture proves nothing");
            return false;
        }
        if (ringBeyondRim == 0)
        {
            Console.WriteLine("    no pinned plot reached past its square's disc, so the"
                              + " square's reach beyond the circle was never asked to be"
                              + " level — the fixture proves nothing");
            return false;
        }
        return true;
    }

    /// <summary>No shipped cottage stands where a river runs, or is scraped down under a
    /// river's bank — three seeds, a radius of cells of sites, and the whole channel, ground
    /// and water both, because a house in the water is solid blocks at the river's own height
    /// and the check for a bank the house cut away says nothing about it.</summary>
    private static bool NoRiverUnderAnyVillage()
    {
        int checkedSites = 0, withRiver = 0;
        foreach (int seed in new[] { Seed, 1, 2026 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (var site in AllSites(generator, 8))
            {
                checkedSites++;
                var found = new List<WorldFeature>();
                generator.Features.Collect(new RectI(site.X - 176, site.Z - 176,
                    site.X + 176, site.Z + 176), found);
                // The cottage footprints are walked for river columns first.
                foreach (var house in found.OfType<StructureFeature>())
                    if (house.Name is "cottage_small" or "cottage_wide")
                    {
                        var f = house.Footprint;
                        for (int z = f.MinZ; z <= f.MaxZ; z++)
                            for (int x = f.MinX; x <= f.MaxX; x++)
                                if (generator.IsRiver(x, z))
                                {
                                    Console.WriteLine($"    seed {seed}: {site.Name} stands {house.Name} "
                                                      + $"in the river at ({x},{z})");
                                    return false;
                                }
                    }
                // And the land BESIDE each channel: footprints are not the whole of a
                // house, so the banks around every wet column are read too.
                var columns = new Sampler(generator);
                bool hadRiver = false;
                var spanBridges = found.OfType<BridgeFeature>().Select(b => b.Bounds).ToList();
                for (int dz = -VillageWaterReach; dz <= VillageWaterReach; dz++)
                    for (int dx = -VillageWaterReach; dx <= VillageWaterReach; dx++)
                    {
                        // The square loop runs to VillageWaterReach, but only columns within 176
                        // are read. That matches the feature collection window, which is only true
                        // when the reach is at least 176.
                        if (dx * dx + dz * dz > 176 * 176) continue;
                        int x = site.X + dx, z = site.Z + dz;
                        int top = generator.WaterSurface(x, z);
                        // A negative surface means no water in this column.
                        if (top < 0) continue;
                        hadRiver = true;
                        // The water surface CAN lie under the natural ground; only where the
                        // channel reads above it is there water to be in. And only under a
                        // BRIDGE may it lie above its banks: a deck rides over a water the
                        // community chose to span. Every other such column is read against
                        // the blocks standing in it.
                        if (top > generator.NaturalHeight(x, z) && !spanBridges.Any(b => b.Contains(x, z)))
                        {
                            var standingAt = columns.At(x, top, z);
                            if (standingAt != BlockType.Water)
                            {
                                Console.WriteLine($"    seed {seed}: {site.Name} has {standingAt} at "
                                    + $"({x},{top},{z}), at the surface of a river running "
                                    + "through it — the village built on the channel");
                                return false;
                            }
                        }
                        for (int oz = -1; oz <= 1; oz++)
                            for (int ox = -1; ox <= 1; ox++)
                            {
                                if (ox == 0 && oz == 0) continue;
                                int nx = x + ox, nz = z + oz;
                                // Only dry neighbours count as banks; a wet neighbour is part of
                                // the channel and gets its own pass.
                                if (generator.WaterSurface(nx, nz) >= 0) continue;
                                int ground = generator.NaturalHeight(nx, nz);
                                if (ground < top + 1) continue; // the channel's own bank wears water
                                // Reads from eight above the water down, so a house wall standing
                                // over the bank counts as ground and not as a cut.
                                int standing = GroundTop(columns, nx, nz, top + 8);
                                // The bank has to keep at least one block above the water. With
                                // water at 60 and nature at 63, a standing top of 60 or lower
                                // fails.
                                if (standing < top + 1)
                                {
                                    Console.WriteLine($"    seed {seed}: {site.Name} cut the bank at ({nx},{nz}) "
                                                      + $"down to {standing}, under the river standing "
                                                      + $"beside it at {top} — nature left that column at {ground}");
                                    return false;
                                }
                            }
                    }
                if (hadRiver) withRiver++;
            }
        }
        // The count floors keep a strict site gate or a riverless sample from passing the check by
        // default.
        if (checkedSites < 15)
        {
            Console.WriteLine($"    only {checkedSites} villages across three seeds — the site gate is now too strict");
            return false;
        }
        if (withRiver < 3)
        {
            Console.WriteLine($"    only {withRiver} villages met a river at all — this check proved nothing");
            return false;
        }
        return true;
    }
}
