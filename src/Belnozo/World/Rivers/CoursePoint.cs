namespace Belnozo.World.Rivers;

/// <summary>One vertex of the computed lattice river course.</summary>
public record struct CoursePoint(
    float X,
    float Z,
    int Node,
    float Q,
    CoursePointFlags Flags)
{
    /// <summary>
    /// Node value for a point that is not on a lattice node.
    /// </summary>
    public const int OffLattice = -1;
    public bool IsPin => (Flags & CoursePointFlags.Pin) != 0;
}
