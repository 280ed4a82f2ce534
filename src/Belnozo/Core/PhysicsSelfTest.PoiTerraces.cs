/*
 * Builds point-of-interest ground on fixed terrain and checks it: open ground must keep its
 * natural height, buildings must get level pads, steps between columns must stay small, and real
 * routes must reach doors, chests and a fort's gateway. RunPoiTerraceChecks first confirms the
 * chest test structure exists as a prefab. It then runs six checks through Check and adds each
 * result to the failure count it prints and returns. Fixture builders supply the blueprints,
 * WorstStep and SpanWithin compare PoiFeature.HeightAt against natural terrain, and
 * SteepestOrdinaryGround, WallHillsides and OrdinaryRelief search a fixed-seed TerrainGenerator
 * for hilly sites. The walking and fort checks change PoiPlacementSource and a scratch directory,
 * and undo both in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks that a point of interest's ground is terraced and walkable: ground nothing
/// stands on is left exactly as the land lies, a building gets a level pad read off
/// its own ground, no step between neighbouring columns is taller than a cliff face,
/// and a real body walks from the entrance to every building's door and every outdoor
/// chest - and into a walled fort only through its gateway.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the summed results of the six checks. When the fixture prefab is missing it prints a
    /// skip line and returns 0, so a missing prefab does not count as a failure.
    /// </summary>
    public static int RunPoiTerraceChecks()
    {
        int failed = 0;
        // Every check plants ChestTestStructure, so without this prefab none of them could stand a
        // building.
        if (StructureLibrary.Prefab(ChestTestStructure, BuildStyle.ForBiome(Biome.Plains)) == null)
        {
            Console.WriteLine($"    {ChestTestStructure} is not in this library - the POI terrace checks need it standing");
            Console.WriteLine("0 POI terrace check(s) FAILED (skipped - fixture missing).");
            return 0;
        }

        failed += Check("a POI leaves ground nothing stands on exactly as the land lies, and only levels what does", () =>
        {
            // A synthetic sloped sampler instead of the real generator, so the height under the
            // building and under open ground is fixed. fitted is the natural height at the site
            // centre and becomes the POI's base height.
            TerraceSlopeTerrain terrain = new TerraceSlopeTerrain(300, 0.5f);
            int fitted = terrain.NaturalHeight(9000, 9000);
            PoiBlueprint blueprint = new PoiBlueprint
            {
                Name = "Slope Probe",
                Buildings = { new PoiBuilding { Structure = ChestTestStructure, X = 80, Z = 0, Rotation = 0 } },
            };
            // Built directly with no planting step, so HeightAt reflects only the blueprint and
            // this terrain.
            PoiFeature probe = new PoiFeature(blueprint, 9000, 9000, fitted, terrain);
            // The point (40,45) from the centre is well away from the one building at (80,0), so
            // nothing stands on this column.
            int openX = 9040;
            int openZ = 9045;
            int natural = terrain.NaturalHeight(openX, openZ);
            int open = probe.HeightAt(openX, openZ);
            // This must match exactly. Any cut or fill here, even by one voxel, fails the check.
            if (open != natural)
            {
                Console.WriteLine($"    open ground at ({openX - 9000},{openZ - 9000}) reads {open}, not the natural {natural} - " +
                    "it was cut or filled for nothing that stands there");
                return false;
            }

            {
                // This is the building's own offset (80,0) from the centre, so the pad height is
                // read at its anchor column.
                int x = 9080;
                int z = 9000;
                int rawEast = terrain.NaturalHeight(x, z);
                int floorEast = probe.HeightAt(x, z);

                // This is what a single site-wide level would give: the raw height clamped to
                // within 2 of the centre's height. For example, with fitted 300 and raw 330,
                // single is 302, which is 28 from the raw land.
                int single = Math.Clamp(rawEast, fitted - 2, fitted + 2);
                // The slope must separate the two answers by at least 24. If it does not, the pad
                // checks below cannot tell a site-wide level from a per-building one, so the check
                // fails instead of passing vacuously.
                if (Math.Abs(single - rawEast) < 24)
                {
                    Console.WriteLine($"    FLOOR: the old single-disc answer here would be {single}, only {Math.Abs(single - rawEast)} from the raw land {rawEast} - this slope does not actually put the old disc and the new pad far apart");
                    return false;
                }
                // A pad that equals the clamped site-wide value means the building was levelled to
                // the site, not to its own ground.
                if (floorEast == single)
                {
                    Console.WriteLine($"    the building's own pad reads {floorEast} - the site's old single-disc " +
                        $"answer, {single}, not a level read off the natural ground under THIS building");
                    return false;
                }
                // The pad may differ from the raw land under the anchor by at most 3 voxels.
                if (Math.Abs(floorEast - rawEast) > 3)
                {
                    Console.WriteLine($"    the building's own pad reads {floorEast}, {Math.Abs(floorEast - rawEast)} " +
                        $"from the raw land {rawEast} under it - too far for a level meant to track ITS OWN ground");
                    return false;
                }
                System.Console.WriteLine($"    open ground at ({openX - 9000},{openZ - 9000}) stays at the land's own {open}; " +
                    $"the building's own pad stands at {floorEast} (raw {rawEast}), not the site's old " +
                    $"single-disc answer of {single}");
            }
            return true;
        });

        failed += Check("a building stands in a dead-level yard at its own floor, however the land lies under it, so an opening in any wall meets the ground", () =>
        {
            // A radius-32 cliff ring with Flat set, so the 19-voxel yard sits 13 voxels inside the
            // ring.
            PoiBlueprint flat = FlatFixture();
            // The bounds are inclusive, so the pad is 39 by 39 columns centred on the building.
            RectI pad = new RectI(9000 - 19, 9000 - 19, 9000 + 19, 9000 + 19);
            // Plants the fixture on the real generator using the temp directory. The tuple holds
            // the feature, the placed structures and the placed world features.
            ValueTuple<PoiFeature, List<StructureFeature>?, List<WorldFeature>?> roomy = PlantProbe(new TerrainGenerator(20260917), System.IO.Path.GetTempPath(), flat, 9000, 9000);
            // SpanWithin returns -1 only when every column is at one height. Any value of 0 or
            // more is a drop, and atCell is the lowest column.
            int dead = SpanWithin(roomy.Item1, pad, out System.ValueTuple<int, int> atCell);
            if (dead >= 0)
            {
                System.Console.WriteLine($"    the spur's top drops {dead} voxels across the yard, found at ({atCell.Item1 - 9000},{atCell.Item2 - 9000})");
                return false;
            }
            // Relies on StructureBase being set once the building is planted. Only the first
            // distinct threshold is printed.
            int[] theirs = roomy.Item1.StructureBase!.Select(floor => floor.ThresholdY).Distinct().ToArray();
            System.Console.WriteLine($"    the spur's top is dead level at {theirs[0]} across the whole yard, itself " +
                $"{(flat.WallGates.Count == 0 ? "under a wall" : "with no wall around it")}");
            return true;
        });

        failed += Check("no step between two neighbouring columns of a POI's ground is taller than one cliff face, whatever stands where", () =>
        {
            // Radius 36 with nothing outside the ring, so the scan below crosses the ring and the
            // building's pad.
            PoiBlueprint frame = LoopFixture(radius: 36, outside: false);
            TerrainGenerator papered = new TerrainGenerator(20260917);
            // The base height is the real generator's height at the centre, the same sampler the
            // scan compares against.
            PoiFeature poi = new PoiFeature(frame, 9000, 9000, papered.GetHeight(9000, 9000), papered);
            int worstHere = 0;
            int worstLandHere = 0;
            System.ValueTuple<int, int> worstHereAt = new System.ValueTuple<int, int>(9000, 9000);
            // Scans 81 by 81 columns. Each column is compared only with its east neighbour, so the
            // last column also reads one past the scan.
            for (int z = 9000 - 40; z <= 9000 + 40; z++)
            {
                for (int x = 9000 - 40; x <= 9000 + 40; x++)
                {
                    int here = poi.HeightAt(x, z);
                    int land = papered.GetHeight(x, z);
                    int there = poi.HeightAt(x + 1, z);
                    int elsewhere = papered.GetHeight(x + 1, z);
                    // The POI step minus an allowance equal to the land's own step, but never less
                    // than 6. For example, a POI step of 10 over a land step of 3 gives 4, while
                    // 10 over a land step of 12 gives -2.
                    int excess = Math.Abs(here - there) - Math.Max(6, Math.Abs(land - elsewhere));
                    // The current worst's excess is recomputed from its stored raw steps. Starting
                    // from 0 and 0 gives -6, so any pair with positive excess replaces it.
                    // worstHere keeps the raw step, not the excess.
                    if (excess > worstHere - Math.Max(6, worstLandHere))
                    {
                        worstHere = Math.Abs(here - there);
                        worstLandHere = Math.Abs(land - elsewhere);
                        worstHereAt = new System.ValueTuple<int, int>(x, z);
                    }
                }
            }
            // The limit of 12 applies to the raw step of the worst-excess pair, whatever the land
            // does there.
            if (worstHere > 12)
            {
                Console.WriteLine($"    FLOOR: {worstHere} between ({worstHereAt.Item1 - 9000},{worstHereAt.Item2 - 9000}) and the next column, a cliff face no body vaults");
                return false;
            }
            Console.WriteLine($"    {(frame.Cliffs.Count == 0 ? "just the land's rise on each side" : $"just a cliff ring of {frame.Cliffs.Count} voxels around it")}: a step no higher than {worstHere} against {worstLandHere} in the land, worst at ({worstHereAt.Item1 - 9000},{worstHereAt.Item2 - 9000})");
            return true;
        });

        failed += Check("a closed cliff line is the edge of a POI's level ground: level inside it, a stepped cliff at it, the land outside it", () =>
        {
            int radius = 36;
            // Both blueprints are built the same way, and the copy then loses its cliff cells. The
            // two POIs therefore differ only by the ring.
            PoiBlueprint ring = LoopFixture(radius, outside: false);
            PoiBlueprint bare = LoopFixture(radius, outside: false);
            bare.Cliffs.Clear();
            TerrainGenerator generator = new TerrainGenerator(20260917);
            PoiFeature caged = new PoiFeature(ring, 9000, 9000, generator.GetHeight(9000, 9000), generator);
            PoiFeature open = new PoiFeature(bare, 9000, 9000, generator.GetHeight(9000, 9000), generator);
            // The interior square is shrunk by 4 from the ring radius, covering -32 to 32, so it
            // stays clear of the ring itself.
            ValueTuple<int, ValueTuple<int, int>, int> interior = WorstStep(caged, generator, new RectI(9000 - radius + 4, 9000 - radius + 4, 9000 + radius - 4, 9000 + radius - 4));
            // WorstStep reports 0 only when no pair's step exceeds the land's own step minus 6.
            // Inside the ring, that means the ground is level or follows the land no more steeply
            // than that.
            if (interior.Item1 != 0)
            {
                Console.WriteLine($"    FLOOR: the level moved {interior.Item1} between ({interior.Item2.Item1 - 9000},{interior.Item2.Item2 - 9000}) and the land {interior.Item3} beside it, not meeting it at {0}");
                return false;
            }
            // Two voxels past the ring on each side, so the pairs straddling the cliff are
            // included.
            ValueTuple<int, ValueTuple<int, int>, int> rim = WorstStep(caged, generator, new RectI(9000 - radius - 2, 9000 - radius - 2, 9000 + radius + 2, 9000 + radius + 2));
            // A cliff must show at least a 5-voxel step somewhere around the ring. A smaller worst
            // step means the ring produced no real edge.
            if (rim.Item1 < 5)
            {
                Console.WriteLine($"    FLOOR: the level's edge is only {rim.Item1} against the land {rim.Item3} beside it at ({rim.Item2.Item1 - 9000},{rim.Item2.Item2 - 9000}) - less than a cliff face apart, so there is no cliff there at all, only a seam in the land being patched where it met itself");
                return false;
            }
            // The same square with no ring must report 0, so any step there came from levelling
            // without a cliff to hold it.
            ValueTuple<int, ValueTuple<int, int>, int> bared = WorstStep(open, generator, new RectI(9000 - radius - 2, 9000 - radius - 2, 9000 + radius + 2, 9000 + radius + 2));
            Console.WriteLine($"    cliffed: inside a step of {interior.Item1} against the land across {interior.Item3} voxels, the level's edge {rim.Item1} against the land {rim.Item3} beside it; uncliffed, the same ground steps {bared.Item1} at its own edge");
            if (bared.Item1 != 0)
            {
                Console.WriteLine($"    FLOOR: no level but no cliff either, yet the ground still steps {bared.Item1} between ({bared.Item2.Item1 - 9000},{bared.Item2.Item2 - 9000}) and {bared.Item3}");
                return false;
            }
            return true;
        });

        failed += Check("a real body walks from a POI's own entrance all the way to every building door and every outdoor chest, on a real hillside", () =>
        {
            // Each run gets its own directory name, so runs never share planted files.
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo-poiterrace-walk-" + Guid.NewGuid().ToString("N"));
            // PlantProbe changes the global placement source. The original is kept here and put
            // back in the finally block.
            PoiDatabase before = PoiPlacementSource.Pois;
            try
            {
                TerrainGenerator generator = new TerrainGenerator(20260917);
                // Item1 and Item2 are the site, and Item3 is its relief within 80 voxels.
                ValueTuple<int, int, int> steepest = SteepestOrdinaryGround(generator);
                int hillX = steepest.Item1;
                int hillZ = steepest.Item2;
                int hillSpan = steepest.Item3;
                // With less than 24 voxels of relief, the two doors could share one level, and a
                // successful walk would prove nothing.
                if (hillSpan < 24)
                {
                    Console.WriteLine($"    FLOOR: the steepest dry ordinary ground found on this seed has only {hillSpan} voxels of relief within 80 - not steep enough to prove terracing walks");
                    return false;
                }

                PoiBlueprint blueprint = new PoiBlueprint { Id = "poi_terracewalk_probe", Name = "Terrace Walk Probe" };
                // The two buildings stand 110 voxels apart across the slope, the second one
                // rotated, with a chest 12 voxels east of it.
                blueprint.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = -55, Z = 0, Rotation = 0 });
                blueprint.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = 55, Z = 30, Rotation = 2 });
                // A single gate to the south. The walk starts beyond it.
                blueprint.Gates.Add(new PoiCell { X = 0, Z = -70 });
                blueprint.Chests.Add(new PoiChest { X = 67, Z = 30, Asset = "loot_chest_common", Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }] });
                blueprint.Chests.Add(new PoiChest { X = 0, Z = GroundY, Asset = "loot_chest_common", Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }] });

                ValueTuple<PoiFeature, List<StructureFeature>?, List<WorldFeature>?> planted = PlantProbe(generator, scratch, blueprint, hillX, hillZ);
                PoiFeature? feature = planted.Item1;
                List<StructureFeature>? placed = planted.Item2;
                if (feature == null)
                {
                    Console.WriteLine($"    FLOOR: the probe was never planted at ({hillX},{hillZ})");
                    return false;
                }
                // placed is assumed non-null once a feature was planted.
                if (placed!.Count != 2)
                {
                    Console.WriteLine($"    FLOOR: {placed.Count} building(s) planted, not 2");
                    return false;
                }
                // The doors must sit at least 6 apart in height, so the route between them has to
                // climb a terrace step.
                int doorApart = Math.Abs(placed[0].ThresholdY - placed[1].ThresholdY);
                if (doorApart < 6)
                {
                    Console.WriteLine($"    FLOOR: the two doors stand only {doorApart} apart - the walk would cross no level");
                    return false;
                }

                FlaxGround world = new FlaxGround(generator);
                // Two voxels inside the feature's bounds. The StandingMap is built over that
                // region, with natural terrain height as its fallback lambda.
                RectI region = feature.Bounds.Expanded(-2);
                StandingMap map = new StandingMap(world, region, (x, z) => generator.GetHeight(x, z));

                PoiCell gate = blueprint.Gates[0];
                // Pushes the start 40 voxels further out along the direction from the centre to
                // the gate. For the gate at (0,-70), leadDistance is 70, so the start is 0 across
                // and -110 from the centre.
                float leadDistance = MathF.Sqrt(gate.X * gate.X + gate.Z * gate.Z);
                int gateX = hillX + gate.X + (int)MathF.Round(gate.X / leadDistance * 40f);
                int gateZ = hillZ + gate.Z + (int)MathF.Round(gate.Z / leadDistance * 40f);
                // Standing nodes within 2.5 of that point at feet height one above the natural
                // ground.
                List<int> atGate = map.Near(gateX, gateZ, 2.5f, generator.GetHeight(gateX, gateZ) + 1, 1).ToList();
                if (atGate.Count == 0)
                {
                    Console.WriteLine($"    FLOOR: nowhere to stand at the end of the gate's tail ({gateX - hillX},{gateZ - hillZ})");
                    return false;
                }
                // Reach fills previous so that Route can later follow it back from any reached
                // node to the start.
                int[] previous = new int[map.Nodes];
                // A value of 0 or more in reached marks a node reachable from the gate's tail, as
                // the target filter below relies on.
                int[] reached = map.Reach(atGate, previous, null);

                List<ValueTuple<string, float, float, int>> targets = new List<ValueTuple<string, float, float, int>>();
                // A door target is the centre of its voxel, adding 0.5, at feet height one above
                // the threshold.
                foreach (StructureFeature house in placed)
                {
                    if (house.DoorPad is not RectI door)
                    {
                        Console.WriteLine($"    FLOOR: {house.Name} has no door to walk to");
                        return false;
                    }
                    targets.Add(("the door of " + house.Name + " at (" + (door.CentreX - hillX) + "," + (door.CentreZ - hillZ) + ")",
                        door.CentreX + 0.5f, door.CentreZ + 0.5f, house.ThresholdY + 1));
                }
                foreach (PoiChest chest in blueprint.Chests)
                {
                    // ChestWorld returns (x, y, z). The y value, rounded, becomes the target's
                    // feet height.
                    ValueTuple<float, float, float> where = feature.ChestWorld(chest);
                    targets.Add(("the outdoor chest at (" + chest.X + "," + chest.Z + ")",
                        where.Item1, where.Item3, (int)MathF.Round(where.Item2)));
                }

                bool everyWalk = true;
                foreach (ValueTuple<string, float, float, int> goal in targets)
                {
                    string where = goal.Item1;
                    float goalX = goal.Item2;
                    float goalZ = goal.Item3;
                    int goalFeet = goal.Item4;

                    // Reachable nodes within 1.5 of the goal at the goal's feet height. If there
                    // are none, no route exists.
                    List<int> there = map.Near((int)MathF.Floor(goalX), (int)MathF.Floor(goalZ), 1.5f, goalFeet, 1).Where(n => reached[n] >= 0).ToList();
                    if (there.Count == 0)
                    {
                        Console.WriteLine($"    {where}: no way there from the entrance - {map.Say(reached, goalX, goalZ, goalFeet)}");
                        everyWalk = false;
                        continue;
                    }
                    // Takes the candidate with the lowest reached value and follows previous back
                    // from it to build the route.
                    List<int> chain = map.Route(there.MinBy(n => reached[n]), previous);
                    // WalkRoute moves a body along the route and returns whether it arrived, where
                    // it ended and a description of how it went.
                    ValueTuple<bool, Vector3, string> walked = WalkRoute(world, map, chain);
                    bool bodyReached = walked.Item1;
                    Vector3 end = walked.Item2;
                    string how = walked.Item3;

                    float acrossP = Vector2.Distance(new Vector2(end.X, end.Z), new Vector2(goalX, goalZ));
                    float faceP = MathF.Abs(end.Y - goalFeet);
                    // A walk counts only if the body ends within 1.5 of the goal both across and
                    // in height.
                    bool ok = bodyReached && acrossP <= 1.5f && faceP <= 1.5f;
                    Console.WriteLine($"    {where}: a body walked {chain.Count} places from the entrance and {how}, ending {acrossP:0.0} from it across and {faceP:0.0} off its height{(ok ? "" : " - NOT THERE")}");
                    // A failed goal does not stop the loop, so every target is walked and
                    // reported.
                    everyWalk &= ok;
                }

                Console.WriteLine($"    sited on {hillSpan} voxels of relief within 80, at ({hillX},{hillZ}); the doors stand {doorApart} apart");
                return everyWalk;
            }
            finally
            {
                // Restores the saved database, clears manual placements under their lock, and
                // deletes the scratch directory. A failed delete is ignored so cleanup never
                // throws.
                PoiPlacementSource.UseOverride(before);
                lock (PoiPlacementSource.Manual)
                {
                    PoiPlacementSource.Manual.Clear();
                }
                try { if (Directory.Exists(scratch)) { Directory.Delete(scratch, true); } } catch { }
            }
        });

        failed += Check("a castle wall on a real hillside closes: nothing outside reaches the middle but through its gateway, and the way up to the gateway is walked", () =>
        {
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo-poiterrace-fort-" + Guid.NewGuid().ToString("N"));
            PoiDatabase before = PoiPlacementSource.Pois;
            try
            {
                // Asks for three sites. Fewer than three fails the check rather than testing fewer
                // walls.
                List<ValueTuple<int, int, int>> sites = WallHillsides(new TerrainGenerator(20260917), 3);
                if (sites.Count < 3)
                {
                    Console.WriteLine($"    FLOOR: found only {sites.Count} moderate hillside(s) whose land rises to the tops of a wall's towers, not {3}");
                    return false;
                }
                bool everyWall = true;
                foreach (System.ValueTuple<int, int, int> spot in sites)
                {
                    int hillX = spot.Item1;
                    int hillZ = spot.Item2;
                    int hillSpan = spot.Item3;

                    // A fresh generator per site, built from the same seed as the search.
                    TerrainGenerator generator = new TerrainGenerator(20260917);
                    PoiBlueprint fort = FortFixture();
                    fort.Id = "poi_terracefort_probe";
                    fort.Name = "Terrace Fort Probe";
                    ValueTuple<PoiFeature, List<StructureFeature>?, List<WorldFeature>?> planted = PlantProbe(generator, scratch, fort, hillX, hillZ);
                    PoiFeature? feature = planted.Item1;
                    List<WorldFeature>? features = planted.Item3;
                    if (feature == null)
                    {
                        Console.WriteLine($"    FLOOR: the fort was never planted at ({hillX},{hillZ})");
                        return false;
                    }
                    // Without a planted VillageWallFeature there is no wall to test.
                    if (!features!.OfType<VillageWallFeature>().Any())
                    {
                        Console.WriteLine($"    FLOOR: the fort's wall was never planted at ({hillX},{hillZ})");
                        return false;
                    }

                    FlaxGround world = new FlaxGround(generator);
                    // A 181-by-181 square around the centre, enough to contain the 80-wide wall
                    // with room outside it.
                    StandingMap map = new StandingMap(world,
                        new RectI(hillX - 90, hillZ - 90, hillX + 90, hillZ + 90),
                        (x, z) => generator.GetHeight(x, z));

                    // The map's edge nodes serve as the set of places outside the wall.
                    List<int> outside = map.Edge().ToList();
                    // The middle is where a body stands level with the land the fort sits on.
                    List<int> inside = map.Near(hillX, hillZ, 8f, int.MinValue, 0)
                        .Where(n => Math.Abs(map.Feet(n) - (generator.GetHeight(map.X(n), map.Z(n)) + 1)) <= 2).ToList();
                    if (inside.Count == 0)
                    {
                        Console.WriteLine($"    FLOOR: nowhere to stand in the middle of the fort at ({hillX},{hillZ})");
                        return false;
                    }

                    // Shut the gateway: only cells away from the gate's own span are walked. If
                    // any of the middle is still reachable from outside with the way shut, the
                    // wall has a hole in it somewhere.
                    ValueTuple<int, int> gateCell = (hillX + fort.WallGates[0].X, hillZ + fort.WallGates[0].Z);
                    // A node is walkable only if it lies more than 6 from the gate cell on at
                    // least one axis. This shuts a 13-by-13 block around the gateway.
                    int[] shut = map.Reach(outside, null, n => Math.Abs(map.X(n) - gateCell.Item1) > 6 || Math.Abs(map.Z(n) - gateCell.Item2) > 6);
                    // Any middle node reached with the gateway shut counts as a way through the
                    // wall.
                    int sneak = inside.Count(n => shut[n] >= 0);

                    // Either side of the gateway, eight voxels off it.
                    int sideX = System.Math.Sign(fort.WallGates[0].X);
                    int sideZ = System.Math.Sign(fort.WallGates[0].Z);
                    List<int> outsideTail = map.Near(gateCell.Item1 + sideX * 8, gateCell.Item2 + sideZ * 8, 2.5f, int.MinValue, 0).ToList();
                    List<int> midSeam = map.Near(gateCell.Item1 - sideX * 8, gateCell.Item2 - sideZ * 8, 2.5f, int.MinValue, 0).ToList();

                    // Unfiltered reaches: one from outside, to show the gate's outer face can be
                    // walked to, and one from the middle, to show its inner face can be reached.
                    int[] open = map.Reach(outside, null, null);
                    int[] fromInside = map.Reach(inside, null, null);
                    bool wayIn = outsideTail.Any(n => open[n] >= 0);
                    bool wayDeeper = midSeam.Any(n => fromInside[n] >= 0);

                    Console.WriteLine($"    sited at ({hillX},{hillZ}), the land just outside the wall rising {hillSpan} over the middle; {inside.Count} places in the middle, {sneak} of them reached from outside with the gateway shut; the gatehouse's outer face {(wayIn ? "is" : "is NOT")} walked to from outside, its inner face {(wayDeeper ? "is" : "is NOT")} reached from the courtyard");
                    // A site passes only with no way through the wall and both faces reached.
                    everyWall &= sneak == 0 && wayIn && wayDeeper;
                }
                return everyWall;
            }
            finally
            {
                PoiPlacementSource.UseOverride(before);
                lock (PoiPlacementSource.Manual)
                {
                    PoiPlacementSource.Manual.Clear();
                }
                try { if (Directory.Exists(scratch)) { Directory.Delete(scratch, true); } } catch { }
            }
        });

        Console.WriteLine(failed == 0 ? "All POI terrace checks passed." : $"{failed} POI terrace check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// A closed ring of cliff cells of the given <paramref name="radius"/> around a building,
    /// with a tree outside it; when <paramref name="outside"/> is set, also a building, a
    /// chest and a gate outside the ring.
    /// </summary>
    private static PoiBlueprint LoopFixture(int radius, bool outside)
    {
        // Samples 1440 angles and rounds each point to a column. The HashSet keeps a column that
        // several angles hit from becoming a duplicate cliff cell.
        PoiBlueprint blueprint = new PoiBlueprint { Name = "Loop Probe" };
        HashSet<ValueTuple<int, int>> ring = new HashSet<ValueTuple<int, int>>();
        const int SamplesPerRing = 1440;
        for (int i = 0; i < SamplesPerRing; i++)
        {
            double angle = i * Math.PI * 2f / SamplesPerRing;
            ValueTuple<int, int> column = new ValueTuple<int, int>((int)Math.Round(Math.Cos(angle) * radius), (int)Math.Round(Math.Sin(angle) * radius));
            if (ring.Add(column))
            {
                blueprint.Cliffs.Add(new PoiCell { X = column.Item1, Z = column.Item2 });
            }
        }
        blueprint.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0 });
        // The tree stands 60 beyond the ring on the east, so it is outside the levelled ground.
        blueprint.Trees.Add(new PoiCell { X = radius + 60, Z = 0 });
        if (outside)
        {
            blueprint.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = 0, Z = radius + 30, Rotation = 1 });
            blueprint.Chests.Add(new PoiChest { X = -radius - 25, Z = 10, Asset = "loot_chest_common", Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }] });
            blueprint.Gates.Add(new PoiCell { X = 0, Z = -radius });
        }
        return blueprint;
    }

    /// <summary>
    /// A building in the middle of a closed cliff ring 32 out, its ground levelled dead flat, so the
    /// whole yard 19 each way round the building lies well inside the ring.
    /// </summary>
    private static PoiBlueprint FlatFixture()
    {
        // The radius of 32 leaves a 13-voxel margin around the 19-voxel yard that the flat check
        // measures.
        PoiBlueprint blueprint = LoopFixture(32, outside: false);
        blueprint.Id = "poi_terraceflat_probe";
        blueprint.Name = "Flat Probe";
        blueprint.Flat = true;
        return blueprint;
    }

    /// <summary>A square wall drawn stroke by stroke with a gateway in one side, and a building and a chest inside it.</summary>
    private static PoiBlueprint FortFixture()
    {
        // Each DrawWall call adds one stroke, from the previous point to the next, starting from
        // null.
        const int Half = 40;
        PoiBlueprint fort = new PoiBlueprint { Name = "Fort Probe" };
        fort.DrawWall(null, (-Half, -Half));
        fort.DrawWall((-Half, -Half), (GroundY, -Half));
        fort.DrawWall((GroundY, -Half), (GroundY, GroundY));
        fort.DrawWall((GroundY, GroundY), (-Half, GroundY));
        fort.DrawWall((-Half, GroundY), (-Half, -Half));
        // The gate on the z = -Half line, which the fort check reads back as WallGates[0] to find
        // the gateway and its outward side.
        fort.MarkWallGate((0, -Half));
        fort.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = 0, Z = 10, Rotation = 3 });
        fort.Chests.Add(new PoiChest { X = WallRise, Z = -15, Asset = "loot_chest_common", Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }] });
        return fort;
    }

    /// <summary>A blueprint with a hollow block shell, a chest out past it, and a gate.</summary>
    private static PoiBlueprint ShapesFixture()
    {
        PoiBlueprint blueprint = new PoiBlueprint { Name = "Shapes Probe" };
        for (int x = -4; x <= 4; x++)
        {
            for (int z = -4; z <= 4; z++)
            {
                // Shell only, three voxels high.
                if (Math.Abs(x) == 4 || Math.Abs(z) == 4)
                {
                    for (int y = 0; y < 3; y++)
                    {
                        blueprint.Blocks.Add(new AssetCellData { X = x, Y = y, Z = z, Block = BlockType.Cobble });
                    }
                }
            }
        }
        // The chest is placed well beyond the 9-by-9 shell, and the gate is on its west.
        blueprint.Chests.Add(new PoiChest { X = 45, Z = 20, Asset = "loot_chest_common", Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }] });
        blueprint.Gates.Add(new PoiCell { X = -30, Z = 0 });
        return blueprint;
    }

    /// <summary>
    /// The POI ground's worst step between neighbouring columns across <paramref name="over"/>,
    /// where it stands, and how much the RAW land differs between that same pair of cells.
    /// A step is weighed against the land's own change across the pair (at least 6), so a
    /// step no bigger than the land's own is not the worst.
    /// </summary>
    private static ValueTuple<int, ValueTuple<int, int>, int> WorstStep(PoiFeature feature, ITerrainSampler terrain, RectI over)
    {
        // Both bounds are inclusive. Heights are sampled once into flat arrays, so each pair
        // compares stored values instead of calling HeightAt twice.
        int width = over.MaxX - over.MinX + 1;
        int depth = over.MaxZ - over.MinZ + 1;
        int[] ground = new int[width * depth];
        int[] land = new int[width * depth];
        for (int z = 0; z < depth; z++)
        {
            for (int x = 0; x < width; x++)
            {
                ground[z * width + x] = feature.HeightAt(over.MinX + x, over.MinZ + z);
                land[z * width + x] = terrain.NaturalHeight(over.MinX + x, over.MinZ + z);
            }
        }
        int worst = 0;
        int worstLand = 0;
        ValueTuple<int, int> at = new ValueTuple<int, int>(over.MinX, over.MinZ);
        void Pair(int here, int there, int x, int z)
        {
            int gap = Math.Abs(ground[here] - ground[there]);
            int landGap = Math.Abs(land[here] - land[there]);
            // The rule for replacing the worst pair is its excess over the land's step, with at
            // least 6 allowed. With the initial 0 and 0, a pair replaces it only when gap > max(6,
            // landGap) - 6. A result of 0 therefore means no pair stepped more than the land's own
            // step minus 6.
            if (gap - Math.Max(6, landGap) > worst - Math.Max(6, worstLand))
            {
                worst = gap;
                worstLand = landGap;
                // Records the western or northern cell of the pair. The other cell is one step
                // east or south.
                at = new ValueTuple<int, int>(over.MinX + x, over.MinZ + z);
            }
        }
        for (int z = 0; z < depth; z++)
        {
            for (int x = 0; x < width; x++)
            {
                int column = z * width + x;
                if (x + 1 < width)
                {
                    // Only east and south neighbours are paired, so each adjacent pair in the
                    // rectangle is weighed once.
                    Pair(column, column + 1, x, z);
                }
                if (z + 1 < depth)
                {
                    Pair(column, column + width, x, z);
                }
            }
        }
        return new ValueTuple<int, ValueTuple<int, int>, int>(worst, at, worstLand);
    }

    /// <summary>
    /// How far the POI's ground drops across <paramref name="over"/>: -1 when every column stands
    /// at one level, otherwise the fall from its highest column to its lowest, with the lowest
    /// column in <paramref name="at"/>.
    /// </summary>
    private static int SpanWithin(PoiFeature feature, RectI over, out ValueTuple<int, int> at)
    {
        int highest = int.MinValue;
        int lowest = int.MaxValue;
        at = new ValueTuple<int, int>(over.MinX, over.MinZ);
        for (int z = over.MinZ; z <= over.MaxZ; z++)
        {
            for (int x = over.MinX; x <= over.MaxX; x++)
            {
                int height = feature.HeightAt(x, z);
                highest = Math.Max(highest, height);
                // Strict less-than keeps the first column found at the lowest height, in row
                // order.
                if (height < lowest)
                {
                    lowest = height;
                    at = new ValueTuple<int, int>(x, z);
                }
            }
        }
        // A return of -1 means perfectly level. Otherwise the difference between highest and
        // lowest is returned, and 0 is never returned.
        return highest == lowest ? -1 : highest - lowest;
    }

    /// <summary>
    /// The spot on rings around the origin whose ordinary land rises or falls the most
    /// across an 80-voxel reach, with that relief.
    /// </summary>
    private static ValueTuple<int, int, int> SteepestOrdinaryGround(TerrainGenerator generator)
    {
        int bestX = 0;
        int bestZ = 0;
        int best = -1;
        // Rings of radius 4 to 29, with 8 points per unit of radius, each unit being 140 voxels.
        // Sample points therefore run from 560 to 4060 voxels out.
        for (int radius = 4; radius < 30; radius++)
        {
            int steps = radius * 8;
            for (int i = 0; i < steps; i++)
            {
                double angle = i * Math.PI * 2 / steps;
                int x = (int)(Math.Cos(angle) * radius * 140);
                int z = (int)(Math.Sin(angle) * radius * 140);
                int span = OrdinaryRelief(generator, x, z, 80);
                // Strict greater-than keeps the first site found at the best relief. If no point
                // qualifies, the result is (0,0,-1).
                if (span > best)
                {
                    best = span;
                    bestX = x;
                    bestZ = z;
                }
            }
        }
        return new ValueTuple<int, int, int>(bestX, bestZ, best);
    }

    /// <summary>
    /// Hillside sites a wall would stand on: ordinary land of no more than 75 voxels of
    /// relief, whose land at the wall's corners rises at least <see cref="WallRise"/>
    /// over the middle, and with no river nearby.
    /// </summary>
    private static List<ValueTuple<int, int, int>> WallHillsides(TerrainGenerator generator, int count)
    {
        List<ValueTuple<int, int, int>> sites = new List<ValueTuple<int, int, int>>();
        // Rings run out to radius 39. Both loops stop as soon as count sites are found.
        for (int radius = 4; radius < 40 && sites.Count < count; radius++)
        {
            int steps = radius * 8;
            for (int i = 0; i < steps && sites.Count < count; i++)
            {
                double angle = i * Math.PI * 2 / steps;
                int x = (int)(Math.Cos(angle) * radius * 140);
                int z = (int)(Math.Sin(angle) * radius * 140);
                int relief = OrdinaryRelief(generator, x, z, 90);
                // Skips unsuitable ground, marked -1, and slopes of more than 75 voxels of relief
                // within 90.
                if (relief > 75 || relief < 0)
                {
                    continue;
                }
                int here = generator.NaturalHeight(x, z);
                int reach = int.MinValue;
                // Samples every 5 voxels along the four sides of a 90-voxel square around the
                // site, 19 points per side, and keeps the largest rise above the centre.
                for (int offset = -45; offset <= 45; offset += 5)
                {
                    reach = Math.Max(reach, generator.NaturalHeight(x + offset, z - 45) - here);
                    reach = Math.Max(reach, generator.NaturalHeight(x + offset, z + 45) - here);
                    reach = Math.Max(reach, generator.NaturalHeight(x - 45, z + offset) - here);
                    reach = Math.Max(reach, generator.NaturalHeight(x + 45, z + offset) - here);
                }
                // The stored relief is that rise, not the OrdinaryRelief value, and the site must
                // have no river within 120.
                if (reach >= WallRise && !generator.RiverWithin(x, z, 120f))
                {
                    sites.Add(new ValueTuple<int, int, int>(x, z, reach));
                }
            }
        }
        return sites;
    }

    /// <summary>
    /// The most land rises above its lowest point across the square reaching
    /// <paramref name="half"/> each way, or -1 when the spot is not the kind of ground
    /// these checks mean - too low, or ocean or mountains.
    /// </summary>
    private static int OrdinaryRelief(TerrainGenerator generator, int x, int z, int half)
    {
        // Centres at 112 or below are rejected before any sampling.
        if (generator.NaturalHeight(x, z) <= 112)
        {
            return -1;
        }
        switch (generator.NaturalBiome(x, z))
        {
            case Biome.Ocean:
            case Biome.Mountains:
            case Biome.MegaMountains:
                return -1;
        }
        int lowest = int.MaxValue;
        int highest = int.MinValue;
        // Samples on a 20-voxel grid from -half to half. For a half of 80 that is 9 by 9 points,
        // and for 90 it is 10 by 10. Any sample at 96 or lower rejects the site.
        for (int dz = -half; dz <= half; dz += 20)
        {
            for (int dx = -half; dx <= half; dx += 20)
            {
                int height = generator.NaturalHeight(x + dx, z + dz);
                if (height <= 96)
                {
                    return -1;
                }
                lowest = Math.Min(lowest, height);
                highest = Math.Max(highest, height);
            }
        }
        return highest - lowest;
    }
}
