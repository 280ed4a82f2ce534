namespace Belnozo.Online;

/// <summary>
/// These are bit flags, so NoMerge and NoFollow may be set together (value 3).
/// </summary>
[Flags]
public enum ItemFlags : byte { None = 0, NoMerge = 1, NoFollow = 2 }

/// <summary>What the host did with an item-management request.</summary>
public enum ItemOutcome : byte { Done = 0, Refused = 1, Stale = 2, TooFast = 3, NotNow = 4 }

/// <summary>
/// Values start at one, so zero is not a valid kind on the wire.
/// </summary>
public enum ItemKind : byte
{
    Move = 1, Equip = 2, Unequip = 3,
    Drop = 4, DropCoins = 5, Eat = 6, Sort = 7,
    Split = 8, Combine = 9, Separate = 10,
}
