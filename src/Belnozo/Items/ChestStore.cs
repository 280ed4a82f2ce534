namespace Belnozo.Items;

/// <summary>
/// Every storage chest placed, by id: made when a chest is set down, saved and loaded whole, and
/// released - its things to the bag, or to the bank's waiting shelf when the bag is full - when the
/// chest goes away.
/// </summary>
public sealed class ChestStore
{
    // In the order the chests were made, so a save always writes them the same way.
    private readonly List<Chest> _chests = new();
    private readonly Dictionary<string, Chest> _byId = new(StringComparer.Ordinal);

    public int Count => _chests.Count;

    /// <summary>A new empty chest, sized by the dials, under a fresh id.</summary>
    public Chest Create()
    {
        string id;
        do id = Guid.NewGuid().ToString("N")[..12];
        while (_byId.ContainsKey(id));
        return Add(new Chest(id, StorageDials.Current.ChestSlots));
    }

    public Chest? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>The chest under an id, made empty when there is none yet.</summary>
    public Chest GetOrCreate(string id) => Find(id) ?? Add(new Chest(id, StorageDials.Current.ChestSlots));

    public void Forget(string id)
    {
        if (_byId.Remove(id, out var chest)) _chests.Remove(chest);
    }

    public void ForgetAll()
    {
        _chests.Clear();
        _byId.Clear();
    }

    /// <summary>
    /// Takes a chest away and hands what it held to the bag; what the bag will not take goes to
    /// the vault's waiting shelf, never the ground. Returns how many things went to the shelf.
    /// </summary>
    public int Release(string id, Inventory bag, Vault vault)
    {
        if (Find(id) is not { } chest) return 0;
        Forget(id);
        int shelved = 0;
        foreach (var item in chest.Grid.Items)
        {
            if (bag.TryAdd(item)) continue;
            vault.Shelve(item);
            shelved++;
        }
        chest.Grid.Clear();
        return shelved;
    }

    public List<SavedChest> Capture()
    {
        var saved = new List<SavedChest>();
        foreach (var chest in _chests)
        {
            var entry = new SavedChest { Id = chest.Id, Label = chest.Label, Icon = chest.Icon };
            for (int slot = 0; slot < chest.Grid.Capacity; slot++)
                if (chest.Grid.At(slot) is { } item) entry.Slots.Add(new SavedSlot { Slot = slot, Item = item });
            saved.Add(entry);
        }
        return saved;
    }

    /// <summary>Takes saved chests back, replacing what is held; a save older than the chests
    /// (null) is no chests. A slot past the dials' size grows the chest rather than lose it.</summary>
    public void Restore(IEnumerable<SavedChest>? saved)
    {
        ForgetAll();
        foreach (var entry in saved ?? [])
        {
            if (entry == null || string.IsNullOrEmpty(entry.Id) || _byId.ContainsKey(entry.Id)) continue;
            var chest = Add(new Chest(entry.Id, StorageDials.Current.ChestSlots));
            chest.Restore(entry.Label, entry.Icon);
            foreach (var slot in entry.Slots ?? [])
            {
                if (slot?.Item is not { } item || slot.Slot < 0) continue;
                chest.Grid.GrowTo(slot.Slot + 1);
                chest.Grid.Set(slot.Slot, item);
            }
        }
    }

    /// <summary>
    /// Matches the chests a room held before it was rearranged to the chests it holds now. A chest
    /// on exactly the same spot keeps its id first, so a look-alike never steals it; then a chest
    /// of the same model keeps the id of the nearest one left, as one moved within the visit. The
    /// ids come back in the order of <paramref name="after"/>, null for a chest that is new;
    /// <paramref name="lifted"/> names the chests that were not set down again.
    /// </summary>
    public static List<string?> Reconcile(IReadOnlyList<(ChestSpot Spot, string? Id)> before,
        IReadOnlyList<ChestSpot> after, out List<string> lifted)
    {
        var ids = new List<string?>(new string?[after.Count]);
        var taken = new bool[before.Count];

        for (int i = 0; i < after.Count; i++)
        {
            for (int j = 0; j < before.Count; j++)
            {
                if (taken[j] || before[j].Spot != after[i]) continue;
                taken[j] = true;
                ids[i] = before[j].Id;
                break;
            }
        }

        for (int i = 0; i < after.Count; i++)
        {
            if (ids[i] != null) continue;
            int best = -1;
            long bestD = long.MaxValue;
            for (int j = 0; j < before.Count; j++)
            {
                if (taken[j] || !string.Equals(before[j].Spot.Asset, after[i].Asset, StringComparison.OrdinalIgnoreCase)) continue;
                long dx = before[j].Spot.X - after[i].X, dz = before[j].Spot.Z - after[i].Z;
                long d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = j; }
            }
            if (best < 0) continue;
            taken[best] = true;
            ids[i] = before[best].Id;
        }

        lifted = new List<string>();
        for (int j = 0; j < before.Count; j++)
            if (!taken[j] && before[j].Id is { } id) lifted.Add(id);
        return ids;
    }

    private Chest Add(Chest chest)
    {
        _chests.Add(chest);
        _byId[chest.Id] = chest;
        return chest;
    }
}
