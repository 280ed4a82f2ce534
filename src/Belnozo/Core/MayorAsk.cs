namespace Belnozo.Core;

/// <summary>What the settlement desk is asking the mayor to confirm: nothing, a removal, or clearing the roads.</summary>
public enum MayorAsk
{
    None,
    Remove,
    ClearRoads,
}
