// Left out of the build: the jobs below (WlLine, WlDeletableFixture, WlBrush, WlLauncherSpans, WlGround, Many,
// WorldRings.State) stand nowhere; WallsWorld runs CheckRemadeGround (HomesteadSelfTest.RemadeGroundKeepOuts.cs), the same check on the real engine.
using System;
using System.Collections.Generic;
using Belnozo.World;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// The body WallsWorld's check once ran: the wall, the brush and the ground jobs, one after another.
    private static bool WallsWorldJobs()
    {
        var jobs = new List<Func<bool>>();
        jobs.AddRange(WlLine());
        jobs.AddRange(WlDeletableFixture());
        jobs.AddRange(WlBrush());
        jobs.AddRange(WlLauncherSpans());
        // The ground jobs are added only when world rings are off.
        if (WorldRings.State == WorldRingsState.Off)
            jobs.AddRange(WlGround());
        return Many(jobs);
    }
}
