namespace Belnozo.Core;

/// <summary>
/// Which world file the open game answers to. A new game claims its own file the first time it is
/// written; a loaded game keeps the one it came from. The name stands with it, so each save that
/// follows carries the same name.
/// </summary>
public sealed class GameSlot
{
    private readonly string? _directory;

    public GameSlot(string? directory = null) => _directory = directory;

    public string? SlotPath { get; private set; }
    public string? SlotName { get; private set; }

    /// <summary>
    /// A new game drops the old slot, so its first write claims a fresh file.
    /// </summary>
    public void Begin() => (SlotPath, SlotName) = (null, null);

    public void Loaded(SaveData save, string loadedFrom)
        => (SlotPath, SlotName) = SaveSystem.SlotOnLoad(save, loadedFrom, _directory);

    /// <summary>Write the data to the open game's own world, claiming one on first play.</summary>
    public string Write(SaveData data)
    {
        // The first write of a new game claims a slot and takes its path and name from that claim.
        if (SlotPath is null)
            (SlotPath, SlotName) = SaveSystem.ClaimSlot(data, _directory);
        else
        {
            // The slot's name wins over whatever name the data carries, keeping every later save
            // under one name.
            data.Name = SlotName ?? data.Name;
            // Only the file name is recorded in the data, not the directory.
            data.Slot = Path.GetFileName(SlotPath);
            data.SlotName = data.Name;
            SaveSystem.Write(data, SlotPath);
        }
        return SlotPath;
    }
}
