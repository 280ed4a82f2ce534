using System;

namespace Belnozo.World.Rivers;

/// <summary>
/// A lake shore edge packed into one value: the cell's X and Z, and whether the edge runs along Z.
/// <see cref="Pack"/> builds one.
/// </summary>
public readonly record struct ShoreEdge(uint Packed)
{
    private const int Bits = 15;
    private const uint Mask = (1u << Bits) - 1;

    public int CellX => (int)(Packed >> 16 & Mask);
    public int CellZ => (int)(Packed >> 1 & Mask);
    public bool AlongZ => (Packed & 1) != 0;

    public static ShoreEdge Pack(int cellX, int cellZ, bool alongZ)
    {
        // The uint cast sends negative cells above Mask, so they are rejected along with values
        // over 32767.
        if ((uint)cellX > Mask || (uint)cellZ > Mask)
        {
            throw new ArgumentOutOfRangeException(nameof(cellX),
                $"a lake shore edge at cell ({cellX}, {cellZ}) does not fit in {Bits} bits a side. The box is bigger " +
                "than this packing allows: widen ShoreEdge to two ints and re-measure §3.12's retained row.");
        }

        // Bit 0 holds alongZ, bits 1 to 15 hold Z and bits 16 to 30 hold X, so fields never
        // overlap; cell (3, 5) along Z packs to 0x3000B.
        return new ShoreEdge((uint)(cellX << 16 | cellZ << 1 | (alongZ ? 1 : 0)));
    }
}
