using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

/// <summary>Room-label editing, shared by the dev tool and the game, so both see the same names and
/// categories.</summary>
public static class RoomLabels
{
    /// <summary>The longest room name that is kept; longer names are trimmed to this.</summary>
    public const int NameMax = 26;

    /// <summary>The label a fresh room is born with.</summary>
    public const string BlankName = "Blank Room";

    /// <summary>The untyped category a fresh room is born with.</summary>
    public const string BlankCategory = "blank";

    /// <summary>The categories a room can be given. "blank" is the untyped default.</summary>
    public static readonly string[] Categories = { "fight", "parkour", "hybrid", "treasure", "boss", "antechamber", BlankCategory };

    /// <summary>Shift a category by <paramref name="by"/> steps through <see cref="Categories"/>, wrapping.
    /// A category not in the list re-enters at the list's end when stepping back, at its start
    /// otherwise.</summary>
    public static string Step(string category, int by)
    {
        var n = Categories.Length;
        // Matching ignores case, so "Boss" finds "boss"; an unknown or null category gives −1.
        var at = Array.FindIndex(Categories, c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
        // The double modulo keeps a negative step in range: at 0, by −1, n 7 gives ((−1 % 7) + 7)
        // % 7 = 6, the last category.
        return at < 0 ? by < 0 ? Categories[n - 1] : Categories[0] : Categories[((at + by) % n + n) % n];
    }

    /// <summary>A one-line reading of what a category means for the rolls.</summary>
    public static string Meaning(string category) => (category ?? "").ToLowerInvariant() switch
    {
        "fight" or "parkour" or "hybrid" => "ROLLED FOR ITS KIND OF ROOM",
        "treasure" => "ROLLED FOR A VAULT",
        "boss" => "ROLLED FOR A BOSS ROOM",
        "antechamber" => "PICKED AS AN ENTRANCE - NOT IN + LIST",
        BlankCategory => "NEVER ROLLED FOR A TYPED ROOM",
        _ => "NOT A CATEGORY THE ROLLS KNOW",
    };

    /// <summary>A typed name, trimmed and cut to <see cref="NameMax"/>. Returns null when nothing is
    /// left after the trim, so the caller keeps the room's own name.</summary>
    public static string CleanName(string typed)
    {
        var name = (typed ?? "").Trim();
        // Cutting can leave a trailing space at the cut, so the cut name is trimmed again and may
        // come out shorter than NameMax.
        return name.Length == 0 ? null
            : name.Length <= NameMax ? name
            : name.Substring(0, NameMax).TrimEnd();
    }

    /// <summary>Commit a rename and/or a classification straight to the saved library record. Returns
    /// false when the name is blank or there is no record to carry it.</summary>
    public static bool Commit(DungeonRoomDatabase rooms, string id, string typedName, string category)
    {
        var name = CleanName(typedName);
        if (name == null) return false;
        var record = rooms.Find(id);
        if (record == null) return false;
        // The record is copied before editing, so the instance Find returned is not changed before
        // Save takes the update.
        var updated = DungeonBindings.Copy(record);
        updated.Name = name;
        // A blank category keeps the record's type; a given one is stored trimmed and lower-cased
        // so it matches Categories.
        updated.Type = string.IsNullOrWhiteSpace(category) ? record.Type : category.Trim().ToLowerInvariant();
        rooms.Save(updated);
        return true;
    }

    /// <summary>Apply a commit to the open draft too, so the floor doesn't report stale labels.</summary>
    public static bool Relabel(DungeonRoomDatabase rooms, DungeonRoomBlueprint working, string typedName, string category)
    {
        if (!Commit(rooms, working.Id, typedName, category)) return false;
        // The draft is re-read from the saved record rather than from the typed text, so it
        // carries the same trimmed name and lowered type.
        var saved = rooms.Find(working.Id);
        if (saved == null) return false;
        working.Name = saved.Name;
        working.Type = saved.Type;
        return true;
    }

    /// <summary>A blank exactly as a new room leaves it: a blank id, never saved, the blank label and
    /// category, no markers, no furniture, and nothing but lantern cells.</summary>
    public static bool IsUntouchedBlank(DungeonRoomBlueprint room) =>
        room.Id.StartsWith("room_blank", StringComparison.Ordinal)
            && room.SavedAt == null
            && room.Name == BlankName
            && string.Equals(room.Type, BlankCategory, StringComparison.OrdinalIgnoreCase)
            && room.Markers.Count == 0 && room.Furniture.Count == 0
            && room.Cells.All(c => c.Block == World.BlockType.Lantern);

    /// <summary>The untouched blanks in <paramref name="library"/> that no saved floor and not
    /// <paramref name="draft"/> refers to. The caller still has to guard the room being worked on.</summary>
    public static List<string> BlanksToSweep(IEnumerable<DungeonRoomBlueprint> library,
            IEnumerable<DungeonBlueprint> saved, DungeonBlueprint draft)
    {
        // A null draft adds no references; ids are compared ordinally, so case differences count
        // as different rooms.
        var used = saved.SelectMany(d => d.Rooms).Select(r => r.Ref)
            .Concat(draft?.Rooms.Select(r => r.Ref) ?? Array.Empty<string>())
            .ToHashSet(StringComparer.Ordinal);
        // Only blanks referenced by no floor are listed; a blank still placed on any floor is
        // kept.
        return library.Where(r => IsUntouchedBlank(r) && !used.Contains(r.Id))
            .Select(r => r.Id).ToList();
    }
}
