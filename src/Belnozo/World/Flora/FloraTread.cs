using System.Numerics;
using Belnozo;

namespace Belnozo.World.Flora;

/// <summary>
/// The flora bend stage's CPU mirror: a toroidal RGBA32F texture —
/// R = world time of the texel's latest footfall, G = its depth, B =
/// the world-tile key, A = the player's feet Y when it was written.
/// Each footfall stamps a circular footprint: full depth under the
/// player's radius, fading over one voxel past it. Depth holds for
/// HoldSeconds, then fades out over RiseSeconds. The tile key and feet
/// Y let a reader ignore residue left by another tile or at another
/// height.
/// </summary>
public sealed class FloraTread
{
    /// <summary>The texture edge length in texels, one texel per voxel
    /// column — must match FlickerShared.FloraTreadSize.</summary>
    public const int Size = 128;

    /// <summary>The shader's persistence hold — the mirror of
    /// FlickerShared.FloraBendHoldSeconds.</summary>
    public const float HoldSeconds = 25f;

    /// <summary>The shader's lingering-dip fade length — the mirror of
    /// FlickerShared.FloraBendRiseSeconds.</summary>
    public const float RiseSeconds = 8f;

    /// <summary>A standing player keeps stamping its own footprint once
    /// a second, so the texture always holds its feet (FLORA-06).</summary>
    const float RestampSeconds = 1f;

    /// <summary>The tile key a neutral texel holds: no world tile
    /// matches it.</summary>
    public const float NoTile = -1e7f;

    /// <summary>The footprint's full-depth radius — 0.6 m in voxels.</summary>
    public static readonly float RadiusVoxels = WorldScale.ToVoxels(0.6f);

    /// <summary>The ramp from full depth at the radius down to zero —
    /// one voxel, the mirror of shader FLORA_BEND_RIM.</summary>
    public static readonly float EdgeVoxels = 1f;

    /// <summary>Whether the texels were all reset since the last
    /// TakeChanged — set by Clear, so at creation and on a time rewind
    /// (FLORA-06).</summary>
    public bool Wiped { get; private set; } = true;

    /// <summary>The texels stamped since the last TakeChanged, as
    /// toroidal indices — grass meshes patch only their own artifact
    /// entries when these land in them (spec FLORA-06).</summary>
    public IReadOnlyList<(int X, int Z)> Changed => _changed;

    /// <summary>The RGBA32F texels for upload, four floats per texel:
    /// time, depth, tile key, feet Y.</summary>
    public ReadOnlySpan<float> Texels => _texels;

    /// <summary>
    /// Row-major by toroidal Z then X, four floats per texel; Index gives the first float.
    /// </summary>
    readonly float[] _texels = new float[Size * Size * 4];

    readonly List<(int X, int Z)> _changed = new(64);

    /// <summary>
    /// Negative infinity makes the first Step never see a rewind and always stamp.
    /// </summary>
    float _lastTime = float.NegativeInfinity;

    public FloraTread() => Clear();

    /// <summary>Zeroes the bend — a fresh world and a time rewind both
    /// clear it, so a reversed clock cannot resurface trodden paths
    /// (FLORA-06). Raises Wiped.</summary>
    public void Clear()
    {
        // A very old time with zero depth and a tile key no tile matches makes every texel read as
        // untrodden.
        for (int i = 0; i < _texels.Length; i += 4)
        {
            _texels[i] = -1e9f; _texels[i + 1] = 0f;
            _texels[i + 2] = NoTile; _texels[i + 3] = 0f;
        }
        _changed.Clear();
        // Forgetting the last feet forces the next Step to stamp at once.
        _lastFeet = null;
        _lastTime = float.NegativeInfinity;
        Wiped = true;
    }

    /// <summary>Clears the change list once a consumer has read it.</summary>
    public void TakeChanged()
    {
        _changed.Clear();
        // Wiped stays set until a consumer has taken the change list, so a full reset is not
        // missed.
        Wiped = false;
    }

    /// <summary>The shader's tile key (FlickerShared.FloraBendTileKey):
    /// floor-divided tiles, no tile-0 seam at the origin.</summary>
    public static float TileKey(int x, int z)
        => FloorDiv(x, Size) * 4096f + FloorDiv(z, Size);

    /// <summary>
    /// Remaining bend depth at age seconds — full depth for the
    /// hold, then the mirror of the bend stage's smoothstep fade
    /// (FlickerShared.FloraBend).
    /// </summary>
    public static float Strength(float depth, float age)
    {
        // A texel stamped in the future counts as fresh, at full depth.
        if (age < 0f) age = 0f;
        // Example: age 29 gives t = (29 - 25) / 8 = 0.5, so smoothstep is 0.5 and half the depth
        // remains; at 33 or later nothing remains.
        float t = Math.Clamp((age - HoldSeconds) / RiseSeconds, 0f, 1f);
        return depth * (1f - t * t * (3f - 2f * t));
    }

    /// <summary>
    /// The remaining, time-adjusted trodden depth at world x, z — the
    /// mirror of the bend stage's texel fetch (FlickerShared.FloraBend)
    /// including its tile-key and feet-Y guards (FLORA-06): residue from
    /// another tile reads zero, and so does depth written more than two
    /// voxels above or below the given feet.
    /// </summary>
    public float TroddenAt(int x, int z, float feetY, float time)
    {
        // Texels wrap every Size voxels, so a texel may hold residue from another tile; the key
        // check rejects it.
        int i = Index(x, z);
        if (_texels[i + 2] != TileKey(x, z) ||
            MathF.Abs(_texels[i + 3] - feetY) > 2f) return 0f;
        return Strength(_texels[i + 1], time - _texels[i]);
    }

    Vector3? _lastFeet;

    /// <summary>
    /// Called once per frame with the player's feet; a step re-stamps
    /// every texel it reaches — and a player moving less than a step
    /// re-stamps anyway after RestampSeconds, so a standing player's
    /// own ground never fades under it (FLORA-06).
    /// </summary>
    public void Step(Vector3 feet, float time)
    {
        // Clearing before the skip test resets _lastFeet and _lastTime, so the rewound frame
        // always stamps.
        if (time < _lastTime)                 // a time rewind clears the bend
            Clear();
        // Skip only when the feet moved less than a step sideways, less than a voxel vertically,
        // and within the restamp interval; any one failing re-stamps.
        if (_lastFeet is Vector3 last &&
            Vector2.Distance(new(last.X, last.Z), new(feet.X, feet.Z))
                < StepVoxels &&
            MathF.Abs(last.Y - feet.Y) < 1f &&
            time - _lastTime < RestampSeconds)
            return;
        Tread(feet, time);
        _lastFeet = feet;
        // The clock is taken only on a stamp, so the restamp interval counts from the last
        // footprint.
        _lastTime = time;
    }

    /// <summary>
    /// Stamps the footprint: every texel in reach takes the footfall's
    /// time, tile key and feet height, and the deeper of the new depth
    /// and its own remaining depth.
    /// </summary>
    /// <param name="feet">the player's feet, in world voxels.</param>
    /// <param name="time">world time in seconds — the texel's first
    /// channel.</param>
    public void Tread(Vector3 feet, float time)
    {
        // The box covers the full-depth radius plus the one-voxel fade ring.
        float span = RadiusVoxels + EdgeVoxels;
        int minX = (int)MathF.Floor(feet.X - span);
        int maxX = (int)MathF.Floor(feet.X + span);
        int minZ = (int)MathF.Floor(feet.Z - span);
        int maxZ = (int)MathF.Floor(feet.Z + span);
        for (int z = minZ; z <= maxZ; z++)
        for (int x = minX; x <= maxX; x++)
        {
            // Distance is measured from the texel's centre, hence the half-voxel offset.
            float distance = Vector2.Distance(
                new(x + 0.5f, z + 0.5f), new Vector2(feet.X, feet.Z));
            float t = Math.Clamp((distance - RadiusVoxels) / EdgeVoxels,
                                 0f, 1f);
            // Smoothstep from full depth at the radius to zero one voxel beyond it, the same curve
            // Strength uses in time.
            float depth = 1f - t * t * (3f - 2f * t);
            // Corner texels of the square box lie past the fade ring and are left untouched.
            if (depth <= 0f)
                continue;
            // Keeping the larger of the new and remaining depth stops a light edge stamp from
            // shallowing a deeper print.
            depth = MathF.Max(depth, TroddenAt(x, z, feet.Y, time));
            int i = Index(x, z);
            _texels[i] = time;
            _texels[i + 1] = depth;
            _texels[i + 2] = TileKey(x, z);
            _texels[i + 3] = feet.Y;
            // Records wrapped indices so consumers can match them to texture texels directly.
            _changed.Add((Wrap(x), Wrap(z)));
        }
    }

    static int Index(int x, int z) => (Wrap(z) * Size + Wrap(x)) * 4;

    /// <summary>
    /// The double modulo keeps negative coordinates in 0..Size-1; e.g. -1 wraps to 127.
    /// </summary>
    static int Wrap(int x) => ((x % Size) + Size) % Size;

    /// <summary>
    /// Rounds toward negative infinity, so -1 is tile -1, not tile 0 as plain division would give.
    /// </summary>
    static int FloorDiv(int value, int divisor) => value < 0
        ? -(((-value) + divisor - 1) / divisor) : value / divisor;

    /// <summary>A step is a quarter meter of travel, in voxels.</summary>
    static readonly float StepVoxels = WorldScale.ToVoxels(0.25f);
}
