using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>
/// A dungeon's rooms at their places in its own space, and the doorways between them. Rooms are
/// joined through the sockets their references name: a room hangs off its parent's wall (north is
/// +z, east +x), ceiling (up) or floor (down), with the two sockets' middles lined up and a
/// corridor of <see cref="CorridorGap"/> cells between the two shells, or a shaft straight up or
/// down. A room's interior runs from its corner (X, Y, Z) across its interior size; its shell is
/// the one cell round it. Bounds take in every shell and the pits sunk under a floor.
/// </summary>
public sealed class DungeonLayout
{
    /// <summary>Open cells between two shells a corridor crosses.</summary>
    public const int CorridorGap = 4;

    /// <summary>A corridor's opening across, and up.</summary>
    public const int DoorWidth = 4;
    public const int DoorHeight = 5;

    /// <summary>A shaft's opening, on both sides.</summary>
    public const int ShaftSize = 4;

    public List<PlacedRoom> Rooms { get; } = new();
    public List<PlacedDoorway> Doorways { get; } = new();

    /// <summary>Why the dungeon does not stand as drawn; empty when it does.</summary>
    public List<string> Problems { get; } = new();

    public int MinX { get; set; }
    public int MinY { get; set; }
    public int MinZ { get; set; }
    public int MaxX { get; set; }
    public int MaxY { get; set; }
    public int MaxZ { get; set; }

    /// <summary>Pairs of rooms (by index) whose interiors run into each other.</summary>
    private readonly List<(int A, int B)> _overlaps = new();

    /// <summary>The room whose interior holds the cell, or -1.</summary>
    public int RoomAt(int x, int y, int z)
    {
        foreach (PlacedRoom placed in Rooms)
            if (placed.Contains(x, y, z)) return placed.Index;
        return -1;
    }

    /// <summary>The wall across a room from this one: north and south, east and west, up and
    /// down; any other word comes back lower-cased.</summary>
    public static string Opposite(string wall) => wall.ToLowerInvariant() switch
    {
        "north" => "south",
        "south" => "north",
        "east" => "west",
        "west" => "east",
        "up" => "down",
        "down" => "up",
        var other => other,
    };

    /// <summary>The doorway between two rooms that touch: the later room's wall stands on the
    /// earlier room's last column (or row, or course), and the doorway is that one layer, its window
    /// the middle of the face the two rooms share.</summary>
    public static PlacedDoorway TouchDoor(PlacedRoom a, PlacedRoom b, int from, int to)
    {
        int[] aLo = [a.X, a.Y, a.Z], aSize = [a.Room.InteriorX, a.Room.InteriorY, a.Room.InteriorZ];
        int[] bLo = [b.X, b.Y, b.Z], bSize = [b.Room.InteriorX, b.Room.InteriorY, b.Room.InteriorZ];
        // The axis the two rooms meet across is the one where b's wall sits on a's far layer, or
        // a's wall on b's.
        int axis = 0;
        for (int i = 0; i < 3; i++)
            if (bLo[i] - 1 == aLo[i] + aSize[i] - 1 || aLo[i] - 1 == bLo[i] + bSize[i] - 1) { axis = i; break; }
        int layer = bLo[axis] - 1 == aLo[axis] + aSize[axis] - 1 ? bLo[axis] - 1 : aLo[axis] - 1;
        int[] lo = new int[3], hi = new int[3];
        lo[axis] = hi[axis] = layer;
        for (int i = 0; i < 3; i++)
        {
            if (i == axis) continue;
            int shareLo = Math.Max(aLo[i], bLo[i]), shareHi = Math.Min(aLo[i] + aSize[i], bLo[i] + bSize[i]) - 1;
            int want = axis == 1 ? ShaftSize : i == 1 ? DoorHeight : DoorWidth;
            int span = Math.Max(1, Math.Min(want, shareHi - shareLo + 1));
            // Up the side the window stands on the shared floor; across, it keeps to the middle.
            lo[i] = i == 1 ? shareLo : shareLo + (shareHi - shareLo + 1 - span) / 2;
            hi[i] = lo[i] + span - 1;
        }
        return new PlacedDoorway(lo[0], lo[1], lo[2], hi[0], hi[1], hi[2], from, to, axis);
    }

    /// <summary>Lays the blueprint's rooms out. Each reference is resolved, turned by its own
    /// quarters, and hung off the room whose socket names it, in the order the rooms and their
    /// sockets are written; the first room stands at the origin.</summary>
    public static DungeonLayout Assemble(DungeonBlueprint blueprint, Func<DungeonRoomRef, DungeonRoomBlueprint?> resolve)
    {
        var layout = new DungeonLayout();
        int count = blueprint.Rooms.Count;
        var rooms = new DungeonRoomBlueprint?[count];
        for (int i = 0; i < count; i++)
        {
            DungeonRoomRef reference = blueprint.Rooms[i];
            DungeonRoomBlueprint? found = resolve(reference);
            if (found is null)
            {
                layout.Problems.Add($"room {i} ({reference.Ref}) is not in the room library");
                continue;
            }
            rooms[i] = RoomTurn.Rotate(found, reference.Rotation);
        }
        var placed = new PlacedRoom?[count];
        if (count > 0 && rooms[0] is { } first) placed[0] = new PlacedRoom(first, 0, 0, 0) { Index = 0 };
        // Rooms hang off their parents breadth first, so a socket is followed once its own room
        // stands.
        var queue = new Queue<int>();
        if (placed.Length > 0 && placed[0] != null) queue.Enqueue(0);
        while (queue.Count > 0)
        {
            int parent = queue.Dequeue();
            PlacedRoom from = placed[parent]!;
            foreach (var (wall, child) in blueprint.Rooms[parent].Sockets)
            {
                if (child < 0 || child >= count || child == parent)
                {
                    layout.Problems.Add($"room {parent}'s {wall} socket names no room ({child})");
                    continue;
                }
                if (rooms[child] is not { } room) continue;
                if (placed[child] != null)
                {
                    layout.Problems.Add($"room {child} is hung off two sockets");
                    continue;
                }
                if (Hang(from, room, child, wall, blueprint.Rooms[child]) is not { } hung)
                {
                    layout.Problems.Add($"room {parent}'s socket '{wall}' is not a wall");
                    continue;
                }
                var (at, door) = hung;
                if (door is null)
                {
                    layout.Problems.Add($"room {child} shares no opening with room {parent}");
                    continue;
                }
                placed[child] = at;
                layout.Doorways.Add(door);
                queue.Enqueue(child);
            }
        }
        for (int i = 0; i < count; i++)
        {
            if (placed[i] is { } room) layout.Rooms.Add(room);
            else if (rooms[i] != null) layout.Problems.Add($"room {i} ({rooms[i]!.Name}) is joined to nothing");
        }
        // Interiors may touch but never run into each other.
        for (int a = 0; a < layout.Rooms.Count; a++)
            for (int b = a + 1; b < layout.Rooms.Count; b++)
                if (Overlap(layout.Rooms[a], layout.Rooms[b]))
                {
                    layout._overlaps.Add((layout.Rooms[a].Index, layout.Rooms[b].Index));
                    layout.Problems.Add($"rooms {layout.Rooms[a].Index} ({layout.Rooms[a].Room.Name}) and {layout.Rooms[b].Index} ({layout.Rooms[b].Room.Name}) overlap");
                }
        layout.Bound();
        return layout;
    }

    /// <summary>Why growing a room to <paramref name="grown"/> would break the dungeon, or null when
    /// it would not: the room it would run into, or what else would newly go wrong. With no
    /// reference every placement of the room grows.</summary>
    public static string? GrowthRefusal(DungeonBlueprint blueprint, DungeonRoomBlueprint grown,
        Func<DungeonRoomRef, DungeonRoomBlueprint?> resolve, DungeonRoomRef? which)
    {
        bool Grows(DungeonRoomRef r) => which is null
            ? string.Equals(r.Ref, grown.Id, StringComparison.OrdinalIgnoreCase)
            : ReferenceEquals(r, which);
        DungeonLayout before = Assemble(blueprint, resolve);
        DungeonLayout after = Assemble(blueprint, r => Grows(r) ? grown : resolve(r));
        var grownRooms = new HashSet<int>();
        for (int i = 0; i < blueprint.Rooms.Count; i++)
            if (Grows(blueprint.Rooms[i])) grownRooms.Add(i);
        foreach (var (a, b) in after._overlaps)
        {
            if (before._overlaps.Contains((a, b))) continue;
            int other = grownRooms.Contains(a) ? b : grownRooms.Contains(b) ? a : -1;
            if (other < 0) continue;
            string name = after.Rooms.First(r => r.Index == other).Room.Name;
            return "IT WOULD RUN INTO " + name.ToUpperInvariant();
        }
        string? fresh = after.Problems.FirstOrDefault(p => !before.Problems.Contains(p));
        return fresh?.ToUpperInvariant();
    }

    private static bool Overlap(PlacedRoom a, PlacedRoom b) =>
        a.X < b.X + b.Room.InteriorX && b.X < a.X + a.Room.InteriorX
        && a.Y < b.Y + b.Room.InteriorY && b.Y < a.Y + a.Room.InteriorY
        && a.Z < b.Z + b.Room.InteriorZ && b.Z < a.Z + a.Room.InteriorZ;

    /// <summary>Where a socket's middle stands along its wall: the room's own socket on that wall,
    /// or the wall's middle. Up and down sockets stand along x, their z the room's middle.</summary>
    private static int SocketOffset(DungeonRoomBlueprint room, string wall)
    {
        RoomSocket? socket = room.Sockets.FirstOrDefault(s => string.Equals(s.Wall, wall, StringComparison.OrdinalIgnoreCase));
        int span = wall is "east" or "west" ? room.InteriorZ : room.InteriorX;
        return socket?.Offset ?? span / 2;
    }

    /// <summary>The child room at its place off the parent's wall, and the doorway between them;
    /// null for a wall word that is no wall, and a null doorway where the two share no opening.</summary>
    private static (PlacedRoom At, PlacedDoorway? Door)? Hang(PlacedRoom parent, DungeonRoomBlueprint room, int index,
        string socket, DungeonRoomRef reference)
    {
        string wall = socket.ToLowerInvariant();
        DungeonRoomBlueprint p = parent.Room;
        int pOff = SocketOffset(p, wall), cOff = SocketOffset(room, Opposite(wall));
        int x, y, z;
        switch (wall)
        {
            case "north":
            case "south":
                x = parent.X + pOff - cOff + reference.ShiftLateral;
                y = parent.Y + reference.ShiftY;
                z = wall == "north" ? parent.Z + p.InteriorZ + CorridorGap + 2 : parent.Z - CorridorGap - 2 - room.InteriorZ;
                break;
            case "east":
            case "west":
                z = parent.Z + pOff - cOff + reference.ShiftLateral;
                y = parent.Y + reference.ShiftY;
                x = wall == "east" ? parent.X + p.InteriorX + CorridorGap + 2 : parent.X - CorridorGap - 2 - room.InteriorX;
                break;
            case "up":
            case "down":
                x = parent.X + pOff - cOff + reference.ShiftLateral;
                z = parent.Z + p.InteriorZ / 2 - room.InteriorZ / 2;
                y = wall == "up"
                    ? parent.Y + p.InteriorY + 1 + Math.Max(0, reference.ShiftY)
                    : parent.Y - 1 - room.InteriorY - Math.Max(0, -reference.ShiftY);
                break;
            default:
                return null;
        }
        var at = new PlacedRoom(room, x, y, z) { Index = index };
        return (at, Doorway(parent, at, wall, pOff));
    }

    /// <summary>The doorway from the parent's wall to the child's, through both shells: a corridor
    /// window <see cref="DoorWidth"/> by <see cref="DoorHeight"/> on the shared floor, or a shaft
    /// window <see cref="ShaftSize"/> square, each kept to the span the two rooms share.</summary>
    private static PlacedDoorway? Doorway(PlacedRoom parent, PlacedRoom child, string wall, int pOff)
    {
        (int Lo, int Hi)? Share(int aLo, int aSize, int bLo, int bSize, int centre, int want)
        {
            int lo = Math.Max(aLo, bLo), hi = Math.Min(aLo + aSize, bLo + bSize) - 1;
            if (hi < lo) return null;
            int span = Math.Min(want, hi - lo + 1);
            int start = Math.Clamp(centre - span / 2, lo, hi - span + 1);
            return (start, start + span - 1);
        }
        (int Lo, int Hi)? Rise()
        {
            int lo = Math.Max(parent.Y, child.Y), hi = Math.Min(parent.Y + parent.Room.InteriorY, child.Y + child.Room.InteriorY) - 1;
            if (hi < lo) return null;
            return (lo, lo + Math.Min(DoorHeight, hi - lo + 1) - 1);
        }
        DungeonRoomBlueprint p = parent.Room, c = child.Room;
        switch (wall)
        {
            case "north":
            case "south":
            {
                if (Share(parent.X, p.InteriorX, child.X, c.InteriorX, parent.X + pOff, DoorWidth) is not (int x0, int x1)
                    || Rise() is not (int y0, int y1)) return null;
                (int z0, int z1) = wall == "north" ? (parent.Z + p.InteriorZ, child.Z - 1) : (child.Z + c.InteriorZ, parent.Z - 1);
                return new PlacedDoorway(x0, y0, z0, x1, y1, z1, parent.Index, child.Index, 2);
            }
            case "east":
            case "west":
            {
                if (Share(parent.Z, p.InteriorZ, child.Z, c.InteriorZ, parent.Z + pOff, DoorWidth) is not (int z0, int z1)
                    || Rise() is not (int y0, int y1)) return null;
                (int x0, int x1) = wall == "east" ? (parent.X + p.InteriorX, child.X - 1) : (child.X + c.InteriorX, parent.X - 1);
                return new PlacedDoorway(x0, y0, z0, x1, y1, z1, parent.Index, child.Index, 0);
            }
            default:
            {
                if (Share(parent.X, p.InteriorX, child.X, c.InteriorX, parent.X + pOff, ShaftSize) is not (int x0, int x1)
                    || Share(parent.Z, p.InteriorZ, child.Z, c.InteriorZ, parent.Z + p.InteriorZ / 2, ShaftSize) is not (int z0, int z1))
                    return null;
                (int y0, int y1) = wall == "up" ? (parent.Y + p.InteriorY, child.Y - 1) : (child.Y + c.InteriorY, parent.Y - 1);
                return new PlacedDoorway(x0, y0, z0, x1, y1, z1, parent.Index, child.Index, 1);
            }
        }
    }

    /// <summary>The lowest course a room stamps, in its own space: its floor course, or the bottom
    /// of a pit its cells sink under the floor.</summary>
    internal static int Deepest(DungeonRoomBlueprint room) =>
        room.Cells.Count == 0 ? -1 : Math.Min(-1, room.Cells.Min(c => c.Y));

    /// <summary>The box round every shell, every pit and every doorway's casing.</summary>
    private void Bound()
    {
        if (Rooms.Count == 0) return;
        MinX = MinY = MinZ = int.MaxValue;
        MaxX = MaxY = MaxZ = int.MinValue;
        foreach (PlacedRoom placed in Rooms)
        {
            MinX = Math.Min(MinX, placed.X - 1);
            MinY = Math.Min(MinY, placed.Y + Deepest(placed.Room));
            MinZ = Math.Min(MinZ, placed.Z - 1);
            MaxX = Math.Max(MaxX, placed.X + placed.Room.InteriorX);
            MaxY = Math.Max(MaxY, placed.Y + placed.Room.InteriorY);
            MaxZ = Math.Max(MaxZ, placed.Z + placed.Room.InteriorZ);
        }
        foreach (PlacedDoorway d in Doorways)
        {
            MinX = Math.Min(MinX, d.X0 - 1); MaxX = Math.Max(MaxX, d.X1 + 1);
            MinY = Math.Min(MinY, d.Y0 - 1); MaxY = Math.Max(MaxY, d.Y1 + 1);
            MinZ = Math.Min(MinZ, d.Z0 - 1); MaxZ = Math.Max(MaxZ, d.Z1 + 1);
        }
    }
}
