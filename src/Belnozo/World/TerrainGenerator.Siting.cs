namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>
    /// Where a column sits, in one shaping: the biome its laid ground carries and the top solid
    /// block's height (-1 over open sky).
    /// </summary>
    public (Biome Layer, int Ground) Siting(int wx, int wz)
    {
        ShapedAt(wx, wz, out var shape, out var biome);
        return (biome, shape.Height);
    }
}
