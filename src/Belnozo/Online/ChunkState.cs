namespace Belnozo.Online;

/// <summary>How loaded a requested chunk is.</summary>
public enum ChunkState : byte
{
    /// <summary>Being generated, not finished yet.</summary>
    Pending = 0,
    /// <summary>Ready.</summary>
    Complete = 1,
    /// <summary>Will not be available.</summary>
    Bad = 2,
}
