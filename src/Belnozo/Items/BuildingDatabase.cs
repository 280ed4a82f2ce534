using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// The building designs: one JSON file per design in one folder. A missing or empty folder holds
/// no designs, and a file that does not read is reported and skipped.
/// </summary>
public sealed class BuildingDatabase(string directory)
{
    private readonly string _directory = directory;
    private readonly List<BuildingBlueprint> _all = [];

    /// <summary>Keys are written in camelCase and enums as their names.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public IReadOnlyList<BuildingBlueprint> All => _all;

    public void Load()
    {
        _all.Clear();
        if (!Directory.Exists(_directory)) return;
        foreach (string path in Directory.EnumerateFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                BuildingBlueprint? design = JsonSerializer.Deserialize<BuildingBlueprint>(File.ReadAllText(path), Json);
                if (design is null) continue;
                if (design.Id.Length == 0) design.Id = Path.GetFileNameWithoutExtension(path);
                Put(design);
            }
            catch (Exception error)
            {
                Console.WriteLine("Building design '" + Path.GetFileName(path) + "' failed to load: " + error.Message);
            }
        }
    }

    public BuildingBlueprint? Find(string id)
        => _all.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes the design's file and takes it into the store. The file is named from the
    /// id with every character that is not a letter, a digit, '-' or '_' made '_', so no id can
    /// write outside the folder.</summary>
    public void Save(BuildingBlueprint design)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(FileOf(design.Id), JsonSerializer.Serialize(design, Json));
        Put(design);
    }

    /// <summary>Takes a design and its file out.</summary>
    public void Delete(string id)
    {
        BuildingBlueprint? design = Find(id);
        if (design is null) return;
        _all.Remove(design);
        string path = FileOf(design.Id);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>A fresh id from a name: lower case, each run of other characters one '-', and a
    /// number after it when a design already holds that id.</summary>
    public string MakeId(string name)
    {
        var stem = new StringBuilder();
        foreach (char c in name.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c)) stem.Append(c);
            else if (stem.Length > 0 && stem[^1] != '-') stem.Append('-');
        }
        string id = stem.ToString().Trim('-');
        if (id.Length == 0) id = "building";
        string candidate = id;
        for (int n = 2; Find(candidate) != null || File.Exists(FileOf(candidate)); n++) candidate = id + "-" + n;
        return candidate;
    }

    private string FileOf(string id)
    {
        var name = new StringBuilder();
        foreach (char c in id) name.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        return Path.Combine(_directory, name + ".json");
    }

    private void Put(BuildingBlueprint design)
    {
        int at = _all.FindIndex(d => string.Equals(d.Id, design.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _all[at] = design;
        else _all.Add(design);
    }
}
