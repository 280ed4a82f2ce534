using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// The pick's yield dials. A pick earns one extra block for every step of yield points, each
/// step one <see cref="YieldStepBlocks"/> longer than the last (8, 24, 48, 80 at the defaults),
/// up to <see cref="YieldMaxBlocks"/>.
/// </summary>
public sealed class MiningConfig
{
    public int YieldStepBlocks { get; set; } = 8;
    public int YieldMaxBlocks { get; set; } = 4;
}

/// <summary>
/// The MiningConfig singleton and its mining.json.
/// </summary>
public static class MiningTuning
{
    public const string FileName = "mining.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static MiningConfig Current { get; private set; } = new();

    /// <summary>The text each mining file was first loaded with, keyed by full path.</summary>
    private static readonly Dictionary<string, string> _firstText = new();
    public static string FirstLoadText(string contentRoot)
    {
        lock (_firstText) { return _firstText.GetValueOrDefault(Path.GetFullPath(Path.Combine(contentRoot, FileName))); }
    }

    /// <summary>
    /// Reads mining.json from contentRoot into Current. A missing file is written with the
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
                Current = new MiningConfig();
                File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
                return;
            }
            string text = File.ReadAllText(path);
            lock (_firstText) _firstText.TryAdd(Path.GetFullPath(path), text);
            // A file holding the JSON literal null yields defaults.
            Current = JsonSerializer.Deserialize<MiningConfig>(text, Json) ?? new MiningConfig();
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
            Current = new MiningConfig();
        }
    }
    /// <summary>Test seam: replaces Current and returns the previous config.</summary>
    public static MiningConfig Swap(MiningConfig config)
    {
        var old = Current;
        Current = config;
        return old;
    }
}
