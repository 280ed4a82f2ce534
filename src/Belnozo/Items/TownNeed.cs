using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// A town need's job description — what it wants, how much and what it pays. Mutable on
/// purpose: it is read from and written to JSON as it stands.
/// </summary>
public sealed class TownNeedBlueprint
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>A disabled need stays in the catalogue but is never drawn for the board.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>What the need is about, by kind — a creature name or an item id.</summary>
    public string Target { get; set; } = "";

    public TownNeedKind Kind { get; set; }
    public int Amount { get; set; } = 1;
    public int RewardCoins { get; set; } = 100;
    public int RewardReputation { get; set; } = 1;

    /// <summary>The board's draw is weighted; a weight of zero keeps the need off the board.</summary>
    public int Weight { get; set; } = 1;

    public TownNeedBlueprint Copy() => (TownNeedBlueprint)MemberwiseClone();
}

public sealed class TownNeedSettings
{
    /// <summary>Hours between restocks of the board.</summary>
    public float RestockHours { get; set; } = 2;

    public int Slots { get; set; } = 6;

    public float HoursToRevered { get; set; } = 4;
}

/// <summary>
/// The town board's stock, loaded from JSON — one need per file, settings in board.json.
/// </summary>
public sealed class TownNeedDatabase(string directory)
{
    private const string SettingsFile = "board.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    /// <summary>Other catalogues that share this folder and are not needs.</summary>
    private static readonly string[] NotNeeds =
    {
        "achievements.json", "quest-rewards.json", "area-clearing.json", "play-xp.json",
        "homestead.json", "mayor-desk.json"
    };

    private readonly List<TownNeedBlueprint> _all = [];

    public IReadOnlyList<TownNeedBlueprint> All => _all;
    public TownNeedSettings Settings { get; private set; } = new();

    /// <summary>
    /// Copied into a new list, ordered by ordinal id so the draw order does not depend on file
    /// order.
    /// </summary>
    public IReadOnlyList<TownNeedBlueprint> Live => [.. _all
        .Where(n => n.Enabled && n.Weight > 0)
        .OrderBy(n => n.Id, StringComparer.Ordinal)];

    public void Load()
    {
        _all.Clear();

        // The folder counts as empty when it holds no need file.
        bool empty = !Directory.Exists(directory)
                     || !Directory.EnumerateFiles(directory, "*.json").Where(IsNeed).Any();

        if (Directory.Exists(directory))
            foreach (var path in Directory.EnumerateFiles(directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (IsSettings(path))
                {
                    LoadSettings(path);
                    continue;
                }

                if (!IsNeed(path)) continue;
                try
                {
                    var need = JsonSerializer.Deserialize<TownNeedBlueprint>(File.ReadAllText(path), JsonOptions);
                    if (need is null) continue;
                    // A file with no id takes its file name as its id, so it can still be found
                    // and saved back to the same file.
                    if (need.Id.Length == 0) need.Id = Path.GetFileNameWithoutExtension(path);
                    _all.Add(need);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Town need '{Path.GetFileName(path)}' failed to load: {e.Message}");
                }
            }

        // Seeding writes through Save, which also fills _all, so the seed is live straight after
        // loading.
        if (empty) Seed();
    }

    private static bool IsNeed(string path, int index = 0) =>
        !string.Equals(Path.GetFileName(path), SettingsFile, StringComparison.OrdinalIgnoreCase)
        && !NotNeeds.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);

    private static bool IsSettings(string path) =>
        string.Equals(Path.GetFileName(path), SettingsFile, StringComparison.OrdinalIgnoreCase);

    private void LoadSettings(string path)
    {
        try
        {
            // A settings file that parses to null falls back to defaults; a failed parse keeps the
            // settings already held.
            Settings = JsonSerializer.Deserialize<TownNeedSettings>(File.ReadAllText(path), JsonOptions) ?? new TownNeedSettings();
        }
        catch (Exception e)
        {
            Console.WriteLine($"Town board settings failed to load: {e.Message}");
        }
    }

    public TownNeedBlueprint? Find(string id) =>
        _all.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));

    public void Save(TownNeedBlueprint need)
    {
        // A need without an id is not kept, since it would have no file name.
        if (need.Id.Length == 0) return;
        Directory.CreateDirectory(directory);
        // Ids match without regard to case, so a save replaces any entry with the same id in
        // different case.
        int i = _all.FindIndex(n => string.Equals(n.Id, need.Id, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _all[i] = need; else _all.Add(need);
        File.WriteAllText(Path.Combine(directory, need.Id + ".json"), JsonSerializer.Serialize(need, JsonOptions));
    }

    public void SaveSettings()
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, SettingsFile), JsonSerializer.Serialize(Settings, JsonOptions));
    }

    public void Delete(string id)
    {
        _all.RemoveAll(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
        // The file name comes from the id as given, so the on-disk file is matched by the file
        // system's own case rules.
        var path = Path.Combine(directory, id + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    private void Seed()
    {
        // One entry per kind of need the game can satisfy — all four, or the board never
        // shows some shape of work.
        TownNeedBlueprint[] seed =
        [
            new() { Id = "cull_wolves",     Name = "Cull the Wolves",    Kind = TownNeedKind.Cull, Target = "Wolf",
                    Amount = 30, RewardCoins = 320, RewardReputation = 1, Weight = 3 },
            new() { Id = "cull_slimes",     Name = "Thin the Slimes",    Kind = TownNeedKind.Cull, Target = "Slime",
                    Amount = 20, RewardCoins = 180, RewardReputation = 1, Weight = 2 },
            new() { Id = "cull_skeletons",  Name = "Break the Bones",    Kind = TownNeedKind.Cull, Target = "Skeleton",
                    Amount = 15, RewardCoins = 260, RewardReputation = 1, Weight = 2 },
            new() { Id = "cull_boar",       Name = "Drive Off the Boar", Kind = TownNeedKind.Cull, Target = "Boar",
                    Amount = 12, RewardCoins = 140, RewardReputation = 1, Weight = 2 },
            new() { Id = "contribute_wood", Name = "Timber for the Town", Kind = TownNeedKind.Contribute, Target = "Wood",
                    Amount = 50, RewardCoins = 160, RewardReputation = 1, Weight = 3 },
            new() { Id = "contribute_stone", Name = "Stone for the Walls", Kind = TownNeedKind.Contribute, Target = "Stone",
                    Amount = 50, RewardCoins = 180, RewardReputation = 1, Weight = 3 },
            new() { Id = "contribute_iron", Name = "Iron for the Smith",  Kind = TownNeedKind.Contribute, Target = "Iron",
                    Amount = 20, RewardCoins = 300, RewardReputation = 1, Weight = 2 },
            new() { Id = "contribute_leather", Name = "Hides for the Tanner", Kind = TownNeedKind.Contribute, Target = "Leather",
                    Amount = 15, RewardCoins = 200, RewardReputation = 1, Weight = 2 },
            new() { Id = "clear_camp",      Name = "Clear Out the Camp", Kind = TownNeedKind.ClearPoi,
                    Amount = 1, RewardCoins = 420, RewardReputation = 1, Weight = 3 },
            new() { Id = "deliver_post",    Name = "Carry the Post",     Kind = TownNeedKind.Deliver,
                    Amount = 1, RewardCoins = 260, RewardReputation = 1, Weight = 3 },
        ];
        foreach (var need in seed) Save(need);
        // board.json is written too, so a seeded folder comes up with default settings on disk.
        SaveSettings();
    }
}
