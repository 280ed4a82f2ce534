using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class SettlementForgeScreen : IForgeTab
{
        // ---- Facets --------------------------------------------------------------------

    private sealed partial record Facet;

    /// <summary>
    /// One entry of the undo stack: a copy of the layout together with its name and id,
    /// the piece held when the step was taken, the optional cliff and wall coordinates
    /// the step concerns, and a short description of what the step did.
    /// </summary>
    private sealed record UndoStep(
        SettlementLayout Layout, string Name, string Id,
        (string, int)? Held, (int, int)? CliffFrom, (int, int)? WallFrom, string What);
}
