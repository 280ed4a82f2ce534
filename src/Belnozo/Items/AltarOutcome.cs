namespace Belnozo.Items;

/// <summary>What an offering at an altar came to. Sent as a byte, so new outcomes go at the end.</summary>
public enum AltarOutcome : byte
{
    Raised,
    NoRelic,
    NotKnown,
    AtMax,
    NoAltar,
    Dead,
}
