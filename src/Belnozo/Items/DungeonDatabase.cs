using System.Text.Json;

namespace Belnozo.Items;

/// <summary>
/// The dungeon library: one JSON file per dungeon in one folder, written the way the rooms are. A
/// missing or empty folder is an empty library, and a file that does not read is reported and
/// skipped (and stays on disk, see <see cref="OnDisk"/>).
/// </summary>
public sealed class DungeonDatabase(string folder)
{
    private readonly List<DungeonBlueprint> _all = [];

    /// <summary>The folder the dungeons are kept in.</summary>
    public string Folder { get; } = folder;

    public IReadOnlyList<DungeonBlueprint> All => _all;

    public void Load()
    {
        _all.Clear();
        if (!Directory.Exists(Folder)) return;
        foreach (string path in Directory.EnumerateFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                DungeonBlueprint? dungeon = JsonSerializer.Deserialize<DungeonBlueprint>(File.ReadAllText(path), DungeonRoomDatabase.Json);
                if (dungeon is null) continue;
                if (dungeon.Id.Length == 0) dungeon.Id = Path.GetFileNameWithoutExtension(path);
                Put(dungeon);
            }
            catch (Exception error)
            {
                Console.WriteLine("Dungeon '" + Path.GetFileName(path) + "' failed to load: " + error.Message);
            }
        }
    }

    public DungeonBlueprint? Find(string id)
        => _all.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a file for this id stands in the folder, loaded or not.</summary>
    public bool OnDisk(string id) => File.Exists(Path.Combine(Folder, id + ".json"));

    /// <summary>Writes the dungeon's file and takes it into the library.</summary>
    public void Save(DungeonBlueprint dungeon)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, dungeon.Id + ".json"), JsonSerializer.Serialize(dungeon, DungeonRoomDatabase.Json));
        Put(dungeon);
    }

    /// <summary>Takes the dungeon's file off the disk and out of the library.</summary>
    public void Delete(string id)
    {
        string path = Path.Combine(Folder, id + ".json");
        if (File.Exists(path)) File.Delete(path);
        _all.RemoveAll(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private void Put(DungeonBlueprint dungeon)
    {
        int at = _all.FindIndex(d => string.Equals(d.Id, dungeon.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _all[at] = dungeon;
        else _all.Add(dungeon);
    }
}
