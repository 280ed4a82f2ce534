using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// One ring of the world as the ring table authors it: how far out it reaches, its difficulty
/// tier and mob trims, and what may appear in it. An empty list allows everything of its kind.
/// </summary>
public sealed class RingSpec
{
    public string Name { get; set; } = "";

    /// <summary>The ring's place in the book, counted from the centre; set by <see cref="RingBook.Normalise"/>.</summary>
    public int Index { get; set; }

    public int Tier { get; set; } = 1;

    public bool Enabled { get; set; } = true;

    /// <summary>The ring's outer edge, in metres from the world's centre.</summary>
    public int OuterRadiusMetres { get; set; }

    public float MobHealthScale { get; set; } = 1f;

    public float MobDamageScale { get; set; } = 1f;

    public float MobXpScale { get; set; } = 1f;

    /// <summary>The rock the ring's mine pits and seams show.</summary>
    public List<ResourceKind> Ores { get; set; } = [];

    /// <summary>Weapon shapes the ring's smiths sell and teach, by archetype name.</summary>
    public List<string> Archetypes { get; set; } = [];

    public List<string> Pois { get; set; } = [];

    public List<string> Biomes { get; set; } = [];

    public List<string> Items { get; set; } = [];

    public List<string> Assets { get; set; } = [];

    public List<string> Vehicles { get; set; } = [];

    /// <summary>Materials dropped and sold in the ring.</summary>
    public List<string> Materials { get; set; } = [];
}
