/*
 * Mutable state for one funnel. TouchDown seeds a live funnel whose target ground height starts
 * out equal to its current ground height.
 */
using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// A funnel between touch-down and its roots lifting clear.
/// </summary>
public struct TornadoState
{
    public Vector2 Ground;
    public float GroundY;
    public float TargetGroundY;
    public float Heading;
    public float Age;
    public float Life;
    public float Spin;
    public bool Alive;

    public float LookTimer;
    public int Refusals;
    public int TurnSign;

    public static TornadoState TouchDown(Vector2 ground, float groundY, float heading, float life, float spin)
    {
        // Age, LookTimer and Refusals are left at zero. TurnSign starts at 1 instead of the zero
        // default.
        return new TornadoState
        {
            Ground = ground,
            GroundY = groundY,
            TargetGroundY = groundY,
            Heading = heading,
            Life = life,
            Spin = spin,
            Alive = true,
            TurnSign = 1,
        };
    }
}
