using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>
/// The live combat config, loaded from combat.json in the content root.
/// </summary>
public static class CombatTuning
{
    /// <summary>
    /// A load or swap replaces the whole set rather than editing it in place. Readers holding the
    /// old reference keep the old values.
    /// </summary>
    public static CombatConfig Current { get; private set; } = new();

    public static void Load(string contentRoot)
    {
        string path = Path.Combine(contentRoot, "combat.json");
        try
        {
            // The defaults are written out first so a missing file then goes through the same read
            // path as an existing one.
            if (!File.Exists(path))
            {
                File.WriteAllText(path, JsonSerializer.Serialize(new CombatConfig(), Json));
            }
            // A file holding the JSON literal null yields defaults. Properties missing from the
            // file keep their initializer values.
            CombatConfig loaded = JsonSerializer.Deserialize<CombatConfig>(File.ReadAllText(path), Json) ?? new CombatConfig();
            PadArrays(loaded, new CombatConfig());
            Current = loaded;
            // Rewritten in full so every dial appears in the file, a sparse one included.
            try { File.WriteAllText(path, JsonSerializer.Serialize(Current, Json)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failed write-back leaves the values just read in effect. It does not drop to
                // defaults.
                Console.WriteLine($"combat.json could not be written back ({e.Message}); the dials as read stand.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"combat.json failed to load, using defaults: {ex.Message}");
            // Malformed JSON or an unreadable file falls back to defaults. Nothing is written in
            // this case, so the bad file stays as it is.
            Current = new CombatConfig();
        }
    }

    /// <summary>Puts <paramref name="config"/> in effect and returns the previous set.</summary>
    public static CombatConfig Swap(CombatConfig config)
    {
        // The previous set is returned so the caller can put it back later with another Swap.
        CombatConfig previous = Current;
        Current = config;
        return previous;
    }

    /// <summary>
    /// An array the file holds shorter than the code's (an older file, from before a weapon style
    /// was added) keeps every entry it has and takes the rest from the code's defaults. A missing
    /// or null array is all defaults.
    /// </summary>
    private static void PadArrays(CombatConfig loaded, CombatConfig defaults)
    {
        foreach (var property in typeof(CombatConfig).GetProperties())
        {
            if (!property.PropertyType.IsArray || !property.CanWrite) continue;
            var code = (Array)property.GetValue(defaults)!;
            var held = (Array?)property.GetValue(loaded);
            if (held != null && held.Length >= code.Length) continue;
            var padded = Array.CreateInstance(property.PropertyType.GetElementType()!, code.Length);
            int kept = held?.Length ?? 0;
            if (held != null) Array.Copy(held, padded, kept);
            Array.Copy(code, kept, padded, kept, code.Length - kept);
            property.SetValue(loaded, padded);
        }
    }

    /// <summary>
    /// Property names are camelCase. Enums read and write as their names. Comments and trailing
    /// commas in hand-edited files are accepted.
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
