namespace Belnozo.World.Flora;

/// <summary>
/// Reads a column's stacked plant cells (a run of at most MaxRun) as one
/// flora kind and category, and packs the labels plant cards carry.
/// </summary>
public static class FloraStacks
{
    /// <summary>
    /// The longest run of stacked plant cells a column is read as.
    /// </summary>
    public const int MaxRun = 3;

    /// <summary>Flowers and the cap-plants (a Mushrooms stack's cap) — the
    /// blocks `FloraItemKey` binds to a FloraFlower item.</summary>
    public static bool IsFlower(BlockType block) =>
        block is BlockType.FlowerRed or BlockType.FlowerGold
              or BlockType.FlowerWhite or BlockType.FlowerViolet or BlockType.MushroomCap;

    /// <summary>A run's ground cover — every cover but the bush canopy,
    /// which rides its own run (DESIGN.txt §33.7).</summary>
    static bool IsStem(BlockType block) =>
        Blocks.IsGroundCover(block) && block != BlockType.BushLeaves;

    /// <summary>
    /// Names a stack from what it holds, bottom to top: a flower on top
    /// makes a low flower alone and a stemmed flower over anything;
    /// otherwise mushroom parts, fern, reed, grass tuft and dry tuft are
    /// tried in that order. Wheat is DryTuft stacked over DryTuft only.
    /// </summary>
    public static FloraKind KindOf(ReadOnlySpan<BlockType> stack)
    {
        // An empty span names no plant rather than reading its top cell.
        if (stack.Length == 0) return FloraKind.None;
        bool Holds(ReadOnlySpan<BlockType> column, BlockType block)
        {
            foreach (var cell in column) if (cell == block) return true;
            return false;
        }
        bool Only(ReadOnlySpan<BlockType> column, BlockType block)
        {
            foreach (var cell in column) if (cell != block) return false;
            return true;
        }
        // The top cell decides flowers first, so a flower over fern or grass still reads as a
        // flower, not as what lies below it. A cap on top is a mushroom's, not a bloom.
        var top = stack[^1];
        if (IsFlower(top) && top != BlockType.MushroomCap)
            return stack.Length == 1 ? FloraKind.FlowerLow : FloraKind.FlowerStemmed;
        // Either mushroom part anywhere in the run makes the whole stack Mushrooms, ahead of fern,
        // reed and grass.
        if (Holds(stack, BlockType.MushroomCap) || Holds(stack, BlockType.MushroomStalk))
            return FloraKind.Mushrooms;
        if (Holds(stack, BlockType.Fern)) return FloraKind.Fern;
        if (Holds(stack, BlockType.Reed)) return FloraKind.Reeds;
        // A single tuft is short grass; the same tuft with anything stacked with it reads tall.
        if (Holds(stack, BlockType.GrassTuft))
            return stack.Length == 1 ? FloraKind.GrassTuft : FloraKind.GrassTall;
        // Dry-grass tufts stacked only on each other read as wheat.
        if (Holds(stack, BlockType.DryTuft))
            return stack.Length >= 2 && Only(stack, BlockType.DryTuft)
                ? FloraKind.Wheat : FloraKind.DryTuft;
        // Cells that are no recognized plant part, such as bush leaves alone, name no kind.
        return FloraKind.None;
    }

    /// <summary>
    /// Reads the plant the voxel at (x, y, z) belongs to: the run of stems
    /// around it, named by KindOf and then by the ground it stands on. A
    /// leaf voxel is a clump of its own; a flower alone on leaves is the
    /// bush's bloom; flowers, ferns and grass on desert ground are desert
    /// plants when the library grows them. A run longer than MaxRun reads
    /// as no plant.
    /// </summary>
    public static FloraStack Classify(IVoxelReader voxels, int x, int y, int z, FloraLibrary library)
    {
        var cell = voxels.Get(x, y, z);
        if (cell == BlockType.BushLeaves)
            return new FloraStack(FloraKind.LeafClump, FloraCategory.Bushes, y, 1, cell);
        if (!IsStem(cell)) return FloraStack.None;

        // Each end walks at most MaxRun cells, so a longer run shows as one cell too many.
        var bottom = y;
        while (y - bottom < MaxRun && IsStem(voxels.Get(x, bottom - 1, z))) bottom--;
        var top = y;
        while (top - bottom < MaxRun && IsStem(voxels.Get(x, top + 1, z))) top++;
        var height = top - bottom + 1;
        if (height > MaxRun) return FloraStack.None;

        Span<BlockType> stack = stackalloc BlockType[MaxRun];
        for (var i = 0; i < height; i++) stack[i] = voxels.Get(x, bottom + i, z);
        var kind = KindOf(stack[..height]);

        var ground = voxels.Get(x, bottom - 1, z);
        if (kind == FloraKind.FlowerLow && ground == BlockType.BushLeaves)
            kind = FloraKind.BushBloom;
        else if (IsDesertGround(ground) && Stocked(FloraKind.DesertPlant, library)
            && kind is FloraKind.GrassTuft or FloraKind.GrassTall or FloraKind.Fern
                or FloraKind.FlowerLow or FloraKind.FlowerStemmed)
            kind = FloraKind.DesertPlant;

        if (kind == FloraKind.None) return FloraStack.None;
        return new FloraStack(kind, CategoryOf(kind), bottom, height, stack[height - 1]);
    }

    /// <summary>Desert ground: sand and dune sand.</summary>
    public static bool IsDesertGround(BlockType block) =>
        block is BlockType.Sand or BlockType.RedSand;

    /// <summary>The colour buckets the pick picker toggles (spec FLORA-SYSTEM
    /// FLORA-05).</summary>
    public static FloraCategory CategoryOf(FloraKind kind) => kind switch
    {
        FloraKind.GrassTuft or FloraKind.GrassTall or
        FloraKind.DryTuft or FloraKind.Wheat => FloraCategory.Grass,
        FloraKind.Fern => FloraCategory.Ferns,
        FloraKind.Mushrooms => FloraCategory.Mushrooms,
        FloraKind.Reeds => FloraCategory.Reeds,
        FloraKind.FlowerLow or FloraKind.FlowerStemmed => FloraCategory.Flowers,
        FloraKind.LeafClump or FloraKind.BushBloom or FloraKind.DesertPlant => FloraCategory.Bushes,
        _ => FloraCategory.None,
    };

    /// <summary>
    /// True when the library holds a model for the kind, under its own
    /// name or its fallback name; a kind with no member reads false.
    /// </summary>
    static bool Stocked(FloraKind kind, FloraLibrary library) => kind switch
    {
        FloraKind.GrassTuft => library.Has("grass_tuft"),
        FloraKind.GrassTall => library.Has("grass_tall"),
        FloraKind.DryTuft => library.Has("dry_tuft"),
        FloraKind.Wheat => library.Has("wheat") || library.Has("dry_tuft"),
        FloraKind.Fern => library.Has("fern") || library.Has("fern_small"),
        FloraKind.Mushrooms => library.Has("mushrooms"),
        FloraKind.Reeds => library.Has("reeds"),
        FloraKind.FlowerLow => library.Has("flower_low") || library.Has("flower_cluster"),
        FloraKind.FlowerStemmed => library.Has("flower_stemmed") || library.Has("flower_spire"),
        FloraKind.DesertPlant => library.Has("desert_shrub") || library.Has("dead_bush"),
        _ => false,
    };

    /// <summary>The card label FloraPatch.shader reads — spec
    /// FLORA-SYSTEM FLORA-01. Bit0/1: the quad corner's world
    /// parity; bit2: top quad; bits3-4: Up; bits5-8:
    /// category.</summary>
    public static uint CardLabel(int cornerX, int cornerZ, bool top, int up,
        FloraCategory category) => (uint)((cornerX & 1) | ((cornerZ & 1) << 1))
        | (top ? 1u << 2 : 0u) | ((uint)(up & 3) << 3) | ((uint)category << 5);

    /// <summary>The mesh-side reader of a card label: the owning run's
    /// world cell and category, recovered from one of its vertices.</summary>
    public static (int X, int Y, int Z, FloraCategory Category) ReadLabel(
        int vertexX, int vertexY, int vertexZ, uint label)
    {
        // Bit 0 is the corner's X parity, so subtracting it steps an odd vertex back to the run's
        // even corner.
        int cornerX = vertexX - (int)(label & 1);
        int cornerZ = vertexZ - (int)((label >> 1) & 1);
        int up = (int)((label >> 3) & 3);
        // The top-quad bit and the two Up bits are both heights above the run's cell, so both come
        // off the vertex Y.
        int topY = vertexY - (int)((label >> 2) & 1) - up;
        // Four bits, so categories above 15 cannot round-trip through a label.
        int category = (int)((label >> 5) & 0xF);
        return (cornerX, topY, cornerZ, (FloraCategory)category);
    }

    /// <summary>FLORA-06: a card is hidden iff its category bit is set in
    /// the mask (category from bits 5-8). Bit test, not an enum range
    /// compare.</summary>
    public static bool CardHidden(uint label, int categoryMask)
    {
        // Same bits 5-8 that CardLabel writes as the category.
        int category = (int)(label >> 5) & 0xF;
        // Category 0 (None) is never hidden, whatever bit 0 of the mask holds.
        return category > 0 && (categoryMask & (1 << category)) != 0;
    }
}
