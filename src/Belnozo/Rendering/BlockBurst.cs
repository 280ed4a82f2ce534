using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// A piece's exploded view: every bursting block moves out from the piece's middle in proportion to
/// how far it stands from it, so neighbours open a set gap apart and nothing turns - the shader's
/// burst, worked on the CPU.
/// </summary>
public sealed class BlockBurst
{
    private BlockBurst(Vector3 middle) => Middle = middle;

    /// <summary>The middle the blocks spread out from (uFxCentre).</summary>
    public Vector3 Middle { get; }

    public static BlockBurst Of(ModelBlocks blocks) => new(blocks.Centre);

    /// <summary>
    /// How far the block centred at <paramref name="centre"/> has moved when the piece is
    /// <paramref name="apart"/> open; past fully open it moves no further.
    /// </summary>
    public Vector3 Offset(Vector3 centre, double apart)
    {
        var (x, y, z) = ModelBlocks.KeyOf(centre);
        var named = new Vector3(x, y, z) * 0.5f;
        return (named - Middle) * BurstLaw.Gap * (float)Math.Clamp(apart, 0.0, 1.0);
    }
}
