using System;
using System.IO;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Offline self-test for the air smash: the swing scripts, sampled states, landing records and
/// synthetic terrains the checks run on.
/// </summary>
public static partial class AirSmashSelfTest
{
    /// <summary>Removes its scratch directory when disposed.</summary>
    private sealed partial class Yard : IDisposable
    {
        public void Dispose()
        {
            // The delete is recursive. Only IOException is swallowed, so a locked leftover does
            // not fail disposal, but other exceptions still escape.
            try { if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true); } catch (IOException) { /* locked file — harmless */ }
        }
    }

    /// <summary>
    /// A swing script: the press/release indices count steps.
    /// PressAt: step the button is pressed (-1 by default).
    /// ReleaseAt: step the button is let go; <c>int.MaxValue</c> keeps it for the whole span.
    /// JumpAt: step the jump is asked for.
    /// Frames: steps the span runs.
    /// CutsceneHands: whether the hands are pinned.
    /// </summary>
    private sealed record Script(
        int PressAt = -1,
        int ReleaseAt = int.MaxValue,
        int JumpAt = 0,
        int Frames = 90,
        bool CutsceneHands = false);

    /// <summary>What one drawn frame shows: the arm position, the blade transform (if any), whether the item is stowed, a label and the grip.</summary>
    private readonly partial record struct DrawnFrame(System.Numerics.Vector3 Arm, System.Numerics.Matrix4x4? Blade, bool Stowed, string What, float Grip = 0f);

    /// <summary>A bench item, as the player holds it at the start of the arena.</summary>
    private static class Rigs
    {
        /// <summary>The stock weapon for the archetype.</summary>
        public static ItemDefinition Stock(Archetype archetype) => RigGolden.StockWeapon(archetype);
    }

    /// <summary>
    /// A sampled player state: the smash phase, world height, vertical speed, whether the player
    /// touches the ground, the wind-up progress, the horizontal speed and the tick count.
    /// </summary>
    private readonly record struct Seen(
        SmashPhase Phase,
        float Y,
        float Vy,
        bool OnGround,
        float Progress,
        float Sideways,
        int Frame);

    /// <summary>A staircase going down: <paramref name="riser"/> blocks lower per <paramref name="run"/> X cells starting at <c>x = 200</c>.</summary>
    private sealed class Stairs(int riser, int run = 1) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Integer division makes each step run columns wide. Max stops columns west of 200
            // from rising, since their negative quotient is raised to 0. Example: riser 2, run 3,
            // wx=206 gives 2 steps, so stone lies below y=60.
            float heights = 64 - riser * Math.Max(0, (wx - 200) / run);
            return wy < heights ? BlockType.Stone : BlockType.Air;
        }
        /// <summary>
        /// Every cell reports loaded, so the checks never meet unloaded terrain.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// Flat ground at y = 64 that goes down a block every <paramref name="run"/> X cells past x = 200 (no stair
    /// at 0), and from <paramref name="edgeX"/> on drops a further <paramref name="drop"/> blocks sheer.
    /// </summary>
    private sealed class DropWorld(int edgeX, int drop, int run = 0) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Example: edgeX 202, drop 4, run 0 gives stone below y=64 west of 202 and below y=60
            // from 202 on; run 1 with no edge sinks one block a column from 201.
            int stair = run > 0 ? Math.Max(0, (wx - 200) / run) : 0;
            int top = 64 - stair - (wx >= edgeX ? drop : 0);
            return wy < top ? BlockType.Stone : BlockType.Air;
        }
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A hillside falling by <paramref name="riser"/> blocks per <paramref name="run"/> cells along both X and Z past 200.</summary>
    private sealed class Hillside(int run = 1, int riser = 1) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Both axes add their drops, so the ground sinks fastest along the diagonal. Example:
            // run 1, riser 1 at (202, 203) gives 2+3=5, so stone lies below y=59.
            float floor = 64 - riser * (Math.Max(0, (wx - 200) / run) + Math.Max(0, (wz - 200) / run));
            return wy < floor ? BlockType.Stone : BlockType.Air;
        }
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A course of drops along X: two sheer drops, a one-block-per-column run down and a final sheer drop.</summary>
    private sealed class Course : IVoxelSource
    {
        /// <summary>Where the first, 3-block drop begins.</summary>
        public const int FirstLedge = 204;
        /// <summary>Where the second, 2-block drop begins.</summary>
        public const int Step = 216;
        /// <summary>Where the run down begins.</summary>
        public const int StairFrom = 228;
        /// <summary>Where the final, 4-block drop begins.</summary>
        public const int LastLedge = 248;
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Drops add up along X. Columns 228 to 235 each sink one more block, and the clamp
            // holds the run at 8 after that. Example: wx=230 gives 3+2+3=8, so stone lies below
            // y=56. From wx=248 the drop is 3+2+8+4=17, so stone lies below y=47.
            int drop = (wx >= FirstLedge ? 3 : 0) + (wx >= Step ? 2 : 0) + Math.Clamp(wx - 227, 0, 8) + (wx >= LastLedge ? 4 : 0);
            return wy < 64 - drop ? BlockType.Stone : BlockType.Air;
        }
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A one-block-per-column staircase from x=200 up to <paramref name="edgeX"/>, then a sheer drop of <paramref name="drop"/> blocks.</summary>
    private sealed class StairIntoLedge(int edgeX, int drop) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // The upper clamp bound edgeX-201 stops the stairs one column before the edge, and the
            // extra drop starts at edgeX. Math.Clamp throws if edgeX is below 201. Example: edgeX
            // 210, drop 4 gives stone below y=55 at wx=209 and below y=51 at wx=210.
            float heights = 64 - Math.Clamp(wx - 200, 0, edgeX - 201) - (wx >= edgeX ? drop : 0);
            return wy < heights ? BlockType.Stone : BlockType.Air;
        }
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// One landing: horizontal position, time spent in the air, speed on arrival, the measured
    /// cost, the number of thumps and whether the head was hunched.
    /// </summary>
    private readonly record struct Footfall(
        float X,
        float Z,
        float AirSeconds,
        float SpeedIn,
        float Cost,
        int Thumps,
        bool Hunched);

    /// <summary>
    /// One walk case: a label, the world to walk in, the wished direction, sprint and enraged
    /// flags, the time step, whether the walker sails, and the seconds the walk runs.
    /// </summary>
    private readonly record struct StepsCase(
        string Label,
        IVoxelSource World,
        System.Numerics.Vector3 Wish,
        bool Sprint,
        bool Enraged,
        float Dt,
        bool Sails,
        float Seconds = 2.5f);
}
