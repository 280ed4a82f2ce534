/*
 * Self-test checks for three areas: whether shared content libraries stay whole when read by many
 * threads, the ladder of ability tiers, and the story's opening on the farm. The race check resets
 * each library, takes one reference read, and then has a group of threads read it again after
 * staggered waits, in windows that grow larger each time; any different answer or exception counts
 * as a fault. The two Run methods add up the results of `Check` over long lists of named probes
 * and print a heading first. The smaller helpers stage a one-room dungeon whose boss teaches a
 * skill, step a swimming player forward, locate the project's source folder, and build a single
 * voxel column of dry tufts to test how wheat is read.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using SilkKey = Silk.NET.Input.Key;
namespace Belnozo.Core;
public static partial class PhysicsSelfTest
{
    /// <summary>Every library read concurrently, over and over - any reader seeing a
    /// half-published index is a fault the test reports.</summary>
    private static bool SharedLibrariesArePublishedWhole()
    {
        // Each entry holds a display name, a reset that puts the library back to its unloaded
        // state, and a read that turns the library into a string that can be compared. The four
        // id-based reads go through Signature, while the two BuildingDesign reads shrink to
        // "found" or "MISSING" for a single asset or design.
        var libraries = new (string Name, Action Reset, Func<string> Read)[]
        {
            ("dungeon rooms", () => {
                              // The dungeon rooms entry and the dungeons entry reset in the same
                              // way, so each race over either list begins with the same
                              // UseOverride(null, null) call.
                              DungeonLibrary.UseOverride(null, null);
                              return;
                           }, () => Signature(DungeonLibrary.Rooms.All
                                                   .Select(r => r.Id))),
            ("dungeons",      () => {
                              DungeonLibrary.UseOverride(null, null);
                              return;
                           }, () => Signature(DungeonLibrary.Dungeons.All
                                                   .Select(d => d.Id))),
            ("structures",    StructureLibrary.Reset,
                           () => Signature(StructureLibrary.All.Keys)),
            ("POIs",          () => {
                              PoiPlacementSource.UseOverride(null);
                              return;
                           }, () => Signature(PoiPlacementSource.Pois.All
                                                    .Select(p => p.Id))),
            ("furniture assets", () => {
                              // Furniture assets and building designs share ResetFallbacks, so
                              // after each reset the first read has to resolve the fallback again.
                              BuildingDesign.ResetFallbacks();
                              return;
                           }, () => BuildingDesign.ResolveAsset("ability_boulderheave") is not null
                                     ? "found" : "MISSING"),
            ("building designs", () => {
                              BuildingDesign.ResetFallbacks();
                              return;
                           }, () => BuildingDesign.ResolveDesign("armoury") is not null
                                     ? "found" : "MISSING"),
        };
        // Each library adds at most one to this count: either its reference read came back empty,
        // or Raced returned a fault.
        var faults = 0;
        foreach (var (name, reset, read) in libraries)
        {
            // The reset has to happen before the reference read so that `want` comes from a fresh
            // load, the same state every raced window begins in.
            reset();
            // This single-threaded read is the expected answer that every raced thread is compared
            // with.
            var want = read();
            // A reference read that found nothing would let any raced read pass.
            if (want == "MISSING" || want.StartsWith("0:", StringComparison.Ordinal))
            {
                Console.WriteLine($"  the reference read of {name} is empty ({want}), so this check would pass on anything");
                faults++;
            }
            else
            {
                // Raced is only called when the reference is not empty, because comparing against
                // "0:" or "MISSING" would accept a library that never loaded.
                var fault = Raced(name, want, reset, read);
                if (fault is not null)
                {
                    Console.WriteLine("  " + fault);
                    faults++;
                }
            }
        }
        // The check passes only when no library is empty and none showed a torn read.
        return faults == 0;
    }

    // Reset the registry, release a gang of threads at a read and require every one of
    // them to see the WANTED signature - whole, not half a library. Returns the failure,
    // or null when the registry is whole. Each thread waits its own share of the window
    // BEFORE that read, so the waits add up to the window and not to the thread count
    // times it; the fresh reset before EVERY window is what re-runs the race.
    private static string? Raced(string name, string want, Action reset, Func<string> read)
    {
        // At least 16 readers are used even on a machine with few cores, so the race still has
        // enough contention there.
        var users = Math.Max(16, Environment.ProcessorCount);
        // Each window is four times the one before, starting from 0, which releases every thread
        // at once. If a tear only shows up when some reads arrive later into the load, a later
        // window can catch it.
        var windows = new[] { 0, 20_000, 80_000, 320_000, 1_280_000, 5_120_000 };
        for (var w = 0; w < windows.Length; w++)
        {
            var window = windows[w];
            // Resetting inside the loop means each window races a fresh load, not a library that
            // an earlier window already finished loading.
            reset();
            // A concurrent bag is used because any number of threads can add faults at the same
            // moment.
            var faults = new System.Collections.Concurrent.ConcurrentBag<string>();
            // `using var` disposes the event at the end of each window's iteration, which is after
            // every thread in it has been joined.
            using var release = new ManualResetEventSlim(false);
            var threads = new Thread[users];
            for (var i = 0; i < users; i++)
            {
                var me = i;
                // Integer division gives each thread an even share of the window in steps. With
                // window 20_000 and 16 users, thread 5 spins 1_250 × 5 = 6_250 times and thread 15
                // spins 18_750 times, so the reads spread across the window rather than landing
                // together.
                var spins = window / users * me;
                threads[i] = new Thread(() =>
                {
                    // Every thread blocks here until release.Set, so all threads begin counting
                    // their spins at nearly the same instant.
                    release.Wait();
                    for (var n = 0; n < spins; n++) Thread.SpinWait(1);
                    try {
                        // A read inside the window compares the whole signature, so a list that
                        // has the right count but different ids still counts as a fault.
                        var got = read();
                        if (got != want)
                            faults.Add($"{name}: window {window} thread {me} saw {Short(got)}, wanted {Short(want)}");
                    } catch (Exception ex) {
                        // A reader can also FAULT on a torn list - a null entry where a
                        // registry transiently held one - which is the same half-published
                        // library, not something the fault should die on.
                        faults.Add($"{name}: window {window} thread {me} threw {ex.GetType().Name}: {ex.Message}");
                    }
                }) { IsBackground = true };
            }
            // The threads are background threads, so a reader that hangs cannot keep the process
            // alive once the test exits.
            foreach (var t in threads) t.Start();
            // The event is set only after every thread has started, which means none of them can
            // read before the others are ready.
            release.Set();
            foreach (var t in threads) t.Join();
            // When a window produces faults, the loop stops there. The faults are sorted in
            // ordinal order, so the reported one is the same whenever the same set of threads
            // failed, whatever order they added theirs in.
            if (!faults.IsEmpty) return faults.OrderBy(f => f, StringComparer.Ordinal).First();
        }
        // Null means every window, up to the widest, saw the reference signature on every thread.
        return null;
    }

    /// <summary>The ids in ordinal order, with their count - so a torn read's failure
    /// says WHICH entries arrived rather than only how many.</summary>
    private static string Signature(IEnumerable<string> ids)
    {
        // Sorting makes the signature independent of the order the library lists its ids. For ids
        // b and a the result is "2:a,b", and an empty list gives "0:", which is the prefix the
        // caller treats as empty.
        var all = ids.Order(StringComparer.Ordinal).ToArray();
        return $"{all.Length}:{string.Join(",", all)}";
    }

    /// <summary>
    /// Signatures longer than 60 characters are cut to their first 60 and followed by "...", which
    /// keeps a fault line readable when a library holds many ids.
    /// </summary>
    private static string Short(string signature) =>
        signature.Length <= 60 ? signature : signature[..60] + "...";

    /// <summary>Every ability at every tier: five tiers in its table, five lines of words,
    /// a scene in the preview - and a ladder that actually climbs, with each country keeping
    /// what it taught and only ever raising it.</summary>
    public static int RunSkillTierChecks()
    {
        // The blank line and the heading set this group apart from earlier output in the console.
        Console.WriteLine();
        Console.WriteLine("Skill tiers");
        // The animation library is loaded before any tier check runs, together with the sound
        // bank's `Has` test for sound names. The preview and film checks below read from this
        // library.
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);
        // Each Check result is added into the total. All probes run even after one fails, so a
        // single run reports every broken tier rule.
        return Check("every ability has five tiers: five rows in its table, five lines of words " +
            "and a scene in the preview", new ckf().apsg) +
            Check("the ladders start where the Gamemaker said: ground slam at four rings, fissure " +
            "at 18 blocks then 36, a star at the top", Back_ability_tiers_match_the_plan) +
            Check("a ladder only climbs: reach, count and length never fall from one tier to the next",
                Back_shout_and_shackle_and_the_rest_lie_on_five_steps) +
            Check("a tier is only ever raised: a lower country takes nothing back, a higher one " +
            "raises it, and the keys are bound once", Back_the_altar_teaches_a_country_at_the_tier_the_player_stood_on) +
            Check("tiers survive a save, an old save reads as tier 1, and a tampered tier is held " +
            "to the ladder", Back_tiers_and_bindings_survive_a_save) +
            Check("a boss teaches its ability at TIER 1 wherever it falls - a tier 3 country teaches " +
            "tier 1 - and beating it again in a higher tier raises nothing",
                Back_altar_scene_finds_its_lesson_by_the_tier_the_player_stands_on) +
            Check("binding a skill swaps it across rather than binding it twice, and lets go of it " +
            "on a second press", Back_the_skills_screen_is_one_bind_over_the_save) +
            Check("the skills screen draws every ability at every tier inside the window, and the " +
            "preview draws something for each", Back_every_ability_draws_at_every_tier_at_the_size_it_is_bound_at) +
            Check("the preview sits inside its box: nothing it draws lands outside the picture",
                Back_the_growing_never_reached_past_the_slab_it_grows_from) +
            Check("the recorded footage: a film for every ability at every tier, each one plays at " +
            "the size it was packed at, and what it shows is a picture and not a blank",
                Back_every_ability_has_a_film_at_every_tier) +
            Check("the Skills tab shows the film of the tier it is looking at, in the preview's box; " +
            "with none, or a broken one, it shows the sketch instead",
                Back_the_skills_screen_plays_the_film_of_the_tier_shown) +
            Check("ONLINE: the Daze and Wail cues and the new pose tail survive the wire, a forged " +
            "one is dropped, and the protocol version moved with the layout",
                Back_cues_and_poses_cross_the_wire) +
            Check("ONLINE: the game dazes ITS OWN captain on a Daze cue (held to what a daze can " +
            "be), ignores one that is not for it, and a server's daze is a cue to that player alone",
                DazeCueCoversItsPlayer) +
            Check("ONLINE: the pose of a player under the ground says so, a tiered whirlwind's pose " +
            "carries its turns, and the game that reads it turns the body that many times",
                SpinTravelsInThePose) +
            Check("ONLINE: a lesson, a raise, a forgetting and a restore each move the ability " +
            "revision (what makes a server send the whole character), and a lesson that changes " +
            "nothing does not",
                SkillRevisionCountsEdits);
    }

    /// <summary>
    /// This helper prints the reason and returns false, which lets a skill probe report and fail in
    /// one `return` statement.
    /// </summary>
    private static bool SkillSay(string message)
    {
        Console.WriteLine(message);
        return false;
    }

    /// <summary>
    /// The count of queued quads is read once, when enumeration starts. The sequence is lazy, so
    /// the caller has to enumerate it after drawing and before the queue changes.
    /// </summary>
    private static IEnumerable<(Vector2, Vector2, Vector2, Vector2)> SkillQuadCorners(UiRenderer ui)
    {
        var count = ui.QueuedForChecks().Count;
        for (var i = 0; i < count; i++)
            yield return ui.CornersForChecks(i);
    }

    /// <summary>Stage the probe: one room holding one boss in a country of the given tier,
    /// then fell it and settle the room's clear.</summary>
    private static LessonFall? FellTheTierTeacher(int areaTier, Player player)
    {
        // A fresh GUID gives every probe its own folder under the temp path, so probes for
        // different tiers never share staged files. The outer finally removes that folder on every
        // exit path, early null returns included.
        var directory = "belnozo-tierlesson-" + Guid.NewGuid().ToString("N");
        try
        {
            // The staged dungeon supplies the quest keeper and the mob manager. The middle element
            // of the tuple is not used here.
            var (keeper, _, mgr) = StagedDungeon(directory);
            var room = new DungeonRoomBlueprint {
                Id = "room_tier", Name = "Tier", Type = "antechamber",
                InteriorX = 10, InteriorY = 6, InteriorZ = 10,
            };
            var dungeon = new DungeonBlueprint {
                Id = "d_tier_probe", Name = "Tier Probe", Tier = areaTier,
                Rooms = [new DungeonRoomRef { Ref = "room_tier" }],
                Bosses = [new DungeonBoss { Room = 0, Mob = "brute", Teaches = "chains" }],
            };
            // The resolver returns the single room blueprint for any reference, so the layout has
            // only one room to assemble.
            var layout = DungeonLayout.Assemble(dungeon, _ => room);
            // If there are layout problems or the room count is not one, the probe could not run,
            // so it reports why and returns null; it does not go on and produce a misleading
            // result.
            if (layout.Problems.Count > 0 || layout.Rooms.Count != 1)
            {
                Console.WriteLine("    the one-room probe would not assemble"); return null;
            }
            // The feature is built at 12000, 12000. The check that follows makes sure it carried
            // the requested tier through and did not derive a different one.
            var dungeonFeature = new DungeonFeature(dungeon, layout,
                12000, 12000,
                120, true, false, null, null);
            if (dungeonFeature.Tier != areaTier)
            {
                Console.WriteLine($"    the probe's area is tier {dungeonFeature.Tier}, not {areaTier}"); return null;
            }
            var cards = new List<string>();
            var lines = new List<string>();
            var log = new SoundLog();
            // Cards, announcement lines and sounds are collected in lists, so the LessonFall that
            // is returned shows what the player was told and what they heard when the boss fell.
            keeper.Card += cards.Add;
            keeper.Announce += lines.Add;
            // Sounds go to the log only for the length of the fight. The inner finally puts
            // Sfx.Override back to null even if an exception is thrown.
            Sfx.Override = log;
            try
            {
                // Entering and then running one 60 Hz update lets the room stage its mobs, and
                // only after that is the boss looked up.
                keeper.Enter(dungeonFeature, player);
                keeper.Update(1f / 60f, player);
                var beast = mgr.Mobs.FirstOrDefault(m => m.IsBoss);
                if (beast is null) { Console.WriteLine("    the probe staged no boss to kill"); return null; }
                // Everything collected during entry is cleared, so the returned lists hold only
                // what followed the kill.
                cards.Clear(); lines.Clear(); log.Played.Clear();
                // Damage of four times the boss's maximum health makes sure one hit is enough to
                // kill it.
                beast.ApplyDamage(beast.MaxHealth * 4f, Vector3.Zero, null);
                keeper.Update(1f / 60f, player);                  // settle the clear
                // The tier that "chains" reached after the fall is taken from the player, so
                // callers can compare it with the tier that was expected for areaTier.
                return new LessonFall(cards, lines, log.Played.ToList(), player.TierOf("chains"));
            }
            finally { Sfx.Override = null; }
        }
        finally
        {
            var root = Path.Combine(Path.GetTempPath(), directory);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
    /// <summary>
    /// Each Check result is added into the total, as in the skill tier group, and all probes run
    /// even after one fails.
    /// </summary>
    public static int RunStoryFarmChecks()
    {
        return Check("after the skeleton the quest waits on the food lesson (EAT SOME FOOD " +
            "held back), then on her words (FOLLOW WREN held back), and her door finishes it - " +
            "QUEST COMPLETE, and remembered as finished across a save", ObjectiveCardReportsTheQuest) +
            Check("the landing holds the captain from the first objective until they are told to " +
            "follow the girl home - and never without a wreck, or after",
                LandingLetsGo) +
            Check("the landing's edge sets a captain carried past it back onto it and takes off only " +
            "what carried them out, so they slide along it; inside, nothing is touched",
                LandingHoldsOnlyCapturedPlayers) +
            Check("the captain is held in place while the wolves and the skeleton come on - from " +
            "control back to each fight, the lessons' own holds aside - and never in a cutscene, a fight " +
            "or before or after them; the game takes their feet, their hands and their view for it",
                PackHoldsTheCaptain) +
            Check("the landing sends away every creature that hunts near the captain - not the story's " +
            "own, not the sheep and stags that only run, not what is far off - from the minute they " +
            "have the beach", LandingLeavesOnlyWhatWouldFindIt) +
            Check("the farm is kept calm through the tutorial (the Gamemaker: \"the mob spawning around the " +
            "farm needs to stop during tutorial\"): from the wood for the oven until the wagon drives " +
            "off, within the farm's ring nothing spawns in the wild and what hunts is sent away - with " +
            "the last say over the other hushes",
                                 FarmCalmHoldsToTheRoad) +
            Check("the wreck - the boat's pieces and the chest - is out of sight from the pack's " +
            "BLOCK lesson to its ATTACK lesson and through the skeleton's DODGE lesson and its " +
            "slam, and back for each fight; one rule hides both",
                EveryBeatHidesTheWreck) +
            Check("the wolves' and the skeleton's legs go round half as quick again for the ground " +
            "they cover, the girl the story walks strides as the captain does at her paces, and " +
            "every other creature - a person the wilds move among them - as it always did",
                CheckMobStrides) +
            Check("the girl waits for a captain fallen behind her along her way home, never for one " +
            "who walked on past her - past a point of it too - and hurries after one on ahead",
                CheckBehindHer) +
            Check("a captain who beats her to the farm finds her stood at her place by the door - " +
            "her words framed on the two of them and the house; one she would reach in the beat " +
            "before her words walks the rest",
                CheckWrenArrivesHome) +
            Check("the review's small doors are shut: a bag too full for the lesson's meal drops it " +
            "and asks for the bite, a farm that would not lay keeps its place in the save, the forge says " +
            "a story place is laid by the story, and a girl who cannot come still has a door to walk " +
            "to",
                CheckMealAndFarmSources) +
            Check("the food lesson flashes food ready to eat and never raw, finds a meal on the bar " +
            "(the one in hand first), and asks for its square's key and then the click - or for the " +
            "bag, with none on the bar",
                CheckEatCard) +
            Check("over the bag the food lesson keeps the meal off the ground and off the sword's " +
            "square: a drop or an equip goes back, a full square of the bar goes back, an empty one " +
            "takes it, and the grid rearranges as ever",
                CheckInventoryLessonOutcome) +
            Check("a meal is taken at full health when the lesson asks for one - and refused ALREADY AT " +
            "FULL HEALTH as ever when it does not",
                CheckFullCaptainEats) +
            Check("her words type at the villagers' pace in her own voice, say themselves all at " +
            "once on a press, take the answer only once said, one line after another - and the " +
            "line she calls running down has no answer to give",
                CheckHailTalk) +
            Check("her bar says who is speaking, what she says as far as it has typed, and her " +
            "answer with its key only once it is said",
                CheckTalkDrawing) +
            Check("every word the girl, her father, the food lesson and the boat's bar put on " +
            "screen is one the font can draw - contractions and all, the plain apostrophe being drawn",
                CheckStoryGlyphs) +
            Check("OUTRUN THE STORM stands across the top of the boat's run, over a bar filled as " +
            "far as the run has gone",
                CheckOutrunBar) +
            Check("a story place is never one of the wilds' draw and has no share, standing beside " +
            "one costs a lone wild place nothing, it cannot be deleted, and turned a quarter at a time " +
            "it stands as drawn",
                StoryPoisLive) +
            Check("what the story lays over the planned world is handed to whatever asks about its " +
            "ground, after the cells' own - and to nothing elsewhere",
                StoryPoisCollectChecksBandsEverywhere) +
            Check("the wheat stands where dry tufts are stacked two or three high - which nature " +
            "never sows - and a dry tuft on its own is still straw, on sand too",
                Story_WheatIsDetectedFromThePileItIsLaidAs) +
            Check("the girl's way home runs up the farm's road from its gate to her place before the " +
            "door - from the nearest point of it on - and sixty metres inland where there is no farm",
                WalkStaysOnTheShore) +
            Check("the girl's cutscene is framed over the captain's shoulder up the way she comes, " +
            "following her in - then beside the two of them, on the side away from what their " +
            "right hand holds, once she is near",
                StoryReachesFrameTheCaptainRunning) +
            Check("the story farm is laid up from a new game's beach and turned to face it, clear " +
            "of the sand, its road drawn on the ground from its gate up the yard to the farmhouse " +
            "door, nothing of it standing where the girl and her father wait or between them " +
            "and the captain at the door, its flax in the ground and never in its gravel - and laid again " +
            "from the save as it was",
                StoryFarmStandsOnItsOneLevel) +
            Check("only Bramble Hill stands in the tutorial's country: a place of the wilds (a bandit " +
            "farm, a dead one) whose grounds would reach the farm, the beach or the walk between them " +
            "is withheld whole - and the same country is kept when the save lays the farm again",
                StoryFarmIsLaidClearOfWildPlaces) +
            Check("the farm always stands: where no walk from the first beach reaches a place for it " +
            "(seed 24's, cut off by water) the landing moves to another stretch of coast a walk from " +
            "which does, and round a landing that cannot move the farm is laid wherever it will stand",
                NewGameLeavesTheCutOffCoast) +
            Check("the story farmhouse is its own: the wing's stair gone and its floor whole over " +
            "it, a design naming it, and its interior standing as the forge would let it - the " +
            "cooking range (the oven) in the kitchen downstairs, the two beds upstairs; a piece in a wall or " +
            "over the stairwell is refused",
                FarmhouseStairAndFurnitureStand) +
            Check("the story farmhouse's stair is clear to climb (the Gamemaker, 2026-10-08: \"the " +
            "bot is struggling with the stairs in the wren house and its loosing a ton of time. Remove " +
            "the ball thing at the bottom of the stairs and make the stairs ceiling opening one more " +
            "back\"): nothing stands in line with the flight's foot, the six voxels the step-up needs " +
            "stand clear over every tread - the top one too, the ceiling opening running on over it " +
            "- and the game's own body walks the flight up and down; and the check tells a sack pile " +
            "at the foot and a slab over the top tread from a clear stair",
                FarmStairIsClear) +
            Check("a chest stands on the windmill's balcony (the Gamemaker, 2026-10-04: \"20 coins " +
            "and a farming sombrero made out of linen and felt\"): on the stage's boards as the forge " +
            "would let it, its binding where the piece stands, the stretcher kept below - and the " +
            "hat a linen and felt one for the head",
                WindmillChestHoldsTheSombrero) +
            Check("the game hands the landing, the meal, the girl and the farm their parts: the " +
            "edge after the step, the bag's lesson while it is open, her words on E and the button, " +
            "the step after the nod, the farm laid with the beach and from the save",
                PhysicsSelfTestStoryIsWired);
    }
    /// <summary>
    /// The quest log is read back into Wren's stage. A pending "follow_wren" gives Due, an active
    /// one gives Lead, and a finished "shipwrecked" quest gives Done. The checks run in that order,
    /// so an earlier match wins over a later one.
    /// </summary>
    private static System.Nullable<WrenStage> WrenRestored(QuestKeeper quests)
    {
        if (quests.Next?.Id == "follow_wren") return WrenStage.Due;
        if (quests.Objective?.Id == "follow_wren") return WrenStage.Lead;
        if (quests.Finished("shipwrecked")) return WrenStage.Done;
        // For a nullable return type, `default` is null, meaning none of the three states matched.
        return default;
    }

    /// <summary>
    /// Like SkillSay, this prints and returns false so a story probe can report its reason and fail
    /// in one line.
    /// </summary>
    private static bool StorySay(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>The project's own source - the first directory upward that holds
    /// Belnozo.slnx.</summary>
    private static string StorySource()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The search climbs from the build output toward the root and stops at the first folder
        // holding Belnozo.slnx.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // When no folder above the build output holds the solution file, the path is built from
        // "." and the result is relative to the current directory.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// The player is stepped at a fixed 1/60 s for the given number of seconds. Without `ahead` the
    /// move direction is zero, and the player drifts only as the water and the given flags move
    /// them.
    /// </summary>
    private static void Swim(Player player, IVoxelSource water, float seconds, bool ahead = false, bool sprint = false, bool descend = false)
    {
        var moveDir = ahead ? Vector3.UnitX : Vector3.Zero;
        // The tick count is truncated, not rounded: 0.5 s gives 30 ticks, and 0.51 s gives 30 as
        // well.
        var ticks = (int)(seconds * 60f);
        for (var i = 0; i < ticks; i++)
            player.Update(water, 1f / 60f, moveDir, false, sprint, descend, 0f);
    }

    /// <summary>
    /// The story lays its wheat as dry tufts piled two or three high, a pile nature never sows:
    /// read back as the game reads flora, such a pile is wheat on meadow and on sand alike, and a
    /// dry tuft standing alone is still straw.
    /// </summary>
    static bool Story_WheatIsDetectedFromThePileItIsLaidAs()
    {
        // The real flora content is loaded, so the result depends on the library the game reads
        // and not on a hand-made one.
        Belnozo.World.Flora.FloraLibrary library = Belnozo.World.Flora.FloraLibrary.Load(Path.Combine(Paths.ContentRoot, "flora"));
        // Meadow and sand are both tested, because the rule is that a pile reads as wheat whatever
        // ground it stands on.
        foreach (BlockType ground in new[] { BlockType.GrassPlains, BlockType.Sand })
        {
            // Heights 1 to 3 cover the lone tuft and both pile heights the story lays.
            for (int high = 1; high <= 3; high++)
            {
                var pile = new TuftPile(ground, high);
                // Classification is done at 0, 1, 0, which is the lowest tuft and sits right on
                // the ground at y 0. For high 2 that column is ground, tuft, tuft, air.
                Belnozo.World.Flora.FloraKind read = Belnozo.World.Flora.FloraStacks.Classify(pile, 0, 1, 0, library).Kind;
                // The expected kind changes at two: a pile of two or three is wheat, and a single
                // tuft is DryTuft.
                Belnozo.World.Flora.FloraKind want = high >= 2 ? Belnozo.World.Flora.FloraKind.Wheat : Belnozo.World.Flora.FloraKind.DryTuft;
                if (read != want)
                { Console.WriteLine($"    {high} dry tuft(s) on {ground} read as {read}, not {want}"); return false; }
            }
        }
        // The probe fails on the first ground and height that reads wrongly and prints which one
        // it was.
        return true;
    }

    /// <summary>One column: the ground at y 0, dry tufts piled on it, air above.</summary>
    private sealed class TuftPile(BlockType ground, int high) : IVoxelReader
    {
        /// <summary>
        /// Only column 0, 0 holds anything, and every other column is air. In that column any y at
        /// 0 or below is the ground, so the reader never falls off the bottom. Heights 1 to `high`
        /// are dry tufts and everything above is air; for high 3, y 1 to 3 are tufts and y 4 is
        /// air.
        /// </summary>
        public BlockType Get(int x, int y, int z) =>
            x != 0 || z != 0 ? BlockType.Air : y <= 0 ? ground : y <= high ? BlockType.DryTuft : BlockType.Air;
    }
}
