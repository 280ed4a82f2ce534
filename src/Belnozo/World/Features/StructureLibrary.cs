using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;

namespace Belnozo.World.Features;

// An op covers an inclusive box. `box` fills it, `ring` fills only its outer
// X and Z faces, `clear` empties it to air, and `glaze` puts glass in it.
public sealed class StructureOp
{
    /// <summary>
    /// Any value other than clear, glaze or ring is built as a plain box.
    /// </summary>
    public string Op { get; set; } = "box";
    public int X0 { get; set; }
    public int X1 { get; set; }
    public int Y0 { get; set; }
    public int Y1 { get; set; }
    public int Z0 { get; set; }
    public int Z1 { get; set; }
    /// <summary>
    /// For box and ring, WALL is the default material, and it resolves through the style palette.
    /// </summary>
    public string Material { get; set; } = "WALL";
    public string? Note { get; set; }
}

// A doorway box of a structure, on the face it opens to.
public sealed class StructureDoor
{
    /// <summary>
    /// The face is kept as text in the same +X/-X/+Z/-Z form that signs use.
    /// </summary>
    public string Face { get; set; } = "+X";
    public int X0 { get; set; }
    public int X1 { get; set; }
    public int Y0 { get; set; }
    public int Y1 { get; set; }
    public int Z0 { get; set; }
    public int Z1 { get; set; }

    public bool Contains(int x, int y, int z)
        => x >= X0 && x <= X1 && y >= Y0 && y <= Y1 && z >= Z0 && z <= Z1;
}

// A structure's sale sign: where it stands and the face it looks out of.
public sealed class StructureSaleSign
{
    // The four directions a sign can face.
    public static readonly string[] Faces = { "+X", "+Z", "-X", "-Z" };

    public string Face { get; set; } = "+X";
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }

    public StructureSaleSign Copy() => new() { Face = Face, X = X, Y = Y, Z = Z };

    // The unit (X, Z) step in the direction of a face.
    public static (int X, int Z) Step(string face) => face switch
    {
        "-X" => (-1, 0),
        "+Z" => (0, 1),
        "-Z" => (0, -1),
        _ => (1, 0),
    };
}

// A spot where a guard stands, facing `Face`.
public sealed class StructureGuardPost
{
    public string Face { get; set; } = "+X";
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }

    public StructureGuardPost Copy() => new() { Face = Face, X = X, Y = Y, Z = Z };
}

// A turning part of a structure: a whole-block box and the hub it turns about.
public sealed class StructureRotor
{
    // Block box, inclusive.
    public int X0 { get; set; }
    public int X1 { get; set; }
    public int Y0 { get; set; }
    public int Y1 { get; set; }
    public int Z0 { get; set; }
    public int Z1 { get; set; }
    // The pivot.
    public float HubX { get; set; }
    public float HubY { get; set; }
    public float HubZ { get; set; }
    // 'X' or 'Z': the axis the part turns about.
    public string Axis { get; set; } = "Z";

    /// <summary>
    /// Any axis other than X, including lowercase z or a typo, turns about Z.
    /// </summary>
    public bool AboutX => string.Equals(Axis, "X", StringComparison.OrdinalIgnoreCase);

    public bool Contains(int x, int y, int z)
        => x >= X0 && x <= X1 && y >= Y0 && y <= Y1 && z >= Z0 && z <= Z1;

    // Whether a quarter-block cell lies in the part's block box.
    public bool ContainsQuarter(int qx, int qy, int qz)
        => Contains(qx >> 2, qy >> 2, qz >> 2);

    /// <summary>
    /// A shallow copy is enough because every member is a value or an immutable string.
    /// </summary>
    public StructureRotor Copy() => (StructureRotor)MemberwiseClone();
}

// A structure definition as stored on disk, written by StructureImport and by
// StructureLibrary.Save.
public sealed class StructureDefinition
{
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public int SizeX { get; set; }
    public int SizeY { get; set; }
    public int SizeZ { get; set; }
    public int Storeys { get; set; }
    public List<StructureOp> Ops { get; set; } = new();

    // Quarter-block work; empty on plain structures.
    public List<StructureOp> QuarterOps { get; set; } = new();

    // An optional sale price and sale sign.
    public int Price { get; set; }
    public StructureSaleSign? SaleSign { get; set; }

    // Where the structure's own NPC spawns, if it has one.
    public int? NpcSpawnX { get; set; }
    public int? NpcSpawnZ { get; set; }

    public List<StructureGuardPost>? GuardPosts { get; set; }

    // An optional turning part.
    public StructureRotor? Rotor { get; set; }

    public List<StructureDoor> Doors { get; set; } = new();

    public string Role { get; set; } = "";

    /// <summary>Whether a block material is a barrier: the invisible CLIP that stands where a
    /// building's walls and furniture stop a walker.</summary>
    public static bool IsBarrier(string material) => material is "CLIP";
}

// The structure files on disk, loaded once and cached. Special buildings
// (group starting with SpecialGroupPrefix) are not written over, and the
// first version of every overwritten file is kept in OriginalsFolder.
public static class StructureLibrary
{
    /// <summary>
    /// Matched as a case-insensitive prefix, so a group of poi-x is special too.
    /// </summary>
    public const string SpecialGroupPrefix = "POI";
    public const string OriginalsFolder = "originals";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly object Gate = new();
    private static Dictionary<string, StructureDefinition>? _loaded;

    public static IReadOnlyDictionary<string, StructureDefinition> All => Snapshot();

    public static StructureDefinition? Find(string name)
        => Snapshot().TryGetValue(name, out var definition) ? definition : null;

    // The structure as kept in the shell-era originals, or the current one.
    public static StructureDefinition? ShellEra(string name)
    {
        // The shell-era copy lives under originals/shell-era and is read directly, not from the
        // cache.
        string path = Path.Combine(Paths.Structures, OriginalsFolder, "shell-era", name + ".json");
        if (!File.Exists(path)) return Find(name);
        try
        {
            // A file that reads as null or fails to parse falls back to the cached current
            // definition.
            return JsonSerializer.Deserialize<StructureDefinition>(File.ReadAllText(path), JsonOptions) ?? Find(name);
        }
        catch (JsonException)
        {
            return Find(name);
        }
    }

    public static IPrefab? Prefab(string name, BuildStyle style)
        => Find(name) is { } definition ? new AuthoredPrefab(definition, style) : null;

    public static bool IsSpecial(StructureDefinition definition)
        => definition.Group is { } group && group.StartsWith(SpecialGroupPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsSpecial(string name)
        => Find(name) is { } definition && IsSpecial(definition);

    public static void Save(StructureDefinition definition, bool overSpecial = false)
    {
        lock (Gate)
        {
            var loaded = Scanned();
            // The check uses the cached copy, so a special file added on disk after the scan is
            // not protected until Reset.
            if (!overSpecial && loaded.TryGetValue(definition.Name, out var existing) && IsSpecial(existing))
                throw new InvalidOperationException(
                    $"'{definition.Name}' is a special building (group '{existing.Group}'); its file is the original and is not written over.");
            string dir = Paths.Structures;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, definition.Name + ".json");
            // The first on-disk version is copied before it is overwritten, and a later save never
            // replaces that copy.
            KeepOriginal(dir, definition.Name, path);
            File.WriteAllText(path, JsonSerializer.Serialize(definition, JsonOptions));
            // A new dictionary is published instead of changing the old one, so readers holding
            // the old snapshot never see it change.
            Volatile.Write(ref _loaded, new Dictionary<string, StructureDefinition>(loaded) { [definition.Name] = definition });
        }
    }

    public static void Reset()
    {
        // The next read rescans the disk.
        lock (Gate) Volatile.Write(ref _loaded, null);
    }

    private static Dictionary<string, StructureDefinition> Snapshot()
    {
        var loaded = Volatile.Read(ref _loaded);
        // Lock-free fast path. Only the first load takes the Gate.
        if (loaded != null) return loaded;
        lock (Gate) return Scanned();
    }

    // Call under Gate.
    private static Dictionary<string, StructureDefinition> Scanned()
    {
        // Checked again under the lock, so threads that raced here scan only once.
        var loaded = Volatile.Read(ref _loaded);
        if (loaded != null) return loaded;

        var result = new Dictionary<string, StructureDefinition>();
        string dir = Paths.Structures;
        if (!Directory.Exists(dir))
        {
            // A missing folder is cached as empty and is not checked again until Reset.
            Volatile.Write(ref _loaded, result);
            return result;
        }

        string[] files = Directory.EnumerateFiles(dir, "*.json").OrderBy(f => f).ToArray();
        var parsed = new StructureDefinition?[files.Length];
        var unreadable = new string?[files.Length];
        Parallel.For(0, files.Length, i =>
        {
            try
            {
                var definition = JsonSerializer.Deserialize<StructureDefinition>(File.ReadAllText(files[i]), JsonOptions);
                // A file that parses but has no name is dropped without a message, unlike a file
                // that fails to parse.
                parsed[i] = definition != null && definition.Name.Length > 0 ? definition : null;
            }
            catch (Exception e)
            {
                unreadable[i] = $"Skipping unreadable structure '{Path.GetFileName(files[i])}': {e.Message}";
            }
        });

        // Reported and added in file order, whatever order the parse finished in.
        for (int i = 0; i < files.Length; i++)
        {
            if (unreadable[i] is { } message) Console.WriteLine(message);
            else if (parsed[i] is { } definition) result[definition.Name] = definition;
        }

        Volatile.Write(ref _loaded, result);
        return result;
    }

    private static void KeepOriginal(string dir, string name, string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            string originals = Path.Combine(dir, OriginalsFolder);
            string copy = Path.Combine(originals, name + ".json");
            // An existing original is never replaced, so it stays the first version.
            if (File.Exists(copy)) return;
            Directory.CreateDirectory(originals);
            File.Copy(path, copy);
        }
        catch (Exception e)
        {
            // A failed copy is only logged, and the save still overwrites the file.
            Console.WriteLine($"Could not keep an original copy of '{name}': {e.Message}");
        }
    }
}
