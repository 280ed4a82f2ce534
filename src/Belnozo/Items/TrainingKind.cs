namespace Belnozo.Items;

/// <summary>What a lesson teaches, read off its id (<see cref="TrainingOffer.Kind"/>).</summary>
public enum TrainingKind
{
    Forge,
    Gear,
    Plan,
}
