using System;
using System.Diagnostics;

namespace Belnozo.Online.Voice;

/// <summary>
/// One remote speaker's voice path inside the client: its own decoder, its
/// own jitter buffer, and a short PCM FIFO. Owned by the mixer's callback
/// thread. The ring holds up to eight decoded frames; when it drains the
/// speaker goes quiet until packets arrive again.
/// </summary>
internal sealed class SpeakerStream {

    /// <summary>
    /// One decoded voice frame is 960 samples; every refill adds exactly this many, because short
    /// or failed decodes are padded with silence.
    /// </summary>
    private const int VoiceFrameSamples = 960;
    /// <summary>
    /// Resampling step: each output frame advances 48000/44100 ≈ 1.088 input samples, so 441 output
    /// frames consume about 480 samples.
    /// </summary>
    private const double Step = 48000.0 / 44100.0;

    private readonly VoiceDecoder _decoder = new();
    private readonly JitterBuffer _jitter;
    private readonly float[] _fifo = new float[VoiceFrameSamples * 8];
    private readonly short[] _pcm = new short[VoiceFrameSamples];
    private int _count;
    private double _pos;
    private int _epoch;
    /// <summary>
    /// Target per-ear gains and lowpass coefficient. Written by the network
    /// tick, read by the callback, which glides the current values toward them.
    /// </summary>
    private volatile float _targetLeft, _targetRight, _targetAlpha;
    private float _gainLeft, _gainRight, _alpha, _low;
    private bool _placed;

    public SpeakerStream(int netId) {
        NetId = netId;
        _jitter = new JitterBuffer();
        _targetAlpha = 1f;
        _alpha = 1f;
    }

    public int NetId { get; }

    public JitterBuffer Jitter => _jitter;

    public long FramesDecoded { get; private set; }

    public long FramesRecovered { get; private set; }

    public long FramesConcealed { get; private set; }

    /// <summary>
    /// Stopwatch ticks spent in the decoder for this speaker, summed over its life.
    /// </summary>
    public long DecodeTicks { get; private set; }

    /// <summary>
    /// <see cref="VoiceDecoder"/> calls that threw; each such frame is replaced
    /// by silence.
    /// </summary>
    public long DecodeFaults { get; private set; }

    public (float left, float right) Target => (_targetLeft, _targetRight);

    /// <summary>
    /// Sets where to put this voice and its lowpass coefficient. Non-finite
    /// gains are zeroed and a non-finite coefficient falls back to 1, so a NaN
    /// never reaches the smoothed gains. The first call snaps instead of gliding.
    /// </summary>
    public void Place(float left, float right, float alpha) {
        if (!float.IsFinite(left) || !float.IsFinite(right))
            left = right = 0f;
        if (!float.IsFinite(alpha))
            alpha = 1f;

        _targetLeft = left;
        _targetRight = right;
        _targetAlpha = alpha;

        if (!_placed) {
            _placed = true;
            _gainLeft = left;
            _gainRight = right;
            _alpha = alpha;
        }
    }

    /// <summary>
    /// Adds this speaker's next <paramref name="frames"/> stereo frames into
    /// <paramref name="buffer"/>. Returns false when nothing was produced.
    /// </summary>
    public bool Mix(float[] buffer, int offset, int frames, float volume, double now) {
        // A changed jitter epoch resets the decoder, the buffered samples, the read position and
        // the filter state, so old audio never blends into a new stream.
        var epoch = _jitter.Epoch;
        if (epoch != _epoch) {
            _epoch = epoch;
            _decoder.Reset();
            _count = 0;
            _pos = 0;
            _low = 0f;
        }

        // Until at least three samples are buffered, a speaker whose jitter buffer is inactive
        // produces nothing, so playback never starts on a fragment.
        if (_count < 3 && !_jitter.Active)
            return false;

        int produced = 0;
        while (produced < frames) {
            int i = (int) _pos;
            bool starved = false;
            // Linear interpolation reads samples i and i+1, so the FIFO must hold at least i+2
            // samples before a value is produced.
            while (_count < i + 2) {
                if (!Refill(now)) {
                    starved = true;
                    break;
                }
                i = (int) _pos;
            }
            // If starved, the remaining frames stay as the caller left them and only the frames
            // already produced count.
            if (starved)
                break;

            float frac = (float) (_pos - i);
            float value = _fifo[i] + (_fifo[i + 1] - _fifo[i]) * frac;

            // A one-pole lowpass shades the voice; its coefficient and the
            // per-ear gains glide toward their targets.
            _alpha += (_targetAlpha - _alpha) * 0.0025f;
            _low += _alpha * (value - _low);
            _gainLeft += (_targetLeft - _gainLeft) * 0.0025f;
            _gainRight += (_targetRight - _gainRight) * 0.0025f;
            float louder = _low * _gainLeft * volume;
            float righter = _low * _gainRight * volume;

            int o = offset + produced * 2;
            buffer[o] += louder;
            buffer[o + 1] += righter;

            _pos += Step;
            produced++;
        }

        // Only whole samples behind the read position are dropped; the fractional part stays in
        // _pos, so interpolation continues smoothly across calls.
        int consumed = Math.Min((int) _pos, _count);
        if (consumed > 0) {
            Array.Copy(_fifo, consumed, _fifo, 0, _count - consumed);
            _count -= consumed;
            _pos -= consumed;
        }

        return produced > 0;
    }

    private bool Refill(double now) {
        var next = _jitter.Next(now);
        switch (next.Kind) {
            // Nothing and End leave the FIFO untouched and report no new audio.
            case JitterKind.Nothing:
            case JitterKind.End:
                return false;
        }

        if (_count + VoiceFrameSamples > _fifo.Length) {
            // Keep the newest audio if the ring would overflow.
            int keep = _fifo.Length - VoiceFrameSamples - 1;
            int drop = _count - keep;
            Array.Copy(_fifo, drop, _fifo, 0, keep);
            _count = keep;
            // The read position moves with the dropped samples and is clamped at zero if it lay
            // inside the dropped part.
            _pos = Math.Max(0, _pos - drop);
        }

        long started = Stopwatch.GetTimestamp();
        try {
            int got;
            if (next.Kind == JitterKind.Frame) {
                got = _decoder.Decode(next.Data, _pcm);
            } else if (next.Data is { } repair) {
                got = _decoder.Recover(repair, _pcm);
                FramesRecovered++;
            } else {
                got = _decoder.Conceal(_pcm);
                FramesConcealed++;
            }
            // A decode returning a length other than one full frame is replaced by silence, so the
            // FIFO always grows by exactly one frame.
            if (got != VoiceFrameSamples)
                Array.Clear(_pcm);
        } catch (Exception) {
            DecodeFaults++;
            Array.Clear(_pcm);
        }
        DecodeTicks += Stopwatch.GetTimestamp() - started;

        FramesDecoded++;
        for (int i = 0; i < VoiceFrameSamples; i++)
            _fifo[_count + i] = _pcm[i] * (1f / 32768f);
        _count += VoiceFrameSamples;

        return true;
    }
}
