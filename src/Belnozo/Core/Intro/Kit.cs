using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>
/// Everything the captain carries, taken before a fight and put back afterwards.
///
/// It is not only the bag: worn gear, coins, level, experience and attributes come along,
/// so nothing walks out of a fight in somebody's pocket.
/// </summary>
public sealed record CaptainsKit(
    ItemDefinition?[] Bag,
    Dictionary<EquipSlot, ItemDefinition> Worn,
    int Coins,
    int Level,
    int Experience,
    PlayerAttributes Attributes)
{
    /// <summary>
    /// When the bag was taken. Putting the kit back recalls what was put down after this
    /// moment; a bottle already on the floor now stays where it is.
    /// </summary>
    public long Mark { get; init; } = PutDown.Latest;

    /// <summary>
    /// The stations the captain left behind: ovens, mills and furnaces, each with what was
    /// fed in and on it.
    ///
    /// Null for a kit cut before this was kept; then the stations are left alone.
    /// Keyed by station name so a tenth bench is just another name, never a master list.
    /// </summary>
    public Dictionary<string, Oven.Saved>? Ovens { get; init; }
    public Dictionary<string, Mill.Saved>? Mills { get; init; }
    public Dictionary<string, Furnace.Saved>? Furnaces { get; init; }

    /// <summary>
    /// Whether the musket was loaded or being reloaded when the kit was taken.
    /// </summary>
    public bool Loaded { get; init; }

    // The bag. Thirty squares and all.
    public static CaptainsKit Take(Player player) => Take(player, Enumerable.Range(0, 30).Select(i => player.Inventory.At(i)?.Clone()).ToArray());

    // A worn thing that is also in a square (the hand's bar cell) is the very same copy in both.
    static CaptainsKit Take(Player player, ItemDefinition?[] bag) =>
        new(
            bag,
            player.Equipment.Worn
                .Where(w => w.Slot != EquipSlot.None)
                .ToDictionary(w => w.Slot, w => player.Inventory.IndexOf(w.Item) is int at and >= 0 and < 30 ? bag[at]! : w.Item.Clone()),
            player.Coins,
            player.Level,
            player.Experience,
            player.Attributes.Clone())
        {
            // Ordinal keys, so two station names that differ only in case are kept as two separate
            // benches.
            Ovens = player.Ovens.ToDictionary(o => o.Key, o => o.Value.Capture(), StringComparer.Ordinal),
            Mills = player.Mills.ToDictionary(m => m.Key, m => m.Value.Capture(), StringComparer.Ordinal),
            Furnaces = player.Furnaces.ToDictionary(f => f.Key, f => f.Value.Capture(), StringComparer.Ordinal),
            Loaded = player.MusketLoaded || player.IsReloading,
        };

    public void PutBack(Player player, bool keepExperience = false)
    {
        // Recalled first so anything put down since the mark is back in the bag before the squares
        // are compared, and purge keeps it from being counted twice.
        player.RecallPutDown(Mark, purge: true);

        // The same item in the same square keeps its place and only its count comes back;
        // anything else in a square is given up and the taken item is placed again.
        // Items are compared by id, not by reference.
        for (int i = 0; i < Bag.Length; i++)
        {
            // The item now in square i is compared with what that square held when the kit was
            // taken.
            var now = player.Inventory.At(i);
            var then = Bag[i];
            if (now != null && then != null && now.Id == then.Id)
                now.Count = then.Count;
            else
            {
                // The current item is given up before the copy is placed, so the square is empty
                // when Place runs.
                if (now != null) player.RelinquishItem(now);
                // A fresh clone is placed, so the kit's own item never ends up in play and the kit
                // can be put back again.
                if (then != null) player.Inventory.Place(i, then.Clone());
            }
        }

        // Every slot worn either then or now is visited, so gear put on during the fight is taken
        // off. ToList fixes the set before equipping changes the worn list.
        foreach (var slot in Worn.Keys.Concat(player.Equipment.Worn.Select(w => w.Slot))
            .Where(s => s != EquipSlot.None).Distinct().ToList())
        {
            var now = player.Equipment.Get(slot);
            var then = Worn.GetValueOrDefault(slot);
            // A worn item with the same id is left as it is; unlike bag squares, nothing about it
            // is reset.
            if (now == null || then == null || now.Id != then.Id)
            {
                if (now != null) player.RelinquishItem(now);
                // The hand's thing is the one put back in its square, never a second copy of it.
                if (then != null) player.Equipment.Equip(Array.IndexOf(Bag, then) is int at and >= 0 && player.Inventory.At(at) is { } held && held.Id == then.Id ? held : then.Clone());
            }
        }

        // Every bench, whether it was kept with the kit or has been built since, is restored
        // to what was captured; a bench missing on the player is made again from the capture.
        if (Ovens != null)
            foreach (var name in Ovens.Keys.Concat(player.Ovens.Keys).Distinct().ToList())
                player.OvenAt(name).Restore(Ovens.GetValueOrDefault(name));
        // A mill that still stands is restored even when the capture has no entry for it, and then
        // gets null. A captured mill that is gone is built again from its capture.
        if (Mills != null)
            foreach (var name in Mills.Keys.Concat(player.Mills.Keys).Distinct().ToList())
            {
                if (player.Mills.TryGetValue(name, out var mill))
                    mill.Restore(Mills.GetValueOrDefault(name));
                else if (Mills.TryGetValue(name, out var saved))
                    player.RestoreMill(name, saved);
            }
        // Furnaces follow the same rule as mills.
        if (Furnaces != null)
            foreach (var name in Furnaces.Keys.Concat(player.Furnaces.Keys).Distinct().ToList())
            {
                if (player.Furnaces.TryGetValue(name, out var stove))
                    stove.Restore(Furnaces.GetValueOrDefault(name));
                else if (Furnaces.TryGetValue(name, out var saved))
                    player.RestoreFurnace(name, saved);
            }

        // A musket that was not loaded when the kit was taken is unloaded again.
        if (!Loaded && (player.MusketLoaded || player.IsReloading))
            player.UnloadMusket();

        // The same captain: keep the experience and attributes earned here if asked to.
        // Vitals all come back.
        var attributes = keepExperience ? player.Attributes : Attributes;
        // float.MaxValue for both vitals so they come back full, whatever their upper limit is.
        // Coins always return to the captured amount, even when experience is kept.
        player.RestoreVitals(keepExperience ? player.Level : Level,
            keepExperience ? player.Experience : Experience,
            float.MaxValue, float.MaxValue, Coins, attributes.Clone());
    }

    // The kit as it goes into a save: occupied squares and their items side by side,
    // worn gear by slot, and the captured stations as they are.
    public SavedFightKit ToSaved(string fight)
    {
        // Attributes are cloned so later changes to the save do not reach the kit.
        var s = new SavedFightKit
        {
            Fight = fight,
            Coins = Coins,
            Level = Level,
            Experience = Experience,
            Attributes = Attributes.Clone(),
        };
        // Squares and Items are parallel lists: entry n of each describes the same occupied
        // square. Empty squares write nothing.
        for (var i = 0; i < Bag.Length; i++)
        {
            var item = Bag[i];
            if (item == null) continue;
            s.Squares.Add(i);
            s.Items.Add(item);
        }
        foreach (var (slot, item) in Worn)
            s.Worn.Add(new SavedEquip { Slot = slot, Item = item });
        // The station captures are handed over as the same dictionaries, not copied.
        s.Ovens = Ovens;
        s.Mills = Mills;
        s.Furnaces = Furnaces;
        return s;
    }

    public static CaptainsKit FromSaved(SavedFightKit saved)
    {
        var bag = new ItemDefinition?[30];
        // Pairs past the end of the shorter list are ignored, and squares outside 0..29 are
        // dropped. If a square appears twice, the later item wins.
        for (var i = 0; i < saved.Items.Count && i < saved.Squares.Count; i++)
            if (saved.Squares[i] is >= 0 and < 30) bag[saved.Squares[i]] = saved.Items[i];
        // ToDictionary throws if the save lists the same slot twice. The hand's thing comes back as
        // the very same copy as its square's, as Take kept it, so PutBack never hands a second one.
        return new CaptainsKit(bag,
            saved.Worn.Where(w => w.Slot != EquipSlot.None)
                .ToDictionary(w => w.Slot, w => w.Slot == EquipSlot.MainHand && Array.Find(bag, b => b?.Id == w.Item.Id) is { } square ? square : w.Item),
            saved.Coins, saved.Level, saved.Experience, saved.Attributes.Clone())
        {
            Ovens = saved.Ovens, Mills = saved.Mills, Furnaces = saved.Furnaces,
        };
    }
}

public sealed class SavedFightKit
{
    public string Fight { get; set; } = "";
    public List<int> Squares { get; set; } = new();
    public List<ItemDefinition> Items { get; set; } = new();
    public List<SavedEquip> Worn { get; set; } = new();
    public int Coins { get; set; }
    /// <summary>
    /// Defaults to level 1 so a save without a level does not restore level 0.
    /// </summary>
    public int Level { get; set; } = 1;
    public int Experience { get; set; }
    public PlayerAttributes Attributes { get; set; } = new();

    /// <summary>
    /// Captured with the bag so a mid-fight save puts the stations back too.
    /// </summary>
    public Dictionary<string, Oven.Saved>? Ovens { get; set; }
    /// <summary>
    /// Null keeps its meaning: those stations are left alone when the kit is put back.
    /// </summary>
    public Dictionary<string, Mill.Saved>? Mills { get; set; }
    public Dictionary<string, Furnace.Saved>? Furnaces { get; set; }
}
