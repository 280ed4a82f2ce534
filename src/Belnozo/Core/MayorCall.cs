namespace Belnozo.Core;

/// <summary>
/// What a mayor asks of the host. The values are those of <see cref="Online.MayorAskKind"/>, so
/// one is cast to the other both ways on the wire.
/// </summary>
public enum MayorCall : byte
{
    View = 1,
    Judge = 2,
    Commit = 3,
    BuyTier = 4,
    Collect = 5,
}
