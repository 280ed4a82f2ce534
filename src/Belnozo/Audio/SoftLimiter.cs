/*
 * Passes samples through unchanged up to the knee magnitude of 0.90 and compresses anything beyond
 * it toward, but never reaching, full scale, working in place on the buffer the wrapped source
 * filled.
 */
using NAudio.Wave;

namespace Belnozo.Audio;

/// <summary>Transparent below the knee; smooths peaks above it.</summary>
public sealed class SoftLimiter : ISampleProvider
{
    public const float Knee = 0.90f;
    private ISampleProvider _source;
    public SoftLimiter(ISampleProvider source) { _source = source; }
    public WaveFormat WaveFormat => _source.WaveFormat;
    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        for (int i = offset; i < offset + n; i++)
        {
            float v = buffer[i];
            if (v > Knee || v < -Knee) buffer[i] = Shape(v);
        }
        return n;
    }
    public static float Shape(float v)
    {
        float a = MathF.Abs(v);
        if (a <= Knee) return v;
        // The excess above the knee is scaled into the 0.1 headroom by tanh, so 1.0 gives 0.9 +
        // 0.1·tanh(1) ≈ 0.976, and the sign is restored afterwards.
        return MathF.CopySign(Knee + (1f - Knee) * MathF.Tanh((a - Knee) / (1f - Knee)), v);
    }
}
