namespace Belnozo.Online;

/// <summary>The held movement and action keys, carried over the network.</summary>
[Flags]
public enum InputFlags : ushort
{
    None = 0,
    /// <summary>
    /// Each key owns one bit of a ushort. Bit 9 is the highest in use, leaving six free bits for
    /// new keys.
    /// </summary>
    Jump = 1 << 0,
    Sprint = 1 << 1,
    Descend = 1 << 2,
    Face = 1 << 3,
    Attack = 1 << 4,
    Aim = 1 << 5,
    Guard = 1 << 6,
    Ahead = 1 << 7,
    Astern = 1 << 8,
    FreeLook = 1 << 9,
}
