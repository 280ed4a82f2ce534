using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// The room library: one JSON file per room in one folder. A missing or empty folder is an empty
/// library, and a file that does not read is reported and skipped (and stays on disk, see
/// <see cref="OnDisk"/>).
/// </summary>
public sealed class DungeonRoomDatabase(string folder)
{
    private readonly List<DungeonRoomBlueprint> _all = [];

    /// <summary>Keys and enum names are written in camelCase.</summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    /// <summary>The folder the rooms are kept in.</summary>
    public string Folder { get; } = folder;

    public IReadOnlyList<DungeonRoomBlueprint> All => _all;

    /// <summary>A room from a file's text.</summary>
    public static DungeonRoomBlueprint? Parse(string text) => JsonSerializer.Deserialize<DungeonRoomBlueprint>(text, Json);

    public void Load()
    {
        _all.Clear();
        if (!Directory.Exists(Folder)) return;
        foreach (string path in Directory.EnumerateFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                DungeonRoomBlueprint? room = Parse(DungeonFiles.ReadWhole(path));
                if (room is null) continue;
                if (room.Id.Length == 0) room.Id = Path.GetFileNameWithoutExtension(path);
                Put(room);
            }
            catch (Exception error)
            {
                Console.WriteLine("Dungeon room '" + Path.GetFileName(path) + "' failed to load: " + error.Message);
            }
        }
    }

    public DungeonRoomBlueprint? Find(string id)
        => _all.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a file for this id stands in the folder, loaded or not.</summary>
    public bool OnDisk(string id) => File.Exists(Path.Combine(Folder, id + ".json"));

    /// <summary>Writes the room's file and takes it into the library. An empty trap list is kept
    /// as none, so the file carries no traps key.</summary>
    public void Save(DungeonRoomBlueprint room)
    {
        RoomTraps.Normalise(room);
        Directory.CreateDirectory(Folder);
        DungeonFiles.WriteWhole(Path.Combine(Folder, room.Id + ".json"), JsonSerializer.Serialize(room, Json));
        Put(room);
    }

    private void Put(DungeonRoomBlueprint room)
    {
        int at = _all.FindIndex(r => string.Equals(r.Id, room.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _all[at] = room;
        else _all.Add(room);
    }
}
