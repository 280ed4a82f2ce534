/*
 * Keeps the player's own character looks, one JSON file each under Paths.PlayerCharacters, beside
 * starting looks taken from the mob library, and remembers in worn.txt which one is worn. Load has
 * to run first. It rereads the saved looks, rebuilds the starting list from NPC blueprints, and
 * then restores the worn id, clearing it if no choice matches. Wear and Forget change the
 * in-memory list and the files together. Coins defines the coin item and builds its voxel model,
 * three stacked discs with a cross on top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.Items;

public sealed class CharacterWardrobe
{
    /// <summary>
    /// The player's saved looks. Sorted ordinally by Name after every load and every wear.
    /// </summary>
    private readonly List<MobBlueprint> _mineList = new();
    /// <summary>
    /// NPC blueprints from the library, refilled from scratch on each Load.
    /// </summary>
    private readonly List<MobBlueprint> _starting = new();

    /// <summary>
    /// Empty means nothing is worn. Ids are always compared case-insensitively.
    /// </summary>
    public string ActiveId { get; private set; } = "";

    public IReadOnlyList<MobBlueprint> Mine => _mineList;
    public IReadOnlyList<MobBlueprint> Starting => _starting;

    /// <summary>
    /// Own looks come first, so when an id exists in both lists, Active resolves to the player's
    /// copy.
    /// </summary>
    public IEnumerable<MobBlueprint> Choices => _mineList.Concat(_starting);

    /// <summary>
    /// Found by a linear search on every read. It gives null once the id no longer matches any
    /// choice.
    /// </summary>
    public MobBlueprint? Active => ActiveId.Length == 0
        ? null
        : Choices.FirstOrDefault(d => string.Equals(d.Id, ActiveId, StringComparison.OrdinalIgnoreCase));

    public void Load(MobDatabase library)
    {
        // Must run before ReadActive, so the check below can see the looks just loaded.
        ReadMine();

        _starting.Clear();
        // Only NPCs with at least one cell are kept. They are ordered case-insensitively, unlike
        // the ordinal order of _mineList.
        _starting.AddRange(library.All
            .Where(m => m.IsNpc && m.Cells.Count > 0)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase));

        ActiveId = ReadActive();
        // Drops a remembered id whose file was removed or failed to load. worn.txt itself is left
        // as it is.
        if (Active is null) ActiveId = "";
    }

    /// <summary>
    /// Returns the blueprint actually stored. It may be a copy under a new id, so callers should
    /// keep the return value rather than the argument.
    /// </summary>
    public MobBlueprint Wear(MobBlueprint design)
    {
        // Same maker, edited: saved over itself. Another maker's look is copied
        // under an id of its own - the pouch keeps both, and neither can
        // overwrite the other.
        var kept = Mine.Any(m => string.Equals(m.Id, design.Id, StringComparison.OrdinalIgnoreCase))
            ? design
            : Copy(design, FreeId(design.Id));

        // The file is written before the list changes, so if the write throws, the list and
        // ActiveId stay as they were.
        WriteOne(kept);

        // Remove-then-add replaces an edited look instead of listing it twice.
        _mineList.RemoveAll(m => string.Equals(m.Id, kept.Id, StringComparison.OrdinalIgnoreCase));
        _mineList.Add(kept);
        _mineList.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        ActiveId = kept.Id;
        // WriteActive swallows its errors, so the choice may not survive a restart.
        WriteActive(kept.Id);
        return kept;
    }

    /// <summary>
    /// Creating the folder first keeps GetFiles from throwing on a first run. A file that fails to
    /// parse is logged and skipped, and so is a blueprint with an empty Id.
    /// </summary>
    private void ReadMine()
    {
        _mineList.Clear();

        Directory.CreateDirectory(Paths.PlayerCharacters);

        foreach (var file in Directory.GetFiles(Paths.PlayerCharacters, "*.json")
                                      .OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                var design = JsonSerializer.Deserialize<MobBlueprint>(File.ReadAllText(file), Json);
                if (design is not null && design.Id.Length > 0) _mineList.Add(design);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Character '{Path.GetFileName(file)}' failed to load: {ex.Message}");
            }
        }

        // Files come back in id order, so they are sorted again by Name.
        _mineList.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
    }

    /// <summary>
    /// Shared by reading and writing, so enums round-trip as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The file name is the id plus .json, so saving an existing id overwrites its file.
    /// </summary>
    private static void WriteOne(MobBlueprint design)
    {
        Directory.CreateDirectory(Paths.PlayerCharacters);

        File.WriteAllText(
            Path.Combine(Paths.PlayerCharacters, design.Id + ".json"),
            JsonSerializer.Serialize(design, Json));
    }

    /// <summary>
    /// Removing an id that isn't there is harmless. The worn choice is cleared only if it was this
    /// id.
    /// </summary>
    public void Forget(string id)
    {
        _mineList.RemoveAll(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

        var file = Path.Combine(Paths.PlayerCharacters, id + ".json");
        if (File.Exists(file)) File.Delete(file);

        if (!string.Equals(ActiveId, id, StringComparison.OrdinalIgnoreCase)) return;

        ActiveId = "";
        WriteActive("");
    }

    // Points are copied, not shared: the clone then belongs to no stitch and
    // its maker's own work stays as it was.
    public static MobBlueprint Copy(MobBlueprint design, string id) => new()
    {
        Id = id,
        Name = design.Name,
        IsNpc = true,
        Cells = design.Cells.Select(c => new MobCellData
        {
            X = c.X, Y = c.Y, S = c.S, Material = c.Material,
        }).ToList(),
        Feet = design.Feet.Select(f => new MobMarkData { X = f.X, Y = f.Y, S = f.S }).ToList(),
        Hands = design.Hands.Select(h => new MobMarkData { X = h.X, Y = h.Y, S = h.S }).ToList(),
        HeightMetres = design.HeightMetres,
        HairStyle = design.HairStyle,
        HairColour = design.HairColour,
    };

    // Two makers can each call a man "wanderer". The pouch keeps both, so the
    // copy is filed under an id nothing else answers to.
    private string FreeId(string wanted)
    {
        // Trim applies only to the cleaned part, not to the "me_" prefix. Example: "Old Wanderer!"
        // becomes "old_wanderer_", is trimmed to "old_wanderer", and gives "me_old_wanderer".
        var stem = "me_" + new string(wanted.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        // Input with no letters or digits, such as "!!!", trims to nothing and leaves only "me_",
        // so it gets a fixed stem.
        if (stem.Length <= 3) stem = "me_face";

        var id = stem;
        // The bare stem is tried first, then stem_2, stem_3 and so on, until no saved look has
        // that id.
        for (int n = 2; Mine.Any(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)); n++)
            id = $"{stem}_{n}";
        return id;
    }

    /// <summary>
    /// Lives in the same folder as the looks.
    /// </summary>
    private static string ActivePath => Path.Combine(Paths.PlayerCharacters, "worn.txt");

    private static string ReadActive()
    {
        try
        {
            // Trimmed so that a trailing newline can't spoil the match. Any read error counts as
            // nothing worn.
            return File.Exists(ActivePath) ? File.ReadAllText(ActivePath).Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    private static void WriteActive(string id)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ActivePath)!);
            File.WriteAllText(ActivePath, id);
        }
        catch
        {
            // The face still changed for this life.
        }
    }

}

/// <summary>
/// The coin item. Its id matches case-insensitively.
/// </summary>
public static class Coins
{
    public const string ItemId = "coin";

    /// <summary>
    /// Largest count that fits in one stack.
    /// </summary>
    public const int Stack = 10_000;

    public static bool Is(string itemId) => string.Equals(itemId, ItemId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a fresh definition on every call, and calls Resolve only after the colours are set.
    /// </summary>
    public static ItemDefinition Mint()
    {
        var def = new ItemDefinition
        {
            Id = ItemId, Name = "Coin", Category = ItemCategory.Material, MaxStack = Stack,
            Rarity = Rarity.Common, Price = 1, Unique = true,
            Visual = { Primary = "#D9A72C", Secondary = "#F2CE5E", Accent = "#8A5F14" },
        };

        def.Resolve();
        return def;
    }

    /// <summary>
    /// Three discs, each three blocks tall, at y 6–8, 10–12 and 14–16. The middle disc is shifted
    /// one block along x.
    /// </summary>
    public static void Build(Belnozo.World.Chunk chunk)
    {
        var stage = new[]
        {
            (Top: 6, Offset: 0),
            (Top: 10, Offset: 1),
            (Top: 14, Offset: 0),
        };

        foreach (var (top, offset) in stage)
        {
            for (int x = 10; x <= 21; x++)
                for (int z = 10; z <= 21; z++)
                {
                    // 15.5 is the centre of the 10..21 range, and 36 is a radius of 6 squared.
                    float dx = x - 15.5f, dz = z - 15.5f;
                    if (dx * dx + dz * dz > 36) continue;           // a disc, not a square

                    // Blocks past a squared distance of 20 form an outer ring in the accent
                    // material.
                    bool edge = dx * dx + dz * dz > 20;
                    for (int y = top; y < top + 3; y++)
                        VoxelModel.Box(chunk, x + offset, x + offset, y, y, z, z,
                            edge ? Belnozo.World.BlockType.MatAccent : Belnozo.World.BlockType.MatPrimary);
                }
        }

        // A bar along x at z 15 on top of the last disc, at y 17 (14 + 3), shifted by that disc's
        // offset of 0.
        for (int x = 13; x <= 18; x++)
        {
            VoxelModel.Box(chunk, x + stage[^1].Offset, x + stage[^1].Offset, stage[^1].Top + 3, stage[^1].Top + 3, 15, 15,
                Belnozo.World.BlockType.MatSecondary);
        }

        // The crossing bar along z at x 15, at the same height.
        for (int z = 13; z <= 18; z++)
        {
            VoxelModel.Box(chunk, 15 + stage[^1].Offset, 15 + stage[^1].Offset, stage[^1].Top + 3, stage[^1].Top + 3,
                z, z, Belnozo.World.BlockType.MatSecondary);
        }
    }
}
