/*
 * Builds a per-biome lookup of atmosphere pairs once and serves reads from it. Build sizes an
 * array by the number of Biome values and fills every slot with BiomeAir.Keep. It then overwrites
 * rows 8 through 17 by raw index, each starting from BiomeAtmosphere.Keep with only the listed
 * fields changed. Rows 8 to 16 pass through Surface, so their above-ground and under-roof
 * atmospheres are the same. Row 17 alone gives a separate under-roof atmosphere. Get indexes the
 * finished array by the biome's byte value.
 */
namespace Belnozo.World;

/// <summary>
/// Per-biome air: the atmosphere a biome shows above ground and the one it shows under roof.
/// A biome with no row of its own keeps <see cref="BiomeAir.Keep"/>.
/// </summary>
public static class BiomeAirs
{
    /// <summary>
    /// Reads only the array built at type initialization, so every call for the same biome returns
    /// the same row.
    /// </summary>
    public static BiomeAir Get(Biome biome)
    {
        // The bounds check guards any value at or past the table length, which then gets Keep
        // rather than throwing. For example, biome value 17 returns the two-part row. Value 3
        // falls inside the table and returns the Keep written by the fill loop, because no row
        // overwrites it.
        return (byte)biome < Table.Length ? Table[(byte)biome] : BiomeAir.Keep;
    }

    /// <summary>
    /// A static initializer, so Build runs once before the first Get. Later changes to the enum
    /// only take effect on a fresh type load.
    /// </summary>
    private static readonly BiomeAir[] Table = Build();

    /// <summary>
    /// Rows are assigned by number, not by Biome name, so the enum must have at least 18 values for
    /// the write to index 17 to succeed. Otherwise the type initializer throws and every Get fails.
    /// </summary>
    private static BiomeAir[] Build()
    {
        // Sizing by the count of enum values, not the largest value, means a non-contiguous value
        // past the count falls through to Keep in Get.
        var t = new BiomeAir[System.Enum.GetValues<Biome>().Length];
        // Pre-filling with Keep is what lets any index without an explicit row below still return
        // a defined air.
        for (int i = 0; i < t.Length; i++)
            t[i] = BiomeAir.Keep;

        // Low fog that follows the ground under a dim daylight ceiling.
        t[8] = Surface(BiomeAtmosphere.Keep with
        {
            DaylightCeiling = 0.10f,
            Sky = Tone.Tinted(0.62f, 0.66f, 0.62f),
            Light = Tone.Tinted(0.70f, 0.74f, 0.68f),
            Ambient = Tone.Tinted(0.78f, 0.84f, 0.80f),
            HazeStartMetres = 26f,
            HazeEndMetres = 115f,
            FogDensity = 0.95f,
            FogCoverage = 0.18f,
            FogBaseMetres = 1.4f,
            FogFadeMetres = 2.6f,
            FogCloudSizeMetres = 62f,
            FogDriftSpeed = 0.9f,
            FogMaxDistanceMetres = 150f,
            FogFollowsGround = true,
            FogLight = Tone.Tinted(0.80f, 0.86f, 0.82f),
            BlendMetres = 90f,
        });

        // Sky, DaylightCeiling and Haze are not set here, so this row keeps Keep's values for
        // them. Its haze starts far out at 240 m, while ground-following fog is capped at 120 m.
        t[9] = Surface(BiomeAtmosphere.Keep with
        {
            Light = Tone.Tinted(0.92f, 0.96f, 0.90f),
            Ambient = Tone.Tinted(0.72f, 0.80f, 0.74f),
            HazeStartMetres = 240f,
            HazeEndMetres = 320f,
            FogDensity = 0.18f,
            FogCoverage = 0.7f,
            FogBaseMetres = 3f,
            FogFadeMetres = 5f,
            FogCloudSizeMetres = 30f,
            FogDriftSpeed = 0.9f,
            FogMaxDistanceMetres = 120f,
            FogFollowsGround = true,
            FogLight = Tone.Tinted(0.86f, 0.92f, 0.80f),
            BlendMetres = 40f,
        });

        // Its fog base sits at 200 m with a 60 m fade, far above the single-digit bases of rows 8
        // and 9.
        t[10] = Surface(BiomeAtmosphere.Keep with
        {
            Sky = Tone.Tinted(0.92f, 0.8f, 0.62f),
            Light = Tone.Tinted(1.02f, 0.92f, 0.74f),
            Ambient = Tone.Tinted(1.1f, 1.0f, 0.86f),
            ShadowScale = 0.55f,
            SaturationScale = 0.82f,
            ExposureScale = 1.05f,
            Haze = Tone.Toward(0.88f, 0.76f, 0.58f, 1.0f),
            HazeStartMetres = 45f,
            HazeEndMetres = 190f,
            FogDensity = 0.85f,
            FogCoverage = 0.22f,
            FogBaseMetres = 200f,
            FogFadeMetres = 60f,
            FogCloudSizeMetres = 120f,
            FogDriftSpeed = 3.5f,
            FogMaxDistanceMetres = 200f,
            FogLight = Tone.Tinted(1f, 0.90f, 0.71f),
            BlendMetres = 96f,
        });

        // FogDensity is set to 0 while FogMaxDistanceMetres is still given. No fog coverage, base
        // or drift is set, so those stay at Keep's values.
        t[11] = Surface(BiomeAtmosphere.Keep with
        {
            Sky = Tone.Tinted(1.02f, 1.0f, 0.94f),
            Light = Tone.Tinted(1.06f, 1.04f, 0.98f),
            Ambient = Tone.Tinted(1.35f, 1.33f, 1.28f),
            ShadowScale = 1.55f,
            SaturationScale = 0.70f,
            ExposureScale = 1.10f,
            Haze = Tone.Toward(1.02f, 1.02f, 1.06f, 0.4f),
            HazeStartMetres = 520f,
            HazeEndMetres = 900f,
            FogDensity = 0f,
            FogMaxDistanceMetres = 120f,
            BlendMetres = 128f,
        });

        // Sky, light and ambient tints are all below 1 per channel, paired with an exposure scale
        // of 0.82.
        t[12] = Surface(BiomeAtmosphere.Keep with
        {
            DaylightCeiling = 0.30f,
            Sky = Tone.Tinted(0.30f, 0.24f, 0.46f),
            Light = Tone.Tinted(0.42f, 0.40f, 0.55f),
            Ambient = Tone.Tinted(0.32f, 0.32f, 0.42f),
            SaturationScale = 0.80f,
            ExposureScale = 0.82f,
            Haze = Tone.Toward(0.16f, 0.13f, 0.26f, 1.0f),
            HazeStartMetres = 160f,
            HazeEndMetres = 265f,
            FogDensity = 0.10f,
            FogCoverage = 0.86f,
            FogBaseMetres = 40f,
            FogFadeMetres = 10f,
            FogCloudSizeMetres = 46f,
            FogDriftSpeed = 0.9f,
            FogMaxDistanceMetres = 180f,
            FogLight = Tone.Tinted(0.55f, 0.52f, 0.90f),
            BlendMetres = 64f,
        });

        // DaylightCeiling 0.55 sits between row 8's 0.10 and the untouched Keep value of rows
        // without one.
        t[13] = Surface(BiomeAtmosphere.Keep with
        {
            DaylightCeiling = 0.55f,
            Sky = Tone.Tinted(0.62f, 0.42f, 0.34f),
            Light = Tone.Tinted(1.0f, 0.72f, 0.52f),
            Ambient = Tone.Tinted(0.95f, 0.88f, 0.86f),
            SaturationScale = 0.92f,
            ExposureScale = 1.05f,
            Haze = Tone.Toward(0.46f, 0.31f, 0.24f, 1.0f),
            HazeStartMetres = 88f,
            HazeEndMetres = 230f,
            FogDensity = 0.85f,
            FogCoverage = 0.34f,
            FogBaseMetres = 96f,
            FogFadeMetres = 18f,
            FogCloudSizeMetres = 62f,
            FogDriftSpeed = 0.9f,
            FogMaxDistanceMetres = 260f,
            FogLight = Tone.Tinted(1.0f, 0.62f, 0.34f),
            BlendMetres = 64f,
        });

        // Sky and Light use Tone.Toward instead of Tone.Tinted. The haze band runs only from 22 m
        // to 60 m, the shortest of any row.
        t[14] = Surface(BiomeAtmosphere.Keep with
        {
            Sky = Tone.Toward(0.90f, 0.92f, 0.95f, 0.85f),
            Light = Tone.Toward(0.86f, 0.89f, 0.93f, 0.55f),
            Ambient = Tone.Tinted(1.22f, 1.22f, 1.24f),
            ShadowScale = 0.22f,
            SaturationScale = 0.85f,
            ExposureScale = 1.05f,
            Haze = Tone.Toward(0.90f, 0.92f, 0.95f, 1.0f),
            HazeStartMetres = 22f,
            HazeEndMetres = 60f,
            FogDensity = 0.85f,
            FogCoverage = 0.18f,
            FogBaseMetres = 90f,
            FogFadeMetres = 40f,
            FogCloudSizeMetres = 120f,
            FogDriftSpeed = 1.6f,
            FogMaxDistanceMetres = 140f,
            FogLight = Tone.Tinted(0.97f, 0.98f, 1.0f),
            BlendMetres = 70f,
        });

        // Dark rolling cloud with storm flashes.
        t[15] = Surface(BiomeAtmosphere.Keep with
        {
            DaylightCeiling = 0.35f,
            Sky = Tone.Toward(0.20f, 0.21f, 0.24f, 0.9f),
            Light = Tone.Toward(0.42f, 0.44f, 0.50f, 0.75f),
            Ambient = Tone.Tinted(1.08f, 1.08f, 1.10f),
            ShadowScale = 0.33f,
            SaturationScale = 0.85f,
            ExposureScale = 0.95f,
            Haze = Tone.Toward(0.22f, 0.23f, 0.27f, 0.9f),
            HazeStartMetres = 88f,
            HazeEndMetres = 245f,
            FogDensity = 1.00f,
            FogCoverage = 0.45f,
            FogBaseMetres = 150f,
            FogFadeMetres = 30f,
            FogCloudSizeMetres = 90f,
            FogDriftSpeed = 2.4f,
            FogMaxDistanceMetres = 300f,
            FogLight = Tone.Tinted(0.95f, 0.98f, 1.05f),
            Flash = new StormFlash(9f, 0.10f, 3.2f, 2.4f),
            BlendMetres = 50f,
        });

        // FogDensity 1.10 is the highest in the table, with a thin 2.5 m fade on a 48.5 m base.
        t[16] = Surface(BiomeAtmosphere.Keep with
        {
            Sky = Tone.Tinted(0.97f, 1.0f, 1.0f),
            Light = Tone.Tinted(0.99f, 1.0f, 0.98f),
            Ambient = Tone.Tinted(0.94f, 1.0f, 0.99f),
            SaturationScale = 0.92f,
            HazeStartMetres = 260f,
            HazeEndMetres = 340f,
            FogDensity = 1.10f,
            FogCoverage = 0.15f,
            FogBaseMetres = 48.5f,
            FogFadeMetres = 2.5f,
            FogCloudSizeMetres = 90f,
            FogDriftSpeed = 0.25f,
            FogMaxDistanceMetres = 420f,
            FogLight = Tone.Tinted(0.9f, 0.95f, 0.93f),
            BlendMetres = 40f,
        });

        // A bright surface air over a dark, hazy air under roof.
        var surface = BiomeAtmosphere.Keep with
        {
            Sky = Tone.Tinted(1f, 0.99f, 0.96f),
            Ambient = Tone.Tinted(1f, 1f, 0.97f),
            SaturationScale = 0.88f,
            ExposureScale = 1.02f,
            HazeStartMetres = 225f,
            HazeEndMetres = 285f,
            FogDensity = 0.25f,
            FogCoverage = 0.62f,
            FogBaseMetres = 30f,
            FogFadeMetres = 20f,
            FogCloudSizeMetres = 46f,
            FogDriftSpeed = 0.9f,
            FogMaxDistanceMetres = 180f,
            BlendMetres = 60f,
        };

        // The only row built with the constructor directly. It passes a distinct second atmosphere
        // and 6 and 18 for the two trailing numbers, where Surface passes zero for both.
        t[17] = new BiomeAir(
            surface,
            BiomeAtmosphere.Keep with
            {
                Sky = Tone.Tinted(0.30f, 0.32f, 0.40f),
                Ambient = Tone.Tinted(0.55f, 0.58f, 0.70f),
                InteriorFloor = 0.04f,
                SaturationScale = 0.55f,
                ExposureScale = 0.85f,
                Haze = Tone.Toward(0.02f, 0.02f, 0.03f, 1.0f),
                HazeStartMetres = 28f,
                HazeEndMetres = 130f,
                FogDensity = 0.40f,
                FogCoverage = 0.55f,
                FogBaseMetres = 30f,
                FogFadeMetres = 20f,
                FogCloudSizeMetres = 30f,
                FogDriftSpeed = 0.15f,
                FogMaxDistanceMetres = 60f,
                FogLight = Tone.Tinted(0.35f, 0.36f, 0.42f),
                BlendMetres = 60f,
            },
            6f,
            18f
        );

        // Returns the same array that Table holds for the rest of the program.
        return t;
    }

    /// <summary>
    /// Passes the same instance as both atmospheres and zero for both trailing numbers, so rows
    /// built this way show no difference under roof.
    /// </summary>
    private static BiomeAir Surface(BiomeAtmosphere surface) => new(surface, surface, 0f, 0f);
}
