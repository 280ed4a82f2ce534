namespace Belnozo.Items;

using Belnozo.World;
using System.Linq;

/// <summary>
/// Turns the carved light and fire blocks of a building into lamp and hearth
/// furniture the player can move, and lights the floors that come out of
/// furnishing dark. Furniture naming an asset the library does not know is
/// carried over untouched.
/// </summary>
public static class Relighting
{
    /// <summary>
    /// Asset ids of the three lamps and the two hearths.
    /// </summary>
    public const string WallLamp = "wall_lantern_bracket";
    public const string HangingLamp = "hanging_lantern";
    public const string FloorLamp = "floor_lantern";
    public const string Forge = "forge_firepot";
    public const string Fireplace = "fireplace_stone";

    /// <summary>
    /// The lamps a building is lit to: once the design holds this many, no
    /// further carved light is converted and nothing more is hung.
    /// </summary>
    public const int DefaultLamps = 2;
    public const int PerimeterSpacing = 8;
    public const int HangingCourses = 2;

    /// <summary>
    /// The fire blocks that become a forge or a fireplace.
    /// </summary>
    public static bool IsHearth(BlockType block)
    {
        return block == BlockType.Flame || block == BlockType.Ember;
    }

    public static bool IsLight(BlockType block)
    {
        return block == BlockType.Lantern;
    }

    /// <summary>
    /// Converts the carved lights and fires of a building into furniture,
    /// moves the lamps it already has, and hangs more round floors that
    /// were dark, up to <see cref="DefaultLamps"/>.
    /// </summary>
    public static RelightReport Apply(BuildingBlueprint print, bool hangPerimeter = true)
    {
        RelightReport report = new RelightReport();
        if (print.IsFreeForm)
        {
            return report;
        }
        var lights = print.Extras.Where(c => IsLight(c.Block))
            .Concat(print.Interior.Where(c => IsLight(c.Block))).ToList();
        var fires = print.Extras.Concat(print.Interior)
            .Where(c => IsHearth(c.Block)).ToList();
        if (lights.Count == 0 && fires.Count == 0 && !hangPerimeter)
        {
            return report;
        }

        // Save the lanterns before placing furniture, so refusal restores
        // them
        var keptExtras = new System.Collections.Generic.List<BuildingExtraCell>(print.Extras);
        var keptInterior = new System.Collections.Generic.List<BuildingExtraCell>(print.Interior);
        var keptFurniture = new System.Collections.Generic.List<BuildingFurnitureItem>(print.Furniture);
        print.Extras.RemoveAll(c => IsLight(c.Block));
        print.Interior.RemoveAll(c => IsLight(c.Block));
        report.Removed = lights.Count;
        print.Extras.RemoveAll(c => IsHearth(c.Block));
        print.Interior.RemoveAll(c => IsHearth(c.Block));
        var unknown = print.Furniture
            .Where(f => BuildingDesign.ResolveAsset(f.AssetId) == null).ToList();

        var design = new BuildingDesign(print);
        // Floors with no lit furniture before any lamp is moved.
        var dark = new System.Collections.Generic.HashSet<bool>();
        foreach (var upper in new[] { false, true })
        {
            if (LitColumns(design, upper).Count == 0)
            {
                dark.Add(upper);
            }
        }
        // Unknown assets are already counted in DroppedFurniture, so only drops beyond them mean
        // the building's own furniture failed to load; the blueprint is then put back whole.
        if (design.DroppedFurniture > unknown.Count)
        {
            report.Refused.Add(
                $"the building's own furniture will not load ({design.DroppedFurnitureReason})");
            Restore(print, keptExtras, keptInterior, keptFurniture);
            // Returns a fresh report holding only the load refusal, so nothing counted so far in
            // the discarded report reaches the caller.
            return new RelightReport { Refused = { report.Refused[0] } };
        }
        if (unknown.Count > 0)
        {
            report.Refused.Add(
                $"{unknown.Count} placement(s) name an asset the library has not got " +
                $"({string.Join(", ", unknown.Select(o => o.AssetId).Distinct())}) " +
                "- carried through untouched");
        }

        var walled = WalledColumns(design);

        Reseat(design, walled, DefaultLamps, report);
        report.Hearths = BuildHearths(design, walled, fires);

        var made = new System.Collections.Generic.HashSet<(int, int, bool)>();
        // Lights are taken in spread order, so when DefaultLamps cuts the loop short the lamps
        // that remain are far apart rather than bunched.
        foreach (var spot in Spread(lights))
        {
            if (Lamps(design) >= DefaultLamps)
            {
                break;
            }
            // A light at or above UpperWallBottom belongs to the upper floor, but only when the
            // building has one; otherwise every light goes to the ground floor.
            bool upper = design.HasUpperFloor && !(spot.Y < design.UpperWallBottom);
            // One lamp per column and floor
            if (!made.Add((spot.X, spot.Z, upper)))
            {
                continue;
            }
            if (!Stand(design, walled, spot, upper, out string why))
            {
                report.Refused.Add(why);
                continue;
            }
            report.Replaced++;
        }
        // A building whose walls or roof are not Intact gets no perimeter lamps; carved lights
        // are still converted.
        bool walkway = print.WallCondition != BuildingCondition.Intact
            || print.RoofCondition != BuildingCondition.Intact;
        if (hangPerimeter && !walkway)
        {
            // Only floors that were dark before reseating get wall lamps, and HangRound stops once
            // the building holds DefaultLamps lamps in total.
            report.Hung = HangRound(design, walled, dark);
        }

        // Unknown-asset placements are excluded from the design and appended again at the end, so
        // they pass through unchanged.
        print.Furniture.Clear();
        print.Furniture.AddRange(design.Furniture);
        // They go last, so the design's own furniture comes before them in the rebuilt list.
        print.Furniture.AddRange(unknown);
        return report;
    }

    /// <summary>
    /// The lamps the design holds now.
    /// </summary>
    private static int Lamps(BuildingDesign design)
    {
        return design.Furniture.Count(IsLamp);
    }

    private static bool IsLamp(BuildingFurnitureItem item)
    {
        string asset = item.AssetId;
        return asset == WallLamp || asset == HangingLamp || asset == FloorLamp;
    }

    /// <summary>
    /// Takes every lamp down and puts back at most <paramref name="keep"/>,
    /// spread apart, each at the room column of a lamp that stood there.
    /// </summary>
    private static void Reseat(BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled,
        int keep, RelightReport report)
    {
        var lamps = design.Furniture.Where(IsLamp).ToList();
        if (lamps.Count == 0)
        {
            return;
        }
        var before = lamps.Select(l => (l.AssetId, l.X, l.Z, l.Rotation, l.Upper)).ToHashSet();
        var kit = new System.Collections.Generic.List<(int X, int Z, bool Upper)>();
        foreach (var lamp in lamps)
        {
            // A lamp at rotation 1 or 2 is stored one column back from the cell it serves (see
            // WallSides), so step forward again to recover that cell before looking for its room
            // column.
            int x = lamp.Rotation == 1 ? lamp.X + 1 : lamp.X;
            int z = lamp.Rotation == 2 ? lamp.Z + 1 : lamp.Z;
            var column = RoomColumn(design, x, z, lamp.Upper);
            kit.Add((column?.X ?? x, column?.Z ?? z, lamp.Upper));
            design.RemoveFurniture(lamp);
        }
        int taken = 0;
        // Spread orders the saved spots before Take(keep), so with four old lamps and keep 2 the
        // two kept are the farthest-apart pair, not the first two found.
        foreach (var spot in Spread(kit).Take(keep))
        {
            foreach (var (asset, cx, cz, r) in At(design, walled, spot.X, spot.Z,
                spot.Upper, HangingCourses))
            {
                if (design.PlaceFurniture(asset, cx, cz, r, spot.Upper, out _))
                {
                    taken++;
                    break;
                }
            }
        }
        // Moved counts only the lamps that are not where a lamp stood before
        report.Trimmed = lamps.Count - taken;
        // A lamp put back with the same asset, column, rotation and floor is not counted as moved.
        report.Moved = design.Furniture.Where(IsLamp)
            .Count(l => !before.Contains((l.AssetId, l.X, l.Z, l.Rotation, l.Upper)));
    }

    /// <summary>
    /// Farthest-point order: each next spot is the one furthest (by grid
    /// distance) from every spot already taken.
    /// </summary>
    private static System.Collections.Generic.List<(int X, int Z, bool Upper)> Spread(
        System.Collections.Generic.List<(int X, int Z, bool Upper)> spots)
    {
        // A fixed first spot and tie-break keep the order the same from run to run. Distance is
        // Manhattan, and lamps on different floors still count as near each other.
        var rest = spots.OrderBy(s => s.Upper).ThenBy(s => s.X).ThenBy(s => s.Z).ToList();
        var order = new System.Collections.Generic.List<(int X, int Z, bool Upper)>();
        while (rest.Count > 0)
        {
            // Each next spot has the largest minimum distance to those already chosen: after
            // (0,0), (6,0) beats (2,3) because 6 > 5.
            var next = order.Count == 0 ? rest[0] : rest
                .OrderByDescending(c => order.Min(p =>
                    System.Math.Abs(p.X - c.X) + System.Math.Abs(p.Z - c.Z)))
                .ThenBy(c => c.X).ThenBy(c => c.Z).First();
            order.Add(next);
            rest.Remove(next);
        }
        return order;
    }

    /// <summary>
    /// The same farthest-point order for carved light cells.
    /// </summary>
    private static System.Collections.Generic.List<BuildingExtraCell> Spread(
        System.Collections.Generic.List<BuildingExtraCell> lights)
    {
        // Lowest level first, so the first light taken is the lowest; Y only breaks ties in
        // distance.
        var rest = lights.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z).ToList();
        var order = new System.Collections.Generic.List<BuildingExtraCell>();
        while (rest.Count > 0)
        {
            var next = order.Count == 0 ? rest[0] : rest
                .OrderByDescending(c => order.Min(p =>
                    System.Math.Abs(p.X - c.X) + System.Math.Abs(p.Z - c.Z)))
                .ThenBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z).First();
            order.Add(next);
            rest.Remove(next);
        }
        return order;
    }

    /// <summary>
    /// Puts the blueprint back as it came in, for a building whose own
    /// furniture will not load.
    /// </summary>
    private static void Restore(BuildingBlueprint print,
        System.Collections.Generic.List<BuildingExtraCell> extras,
        System.Collections.Generic.List<BuildingExtraCell> interior,
        System.Collections.Generic.List<BuildingFurnitureItem> furniture)
    {
        print.Extras.Clear();
        print.Extras.AddRange(extras);
        print.Interior.Clear();
        print.Interior.AddRange(interior);
        print.Furniture.Clear();
        print.Furniture.AddRange(furniture);
    }

    /// <summary>
    /// Each blob of fire becomes a forge if there is a bench or an anvil in
    /// the building, a fireplace if not; a forge that will not fit falls
    /// back to a fireplace.
    /// </summary>
    private static int BuildHearths(BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled,
        System.Collections.Generic.List<BuildingExtraCell> fires)
    {
        if (fires.Count == 0)
        {
            return 0;
        }
        // Any asset id containing bench or anvil, in any letter case, makes every hearth a forge.
        bool smithy = design.Furniture.Any(f =>
            f.AssetId.Contains("bench", System.StringComparison.OrdinalIgnoreCase) ||
            f.AssetId.Contains("anvil", System.StringComparison.OrdinalIgnoreCase));
        string hearth = smithy ? Forge : Fireplace;
        int made = 0;
        foreach (var blob in Clusters(fires))
        {
            bool upper = design.HasUpperFloor && !(blob.Y < design.UpperWallBottom);
            bool there = Place(design, hearth, blob.X, blob.Z, upper);
            // A forge that finds no room falls back to a fireplace; a fireplace that will not fit
            // is dropped, and only placed hearths are counted.
            if (!there && hearth != Fireplace)
            {
                there = Place(design, Fireplace, blob.X, blob.Z, upper);
            }
            if (there)
            {
                made++;
            }
        }
        return made;
    }

    /// <summary>
    /// Tries rings of growing size round the spot, every rotation, until the
    /// asset places.
    /// </summary>
    private static bool Place(BuildingDesign design, string asset, int x, int z, bool upper)
    {
        // Square rings up to radius 4, so at most 9 by 9 columns are tried, each with all four
        // rotations; the spot itself always goes first.
        for (int ring = 0; ring <= 4; ring++)
        {
            for (int dz = -ring; dz <= ring; dz++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // Only the border of each ring is tried; inner cells were covered by smaller
                    // rings.
                    if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dz)) != ring)
                    {
                        continue;
                    }
                    for (int rotation = 0; rotation < 4; rotation++)
                    {
                        if (design.PlaceFurniture(asset, x + dx, z + dz, rotation, upper, out _))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Groups touching fire cells into blobs; each gives its centre column
    /// and its lowest level.
    /// </summary>
    private static System.Collections.Generic.List<(int X, int Y, int Z)> Clusters(
        System.Collections.Generic.List<BuildingExtraCell> fires)
    {
        var rest = new System.Collections.Generic.List<BuildingExtraCell>(fires);
        var centres = new System.Collections.Generic.List<(int X, int Y, int Z)>();
        while (rest.Count > 0)
        {
            var cell = rest[0];
            var blob = new System.Collections.Generic.List<BuildingExtraCell>();
            var queue = new System.Collections.Generic.Queue<BuildingExtraCell>();
            queue.Enqueue(cell);
            rest.Remove(cell);
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                blob.Add(at);
                // Neighbours include diagonals in all three axes, so fire cells touching only at a
                // corner or edge join one blob.
                foreach (var near in rest.Where(c =>
                    System.Math.Abs(c.X - at.X) <= 1 && System.Math.Abs(c.Y - at.Y) <= 1 &&
                    System.Math.Abs(c.Z - at.Z) <= 1).ToList())
                {
                    rest.Remove(near);
                    queue.Enqueue(near);
                }
            }
            // The centre is the midpoint of the bounding box, rounded toward zero: X from 3 to 6
            // gives 4.
            centres.Add((
                (blob.Min(c => c.X) + blob.Max(c => c.X)) / 2,
                blob.Min(c => c.Y),
                (blob.Min(c => c.Z) + blob.Max(c => c.Z)) / 2));
        }
        return centres;
    }

    /// <summary>
    /// Every column that holds a wall cell.
    /// </summary>
    private static System.Collections.Generic.HashSet<(int, int)> WalledColumns(BuildingDesign design)
    {
        var walled = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var cell in design.WallCells)
        {
            walled.Add((cell.Key.X, cell.Key.Z));
        }
        return walled;
    }

    /// <summary>
    /// Places a lamp for one carved light, on the floor column nearest it.
    /// </summary>
    private static bool Stand(BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled,
        BuildingExtraCell light, bool upper, out string why)
    {
        why = "";
        // Height of the light above the floor's furniture base; from 2 up, wall and hanging lamps
        // are tried before a floor lamp.
        int courses = light.Y - design.FurnitureBaseY(upper);
        var room = RoomColumn(design, light.X, light.Z, upper);
        if (room == null)
        {
            why = $"a light at {light.X},{light.Y},{light.Z} has no floor beside it";
            return false;
        }
        foreach (var (asset, x, z, rotation) in Candidates(design, walled, room.Value.X, room.Value.Z, upper, courses))
        {
            if (design.PlaceFurniture(asset, x, z, rotation, upper, out why))
            {
                return true;
            }
        }
        // Keeps the last placement failure, if there was one, as the reason.
        why = $"a light at {light.X},{light.Y},{light.Z} had nowhere to become a lamp" +
            (why.Length == 0 ? "" : " (" + why + ")");
        return false;
    }

    private static (int X, int Z)? RoomColumn(BuildingDesign design, int x, int z, bool upper)
    {
        if (design.InteriorFloorCell(x, z, upper))
        {
            return (x, z);
        }
        // Checked in Around order, so the first interior neighbour found on +X, -X, +Z, -Z wins.
        foreach (var (dx, dz) in Around)
        {
            if (design.InteriorFloorCell(x + dx, z + dz, upper))
            {
                return (x + dx, z + dz);
            }
        }
        return null;
    }

    /// <summary>
    /// The spot itself first, then each neighbouring floor cell.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(string Asset, int X, int Z, int Rotation)> Candidates(
        BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled, int x, int z, bool upper, int courses)
    {
        foreach (var at in At(design, walled, x, z, upper, courses))
        {
            yield return at;
        }
        foreach (var (dx, dz) in Around)
        {
            if (design.InteriorFloorCell(x + dx, z + dz, upper))
            {
                foreach (var at in At(design, walled, x + dx, z + dz, upper, courses))
                {
                    yield return at;
                }
            }
        }
    }

    /// <summary>
    /// With two courses of height, the wall sides and then a hanging lamp;
    /// a floor lamp always last.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(string Asset, int X, int Z, int Rotation)> At(
        BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled, int x, int z, bool upper, int courses)
    {
        if (courses >= 2)
        {
            foreach (var wall in WallSides(design, walled, x, z, upper))
            {
                yield return wall;
            }
            // The hanging lamp is tried after every wall side, so it is only used where no wall
            // lamp fits.
            yield return (HangingLamp, x, z, 0);
        }
        yield return (FloorLamp, x, z, 0);
    }

    private static readonly (int X, int Z)[] Around = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    // The interior's sides: neighbour, and the direction the lamp faces into it

    private static readonly (int X, int Z, int Rotation)[] Sides =
    {
        (0, -1, 0), (1, 0, 1), (0, 1, 2), (-1, 0, 3),
    };

    private static bool ClearOfWalls(string asset, int x, int z, int rotation,
        System.Collections.Generic.HashSet<(int, int)> walled)
    {
        var node = BuildingDesign.ResolveAsset(asset);
        if (node == null)
        {
            return false;
        }
        foreach (var (dx, _, dz, _) in BuildingDesign.FurnitureCells(node, rotation))
        {
            // Furniture cell offsets are divided by 4 to get whole columns; the division truncates
            // toward zero, so offsets -3 to 3 all map to the anchor column.
            if (walled.Contains((x + dx / 4, z + dz / 4)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The first wall side of a cell, or null when it has none.
    /// </summary>
    private static (string Asset, int X, int Z, int Rotation)? WallSide(BuildingDesign design,
        System.Collections.Generic.HashSet<(int, int)> walled, int x, int z, bool upper)
    {
        // Null when the cell touches no wall side.
        return WallSides(design, walled, x, z, upper).Cast<(string, int, int, int)?>().FirstOrDefault();
    }

    /// <summary>
    /// A wall lamp for every side of the cell that is wall, those whose
    /// body stays clear of the walls first.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(string Asset, int X, int Z, int Rotation)> WallSides(
        BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled, int x, int z, bool upper)
    {
        var ordered = new System.Collections.Generic.List<(string Asset, int X, int Z, int Rotation)>();
        foreach (var (dx, dz, rotation) in Sides)
        {
            if (!IsWall(design, walled, x + dx, z + dz))
            {
                continue;
            }
            // Rotations 1 and 2 anchor the lamp one column back on X or Z, so its body still lands
            // on the wall side; RoomLamp and Reseat undo the same offset.
            int cx = rotation == 1 ? x - 1 : x;
            int cz = rotation == 2 ? z - 1 : z;
            ordered.Add((WallLamp, cx, cz, rotation));
        }
        // OrderByDescending is a stable sort, so candidates clear of walls come first and each
        // group keeps the Sides order.
        return ordered.OrderByDescending(c =>
            ClearOfWalls(c.Asset, c.X, c.Z, c.Rotation, walled)).ToList();
    }

    /// <summary>
    /// Columns outside the building count as wall, so edge cells get wall lamps facing outward.
    /// </summary>
    private static bool IsWall(BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled, int x, int z)
    {
        if (walled.Contains((x, z)))
        {
            return true;
        }
        // Off the shelter is wall as far as its own side is concerned.
        return !design.HasColumn(x, z);
    }

    /// <summary>
    /// Hangs wall lamps round each floor that had no lit furniture, until
    /// the building holds <see cref="DefaultLamps"/> lamps.
    /// </summary>
    private static int HangRound(BuildingDesign design, System.Collections.Generic.HashSet<(int, int)> walled,
        System.Collections.Generic.HashSet<bool> dark)
    {
        int lit = 0;
        foreach (var upper in new[] { false, true })
        {
            if (upper && !design.HasUpperFloor)
            {
                continue;
            }
            if (!dark.Contains(upper))
            {
                continue;
            }
            if (Lamps(design) >= DefaultLamps)
            {
                break;
            }
            var walls = LitColumns(design, upper);
            // Row by row, each new wall lamp at least PerimeterSpacing from
            // every lit column
            for (int ring = 0; ring < 48; ring++)
            {
                for (int dz = 0; dz < 48; dz++)
                {
                    if (!design.InteriorFloorCell(dz, ring, upper) ||
                        WallSide(design, walled, dz, ring, upper) is not { } side)
                    {
                        continue;
                    }
                    // The spacing check measures from the lamp's anchor, which may sit one column
                    // behind its cell.
                    if (walls.Any(p => System.Math.Abs(p.X - side.X) + System.Math.Abs(p.Z - side.Z)
                        < PerimeterSpacing))
                    {
                        continue;
                    }
                    // Leaves only the inner loop; the outer loop keeps scanning but places nothing
                    // more once the limit is met.
                    if (Lamps(design) >= DefaultLamps)
                    {
                        break;
                    }
                    if (design.PlaceFurniture(side.Asset, side.X, side.Z, side.Rotation, upper, out _))
                    {
                        // New lamps join the list, so later lamps also keep PerimeterSpacing from
                        // them.
                        walls.Add((side.X, side.Z));
                        lit++;
                    }
                }
            }
        }
        return lit;
    }

    /// <summary>
    /// Dungeon rooms: each carved light becomes one lamp at its column,
    /// clamped into the room, and never two on one column.
    /// </summary>
    public static RelightReport Apply(DungeonRoomBlueprint room)
    {
        var report = new RelightReport();
        var lights = room.Cells.Where(c => IsLight(c.Block)).ToList();
        if (lights.Count == 0)
        {
            return report;
        }
        room.Cells.RemoveAll(c => IsLight(c.Block));
        report.Removed = lights.Count;
        // Existing furniture columns are blocked too, so no lamp shares a column with anything.
        var placed = room.Furniture.Select(f => (f.X, f.Z)).ToHashSet();
        foreach (var cell in lights.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
        {
            // Lights outside the room are pulled to its nearest edge; Max(0, ...) keeps the bound
            // at 0 for a room with no interior.
            int x = System.Math.Clamp(cell.X, 0, System.Math.Max(0, room.InteriorX - 1));
            int z = System.Math.Clamp(cell.Z, 0, System.Math.Max(0, room.InteriorZ - 1));
            var (asset, rotation) = RoomLamp(room, x, z, cell.Y);
            // The same one-column anchor offset that WallSides uses for rotations 1 and 2.
            int px = asset == WallLamp && rotation == 1 ? x - 1 : x;
            int pz = asset == WallLamp && rotation == 2 ? z - 1 : z;
            if (!placed.Add((px, pz)))
            {
                continue;
            }
            room.Furniture.Add(new BuildingFurnitureItem { AssetId = asset, X = px, Z = pz, Rotation = rotation });
            report.Replaced++;
        }
        return report;
    }

    /// <summary>
    /// From two courses up, a wall lamp on the wall the cell touches, or a
    /// hanging lamp away from the walls; lower down, a floor lamp.
    /// </summary>
    private static (string Asset, int Rotation) RoomLamp(DungeonRoomBlueprint room, int x, int z, int y)
    {
        if (y >= 2)
        {
            // A corner cell takes the first matching wall in the order -Z, +X, +Z, -X.
            if (z == 0)
            {
                return (WallLamp, 0);
            }
            if (x == room.InteriorX - 1)
            {
                return (WallLamp, 1);
            }
            if (z == room.InteriorZ - 1)
            {
                return (WallLamp, 2);
            }
            if (x == 0)
            {
                return (WallLamp, 3);
            }
            return (HangingLamp, 0);
        }
        return (FloorLamp, 0);
    }

    private static System.Collections.Generic.List<(int X, int Z)> LitColumns(BuildingDesign design, bool upper)
    {
        var lit = new System.Collections.Generic.List<(int X, int Z)>();
        foreach (var item in design.Furniture)
        {
            // A floor counts as lit only by furniture that gives off glow, not just by lamp ids.
            if (item.Upper == upper && design.FurnitureGlow(item).Any())
            {
                lit.Add((item.X, item.Z));
            }
        }
        return lit;
    }
}

