namespace Belnozo.World.Rivers;

/// <summary>
/// Untouched is zero, the default for a depression.
/// </summary>
public enum DepressionKind { Untouched, Lake, Breach, Lagoon, Pond }

/// <summary>
/// Ocean is zero, the default sea.
/// </summary>
public enum SeaKind { Ocean, Lagoon, Pond, Inland }

/// <summary>Why a lake bed would not be dug.</summary>
public enum LakeBedRefusal : byte
{
    /// <summary>Past the carrier's calibration range.</summary>
    Beyond,
    /// <summary>Under the lake's own water.</summary>
    UnderItsLake,
    /// <summary>Deeper than the ground it is dug into.</summary>
    OverLowerGround,
    /// <summary>Through a village's place or keep-out.</summary>
    ThroughAVillage,
}
