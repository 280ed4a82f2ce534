/*
 * Converts structure layouts written as JavaScript source into StructureDefinition JSON files,
 * using regexes and bracket scanning rather than a full parser. Run first collects plain
 * structures, which are `const X = {...}` objects with a name and size. It then collects stall
 * variants, which all copy one shared stallShell. Each structure is serialized to
 * outputDir/<name>.json, and a table sorted by name prints each structure's size, op count and
 * filled-cell count. SplitArgs, Block, Call and Balanced do the text scanning, and they skip over
 * brackets and commas inside single-quoted strings.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Belnozo.World.Features;

// Reads the JavaScript structure layouts and writes one JSON structure file
// per structure into the output folder.
public static partial class StructureImport
{
    /// <summary>
    /// Properties are written in camelCase and nulls are left out, so an op without a note has no
    /// note field in the file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ImportJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // ------------------------------------------------------ JS header

    [GeneratedRegex(@"^const\s+(\w+)\s*=\s*\{", RegexOptions.Multiline)]
    private static partial Regex StructureHeader();

    /// <summary>
    /// A name must have at least one character, while a group may be an empty string.
    /// </summary>
    [GeneratedRegex(@"name:\s*'([^']+)'")]
    private static partial Regex NameField();

    [GeneratedRegex(@"group:\s*'([^']*)'")]
    private static partial Regex GroupField();

    /// <summary>
    /// Only plain non-negative integers match, so a size written as an expression makes the
    /// structure be skipped.
    /// </summary>
    [GeneratedRegex(@"size:\s*\[\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\]")]
    private static partial Regex SizeField();

    [GeneratedRegex(@"storeys:\s*(\d+)")]
    private static partial Regex StoreysField();

    // ------------------------------------------------------ op calls

    [GeneratedRegex(@"\b(box|clearBox|wallRing|glaze)\s*\(([^)]*)\)")]
    private static partial Regex OpCall();

    // ------------------------------------------------------ stalls

    [GeneratedRegex(@"^const\s+(\w+)\s*=\s*stallShell\(", RegexOptions.Multiline)]
    private static partial Regex StallHeader();

    // ------------------------------------------------------ entry

    public static int Run(string jsPath, string outputDir)
    {
        // A missing input file gives exit code 1 and writes nothing.
        if (!File.Exists(jsPath))
        {
            Console.WriteLine($"No such file: {jsPath}");
            return 1;
        }

        string source = File.ReadAllText(jsPath);
        Directory.CreateDirectory(outputDir);
        var written = new List<StructureDefinition>();

        // Plain structures come before stalls. If two structures share a name, the later one
        // overwrites the earlier file, but both still appear in the table.
        foreach (var definition in ReadPlainStructures(source)) written.Add(definition);
        foreach (var stall in ReadStalls(source)) written.Add(stall);

        foreach (var structure in written)
            File.WriteAllText(
                Path.Combine(outputDir, structure.Name + ".json"),
                System.Text.Json.JsonSerializer.Serialize(structure, ImportJson));

        Console.WriteLine($"Imported {written.Count} structures into {outputDir}");
        Console.WriteLine();
        Console.WriteLine($"{"name",-26} {"size",-14} {"ops",5} {"voxels",7}");
        foreach (var structure in written.OrderBy(s => s.Name))
            Console.WriteLine(
                $"{structure.Name,-26} {$"{structure.SizeX}x{structure.SizeY}x{structure.SizeZ}",-14} " +
                $"{structure.Ops.Count,5} {CountVoxels(structure),7}");
        // Finding no structures at all also counts as failure and returns exit code 1.
        return written.Count == 0 ? 1 : 0;
    }

    // The number of cells inside the size that the ops leave filled. Later ops
    // overwrite earlier ones, clears empty a cell again, a ring only fills
    // cells on its outer X or Z faces, and anything outside the size is ignored.
    public static int CountVoxels(StructureDefinition definition)
    {
        // Each cell key maps to the last material written there, and only the number of keys is
        // returned.
        var filled = new Dictionary<(int, int, int), string>();
        foreach (var op in definition.Ops)
        for (int x = op.X0; x <= op.X1; x++)
        for (int y = op.Y0; y <= op.Y1; y++)
        for (int z = op.Z0; z <= op.Z1; z++)
        {
            // Cells outside 0..Size-1 on any axis are ignored, even though the op still loops over
            // them.
            if (x < 0 || y < 0 || z < 0 ||
                x >= definition.SizeX || y >= definition.SizeY || z >= definition.SizeZ) continue;
            switch (op.Op)
            {
                case "clear": filled.Remove((x, y, z)); break;
                // Glass counts as a filled cell.
                case "glaze": filled[(x, y, z)] = "GLASS"; break;
                case "ring":
                    // This continue moves on to the next z and skips interior cells. For example,
                    // a ring over x 0..4 and z 0..4 fills 16 edge cells per y layer and leaves the
                    // 9 inner ones untouched.
                    if (x != op.X0 && x != op.X1 && z != op.Z0 && z != op.Z1) continue;
                    filled[(x, y, z)] = op.Material;
                    break;
                default: filled[(x, y, z)] = op.Material; break;
            }
        }
        return filled.Count;
    }

    // --------------------------------------- layout reader

    private static IEnumerable<StructureDefinition> ReadPlainStructures(string source)
    {
        foreach (Match header in StructureHeader().Matches(source))
        {
            // The header match ends at its '{', so the last character of the match is where the
            // brace scan starts.
            int open = header.Index + header.Length - 1;
            string block = Block(source, open);

            var name = NameField().Match(block);
            var size = SizeField().Match(block);
            // An object without both a name and a size is not a structure and is skipped.
            if (!name.Success || !size.Success) continue;

            var definition = new StructureDefinition
            {
                Name = name.Groups[1].Value,
                Group = GroupField().Match(block) is { Success: true } group ? group.Groups[1].Value : "",
                SizeX = int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture),
                SizeY = int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture),
                SizeZ = int.Parse(size.Groups[3].Value, CultureInfo.InvariantCulture),
                Storeys = StoreysField().Match(block) is { Success: true } storeys
                    ? int.Parse(storeys.Groups[1].Value, CultureInfo.InvariantCulture)
                    : 0,
            };
            // Op calls are parsed from the first "ops:" to the end of the block, and a structure
            // without "ops:" is dropped. A coordinate that is not an integer literal makes Int
            // throw, which stops the whole import.
            int ops = block.IndexOf("ops:", StringComparison.Ordinal);
            if (ops < 0) continue;
            definition.Ops.AddRange(ParseOps(block[ops..]));
            yield return definition;
        }
    }

    private static IEnumerable<StructureDefinition> ReadStalls(string source)
    {
        // Only the first stallShell declaration is read, and the import yields no stalls without
        // one.
        int at = source.IndexOf("const stallShell", StringComparison.Ordinal);
        if (at < 0) yield break;
        string shell = Block(source, source.IndexOf('{', at));
        var shellSize = SizeField().Match(shell);
        // The shell's ops are parsed once here and then copied into each stall.
        var shellOps = ParseOps(shell[shell.IndexOf("ops:", StringComparison.Ordinal)..]).ToList();

        // Each stall is named by its first argument; the shell's stripeA and
        // stripeB materials are replaced by its fourth and fifth arguments,
        // and the ops in its second and third arguments follow the shell's.
        foreach (Match header in StallHeader().Matches(source))
        {
            // The header match ends at the '(', so Call returns the text inside that call's
            // parentheses.
            var args = SplitArgs(Call(source, header.Index + header.Length - 1));
            // A stall call with fewer than five arguments is skipped.
            if (args.Count < 5) continue;
            string name = args[0].Trim().Trim('\'');
            string stripeA = args[3].Trim().Trim('\'');
            string stripeB = args[4].Trim().Trim('\'');
            // Every stall takes the shell's size, a fixed group and zero storeys.
            var definition = new StructureDefinition
            {
                Name = name,
                Group = "D — market stalls",
                SizeX = int.Parse(shellSize.Groups[1].Value, CultureInfo.InvariantCulture),
                SizeY = int.Parse(shellSize.Groups[2].Value, CultureInfo.InvariantCulture),
                SizeZ = int.Parse(shellSize.Groups[3].Value, CultureInfo.InvariantCulture),
                Storeys = 0,
            };
            // Each stall gets its own new op objects. For example, with stall args ('fish', [...],
            // [...], 'AWNING_RED', 'CANVAS'), a shell op with material stripeA becomes AWNING_RED.
            foreach (var op in shellOps)
                definition.Ops.Add(new StructureOp
                {
                    Op = op.Op, X0 = op.X0, X1 = op.X1, Y0 = op.Y0, Y1 = op.Y1,
                    Z0 = op.Z0, Z1 = op.Z1, Note = op.Note,
                    Material = op.Material switch
                    {
                        "stripeA" => stripeA,
                        "stripeB" => stripeB,
                        _ => op.Material,
                    },
                });
            // The stall's own ops come after the shell's, so they overwrite shell cells.
            definition.Ops.AddRange(ParseOps(args[1]));
            definition.Ops.AddRange(ParseOps(args[2]));
            yield return definition;
        }
    }

    private static IEnumerable<StructureOp> ParseOps(string text)
    {
        // Arguments are matched up to the first ')', so a nested call inside an op's arguments
        // cuts that match short.
        foreach (Match match in OpCall().Matches(text))
        {
            var args = SplitArgs(match.Groups[2].Value);
            // An op needs all six coordinates (x0, x1, y0, y1, z0, z1), or it is skipped.
            if (args.Count < 6) continue;
            var op = new StructureOp
            {
                Op = match.Groups[1].Value switch
                {
                    "clearBox" => "clear",
                    "wallRing" => "ring",
                    "glaze" => "glaze",
                    _ => "box",
                },
                X0 = Int(args[0]), X1 = Int(args[1]), Y0 = Int(args[2]),
                Y1 = Int(args[3]), Z0 = Int(args[4]), Z1 = Int(args[5]),
            };
            // Box and ring carry a material at index 6, so their note is at index 7, while clear
            // and glaze have their note at index 6. For example, clearBox(1,3,1,2,1,3,'door') gets
            // Note "door" and keeps the default Material "WALL".
            int index = op.Op is "box" or "ring" ? 7 : 6;
            if (op.Op is "box" or "ring" && args.Count > 6) op.Material = args[6].Trim().Trim('\'');
            if (args.Count > index)
                op.Note = args[index].Trim().Trim('\'');
            yield return op;
        }
    }

    private static int Int(string s) => int.Parse(s.Trim(), CultureInfo.InvariantCulture);

    // ------------------------------------------------------ text scanning

    // Commas inside strings or nested calls do not split.
    private static List<string> SplitArgs(string text)
    {
        // Parts keep their surrounding spaces, and callers trim them. An empty text gives an empty
        // list.
        var result = new List<string>();
        int depth = 0, start = 0;
        bool inString = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A quote preceded by a backslash does not toggle the string state.
            if (c == '\'' && (i == 0 || text[i - 1] != '\\')) { inString = !inString; continue; }
            if (inString) continue;
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 0) { result.Add(text[start..i]); start = i + 1; }
        }
        // A trailing comma adds no empty last part. For example, "1, f(2,3), 'a,b'" splits into
        // three parts.
        if (start < text.Length) result.Add(text[start..]);
        return result;
    }

    // The balanced {...} starting at `open`, braces and all.
    private static string Block(string source, int open)
        => Balanced(source, open, '{', '}');

    // The balanced (...) starting at `open`, as its inner argument text.
    private static string Call(string source, int open)
    {
        string balanced = Balanced(source, open, '(', ')');
        // The outer parentheses are stripped, unless the result is too short to hold both of them.
        return balanced.Length < 2 ? balanced : balanced[1..^1];
    }

    private static string Balanced(string source, int open, char opener, char closer)
    {
        // Only the given opener and closer change the depth, so a {...} block may contain
        // unbalanced parentheses.
        int depth = 0;
        bool inString = false;
        for (int i = open; i < source.Length; i++)
        {
            char c = source[i];
            if (c == '\'' && source[i - 1] != '\\') { inString = !inString; continue; }
            if (inString) continue;
            if (c == opener) depth++;
            else if (c == closer && --depth == 0) return source[open..(i + 1)];
        }
        // If the brackets never close, everything from `open` to the end of the source is
        // returned.
        return source[open..];
    }
}
