using System.Numerics;
using Belnozo.Core;

namespace Belnozo.Audio.Nature;

/// <summary>Deterministic noise — the same seed makes the same day.</summary>
internal sealed class NatureRandom
{
    private ulong _s0, _s1;

    public NatureRandom(ulong seed)
    {
        // Two SplitMix draws from the one seed fill the two state words; an all-zero state would
        // make every later output zero, so one bit is forced on.
        _s0 = SplitMix(ref seed); _s1 = SplitMix(ref seed);
        if ((_s0 | _s1) == 0) _s1 = 1;
    }

    private static ulong SplitMix(ref ulong x)
    {
        x += 0x9E3779B97F4A7C15;
        var z = x;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    public ulong Next()
    {
        var s1 = _s0; var s0 = _s1;
        _s0 = s0; s1 ^= s1 << 23;
        _s1 = s1 ^ s0 ^ (s1 >> 17) ^ (s0 >> 26);
        return _s1 + s0;
    }

    /// <summary>
    /// The top 24 bits fill a float mantissa exactly, so the result lies in [0, 1) and never
    /// reaches 1.
    /// </summary>
    public float Float() => (Next() >> 40) * (1f / 16777216f);
    public float Signed() => Float() * 2f - 1f;
    public float Range(float low, float high) => low + (high - low) * Float();
    /// <summary>
    /// Uniform in the logarithm, so each octave between low and high is equally likely; low must be
    /// non-zero and share the sign of high.
    /// </summary>
    public float LogRange(float low, float high) => low * MathF.Pow(high / low, Float());
    /// <summary>
    /// A count of zero or one always gives 0 and takes no draw, so such calls leave the stream
    /// where it was.
    /// </summary>
    public int Int(int count) => count <= 1 ? 0 : (int)((Next() >> 33) % (ulong)count);
    public bool Chance(float p) => Float() < p;

    /// <summary>Rough unit-variance Gaussian from four uniforms.</summary>
    public float Gauss() => (Float() + Float() + Float() + Float() - 2f) * 1.7320508f;

    /// <summary>Exponential wait with the given mean, seconds.</summary>
    public float Wait(float mean) => -mean * MathF.Log(1f - Float() * 0.9999f);
}

internal struct OnePole
{
    public float A;
    public float Y;
    public static float Coefficient(float hz, int rate = NatureDsp.Rate) =>
        1f - MathF.Exp(-MathF.Tau * MathF.Max(1f, hz) / rate);
    public void Set(float hz, int rate = NatureDsp.Rate) => A = Coefficient(hz, rate);
    public float Low(float x) => Y += (x - Y) * A;
    /// <summary>
    /// Shares state with Low, so one OnePole should be used as either a low or a high pass, not
    /// both.
    /// </summary>
    public float High(float x) => x - Low(x);
}

internal struct Biquad
{
    private float _b0, _b1, _b2, _a1, _a2, _z1, _z2;

    public float Process(float x)
    {
        var y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return y;
    }

    public void Reset() => _z1 = _z2 = 0;

    private static (float Cos, float Alpha) Prep(float hz, float q, int rate)
    {
        // Cutoffs are kept between 5 Hz and 45% of the rate, below Nyquist, where the coefficients
        // stay well defined.
        hz = Math.Clamp(hz, 5f, rate * 0.45f);
        var w = MathF.Tau * hz / rate;
        // Q is floored at 0.05 so a zero Q cannot divide by zero.
        return (MathF.Cos(w), MathF.Sin(w) / (2 * MathF.Max(0.05f, q)));
    }

    private void Store(float b0, float b1, float b2, float a0, float a1, float a2)
    {
        // Every coefficient is divided by a0 so Process can treat the leading feedback term as 1.
        var n = 1f / a0;
        _b0 = b0 * n; _b1 = b1 * n; _b2 = b2 * n; _a1 = a1 * n; _a2 = a2 * n;
    }

    public void Lowpass(float hz, float q = 0.7071f, int rate = NatureDsp.Rate)
    {
        var (c, a) = Prep(hz, q, rate);
        Store((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + a, -2 * c, 1 - a);
    }

    public void Highpass(float hz, float q = 0.7071f, int rate = NatureDsp.Rate)
    {
        var (c, a) = Prep(hz, q, rate);
        Store((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + a, -2 * c, 1 - a);
    }

    public void Bandpass(float hz, float q, int rate = NatureDsp.Rate)
    {
        var (c, a) = Prep(hz, q, rate);
        Store(a, 0, -a, 1 + a, -2 * c, 1 - a);
    }

    public void Peak(float hz, float q, float gainDb, int rate = NatureDsp.Rate)
    {
        var (c, a) = Prep(hz, q, rate);
        // Dividing by 40 takes the square root of the linear gain, which is split between
        // numerator and denominator; 6 dB gives about 1.41.
        var gain = MathF.Pow(10, gainDb / 40f);
        Store(1 + a * gain, -2 * c, 1 - a * gain,
              1 + a / gain, -2 * c, 1 - a / gain);
    }
}

/// <summary>Pink noise — equal energy per octave, the floor of every outdoor scene.</summary>
internal struct Pink
{
    private float _b0, _b1, _b2;

    public float Next(float white)
    {
        // Three leaky integrators at spread time constants plus some direct white sum to an
        // approximate 1/f spectrum; 0.22 scales the sum back toward unit level.
        _b0 = 0.99765f * _b0 + white * 0.0990460f;
        _b1 = 0.96300f * _b1 + white * 0.2965164f;
        _b2 = 0.57000f * _b2 + white * 1.0526913f;
        return (_b0 + _b1 + _b2 + white * 0.1848f) * 0.22f;
    }
}

/// <summary>Brown noise — a walk, the shape of wind gusting over a landscape.</summary>
internal struct Brown
{
    private float _y;
    public float Next(float white)
    {
        // The division by 1.02 leaks the walk back toward zero so it cannot wander without bound;
        // 3.5 restores a usable level.
        _y = (_y + 0.02f * white) / 1.02f;
        return _y * 3.5f;
    }
}

/// <summary>
/// A value that wanders and is pulled back toward its centre, so it never
/// sits still and never explodes — slow enough that nobody hears it move.
/// </summary>
internal struct Drift
{
    public float Value;
    private float _centre, _pull, _spread;

    public Drift(float centre, float seconds, float spread)
    {
        Value = centre; _centre = centre;
        _pull = 1f / MathF.Max(0.01f, seconds);
        _spread = spread;
    }

    public float Step(float dt, NatureRandom random)
    {
        // The exact discrete-time answer, not the Euler one: with dt near
        // `seconds` Euler inverts the drift every step, so large `dt` would
        // silently behave nothing like the named timescale.
        var alpha = MathF.Exp(-_pull * dt);
        // This noise scale keeps the long-run spread at `spread` whatever dt is: with alpha near 1
        // little noise enters each step.
        var noise = _spread * MathF.Sqrt(MathF.Max(0f, 1 - alpha * alpha));
        Value = _centre + (Value - _centre) * alpha + noise * random.Gauss();
        return Value;
    }
}

/// <summary>Shared constants and small helpers.</summary>
internal static class NatureDsp
{
    public const int Rate = 44100;
    public const int Block = 32;

    public static float Db(float db) => MathF.Pow(10, db / 20f);

    /// <summary>Smoothstep ease — the amplitude swell at both ends of a call.</summary>
    public static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    /// <summary>Constant-power pan, -1 left to 1 right.</summary>
    public static (float Left, float Right) Pan(float pan)
    {
        var a = (Math.Clamp(pan, -1f, 1f) + 1) * MathF.PI * 0.25f;
        return (MathF.Cos(a), MathF.Sin(a));
    }
}
