using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// Every number the furnace moves with the Smithing level: each recipe's level, ore, yield and
/// time, the fuel a log holds, the queue and the rich-smelt ladder. The default initializers are
/// the built-in values used when no smithing file is present; <see cref="SmithingSkill"/> holds
/// whatever the file says within its own limits.
/// </summary>
public sealed class SmithingConfig
{
    // === RECIPES ===
    /// <summary>Copper ore into copper ingots: open from level 0, five ore for five bars.</summary>
    public int CopperIngotLevel { get; set; } = 0;
    public int CopperIngotOre { get; set; } = 5;
    public int CopperIngotYield { get; set; } = 5;
    public float CopperIngotSeconds { get; set; } = 10f;
    /// <summary>Aluminum ore into aluminum ingots, the same bargain as copper.</summary>
    public int AluminumIngotLevel { get; set; } = 0;
    public int AluminumIngotOre { get; set; } = 5;
    public int AluminumIngotYield { get; set; } = 5;
    public float AluminumIngotSeconds { get; set; } = 10f;
    /// <summary>Brass: copper ore with aluminum ore in one batch.</summary>
    public int BrassLevel { get; set; } = 5;
    public int BrassCopper { get; set; } = 5;
    public int BrassAluminum { get; set; } = 5;
    public int BrassYield { get; set; } = 5;
    public float BrassSeconds { get; set; } = 15f;
    /// <summary>Iron ore into iron ingots.</summary>
    public int IronIngotLevel { get; set; } = 15;
    public int IronIngotOre { get; set; } = 5;
    public int IronIngotYield { get; set; } = 5;
    public float IronIngotSeconds { get; set; } = 20f;
    /// <summary>Steel: iron ore hardened with copper ingots in the same heat.</summary>
    public int SteelLevel { get; set; } = 30;
    public int SteelIron { get; set; } = 5;
    public int SteelCopper { get; set; } = 1;
    public int SteelYield { get; set; } = 5;
    public float SteelSeconds { get; set; } = 30f;

    // === FUEL AND TIME ===
    /// <summary>Seconds one log burns for at level 0.</summary>
    public float SecondsPerLog { get; set; } = 20f;
    /// <summary>Smelt time cut at level 99, 0..0.9, and its curve; 1 = linear.</summary>
    public float SmeltTimeCutAtMax { get; set; } = 0.5f;
    public float SmeltTimeCurve { get; set; } = 1f;
    /// <summary>How much longer a log burns at level 99 (1 = twice as long), and its curve.</summary>
    public float FuelLifeAtMax { get; set; } = 1f;
    public float FuelLifeCurve { get; set; } = 1f;

    // === QUEUE ===
    /// <summary>Batches a furnace holds at level 0, and the batches each level below adds.</summary>
    public int QueueBase { get; set; } = 2;
    public int QueueStep { get; set; } = 2;
    public int[] QueueLevels { get; set; } = { 10, 30, 60, 90 };

    // === RICH SMELT ===
    /// <summary>Levels that raise the odds of a rich batch, with their chances; the last is certain.</summary>
    public int[] RichLevels { get; set; } = { 20, 35, 50, 65, 80, 99 };
    public float[] RichChances { get; set; } = { 0.05f, 0.1f, 0.15f, 0.2f, 0.3f, 1f };
    /// <summary>How many times over a rich batch comes out.</summary>
    public int RichMultiplier { get; set; } = 2;
}

/// <summary>
/// The SmithingConfig singleton and its smithing.json.
/// </summary>
public static class SmithingTuning
{
    public const string FileName = "smithing.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static SmithingConfig Current { get; private set; } = new();

    /// <summary>The text each smithing file was first loaded with, keyed by full path.</summary>
    private static readonly Dictionary<string, string> _firstText = new();
    public static string FirstLoadText(string contentRoot)
    {
        lock (_firstText) { return _firstText.GetValueOrDefault(Path.GetFullPath(Path.Combine(contentRoot, FileName))); }
    }

    /// <summary>
    /// Reads smithing.json from contentRoot into Current. A missing file is written with the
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
                Current = new SmithingConfig();
                File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
                return;
            }
            string text = File.ReadAllText(path);
            lock (_firstText) _firstText.TryAdd(Path.GetFullPath(path), text);
            // A file holding the JSON literal null yields defaults.
            Current = JsonSerializer.Deserialize<SmithingConfig>(text, Json) ?? new SmithingConfig();
            // Rewritten in full so every dial appears in the file.
            try { File.WriteAllText(path, JsonSerializer.Serialize(Current, Json)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"{FileName} could not be written back ({e.Message}); the dials as read stand.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{FileName} failed to load, using defaults: {ex.Message}");
            Current = new SmithingConfig();
        }
    }
    /// <summary>Test seam: replaces Current and returns the previous config.</summary>
    public static SmithingConfig Swap(SmithingConfig config)
    {
        var old = Current;
        Current = config;
        return old;
    }
}
