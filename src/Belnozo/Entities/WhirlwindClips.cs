using System.Runtime.CompilerServices;
using Belnozo.Animation;

namespace Belnozo.Entities;

/// <summary>
/// The whirlwind at another number of turns: the shipped clip's strike window stretched or
/// shortened so the body turns at the same pace for as many turns as a tier asks, with what
/// comes before and after the window left as long as it was. One clip per count, made once.
/// </summary>
public static class WhirlwindClips
{
    private static readonly ConditionalWeakTable<AnimationClip, Dictionary<int, AnimationClip>> Made = new();

    /// <summary>How many whole turns the clip's spin makes.</summary>
    public static int TurnsOf(AnimationClip? clip)
    {
        if (clip is null || !clip.Tracks.TryGetValue(Channel.Spin, out Key[]? keys) || keys.Length == 0) return 0;
        float most = keys.Max(k => k.V) - keys.Min(k => k.V);
        return (int)MathF.Round(most / MathF.Tau);
    }

    /// <summary>The clip turning <paramref name="turns"/> times; the clip itself at its own count.</summary>
    public static AnimationClip ForTurns(AnimationClip clip, int turns)
    {
        int own = TurnsOf(clip);
        if (turns <= 0 || own <= 0 || turns == own || clip.Window("strike") is not { Until: { } until } window) return clip;
        Dictionary<int, AnimationClip> byTurns = Made.GetOrCreateValue(clip);
        lock (byTurns)
        {
            if (!byTurns.TryGetValue(turns, out AnimationClip? made))
            {
                // Only the part of the window where the body turns is stretched; what is left of the
                // window once it has come round keeps its length, so the last turn is struck inside it
                // at any frame rate.
                float turning = clip.Tracks[Channel.Spin].Where(k => k.T > window.T && k.T <= until)
                    .Select(k => k.T).DefaultIfEmpty(until).Max();
                byTurns[turns] = made = Stretch(clip, window.T, turning, turns / (float)own);
            }
            return made;
        }
    }

    /// <summary>
    /// Remakes the clip with its window from <paramref name="from"/> to <paramref name="until"/>
    /// lasting <paramref name="scale"/> times as long, and the spin through it turning that much further.
    /// </summary>
    private static AnimationClip Stretch(AnimationClip clip, float from, float until, float scale)
    {
        float before = from * clip.Duration;
        float window = (until - from) * clip.Duration;
        float after = (1f - until) * clip.Duration;
        float duration = before + window * scale + after;

        // A fraction of the old clip, as a fraction of the new.
        float Remap(float t)
        {
            float seconds = t <= from ? t * clip.Duration
                : t <= until ? before + (t - from) * clip.Duration * scale
                : before + window * scale + (t - until) * clip.Duration;
            return Math.Clamp(seconds / duration, 0f, 1f);
        }

        var tracks = new Dictionary<Channel, Key[]>();
        foreach (var (channel, keys) in clip.Tracks)
        {
            if (channel != Channel.Spin)
            {
                tracks[channel] = keys.Select(k => k with { T = Remap(k.T) }).ToArray();
                continue;
            }
            // The spin through the window grows with it; what follows carries on from where it ends.
            float start = SpinAt(keys, from);
            float turned = SpinAt(keys, until) - start;
            tracks[channel] = keys.Select(k => k with
            {
                T = Remap(k.T),
                V = k.T <= from ? k.V : k.T <= until ? start + (k.V - start) * scale : k.V + turned * (scale - 1f),
            }).ToArray();
        }

        return clip with
        {
            Duration = duration,
            Fade = MathF.Min(clip.Fade, duration * 0.5f),
            Tracks = tracks,
            Events = clip.Events.Select(e => e with { T = Remap(e.T), Until = e.Until is { } u ? Remap(u) : null }).ToArray(),
        };
    }

    /// <summary>The spin track's value at a fraction of the clip, straight between its keys.</summary>
    private static float SpinAt(Key[] keys, float t)
    {
        if (t <= keys[0].T) return keys[0].V;
        for (int i = 1; i < keys.Length; i++)
        {
            if (t > keys[i].T) continue;
            float span = keys[i].T - keys[i - 1].T;
            float share = span > 0f ? (t - keys[i - 1].T) / span : 1f;
            return keys[i - 1].V + (keys[i].V - keys[i - 1].V) * share;
        }
        return keys[^1].V;
    }
}
