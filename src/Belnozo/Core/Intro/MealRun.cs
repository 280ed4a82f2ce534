using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core.Intro;

public enum MealStage
{
    Ready,

    Due,

    Pig,

    Broke,

    Starve,

    CaughtUp,

    Eat,

    Eaten,

    Upheld,

    Bag,

    Done,

    // A lesson held back waits at Due.
    Waiting = Due,
}

public sealed class MealRun : StoryRun
{
    public MealRun(MealStage stage) => Stage = stage;
    public MealStage Stage { get; private set; }

    public float Landed { get; set; }

    public MoveLesson? Card { get; set; }

    /// <summary>
    /// Landed and the card are cleared along with the stage, so nothing from the previous stage
    /// carries over.
    /// </summary>
    public void Enter(MealStage stage)
    {
        Stage = stage;
        Landed = 0.0f;
        Card = null;
        Restart();
    }
}

/// <summary>The eat-something beat's own numbers and rules.</summary>
public static class MealLesson
{
    public const float DueSeconds = 3.2f;

    public const float LatestSeconds = 20.0f;

    public const float LandedSeconds = 0.55f;

    /// <summary>Edible - food that isn't raw.</summary>
    public static bool Edible(ItemDefinition? item) => item?.Food is { Raw: false };

    /// <summary>The food step's instruction: eat what's in hand, take it in hand from the hotbar, or put some on the hotbar first.</summary>
    public static MoveLesson EatCardFor(int barCell, bool inHand)
    {
        if (inHand)
        {
            return new MoveLesson("EAT", LessonButton.Left, "IT HEALS YOU AS YOU CHEW", "CLICK LEFT MOUSE TO EAT");
        }

        // A negative cell means no food on the hotbar at all, so the lesson points to the bag
        // instead.
        if (barCell < 0)
        {
            return new MoveLesson("EAT", LessonButton.Keys,
                "PUT SOME FOOD ON YOUR HOTBAR TO EAT IT", "TAB OPENS YOUR BAG", ["TAB"]);
        }

        // Cells are zero-based but the keys are labelled from 1, so cell 0 reads "PRESS 1".
        string cell = (barCell + 1).ToString();
        return new MoveLesson("EAT", LessonButton.Left,
            "TAKE THE FOOD IN HAND, THEN TAKE A BITE", "PRESS " + cell + " - THEN CLICK LEFT MOUSE", [cell]);
    }

    /// <summary>The hotbar cell of the food to eat - the wielded item first - or -1 when there is none.</summary>
    public static int FoodOnTheBar(Player player)
    {
        if (Edible(player.Wielded))
        {
            // The wielded item may not sit on the hotbar. Then IndexOf gives -1 and the scan below
            // takes over.
            int inHand = player.Hotbar.IndexOf(player.Wielded!);
            if (inHand >= 0)
            {
                return inHand;
            }
        }

        // Only the first six hotbar cells are searched.
        for (int n = 0; n < 6; n++)
        {
            if (Edible(player.Hotbar[n]))
            {
                return n;
            }
        }
        return -1;
    }

    public static readonly MoveLesson Pack = new("FOOD", LessonButton.Left,
        "KEEP SOMETHING TO EAT ON YOUR HOTBAR",
        "DRAG THE FOOD DOWN ONTO AN EMPTY SQUARE");

    /// <summary>The run a resumed save was shaped for, read off the quests - null when the beat isn't on.</summary>
    public static MealRun? Restored(QuestKeeper quests)
    {
        if (!quests.IsOn("shipwrecked"))
        {
            return null;
        }
        // When eating is the next quest, the run resumes as Due with its clock already at 1.7 s
        // rather than from zero.
        if ("eat_something".Equals(quests.Next?.Id))
        {
            return new MealRun(MealStage.Due) { Clock = 1.7f };
        }
        // Any other shipwrecked state yields no run.
        return "eat_something".Equals(quests.Objective?.Id) ? new MealRun(MealStage.Eat) : null;
    }
}
