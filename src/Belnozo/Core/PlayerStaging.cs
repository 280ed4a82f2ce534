using System;

namespace Belnozo.Core;

/// <summary>
/// Small expression-bodied helpers on Player so staging a check's player is one line
/// read in order.
/// </summary>
internal static class PlayerStaging
{
    /// Stages a Player, then returns it. Reads in order, and the variable's name tells
    /// the reader what was staged at a glance.
    public static Player With(this Player player, Action<Player> stage) { stage(player); return player; }
}
