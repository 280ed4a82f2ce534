using System;

namespace Belnozo.World.Farlands;

/// <summary>
/// The far lands as the published rings frame them: the ring 4/5 line (<see cref="R3"/>) the
/// border stands past, the world edge (<see cref="Outer"/>), and the two plate tiers laid out from
/// the line. Built once per ring snapshot; every field is read-only.
/// </summary>
public sealed class FarlandsView
{
    private FarlandsView(int r3, int outer, FarlandsDials dials, ulong ringsFingerprint)
    {
        R3 = r3;
        Outer = outer;
        Lo = r3;
        Lo2 = (long)r3 * r3;
        RIn = r3;
        Dials = dials;
        Coarse = new PlateTier(FarlandsRules.SaltCoarse, FarlandsRules.CoarseCellR, FarlandsRules.CoarseCellT,
            FarlandsRules.CoarseGrowth, FarlandsRules.CoarseWeight, FarlandsRules.CoarseReach, merges: true, RIn);
        Fine = new PlateTier(FarlandsRules.SaltFine, FarlandsRules.FineCellR, FarlandsRules.FineCellT,
            FarlandsRules.FineGrowth, FarlandsRules.FineWeight, FarlandsRules.FineReach, merges: false, RIn);
        ulong h = ringsFingerprint ^ 0xFA51A5D5UL;
        h = Mix(h, (ulong)FarlandsRules.Version);
        h = Mix(h, (ulong)BitConverter.SingleToUInt32Bits(dials.SeamScale));
        h = Mix(h, (ulong)BitConverter.SingleToUInt32Bits(dials.DeadScale));
        Fingerprint = h;
    }

    /// <summary>
    /// The view of the outer ring, or null when the rings have no enabled ring past
    /// <see cref="FarlandsRules.RingIndex"/> - then there are no far lands at all.
    /// </summary>
    public static FarlandsView? Of(RingsSnapshot rings, FarlandsDials? dials)
    {
        if (rings.Count <= FarlandsRules.RingIndex || !rings.Bands[FarlandsRules.RingIndex].Enabled) return null;
        int r3 = rings.OuterRadiusVoxels(FarlandsRules.RingIndex - 1);
        int outer = rings.OuterRadiusVoxels(FarlandsRules.RingIndex);
        if (outer <= r3) return null;
        return new FarlandsView(r3, outer, (dials ?? FarlandsDials.Shipped).Clamped(), rings.Fingerprint);
    }

    /// <summary>The ring 4/5 line's radius, in voxels.</summary>
    public int R3 { get; }

    /// <summary>The world edge: the outer ring's outer radius, in voxels.</summary>
    public int Outer { get; }

    /// <summary>No far column lies at or inside this radius.</summary>
    public int Lo { get; }

    /// <summary><see cref="Lo"/> squared.</summary>
    public long Lo2 { get; }

    /// <summary>The radius the plate rows are counted out from.</summary>
    public float RIn { get; }

    /// <summary>The coarse plate tier.</summary>
    public PlateTier Coarse { get; }

    /// <summary>The fine plate tier inside each coarse plate.</summary>
    public PlateTier Fine { get; }

    public FarlandsDials Dials { get; }

    /// <summary>Changes whenever the rings' geometry, the field's version or the dials change.</summary>
    public ulong Fingerprint { get; }

    private static ulong Mix(ulong h, ulong v)
    {
        h ^= v + 0x9E3779B97F4A7C15UL + (h << 6) + (h >> 2);
        h ^= h >> 33;
        h *= 0xFF51AFD7ED558CCDUL;
        return h ^ (h >> 33);
    }
}
