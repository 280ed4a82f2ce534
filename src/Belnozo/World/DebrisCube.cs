/*
 * Mutable state for one piece of debris; Gone is its single derived value.
 */
using System.Numerics;

namespace Belnozo.World;

public struct DebrisCube
{
    public BlockType Block;
    public float Angle;
    public float Spin;
    public float Height;
    public float Radius;
    public float Age;
    public float RiseSeconds;
    public bool Flung;
    public Vector3 Offset;
    public Vector3 Velocity;
    public float Fade;
    /// <summary>
    /// Gone needs both: a cube that was never flung never counts as gone, however faded.
    /// </summary>
    public readonly bool Gone => Flung && Fade >= 1f;
}
