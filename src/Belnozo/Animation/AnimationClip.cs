using System;
using System.Collections.Generic;

namespace Belnozo.Animation;

/// <summary>
/// One animation as it ships in content/animations: how long it runs, how it meets the pose
/// beneath it, the curve of each channel it writes and the events along the way. Times of keys
/// and events are fractions of the clip, 0 to 1.
/// </summary>
public sealed record AnimationClip
{
    public string Id { get; init; } = "";

    /// <summary>Seconds the clip runs.</summary>
    public float Duration { get; init; } = 1f;

    public BlendMode Blend { get; init; } = BlendMode.Replace;

    /// <summary>Seconds of fade at each end; 0 plays at full weight throughout.</summary>
    public float Fade { get; init; }

    /// <summary>Whether the clip stays on its last frame until stopped.</summary>
    public bool Hold { get; init; }

    /// <summary>The special move the clip performs, or None.</summary>
    public MoveKind Move { get; init; }

    public IReadOnlyDictionary<Channel, Key[]> Tracks { get; init; } = new Dictionary<Channel, Key[]>();

    /// <summary>The clip's events, sorted by time.</summary>
    public AnimEvent[] Events { get; init; } = [];

    /// <summary>
    /// How far the clip takes the body down into the ground, in metres: the deepest key of its
    /// bob track, or 0 when it never goes below its own height.
    /// </summary>
    public float SinkMetres =>
        Tracks.TryGetValue(Channel.Bob, out Key[]? keys) && keys.Length > 0
            ? MathF.Max(0f, -MinOf(keys))
            : 0f;

    static float MinOf(Key[] keys)
    {
        float least = keys[0].V;
        foreach (Key k in keys)
        {
            least = MathF.Min(least, k.V);
        }
        return least;
    }

    /// <summary>When the named mechanic fires, as a fraction of the clip, or null when it has none.</summary>
    public float? Moment(string name)
    {
        foreach (AnimEvent e in Events)
        {
            if (e.Kind == EventKind.Mechanic && e.Until is null && string.Equals(e.Name, name, StringComparison.Ordinal))
            {
                return e.T;
            }
        }
        return null;
    }

    /// <summary>The named mechanic window, from its T until its Until, or null when the clip has none.</summary>
    public AnimEvent? Window(string name)
    {
        foreach (AnimEvent e in Events)
        {
            if (e.Kind == EventKind.Mechanic && e.Until is not null && string.Equals(e.Name, name, StringComparison.Ordinal))
            {
                return e;
            }
        }
        return null;
    }
}
