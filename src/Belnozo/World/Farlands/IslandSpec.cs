namespace Belnozo.World.Farlands;

/// <summary>
/// IS-1: the contract everything that wants to stand on an island reads (doc §7.5.3/§7.5.4) — a 32-bin plan-view hull
/// (every bin the maximum distance-from-centre in that sector, rounded up to whole 16-block steps and clamped to
/// 16..224), a pad-collar margin clamped to 0..56, and the per-POI level inputs (style/altitude/depth/satellites/debris/
/// micro/village). Immutable by convention: built once, read everywhere; <see cref="Signature"/> folds every field into
/// one change hash.
/// </summary>
public sealed class IslandSpec
{
    /// <summary>The plan-view hull is this many sectors wide.</summary>
    public const int Bins = 32;

    private readonly int[] _hull = new int[Bins];

    /// <summary>
    /// The blueprint-driven level spec (doc §7.5.3/§7.5.4): a hull, a raw pad margin (clamped to 0..56), and the per-POI
    /// inputs. Hull values round up to whole 16-block steps and clamp into 16..224.
    /// </summary>
    /// <param name="hull">Per-sector maximum distance from the island's centre; a shorter hull repeats itself to fill
    /// all <see cref="Bins"/> sectors.</param>
    /// <param name="padMargin">Pad collar beyond the hull, clamped to 0..56.</param>
    /// <param name="style">used as-is — <see cref="IslandStyle.None"/> resolves at build time.</param>
    /// <param name="altitude">the altitude band the island is held to.</param>
    /// <param name="depth">the depth ring the island is held to.</param>
    /// <param name="satellites">false suppresses satellites (and their rocks) on this island.</param>
    /// <param name="debris">0 none / 1 normal / 2 many — scales how many rocks this island's cluster carries (§7.5.4).</param>
    /// <param name="micro">a flat mesa instead of the helmet.</param>
    /// <param name="village">marks the island as a village island.</param>
    public IslandSpec(
        System.ReadOnlySpan<float> hull,
        int padMargin,
        IslandStyle style = IslandStyle.None,
        IslandBand altitude = IslandBand.Any,
        IslandDepth depth = IslandDepth.Any,
        bool satellites = true,
        int debris = 1,
        bool micro = false,
        bool village = false)
    {
        // An empty hull would leave the modulo below with nothing to divide by, so it is refused
        // outright.
        if (hull.Length == 0) throw new System.ArgumentException("a hull needs at least one extent", nameof(hull));
        for (int j = 0; j < Bins; j++)
        {
            // A shorter hull repeats to fill 32 bins; for example, a length of 8 puts entry 3 in
            // bins 3, 11, 19 and 27.
            float d = hull[j % hull.Length];
            // Example: 130 becomes 144, 0 becomes 0 and is raised to 16 by the clamp, and 300
            // becomes 304 and is cut to 224.
            int v = (int)System.MathF.Ceiling(d / 16f) * 16;
            _hull[j] = System.Math.Clamp(v, 16, 224);
        }
        PadMargin = System.Math.Clamp(padMargin, 0, 56);
        Style = style;
        Altitude = altitude;
        Depth = depth;
        Satellites = satellites;
        // Debris outside 0..2 clamps to the nearest end, so a large value reads as many.
        Debris = System.Math.Clamp(debris, 0, 2);
        Micro = micro;
        Village = village;
    }

    /// <summary>
    /// The Circle(r) convenience (§7.5.4): every bin exactly `radius`.
    /// </summary>
    /// <param name="radius">every bin, rounded up and clamped to 16..224 (see the constructor, above).</param>
    /// <param name="padMargin">defaulted to 16.</param>
    public static IslandSpec Circle(
        float radius,
        int padMargin = 16,
        IslandStyle style = IslandStyle.None,
        IslandBand altitude = IslandBand.Any,
        IslandDepth depth = IslandDepth.Any,
        bool satellites = true,
        int debris = 1,
        bool micro = false)
    {
        float r = radius;
        // A single-entry span fills all 32 bins with the same radius.
        return new IslandSpec(new System.ReadOnlySpan<float>(in r), padMargin, style, altitude, depth, satellites, debris, micro);
    }

    /// <summary>The island's plan-view hull: <see cref="Bins"/> sectors, each one's maximum distance-from-centre — every
    /// entry already rounded up to a 16-block step and clamped into 16..224 (see the constructor, above).</summary>
    public System.ReadOnlySpan<int> Hull => _hull;

    /// <summary>The single largest hull extent. 32 int reads — cheap enough this is a read, not a cached field.</summary>
    public int MaxHull
    {
        get
        {
            int max = 0;
            // Starting at 0 is safe because every bin is at least 16.
            foreach (int d in _hull) if (d > max) max = d;
            return max;
        }
    }

    /// <summary>Pad collar beyond the hull, clamped 0..56 (block units).</summary>
    public int PadMargin
    {
        get;
    }

    public IslandStyle Style { get; }
    public IslandBand Altitude { get; }
    public IslandDepth Depth { get; }

    /// <summary>Whether satellites spawn on this island at all (and their rocks, therefore, are governed by the same question).</summary>
    public bool Satellites { get; }

    /// <summary>0 none, 1 normal, 2 many — each island owns its own debris cluster either way, only its rock count scales (§7.5.4).</summary>
    public int Debris { get; }

    /// <summary>A flat mesa instead of the helmet.</summary>
    public bool Micro { get; }

    /// <summary>True when this island is a village island.</summary>
    public bool Village { get; }

    /// <summary>Folds every input — the hull bins and every setting — into one 64-bit FNV-1a hash, the change signal.</summary>
    public ulong Signature
    {
        get
        {
            ulong sig = 14695981039346656037UL; // FNV-1a offset basis.
            // Hull bins are folded in order, so two hulls with the same values in a different
            // sector order give different signatures.
            foreach (int d in _hull) sig = (sig ^ (ulong)d) * 1099511628211UL;
            sig = (sig ^ (ulong)PadMargin) * 1099511628211UL;
            sig = (sig ^ (byte)Style) * 1099511628211UL;
            sig = (sig ^ (byte)Altitude) * 1099511628211UL;
            sig = (sig ^ (byte)Depth) * 1099511628211UL;
            sig = (sig ^ (Satellites ? 1UL : 0UL)) * 1099511628211UL;
            sig = (sig ^ (uint)Debris) * 1099511628211UL;
            sig = (sig ^ (Micro ? 1UL : 0UL)) * 1099511628211UL;
            // Village stays out when false, so a non-village island folds the same signature as before the flag existed.
            return Village ? (sig ^ 2UL) * 1099511628211UL : sig;
        }
    }
}
