using System;

namespace Belnozo.Animation;

/// <summary>
/// Reads a clip's curves at a moment: every track is sampled between the keys either side,
/// shaped by the ease of the key it runs into, and held at its ends.
/// </summary>
public static class ClipSampler
{
    /// <summary>Every channel the clip writes, at <paramref name="progress"/> (0 to 1) through it.</summary>
    public static ChannelValues Sample(AnimationClip clip, float progress)
    {
        ChannelValues values = default;
        foreach (var (channel, keys) in clip.Tracks)
        {
            if (keys.Length > 0)
            {
                values[channel] = SampleTrack(keys, progress);
            }
        }
        return values;
    }

    /// <summary>
    /// One track at time <paramref name="t"/>. Before the first key the first value holds, after
    /// the last key the last. Two keys at one time make a step: the later key wins from then on.
    /// </summary>
    public static float SampleTrack(Key[] keys, float t)
    {
        if (keys.Length == 0)
        {
            return 0f;
        }
        if (!(t > keys[0].T))
        {
            return keys[0].V;
        }
        for (int i = 1; i < keys.Length; i++)
        {
            Key to = keys[i];
            if (t >= to.T)
            {
                continue;
            }
            Key from = keys[i - 1];
            float span = to.T - from.T;
            float u = span > 0f ? (t - from.T) / span : 1f;
            return from.V + (to.V - from.V) * Shape(to.Ease, u);
        }
        return keys[^1].V;
    }

    /// <summary>
    /// Shapes the time between two keys, 0 to 1: In starts slow, Out ends slow, InOut does both,
    /// and Snap stays at the earlier key until the later one is reached.
    /// </summary>
    public static float Shape(Ease ease, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return ease switch
        {
            Ease.In => t * t,
            Ease.Out => 1f - (1f - t) * (1f - t),
            Ease.InOut => t * t * (3f - 2f * t),
            Ease.Snap => t >= 1f ? 1f : 0f,
            _ => t,
        };
    }
}
