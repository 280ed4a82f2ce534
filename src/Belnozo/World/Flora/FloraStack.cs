using Belnozo;

namespace Belnozo.World.Flora;

/// <summary>
/// One column's run of stacked plant parts — STRUCT_OF_ARRAYS.txt §3.5.
/// Allocation-free. `Kind` is the recognized composition
/// (FloraStacks.KindOf); `BaseY`/`Height` are the run's vertical extent
/// (for a one-cell kind: the ground layer and 1); `Bloom` is a plant's
/// TOP voxel — the bloom or seed cap — which is what holes report.
/// The other voxels, stem or leaf, have no pick identity: a plant is
/// one thing.
/// </summary>
public readonly record struct FloraStack(
    FloraKind Kind,
    FloraCategory Category,
    int BaseY,
    int Height,
    BlockType Bloom)
{
    /// <summary>
    /// The empty stack: no kind, no category, zero extent, and air as its top voxel, so IsPlant
    /// reads false.
    /// </summary>
    public static readonly FloraStack None = new(FloraKind.None, FloraCategory.None, 0, 0, BlockType.Air);

    /// <summary>
    /// Only Kind decides whether this is a plant; Category and Bloom are not consulted.
    /// </summary>
    public bool IsPlant => Kind != FloraKind.None;
}
