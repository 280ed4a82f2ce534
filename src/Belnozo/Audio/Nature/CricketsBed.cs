namespace Belnozo.Audio.Nature;

/// <summary>Insect song at ambience distance. Crickets chirp in short trains of tonal pulses,
/// each at its own pitch and place. Their calls come in bouts with silences between, and any
/// trilling insects sound beside them.</summary>
internal sealed class CricketsBed : NatureBed
{
    /// <summary>Crickets are placed between these distances, evenly over the area between
    /// them.</summary>
    internal const float NearMetres = 6f;
    internal const float FarMetres = 16f;

    /// <summary>Linear gain at the near radius.</summary>
    internal const float NearGain = 0.45f;

    /// <summary>How far either side of centre a call can be panned.</summary>
    internal const float Width = 0.5f;

    /// <summary>Calls in one bout, and the silence between bouts in seconds.</summary>
    internal const int BoutMin = 2;
    internal const int BoutMax = 4;
    internal const float SilenceLow = 4f;
    internal const float SilenceHigh = 12f;

    /// <summary>How long a trilling insect sings, and how long it rests, in seconds.</summary>
    private const float TrillLow = 3f;
    private const float TrillHigh = 6f;
    private const float TrillRestLow = 8f;
    private const float TrillRestHigh = 20f;

    /// <summary>How long a pulse takes to rise and to fall: at a few kilohertz even a few
    /// milliseconds is many cycles, so the edge is an envelope, never a gate.</summary>
    private const float Attack = 0.003f;
    private const float Release = 0.004f;

    /// <summary>
    /// One oscillator and its scheduling state, shared by chirping crickets and trilling insects; a
    /// trilling insect uses only the oscillator, gain, pan, T, Wait, Sounding and Gate.
    /// </summary>
    private struct Cricket
    {
        public float Hz;
        /// <summary>
        /// Re and Im are a unit phasor turned by the Cos and Sin of one sample's step, so each
        /// sample costs a rotation rather than a sine call.
        /// </summary>
        public float Re;
        public float Im;
        public float Cos;
        public float Sin;
        public float Gain;
        public float PanL;
        public float PanR;

        /// <summary>Pulses in this cricket's call, and where this call is: inside the call
        /// (<see cref="Sounding"/>) one pulse starts every <see cref="PulseStride"/> seconds, and
        /// the next call starts when <see cref="Wait"/> runs out.</summary>
        public int Pulses;
        public float Interval;
        public float PulseLength;
        public float PulseStride;
        public int Left;
        public float Wait;
        public bool Sounding;
        public float T;
        public float Gate;
    }

    private readonly CricketVoice _voice;
    private readonly NatureRandom _random;
    private readonly Cricket[] _crickets;
    private readonly Cricket[] _trillers;
    private readonly Drift[] _trillSwell;

    /// <summary>Chirps started (one pulse-train apiece), bouts started, the most chirps in any
    /// one bout (none may exceed <see cref="BoutMax"/>), trills begun, source placements, and
    /// the tallest cricket gain placed.</summary>
    internal int ChirpsStarted { get; private set; }
    internal int BoutsStarted { get; private set; }
    internal int MostInABout { get; private set; }
    internal int TrillsStarted { get; private set; }
    internal int Placements { get; private set; }
    internal float LoudestGain { get; private set; }

    /// <summary>A pulse's envelope: a smooth rise over <see cref="Attack"/> and a smooth fall
    /// over <see cref="Release"/>, so no pulse clicks.</summary>
    internal static float PulseShape(float t, float length) =>
        NatureDsp.Smooth(t / Attack) * NatureDsp.Smooth((length - t) / Release);

    public CricketsBed(CricketVoice voice, ulong seed)
    {
        _voice = voice;
        _random = new(seed);
        _crickets = new Cricket[voice.Chirpers];
        _trillers = new Cricket[voice.Trillers];
        _trillSwell = new Drift[voice.Trillers];

        for (var i = 0; i < _crickets.Length; i++)
            _crickets[i] = Make(voice.LowHz, voice.HighHz);
        for (var i = 0; i < _trillers.Length; i++)
        {
            // A trilling insect's pitch lands within six percent either side of the voice's trill
            // pitch.
            _trillers[i] = Make(voice.TrillHz * 0.94f, voice.TrillHz * 1.06f);
            _trillSwell[i] = new(0f, 8f, 0.35f);
        }
    }

    private Cricket Make(float low, float high)
    {
        var hz = _random.Range(low, high);
        // Radians per sample at 44.1 kHz; 4,500 Hz gives about 0.641.
        var w = 2f * float.Pi * hz / 44100f;
        return new()
        {
            Hz = hz,
            Re = 1f,
            Cos = float.Cos(w),
            Sin = float.Sin(w),

            Pulses = _voice.PulsesMin + _random.Int(_voice.PulsesMax - _voice.PulsesMin + 1),
            Interval = _random.Range(_voice.IntervalLow, _voice.IntervalHigh),
            PulseLength = _voice.PulseMs / 1000f,
            PulseStride = (_voice.PulseMs + _voice.PulseGapMs) / 1000f,

            // Each cricket's first call falls somewhere inside one silence window, so a bed's
            // crickets start staggered rather than all together.
            Wait = _random.Range(0f, SilenceHigh),
        };
    }

    /// <summary>Places a cricket afresh: a distance between the near and far radius, which sets
    /// its gain, and an angle either side of the player.</summary>
    private void Place(ref Cricket k)
    {
        // Taking the square root of a uniform pick between the squared radii spreads crickets
        // evenly over the ring's area rather than its width; a pick of 0.5 gives sqrt(0.5 * (36 +
        // 256)) ≈ 12.1 metres.
        var metres = float.Sqrt(float.Lerp(NearMetres * NearMetres, FarMetres * FarMetres, _random.Float()));
        // Gain falls as one over distance from NearGain at six metres, so at sixteen metres it is
        // 0.45 * 6 / 16 ≈ 0.17.
        k.Gain = NearGain * NearMetres / metres;
        (k.PanL, k.PanR) = NatureDsp.Pan(float.Sin(_random.Float() * 2f * float.Pi) * Width);
        Placements++;
        LoudestGain = float.Max(LoudestGain, k.Gain);
    }

    public override void Render(float[] left, float[] right, int frames, float intensity)
    {
        Array.Clear(left, 0, frames);
        Array.Clear(right, 0, frames);
        const float dt = 1f / 44100f;

        // The insects sit at half the voice's level; intensity does not change them.
        var level = _voice.Level * 0.5f;

        for (var k = 0; k < _crickets.Length; k++)
        {
            ref var ck = ref _crickets[k];
            for (var i = 0; i < frames; i++)
            {
                // Wait counts down on every frame, including frames inside a call, so the next
                // call is timed from this call's start; an interval shorter than the call itself
                // would start the next call as soon as this one ends.
                ck.Wait -= dt;
                if (!ck.Sounding)
                {
                    if (ck.Wait > 0f) continue;

                    // Left at zero means the last bout is over, so a new bout is drawn and the
                    // cricket moves to a fresh place before its first call.
                    if (ck.Left <= 0)
                    {
                        // With BoutMin 2 and BoutMax 4 this yields two, three or four calls.
                        ck.Left = BoutMin + _random.Int(BoutMax - BoutMin + 1);
                        BoutsStarted++;
                        MostInABout = int.Max(MostInABout, ck.Left);
                        Place(ref ck);
                    }
                    ck.Sounding = true;
                    ck.T = 0f;
                    ck.Left--;
                    ChirpsStarted++;

                    // The next call in a bout comes an interval on from this one's start,
                    // jittered a little so a bed's crickets drift in and out of step; after the
                    // bout's last call comes a silence.
                    ck.Wait = ck.Left > 0
                        ? ck.Interval * (1f + 0.06f * _random.Gauss())
                        : _random.Range(SilenceLow, SilenceHigh);
                }

                // Inside a call the pulses come one every stride; between them the oscillator
                // stands still, since nothing is heard there.
                var pulse = (int)(ck.T / ck.PulseStride);
                // Past the last pulse the call ends; this frame adds nothing, and the next frame
                // begins waiting.
                if (pulse >= ck.Pulses)
                {
                    ck.Sounding = false;
                    continue;
                }
                var into = ck.T - pulse * ck.PulseStride;
                ck.T += dt;

                // In the gap after a pulse the clock runs on but the phasor is not turned, so the
                // pitch picks up where it stopped.
                if (into >= ck.PulseLength) continue;

                var re = ck.Re * ck.Cos - ck.Im * ck.Sin;
                ck.Im = ck.Re * ck.Sin + ck.Im * ck.Cos;
                ck.Re = re;

                var x = ck.Im * PulseShape(into, ck.PulseLength) * ck.Gain * level;
                left[i] += x * ck.PanL;
                right[i] += x * ck.PanR;
            }

            // Repeated rotation lets the phasor's length creep away from one through rounding;
            // scaling it back once per block keeps the amplitude steady.
            var inverse = 1f / float.Sqrt(ck.Re * ck.Re + ck.Im * ck.Im);
            ck.Re *= inverse;
            ck.Im *= inverse;
        }

        // Trilling insects: a steady tone chopped into a fast pulse train at the voice's trill
        // rate, switching between song and rest and swelling on a slow drift.
        for (var k = 0; k < _trillers.Length; k++)
        {
            ref var ck = ref _trillers[k];
            // Song and rest are switched once per block, so their timing is only as fine as the
            // block length.
            var block = frames * dt;
            ck.Wait -= block;
            if (ck.Wait <= 0f)
            {
                ck.Sounding = !ck.Sounding;
                ck.Wait = ck.Sounding
                    ? _random.Range(TrillLow, TrillHigh)
                    : _random.Range(TrillRestLow, TrillRestHigh);
                if (ck.Sounding)
                {
                    TrillsStarted++;
                    Place(ref ck);
                }
            }

            // The trill fades in and out over about a third of a second rather than switching,
            // and its loudness wanders on a slow drift besides.
            var swell = 0.5f + 0.5f * float.Tanh(_trillSwell[k].Step(block, _random) * 2f);
            // The target the gate ramps toward: full while singing, silent while resting.
            var gate = ck.Sounding ? 1f : 0f;

            // A resting insect whose gate has fully closed is skipped outright, leaving its phasor
            // and clock frozen until it sings again.
            if (!ck.Sounding && ck.Gate <= 0f) continue;

            // A full ramp from zero to one takes 0.35 seconds, which is 15,435 samples.
            var rise = dt / 0.35f;

            for (var i = 0; i < frames; i++)
            {
                ck.Gate = float.Clamp(ck.Gate + (gate > ck.Gate ? rise : -rise), 0f, 1f);
                ck.T += dt;

                // Fractional position within the current trill pulse; at a rate of 48 Hz one pulse
                // lasts about 20.8 ms.
                var cycle = ck.T * _voice.TrillRate;
                var pulse = cycle - float.Floor(cycle);
                // Each pulse sounds as a sine hump over the first 55 percent of its cycle and is
                // silent for the rest; squaring the hump further down softens its edges.
                var position = pulse < .55f
                    ? float.Sin(float.Pi * pulse / .55f)
                    : 0f;

                var re = ck.Re * ck.Cos - ck.Im * ck.Sin;
                ck.Im = ck.Re * ck.Sin + ck.Im * ck.Cos;
                ck.Re = re;

                var x = ck.Im * position * position * ck.Gain * swell * ck.Gate * level * .6f;
                left[i] += x * ck.PanL;
                right[i] += x * ck.PanR;
            }

            var inverse = 1f / float.Sqrt(ck.Re * ck.Re + ck.Im * ck.Im);
            ck.Re *= inverse;
            ck.Im *= inverse;
        }
    }
}
