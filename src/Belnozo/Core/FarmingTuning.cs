/*
 * Holds the farming dials as a settable config object and a static holder that fills it from a
 * JSON file under a content root. Load reads the file, records its first text per full path,
 * deserializes it into Current and writes every setting back so absent dials appear. Any failure
 * outside that write-back leaves Current as defaults. FirstLoadText returns the recorded text, and
 * Swap replaces Current directly; until Load runs, Current holds the built-in defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>
/// Farming settings that can be read from data. The default initializers are
/// the built-in values used when no farming file is present.
/// </summary>
public sealed class FarmingConfig
{
    // === BOND CURVES ===
    /// <summary>Growth time cut at full bond, 0..1.</summary>
    public float GrowTimeCutAtMax { get; set; } = 0.4f;
    /// <summary>Curve exponent for the growth bond; 1 = linear.</summary>
    public float GrowTimeCurve { get; set; } = 1f;
    /// <summary>Bond levels that unlock the bonus drop, with their chances.</summary>
    public int[] BumperLevels { get; set; } = { 15, 30, 45, 65, 85, 99 };
    /// <summary>
    /// The default chances line up entry for entry with BumperLevels, six each.
    /// </summary>
    public float[] BumperChances { get; set; } = { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 1.0f };
    public int BumperMultiplier { get; set; } = 2;
    /// <summary>The seed drop granted every time.</summary>
    public int SeedsAlways { get; set; } = 1;
    /// <summary>Second seed drop levels and chances.</summary>
    public int[] SecondSeedLevels { get; set; } = { 10, 25, 40, 55, 70 };
    /// <summary>
    /// Five defaults, one per SecondSeedLevels entry.
    /// </summary>
    public float[] SecondSeedChances { get; set; } = { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f };
    /// <summary>Third seed drop levels and chances.</summary>
    public int[] ThirdSeedLevels { get; set; } = { 80, 95 };
    /// <summary>
    /// Two defaults, one per ThirdSeedLevels entry.
    /// </summary>
    public float[] ThirdSeedChances { get; set; } = { 0.25f, 0.5f };
    /// <summary>Buff length at max bond, and its curve.</summary>
    public float BuffLengthAtMax { get; set; } = 0.5f;
    public float BuffLengthCurve { get; set; } = 1f;

    // === CONSTRUCTOR DEFAULTS ===
    /// <summary>Blocks between a planting crop and its neighbours.</summary>
    public int CropGapBlocks { get; set; } = 1;
    /// <summary>Number of crops on the public farm.</summary>
    public int PublicFarmCrops { get; set; } = 6;
    /// <summary>The public farm's 1-day rot deadline.</summary>
    public float PublicCropRotHours { get; set; } = 24f;
}

/// <summary>
/// The FarmingConfig singleton and its farming.json.
/// </summary>
public static class FarmingTuning
{
    public const string FileName = "farming.json";

    /// <summary>
    /// With camelCase naming, GrowTimeCutAtMax is stored as growTimeCutAtMax, and comments or
    /// trailing commas in a hand-edited file parse instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static FarmingConfig Current { get; private set; } = new();

    /// <summary>The text each farming file was first loaded with, keyed by full path.</summary>
    private static readonly Dictionary<string, string> _firstText = new();
    public static string FirstLoadText(string contentRoot)
    {
        // The key is built with GetFullPath, as in Load, so relative and absolute forms of one
        // root match; the result is null when the file was never read, as on a run that only wrote
        // defaults.
        lock (_firstText) { return _firstText.GetValueOrDefault(Path.GetFullPath(Path.Combine(contentRoot, FileName))); }
    }

    /// <summary>
    /// Reads farming.json from contentRoot into Current. A missing file is written with the
    /// defaults; a file lacking some dials reads them as defaults and is written back in full;
    /// a file that does not parse gives the defaults and is left as it is.
    /// </summary>
    public static void Load(string contentRoot)
    {
        string path = Path.Combine(contentRoot, FileName);
        try
        {
            if (!File.Exists(path))
            {
                Current = new FarmingConfig();
                File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
                return;
            }
            string text = File.ReadAllText(path);
            // TryAdd keeps only the first text, so later Loads of an edited file leave it
            // unchanged; it is recorded before parsing, so even unparsable text is kept.
            lock (_firstText) _firstText.TryAdd(Path.GetFullPath(path), text);
            // A file holding the JSON literal null yields defaults.
            Current = JsonSerializer.Deserialize<FarmingConfig>(text, Json) ?? new FarmingConfig();
            // Rewritten in full so every dial appears in the file.
            try { File.WriteAllText(path, JsonSerializer.Serialize(Current, Json)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Catching here keeps the parsed values in Current instead of letting the outer
                // catch reset them to defaults.
                Console.WriteLine($"{FileName} could not be written back ({e.Message}); the dials as read stand.");
            }
        }
        catch (Exception ex)
        {
            // Reached on read or parse errors, or when writing a missing file fails.
            Console.WriteLine($"{FileName} failed to load, using defaults: {ex.Message}");
            Current = new FarmingConfig();
        }
    }
    /// <summary>Test seam: replaces Current and returns the previous config.</summary>
    public static FarmingConfig Swap(FarmingConfig config)
    {
        // Swap does no locking or file access; passing the returned config back restores the
        // earlier state.
        var old = Current;
        Current = config;
        return old;
    }
}
