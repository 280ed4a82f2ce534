namespace Belnozo.World.Features;

/// <summary>
/// The per-island material palette (DESIGN §§5.7, 9.9): the handful of block
/// types every settlement building on a given site is built from. Stored per
/// island rather than baked into building templates, so the 1b-ii
/// breadth-first fill still holds — which island is where is known before
/// anything is placed. 1b-iv will move towns off the shared baseline onto
/// per-biome styles; until then it has very little to vary (§15, decided here
/// up front).
/// </summary>
public readonly record struct BuildStyle(
    BlockType Wall,
    BlockType Frame,
    BlockType Roof,
    BlockType Floor,
    BlockType Path,
    BlockType Detail)
{
    // Every island sits in Forest colour (island.json) — there is no warmer
    // contrast to dress against yet, and actually using Plaster walls on
    // every settlement island would paper over any future per-biome
    // variation. Held back to what the wooden-house palette already uses;
    // revisit once towns move off the shared baseline (1b-iv).
    public static BuildStyle Farlands => _lavender ? FarlandsLavender : FarlandsWhitewash;
    /// <summary>
    /// Slots in order are Wall, Frame, Roof, Floor, Path, Detail; this is the palette Farlands
    /// returns while the lavender switch is off, which is its starting state.
    /// </summary>
    public static readonly BuildStyle FarlandsWhitewash = new(
        BlockType.Snow, BlockType.ClothBolt, BlockType.WoolBlue,
        BlockType.Plank, BlockType.SaltCrust, BlockType.Ice);

    // A/B candidate — not adopted. No genuinely lavender/periwinkle
    // natural surface cover exists in the block set (Snow is a neutral
    // off-white; nothing else is even near-lavender), so the three cover
    // roles get textured neutrals that read as the same warm-cool contrast
    // against the violet Farlands sky. The woodwork (Frame/Floor/Path) reuses
    // Stone, a genuine cool-blue-grey — deliberately lavender-adjacent, not
    // a real contrast to the sky, and not applied on a plaque because
    // PlaqueRow draws a hard-coded Stone backing regardless of style: that
    // would have read as a white wall, newer than the house it is meant to
    // match. Poles move to Ice, a near-white with a hint of blue — still
    // contrasted against the violet, without reaching for the sky's own hue
    // or disturbing the plaque sign. Every previously-Snow slot that is not
    // a path, or the plaque, is Mycelium (a fine off-white fungal mat).
    private static volatile bool _lavender;

    /// <summary>
    /// Selected only after UseLavenderForTest(true); Snow lands in the Detail slot here, so a Snow
    /// path or wall would point to the other palette.
    /// </summary>
    public static readonly BuildStyle FarlandsLavender = new(
        BlockType.Mycelium, BlockType.Stone, BlockType.ClothBolt,
        BlockType.Plank, BlockType.Mycelium, BlockType.Snow);

    /// <summary>
    /// The flag is static and shared by every thread, so a test that turns it on should turn it off
    /// again or later generation keeps the lavender palette.
    /// </summary>
    public static void UseLavenderForTest(bool on)
    {
        // Volatile so a generator thread reading Farlands after this call sees the new value.
        _lavender = on;
    }

    /// <summary>Farlands first (palette), then its biome — a biome-less
    /// floating site takes the Farlands style; every surface site its biome's.</summary>
    public static BuildStyle For(in SettlementSite site) =>
        site.IsSky ? Farlands : ForBiome(site.Biome);

    /// <summary>
    /// Each call builds a fresh value; any biome not named below, including ones added later, falls
    /// to the Plaster and Thatch default rather than failing.
    /// </summary>
    public static BuildStyle ForBiome(Biome biome) => biome switch
    {
        // RoofTile on both dry styles, Desert and Scourlands.
        Biome.Desert or Biome.Scourlands => new(
            BlockType.Plaster, BlockType.Sandstone, BlockType.RoofTile,
            BlockType.Sandstone, BlockType.Sandstone, BlockType.Clay),
        Biome.Mountains or Biome.Tundra => new(
            BlockType.Cobble, BlockType.DarkPlank, BlockType.DarkPlank,
            BlockType.Cobble, BlockType.Cobble, BlockType.Stone),
        Biome.Forest => new(
            BlockType.DarkPlank, BlockType.Plank, BlockType.DarkPlank,
            BlockType.Plank, BlockType.Gravel, BlockType.Cobble),
        _ => new(
            BlockType.Plaster, BlockType.DarkPlank, BlockType.Thatch,
            BlockType.Plank, BlockType.Gravel, BlockType.Cobble),
    };
}
