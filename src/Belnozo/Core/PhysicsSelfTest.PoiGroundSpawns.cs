/*
 * Runs self-checks on shipped and test-built places (POIs), each a static method that returns true
 * when its rule holds and prints a line to the console for each failure or for its summary. The
 * raised-spawn check loads the place database and reads structure cells under each raised pack or
 * boss. The yard, slope and cliff-line checks build a PoiFeature over synthetic slopes, terraced
 * land or a seeded real generator and compare its HeightAt against the natural height or the
 * place's floor. The last two checks cover which blocks yield which forge material and what
 * gathering a fallen log removes. The methods share no state: each builds its own fixtures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>Every shipped pack or boss raised off the ground must stand on a course of
    /// an unturned building under it, with open cells above for its body.</summary>
    static bool RaisedSpawnsHaveGround()
    {
        // Load has to run before All is read; the check walks every blueprint found under the
        // shipped POI path.
        PoiDatabase database = new(Paths.Pois);
        database.Load();

        // Counts the spawns that were checked; when it stays zero the check only prints a note and
        // still passes.
        int understood = 0;
        List<string> problems = new();
        // Merges spawners with a positive Rise and bosses with a positive Rise and no Building
        // into one stream of (mob, x, z, rise); unraised entries and bosses tied to a building are
        // skipped.
        foreach (PoiBlueprint place in database.All)
            foreach (var (mob, x, z, rise) in place.Spawners
                .Where(s => s.Rise > 0)
                .Select(s => (s.Mob, s.X, s.Z, s.Rise))
                .Concat(place.Bosses
                    .Where(b => b.Rise > 0 && !b.Building.HasValue)
                    .Select(b => (b.Card.Mob, b.X, b.Z, b.Rise))))
            {
                understood++;

                PoiBuilding? built = null;
                Belnozo.World.Features.StructureDefinition? structure = null;
                int anchorX = 0, anchorZ = 0;
                // Looks for a building whose footprint covers the column. Only buildings whose
                // Rotation has its low two bits clear are tried, and Anchor is called with
                // rotation 0. The first covering building is kept as a fallback, a later one
                // replaces it only if the body stands inside it, and the first one it stands
                // inside ends the search.
                foreach (PoiBuilding candidate in place.Buildings)
                {
                    Belnozo.World.Features.StructureDefinition? def
                        = Belnozo.World.Features.StructureLibrary.Find(candidate.Structure);
                    if (def == null || (candidate.Rotation & 3) != 0) continue;
                    (int left, int near, int width, int depth)
                        = Belnozo.World.Features.StructureFeature.Anchor(candidate.X, candidate.Z, def.SizeX, def.SizeZ, 0);
                    if (x < left || z < near || x >= left + width || z >= near + depth) continue;
                    // Prefer one that really stands here.
                    bool standsInside = rise - 1 - (candidate.Lift ?? 0) >= 0 && rise - 1 - (candidate.Lift ?? 0) < def.SizeY;
                    if (built != null && !standsInside) continue;
                    built = candidate;
                    structure = def;
                    anchorX = left;
                    anchorZ = near;
                    if (standsInside) break;
                }

                // No building with a clear rotation covers this column, so the spawn is reported
                // without reading any cells.
                if (built == null || structure == null)
                {
                    problems.Add($"{mob}: rise {rise}, but no unturned building stands over that column");
                    continue;
                }

                // Read the stone the body will stand on, then the courses above it.
                IReadOnlyDictionary<(int, int, int), string> blocks = Belnozo.World.Features.StructureCells.Of(structure).Blocks;
                // Turns the world column into structure-local coordinates measured from the
                // anchor's corner.
                int localX = x - anchorX, localZ = z - anchorZ;
                // The course the body's feet occupy in structure coordinates; for example rise 4
                // with lift 1 gives floor 3, so course 2 must be solid.
                int floor = rise - (built.Lift ?? 0);

                // A missing cell and a GLOW cell both count as nothing to stand on.
                if (!blocks.TryGetValue((localX, floor - 1, localZ), out string? below) || below == "GLOW")
                {
                    problems.Add($"{mob}: nothing to stand on at course {floor - 1} of {structure.Name} ({localX},{localZ})");
                    continue;
                }

                // The four courses from the floor up must each be empty or GLOW; only the first
                // blocking cell is reported, so each spawn adds at most one headroom problem.
                for (int g = 0; g < 4; g++)
                {
                    if (!blocks.TryGetValue((localX, floor + g, localZ), out string? wall)
                        || wall == "GLOW") continue;
                    problems.Add($"{mob}: {wall} in the way at course {floor + g} of {structure.Name} ({localX},{localZ})");
                    break;
                }
            }

        foreach (string problem in problems)
            Console.WriteLine("    " + problem);
        if (understood == 0)
            Console.WriteLine("    (no shipped place raises a pack or a boss: nothing to read)");

        // Passes only when no spawn produced a problem.
        return problems.Count == 0;
    }

    /// <summary>On a slope and on terraced land, every column in the ring round a
    /// cottage or the stamped shapes stands at the floor the place reads there.</summary>
    static bool YardsMeetTheFloor()
    {
        // Every building in the loop fixture is sized with this one cottage prefab, in the plains
        // build style.
        IPrefab cottage = StructureLibrary.Prefab(ChestTestStructure, BuildStyle.ForBiome(Biome.Plains));
        (string Name, ITerrainSampler Land)[] lands =
        [
            ("a slope of one", new TerraceSlopeTerrain(3000, 1f)),
            ("land cut into six-voxel terraces", new TerracedSlopeTerrain(3000)),
        ];

        int yards = 0;
        int widestFall = 0;
        foreach (var (landName, land) in lands)
        {
            // The place is set at the land's natural height under its centre, (9000, 9000).
            int site = land.NaturalHeight(9000, 9000);
            List<(string Name, PoiFeature Feature, RectI Footprint, int X, int Z)> checks = new();
            PoiBlueprint loop = LoopFixture(50, true);
            PoiFeature loopFeature = new(loop, 9000, 9000, site, land, null, false, null);
            // Each building's footprint is anchored at its world position with its own rotation,
            // so turned cottages get their turned width and depth.
            foreach (PoiBuilding building in loop.Buildings)
            {
                (int left, int near, int width, int depth)
                    = StructureFeature.Anchor(9000 + building.X, 9000 + building.Z, cottage.SizeX, cottage.SizeZ, building.Rotation);
                checks.Add(($"the cottage at ({building.X},{building.Z})", loopFeature,
                    RectI.FromSize(left, near, width, depth), 9000 + building.X, 9000 + building.Z));
            }

            PoiBlueprint shapes = ShapesFixture();
            // The shapes' footprint is the box from the least to the greatest X and Z of their
            // cells, offset to the place's centre; its floor is read at the centre itself.
            checks.Add(("the stamped shapes", new PoiFeature(shapes, 9000, 9000, site, land, null, false, null),
                new RectI(9000 + shapes.Blocks.Min((AssetCellData c) => c.X), 9000 + shapes.Blocks.Min((AssetCellData c) => c.Z),
                    9000 + shapes.Blocks.Max((AssetCellData c) => c.X), 9000 + shapes.Blocks.Max((AssetCellData c) => c.Z)),
                9000, 9000));

            foreach (var (name, feature, footprint, x, z) in checks)
            {
                // The ring is the footprint grown by 3 on every side, and the scan below covers
                // the footprint as well as the yard round it.
                RectI ring = footprint.Expanded(3);
                // The reference floor is the feature's height at the building's anchor point (or
                // the centre, for the shapes).
                int floor = feature.HeightAt(x, z);
                int lowest = int.MaxValue, highest = int.MinValue, worst = 0;
                (int X, int Z, int Height) worstAt = default;
                // Scans every column of the ring, bounds included, tracking the natural low and
                // high and the column furthest from the floor.
                for (int rz = ring.MinZ; rz <= ring.MaxZ; rz++)
                    for (int rx = ring.MinX; rx <= ring.MaxX; rx++)
                    {
                        int natural = land.NaturalHeight(rx, rz);
                        lowest = Math.Min(lowest, natural);
                        highest = Math.Max(highest, natural);
                        int height = feature.HeightAt(rx, rz);
                        if (Math.Abs(height - floor) > worst)
                        {
                            worst = Math.Abs(height - floor);
                            worstAt = (rx - 9000, rz - 9000, height);
                        }
                    }

                // If the natural land across the yard falls less than 6, the land would pass even
                // without levelling, so the check fails as a fixture problem rather than passing.
                if (highest - lowest < 6)
                {
                    Console.WriteLine($"    FLOOR: on {landName} the land under {name} falls only {highest - lowest} across its yard");
                    return false;
                }
                // Any column off the floor by even one fails; the worst one found is the one
                // reported.
                if (worst > 0)
                {
                    Console.WriteLine($"    on {landName} {name} has its floor read at {floor}, and its yard stands at {worstAt.Height} at "
                        + $"({worstAt.X},{worstAt.Z}) - {worst} off, so a way in on that side is a step up or down");
                    return false;
                }
                yards++;
                // Only the widest fall over all passing yards goes into the summary.
                widestFall = Math.Max(widestFall, highest - lowest);
            }
        }

        Console.WriteLine($"    {yards} yards (a cottage inside a drawn cliff line, one out past it, a ring of stamped shapes, on each of {lands.Length} lands), "
            + $"the land falling up to {widestFall} across one: every column 3 round the walls at the floor");
        return true;
    }

    /// <summary>Places on slopes and on the steepest real hillside make no face
    /// taller than six voxels, unless the land beside it already steps that far.</summary>
    static bool SlopesMakeNoTallFaces()
    {
        // Each case gives a blueprint and the gradient of the TerraceSlopeTerrain it is placed on.
        List<(string Name, PoiBlueprint Place, float Slope)> cases = new()
        {
            ("three cottages astride a 0.6 slope", PoiOf("three", [(-70, 0, 0), (70, 30, 0), (70, -30, 2)]), 0.6f),
            ("one cottage 30 from the middle of a 0.6 slope", PoiOf("one", [(30, 0, 0)]), 0.6f),
            ("one cottage 30 from the middle of a slope of one", PoiOf("one steep", [(30, 0, 0)]), 1f),
            ("two cottages 20 apart on a 0.6 slope", PoiOf("pair", [(60, 0, 0), (80, 0, 0)]), 0.6f),
            ("two cottages 24 apart on a slope of one", PoiOf("pair steep", [(60, 0, 0), (84, 0, 0)]), 1f),
            ("a drawn cliff line with a cottage, a chest and a gate outside it, on a slope of one", LoopFixture(50, true), 1f),
            ("a castle wall and its gateway on a 0.8 slope", FortFixture(), 0.8f),
            ("stamped shapes, a chest and a gate on a 0.7 slope", ShapesFixture(), 0.7f),
        };

        bool allHold = true;
        foreach (var (name, place, slope) in cases)
        {
            TerraceSlopeTerrain land = new(3000, slope);
            // Every case sits at (9500, 9500) at the land's natural height there, and the worst
            // step is searched over the feature's whole bounds.
            PoiFeature feature = new(place, 9500, 9500, land.NaturalHeight(9500, 9500), land, null, false, null);
            var (step, at, landStep) = WorstStep(feature, land, feature.Bounds);
            // A step passes when it is at most 6 or no taller than the land's own step beside it;
            // with the land stepping 9 a step of 8 passes, with the land stepping 3 a step of 7
            // fails.
            bool holds = step <= Math.Max(6, landStep);
            Console.WriteLine($"    {name}: the worst step over {feature.Bounds.MaxX - feature.Bounds.MinX + 1}x{feature.Bounds.MaxZ - feature.Bounds.MinZ + 1} columns is {step} at ({at.Item1 - 9500},{at.Item2 - 9500})"
                + (holds ? "" : $" - taller than the 6-voxel face, where the land beside it steps {landStep}"));
            // Failures accumulate instead of returning early, so every case is printed.
            allHold &= holds;
        }

        // A fixed seed makes the same hillside be found on every run.
        TerrainGenerator generator = new(20260917);
        (int siteX, int siteZ, int relief) = SteepestOrdinaryGround(generator);
        // Below 24 voxels of relief the hillside would be too mild to test, so the check fails as
        // a fixture problem.
        if (relief < 24)
        {
            Console.WriteLine($"    FLOOR: the steepest dry ordinary ground found has only {relief} voxels of relief");
            return false;
        }

        // A four-cottage camp with two chests and a gate, placed at the steepest site found.
        PoiBlueprint camp = PoiOf("real hillside camp", [(-45, -20, 0), (-15, 30, 1), (30, -25, 2), (55, 25, 3)]);
        camp.Chests.Add(new PoiChest
        {
            X = 0, Z = 0, Asset = "loot_chest_common",
            Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }]
        });
        camp.Chests.Add(new PoiChest
        {
            X = GroundY, Z = 60, Asset = "loot_chest_common",
            Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }]
        });
        camp.Gates.Add(new PoiCell { X = -5, Z = -75 });

        PoiFeature real = new(camp, siteX, siteZ, generator.NaturalHeight(siteX, siteZ), generator, null, false, null);
        var (worst, worstAt, beside) = WorstStep(real, generator, real.Bounds);
        bool keeps = worst <= Math.Max(6, beside);
        Console.WriteLine($"    a four-cottage camp on the real hillside at ({siteX},{siteZ}), {relief} voxels of relief: the worst step is {worst} at ({worstAt.Item1 - siteX},{worstAt.Item2 - siteZ}), the land's own step beside it {beside}"
            + (keeps ? "" : " - the place made a face taller than one"));
        // The non-short-circuit & combines two results that have both already been computed and
        // printed.
        return allHold & keeps;
    }

    /// <summary>A drawn cliff line keeps the site's level inside it, leaves the land
    /// alone past it, climbs uphill in faces of at most six, and on terraced land
    /// holds no step inside it taller than a body walks up.</summary>
    static bool DrawnLineKeepsItsLevel()
    {
        TerraceSlopeTerrain slope = new(3000, 1f);
        int site = slope.NaturalHeight(9000, 9000);
        PoiBlueprint loop = LoopFixture(50, false);
        PoiFeature feature = new(loop, 9000, 9000, site, slope, null, false, null);
        // The reach must be at least 100 so that sampling from 80 outwards reaches well past the
        // 50-voxel line.
        if (feature.ContentReach < 100)
        {
            Console.WriteLine($"    FLOOR: the fixture's reach is {feature.ContentReach}, not far enough past its 50-voxel line to tell a line from a disc");
            return false;
        }

        int inside = 0;
        int farthest = 0;
        (int, int) farthestAt = default;
        // Every column in the disc of radius 47 (47 squared is 2209) must stand within 2 of the
        // site's height.
        for (int dz = -47; dz <= 47; dz++)
            for (int dx = -47; dx <= 47; dx++)
            {
                if (dx * dx + dz * dz > 2209) continue;
                inside++;
                int off = Math.Abs(feature.HeightAt(9000 + dx, 9000 + dz) - site);
                if (off > farthest)
                {
                    farthest = off;
                    farthestAt = (dx, dz);
                }
            }
        if (farthest > 2)
        {
            Console.WriteLine($"    inside the line the ground stands {farthest} off the site's height at {farthestAt} - "
                + "it is not the level the line keeps");
            return false;
        }

        int sampled = 0;
        int wrong = 0;
        (int X, int Z, int Reads, int Land) firstWrong = default;
        // Every second column in the square of the reach is taken if its distance from the centre
        // lies between 80 (80 squared is 6400) and the reach, squared in long so the products
        // cannot overflow; each must read exactly the natural height.
        for (int dz = -feature.ContentReach; dz <= feature.ContentReach; dz += 2)
            for (int dx = -feature.ContentReach; dx <= feature.ContentReach; dx += 2)
            {
                long distanceSquared = (long)dx * dx + (long)dz * dz;
                if (distanceSquared < 6400L || distanceSquared > (long)feature.ContentReach * feature.ContentReach) continue;
                sampled++;
                int land = slope.NaturalHeight(9000 + dx, 9000 + dz);
                int reads = feature.HeightAt(9000 + dx, 9000 + dz);
                // The post-increment tests the old count, so only the first mismatch is kept for
                // the message.
                if (reads != land && wrong++ == 0)
                    firstWrong = (dx, dz, reads, land);
            }
        if (wrong > 0)
        {
            Console.WriteLine($"    {wrong} of {sampled} columns past the cliff and inside the old reach are not the land - "
                + $"({firstWrong.X},{firstWrong.Z}) reads {firstWrong.Reads} over land at {firstWrong.Land}: the place still flattens past its line");
            return false;
        }

        int faces = 0;
        int tallest = 0;
        // Walks east along the centre row from 48 to 80 out; a rise of 5 or more counts as a face,
        // and at least 3 faces with none taller than 6 are required.
        int previous = feature.HeightAt(9048, 9000);
        for (int dx = 49; dx <= 80; dx++)
        {
            int height = feature.HeightAt(9000 + dx, 9000);
            int rise = height - previous;
            if (rise >= 5) faces++;
            tallest = Math.Max(tallest, Math.Abs(rise));
            previous = height;
        }
        if (faces < 3 || tallest > 6)
        {
            Console.WriteLine($"    uphill of the line the ground climbs in {faces} face(s) of five or more, the tallest step {tallest} - "
                + "not a stepped cliff of faces no taller than 6");
            return false;
        }

        TerracedSlopeTerrain terraces = new(3000);
        int terraceSite = terraces.NaturalHeight(9000, 9000);
        // Radius 46 (46 squared is 2116): a column is used only when it and its east and south
        // neighbours all lie inside, so the step compared never crosses the edge of the disc.
        int radiusSquared = 2116;
        int tallestStep = 0;
        int crossings = 0;
        int stepLevel = 0;
        (int, int) stepAt = default;
        // Raises the site by 0 to 5 to try the level at every height up one six-voxel face.
        for (int lift = 0; lift < 6; lift++)
        {
            PoiFeature raised = new(loop, 9000, 9000, terraceSite + lift, terraces, null, false, null);
            for (int dz = -50; dz <= 50; dz++)
                for (int dx = -50; dx <= 50; dx++)
                {
                    if (dx * dx + dz * dz > radiusSquared
                        || (dx + 1) * (dx + 1) + dz * dz > radiusSquared
                        || dx * dx + (dz + 1) * (dz + 1) > radiusSquared) continue;
                    int x = 9000 + dx, z = 9000 + dz;
                    // Faces are counted only on the first pass, where natural east neighbours
                    // differ by 6 or more inside the disc.
                    if (lift == 0 && Math.Abs(terraces.NaturalHeight(x + 1, z) - terraces.NaturalHeight(x, z)) >= 6)
                        crossings++;
                    int height = raised.HeightAt(x, z);
                    // The step at a column is the larger of its height differences to its east and
                    // south neighbours.
                    int step = Math.Max(Math.Abs(raised.HeightAt(x + 1, z) - height), Math.Abs(raised.HeightAt(x, z + 1) - height));
                    if (step > tallestStep)
                    {
                        tallestStep = step;
                        stepAt = (dx, dz);
                        stepLevel = lift;
                    }
                }
        }
        // Without a terrace face inside the line, a flat result would prove nothing.
        if (crossings == 0)
        {
            Console.WriteLine("    FLOOR: no six-voxel face of the terraced land runs inside the line - the level holds nothing back");
            return false;
        }
        // Any step taller than 2 anywhere inside, at any lift, fails the check.
        if (tallestStep > 2)
        {
            Console.WriteLine($"    on terraced land, the level {stepLevel} up a face, a step of {tallestStep} stands inside the line at {stepAt} - "
                + "taller than the 2 a body walks up, so the level is cut in two");
            return false;
        }

        Console.WriteLine($"    {inside} columns inside the line stand within {farthest} of the site's height; all {sampled} sampled "
            + $"past the cliff and inside the old reach of {feature.ContentReach} are the land; uphill the line is a cliff of {faces} faces, "
            + $"none taller than {tallest}; on terraced land ({crossings} face crossings inside it) no step inside it is taller than {tallestStep}, "
            + "wherever up a face the level stands");
        return true;
    }

    /// <summary>Fallen logs yield wood, ore yields its metal, and the rest yield nothing.</summary>
    static bool ResourceSpotsYieldTheirMaterial()
    {
        // Both fallen-log kinds give wood, the two ores give their own ores, and bark, flax, plank
        // and spent ore give nothing.
        return ResourceSpots.Yield(BlockType.LogFallen) == ForgeMaterial.Wood
            && ResourceSpots.Yield(BlockType.LogFallenMossy) == ForgeMaterial.Wood
            && ResourceSpots.Yield(BlockType.BarkOak) == null
            && ResourceSpots.Yield(BlockType.Flax) == null
            && ResourceSpots.Yield(BlockType.Plank) == null
            && ResourceSpots.Yield(BlockType.OreCopper) == ForgeMaterial.CopperOre
            && ResourceSpots.Yield(BlockType.OreIron) == ForgeMaterial.IronOre
            && ResourceSpots.Yield(BlockType.OreSpent) == null;
    }

    /// <summary>Gathering a fallen log takes the whole log for one wood and leaves
    /// the standing tree beside it alone.</summary>
    static bool GatheringTakesTheFallenLog()
    {
        // A standing tree of bark runs up x 6 from y 64 to 71, and beside it a fallen log lies
        // along y 64 from x 7 to FlaxBlockSize, mossy on even x.
        Diggings world = new();
        Player player = new() { Position = new Vector3(0f, 64f, 0f) };
        ResourceKeeper keeper = new(world);
        for (int y = 64; y < 72; y++)
            world.SetBlock(6, y, 0, BlockType.BarkOak);
        for (int x = 7; x <= FlaxBlockSize; x++)
            world.SetBlock(x, 64, 0, x % 2 == 0 ? BlockType.LogFallenMossy : BlockType.LogFallen);

        // Gathers from x 14.5 looking toward -X, down the log; the call must report success.
        if (!keeper.Gather(player, new Vector3(14.5f, 64.5f, 0.5f), -Vector3.UnitX))
            return false;
        // Every cell of the log must be air afterwards, whatever its length.
        for (int x = 7; x <= FlaxBlockSize; x++)
            if (world.GetBlock(x, 64, 0) != BlockType.Air)
                return false;
        // The whole log gives exactly one wood.
        if (player.MaterialCount(ForgeMaterial.Wood) != 1)
            return false;
        // The bark column next to the log's end must be untouched.
        for (int y = 64; y < 72; y++)
            if (world.GetBlock(6, y, 0) != BlockType.BarkOak)
                return false;
        return true;
    }
}
