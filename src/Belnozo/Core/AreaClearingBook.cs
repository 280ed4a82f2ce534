using System.Text.Json;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The area clearing settings, read from and written to a JSON file.
/// </summary>
public sealed class AreaClearingBook
{
    /// The book's file name inside the game's folder.
    public const string FileName = "area-clearing.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private string path;

    public AreaClearingBook(string path)
    {
        this.path = path;
        Rules = AreaClearingRules.Default;
    }

    /// A book in the given folder.
    public static AreaClearingBook In(string folder) => new(Path.Combine(folder, FileName));

    /// The active settings: the defaults until a load finds a book.
    public AreaClearingRules Rules { get; private set; }

    /// Whether the settings differ from the defaults.
    public bool IsSet => !Rules.SameAs(AreaClearingRules.Default);

    /// The book's settings, read: a missing or damaged file leaves the
    /// defaults.
    public void Load()
    {
        var loaded = AreaClearingRules.Default;
        if (File.Exists(path))
        {
            // Whatever is read is clamped, so a hand-edited file cannot put a value out of range;
            // a literal null in the file leaves the defaults.
            try { if (JsonSerializer.Deserialize<AreaClearingRules>(File.ReadAllText(path), JsonOptions) is {} read) loaded = read.Clamped(); }
            catch (Exception e) { Console.WriteLine($"Area clearing rules failed to load: {e.Message}"); }
        }
        // Rules is replaced even on a failed load, so a reload after the file is deleted or
        // damaged goes back to the defaults.
        Rules = loaded;
    }

    /// New settings in, clamped to their ranges.
    public void Set(AreaClearingRules rules) => Rules = rules.Clamped();

    /// The settings, written to the book's file.
    public void Save()
    {
        // The folder is made first so the first save into a new folder does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Rules, JsonOptions));
    }
}
