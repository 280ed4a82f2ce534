using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// Riding a machine: how the captain sits on it and where, and the numbers the machine's
/// keeper hands the body each frame (its pace, its climb, a balloon's lift, a boat's
/// headway and helm).
/// </summary>
public sealed partial class Player
{
    /// <summary>Whether the captain is on a machine; the legs then drive it.</summary>
    public bool Riding { get; set; }

    public RidePose Ride { get; set; } = RidePose.None;

    /// <summary>Where on the machine the captain sits or stands; null on foot.</summary>
    public Vector3? RidePerch { get; set; }

    /// <summary>The machine's bank and nose, for drawing the rider with it.</summary>
    public float RideBank { get; set; }
    public float RidePitch { get; set; }

    /// <summary>What the machine scales the legs' pace by.</summary>
    public float RideSpeed { get; set; } = 1f;

    /// <summary>How fast a flying machine climbs on a held jump, in voxels a second.</summary>
    public float RideClimb { get; set; }

    /// <summary>A balloon's steady rise or fall, in voxels a second; null for anything else.</summary>
    public float? RideLift { get; set; }

    /// <summary>Whether the machine floats on water rather than sinking through it.</summary>
    public bool RideFloats
    {
        get => _body.WaterIsFloor;
        set => _body.WaterIsFloor = value;
    }

    /// <summary>A boat's headway under sail, in voxels a second, along the facing; null when nothing drives it.</summary>
    public float? RideCourse { get; set; }

    /// <summary>How quickly the facing follows the keys at a helm, radians a second; 0 for at once.</summary>
    public float FacingFollow { get; set; }

    /// <summary>Whether the mount slot's machine is out in the world.</summary>
    public bool MountInUse { get; set; }

    // The machine's part of a frame: its headway, helm, climb and lift on the body's velocity.
    Vector3 RideVelocity(Vector3 velocity, Vector3 flat, float speed, bool jump, float dt)
    {
        if (RideCourse is { } headway)
        {
            if (flat.LengthSquared() > 1e-4f)
            {
                float want = MathF.Atan2(flat.Z, flat.X);
                float turn = MathF.IEEERemainder(want - Facing, MathF.Tau);
                Facing += FacingFollow > 0f ? Math.Clamp(turn, -FacingFollow * dt, FacingFollow * dt) : turn;
            }
            velocity.X = MathF.Cos(Facing) * headway;
            velocity.Z = MathF.Sin(Facing) * headway;
        }
        else
        {
            var target = flat * speed * RideSpeed;
            float blend = 1f - MathF.Exp(-GroundAcceleration * dt);
            velocity.X += (target.X - velocity.X) * blend;
            velocity.Z += (target.Z - velocity.Z) * blend;
        }
        if (RideLift is { } lift) velocity.Y = lift;
        else if (RideClimb > 0f) velocity.Y = jump ? RideClimb : MathF.Max(velocity.Y - Gravity * dt, -RideClimb);
        else velocity.Y = MathF.Max(velocity.Y - Gravity * dt, -TerminalVelocity);
        return velocity;
    }
}
