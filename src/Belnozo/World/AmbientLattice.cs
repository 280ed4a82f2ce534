using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// The weather, and the things it moves.
///
/// Every piece is a pure function of the clock, the wind and where it
/// lives, so every eye and every tile that asks gets the same answer, and
/// nothing ever carries state between frames.
///
/// - `wind`: the world's wind. Distance and the stirring come from the
///   wind's *speed* and its gusts; the direction wanders slowly around it.
/// - `tile`: the streaming chunk, `tileX, tileZ`. Pieces are decided
///   *per tile*, so each tile's litter is the same whoever looks at it.
/// - `time`: the world clock.
///
/// No graphics API in here: this is decisions, and the instancing shader
/// merely draws what they end in.
/// </summary>
public static class AmbientLattice
{
    /// <summary>The fraction of a run spent dissolving in and dissolving out.</summary>
    public const float EndFade = 0.18f;

    /// <summary>How far the downwind sweep of litter runs, in metres.</summary>
    public const float LitterSpanMetres = 26f;

    // ── Wind field: gust swells, trig only ──

    /// <summary>
    /// Gust swell rates: the wind's strength is not one flat steady
    /// blow but swells (gusts) and lulls, three very slow out-of-phase sines.
    /// </summary>
    private static readonly float[] GustRates = { 0.31f, 0.13f, 0.53f };
    private static readonly float[] GustAmplitudes = { 0.18f, 0.12f, 0.08f };

    /// <summary>The length of a speck's downwind run, in metres.</summary>
    public const float SpeckSpanMetres = 14f;

    /// <summary>The breeze's own pace at light wind, metres per second; the wind's speed rides on top of it.</summary>
    public const float BreezeMetresPerSecond = 1.8f;

    /// <summary>How quickly the breeze stirs, scaling every slow sine of the clock.</summary>
    public const float StirRate = 0.3f;

    /// <summary>How much the stirring is worth: fraction added/subtracted from the breeze's speed.</summary>
    public const float StirStrength = 0.45f;

    /// <summary>The height a heat shimmer climbs to above the ground before it starts again, in metres.</summary>
    public const float LitterCeilingMetres = 2.2f;

    /// <summary>How wide a piece is shaped by the wind, in metres.</summary>
    public const float SwayMetres = 0.3f;

    /// <summary>How quickly each piece's own sway swings, in cycles per second.</summary>
    public const float SwayRate = 0.9f;

    /// <summary>The updraft's own pace, in metres per second.</summary>
    public const float HeatRiseMetresPerSecond = 0.75f;

    /// <summary>The side of a speck's lattice cell, in metres.</summary>
    public const float SpeckCellMetres = 2.4f;

    /// <summary>How large a speck looks per metre of distance, so far specks keep their apparent size.</summary>
    public const float SpeckAngularSize = 0.0035f;

    /// <summary>Inside this distance from the eye a speck fades away, in metres.</summary>
    public const float SpeckNearMetres = 1.1f;

    /// <summary>The breeze as a velocity: the wandering direction times the gusting speed.</summary>
    public static Vector2 Breeze(Vector2 weatherWind, float time) =>
    WindDirection(weatherWind, time) * AirSpeed(weatherWind, time);

    /// <summary>The gust factor at a moment: one, plus the three slow swells.</summary>
    public static float GustAt(float time)
    {
        var gust = 1f;
        for (var i = 0; i < GustRates.Length; i++)
        {
            // With the amplitudes summing to 0.38 and StirStrength 0.45, the factor stays within 1
            // ± 0.171, so the air never stalls or reverses.
            gust += StirStrength * GustAmplitudes[i] * MathF.Sin(time * GustRates[i] * StirRate);
        }

        return gust;
    }

    /// <summary>The integral of <see cref="GustAt"/> over the clock: how far a unit breeze has carried by now.</summary>
    private static float GustTravel(float time)
    {
        // The leading "1" of GustAt integrates to the clock itself.
        var travel = time;
        for (var i = 0; i < GustRates.Length; i++)
        {
            var rate = GustRates[i] * StirRate;
            // Integral of sin(t·r) is (1 − cos(t·r))/r, so each term starts at zero when the clock
            // is zero and never goes negative. With rate 0.13·0.3 = 0.039, a term can add up to
            // 0.45·0.12·2/0.039 ≈ 2.8 on top of the clock.
            travel += StirStrength * GustAmplitudes[i] * (1f - MathF.Cos(time * rate)) / rate;
        }

        return travel;
    }

    /// <summary>
    /// Even with no weather wind the base speed is 1.8·0.45 = 0.81 m/s, so litter and specks always
    /// drift.
    /// </summary>
    private static float BaseSpeed(Vector2 weatherWind) =>
    weatherWind.Length() + BreezeMetresPerSecond * StirStrength;

    /// <summary>The direction the air moves in: the weather's wind plus a slowly wandering breeze.</summary>
    public static Vector2 WindDirection(Vector2 weatherWind, float time)
    {
        // Two slow, incommensurate sines. Their peak sum of 3.4 rad lets the breeze swing through
        // most of a circle over minutes rather than frames.
        var angle = MathF.Sin(time * 0.07f * StirRate) * 2.1f + MathF.Sin(time * 0.017f * StirRate) * 1.3f;
        var breeze = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (BreezeMetresPerSecond * StirStrength);
        var air = weatherWind + breeze;
        // Written as a negated greater-than so a NaN length also falls back to the fixed +X
        // direction instead of normalising a zero or NaN vector.
        if (!(air.LengthSquared() > 1e-06f))
        {
            return new Vector2(1f, 0f);
        }

        return Vector2.Normalize(air);
    }

    /// <summary>The air's speed at a moment, in metres per second.</summary>
    public static float AirSpeed(Vector2 weatherWind, float time) =>
    BaseSpeed(weatherWind) * GustAt(time);

    /// <summary>How far the air has travelled by a moment, in metres.</summary>
    public static float AirDistance(Vector2 weatherWind, float time) =>
    BaseSpeed(weatherWind) * GustTravel(time);

    /// <summary>
    /// How many of <c>max</c> shapes a density of <c>0..1</c> shows.
    /// Truncation, not rounding.
    /// </summary>
    public static int Count(int max, float density) =>
    (int)(max * Math.Clamp(density, 0f, 1f));

    /// <summary>A cell's own stable share in <c>0..1</c>.</summary>
    public static float CellShare(int cellX, int cellY, int cellZ) =>
    Unit(Mix(Hash(cellX, cellZ, cellY * 7919), 31));

    /// <summary>One piece of a tile's litter at a moment: where it sits, which way it leans, and how big it is.</summary>
    public static BlownPiece Piece(Litter kind, AmbientAir air, int tileX, int tileZ, int index, float time, float tileMetres, Vector2 wind, float airDistanceMetres, float groundYMetres)
    {
        // Every per-piece number comes from one hash of tile and index, each draw salted
        // differently, so the same piece comes out identically for any viewer and any frame.
        var seed = Hash(tileX, tileZ, index);
        var ux = Unit(seed);
        var uz = Unit(Mix(seed, 1));
        var uPhase = Unit(Mix(seed, 2));
        var uSpeed = Unit(Mix(seed, 3));
        var uSize = Unit(Mix(seed, 4));
        var uTint = Unit(Mix(seed, 5));
        var uLift = Unit(Mix(seed, 6));
        var uYaw = Unit(Mix(seed, 7));
        if (kind == Litter.Heat)
        {
            return Rising(air, ux, uz, uPhase, uSpeed, uSize, uTint, time, tileX, tileZ, tileMetres, wind, groundYMetres);
        }

        var windSpeed = wind.Length();
        // Below 1 mm/s the wind is treated as still and the sway axis falls back to +X, avoiding a
        // divide by a near-zero length.
        var along = windSpeed > 0.001f ? wind / windSpeed : new Vector2(1f, 0f);
        var across = new Vector2(-along.Y, along.X);
        var homeX = (tileX + ux) * tileMetres;
        var homeZ = (tileZ + uz) * tileMetres;

        var roll = kind switch
        {
            Litter.Leaves or Litter.Chaff or Litter.Spores => 0.3f,
            Litter.Sand or Litter.Grit => 0.075f,
            _ => EndFade,
        };
        // Example: leaves (0.3) with uSpeed 0.5 in a 5 m/s wind reach 0.3·1.25·2 = 0.75 m either
        // side of home. Wind above 10 m/s adds nothing more.
        var reach = roll * (HeatRiseMetresPerSecond + 0.5f * uSpeed) * (1f + 0.2f * MathF.Min(windSpeed, 10f));
        var phase = time * SwayRate * (0.8f + 0.4f * uSpeed) + uPhase * MathF.Tau;
        var sway = reach * MathF.Sin(phase);
        var drift = reach * 0.3f * MathF.Sin(phase * 0.55f + uLift * MathF.Tau);
        var x = homeX + along.X * sway + across.X * drift;
        var z = homeZ + along.Y * sway + across.Y * drift;

        var hop = kind switch
        {
            Litter.Sand or Litter.Grit => 0.02f,
            Litter.Ash or Litter.Cinders => EndFade,
            _ => 0.12f,
        };
        var hopHeight = hop * (0.5f + uLift);
        var swing = MathF.Sin(phase);
        // Squaring the sine keeps the hop above the ground and makes it peak twice per sway cycle.
        var lift = hopHeight * swing * swing;
        if (kind == Litter.Spores)
        {
            // Spores replace the hop with a hover between 0.25 and 0.85 of the ceiling (0.55–1.87
            // m), plus a 0.2 m bob.
            lift = LitterCeilingMetres * (0.25f + 0.6f * uLift) + 0.2f * MathF.Sin(phase * 0.7f);
        }

        var y = groundYMetres + 0.08f + lift;

        var yaw = uYaw * MathF.Tau + 0.3f * MathF.Sin(phase * 0.5f + uPhase * MathF.Tau);
        var pitch = 0.35f * MathF.Cos(phase);
        var flat = MathF.Cos(pitch);
        var normal = Vector3.Normalize(new Vector3(MathF.Cos(yaw) * flat, MathF.Sin(pitch), MathF.Sin(yaw) * flat));
        // When the normal is nearly vertical, crossing with Y would approach zero length, so X is
        // used as the reference axis.
        var tangent = Vector3.Normalize(Vector3.Cross(MathF.Abs(normal.Y) > 0.95f ? Vector3.UnitX : Vector3.UnitY, normal));
        var radial = Vector3.Normalize(Vector3.Cross(normal, tangent));

        var size = kind switch
        {
            Litter.Sand or Litter.Grit => 0.035f,
            Litter.Spores => 0.055f,
            Litter.Snow => 0.045f,
            Litter.Shards => 0.07f,
            Litter.Cinders => 0.06f,
            _ => 0.13f,
        };
        var radius = size * (0.7f + 0.6f * uSize);
        var thick = radius * 0.34f;
        return new BlownPiece(new Vector3(x, y, z), normal, radial, radius, radius, thick, Vector3.Lerp(air.LitterWarm, air.LitterCool, uTint), 1f);
    }

    /// <summary>A heat shimmer: a thin wavering sliver that climbs to the ceiling, fading in and out, and starts again.</summary>
    private static BlownPiece Rising(AmbientAir air, float ux, float uz, float uPhase, float uSpeed, float uSize, float uTint, float time, int tileX, int tileZ, float tileMetres, Vector2 wind, float groundYMetres)
    {
        var ceiling = LitterCeilingMetres;
        var rise = HeatRiseMetresPerSecond * (0.7f + 0.6f * uSpeed);
        var travel = time * rise + uPhase * ceiling;
        // The height wraps into 0..ceiling with floor rather than %, so it stays non-negative even
        // for a negative clock.
        var height = travel - MathF.Floor(travel / ceiling) * ceiling;
        var share = height / ceiling;
        var wander = 0.15f + 0.55f * share;
        var offX = wander * MathF.Sin(time * (1.6f + uSpeed * 1.4f) * 0.3f + uPhase * MathF.Tau);
        var offZ = wander * MathF.Cos(time * (1.3f + uSpeed) * 0.3f + uPhase * MathF.Tau);
        // Age is the time since this sliver last started at the ground, so the wind lean resets on
        // each restart instead of growing with the clock.
        var age = height / rise;
        var x = (tileX + ux) * tileMetres + offX + wind.X * age * 0.25f;
        var z = (tileZ + uz) * tileMetres + offZ + wind.Y * age * 0.25f;

        var normal = Vector3.Normalize(new Vector3(offX * 0.25f, 1f, offZ * 0.25f));
        var tangent = Vector3.Normalize(Vector3.Cross(MathF.Abs(normal.Y) > 0.95f ? Vector3.UnitX : Vector3.UnitY, normal));
        var radial = Vector3.Normalize(Vector3.Cross(normal, tangent));

        var radius = (0.22f + 0.2f * uSize) * (0.7f + SwayRate * share);
        var half = radius * 0.16f;
        // Opacity peaks at 0.17, so a shimmer stays faint even at full fade.
        return new BlownPiece(new Vector3(x, groundYMetres + 0.05f + height, z), normal, radial, radius, half, half * 0.7f, Vector3.Lerp(air.LitterWarm, air.LitterCool, uTint), FadeAt(height, ceiling) * 0.17f);
    }

    /// <summary>One floating speck of a lattice cell: carried downwind along its run, sized by its distance from the eye.</summary>
    public static FloatingSpeck Speck(int cellX, int cellY, int cellZ, Vector3 eyeMetres, float time, Vector2 wind, float airDistanceMetres)
    {
        var seed = Hash(cellX, cellZ, cellY * 7919);
        var ux = Unit(seed);
        var uy = Unit(Mix(seed, 1));
        var uz = Unit(Mix(seed, 2));
        var uPhase = Unit(Mix(seed, 3));
        var uSize = Unit(Mix(seed, 4));
        var uPace = Unit(Mix(seed, 5));
        var span = SpeckSpanMetres;
        var windSpeed = wind.Length();
        // The per-speck phase spreads the 14 m runs apart, so specks in neighbouring cells do not
        // wrap in step.
        var travel = time * (0.1f + 0.25f * uPace) + airDistanceMetres * 0.1f + uPhase * span;
        var run = travel - MathF.Floor(travel / span) * span;
        var along = windSpeed > 0.001f ? wind / windSpeed : new Vector2(1f, 0f);
        var homeX = (cellX + ux) * SpeckCellMetres;
        var homeY = (cellY + uy) * SpeckCellMetres;
        var homeZ = (cellZ + uz) * SpeckCellMetres;
        var offset = run - span * 0.5f;
        var bob = 0.099f * MathF.Sin(time * (0.5f + uPace) * 0.3f + uPhase * MathF.Tau);
        var centre = new Vector3(homeX + along.X * offset, homeY + bob, homeZ + along.Y * offset);
        var distance = Vector3.Distance(centre, eyeMetres);
        // Alpha is zero within 1.1 m of the eye and reaches full strength at 2.2 m.
        var near = Math.Clamp((distance - SpeckNearMetres) / SpeckNearMetres, 0f, 1f);
        // Size grows with distance to hold a steady apparent size. The clamp to 6–50 mm bounds it
        // very near and very far.
        var size = Math.Clamp(distance * SpeckAngularSize * (0.6f + SwayRate * uSize), 0.006f, 0.05f);
        return new FloatingSpeck(centre, size, FadeAt(run, span) * near);
    }

    /// <summary>The fade along a run: rising over the first <see cref="EndFade"/>, falling over the last.</summary>
    public static float FadeAt(float run, float span)
    {
        // A zero or negative span would divide by zero, so it yields a fully faded piece.
        if (span <= 0f)
        {
            return 0f;
        }

        var share = Math.Clamp(run / span, 0f, 1f);
        if (share < EndFade)
        {
            return share / EndFade;
        }

        // 0.82 is 1 − EndFade, so the fade-out mirrors the fade-in and reaches zero at the end of
        // the run.
        if (share > 0.82f)
        {
            return (1f - share) / EndFade;
        }

        return 1f;
    }

    private static uint Hash(int tileX, int tileZ, int index)
    {
        // Signed multiplies may overflow. That is intended: C# wraps by default in unchecked code,
        // and the unsigned shift keeps the sign bit from smearing.
        var h = tileX * 73856093 ^ tileZ * 19349663 ^ index * 83492791;
        h = (h ^ (h >>> 13)) * 1540483477;
        return (uint)(h ^ (h >>> 15));
    }

    private static uint Mix(uint h, int salt)
    {
        h ^= (uint)salt * 0x9E3779B1u;
        h ^= h >> 16;
        h *= 0x7FEB352Du;
        h ^= h >> 15;
        h *= 0x846CA68Bu;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// Only the low 24 bits are used, which a float represents exactly, so the result lies in [0,
    /// 1) and never reaches 1.
    /// </summary>
    private static float Unit(uint h) => (h & 0xFFFFFFu) / 16777216f;
}

/// <summary>
/// The ground under the weather, sampled once per voxel column.
///
/// The ground is a deterministic function of the column and never changes once
/// generated, so the answer is the same every frame and every eye, and can be
/// remembered instead of being re-derived.
/// </summary>
public sealed class GroundHeightCache
{
    /// <summary>How far the cache is swept, in voxel spans from the camera.</summary>
    public const int KeepVoxels = 48;

    /// <summary>
    /// Keyed by column; entries stay until Sweep or Clear, so a column's height is sampled from the
    /// world at most once while it is remembered.
    /// </summary>
    private readonly Dictionary<(int X, int Z), int> _heights = new();

    /// <summary>How many ground samples were actually asked of the world, not the cache.</summary>
    public int Samples { get; private set; }

    /// <summary>Distinct voxel columns currently remembered.</summary>
    public int Count => _heights.Count;

    /// <summary>The natural ground top under a voxel column.</summary>
    public int HeightAt(int x, int z, Func<int, int, int> naturalHeight)
    {
        var key = (x, z);
        if (_heights.TryGetValue(key, out var height))
        {
            return height;
        }

        // A miss is the only path that calls the world and bumps Samples, so Samples counts real
        // samples, not lookups.
        height = naturalHeight(x, z);
        Samples++;
        _heights[key] = height;
        return height;
    }

    /// <summary>
    /// The sweep: any column further than <c>KeepVoxels</c> from the camera
    /// goes. Only when the population outgrows the square it can hold —
    /// (2·48+1)² — and then all at once.
    /// </summary>
    public void Sweep(int centreX, int centreZ)
    {
        // The kept square is 97 columns on a side (2·48+1), so a full window holds 9409 columns;
        // sweeping starts only above that.
        var span = 2 * GroundHeightCache.KeepVoxels + 1;
        var worst = span * span;
        // At or under 9409 entries nothing is dropped, even columns far from the camera, so a
        // sweep costs nothing on most frames.
        if (_heights.Count <= worst)
        {
            return;
        }

        // Keys are gathered first and removed afterwards, because removing from the dictionary
        // while enumerating its keys would break the enumeration.
        var gone = new List<(int X, int Z)>();
        foreach (var key in _heights.Keys)
        {
            // The test is per axis (a square), not a circle: a column 48 away in both X and Z is
            // kept, one 49 away in either goes.
            if (Math.Abs(key.X - centreX) > GroundHeightCache.KeepVoxels ||
                Math.Abs(key.Z - centreZ) > GroundHeightCache.KeepVoxels)
            {
                gone.Add(key);
            }
        }

        foreach (var key in gone)
        {
            _heights.Remove(key);
        }
    }

    /// <summary>Drops everything — the ground was regenerated under the camera.</summary>
    public void Clear() => _heights.Clear();
}
