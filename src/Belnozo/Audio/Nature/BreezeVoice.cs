/*
 * Holds the tuning records that BreezeBed reads, one fixed set of numbers per preset. Each preset
 * sets the band the gust energy sweeps, from BandLow at envelope 0 to BandHigh at envelope 1, the
 * pink and brown mix fed into it, and the drift scales. It also decides which optional layers
 * play: rustle grains need RustleRate above zero, whistles need Whistles above zero and energy
 * over WhistleThreshold, and the moan needs MoanHz above zero. Highcut is the top lowpass cutoff
 * with no calm; full calm pulls it down to 45% of that. A bed keeps the record it was built with
 * in a readonly field.
 */
namespace Belnozo.Audio.Nature;

/// <summary>
/// The tunings a <see cref="BreezeBed"/> renders from: the level, the
/// noise band the gusts sweep, the gust and flutter scales, the grass
/// rustle, the whistle chorus and its threshold, the low moan, and the
/// top cutoff. The presets below cover the places the wind blows.
/// </summary>
internal sealed record BreezeVoice(
    string Name,
    float Level,
    float PinkMix,
    float BrownMix,
    float BandLow,
    float BandHigh,
    float BandQ,
    float GustSeconds,
    float GustSpread,
    float FlutterSeconds,
    float FlutterSpread,
    float GustFloor,
    float RustleRate,
    float RustleHz,
    float RustleLevel,
    int Whistles,
    float WhistleLow,
    float WhistleHigh,
    float WhistleQ,
    float WhistleThreshold,
    float WhistleLevel,
    float MoanHz,
    float MoanLevel,
    float Highcut)
{
    /// <summary>Wind over grass.</summary>
    public static readonly BreezeVoice Grass = new(
        Name: "grass",
        Level: 0.43f,
        PinkMix: 1.0f,
        BrownMix: 0.2f,
        BandLow: 500f,
        BandHigh: 1800f,
        BandQ: 0.6f,
        GustSeconds: 4f,
        GustSpread: 0.25f,
        FlutterSeconds: 0.7f,
        FlutterSpread: 0.12f,
        GustFloor: 0.35f,
        RustleRate: 45f,
        RustleHz: 2800f,
        RustleLevel: 0.35f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 7000f);

    /// <summary>
    /// Has the highest rustle rate. At energy 1 with no calm, grains can start at up to 130 per
    /// second, but the rate scales with energy squared, and a new grain waits until the last one
    /// ends. Each grain lasts 6 to 28 ms. At envelope 0.5 the band sits near 400 × √3.75 ≈ 775 Hz.
    /// </summary>
    public static readonly BreezeVoice Leaves = new(
        Name: "leaves",
        Level: 0.49f,
        PinkMix: 1.0f,
        BrownMix: 0.25f,
        BandLow: 400f,
        BandHigh: 1500f,
        BandQ: 0.6f,
        GustSeconds: 6f,
        GustSpread: 0.28f,
        FlutterSeconds: 0.8f,
        FlutterSpread: 0.14f,
        GustFloor: 0.3f,
        RustleRate: 130f,
        RustleHz: 3500f,
        RustleLevel: 0.45f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 9000f);

    /// <summary>
    /// RustleRate 0 means the grain start test never passes, so no grains play. The equal pink and
    /// brown mix and the 3200 Hz top give a dark bed; full calm lowers that top to 1440 Hz.
    /// </summary>
    public static readonly BreezeVoice Sea = new(
        Name: "sea",
        Level: 0.33f,
        PinkMix: 0.6f,
        BrownMix: 0.6f,
        BandLow: 250f,
        BandHigh: 900f,
        BandQ: 0.5f,
        GustSeconds: 7f,
        GustSpread: 0.2f,
        FlutterSeconds: 1.2f,
        FlutterSpread: 0.08f,
        GustFloor: 0.5f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 3200f);

    /// <summary>
    /// Sweeps a bright band from 900 to 3200 Hz. If both drifts read zero and the wind sits at the
    /// 0.5 reference, gust is 0.25, SoftPlus(0.25 / 0.88) ≈ 0.35, and energy ≈ 0.12 + 0.88 × 0.35 ≈
    /// 0.43.
    /// </summary>
    public static readonly BreezeVoice Dry = new(
        Name: "dry",
        Level: 0.42f,
        PinkMix: 1.0f,
        BrownMix: 0.15f,
        BandLow: 900f,
        BandHigh: 3200f,
        BandQ: 0.5f,
        GustSeconds: 3f,
        GustSpread: 0.3f,
        FlutterSeconds: 0.4f,
        FlutterSpread: 0.15f,
        GustFloor: 0.25f,
        RustleRate: 70f,
        RustleHz: 4500f,
        RustleLevel: 0.3f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 9000f);

    /// <summary>
    /// The quietest preset. Level 0.21 is halved by the bed and halved again at full calm, giving
    /// about 0.05 output scale. Grains are rare, at up to 6 per second at energy 1.
    /// </summary>
    public static readonly BreezeVoice Faint = new(
        Name: "faint",
        Level: 0.21f,
        PinkMix: 1.0f,
        BrownMix: 0.2f,
        BandLow: 700f,
        BandHigh: 2200f,
        BandQ: 0.5f,
        GustSeconds: 9f,
        GustSpread: 0.12f,
        FlutterSeconds: 1.5f,
        FlutterSpread: 0.05f,
        GustFloor: 0.25f,
        RustleRate: 6f,
        RustleHz: 5000f,
        RustleLevel: 0.15f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 6000f);

    /// <summary>
    /// Two whistles with Q 12, pitched between 350 and 900 Hz. They only sound once energy passes
    /// 0.6. At energy 1 with no calm, over = 0.4, so the chorus weight is 0.3 × 0.4² × 4 = 0.192,
    /// then multiplied by 2.5 in the mix.
    /// </summary>
    public static readonly BreezeVoice High = new(
        Name: "high",
        Level: 0.7f,
        PinkMix: 0.5f,
        BrownMix: 0.9f,
        BandLow: 180f,
        BandHigh: 650f,
        BandQ: 0.7f,
        GustSeconds: 5f,
        GustSpread: 0.35f,
        FlutterSeconds: 0.9f,
        FlutterSpread: 0.15f,
        GustFloor: 0.35f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 2,
        WhistleLow: 350f,
        WhistleHigh: 900f,
        WhistleQ: 12f,
        WhistleThreshold: 0.6f,
        WhistleLevel: 0.3f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 5000f);

    /// <summary>
    /// A single narrow whistle. At drift position 0.5 and energy 1, its left filter sits near 600 ×
    /// √(1400 / 600) × 1.15 ≈ 1054 Hz, with the right channel 1% higher.
    /// </summary>
    public static readonly BreezeVoice Cold = new(
        Name: "cold",
        Level: 0.45f,
        PinkMix: 0.7f,
        BrownMix: 0.6f,
        BandLow: 300f,
        BandHigh: 1100f,
        BandQ: 0.8f,
        GustSeconds: 4f,
        GustSpread: 0.3f,
        FlutterSeconds: 0.8f,
        FlutterSpread: 0.12f,
        GustFloor: 0.4f,
        RustleRate: 8f,
        RustleHz: 5000f,
        RustleLevel: 0.12f,
        Whistles: 1,
        WhistleLow: 600f,
        WhistleHigh: 1400f,
        WhistleQ: 16f,
        WhistleThreshold: 0.55f,
        WhistleLevel: 0.35f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 6000f);

    /// <summary>
    /// Has the largest whistle weight. Energy caps at 1.25, so over clamps at 0.6 and the weight
    /// reaches 0.6 × 0.36 × 4 ≈ 0.86 before calm is applied. The output Level is 0.28.
    /// </summary>
    public static readonly BreezeVoice Gale = new(
        Name: "gale",
        Level: 0.28f,
        PinkMix: 0.6f,
        BrownMix: 1.0f,
        BandLow: 150f,
        BandHigh: 700f,
        BandQ: 0.7f,
        GustSeconds: 3f,
        GustSpread: 0.4f,
        FlutterSeconds: 0.6f,
        FlutterSpread: 0.18f,
        GustFloor: 0.55f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 3,
        WhistleLow: 300f,
        WhistleHigh: 1000f,
        WhistleQ: 10f,
        WhistleThreshold: 0.5f,
        WhistleLevel: 0.6f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 4500f);

    /// <summary>
    /// Four whistles, with the lowest threshold (0.3) and the highest GustFloor (0.6). If both
    /// drifts read zero and the wind is at the 0.5 reference, energy ≈ 0.12 + 0.88 × 0.70 ≈ 0.73.
    /// That gives over ≈ 0.43, so the whistles sound even without strong gusts.
    /// </summary>
    public static readonly BreezeVoice Fins = new(
        Name: "fins",
        Level: 0.25f,
        PinkMix: 1.0f,
        BrownMix: 0.4f,
        BandLow: 800f,
        BandHigh: 2500f,
        BandQ: 0.55f,
        GustSeconds: 2.5f,
        GustSpread: 0.2f,
        FlutterSeconds: 0.5f,
        FlutterSpread: 0.1f,
        GustFloor: 0.6f,
        RustleRate: 90f,
        RustleHz: 5000f,
        RustleLevel: 0.3f,
        Whistles: 4,
        WhistleLow: 380f,
        WhistleHigh: 1100f,
        WhistleQ: 18f,
        WhistleThreshold: 0.3f,
        WhistleLevel: 0.55f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 8000f);

    /// <summary>
    /// Mostly brown noise in a 90 to 260 Hz band under a 1200 Hz top, which full calm lowers to 540
    /// Hz. It has the longest gust scale (10 s) and the smallest flutter spread (0.04) of all
    /// presets, and no rustle or whistles.
    /// </summary>
    public static readonly BreezeVoice Still = new(
        Name: "still",
        Level: 0.22f,
        PinkMix: 0.1f,
        BrownMix: 1.0f,
        BandLow: 90f,
        BandHigh: 260f,
        BandQ: 0.6f,
        GustSeconds: 10f,
        GustSpread: 0.1f,
        FlutterSeconds: 2f,
        FlutterSpread: 0.04f,
        GustFloor: 0.5f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 1200f);

    /// <summary>
    /// Sparse rustle of at most 12 grains per second, high-passed at 2500 Hz, under a low 3500 Hz
    /// top.
    /// </summary>
    public static readonly BreezeVoice DeadGrass = new(
        Name: "dead_grass",
        Level: 0.42f,
        PinkMix: 1.0f,
        BrownMix: 0.3f,
        BandLow: 700f,
        BandHigh: 1600f,
        BandQ: 0.6f,
        GustSeconds: 8f,
        GustSpread: 0.15f,
        FlutterSeconds: 1.2f,
        FlutterSpread: 0.06f,
        GustFloor: 0.25f,
        RustleRate: 12f,
        RustleHz: 2500f,
        RustleLevel: 0.25f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 3500f);

    /// <summary>
    /// A brown-heavy band from 120 to 450 Hz with no rustle or whistles. At envelope 0.5 it sits
    /// near 120 × √3.75 ≈ 232 Hz.
    /// </summary>
    public static readonly BreezeVoice Updraft = new(
        Name: "updraft",
        Level: 0.3f,
        PinkMix: 0.4f,
        BrownMix: 1.0f,
        BandLow: 120f,
        BandHigh: 450f,
        BandQ: 0.6f,
        GustSeconds: 5f,
        GustSpread: 0.3f,
        FlutterSeconds: 1f,
        FlutterSpread: 0.1f,
        GustFloor: 0.45f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 2500f);

    /// <summary>
    /// The only preset with the moan. Its two bandpasses sit at 95 Hz and 95 × 2.03 ≈ 193 Hz, with
    /// Q 22 and 26, and take the left and right texture respectively. At energy 1 the moan weight
    /// is 0.6 × 0.6 = 0.36. That is multiplied by 6 in the mix and added equally to both channels.
    /// </summary>
    public static readonly BreezeVoice Hollow = new(
        Name: "hollow",
        Level: 0.5f,
        PinkMix: 0.8f,
        BrownMix: 0.4f,
        BandLow: 400f,
        BandHigh: 1300f,
        BandQ: 0.6f,
        GustSeconds: 5f,
        GustSpread: 0.3f,
        FlutterSeconds: 0.8f,
        FlutterSpread: 0.12f,
        GustFloor: 0.3f,
        RustleRate: 25f,
        RustleHz: 3000f,
        RustleLevel: 0.25f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 95f,
        MoanLevel: 0.6f,
        Highcut: 7000f);

    /// <summary>
    /// One whistle between 500 and 1200 Hz, which sounds only above energy 0.65. At the 1.25 energy
    /// cap, over = 0.6, giving a weight of 0.3 × 0.36 × 4 ≈ 0.43.
    /// </summary>
    public static readonly BreezeVoice OpenAir = new(
        Name: "open_air",
        Level: 0.44f,
        PinkMix: 0.8f,
        BrownMix: 0.5f,
        BandLow: 300f,
        BandHigh: 1200f,
        BandQ: 0.6f,
        GustSeconds: 5f,
        GustSpread: 0.3f,
        FlutterSeconds: 0.8f,
        FlutterSpread: 0.12f,
        GustFloor: 0.45f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 1,
        WhistleLow: 500f,
        WhistleHigh: 1200f,
        WhistleQ: 10f,
        WhistleThreshold: 0.65f,
        WhistleLevel: 0.3f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 6500f);

    /// <summary>
    /// BrownMix 0 leaves the texture as pure pink noise. Its band sweeps 1500 to 4000 Hz, the
    /// highest of all presets, under a 9000 Hz top.
    /// </summary>
    public static readonly BreezeVoice Glassy = new(
        Name: "glassy",
        Level: 0.25f,
        PinkMix: 1.0f,
        BrownMix: 0f,
        BandLow: 1500f,
        BandHigh: 4000f,
        BandQ: 0.8f,
        GustSeconds: 6f,
        GustSpread: 0.2f,
        FlutterSeconds: 0.9f,
        FlutterSpread: 0.1f,
        GustFloor: 0.3f,
        RustleRate: 0f,
        RustleHz: 3000f,
        RustleLevel: 0f,
        Whistles: 0,
        WhistleLow: 0f,
        WhistleHigh: 0f,
        WhistleQ: 1f,
        WhistleThreshold: 1.0f,
        WhistleLevel: 0f,
        MoanHz: 0f,
        MoanLevel: 0f,
        Highcut: 9000f);
}
