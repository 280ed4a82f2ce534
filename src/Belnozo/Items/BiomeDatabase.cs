using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// One biome as the admin editor reads and writes it.
///
/// Mobs, points of interest, weather and resources are plain names here: a biome
/// references world data, it does not carry any.
/// </summary>
public sealed class BiomeBlueprint
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>Where this biome starts horizontally, in metres from world X = 0.</summary>
    public int StartsAtMetres { get; set; }

    public List<int> Rings { get; set; } = [];

    public List<string> Mobs { get; set; } = [];

    public List<string> Pois { get; set; } = [];

    /// <summary>Resource names, as a list so that any name in the catalogue can be listed.</summary>
    public List<string> Resources { get; set; } = [];

    /// <summary>Intensity from 0 to <see cref="MaxIntensity"/>; <see cref="Neutral"/> is the default.</summary>
    public int LootingIntensity { get; set; } = Neutral;

    public int ResourceIntensity { get; set; } = Neutral;

    public int BothIntensity { get; set; } = Neutral;

    public List<string> Weather { get; set; } = [];

    public int WeatherIntensity { get; set; } = Neutral;

    public const int Neutral = 5;

    public const int MaxIntensity = 10;
}

/// <summary>
/// The in-memory biome list and its JSON files, one file per biome in one directory.
/// </summary>
public sealed class BiomeDatabase(string directory)
{
    private string _directory = directory;
    private readonly List<BiomeBlueprint> _all = [];
    private readonly HashSet<string> _unreadable = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The ring table beside the biome files; it is not a biome and is skipped on load.</summary>
    internal const string RingTableFile = "rings.json";

    public IReadOnlyList<BiomeBlueprint> All => _all;

    public void Load()
    {
        _all.Clear();
        _unreadable.Clear();
        if (Directory.Exists(_directory))
            foreach (var path in Directory.EnumerateFiles(_directory, "*.json").Where(f => !string.Equals(Path.GetFileName(f), RingTableFile, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var biome = JsonSerializer.Deserialize<BiomeBlueprint>(File.ReadAllText(path), JsonOptions);
                    if (biome is null) continue;
                    if (biome.Id.Length == 0) biome.Id = Path.GetFileNameWithoutExtension(path);
                    _all.Add(biome);
                }
                catch (Exception error)
                {
                    Console.WriteLine("Biome '" + Path.GetFileName(path) + "' failed to load: " + error.Message);
                    _unreadable.Add(Path.GetFileNameWithoutExtension(path));
                }
            }
        // Every enum name not on disk gets a record in memory with its defaults.
        foreach (Biome biome in Enum.GetValues<Biome>())
            if (Find(biome.ToString()) is null)
                _all.Add(new() { Id = biome.ToString(), Name = Readable(biome.ToString()) });
        _all.Sort((a, b) => Order(a.Id).CompareTo(Order(b.Id)));
    }

    private static int Order(string id) => Enum.TryParse<Biome>(id, true, out var biome) ? (int)biome : int.MaxValue;

    /// <summary>The catalogue's own reading of an enum name as the display string.</summary>
    public static string Readable(string id) => Biomes.Readable(id);

    public BiomeBlueprint? Find(string id)
        => _all.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

    public BiomeBlueprint? Find(Biome biome) => Find(biome.ToString());

    public void Save(BiomeBlueprint biome)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, biome.Id + ".json"), JsonSerializer.Serialize(biome, JsonOptions));
    }

    public void SaveAll()
    {
        foreach (var biome in _all)
            if (!_unreadable.Contains(biome.Id)) Save(biome);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
