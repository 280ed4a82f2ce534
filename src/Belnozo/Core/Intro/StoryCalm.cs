using Belnozo.Entities;

namespace Belnozo.Core.Intro;

/// <summary>
/// The conditions under which the story holds the farm and the landing quiet
/// while the shipwreck tutorial runs.
/// </summary>
public static class StoryCalm
{
    /// <summary>The step of the shipwreck quest from which the farm is held,
    /// the one that gathers wood.</summary>
    public static readonly int FarmFromStep =
        ((IReadOnlyList<QuestObjective>)Quests.Shipwrecked.Objectives)
            .ToList().FindIndex(o => o.Id == "gather_wood");

    /// <summary>Whether the quiet owns the farm corner right now - the tutorial
    /// from the wood gathering on, and the time between the landing and getting
    /// back on your feet while the wagon has not driven off.</summary>
    public static bool FarmTutorial(QuestKeeper quests, bool wagonDrivenOff) =>
        (quests.IsOn("shipwrecked") && quests.Step >= FarmFromStep) ||
        (quests.Finished("shipwrecked") &&
         !quests.Finished("back_on_your_feet") && !wagonDrivenOff);

    /// <summary>Whether the farm holds a place this far from it, flat.</summary>
    public static bool FarmHolds(QuestKeeper quests, bool wagonDrivenOff, float flatMetresFromTheFarm) =>
        FarmTutorial(quests, wagonDrivenOff) && flatMetresFromTheFarm <= FarmMetres;

    /// <summary>How near the farm, flat, the tutorial holds.</summary>
    public const float FarmMetres = 110f;

    /// <summary>
    /// Radius of the held landing, in metres.
    /// </summary>
    public const float LandingMetres = 40f;

    public const float LandingSlackMetres = 12f;

    public const float LandingFromRestMetres = 92f;

    public const float SweepMetres = 100f;

    /// <summary>Whether the landing holds: the chest is there, the shipwreck quest
    /// is on and following Wren is not the objective yet.</summary>
    public static bool LandingHolds(QuestKeeper quests, bool chest)
    {
        // Both the chest and the quest must hold; once following Wren becomes the objective the
        // landing is let go even though the quest is still on.
        return chest && quests.IsOn("shipwrecked")
            && quests.Objective?.Id != "follow_wren";
    }

    /// <summary>A hostile mob that is neither an ally nor kept.</summary>
    public static bool Hunts(Mob mob) =>
        mob.Kind.Temper == MobTemper.Aggressive && !mob.Ally && !mob.Kept;
}
