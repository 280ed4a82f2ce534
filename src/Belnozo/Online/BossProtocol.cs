namespace Belnozo.Online;

/// <summary>The verdict on one permission request. Decided on the host.</summary>
public enum BossVerdict : byte
{
    /// <summary>
    /// Zero is the only success value, so a check against zero tells acceptance from every refusal.
    /// Appending new verdicts keeps the existing bytes stable.
    /// </summary>
    Accepted = 0,
    NoTicket,
    WrongTicket,
    OutOfOrder,
    TooFast,
    Repeated,
    NotInTheFight,
    Paid,
}

/// <summary>What a report is about.</summary>
public enum BossReportKind : byte
{
    /// <summary>
    /// Values start at one, so a zeroed byte is never a valid report kind.
    /// </summary>
    IsleReached = 1,
    Won = 2,
    Left = 3,
    Declined = 4,
}
