using Belnozo.World.Farlands;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The world generator: the landform, its climate and biomes, the rivers cut into it, and the
/// features planned over it, answered column by column and laid chunk by chunk. Every answer is a
/// pure function of the seed and the published rings, so a seed always gives the same world.
/// </summary>
/// <remarks>
/// The pieces: this file builds the generator and wires its planners; <c>.Landform</c> holds the
/// bare landform, climate and biomes; <c>.Rivers</c> the drainage network drawn into it;
/// <c>.Columns</c> the shaped columns and the chunks laid from them; <c>.Trees</c> the trees
/// grown on them; <c>.Farlands</c> the far lands past the ring 4/5 line.
/// </remarks>
public sealed partial class TerrainGenerator : ITerrainSampler
{
    /// <summary>The sea's surface: every column at or under it that no river owns is sea.</summary>
    public const int Sea = 92;

    /// <summary>
    /// A planned world on the default landform: villages, the roads between them, wild places and
    /// dungeons, and the far lands past the outer ring.
    /// </summary>
    public TerrainGenerator(int seed)
        : this(seed, TerrainDials.DefaultLandform)
    {
    }

    /// <summary>A planned world on the given landform.</summary>
    public TerrainGenerator(int seed, LandformKind landform)
        : this(seed, landform, plans: true, farlands: true, FarFault.None)
    {
    }

    private TerrainGenerator(int seed, LandformKind landform, bool plans, bool farlands, FarFault fault)
    {
        Seed = seed;
        Landform = landform;
        Plans = plans;
        FarlandsOn = farlands;
        FarlandsFault = fault;
        Corruption = new BiomeCorruption(seed);
        _continent = new Noise(seed + 1);
        _hills = new Noise(seed + 2);
        _range = new Noise(seed + 3);
        _detail = new Noise(seed + 4);
        _temperature = new Noise(seed + 5);
        _humidity = new Noise(seed + 6);
        _terrace = new Noise(seed + 7);
        _peaks = new Noise(seed + 8);
        _chasm = new Noise(seed + 9);
        _bloom = new Noise(seed + 10);
        _coast = new Noise(seed + 11);
        LandformSampler = new BareLand(this);
        VillageGround = this;
        // The far lands answer their village islands' own ground where they stand.
        WireVillageGround();
        Isles = new SkyIsles(seed, this);
        Settlements = new SettlementSites(seed, VillageGround, Isles);
        Features = new FeaturePlanner(seed, this);
        if (plans) RegisterPlanners();
    }

    /// <summary>Registers the sources a planned world plans from, in their planning order.</summary>
    partial void RegisterPlanners();

    /// <summary>
    /// The same world with nothing planned on it: the bare ground, rivers and trees, for views
    /// that register their own sources, or none.
    /// </summary>
    public static TerrainGenerator Unplanned(int seed) =>
        new(seed, TerrainDials.DefaultLandform, plans: false, farlands: true, FarFault.None);

    /// <summary>A planned world with the far lands switched on or off.</summary>
    public static TerrainGenerator WithFarlands(int seed, bool farlands) =>
        new(seed, TerrainDials.DefaultLandform, plans: true, farlands, FarFault.None);

    /// <summary>A planned world with no far lands: the slab runs on past the ring 4/5 line.</summary>
    public static TerrainGenerator WithoutFarlands(int seed) => WithFarlands(seed, false);

    /// <summary>A planned world whose far lands carry a measurement rig's fault switches.</summary>
    internal static TerrainGenerator WithFarlandsFault(int seed, FarFault fault) =>
        new(seed, TerrainDials.DefaultLandform, plans: true, farlands: true, fault);

    /// <summary>
    /// An unplanned world drowned to an even sea floor at <paramref name="floor"/>: open water
    /// everywhere, for scenes set at sea.
    /// </summary>
    public static TerrainGenerator OpenSea(int seed, int floor)
    {
        var sea = new TerrainGenerator(seed, TerrainDials.DefaultLandform, plans: false, farlands: false, FarFault.None);
        sea._seaFloor = Math.Min(floor, Sea - 1);
        return sea;
    }

    public int Seed { get; }

    public LandformKind Landform { get; }

    /// <summary>Whether the world plans villages, roads, wild places and dungeons.</summary>
    public bool Plans { get; }

    /// <summary>Whether the far lands stand past the ring 4/5 line.</summary>
    public bool FarlandsOn { get; }

    /// <summary>A measurement rig's fault switches; none in a shipped world.</summary>
    internal FarFault FarlandsFault { get; }

    public int SeaLevel => Sea;

    /// <summary>The far rings' biome corruption.</summary>
    public BiomeCorruption Corruption { get; }

    /// <summary>Every planned feature, cell by cell.</summary>
    public FeaturePlanner Features { get; }

    /// <summary>Where the villages stand.</summary>
    public SettlementSites Settlements { get; }

    /// <summary>The islands floating over the world.</summary>
    public SkyIsles Isles { get; }

    /// <summary>
    /// The ground villages are sited and built on: the generator's own answers, except that a
    /// village island in the far lands answers its own surface.
    /// </summary>
    public ITerrainSampler VillageGround { get; private set; }

    /// <summary>Sets <see cref="VillageGround"/> to the far lands' village branch, where they are built.</summary>
    partial void WireVillageGround();

    /// <summary>The bare landform as a terrain sampler: no rivers, lakes or chasms cut into it.</summary>
    public ITerrainSampler LandformSampler { get; }

    /// <summary>The landform the drainage network is built for.</summary>
    public RiverLandform NetworkLandform => Landform == LandformKind.Terraced ? RiverLandform.Terraced : RiverLandform.Legacy;

    /// <summary>The bare landform answering as a sampler, for siting that must not wait on rivers.</summary>
    private sealed class BareLand(TerrainGenerator generator) : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => generator.LandformHeight(wx, wz);

        public int LandformHeight(int wx, int wz) => generator.LandformHeight(wx, wz);

        public Biome NaturalBiome(int wx, int wz) => generator.LandformBiome(wx, wz);

        public bool IsRiver(int wx, int wz) => false;

        public int SeaLevel => Sea;
    }
}
