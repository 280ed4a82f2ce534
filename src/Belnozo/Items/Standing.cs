namespace Belnozo.Items;

/// <summary>
/// A player's band of reputation in a village, lowest first. Stranger, Friendly and Trusted are
/// the same bands under their older names.
/// </summary>
public enum Standing
{
    NotKnown,
    WellKnown,
    Popular,
    Revered,
    Stranger = NotKnown,
    Friendly = WellKnown,
    Trusted = Popular,
}
