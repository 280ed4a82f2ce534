using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>
/// What the life skills' work is worth, held where one caretaker can turn the dials:
/// the curve's shape, the minigame scales, and the points banked for cooking,
/// smithing, farming and gathering. The skills read these out of
/// <see cref="LifeSkillTuning.Current"/>.
/// </summary>
public sealed class LifeSkillConfig
{
    // The curve and the minigame scales.

    /// <summary>Points banked at level 1: the floor the growing costs sit on.</summary>
    public double CurveBase { get; set; } = 40;

    /// <summary>The power a band's cost grows by, per band, from level 1 up to the cap.</summary>
    public double CurveExponent { get; set; } = 1.8;

    /// <summary>Forging: scales a finished craft's score in <see cref="LifeSkillXp.ForCraft"/>.</summary>
    public double ForgingScale { get; set; } = 1.0;

    /// <summary>Fishing: scales a landed catch's score in <see cref="LifeSkillXp.ForCatch"/>.</summary>
    public double FishingScale { get; set; } = 1.0;

    // Plain numbers of points per unit.

    /// <summary>
    /// Cooking, flat: a meal banks this much before the bonus from
    /// <see cref="CookingPerMeatLevel"/> is added.
    /// </summary>
    public int CookingBase { get; set; } = 12;

    /// <summary>
    /// Cooking, bonus: each level of the meal adds this much, so a cook's points
    /// climb with what she works with, while plain stew still pays the flat base.
    /// </summary>
    public double CookingPerMeatLevel { get; set; } = 1.2;

    /// <summary>Smithing: points per bar, plus a bonus per level of the metal's recipe.</summary>
    public int SmithingBase { get; set; } = 20;
    /// <summary>
    /// Smithing, bonus: added once per level of the metal's recipe, so at the defaults a level 10
    /// recipe pays 20 + 2.0 * 10 = 40 points a bar.
    /// </summary>
    public double SmithingPerRecipeLevel { get; set; } = 2.0;

    /// <summary>Farming: a crop banks this much per minute of its grow time, so a fast crop pays the same per minute as a slow one.</summary>
    public double FarmingPerGrowMinute { get; set; } = 2.0;

    /// <summary>And the least a harvest banks, however short the crop's grow time.</summary>
    public int FarmingLeast { get; set; } = 10;

    /// <summary>
    /// Gathering, per material: a node banks this when it is harvested.
    /// </summary>
    public int HarvestWood { get; set; } = 8;
    /// <summary>
    /// Each of these is held to at least one point by LifeSkillXp.ForNode, so a zero or negative
    /// dial still banks one.
    /// </summary>
    public int HarvestFlax { get; set; } = 6;
    public int HarvestStone { get; set; } = 12;
    public int HarvestCopper { get; set; } = 18;
    public int HarvestAluminum { get; set; } = 18;
    /// <summary>
    /// A material with no dial of its own banks HarvestStone.
    /// </summary>
    public int HarvestIron { get; set; } = 24;
}

/// <summary>
/// The one home of the tuning behind the life skills: the curve's shape, both
/// minigame scales and the per-activity points, kept in <see cref="FileName"/>.
/// A caretaker's finished config, or a test's, is handed in through <see cref="Swap"/>.
/// </summary>
public static class LifeSkillTuning
{
    /// <summary>
    /// Resolved against a content root, as in FirstLoadText; the name alone fixes no directory.
    /// </summary>
    public const string FileName = "life-skills.json";

    /// <summary>
    /// Starts as the built-in defaults until Swap hands in another config.
    /// </summary>
    public static LifeSkillConfig Current { get; private set; } = new();

    /// <summary>
    /// The first text read per file in this process, kept for diagnostics,
    /// keyed by the file's full path.
    /// </summary>
    static readonly Dictionary<string, string> _firstText = new();

    /// <summary>
    /// The text of the file this process first read from <paramref name="contentRoot"/>,
    /// with no second read.
    /// </summary>
    public static string? FirstLoadText(string contentRoot)
    {
        // The full path is the key, so two spellings of the same content root find the same entry.
        lock (_firstText) return _firstText.GetValueOrDefault(Path.GetFullPath(Path.Combine(contentRoot, FileName)));
    }

    /// <summary>
    /// Reads life-skills.json from contentRoot into Current. A missing file is written with the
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
                Current = new LifeSkillConfig();
                File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
                return;
            }
            string text = File.ReadAllText(path);
            lock (_firstText) _firstText.TryAdd(Path.GetFullPath(path), text);
            // A file holding the JSON literal null yields defaults.
            Current = JsonSerializer.Deserialize<LifeSkillConfig>(text, Json) ?? new LifeSkillConfig();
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
            Current = new LifeSkillConfig();
        }
    }
    /// <summary>
    /// Hand in a full config -- the caretaker's finished one, or a restored one --
    /// and get back the config it replaced.
    /// </summary>
    public static LifeSkillConfig Swap(LifeSkillConfig config)
    {
        // Nothing here locks, so Swap is meant to be called from one thread; a reader mid-swap
        // sees either the old config or the new one, never a mix.
        var before = Current;
        Current = config;
        return before;
    }

    /// <summary>
    /// Camel case, skipped comments and trailing commas let a hand-edited file read back; enums are
    /// written by name, not number.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
