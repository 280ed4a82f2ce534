namespace Belnozo.Core;

/// What the mayor's office has made of a request.  Shared verbatim between a lone player and a server.
public readonly record struct MayorVerdict(MayorOutcome Outcome, string Line, int Paid = 0, int Revision = 0, int Reputation = 0)
{
    /// <summary>
    /// Only the Done outcome counts as success. Every refusal outcome is false.
    /// </summary>
    public bool Done => Outcome == MayorOutcome.Done;
}
