using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Belnozo.Audio;
using NAudio.Wave;

namespace Belnozo.Online.Voice;

/// <summary>
/// Sits in the engine's mix graph and sums every remote speaker into it.
/// Owns nothing but the decoders and their jitter buffers; device work still
/// belongs to the engine.
/// </summary>
public sealed class VoiceMixer : ISampleProvider {

    private readonly Lock _gate = new();
    private SpeakerStream[] _streams = [];

    /// <summary>
    /// Host clock, seconds. Settable so tests can drive it.
    /// </summary>
    internal Func<double> Clock { get; set; } = static () => Stopwatch.GetTimestamp() / (double) Stopwatch.Frequency;

    /// <summary>
    /// Overall level, multiplied into every voice.
    /// </summary>
    public volatile float Master = 1f;

    /// <summary>
    /// Voice level, applied alongside <see cref="Master"/>.
    /// </summary>
    public volatile float Dial = 1f;

    public WaveFormat WaveFormat => AudioEngine.Format;

    public long FramesDecoded {
        get {
            long sum = 0;
            // Reads the array without the lock; each replacement array is whole, so the sum covers
            // one snapshot.
            foreach (var s in _streams)
                sum += s.FramesDecoded;
            return sum;
        }
    }

    internal SpeakerStream Get(int netId) {
        using (_gate.EnterScope()) {
            foreach (var stream in _streams) {
                if (stream.NetId == netId)
                    return stream;
            }

            var created = new SpeakerStream(netId);
            // Copy-on-write, because Read walks the array without taking the
            // lock — it runs on the engine's callback thread, which is not ours.
            _streams = [.._streams, created];
            return created;
        }
    }

    internal SpeakerStream? Find(int netId) {
        // Lock-free read of the current array; a stream added at the same moment may not be seen
        // yet.
        foreach (var stream in _streams) {
            if (stream.NetId == netId)
                return stream;
        }
        return null;
    }

    internal void Remove(int netId) {
        lock (_gate) {
            // Builds a new array instead of editing in place, so a Read walking the old one is not
            // disturbed.
            _streams = [.._streams.Where(s => s.NetId != netId)];
        }
    }

    internal int Count => _streams.Length;

    public int Read(float[] buffer, int offset, int count) {
        // Speakers add into the buffer, so it is zeroed first; with no speakers the output is
        // silence.
        Array.Clear(buffer, offset, count);

        // Takes one snapshot so adds and removes during this callback do not change the set being
        // mixed.
        var streams = _streams;
        float volume = Master * Dial;
        // The output is interleaved stereo, so two floats make one frame.
        int frames = count / 2;
        double now = Clock();

        foreach (var stream in streams) {
            // With the volume at zero the jitter buffers are cleared, so
            // turning it back up does not play audio that piled up meanwhile.
            if (volume <= 0.0005f) {
                stream.Jitter.Clear();
                continue;
            }

            try {
                stream.Mix(buffer, offset, frames, volume, now);
            } catch (Exception) {
                // One speaker's decoder going bad should not silence the rest
                // of the room for the remainder of the session.
            }
        }

        // Always reports the full count, so the engine keeps pulling even while every speaker is
        // silent.
        return count;
    }
}
