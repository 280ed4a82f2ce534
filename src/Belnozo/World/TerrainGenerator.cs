using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The world generator: the landform, its climate and biomes, the rivers cut into it, and the
/// features planned over it, answered column by column and laid chunk by chunk. Every answer is a
/// pure function of the seed and the published rings, so a seed always gives the same world.
/// </summary>
public sealed partial class TerrainGenerator : ITerrainSampler
{
    public TerrainGenerator(int seed, LandformKind landform = TerrainDials.DefaultLandform)
    {
        Seed = seed;
        Landform = landform;
    }

    public int Seed { get; }

    public LandformKind Landform { get; }

    public int SeaLevel => 92;

    public int NaturalHeight(int wx, int wz) => SeaLevel;

    public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

    public bool IsRiver(int wx, int wz) => false;
}
