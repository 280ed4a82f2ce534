using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineWeatherSelfTest
{
    /// <summary>
    /// A following keeper under a tornado sky is told of two funnels: the nearer is drawn where the
    /// word puts it, walks at the tuning's own pace between words, comes down at once on an empty
    /// word, and comes down by itself once no word has come for two seconds.
    /// </summary>
    private static bool FollowsFunnels()
    {
        var (keeper, player) = FollowerOf();
        keeper.HearServer(new WeatherReport(WeatherKind.Tornado, 1f, 1f, 120f, false), instant: true);
        var cell = WeatherCell.At(player.Position);
        var near = new FunnelReport(cell, 60.5f, 20.5f, 64f, 0f, 1f, 3f, 60f, 1f);
        var far = new FunnelReport(cell, 400.5f, -300.5f, 64f, 1f, 1f, 3f, 60f, 1f);
        keeper.HearFunnels(new List<FunnelReport> { far, near }, player.Position);
        Step(keeper, player, 0.1f);
        if (keeper.Funnel is not { } drawn) return Say("    no funnel was drawn for the server's word");
        if (Vector2.Distance(drawn.Ground, new Vector2(near.X, near.Z)) > 0.01f || drawn.GroundY != near.GroundY)
            return Say($"    the funnel was drawn at {drawn.Ground}, the nearer word said ({near.X}, {near.Z})");

        // A second between words: it walks along its heading at the tuning's pace.
        Step(keeper, player, 1f);
        if (keeper.Funnel is not { } walked) return Say("    the funnel came down within a second of its word");
        float pace = WorldScale.ToVoxels(WeatherTuning.Current.TornadoSpeedMetresPerSecond);
        var expected = drawn.Ground + TornadoMotion.Direction(drawn.Heading) * pace;
        if (Vector2.Distance(walked.Ground, expected) > pace * 0.15f + 0.01f)
            return Say($"    a second on the funnel stood at {walked.Ground}, its own pace puts it at {expected}");

        // An empty word takes it down at once.
        keeper.HearFunnels(new List<FunnelReport>(), player.Position);
        Step(keeper, player, 0.1f);
        if (keeper.Funnel != null) return Say("    an empty word left the funnel standing");

        // Silence: it stands through a second and a half, and is gone after two.
        keeper.HearFunnels(new List<FunnelReport> { near }, player.Position);
        Step(keeper, player, 1.5f);
        bool stood = keeper.Funnel != null;
        Step(keeper, player, 1f);
        bool gone = keeper.Funnel == null;
        return stood && gone || Say($"    with no word the funnel stood through 1.5 s {stood}, gone after 2.5 s {gone}");
    }
}
