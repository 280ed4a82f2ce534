/*
 * Pairs an index with positioned blocks; both must be set when created and cannot change
 * afterward.
 */
using Belnozo.World;

namespace Belnozo.Entities;

public sealed class HomeDoorShape
{
    public required int Index { get; init; }
    public required (int X, int Y, int Z, BlockType Block)[] Cells { get; init; }
}
