namespace Belnozo.World.Flora;

/// <summary>
/// A block's fixed draw for flora: the same coordinates and salt always give the same word, so a
/// plant's tint never changes between meshings.
/// </summary>
public static class FloraHash
{
    /// <summary>The coordinates and salt spread and mixed into one 32-bit word.</summary>
    public static uint Of(int x, int y, int z, int salt)
    {
        uint h = unchecked((uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u ^ (uint)salt * 2654435761u);
        h ^= h >> 16;
        h = unchecked(h * 0x7feb352du);
        h ^= h >> 15;
        h = unchecked(h * 0x846ca68bu);
        h ^= h >> 16;
        return h;
    }
}
