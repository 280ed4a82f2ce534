/*
 * Categories of keep-out offender, from placed features to terrain such as water.
 */
namespace Belnozo.World.Homesteads;

public enum OffenderKind
{
    Village,
    Poi,
    Dungeon,
    Road,
    Bridge,
    Tunnel,
    Story,
    Travel,
    Unknown,
    Instance,
    Edge,
    Middle,
    Water,
    Unstandable,
    Unsurveyed
}
