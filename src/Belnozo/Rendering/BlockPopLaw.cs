namespace Belnozo.Rendering;

/// <summary>
/// The law of a popping block, the CPU's copy of weaponfx.glsl's fxPop: when each block pops, how
/// long it stays out, and how it flies. The hash, the timings and the curves are the shader's own,
/// so what the CPU says of a block is what the GPU draws.
/// </summary>
public static class BlockPopLaw
{
    /// <summary>The shortest and longest a pop lasts, in seconds.</summary>
    public const float Shortest = 1.8f, Longest = 2.8f;

    /// <summary>The least time between one block's pops, in seconds.</summary>
    public const float MinEvery = 4f;

    /// <summary>How far out a popped block hovers, in blocks.</summary>
    public const float Height = 4f;

    /// <summary>Seconds to fly off, and to fly back.</summary>
    public const float FlyOff = 0.45f, FlyBack = 0.45f;

    /// <summary>How far a block shakes working loose, in radians, and how many shakes it makes.</summary>
    public const float Wiggle = 0.25f, Wiggles = 2.5f;

    /// <summary>0..1 from a cell and a salt: the shader's fxHash, bit for bit.</summary>
    public static float Hash(int x, int y, int z, uint salt)
    {
        uint h = unchecked((uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u ^ salt * 2654435761u);
        h ^= h >> 13;
        h = unchecked(h * 0x5BD1E995u);
        h ^= h >> 15;
        return (h & 0xFFFFFFu) / 16777216f;
    }

    /// <summary>
    /// One block's beat: the seconds between its pops, how long each lasts, and when its first
    /// begins - never at the rest's start, so no block is out as a rest begins.
    /// </summary>
    public static (float Every, float Lasts, float Start) Schedule(float every, int x, int y, int z)
    {
        float own = MathF.Max(MinEvery, every * (0.6f + 0.8f * Hash(x, y, z, 1u)));
        float lasts = Shortest + (Longest - Shortest) * Hash(x, y, z, 2u);
        return (own, lasts, Hash(x, y, z, 3u) * own);
    }

    /// <summary>Slow, fast, slow: the smootherstep.</summary>
    public static float Ease(float u) => u * u * u * (u * (u * 6f - 15f) + 10f);

    /// <summary>How far along a flight is, 0 to 1, at <paramref name="u"/> of its time.</summary>
    public static float Flight(float u) => Ease(Math.Clamp(u, 0f, 1f));

    /// <summary>The shake of a block working loose, dying away as it goes.</summary>
    public static float Shake(float u) => Wiggle * MathF.Sin(2f * MathF.PI * Wiggles * u) * (1f - u) * (1f - u);

    /// <summary>How many whole turns a block spins where it hovers: two or three.</summary>
    public static int Turns(int x, int y, int z) => 2 + (int)MathF.Floor(Hash(x, y, z, 8u) * 2f);
}
