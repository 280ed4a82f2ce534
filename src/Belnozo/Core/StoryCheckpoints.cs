namespace Belnozo.Core;

using Belnozo.Core.Intro;


/// <summary>
/// One debug door into the opening story.
///
/// The intro is deliberately paced, which makes the opening a poor place to WORK. Every point along
/// it therefore has a test save of its own: <see cref="FileOf"/> owns the naming, <see cref="Find"/>
/// reads a name or number back, and <see cref="At"/> says which point a character's quests stand at.
/// </summary>
public static class StoryCheckpoints
{
  /// <summary>How long the point has to have stood still before it is written.</summary>
  public const float WriteAfterSeconds = 1.5f;

  /// <summary>Banner-caps, for the title bar.</summary>
  public static string Title(StoryPoint point) =>
    point switch
    {
      StoryPoint.Beach => "THE BEACH",
      StoryPoint.Wolves => "THE WOLF PACK",
      StoryPoint.Skeleton => "THE SKELETON",
      StoryPoint.Meal => "THE MEAL",
      StoryPoint.Shield => "THE SHIELD",
      StoryPoint.Wren => "WREN COMES RUNNING",
      StoryPoint.Farm => "THE FARM DOOR",
      StoryPoint.Oven => "THE OVEN",
      StoryPoint.Question => "WREN'S QUESTION",
      StoryPoint.Flax => "THE FLAX",
      StoryPoint.Mill => "THE WINDMILL",
      StoryPoint.Linen => "THE LINEN",
      StoryPoint.Bed => "THE BIG BED",
      StoryPoint.Wagon => "THE WAGON",
      StoryPoint.Road => "THE ROAD",
      StoryPoint.Aftermath => "THE WRECK",
      StoryPoint.Report => "THE REPORT",
      StoryPoint.Armorer => "THE ARMORER",
      StoryPoint.Cloth => "THE CLOTH",
      StoryPoint.OldMill => "THE OLD MILL",
      StoryPoint.NewMill => "THE STRETCHER",
      StoryPoint.Mayor => "THE MAYOR",
      StoryPoint.Raid => "THE RAID",
      StoryPoint.Guards => "THE GUARDS",
      StoryPoint.Camp => "BLACKSTAKE HOLD",
      StoryPoint.Gunslinger => "THE GUNSLINGER",
      StoryPoint.Leather => "THE LEATHER",
      StoryPoint.Weaponsmith => "THE WEAPONSMITH",
      StoryPoint.Balloon => "THE BALLOON",
      StoryPoint.Home => "BACK TO THE MAYOR",
      _ => "THE AMBUSH" // Ambush, and anything added later until it gets a name.
    };

  /// <summary>The file a point's test save lives in. This is the ONLY owner of that naming.</summary>
  /// <param name="savesDirectory">Folder override for tests; the shipped <c>testing</c> otherwise.</param>
  public static string FileOf(StoryPoint point, string savesDirectory = null) =>
    System.IO.Path.Combine(
      SaveSystem.TestingDirectory(savesDirectory),
      $"{(int)point + 1:00}_{point.ToString().ToLowerInvariant()}.json");

  /// <summary>Which point a debug door name or number refers to. `null` for anything unknown.</summary>
  /// <remarks>
  /// This must recognise EVERY name <see cref="FileOf"/> writes, as well as the bare point name and
  /// its number.
  /// </remarks>
  public static StoryPoint? Find(string asked)
  {
    // Null, empty and blank input all give null rather than throwing.
    if (string.IsNullOrWhiteSpace(asked)) return null;
    // Matching ignores case and surrounding spaces.
    string want = asked.Trim().ToLowerInvariant();
    foreach (StoryPoint point in System.Enum.GetValues<StoryPoint>())
    {
      string name = point.ToString().ToLowerInvariant();
      int ordinal = (int)point + 1;
      // A typed name matches the exact file stem FileOf builds, e.g. point 4 "meal" gives
      // "04_meal", and "04" or "4" as a bare number also match; the first enum value in
      // declaration order wins.
      if (want == name || want == $"{ordinal:00}_{name}" || want == $"{ordinal:00}" || want == $"{ordinal}")
        return point;
    }
    return null;
  }

  /// <summary>
  /// Which point a CHARACTER stands at, read off its active quest and objective; `null` when its
  /// quest state matches none.
  /// </summary>
  public static StoryPoint? At(QuestKeeper quests, bool ambushPlaced)
  {
    // Once payback is finished no point applies, so this check has to come before any of the
    // earlier quests below.
    if (quests.Finished("payback")) return null;

    if (quests.IsOn("payback"))
      return quests.Objective?.Id switch
      {
        "clear_the_bandit_camp" => StoryPoint.Camp,
        "defeat_the_gunslinger" => StoryPoint.Gunslinger,
        _ => (StoryPoint?)null
      };

    if (quests.IsOn("leather_and_stone"))
    {
      // Between objectives the next one stands in, so a save taken just after one objective closes
      // still maps to a point.
      string id = (quests.Objective ?? quests.Next)?.Id;
      return id switch
      {
        "learn_to_wear_leather" => StoryPoint.Leather,
        "find_a_weaponsmith" or "learn_to_wield_stone" => StoryPoint.Weaponsmith,
        "fly_back_to_the_mayor" => StoryPoint.Balloon,
        "tell_the_mayor" => StoryPoint.Home,
        _ => (StoryPoint?)null
      };
    }

    // Quests are checked latest first, so a finished later quest shadows every earlier one.
    if (quests.Finished("bandit_raid"))
      // Mid-pursuit keeps the point it was taken at; only a clean finish reads forward.
      return quests.Active is not null ? null : (StoryPoint?)StoryPoint.Guards;
    if (quests.IsOn("bandit_raid"))
      return quests.Objective?.Id == "survive_the_raid" ? StoryPoint.Raid : (StoryPoint?)null;

    // Any other objective of this quest falls through to NewMill rather than null.
    if (quests.Finished("a_full_set_of_gear")) return quests.Active is not null ? null : (StoryPoint?)StoryPoint.Mayor;
    if (quests.IsOn("a_full_set_of_gear"))
      return quests.Objective?.Id switch
      {
        "see_the_armorer" => StoryPoint.Armorer,
        "visit_the_old_mill" => StoryPoint.Cloth,
        "harvest_the_old_mills_flax" => StoryPoint.OldMill,
        _ => StoryPoint.NewMill,
      } ;

    // Unlike its neighbours, a finished ambush quest gives no point.
    if (quests.Finished("it_was_an_ambush")) return null;
    if (quests.IsOn("it_was_an_ambush"))
      return quests.Objective?.Id == "report_the_incident" ? StoryPoint.Report : (StoryPoint?)StoryPoint.Aftermath;

    // A clean finish here reads forward to Aftermath, the next quest's first point.
    if (quests.Finished("back_on_your_feet")) return quests.Active is not null ? null : StoryPoint.Aftermath;
    if (quests.IsOn("back_on_your_feet"))
    {
      string id = (quests.Objective ?? quests.Next)?.Id;
      return id switch
      {
        "harvest_flax" => StoryPoint.Flax,
        "mill_the_flax" => StoryPoint.Mill,
        "bring_wren_the_linen" => StoryPoint.Linen,
        "sleep_in_the_big_bed" => StoryPoint.Bed,
        "board_the_wagon" => StoryPoint.Wagon,
        "survive_the_ambush" => ambushPlaced && quests.Objective?.Id == "survive_the_ambush"
          ? StoryPoint.Ambush : StoryPoint.Road,
        _ => (StoryPoint?)null
      };
    }

    if (quests.Finished("shipwrecked")) return quests.Active is not null ? null : StoryPoint.Question;
    // A character with no shipwrecked quest active or finished stands at no point.
    if (!quests.IsOn("shipwrecked")) return null;

    string shipwreck = (quests.Objective ?? quests.Next)?.Id;
    return shipwreck switch
    {
      "loot_the_chest" => StoryPoint.Beach,
      "kill_the_pack" => StoryPoint.Wolves,
      "defeat_the_skeleton" => StoryPoint.Skeleton,
      "eat_something" => StoryPoint.Meal,
      "pair_the_shield" => StoryPoint.Shield,
      "follow_wren" => StoryPoint.Wren,
      "gather_wood" => StoryPoint.Farm,
      "cook_the_meat" => StoryPoint.Oven,
      _ => (StoryPoint?)null
    };
  }
}

/// <summary>
/// A READ of a character's intro: the facts that decide which scene is waiting for it.
/// </summary>
public record struct StoryFacts
{
  /// <summary>
  /// Each fact is optional; null stages and false flags mean that part of the intro is not waiting.
  /// </summary>
  public bool Away { get; set; }
  public bool WorldBoss { get; set; }
  public PaybackStage? Payback { get; set; }
  public bool RaidHolds { get; set; }
  public IncidentStage? Incident { get; set; }
  public bool Vigil { get; set; }
  public JourneyStage? Journey { get; set; }
  public bool Aftermath { get; set; }
  public SupperStage? Supper { get; set; }
  public WrenStage? Wren { get; set; }
  public MealStage? Meal { get; set; }
  public ShieldStage? Shield { get; set; }
  public SkeletonStage? Skeleton { get; set; }
  public PackStage? Pack { get; set; }
  public bool ChestUnlooted { get; set; }
  public bool Cutscene { get; set; }
  public bool FreeStretch { get; set; }

  /// <summary>Whether <paramref name="objective"/> is one of the free objectives.</summary>
  public static bool IsFree(string objective) => objective is
    "gather_wood" or "cook_the_meat" or "mill_the_flax" or "harvest_flax" or
    "report_the_incident" or "visit_the_old_mill" or "find_a_weaponsmith" or "harvest_the_old_mills_flax"
    or "gather_linen_and_wool" or "fly_back_to_the_mayor";

  /// <summary>Which scene is waiting for a character with these facts, or <c>null</c>.</summary>
  public string Scene()
  {
    // The World Boss fight is a scene of its own.
    if (WorldBoss) return "worldboss";

    // Away silences every scene except the World Boss, which is checked first.
    if (Away) return null;
    // Payback counts from the talk through the leaving of the camp inclusive, relying on the enum's
    // declared order.
    if (Payback is >= PaybackStage.Released and <= PaybackStage.Leaving)
      return "payback";
    if (RaidHolds) return "raid";
    // The Incident stretched out over bodies -> cover -> archers -> Sera -> inside -> help ->
    // sleep. It also still holds THE VIGIL, the night quest that follows.
    if (Incident is IncidentStage.Bodies or (>= IncidentStage.Cover and <= IncidentStage.Sleep)
        || Vigil)
      return "incident";
    // The road holds the wagon journey and THE WRECK after it.
    if (Journey is >= JourneyStage.Landed and <= JourneyStage.Aboard
        || Aftermath)
      return "road";
    // Wren's supper is just before the mayor.
    if (Journey == JourneyStage.Talk
      || Journey is >= JourneyStage.Farm and <= JourneyStage.Bed
      || Supper is SupperStage.Dinner or SupperStage.Wren)
      return "farm";

    // A stage counts only while it is neither missing nor Done.
    if (Wren is not null and not WrenStage.Done) return "wren";
    if (Meal is not null and not MealStage.Done) return "meal";
    // The shield stretch shares the meal scene.
    if (Shield is not null and not ShieldStage.Done) return "meal";
    if (Skeleton is not null and not SkeletonStage.Done) return "skeleton";
    if (Pack is not null and not PackStage.Done) return "pack";

    // The unlooted chest comes after every stage check, so any unfinished stage wins over the
    // shore.
    if (ChestUnlooted) return "shore";
    // With no other fact, the cutscene flag alone decides between the opening cutscene and no
    // scene.
    return Cutscene ? "cutscene" : null;
  }
}
