using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// Hairstyles worn over a head: loaded from JSON files, cut from a blueprint's own head, and recoloured with the wearer's chosen hair colour.
/// </summary>
public static class Hairstyles
{
    /// <summary>
    /// A box of head cells, inclusive at both ends on every axis.
    /// </summary>
    public readonly record struct HeadBox(int X0, int X1, int Y0, int Y1, int S0, int S1);

    /// <summary>
    /// Ids are matched ignoring case, so two files whose ids differ only in case keep the one
    /// loaded last.
    /// </summary>
    private static readonly Dictionary<string, Hairstyle> ById = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The wool materials that count as hair.</summary>
    public static readonly MobMaterial[] Colours =
    {
        MobMaterial.Sheep, MobMaterial.SheepDyedOrange, MobMaterial.SheepDyedMagenta, MobMaterial.SheepDyedLightBlue,
        MobMaterial.SheepDyedYellow, MobMaterial.SheepDyedLime, MobMaterial.SheepDyedPink, MobMaterial.SheepDyedGray,
        MobMaterial.SheepDyedLightGray, MobMaterial.SheepDyedCyan
    };

    /// <summary>
    /// The names of the hair colours, in the order of <see cref="Colours"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> ColourChoices = Colours.Select(c => c.ToString()).ToArray();

    /// <summary>
    /// The lowest row a hairstyle's cells may sit on; cells below it are not kept.
    /// </summary>
    public const int HemY = 6;

    /// <summary>The game's own head box.</summary>
    public static readonly HeadBox GameHead = new(32, 40, 8, 16, 8, 16);

    /// <summary>
    /// The smaller head box a blueprint may have been drawn over; its cells are stretched onto <see cref="GameHead"/>.
    /// </summary>
    public static readonly HeadBox SmallScaffold = new(341, 347, 226, 231, 171, 179);

    /// <summary>
    /// The hairstyles loaded by <see cref="Load"/>, in name order.
    /// </summary>
    public static IReadOnlyList<Hairstyle> All { get; private set; } = Array.Empty<Hairstyle>();

    /// <summary>Whether a material is one of the hair wools.</summary>
    public static bool IsHair(MobMaterial material) => Array.IndexOf(Colours, material) >= 0;

    /// <summary>The hairstyle choices: none first, then every loaded hairstyle's id in name order.</summary>
    public static IReadOnlyList<string> StyleChoices()
    {
        var choices = new List<string>();
        // The empty string stands first for "no hairstyle", so ChoiceIndex falls back to it for an
        // unknown value.
        choices.AddRange(new[] { "" }.Concat(All.Select(s => s.Id)));
        return choices.AsReadOnly();
    }

    /// <summary>Where a value stands among the choices, ignoring case; the first choice when it is not among them.</summary>
    public static int ChoiceIndex(IReadOnlyList<string> choices, string? value)
    {
        for (var i = 0; i < choices.Count; i++)
            if (string.Equals(choices[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        // An unknown or null value maps to index 0, the first choice, rather than failing.
        return 0;
    }

    /// <summary>The choice <paramref name="by"/> steps away from the current one, wrapping around the ends. <c>""</c> when there is nothing to choose.</summary>
    public static string Step(IReadOnlyList<string> choices, string? current, int by) => choices.Count == 0 ? "" :
        choices[((ChoiceIndex(choices, current) + by) % choices.Count + choices.Count) % choices.Count];

    /// <summary>
    /// Whether a hairstyle keeps a cell: hair wool at or above <see cref="HemY"/>.
    /// </summary>
    public static bool Keeps(MobCellData cell) => IsHair(cell.Material) && !(cell.Y < HemY);

    /// <summary>Loads every hairstyle JSON in <paramref name="directory"/> (none when it does not exist). A missing id is taken from the file name and a missing
    /// name from the id; cells not kept are dropped, and a style left without cells is skipped.</summary>
    public static void Load(string directory)
    {
        // Clearing first means a reload drops styles whose files were removed since the last load.
        ById.Clear();

        if (Directory.Exists(directory))
            foreach (var file in Directory.GetFiles(directory, "*.json"))
            {
                // One bad file is reported and skipped so the remaining files still load.
                try
                {
                    var style = JsonSerializer.Deserialize<Hairstyle>(File.ReadAllText(file), Json);
                    if (style == null) continue;
                    if (style.Id.Length == 0) style.Id = Path.GetFileNameWithoutExtension(file);
                    if (style.Name.Length == 0) style.Name = style.Id;
                    // Dropping cells before the emptiness check means a file holding only non-hair
                    // or low cells is skipped entirely.
                    style.Cells.RemoveAll(c => !Keeps(c));
                    if (style.Cells.Count == 0) continue;
                    ById[style.Id] = style;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Hairstyle '{Path.GetFileName(file)}' failed to load: {ex.Message}");
                }
            }

        // The sort uses display names, not ids, so the choice order follows what players see.
        All = ById.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The hairstyle with the given id, or <c>null</c>.</summary>
    public static Hairstyle? Find(string id) => id.Length > 0 && ById.TryGetValue(id, out var style) ? style : null;

    /// <summary>Writes a hairstyle to <paramref name="directory"/> as <c>id.json</c>, dropping the cells it does not keep. Overwrites a style of the same id.</summary>
    public static void Save(string directory, Hairstyle style)
    {
        Directory.CreateDirectory(directory);
        // This trims the caller's own list too, since the style is not copied before saving.
        style.Cells.RemoveAll(c => !Keeps(c));
        File.WriteAllText(Path.Combine(directory, style.Id + ".json"), JsonSerializer.Serialize(style, Json));
    }

    /// <summary>Which head box a blueprint was drawn over, judged by the depth of its dark eye cells: <see cref="GameHead"/>, <see cref="SmallScaffold"/>, or
    /// <c>null</c> when neither.</summary>
    public static HeadBox? ScaffoldOf(MobBlueprint head) =>
        head.Cells.Where(c => c.Material == MobMaterial.EyeDark).Select(c => c.S).DefaultIfEmpty(-1).Max() switch
        {
            int s when s == GameHead.S1 => GameHead,
            int s when s == SmallScaffold.S1 => SmallScaffold,
            _ => null
        };

        /// <summary>
        /// The cells of the range b0..b1 that cell <paramref name="v"/> of the range a0..a1 covers when the one range is stretched onto the other.
        /// </summary>
        public static IEnumerable<int> Stretch(int v, int a0, int a1, int b0, int b1)
        {
            // Each source cell spans ratio target cells; stretching 7 small-box columns (341..347)
            // onto 9 game columns (32..40) gives a ratio of about 1.29.
            var ratio = (float)(b1 - b0 + 1) / (a1 - a0 + 1);
            var b = b0 + ((v - a0) * ratio);
            var hi = b + ratio;
            // The small tolerance keeps float error from adding or losing a target cell at an
            // exact boundary. With ratio 9/7, source 341 covers 32.0 up to 33.29, yielding 32 and
            // 33.
            for (var k = (int)MathF.Floor(b + 0.0001F); k < hi - 0.0001F; k++)
                yield return k;
        }

        /// <summary>
        /// Cuts a hairstyle from a blueprint's head: every kept cell is stretched from the head box the blueprint was drawn over (<see cref="ScaffoldOf"/>,
        /// <see cref="GameHead"/> when none) onto <see cref="GameHead"/>. Cells below that box, or all cells when the two boxes are the same, stay where they are.
        /// </summary>
        public static Hairstyle CutFrom(MobBlueprint head, string id, string name)
        {
            // Blueprints whose eyes match neither box are treated as already drawn over the game
            // head, so their cells are copied unchanged.
            var scaffold = ScaffoldOf(head) ?? GameHead;
            var full = GameHead;
            var blocks = new Dictionary<(int X, int Y, int S), MobMaterial>();
            foreach (var cell in head.Cells.Where(Keeps))
            {
                // Cells under the head box are copied as they stand, because stretching only
                // applies inside the box.
                if (cell.Y < scaffold.Y0 || scaffold == full) { blocks.TryAdd((cell.X, cell.Y, cell.S), cell.Material); continue; }

                foreach (var x in Stretch(cell.X, scaffold.X0, scaffold.X1, full.X0, full.X1))
                foreach (var y in Stretch(cell.Y, scaffold.Y0, scaffold.Y1, full.Y0, full.Y1))
                foreach (var s in Stretch(cell.S, scaffold.S0, scaffold.S1, full.S0, full.S1))
                    blocks.TryAdd((x, y, s), cell.Material);
            }

            return new Hairstyle
            {
                Id = id,
                Name = name,
                Cells = blocks.Select(kv => new MobCellData { X = kv.Key.X, Y = kv.Key.Y, S = kv.Key.S, Material = kv.Value }).ToList()
            };
        }
    /// <summary>The hair colour a blueprint chose, when its <c>HairColour</c> names one of the hair wools; otherwise none.</summary>
    public static MobMaterial? ChosenColour(MobBlueprint print) =>
        System.Enum.TryParse(print.HairColour, true, out MobMaterial chosen) && IsHair(chosen) ? chosen : null;

    /// <summary>The chosen colour for a hair wool when one was chosen; any other material, or no choice, keeps its own.</summary>
    public static MobMaterial Recoloured(MobMaterial material, MobMaterial? chosen) => chosen is { } c && IsHair(material) ? c : material;

    /// <summary>The blocks of a blueprint's hairstyle, offset to the head and recoloured with its chosen colour, or <see langword="null"/> when it names
    /// no loaded hairstyle.</summary>
    public static IEnumerable<(int X, int Y, int S, BlockType Block)>? WornBy(MobBlueprint print)
    {
        if (Find(print.HairStyle) is not { } style) return null;
        var chosen = ChosenColour(print);
        // These offsets move the stored cells from the game head box into the head's own frame;
        // they are tied to GameHead's X0 and S1.
        return style.Cells.Select(c => (c.X - 32, c.Y, c.S - 16, MobDesign.BlockOf(Recoloured(c.Material, chosen))));
    }
}
