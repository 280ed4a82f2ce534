namespace Belnozo.Core;

/// <summary>The player's part in a world boss fight: none, its captain, or an ally.</summary>
public enum WorldBossRole
{
    None,
    Captain,
    Ally,
}
