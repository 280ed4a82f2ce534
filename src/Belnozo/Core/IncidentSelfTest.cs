/*
 * Runs the self-checks for the third quest and returns how many of them failed. Each check is a
 * lambda handed to Check, which catches any exception, prints pass or FAIL with the check's name,
 * and adds one per failure. A lambda explains a failure through Say, which prints and returns
 * false, so `condition || Say(...)` reads as "pass, or say why". Some checks drive the game's own
 * types directly: the quest keeper, the incident's maths, mobs, weather and the entity manager.
 * Others read the game's source files through Read and require exact lines with Pins. The checks
 * share only the source root found at the start, so they can run in any order.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks for IT WAS AN AMBUSH!, the third quest: the wagon and its question mark, the cutscene at
/// the wreck, the report to a mayor, and the party's vigil at the wagon afterwards. Some checks pin
/// lines the game's own source must hold.
/// </summary>
public static class IncidentSelfTest
{
    /// <summary>
    /// Every check runs even after an earlier one fails, because each Check call stands alone and
    /// only adds 0 or 1. The return value is the count of failures, so 0 means every check passed.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        string root = SourceRoot();

        // Drives a QuestKeeper through one quest. A finished quest raises Ended once and is owed
        // (in Unpaid, not Paid) until MarkPaid is called. The paid mark must survive CaptureTo and
        // RestoreFrom, and a restored list with no paid marks owes every finished quest. The pins
        // then require GameShore to pay on Ended, pay whatever is owed, skip a quest already paid,
        // and turn the reward into experience.
        failures += Check("every quest pays 75 experience as it ends, once - the keeper remembers it paid, the save keeps that, and a save from before quests paid is owed for each finished one", () =>
        {
            // Any quest whose Xp is below 75 fails, so 75 is a floor and not an exact value. The
            // card for BACK ON YOUR FEET, however, must read exactly +75 XP.
            if (Quests.All.Any(q => q.Xp < 75)) return Say("    a quest pays less than 75");
            if (QuestCards.RewardText(Quests.BackOnYourFeet) != "+75 XP")
                return Say($"    the card says {QuestCards.RewardText(Quests.BackOnYourFeet)}");

            // A fresh keeper with a listener on Ended, so the count of ended ids shows how often
            // the event fires.
            var keeper = new QuestKeeper();
            var ended = new List<string>();
            keeper.Ended += q => ended.Add(q.Id);
            // The quest is started and finished straight away with no objective completed. That is
            // enough here, because the check only needs Ended raised once and the quest left owed.
            keeper.Start(Quests.Shipwrecked, holdFirst: false);
            keeper.Finish();
            // Three things must hold together: Ended fired exactly once, the quest is not yet
            // marked paid, and Unpaid lists it by id.
            if (ended.Count != 1 || keeper.Paid("shipwrecked") || !keeper.Unpaid.Any(q => q.Id == "shipwrecked"))
                return Say("    a finished quest is not owed its pay");
            // Once it is marked paid, Unpaid must be empty, since this quest was the only one
            // begun.
            keeper.MarkPaid("shipwrecked");
            if (keeper.Unpaid.Any()) return Say("    a paid quest is still owed");

            var saved = new List<SavedQuest>();
            // The capture goes into a new list and is restored into a second keeper. Only what
            // SavedQuest carries can bring the paid mark across.
            keeper.CaptureTo(saved);
            var restored = new QuestKeeper();
            restored.RestoreFrom(saved);
            if (!restored.Paid("shipwrecked") || restored.Unpaid.Any()) return Say("    a save forgets the pay was given");

            // A save from before quests paid finished its quests with no record of it - it is
            // owed each of them.
            var old = new QuestKeeper();
            // Two entries at Step -1 with no paid mark are restored as finished quests. The count
            // that follows is exact, so a keeper that owes neither of them, or owes a third,
            // fails.
            old.RestoreFrom(new[]
            {
                new SavedQuest { Id = "shipwrecked", Step = -1 },
                new SavedQuest { Id = "back_on_your_feet", Step = -1 },
            });
            if (old.Unpaid.Count() != 2) return Say("    an old save's finished quests are not owed");
            // Each pin is a source line GameShore must contain word for word, paired with the
            // meaning printed when it is missing.
            return Pins(Read(root, "Core", "Intro", "GameShore.cs"),
                ("_quests.Ended += PayQuest;", "a quest ending does not pay"),
                ("foreach (var unpaid in _quests.Unpaid.ToList()) PayQuest(unpaid);",
                    "an old save's quests are never paid"),
                ("if (_quests.Paid(quest.Id)) return;", "a quest can pay twice"),
                ("if (reward.Experience > 0) _player.GainExperience(reward.Experience);",
                    "the pay is not experience"));

        });

        // Checks the quest's data, its place in the quest list, the story checkpoints across its
        // life, the lookup of testing snapshots, and the source lines that begin it from the wagon
        // and give the report.
        failures += Check("IT WAS AN AMBUSH! is the third quest: begun at the wagon's question mark once BACK ON YOUR FEET is over, REPORT THE INCIDENT IN TOWN its one objective - a checkpoint at the wreck and one at the report, never mid-cutscene", () =>
        {
            // Looked up by id. A missing quest and a wrong title fail alike, and a missing quest
            // stops the check before its objectives are read.
            var quest = Quests.Find("it_was_an_ambush");
            if (quest is null || quest.Title != "IT WAS AN AMBUSH!") return Say("    no IT WAS AN AMBUSH!");
            // The list pattern demands exactly one objective, with this id and this text. A second
            // objective fails as surely as a wrong one.
            if (quest.Objectives is not [{ Id: "report_the_incident", Text: "REPORT THE INCIDENT IN TOWN" }])
                return Say("    its objective is not the report");
            // At least four quests are needed so that the two indexes cannot throw. Both
            // comparisons are by reference: index 2 is this quest and index 3 is A FULL SET OF
            // GEAR.
            if (Quests.All.Count < 4 || Quests.All[2] != quest || Quests.All[3] != Quests.AFullSetOfGear)
                return Say("    it is not the third quest, before A FULL SET OF GEAR");

            // With the two quests before it over, the checkpoint is the wreck; begun, it stays
            // there through the cutscene; the report given is a checkpoint of its own, and the
            // quest over is none.
            var keeper = new QuestKeeper();
            // Both earlier quests are restored at Step -1, so the keeper stands with them over and
            // this quest not yet begun.
            keeper.RestoreFrom(new[]
            {
                new SavedQuest { Id = "shipwrecked", Step = -1 },
                new SavedQuest { Id = "back_on_your_feet", Step = -1 },
            });
            // Traced with the ambush placed throughout. Before the start the checkpoint is
            // Aftermath; once started with its first objective held it is still Aftermath; after
            // Give it is Report; once the quest is completed and finished it is null.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) != StoryPoint.Aftermath)
                return Say("    BACK ON YOUR FEET over is not THE WRECK's checkpoint");
            keeper.Start(quest, holdFirst: true);
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) != StoryPoint.Aftermath)
                return Say("    the cutscene at the wreck is a checkpoint of its own");
            keeper.Give();
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) != StoryPoint.Report)
                return Say("    the report given is not THE REPORT's checkpoint");
            keeper.Complete("report_the_incident");
            keeper.Finish();
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) != null)
                return Say("    the quest over is still a checkpoint");

            // The testing snapshots, by name and number.
            if (StoryCheckpoints.Find("aftermath") != StoryPoint.Aftermath
                || StoryCheckpoints.Find("17") != StoryPoint.Report)
                return Say("    the testing snapshots are not found by name and number");

            // E at the wagon only, and the cutscene begins only once the quest is begun.
            var journey = Read(root, "Core", "Intro", "GameJourney.cs");
            // GameJourney must hand E at the wagon to IncidentUse. GameIncident must then show the
            // prompt, draw the mark only in the Marked stage, start the quest with its objective
            // held, and give the report when control returns.
            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            return Pins(journey, ("return IncidentUse(run);", "E on the wagon does nothing"))
                && Pins(incident,
                    ("return (Incident.WagonPrompt, () => BeginTheIncident(run, journey, a));",
                        "the wagon's E does not begin the quest"),
                    ("_hud.QuestMarkAt = _incident is { Stage: IncidentStage.Marked }",
                        "no question mark over the wagon"),
                    ("if (!_quests.Start(Quests.ItWasAnAmbush, holdFirst: true)) return;",
                        "the quest is not begun with its objective held for the cutscene"),
                    ("if (_quests.Next?.Id == Quests.ReportTheIncidentId) _quests.Give();",
                        "control back does not give the report"));

        });

        // The song is tested twice. As a file, it must exist, decode and last at least 30 s. As
        // source, it must start with the cutscene and be let go only at its end, with no other
        // score played and no stop or fade outside QuietTheMusic.
        failures += Check("the song is the Gamemaker's, in content/music, decodes, begins with the cutscene and plays to its own end over the walk to town - let go there, or faded out as the mayor's dialog box opens (the hush), nothing else", () =>
        {
            // The song's path is built under the game's music folder, so a missing file prints the
            // full path it looked for.
            var path = Path.Combine(Paths.Music, "story/Painful Treck.mp3");
            if (!File.Exists(path)) return Say($"    no song at {path}");
            // Opening the file with NAudio's AudioFileReader is the decode test: a file it cannot
            // read throws, and Check reports that as a failure. The using statement disposes the
            // reader when the lambda returns.
            using var song = new NAudio.Wave.AudioFileReader(path);
            // A TotalTime under 30 s fails. For example, a 12 s file prints "the song runs 12 s".
            if (song.TotalTime.TotalSeconds < 30d)
                return Say($"    the song runs {song.TotalTime.TotalSeconds:F0} s");

            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            var ambush = Read(root, "Core", "Intro", "GameAmbush.cs");
            // The song under the scene it scores; the jingle, played once the party is back at
            // the wreck.
            const string jingleCall = "if (File.Exists(jingle)) _music.PlayScore(jingle, TimeSpan.Zero, 0f, Incident.JingleGain);";
            // Outside QuietTheMusic the incident never cuts the song short, and plays no score but
            // the song and the jingle.
            int start = incident.IndexOf("private void QuietTheMusic(IncidentRun run, bool quiet)", StringComparison.Ordinal);
            // The method is taken to end at the first line holding only a closing brace at
            // four-space indent after its signature. This depends on the LF line endings Read
            // produces. If either the signature or that brace is not found, end is -1 and the
            // check fails.
            int end = start < 0 ? -1 : incident.IndexOf("\n    }\n", start, StringComparison.Ordinal);
            if (end < 0) return Say("    no QuietTheMusic");
            // Cutting the whole method out of the text leaves the rest of the file. Calls that
            // release, fade or stop the score are therefore allowed inside QuietTheMusic and
            // nowhere else.
            var hush = incident.Remove(start, end - start);
            if (hush.Contains("ReleaseScore", StringComparison.Ordinal)
                || hush.Contains("FadeScore", StringComparison.Ordinal)
                || hush.Contains("StopScore", StringComparison.Ordinal)) return Say("    the incident cuts the song short outside the hush");
            // Splitting on a needle gives one piece more than the needle occurs. Exactly three
            // pieces means exactly two PlayScore calls outside the hush: the song and the jingle.
            if (hush.Split("_music.PlayScore(").Length != 3) return Say("    a score other than the song and the jingle is played");
            // Compares positions in the file text. The jingle call must come after the
            // BackAtTheWreck method's signature, that is inside that method or in one written
            // below it.
            if (incident.IndexOf(jingleCall, StringComparison.Ordinal)
                < incident.IndexOf("private void BackAtTheWreck", StringComparison.Ordinal))
                return Say("    the jingle plays before the party is back at the wreck");

            // The song starts with no offset, and its gain comes from Incident. GameAmbush must
            // release the score once the song is over and a score is still active.
            return Pins(incident,("if (File.Exists(song)) _music.PlayScore(song, TimeSpan.Zero, 1.2f, Incident.SongGain);",
                    "the song does not begin with the cutscene"))
                && Pins(ambush,
                    ("if (songOver && _music.ScoreActive) _music.ReleaseScore();",
                        "the song is never let go at its end"));
        });

        // Keeps the two bodies in place across deaths. The aftermath must re-stand them whenever
        // the ambush has a stop point, before any early return. Wren must be skipped once taken,
        // and that flag must travel through the save in both directions.
        failures += Check("the bodies stay through deaths: the aftermath stands Wren and Bram again whenever their ground is in - Wren never once she is taken, and that is saved", () =>
        {
            var ambush = Read(root, "Core", "Intro", "GameAmbush.cs");
            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            // In the aftermath, whenever their ground is in - and before anything returns early.
            int start = ambush.IndexOf("private void TickAftermath(", StringComparison.Ordinal);
            const string held = "if (run.Ambush is { } kept && kept.Stop != default) KeepTheBodies(run, kept);";
            // The search starts at TickAftermath's signature, so the keeping line must lie in that
            // method or after it.
            int placed = start < 0 ? -1 : ambush.IndexOf(held, start, StringComparison.Ordinal);
            if (placed < 0) return Say("    the aftermath does not keep the bodies");
            // Only an early return found before the keeping line fails. One found after it, or
            // none at all, passes.
            int returned = ambush.IndexOf("if (!_layAmbushPending) return;", start, StringComparison.Ordinal);
            if (returned >= 0 && returned < placed) return Say("    the aftermath returns before keeping them");

            // And the save keeps that she was taken.
            var saved = JsonSerializer.Deserialize<SavedAmbush>(JsonSerializer.Serialize(new SavedAmbush { WrenTaken = true }));
            if (saved is null || !saved.WrenTaken) return Say("    the save forgets she was taken");
            // The wagon's re-standing must test for a taken Wren. The save must write the flag and
            // read it back. The incident must both set it and record the ambush.
            return Pins(ambush, (@"if (run.Girl is null && !a.WrenTaken && run.Wagon is { } wagon",
                        "a taken Wren is stood in the wagon again"),
                        ("WrenTaken = a.WrenTaken,", "the save is not told she was taken"),
                        ("a.WrenTaken = saved.WrenTaken;", "a save's taken Wren comes back"))
                && Pins(incident, ("a.WrenTaken = true;", "she is never taken"),
                        ("RecordTheAmbush(a);", "her taking is not saved"));

        });

        // Loads the real mob and item folders and checks both guard designs against their expected
        // weapon, their kind and their full armour list. It also requires a mayor design to exist.
        failures += Check("the town guards are the town's: two designs in content/mobs, people and no foes, in iron head to foot, one with the halberd and one with the winged spear - every piece in the library", () =>
        {
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            // Each guard design is paired with the one weapon id it must carry.
            foreach (var (id, weapon) in new[] { ("town_guard", "iron_lugged_halberd"), ("town_guard_2", "iron_winged_spear") })
            {
                var design = mobs.Find(id);
                if (design is null) return Say($"    no {id}");
                // Both designs must be named Town Guard, be NPCs and not be hostile. A single
                // design failing any of these fails the check.
                if (!design.IsNpc || design.Hostile || design.Name != "Town Guard")
                    return Say($"    {id} is not a town's guard");
                // The weapon must be the paired one and must also exist in the item library, so a
                // renamed item fails here even when the design matches.
                if (design.WeaponItemId != weapon || items.Find(weapon) is null)
                    return Say($"    {id} carries {design.WeaponItemId}");
                // SequenceEqual makes the order count as well as the pieces: helm, cuirass,
                // greaves, boots, and each must be found in the library.
                if (!design.ArmourItemIds.SequenceEqual(["iron_helm", "iron_cuirass", "iron_greaves", "iron_boots"])
                    || design.ArmourItemIds.Any(piece => items.Find(piece) is null))
                    return Say($"    {id} is not in iron head to foot");
            }
            // Reached only once both guards pass. The mayor design must sit in the same mob
            // folder.
            return mobs.Find("mayor") is not null || Say("    no mayor's design for the mayor the story walks");
        });

        // Calls Incident.MayorOf on villagers made for the test. It then pins the dialog box's
        // hook that asks the story for a gold line, and the report line offered without starting a
        // quest.
        failures += Check("the report is made to the mayor of one of the three towns nearest the wreck - any of them, nobody else (the story's own town alone when it is among them: LeatherStoneSelfTest) - by the dialog box's gold line", () =>
        {
            // Three made-up towns at fixed sites. The villagers asked about differ only in their
            // type and the site they stand on.
            var towns = new List<(int X, int Z, string Name)>
                { (100, 200, "ONE"), (400, -50, "TWO"), (-300, 90, "THREE") };
            // Traced cases: a mayor on the second town's site counts; a mayor on a site outside
            // the list does not; a blacksmith on the first town's site does not.
            if (!Belnozo.Core.Intro.Incident.MayorOf(TownsPerson("mayor", (400, -50)), towns))
                return Say("    a mayor of one of the towns is not");
            if (Belnozo.Core.Intro.Incident.MayorOf(TownsPerson("mayor", (999, 999)), towns))
                return Say("    a fourth town's mayor will do");
            if (Belnozo.Core.Intro.Incident.MayorOf(TownsPerson("blacksmith", (100, 200)), towns))
                return Say("    a blacksmith will do");

            // The dialog box asks the story's table for its gold line.
            var game = Read(root, "Core", "Game.cs");
            var story = Read(root, "Core", "Intro", "GameStory.cs");
            return Pins(game,
                    ("_dialogue.StoryOffer = person => StoryLineFor(person)?.Line;",
                        "the dialog box does not ask the story's table for its line"),
                    ("IncidentChosen(person);", "the gold line chosen does nothing"))
                && Pins(story, (": IncidentOffer(person) is { } report ? (report, false, null)",
                        "the mayor has no gold line - or it says it begins a quest"));

        });

        // Tests the smoke's geometry through Incident's own numbers: where the chimneys stand, the
        // column's height, and how a puff widens with age. It then pins the renderer's growth
        // formula and the incident lines that raise smoke only over the cutscene's prop.
        failures += Check("the smoke over the town reads from the wreck: a column dozens of metres tall that spreads as it rises, grey, a ton of it from chimneys, stood up already risen - the cutscene's prop alone, none over the town itself", () =>
        {
            // Chimney 0 must sit at zero offset, which is the middle the others are measured from.
            if (Incident.ChimneyOffset(0) != Vector3.Zero)
                return Say("    the first chimney is not over the town's middle");
            for (int chimney = 1; chimney < Incident.Chimneys; chimney++)
            {
                var horizontal = new Vector2(Incident.ChimneyOffset(chimney).X,
                    Incident.ChimneyOffset(chimney).Z);
                // Chimney 0 is the middle. Every other chimney must stand ChimneySpreadMetres off it
                // on the ground, within 1 cm, with height ignored.
                float metres = horizontal.Length() * WorldScale.MetresPerVoxel;
                // The tolerance is 0.01 m, whatever ChimneySpreadMetres is. A chimney measuring
                // 0.02 m more than the spread fails.
                if (MathF.Abs(metres - Incident.ChimneySpreadMetres) > 0.01f)
                    return Say($"    chimney {chimney} stands {metres:F1} m off the middle");
                // Every pair among the outer chimneys must stand at least 3 m apart in full
                // three-dimensional distance. Chimney 0 is left out here because the spread
                // already holds the others off it.
                for (int other = 1; other < chimney; other++)
                    if (Vector3.Distance(Incident.ChimneyOffset(chimney), Incident.ChimneyOffset(other)) < WorldScale.ToVoxels(3f))
                        return Say("    two chimneys smoke from one place");
            }
            // The column must be at least 40 m tall. A puff at half its life must be at least
            // twice as wide as a new one.
            if (Incident.PlumeHeightMetres < 40f) return Say($"    the column stands {Incident.PlumeHeightMetres:F0} m");
            if (Incident.PuffWidthMetres(Incident.Life * 0.5f) < Incident.PuffWidthMetres(0f) * 2f)
                return Say("    the smoke does not spread as it rises");

            // A puff grows as it is left to age.
            var puff = new Entities.FxParticle { Size = 2f, Grow = 0.1f, Age = 10f };
            // Worked through with the values set above: 2 × (1 + 0.1 × 10) = 4. The same
            // expression is pinned in SceneRenderer below, so the test's maths and the renderer's
            // agree.
            if (MathF.Abs(puff.Size * (1f + puff.Grow * puff.Age) - 4f) > 0.01f)
                return Say("    a puff does not grow with its age");
            // The renderer's source is read as well, so that the puff formula just tested is the
            // one actually drawn.
            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            var renderer = Read(root, "Rendering", "SceneRenderer.cs");

            // Smoke rises only through the cutscene and only over the prop, never the town
            // itself, and it is stood up already risen.
            return Pins(incident, ("if (run.Stage != IncidentStage.Bodies || run.SceneSmokeAt is not { } middle) return;",
                        "smoke rises outside the cutscene, or over the town itself (\"remove the smoke from the actual towns, just keep the prop smoke\")"),
                    ("for (int chimney = 0; chimney < Incident.Chimneys; chimney++) Puff(middle, age, chimney, scale);",
                        "the column is not there already risen"),
                    ("for (int chimney = 0; chimney < Incident.Chimneys; chimney++) Puff(middle, 0f, chimney, scale);",
                        "only one chimney smokes"))
                && Pins(renderer, ("p.Size * (1f + p.Grow * p.Age)", "the renderer does not grow a puff"));
        });

        // Gathers every string the quest can put on screen and requires a glyph for each
        // character. It also checks that no reply to the mayor mentions Wren, that the first
        // asking goes unanswered, and that the second is answered with NO.
        failures += Check("every word of it is one the font can draw - contractions and all, the plain apostrophe being drawn - and the captain says nothing of Wren to the mayor, so the last question's NO stands", () =>
        {
            var words = new List<string>
            {
                "SEE TO THE BODIES  E",   // The wagon's question mark.
                "I NEED TO REPORT AN ATTACK ON THE ROAD.", // The gold line.
                Quests.ItWasAnAmbush.Title, "REPORT THE INCIDENT IN TOWN", // The journal.
            };
            // The speaker, text and reply of every line from the mayor, the briefing, the pointing
            // and both askings are collected. An empty reply adds no characters.
            foreach (var line in Incident.MayorLines("MAYOR MAUD MARSH")
                .Concat(Incident.BriefingLines("THE MAYOR")).Concat(Incident.PointLines)
                .Concat(Incident.QuestionLines("THE MAYOR")).Concat(Incident.AskedAgainLines("THE MAYOR")))
                words.AddRange([line.Speaker, line.Text, line.Reply]);

            // Every letter has a glyph: a missing one draws as the space's blank.
            int blank = BitmapFont.IndexOf(' ');
            // Spaces are skipped because they are the blank itself. Any other character whose
            // index equals the space's fails and is printed with the string it came from.
            foreach (var said in words)
                foreach (char c in said)
                    if (c != ' ' && BitmapFont.IndexOf(c) == blank)
                        return Say($"    '{c}' in \"{said}\" draws as a blank");

            // The name passed in does not matter to this test. Replies are searched with ordinal
            // matching, so only the upper-case words WREN and GIRL are caught.
            if (Incident.MayorLines("M").Any(l => l.Reply.Contains("WREN", StringComparison.Ordinal)
                || l.Reply.Contains("GIRL", StringComparison.Ordinal)))
                return Say("    the captain tells the mayor of Wren - and then says NO");
            // Asked again, the captain says nothing of her either.
            if (Incident.AskedAgainLines("M").Any(l => l.Reply.Contains("WREN", StringComparison.Ordinal)
                || l.Reply.Contains("GIRL", StringComparison.Ordinal)))
                return Say("    asked again, the captain tells the mayor of Wren");
            var firstFollowing = Incident.QuestionLines("M");
            // The list pattern demands exactly one line, with this text and an empty reply, so the
            // captain stays silent the first time.
            if (firstFollowing is not [{ Text: "YOU MENTIONED A SECOND BODY?", Reply: "" }])
                return Say("    the first asking is answered - the captain was to say nothing");
            var asking = Incident.AskedAgainLines("M");
            // The pattern fixes only the first line's reply and allows any number of lines after
            // it. The next test then requires that same line to ask about the second body.
            if (asking is not [{ Reply: "NO. THERE WAS ONLY ONE." }, ..])
                return Say("    asked again, the captain does not say NO, only one");
            if (!asking[0].Text.Contains("SECOND BODY?", StringComparison.Ordinal))
                return Say("    the mayor does not ask again");
            return true;

        });

        // Checks the order of the mayor's second talk. It then checks who answers what, places two
        // guards behind the mayor by geometry, and pins how GameIncident walks, films and ends
        // that talk.
        failures += Check("asked again, the mayor talks on as the Gamemaker wrote it: the thanks and the bandits, no answer to the hordes of men, the offer to stay, the far lands, the laugh with the guards, the fairy tale, the gear and the armorer - in that order", () =>
        {
             var p = Incident.AskedAgainLines("M");
            // Every line the mayor says, in order.
            string[] says = [
                "I APPRECIATE YOU REPORTING THIS",
                "DO YOU NORMALLY KILL HORDES OF MEN?",
                "HELP US WITH THE BANDIT PROBLEM",
                "BOYS, DID YOU HEAR THAT?",
                "FAIRY TALE",
                "A FULL SET OF GEAR",
                "TALK TO OUR ARMORER",
            ];
            int previous = -1;
            foreach (var said in says)
            {
                // FindIndex takes the first line containing each phrase. Because at < previous
                // fails, two phrases may share one line but may never come in reverse order.
                int at = Array.FindIndex(p, l => l.Text.Contains(said, StringComparison.Ordinal));
                if (at < 0) return Say($"    \"{said}\" is never said");
                if (at < previous) return Say($"    \"{said}\" comes out of order");
                previous = at;
            }

            // The captain does not answer the hordes of men.
             int hordes = Array.FindIndex(p, l => l.Text.Contains("HORDES OF MEN?", StringComparison.Ordinal));
            // The index cannot be -1 here, because the loop above already found every phrase,
            // HORDES OF MEN? among them. The same holds for the bandit line below.
            if (p[hordes].Reply.Length > 0)
                return Say("    the captain answers the hordes of men - the Gamemaker: \"Player says nothing.\"");
            // The offer is answered with the far lands...
            int bandits = Array.FindIndex(p, l => l.Text.Contains("BANDIT PROBLEM", StringComparison.Ordinal));
            if (!p[bandits].Reply.Contains("FAR LANDS", StringComparison.Ordinal)
                || !p[bandits].Reply.Contains("NOT SETTLE DOWN", StringComparison.Ordinal))
                return Say("    the captain does not answer the offer with the far lands");

            // ...and the mayor laughs at it.
            if (!p[Incident.LaughLine].Text.StartsWith("HAHA! THE FAR LANDS!", StringComparison.Ordinal))
                return Say("    the laugh is not on Incident.LaughLine");

            // The mayor stands at a fixed point and the captain 1.9 m away along X. BehindTheMayor
            // places guard 0 and guard 1 from those two positions.
            var mayorAt = new Vector3(100f, 60f, 100f);
            var captain = mayorAt + new Vector3(WorldScale.ToVoxels(1.9f), 0f, 0f);
            var guardA = Incident.BehindTheMayor(mayorAt, captain, 0);
            var guardB = Incident.BehindTheMayor(mayorAt, captain, 1);
            // Distances are flat only. Guards and captain must be at least 2 m from each other,
            // and each guard must stand farther from the mayor than the captain's 1.9 m.
            if (FlatMetres(guardA, guardB) < 2f || FlatMetres(guardA, captain) < 2f || FlatMetres(guardB, captain) < 2f)
                return Say("    the guards behind the mayor stand close enough to jostle");
            if (FlatMetres(guardA, mayorAt) <= FlatMetres(captain, mayorAt) || FlatMetres(guardB, mayorAt) <= FlatMetres(captain, mayorAt))
                return Say("    a guard stands nearer the captain than the mayor does");

            // The pins cover the walk over with StandBeside, the second talk, the laugh keyed to
            // LaughLine with guards present, the guards bound to their spots, the two face shots,
            // and A FULL SET OF GEAR begun on the last word.
            return Pins(Read(root, "Core", "Intro", "GameIncident.cs"),
                    ("var to = StandBeside(_player.Position, walking.Feet, Incident.AskAgainMetres);",
                        "the mayor does not walk over to the captain"),
                    ("cut.Talk = MayorTalk(reported, Incident.AskedAgainLines(MayorName(reported)));",
                        "the mayor does not ask again"),
                    ("bool laughing = again.At == Incident.LaughLine && guards.Count > 0;",
                        "the mayor does not turn to the guards for the laugh"),
                    ("run.Bound[guards[i]] = spot;", "the guards are not brought up behind the mayor"),
                    ("[mayorFace], BoundBodies(run), \"the mayor asking again\", facing: toCaptain);",
                        "the mayor asking again is not filmed on his face"),
                    ("[mayorFace], BoundBodies(run), \"the mayor laughing with the guards\", facing: toGuards, turns: Incident.LaughTurns);",
                        "the laugh is not filmed on his face as he turns, from beside a guard"),
                    ("BeginTheGear(run.Town ?? _journey?.Ambush?.Reported);",
                        "A FULL SET OF GEAR is not begun on the mayor's last word"));

         });

        // The music must hush only while the mayor's own dialog box is open during the Report
        // stage. It must stay quiet once the report is made, and come back only at the incident's
        // end or abandonment.
        failures += Check("the music stops for the mayor (the Gamemaker: \"Stop the music during the cutscene with mayor and menu so the dramatic wren missing sound isnt drowned out\"): hushed as the dialog box opens on the mayor with the report on it, held through the cutscene and the jingle, let go on the last word", () =>
        {
            // One file holds every line this check needs. The first block is all-or-nothing: any
            // missing pin makes the check fail at once.
            var source = Read(root, "Core", "Intro", "GameIncident.cs");
            // The song and the jingle ride the song's check already. What has to hold here is
            // that the hush is the mayor's own dialog box, and that it is let go at the end and
            // on an abandon - and never anywhere else.
            if (!Pins(source,
                    ("if (run.Stage == IncidentStage.Report) QuietTheMusic(run, MayorMenuOpen(run));",
                        "the music plays on under the mayor's dialog box"),
                    ("=> run.Stage == IncidentStage.Report && _screen == Screen.Dialogue"
                        + " && _dialogue.Speaking is { } person && IncidentOffer(person) is not null;",
                        "the hush is not the mayor's own dialog box"),
                    ("_music.Hushed = quiet;", "the moods are not hushed"),
                    ("if (_music.ScoreActive) _music.StopScore(Incident.MusicFadeSeconds);",
                        "a song still playing is not stopped"),
                    ("QuietTheMusic(run, true);", "the report made does not keep the music quiet"))) return false;

            // Both method signatures must exist. Each body is then bounded by the first four-space
            // closing brace after its signature.
            int conclude = source.IndexOf("private void EndTheIncident(", StringComparison.Ordinal);
            int abandon = source.IndexOf("private void AbandonTheIncident(", StringComparison.Ordinal);
            if (conclude < 0 || abandon < 0) return Say("    no EndTheIncident or AbandonTheIncident");
            int concludeEnd = source.IndexOf("\n    }\n", conclude, StringComparison.Ordinal);
            int abandonEnd = source.IndexOf("\n    }\n", abandon, StringComparison.Ordinal);
            // The quiet-off call must be found after EndTheIncident's signature and no later than
            // its closing brace.
            int thanks = source.IndexOf("QuietTheMusic(run, false);", conclude, StringComparison.Ordinal);
            if (thanks < 0 || thanks > concludeEnd) return Say("    the music never comes back after the last word");
            // The same test for AbandonTheIncident: the call must fall between its signature and
            // its closing brace.
            int begone = source.IndexOf("QuietTheMusic(run, false);", abandon, StringComparison.Ordinal);
            if (begone < 0 || begone > abandonEnd) return Say("    an abandoned incident keeps the music hushed");
            // Three pieces mean exactly two calls: the two just located, and no third anywhere
            // else in the file.
            return source.Split("QuietTheMusic(run, false);").Length == 3
                || Say("    the music is let go somewhere other than the end and the abandon");

        });

        // Runs StoryTalk at 30 frames a second with Incident.MoveOnUnanswered advancing it. Lines
        // with nothing for the captain to answer must move on by themselves, the first asking only
        // after a pause, and the second asking must wait for its answer. It then pins the three
        // places that call MoveOnUnanswered.
        failures += Check("no talk of it hangs: a line with no answer for the captain moves on by itself once it has stood said long enough to read - the mayor's last words, the briefing, the guard's shout - and the last question waits for the captain's NO", () =>
        {
            foreach (var lines in new[] { Incident.MayorLines("M"), Incident.BriefingLines("M"), Incident.PointLines })
            {
                // Each line set runs in its own IncidentRun at the Mayor stage for up to 120
                // simulated seconds. The captain answers whenever an answer is possible, and
                // MoveOnUnanswered is left to advance the rest.
                var run = new IncidentRun(IncidentStage.Mayor);
                var said = new StoryTalk(lines, Gender.Male, 0.5f, 7u);
                for (float t = 0f; t < 120f && !said.Over; t += 1f / 30f)
                {
                    said.Update(1f / 30f);
                    if (said.Answerable) said.Press();
                    Incident.MoveOnUnanswered(run, said, 1f / 30f);
                }
                // On failure, the stuck line's text is printed, or nothing at all if no line is
                // current.
                if (!said.Over) return Say($"    \"{said.Line?.Text}\" hangs on the screen");
            }

            // The first asking moves on by itself, after the beat the captain's silence asks for.
            var first = new StoryTalk(Incident.QuestionLines("M"), Gender.Male, 0.5f, 7u);
            var questioning = new IncidentRun(IncidentStage.Question);
            float waited = 0f;
            // No presses this time, so only MoveOnUnanswered can end the first asking. It must end
            // within 30 s but not before 1.6 s have passed.
            for (; waited < 30f && !first.Over; waited += 1f / 30f)
            {
                first.Update(1f / 30f);
                Incident.MoveOnUnanswered(questioning, first, 1f / 30f);
            }
            if (!first.Over) return Say("    the first asking hangs - the captain's silence never moves it on");
            if (waited < 1.6f) return Say($"    the first asking moves on after {waited:F1} s - no silence for the captain");

            // Asked again, that last question stands until its NO is given.
            var again = new StoryTalk(Incident.AskedAgainLines("M"), Gender.Male, 0.5f, 7u);
            var asking = new IncidentRun(IncidentStage.Question);
            // 30 s with no press must leave the second asking on its first line and unfinished.
            for (float t = 0f; t < 30f; t += 1f / 30f)
            {
                again.Update(1f / 30f);
                Incident.MoveOnUnanswered(asking, again, 1f / 30f);
            }
            if (again.Over || again.At != 0)
                return Say("    asked again, it moved on without the captain's NO");
            // Then, pressing whenever an answer is possible, the whole second talk must finish
            // within a further 240 s.
            for (float t = 0f; t < 240f && !again.Over; t += 1f / 30f)
            {
                again.Update(1f / 30f);
                if (again.Answerable) again.Press();
                Incident.MoveOnUnanswered(asking, again, 1f / 30f);
            }
            if (!again.Over) return Say($"    \"{again.Line?.Text}\" hangs on the screen");
            // Each of the three talks, the mayor's, the briefing and the guard's shout, must pass
            // its own talk to MoveOnUnanswered each tick.
            return Pins(Read(root, "Core", "Intro", "GameIncident.cs"),
                ("if (cut.Talk is { } talk) Incident.MoveOnUnanswered(run, talk, dt);",
                    "the mayor's talk hangs on its last words"),
                ("if (cut.Talk is { } said) Incident.MoveOnUnanswered(run, said, dt);",
                    "the briefing hangs"),
                ("if (cut.Talk is { } shout) Incident.MoveOnUnanswered(run, shout, dt);",
                    "the guard's shout hangs"));

        });

        // Tests the camera maths for the bodies scene. SmokeRise must ease from 0 to a hold. An
        // over-the-shoulder camera must clear the captain's body, shown against two placements
        // known to hide him. It then pins the shot switch, the steady following camera, the rise
        // up a clear column and the captain's route round Bram.
        failures += Check("the bodies are seen as the Gamemaker asked: over the captain's shoulder at Bram, the captain from inside the wagon where Wren lies, and the camera rising off the shoulder until the smoke is over the trees", () =>
        {
            // The camera rises to the smoke gradually, and holds at the top.
            if (Incident.SmokeRise(0f) != 0f || Incident.SmokeRise(6.5f) < 0.999f
                || Incident.SmokeRise(2.4f) is <= 0f or >= 1f)
                return Say("    the camera does not rise gradually and hold");

            // Over the shoulder, the captain's own back never stands between the camera and Bram.
            if (ShoulderHides(3f, 1.9f, 2.7f))
                return Say("    over the shoulder, the captain's own back stands between the camera and Bram");

            // The first cut's shoulder, 0.75 m aside, did hide him - and is caught.
            if (!ShoulderHides(2.3f, 0.75f, 2f))
                return Say("    the first cut's shoulder (0.75 m aside) is not caught hiding Bram - the test proves nothing");

            // The line to Bram keeps clear of the captain's middle; the second cut's, 1.35 m
            // aside, did not.
            var clearance = Incident.ShoulderClearance(3f, 1.9f, 1.9f);
            // The clearance is in metres and 0.65 is its floor. The bad placement 1.35 m aside
            // must fall below that floor, so the two calls bound the rule from both sides.
            if (clearance < 0.65f)
                return Say($"    over the shoulder, the line to Bram passes {clearance:F2} m from the captain's middle - part of him behind their back");
            if (Incident.ShoulderClearance(2.4f, 1.35f, 1.9f) >= 0.65f)
                return Say("    the second cut's shoulder (1.35 m aside, which hid half of him) passes the clearance - the rule proves nothing");

            // The stare at the wagon cuts to Wren herself.
            var source = Read(root, "Core", "Intro", "GameIncident.cs");
            // The camera switch must move to beat 3 once the beat has run StareSeconds times
            // WrenShownAfter.
            if (!source.Contains("3 when run.InBeat >= Incident.StareSeconds * Incident.WrenShownAfter", StringComparison.Ordinal))
                return Say("    the stare at the wagon never cuts to Wren herself");
            // The needles are whole switch arms and statements, so any change to an offset, an
            // argument name or the fallback to run.Shot breaks a pin.
            return Pins(source,
                ("0 or 1 => OverShoulder(run, SteadyFeet(run, dt), BramBody(journey, a) + Vector3.UnitY * V(0.3f)) ?? run.Shot,",
                    "Bram is not seen over the captain's shoulder, the camera steady through their steps"),
                ("2 => OverShoulder(run, SteadyFeet(run, dt), WrenLies(journey, a) + Vector3.UnitY * V(0.4f), machines: false, higher: 1.0f) ?? run.Shot,",
                    "the walk to the wagon is not followed over the shoulder, high enough to see her in it"),
                ("if (MathF.Abs(gap) > still)", "a following camera jumps with every step (\"dont make the camera move up when the players step up\")"),
                ("run.RiseAside = ClearestRise(smoke, ColumnScale(run));", "the camera rises through the trees, not up a clear column"),
                ("var inside = wren + Vector3.UnitY * V(Incident.InsideUpMetres) - toCaptain * V(Incident.InsideBackMetres) + across * V(Incident.InsideAsideMetres);",
                    "the captain is not seen from inside the wagon, past her"),
                ("4 when (run.SceneSmokeAt ?? run.SmokeAt) is { } smoke => RisingToTheSmoke(run, smoke),",
                    "the camera does not rise to the smoke"),
                ("SetTheCaptainBack(journey, a);", "the captain is not stood back from Bram - the walk up to him is a step"),
                ("run.Via = RoundBram(bram, wren, captain);", "the captain walks over Bram to the wagon"),
                ("=> _incident is { } run && (run.Via ?? run.WalkTo) is { } to",
                    "the captain never walks by the place round Bram"));

        });

        // Tests BodyInTheWay and InFrontOf on a straight eye-to-face line. It checks that side
        // turns stay near square on, and that ShotScore ranks faces seen above a shot's turn. It
        // then pins the visibility tests and each scene's shot in GameIncident.
        failures += Check("every scene of the party is filmed on their faces past the trees (the Gamemaker: \"We need to the fronts of gaurds not have trees in the way\"): eyes tried round each shot, scored on the faces they see past blocks, leaves, machines and bodies", () =>
        {
            // The eye and the face stand 10 m apart along X at the same height of 10. A body of
            // 1.8 m is then set on the line, beside it, beyond it and below it.
            var eye = new Vector3(0f, 10f, 0f);
            var face = new Vector3(WorldScale.ToVoxels(10f), 10f, 0f);
            float tall = WorldScale.ToVoxels(1.8f);

            // A body in the line is in the way; one aside of it, behind the face or under the
            // line is not.
            if (!Incident.BodyInTheWay(eye, face, new Vector3(WorldScale.ToVoxels(5f), 8f, 0f), tall))
                return Say("    a body between the camera and a face is not in the way");
            // The same body moved 1 m along Z, off the line.
            if (Incident.BodyInTheWay(eye, face, new Vector3(WorldScale.ToVoxels(5f), 8f, WorldScale.ToVoxels(1f)), tall))
                return Say("    a body a metre aside of the line is in the way");
            // The body placed 12 m out, 2 m past the face.
            if (Incident.BodyInTheWay(eye, face, new Vector3(WorldScale.ToVoxels(12f), 8f, 0f), tall))
                return Say("    a body behind the face is in the way");
            // Feet at 8 − tall − 2 put the head at 6, under the line at height 10.
            if (Incident.BodyInTheWay(eye, face, new Vector3(WorldScale.ToVoxels(5f), 8f - tall - 2f, 0f), tall))
                return Say("    a body under the line is in the way");

            // And a camera behind the face sees none of it.
            if (Incident.InFrontOf(new Vector3(-1f, 0f, 0.1f), Vector3.UnitX))
                return Say("    a camera behind a face counts as seeing it");
            // InFrontOf takes the offset from the face to the camera, plus the way the face looks.
            // Against +X, (-1, 0, 0.1) is behind; straight beside (0, 0, 1) and ahead and aside
            // (1, 0, 0.3) both count as seen.
            if (!Incident.InFrontOf(new Vector3(0f, 0f, 1f), Vector3.UnitX) ||
                !Incident.InFrontOf(new Vector3(1f, 0f, 0.3f), Vector3.UnitX))
                return Say("    a camera beside or before a face does not count as seeing it");

            // A side shot never turns round behind its subject.
            if (Incident.SideTurns.Any(t => MathF.Min(MathF.Abs(t), MathF.Abs(t - MathF.PI)) > 0.7f))
                return Say("    a side shot may turn round behind its subject");

            // Scored: an eye that sees more faces wins, however far it turned.
            float restless = Incident.ShotScore(1f, Incident.ShotTurns.Max(MathF.Abs), Incident.ShotReaches.Max(), Incident.ShotLifts.Max());
            // The restless eye scores one face at the largest turn, reach and lift the shot tables
            // hold. It must still beat an eye with no turn that sees no face.
            if (restless <= Incident.ShotScore(0f, 0f, 1f, 0f))
                return Say("    the shot asked for outweighs a face seen");
            // With the same two faces, a turn of 0.6 must score strictly below no turn.
            if (Incident.ShotScore(2f, 0f, 1f, 0f) <= Incident.ShotScore(2f, 0.6f, 1f, 0f))
                return Say("    a turned eye is worth as much as the one asked for");

            var source = Read(root, "Core", "Intro", "GameIncident.cs");
            // The eye-to-point test must go through WolfPack.ClearLine with IsCameraBlocked.
            // Bodies are tested for every point except the subject's own.
            return Pins(source,
                ("if (!WolfPack.ClearLine(eye, point, IsCameraBlocked, V(0.3f))) return false;", "a leaf or a block between does not hide a face"),
                ("if (!own && Incident.BodyInTheWay(eye, point, feet, tall)) return false;", "a body between does not hide a face"),
                ("PeopleShot(focus, behind, metres: 6.5f, up: 0.35f, fov: 52f, PartyFaces(run), StoryBodies(run), \"the briefing\");", "the briefing is not on the guards' faces"),
                ("faces, StoryBodies(run), \"the march\");", "the march is not on their faces"),
                ("faces, StoryBodies(run), \"the party back at the wreck\");", "the party coming back is not on their faces"),
                ("var threeQuarter = WrenScene.Flat(leftSide + pointing * Incident.PointFrontLean);", "the captain pointing the place out is not filmed from their side, three-quarter on"),
                ("if (facing is { } looks && face == faces[0] && !Incident.InFrontOf(eye - face, looks)) continue;", "the back of a head counts as a face seen"),
                ("\"the rush to the wagon\");", "the rush is not on the captain's face"),
                ("faces, bodies, \"the question\");", "the question is not on the mayor's and the guards' faces"),
                ("run.Shot = OverShoulder(run, _player.Position, seat, machines: false, fov: 48f, higher: 0.6f)", "the empty wagon is not looked into over the shoulder"));

        });

        // Checks the march formation's spacing and that every distance past the town's edge is
        // positive. It then pins how the edge is known, the ground and headroom tests, and the
        // walking pace the story sets on the player.
        failures += Check("the briefing and the march are held out of town (the Gamemaker: \"the guards and player walk over the well on the way out of town, start them further out of town\", then \"the guards start on top of the well still\"): past its edge on the wreck's side, every one of the party on clear ground with a clear way on - spaced so none walks into another (\"The guards and mayor need to walk further appart\") - and the captain kept to the party's pace", () =>
        {
            // Formation at a fixed point facing +X gives four places. All six pairs must stand at
            // least 2 m apart in three-dimensional distance.
            var (first, second, third, fourth) = Incident.Formation(new Vector3(100f, 60f, 100f), Vector3.UnitX);
            Vector3[] party = [first, second, third, fourth];
            for (int i = 0; i < party.Length; i++)
                for (int j = i + 1; j < party.Length; j++)
                    if (Vector3.Distance(party[i], party[j]) < WorldScale.ToVoxels(2f))
                        return Say($"    two of the party stand {Vector3.Distance(party[i], party[j]) * WorldScale.MetresPerVoxel:F1} m apart");
            // The list must not be empty, and every entry must be positive.
            if (Incident.PastTheEdgeMetres.Length == 0 || Incident.PastTheEdgeMetres.Any(m => m <= 0f))
                return Say("    the march may start inside the town");

            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            var game = Read(root, "Core", "Game.cs");
            var player = Read(root, "Core", "Player.cs");
            // Needles that hold \n and the indentation after it match only because Read turns CRLF
            // into LF.
            return Pins(incident,
                    ("run.Radii[(town.X, town.Z)] = town.Radius;", "the town's edge is not known"),
                    ("run.Square = EdgeOfTown(middle, wreck, radius)", "the briefing is held in the town, by its well"),
                    ("cut.Talk = null;\n                BeginTheMarch(run);", "the march does not set off from the briefing"),
                    ("if (!FormationStands(p, on, body)) continue;", "one of the party may stand on a well or a wall"),
                    ("var (front, guardA, guardB, captain) = Incident.Arriving(run.Approach, run.Heading);",
                        "the party comes back to the wreck bunched up, or the captain not in front"),
                    ("if (Blocks.IsSolid(_world.GetBlock(x, (int)MathF.Floor(p.Y + V(h)), z))) return false;",
                        "the way on walks through walls and wells"),
                    ("=> V(Incident.PartyWalkMetresPerSecond) / Player.WalkSpeedVoxels,", "the captain walks off ahead of the party"),
                    ("{ Stage: IncidentStage.Bodies, WalkTo: not null } => V(Incident.SolemnWalkMetresPerSecond) / Player.WalkSpeedVoxels,",
                        "the captain strolls up to Bram"))
                && Pins(game, ("_player.StoryPace = IncidentPace;", "the captain's pace is never set"))
                && Pins(player, ("speed *= StoryPace;", "the pace a cutscene sets does nothing"));
        });

        // Tests the sizing of the cutscene's smoke column by its distance, and the map's quest
        // marker. It then pins the prop smoke's lifetime, its placement by the haze window, and
        // its height just under the treetops toward the town.
        failures += Check("the cutscene's smoke is faked near enough to see (the Gamemaker: \"The smoke cannot be seen if it is actually in the town. It needs to be faked very close for the scene\"): a column within the haze's reach, toward the town, over the crowns", () =>
        {
            // The scale must be 0.4 at 85 m to within 0.0001. It must have grown past 0.4 by 153
            // m, and must stay at or under 1 even at 1000 m.
            if (MathF.Abs(Incident.SceneSmokeScaleAt(85f) - 0.4f) > 0.0001f
                || Incident.SceneSmokeScaleAt(153f) <= 0.4f
                || Incident.SceneSmokeScaleAt(1000f) > 1f)
                return Say("    the cutscene's column is not sized for how far off it stands");
            // MapScreen must draw the quest goal's marker in gold, with the name in upper case.
            if (!Read(root, "Core", "MapScreen.cs").Contains("Marker(at, QuestGold, name.ToUpperInvariant(), QuestGold, goal.Ask, QuestGold,", StringComparison.Ordinal))
                return Say("    the map draws no quest marker over the town");
            // The column is stood up with run.SceneSmokeScale. ClearPlumes must remove it, and its
            // base sits a scaled depth under CanopyTop at the point toward the town.
            return Pins(Read(root, "Core", "Intro", "GameIncident.cs"),
                ("SetTheSceneSmoke(run, a);", "the cutscene has no smoke of its own"),
                ("Raise(scene, run.SceneSmokeScale);", "the cutscene's column is stood up at the town's size"),
                ("_entities.ClearPlumes();", "the prop smoke drifts on after the cutscene (\"hide the smoke once the cutscene ends\")"),
                ("_map.QuestGoal = _incident is { Stage: IncidentStage.Report, Towns.Count: > 0 } reporting",
                    "the town has no marker on the map (\"instead show a marker on the map for the town\")"),
                ("var (hazeStart, hazeEnd) = FogLaw.PlaceWindow(_air, GraphicsTuning.Current, V(horizon));",
                    "the cutscene's smoke is not placed by the view line"),
                ("run.SceneSmokeScale = Incident.SceneSmokeScaleAt(metres) * shrink;", "the cutscene's column is not sized for its distance"),
                ("float scale = ColumnScale(run);", "the cutscene's column rises at the town's size"),
                ("_entities.SpawnPlumePuff(at, velocity, V(Incident.PuffMetres * scale)", "a puff is not drawn to its column's size"),
                ("var at = a.Stop + toward * V(metres);\n        at.Y = CanopyTop(at) - V(Incident.SceneSmokeUnderCrownsMetres * shrink);",
                    "the cutscene's smoke does not climb out of the crowns toward the town (\"make the smoke look like it scoming from below the horizon\")"));
        });

        // SceneSmokeShrink takes the distance to the town's edge and the haze window's start and
        // end. It must give 0.25 in sight, 1 in the haze, and values in between across the window.
        failures += Check("a town in sight gets a small column (the Gamemaker: \"when the town is close in the wagon death staring scene, we need to shrink the size of the fire, otherwise it looks like the town is on fire\"): drawn small while the town can be seen, whole once the haze has it, growing as it fades", () =>
        {
            // Worked through: an edge 60 m off, inside a window opening at 198 m, gives exactly
            // 0.25. An edge 400 m off, past the window's 256 m end, gives exactly 1.
            if (MathF.Abs(Incident.SceneSmokeShrink(60f, 198f, 256f) - 0.25f) > 0.0001f)
                return Say("    a village by the wreck gets the whole column");
            if (MathF.Abs(Incident.SceneSmokeShrink(400f, 198f, 256f) - 1f) > 0.0001f)
                return Say("    a town lost in the haze gets a small column");
            // 227 lies midway between 198 and 256, so the shrink must be strictly between 0.25 and
            // 1 there.
            float fading = Incident.SceneSmokeShrink(227f, 198f, 256f);
            if (fading <= 0.25f || fading >= 1f)
                return Say("    the column jumps as the town fades, rather than growing with the haze");
            // With start and end both at 248 the window never opens. An edge at 100 must give
            // exactly 0.25 and one at 300 exactly 1.
            if (Incident.SceneSmokeShrink(100f, 248f, 248f) != 0.25f || Incident.SceneSmokeShrink(300f, 248f, 248f) != 1f)
                return Say("    a window that never opens does not judge the town in sight");
            // The column's height over a village, with the smoke 110 m off and the town's edge 65
            // m off, is height × scale × shrink. It must stay at or under 15 m.
            float village = Incident.PlumeHeightMetres * Incident.SceneSmokeScaleAt(110f) * Incident.SceneSmokeShrink(65f, 198f, 256f);
            if (village > 15f)
                return Say($"    the column over a village in sight stands {village:F0} m");
            // The shrink must be fed the town's distance less its radius. The window must be
            // clipped to 0.97 of the horizon at its start and to the horizon at its end.
            return Pins(Read(root, "Core", "Intro", "GameIncident.cs"),
                ("float shrink = Incident.SceneSmokeShrink(townMetres - radius,", "a town in sight does not shrink the column"),
                ("MathF.Min(hazeStart * WorldScale.MetresPerVoxel, horizon * 0.97f), MathF.Min(hazeEnd * WorldScale.MetresPerVoxel, horizon));",
                    "the town is not judged by the haze the land is drawn in"));
        });

        // Tests the party's arrival back at the wreck, and the content files for the pointing clip
        // and the jingle. It then pins the point, the empty-wagon shot, the jingle, and a rush
        // slower than a sprint that goes round Bram.
        failures += Check("back at the wreck the captain leads them in and points the place out, sees the wagon empty, and runs to it - not at a sprint (the Gamemaker: \"have the player walking up to the scene first and pointing, then realizing wren is gone and rushing up the to wagon slow rush\")", () =>
        {
            // Arriving at a fixed point heading +X gives four places. All pairs must be at least 2
            // m apart, and the captain must lead.
            var (front, guardA, guardB, captain) = Incident.Arriving(new Vector3(100f, 60f, 100f), Vector3.UnitX);
            Vector3[] arriving = [front, guardA, guardB, captain];
            for (int i = 0; i < arriving.Length; i++)
                for (int j = i + 1; j < arriving.Length; j++)
                    if (Vector3.Distance(arriving[i], arriving[j]) < WorldScale.ToVoxels(2f))
                        return Say($"    two of them come up {Vector3.Distance(arriving[i], arriving[j]) * WorldScale.MetresPerVoxel:F1} m apart");
            // Take(3) covers the front and both guards. Each must have a smaller X than the
            // captain, so with the heading along +X the captain is ahead.
            if (arriving.Take(3).Any(p => p.X >= captain.X))
                return Say("    the captain is not out in front");
            if (Incident.LeadWalkMetres < 3f)
                return Say($"    the captain walks only {Incident.LeadWalkMetres:F1} m up before pointing");

            // Content is looked for two folders above the source root, beside src. SourceRoot is
            // walked again here rather than reusing root.
            if (!File.Exists(Path.Combine(SourceRoot(), "..", "..", "content", "animations", "point.json")))
                return Say("    no pointing clip in content/animations");
            if (!File.Exists(Path.Combine(SourceRoot(), "..", "..", "content", "music", "story/Questionable Jingle - A Person Thought To Be Dead Is Missing.mp3")))
                return Say("    the jingle is not in content/music");

            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            var player = Read(root, "Core", "Player.cs");
            // The pause before the rush and its call are pinned as one piece, joined by a newline.
            // The rush pace divides by the sprint speed that Player exposes.
            return Pins(incident,
                    ("if (AnimationLibrary.TryGet(Incident.PointClip) is { } point) _player.Animation.Start(point);", "the captain does not point"),
                    ("StoryBodies(run, captain: false), \"the captain seeing the wagon empty\");",
                        "the captain's face is not seen as they look to the wagon"),
                    ("if (run.InBeat < Incident.EmptyWagonSeconds) return;\n                BeginTheRush(run, a);",
                        "the run comes before the empty wagon is shown (\"show the stare then show the empty wagon then show the run\")"),
                    ("NoBodies, \"the empty wagon\");", "the empty wagon is not shown"),
                    ("if (File.Exists(jingle)) _music.PlayScore(jingle, TimeSpan.Zero, 0f, Incident.JingleGain);",
                        "no jingle as the empty wagon is first shown - held, so the moods stay away under it"),
                    ("var leftSide = new Vector3(pointing.Z, 0f, -pointing.X);", "the pointing is not filmed from the captain's side"),
                    ("{ Stage: IncidentStage.Rush, Running: true, WalkTo: not null } => V(Incident.RushMetresPerSecond) / Player.SprintSpeedVoxels,",
                        "the run to the wagon is a full sprint"),
                    ("run.Via = RoundBram(bram, wagon, _player.Position);", "the captain runs over Bram to the wagon"))
                && Pins(player, ("public static float SprintSpeedVoxels => SprintSpeed;", "the run is not measured against the sprint"));
        });

        // Checks that the path is hidden during story scenes, that the target is cleared once the
        // town is chosen, that the old per-cell machine tests are gone, and that machine
        // footprints are cached per frame and skipped when far from the line.
        failures += Check("the cameras never stall a scene change: a machine's footprint is worked out once a frame, and one nowhere near a line is not asked about it (the Gamemaker: \"there was some long load time times between scene changes in town\")", () =>
        {
            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            // GameShore must return early from laying the path while a story scene plays, among
            // its other conditions.
            if (!Read(root, "Core", "Intro", "GameShore.cs").Contains("|| _dungeons.Inside is not null || StoryScenePlaying) return;", StringComparison.Ordinal))
                return Say("    the quest's path is laid through a story's scene (\"hide the quest marker from the scenes\")");
            // Both statements must sit together, joined by a newline: first the town chosen by the
            // person's site, then the quest target cleared.
            if (!incident.Contains("run.Town = run.Towns.First(t => t.X == person.Site.X && t.Z == person.Site.Z);\n        _quests.Target = null;", StringComparison.Ordinal))
                return Say("    the path still leads to the mayor once the report is made");
            // Either old helper name anywhere in the file fails the check.
            if (incident.Contains("MachineInTheWay(", StringComparison.Ordinal) || incident.Contains("NearMachine(", StringComparison.Ordinal))
                return Say("    a camera test still asks every cell of every machine (MachineInTheWay / NearMachine)");
            return Pins(incident,
                ("if (_printsAt == _elapsed) return _prints;", "the footprints are worked out again for every test"),
                ("if (FlatFromLine(print.Middle, from, to) > print.Reach + V(1f)) continue;", "a machine far from a line is still walked along it"));
        });

        // Tests WeatherClock directly, then pins the rain call in GameIncident and where it falls
        // in the file.
        failures += Check("it rains at the wreck (the Gamemaker: \"lets have it be raining when they get back to the wagon\"): light rain stood at its full under the black, and on for minutes after", () =>
        {
            // A seeded Random keeps the clock's draws repeatable. Light rain is summoned over the
            // tuned summon time and then stood for 300 s.
            var weather = new WeatherClock(new Random(7));
            var site = new WeatherSite(0, Biome.Forest, 100, 0.1f, 5, _ => 1);
            weather.Summon(WeatherKind.LightRain, WeatherTuning.Current.SummonSeconds, site);
            weather.Stand(300f);
            // Rain must still be the current weather, at full strength, with at least 300 s
            // remaining.
            if (weather.Current != WeatherKind.LightRain || weather.Strength < 1f || weather.Remaining < 300f)
                return Say($"    the rain is {weather.Current} at {weather.Strength:F2} for {weather.Remaining:F0} s");

            var source = Read(root, "Core", "Intro", "GameIncident.cs");
            // Positions in the text: the rain call must exist and must come before the first entry
            // into the Arrive stage.
            int rain = source.IndexOf("_weather.Stand(WeatherKind.LightRain, a.Stop, run.Heading, Incident.RainSeconds);", StringComparison.Ordinal);
            int arrive = source.IndexOf("run.Enter(IncidentStage.Arrive);", StringComparison.Ordinal);
            if (rain < 0) return Say("    no rain at the wreck");
            return rain < arrive || Say("    the rain starts after the black lifts");
        });

        // Tests Incident.Round's ring of places round a middle, then pins that story sweeps spare
        // the incident's party, that the rush sprints, and that the incident steps the captain
        // during its scenes.
        failures += Check("the party: the mayor walked by the story, two guards, round Bram at the end - spaced, never on top of each other - and never swept away by a scene's sweep", () =>
        {
            var middle = new Vector3(100f, 60f, 100f);
            // Three places round a middle, facing a point 10 units along X, at 2.3 m. Each must be
            // 2.3 m off on the ground to within 0.05 m, and at least 2 m from the others.
            var round = Enumerable.Range(0, 3)
                .Select(i => Incident.Round(middle, middle + Vector3.UnitX * 10f, i, 3, 2.3f)).ToList();
            foreach (var spot in round)
            {
                float metres = Vector2.Distance(new Vector2(spot.X, spot.Z), new Vector2(middle.X, middle.Z)) * WorldScale.MetresPerVoxel;
                if (MathF.Abs(metres - 2.3f) > 0.05f) return Say($"    one stands {metres:F2} m from him");
            }
            for (int i = 0; i < round.Count; i++)
                for (int j = i + 1; j < round.Count; j++)
                    if (Vector3.Distance(round[i], round[j]) < WorldScale.ToVoxels(2f))
                        return Say("    two of the party stand close enough to jostle");

            var story = Read(root, "Core", "Intro", "GameStory.cs");
            var game = Read(root, "Core", "Game.cs");
            var wren = Read(root, "Core", "Intro", "GameWren.cs");
            // Game's sprint flag must also be set while the incident's run is on, not only by the
            // shift key.
            return Pins(story, ("if (_incident is { } incident) cast.AddRange(incident.Party);", "the scene's sweep sends the party away"))
                && Pins(game, ("bool sprint = (!handsOff && _keyboard.IsKeyPressed(Key.ShiftLeft)) || IncidentRuns", "the rush to the wagon is walked"))
                && Pins(wren, (": IncidentStep();", "the captain is not walked in the incident's cutscenes"));
        });

        // Draws Vigil's chatter lines and tunes each with Babble. It then requires the vigil to
        // begin inside EndTheIncident and pins the speaker choice, the hearing range, where the
        // sound plays, and the walk home to the reported town.
        failures += Check("after the last word the party keeps a vigil at the wagon (the Gamemaker: \"Lets have the town guards and mayor start talking to each other, while the player heads back to town\"): talking among themselves in the people's own babble, heard only near them, never the same line or speaker twice running - and home after five minutes", () =>
        {
            // 500 draws from a seeded Random. The first passes -1 as the last line so that any
            // line may come first, and each draw must be in range and differ from the one before.
            var random = new Random(11);
            int last = -1;
            for (int i = 0; i < 500; i++)
            {
                int line = Vigil.NextLine(random, last);
                if (line < 0 || line >= Vigil.Chatter.Length) return Say($"    line {line} of {Vigil.Chatter.Length}");
                if (line == last) return Say("    the same line twice running");
                last = line;
            }
            foreach (var said in Vigil.Chatter)
                if (Babble.Tune([said], 7u).Count == 0) return Say($"    \"{said}\" sings nothing");

            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            var vigil = Read(root, "Core", "Intro", "GameVigil.cs");
            // BeginTheVigil must be called after EndTheIncident's signature and before its closing
            // brace.
            int ending = incident.IndexOf("private void EndTheIncident(", StringComparison.Ordinal);
            int begun = ending < 0 ? -1 : incident.IndexOf("BeginTheVigil(run);", ending, StringComparison.Ordinal);
            if (begun < 0 || begun > incident.IndexOf("\n    }\n", ending, StringComparison.Ordinal))
                return Say("    the vigil is not begun on the last word");
            // The set-off home is pinned together with its indentation and newlines, inside the
            // test on the vigil's clock.
            return Pins(incident, ("case IncidentStage.Done: TickTheVigil(run, dt); break;", "the vigil is never kept"))
                && Pins(vigil,
                    ("var choices = party.Where(m => !ReferenceEquals(m, vigil.LastSpeaker)).ToList();", "the same one speaks twice running"),
                    ("bool heard = WolfPack.FlatMetres(vigil.Middle, _player.Position) <= Vigil.HearMetres;", "the talk is heard from anywhere"),
                    ("Sfx.PlayAt(Babble.Sound(note.Vowel, gender), mouth,", "the talk is not sung where the speaker stands"),
                    ("if (vigil.Clock >= Vigil.WaitSeconds)\n                {\n                    SetOffHome(run, vigil, party);", "they never set off home"),
                    ("Home = TownMiddle(run.Town)", "home is not the town the incident was reported in"));
        });

        // Tests Vigil.IsFoe across distance, height, kind and membership, and a mob's health
        // floor. It then runs a real EntityManager to see which target a wolf picks, and whether
        // the guards' fight counts as the player's.
        failures += Check("the guards fight what comes at the wagon (the Gamemaker: \"Have them react to mobs and fight mobs that appraoch\"): a wolf near them is a foe - never a sheep, a story's creature, a summon or one of the party; a creature with a guard nearer than the captain goes for the guard; a guard is never killed for it, and their fight is not the captain's", () =>
        {
            var middle = new Vector3(40f, 80f, 40f);
            // A creature stood `metres` off the middle and `up` above it.
            Mob At(MobKind kind, float metres, float up = 0f) => new(kind,
                middle + new Vector3(WorldScale.ToVoxels(metres), WorldScale.ToVoxels(up), 0f), 1, new Random(3));

            var party = new List<Mob>();
            // The last argument is a reach in metres. At 16 a wolf 20 m off is left out; at 26 it
            // is taken in.
            if (!Vigil.IsFoe(At(MobKind.Wolf, 10f), party, middle, 16f))
                return Say("    a wolf 10 m off is no foe");
            if (Vigil.IsFoe(At(MobKind.Wolf, 20f), party, middle, 16f))
                return Say("    a wolf 20 m off is a foe before it comes near");
            if (!Vigil.IsFoe(At(MobKind.Wolf, 20f), party, middle, 26f))
                return Say("    a wolf backing off to 20 m mid-fight is let go");
            // A wolf 4 m out but 9 m up must not count, so height is held against it.
            if (Vigil.IsFoe(At(MobKind.Wolf, 4f, 9f), party, middle, 16f))
                return Say("    a wolf on a ledge 9 m up is a foe");
            if (Vigil.IsFoe(At(MobKind.Sheep, 5f), party, middle, 16f))
                return Say("    a sheep is a foe");
            // The same wolf is set apart twice, once marked Scripted and once added to the party
            // list. Either must stop it being a foe.
            var scripted = At(MobKind.Wolf, 5f);
            scripted.Scripted = true;
            if (Vigil.IsFoe(scripted, party, middle, 16f))
                return Say("    a story's own creature is a foe");
            var member = At(MobKind.Wolf, 5f);
            party.Add(member);
            if (Vigil.IsFoe(member, party, middle, 16f))
                return Say("    one of the party is a foe");

            // A floor of 40% against a 10000 blow must leave the mob alive, at exactly the floor
            // to within 0.01.
            var held = At(MobKind.Skeleton, 0f);
            held.HealthFloor = held.MaxHealth * 0.4f;
            held.ApplyDamage(10000f, Vector3.Zero, null);
            if (!held.IsAlive || MathF.Abs(held.Health - held.MaxHealth * 0.4f) > 0.01f)
                return Say($"    a guard held up at {0.4f:P0} is left at {held.Health:F1}");

            // A bare world and an item library in a new temporary folder stand behind the entity
            // manager. Wild spawns are held off so that only the mobs added below are about.
            var world = new VoxelWorld((Silk.NET.OpenGL.GL)null!, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_vigil_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
            var player = new Player();
            // The player is 50 m off, a defending guard stands at the middle, and a wolf is 3 m
            // away. The wolf's quarry must be the guard.
            player.TeleportTo(middle + new Vector3(WorldScale.ToVoxels(50f), 0f, 0f));
            var guard = At(MobKind.Skeleton, 0f);
            guard.Defends = true;
            guard.Scripted = true;
            var wolf = At(MobKind.Wolf, 3f);
            entities.AddMobForChecks(guard);
            entities.AddMobForChecks(wolf);
            if (!ReferenceEquals(entities.QuarryForChecks(wolf, player), guard))
                return Say("    the wolf walks past a guard standing his ground");
            // With the player at 3.5 m, 0.5 m from the wolf against the guard's 3 m, the quarry
            // must now be the player.
            player.TeleportTo(middle + new Vector3(WorldScale.ToVoxels(3.5f), 0f, 0f));
            if (!ReferenceEquals(entities.QuarryForChecks(wolf, player), player))
                return Say("    the wolf leaves the captain beside it for a guard further off");

            // Back at 50 m, with the guard and wolf put into fighting states, two updates of 1/60
            // s must not put the player in combat.
            player.TeleportTo(middle + new Vector3(WorldScale.ToVoxels(50f), 0f, 0f));
            EntityManager.SetStateForChecks(guard, MobState.Windup);
            EntityManager.SetStateForChecks(wolf, MobState.Chase);
            entities.Update(1f / 60f, player);
            entities.Update(1f / 60f, player);
            if (entities.PlayerInCombat)
                return Say("    the guards' fight at the wagon holds the captain in combat");

            // A wolf at 52 m stands 2 m from the player. Set to chase, it must put the player in
            // combat after two updates.
            var hunter = At(MobKind.Wolf, 52f);
            entities.AddMobForChecks(hunter);
            EntityManager.SetStateForChecks(hunter, MobState.Chase);
            entities.Update(1f / 60f, player);
            entities.Update(1f / 60f, player);
            return entities.PlayerInCombat || Say("    a wolf at the captain is no longer the captain's fight");
        });

        // Requires the guard design to carry its own damage points while the mob kind built from
        // it has none. It then pins how the vigil starts, fights, leashes and ends a fight and
        // returns to its posts.
        failures += Check("a fight breaks off the talk and the talk picks up after it: the guards go at what came, a blow and a breath between - their own design's blow, a peaceful person's damage being none - chase it no further than the leash, and come back to their posts, mended and spared again; the mayor holds his ground", () =>
        {
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            // A missing design and a design with zero or negative damage points fail alike.
            var guard = mobs.Find("town_guard");
            if (guard is null || guard.DamagePoints <= 0f)
                return Say("    no town guard's blow in the design");
            // The kind built from the design must have a base damage of exactly 0, so the guard's
            // blow can only come through the vigil's table.
            if (MobKind.FromBlueprint(guard).BaseDamage != 0f)
                return Say("    a peaceful guard carries damage of his own - the vigil's own blow is not needed");
            // Each pin names one step of the fight's cycle: the start on a foe, the talk stopped
            // and the guards unspared, the stand-down when no foe or swing is left, healing and
            // sparing, the walk back, and the blow from the Blow table.
            return Pins(Read(root, "Core", "Intro", "GameVigil.cs"),
                ("if (foes.Count > 0 && vigil.Stage != VigilStage.Fighting) ToArms(run, vigil, foes);", "a creature coming near starts no fight"),
                ("StopTheTalk(vigil, Vigil.AfterFightQuiet);\n        foreach (var guard in GuardsOf(run)) guard.Spared = false;",
                    "the talk goes on through a fight, or the guards take no blows"),
                ("if (foes.Count == 0 && !GuardsOf(run).Any(g => g.SwingingScripted)) StandDown(run, vigil);", "the fight is never over"),
                ("guard.StandDown();\n            guard.Heal(guard.MaxHealth);\n            guard.Spared = true;",
                    "the guards are not stood down, mended and spared after"),
                ("vigil.Stage = vigil.AfterTheFight;", "the vigil does not go back to what it was doing"),
                ("mob.Stalk(_world, post, V(Vigil.WalkMetresPerSecond), dt);", "the guards do not walk back to their posts"),
                ("foe.ApplyDamage(vigil.Blow.GetValueOrDefault(guard, Vigil.GuardBlow),", "a guard's blow is not his design's own"),
                ("var foe = foes.Where(f => WolfPack.FlatMetres(f.Feet, post) <= Vigil.LeashMetres)", "a guard chases past the leash"),
                ("if (rest <= 0f) guard.BeginScriptedSwing();", "a guard never swings"));
        });

        // Builds a mob at ten times the ring's health and tests Vigil.OnTheWalk on four stage
        // pairs. It then pins the guards' spawn with that factor, the triple blow, and where a
        // fight is measured from.
        failures += Check("the guards are fully kitted (the Gamemaker: \"Make the guards have 10x as much health and 3x as much damage. They are fully kitted\"), and a fight on the walk home is the walk's own: measured where the three are, not from the wagon they left - so it does not end the frame it begins and reset every swing", () =>
        {
            var at = new Vector3(40f, 80f, 40f);
            // The ring's scales at this spot are fetched, and the kitted mob gets their health
            // times ten. Its MaxHealth must be ten times the plain mob's, to within 0.01.
            var (health, damage, xp) = WorldRings.MobScalesAt((int)at.X, (int)at.Z);
            var plain = new Mob(MobKind.Skeleton, at, 1, new Random(3));
            var kitted = new Mob(MobKind.Skeleton, at, 1, new Random(3), (health * 10f, damage, xp));
            if (MathF.Abs(kitted.MaxHealth - plain.MaxHealth * 10f) > 0.01f)
                return Say($"    kitted {kitted.MaxHealth:F0} against plain {plain.MaxHealth:F0}");
            // Traced: Leaving is the walk, and so is Fighting with Leaving to return to. Fighting
            // with Waiting to return to, and Waiting itself, are not.
            if (!Vigil.OnTheWalk(new VigilRun { Stage = VigilStage.Leaving }))
                return Say("    the walk home is not the walk");
            if (!Vigil.OnTheWalk(new VigilRun { Stage = VigilStage.Fighting, AfterTheFight = VigilStage.Leaving }))
                return Say("    a fight on the walk home is measured from the wagon");
            if (Vigil.OnTheWalk(new VigilRun { Stage = VigilStage.Fighting, AfterTheFight = VigilStage.Waiting }))
                return Say("    a fight at the wagon is measured from the walk");
            if (Vigil.OnTheWalk(new VigilRun { Stage = VigilStage.Waiting }))
                return Say("    the wait is the walk");

            var incident = Read(root, "Core", "Intro", "GameIncident.cs");
            var vigil = Read(root, "Core", "Intro", "GameVigil.cs");
            // The spawn passes Vigil.GuardHealthTimes, and the ring scales multiply only the
            // health by it.
            return Pins(incident,
                    ("run.GuardA ??= SpawnStoryPerson(Incident.GuardDesign, guardA, run.Heading, Vigil.GuardHealthTimes);", "the first guard is not born kitted"),
                    ("run.GuardB ??= SpawnStoryPerson(Incident.GuardDesign2, guardB, run.Heading, Vigil.GuardHealthTimes);", "the second guard is not born kitted"),
                    ("ringScales: (ring.Health * healthTimes, ring.Damage, ring.Xp)", "a story person's health is not trimmed at birth"))
                && Pins(vigil,
                    ("vigil.Blow[guard] = Vigil.GuardBlowTimes * (", "a guard's blow is not three times his design's"),
                    ("var near = Vigil.OnTheWalk(vigil) ? MiddleOf(party) : vigil.Middle;", "a fight is measured from the wagon whatever"));
        });

        // Tests that a defending mob turns away damage whose source is a Player but takes a
        // wolf's. It then counts and pins the guard exclusions in every player attack path of the
        // entity code.
        failures += Check("the player cannot hurt the guards (the Gamemaker: \"the player should not be able to hurt the guards\"): a blow the player is the source of is turned away while a creature's lands, and the player's swing, thrown spear, shots, slam, whirlwind, moves and weapon effects all pass through them", () =>
        {
            var at = new Vector3(40f, 80f, 40f);
            // 20 damage from a Player must leave Health unchanged. The same 20 from a wolf must
            // lower it.
            var guard = new Mob(MobKind.Skeleton, at, 1, new Random(3)) { Defends = true };
            float before = guard.Health;
            guard.ApplyDamage(20f, Vector3.Zero, new Player());
            if (guard.Health != before)
                return Say($"    the player's blow took {before - guard.Health:F0} off a guard");
            guard.ApplyDamage(20f, Vector3.Zero, new Mob(MobKind.Wolf, at, 1, new Random(4)));
            if (guard.Health >= before)
                return Say("    a wolf's bite does not land on a guard - the floor and the fight mean nothing");

            var mob = Read(root, "Entities", "Mob.cs");
            var manager = Read(root, "Entities", "EntityManager.cs");
            var abilities = Read(root, "Entities", "EntityManagerAbilities.cs");
            // Occurrences counts the exact text. The guard skip must appear twice in the manager,
            // the area skip twice, and the living-mob filter three times.
            if (Occurrences(manager, "if (!mob.IsAlive || mob.Defends) continue;") != 2)
                return Say("    the thrown spear or the shot still strikes a guard");
            if (Occurrences(manager, "if (!target.IsAlive || target.Defends || target.Ally || target.Spared || DistanceToBox(caster.Feet, target) >") != 2)
                return Say("    the slam or the whirlwind still strikes a guard");
            if (Occurrences(manager, "var living = _mobs.Where(m => m.IsAlive && !m.Defends).Cast<ICombatTarget>().ToList();") != 3)
                return Say("    a weapon's effects still reach a guard");
            // Mob.ApplyDamage must return early for a player's blow on a defending mob. The swing
            // and the abilities must skip defending targets.
            return Pins(mob, ("if (!IsAlive || Spared || (Defends && source is Core.Player)) return;", "a blow of the player's lands on a guard"))
                && Pins(manager, ("if (!mob.IsAlive || mob.Spared || mob.Defends || mob.Ally || struck.Contains(mob)) continue;", "the player's swing strikes a guard"))
                && Pins(abilities, ("if (!target.IsAlive || target.Ally || target.Defends) continue;", "the player's moves catch a guard"));
        });

        // The summary line is printed once all checks have run, with the failure count when there
        // is one.
        Console.WriteLine(failures == 0 ? "All it-was-an-ambush checks passed." : $"{failures} it-was-an-ambush check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Places a standing body at a fixed point and a target 1.9 m along X and 0.3 m up. A camera
    /// goes `back` metres behind along -X, `aside` along Z and `up` above, and BodyInTheWay decides
    /// whether that player-height body blocks the line. For example, 3, 1.9, 2.7 must not hide and
    /// 2.3, 0.75, 2 must hide.
    /// </summary>
    private static bool ShoulderHides(float back, float aside, float up)
    {
        var wren = new Vector3(0f, 10f, 0f);
        var bram = wren + Vector3.UnitX * WorldScale.ToVoxels(1.9f) + Vector3.UnitY * WorldScale.ToVoxels(0.3f);
        return Incident.BodyInTheWay(
            wren - Vector3.UnitX * WorldScale.ToVoxels(back) + Vector3.UnitZ * WorldScale.ToVoxels(aside)
                + Vector3.UnitY * WorldScale.ToVoxels(up), bram, wren, Player.Height);
    }

    /// <summary>
    /// Each pin is a line the source must hold, with what it means when it is missing.
    /// </summary>
    private static bool Pins(string source, params (string Needle, string Says)[] pins)
    {
        // Stops at the first missing needle and prints its meaning together with the needle. An
        // empty list of pins passes.
        foreach (var (needle, says) in pins)
            if (!source.Contains(needle, StringComparison.Ordinal)) return Say($"    {says} ({needle})");
        return true;
    }

    /// <summary>
    /// Walks up from the running program's folder to the first folder holding Belnozo.slnx and
    /// returns its src/Belnozo path.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // With no Belnozo.slnx found up the tree, the path falls back to the working directory.
        // Every Read then throws, and that is reported per check.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false, so `test || Say(reason)` passes on true and prints the reason on
    /// false.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Any exception thrown by the test is printed with its type name and counted as a failure, so
    /// one broken check never stops the others.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        try { pass = test(); }
        catch (Exception exception)
        {
            Console.WriteLine($"    threw {exception.GetType().Name}: {exception.Message}");
            pass = false;
        }
        Console.WriteLine((pass ? "  pass  " : "  FAIL  ") + name);
        return pass ? 0 : 1;
    }

    /// <summary>
    /// The root comes first and the parts follow it, joined with Path.Combine.
    /// </summary>
    private static string Read(string root, params string[] parts)
    {
        var all = new[] { root }.Concat(parts).ToArray();
        // CRLF is turned into LF so that needles holding \n match the same whatever line endings
        // the checkout has.
        return File.ReadAllText(Path.Combine(all)).Replace("\r\n", "\n");
    }


    // A villager stood on a site - only what the story reads off one: who the town is.
    private static Villager TownsPerson(string type, (int X, int Z) site) => new(null, type, "Maud Marsh",
        "Somewhere", site, Vector3.Zero, 0f, "", Gender.Male, null);
    // Metres apart on the ground, by block coordinate.
    private static float FlatMetres(Vector3 p, Vector3 q) =>
        Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(q.X, q.Z)) * WorldScale.MetresPerVoxel;
    /// <summary>
    /// Splitting gives one piece more than the needle occurs. A needle found twice gives three
    /// pieces and a result of 2, and one never found gives 0.
    /// </summary>
    private static int Occurrences(string source, string needle) => source.Split(needle).Length - 1;
}
