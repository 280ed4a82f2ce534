using NAudio.Wave;

namespace Belnozo.Audio;

/// <summary>Two-stage one-pole low-pass that gives music a muffled sound:
/// 0 = fully open, 1 = fully muffled. The cutoff moves on a log-frequency line, so
/// the sweep sounds even; a linear sweep would jump almost all at once.
/// The volatile amount can be set from another thread while Read runs on the
/// audio thread.</summary>
public sealed class MuffleSampleProvider : ISampleProvider
{
    public const float OpenHz = 18000f;
    public const float MuffledHz = 320f;

    private readonly ISampleProvider _source;
    private readonly float[] _state;
    public volatile float Amount;

    public MuffleSampleProvider(ISampleProvider source)
    {
        _source = source;
        // Two filter states per channel, one for each cascaded stage; at least one channel so a
        // zero-channel format cannot leave the array empty.
        _state = new float[Math.Max(1, source.WaveFormat.Channels) * 2];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        int channels = Math.Max(1, WaveFormat.Channels);
        float amount = Math.Clamp(Amount, 0f, 1f);
        // Near zero the filter is bypassed, so the open end costs nothing and leaves the samples
        // untouched.
        if (amount <= 0.001f)
        {
            // Keep the state near the live signal, so the sweep closes from where
            // the music is instead of from wherever the filter went cold.
            if (n >= channels)
                for (int c = 0; c < channels; c++)
                    _state[c * 2] = _state[c * 2 + 1] = buffer[offset + n - channels + c];
            return n;
        }

        // Log interpolation: amount 0.5 gives sqrt(18000 * 320), about 2400 Hz, rather than the
        // linear midpoint near 9160 Hz.
        float hz = MathF.Exp(MathF.Log(OpenHz) + (MathF.Log(MuffledHz) - MathF.Log(OpenHz)) * amount);
        // One-pole coefficient from the cutoff; a sample rate of zero is read as 1 to avoid
        // dividing by zero.
        float a = 1 - MathF.Exp(-MathF.Tau * hz / MathF.Max(1, WaveFormat.SampleRate));

        for (int i = 0; i < n; i++)
        {
            // Samples are interleaved, so the index modulo the channel count picks the channel
            // state.
            int c = i % channels;
            float x = buffer[offset + i];
            float s1 = _state[c * 2] + a * (x - _state[c * 2]);
            float s2 = _state[c * 2 + 1] + a * (s1 - _state[c * 2 + 1]);
            _state[c * 2] = s1;
            _state[c * 2 + 1] = s2;
            buffer[offset + i] = s2;
        }
        return n;
    }
}
