/*
 * Adds up the results of six named checks on abandoning a quest online. Each check is a lambda
 * that returns true, or calls Say with a reason. The first writes an abandon report and its answer
 * through Wire and reads them back. The next three drive a Rig's session and client with answers
 * received from the server and with scenes. The last two load the game's and the server's source
 * text, find exact lines in it and compare their positions to prove the steps come in the order
 * the client needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Online;

namespace Belnozo.Core;

public static partial class OnlineStorySelfTest
{
    /// <summary>
    /// Starts from 0 and adds what each Check returns, so a new check is one more "+ Check(...)"
    /// term in the chain.
    /// </summary>
    private static int AbandonChecks() =>
        0
        + Check("abandon (wire 28): the wire is 28 or later; the report's new kind (5) and the answer's new verdict (25) read back what was written, with the abandon's marker as the answer's objective; the kinds and verdicts that were are the numbers they were", () =>
        {
            // Wire runs the given Write and returns the packet number it wrote with a reader over
            // the written bytes. Only Kind, Quest and Feet are set here, so the read-back below
            // also proves the unset fields come back empty.
            var (packet, reader) = Wire(new QuestReport
            {
                Kind = StoryKind.Abandon, Quest = "payback",
                Feet = new Vector3(5, 6, 7),
            }.Write);
            // The check expects a quest report of any kind, the abandon included, to go out as
            // packet 232.
            if (packet != 232) return Say("    the abandon's report");
            var got = QuestReport.Read(reader);
            // Objective "", Index 0 and Held false were never set on the report, so they must be
            // read back as their defaults.
            if (got.Kind != StoryKind.Abandon || got.Quest != "payback" || got.Objective != ""
                || got.Index != 0 || got.Held || got.Feet != new Vector3(5, 6, 7))
                return Say("    the abandon's report");
            (packet, reader) = Wire(new StoryAnswer
            {
                About = StoryAnswers.Quest, Verdict = StoryVerdict.Abandoned, Name = "payback",
                Objective = "abandon", Feet = new Vector3(1, 2, 3),
            }.Write);
            // The check expects the story answer to go out as packet 234.
            if (packet != 234) return Say("    the abandon's answer");
            var back = StoryAnswer.Read(reader);
            if (back.About != StoryAnswers.Quest || back.Verdict != StoryVerdict.Abandoned
                || back.Name != "payback" || back.Objective != "abandon" || back.Feet != new Vector3(1, 2, 3))
                return Say("    the abandon's answer");
            return true;
        })
        + Check("abandon: the server's verdict ABANDONED, HEARD, leaves the scene at once - the teleport that puts the body where the quest starts and the character with the kit put back come right behind it, and in a scene the session holds the character and refuses a teleport - and a REFUSED abandon (NOT ON, carrying the same marker) leaves nothing; the verdict waits for the game", () =>
        {
            // The rig is disposed when the lambda returns, on every early failure as well as on
            // success.
            using var rig = new Rig();
            var s = rig.Session;
            // With the session in a scene, each answer below must be judged against InScene.
            s.BeginScene(1, "payback", new Vector3(10, 5, 10), send: true);
            if (!s.InScene) return Say("    the scene did not begin");
            // Receive feeds the session bytes as if they came from the server. NOT ON carries the
            // same marker as a real abandon, so only the verdict may decide whether the scene
            // ends.
            Receive(s, w => new StoryAnswer
            {
                About = StoryAnswers.Quest, Verdict = StoryVerdict.NotOn,
                Name = "payback", Objective = "abandon",
            }.Write(w));
            if (!s.InScene) return Say("    a refused abandon left the scene");

            // A character and a server move arrive while the scene is on; neither may be handed to
            // the game yet.
            Receive(s, w => NetMessages.WriteCharacter(w, NetProtocol.Pack(SaveSystem.ToJson(new SaveData()))));
            s.ServerMoved(new Vector3(400, 20, 400), 0f);
            if (s.TakeCharacter() is not null || s.TakeTeleport() is not null)
                return Say("    a character or a teleport was handed over in a scene");

            // The verdict ABANDONED must end the scene the moment it is heard, before the game
            // reads its queue.
            Receive(s, w => new StoryAnswer
            {
                About = StoryAnswers.Quest, Verdict = StoryVerdict.Abandoned,
                Name = "payback", Objective = "abandon",
            }.Write(w));
            if (s.InScene) return Say("    the verdict ABANDONED heard did not leave the scene");
            // The move at X 500 arrives after the scene ended. TakeTeleport must return that one,
            // not the X 400 move refused in the scene.
            s.ServerMoved(new Vector3(500, 20, 500), 1f);
            if (s.TakeTeleport() is not { } back || back.Item1.X != 500) return Say("    the teleport that follows the verdict was refused");
            // The character received during the scene was kept and is handed over once the scene
            // is left.
            if (s.TakeCharacter() is null) return Say("    the character that was waiting was not handed over once the scene was left");
            // The session ends the scene itself, yet both answers stay queued in arrival order for
            // the game: NOT ON first, then ABANDONED.
            return s.StoryAnswers.Count == 2 && s.StoryAnswers.Dequeue().Verdict == StoryVerdict.NotOn
                && s.StoryAnswers.Dequeue().Verdict == StoryVerdict.Abandoned || Say("    the verdicts did not wait for the game in order");
        })
        + Check("abandon: ABANDONED for a quest heard while the body is NOT in a scene changes nothing for the session (nothing to leave), and a verdict of any other kind about a quest - an Accepted step - never leaves a scene", () =>
        {
            using var rig = new Rig();
            var s = rig.Session;
            // Outside a scene, ABANDONED is queued for the game and leaves InScene false.
            Receive(s, w => new StoryAnswer
            {
                About = StoryAnswers.Quest, Verdict = StoryVerdict.Abandoned,
                Name = "shipwrecked", Objective = "abandon",
            }.Write(w));
            if (s.InScene || s.StoryAnswers.Count != 1) return Say("    the verdict outside a scene did something");
            s.BeginScene(1, "shore", new Vector3(10, 5, 10), send: true);
            // A quest answer whose verdict is Accepted, and a scene answer below it, must both
            // leave the scene running. Only the pairing of Quest with Abandoned ends it.
            Receive(s, w => new StoryAnswer
            {
                About = StoryAnswers.Quest, Verdict = StoryVerdict.Accepted,
                Name = "shipwrecked", Objective = "loot_the_chest",
            }.Write(w));
            Receive(s, w => new StoryAnswer
            {
                About = StoryAnswers.Scene, Verdict = StoryVerdict.SceneChanged, Name = "pack",
            }.Write(w));
            return s.InScene || Say("    a verdict that is not an abandon's left the scene");
        })
        + Check("abandon: the quests the server holds are taken once they FOLLOW its verdict - when it has judged every report sent (the abandon is one) and none waits for the world to be the captain's; never before", () =>
        {
            using var rig = new Rig();
            // A state that holds no quests and has judged no reports.
            var beat = new QuestState { Quests = new List<QuestStateEntry>(), Judged = 0 };
            // Follows(state, sent) is true when the state has judged every report sent. The wrap
            // cases below expect the counts to match within 0..65535: 65537 sent matches Judged 1,
            // since 65537 - 65536 = 1.
            if (!rig.Client.Follows(beat, 0)) return Say("    a state that has judged everything sent does not follow it");
            if (rig.Client.Follows(beat, 1)) return Say("    a state that has judged less than was sent follows it");
            // the wrap: the report's count runs 0..65535, the state's too
            if (!rig.Client.Follows(beat with { Judged = 65535 }, 65535)
                || !rig.Client.Follows(beat with { Judged = 1 }, 65537)) return Say("    the count does not wrap as the reports' count does");
            // Out of play, with a quest started, the same state that followed at 0 must no longer
            // follow 0.
            rig.InPlay = false; // the pause menu's window: no take
            rig.Keeper.Start(Quests.Shipwrecked, holdFirst: false);
            return !rig.Client.Follows(beat, 0) || Say("    a state follows reports that have not been sent");
        })
        + Check("abandon: the game's wiring, each where it must be - the pause menu's ABANDON online sends the request naming the quest on (one at a time) and does nothing else of the quest's; the answer with the marker is the abandon's own; the server's yes holds the story's scenes and the quests it holds are taken the moment they follow it, before the comparison's own gap, with the road's ambush forgotten while the story is not past it; a request never answered is let go", () =>
        {
            // Source returns a file's text by folder and name. The checks match with Ordinal, so
            // any change of spacing, line breaks or wording in these lines fails them.
            var menu = Source("Core", "GameAbandon.cs");
            var loop = Source("Core", "GameOnlineStory.cs");
            var session = Source("Online", "OnlineSession.Story.cs");
            if (!menu.Contains("if (Online)\n        {\n            AskTheServerToAbandon(quest);\n            return;\n        }", StringComparison.Ordinal))
                return Say("    the pause menu's ABANDON online is not a request to the server");
            if (!menu.Contains("session.SendQuestReport(new QuestReport { Kind = StoryKind.Abandon, Quest = quest.Id, Feet = _player.Position });", StringComparison.Ordinal))
                return Say("    the request is not a report of the kind Abandon naming the quest on");
            // A second request is refused while one is waiting for its answer or while the hold
            // from a yes is still on.
            if (!menu.Contains("if (_abandonAsked is not null || _abandonHold) return;", StringComparison.Ordinal))
                return Say("    a second request goes before the first is answered");
            if (!menu.Contains("_abandonHold = true;", StringComparison.Ordinal)
                || !menu.Contains("if (_abandonHold && session.ClockNow - _abandonHeardAt > 30.0) _abandonHold = false;", StringComparison.Ordinal))
                return Say("    the story's hold is not set by the yes, or never let go of");
            if (!menu.Contains("if (_abandonAsked is not null && session.ClockNow - _abandonAskedAt > 20.0)", StringComparison.Ordinal))
                return Say("    a request the server never answered is never let go of");

            // IndexOf gives -1 when a line is missing. The chain of comparisons below fails on any
            // -1, because -1 is below every found position. It also fails when the lines are in
            // another order.
            var answers = loop.IndexOf("HearStoryAnswer(session, answer);", StringComparison.Ordinal);
            var settled = loop.IndexOf("if (_abandonHold && session.ServerQuests is { } held && Story.Follows(held, session.QuestReportsSent))", StringComparison.Ordinal);
            var take = loop.IndexOf("ResyncStory(held, abandoned: true);", StringComparison.Ordinal);
            var compare = loop.IndexOf("Story.Diverged(session.ServerQuests, session.QuestReportsSent, dt) is { } theirs) ResyncStory(theirs);", StringComparison.Ordinal);
            if (answers < 0 || settled < answers || take < settled || compare < take)
                return Say("    the frame does not read the answers, then take the quests an abandon names, then compare");
            // While the hold is on, Tick gets a null scene, so the story starts no scene until the
            // held quests are taken.
            if (!loop.Contains("switch (Story.Tick(_abandonHold ? null : facts.Scene(), _player.Facing, dt, facts.FreeStretch))", StringComparison.Ordinal))
                return Say("    the story's scenes are not held while the quests wait to be taken");
            // Answers carrying the abandon's marker go to HearAbandonAnswer and return before the
            // general answer handling.
            if (!loop.Contains("if (answer.About == StoryAnswers.Quest && answer.Objective == QuestAbandon.Marker)\n        {\n            HearAbandonAnswer(answer);\n            return;\n        }", StringComparison.Ordinal))
                return Say("    the answer with the marker is not the abandon's own");
            if (!loop.Contains("if (abandoned && !QuestAbandon.KeepsTheAmbush(taken)) _savedAmbush = null;", StringComparison.Ordinal))
                return Say("    the road's ambush is kept through an abandon of a quest the story is not past");
            if (!loop.Contains("TickOnlineAbandon(session);", StringComparison.Ordinal))
                return Say("    a request never answered is never let go of (the frame)");
            // The session's own line leaves the scene as the answer is heard, which is what the
            // second check above relies on.
            return session.Contains("if (heard is { About: global::Belnozo.Online.StoryAnswers.Quest, Verdict: StoryVerdict.Abandoned }) SceneEndedByServer();", StringComparison.Ordinal)
                || Say("    the session does not leave the scene as the verdict is heard");
        })
        + Check("abandon: the server does it in the order the client needs - what waited for its time judged FIRST, the group's part before the ledger is touched, the leave rule's kit put back before the record is, the VERDICT before the scene's end (a session still in the scene would refuse the teleport and the character), the body put at the quest's start only when the leave rule did not apply, the quests told last; the request is judged before any place is taken from it", () =>
        {
            // The server files are read from a sibling folder of the source root. Carriage returns
            // are stripped so the multi-line needles, written with "\n", match files saved with
            // CRLF.
            var host = File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "ServerStory.Abandon.cs")).Replace("\r\n", "\n");
            var story = File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "ServerStory.cs")).Replace("\r\n", "\n");
            // Find searches from position 0; a negative result marks the line as missing.
            var early = OnlineUiSelfTest.Find(host, "SettleEarlyReports(s, now, \"abandoned a quest\");", 0);
            var which = OnlineUiSelfTest.Find(host, "if (keeper.Active is not { } quest || quest.Id != named)", 0);
            var group = OnlineUiSelfTest.Find(host, "Party?.OnAbandoning(s);", 0);
            var rewind = OnlineUiSelfTest.Find(host, "bool rewind = inScene && free is not null && FightPoints.Applies(free, keeper);", 0);
            var kit = OnlineUiSelfTest.Find(host, "if (rewind) free!.Kit?.PutBack(s.Player, keepExperience: true);", 0);
            var ledger = OnlineUiSelfTest.Find(host, "st.Ledger.Restore(saved, now);", 0);
            var verdict = OnlineUiSelfTest.Find(host, "Answer(s, StoryAnswers.Quest, StoryVerdict.Abandoned, 0, named, back, QuestAbandon.Marker);", 0);
            var scene = OnlineUiSelfTest.Find(host, "if (inScene) EndScene(s, rewind ? free!.Feet : st.Anchor, rewind ? free!.Facing : s.Player.Facing, now, st.SceneSeq, ended: true);", 0);
            var place = OnlineUiSelfTest.Find(host, "if (!rewind) BeginPlacing(s, quest.Id, now);", 0);
            var tell = OnlineUiSelfTest.Find(host, "SendQuestState(s);\n        _save(s);\n    }", 0);
            // Every step must be present before their order is compared, so a missing step is
            // reported as missing rather than as out of order.
            if (new[] { early, which, group, rewind, kit, ledger, verdict, scene, place, tell }.Any(i => i < 0))
                return Say("    a step of the server's abandon is missing");
            // Ten positions in a strict chain: settling early reports, checking the named quest,
            // the group, the leave rule, the kit, the ledger, the verdict, the scene's end, the
            // placing and finally the quest state with the save.
            if (!(early < which && which < group && group < rewind && rewind < kit && kit < ledger
                && ledger < verdict && verdict < scene && scene < place && place < tell))
                return Say("    the server's abandon does its steps in another order");

            // In ServerStory.cs the abandon must be routed after the place-number check and before
            // TakePlace judges the report's feet.
            var route = OnlineUiSelfTest.Find(story, "a quest report at a place that is not a number", 0);
            var routed = OnlineUiSelfTest.Find(story, "if (m.Kind == StoryKind.Abandon)", 0);
            var judged = OnlineUiSelfTest.Find(story, "if (!TakePlace(s, m.Feet, now, out var why))\n            {\n                Strike(s, why, \"a quest report's place\");", 0);
            if (route < 0 || routed < route || judged < routed)
                return Say("    the abandon is not routed after the number check and before any place is taken from the report");
            // GameHost must call Story.Wanted with its centres for the ground to be generated
            // around a quest's start.
            if (!File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "GameHost.cs")).Replace("\r\n", "\n")
                    .Contains("Story.Wanted(_centres);", StringComparison.Ordinal))
                return Say("    the host does not generate the ground round a place a quest starts at while a body waits for it");
            // The story's tick must move a body waiting to be placed.
            if (!story.Contains("if (st.Placing is not null) TickPlacing(s, now);", StringComparison.Ordinal))
                return Say("    the story's tick does not put a waiting body where its quest starts");
            // Paying once: paidBefore is read before any payment, and rewards and the fight's
            // drops go only when it is false. The step is marked paid afterwards, and only when it
            // pays and was not paid before.
            return OnlineUiSelfTest.Find(story, "bool paidBefore = pays && st.Ledger.Keeper.StepPaid(quest, objective);", 0) > 0
                && OnlineUiSelfTest.Find(story, "rewards: !paidBefore);", 0) > 0
                && OnlineUiSelfTest.Find(story, "if (!paidBefore) PayTheFightsDrops(s, m.Kind, objective, feet);", 0) > 0
                && OnlineUiSelfTest.Find(story, "if (pays && !paidBefore) st.Ledger.Keeper.MarkStepPaid(quest, objective);", 0) > 0
                || Say("    Judge pays a step that paid before, or never marks one paid");
        });
}
