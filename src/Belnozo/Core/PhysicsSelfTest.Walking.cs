using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The ground and bodies the walking checks stand on: a flat floor with whatever is set on it,
/// a captain's body stepped a fixed tick at a time, the stair profiles, and the machines a rider
/// is carried in.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>The fixed tick every scenario is stepped by.</summary>
    private static class Time
    {
        public const float Fixed = 1f / 60f;
        public const float Tick = Fixed;
    }

    /// <summary>The keys of a step with nothing held.</summary>
    private static readonly StepInput emptyStep = new();

    /// <summary>
    /// Ground flat in every direction: stone from y = 0 up to and including the top layer, air
    /// above, and every block set afterwards standing where it was put.
    /// </summary>
    internal sealed class WalkingGround(int top) : IVoxelEditor
    {
        private readonly Dictionary<(int, int, int), BlockType> _set = new();

        public BlockType GetBlock(int wx, int wy, int wz) =>
            _set.TryGetValue((wx, wy, wz), out BlockType block) ? block : wy >= 0 && wy <= top ? BlockType.Stone : BlockType.Air;

        public bool IsLoaded(int wx, int wy, int wz) => true;
        public void SetBlock(int wx, int wy, int wz, BlockType block) => _set[(wx, wy, wz)] = block;
    }

    /// <summary>Flat ground whose top layer is <paramref name="top"/>, so feet stand at top + 1.</summary>
    private static WalkingGround FlatWorld(int top) => new(top);

    /// <summary>
    /// A captain's body as the walking checks hold it: the velocity they may push by hand,
    /// handed to the body before each step and read back after it.
    /// </summary>
    private sealed class PlayerBody
    {
        public readonly Player Player;
        public Vector3 Velocity;

        /// <summary>Whether a footfall has sounded since the body was made.</summary>
        public bool TookSteps;

        public PlayerBody(Player player)
        {
            Player = player;
            Velocity = player.Velocity;
            player.Stepped += (_, _) => TookSteps = true;
        }

        public Vector3 Position => Player.Position;
        public bool IsGrounded => Player.OnGround;

        /// <summary>How far the eye still lags under the feet after a step-up.</summary>
        public float VerticalOffset => Player.EyeLag;

        /// <summary>Where the drawn body and the eye are gliding to: the feet themselves.</summary>
        public Vector3 Target => Player.Position;
    }

    /// <summary>A body with its feet at the point, lifted out of the ground if the point is inside it.</summary>
    private static PlayerBody BodyAt(IVoxelSource world, float x, float y, float z)
    {
        Vector3 feet = new(x, y, z);
        while (InsideABlock(world, feet) && feet.Y < VoxelWorld.Height)
        {
            feet.Y = MathF.Floor(feet.Y) + 1f;
        }
        return new PlayerBody(new Player { Position = feet });
    }

    /// <summary>One fixed step of the body under the keys.</summary>
    private static void StepBody(IVoxelSource world, ref PlayerBody body, StepInput input)
    {
        body.Player.Velocity = body.Velocity;
        body.Player.Step(world, input, Time.Fixed);
        body.Velocity = body.Player.Velocity;
    }

    /// <summary>Lets the body fall with nothing held until it stands, ten seconds at most.</summary>
    private static void Settle(IVoxelSource world, ref PlayerBody body)
    {
        for (int i = 0; i < 600 && !body.IsGrounded; i++)
        {
            StepBody(world, ref body, emptyStep);
        }
    }

    /// <summary>Lets a captain fall with nothing held until it stands, ten seconds at most.</summary>
    private static void Settle(IVoxelSource world, Player body)
    {
        for (int i = 0; i < 600 && !body.OnGround; i++)
        {
            body.Step(world, emptyStep, Time.Fixed);
        }
    }

    /// <summary>The top of the highest solid block in one column, scanning down from y; 0 if it holds none.</summary>
    private static float TopOfColumn(IVoxelSource world, int x, int z, int fromY)
    {
        for (int y = fromY; y >= 0; y--)
        {
            if (Blocks.IsSolid(world.GetBlock(x, y, z)))
            {
                return y + 1f;
            }
        }
        return 0f;
    }

    /// <summary>The highest ground top among the columns a standing body's footprint covers.</summary>
    private static float TopOfMostSolidColumn(IVoxelSource world, Vector3 feet)
    {
        float half = Player.Width * 0.5f;
        int from = (int)MathF.Floor(feet.Y) + 32;
        float top = 0f;
        for (int z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half); z++)
        {
            for (int x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half); x++)
            {
                top = MathF.Max(top, TopOfColumn(world, x, z, from));
            }
        }
        return top;
    }

    /// <summary>Whether the world has ground at its origin for a scenario to stand on.</summary>
    private static bool Floor(IVoxelSource world) => TopOfMostSolidColumn(world, new Vector3(0.5f, 64f, 0.5f)) > 0f;

    /// <summary>Whether the body stands on a solid block and has no part of itself inside one.</summary>
    private static bool Floor(IVoxelSource world, PlayerBody body)
    {
        Vector3 feet = body.Position;
        float half = Player.Width * 0.5f;
        int under = (int)MathF.Floor(feet.Y - 0.01f);
        bool stands = false;
        for (int z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half) && !stands; z++)
        {
            for (int x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half) && !stands; x++)
            {
                stands = Blocks.IsSolid(world.GetBlock(x, under, z));
            }
        }
        return stands && !InsideABlock(world, feet);
    }

    /// <summary>The body's middle along x.</summary>
    private static float bodyX(PlayerBody body) => body.Position.X;

    /// <summary>Whether any column of the rectangle holds ground.</summary>
    private static bool floorUnder(IVoxelSource world, float x0, float z0, float x1, float z1)
    {
        for (int z = (int)MathF.Floor(z0); z <= (int)MathF.Floor(z1); z++)
        {
            for (int x = (int)MathF.Floor(x0); x <= (int)MathF.Floor(x1); x++)
            {
                if (TopOfColumn(world, x, z, VoxelWorld.Height - 1) > 0f)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Whether the body is on the ground, and that ground is a floor it stands on.</summary>
    private static bool groundedOn(IVoxelSource world, PlayerBody body) => body.IsGrounded && Floor(world, body);

    /// <summary>Lets the body settle where it was put and turns it to face +x, up the treads, without a step.</summary>
    private static void faceWithoutStepping(IVoxelSource world, PlayerBody body)
    {
        Settle(world, ref body);
        body.Player.Facing = 0f;
    }

    /// <summary>
    /// A body walked at a walk up one step-up from rest, over the given frames: the eye's lag
    /// left, the captain's drawn rise, and a creature's rise up the same step.
    /// </summary>
    private static (float Eye, float Player, float Animal) Climb(bool simulatePlayer, float startFeetY, float surfaceY, float surfaceZ, int frames)
    {
        WalkingGround world = FlatWorld((int)MathF.Floor(startFeetY) - 1);
        int edge = (int)MathF.Floor(surfaceZ);
        for (int y = (int)MathF.Floor(startFeetY); y < (int)MathF.Floor(surfaceY); y++)
            for (int z = edge; z <= edge + 8; z++)
                for (int x = -2; x <= 8; x++)
                    world.SetBlock(x, y, z, BlockType.Stone);

        float eye = 0f;
        float drawn = 0f;
        if (simulatePlayer)
        {
            Player player = new Player { Position = new Vector3(3.5f, startFeetY, edge - Player.Radius - 0.05f) };
            player.Velocity = new Vector3(0f, 0f, Player.WalkSpeedVoxels);
            for (int i = 0; i < frames; i++)
            {
                player.Step(world, new StepInput { MoveZ = 1f }, Time.Fixed);
            }
            eye = player.EyeLag;
            drawn = player.VisualFeet.Y - startFeetY;
        }

        MobKind kind = MobKind.Wolf;
        Mob animal = new Mob(kind, new Vector3(3.5f, startFeetY, edge - kind.Width * 0.5f - 0.05f), 1, new Random(1));
        for (int i = 0; i < frames; i++)
        {
            animal.Drive(world, Vector3.UnitZ, Player.WalkSpeedVoxels);
        }
        return (eye, drawn, animal.Feet.Y - startFeetY);
    }

    /// <summary>A plain with its top at y = 90 and one standing stone at the given east and north.</summary>
    private static WalkingGround Landmark(float east, float north)
    {
        WalkingGround plain = FlatWorld(89);
        for (int y = 90; y < 96; y++)
        {
            plain.SetBlock((int)MathF.Floor(east), y, (int)MathF.Floor(north), BlockType.Stone);
        }
        return plain;
    }

    /// <summary>
    /// A staircase's profile: how many voxels each column rises, and where its floors stand. Rows
    /// count from the floor at y = 4 up to the last of five treads.
    /// </summary>
    private sealed class StepHeight(string label, float risePerStep)
    {
        private const int Ground = 4;
        private const int LastStep = 5;

        public static readonly StepHeight Standard = new("standard", 1f);
        public static readonly StepHeight Shallow = new("shallow", 0.5f);
        public static readonly StepHeight Morning = new("morning", 2f);
        public static readonly StepHeight Noon = new("noon", 1.5f);
        public static readonly StepHeight Afternoon = new("afternoon", 0.75f);
        public static readonly StepHeight Evening = new("evening", 0.25f);
        public static readonly StepHeight Night = new("night", 1.25f);

        public string Label => label;
        public float RisePerStep => risePerStep;

        private int LastRow => (int)MathF.Floor(LastStep * risePerStep + 1e-5f);

        /// <summary>The floor height of a row, held between the ground and the last tread.</summary>
        public int RowFloorY(int row) => Ground + Math.Clamp(row, 0, LastRow);

        /// <summary>How far the last tread stands over the ground.</summary>
        public float LastStepSeated => RowFloorY(LastRow) - Ground;

        public float FloorYForCoordinateStairsUp(float x) => RowFloorY((int)MathF.Floor(MathF.Floor(x) * risePerStep + 1e-5f));

        public float FloorYForCoordinateStairsDown(float x) => RowFloorY(LastRow - (int)MathF.Floor(MathF.Floor(x) * risePerStep + 1e-5f));
    }

    /// <summary>What the collision view lets an eye lag by before it draws the body off its line.</summary>
    private static class CollisionDebugView
    {
        public const float Margin = 0.01f;
    }

    /// <summary>The legs the avatar is drawn with for a captain: their swing by the stride wheel.</summary>
    private sealed class AvatarBody(float phase, float intensity)
    {
        public static AvatarBody FromPlayer(Player player) => new(player.StepPhase, player.IsResting ? 0f : player.WalkIntensity);

        /// <summary>The front legs' swings a moment on, each up to the reach, scaled by how hard the legs walk.</summary>
        public (float[] FrontLegsStepping, float Phase) Step(float seconds, float reach)
        {
            float at = phase + seconds * MathF.Tau * intensity;
            return ([MathF.Sin(at) * reach * intensity, MathF.Sin(at + MathF.PI) * reach * intensity], at);
        }
    }

    /// <summary>A machine a captain rides: the rider it carries, and how often it has been stepped.</summary>
    private abstract class RiddenMachine
    {
        public readonly Player Rider = new() { Riding = true, Position = new Vector3(8.5f, 90f, 8.5f) };
        public int Calls;
    }

    /// <summary>A boat: the rider stands on a deck that floats and makes no headway of its own.</summary>
    private sealed class BoatMachine : RiddenMachine
    {
        public BoatMachine()
        {
            Rider.Ride = RidePose.Standing;
            Rider.RideFloats = true;
            Rider.RideCourse = 0f;
        }
    }

    /// <summary>An aeroplane: the rider sits, and a held jump climbs.</summary>
    private sealed class PlaneMachine : RiddenMachine
    {
        public PlaneMachine()
        {
            Rider.Ride = RidePose.Seated;
            Rider.RideClimb = WorldScale.ToVoxels(4f);
        }
    }

    /// <summary>One tick of the machine with its rider's keys held: how many ticks, its pace and the rider's stride.</summary>
    private static (int Calls, float Current, float Gait) settleWhileRidden(RiddenMachine machine)
    {
        machine.Rider.Step(Landmark(-4f, 7f), new StepInput { MoveX = 1f }, Time.Fixed);
        machine.Calls++;
        return (machine.Calls, new Vector2(machine.Rider.Velocity.X, machine.Rider.Velocity.Z).Length(), machine.Rider.StepPhase);
    }

    /// <summary>One tick of the machine with nothing held: how many ticks, its pace and the rider's stride.</summary>
    private static (int Calls, float Current, float Gait) ridden(RiddenMachine machine)
    {
        machine.Rider.Step(Landmark(-4f, 7f), emptyStep, Time.Fixed);
        machine.Calls++;
        return (machine.Calls, new Vector2(machine.Rider.Velocity.X, machine.Rider.Velocity.Z).Length(), machine.Rider.StepPhase);
    }

    /// <summary>How the sea heaves: a count of swells a minute.</summary>
    private sealed class Tides(float perMinute)
    {
        public static readonly Tides One = new(1f);
        public float PerMinute => perMinute;
    }

    /// <summary>Open water over a basin: the surface heaves with the tide as its clock runs.</summary>
    private sealed class NaturalWater(Tides tides)
    {
        public IVoxelSource? World { get; init; }
        public float Time { get; set; }

        /// <summary>The surface over a point: one voxel over the basin's floor there, heaving half a voxel.</summary>
        public float SurfaceAt(float x, float z)
        {
            float floor = World is { } basin ? TopOfColumn(basin, (int)MathF.Floor(x), (int)MathF.Floor(z), VoxelWorld.Height - 1) : 0f;
            return floor + 1f + 0.5f * MathF.Sin(Time * tides.PerMinute / 60f * MathF.Tau);
        }
    }

    /// <summary>A basin's floor: stone at the given height over the rectangle.</summary>
    private static Diggings room(int x, int floorY, int z, int width, int length)
    {
        Diggings basin = new Diggings();
        for (int dz = 0; dz < length; dz++)
            for (int dx = 0; dx < width; dx++)
                basin.SetBlock(x + dx, floorY, z + dz, BlockType.Stone);
        return basin;
    }

    /// <summary>Where a boat is drawn: its place and its turn.</summary>
    private sealed class BoatTransform
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
    }

    /// <summary>A ridden boat: the pose its driver holds it at, the pose it is drawn at, and the heading it keeps to.</summary>
    private sealed class RiddenBoat
    {
        public (Vector3, Quaternion) Inner;
        public BoatTransform Transform = new();
        public Quaternion IntendedHeading = Quaternion.Identity;
    }

    /// <summary>A boat moored over the basin at x = z = 512, scaled for a swell of the given size.</summary>
    private static List<RiddenBoat> ridden512(float swell)
    {
        RiddenBoat boat = new RiddenBoat { Inner = (new Vector3(512.5f, 21f * swell, 512.5f), Quaternion.Identity) };
        boat.Transform.Position = boat.Inner.Item1;
        return [boat];
    }

    /// <summary>The boats, each turned to keep its heading toward the given east and north from its place plus the offset.</summary>
    private static List<RiddenBoat> boatsOf(List<RiddenBoat> boats, float east, float north, Vector3 offset)
    {
        foreach (RiddenBoat boat in boats)
        {
            Vector3 from = boat.Inner.Item1 + offset;
            float yaw = MathF.Atan2(north - from.Z, east - from.X);
            boat.IntendedHeading = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -yaw);
        }
        return boats;
    }

    /// <summary>Turns each boat's driven pose onto the heading it keeps.</summary>
    private static void boatSettle(List<RiddenBoat> boats)
    {
        foreach (RiddenBoat boat in boats)
        {
            boat.Inner = (boat.Inner.Item1, boat.IntendedHeading);
        }
    }

    /// <summary>One tick of the boats on the water: each rides the surface under it and keeps its heading.</summary>
    private static void countedBoatsUpdate(NaturalWater water, ref List<RiddenBoat> boats, float east, float north, Vector3 offset)
    {
        boatsOf(boats, east, north, offset);
        foreach (RiddenBoat boat in boats)
        {
            Vector3 at = boat.Inner.Item1;
            boat.Inner = (at with { Y = water.SurfaceAt(at.X, at.Z) }, boat.IntendedHeading);
        }
    }

    /// <summary>The drivers' hold on their boats: a boat is drawn where its driver holds it, unless it is let go.</summary>
    private sealed class DriverLocks(List<RiddenBoat> held)
    {
        public void Correct(List<RiddenBoat> boats, IReadOnlyCollection<RiddenBoat> letGo)
        {
            foreach (RiddenBoat boat in boats)
            {
                if (held.Contains(boat) && !letGo.Contains(boat))
                {
                    boat.Transform.Position = boat.Inner.Item1;
                    boat.Transform.Rotation = boat.Inner.Item2;
                }
            }
        }
    }

    private static float Distance(Vector3 a, Vector3 b) => Vector3.Distance(a, b);

    /// <summary>How far apart two turns are, 0 for the same turn either way round.</summary>
    private static float Distance(Quaternion a, Quaternion b) => 1f - MathF.Abs(Quaternion.Dot(a, b));

    /// <summary>The boats' drawn poses, each told once.</summary>
    private static List<(Vector3, Quaternion)> distinct(List<RiddenBoat> boats) =>
        boats.Select(b => (b.Transform.Position, b.Transform.Rotation)).Distinct().ToList();
}
