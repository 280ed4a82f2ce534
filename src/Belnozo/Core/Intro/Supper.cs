using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>Where the guide's table has got to - nowhere, ready to be set, or done with - worked out from the <c>shipwrecked</c> quest's progress alone, so that a save needs no supper marker in it.</summary>
public static class Supper
{
    public static string RawId => Larder.RawIdFor("wolf");
    public static string CookedId => Larder.CookedIdFor("wolf");

    /// <summary>The scene as a save left it - done once the quest is finished, due when gathering wood comes next, at the wood or the cooking while those objectives stand - or null where <paramref name="quests"/> never put the guide on <c>shipwrecked</c>.</summary>
    public static SupperRun? Restored(QuestKeeper quests)
    {
        if (quests.Finished("shipwrecked")) return new SupperRun(SupperStage.Done);
        if (!quests.IsOn("shipwrecked")) return null;
        // Setting the clock one second short of DueSeconds (1.6 against 2.6) makes a restored Due
        // scene fire about one second after loading.
        if (quests.Next?.Id is "gather_wood") return new SupperRun(SupperStage.Due) { Clock = DueSeconds - 1f };
        // Once the quest has reached gathering wood, the meat has already been handed over, so the
        // gift is not given a second time.
        if (quests.Objective?.Id is "gather_wood") return new SupperRun(SupperStage.Wood) { Gifted = true };
        if (quests.Objective?.Id is "cook_the_meat") return new SupperRun(SupperStage.Cook) { Gifted = true };
        // Any other objective in shipwrecked leaves nothing to restore for the supper scene.
        return null;
    }

    public const float DueSeconds = 2.6f;
    public const int WoodWanted = 1;
    public const int MeatCount = 2;

    /// <summary>The delay, in seconds, before the door is shut.</summary>
    public const float ShutAfterSeconds = 0.9f;

    /// <summary>The girl's words.</summary>
    public static readonly StoryLine[] Lines =
    [
        new("WREN", "YOU MUST BE STARVING. HERE - TAKE THIS WOLF MEAT, FROM THE PACK THAT CAME FOR YOU ON THE BEACH.", "THANK YOU, WREN."),
        new("WREN", "NOT RAW, THOUGH - IT'LL MAKE YOU SICK. GRAB SOME WOOD FROM THE PILE BY THE WINDMILL, THEN COME INSIDE AND COOK IT IN OUR OVEN.", "I WILL."),
        new("WREN", "COOK ALL OF IT, AND KEEP WHAT YOU DON'T EAT - THAT WAY YOU'LL HAVE FOOD FOR YOUR NEXT TRAVELS!", "[ NOD ]"),
    ];
}
