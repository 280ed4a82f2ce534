using System;

namespace Belnozo.Audio.Nature;

/// <summary>
/// A breeze bed: shaped noise swept by a slow gust drift and a faster
/// flutter, a grass/leaf rustle of short noise grains, little whistles
/// set off by strong gusts, and a faint moan. Stateful: drifters,
/// filters, the rustle's grain schedule, and the whistles all carry across
/// buffers.
/// </summary>
internal sealed class BreezeBed : NatureBed
{
    /// <summary>Reference wind 0..1 below which the bed turns calm.</summary>
    internal const float WindLevel = 0.5f;

    internal const float GroundLevel = 0.5f;

    internal const float OpenForce = 0.5f;

    private readonly BreezeVoice _voice;
    private readonly NatureRandom _random;
    private Drift _gust;
    private Drift _flutter;

    /// <summary>
    /// Each channel has its own noise and colouring filters, so left and right stay uncorrelated
    /// and the bed sounds wide.
    /// </summary>
    private Pink _pinkL, _pinkR;
    private Brown _brownL, _brownR;
    private Biquad _bandL, _bandR;
    private Biquad _topL, _topR;

    // Rustle grains: each a short burst of high-passed noise, panned at
    // random, with their rate following the gust energy.
    private OnePole _rustleHp;
    private float _grainLeft;
    private float _grainAmp;
    private float _grainLength;
    private float _grainPanL;
    private float _grainPanR;
    /// <summary>
    /// This counts the frames already played in the current grain. Divided by _grainLength it gives
    /// the window phase from 0 to 1.
    /// </summary>
    private int _grainAt;

    // The whistle chorus, one narrow filter each with its own pitch drift.
    private readonly Biquad[] _whistleL, _whistleR;
    private readonly Drift[] _whistleHz;

    // The two inharmonic moan modes beating together.
    private Biquad _moan1, _moan2;

    // The eased wind the blocks actually render at.
    private bool _started;
    /// <summary>
    /// The first block replaces this value, so it only matters before any render.
    /// </summary>
    private float _intensity = WindLevel;

    // The top lowpass's current cutoff, so retuning only waits on >25 Hz.
    private float _topSet = -1;

    public BreezeBed(BreezeVoice voice, ulong seed)
    {
        _voice = voice;
        _random = new NatureRandom(seed);
        // Both drifters start at zero, so the first gust comes only from GustFloor and the wind
        // offset.
        _gust = new Drift(0f, voice.GustSeconds, voice.GustSpread);
        _flutter = new Drift(0f, voice.FlutterSeconds, voice.FlutterSpread);
        _topL.Lowpass(voice.Highcut, 0.6f, 44100);
        _topR.Lowpass(voice.Highcut, 0.6f, 44100);
        _rustleHp.Set(voice.RustleHz, 44100);

        _whistleL = new Biquad[voice.Whistles];
        _whistleR = new Biquad[voice.Whistles];
        _whistleHz = new Drift[voice.Whistles];
        for (int k = 0; k < voice.Whistles; k++)
        {
            // Each whistle starts its pitch drift at a random point. Its time scale grows by 3 s
            // per index (6 s, 9 s, 12 s and so on), so the whistles never glide in step.
            _whistleHz[k] = new Drift(_random.Range(-0.5f, 0.5f), 6f + 3f * k, 0.5f);
        }

        // The moan filters are tuned only when a moan is set. Render applies the same guard, so
        // untuned filters are never run.
        if (voice.MoanHz > 0f)
        {
            _moan1.Bandpass(voice.MoanHz, 22f, 44100);
            // The 2.03 ratio keeps the second mode just off the octave, so the two modes beat
            // slowly. At 95 Hz the modes sit at 95 and about 192.9 Hz.
            _moan2.Bandpass(voice.MoanHz * 2.03f, 26f, 44100);
        }
    }

    /// <summary>Renders a buffer in thirty-two-frame blocks, easing the
    /// wind toward the target through every block so a change lands as a
    /// drift.</summary>
    public override void Render(float[] left, float[] right, int frames, float intensity)
    {
        BreezeVoice voice = _voice;
        for (int start = 0; start < frames; start += 32)
        {
            // The last block may be shorter: 100 frames render as 32, 32, 32 and 4. dt is taken
            // from the actual length, so the easing and drift rates do not depend on the buffer
            // size.
            int end = Math.Min(frames, start + 32);
            float dt = (end - start) / 44_100f;
            float target = Math.Clamp(intensity, 0f, 1f);
            // The wind is eased over a couple of seconds; the first block
            // through takes the target directly so a bed first heard
            // mid-storm does not rise from silence.
            if (!_started)
            {
                _intensity = target;
                _started = true;
            }
            // For a full 32-frame block dt is about 0.000726 s, so each block moves about 0.036%
            // of the way. That gives a time constant of about 2 s.
            _intensity += (target - _intensity) * MathF.Min(1f, dt * 0.5f);
            float wind = _intensity;
            // Calm grows as the wind drops below the reference level.
            float calm = Math.Clamp(1f - wind / WindLevel, 0f, 1f);
            float gust = voice.GustFloor + _gust.Step(dt, _random) + _flutter.Step(dt, _random) + 0.25f * (wind - WindLevel);
            // SoftPlus keeps a negative gust from going below the 0.12 floor and bends smoothly
            // into it. A gust of 0 gives SoftPlus about 0.173, so energy is about 0.27.
            float energy = 0.12f + 0.88f * SoftPlus(gust / 0.88f);
            // Gust energy tops out at 1.25.
            energy = MathF.Min(energy, 1.25f);
            float envelope = Math.Clamp(energy, 0f, 1f) * (1f - 0.5f * calm);

            // The sweep is exponential, so equal steps in envelope are equal musical steps. For
            // grass (500 to 1800 Hz) an envelope of 0.5 gives about 949 Hz.
            float frequency = voice.BandLow * MathF.Pow(voice.BandHigh / voice.BandLow, envelope);
            _bandL.Bandpass(frequency, voice.BandQ, 44100);
            // The right band sits 5% higher so the channels do not colour alike.
            _bandR.Bandpass(frequency * 1.05f, voice.BandQ, 44100);
            float gain = MathF.Pow(energy, 1.3f);

            for (int k = 0; k < voice.Whistles; k++)
            {
                // The drift is mapped around 0.5 and clamped, so the pitch never leaves
                // WhistleLow..WhistleHigh before the energy lift.
                float position = Math.Clamp(0.5f + _whistleHz[k].Step(dt, _random) * 0.5f, 0f, 1f);
                float whistle = voice.WhistleLow * MathF.Pow(voice.WhistleHigh / voice.WhistleLow, position) * (1f + 0.15f * energy);
                _whistleL[k].Bandpass(whistle, voice.WhistleQ, 44100);
                _whistleR[k].Bandpass(whistle * 1.01f, voice.WhistleQ, 44100);
            }

            // The excess is capped at 0.6, so the whistle gain tops out at WhistleLevel × 1.44.
            float over = Math.Clamp(energy - voice.WhistleThreshold, 0f, 0.6f);
            float whistles = voice.WhistleLevel * over * over * 4f * (1f - 0.85f * calm);
            float moan = voice.MoanLevel * energy * energy * 0.6f;
            float rustleRate = voice.RustleRate * energy * energy * (1f - 0.4f * calm);
            float rustleBed = 1f - 0.7f * calm;
            // Calm darkens the top end.
            float highcut = voice.Highcut * (1f - 0.55f * calm);
            // Retune the top lowpass only when the cutoff has drifted more
            // than 25 Hz: the per-sample filter does not need a recomputed
            // coefficient every block.
            if (MathF.Abs(highcut - _topSet) > 25f)
            {
                _topL.Lowpass(highcut, 0.6f, 44100);
                _topR.Lowpass(highcut, 0.6f, 44100);
                _topSet = highcut;
            }
            // Full calm halves the level.
            float level = voice.Level * 0.5f * float.Lerp(1f, 0.5f, calm);

            for (int f = start; f < end; f++)
            {
                float noiseL = _random.Signed();
                float noiseR = _random.Signed();
                float texture = _pinkL.Next(noiseL) * voice.PinkMix + _brownL.Next(noiseL) * voice.BrownMix;
                float textureR = _pinkR.Next(noiseR) * voice.PinkMix + _brownR.Next(noiseR) * voice.BrownMix;
                float wide = _bandL.Process(texture) * gain;
                float wideR = _bandR.Process(textureR) * gain;

                // A new grain can start only when the last one has ended. The chance per frame of
                // rustleRate/44100 averages about rustleRate starts per second of idle time.
                if (_grainLeft <= 0f && _random.Float() < rustleRate / 44100f)
                {
                    // A grain lasts 6 to 28 ms, which is about 265 to 1235 frames.
                    _grainLength = _random.Range(0.006f, 0.028f) * 44100f;
                    _grainLeft = _grainLength;
                    _grainAmp = voice.RustleLevel * (0.3f + 0.7f * _random.Float()) * rustleBed;
                    (float panL, float panR) = NatureDsp.Pan(_random.Signed() * 0.8f);
                    _grainPanL = panL;
                    _grainPanR = panR;
                    _grainAt = 0;
                }

                if (_grainLeft > 0f)
                {
                    float phase = _grainAt / _grainLength;
                    _grainAt++;
                    // The half-sine window starts and ends each grain at zero, so grains do not
                    // click.
                    float window = MathF.Sin(MathF.PI * Math.Clamp(phase, 0f, 1f));
                    float grain = _rustleHp.High(_random.Signed()) * window * _grainAmp;
                    wide += grain * _grainPanL;
                    wideR += grain * _grainPanR;
                    _grainLeft--;
                }

                // When whistles are near silent the whistle filters are skipped, and their state
                // holds until the next strong gust.
                if (voice.Whistles > 0 && whistles > 0.0001f)
                {
                    float chorus = 0f;
                    float chorusR = 0f;
                    for (int k = 0; k < voice.Whistles; k++)
                    {
                        chorus += _whistleL[k].Process(texture);
                        chorusR += _whistleR[k].Process(textureR);
                    }
                    wide += chorus * whistles * 2.5f;
                    wideR += chorusR * whistles * 2.5f;
                }

                if (voice.MoanHz > 0f)
                {
                    // The modes are fed from the left and right textures, then summed and sent
                    // equally to both channels, so the moan sits in the centre.
                    float beating = (_moan1.Process(texture) + _moan2.Process(textureR) * 0.5f) * moan * 6f;
                    wide += beating;
                    wideR += beating;
                }

                left[f] = _topL.Process(wide) * level;
                right[f] = _topR.Process(wideR) * level;
            }
        }
    }

    // A smooth ramp: near zero for low inputs, close to the input above;
    // past 8 it passes the input straight through.
    private static float SoftPlus(float x)
    {
        // Above 8 the curve already equals x to within float precision. Returning x early also
        // keeps Exp(4x) from overflowing for large gusts.
        if (x > 8f)
        {
            return x;
        }
        // The factor of 4 sharpens the knee: the ramp bends within about ±0.5 of zero, not ±2.
        return MathF.Log(1f + MathF.Exp(x * 4f)) / 4f;
    }
}
