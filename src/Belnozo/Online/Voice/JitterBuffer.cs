namespace Belnozo.Online.Voice;

/// <summary>
/// Turns a network's uneven arrivals into the steady stream the speaker needs.
/// One per person who is talking; a new joiner simply has one too, so there
/// is never any audio to "catch up" with.
///
/// The depth chases the network's jitter (an EWMA), so it stays shallow on a
/// good link and grows when things wobble. Depth changes happen inside a lost
/// packet, which the listener hears as concealment instead of a click. When the
/// stream stops, the buffer drains quietly after at most four concealed frames
/// and then sits idle, since a goodbye packet is only a hint and may never come.
/// </summary>
public sealed class JitterBuffer
{
    public const int MinTarget   = 2;     // 40 ms is the floor
    public const int MaxTarget   = 10;    // 200 ms, above which pasting the gap is better
    public const int InitialTarget = 3;   // 60 ms, so the first packets have some cover
    public const int MaxConceal  = 4;     // 80 ms; past it the stream has gone
    public const int MaxBuffered = 30;    // 600 ms through a stall, then old frames go

    enum State { Idle, Filling, Playing }

    readonly object _gate = new();
    readonly Dictionary<long, byte[]> _frames = new();

    State _state = State.Idle;
    long _highest;            // highest extended seq received
    bool _haveHighest;
    long _play;               // next extended seq we owe the sink
    double _fillStart;
    int _expandOwed;          // depth grew while we were playing; fake it out loud
    int _target = InitialTarget;
    int _want = InitialTarget;  // where jitter says the depth should be
    int _missStreak;
    int _calm;                // frames since the last miss

    // Jitter is measured between arrivals that move the stream forward
    // (RFC 3550 A.8).
    long _lastExt;
    double _lastArrival;
    bool _haveLast;
    double _jitter;           // EWMA of inter-arrival deviation, seconds

    int _sinceSkip = 100;     // frames since last adaptive skip (rate limit)
    int _sinceBump = 100;     // frames since last jitter-driven expand (rate limit)

    public long Received { get; private set; }
    public long Duplicates { get; private set; }
    public long Late { get; private set; }
    public long Concealed { get; private set; }
    public long Skipped { get; private set; }
    public long Underruns { get; private set; }
    public int Epoch { get; private set; }
    public int TargetFrames { get { lock (_gate) return _target; } }
    public int TargetMilliseconds => TargetFrames * 20;
    public int Buffered { get { lock (_gate) return _frames.Count; } }
    public double JitterMilliseconds { get { lock (_gate) return _jitter * 1000.0; } }
    public bool Active { get { lock (_gate) return _state != State.Idle; } }

    /// <summary>
    /// Takes one frame on the network thread. Duplicates are dropped at once.
    /// </summary>
    public void Push(ushort seq, byte[] frame, double now)
    {
        lock (_gate)
        {
            // Sequence numbers are 16-bit and wrap, so each one is widened to a long relative to
            // the highest seen. For example, with highest 65535, seq 2 becomes 65538.
            var p = Extend(seq);
            // The duplicate check comes before any state change, so a repeat never moves the
            // jitter estimate or the counters.
            if (_frames.ContainsKey(p)) { Duplicates++; return; }

            // A departure note that left no open stream hides nothing.
            if (frame.Length == 0 && _state == State.Idle) return;

            // Too late: already played past, or so far behind it means a reset.
            if (_state == State.Playing && p < _play || _state == State.Filling && p < _play - MaxConceal)
            {
                // A frame too late to play still counts, but it is never stored.
                Late++;
                // Noticed too late to shape a playing stream. Bump now so
                // this speaker's next words survive, but do nothing about
                // the frame itself.
                if (_state == State.Playing && frame.Length != 0) Bump();
                return;
            }

            // Pairs more than five frames apart are skipped, as are reordered ones, so one long
            // gap cannot swamp the estimate.
            if (_state != State.Idle && _haveLast && p > _lastExt && p - _lastExt <= 5)   // only near pairs carry jitter (RFC 3550 A.8)
            {
                // This is the deviation from the expected 20 ms spacing. For example, the next
                // frame arriving 30 ms later gives 0.01 s.
                var transit = now - _lastArrival - (p - _lastExt) * 0.02;   // 20 ms per frame
                // The estimate moves 1/16 of the way toward each new sample, so one spike barely
                // shifts it.
                _jitter += (Math.Abs(transit) - _jitter) / 16.0;
            }

            // Only forward arrivals become the reference, so a reordered frame is never measured
            // against a newer one.
            if (!_haveLast || p > _lastExt)
            {
                _lastExt = p;
                _lastArrival = now;
                _haveLast = true;
            }

            _frames[p] = frame;
            Received++;
            if (!_haveHighest || p > _highest)
            {
                _highest = p;
                _haveHighest = true;
            }

            if (_state == State.Idle)
            {
                _state = State.Filling;
                // Playback starts at the first frame to arrive, whatever its number.
                _play = p;
                _fillStart = now;
                _expandOwed = 0;
                Epoch++;
            }
            else if (_state == State.Filling && p < _play)
            {
                // While filling, an earlier frame arriving later pulls the start back so it is
                // still played.
                _play = p;
            }

            // The trim runs after the insert, so the new frame counts toward the 30-frame cap.
            if (_frames.Count > MaxBuffered) TrimOldest();

            // Hold several times the jitter (so the odd late packet is absorbed)
            // rather than exactly it, plus some local slack.
            _want = Math.Clamp((int)Math.Ceiling(3.0 * _jitter / 0.02) + 2, MinTarget, MaxTarget);
        }
    }

    /// <summary>
    /// Frees only the oldest frames, so the sink stream keeps flowing and the
    /// speaker is not marked stopped: a flood becomes "heard most of it"
    /// instead of "heard one second".
    /// </summary>
    void TrimOldest()
    {
        while (_frames.Count > MaxBuffered)
        {
            long lowest = long.MaxValue;
            // This is a linear scan, cheap because the map never holds more than 31 frames here.
            foreach (var k in _frames.Keys) lowest = Math.Min(lowest, k);
            _frames.Remove(lowest);
            Skipped++;
        }

        // Arrivals behind the read position are dropped as Late from here
        // on, so playback must be able to reach the oldest frame that is
        // still allowed to exist.
        if (_state != State.Idle)
        {
            long lowest = long.MaxValue;
            foreach (var q in _frames.Keys) lowest = Math.Min(lowest, q);
            // The read position may only move forward to the oldest surviving frame, never back.
            if (_play < lowest) _play = lowest;
        }
    }

    /// <summary>
    /// Asked exactly once per 20 ms of real time, never faster. The sink owns
    /// the clock, so the buffer answers rather than pushing.
    /// </summary>
    public JitterOutput Next(double now)
    {
        lock (_gate)
        {
            // Both rate limits advance on every call, idle or not, so they measure real time in
            // frames.
            _sinceSkip++;
            _sinceBump++;
            if (_state == State.Idle) return new(JitterKind.Nothing);

            if (_state == State.Filling)
            {
                // Mid-burst, buffered frames are as good as a full start.
                if (now - _fillStart < _target * 0.02 && _frames.Count <= _target)
                    return new(JitterKind.Nothing);
                // This is reached after the target depth in time has passed, or once more frames
                // than the target are queued.
                _state = State.Playing;
                _missStreak = 0;
                _calm = 0;
                _expandOwed = 0;
            }

            // Depth grew: owe repeats, paid out one per frame so the delay
            // grows one frame at a time.
            if (_want > _target)
            {
                // Growth is never applied at once. Each owed frame is paid as one concealment
                // below.
                _expandOwed += _want - _target;
                _target = _want;
            }
            // Depth shrank while things were calm: quietly shorter, and only
            // once a real calm has been observed, so it never flaps.
            else if (_want < _target && _calm >= 150)
            {
                _target--;
                _calm = 0;
            }

            // Queue grew past depth plus two: shorten by dropping the frame
            // that is due now, at most once every four frames.
            if (_frames.Count > _target + 2 && _sinceSkip >= 4 && _frames.Remove(_play))
            {
                // The skip happens only if the due frame is actually present. A gap is never
                // skipped.
                _play++;
                Skipped++;
                _sinceSkip = 0;
            }

            if (_frames.TryGetValue(_play, out var pcm))
            {
                // A goodbye is never held back by owed expansion, so the end arrives on time.
                if (_expandOwed > 0 && pcm.Length != 0)
                {
                    // Conceal one more step rather than emitting it: one
                    // frame is "lost" to the caller while the queue keeps
                    // the held frame for next time.
                    _expandOwed--;
                    Concealed++;
                    return new(JitterKind.Lost);
                }

                _frames.Remove(_play);
                _play++;
                _missStreak = 0;
                _calm++;

                // An empty frame ends the stream. Anything queued behind it is thrown away.
                if (pcm.Length == 0)
                {
                    _state = State.Idle;
                    _frames.Clear();
                    return new(JitterKind.End);
                }
                return new(JitterKind.Frame, pcm);
            }

            if (_frames.Count > 0)
            {
                long lowest = long.MaxValue;
                foreach (var k in _frames.Keys) lowest = Math.Min(lowest, k);
                // The following frame is offered for FEC recovery only when it directly follows
                // and carries audio.
                byte[]? next = lowest - _play == 1 && _frames[lowest].Length != 0
                    ? _frames[lowest]
                    : null;

                // Talk vanished for a while mid-stream and came back: a fresh
                // fragment, so start filling again from it.
                if (lowest - _play > MaxConceal)
                {
                    // Past MaxConceal frames of gap, concealing would be longer than the stream is
                    // allowed to vanish, so playback starts over at the next frame.
                    _play = lowest;
                    _state = State.Filling;
                    _fillStart = now;
                    _expandOwed = 0;
                    Epoch++;
                    return new(JitterKind.Nothing);
                }

                // A gap of up to four frames is concealed one frame per call while the queue still
                // holds later audio.
                _play++;
                Concealed++;
                _calm = 0;
                return new(JitterKind.Lost, next);
            }

            _missStreak++;
            // Five empty calls in a row with nothing queued mean the talk is over, so the buffer
            // goes idle without waiting for a goodbye.
            if (_missStreak > MaxConceal)
            {
                _state = State.Idle;
                return new(JitterKind.Nothing);
            }

            // Only the first empty call of a run counts as an underrun and bumps the depth.
            if (_missStreak == 1)
            {
                Underruns++;
                Bump();                    // this one knows the wire can stall
            }

            _play++;
            Concealed++;
            _calm = 0;
            return new(JitterKind.Lost);
        }
    }

    /// <summary>An underrun or a late frame is direct evidence the buffer was too shallow.</summary>
    void Bump()
    {
        // At most one bump per 25 frames (500 ms), and never above MaxTarget.
        if (_sinceBump < 25 || _target >= MaxTarget) return;
        _sinceBump = 0;
        _target++;
        // This raises the wish as well, so the next Next call does not undo the bump.
        _want = Math.Max(_want, _target);
        // While playing, the extra frame of depth is taken as one concealment. While filling, the
        // longer fill covers it.
        if (_state == State.Playing) _expandOwed++;
    }

    long Extend(ushort seq)
    {
        if (!_haveHighest) return seq;
        var delta = (short)(seq - (ushort)_highest);
        return _highest + delta;
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Counters, Epoch, the target depth and the jitter estimate survive a Clear. Only the
            // sequence origin and queue are reset.
            _frames.Clear();
            _state = State.Idle;
            _haveHighest = false;
            _haveLast = false;
        }
    }
}
