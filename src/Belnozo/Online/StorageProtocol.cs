/*
 * Storage codes: vault and chest ask kinds, the target kind, which lodging it stands in, and
 * request outcomes.
 */
namespace Belnozo.Online;

public enum StAskKind : byte
{
    None = 0,
    OpenVault = 1,
    BuyRow = 2,
    Deposit = 3,
    Withdraw = 4,
    Collect = 5,
    BuyChest = 6,
    OpenChest = 7,
    ChestDeposit = 8,
    ChestWithdraw = 9,
    Label = 10,
    Icon = 11,
}

/// <summary>
/// Implicit values: Vault 0, Chest 1, Waiting 2; StWhere likewise gives House 0, Homestead 1.
/// </summary>
public enum StTarget : byte { Vault, Chest, Waiting }

/// <summary>Which lodging a target stands in.</summary>
public enum StWhere : byte { House, Homestead }

public enum StOutcome : byte
{
    Done = 0,
    Refused = 1,
    NotNow = 2,
    TooFast = 3,
    Stale = 4,
    TooFar = 5,
}
