namespace Belnozo.Core;

/// <summary>What stands in a tract and keeps a claim off it.</summary>
public enum ObstacleKind
{
    Grave,
    Machine,
}
