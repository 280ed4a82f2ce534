namespace Belnozo.Core;

using System;
using Belnozo.Animation;
using Belnozo.Items;

public static class BenchArm
{
    /// <summary>Which tool: the saw for a carpenter, the hammer for every other trade.</summary>
    public static string ReadyClip(JobTrade trade) =>
        trade == JobTrade.Carpenter ? "saw-ready" : "hammer-ready";

    public static string StrikeClip(JobTrade trade) =>
        trade == JobTrade.Carpenter ? "saw" : "hammer";

    /// <summary>The workbench opens and the craftsman raises the tool.</summary>
    public static void Ready(AnimationClock clock, JobTrade trade) => Ready(clock, ReadyClip(trade));

    public static void Ready(AnimationClock clock, string clip)
    {
        // A clip missing from the library leaves the clock as it was.
        var idle = AnimationLibrary.TryGet(clip);
        if (idle is not null) clock.Start(idle);
    }

    /// <summary>One blow. Taps arriving before the current swing has landed are refused,
    /// never blended into it.</summary>
    public static bool Strike(AnimationClock clock, JobTrade trade) => Strike(clock, StrikeClip(trade));

    public static bool Strike(AnimationClock clock, string id)
    {
        var stroke = AnimationLibrary.TryGet(id);
        if (stroke is null) return false;
        // Only a repeat of the same clip is gated; a different clip, such as the ready pose, is
        // replaced at once.
        if (clock.Is(id) && clock.Progress < Landing(stroke)) return false;
        // Past the landing point a new tap restarts the clip from the beginning.
        clock.Start(stroke);
        return true;
    }

    /// <summary>When the blow lands: the latest strike mark in the clip, or half way through
    /// a clip that has none.</summary>
    public static float Landing(AnimationClip stroke)
    {
        // Starting at -1 marks "no strike event"; a mark at exactly 0 still counts as a landing.
        float at = -1f;
        foreach (var mark in stroke.Events) if (mark.Kind == EventKind.Mechanic && mark.Name == "strike") at = MathF.Max(at, mark.T);
        return at >= 0 ? at : 0.5f;
    }

    /// <summary>Hands down: the clock stops.</summary>
    public static void Rest(AnimationClock clock) => clock.Stop();
}
