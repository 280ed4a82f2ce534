using System.Diagnostics;
using System.Numerics;
using Belnozo.Audio.Nature;
using Belnozo.Core;
using Belnozo.World;
using NAudio.Wave;

namespace Belnozo.Audio;

/// <summary>
/// The game's sound effects, one object: one-shots and keyed loops from a <see cref="SoundBank"/>,
/// placed round the listener and mixed behind a single ISampleProvider the engine sums with the
/// music and the nature.
///
/// Every sound is heard a fixed <see cref="Latency"/> after it is asked for (or later, when it is
/// sent ahead with <see cref="PlayIn"/>), on the very sample that moment falls on: the stage keeps
/// the device's clock from when it asks for each block, the way <see cref="MixTap"/> does, and
/// places each sound by it rather than at the start of whatever block comes next.
/// </summary>
public sealed class SoundStage : ISampleProvider, ISoundSink, ILoopSink
{
    /// <summary>How long after a frame is read it leaves the speaker: every device buffer in
    /// flight but the one being filled.</summary>
    public const double ReadAheadSeconds = (AudioEngine.DeviceBuffers - 1) * AudioEngine.DeviceBufferMilliseconds / 1000.0;

    /// <summary>How long after it is asked for a sound is heard: the read-ahead and the block the
    /// device is about to ask for, so an ask between two reads is never already behind.</summary>
    public const float Latency = AudioEngine.DeviceBuffers * AudioEngine.DeviceBufferMilliseconds / 1000f;

    /// <summary>A read this long after the last one is a device that stopped and came back: the
    /// timings from before it are forgotten.</summary>
    private const double DeviceGoneSeconds = 0.05;

    /// <summary>A loop nobody has renewed for this long has lapsed.</summary>
    private const float LoopLapseSeconds = 0.5f;

    /// <summary>The falloff: a placed sound is at full level this close, and softer beyond it,
    /// roughly inversely.</summary>
    private const float ReferenceMetres = 8f;

    /// <summary>Past this a placed sound is not heard at all; it fades out over the last stretch
    /// before it.</summary>
    private const float HearingMetres = 120f;

    private static int Rate => AudioEngine.Format.SampleRate;

    /// <summary>The clock reads and asks are timed with, in seconds.</summary>
    internal Func<double> WallClock = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public WaveFormat WaveFormat => AudioEngine.Format;

    /// <summary>Overall gain over every group.</summary>
    public float Volume { get; set; } = 1f;

    public float OtherVolume { get; set; } = 1f;
    public float BabbleVolume { get; set; } = 1f;
    public float GruntVolume { get; set; } = 1f;
    public float VoiceVolume { get; set; } = 1f;

    /// <summary>The story's hand on a fight's blows, shots and cries: 1 leaves them be.</summary>
    public float FightScale { get; set; } = 1f;

    private readonly SoundBank _bank;
    private readonly Random _random = new();
    private readonly Lock _gate = new();

    /// <summary>Sounds asked for and not yet begun, each with the wall moment it is to be heard.</summary>
    private readonly List<Pending> _pending = new();
    private readonly List<Voice> _voices = new();
    private readonly Dictionary<string, Voice> _loops = new(StringComparer.Ordinal);
    private int _tickets;

    private Vector3 _listener;
    private Vector3 _right = Vector3.UnitZ;

    // The device's clock, as MixTap keeps it.
    private long _frames;
    private readonly double[] _asked = new double[32];
    private int _askedCount;
    private int _askedNext;
    private double _lastAsked = double.NaN;
    private double _origin = double.NaN;

    public SoundStage(SoundBank bank) => _bank = bank;

    /// <summary>Takes the effect sliders.</summary>
    public void SetDials(AudioConfig dials)
    {
        OtherVolume = dials.SfxVolume;
        BabbleVolume = dials.BabbleVolume;
        GruntVolume = dials.GruntVolume;
        VoiceVolume = dials.VoiceVolume;
    }

    /// <summary>Whether the bank holds a sound by this name.</summary>
    public bool Has(string name) => _bank.Has(name);

    /// <summary>Where the listener stands and which way it faces; placed sounds pan across it.</summary>
    public void SetListener(Vector3 position, float yaw)
    {
        lock (_gate)
        {
            _listener = position;
            _right = new Vector3(-MathF.Sin(yaw), 0f, MathF.Cos(yaw));
        }
    }

    /// <summary>Ages the loops: one not renewed within <see cref="LoopLapseSeconds"/> stops.</summary>
    public void Update(float dt)
    {
        lock (_gate)
        {
            List<string>? lapsed = null;
            foreach (var (handle, loop) in _loops)
            {
                loop.Unrenewed += MathF.Max(0f, dt);
                if (loop.Unrenewed > LoopLapseSeconds) (lapsed ??= new()).Add(handle);
            }
            if (lapsed is null) return;
            foreach (var handle in lapsed) _loops.Remove(handle);
        }
    }

    public void Play(string name, float intensity = 1f, float pitch = 1f) => Ask(name, null, intensity, pitch, 0f);

    public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Ask(name, position, volume, pitch, 0f);

    /// <summary>Plays a sound <paramref name="seconds"/> from now, or the latency from now when that
    /// is sooner; the ticket calls it back until it begins.</summary>
    public int PlayIn(string name, float seconds, float volume = 1f, float pitch = 1f) => Ask(name, null, volume, pitch, seconds);

    /// <summary>Calls back a sound sent ahead, unless it has already begun: that one plays out.</summary>
    public void Cancel(int ticket)
    {
        if (ticket == 0) return;
        lock (_gate) _pending.RemoveAll(p => p.Ticket == ticket);
    }

    /// <summary>Starts a keyed loop, or renews and retunes it without starting it over.</summary>
    public void Loop(string handle, string name, Vector3 position, float volume, float pitch)
    {
        lock (_gate)
        {
            if (!_loops.TryGetValue(handle, out var loop) || loop.Name != name)
            {
                if (_bank.Pick(name, _random) is not { } clip) { _loops.Remove(handle); return; }
                loop = new Voice(name, clip.Samples, SoundGroups.Of(name)) { Loops = true };
                _loops[handle] = loop;
            }
            loop.Position = position;
            loop.Placed = true;
            loop.Volume = volume;
            loop.Speed = MathF.Max(0.01f, pitch);
            loop.Unrenewed = 0f;
        }
    }

    public void StopLoop(string handle)
    {
        lock (_gate) _loops.Remove(handle);
    }

    public void StopAllLoops()
    {
        lock (_gate) _loops.Clear();
    }

    private int Ask(string name, Vector3? position, float volume, float pitch, float seconds)
    {
        var now = WallClock();
        lock (_gate)
        {
            if (_bank.Pick(name, _random) is not { } clip) return 0;
            // Before the device has asked for anything there is no clock to place by: such a
            // sound begins with the first block.
            var heardAt = double.IsNaN(_origin) && seconds <= 0f ? double.NaN : now + MathF.Max(seconds, Latency);
            var ticket = seconds > 0f ? ++_tickets : 0;
            var voice = new Voice(name, clip.Samples, SoundGroups.Of(name))
            {
                Volume = volume,
                Speed = MathF.Max(0.01f, pitch),
                Placed = position.HasValue,
                Position = position ?? default,
            };
            _pending.Add(new Pending(voice, heardAt, ticket));
            return ticket;
        }
    }

    /// <summary>The mix for the device: interleaved stereo, always the whole block asked for.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        var now = WallClock();
        var frames = count / 2;
        Array.Clear(buffer, offset, count);
        lock (_gate)
        {
            NoteBlockAsked(now);
            // A sound whose moment falls in this block begins on its own sample; one whose moment
            // has passed begins at once.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var pending = _pending[i];
                var start = double.IsNaN(pending.HeardAt) ? _frames : (long)Math.Round((pending.HeardAt - _origin) * Rate);
                if (start >= _frames + frames) continue;
                pending.Voice.Delay = (int)Math.Max(0, start - _frames);
                _voices.Add(pending.Voice);
                _pending.RemoveAt(i);
            }

            for (var i = _voices.Count - 1; i >= 0; i--)
                if (!Mix(_voices[i], buffer, offset, frames)) _voices.RemoveAt(i);
            foreach (var loop in _loops.Values) Mix(loop, buffer, offset, frames);
            _frames += frames;
        }
        return count;
    }

    /// <summary>Note when the device asked for more, and from that when the stage's first frame is heard.</summary>
    private void NoteBlockAsked(double now)
    {
        if (!double.IsNaN(_lastAsked) && now - _lastAsked > DeviceGoneSeconds)
        {
            _askedCount = 0;
            _askedNext = 0;
        }
        _lastAsked = now;
        // The earliest of the recent reads, less the frames already read, is the least delayed
        // by scheduling.
        _asked[_askedNext] = now - _frames / (double)Rate;
        _askedNext = (_askedNext + 1) % _asked.Length;
        _askedCount = Math.Min(_askedCount + 1, _asked.Length);
        var origin = double.MaxValue;
        for (var i = 0; i < _askedCount; i++) origin = Math.Min(origin, _asked[i]);
        _origin = origin + ReadAheadSeconds;
    }

    private float GroupVolume(SoundGroup group) => group switch
    {
        SoundGroup.Voice => VoiceVolume,
        SoundGroup.Babble => BabbleVolume,
        SoundGroup.Grunts => GruntVolume * FightScale,
        _ => OtherVolume * FightScale,
    };

    /// <summary>Adds one voice to the block; false once a one-shot has run out.</summary>
    private bool Mix(Voice voice, float[] buffer, int offset, int frames)
    {
        var (left, right) = Gains(voice);
        var samples = voice.Samples;
        if (samples.Length == 0) return false;
        var i = Math.Min(voice.Delay, frames);
        voice.Delay -= i;
        for (; i < frames; i++)
        {
            if (voice.Cursor >= samples.Length)
            {
                if (!voice.Loops) return false;
                voice.Cursor -= samples.Length;
            }
            var at = (int)voice.Cursor;
            var frac = (float)(voice.Cursor - at);
            var next = at + 1 < samples.Length ? samples[at + 1] : voice.Loops ? samples[0] : 0f;
            var s = samples[at] + (next - samples[at]) * frac;
            buffer[offset + i * 2] += s * left;
            buffer[offset + i * 2 + 1] += s * right;
            voice.Cursor += voice.Speed;
        }
        return voice.Loops || voice.Cursor < samples.Length;
    }

    /// <summary>A voice's level in each ear: its own, its group's and the stage's, and for a placed
    /// sound the falloff with distance and the pan across the listener.</summary>
    private (float Left, float Right) Gains(Voice voice)
    {
        var gain = voice.Volume * GroupVolume(voice.Group) * Volume;
        if (!voice.Placed) return (gain, gain);
        var delta = voice.Position - _listener;
        var distance = MathF.Max(1f, delta.Length() * WorldScale.MetresPerVoxel);
        if (distance >= HearingMetres) return (0f, 0f);
        gain *= MathF.Min(1f, ReferenceMetres / distance) * NatureDsp.Smooth((HearingMetres - distance) / 24f);
        var length = delta.Length();
        var toward = length > 1e-3f ? Vector3.Dot(delta / length, _right) * 0.85f : 0f;
        // The √2 undoes the pan law's centre drop, so a sound straight ahead is at its full level
        // in each ear.
        var (l, r) = NatureDsp.Pan(toward);
        return (gain * l * 1.4142135f, gain * r * 1.4142135f);
    }

    private sealed class Voice(string name, float[] samples, SoundGroup group)
    {
        public readonly string Name = name;
        public readonly float[] Samples = samples;
        public readonly SoundGroup Group = group;
        public bool Loops;
        public bool Placed;
        public Vector3 Position;
        public float Volume = 1f;
        public float Speed = 1f;
        public double Cursor;
        /// <summary>Frames of the next block to wait before it begins.</summary>
        public int Delay;
        public float Unrenewed;
    }

    private readonly record struct Pending(Voice Voice, double HeardAt, int Ticket);
}
