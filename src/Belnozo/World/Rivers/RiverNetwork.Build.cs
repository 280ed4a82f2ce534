namespace Belnozo.World.Rivers;

public sealed partial class RiverNetwork
{
    /// <summary>Builds the drawn network for a drainage.</summary>
    public static RiverNetwork Build(Drainage drainage, TerrainGenerator generator, RingsSnapshot rings, int threads = 0,
        SitingContext? siting = null) =>
        RiverNetworkGeometry.Build(drainage, generator, rings, threads, siting);
}
