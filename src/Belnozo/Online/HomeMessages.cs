namespace Belnozo.Online;

/// <summary>
/// Mine is the full overview. Upsert and Remove change one holding at a time.
/// </summary>
public enum HomeViewKind : byte
{
    /// <summary>Your own overview.</summary>
    Mine = 0,
    /// <summary>One holding changed.</summary>
    Upsert = 1,
    /// <summary>One holding, gone.</summary>
    Remove = 2,
}

/// <summary>
/// Values start at one and are sent as bytes.
/// </summary>
public enum HomeAsk : byte { Buy = 1, Sell = 2, Furnish = 3, Respawn = 4, Rename = 5 }
