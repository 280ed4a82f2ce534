/*
 * Byte enums for a river bed's kind and the route it chose; BedRoute puts None last.
 */
namespace Belnozo.World.Rivers;

public enum BedKind : byte { Mouth, IntoLagoon, StraitLagoonEnd, StraitOceanEnd }

/// <summary>Which route the bed chose.</summary>
public enum BedRoute : byte
{
    Straight,
    AlongTheSea,
    ToTheStrait,
    Lowest,
    AlreadyThere,
    None,
}
