namespace Belnozo.World;

/// <summary>
/// How a landform column reads to the drainage builder: under the sea, on the shore line, or
/// dry land.
/// </summary>
public enum LandformClass
{
    Sea,
    Shore,
    Land,
}

public sealed partial class TerrainGenerator
{
    // The continent field crossing these values raises the mountains: nothing below the first,
    // full mountains past the second. ProbeTerrain reads both by reflection, so they stay const.
    private const float MountainLo = 0.18f;
    private const float MountainHi = 0.42f;

    /// <summary>
    /// Added to the continent field, so a little more of the world is land than sea; the shore
    /// stands where the sum crosses zero.
    /// </summary>
    private const float LandBias = 0.1f;

    /// <summary>Blocks between terrace treads on the terraced landform.</summary>
    private const int TerraceStep = 6;

    /// <summary>Ground at or above this height is mountain country.</summary>
    private const int MountainLine = 160;

    /// <summary>Ground at or above this height is the high peaks.</summary>
    private const int PeakLine = 240;

    /// <summary>How deep a crevasse cuts into the rimefall ice at its deepest.</summary>
    private const int ChasmDepth = 40;

    private readonly Noise _continent;
    private readonly Noise _hills;
    private readonly Noise _range;
    private readonly Noise _detail;
    private readonly Noise _temperature;
    private readonly Noise _humidity;
    private readonly Noise _terrace;
    private readonly Noise _peaks;
    private readonly Noise _chasm;
    private readonly Noise _bloom;
    private readonly Noise _coast;

    /// <summary>An open sea's even floor, or -1 on an ordinary world.</summary>
    private int _seaFloor = -1;

    /// <summary>
    /// One column of the bare landform and what it was made from: the continent field, the
    /// mountain mask, the coast's keep (1 on the shore line, 0 well inland), the drowned
    /// shallows' weight, the climate, and on the terraced landform where the column stands on a
    /// terrace's ramp (0 on a tread, 1 mid-riser).
    /// </summary>
    public readonly record struct LandformSample(
        int Height,
        float Continent,
        float MountainMask,
        float CoastKeep,
        float Drown,
        float Temperature,
        float Humidity,
        float Ramp,
        LandformClass Class);

    /// <summary>The bare landform at a column, under the published rings.</summary>
    public LandformSample LandformAt(int wx, int wz) => LandformAt(wx, wz, WorldRings.Snapshot);

    /// <summary>The bare landform at a column, under the given rings.</summary>
    public LandformSample LandformAt(int wx, int wz, RingsSnapshot rings) =>
        Sample(wx, wz, rings, Landform == LandformKind.Legacy);

    /// <summary>The landform the drainage network is solved on: the same bare landform.</summary>
    public LandformSample LandformForRivers(int wx, int wz, RingsSnapshot rings) => LandformAt(wx, wz, rings);

    /// <summary>The legacy (unterraced) landform's height at a column.</summary>
    public int LegacyLandformHeight(int wx, int wz, RingsSnapshot rings) => Sample(wx, wz, rings, legacy: true).Height;

    /// <summary>The bare landform's height: no river, lake or chasm cut into it.</summary>
    public int LandformHeight(int wx, int wz) => LandformAt(wx, wz).Height;

    /// <summary>The bare landform's height under the given rings.</summary>
    public int LandformHeight(int wx, int wz, RingsSnapshot rings) => LandformAt(wx, wz, rings).Height;

    /// <summary>The biome the bare landform alone would carry.</summary>
    public Biome LandformBiome(int wx, int wz) =>
        BareBiome(LandformHeight(wx, wz), GetTemperature(wx, wz), GetHumidity(wx, wz), wx, wz);

    /// <summary>
    /// The climate's warmth at a column, about -0.6 (polar) to 0.6 (torrid): a field of its own,
    /// independent of height, so a climate's edges do not follow the contours.
    /// </summary>
    public float GetTemperature(int wx, int wz) =>
        1.1f * _temperature.Fbm2(wx * 0.5f / 5000f + 13.7f, wz * 0.5f / 5000f - 4.1f, 3, 2f, 0.5f);

    /// <summary>The climate's wetness at a column, about -0.6 (arid) to 0.6 (sodden).</summary>
    public float GetHumidity(int wx, int wz) =>
        1.1f * _humidity.Fbm2(wx * 0.5f / 4000f - 31.7f, wz * 0.5f / 4000f + 8.3f, 3, 2f, 0.5f);

    /// <summary>
    /// The lowland biome a climate gives: cold is tundra, hot and dry is desert, wet is forest,
    /// and the rest is plains.
    /// </summary>
    public static Biome ClimateBiome(float temperature, float humidity)
    {
        if (temperature < -0.28f) return Biome.Tundra;
        if (temperature > 0.30f && humidity < -0.12f) return Biome.Desert;
        if (humidity > 0.16f) return Biome.Forest;
        return Biome.Plains;
    }

    /// <summary>
    /// The biome a column of this height and climate carries: sea and shore by height, then the
    /// mountains, then the climate's lowland biome as the far rings corrupt it. A land biome the
    /// biome rules do not allow here gives way to their substitute.
    /// </summary>
    private Biome ClassifyBiome(int height, float temperature, float humidity, int wx, int wz)
    {
        Biome bare = BareBiome(height, temperature, humidity, wx, wz);
        return bare is Biome.Ocean or Biome.Beach ? bare : BiomeRules.Substitute(bare, wx, wz);
    }

    /// <summary>The biome a column's height and climate carry before the Gamemaker's biome
    /// rules: a biome switched off still reads as itself here.</summary>
    private Biome BareBiome(int height, float temperature, float humidity, int wx, int wz)
    {
        if (height < Sea) return Biome.Ocean;
        if (height <= Sea + 2) return Biome.Beach;
        if (height >= MountainLine)
        {
            float mask = MountainMask(wx, wz);
            if (Corruption.Crown(wx, wz, mask) > 0.3f) return Biome.Stormcrown;
            if (Corruption.Beyond(wx, wz, 3)) return Biome.Ashpeaks;
            return height >= PeakLine ? Biome.MegaMountains : Biome.Mountains;
        }
        if (Corruption.Drowned(height, wx, wz)) return Biome.Shallows;
        return Corruption.Corrupt(ClimateBiome(temperature, humidity), height, temperature, humidity, wx, wz);
    }

    /// <summary>
    /// The range wall: long ridged lines of mountains across the lowlands, 0 off a range and 1 on
    /// its crest.
    /// </summary>
    private float RangeWall(int wx, int wz)
    {
        float px = wx * 0.5f, pz = wz * 0.5f;
        // A ridge is where the field crosses zero; its line wanders at a 4,000 m scale.
        float ridge = 1f - MathF.Abs(_range.Fbm2(px / 4000f + 3.3f, pz / 4000f - 7.9f, 3, 2f, 0.5f));
        float crest = Smoothstep(0.93f, 0.985f, ridge);
        // Off a ridge line nothing rises, whatever the second field says.
        if (crest == 0f) return 0f;
        // Only some of the lines raise a range at all.
        float present = Smoothstep(0.05f, 0.3f, _range.Fbm2(px / 9000f - 11.1f, pz / 9000f + 5.2f, 2, 2f, 0.5f));
        return crest * present;
    }

    /// <summary>The mountain mask: the continent's mountain band or the range wall, whichever is higher.</summary>
    private float MountainMask(int wx, int wz)
    {
        float continent = Continent(wx, wz);
        return MathF.Max(Smoothstep(MountainLo, MountainHi, continent), RangeWall(wx, wz));
    }

    private float Continent(int wx, int wz) =>
        _continent.Fbm2(wx * 0.5f / 3072f, wz * 0.5f / 3072f, 4, 2f, 0.5f);

    /// <summary>The bare landform: sea floor, shore, lowland hills and mountains.</summary>
    private LandformSample Sample(int wx, int wz, RingsSnapshot rings, bool legacy)
    {
        float px = wx * 0.5f, pz = wz * 0.5f;
        float continent = Continent(wx, wz);
        float mountain = MathF.Max(Smoothstep(MountainLo, MountainHi, continent), RangeWall(wx, wz));
        float temperature = GetTemperature(wx, wz), humidity = GetHumidity(wx, wz);
        float drown = Corruption.Beyond(wx, wz, 3, rings) && Corruption.Sump(wx, wz) > BiomeCorruption.SumpCut ? 1f : 0f;

        if (_seaFloor >= 0)
            return new LandformSample(_seaFloor, -1f, 0f, 0f, 0f, temperature, humidity, 0f, LandformClass.Sea);

        // The world's heart is held up out of the sea, so a new game always lands on ground.
        float r = MathF.Sqrt((float)wx * wx + (float)wz * wz);
        float land = continent + LandBias + 0.3f * (1f - Smoothstep(1500f, 5000f, r))
                     + 0.04f * _coast.Fbm2(px / 400f, pz / 400f, 2, 2f, 0.5f);
        float keep = land >= 0f ? 1f - Smoothstep(0f, 0.06f, land) : 1f - Smoothstep(0f, 0.03f, -land);
        float ramp = 0f;
        float height;
        if (land < 0f)
        {
            // The sea floor shelves from the beach down to the deep: 4 blocks under at the shore
            // line, 60 under far out.
            float deep = Smoothstep(0f, 0.3f, -land);
            height = Sea - 4f - deep * 56f + 3f * _detail.Fbm2(px / 90f, pz / 90f, 2, 2f, 0.5f);
        }
        else
        {
            float inland = Smoothstep(0f, 0.35f, land);
            float relief = Math.Clamp(Biomes.Get(ClimateBiome(temperature, humidity)).Relief, 0.5f, 1.8f);
            float baseHeight = Sea + 1f + inland * 22f;
            float hills = _hills.Fbm2(px / 420f, pz / 420f, 4, 2f, 0.5f) * relief * (6f + 26f * inland);
            if (!legacy)
            {
                // Terraces: treads every TerraceStep blocks joined by short risers; the riser's
                // place along the hill field is warped so the steps do not run in contour rings.
                float warp = 2f * _terrace.Fbm2(px / 150f, pz / 150f, 2, 2f, 0.5f);
                float level = (baseHeight + hills + warp) / TerraceStep;
                float tread = MathF.Floor(level);
                float along = level - tread;
                ramp = Smoothstep(0.7f, 1f, along);
                hills = (tread + ramp) * TerraceStep - baseHeight;
            }
            Corruption.DesertLandform(wx, wz, temperature, humidity, rings, out float pan, out float fin);
            // The peaks' field only shapes a mountain or a fin: flat country lifts by nothing
            // whatever it says, so there it is not read.
            float ridge = mountain > 0f || fin > 0f ? 1f - MathF.Abs(_peaks.Fbm2(px / 900f, pz / 900f, 4, 2f, 0.5f)) : 0f;
            float lift = MathF.Pow(mountain, 1.5f) * (70f + 160f * ridge * ridge);
            // A pan flattens the hills away; fins raise sharp ridges out of the desert.
            hills *= 1f - 0.8f * pan;
            lift += fin * 26f * ridge * ridge;
            lift *= 1f + 0.4f * Corruption.Crown(wx, wz, mountain, rings);
            height = baseHeight + hills + lift;
            // The shore line is kept low and gentle, so the sea meets a beach.
            height = height + (Sea + 1f + land * 40f - height) * keep;
            if (height < Sea + 1f) height = Sea + 1f;
        }
        int h = Math.Clamp((int)MathF.Round(height), 4, 500);
        var kind = h <= Sea ? LandformClass.Sea : h <= Sea + 2 ? LandformClass.Shore : LandformClass.Land;
        return new LandformSample(h, continent, mountain, keep, drown, temperature, humidity, ramp, kind);
    }

    /// <summary>
    /// The column's height as its biome is read from: the landform with the rivers and lakes cut
    /// into it, but no crevasse.
    /// </summary>
    public int ClassifyHeight(int wx, int wz, RingsSnapshot rings) => CutHeight(wx, wz, rings);

    /// <summary>The natural ground with rivers and lakes, but no crevasse.</summary>
    public int NaturalHeightNoChasm(int wx, int wz) => CutHeight(wx, wz, WorldRings.Snapshot);

    /// <summary>The natural ground: the landform with the rivers, lakes and crevasses cut into it.</summary>
    public int NaturalHeight(int wx, int wz)
    {
        int height = NaturalHeightNoChasm(wx, wz);
        return height - ChasmCut(wx, wz, height);
    }

    /// <summary>The natural biome: the biome of the natural ground, rivers included.</summary>
    public Biome NaturalBiome(int wx, int wz)
    {
        int height = NaturalHeightNoChasm(wx, wz);
        // A river's bed reads as the country it runs through, not as sea.
        if (height < Sea && IsRiver(wx, wz)) height = LandformHeight(wx, wz);
        return ClassifyBiome(height, GetTemperature(wx, wz), GetHumidity(wx, wz), wx, wz);
    }

    /// <summary>The column stands in the rimefall's ice country, where no lake may pour.</summary>
    public bool RimefallColumn(int height, int wx, int wz, RingsSnapshot rings) =>
        height > Sea + 2 && height < MountainLine
        && ClimateBiome(GetTemperature(wx, wz), GetHumidity(wx, wz)) == Biome.Tundra
        && Corruption.Beyond(wx, wz, 3, rings);

    /// <summary>A crevasse runs through the rimefall at this column.</summary>
    public bool IsChasm(int wx, int wz) => ChasmCut(wx, wz, NaturalHeightNoChasm(wx, wz)) > 0;

    /// <summary>How deep a crevasse cuts this column, 0 off one.</summary>
    private int ChasmCut(int wx, int wz, int height)
    {
        if (_seaFloor >= 0 || !RimefallColumn(height, wx, wz, WorldRings.Snapshot)) return 0;
        if (IsRiver(wx, wz) || IsLake(wx, wz)) return 0;
        // Crevasses follow the zero line of a field, a few blocks wide, deepest mid-line.
        float line = MathF.Abs(_chasm.Fbm2(wx * 0.5f / 260f, wz * 0.5f / 260f, 2, 2f, 0.5f));
        const float Half = 0.02f;
        if (line >= Half) return 0;
        return Math.Max(1, (int)(ChasmDepth * (1f - line / Half)));
    }

    private static float Smoothstep(float a, float b, float x)
    {
        float t = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
