using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Given names and family names for a village's folk, drawn from a seed: the same seed
/// gives the same name every time.
/// </summary>
public static class PersonNames
{
    // Kept short: this is what they are called and what their box says over their head.
    internal static readonly string[] Firsts =
    [
        "Alder", "Bryn", "Corin", "Dell", "Edda", "Fen", "Garrow", "Hale", "Ivo", "Joss",
        "Kestrel", "Lark", "Maud", "Nessa", "Orin", "Perrin", "Quill", "Rook", "Sable", "Tam",
        "Ulla", "Vane", "Wren", "Yarrow", "Zeb", "Ansel", "Brill", "Cass", "Dov", "Esk",
    ];

    internal static readonly string[] Seconds =
    [
        "Ashdown", "Barrow", "Cinder", "Dunmore", "Elmet", "Fallow", "Greaves", "Harrow",
        "Ironwright", "Kettle", "Lowry", "Marsh", "Northway", "Quarry", "Redding", "Stonely",
        "Thatcher", "Underhill", "Vetch", "Wickham",
    ];

    // First names never given to a man.
    internal static readonly HashSet<string> WomenOnly = ["Edda", "Maud", "Nessa", "Ulla"];

    // The names a woman is drawn from.
    internal static readonly string[] Hers =
    [
        "Edda", "Maud", "Nessa", "Ulla", "Agna", "Brenna", "Elspeth", "Greta", "Hazel",
        "Isolde", "Linnet", "Mirren", "Nell", "Petra", "Tilda", "Willa",
        "Briar", "Odette", "Bryn", "Cass", "Dell", "Fen", "Joss", "Kestrel", "Lark",
        "Quill", "Sable", "Tam", "Wren", "Yarrow", "Brill", "Esk",
    ];

    public static string From(ulong seed, Gender gender = Gender.Male)
    {
        // Every draw comes from this one generator in a fixed order (first name, then family
        // name), so reordering the draws changes every seeded name.
        var star = new StructureRandom(seed);
        string first;
        if (gender == Gender.Female)
            first = Hers[star.Next(Hers.Length)];
        else
        {
            // A man's draw that lands on a women-only name moves forward to the next one, wrapping
            // round. For example, drawing "Maud" (index 12) gives "Nessa" at 13, still women-only,
            // then "Orin". The name after a run of women-only names is therefore drawn more often.
            int i = star.Next(Firsts.Length);
            while (WomenOnly.Contains(Firsts[i])) i = (i + 1) % Firsts.Length;
            first = Firsts[i];
        }
        // The family name is the second draw from the same generator, so it depends on the gender
        // branch only through the seed, not on which first name was picked.
        return first + " " + Seconds[star.Next(Seconds.Length)];
    }

    /// <summary>A random name of the gender given.</summary>
    public static string Random(Gender gender = Gender.Male)
        => From((ulong)(System.Random.Shared.NextInt64() | 1), gender);

    /// <summary>The authored name if there is one, else a random name.</summary>
    public static string Or(string authored, Gender gender = Gender.Male)
        => authored.Trim().Length > 0 ? authored.Trim() : Random(gender);
}
