using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Saving and loading a game on disk.
/// <para>
/// A save is a serialised <see cref="SaveData"/> written as camelCase JSON. Graves, vaults,
/// chests and item lists are also kept as compact JSON fragments, and every item read back from
/// any of them goes through the same refresh a whole save does.
/// </para>
/// <para>
/// Saves live in numbered slots (<c>save_1.json</c>, <c>save_2.json</c>, ...), beside one fixed
/// <c>autosave.json</c> and a <c>testing</c> folder for the sandbox.
/// </para>
/// </summary>
public static class SaveSystem
{
    /// <summary>The options every save file is read and written with: indented, and camelCase on the wire.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        // Null is not written, so the file says what the player carries, not what it never
        // heard of. A field a file leaves out takes its default on the way back in.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The same mapping, on one line and with no spaces.</summary>
    /// <remarks>
    /// Used for the fragments graves, vaults, chests and item lists are kept as.
    /// The game reads these back just as happily.
    /// </remarks>
    private static readonly JsonSerializerOptions CompactJson = new(Json) { WriteIndented = false };

    /// <summary>The options save files are read and written with.</summary>
    public static JsonSerializerOptions JsonOptions => Json;

    /// <summary>
    /// Writes <paramref name="data"/> to <paramref name="path"/> through a temp file and a move,
    /// so a failed write never leaves a truncated save standing in the way.
    /// </summary>
    public static void Write(SaveData data, string path)
    {
        // The JSON is built before any file is touched, so a serialisation failure leaves both the
        // save and any old temp file as they were.
        string json = JsonSerializer.Serialize(data, Json);
        string temp = path + ".tmp";
        try
        {
            // Writing to a sibling path keeps the move on one volume, where replacing the target
            // does not leave a half-written file under the real name.
            File.WriteAllText(temp, json);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // The temp is removed before the original exception is rethrown, so a failed save
            // leaves no stray .tmp beside the slot.
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// Claims the first free numbered slot, <c>save_1</c> ... <c>save_N</c>, and writes
    /// <paramref name="data"/> into it under the name that goes with the number.
    /// </summary>
    /// <remarks>
    /// The save is written to a temp file first and moved into place without overwriting, so a
    /// second save clicked before the first has reached disk cannot take the same number.
    /// </remarks>
    public static (string Path, string Slot) ClaimSlot(SaveData data, string? directory = null)
    {
        // A null directory means the device's save folder.
        directory ??= Paths.Saves;
        // Creating the folder first lets the first save on a fresh device succeed; it does nothing
        // when the folder already exists.
        Directory.CreateDirectory(directory);
        const int maxSlots = 100000;
        // Numbers run from 1 to 99999; slot 0 is never handed out.
        for (int n = 1; n < maxSlots; n++)
        {
            string path = Path.Combine(directory, $"save_{n}.json");
            if (File.Exists(path)) continue;
            // A leftover fixed-name temp from an interrupted Write is cleared before the slot is
            // taken.
            TryDelete(path + ".tmp");
            // Name, file and slot name are all set on the data itself, so the caller's object
            // matches what was written even after a retry at a later number.
            data.Name = $"Save {n}";
            data.Slot = Path.GetFileName(path);
            data.SlotName = data.Name;
            // Each attempt gets its own GUID-named temp, so two saves racing for one number never
            // write into the same temp file.
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                // The name lives in the file, so it is here before the slot is claimed at all: no file
                // ever exists without the name that goes with it.
                File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
                // No overwrite: a file that appeared in the meantime belongs to another save.
                File.Move(temp, path, overwrite: false);
                // The returned name is the one already inside the file, for example "Save 4" for
                // save_4.json.
                return (path, data.Name);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another save got here first. The next number is nobody's yet.
                TryDelete(temp);
                // The data keeps this number's name until the next pass overwrites it.
                continue;
            }
            catch
            {
                // Any other failure, such as a full disk, is not a lost race, so it is rethrown
                // rather than retried at the next number.
                TryDelete(temp);
                throw;
            }
        }

        // Reached only when every number from 1 to 99999 already has a file.
        throw new IOException($"no free save slot among the first {maxSlots}");
    }

    /// <summary>Deletes a file, ignoring any failure.</summary>
    private static void TryDelete(string path)
    {
        // Deleting a file that does not exist is not an error, so calling this on a temp that was
        // never created is harmless.
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // A failed cleanup is not worth the player's save.
        }
    }

    /// <summary>
    /// A slot's name from its file number, not from a word anyone typed inside it.
    /// </summary>
    /// <remarks>
    /// A file called <c>save_N.json</c> is "Save N"; any other file keeps <paramref name="savedName"/>.
    /// </remarks>
    public static string SlotNameOf(string path, string savedName)
    {
        // "save_12.json" gives "save_12", and the five characters after "save_" parse to 12, so
        // the name is "Save 12".
        var file = Path.GetFileNameWithoutExtension(path);
        // The prefix match ignores case, but "save_0", "save_-3" or "save_x" fall back to the
        // stored name.
        if (file.StartsWith("save_", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(file.AsSpan(5), out var number) && number > 0)
            return $"Save {number}";
        return savedName;
    }

    /// <summary>Turns a save into its on-disk JSON, without opening a file.</summary>
    public static string ToJson(SaveData data) => JsonSerializer.Serialize(data, Json);

    /// <summary>Reads back what <see cref="ToJson"/> wrote, or <c>null</c> when it is not one.</summary>
    public static SaveData? FromJson(string json)
    {
        // Unlike Read, a malformed string throws here instead of being logged.
        var data = JsonSerializer.Deserialize<SaveData>(json, Json);
        if (data is null) return null;
        // Items are refreshed and resolved before the data is handed out, so no caller ever sees
        // an item without its behavioural fields.
        foreach (var item in CopiesIn(data))
        {
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
        }
        return data;
    }

    /// <summary>
    /// Reads the save at <paramref name="path"/>, or <c>null</c> when it cannot be read.
    /// </summary>
    /// <remarks>
    /// Every item in it is refreshed and resolved on the way in. A failure is logged, not thrown.
    /// </remarks>
    public static SaveData Read(string path)
    {
        try
        {
            // Any read or parse failure falls to the catch below; the non-nullable return type
            // still carries null.
            var data = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path), Json);
            // A file holding just the JSON literal null parses to null and counts as unreadable.
            if (data is null) return null!;
            foreach (var item in CopiesIn(data))
            {
                ItemDatabase.RefreshDrawn(item);
                item.Resolve();
            }
            return data;
        }
        catch (Exception ex)
        {
            // Only the file name is logged, not the full path.
            Console.WriteLine($"Save '{Path.GetFileName(path)}' failed to load: {ex.Message}");
            return null!;
        }
    }

    /// <summary>Every item a save holds, including both halves of a paired one.</summary>
    private static IEnumerable<ItemDefinition> CopiesIn(SaveData data)
    {
        // A paired item is still only one entry in WholeCopiesIn; its halves are added here, so
        // every refresh reaches them too.
        foreach (var item in WholeCopiesIn(data))
        {
            // A paired item's halves come before the item itself.
            if (item.Pair is { } pair)
            {
                // The right half is handed out before the left, and both before the whole item, so
                // the whole is resolved after its halves.
                yield return pair.Right;
                yield return pair.Left;
            }

            yield return item;
        }
    }

    /// <summary>Every whole item a save holds, so a pair is reached through its copy and takes all of its halves with it.</summary>
    private static IEnumerable<ItemDefinition> WholeCopiesIn(SaveData data)
    {
        // Equipment, inventory, drops, spears and graves are assumed non-null; vault, chests and
        // chest slots may be missing or hold null entries.
        foreach (var worn in data.Equipment) yield return worn.Item;
        foreach (var item in data.Inventory) yield return item;
        // Empty hotbar cells are serialised as null and skipped here.
        foreach (var item in data.HotbarItems) if (item is not null) yield return item;
        foreach (var dropped in data.Drops) yield return dropped.Item;
        foreach (var spear in data.Spears) yield return spear.Item;
        foreach (var grave in data.Graves)
            foreach (var item in grave.Items)
                yield return item.Item;
        foreach (var slot in data.Vault?.Slots ?? [])
            if (slot?.Item is { } stored) yield return stored;
        foreach (var item in data.Vault?.Waiting ?? [])
            if (item is not null) yield return item;
        foreach (var chest in data.Chests ?? [])
            foreach (var slot in chest?.Slots ?? [])
                if (slot?.Item is { } stored) yield return stored;
        // A fight point's kit is walked only when both the fight point and its kit are present.
        if (data.FightPoint?.Kit is { } kit)
        {
            foreach (var item in kit.Items) yield return item;
            foreach (var worn in kit.Worn) yield return worn.Item;
        }
    }

    /// <summary>
    /// Brings every item in <paramref name="data"/> that is still a copy of its
    /// <paramref name="library"/> master up to that master, and returns how many followed.
    /// </summary>
    public static int FollowLibrary(SaveData data, ItemDatabase library)
    {
        // The count covers only items matched to a master; re-resolved paired items are not
        // counted.
        int followed = 0;
        foreach (var item in CopiesIn(data))
        {
            // A paired item is only resolved again, never matched against a master.
            if (item.Pair is not null)
            {
                // A pair is re-resolved after its halves, which come before it in CopiesIn and may
                // have followed their masters.
                item.Resolve();
                continue;
            }

            // An id the library no longer knows is left as it is.
            var master = library.Find(item.Id);
            if (master is null || !item.IsCopyOf(master)) continue;
            item.FollowAuthored(master);
            followed++;
        }
        return followed;
    }

    /// <summary>
    /// Whether any save in <paramref name="directory"/> actually parses — the continue
    /// menu's first question. A file that does not read back is not a
    /// game someone can continue, so it is not one the menu may claim.
    /// </summary>
    public static bool AnyGame(string? directory = null)
    {
        // A missing folder answers false instead of throwing.
        directory ??= Paths.Saves;
        // Any stops at the first save that parses, but every failing file before it is read in
        // full and logged.
        return Directory.Exists(directory) &&
               Directory.EnumerateFiles(directory, "*.json").Any(path => Read(path) is not null);
    }

    /// <summary>
    /// Every readable save in <paramref name="directory"/> (the device's by default), newest first.
    /// </summary>
    /// <remarks>
    /// Each one carries its file, so the picker can open the world it describes straight off the
    /// summary it was sorted by.
    /// </remarks>
    public static List<(string Path, SaveData Data)> ListAll(string? directory = null)
    {
        // Unlike AnyGame, a missing directory throws here.
        directory ??= Paths.Saves;
        var all = new List<(string Path, SaveData Data)>();
        // The autosave sits in this folder, so it is listed too; the sandbox folder is not
        // searched, since only the top level is enumerated.
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            var data = Read(path);
            if (data is not null) all.Add((path, data));
        }
        // Sorted on the time each file records, not on the file's date on disk.
        return all.OrderByDescending(s => s.Data.SavedAt).ToList();
    }

    /// <summary>The one fixed file the game saves itself to.</summary>
    public static string AutosavePath(string? directory = null)
        => Path.Combine(directory ?? Paths.Saves, "autosave.json");

    /// <summary>
    /// The sandbox's own folder, beside the saves.
    /// </summary>
    /// <remarks>
    /// Kept apart from the numbered saves and from <c>autosave.json</c>.
    /// </remarks>
    public static string TestingDirectory(string? directory = null)
        => Path.Combine(directory ?? Paths.Saves, "testing");

    /// <summary>
    /// What to save to, and what the game reports it as.
    /// </summary>
    /// <remarks>
    /// A world loaded from <c>save_3.json</c> saves back to <c>save_3.json</c>. The autosave is
    /// different: it was never in the slot list. The sandbox is different too: it is not in the
    /// list either. Either of those special files becomes the next ordinary <c>save_N</c>.
    /// </remarks>
    public static (string? Path, string? Name) SlotOnLoad(SaveData save, string? loadedFrom, string? directory = null)
    {
        // A world never loaded from a file has no path, so the first save claims a new slot under
        // the world's own name.
        if (loadedFrom is null) return (null, save.Name);
        // Both of those cases answer "new save?" with their own choice rather than a refusal.
        if (IsTesting(loadedFrom, directory) || IsAutosave(loadedFrom, directory))
            return (null, null);
        // A reloaded numbered slot keeps its number-derived name, whatever name the file holds.
        return (loadedFrom, SlotNameOf(loadedFrom, save.Name));
    }

    /// <summary>True when <paramref name="path"/> is the autosave itself.</summary>
    public static bool IsAutosave(string path, string? directory = null)
        => SamePath(path, AutosavePath(directory));

    /// <summary>True when <paramref name="path"/> is one of the sandbox's files.</summary>
    public static bool IsTesting(string path, string? directory = null)
        => SamePath(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", TestingDirectory(directory));

    /// <summary>
    /// The comparison ignores case and any trailing separator, so "Saves\" and "saves" are the same
    /// folder.
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(
            Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first slot with no file in it, and what it gets called.
    /// </summary>
    public static (string Path, string Name) NewSlot(string? directory = null)
    {
        directory ??= Paths.Saves;
        // Unlike ClaimSlot, this only looks and writes nothing, so two callers can be given the
        // same slot.
        int n = 1;
        while (true)
        {
            var path = Path.Combine(directory, $"save_{n}.json");
            if (!File.Exists(path)) return (path, $"Save {n}");
            n++;
        }
    }

    /// <summary>Equipment, held things, the hotbar, where the player stands, what the camera pointed at, and the seed.</summary>
    public static SaveData Capture(Player player, float cameraYaw, float cameraPitch, int seed,
        float uiScale, string name,
        IEnumerable<(ItemDefinition Item, Vector3 Position)> drops,
        IEnumerable<ThrownSpear>? spears = null,
        int viewChunks = 16)
    {
        // The inventory is kept sparse: only filled slots are written, each with its slot number.
        var inventory = new List<ItemDefinition>();
        // Each slot number lines up with the item at the same index in inventory; Restore relies
        // on the two lists having equal length.
        var inventorySlots = new List<int>();
        // The bag is read as 24 cells, 0 to 23.
        for (int i = 0; i < 24; i++)
        {
            var item = player.Inventory.At(i);
            if (item is null) continue;
            inventory.Add(item);
            inventorySlots.Add(i);
        }

        var data = new SaveData
        {
            Name = name,
            SavedAt = DateTime.Now,
            Seed = seed,
            UiScale = uiScale,
            ViewChunks = ViewDistance.Clamp(viewChunks),
            Player = new SavedPlayer
            {
                X = player.Position.X, Y = player.Position.Y, Z = player.Position.Z,
                Facing = player.Facing,
                Level = player.Level,
                Experience = player.Experience,
                Coins = player.Coins,
                Health = player.Health,
                Stamina = player.Stamina,
                AttrHealth = player.Attributes.Health,
                AttrStamina = player.Attributes.Stamina,
                AttrDamage = player.Attributes.Damage,
                AttrForging = player.Attributes.Forging,
                AttrHarvesting = player.Attributes.Harvesting,
                AttrCooking = player.Attributes.Cooking,
                AttrFishing = player.Attributes.Fishing,
                AttrFarming = player.Attributes.Farming,
                AttrSmithing = player.Attributes.Smithing,
                UnspentPoints = player.Attributes.Unspent,
                AttrForgingXp = (int)player.Attributes.XpOf(Attribute.Forging),
                AttrHarvestingXp = (int)player.Attributes.XpOf(Attribute.Harvesting),
                AttrCookingXp = (int)player.Attributes.XpOf(Attribute.Cooking),
                AttrFishingXp = (int)player.Attributes.XpOf(Attribute.Fishing),
                AttrFarmingXp = (int)player.Attributes.XpOf(Attribute.Farming),
                AttrSmithingXp = (int)player.Attributes.XpOf(Attribute.Smithing),
                AttrLegacySkillPoints = player.Attributes.LegacySkillPoints ?? 0,
                Trained = player.Trained.ToList(),
                Abilities = player.Learned.ToList(),
                AbilityTiers = player.AbilityTiers.ToDictionary(t => t.Key, t => t.Value),
                // The button bindings need no encoding: an ability is its own id on the wire.
                SkillF = player.SkillF,
                SkillQ = player.SkillQ,
                // Each station by its map word, and Restore puts them back by that word too.
                Ovens = player.Ovens.ToDictionary(o => o.Key, o => o.Value.Capture()),
                Mills = player.Mills.ToDictionary(m => m.Key, m => m.Value.Capture()),
                Furnaces = player.Furnaces.ToDictionary(f => f.Key, f => f.Value.Capture()),
                // Saved by name; no buff writes nothing.
                FarmBuff = player.FarmBuff?.ToString(),
                FarmBuffRemaining = player.FarmBuffRemaining,
                FarmBuffTotal = player.FarmBuffTotal,
                Snack = player.SnackItemId,
            },
            Camera = new SavedCamera { Yaw = cameraYaw, Pitch = cameraPitch },
            // Worn gear that is not already on the hotbar. A hotbar item is written with the
            // bar, and writing it here as well would double it, and the doubling would grow with
            // every autosave.
            Equipment = player.Equipment.Worn
                .Where(e => player.Hotbar.IndexOf(e.Item) < 0)
                .Select(e => new SavedEquip { Slot = e.Slot, Item = e.Item })
                .ToList(),
            HotbarSelected = player.Hotbar.SelectedIndex,
            Inventory = inventory,
            InventorySlots = inventorySlots,
            Drops = drops.Select(d => new SavedDrop
            {
                X = d.Position.X, Y = d.Position.Y, Z = d.Position.Z, Item = d.Item,
            }).ToList(),
            Spears = (spears ?? []).Select(s => new SavedSpear
            {
                X = s.Position.X, Y = s.Position.Y, Z = s.Position.Z,
                DirX = s.Direction.X, DirY = s.Direction.Y, DirZ = s.Direction.Z,
                Item = s.Item,
            }).ToList(),
        };
        // The bar is always written as six cells, empty ones as null, so cell positions survive
        // the trip.
        for (int i = 0; i < 6; i++) data.HotbarItems.Add(player.Hotbar[i]);
        return data;
    }

    private static string? EncodeHotbarSlot(Player player, ItemDefinition? item)
    {
        if (item is null) return null;

        foreach (var (slot, worn) in player.Equipment.Worn)
            if (ReferenceEquals(worn, item)) return "equip:" + slot;

        for (int i = 0; i < 24; i++)
            if (ReferenceEquals(player.Inventory.At(i), item)) return "bag:" + i;

        return null;
    }

    /// <summary>
    /// Puts a save back into the objects already bound to the world.
    /// </summary>
    /// <remarks>
    /// Nothing is discarded. An item that does not fit in the inventory is dropped at the feet,
    /// which is where a drop already waits for a walk over it.
    /// </remarks>
    public static void Restore(SaveData data, Player player)
    {
        // Everything is cleared first, so a load never stacks onto what the player held before.
        player.ClearForLoad();

        // Worn gear first, straight into its slot.
        foreach (var worn in data.Equipment)
        {
            // Resolved before equipping, so the slot sees the item's computed fields.
            worn.Item.Resolve();  // behavioural fields recompute from the inlined params and attributes
            player.Equipment.Equip(worn.Item);
        }

        var stowedAway = new List<ItemDefinition>();

        // Older saves have no slot list, so mismatched counts mean items are packed in order
        // instead of placed by number.
        bool slotsExplicit = data.InventorySlots.Count == data.Inventory.Count;
        for (int i = 0; i < data.Inventory.Count; i++)
        {
            var item = data.Inventory[i];
            // Behavioural fields recompute from what the save holds.
            item.Resolve();
            bool placed = (slotsExplicit && player.Inventory.Place(data.InventorySlots[i], item))
                || (!slotsExplicit && player.Inventory.TryAdd(item));
            // A failed exact placement gets one more chance in any free slot before the item is
            // set aside.
            if (!placed && !player.Inventory.TryAdd(item))
            {
                Console.WriteLine($"Load: the bag would not take {item.Name}.");
                stowedAway.Add(item);
            }
        }

        // Only the first six bar cells are read; extras in a file are ignored.
        for (int i = 0; i < data.HotbarItems.Count && i < 6; i++)
            if (data.HotbarItems[i] is { } held)
            {
                held.Resolve();
                // Bar cells live in the inventory's reserved range, so an occupied or refused cell
                // sends the item to the stowed list.
                if (!player.Inventory.Place(Inventory.ReserveIndex(i), held))
                {
                    Console.WriteLine($"Load: bar cell {i + 1} would not take {held.Name}.");
                    stowedAway.Add(held);
                }
            }

        // Selection, then the equip it always implied: the same pair a button press makes.
        player.Hotbar.Select(data.HotbarSelected);
        // Selecting alone does not equip, so the selected cell is used as a button press would.
        player.UseHotbarSlot(data.HotbarSelected);

        // Only a save with no item list for the bar falls back to the older encoded bindings.
        if (data.HotbarItems.Count == 0)
        {
            // The old bindings point at items already loaded, so they are decoded after equipment
            // and bag are in place.
            for (int i = 0; i < data.Hotbar.Count && i < 6; i++)
            {
                var held = DecodeHotbarSlot(data.Hotbar[i], player);
                // A bag slot may point past what the bag now holds; dropping it beats a null bind.
                if (held is not null && player.Inventory.Contains(held)) player.Hotbar.Store(i, held);
            }
        }

        // The farm buff goes back by name; a null name is handed on as it was saved.
        player.RestoreFarmBuff(data.Player.FarmBuff, data.Player.FarmBuffRemaining, data.Player.FarmBuffTotal);

        player.RestoreVitals(data.Player.Level, data.Player.Experience,
            data.Player.Health, data.Player.Stamina, data.Player.Coins,
            new PlayerAttributes
            {
                Health = data.Player.AttrHealth,
                Stamina = data.Player.AttrStamina,
                Damage = data.Player.AttrDamage,
                Forging = data.Player.AttrForging,
                Harvesting = data.Player.AttrHarvesting,
                Cooking = data.Player.AttrCooking,
                Fishing = data.Player.AttrFishing,
                Farming = data.Player.AttrFarming,
                Smithing = data.Player.AttrSmithing,
                Unspent = data.Player.UnspentPoints,
                ForgingXp = data.Player.AttrForgingXp,
                HarvestingXp = data.Player.AttrHarvestingXp,
                CookingXp = data.Player.AttrCookingXp,
                FishingXp = data.Player.AttrFishingXp,
                FarmingXp = data.Player.AttrFarmingXp,
                SmithingXp = data.Player.AttrSmithingXp,
                // A save from before the count was kept put its points into the skills as their levels.
                LegacySkillPoints = data.Player.AttrLegacySkillPoints ?? data.Player.AttrForging + data.Player.AttrHarvesting
                    + data.Player.AttrCooking + data.Player.AttrFishing + data.Player.AttrFarming + data.Player.AttrSmithing,
            });
        // A save made under another curve reads as this one allows: a level behind its experience rises to it.
        player.Attributes.SettleSkills();

        // Station states are kept per placed station, by map word. A save without any keeps
        // its single oven, which goes back at the empty word.
        player.ClearOvens();
        // An older save with one oven and no map restores it at the empty word.
        if (data.Player.Ovens is { Count: > 0 } ovens)
        {
            foreach (var (word, saved) in ovens)
                player.OvenAt(word).Restore(saved);
        }
        else
        {
            player.OvenAt("").Restore(data.Player.Oven);
        }

        // Flour goes where it was ground.
        player.ClearMills();
        // A save with no mill or furnace map restores none.
        foreach (var (word, saved) in data.Player.Mills ?? [])
            player.RestoreMill(word, saved);

        player.ClearFurnaces();
        foreach (var (word, saved) in data.Player.Furnaces ?? [])
            player.RestoreFurnace(word, saved);

        player.RestoreSnack(data.Player.Snack);

        // Coins are banked after vitals, so the coin count restored above is in place first.
        player.BankLooseCoins();

        // A save with no Trained list is one from before training: whatever it knew is taught,
        // so upgrading never strands a player in the classless screen.
        player.RestoreTraining(data.Player.Trained ?? Trainings.All.Select(t => t.Id).ToList());

        // Nothing in the main hand yet: equip what the selected cell holds.
        if (player.Equipment.MainHand is null) player.UseHotbarSlot(data.HotbarSelected);

        // Missing button bindings go in as empty strings, never null.
        player.RestoreAbilities(data.Player.Abilities, data.Player.SkillF ?? "", data.Player.SkillQ ?? "", data.Player.AbilityTiers);

        // Position and facing are set near the end, after all the state changes above.
        player.Position = new Vector3(data.Player.X, data.Player.Y, data.Player.Z);
        player.Facing = data.Player.Facing;

        // Nothing is discarded: an item the bag would not take goes in at the feet,
        // which is where a drop already waits for a walk over it.
        foreach (var item in stowedAway)
            player.GiveOrDrop(item);
        // Replaced on every Restore, so it only ever reports the latest load.
        StowedOnLoad = player.StowWhatIsNotLearned();
    }

    /// <summary>What the last <see cref="Restore"/> stowed away, for the game to report.</summary>
    public static List<ItemDefinition> StowedOnLoad { get; private set; } = [];

    /// <summary>
    /// A grave's items as a JSON fragment, kept by whoever raises it.
    /// </summary>
    public static string GraveItemsToJson(IReadOnlyList<GraveItem> items)
        => JsonSerializer.Serialize(items, CompactJson);

    /// <summary>The items from a fragment <see cref="GraveItemsToJson"/> wrote.</summary>
    /// <remarks>Reads them through one ordinary save so every item goes through that file's rule and no second one needs to exist.</remarks>
    public static List<GraveItem> GraveItemsFromJson(string json)
    {
        // Read with the same options as a whole save; the layout matches, so the compact form
        // reads back too.
        var items = JsonSerializer.Deserialize<List<GraveItem>>(json, Json) ?? [];
        // Wrapping in a throwaway save sends the items through CopiesIn, so paired halves are
        // refreshed the way a full load refreshes them.
        var whole = new SaveData { Graves = [new Grave { Items = items }] };
        foreach (var item in CopiesIn(whole))
        {
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
        }
        return items;
    }

    /// <summary>
    /// The whole vault as a compact JSON fragment.
    /// </summary>
    public static string VaultToJson(SavedVault vault) => JsonSerializer.Serialize(vault, CompactJson);

    /// <summary>The vault a fragment <see cref="VaultToJson"/> wrote, read through one ordinary save.</summary>
    public static SavedVault? VaultFromJson(string json)
    {
        // A fragment holding JSON null gives null, not an empty vault.
        var saved = JsonSerializer.Deserialize<SavedVault>(json, Json);
        if (saved is null) return null;
        var whole = new SaveData { Vault = saved };
        foreach (var item in CopiesIn(whole))
        {
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
        }
        return saved;
    }

    /// <summary>
    /// One chest as a compact JSON fragment.
    /// </summary>
    public static string ChestToJson(SavedChest chest) => JsonSerializer.Serialize(chest, CompactJson);

    /// <summary>The chest a fragment <see cref="ChestToJson"/> wrote, read through one ordinary save.</summary>
    public static SavedChest? ChestFromJson(string json)
    {
        var saved = JsonSerializer.Deserialize<SavedChest>(json, Json);
        if (saved is null) return null;
        var whole = new SaveData { Chests = [saved] };
        foreach (var item in CopiesIn(whole))
        {
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
        }
        return saved;
    }

    /// <summary>A list of items as a compact JSON fragment, in the list's order.</summary>
    public static string ItemsToJson(IReadOnlyList<ItemDefinition> items)
        => JsonSerializer.Serialize(items, CompactJson);

    /// <summary>The items an <see cref="ItemsToJson"/> fragment wrote, behaviour recomputed as a save's are.</summary>
    public static List<ItemDefinition> ItemsFromJson(string json)
    {
        var items = JsonSerializer.Deserialize<List<ItemDefinition>>(json, Json) ?? [];
        // Null entries are removed before the refresh, which would otherwise reach them through
        // the inventory walk.
        items.RemoveAll(i => i is null);
        // The items go in as an inventory so CopiesIn reaches them without other save fields.
        var whole = new SaveData { Inventory = items };
        foreach (var item in CopiesIn(whole))
        {
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
        }
        return items;
    }

    private static ItemDefinition? DecodeHotbarSlot(string? encoded, Player player)
    {
        // Old bindings look like "equip:Head" or "bag:5"; anything else decodes to nothing.
        if (string.IsNullOrEmpty(encoded)) return null;

        if (encoded.StartsWith("equip:", StringComparison.Ordinal) &&
            Enum.TryParse<EquipSlot>(encoded["equip:".Length..], out var slot))
            return player.Equipment.Get(slot);
        if (encoded.StartsWith("bag:", StringComparison.Ordinal) &&
            int.TryParse(encoded["bag:".Length..], out int index))
            return player.Inventory.At(index);

        return null;
    }
}
