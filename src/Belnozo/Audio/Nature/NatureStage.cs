using System.Collections.Concurrent;
using System.Numerics;
using NAudio.Wave;

namespace Belnozo.Audio.Nature;

/// <summary>
/// The whole nature system, one object: a set of beds mixed under one stage, the
/// foreground calls from a loaded library, one reverb, and one muffle applied to
/// all of it, all behind a single ISampleProvider that the engine sums with the
/// game and its music.
///
/// The game asks, every frame, for what each bed should feel like: how loud, how
/// strong, which way it lies and how wrapped round the listener it is, what space
/// the listener stands in, and whether the listener is muffled. The stage eases
/// toward each answer on the audio thread, so a changed ask crossfades quietly
/// rather than stepping.
/// </summary>
public sealed class NatureStage : ISampleProvider
{
    /// <summary>
    /// How many foreground calls may sound at once. A cap, not a target: a whole
    /// flock calling at once would not sound like one flock, and the cap is what
    /// stops a storm of requests from building into exactly that.
    /// </summary>
    public const int MaxCalls = 18;

    /// <summary>
    /// The falloff: a call is at full level when the listener stands this close, and
    /// softer beyond it, roughly inversely.
    /// </summary>
    public const float ReferenceMetres = 10f;

    /// <summary>
    /// Past this, a call is not faintly there any more, it is not there: an inverse
    /// gain is never zero at any distance, so many creatures on a map would add up
    /// to a constant hiss.
    /// </summary>
    public const float HearingMetres = 220f;

    /// <summary>The level every foreground call is mixed at.</summary>
    public const float CallLevel = 0.22f;

    /// <summary>The mix rate, which is the shared rate: see AudioEngine.Format.</summary>
    public WaveFormat WaveFormat => AudioEngine.Format;

    /// <summary>
    /// Overall gain applied after the muffle dip and before the soft ceiling; it is read on the
    /// audio thread without the lock.
    /// </summary>
    public float Volume { get; set; } = 1f;

    /// <summary>Whether a call library has been published, so foreground calls can sound.</summary>
    public bool CallsReady => _library is not null;

    // What the game has asked for, guarded by _gate: the setters run on the main
    // thread, and the audio thread copies the asks out under the same lock once
    // a block in Read.
    private readonly Lock _gate = new();
    private readonly float[] _askTarget;
    private readonly float[] _askIntensity;
    private readonly float[] _askSpread;
    private readonly Vector2[] _askDirection;
    private float _askMuffle;
    private Vector3 _askListener;
    private float _askYaw;
    private NatureSpace _askSpace = NatureSpace.Open;

    /// <summary>
    /// Bed arrays are indexed by the enum value cast to int, so this assumes the kinds run from
    /// zero without gaps.
    /// </summary>
    static readonly int BedCount = Enum.GetValues<NatureBedKind>().Length;

    /// <summary>Every bed, one per kind.</summary>
    readonly NatureBed[] _beds;

    // The audio thread's own copies, smoothed toward the ask once a block.
    readonly float[] _gain;
    /// <summary>
    /// Copied from the asks under the lock once a block; only the audio thread reads these, so
    /// mixing runs without holding the lock.
    /// </summary>
    readonly float[] _target;
    readonly float[] _intensity;
    readonly float[] _spread;
    readonly Vector2[] _direction;
    float _muffle;
    Vector3 _listener;
    NatureSpace _space = NatureSpace.Open;
    readonly NatureRandom _random;
    /// <summary>
    /// The cutoff the two filters below are set for, so they are redesigned only
    /// when the muffle has actually moved, not once a block.
    /// </summary>
    float _muffleSet = -1f;
    /// <summary>
    /// Listener's right-hand axis in the horizontal plane, rebuilt from yaw every block; a bed or
    /// call pans by its dot product with this.
    /// </summary>
    Vector3 _right = Vector3.UnitZ;
    Biquad _muffleL;
    Biquad _muffleR;
    readonly NatureReverb _reverb = new();
    float[] _dryL = [], _dryR = [], _wetL = [], _wetR = [], _bedL = [], _bedR = [];
    // The last variant chosen for each family, so the same recording is never
    // played twice running.
    readonly Dictionary<string, int> _lastVariant = new(StringComparer.Ordinal);

    // The foreground calls. The library is published with a volatile write from
    // the thread that loads it, and the mixer reads it once a block, so a library
    // published late simply is not there until then rather than being half
    // there: the game asks freely before that point and simply gets silence.
    volatile NatureCallLibrary? _library;
    /// <summary>
    /// Filled from the game thread and drained only by the audio thread in StartRequested.
    /// </summary>
    readonly ConcurrentQueue<CallRequest> _requests = new();
    readonly CallVoice[] _calls = new CallVoice[MaxCalls];

    /// <summary>
    /// The same seed always gives the same beds and the same variant choices.
    /// </summary>
    public NatureStage(ulong seed = 0x4E41545552)
    {
        _random = new NatureRandom(seed);
        _askTarget = new float[BedCount];
        _askIntensity = new float[BedCount];
        _askSpread = new float[BedCount];
        _askDirection = new Vector2[BedCount];
        _gain = new float[BedCount];
        _target = new float[BedCount];
        _intensity = new float[BedCount];
        _spread = new float[BedCount];
        _direction = new Vector2[BedCount];
        _beds = new NatureBed[BedCount];
        for (var i = 0; i < BedCount; i++)
        {
            // Each bed gets its own seed, offset by 7919 per index, so two beds of one kind never
            // share a noise stream. For example, index 3 gets seed + 23757.
            _beds[i] = MakeBed((NatureBedKind)i, seed + (ulong)i * 7919ul);
            // Both copies start with the same defaults so the first block has nothing to ease away
            // from: full spread, meaning no panning, and mid intensity.
            _askSpread[i] = _spread[i] = 1f;
            _askIntensity[i] = _intensity[i] = 0.4f;
        }
        for (var i = 0; i < _calls.Length; i++) _calls[i] = new CallVoice();
    }

    /// <summary>
    /// The constructor for every bed, in one place: each kind maps to the bed and
    /// voice that sounds it, and anything else falls to the crystal hum.
    /// </summary>
    internal static NatureBed MakeBed(NatureBedKind kind, ulong seed) => kind switch
    {
        NatureBedKind.StreamWater => new StreamBed(seed),
        NatureBedKind.Surf => new SurfBed(SurfVoice.Sea, seed),
        NatureBedKind.Lapping => new SurfBed(SurfVoice.Lap, seed),
        NatureBedKind.BreezeGrass => new BreezeBed(BreezeVoice.Grass, seed),
        NatureBedKind.BreezeLeaves => new BreezeBed(BreezeVoice.Leaves, seed),
        NatureBedKind.BreezeSea => new BreezeBed(BreezeVoice.Sea, seed),
        NatureBedKind.BreezeDry => new BreezeBed(BreezeVoice.Dry, seed),
        NatureBedKind.BreezeFaint => new BreezeBed(BreezeVoice.Faint, seed),
        NatureBedKind.BreezeHigh => new BreezeBed(BreezeVoice.High, seed),
        NatureBedKind.BreezeCold => new BreezeBed(BreezeVoice.Cold, seed),
        NatureBedKind.BreezeGale => new BreezeBed(BreezeVoice.Gale, seed),
        NatureBedKind.BreezeFins => new BreezeBed(BreezeVoice.Fins, seed),
        NatureBedKind.BreezeStill => new BreezeBed(BreezeVoice.Still, seed),
        NatureBedKind.BreezeDeadGrass => new BreezeBed(BreezeVoice.DeadGrass, seed),
        NatureBedKind.BreezeUpdraft => new BreezeBed(BreezeVoice.Updraft, seed),
        NatureBedKind.BreezeHollow => new BreezeBed(BreezeVoice.Hollow, seed),
        NatureBedKind.BreezeOpenAir => new BreezeBed(BreezeVoice.OpenAir, seed),
        NatureBedKind.BreezeGlassy => new BreezeBed(BreezeVoice.Glassy, seed),
        NatureBedKind.CricketsField => new CricketsBed(CricketVoice.Field, seed),
        NatureBedKind.CricketsWoodland => new CricketsBed(CricketVoice.Woodland, seed),
        NatureBedKind.CricketsDesert => new CricketsBed(CricketVoice.Desert, seed),
        NatureBedKind.CricketsSparse => new CricketsBed(CricketVoice.Sparse, seed),
        NatureBedKind.FrogsMarsh => new FrogsBed(FrogVoice.Marsh, seed),
        NatureBedKind.FrogsMarshDay => new FrogsBed(FrogVoice.MarshDay, seed),
        NatureBedKind.FrogsRiverbank => new FrogsBed(FrogVoice.Riverbank, seed),
        NatureBedKind.EarthRumble => new RumbleBed(seed),
        _ => new CrystalHumBed(seed)
    };

    /// <summary>
    /// Publishes a loaded library. From here on foreground calls sound; everything
    /// asked before this simply found silence.
    /// </summary>
    internal void UseLibrary(NatureCallLibrary library) => _library = library;

    public void SetListener(Vector3 position, float yaw)
    {
        using var _ = _gate.EnterScope();
        _askListener = position;
        _askYaw = yaw;
    }

    /// <summary>
    /// What a bed should feel like there, from the game, whenever it asks: how
    /// strong (intensity), how wrapped round the listener it is (spread), where its
    /// source lies and how loud it is. A bed that is never asked for stays where it is.
    /// </summary>
    public void SetBed(NatureBedKind bed, float level, float intensity = 0.4f,
        Vector2 direction = default, float spread = 1f)
    {
        // Indexes the ask arrays directly; a value outside the enum's range throws rather than
        // being ignored.
        var chosen = (int)bed;
        using var _ = _gate.EnterScope();
        // Level has no upper clamp; anything above one is left for the soft ceiling in Finish to
        // round off.
        _askTarget[chosen] = Math.Max(0f, level);
        _askIntensity[chosen] = Math.Clamp(intensity, 0f, 1f);
        _askDirection[chosen] = direction;
        _askSpread[chosen] = Math.Clamp(spread, 0f, 1f);
    }

    /// <summary>For a whole place silencing itself, or going still: everything fades out.</summary>
    public void SilenceBeds()
    {
        using var _ = _gate.EnterScope();
        // Only the targets are cleared; intensity, direction and spread stay, so a later SetBed
        // with only a level picks up from those.
        Array.Clear(_askTarget);
    }

    public void SetSpace(NatureSpace space)
    {
        using var _ = _gate.EnterScope();
        _askSpace = space;
    }

    /// <summary>The world muffling the whole system, 0 to 1.</summary>
    public void SetMuffle(float muffle)
    {
        using var _ = _gate.EnterScope();
        _askMuffle = Math.Clamp(muffle, 0f, 1f);
    }

    /// <summary>
    /// How many calls are sounding. Zero until the library is published or while
    /// nothing is close enough to hear.
    /// </summary>
    public int CallsSounding
    {
        get
        {
            var sounding = 0;
            // Read from the game thread without synchronisation, so the count can be a block
            // behind.
            foreach (var voice in _calls) if (voice.Playing) sounding++;
            return sounding;
        }
    }

    /// <summary>What a bed is currently sounding at, after its own smoothing.</summary>
    public float BedLevel(NatureBedKind bed) => _gain[(int)bed];

    /// <summary>
    /// Queues a foreground call. Called from the game's own thread, which is what
    /// the volatile read of the library above and the concurrent queue are for:
    /// this never touches the mixer's own state. A backed-up queue or an unloaded
    /// library drops the request rather than growing: the next sighting of the same
    /// creature asks again, and a call that was queued a second too late would be
    /// more wrong than no call at all.
    /// </summary>
    public void Call(string family, Vector3 at, float volume, float pitch = 1f)
    {
        if (_library is null) return;
        // Count is a snapshot, so two callers racing can push the queue slightly past 33, but it
        // cannot grow without bound.
        if (_requests.Count > 32) return;
        _requests.Enqueue(new CallRequest(family, at, volume, pitch));
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // The buffer is interleaved stereo, two floats per frame; an odd count leaves the last
        // float unwritten even though the full count is returned.
        var frames = count / 2;
        Ensure(frames);
        float yaw;
        using (_gate.EnterScope())
        {
            Array.Copy(_askTarget, _target, BedCount);
            Array.Copy(_askIntensity, _intensity, BedCount);
            Array.Copy(_askDirection, _direction, BedCount);
            Array.Copy(_askSpread, _spread, BedCount);
            _listener = _askListener;
            yaw = _askYaw;
            // The asked space is eased toward rather than switched to: a room
            // glides into its next one.
            EaseSpace(_askSpace, frames);
            // The same ease, for the muffle: a listener stepping into a cave is
            // not cut off from everything else at once, the rest of the world
            // trails away.
            _muffle += (_askMuffle - _muffle) * MathF.Min(1f, frames / (44100f * 0.6f));
        }

        // Recomputed once a block from the listener's own yaw, here on the audio
        // thread rather than by whoever set it, so a bed's direction is always
        // against where the listener's ears actually are.
        _right = new Vector3(-MathF.Sin(yaw), 0f, MathF.Cos(yaw));
        // Only the first frames samples are cleared; the buffers can be longer after a larger
        // earlier block.
        Array.Clear(_dryL, 0, frames);
        Array.Clear(_dryR, 0, frames);
        Array.Clear(_wetL, 0, frames);
        Array.Clear(_wetR, 0, frames);

        // Order matters: new voices must start before MixCalls renders them, and both dry and wet
        // sums must be complete before the reverb adds to dry and Finish reads it.
        StartRequested();
        MixBeds(frames);
        MixCalls(frames);
        _reverb.Process(_wetL, _wetR, _dryL, _dryR, frames, _space);
        Finish(buffer, offset, frames);
        return count;
    }

    /// <summary>
    /// Starts the queued calls. The library is volatile and published only
    /// wholesale, so here it is either the old library or the new one, never half
    /// of either; a family it has no variants for is skipped.
    /// </summary>
    void StartRequested()
    {
        var library = _library;
        // Without a library the queue is drained anyway, so stale requests never fire once a
        // library appears.
        if (library is null) { while (_requests.TryDequeue(out _)) { } return; }
        while (_requests.TryDequeue(out var request))
        {
            var variants = library.Variants(request.Family);
            if (variants is null || variants.Length == 0) continue;
            // A free voice if there is one: a call that finds every voice taken is
            // dropped rather than cutting one of the others short.
            CallVoice? voice = null;
            foreach (var candidate in _calls) if (!candidate.Playing) { voice = candidate; break; }
            if (voice is null) continue;
            // A creature's call is its voice, so the same clip back to back reads as
            // a looping sample.
            // Random away from the variant this family last played; with only one on
            // offer there is nothing to avoid and it repeats, which is honest.
            var chosen = _random.Int(variants.Length);
            // Skipping over the previous index picks uniformly among the other variants. For
            // example, with 4 variants and previous 2, chosen becomes 3, 0 or 1.
            if (variants.Length > 1 && _lastVariant.TryGetValue(request.Family, out var previous)
                && chosen == previous)
                chosen = (chosen + 1 + _random.Int(variants.Length - 1)) % variants.Length;
            _lastVariant[request.Family] = chosen;
            voice.Samples = variants[chosen];
            voice.Position = 0;
            voice.Speed = Math.Clamp(request.Pitch, 0.5f, 2f);
            voice.At = request.At;
            voice.Volume = request.Volume;
            voice.AirL = default;
            voice.AirR = default;
            // A negative gain marks a fresh voice, so its first block starts at the target gain
            // instead of fading in from the old voice's values.
            voice.GainL = voice.GainR = voice.Send = -1f;
            voice.Playing = true;
        }
    }

    /// <summary>
    /// Mixes every call that is actually sounding, after every bed has been summed:
    /// distance falloff, panning across the listener, an air filter that closes
    /// with distance, and a reverb send that grows with it.
    /// </summary>
    void MixCalls(int frames)
    {
        foreach (var voice in _calls)
        {
            if (!voice.Playing) continue;
            var delta = voice.At - _listener;
            // Never closer than two, so the falloff below always has something
            // to divide by.
            var distance = MathF.Max(2f, delta.Length() * 0.5f);
            float gain = 0, send = 0;
            float want = 0;
            // A call far off arrives closed rather than full: the air filter's
            // cutoff falls with distance from its open sixteen thousand.
            var air = 16000f;
            // The source in the listener's own terms, from left to right across
            // the listener, for the panning below.
            var toward = 0f;
            if (distance < HearingMetres)
            {
                // Full level inside the reference, falling inversely beyond it,
                // and faded smoothly to nothing over the last stretch before the
                // hearing limit.
                var level = MathF.Min(1f, ReferenceMetres / distance);
                // Smooth ramps over the last 66 metres before the hearing limit, so a call
                // crossing 220 fades out instead of dropping.
                var audible = NatureDsp.Smooth((HearingMetres - distance) / 66f);
                want = voice.Volume * CallLevel * level * audible;
                // Cutoff falls with distance to the 0.6 power, floored at 1500 Hz, then scaled by
                // how open the space is. For example, at 40 it is 16000·0.25^0.6 ≈ 6960 Hz.
                air = Math.Clamp(16000f * MathF.Pow(ReferenceMetres / distance, 0.6f),
                    1500f, 16000f) * Math.Clamp(_space.Air, 0.3f, 1f);
                // A call across the valley comes back wet, scaled by the place as
                // a whole.
                send = _space.Wet * (0.3f + 0.7f * NatureDsp.Smooth(distance / 80f));
                // Full 3D length, including height, so a source overhead has a smaller left-right
                // component.
                var planar = delta.Length();
                if (planar > 1e-3f)
                    toward = Vector3.Dot(delta / planar, _right) * 0.85f;
            }

            // The √2 factor undoes the pan law's centre drop, so a centred call sounds at its full
            // want level in each ear.
            var (ltr, rtr) = NatureDsp.Pan(toward);
            var wantGainL = want * ltr * 1.4142135f;
            var wantGainR = want * rtr * 1.4142135f;
            if (voice.GainL < 0) { voice.GainL = wantGainL; voice.GainR = wantGainR; voice.Send = send; }
            // The filter is redesigned every block, even for a fixed distance.
            voice.AirL.Set(air, 44100);
            // The same cutoff on both channels: any difference between them would
            // phase these two channels against each other.
            voice.AirR.A = voice.AirL.A;
            var samples = voice.Samples;
            var position = voice.Position;
            var speed = voice.Speed;
            var gainL = voice.GainL;
            var gainR = voice.GainR;
            var at = voice.Send;
            for (var i = 0; i < frames; i++)
            {
                var index = (int)position;
                // Stops one sample early because the interpolation reads index + 1; the rest of
                // the block for this voice stays silent.
                if (index >= samples.Length - 1) { voice.Playing = false; break; }
                var fraction = (float)(position - index);
                var raw = (samples[index] + (samples[index + 1] - samples[index]) * fraction) * (1f / 32767f);
                position += speed;
                // Gains and send ramp linearly across the block from last block's value to this
                // one's, so a moving caller never steps.
                var t = i / (float)frames;
                var clean = raw;
                var l = voice.AirL.Low(clean) * (gainL + (wantGainL - gainL) * t);
                var r = voice.AirR.Low(clean) * (gainR + (wantGainR - gainR) * t);
                var wet = at + (send - at) * t;
                _dryL[i] += l; _dryR[i] += r;
                _wetL[i] += l * wet; _wetR[i] += r * wet;
            }
            // Target values become the starting point for the next block, continuing the ramp.
            voice.Position = position;
            voice.GainL = wantGainL;
            voice.GainR = wantGainR;
            voice.Send = send;
        }
    }

    void Ensure(int frames)
    {
        // Buffers only grow, never shrink; every buffer is sized together, so checking one covers
        // all six.
        if (_dryL.Length >= frames) return;
        _dryL = new float[frames];
        _dryR = new float[frames];
        _wetL = new float[frames];
        _wetR = new float[frames];
        _bedL = new float[frames];
        _bedR = new float[frames];
    }

    void EaseSpace(NatureSpace asked, int frames)
    {
        // Space reaches its target over about 1.5 s, worked as a per-block share. For example,
        // 1024 frames move about 1.5% of the way.
        var amount = MathF.Min(1f, frames / (44100f * 1.5f));
        _space = NatureSpace.Lerp(_space, asked, amount);
    }

    /// <summary>
    /// Every bed that is sounding or fading. A bed that is silent and asked to stay
    /// silent costs a couple of comparisons and is not rendered at all.
    /// </summary>
    void MixBeds(int frames)
    {
        // Seconds, for each bed's own ease below: the gain never steps mid-block
        // and clicks, it goes where the ask goes by at most a full level per
        // second and a half rising, and per two seconds falling.
        var seconds = frames / 44100f;
        for (var i = 0; i < BedCount; i++)
        {
            var level = _gain[i];
            var target = _target[i];
            // Both ends below 1e-4 snaps the gain to zero and skips rendering, so a faded bed
            // costs nothing and its generator does not advance.
            if (level < 1e-4f && target < 1e-4f) { _gain[i] = 0; continue; }
            // Rising climbs a full level in 1.5 s; falling drops one in 2 s.
            var step = target > level ? seconds / 1.5f : seconds / 2f;
            var next = level + Math.Clamp(target - level, -step, +step);
            _gain[i] = next;

            _beds[i].Render(_bedL, _bedR, frames, _intensity[i]);

            // Where the source lies, as far as the listener's ears go: from
            // direct left to direct right, and scaled back by how much of the
            // breadth is already wrapped round before it is panned at all - a
            // bed that is already all round gets no panning, which is the whole
            // of what spread there means.
            var panDirection = 0f;
            if (_direction[i].LengthSquared() > 1e-6f)
            {
                var from = Vector2.Normalize(_direction[i]);
                // Direction is a horizontal (x, z) vector dotted with the right axis; full spread
                // of 1 zeroes the pan.
                panDirection = (from.X * _right.X + from.Y * _right.Z)
                    * (1f - _spread[i]) * 0.85f;
            }
            var (tl, tr) = NatureDsp.Pan(panDirection);
            tl *= 1.4142135f;
            tr *= 1.4142135f;

            for (var k = 0; k < frames; k++)
            {
                var a = level + (next - level) * (k / (float)frames);
                _dryL[k] += _bedL[k] * a * tl;
                _dryR[k] += _bedR[k] * a * tr;
            }

            // Beds send to the reverb at a fixed fifth of the space's wetness, using the
            // end-of-block gain without a ramp.
            var toWet = _space.Wet * 0.2f;
            if (toWet > 1e-3f)
                for (var k = 0; k < frames; k++)
                {
                    _wetL[k] += _bedL[k] * next * toWet;
                    _wetR[k] += _bedR[k] * next * toWet;
                }
        }
    }

    void Finish(float[] buffer, int offset, int frames)
    {
        // Redesigned only when the cutoff has moved by more than a hertz, not
        // once a block: a cutoff that is constant for thousands of blocks costs
        // no repeated coefficient work at all.
        var cutoff = 18000f * MathF.Pow(0.083f, _muffle);
        if (MathF.Abs(cutoff - _muffleSet) > 1f)
        {
            _muffleL.Lowpass(cutoff, 0.6f, 44100);
            _muffleR.Lowpass(cutoff, 0.6f, 44100);
            _muffleSet = cutoff;
        }
        // Full muffle also drops the level to 40%.
        var dip = 1f - 0.6f * _muffle;
        var level = Volume * dip;
        for (var i = 0; i < frames; i++)
        {
            var muffledL = _muffleL.Process(_dryL[i]) * level;
            var muffledR = _muffleR.Process(_dryR[i]) * level;
            buffer[offset + (2 * i)] = Soft(muffledL);
            buffer[offset + (2 * i) + 1] = Soft(muffledR);
        }
    }

    /// <summary>A soft ceiling: untouched below the knee, rounded off toward one above it.</summary>
    static float Soft(float x)
    {
        // Below 0.75 the signal passes linearly; above it tanh bends the curve so its magnitude
        // approaches but never reaches one.
        const float knee = 0.75f;
        var ax = MathF.Abs(x);
        if (ax <= knee) return x;
        return MathF.Sign(x) * (knee + (1f - knee) * MathF.Tanh((ax - knee) / (1f - knee)));
    }

    /// <summary>
    /// A request for a call: the family, where the caller stands, the volume, and
    /// the pitch scale to sound it at.
    /// </summary>
    readonly record struct CallRequest(string Family, Vector3 At, float Volume, float Pitch);

    /// <summary>
    /// One call, one voice: which variant of the family and where in it, where the
    /// caller stands, what it is heard at, and its air filters, gains and reverb send.
    /// </summary>
    sealed class CallVoice
    {
        public short[] Samples = [];
        public double Position;
        public float Speed = 1f;
        public Vector3 At;
        public float Volume;
        public bool Playing;
        /// <summary>
        /// One-pole air filters per channel; kept across blocks so filter state carries on, and
        /// reset to default when a voice starts.
        /// </summary>
        public OnePole AirL, AirR;
        public float GainL, GainR, Send;
    }
}
