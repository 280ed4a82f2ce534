namespace Belnozo.World.Features;

/// <summary>
/// The seeded random stream behind every planned structure, name and layout.
/// </summary>
/// <remarks>
/// An xorshift64* generator: the same seed gives the same draws in the same order on every
/// machine, so a seed always plans the same world. Callers keep seeds odd (<c>| 1</c>); a zero
/// seed is moved to a fixed non-zero state, since xorshift never leaves zero.
/// </remarks>
public sealed class StructureRandom
{
    private ulong _state;

    public StructureRandom(ulong seed)
    {
        _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
    }

    private ulong NextBits()
    {
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        return _state * 0x2545F4914F6CDD1DUL;
    }

    /// <summary>A whole 64-bit draw, for seeding the next stream down.</summary>
    public ulong Next() => NextBits();

    /// <summary>A draw in [0, <paramref name="max"/>); 0 when max is 0 or less.</summary>
    public int Next(int max) => max <= 0 ? 0 : (int)((NextBits() >> 33) % (ulong)max);

    /// <summary>A draw in [<paramref name="min"/>, <paramref name="max"/>).</summary>
    public int Next(int min, int max) => max <= min ? min : min + (int)((NextBits() >> 1) % (ulong)((long)max - min));

    /// <summary>A draw in [<paramref name="min"/>, <paramref name="max"/>), upper bound excluded.</summary>
    public int Range(int min, int max) => Next(min, max);

    /// <summary>A uniform value in [0, 1).</summary>
    public float Unit() => (NextBits() >> 40) * (1f / (1 << 24));

    /// <summary>True with probability <paramref name="p"/>.</summary>
    public bool Chance(float p) => Unit() < p;
}
