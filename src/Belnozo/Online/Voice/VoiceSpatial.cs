using System.Numerics;

namespace Belnozo.Online.Voice;

/// <summary>
/// Where a voice should sound like it is, from where the player who sent it
/// is standing relative to the listener. Worked out on each client, since
/// every listener hears each voice from their own place.
/// </summary>
public static class VoiceSpatial
{
    /// <summary>Open ear, open air, a voice straight ahead: a bright voice.</summary>
    public const float OpenHz = 12000;

    /// <summary>Directly behind: low enough to dull the consonants that carry words.</summary>
    public const float MuffledHz = 2400;

    /// <summary>
    /// Gain for a source at this distance: <br/>
    /// 1 out to 8 m, <br/>
    /// then falling along a squared smoothstep of <c>(d - 8) / 32</c>, <br/>
    /// to silence at 40 m. <br/>
    /// At 24 m: 0.25. At 32 m: about 0.02. At 40 m: 0.
    /// </summary>
    public static float Gain(float metres)
    {
        if (float.IsNaN(metres)) return 0;
        if (metres <= 8f) return 1;
        if (metres >= 40f) return 0;
        // At 24 m, s is 0.5, the smoothstep is 0.5, and the gain is 0.25.
        var s = (metres - 8f) / 32f;

        // (1 - e)² with e the smoothstep of s.
        var eased = s * s * (3 - 2 * s);
        return (1 - eased) * (1 - eased);
    }

    /// <summary>
    /// Where a point is, relative to the way the listener is facing: its
    /// distance, how far off to the side, and how far behind.
    ///
    /// side:   +1 their right, -1 their left, for the pan.
    /// behind: 0 level with or ahead of them, 1 square behind them, for the filter.
    /// </summary>
    public static (float Distance, float Side, float Behind) Place(Vector3 listener, float yaw, Vector3 speaker)
    {
        var toward = speaker - listener;
        if (!float.IsFinite(toward.X + toward.Y + toward.Z))
            return (float.PositiveInfinity, 0, 0);   // not a position; nothing talks from there

        // Distance is halved, so positions are taken as two units per metre.
        var metres = toward.Length() / 2f;

        var planar = new Vector2(toward.X, toward.Z);
        var reach = planar.Length();
        // Under one unit of horizontal reach there is no usable direction, so the voice is centred
        // and unfiltered.
        if (reach < 1)
            return (metres, 0, 0);

        planar /= reach;
        var forward = new Vector2(MathF.Cos(yaw), MathF.Sin(yaw));
        var right = new Vector2(-MathF.Sin(yaw), MathF.Cos(yaw));

        // Clamping keeps rounding from pushing the dot products past ±1.
        var side = Math.Clamp(Vector2.Dot(planar, right), -1, 1);
        var behind = Math.Clamp(-Vector2.Dot(planar, forward), 0, 1);
        return (metres, side, behind);
    }

    /// <summary>
    /// Each ear's share of the sound, constant power. The pan reaches 0.8 at
    /// most, so neither ear ever goes fully silent.
    /// </summary>
    public static (float Left, float Right) Pan(float side)
    {
        var p = Math.Clamp(side, -1, 1) * 0.8f;
        // Side 1 gives p = 0.8, so left is √0.1 ≈ 0.32 and right is √0.9 ≈ 0.95. The squares sum
        // to 1.
        return (MathF.Sqrt((1 - p) * 0.5f), MathF.Sqrt((1 + p) * 0.5f));
    }

    /// <summary>The filter's cutoff: <see cref="OpenHz"/> ahead, falling geometrically to <see cref="MuffledHz"/> directly behind.</summary>
    public static float CutoffHz(float behind)
    {
        behind = Math.Clamp(behind, 0, 1);
        // Halfway behind gives 12000·√0.2, about 5370 Hz.
        return OpenHz * MathF.Pow(MuffledHz / OpenHz, behind);
    }

    /// <summary>
    /// Level directly behind is 0.75: muffling is mostly a change in timbre,
    /// not a loss of level.
    /// </summary>
    public static float BehindGain(float behind) => 1 - 0.25f * Math.Clamp(behind, 0, 1);
}
