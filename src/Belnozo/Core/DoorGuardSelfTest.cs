using System.Numerics;

using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The guard on the toggle that every other door press goes through: a press
/// at an OPEN door by a person standing in its opening is refused, so the door
/// is never shut on the body. An open door pressed from one step back, or a
/// shut door pressed from outside, toggles as it should.
/// </summary>
public static class DoorGuardSelfTest
{
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Each check returns 0 or 1, so the sum is the count of failures and 0 means all passed.
    /// </summary>
    public static int Run() =>
        Check("a door is never shut on the person shutting it: in the opening of an open door, E is refused and the door stays open - a hair of the body in it is in it; a step back, E shuts it, all six voxels; a shut door has no one in it to refuse", Standing) +
        Check("the rule on its own (Doors.ShutsOnBody): only an OPEN leaf with a body in its opening; not a shut one with the body there, not an open one with the body beside it, above it or along the wall", Rule) +
        Check("the game's press asks first, in every mode: ToggleSightedDoor refuses on Doors.ShutsOnBody(the captain's own place) before the scene's door, the online press and the toggle - not the old guard that read the leaf's state the wrong way about", Source);

    private static bool Standing()
    {
        Wall wall = new();
        float half = Player.Width / 2f;
        // x 8.5 is a step back from the door plane at x 10, so the body stays clear of the leaf.
        Vector3 outside = new(8.5f, 1f, 6f);             // a step back from the door
        Vector3 inOpening = new(10f + 0.5f, 1f, 6f);     // in the door's opening
        // With the feet at 10 - half + 0.1, the body's edge reaches 0.1 past x 10, into the door's
        // cells.
        Vector3 brushing = new(10f - half + 0.1f, 1f, 6f);
        // The mirror of brushing: the edge stops 0.1 short of x 10, just clear of the door.
        Vector3 justClear = new(10f - half - 0.1f, 1f, 6f);

        // A shut door pressed from one step back opens - the press the rest
        // relies on.
        if (Press(wall, outside) != Pressed.Done || !wall.All(BlockType.Air)) return Say("    E at a shut door from outside did not open it");
        // That SAME open door, pressed from the body's place in its opening,
        // does nothing - the press is taken, and the door is not shut on the one
        // pressing; a hair of the body in the door's cells refuses as well; a step
        // back, E shuts it, all six voxels.
        Pressed pressed = Press(wall, inOpening);
        if (pressed != Pressed.Refused) return Say($"    E in the opening of an open door was {pressed}: the door was shut on the person pressing");
        if (!wall.All(BlockType.Air)) return Say("    E in the opening of an open door changed the door all the same");
        if (Press(wall, brushing) != Pressed.Refused || !wall.All(BlockType.Air)) return Say("    E with a hair of the body in the door's cells shut it");
        // Order matters: every earlier press must leave the door open, so this is the first press
        // that may shut it.
        if (Press(wall, justClear) != Pressed.Done || !wall.All(BlockType.Door)) return Say("    E with the body just clear of the door did not shut it");
        if (Press(wall, outside) != Pressed.Done || !wall.All(BlockType.Air)) return Say("    E at the shut door did not open it again");
        // The final open-then-shut pair proves a refused press leaves the toggle working both
        // ways.
        return Press(wall, outside) == Pressed.Done && wall.All(BlockType.Door) || Say("    E at the open door from a step back did not shut it");
    }

    private static bool Rule()
    {
        // A leaf shaped like the test's door, open and shut; the rule is asked of
        // the leaf itself.
        DoorLeaf doorOpen = new(Wall.Leaf.Select(c => (c.Item1, c.Item2, c.Item3)).ToList(), true, null);
        // The shut leaf shares the open leaf's voxels, so the only difference the rule sees is
        // IsOpen.
        DoorLeaf doorShut = new(doorOpen.Voxels, false, null);
        float width = Player.Width;
        float height = Player.Height;
        // Inside the opening of the leaf at (10, 1..3, 5..6).
        Vector3 inOpening = new(10.5f, 1f, 6f);

        if (!Doors.ShutsOnBody(doorOpen, inOpening, width, height)) return Say("    an open leaf with the body in its opening does not shut on it");
        if (Doors.ShutsOnBody(doorShut, inOpening, width, height)) return Say("    a shut leaf is said to shut on a body (it is opened by the press, not shut)");
        if (Doors.ShutsOnBody(doorOpen, new Vector3(8.5f, 1f, 6f), width, height)) return Say("    an open leaf is said to shut on a body that stands a step back from it");
        // z 3 lies beside the leaf's z 5..6 along the wall, outside the opening.
        if (Doors.ShutsOnBody(doorOpen, new Vector3(10.5f, 1f, 3f), width, height)) return Say("    an open leaf is said to shut on a body that stands along the wall from it");
        // Feet at y 4 are above the leaf's top voxel at y 3.
        return !Doors.ShutsOnBody(doorOpen, new Vector3(10.5f, 4f, 6f), width, height) || Say("    an open leaf is said to shut on a body standing above it");
    }

    /// <summary>The game's own press, read from its source: the guard must come
    /// before the scene's door, the online press and the toggle.</summary>
    private static bool Source()
    {
        // Line endings are made \n so the end search below works on files saved with CRLF.
        string source = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
        int at = source.IndexOf("private void ToggleSightedDoor()", StringComparison.Ordinal);
        if (at < 0) return Say("    ToggleSightedDoor was not found");
        // The first "\n    }\n" after the signature is taken as the method's end, which relies on
        // the method being indented four spaces and holding no nested brace at that depth.
        int end = source.IndexOf("\n    }\n", at, StringComparison.Ordinal);
        if (end < 0) return Say("    ToggleSightedDoor's end was not found");
        string body = source[at..end];
        int guard = body.IndexOf("if (Doors.ShutsOnBody(door, _player.Position, Player.Width, Player.Height)) return;", StringComparison.Ordinal);
        int scene = body.IndexOf("if (InStoryPhase)", StringComparison.Ordinal);
        int online = body.IndexOf("if (Online)", StringComparison.Ordinal);
        int toggle = body.IndexOf("Doors.Toggle(_world, door);", StringComparison.Ordinal);
        if (guard < 0) return Say("    the press does not ask Doors.ShutsOnBody of the captain's own place");
        // If any branch is gone, the order test would read a -1 index, so this fails rather than
        // passing a guard that has nothing left to precede.
        if (scene < 0 || online < 0 || toggle < 0) return Say("    the premise of the check is gone: the press has no scene, online or toggle branch to come before");
        if (guard > scene || guard > online || guard > toggle) return Say("    the guard does not come before the scene's door, the online press and the toggle");
        // The text "!door.IsOpen &&" must not appear anywhere in the method body.
        return !body.Contains("!door.IsOpen &&", StringComparison.Ordinal) || Say("    the guard reads the leaf's state the wrong way about again");
    }

    private static string SourceRoot()
    {
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    private static Pressed Press(Wall wall, Vector3 feet)
    {
        // The eye is 1.5 above the feet and looks along +X, toward the door plane at x 10 from the
        // test's positions.
        DoorLeaf? leaf = Doors.Sighted(wall, feet + new Vector3(0, 1.5f, 0), Vector3.UnitX, wall.WasDoor);
        if (leaf is null) return Pressed.NoDoor;
        // The guard is asked before Toggle, as the game's press must; a refused press leaves the
        // door untouched.
        if (Doors.ShutsOnBody(leaf, feet, Player.Width, Player.Height)) return Pressed.Refused;
        Doors.Toggle(wall, leaf);
        return Pressed.Done;
    }

    private enum Pressed { NoDoor, Refused, Done }

    /// <summary>A wall with a door two voxels wide and three high in it, and a
    /// floor beside it - the smallest shape for a door press.</summary>
    private sealed class Wall : IVoxelEditor, IVoxelSource
    {
        /// <summary>
        /// Six voxels: x 10, y 1..3, z 5..6, the same cells the constructor fills with Door.
        /// </summary>
        public static readonly (int X, int Y, int Z)[] Leaf = new[] { 1, 2, 3 }.SelectMany(y => new[] { 5, 6 }.Select(z => (10, y, z))).ToArray();

        private readonly Dictionary<(int X, int Y, int Z), BlockType> _blocks = new();
        private readonly HashSet<(int X, int Y, int Z)> _wasDoor = new();

        public Wall()
        {
            for (int x = 0; x <= 12; x++)
            for (int z = 6; z <= 14; z++) _blocks[(z, 0, x)] = BlockType.Cobble;
            for (int z = 0; z <= 12; z++)
            for (int y = 1; y <= 5; y++) _blocks[(10, y, z)] = z is >= 5 and <= 6 && y <= 3 ? BlockType.Door : BlockType.Plaster;
        }

        public BlockType GetBlock(int wx, int wy, int wz) => _blocks.TryGetValue((wx, wy, wz), out BlockType block) ? block : BlockType.Air;
        /// <summary>
        /// Everything counts as loaded, so no press is turned away for lack of a chunk.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
        public void SetBlock(int wx, int wy, int wz, BlockType block)
        {
            // Cells that were ever Door are remembered so a door opened to Air can still be
            // sighted and shut again.
            if (GetBlock(wx, wy, wz) == BlockType.Door) _wasDoor.Add((wx, wy, wz));
            _blocks[(wx, wy, wz)] = block;
        }

        public bool WasDoor(int wx, int wy, int wz) => _wasDoor.Contains((wx, wy, wz));
        public bool All(BlockType block) => Leaf.All(c => GetBlock(c.X, c.Y, c.Z) == block);
    }
}
