using System;
using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// Finding, toggling and measuring doors: a door is the connected run (6-connected) of its voxels,
/// found by flood fill, or the authored cells of a <see cref="DoorRegion"/>.
/// </summary>
public static class Doors {
    /// <summary>The interaction reach, in block widths.</summary>
    public const float Reach = 6.5f;

    /// <summary>Upper bound on the voxels one flood fill collects for a door.</summary>
    private const int MaxLeafVoxels = 64;

    /// <summary>The first door along the player's line of sight within reach, if any.</summary>
    public static DoorLeaf Sighted(
        IVoxelSource world,
        Vector3 eye,
        Vector3 forward,
        Func<int, int, int, bool> wasDoor = null,
        Func<int, int, int, DoorRegion> regionAt = null
    ) {
        // Samples every quarter block, 27 points from 0 to 6.5, so the ray can step past a cell it
        // only clips at a corner.
        for (var a = 0f; a <= Reach; a += 0.25f) {
            var p = eye + (forward * a);
            var x = (int)MathF.Floor(p.X);
            var y = (int)MathF.Floor(p.Y);
            var z = (int)MathF.Floor(p.Z);
            var door = LeafAt(world, x, y, z, wasDoor, regionAt);
            if (door != null) {
                return door;
            }
        }
        return null;
    }

    /// <summary>The door whose leaf reaches this cell, open or closed.</summary>
    public static DoorLeaf LeafAt(
        IVoxelSource world,
        int x,
        int y,
        int z,
        Func<int, int, int, bool> wasDoor = null,
        Func<int, int, int, DoorRegion> regionAt = null
    ) {
        // Regions are checked before the block, so an authored door takes precedence over whatever
        // block now fills the cell.
        if (regionAt != null && regionAt(x, y, z) is DoorRegion region) {
            return LeafForRegion(world, region);
        }
        var cell = world.GetBlock(x, y, z);
        if (cell == BlockType.Door) {
            return FloodClosed(world, x, y, z, regionAt);
        }
        if (cell == BlockType.Air && wasDoor != null && wasDoor(x, y, z)) {
            return FloodOpened(world, x, y, z, wasDoor, regionAt);
        }
        return null;
    }

    private static bool InRegion(Func<int, int, int, DoorRegion> regionAt, int cx, int cy, int cz) =>
        regionAt != null && regionAt(cx, cy, cz) != null;

    /// <summary>
    /// Cells inside a region are excluded so an authored door is never merged into a flood-filled
    /// one next to it.
    /// </summary>
    private static DoorLeaf FloodClosed(
        IVoxelSource world,
        int x,
        int y,
        int z,
        Func<int, int, int, DoorRegion> regionAt
    ) => Flood(world, x, y, z, open: false, (cx, cy, cz) => world.GetBlock(cx, cy, cz) == BlockType.Door && !InRegion(regionAt, cx, cy, cz));

    private static DoorLeaf FloodOpened(
        IVoxelSource world,
        int x,
        int y,
        int z,
        Func<int, int, int, bool> wasDoor,
        Func<int, int, int, DoorRegion> regionAt
    ) =>
        Flood(
            world,
            x,
            y,
            z,
            open: true,
            (cx, cy, cz) => world.GetBlock(cx, cy, cz) == BlockType.Air && wasDoor(cx, cy, cz) && !InRegion(regionAt, cx, cy, cz)
        );

    /// <summary>What a voxel in a door becomes when the door turns.</summary>
    public static BlockType Becomes(DoorLeaf door, (int X, int Y, int Z) cell) {
        // A leaf that is not open becomes air; an open one gets its authored block for the cell,
        // or a door block when it has none.
        if (!door.IsOpen) {
            return BlockType.Air;
        }
        if (door.Authored == null || !door.Authored.TryGetValue(cell, out var id)) {
            return BlockType.Door;
        }
        return id;
    }

    /// <summary>Toggles a door: a closed door is cleared to air, an open one is restored to its authored blocks or to door blocks.</summary>
    public static void Toggle(IVoxelEditor world, DoorLeaf door) {
        foreach (var (x, y, z) in door.Voxels) {
            world.SetBlock(x, y, z, Becomes(door, (x, y, z)));
        }
    }

    /// <summary>Whether closing this open door would shut it onto the player's body.</summary>
    public static bool ShutsOnBody(DoorLeaf door, Vector3 feet, float width, float height) =>
        door.IsOpen && BodyIn(door, feet, width, height);

    /// <summary>Whether any of the door's voxels overlaps the player's body.</summary>
    public static bool BodyIn(DoorLeaf door, Vector3 feet, float width, float height) {
        var half = width * 0.5f;
        foreach (var (x, y, z) in door.Voxels) {
            // Strict comparisons mean a body that only touches a voxel face does not count. With
            // feet.X 2.3 and width 0.6 the body spans 2.0 to 2.6: voxel x 2 overlaps, voxel x 1
            // does not, since 2 > 2.0 is false.
            var across = x + 1 > feet.X - half && x < feet.X + half;
            var deep = z + 1 > feet.Z - half && z < feet.Z + half;
            var tall = (y + 1 > feet.Y) && (y < feet.Y + height);
            if (across && tall && deep) {
                return true;
            }
        }
        return false;
    }

    /// <summary>How far a point is from the nearest of the door's voxels — 0 inside one.</summary>
    public static float DistanceTo(DoorLeaf door, Vector3 eye) {
        // A door with no voxels returns float.MaxValue.
        var nearest = float.MaxValue;
        foreach (var (x, y, z) in door.Voxels) {
            // This is the per-axis gap from the point to the unit cube [x, x+1]; it is 0 on any
            // axis where the point lies within the cube.
            var dx = MathF.Max(MathF.Max(x - eye.X, eye.X - (x + 1)), 0);
            var dy = MathF.Max(MathF.Max(y - eye.Y, eye.Y - (y + 1)), 0);
            var dz = MathF.Max(MathF.Max(z - eye.Z, eye.Z - (z + 1)), 0);
            nearest = MathF.Min(nearest, MathF.Sqrt((dx * dx) + (dy * dy) + (dz * dz)));
        }
        return nearest;
    }

    /// <summary>
    /// A region counts as open only when every authored cell is air; an empty region, or any
    /// non-air cell, makes it closed.
    /// </summary>
    private static DoorLeaf LeafForRegion(IVoxelSource world, DoorRegion region) {
        // Authored.Count > 0 keeps an empty region from reading as open.
        var open = region.Authored.Count > 0;
        foreach (var (cell, _) in region.Authored) {
            if (world.GetBlock(cell.X, cell.Y, cell.Z) != BlockType.Air) {
                open = false;
                break;
            }
        }
        var voxels = new List<(int, int, int)>();
        voxels.AddRange(region.Authored.Keys);
        return new DoorLeaf(voxels, open, region.Authored);
    }

    /// <summary>Breadth-first flood fill over the 6-connected cells that belong to the door.</summary>
    private static DoorLeaf Flood(IVoxelSource world, int x, int y, int z, bool open, Func<int, int, int, bool> belongs) {
        var voxels = new List<(int, int, int)>();
        // The start cell is marked seen but never passed to belongs, so callers must have checked
        // it already.
        var seen = new HashSet<(int, int, int)> { (x, y, z) };
        var queue = new Queue<(int, int, int)>();
        queue.Enqueue((x, y, z));
        // The cap stops collection at 64 voxels in breadth-first order; any further connected
        // cells are left out, so a longer run only has its first 64 cells toggled.
        while (queue.Count > 0 && voxels.Count < MaxLeafVoxels) {
            var cell = queue.Dequeue();
            voxels.Add(cell);
            foreach (var n in Neighbours(cell)) {
                // Adding to seen before testing belongs means each cell is tested at most once,
                // even when it is rejected.
                if (seen.Add(n) && belongs(n.X, n.Y, n.Z)) {
                    queue.Enqueue(n);
                }
            }
        }
        return new DoorLeaf(voxels, open);
    }

    private static (int X, int Y, int Z)[] Neighbours((int X, int Y, int Z) c) => new[] {
        (c.X + 1, c.Y, c.Z), (c.X - 1, c.Y, c.Z), (c.X, c.Y + 1, c.Z),
        (c.X, c.Y - 1, c.Z), (c.X, c.Y, c.Z + 1), (c.X, c.Y, c.Z - 1),
    };
}

/// <summary>One door: its voxels, whether it stands open, and the authored blocks it restores when closed, if any.</summary>
public sealed record DoorLeaf(IReadOnlyList<(int X, int Y, int Z)> Voxels, bool IsOpen, IReadOnlyDictionary<(int X, int Y, int Z), BlockType> Authored = null) {
    /// <summary>The interaction prompt for the door.</summary>
    public string Prompt => IsOpen ? "CLOSE  E" : "OPEN  E";
}
