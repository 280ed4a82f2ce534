/*
 * Holds a floor's height Y and its X and Z ranges; Copy returns a separate duplicate.
 */
namespace Belnozo.Items;

public sealed class BuildingFloorMark
{
    public int Y { get; set; }
    public int X0 { get; set; }
    public int X1 { get; set; }
    public int Z0 { get; set; }
    public int Z1 { get; set; }

    public BuildingFloorMark Copy() => new() { Y = Y, X0 = X0, X1 = X1, Z0 = Z0, Z1 = Z1 };
}
