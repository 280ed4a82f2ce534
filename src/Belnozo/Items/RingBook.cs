using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The world's rings, centre outward, and whether the world ends at the last one.
/// <see cref="WorldRings"/> reads the first five.
/// </summary>
public sealed class RingBook
{
    /// <summary>How many rings a book always holds after <see cref="Normalise"/>.</summary>
    public const int RingCount = 5;

    /// <summary>The spacing of the shipped rings, and the step a repaired radius moves out by.</summary>
    public const int SpacingMetres = 4000;

    public List<RingSpec> Rings { get; set; } = [];

    public bool EdgeOfTheWorld { get; set; } = true;

    private static readonly string[] Names = ["Heartland", "Greenwild", "Frontier", "Badlands", "Far Lands"];

    /// <summary>The shipped rings: five, 4,000 m apart, tiers 1 to 5, with no mob trims.</summary>
    public static RingBook Default()
    {
        var book = new RingBook();
        for (int i = 0; i < RingCount; i++) book.Rings.Add(DefaultRing(i));
        book.Normalise();
        return book;
    }

    private static RingSpec DefaultRing(int i)
    {
        var ring = new RingSpec
        {
            Name = Names[Math.Min(i, Names.Length - 1)],
            Index = i,
            Tier = i + 1,
            OuterRadiusMetres = SpacingMetres * (i + 1),
        };
        ring.Ores.AddRange(i switch
        {
            0 => [ResourceKind.Stone],
            1 => [ResourceKind.Stone, ResourceKind.Copper, ResourceKind.Aluminum],
            2 => [ResourceKind.Copper, ResourceKind.Iron],
            3 => [ResourceKind.Copper, ResourceKind.Iron],
            _ => [ResourceKind.Iron, ResourceKind.Aluminum],
        });
        // Each ring sells the shapes of the rings inside it and adds its own; the outer ring sells
        // everything. Bows and spears come in with the third ring.
        string[] shapes = i switch
        {
            0 => ["Sword", "Axe", "Dagger", "Shield", "Pickaxe"],
            1 => ["Sword", "Axe", "Dagger", "Shield", "Pickaxe", "Hammer"],
            2 => ["Sword", "Axe", "Dagger", "Bow", "Shield", "Pickaxe", "Spear", "Hammer", "Staff", "Greatsword"],
            _ => [],
        };
        ring.Archetypes.AddRange(shapes);
        // The metals climb a rung or two a ring; skysteel is sold in none.
        ring.Materials.AddRange(i switch
        {
            0 => ["Wood", "Stone"],
            1 => ["Wood", "Stone", "Copper", "Brass"],
            2 => ["Wood", "Stone", "Copper", "Brass", "Iron"],
            _ => ["Wood", "Stone", "Copper", "Brass", "Iron", "Steel"],
        });
        // The leathers, the wools and the free cloths climb no ladder: every ring works them.
        ring.Materials.AddRange(["Leather", "LeatherTan", "LeatherDark", "WoolRust", "WoolBlue", "WoolGreen",
            "LinenCream", "FeltBlack", "VelvetCrimson", "Soot", "Flax"]);
        // No machine is sold in the first two rings, so no wright stands there.
        ring.Vehicles.AddRange(i switch
        {
            0 or 1 => [],
            2 => ["Car", "Boat"],
            3 => ["Car", "Balloon", "Boat"],
            _ => ["Car", "Balloon", "Plane", "Boat"],
        });
        return ring;
    }

    /// <summary>
    /// Repairs a book a hand-edit may have broken: pads it to <see cref="RingCount"/> rings,
    /// names every ring, keeps tiers within 1 to 9, pushes each radius out past the one inside
    /// it, and leaves each ring at least one mineable ore and no timber or flax.
    /// </summary>
    public void Normalise()
    {
        Rings ??= [];
        while (Rings.Count < RingCount) Rings.Add(DefaultRing(Rings.Count));
        int inside = 0;
        for (int i = 0; i < Rings.Count; i++)
        {
            var ring = Rings[i] ??= DefaultRing(i);
            ring.Index = i;
            if (string.IsNullOrWhiteSpace(ring.Name)) ring.Name = Names[Math.Min(i, Names.Length - 1)];
            if (ring.Tier is < 1 or > 9) ring.Tier = Math.Clamp(i + 1, 1, 9);
            if (ring.OuterRadiusMetres <= inside) ring.OuterRadiusMetres = inside + SpacingMetres;
            inside = ring.OuterRadiusMetres;
            ring.MobHealthScale = ring.MobHealthScale > 0f ? ring.MobHealthScale : 1f;
            ring.MobDamageScale = ring.MobDamageScale > 0f ? ring.MobDamageScale : 1f;
            ring.MobXpScale = ring.MobXpScale > 0f ? ring.MobXpScale : 1f;
            ring.Ores ??= [];
            ring.Ores.RemoveAll(ore => !ResourceSpots.CanBeMined(ore));
            if (ring.Ores.Count == 0) ring.Ores.Add(ResourceKind.Stone);
            ring.Archetypes ??= [];
            ring.Pois ??= [];
            ring.Biomes ??= [];
            ring.Items ??= [];
            ring.Assets ??= [];
            ring.Vehicles ??= [];
            ring.Materials ??= [];
        }
    }
}
