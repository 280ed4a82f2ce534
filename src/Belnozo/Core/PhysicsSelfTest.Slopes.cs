using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A slope of one cut into six-voxel terraces: flat for six columns, then a six-voxel face up
    /// to the next, rising east from <paramref name="level"/> at x 0, the same at every z. Dry
    /// plains, no river.
    /// </summary>
    internal sealed class TerracedSlopeTerrain(int level) : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => level + VoxelWorld.FloorDiv(wx, 6) * 6;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => TerrainGenerator.Sea;
    }
}
