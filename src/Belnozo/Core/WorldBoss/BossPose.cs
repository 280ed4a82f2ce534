/*
 * Places a boss in the world: local points are scaled, rotated by its angles, then offset by
 * Position.
 */
using System.Numerics;

namespace Belnozo.Core.WorldBoss;

public struct BossPose
{
    public Vector3 Position;

    public float Facing;
    public float Pitch;
    public float Roll;
    public float Scale;
    /// <summary>
    /// Negating Facing makes local +X land on Ahead; for example, Facing π/2 turns +X into +Z.
    /// </summary>
    public readonly Matrix4x4 Turn =>
        Matrix4x4.CreateScale(Scale)
        * Matrix4x4.CreateRotationZ(Pitch)
        * Matrix4x4.CreateRotationX(Roll)
        * Matrix4x4.CreateRotationY(-Facing);
    public readonly Vector3 World(Vector3 local) => Position + Vector3.Transform(local, Turn);
    public readonly Vector3 Ahead => new(MathF.Cos(Facing), 0f, MathF.Sin(Facing));
}
