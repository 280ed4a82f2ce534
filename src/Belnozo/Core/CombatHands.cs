namespace Belnozo.Core;

/// <summary>
/// What is in the player's hands, as the combat contract needs to know it.
/// </summary>
public readonly record struct CombatHands(
    bool Free,
    bool Left,
    bool Right,
    bool Gunner = false,
    bool Pole = false,
    bool StoryHolds = false);

/// <summary>
/// The two things aiming means, as one thing: whether the player is aiming,
/// and what is held while doing so.
/// </summary>
public readonly record struct AimState(
    bool Aiming,
    /// <summary>The weapon being aimed.</summary>
    Belnozo.Items.Archetype? Held);
