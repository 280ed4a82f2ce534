using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// The human body shared by players and villagers: one humanoid, 24 high, built from a handful of box ops and compiled to cells grouped by the part that moves them.
///
/// Each body carries the player's own head (head box y 13..21), so hair outside that box is a hairstyle and everything else falls in a limb box or the body.
/// </summary>
public static class VillagerBodies
{
    // The limb boxes, each limb whole: legs with their feet, arms with their hands.
    private static readonly (Part Part, int[] B)[] LimbBoxes =
    [
        (Part.LegRight,[1, 4, 2, 5, -2, 2]), (Part.LegLeft,[-4,-1, 2, 5, -2, 2]),
        (Part.LegRight,[1, 4, 0, 1, -2, 3]), (Part.LegLeft,[-4,-1, 0, 1, -2, 3]),
        (Part.ArmRight,[5, 6, 7, 12, -2, 1]), (Part.ArmLeft,[-6,-5, 7, 12, -2, 1]),
        (Part.ArmRight,[5, 7, 6, 7, -2, 1]), (Part.ArmLeft,[-7,-5, 6,7, -2, 1]),
    ];
    /// <summary>
    /// The order is head box, torso box, then the limb boxes. Validate treats any cell outside all
    /// of them as stray.
    /// </summary>
    private static readonly int[][] AllBoxes =
        new List<int[]>(new[] { new[] { -5, 5, 13, 21, -3, 3 }, new[] { -4, 4, 6, 12, -2, 2 } })
            .Concat(LimbBoxes.Select(l => l.B)).ToArray();
    /// <summary>
    /// This must equal the first entry of AllBoxes. IsHairstyle and Validate both rely on it.
    /// </summary>
    private static readonly int[] HeadBox = [-5, 5, 13, 21, -3, 3];

    internal static IReadOnlyList<(Part Part, int[] B)> LimbBoxesForChecks => LimbBoxes;

    private static bool InBox(int[] b, int x, int y, int z) =>
        x >= b[0] && x <= b[1] && y >= b[2] && y <= b[3] && z >= b[4] && z <= b[5];
    private static bool IsHair(BlockType block) => block is BlockType.HairBrown or BlockType.HairBlack or BlockType.HairGinger or BlockType.HairGrey;

    /// <summary>Hair only, at head height and outside the head box.</summary>
    public static bool IsHairstyle(int x, int y, int z, BlockType block) =>
        IsHair(block) && y >= HeadBox[2] && !InBox(HeadBox, x, y, z);

    /// <summary>Which limb a cell lies in, body when in none.</summary>
    public static Part PartOf(int x, int y, int z)
    {
        // The first matching box wins. The limb boxes do not overlap, so the order matters only if
        // boxes are added.
        foreach (var (part, b) in LimbBoxes)
            if (InBox(b, x, y, z)) return part;
        return Part.Body;
    }
    // ---------- The body itself. ----------
    private static void Body(List<Op> ops, BlockType skin, int torsoX, int legInset, int headZ)
    {
        // The head, hollow.
        ops.Add(new(OpKind.Hollow, -4, 4, 15, 21, -3, headZ, skin, false));
        // The neck — a low block at dead centre, where no limb box reaches (arms start at x 5).
        ops.Add(new(OpKind.Fill, -2, 2, 13, 14, -1, 1, skin, false));
        // The torso, hollow.
        ops.Add(new(OpKind.Hollow, -torsoX, torsoX, 6, 12, -2, 2, skin, false));
        // The arms hang from the shoulders.
        ops.Add(new(OpKind.Fill, torsoX, 5, 11, 12, -2, 1, skin, true)); // the shoulder cap
        ops.Add(new(OpKind.Hollow, 5, 6, 7, 12, -2, 1, skin, true));
        ops.Add(new(OpKind.Fill, 5, 7, 6, 7, -2, 1, skin, true));         // the hand
        // The legs, hollow, on their soles.
        ops.Add(new(OpKind.Hollow, 1 + legInset, 4, 2, 5, -2, 2, skin, true));
        // The soles reach z 3, one step forward of the leg, and sit on y 0, which Validate
        // requires as the lowest row.
        ops.Add(new(OpKind.Fill, 1 + legInset, 4, 0, 1, -2, 3, skin, true)); // the soles
    }
    // ---------- Hair and face. ----------
    /// <summary>Hair by style over the skull; an unknown style adds none.</summary>
    private static void Hair(List<Op> ops, BlockType hair, string style, int z)
    {
        if (style is "bald")
        {
            // Bald keeps hair only at the sides and the back; the crown at y 21 stays skin.
            ops.Add(new(OpKind.Fill, 4, 4, 16, 19, -3, 1, hair, true));
            ops.Add(new(OpKind.Fill, -4, 4, 15, 18, -3, -3, hair, false));
        }
        else if (style is "cropped")
        {
            ops.Add(new(OpKind.Fill, -4, 4, 21, 21, -3, z, hair, false));
            ops.Add(new(OpKind.Fill, 4, 4, 19, 21, -3, z, hair, true));
            ops.Add(new(OpKind.Fill, -4, 4, 19, 21, -3, -3, hair, false));
        }
        else if (style is "earlength")
        {
            ops.Add(new(OpKind.Fill, -4, 4, 21, 21, -3, z, hair, false));
            ops.Add(new(OpKind.Fill, 4, 4, 18, 21, -3, z, hair, true));
            ops.Add(new(OpKind.Fill, -4, 4, 18, 21, -3, -3, hair, false));
            // This is the fringe, a short row across the front of the head at the face depth z, on
            // one side only.
            ops.Add(new(OpKind.Fill, -4, -2, 20, 20, z, z, hair, false));
        }
        else if (style is "receding")
        {
            ops.Add(new(OpKind.Fill, -4, 4, 21, 21, -3, 1, hair, false));
            ops.Add(new(OpKind.Fill, 4, 4, 19, 21, -3, 1, hair, true));
            ops.Add(new(OpKind.Fill, -4, 4, 19, 21, -3, -3, hair, false));
        }
        else if (style is "long")
        {
            ops.Add(new(OpKind.Fill, -4, 4, 21, 21, -3, z, hair, false));
            ops.Add(new(OpKind.Fill, 4, 4, 15, 21, -3, z, hair, true));
            // Long hair at the back reaches y 14, below the head box, and into the hairstyle
            // region checked by IsHairstyle.
            ops.Add(new(OpKind.Fill, -4, 4, 14, 21, -3, -3, hair, false));
        }
    }
    private static List<Op> Build(BlockType skin, BlockType hair, string style, string beard, int torsoX, int legInset, int headZ, int brow)
    {
        var ops = new List<Op>();
        Body(ops, skin, torsoX, legInset, headZ);
        Hair(ops, hair, style, headZ);
        Face(ops, hair, beard, brow, headZ);
        return ops;
    }

    private static void Face(List<Op> ops, BlockType hair, string beard, int brow, int z)
    {
        // The brow, the eyes one row below it, and the nose.
        ops.Add(new(OpKind.Fill, 1, 3, brow, brow, z, z, hair, true));
        // The eyes are mirrored, so they land at x 2 and -2, one row under the brow.
        ops.Add(new(OpKind.Fill, 2, 2, brow - 1, brow - 1, z, z, BlockType.EyeDark, true));
        ops.Add(new(OpKind.Fill, 0, 0, brow - 2, brow - 1, z, z, BlockType.SkinShade, false));
        ops.Add(new(OpKind.Fill, 0, 0, brow - 3, brow - 3, z, z, BlockType.SkinShade, false));
        switch (beard)
        {
            case "full":
                // The full beard covers the mouth row y 16 at z, so line 135 repaints the mouth
                // dark on top of it.
                ops.Add(new(OpKind.Fill, -3, 3, 15, 17, z, z, hair, false));
                ops.Add(new(OpKind.Fill, 4, 4, 15, 18, -2, z, hair, true));   // cheek to cheek
                // With z 3, this row sits at z 2, just behind the face row at y 15.
                ops.Add(new(OpKind.Fill, -3, 3, 15, 15, z - 1, z - 1, hair, false)); // proud of the chin
                break;
            case "short":
                ops.Add(new(OpKind.Fill, -3, 3, 15, 16, z, z, hair, false));
                ops.Add(new(OpKind.Fill, 4, 4, 15, 17, 0, z, hair, true));
                ops.Add(new(OpKind.Fill, -2, 2, 17, 17, z, z, hair, false));
                break;
            case "moustache":
                ops.Add(new(OpKind.Fill, -2, 2, 17, 17, z, z, hair, false));
                // The moustache sits at y 17, so the mouth at y 16 stays visible below it.
                ops.Add(new(OpKind.Fill, -1, 1, 16, 16, z, z, BlockType.EyeDark, false));
                break;
            default:
                ops.Add(new(OpKind.Fill, -1, 1, 16, 16, z, z, BlockType.EyeDark, false));
                break;
        }
        // Short and full beards cover y 16, so the mouth is added again after them. The mouth op
        // must stay last in this method.
        if (beard is "full" or "short") ops.Add(new(OpKind.Fill, -1, 1, 16, 16, z, z, BlockType.EyeDark, false));
    }

    // ---------- The trade bodies. ----------

    public static IEnumerable<string> Trades => Deliveries.Keys;

    private static readonly Dictionary<string, List<Op>> Deliveries = new()
    {
        ["blacksmith"] = Build(BlockType.SkinMid, BlockType.HairBlack, "bald", "full", 4, 0, 3, 20),
        ["armorer"] = Build(BlockType.SkinDeep, BlockType.HairBlack, "cropped", "short", 3, 0, 3, 20),
        ["carpenter"] = Build(BlockType.SkinLight, BlockType.HairGinger, "earlength", "moustache", 3, 1, 3, 20),
        ["merchant"] = Build(BlockType.SkinLight, BlockType.HairBrown, "receding", "none", 4, 0, 3, 19),
        ["mayor"] = Build(BlockType.SkinMid, BlockType.HairGrey, "long", "full", 4, 0, 3, 19),
    };

    /// <summary>The stock player look, compiled once.</summary>
    private static Avatar? _playerLook;
    /// <summary>The design the player wears. Null = stock.</summary>
    private static Avatar? _worn;
    public static Avatar PlayerLook() => _worn ?? DefaultPlayerLook();

    /// <summary>
    /// This starts from a copy of the blacksmith ops so the trade body stays unchanged. The
    /// clothing ops come after and paint over its skin.
    /// </summary>
    public static Avatar DefaultPlayerLook() => _playerLook ??= Compile("player", new List<Op>(Deliveries["blacksmith"])
    {
        new(OpKind.Fill, -4, 4,  6, 12, -2, 2, BlockType.WoolRust, false), new(OpKind.Fill, 4, 5, 11, 12, -2, 1, BlockType.WoolRust, true),
        new(OpKind.Fill, 5, 6,  9, 12, -2, 1, BlockType.WoolRust, true),
        new(OpKind.Fill, -2, 2,  6, 11, 2, 2, BlockType.LeatherDark, false),
        new(OpKind.Fill, 1, 4,  2,  5, -2, 2, BlockType.WoolBlue, true),
        new(OpKind.Fill, 1, 4,  0,  1, -2, 3, BlockType.LeatherDark, true),
    });
    public static void WearDesign(IEnumerable<(int X, int Y, int Z, BlockType B)>? cells, IEnumerable<(int X, int Y, int Z, BlockType B)>? hair = null) =>
        _worn = cells is null ? null : FromCells("player:worn", cells, hair);

    public static bool HasWornDesign => _worn is not null;

    /// <summary>One trade body by key. Unknown trades fall back to the merchant rather than throwing.</summary>
    public static Avatar For(string trade)
    {
        if (Compiled.TryGetValue(trade, out var a)) return a;
        // An unknown trade is cached under its own key as the merchant Avatar, so later calls hit
        // the cache.
        if (!Deliveries.TryGetValue(trade, out var ops)) return (Compiled[trade] = For("merchant"));
        return (Compiled[trade] = Compile(trade, ops));
    }

    /// <summary>Groups design cells by the part that moves them: hair outside the head box, cells in a limb box to that limb, the rest to the body. Worn cells go with the hair and replace the base cell at their spot.</summary>
    public static Avatar FromCells(string key, IEnumerable<(int X, int Y, int Z, BlockType B)> cells, IEnumerable<(int X, int Y, int Z, BlockType B)>? worn = null)
    {
        var parts = new Dictionary<Part, List<(int X, int Y, int Z, BlockType B)>>();
        foreach (var p in Enum.GetValues<Part>()) parts[p] = [];
        // The worn pieces first, one per spot.
        var wearCells = new HashSet<(int, int, int)>();
        if (worn is not null)
            foreach (var (x, y, z, block) in worn)
                if (wearCells.Add((x, y, z))) parts[Part.Hair].Add((x, y, z, block));
        int count = 0;
        foreach (var (x, y, z, block) in cells)
        {
            // A worn piece takes the place of the base cell at the same spot, so each spot holds
            // one block. CellCount then counts each spot once.
            if (wearCells.Contains((x, y, z))) continue; // the base cell this worn piece replaced - one spot, one block
            var part = Part.Body;
            // Hair goes in the Hair part only outside the head box. Hair inside the head box moves
            // with the limb or body box it falls in.
            if (IsHairstyle(x, y, z, block)) part = Part.Hair;
            else foreach (var (p, b) in LimbBoxes) if (InBox(b, x, y, z)) { part = p; break; }
            parts[part].Add((x, y, z, block)); count++;
        }
        // The count covers the base cells kept plus the worn pieces.
        return new Avatar { Key = key, Parts = parts, CellCount = count + wearCells.Count };
    }

    /// <summary>The stock settler: light skin, brown cropped hair, clean-shaven.</summary>
    public static Avatar Settler()
    {
        if (Compiled.TryGetValue("settler", out var s)) return s;
        return (Compiled["settler"] = Compile("settler",
            Build(BlockType.SkinLight, BlockType.HairBrown, "cropped", "none", 4, 0, 3, 20)));
    }

    // ---------- Townsfolk: looks made from a key. ----------

    // Keys are the prefix, a gender letter and a look number below FolkLooks.
    public const string FolkPrefix = "folk:";
    public const int FolkLooks = 16;

    public static string FolkKey(ulong seed, Gender gender) =>
        FolkPrefix + (gender == Gender.Female ? "f" : "m") + (int)(seed % FolkLooks);

    public static bool IsFolk(string key) => key.StartsWith(FolkPrefix, StringComparison.Ordinal);

    // The palettes the townsfolk looks draw from.
    private static readonly BlockType[] FolkSkins = [BlockType.SkinLight, BlockType.SkinMid, BlockType.SkinDeep];
    private static readonly BlockType[] FolkHair = [BlockType.HairBrown, BlockType.HairBlack, BlockType.HairGinger, BlockType.HairGrey];
    private static readonly BlockType[] FolkCloth = [BlockType.WoolRust, BlockType.WoolBlue, BlockType.WoolGreen, BlockType.LinenCream, BlockType.LeatherTan];
    private static readonly BlockType[] FolkLegs = [BlockType.WoolBlue, BlockType.LeatherDark, BlockType.LeatherTan, BlockType.WoolGreen];

    /// <summary>Townsfolk built deterministically from their look key - no selectable set, any key compiles its own.</summary>
    public static Avatar Townsfolk(string key)
    {
        if (Compiled.TryGetValue(key, out var cached)) return cached;
        // Any letter other than 'f' in the gender slot gives a male look, matching FolkKey's "m".
        bool female = key.Length > FolkPrefix.Length && key[FolkPrefix.Length] == 'f';
        // A key that is too short or not numeric parses to n = 0 and still compiles a look. The
        // span starts after the prefix and the gender letter.
        int.TryParse(key.AsSpan(FolkPrefix.Length + 1), out int n);
        // The look number and the gender letter seed a 32-bit hash. Each Pick call then stirs it,
        // so the same key always yields the same look, provided the Pick calls stay in the same
        // order.
        uint h = (uint)(n * unchecked((int)0x9E3779B1) ^ (female ? unchecked((int)0x9E3779B9) : unchecked((int)0x7F4A7C15)));
        // Every call advances h. Adding, removing or reordering a Pick anywhere below changes
        // every later choice for every existing key.
        int Pick(int count) { h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; return (int)(h % (uint)count); }
        var skin = FolkSkins[Pick(FolkSkins.Length)];
        var hair = FolkHair[Pick(FolkHair.Length)];
        var style = female
            ? (Pick(3) == 0 ? "earlength" : "long") // ladies: long hair, tied or loose
            : (new[] { "cropped", "earlength", "receding", "bald", "cropped" })[Pick(5)];
        var beard = female ? "none"
            : (new[] { "none", "none", "short", "moustache", "full" })[Pick(5)];
        var top = FolkCloth[Pick(FolkCloth.Length)];
        var bottoms = female ? top : FolkLegs[Pick(FolkLegs.Length)];
        // This comes after all the beard and clothing picks, so it changes the beard without
        // shifting any later choice.
        if (!female && hair == BlockType.HairGrey && beard == "none") beard = "full"; // grey-haired, grey-bearded
        // A man's brow sits at one of two heights.
        var ops = Build(skin, hair, style, beard, 4, 0, 3, female ? 20 : 20 - Pick(2));
        ops.Add(new(OpKind.Fill, -4, 4, 6, 12, -2, 2, top, false));
        ops.Add(new(OpKind.Fill, 4, 5, 11, 12, -2, 1, top, true));
        ops.Add(new(OpKind.Fill, 5, 6, 9, 12, -2, 1, top, true));
        ops.Add(new(OpKind.Fill, -4, 4, 6, 6, -2, 2, BlockType.LeatherDark, false));
        ops.Add(new(OpKind.Fill, 1, 4, 2, 5, -2, 2, bottoms, true));
        ops.Add(new(OpKind.Fill, 1, 4, 0, 1, -2, 3, BlockType.LeatherDark, true));
        // Some ladies wear a cream apron, some men a tan leather front.
        if (female && Pick(3) == 0)
        {
            ops.Add(new(OpKind.Fill, -2, 2, 6, 11, 2, 2, BlockType.LinenCream, false));
            ops.Add(new(OpKind.Fill, 1, 2, 2, 5, 2, 2, BlockType.LinenCream, true));
        }
        else if (!female && Pick(4) == 0) ops.Add(new(OpKind.Fill, -3, 3, 7, 12, 2, 2, BlockType.LeatherTan, false));
        var a = Compile(key, ops);
        return (Compiled[key] = a);
    }

    private readonly record struct Op(OpKind Kind, int X0, int X1, int Y0, int Y1, int Z0, int Z1, BlockType Block, bool Mirror)
    {
        public OpKind Kind { get; init; } = Kind;
        public int X0 { get; init; } = X0;
        public int X1 { get; init; } = X1;
        public int Y0 { get; init; } = Y0;
        public int Y1 { get; init; } = Y1;
        public int Z0 { get; init; } = Z0;
        public int Z1 { get; init; } = Z1;
        public BlockType Block { get; init; } = Block;
        public bool Mirror { get; init; } = Mirror;
    }

    private enum OpKind { Fill, Hollow }
    public enum Part : int { Body = 0, LegLeft = 1, LegRight = 2, ArmLeft = 3, ArmRight = 4, Hair = 5 }
    private static readonly Dictionary<string, Avatar> Compiled = [];

    private static Avatar Compile(string key, List<Op> ops)
    {
        var cells = new Dictionary<(int, int, int), BlockType>();
        foreach (var op in ops)
        {
            // A mirrored op also fills the span reflected through x = 0, so (5, 7) also covers
            // (-7, -5). The reflected pair is negated and swapped so that x0 stays at or below x1.
            Span<(int, int)> xs = op.Mirror ? stackalloc (int, int)[] { (op.X0, op.X1), (-op.X1, -op.X0) } : stackalloc (int, int)[] { (op.X0, op.X1) };
            foreach (var (x0, x1) in xs)
                for (int x = x0; x <= x1; x++)
                    for (int y = op.Y0; y <= op.Y1; y++) for (int z = op.Z0; z <= op.Z1; z++)
                    {
                        // A Hollow op keeps only the cells on its box surface. A box 9 wide, 7
                        // high and 7 deep keeps 9*7*7 - 7*5*5 = 266 cells.
                        bool shell = x == x0 || x == x1 || y == op.Y0 || y == op.Y1 || z == op.Z0 || z == op.Z1;
                        if (op.Kind == OpKind.Hollow && !shell) continue;
                        // Later ops overwrite earlier ones at the same spot, so clothing and hair
                        // added after the body replace the skin cell there. The order of the op
                        // list decides the final colour.
                        cells[(x, y, z)] = op.Block;
                    }
        }
        return FromCells(key, cells.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Key.Item3, kv.Value)));
    }

    /// <summary>A compiled body: its cells grouped by the part that moves them.</summary>
    public sealed class Avatar
    {
        public required string Key { get; init; }
        /// <summary>Cell lists grouped by the part that moves them.</summary>
        public required Dictionary<Part, List<(int X, int Y, int Z, BlockType B)>> Parts { get; init; }
        /// <summary>Every voxel the avatar spends, worn pieces included.</summary>
        public required int CellCount { get; init; }
        /// <summary>
        /// The painter reads Parts when it runs, not when it is created.
        /// </summary>
        public Action<MicroCanvas> Painter(Part part) => c =>
        {
            foreach (var (x, y, z, b) in Parts[part]) ModelLibrary.PaintDesignVoxel(c, x, y, z, b);
        };
    }
    // ---------- Checks. ----------

    public static Validation Validate(string trade) => Validate(For(trade));

    public static Validation Validate(Avatar avatar)
    {
        var all = avatar.Parts.Values.SelectMany(cells => cells).ToList();
        var occupied = all.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
        int outside = 0, strayHead = 0, lowest = int.MaxValue;
        foreach (var (x, y, z, _) in all)
        {
            // Grounded needs the lowest cell at y 0. An empty avatar leaves int.MaxValue and
            // fails.
            lowest = Math.Min(lowest, y);
            if (!AllBoxes.Any(b => InBox(b, x, y, z))) outside++;
            // Any cell at y 13 or above outside the head box counts, including hairstyle cells, so
            // hair beyond the head fails HeadFits.
            if (y >= 13 && !InBox(HeadBox, x, y, z)) strayHead++;
        }
        // Count the face-connected pieces.
        int components = 0;
        var seen = new HashSet<(int, int, int)>();
        // This is a flood fill over the six face neighbours. Cells that only touch at an edge or
        // corner count as separate pieces.
        foreach (var start in occupied)
        {
            if (!seen.Add(start)) continue;
            components++;
            var stack = new Stack<(int, int, int)>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var (x, y, z) = stack.Pop();
                Span<(int, int, int)> around = [(x + 1, y, z), (x - 1, y, z), (x, y + 1, z), (x, y - 1, z), (x, y, z + 1), (x, y, z - 1)];
                foreach (var next in around)
                    if (occupied.Contains(next) && seen.Add(next)) stack.Push(next);
            }
        }
        int count = avatar.CellCount;
        // The budget uses CellCount, which includes worn pieces. A body needs 600 to 900 cells
        // inclusive to pass.
        return new Validation(outside == 0, strayHead == 0, lowest == 0, components == 1, count >= 600 && count <= 900, avatar.CellCount);
    }

    public readonly record struct Validation(bool InsidePip, bool HeadFits, bool Grounded, bool SingleComponent, bool InBudget, int Count)
    {
        public bool Pass => InsidePip && HeadFits && Grounded && SingleComponent && InBudget;
    }
}
