using System.Text;

namespace Belnozo.Items;

// a small hash of integers, stable across runs and machines, for the kind of tiny draw that must repeat
public static class StableHash
{
    /// <summary>
    /// FNV-1a 32-bit constants; changing either one changes every draw made from these hashes.
    /// </summary>
    private const uint Offset = 2166136261;
    private const uint Prime = 16777619;

    public static int Of(params int[] parts)
    {
        uint hash = Offset;
        // Each int is fed low byte first, so the result does not depend on the machine's byte
        // order.
        foreach (int part in parts)
            for (int shift = 0; shift < 32; shift += 8)
                hash = (hash ^ (uint)((part >> shift) & 0xFF)) * Prime;
        // The cast keeps the bits, so the result can be negative; callers drawing an index have to
        // allow for that.
        return (int)hash;
    }

    // a hash of a word, for the tiny draw that must land the same way every time.
    // Lower-cased first, so the draw cannot change with a file's case
    public static int Of(string text)
    {
        uint hash = Offset;
        // Text is read as UTF-8 bytes, so the result is the same on every platform.
        foreach (byte b in Encoding.UTF8.GetBytes(text.ToLowerInvariant()))
            hash = (hash ^ b) * Prime;
        return (int)hash;
    }

    public static int Of(string text, params int[] parts)
    {
        // The word's hash goes first, so ("a", 1) and a bare (1) hash differently.
        int[] all = new int[1 + parts.Length];
        all[0] = Of(text);
        parts.CopyTo(all, 1);
        return Of(all);
    }
}
