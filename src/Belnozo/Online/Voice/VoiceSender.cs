namespace Belnozo.Online.Voice;

/// <summary>
/// The sending end of voice: each 20 ms microphone frame goes through the gate, and while it is
/// open, through the encoder to the sink with its sequence number. When the gate closes, two end
/// markers (frames of no bytes) follow, so the listener ends the stream at once even if one is
/// lost. Open mic also sends the two frames before the one that opened it, so the first syllable
/// is not cut. With DTX, a frame the encoder boils down to a filler, or one quieter than
/// <see cref="SilenceDb"/>, is held back: silence costs nothing on the wire. Every frame the gate
/// lets through takes a sequence number, sent or held, and so does each end marker.
/// </summary>
public sealed class VoiceSender
{
    /// <summary>How many frames before the one that opened open mic are sent with it.</summary>
    public const int PreRollFrames = 2;

    /// <summary>End markers sent after the gate closes.</summary>
    public const int EndMarkers = 2;

    /// <summary>Frames quieter than this carry no voice and are held back when DTX is on.</summary>
    public const float SilenceDb = -70f;

    readonly Action<ushort, byte[], int> _sink;
    readonly VoiceEncoder _encoder;
    readonly bool _dtx;
    readonly object _lock = new();
    readonly byte[] _packet = new byte[VoiceFormat.MaxFrameBytes];
    readonly short[][] _preRoll = [new short[VoiceFormat.FrameSamples], new short[VoiceFormat.FrameSamples]];
    int _preRollHeld;   // how many of the frames before this one are in _preRoll, oldest first
    ushort _seq;
    int _endsDue;

    /// <param name="sink">Takes the sequence number, a buffer and the length to send from it; a
    /// length of 0 is an end marker. The buffer is reused, so the sink copies what it keeps.</param>
    /// <param name="complexity">The encoder's complexity.</param>
    /// <param name="startSeq">The first sequence number.</param>
    /// <param name="dtx">Whether silence is held back.</param>
    public VoiceSender(Action<ushort, byte[], int> sink, int complexity = VoiceEncoder.DefaultComplexity,
        int startSeq = 0, bool dtx = true)
    {
        _sink = sink;
        _dtx = dtx;
        _encoder = new VoiceEncoder(complexity, voice: dtx);
        _seq = unchecked((ushort)startSeq);
    }

    public VoiceGate Gate { get; } = new();

    /// <summary>Whether the gate let the last frame through.</summary>
    public bool Transmitting { get; private set; }

    /// <summary>The microphone's level at the last frame, in dBFS.</summary>
    public float LevelDb => Gate.LevelDb;

    public long FramesEncoded { get; private set; }
    public long FramesSent { get; private set; }

    /// <summary>Frames the gate let through that were held back as silence.</summary>
    public long FillersHeld { get; private set; }

    /// <summary>Takes one 20 ms frame from the microphone.</summary>
    public void Feed(ReadOnlySpan<short> frame)
    {
        if (frame.Length != VoiceFormat.FrameSamples) return;
        lock (_lock)
        {
            var edge = Gate.Process(frame);
            Transmitting = Gate.Open;
            switch (edge)
            {
                case GateEdge.Start:
                    // A new stream is a new speaker to the listener, whose decoder starts afresh;
                    // the encoder does too.
                    _encoder.Reset();
                    if (Gate.Mode == VoiceMode.OpenMic)
                        for (int i = 0; i < _preRollHeld; i++) Send(_preRoll[i]);
                    _endsDue = 0;
                    Send(frame);
                    break;
                case GateEdge.Talking:
                    Send(frame);
                    break;
                case GateEdge.Stop:
                    _endsDue = EndMarkers;
                    SendEnd();
                    break;
                default:
                    if (_endsDue > 0) SendEnd();
                    break;
            }
            Remember(frame);
        }
    }

    /// <summary>
    /// The microphone is closing: a stream still going is ended at once with its end markers, and
    /// the next frame starts afresh.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (Gate.Open) _endsDue = EndMarkers;
            while (_endsDue > 0) SendEnd();
            Gate.Reset();
            Transmitting = false;
            _preRollHeld = 0;
        }
    }

    void Send(ReadOnlySpan<short> frame)
    {
        int size = _encoder.Encode(frame, _packet);
        FramesEncoded++;
        var seq = _seq++;
        if (_dtx && (size <= VoiceWire.DtxFillerBytes || VoiceGate.Level(frame) < SilenceDb))
        {
            FillersHeld++;
            return;
        }
        FramesSent++;
        _sink(seq, _packet, size);
    }

    void SendEnd()
    {
        _endsDue--;
        _sink(_seq++, _packet, 0);
    }

    /// <summary>Keeps the last frames for open mic's pre-roll.</summary>
    void Remember(ReadOnlySpan<short> frame)
    {
        if (_preRollHeld == PreRollFrames)
        {
            (_preRoll[0], _preRoll[1]) = (_preRoll[1], _preRoll[0]);
            _preRollHeld--;
        }
        frame.CopyTo(_preRoll[_preRollHeld++]);
    }
}
