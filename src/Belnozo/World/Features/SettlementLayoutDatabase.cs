using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.World.Features;

/// <summary>
/// The settlement layouts in one folder, one JSON file per layout named by its id. An empty or
/// missing folder is a library of no layouts, which the world supports (villages are then built
/// from their own plan). A file that cannot be read is skipped with a line and costs nothing.
/// </summary>
public sealed class SettlementLayoutDatabase(string directory)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly List<SettlementLayout> _all = [];

    /// <summary>The folder the layouts are read from and written to.</summary>
    public string Directory { get; } = directory;

    /// <summary>Every layout, in the order of its file's name.</summary>
    public IReadOnlyList<SettlementLayout> All => _all;

    /// <summary>Reads the folder again, dropping whatever was held.</summary>
    public void Load()
    {
        _all.Clear();
        if (!System.IO.Directory.Exists(Directory)) return;
        foreach (string path in System.IO.Directory.GetFiles(Directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            SettlementLayout? layout;
            try { layout = JsonSerializer.Deserialize<SettlementLayout>(File.ReadAllText(path), Json); }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                Console.WriteLine($"Skipping unreadable settlement layout '{Path.GetFileName(path)}': {e.Message}");
                continue;
            }
            if (layout == null) continue;
            Tidy(layout);
            // A layout with no id takes its file's name.
            if (layout.Id.Length == 0) layout.Id = Path.GetFileNameWithoutExtension(path);
            if (layout.Name.Length == 0) layout.Name = layout.Id;
            int at = _all.FindIndex(l => l.Id == layout.Id);
            if (at >= 0) _all[at] = layout;
            else _all.Add(layout);
        }
    }

    /// <summary>Writes a layout to its file and holds it; a layout without an id gets one from its name.</summary>
    public void Save(SettlementLayout layout)
    {
        if (string.IsNullOrEmpty(layout.Id)) layout.Id = MakeId(layout.Name);
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(PathOf(layout.Id), JsonSerializer.Serialize(layout, Json));
        int at = _all.FindIndex(l => l.Id == layout.Id);
        if (at >= 0) _all[at] = layout;
        else _all.Add(layout);
    }

    public SettlementLayout? Find(string id) => _all.FirstOrDefault(l => l.Id == id);

    /// <summary>Removes a layout and its file.</summary>
    public void Delete(string id)
    {
        _all.RemoveAll(l => l.Id == id);
        string path = PathOf(id);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// The first free name of a kind: "Village Layout 1", then 2, and a number freed by a delete
    /// is taken again.
    /// </summary>
    public string NextName(string kind)
    {
        string stem = kind.Length == 0 ? "Layout" : char.ToUpperInvariant(kind[0]) + kind[1..].ToLowerInvariant() + " Layout";
        for (int n = 1; ; n++)
        {
            string name = $"{stem} {n}";
            if (!_all.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
        }
    }

    /// <summary>
    /// An id made from a name: lower case, every character but a letter or digit a dash, no dash
    /// at either end, and a number added where the id is taken.
    /// </summary>
    public string MakeId(string name)
    {
        var id = new StringBuilder();
        foreach (char c in (name ?? "").Trim().ToLowerInvariant())
            id.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-');
        string stem = id.ToString().Trim('-');
        if (stem.Length == 0) stem = "layout";
        string made = stem;
        for (int n = 2; _all.Any(l => l.Id == made); n++) made = $"{stem}-{n}";
        return made;
    }

    /// <summary>A layout's share as written, never below 0.</summary>
    public int ChanceOf(SettlementLayout layout) => Math.Max(0, layout.Chance);

    /// <summary>Every layout's share added up.</summary>
    public int TotalChance() => _all.Sum(ChanceOf);

    /// <summary>The shares add up to 100, so each is the percentage it says.</summary>
    public bool ChancesBalanced() => TotalChance() == 100;

    /// <summary>
    /// How often a village is this layout, in percent, when the shares are weighed against their
    /// total; a lone layout is every village.
    /// </summary>
    public int EffectiveChanceOf(SettlementLayout layout)
    {
        if (_all.Count == 1) return 100;
        int total = TotalChance();
        return total <= 0 ? 0 : (int)Math.Round(ChanceOf(layout) * 100.0 / total);
    }

    private string PathOf(string id) => Path.Combine(Directory, id + ".json");

    /// <summary>Lists a file left out come back empty, not null.</summary>
    private static void Tidy(SettlementLayout layout)
    {
        layout.Id ??= "";
        layout.Name ??= "";
        layout.Kind ??= "village";
        layout.Buildings ??= new();
        layout.Roads ??= new();
        layout.Gates ??= new();
        layout.Walls ??= new();
        layout.WallGates ??= new();
        layout.Plots ??= new();
        layout.Cliffs ??= new();
        layout.Props ??= new();
        layout.Trees ??= new();
        layout.Buildings.RemoveAll(b => b == null);
    }
}
