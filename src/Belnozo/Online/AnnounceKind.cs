namespace Belnozo.Online;

/// <summary>How a place's announcement is shown: as the place cleared, or as a floating title.
/// Sent as a byte.</summary>
public enum AnnounceKind : byte
{
    Cleared = 0,
    Float = 1,
}
