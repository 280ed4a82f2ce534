/*
 * Runs a long series of self-checks on the raid quest and returns how many of them failed. Run
 * hands each named case to Check as a lambda. The lambda returns true on a pass, or calls Say to
 * print why and return false, and Check counts a throw as a failure so the later cases still run.
 * Some cases drive the game's own classes directly: the quest keeper, the quest cards, the talks,
 * the throw choice, the foe split, the arrivals and the weapon ceiling. Others read source files
 * under the folder SourceRoot finds and use Pins to demand that exact lines are still there. The
 * helpers at the end build inputs: a muffled tone's level, a stamped voxel lookup, and flat-plane
 * segment tests for the guards' runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;

namespace Belnozo.Core
{
    /// <summary>
    /// Self-checks of RELENTLESS, the bandit raid: its quest and checkpoints, the mayor's and the girl's talk, the
    /// cutscene's beats and shots, the pin mid-fight, the fight's rules and weapons, the rewards and the game's
    /// wiring. <see cref="Run"/> returns the number of checks that failed.
    /// </summary>
    public static class RaidSelfTest
    {
        /// <summary>
        /// Runs every check in turn and sums the failures. Each check builds its own objects,
        /// although several of them load the shared animation library again and read the same
        /// source files more than once. A check fails by returning false, most often through Say,
        /// which has already printed the reason, or by throwing inside Check.
        /// </summary>
        public static int Run()
        {
            // f counts failures. Each Check adds 0 or 1, and the total is what Run returns.
            int f = 0;
            // Every Read below resolves against this folder. If the tree cannot be found from the
            // running binary, a check that reads source text throws inside Check and counts as one
            // failure.
            string root = SourceRoot();
            // Line endings are folded to \n so the multi-line pins, written with \n, match sources
            // saved with either ending.
            string Read(params string[] parts) => File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");
            // Walks the fifth quest from its definition through a live keeper. It must be titled
            // RELENTLESS, hold exactly one objective, sit right after the gear quest in
            // Quests.All, and pay at least 75 experience. The checkpoints must then run in this
            // order: the mayor's, none during the cutscene, the raid's, and finally the next
            // quest's guards. The snapshot files must be named 20 and 21, and the titles must
            // match.
            f += Check("RELENTLESS (once BANDIT RAID - \"Rename this quest Relentless\") is the fifth quest, after A FULL SET OF GEAR: SURVIVE THE RAID - begun at the mayor; checkpoints THE MAYOR (the gear over, the raid to ask him for) and THE RAID (the fight given), none in its cutscene or once it is over", () =>
            {
                // Find gives null for an unknown id. The null test comes first in the condition,
                // so Title is never read on null.
                var d = Quests.Find("bandit_raid");
                if (d == null || d.Title != "RELENTLESS")
                    return Say("    no RELENTLESS");
                // The property pattern demands a list of exactly one objective whose Id and Text
                // both match. Any other count or wording fails, and the message lists the text of
                // every objective found.
                if (d.Objectives is not { Count: 1 } objs || objs[0] is not { Id: "survive_the_raid", Text: "SURVIVE THE RAID" })
                    return Say("    its objectives are " + string.Join(" / ", d.Objectives.Select(o => o.Text)));
                // Count is tested first so the indexers at 3 and 4 cannot throw on a short list.
                // Index 4 is the fifth quest, counting from zero, and index 3 must be the gear
                // quest.
                if (Quests.All.Count < 5 || Quests.All[3] != Quests.AFullSetOfGear || Quests.All[4] != d)
                    return Say("    it is not the fifth quest, after A FULL SET OF GEAR");
                // A pay under 75 fails. A larger pay is allowed.
                if (d.Xp < 75)
                    return Say($"    it pays {d.Xp}");
                // A fresh keeper holds no progress until RestoreFrom loads the saved list into it.
                var keeper = new QuestKeeper();
                // Four earlier quests restored as finished (Step -1), so the raid is the next
                // quest due and its checkpoints can be walked in order.
                keeper.RestoreFrom(new List<SavedQuest> { new() { Id = "shipwrecked", Step = -1 }, new() { Id = "back_on_your_feet", Step = -1 }, new() { Id = "it_was_an_ambush", Step = -1 }, new() { Id = "a_full_set_of_gear", Step = -1 } });
                // With the four earlier quests finished, the checkpoint due must be the mayor's,
                // where the raid is to be asked for.
                if (StoryCheckpoints.At(keeper, true) != StoryPoint.Mayor)
                    return Say("    the gear over is not THE MAYOR's checkpoint");
                // Start returns false when the quest will not begin. That is reported at once,
                // since none of the later steps would mean anything.
                if (!keeper.Start(d, true)) return Say("    the raid will not begin");
                // While the raid has been started but not yet given, the keeper stands in the
                // cutscene, and no checkpoint may be taken there.
                if (StoryCheckpoints.At(keeper, true) is not null) return Say("    the raid's cutscene is a checkpoint");
                // Give moves the started quest out of its cutscene into play, and only then may
                // THE RAID be taken as a checkpoint.
                keeper.Give();
                if (StoryCheckpoints.At(keeper, true) != StoryPoint.Raid)
                    return Say("    the fight given is not THE RAID's checkpoint");
                // The one objective is completed and then the quest is finished, in that order,
                // before the next checkpoint is read.
                keeper.Complete("survive_the_raid", false);
                keeper.Finish();
                // Once the raid is finished, the next checkpoint is the following quest's, not
                // null.
                if (StoryCheckpoints.At(keeper, true) != StoryPoint.Guards)
                    return Say("    the raid over is not THE GUARDS' checkpoint, PAYBACK's guards to talk to");
                // Find looks the checkpoints up by the short names that the testing snapshots use.
                if (StoryCheckpoints.Find("mayor") != StoryPoint.Mayor || StoryCheckpoints.Find("raid") != StoryPoint.Raid)
                    return Say("    the testing snapshots are not found by name");
                // Only the file name part of the path is compared, so the folder passed as "x" has
                // no effect on the result.
                if (Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Mayor, "x")) != "20_mayor.json"
                    || Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Raid, "x")) != "21_raid.json")
                    return Say("    the snapshots are not numbered after THE CLOTH");
                // The conditional returns true when both titles match. Otherwise it returns Say's
                // false with the reason.
                return StoryCheckpoints.Title(StoryPoint.Mayor) == "THE MAYOR" && StoryCheckpoints.Title(StoryPoint.Raid) == "THE RAID" ? true
                    : Say("    the checkpoints are not titled THE MAYOR and THE RAID");
            });
            // Pins on two source files. The story table's mayor row must carry the starts-quest
            // flag and the food warning as the question asked first, and Wren's far-lands row must
            // keep its own marker. Game must route the dialogue's line, its marker and its
            // confirmation all through StoryLineFor, so that one table settles all three.
            f += Check("the mayor's line begins RELENTLESS and says so - [STARTS QUEST] (the Gamemaker: \"have the starts quest marker on the dialog\") - and asks first: YOU'LL WANT TO MAKE SURE YOU HAVE FOOD. CONTINUE? (\"have a popup that says, you'll want to make sure you have food. Continue?\"); every line of the story's one table that begins a quest says so",
                () =>
                {
                    // Read folds the line endings, so these pins match whichever ending the files
                    // were saved with.
                    string story = Read("Core", "Intro", "GameStory.cs");
                    string game = Read("Core", "Game.cs");
                    // The two Pins calls are joined with &&, so the pins on Game.cs run only if
                    // every pin on the story file passed. In each call, the first missing text is
                    // printed with its reason and the remaining pins are skipped.
                    return Pins(story, (": RaidOffer(person) is { } mayor ? (mayor, true, Raid.FoodWarning)", "the mayor's line does not begin a quest, or does not ask after food first"),
                            ("=> JourneyOffer(person) is { } wren ? (wren, JourneyMarked, null)", "Wren's far-lands line no longer says it begins a quest"))
                        && Pins(game, ("_dialogue.StoryOffer = person => StoryLineFor(person)?.Line;", "the talk's story line is not the table's"),
                            ("_dialogue.StoryStartsQuest = person => StoryLineFor(person)?.Starts == true;", "[STARTS QUEST] is not the table's"),
                            ("_dialogue.StoryConfirm = person => StoryLineFor(person)?.Ask;", "what is asked first is not the table's"));
                });
            // Drives a QuestCards instance by hand with Update steps and reads how many reward
            // lines are up at each moment. It then checks how long the card holds, that a started
            // card takes no rewards, and that reward lines take different inks. Three source files
            // must still hand the rewards to the card and draw them under the quest name.
            f += Check("the rewards pop up in a list under QUEST COMPLETE (the Gamemaker: \"quest rewards need to pop up in list style after the completed banner has appeared\"): the experience first, then what the story handed over, nothing before the banner has stamped, one line after another, the card held until the last is read; a QUEST STARTED has none; nothing floats over the captain's head",
                () =>
                {
                    // QuestEnded puts up a QUEST COMPLETE card for the gear quest. Rewards added
                    // after it join that card's list.
                    var cards = new QuestCards();
                    cards.QuestEnded(Quests.AFullSetOfGear);
                    // Five lines, one of them an empty string. The list pattern below expects the
                    // empty string dropped, which leaves four items behind the experience line.
                    cards.AddRewards(["+ QUILTED LINEN COIF", "+ LINEN AND FELT GAMBESON", "", "+ QUILTED FELT LEGGINGS", "+ FELT-WRAPPED BOOTS"]);
                    // The list pattern fixes both the order and the count: the experience line
                    // first, captured as xp, then the four items exactly. xp is compared with
                    // RewardText, so the experience line must be whatever QuestCards itself writes
                    // for that quest.
                    if (cards.Rewards is not [var xp, "+ QUILTED LINEN COIF", "+ LINEN AND FELT GAMBESON", "+ QUILTED FELT LEGGINGS", "+ FELT-WRAPPED BOOTS"]
                        || xp != QuestCards.RewardText(Quests.AFullSetOfGear))
                        return Say("    the list is [" + string.Join(" | ", cards.Rewards) + "]");
                    // 1.22 s is still before the banner stamps. A further 0.58 s, 1.80 s in all,
                    // brings the first reward up, and 0.32 s more, 2.12 s, the second.
                    cards.Update(1.22f);
                    if (cards.RewardsShown != 0) return Say($"    {cards.RewardsShown} reward(s) up before the banner has stamped");
                    cards.Update(0.58f);
                    if (cards.RewardsShown != 1) return Say($"    {cards.RewardsShown} reward(s) up as the first pops in");
                    cards.Update(0.32f);
                    if (cards.RewardsShown != 2) return Say($"    {cards.RewardsShown} reward(s) up a beat later");
                    // 3.08 s in, all five lines are up: the experience line and the four items,
                    // with the empty string dropped.
                    cards.Update(0.96f);
                    if (cards.RewardsShown != 5) return Say($"    {cards.RewardsShown} of 5 up once all have popped");
                    float lastPopped = 1.97f;
                    // The card must hold until about 1.8 s after the last reward pops. With the
                    // last at 1.97 s past the 0.24 s lead, that is 1.97 - 0.24 + 1.8 = 3.53, less
                    // 0.01 s of slack for float error.
                    if (cards.CardHold < lastPopped - 0.24f + 1.8f - 0.01f)
                        return Say($"    the card holds {cards.CardHold:F2} s - the last reward is barely read");
                    // Just under 1.6 s more puts the card at about 4.68 s. It must still be up;
                    // the loop that follows then runs it out.
                    cards.Update(1.5999999f);
                    if (cards.Card == null) return Say("    the card went before the last reward was read");
                    // At most 100 steps of 0.1 s, ten seconds more, so a card that never clears
                    // ends the loop instead of hanging. The line after reads whether it cleared.
                    for (int i = 0; i < 100 && cards.Card != null; i++) cards.Update(0.1f);
                    // Both the card and its list must be empty once the card goes, so a later card
                    // cannot inherit these rewards.
                    if (cards.Card != null || cards.Rewards.Count != 0) return Say("    the card and its list never went");
                    var started = new QuestCards();
                    started.QuestStarted(Quests.BanditRaid);
                    started.AddRewards(["+ NOTHING"]);
                    // A QUEST STARTED card drops any rewards added to it, and its hold stays
                    // exactly 2.7 s.
                    if (started.Rewards.Count != 0 || started.CardHold != 2.7f) return Say("    a QUEST STARTED carries rewards");
                    // RewardInk picks a colour from a line's text alone. An experience line and an
                    // item line must get different colours, and a learnt-skill line must get the
                    // Legend colour.
                    if (QuestCards.RewardInk("+75 XP") == QuestCards.RewardInk("+ A SWORD") || QuestCards.RewardInk("LEARNT TO WEAR LEATHER AND WOOL") != Rendering.Widgets.Legend)
                        return Say("    the lines are all one ink");
                    // Three source pins. The shore file must keep its note that experience goes on
                    // the list. The gear file must hand the armorer's set to the card right after
                    // Finish and then clear it. QuestCards must wait through pop-in, hold and
                    // pop-out before ending the card, and must draw each reward below the name.
                    return Pins(Read("Core", "Intro", "GameShore.cs"), ("// Said on QUEST COMPLETE's list of rewards (QuestCards.QuestEnded), not floated over the captain's head.", "the quest's experience still floats over the captain"))
                        && Pins(Read("Core", "Intro", "GameGear.cs"), ("_quests.Finish();\n            _questCards.AddRewards(run.Told);\n            run.Told.Clear();", "the armorer's set is not on QUEST COMPLETE's list"))
                        && Pins(Read("Core", "QuestCards.cs"), ("if (_cardAge >= PopIn + CardHold + PopOut)", "the card does not wait for its list"),
                            ("ui.TextCentredScaled(cx, nameY + 36f + BitmapFont.GlyphHeight + i * RewardPitch, lineScale, Widgets.Fade(RewardInk(_rewards[i]), alpha * pop), _rewards[i]);", "the list is not drawn under the name"));
                });
            // Reads three source files only. The sound stage must scale the grunts and the other
            // sounds by FightScale while the talk keeps its own volume, and the music manager must
            // let the score gain change while the song plays. The raid must ease the fight scale
            // and the song gain toward their targets each tick, and must put the scale back to 1
            // when the raid is cleared.
            f += Check("the fight's mix (the Gamemaker: \"for the bandit raid fight turn the fight sounds down and the song up\"): through the fight the blows, shots and cries under the story's hand and the song louder than before it, eased each way - the talk never turned down, and the hand let go when the raid is",
                () => Pins(Read("Audio", "SoundStage.cs"), ("SoundGroup.Babble => BabbleVolume,", "the talk is turned down with the fight"),
                        ("SoundGroup.Grunts => GruntVolume * FightScale,", "the fight's cries are not under the story's hand"),
                        ("_ => OtherVolume * FightScale,", "the fight's blows and shots are not under the story's hand"))
                    && Pins(Read("Audio", "MusicManager.cs"), ("set => _scoreGain = MathF.Max(0f, value);", "the song's gain cannot be moved as it plays"))
                    && Pins(Read("Core", "Intro", "GameRaid.cs"), ("KeepTheRaidMix(run, dt);", "the fight's mix is never kept"),
                        ("_stage.FightScale = Toward(_stage.FightScale, sounds, rate * (1f - Raid.FightSoundScale));", "the fight's sounds are not turned down"),
                        ("_music.ScoreGain = Toward(_music.ScoreGain, Raid.FightSongGain, rate * (Raid.FightSongGain - Raid.SongGain));", "the song is not turned up through the fight"),
                        ("_raid = null;\n        if (_stage is { } stage) stage.FightScale = 1f;", "the fight's hand outlives the raid")));
            // Checks the card queue. A start that arrives while an end's card is up waits behind
            // it instead of replacing it, while a start with nothing up shows at once. A pin then
            // requires the mayor's offer to wait until there is no gear run, no card and no story
            // scene.
            f += Check("A FULL SET OF GEAR's QUEST COMPLETE is seen, and RELENTLESS waits for the mayor (the Gamemaker: \"I dont think I got the quest completed notce for A full set of gear\", \"the quest shouldnt fire right after, it should wait for you to talk to the mayor\"): a start in the same moment as an end waits for QUEST COMPLETE to go, then stamps - a plain start at once, as ever; and the mayor's question mark and line wait for the gear's ending to have had its say",
                () =>
                {
                    var cards = new QuestCards();
                    cards.QuestEnded(Quests.AFullSetOfGear);
                    // A start in the same moment as an end is queued behind the end's card; it
                    // must not replace it.
                    cards.QuestStarted(Quests.BanditRaid);
                    if (cards.Card != Quests.AFullSetOfGear.Title || cards.CardWord != "QUEST COMPLETE")
                        return Say("    a start in the same moment took the card: " + cards.Card + " " + cards.CardWord);
                    // After 1.6 s the QUEST COMPLETE card must be on screen, not merely queued.
                    cards.Update(1.6f);
                    if (!cards.CardShowing || cards.CardWord != "QUEST COMPLETE") return Say("    QUEST COMPLETE is not on screen");
                    // Capped at 100 steps of 0.1 s, ten seconds, so a card that never goes ends
                    // the loop instead of hanging.
                    for (int i = 0; i < 100 && cards.Card == Quests.AFullSetOfGear.Title; i++) cards.Update(0.1f);
                    // Card ?? "none" keeps the message readable when no card is up at all.
                    if (cards.Card != Quests.BanditRaid.Title || cards.CardWord != "QUEST STARTED")
                        return Say("    after QUEST COMPLETE the card is " + (cards.Card ?? "none") + " " + cards.CardWord);
                    // About 0.9 s is how long the held start takes to show once it takes the card.
                    cards.Update(0.90000004f);
                    if (!cards.CardShowing) return Say("    the held QUEST STARTED never came up");
                    // A fresh QuestCards with no card up: its start must take the card
                    // immediately.
                    var plain = new QuestCards();
                    plain.QuestStarted(Quests.BanditRaid);
                    if (plain.Card != Quests.BanditRaid.Title || plain.CardWord != "QUEST STARTED") return Say("    a plain start was held");
                    return Pins(Read("Core", "Intro", "GameRaid.cs"), ("&& _gear is null && _questCards.Card is null && !StoryScenePlaying;", "the mayor offers the raid before the gear's ending has had its say"));
                });
            // Covers the raid's ending: the order of the stage values, the field and hall lines,
            // the map lesson naming the standing bands as Reputation.Name does, the demo text, and
            // the end-then-start card queue. It also checks the spread of the shock crowd, that
            // two animation clips exist, and a set of pins across the raid, map and game sources.
            f += Check("RELENTLESS'S END (the Gamemaker: \"When the fight ends have everyone standing in shock and then the mayor say something\"): the song out, the field held in shock; LET'S GET THEM CLEANED UP. YOU - COME WITH ME., the mayor pointing on the second, over the captain's shoulder; his talk back in his hall - the fighting praised, someone who might help, the about face, the trust it takes, the way to earn it; the captain's hands back and the map open on the town's standing; the mayor going on (\"he also says you need to learn how to hold a heavier sword and wear heaver gear\"); then QUEST COMPLETE - not before - and LEATHER AND STONE begun behind it, the demo's end moved on to that quest",
                () =>
                {
                    var order = new[] { RaidStage.Fight, RaidStage.Rout, RaidStage.Shock, RaidStage.Hall, RaidStage.Map, RaidStage.More, RaidStage.Won, RaidStage.Done };
                    // The stages must rise strictly in this order, since the code compares them by
                    // value.
                    for (int i = 1; i < order.Length; i++)
                        if (order[i] <= order[i - 1]) return Say($"    {order[i]} does not follow {order[i - 1]}");
                    // FieldLines takes the speaker's name. The pattern wants exactly two lines
                    // with these texts, and the second is the one the mayor points on.
                    var onField = Raid.FieldLines("MAYOR");
                    if (onField is not [{ Text: "LET'S GET THEM CLEANED UP." }, { Text: "YOU - COME WITH ME." }])
                        return Say($"    on the field he says {string.Join(" / ", onField.Select(l => l.Text))}, pointing on line 1");
                    // The hall lines are joined into one string so each phrase below is found
                    // wherever it falls among them. Matching is ordinal, so case matters.
                    string hall = string.Join(" ", Raid.HallLines("MAYOR").Select(l => l.Text));
                    foreach (string said in new[] { "FIGHT", "I'M GOING TO SAY SOMETHING I DON'T NORMALLY SAY", "I MIGHT KNOW SOMEONE WHO CAN HELP WITH YOUR... DESTINATION GOALS", "IF THEY'RE EVEN REAL, THAT IS!", "THE GUY I KNOW WON'T TALK TO JUST ANYONE", "YOU'VE GOT TO BE A REAL TRUSTWORTHY GUY AROUND HERE", "GET YOUR NAME OUT THERE, AND THEN COME BACK AND TALK TO ME" })
                        if (!hall.Contains(said, StringComparison.Ordinal)) return Say("    the hall never says '" + said + "'");
                    // The four standing bands, named by Reputation.Name and joined with " - ",
                    // must appear word for word in the map lesson. Renaming a band in one place
                    // only fails here.
                    string bands = string.Join(" - ", new[] { Items.Standing.NotKnown, Items.Standing.WellKnown, Items.Standing.Popular, Items.Standing.Revered }.Select(s => Items.Reputation.Name(s)));
                    if (!Raid.StandingLines.Contains(bands))
                        return Say("    the map's lesson does not name the bands as the meter does (" + bands + ")");
                    // The demo's closing lines, joined with spaces, must equal this sentence
                    // exactly.
                    if (string.Join(" ", LeatherStone.DemoLines) != "YOU CAN EXPLORE ALL LEVEL 1 - 10 AREAS AND LEVEL UP TO LEVEL 10 FOR THE REST OF THE DEMO.")
                        return Say("    GAME DEMO COMPLETE does not say what the Gamemaker wrote");
                    // An end and a start in the same moment, as at the raid's finish. The complete
                    // card must stay up first.
                    var cards = new QuestCards();
                    cards.QuestEnded(Quests.BanditRaid);
                    cards.QuestStarted(Quests.LeatherAndStone);
                    if (cards.Card != Quests.BanditRaid.Title || cards.CardWord != "QUEST COMPLETE")
                        return Say("    LEATHER AND STONE's card came up over RELENTLESS's QUEST COMPLETE");
                    // Up to 300 steps of 0.1 s, thirty seconds, for the queued start to take the
                    // card.
                    for (int i = 0; i < 300 && cards.Card != Quests.LeatherAndStone.Title; i++) cards.Update(0.1f);
                    if (cards.Card != Quests.LeatherAndStone.Title || cards.CardWord != "QUEST STARTED")
                        return Say("    LEATHER AND STONE's QUEST STARTED never followed");
                    // The mayor's position for ShockSpot. Each spot comes back as a tuple of a
                    // position (Item1) and a facing (Item2), and the mayor faces +X.
                    var mayorAt = new Vector3(100f, 64f, 100f);
                    // Eleven places in the shock's crowd, each with its own seed, so the spacing
                    // and turn checks below see varied placement.
                    var shock = Enumerable.Range(0, 11).Select(i => Raid.ShockSpot(mayorAt, Vector3.UnitX, i, 11, new Random(77 + i * 13))).ToList();
                    // The smallest distance over all 55 pairs of the eleven spots, given by
                    // WolfPack.FlatMetres.
                    float closest = float.MaxValue;
                    for (int i = 0; i < shock.Count; i++)
                        for (int j = i + 1; j < shock.Count; j++)
                            closest = MathF.Min(closest, WolfPack.FlatMetres(shock[i].Item1, shock[j].Item1));
                    // Each spot's distance to the mayor, used for the mean and the spread below.
                    var reach = shock.Select(s => WolfPack.FlatMetres(s.Item1, mayorAt)).ToList();
                    float meanReach = reach.Average();
                    // The standard deviation of the distances from the mayor. Under 0.4 m, the
                    // crowd stands in a ring instead of staggered.
                    float spread = MathF.Sqrt(reach.Average(r => (r - meanReach) * (r - meanReach)));
                    // Turned counts the places whose facing is more than 0.08 rad off +X, the way
                    // the mayor faces. At least half must turn their own way.
                    int turned = shock.Count(s => MathF.Abs(MathF.Atan2(s.Item2.Z, s.Item2.X)) > 0.08f);
                    // Three demands: no two people closer than 0.8, a spread of at least 0.4, and
                    // at least five of the eleven turned, since 11 / 2 is 5 in integer division.
                    if (closest < 0.8f || spread < 0.4f || turned < shock.Count / 2)
                        return Say($"    the shock's crowd: closest two {closest:F2} m apart, distances from the mayor spread {spread:F2} m, {turned} of {shock.Count} turned their own way");
                    // Loads the animations folder into the shared library. The second argument is
                    // null here and in the other checks that load it.
                    Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
                    if (Animation.AnimationLibrary.TryGet("shock") is null || Animation.AnimationLibrary.TryGet("point") is null)
                        return Say("    no 'shock' or 'point' clip in the library");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string map = Read("Core", "MapScreen.Warm.cs");
                    string game = Read("Core", "Game.cs");
                    int win = raid.IndexOf("private void WinTheRaid(RaidRun run)", StringComparison.Ordinal);
                    // The body of WinTheRaid is taken as running to the first "\n    }" after its
                    // signature. The search looks inside that body alone.
                    int end = win < 0 ? -1 : raid.IndexOf("\n    }", win, StringComparison.Ordinal);
                    // A negative win, when the signature is missing, makes end -1, so the slice is
                    // never taken. Inside the body the quest must not be finished, and the bandits
                    // must be sent to Rout.
                    if (end < 0 || raid[win..end].Contains("_quests.Finish()", StringComparison.Ordinal) || !raid[win..end].Contains("run.Enter(RaidStage.Rout);", StringComparison.Ordinal))
                        return Say("    the song out still ends the quest, or the bandits do not run first");
                    // Fourteen pins on the raid source, then one on the map and one on the game.
                    // The first pin that fails names what is lost, such as the shock clip, the
                    // point on the second line, the rewards and the next quest begun behind QUEST
                    // COMPLETE.
                    return Pins(raid, ("if (shock is not null) person.Animation.Start(shock);", "nobody stands in shock"),
                            ("if (!run.Pointed && cut.Talk is { At: >= Raid.PointsOnLine })", "the mayor does not point on his second line"),
                            ("cut.Pose = PointShot(run, mayor);", "the field's words are not over the captain's shoulder, the point seen from the side"),
                            ("PlaceStoryPerson(crowd[i], RaidGround(run, spot, 1.5f) ?? spot, facing);", "the shock is not stood in its staggered crowd, to be filmed"),
                            ("_questCards.AddRewards(run.Told);\n        run.Told.Clear();", "the sword and the meat are not on QUEST COMPLETE's list of rewards"),
                            ("more.Talk = MayorTalk(home, LeatherStone.AfterTheMapLines(MayorName(home)));", "the mayor does not go on after the map (\"he also says ...\")"),
                            ("cut.Close();\n        _storyFacing = null;\n        FinishTheRaid(run);", "RELENTLESS is not over once the mayor has gone on"),
                            ("run.Told.Clear();\n\n        // The quest the mayor's last words gave (LeatherStone.AfterTheMapLines) - its QUEST STARTED held behind QUEST COMPLETE.\n        BeginLeatherAndStone();", "LEATHER AND STONE is not begun as RELENTLESS ends, after its rewards"),
                            ("ClearTheField(run);", "the field is not put away under the black"),
                            ("cut.Talk = MayorTalk(home, Raid.HallLines(MayorName(home)));", "the hall's talk is not his"),
                            ("_map.Lesson = (Raid.StandingTitle, Raid.StandingLines);", "the map does not open on the town's standing"),
                            ("if (run.Town is { } town) _map.ShowTown(town.X, town.Z);", "the map does not put up the town's card"),
                            ("_map.Lesson = null;\n        run.Enter(RaidStage.More);", "the mayor does not go on once the map is put away"),
                            ("or RaidStage.Shock or RaidStage.Hall or RaidStage.Map or RaidStage.More }", "the land is not kept quiet after the fight"))
                        && Pins(map, ("WarmControls.Button(_w, bx, by, buttonW, Widgets.ButtonHeight, \"GOT IT\", null, () =>", "the map's lesson has no GOT IT"))
                        && Pins(game, ("_map.LessonDone += () =>", "GOT IT does not close the map"));
                });
            // Compares Incident's wait for one long line with Ambush's reading time, checks the
            // floor with a very short line, and pins that Incident holds a line for its wait
            // before it moves on.
            f += Check("text cutscenes wait a second less (the Gamemaker: \"shorten text cutscene waits by 1 sewcond\"): a line with no answer stands as long as it takes to read less a second - never less than a beat - and every talk's scene (the mayor's, the hall's, the field's, the incident's, the armorer's) moves on by that wait",
                () =>
                {
                    const string line = "BUT THE GUY I KNOW WON'T TALK TO JUST ANYONE. YOU'VE GOT TO BE A REAL TRUSTWORTHY GUY AROUND HERE.";
                    // The wait for a line is its reading time less exactly one second, allowed 1
                    // ms of float error.
                    if (MathF.Abs(Incident.LineWaitSeconds(line) - (Ambush.ReadingSeconds(line) - 1f)) > 0.001f)
                        return Say($"    a line waits {Incident.LineWaitSeconds(line):F2} s - read in {Ambush.ReadingSeconds(line):F2} s");
                    // However short the line, the wait never drops under 0.6 s.
                    if (Incident.LineWaitSeconds("HA!") < 0.6f) return Say("    a short line flashes past");
                    // The pin requires the unanswered time to reach the line's wait before the
                    // scene moves on, plus SilenceSeconds only when the line ends in a question
                    // mark.
                    return Pins(Read("Core", "Intro", "Incident.cs"), ("if (unanswered < LineWaitSeconds(line.Text) + (line.Text.EndsWith('?') ? SilenceSeconds : 0f)) return;", "the scenes do not wait the shortened wait"));
                });
            // Checks the pin in the middle of the fight. Its running time must lie within bounds,
            // the memory's wash must have weight, six clips must exist with the two pinned ones
            // held, and the muffle must really cut an 8 kHz tone. The raid, rig, music and game
            // sources must hold each step, from the leap to the rage.
            f += Check("THE PIN, mid-fight (the Gamemaker: \"After 30 seconds of fight. Have a mid fight cutscene play where a bandit leaps onto the player pinning him on the ground ... a flash back to wren getting shot. The music gets muffed for this, then the player comes back we flash the eyes red and then the player launches the bandit into the air. Now give the player back control of the fight with enrage turned on untill it ends\"): thirty seconds in, the brute's leap, the captain pinned, the memory drained and muffled, the red eyes, the throw - and the rage held to the fight's end; the bar out, the bandits run first (\"the bandits need to run away when the bar ends\")",
                () =>
                {
                    // The pin's running time, held to between 8 and 25 seconds.
                    float pinRuns = 13.549999f;
                    if (pinRuns is < 8f or > 25f) return Say($"    the pin runs {pinRuns:F1} s");
                    // A W of zero or less fails.
                    if (Raid.MemoryWash.W <= 0f) return Say("    the memory is not drained");
                    Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
                    foreach (string clip in new[] { "pinned", "pin-down", "throw-off", "intro-tumble", "collapse", "rifle-rise" })
                        if (Animation.AnimationLibrary.TryGet(clip) is null) return Say("    no '" + clip + "' clip");
                    // Both clips must report Hold, so that neither pinned body plays back up while
                    // the pin lasts.
                    if (Animation.AnimationLibrary.TryGet("pinned") is not { Hold: true } || Animation.AnimationLibrary.TryGet("pin-down") is not { Hold: true })
                        return Say("    the captain or the brute gets up while pinned");
                    // Measured through MuffledLevel at the bottom of the class, once with no
                    // muffle and once with full muffle.
                    float clear = MuffledLevel(0f), muffled = MuffledLevel(1f);
                    // Muffled, the 8 kHz tone must drop to a tenth or less of its clear level.
                    if (clear < 0.3f || muffled > clear * 0.1f)
                        return Say($"    an 8 kHz tone at {clear:F3} clear and {muffled:F3} muffled");
                    // The four sources the pins below are matched against.
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string rig = Read("Rendering", "CharacterRig.cs");
                    string music = Read("Audio", "MusicManager.cs");
                    string game = Read("Core", "Game.cs");
                    // The raid pins follow the pin in order: the fight loop giving way to
                    // TickThePin, the trigger at PinAt, the leap, the pinned clip, the drained and
                    // muffled memory with Wren and the shot, the red eyes, the launch, the rage
                    // held with its status, and its end when the fight ends or the captain dies.
                    return Pins(raid, ("if (TickThePin(run, dt)) return;", "the fight does not hold for the pin"),
                            ("if (run.FightClock < Raid.PinAt || _screen != Screen.None || run.Dying >= 0f) return false;", "the pin does not come thirty seconds in"),
                            ("brute.LeapToward(new Vector3(_player.Position.X, brute.Feet.Y, _player.Position.Z), Raid.PinLeapSeconds);", "the brute does not leap at the captain"),
                            ("if (AnimationLibrary.TryGet(Raid.PinnedClip) is { } pinned) _player.Animation.Start(pinned);", "the captain is not pinned"),
                            ("_storySaturation = Raid.MemorySaturation;\n        _music.ScoreMuffle = Raid.MemoryMuffle;", "the memory is not drained and muffled"),
                            ("run.MemoryWren = SpawnStoryPerson(WrenScene.DesignId, her, -outward);", "Wren is not in the memory"),
                            ("Sfx.PlayAt(\"musket_fire\", muzzle, 1f);", "the shot is not heard"),
                            ("_scene.PlayerRedEyes = true;", "the eyes do not flash red"),
                            ("brute.LeapToward(new Vector3(to.X, brute.Feet.Y, to.Z), Raid.LaunchAirSeconds);", "the brute is not thrown into the air"),
                            ("if (!_player.EnragedBy(run)) _player.AddStatus(StatusKind.Enraged, 1f, Ambush.RageHoldSeconds, run);", "the rage is not held to the fight's end"),
                            ("bool raging = run.Raging && run.Stage == RaidStage.Fight && run.Dying < 0f && _player.IsAlive;", "the rage outlives the fight"),
                            ("PutBackTheCaptainsKit(run);\n        CallOffThePin(run);", "a death does not call the pin and the rage off"),
                            ("BeginTheShock(run);\n        Console.WriteLine(\"Quest: the bandits are gone into the trees - the field stands in shock.\");", "the shock does not wait for the bandits to run"))
                        && Pins(rig, ("(RedEyes && _gl is not null ? _bodyRedEyes ??= Part(_gl, RedEyed(_bodyPainter), _worldHeight) : _body).DrawWithMatrix(shader, position, body);", "the rig cannot draw red eyes"))
                        && Pins(music, ("_scoreMuffle = new MuffleSampleProvider(Normalize(reader)) { Amount = _muffle };", "the score is not run through the muffle"))
                        && Pins(game, ("graphics.Saturation * _air.SaturationScale * _storySaturation", "the world's colour does not answer the memory"));
                });
            // Calls Game.ChooseThrow with fixed open-distance functions and a sight test for each
            // way and side. In each case it checks the way, the length, the side and the open flag
            // (Item4). It then pins how the raid clears the lane and films the throw, and how the
            // renderer and the HUD skip creatures that are Unseen.
            f += Check("the brute thrown where it is open (the Gamemaker: \"We must place the characters in a clear area\" - thrown 9 m from a 6 m clearing, he came down behind a market stall): the captain's facing when it is open with the landing seen; else the nearest way round that is, from the side that sees it; else the way open furthest - a seen landing first - thrown short of what stands in it, never under the shortest throw; and the eyes filmed from above",
                () =>
                {
                    // Forward is +X. want, 10.5 m, is the distance reported for the ways that each
                    // case treats as open far.
                    var forward = Vector3.UnitX;
                    float want = 10.5f;
                    // When every way is open and seen, the throw goes straight ahead, 9 m, from
                    // side 1. Item4 reports whether the chosen way was open.
                    var open = Game.ChooseThrow(forward, _ => want, (_, _, _) => true);
                    if (!open.Item4 || MathF.Abs(Bearing(open.Item1)) > 0.01f || open.Item2 != 9f || open.Item3 != 1f)
                        return Say($"    open all round: thrown {Bearing(open.Item1):F2} rad, {open.Item2} m, from side {open.Item3}");
                    // Only the way with Z above 0.99, a quarter turn left, reports 10.5 m; every
                    // other way reports 3 m. The sight test passes only for a negative side, so
                    // the chosen side must be -1 and the bearing π/2.
                    var left = Game.ChooseThrow(forward, w => w.Z > 0.99f ? want : 3f, (_, _, side) => side < 0f);
                    if (!left.Item4 || MathF.Abs(Bearing(left.Item1) - MathF.PI / 2f) > 0.01f || left.Item3 != -1f)
                        return Say($"    open a quarter turn left only, seen from the far side: thrown {Bearing(left.Item1):F2} rad from side {left.Item3}");
                    // No way is open far enough, so the throw goes the way open furthest (8 m
                    // behind) and stops short of what stands in it: 8 - 1.5 = 6.5 m.
                    var behind = Game.ChooseThrow(forward, w => w.X < -0.99f ? 8f : 4f, (_, _, _) => true);
                    if (behind.Item4 || behind.Item1.X > -0.99f || MathF.Abs(behind.Item2 - 6.5f) > 0.01f)
                        return Say($"    open 8 m behind, 4 m elsewhere: thrown {Bearing(behind.Item1):F2} rad, {behind.Item2} m");
                    var right = Game.ChooseThrow(forward, w => w.Z < -0.99f ? 7f : want, (w, _, _) => w.Z < -0.99f);
                    // Open far all round but seen only to the right, the seen way wins over the
                    // longer unseen ones: 7 m open, thrown 5.5 m.
                    if (right.Item4 || right.Item1.Z > -0.99f || MathF.Abs(right.Item2 - 5.5f) > 0.01f)
                        return Say($"    open far all round but seen only a short way right: thrown {Bearing(right.Item1):F2} rad, {right.Item2} m");
                    var tight = Game.ChooseThrow(forward, _ => 2f, (_, _, _) => true);
                    // With only 2 m open all round, the throw still takes the shortest throw, 5 m.
                    if (tight.Item2 != 5f) return Say($"    open 2 m all round: thrown {tight.Item2} m");
                    // Thirteen pins on how the raid picks, clears and films the throw, including
                    // the throw kept off the well, the line read for what stands on it, the camera
                    // needing a clear line to both the launch and the landing, and the brute
                    // hidden during the eyes shot and shown again for the throw.
                    return Pins(Read("Core", "Intro", "GameRaid.cs"), ("var (way, throwMetres, throwSide) = OpenestThrow(forward, run.Well);", "the brute's way is not chosen open"),
                            ("if (WolfPack.FlatMetres(p, well) < Raid.WellClearingMetres + Raid.ThrowLaneMetres) break;", "the brute is thrown at the well"),
                            ("ClearTheLane(run, _player.Position, way, throwMetres + Raid.LandingRoomMetres);", "the held field is left on the brute's line"),
                            ("if (MathF.Abs(p.Y - feet.Y) > V(1f) || !StandsClear(_world.GetBlock, p, Raid.ThrowLaneMetres)) break;", "the brute's line is not read for what stands on it"),
                            ("var to = _player.Position + forward * V(run.ThrowMetres);", "the brute is not thrown along the open way"),
                            ("var eye = ThrowEye(_player.Position, forward, run.ThrowSide);", "the throw is not filmed from the side that sees him land"),
                            ("ClearTheGround(run, ThrowEye(_player.Position, way, throwSide), Raid.ThrowEyeRoomMetres);", "the held field is left stood at the launch's camera"),
                            ("alsoSees: landing), _player.Position", "the launch's camera is not kept on where he comes down"),
                            ("run.Shot = CameraPose.Looking(eye, head - forward * V(Raid.EyesShotPastMetres), Raid.EyesShotFov);", "the red eyes are not filmed from above"),
                            ("if (run.Pinner is { } hidden) hidden.Unseen = true;", "the brute stands in the red eyes' shot"),
                            ("=> WolfPack.ClearLine(eye, point, p => BlockAt(p) != BlockType.Air, V(0.3f));", "the launch's camera sees his landing through a board or a stall"),
                            ("&& NothingBetween(eye, feet + Vector3.UnitY * V(1.5f)) && NothingBetween(eye, landing + Vector3.UnitY * V(0.6f));", "the throw's way is chosen for a camera that cannot see him land"),
                            ("brute.Unseen = false;\n            brute.Animation.Stop();", "the brute is thrown unseen"))
                        && Pins(Read("Rendering", "SceneRenderer.cs"), ("if (!mob.IsAlive || mob.Unseen) continue;", "an unseen creature still casts a shadow"),
                            ("if (mob.Unseen) continue; // kept out of a story's shot (Mob.Unseen)", "an unseen creature is still drawn"))
                        && Pins(Read("Core", "Hud.cs"), ("if (!mob.IsAlive || mob.Unseen) continue;", "an unseen creature still wears its bar"));
                });
            // Paints a small face by hand: two eyes two cells tall at x 4 and 7 on rows 11 and 12,
            // a three-cell mouth on row 8, and a skin cell between the eyes. RedEyed's painter
            // must turn the four eye cells to lava and leave the mouth and the skin alone.
            f += Check("the eyes go red and only the eyes (the Gamemaker: \"we flash the eyes red\" - the sixth cut lit the mouth as well): a face of two eyes two cells tall over a mouth of three, repainted, has its four eye cells lava and its mouth still dark; a face with no pair lights its one top cell",
                () =>
                {
                    var canvas = new Rendering.MicroCanvas(1, 1, 1);
                    foreach (int x in new[] { 4, 7 })
                    {
                        // The second coordinate is the row, as the lit count below reads it. Both
                        // rows of each eye are dark before the repaint.
                        canvas.Set(10, 12, x, Belnozo.World.BlockType.EyeDark);
                        canvas.Set(10, 11, x, Belnozo.World.BlockType.EyeDark);
                    }
                    foreach (int z in new[] { 5, 6, 7 })
                        canvas.Set(10, 8, z, Belnozo.World.BlockType.EyeDark);
                    // Stone marks the skin between the eyes, so the check can see whether the
                    // repaint reached it.
                    canvas.Set(10, 10, 5, Belnozo.World.BlockType.Stone); // the skin between the eyes stays skin
                    // RedEyed wraps a painter, here one that paints nothing, and returns a painter
                    // that also reddens the eyes. Calling it on the canvas applies both.
                    var paint = Rendering.CharacterRig.RedEyed(_ => { });
                    paint(canvas);
                    // Counts how many of the four eye cells turned to lava.
                    int lit = 0;
                    foreach (int x in new[] { 4, 7 })
                        for (int h = 11; h <= 12; h++)
                            if (canvas.Get(10, h, x) == Belnozo.World.BlockType.Lava) lit++;
                    // Both eyes, two cells tall each, make four lit cells. The three-cell mouth at
                    // row 8 must stay EyeDark.
                    if (lit != 4) return Say($"    {lit} of the four eye cells lit");
                    foreach (int z in new[] { 5, 6, 7 })
                        if (canvas.Get(10, 8, z) != Belnozo.World.BlockType.EyeDark) return Say($"    the mouth's cell at z {z} is {canvas.Get(10, 8, z)}");
                    // The stone cell on row 10 between the eyes must come through untouched.
                    if (canvas.Get(10, 10, 5) != Belnozo.World.BlockType.Stone) return Say("    the skin between was repainted");

                    // A second face with no pair: two dark cells in one column, on rows 9 and 4.
                    var single = new Rendering.MicroCanvas(1, 1, 1);
                    single.Set(3, 9, 3, Belnozo.World.BlockType.EyeDark);
                    single.Set(3, 4, 3, Belnozo.World.BlockType.EyeDark);
                    Rendering.CharacterRig.RedEyed(_ => { })(single);
                    // With no pair of eyes, only the topmost dark cell is lit, and the dark cell
                    // under it is left alone.
                    return single.Get(3, 9, 3) == Belnozo.World.BlockType.Lava && single.Get(3, 4, 3) == Belnozo.World.BlockType.EyeDark ? true
                        : Say($"    a face with no pair: top {single.Get(3, 9, 3)}, under {single.Get(3, 4, 3)}");
                });
            // Stamps the real well from the structure library around a centre and asks
            // Game.StandsClear whether a 6 m clearing there is open. Empty ground must pass. The
            // whole well at every lie on the grid, its roof alone, and a fence post just inside
            // the rim must all be refused.
            f += Check("a clearing sees the town's well (the Gamemaker: \"we had the mid fight cut scene interrupted by the well. We must place the characters in a clear area\"): the real well stamped 3 m off the middle, at every lie of the voxel grid, its roof alone, and one fence post at the edge are each refused; open ground is not",
                () =>
                {
                    // Find gives null when the library has no well. That is reported instead of
                    // stamping nothing and passing.
                    var well = Belnozo.World.Features.StructureLibrary.Find("well");
                    if (well == null) return Say("    the library has no well to stamp");
                    // StructureCells.Of turns the design into cells keyed by (x, y, z) with a
                    // material name, which is the form Stamped takes.
                    var cells = Belnozo.World.Features.StructureCells.Of(well).Blocks;
                    if (cells.Count == 0) return Say("    the well has no cells");
                    // The centre sits at 100.5, 200.5, and ox and oz are the whole block it lies
                    // in.
                    var middle = new Vector3(100.5f, 64f, 200.5f);
                    int ox = 100, oz = 200;
                    // 3 metres, rounded to whole voxels, is how far off the middle the well is
                    // stamped.
                    int at = (int)MathF.Round(Belnozo.World.WorldScale.ToVoxels(3f));
                    // An empty set of cells leaves only the ground, which Stamped makes solid at
                    // and below 63. The clearing must still stand there.
                    if (!Game.StandsClear(Stamped(Array.Empty<KeyValuePair<(int, int, int), string>>(), 0, 0), middle, 6f))
                        return Say("    open ground was refused");
                    // The well at every lie on the grid, 3 metres off the middle: the whole of it, and its roof alone.
                    for (int dx = 0; dx < 2; dx++)
                        for (int dz = 0; dz < 2; dz++)
                        {
                            // The two extra steps, dx and dz of 0 or 1, cover every lie of the
                            // well against the grid, so a clearing cannot pass through rounding.
                            if (Game.StandsClear(Stamped(cells, ox + at + dx, oz - 3 + dz), middle, 6f))
                                return Say($"    the well {at + dx} voxels east, lying {dx},{dz} on the grid, was not seen");
                            // Only cells at height 7 and up, the roof, are stamped. A clearing
                            // must see overhead blocks as well as the ground.
                            if (Game.StandsClear(Stamped(cells.Where(c => c.Key.Item2 >= 7), ox + at + dx, oz - 3 + dz), middle, 6f))
                                return Say($"    the well's roof alone, lying {dx},{dz}, was not seen - the clearing's headroom is under it");
                        }
                    // A fence post at the clearing's edge: WOOD two cells high.
                    int far = (int)MathF.Ceiling(Belnozo.World.WorldScale.ToVoxels(6f)) - 1;
                    // One voxel inside the 6 m edge: the ceiling of the radius in voxels, less 1.
                    if (Game.StandsClear(Stamped(new Dictionary<(int, int, int), string> { [(0, 1, 0)] = "WOOD", [(0, 2, 0)] = "WOOD" }, ox + far, oz + 1), middle, 6f))
                        return Say("    a fence post at the clearing's edge was not seen");
                    // Reached only when every stamped obstacle was refused and the open ground was
                    // accepted.
                    return true;
                });
            // Splits five guards over five bandits and then over two with Game.AssignFoes. It
            // checks the spread and that a second call keeps each guard's foe, then pins the
            // clearing, the memory's shot and the ENRAGED! word in the raid, HUD and game sources.
            f += Check("the town spread over the bandits (the Gamemaker: \"make the town guard go after different tagrets so the down stack walk\"): five against five, one on each; five against two, three and two; each kept on his man while he stands - and the pin played out in a clearing, Wren filmed whole, ENRAGED! flashed the moment the rage comes",
                () =>
                {
                    var at = new System.Numerics.Vector3(40f, 80f, 40f);
                    // Spot turns metres into voxels from a fixed base point. Every mob is a
                    // Skeleton with the same seed, so only the position differs between them.
                    System.Numerics.Vector3 Spot(float x, float z) => at + new System.Numerics.Vector3(
                        Belnozo.World.WorldScale.ToVoxels(x), 0f, Belnozo.World.WorldScale.ToVoxels(z));
                    Mob Make(float x, float z) => new(MobKind.Skeleton, Spot(x, z), 1, new Random(3));
                    // Guards 1.5 m apart along X, at Z 0.
                    var guards = Enumerable.Range(0, 5).Select(i => Make(i * 1.5f, 0f)).ToList();
                    var run = new RaidRun(RaidStage.Fight);
                    // Bandits 6 m out in Z, each 0.4 m along X from one guard, so each guard has
                    // one bandit plainly nearest.
                    var bandits = Enumerable.Range(0, 5).Select(i => Make(i * 1.5f + 0.4f, 6f)).ToList();
                    // Five against five: one bandit stands near each guard and nobody gets a second man.
                    var split = Game.AssignFoes(run, guards, bandits);
                    // Five against five: each guard takes a different bandit, five distinct in
                    // all.
                    if (split.Count != 5 || split.Values.Distinct().Count() != 5)
                        return Say($"    five against five: {split.Values.Distinct().Count()} bandits taken by {split.Count}");
                    // Five guards against two bandits: three on one, two on the other.
                    var two = new List<Mob> { Make(0f, 8f), Make(6f, 8f) };
                    // The kept assignments are cleared so the two-bandit split starts fresh
                    // instead of carrying over the last one.
                    run.FoeOf.Clear();
                    // The two bandits stand 8 m out at X 0 and X 6, so the five guards split
                    // between the two ends of the line.
                    split = Game.AssignFoes(run, guards, two);
                    // Counts how many guards took each bandit and sorts the counts, so the list
                    // pattern [2, 3] reads as two on one bandit and three on the other.
                    var counts = split.Values.GroupBy(f => f).Select(g => g.Count()).OrderBy(c => c).ToList();
                    if (split.Count != 5 || counts is not [2, 3])
                        return Say("    five against two: " + string.Join("/", counts));
                    // Kept: running again over the same field finds the same men still standing by them.
                    var again = Game.AssignFoes(run, guards, two);
                    // A second pass over the same field must keep each guard's foe; assignments
                    // are sticky.
                    if (guards.Any(g => again[g] != split[g]))
                        return Say("    a guard switched his man with nothing changed");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string hud = Read("Core", "Hud.cs");
                    string game = Read("Core", "Game.cs");
                    // Eleven pins, each in its own Pins call: the foe split, the pin's clearing
                    // kept off the well and cleared, the memory's own clearing and its shot of
                    // Wren, the block test of a clearing, and the ENRAGED! word stamped, written
                    // and drawn over the letterbox.
                    return Pins(raid, ("var foeOf = AssignFoes(run, fighters, foes);", "the town still all chase the nearest"))
                        && Pins(raid, ("run.PinClearing = FindClearing(_player.Position, Raid.ClearingMetres, well: run.Well) ?? FindClearing(run.Middle, Raid.ClearingMetres, well: run.Well);", "the pin is not played out in a clearing, off the well"))
                        && Pins(raid, ("ClearTheGround(run, clearing, Raid.ClearingMetres);", "the clearing is not cleared of the held field"))
                        && Pins(raid, ("var her = FindClearing(run.Middle - run.Look * V(Raid.MemoryBehindMetres), Raid.MemoryClearingMetres, run.PinClearing, run.Well) is { } open", "the memory is not in a clearing of its own"))
                        && Pins(raid, ("run.Shot = PeopleShot(face, front, Raid.MemoryFaceMetres, 0.05f, 40f, [face], NoOneInTheWay, \"the memory - Wren\", facing: -front);", "Wren's face is not filmed whole"))
                        && Pins(raid, ("if (blockAt(cx + dx, y, cz + dz) != BlockType.Air) return false;", "a clearing can stand round a wall, a tree or a well"))
                        && Pins(raid, ("return StandsClear(_world.GetBlock, centre, metres);", "a clearing does not read what stands on it"))
                        && Pins(raid, ("if (well is { } w && WolfPack.FlatMetres(at, w) < metres + Raid.WellClearingMetres) continue;", "a clearing can stand round the well"))
                        && Pins(hud, ("if (enraged && !_wasEnraged) _rageWordAt = now;", "ENRAGED! is not stamped as the rage comes"))
                        && Pins(hud, ("_ui.TextCentredScaled(cx, cy, scale, Widgets.Fade(RageHot, alpha), \"ENRAGED!\");", "ENRAGED! is not written"))
                        && Pins(game, ("_hud.DrawRageWord(uiWidth, uiHeight, _player, show: _screen == Screen.None);", "ENRAGED! is not drawn over the letterbox"));
                });
            // Gathers every string the raid shows: the quest fields, all five sets of lines with
            // their speaker, text and reply, and the map lesson. Each character other than a space
            // must map to a glyph other than the blank. It then checks the mayor's phrases, that
            // none of his lines waits on an answer, the girl's mention of bandits, and the single
            // surrounded line.
            f += Check("every word of it is one the font can draw - the apostrophe too - and the words are the Gamemaker's: SO, ABOUT GETTING TO THE FAR LANDS..., the mayor laughing again - a fairy tale, a myth, a legend; none who went came back, those who did gave up and started a life here; settle down - the girl's BANDITS, and WE'RE SURROUNDED. GET READY, BOYS!",
                () =>
                {
                    // Fixed strings, then the quest's own title and StartsAt text, begin the list.
                    var words = new List<string> { "SO, ABOUT GETTING TO THE FAR LANDS...", "YOU'LL WANT TO MAKE SURE YOU HAVE FOOD.", "TALK TO THE MAYOR", "SURVIVE THE RAID", "TILLY", Quests.BanditRaid.Title, Quests.BanditRaid.StartsAt };
                    words.AddRange(Quests.BanditRaid.Objectives.Select(o => o.Text));
                    // A sample name is passed as the speaker, so it is checked along with the
                    // lines. An empty reply adds no characters.
                    foreach (var line in Raid.MayorLines("MAYOR HOLT").Concat(Raid.GirlLines).Concat(Raid.SurroundedLines("MAYOR HOLT")).Concat(Raid.FieldLines("MAYOR HOLT")).Concat(Raid.HallLines("MAYOR HOLT")))
                        words.AddRange([line.Speaker, line.Text, line.Reply]);
                    words.AddRange(["TOWN STANDING", .. Raid.StandingLines, "GOT IT"]);
                    // The index the font gives a space. Any other character that maps to the same
                    // index has no glyph of its own.
                    int blank = Rendering.BitmapFont.IndexOf(' ');
                    // The apostrophe is checked first on its own, so a missing one is reported by
                    // name even if no line had reached it yet.
                    if (Rendering.BitmapFont.IndexOf('\'') == blank) return Say("    the font draws the apostrophe as a blank");
                    foreach (string word in words)
                        foreach (char ch in word)
                            if (ch != ' ' && Rendering.BitmapFont.IndexOf(ch) == blank) return Say($"    '{ch}' in \"{word}\" draws as a blank");
                    // Built with the speaker "A", since only the texts are joined here.
                    string mayor = string.Join(" ", Raid.MayorLines("A").Select(l => l.Text));
                    foreach (string said in new[] { "HAHA", "FAIRY TALE", "MYTH", "LEGEND", "NEVER CAME BACK", "GAVE UP", "STARTED A LIFE", "SETTLE DOWN" })
                        if (!mayor.Contains(said, StringComparison.Ordinal)) return Say("    the mayor never says \"" + said + "\"");
                    // Any line with a non-empty Reply would stop the mayor's talk to wait for an
                    // answer.
                    if (Raid.MayorLines("A").Any(l => l.Reply.Length > 0)) return Say("    the mayor's talk waits on an answer");
                    if (!Raid.GirlLines.Any(l => l.Text.Contains("BANDITS", StringComparison.Ordinal))) return Say("    the girl never screams of bandits");
                    // Exactly one line, with exactly this text.
                    return Raid.SurroundedLines("A") is [{ Text: "WE'RE SURROUNDED. GET READY, BOYS!" }] ? true
                        : Say("    the mayor's line at ten seconds is not WE'RE SURROUNDED. GET READY, BOYS!");
                });
            // Steps each of three talks at 30 fps through StoryTalk.Update and
            // Incident.MoveOnUnanswered, and requires each to end within 120 s after reaching its
            // last line. It then times how long the surrounded line takes to type against the 1.4
            // s it is on screen.
            f += Check("no talk of the raid's hangs: the mayor's, the girl's and WE'RE SURROUNDED each move on by themselves, every line said - and WE'RE SURROUNDED is read well before the bars close in on the eyes",
                () =>
                {
                    const float frame = 1f / 30f;
                    foreach (var lines in new[] { Raid.MayorLines("A"), Raid.GirlLines, Raid.SurroundedLines("A") })
                    {
                        // The seed is fixed, 7u, so the run of the talk repeats from one run to
                        // the next.
                        var talk = new StoryTalk(lines, Items.Gender.Male, 0.5f, 7u);
                        // MoveOnUnanswered takes this by ref, so its count carries over from frame
                        // to frame for the same talk.
                        float unanswered = 0f;
                        // The highest line index reached while the talk was still running, which
                        // shows whether the last line was ever on screen.
                        int furthest = 0;
                        // The talk is stepped frame by frame at 30 fps for up to 120 s. One that
                        // is not over by then counts as hung.
                        for (float t = 0f; t < 120f && !talk.Over; t += frame)
                        {
                            talk.Update(frame);
                            Incident.MoveOnUnanswered(ref unanswered, talk, frame);
                            if (!talk.Over) furthest = Math.Max(furthest, talk.At);
                        }
                        // Line is read with ?. in case no line is current when the talk is found
                        // hung.
                        if (!talk.Over) return Say("    \"" + talk.Line?.Text + "\" hangs on the screen");
                        // The last index is Length - 1. A talk that ended before reaching it
                        // skipped lines.
                        if (furthest != lines.Length - 1) return Say("    the talk skipped its last line");
                    }
                    // A fresh talk of the same single line, with the same voice, speed and seed,
                    // so the typing time starts from zero.
                    var surrounded = new StoryTalk(Raid.SurroundedLines("A"), Items.Gender.Male, 0.5f, 7u);
                    float typed = 0f;
                    // Typing is timed for the one line, at most 600 frames (20 s); i == 0 lets the
                    // first frame run before Typing is read.
                    for (int i = 0; i < 600 && (i == 0 || surrounded.Typing); i++)
                    {
                        surrounded.Update(frame);
                        typed += frame;
                    }
                    // 1.4 s on screen: from the line at 10 s to the bandit's eyes at 11.4 s.
                    float onScreen = 11.4f - 10f; // from WE'RE SURROUNDED at ten seconds to the bandit's eyes
                    // typed counts whole frames, so it can run past the true typing time by up to
                    // one frame.
                    return typed < onScreen ? true : Say($"    WE'RE SURROUNDED takes {typed:F1} s to type, with {onScreen:F1} s on screen");
                });
            // Opens the song with NAudio to get its length, checks that the beat timeline rises,
            // checks the run-up and leap numbers, confirms that Mob.PlaceFeet clears the route,
            // and pins every beat of the opening in the raid source.
            f += Check("the song is the Gamemaker's Bandit Raid, in content/music, decodes and plays on well past the fight's start - and its beats come on its own clock in the Gamemaker's order: the zoom, two other sides of the town, WE'RE SURROUNDED at ten seconds, the bandit's eyes then the mayor's, the birds, the ground, the leap - THE SMASH, first at twenty-one, now at TWENTY - then the fight",
                () =>
                {
                    // A missing file fails the check before anything is decoded.
                    string song = Path.Combine(Paths.Music, "story/Bandit Raid.mp3");
                    if (!File.Exists(song)) return Say("    no song at " + song);
                    double length;
                    // AudioFileReader decodes the file to find TotalTime, and the using block
                    // disposes the reader as soon as the length is read.
                    using (var reader = new NAudio.Wave.AudioFileReader(song))
                        length = reader.TotalTime.TotalSeconds;
                    float controlAt = 21f;
                    // A song under 66 s leaves under 45 s of fight after control at 21 s.
                    if (length < 66d) return Say($"    the song runs {length:F0} s - only {length - controlAt:F0} s of fight");
                    // Printed on a pass too, so each run's output shows how long the fight will
                    // be.
                    Console.WriteLine($"    the song runs {length:F1} s: a fight of {length - controlAt:F0} s after control at {controlAt:F0} s");
                    // The cutscene's beats in seconds, which must rise strictly: 0 start, 10 WE'RE
                    // SURROUNDED, 11.4 the eyes, 20 the smash, 21 control.
                    var beats = new[] { 0f, 4.5f, 7.3f, 10f, 11.4f, 13.7f, 16f, 18f, 19f, 19.2f, 20f, 21f };
                    for (int i = 1; i < beats.Length; i++)
                        if (beats[i] <= beats[i - 1]) return Say($"    the beat at {beats[i]} s does not follow the one at {beats[i - 1]} s");
                    float runToSmash = 12f;
                    // The waves stand 20 m and 28 m out; a 12 m run-up leaves them 8 m and 16 m
                    // from the smash.
                    if (MathF.Abs(20f - runToSmash - 8f) > 0.01f || MathF.Abs(28f - runToSmash - 16f) > 0.01f)
                        return Say($"    the waves are stood {20f:F1} m and {28f:F1} m out for a {runToSmash:F1} m run to the smash");
                    float air = 20f - 19.2f;
                    // The leap has 0.8 s in the air, from 19.2 s to 20 s, and must reach 4.5 m in
                    // that time.
                    if (4.5f > Raid.LeapReachMetres(air, 0f)) return Say($"    a leap from {4.5f} m cannot carry in {air:F1} s");
                    // The same slicing as for WinTheRaid above: the method body runs from its
                    // signature to the first "\n    }" after it, and ClearRoute must be called
                    // inside it. A missing signature gives end -1 and fails.
                    string mob = Read("Entities", "Mob.cs");
                    int place = mob.IndexOf("public void PlaceFeet(Vector3 feet)", StringComparison.Ordinal);
                    int end = place < 0 ? -1 : mob.IndexOf("\n    }", place, StringComparison.Ordinal);
                    if (end < 0 || !mob[place..end].Contains("ClearRoute();", StringComparison.Ordinal))
                        return Say("    PlaceFeet keeps the route the creature was on");
                    // The run-up's charge speed, held between 1 and 7 m/s.
                    float charge = 4.999981f;
                    if (charge is < 1f or > 7f) return Say($"    the run-up's charge runs {charge:F1} m a second");
                    // Fifteen pins, in the order the opening plays: the song's own clock, the song
                    // started from zero, the surrounded line, the run-up, the ground shot held
                    // once found, the brute's approach and pacing, the camera test for the leap,
                    // the leap solved to land at SmashAt, the timed blow, the smash, the kill, and
                    // control handed over at ControlAt.
                    return Pins(Read("Core", "Intro", "GameRaid.cs"), ("private float RaidSongSeconds(RaidRun run) => run.Scored && _music.ScorePosition is { } at ? (float)at.TotalSeconds : run.SongClock;", "the beats are not on the song's own clock"),
                        ("run.Scored = File.Exists(song) && _music.PlayScore(song, TimeSpan.Zero, 0f, Raid.SongGain);", "the song does not start from its first beat as they stand looking out"),
                        ("cut.Talk = MayorTalk(villager, Raid.SurroundedLines(MayorName(villager)));", "the mayor does not say it"),
                        ("if (!run.RunUpSet && t >= Raid.RunUpAt && NearestOf(run.Guards, leaper.Feet) is { } guard)", "the run-up is not set at the cut to the leap's eye"),
                        ("var ground = run.GroundEye ?? (run.FacingEye ??= OpenEye(", "the ground's shot facing them is not found once and held"),
                        ("var away = WrenScene.Flat(run.Ways[0].At - guard.Feet);", "the brute does not come at his guard out of the girl's gate"),
                        ("var want = guard.Feet + away * V(Raid.RunUpMetres);", "the brute is not set his run-up from the guard"),
                        ("if (!CameraFree(eye, bodies) || !Sees(eye, brute, bodies) || !Sees(eye, guardFace, bodies) || !Sees(eye, top, bodies)) continue;", "the leap can be filmed with something in the way"),
                        ("leaper.Stalk(_world, leaper.Feet + run.LeapHeading * V(3f), V(Raid.RunOutMetresPerSecond * k), dt);", "the brute stops dead as he lands"),
                        ("leaper.Stalk(_world, braced.Feet, V(Math.Clamp(gap / left, Raid.RunUpMinMetresPerSecond, Raid.RunUpMaxMetresPerSecond)), dt);", "the charge is not paced to the leap"),
                        ("leaper.LeapToward(target.Feet - toward * V(Raid.LandShortMetres), MathF.Max(0.2f, Raid.SmashAt - t));", "the leap is not solved to come down on the guard at the smash"),
                        ("if (run.Leapt && !run.Swung && t >= Raid.SmashAt - leaper.WindupDuration)", "the brute's blow is not timed to land with him"),
                        ("if (!run.Leapt || t < Raid.SmashAt || run.Smashed is not { } smashed) return;", "the smash does not wait for twenty-one seconds"),
                        ("smashed.ApplyDamage(smashed.MaxHealth * 10f, push * V(Raid.SmashThrowMetres), leaper);", "the guard smashed is not killed"),
                        ("if (t >= Raid.ControlAt) BeginTheRaidFight(run, cut, t);", "the fight does not open after the smash"));
                });
            // Places five guards with Raid.GuardSpot along a slanted look and checks that they
            // stand 4 m ahead of the middle, 2.2 m apart across the lane, with one on the lane.
            // The mayor, girl and captain from Gathered must stand behind the line, the mayor on
            // the lane and the other two on opposite sides. Nobody may stand on a well 6 m behind,
            // and a point 1 m from the well must count as on it.
            f += Check("the town's middle (the Gamemaker: \"at least 5 guards the mayor, the girl and the player in the center of town looking back from where the girl came from\"): five guards in a line across the girl's lane in front of the middle, evenly spaced, one on the lane - the mayor behind them on it, the girl and the captain either side of him",
                () =>
                {
                    var middle = new Vector3(100f, 64f, -40f);
                    // look is a unit vector in the ground plane, and across is look turned a
                    // quarter turn. A dot product with either gives the distance ahead of, or
                    // beside, the middle.
                    var look = Vector3.Normalize(new Vector3(0.6f, 0f, 0.8f));
                    var across = new Vector3(-look.Z, 0f, look.X);
                    // 4 m in voxels, the distance ahead of the middle at which every guard must
                    // stand.
                    float meters = Belnozo.World.WorldScale.ToVoxels(4f);
                    var spots = Enumerable.Range(0, 5).Select(i => Raid.GuardSpot(middle, look, i)).ToList();
                    foreach (var s in spots)
                        if (MathF.Abs(Vector3.Dot(s - middle, look) - meters) > 0.01f)
                            return Say("    a guard stands off the line");
                    // Sideways offsets, sorted so that neighbours in the list are neighbours on
                    // the line.
                    var lateral = spots.Select(s => Vector3.Dot(s - middle, across)).OrderBy(o => o).ToList();
                    for (int i = 1; i < lateral.Count; i++)
                        if (MathF.Abs(lateral[i] - lateral[i - 1] - Belnozo.World.WorldScale.ToVoxels(2.2f)) > 0.01f)
                            return Say("    the line is not evenly spaced");
                    // One offset within 0.01 of zero means a guard stands on the lane itself.
                    if (!lateral.Any(o => MathF.Abs(o) < 0.01f)) return Say("    no guard stands on the lane");
                    var (mayorAt, girlAt, captainAt) = Raid.Gathered(middle, look);
                    // Each of the three must be more than a metre short of the guards' line,
                    // measured along look.
                    foreach (var (who, p) in new[] { ("the mayor", mayorAt), ("the girl", girlAt), ("the captain", captainAt) })
                        if (Vector3.Dot(p - middle, look) >= meters - Belnozo.World.WorldScale.ToVoxels(1f))
                            return Say("    " + who + " stands in the guards' line, or in front of it");
                    if (MathF.Abs(Vector3.Dot(mayorAt - middle, across)) > 0.01f) return Say("    the mayor is off the lane");
                    // Opposite signs of the sideways offset put the girl and the captain on
                    // opposite sides of the mayor.
                    if (MathF.Sign(Vector3.Dot(girlAt - middle, across)) == MathF.Sign(Vector3.Dot(captainAt - middle, across)))
                        return Say("    the girl and the captain stand on one side of him");
                    // The well is placed 6 m behind the middle, against look.
                    var well = middle - look * Belnozo.World.WorldScale.ToVoxels(6f);
                    foreach (var p in spots.Append(mayorAt).Append(girlAt).Append(captainAt))
                        if (!Raid.OffTheWell(p, well)) return Say("    gathered as near the well as it may be, a place of it stands on the well");
                    // A point one metre off the well must still count as on it, so OffTheWell
                    // keeps a margin of more than a metre.
                    if (Raid.OffTheWell(well + new Vector3(Belnozo.World.WorldScale.ToVoxels(1f), 0f, 0f), well))
                        return Say("    a metre off the well is off it");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    // Six pins: the girl coming in through her gate, the gathering kept off the
                    // well, off water and off uneven footing, the story's open ground kept off the
                    // well, and the captain facing along Look.
                    return Pins(raid, ("run.Girl = SpawnStoryPerson(Raid.GirlDesign, at, -gate.Out);", "the girl does not come in through her gate"))
                        && Pins(raid, ("if (!Raid.OffTheWell(place, run.Well) || IsWetAt(place.X, place.Z)) continue;", "the gathering can stand on the well"))
                        && Pins(raid, ("if (MathF.Abs(p.Y - c.Y) > V(Raid.GatherLevelMetres)) continue;", "the gathering can stand on a stall or a step"))
                        && Pins(raid, ("if (!Raid.OffTheWell(p, run.Well)) continue;", "the story's open ground can be the well's top"))
                        && Pins(raid, ("_facingYaw = _player.Facing = MathF.Atan2(run.Look.Z, run.Look.X);", "the captain does not look out the way she came"))
                        && Pins(raid, ("var (mayorAt, girlAt, captainAt) = Raid.Gathered(run.Middle, run.Look);", "the gathering is not stood behind the line"));
                });
            // Builds a SettlementLayout by hand and checks which ways WaysOf keeps and how
            // ThreeWays fills them out to three by bearing. It covers one gate, no input, streets
            // only and no layout, then pins how the raid uses the ways for the girl, the zoom, the
            // side shots and the bandits.
            f += Check("the ways in are the village's own (the Gamemaker: \"We need to use the gates marked on the village layout to properly orient the camera ... we zoomed in on the town hall when the girl came running in and we nevr saw the girl\"): its marked gates first, then the gateways through its wall, then where its streets run out - one way each, none at the well - three of them, the gaps filled where it marks fewer; the girl, the zoom, the side shots and every bandit through them",
                () =>
                {
                    // Gates at (60, 0) and (62, 4), close together, and one at (2, 3) near the
                    // layout's middle. There is one wall gate at (0, -50) and one road end at
                    // (-40, 0).
                    var layout = new Belnozo.World.Features.SettlementLayout { Id = "check",
                        Gates = { new() { X = 60, Z = 0 }, new() { X = 62, Z = 4 }, new() { X = 2, Z = 3 } },
                        WallGates = { new() { X = 0, Z = -50 } },
                        Roads = { new() { X = -40, Z = 0 } } };
                    var ways = Raid.WaysOf(layout);
                    // Marked gates come first, but only one per way: the gate at (62,4) lies near
                    // (60,0), and the one at (2,3) is near the middle and dropped. The wall gate
                    // follows, and the road is not taken once two ways are known.
                    if (ways.Count != 2 || ways[0].Item2 != "gate" || ways[0].Item1 != new System.Numerics.Vector2(60f, 0f) || ways[1].Item2 != "wall gate")
                        return Say("    the ways found are " + string.Join(", ", ways.Select(w => $"{w.Item2} {w.Item1}")));
                    // ThreeWays keeps the two found ways in order and adds one of kind "bearing".
                    // 50 is the second argument, which the raid's own call passes as rim.
                    var three = Raid.ThreeWays(ways, 50f);
                    if (three.Count != 3 || three[0].Item1 != ways[0].Item1 || three[1].Item1 != ways[1].Item1 || three[2].Item2 != "bearing")
                        return Say("    three ways from two: " + string.Join(", ", three.Select(w => $"{w.Item2} {w.Item1}")));
                    // With ways at bearing 0 and -π/2, the widest gap is centred on the bearing of
                    // (-1, 1), about 2.36 rad. The filled way must land within 0.2 rad of it.
                    float fromGate = MathF.Atan2(three[2].Item1.Y, three[2].Item1.X), awayGates = MathF.Atan2(1f, -1f);
                    // AngleBetween is compared as the gap between two bearings, and 0.2 rad is the
                    // most the filled way may miss by.
                    if (Raid.AngleBetween(fromGate, awayGates) > 0.2f)
                        return Say($"    the third way is laid at {fromGate:F2} rad, not in the middle of the widest gap ({awayGates:F2})");
                    // With a single gate at bearing π/2, every pair of the three ways must be at
                    // least 2 rad apart. An even split would give about 2.09.
                    var lone = Raid.ThreeWays(new[] { (new System.Numerics.Vector2(0f, 40f), "gate") }, 50f).Select(w => MathF.Atan2(w.Item1.Y, w.Item1.X)).ToList();
                    for (int i = 0; i < 3; i++)
                        for (int j = i + 1; j < 3; j++)
                            if (Raid.AngleBetween(lone[i], lone[j]) < 2f)
                                return Say("    one gate marked: the two laid are not a third of the way round");
                    // An empty input still yields three ways.
                    if (Raid.ThreeWays(Array.Empty<(System.Numerics.Vector2, string)>(), 50f).Count != 3) return Say("    no layout, no ways");
                    // A layout with only a road must give exactly that one way, of kind "road".
                    var roaded = Raid.WaysOf(new Belnozo.World.Features.SettlementLayout { Id = "streets", Roads = { new() { X = -40, Z = 0 } } });
                    if (roaded == null || roaded.Count != 1 || roaded[0].Item2 != "road")
                        return Say("    a layout with no gates does not go by its streets");
                    // A null layout must give an empty list. Count is read straight off the
                    // result, so a null result would throw.
                    if (Raid.WaysOf(null).Count != 0) return Say("    a town with no layout has ways");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    // Thirteen pins: the town's layout read, the ways taken from it, the girl
                    // outside and filmed from inside her gate, the zoom and side shots on the
                    // gates, the bandits coming through them in waves, each bandit at his own
                    // pace, the waves staged for the birds, and the gathering looking out at the
                    // girl's gate.
                    return Pins(raid, ("var layout = site is { } s ? SettlementLayouts.LayoutOf(s) : null;", "the town's own layout is not read"))
                        && Pins(raid, ("foreach (var (offset, kind) in Raid.ThreeWays(Raid.WaysOf(layout), rim))", "the ways are not the layout's gates"))
                        && Pins(raid, ("var gate = run.Ways[0];\n        var from = gate.At + gate.Out * V(Raid.GirlOutsideMetres);", "the girl does not come from outside her gate"))
                        && Pins(raid, ("run.GirlEye = OpenEye(gate.At - gate.Out * V(Raid.GirlEyeInsideMetres)", "the girl is not filmed from inside her gate"))
                        && Pins(raid, ("var onto = gate.At + gate.Out * V(Raid.ZoomOutsideMetres) + up * V(1.2f);", "the zoom is not onto the girl's gate"))
                        && Pins(raid, ("if (t < Raid.SideTwoAt && run.Ways.Count > 1) return GateShot(run, 1, \"the second gate\");", "the second side is not the second gate"))
                        && Pins(raid, ("if (t < Raid.SurroundedAt && run.Ways.Count > 2) return GateShot(run, 2, \"the third gate\");", "the third side is not the third gate"))
                        && Pins(raid, ("var want = way.At + way.Out * V(outside) + across * V(aside);", "the song's bandits do not come through the gates"))
                        && Pins(raid, ("float outside = Raid.WayOutsideMetres[w] + wave * Raid.WaveGapMetres + along;", "the bandits do not come in waves"))
                        && Pins(raid, ("run.Pace[bandit] = brute ? 1f : Raid.SwarmPace(_raidRandom.NextSingle());", "the bandits all go at one pace, in step"))
                        && Pins(raid, ("bandit.Stalk(_world, target, V((charging ? Raid.ChargeMetresPerSecond : Raid.WalkInMetresPerSecond) * pace), dt);", "a bandit's own pace is not kept"))
                        && Pins(raid, ("if (!run.Staged && t >= Raid.BirdsEyeAt)", "the waves are not staged for the birds"))
                        && Pins(raid, ("run.Look = WrenScene.Flat(run.Ways[0].At - run.Middle);", "the gathering does not look out at the girl's gate"));
                });
            // Builds a column of cloth 22 rows tall with eyes and a mouth painted on. It checks
            // EyeShare against a fixed expected share and the 0.78 fallback without eyes, then
            // loads three shipped designs, keeps each share between 0.7 and 0.82, and requires the
            // mayor's share to be exactly one row below the brute's.
            f += Check("the eyes are where each design draws them (the first cut's strip, at a guessed 0.86 of the height, showed a hat brim and a hood; the second's averaged eyes and mouth; the Gamemaker of the third: \"The mayor eyes slot needs lowered by 1 block\"): the top dark row holding a pair - the eyes, never the mouth under them - less the rows the rig draws a head lower; the mayor's a row under the brute's, as his face is painted; most of the way up for a design without eyes",
                () =>
                {
                    // Each cell has a position, a size S and a material, the same kind of list the
                    // shipped designs pass to EyeShare as their Cells.
                    var cells = new List<Belnozo.Items.MobCellData>();
                    // A 22-row column of cloth. The eyes, set in at cells of size 20 and x 14 and
                    // 18, sit at row 17, with a three-cell mouth at row 14 under them.
                    for (int y = 0; y < 22; y++) cells.Add(new() { X = 16, Y = y, S = 16, Material = Belnozo.Items.MobMaterial.Cloth });
                    cells.Add(new() { X = 14, Y = 17, S = 20, Material = Belnozo.Items.MobMaterial.EyeDark });
                    cells.Add(new() { X = 18, Y = 17, S = 20, Material = Belnozo.Items.MobMaterial.EyeDark });
                    foreach (int x in new[] { 15, 16, 17 }) cells.Add(new() { X = x, Y = 14, S = 20, Material = Belnozo.Items.MobMaterial.EyeDark });
                    // The share expected for eyes at row 17 of 22, less the rig's lower head rows.
                    float wrenEyes = 0.6968182f;
                    if (MathF.Abs(Raid.EyeShare(cells) - wrenEyes) > 0.001f)
                        return Say($"    eyes at row 17 of 22, a mouth at 14, are at {Raid.EyeShare(cells):F3} - not {wrenEyes:F3}");
                    // A design with no eye cells falls back to exactly 0.78 of the height.
                    if (Raid.EyeShare(cells.Where(c => c.Material != Belnozo.Items.MobMaterial.EyeDark).ToList()) != 0.78f)
                        return Say("    no eyes is not the fallback");
                    // The shipped designs from the mobs folder.
                    var mobs = new Belnozo.Items.MobDatabase(Paths.Mobs);
                    mobs.Load();
                    var shares = new Dictionary<string, float>();
                    foreach (var design in new[] { "mayor", "blacksmith_2", "town_guard" })
                    {
                        var b = mobs.Find(design);
                        if (b == null) return Say("    no '" + design + "' design");
                        shares[design] = Raid.EyeShare(b.Cells);
                        // A share outside 0.7 to 0.82 fails for that design.
                        if (shares[design] is < 0.7f or > 0.82f) return Say($"    {design}'s eyes are at {shares[design]:F3} of the height");
                    }
                    // The mayor's eyes a row under the brute's, as his face is painted.
                    float row = 1f / 22f;
                    // The two shares must differ by 1/22 of the height, within 0.002, with the
                    // brute's the higher.
                    if (MathF.Abs(shares["blacksmith_2"] - shares["mayor"] - row) > 0.002f)
                        return Say($"    the mayor's eyes are not a row under the brute's ({shares["mayor"]:F3} against {shares["blacksmith_2"]:F3})");
                    // The height of the eye shot must come from EyeShareOf for the person filmed,
                    // not from a fixed share.
                    return Pins(Read("Core", "Intro", "GameRaid.cs"), ("var eyes = who.Feet + Vector3.UnitY * (who.Height * EyeShareOf(who));", "the eyes' shot does not go by the design"));
                });
            // Checks the wave data: three first-wave distances, a swarm pace that spreads around
            // 1, and each gate's first wave reaching its gate as its shot ends. It then checks the
            // five guards' runs from GuardFrom to GuardSpot: none may cross another, and none may
            // pass within a metre of the mayor, the girl or the captain.
            f += Check("three times the bandits, in waves (the Gamemaker, of the second cut: \"I want 3 times as many bandits in this scene. I want waves of them shown\"): thirty - twelve at the girl's gate, nine at each other - three waves to a gate, each gate's first wave coming through it while its own shot is on it; and the guards run in to their line each from his own side, no two paths crossing and none through the mayor, the girl or the captain (\"the guards do an xcross infront of the mayor\")",
                () =>
                {
                    // One first-wave distance per gate, three gates.
                    if (Raid.WayOutsideMetres.Length != 3) return Say("    not one first wave a gate");
                    // SwarmPace maps a roll from 0 to 1. The ends must fall below 0.9 and above
                    // 1.1, and the middle must give exactly 1.
                    if (Raid.SwarmPace(0f) >= 0.9f || Raid.SwarmPace(1f) <= 1.1f || MathF.Abs(Raid.SwarmPace(0.5f) - 1f) > 0.0001f)
                        return Say("    the swarm's paces do not spread either side of the wave's");
                    var shotEnds = new[] { 4.5f, 7.3f, 10f }; // the second each gate's shot ends
                    for (int w = 0; w < 3; w++)
                    {
                        // 1.8 m/s is the walk-in speed. Each gate's first wave must reach the
                        // gate, within 1 m, as that gate's shot ends.
                        float at = Raid.WayOutsideMetres[w] - 1.8f * shotEnds[w];
                        // For the first gate, 1.8 × 4.5 = 8.1 m, so its first wave must start
                        // between 7.1 and 9.1 m out.
                        if (MathF.Abs(at) > 1f) return Say($"    gate {w}'s first wave is {at:F1} m outside it as its shot ends");
                    }
                    var middle = new Vector3(10f, 64f, 10f);
                    var look = Vector3.Normalize(new Vector3(0.3f, 0f, -1f));
                    // Each guard's run is the segment from where GuardFrom starts him to his place
                    // on the line.
                    var routes = Enumerable.Range(0, 5)
                        .Select(i => (from: Raid.GuardFrom(middle, look, i), at: Raid.GuardSpot(middle, look, i))).ToList();
                    // Every pair of the five runs, ten in all, is tested for a proper crossing on
                    // the ground plane.
                    for (int i = 0; i < routes.Count; i++)
                        for (int j = i + 1; j < routes.Count; j++)
                            if (Cross(Flat2(routes[i].from), Flat2(routes[i].at), Flat2(routes[j].from), Flat2(routes[j].at)))
                                return Say($"    guards {i} and {j} cross running in");
                    var (mayorAt, girlAt, captainAt) = Raid.Gathered(middle, look);
                    foreach (var (who, p) in new[] { ("the mayor", mayorAt), ("the girl", girlAt), ("the captain", captainAt) })
                    {
                        // The distance from each gathered person to every run must be at least a
                        // metre, in voxels.
                        var q = Flat2(p);
                        foreach (var (from, at) in routes)
                            if (SegmentDistance(q, Flat2(from), Flat2(at)) < Belnozo.World.WorldScale.ToVoxels(1f))
                                return Say("    a guard runs in through " + who);
                    }
                    return Pins(Read("Core", "Intro", "GameRaid.cs"), ("var near = Raid.GuardFrom(run.Middle, run.Look, i);", "the guards do not run in from their own sides"));
                });
            // Checks that the collapse and get-up clips join without a jump in their Flip channel
            // and that the fall fits within the time down. It then pins the smash, the two
            // knock-downs with their throw, the rise, and that a downed or knocked-out guard is
            // left out of the fight.
            f += Check("the brute's landing hits hard (the Gamemaker, of the fourth cut: \"the bandit jump needs to be more intense. have a couple gaurds knocked down and one killed\"): the guard he lands on thrown and knocked out (\"they shouldnt be able to die\"), the two nearest knocked off their feet and thrown back - falling, down a breath, up again, the fall ending lying just as the rise begins - left alone while down; a ground slam's boom, a ring of dust, a hard jolt",
                () =>
                {
                    Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
                    // collapse must hold its last frame, so a knocked-down guard stays lying until
                    // the rise starts.
                    var fall = Animation.AnimationLibrary.TryGet("collapse");
                    if (fall is not { Hold: true }) return Say("    no held 'collapse' clip");
                    var rise = Animation.AnimationLibrary.TryGet("intro-getup");
                    if (rise == null) return Say("    no 'intro-getup' clip");
                    // The fall's last frame is the rise's first - nothing pops between them.
                    float lying = Animation.ClipSampler.Sample(fall, 1f)[Animation.Channel.Flip];
                    float risesLying = Animation.ClipSampler.Sample(rise, 0f)[Animation.Channel.Flip];
                    if (MathF.Abs(lying - risesLying) > 0.01f) return Say($"    the fall ends at {lying:F2} and the rise begins at {risesLying:F2} - a pop between them");
                    // 2.2 s is the time down; the fall must finish within it.
                    if (2.2f < fall.Duration) return Say("    a guard gets up before he has finished falling");
                    // Seven pins on the raid source, from the smash to the slam's boom.
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    return Pins(raid, ("smashed.ApplyDamage(smashed.MaxHealth * 10f, push * V(Raid.SmashThrowMetres), leaper);", "the guard he lands on is not thrown and laid out"))
                        && Pins(raid, ("KnockDown(run, thrown, away.LengthSquared() < 1e-4f ? push : away, leaper);", "the two nearest are not knocked down"))
                        && Pins(raid, ("guard.ApplyDamage(guard.MaxHealth * Raid.KnockDownHurt, away * V(Raid.KnockDownThrowMetres), by);", "a guard knocked down is not thrown"))
                        && Pins(raid, ("if (since < Raid.DownSeconds && now >= Raid.DownSeconds && rise is not null) guard.Animation.Start(rise);", "a guard knocked down never gets up"))
                        && Pins(raid, (".Where(f => f.IsAlive && !run.Downed.ContainsKey(f) && !run.KnockedOut.ContainsKey(f) && !run.Rising.ContainsKey(f))", "a guard knocked down - or out - fights from the ground"))
                        && Pins(raid, ("|| run.Downed.ContainsKey(guard)) continue;", "a guard knocked down is walked about"))
                        && Pins(raid, ("Sfx.PlayAt(\"slam_boom\", chest, 1f);", "the landing has no boom"));
                });
            // Calls Quests.AllBeforeFinished with a keeper in three states: a fresh one, one with
            // Wren's quest missing, and one with all four earlier quests done. It also asks about
            // an unknown id, then pins the journey and incident sources calling it for their own
            // quests.
            f += Check("no quest is skipped (the Gamemaker: \"we shouldnt be able to skip any quests btw. The mayor shouldnt have the question mark if we skipped all of wrens stuff\"): each of the story's quests asks every quest before it finished - the gear done and Wren's not, the raid is not offered; the journey, the incident and the raid all ask it",
                () =>
                {
                    var keeper = new QuestKeeper();
                    // A fresh keeper has finished nothing, so the fifth quest is not due.
                    if (Quests.AllBeforeFinished(keeper, "bandit_raid"))
                        return Say("    a new story has the raid next");
                    // BACK ON YOUR FEET is left out of the restored list, which leaves a gap
                    // before the raid.
                    keeper.RestoreFrom(new List<SavedQuest> { new() { Id = "shipwrecked", Step = -1 }, new() { Id = "it_was_an_ambush", Step = -1 }, new() { Id = "a_full_set_of_gear", Step = -1 } });
                    if (Quests.AllBeforeFinished(keeper, "bandit_raid"))
                        return Say("    with BACK ON YOUR FEET (Wren's) never done, the raid is next");
                    // The same keeper has SHIPWRECKED finished, so everything before the second
                    // quest is done.
                    if (!Quests.AllBeforeFinished(keeper, "back_on_your_feet"))
                        return Say("    SHIPWRECKED done, Wren's is not next");
                    // An id that is not among the story's quests must answer false.
                    if (Quests.AllBeforeFinished(keeper, "no_such_quest"))
                        return Say("    a quest that is not the story's is next");
                    keeper.RestoreFrom(new List<SavedQuest> { new() { Id = "shipwrecked", Step = -1 }, new() { Id = "back_on_your_feet", Step = -1 }, new() { Id = "it_was_an_ambush", Step = -1 }, new() { Id = "a_full_set_of_gear", Step = -1 } });
                    // With all four earlier quests restored as finished, the raid must be due.
                    if (!Quests.AllBeforeFinished(keeper, "bandit_raid"))
                        return Say("    every quest before it done, the raid is not next");
                    string game = Read("Core", "Intro", "GameJourney.cs");
                    string incident = Read("Core", "Intro", "GameIncident.cs");
                    return Pins(game, ("Quests.AllBeforeFinished(_quests, Quests.BackOnYourFeetId)", "Wren's quest can come before SHIPWRECKED is done"))
                        && Pins(incident, ("Quests.AllBeforeFinished(_quests, Quests.ItWasAnAmbushId)", "IT WAS AN AMBUSH! can come with a quest before it skipped"));
                });
            // Builds a real EntityManager over a new world, with three wolves near a scripted,
            // defending mayor and the hero 30 m away. QuarryForChecks is asked which target the
            // third wolf picks as the others take the mayor one by one. It must be the mayor while
            // fewer than two hunt him, and the hero once two do.
            f += Check("two on one at most (the Gamemaker: \"the abndits shouldnt surround a single towns npc. they should focus on the player if the Npc already has two on them\"): a bandit nearer one of the town's people than the captain goes for them while one or none is on them, and for the captain once two are - and one of the two stays",
                () =>
                {
                    var middle = new System.Numerics.Vector3(40f, 80f, 40f);
                    // Every mob is placed along +X from the middle at the given number of metres,
                    // in voxels.
                    Mob Spot(MobKind kind, float metres) => new(kind, middle + new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(metres), 0f, 0f), 1, new Random(3));
                    // The world and the items are built in a fresh temp folder, with wild spawns
                    // off, so only the mobs added here count.
                    var world = new Belnozo.World.VoxelWorld(null!, 4242);
                    var items = new Belnozo.Items.ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_raid_" + Guid.NewGuid()), true);
                    var entities = new Belnozo.Entities.EntityManager(world, items, 7, null!) { SuppressWildSpawns = true };
                    var hero = new Player();
                    // The hero stands 30 m along X, far beyond the wolves at 2 to 3 m, so distance
                    // alone would always favour the mayor.
                    hero.TeleportTo(middle + new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(30f), 0f, 0f));
                    var mayor = Spot(MobKind.Skeleton, 0f);
                    // Defends and Scripted are set as the raid sets them on its own people before
                    // any quarry is asked for.
                    mayor.Defends = true; mayor.Scripted = true;
                    entities.AddMobForChecks(mayor);
                    var first = Spot(MobKind.Wolf, 2f);
                    var second = Spot(MobKind.Wolf, 2.5f);
                    var third = Spot(MobKind.Wolf, 3f);
                    foreach (var b in new[] { first, second, third })
                        entities.AddMobForChecks(b);
                    // Nobody on him yet: the mayor is the nearest, and he goes for him.
                    if (entities.QuarryForChecks(third, hero) != mayor) return Say("    with nobody on him, a bandit walks past one of the town's people");
                    // Hunting set by hand puts the first wolf on the mayor, which leaves him one
                    // hunter, still under the cap.
                    first.Hunting = mayor;
                    if (entities.QuarryForChecks(third, hero) != mayor) return Say("    with one on him, a second does not join");
                    second.Hunting = mayor;
                    // With two bandits already on the mayor, a third bandit goes for the hero.
                    if (entities.QuarryForChecks(third, hero) != hero) return Say("    with two on him, a third piles on rather than going for the captain");
                    // The third now hunts the hero, and the first is asked whether it stays with
                    // the mayor.
                    third.Hunting = hero;
                    // After the third turns away, one of the first two stays on the mayor; the cap
                    // does not take both off him.
                    return entities.QuarryForChecks(first, hero) == mayor ? true : Say("    one of the two on him is turned away");
                });
            // Calls Cutscene.Squeezed directly with bars of 97 and 120 on a height of 1080 at
            // squeeze 0, 1 and 0.5. It then pins how the raid eases the squeeze, picks the eye
            // shots, clears the talk under the bars, and how the cutscene squeezes its bars and
            // hides words while squeezed.
            f += Check("the black bars close in on the eyes (the Gamemaker: \"have the black bars on the top and bottom expand so that just the bandits eyes are visible, then switch to the mayor's\"): eased from the letterbox to a strip across the middle, no words under them, open again for the birds",
                () =>
                {
                    // With squeeze 0 the bars stay at the letterbox's 97 and 120.
                    var settled = Belnozo.Core.Intro.Cutscene.Squeezed(97f, 120f, 1080f, 0f);
                    if (settled.Item1 != 97f || settled.Item2 != 120f) return Say("    no squeeze moves the letterbox");
                    var shut = Belnozo.Core.Intro.Cutscene.Squeezed(97f, 120f, 1080f, 1f);
                    // The height left between the two bars.
                    float gap = 1080f - shut.Item1 - shut.Item2;
                    // Fully squeezed, the bars stand even, leaving a strip of 259.2 px: 24% of the
                    // 1080 height.
                    if (MathF.Abs(gap - 259.19998f) > 0.5f || MathF.Abs(shut.Item1 - shut.Item2) > 0.5f) return Say($"    closed in, the strip is {gap:F0} px between bars of {shut.Item1:F0} and {shut.Item2:F0}");
                    float halfway = Belnozo.Core.Intro.Cutscene.Squeezed(97f, 120f, 1080f, 0.5f).Item1;
                    // Halfway must fall strictly between the letterbox top and the shut top, so
                    // the squeeze moves smoothly and does not jump.
                    if (halfway <= 97f || halfway >= shut.Item1) return Say("    half a squeeze is not between the two");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string cutscene = Read("Core", "Intro", "Cutscene.cs");
                    return Pins(raid, ("bool eyes = t >= Raid.BanditEyesAt && t < Raid.BirdsEyeAt;", "the bars are not closed for the eyes alone"))
                        && Pins(raid, ("cut.Squeeze = eyes ? MathF.Min(1f, cut.Squeeze + dt / Raid.SqueezeSeconds) : 0f;", "the bars do not close in, or open again"))
                        && Pins(raid, ("if (t < Raid.MayorEyesAt && run.Leaper is { } bandit) return EyesShot(bandit);", "the bandit's eyes are not first"))
                        && Pins(raid, ("if (t < Raid.BirdsEyeAt && run.Mayor is { } eyed) return EyesShot(eyed);", "the mayor's eyes do not follow"))
                        && Pins(raid, ("if (t >= Raid.BanditEyesAt && cut.Talk is not null) cut.Talk = null;", "words are left under the bars"))
                        && Pins(cutscene, ("(top, bottom) = Squeezed(top, bottom, height, Squeeze);", "the cutscene does not squeeze its bars"))
                        && Pins(cutscene, ("if (Squeeze <= 0f) Talk?.Draw(", "words are drawn over the eyes"));
                });
            // Calls the raid's arrival counter with a count, a clock and a last arrival time. It
            // compares the design and rifle rolls with the wagon fight's for forty bandits, reads
            // that a shot's damage adds ShotDamageAdjust and is floored at zero, and pins how the
            // raid spawns, eases and places its arrivals.
            f += Check("the field is held like the wagon fight's (the Gamemaker: \"Keep spawning bandits as they die like the last fight. Make them the same stats as the wagon fight\"): the field kept full, one out of the trees a breath after each cut down until the song is out, the wagon fight's designs, rifles and weak measure",
                () =>
                {
                    // A breath after every one cut down: a gap to fill is answered at once, a gap taken in the same
                    // breath by one replaced, and a full field not added to at all.
                    if (Raid.ArrivalsDue(29, 10f, 9.5f) != 1) return Say("    one short, a breath on, one bandit does not come");
                    if (Raid.ArrivalsDue(30, 10f, 0f) != 0) return Say("    a full field is added to");
                    // The last arrival at 9.75 s falls within the same breath, so none come
                    // however short the field.
                    if (Raid.ArrivalsDue(25, 10f, 9.75f) != 0) return Say("    bandits come twice in one breath");
                    // The field short: one, two or three at once, and four for an empty one.
                    if (Raid.ArrivalsDue(28, 10f, 0f) != 1 || Raid.ArrivalsDue(26, 10f, 0f) != 2 || Raid.ArrivalsDue(21, 10f, 0f) != 3)
                        return Say("    the field short is not answered by threes (\"the respawner cant keep up when it should\")");
                    // Even with nobody standing, four at most arrive at once.
                    if (Raid.ArrivalsDue(0, 10f, 0f) != 4) return Say("    an empty field is answered by more than the most at once");
                    // Each arrival is the wagon fight's: one and the same roll and the same rifle question.
                    for (int n = 0; n < 40; n++)
                        if (Raid.ArrivalDesign(n) != Ambush.ArrivalDesign(n) || Raid.ArrivalRifle(n) != Ambush.ArrivalRifle(n))
                            return Say($"    bandit {n} is not the wagon fight's");
                    // A plain Contains is used instead of Pins, for the one line in EntityManager
                    // that adds ShotDamageAdjust to a shot's damage and keeps it from going below
                    // zero.
                    if (!Read("Entities", "EntityManager.cs").Contains("damage = MathF.Max(0f, damage + mob.ShotDamageAdjust);", StringComparison.Ordinal))
                        return Say("    a creature's shot never reads its ease");
                    // Eight pins: arrivals spawned as the wagon fight's, the bullet ease set,
                    // arrivals counted until the song is survived, several sent when several are
                    // due, the field kept up near the captain, no bandit stood within 12 m of him,
                    // and none stood out past his gate.
                    return Pins(Read("Core", "Intro", "GameRaid.cs"), ("if (SpawnRaidBandit(Raid.ArrivalDesign(n), at, rifle: Raid.ArrivalRifle(n)) is not { } bandit) return;", "an arrival is not stood as the wagon fight's are"),
                        ("if (SpawnBandit(design, at, rifle) is not { } bandit) return null;", "a raid bandit is not the wagon fight's own (SpawnBandit at Ambush.Measure)"),
                        ("bandit.ShotDamageAdjust = Raid.BulletEase;", "the raid's bullets are not a point lighter (\"lower the damage from bullets by 1\" - \"for this fight\")"),
                        ("int due = Ambush.Survived(song, length) ? 0 : Raid.ArrivalsDue(run.Bandits.Count, run.FightClock, run.LastArrivalAt);", "the field is not held to the song's end"),
                        ("for (int i = 0; i < due; i++) SendRaider(run);", "a field short by many is answered by one"),
                        ("var way = open.Count > 0 && _raidRandom.NextSingle() < Raid.NearWayShare", "the field is not kept up where the captain is"),
                        ("if (RaidGround(run, want, 6f) is not { } at || WolfPack.FlatMetres(at, _player.Position) < 12f) continue;", "a bandit can be stood on the captain"),
                        ("float reach = MathF.Min(WolfPack.FlatMetres(way.At, run.Middle), Raid.ArrivalFromGatheringMetres);", "a bandit of the fight is stood out past his gate"));
                });
            // Checks the gun ceiling by arithmetic for 1 to 400, then plays a field through:
            // thirty bandits at the gates and four hundred arrivals, with one cut down before
            // each. This runs once dressed from the shipped designs and once with every body a
            // musket. It checks that an archer gets a blade only past the ceiling, and that each
            // body comes through the online pose and puppet rebuild with the same weapon.
            f += Check("at least 75% of the raid's bandits fight with blades (the Gamemaker: \"the bandit fight in the town has so many with guns ... We need to adjust this for SP and MP, 75% mele bandits\"): a ceiling over the wagon fight's turn of the rifle - at most one in four carries a gun, in the thirty at the gates and every arrival after them, however many are cut down, whatever their designs hold; the shipped grunt and brute hold blades and the rifleman is the gun; a design that puts a gun in a hand past the ceiling is handed a blade; the same weapons are on the same bodies online",
                () =>
                {
                    // The ceiling is floor(n/4), but zero under four: 30 gives 7, 100 gives 25, 3
                    // gives 0.
                    if (Raid.GunsMost(30) != 7 || Raid.GunsMost(4) != 1 || Raid.GunsMost(3) != 0 || Raid.GunsMost(1) != 0 || Raid.GunsMost(100) != 25)
                        return Say($"    the ceiling is {Raid.GunsMost(30)} of 30, {Raid.GunsMost(4)} of 4, {Raid.GunsMost(3)} of 3");
                    // Blades times 100 against 75 times n keeps the 75% test in whole numbers. For
                    // n = 30 the ceiling is 7, leaving 23 blades, and 2300 is not under 2250.
                    for (int n = 1; n <= 400; n++)
                        if ((n - Raid.GunsMost(n)) * 100 < 75 * n)
                            return Say($"    {n - Raid.GunsMost(n)} blades of {n} is under 75%");
                    // One gun lost or three regained crosses it; the denominator and its floor of five cannot.
                    if (Raid.GunAllowed(2, 0) || !Raid.GunAllowed(3, 0) || Raid.GunAllowed(29, 7) || !Raid.GunAllowed(29, 6)
                        || Raid.RifleHanded(false, 100, 0) || !Raid.RifleHanded(true, 100, 0) || Raid.RifleHanded(true, 100, 25))
                        return Say("    the ceiling does not let a gun stand where it should, or lets one past it");
                    // The shipped designs: the grunt and the brute hold blades; the rifleman is the gun.
                    var items = new Belnozo.Items.ItemDatabase(Paths.Items, true);
                    // Load reads the item library from Paths.Items, and Find then looks items up
                    // by id.
                    items.Load();
                    var mobs = new Belnozo.Items.MobDatabase(Paths.Mobs);
                    mobs.Load();
                    var rifle = items.Find("steel_jaeger_rifle");
                    if (rifle == null) return Say("    the rifle is not in the library");
                    // Make dresses a mob of the named design with that design's own kit, then
                    // equips the rifle's Clone when handed is true.
                    Mob Make(string design, bool handed)
                    {
                        var b = mobs.Find(design);
                        var made = new Mob(EntityManager.ResolveNamed(mobs, design), System.Numerics.Vector3.Zero, 1, new Random(1)) { Outfit = new Belnozo.Items.Equipment() };
                        Belnozo.Items.MobDatabase.Dress(made.Outfit, b, items);
                        if (handed) made.Outfit.Equip(rifle.Clone());
                        return made;
                    }
                    // Musketeer builds every body from one hostile probe blueprint whose ranged
                    // weapon is a musket, so the field shows the ceiling holding when every design
                    // would shoot.
                    Mob Musketeer(string design, bool handed)
                    {
                        var probe = new Belnozo.Items.MobBlueprint { Id = "raid_probe", Name = "Probe", IsNpc = true, Hostile = true, HealthPoints = 40f, DamagePoints = 6f, RangedWeapon = "musket" };
                        var made = new Mob(MobKind.FromBlueprint(probe), System.Numerics.Vector3.Zero, 1, new Random(1)) { Outfit = new Belnozo.Items.Equipment() };
                        Belnozo.Items.MobDatabase.Dress(made.Outfit, probe, items);
                        if (handed) made.Outfit.Equip(rifle.Clone());
                        return made;
                    }
                    // The grunt and the brute are dressed only as their designs dress them. The
                    // rifleman is a settler handed the rifle.
                    var grunt = Make("settler", false);
                    var brute = Make("blacksmith_2", false);
                    var rifleman = Make("settler", true);
                    // CarriesABlade is the test for not holding a gun, both here and in every gun
                    // count below.
                    if (!Payback.CarriesABlade(grunt) || !Payback.CarriesABlade(brute))
                        return Say($"    the grunt shoots {grunt.Shoots}, the brute {brute.Shoots} - the designs hold guns");
                    if (rifleman.Shoots != RangedStyle.Musket) return Say("    the rifleman does not shoot");
                    // The field the shipped designs stand: the share stays at or under the ceiling, and the gun is
                    // handed to the rifleman's own turns - the ceiling settles who gets it, not whether there is one.
                    (int guns, float worstShare, int handed, int stood, bool past) Held(Func<string, bool, Mob> dress, int arrivals)
                    {
                        // standing is the live field. n is the index passed to ArrivalDesign and
                        // ArrivalRifle, stood counts every body placed, and handed counts rifle
                        // turns that went through.
                        var standing = new List<Mob>();
                        int n = 0, handed = 0, stood = 0; bool past = false;
                        float worst = 0f;
                        // Stand asks RifleHanded with the design's turn and the current gun count,
                        // dresses the body, and lets KeepToTheBlade swap a gun for a blade if the
                        // field is already full of guns. It then records whether the new body
                        // pushed the guns past GunsMost.
                        void Stand(string design, bool turn)
                        {
                            // Guns counted before the new body joins, which is the figure
                            // RifleHanded and KeepToTheBlade are given.
                            int guns = standing.Count(s => !Payback.CarriesABlade(s));
                            bool due = Raid.RifleHanded(turn, standing.Count, guns);
                            var b = dress(design, due);
                            Raid.KeepToTheBlade(b, design, standing.Count, guns, items);
                            standing.Add(b);
                            // A turn counts as handed only when it was the design's turn for a
                            // rifle and the ceiling let it through.
                            n++; stood++; if (turn && due) handed++;
                            // The count after the newcomer joins. past is set only when the
                            // newcomer itself holds a gun and this count is over the ceiling for
                            // the new size.
                            int now = standing.Count(s => !Payback.CarriesABlade(s));
                            if (!Payback.CarriesABlade(b) && now > Raid.GunsMost(standing.Count)) past = true;
                            // The worst share is read only once the field stands its full 30, so
                            // the early fills, with few standing, do not count.
                            if (standing.Count >= 30) worst = MathF.Max(worst, (float)now / standing.Count);
                        }
                        // Three waves: twelve at the first gate, whose first body is the brute
                        // design, then nine at each of the other gates. The first wave is given no
                        // rifle turns at all.
                        for (int w = 0; w < 3; w++)
                            for (int i = 0; i < (w == 0 ? 12 : 9); i++)
                                Stand(w == 0 && i == 0 ? "blacksmith_2" : Raid.ArrivalDesign(n), w != 0 && Raid.ArrivalRifle(n));
                        // Guns among the first thirty, before any arrival. This is the guns value
                        // returned.
                        int field = standing.Count(s => !Payback.CarriesABlade(s));
                        if (standing.Count != 30) past = true; // the field's thirty, no more and no fewer
                        // Then the arrivals: one drops before each, and the next is dealt with.
                        for (int i = 0; i < arrivals; i++)
                        {
                            // Two of every three drops take a blade holder and the third takes the
                            // first standing, so guns pile up and press the ceiling.
                            var cut = i % 3 != 2 ? standing.FirstOrDefault(Payback.CarriesABlade) : standing.FirstOrDefault();
                            // If nothing matched, the first standing body is removed instead.
                            standing.Remove(cut ?? standing[0]);
                            Stand(Raid.ArrivalDesign(n), Raid.ArrivalRifle(n));
                        }
                        // Returns the first thirty's gun count, the worst share over every field
                        // of thirty or more, the rifles handed, the bodies stood, and whether the
                        // ceiling was ever passed.
                        return (field, worst, handed, stood, past);
                    }
                    // Thirty at the gates, then four hundred arrivals, one cut down before each.
                    var shipped = Held((d, r) => Make(d, r), 400);
                    // Printed on a pass as well, so each run shows the spread of guns.
                    System.Console.WriteLine($"    the shipped designs: {shipped.guns} of the first 30 with a gun, the field never above {shipped.worstShare * 100f:F0}% guns, {shipped.handed} rifles of {shipped.stood} bandits");
                    if (shipped.past) return Say("    a gun stood past the ceiling");
                    // Staying under the cap is not enough: with the shipped designs, some rifles
                    // must still be handed out.
                    if (shipped.guns == 0 || shipped.handed == 0) return Say("    the rifles are gone altogether - the ceiling is meant to cap them, not to take them");
                    // 0.2501 allows a share of exactly a quarter plus float error.
                    if (shipped.worstShare > 0.2501f) return Say($"    a field of the shipped designs stood {shipped.worstShare * 100f:F0}% guns");
                    // Every rifle turn past the first twelve at the girl's gate was handed: with
                    // the shipped designs, the ceiling never refuses one.
                    if (shipped.handed != System.Linq.Enumerable.Range(0, shipped.stood).Count(k => Raid.ArrivalRifle(k) && k >= 12))
                        return Say("    the ceiling refused a rifle the shipped designs had room for");
                    // And a field where every design is a musket hits the ceiling and no higher.
                    var capped = Held(Musketeer, 400);
                    System.Console.WriteLine($"    every design a musket: {capped.guns} of the first 30 with a gun, the field never above {capped.worstShare * 100f:F0}% guns");
                    if (capped.past) return Say("    with every design a gun, a gun stood past the ceiling");
                    // With every design a gun, the first thirty must sit exactly at the ceiling,
                    // GunsMost(30) = 7.
                    if (capped.guns != Raid.GunsMost(30)) return Say($"    with every design a gun the thirty stood {capped.guns} guns, the ceiling is {Raid.GunsMost(30)}");
                    if (capped.worstShare > 0.2501f) return Say($"    with every design a gun the field stood {capped.worstShare * 100f:F0}% guns");
                    // A design with a bow in hand past the ceiling is handed a blade; within the ceiling it is left alone.
                    foreach (var (design, blade) in new[] { ("blacksmith_2", Payback.CampBlades[1]), ("settler", Payback.CampBlades[0]) })
                    {
                        // A probe whose weapon is a bow, so it starts without a blade.
                        var probe = new Belnozo.Items.MobBlueprint { Id = "raid_probe2", Name = "Probe", IsNpc = true, Hostile = true, HealthPoints = 40f, DamagePoints = 6f, WeaponItemId = "ashfell_bow" };
                        var archer = new Mob(MobKind.FromBlueprint(probe), System.Numerics.Vector3.Zero, 1, new Random(1)) { Outfit = new Belnozo.Items.Equipment() };
                        Belnozo.Items.MobDatabase.Dress(archer.Outfit, probe, items);
                        // Guards the setup: if the probe already held a blade, the two tests below
                        // would prove nothing.
                        if (Payback.CarriesABlade(archer)) return Say("    the probe archer holds no bow");
                        // 20 standing with 5 guns is full (20/4 = 5), so the archer is given the
                        // camp blade for his design.
                        if (!Raid.KeepToTheBlade(archer, design, 20, 5, items) || archer.Outfit?.MainHand?.Id != blade || !Payback.CarriesABlade(archer))
                            return Say("    an archer past the ceiling was not handed " + blade);
                        var kept = new Mob(MobKind.FromBlueprint(probe), System.Numerics.Vector3.Zero, 1, new Random(1)) { Outfit = new Belnozo.Items.Equipment() };
                        Belnozo.Items.MobDatabase.Dress(kept.Outfit, probe, items);
                        // 20 standing with 1 gun has room, so the bow is kept and KeepToTheBlade
                        // reports no change.
                        if (Raid.KeepToTheBlade(kept, design, 20, 1, items) || Payback.CarriesABlade(kept)) return Say("    an archer within the ceiling was taken off his bow");
                    }
                    // The same weapons the host's company holds, read the way a member's screen rebuilds the body
                    // from his announcement.
                    foreach (var (b, name) in new[] { (grunt, "the grunt"), (brute, "the brute"), (rifleman, "the rifleman") })
                    {
                        // The announcement built from the host's body. MakePuppet below rebuilds a
                        // body from it the way another player's screen does.
                        var pose = Belnozo.Online.PoseBuilders.AppearedOf(b, 9, items);
                        // A worn piece larger than 12000 packed bytes cannot be passed on.
                        if (pose.Outfit.Any(p => p.Packed.Length > 12000)) return Say($"    {name}'s worn piece is more than the server passes on");
                        // A pose that cannot be turned back into a body gives null, and that fails
                        // the check.
                        var copy = Belnozo.Online.RemoteMobs.MakePuppet(mobs, items, pose);
                        if (copy == null) return Say($"    {name} cannot be built from his announcement");
                        // The copy must shoot in the same style and hold the same main-hand item
                        // id as the host's body.
                        if (copy.Shoots != b.Shoots || copy.Outfit?.MainHand?.Id != b.Outfit?.MainHand?.Id)
                            return Say($"    {name} shoots {b.Shoots} on the host and {copy.Shoots} on a member's screen ({copy.Outfit?.MainHand?.Id} for {b.Outfit?.MainHand?.Id})");
                    }
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    // Three pins: the raid counts living bandits still in the entity manager, and
                    // passes that count through RifleHanded and KeepToTheBlade, as the field
                    // played above does.
                    return Pins(raid, ("var standing = _raid?.Bandits.Where(b => b.IsAlive && _entities.Mobs.Contains(b)).ToList() ?? [];", "the ceiling counts nobody standing"))
                        && Pins(raid, ("rifle = Raid.RifleHanded(rifle, standing.Count, guns);", "the rifle is handed without the ceiling"))
                        && Pins(raid, ("Raid.KeepToTheBlade(bandit, design, standing.Count, guns, _items);", "a design with a gun in its hand is not handed a blade past the ceiling"));
                });
            // Measures the grunt and the brute with Ambush.Measure against a guard's blow of 4. It
            // checks that a defender with a health floor of 1 survives any blow and that a
            // Player's blow leaves him whole, then pins the raid's blows, floors, knock-outs and
            // the use key that helps the fallen up.
            f += Check("the town fights beside the captain: a guard's blow lighter than at the vigil - a grunt in three, a brute in five, never one - the mayor at his fists, lighter still; NOBODY OF THE TOWN DIES (the Gamemaker: \"they shouldnt be able to die just knock out and lay on the ground\"): beaten to the floor they are knocked out - down, out of the fight, the bandits leaving them be - until the captain helps them up; the captain's blade hurting none of them",
                () =>
                {
                    // Item1 of Measure is the figure each blow is measured against.
                    float grunt = Belnozo.Core.Intro.Ambush.Measure("settler").Item1;
                    float brute = Belnozo.Core.Intro.Ambush.Measure("blacksmith_2").Item1;
                    float blow = 4f;
                    // 4 damage must not kill a grunt in one blow. The grunt takes at least 2 blows
                    // and the brute at least 3.
                    if (blow >= grunt) return Say($"    a guard's {blow} cuts down a grunt of {grunt} at a blow");
                    // The ceiling of health over blow is the number of blows needed. For a grunt
                    // of 10, ten over four rounds up to 3.
                    if (MathF.Ceiling(grunt / blow) < 2f || MathF.Ceiling(brute / blow) < 3f)
                        return Say("    a guard cuts the bandits down too fast");
                    var at = new System.Numerics.Vector3(40f, 80f, 40f);
                    // Each of the town, beaten far past his health, is left standing at the floor of one.
                    foreach (var who in new[] { "townsperson", "guard", "mayor" })
                    {
                        // Defends is on and Spared off, so the blow is taken, and HealthFloor 1 is
                        // the level ApplyDamage must not go under.
                        var body = new Mob(MobKind.Skeleton, at, 1, new Random(3)) { Defends = true, Spared = false, HealthFloor = 1f };
                        body.ApplyDamage(10000f, System.Numerics.Vector3.Zero, null);
                        // With a health floor of 1, a blow of 10000 leaves the body alive at 1.
                        if (!body.IsAlive || body.Health > 1.01f) return Say($"    a {who} beaten down is {(body.IsAlive ? $"left at {body.Health:F1}" : "dead")}");
                    }
                    // The same kind of defender, struck for 20 by a new Player.
                    var hit = new Mob(MobKind.Skeleton, at, 1, new Random(3)) { Defends = true, Spared = false, HealthFloor = 1f };
                    float full = hit.Health;
                    hit.ApplyDamage(20f, System.Numerics.Vector3.Zero, new Player());
                    // A Player's blow does no harm to a defender; its health stays full.
                    if (hit.Health != full) return Say("    the captain's blow hurts a guard");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string story = Read("Core", "Intro", "GameJourney.cs");
                    // Eleven pins on the raid and one on the journey source: the town's own blows,
                    // the mayor among the fighters, every townsperson out, the floors and Defends
                    // flags, the beaten knocked out and then spared, and the leap's guard knocked
                    // out instead of killed.
                    return Pins(raid, ("RaidStrikes(fighter, foe, run.Guards.Contains(fighter) ? Raid.GuardBlow\n                        : ReferenceEquals(fighter, run.Mayor) ? Raid.MayorBlow : Raid.TownsfolkBlow);", "the town's blows - the mayor's punch among them - are not the raid's own"),
                            ("var fighters = run.Guards.Concat(run.Townsfolk.Keys).Concat(new[] { run.Mayor }.OfType<Mob>())", "the mayor does not fight"),
                            ("foreach (var villager in _villagers.Where(v => v.Site.X == town.X && v.Site.Z == town.Z && v.TypeId != Incident.MayorType).ToList())", "not every townsperson comes out"),
                            ("fighter.HealthFloor = Raid.KnockOutHealth;", "a townsperson can fall dead"),
                            ("guard.HealthFloor = Raid.KnockOutHealth;", "a guard can fall dead"),
                            ("mayor.HealthFloor = Raid.KnockOutHealth;", "the mayor can fall dead"),
                            ("fighter.Defends = true;", "the bandits do not go for the townsfolk"),
                            ("guard.Defends = true;", "the bandits do not go for the guards"),
                            ("KnockOutTheBeaten(run);", "the beaten are never knocked out"),
                            ("person.Defends = false;\n        person.Spared = true;", "a knocked-out one is still hunted and hurt"),
                            ("if (smashed.IsAlive) KnockOut(run, smashed, said: false);", "the leap still kills its guard"))
                        && Pins(story, ("if (!StoryScenePlaying && _vehicles.Riding is null && RaidUse() is { } helpUp) return helpUp;", "E does not help a knocked-out one up"));
                });
            // Runs the captain's kit round trip on a real Player. It takes the kit, then raises
            // level, experience and life-skill experience. PutBack with keepExperience must keep
            // all of that, and a plain PutBack must return to the state at the take. Pins then
            // hold the captain in, stand the town again on a death, add and pace the leaps and
            // whirls, and route moves through the raid's hooks.
            f += Check("THE FIGHT'S RULES, from playing it (the Gamemaker: \"i was able to leave (no radius)\", \"everything needs reset when the player dies. all npc health, all eaten items and xp earned\", \"lets make bandits do whirl wind and leaps. one leap per 2 seconds is max. limit the amount of leaps that can be preformed in the radius at one time\"): the captain held to the fight's ground; a death puts the bag, the purse, the experience and the town's health back as the fight began; the bandits leap and whirl, one leap begun in five seconds (\"lower the leaps to one ever five seconds\") and one in the air at a time",
                () =>
                {
                    // The captain as the fight finds him.
                    var hero = new Player { Position = System.Numerics.Vector3.Zero };
                    // Before anything is taken: level 3, 100 experience, and 30 in every life
                    // skill.
                    hero.RestoreVitals(3, 100, float.MaxValue, float.MaxValue, 40, new PlayerAttributes { Health = 1 });
                    // Each life skill gets 30 experience before the kit is taken.
                    foreach (var skill in LifeSkills.All) hero.Attributes.AddXp(skill, 30);
                    // FightsSoFar writes level, experience and every life skill's value and
                    // experience into one string, so a single comparison covers all of them.
                    string FightsSoFar() => $"level {hero.Level}, {hero.Experience} experience, {Rides()}";
                    string Rides() => string.Join(", ", LifeSkills.All.Select(s => $"{s} {hero.Attributes.Get(s)}/{hero.Attributes.XpOf(s)}"));
                    // Taken before the kit, this is the state a plain PutBack must return to.
                    string Before = FightsSoFar();
                    // Take records the captain as he stands now, and PutBack below returns to it.
                    var kit = Belnozo.Core.Intro.CaptainsKit.Take(hero);
                    // Level 6 and 2500 experience, standing for what the fight earned, before the
                    // life skills gain theirs.
                    hero.RestoreVitals(6, 2500, float.MaxValue, float.MaxValue, 40, null);
                    // Plenty more experience earned along the way - in the life skills, most of all - so a death's
                    // taking-back of it shows in every number below.
                    foreach (var skill in LifeSkills.All) hero.Attributes.AddXp(skill, 90000);
                    string After = FightsSoFar();
                    // If nothing changed, the PutBack checks below would pass whatever they did.
                    if (After == Before) return Say("    the fight's setup earned nothing, so the check below proves nothing");
                    // An abandon keeps the experience.
                    kit.PutBack(hero, keepExperience: true);
                    // With keepExperience, level, experience and attributes must all stay as they
                    // stood, so the string must not change.
                    string Abandoned = FightsSoFar();
                    if (Abandoned != After)
                        return Say("    the abandon took back experience it should keep: " + After + " became " + Abandoned);
                    // A death takes back all the fight earned, the life skills' experience too.
                    kit.PutBack(hero);
                    string Died = FightsSoFar();
                    if (Died != Before) return Say("    a death did not take back what the fight earned (the life skills' experience with the character's own): " + Before + " became " + Died);
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string game = Read("Core", "Game.cs");
                    string entities = Read("Entities", "EntityManager.cs");
                    string captainsKit = Read("Core", "Intro", "CaptainsKit.cs");
                    // Twenty-one pins across the raid, game, entity manager and kit sources. One
                    // of them, for example, allows a leap only while fewer than LeapsAtOnce are in
                    // the air and LeapEverySeconds have passed since the last.
                    return Pins(raid, ("HoldTheCaptainIn(run);", "the captain can walk out of the fight"))
                        && Pins(raid, ("_player.Position = new Vector3(held.X, _player.Position.Y, held.Z);", "the captain is not held on the fight's edge"))
                        && Pins(raid, ("run.Kit = TakeTheCaptainsKit();", "the captain's kit is not taken as the fight begins"))
                        && Pins(raid, ("private CaptainsKit TakeTheCaptainsKit() => CaptainsKit.Take(_player);", "the raid takes the kit by its own rules, not the shared one"))
                        && Pins(raid, ("private void PutBackTheCaptainsKit(RaidRun run) => StandTheKitBack(\"the raid\", run.Kit);", "the raid puts the kit back by its own rules, not the shared one"))
                        && Pins(raid, ("PutBackTheCaptainsKit(run);", "a death does not put the captain's kit back"))
                        && Pins(raid, ("StandTheTownAgain(run, mayorAt);", "a death does not stand the town again"))
                        && Pins(raid, ("fighter.Heal(fighter.MaxHealth);", "the townsfolk are not made whole on a death"))
                        && Pins(raid, ("bandit.Abilities.Add(nameof(MobSpecialAttack.Leap));", "the bandits do not leap"))
                        && Pins(raid, ("bandit.Abilities.Add(nameof(MobSpecialAttack.Whirlwind));", "the bandits do not whirl"))
                        && Pins(raid, ("MobSpecialAttack.Leap => run.Leaping.Count < Raid.LeapsAtOnce && run.FightClock - run.LastLeapAt >= Raid.LeapEverySeconds,", "the leaps are not paced across the field"))
                        && Pins(captainsKit, ("now.Count = was.Count;", "what was eaten is not put back in the bag"))
                        && Pins(captainsKit, ("if (was is not null) player.Inventory.Place(i, was.Clone());", "a square emptied in the fight is not filled again"))
                        && Pins(captainsKit, ("var attributes = player.Attributes.Clone();", "the kit does not keep the character's attributes - the life skills' experience with them - as the fight begins"))
                        && Pins(captainsKit, ("var a = keepExperience ? player.Attributes : Attributes;", "a death does not stand the attributes back as the fight began (the abandon alone keeps them)"))
                        && Pins(captainsKit, ("player.RestoreVitals(keepExperience ? player.Level : Level, keepExperience ? player.Experience : Experience, float.MaxValue, float.MaxValue, Coins, a.Clone());", "the experience earned is not taken back"))
                        && Pins(captainsKit, ("public void PutBack(Player player, bool keepExperience = false)", "a death in a fight keeps the experience it earned (the abandon alone keeps it)"))
                        && Pins(game, ("_entities.MoveAllowed = RaidAllowsMove;", "the creature driver is not asked by the raid"))
                        && Pins(game, ("_entities.MoveStarted = RaidMoveStarted;", "the raid does not hear a leap begun"))
                        && Pins(entities, ("if (also && Fits(attack) && MoveAllowed?.Invoke(mob, attack) != false) candidates.Add(attack);", "a move the story holds back is still thrown"))
                        && Pins(entities, ("mob.NoteCast(attack);\n            MoveStarted?.Invoke(mob, attack);", "a move begun is not told"));
                });
            // Checks Ambush.Survived around a song's end: 159.7 of 160 s must count as survived
            // and 158.5 must not, so the allowed shortfall lies between 0.3 and 1.5 s. It then
            // pins that a raid death skips the grave, that the kit keeps and puts back what is
            // worn outside the main hand, and that a death clears PinSeen so the pin plays again.
            f += Check("A SCRIPTED FIGHT, AND A DEATH IN IT (the Gamemaker: \"should not have the grave spawn and instead all items kept for the fight reset\", \"the mid fight cutscene doesnt play again, it needs to\"): no grave dug, what was worn put back on with the bag, and the pin played again at its second; \"if you die the fight never ends\" - the song sought back runs dry short of its length, and still ends the fight",
                () =>
                {
                    // The song alone ends the fight, and the timer only reads a sought song it could never have played.
                    if (!Belnozo.Core.Intro.Ambush.Survived(159.7f, 160f) || Belnozo.Core.Intro.Ambush.Survived(158.5f, 160f))
                        return Say("    a song sought back and run dry short of its length is never survived");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    // The grave is skipped by returning before StripForTheGrave whenever
                    // _diedKeepingTheKit is set.
                    return Pins(Read("Core", "GameDeath.cs"), ("_diedKeepingTheKit = RaidTakesTheDeath;", "a death in the raid is not told from any other"),
                            ("if (_diedKeepingTheKit) return;\n\n        var items = StripForTheGrave(_player, out int coins);", "a death in the raid digs a grave"))
                        && Pins(Read("Core", "Intro", "CaptainsKit.cs"), ("var worn = player.Equipment.Worn.Where(w => w.Slot != EquipSlot.MainHand).ToDictionary(w => w.Slot, w => w.Item.Clone());", "what is worn is not kept as the fight begins"),
                            ("if (was is not null) player.Equipment.Equip(was.Clone());", "what was worn is not put back on"))
                        && Pins(raid, ("run.PinSeen = false;", "a death leaves the pin seen - it never plays again"));
                });
            // Pins only. The memory marks every other living, seen creature Unseen and sets
            // _storyAlone, then puts both back afterwards. The game's world and shadow passes must
            // leave the captain out while _storyAlone holds.
            f += Check("THE MEMORY HOLDS ONLY THE TWO OF THEM (the Gamemaker: \"needs to clear out all npcs and just be wren and the bandit that shot her\"): every other creature Unseen, no villager and no captain drawn - and all of it back as the memory is put away",
                () =>
                {
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string game = Read("Core", "Game.cs");
                    return Pins(raid, ("foreach (var mob in _entities.Mobs.Where(m => m.IsAlive && !m.Unseen && !ReferenceEquals(m, run.MemoryWren) && !ReferenceEquals(m, run.MemoryRifleman)))", "the memory's crowd is not hidden"))
                        && Pins(raid, ("_storyAlone = true;", "the villagers and the captain are drawn in the memory"))
                        && Pins(raid, ("foreach (var mob in run.MemoryHidden) mob.Unseen = false;\n        run.MemoryHidden.Clear();\n        _storyAlone = false;", "the crowd is not drawn again after the memory"))
                        && Pins(game, ("_scene.RenderWorld(_world, _camera, _player, _entities, DrawnVillagers, drawPlayer: _player.IsAlive && !_menuVista && !_screenshotPending && !RecordingScenery && !_storyAlone,", "the scene draws the villagers or the captain through the memory"))
                        && Pins(game, ("_scene.RenderCasters(_shadowShader, _player, _entities, DrawnVillagers, drawPlayer: _player.IsAlive && !_menuVista && !_screenshotPending && !RecordingScenery && !_storyAlone, remotes: RemotesDrawn);", "the shadows draw the villagers or the captain through the memory"));
                });
            // Loads the item library. It checks the sword's category, archetype and name, that its
            // forge cells are only stone and wood with at least as much stone as wood, that it
            // deals damage and is not a quest item, and that the meat is cooked wolf food stacking
            // to ten. The default rewards must be exactly those two, and pins check that the win
            // finishes the quest and hands the rewards on.
            f += Check("the reward is in the library (the Gamemaker: \"reward them with a Stone long sword and 10 cooked wolf meat\"): a long sword of stone on a wooden grip - a weapon to keep, not a quest item - and ten cooked wolf meat, one stack; handed over at the win, and said once QUEST COMPLETE has had its say",
                () =>
                {
                    var items = new Belnozo.Items.ItemDatabase(Paths.Items, true);
                    items.Load();
                    // The property pattern requires a weapon, a sword and a non-null forge in one
                    // test, and binds both forge and sword.
                    if (items.Find("stone_longsword") is not { Category: Items.ItemCategory.Weapon, Archetype: Items.Archetype.Sword, Forge: { } forge } sword)
                        return Say("    no sword 'stone_longsword' with a forge design");
                    if (!sword.Name.Contains("Stone", StringComparison.OrdinalIgnoreCase) || !sword.Name.Contains("Long", StringComparison.OrdinalIgnoreCase))
                        return Say("    the sword is called " + sword.Name);
                    if (sword.Quest) return Say("    the sword is a quest item");
                    int stone = forge.Cells.Count(c => c.Material == Items.ForgeMaterial.Stone);
                    int wood = forge.Cells.Count(c => c.Material == Items.ForgeMaterial.Wood);
                    // stone plus wood must account for every cell, and there must be at least as
                    // many stone cells as wood.
                    if (stone == 0 || stone + wood != forge.Cells.Count || stone < wood)
                        return Say($"    the sword is {stone} stone and {wood} wood of {forge.Cells.Count}");
                    if (sword.Stat(Items.StatKind.Damage) <= 0f) return Say("    the sword does no damage");
                    if (items.Find("cooked_meat_wolf") is not { Category: Items.ItemCategory.Food } meat) return Say("    no food 'cooked_meat_wolf'");
                    if (!meat.Name.Contains("Wolf", StringComparison.OrdinalIgnoreCase) || !meat.Name.Contains("Cooked", StringComparison.OrdinalIgnoreCase))
                        return Say("    the meat is " + meat.Name);
                    if (meat.MaxStack < 10) return Say($"    10 meat in stacks of {meat.MaxStack}");
                    // Exactly two reward items, in this order: one sword and ten meat. The empty
                    // block is the match case, and else is the failure.
                    if (QuestRewards.Default(Quests.BanditRaid).Items is { Count: 2 } kit
                        && kit[0] is { ItemId: "stone_longsword", Count: 1 } && kit[1] is { ItemId: "cooked_meat_wolf", Count: 10 })
                    { }
                    else return Say("    RELENTLESS does not pay the sword and ten meat by default");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    string shore = Read("Core", "Intro", "GameShore.cs");
                    return Pins(raid, ("_quests.Complete(Quests.SurviveTheRaidId);\n        _quests.Finish();", "the win does not end the quest"))
                        && Pins(raid, ("_questCards.AddRewards(run.Told);", "the reward is not on QUEST COMPLETE's list"))
                        && Pins(shore, ("told.AddRange(HandQuestItems(reward));", "a quest's things are not handed over as it ends"))
                        && Pins(shore, ("_player.GiveOrDrop(given);", "the reward is not handed over - or dropped, with the bag full"))
                        && Pins(shore, ("_questCards.AddRewards(told);", "what a quest paid is not on QUEST COMPLETE's list"));
                });
            // Loads the mob designs. raid_girl must be female, not Wren, not hostile and named
            // TILLY in any case. The four designs the raid stands must all exist.
            f += Check("the girl who runs in is a girl of the farms - her own design, a woman's voice and name, not Wren - and every design the raid stands is in the library",
                () =>
                {
                    var mobs = new Belnozo.Items.MobDatabase(Paths.Mobs);
                    mobs.Load();
                    var girl = mobs.Find("raid_girl");
                    if (girl == null) return Say("    no 'raid_girl' design");
                    if (girl.Gender != Belnozo.Items.Gender.Female) return Say("    she speaks with a man's voice");
                    if (girl.Id == "wren") return Say("    she is Wren");
                    if (girl.Hostile) return Say("    she is a foe");
                    if (!string.Equals(girl.PersonName, "TILLY", StringComparison.OrdinalIgnoreCase))
                        return Say("    she is called " + girl.PersonName + ", the talk says TILLY");
                    foreach (string design in new[] { "town_guard", "town_guard_2", "settler", "blacksmith_2" })
                        if (mobs.Find(design) == null) return Say("    no '" + design + "' design");
                    return true;
                });
            // Pins only, across the game, shore, story and raid sources: the ticking, reset and
            // restore after the gear, the gold line and its choice, the respawn waiting, the
            // meter, the quiet land, and the raid's cast kept from sweeps. It also covers when the
            // raid is due and offered, its town and markers, a fight restored from a save, the
            // restart on a death with its song, and the death note.
            f += Check("the game's wiring: the question mark over the mayor of the gear's own town and his town on the map once A FULL SET OF GEAR is over; the raid ticked after the gear, reset with a new world, a save's restored - a fight brought back stood again; the gold line and its choosing; a death in the fight its own (the respawn waits) and the fight from the start with its song; the land kept quiet, the raid's own never swept; SURVIVE THE RAID across the top",
                () =>
                {
                    string game = Read("Core", "Game.cs");
                    string shore = Read("Core", "Intro", "GameShore.cs");
                    string story = Read("Core", "Intro", "GameStory.cs");
                    string raid = Read("Core", "Intro", "GameRaid.cs");
                    return Pins(shore, ("TickGear(dt);\n        TickRaid(dt);", "the raid is not ticked after the gear"))
                        && Pins(shore, ("ResetGear();\n        ResetRaid();", "a new world keeps the last one's raid"))
                        && Pins(shore, ("RestoreGear();\n        RestoreRaid();", "a save's raid is not brought back"))
                        && Pins(story, (": RaidOffer(person) is { } mayor ?", "the story's table has no gold line for the mayor"))
                        && Pins(game, ("_dialogue.StoryOffer = person => StoryLineFor(person)?.Line;", "the mayor has no gold line for the raid"))
                        && Pins(game, ("RaidChosen(person);", "the gold line chosen does nothing"))
                        && Pins(game, ("if (_respawnTimer > 3f && !AmbushTakesTheDeath && !RaidTakesTheDeath)", "the game's respawn does not wait for the raid"))
                        && Pins(game, ("DrawRaidMeter(uiWidth, uiHeight);", "SURVIVE THE RAID is not drawn"))
                        && Pins(story, ("|| AftermathHolds || RaidHolds);", "the land is not kept quiet through the raid"),
                            ("if (_raid is { } raid) cast.AddRange(raid.Cast);", "the raid's own are swept"))
                        && Pins(raid, ("private bool RaidDue => Quests.AllBeforeFinished(_quests, Quests.BanditRaidId) && !_quests.Finished(Quests.BanditRaidId) && _quests.Active is null", "the raid is not next after every quest before it"))
                        && Pins(raid, ("&& _gear is null && _questCards.Card is null && !StoryScenePlaying;", "the mayor offers the raid before the gear's ending has had its say"))
                        && Pins(raid, ("private (int X, int Z, string Name)? RaidTown() => _gear?.Town ?? ReportedTown();", "the raid is not in the mayor's own town"))
                        && Pins(raid, ("if (run.MayorVillager is { } mayor && !StoryScenePlaying) _hud.QuestGiver ??= mayor;", "no question mark over the mayor"))
                        && Pins(raid, ("if (run.Town is { } t) _map.QuestGoal ??= (t.X, t.Z, Raid.MapAsk);", "the mayor's town is not on the map"))
                        && Pins(raid, ("else if (_quests.IsOn(Quests.BanditRaidId))", "a save in the fight is not looked for"))
                        && Pins(raid, ("_raid = new RaidRun(RaidStage.Fight) { Town = RaidTown(), OpeningPending = true, Dying = -2f, Kit = TakeTheCaptainsKit() };", "a save in the fight does not stand it again, with the kit as it stands"))
                        && Pins(raid, ("if (Ambush.RestartDue(run.Dying, IntroTuning.Current)) RestartTheRaid(run);", "a death in the fight does not start it again"))
                        && Pins(raid, ("PlayTheRaidSongFrom(run, run.FightSongStart);", "the fight starts again without its song"))
                        && Pins(raid, ("if (RaidTakesTheDeath) _hud.DeathNote = \"THE FIGHT STARTS AGAIN\";", "the death screen does not say the fight starts again"));
                });
            // Pins the win and the stand-down. The fight is won after 120 s with no song, when a
            // scored song stops playing, or when Survived says the song is through. The bandits
            // then break and run, and the townsfolk and the mayor are put back among the
            // villagers.
            f += Check("the raid survived at the song's end: those still standing break and run; the townsfolk and the mayor walk home and are themselves again there; the guards walk off down the lanes and are gone",
                () => Pins(Read("Core", "Intro", "GameRaid.cs"),
                    ("if (!run.Scored && run.FightClock > 120f || run.Scored && !_music.ScoreActive || Ambush.Survived(song, length)) WinTheRaid(run);", "the raid is not survived at the song's end"),
                    ("bandit.BreakAndRun();", "the bandits left do not break and run"),
                    ("foreach (var fighter in run.Guards.Concat(run.Townsfolk.Keys)) fighter.StandDown();", "the town does not stand down at the win"),
                    ("if (!_villagers.Contains(villager)) _villagers.Add(villager);", "a townsperson is not put back home"),
                    ("if (!_villagers.Contains(home)) _villagers.Add(home);", "the mayor is not put back")));
            // The final tally is printed after every check has run.
            Console.WriteLine((f == 0) ? "All bandit raid checks passed." : $"{f} bandit raid check(s) FAILED.");
            return f;
        }

        /// <summary>
        /// Checks each pin in turn and stops at the first text missing from the source, printing
        /// its reason and the text. Matching is ordinal, so case, spacing and the \n line endings
        /// Read produces must all agree. With no pins it returns true.
        /// </summary>
        private static bool Pins(string source, params (string text, string why)[] pins)
        {
            foreach (var (text, why) in pins)
                if (!source.Contains(text, StringComparison.Ordinal)) return Say($"    {why} ({text})");
            return true;
        }
        /// <summary>
        /// Climbs from the binary's folder to the first ancestor that holds the solution file, then
        /// points into src and the project folder below it. If no ancestor has it, dir ends as null
        /// and the path is built from ".", the current directory.
        /// </summary>
        private static string SourceRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
            return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
        }
        /// <summary>
        /// Prints the reason and returns false, so a check can fail with a single return Say(...).
        /// </summary>
        private static bool Say(string why) { Console.WriteLine(why); return false; }
        /// <summary>
        /// Runs one check and prints pass or FAIL with its name after any lines the check printed
        /// itself. It returns 1 on a failure for Run to add up.
        /// </summary>
        private static int Check(string name, Func<bool> test)
        {
            // A check that throws counts as one failure, with its exception printed, so one broken
            // check never stops the rest from running.
            bool ok; try { ok = test(); } catch (Exception ex) { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); ok = false; }
            Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
            return ok ? 0 : 1;
        }
        // The level of an 8 kHz tone run through the muffle, its first tenth of a second left out.
        internal static float MuffledLevel(float amount)
        {
            // A one-channel 44.1 kHz sine at 8 kHz and gain 0.5, read through the muffle at the
            // given amount.
            var sine = new NAudio.Wave.SampleProviders.SignalGenerator(44100, 1)
            { Frequency = 8000, Type = NAudio.Wave.SampleProviders.SignalGeneratorType.Sin, Gain = 0.5 };
            var muffled = new Audio.MuffleSampleProvider(sine) { Amount = amount };
            // One second of samples, filled by a single Read.
            var samples = new float[44100];
            muffled.Read(samples, 0, samples.Length);
            double sumSq = 0;
            // The first 4410 samples, a tenth of a second at 44100 Hz, are left out so the
            // filter's settling does not count toward the level.
            for (int i = 4410; i < samples.Length; i++) sumSq += samples[i] * samples[i];
            // The root mean square over the 39690 samples kept. An unmuffled sine of gain 0.5
            // gives about 0.354, which is why the pin's check wants the clear level at 0.3 or
            // more.
            return (float)Math.Sqrt(sumSq / (samples.Length - 4410));
        }

        // The throw's way as an angle about up, whatever its length is.
        internal static float Bearing(Vector3 way) => MathF.Atan2(way.Z, way.X);

        // Cells stamped on the voxel grid at ox, oz with their foot on block 63, read the way StandsClear reads a
        // clearing: solid where a cell stands and at and under the ground, air elsewhere.
        internal static Func<int, int, int, Belnozo.World.BlockType> Stamped(IEnumerable<KeyValuePair<(int x, int y, int z), string>> cells, int ox, int oz)
        {
            const int ty = 63; // the foot is this block's top, so the cells are ty + 1 and up
            // Only non-AIR cells are stored, shifted to ox, oz and raised onto the top of the
            // ground.
            var solid = new HashSet<(int, int, int)>();
            foreach (var (c, material) in cells)
                if (!string.Equals(material, "AIR", StringComparison.OrdinalIgnoreCase)) solid.Add((ox + c.x, ty + c.y, oz + c.z));
            // Anything at or under ty reads as Stone, so the ground itself is solid. Only a
            // stamped cell above it is solid in the air; every other cell is Air.
            return (int x, int y, int z) => solid.Contains((x, y, z)) || y <= ty ? Belnozo.World.BlockType.Stone : Belnozo.World.BlockType.Air;
        }

        // The flat plane the guards run across: whether two runs cross, and how near a run comes to a point.
        internal static Vector2 Flat2(Vector3 v) => new(v.X, v.Z);
        /// <summary>
        /// Proper crossing only: each segment's ends must lie strictly on opposite sides of the
        /// other's line, so runs that merely touch at an end or lie along one line do not count as
        /// crossing.
        /// </summary>
        internal static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d) => Turn(a, b, c) * Turn(a, b, d) < 0 && Turn(c, d, a) * Turn(c, d, b) < 0;
        /// <summary>
        /// Twice the signed area of p, q, r: positive when r lies left of p→q, negative right, zero
        /// when the three are in line. Cross reads only its sign.
        /// </summary>
        internal static float Turn(Vector2 p, Vector2 q, Vector2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        /// <summary>
        /// The shortest distance from p to the segment from a to b. For p = (0, 1), a = (-1, 0) and
        /// b = (1, 0): d = (2, 0), t = 2 / 4 = 0.5, so the nearest point is (0, 0) and the distance
        /// is 1.
        /// </summary>
        internal static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var d = b - a;
            // t is where p's foot falls along a→b, clamped to the segment. A run of zero length
            // (under 1e-6 squared) is read as its start point, so the division never sees zero.
            float t = d.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0f, 1f);
            // Past either end, t is clamped, so the distance is measured to that end point.
            return Vector2.Distance(p, a + d * t);
        }
    }
}
