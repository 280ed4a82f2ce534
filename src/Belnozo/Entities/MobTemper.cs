namespace Belnozo.Entities;

/// <summary>How a creature greets a stranger once seen: it fights, it keeps to itself, or it bolts.</summary>
public enum MobTemper
{
    Aggressive,
    Peaceful,
    Skittish,
}
