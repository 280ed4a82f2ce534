using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The body on a fixed step: one tick of keys read along the camera, walked or flown, and the
/// gait's state the feet and the drawn legs read after it.
/// </summary>
public sealed partial class Player
{
    /// <summary>How the body is carried: on its legs, or flown as an aeroplane.</summary>
    public MovementMode Mode { get; set; }

    /// <summary>An aeroplane's roll into its turn, in radians; 0 flies level, above 0 banks right.</summary>
    public float Bank { get; private set; }

    /// <summary>An aeroplane's climb, in voxels a second; below 0 it dives.</summary>
    public float Speed { get; private set; }

    /// <summary>The turn of the gait: the stride wheel on foot, the propeller aloft.</summary>
    public float GaitPhase => Mode == MovementMode.Airplane ? _propeller : WalkPhase;

    /// <summary>The stride wheel, as the footfalls and the drawn legs read it.</summary>
    public float StepPhase
    {
        get => WalkPhase;
        set => WalkPhase = value;
    }

    /// <summary>Seconds until the next footfall may sound.</summary>
    public float StepStrideTimer { get; set; }

    /// <summary>Seconds until the next splash may sound.</summary>
    public float StepSplashTimer { get; set; }

    /// <summary>Whether the legs were carrying the body on the last step.</summary>
    public bool StepWasMoving { get; set; }

    /// <summary>Standing still with the stride wheel let down.</summary>
    public bool IsResting => !StepWasMoving && WalkPhase == 0f;

    /// <summary>The fall's acceleration, for the tuning that reads it.</summary>
    internal static float FallAcceleration => Gravity;

    // An aeroplane banks to 0.9 rad, climbs at 10 m/s and cruises at 25 m/s; bank and climb
    // follow the keys four times a second, and a bank of 1 rad turns it half a radian a second.
    const float AirMaxBank = 0.9f;
    const float AirEase = 4f;
    const float AirTurn = 0.5f;
    static readonly float AirClimb = WorldScale.ToVoxels(10f);
    static readonly float AirCruise = WorldScale.ToVoxels(25f);

    float _propeller;

    /// <summary>
    /// One fixed step: the keys turned along the camera's yaw and walked through the world, or,
    /// for an aeroplane, flown without reading the world at all.
    /// </summary>
    public void Step(IVoxelSource world, StepInput input, float dt)
    {
        if (Mode == MovementMode.Airplane)
        {
            Fly(input, dt);
            return;
        }

        var forward = new Vector3(MathF.Cos(input.CameraYaw), 0f, MathF.Sin(input.CameraYaw));
        var right = new Vector3(-MathF.Sin(input.CameraYaw), 0f, MathF.Cos(input.CameraYaw));
        var wish = forward * input.MoveX + right * input.MoveZ;
        if (wish.LengthSquared() > 1f) wish = Vector3.Normalize(wish);
        Update(world, dt, wish, input.Jump);

        StepStrideTimer = MathF.Max(0f, StepStrideTimer - dt);
        StepSplashTimer = MathF.Max(0f, StepSplashTimer - dt);
        var flat = new Vector2(Velocity.X, Velocity.Z);
        bool moving = wish.LengthSquared() > 1e-4f || flat.LengthSquared() > 1e-4f;
        // Legs that stop walking let the stride wheel down, so a body at rest stands square.
        if (!moving) WalkPhase = 0f;
        StepWasMoving = moving;
    }

    /// <summary>Puts the eye straight onto the body, with none of a step-up's lag left.</summary>
    public void SnapCamera() => EyeLag = 0f;

    // An aeroplane's tick: it rolls toward the stick and levels off without it, climbs on the
    // pull and settles back without it, turns by its bank and carries on along its heading.
    void Fly(StepInput input, float dt)
    {
        float blend = 1f - MathF.Exp(-AirEase * dt);
        Bank += (Math.Clamp(input.MoveX, -1f, 1f) * AirMaxBank - Bank) * blend;
        Speed += (Math.Clamp(input.Ascend, -1f, 1f) * AirClimb - Speed) * blend;
        Facing += Bank * AirTurn * dt;
        VisualFacing = Facing;
        _body.Velocity = new Vector3(MathF.Cos(Facing) * AirCruise, Speed, MathF.Sin(Facing) * AirCruise);
        _body.Position += _body.Velocity * dt;
        _propeller = (_propeller + AirCruise * dt) % MathF.Tau;
        _fallFrom = null;
    }
}
