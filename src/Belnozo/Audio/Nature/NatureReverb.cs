namespace Belnozo.Audio.Nature;

/// <summary>
/// A Schroeder / Moorer style reverb, stereo, shared by every nature voice: eight
/// damped combs and four allpasses a side, with an optional ping-pong echo on top.
/// </summary>
internal sealed class NatureReverb
{
    /// <summary>The right channel's lines are a little longer than the left's, so two nearly identical tails decorrelate.</summary>
    const int Spread = 23;

    public void Process(float[] sendL, float[] sendR, float[] outL, float[] outR,
        int frames, NatureSpace space)
    {
        // Comb feedback stays between 0.7 and 0.98, under one, so the tail always decays.
        var feedback = 0.7f + 0.28f * Math.Clamp(space.Room, 0f, 1f);
        var damp = 0.4f * Math.Clamp(space.Damp, 0f, 1f);

        // Clamped one sample short of the buffer, so the read position never lands on the slot
        // about to be written.
        var delay = Math.Clamp((int)(space.EchoSeconds * 44100f), 0, _echoL.Length - 1);
        var echoFeedback = Math.Clamp(space.EchoFeedback, 0f, 0.7f);
        var echoMix = Math.Clamp(space.EchoMix, 0f, 1f);
        _echoToneL.Set(2500f, 44100);
        // Both echo tones share one coefficient so the two sides darken alike.
        _echoToneR.A = _echoToneL.A;

        for (var i = 0; i < frames; i++)
        {
            // A mono sum into the combs at a small gain; the stereo width comes only from the
            // right side's longer lines.
            var input = (sendL[i] + sendR[i]) * 0.015f;
            var left = 0f;
            var right = 0f;
            for (var c = 0; c < _combL.Length; c++)
            {
                left += _combL[c].Process(input, feedback, damp);
                right += _combR[c].Process(input, feedback, damp);
            }
            for (var a = 0; a < _passL.Length; a++)
            {
                left = _passL[a].Process(left);
                right = _passR[a].Process(right);
            }
            outL[i] += left;
            outR[i] += right;

            // Each side listens to the other side's line, the ping-pong
            // this is named for: a repeat sounds in the opposite ear to
            // its own input. The tone sits in the feedback so each
            // repeat is darker than the last.
            if (delay > 0 && echoMix > 1e-3f)
            {
                var read = _echoAt - delay;
                if (read < 0) read += _echoL.Length;
                var tapL = _echoL[read];
                var tapR = _echoR[read];
                // Each write takes the opposite channel's send and feedback, which bounces repeats
                // between ears; feedback is capped at 0.7 so the loop decays.
                _echoL[_echoAt] = _echoToneL.Low(sendR[i] + tapR * echoFeedback);
                _echoR[_echoAt] = _echoToneR.Low(sendL[i] + tapL * echoFeedback);
                outL[i] += tapL * echoMix;
                outR[i] += tapR * echoMix;
            }
            else
            {
                // With echo off, slots are zeroed as they pass, so turning echo back on does not
                // replay old content.
                _echoL[_echoAt] = 0f;
                _echoR[_echoAt] = 0f;
            }
            if (++_echoAt >= _echoL.Length) _echoAt = 0;
        }
    }

    /// <summary>
    /// Sample lengths at 44.1 kHz, chosen mutually distinct so the comb resonances do not line up.
    /// </summary>
    static readonly int[] CombTuning = [1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617];
    static readonly int[] AllpassTuning = [556, 441, 341, 225];

    readonly Comb[] _combL = CombTuning.Select(t => new Comb(t)).ToArray();
    readonly Comb[] _combR = CombTuning.Select(t => new Comb(t + Spread)).ToArray();
    readonly Allpass[] _passL = AllpassTuning.Select(t => new Allpass(t)).ToArray();
    readonly Allpass[] _passR = AllpassTuning.Select(t => new Allpass(t + Spread)).ToArray();

    /// <summary>Up to a second of echo a side.</summary>
    readonly float[] _echoL = new float[44100];
    readonly float[] _echoR = new float[44100];
    int _echoAt;
    OnePole _echoToneL;
    OnePole _echoToneR;

    /// <summary>A feedback comb with a one-pole damping filter in its loop.</summary>
    sealed class Comb
    {
        readonly float[] _buffer;
        int _index;
        float _store;

        public Comb(int size) => _buffer = new float[size];

        public float Process(float input, float feedback, float damp)
        {
            var output = _buffer[_index];
            // One-pole lowpass in the feedback path: higher damp darkens each pass round the loop.
            _store = output * (1f - damp) + _store * damp;
            _buffer[_index] = input + _store * feedback;
            if (++_index >= _buffer.Length) _index = 0;
            return output;
        }
    }

    /// <summary>An allpass diffuser with a fixed half feedback.</summary>
    sealed class Allpass
    {
        readonly float[] _buffer;
        int _index;

        public Allpass(int size) => _buffer = new float[size];

        public float Process(float input)
        {
            var delayed = _buffer[_index];
            // Output is the delayed sample minus the input, with a feedback of 0.5.
            var output = -input + delayed;
            _buffer[_index] = input + delayed * 0.5f;
            if (++_index >= _buffer.Length) _index = 0;
            return output;
        }
    }
}
