using System.Numerics;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// A plain listing of named checks that prints FAIL and a total. No assertion
/// framework is used.
///
/// The online session tracks what a body's correction WANTED to be. The body
/// only moves where its collision allows, and what it actually did is the only
/// thing that reached the screen. These checks state the rule that follows:
/// - A correction refused by the blocks stays owed, and the body cannot be
///   moved inside blocks.
/// - A refusal that goes on is forced, and a radius limits how far the body may
///   end up from the server's place.
///
/// This file holds the cases themselves. OnlineReconcileSelfTest.Corrected.cs
/// holds the blocked-correction cases of the session.
/// </summary>
public static partial class OnlineReconcileSelfTest
{
    /// <summary>
    /// Written by CorrectedRise and read by the check that calls it right after. It holds how far
    /// the body ended from the server's place in the last run.
    /// </summary>
    private static float lastApart;

    /// <summary>
    /// Runs every check in order and returns how many failed, zero when all pass. A check that
    /// throws counts as one failure and does not stop the rest.
    /// </summary>
    public static int Run()
    {
        string root = SourceRoot();
        int failures = 0;

        // Source files are read as text with CRLF turned into LF. The wiring check can then match
        // multi-line snippets whichever line endings the checkout has.
        string SourceText(params string[] parts) =>
            File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

        failures += Check("the body shifted by something not its own doing (VoxelBody.Shift): the whole move through free air; halted flush against a wall, a ceiling and the floor, sliding along a wall it meets slantwise; a wall one voxel thick not stepped over at eight voxels; velocity and the ground flags untouched", static () =>
        {
            var room = new Room().With(10, 11, 110, 130, 0, 40)   // a wall ahead
                                 .With(0, 40, 114, 115, 0, 40);   // a ceiling over the plot
            var player = new Player { Position = new System.Numerics.Vector3(4, Room.Floor + Skin, 5) };

            // ground speed behind it, on the ground: the state that has to survive
            for (int i = 0; i < 20; i++)
                player.Update(room, 1 / 60f, System.Numerics.Vector3.UnitX);
            // Velocity and the ground flag are kept from before the first shift. Every later shift
            // is compared against them, so a shift that zeroes speed or lifts the body off the
            // ground fails.
            var speed = player.Velocity;
            var onGround = player.OnGround;
            if (speed == System.Numerics.Vector3.Zero || !onGround)
                return Say("    the premise of the check is gone: the body is not moving on the ground");

            // a move through free air lands exactly where it asked
            player.Position = new System.Numerics.Vector3(4, Room.Floor + Skin, 5);
            var lands = player.ShiftBy(room, new System.Numerics.Vector3(-3, 0, 2));
            if (System.Numerics.Vector3.Distance(lands, new System.Numerics.Vector3(-3, 0, 2)) > 0.0001f)
                return Say($"    a move through free air moved {lands}");
            if (player.Velocity != speed || player.OnGround != onGround)
                return Say("    the shift changed the velocity or the ground flag");

            // a move straight at the wall stops flush against it
            player.Position = new System.Numerics.Vector3(4, Room.Floor + Skin, 5);
            player.ShiftBy(room, new System.Numerics.Vector3(20, 0, 0));
            // The wall's first voxel starts at x=10. Half the body width plus the skin is the
            // nearest the body's centre may stand to that face.
            float flush = 10f - Player.Width * 0.5f - Skin;
            if (System.MathF.Abs(player.Position.X - flush) > 0.001f)
                return Say($"    a move at a wall stopped at x {player.Position.X:F3}, not flush at {flush:F3}");
            if (player.CollidesAt(room, player.Position))
                return Say("    the body was left inside the wall");

            // a move at the same wall slantwise slides along it, on its way
            player.Position = new System.Numerics.Vector3(8, Room.Floor + Skin, 5);
            var slides = player.ShiftBy(room, new System.Numerics.Vector3(6, 0, 6));
            // Z must keep almost all of its 6 while X is held back by the wall. A shift that stops
            // dead on contact would fail on Z.
            if (slides.Z < 5.99f || slides.X > 2f)
                return Say($"    a slantwise move at a wall slid {slides} (it should keep its way along the wall)");

            // the ceiling and the floor
            player.Position = new System.Numerics.Vector3(4, Room.Floor + Skin, 5);
            player.ShiftBy(room, new System.Numerics.Vector3(0, 8, 0));
            // The ceiling box starts at y=114, so the feet can rise only until the head is one
            // skin below it.
            float flat = 114f - Player.Height - Skin;
            if (System.MathF.Abs(player.Position.Y - flat) > 0.001f || player.CollidesAt(room, player.Position))
                return Say($"    a move up stopped at y {player.Position.Y:F3}, not flush under the ceiling at {flat:F3}");
            player.ShiftBy(room, new System.Numerics.Vector3(0, -8, 0));
            if (System.MathF.Abs(player.Position.Y - (Room.Floor + Skin)) > 0.001f)
                return Say($"    a move down stopped at y {player.Position.Y:F3}, not on the floor");
            if (player.OnGround != onGround || player.Velocity != speed)
                return Say("    the shift changed the ground flag or the velocity (a move down onto the floor)");

            // a wall one voxel thick is not stepped over at eight voxels a step
            var thin = new Room().With(20, 20, 110, 130, 0, 40);
            player.Position = new System.Numerics.Vector3(15, Room.Floor + Skin, 5);
            player.ShiftBy(thin, new System.Numerics.Vector3(8, 0, 0));
            if (player.Position.X > 20f)
                return Say($"    a move of eight went through a wall a voxel thick (x {player.Position.X:F2})");

            // a body inside the blocks moves no further
            var boxed = new Room().With(0, 40, 110, 140, 0, 40);
            player.Position = new System.Numerics.Vector3(5, Room.Floor + 3, 5);
            var trapped = player.ShiftBy(boxed, new System.Numerics.Vector3(2, 0, 0));
            return trapped == System.Numerics.Vector3.Zero && player.Position == new System.Numerics.Vector3(5, Room.Floor + 3, 5)
                ? true
                : Say($"    a body inside a block was moved by {trapped}");
        });

        failures += Check("a correction put on the body (CorrectionMove.Place): a place that is free here is taken whole, exactly as the raw add took it; a place inside blocks is not - the body goes as far as the blocks allow, flush against them, and the rest stays owed", static () =>
        {
            var room = new Room().With(10, 13, 110, 130, 0, 40);   // a wall
            var player = new Player { Position = new System.Numerics.Vector3(2, Room.Floor + Skin, 5) };

            // a place nothing is in takes the whole step - what the add took
            var free = new System.Numerics.Vector3(0.7f, 0, -0.3f);
            // The free case compares against the raw add, so a free-air correction must match the
            // old `Position += step` bit for bit.
            var before = player.Position + free;
            var taken = CorrectionMove.Place(player, room, free, free, force: false);
            if (taken != free || player.Position != before)
                return Say($"    a free place was not taken exactly: {player.Position} after {taken}, the raw add {before}");

            // a place inside the wall is not taken whole: the body goes to its face and stops there
            player.Position = new System.Numerics.Vector3(8, Room.Floor + Skin, 5);
            var toWall = new System.Numerics.Vector3(2.5f, 0, 0);
            taken = CorrectionMove.Place(player, room, toWall, toWall, force: false);
            float flush = 10f - Player.Width * 0.5f - Skin;
            if (player.CollidesAt(room, player.Position))
                return Say("    a step toward a wall put the body in it");
            // taken.X must come out smaller than the 2.5 asked. Only the part up to the wall face
            // counts as taken, and the rest stays owed.
            if (System.MathF.Abs(player.Position.X - flush) > 0.001f || taken.X >= toWall.X)
                return Say($"    the step toward a wall ended at x {player.Position.X:F3} having done {taken.X:F3} of {toWall.X}, not flush at {flush:F3}");
            if (System.MathF.Abs(player.Position.Y - (Room.Floor + Skin)) > 0.0001f)
                return Say($"    the body left the floor ({player.Position.Y:F3})");

            // a body found inside blocks is brought to a place it fits
            player.Position = new System.Numerics.Vector3(11, Room.Floor + 1.2f, 5);
            var zeros = new System.Numerics.Vector3(-6, -1.2f, 0);
            taken = CorrectionMove.Place(player, room, zeros, zeros, force: false);
            return !player.CollidesAt(room, player.Position) && taken == zeros
                ? true
                : Say($"    a body inside a block was not taken to a free place ({taken}, now at {player.Position})");
        });

        failures += Check("a correction refused for a while (force): the body goes for the server's whole place - through the door that is shut here and open there - or to the clear ground nearest it when that is inside blocks, within the radius; a wall too thick for it leaves the body where it was, never inside", static () =>
        {
            var room = new Room().With(10, 11, 110, 130, 0, 40);   // the body's own plot, a wall ahead

            // a place one wall away, left for a moment: stays owed, in the wall not at all
            var player = new Player { Position = new System.Numerics.Vector3(8.4f, Room.Floor + Skin, 5) };
            var owed = new System.Numerics.Vector3(6, 0, 0);
            // Only 11% of the debt is wanted this frame, about 0.66 of 6. An unforced place may
            // take at most that, and the wall caps it further.
            var faced = owed * 0.11f;
            var taken = CorrectionMove.Place(player, room, faced, owed, force: false);
            if (player.Position.X > 10f - Player.Width * 0.5f + 0.01f || taken.X > 1.2f)
                return Say($"    an unforced step went on through the wall: x {player.Position.X:F2}");
            if (player.CollidesAt(room, player.Position))
                return Say("    the unforced step left the body in the wall");

            // the same place, forced: the body goes for the server's own place,
            // through the wall
            var atWall = player.Position;
            taken = CorrectionMove.Place(player, room, faced, owed, force: true);
            // Forced, the body takes the full owed 6, not the frame's share. It lands at x≈14.4,
            // past the one-voxel wall at 10..11, which is clear ground.
            if (System.Numerics.Vector3.Distance(player.Position, atWall + owed) > 0.0001f || taken != owed)
                return Say($"    the forced step did not take the body to the server's place: {player.Position}, did {taken}");

            // a wall too thick: the body goes as far as the radius lets it and
            // stands inside no solid voxel - never in one
            var deepRoom = new Room().With(10, 13, 110, 130, 0, 40);
            var wallFace = new System.Numerics.Vector3(10 - Player.Width * 0.5f - Skin, Room.Floor + Skin, 5);
            player = new Player { Position = wallFace };
            owed = new System.Numerics.Vector3(2.6f, 0, 0);
            taken = CorrectionMove.Place(player, deepRoom, owed * 0.11f, owed, force: true);
            if (player.CollidesAt(deepRoom, player.Position))
                return Say("    the forced move put the body inside the thick wall");
            float reach = System.Numerics.Vector3.Distance(player.Position, wallFace + owed);
            if (reach > 3.01f)
                return Say($"    the body stood {reach:F2} from the server's place, past the radius");

            // clear ground nowhere in reach: stays where it was, never teleported away
            var emptyRoom = new Room().With(0, 60, 110, 140, 0, 60);
            player = new Player { Position = new System.Numerics.Vector3(30, Room.Floor + 10, 30) };
            var parkedAt = player.Position;
            taken = CorrectionMove.Place(player, emptyRoom, new System.Numerics.Vector3(0.3f, 0, 0), new System.Numerics.Vector3(3, 0, 0), force: true);
            return taken == System.Numerics.Vector3.Zero && player.Position == parkedAt
                ? true
                : Say($"    a body with no clear ground anywhere in reach was moved ({taken}, {player.Position})");
        });

        failures += Check("the server's outright move of the captain and a body found inside blocks: the place named if a body fits there, else the nearest clear ground to it within the radius (SpotFor); a body inside blocks is stood out of them, one that is not is left alone (Rescue)", static () =>
        {
            var room = new Room().With(10, 13, 110, 130, 0, 40);
            var player = new Player { Position = new System.Numerics.Vector3(2, Room.Floor + Skin, 5) };

            // a place with a body in it is that place
            var clear = new System.Numerics.Vector3(3, Room.Floor + Skin, 5);
            if (CorrectionMove.SpotFor(player, room, clear) != clear)
                return Say("    a free place named by the server was moved");

            // a place inside the wall is not: the spot chosen has a body in it and is
            // as near the one named as the blocks allow
            var inWall = new System.Numerics.Vector3(11.5f, Room.Floor + Skin, 5);
            var spot = CorrectionMove.SpotFor(player, room, inWall);
            if (player.CollidesAt(room, spot))
                return Say($"    the place chosen for a place inside a wall ({spot}) is inside it");
            // The limit here is 4 voxels, looser than the 3 used for Place and Rescue, since
            // SpotFor starts from the named place itself.
            if (System.Numerics.Vector3.Distance(spot, inWall) > 4.01f)
                return Say($"    the place chosen is {System.Numerics.Vector3.Distance(spot, inWall):F2} from the one named, past the radius");

            // a place with no ground clear anywhere in reach is not changed - the
            // server's word stands, the body is not moved on to guesswork
            var emptyRoom = new Room().With(0, 60, 110, 140, 0, 60);
            var offMap = new System.Numerics.Vector3(30, 120, 30);
            // With no clear ground in reach, SpotFor hands back the named place unchanged rather
            // than guessing.
            if (CorrectionMove.SpotFor(player, emptyRoom, offMap) != offMap)
                return Say("    with no clear ground in reach the place named was changed (the server's word stands)");

            // rescue: a body inside blocks is stood out; one that is not is not
            player.Position = new System.Numerics.Vector3(11.5f, Room.Floor + Skin, 5);
            var stood = CorrectionMove.Rescue(player, room);
            if (stood != CorrectionMove.Rescued.Moved || player.CollidesAt(room, player.Position))
                return Say("    a body inside a wall was not stood out of it");
            if (System.Numerics.Vector3.Distance(player.Position, new System.Numerics.Vector3(11.5f, Room.Floor + Skin, 5)) > 3.01f)
                return Say("    the rescue moved the body past the radius");
            var parkedAt = player.Position;
            // A second Rescue on the body just freed must report Nothing and leave it in place.
            // This shows the first rescue left it clear of blocks.
            if (CorrectionMove.Rescue(player, room) != CorrectionMove.Rescued.NotInside || player.Position != parkedAt)
                return Say("    a body that was not inside blocks was moved by the rescue");

            // no clear ground in reach: reported, not moved away
            player.Position = offMap;
            return CorrectionMove.Rescue(player, emptyRoom) == CorrectionMove.Rescued.NoClearGround && player.Position == offMap
                ? true
                : Say("    a body buried past the radius was moved or not reported");
        });

        failures += BlockedCorrectionRule();

        // This check reads the game's source files and matches literal lines. Renaming or
        // reformatting any quoted statement will fail it even when the behaviour is unchanged.
        failures += Check("the wiring: the game gives the session a placer and adds no correction raw; the server's outright moves go through SpotFor; a captain found inside blocks is stood out of them before the body's step; riders keep the machine's way", () =>
        {
            string sessionSource = SourceText(new[] { "Core", "GameOnlineSession.cs" });
            string tick = SourceText(new[] { "Core", "Game.cs" });
            string placement = SourceText(new[] { "Core", "GameOnlineCorrections.cs" });
            string machine = SourceText(new[] { "Online", "OnlineSession.cs" });

            // the captain's correction goes through the tick's placer, and nothing
            // adds one to the feet any more
            if (!sessionSource.Contains("session.Reconcile(dt, CorrectionPlacer);", StringComparison.Ordinal))
                return Say("    the tick does not hand the session its placer");
            if (sessionSource.Contains("_player.Position += step;", StringComparison.Ordinal))
                return Say("    a correction is still added raw to the captain's feet");
            // the server's outright named places: a place the blocks refuse is the
            // nearest one they take (SpotFor)
            if (!sessionSource.Contains("_player.TeleportTo(CorrectedSpot(moved.Feet));", StringComparison.Ordinal))
                return Say("    the server's move of a living captain is carried out as named, whatever the blocks");
            if (!sessionSource.Contains("_player.Respawn(CorrectedSpot(moved.Feet));", StringComparison.Ordinal))
                return Say("    the server's respawn of the captain is carried out as named, whatever the blocks");

            // the rescue runs before the body's step
            int rescue = tick.IndexOf("if (Online) RescueEmbeddedCaptain(dt);", StringComparison.Ordinal);
            int stepped = tick.IndexOf("_player.Update(_world, dt, wish, jump, sprint, descend, faceYaw: WorldBossTurnsToTheWay", StringComparison.Ordinal);
            // This is order by text position in Game.cs. The rescue call must come before the
            // body's Update, so a buried captain is freed before it steps.
            if (rescue < 0 || stepped < 0 || rescue > stepped)
                return Say("    the captain found inside blocks is not stood out of them before the body's step");

            // a rider's correction is the machine's; the rescue is held back in a
            // scene or a world boss's fight
            if (!placement.Contains("if (_vehicles.Riding is not null || _player.FlyMode)", StringComparison.Ordinal))
                return Say("    a rider's correction is not kept as the machine's");
            if (!placement.Contains("CorrectionMove.Place(_player, _world, wanted, owed, force)", StringComparison.Ordinal))
                return Say("    a walker's correction does not go through the placement");
            if (!placement.Contains("|| InStoryPhase || InWorldBossFight ||", StringComparison.Ordinal))
                return Say("    the rescue is not held back in a scene or a world boss's fight");

            // the machine's own whole check still holds, through the injected placer
            return machine.Contains("Reconcile(float dt) => Reconcile(dt, static (wanted, _, _) => wanted);", StringComparison.Ordinal)
                ? true
                : Say("    the checks' old Reconcile is not the whole step");
        });

        return failures;
    }

    private static string SourceRoot()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output until the solution file appears. If none is found, it
        // falls back to the working directory.
        while (current is not null && !File.Exists(Path.Combine(current.FullName, "Belnozo.slnx")))
        {
            current = current.Parent;
        }

        return Path.Combine(current?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false so a failing branch can `return Say(...)` in one line.
    /// </summary>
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
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            ok = false;
        }

        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// A small gap kept between the body and a block face. Expected flush positions in the checks
    /// subtract it.
    /// </summary>
    private static readonly float Skin = 0.001f;

    /// <summary>A room with stone below y=Floor and plank boxes added.</summary>
    private sealed class Room : IVoxelSource
    {
        /// <summary>
        /// Everything with wy below 110 is stone, so a body standing at Floor+Skin has the floor
        /// directly under its feet.
        /// </summary>
        public const int Floor = 110;
        private readonly List<(int X0, int X1, int Y0, int Y1, int Z0, int Z1)> _boxes = new();

        public Room With(int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _boxes.Add((x0, x1, y0, y1, z0, z1));
            return this;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < Floor)
            {
                return BlockType.Stone;
            }

            foreach ((int X0, int X1, int Y0, int Y1, int Z0, int Z1) in _boxes)
            {
                // Box bounds are inclusive on both ends. With(10,11,...) is therefore two voxels
                // thick, x 10 and 11.
                if (wx >= X0 && wx <= X1 && wy >= Y0 && wy <= Y1 && wz >= Z0 && wz <= Z1)
                {
                    return BlockType.Plank;
                }
            }

            return BlockType.Air;
        }

        /// <summary>
        /// Every voxel counts as loaded, so no placement is refused for unloaded ground.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz)
        {
            return true;
        }
    }
}
