using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// The catalogue of points of interest: one JSON file per place in one folder. A missing or empty
/// folder is an empty catalogue, and a file that does not read is reported and skipped.
/// </summary>
public sealed class PoiDatabase(string directory)
{
    private readonly string _directory = directory;
    private readonly List<PoiBlueprint> _all = [];

    /// <summary>Keys and enum names are written in camelCase.</summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public IReadOnlyList<PoiBlueprint> All => _all;

    /// <summary>The places the wild draw picks from: on the land, neither the story's nor one
    /// stood beside bridges.</summary>
    public IEnumerable<PoiBlueprint> Wild => _all.Where(p => p.Habitat == PoiHabitat.Land && !p.Story && !p.Bridges);

    /// <summary>The places stood beside river bridges.</summary>
    public IEnumerable<PoiBlueprint> BesideBridges => _all.Where(p => p.Habitat == PoiHabitat.Land && !p.Story && p.Bridges);

    /// <summary>Every island place, whether or not it may stand.</summary>
    public IEnumerable<PoiBlueprint> IslandAll => _all.Where(p => p.IsIsland && !p.Story);

    /// <summary>The island places that may stand: those with no island problem.</summary>
    public IEnumerable<PoiBlueprint> Island => IslandAll.Where(p => p.IslandProblem() == null);

    /// <summary>Every sky place, whether or not it may stand.</summary>
    public IEnumerable<PoiBlueprint> SkyAll => _all.Where(p => p.IsSky && !p.Story);

    /// <summary>The sky places that may stand: those with no sky problem.</summary>
    public IEnumerable<PoiBlueprint> Sky => SkyAll.Where(p => p.SkyProblem() == null);

    public void Load()
    {
        _all.Clear();
        if (!Directory.Exists(_directory)) return;
        foreach (string path in Directory.EnumerateFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                PoiBlueprint? poi = JsonSerializer.Deserialize<PoiBlueprint>(File.ReadAllText(path), Json);
                if (poi is null) continue;
                if (poi.Id.Length == 0) poi.Id = Path.GetFileNameWithoutExtension(path);
                Put(poi);
            }
            catch (Exception error)
            {
                Console.WriteLine("Point of interest '" + Path.GetFileName(path) + "' failed to load: " + error.Message);
            }
        }
    }

    public PoiBlueprint? Find(string id)
        => _all.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes the place's file and takes it into the catalogue in place of any place with
    /// its id.</summary>
    public void Save(PoiBlueprint poi)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, poi.Id + ".json"), JsonSerializer.Serialize(poi, Json));
        Put(poi);
    }

    /// <summary>Takes a place and its file out. A story place is never deleted: the story lays it.</summary>
    public bool Delete(string id)
    {
        PoiBlueprint? poi = Find(id);
        if (poi is null || poi.Story) return false;
        _all.Remove(poi);
        string path = Path.Combine(_directory, poi.Id + ".json");
        if (File.Exists(path)) File.Delete(path);
        return true;
    }

    /// <summary>The place's share of its pool in percent: a story place has none, a place beside
    /// bridges its own, and the only place of its pool the whole of it.</summary>
    public int ChanceOf(PoiBlueprint poi)
    {
        if (poi.Story) return 0;
        List<PoiBlueprint> pool = PoolOf(poi).ToList();
        if (!poi.Bridges && pool.Count == 1 && string.Equals(pool[0].Id, poi.Id, StringComparison.OrdinalIgnoreCase)) return 100;
        return poi.Chance;
    }

    /// <summary>The wild pool's shares added up.</summary>
    public int TotalChance() => Wild.Sum(ChanceOf);

    /// <summary>Whether the wild pool's shares add up to a whole hundred.</summary>
    public bool ChancesBalanced() => TotalChance() == 100;

    private IEnumerable<PoiBlueprint> PoolOf(PoiBlueprint poi) => poi.Habitat switch
    {
        PoiHabitat.Island => IslandAll,
        PoiHabitat.Sky => SkyAll,
        _ => poi.Bridges ? BesideBridges : Wild,
    };

    private void Put(PoiBlueprint poi)
    {
        int at = _all.FindIndex(p => string.Equals(p.Id, poi.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _all[at] = poi;
        else _all.Add(poi);
    }
}
