namespace Belnozo.World.Features;

/// <summary>
/// The three states a village's edits can be in.
/// </summary>
public enum VillageEditState { None, Applied, Suspended }
