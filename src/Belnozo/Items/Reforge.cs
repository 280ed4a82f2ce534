using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Belnozo.Items;

/// <summary>Puts every forged weapon's file back on the numbers its own design gives: what each
/// file on disk says is compared with what the forge says of its design today, so a weapon saved
/// under older forge numbers, or edited by hand, is found. Only the numbers the forge sets are
/// compared and rewritten (<see cref="ForgeDesign.ApplyTo"/>); the rest of the file stays as it is.</summary>
public static class Reforge
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Every weapon file whose forged numbers differ from the forge's: its file, its
    /// name, and the first differing number (damage, or block for a shield, before the others) as
    /// the file has it and as the forge gives it. With <c>dryRun</c> nothing is written;
    /// otherwise each such file has just those numbers rewritten.</summary>
    public static List<(string File, string Name, float From, float To)> Run(ItemDatabase items, bool dryRun)
    {
        var moved = new List<(string File, string Name, float From, float To)>();
        foreach (string file in Directory.EnumerateFiles(items.Directory, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string text = File.ReadAllText(file);
            JsonObject? saved;
            // A file that does not read is the loader's to report.
            try { saved = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { continue; }
            if (saved?["stats"] is not JsonObject onDisk) continue;
            string id = saved["id"]?.GetValue<string>() is { Length: > 0 } named ? named : Path.GetFileNameWithoutExtension(file);
            if (items.Find(id) is not { Category: ItemCategory.Weapon, Forge: { Cells.Count: > 0 } blueprint } item) continue;
            var design = new ForgeDesign(blueprint.Kind, blueprint);
            var forged = item.Clone();
            design.ApplyTo(forged);
            StatKind[] governed = design.Kind == ForgeWeaponKind.Shield
                ? [StatKind.Block, StatKind.Durability, StatKind.Weight]
                : [StatKind.Damage, StatKind.Durability, StatKind.Weight, StatKind.AttackSpeed];
            var differ = governed
                .Where(kind => (float?)onDisk[kind.ToString()] != forged.Stats.GetValueOrDefault(kind.ToString()))
                .ToList();
            if (differ.Count == 0) continue;
            string shown = differ[0].ToString();
            moved.Add((file, item.Name, (float?)onDisk[shown] ?? 0f, forged.Stats.GetValueOrDefault(shown)));
            if (dryRun) continue;
            // Each number is put in its place in the file's own text, so nothing else in the file
            // moves; a file that lacks one is written whole.
            int open = text.IndexOf('{', text.IndexOf("\"stats\"", StringComparison.Ordinal));
            int close = text.IndexOf('}', open);
            string stats = text[open..close];
            foreach (StatKind kind in differ)
            {
                float value = forged.Stats.GetValueOrDefault(kind.ToString());
                onDisk[kind.ToString()] = value;
                var number = new Regex("(\"" + kind + "\"\\s*:\\s*)[-+0-9.eE]+");
                stats = number.IsMatch(stats) ? number.Replace(stats, "${1}" + JsonSerializer.Serialize(value), 1) : "";
            }
            File.WriteAllText(file, stats.Length > 0
                ? text[..open] + stats + text[close..]
                : saved.ToJsonString(Indented) + (text.EndsWith('\n') ? "\n" : ""));
        }
        return moved;
    }
}
