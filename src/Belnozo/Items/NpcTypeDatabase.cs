using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// The villager types in one folder, one JSON file per type named by its id. A brand new folder
/// (one that holds no type yet) is seeded with the types the code ships, written as files; a
/// folder that already holds types is read as it stands. A file that cannot be read is skipped
/// with a line.
/// </summary>
public sealed class NpcTypeDatabase(string directory)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The trades whose villagers wear forged kit; every other shipped type's outfit is paint.</summary>
    private static readonly string[] KitWearers = ["mayor", "carpenter", "blacksmith", "merchant", "armorer", "drafter"];

    private readonly List<NpcTypeBlueprint> _all = [];

    /// <summary>Every type, ordered by id.</summary>
    public IReadOnlyList<NpcTypeBlueprint> All => _all;

    public NpcTypeBlueprint? Find(string id) =>
        id == null ? null : _all.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads the folder again; a brand new one is seeded with the shipped types first.</summary>
    public void Load()
    {
        _all.Clear();
        Directory.CreateDirectory(directory);
        if (!Directory.EnumerateFiles(directory, "*.json").Any())
            foreach (NpcTypeBlueprint type in Shipped())
                Write(type);

        foreach (string path in Directory.GetFiles(directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            NpcTypeBlueprint? type;
            try { type = JsonSerializer.Deserialize<NpcTypeBlueprint>(File.ReadAllText(path), Json); }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                Console.WriteLine($"Skipping unreadable npc type '{Path.GetFileName(path)}': {e.Message}");
                continue;
            }
            if (type == null) continue;
            type.Id = type.Id is { Length: > 0 } id ? id : Path.GetFileNameWithoutExtension(path);
            type.Name ??= "";
            type.Building ??= "";
            type.Merchant ??= new MerchantSpec();
            type.Merchant.Stock ??= new();
            type.Merchant.Blacklist ??= new();
            type.Dialogue ??= new();
            type.MayorDialogue ??= new();
            type.Jobs ??= new();
            Put(type);
        }
    }

    /// <summary>Writes a type to its file and holds it in place of any of the same id.</summary>
    public void Save(NpcTypeBlueprint type)
    {
        if (!IsSaveable(type.Id)) throw new ArgumentException($"'{type.Id}' is no id a type can be saved under", nameof(type));
        Directory.CreateDirectory(directory);
        Write(type);
        Put(type);
    }

    /// <summary>Removes a type and its file.</summary>
    public void Delete(string id)
    {
        _all.RemoveAll(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (!IsSaveable(id)) return;
        string path = Path.Combine(directory, id + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>An id a file can be named by: letters, digits, underscores and dashes.</summary>
    public bool IsSaveable(string id) =>
        !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    /// <summary>Whether a shipped type's outfit is paint on his body rather than forged kit he wears.</summary>
    public static bool WearsPaint(string id) => !KitWearers.Contains(id, StringComparer.OrdinalIgnoreCase);

    private void Write(NpcTypeBlueprint type) =>
        File.WriteAllText(Path.Combine(directory, type.Id + ".json"), JsonSerializer.Serialize(type, Json));

    private void Put(NpcTypeBlueprint type)
    {
        int at = _all.FindIndex(t => string.Equals(t.Id, type.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _all[at] = type;
        else _all.Add(type);
        _all.Sort((a, b) => StringComparer.Ordinal.Compare(a.Id, b.Id));
    }

    /// <summary>The types the code ships, made afresh on every call so a caller may change its own.</summary>
    public static List<NpcTypeBlueprint> Shipped() =>
    [
        new()
        {
            Id = LandDeeds.MayorTypeId, Name = "Mayor", Building = "town_hall",
            Dialogue =
            [
                "WELCOME. THIS TOWN LOOKS AFTER THOSE WHO LOOK AFTER IT.",
                "LAND OUTSIDE THE WALLS IS YOURS TO CLAIM, IF YOU HAVE THE COIN FOR THE DEED.",
            ],
            MayorDialogue = ["THE TOWN IS YOURS TO RUN NOW. THE DESK IS IN THE HALL."],
        },
        new()
        {
            Id = LandDeeds.AssistantTypeId, Name = "Mayor's Assistant", Building = "town_hall",
            Dialogue = ["THE MAYOR IS BUSY. IF IT IS ABOUT LAND, I CAN HELP YOU."],
            MayorDialogue = ["THE BOOKS ARE IN ORDER, MAYOR."],
        },
        new()
        {
            Id = "blacksmith", Name = "Blacksmith", Building = "blacksmith",
            Dialogue =
            [
                "A GOOD BLADE IS WORTH MORE THAN ITS WEIGHT IN IRON.",
                "BRING ME IRON AND I WILL SHOW YOU WHAT IT CAN BECOME.",
            ],
            Jobs = ["cull_wolves", "contribute_iron"],
        },
        new()
        {
            Id = "armorer", Name = "Armorer", Building = "armorer",
            Merchant = new MerchantSpec { Kind = MerchantKind.Armour, StockSize = 6, Rotates = true },
            Dialogue =
            [
                "GOOD LEATHER TURNS A BLADE BETTER THAN LUCK DOES.",
                "NOBODY LEAVES MY SHOP WITHOUT SOMETHING BETWEEN THEM AND THE WILDS.",
            ],
            Jobs = ["cull_boar", "contribute_leather"],
        },
        new()
        {
            Id = "carpenter", Name = "Carpenter", Building = "carpenter",
            Merchant = new MerchantSpec { Kind = MerchantKind.Assets, StockSize = 6, Rotates = true },
            Dialogue =
            [
                "EVERY ROOF IN THIS TOWN CAME OFF MY BENCH.",
                "GREEN TIMBER WARPS. SO DO HASTY PLANS.",
            ],
            Jobs = ["contribute_wood", "contribute_stone"],
        },
        new()
        {
            Id = "merchant", Name = "Merchant",
            Merchant = new MerchantSpec { Kind = MerchantKind.Anything, StockSize = 6, Rotates = true },
            Dialogue = ["A LITTLE OF EVERYTHING, AT A FAIR PRICE."],
        },
        new()
        {
            Id = "engineer", Name = "Engineer", Building = "engineers_garage",
            Merchant = new MerchantSpec { Kind = MerchantKind.General, StockSize = 4 },
            Dialogue = ["WHEELS, WINGS OR HULLS - IF IT MOVES, I CAN TEACH YOU TO BUILD IT."],
        },
        new()
        {
            // The wright: he keeps the machines' stall, where the village's tier sells machines.
            Id = "vehicle_merchant", Name = "Vehicle Merchant",
            Merchant = new MerchantSpec { Kind = MerchantKind.Vehicles, StockSize = 4 },
        },
        new()
        {
            Id = "drafter", Name = "Drafter", Building = Trainings.DraftersOffice,
            Merchant = new MerchantSpec { Kind = MerchantKind.Supplier },
            Dialogue =
            [
                "A HOUSE STANDS ON PAPER BEFORE IT STANDS ON THE GROUND.",
                "MEASURE TWICE, DRAW ONCE, BUILD FOREVER.",
                "LEARN THE TABLE AND EVERY HOME YOU RAISE WILL BE YOUR OWN DESIGN.",
            ],
        },
        new()
        {
            Id = "banker", Name = "Banker", Building = "block_bank",
            Dialogue = ["YOUR BLOCKS ARE SAFE WITH US. ROWS AND CHESTS, FOR A PRICE."],
        },
    ];
}
