using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The homestead book (<c>homestead.json</c>). It holds only what the player has set
/// away from the defaults; the missing file and <see cref="HomesteadRules.Default"/> are
/// the same settings, so <see cref="Save"/> writes just the differences.
/// </summary>
public sealed class HomesteadBook
{
    public const string FileName = "homestead.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The rules currently in force — in a live world, the adopted ones.</summary>
    private static HomesteadRules _current = HomesteadRules.Default;

    public HomesteadBook(string path)
    {
        Rules = HomesteadRules.Default;
        FilePath = path;
    }

    /// <summary>The book inside an instance folder.</summary>
    public static HomesteadBook In(string folder) =>
        new(Path.Combine(folder, FileName));

    public HomesteadRules Rules { get; private set; }

    /// <summary>Whether anything is set away from the defaults — so whether anything is saved.</summary>
    public bool IsSet => !Rules.SameAs(HomesteadRules.Default);
    public string FilePath { get; }

    /// <summary>Read the book; a missing or damaged file means the defaults, logged.</summary>
    public void Load()
    {
        Rules = HomesteadRules.Default;
        if (!File.Exists(FilePath)) return;
        try
        {
            var read = JsonSerializer.Deserialize<HomesteadRules>(
                File.ReadAllText(FilePath), JsonOptions);
            if (read is not null) Rules = read.Clamped();
        }
        catch (Exception e)
        {
            Console.WriteLine($"The homestead book failed to load: {e.Message}");
        }
    }

    /// <summary>The book's rules, clamped — what <see cref="Save"/> writes.</summary>
    public void Set(HomesteadRules rules) => Rules = rules.Clamped();

    /// <summary>
    /// Write the book, dropping entries equal to the defaults; a book with nothing in it
    /// deletes the file, so untouched gets no file at all.
    /// </summary>
    public void Save()
    {
        var node = JsonSerializer.SerializeToNode(Rules, JsonOptions)!.AsObject();
        var zero = JsonSerializer.SerializeToNode(HomesteadRules.Default, JsonOptions)!.AsObject();
        foreach (var (name, _) in zero.ToList())
            if (JsonNode.DeepEquals(node[name], zero[name])) node.Remove(name);

        if (node.Count == 0)
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, node.ToJsonString(JsonOptions));
    }

    /// <summary>Read the rules in force for the instance at <paramref name="folder"/>; a missing book means the defaults.</summary>
    public static HomesteadRules LoadFrom(string folder)
    {
        var book = In(folder);
        book.Load();
        return book.Rules;
    }

    /// <summary>
    /// The rules every generation reads while a world is live — adopted once, when the
    /// world opens, so the book can be edited underneath without the world catching it.
    /// </summary>
    public static HomesteadRules Current => Volatile.Read(ref _current);

    /// <summary>Make these the rules generation reads — done once, at world load.</summary>
    public static void Adopt(HomesteadRules rules) => Volatile.Write(ref _current, rules.Clamped());

    /// <summary>Back to the defaults — for a process that generates many worlds back to back.</summary>
    public static void Reset() => Volatile.Write(ref _current, HomesteadRules.Default);
}
