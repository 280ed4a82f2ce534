namespace Belnozo.World.Homesteads;

/// The walls' ground read once: the cells they stand on, the cells they solidly close,
/// and the gatehouses through them.
internal sealed record WallGround(
    RunSet Footprint,
    RunSet Solid,
    IReadOnlyList<WallGatehouse> Gatehouses);
