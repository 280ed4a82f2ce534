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
        var u = Fade(x);
        var v = Fade(z);
        var aa = _perm[_perm[ix] + iz];
        var ab = _perm[_perm[ix] + iz + 1];
        var ba = _perm[_perm[ix + 1] + iz];
        var bb = _perm[_perm[ix + 1] + iz + 1];
        var x1 = Lerp(Grad(aa, x, z), Grad(ba, x - 1f, z), u);
        var x2 = Lerp(Grad(ab, x, z - 1f), Grad(bb, x - 1f, z - 1f), u);
        // The twelve-direction set peaks a little past 1/sqrt(2); the scale brings it to about ±1.
        return Lerp(x1, x2, v) * 1.41f;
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

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float Grad(int hash, float x, float z)
    {
        var g = hash % 12;
        return GradX[g] * x + GradZ[g] * z;
    }
}
