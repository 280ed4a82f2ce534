using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// One block of stone spike standing out of the ground for a while: drawn risen from the block at
/// (X, Y, Z), <see cref="Lift"/> blocks tall, until its age reaches its life.
/// </summary>
public struct SpikeGhost
{
    public int X;
    public int Y;
    public int Z;
    public BlockType Block;
    public int Lift;
    public float Life;
    public float Age;
}
