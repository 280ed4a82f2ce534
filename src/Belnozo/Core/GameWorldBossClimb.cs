/*
 * Decides whether a world boss run's fight may be skipped.
 */
using Belnozo.Core.WorldBoss;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// Needs arrival, an intro, waking or swarm stage, and online, the gamemaker.
    /// </summary>
    private bool WorldBossSkippable(WorldBossRun run) =>
        run.Arrived && run.Fight.Stage is FightStage.Intro or FightStage.Waking or FightStage.Swarm
        && (!run.Online || OnlineGamemaker);
}
