/*
 * Declares value records for the rig: a pose made of float parameters, a private blade orientation
 * that either composes three rotations or uses a supplied matrix instead, and internal
 * floor-clearance settings with optional arrays of float pairs.
 */
using System;
using System.Numerics;

namespace Belnozo.Rendering;

public sealed partial class CharacterRig : IDisposable
{
    /// <summary>
    /// Only the first five values must be given; every later parameter defaults to 0.
    /// </summary>
    public readonly record struct Pose(
        float LegLeft, float LegRight,
        float ArmLeft, float ArmRight,
        float ArmYaw,
        float TorsoYaw = 0f,
        float Bob = 0f,
        float LiftLeft = 0f,
        float LiftRight = 0f,
        float ArmYawLeft = 0f,
        float BodyPitch = 0f,
        float LegSideLeft = 0f,
        float LegSideRight = 0f,
        float WaistTwist = 0f,
        float WaistBend = 0f,
        float WaistSide = 0f,
        float Turn = 0f,
        float Shift = 0f,
        float Grip = 0f);

    private readonly record struct BladeAttitudeOf(float Roll, float PitchZ, float Yaw, Matrix4x4? Blow)
    {
        public Matrix4x4 Apply(in Matrix4x4 chain)
        {
            if (!Blow.HasValue)
            {
                // System.Numerics uses row vectors, so a point is transformed by chain first, then
                // the Roll turn about Y, the PitchZ turn about Z, and the Yaw turn about Y last.
                return chain * Matrix4x4.CreateRotationY(Roll) * Matrix4x4.CreateRotationZ(PitchZ) * Matrix4x4.CreateRotationY(Yaw);
            }
            // A Blow matrix replaces the three angles completely, so Roll, PitchZ and Yaw are
            // ignored here.
            return chain * Blow.Value;
        }
    }

    /// <summary>
    /// SolidFloorMetres defaults to NaN rather than zero, CarryWeight defaults to 1, and each array
    /// member defaults to null.
    /// </summary>
    internal readonly record struct FloorGuard(float HandMetres, float LengthMetres, float FloorMetres, System.ValueTuple<float, float>[] Head = null, System.ValueTuple<float, float>[] Hull = null, float Seek = 0f, float SeekFloorMetres = 0f, float SeekPitch = 0f, System.ValueTuple<float, float>[] Carry = null, float CarryFloorMetres = 0f, float SolidFloorMetres = float.NaN, float CarryWeight = 1f, System.ValueTuple<float, float>[] Edge = null);
}
