using System.Numerics;
using System.Text.Json;
using Belnozo.Core;

namespace Belnozo.World.Flora;

/// <summary>
/// Every scenery piece made in the card builder, read from
/// <c>content/flora/</c>. The game draws from this and never edits it.
/// </summary>
public sealed class FloraLibrary
{
    /// <summary>How many colour sets the library may hold.</summary>
    public const int MaxColourSets = 32;

    /// <summary>Distinct silhouettes, one per set of open sides.</summary>
    public const int ClumpMasks = 32;

    /// <summary>Every valid piece, sorted, each one's <see cref="FloraPiece.Index"/> its place.</summary>
    public IReadOnlyList<FloraPiece> Pieces { get; }

    /// <summary>The colour sets in use, sorted, each one's Index its place.</summary>
    public IReadOnlyList<FloraColourSet> ColourSets { get; }

    /// <summary>Why files or pieces were left out, and which pieces are over their budget.</summary>
    public IReadOnlyList<string> Problems { get; }

    private readonly Dictionary<string, FloraPiece[]> _species;
    private readonly FloraPiece[,] _clumps;

    public static FloraCategory CategoryOf(string species) => species switch
    {
        "grass_tuft" or "grass_tall" or "dry_tuft" or "wheat" => FloraCategory.Grass,
        "flower_low" or "flower_stemmed" or "flower_cluster" or "flower_spire" => FloraCategory.Flowers,
        "fern_small" or "fern" => FloraCategory.Ferns,
        "mushrooms" => FloraCategory.Mushrooms,
        "reeds" => FloraCategory.Reeds,
        "leaf_clump" or "bush_bloom" or "desert_shrub" or "dead_bush" => FloraCategory.Bushes,
        "twig" or "moss" or "pebbles" or "pebbles_river" or "leaf_litter" or "pine_litter" or "clover" => FloraCategory.Clutter,
        _ => FloraCategory.None,
    };

    // Blocks no piece may be made of.
    private static bool Forbidden(BlockType block) => block is
        BlockType.Air or BlockType.Water or BlockType.Glass or BlockType.Flame or
        BlockType.WaterBlock or BlockType.Lava or BlockType.Clip or BlockType.Glow;

    private static bool IsRole(BlockType block) =>
        block is BlockType.MatPrimary or BlockType.MatSecondary or BlockType.MatAccent;

    public int ClumpVariants { get; }

    /// <summary>
    /// True either through the clump grid or through plain leaf_clump pieces that carry no open
    /// sides or variant.
    /// </summary>
    public bool HasClumps => ClumpVariants > 0 || Species("leaf_clump").Count > 0;

    /// <summary>The leaf clump with <paramref name="openSides"/>' silhouette and <paramref name="variant"/>'s shape; without a clump grid, one of the species' pieces picked by <paramref name="variant"/>.</summary>
    public FloraPiece Clump(int variant, int openSides)
    {
        // The mask keeps the sign bit off, so a negative variant still gives a non-negative index,
        // e.g. -1 & 0x7fffFFFF % 3 is 1; openSides & 31 keeps any mask inside the 32 silhouettes.
        if (ClumpVariants > 0) return _clumps[(variant & 0x7fffFFFF) % ClumpVariants, openSides & 31];
        var clumps = Species("leaf_clump");
        // Null when there are no leaf clumps at all; callers are expected to check HasClumps
        // first.
        return clumps.Count == 0 ? null : clumps[(variant & 0x7fffFFFF) % clumps.Count];
    }

    private FloraLibrary(List<FloraPiece> pieces, List<FloraColourSet> sets,
        List<string> problems)
    {
        // Index is set here so each piece's Index matches its place in Pieces; Load's sorting of
        // files by name fixes this order between runs.
        for (int i = 0; i < pieces.Count; i++) pieces[i].Index = i;
        Pieces = pieces;
        ColourSets = sets;
        Problems = problems;
        // Each species' pieces are ordered by id with ordinal comparison, so a variant number
        // picks the same piece on every machine.
        _species = pieces.GroupBy(p => p.Species)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray());
        // Only clumps that give both open sides and a variant go into the grid; the rest are
        // reached through Species alone.
        var clumps = pieces.Where(p => p.Species == "leaf_clump" && p.OpenSides >= 0 && p.Variant >= 0).ToList();
        // The grid is as wide as the highest variant plus one, so a gap in variants leaves null
        // slots that Clump can return.
        ClumpVariants = clumps.Count > 0 ? clumps.Max(p => p.Variant) + 1 : 0;
        // At least one row, so the array is valid even when no piece fills it.
        _clumps = new FloraPiece[Math.Max(1, ClumpVariants), ClumpMasks];
        // A later clump with the same variant and silhouette overwrites an earlier one.
        foreach (FloraPiece p in clumps) _clumps[p.Variant, p.OpenSides & 31] = p;
    }

    public IReadOnlyList<FloraPiece> Species(string species) =>
        _species.TryGetValue(species, out FloraPiece[] pieces) ? pieces : Array.Empty<FloraPiece>();

    /// <summary>Whether there is at least one piece of a species.</summary>
    public bool Has(string species) => _species.ContainsKey(species);

    /// <summary>No pieces at all, for a run of the game without the content folder.</summary>
    public static FloraLibrary Empty() => new(new List<FloraPiece>(), new List<FloraColourSet>(),
        new List<string>());

    private static readonly object LoadLock = new();
    private static FloraLibrary _shared;

    /// <summary>The shared library, loaded once from the content folder on first use.</summary>
    public static FloraLibrary Shared
    {
        get
        {
            // Fast path without the lock; the volatile read pairs with the volatile write below so
            // a reader never sees a half-built library.
            var shared = Volatile.Read(ref _shared);
            if (shared != null) return shared;
            lock (LoadLock)
            {
                // Checked again under the lock, since another thread may have loaded it while this
                // one waited.
                shared = _shared;
                if (shared != null) return shared;
                shared = Load(Path.Combine(Paths.ContentRoot, "flora"));
                Volatile.Write(ref _shared, shared);
                return shared;
            }
        }
    }

    /// <summary>Replaces the shared library and returns the one it replaced.</summary>
    internal static FloraLibrary SwapShared(FloraLibrary library)
    {
        lock (LoadLock)
        {
            FloraLibrary old = _shared;
            // Written under the same lock as the first load, so a swap cannot race with it and be
            // overwritten.
            Volatile.Write(ref _shared, library);
            return old;
        }
    }

    /// <summary>
    /// Reads every *.json in <paramref name="folder"/>: each is either one piece or a pack.
    /// A file that will not read, and a piece with no id, or with the same id as another,
    /// are logged to <see cref="Problems"/> and left out - one bad file does not take the
    /// rest with it.
    /// </summary>
    public static FloraLibrary Load(string folder)
    {
        var pieces = new List<FloraPiece>();
        var sets = new List<FloraColourSet>();
        var problems = new List<string>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A missing folder gives an empty library with no problems rather than an error.
        if (!Directory.Exists(folder)) return new FloraLibrary(pieces, sets, problems);

        // Files are taken in name order, case ignored, so the first of two pieces with one id is
        // the same one each run.
        foreach (string path in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string file = Path.GetFileName(path);
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                JsonElement root = doc.RootElement;
                // An object with a "pieces" array is a pack; any other object is one piece.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("pieces", out JsonElement many)
                    && many.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement element in many.EnumerateArray())
                        Read(element, file, pieces, sets, ids, problems);
                }
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    Read(root, file, pieces, sets, ids, problems);
                }
                else
                {
                    problems.Add($"{file}: not a piece or a pack of pieces");
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or FormatException or InvalidOperationException
                or KeyNotFoundException)
            {
                problems.Add($"{file}: could not be read ({ex.Message})");
            }
        }

        // Problems are both printed and kept on the library.
        foreach (string problem in problems) Console.WriteLine($"content/flora: {problem}");
        return new FloraLibrary(pieces, sets, problems);
    }

    /// <summary>
    /// One piece's element. A piece already in the library is the same piece
    /// twice over, so the later one is left out rather than drawn on top of
    /// itself.
    /// </summary>
    private static void Read(JsonElement element, string file, List<FloraPiece> pieces,
        List<FloraColourSet> sets, HashSet<string> ids, List<string> problems)
    {
        string id = Text(element, "id") ?? "";
        if (id.Length == 0) { problems.Add($"{file}: a piece with no id"); return; }
        // The id is claimed before the piece is read, so a second copy in the same pack is caught.
        if (!ids.Add(id)) { problems.Add($"{file}: {id} is a second piece with that id, left out"); return; }
        if (!TryReadPiece(element, id, sets, out FloraPiece piece, out string why))
        {
            problems.Add($"{file}: {id} left out - {why}");
            // The id is released when the piece fails, so a later valid piece with that id can
            // still get in.
            ids.Remove(id);
            return;
        }
        List<string> error = Check(piece);
        if (error.Count > 0)
        {
            problems.Add($"{file}: {id} left out - {string.Join("; ", error)}");
            ids.Remove(id);
            return;
        }
        // Over its budget is reported, but the piece is kept.
        int faces = FloraMesher.CountFaces(piece);
        // A piece without quadBudget has int.MaxValue and is never over.
        if (faces > piece.QuadBudget)
            problems.Add($"{file}: {id} costs {faces} faces, over its budget of {piece.QuadBudget} (kept)");
        pieces.Add(piece);
    }

    /// <summary>
    /// One piece from one element of a file. The second value is why it failed.
    /// </summary>
    private static bool TryReadPiece(JsonElement e, string id, List<FloraColourSet> table,
        out FloraPiece piece, out string why)
    {
        piece = null; why = null;
        // Without a species the id is trimmed of trailing underscores and of a last part made only
        // of a to h, e.g. fern_b becomes fern.
        string species = Text(e, "species") ?? SpeciesOfId(id);
        int footprint = 1;
        if (e.TryGetProperty("footprint", out JsonElement fp))
        {
            // Only the first number of a footprint array is used.
            if (fp.ValueKind == JsonValueKind.Array && fp.GetArrayLength() > 0) footprint = fp[0].GetInt32();
            else if (fp.ValueKind == JsonValueKind.Number) footprint = fp.GetInt32();
        }
        if (footprint != 1 && footprint != 2) { why = $"footprint {footprint} is neither 1 nor 2"; return false; }
        int grain = e.TryGetProperty("cellsPerVoxel", out JsonElement g) && g.ValueKind == JsonValueKind.Number ? g.GetInt32() : 16;
        if (grain != 4 && grain != 8 && grain != 16) { why = $"cellsPerVoxel {grain} is not 4, 8 or 16"; return false; }

        var cells = new List<FloraCell>(); var seen = new HashSet<(int x, int y, int z)>();
        if (e.TryGetProperty("cells", out JsonElement an) && an.ValueKind == JsonValueKind.Array)
        {
            // One object a cell.
            foreach (JsonElement c in an.EnumerateArray())
            {
                string name = Text(c, "block") ?? "";
                if (!TryBlock(name, out BlockType block)) { why = $"unknown material '{name}'"; return false; }
                // A cell missing x, y or z throws KeyNotFoundException, which fails the whole file
                // in Load.
                var cell = new FloraCell(c.GetProperty("x").GetInt32(), c.GetProperty("y").GetInt32(), c.GetProperty("z").GetInt32(), block);
                // A repeated position keeps the first cell and drops the rest without a problem
                // being logged.
                if (seen.Add((cell.X, cell.Y, cell.Z))) cells.Add(cell);
            }
        }
        else if (e.TryGetProperty("cellData", out JsonElement cd) && cd.ValueKind == JsonValueKind.Array
            && e.TryGetProperty("materials", out JsonElement mats) && mats.ValueKind == JsonValueKind.Array)
        {
            // Four numbers a cell against a table of material names.
            var materials = new List<BlockType>();
            foreach (JsonElement m in mats.EnumerateArray())
            {
                string name = m.GetString() ?? "";
                if (!TryBlock(name, out BlockType block)) { why = $"unknown material '{name}'"; return false; }
                materials.Add(block);
            }
            // Every number is read before any cell is taken.
            int[] data = cd.EnumerateArray().Select(v => v.GetInt32()).ToArray();
            // Each cell is x, y, z, material index; e.g. 8 numbers are two cells, 9 are refused.
            if (data.Length % 4 != 0) { why = "cellData is not whole cells of four numbers"; return false; }
            for (int i = 0; i < data.Length; i += 4)
            {
                int material = data[i + 3];
                // The unsigned cast turns a negative index into a huge one, so one comparison
                // covers both ends.
                if ((uint)material >= materials.Count) { why = $"cellData names material {material} of {materials.Count}"; return false; }
                var cell = new FloraCell(data[i], data[i + 1], data[i + 2], materials[material]);
                if (seen.Add((cell.X, cell.Y, cell.Z))) cells.Add(cell);
            }
        }
        else { why = "no cells"; return false; }

        // The sets the piece names, shared through the library's table by their three colours.
        var used = new List<FloraColourSet>();
        if (e.TryGetProperty("colourSets", out JsonElement sl) && sl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement s in sl.EnumerateArray())
            {
                Vector3 primary = Colour(s, "matPrimary"), secondary = Colour(s, "matSecondary"),
                    accent = Colour(s, "matAccent");
                BlockType? card = TryBlock(Text(s, "card") ?? "", out BlockType c) ? c : null;
                BlockType? surface = TryBlock(Text(s, "surface") ?? "", out BlockType sf) ? sf : null;
                // Sets are shared by equal colours alone; the id, card and surface of the first
                // one seen stay in the table.
                int index = table.FindIndex(t => t.Primary == primary && t.Secondary == secondary && t.Accent == accent);
                if (index < 0)
                {
                    // A new set past the limit fails just this piece; sets already added stay.
                    if (table.Count >= FloraLibrary.MaxColourSets)
                    {
                        why = $"more than {FloraLibrary.MaxColourSets} colour sets in the library";
                        return false;
                    }
                    index = table.Count;
                    table.Add(new FloraColourSet(Text(s, "id") ?? $"set{index}", primary, secondary, accent, card, surface) { Index = index });
                }
                // The piece keeps its own copy with its own id, but the Index of the shared table
                // entry.
                used.Add(new FloraColourSet(Text(s, "id") ?? $"set{index}", primary, secondary, accent, card, surface) { Index = index });
            }
        }

        // Bottom up, then by z, then by x.
        cells.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        // HeightCells is the top y plus one, e.g. cells up to y 5 give 6.
        piece = new FloraPiece
        {
            Id = id,
            Species = species,
            Category = FloraLibrary.CategoryOf(species),
            Footprint = footprint,
            Grain = grain,
            HeightCells = cells.Count == 0 ? 0 : cells.Max(c => c.Y) + 1,
            CastsShadow = e.TryGetProperty("castsShadow", out JsonElement cs) && cs.ValueKind == JsonValueKind.True,
            Sway = e.TryGetProperty("sway", out JsonElement sw) && sw.ValueKind == JsonValueKind.Number ? sw.GetSingle() : 0f,
            QuadBudget = e.TryGetProperty("quadBudget", out JsonElement qb) && qb.ValueKind == JsonValueKind.Number ? qb.GetInt32() : int.MaxValue,
            Cells = cells.ToArray(), ColourSets = used.ToArray(),
            // A clump's open sides and variant; -1 for a piece without them.
            OpenSides = e.TryGetProperty("openSides", out JsonElement os) && os.ValueKind == JsonValueKind.Number ? os.GetInt32() : -1,
            Variant = e.TryGetProperty("variant", out JsonElement vr) && vr.ValueKind == JsonValueKind.Number ? vr.GetInt32() : -1,
        };
        return true;
    }

    /// <summary>
    /// The checks a piece is held to on its way in: standing at y 0, on its
    /// footprint and height, no forbidden block, sways only if it is a
    /// flower, has a colour set if its cells use the role slots, and no
    /// floating cells. Each one found is a reason.
    /// </summary>
    internal static List<string> Check(FloraPiece piece)
    {
        var problems = new List<string>();
        FloraCell[] cells = piece.Cells;
        // With no cells the other checks would mean nothing, so this is the only reason given.
        if (cells.Length == 0) { problems.Add("no cells"); return problems; }
        if (cells.Min(c => c.Y) != 0) problems.Add("does not stand at y 0");
        if (cells.Any(c => c.X < piece.MinCell || c.X > piece.MaxCell || c.Z < piece.MinCell || c.Z > piece.MaxCell))
            problems.Add($"outside its {piece.Footprint}x{piece.Footprint} footprint");
        // y 0 to 47 is 48 cells.
        if (cells.Any(c => c.Y > 47)) problems.Add("taller than 48 cells");
        var forbidden = cells.Where(c => Forbidden(c.Block)).Select(c => c.Block.ToString()).Distinct().ToList();
        if (forbidden.Count > 0) problems.Add("made of " + string.Join(" ", forbidden));
        // The species prefix decides, not the Category.
        if (piece.Sway > 0f && !piece.Species.StartsWith("flower_", StringComparison.Ordinal))
            problems.Add("sways, and only flowers sway");
        // Role slots take their colours from a set, so a piece using them needs at least one.
        if (cells.Any(c => IsRole(c.Block)) && piece.ColourSets.Length == 0)
            problems.Add("uses role slots with no colour sets");

        // Connected through shared faces to the cells on the ground.
        var set = new HashSet<(int, int, int)>(cells.Select(c => (c.X, c.Y, c.Z)));
        var seen = new HashSet<(int, int, int)>();
        var queue = new Queue<(int x, int y, int z)>();
        // The search starts from every ground cell at once, so a piece may have several separate
        // stems.
        foreach (FloraCell c in cells.Where(c => c.Y == 0))
            if (seen.Add((c.X, c.Y, c.Z))) queue.Enqueue((c.X, c.Y, c.Z));
        while (queue.Count > 0)
        {
            var (cx, cy, cz) = queue.Dequeue();
            foreach (var (dx, dy, dz) in s_around)
            {
                var next = (cx + dx, cy + dy, cz + dz);
                if (set.Contains(next) && seen.Add(next)) queue.Enqueue(next);
            }
        }
        // The difference counts every cell not joined to the ground through a face; edge or corner
        // contact does not count.
        if (seen.Count != set.Count) problems.Add($"{set.Count - seen.Count} cells float");
        return problems;
    }

    /// <summary>
    /// Face neighbours only, the six axis steps.
    /// </summary>
    private static readonly (int, int, int)[] s_around =
    {
        (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1),
    };

    /// <summary>
    /// A block by its name, exactly as written; a number is not a name.
    /// </summary>
    private static bool TryBlock(string name, out BlockType block)
    {
        block = BlockType.Air;
        // Enum.TryParse also accepts numbers, which this refuses; a leading minus would be a
        // negative number.
        if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-') return false;
        // IsDefined refuses combined flag values that parse but name no single block.
        return Enum.TryParse(name, ignoreCase: false, out block) && Enum.IsDefined(block);
    }

    /// <summary>An id without its trailing underscores and its last part if that is only a to h.</summary>
    private static string SpeciesOfId(string id)
    {
        string trimmed = id.TrimEnd('_');
        int cut = trimmed.LastIndexOf('_');
        if (cut <= 0) return trimmed;
        return trimmed.Skip(cut + 1).All(ch => ch >= 'a' && ch <= 'h') ? trimmed[..cut].TrimEnd('_') : trimmed;
    }

    /// <summary>One string property of an object element - null if absent or not text.</summary>
    private static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>One colour as three 0..1 numbers - grey if they are not there.</summary>
    private static Vector3 Colour(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() >= 3
            ? new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle())
            : new Vector3(0.8f);
}
