using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

// Townspeople at doors, in one world: the walker, the room with its door in the wall, and the
// desk's local port over the world's own ledger. The shared world's checks
// (`OnlineNpcDoorsSelfTest`) take the same walker, room and generated world and put a link between
// two of them.
public static partial class NpcDoorsSelfTest
{
    const float Dt = 1f / 60f;

    public static int Run()
    {
        var failures = 0;
        // Each check adds 1 on failure, so the returned number is the count of failed checks.
        failures += Check("a townsperson at a shut door opens it, goes through, and it is shut behind them - never walked through " +
                          "while shut, never shut on them", OneWalker);
        failures += Check("the next in line is held for: two townspeople through one opening and one closing", TwoThroughOneOpening);
        failures += Check("a player in the doorway keeps the door from being opened onto them: the townsperson waits a step short, " +
                          "and a wait that never ends is given up", APlayerInTheWay);
        System.Console.WriteLine(failures == 0 ? "All NPC door checks passed." : $"{failures} NPC door check(s) FAILED.");
        return failures;
    }

    static int Check(string what, System.Func<bool> check)
    {
        bool ok;
        // A check that throws counts as failed, and its exception and stack are printed.
        try { ok = check(); }
        catch (System.Exception exception)
        { System.Console.WriteLine($"    threw {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}"); ok = false; }
        System.Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>Prints why a check failed, and reads false.</summary>
    public static bool Fail(string why)
    {
        System.Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>A spot on the walk line west of the room's wall, <paramref name="x"/> along it.</summary>
    public static Vector3 Left(float x) => new(x, 1, 11.5f);

    /// <summary>A spot on the walk line east of the room's wall, <paramref name="x"/> along it.</summary>
    public static Vector3 Right(float x) => new(x, 1, 11.5f);

    // ----- The checks ----------------------------------------------------------------------------

    static bool OneWalker()
    {
        var rig = new Local();
        var walker = rig.Add(Left(6.5f), Right(18.5f));
        rig.Run(30, () => walker.Arrived && rig.Room.IsShut && rig.Ledger.Closed > 0);
        System.Console.WriteLine($"    arrived {walker.Arrived}; the ledger opened {rig.Ledger.Opened} and shut {rig.Ledger.Closed}; " +
                                 $"waited at most {rig.LongestWait:0.00} s");
        if (!walker.Arrived) return Fail("the walker did not get through");
        if (rig.Ledger.Opened != 1 || rig.Ledger.Closed != 1 || !rig.Room.IsShut)
            return Fail("one passage is not one opening and one shutting");
        return rig.Violations.Count == 0 || Fail(string.Join("; ", rig.Violations.Take(3)));
    }

    static bool TwoThroughOneOpening()
    {
        var rig = new Local();
        var one = rig.Add(Left(6.5f), Right(18.5f));
        var two = rig.Add(Left(2.5f), Right(18.5f));
        rig.Run(40, () => one.Arrived && two.Arrived && rig.Room.IsShut && rig.Ledger.Closed > 0);
        if (!one.Arrived || !two.Arrived) return Fail("not both got through");
        if (rig.Ledger.Opened != 1 || rig.Ledger.Closed != 1)
            return Fail($"two walkers one behind the other cost {rig.Ledger.Opened} openings and {rig.Ledger.Closed} shuttings");
        return rig.Violations.Count == 0 || Fail(string.Join("; ", rig.Violations.Take(3)));
    }

    static bool APlayerInTheWay()
    {
        var rig = new Local();
        var walker = rig.Add(Left(6.5f), Right(18.5f));
        rig.Players.Add(new DoorBody(new Vector3(11.1f, 1, 11.5f), Player.Width, Player.Height));
        rig.Run(15, () => NpcDoorManners.WaitedTooLong(walker.Pass));
        if (rig.Ledger.Opened != 0 || !rig.Room.IsShut) return Fail("the door was opened onto a player standing at it");
        if (walker.Arrived || walker.Person.Feet.X > 11.3f) return Fail("the walker was not held at the door");
        if (!NpcDoorManners.WaitedTooLong(walker.Pass)) return Fail("a wait at a door that never opens was not given up");
        return rig.Violations.Count == 0 || Fail(string.Join("; ", rig.Violations.Take(3)));
    }

    // ----- The fixtures ---------------------------------------------------------------------------

    /// <summary>A world that counts the voxels it wrote of its own doing, apart from the ones delivered to it.</summary>
    public interface ICountedWorld : IVoxelEditor
    {
        /// <summary>While set, a write is a delivery, not the world's own.</summary>
        bool Delivering { get; set; }

        /// <summary>Voxels written while not delivering.</summary>
        int OwnWrites { get; }
    }

    /// <summary>
    /// A floor at y 0, a wall along x = 12 standing six high, and in it a door three wide and four
    /// high (z 10 to 12, y 1 to 4) made of the block it is given: a Door block is a shut door, Air
    /// an open one.
    /// </summary>
    public sealed class Room : ICountedWorld
    {
        const int WallX = 12;
        readonly Dictionary<(int, int, int), BlockType> _cells = [];

        public Room(BlockType door)
        {
            var cells = new List<(int X, int Y, int Z)>();
            for (var y = 1; y <= 4; y++)
                for (var z = 10; z <= 12; z++)
                {
                    cells.Add((WallX, y, z));
                    _cells[(WallX, y, z)] = door;
                }
            Cells = cells;
        }

        /// <summary>The door's voxels.</summary>
        public IReadOnlyList<(int X, int Y, int Z)> Cells { get; }

        public bool Delivering { get; set; }
        public int OwnWrites { get; private set; }

        public bool IsShut => Cells.All(c => GetBlock(c.X, c.Y, c.Z) == BlockType.Door);
        public bool IsOpen => Cells.All(c => GetBlock(c.X, c.Y, c.Z) == BlockType.Air);

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (_cells.TryGetValue((wx, wy, wz), out var block)) return block;
            if (wy <= 0) return BlockType.Stone;
            return wx == WallX && wy <= 6 ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;

        public void SetBlock(int wx, int wy, int wz, BlockType block)
        {
            _cells[(wx, wy, wz)] = block;
            if (!Delivering) OwnWrites++;
        }
    }

    /// <summary>The generator's world with edits over it, counting the ones it made itself.</summary>
    public sealed class EditableGenerated(TerrainGenerator generator) : ICountedWorld
    {
        readonly BystanderSelfTest.Generated _ground = new(generator);
        readonly Dictionary<(int, int, int), BlockType> _edits = [];

        public bool Delivering { get; set; }
        public int OwnWrites { get; private set; }

        public BlockType GetBlock(int wx, int wy, int wz) =>
            _edits.TryGetValue((wx, wy, wz), out var block) ? block : _ground.GetBlock(wx, wy, wz);

        public bool IsLoaded(int wx, int wy, int wz) => true;

        public void SetBlock(int wx, int wy, int wz, BlockType block)
        {
            _edits[(wx, wy, wz)] = block;
            if (!Delivering) OwnWrites++;
        }
    }

    /// <summary>A townsperson and where they are going, with their passage through doors on the way.</summary>
    public sealed class Walker(Villager person, Vector3 to)
    {
        public Villager Person { get; } = person;
        public Vector3 To { get; } = to;
        public Passage Pass { get; } = new();
        public bool Arrived { get; set; }
    }

    /// <summary>The room with the desk's local port over its own ledger, and the walkers in it.</summary>
    sealed class Local
    {
        const int WallX = 12;
        static readonly Vector3 Far3 = new(1e6f, 0, 1e6f);
        public readonly Room Room = new(BlockType.Door);
        public readonly NpcDoorDesk Desk = new();
        public readonly NpcDoorLedger Ledger;
        public readonly NpcDoorManners Manners;
        public readonly List<Walker> Walkers = [];
        public readonly List<DoorBody> Players = [];
        public readonly List<string> Violations = [];
        public double LongestWait;
        int _next;

        public Local()
        {
            Ledger = new NpcDoorLedger(Room, leaf =>
            {
                // Only a door being shut can close on a body.
                if (leaf.IsOpen)
                    foreach (var body in Bodies())
                        if (Doors.ShutsOnBody(leaf, body.Feet, body.Width, body.Height))
                            Violations.Add($"t={Desk.Now:0.00}: the door was shut on a body at {body.Feet:0.0}");
                Doors.Toggle(Room, leaf);
            }, Bodies);
            Desk.Use(new LocalDoorPort(Ledger, Desk));
            Manners = new NpcDoorManners(Desk);
        }

        IEnumerable<DoorBody> Bodies() =>
            Players.Concat(Walkers.Select(w => new DoorBody(w.Person.Feet, Villager.Width, Villager.Height, w.Person)));

        public Walker Add(Vector3 from, Vector3 to)
        {
            var walker = new Walker(Bystanders.Person(new Belnozo.World.Features.SettlementSite(0, 0, 1, 100, "Testholm", Biome.Plains,
                float.PositiveInfinity), _next++, Bystanders.Shipped, from), to);
            Walkers.Add(walker);
            return walker;
        }

        public void Step()
        {
            var before = Walkers.Select(w => w.Person.Feet).ToList();
            var doorWasShut = Room.IsShut;
            Desk.Advance(Dt);
            foreach (var walker in Walkers)
            {
                var person = walker.Person;
                if (walker.Arrived) { person.Update(Dt, Room, Far3); continue; }
                if (Manners.MayGo(walker.Pass, person, Room, new SingleItemList<Vector3>(walker.To), Dt))
                {
                    person.WalkToward(Room, walker.To, TownLife.Stroll, Dt);
                    var gap = walker.To - person.Feet;
                    if (gap.X * gap.X + gap.Z * gap.Z < 0.35f * 0.35f)
                    {
                        walker.Arrived = true;
                        person.Halt();
                        Manners.Done(walker.Pass);
                    }
                }
                else
                {
                    person.Halt();
                    person.Update(Dt, Room, Far3);
                }
                LongestWait = System.Math.Max(LongestWait, walker.Pass.Waited);
            }
            var doorIsShut = Room.IsShut;
            for (var i = 0; i < Walkers.Count; i++)
            {
                var feet = Walkers[i].Person.Feet;
                if (doorIsShut && Doors.BodyIn(new DoorLeaf(Room.Cells, true, null), feet, Villager.Width, Villager.Height))
                    Violations.Add($"t={Desk.Now:0.00}: walker {i} is inside a SHUT door at {feet:0.00}");
                // A crossing of the wall's plane (x = 12.5) in the doorway while the door stood
                // shut before and after the step is a walk through it.
                if ((before[i].X - WallX - 0.5f) * (feet.X - WallX - 0.5f) < 0 && feet.Z > 10 && feet.Z < 13 &&
                    doorWasShut && doorIsShut)
                    Violations.Add($"t={Desk.Now:0.00}: walker {i} went through a SHUT door");
            }
        }

        public void Run(double seconds, System.Func<bool> until)
        {
            var end = Desk.Now + seconds;
            while (Desk.Now < end)
            {
                Step();
                if (until()) return;
            }
        }
    }
}
