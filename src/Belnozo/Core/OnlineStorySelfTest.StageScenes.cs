/*
 * Checks that StoryFacts.Scene maps each story state to the expected scene id, and that the game's
 * ids match the server's scene list in StoryScenes. Each check builds fresh StoryFacts with only a
 * few fields set, calls Scene(), and compares the result. The first check gathers every mismatch,
 * prints them all and returns false when any were found. The other two pass their message to Say
 * instead.
 */
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public static partial class OnlineStorySelfTest
{
    /// <summary>
    /// Every stage of every chapter names the scene it plays in, and the stages
    /// that play in none name nothing; the side stretches (raid, vigil, ambush,
    /// wreck, cutscene) name their own scenes.
    /// </summary>
    /// <returns>True when every stage names the scene it belongs to.</returns>
    public static bool SayStoryMapAgrees()
    {
        // Collects every mismatch so that one run reports all of them rather than stopping at the
        // first.
        var bad = new List<string>();
        // Each call passes the stages expected to name the scene, the stages expected to name
        // none, the expected id, and a setter that writes one stage into the facts. For these four
        // chapters, only Done is expected to name no scene.
        CheckStages("Pack", Enum.GetValues<PackStage>().Where(s => s != PackStage.Done), [PackStage.Done],
            "pack", (f, s) => { var g = f; g.Pack = s; return g; }, ref bad);
        CheckStages("Skeleton", Enum.GetValues<SkeletonStage>().Where(s => s != SkeletonStage.Done), [SkeletonStage.Done],
            "skeleton", (f, s) => { var g = f; g.Skeleton = s; return g; }, ref bad);
        CheckStages("Meal", Enum.GetValues<MealStage>().Where(s => s != MealStage.Done), [MealStage.Done],
            "meal", (f, s) => { var g = f; g.Meal = s; return g; }, ref bad);
        CheckStages("Wren", Enum.GetValues<WrenStage>().Where(s => s != WrenStage.Done), [WrenStage.Done],
            "wren", (f, s) => { var g = f; g.Wren = s; return g; }, ref bad);
        // Supper plays in "farm", not in a scene of its own, and its Wood and Cook stages are
        // expected to name none, like Done.
        CheckStages("Supper", new[] { SupperStage.Due, SupperStage.Talk },
            new[] { SupperStage.Wood, SupperStage.Cook, SupperStage.Done },
            "farm", (f, s) => { var g = f; g.Supper = s; return g; }, ref bad);
        CheckStages("Incident", new[] { IncidentStage.Bodies, IncidentStage.Mayor, IncidentStage.Briefing, IncidentStage.March,
            IncidentStage.Arrive, IncidentStage.Rush, IncidentStage.Question },
            new[] { IncidentStage.Marked, IncidentStage.Report, IncidentStage.Done },
            "incident", (f, s) => { var g = f; g.Incident = s; return g; }, ref bad);
        CheckStages("Payback", new[] { PaybackStage.Talk, PaybackStage.Away, PaybackStage.Briefing, PaybackStage.Camp,
                PaybackStage.Entrance, PaybackStage.Boss, PaybackStage.Aftermath, PaybackStage.Leaving },
            new[] { PaybackStage.Waiting, PaybackStage.Huddle, PaybackStage.Homeward, PaybackStage.Done },
            "payback", (f, s) => { var g = f; g.Payback = s; return g; }, ref bad);
        // Journey is checked inline rather than through CheckStages because its stages split
        // between two ids, "farm" and "road", plus the free stretches.
        var farm = new[] { JourneyStage.Talk, JourneyStage.Sleep, JourneyStage.Night, JourneyStage.Morning, JourneyStage.Board };
        var whole = new[] { JourneyStage.Jacket, JourneyStage.Drive, JourneyStage.Fight };
        var free = new[] { JourneyStage.Waiting, JourneyStage.Errand, JourneyStage.Linen, JourneyStage.Done };
        foreach (var j in farm) { var f = new StoryFacts { Journey = j }; if (f.Scene() != "farm") bad.Add($"Journey.{j} should be 'farm'"); }
        foreach (var j in whole) { var f = new StoryFacts { Journey = j }; if (f.Scene() != "road") bad.Add($"Journey.{j} should be 'road'"); }
        foreach (var j in free) { var f = new StoryFacts { Journey = j }; if (f.Scene() is not null) bad.Add($"Journey.{j} is a free stretch, is '{f.Scene()}'"); }
        // Any enum member missing from this list is reported, so a new Journey stage must be added
        // here and to one of the three arrays above.
        foreach (var j in Enum.GetValues<JourneyStage>())
            if (j is not (JourneyStage.Jacket or JourneyStage.Talk or JourneyStage.Drive or JourneyStage.Fight or JourneyStage.Sleep or JourneyStage.Night
                or JourneyStage.Morning or JourneyStage.Waiting or JourneyStage.Errand or JourneyStage.Linen or JourneyStage.Board or JourneyStage.Done))
                bad.Add($"Journey.{j} is not classified");
        // Each side-stretch flag is set alone on otherwise default facts, so only that flag can
        // decide the scene.
        if (new StoryFacts { RaidHolds = true }.Scene() != "raid") bad.Add("the raid's hold is not 'raid'");
        if (new StoryFacts { Vigil = true }.Scene() != "incident") bad.Add("the vigil is not 'incident'");
        if (new StoryFacts { Aftermath = true }.Scene() != "road") bad.Add("the ambush's aftermath is not 'road'");
        if (new StoryFacts { ChestUnlooted = true }.Scene() != "shore") bad.Add("the chest in the wreck is not 'shore'");
        if (new StoryFacts { Cutscene = true }.Scene() != "cutscene") bad.Add("an unowned cutscene is not 'cutscene'");
        // With no fields set, the facts must yield null.
        if (new StoryFacts().Scene() is not null) bad.Add("a story doing nothing is in a scene");
        foreach (var b in bad) Console.WriteLine($"    {b}");
        return bad.Count == 0;

    }
    /// <summary>
    /// While the player is away no scene plays. Back home the raid's hold wins
    /// over a chapter's fight, a chapter's own cutscene stays the chapter's, and
    /// a finished chapter gives the scene to the chapter after it.
    /// </summary>
    /// <returns>True when the raid won the yard and the chapter after won it back.</returns>
    public static bool SayTheNextChapterWins()
    {
        // Every competing claim is set at once, and Away must silence all of them.
        var cutscene = new StoryFacts { Pack = PackStage.Fight, RaidHolds = true, Cutscene = true, ChestUnlooted = true, Away = true };
        if (cutscene.Scene() is not null) return Say("    a scene played underground");
        // With Away cleared, the facts still hold a pack fight, a cutscene and an unlooted chest,
        // and the raid's hold is expected to beat all three.
        cutscene.Away = false;
        if (cutscene.Scene() != "raid") return Say($"    the raid did not win: '{cutscene.Scene()}'");
        // A cutscene alongside a live pack stage must stay "pack", not fall back to "cutscene".
        if (new StoryFacts { Pack = PackStage.Fight, Cutscene = true }.Scene() != "pack") return Say("    a pack's cutscene is the pack's, not 'cutscene'");
        // With Pack done, and Skeleton and Meal both Due, the expected scene is "meal", not
        // "skeleton".
        return new StoryFacts { Skeleton = SkeletonStage.Due, Pack = PackStage.Done, Meal = MealStage.Due }.Scene() == "meal"
            || Say("    the chapter after did not win");
    }

    /// <summary>
    /// Every named stretch is the server's, and every stretch the server knows is
    /// one the game also names.
    /// </summary>
    /// <returns>True when the server's list and the game's named stretches are the same list.</returns>
    public static bool SayServerKnowsTheStretches()
    {
        // Null gathers every stage that names no scene, and it is removed before the comparison.
        var named = new HashSet<string> { null! };
        foreach (var f in Enum.GetValues<PackStage>()) named.Add(new StoryFacts { Pack = f }.Scene()!);
        foreach (var s in Enum.GetValues<SkeletonStage>()) named.Add(new StoryFacts { Skeleton = s }.Scene()!);
        foreach (var m in Enum.GetValues<MealStage>()) named.Add(new StoryFacts { Meal = m }.Scene()!);
        foreach (var w in Enum.GetValues<WrenStage>()) named.Add(new StoryFacts { Wren = w }.Scene()!);
        foreach (var s in Enum.GetValues<SupperStage>()) named.Add(new StoryFacts { Supper = s }.Scene()!);
        foreach (var j in Enum.GetValues<JourneyStage>()) named.Add(new StoryFacts { Journey = j }.Scene()!);
        foreach (var i in Enum.GetValues<IncidentStage>()) named.Add(new StoryFacts { Incident = i }.Scene()!);
        foreach (var p in Enum.GetValues<PaybackStage>()) named.Add(new StoryFacts { Payback = p }.Scene()!);
        named.Add(new StoryFacts { RaidHolds = true }.Scene()!);
        named.Add(new StoryFacts { Cutscene = true }.Scene()!);
        named.Add(new StoryFacts { ChestUnlooted = true }.Scene()!);
        // WorldBoss is only probed here, so its id counts toward the server match without a check
        // of which stages lead to it.
        named.Add(new StoryFacts { WorldBoss = true }.Scene()!);
        named.Remove(null!);
        // refused holds the ids the game produces that Find cannot resolve, and unnamed holds the
        // server ids that no probed state produced. Both lists must be empty to pass.
        var refused = named.Where(id => StoryScenes.Find(id) is null).ToList();
        var unnamed = StoryScenes.All.Where(s => !named.Contains(s.Id)).Select(s => s.Id).ToList();
        return (refused.Count == 0 && unnamed.Count == 0)
            || Say($"    unknown to the server: [{string.Join(",", refused)}], never named by the game: [{string.Join(",", unnamed)}]");
    }
}
