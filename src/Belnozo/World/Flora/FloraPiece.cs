using System.Numerics;

namespace Belnozo.World.Flora;

/// <summary>
/// One authored room piece — a small voxel cellscape proportioned by <see cref="Footprint"/> and styled by its
/// <see cref="ColourSets"/>.
/// </summary>
public sealed class FloraPiece
{
    /// <summary>Piece identifier, e.g. "rack_wide".</summary>
    public required string Id { get; init; }
    /// <summary>Furnishing family, e.g. "rack" or "cask".</summary>
    public required string Species { get; init; }
    /// <summary>Which pool the piece belongs to.</summary>
    public required FloraCategory Category { get; init; }
    /// <summary>
    /// Footprint in grain units. <c>1</c> spans one grain; <c>2</c> reaches half a grain past each side of it.
    /// </summary>
    public required int Footprint { get; init; }
    /// <summary>How tall the cellscape stands, in cells.</summary>
    public required int HeightCells { get; init; }
    /// <summary>Whether the piece throws a shadow.</summary>
    public required bool CastsShadow { get; init; }
    /// <summary>How much the piece sways, 0..1.</summary>
    public required float Sway { get; init; }
    /// <summary>Quad budget for the piece's mesh.</summary>
    public required int QuadBudget { get; init; }
    /// <summary>What the piece is made of.</summary>
    public required FloraCell[] Cells { get; init; }
    /// <summary>The piece's colour variants, in authored order.</summary>
    public required FloraColourSet[] ColourSets { get; init; }

    /// <summary>The piece's index in <see cref="FloraCatalog.Pieces"/>; assigned when the catalog is built.</summary>
    public int Index { get; internal set; }

    /// <summary>
    /// The lowest cell coordinate the footprint reaches: half a grain below zero for a wide piece, else zero.
    /// </summary>
    public int MinCell => Footprint == 2 ? -Grain / 2 : 0;

    /// <summary>
    /// The highest cell coordinate the footprint reaches. With Grain 16, a wide piece spans -8..23
    /// and a narrow one 0..15.
    /// </summary>
    public int MaxCell => Footprint == 2 ? Grain + Grain / 2 - 1 : Grain - 1;

    /// <summary>The colour set drawn for a surface of this card type — the one mapped to it, else the first authored.</summary>
    public FloraColourSet SetForCard(BlockType card)
    {
        // The first matching set wins. Sets with a null Card never match.
        foreach (var set in ColourSets) if (set.Card == card) return set;
        // This returns null when the piece has no colour sets.
        return ColourSets.Length > 0 ? ColourSets[0] : null;
    }

    /// <summary>The authored colour set named <paramref name="id"/>, else the first authored.</summary>
    public FloraColourSet SetNamed(string id)
    {
        // Ids are compared with ordinal string equality, and the first match wins.
        foreach (var set in ColourSets) if (set.Id == id) return set;
        return ColourSets.Length > 0 ? ColourSets[0] : null;
    }

    /// <summary>
    /// The cells' bounds after the piece is turned through <paramref name="turns"/> quarter-turns about the grain-local
    /// vertical.
    /// </summary>
    public (int MinX, int MaxX, int MinZ, int MaxZ) TurnedBounds(int turns)
    {
        // With no cells, the loop never runs and the bounds come back inverted, Min at
        // int.MaxValue and Max at int.MinValue.
        int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
        foreach (var c in Cells)
        {
            // Cells of a wide piece can lie outside 0..Grain-1. They still turn about the same
            // grain centre, so the bounds can be negative.
            var (x, z) = Turn(c.X, c.Z, turns, Grain);
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        return (minX, maxX, minZ, maxZ);
    }

    /// <summary>The footprint cell <c>(x,z)</c> occupies after quarter-turns about the grain-local vertical.</summary>
    public static (int X, int Z) Turn(int x, int z, int turns, int grain)
    {
        // Masking with 3 keeps any turn count, even a negative one, to 0..3 steps, so -1 gives
        // three quarter-turns and 4 gives none.
        for (int i = 0; i < (turns & 3); i++)
        {
            // Each step maps (x,z) to (grain-1-z, x), turning about the grain centre: with grain
            // 16, (0,0) goes to (15,0), then (15,15), then (0,15).
            int nx = grain - 1 - z;
            z = x;
            x = nx;
        }
        return (x, z);
    }

    public override string ToString() => Id;

    /// <summary>Open sides of the placement; -1 when unset.</summary>
    public int OpenSides { get; init; } = -1;

    /// <summary>Variant of the placement; -1 when unset.</summary>
    public int Variant { get; init; } = -1;

    /// <summary>Cells per grain.</summary>
    public int Grain { get; init; } = 16;
}
