/*
 * Packs quarter turns, two signed offsets and a colour set into the low 20 bits and a piece index
 * into the top 12, with getters that unpack each field.
 */
namespace Belnozo.World.Flora;

/// One instance's orientation, offset and colour set, and its piece index,
/// packed in 32 bits.
public static class FloraShape
{
    public const int MaxPieces = 4096;

    /// <summary>
    /// Offsets are biased by 32 into six bits, so -32..31 round-trip; e.g. offsetX -3 stores 29 and
    /// OffsetX reads 29 - 32 = -3.
    /// </summary>
    public static uint Pack(int turns, int offsetX, int offsetZ, int colourSet)
        => (uint)((turns & 3) | ((offsetX + 32) & 0x3F) << 2
                              | ((offsetZ + 32) & 0x3F) << 8
                              | ((colourSet & 0x3F) << 14));

    /// <summary>
    /// Only bits 20 and up are replaced, so the other fields survive, and pieces wrap modulo
    /// MaxPieces.
    /// </summary>
    public static uint WithPiece(uint shape, int piece)
        => (shape & 0x000FFFFFu) | (uint)((piece & (MaxPieces - 1)) << 20);

    public static int Turns(uint shape) => (int)shape & 3;
    public static int OffsetX(uint shape) => (int)((shape >> 2) & 0x3F) - 32;
    public static int OffsetZ(uint shape) => (int)((shape >> 8) & 0x3F) - 32;
    public static int ColourSet(uint shape) => (int)(shape >> 14) & 0x3F;
    public static int Piece(uint shape) => (int)(shape >> 20);
}
