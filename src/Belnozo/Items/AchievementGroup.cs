namespace Belnozo.Items;

/// <summary>
/// The journal's achievement groups, in the order the book shows them.
/// </summary>
public enum AchievementGroup
{
    Weapons,
    Crafting,
    Metalwork,
    Wielding,
    Wearing,
    Dungeons,
    Machines,
    Fishing,
    Milestones,
    Town,
}
