namespace Belnozo.Items;

/// <summary>Which way an island point of interest faces. Default is the zero value, so an island
/// saved before the choice existed keeps it unwritten.</summary>
public enum PoiIslandFacing
{
    Default,
    Turned,
    AsDrawn,
}
