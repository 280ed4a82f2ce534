/*
 * Self-checks for the dungeon theme. Each one runs through Check, which turns a false result or a
 * thrown exception into one counted failure and prints pass or FAIL. Most checks build small probe
 * dungeons (Graph, Flush, GridProbe), stand each as a DungeonFeature with Stand, and stamp it
 * through Stamped into fresh chunks prefilled with a sentinel block, so any voxel the stamp never
 * writes still reads as that sentinel. Stone stamps are compared whole against three pinned
 * hashes; grid stamps are read cell by cell against GridShell, GridDoorway and the floor rule in
 * GridMismatches. The file, server-copy and editor checks work in scratch folders under the temp
 * path, and each folder and library override is removed or reset in a finally or Dispose.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for the dungeon GRID THEME. A stone dungeon stamps exactly what it always stamped,
/// and a grid dungeon stamps the grid block by block. The theme's word round-trips through the
/// dungeon files. The light tint is checked, and so is the server's copy of a themed dungeon. The
/// dungeon card's THEME row and the room editor's block shelf are checked as well.
/// </summary>
public static partial class DungeonThemeSelfTest
{
    /// <summary>
    /// Runs the stone check inline, then each group in turn, and returns the total number of failed
    /// checks, so zero means everything passed. Each group returns its own count, and the sum is
    /// taken here.
    /// </summary>
    public static int Run()
    {
        // Counts failed checks. Check adds 0 on a pass and 1 on a fail or throw.
        int failed = 0;
        // Stands three stone dungeons (the seeded vault, the Graph probe and the hand-placed Flush
        // pair) and hashes each full stamp. Any change to any voxel stone writes in those chunks
        // moves a hash away from its pinned value.
        failed += Check(
            "STONE IS UNCHANGED: the seeded Sunken Vault, a graph with every opening (corridor, shaft, boss door, lever door, lava, pit, spikes) and two flush rooms each stamp, voxel for voxel, the blocks the base commit stamped - three pinned hashes",
            () => {
                // A fresh folder per run, named with a new GUID, so the seeded databases never
                // read another run's files. The finally deletes it and swallows a failed delete,
                // so cleanup cannot turn a pass into a fail.
                string scratch = Path.Combine(Path.GetTempPath(), "belnozo_dtheme_" + Guid.NewGuid());
                try
                {
                    // A null theme word is the stone theme, so this is the stone form of the Graph
                    // probe.
                    var graph = Graph(null);
                    var (graphBlueprint, graphLayout) = graph;
                    var flush = Flush(null);
                    var (flushBlueprint, flushLayout) = flush;
                    // Guards the probes' shape before any hash is read: five rooms, four doorways
                    // of which exactly one is vertical (axis 1), and one touching door in the
                    // flush pair. If a probe assembled differently, the pinned hashes would
                    // compare a different dungeon, so the check fails here with the assembly
                    // problems listed.
                    if (graphLayout.Problems.Count > 0 || graphLayout.Rooms.Count != 5
                        || graphLayout.Doorways.Count != 4
                        || graphLayout.Doorways.Count(d => d.Axis == 1) != 1 || flushLayout.Doorways.Count != 1)
                        return Say("    the probes did not assemble as drawn: " + string.Join("; ", graphLayout.Problems)
                            + $" ({graphLayout.Rooms.Count} rooms, {graphLayout.Doorways.Count} doors)");
                    // The boss's door and the lever's door are locked; the open corridor is not.
                    var feature = Stand(graphBlueprint, graphLayout, 9000);
                    // Locks are looked up by the room each door leads into. The boss sits in room
                    // 3 and the lever names door 4, so the doors into rooms 3 and 4 must be locked
                    // and the corridor into room 1 must stay open.
                    if (!feature.DoorLocked(graphLayout.Doorways.First(d => d.ToRoom == 3))
                        || !feature.DoorLocked(graphLayout.Doorways.First(d => d.ToRoom == 4))
                        || feature.DoorLocked(graphLayout.Doorways.First(d => d.ToRoom == 1)))
                        return Say("    the graph's boss door and lever door are not the locked ones, or its open door is locked");
                    // Each feature stands at its own site (8000, 9000, 10000). Hash mixes in chunk
                    // coordinates, so the site is part of each pinned value.
                    ulong vault = new Stamped(SeededVault(scratch)).Hash();
                    // The graph feature already built for the lock test is reused, so the hash
                    // covers exactly the feature whose locks were checked.
                    ulong graphHash = new Stamped(feature).Hash();
                    ulong flushHash = new Stamped(Stand(flushBlueprint, flushLayout, 10000)).Hash();
                    // The three hashes are printed in hex, so a moved value can be read straight
                    // off the log.
                    Console.WriteLine($"    vault 0x{vault:X16}  graph 0x{graphHash:X16}  flush 0x{flushHash:X16}");
                    // Every check here uses the pattern `condition || Say(...)`: it is true when
                    // the condition holds, and otherwise prints the reason and yields false.
                    return vault == PinnedVault && graphHash == PinnedGraph && flushHash == PinnedFlush
                        || Say("    a pinned hash moved: a stone dungeon no longer stamps what it always stamped");
                }
                finally { try { Directory.Delete(scratch, true); } catch { /* best effort */ } }
            });
        // Each group below returns its own failure count, and the counts are added in this order.
        failed += GridChecks();
        failed += FileChecks();
        failed += LightChecks();
        failed += OnlineChecks();
        failed += ForgeChecks();
        // These checks live in PhysicsSelfTest; only their failure count is added here.
        failed += PhysicsSelfTest.RunDungeonThemeKeeperChecks();
        return failed;
    }

    // ---- Stamping: the grid's blocks, lanterns and locks --------------------------------------

    private const BlockType Untouched = BlockType.Cactus;

    /// <summary>
    /// Pinned Stamped.Hash values for the stone vault, the stone Graph probe and the stone Flush
    /// pair. They hold only while every input, including each site number, stays as written.
    /// </summary>
    private const ulong PinnedVault = 14395278414354941826UL;
    private const ulong PinnedGraph = 1907828320853907262UL;
    private const ulong PinnedFlush = 8084624087920851987UL;

    /// <summary>
    /// Short names for the four grid blocks. GridDoorway returns Line for a doorway's frame layers.
    /// </summary>
    private const BlockType Panel = BlockType.GridPanel;
    private const BlockType Line = BlockType.GridLine;
    private const BlockType Hot = BlockType.GridLineHot;
    private const BlockType Dim = BlockType.GridLineDim;

    /// <summary>
    /// A fight room whose id also serves as its name, with the given interior size and wall
    /// sockets. Callers add their own cells to Cells afterwards.
    /// </summary>
    private static DungeonRoomBlueprint Room(string id, int ix, int iy, int iz, params RoomSocket[] sockets)
        => new() { Id = id, Name = id, Type = "fight", InteriorX = ix, InteriorY = iy, InteriorZ = iz, Sockets = sockets.ToList() };

    /// <summary>
    /// A socket on the named wall (or "up"/"down"), at the given offset along it.
    /// </summary>
    private static RoomSocket Socket(string wall, int offset) => new() { Wall = wall, Offset = offset };

    /// <summary>
    /// A room cell in room-local coordinates. The probes use y = -1 for the floor course and y ≥ 0
    /// for the interior.
    /// </summary>
    private static AssetCellData Cell(int x, int y, int z, BlockType block) => new() { X = x, Y = y, Z = z, Block = block };

    /// <summary>
    /// Builds the five-room Graph probe under the given theme word. An entrance corridor, a shaft,
    /// and two doors out of room b, one behind a boss and one behind a lever, cover every kind of
    /// opening the stamp handles.
    /// </summary>
    private static (DungeonBlueprint, DungeonLayout) Graph(string? theme)
    {
        // Room blueprints keyed by the Ref the dungeon names. Assemble resolves each entry through
        // this map, and a Ref not found here resolves to null.
        var rooms = new Dictionary<string, DungeonRoomBlueprint>
        {
            // a: the entrance, one corridor door
            ["a"] = Room("a", 24, 12, 24, Socket("north", 12)),
            // b: lava, a pit, a pillar and a lantern; its other doors lead on
            ["b"] = Room("b", 26, 12, 26,
                Socket("south", 13), Socket("north", 13), Socket("east", 13)),
            // c: the shaft's foot, with spikes and a plank on its floor
            ["c"] = Room("c", 16, 10, 16, Socket("down", 8)),
            // d: the boss's room
            ["d"] = Room("d", 32, 16, 32, Socket("south", 16)),
            // e: the lever's door
            ["e"] = Room("e", 20, 12, 20, Socket("west", 10)),
        };
        // Floor cells at y = -1 keep their own block; the grid runs only on the default floor.
        rooms["b"].Cells.AddRange([
            Cell(5, -1, 5, BlockType.Lava), Cell(6, -1, 5, BlockType.Lava), Cell(7, -1, 5, BlockType.Air),
            Cell(10, 0, 10, BlockType.Cobble), Cell(10, 1, 10, BlockType.Cobble),
            Cell(2, 4, 2, BlockType.Lantern)]);
        // Spikes and a plank replace floor-course cells in room c, so the floor course is shown
        // keeping a room's own block.
        rooms["c"].Cells.AddRange([Cell(3, -1, 3, BlockType.Spikes), Cell(4, -1, 3, BlockType.Plank)]);
        // Socket values are room indices in the Rooms list. The boss is in room 3 (d), and the
        // lever stands in room 1 (b) at (3, 0, 3) with Door = 4.
        var dungeon = new DungeonBlueprint
        {
            Id = "dt_graph", Name = "Theme Probe", Tier = 1,
            Rooms = [
                new() { Ref = "a", Sockets = { ["north"] = 1, ["up"] = 2 } },
                new() { Ref = "b", Sockets = { ["north"] = 3, ["east"] = 4 } },
                new() { Ref = "c" }, new() { Ref = "d" }, new() { Ref = "e" }],
            Bosses = [new() { Room = 3, Mob = "brute" }],
            Levers = [new() { Room = 1, X = 3, Y = 0, Z = 3, Door = 4 }]
        };
        // Sets the theme word before Assemble runs, so the returned pair carries the same word the
        // feature is later stood with.
        SetTheme(dungeon, theme);
        // Assembles through the dictionary. Any assembly problem is left in layout.Problems for
        // the caller to test, not thrown.
        var layout = DungeonLayout.Assemble(dungeon, _ => rooms.GetValueOrDefault(_.Ref));
        return (dungeon, layout);
    }

    /// <summary>
    /// Builds two rooms placed by hand so that the later room's west shell sits on the earlier
    /// room's last interior column, joined by one touching door.
    /// </summary>
    private static (DungeonBlueprint, DungeonLayout) Flush(string? theme)
    {
        // Room f1 is 20 wide, so its interior columns run from x = 0 to x = 19.
        var a = Room("f1", 20, 10, 20);
        // Room f2 is 18 wide and 18 deep. Standing at x = 20, its west shell is at x = 19, the
        // last column of f1.
        var b = Room("f2", 18, 10, 18);
        // A lava cell on the earlier room's floor.
        a.Cells.Add(Cell(4, -1, 4, BlockType.Lava));
        var dungeon = new DungeonBlueprint
        {
            Id = "dt_flush", Name = "Flush Probe", Tier = 1,
            Rooms = [new() { Ref = "f1" }, new() { Ref = "f2" }]
        };
        // The theme word is set before the feature is stood, as in the other probes.
        SetTheme(dungeon, theme);
        // The two rooms placed by hand: the later room's west wall stands on the earlier room's
        // last column, and a touching door joins them.
        var layout = new DungeonLayout();
        // f1 stands at the origin. Its Index of 0 is what the flush check tests to skip f1's
        // column x = 19.
        layout.Rooms.Add(new(a, 0, 0, 0) { Index = 0 });
        // f2 stands at (20, 0, 1). The z shift of 1 keeps its 18-deep interior, z = 1 to 18,
        // inside f1's z = 0 to 19, so the shared wall is a patch of f1's last column.
        layout.Rooms.Add(new(b, 20, 0, 1) { Index = 1 });
        // TouchDoor joins the two rooms. The flush check later requires the door to be one cell
        // thick (X0 == X1).
        layout.Doorways.Add(DungeonLayout.TouchDoor(layout.Rooms[0], layout.Rooms[1], 0, 1));
        // The layout's bounds are filled in here because this layout is built by hand, and
        // GridMismatches and LanternsIn scan from layout.MinX..MaxX and the like.
        Bound(layout);
        return (dungeon, layout);
    }

    /// <summary>The file's word, as either editor left it: stone is the absence of a word.</summary>
    private static void SetTheme(DungeonBlueprint dungeon, string? theme) => dungeon.Theme = theme;

    /// <summary>
    /// Sets the layout's box to the union of every room's shell. The minimum is the room position
    /// minus 1 and the maximum is the position plus the interior size. For example, f1 at x = 0, 20
    /// wide, gives -1..20, and f2 at x = 20, 18 wide, reaches 38, so the box is -1..38.
    /// </summary>
    private static void Bound(DungeonLayout layout)
    {
        // Starts at the int extremes so the first room's values replace them. An empty layout
        // keeps each minimum above its maximum, and the scans over the box then run no iterations.
        layout.MinX = layout.MinY = layout.MinZ = int.MaxValue;
        layout.MaxX = layout.MaxY = layout.MaxZ = int.MinValue;
        foreach (var placed in layout.Rooms)
        {
            layout.MinX = Math.Min(layout.MinX, placed.X - 1);
            layout.MinY = Math.Min(layout.MinY, placed.Y - 1);
            layout.MinZ = Math.Min(layout.MinZ, placed.Z - 1);
            layout.MaxX = Math.Max(layout.MaxX, placed.X + placed.Room.InteriorX);
            layout.MaxY = Math.Max(layout.MaxY, placed.Y + placed.Room.InteriorY);
            layout.MaxZ = Math.Max(layout.MaxZ, placed.Z + placed.Room.InteriorZ);
        }
    }

    /// <summary>
    /// Stands a feature with the same number for both site coordinates and the remaining arguments
    /// fixed. Each probe varies only by blueprint, layout and site.
    /// </summary>
    private static DungeonFeature Stand(DungeonBlueprint dungeon, DungeonLayout layout, int site)
        => new(dungeon, layout, site, site, 120, false, false);

    /// <summary>
    /// Seeds the game's room and dungeon content into scratch subfolders, then assembles and stands
    /// the Sunken Vault at site 8000.
    /// </summary>
    private static DungeonFeature SeededVault(string scratch)
    {
        // Both databases live under the caller's scratch folder and are loaded empty before
        // seeding.
        var rooms = new DungeonRoomDatabase(Path.Combine(scratch, "rooms"));
        var dungeons = new DungeonDatabase(Path.Combine(scratch, "dungeons"));
        rooms.Load(); dungeons.Load();
        DungeonContent.SeedRooms(rooms);
        DungeonContent.SeedDungeons(dungeons, rooms);
        // Throws rather than returning a result, so Check reports the message as the reason for
        // the failure.
        var dungeon = dungeons.Find("dungeon_sunken_vault") ?? throw new InvalidOperationException("the Sunken Vault did not seed");
        var layout = DungeonLayout.Assemble(dungeon, r => rooms.Find(r.Ref));
        // An assembly problem throws with the first problem named, because hashing a partly
        // assembled vault would compare against the pin meaninglessly.
        if (layout.Problems.Count > 0) throw new InvalidOperationException("the seeded Sunken Vault would not assemble: " + layout.Problems[0]);
        return Stand(dungeon, layout, 8000);
    }

    /// <summary>The dungeon stamped into fresh chunks over its bounds, every chunk layer of them.</summary>
    private sealed class Stamped
    {
        /// <summary>
        /// The stood feature, kept so Local can map dungeon coordinates to world coordinates.
        /// </summary>
        public readonly DungeonFeature Feature;
        /// <summary>
        /// Each chunk keyed by chunk coordinates. Chunks are 32 voxels on a side, as the FloorDiv
        /// by 32 in At shows.
        /// </summary>
        public readonly Dictionary<(int X, int Y, int Z), Chunk> Chunks = [];

        /// <summary>
        /// Stamps one chunk per chunk coordinate that the feature's x and z bounds touch, across
        /// chunk layers 0 to 15. For example, bounds from x = -5 to 40 give chunk columns
        /// FloorDiv(-5, 32) = -1 through FloorDiv(40, 32) = 1.
        /// </summary>
        public Stamped(DungeonFeature feature)
        {
            Feature = feature;
            var bounds = feature.Bounds;
            for (int cy = 0; cy < 16; cy++)
                for (int cz = VoxelWorld.FloorDiv(bounds.MinZ, 32); cz <= VoxelWorld.FloorDiv(bounds.MaxZ, 32); cz++)
                    for (int cx = VoxelWorld.FloorDiv(bounds.MinX, 32); cx <= VoxelWorld.FloorDiv(bounds.MaxX, 32); cx++)
                    {
                        var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                        // Every cell starts as the sentinel, so a voxel the stamp leaves alone
                        // reads Untouched rather than Air, and "left alone" can be told apart from
                        // "carved out".
                        Array.Fill(chunk.Raw, Untouched);
                        // The feature writes only what it claims inside this chunk. Every other
                        // cell keeps the sentinel.
                        feature.Stamp(chunk);
                        Chunks[(cx, cy, cz)] = chunk;
                    }
        }

        /// <summary>
        /// Reads a world voxel. A voxel in a chunk that was never built reads Untouched, the same
        /// as an unwritten cell, so reads outside the stamped area stay well defined.
        /// </summary>
        public BlockType At(int wx, int wy, int wz)
        {
            // FloorDiv rounds toward negative infinity. For example, wx = -1 lands in chunk -1 at
            // local 31, not in chunk 0.
            var key = (VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
            return Chunks.TryGetValue(key, out var chunk)
                ? chunk.Raw[Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)] : Untouched;
        }

        /// <summary>At a dungeon's own coordinates.</summary>
        public BlockType Local(int lx, int ly, int lz)
        {
            // Local coordinates are the layout's own, so every expectation built from layout
            // positions is read through this mapping.
            var (wx, wy, wz) = Feature.LocalToWorld(lx, ly, lz);
            return At(wx, wy, wz);
        }

        /// <summary>
        /// Hashes every stamped cell of every chunk in a fixed order, so two stamps hash equal
        /// exactly when they built the same chunks with the same cells, apart from hash collisions.
        /// </summary>
        public ulong Hash()
        {
            // The 64-bit FNV offset basis and prime, used xor-then-multiply per byte as in FNV-1a.
            const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
            ulong h = offset;
            void Mix(byte b) { h ^= b; h *= prime; }
            // Mixes an int as four bytes, lowest byte first.
            void MixInt(int v) { for (int i = 0; i < 4; i++) Mix((byte)(v >> (8 * i))); }
            // Dictionary order is not fixed, so chunks are sorted by Y, then Z, then X before
            // mixing. The same stamp then always hashes the same.
            foreach (var (key, chunk) in Chunks.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.Z).ThenBy(p => p.Key.X))
            {
                // A chunk's coordinates are mixed before its contents, so the same blocks in a
                // different chunk give a different hash.
                MixInt(key.X); MixInt(key.Y); MixInt(key.Z);
                bool untouched = true;
                // Scans for any cell the stamp changed. The scan stops at the first one found.
                foreach (var cell in chunk.Raw) if (cell != Untouched) { untouched = false; break; }
                // A chunk the stamp left blank adds only its coordinates and one marker byte, not
                // 32,768 sentinel bytes.
                if (untouched) { Mix(255); continue; }   // a chunk the dungeon never reaches
                // Each cell's block value is mixed in as its low byte.
                foreach (var cell in chunk.Raw) Mix((byte)cell);
            }
            return h;
        }
    }

    /// <summary>
    /// The grid checks: footstep sound, the full grid stamp, locked doors, and two rooms stamped
    /// flush against each other.
    /// </summary>
    private static int GridChecks()
    {
        int failed = 0;
        // Each grid block, together with stone and cobble, must answer true to RingsUnderfoot.
        // Dirt must answer false, so the test is not simply true for every block.
        failed += Check("the grid is hard underfoot: a step on a panel or a line rings as it does on stone, and a step on earth still only thuds", () =>
            Player.RingsUnderfoot(BlockType.GridPanel) && Player.RingsUnderfoot(BlockType.GridLine)
            && Player.RingsUnderfoot(BlockType.GridLineHot) && Player.RingsUnderfoot(BlockType.GridLineDim)
            && Player.RingsUnderfoot(BlockType.Stone) && Player.RingsUnderfoot(BlockType.Cobble)
            && !Player.RingsUnderfoot(BlockType.Dirt));
        // Reads every voxel of a grid probe against the expected layout, then reads a list of
        // named cells against literal blocks. It also counts lanterns in the grid and stone forms
        // of the same probe.
        failed += Check("GRID STAMPS THE GRID: panel shell, ceiling and floor; the floor grid every 12 on the default floor only; base and top lines, none up the corners; door frames; corridor casing with its two strips and shaft rings; no lantern; nothing stamped anywhere else", () =>
        {
            // "none" gives no boss and no lever, so every door should stamp as open air.
            var (blueprint, layout) = GridProbe("grid", "none");
            // The cell expectations below are written for this exact shape: three rooms, a
            // corridor (axis 2) first, and a shaft (axis 1) second.
            if (layout.Problems.Count > 0 || layout.Rooms.Count != 3 || layout.Doorways.Count != 2
                || layout.Doorways[0].Axis != 2 || layout.Doorways[1].Axis != 1)
                return Say("    the grid probe did not assemble as drawn: " + string.Join("; ", layout.Problems));
            // The shaft is the second doorway. Its ring and casing cells below are placed by its
            // X, Y and Z bounds.
            var shaft = layout.Doorways[1];
            // The shaft cells assume four layers, Y0 to Y0 + 3, so that Y0 + 1 is a middle layer
            // with no ring.
            if (shaft.Y1 - shaft.Y0 + 1 != 4) return Say($"    the shaft is {shaft.Y1 - shaft.Y0 + 1} layers, not the four the check is drawn on");
            // Site 11000 keeps this stamp apart from the other checks' sites.
            var stamped = new Stamped(Stand(blueprint, layout, 11000));
            // The lock predicate is false for every door, because a "none" probe has nothing to
            // lock.
            var (wrong, checkedCells, said) = GridMismatches(stamped, _ => false);
            var a = layout.Rooms[0];
            var b = layout.Rooms[1];
            (string What, int X, int Y, int Z, BlockType Want)[] expected =
            [
                // a's shell: 20 wide, 10 tall, 20 deep, corners at local 0..19 / -1..10 / 0..19
                ("west wall, base line", a.X - 1, a.Y, a.Z + 5, BlockType.GridLine),
                ("west wall, between the lines", a.X - 1, a.Y + 5, a.Z + 5, BlockType.GridPanel),
                // No neon runs up the corners: depth 20, so the corner columns are z = 0 and z = 19.
                ("west wall, no corner line (z = 0)", a.X - 1, a.Y + 5, a.Z, BlockType.GridPanel),
                ("west wall, no corner line (z = interior depth - 1)", a.X - 1, a.Y + 5, a.Z + 19, BlockType.GridPanel),
                ("east wall, no corner line (z = 0)", a.X + 20, a.Y + 5, a.Z, BlockType.GridPanel),
                ("east wall, no corner line (z = interior depth - 1)", a.X + 20, a.Y + 5, a.Z + 19, BlockType.GridPanel),
                ("south wall, base line", a.X + 5, a.Y, a.Z - 1, BlockType.GridLine),
                ("south wall, between the lines", a.X + 5, a.Y + 5, a.Z - 1, BlockType.GridPanel),
                ("south wall, no corner line", a.X, a.Y + 5, a.Z - 1, BlockType.GridPanel),
                ("north wall, top line (the shell row y = interior height - 1)", a.X + 2, a.Y + 9, a.Z + 20, BlockType.GridLine),
                ("north wall, one under the top line", a.X + 2, a.Y + 8, a.Z + 20, BlockType.GridPanel),
                ("ceiling", a.X + 5, a.Y + 10, a.Z + 5, BlockType.GridPanel),
                ("the hard edge where two walls meet", a.X - 1, a.Y, a.Z - 1, BlockType.GridPanel),
                ("floor, off the lines", a.X + 5, a.Y - 1, a.Z + 5, BlockType.GridPanel),
                ("floor, a line in z (z = 12)", a.X + 5, a.Y - 1, a.Z + 12, BlockType.GridLineDim),
                ("floor, a line in x (x = 12)", a.X + 12, a.Y - 1, a.Z + 5, BlockType.GridLineDim),
                ("floor, between the lines (x = 8, the old spacing)", a.X + 8, a.Y - 1, a.Z + 3, BlockType.GridPanel),
                ("floor, the origin", a.X, a.Y - 1, a.Z, BlockType.GridLineDim),
                ("floor course's rim", a.X - 1, a.Y - 1, a.Z + 5, BlockType.GridPanel),
                // Room b (20 x 12 x 20) - lava, a pit, a plank and a pillar on its floor
                ("lava stays lava where a line would run (x = 12)", b.X + 12, b.Y - 1, b.Z + 3, BlockType.Lava),
                ("a pit stays a pit where a line would run (z = 12)", b.X + 3, b.Y - 1, b.Z + 12, BlockType.Air),
                ("lava between the lines", b.X + 5, b.Y - 1, b.Z + 5, BlockType.Lava),
                ("a plank floor where a line would run (x = 16)", b.X + 16, b.Y - 1, b.Z + 16, BlockType.Plank),
                ("the room's own pillar", b.X + 10, b.Y, b.Z + 10, BlockType.Cobble),
            ];
            // Keeps a readable message for each named cell whose stamped block differs from the
            // one it should be.
            var wrongness = expected.Where(e => stamped.Local(e.X, e.Y, e.Z) != e.Want)
                .Select(e => $"{e.What}: {stamped.Local(e.X, e.Y, e.Z)} not {e.Want}").ToList();
            // The corridor's casing: one cell either side of the opening, one above and one below -
            // panel, with a neon strip under each edge of the opening and a neon frame at its first
            // and last layers.
            var door = layout.Doorways[0];
            // c is the middle of the corridor's z run. For example, Z0 = 20 and Z1 = 22 give c =
            // 21, a layer that is neither the first nor the last, so the casing there is panel and
            // not frame.
            int c = (door.Z0 + door.Z1) / 2;
            (string What, int X, int Y, int Z, BlockType Want)[] doorCells =
            [
                ("corridor casing, the left jamb", door.X0 - 1, door.Y0, c, BlockType.GridPanel),
                ("corridor casing, the right jamb", door.X1 + 1, door.Y0, c, BlockType.GridPanel),
                ("corridor casing, the lintel", door.X0 + 2, door.Y1 + 1, c, BlockType.GridPanel),
                ("corridor floor", door.X0 + 2, door.Y0 - 1, c, BlockType.GridPanel),
                ("corridor strip, left", door.X0, door.Y0 - 1, c, BlockType.GridLine),
                ("corridor strip, right", door.X1, door.Y0 - 1, c, BlockType.GridLine),
                ("corridor air, at the foot of the left strip", door.X0, door.Y0, c, BlockType.Air),
                ("door frame, the lintel in the first layer", door.X0 + 2, door.Y1 + 1, door.Z0, BlockType.GridLine),
                ("door frame, the sill in the last layer", door.X0 + 2, door.Y0 - 1, door.Z1, BlockType.GridLine),
                ("door frame, a jamb in the last layer", door.X1 + 1, door.Y0 + 1, door.Z1, BlockType.GridLine),
                ("shaft ring, the first layer", shaft.X0 - 1, shaft.Y0, shaft.Z0 + 1, BlockType.GridLine),
                ("shaft ring, the last layer", shaft.X1 + 1, shaft.Y1, shaft.Z0 + 1, BlockType.GridLine),
                ("shaft casing, a middle layer", shaft.X0 - 1, shaft.Y0 + 1, shaft.Z0 + 1, BlockType.GridPanel),
                ("shaft air", shaft.X0 + 1, shaft.Y0 + 1, shaft.Z0 + 1, BlockType.Air),
            ];
            // The doorway's named cells are added to the same list, so one count covers both
            // lists.
            wrongness.AddRange(doorCells.Where(e => stamped.Local(e.X, e.Y, e.Z) != e.Want)
                .Select(e => $"{e.What}: {stamped.Local(e.X, e.Y, e.Z)} not {e.Want}"));
            // No lanterns in the grid; a stone run of the same dungeon has at least eight
            var (stoneBlueprint, stoneLayout) = GridProbe(null, "none");
            // A grid stamp must hold no lanterns at all. The stone stamp must hold at least eight,
            // which shows the count can find lanterns.
            int gridLanterns = LanternsIn(stamped);
            // The stone form of the same probe stands at its own site, 11500.
            int stoneLanterns = LanternsIn(new Stamped(Stand(stoneBlueprint, stoneLayout, 11500)));
            // Prints the cell-by-cell totals with up to four reasons, the literal-cell totals with
            // up to three, and both lantern counts.
            Console.WriteLine($"    {checkedCells} cells read against the brief, {wrong} wrong{(said.Length > 0 ? " - " + said : "")}; {expected.Length + doorCells.Length} literal cells, {wrongness.Count} wrong{(wrongness.Count > 0 ? " - " + string.Join("; ", wrongness.Take(3)) : "")}; lanterns: {gridLanterns} in grid, {stoneLanterns} in stone");
            // Passes only when the full read, the named cells and both lantern counts all agree.
            return wrong == 0 && wrongness.Count == 0 && gridLanterns == 0 && stoneLanterns >= 8
                || Say("    the grid dungeon does not stamp what the grid says");
        });
        // Stamps the grid probe with a boss, and again with a lever, in room 1. Locked openings
        // must fill with hot neon and the open door must stay air; the stone form of the boss
        // probe is checked for dark plank.
        failed += Check("... a SEALED door is hot neon until it opens: a boss door and a lever door stamp GridLineHot (the stamp's and the keeper's own answer), a plain door stays Air, and the bore opens to Air", () =>
        {
            // The boss is in room 1, so both doorways touching room 1 (the corridor in and the
            // shaft out) are expected locked.
            var (bossBlueprint, bossLayout) = GridProbe("grid", "boss");
            // The lever probe locks one door through its Door = 2 entry. The checks below expect
            // doorway 1, the shaft, to be that door.
            var (leverBlueprint, leverLayout) = GridProbe("grid", "lever");
            var bossFeature = Stand(bossBlueprint, bossLayout, 12000);
            var leverFeature = Stand(leverBlueprint, leverLayout, 12500);
            var bossStamp = new Stamped(bossFeature);
            var leverStamp = new Stamped(leverFeature);
            // The feature's own DoorLocked is passed as the lock predicate, so each opening is
            // expected hot or open exactly as the feature decided.
            var (bossWrong, bossRead, bossSaid) = GridMismatches(bossStamp, bossFeature.DoorLocked);
            var (leverWrong, leverRead, leverSaid) = GridMismatches(leverStamp, leverFeature.DoorLocked);
            // The locked set must match on two sides: DoorLocked, and what the stamp reports for
            // the door block, StampedDoorBlock.
            bool bothLocked = bossLayout.Doorways.All(bossFeature.DoorLocked)
                && bossLayout.Doorways.All(d => bossFeature.StampedDoorBlock(d) == BlockType.GridLineHot);
            // Under the lever, doorway 0 must be open and air, and doorway 1 must be locked and
            // hot neon.
            bool leverLocked = !leverFeature.DoorLocked(leverLayout.Doorways[0]) && leverFeature.DoorLocked(leverLayout.Doorways[1])
                && leverFeature.StampedDoorBlock(leverLayout.Doorways[0]) == BlockType.Air
                && leverFeature.StampedDoorBlock(leverLayout.Doorways[1]) == BlockType.GridLineHot;
            // Every cell of the boss door's opening is hot neon
            var doorPiece = bossFeature.DoorwayCellsInto(1);
            // Counts how many of those cells stamped GridLineHot. The pass requires every one of
            // them.
            int hot = doorPiece.Count(c => bossStamp.At(c.X, c.Y, c.Z) == BlockType.GridLineHot);
            // And the same door in a stone dungeon is dark plank
            var (stoneBlueprint, stoneLayout) = GridProbe(null, "boss");
            // The stone form stands at the same site, 12000, as the grid boss probe. Its
            // dark-plank count is compared against the grid door's cell count.
            var stoneFeature = Stand(stoneBlueprint, stoneLayout, 12000);
            var stoneStamp = new Stamped(stoneFeature);
            int stoneDark = stoneFeature.DoorwayCellsInto(1).Count(c => stoneStamp.At(c.X, c.Y, c.Z) == BlockType.DarkPlank);
            Console.WriteLine($"    boss in room 1: {bossRead} cells read, {bossWrong} wrong{(bossSaid.Length > 0 ? " - " + bossSaid : "")}; lever: {leverRead} read, {leverWrong} wrong{(leverSaid.Length > 0 ? " - " + leverSaid : "")}; {hot} of {doorPiece.Count} boss-door cells hot neon; in stone {stoneDark} of {doorPiece.Count} dark plank");
            // doorPiece.Count > 0 keeps an empty door piece from passing the "every cell"
            // comparisons trivially.
            return bossWrong == 0 && leverWrong == 0 && bothLocked && leverLocked && doorPiece.Count > 0
                && hot == doorPiece.Count && stoneDark == doorPiece.Count
                || Say("    a locked door in the grid is not hot neon, or a door that should be open is not");
        });
        // Stamps the Flush pair under the grid theme and checks that neither interior holds a
        // stray block. It also checks that the later room's west wall, outside the door, is
        // exactly its own grid shell.
        failed += Check("... TRIM NEVER WRITES INTO ANOTHER ROOM'S INTERIOR: two flush rooms (the later room's wall is the earlier room's last column) - the earlier room's trim never reaches the later room's interior, and the later room's wall is exactly its own grid wall in the earlier room's column", () =>
        {
            // Every interior cell of both rooms must be air, bar the earlier room's last column
            // (x = 19), which the later room's wall covers.
            var (blueprint, layout) = Flush("grid");
            // Site 13000.
            var stamped = new Stamped(Stand(blueprint, layout, 13000));
            // In GridMismatches a later room's shell wins wherever it overlaps an earlier room.
            // That is what lets the full read pass when the shared column x = 19 holds the later
            // room's wall.
            var (wrong, checkedCells, said) = GridMismatches(stamped, _ => false);
            int intrusions = 0;
            // Every interior voxel of both rooms must be air, since neither room adds cells to its
            // interior.
            foreach (var placed in layout.Rooms)
            {
                var room = placed.Room;
                for (int iy = 0; iy < room.InteriorY; iy++)
                    for (int iz = 0; iz < room.InteriorZ; iz++)
                        for (int ix = 0; ix < room.InteriorX; ix++)
                        {
                            // Layout coordinates, not world coordinates: they are read through
                            // Local.
                            int wx = placed.X + ix, wz = placed.Z + iz;
                            // f1's column x = 19 is f2's west wall, so it is not interior air.
                            if (placed.Index == 0 && wx == 19) continue;     // its own wall region
                            // Any non-air block is counted, whether trim, another room's floor or
                            // the sentinel.
                            if (stamped.Local(wx, placed.Y + iy, wz) != BlockType.Air) intrusions++;
                        }
            }
            // The later room's west wall, read cell by cell against its own grid shell, bar the door
            var door = layout.Doorways[0];
            // The later room is f2, whose west wall is the shared column.
            var later = layout.Rooms[1];
            int wrongWall = 0;
            for (int iy = 0; iy < later.Room.InteriorY; iy++)
                for (int iz = 0; iz < later.Room.InteriorZ; iz++)
                {
                    // The wall sits at x = later.X - 1, which is 19 for f2 at x = 20.
                    int wx = later.X - 1, wy = later.Y + iy, wz = later.Z + iz;
                    // Cells in the door's piece belong to the doorway's rule, not the shell's, so
                    // they are skipped here.
                    if (GridDoorway(door, false, wx, wy, wz) is not null) continue;
                    // -1 as the x argument is the west wall in GridShell. Rows 0 and InteriorY - 1
                    // must be line and the rest panel.
                    if (stamped.Local(wx, wy, wz) != GridShell(-1, iy, iz, later.Room.InteriorX, later.Room.InteriorY, later.Room.InteriorZ)) wrongWall++;
                }
            Console.WriteLine($"    {checkedCells} cells read, {wrong} wrong{(said.Length > 0 ? " - " + said : "")}; {intrusions} stray blocks in the two interiors; {wrongWall} cells of the later room's wall wrong");
            // door.X0 == door.X1 requires the touching door to be a single layer thick.
            return wrong == 0 && intrusions == 0 && wrongWall == 0 && door.X0 == door.X1
                || Say("    trim reached into a room's interior, or the later room's wall is not its own");
        });
        return failed;
    }

    /// <summary>
    /// What every block of a grid dungeon must be, read cell by cell: the rooms, the doorways and
    /// the empty box around them.
    /// </summary>
    private static (int Wrong, int Checked, string Said) GridMismatches(Stamped s, Func<PlacedDoorway, bool> locked)
    {
        // Layout coordinates from here on. Want reads each one through Stamped.Local.
        var layout = s.Feature.Layout;
        int wrong = 0, checkedCells = 0;
        var said = new List<string>();
        // Counts every read and every miss, and keeps the first four misses as readable reasons.
        void Want(string what, int lx, int ly, int lz, BlockType want)
        {
            checkedCells++;
            var got = s.Local(lx, ly, lz);
            if (got == want) return;
            wrong++;
            if (said.Count < 4) said.Add($"{what} ({lx},{ly},{lz}) is {got}, wanted {want}");
        }
        // True for any voxel inside a doorway's box padded by one cell on every side. Room reads
        // skip these voxels, leaving them to the doorway rule.
        bool InDoorway(int lx, int ly, int lz)
        {
            foreach (var d in layout.Doorways)
                if (lx >= d.X0 - 1 && lx <= d.X1 + 1 && ly >= d.Y0 - 1 && ly <= d.Y1 + 1 && lz >= d.Z0 - 1 && lz <= d.Z1 + 1) return true;
            return false;
        }
        // Tests only rooms after room i. Where two rooms' shell boxes overlap, the earlier room
        // skips the shared voxels and the later room's expectation is the one read. i is passed by
        // ref but only read.
        bool InOtherInterior(int lx, int ly, int lz, ref int i)
        {
            foreach (var other in layout.Rooms.Skip(i + 1))
                if (lx >= other.X - 1 && lx <= other.X + other.Room.InteriorX && ly >= other.Y - 1
                    && ly <= other.Y + other.Room.InteriorY && lz >= other.Z - 1 && lz <= other.Z + other.Room.InteriorZ)
                    return true;
            return false;
        }
        // Each room's shell box runs from -1 to the interior size on every axis. Each voxel is
        // checked as interior, floor course or shell.
        for (int i = 0; i < layout.Rooms.Count; i++)
        {
            var placed = layout.Rooms[i];
            var room = placed.Room;
            // Width, height and depth of the interior.
            int w = room.InteriorX, e = room.InteriorY, d = room.InteriorZ;
            // the room's own cells, by position
            var design = new Dictionary<(int, int, int), BlockType>();
            // The room's own cells by position. Where a position is repeated, the later cell wins.
            foreach (var cell in room.Cells) design[(cell.X, cell.Y, cell.Z)] = cell.Block;
            // The range -1..e covers the floor course at -1, the interior 0..e-1, and the ceiling
            // at e, which falls to GridShell as panel.
            for (int ly = -1; ly <= e; ly++)
                for (int lz = -1; lz <= d; lz++)
                    for (int lx = -1; lx <= w; lx++)
                    {
                        // Named wx, wy and wz, but these are layout coordinates, because Want
                        // reads through Local.
                        int wx = placed.X + lx, wy = placed.Y + ly, wz = placed.Z + lz;
                        // Voxels inside a doorway's padded box, or inside a later room's shell
                        // box, are left to those owners.
                        if (InDoorway(wx, wy, wz) || InOtherInterior(wx, wy, wz, ref i)) continue;
                        // Inside the room's x/z footprint. Rows outside it are the side walls and
                        // their corners.
                        bool within = lx >= 0 && lx < w && lz >= 0 && lz < d;
                        // Interior voxels are expected to be the room's own cell, or air where the
                        // room has none.
                        if (within && ly >= 0 && ly < e)
                            Want($"room {i} interior", wx, wy, wz, design.TryGetValue((lx, ly, lz), out var inside) ? inside : BlockType.Air);
                        else if (within && ly == -1)
                            Want($"room {i} floor", wx, wy, wz,
                                design.TryGetValue((lx, ly, lz), out var floor) ? floor
                                    : lx % 12 == 0 || lz % 12 == 0 ? BlockType.GridLineDim : BlockType.GridPanel);
                        else Want($"room {i} shell", wx, wy, wz, GridShell(lx, ly, lz, w, e, d));
                    }
        }
        // The opening and casing of every doorway, read by GridDoorway. Voxels in the padded box
        // that GridDoorway returns null for are not read here.
        for (int i = 0; i < layout.Doorways.Count; i++)
        {
            var d = layout.Doorways[i];
            // The lock predicate decides whether the opening is expected hot neon or air.
            bool isLocked = locked(d);
            for (int ly = d.Y0 - 1; ly <= d.Y1 + 1; ly++)
                for (int lz = d.Z0 - 1; lz <= d.Z1 + 1; lz++)
                    for (int lx = d.X0 - 1; lx <= d.X1 + 1; lx++)
                        if (GridDoorway(d, isLocked, lx, ly, lz) is { } want)
                            Want($"door {i} (axis {d.Axis})", lx, ly, lz, want);
        }
        // Nothing anywhere else: every voxel of the dungeon's box, two cells out, that no room
        // and no doorway claims must stay untouched
        for (int ly = layout.MinY - 2; ly <= layout.MaxY + 2; ly++)
            for (int lz = layout.MinZ - 2; lz <= layout.MaxZ + 2; lz++)
                for (int lx = layout.MinX - 2; lx <= layout.MaxX + 2; lx++)
                {
                    // The "outside" pass covers the layout box with two cells of margin beyond it.
                    // A voxel claimed by no room's shell box and by no doorway's padded box must
                    // still be the sentinel.
                    if (layout.Rooms.Any(r => lx >= r.X - 1 && lx <= r.X + r.Room.InteriorX
                        && ly >= r.Y - 1 && ly <= r.Y + r.Room.InteriorY
                        && lz >= r.Z - 1 && lz <= r.Z + r.Room.InteriorZ)) continue;
                    if (InDoorway(lx, ly, lz)) continue;
                    // Cactus is the Untouched sentinel, so "outside" means the stamp never wrote
                    // there.
                    Want("outside", lx, ly, lz, BlockType.Cactus);
                }
        // Returns the miss count, the number of cells read, and up to four reasons joined with ";
        // ".
        return (wrong, checkedCells, string.Join("; ", said));
    }

    /// <summary>The grid shell's block at a room's own coordinates: local -1..Iy, -1..Iz, -1..Ix.</summary>
    private static BlockType GridShell(int x, int y, int z, int ix, int iy, int iz)
    {
        // The walls at x = -1 or x = ix, along the room's depth only. The corner columns, where z
        // is -1 or iz, are left out. For example, in a 20 by 10 by 20 room, (-1, 0, 5) is on this
        // wall and (-1, 0, -1) is not.
        bool cornerWall = (x == -1 || x == ix) && z >= 0 && z < iz;
        // The walls at z = -1 or z = iz, along the room's width only, again without corners.
        bool transverseWall = (z == -1 || z == iz) && x >= 0 && x < ix;
        // The floor course, the ceiling and the vertical corner edges are all plain panel. The
        // edge at (-1, 0, -1) is panel even on the base row.
        if (y < 0 || y >= iy || !(cornerWall || transverseWall)) return BlockType.GridPanel;
        // Base and top neon lines on every wall, at local y 0 and interior height - 1; none up
        // the corners.
        if (y == 0 || y == iy - 1) return BlockType.GridLine;
        // Rows between the base and top lines are panel. For example, with iy = 10, rows 1 to 8
        // are panel and rows 0 and 9 are line.
        return BlockType.GridPanel;
    }

    /// <summary>What a doorway's own piece holds at a voxel around it, and null outside the piece.</summary>
    private static BlockType? GridDoorway(PlacedDoorway d, bool locked, int x, int y, int z)
    {
        // Axis 0 runs along x. Its piece spans X0..X1 in x, and reaches one cell past the opening
        // in y and z.
        if (d.Axis == 0)
        {
            // Outside the piece, null means this doorway makes no claim on the voxel.
            if (z < d.Z0 - 1 || z > d.Z1 + 1 || y < d.Y0 - 1 || y > d.Y1 + 1 || x < d.X0 || x > d.X1) return null;
            // The opening itself is hot neon while locked, and air otherwise.
            if (z >= d.Z0 && z <= d.Z1 && y >= d.Y0 && y <= d.Y1) return locked ? BlockType.GridLineHot : BlockType.Air;
            // the frame at the first and last layer, and a strip under each edge of the opening
            if (x == d.X0 || x == d.X1) return Line;
            // In a middle layer, the row under the opening is line at the two edge columns (the
            // strips) and panel elsewhere. The jambs, the lintel and the corners of the
            // cross-section are all panel.
            return y == d.Y0 - 1 && (z == d.Z0 || z == d.Z1) ? BlockType.GridLine : BlockType.GridPanel;
        }
        // Axis 2 runs along z: the same rule as axis 0, with x and z swapped.
        if (d.Axis == 2)
        {
            // Piece bounds for an axis-2 door: one cell beyond the opening in x and y, and exactly
            // Z0..Z1 in z.
            if (x < d.X0 - 1 || x > d.X1 + 1 || y < d.Y0 - 1 || y > d.Y1 + 1 || z < d.Z0 || z > d.Z1) return null;
            // Opening cells are hot when locked and air when open.
            if (x >= d.X0 && x <= d.X1 && y >= d.Y0 && y <= d.Y1) return locked ? BlockType.GridLineHot : BlockType.Air;
            // The first and last z layers are the line frame. For example, with Z0 = 20 and Z1 =
            // 22, only layers 20 and 22 are frame.
            if (z == d.Z0 || z == d.Z1) return Line;
            // The strips run under the left and right edges of the opening (x = X0 and x = X1, one
            // below Y0). The rest of the casing is panel.
            return y == d.Y0 - 1 && (x == d.X0 || x == d.X1) ? BlockType.GridLine : BlockType.GridPanel;
        }
        // a shaft: a ring at its first and last layer
        if (x < d.X0 - 1 || x > d.X1 + 1 || z < d.Z0 - 1 || z > d.Z1 + 1 || y < d.Y0 || y > d.Y1) return null;
        // A shaft's opening is its X0..X1 by Z0..Z1 footprint on every layer from Y0 to Y1, hot
        // when locked and air when open.
        if (x >= d.X0 && x <= d.X1 && z >= d.Z0 && z <= d.Z1) return locked ? BlockType.GridLineHot : BlockType.Air;
        // The casing ring is line on the first and last layers and panel between. On a four-layer
        // shaft, layers Y0 + 1 and Y0 + 2 are panel.
        return y == d.Y0 || y == d.Y1 ? BlockType.GridLine : BlockType.GridPanel;
    }

    /// <summary>
    /// Builds the three-room grid probe. The locking word picks the case: "boss" puts a boss in
    /// room 1, "lever" puts a lever in room 1 with Door = 2, and any other word adds neither.
    /// </summary>
    private static (DungeonBlueprint, DungeonLayout) GridProbe(string? theme, string locking)
    {
        // Three rooms: a corridor from the first into the second, and a shaft from the second up
        // into the third. The second holds lava, a pit, a plank and a pillar.
        var g0 = Room("g0", 20, 10, 20, Socket("north", 10));
        // g1 is 12 tall where g0 is 10, a different height on each side of the corridor.
        var g1 = Room("g1", 20, 12, 20, Socket("south", 10));
        // g2 has no wall socket; it is reached only through g1's "up" entry.
        var g2 = Room("g2", 12, 8, 12);
        // The floor-course cells sit where a floor line would run (x = 12, z = 12, x = 16) or
        // between lines (5, 5), so the check shows a room's own floor block beats the grid. The
        // cobble at y = 0 is an interior pillar.
        g1.Cells.AddRange([
            Cell(12, -1, 3, BlockType.Lava), Cell(3, -1, 12, BlockType.Air),
            Cell(5, -1, 5, BlockType.Lava), Cell(16, -1, 16, BlockType.Plank),
            Cell(10, 0, 10, BlockType.Cobble)]);

        // The locking word is part of the id, so each case gets its own id.
        var dungeon = new DungeonBlueprint
        {
            Id = "dt_grid_" + locking, Name = "Grid Probe", Tier = 1,
            Rooms = [
                new() { Ref = "g0", Sockets = { ["north"] = 1 } },
                new() { Ref = "g1", Sockets = { ["up"] = 2 } },
                new() { Ref = "g2", ShiftY = 3 }],
            Bosses = locking == "boss" ? [new() { Room = 1, Mob = "brute" }] : [],
            Levers = locking == "lever" ? [new() { Room = 1, X = 3, Y = 0, Z = 3, Door = 2 }] : []
        };
        // The theme word is set before Assemble, as in the other probes.
        SetTheme(dungeon, theme);
        // Rooms are resolved by Id. A Ref not in this array resolves to null.
        DungeonRoomBlueprint[] rooms = [g0, g1, g2];
        // Assembly problems stay in layout.Problems for the caller's shape guard to report.
        var layout = DungeonLayout.Assemble(dungeon, _ => rooms.FirstOrDefault(x => x.Id == _.Ref));
        return (dungeon, layout);
    }

    /// <summary>
    /// Counts lantern blocks over the layout box with two cells of margin, the same box the
    /// "outside" pass reads.
    /// </summary>
    private static int LanternsIn(Stamped s)
    {
        var layout = s.Feature.Layout;
        int lit = 0;
        for (int ly = layout.MinY - 2; ly <= layout.MaxY + 2; ly++)
            for (int lz = layout.MinZ - 2; lz <= layout.MaxZ + 2; lz++)
                for (int lx = layout.MinX - 2; lx <= layout.MaxX + 2; lx++)
                    if (s.Local(lx, ly, lz) == BlockType.Lantern) lit++;
        return lit;
    }

    /// <summary>
    /// The file checks: how DungeonDatabase writes the theme word, how it reads it back, and how
    /// hand-written and JSON-cloned blueprints keep it.
    /// </summary>
    private static int FileChecks()
    {
        int failed = 0;
        failed += Check("THE FILE: a grid theme round-trips through DungeonDatabase save and load, written as \"theme\": \"grid\"; a stone dungeon's file has NO theme key (null, \"\" and \"stone\" alike), re-saves byte for byte, and a file that says \"stone\" or \"GRID\" reads as the theme it names", () =>
        {
            // A scratch folder of its own, deleted in the finally.
            var scratch = Path.Combine(Path.GetTempPath(), "belnozo_dtheme_file_" + Guid.NewGuid());
            try
            {
                // Reads a saved dungeon's file by id. This local Line hides the BlockType constant
                // of the same name inside this lambda.
                string Line(string id) => File.ReadAllText(Path.Combine(scratch, id + ".json"));

                // Loads an empty database over the scratch folder before saving to it.
                var first = new DungeonDatabase(scratch);
                first.Load();
                // One dungeon saved per spelling: grid, null, empty, "stone" and "STONE". Every
                // spelling but "grid" must leave no theme key in the file.
                first.Save(Bare("dt_file_grid", "grid"));
                first.Save(Bare("dt_file_null", null));
                first.Save(Bare("dt_file_empty", ""));
                first.Save(Bare("dt_file_stone", "stone"));
                first.Save(Bare("dt_file_loud", "STONE"));
                // A second database reads the same folder, so each check sees what was written to
                // disk, not what is held in memory.
                var back = new DungeonDatabase(scratch);
                back.Load();
                // The grid dungeon must read back as "grid", must show the exact text "theme":
                // "grid" in its file, and must map to DungeonTheme.Grid.
                bool grid = back.Find("dt_file_grid")?.Theme == "grid"
                    && Line("dt_file_grid").Contains("\"theme\": \"grid\"")
                    && DungeonTheme.For(back.Find("dt_file_grid")!.Theme) == DungeonTheme.Grid;
                // Each stone spelling must leave no theme key in the file, in any case, and must
                // read back as null.
                bool plain = new[] { "dt_file_null", "dt_file_empty", "dt_file_stone", "dt_file_loud" }
                    .All(id => !Line(id).Contains("\"theme\"", StringComparison.OrdinalIgnoreCase)
                        && back.Find(id)?.Theme is null);
                // A stone file re-saved from what was read back must match its first save byte for
                // byte.
                string before = Line("dt_file_null");
                back.Save(back.Find("dt_file_null")!);
                bool rewrote = Line("dt_file_null") == before;
                // The seeded vault re-saves byte for byte and names no theme
                var rooms = new DungeonRoomDatabase(Path.Combine(scratch, "rooms"));
                var seeded = new DungeonDatabase(Path.Combine(scratch, "seeded"));
                rooms.Load(); seeded.Load();
                DungeonContent.SeedRooms(rooms);
                DungeonContent.SeedDungeons(seeded, rooms);
                string vault = Path.Combine(scratch, "seeded", "dungeon_sunken_vault.json");
                // The vault file exactly as seeding wrote it, kept for comparison after a load and
                // re-save.
                string shipped = File.ReadAllText(vault);
                var reread = new DungeonDatabase(Path.Combine(scratch, "seeded"));
                reread.Load();
                reread.Save(reread.Find("dungeon_sunken_vault")!);
                // The vault must re-save to identical text and must never mention a theme.
                bool orderKept = File.ReadAllText(vault) == shipped && !MentionsTheme(shipped);
                // Files written by hand: "GRID" reads as grid, "stone" and no word as none, and an
                // unknown word is kept but draws as stone
                File.WriteAllText(Path.Combine(scratch, "dt_hand_loud.json"),
                    "{ \"id\": \"dt_hand_loud\", \"name\": \"Loud\", \"theme\": \"GRID\" }");
                // Hand-written files: "GRID" must read as "grid", "stone" and a missing key as
                // null, and an unknown word such as "ice" is kept as written.
                File.WriteAllText(Path.Combine(scratch, "dt_hand_stone.json"),
                    "{ \"id\": \"dt_hand_stone\", \"name\": \"Plain\", \"theme\": \"stone\" }");
                File.WriteAllText(Path.Combine(scratch, "dt_hand_ice.json"),
                    "{ \"id\": \"dt_hand_ice\", \"name\": \"Ice\", \"theme\": \"ice\" }");
                File.WriteAllText(Path.Combine(scratch, "dt_hand_none.json"),
                    "{ \"id\": \"dt_hand_none\", \"name\": \"Old\" }");
                // Loads the whole scratch folder again, this time including the hand-written
                // files.
                var hand = new DungeonDatabase(scratch);
                hand.Load();
                // An unknown word maps to Stone, null maps to Stone, and "Grid" in any case maps
                // to Grid.
                bool reads = hand.Find("dt_hand_loud")?.Theme == "grid" && hand.Find("dt_hand_stone")?.Theme is null
                    && hand.Find("dt_hand_none")?.Theme is null && hand.Find("dt_hand_ice")?.Theme == "ice"
                    && DungeonTheme.For("ice") == DungeonTheme.Stone
                    && DungeonTheme.For(null) == DungeonTheme.Stone && DungeonTheme.For("Grid") == DungeonTheme.Grid;
                // A clone through JSON keeps the word, and a stone dungeon still writes none
                var clone = JsonSerializer.Deserialize<DungeonBlueprint>(
                    JsonSerializer.Serialize(Bare("dt_clone", "grid")))!;
                string cloneStone = JsonSerializer.Serialize(Bare("dt_clone_stone", null));
                bool cloned = clone.Theme == "grid" && !MentionsTheme(cloneStone);
                // Prints each part's result, so a failure shows which one broke.
                Console.WriteLine($"    grid round trip {grid}; stone files carry no key {plain}; stone re-saves byte for byte {rewrote}; the seeded vault {orderKept}; hand-written files read {reads}; the bench's clone {cloned}");
                return grid && plain && rewrote && orderKept && reads && cloned;
            }
            finally { try { Directory.Delete(scratch, true); } catch { /* best effort */ } }
        });
        return failed;
    }

    /// <summary>A dungeon with the theme's own word and nothing else of its own.</summary>
    internal static DungeonBlueprint Bare(string id, string? theme)
        => new() { Id = id, Name = id, Tier = 3, Theme = theme, Rooms = [new() { Ref = "a" }] };

    /// <summary>Whether a file's text names a theme at all.</summary>
    internal static bool MentionsTheme(string text) => text.Contains("\"theme\"", StringComparison.OrdinalIgnoreCase);

    /// <summary>Two flush rooms stood under a theme.</summary>
    internal static DungeonFeature FlushStood(string? theme)
    {
        // Builds the Flush pair under the given word, for callers that need a theme-stamped
        // feature without a file.
        var (blueprint, layout) = Flush(theme);
        // Site 14000.
        return Stand(blueprint, layout, 14000);
    }

    /// <summary>
    /// The light checks: how DungeonTheme.BlockLight tints the configured block light under each
    /// theme, and how FlushStood names themes.
    /// </summary>
    private static int LightChecks()
    {
        int failed = 0;
        failed += Check("THE LIGHT: the tint applies only inside a tinted theme (a stone dungeon and the open air keep the configured firelight), is cool where the firelight is warm, and keeps the configured colour's luminance whatever that colour is", () =>
        {
            // The default GraphicsConfig block light stands in for the configured firelight. The
            // other samples, zero included, show the rule holds for any colour.
            var configured = new GraphicsConfig().BlockLightColour;
            Vector3[] samples =
            [
                configured,                                              // the default firelight
                new(1.05f, 0.62f, 0.28f),                                // a warm one
                new(2f, 2f, 2f),                                         // a bright white
                new(0.3f, 0.9f, 0.1f),                                   // a green one
                new(0.05f, 0.02f, 0.4f),                                 // a blue one
                Vector3.Zero,                                            // off
            ];
            // Outside a tinted dungeon (and in the open world) the light passes through unchanged
            bool outside = samples.All(c => DungeonTheme.BlockLight(null, c) == c);
            // Under no theme and under the stone theme, every sample must come back exactly equal
            // to what went in.
            bool stone = samples.All(c => DungeonTheme.BlockLight(DungeonTheme.Stone, c) == c);
            // Both flags start true and can only be cleared by a failing sample.
            bool luminance = true, cool = true;
            foreach (var sample in samples)
            {
                // Each sample tinted by the grid theme.
                var grid = DungeonTheme.BlockLight(DungeonTheme.Grid, sample);
                // The tint must keep luminance to within 0.0001, whatever the colour.
                luminance &= MathF.Abs(DungeonTheme.Luminance(grid) - DungeonTheme.Luminance(sample)) < 0.0001f;
                // A dark sample has no direction, so the direction test is skipped for it; its
                // luminance still has to stay zero. The tinted colour must be a scale of (0.8,
                // 0.9, 1.0). For example, (0.4, 0.45, 0.5) gives 0.5 for all three ratios, and
                // blue exceeds red.
                if (DungeonTheme.Luminance(sample) > 0f)
                    cool &= MathF.Abs(grid.X / 0.8f - grid.Y / 0.9f) < 0.0001f && MathF.Abs(grid.Y / 0.9f - grid.Z / 1f) < 0.0001f
                        && grid.Z > grid.X;
            }
            // The firelight is warm, so its tint must run the other way: more blue than red
            var warm = DungeonTheme.BlockLight(null, configured);
            // The configured colour tinted by the grid.
            var warmGrid = DungeonTheme.BlockLight(DungeonTheme.Grid, configured);
            // The configured colour has more red than blue. Its grid tint must have more blue than
            // red, and so must differ from the untinted colour.
            bool cubeCool = warm.X > warm.Z && warmGrid.Z > warmGrid.X && warmGrid != warm;
            // Only "grid" names the Grid theme. Null, "stone" and the unknown "ice" all stand as
            // Stone.
            bool named = FlushStood("grid").Theme == DungeonTheme.Grid && FlushStood(null).Theme == DungeonTheme.Stone
                && FlushStood("stone").Theme == DungeonTheme.Stone && FlushStood("ice").Theme == DungeonTheme.Stone;
            // Lava keeps its own orange glow
            bool lavaOrange = Blocks.Emissive(BlockType.Lava) > 0f
                && Blocks.Palette[(int)BlockType.Lava].X > Blocks.Palette[(int)BlockType.Lava].Z * 2f;
            // Prints each flag, plus the configured colour before and after the tint to two
            // decimals.
            Console.WriteLine($"    outside keeps it {outside}; stone keeps it {stone}; luminance kept {luminance}; cool {cubeCool} ({warm.X:0.00}, {warm.Y:0.00}, {warm.Z:0.00}) -> ({warmGrid.X:0.00}, {warmGrid.Y:0.00}, {warmGrid.Z:0.00}); direction {cool}; named {named}; lava orange {lavaOrange}");
            // All seven flags must hold.
            return outside && stone && luminance && cool && cubeCool && named && lavaOrange;
        });
        return failed;
    }

    /// <summary>
    /// Builds the same grid dungeon two ways: directly as in single player, and through
    /// DungeonCopies.Build as the server does. Every voxel of both stamps must match.
    /// </summary>
    private static int OnlineChecks()
    {
        int failed = 0;
        failed += Check("ONLINE: the theme reaches the server's copy by construction - a grid dungeon built the server's way (DungeonCopies.Build, from the library) stamps, voxel for voxel, the blocks single-player's door stamps, theme and all", () =>
        {
            // Scratch folder for the rooms and dungeons saved here. It is deleted in the outer
            // finally, after the override is reset in the inner one.
            var scratch = Path.Combine(Path.GetTempPath(), "belnozo_dtheme_online_" + Guid.NewGuid());
            try
            {
                // Both databases are loaded empty before anything is saved to them.
                var rooms = new DungeonRoomDatabase(Path.Combine(scratch, "rooms"));
                var dungeons = new DungeonDatabase(Path.Combine(scratch, "dungeons"));
                rooms.Load();
                dungeons.Load();
                // The boss form of the grid probe. Only its blueprint is used; the layout is
                // assembled again below, from disk.
                var (dungeon, _) = GridProbe("grid", "boss");
                // the probe's rooms and dungeon, on disk the way the authoring tools save them
                rooms.Save(Room("g0", 20, 10, 20, Socket("north", 10)));
                // g1 goes to disk with only its lava and pit cells. The comparison needs the two
                // builds to agree with each other, not with GridProbe's own rooms.
                var g1 = Room("g1", 20, 12, 20, Socket("south", 10));
                g1.Cells.AddRange([Cell(12, -1, 3, BlockType.Lava), Cell(3, -1, 12, BlockType.Air)]);
                rooms.Save(g1);
                rooms.Save(Room("g2", 12, 8, 12));
                // The id is changed before saving, so Build finds this dungeon by that id.
                dungeon.Id = "dungeon_dt_online";
                dungeons.Save(dungeon);
                // Points the library's reads at these scratch databases. The inner finally resets
                // the override before the folder is deleted.
                DungeonLibrary.UseOverride(rooms, dungeons);
                try
                {
                    // Resolves each room with a random stream seeded from DungeonCopies.LayoutSeed
                    // at the same site pair (20000, 21000) that Build is given below.
                    var layout = DungeonLayout.Assemble(dungeon,
                        room => DungeonPlacementSource.Resolve(room, new StructureRandom(DungeonCopies.LayoutSeed(20000, 21000))));
                    // The single-player feature, built directly from this layout at the site pair.
                    var single = new DungeonFeature(dungeon, layout, 20000, 21000, 120, false, false);
                    // Build returns null when it fails, with the reason in problems.
                    var copy = DungeonCopies.Build(dungeon.Id, 20000, 21000, 120, 20000, 21000, 20000, 21000,
                        false, out string problems);
                    // A null copy fails the check with Build's own reason.
                    if (copy is null) return Say("    the server's way built nothing: " + problems);
                    // Every voxel of the dungeon's box, two cells out, read from both stamps
                    var singleStamp = new Stamped(single);
                    // Stamps the copy into its own fresh chunks, alongside the single-player
                    // stamp.
                    var copyStamp = new Stamped(copy);
                    int mismatches = 0, compared = 0, gridBlocks = 0;
                    // Reads every voxel of the layout box, two cells out, through both stamps.
                    // Both stamps map the same local coordinates through their own features.
                    for (int ly = layout.MinY - 2; ly <= layout.MaxY + 2; ly++)
                        for (int lz = layout.MinZ - 2; lz <= layout.MaxZ + 2; lz++)
                            for (int lx = layout.MinX - 2; lx <= layout.MaxX + 2; lx++)
                            {
                                compared++;
                                var block = singleStamp.Local(lx, ly, lz);
                                if (block != copyStamp.Local(lx, ly, lz)) mismatches++;
                                // Counts voxels whose block lies in the enum range from GridPanel
                                // to GridLineDim.
                                if (block is >= BlockType.GridPanel and <= BlockType.GridLineDim) gridBlocks++;
                            }
                    // Both features must carry the Grid theme, and only the built copy may report
                    // IsCopy.
                    bool themed = single.Theme == DungeonTheme.Grid && copy.Theme == DungeonTheme.Grid
                        && copy.IsCopy && !single.IsCopy;
                    // Each door must stamp the same block in both builds, and that block must be
                    // hot neon.
                    bool hot = layout.Doorways.All(d => single.StampedDoorBlock(d) == copy.StampedDoorBlock(d)
                        && copy.StampedDoorBlock(d) == BlockType.GridLineHot);
                    Console.WriteLine($"    {compared} voxels of the dungeon's box read both ways, {mismatches} differ, {gridBlocks} are grid blocks; the theme reaches the copy {themed}; the boss's doors are hot neon in both {hot}");
                    // More than 1000 grid voxels are required, so two stamps that agree only
                    // because both wrote no grid cannot pass.
                    return mismatches == 0 && gridBlocks > 1000 && themed && hot;
                }
                finally { DungeonLibrary.UseOverride(null, null); }
            }
            finally { try { Directory.Delete(scratch, true); } catch { /* best effort */ } }
        });
        return failed;
    }

    /// <summary>
    /// The editor checks, run through BenchRig on its own disk: the card's column height, the THEME
    /// row's cycle and save, the block shelf at three window heights, and the themed room drawing.
    /// </summary>
    private static int ForgeChecks()
    {
        int failed = 0;
        // Draws the dungeon card at its fixed rectangle with one boss, then compares where the
        // boss list ends with the pinned y.
        failed += Check("the dungeon card's column ends where it always did: the THEME row costs the boss's ability window a row, so its last row ends at the pinned y", () =>
        {
            // The rig's Dispose resets the library override and removes its folder, even when the
            // check throws.
            using var rig = new BenchRig();
            // The blueprint is unsaved and used only for drawing. Its one boss gives the ability
            // window something to list.
            var open = new DungeonBlueprint { Name = "Checked" };
            open.Bosses.Add(new DungeonBoss { Mob = "brute" });
            // The card is drawn at CardX, CardY, CardW, CardH, the same rectangle the pinned
            // bottom was measured for.
            rig.Frame(() => rig.Bench.DrawDialsForChecks(CardX, CardY, CardW, CardH, open));
            Console.WriteLine($"    the boss's ability window ends at y {rig.Bench.BossListBottomForChecks} (pinned {PinnedColumnBottom}); the THEME row is at y {rig.Bench.ThemeRowForChecks}");
            // The THEME row's y is printed for reference only. The pass rests on the boss list
            // ending at exactly 868.
            return rig.Bench.BossListBottomForChecks == PinnedColumnBottom || Say("    the column grew or shrank");
        });
        // Saves a two-room dungeon, opens it in the bench, and then alternates presses on the
        // THEME row with presses on save, reading the disk after each save.
        failed += Check("the dungeon card's THEME row walks STONE and GRID a press each way, and the choice is SAVED with the dungeon (the grid written as \"theme\", stone written as nothing)", () =>
        {
            // A fresh rig, so the rooms and dungeon are saved to its own folder.
            using var rig = new BenchRig();
            var a = Room("dt_forge_a", 16, 8, 16, Socket("north", 8));
            var b = Room("dt_forge_b", 16, 8, 16);
            rig.Rooms.Save(a);
            rig.Rooms.Save(b);
            var dungeon = new DungeonBlueprint
            {
                Id = "dungeon_dt_forge", Name = "Forge Probe", Tier = 1,
                Rooms = [new() { Ref = a.Id, Sockets = { ["north"] = 1 } }, new() { Ref = b.Id }]
            };
            // Saved first so that EditDungeonForChecks opens the copy the database returns.
            rig.Dungeons.Save(dungeon);
            rig.Bench.EditDungeonForChecks(rig.Dungeons.Find(dungeon.Id)!);
            // The blueprint the bench has open. Presses change its Theme, and saves write it out.
            var open = rig.Bench.OpenForChecks!;
            // A dungeon that says nothing IS the stone theme
            bool stoneByAbsence = open.Theme is null && DungeonTheme.For(open.Theme) == DungeonTheme.Stone;

            // A press on the THEME row, and a press on the save button, each after drawing the card
            string? Press()
            {
                // A frame draws the card before each click, so the row's position is read from the
                // current draw.
                rig.Frame(() => rig.Bench.DrawDialsForChecks(CardX, CardY, CardW, CardH, open));
                // The click lands at x 1582, inside the card's span from 1336 to 1744, and 14
                // below the THEME row's reported top.
                rig.Widgets.Click(new Vector2(1582f, rig.Bench.ThemeRowForChecks + 4 + 10), false);
                return open.Theme;
            }
            string? Save()
            {
                // Redraws the card first, as Press does.
                rig.Frame(() => rig.Bench.DrawDialsForChecks(CardX, CardY, CardW, CardH, open));
                // The save button's point is 1434 across and 12 below GmTools.FootY.
                rig.Widgets.Click(new Vector2(1434f, GmTools.FootY + 12), false);
                // Reads through a fresh database, so the result is what the file holds.
                return rig.DungeonsOnDisk().Find(dungeon.Id)?.Theme;
            }
            // First cycle: stone to grid, saved as "grid", with the file text read right after.
            string? savedGrid = Press(), savedStone = Save(), json = File.ReadAllText(Path.Combine(rig.Dir, "dungeons", dungeon.Id + ".json"));
            // Second cycle: grid back to stone (null), saved with no theme key.
            string? savedGrid2 = Press(), savedStone2 = Save(), json2 = File.ReadAllText(Path.Combine(rig.Dir, "dungeons", dungeon.Id + ".json"));
            // A third press shows the row wraps from stone back to grid.
            string? savedGrid3 = Press();
            Console.WriteLine($"    a dungeon that says nothing is stone {stoneByAbsence}; a press: '{savedGrid}', saved as '{savedStone}'; another: '{savedGrid2}', saved as '{savedStone2}'; a third: '{savedGrid3}'");
            // Every step must match: grid written as the "theme" key, stone written as no theme
            // text at all in any case, and the row cycling grid, stone, grid.
            return stoneByAbsence && savedGrid == "grid" && savedStone == "grid" && json.Contains("\"theme\": \"grid\"")
                && savedGrid2 == null && savedStone2 == null && !json2.Contains("theme", StringComparison.OrdinalIgnoreCase)
                && savedGrid3 == "grid"
                || Say("    the THEME row did not walk, or what it chose was not what the file kept");
        });
        // Draws the room editor at 1080, 980 and 800 pixels tall. The shelf is read each time for
        // its blocks, its row height and its last row's bottom edge.
        failed += Check("the room editor's block shelf shows ALL 29 blocks at the bench's own size (1920 by 1080) and, rows pulled in, in a shorter window (980), none under the buttons beneath it; a window too short even for that scrolls the shelf with the wheel", () =>
        {
            // A fresh rig for the shelf check.
            using var rig = new BenchRig();
            var room = Room("dt_shelf", 16, 8, 16);
            // Opens a bare 16 by 8 by 16 room in an unsaved dungeon, at room index 0.
            rig.Bench.OpenRoomForChecks(room, new DungeonBlueprint { Id = "dt_shelf_dungeon", Name = "Shelf" }, 0);
            // The shelf: every generic block, then lava, spikes and the four grid blocks
            var everything = AssetDesign.Palette.Concat(new[] { BlockType.Lava, BlockType.Spikes,
                BlockType.GridPanel, BlockType.GridLine, BlockType.GridLineHot, BlockType.GridLineDim }).ToArray();
            // At the bench's full 1920 by 1080 size.
            rig.Frame(() => rig.Bench.DrawGeometryEditorForChecks(1920, 1080));
            // The shelf entries, each with its block, Y and H as drawn in the last frame.
            var shelf = rig.Bench.ShelfForChecks;
            // At the bench's size every block shows, rows at least 12 apart, the last above the buttons
            bool allShown = everything.Length == 29 && shelf.Select(s => s.Block).SequenceEqual(everything);
            // The last row's bottom edge must not pass below the button row's top.
            bool clear = shelf.Count > 0 && shelf[shelf.Count - 1].Y + shelf[shelf.Count - 1].H <= rig.Bench.ShelfFootYForChecks;
            // Rows at least 12 tall at full size.
            bool rested = shelf.Count > 0 && shelf[0].H >= 12f;
            Console.WriteLine($"    at 1920x1080 the shelf shows {shelf.Count} of {everything.Length} blocks, rows {(shelf.Count > 0 ? shelf[0].H : 0f)} apart, the last ending at y {(shelf.Count > 0 ? shelf[shelf.Count - 1].Y + shelf[shelf.Count - 1].H : 0f)} over the buttons at {rig.Bench.ShelfFootYForChecks}");
            // At 980 tall, every block must still show, with rows from 12 up to just under 15.
            rig.Frame(() => rig.Bench.DrawGeometryEditorForChecks(1920, 980));
            var shorter = rig.Bench.ShelfForChecks;
            // At 980 every block still shows, the rows pulled closer
            bool squeezed = shorter.Select(s => s.Block).SequenceEqual(everything) && shorter[0].H < 15f && shorter[0].H >= 12f
                && shorter[shorter.Count - 1].Y + shorter[shorter.Count - 1].H <= rig.Bench.ShelfFootYForChecks;
            Console.WriteLine($"    at 1920x980 the shelf shows {shorter.Count} of {everything.Length}, rows {(shorter.Count > 0 ? shorter[0].H : 0f)} apart");
            // At 800 not every block fits, and the wheel scrolls the shelf
            rig.Frame(() => rig.Bench.DrawGeometryEditorForChecks(1920, 800));
            // At 800 tall the shelf must show some blocks, but not all 29.
            int shownShort = rig.Bench.ShelfForChecks.Count;
            // The first block shown before scrolling. FirstOrDefault gives a default entry if the
            // shelf is empty.
            var hit = rig.Bench.ShelfForChecks.FirstOrDefault().Block;
            // The cursor is placed 4 below the first row's top at x 1700. With an empty shelf it
            // falls back to (0, 0).
            var shelfMouse = rig.Bench.ShelfForChecks.Count > 0
                ? new Vector2(1700f, rig.Bench.ShelfForChecks[0].Y + 4) : Vector2.Zero;
            // One frame with the cursor on the shelf, one wheel step, then another frame so the
            // shelf is read after the scroll.
            rig.Frame(() => rig.Bench.DrawGeometryEditorForChecks(1920, 800), shelfMouse);
            rig.Bench.OnScroll(-1f);
            rig.Frame(() => rig.Bench.DrawGeometryEditorForChecks(1920, 800), shelfMouse);
            // The first block after the scroll. It must differ from the one shown before.
            var moved = rig.Bench.ShelfForChecks.FirstOrDefault().Block;
            Console.WriteLine($"    at 1920x800 it shows {shownShort}; the wheel moved its first row from {hit} to {moved}");
            // Passes only when all three heights behave: everything shown and clear at 1080,
            // squeezed but complete at 980, and partial but scrolling at 800.
            return allShown && clear && rested && squeezed && shownShort > 0 && shownShort < everything.Length && moved != hit
                || Say("    the shelf lost a block at the bench's size, ran under the buttons, or would not scroll in a short window");
        });
        // The themed drawing check is long enough to get its own method.
        failed += Check("THE ROOM EDITOR DRAWS THE ROOM IN ITS DUNGEON'S THEME: a grid dungeon's default floor shows as panel with a dim neon line every 12, its walls as dark panel with the base and top lines; stone's stays cobble and grey - and either way the default floor is never saved",
            RoomEditorDrawsTheme);
        return failed;
    }

    /// <summary>
    /// The room editor in its dungeon's theme: the default floor as the theme lays it, the walls in
    /// the theme's shell with the trim's bands, and the default floor kept out of what is saved.
    /// </summary>
    private static bool RoomEditorDrawsTheme()
    {
        // One rig serves both cases. Each case opens its own room and dungeon before drawing.
        using var rig = new BenchRig();
        bool Case(string? theme, out string said)
        {
            // The room id carries the theme word, or "stone" for null.
            var room = Room("dt_drawn_" + (theme ?? "stone"), 16, 8, 16);
            // An unsaved dungeon that carries only the theme word the case sets.
            var dungeon = new DungeonBlueprint { Id = "dt_drawn_dungeon", Name = "Drawn" };
            SetTheme(dungeon, theme);
            // Opens the room inside the themed dungeon at index 0, then draws the editor at full
            // size.
            rig.Bench.OpenRoomForChecks(room, dungeon, 0);
            rig.Frame(() => rig.Bench.DrawGeometryEditorForChecks(1920, 1080));
            // The theme the word maps to. Its FloorAt is the expected default floor block at each
            // column.
            var look = DungeonTheme.For(theme);
            // Every default floor column is the theme's own: the grid's dim line on every 12th row
            // and column, panel between; stone's cobble throughout.
            for (int x = 0; x < room.InteriorX; x++)
                for (int z = 0; z < room.InteriorZ; z++)
                    if (rig.Bench.FloorBlockForChecks(x, z) != look.FloorAt(x, z))
                    {
                        // Reports the first column that differs, then stops.
                        said = $"{theme ?? "stone"}: the floor at ({x}, {z}) shows {rig.Bench.FloorBlockForChecks(x, z)}, not {look.FloorAt(x, z)}";
                        return false;
                    }
            // Columns (0, 0) and (5, 5) have no block of their own, so neither may count as part
            // of what the room saves.
            if (rig.Bench.FloorColumnSavedForChecks(0, 0) || rig.Bench.FloorColumnSavedForChecks(5, 5))
            {
                said = $"{theme ?? "stone"}: the default floor would be saved with the room";
                return false;
            }
            // The editor's wall fill colour and its number of trim bands.
            var (fill, bands) = rig.Bench.ShellForChecks;
            // A theme with trim expects its shell block's palette colour times 1.5, clamped at 1,
            // with alpha 1. For example, a component of 0.5 becomes 0.75 and one of 0.8 becomes
            // 1.0. Stone expects the fixed grey (0.16, 0.165, 0.19) with no bands.
            bool trimmed = look.Trim is not null;
            // A trimmed shell is the shell block brightened and banded; stone's is the plain dark
            // grey with no bands.
            var wanted = trimmed
                ? new Vector4(Vector3.Min(Blocks.Palette[(int)look.Shell] * 1.5f, Vector3.One), 1)
                : new Vector4(0.16f, 0.165f, 0.19f, 1f);
            // The reason string is set on success too, so both cases print their walls.
            said = $"{theme ?? "stone"}: walls {fill} with {bands} bands";
            // A trimmed theme must draw at least one band, and stone none.
            return fill == wanted && (trimmed ? bands > 0 : bands == 0);
        }
        // The grid case runs first.
        bool grid = Case("grid", out string gridSaid);
        // The stone case runs second, in the same rig as the grid case.
        bool stone = Case(null, out string stoneSaid);
        Console.WriteLine($"    {gridSaid}; {stoneSaid}");
        return grid && stone;
    }

    // Where the dungeon card's column is drawn, and where its last row must end
    private const float CardX = 1336f, CardY = 140f, CardW = 408f, CardH = 792f;
    /// <summary>
    /// Where the card's boss list must end when drawn at the rectangle above.
    /// </summary>
    private const float PinnedColumnBottom = 868f;

    /// <summary>The bench's own setup, on a disk of its own.</summary>
    private sealed class BenchRig : IDisposable
    {
        /// <summary>
        /// A per-rig folder under the temp path. The "N" format gives 32 hex digits with no
        /// hyphens.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "belnozo_dtheme_forge_" + Guid.NewGuid().ToString("N"));
        public readonly UiRenderer Ui = new();
        public readonly DungeonRoomDatabase Rooms;
        public readonly DungeonDatabase Dungeons;
        public readonly Widgets Widgets;
        public readonly DungeonForgeScreen Bench;

        /// <summary>
        /// Loads its own empty databases, points the library at them, and builds the bench screen
        /// over them.
        /// </summary>
        public BenchRig()
        {
            Rooms = new DungeonRoomDatabase(Path.Combine(Dir, "rooms"));
            Dungeons = new DungeonDatabase(Path.Combine(Dir, "dungeons"));
            Rooms.Load();
            Dungeons.Load();
            // Points the library at this rig's own databases; Dispose resets the override.
            DungeonLibrary.UseOverride(Rooms, Dungeons);  // the library's reads, fixed to this run's own disk
            // Mobs are the one database read from the game's own path (Paths.Mobs), not from Dir.
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            Widgets = new Widgets(Ui);
            Bench = new DungeonForgeScreen(Widgets, Dungeons, Rooms, mobs,
                new ItemDatabase(Path.Combine(Dir, "items"), true),
                new AssetDatabase(Path.Combine(Dir, "assets")));
            // Lays out the tools for 1920 by 1080, the size every Frame begins with. The save
            // click's FootY comes from this layout.
            GmTools.Layout(1920, 1080);
        }

        /// <summary>
        /// Begins one UI frame at 1920 by 1080 with the given mouse, then runs the draw.
        /// </summary>
        public void Frame(Action draw, Vector2? mouse = null)
        {
            Ui.Begin(1920, 1080);
            // With no mouse given, the cursor sits off-screen at (-100, -100), so no widget is
            // under it.
            Widgets.BeginFrame(mouse ?? new Vector2(-100, -100));
            draw();
        }

        /// <summary>The dungeon as the disk reads it back - what a second session would load.</summary>
        public DungeonDatabase DungeonsOnDisk()
        {
            // A new database over the same folder, so what it finds is what was written to disk.
            var fresh = new DungeonDatabase(Path.Combine(Dir, "dungeons"));
            fresh.Load();
            return fresh;
        }

        /// <summary>
        /// Resets the library override first, then deletes the folder.
        /// </summary>
        public void Dispose()
        {
            // Resets the library to its default reads for whatever runs after this rig.
            DungeonLibrary.UseOverride(null, null);  // back to the game's own paths for whatever runs after
            // Only an IOException from the delete is swallowed; any other exception propagates.
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch (IOException) { /* best effort on temp */ }
        }
    }

    // ---- small helpers ----------------------------------------------------------------------------

    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Runs one check and prints pass or FAIL with its name. Returns 1 on a fail and 0 on a pass.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A thrown exception counts as a fail, with its type and message printed, so the remaining
        // checks still run.
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        // The result line is printed after any reasons the check printed itself.
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
