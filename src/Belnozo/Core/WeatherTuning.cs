/*
 * Holds the game's weather tuning and loads it from a JSON file. LadderTable, KindSeconds and
 * StrikingKinds each map a WeatherKind to a per-condition number or rung through an Of switch, and
 * fall back to zeroes for kinds they don't list. WeatherConfig gathers those tables with flat
 * dials, and several of its properties clamp or raise the stored value on every read, so callers
 * only see values inside the declared bounds. WeatherTuning.Load fills the static Current from
 * weather.json, creating the file with defaults if it is absent and then writing the result back;
 * Swap replaces Current and hands back the old set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>
/// One ladder rung: the level a condition spawns at, from a base, a per-severity step and a floor.
/// </summary>
public sealed class LadderRung
{
    public float Base { get; set; }
    public float PerSeverity { get; set; }
    public float Floor { get; set; }
    public LadderRung() { }
    public LadderRung(float @base, float perSeverity, float floor) => (Base, PerSeverity, Floor) = (@base, perSeverity, floor);
}

/// <summary>
/// The level payoff of a condition gone up the ladder, one rung per condition.
/// </summary>
public sealed class LadderTable
{
    /// <summary>
    /// Listed kinds return the very rung object held in the property, so edits to it change the
    /// table; any other kind gets a fresh all-zero rung each call, and edits to that are lost.
    /// </summary>
    public LadderRung Of(Belnozo.World.WeatherKind kind) => kind switch
    {
        Belnozo.World.WeatherKind.LightRain    => LightRain,
        Belnozo.World.WeatherKind.Storm        => Storm,
        Belnozo.World.WeatherKind.Blizzard     => Blizzard,
        Belnozo.World.WeatherKind.Tornado      => Tornado,
        Belnozo.World.WeatherKind.LightningStorm => LightningStorm,
        Belnozo.World.WeatherKind.AcidRain     => AcidRain,
        _ => new LadderRung()
    };

    /// <summary>
    /// Defaults: LightRain has base 1 with no per-severity step, while Tornado, LightningStorm and
    /// AcidRain start from base 0 with a nonzero floor.
    /// </summary>
    public LadderRung LightRain { get; set; } = new(1f, 0f, 0f);
    public LadderRung Storm { get; set; } = new(0.2f, 1.2f, 0f);
    public LadderRung Blizzard { get; set; } = new(0.4f, 0.8f, 0f);
    public LadderRung Tornado { get; set; } = new(0f, 1.5f, 0.35f);
    public LadderRung LightningStorm { get; set; } = new(0f, 1.4f, 0.25f);
    public LadderRung AcidRain { get; set; } = new(0f, 1.6f, 0.5f);
}

/// <summary>Seconds per condition.</summary>
public sealed class KindSeconds
{
    /// <summary>
    /// Defaults in seconds; Of returns 0 for any kind not listed here.
    /// </summary>
    public float LightRain { get; set; } = 240f;
    public float Storm { get; set; } = 180f;
    public float Blizzard { get; set; } = 200f;
    public float Tornado { get; set; } = 110f;
    public float LightningStorm { get; set; } = 150f;
    public float AcidRain { get; set; } = 170f;
    /// <summary>The number for one condition.</summary>
    public float Of(Belnozo.World.WeatherKind kind) => kind switch
    {
        Belnozo.World.WeatherKind.LightRain => LightRain,
        Belnozo.World.WeatherKind.Storm => Storm,
        Belnozo.World.WeatherKind.Blizzard => Blizzard,
        Belnozo.World.WeatherKind.Tornado => Tornado,
        Belnozo.World.WeatherKind.LightningStorm => LightningStorm,
        Belnozo.World.WeatherKind.AcidRain => AcidRain,
        _ => 0f
    };
}

/// <summary>One number per striking condition: the mean seconds between strikes, or the radius they fall within.</summary>
public sealed class StrikingKinds
{
    /// <summary>
    /// The same class holds either mean seconds or radii depending on which WeatherConfig property
    /// it sits in; Of gives 0 for every other kind.
    /// </summary>
    public float Storm { get; set; }
    public float LightningStorm { get; set; }
    public float Tornado { get; set; }
    public StrikingKinds() { }
    public StrikingKinds(float storm, float lightningStorm, float tornado)
        => (Storm, LightningStorm, Tornado) = (storm, lightningStorm, tornado);
    public float Of(Belnozo.World.WeatherKind kind) => kind switch
    {
        Belnozo.World.WeatherKind.Storm => Storm,
        Belnozo.World.WeatherKind.LightningStorm => LightningStorm,
        Belnozo.World.WeatherKind.Tornado => Tornado,
        _ => 0f
    };
}

/// <summary>
/// Every weather number in the game.
/// </summary>
public sealed class WeatherConfig
{
    /// <summary>The headroom the shortest ramp is built from, divided by the safe look fraction per second.</summary>
    private const float CeilingHeadroom = 1.5f;

    /// <summary>The steepest look fraction per second allowed.</summary>
    public const float LookFractionCeiling = 0.25f;
    /// <summary>The least look fraction per second allowed.</summary>
    public const float LookFractionFloor = 0.01f;
    /// <summary>The most fog pulses a second allowed, whatever the dial says.</summary>
    public const float FogCyclesCeiling = 1.5f;
    /// <summary>The most metres a second the fog floor can rise.</summary>
    public const float FogFloorMetresCeiling = 30f;
    /// <summary>The least gap, in seconds, a flash is allowed to have — half a second.</summary>
    public const float FlashGapFloorSeconds = 0.5f;

    /// <summary>Seconds a ramp takes, never shorter than the safe look fraction allows.</summary>
    public float RampSeconds
    {
        // The read is the larger of the stored value and 1.5 divided by the clamped look fraction,
        // e.g. 0.25 gives 6 s so the default 8 stands, while 0.1 gives 15 s and overrides it. The
        // look-fraction floor of 0.01 keeps the divisor above zero and caps the derived minimum at
        // 150 s.
        get => MathF.Max(_rampSeconds, SafeLookFractionPerSecond > 0f ? CeilingHeadroom / SafeLookFractionPerSecond : 0f);
        set => _rampSeconds = value;
    }
    private float _rampSeconds = 8f;
    public float SummonSeconds { get; set; } = 240f;

    public float ClearWeight { get; set; } = 1f;

    /// <summary>Seconds each condition lasts.</summary>
    public KindSeconds ConditionMeanSeconds { get; set; } = new();

    public LadderTable Ladder { get; set; } = new();

    public float SafeLookFractionPerSecond
    {
        // A stored 0.5 reads as 0.25 and a stored 0 as 0.01. Serialization goes through this
        // getter, so the file written back by Load holds the clamped value, not the raw one.
        get => Math.Clamp(_safeLookFractionPerSecond, LookFractionFloor, LookFractionCeiling);
        set => _safeLookFractionPerSecond = value;
    }
    private float _safeLookFractionPerSecond = LookFractionCeiling;

    public float SafeFogCyclesPerSecond
    {
        // Clamped to 0..1.5, so a negative value reads as 0.
        get => Math.Clamp(_safeFogCyclesPerSecond, 0f, FogCyclesCeiling);
        set => _safeFogCyclesPerSecond = value;
    }
    private float _safeFogCyclesPerSecond = FogCyclesCeiling;

    public float SafeFogFloorMetresPerSecond
    {
        // Clamped to 0..30 metres a second, so a negative value reads as 0.
        get => Math.Clamp(_safeFogFloorMetresPerSecond, 0f, FogFloorMetresCeiling);
        set => _safeFogFloorMetresPerSecond = value;
    }
    private float _safeFogFloorMetresPerSecond = FogFloorMetresCeiling;

    public float SafeFlashGapSeconds
    {
        // Only a lower bound: anything under half a second reads as 0.5, and there is no upper
        // cap.
        get => MathF.Max(_safeFlashGapSeconds, FlashGapFloorSeconds);
        set => _safeFlashGapSeconds = value;
    }
    private float _safeFlashGapSeconds = FlashGapFloorSeconds;

    /// <summary>A field-for-field copy of this set.</summary>
    public WeatherConfig Copy()
    {
        // MemberwiseClone is shallow, so Ladder, ConditionMeanSeconds, StrikeMeanSeconds,
        // StrikeRadiusMetres and SeverityByRing stay shared with the original. Edit those through
        // a copy only by assigning new instances. Backing fields are copied raw, not clamped.
        return (WeatherConfig)MemberwiseClone();
    }

    /// <summary>The most cells a tornado may tear up before its repair catches up, capped by the ledger ceiling.</summary>
    [JsonIgnore]
    public int TornCellBudget =>
        Math.Min(TornadoLedgerCeiling, (int)(TornadoRepairSeconds / MathF.Max(LookFractionFloor, TornadoBiteSeconds)) * TornadoBiteColumns * TornadoBiteDepth);

    /// <summary>
    /// Arrays are replaced whole by deserialization with whatever length the file gives, and
    /// nothing here checks that length or the order.
    /// </summary>
    public float[] SeverityByRing { get; set; } = { 0.12f, 0.32f, 0.55f, 0.78f, 1.0f };

    /// <summary>Mean seconds of clear sky between conditions.</summary>
    public float CalmMeanSeconds { get; set; } = 420f;
    /// <summary>The least seconds of clear sky before a condition can start.</summary>
    public float CalmMinSeconds { get; set; } = 90f;

    public float CloudCellMetres { get; set; } = 12f;
    public int CloudThicknessVoxels { get; set; } = 12;
    public float CloudMaxCoverage { get; set; } = 0.9f;
    public int CloudMassCells { get; set; } = 4;
    public int CloudBaseStepVoxels { get; set; } = 8;
    public int CloudBaseStepsAtFullCover { get; set; } = 3;
    public float CloudHeavyThickness { get; set; } = 1.8f;
    public float CloudDeckMetres { get; set; } = 235f;
    public float StormDeckMetres { get; set; } = 215f;
    public float CloudRadiusMetres { get; set; } = 2700f;
    public float CloudFineRadiusMetres { get; set; } = 300f;
    public float CloudRebuildSeconds { get; set; } = 0.35f;
    public float CloudWindMetresPerSecond { get; set; } = 0.6f;
    public float CloudFadeStart { get; set; } = 0.6f;

    public float StarDensity { get; set; } = 0.006f;
    public float StarCellsAcross { get; set; } = 400f;
    public float StarMagnitudeBias { get; set; } = 2.4f;
    public float StarFaintest { get; set; } = 0.18f;

    public float PrecipRadiusMetres { get; set; } = 22f;
    public float PrecipTopMetres { get; set; } = 60f;
    public int PrecipMaxDrops { get; set; } = 2600;
    public float RainFallMetresPerSecond { get; set; } = 11f;
    public float SnowFallMetresPerSecond { get; set; } = 1.6f;
    public float AcidFallMetresPerSecond { get; set; } = 8f;
    public float GroundHazeDepthMetres { get; set; } = 1.6f;
    public float GroundHazeReachMetres { get; set; } = 5f;

    public float TornadoBaseRadiusMetres { get; set; } = 3f;
    public float TornadoTopRadiusMetres { get; set; } = 55f;
    public int TornadoTopExtraVoxels { get; set; } = 40;
    public float TornadoSpeedMetresPerSecond { get; set; } = 4f;
    public float TornadoSpinRadiansPerSecond { get; set; } = 3.2f;
    public float TornadoSeek { get; set; } = 0.35f;
    public float TornadoLeashMetres { get; set; } = 180f;
    public float TornadoSpawnMinMetres { get; set; } = 40f;
    public float TornadoSpawnMaxMetres { get; set; } = 90f;
    /// <summary>
    /// Feeds TornCellBudget: with defaults 150 / 0.4 = 375 bites, times 6 columns times depth 2,
    /// gives 4500, which is under the 6000 ceiling. A bite time below 0.01 counts as 0.01.
    /// </summary>
    public float TornadoBiteSeconds { get; set; } = 0.4f;
    public int TornadoBiteColumns { get; set; } = 6;
    public int TornadoBiteDepth { get; set; } = 2;
    public float TornadoRepairSeconds { get; set; } = 150f;
    /// <summary>
    /// Caps TornCellBudget; e.g. a repair time of 300 s would give 750 × 12 = 9000, cut to 6000.
    /// </summary>
    public int TornadoLedgerCeiling { get; set; } = 6000;
    public float TornadoGrabRadiusMetres { get; set; } = 16f;
    public float TornadoMinCeilingMetres { get; set; } = 8f;
    public float TornadoCarryMinMetres { get; set; } = 16f;
    public float TornadoCarryMaxMetres { get; set; } = 68f;
    public float TornadoHoldSeconds { get; set; } = 3f;
    public float TornadoThrowMetresPerSecond { get; set; } = 18f;
    public float TornadoThrowUpMetresPerSecond { get; set; } = 6f;
    public float TornadoGrabCooldownSeconds { get; set; } = 6f;
    public int TornadoOrbitCubes { get; set; } = 240;
    public int TornadoDebrisMax { get; set; } = 180;
    public float TornadoRoarMetres { get; set; } = 200f;

    /// <summary>
    /// Constructor order is storm, lightning storm, tornado: mean gaps of 7, 1.8 and 5 seconds, and
    /// radii of 120, 60 and 90 metres on the next line.
    /// </summary>
    public StrikingKinds StrikeMeanSeconds { get; set; } = new(7f, 1.8f, 5f);
    public StrikingKinds StrikeRadiusMetres { get; set; } = new(120f, 60f, 90f);
    public float StrikeNearShare { get; set; } = 0.2f;
    public float StrikeDamage { get; set; } = 30f;
    public float StrikeHurtRadiusMetres { get; set; } = 3f;
    public float BoltLifeSeconds { get; set; } = 0.22f;
    public float BoltDiscSeconds { get; set; } = 1.2f;
    public float BoltKinkMetres { get; set; } = 3f;
    public float FlashLightGain { get; set; } = 3f;
    public float FlashFogGain { get; set; } = 2.2f;
    public float FlashSeconds { get; set; } = 0.1f;
    public float ThunderNearMetres { get; set; } = 45f;
    public float ThunderFarMetres { get; set; } = 600f;
    public float ThunderPanVoxels { get; set; } = 8f;
    public float SpeedOfSoundMetresPerSecond { get; set; } = 343f;

    public float AcidDamagePerSecond { get; set; } = 4f;
    public float AcidTickSeconds { get; set; } = 0.5f;
    public float AcidStingFlash { get; set; } = 0.1f;
    public float AcidHissSeconds { get; set; } = 2f;

    public float WeatherVolume { get; set; } = 0.7f;
}

/// <summary>
/// The live weather config, loaded from weather.json in the content root.
/// </summary>
public static class WeatherTuning
{
    /// <summary>
    /// Starts as built-in defaults, so reads before Load see those; Load and Swap replace the
    /// reference rather than mutating the old set.
    /// </summary>
    public static WeatherConfig Current { get; private set; } = new();

    public static void Load(string contentRoot)
    {
        // The file lives directly in contentRoot under a fixed name.
        string path = Path.Combine(contentRoot, "weather.json");
        try
        {
            // Writing defaults first gives a first-time user a complete file to edit, and the read
            // below then finds one.
            if (!File.Exists(path))
            {
                File.WriteAllText(path, JsonSerializer.Serialize(new WeatherConfig(), Json));
            }
            // Deserialization builds a fresh WeatherConfig and sets only the properties present,
            // so dials missing from the file keep their initializers. A bare JSON null falls back
            // to defaults.
            Current = JsonSerializer.Deserialize<WeatherConfig>(File.ReadAllText(path), Json) ?? new WeatherConfig();
            // Rewritten in full so every dial appears in the file.
            try { File.WriteAllText(path, JsonSerializer.Serialize(Current, Json)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and permission errors are tolerated here; any other exception from the
                // write-back reaches the outer catch and resets Current to defaults.
                Console.WriteLine($"weather.json could not be written back ({e.Message}); the dials as read stand.");
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, a wrong value type or an unreachable directory all end here. The
            // file is left as it was, so the user's text is not overwritten.
            Console.WriteLine($"weather.json failed to load, using defaults: {ex.Message}");
            Current = new WeatherConfig();
        }
    }

    /// <summary>Puts <paramref name="config"/> in effect and returns the previous set.</summary>
    public static WeatherConfig Swap(WeatherConfig config)
    {
        // No null check: Swap(null) stores null, and later reads of Current would then fail. Keep
        // the returned set to restore it by swapping back.
        WeatherConfig previous = Current;
        Current = config;
        return previous;
    }

    /// <summary>
    /// Properties appear camelCased, e.g. rampSeconds, and enums as names. Comments and trailing
    /// commas are accepted on read, but the write-back in Load drops any comments.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

}
