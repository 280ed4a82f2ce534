/*
 * A value record describing one sea body by kind, node counts, key nodes and flags.
 */
namespace Belnozo.World.Rivers;

public record struct SeaBody(
    int Id, SeaKind Kind,
    int NodeCount, int LowestNode, int PourNode,
    bool TouchesBorder, int Inlet, bool Fed);
