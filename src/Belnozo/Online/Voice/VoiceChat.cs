using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;

namespace Belnozo.Online.Voice;

/// <summary>
/// Voice chat from the microphone to the speaker, whole. The server relays;
/// this class is everything that happens on each end of that wire.
///
/// Fed by the host: <see cref="FeedMicrophone"/> with captured frames,
/// <see cref="SetTalkKey"/> from the keyboard, <see cref="OnVoiceFrom"/> for
/// frames that arrived, <see cref="Tick"/> for the clock, and
/// <see cref="TakeOutgoing"/> to drain what should be sent.
/// </summary>
public sealed class VoiceChat : IDisposable
{
    /// <summary>
    /// Seconds with no talk key before an open microphone goes quiet. Long
    /// enough to ride out turning around and reaching again, short enough that
    /// walking away from the microphone genuinely stops it.
    /// </summary>
    public const float WarmSeconds = 10;

    /// <summary>Two frames this close together mark someone as speaking.</summary>
    const double SpeakingPairSeconds = 0.065;

    /// <summary>Seconds without a frame before a speaker is forgotten.</summary>
    const double ForgetAfter = 8.0;

    readonly IVoiceRoster _roster;
    readonly Func<IVoiceCapture>? _makeCapture;
    IVoiceCapture? _capture;
    double _talkKeyUpAt = double.NegativeInfinity;
    double _nextOpenTry;
    readonly Func<double> _clock;
    volatile bool _online;

    public VoiceSettings Settings { get; }
    public VoiceSender Sender { get; }
    public VoiceMixer Mixer { get; } = new();
    public string? MicrophoneFailure { get; private set; }

    /// <summary>
    /// The settings menu flips this to hear the microphone outside a level.
    /// Read only on the game thread, which is the only one that opens it.
    /// </summary>
    public bool TestMicrophone { get; set; }

    /// <summary>Whether the microphone is actually capturing right now.</summary>
    public bool MicrophoneLive => _capture is { Running: true };

    public VoiceChat(VoiceSettings settings,
        IVoiceRoster roster,
        Func<IVoiceCapture>? makeCapture = null,
        Func<double>? clock = null, bool dtx = true)
    {
        Settings = settings;
        _roster = roster;
        _makeCapture = makeCapture ?? (() => new WaveInCapture());
        // The clock is in seconds, which every timing constant in this class assumes.
        _clock = clock ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);

        Mixer.Clock = _clock;
        Sender = new VoiceSender((seq, data, length) =>
        {
            // While offline, frames are dropped at the source instead of queued.
            if (!_online) return;   // nowhere to send, and the queue would only pile up
            // The bytes are copied, so the queued frame does not depend on the sender's buffer. A
            // zero length, the goodbye, becomes an empty array.
            var copy = length == 0 ? Array.Empty<byte>() : data.AsSpan(0, length).ToArray();
            _outgoing.Enqueue((seq, copy));
            while (_outgoing.Count > 100) _outgoing.TryDequeue(out _);
        }, dtx: dtx);
        ApplySettings();
    }

    readonly Dictionary<int, Speaker> _speakers = new();
    readonly ConcurrentQueue<(ushort Seq, byte[] Data)> _outgoing = new();
    string _openedMicrophone = "";   // the microphone the open stream is on

    public bool Transmitting => Settings.Enabled && Sender.Transmitting;
    public float LevelDb => Sender.LevelDb;

    // ----- Microphone ------------------------------------------------------

    double _keyRenewedAt = double.NegativeInfinity;   // seconds, game-thread clock

    /// <summary>Longest a key-down may be assumed without a new call.</summary>
    public const double KeyLeaseSeconds = 0.2;

    /// <summary>Called with the talk key's state; each call while it is down renews the lease.</summary>
    public void SetTalkKey(bool down)
    {
        // The key-up time is set only on a down-to-up change, so repeated up calls do not restart
        // the warm period.
        if (!down && double.IsPositiveInfinity(_talkKeyUpAt)) _talkKeyUpAt = _clock();
        // While the key is down, the warm period cannot run out.
        if (down) { _talkKeyUpAt = double.PositiveInfinity; Volatile.Write(ref _keyRenewedAt, _clock()); }
        // With voice disabled the key is ignored, but the lease and warm timers above still
        // update.
        Sender.Gate.KeyDown = down && Settings.Enabled;
    }

    /// <summary>The wire connects and disconnects; audio must not outlive it.</summary>
    public void SetOnline(bool online)
    {
        if (_online == online) return;
        _online = online;
        // The queue is emptied on either transition, so no frame crosses from one session into the
        // next.
        while (_outgoing.TryDequeue(out _)) { }   // nothing of last session reaches a new one

        // A lost wire ends every voice session here and now.
        // The microphone would otherwise stay open for its whole warm-up with
        // nothing able to be heard or sent.
        if (!online) Shutdown();
    }

    void ApplySettings()
    {
        Sender.Gate.Mode = Settings.OpenMic ? VoiceMode.OpenMic : VoiceMode.PushToTalk;
        Sender.Gate.ThresholdDb = VoiceGate.ThresholdFromSensitivity(Settings.Sensitivity);
    }

    /// <summary>
    /// From the capture device's thread and safe to call from a test directly,
    /// which is what makes the send path checkable without hardware.
    /// </summary>
    public void FeedMicrophone(ReadOnlySpan<short> frame) => Sender.Feed(frame);

    /// <summary>Drains what should be sent, in order.</summary>
    public bool TakeOutgoing(out ushort seq, out byte[] data)
    {
        if (_outgoing.TryDequeue(out var item)) { (seq, data) = item; return true; }
        seq = 0; data = Array.Empty<byte>();
        return false;
    }

    // ----- Microphone capture device ---------------------------------------

    public static IReadOnlyList<string> Microphones() => WaveInCapture.Devices();

    /// <summary>
    /// Opens only while something could use the audio: talk (the key or
    /// open mic) or the settings overlay's microphone test. Opening a
    /// device takes time, so a failure backs off instead of retrying
    /// every frame.
    /// </summary>
    void TickMicrophone(double now)
    {
        // Talk needs voice enabled and a connection. The microphone test needs only voice enabled.
        var wanted = Settings.Enabled && (_online && ((Settings.OpenMic || Sender.Gate.KeyDown || now - _talkKeyUpAt < WarmSeconds)) || TestMicrophone);
        if (wanted && _capture is { Running: true } && _openedMicrophone != Settings.Microphone)
        {
            // The selection changed while the device was open (normally the
            // overlay's test); close so the new pick takes effect, and reopen
            // right away — no retry backoff had been earned.
            CloseCapture();
        }
        // A device that stopped on its own needs one fresh attempt: left in
        // place it silently stops capturing while talk is still "on".
        if (wanted && _capture is { Running: false })
        {
            CloseCapture();
            // A device that died waits at least a second before reopening, so a failing device is
            // not hammered.
            _nextOpenTry = Math.Max(_nextOpenTry, now + 1.0);
        }

        if (wanted)
        {
            if (_capture is { Running: true }) return;
            if (now < _nextOpenTry) return;

            _capture?.Dispose();
            _capture = _makeCapture();
            _capture.Frame += OnCaptureFrame;
            if (_capture.Start(Settings.Microphone))
            {
                _openedMicrophone = Settings.Microphone;
                MicrophoneFailure = null;
                return;
            }
            MicrophoneFailure = _capture.Failure;
            _capture.Dispose();
            _capture = null;
            // A failed open waits 5 s before the next try.
            _nextOpenTry = now + 5.0;
            return;
        }

        // The microphone closes as soon as nothing wants it, which also stops the sender.
        if (!wanted && _capture != null) CloseCapture();
    }

    /// <summary>Runs on the capture device's thread.</summary>
    void OnCaptureFrame(short[] frame)
    {
        // The call that clears the key can be lost. Every key-down call
        // renews a lease instead; without renewals the key is released, so
        // the microphone cannot stay open and transmitting for good.
        if (Sender.Gate.KeyDown && _clock() - Volatile.Read(ref _keyRenewedAt) > KeyLeaseSeconds)
            Sender.Gate.KeyDown = false;
        // The lease check runs on every captured frame, so a lost key-up ends talk within about
        // 0.2 s.
        Sender.Feed(frame);
    }

    void CloseCapture()
    {
        var capture = _capture;
        if (capture != null) { capture.Frame -= OnCaptureFrame; capture.Dispose(); _capture = null; }
        // The sender is stopped on every close, not only at shutdown.
        Sender.Stop();
    }

    /// <summary>
    /// Closes the microphone and forgets every speaker, so none stay registered with the mixer.
    /// </summary>
    void Shutdown()
    {
        CloseCapture();
        _talkKeyUpAt = double.NegativeInfinity;
        // Keys are copied first, because the mixer removal and the clear change the speaker set.
        foreach (var netId in _speakers.Keys.ToList())
            Mixer.Remove(netId);
        _speakers.Clear();

        while (_outgoing.TryDequeue(out _)) { }
    }

    // ----- Receiving people ------------------------------------------------

    /// <summary>
    /// A voice frame from a remote player. The first one for a person
    /// creates their stream, so nobody is "added"; they simply start
    /// producing audio, which is the join.
    /// </summary>
    public void OnVoiceFrom(int netId, ushort seq, ReadOnlySpan<byte> frame)
    {
        // Frames are dropped while disabled or offline, so no speaker is created then.
        if (!Settings.Enabled || !_online) return;
        if (!VoiceWire.IsOurFrame(frame)) return;   // not a frame this build can decode

        var now = _clock();

        // A player is not voice unless the roster knows who they are.
        // Refusing the frame is what keeps a misbehaving peer from inventing
        // voices.
        if (!_roster.TryGet(netId, out var name, out var position)) return;

        // Muting is by name, so someone who leaves and returns is still muted.
        if (Settings.IsMuted(name)) return;

        if (!_speakers.TryGetValue(netId, out var speaker))
        {
            // A goodbye from someone without a stream creates nothing.
            if (frame.Length == 0) return;
            speaker = new Speaker(Mixer.Get(netId));
            _speakers[netId] = speaker;
        }

        // A zero position is taken as unknown, and the last known place is kept.
        if (position != default(Vector3))
        {
            speaker.LastPosition = position;
            speaker.HasPosition = true;
        }

        // The frame is copied, because the span does not outlive this call.
        speaker.Stream.Jitter.Push(seq, frame.Length == 0 ? Array.Empty<byte>() : frame.ToArray(), now);
        if (frame.Length == 0)
        {
            speaker.Speaking = false; // goodbye
            return;
        }

        // Speaking follows talkspurts: two frames inside 65 ms. Sparse
        // frames sent during silence never earn it.
        if (now - speaker.LastFrameAt <= SpeakingPairSeconds) speaker.Speaking = true;

        // This is updated after the check, so the comparison is with the previous frame.
        speaker.LastFrameAt = now;
    }

    public bool IsSpeaking(int netId) => _speakers.TryGetValue(netId, out var s) && s.Speaking;
    public IEnumerable<int> Speaking => _speakers.Where(p => p.Value.Speaking).Select(p => p.Key);

    public bool IsMuted(string name) => Settings.IsMuted(name);
    public IReadOnlyList<string> MutedNames => Settings.Muted;

    /// <summary>
    /// Stops an existing speaker's stream at once, so muting takes effect
    /// immediately.
    /// </summary>
    public bool Mute(string name)
    {
        var added = Settings.Mute(name);
        if (added) DropMutedStreams();
        return added;
    }

    public bool Unmute(string name) => Settings.Unmute(name);

    public bool ToggleMute(string name)
    {
        if (IsMuted(name)) { Unmute(name); return false; }
        Mute(name); return true;
    }

    void DropMutedStreams()
    {
        // ToList so we are not modifying during enumeration.
        foreach (var (netId, speaker) in _speakers.ToList())
        {
            if (!_roster.TryGet(netId, out var name, out _)) continue;
            if (!Settings.IsMuted(name)) continue;
            speaker.Stream.Jitter.Clear();
            Mixer.Remove(netId);
            _speakers.Remove(netId);
        }
    }

    /// <summary>
    /// Called on the game thread: applies the settings, opens or closes the
    /// microphone, places each speaker, and forgets those who went quiet.
    /// </summary>
    public void Tick(Vector3 listener, float yaw)
    {
        var now = _clock();
        ApplySettings();
        TickMicrophone(now);

        if (_speakers.Count == 0) return;

        // The loop works on a copy, since forgotten speakers are removed inside it.
        foreach (var (netId, speaker) in _speakers.ToList())
        {
            if (_roster.TryGet(netId, out _, out var pos))
            {
                if (pos != default(Vector3))
                {
                    speaker.LastPosition = pos;
                    speaker.HasPosition = true;
                }
            }

            // The sound comes from where the speaker stands (VoiceSpatial).
            var (g, pan, cutoff) = Placement(listener, yaw, speaker);
            speaker.Stream.Place(g, pan, cutoff);

            // The last frame represents the end of the talkspurt; a small grace
            // period prevents flickering during normal packet jitter.
            if (speaker.Speaking && now - speaker.LastFrameAt > 0.3f) speaker.Speaking = false;

            // A speaker silent this long is forgotten (goodbye can be lost).
            if (now - speaker.LastFrameAt > ForgetAfter)
            {
                // The buffer is cleared before the mixer lets go, so nothing stale is played if
                // the stream object is reused.
                speaker.Stream.Jitter.Clear();
                Mixer.Remove(netId);
                _speakers.Remove(netId);
            }
        }
    }

    // Where the sound comes from, as the mixer's levers: each ear's gain and
    // the one-pole filter coefficient for the high end lost behind the
    // listener (see VoiceSpatial). A speaker with no known place is heard in
    // the middle.
    static (float Gain, float Pan, float Cutoff) Placement(Vector3 listener, float yaw, Speaker speaker)
    {
        // With no known place, the gain is half and the sound is centred and unfiltered.
        float gain = 0.5f, pan = 0, cutoff = 0;
        if (speaker.HasPosition)
        {
            var (metres, side, behind) = VoiceSpatial.Place(listener, yaw, speaker.LastPosition);
            gain = VoiceSpatial.Gain(metres) * VoiceSpatial.BehindGain(behind);
            pan = side;
            cutoff = behind;
        }
        var (left, right) = VoiceSpatial.Pan(pan);
        var hz = VoiceSpatial.CutoffHz(cutoff);
        // This is the one-pole coefficient at 44.1 kHz. For example, 12000 Hz gives 1 - e^-1.71,
        // about 0.82.
        var coefficient = 1f - MathF.Exp(-2f * MathF.PI * hz / 44100f);
        return (gain * left, gain * right, coefficient);
    }

    public void Dispose() => Shutdown();

    sealed class Speaker
    {
        public SpeakerStream Stream { get; }
        public double LastFrameAt;
        public bool Speaking;
        public Vector3 LastPosition;
        public bool HasPosition;

        public Speaker(SpeakerStream stream)
        {
            Stream = stream;
            LastFrameAt = double.NegativeInfinity;
        }
    }
}
