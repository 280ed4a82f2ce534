using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>
/// BACK ON YOUR FEET: Wren's words on the journey - the far lands, the linen, the morning call and
/// the jacket in the wagon - the jacket she knits the captain, and the journey's stage read back
/// from a save.
/// </summary>
public static class Journey
{
    public const string JacketId = "linen_jacket";
    public const string BloodiedJacketId = "linen_jacket_bloodied";

    /// <summary>Her talk of the far lands: her doubt first, then the jacket, then what it takes.</summary>
    public static readonly StoryLine[] FarLandsLines =
    {
        new("WREN",
            "WHERE WERE YOU SAILING IN A STORM LIKE THAT? I'VE NEVER MET ANYONE WHO WENT THAT FAR OUT.",
            "I'M TRYING TO GET TO THE FAR LANDS, BUT MY BOAT WAS DESTROYED."),
        new("WREN",
            "THE FAR LANDS? THEN YOU'LL NEED A JACKET - THE WIND OUT THERE CUTS TO THE BONE. I COULD KNIT YOU ONE.",
            "I'D BE GRATEFUL."),
        new("WREN",
            "BRING ME FORTY FLAX FROM THE FIELD, AND STRETCH IT INTO LINEN AT THE WINDMILL. THEN I'LL GET KNITTING.",
            "[ NOD ]"),
    };

    /// <summary>The linen brought home: the town tomorrow, and the big bed tonight.</summary>
    public static readonly StoryLine[] LinenLines =
    {
        new("WREN", "YOU'RE BACK! IS THAT THE LINEN?", "HERE'S YOUR LINEN - FORTY OF IT, AS YOU ASKED."),
        new("WREN",
            "I'LL KNIT THROUGH THE NIGHT. FATHER TAKES THE WAGON TO TOWN TOMORROW - RIDE WITH US. "
          + "SLEEP IN THE BIG BED UPSTAIRS TONIGHT.",
            "THANK YOU, WREN."),
    };

    /// <summary>The jacket handed over in the wagon.</summary>
    public static readonly StoryLine[] JacketLines =
    {
        new("WREN", "I FINISHED IT JUST BEFORE DAWN. HERE - YOUR JACKET.", "IT'S PERFECT."),
        new("WREN", "IT'LL KEEP THE WIND OFF YOU, ALL THE WAY TO THE FAR LANDS.", "[ PUT IT ON ]"),
    };

    /// <summary>Her call up the stairs in the morning.</summary>
    public static readonly StoryLine[] WrenCalls =
    {
        new("WREN", "UP YOU GET, SLEEPY HEAD! THE WAGON'S WAITING IN THE YARD."),
    };

    /// <summary>What she says while the captain is on the errand.</summary>
    public static readonly string[] WrenOnTheErrand =
    {
        "FORTY FLAX FROM THE FIELD, THEN THE WINDMILL STRETCHES IT INTO LINEN.",
        "THE WINDMILL IS JUST PAST THE FIELD - YOU CAN'T MISS IT.",
    };

    /// <summary>Wren's jacket, clean or with her blood on it.</summary>
    public static bool IsTheJacket(ItemDefinition item) => item.Id is JacketId or BloodiedJacketId;

    /// <summary>The captain wears the jacket or carries it.</summary>
    public static bool HasTheJacket(Player player) =>
        player.Equipment.Get(EquipSlot.Chest) is { } worn && IsTheJacket(worn)
        || player.Inventory.Items.Any(IsTheJacket);

    /// <summary>
    /// Hand the captain the jacket, by one rule: one who wears it is left as they are; one who
    /// carries it has that one put on; one with none is given it. Whatever else was on the chest
    /// goes into the bag. Returns what was done, or null without a jacket to hand.
    /// </summary>
    public static string? HandTheJacket(Player player, ItemDefinition? jacket)
    {
        if (jacket is null) return null;
        if (player.Equipment.Get(EquipSlot.Chest) is { } worn && IsTheJacket(worn)) return "already worn";
        if (player.Inventory.Items.FirstOrDefault(IsTheJacket) is { } carried)
        {
            player.Inventory.Remove(carried);
            PutOn(player, carried);
            return "the captain's own put on";
        }
        PutOn(player, jacket.Clone());
        return "given";
    }

    /// <summary>
    /// Her blood on the jacket the captain wears: the clean one is swapped for the stained one,
    /// once. Returns the stained jacket put on, or null when there was no clean one worn.
    /// </summary>
    public static ItemDefinition? StainTheWornJacket(Player player)
    {
        if (player.Equipment.Get(EquipSlot.Chest) is not { Id: JacketId } clean) return null;
        if (JacketBlood.Stained(clean) is not { } bloodied) return null;
        player.Equipment.Equip(bloodied);
        return bloodied;
    }

    /// <summary>
    /// The journey read back from the quests: none before the first quest is handed in; her
    /// question mark once it is; the errand through the linen; the bed; the morning before the
    /// wagon; the fight on the road; and the road's aftermath until the ambush is reported.
    /// </summary>
    public static JourneyRun? Restored(QuestKeeper quests)
    {
        if (!quests.Finished(Quests.ShipwreckedId)) return null;
        if (quests.Finished(Quests.BackOnYourFeetId))
        {
            return quests.IsOn(Quests.ItWasAnAmbushId) || quests.Finished(Quests.ItWasAnAmbushId)
                ? null
                : new JourneyRun(JourneyStage.Done);
        }
        if (!quests.IsOn(Quests.BackOnYourFeetId)) return new JourneyRun(JourneyStage.Start);
        return (quests.Objective ?? quests.Next)?.Id switch
        {
            Quests.HarvestFlaxId or Quests.MillTheFlaxId or Quests.BringTheLinenId => new JourneyRun(JourneyStage.Errand),
            Quests.SleepId => new JourneyRun(JourneyStage.Sleep),
            Quests.BoardTheWagonId => new JourneyRun(JourneyStage.Board),
            Quests.SurviveTheAmbushId => new JourneyRun(JourneyStage.Fight),
            _ => null,
        };
    }

    /// <summary>
    /// A save taken on the road, with the wagon boarded and the car not yet stopped at its place:
    /// it comes back as the road again, from the yard.
    /// </summary>
    public static bool RestoredOnTheRoad(QuestKeeper quests, bool ambushPlaced) =>
        !ambushPlaced
        && quests.IsOn(Quests.BackOnYourFeetId)
        && (quests.Objective ?? quests.Next)?.Id == Quests.SurviveTheAmbushId;

    /// <summary>Wear <paramref name="jacket"/> on the chest; what was there goes into the bag, or down at the feet when it will not go.</summary>
    private static void PutOn(Player player, ItemDefinition jacket)
    {
        if (player.Equipment.Equip(jacket) is { } displaced) player.GiveOrDrop(displaced);
    }
}
