using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>One held press, frame by frame: where the body was, the frame the gather began,
    /// how many frames it gathered, the stamina left, and whether the cue drew a phase before the
    /// smash.</summary>
    private sealed record WindUpTrace(List<Vector3> Positions, int Begun, int GatherFrames, float Stamina, bool DrewBefore);

    /// <summary>One touchdown: the frame, the seconds in the air, the speed it came down at (metres a second),
    /// the thumps played on it, whether it began the hunch, and whether the body was dodging or held by a clip.</summary>
    private readonly record struct Touchdown(int Frame, float AirSeconds, float SpeedIn, int Thumps, bool Hunched, bool Dodging, bool Held);

    /// <summary>A flight's touchdowns, with the thumps and the hunches heard over all of it.</summary>
    private sealed record Flown(List<Touchdown> Landings, int Thumps, int Hunches);

    /// <summary>The two legs' directions from the hip on one drawn frame.</summary>
    private readonly record struct DrawnLegs(Vector3 Left, Vector3 Right);
}
