/*
 * Self-test checks for village generation and building placement, each returning false at the
 * first failed condition (often after printing an indented message) and true otherwise. Several
 * checks regenerate real villages from TerrainGenerator seeds through AllSites and VillageAt, then
 * compare building heights, thresholds, facings and door land against the generated ground. Others
 * build one HousePrefab into a fresh Chunk, or call ShapeColumn and height queries of
 * StructureFeature, PathFeature, PlazaFeature and VillageGroundFeature over a FakeTerrain of fixed
 * height. The last check carries a BuildingDesign's NPC spot through a blueprint, an export and
 * all four rotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    private sealed partial class VillageChecks
    {
        /// <summary>
        /// Samples the midpoint of each side of the ring one voxel outside every building's
        /// footprint, and fails when the terrain there is more than 5 voxels from the building's
        /// GroundY; points outside the site circle, on a river, or whose natural height is 92 or
        /// less are skipped.
        /// </summary>
        internal bool GroundMeetsBuildings()
        {
            // ThresholdsStayInBand walks the same three seeds, so both checks cover the same
            // villages.
            foreach (int seed in new[] { Seed, 1, 29694 })
            {
                var generator = new TerrainGenerator(seed);
                foreach (var site in AllSites(generator, 7))
                foreach (var building in VillageAt(generator, site).Item2)
                {
                    // Expanding by 1 moves the samples just past the walls, e.g. a footprint with
                    // x from 10 to 20 is sampled at x 9 and 21.
                    var plot = building.Footprint.Expanded(1);
                    // Integer division truncates toward zero, so a plot from 9 to 21 gives 15, and
                    // one from -3 to 0 gives -1.
                    int midX = (plot.MinX + plot.MaxX) / 2, midZ = (plot.MinZ + plot.MaxZ) / 2;

                    foreach (var (x, z) in new[] { (plot.MinX, midZ), (plot.MaxX, midZ), (midX, plot.MinZ), (midX, plot.MaxZ) })
                    {
                        // The squares are taken in long so that large world coordinates cannot
                        // overflow int; e.g. centre (0,0) and radius 20 skip the point (15,15),
                        // since 450 > 400.
                        long dx = x - site.X, dz = z - site.Z;
                        if (dx * dx + dz * dz > (long)site.Radius * site.Radius) continue;
                        if (generator.IsRiver(x, z) || generator.NaturalHeight(x, z) <= 92) continue;

                        int ground = generator.GetHeight(x, z);
                        // E.g. ground 70 against GroundY 66 is 4 off and passes; ground 72 is 6
                        // off and fails.
                        int off = Math.Abs(ground - building.GroundY);
                        if (off > 5)
                        {
                            Console.WriteLine($"    seed {seed}: ground at ({x},{z}) is {ground}, {off} voxels off {building.Name} at {building.GroundY}");
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps one worst span over every village of every seed, built from the spread of the
        /// street buildings' thresholds and each extreme's distance from the site's GroundY. E.g.
        /// thresholds 62 and 64 on GroundY 60 give 2, 4 and 2, so span 4 passes, while a threshold
        /// of 65 gives 5 and fails.
        /// </summary>
        internal bool ThresholdsStayInBand()
        {
            const int band = 4;
            int span = 0;

            foreach (int seed in new[] { Seed, 1, 29694 })
            {
                var generator = new TerrainGenerator(seed);
                foreach (var site in AllSites(generator, 7))
                {
                    var thresholds = VillageAt(generator, site).Item2
                        .Where(b => SettlementSource.IsStreetBuilding(b.Name))
                        .Select(b => b.ThresholdY)
                        .ToList();
                    // Max and Min throw on an empty list, so villages without street buildings are
                    // passed over.
                    if (thresholds.Count == 0) continue;

                    span = Math.Max(span, thresholds.Max() - thresholds.Min());
                    // The spread alone would pass a village whose thresholds all sit together but
                    // far from the site's ground, so both extremes are also held against GroundY.
                    span = Math.Max(span, Math.Abs(thresholds.Max() - site.GroundY));
                    span = Math.Max(span, Math.Abs(site.GroundY - thresholds.Min()));
                }
            }

            if (span > band)
            {
                Console.WriteLine("    a village spans " + span + " voxels, past the " + band + " the band allows");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the first home found at any site searched with GateDip, then counts Air cells
        /// three voxels above its GroundY inside its bounds inset by two; at least 6 open cells
        /// pass.
        /// </summary>
        internal bool HouseInteriorIsOpen()
        {
            var generator = new TerrainGenerator(Seed);
            StructureFeature? house = null;

            foreach (var site in AllSites(generator, GateDip))
            {
                // The cast to ReadOnlySpan lets the span Contains test the name; FirstOrDefault
                // gives null when no home matches, so the search moves on to the next site.
                house = VillageAt(generator, site).Item2
                    .FirstOrDefault(b => ((ReadOnlySpan<string>)SettlementSource.StreetHomes).Contains(b.Name));
                if (house != null) break;
            }

            if (house == null)
            {
                Console.WriteLine("    no village anywhere near the origin has a house in it");
                return false;
            }

            var sampler = new Sampler(generator);
            var bounds = house.Bounds;
            int open = 0;
            // With bounds from 0 to 9 the scan covers 2 to 7, six columns; bounds narrower than
            // five columns leave the loop empty and open at 0, which fails.
            for (int z = bounds.MinZ + 2; z <= bounds.MaxZ - 2; z++)
            for (int x = bounds.MinX + 2; x <= bounds.MaxX - 2; x++)
                if (sampler.At(x, house.GroundY + 3, z) == BlockType.Air) open++;

            return open >= 6;
        }

        /// <summary>
        /// Scans layers from the top down, and on the highest layer holding any roof or frame block
        /// counts the z rows containing one; that layer must have exactly one such row. No roof or
        /// frame block at all returns false.
        /// </summary>
        internal bool RoofHasOneRidge()
        {
            var style = BuildStyle.ForBiome(Biome.Plains);
            var prefab = new HousePrefab(15, 25, 6, style, false, 1);
            var chunk = new Chunk(new ChunkPos(0, 0, 0));
            // The scans below start at x 2, z 2 and y 1 to line up with the 2, 1, 2 passed to the
            // writer.
            prefab.Build(new StructureWriter(chunk, prefab, 2, 1, 2, 0, new StructureRandom(1ul)));

            for (int y = 1 + prefab.SizeY; y >= 1; y--)
            {
                int rows = 0;
                for (int z = 2; z < 2 + prefab.SizeZ; z++)
                for (int x = 2; x < 2 + prefab.SizeX; x++)
                {
                    var block = chunk.Get(x, y, z);
                    if (block == style.Roof || block == style.Frame)
                    {
                        rows++;
                        // This break leaves only the x loop, so rows counts z rows holding at
                        // least one roof or frame block, not the blocks.
                        break;
                    }
                }

                // Only the topmost non-empty layer decides; lower layers are never looked at.
                if (rows != 0) return rows == 1;
            }
            return false;
        }

        /// <summary>
        /// Expects style.Detail blocks in column x 3 climbing one voxel per z, from (3,3,4) up to
        /// (3,7,8). Above steps 1 to 4 the layer at upper must be Air, and just past the last step,
        /// at z 9, it must be filled.
        /// </summary>
        internal bool StairRunsUp()
        {
            const int upper = 9;
            var style = BuildStyle.ForBiome(Biome.Plains);
            var prefab = new HousePrefab(15, 21, 6, style, false, 2);
            var chunk = new Chunk(new ChunkPos(0, 0, 0));
            prefab.Build(new StructureWriter(chunk, prefab, 2, 2, 2, 0, new StructureRandom(1ul)));

            for (int step = 0; step < 5; step++)
            {
                int z = 4 + step;
                // E.g. step 0 checks (3,3,4) and step 4 checks (3,7,8).
                if (chunk.Get(3, 2 + step + 1, z) != style.Detail) return false;
                if (step > 0 && chunk.Get(3, upper, z) != BlockType.Air) return false;
            }

            return chunk.Get(3, upper, 9) != BlockType.Air;
        }

        /// <summary>
        /// Any vegetation in the 17 by 17 columns around the found site, from GroundY+1 up to
        /// GroundY+9, fails the check, and so does finding no site.
        /// </summary>
        internal bool SiteIsClearOfPlants()
        {
            var generator = new TerrainGenerator(Seed);
            if (FindSite(generator) is not { } site) return false;

            var sampler = new Sampler(generator);
            for (int z = site.Z - 8; z <= site.Z + 8; z++)
            for (int x = site.X - 8; x <= site.X + 8; x++)
            for (int y = site.GroundY + 1; y < site.GroundY + 10; y++)
                if (IsVegetation(sampler.At(x, y, z))) return false;

            return true;
        }

        /// <summary>
        /// Street buildings must face the site centre with their front wall on one of two lines;
        /// corner buildings must sit near a diagonal of the centre and also face it. Passing needs
        /// three villages, four corner buildings in total, and one village counted as ringed.
        /// </summary>
        internal bool BuildingsFaceThePlaza()
        {
            var generator = new TerrainGenerator(Seed);
            int villages = 0, cornerBuildings = 0;
            bool ringed = false;

            foreach (var site in AllSites(generator, 3))
            {
                var (plaza, buildings) = VillageAt(generator, site);
                // A village with no plaza fails at once.
                if (plaza == null) return false;

                // E.g. a plaza radius of 12 puts the two front lines at 17 and 55 voxels from the
                // centre.
                int clear = SettlementSites.PlazaRadiusFor(site) + 5;
                int[] lines = { clear, clear + 38 };

                int streetBuildings = 0;
                foreach (var b in buildings)
                {
                    // the direction its front faces, out from the building
                    var (outX, outZ) = b.Rotation switch { 0 => (1, 0), 1 => (0, 1), 2 => (-1, 0), _ => (0, -1) };
                    // Vector from the building's centre to the site's centre, reused by the dot
                    // products and the corner test.
                    int toPlazaX = site.X - b.Bounds.CentreX, toPlazaZ = site.Z - b.Bounds.CentreZ;

                    if (SettlementSource.IsStreetBuilding(b.Name))
                    {
                        streetBuildings++;

                        // A non-positive dot product means the front points away from or across
                        // the centre; e.g. rotation 0 faces +x, so a building with toPlazaX 30
                        // passes and one with -30 fails.
                        if (outX * toPlazaX + outZ * toPlazaZ <= 0) return false;

                        // Distance from the centre to the front wall along the facing axis; e.g.
                        // rotation 0 with site.X 100 and MaxX 83 gives 17.
                        int front = b.Rotation switch
                        {
                            0 => site.X - b.Footprint.MaxX,
                            2 => b.Footprint.MinX - site.X,
                            1 => site.Z - b.Footprint.MaxZ,
                            _ => b.Footprint.MinZ - site.Z,
                        };
                        if (!lines.Any(line => front == line)) return false;
                    }
                    else if (((ReadOnlySpan<string>)SettlementSource.CornerBuildings).Contains(b.Name))
                    {
                        cornerBuildings++;
                        // E.g. offsets 40 and 37 differ by 3, and pass only if GateDip is at least
                        // 3.
                        int centreA = Math.Abs(toPlazaX), centreB = Math.Abs(toPlazaZ);

                        if (Math.Abs(centreA - centreB) > GateDip) return false;

                        if (outX * toPlazaX + outZ * toPlazaZ <= 0) return false;
                    }
                }

                if (streetBuildings == 0) return false;

                // cornerBuildings is not reset per village, so this sum joins this village's
                // street buildings with the corner buildings counted so far.
                if (streetBuildings + cornerBuildings >= 10) ringed = true;

                villages++;
            }

            return villages >= 3 && cornerBuildings >= 4 && ringed;
        }

        /// <summary>
        /// With Apron 3 and TreeClearance 8, a column 2 past the footprint is claimed and banned
        /// from trees, one 6 past is only banned, and one 9 past is untouched; none of them changes
        /// height.
        /// </summary>
        internal bool ApronBansTreesPastItsClaim()
        {
            var feature = new StructureFeature(new ProbePrefab(), new FakeTerrain(77), 100, 100, 60, 0, 1ul) { Apron = 3, TreeClearance = 8 };
            var plot = feature.Footprint;
            var land = new ColumnShape { Height = 77, Surface = BlockType.GrassPlains };

            var cleared = land;
            feature.ShapeColumn(plot.MaxX + 6, plot.CentreZ, ref cleared);
            if (!cleared.TreesBanned) return false;
            if (cleared.Claimed) return false;
            if (cleared.Height != land.Height) return false;
            if (cleared.Surface != land.Surface) return false;

            var apron = land;
            feature.ShapeColumn(plot.MaxX + 2, plot.CentreZ, ref apron);
            if (!apron.TreesBanned || !apron.Claimed) return false;
            if (apron.Height != land.Height) return false;

            var beyond = land;
            feature.ShapeColumn(plot.MaxX + 9, plot.CentreZ, ref beyond);
            return !beyond.TreesBanned && !beyond.Claimed && beyond.Height == land.Height && beyond.Surface == land.Surface;
        }

        /// <summary>
        /// A column already claimed at height 99 must keep that height through a StructureFeature
        /// and through a PathFeature, which still repaves it with style.Path; an unclaimed column
        /// at height 10 on the path must be claimed and moved.
        /// </summary>
        internal bool PathKeepsPlacedColumns()
        {
            var placed = new ColumnShape { Height = 99, Claimed = true, Surface = BlockType.Cobble };

            var probe = new StructureFeature(new ProbePrefab(), new FakeTerrain(60), 0, 0, 40, 0, 1ul) { Apron = 6, TreeClearance = GateDip };
            var column = placed;
            probe.ShapeColumn(0, 0, ref column);
            if (column.Height != 99) return false;

            var site = new SettlementSite(0, 0, 99, 20, "Test", Biome.Plains, float.PositiveInfinity, null, null, null, 0);
            var style = BuildStyle.ForBiome(Biome.Plains);
            var path = new PathFeature(site, 40, 0, 40, style);

            var paved = placed;
            path.ShapeColumn(20, 0, ref paved);
            if (paved.Height != 99) return false;
            if (paved.Surface != style.Path) return false;

            var low = new ColumnShape { Height = 10, Surface = BlockType.GrassPlains };
            path.ShapeColumn(20, 0, ref low);
            return low.Claimed && low.Height != 10;
        }

        /// <summary>
        /// First, the probe's floor of 60 over land of 74 must stand at the wall while land 1 to 8
        /// out stays at 74, claimed only within the apron and banned from trees throughout. Then
        /// the small cottage needs its door inside the footprint, a 3 by 3 doorstep at its
        /// threshold, untouched eaves, a threshold above 60, and ground that climbs from the
        /// threshold in steps of 0 or 1 to MinTorchlight.
        /// </summary>
        internal bool CottageDoorStepsDownToLand()
        {
            var probe = default(HouseProbe);
            probe.feature = new StructureFeature(new ProbePrefab(), new FakeTerrain(74), 100, 100, 60, 0, 1ul) { Apron = 6, TreeClearance = GateDip };
            probe.plot = probe.feature.Footprint;

            if (OutFromWall(0, ref probe).Height != 60)
            {
                Console.WriteLine($"    the floor stands at {OutFromWall(0, ref probe).Height}, not 60");
                return false;
            }

            for (int gap = 1; gap <= 8; gap++)
            {
                var column = OutFromWall(gap, ref probe);
                if (column.Height != 74)
                {
                    Console.WriteLine($"    {gap} out from the wall the land was moved to {column.Height}");
                    return false;
                }

                // With Apron 6, gaps 1 to 6 must be claimed and gaps 7 and 8 must not be.
                bool onApron = gap <= probe.feature.Apron;
                if (column.Claimed != onApron || !column.TreesBanned)
                {
                    Console.WriteLine($"    {gap} out: claimed {column.Claimed}, trees banned {column.TreesBanned}");
                    return false;
                }
            }

            var style = BuildStyle.ForBiome(Biome.Plains);
            var cottage = StructureLibrary.Prefab("cottage_small", style);
            if (cottage == null)
            {
                Console.WriteLine("    there is no cottage_small to stand");
                return false;
            }

            probe.house = new StructureFeature(cottage, new FakeTerrain(74), 300, 300, 60, 0, 2ul) { Apron = 6, TreeClearance = GateDip };

            if (probe.house.DoorWorld() is not { } door || probe.house.DoorPad is not { } doorstep)
            {
                Console.WriteLine("    the cottage has no door, or no doorstep for it");
                return false;
            }

            var (doorX, doorZ, outX, outZ, _) = door;
            if (!probe.house.Footprint.Contains(doorX, doorZ))
            {
                Console.WriteLine($"    the door is reported at ({doorX},{doorZ}), outside the footprint {probe.house.Footprint}");
                return false;
            }

            // The across vector is the out vector turned sideways, so out (1,0) gives across
            // (0,1), and the loops cover three columns wide for three steps out.
            int acrossX = Math.Abs(outZ), acrossZ = Math.Abs(outX);
            for (int step = 1; step <= 3; step++)
            for (int side = -1; side <= 1; side++)
            {
                // E.g. a door at (10,20) facing (0,-1) gives (11,18) at step 2, side 1.
                int x = doorX + outX * step + acrossX * side, z = doorZ + outZ * step + acrossZ * side;
                if (!doorstep.Contains(x, z) || HouseHeightAt(x, z, ref probe) != probe.house.ThresholdY)
                {
                    Console.WriteLine($"    the doorstep at ({x},{z}) stands at {HouseHeightAt(x, z, ref probe)}, not the threshold {probe.house.ThresholdY}");
                    return false;
                }
            }

            int eaves = 0;
            for (int z = probe.house.Footprint.MinZ; z <= probe.house.Footprint.MaxZ; z++)
            for (int x = probe.house.Footprint.MinX; x <= probe.house.Footprint.MaxX; x++)
            {
                // The eaves are footprint columns the house does not stand on and that lie outside
                // the doorstep; their ground must stay at the land height of 74.
                if (probe.house.StandsOn(x, z) || doorstep.Contains(x, z)) continue;

                eaves++;
                if (HouseHeightAt(x, z, ref probe) != 74)
                {
                    Console.WriteLine($"    the ground under the eaves at ({x},{z}) was moved to {HouseHeightAt(x, z, ref probe)}");
                    return false;
                }
            }

            if (eaves == 0)
            {
                Console.WriteLine("    the cottage stands on every column of its footprint - no eaves to prove untouched");
                return false;
            }

            if (probe.house.ThresholdY <= 60)
            {
                Console.WriteLine($"    the cottage's threshold ({probe.house.ThresholdY}) is not above its platform (60) - the floor layer has gone");
                return false;
            }

            // The walk starts from the threshold and, from 4 out, may rise by at most one per
            // column; e.g. 70 then 71 passes, while 72 or 69 fails.
            int previous = probe.house.ThresholdY;
            for (int gap = 4; gap <= 10; gap++)
            {
                int x = doorX + outX * gap, z = doorZ + outZ * gap;
                int height = DoorwayGroundAt(x, z, ref probe);

                if (height < previous || height - previous > 1 || height > MinTorchlight)
                {
                    Console.WriteLine($"    {gap} out from the door the ground goes {previous} -> {height} (land {MinTorchlight})");
                    return false;
                }
                previous = height;
            }

            // The climb must end exactly at MinTorchlight by 10 out from the door.
            if (previous != MinTorchlight)
            {
                Console.WriteLine($"    the blend never reached the land: {previous}, not {MinTorchlight}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Audits every column on the one-wide ring around each building, plus doorstep columns
        /// past that ring, through AuditColumn, which fills the counts and failure lines in audit.
        /// Then the highest surface among the nine columns in front of each door must equal the
        /// building's threshold.
        /// </summary>
        internal bool DoorsMeetTheLand()
        {
            var audit = new LandAudit
            {
                generator = new TerrainGenerator(Seed),
                columns = 0,
                stepped = 0,
                doorsteps = 0,
                deferred = 0,
                wrong = new List<string>(),
            };
            int doors = 0, atThreshold = 0;

            foreach (var current in AllSites(audit.generator, 7))
            {
                // The scope structs are passed by ref so AuditColumn can read the current site and
                // building.
                var siteScope = new SiteScope { site = current };

                foreach (var each in VillageAt(audit.generator, siteScope.site).Item2)
                {
                    var buildingScope = new BuildingScope { building = each };

                    var plot = buildingScope.building.Footprint.Expanded(1);
                    for (int z = plot.MinZ; z <= plot.MaxZ; z++)
                    for (int x = plot.MinX; x <= plot.MaxX; x++)
                    {
                        bool onDoorstep = buildingScope.building.DoorPad is { } pad && pad.Contains(x, z);
                        AuditColumn(x, z, onDoorstep, ref audit, ref siteScope, ref buildingScope);
                    }

                    // Doorstep columns inside the plot were already audited as doorsteps by the
                    // loop above, so only those beyond it are added here, and none is counted
                    // twice.
                    if (buildingScope.building.DoorPad is { } doorstep)
                        for (int z = doorstep.MinZ; z <= doorstep.MaxZ; z++)
                        for (int x = doorstep.MinX; x <= doorstep.MaxX; x++)
                            if (!plot.Contains(x, z)) AuditColumn(x, z, true, ref audit, ref siteScope, ref buildingScope);

                    if (buildingScope.building.DoorWorld() is not { } door) continue;

                    var (doorX, doorZ, outX, outZ, _) = door;
                    int acrossX = Math.Abs(outZ), acrossZ = Math.Abs(outX);
                    int? met = null;

                    for (int step = 1; step <= 3; step++)
                    for (int side = -1; side <= 1; side++)
                    {
                        int x = doorX + outX * step + acrossX * side, z = doorZ + outZ * step + acrossZ * side;
                        if (audit.generator.IsRiver(x, z)) continue;

                        if (SurfaceBeside(x, z, buildingScope.building, ref audit) is { } surface)
                            met = Math.Max(met ?? int.MinValue, surface);
                    }

                    // Doors whose nine columns are all river, or have no surface, are left out of
                    // the door count.
                    if (met is not { } level) continue;

                    doors++;
                    if (level == buildingScope.building.ThresholdY) atThreshold++;
                    else audit.wrong.Add($"{siteScope.site.Name}: {buildingScope.building.Name}'s door meets land at {level}, "
                                       + $"threshold {buildingScope.building.ThresholdY}");
                }
            }

            foreach (var line in audit.wrong.Take(8)) Console.WriteLine("    " + line);
            Console.WriteLine($"    {audit.columns} column(s) at the walls of every building; the land met a wall at a "
                            + $"height other than the floor at {audit.stepped}; {audit.doorsteps} doorstep column(s) levelled, "
                            + $"{audit.deferred} deferred; {atThreshold} of {doors} door(s) meet the land on their own level");

            if (audit.wrong.Count > 0)
                return false;

            // A pass also needs at least one stepped wall, one levelled doorstep and one measured
            // door, so a run that exercised nothing fails.
            if (audit.stepped == 0 || audit.doorsteps == 0 || doors == 0)
            {
                Console.WriteLine("    the villages never put a wall against a step, laid a doorstep, or stood a door - nothing here was tested");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Over land of 74, the plaza must hold 60 at 10 and 14 out and hand over to the village
        /// ground at 20. The shoulder from Radius to Radius+6 must stay within 2 of GroundY, and
        /// the land must be natural again at Radius+32. The whole profile may take no step of 4 to
        /// 9, must fall once by at least 10, and with the last argument true must never stride more
        /// than 3.
        /// </summary>
        internal bool PlazaEdgeFallsInOneFace()
        {
            var probe = default(PlazaProbe);
            var site = new SettlementSite(0, 0, 60, 20, "Test", Biome.Plains, float.PositiveInfinity, null, null, null, 0);
            var ground = new FakeTerrain(74);
            probe.plaza = new PlazaFeature(site, 20, BuildStyle.ForBiome(site.Biome), ground, null);

            if (PlazaHeightAt(10, ref probe) != 60) return false;
            if (PlazaHeightAt(14, ref probe) != 60) return false;
            if (VillageGroundFeature.HeightAt(ground, in site, 10, 0) != site.GroundY) return false;

            int pastEdge = VillageGroundFeature.HeightAt(ground, in site, 20, 0);
            if (PlazaHeightAt(20, ref probe) != pastEdge) return false;

            probe.groundFeature = new VillageGroundFeature(site, ground);

            for (int dx = site.Radius; dx <= site.Radius + 6; dx++)
            {
                if (Math.Abs(GroundHeightAt(dx, ref probe) - site.GroundY) > 2)
                {
                    Console.WriteLine("    shoulder broke at dx=" + dx + ": " + GroundHeightAt(dx, ref probe));
                    return false;
                }
            }

            if (GroundHeightAt(site.Radius + 30 + 2, ref probe) != 74)
            {
                Console.WriteLine("    band edge is " + GroundHeightAt(site.Radius + 30 + 2, ref probe) + ", not natural " + 74);
                return false;
            }

            int previous = int.MinValue, largest = 0;
            for (int dx = 0; dx <= site.Radius + 30 + 4; dx++)
            {
                int height = GroundHeightAt(dx, ref probe);
                if (previous != int.MinValue)
                {
                    int drop = Math.Abs(height - previous);
                    largest = Math.Max(largest, drop);
                    // E.g. steps of 1, 2, 3 or 12 pass, while a step of 5 fails.
                    if (drop > 3 && drop < 10)
                    {
                        Console.WriteLine("    a mid-size step of " + drop + " at dx=" + dx + " - the pyramid is back");
                        return false;
                    }
                }
                previous = height;
            }

            // Without a step of 10 or more, the drop was spread over small steps instead of one
            // face.
            if (largest < 10)
            {
                Console.WriteLine("    the drop never fell in one face; biggest stride " + largest);
                return false;
            }

            previous = int.MinValue;
            for (int dx = 0; dx <= site.Radius + 30 + 4; dx++)
            {
                // The last argument true asks for the profile the message calls the road ramp.
                int height = VillageGroundFeature.HeightAt(ground, in site, dx, 0, true);
                if (previous != int.MinValue && Math.Abs(height - previous) > 3)
                {
                    Console.WriteLine("    the road ramp strides " + Math.Abs(height - previous) + " at dx=" + dx);
                    return false;
                }
                previous = height;
            }

            return true;
        }

        /// <summary>
        /// From each site with a road bearing, walks along that bearing out to the plaza radius
        /// plus 24 and fails when two neighbouring samples differ by more than 2; sites with no
        /// bearing are skipped.
        /// </summary>
        internal bool RoadLeavesGently()
        {
            var generator = new TerrainGenerator(Seed);

            foreach (var site in AllSites(generator, 3))
            {
                if (RoadBearingFrom(generator, site) is not { } bearing) continue;

                int plaza = SettlementSites.PlazaRadiusFor(site);
                int previous = int.MinValue;
                for (int step = 0; step <= plaza + 24; step++)
                {
                    // Positions are rounded to the nearest column; e.g. bearing (0.6, 0.8) at step
                    // 5 gives an offset of (3,4).
                    int x = site.X + (int)MathF.Round(bearing.X * step), z = site.Z + (int)MathF.Round(bearing.Y * step);
                    int height = generator.GetHeight(x, z);
                    if (previous != int.MinValue && Math.Abs(height - previous) > 2) return false;
                    previous = height;
                }
            }

            return true;
        }

        internal bool NpcSpotSurvivesRoundTrip()
        {
            var design = new BuildingDesign();
            design.PaintFoundationRect(5, 5, 16, 21, true);
            design.ConfirmFoundation(BuildingMaterial.Plank);

            // A spot outside the confirmed foundation must be refused and leave no spot set.
            if (design.PlaceNpcSpawn(40, 40)) return false;
            if (design.NpcSpawn.HasValue) return false;

            if (!design.PlaceNpcSpawn(8, GateDip)) return false;
            if (design.NpcSpawn != (8, GateDip)) return false;

            // Placing at the spot already held clears it, and placing again sets it back for the
            // round trip.
            design.PlaceNpcSpawn(8, GateDip);
            if (design.NpcSpawn.HasValue) return false;

            design.PlaceNpcSpawn(8, GateDip);
            var copy = new BuildingDesign(design.ToBlueprint("t", "T"));
            if (copy.NpcSpawn != (8, GateDip))
            {
                Console.WriteLine("    the spot did not survive the blueprint round trip");
                return false;
            }

            var structure = BuildingExport.ToStructure(design, "spot_test");
            if (structure.NpcSpawnX == null || structure.NpcSpawnZ == null)
            {
                Console.WriteLine("    the spot was not exported");
                return false;
            }

            // Every rotation must map the exported spot into the world and land it inside the
            // rotated footprint.
            foreach (int rotation in new[] { 0, 1, 2, 3 })
            {
                var feature = new StructureFeature(new AuthoredPrefab(structure, BuildStyle.ForBiome(Biome.Plains)),
                    new FakeTerrain(MinTorchlight), 500, 500, MinTorchlight, rotation, 1ul);

                if (feature.NpcSpawnWorld() is not { } spot)
                {
                    Console.WriteLine($"    rotation {rotation}: no spot in the world");
                    return false;
                }

                if (!feature.Footprint.Contains(spot.Item1, spot.Item2))
                {
                    Console.WriteLine($"    rotation {rotation}: the spot landed outside the building");
                    return false;
                }
            }

            // A design with no spot must export with no spot.
            return BuildingExport.ToStructure(new BuildingDesign(), "empty").NpcSpawnX == null;
        }
    }
}
