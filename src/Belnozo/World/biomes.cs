using System;
using System.Text;
using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// One tone among those around a spot: a block whose colour is laid over the holder's
/// own between two intensities.
/// </summary>
public readonly record struct ToneBand(BlockType Block, float Lo, float Hi)
{
    /// <summary>
    /// Air marks "no tone". Any is false only for Air, whatever Lo and Hi hold.
    /// </summary>
    public static readonly ToneBand None = new(BlockType.Air, 0f, 0f);
    public bool Any => Block != BlockType.Air;
}

/// <summary>
/// The surface's own work with colour, as a single description a renderer walks without
/// knowing what asked for it. Three gestures, one of which is to do nothing:
///
///   None — the holder is the colour of every dirt.
///
///   Blob — relationships that fall off with distance, each a soft lead toward somewhere
///   it is not a boundary. A is required; B never replaces it.
///
///   Vein — ONE colour runs across the ground in parallel bands at a world azimuth,
///   over the holder's ordinary dirt, held down to A alone.
/// </summary>
public readonly record struct SurfaceTone(
    ToneMode Mode,
    float ScaleXMetres, float ScaleZMetres,
    float BearingDegrees,
    ToneBand A, ToneBand B)
{
    /// <summary>
    /// The scale of 34 matches the default scale the biomes pass to Blob(), though in None mode it
    /// is not used for any colour.
    /// </summary>
    public static readonly SurfaceTone None = new(ToneMode.None, 34f, 34f, 0f, ToneBand.None, ToneBand.None);

    /// <summary>The round relationship: one scale on both axes and no bearing.</summary>
    public static SurfaceTone Blob(float scale, ToneBand a, ToneBand? b = null) => new(
        ToneMode.Blob, scale, scale, 0f, a, b ?? ToneBand.None);
}

/// <summary>
/// What lives on the ground and in the trees, and how much of it — a relationship between
/// the kinds of cover, read at each surface cell.
/// </summary>
public readonly record struct CoverMix(float Fern, float Mushroom, float Dry, float Grass)
{
    /// <summary>
    /// The four shares add to 1.0.
    /// </summary>
    public static readonly CoverMix Default = new(Fern: 0.16f, Mushroom: 0.06f, Dry: 0.12f, Grass: 0.66f);

    /// <summary>
    /// A biome that names none of its own has every share at zero.
    /// </summary>
    public bool IsDefault => Fern == 0f && Mushroom == 0f && Dry == 0f && Grass == 0f;
}

/// <summary>
/// A biome's personality.
/// </summary>
public readonly struct BiomeInfo
{
    public readonly BlockType Surface, Filler, Trunk, Leaves;
    public readonly float TreeDensity;
    public readonly TreeShape Shape;
    public readonly float MinTreeHeight, MaxTreeHeight;
    public readonly float FloraDensity, FlowerShare, Relief;
    public readonly BlockType Mantle, Crown;
    public readonly SurfaceTone Tone;
    public readonly CoverMix Cover;

    /// <summary>
    /// Mantle defaults to Snow and Crown to LeavesCanopy. Tone and Cover default to zero-filled
    /// structs, where Cover is read as "use CoverMix.Default".
    /// </summary>
    public BiomeInfo(BlockType surface, BlockType filler, BlockType trunk, BlockType leaves,
        float treeDensity, TreeShape shape, float minTreeHeight, float maxTreeHeight,
        float floraDensity, float flowerShare, float relief,
        BlockType mantle = BlockType.Snow, BlockType crown = BlockType.LeavesCanopy,
        SurfaceTone tone = default, CoverMix cover = default)
    {
        Surface = surface; Filler = filler; Trunk = trunk; Leaves = leaves;
        TreeDensity = treeDensity; Shape = shape;
        MinTreeHeight = minTreeHeight; MaxTreeHeight = maxTreeHeight;
        FloraDensity = floraDensity; FlowerShare = flowerShare;
        Relief = relief;
        Mantle = mantle; Crown = crown;
        Tone = tone;
        Cover = cover;
    }

    /// <summary>
    /// The mix a cell picks with — the biome's own where it has one, the default where it
    /// doesn't, so no reader above ever branches on which kind of biome this is.
    /// </summary>
    public CoverMix CoverInForce => Cover.IsDefault ? CoverMix.Default : Cover;

    /// <summary>
    /// The highest ground the sea still covers: a column whose top is at or under this stands
    /// in water.
    /// </summary>
    public const int WaterWhenBelow = TerrainGenerator.Sea - 1;
}

public static class Biomes
{
    /// <summary>
    /// Sized by the count of Biome values and indexed by (int)b, so this relies on Biome values
    /// running from zero without gaps. A biome left unassigned below reads back as a zero-filled
    /// BiomeInfo, not an error.
    /// </summary>
    static readonly BiomeInfo[] Table = new BiomeInfo[Enum.GetValues<Biome>().Length];

    public const float ClutterFloor = 0.03f;
    static Biomes()
    {
        // These shared tones are reused by WickedPlains and Hollows, so changing one changes every biome
        // that holds it.
        SurfaceTone plainsTone = SurfaceTone.Blob(34f, new(BlockType.GrassPlainsDry, 0.10f, 1f));
        SurfaceTone forestTone = SurfaceTone.Blob(34f, new(BlockType.GrassForestDeep, 0.10f, 1f));
        Table[(int)Biome.Ocean] = new BiomeInfo(
            BlockType.Sand, BlockType.Sand, BlockType.Air, BlockType.Air,
            treeDensity: 0f, shape: TreeShape.None, minTreeHeight: 0f, maxTreeHeight: 0f,
            floraDensity: 0f, flowerShare: 0f, relief: 0.5f);
        Table[(int)Biome.Beach] = new BiomeInfo(
            BlockType.Sand, BlockType.Sand, BlockType.Air, BlockType.Air,
            treeDensity: 0f, shape: TreeShape.None, minTreeHeight: 0f, maxTreeHeight: 0f,
            floraDensity: 0.02f, flowerShare: 0f, relief: 0.4f);
        Table[(int)Biome.Plains] = new BiomeInfo(
            BlockType.GrassPlains, BlockType.Dirt, BlockType.Wood, BlockType.LeavesOak,
            treeDensity: 0.16f, shape: TreeShape.Canopy, minTreeHeight: 14f, maxTreeHeight: 26f,
            floraDensity: 0.11f, flowerShare: 0.3f, relief: 1.55f,
            tone: plainsTone);
        Table[(int)Biome.Forest] = new BiomeInfo(
            BlockType.GrassForest, BlockType.Dirt, BlockType.Wood, BlockType.LeavesOak,
            treeDensity: 0.62f, shape: TreeShape.Canopy, minTreeHeight: 16f, maxTreeHeight: 30f,
            floraDensity: 0.14f, flowerShare: 0.1f, relief: 1.25f,
            tone: forestTone);
        Table[(int)Biome.Scourlands] = new BiomeInfo(
            BlockType.Sand, BlockType.Sandstone, BlockType.DryTuft, BlockType.Air,
            treeDensity: 0.05f, shape: TreeShape.Spire, minTreeHeight: 2f, maxTreeHeight: 5f,
            floraDensity: 0.02f, flowerShare: 0.35f, relief: 1.1f);
        Table[(int)Biome.Mountains] = new BiomeInfo(
            BlockType.GrassTundra, BlockType.Stone, BlockType.PineWood, BlockType.LeavesPine,
            treeDensity: 0.14f, shape: TreeShape.Pine, minTreeHeight: 10f, maxTreeHeight: 20f,
            floraDensity: ClutterFloor, flowerShare: 0.2f, relief: 2.4f);
        Table[(int)Biome.MegaMountains] = new BiomeInfo(
            BlockType.Stone, BlockType.Stone, BlockType.PineWood, BlockType.LeavesPine,
            treeDensity: ClutterFloor, shape: TreeShape.Pine, minTreeHeight: 8f, maxTreeHeight: 14f,
            floraDensity: 0.01f, flowerShare: 0.05f, relief: 3.1f);
        Table[(int)Biome.FloatingIslands] = new BiomeInfo(
            BlockType.GrassForestDeep, BlockType.Dirt, BlockType.PineWood, BlockType.LeavesPine,
            treeDensity: 0.2f, shape: TreeShape.Pine, minTreeHeight: 9f, maxTreeHeight: 18f,
            floraDensity: 0.06f, flowerShare: 0.12f, relief: 1f);
        Table[(int)Biome.WickedPlains] = new BiomeInfo(
            BlockType.GrassPlains, BlockType.Dirt, BlockType.Wood, BlockType.Air,
            treeDensity: 0.07f, shape: TreeShape.Canopy, minTreeHeight: 15f, maxTreeHeight: 28f,
            floraDensity: 0.13f, flowerShare: 0.02f, relief: 1.55f,
            crown: BlockType.Air,
            tone: plainsTone);
        Table[(int)Biome.Sporewood] = new BiomeInfo(
            BlockType.Mycelium, BlockType.Dirt, BlockType.PineWood, BlockType.MushroomCap,
            treeDensity: 0.85f, shape: TreeShape.Cap, minTreeHeight: 24f, maxTreeHeight: 31f,
            floraDensity: 0.3f, flowerShare: 0f, relief: 1.25f,
            tone: SurfaceTone.Blob(34f, new(BlockType.OreSpent, 0.14f, 1f)),
            cover: new CoverMix(Fern: 0.16f, Mushroom: 0.76f, Dry: 0f, Grass: 0.08f));
        Table[(int)Biome.Desert] = new BiomeInfo(
            BlockType.RedSand, BlockType.Sandstone, BlockType.Basalt, BlockType.Air,
            treeDensity: 0.09f, shape: TreeShape.Cactus, minTreeHeight: 4f, maxTreeHeight: 11f,
            floraDensity: ClutterFloor, flowerShare: 0f, relief: 1.7f,
            mantle: BlockType.Air,
            tone: new SurfaceTone(ToneMode.Blob, ScaleXMetres: 380f, ScaleZMetres: 42f, BearingDegrees: 30f,
                new(BlockType.Sandstone, 0.02f, 1f), ToneBand.None),
            cover: new CoverMix(Fern: 0f, Mushroom: 0f, Dry: 1f, Grass: 0f));
        Table[(int)Biome.Whitepan] = new BiomeInfo(
            BlockType.SaltCrust, BlockType.Clay, BlockType.Air, BlockType.Air,
            treeDensity: 0f, shape: TreeShape.None, minTreeHeight: 0f, maxTreeHeight: 0f,
            floraDensity: 0f, flowerShare: 0f, relief: 0.15f,
            mantle: BlockType.Air,
            tone: new SurfaceTone(ToneMode.Vein, ScaleXMetres: 11f, ScaleZMetres: 11f, BearingDegrees: 0f,
                new(BlockType.Clay, 0f, 0.055f), ToneBand.None));
        Table[(int)Biome.Glasswaste] = new BiomeInfo(
            BlockType.Gravel, BlockType.Stone, BlockType.PineWood, BlockType.LeavesCanopy,
            treeDensity: 0.22f, shape: TreeShape.Spire, minTreeHeight: 4f, maxTreeHeight: 11f,
            floraDensity: 0f, flowerShare: 0f, relief: 1.15f,
            tone: SurfaceTone.Blob(34f, new(BlockType.CrystalBloom, 0.34f, 1f), new ToneBand(BlockType.OreSpent, 0.02f, 0.34f)));
        Table[(int)Biome.Ashpeaks] = new BiomeInfo(
            BlockType.Soot, BlockType.Gravel, BlockType.Soot, BlockType.LeavesSavanna,
            treeDensity: 0.09f, shape: TreeShape.Pine, minTreeHeight: 8f, maxTreeHeight: 16f,
            floraDensity: 0f, flowerShare: 0f, relief: 2.4f,
            mantle: BlockType.Soot,
            tone: SurfaceTone.Blob(34f, new(BlockType.Lava, -1f, -0.46f), new ToneBand(BlockType.Basalt, 0.12f, 1f)));
        Table[(int)Biome.Tundra] = new BiomeInfo(
            BlockType.Snow, BlockType.Snow, BlockType.Air, BlockType.Air,
            treeDensity: 0f, shape: TreeShape.None, minTreeHeight: 0f, maxTreeHeight: 0f,
            floraDensity: 0f, flowerShare: 0f, relief: 0.85f,
            tone: SurfaceTone.Blob(60f, new(BlockType.Ice, 0.30f, 1f)));
        Table[(int)Biome.Rimefall] = new BiomeInfo(
            BlockType.Gravel, BlockType.Stone, BlockType.PineWood, BlockType.Air,
            treeDensity: 0.05f, shape: TreeShape.Spire, minTreeHeight: 6f, maxTreeHeight: 14f,
            floraDensity: 0f, flowerShare: 0f, relief: 0.35f,
            mantle: BlockType.Air,
            tone: SurfaceTone.Blob(80f, new(BlockType.OreSpent, 0.22f, 1f)));
        Table[(int)Biome.Shallows] = new BiomeInfo(
            BlockType.Clay, BlockType.Clay, BlockType.PineWood, BlockType.Air,
            treeDensity: 0.34f, shape: TreeShape.Spire, minTreeHeight: 7f, maxTreeHeight: 16f,
            floraDensity: 0.09f, flowerShare: 0.18f, relief: 0.45f,
            mantle: BlockType.Air,
            tone: SurfaceTone.Blob(34f, new(BlockType.Gravel, 0.10f, 1f)));
        Table[(int)Biome.Stormcrown] = new BiomeInfo(
            BlockType.GrassTundra, BlockType.Stone, BlockType.PineWood, BlockType.LeavesSavanna,
            treeDensity: 0.08f, shape: TreeShape.Pine, minTreeHeight: 4f, maxTreeHeight: 9f,
            floraDensity: 0.05f, flowerShare: 0.06f, relief: 1.3f,
            mantle: BlockType.Air,
            tone: SurfaceTone.Blob(34f, new(BlockType.Gravel, 0.12f, 1f)));
        Table[(int)Biome.Hollows] = new BiomeInfo(
            BlockType.GrassPlains, BlockType.Dirt, BlockType.Wood, BlockType.LeavesOak,
            treeDensity: 0.1f, shape: TreeShape.Canopy, minTreeHeight: 12f, maxTreeHeight: 22f,
            floraDensity: 0.14f, flowerShare: 0.45f, relief: 1f,
            mantle: BlockType.Air,
            tone: plainsTone);
    }

    /// <summary>
    /// Throws IndexOutOfRangeException for a value outside the enum's range.
    /// </summary>
    public static BiomeInfo Get(Biome b) => Table[(int)b];

    /// <summary>
    /// This is a strict comparison, so biomes whose flora sits exactly at ClutterFloor get no
    /// fallen logs. That covers Mountains and Desert, at 0.03.
    /// </summary>
    public static bool HasFallenLogs(Biome b) => Get(b).FloraDensity > ClutterFloor;

    /// <summary>
    /// The id as it reads — "MangroveSwamp" becomes "Mangrove Swamp".
    /// </summary>
    public static string Readable(Biome b) => Readable(b.ToString());

    /// <summary>
    /// A space goes before every upper-case letter after the first. "SaltFlats" becomes "Salt
    /// Flats", while runs of capitals split letter by letter, so "ABC" becomes "A B C". An empty id
    /// gives an empty string.
    /// </summary>
    public static string Readable(string id)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            if (i > 0 && char.IsUpper(id[i])) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }
}

/// <summary>
/// A palette touch: a tint and a pull toward a target colour for a whole kind of stuff.
/// </summary>
public readonly record struct Tone(Vector3 Tint, Vector3 Target, float Blend)
{
    public static readonly Tone Keep = new(Vector3.One, Vector3.One, 0f);
    /// <summary>
    /// Blend is zero, so Target never shows and only the multiply applies.
    /// </summary>
    public static Tone Tinted(float r, float g, float b) => new(new(r, g, b), Vector3.One, 0f);
    /// <summary>
    /// Tint is one, so the source passes through unscaled before the pull.
    /// </summary>
    public static Tone Toward(float r, float g, float b, float blend) => new(Vector3.One, new(r, g, b), blend);
    /// <summary>
    /// The source is multiplied by Tint first, then pulled toward Target by Blend. For example,
    /// source (0.5,0.5,0.5) with Toward(1,0,0,0.25) gives (0.625,0.375,0.375). Keep leaves any
    /// colour unchanged, because its Tint is one and its Blend is zero.
    /// </summary>
    public Vector3 Apply(Vector3 source) => Vector3.Lerp(source * Tint, Target, Blend);

    /// <summary>
    /// A movement between two tones. Lerps everything a Tone carries; a half-way tone
    /// passes exactly half of each difference.
    /// </summary>
    public static Tone Lerp(Tone a, Tone b, float t) => new(
        Vector3.Lerp(a.Tint, b.Tint, t),
        Vector3.Lerp(a.Target, b.Target, t),
        float.Lerp(a.Blend, b.Blend, t));
}
