namespace Belnozo.Core;

/// <summary>The tabs of the player's own screens.</summary>
public enum PlayerTab
{
    Inventory,
    Map,
    Levels,
    Jobs,
    Skills,
    Journal,
    Social,
}
