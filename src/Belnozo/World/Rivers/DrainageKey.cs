namespace Belnozo.World.Rivers;

/// <summary>
/// What a solve is keyed on, and what a cached result must equal to be
/// valid.
///
/// <see cref="NetworkVersion"/> changes whenever the solver's routed result
/// changes, so a result from an older solver is recognised as stale.
/// </summary>
public readonly record struct DrainageKey(
    int Seed,
    ulong RingFingerprint,
    RiverLandform Landform,
    int NetworkVersion)
{
    /// <summary>Key for a ring snapshot at production precision.</summary>
    public static DrainageKey For(int seed, RingsSnapshot rings, RiverLandform landform)
        => new(seed, rings.Fingerprint, landform, 24);

    /// <summary>
    /// Landform is lower-cased with the invariant culture, so the text does not vary with the
    /// machine's locale. The fingerprint is padded to 16 hex digits, so keys line up in logs.
    /// </summary>
    public override string ToString()
        => $"seed {Seed}, rings {RingFingerprint:x16}, {Landform.ToString().ToLowerInvariant()}, v{NetworkVersion}";
}
