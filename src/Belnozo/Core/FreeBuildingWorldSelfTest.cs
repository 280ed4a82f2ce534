/*
 * Stands every non-special shipped structure in the world after a round trip through
 * FreeBuilding.FromStructure and BuildingExport.ToStructure. Each one becomes an AuthoredPrefab in
 * the site's biome style and is placed at all four quarter turns, on one unplanned terrain from a
 * fixed seed at one site. Run builds this list once and hands it to four checks. Each check walks
 * every entry and prints the first structure and turn that breaks its rule. Every check fails on
 * an empty list, so a library with nothing to stand cannot pass silently. The door and pad checks
 * skip entries that have no door.
 */
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks of a free-form building standing in the world: each shipped structure is carried into the
/// free-form forge, published again and stood on real ground at every quarter turn, and the world's
/// feature must keep what it builds inside its footprint, stand its door on the footprint's edge
/// facing out, lay the door's pad outside it, and claim every column it builds on.
/// </summary>
internal static class FreeBuildingWorldSelfTest
{
    /// <summary>
    /// A fixed seed keeps the terrain, and so every footing, the same from run to run.
    /// </summary>
    private const int Seed = 4242;

    // Where the buildings are stood: the world's heart is always held up out of the water.
    private const int SiteX = 40, SiteZ = -30;

    public static int Run()
    {
        // The terrain is read only for the site's height and biome, and it is handed to each
        // feature.
        var terrain = TerrainGenerator.Unplanned(Seed);
        int ground = terrain.GetHeight(SiteX, SiteZ);
        BuildStyle style = BuildStyle.ForBiome(terrain.GetBiome(SiteX, SiteZ));
        var stood = new List<(string Name, StructureDefinition Published, StructureFeature Feature)>();
        // Ordinal ordering by key makes the list, and so the first failure printed, the same on
        // every run.
        foreach (var (name, shipped) in StructureLibrary.All.OrderBy(s => s.Key, StringComparer.Ordinal))
        {
            if (StructureLibrary.IsSpecial(shipped)) continue;
            // The published definition, not the shipped one, is what the checks measure, so the
            // free-form round trip is covered by every check.
            StructureDefinition published = BuildingExport.ToStructure(FreeBuilding.FromStructure(shipped), name);
            var prefab = new AuthoredPrefab(published, style);
            for (int turn = 0; turn < 4; turn++)
                stood.Add((name, published, new StructureFeature(prefab, terrain, SiteX, SiteZ, ground, turn, 1UL)));
        }

        int failed = 0;
        failed += Check("shipped structures carried through the free-form forge stand in the world at every quarter turn", () =>
        {
            // An empty list fails here as well as in the checks below.
            if (stood.Count > 0) return true;
            Console.WriteLine("    no shipped structure to stand, so nothing below was measured");
            return false;
        });
        failed += Check("a turned building's footprint swaps its width and depth on the odd quarter turns, and every cell it builds maps inside it", () => FootprintsHold(stood));
        failed += Check("the front door stands at the footprint's edge and its step leads out of the building", () => DoorsFaceOut(stood));
        failed += Check("the door's pad lies outside the footprint, on the door's own side", () => PadsOutside(stood));
        failed += Check("every column the building stands on is inside its footprint, and the feature claims the whole footprint", () => FootingClaimed(stood));
        return failed;
    }

    private static bool FootprintsHold(List<(string Name, StructureDefinition Published, StructureFeature Feature)> stood)
    {
        foreach (var (name, published, feature) in stood)
        {
            // Odd quarter turns, 1 and 3, swap the axes; for example, a 5x3 building at turn 1
            // must stand 3x5.
            bool odd = (feature.Rotation & 1) == 1;
            int wantX = odd ? published.SizeZ : published.SizeX, wantZ = odd ? published.SizeX : published.SizeZ;
            if (feature.WorldSizeX != wantX || feature.WorldSizeZ != wantZ)
            {
                Console.WriteLine($"    {name} turned {feature.Rotation}: a {published.SizeX}x{published.SizeZ} building stands {feature.WorldSizeX}x{feature.WorldSizeZ}");
                return false;
            }
            // Every local cell of the published size is mapped, not just the corners.
            for (int lz = 0; lz < published.SizeZ; lz++)
            {
                for (int lx = 0; lx < published.SizeX; lx++)
                {
                    var (x, z) = feature.ToWorldCell(lx, lz);
                    if (!feature.Footprint.Contains(x, z))
                    {
                        Console.WriteLine($"    {name} turned {feature.Rotation}: its cell ({lx},{lz}) lands at ({x},{z}), outside its footprint {feature.Footprint}");
                        return false;
                    }
                }
            }
        }
        // An empty list fails rather than passing with nothing checked.
        return stood.Count > 0;
    }

    private static bool DoorsFaceOut(List<(string Name, StructureDefinition Published, StructureFeature Feature)> stood)
    {
        int doors = 0;
        foreach (var (name, _, feature) in stood)
        {
            if (feature.DoorWorld() is not { } door) continue;
            doors++;
            // The door stands on the footprint's edge, or just past it where the design puts it there.
            bool onEdge = feature.Footprint.Expanded(1).Contains(door.X, door.Z);
            // The cell one step along the door's step must lie outside the footprint, and the step
            // must be a unit move along one axis.
            bool stepsOut = !feature.Footprint.Contains(door.X + door.StepX, door.Z + door.StepZ);
            if (!onEdge || !stepsOut || Math.Abs(door.StepX) + Math.Abs(door.StepZ) != 1)
            {
                Console.WriteLine($"    {name} turned {feature.Rotation}: its door at ({door.X},{door.Z}) steps ({door.StepX},{door.StepZ}) in a footprint {feature.Footprint}");
                return false;
            }
        }
        // If no stood structure has a door, the check fails rather than passing with nothing
        // checked.
        if (doors > 0) return true;
        Console.WriteLine("    no shipped structure authors a door, so nothing was measured");
        return false;
    }

    private static bool PadsOutside(List<(string Name, StructureDefinition Published, StructureFeature Feature)> stood)
    {
        foreach (var (name, _, feature) in stood)
        {
            if (feature.DoorWorld() is not { } door || feature.DoorPad is not { } pad) continue;
            // The first cell outside the building on the door's side.
            bool inside = feature.Footprint.Contains(door.X, door.Z);
            // A door inside the footprint looks one step further out, while a door already outside
            // is itself the first outside cell. For example, a door at (5,0) inside, stepping
            // (0,-1), needs a pad covering (5,-1).
            int outX = inside ? door.X + door.StepX : door.X, outZ = inside ? door.Z + door.StepZ : door.Z;
            // The pad must not overlap the footprint at all, yet it must cover that cell.
            if (pad.Overlaps(feature.Footprint) || !pad.Contains(outX, outZ))
            {
                Console.WriteLine($"    {name} turned {feature.Rotation}: its door pad {pad} against a footprint {feature.Footprint}, the door stepping out to ({outX},{outZ})");
                return false;
            }
        }
        return stood.Count > 0;
    }

    private static bool FootingClaimed(List<(string Name, StructureDefinition Published, StructureFeature Feature)> stood)
    {
        foreach (var (name, _, feature) in stood)
        {
            // The scan reaches four cells beyond the footprint on every side, so a column stood on
            // just outside it is caught.
            RectI around = feature.Footprint.Expanded(4);
            int standing = 0;
            for (int z = around.MinZ; z <= around.MaxZ; z++)
            {
                for (int x = around.MinX; x <= around.MaxX; x++)
                {
                    if (!feature.StandsOn(x, z)) continue;
                    standing++;
                    if (!feature.Footprint.Contains(x, z))
                    {
                        Console.WriteLine($"    {name} turned {feature.Rotation}: it stands on ({x},{z}), outside its footprint {feature.Footprint}");
                        return false;
                    }
                }
            }
            RectI bounds = feature.Bounds;
            // Bounds must hold both corners of the footprint, which for min/max rectangles means
            // it holds the whole footprint.
            bool claims = bounds.Contains(feature.Footprint.MinX, feature.Footprint.MinZ) && bounds.Contains(feature.Footprint.MaxX, feature.Footprint.MaxZ);
            // A count of zero means the building stands on nothing, which fails as well.
            if (standing == 0 || !claims)
            {
                Console.WriteLine($"    {name} turned {feature.Rotation}: it stands on {standing} columns and claims {bounds} round a footprint {feature.Footprint}");
                return false;
            }
        }
        return stood.Count > 0;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
