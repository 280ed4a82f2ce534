using System.Numerics;
using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>
/// A dungeon stood in the world: its <see cref="DungeonLayout"/> sunk under a site, far enough down
/// that <see cref="Cover"/> courses of ground stay over its highest shell, with its first room
/// under the site. On the surface it has a mouth - a levelled pad and an arch at the site, where
/// a player steps in - except for a copy, which is reached through another dungeon's door and
/// claims no ground at all. Rooms stamp their shell, floor and own cells in the theme's blocks;
/// doorways stamp their casing and an opening that stands open, or filled while it is locked.
/// </summary>
public sealed class DungeonFeature : WorldFeature
{
    /// <summary>Cleared rooms stay cleared.</summary>
    public const string ClearedNever = "never";

    /// <summary>Cleared rooms fill again when the dungeon is entered again.</summary>
    public const string ClearedOnEntry = "onReEntry";

    /// <summary>An asset's cell is a quarter of a block.</summary>
    public const float PropScale = 1f / BuildingDesign.CellsPerBlock;

    /// <summary>Courses of ground kept between the dungeon's highest shell and the ground over
    /// its site.</summary>
    public const int Cover = 12;

    /// <summary>The most courses a dungeon may run from its deepest pit to its highest
    /// ceiling.</summary>
    public const int MaxDepth = 240;

    /// <summary>The most blocks a dungeon may run across on either axis.</summary>
    public const int MaxSpan = 1024;

    /// <summary>How far round the site the mouth's pad is levelled.</summary>
    public const int MouthReach = 3;

    /// <summary>How far into a room a checkpoint stands from the door it is kept for.</summary>
    public const int CheckpointStep = 3;

    /// <summary>One layer of a doorway that a fight slams shut, one voxel thick, in world cells;
    /// <see cref="Inward"/> is the step, along <see cref="Axis"/>, from the layer into the room it
    /// shuts.</summary>
    public readonly record struct SealSlab(int Door, int Axis, int Inward, int X0, int Y0, int Z0, int X1, int Y1, int Z1)
    {
        /// <summary>Every cell of the layer.</summary>
        public IEnumerable<(int X, int Y, int Z)> Cells()
        {
            for (int y = Y0; y <= Y1; y++)
                for (int z = Z0; z <= Z1; z++)
                    for (int x = X0; x <= X1; x++)
                        yield return (x, y, z);
        }

        /// <summary>The middle of the layer.</summary>
        public Vector3 Centre => new((X0 + X1 + 1) * 0.5f, (Y0 + Y1 + 1) * 0.5f, (Z0 + Z1 + 1) * 0.5f);
    }

    /// <summary>One prop drawn in the dungeon: which asset, where it stands, the chest (by its
    /// index in the blueprint) or pit (by its resource index) it is, -1 for neither, and its
    /// turn.</summary>
    public readonly record struct DungeonProp(string AssetId, float X, float Y, float Z, int ChestIndex, int Rotation, int ResourceIndex);

    private readonly Dictionary<(int, int, int), BlockType>[] _design;
    private readonly HashSet<(int, int, int)>[] _glow;
    private readonly int[] _deepest;

    public DungeonFeature(DungeonBlueprint blueprint, DungeonLayout layout, int siteX, int siteZ, int groundY,
        bool instance = false, bool reachable = false, int? ringX = null, int? ringZ = null)
    {
        Blueprint = blueprint;
        Layout = layout;
        SiteX = siteX;
        SiteZ = siteZ;
        GroundY = groundY;
        IsInstance = instance;
        IsCopy = reachable;
        Theme = DungeonTheme.For(blueprint.Theme);
        // The first room stands under the site.
        PlacedRoom? first = layout.Rooms.Count > 0 ? layout.Rooms[0] : null;
        WorldX = siteX - (first is null ? 0 : first.X + first.Room.InteriorX / 2);
        WorldZ = siteZ - (first is null ? 0 : first.Z + first.Room.InteriorZ / 2);
        FloorY = groundY - Cover - 1 - layout.MaxY;
        int tierX = ringX ?? siteX, tierZ = ringZ ?? siteZ;
        Tier = instance ? Math.Max(1, blueprint.Tier) : WorldRings.TierAt(tierX, tierZ);
        MobScales = instance ? WorldRings.MobScalesForTier(Tier) : WorldRings.MobScalesAt(tierX, tierZ);

        int count = layout.Rooms.Count;
        _design = new Dictionary<(int, int, int), BlockType>[count];
        _glow = new HashSet<(int, int, int)>[count];
        _deepest = new int[count];
        for (int i = 0; i < count; i++)
        {
            DungeonRoomBlueprint room = layout.Rooms[i].Room;
            var design = new Dictionary<(int, int, int), BlockType>();
            foreach (AssetCellData cell in room.Cells) design[(cell.X, cell.Y, cell.Z)] = cell.Block;
            _design[i] = design;
            _glow[i] = room.Furniture.SelectMany(item => PropGlow(item, room.InteriorY)).ToHashSet();
            _deepest[i] = DungeonLayout.Deepest(room);
        }
        Checkpoints = new Dictionary<int, (int Room, Vector3 At)>();
        foreach (DungeonBoss boss in blueprint.Bosses)
            if (DoorInto(boss.Room) is { } door && StandBefore(door) is { } stand)
                Checkpoints[stand.Room] = stand;
    }

    public DungeonBlueprint Blueprint { get; }
    public DungeonLayout Layout { get; }

    /// <summary>Where the dungeon's site stands: the mouth, and its first room under it.</summary>
    public int SiteX { get; }
    public int SiteZ { get; }

    /// <summary>The ground at the site.</summary>
    public int GroundY { get; }

    /// <summary>The world cell of the layout's origin: a layout cell (x, y, z) stands at
    /// (WorldX + x, FloorY + y, WorldZ + z).</summary>
    public int WorldX { get; }
    public int FloorY { get; }
    public int WorldZ { get; }

    /// <summary>A copy: reached through another dungeon's door, with no mouth of its own.</summary>
    public bool IsCopy { get; }

    /// <summary>An instance takes the dungeon card's own tier rather than its ring's.</summary>
    public bool IsInstance { get; }

    /// <summary>The tier its creatures and loot are of.</summary>
    public int Tier { get; }

    /// <summary>The ring's health, damage and experience scales for its creatures.</summary>
    public (float Health, float Damage, float Xp) MobScales { get; }

    public DungeonTheme Theme { get; }

    /// <summary>Where a death wakes a player once they have reached the room before a boss: the
    /// room, by its index, and the spot in it by the boss's door.</summary>
    public Dictionary<int, (int Room, Vector3 At)> Checkpoints { get; }

    public override string Name => Blueprint.Name;

    /// <summary>Where a player stands at the mouth, and is put back on leaving.</summary>
    public Vector3Int EntranceStand => new(SiteX, GroundY + 1, SiteZ);

    /// <summary>Where a player arrives: the first room's checkpoint marker, or the middle of its
    /// floor.</summary>
    public Vector3Int AntechamberAnchor
    {
        get
        {
            if (Layout.Rooms.Count == 0) return new(SiteX, FloorY, SiteZ);
            PlacedRoom first = Layout.Rooms[0];
            if (first.Room.MarkersOf("checkpoint").FirstOrDefault() is { } marker) return MarkerWorld(0, marker);
            return new(WorldX + first.X + first.Room.InteriorX / 2, FloorY + first.Y, WorldZ + first.Z + first.Room.InteriorZ / 2);
        }
    }

    /// <summary>Whether a blueprint wakes its dead at the checkpoint before a boss.</summary>
    public static bool RespawnsBeforeBoss(DungeonBlueprint blueprint) => blueprint.RespawnBeforeBoss;

    /// <summary>Whether a blueprint's boss doors never shut.</summary>
    public static bool BossDoorAlwaysOpen(DungeonBlueprint blueprint) => blueprint.OpenBossDoor;

    /// <summary>Why a layout cannot stand in the world, or null when it can.</summary>
    public static string? WhyItWillNotFit(DungeonLayout layout)
    {
        if (layout.Rooms.Count == 0) return "IT HAS NO ROOMS";
        if (layout.MaxY - layout.MinY + 1 + Cover > MaxDepth) return "IT RUNS TOO DEEP FOR THE GROUND OVER IT";
        if (layout.MaxX - layout.MinX + 1 > MaxSpan || layout.MaxZ - layout.MinZ + 1 > MaxSpan) return "IT RUNS TOO FAR ACROSS";
        return null;
    }

    public (int, int, int) LocalToWorld(int x, int y, int z) => (WorldX + x, FloorY + y, WorldZ + z);

    /// <summary>Where a room's marker stands in the world.</summary>
    public Vector3Int MarkerWorld(int room, RoomMarker marker)
    {
        PlacedRoom placed = Layout.Rooms[room];
        return new(WorldX + placed.X + marker.X, FloorY + placed.Y + marker.Y, WorldZ + placed.Z + marker.Z);
    }

    /// <summary>The room whose interior holds the point, or -1.</summary>
    public int RoomAtWorld(float x, float y, float z) =>
        Layout.RoomAt((int)MathF.Floor(x) - WorldX, (int)MathF.Floor(y) - FloorY, (int)MathF.Floor(z) - WorldZ);

    /// <summary>Whether the point is in a room's fight: its interior, its shell (doorway layers
    /// included) or a pit sunk under its floor.</summary>
    public bool InFightBox(int room, float x, float y, float z)
    {
        if (room < 0 || room >= Layout.Rooms.Count) return false;
        PlacedRoom placed = Layout.Rooms[room];
        int lx = (int)MathF.Floor(x) - WorldX, ly = (int)MathF.Floor(y) - FloorY, lz = (int)MathF.Floor(z) - WorldZ;
        return lx >= placed.X - 1 && lx <= placed.X + placed.Room.InteriorX
            && ly >= placed.Y + _deepest[room] && ly <= placed.Y + placed.Room.InteriorY
            && lz >= placed.Z - 1 && lz <= placed.Z + placed.Room.InteriorZ;
    }

    /// <summary>Whether the point is within <paramref name="margin"/> of a room's fight box or a
    /// doorway's casing.</summary>
    public bool Holds(float x, float y, float z, int margin)
    {
        int lx = (int)MathF.Floor(x) - WorldX, ly = (int)MathF.Floor(y) - FloorY, lz = (int)MathF.Floor(z) - WorldZ;
        for (int i = 0; i < Layout.Rooms.Count; i++)
        {
            PlacedRoom placed = Layout.Rooms[i];
            if (lx >= placed.X - 1 - margin && lx <= placed.X + placed.Room.InteriorX + margin
                && ly >= placed.Y + _deepest[i] - margin && ly <= placed.Y + placed.Room.InteriorY + margin
                && lz >= placed.Z - 1 - margin && lz <= placed.Z + placed.Room.InteriorZ + margin)
                return true;
        }
        foreach (PlacedDoorway d in Layout.Doorways)
            if (lx >= d.X0 - 1 - margin && lx <= d.X1 + 1 + margin && ly >= d.Y0 - 1 - margin && ly <= d.Y1 + 1 + margin
                && lz >= d.Z0 - 1 - margin && lz <= d.Z1 + 1 + margin)
                return true;
        return false;
    }

    /// <summary>Whether a world cell is in a doorway's opening.</summary>
    public bool InDoorway(int x, int y, int z)
    {
        int lx = x - WorldX, ly = y - FloorY, lz = z - WorldZ;
        foreach (PlacedDoorway d in Layout.Doorways)
            if (Opening(d, lx, ly, lz)) return true;
        return false;
    }

    /// <summary>Whether a doorway stands locked until something opens it: a boss's door (unless
    /// the blueprint leaves boss doors open), or the door a lever works.</summary>
    public bool DoorLocked(PlacedDoorway door)
    {
        if (!BossDoorAlwaysOpen(Blueprint) && Blueprint.Bosses.Any(b => b.Room == door.FromRoom || b.Room == door.ToRoom))
            return true;
        return Blueprint.Levers.Any(l => l.Door >= 0 && (l.Door == door.ToRoom || l.Door == door.FromRoom));
    }

    /// <summary>Whether a lever works the door of a room.</summary>
    public bool LeveredDoor(int room) => Blueprint.Levers.Any(l => l.Door == room);

    /// <summary>What a doorway's opening is stamped with: the theme's lock while it is locked,
    /// air otherwise.</summary>
    public BlockType StampedDoorBlock(PlacedDoorway door) => DoorLocked(door) ? Theme.Locked : BlockType.Air;

    /// <summary>The world cells of every doorway's opening into or out of a room.</summary>
    public List<(int X, int Y, int Z)> DoorwayCellsInto(int room)
    {
        var cells = new List<(int X, int Y, int Z)>();
        foreach (PlacedDoorway d in Layout.Doorways)
        {
            if (d.FromRoom != room && d.ToRoom != room) continue;
            for (int y = d.Y0; y <= d.Y1; y++)
                for (int z = d.Z0; z <= d.Z1; z++)
                    for (int x = d.X0; x <= d.X1; x++)
                        cells.Add((WorldX + x, FloorY + y, WorldZ + z));
        }
        return cells;
    }

    /// <summary>The layers that shut a room's doorways in a fight, one to each doorway, each the
    /// doorway's own window on the room's wall (or, for a door two rooms share flush, the door's
    /// own layer for the earlier room).</summary>
    public List<SealSlab> SealSlabsOf(int room)
    {
        var slabs = new List<SealSlab>();
        for (int i = 0; i < Layout.Doorways.Count; i++)
        {
            PlacedDoorway door = Layout.Doorways[i];
            if (door.FromRoom != room && door.ToRoom != room) continue;
            if (SlabFor(i, room) is { } slab) slabs.Add(slab);
        }
        return slabs;
    }

    private SealSlab? SlabFor(int index, int room)
    {
        PlacedDoorway door = Layout.Doorways[index];
        if (room < 0 || room >= Layout.Rooms.Count) return null;
        PlacedRoom placed = Layout.Rooms[room];
        int[] lo = [door.X0, door.Y0, door.Z0], hi = [door.X1, door.Y1, door.Z1];
        int[] origin = [placed.X, placed.Y, placed.Z];
        int[] size = [placed.Room.InteriorX, placed.Room.InteriorY, placed.Room.InteriorZ];
        int axis = door.Axis;
        int lower = Math.Min(door.FromRoom, door.ToRoom);
        bool flush = lo[axis] == hi[axis] && Layout.RoomAt(lo[0], lo[1], lo[2]) == lower;
        int inward;
        if (hi[axis] == origin[axis] - 1)
        {
            lo[axis] = hi[axis];
            inward = 1;
        }
        else if (lo[axis] == origin[axis] + size[axis])
        {
            hi[axis] = lo[axis];
            inward = -1;
        }
        else if (flush && room == lower && lo[axis] == origin[axis]) inward = 1;
        else if (flush && room == lower && lo[axis] == origin[axis] + size[axis] - 1) inward = -1;
        else return null;
        return new SealSlab(index, axis, inward, WorldX + lo[0], FloorY + lo[1], WorldZ + lo[2],
            WorldX + hi[0], FloorY + hi[1], WorldZ + hi[2]);
    }

    private PlacedDoorway? DoorInto(int room) => Layout.Doorways.FirstOrDefault(d => d.ToRoom == room && d.FromRoom != room);

    /// <summary>A spot on the floor of the room on the near side of a doorway, a few cells in from
    /// the door.</summary>
    private (int Room, Vector3 At)? StandBefore(PlacedDoorway door)
    {
        int index = Layout.Doorways.IndexOf(door);
        int before = door.ToRoom == door.FromRoom ? -1 : door.FromRoom;
        if (before < 0 || before >= Layout.Rooms.Count || SlabFor(index, before) is not { } slab) return null;
        PlacedRoom placed = Layout.Rooms[before];
        Vector3 centre = slab.Centre;
        float x = centre.X, z = centre.Z;
        if (slab.Axis == 0) x += slab.Inward * CheckpointStep;
        if (slab.Axis == 2) z += slab.Inward * CheckpointStep;
        return (before, new Vector3(x, FloorY + placed.Y, z));
    }

    /// <summary>The checkpoint kept before a boss's room: the room before it and the spot by its
    /// door.</summary>
    public (int, Vector3)? BeforeBoss(int room)
    {
        if (DoorInto(room) is not { } door || !Checkpoints.TryGetValue(door.FromRoom, out var point)) return null;
        return (point.Room, point.At);
    }

    /// <summary>Where a player is stood to go through a boss's door.</summary>
    public Vector3? BossDoorStand(int room) => BeforeBoss(room) is { } before ? before.Item2 : null;

    /// <summary>Where a resource's pit stands: the middle of its marker's cell, among its room's
    /// resource markers; null where the room or marker is not there.</summary>
    public Vector3? ResourceWorld(DungeonResource spot)
    {
        if (spot.Room < 0 || spot.Room >= Layout.Rooms.Count) return null;
        // A pit is keyed by its marker's index in the room's full list, as a chest is.
        List<RoomMarker> markers = Layout.Rooms[spot.Room].Room.Markers;
        if (spot.Marker < 0 || spot.Marker >= markers.Count
            || !string.Equals(markers[spot.Marker].Kind, "resource", StringComparison.OrdinalIgnoreCase)) return null;
        Vector3Int cell = MarkerWorld(spot.Room, markers[spot.Marker]);
        return new Vector3(cell.X + 0.5f, cell.Y, cell.Z + 0.5f);
    }

    /// <summary>The pit a resource is drawn as in this dungeon: its own asset, or the pit of the
    /// ore its ring gives at this tier.</summary>
    public string PitArt(DungeonResource spot) => spot.Asset.Length > 0
        ? spot.Asset
        : ResourceSpots.PitAsset(ResourceSpots.ForRing(spot.Kind, Tier, spot.Room, spot.Marker));

    /// <summary>Every prop drawn in the dungeon: the rooms' furniture, the chests at their markers
    /// and the resource pits.</summary>
    public List<DungeonProp> Props()
    {
        var props = new List<DungeonProp>();
        for (int i = 0; i < Layout.Rooms.Count; i++)
        {
            PlacedRoom placed = Layout.Rooms[i];
            foreach (BuildingFurnitureItem item in placed.Room.Furniture)
                props.Add(new(item.AssetId, WorldX + placed.X + item.X + 0.5f, FloorY + placed.Y + Math.Max(0, item.Y),
                    WorldZ + placed.Z + item.Z + 0.5f, -1, item.Rotation, -1));
        }
        for (int i = 0; i < Blueprint.Chests.Count; i++)
        {
            DungeonChest chest = Blueprint.Chests[i];
            if (chest.Room < 0 || chest.Room >= Layout.Rooms.Count) continue;
            DungeonRoomBlueprint room = Layout.Rooms[chest.Room].Room;
            if (chest.Marker < 0 || chest.Marker >= room.Markers.Count) continue;
            RoomMarker marker = room.Markers[chest.Marker];
            Vector3Int cell = MarkerWorld(chest.Room, marker);
            props.Add(new(chest.AssetFor(marker), cell.X + 0.5f, cell.Y, cell.Z + 0.5f, i, marker.Rotation, -1));
        }
        for (int i = 0; i < Blueprint.Resources.Count; i++)
        {
            DungeonResource spot = Blueprint.Resources[i];
            if (ResourceWorld(spot) is not { } at) continue;
            props.Add(new(PitArt(spot), at.X, at.Y, at.Z, -1, 0, i));
        }
        return props;
    }

    /// <summary>How many cells a prop is mounted above the floor in a room so many courses tall: a
    /// piece that hangs from the ceiling is raised to hang under it, anything else keeps its own
    /// mount.</summary>
    public static int MountIn(AssetBlueprint asset, int courses)
    {
        if (!asset.HangsFromCeiling || asset.Cells.Count == 0) return asset.MountCells;
        int column = asset.Cells.Max(c => c.Y) + 1;
        return Math.Max(asset.MountCells, courses * BuildingDesign.CellsPerBlock - column);
    }

    /// <summary>How far a prop is drawn over its own seat in a room so many courses tall, in
    /// blocks.</summary>
    public static float DrawLift(AssetBlueprint asset, int courses) => (MountIn(asset, courses) - asset.MountCells) * PropScale;

    /// <summary>The cells of a room, in its own space, that a piece of furniture lights: those that
    /// hold a cell of fire.</summary>
    public static IEnumerable<(int X, int Y, int Z)> PropGlow(BuildingFurnitureItem item, int courses)
    {
        if (BuildingDesign.ResolveAsset(item.AssetId) is not { } asset) return [];
        int mount = MountIn(asset, courses);
        var lit = new HashSet<(int X, int Y, int Z)>();
        foreach (var (x, y, z, block) in BuildingDesign.FurnitureCells(asset, item.Rotation))
            if (Blocks.Emission(block) > 0)
                lit.Add((item.X + x / BuildingDesign.CellsPerBlock, Math.Max(0, item.Y) + (y + mount) / BuildingDesign.CellsPerBlock,
                    item.Z + z / BuildingDesign.CellsPerBlock));
        return lit;
    }

    /// <summary>The cells, from a prop's own standing cell, that it lights in the open air.</summary>
    public static List<(int, int, int)> OpenAirGlow(string assetId, int rotation)
    {
        if (BuildingDesign.ResolveAsset(assetId) is not { } asset) return [];
        var lit = new HashSet<(int, int, int)>();
        foreach (var (x, y, z, block) in BuildingDesign.FurnitureCells(asset, rotation))
            if (Blocks.Emission(block) > 0)
                lit.Add((x / BuildingDesign.CellsPerBlock, (y + asset.MountCells) / BuildingDesign.CellsPerBlock, z / BuildingDesign.CellsPerBlock));
        return [.. lit];
    }

    /// <summary>The chunk canvas a prop model of so many cells is built on: whole chunks on each
    /// axis, the offsets that stand the prop in the middle of its canvas across, and its height in
    /// cells.</summary>
    public static (int ChunksX, int ChunksY, int ChunksZ, int OffX, int OffZ, int Tall) PropCanvas(int sizeX, int sizeY, int sizeZ)
    {
        int chunksX = Math.Max(1, (sizeX + Chunk.Size - 1) / Chunk.Size);
        int chunksY = Math.Max(1, (sizeY + Chunk.Size - 1) / Chunk.Size);
        int chunksZ = Math.Max(1, (sizeZ + Chunk.Size - 1) / Chunk.Size);
        return (chunksX, chunksY, chunksZ, (chunksX * Chunk.Size - sizeX) / 2, (chunksZ * Chunk.Size - sizeZ) / 2, Math.Max(1, sizeY));
    }

    public override RectI Bounds
    {
        get
        {
            var rooms = new RectI(WorldX + Layout.MinX, WorldZ + Layout.MinZ, WorldX + Layout.MaxX, WorldZ + Layout.MaxZ);
            if (IsCopy) return rooms;
            var mouth = new RectI(SiteX - MouthReach, SiteZ - MouthReach, SiteX + MouthReach, SiteZ + MouthReach);
            return new RectI(Math.Min(rooms.MinX, mouth.MinX), Math.Min(rooms.MinZ, mouth.MinZ),
                Math.Max(rooms.MaxX, mouth.MaxX), Math.Max(rooms.MaxZ, mouth.MaxZ));
        }
    }

    /// <summary>Levels the mouth's pad at the site; a copy shapes nothing.</summary>
    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (IsCopy || Math.Max(Math.Abs(wx - SiteX), Math.Abs(wz - SiteZ)) > MouthReach) return false;
        shape.Height = GroundY;
        shape.Claimed = true;
        shape.Surface = BlockType.Cobble;
        shape.TreesBanned = true;
        return true;
    }

    /// <summary>The block the dungeon stamps at a world cell, or air where it stamps nothing.</summary>
    public BlockType At(int x, int y, int z) =>
        StampedAt(x - WorldX, y - FloorY, z - WorldZ) ?? Mouth(x, y, z) ?? BlockType.Air;

    public override void Stamp(Chunk chunk)
    {
        int x0 = Math.Max(chunk.OriginX, WorldX + Layout.MinX), x1 = Math.Min(chunk.OriginX + Chunk.Size - 1, WorldX + Layout.MaxX);
        int y0 = Math.Max(chunk.OriginY, FloorY + Layout.MinY), y1 = Math.Min(chunk.OriginY + Chunk.Size - 1, FloorY + Layout.MaxY);
        int z0 = Math.Max(chunk.OriginZ, WorldZ + Layout.MinZ), z1 = Math.Min(chunk.OriginZ + Chunk.Size - 1, WorldZ + Layout.MaxZ);
        if (Layout.Rooms.Count > 0)
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (StampedAt(x - WorldX, y - FloorY, z - WorldZ) is { } block)
                            chunk.Raw[Chunk.Index(x - chunk.OriginX, y - chunk.OriginY, z - chunk.OriginZ)] = block;
        // Each room's ceiling is noted over its columns in every chunk under it, so a room taller
        // than the light's reach is still dark under its own roof.
        foreach (PlacedRoom placed in Layout.Rooms)
        {
            int roof = FloorY + placed.Y + placed.Room.InteriorY;
            if (chunk.OriginY > roof) continue;
            int rx0 = Math.Max(chunk.OriginX, WorldX + placed.X - 1), rx1 = Math.Min(chunk.OriginX + Chunk.Size - 1, WorldX + placed.X + placed.Room.InteriorX);
            int rz0 = Math.Max(chunk.OriginZ, WorldZ + placed.Z - 1), rz1 = Math.Min(chunk.OriginZ + Chunk.Size - 1, WorldZ + placed.Z + placed.Room.InteriorZ);
            for (int z = rz0; z <= rz1; z++)
                for (int x = rx0; x <= rx1; x++)
                    chunk.RoofOver(x - chunk.OriginX, z - chunk.OriginZ, roof);
        }
        if (IsCopy) return;
        // The mouth: an arch over the pad at the site.
        for (int y = GroundY + 1; y <= GroundY + 5; y++)
            for (int x = SiteX - 2; x <= SiteX + 2; x++)
            {
                int lx = x - chunk.OriginX, ly = y - chunk.OriginY, lz = SiteZ - chunk.OriginZ;
                if ((uint)lx >= Chunk.Size || (uint)ly >= Chunk.Size || (uint)lz >= Chunk.Size) continue;
                if (Mouth(x, y, SiteZ) is { } block) chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
            }
    }

    /// <summary>The mouth's arch: two pillars either side of the stand and a lintel over them.</summary>
    private BlockType? Mouth(int x, int y, int z)
    {
        if (IsCopy || z != SiteZ || y <= GroundY || y > GroundY + 5 || Math.Abs(x - SiteX) > 2) return null;
        if (y == GroundY + 5 || Math.Abs(x - SiteX) == 2) return Theme.Shell;
        return null;
    }

    /// <summary>What the stamp writes at a layout cell: rooms in their order (a later room wins
    /// where two meet), the lanterns on a lit theme's walls, then every doorway's piece over them;
    /// null for a cell the dungeon leaves alone.</summary>
    private BlockType? StampedAt(int lx, int ly, int lz)
    {
        BlockType? result = null;
        for (int i = 0; i < Layout.Rooms.Count; i++)
        {
            PlacedRoom placed = Layout.Rooms[i];
            DungeonRoomBlueprint room = placed.Room;
            int x = lx - placed.X, y = ly - placed.Y, z = lz - placed.Z;
            int ix = room.InteriorX, iy = room.InteriorY, iz = room.InteriorZ;
            if (x < -1 || x > ix || z < -1 || z > iz || y < _deepest[i] || y > iy) continue;
            bool within = x >= 0 && x < ix && z >= 0 && z < iz;
            bool designed = _design[i].TryGetValue((x, y, z), out BlockType own);
            if (within && y >= 0 && y < iy)
                result = designed ? own : _glow[i].Contains((x, y, z)) ? BlockType.Glow : BlockType.Air;
            else if (within && y == -1)
                result = designed ? own : Theme.FloorAt(x, z);
            else if (within && y < -1)
            {
                if (designed) result = own;
            }
            else if (y >= -1)
                result = Theme.Lit && Lantern(x, y, z, ix, iy, iz) ? BlockType.Lantern : Theme.ShellAt(x, y, z, ix, iy, iz);
        }
        foreach (PlacedDoorway door in Layout.Doorways)
            if (DoorwayPiece(door, lx, ly, lz) is { } piece) result = piece;
        return result;
    }

    /// <summary>A lit theme hangs a lantern in each wall every eight cells, four in from its end,
    /// three courses up (or under the ceiling in a low room).</summary>
    private static bool Lantern(int x, int y, int z, int ix, int iy, int iz)
    {
        if (y != Math.Min(3, iy - 2) || y < 0) return false;
        bool sideWall = (x == -1 || x == ix) && z >= 0 && z < iz;
        bool endWall = (z == -1 || z == iz) && x >= 0 && x < ix;
        return sideWall && z % 8 == 4 || endWall && x % 8 == 4;
    }

    private static bool Opening(PlacedDoorway d, int x, int y, int z) =>
        x >= d.X0 && x <= d.X1 && y >= d.Y0 && y <= d.Y1 && z >= d.Z0 && z <= d.Z1;

    /// <summary>A doorway's own piece at a layout cell, or null outside it: the opening, open or
    /// locked, and round it a casing one cell thick - for a corridor the two jambs, the lintel and
    /// the floor under it along its whole length, for a shaft a ring round it up its whole rise.
    /// A theme with a trim frames a corridor's first and last layers and runs a strip under the
    /// opening's two edges, and rings a shaft at its first and last layers.</summary>
    private BlockType? DoorwayPiece(PlacedDoorway d, int x, int y, int z)
    {
        BlockType shell = Theme.Shell;
        if (d.Axis == 1)
        {
            if (x < d.X0 - 1 || x > d.X1 + 1 || z < d.Z0 - 1 || z > d.Z1 + 1 || y < d.Y0 || y > d.Y1) return null;
            if (x >= d.X0 && x <= d.X1 && z >= d.Z0 && z <= d.Z1) return StampedDoorBlock(d);
            return Theme.Trim is { } ring && (y == d.Y0 || y == d.Y1) ? ring : shell;
        }
        // The corridor's run is along its axis; across it stand the jambs and the opening.
        int along = d.Axis == 0 ? x : z, across = d.Axis == 0 ? z : x;
        int alongLo = d.Axis == 0 ? d.X0 : d.Z0, alongHi = d.Axis == 0 ? d.X1 : d.Z1;
        int acrossLo = d.Axis == 0 ? d.Z0 : d.X0, acrossHi = d.Axis == 0 ? d.Z1 : d.X1;
        if (across < acrossLo - 1 || across > acrossHi + 1 || y < d.Y0 - 1 || y > d.Y1 + 1 || along < alongLo || along > alongHi) return null;
        if (across >= acrossLo && across <= acrossHi && y >= d.Y0 && y <= d.Y1) return StampedDoorBlock(d);
        if (Theme.Trim is { } trim)
        {
            if (along == alongLo || along == alongHi) return trim;
            return y == d.Y0 - 1 && (across == acrossLo || across == acrossHi) ? trim : shell;
        }
        return y == d.Y0 - 1 ? Theme.Floor : shell;
    }
}
