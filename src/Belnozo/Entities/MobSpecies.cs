namespace Belnozo.Entities;

/// <summary>
/// The ten built-in kinds, in the order of <see cref="MobKind.All"/>, and Designed for a creature
/// built in the forge. The number is sent over the wire and used as an index: add at the end.
/// </summary>
public enum MobSpecies
{
    Slime,
    Wolf,
    Skeleton,
    Brute,
    Sheep,
    Boar,
    Stag,
    Scorpion,
    Vulture,
    Yeti,
    Designed,
}
