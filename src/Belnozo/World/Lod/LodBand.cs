namespace Belnozo.World.Lod;

/// <summary>
/// One band of the LOD ring with its settled values. The inner band has InnerChunks=0.
/// </summary>
public sealed class LodBand
{
    /// <summary>
    /// Level together with TileChunks sets the band's grid. InnerChunks and OuterChunks only give
    /// hysteresis, since selection always starts its inner half at zero.
    /// </summary>
    public required LodLevel Level;
    public required int Stride;
    /// <summary>Grid tile span in chunks, the band's stride (32 cells of Stride blocks).</summary>
    public required int TileChunks;
    /// <summary>Hysteresis only. 0 for the inner band (always drawn)</summary>
    public required int InnerChunks;
    public required int OuterChunks;

    /// <summary>Same value as TileChunks.</summary>
    public int MarginChunks => TileChunks;

    /// <summary>Selection inner half. 0 for all bands (inner band always visible).</summary>
    public int SelectInnerChunks => 0;

    /// <summary>
    /// Only the two coarsest levels count as land-only. L1, L2 and L3 return false here.
    /// </summary>
    public bool LandOnly => Level is LodLevel.L4 or LodLevel.L5;
}
