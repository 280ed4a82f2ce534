using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// One gatehouse read back from a village's wall: its tower centre, the tower's own
/// footprint, the archway's, and the gates it opens.
internal sealed record WallGatehouse(
    (int X, int Z) Centre,
    RectI Box,
    RectI Arch,
    IReadOnlyList<(int X, int Z)> Gates);
