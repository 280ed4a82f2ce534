namespace Belnozo.Entities;

/// <summary>What a <see cref="BlowEntry"/> records: nothing, a blow, a smash, or a draw from a sheath slot.
/// Sent as a byte.</summary>
public enum EntryKind : byte
{
    None,
    Blow,
    Smash,
    Slot,
}
