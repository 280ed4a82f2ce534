namespace Belnozo.World;

/// <summary>
/// Seeded gradient noise and coordinate hashes for world generation.
/// </summary>
/// <remarks>
/// Everything here is a pure function of the seed and the coordinates: the same seed always gives
/// the same field, on every machine, so a world can be regenerated column by column. Perlin2 and
/// the fractal sums are signed (roughly -1..1); the hashes are uniform in [0, 1).
/// </remarks>
public sealed class Noise
{
    // Twelve gradient directions around the circle, the classic Perlin set folded into 2D.
    private static readonly float[] GradX = { 1f, -1f, 1f, -1f, 1f, -1f, 1f, -1f, 0.7071f, -0.7071f, 0.7071f, -0.7071f };
    private static readonly float[] GradZ = { 1f, 1f, -1f, -1f, 0f, 0f, 0f, 0f, 0.7071f, 0.7071f, -0.7071f, -0.7071f };

    private readonly byte[] _perm = new byte[512];

    public Noise(int seed)
    {
        var p = new byte[256];
        for (var i = 0; i < 256; i++) p[i] = (byte)i;
        // Fisher-Yates driven by a splitmix stream of the seed, so one seed always gives one table.
        var state = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL + 0x632BE59BD9B4E019UL;
        for (var i = 255; i > 0; i--)
        {
            state = Mix(state + 0x9E3779B97F4A7C15UL);
            var j = (int)(state % (ulong)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (var i = 0; i < 512; i++) _perm[i] = p[i & 255];
    }

    /// <summary>Classic 2D gradient noise, about -1..1, zero on every integer lattice point.</summary>
    public float Perlin2(float x, float z)
    {
        var fx = MathF.Floor(x);
        var fz = MathF.Floor(z);
        var ix = (int)fx & 255;
        var iz = (int)fz & 255;
        x -= fx;
        z -= fz;
        // Every terrain sample runs through here some thirty times, so the fade, the four corner
        // gradients and the blends are written out in place: the same sums in the same order.
        var u = x * x * x * (x * (x * 6f - 15f) + 10f);
        var v = z * z * z * (z * (z * 6f - 15f) + 10f);
        var perm = _perm;
        var gx = GradX;
        var gz = GradZ;
        int a = perm[ix], b = perm[ix + 1];
        int aa = perm[a + iz] % 12, ab = perm[a + iz + 1] % 12;
        int ba = perm[b + iz] % 12, bb = perm[b + iz + 1] % 12;
        float xb = x - 1f, zb = z - 1f;
        float gaa = gx[aa] * x + gz[aa] * z;
        float gba = gx[ba] * xb + gz[ba] * z;
        float gab = gx[ab] * x + gz[ab] * zb;
        float gbb = gx[bb] * xb + gz[bb] * zb;
        float x1 = gaa + (gba - gaa) * u;
        float x2 = gab + (gbb - gab) * u;
        // The twelve-direction set peaks a little past 1/sqrt(2); the scale brings it to about ±1.
        return (x1 + (x2 - x1) * v) * 1.41f;
    }

    /// <summary>
    /// Fractal sum of <see cref="Perlin2"/>: each octave <paramref name="lacunarity"/> times finer
    /// and <paramref name="gain"/> times weaker, normalised back to about -1..1.
    /// </summary>
    public float Fbm2(float x, float z, int octaves = 4, float lacunarity = 2f, float gain = 0.5f)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        for (var o = 0; o < octaves; o++)
        {
            sum += amp * Perlin2(x, z);
            norm += amp;
            amp *= gain;
            x *= lacunarity;
            z *= lacunarity;
        }
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>
    /// Fractal sum whose octaves are each turned and shifted against the last, so the lattice's
    /// grain does not line up from one octave to the next. About -1..1.
    /// </summary>
    public float FbmR(float x, float z, int octaves)
    {
        // About 37 degrees per octave.
        const float Cos = 0.8f, Sin = 0.6f;
        float sum = 0f, amp = 1f, norm = 0f;
        for (var o = 0; o < octaves; o++)
        {
            sum += amp * Perlin2(x, z);
            norm += amp;
            amp *= 0.5f;
            var rx = (x * Cos - z * Sin) * 2f + 17.13f;
            var rz = (x * Sin + z * Cos) * 2f - 9.71f;
            x = rx;
            z = rz;
        }
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>A uniform value in [0, 1) for an integer point and a seed.</summary>
    public static float Hash2(int x, int z, int seed)
    {
        var h = (ulong)(uint)x * 0x9E3779B97F4A7C15UL
              ^ (ulong)(uint)z * 0xC2B2AE3D27D4EB4FUL
              ^ (ulong)(uint)seed * 0x165667B19E3779F9UL;
        return ToUnit(Mix(h));
    }

    /// <summary>A uniform value in [0, 1) for an integer point in space and a seed.</summary>
    public static float Hash3(int x, int y, int z, int seed)
    {
        var h = (ulong)(uint)x * 0x9E3779B97F4A7C15UL
              ^ (ulong)(uint)y * 0xD6E8FEB86659FD93UL
              ^ (ulong)(uint)z * 0xC2B2AE3D27D4EB4FUL
              ^ (ulong)(uint)seed * 0x165667B19E3779F9UL;
        return ToUnit(Mix(h));
    }

    private static float ToUnit(ulong h) => (h >> 40) * (1f / (1 << 24));

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
