namespace Belnozo.Items;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// Strips the interior fitting-out from the dungeon JSON files in a directory.
/// Each file's "ops" array is scanned; a file that carries a DOOR op has every
/// op whose material is a furnishing removed and the file rewritten, while a
/// file without a door is reported untouched. Files are visited in ordinal
/// name order; a dry run reports without writing.
public static class InteriorStrip
{
    public readonly record struct Result(string Name, int Removed, int Kept, bool Enclosed);

    /// Materials whose ops are stripped from a file that carries a door.
    static readonly HashSet<string> Furnishings =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "ANVIL_IRON", "COAL_PILE", "SAWN_TIMBER", "WATER_BLOCK",
        };

    public static List<Result> Run(string directory, bool dryRun = false)
    {
        var report = new List<Result>();
        if (!Directory.Exists(directory)) return report;
        // Ordinal ordering keeps the report order the same on every platform.
        foreach (string path in Directory.EnumerateFiles(directory, "*.json")
                     .OrderBy(p => p, StringComparer.Ordinal))
        {
            string key = Path.GetFileNameWithoutExtension(path);
            JsonNode? root;
            // A read or parse failure is logged and the file skipped; it gets no entry in the
            // returned report.
            try { root = JsonNode.Parse(File.ReadAllText(path)); }
            catch (Exception e)
            {
                Console.WriteLine($"  {key}: could not be read ({e.Message})");
                continue;
            }
            // A file whose root isn't an object or that has no "ops" array is skipped without a
            // report entry.
            if (root is not JsonObject obj || obj["ops"] is not JsonArray ops) continue;

            // A missing or null material reads as null and never matches, so only an explicit DOOR
            // op marks the file as enclosed; the check ignores case like the furnishing set does.
            if (!ops.Any(op => string.Equals(
                    op?["material"]?.GetValue<string>(), "DOOR",
                    StringComparison.OrdinalIgnoreCase)))
            { report.Add(new Result(key, 0, ops.Count, false)); continue; }

            var kept = new JsonArray();
            int spared = 0;
            foreach (JsonNode? op in ops)
            {
                string material = op?["material"]?.GetValue<string>() ?? "";
                if (Furnishings.Contains(material)) { spared++; continue; }
                // Each node is deep-cloned because a JsonNode can belong to only one parent, and
                // the op still sits in the old array.
                kept.Add(op?.DeepClone());
            }
            report.Add(new Result(key, spared, kept.Count, true));
            // Counts are reported even on a dry run, so the report matches what a real run would
            // write; a file where nothing matched is left byte-for-byte as it was.
            if (spared == 0 || dryRun) continue;

            obj["ops"] = kept;
            File.WriteAllText(path, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        return report;
    }
}
