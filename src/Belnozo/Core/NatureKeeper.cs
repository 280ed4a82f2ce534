/*
 * Keeps the ambient sound of the world around one listener. Each Update clamps the step and
 * surveys biomes, ground, water and shore on their own timers. It eases the biome mix toward that
 * survey, then turns mix, time of day and weather into bed levels for the stage, and schedules
 * creature and element calls as bouts run by singers. The survey results (_mix, _taps, _stream,
 * _lake, _sea, _ground) are shared state that the bed planning and call placement later in the
 * same Update read. So Survey must run before PlanBeds, PlanBeds before PushBeds, and
 * ScheduleCalls before RunSingers.
 */
using System.Numerics;
using Belnozo.Audio.Nature;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// What the player constantly hears of the world — wind, grass, rain, forest
/// birds — as a playbook, not per-voice synthesis. Each biome owns a bed
/// variant set (<see cref="NatureSoundscapes"/>); the beds cross-fade with the
/// share of that biome around the player; calls are scheduled in whole bouts.
/// </summary>
public sealed class NatureKeeper
{
    /// <summary>
    /// Hard ceiling on pending singers, answers included; StartBout and the answer step both refuse
    /// to add past it.
    /// </summary>
    public const int MaxSingers = 12;
    public const int MaxOfAKind = 3;

    private readonly NatureStage _stage;
    private readonly INatureWorld _world;
    private readonly NatureRandom _random;
    /// <summary>
    /// The keeper's own time, the sum of clamped steps; every refresh time and every singer's Next
    /// is compared against it.
    /// </summary>
    private float _clock;

    /// <summary>
    /// Eased biome shares (_mix) and the raw survey shares (_mixTarget), both indexed by the
    /// biome's integer value; the survey weights sum to 1, so the targets do too.
    /// </summary>
    private readonly float[] _mix = new float[Biomes.Length];
    private readonly float[] _mixTarget = new float[Biomes.Length];
    private float _nextBiomes;
    private bool _surveyed;
    /// <summary>
    /// Seventeen taps: the listener's column, an inner ring of eight at 20 voxels and an outer ring
    /// of eight at 48; Place reads which biome each saw to aim a call.
    /// </summary>
    private readonly (Vector2 Offset, Biome Seen)[] _taps = new (Vector2, Biome)[1 + 8 + 8];

    /// The listener's living bed levels, fed from biome mix + weather.
    private readonly float[] _beds = new float[Enum.GetValues<NatureBedKind>().Length];

    /// <summary>
    /// One pending bout: where it sounds (world voxels), how many calls remain, and the clock time
    /// of the next one.
    /// </summary>
    private sealed class Singer
    {
        public required CallSpec Spec;
        public Vector3 At;
        public int Left;
        public float Next;
        public bool Answered;
        /// The biome the bout was scheduled for, so an answer is placed in it too.
        public Biome? Home;
        /// <summary>
        /// The biome share the bout was scheduled with; Place only aims along matching taps when
        /// this is below 0.9.
        /// </summary>
        public float Weight = 1f;
    }

    private readonly List<Singer> _singers = [];

    /// <summary>
    /// The seed feeds the single random source that every scheduling, placement, volume and pitch
    /// draw comes from.
    /// </summary>
    public NatureKeeper(NatureStage stage, INatureWorld world, ulong seed)
    {
        _stage = stage;
        _world = world;
        _random = new NatureRandom(seed);
    }

    /// Echo of every call handed to the stage, so tooling can record what was
    /// heard without listening to the device.
    public event Action<string, Vector3, float, Biome?>? Called;
    /// <summary>
    /// Reads the eased share, not the survey's target, so it lags a biome change by the fade.
    /// </summary>
    public float MixOf(Biome biome) => _mix[(int)biome];
    public Stream Water => _stream;
    public Stream Lake => _lake;
    public Sea Shore => _sea;
    public float Asked(NatureBedKind bed) => _beds[(int)bed];
    public int Singing => _singers.Count;

    /// Drops every pending call and silences the beds, for a jump to
    /// another place.
    public void Silence()
    {
        // Mix and bed levels are kept, so the next Update replans beds from the current mix and
        // pushes them again.
        _singers.Clear();
        _stage.SilenceBeds();
    }

    public void Update(float dt, in NatureMoment now)
    {
        // A long hitch counts as at most 0.25 s, so fades, timers and call chances never jump
        // further than that; a negative step counts as zero.
        dt = Math.Clamp(dt, 0f, 0.25f);
        _clock += dt;
        _stage.SetListener(now.Listener, now.Yaw);

        // Underground nothing of the surface is heard: calls, beds and
        // presence drop at once.
        if (now.Underground) {
            _singers.Clear();
            Array.Clear(_beds);
            _presence = 0f;
            _stage.SilenceBeds();
            // Full muffle while underground; above ground it follows the moment's shelter.
            _stage.SetMuffle(1f);

            return;
        }

        // Until the world can answer, the beds stay silent.
        if (!_world.Ready) {
            _stage.SilenceBeds();
            return;
        }

        Survey(now, dt);

        const float Fade = 1.5f;
        // Closes dt/1.5 of the remaining gap each frame; at 60 fps that is about 1.1% per frame,
        // leaving roughly 1/e of a change after 1.5 s.
        float ride = MathF.Min(1f, dt / Fade);
        for (int i = 0; i < _mix.Length; i++) {
            _mix[i] += (_mixTarget[i] - _mix[i]) * ride;
        }

        var day = DayParts.From(now.TimeOfDay, now.SunHeight);
        var weather = WeatherNow(now.Weather, now.WeatherStrength);
        // Height above the ground in metres (0.5 m per voxel throughout). wateredGround uses an
        // argument running from 0 at 15 m to 1 at 60 m and scales the living beds and calls. water
        // runs from 0 at 10 m to 1 at 50 m and feeds the wind force.
        float aloft = MathF.Max(0f, (now.Listener.Y - _ground) * 0.5f);
        float wateredGround = 1f - NatureDsp.Smooth((aloft - 15f) / 45f);
        float water = NatureDsp.Smooth((aloft - 10f) / 40f);
        // Metres buried below the natural terrain, zero on an isle. Presence falls only when both
        // factors rise: Smooth's argument reaches 1 at 10 m down and at shelter 1, so a deep,
        // sheltered listener hears almost nothing.
        float natural = _onIsle ? 0f : MathF.Max(0f, (_natural - now.Listener.Y) * 0.5f);
        _presence = 1f - NatureDsp.Smooth((natural - 2f) / 8f)
                       * NatureDsp.Smooth((now.Shelter - 0.5f) / 0.5f);

        // PlanBeds reads the _presence just set; PushBeds reads _windForce, so ForceOf has to run
        // between them.
        PlanBeds(day, weather, wateredGround);
        _windForce = ForceOf(water, weather.Storm);
        PushBeds(weather);
        _stage.SetSpace(SpaceNow());
        _stage.SetMuffle(now.Shelter);

        ScheduleCalls(dt, now, day, weather, wateredGround);
        RunSingers(now);
    }

    public float Presence => _presence;
    /// How hard it is blowing, 0–1: the force a gust test reads against the
    /// listener's yaw. Wind and storm only.
    public float WindForce => _windForce;

    /// <summary>
    /// Half from the larger of height and storm, half from storm alone: calm at 50 m up gives 0.5,
    /// a full storm gives 1.
    /// </summary>
    private static float ForceOf(float airborne, float storm) =>
        0.5f * MathF.Max(airborne, storm) + 0.5f * storm;

    private float _ground;
    private float _natural;
    private bool _onIsle;
    private float _presence = 1f;
    private float _windForce;
    private bool _lapFromLake;

    /// <summary>
    /// Each part has its own refresh timer (biomes 0.35 s, ground 1 s, water 0.25 s, sea
    /// continuous); on the first survey all run at once.
    /// </summary>
    private void Survey(in NatureMoment now, float dt)
    {
        int x = (int)MathF.Floor(now.Listener.X);
        int z = (int)MathF.Floor(now.Listener.Z);

        // Every 0.35s, in two rings around the listener.
        if (!_surveyed || _clock >= _nextBiomes) {
            SurveyBiomes(x, z, now.Listener.Y);
            _nextBiomes = _clock + 0.35f;
            if (!_surveyed) {
                // First survey copies the targets straight into the mix so the beds start at full
                // level instead of rising from silence.
                Array.Copy(_mixTarget, _mix, _mix.Length);
            }
        }

        // Where the climber stands: he walks the platform, not the terrain
        // under it. Refreshed once a second rather than per frame.
        if (!_surveyed || _clock >= _nextGround) {
            _natural = _world.GroundHeight(x, z);
            // A negative isle top means no isle; the listener counts as on the deck when no more
            // than 8 voxels below its top.
            int deck = _world.IsleTop(x, z);

            _onIsle = OnDeck(deck, now.Listener.Y);
            _ground = _onIsle ? deck : _natural;
            _nextGround = _clock + 1f;
        }

        // Water: refreshed every 0.25s.
        if (!_surveyed || _clock >= _nextRiver) {
            (Stream river, Stream lake) = HearWater(x, z, now.Listener.Y);
            _stream = river;
            _lake = lake;
            _nextRiver = _clock + 0.25f;
        }

        // The shore is swept over twelve bearings, a few per frame instead
        // of all at once.
        _seaDue = _surveyed ? MathF.Min(_seaDue + dt * 12f / 0.5f, 12f) : 12f;
        int sweeps = (int)_seaDue;
        if (sweeps > 0) {
            SweepSea(x, z, sweeps);
            _seaDue -= sweeps;
        }

        // Recomputed every frame from the cached per-bearing reaches, so it updates as each
        // bearing is re-swept.
        _sea = HearSea(x, z);
        _surveyed = true;
    }

    private float _nextRiver, _nextGround;
    private Stream _stream, _lake;
    private Sea _sea;

    public const float StreamReachMetres = 22f;
    public const float FallsReachMetres = 48f;
    public const float LakeReachMetres = 16f;

    private static bool OnDeck(int isleTop, float listenerY) =>
        isleTop >= 0 && listenerY >= isleTop - 8f;

    /// <summary>
    /// Full level up to `full` metres, then (full/metres)^0.8, times a fade whose argument runs
    /// from 0 at 60% of reach to 1 at reach; at 8 m with full 4 the first factor is 0.5^0.8 ≈ 0.57.
    /// </summary>
    private static float Falloff(float metres, float full, float reach) =>
        MathF.Pow(full / MathF.Max(full, metres), 0.8f)
        * (1f - NatureDsp.Smooth((metres - reach * 0.6f) / (reach * 0.4f)));

    /// Three taps along the slope away from the bank find the river or lake
    /// the listener stands by; a fall nearby widens the stream's reach.
    private (Stream River, Stream Lake) HearWater(int x, int z, float listenerY)
    {
        var river = new Stream();
        var pond = new Stream();

        // An infinite edge is taken as no water known here; otherwise the edge value serves as a
        // signed distance to water and, clamped at zero, as the depth from the bank.
        float edge = _world.WaterEdge(x, z);
        if(!float.IsInfinity(edge)) {
            // Signed distance to water from the columns either side: its
            // slope is the bank's normal.
            float plus = Slope(_world.WaterEdge(x + 2, z), _world.WaterEdge(x - 2, z), edge, 2);
            float minus = Slope(_world.WaterEdge(x, z + 2), _world.WaterEdge(x, z - 2), edge, 2);
            float run = MathF.Sqrt(plus * plus + minus * minus);
            Vector2 direction = run < 0.001f ? Vector2.Zero
                : new Vector2(-plus, -minus) / run;

            float depth = MathF.Max(0f, edge);
            int ringX = x, ringZ = z;
            bool found = false, lap = false;
            // Steps 2, 5 and 9 beyond the bank along that direction; at each step a river is
            // checked before a lake, and the first hit wins.
            foreach(float metres in (ReadOnlySpan<float>)[2f, 5f, 9f]) {
                var at = new Vector2(x, z) + direction * (depth + metres);
                ringX = (int)MathF.Round(at.X);
                ringZ = (int)MathF.Round(at.Y);
                if(_world.IsRiver(ringX, ringZ)) { found = true; break; }
                if(_world.IsLake(ringX, ringZ)) { found = lap = true; break; }
            }

            if(found) {
                int surface = _world.WaterSurface(ringX, ringZ);
                // Half the depth across plus the height above the surface in metres less 2,
                // combined as a hypotenuse: depth 8 and 10 voxels above the surface give across 4,
                // drop 3, ask 5.
                float across = depth * 0.5f;
                float drop = surface >= 0
                    ? MathF.Max(0f, (listenerY - surface) * 0.5f - 2f)
                    : 0f;
                float ask = MathF.Sqrt(across * across + drop * drop);
                // Used as the stream's spread, with an argument of 0 at the bank and 1 at 14 deep.
                float reach = 1f - NatureDsp.Smooth(depth / 14f);

                var point = new Vector3(ringX, surface >= 0 ? surface : listenerY, ringZ);
                if(lap) {
                    pond = new Stream(Falloff(ask, 6f, LakeReachMetres), direction, reach,
                        0.3f, point);
                } else {
                    // A fall within 12 counts fully and one within 24 counts half; this stretches
                    // the hearing reach from 22 toward 48 m and raises intensity from 0.3 toward
                    // 1.
                    float falls = _world.FallWithin(ringX, ringZ, 12f) ? 1f
                        : _world.FallWithin(ringX, ringZ, 24f) ? 0.5f : 0f;
                    float hearing = float.Lerp(StreamReachMetres, FallsReachMetres, falls);
                    river = new Stream(Falloff(ask, 4f, hearing), direction, reach,
                        0.3f + 0.7f * falls, point);
                }
            }
        }

        // No bank nearby but a fall within reach: it is heard on its own.
        if (river.Level < 0.3f) {
            foreach (float metres in (ReadOnlySpan<float>)[32f, 56f, 80f, 96f]) {
                if (!_world.FallWithin(x, z, metres)) continue;
                float spill = Falloff(metres * 0.5f, 4f, FallsReachMetres);
                if (!(spill > river.Level)) break;

                // With no stream yet, the fall is heard centred on the listener with no direction;
                // otherwise the bank's direction and foot are kept and only level and intensity
                // rise.
                river = !(river.Level > 0f)
                    ? new Stream(spill, Vector2.Zero, 1f, 1f, new Vector3(x, listenerY, z))
                    : river with { Level = spill, Intensity = 1f };
                break;
            }
        }

        return (river, pond);
    }

    /// One-sided where there is no water on one side.
    private static float Slope(float plus, float minus, float here, int h)
    {
        // Central difference when both sides have water, one-sided when only one does, 0 when
        // neither.
        bool up = !float.IsInfinity(plus), dn = !float.IsInfinity(minus);
        return up && dn ? (plus - minus) / (2f * h)
             : up ? (plus - here) / h
             : dn ? (here - minus) / h
             : 0f;
    }

    /// The shore is searched over twelve bearings out to the nearest ocean
    /// column, up to SeaReachVoxels away.
    public const int SeaReachVoxels = 170;
    private const int SeaBearings = 12;
    /// <summary>
    /// Round-robin cursor over the bearings (_seaNext) and, per bearing, the nearest ring found on
    /// ocean (_seaReach), 0 when none is.
    /// </summary>
    private int _seaNext;
    private float _seaDue;
    private readonly float[] _seaReach = new float[SeaBearings];

    private void SweepSea(int x, int z, int bearings)
    {
        // Rings in voxels; only these six distances are tested on each bearing, and the first one
        // landing on ocean is kept.
        ReadOnlySpan<int> reach = [10, 24, 44, 70, 110, SeaReachVoxels];
        for (int k = 0; k < bearings; k++) {
            int bearing = _seaNext;
            _seaNext = (_seaNext + 1) % SeaBearings;

            var dir = SeaBearing(bearing);
            // Cleared first so a bearing that no longer reaches ocean stops counting.
            _seaReach[bearing] = 0f;
            foreach (int metres in reach) {
                if (_world.BiomeAt(x + (int)(dir.X * metres),
                    z + (int)(dir.Y * metres)) != Biome.Ocean) continue;
                _seaReach[bearing] = metres;
                break;
            }
        }
    }

    private static Vector2 SeaBearing(int i)
    {
        float a = i * MathF.Tau / SeaBearings;
        return new Vector2(MathF.Cos(a), MathF.Sin(a));
    }

    private Sea HearSea(int x, int z)
    {
        // Standing in the sea: it is all around.
        if (_world.BiomeAt(x, z) == Biome.Ocean)
            return new Sea(1f, Vector2.Zero, 1f);

        // Each bearing that saw ocean adds its unit vector weighted by 1/distance, so nearer
        // shores pull the direction harder.
        float nearest = float.MaxValue, weight = 0f;
        var lean = Vector2.Zero;
        for (int i = 0; i < SeaBearings; i++) {
            float metres = _seaReach[i];
            if (metres <= 0f) continue;

            nearest = MathF.Min(nearest, metres);
            lean += SeaBearing(i) / metres;
            weight += 1f / metres;
        }

        // No bearing saw ocean: the default Sea has level 0.
        if (nearest == float.MaxValue) return default;

        const float InlandMetres = 110f;

        // Full within 24, then a power fall-off; the fade's argument runs 0 at 110 to 1 at 170,
        // the sweep's outermost ring.
        float level = MathF.Pow(24f / MathF.Max(24f, nearest), 0.9f)
            * (1f - NatureDsp.Smooth((nearest - InlandMetres) / 60f));
        var direction = lean.LengthSquared() > 1e-8f ? Vector2.Normalize(lean) : Vector2.Zero;
        // 1 when all seen bearings agree and near 0 when ocean lies evenly around; ocean only at
        // bearing 0 gives spread 1, so the output spread is 0.3, a narrow source.
        float spread = lean.Length() / weight;

        return new Sea(level, direction, float.Lerp(1f, 0.3f, spread));
    }

    private static WeatherNowState WeatherNow(WeatherKind kind, float strength)
    {
        strength = Math.Clamp(strength, 0f, 1f);
        // Rain is wetness times strength: light rain at strength 0.5 gives 0.275. Snow comes only
        // from blizzard, storm from storm, lightning storm, blizzard or acid rain, and hush from
        // lightning storm and blizzard.
        float wetness = kind switch {
            WeatherKind.LightRain => 0.55f,
            WeatherKind.Storm or WeatherKind.LightningStorm => 1f,
            WeatherKind.AcidRain => 0.9f,
            _ => 0f,
        };

        float rain = wetness * strength;
        float snow = kind == WeatherKind.Blizzard ? strength : 0f;
        float storm = kind is WeatherKind.Storm or WeatherKind.LightningStorm
            or WeatherKind.Blizzard or WeatherKind.AcidRain ? strength : 0f;
        float hush = kind is WeatherKind.LightningStorm or WeatherKind.Blizzard ? strength : 0f;
        return new WeatherNowState(rain, snow, storm, hush);
    }

    /// <summary>
    /// Because every tap goes through this, columns under a raised platform count as floating
    /// islands while the listener stands on it.
    /// </summary>
    private Biome BiomeHeard(int x, int z, float listenerY) =>
        // The climber's sky platform belongs to the floating islands wherever
        // it is raised over.
        OnDeck(_world.IsleTop(x, z), listenerY)
            ? Biome.FloatingIslands
            : _world.BiomeAt(x, z);

    /// Each biome's share of the listener's area, from the player's column
    /// and two rings of eight taps.
    private void SurveyBiomes(int x, int z, float listenerY)
    {
        // Adds the tap's weight to the biome it saw; taps landing on the same biome accumulate.
        void Tap(int index, int dx, int dz, float weight)
        {
            var seen = BiomeHeard(x + dx, z + dz, listenerY);
            _taps[index] = (new Vector2(dx, dz), seen);
            _mixTarget[(int)seen] += weight;
        }

        Array.Clear(_mixTarget);
        Tap(0, 0, 0, 0.4f);
        for (int k = 0; k < 8; k++) {
            float a = k * MathF.Tau / 8f;
            // Inner taps weigh 0.35/8 each and outer taps 0.25/8, which with the centre's 0.4 sums
            // to 1. The outer ring is turned 0.39 rad to fall between the inner taps, and its
            // offsets reuse the falls reach as a voxel radius.
            Tap(1 + k, (int)(MathF.Cos(a) * 20f), (int)(MathF.Sin(a) * 20f), 0.35f / 8f);
            Tap(9 + k, (int)(MathF.Cos(a + 0.39f) * FallsReachMetres),
                (int)(MathF.Sin(a + 0.39f) * FallsReachMetres), 0.25f / 8f);
        }
    }

    // — bed planning ———————————————————————

    private void PlanBeds(in DayParts day, in WeatherNowState weather, float aloft)
    {
        // Rebuilt from zero every frame; beds named by several biomes add their contributions.
        Array.Clear(_beds);
        for (int i = 0; i < _mix.Length; i++) {
            if (_mix[i] < 0.002f) continue;
            foreach (var spec in NatureSoundscapes.For(Biomes[i]).Beds) {
                float a = _mix[i] * spec.Level * spec.When.At(day);
                // Rain from above hushes what the bed asks to be hushed.
                a *= MathF.Max(0f, 1f - spec.RainHush * weather.Rain);
                // Living beds also scale by the weather hush and by the height factor passed in as
                // aloft.
                if (spec.Life) a *= (1f - weather.Hush) * aloft;
                // Snow muffles the wind beds.
                if (IsBreeze(spec.Bed)) a *= 1f - 0.5f * weather.Snow;
                _beds[(int)spec.Bed] += a;
            }
        }

        // The stream sets the water bed to at least its level rather than adding to it.
        if (_stream.Level > 0f) _beds[(int)NatureBedKind.StreamWater] =
            MathF.Max(_beds[(int)NatureBedKind.StreamWater], _stream.Level);
        // Lapping is one voice: the lake takes it over when it is the louder feed.
        float lapTotal = _beds[(int)NatureBedKind.Lapping];
        // Remembered for PushBeds, which gives the lapping bed the lake's direction only when the
        // lake supplied it.
        _lapFromLake = _lake.Level > lapTotal;
        if (_lapFromLake) _beds[(int)NatureBedKind.Lapping] = _lake.Level;

        if (_sea.Level > 0f) _beds[(int)NatureBedKind.Surf] =
            MathF.Max(_beds[(int)NatureBedKind.Surf], _sea.Level);

        // Spray at the water, weighted by how much river life is around.
        float fall = MathF.Max(_stream.Level, _lake.Level) * Temperate();
        if (fall > 0f) {
            float level = fall
                * new Activity(Dawn: 0.3f, Day: 0f, Dusk: 0.7f, Night: 1f).At(day)
                * (1f + 0.6f * weather.Rain)
                * (1f - weather.Hush)
                * aloft;

            _beds[(int)NatureBedKind.FallSpray] = MathF.Max(
                _beds[(int)NatureBedKind.FallSpray], level);
        }

        // Presence scales every bed last, so the water and sea overrides are damped too.
        if (_presence < 1f)
            for (int i = 0; i < _beds.Length; i++) _beds[i] *= _presence;
    }

    // — stage state ————————————————————————

    private void PushBeds(in WeatherNowState weather)
    {
        // Every bed kind is pushed each frame, including zero levels, so a bed that dropped out of
        // the plan is turned down rather than left as it was.
        foreach (var bed in Enum.GetValues<NatureBedKind>()) {
            float level = _beds[(int)bed];
            switch (bed) {
                case NatureBedKind.StreamWater:
                    _stage.SetBed(bed, level, _stream.Intensity, _stream.Direction, _stream.Spread);
                    break;

                case NatureBedKind.Surf:
                    _stage.SetBed(bed, level, 0.4f + 0.6f * weather.Storm,
                        _sea.Direction,
                        _sea.Level > 0f ? _sea.Spread : 1f);
                    break;

                case NatureBedKind.Lapping:
                    _stage.SetBed(bed, level, 0.4f + 0.6f * weather.Storm,
                        _lapFromLake ? _lake.Direction : default,
                        _lapFromLake ? _lake.Spread : 1f);
                    break;

                default:
                    // Breezes take the wind force as intensity and others a fixed 0.5; default
                    // direction with spread 1 means all around.
                    _stage.SetBed(bed, level, IsBreeze(bed) ? _windForce : 0.5f, default, 1f);
                    break;
            }
        }

    }

    /// <summary>
    /// Relies on the declared order of NatureBedKind: every member whose value lies between
    /// GustOfWind and SeaStorm, inclusive, counts as wind.
    /// </summary>
    private static bool IsBreeze(NatureBedKind bed) =>
        bed >= NatureBedKind.GustOfWind && bed <= NatureBedKind.SeaStorm;

    /// The share of the biomes whose waters carry river life.
    private float Temperate()
    {
        float sum = 0f;
        foreach (Biome biome in RiverLife) sum += _mix[(int)biome];
        return Math.Clamp(sum, 0f, 1f);
    }

    /// The mix's average acoustic space, weighted by how much of each
    /// biome is around.
    private NatureSpace SpaceNow()
    {
        var total = new NatureSpace();
        float weight = 0f;
        for (int i = 0; i < _mix.Length; i++) {
            if (_mix[i] < 0.002f) continue;
            total = NatureSpace.Add(total,
                NatureSpace.Scale(NatureSoundscapes.For(Biomes[i]).Space, _mix[i]));
            weight += _mix[i];
        }

        // With no biome above threshold, as when the mix is still empty, the space falls back to
        // Open.
        return weight > 1e-4f ? NatureSpace.Scale(total, 1f / weight) : NatureSpace.Open;
    }

    // — calls —————————————————————————————

    private static readonly Biome[] Biomes = Enum.GetValues<Biome>();

    private static readonly Biome[] RiverLife =
        [Biome.Plains, Biome.Forest, Biome.Beach, Biome.Hollows, Biome.FloatingIslands, Biome.Mountains];
    /// <summary>
    /// The heron and frog belong to no biome's soundscape; ScheduleCalls starts them at the water's
    /// foot, gated by the river-life share.
    /// </summary>
    private static readonly CallSpec RiverHeron = new("heron", 0.5f,
        new Activity(Dawn: 1.3f, Day: 1f, Dusk: 1f, Night: 0.1f),
        NearMetres: 10f, FarMetres: 40f, Volume: 0.7f, BoutMin: 1, BoutMax: 1,
        GapMin: 2f, GapMax: 6f, RainHush: 0.6f, RainBoost: 0f, AloftMetres: 0f,
        Answer: 0.04f, PitchSpread: 0f);

    private static readonly CallSpec RiverFrog = new("frog", 1.6f,
        new Activity(Dawn: 0.5f, Day: 0.1f, Dusk: 1f, Night: 1.2f),
        NearMetres: 4f, FarMetres: 20f, Volume: 0.55f, BoutMin: 1, BoutMax: 2,
        GapMin: 1f, GapMax: 4f, RainHush: 0f, RainBoost: 0f, AloftMetres: 0f,
        Answer: 0.04f, PitchSpread: 1f);

    /// <summary>
    /// Each call spec gets a per-frame chance of rate×dt, rate being per second. Six a minute at
    /// share 0.5 and activity 1 gives 0.05/s, about 0.0008 a frame at 60 fps, or about three bouts
    /// a minute. The same-family cap ceil(3×active×share) is 2 here, clamped to 1–6.
    /// </summary>
    private void ScheduleCalls(float dt, in NatureMoment now, in DayParts day,
        in WeatherNowState weather, float aloft)
    {
        // Only new bouts are held back; singers already scheduled still run below.
        if (_presence < 0.05f) return;

        for (int i = 0; i < _mix.Length; i++) {
            float share = _mix[i];
            if (share < 0.02f) continue;

            foreach (var spec in NatureSoundscapes.For(Biomes[i]).Calls) {
                float active = spec.When.At(day);
                float rate = spec.PerMinute / 60f * share * active * Weathered(spec, weather);
                if (IsAlive(spec)) rate *= aloft;
                int cap = Math.Clamp((int)MathF.Ceiling(3f * active * share), 1, 6);
                if (rate > 0f && _random.Float() < rate * dt)
                    StartBout(spec, now, Biomes[i], share, null, cap);
            }
        }

        // Herons and frogs at the water's foot, where there is river life.
        Stream water = _lake.Level > _stream.Level ? _lake : _stream;
        float foot = water.Level * Temperate();
        if (foot > 0.05f) {
            foreach (var spec in (ReadOnlySpan<CallSpec>)[RiverHeron, RiverFrog]) {
                float rate = spec.PerMinute / 60f * foot * spec.When.At(day)
                    * Weathered(spec, weather) * aloft;
                if (_random.Float() < rate * dt)
                    StartBout(spec, now, null, 1f, water.Foot, 2);
            }
        }
    }

    /// <summary>
    /// RainHush 0.6 in full rain leaves 0.4 of the rate, and RainBoost multiplies it up; living
    /// calls also lose the hush share.
    /// </summary>
    private static float Weathered(CallSpec spec, in WeatherNowState weather)
    {
        float factor = MathF.Max(0f, 1f - spec.RainHush * weather.Rain)
            * (1f + spec.RainBoost * weather.Rain);
        if (IsAlive(spec)) factor *= 1f - weather.Hush;
        return factor;
    }

    /// Creatures, as opposed to the sounds of rock, water, ice and fire.
    private static bool IsAlive(CallSpec spec) => spec.Family is not (
        "drip" or "spore_puff" or "lava_gloop" or "fungus_creak" or "salt_crackle"
        or "rock_trickle" or "crystal_chime" or "crystal_crack" or "ember" or "steam"
        or "ice_creak" or "ice_crack" or "static");

    private void StartBout(CallSpec spec, in NatureMoment now, Biome? biome, float weight,
        Vector3? near, int cap)
    {
        // Answers in flight count toward both the total and the family cap.
        if (_singers.Count >= MaxSingers) return;

        int same = 0;
        foreach (var singer in _singers) {
            if (singer.Spec.Family == spec.Family) same++;
        }

        if (same >= cap) return;

        Vector3 at = near is { } spot
            ? Around(spot, spec, now.Listener)
            : Place(now.Listener, spec, biome, weight);

        // Left is BoutMin plus a draw over the bout's span, the span kept at least 1; the first
        // call comes within 0.8 s.
        _singers.Add(new Singer {
            Spec = spec,
            At = at,
            Left = spec.BoutMin + _random.Int(Math.Max(1, spec.BoutMax - spec.BoutMin + 1)),
            Next = _clock + _random.Range(0f, 0.8f),
            Home = biome,
            Weight = weight,
        });
    }

    /// A spot between the call's near and far distance; for a biome that only
    /// partly surrounds the listener, on the bearing of a tap that heard it.
    private Vector3 Place(Vector3 listener, CallSpec spec, Biome? biome, float weight)
    {
        float near = spec.NearMetres;
        float far = MathF.Max(near + 1f, spec.FarMetres);
        float raised = spec.AloftMetres / 0.5f;

        Span<int> picks = stackalloc int[_taps.Length];
        int count = 0;
        // Only outer taps (index 1 up) that saw the bout's biome are picked, and only when the
        // biome holds less than 0.9 of the area; a strong biome is placed at any bearing.
        if (biome is { } home && weight < 0.9f) {
            for (int i = 1; i < _taps.Length; i++) {
                if (_taps[i].Seen == home) picks[count++] = i;
            }
        }

        var at = listener;
        // Up to four tries to land inside the biome; if none does, the last try is kept.
        for (int attempt = 0; attempt < 4; attempt++) {
            float metres = MathF.Sqrt(float.Lerp(near * near, far * far, _random.Float()));
            float angle = count > 0
                ? Bearing(_taps[picks[_random.Int(count)]].Offset) + _random.Range(-0.45f, 0.45f)
                : _random.Float() * MathF.Tau;
            float voxels = metres / 0.5f;
            float px = listener.X + MathF.Cos(angle) * voxels;
            float pz = listener.Z + MathF.Sin(angle) * voxels;
            at = new Vector3(px,
                raised > 0f ? listener.Y + raised + _random.Range(-2f, 4f) : Perched(spec, px, pz),
                pz);

            if (count == 0) break;
            if (BiomeHeard((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z), listener.Y) == biome) break;
        }

        return at;
    }

    private float Perched(CallSpec spec, float x, float z)
    {
        var (low, high) = NatureSoundscapes.PerchOf(spec.Family);
        // On an isle every perch uses the deck height, not the terrain below the spot.
        float ground = _onIsle
            ? _ground
            : _world.GroundHeight((int)MathF.Floor(x), (int)MathF.Floor(z));
        return ground + _random.Range(low, high) / 0.5f;
    }

    private static float Bearing(Vector2 offset) => MathF.Atan2(offset.Y, offset.X);

    /// A spot a few metres around a fixed one, kept out of the call's near
    /// distance from the listener.
    private Vector3 Around(Vector3 spot, CallSpec spec, Vector3 listener)
    {
        float angle = _random.Float() * MathF.Tau;
        float reach = _random.Range(2f, 10f);
        // Within 2–10 voxels of the spot and one voxel above it; a spot closer than the near
        // distance is pushed out along its bearing to exactly that distance, using the random
        // angle if it sits on the listener.
        var at = new Vector3(spot.X + MathF.Cos(angle) * reach, spot.Y + 1f,
            spot.Z + MathF.Sin(angle) * reach);

        var away = new Vector2(at.X - listener.X, at.Z - listener.Z);
        float near = spec.NearMetres / 0.5f;
        float length = away.Length();
        if (length < near) {
            var dir = length > 0.001f
                ? away / length
                : new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            at.X = listener.X + dir.X * near;
            at.Z = listener.Z + dir.Y * near;
        }

        return at;
    }

    /// An answer comes from the widest bearing of a few picks away from its
    /// caller, not the first one it lands on.
    private Vector3 AnswerFrom(Vector3 listener, Singer caller)
    {
        var from = new Vector2(caller.At.X - listener.X, caller.At.Z - listener.Z);
        Vector3 best = caller.At;
        float widest = -1f;
        for (int i = 0; i < 4 && widest < 1.1f; i++) {
            var at = Place(listener, caller.Spec, caller.Home, caller.Weight);
            var to = new Vector2(at.X - listener.X, at.Z - listener.Z);
            float angle = MathF.Acos(Math.Clamp(
                Vector2.Dot(from, to) / (from.Length() * to.Length() + 1e-6f), -1f, 1f));
            if (angle > widest) {
                widest = angle;
                best = at;
            }
        }

        return best;
    }

    private void RunSingers(in NatureMoment now)
    {
        // Walking backward lets a singer be removed without skipping the next one, and answers
        // appended at the end are not run until the next frame.
        for (int i = _singers.Count - 1; i >= 0; i--) {
            var singer = _singers[i];
            if (_clock < singer.Next) continue;

            var spec = singer.Spec;
            // A creature the listener has walked up to falls silent.
            if (IsAlive(spec) && Vector3.Distance(singer.At, now.Listener) * 0.5f < spec.NearMetres) {
                _singers.RemoveAt(_singers.IndexOf(singer));
                continue;
            }

            // Volume is 80–100% of the spec, scaled by presence.
            float volume = spec.Volume * _random.Range(0.8f, 1f) * _presence;
            float pitch = 1f + _random.Signed() * spec.PitchSpread;
            _stage.Call(spec.Family, singer.At, volume, pitch);
            Called?.Invoke(spec.Family, singer.At, volume, singer.Home);

            // A singer answers at most once; answers start marked Answered so they never answer
            // back, and they skip the family cap.
            if (!singer.Answered && spec.Answer > 0f && _random.Float() < spec.Answer
                && _singers.Count < MaxSingers) {
                singer.Answered = true;
                _singers.Add(new Singer {
                    Spec = spec,
                    At = AnswerFrom(now.Listener, singer),
                    Left = 1 + _random.Int(2),
                    Next = _clock + _random.Range(1.2f, 3.5f),
                    Answered = true,
                    Home = singer.Home,
                    Weight = singer.Weight,
                });
            }

            // A bout ends after its last call; otherwise the next call waits a gap drawn between
            // GapMin and GapMax.
            singer.Left--;
            if (singer.Left <= 0) {
                _singers.RemoveAt(_singers.IndexOf(singer));
            } else {
                singer.Next = _clock + _random.Range(spec.GapMin, spec.GapMax);
            }
        }
    }

    /// <summary>
    /// Direction points from the listener toward the water, and Foot is a point at the water that
    /// river calls gather around.
    /// </summary>
    public readonly record struct Stream(float Level, Vector2 Direction, float Spread, float Intensity, Vector3 Foot);

    public readonly record struct Sea(float Level, Vector2 Direction, float Spread);

    private readonly record struct WeatherNowState(float Rain, float Snow, float Storm, float Hush);
}
