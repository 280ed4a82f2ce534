using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>One held press, frame by frame: where the body was, the frame the gather began,
    /// how many frames it gathered, the stamina left, and whether the cue drew a phase before the
    /// smash.</summary>
    private sealed record WindUpTrace(List<Vector3> Positions, int Begun, int GatherFrames, float Stamina, bool DrewBefore);

    /// <summary>The two legs' directions from the hip on one drawn frame.</summary>
    private readonly record struct DrawnLegs(Vector3 Left, Vector3 Right);
}
