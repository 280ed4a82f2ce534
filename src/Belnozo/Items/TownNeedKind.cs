namespace Belnozo.Items;

/// <summary>What a town need asks for. Sent as a byte.</summary>
public enum TownNeedKind : byte
{
    Cull,
    Contribute,
    ClearPoi,
    Deliver,
}
