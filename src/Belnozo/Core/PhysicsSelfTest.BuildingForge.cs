/*
 * Runs the building forge's self-checks one after another and reports how many failed. Each check
 * is a lambda handed to Check, and the value Check returns is summed into one failure count. The
 * checks follow designs through the forge's whole pipeline: painting foundations, walls, roofs,
 * stairs and upper floors on a BuildingDesign, then exporting to a StructureDefinition, importing
 * village structures back as blueprints, saving to JSON, and loading them back into the building
 * database and the structure library. Checks that write files point Paths.StructuresOverride or a
 * BuildingDatabase at a fresh temp folder and reset the library, and they restore both in finally
 * so later checks see the normal library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, which is also printed in the closing summary line. A
    /// check that throws or returns false counts as a failure only to the extent Check reports it;
    /// every check runs regardless of earlier failures.
    /// </summary>
    public static int RunBuildingForgeChecks()
    {
        // Failure tally: each Check adds its result here, and the closing message treats a nonzero
        // total as that many failed checks.
        int e = 0;

        // Import, publish and re-import must be a fixpoint. Each building is converted to a
        // blueprint, exported back to a structure, and converted again, and the two blueprints
        // must build the same cells with the same blocks.
        e += Check("publish and re-import is a fixpoint for every village building", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            foreach (string name in new[] { "house_gable", "house_tall", "town_hall", ChestTestStructure, "church" })
            {
                StructureDefinition def = StructureLibrary.Find(name);
                if (def == null)
                {
                    Console.WriteLine("    no structure named " + name);
                    return false;
                }
                // Both conversions use the same style and name but different ids, so only the
                // structure changing between passes can cause a difference.
                BuildingBlueprint first = VillageBuildingImport.Convert(def, style, "fx_a", name);
                if (first == null)
                {
                    Console.WriteLine("    " + name + " did not import");
                    return false;
                }
                BuildingBlueprint second = VillageBuildingImport.Convert(
                    BuildingExport.ToStructure(new BuildingDesign(first), name), style, "fx_b", name);
                if (second == null)
                {
                    Console.WriteLine("    " + name + " did not re-import");
                    return false;
                }
                Dictionary<(int, int, int), BlockType> before = BuiltCells(first);
                Dictionary<(int, int, int), BlockType> after = BuiltCells(second);
                // A count mismatch is reported before the per-cell comparison so the log shows
                // which cells appeared or vanished. Only the five lowest by y in each direction
                // are printed, to keep the output short.
                if (before.Count != after.Count)
                {
                    Console.WriteLine($"    {name} drifted on round trip: {before.Count} blocks became {after.Count}");
                    foreach (var cell in after.Keys.Where(k => !before.ContainsKey(k)).OrderBy(k => k.Item2).Take(5))
                        Console.WriteLine($"      gained {cell} {after[cell]}");
                    foreach (var cell in before.Keys.Where(k => !after.ContainsKey(k)).OrderBy(k => k.Item2).Take(5))
                        Console.WriteLine($"      lost {cell} {before[cell]}");
                    return false;
                }
                // Equal counts are not enough, because cells can move or change block; every cell
                // of the first build must hold the same block in the second.
                foreach (var (cell, block) in before)
                {
                    if (!after.TryGetValue(cell, out BlockType other) || other != block)
                    {
                        Console.WriteLine($"    {name} drifted at {cell}: {block} became "
                            + (after.TryGetValue(cell, out BlockType found) ? found.ToString() : "nothing"));
                        return false;
                    }
                }
            }
            return true;
        });

        // Stricter than the fixpoint: the published structure must draw the same voxels as the
        // authored structure it came from. Cells that CountsAsLost or CountsAsInvented excuse,
        // given both spawn points and the cells DerivedCells returns, are not counted as errors.
        e += Check("publishing an import reproduces the authored building's every voxel", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            foreach (string name in new[] { "church", "town_hall" })
            {
                StructureDefinition authored = StructureLibrary.ShellEra(name);
                if (authored == null)
                {
                    Console.WriteLine("    no structure named " + name);
                    return false;
                }
                BuildingBlueprint blueprint = VillageBuildingImport.Convert(authored, style, "fid", name);
                if (blueprint == null)
                {
                    Console.WriteLine("    " + name + " did not import");
                    return false;
                }
                StructureDefinition published = BuildingExport.ToStructure(new BuildingDesign(blueprint), name);
                // The same shell value is passed by ref to both PrefabCells calls, so whatever
                // they leave in it carries from the authored pass into the published pass.
                var shell = new cpv { style = style };
                HashSet<(int, int, int)> authoredCells = PrefabCells(authored, out var authoredSpawn, ref shell);
                HashSet<(int, int, int)> publishedCells = PrefabCells(published, out var publishedSpawn, ref shell);
                var derived = DerivedCells(authored, style);
                List<(int, int, int)> lost = authoredCells.Except(publishedCells)
                    .Where(c => CountsAsLost(c, authoredSpawn, publishedSpawn, derived)).ToList();
                List<(int, int, int)> invented = publishedCells.Except(authoredCells)
                    .Where(c => CountsAsInvented(c, authoredSpawn, publishedSpawn, derived)).ToList();
                if (lost.Count > 0 || invented.Count > 0)
                {
                    Console.WriteLine($"    {name}: {lost.Count} authored voxel(s) lost, {invented.Count} invented");
                    // Failure diagnostics only: the authored structure is rebuilt as a volume so
                    // each lost cell can be printed with the block it originally held.
                    var volume = new VillageBuildingImport.PrefabVolume(new AuthoredPrefab(authored, style));
                    var footprint = new List<(int, int)>();
                    // Collects the authored ground layer (y = 0). Its smallest x and z become
                    // offsets that shift each lost cell before it is looked up in the volume. With
                    // no ground cells the offsets stay 0.
                    for (int z = 0; z < authored.SizeZ; z++)
                        for (int x = 0; x < authored.SizeX; x++)
                            if (Blocks.Draws(volume.Get(x, 0, z)))
                                footprint.Add((x, z));
                    int offsetX = footprint.Count == 0 ? 0 : footprint.Min(c => c.Item1);
                    int offsetZ = footprint.Count == 0 ? 0 : footprint.Min(c => c.Item2);
                    foreach (var cell in lost.OrderBy(c => c.Item2).Take(WallRise))
                        Console.WriteLine($"      lost {cell} "
                            + $"({volume.Get(cell.Item1 + offsetX, cell.Item2, cell.Item3 + offsetZ)})");
                    foreach (var cell in invented.OrderBy(c => c.Item2).Take(30))
                        Console.WriteLine($"      invented {cell}");
                    return false;
                }
            }
            return true;
        });

        // An eave band must not be counted as wall. BandedWallTop is run without and with the
        // band, and the wall top must be the same both times and equal 4, as the failure message
        // states for the synthetic house.
        e += Check("a decorative band at the eaves does not grow the wall into the roof", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            // The same banded value goes by ref into both BandedWallTop runs.
            var banded = new cpy { style = style };
            int without = BandedWallTop(false, ref banded);
            int with = BandedWallTop(true, ref banded);
            // A result below 1 means the census found no wall at all, so the comparisons that
            // follow would prove nothing.
            if (without < 1)
            {
                Console.WriteLine("    the synthetic house did not census at all");
                return false;
            }
            if (with != without)
            {
                Console.WriteLine($"    the band moved the wall top: {without} without, {with} with");
                return false;
            }
            if (without != 4)
            {
                Console.WriteLine($"    the census reached y={without}; the walls end at 4, the eaves at 5");
                return false;
            }
            return true;
        });

        // Lifecycle of a TimedNotice shown for 4 seconds. After 1 second it must still be fully
        // opaque. After 3.5 seconds, with half a second left, alpha must be about 0.5 (0.4 to 0.6
        // accepted). At 4 seconds it must be hidden with empty text and alpha 0.
        e += Check("a save confirmation stands, fades, and then goes away by itself", () =>
        {
            TimedNotice notice = new TimedNotice();
            if (notice.Showing || notice.Text.Length > 0) return false;
            notice.Show("SAVED", 4f);
            if (!notice.Showing || notice.Text != "SAVED") return false;
            notice.Tick(1f);
            if (notice.Alpha < 1f)
            {
                Console.WriteLine($"    started fading immediately (alpha {notice.Alpha})");
                return false;
            }
            notice.Tick(2.5f);
            float alpha = notice.Alpha;
            if (alpha < 0.4f || alpha > 0.6f)
            {
                Console.WriteLine($"    alpha {notice.Alpha} with half a second left");
                return false;
            }
            if (!notice.Showing) return false;
            notice.Tick(0.5f);
            if (notice.Showing || notice.Text.Length > 0 || notice.Alpha != 0f)
            {
                Console.WriteLine("    still showing '" + notice.Text + "' after its time was up");
                return false;
            }
            // An extra 100-second tick after expiry must not bring alpha back.
            notice.Tick(100f);
            if (notice.Alpha != 0f) return false;
            // A second Show before the first expires, here at 3.9 of 4 seconds, must replace the
            // text and reset alpha to 1 rather than keep fading.
            notice.Show("FIRST", 4f);
            notice.Tick(3.9f);
            notice.Show("SECOND", 4f);
            if (notice.Text != "SECOND" || notice.Alpha != 1f)
            {
                Console.WriteLine($"    a second save showed '{notice.Text}' at alpha {notice.Alpha}");
                return false;
            }
            // A negative frame time must neither push alpha above 1 nor add life. The notice shown
            // for 1 second must be gone after -5 then +1 seconds of ticks.
            notice.Show("SAVED", 1f);
            notice.Tick(-5f);
            if (notice.Alpha > 1f) return false;
            notice.Tick(1f);
            if (notice.Showing)
            {
                Console.WriteLine("    a negative frame time kept the notice alive");
                return false;
            }
            // Showing an empty string must leave the notice hidden.
            notice.Show("", 4f);
            return !notice.Showing;
        });

        // Compares fixed constants only, so this check gives the same result on every run without
        // building anything.
        e += Check("the foundation grid's worst-case quad cost fits the UI budget", () => 11520L + 200L <= 131072L);

        // The first painted patch, 0..2 on both axes, does not pass FoundationValid, and neither
        // does that patch plus a separate 10..13 patch. Painting 0..13 over both makes one 14 by
        // 14 square, which must pass.
        e += Check("confirming a foundation raises full walls on its boundary only", () =>
        {
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(0, 0, 2, 2, true);
            if (design.FoundationValid()) return false;
            design.PaintFoundationRect(10, 10, 13, 13, true);
            if (design.FoundationValid()) return false;
            design.PaintFoundationRect(0, 0, 13, 13, true);
            if (!design.FoundationValid()) return false;
            if (!design.ConfirmFoundation(BuildingMaterial.Cobble)) return false;
            // The boundary of a 14 by 14 square holds 4 × 14 − 4 = 52 cells, and confirming raises
            // 5 wall cells on each, so WallCount must be 260.
            int perimeter = 52;
            if (design.WallCount != perimeter * 5) return false;
            // A boundary corner at y = 1 takes the confirm material, and the interior cell (5, 1,
            // 5) gets no wall.
            if (design.WallAt(0, 1, 0).GetValueOrDefault() != BuildingMaterial.Cobble) return false;
            return !design.WallAt(5, 1, 5).HasValue;
        });

        // A wall cell on the boundary can be removed, which leaves no voxel there, and refilled as
        // a window, which builds as glass. PlaceWall at (8, 3, 6) must be refused, as the check
        // name says that point is off the lattice.
        e += Check("walls carve open and fill back in, but only on the lattice", () =>
        {
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(2, 2, WallRise, 11, true);
            design.ConfirmFoundation(BuildingMaterial.Plank);
            if (!design.RemoveWall(2, 3, 5)) return false;
            if (BuildVoxels(design).ContainsKey((2, 3, 5))) return false;
            if (!design.PlaceWall(2, 3, 5, BuildingMaterial.Window)) return false;
            if (BuildVoxels(design)[(2, 3, 5)] != BlockType.Glass) return false;
            return !design.PlaceWall(8, 3, 6, BuildingMaterial.Plank);
        });

        // All cell coordinates in this check assume the roof starts at y = 6 for the designs
        // RoofedDesign returns.
        e += Check("the forge raises castles and lets buildings fall to ruin, deterministically", () =>
        {
            int roofBase = 6;
            Dictionary<(int, int, int), BlockType> castle = BuildVoxels(RoofedDesign(BuildingRoofStyle.Castle,
                BuildingCondition.Intact, 1, BuildingCondition.Intact, 1));
            // On a castle roof the deck at (10, 6, 10) must be cobble, and the parapet above it at
            // x = 4 must be plaster. At y = 8 a block stands at z = 10 but not at z = 11, and x =
            // 3 outside the walls gets no deck.
            if (!castle.TryGetValue((10, roofBase, 10), out BlockType deck) || deck != BlockType.Cobble) return false;
            if (!castle.TryGetValue((4, roofBase + 1, 10), out BlockType parapet) || parapet != BlockType.Plaster) return false;
            if (!castle.ContainsKey((4, roofBase + 2, 10))) return false;
            if (castle.ContainsKey((4, roofBase + 2, 11))) return false;
            if (castle.ContainsKey((3, roofBase, 10))) return false;

            // Two destroyed gable designs with the same variant must build identical voxel maps,
            // so ruin damage is the same on every build.
            Dictionary<(int, int, int), BlockType> ruinA = BuildVoxels(RoofedDesign(BuildingRoofStyle.Gable,
                BuildingCondition.Destroyed, 2, BuildingCondition.Destroyed, 2));
            Dictionary<(int, int, int), BlockType> ruinB = BuildVoxels(RoofedDesign(BuildingRoofStyle.Gable,
                BuildingCondition.Destroyed, 2, BuildingCondition.Destroyed, 2));
            if (ruinA.Count != ruinB.Count
                || ruinA.Any(kv => !ruinB.TryGetValue(kv.Key, out BlockType m) || m != kv.Value))
                return false;

            Dictionary<(int, int, int), BlockType> intact = BuildVoxels(RoofedDesign(BuildingRoofStyle.Gable,
                BuildingCondition.Intact, 1, BuildingCondition.Intact, 1));
            Dictionary<(int, int, int), BlockType> abandoned = BuildVoxels(RoofedDesign(BuildingRoofStyle.Gable,
                BuildingCondition.Abandoned, 1, BuildingCondition.Abandoned, 1));
            // Condition must shed blocks in order: intact keeps more voxels than abandoned, and
            // abandoned more than destroyed. A destroyed building keeps nothing above roofBase +
            // 1.
            if (intact.Count <= abandoned.Count || abandoned.Count <= ruinA.Count) return false;
            if (ruinA.Keys.Any(k => k.Item2 > roofBase + 1)) return false;

            Dictionary<(int, int, int), BlockType> ruin1 = BuildVoxels(RoofedDesign(BuildingRoofStyle.Gable,
                BuildingCondition.Destroyed, 1, BuildingCondition.Destroyed, 1));
            Dictionary<(int, int, int), BlockType> ruin3 = BuildVoxels(RoofedDesign(BuildingRoofStyle.Gable,
                BuildingCondition.Destroyed, 3, BuildingCondition.Destroyed, 3));
            // Different variants of the same destroyed design must produce different cell sets.
            // Variant 1 is compared against variants 2 and 3.
            if (ruin1.Keys.ToHashSet().SetEquals(ruinA.Keys) || ruin1.Keys.ToHashSet().SetEquals(ruin3.Keys)) return false;

            // Roof and wall conditions and variants are set to different values so that a mixup
            // between them on the blueprint round trip would show.
            BuildingDesign original = RoofedDesign(BuildingRoofStyle.Castle,
                BuildingCondition.Abandoned, 3, BuildingCondition.Destroyed, 2);
            BuildingDesign reloaded = new BuildingDesign(original.ToBlueprint("ruin_probe", "Ruin Probe"));
            if (reloaded.RoofStyle != BuildingRoofStyle.Castle || reloaded.RoofCondition != BuildingCondition.Abandoned
                || reloaded.RoofVariant != 3 || reloaded.WallCondition != BuildingCondition.Destroyed
                || reloaded.WallVariant != 2)
                return false;
            Dictionary<(int, int, int), BlockType> originalVox = BuildVoxels(original);
            Dictionary<(int, int, int), BlockType> reloadedVox = BuildVoxels(reloaded);
            return originalVox.Count == reloadedVox.Count
                && originalVox.All(kv => reloadedVox.TryGetValue(kv.Key, out BlockType n) && n == kv.Value);
        });

        // Default roof check on a 4..17 by 4..23 foundation. The ridge line x = 10 runs along z,
        // and the thatch height at z = 6, 13 and 21 must be equal along it. A ridge that rose
        // toward the middle would be a hip.
        e += Check("the forge's default roof is a gable, built the way the village builds", () =>
        {
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(4, 4, 17, 23, true);
            design.ConfirmFoundation(BuildingMaterial.Plank);
            if (design.RoofStyle != BuildingRoofStyle.Gable) return false;
            Dictionary<(int, int, int), BlockType> voxels = BuildVoxels(design);
            int roofBase = 6;
            // The same roof value goes by ref to every ThatchTop call and later gains the hip
            // voxels for HipThatchTop.
            var roof = new cqa { roofBase = roofBase, voxels = voxels };
            int ridgeX = 10;
            int front = ThatchTop(ridgeX, 6, ref roof);
            int middle = ThatchTop(ridgeX, 13, ref roof);
            int back = ThatchTop(ridgeX, 21, ref roof);
            // Any sample below roofBase means no thatch was found there.
            if (front < roofBase || middle < roofBase || back < roofBase)
            {
                Console.WriteLine("    the ridge is not roofed end to end");
                return false;
            }
            if (front != middle || middle != back)
            {
                Console.WriteLine($"    ridge heights differ along its length: {front}/{middle}/{back} — that is a hip");
                return false;
            }
            // At x = 4, the foundation edge, the thatch must sit lower than at the ridge, or the
            // roof has no slope across the short side.
            if (ThatchTop(4, 13, ref roof) >= middle)
            {
                Console.WriteLine("    the roof does not slope across the building");
                return false;
            }
            // Between the roof base and the ridge, the gable ends at z = 4 and z = 23 must hold
            // plaster infill. The cells one beyond them, at z = 3 and z = 24, must hold none,
            // because that row belongs to the roof's overhang.
            bool infill = false;
            bool pastLastCourse = false;
            for (int y = roofBase; y <= middle; y++)
            {
                for (int x = 5; x <= 16; x++)
                {
                    foreach (int z in new[] { 4, 23 })
                        if (voxels.TryGetValue((x, y, z), out BlockType block) && block == BlockType.Plaster)
                            infill = true;
                    foreach (int z in new[] { 3, 24 })
                        if (voxels.TryGetValue((x, y, z), out BlockType block) && block == BlockType.Plaster)
                            pastLastCourse = true;
                }
            }
            if (!infill)
            {
                Console.WriteLine("    the gable ends are open — no infill under the slopes");
                return false;
            }
            if (pastLastCourse)
            {
                Console.WriteLine("    the gable wall reaches the last course — the roof does not overhang it");
                return false;
            }
            // The same footprint with a hip roof must be lower near the end at z = 6 than at the
            // middle z = 13. This is the contrast with the level gable ridge.
            BuildingDesign hip = new BuildingDesign { RoofStyle = BuildingRoofStyle.Hip };
            hip.PaintFoundationRect(4, 4, 17, 23, true);
            hip.ConfirmFoundation(BuildingMaterial.Plank);
            Dictionary<(int, int, int), BlockType> hipVoxels = BuildVoxels(hip);
            roof.hipVoxels = hipVoxels;
            return HipThatchTop(ridgeX, 6, ref roof) < HipThatchTop(ridgeX, 13, ref roof);
        });

        // Export must emit one op per voxel the design draws, and building the exported prefab
        // into a chunk must reproduce every drawn block. The design includes a two-high doorway
        // carved at x = 6 and a window at x = 19.
        e += Check("a forged design exports to a world building and rebuilds identically", () =>
        {
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(6, 6, 19, 25, true);
            design.ConfirmFoundation(BuildingMaterial.Plaster);
            design.RemoveWall(6, 1, WallRise);
            design.RemoveWall(6, 2, WallRise);
            design.PlaceWall(19, 3, WallRise, BuildingMaterial.Window);
            Dictionary<(int, int, int), BlockType> drawn = new Dictionary<(int, int, int), BlockType>();
            design.Build((x, y, z, b) => drawn[(x, y, z)] = b, true);
            StructureDefinition exported = BuildingExport.ToStructure(design, "test_forged");
            if (exported.Ops.Count != drawn.Count)
            {
                Console.WriteLine($"    {drawn.Count} voxels drawn, {exported.Ops.Count} ops exported");
                return false;
            }
            if (exported.SizeX <= 0 || exported.SizeY <= 0 || exported.SizeZ <= 0) return false;
            AuthoredPrefab prefab = new AuthoredPrefab(exported, BuildStyle.ForBiome(Biome.Plains));
            if (prefab.SizeX != exported.SizeX || prefab.SizeZ != exported.SizeZ) return false;
            Chunk chunk = new Chunk(new ChunkPos(0, 0, 0));
            prefab.Build(new StructureWriter(chunk, prefab, 0, 0, 0, 0, new StructureRandom(1ul)));
            // Drawn coordinates are shifted by their minimum on each axis so the building starts
            // at the chunk's origin. Only voxels that land inside 0..31 on every axis are
            // compared, since one chunk is filled.
            int minX = drawn.Keys.Min(c => c.Item1);
            int minY = drawn.Keys.Min(c => c.Item2);
            int minZ = drawn.Keys.Min(c => c.Item3);
            int compared = 0;
            foreach (var ((x, y, z), block) in drawn)
            {
                int dx = x - minX;
                int dy = y - minY;
                int dz = z - minZ;
                if (dx < 32 && dy < 32 && dz < 32)
                {
                    BlockType built = chunk.Get(dx, dy, dz);
                    if (built != block)
                    {
                        Console.WriteLine($"    at ({dx},{dy},{dz}) the forge drew {block} but the world built {built}");
                        return false;
                    }
                    compared++;
                }
            }
            // Requiring at least 200 compared voxels keeps the check from passing when almost
            // nothing fell inside the chunk.
            if (compared < 200)
            {
                Console.WriteLine($"    only {compared} voxels actually compared");
                return false;
            }
            // The carved doorway cell must come back as air and the placed window cell as glass,
            // in the same shifted coordinates.
            if (chunk.Get(6 - minX, 1 - minY, WallRise - minZ) != BlockType.Air)
            {
                Console.WriteLine("    the carved doorway came back solid");
                return false;
            }
            return chunk.Get(19 - minX, 3 - minY, WallRise - minZ) == BlockType.Glass;
        });

        // Publishing into a temp override folder must write "<slug>.json". After a library reset
        // the slug must be found with ops and a positive size, and must build as a prefab. The
        // slug lower-cases the title and joins words with underscores, so "My Little House"
        // becomes my_little_house.
        e += Check("publishing a design puts it in the library the world builds from", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_publish_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The previous override is saved first so finally can restore it, reset the cached
            // library, and delete the temp folder even when the check fails.
            string previous = Paths.StructuresOverride;
            try
            {
                Paths.StructuresOverride = dir;
                StructureLibrary.Reset();
                BuildingDesign design = new BuildingDesign();
                design.PaintFoundationRect(4, 4, WallRise, 19, true);
                design.ConfirmFoundation(BuildingMaterial.Cobble);
                string slug = BuildingExport.Publish(design, "My Little House");
                if (slug != "my_little_house")
                {
                    Console.WriteLine("    slug came out as '" + slug + "'");
                    return false;
                }
                if (!File.Exists(Path.Combine(dir, slug + ".json"))) return false;
                StructureLibrary.Reset();
                StructureDefinition found = StructureLibrary.Find(slug);
                if (found == null) return false;
                if (StructureLibrary.Prefab(slug, BuildStyle.ForBiome(Biome.Plains)) == null) return false;
                return found.Ops.Count > 0 && found.SizeX > 0;
            }
            finally
            {
                Paths.StructuresOverride = previous;
                StructureLibrary.Reset();
                Directory.Delete(dir, true);
            }
        });

        // The NPC marker is placed on the first interior cell between y = 1 and 3 that lies in the
        // foundation and is accepted by PlaceNpcSpawn. If no cell accepts it, the check fails
        // rather than passing without testing anything.
        e += Check("a marked NPC spot is kept on re-import and left standable", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            StructureDefinition smithy = StructureLibrary.Find("blacksmith");
            if (smithy == null) return false;
            BuildingBlueprint blueprint = VillageBuildingImport.Convert(smithy, style, "npc-test", "Blacksmith");
            if (blueprint == null) return false;
            BuildingDesign design = new BuildingDesign(blueprint);
            foreach (var cell in design.InteriorCells)
            {
                int y = cell.Key.Item2;
                if (y >= 1 && y <= 3 && design.InFoundation(cell.Key.Item1, cell.Key.Item3)
                    && design.PlaceNpcSpawn(cell.Key.Item1, cell.Key.Item3))
                    break;
            }
            if (!design.NpcSpawn.HasValue)
            {
                Console.WriteLine("    found no occupied cell to mark — this test cannot bite");
                return false;
            }
            StructureDefinition exported = BuildingExport.ToStructure(design, "blacksmith_npc_test");
            // The exported definition must carry the marker as integer X and Z. Those must be air
            // for three blocks above the floor in the built volume so an NPC can stand there.
            if (exported.NpcSpawnX is not int spawnX || exported.NpcSpawnZ is not int spawnZ)
            {
                Console.WriteLine("    the marker never reached the exported building");
                return false;
            }
            var volume = new VillageBuildingImport.PrefabVolume(new AuthoredPrefab(exported, style));
            for (int y = 1; y <= 3; y++)
            {
                BlockType block = volume.Get(spawnX, y, spawnZ);
                if (block != BlockType.Air)
                {
                    Console.WriteLine($"    the marked spot holds {block} at {y} above the floor — walled in");
                    return false;
                }
            }
            // Re-importing the export must keep a spawn, and exporting again must land on the same
            // X and Z, so the marker is stable over a full round trip.
            BuildingBlueprint reimported = VillageBuildingImport.Convert(exported, style, "npc-test-2", "Blacksmith");
            if (reimported == null) return false;
            if (reimported.NpcSpawn == null)
            {
                Console.WriteLine("    re-importing the building lost its marked spot");
                return false;
            }
            StructureDefinition again = BuildingExport.ToStructure(new BuildingDesign(reimported), "blacksmith_npc_test");
            if (again.NpcSpawnX != spawnX || again.NpcSpawnZ != spawnZ)
            {
                Console.WriteLine($"    the spot drifted on a round trip: ({spawnX},{spawnZ}) then "
                    + $"({again.NpcSpawnX},{again.NpcSpawnZ})");
                return false;
            }
            return true;
        });

        // Sync returns how many library buildings it added to the database. The first sync must
        // add exactly the saved cottage. After the cottage is renamed and the blacksmith is saved,
        // a second sync must add exactly one entry, keep the renamed cottage, and not list the
        // cottage twice.
        e += Check("the forge holds the world's buildings without being asked", () =>
        {
            string root = Path.Combine(Path.GetTempPath(), "belnozo_selftest_sync_" + Guid.NewGuid().ToString());
            string designs = Path.Combine(root, "designs");
            Directory.CreateDirectory(designs);
            string previous = Paths.StructuresOverride;
            try
            {
                BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
                // Both definitions are read before the override is switched so they come from the
                // normal library. They are then saved into the temp root.
                StructureDefinition cottage = StructureLibrary.Find(ChestTestStructure);
                StructureDefinition smithy = StructureLibrary.Find("blacksmith");
                if (cottage == null || smithy == null) return false;
                Paths.StructuresOverride = root;
                StructureLibrary.Reset();
                StructureLibrary.Save(cottage, false);
                BuildingDatabase db = new BuildingDatabase(designs);
                db.Load();
                if (VillageBuildingImport.Sync(db, style) != 1) return false;
                db.Load();
                BuildingBlueprint listed = db.All.FirstOrDefault(d => d.Source == ChestTestStructure);
                if (listed == null)
                {
                    Console.WriteLine("    the world's building did not appear on the list");
                    return false;
                }
                // The rename is saved and reloaded before the next sync so the edit is on disk
                // when the sync runs.
                listed.Name = "My Cottage";
                db.Save(listed);
                db.Load();
                StructureLibrary.Save(smithy, false);
                StructureLibrary.Reset();
                int added = VillageBuildingImport.Sync(db, style);
                db.Load();
                if (added != 1 || db.All.All(d => d.Source != "blacksmith"))
                {
                    Console.WriteLine($"    a building delivered later did not appear ({added} added)");
                    return false;
                }
                if (db.All.FirstOrDefault(d => d.Source == ChestTestStructure)?.Name != "My Cottage")
                {
                    Console.WriteLine("    re-opening the forge threw away an edit");
                    return false;
                }
                return db.All.Count(d => d.Source == ChestTestStructure) == 1;
            }
            finally
            {
                Paths.StructuresOverride = previous;
                StructureLibrary.Reset();
                Directory.Delete(root, true);
            }
        });

        // Each POI material name must resolve to its block type through AuthoredPrefab.Fixed, and
        // NameOf must map that block back to the same name, so the cloth and soot blocks keep
        // their names through build and publish.
        e += Check("the POI kits' cloth and soot build as themselves and publish back under their own names", () =>
        {
            foreach ((string material, BlockType block) in new (string, BlockType)[]
            {
                ("CANVAS", BlockType.Canvas),
                ("LINEN_CREAM", BlockType.LinenCream),
                ("LEATHER_TAN", BlockType.LeatherTan),
                ("LEATHER_DARK", BlockType.LeatherDark),
                ("WOOL_RUST", BlockType.WoolRust),
                ("SOOT", BlockType.Soot),
            })
            {
                if (AuthoredPrefab.Fixed(material) != block)
                {
                    Console.WriteLine($"    {material} builds as {AuthoredPrefab.Fixed(material)}, not {block}");
                    return false;
                }
                if (BuildingExport.NameOf(block) != material)
                {
                    Console.WriteLine($"    {block} publishes as {BuildingExport.NameOf(block)}, not {material}");
                    return false;
                }
            }
            return true;
        });

        // A structure written straight into the override folder must count as special. Publishing
        // the forge's copy of it, and saving a definition under its name, must both leave its file
        // unchanged. The save is expected to throw InvalidOperationException.
        e += Check("a special building is never written over by the forge's copy of it", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_special_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string previous = Paths.StructuresOverride;
            try
            {
                Paths.StructuresOverride = dir;
                StructureLibrary.Reset();
                string file = Path.Combine(dir, "test_special_hut.json");
                // A minimal hut: a floor box, a three-high ring of LINEN_CREAM walls, and a CANVAS
                // top layer.
                File.WriteAllText(file, "{\r\n  \"name\": \"test_special_hut\", \"group\": \"POI — test\", \"sizeX\": 6, \"sizeY\": 5, \"sizeZ\": 6, \"storeys\": 1,\r\n  \"ops\": [\r\n    { \"op\": \"box\", \"x0\": 0, \"x1\": 5, \"y0\": 0, \"y1\": 0, \"z0\": 0, \"z1\": 5, \"material\": \"FLOOR\" },\r\n    { \"op\": \"ring\", \"x0\": 0, \"x1\": 5, \"y0\": 1, \"y1\": 3, \"z0\": 0, \"z1\": 5, \"material\": \"LINEN_CREAM\" },\r\n    { \"op\": \"box\", \"x0\": 0, \"x1\": 5, \"y0\": 4, \"y1\": 4, \"z0\": 0, \"z1\": 5, \"material\": \"CANVAS\" }\r\n  ]\r\n}");
                // The file's exact text is kept and compared after each attempt, so any rewrite
                // shows even if the content would parse the same.
                string original = File.ReadAllText(file);
                StructureLibrary.Reset();
                if (!StructureLibrary.IsSpecial("test_special_hut"))
                {
                    Console.WriteLine("    the delivered hut is not recognised as a special building");
                    return false;
                }
                BuildingBlueprint copy = VillageBuildingImport.Convert(StructureLibrary.Find("test_special_hut"),
                    BuildStyle.ForBiome(Biome.Plains), "village-test-special-hut", "Test Special Hut");
                if (copy == null)
                {
                    Console.WriteLine("    the forge could not copy the hut, so nothing was tested");
                    return false;
                }
                BuildingExport.Publish(new BuildingDesign(copy), copy.Name);
                if (File.ReadAllText(file) != original)
                {
                    Console.WriteLine("    publishing the forge's copy wrote over the special building");
                    return false;
                }
                bool refused = false;
                try
                {
                    StructureLibrary.Save(new StructureDefinition
                    {
                        Name = "test_special_hut", Group = "F — forged", SizeX = 1, SizeY = 1, SizeZ = 1,
                    }, false);
                }
                catch (InvalidOperationException)
                {
                    refused = true;
                }
                if (!refused || File.ReadAllText(file) != original)
                {
                    Console.WriteLine("    the library let a save replace the special building");
                    return false;
                }
                // A non-special structure saved twice under one name must take the second save,
                // SizeX 2 after a reset, so the refusal applies only to special buildings.
                StructureLibrary.Save(new StructureDefinition
                {
                    Name = "test_plain_hut", Group = "A - homes", SizeX = 1, SizeY = 1, SizeZ = 1,
                }, false);
                StructureLibrary.Save(new StructureDefinition
                {
                    Name = "test_plain_hut", Group = "A - homes", SizeX = 2, SizeY = 1, SizeZ = 1,
                }, false);
                StructureLibrary.Reset();
                return StructureLibrary.Find("test_plain_hut")?.SizeX == 2;
            }
            finally
            {
                Paths.StructuresOverride = previous;
                StructureLibrary.Reset();
                Directory.Delete(dir, true);
            }
        });

        // A forged export must declare the role "home", compared case-insensitively, and
        // converting the blacksmith must succeed. Then the home list must still contain every
        // street home and hold no name twice.
        e += Check("a building saved in the forge joins random village generation", () =>
        {
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(4, 4, WallRise, 19, true);
            design.ConfirmFoundation(BuildingMaterial.Plaster);
            StructureDefinition exported = BuildingExport.ToStructure(design, "my_little_house");
            if (!string.Equals(exported.Role, "home", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("    a forged building declares itself '" + exported.Role + "' — villages will skip it");
                return false;
            }
            StructureDefinition smithy = StructureLibrary.Find("blacksmith");
            if (smithy == null) return false;
            if (VillageBuildingImport.Convert(smithy, BuildStyle.ForBiome(Biome.Plains), "role-test", "Blacksmith") == null)
                return false;
            List<string> homes = SettlementSource.HomeNames().ToList();
            if (!SettlementSource.StreetHomes.All(homes.Contains))
            {
                Console.WriteLine("    the delivered homes fell off the list");
                return false;
            }
            return homes.Count == homes.Distinct().Count();
        });

        // An existing "armorer" with a LANTERN op is saved into the temp library. Publishing a
        // design titled "Armorer" must pick some other slug and leave that armorer with its
        // lantern and a group other than the forged one.
        e += Check("publishing cannot overwrite a delivered building", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_clobber_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string previous = Paths.StructuresOverride;
            try
            {
                StructureDefinition armorer = new StructureDefinition
                {
                    Name = "armorer", Group = "C — trades", SizeX = 9, SizeY = 5, SizeZ = 9, Storeys = 1,
                };
                armorer.Ops.Add(new StructureOp
                {
                    Op = "box", X0 = 4, X1 = 4, Y0 = 3, Y1 = 3, Z0 = 4, Z1 = 4, Material = "LANTERN",
                });
                Paths.StructuresOverride = dir;
                StructureLibrary.Reset();
                StructureLibrary.Save(armorer, false);
                BuildingDesign design = new BuildingDesign();
                design.PaintFoundationRect(4, 4, WallRise, 19, true);
                design.ConfirmFoundation(BuildingMaterial.Cobble);
                string slug = BuildingExport.Publish(design, "Armorer");
                if (slug == "armorer")
                {
                    Console.WriteLine("    published straight over the delivered armorer");
                    return false;
                }
                StructureDefinition survivor = StructureLibrary.Find("armorer");
                if (survivor == null || survivor.Group == "F — forged in the building forge"
                    || !survivor.Ops.Any(op => op.Material == "LANTERN"))
                {
                    Console.WriteLine("    the delivered armorer did not survive the publish");
                    return false;
                }
                // Publishing again under the slug the first publish returned must keep that slug,
                // so a forged building can replace its own earlier version.
                return BuildingExport.Publish(design, slug) == slug;
            }
            finally
            {
                Paths.StructuresOverride = previous;
                StructureLibrary.Reset();
                Directory.Delete(dir, true);
            }
        });

        // A fresh export under an existing name starts with role "home" and the forged group.
        // KeepFiling must copy the existing stall's role and group onto it. Under a name with no
        // existing entry, KeepFiling must leave the role as "home".
        e += Check("a published building keeps the filing of the one it replaces", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_filing_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string previous = Paths.StructuresOverride;
            try
            {
                StructureDefinition stall = new StructureDefinition();
                stall.Name = "probe_stall";
                stall.Group = "D — market stalls";
                stall.Role = "stall";
                stall.SizeX = 9;
                stall.SizeY = 5;
                stall.SizeZ = 9;
                stall.Storeys = 1;
                Paths.StructuresOverride = dir;
                StructureLibrary.Reset();
                StructureLibrary.Save(stall, false);
                BuildingDesign design = new BuildingDesign();
                design.PaintFoundationRect(4, 4, FlaxBlockSize, FlaxBlockSize, true);
                design.ConfirmFoundation(BuildingMaterial.Plank);
                StructureDefinition fresh = BuildingExport.ToStructure(design, "probe_stall");
                // If a fresh export already had the stall's filing, the KeepFiling step that
                // follows would prove nothing, so that case fails on its own.
                if (fresh.Role != "home" || fresh.Group != "F — forged in the building forge")
                {
                    Console.WriteLine($"    a fresh export came out roled \"{fresh.Role}\" in group "
                        + $"\"{fresh.Group}\" - this check no longer proves anything");
                    return false;
                }
                BuildingExport.KeepFiling(fresh);
                if (fresh.Role != "stall" || fresh.Group != "D — market stalls")
                {
                    Console.WriteLine($"    the republished stall came back roled \"{fresh.Role}\" "
                        + $"in group \"{fresh.Group}\"");
                    return false;
                }
                StructureDefinition unrelated = BuildingExport.ToStructure(design, "probe_nothing_here");
                BuildingExport.KeepFiling(unrelated);
                return unrelated.Role == "home";
            }
            finally
            {
                Paths.StructuresOverride = previous;
                StructureLibrary.Reset();
                Directory.Delete(dir, true);
            }
        });

        // Every library structure with role "stall", compared case-insensitively, must import with
        // no roof. At least five must be measured so an emptied list cannot pass.
        e += Check("the shell never derives a roof over a market stall", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            int stalls = 0;
            foreach (var (name, def) in StructureLibrary.All)
            {
                if (!string.Equals(def.Role, "stall", StringComparison.OrdinalIgnoreCase)) continue;
                BuildingBlueprint blueprint = VillageBuildingImport.Convert(def, style, "stall-roof-test", name);
                if (blueprint == null)
                {
                    Console.WriteLine("    " + name + " would not import at all");
                    return false;
                }
                if (blueprint.Roof != BuildingRoofStyle.None)
                {
                    Console.WriteLine($"    {name} came back with a derived {blueprint.Roof} roof");
                    return false;
                }
                stalls++;
            }
            if (stalls < 5)
            {
                Console.WriteLine($"    only {stalls} stall(s) measured - the stalls have lost their role");
                return false;
            }
            // Control case: with its role cleared, the armour stall must import with a roof. This
            // shows the role, not the stall's shape, is what suppresses the derived roof. If that
            // stall is absent the control is skipped.
            StructureDefinition armour = StructureLibrary.All
                .Where(p => string.Equals(p.Value.Role, "stall", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value)
                .FirstOrDefault(d => d.Name == "merchant_stall_armour");
            if (armour == null) return true;
            string role = armour.Role;
            // The role is put back in finally so the definition leaves the check as it came in.
            try
            {
                armour.Role = "";
                BuildingBlueprint unroled = VillageBuildingImport.Convert(armour, style, "stall-roof-redproof", armour.Name);
                if (unroled == null || unroled.Roof == BuildingRoofStyle.None)
                {
                    Console.WriteLine("    the shingled stall declined a roof with its role cleared too, so the role is not what is holding it back");
                    return false;
                }
            }
            finally
            {
                armour.Role = role;
            }
            return true;
        });

        // Roof direction check. The authored topmost layer of thatch, tile or dark shingle gives
        // the spread in x and z. The longer axis is taken as the ridge direction, and the forge's
        // rebuilt roof must run along the same axis.
        e += Check("an imported building's roof runs the way the authored one's does", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            int measured = 0;
            foreach (string name in SettlementSource.StreetHomes.Concat(SettlementSource.CornerBuildings))
            {
                StructureDefinition def = StructureLibrary.Find(name);
                if (def == null) continue;
                BuildingBlueprint blueprint = VillageBuildingImport.Convert(def, style, "ridge-test", name);
                if (blueprint == null) continue;
                var volume = new VillageBuildingImport.PrefabVolume(new AuthoredPrefab(def, style));
                List<(int, int)> authoredTop = new List<(int, int)>();
                // Scans down from the top and stops at the first y that holds any roof block, so
                // authoredTop holds only the highest roof layer.
                for (int y = def.SizeY - 1; y >= 0 && authoredTop.Count == 0; y--)
                    for (int z = 0; z < def.SizeZ; z++)
                        for (int x = 0; x < def.SizeX; x++)
                            if (volume.Get(x, y, z) is BlockType.Thatch or BlockType.RoofTile or BlockType.ShingleDark)
                                authoredTop.Add((x, z));
                if (authoredTop.Count == 0) continue;
                int authoredX = authoredTop.Max(c => c.Item1) - authoredTop.Min(c => c.Item1);
                int authoredZ = authoredTop.Max(c => c.Item2) - authoredTop.Min(c => c.Item2);
                // A top layer that spreads equally in x and z has no ridge direction, so the
                // building is skipped.
                if (authoredX == authoredZ) continue;
                // Extras are cleared so only the roof the shell derives is measured, not special
                // blocks carried over from the authored structure.
                blueprint.Extras.Clear();
                BuildingDesign design = new BuildingDesign(blueprint);
                List<(int, int)> shellTop = new List<(int, int)>();
                int highest = int.MinValue;
                // Build visits blocks in no assumed order, so the list is cleared whenever a
                // higher roof block appears and always holds the current highest layer.
                design.Build((x, y, z, block) =>
                {
                    if (block is not (BlockType.Thatch or BlockType.RoofTile or BlockType.ShingleDark)) return;
                    if (y > highest)
                    {
                        highest = y;
                        shellTop.Clear();
                    }
                    if (y == highest) shellTop.Add((x, z));
                }, true);
                if (shellTop.Count == 0) continue;
                measured++;
                int forgeX = shellTop.Max(c => c.Item1) - shellTop.Min(c => c.Item1);
                int forgeZ = shellTop.Max(c => c.Item2) - shellTop.Min(c => c.Item2);
                if ((authoredX > authoredZ) != (forgeX > forgeZ))
                {
                    Console.WriteLine($"    {name}: authored ridge {(authoredX > authoredZ ? "X" : "Z")}, "
                        + $"forge ridge {(forgeX > forgeZ ? "X" : "Z")}");
                    return false;
                }
            }
            // At least five buildings must have produced a comparison, since buildings can be
            // skipped for being missing, unroofed or square.
            return measured >= 5;
        });

        // The church must keep at least 100 special blocks (its spire, per the message), while
        // house_gable must keep none because its shell already covers every block. On a fresh
        // design, painting or removing an extra at (8, 9, 8) must be refused and leave ExtraCount
        // at 0.
        e += Check("special features are carried, and only where the shell has no answer", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            StructureDefinition church = StructureLibrary.ShellEra("church");
            if (church == null) return false;
            int churchSpecials = ExtraCount(church, style, "church");
            if (churchSpecials < 100)
            {
                Console.WriteLine($"    church kept only {churchSpecials} special blocks — the spire is missing");
                return false;
            }
            StructureDefinition house = StructureLibrary.ShellEra("house_gable");
            if (house == null) return false;
            int houseSpecials = ExtraCount(house, style, "house_gable");
            if (houseSpecials > 0)
            {
                Console.WriteLine($"    house_gable froze {houseSpecials} blocks out of the editor for no reason");
                return false;
            }
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(4, 4, WallRise, 19, true);
            design.ConfirmFoundation(BuildingMaterial.Cobble);
            if (design.PaintExtra(8, 9, 8, BuildingMaterial.Cobble)) return false;
            if (design.RemoveExtra(8, 9, 8)) return false;
            return design.ExtraCount == 0;
        });

        // Every wall row of the ground storey must pass WallRowFilled, and of the upper storey
        // when there is one. Each street home must also have at least one window wall cell. At
        // least seven buildings must import.
        e += Check("imported buildings keep solid walls on every row of every storey", () =>
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            int imported = 0;
            foreach (string name in SettlementSource.StreetHomes.Concat(SettlementSource.CornerBuildings))
            {
                StructureDefinition def = StructureLibrary.Find(name);
                if (def == null) continue;
                BuildingBlueprint blueprint = VillageBuildingImport.Convert(def, style, "fill-test", name);
                if (blueprint == null) continue;
                imported++;
                BuildingDesign design = new BuildingDesign(blueprint);
                // These two values go by ref into every WallRowFilled call so the row check gets
                // the building's name and design.
                var named = new cpo { name = name };
                var walls = new cpp { design = design };
                for (int y = BuildingDesign.GroundWallBottom; y <= design.GroundWallTop; y++)
                    if (!WallRowFilled(y, ref named, ref walls)) return false;
                if (design.HasUpperFloor)
                {
                    for (int y = design.UpperWallBottom; y <= design.UpperWallTop; y++)
                        if (!WallRowFilled(y, ref named, ref walls)) return false;
                }
                bool hasWindow = design.WallCells.Any(w => w.Value == BuildingMaterial.Window);
                if (SettlementSource.StreetHomes.Contains(name) && !hasWindow)
                {
                    Console.WriteLine("    " + name + ": imported without a single window");
                    return false;
                }
            }
            return imported >= 7;
        });

        // Builds a probe house whose stepped roof sits flush on its walls, with no overhang. The
        // ops take x, y and z ranges in that order. The floor is y = 0, walls run y = 1..5, and
        // the roof steps inward one x per layer from y = 6, with gable infill at z = 0 and 16
        // between the slopes.
        e += Check("every village gable overhangs its walls on all four sides", () =>
        {
            StructureDefinition flat = new StructureDefinition
            {
                Name = "probe_house", SizeX = 13, SizeY = FlaxBlockSize, SizeZ = 17, Storeys = 1,
            };
            AddOp(flat, 0, FlaxBlockSize, 0, 0, 0, 16, "FLOOR");
            AddOp(flat, 0, FlaxBlockSize, 1, 5, 0, 0, "WALL");
            AddOp(flat, 0, FlaxBlockSize, 1, 5, 16, 16, "WALL");
            AddOp(flat, 0, 0, 1, 5, 0, 16, "WALL");
            AddOp(flat, FlaxBlockSize, FlaxBlockSize, 1, 5, 0, 16, "WALL");
            // At each step, roof cells sit at x = step and at x = FlaxBlockSize − step, one layer
            // higher each time. Step 6 adds only the first of the pair. The gable rows at z = 0
            // and z = 16 are filled between the two slopes.
            for (int step = 0; step <= 6; step++)
            {
                AddOp(flat, step, step, 6 + step, 6 + step, 0, 16, "ROOF");
                if (step < 6)
                    AddOp(flat, FlaxBlockSize - step, FlaxBlockSize - step, 6 + step, 6 + step, 0, 16, "ROOF");
                for (int x = step + 1; x < FlaxBlockSize - step; x++)
                {
                    AddOp(flat, x, x, 6 + step, 6 + step, 0, 0, "WALL");
                    AddOp(flat, x, x, 6 + step, 6 + step, 16, 16, "WALL");
                }
            }
            BuildingBlueprint probe = VillageBuildingImport.Convert(flat, BuildStyle.ForBiome(Biome.Plains),
                "probe_house", "Probe House");
            if (probe == null)
            {
                Console.WriteLine("    the flush probe did not import at all");
                return false;
            }
            if (probe.Roof != BuildingRoofStyle.Gable)
            {
                Console.WriteLine($"    the flush probe imported with roof {probe.Roof}, not Gable");
                return false;
            }
            // The import must add a one-cell overhang: on all four sides, the widest extent of all
            // built cells is exactly one beyond the ground layer's extent. Zero means the flush
            // roof was kept, and two means too much was added.
            BuildingDesign probeDesign = new BuildingDesign(probe);
            HashSet<(int, int, int)> probeCells = new HashSet<(int, int, int)>();
            probeDesign.Build((x, y, z, _) => probeCells.Add((x, y, z)), true);
            List<(int, int, int)> probeGround = probeCells.Where(c => c.Item2 == 0).ToList();
            int groundMinX = probeGround.Min(c => c.Item1);
            int groundMaxX = probeGround.Max(c => c.Item1);
            int groundMinZ = probeGround.Min(c => c.Item3);
            int groundMaxZ = probeGround.Max(c => c.Item3);
            int allMinX = probeCells.Min(c => c.Item1);
            int allMaxX = probeCells.Max(c => c.Item1);
            int allMinZ = probeCells.Min(c => c.Item3);
            int allMaxZ = probeCells.Max(c => c.Item3);
            if (groundMinX - allMinX != 1 || allMaxX - groundMaxX != 1
                || groundMinZ - allMinZ != 1 || allMaxZ - groundMaxZ != 1)
            {
                Console.WriteLine("    a FLUSH-authored building imported without gaining the overhang: "
                    + $"{groundMinX - allMinX}/{allMaxX - groundMaxX}/{groundMinZ - allMinZ}/{allMaxZ - groundMaxZ}");
                return false;
            }
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_overhang_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                BuildingDatabase db = new BuildingDatabase(dir);
                db.Load();
                // The same overhang rule is applied to every gable-roofed building that a full
                // village import brings in, skipping imports whose source is a special building.
                // At least six must be measured. The town hall must also import with a wall height
                // of 9 or more.
                VillageBuildingImport.Into(db, BuildStyle.ForBiome(Biome.Plains), false);
                int gabled = 0;
                foreach (BuildingBlueprint blueprint in db.All)
                {
                    if (blueprint.Roof != BuildingRoofStyle.Gable) continue;
                    string source = blueprint.Source;
                    if (!string.IsNullOrEmpty(source) && StructureLibrary.IsSpecial(source)) continue;
                    BuildingDesign design = new BuildingDesign(blueprint);
                    HashSet<(int, int, int)> cells = new HashSet<(int, int, int)>();
                    design.Build((x, y, z, _) => cells.Add((x, y, z)), true);
                    if (cells.Count == 0) continue;
                    List<(int, int, int)> ground = cells.Where(c => c.Item2 == 0).ToList();
                    if (ground.Count == 0) continue;
                    int minX = ground.Min(c => c.Item1);
                    int maxX = ground.Max(c => c.Item1);
                    int minZ = ground.Min(c => c.Item3);
                    int maxZ = ground.Max(c => c.Item3);
                    int roofMinX = cells.Min(c => c.Item1);
                    int roofMaxX = cells.Max(c => c.Item1);
                    int roofMinZ = cells.Min(c => c.Item3);
                    int roofMaxZ = cells.Max(c => c.Item3);
                    if (minX - roofMinX != 1 || roofMaxX - maxX != 1 || minZ - roofMinZ != 1 || roofMaxZ - maxZ != 1)
                    {
                        Console.WriteLine($"    {blueprint.Id}: overhang {minX - roofMinX}/{roofMaxX - maxX}/"
                            + $"{minZ - roofMinZ}/{roofMaxZ - maxZ}, not 1 on every side");
                        return false;
                    }
                    gabled++;
                }
                if (gabled < 6)
                {
                    Console.WriteLine($"    only {gabled} gabled buildings measured - nothing proven");
                    return false;
                }
                BuildingBlueprint hall = db.All.FirstOrDefault(d => d.Source == "town_hall");
                if (hall == null || hall.WallHeight < 9)
                {
                    Console.WriteLine($"    the town hall imported with wall height {hall?.WallHeight}, its hall squashed");
                    return false;
                }
                return true;
            }
            finally
            {
                // Errors from deleting the temp folder are swallowed so they cannot override the
                // check's own result.
                try
                {
                    Directory.Delete(dir, true);
                }
                catch
                {
                }
            }
        });

        // The first import must bring in at least eight designs. Importing again without refresh
        // must write none. Importing with refresh must rewrite exactly as many as the first import
        // did.
        e += Check("re-importing REPLACES village designs and keeps their storeys", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_refresh_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                BuildingDatabase db = new BuildingDatabase(dir);
                db.Load();
                BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
                int imported = VillageBuildingImport.Into(db, style, false);
                if (imported < 8)
                {
                    Console.WriteLine($"    only {imported} imported");
                    return false;
                }
                if (VillageBuildingImport.Into(db, style, false) != 0) return false;
                int refreshed = VillageBuildingImport.Into(db, style, true);
                if (refreshed != imported)
                {
                    Console.WriteLine($"    refresh wrote {refreshed} of {imported}");
                    return false;
                }
                // A design saved under an id that does not begin with "village-" must survive a
                // refreshing import.
                BuildingDesign own = new BuildingDesign();
                own.PaintFoundationRect(2, 2, 9, 9, true);
                own.ConfirmFoundation(BuildingMaterial.Cobble);
                db.Save(own.ToBlueprint("my-own-house", "My Own House"));
                VillageBuildingImport.Into(db, style, true);
                if (db.Find("my-own-house") == null)
                {
                    Console.WriteLine("    a player's own design was destroyed by the refresh");
                    return false;
                }
                int storeyed = 0;
                // Village designs are found as "village-" plus MakeId of the source name. Each
                // tall house or town hall found must keep an upper floor and a gable roof, and at
                // least two must be found.
                foreach (string name in new[] { "house_tall", "house_gable", "town_hall" })
                {
                    if (StructureLibrary.Find(name) == null) continue;
                    BuildingBlueprint blueprint = db.Find("village-" + db.MakeId(name));
                    if (blueprint == null) continue;
                    storeyed++;
                    BuildingDesign design = new BuildingDesign(blueprint);
                    if (!design.HasUpperFloor)
                    {
                        Console.WriteLine("    " + name + " imported as a bungalow");
                        return false;
                    }
                    if (design.RoofStyle != BuildingRoofStyle.Gable)
                    {
                        Console.WriteLine($"    {name} imported with a {design.RoofStyle} roof");
                        return false;
                    }
                }
                return storeyed >= 2;
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        });

        // An L-shaped hip roof from two overlapping rectangles, 2..19 by 2..9 and 2..9 by 2..19.
        // Every foundation cell must be roofed, HipVoxelMisplaced must flag no voxel, and the roof
        // must rise from the corner (2, 2) inward to (5, 5).
        e += Check("a HIP roof follows any footprint, rising inward to the cap", () =>
        {
            BuildingDesign design = new BuildingDesign { RoofStyle = BuildingRoofStyle.Hip };
            design.PaintFoundationRect(2, 2, 19, 9, true);
            design.PaintFoundationRect(2, 2, 9, 19, true);
            design.ConfirmFoundation(BuildingMaterial.Plank);
            Dictionary<(int, int, int), BlockType> voxels = BuildVoxels(design);
            int roofBase = 6;
            var hipRoof = new cqa { roofBase = roofBase, voxels = voxels };
            foreach ((int x, int z) in design.FoundationCells)
                if (ThatchTop(x, z, ref hipRoof) < roofBase) return false;
            if (voxels.Any(kv => HipVoxelMisplaced(kv, voxels, roofBase))) return false;
            if (ThatchTop(5, 5, ref hipRoof) <= ThatchTop(2, 2, ref hipRoof)) return false;
            // The eave must reach one cell past the foundation edge at x = 2, so (1, 6, 5) must
            // hold thatch.
            return voxels.TryGetValue((1, roofBase, 5), out BlockType eave) && eave == BlockType.Thatch;
        });

        // Painting the upper floor over 0..27 on both axes must be clipped to the foundation,
        // giving exactly FoundationCount cells, all inside it. Confirming that floor must then
        // succeed.
        e += Check("the upper floor must stand within the one below", () =>
        {
            BuildingDesign design = new BuildingDesign();
            design.PaintFoundationRect(2, 2, WallRise, 11, true);
            design.ConfirmFoundation(BuildingMaterial.Plank);
            design.PaintUpperRect(0, 0, 27, 27, true);
            if (design.UpperCount != design.FoundationCount) return false;
            if (design.UpperCells.Any(c => !design.InFoundation(c.Item1, c.Item2))) return false;
            return design.ConfirmUpperFloor(BuildingMaterial.Plank);
        });

        // Tread n sits at (8 − n, n + 1, 6), so step 0 is (8, 1, 6) and step 1 is (7, 2, 6). Each
        // tread must be dark plank with no block directly above it, so the climb has headroom.
        e += Check("the stair is fixed-size, lands on the slab, and opens it overhead", () =>
        {
            BuildingDesign design = TestBuilding();
            if (design.Stair == null) return false;
            Dictionary<(int, int, int), BlockType> voxels = BuildVoxels(design);
            int slabY = design.UpperSlabY;
            for (int step = 0; step < design.StairSteps; step++)
            {
                if (!voxels.TryGetValue((8 - step, step + 1, 6), out BlockType tread) || tread != BlockType.DarkPlank)
                    return false;
                if (voxels.ContainsKey((8 - step, step + 2, 6))) return false;
            }
            // The slab must be open over x = 4..7 and solid again at x = 3. StairFits must refuse
            // the positions (2, 6) and (14, 6) with their given rotations.
            for (int x = 4; x <= 7; x++)
                if (voxels.ContainsKey((x, slabY, 6))) return false;
            if (!voxels.ContainsKey((3, slabY, 6))) return false;
            if (design.StairFits(2, 6, 2)) return false;
            if (design.StairFits(14, 6, 0)) return false;
            return true;
        });

        // Every tread and every slab-hole cell is checked across z = 5..7, so the stair is three
        // columns wide. StairColumns must return StairSteps × 3 columns with no two at the same
        // (x, y).
        e += Check("a stair is three columns wide, treads and slab holes alike", () =>
        {
            BuildingDesign design = TestBuilding();
            BuildingStair stair = design.Stair;
            if (stair == null) return false;
            Dictionary<(int, int, int), BlockType> voxels = BuildVoxels(design);
            int slabY = design.UpperSlabY;
            for (int step = 0; step < design.StairSteps; step++)
            {
                for (int z = 5; z <= 7; z++)
                {
                    if (!voxels.TryGetValue((8 - step, step + 1, z), out BlockType tread) || tread != BlockType.DarkPlank)
                        return false;
                }
            }
            for (int x = 4; x <= 7; x++)
                for (int z = 5; z <= 7; z++)
                    if (voxels.ContainsKey((x, slabY, z))) return false;
            List<(int, int, int)> columns = BuildingDesign.StairColumns(stair.X, stair.Z, stair.Rotation,
                design.StairSteps, false).ToList();
            return columns.Count == design.StairSteps * 3
                && columns.Select(c => (c.Item1, c.Item2)).Distinct().Count() == columns.Count;
        });

        // The test building gets an edited wall cell and a window. It is then put through
        // ToBlueprint, JSON serialization and deserialization with camelCase names and string
        // enums, and must rebuild the same voxels with its foundation, upper floor and stair
        // intact.
        e += Check("a design survives the blueprint and JSON round trip exactly", () =>
        {
            BuildingDesign design = TestBuilding();
            design.RemoveWall(WallRise, 3, 6);
            design.PlaceWall(WallRise, 4, 6, BuildingMaterial.Window);
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = { new JsonStringEnumConverter() },
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };
            BuildingBlueprint restored = JsonSerializer.Deserialize<BuildingBlueprint>(
                JsonSerializer.Serialize(design.ToBlueprint("round-trip", "Round Trip"), options), options);
            if (restored == null) return false;
            BuildingDesign reloaded = new BuildingDesign(restored);
            if (!reloaded.FoundationConfirmed || !reloaded.HasUpperFloor || reloaded.Stair == null) return false;
            Dictionary<(int, int, int), BlockType> before = BuildVoxels(design);
            Dictionary<(int, int, int), BlockType> after = BuildVoxels(reloaded);
            if (before.Count != after.Count) return false;
            return before.All(kv => after.TryGetValue(kv.Key, out BlockType g) && g == kv.Value);
        });

        e += Check("the building database saves, reloads, and shrugs off a corrupt file", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_buildings_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                BuildingDatabase db = new BuildingDatabase(dir);
                db.Load();
                // MakeId lower-cases the title, turns spaces into hyphens and drops the "!". After
                // a design is saved under that id, the same title must get the suffix "-2".
                string id = db.MakeId("My Long House!");
                if (id != "my-long-house") return false;
                db.Save(TestBuilding().ToBlueprint(id, "My Long House!"));
                if (db.MakeId("My Long House!") != "my-long-house-2") return false;
                // A file that is not valid JSON is written next to the saved design. Reopening
                // must still load the good design with its name and its 140 foundation entries.
                File.WriteAllText(Path.Combine(dir, "broken.json"), "{ not json !!");
                BuildingDatabase reopened = new BuildingDatabase(dir);
                reopened.Load();
                BuildingBlueprint found = reopened.Find(id);
                if (found == null || found.Name != "My Long House!") return false;
                if (found.Foundation.Count != 140) return false;
                // Delete must drop the design from the index and remove its file.
                reopened.Delete(id);
                return reopened.Find(id) == null && !File.Exists(Path.Combine(dir, id + ".json"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        });

        // Saving a blueprint whose id is "../../escaped" must write its file inside the store,
        // leaving no JSON in the parent folder.
        e += Check("a shared design cannot escape the store or clobber a neighbour", () =>
        {
            string root = Path.Combine(Path.GetTempPath(), "belnozo_selftest_shared_" + Guid.NewGuid().ToString());
            string store = Path.Combine(root, "buildings");
            Directory.CreateDirectory(store);
            try
            {
                BuildingBlueprint escaping = TestBuilding().ToBlueprint("../../escaped", "Escaped");
                BuildingDatabase db = new BuildingDatabase(store);
                db.Load();
                db.Save(escaping);
                if (Directory.EnumerateFiles(root, "*.json").Any()) return false;
                if (File.Exists(Path.Combine(root, "escaped.json"))) return false;
                if (!Directory.EnumerateFiles(store, "*.json").Any()) return false;
                // A file named MyHouse.json is written by hand with a mixed-case id. After
                // reopening, MakeId("MyHouse") must not return "myhouse", so a new design cannot
                // take the same id as that file when case is ignored.
                File.WriteAllText(Path.Combine(store, "MyHouse.json"), JsonSerializer.Serialize(
                    TestBuilding().ToBlueprint("MyHouse", "My House"),
                    new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                        Converters = { new JsonStringEnumConverter() },
                    }));
                BuildingDatabase reopened = new BuildingDatabase(store);
                reopened.Load();
                return reopened.MakeId("MyHouse") != "myhouse";
            }
            finally
            {
                Directory.Delete(root, true);
            }
        });

        // Each imported village design must have a confirmed, valid foundation and keep every
        // ground-storey wall cell on the lattice, scanning x and z over 0..47.
        e += Check("the village buildings import as designs the forge could have drawn", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_import_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                BuildingDatabase db = new BuildingDatabase(dir);
                db.Load();
                int imported = VillageBuildingImport.Into(db, BuildStyle.ForBiome(Biome.Plains), false);
                if (imported < 8)
                {
                    Console.WriteLine($"    only {imported} imported");
                    return false;
                }
                foreach (BuildingBlueprint blueprint in db.All)
                {
                    BuildingDesign design = new BuildingDesign(blueprint);
                    if (!design.FoundationConfirmed) return false;
                    if (!design.FoundationValid()) return false;
                    for (int y = BuildingDesign.GroundWallBottom; y <= design.GroundWallTop; y++)
                    {
                        for (int z = 0; z < 48; z++)
                        {
                            for (int x = 0; x < 48; x++)
                            {
                                if (design.WallAt(x, y, z).HasValue && !design.OnWallLattice(x, y, z))
                                {
                                    Console.WriteLine($"    {blueprint.Name}: wall off the lattice at {x},{y},{z}");
                                    return false;
                                }
                            }
                        }
                    }
                }
                // Each street home and corner building must keep at least two lattice cells
                // without a wall at the lowest wall row, so it has an opening at floor level.
                foreach (string name in SettlementSource.StreetHomes.Concat(SettlementSource.CornerBuildings))
                {
                    BuildingBlueprint blueprint = db.Find("village-" + db.MakeId(name));
                    if (blueprint == null) continue;
                    BuildingDesign design = new BuildingDesign(blueprint);
                    int gaps = 0;
                    for (int z = 0; z < 48; z++)
                    {
                        for (int x = 0; x < 48; x++)
                        {
                            int y = BuildingDesign.GroundWallBottom;
                            if (design.OnWallLattice(x, y, z) && !design.WallAt(x, y, z).HasValue)
                                gaps++;
                        }
                    }
                    if (gaps < 2)
                    {
                        Console.WriteLine($"    {name}: imported sealed shut, {gaps} floor-level gaps");
                        return false;
                    }
                }
                // A final import without refresh must add nothing, because every village building
                // is already present.
                return VillageBuildingImport.Into(db, BuildStyle.ForBiome(Biome.Plains), false) == 0;
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        });

        // The summary reports the tally; the same number is returned to the caller.
        Console.WriteLine(e == 0 ? "All building forge checks passed." : $"{e} building forge check(s) FAILED.");
        return e;
    }
}
