namespace Belnozo.World.Homesteads;

/// the ledger's answer to "may this player do that here?" <see cref="Reason"/> is one line of
/// wording; <see cref="Reasons"/> holds every reason, not just the first.
public sealed record LedgerVerdict(
    bool Ok,
    ClaimKind Kind,
    string Homestead,
    LedgerRefusal Refusal,
    string Reason)
{
    /// every refusing axis's sentence - empty by default
    public IReadOnlyList<string> Reasons { get; init; } = [];
    /// <summary>
    /// Only meaningful on a refusal whose axis measured distance or count.
    /// </summary>
    public int Gap { get; init; }
    public int Needed { get; init; }

    /// which standing homestead said no, and its owner
    public string OtherHomestead { get; init; }
    public string OtherOwner { get; init; }
    /// <summary>
    /// Points on this square and on the other homestead that belong to the refusal.
    /// </summary>
    public System.Numerics.Vector2 OnSquare { get; init; }
    public System.Numerics.Vector2 OnOther { get; init; }
}
