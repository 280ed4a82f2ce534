using System.Numerics;

namespace Belnozo.World.Flora;

/// <summary>
/// One authored colour variant of a flora piece: a primary, secondary and accent colour as plain RGB floats, and the
/// optional card and surface block types it applies to.
/// </summary>
public sealed record FloraColourSet(string Id,
    Vector3 Primary, Vector3 Secondary, Vector3 Accent,
    BlockType? Card, BlockType? Surface)
{
    /// <summary>The set's index in its piece's <see cref="FloraPiece.ColourSets"/>.</summary>
    public int Index { get; init; }
}
