namespace Belnozo.World.Flora;

/// <summary>
/// The decoration stage: reads a chunk's plants as stacks, stamps each one
/// with a library piece (turned, offset and coloured by a hash of its world
/// cell, so a seed always dresses the same), and scatters ground clutter on
/// the growable columns nothing grows on. Stamped runs come first, so they
/// are the chunk's Stamped span.
/// </summary>
public static class FloraBuilder
{
    /// <summary>The share of red flowers that bloom black, counted in beds of BedSize blocks.</summary>
    private const int BlackPercent = 22;
    private const int BedSize = 8;

    /// <summary>One growable column in ClutterOdds carries a clutter piece.</summary>
    private const int ClutterOdds = 6;

    private static readonly string[] GroundClutter =
        { "twig", "moss", "pebbles", "leaf_litter", "pine_litter", "clover" };

    /// <summary>
    /// The piece and shape word that stand in for a classified stack, or
    /// null when the library holds nothing for its kind. (x, y, z) is the
    /// stack's cell in <paramref name="voxels"/>; the world cell seeds the
    /// pick.
    /// </summary>
    public static (FloraPiece Piece, uint Shape)? PickStamped(IVoxelReader voxels, FloraLibrary library,
        FloraStack stack, int x, int y, int z, int worldX, int worldY, int worldZ)
    {
        if (!stack.IsPlant) return null;
        var roll = FloraHash.Of(worldX, worldY, worldZ, 1);

        FloraPiece piece;
        if (stack.Kind == FloraKind.LeafClump)
        {
            if (!library.HasClumps) return null;
            // A side is closed where another leaf voxel touches it, so joined clumps meet flat.
            // Bits 0-4: +x, -x, +z, -z, top.
            var open = 0;
            if (voxels.Get(x + 1, y, z) != BlockType.BushLeaves) open |= 1;
            if (voxels.Get(x - 1, y, z) != BlockType.BushLeaves) open |= 2;
            if (voxels.Get(x, y, z + 1) != BlockType.BushLeaves) open |= 4;
            if (voxels.Get(x, y, z - 1) != BlockType.BushLeaves) open |= 8;
            if (voxels.Get(x, y + 1, z) != BlockType.BushLeaves) open |= 16;
            piece = library.Clump((int)(roll >> 1), open);
            if (piece is null) return null;
        }
        else
        {
            var choices = Candidates(stack, library);
            if (choices.Count == 0) return null;
            piece = choices[(int)(roll % (uint)choices.Count)];
        }

        var turns = (int)FloraHash.Of(worldX, worldY, worldZ, 2) & 3;
        // The piece slides only within the room its turned cells leave inside the grain.
        var (minX, maxX, minZ, maxZ) = piece.TurnedBounds(turns);
        var offsetX = Slide(-minX, piece.Grain - 1 - maxX, FloraHash.Of(worldX, worldY, worldZ, 3));
        var offsetZ = Slide(-minZ, piece.Grain - 1 - maxZ, FloraHash.Of(worldX, worldY, worldZ, 4));

        var set = piece.SetForCard(stack.Bloom);
        // Red flowers bloom black in beds: whole squares of ground take the black set together.
        if (stack.Bloom == BlockType.FlowerRed
            && FloraHash.Of(FloorDiv(worldX, BedSize), 0, FloorDiv(worldZ, BedSize), 5) % 100 < BlackPercent)
            set = piece.ColourSets.FirstOrDefault(s => s.Id == "black") ?? set;

        var shape = FloraShape.Pack(turns, offsetX, offsetZ, set?.Index ?? 0);
        return (piece, FloraShape.WithPiece(shape, piece.Index));
    }

    /// <summary>
    /// Stamps every plant whose run starts in the chunk and scatters clutter
    /// on its growable ground; null when the chunk carries no flora.
    /// </summary>
    public static FloraChunk? Build(Chunk chunk, IVoxelReader voxels, ILightReader light, FloraLibrary library)
    {
        if (library is null || library.Pieces.Count == 0) return null;
        var stamped = new SortedDictionary<(int Piece, FloraCategory Category), List<FloraInstance>>();
        var clutter = new SortedDictionary<(int Piece, FloraCategory Category), List<FloraInstance>>();

        for (var y = 0; y < Chunk.Size; y++)
        for (var z = 0; z < Chunk.Size; z++)
        for (var x = 0; x < Chunk.Size; x++)
        {
            if (!Blocks.IsGroundCover(voxels.Get(x, y, z))) continue;
            var stack = FloraStacks.Classify(voxels, x, y, z, library);
            // A run belongs to the chunk that holds its base, and is stamped once, from there.
            if (!stack.IsPlant || stack.BaseY != y) continue;
            int wx = chunk.OriginX + x, wy = chunk.OriginY + y, wz = chunk.OriginZ + z;
            if (PickStamped(voxels, library, stack, x, y, z, wx, wy, wz) is not { } pick) continue;
            Add(stamped, pick.Piece.Index, stack.Category, wx, wy, wz, pick.Shape, LightWord(light, x, y, z));
        }

        if (chunk.HasGrowable)
        {
            for (var z = 0; z < Chunk.Size; z++)
            for (var x = 0; x < Chunk.Size; x++)
            {
                if (!chunk.TryGrowable(x, z, out var groundY, out var bank)) continue;
                var y = groundY + 1;
                // Clutter lies only on bare ground: a plant or anything else on it keeps it off.
                if (voxels.Get(x, y, z) != BlockType.Air) continue;
                int wx = chunk.OriginX + x, wy = chunk.OriginY + y, wz = chunk.OriginZ + z;
                var roll = FloraHash.Of(wx, wy, wz, 6);
                if (roll % ClutterOdds != 0) continue;

                var choices = bank
                    ? library.Species("pebbles_river")
                    : GroundClutter.SelectMany(library.Species).ToList();
                if (choices.Count == 0) continue;
                var piece = choices[(int)((roll / ClutterOdds) % (uint)choices.Count)];
                var turns = (int)FloraHash.Of(wx, wy, wz, 2) & 3;
                var set = bank ? piece.SetNamed("river") : piece.SetForCard(voxels.Get(x, groundY, z));
                var shape = FloraShape.WithPiece(FloraShape.Pack(turns, 0, 0, set?.Index ?? 0), piece.Index);
                Add(clutter, piece.Index, piece.Category, wx, wy, wz, shape, LightWord(light, x, y, z));
            }
        }

        var instances = new List<FloraInstance>();
        var runs = new List<FloraRun>();
        foreach (var (key, list) in stamped)
        {
            runs.Add(new FloraRun(key.Piece, key.Category, true, instances.Count, list.Count));
            instances.AddRange(list);
        }
        var stampedCount = instances.Count;
        foreach (var (key, list) in clutter)
        {
            runs.Add(new FloraRun(key.Piece, key.Category, false, instances.Count, list.Count));
            instances.AddRange(list);
        }

        if (instances.Count == 0) return null;
        return new FloraChunk(chunk.OriginX, chunk.OriginY, chunk.OriginZ, instances.ToArray(), runs.ToArray(), stampedCount);
    }

    /// <summary>The pieces a stack's kind is drawn with, narrowed to those no taller than the stack.</summary>
    private static IReadOnlyList<FloraPiece> Candidates(FloraStack stack, FloraLibrary library)
    {
        IReadOnlyList<FloraPiece> Either(string own, string fallback)
        {
            var pieces = library.Species(own);
            return pieces.Count > 0 ? pieces : library.Species(fallback);
        }

        var pieces = stack.Kind switch
        {
            FloraKind.GrassTuft => library.Species("grass_tuft"),
            FloraKind.GrassTall => library.Species("grass_tall"),
            FloraKind.DryTuft => library.Species("dry_tuft"),
            FloraKind.Wheat => Either("wheat", "dry_tuft"),
            FloraKind.Fern => Either("fern", "fern_small"),
            FloraKind.Mushrooms => library.Species("mushrooms"),
            FloraKind.Reeds => library.Species("reeds"),
            FloraKind.FlowerLow => Either("flower_low", "flower_cluster"),
            FloraKind.FlowerStemmed => Either("flower_stemmed", "flower_spire"),
            FloraKind.BushBloom => library.Species("bush_bloom"),
            // The desert grows both its kinds side by side.
            FloraKind.DesertPlant => library.Species("desert_shrub").Concat(library.Species("dead_bush")).ToList(),
            _ => Array.Empty<FloraPiece>(),
        };

        // A piece stands for the stack's own cells: a quarter grain of headroom, no more.
        var fitting = pieces.Where(p => p.HeightCells <= stack.Height * p.Grain + p.Grain / 4).ToList();
        return fitting.Count > 0 ? fitting : pieces;
    }

    /// <summary>A hashed slide within low..high, or none when there is no room.</summary>
    private static int Slide(int low, int high, uint roll)
    {
        low = Math.Max(low, -32);
        high = Math.Min(high, 31);
        return high < low ? 0 : low + (int)(roll % (uint)(high - low + 1));
    }

    private static int FloorDiv(int value, int size) => value >= 0 ? value / size : (value - size + 1) / size;

    /// <summary>The light word of a plant's cell, as the cards carry it: sky, and block light above it.</summary>
    private static uint LightWord(ILightReader light, int x, int y, int z)
        => (uint)(light.Sky(x, y, z) | (light.Block(x, y, z) << 8));

    private static void Add(SortedDictionary<(int Piece, FloraCategory Category), List<FloraInstance>> groups,
        int piece, FloraCategory category, int x, int y, int z, uint shape, uint light)
    {
        if (!groups.TryGetValue((piece, category), out var list))
            groups[(piece, category)] = list = new List<FloraInstance>();
        list.Add(new FloraInstance { X = x, Y = y, Z = z, Shape = shape, Light = light });
    }
}
