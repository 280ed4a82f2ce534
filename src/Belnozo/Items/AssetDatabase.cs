using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// The asset designs and their JSON files, one file per design in one directory. A design's
/// second states - a chest's open half, an ore body's worked-out form - are kept beside it as
/// files of their own, named by the state's suffix, and are read back onto the design.
/// </summary>
public sealed class AssetDatabase(string directory)
{
    private readonly string _directory = directory;
    private readonly List<AssetBlueprint> _all = [];

    public IReadOnlyList<AssetBlueprint> All => _all;

    public void Load()
    {
        _all.Clear();
        if (!Directory.Exists(_directory)) return;
        var read = new List<AssetBlueprint>();
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                var asset = JsonSerializer.Deserialize<AssetBlueprint>(File.ReadAllText(path), JsonOptions);
                if (asset is null) continue;
                if (asset.Id.Length == 0) asset.Id = Path.GetFileNameWithoutExtension(path);
                read.Add(asset);
            }
            catch (Exception error)
            {
                Console.WriteLine("Asset '" + Path.GetFileName(path) + "' failed to load: " + error.Message);
            }
        }
        _all.AddRange(read.Where(a => !AssetBlueprint.IsSecondStateId(a.Id)));
        // Each second state goes back onto the design it belongs to; one whose design is gone has
        // nothing to be a state of.
        foreach (var state in read.Where(a => AssetBlueprint.IsSecondStateId(a.Id)))
        {
            foreach (var (suffix, _, write, _) in AssetBlueprint.SecondStates)
            {
                if (!state.Id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                if (Find(state.Id[..^suffix.Length]) is { } owner) write(owner, state.Cells);
            }
        }
    }

    public AssetBlueprint? Find(string id)
        => _all.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes a design, and each of its second states beside it; a state it no longer
    /// has is removed from the disk.</summary>
    public void Save(AssetBlueprint asset)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathOf(asset.Id), JsonSerializer.Serialize(asset, JsonOptions));
        foreach (var (suffix, read, _, state) in AssetBlueprint.SecondStates)
        {
            string path = PathOf(asset.Id + suffix);
            if (read(asset) is { } cells)
            {
                var half = new AssetBlueprint { Id = asset.Id + suffix, Name = asset.Name + " (" + state + ")", Cells = cells };
                File.WriteAllText(path, JsonSerializer.Serialize(half, JsonOptions));
            }
            else if (File.Exists(path)) File.Delete(path);
        }
        int at = _all.FindIndex(a => string.Equals(a.Id, asset.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _all[at] = asset;
        else _all.Add(asset);
    }

    /// <summary>Removes a design and its second states, in memory and on disk.</summary>
    public void Delete(string id)
    {
        _all.RemoveAll(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        foreach (var path in AssetBlueprint.SecondStates.Select(s => PathOf(id + s.Suffix)).Prepend(PathOf(id)))
            if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// An id made from a name that no design holds yet: lower case, with every run of other
    /// characters one '_', and "_2", "_3" ... after it when the plain one is taken.
    /// </summary>
    public string FreeId(string name)
    {
        string slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        while (slug.Contains("__")) slug = slug.Replace("__", "_");
        if (slug.Length == 0) slug = "asset";
        if (Find(slug) is null) return slug;
        for (int n = 2; ; n++)
        {
            string id = $"{slug}_{n}";
            if (Find(id) is null) return id;
        }
    }

    private string PathOf(string id) => Path.Combine(_directory, id + ".json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
