namespace Belnozo.Audio.Nature;

/// <summary>
/// A cloud of bubbles, one sample at a time: each bubble is a decaying sine whose pitch rises as
/// it nears the surface, born at random at an average <see cref="Rate"/> per second. Bigger bubbles
/// ring lower, louder and longer. Every setting may change between samples.
/// </summary>
internal sealed class BubbleCloud
{
    private const int Voices = 24;

    /// <summary>0 gives sizes even across the octaves; towards 1 the cloud leans to big, low bubbles.</summary>
    public float SizeWeight { get; set; } = 0.5f;
    /// <summary>Bubbles born per second, on average.</summary>
    public float Rate { get; set; } = 200f;
    /// <summary>The pitch of the biggest bubble.</summary>
    public float LowHz { get; set; } = 400f;
    /// <summary>The pitch of the smallest bubble.</summary>
    public float HighHz { get; set; } = 3500f;
    /// <summary>How far the pitch rises over the bubble's ring, as a share of its damping; each
    /// bubble draws its own between these two.</summary>
    public float RiseLow { get; set; } = 0.1f;
    public float RiseHigh { get; set; } = 0.3f;

    private readonly NatureRandom _random;
    private readonly float[] _phase = new float[Voices];
    private readonly float[] _hz = new float[Voices];
    private readonly float[] _rise = new float[Voices];
    private readonly float[] _amp = new float[Voices];
    private readonly float[] _decay = new float[Voices];
    private readonly float[] _age = new float[Voices];

    public BubbleCloud(ulong seed) => _random = new NatureRandom(seed);

    public float Next()
    {
        const float dt = 1f / NatureDsp.Rate;
        if (_random.Chance(Rate * dt)) Spawn();
        float sum = 0f;
        for (int v = 0; v < Voices; v++)
        {
            if (_amp[v] <= 0f) continue;
            // The pitch climbs linearly with age: f(t) = f0 (1 + rise t).
            float hz = _hz[v] * (1f + _rise[v] * _age[v]);
            _phase[v] += hz * dt;
            if (_phase[v] >= 1f) _phase[v] -= 1f;
            sum += MathF.Sin(_phase[v] * 2f * MathF.PI) * _amp[v];
            _amp[v] *= _decay[v];
            _age[v] += dt;
            if (_amp[v] < 1e-4f) _amp[v] = 0f;
        }
        return sum;
    }

    private void Spawn()
    {
        int slot = -1;
        float quietest = float.MaxValue;
        for (int v = 0; v < Voices; v++)
        {
            if (_amp[v] <= 0f) { slot = v; break; }
            if (_amp[v] < quietest) { quietest = _amp[v]; slot = v; }
        }
        float low = MathF.Max(1f, LowHz), high = MathF.Max(low, HighHz);
        // Raising the draw to a power above one crowds it toward the low, big end.
        float u = MathF.Pow(_random.Float(), 1f + 3f * Math.Clamp(SizeWeight, 0f, 1f));
        float hz = low * MathF.Pow(high / low, u);
        // Damping per second grows with pitch, so small bubbles are short ticks and big ones ring.
        float damping = 0.043f * hz + 0.0014f * MathF.Pow(hz, 1.5f);
        _hz[slot] = hz;
        _rise[slot] = _random.Range(RiseLow, RiseHigh) * damping;
        _decay[slot] = MathF.Exp(-damping / NatureDsp.Rate);
        _amp[slot] = 0.25f * MathF.Sqrt(low / hz) * _random.Range(0.4f, 1f);
        _phase[slot] = 0f;
        _age[slot] = 0f;
    }
}
