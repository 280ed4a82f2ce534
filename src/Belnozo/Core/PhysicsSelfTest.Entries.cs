using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The dungeon forge's own rules, run beside the asset forge's: the dungeon card's attack and
    /// DEATH rows, and the bindings a dungeon keeps for its rooms' resource and chest markers.
    /// Returns how many failed.
    /// </summary>
    public static int RunDungeonChecks()
    {
        int failures = RunDungeonCardAttackChecks();
        failures += Check("a dungeon binds a resource to each resource marker and a chest to each chest marker; binding again keeps the edits, and a marker taken out drops its binding while those after it keep theirs",
            DungeonBindings_SurviveMarkerRemoval);
        Console.WriteLine(failures == 0 ? "All dungeon forge checks passed." : $"{failures} dungeon forge check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// The Great Elderbough, as the place database holds it: every body its packs, boss and chests
    /// need can be walked to, its furniture stands on floors, the bench draws the whole tree, and a
    /// chest stands as high on the bench as in the world. Returns how many failed.
    /// </summary>
    public static int RunGreatBoughChecks()
    {
        PoiDatabase pois = new(Paths.Pois);
        pois.Load();
        var place = pois.Find(GreatBoughId);

        int failures = 0;
        failures += Check("the game's own body can walk the Great Elderbough to every pack, its boss and every chest inside its buildings",
            () => new clj { place = place }.EveryBodyCanBeReached());
        failures += Check("every piece of furniture in the Great Elderbough rests on a floor, out of the walls and clear of the others, and a chest is the one piece on its block",
            () => new clj { place = place }.FurnitureRestsOnFloors());
        failures += Check("the bench draws the whole tree through PoiPieces.AddBuilding, coarsened to fit its budget but never past 8 cells to a block, and a cottage stays in blocks",
            () => new clj { place = place }.BenchDrawsWholeTree());
        failures += Check("each of the tree's 28 interior chests stands as high over the ground on the bench as in the world",
            () => new clj { place = place }.ChestsStandAsInWorld());
        Console.WriteLine(failures == 0 ? "All Great Elderbough checks passed." : $"{failures} Great Elderbough check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// A person's gender, set at the mob forge: the GENDER row turns a friend into a woman, heard as
    /// her hum, and it reaches the design on disk. Returns how many failed.
    /// </summary>
    public static int RunGenderChecks()
    {
        int failures = Check("the GENDER row turns a friend into a woman: shown FEMALE, heard as her hum, and saved so she comes back off the disk a woman",
            GenderForge);
        Console.WriteLine(failures == 0 ? "All NPC gender checks passed." : $"{failures} NPC gender check(s) FAILED.");
        return failures;
    }

    /// <summary>The place the Great Elderbough's checks read.</summary>
    private sealed partial class clj
    {
        internal PoiBlueprint? place;
    }

    /// <summary>
    /// A place's buildings stood together as one structure, as the world stands them: each turned
    /// and anchored on its footprint, raised by its lift, later buildings over earlier ones, and
    /// its doors turned with it. The corner is the whole's lowest X and Z in the place's own
    /// cells; null for a place with no buildings or one naming a structure the library lacks.
    /// </summary>
    internal static (StructureDefinition Whole, int X, int Z)? GreatBoughWhole(PoiBlueprint place)
    {
        if (place.Buildings.Count == 0) return null;
        var placed = new List<(PoiBuilding Building, StructureDefinition Definition, int OriginX, int OriginZ)>();
        foreach (var building in place.Buildings)
        {
            if (StructureLibrary.Find(building.Structure) is not { } definition) return null;
            var (originX, originZ, _, _) = StructureFeature.Anchor(building.X, building.Z, definition.SizeX, definition.SizeZ, building.Rotation);
            placed.Add((building, definition, originX, originZ));
        }
        int cornerX = placed.Min(p => p.OriginX), cornerZ = placed.Min(p => p.OriginZ);

        var cells = new Dictionary<(int, int, int), string>();
        var doors = new List<StructureDoor>();
        foreach (var (building, definition, originX, originZ) in placed)
        {
            int lift = building.Lift ?? 0, turn = building.Rotation;
            (int X, int Z) Turned(int lx, int lz)
            {
                var (wx, wz) = StructureFeature.Cell(originX, originZ, definition.SizeX, definition.SizeZ, turn, lx, lz);
                return (wx - cornerX, wz - cornerZ);
            }
            foreach (var ((lx, ly, lz), material) in StructureCells.Of(definition).Blocks)
            {
                var (x, z) = Turned(lx, lz);
                cells[(x, ly + lift, z)] = material;
            }
            foreach (var door in definition.Doors)
            {
                var (ax, az) = Turned(door.X0, door.Z0);
                var (bx, bz) = Turned(door.X1, door.Z1);
                // The face turns clockwise with the building, as the door's outward step does.
                int face = Math.Max(0, Array.IndexOf(StructureSaleSign.Faces, door.Face));
                doors.Add(new StructureDoor
                {
                    Face = StructureSaleSign.Faces[(face + turn) & 3],
                    X0 = Math.Min(ax, bx), X1 = Math.Max(ax, bx),
                    Y0 = door.Y0 + lift, Y1 = door.Y1 + lift,
                    Z0 = Math.Min(az, bz), Z1 = Math.Max(az, bz),
                });
            }
        }
        if (cells.Count == 0) return null;
        var whole = new StructureDefinition
        {
            Name = place.Id,
            SizeX = cells.Keys.Max(c => c.Item1) + 1,
            SizeY = cells.Keys.Max(c => c.Item2) + 1,
            SizeZ = cells.Keys.Max(c => c.Item3) + 1,
            Ops = StructureCells.Boxes(cells),
            Doors = doors,
        };
        return (whole, cornerX, cornerZ);
    }

    /// <summary>The walk of a whole place, and what of it could not be stood beside.</summary>
    private struct clm
    {
        internal (StructureDefinition Whole, int X, int Z) whole;
        internal HashSet<(int, int, int)> reached;
        internal List<string> missed;
    }

    /// <summary>
    /// Whether the walk stood a body within two cells of a thing placed at the place's
    /// (<paramref name="x"/>, <paramref name="z"/>) with its feet <paramref name="rise"/> over the
    /// ground - the walk's course one above the ground's - and notes it missed when not.
    /// </summary>
    private static void mvo(string what, int x, int z, int rise, ref clm walk)
    {
        int tx = x - walk.whole.X, tz = z - walk.whole.Z, level = rise + 1;
        for (int dz = -2; dz <= 2; dz++)
            for (int dx = -2; dx <= 2; dx++)
                if (walk.reached.Contains((tx + dx, level, tz + dz))) return;
        walk.missed.Add($"{what} at tree cell ({tx},{tz}) on course {level}: nobody can stand beside it");
    }

    /// <summary>The blocks of a whole place, read for its floors and walls.</summary>
    private struct clo
    {
        internal IReadOnlyDictionary<(int, int, int), string> cells;
    }

    /// <summary>Whether the whole place holds a solid block at (<paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>).</summary>
    private static bool mvp(int x, int y, int z, ref clo floors)
        => floors.cells.TryGetValue((x, y, z), out string? material) && material != "DOOR" && BuildingPalette.IsSolid(material);
}
