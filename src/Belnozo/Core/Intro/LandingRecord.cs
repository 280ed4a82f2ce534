using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>A <see cref="LandfallSite"/> stored as plain arrays, which <c>System.Text.Json</c> writes out, where the site's own <see cref="Vector3"/>s it never could.</summary>
public sealed record LandingRecord(
    float[] Landing, float[] Rest, float[] Seaward, float[] Funnel, float[] Eye, bool Beach, int Tier)
{
    /// <summary>The spot as it is being left.</summary>
    public static LandingRecord Of(LandfallSite s) => new(
        V(s.Landing), V(s.Rest), V(s.Seaward), V(s.FunnelFoot), V(s.Eye), s.Beach, s.Tier);

    /// <summary>The spot again, rebuilt as a <see cref="LandfallSite"/>.</summary>
    public LandfallSite ToSite() => new(P(Landing), P(Rest), P(Seaward), P(Funnel), P(Eye), Beach, Tier);

    /// <summary>True when every vector is exactly three finite floats - only a file spoiled outside the game fails this, and such a file is ignored whole.</summary>
    public bool IsSound() => Landing is { Length: 3 } && Rest is { Length: 3 } && Seaward is { Length: 3 }
        && Funnel is { Length: 3 } && Eye is { Length: 3 }
        && new[] { Landing, Rest, Seaward, Funnel, Eye }.All(a => a.All(float.IsFinite));

    /// <summary>
    /// Copies the three parts in X, Y, Z order, which is the order P reads them back in.
    /// </summary>
    private static float[] V(Vector3 v) => [v.X, v.Y, v.Z];
    /// <summary>
    /// Reads only the first three floats, so it relies on IsSound having checked the length first;
    /// a shorter array would throw here.
    /// </summary>
    private static Vector3 P(float[] a) => new(a[0], a[1], a[2]);
}
