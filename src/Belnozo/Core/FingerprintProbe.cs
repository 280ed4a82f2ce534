using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Text;

namespace Belnozo.Core;

/// <summary>
/// The game's own numbers right now, as plain text. Run the game with BW_FINGERPRINT set,
/// and the dump is written to the file that variable names.
///
/// It reads every field of the game that holds a plain value, and the plain properties of the
/// objects the game holds. Rows are sorted by name, so two dumps can be compared line by line.
/// </summary>
internal static class GameFingerprint
{
    /// <summary>The environment variable's value, or null: the probe does nothing unless someone asks.</summary>
    public static string Asked => Environment.GetEnvironmentVariable("BW_FINGERPRINT") is { Length: > 0 } path ? path : null;

    /// <summary>Every field of the game and the plain properties of the objects it holds, sorted by name so two dumps line up.</summary>
    public static List<string> Take(object game)
    {
        // Ordinal keys keep the order the same on every machine and culture, so two dumps from
        // different runs line up row for row.
        SortedDictionary<string, string> rows = new(StringComparer.Ordinal);
        Type type = game.GetType();
        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Fields whose names hold '<' are compiler backing fields; skipping them keeps a
            // property from appearing under a mangled name.
            if (field.Name.Contains('<', StringComparison.Ordinal)) continue; // a compiler's backing field for a property
            object value;
            // A field that throws on read is left out of the dump rather than ending it.
            try { value = field.GetValue(game); }
            catch (Exception)
            {
                continue;
            }
            // Plain is tried first; only values it cannot print fall back to a type name, with a
            // count for collections.
            rows[field.Name] = Plain(value) ?? Describe(value);
            // Null, plain values and delegates have no properties worth walking, so the dump goes
            // only one level deep.
            if (value == null || Plain(value) != null || value is Delegate) continue;
            // a nested object's plain properties
            if (value is System.Collections.IEnumerable) continue; // a collection's size is already in its row
            foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers and write-only properties cannot be read without arguments, so they are
                // passed over.
                if (property.GetIndexParameters().Length != 0 || property.GetMethod == null) continue;
                object nestedValue;
                try { nestedValue = property.GetValue(value); }
                catch (Exception)
                {
                    continue;
                }
                string nested = Plain(nestedValue);
                // A nested row holds only plain values or a collection count; any other nested
                // object is left out, which keeps the dump shallow.
                if (nested != null) rows[field.Name + "." + property.Name] = nested;
                else if (nestedValue is System.Collections.ICollection collection) rows[field.Name + "." + property.Name] = $"count={collection.Count}";
            }
        }
        // Each extra must read "name: value". One without a colon makes IndexOf give -1, and the
        // slice then throws out of Take.
        if (game is Game g)
            foreach (string extra in g.FingerprintExtras()) // the rows the game adds of its own
                rows["x." + extra[..extra.IndexOf(':')]] = extra[(extra.IndexOf(':') + 1)..].Trim();
        return rows.Select(l => l.Key + ": " + l.Value).ToList();
    }

    /// <summary>Writes the dump, formatted, one field per line.</summary>
    public static void Write(object game, string path)
    {
        // A failed write only prints a line, so the game keeps running without a dump.
        try
        {
            File.WriteAllLines(path, Take(game));
        }
        catch (Exception e)
        {
            Console.WriteLine("Fingerprint not written: " + e.Message);
        }
    }

    /// <summary>The value as text, or null if it is not a plain one (objects are skipped rather than dumped whole).</summary>
    private static string Plain(object value) => value switch
    {
        null => "null",
        string s => s.Length > 80 ? s[..80] + "..." : s,
        bool or int or uint or long or ulong or short or ushort or byte or sbyte => value.ToString(),
        float f => f.ToString("F2", CultureInfo.InvariantCulture),
        double d => d.ToString("F2", CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        Vector2 v => $"{v.X:F1},{v.Y:F1}",
        Vector3 v => $"{v.X:F1},{v.Y:F1},{v.Z:F1}",
        _ when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Nullable<>) => value.ToString(),
        _ => null,
    };

    /// <summary>What an object is, as far as a number can show that it is (a collection has a count).</summary>
    private static string Describe(object value) => value switch
    {
        System.Collections.ICollection c => $"{value.GetType().Name} count={c.Count}",
        System.Collections.IEnumerable => value.GetType().Name,
        _ => value?.GetType().Name ?? "null",
    };
}

/// <summary>
/// Keeps the homestead plans that the game holds in step with the plans saved on the shelf.
/// </summary>
internal static class HomesteadPlanSync
{
    /// <summary>
    /// The shelf as text: each saved plan file's name, size and last write time. Any change to
    /// a saved file therefore shows up as a changed print.
    /// "" when the homesteads folder does not exist yet.
    /// </summary>
    public static string ShelfPrint(string directory)
    {
        // A missing folder gives the same print each time, so the sync sees no change until the
        // folder appears.
        if (!Directory.Exists(directory)) return "";
        StringBuilder s = new();
        // Sorting by name keeps the print from depending on the order the file system lists files
        // in.
        foreach (string f in Directory.EnumerateFiles(directory, "hp_*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            FileInfo info = new(f);
            // Name, length and write ticks are joined as "name:length:ticks;", so a rewrite that
            // keeps the size still changes the print.
            s.Append(info.Name).Append(':').Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks).Append(';');
        }
        return s.ToString();
    }

    /// <summary>
    /// What the game's keeper must hold: every shelved plan and, when one is given, the kept
    /// plan too, whether it is saved or not. Returns how many plans were added and how many
    /// the keeper lost.
    /// </summary>
    public static (int Added, int Removed) Sync(Entities.HomesteadKeeper keeper, IReadOnlyList<World.Homesteads.SavedPlan> shelf, World.Homesteads.SavedPlan kept = null)
    {
        int added = 0;
        // The kept plan is added before the shelf, so it is held even when no saved file for it
        // exists yet.
        if (kept != null && keeper.AddPlan(kept))
            added++;
        foreach (World.Homesteads.SavedPlan plan in shelf)
            if (keeper.AddPlan(plan))
                added++;
        // The set of ids to keep is built from the shelf, plus the kept plan's id. Any plan the
        // keeper holds outside this set is pruned.
        HashSet<string> shelved = new(shelf.Select(p => p.Id), StringComparer.Ordinal);
        if (kept != null) shelved.Add(kept.Id);
        return (added, keeper.PrunePlans(shelved));
    }
}

/// <summary>
/// Finds whose ground a point is on, over the homestead records the game holds.
/// </summary>
internal static class HomesteadLand
{
    /// <summary>The name of the homestead a point stands on, or null.</summary>
    public static string NameAt(IEnumerable<World.Homesteads.HomesteadRecord> records, int x, int z, int span)
    {
        // The first record containing the point wins, so overlapping records resolve by their
        // order.
        foreach (World.Homesteads.HomesteadRecord record in records)
            if (record.Contains(x, z, span)) return record.Name.Length > 0 ? record.Name.ToUpperInvariant() : null;
        return null;
    }
}

/// <summary>
/// A request to photograph a homestead: the folder it names.
/// </summary>
internal sealed record HomesteadShotRequest(string Folder);

/// <summary>
/// A marker saved on the map, by its column.
/// </summary>
public sealed class SavedMapMarker
{
    public int X { get; set; }

    public int Z { get; set; }
}
