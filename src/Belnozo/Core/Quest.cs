/*
 * Holds the game's quest catalogue as static data. Each Quest is an ordered list of objectives,
 * All gives the story quests in canonical order, and Side holds the side quests. Find resolves an
 * id against both lists for QuestKeeper, and the other helpers answer questions about story order
 * and recommended levels.
 */
namespace Belnozo.Core;

/// <summary>
/// QuestKeeper's Step is an index into Objectives, so inserting or reordering entries changes what
/// saved step numbers point at, which StepOfRevision maps for Shipwrecked. Xp defaults to BaseXp
/// and StartsAt to an empty string.
/// </summary>
public sealed record Quest(string Id, string Title, IReadOnlyList<QuestObjective> Objectives, int Xp = Quests.BaseXp, string StartsAt = "")
{
    /// <summary>
    /// Recommended player level; 0, the default, means no recommendation, and UnderLevelled then
    /// never reports under-levelled.
    /// </summary>
    public int Level { get; init; }

    /// <summary>
    /// Set to true only for quests listed in Side, here Payback.
    /// </summary>
    public bool Side { get; init; }
}

public static class Quests
{
    public const string ShipwreckedId = "shipwrecked";
    public const string LootTheChestId = "loot_the_chest";
    public const string KillThePackId = "kill_the_pack";
    public const string DefeatTheSkeletonId = "defeat_the_skeleton";
    public const string EatSomethingId = "eat_something";
    public const string PairTheShieldId = "pair_the_shield";
    public const string FollowWrenId = "follow_wren";
    public const string GatherWoodId = "gather_wood";
    public const string CookTheMeatId = "cook_the_meat";

    public const int LinenWanted = 120;
    public const int FeltWanted = 50;
    public const int BaseXp = 75;
    /// <summary>
    /// Count for the wolf-pack objective, so completing it takes three Advance calls.
    /// </summary>
    public const int PackSize = 3;

    public const string BackOnYourFeetId = "back_on_your_feet";
    public const string HarvestFlaxId = "harvest_flax";
    public const string MillTheFlaxId = "mill_the_flax";
    public const string BringTheLinenId = "bring_wren_the_linen";
    public const string SleepId = "sleep_in_the_big_bed";
    public const string BoardTheWagonId = "board_the_wagon";
    public const string SurviveTheAmbushId = "survive_the_ambush";
    public const string ItWasAnAmbushId = "it_was_an_ambush";
    public const string ReportTheIncidentId = "report_the_incident";
    public const string AFullSetOfGearId = "a_full_set_of_gear";
    public const string SeeTheArmorerId = "see_the_armorer";
    public const string VisitTheOldMillId = "visit_the_old_mill";
    public const string HarvestTheOldMillsFlaxId = "harvest_the_old_mills_flax";
    public const string GatherClothId = "gather_linen_and_wool";
    public const string BringTheClothId = "bring_the_armorer_the_cloth";
    public const string BanditRaidId = "bandit_raid";
    public const string SurviveTheRaidId = "survive_the_raid";
    public const string LeatherAndStoneId = "leather_and_stone";
    public const string WearLeatherId = "learn_to_wear_leather";
    public const string FindAWeaponsmithId = "find_a_weaponsmith";
    public const string WieldStoneId = "learn_to_wield_stone";
    public const string FlyHomeId = "fly_back_to_the_mayor";
    public const string TellTheMayorId = "tell_the_mayor";
    public const string PaybackId = "payback";
    public const string ClearTheCampId = "clear_the_bandit_camp";
    public const string DefeatTheGunslingerId = "defeat_the_gunslinger";

    /// <summary>
    /// Story quests are searched before side quests; an id in neither list yields null, which
    /// QuestKeeper's Unpaid and RestoreFrom filter out.
    /// </summary>
    public static Quest Find(string id)
        => All.FirstOrDefault(q => q.Id == id) ?? Side.FirstOrDefault(q => q.Id == id);

    public const int FlaxWanted = 40;

    /// <summary>
    /// CaptureTo writes this beside an active quest, and RestoreFrom passes the recorded value, or
    /// 1 when none was written, to StepOfRevision.
    /// </summary>
    public const int Revision = 2;

    /// <summary>
    /// Index of PairTheShieldId in Shipwrecked's objectives: loot, pack, skeleton, eat, then the
    /// shield.
    /// </summary>
    public const int ShieldLessonIndex = 4;

    /// <summary>
    /// Only Shipwrecked under a revision below Revision is remapped: a step at or past
    /// ShieldLessonIndex moves up by one, so with revision 1 step 4 becomes 5 (FollowWrenId) while
    /// step 3 stays 3; any other quest or revision passes through unchanged.
    /// </summary>
    public static int StepOfRevision(string questId, int step, int revision)
        => revision < Revision && questId == ShipwreckedId && step >= ShieldLessonIndex ? step + 1 : step;

    public static readonly Quest Shipwrecked = new(
        ShipwreckedId, "SHIPWRECKED",
        [
            new(LootTheChestId, "LOOT YOUR CHEST FROM THE WRECK"),
            new(KillThePackId, "KILL THE WOLF PACK", Count: PackSize),
            new(DefeatTheSkeletonId, "DEFEAT THE SKELETON"),
            new(EatSomethingId, "EAT SOME FOOD"),
            new(PairTheShieldId, "COMBINE YOUR SHIELD WITH YOUR SWORD"),
            new(FollowWrenId, "FOLLOW WREN TO HER FARM"),
            new(GatherWoodId, "GATHER WOOD FROM THE PILE BY THE WINDMILL"),
            new(CookTheMeatId, "COOK THE WOLF MEAT IN THE OVEN"),
        ],
        StartsAt: "ON THE BEACH WHERE YOUR BOAT CAME ASHORE");

    public static readonly Quest BackOnYourFeet = new(
        BackOnYourFeetId, "BACK ON YOUR FEET",
        [
            new(HarvestFlaxId, "HARVEST FLAX FOR WREN", Count: FlaxWanted),
            new(MillTheFlaxId, "STRETCH THE FLAX INTO LINEN AT THE WINDMILL", Count: FlaxWanted),
            new(BringTheLinenId, "BRING WREN THE LINEN"),
            new(SleepId, "SLEEP IN THE BIG BED UPSTAIRS"),
            new(BoardTheWagonId, "GET IN THE WAGON"),
            new(SurviveTheAmbushId, "SURVIVE THE AMBUSH"),
        ],
        StartsAt: "WREN, AT HER FARM - LOOK FOR THE QUESTION MARK OVER HER");

    public static readonly Quest ItWasAnAmbush = new(
        ItWasAnAmbushId, "IT WAS AN AMBUSH!",
        [new(ReportTheIncidentId, "REPORT THE INCIDENT IN TOWN")],
        StartsAt: "THE WAGON AT THE WRECK ON THE ROAD - LOOK FOR THE QUESTION MARK OVER IT");

    public static readonly Quest AFullSetOfGear = new(
        AFullSetOfGearId, "A FULL SET OF GEAR",
        [
            new(SeeTheArmorerId, "TALK TO THE ARMORER IN TOWN"),
            new(VisitTheOldMillId, "VISIT THE OLD MILL"),
            new(HarvestTheOldMillsFlaxId, "HARVEST 120 FLAX AT THE OLD MILL", Count: LinenWanted),
            new(GatherClothId, "STRETCH THE FLAX AND COLLECT THE FELT"),
            new(BringTheClothId, "BRING THE LINEN AND FELT TO THE ARMORER"),
        ],
        StartsAt: "THE MAYOR, BACK AT THE WRECK ON THE ROAD");

    public static readonly Quest BanditRaid = new(
        BanditRaidId, "RELENTLESS",
        [new(SurviveTheRaidId, "SURVIVE THE RAID")],
        StartsAt: "THE MAYOR, IN TOWN - ASK HIM ABOUT THE FAR LANDS");

    public static readonly Quest LeatherAndStone = new(
        LeatherAndStoneId, "LEATHER AND STONE",
        [
            new(WearLeatherId, "LEARN TO WEAR LEATHER FROM THE ARMORER"),
            new(FindAWeaponsmithId, "FIND A WEAPONSMITH IN ANOTHER TOWN"),
            new(WieldStoneId, "LEARN TO WIELD STONE FROM THE WEAPONSMITH"),
            new(FlyHomeId, "TAKE A BALLOON BACK TO THE MAYOR'S TOWN"),
            new(TellTheMayorId, "TELL THE MAYOR WHAT YOU'VE LEARNT"),
        ],
        StartsAt: "THE MAYOR, IN TOWN - LOOK FOR THE QUESTION MARK");

    /// <summary>
    /// Declared after the quest fields it lists because static initializers run in textual order,
    /// and above them it would capture nulls; Side follows Payback for the same reason. This order
    /// is the story order used by NextInTheStory and AllBeforeFinished.
    /// </summary>
    public static IReadOnlyList<Quest> All { get; } = [
        Shipwrecked, BackOnYourFeet, ItWasAnAmbush,
        AFullSetOfGear, BanditRaid, LeatherAndStone
    ];

    /// <summary>
    /// The only quest with a recommended level, so it is the only one StartsTag can warn about.
    /// </summary>
    public static readonly Quest Payback = new(
        PaybackId, "PAYBACK",
        [
            new(ClearTheCampId, "CLEAR OUT THE BANDIT CAMP"),
            new(DefeatTheGunslingerId, "DEFEAT THE GUNSLINGER"),
        ],
        Xp: 75,
        StartsAt: "THE GUARDS OUTSIDE THE TOWN HALL - LOOK FOR THE QUESTION MARK")
    { Level = 10, Side = true };

    public static IReadOnlyList<Quest> Side { get; } = [Payback];

    /// <summary>The quest to point a new arrival at: the story's first one this save
    /// has not finished; null once the story is done.</summary>
    public static Quest NextInTheStory(QuestKeeper keeper)
        => All.FirstOrDefault(q => !keeper.Finished(q.Id));

    /// <summary>Whether this save's story is caught up to the quest given: nothing
    /// before it in canonical order is still open. True for the quest given itself.</summary>
    public static bool AllBeforeFinished(QuestKeeper keeper, string questId)
    {
        // Walks the story in order. Reaching questId first means everything before it is finished.
        // With only Shipwrecked finished, asking about ItWasAnAmbush returns false at
        // BackOnYourFeet.
        foreach (var q in All)
        {
            if (q.Id == questId) return true;
            if (!keeper.Finished(q.Id)) return false;
        }
        // Reached only when questId is not a story quest, so side quests such as Payback always
        // give false.
        return false;
    }

    /// <summary>Whether <paramref name="level"/> is below what the quest recommends.
    /// False for a null <paramref name="quest"/> or one without a recommended level.</summary>
    public static bool UnderLevelled(Quest quest, int level)
        => quest is { } q && q.Level > 0 && level < q.Level;

    /// <summary>
    /// A null quest gives the plain tag, because UnderLevelled returns false and quest.Level is
    /// never read. Payback at level 9 reads "[STARTS QUEST - LEVEL 10 RECOMMENDED]", at level 10
    /// the plain tag.
    /// </summary>
    public static string StartsTag(Quest quest, int level)
        => UnderLevelled(quest, level)
            ? $"[STARTS QUEST - LEVEL {quest.Level} RECOMMENDED]"
            : "[STARTS QUEST]";

    /// <summary>Whether this quest's marker should paint the tag warning.</summary>
    public static bool StartsTagWarns(Quest quest, int level) => UnderLevelled(quest, level);
}
