namespace Belnozo.Audio.Nature;

/// <summary>Frog song at ambience distance. Peepers give high rising peeps, croakers pulsed
/// croaks, and bullfrogs deep bellows. Each frog calls in runs from its own place and moves
/// after each run, and the bed grows louder with intensity.</summary>
internal sealed class FrogsBed : NatureBed
{
    /// <summary>The loudest gain a frog may be placed at.</summary>
    internal const float LoudGain = .6f;

    /// <summary>The quietest gain a frog may be placed at.</summary>
    internal const float QuietGain = .25f;

    /// <summary>How far either side of centre a frog can be panned.</summary>
    internal const float Width = .6f;

    private const float PeeperNoteLow = 2450f;
    private const float PeeperNoteHigh = 3050f;
    private const float PeeperSweep = .14f;

    private const float CroakPitchLow = 90f;
    private const float CroakPitchHigh = 140f;
    private const float CroakF1Low = 600f;
    private const float CroakF1High = 1050f;
    private const float CroakF2Low = 1500f;
    private const float CroakF2High = 2100f;
    private const float CroakF1Resonance = 5f;
    private const float CroakF2Resonance = 6f;

    private const float BullPitchLow = 78f;
    private const float BullPitchHigh = 98f;
    private const float BullF1Low = 220f;
    private const float BullF1High = 290f;
    private const float BullF2Low = 470f;
    private const float BullF2High = 560f;
    private const float BullF1Resonance = 4f;
    private const float BullF2Resonance = 5f;

    private const float PulseDecay = 18f;

    private const int PeeperRunLow = 6;
    private const int PeeperRunHigh = 14;
    private const int CroakerRunLow = 2;
    private const int CroakerRunHigh = 5;
    private const int BullRunLow = 1;
    private const int BullRunHigh = 3;

    private const float PeeperGapLow = .8f;
    private const float PeeperGapHigh = 1.7f;
    private const float CroakerGapLow = 2.5f;
    private const float CroakerGapHigh = 7.5f;
    private const float BullGapLow = 8f;
    private const float BullGapHigh = 18f;

    private const float PeepLengthLow = .1f;
    private const float PeepLengthHigh = .15f;
    private const float CroakLengthLow = .22f;
    private const float CroakLengthHigh = .3f;
    private const float BellowLengthLow = .5f;
    private const float BellowLengthHigh = .8f;

    private enum Kind : byte { Peeper, Croaker, Bull }

    private struct Frog
    {
        public Kind Kind;

        /// <summary>The peeper's note, or the croaker's and bullfrog's pulse rate.</summary>
        public float Base;

        /// <summary>This frog's own level and place, re-rolled after each run.</summary>
        public float Gain;
        public float PanL;
        public float PanR;

        /// <summary>How many calls this frog makes before it moves. A peeper makes six to
        /// fourteen, a croaker two to five, and a bullfrog one to three.</summary>
        public int Run;

        public float Wait;

        /// <summary>Within a call: the current note's clock, its length, and its phase.</summary>
        public float T;
        public float Length;
        public bool Calling;
        public float Phase;

        /// <summary>A croaker's and a bullfrog's pulse train and its two resonances; a peeper
        /// sweeps by phase and owns none of this.</summary>
        public float PulsePhase;
        public float PulseHz;
        public Biquad F1;
        public Biquad F2;
    }

    private readonly FrogVoice _voice;
    private readonly NatureRandom _random;
    private readonly Frog[] _frogs;

    /// <summary>Runs finished, sources placed, and the loudest frog's gain placed.</summary>
    internal int RunsCalled { get; private set; }
    internal int Placements { get; private set; }
    internal float LoudestGain { get; private set; }

    public FrogsBed(FrogVoice voice, ulong seed)
    {
        _voice = voice;
        _random = new(seed);

        // Peepers first, then croakers, then bullfrogs.
        _frogs = new Frog[voice.Peepers + voice.Croakers + voice.Bulls];
        var i = 0;
        for (var p = 0; p < voice.Peepers; p++) _frogs[i++] = Make(Kind.Peeper);
        for (var p = 0; p < voice.Croakers; p++) _frogs[i++] = Make(Kind.Croaker);
        for (var p = 0; p < voice.Bulls; p++) _frogs[i++] = Make(Kind.Bull);
    }

    private Frog Make(Kind kind)
    {
        var frog = new Frog
        {
            Kind = kind,

            // Each frog's first call comes somewhere within the first four seconds.
            Wait = _random.Range(0f, 4f),
        };

        switch (kind)
        {
            case Kind.Peeper:
                frog.Base = _random.Range(PeeperNoteLow, PeeperNoteHigh);
                break;

            case Kind.Croaker:
                frog.Base = _random.Range(CroakPitchLow, CroakPitchHigh);
                frog.F1.Bandpass(_random.Range(CroakF1Low, CroakF1High), CroakF1Resonance, 44100);
                frog.F2.Bandpass(_random.Range(CroakF2Low, CroakF2High), CroakF2Resonance, 44100);
                break;

            default:
                frog.Base = _random.Range(BullPitchLow, BullPitchHigh);
                frog.F1.Bandpass(_random.Range(BullF1Low, BullF1High), BullF1Resonance, 44100);
                frog.F2.Bandpass(_random.Range(BullF2Low, BullF2High), BullF2Resonance, 44100);
                break;
        }

        Place(ref frog);
        return frog;
    }

    /// <summary>Places a frog afresh: its level, its angle either side of the player, and how
    /// many calls it makes before it moves again.</summary>
    private void Place(ref Frog frog)
    {
        // Bullfrogs are placed at nine tenths of the drawn gain.
        frog.Gain = _random.Range(QuietGain, LoudGain) * (frog.Kind == Kind.Bull ? .9f : 1f);
        (frog.PanL, frog.PanR) = NatureDsp.Pan(_random.Signed() * Width);
        frog.Run = frog.Kind switch
        {
            Kind.Peeper => PeeperRunLow + _random.Int(PeeperRunHigh - PeeperRunLow + 1),
            Kind.Croaker => CroakerRunLow + _random.Int(CroakerRunHigh - CroakerRunLow + 1),
            _ => BullRunLow + _random.Int(BullRunHigh - BullRunLow + 1),
        };
        Placements++;
        LoudestGain = float.Max(LoudestGain, frog.Gain);
    }

    private float NextGap(Kind kind) => kind switch
    {
        Kind.Peeper => _random.Range(PeeperGapLow, PeeperGapHigh),
        Kind.Croaker => _random.Range(CroakerGapLow, CroakerGapHigh),
        _ => _random.Range(BullGapLow, BullGapHigh),
    };

    private float CallLength(Kind kind) => kind switch
    {
        Kind.Peeper => _random.Range(PeepLengthLow, PeepLengthHigh),
        Kind.Croaker => _random.Range(CroakLengthLow, CroakLengthHigh),
        _ => _random.Range(BellowLengthLow, BellowLengthHigh),
    };

    public override void Render(float[] left, float[] right, int frames, float intensity)
    {
        Array.Clear(left, 0, frames);
        Array.Clear(right, 0, frames);

        const float dt = 1f / 44100f;
        // Intensity is clamped to 0..1, so the level runs from 0.6 to 1.2 times the voice's level.
        var level = _voice.Level * (.6f + .6f * float.Clamp(intensity, 0f, 1f));

        for (var k = 0; k < _frogs.Length; k++)
        {
            ref var frog = ref _frogs[k];
            for (var i = 0; i < frames; i++)
            {
                if (!frog.Calling)
                {
                    frog.Wait -= dt;
                    // The wait only counts down between calls, so a frog's gap is measured from
                    // the end of its previous call.
                    if (frog.Wait > 0f) continue;
                    frog.Calling = true;
                    frog.T = 0f;
                    frog.Length = CallLength(frog.Kind);
                    frog.Phase = 0f;
                    frog.PulsePhase = 0f;
                    // Each call's pulse rate is jittered by up to four percent of the frog's base.
                    frog.PulseHz = frog.Base * _random.Range(0.96f, 1.04f);
                }

                var fill = frog.T / frog.Length;
                // The call ends on the first frame where its clock reaches its length; that frame
                // adds no sound.
                if (fill >= 1f)
                {
                    frog.Calling = false;
                    frog.Wait = NextGap(frog.Kind);
                    // Moving happens only once a run is spent; Place draws a fresh run count
                    // together with the new gain and pan.
                    if (--frog.Run <= 0)
                    {
                        RunsCalled++;
                        Place(ref frog);
                    }
                    continue;
                }

                float x;
                if (frog.Kind is Kind.Peeper)
                {
                    // The note climbs by about a seventh of its pitch through the call.
                    var hz = frog.Base * (1f + PeeperSweep * fill);
                    frog.Phase += hz * dt;
                    // The sine raised to the power 1.5 makes the rise and fall steeper than a
                    // plain half-sine, and it is zero at both ends so the peep never clicks.
                    var envelope = float.Pow(float.Sin(float.Pi * fill), 1.5f);
                    x = float.Sin(float.Tau * frog.Phase) * envelope * .55f;
                }
                else
                {
                    // A pulsed burst: a train of sharply decaying pulses at the call's pulse
                    // rate, rung through two resonances.
                    frog.PulsePhase += frog.PulseHz * dt;
                    // Fractional position in the pulse cycle; each pulse starts at full height and
                    // decays as exp(-18 * position).
                    var raw = frog.PulsePhase - float.Floor(frog.PulsePhase);
                    // Subtracting 0.06 lowers the pulse to slightly below zero near the cycle's
                    // end, since exp(-18) is almost nothing.
                    var pulse = float.Exp(-raw * PulseDecay) - .06f;

                    // A croak comes in two lobes with a gap between; a bullfrog's bellow swells
                    // quickly and falls away.
                    float calling;
                    if (frog.Kind is Kind.Croaker)
                    {
                        // The first lobe spans the first 38 percent of the croak, nothing is heard
                        // from 38 to 55 percent, and the second lobe fills the last 45 percent at
                        // 1.1 times the height.
                        var swell = fill < .38f ? float.Sin(float.Pi * fill / .38f) : 0f;
                        var beat = fill > .55f ? float.Sin(float.Pi * (fill - .55f) / .45f) : 0f;
                        calling = swell + beat * 1.1f;
                    }
                    else
                    {
                        // The bellow peaks at 31 percent of its length (0.5 / 1.6) and is cut to
                        // half height by the end.
                        calling = float.Sin(float.Pi * float.Min(1f, fill * 1.6f)) * (1f - fill * .5f);
                    }

                    // The second resonance adds at 0.6 of the first's weight; the filters run only
                    // while the frog is calling, so their state carries from one call to the next.
                    x = (frog.F1.Process(pulse) + frog.F2.Process(pulse) * .6f) * calling * 1.8f;
                }

                x *= frog.Gain * level;
                left[i] += x * frog.PanL;
                right[i] += x * frog.PanR;
                frog.T += dt;
            }
        }
    }
}
