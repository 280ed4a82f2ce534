using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Lightning;

namespace Belnozo.Core;

/// <summary>
/// Runs the sky's weather: the clock, the look and its blends, the weather
/// beds, the strikes and their thunder, the tornado with its bites, debris and
/// grab, and — in <see cref="FollowsServer"/> mode — the host's reported
/// weather in place of the local clock.
/// </summary>
public sealed partial class WeatherKeeper
{
    /// <summary>The funnel's roaring loop.</summary>
    public const string TornadoBed = "tornado_loop";
    /// <summary>The handle the rain beds ride; every bed but the wind loop
    /// shares it.</summary>
    public const string RainHandle = "weather:rain";
    /// <summary>The handle the wind bed rides.</summary>
    public const string WindHandle = "weather:wind";
    /// <summary>The handle the funnel's roar rides.</summary>
    public const string TornadoHandle = "weather:tornado";
    /// <summary>The funnel roar's base gain.</summary>
    public const float TornadoBedVolume = 1f;
    /// <summary>The gain the weather beds keep under full shelter.</summary>
    public const float ShelterVolume = 0.3f;
    /// <summary>How fast the heard shelter eases toward the read one, per
    /// second.</summary>
    public const float ShelterEasePerSecond = 3f;

    /// <summary>How often the site and the shelter are re-read.</summary>
    public const float SiteSeconds = 0.5f;

    /// <summary>How far ahead of the summoner a summoned tornado touches down.</summary>
    public const float SummonReachMetres = 18f;
    /// <summary>Tries to find a standing place before giving up on the
    /// spawn.</summary>
    public const int SpawnTries = 12;

    /// <summary>How many strikes' bolts stay on the air at once, newest
    /// last.</summary>
    public const int BoltRing = 8;

    /// <summary>Frames a grabbed player stays pinned.</summary>
    public const int PinnedFrames = 2;

    /// <summary>The hold's radial spring speed ceiling, in metres a second.</summary>
    public const float MaxSpringMetresPerSecond = 20f;

    private readonly IWeatherGround _world;
    private readonly Random _random;
    private readonly WeatherTerrain _terrain;
    private readonly WeatherClock _clock;
    private readonly StormClock _storm;
    private readonly ThunderQueue _thunder = new();
    private readonly AcidRain _acid = new();
    private readonly WeatherScars _scars;

    private readonly List<DebrisCube> _debris = new();
    private readonly List<WeatherBolt> _bolts = new();
    private readonly List<(int X, int Y, int Z, BlockType Blockton)> _torn = new();
    private readonly List<string> _beds = new();
    private readonly List<(string Handle, string File, Vector3 At, float Gain)> _wanted = new();
    private readonly List<(int X, int Y, int Z, BlockType Blockton)> _taken = new();

    private WeatherSite _site;
    private float _siteTimer;
    private float _shelterRead;
    private float _shelterHeard;
    private bool _underground;
    private WeatherLook _look;
    private WeatherLook _lookFrom;
    private WeatherLook _lookTo;
    private float _lookBlend;
    // What the look's target was read at, so a changed kind or intensity
    // starts a new blend.
    private WeatherKind _lookKind;
    private float _lookIntensity;
    /// <summary>The funnel's flying state.</summary>
    private TornadoState _funnel;
    private Vector3 _funnelFoot;
    private float _biteTimer;
    private Vector2? _summonSpawn;
    private bool _spawnFailed;
    private bool _held;
    private float _heldSeconds;
    private int _heldFrames;
    private float _carryMetres;
    private float _grabY;
    private int _sinking;
    private float _grabCooldown;
    private float _now;
    private float _flashLeft;
    private int _biomeFlashes;

    private bool _follows;
    private bool _scripted;
    private float _scriptHold;

    private WeatherReport? _word;
    private float _wordAge;
    private bool _wordSnap;

    private FunnelReport? _funnelWord;
    private float _funnelAge;
    private float _funnelStrength;
    /// <summary>How long a heard funnel stays while no new word reaches it.</summary>
    public const float FunnelStaleSeconds = 2f;
    /// <summary>The hold's radial spring rate, per second.</summary>
    private const float SpringPerSecond = 1.5f;

    /// <summary>The render radius, in chunks, that bounds the funnel's leash.</summary>
    public int RenderRadiusChunks { get; set; } = 16;

    /// <summary>Whether the funnel tears up the ground it crosses.</summary>
    public bool TearsTheGround { get; set; } = true;

    /// <summary>Whether the local clock throws its own strikes.</summary>
    public bool OwnStrikes { get; set; } = true;

    public WeatherKeeper(IWeatherGround world, Random random, WeatherTerrain terrain)
    {
        _world = world;
        _random = random;
        _terrain = terrain;
        _clock = new WeatherClock(random);
        _storm = new StormClock(random);
        _scars = new WeatherScars(world, WeatherTuning.Current.TornCellBudget);
        // A placeholder site until the first sample, at ring 0 on plains with every kind weighted
        // 1.
        _site = new WeatherSite(0, Biome.Plains, 0,
            WeatherSeverity.At(0), 5, kind => 1);
        // The look starts settled on the clock's first weather instead of blending in from a
        // default.
        SnapLook();
        Publish();
    }

    /// <summary>Raised with a line to show when a tornado arrives or grabs the
    /// player.</summary>
    public event Action<string>? Announce;

    public WeatherKind Current => _clock.Current;
    public float Intensity => _clock.Intensity;
    public float Strength => _clock.Strength;
    public float Remaining => _clock.Remaining;
    public bool Summoned => _clock.Summoned;
    /// <summary>The look shown this frame: the blended look through
    /// <see cref="Trim"/>.</summary>
    public WeatherLook Look => Shown;
    private WeatherLook Shown => Trim is { } scale ? scale(_look) : _look;

    private WeatherLook Trimmed(WeatherLook look) =>
        Trim is { } scale ? scale(look) : look;

    /// <summary>The tornado's damage map.</summary>
    public WeatherScars Scars => _scars;

    /// <summary>An optional adjustment applied to the look before it is
    /// shown. Null leaves the look as it is.</summary>
    public Func<WeatherLook, WeatherLook>? Trim { get; set; }

    /// <summary>Follow the host's reported weather instead of rolling the
    /// local clock.</summary>
    public bool FollowsServer
    {
        get => _follows;
        set
        {
            _follows = value;
            // A follower's clock takes the host's word instead of rolling its own.
            _clock.Rolls = !value;
        }
    }

    /// <summary>A script, a trim or a timed clear currently holds the sky, so
    /// a follower does not take the host's word.</summary>
    public bool ScriptHoldsTheSky => _scripted || Trim is not null || _scriptHold > 0;

    /// <summary>Hear the host's weather report; an instant one applies at once
    /// instead of easing toward it.</summary>
    public void HearServer(in WeatherReport word, bool instant = false)
    {
        _word = word;
        _wordAge = 0f;
        _wordSnap = instant;
    }

    /// <summary>The host's last heard weather report.</summary>
    public WeatherReport? ServerWord => _word;

    /// <summary>Hear the host's funnels and keep the one nearest to
    /// <paramref name="from"/>.</summary>
    public void HearFunnels(IReadOnlyList<FunnelReport> funnels, Vector3 from)
    {
        if (funnels.Count == 0) { _funnelWord = null; return; }
        FunnelReport? nearest = null;
        var best = float.MaxValue;
        foreach (var funnel in funnels)
        {
            var away = Vector2.DistanceSquared(
                new Vector2(funnel.X, funnel.Z), new Vector2(from.X, from.Z));
            if (away < best) { best = away; nearest = funnel; }
        }
        _funnelWord = nearest;
        _funnelAge = 0f;
    }

    /// <summary>Play a strike the host reported, with its seed, unless
    /// underground.</summary>
    public void HearStrike(Vector3 foot, int seed, Vector3 listener)
    {
        if (_underground) { return; }
        StrikeAt(foot, listener, seed);
    }

    /// <summary>The funnel currently in the air, or null when there is none.</summary>
    public TornadoState? Funnel => _funnel.Alive ? _funnel : null;
    /// <summary>A player is held by the funnel.</summary>
    public bool Holding => _held;
    /// <summary>The cloud deck height this frame.</summary>
    public float DeckMetres => WeatherAirs.DeckMetres(Shown, _clock.Strength, WeatherTuning.Current);

    /// <summary>How overcast the sky is this frame: clear's cover blended
    /// toward the shown look's by the clock's strength.</summary>
    public float CloudCover => float.Lerp(WeatherLook.Of(WeatherKind.Clear, 0f).CloudCover,
        Shown.CloudCover, Math.Clamp(_clock.Strength, 0f, 1f));

    /// <summary>How much cover the player is heard under, 0..1: the sky
    /// above their head read twice a second, eased at a set speed every
    /// frame.</summary>
    public float Shelter => _shelterHeard;
    /// <summary>Shelter is full.</summary>
    public bool Inside => Shelter >= 1f;

    /// <summary>The flash is live for this frame.</summary>
    public bool Striking => _flashLeft > 0;

    /// <summary>How many strikes the sky has made this run, heard ones
    /// included. A diagnostic count.</summary>
    internal int StrikesMade { get; private set; }

    /// <summary>Booms queued and not yet heard: a diagnostic count.</summary>
    internal int ThunderWaiting => _thunder.Count;

    /// <summary>The sky's outdoor light gain for this frame: 1 without a
    /// flash or underground, otherwise the config's flash gain.</summary>
    public float LightGain => Striking && !_underground ? WeatherTuning.Current.FlashLightGain : 1f;

    /// <summary>The fog gain the flash lifts while it lives, 1 when it does
    /// not or underground.</summary>
    public float FogGain => Striking && !_underground ? WeatherTuning.Current.FlashFogGain : 1f;

    /// <summary>Queue one harmless strike for the next tick.</summary>
    public void NoteBiomeFlash() => _biomeFlashes++;

    /// <summary>Advance one frame.</summary>
    public void Update(float dt, Player player, VehicleKeeper vehicles, bool inDungeon, Vector3 listener)
    {
        var cfg = WeatherTuning.Current;

        _now += dt;
        _underground = inDungeon;
        SampleSite(dt, player);
        TravelShelter(dt);

        // Following gives way while a script, trim or clear hold owns the sky, and the local clock
        // runs instead.
        if (_follows && !ScriptHoldsTheSky)
        {
            FollowTheServer(dt, cfg);
        }
        else
        {
            RunTheClock(dt);
        }
        AdvanceLook(dt, cfg);

        TickFunnel(dt, player, cfg);
        _scars.Update(dt);
        TickStrikes(dt, player, listener, cfg);
        if (_underground)
        {
            // Thunder is the outdoor sky's: underground no boom is heard, and
            // those already queued are dropped.
            _thunder.Clear();
        }
        else
        {
            _thunder.Play(_now, listener, cfg);
        }
        // A follower plays neither acid nor grab, since those come from the host's own run.
        if (!_follows) // only the local clock runs the acid and the grab
        {
            _acid.Tick(dt, _world, player, _clock.Current, _clock.Strength, inDungeon, cfg);
            TickGrab(dt, player, vehicles, cfg);
        }

        if (_flashLeft > 0)
        {
            _flashLeft = MathF.Max(0f, _flashLeft - dt);
        }
        // A bolt stays listed for the longer of its line's life and its disc's life, so neither is
        // cut short.
        var liveSeconds = MathF.Max(cfg.BoltLifeSeconds, cfg.BoltDiscSeconds);
        // Walk backwards so a removal does not skip the next bolt.
        for (int i = _bolts.Count - 1; i >= 0; i--)
        {
            var bolt = _bolts[i];
            bolt.AgeSeconds += dt;
            if (bolt.AgeSeconds > liveSeconds) { _bolts.RemoveAt(i); }
            else { _bolts[i] = bolt; }
        }

        // Published last, so others read this frame's clock and funnel.
        Publish();
    }

    private void Publish()
    {
        Weather.Current = _clock.Current;
        Weather.Intensity = _clock.Intensity;
        Weather.Strength = _clock.Strength;
        Weather.Funnel = _funnel.Alive ? _funnelFoot : null;
    }

    /// <summary>
    /// The local clock's own tick; while following, the script holds are
    /// counted down here too.
    /// </summary>
    private void RunTheClock(float dt)
    {
        _clock.Update(dt, _site);

        // Outside follow mode the script holds are left alone here; they only count down while
        // following.
        if (!_follows)
        {
            return;
        }
        if (_scriptHold > 0)
        {
            _scriptHold = MathF.Max(0f, _scriptHold - dt);
        }
        // A script's sky is given back to the host once the clock has faded fully to clear.
        if (_scripted && _clock.Current == WeatherKind.Clear && _clock.Strength <= 0f)
        {
            _scripted = false;
        }
    }

    /// <summary>
    /// Follows the host's word: its kind and intensity, and a strength eased
    /// toward the host's as projected from the word's age. A different local
    /// weather still showing fades out first.
    /// </summary>
    private void FollowTheServer(float dt, WeatherConfig cfg)
    {
        if (_word is not { } word)
        {
            return;
        }
        // A snap counts for one frame only; later frames ease again.
        var snap = _wordSnap;
        _wordSnap = false;
        _wordAge += dt;

        // A ramp of zero or less is floored at 0.01 s, so the step never divides by zero.
        var ease = MathF.Max(0.01f, cfg.RampSeconds);
        var step = dt / ease;
        var raw = 0f;
        if (word.Kind != WeatherKind.Clear)
        {
            // The host's strength now: its word's strength plus the ramp since
            // the word, until the word's time runs out, then falling back.
            var covered = MathF.Min(_wordAge, MathF.Max(0f, word.Remaining));
            // Ramp the word's strength up over the time the word still had left, then down over
            // the time since it ran out. With ease 4, strength 0.5, remaining 1 and age 3, covered
            // is 1, so min(1, 0.75) - 2/4 = 0.25.
            raw = MathF.Max(0f,
                MathF.Min(1f, word.Strength + covered / ease) - (_wordAge - covered) / ease);
        }
        // The local clock gets the host's time left less the word's age, never below zero.
        var remaining = MathF.Max(0f, word.Remaining - _wordAge);

        if (_clock.Current == word.Kind)
        {
            if (word.Kind == WeatherKind.Clear)
            {
                return;
            }
            // Intensity is taken only past a small tolerance, so tiny reported differences do not
            // restart the look blend on every word.
            if (MathF.Abs(_clock.Intensity - word.Intensity) > 0.004f)
            {
                _clock.SetIntensity(word.Intensity);
            }
            // Unless snapping, strength moves toward the host's by at most one ramp step per
            // frame, so a late word does not jump the sky.
            var want = snap ? raw : _clock.Strength + Math.Clamp(raw - _clock.Strength, -step, step);
            _clock.SetStrength(want, remaining);
        }
        else if (_clock.Current == WeatherKind.Clear || _clock.Strength <= 0f)
        {
            // A local weather with nothing left gives way to the host's at once.
            _clock.Impose(word.Kind, word.Intensity, snap ? raw : 0f, remaining, word.Summoned);
            if (snap) { SnapLook(); }
        }
        else
        {
            // Another weather still shows: fade it out first, and the host's
            // word waits.
            _clock.SetStrength(MathF.Max(0f, _clock.Strength - step), 0f);
        }
    }

    /// <summary>
    /// Starts a blend toward the clock's kind and intensity whenever either
    /// changes, and advances the blend over the ramp time.
    /// </summary>
    private void AdvanceLook(float dt, WeatherConfig cfg)
    {
        // Any change of kind or intensity restarts the blend from whatever look is showing, even
        // mid-blend, so the look never jumps.
        if (_clock.Current != _lookKind || _clock.Intensity != _lookIntensity)
        {
            _lookKind = _clock.Current;
            _lookIntensity = _clock.Intensity;
            if (_clock.Strength <= 0f)
            {
                // with no strength left there is nothing to blend toward
                SnapLook();
                return;
            }
            _lookFrom = _look;
            _lookTo = WeatherLook.Of(_lookKind, _lookIntensity);
            _lookBlend = 0f;
        }
        if (_lookBlend >= 1f) { return; }

        // With a ramp of 2 s and 60 frames a second, the blend gains about 0.0083 a frame and ends
        // after 120 frames.
        _lookBlend = MathF.Min(1f, _lookBlend + dt / MathF.Max(0.01f, cfg.RampSeconds));
        _look = _lookBlend >= 1f ? _lookTo : WeatherLook.Lerp(_lookFrom, _lookTo, _lookBlend);
    }

    /// <summary>The look's ramp after a summon: a blend from the current look
    /// to the summoned one, or a snap when the strength is nothing.</summary>
    private void BeginSummonedLook()
    {
        if (_clock.Strength <= 0f)
        {
            SnapLook();
            return;
        }
        _lookKind = _clock.Current;
        _lookIntensity = _clock.Intensity;
        _lookFrom = _look;
        _lookTo = WeatherLook.Of(_lookKind, _lookIntensity);
        _lookBlend = 0f;
    }

    /// <summary>Jumps the look straight to the clock's kind and intensity.</summary>
    private void SnapLook()
    {
        _lookKind = _clock.Current;
        _lookIntensity = _clock.Intensity;
        _look = _lookFrom = _lookTo = WeatherLook.Of(_lookKind, _lookIntensity);
        _lookBlend = 1f;
    }

    /// <summary>
    /// The biome's atmosphere for this frame through the weather's look, by
    /// strength, blended while a look blend runs; untouched underground.
    /// </summary>
    public BiomeAtmosphere Compose(BiomeAtmosphere air, GraphicsConfig graphics, float farMetres)
    {
        if (_underground) { return air; }
        // While blending, both end looks are composed and the results mixed, so the atmosphere
        // eases with the look.
        return _lookBlend >= 1f
            ? WeatherAirs.Compose(air, Shown, _clock.Strength, graphics, farMetres)
            : BiomeAtmosphere.Lerp(
                WeatherAirs.Compose(air, Trimmed(_lookFrom), _clock.Strength, graphics, farMetres),
                WeatherAirs.Compose(air, Trimmed(_lookTo), _clock.Strength, graphics, farMetres),
                _lookBlend);
    }

    /// <summary>Keep the weather's own voices steady: start what the shown
    /// look and the strength call for, move what is already on to its gain,
    /// and take off the air a bed no longer wanted.</summary>
    public void RenewBeds(Vector3 listener)
    {
        var tuning = WeatherTuning.Current;
        // Underground the beds fall silent; elsewhere they follow the strength.
        var veil = _underground ? 0f : Math.Clamp(_clock.Strength, 0f, 1f);
        // Shelter thins the beds toward the sheltered volume.
        var roofed = float.Lerp(1f, ShelterVolume, Math.Clamp(Shelter, 0f, 1f));

        // The wanted beds are rebuilt each call; a bed no longer wanted comes
        // off the air.
        _wanted.Clear();
        var look = Shown;
        var pads = look.Bed;
        if (pads is not null)
        {
            _wanted.Add((HandleFor(pads), pads, listener,
                look.BedVolume * veil * roofed * tuning.WeatherVolume));
        }
        var moans = look.SecondBed;
        if (moans is not null)
        {
            _wanted.Add((HandleFor(moans), moans, listener,
                look.SecondBedVolume * veil * roofed * tuning.WeatherVolume));
        }
        if (_funnel.Alive)
        {
            // Direction to the funnel is read on the ground plane only; a funnel on top of the
            // listener falls back to +X.
            var rolled = new Vector3(_funnelFoot.X - listener.X, 0f, _funnelFoot.Z - listener.Z);
            var range = rolled.Length();
            var aim = range > 0.001f ? rolled / range : Vector3.UnitX;
            // The roar is placed a set distance toward the funnel and fades
            // with range.
            var at = listener + aim * tuning.ThunderPanVoxels;
            // The roar reaches zero at twice the roar distance in voxels, since a metre is two
            // voxels here. With a roar of 100, it is 0.5 at 100 voxels.
            var stays = Math.Clamp(1f - (range * 0.5f) / MathF.Max(1f, tuning.TornadoRoarMetres), 0f, 1f);
            // a mirrored funnel's roar follows the host's funnel strength
            var strength = _follows && !_underground
                ? MathF.Max(veil, Math.Clamp(_funnelStrength, 0f, 1f))
                : veil;
            _wanted.Add((TornadoHandle, TornadoBed, at,
                TornadoBedVolume * strength * stays * tuning.WeatherVolume));
        }
        // Stop beds no longer wanted before looping the rest, so a handle that changes file gets
        // no stale loop.
        for (int i = _beds.Count - 1; i >= 0; i--)
        {
            if (Wants(_beds[i])) { continue; }
            Sfx.StopLoop(_beds[i]);
            _beds.RemoveAt(i);
        }
        foreach (var want in _wanted)
        {
            // A loop is renewed every call so its place and gain follow the listener.
            Sfx.Loop(want.Handle, want.File, want.At, want.Gain, 1f);
            // Each handle is listed once, however often it is renewed.
            if (!_beds.Contains(want.Handle)) { _beds.Add(want.Handle); }
        }
    }

    /// <summary>Take every weather bed off the air. The beds come back on the
    /// next renewal.</summary>
    public void StopBeds()
    {
        foreach (var handle in _beds) { Sfx.StopLoop(handle); }
        _beds.Clear();
    }

    private bool Wants(string handle)
    {
        foreach (var want in _wanted)
        {
            if (want.Handle == handle) { return true; }
        }
        return false;
    }

    /// <summary>Summon a weather at a site; a summon refused in the mountains
    /// falls back to a storm. A summoned tornado gets a spawn spot ahead of
    /// the summoner. Always ramps.</summary>
    public SummonResult Summon(WeatherKind kind, Vector3 at, Vector3 forward)
    {
        _scripted = true;
        var cfg = WeatherTuning.Current;
        var site = SiteAt(at);
        var result = _clock.Summon(kind, cfg.SummonSeconds, site);
        // A refused summon still gets a storm, but the result handed back stays the refusal.
        if (result == SummonResult.RefusedMountains)
        {
            _clock.Summon(WeatherKind.Storm, cfg.SummonSeconds, site);
            BeginSummonedLook();
            return result;
        }
        // The site is kept only when the summon is accepted, so the next clock tick reads the
        // summoned site.
        _site = site;
        BeginSummonedLook();
        if (kind == WeatherKind.Tornado)
        {
            var ahead = new Vector2(forward.X, forward.Z);
            if (ahead.LengthSquared() > 1e-6f) { ahead = Vector2.Normalize(ahead); }
            // The spot is 18 m ahead on the ground plane; with no horizontal facing it is the
            // summoner's own column.
            _summonSpawn = new Vector2(at.X, at.Z) + ahead * WorldScale.ToVoxels(SummonReachMetres);
            _spawnFailed = false;
        }
        // Any summon ends the current funnel; a summoned tornado will touch down again at the new
        // spot.
        DropFunnel();
        // Clearing heals the damage; any other weather stops the healing.
        if (kind == WeatherKind.Clear) { HealAll(); }
        else { _scars.StopHealingAll(); }
        return result;
    }

    /// <summary>Drop the funnel, flinging its debris, and let go of any held
    /// player.</summary>
    private void DropFunnel()
    {
        if (_funnel.Alive) { FlingEverything(); }
        _funnel.Alive = false;
        _held = false;
        _sinking = 0;
        _heldFrames = 0;
    }

    /// <summary>
    /// The whole frame's sky, ready for the renderer: the look, its strength
    /// and haze, the wind, the funnel, the debris and the bolts.
    /// </summary>
    public WeatherFrame Frame(float elapsed, bool indoors)
    {
        var look = Shown;
        var drawn = look;
        var strength = _clock.Strength;
        var haze = WeatherAirs.GroundHaze(look, _clock.Strength);
        return new WeatherFrame(
            drawn,
            strength,
            haze,
            look.WindMetresPerSecond,
            Funnel,
            _funnelFoot,
            _debris,
            _bolts,
            elapsed,
            indoors);
    }

    /// <summary>Start a weather where the eye is heading and hold it for
    /// <paramref name="seconds"/>.</summary>
    public void Stand(WeatherKind kind,
        Vector3 at, Vector3 forward, float seconds)
    {
        Summon(kind, at, forward);
        // The hold is set after the summon so the summon's own timing does not replace it.
        _clock.Stand(seconds);
        SnapLook();
        Publish();
    }

    /// <summary>Clear now, and hold the clear for this many seconds. The hold
    /// also keeps a follower off the host's word.</summary>
    public void ClearNow(float seconds)
    {
        // Keeps the longer of the two holds, so a short clear does not shorten a longer one.
        _scriptHold = MathF.Max(_scriptHold, seconds);
        _clock.Hush(seconds);
        SnapLook();
        Publish();
    }

    /// <summary>Strike at this foot with a fresh seed.</summary>
    public void StrikeAt(Vector3 foot, Vector3 listener)
    {
        StrikeAt(foot, listener, _random.Next());
    }

    /// <summary>The seeded form: build the bolt, start the flash and queue the
    /// thunder.</summary>
    public void StrikeAt(Vector3 foot, Vector3 listener, int seed)
    {
        var cfg = WeatherTuning.Current;
        StrikesMade++;

        var bolt = BoltShape.Build(seed, new Vector3(foot.X, BoltShape.CloudY, foot.Z), foot.Y, cfg);
        _bolts.Add(new WeatherBolt(bolt, 0f));
        // Only the newest strikes keep their bolts; the oldest is dropped once the list passes
        // eight.
        if (_bolts.Count > BoltRing) { _bolts.RemoveAt(0); }

        _flashLeft = cfg.FlashSeconds;
        _thunder.Enqueue(foot, listener, _now, cfg);
    }

    /// <summary>Filters the block overrides to be saved through the weather's
    /// damage map.</summary>
    public IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> CleanForSave(
        IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> overrides) =>
        _scars.CleanForSave(overrides);

    /// <summary>Put every recorded cell back soon.</summary>
    public void HealAll()
    {
        _scars.HealAllSoon();
    }

    /// <summary>
    /// Re-reads the site and the shelter every half second.
    /// </summary>
    private void SampleSite(float dt, Player player)
    {
        _siteTimer -= dt;
        if (_siteTimer > 0f) { return; }
        // Adding the period keeps a steady half-second pace despite frame jitter.
        _siteTimer += SiteSeconds;
        // A timer that has fallen far behind restarts rather than firing on
        // every frame.
        if (_siteTimer <= 0f) { _siteTimer = SiteSeconds; }
        _site = SiteAt(player.Position);
        var eye = new Vector3(
            MathF.Floor(player.Position.X),
            MathF.Floor(player.Position.Y + Player.Height),
            MathF.Floor(player.Position.Z));
        // Shelter is read at the block holding the player's head.
        _shelterRead = SkyCover.Shelter(_world, (int)eye.X, (int)eye.Y, (int)eye.Z);
    }

    /// <summary>
    /// Eases the heard shelter toward the read one at a set speed per second;
    /// underground counts as full shelter.
    /// </summary>
    private void TravelShelter(float dt)
    {
        var read = _underground ? 1f : _shelterRead;
        // At 3 a second, going from open to fully roofed takes about a third of a second.
        var step = ShelterEasePerSecond * MathF.Max(0f, dt);
        _shelterHeard = read > _shelterHeard
            ? MathF.Min(read, _shelterHeard + step)
            : MathF.Max(read, _shelterHeard - step);
    }

    /// <summary>The weather site at a position: its ring, biome and natural
    /// height, with the biome's weather rules.</summary>
    private WeatherSite SiteAt(Vector3 position)
    {
        var x = (int)MathF.Floor(position.X);
        var z = (int)MathF.Floor(position.Z);
        var ring = WorldRings.RingAt(x, z);
        var biome = _terrain.BiomeAt(x, z);
        var height = _terrain.NaturalHeight(x, z);
        return new WeatherSite(
            ring, biome, height,
            WeatherSeverity.At(ring),
            WeatherRules.Dial(biome),
            kind => WeatherRules.Multiplicity(biome, kind));
    }

    /// <summary>The handle a named loop rides: the wind loop its own, every
    /// other the rain handle.</summary>
    private static string HandleFor(string bed) => bed switch
    {
        "wind_loop" => WindHandle,
        _ => RainHandle,
    };

    private void TickFunnel(float dt, Player player, WeatherConfig cfg)
    {
        // A follower shows the host's funnel and its debris, and never spawns, moves or bites on
        // its own.
        if (_follows)
        {
            MirrorFunnel(dt, cfg);
            TickDebris(dt, cfg);
            return;
        }

        if (_clock.Current != WeatherKind.Tornado)
        {
            if (_funnel.Alive) { FlingEverything(); }
            _funnel.Alive = false; // left over from a changed kind
            _summonSpawn = null;
            _spawnFailed = false;
        }
        else if (!_funnel.Alive && !_spawnFailed && _clock.Remaining > 0f)
        {
            TrySpawn(player, cfg);
        }

        if (_funnel.Alive)
        {
            var chaseAt = new Vector2(player.Position.X, player.Position.Z);
            // The leash is the smaller of the configured leash and half the render span less three
            // chunks. With 16 chunks that is 13·32·0.5 = 208 m before the configured cap.
            var spring = WorldScale.ToVoxels(MathF.Min(cfg.TornadoLeashMetres,
                MathF.Max(1f, RenderRadiusChunks - 3) * 32f * 0.5f));
            var play = _funnel;
            TornadoMotion.Step(ref play, dt, chaseAt,
                MountainAt, _terrain.SurfaceHeight, spring, _random, cfg);
            _funnel = play;
            if (_funnel.Age >= _funnel.Life) { _funnel.Alive = false; }
            _funnelFoot = new Vector3(_funnel.Ground.X, _funnel.GroundY, _funnel.Ground.Y);

            if (!_funnel.Alive)
            {
                FlingEverything();
                // When the funnel's life ends, the tornado weather ends with it.
                _clock.Demote(); // the funnel's life is over: the weather ends
            }
            else
            {
                Bite(dt, cfg);
            }
        }

        TickDebris(dt, cfg);
    }

    /// <summary>Advance the debris and drop what is gone.</summary>
    private void TickDebris(float dt, WeatherConfig cfg)
    {
        for (int i = _debris.Count - 1; i >= 0; i--)
        {
            var cube = _debris[i];
            Debris.Step(ref cube, dt, _funnelFoot.Y, cfg);
            if (cube.Gone) { _debris.RemoveAt(i); }
            else { _debris[i] = cube; }
        }
    }

    /// <summary>Mirror the host's nearest funnel: taken whole when it is new
    /// or none is flying, otherwise moved along its heading at the funnel's
    /// speed. Dropped while a script holds the sky or once no word has come
    /// for <see cref="FunnelStaleSeconds"/>.</summary>
    private void MirrorFunnel(float dt, WeatherConfig cfg)
    {
        if (_funnelWord is not { } word || ScriptHoldsTheSky)
        {
            _funnel.Alive = false;
            _funnelStrength = 0f;
            return;
        }
        // A zero age before this frame marks a fresh word, so it is taken whole.
        var prior = _funnelAge;
        _funnelAge += dt;
        if (_funnelAge > FunnelStaleSeconds)
        {
            _funnelWord = null;
            _funnel.Alive = false;
            _funnelStrength = 0f;
            return;
        }
        if (prior == 0f || !_funnel.Alive)
        {
            _funnel = new TornadoState
            {
                Ground = new Vector2(word.X, word.Z),
                GroundY = word.GroundY,
                TargetGroundY = word.GroundY,
                Heading = word.Heading,
                Age = word.Age,
                Life = MathF.Max(word.Life, word.Age + 1f),
                Spin = word.Spin,
                Alive = true,
                TurnSign = 1,
            };
        }
        else
        {
            // Between words the funnel dead-reckons along its heading at the configured speed.
            _funnel.Ground += TornadoMotion.Direction(_funnel.Heading)
                * (WorldScale.ToVoxels(cfg.TornadoSpeedMetresPerSecond) * dt);
            _funnel.Age += dt;
        }
        _funnelFoot = new Vector3(_funnel.Ground.X, _funnel.GroundY, _funnel.Ground.Y);
        _funnelStrength = word.Strength;
    }

    private void FlingEverything()
    {
        // Forced into the fling phase rather than removed, so the debris keeps
        // its drift and fade.
        for (int i = 0; i < _debris.Count; i++)
        {
            var cube = _debris[i];
            if (cube.Flung) { continue; }
            // Setting age to the rise time puts a cube straight into its fling phase.
            cube.Age = cube.RiseSeconds;
            _debris[i] = cube;
        }
    }

    /// <summary>Put the funnel down at this spot on the surface, with a random
    /// heading and spin; announced unless summoned.</summary>
    private void TouchDown(Vector2 spot, WeatherConfig cfg, bool summoned)
    {
        var x = (int)MathF.Floor(spot.X);
        var z = (int)MathF.Floor(spot.Y);
        float ground = _terrain.SurfaceHeight(x, z);
        var heading = (float)(_random.NextDouble() * MathF.PI * 2);
        var spin = _random.NextDouble() < 0.5
            ? -cfg.TornadoSpinRadiansPerSecond
            : cfg.TornadoSpinRadiansPerSecond;
        // The funnel lives at least a second, even when the clock has almost run out.
        _funnel = TornadoState.TouchDown(spot, ground, heading, MathF.Max(1f, _clock.Remaining), spin);
        _funnelFoot = new Vector3(spot.X, ground, spot.Y);
        _biteTimer = 0f;
        _summonSpawn = null;
        if (!summoned)
        {
            Announce?.Invoke("A TORNADO IS COMING");
        }
    }

    /// <summary>
    /// Find the funnel a place to touch down: the summoned spot first, then spots at a random
    /// bearing between the spawn's nearest and furthest reach from the player. A clock with no
    /// place found in its tries gives up until the weather changes.
    /// </summary>
    private void TrySpawn(Player player, WeatherConfig cfg)
    {
        if (_summonSpawn is { } summoned && Standable(summoned))
        {
            TouchDown(summoned, cfg, summoned: true);
            return;
        }
        var centre = _summonSpawn ?? new Vector2(player.Position.X, player.Position.Z);
        for (int i = 0; i < SpawnTries; i++)
        {
            var angle = (float)(_random.NextDouble() * MathF.PI * 2);
            var metres = float.Lerp(cfg.TornadoSpawnMinMetres, cfg.TornadoSpawnMaxMetres, (float)_random.NextDouble());
            var spot = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * WorldScale.ToVoxels(metres);
            if (!Standable(spot)) { continue; }
            TouchDown(spot, cfg, summoned: _summonSpawn is not null);
            return;
        }
        _spawnFailed = true;
    }

    /// <summary>A cell the world holds an edit for: the funnel leaves those alone.</summary>
    private bool Overridden(int x, int y, int z) => _world.OverrideAt(x, y, z) is not null;

    /// <summary>A spot a funnel may touch down on: no mountain, not beyond
    /// the rings, and no water on its surface.</summary>
    private bool Standable(Vector2 spot)
    {
        var x = (int)MathF.Floor(spot.X);
        var z = (int)MathF.Floor(spot.Y);
        if (MountainAt(x, z)) { return false; }
        if (WorldRings.Beyond(x, z)) { return false; }
        var surface = _terrain.SurfaceHeight(x, z);
        var above = _world.GetBlock(x, surface + 1, z);
        return above != BlockType.Water && above != BlockType.WaterBlock;
    }

    /// <summary>A column counts as mountain by its biome and natural height;
    /// it gates the funnel's spawns and its drift.</summary>
    private bool MountainAt(int x, int z) =>
        WeatherGates.IsMountain(_terrain.BiomeAt(x, z), _terrain.NaturalHeight(x, z));

    /// <summary>
    /// One bite attempt on its timer: skipped while the world's edit queue is
    /// too full; the torn cells become debris up to the cap.
    /// </summary>
    private void Bite(float dt, WeatherConfig cfg)
    {
        if (!TearsTheGround) { return; }
        _biteTimer -= dt;
        if (_biteTimer > 0f) { return; }
        // The period is floored at 0.01 s, and a timer far behind restarts rather than biting
        // every frame.
        _biteTimer += MathF.Max(0.01f, cfg.TornadoBiteSeconds);
        if (_biteTimer <= 0f) { _biteTimer = cfg.TornadoBiteSeconds; }
        // Skipped while the world's edit queue is too full to take more.
        if (!TornadoBite.MayBite(_world.PendingJobs, _world.MaxPendingJobs)) { return; }

        var cx = (int)MathF.Floor(_funnel.Ground.X);
        var cz = (int)MathF.Floor(_funnel.Ground.Y);
        var foot = (int)MathF.Floor(_funnel.GroundY);
        _torn.Clear();
        _torn.AddRange(TornadoBite.Cells(_world, Overridden, _world.FeatureAt,
            cx, cz, foot,
            WorldScale.ToVoxelsInt(cfg.TornadoBaseRadiusMetres),
            cfg.TornadoBiteColumns, cfg.TornadoBiteDepth, _random));
        _taken.Clear();
        // Debris is made only from cells the damage map actually took.
        if (_scars.Tear(_torn, cfg.TornadoRepairSeconds, _taken) <= 0) { return; }
        foreach (var cell in _taken)
        {
            // Once the debris cap is reached, the rest of the torn cells make no debris.
            if (_debris.Count >= cfg.TornadoDebrisMax) { return; }
            var angle = (float)(_random.NextDouble() * MathF.PI * 2);
            var rise = 6f + (float)_random.NextDouble() * 4f; // 6 to 10 up
            _debris.Add(Debris.Torn(
                cell.Blockton, angle, MathF.Max(1f, cell.Y - _funnel.GroundY),
                _funnel.GroundY, rise, _funnel.Spin, cfg));
        }
    }

    private void TickStrikes(float dt, Player player, Vector3 listener, WeatherConfig cfg)
    {
        // The mean gap between strikes shrinks as the weather strengthens.
        var mean = cfg.StrikeMeanSeconds.Of(_clock.Current);
        // A kind with no mean throws no strikes; otherwise a strength of 0.5 halves the gap,
        // floored at 0.05 so it stays finite.
        _storm.MeanSeconds = mean <= 0f ? 0f : mean / MathF.Max(0.05f, _clock.Strength);
        if (!_follows && _storm.Tick(dt) && !_underground && OwnStrikes) { Strike(player, listener, cfg, hurts: true); }
        // noted biome flashes strike without hurting
        while (_biomeFlashes > 0)
        {
            _biomeFlashes--;
            if (!_underground) { Strike(player, listener, cfg, hurts: false); }
        }
    }

    /// <summary>A strike at a random spot within the kind's strike radius
    /// about the player; a hurting one damages a player close enough with
    /// nothing overhead.</summary>
    private void Strike(Player player, Vector3 listener, WeatherConfig cfg, bool hurts)
    {
        StrikesMade++;
        var reach = cfg.StrikeRadiusMetres.Of(_clock.Current);
        if (reach <= 0f) { reach = cfg.StrikeRadiusMetres.Storm; }
        // A share of a lightning storm's strikes lands within 12 m.
        var span = _clock.Current == WeatherKind.LightningStorm && _random.NextDouble() < cfg.StrikeNearShare
            ? 12f : reach;
        var angle = (float)(_random.NextDouble() * MathF.PI * 2);
        // The square root spreads strikes evenly over the disc instead of crowding the centre.
        var range = WorldScale.ToVoxels(span * MathF.Sqrt((float)_random.NextDouble()));
        var wx = player.Position.X + MathF.Cos(angle) * range;
        var wz = player.Position.Z + MathF.Sin(angle) * range;
        // The foot is the block above the surface of the struck column.
        var foot = _terrain.SurfaceHeight(
            (int)MathF.Floor(wx), (int)MathF.Floor(wz)) + 1;

        var seed = _random.Next();
        var at = new Vector3(wx, BoltShape.CloudY, wz);
        var shaped = BoltShape.Build(seed, at, foot, cfg);
        _bolts.Add(new WeatherBolt(shaped, 0f));
        if (_bolts.Count > BoltRing) { _bolts.RemoveAt(0); }

        _flashLeft = cfg.FlashSeconds;
        _thunder.Enqueue(new Vector3(wx, foot, wz), listener, _now, cfg);

        if (!hurts || cfg.StrikeDamage <= 0f) { return; }
        // too far from the player to hurt
        if (Vector2.Distance(new Vector2(player.Position.X, player.Position.Z),
                new Vector2(wx, wz)) * 0.5f > cfg.StrikeHurtRadiusMetres) { return; }
        if (!player.IsAlive || player.FlyMode) { return; }
        // Anything solid overhead keeps the player safe.
        var standing = player.Position;
        var eye = new Vector3(
            MathF.Floor(standing.X),
            MathF.Floor(standing.Y + Player.Height),
            MathF.Floor(standing.Z));
        // Probed up to 512 blocks above the head.
        if (SkyCover.Probe(_world, (int)eye.X, (int)eye.Y, (int)eye.Z,
                512, Overhead.AnythingSolid) != Cover.Open)
        {
            return;
        }
        player.ApplyDamage(cfg.StrikeDamage, new Vector3(0, WorldScale.ToVoxels(6f), 0), null, true, false);
    }

    /// <summary>
    /// The grab: counts the cooldown down, lets go underground or when the
    /// player or the funnel is gone, holds a grabbed player, and otherwise
    /// asks whether the funnel grabs — ejecting the player from a vehicle
    /// first when the decision says so.
    /// </summary>
    private void TickGrab(float dt, Player player, VehicleKeeper? vehicles, WeatherConfig cfg)
    {
        if (_grabCooldown > 0f)
        {
            _grabCooldown = MathF.Max(0f, _grabCooldown - dt);
        }

        if (_underground)
        {
            if (_held)
            {
                _held = false;
                _sinking = 0;
                _heldFrames = 0;
                _grabCooldown = cfg.TornadoGrabCooldownSeconds;
            }
            return;
        }

        if (_held)
        {
            if (!player.IsAlive || !_funnel.Alive)
            {
                _held = false;
                _sinking = 0;
                _heldFrames = 0;
                _grabCooldown = cfg.TornadoGrabCooldownSeconds;
                return;
            }
            Hold(dt, player, cfg);
            return;
        }

        if (!_funnel.Alive) { return; }
        var site = GrabSiteFor(player, vehicles, cfg);
        var decision = TornadoGrab.Decide(site, cfg);
        if (decision.Verdict == GrabVerdict.Skip) { return; }
        if (decision.Verdict == GrabVerdict.EjectThenGrab)
        {
            // Vehicles may be null; the grab then goes on without ejecting.
            vehicles?.Eject(player, true);
        }
        _held = true;
        _heldSeconds = 0f;
        _heldFrames = 0;
        _sinking = 0;
        _carryMetres = decision.CarryMetres;
        _grabY = player.Position.Y;
        Announce?.Invoke("CAUGHT BY THE STORM");
    }

    private GrabSite GrabSiteFor(Player player, VehicleKeeper? vehicles, WeatherConfig cfg)
    {
        var position = player.Position;
        var carry = TornadoLaunch.CarryFor(_clock.Intensity, cfg);
        var x = (int)MathF.Floor(position.X);
        var head = (int)MathF.Floor(position.Y + Player.Height);
        var z = (int)MathF.Floor(position.Z);
        int? below = SkyCover.RoofAbove(_world, x, head, z,
            head + WorldScale.ToVoxelsInt(carry), Overhead.AnythingSolid);
        // The roof gap is in metres; no roof within the carry height counts as infinitely high.
        var roof = below is { } atX
            ? MathF.Max(0f, (atX - head) * 0.5f)
            : float.PositiveInfinity;
        var distance = Vector2.Distance(
            new Vector2(position.X, position.Z), _funnel.Ground) * 0.5f;
        return new GrabSite(
            player.IsAlive,
            player.FlyMode,
            vehicles?.Riding is not null,
            vehicles?.Riding?.Machine?.Flies == true,
            roof,
            distance,
            _held,
            _grabCooldown,
            _clock.Intensity,
            position.Y);
    }

    private void Hold(float dt, Player player, WeatherConfig cfg)
    {
        var velocityY = player.Velocity.Y;
        _heldSeconds += dt;
        _heldFrames++;

        var position = player.Position;
        var along = new Vector2(position.X, position.Z) - _funnel.Ground;
        var distance = along.Length();
        var outward = distance > 1e-3f ? along / distance : new Vector2(1f, 0f);
        var swirl = new Vector2(-outward.Y, outward.X) * (_funnel.Spin < 0 ? -1f : 1f);
        // The hold aims just outside the funnel's radius at the player's height.
        var target = 1.1f * TornadoShape.RadiusAt(position.Y, _funnel.GroundY, cfg);
        var port = WorldScale.ToVoxels(MaxSpringMetresPerSecond);
        // The radial spring is clamped to 20 m/s each way.
        var radial = Math.Clamp((target - distance) * SpringPerSecond, -port, port);
        var lift = WorldScale.ToVoxels(12f + 12f * _clock.Intensity);
        var steer = swirl * WorldScale.ToVoxels(12f) + outward * radial;
        player.Hurl(new Vector3(steer.X, lift, steer.Y));

        // Sinking counts frames of falling after the first held frame; two in a row end the hold.
        _sinking = _heldFrames > 1 && velocityY <= 0f ? _sinking + 1 : 0;
        var liftedEnough = (position.Y - _grabY) * 0.5f >= _carryMetres;
        // The hold ends once the player is carried high enough, starts sinking, runs out of time,
        // or the funnel dies.
        if (!liftedEnough && _sinking < 2 && _heldSeconds < cfg.TornadoHoldSeconds && _funnel.Alive) { return; }

        // On release the player is thrown outward and upward, and the grab cools down.
        var release = outward * WorldScale.ToVoxels(cfg.TornadoThrowMetresPerSecond);
        player.Hurl(new Vector3(release.X,
            WorldScale.ToVoxels(cfg.TornadoThrowUpMetresPerSecond), release.Y));
        _held = false;
        _heldFrames = 0;
        _sinking = 0;
        _grabCooldown = cfg.TornadoGrabCooldownSeconds;
    }

    /// <summary>The sounds the weather plays: the rain and wind beds, the
    /// tornado bed, the thunder and the acid hiss.</summary>
    public static readonly string[] SoundNames =
    {
        "rain_loop", "wind_loop", TornadoBed, "thunder_crack", "thunder_roll", "acid_hiss",
    };
}
