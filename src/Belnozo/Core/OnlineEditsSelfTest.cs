/*
 * Runs the online edits self-test and returns how many checks failed. Each group adds up calls to
 * Check, which runs one predicate, counts a throw as a failure, prints pass or FAIL, and returns 1
 * only on failure. The wire group writes and reads messages with LiteNetLib writers. The door
 * group compares Doors against reference loops on the in-memory Wall. The resource group drives
 * ResourceKeeper over the hand-built Rocks seam. The client group feeds batches into a unit-mode
 * VoxelWorld and a RemoteEdits queue, and the wiring group searches the game's source text for
 * pinned lines. Every check builds its own worlds and writers, so none depends on another's order.
 */
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// GL-free checks for the online edits package (--self-test-online-edits, built on OnlineSelfTest):
/// nothing is applied to the world here but what a message or the world's own bookkeeping applies.
///
/// THE DOORS. Online this client opens and closes the leaf the player's crosshair found by asking the
/// server. The leaf a voxel names is the leaf the crosshair finds, the shared toggle is what the E key's
/// loop made, and a body in the doorway is found as the game found it.
///
/// THE ROCKS AND FLAX AND POTS. Online an E gesture is a request, not a pick: the server answers with
/// the edits, the results and the pits. What this file pins is that a spot worked at its voxel is the
/// same spot worked at the crosshair, pays the same, comes back at the same time and says the same
/// words, and that a pit the server says is worked out stays worked out until the server says
/// otherwise. The story hears a pull the same way however it was decided; the sounds and the clouds
/// are one table; and what the session KEEPS is bounded — one press of each kind at a time, three
/// seconds for an answer that never comes, and no edits left to pile up when the game stops taking
/// them.
/// </summary>
public static class OnlineEditsSelfTest
{
    // The eye that looks along +X at the test wall's door, from a face centre.
    private static readonly Vector3 DoorEye = new(6.5f, 2.5f, 5.5f);
    /// <summary>
    /// The seam sits at y 64 and runs east from SeamX. The literal 3509 used in the rock checks is
    /// SeamX + 1, the seam's second block, so moving SeamX means changing those literals too.
    /// </summary>
    private const int SeamX = 3508, SeamZ = 7700; // one block off the spawn point

    /// <summary>
    /// The sum is the failure count, so 0 means every check passed.
    /// PhysicsSelfTest.RunOnlineFlaxChecks adds its own count in the same way.
    /// </summary>
    public static int Run() =>
        WireChecks() + DoorChecks() + NodeChecks() + PhysicsSelfTest.RunOnlineFlaxChecks() +
        ClientChecks() + WiringChecks();

    // ---- checks

    private static int Check(string name, Func<bool> test)
    {
        // A predicate that throws is reported as a failure rather than stopping the run, so the
        // later checks still execute.
        bool ok;
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); Console.WriteLine(e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        // A pass counts 0 and a fail counts 1, which is what lets Run and each group simply add
        // the results.
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Always returns false. Writing `return Say(...)` both logs why and fails the predicate, and
    /// `cond ? true : Say(...)` logs only when the condition fails.
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>A writer's bytes read the way the client reads them: the id, then the body.</summary>
    private static NetDataReader Read(NetDataWriter w)
    {
        // The message id byte is consumed here, so each type's static Read receives only the body.
        // The batch reader is therefore told separately whether it is reading a column.
        var r = new NetDataReader(w); r.GetByte(); return r;
    }

    // ---- the wire

    private static int WireChecks() =>
        Check("the wire: ids 170-175 are the edits' (inside the 170-179 this package owns), and every message reads back exactly as it was written", () =>
        {
            byte[] ids = { 170, 171, 172, 173, 174, 175 };
            if (!ids.SequenceEqual(new byte[] { 170, 171, 172, 173, 174, 175 })) return Say("    an id moved off 170-175");
            // Handles must accept every id from 170 to 175 and reject 169 and 180, the neighbours
            // just outside the package's 170-179 range.
            if (!ids.All(i => EditMsg.Handles((Msg)i)) || EditMsg.Handles((Msg)169) || EditMsg.Handles((Msg)180))
                return Say("    Handles reaches past the package's range");
            // One writer is reused. Reset before each message puts that message's id back at
            // Data[0], where the id checks look for it.
            var w = new NetDataWriter();

            // The negative Y exercises signed coordinates on the wire.
            var door = new UseDoorRequest { X = 909, Y = -3, Z = 211 };
            door.Write(w);
            if (w.Data[0] != 170) return Say("    UseDoor does not begin with its id");
            var d = UseDoorRequest.Read(Read(w));
            if (d.X != 909 || d.Y != -3 || d.Z != 211) return Say("    UseDoor did not read back");
            w.Reset();

            var gather = new GatherRequest { Kind = GatherKind.Pit, X = 5, Y = 6, Z = -7 };
            gather.Write(w);
            var g = GatherRequest.Read(Read(w));
            if (g.Kind != GatherKind.Pit || g.X != 5 || g.Y != 6 || g.Z != -7) return Say("    Gather did not read back");
            w.Reset();

            // Every field is set to a value other than its default. A field that Write leaves out,
            // or that Read takes in the wrong order, then shows up as a mismatch.
            var result = new EditResult
            {
                Request = EditRequest.Gather, Outcome = EditOutcome.BagFull,
                X = 1, Y = -2, Z = 3, Open = true,
                Count = 12, Block = BlockType.OreCopper, PitKind = 4, Size = 1.6f, Seconds = 7.5f,
                Line = "BAG FULL",
            };
            result.Write(w);
            var back = EditResult.Read(Read(w));
            // The floats are compared exactly, which holds only if they travel over the wire
            // unchanged.
            if (back.Request != EditRequest.Gather || back.Outcome != EditOutcome.BagFull ||
                back.X != 1 || back.Y != -2 || back.Z != 3 || !back.Open || back.Count != 12 ||
                back.Block != BlockType.OreCopper || back.PitKind != 4 ||
                back.Size != 1.6f || back.Seconds != 7.5f || back.Line != "BAG FULL")
                return Say("    EditResult did not read back");
            w.Reset();

            // At 32 blocks per chunk, as the chunk (0,0) span of 0..31 used further down implies,
            // column (-3, 7) covers x -96..-65 and z 224..255. The cells sit on those edges, and y
            // 511 is a high coordinate.
            var column = new EditBatch
            {
                IsColumn = true, Cx = -3, Cz = 7, ReplacesPits = true,
                Edits = new List<BlockEdit>
                {
                    new(-91, 40, 255, BlockType.Air),
                    new(-96, 511, 224, BlockType.OreSpent),
                },
                Pits = new List<PitState> { new(-90, 12, 230, true), new(-91, 12, 231, false) },
            };
            column.Write(w);
            // The IsColumn flag picks the id: a column writes Msg.ColumnEdits, while a batch
            // without the flag writes Msg.LiveEdits, as checked below.
            if (w.Data[0] != (byte)Msg.ColumnEdits) return Say("    a column does not begin with its id");
            var c = EditBatch.Read(Read(w), column: true);
            if (!c.IsColumn || c.Cx != -3 || c.Cz != 7 || !c.ReplacesPits ||
                c.Edits.Count != 2 || c.Pits.Count != 2)
                return Say("    a column did not read back");
            // The cells and pits are compared with their types' own equality, in order, so
            // reordering on the wire fails this check.
            if (c.Edits[0] != column.Edits[0] || c.Edits[1] != column.Edits[1]) return Say("    a column's cells moved");
            if (c.Pits[0] != column.Pits[0] || c.Pits[1] != column.Pits[1]) return Say("    a column's pits moved");
            w.Reset();

            // A live batch has no column and no ReplacesPits. The far-apart coordinates of -100000
            // and 99999 test that large signed values survive the round trip.
            var live = new EditBatch
            {
                Edits = new List<BlockEdit> { new(-100000, 3, 99999, BlockType.Door) },
                Pits = new List<PitState> { new(1, 2, 3, true) },
            };
            live.Write(w);
            if (w.Data[0] != (byte)Msg.LiveEdits) return Say("    a live batch does not begin with its id");
            var l = EditBatch.Read(Read(w), column: false);
            // Read with column: false must report IsColumn false, and both lists must come back in
            // order.
            return !l.IsColumn && l.Edits.SequenceEqual(live.Edits) && l.Pits.SequenceEqual(new PitState[] { new(1, 2, 3, true) })
                ? true
                : Say("    a live batch did not read back");
        }) +
        Check("a request is a PLACE and nothing else: a door press is 13 bytes (an id and three " +
              "numbers), a gather 14, an UNSTUCK one - nothing in them says what is held, what is " +
              "paid, whether it is ripe or whether the player is near", () =>
        {
            var w = new NetDataWriter();
            var d = new UseDoorRequest { X = 1, Y = 2, Z = 3 };
            d.Write(w);
            // 13 bytes is one id byte plus three 4-byte ints. The gather's 14 adds one byte for
            // Kind.
            int doorBytes = w.Length;
            w.Reset();
            var p = new GatherRequest { Kind = GatherKind.Block, X = 1, Y = 2, Z = 3 };
            p.Write(w);
            int pressBytes = w.Length;
            w.Reset();
            // Reflection over the public fields pins the request shape. Sorted, the door's X, Y, Z
            // and the gather's Kind, X, Y, Z give Kind,X,X,Y,Y,Z,Z, so any added public field
            // fails.
            string[] fields = typeof(UseDoorRequest).GetFields().Select(f => f.Name)
                .Concat(typeof(GatherRequest).GetFields().Select(f => f.Name))
                .OrderBy(n => n).ToArray();
            return doorBytes == 13 && pressBytes == 14 &&
                fields.SequenceEqual(new[] { "Kind", "X", "X", "Y", "Y", "Z", "Z" })
                ? true
                : Say($"    door {doorBytes} bytes, gather {pressBytes}, fields {string.Join(",", fields)}");
        }) +
        Check("the wire holds a hostile sender to its limits: a gather of a kind that does not exist, " +
              "a block id off the palette, more edits than a server sends and a line past 120 " +
              "characters are refused or cut", () =>
        {
            var w = new NetDataWriter();
            // The message is built by hand because Write cannot produce a bad kind: the id, a kind
            // byte of 9, then three ints. Read must throw InvalidDataException specifically; any
            // other exception is caught by Check as a failure.
            w.Put((byte)Msg.GatherSpot);
            w.Put((byte)9); w.Put(1); w.Put(2); w.Put(3);
            try { GatherRequest.Read(Read(w)); return Say("    a gather of kind 9 was read"); }
            catch (InvalidDataException) { }
            w.Reset();
            // A hand-laid live batch: an edit count of 1, one cell's three ints, block byte 200,
            // then a trailing ushort.
            w.Put((byte)Msg.LiveEdits);
            w.Put((ushort)1); w.Put(0); w.Put(0); w.Put(0);
            w.Put((byte)200); w.Put((ushort)0);
            try { EditBatch.Read(Read(w), false); return Say("    block 200 was read (the palette has 128)"); }
            catch (InvalidDataException) { }
            w.Reset();
            w.Put((byte)Msg.LiveEdits);
            // The count 4001 is one past the 4000 the writer caps at. No cells follow it, so the
            // refusal has to come from the count itself, before any cell is read.
            w.Put((ushort)4001);
            try { EditBatch.Read(Read(w), false); return Say("    more edits than a server sends were read"); }
            catch (InvalidDataException) { }
            w.Reset();
            new EditResult { Line = new string('x', 500) }.Write(w);
            // A line over the limit reads back empty, not shortened to 120 characters. This check
            // pins that length 0.
            if (EditResult.Read(Read(w)).Line.Length != 0) return Say("    a 500-character line was read in full");
            w.Reset();
            // The 4000 cap is enforced on the writing side as well: 4500 edits are written, and
            // the reader sees exactly 4000.
            new EditBatch { Edits = Enumerable.Range(0, 4500)
                .Select(i => new BlockEdit(i, 1, 1, BlockType.Stone)).ToList() }.Write(w);
            return EditBatch.Read(Read(w), false).Edits.Count == 4000 ? true
                : Say("    a batch past the limit was written whole");
        });

    // ---- the doors

    /// <summary>
    /// A plaster wall at x = 10 on a floor, with a door leaf two wide and three high at z 5-6 (plain
    /// door blocks, or a registered region door authored as planks); it remembers what each cell held
    /// before it was last set.
    /// </summary>
    private sealed class Wall : IVoxelEditor, IVoxelSource
    {
        /// <summary>
        /// Set only for the region variant. For a plain block door it stays null, so RegionAt
        /// always answers null.
        /// </summary>
        public DoorRegion? Region { get; }
        private readonly Dictionary<(int, int, int), BlockType> _blocks = new();
        /// <summary>
        /// Holds the block each cell had before its most recent SetBlock. WasDoor reads it to
        /// recognise an air cell that was a door a moment ago.
        /// </summary>
        private readonly Dictionary<(int, int, int), BlockType> _was = new();

        /// <summary>
        /// Builds a cobble floor at y 0 over x 8..12 and z 0..12, and a plaster wall at x 10 for y
        /// 1..5. The leaf is the six cells at z 5..6 and y 1..3.
        /// </summary>
        public Wall(bool region = false)
        {
            for (int z = 0; z <= 12; z++)
                for (int x = 8; x <= 12; x++)
                    _blocks[(x, 0, z)] = BlockType.Cobble;
            var authored = new Dictionary<(int, int, int), BlockType>();
            for (int z = 0; z <= 12; z++)
                for (int y = 1; y <= 5; y++)
                {
                    bool leaf = z is 5 or 6 && y <= 3;
                    // In the region variant the leaf is authored as planks and recorded in
                    // authored, so that RegionAt and the toggle can find the planks again.
                    _blocks[(10, y, z)] = !leaf ? BlockType.Plaster : region ? BlockType.Plank : BlockType.Door;
                    if (leaf && region) authored[(10, y, z)] = BlockType.Plank;
                }
            if (region) Region = new DoorRegion(authored);
        }

        /// <summary>
        /// Any cell never set reads as air.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) =>
            _blocks.TryGetValue((wx, wy, wz), out var b) ? b : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
        public void SetBlock(int wx, int wy, int wz, BlockType block)
        {
            // The old block must be recorded before the write, or WasDoor would see the new block
            // instead.
            _was[(wx, wy, wz)] = GetBlock(wx, wy, wz);
            _blocks[(wx, wy, wz)] = block;
        }
        /// <summary>
        /// Reflects only the latest write. Once a door is shut back to Door, that cell's record
        /// holds Air, so WasDoor is false again.
        /// </summary>
        public bool WasDoor(int wx, int wy, int wz) =>
            _was.TryGetValue((wx, wy, wz), out var b) && b == BlockType.Door;
        /// <summary>
        /// A cell belongs to the region only if it is one of the authored cells, so plaster next to
        /// a region door has no region.
        /// </summary>
        public DoorRegion? RegionAt(int x, int y, int z) =>
            Region is { } r && r.Authored.ContainsKey((x, y, z)) ? r : null;
        /// <summary>
        /// Returns a copy, so later toggles cannot change a snapshot that has already been taken.
        /// </summary>
        public Dictionary<(int, int, int), BlockType> Snapshot() => new(_blocks);
    }

    /// <summary>
    /// The loop the E press ran before the shared Toggle, block doors and region doors alike: the
    /// reference the tests compare the package's toggle against, voxel for voxel.
    /// </summary>
    private static void TheOldToggle(IVoxelEditor world, DoorLeaf door)
    {
        // A shut leaf becomes air. An open leaf goes back to its authored block when the cell has
        // one, and to Door otherwise.
        foreach (var (x, y, z) in door.Voxels)
        {
            BlockType block;
            if (!door.IsOpen) block = BlockType.Air;
            else block = door.Authored is not null && door.Authored.TryGetValue((x, y, z), out BlockType was)
                ? was : BlockType.Door;
            world.SetBlock(x, y, z, block);
        }
    }

    /// <summary>The loop the game ran for a body in a doorway, the package's check's reference.</summary>
    private static bool TheOldStandingIn(DoorLeaf door, Vector3 feet)
    {
        // The body is a box of Player.Width centred on the feet in x and z, rising Player.Height
        // from the feet. Each voxel is tested as a unit cube, and the strict comparisons mean that
        // touching faces do not count as overlap.
        float half = Player.Width * 0.5f;
        foreach (var (lx, ly, lz) in door.Voxels)
        {
            bool overlapX = lx + 1 > feet.X - half && lx < feet.X + half;
            bool overlapZ = lz + 1 > feet.Z - half && lz < feet.Z + half;
            bool overlapY = ly + 1 > feet.Y && ly < feet.Y + Player.Height;
            if (overlapX && overlapY && overlapZ) return true;
        }
        return false;
    }

    /// <summary>True when two worlds hold the same blocks in the same cells.</summary>
    private static bool Same(Dictionary<(int, int, int), BlockType> a, Dictionary<(int, int, int), BlockType> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out BlockType x) && x == kv.Value);

    private static int DoorChecks() =>
        Check("the leaf a voxel names is the leaf the crosshair finds: a closed block door, the same " +
              "door open (by the record of what stood there), and a registered region door - any voxel " +
              "of the leaf, and nothing for a wall or a gap", () =>
        {
            // Both variants must pass every step: false is the plain door-block leaf and true is
            // the region leaf authored as planks.
            foreach (bool region in new[] { false, true })
            {
                var wall = new Wall(region);
                // From (6.5, 2.5, 5.5) looking along +X, the ray reaches x = 10 at y 2.5 and z
                // 5.5, which is inside the leaf. The leaf must be shut and hold 6 voxels, two wide
                // and three high.
                DoorLeaf? found = Doors.Sighted(wall, DoorEye, Vector3.UnitX, wall.WasDoor, wall.RegionAt);
                if (found is null || found.IsOpen || found.Voxels.Count != 6)
                    return Say($"    the crosshair did not find the shut door (region {region})");
                foreach (var v in found.Voxels)
                {
                    // Every voxel of the leaf must name the same leaf. The voxels are sorted
                    // before comparing, so the order they are listed in does not matter.
                    var named = Doors.LeafAt(wall, v.X, v.Y, v.Z, wall.WasDoor, wall.RegionAt);
                    if (named is null || named.IsOpen ||
                        !found.Voxels.OrderBy(v => v).SequenceEqual(named.Voxels.OrderBy(v => v)))
                        return Say($"    voxel {v.X},{v.Y},{v.Z} named another leaf (region {region})");
                }
                // (10, 4, 5) is the plaster just above the leaf, whose top is y 3.
                if (Doors.LeafAt(wall, 10, 4, 5, wall.WasDoor, wall.RegionAt) is not null)
                    return Say("    a wall voxel above the leaf named a door");
                // (6, 2, 5) is open air west of the wall.
                if (Doors.LeafAt(wall, 6, 2, 5, wall.WasDoor, wall.RegionAt) is not null)
                    return Say("    open air named a door");

                // After the toggle the leaf is air. It is still found as a door only through
                // WasDoor for block doors, or RegionAt for region doors.
                Doors.Toggle(wall, found);
                DoorLeaf? open = Doors.Sighted(wall, DoorEye, Vector3.UnitX, wall.WasDoor, wall.RegionAt);
                if (open is null || !open.IsOpen)
                    return Say($"    the crosshair did not find the open door (region {region})");
                foreach (var v in open.Voxels)
                {
                    var named = Doors.LeafAt(wall, v.X, v.Y, v.Z, wall.WasDoor, wall.RegionAt);
                    if (named is null || !named.IsOpen || named.Voxels.Count != 6)
                        return Say($"    open voxel {v.X},{v.Y},{v.Z} named no open leaf (region {region})");
                }
            }
            var glass = new Wall(false);
            // Plaster turned to air has "Plaster" as its last value in _was, and the cell has no
            // region. The gap must therefore not count as a door.
            glass.SetBlock(10, 4, 8, BlockType.Air);  // a window: two new air in plaster
            glass.SetBlock(10, 5, 8, BlockType.Air);
            return Doors.LeafAt(glass, 10, 4, 8, glass.WasDoor, glass.RegionAt) is null
                ? true : Say("    a window was named a door");
        }) +
        Check("the shared toggle is, voxel for voxel, what the E key's loop made: a block door shut and " +
              "open, a region door shut and open - and toggled twice it is the world it began as", () =>
        {
            foreach (bool region in new[] { false, true })
            {
                var a = new Wall(region);
                var b = new Wall(region);
                var untouched = b.Snapshot();
                // Four turns go open, shut, open, shut. The leaf is looked up again every turn
                // because its IsOpen flips, and after turns 1 and 3 the world must equal its
                // start.
                for (int turn = 0; turn < 4; turn++)
                {
                    // (10, 2, 5) is a middle voxel of the leaf.
                    DoorLeaf? on1 = Doors.LeafAt(a, 10, 2, 5, a.WasDoor, a.RegionAt);
                    DoorLeaf? on2 = Doors.LeafAt(b, 10, 2, 5, b.WasDoor, b.RegionAt);
                    TheOldToggle(a, on1!);
                    Doors.Toggle(b, on2!);
                    if (!Same(a.Snapshot(), b.Snapshot()))
                        return Say($"    the toggles differ at turn {turn} (region {region})");
                    if (turn % 2 == 1 && !Same(b.Snapshot(), untouched))
                        return Say($"    two toggles did not give the door back (region {region})");
                }
            }
            return true;
        }) +
        Check("a region door shuts back to what each cell was authored as (a plank), not to a plain " +
              "door block", () =>
        {
            var wall = new Wall(region: true);
            // This is the leaf found shut; toggling it opens it. The leaf looked up next is the
            // open one, and toggling that shuts it again.
            DoorLeaf open = Doors.LeafAt(wall, 10, 2, 5, wall.WasDoor, wall.RegionAt)!;
            Doors.Toggle(wall, open);
            DoorLeaf shut = Doors.LeafAt(wall, 10, 2, 5, wall.WasDoor, wall.RegionAt)!;
            Doors.Toggle(wall, shut);
            // Every cell must be plank again. Becomes on the open leaf must also name plank for
            // its first voxel.
            return open.Voxels.All(v => wall.GetBlock(v.X, v.Y, v.Z) == BlockType.Plank) &&
                   Doors.Becomes(shut, shut.Voxels[0]) == BlockType.Plank
                ? true : Say("    a region door did not shut to its authored cells");
        }) +
        Check("a body in a doorway is found as the game found it (Doors.BodyIn is Game.StandingIn's loop), " +
              "and the reach is the ray's: the eye's distance to the leaf is within the game's 6.5 exactly " +
              "where the crosshair finds it", () =>
        {
            // Feet positions in and around the doorway: the package's predicate agrees with the old
            // loop everywhere.
            var wall = new Wall(false);
            DoorLeaf door = Doors.LeafAt(wall, 10, 2, 5, wall.WasDoor, wall.RegionAt)!;
            // These 8 × 6 × 6 = 288 feet positions straddle the leaf's edges at x 10..11, z 5..7
            // and y 1..4. Both the package's check and the reference loop must agree at every one
            // of them.
            foreach (float x in new[] { 8.2f, 9.4f, 9.6f, 10f, 10.5f, 10.9f, 11.4f, 12.5f })
                foreach (float z in new[] { 3.9f, 4.6f, 5.2f, 5.5f, 6.9f, 7.6f })
                    foreach (float y in new[] { 0f, 0.5f, 1f, 2.9f, 3.9f, 4.5f })
                    {
                        bool next = Doors.BodyIn(door, new Vector3(x, y, z), Player.Width, Player.Height);
                        if (next != TheOldStandingIn(door, new Vector3(x, y, z)))
                            return Say($"    BodyIn and the old loop disagree at {x},{y},{z}");
                    }
            if (!Doors.BodyIn(door, new Vector3(10.5f, 1f, 5.5f), Player.Width, Player.Height) ||
                Doors.BodyIn(door, new Vector3(6f, 1f, 5.5f), Player.Width, Player.Height))
                return Say("    BodyIn: in the doorway or beside it is wrong");
            // Feet inside the leaf must be at distance exactly 0.
            if (Doors.DistanceTo(door, new Vector3(10.5f, 2f, 5.5f)) != 0f)
                return Say("    a body in the leaf is some distance from it");
            // The reach is the ray's exactly: the eye's distance to the leaf's nearest voxel, out to
            // the game's 6.5. Marching out along the crosshair, the crosshair finds the leaf on this
            // side of that, and the ray's distance is that distance.
            foreach (float away in new[] { 3f, 4.5f, 6f, 7f, 8f, 12f })
            {
                // The eye stands `away` west of the wall's face at x 10, at the leaf's height and
                // centre z, looking +X. Its distance to the nearest voxel should therefore equal
                // `away`.
                var eye = new Vector3(10f - away, 2.5f, 5.5f);
                bool near = Doors.Sighted(wall, eye, Vector3.UnitX, wall.WasDoor, wall.RegionAt) is not null;
                float distance = Doors.DistanceTo(door, eye);
                if (MathF.Abs(distance - away) > 1e-3f)
                    return Say($"    DistanceTo says {distance} for an eye {away} off");
                // With a reach of 6.5, the eyes 3, 4.5 and 6 away must see the door, and the eyes
                // 7, 8 and 12 away must not. The crosshair and DistanceTo must agree on each one.
                if (near != distance <= 6.5f)
                    return Say($"    at {away} the crosshair {(near ? "finds" : "misses")} a door the reach measures {distance} from");
            }
            return true;
        });

    // ---- the rocks, the flax, the pots

    /// <summary>A hand-built world of ore blocks off the spawn point; the checks work this seam
    /// instead of the generator's. Underneath reads the blocks even while they are not loaded.</summary>
    private sealed class Rocks : IVoxelEditor, IVoxelSource
    {
        private readonly Dictionary<(int, int, int), BlockType> _blocks = new();
        /// <summary>
        /// Setting this to false makes every cell unloaded at once. GetBlock then reads air while
        /// the blocks are still kept.
        /// </summary>
        public bool Loaded = true;
        public BlockType GetBlock(int wx, int wy, int wz) =>
            Loaded && _blocks.TryGetValue((wx, wy, wz), out var b) ? b : BlockType.Air;
        /// <summary>
        /// Reads the stored block whether or not anything is loaded. It is the hook handed to
        /// StandingBlock below.
        /// </summary>
        public BlockType Underneath(int wx, int wy, int wz) =>
            _blocks.TryGetValue((wx, wy, wz), out var b) ? b : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => Loaded;
        /// <summary>
        /// Writes regardless of Loaded, so a rock can be restored even while unloaded.
        /// </summary>
        public void SetBlock(int wx, int wy, int wz, BlockType block) => _blocks[(wx, wy, wz)] = block;
        public Dictionary<(int, int, int), BlockType> Snapshot() => new(_blocks);
    }

    /// <summary>
    /// Lays `blocks` ore in a row at y 64 and z SeamZ, from SeamX eastward.
    /// </summary>
    private static Rocks Seam(int blocks = 4, BlockType ore = BlockType.OreCopper)
    {
        var world = new Rocks();
        for (int x = SeamX; x < SeamX + blocks; x++) world.SetBlock(x, 64, SeamZ, ore);
        return world;
    }

    /// <summary>West of the seam, feet on its level.</summary>
    private static Vector3 SeamPlayer => new(SeamX - 8, 64, SeamZ);

    /// <summary>The eye east of the seam, looking back along it (-X).</summary>
    private static Vector3 SeamEye => new(SeamX + 6.5f, 64.5f, SeamZ + 0.5f);

    private static int NodeChecks() =>
        Check("a rock worked at a voxel is the rock worked at the crosshair: the same blocks spent, " +
              "the same pay, the same timers, the same line - and Preview said what it would pay before " +
              "it was worked", () =>
        {
            var byRayWorld = Seam();
            var byVoxelWorld = Seam();
            var byRay = new Player { Position = SeamPlayer };
            var byVoxel = new Player { Position = SeamPlayer };
            // Each keeper works its own copy of the seam, so the two results can be compared cell
            // for cell.
            var keeperA = new ResourceKeeper(byRayWorld);
            var keeperB = new ResourceKeeper(byVoxelWorld);
            string? lineA = null, lineB = null;
            keeperA.Announce += line => lineA = line;
            keeperB.Announce += line => lineB = line;

            (ForgeMaterial, int, int)? paid = keeperB.Preview((3509, 64, SeamZ));
            if (paid is not (ForgeMaterial.CopperOre, 2, 4))
                return Say($"    Preview said {paid}");
            // The ray from SeamEye going -X first meets SeamX + 3, the seam's east end, while
            // GatherAt names SeamX + 1. Both must spend the same blocks.
            if (!keeperA.Gather(byRay, SeamEye, -Vector3.UnitX)) return Say("    the crosshair gather did nothing");
            var voxel = keeperB.GatherAt(byVoxel, (3509, 64, SeamZ));
            if (voxel is null) return Say("    GatherAt did nothing");
            // Both players must hold the same 2 ore and both keepers must announce the same line.
            // Kept plus dropped must equal the previewed 2. Blocks being 4 shows that one gather
            // works the whole four-block seam. A second gather at the spent spot, and a second
            // Preview there, must both come back null.
            return Same(byRayWorld.Snapshot(), byVoxelWorld.Snapshot()) &&
                   byRay.MaterialCount(ForgeMaterial.CopperOre) == byVoxel.MaterialCount(ForgeMaterial.CopperOre) &&
                   byVoxel.MaterialCount(ForgeMaterial.CopperOre) == 2 &&
                   lineA == lineB && lineB == "+2 COPPER ORE" &&
                   voxel.Value.Landed.Kept + voxel.Value.Landed.Dropped == paid.Value.Item2 &&
                   voxel.Value.Blocks == 4 &&
                   keeperA.Worked.Count() == keeperB.Worked.Count() &&
                   keeperB.Worked.All(s => s.Block == nameof(BlockType.OreCopper)) &&
                   keeperB.GatherAt(byVoxel, (3509, 64, SeamZ)) is null &&
                   keeperB.Preview((3509, 64, SeamZ)) is null
                ? true : Say("    the two gatherings differ");
        }) +
        Check("a spot worked out and a spot come back are told to the server's ledger (Spot): once for " +
              "each block when worked, once for each when its time is up - and the rock is ore again", () =>
        {
            var world = Seam(3);
            var player = new Player { Position = SeamPlayer };
            var keeper = new ResourceKeeper(world);
            var worked = new List<(int X, string Block, float Remaining)>();
            var back = new List<int>();
            // The handler splits the Spot reports by isWorked: worked spots keep their block and
            // seconds remaining, and returning spots keep only their X.
            keeper.Spot += (spot, isWorked) =>
            {
                if (isWorked) worked.Add((spot.X, spot.Block, spot.Remaining)); else back.Add(spot.X);
            };
            keeper.GatherAt(player, (SeamX, 64, SeamZ));
            // One report per block of the three-block seam is required, each naming OreCopper with
            // at least 100 seconds to go.
            if (worked.Count != 3 || worked.Any(w => w.Block != nameof(BlockType.OreCopper) || w.Remaining < 100f))
                return Say($"    {worked.Count} spots told worked");
            // Ten seconds is well inside the timer, so nothing may come back yet.
            keeper.Update(10f);
            if (back.Count != 0) return Say("    a rock came back after ten seconds of a two-minute wait");
            // After 1000 more seconds all three must report back, read as ore again, and leave
            // Worked empty.
            keeper.Update(1000f);
            return back.Count == 3
                && Enumerable.Range(SeamX, 3).All(x => world.GetBlock(x, 64, SeamZ) == BlockType.OreCopper)
                && !keeper.Worked.Any() ? true : Say($"    {back.Count} told back");
        }) +
        Check("a rock whose chunk has been let go still comes back when the server says so " +
              "(StandingBlock reads the override store): without it the world reads AIR for the spent " +
              "rock and the rock is spent for good", () =>
        {
            var world = Seam(2);
            var player = new Player { Position = SeamPlayer };
            // StandingBlock is pointed at Underneath, which reads the blocks even while the world
            // reports them unloaded.
            var keeper = new ResourceKeeper(world) { StandingBlock = world.Underneath };
            keeper.GatherAt(player, (SeamX, 64, SeamZ));
            world.Loaded = false;                        // the server has let those chunks go
            // The timer runs out while GetBlock would answer air for every cell. Only the hook can
            // see the rock to restore it.
            keeper.Update(1000f);
            world.Loaded = true;
            bool byHook = world.GetBlock(SeamX, 64, SeamZ) == BlockType.OreCopper
                && world.GetBlock(3509, 64, SeamZ) == BlockType.OreCopper;

            var world2 = Seam(2);
            var keeper2 = new ResourceKeeper(world2);    // no hook: the GL world and a client's default
            keeper2.GatherAt(new Player { Position = SeamPlayer }, (SeamX, 64, SeamZ));
            world2.Loaded = false;
            keeper2.Update(1000f);
            world2.Loaded = true;
            // Without the hook the timer is still spent and gone from Worked, but the cell stays
            // OreSpent.
            bool withoutTheHook = world2.GetBlock(SeamX, 64, SeamZ) == BlockType.OreSpent &&
                                  !keeper2.Worked.Any();
            return byHook && withoutTheHook ? true
                : Say($"    with the hook back {byHook}; without it spent for good {withoutTheHook}");
        }) +
        Check("a pit the server says is worked out is drawn so and stays so until the server says " +
              "otherwise (this machine's clock never brings it back); a column told again forgets the " +
              "pits that came back, but not a rock's timer or a pit in another column", () =>
        {
            var world = new Rocks();
            var keeper = new ResourceKeeper(world);
            var aPit = new System.Numerics.Vector3(5.5f, 70f, 6.5f);
            // Pits told from the server carry no local timer. A clock of a million seconds must
            // leave both of them worked out.
            keeper.SetWorkedFromServer(5, 70, 6, true);
            keeper.SetWorkedFromServer(100, 70, 6, true);
            keeper.Update(1_000_000f);                              // this machine's clock runs out
            // IsWorked takes a position, and the cell's centre (x + 0.5, z + 0.5) falls inside
            // cell (5, 6).
            if (!keeper.IsWorked(aPit) || !keeper.IsWorked(new System.Numerics.Vector3(100.5f, 70f, 6.5f))
                || keeper.WorkedCount != 2)
                return Say("    a pit told worked out did not stay so");

            world.SetBlock(8, 64, 0, BlockType.OreCopper);
            keeper.GatherAt(new Player { Position = new System.Numerics.Vector3(0, 64, 0) }, (8, 64, 0));
            // After the rock gather WorkedCount is 3: the two pits plus the rock's timer.
            int after = keeper.WorkedCount;                         // the two pits and the rock's timer
            if (after != 3) return Say($"    {after} spots worked, not the two pits and a rock");
            // Only the pit at (5, 6) lies in x 0..31 and z 0..31. The pit at x 100 is kept, and so
            // is the rock's timer, since that is not a pit, so the count falls by exactly one.
            keeper.ForgetWorkedPitsIn(0, 0, 31, 31);                // the column of chunk (0,0)
            if (keeper.IsWorked(aPit) || !keeper.IsWorked(new System.Numerics.Vector3(100.5f, 70f, 6.5f))
                || keeper.WorkedCount != after - 1)
                return Say("    ForgetWorkedPitsIn took the wrong things");
            // False clears a single pit, which is how the server reports a pit that has come back.
            keeper.SetWorkedFromServer(100, 70, 6, false);          // the server reported that one back
            return !keeper.IsWorked(new System.Numerics.Vector3(100.5f, 70f, 6.5f))
                ? true : Say("    a pit told back stayed worked out");
        }) +
        Check("the story hears a stalk pulled online as at home: NoteHarvested raises Harvested with " +
              "the kind and the count", () =>
        {
            var keeper = new ResourceKeeper(new Rocks());
            (ResourceKind, int)? heard = null;
            keeper.Harvested += (kind, count) => heard = (kind, count);
            // NoteHarvested must raise Harvested with exactly the kind and count it was given.
            keeper.NoteHarvested(ResourceKind.Flax, 3);
            return heard is (ResourceKind.Flax, 3) ? true : Say("    Harvested did not hear it");
        }) +
        Check("the sounds and the clouds are one table: a rock rings, timber is picked up, a plant " +
              "rustles - and the puff grows with the blocks, up to two", () =>
        {
            // SoundOf has overloads for block types and resource kinds that must agree: stone
            // rings, timber is a pickup, flax is soft. PuffSize must grow with the block count and
            // level off at 2.
            return ResourceKeeper.SoundOf(BlockType.Granite) == "forge_hammer" &&
                   ResourceKeeper.SoundOf(BlockType.Sandstone) == "forge_hammer" &&
                   ResourceKeeper.SoundOf(BlockType.PineWood) == "pickup" &&
                   ResourceKeeper.SoundOf(ResourceKind.Flax) == "step_soft" &&
                   ResourceKeeper.SoundOf(ResourceKind.Wood) == "pickup" &&
                   ResourceKeeper.SoundOf(ResourceKind.Iron) == "forge_hammer" &&
                   ResourceKeeper.PuffSize(1) < ResourceKeeper.PuffSize(5) &&
                   ResourceKeeper.PuffSize(100) == 2f &&
                   ResourceKeeper.PitPuffSize(ResourceKind.Flax) == 0.9f &&
                   ResourceKeeper.PitPuffSize(ResourceKind.Copper) == 1.6f
                ? true : Say("    a sound or a size moved");
        });

    // ---- the client's part

    private static int ClientChecks() =>
        Check("what the server tells is written into the world as the server wrote it - the same cells, " +
              "the same blocks - and told twice is no harm; and a game keeps no record of it (a save " +
              "online carries no block at all)", () =>
        {
            // The count check below shows what a repeat does: applying the column twice must still
            // leave exactly three overrides, because they are keyed by cell, and a second telling
            // overwrites the same cells.
            using var world = new VoxelWorld(null, 6);                 // chunks that never load (unit mode)
            var batch = new EditBatch
            {
                IsColumn = true, Cx = 3, Cz = -2,
                Edits = new List<BlockEdit>
                {
                    new(97, 60, -60, BlockType.Air),                   // a pack taken
                    new(98, 60, -60, BlockType.OreSpent),              // a rock worked out
                },
            };
            // Passing null for the keeper applies only the cells; there is nothing here to draw
            // pits into.
            OnlineEdits.Apply(world, null, batch, null);
            OnlineEdits.Apply(world, null, batch, null);               // told again (a resend): no harm
            OnlineEdits.Apply(world, null, new EditBatch
            {
                Edits = new List<BlockEdit> { new(-5, 10, 5, BlockType.Door) },    // a live cell, no chunk
            }, null);

            bool written = world.Overrides.Count == 3 &&
                           world.Overrides.TryGet(97, 60, -60, out var a) && a == BlockType.Air &&
                           world.Overrides.TryGet(98, 60, -60, out var b) && b == BlockType.OreSpent &&
                           world.Overrides.TryGet(-5, 10, 5, out var c) && c == BlockType.Door;
            // And an online save records none of them; offline all three are kept.
            bool notSaved = !OnlineEdits.Saved(true, world.Overrides.All).Any() &&
                            OnlineEdits.Saved(false, world.Overrides.All).Count() == 3;
            // The world never reports what came IN to the simulation: a report would be pushed back
            // to the server for edits it just said.
            bool notReported = world.OnBlockSet is null;
            return written && notSaved && notReported ? true
                : Say($"    written {written}, unsaved {notSaved}");
        }) +
        Check("the server's world has a sink and a client's does not: SetBlock and SetBlocks tell it " +
              "(OnBlockSet) and ForgetOverride does not - a weather heal is no edit", () =>
        {
            using var world = new VoxelWorld(null, 6);
            var told = new List<(int, int, int, BlockType)>();
            world.OnBlockSet = (x, y, z, b) => told.Add((x, y, z, b));
            // SetBlock and SetBlocks each report every cell to the sink, in order.
            world.SetBlock(1, 2, 3, BlockType.Stone);
            world.SetBlocks(new[] { (4, 5, 6, BlockType.Air), (7, 8, 9, BlockType.Glass) });
            // ForgetOverride must not report anything, and the cell at y -1, below the world, must
            // not reach the sink either. That leaves exactly the three cells listed.
            world.ForgetOverride(1, 2, 3);                             // unit mode: no chunk to re-mesh
            world.SetBlock(1, -1, 3, BlockType.Stone);                 // below the world: no sink
            return told.SequenceEqual(new[] { (1, 2, 3, BlockType.Stone),
                    (4, 5, 6, BlockType.Air), (7, 8, 9, BlockType.Glass) })
                ? true : Say($"    the sink was told {told.Count} things");
        }) +
        Check("pits told with a column: worked pits are drawn worked out, and a column told again " +
              "(ReplacesPits) leaves exactly the pits it names; a continuation of a column (no " +
              "flag) adds without forgetting", () =>
        {
            using var world = new VoxelWorld(null, 6);
            var keeper = new ResourceKeeper(world);
            // A live batch has no column, so all three pits are simply added.
            Apply(new EditBatch { Pits = new() { new(1, 70, 1, true), new(2, 70, 2, true), new(40, 70, 40, true) } });
            if (!keeper.IsWorked(closeTo(1, 1)) || !keeper.IsWorked(closeTo(2, 2)) || !keeper.IsWorked(closeTo(40, 40)))
                return Say("    live pits were not drawn worked out");

            // Column (0, 0) covers x and z 0..31. With ReplacesPits it leaves only (1, 1) there,
            // so (2, 2) comes back. The pit at (40, 40) lies outside the column and stays.
            Apply(new EditBatch { IsColumn = true, Cx = 0, Cz = 0, ReplacesPits = true,
                Pits = new List<PitState> { new PitState(1, 70, 1, true) } });  // the other one came back
            if (!keeper.IsWorked(closeTo(1, 1)) || keeper.IsWorked(closeTo(2, 2)) || !keeper.IsWorked(closeTo(40, 40)))
                return Say("    the column did not put the pits right");

            // Without the flag the batch only adds (3, 3); (1, 1) and (40, 40) must both remain.
            Apply(new EditBatch { IsColumn = true, Cx = 0, Cz = 0, ReplacesPits = false,
                Pits = new List<PitState> { new PitState(3, 70, 3, true) } });  // a sweep: added, nothing gone
            return keeper.IsWorked(closeTo(1, 1)) && keeper.IsWorked(closeTo(3, 3)) && keeper.IsWorked(closeTo(40, 40))
                ? true : Say("    a continuation forgot a pit");

            // The local functions sit after the return; C# allows this, and the lambda still calls
            // them.
            Vector3 closeTo(int x, int z) => new(x + 0.5f, 70f, z + 0.5f);
            void Apply(EditBatch batch) => OnlineEdits.Apply(world, keeper, batch, null);
        }) +
        Check("the session keeps what the server says, in order, and sends one press of each kind at a " +
              "time: a second is held until the answer comes (or three seconds pass), and none is sent " +
              "faster than a fifth of a second", () =>
        {
            var edits = new RemoteEdits();
            // TryBegin takes a request kind and a time in seconds. Each kind keeps its own
            // in-flight press, so a gather goes out at 10 even while the door press waits.
            if (!edits.TryBegin(EditRequest.Door, 10)) return Say("    the first door press was held");
            if (edits.TryBegin(EditRequest.Door, 10.5)) return Say("    a second door press went while the first was unanswered");
            if (!edits.TryBegin(EditRequest.Gather, 10)) return Say("    a gather press was held for a door's");
            if (!edits.InFlight(EditRequest.Door, 10.5)) return Say("    the door press is not in flight");

            // The answer frees the door kind; the least gap still holds before another press, and an
            // answer that never comes is three seconds' silence.
            var w = new NetDataWriter();
            new EditResult { Request = EditRequest.Door, Outcome = EditOutcome.Done, Open = true, Line = "" }.Write(w);
            // Receiving the door's result is what clears the door kind's in-flight state.
            edits.Receive(Msg.DoorResult, Read(w));
            if (edits.InFlight(EditRequest.Door, 10.1)) return Say("    the answer did not free the door press");
            // The last door press went out at 10. At 10.1 only a tenth of a second has passed,
            // under the fifth-second gap, so it is held; at 10.3 it may go.
            if (edits.TryBegin(EditRequest.Door, 10.1)) return Say("    a press went within a tenth of a second of the last");
            if (!edits.TryBegin(EditRequest.Door, 10.3)) return Say("    a press was held after the least gap");

            // The press at 10.3 stays unanswered. At 12, 1.7 s later, it is still held; at 13.4,
            // 3.1 s later, the silence has run past three seconds and a resend goes.
            if (edits.TryBegin(EditRequest.Door, 12) || !edits.TryBegin(EditRequest.Door, 13.4))
                return Say("    the resend after three seconds is wrong");

            // The results a game has not taken come out in order, once.
            if (!edits.TakeResult(out var result) || result.Request != EditRequest.Door || !result.Open ||
                edits.TakeResult(out _)) return Say("    the answer was not kept once");

            // The batches come out in the order they were heard.
            for (int i = 0; i < 3; i++)
            {
                w.Reset();
                new EditBatch { IsColumn = true, Cx = i, Cz = 0, ReplacesPits = true,
                    Edits = new List<BlockEdit> { new BlockEdit(i * 32, 1, 0, BlockType.Stone) } }.Write(w);
                edits.Receive(Msg.ColumnEdits, Read(w));
            }
            w.Reset();
            new EditBatch { Edits = new List<BlockEdit> { new BlockEdit(0, 0, 0, BlockType.Air), new BlockEdit(1, 0, 0, BlockType.Air) } }.Write(w);
            edits.Receive(Msg.LiveEdits, Read(w));
            // Three one-edit columns plus one two-edit live batch make 5 edits heard and 5
            // pending.
            if (edits.ColumnsHeard != 3 || edits.LiveHeard != 1 || edits.EditsHeard != 5 || edits.Pending != 5)
                return Say($"    counts {edits.ColumnsHeard}/{edits.LiveHeard}/{edits.EditsHeard}/{edits.Pending}");
            // Batches come out first in, first out. Taking the first two columns, one edit each,
            // leaves 3 pending.
            return edits.TakeBatch(out var first) && first.Cx == 0 &&
                   edits.TakeBatch(out var second) && second.Cx == 1 && edits.Pending == 3
                ? true : Say("    the batches came out of order");
        }) +
        Check("a game that never takes what the server says does not grow without end: past the bound " +
              "the oldest edits are let go (and counted), the newest kept", () =>
        {
            var edits = new RemoteEdits();
            var w = new NetDataWriter();
            var big = new EditBatch { Edits = Enumerable.Range(0, 4000).Select(i => new BlockEdit(i, 1, 1, BlockType.Stone)).ToList() };
            // 415 batches of 4000 is 1,660,000 edits against a bound of 1,500,000, which is 375
            // batches. At least 40 batches, or 160,000 edits, must be dropped, and what remains
            // must sit within one batch of the bound.
            for (int i = 0; i < 415; i++)                        // past the 1.5M bound
            {
                w.Reset();
                big.Write(w);
                edits.Receive(Msg.LiveEdits, Read(w));
            }
            return edits.Pending <= 1_500_000 && edits.Dropped >= (415 - 375) * 4000L &&
                   edits.Pending > 1_500_000 - 4000
                ? true : Say($"    pending {edits.Pending}, dropped {edits.Dropped}");
        }) +
        Check("a message cannot make the client change a thing: every edits message read into a " +
              "session only queues - the session holds no world, and a request sent is not a change", () =>
        {
            var players = new RemotePlayers();
            // The sign-in values only let the session be built. JoinForChecks puts it in a state
            // that accepts messages without a real connection.
            var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), players, null);
            session.JoinForChecks();
            Receive(w =>
            {
                new EditBatch { IsColumn = true, Cx = 1, Cz = 1, ReplacesPits = true,
                    Edits = new List<BlockEdit> { new BlockEdit(40, 40, 40, BlockType.Air) } }.Write(w);
            });
            Receive(w =>
            {
                new EditBatch { Edits = new List<BlockEdit> { new BlockEdit(41, 40, 40, BlockType.Air) } }.Write(w);
            });
            Receive(w =>
            {
                new EditResult { Request = EditRequest.Unstuck, Outcome = EditOutcome.Done, Seconds = 10, Line = "" }.Write(w);
            });
            // Pending counts batch edits only: one column cell plus one live cell make 2. The
            // unstuck result is counted separately under ResultsHeard.
            bool heard = session.Edits.ColumnsHeard == 1 && session.Edits.LiveHeard == 1 &&
                         session.Edits.ResultsHeard == 1 && session.Edits.Pending == 2;

            // Sends go out once: with no answer under test, a second press of the same kind is refused.
            bool pressed = session.SendUseDoor(1, 2, 3) && !session.SendUseDoor(1, 2, 3) &&
                           session.SendGather(GatherKind.Block, 1, 2, 3) &&
                           session.SendUnstuck() && !session.SendUnstuck();
            return heard && pressed ? true : Say($"    heard {heard}, pressed {pressed}");

            void Receive(Action<NetDataWriter> write)
            {
                var w = new NetDataWriter();
                write(w);
                // The reader starts at the id byte, unlike the Read helper, because the session
                // reads the id itself to route the message.
                session.ReceiveForChecks(new NetDataReader(w));
            }
        });

    // ---- the wiring (greps of the game's source)

    /// <summary>The game's source folder: up from the binary to the solution, then src/Belnozo.</summary>
    private static string SourceRoot()
    {
        // The binary's folder is walked upward until one holds Belnozo.slnx. If none does, the
        // path falls back to src/Belnozo under the current directory.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>A source file's text, with its line ends made plain.</summary>
    private static string Source(string relative) =>
        File.ReadAllText(Path.Combine(SourceRoot(), relative)).Replace("\r\n", "\n");

    /// <summary>Text between a method's signature and its matching closing brace (strings have no braces).</summary>
    private static string Body(string text, string signature)
    {
        // A missing signature returns an empty string, which callers read as the method being
        // gone.
        int start = text.IndexOf(signature, StringComparison.Ordinal);
        if (start < 0) return "";
        int open = text.IndexOf('{', start);
        int depth = 0;
        // Braces are counted from the first `{` after the signature, and the text is cut at the
        // brace that brings the depth back to zero. If the braces never balance, the rest of the
        // file is returned.
        for (int i = open; i < text.Length; i++)
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0) return text[start..(i + 1)];
        return text[start..];
    }

    /// <summary>The text with its comment lines taken out: the prose above a request may say what the
    /// server's ledger does, but a game that NAMES what it wants from the ledger calls it and a call
    /// is code, never a comment.</summary>
    private static string Code(string text) => string.Join("\n",
        text.Split('\n').Where(l => !l.TrimStart().StartsWith("//") && !l.TrimStart().StartsWith("///")));

    private static int WiringChecks() =>
        Check("a request is never applied locally: online, E at a door returns BEFORE the toggle (it " +
              "sends UseDoor and nothing here changes), and the four presses of the online game (door, " +
              "rock, flax, pit, UNSTUCK) hold no call that writes a block, works a node, moves the body " +
              "or hands over a thing", () =>
        {
            string game = Source("Core/Game.cs");
            string doors = Source("Core/GameOnlineEdits.cs");
            string toggle = Body(game, "private void ToggleSightedDoor()");
            // All three snippets must exist, and in the text the online return must come before
            // both the sound and the toggle.
            int online = toggle.IndexOf("if (Online) { OnlineDoorPress(door); return; }", StringComparison.Ordinal);
            int flipped = toggle.IndexOf("Doors.Toggle(_world, door);", StringComparison.Ordinal);
            int sound = toggle.IndexOf("Audio.Sfx.PlayVariedAt(door.IsOpen", StringComparison.Ordinal);
            if (online < 0 || flipped < 0 || sound < 0 || online >= sound || online >= flipped)
                return Say("    ToggleSightedDoor does not return online before it plays the sound and toggles");
            if (toggle.Contains("_world.SetBlock", StringComparison.Ordinal))
                return Say("    ToggleSightedDoor writes a block of its own");
            // For each of the five online press methods, the body with its comment lines removed
            // must contain none of the calls that change the world, the body or the inventory.
            foreach (string name in new[] { "private void OnlineDoorPress(", "private bool OnlineGatherPress(",
                         "private bool OnlineFlaxPress(", "private bool OnlinePitPress(", "private void OnlineUnstick(" })
            {
                string body = Code(Body(doors, name));
                if (body.Length == 0) return Say($"    {name} is gone");
                foreach (string forbidden in new[] { "SetBlock", "GatherAt", ".Gather(", ".Pull(", "WorkPit",
                             "TeleportTo", "Toggle(", "GiveMaterial", "GiveOrDrop", ".Position =", "Interact(" })
                    if (body.Contains(forbidden, StringComparison.Ordinal))
                        return Say($"    {name} calls {forbidden}");
            }
            // Apply writes through its parameter, `world.SetBlocks`, while the rest of the file
            // must never touch `_world.Set`. That is why both patterns can hold at once.
            return Regex.IsMatch(Code(Body(doors, "public static void Apply(")), "world\\.SetBlocks\\(") &&
                   !Regex.IsMatch(Code(doors), "_world\\.Set") ? true
                : Say("    GameOnlineEdits writes the world outside Apply");
        }) +
        Check("the E chain online: a rock under the crosshair, a stalk of flax and a camp's pit are " +
              "named to the server, not worked (the offline calls are the other arm of one expression), " +
              "and the chest keeps its place before the pit", () =>
        {
            string game = Source("Core/Game.cs");
            string pois = Source("Core/GameOnlinePois.cs");
            // These are exact text matches, so even a reformatting of the pinned lines fails this
            // check.
            return game.Contains("else if (Online ? OnlineGatherPress() : _resources.Gather(_player, DoorEye, _camera.Forward)) { }", StringComparison.Ordinal) &&
                   game.Contains("else if (Online ? OnlineFlaxPress() : _wildFlax.Interact(_player)) { }", StringComparison.Ordinal) &&
                   game.Contains("else if (!Online && _pois.Interact(_player)) { }", StringComparison.Ordinal) &&
                   game.Contains("else if (Online && OnlinePoiPress()) { }", StringComparison.Ordinal) &&
                   pois.Contains("if (_pois.ChestToOpen(_player) is not { } found) return OnlinePitPress(session);", StringComparison.Ordinal)
                ? true : Say("    the E chain is not as pinned");
        }) +
        Check("UNSTUCK online asks the server (the cooldown and the search are its), and the pause row " +
              "is offered online: no NOT YET ONLINE, and the game's own single-player guard is still the " +
              "second line", () =>
        {
            string game = Source("Core/Game.cs");
            string pause = Source("Core/PauseMenu.cs");
            string online = Source("Core/GameOnlineSession.cs");
            string ask = Body(game, "private void Unstick()");
            // The online branch must come first in Unstick, with the local search for a spot after
            // it.
            int request = ask.IndexOf("if (Online) { OnlineUnstick(); return; }", StringComparison.Ordinal);
            int own = ask.IndexOf("Unstuck.SpotFor(_world, _player.Position", StringComparison.Ordinal);
            return request >= 0 && own > request &&
                   !pause.Contains("NOT YET ONLINE", StringComparison.Ordinal) &&
                   pause.Contains("enabled: !StoryHolds && !waiting);", StringComparison.Ordinal) &&
                   online.Contains("TickOnlineEdits(session);", StringComparison.Ordinal)
                ? true : Say($"    UNSTUCK online is not wired as pinned (asks {request >= 0}, own search second {own > request}, row {!pause.Contains("NOT YET ONLINE", StringComparison.Ordinal)})");
        }) +
        Check("a save online carries no block: CaptureCurrentGame reads the overrides through " +
              "OnlineEdits.Saved(Online, ...)", () =>
        {
            string capture = Body(Source("Core/Game.cs"), "private SaveData CaptureCurrentGame(");
            // The wrapped call reads ", _world.Overrides.All)", which does not contain
            // "(_world.Overrides.All)". Any direct use of the overrides, passed as the first
            // argument, therefore fails.
            return capture.Contains("OnlineEdits.Saved(Online, _world.Overrides.All)", StringComparison.Ordinal) &&
                   !capture.Contains("(_world.Overrides.All)", StringComparison.Ordinal)
                ? true : Say("    the save reads the overrides outright");
        }) +
        Check("the world's sink is told by SetBlock and SetBlocks and by nothing else, and the session " +
              "routes the package's ids", () =>
        {
            string world = Source("World/VoxelWorld.cs");
            string session = Source("Online/OnlineSession.cs");
            // Exactly two invocations of the sink may appear in VoxelWorld, and none inside
            // ForgetOverride. The session must route the package's ids to Edits.Receive.
            return Regex.Matches(world, "OnBlockSet\\?\\.Invoke\\(wx, wy, wz, block\\);").Count == 2 &&
                   !Body(world, "public void ForgetOverride(").Contains("OnBlockSet", StringComparison.Ordinal) &&
                   session.Contains("else if (RemoteEdits.Handles(msg)) Edits.Receive(msg, r);", StringComparison.Ordinal)
                ? true : Say("    the sink or the routing moved");
        });
}
