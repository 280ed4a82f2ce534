using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using LiteNetLib.Utils;
using Belnozo.Entities;
using Belnozo.Online;

namespace Belnozo.Core;

public static partial class OnlineStorySelfTest
{
    // ------------------------------------------------------------------ checks

    private static int ClientChecks()
    {
        var failures = 0;

        // The keeper's events go up as reports, in the order they happened, each with
        // where the captain stood
        failures += Check("client: the quests' events are told to the server as reports - a start (held back), the objective released, a step with its place in the quest and whether the next is held, a finish - with where the captain stood", () =>
        {
            using var rig = new Rig();
            var quest = Quests.Shipwrecked;

            rig.Keeper.Start(quest, holdFirst: true);
            rig.Keeper.Give();
            rig.Keeper.Complete("loot_the_chest", holdNext: true);
            rig.Keeper.Give();
            rig.Keeper.Advance("kill_the_pack", holdNext: false);
            rig.Keeper.Advance("kill_the_pack", holdNext: false);
            rig.Keeper.Advance("kill_the_pack", holdNext: false);

            // Each sent buffer's first byte is its message id; the report itself is read from the
            // reader the rig hands back for that same buffer.
            var told = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, rig.Sent.Count), i => (kind: rig.Sent[i][0], @event: QuestReport.Read(rig.Reader(i)))));
            // Each report becomes Kind:Objective#Index, with H added when the next step is held,
            // so the whole order can be checked as one string. Only the first of three Advance
            // calls on kill_the_pack shows up as a Step, and it carries index 1 after
            // loot_the_chest's 0.
            var kinds = string.Join(" ", System.Linq.Enumerable.Select(told, g => $"{g.@event.Kind}:{g.@event.Objective}#{g.@event.Index}{(g.@event.Held ? "H" : "")}"));
            // and each is told as a quest message, with the place the captain stood at
            if (kinds != "Start:#0H Give:loot_the_chest#0 Step:loot_the_chest#0H Give:kill_the_pack#0 Step:kill_the_pack#1" ||
                !System.Linq.Enumerable.All(told, g => g.kind == (byte)Msg.QuestReport && g.@event.Feet == rig.Feet && g.@event.Quest == quest.Id))
                return Say($"    got '{kinds}', wanted '{"Start:#0H Give:loot_the_chest#0 Step:loot_the_chest#0H Give:kill_the_pack#0 Step:kill_the_pack#1"}'");
            return true;
        });

        // A quest over is a Finish, a counted objective is one Step, and a report's
        // fields carry no amount
        failures += Check("client: a quest over is a Finish; a counted objective is one Step however many it counted; nothing a report says is an amount (its fields are a kind, two ids, an index, a flag and a place)", () =>
        {
            using var rig = new Rig();

            rig.Keeper.Start(Quests.BanditRaid, false);
            rig.Keeper.Complete("survive_the_raid", false);
            rig.Keeper.Finish();

            var told = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, rig.Sent.Count), i => QuestReport.Read(rig.Reader(i)).Kind));
            // The field names are sorted before they are compared, so the check holds whatever
            // order reflection lists them in. Any new public field, an amount among them, breaks
            // the list.
            var fields = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Order(System.Linq.Enumerable.Select(typeof(QuestReport).GetFields(BindingFlags.Public | BindingFlags.Instance), f => f.Name)));
            if (!System.Linq.Enumerable.SequenceEqual(told, new[] { StoryKind.Start, StoryKind.Step, StoryKind.Finish }) ||
                !System.Linq.Enumerable.SequenceEqual(fields, new[] { "Feet", "Held", "Index", "Kind", "Objective", "Quest" }))
                return Say($"    kinds [{string.Join(',', told)}], fields [{string.Join(',', fields)}]");
            return true;
        });

        // Offline there is nobody to tell, and the group-quest hook is called only for a
        // quest begun online
        failures += Check("client: offline nothing is reported (a single-player game's quests say nothing to anyone), and a hook for the group quests is called once per quest begun online and never offline", () =>
        {
            using var rig = new Rig();
            var offers = new List<string>();
            rig.Client.GroupQuestOffer = (q, at) => offers.Add($"{q.Id}@{at.X}");

            rig.Online = false;
            rig.Keeper.Start(Quests.Shipwrecked, false);
            rig.Keeper.Complete("loot_the_chest", false);
            if (rig.Sent.Count != 0 || rig.Client.Waiting.Count != 0 || offers.Count != 0)
                return Say("    an offline game reported or offered");

            rig.Keeper.Clear();
            rig.Online = true;
            rig.Keeper.Start(Quests.Shipwrecked, false);
            rig.Keeper.Complete("loot_the_chest", false);
            // Only the online start makes an offer, and 100 is the X of the rig's feet at the
            // start. The two sends are the start and the completed objective.
            if (!System.Linq.Enumerable.SequenceEqual(offers, new[] { "shipwrecked@100" }) || rig.Sent.Count != 2)
                return Say($"    offers [{string.Join(',', offers)}], {rig.Sent.Count} sent");
            return true;
        });

        // Reports made while the world is not the captain's wait until it is, in order,
        // and go before the scene that is asked for on the same frame
        failures += Check("client: reports made while the world is not the captain's wait, in order, and go before any scene is asked for", () =>
        {
            using var rig = new Rig { InPlay = false };

            rig.Keeper.Start(Quests.Shipwrecked, true);    // two reports: the start
            rig.Keeper.Give();                             // and the objective
            if (rig.Sent.Count != 0 || rig.Client.Waiting.Count != 2)
                return Say($"    {rig.Sent.Count} sent and {rig.Client.Waiting.Count} waiting while the world was not the captain's");

            // a frame outside play sends nothing
            if (rig.Client.Tick("shore", 0f, 0.016f, freeStretch: false) != StoryPhaseTracker.Edge.None || rig.Sent.Count != 0)
                return Say("    a frame outside play sent something");

            rig.InPlay = true;
            // The last argument is only the free stretch; the waiting reports go out once the rig's
            // InPlay is true. The rig's flag decides when the world is the captain's.
            rig.Client.Tick("shore", 0f, 0.016f, freeStretch: false);
            // The order is the thing under test: both waiting Quest reports go out before the
            // SceneEnter asked for on that same frame.
            if (!System.Linq.Enumerable.SequenceEqual(rig.Ids, new[] { (byte)Msg.QuestReport, (byte)Msg.QuestReport, (byte)Msg.SceneEnter }) ||
                rig.Client.Waiting.Count != 0 ||
                // the others went first: the start, then the objective's release - not the scene's beat
                QuestReport.Read(rig.Reader(0)).Kind != StoryKind.Start ||
                QuestReport.Read(rig.Reader(1)).Kind != StoryKind.Give)
                return Say("    the messages were [" + string.Join(",", rig.Ids) + "]");
            return true;
        });

        // A scene's reports: it enters as SceneEnter, its place is said as it goes on, the
        // next chapter enters again, and it leaves as SceneLeave
        failures += Check("client: a scene begun is SceneEnter (its number, its id, where the captain stands); going on as the next chapter is SceneEnter again with the next number; the captain's place is said every four seconds; the end is SceneLeave with the place and the facing", () =>
        {
            using var rig = new Rig();

            rig.Keeper.Start(Quests.Shipwrecked, holdFirst: false);
            // The start's own report is cleared, so the scene's messages are counted from index 0.
            rig.Sent.Clear();

            rig.Client.Tick("pack", 0.4f, 0.016f, freeStretch: false);

            if (!rig.Session.InScene || rig.Session.SceneName != "pack" ||
                !System.Linq.Enumerable.SequenceEqual(rig.Ids, new[] { (byte)Msg.SceneEnter }))
                return Say("    the scene was not begun: [" + string.Join(",", rig.Ids) + "]");

            var entered = SceneEnter.Read(rig.Reader(0));
            if (entered.Seq != 1 || entered.Scene != "pack" || entered.Feet != rig.Feet)
                return Say("    SceneEnter said the wrong thing");

            // nine seconds of the scene: the place said every four seconds, so twice
            for (var i = 0; i < 9; i++)
                rig.Client.Tick("pack", 0.4f, 1f, false);
            if (System.Linq.Enumerable.Count(rig.Ids, id => id == (byte)Msg.ScenePos) != 2)
                return Say($"    {System.Linq.Enumerable.Count(rig.Ids, id => id == (byte)Msg.ScenePos)} places said in nine seconds (two wanted): [{string.Join(",", rig.Ids)}]");

            // the next chapter sends its beat
            rig.Client.Tick("skeleton", 0.4f, 0.016f, freeStretch: false);
            // The last send has to be the chapter's SceneEnter, because reading it as SceneEnter
            // depends on that order.
            var nextChapter = SceneEnter.Read(rig.Reader(rig.Sent.Count - 1));
            if (nextChapter.Scene != "skeleton" || nextChapter.Seq != 2 || !rig.Session.InScene || rig.Session.SceneName != "skeleton")
                return Say("    the next chapter was not told as SceneEnter #2");

            // the end: the captain has moved, and SceneLeave carries the place and the facing
            rig.Feet = new Vector3(300f, 21f, 400f);
            // Eight one-second frames with no scene let the beat run out. The leave is sent with
            // the place the rig has by then, and the 1.5 is sent as the facing.
            for (var i = 0; i < 8; i++)
                rig.Client.Tick(null, facing: 1.5f, dt: 1f, freeStretch: false);
            var left = SceneLeave.Read(rig.Reader(rig.Sent.Count - 1));
            // The numbers run on across one stay: enter 1, next chapter 2, leave 3.
            if (rig.Ids[^1] != (byte)Msg.SceneLeave || rig.Session.InScene || left.Seq != 3 || left.Feet != rig.Feet || left.Facing != 1.5f)
                return Say("    the scene did not end with a SceneLeave at the right place: [" + string.Join(",", rig.Ids) + "]");
            return true;
        });

        // A scene whose quest has not begun is played but not told to the server until
        // its quest is on; then it is asked for from where the captain stands. A cutscene
        // any quest may own and the aftermath of a quest over are asked at once.
        failures += Check("client: a scene whose quest has not begun (PAYBACK's cutscene opens ten seconds before the quest is begun) is played but not asked of the server - no SceneEnter, no place, no strike - and asked for, from where the captain stands, the frame its quest is on; a scene whose quest is on, a cutscene any quest may own, and the aftermath of a quest over are asked at once", () =>
        {
            using var rig = new Rig();

            // quest not begun: the scene is shown, and nothing is reported
            rig.Client.Tick("payback", 0f, 0.016f);
            if (!rig.Session.InScene || rig.Session.SceneName != "payback")
                return Say("    the scene was not played");
            if (rig.Ids.Count != 0)
                return Say("    the server was told of a scene whose quest has not begun: [" + string.Join(",", rig.Ids) + "]");

            // ten seconds of it say nothing either
            for (var i = 0; i < 10; i++)
                rig.Client.Tick("payback", 0f, 1f);
            if (rig.Ids.Count != 0)
                return Say("    ten seconds of it said something: [" + string.Join(",", rig.Ids) + "]");

            // the quest begins where the captain stands now - and the scene is asked
            // for then, once, from there
            rig.Feet = new Vector3(111f, 22f, 333f);
            rig.Keeper.Start(Quests.Find("payback"), holdFirst: false);
            rig.Client.Tick("payback", 0f, 0.016f);
            if (System.Linq.Enumerable.Count(rig.Ids, id => id == (byte)Msg.SceneEnter) != 1)
                return Say("    the scene was not asked for once the quest was on: [" + string.Join(",", rig.Ids) + "]");
            var asked = SceneEnter.Read(rig.Reader(rig.Sent.FindLastIndex(b => b[0] == (byte)Msg.SceneEnter)));
            // The number here is 2, not 1, even though nothing was sent before it. The unreported
            // play of the scene has already used number 1.
            if (asked.Scene != "payback" || asked.Seq != 2 || asked.Feet != rig.Feet)
                return Say("    the scene was not asked for once the quest was on: [" + string.Join(",", rig.Ids) + "]");
            // and the quest's start went first
            if (rig.Ids.IndexOf((byte)Msg.QuestReport) > rig.Ids.IndexOf((byte)Msg.SceneEnter))
                return Say("    the quest's start went after the scene");

            // the boat intro, which any quest may own, is asked at once
            using (var boat = new Rig())
            {
                boat.Client.Tick("cutscene", 0f, 0.016f);

                // and so is a quest's aftermath
                using (var after = new Rig())
                {
                    after.Keeper.Start(Quests.BanditRaid, holdFirst: false);
                    after.Keeper.Complete("survive_the_raid", false);
                    after.Keeper.Finish();
                    // The quest's own reports are cleared, so only the aftermath scene's
                    // SceneEnter is counted.
                    after.Sent.Clear();

                    after.Client.Tick("raid", 0f, 0.016f);
                    // Both rigs are checked inside the innermost using, while they are still
                    // alive. They are checked together so that one failure message covers both.
                    if (System.Linq.Enumerable.Count(boat.Ids, id => id == (byte)Msg.SceneEnter) != 1 ||
                        System.Linq.Enumerable.Count(after.Ids, id => id == (byte)Msg.SceneEnter) != 1 ||
                        StoryClient.SceneWaitsForItsQuest(rig.Keeper, "payback") ||
                        !StoryClient.SceneWaitsForItsQuest(new QuestKeeper(), "payback") ||
                        StoryClient.SceneWaitsForItsQuest(new QuestKeeper(), "cutscene") ||
                        StoryClient.SceneWaitsForItsQuest(new QuestKeeper(), "no-such-scene"))
                        return Say("    a cutscene or a quest's aftermath was held back");
                    return true;
                }
            }
        });

        // Every scene of the story's table enters and leaves, and says nothing but the
        // story's ids while it runs
        failures += Check("client: EVERY scene of the table enters a phase and leaves it - SceneEnter with its id and the place, the session in the scene (and out of the shared world's way), SceneLeave when the beat has run out - and a scene's whole stay says nothing but the story's four ids", () =>
        {
            foreach (var scene in StoryScenes.All)
            {
                using var rig = new Rig();

                // a scene owned by a quest is run with that quest begun
                if (!scene.AnyQuest && !scene.ByTicket)
                    rig.Keeper.Start(Quests.Find(scene.Quests[0]), holdFirst: false);

                rig.Sent.Clear();
                rig.Client.Tick(scene.Id, 0f, 0.016f);
                if (!rig.Session.InScene || rig.Session.SceneName != scene.Id ||
                    !System.Linq.Enumerable.SequenceEqual(rig.Ids, new[] { (byte)Msg.SceneEnter }))
                    return Say($"    '{scene.Id}' did not enter: [{string.Join(",", rig.Ids)}]");
                var enter = SceneEnter.Read(rig.Reader(0));
                string id = enter.Scene;
                if (enter.Seq != 1 || id != scene.Id || enter.Feet != rig.Feet)
                    return Say($"    '{scene.Id}' said the wrong thing as it began");

                // it runs for a few seconds, then the beat runs out
                for (var i = 0; i < 3; i++)
                    rig.Client.Tick(scene.Id, 0f, 1f);
                // The single seven-second frame with no scene is what ends the stay. The leave
                // then takes number 2, after the enter's 1.
                rig.Client.Tick(null, 0.5f, 7f);
                if (rig.Session.InScene ||
                    rig.Ids[^1] != (byte)Msg.SceneLeave ||
                    SceneLeave.Read(rig.Reader(rig.Sent.Count - 1)).Seq != 2)
                    return Say($"    '{scene.Id}' did not leave: [{string.Join(",", rig.Ids)}]");

                // Every id the story sends lies from SceneEnter up to 239; anything below or above
                // is some other part of the game's traffic, so one stray send from inside a scene
                // fails the scene by name.
                if (System.Linq.Enumerable.Any(rig.Ids, id => id is < (byte)Msg.SceneEnter or > 239))
                    return Say($"    '{scene.Id}' said something that is not the story's: [{string.Join(",", rig.Ids)}]");
            }
            return true;
        });

        // A report that waited for the world is stamped with where the captain stands
        // when it is sent, not where they stood when it was made
        failures += Check("client: the reports made before the world was the captain's are stamped with where the captain stands when it is (the boat intro's place is not a place on the land)", () =>
        {
            using var rig = new Rig { InPlay = false };

            rig.Feet = new Vector3(1f, 2f, 3f);
            rig.Keeper.Start(Quests.Shipwrecked, false);   // one report, made at (1, 2, 3)
            rig.Feet = new Vector3(500f, 60f, 700f);
            rig.InPlay = true;
            // The report made at (1, 2, 3) is stamped when it is sent, so it has to carry the
            // place at that moment.
            rig.Client.Tick(null, 0f, 0.016f, freeStretch: false);

            if (rig.Sent.Count != 1 || QuestReport.Read(rig.Reader(0)).Feet != new Vector3(500f, 60f, 700f))
                return Say("    a report that waited kept the place it was made at");
            return true;
        });

        // nothing a client can send carries a creature
        failures += Check("client: no message a client can send carries a creature - the scene's own are never sent: every method of the session that goes up takes no creature, and the whole story's traffic is the story's four ids (and the inputs, the look and the record)", () =>
        {
            // no method of the session that goes up takes one
            var senders = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Where(typeof(OnlineSession).GetMethods(BindingFlags.Public | BindingFlags.Instance),
                        m => m.Name.StartsWith("Send", System.StringComparison.Ordinal) ||
                             m.Name is nameof(OnlineSession.BeginScene) or nameof(OnlineSession.ChangeScene) or nameof(OnlineSession.EndScene) or nameof(OnlineSession.RecordInput)),
                    m => System.Linq.Enumerable.Any(m.GetParameters(), p =>
                        typeof(Mob).IsAssignableFrom(p.ParameterType) ||      // a creature
                        p.ParameterType == typeof(MobAppeared) ||             // the server's message about one
                        p.ParameterType == typeof(MobPose) ||                 // a pose of one
                        (p.ParameterType.IsGenericType &&                     // a send taking a list of them
                         System.Linq.Enumerable.Any(p.ParameterType.GetGenericArguments(),
                             a => typeof(Mob).IsAssignableFrom(a) || a == typeof(MobPose))))),
                m => m.Name));
            if (senders.Count != 0)
                return Say("    these take a creature: " + string.Join(',', senders));

            // and a scene played through sends only the story's ids
            using (var rig = new Rig())
            {
                rig.Keeper.Start(Quests.Shipwrecked, holdFirst: false);
                rig.Client.Tick("pack", 0f, 0.016f);
                for (var i = 0; i < 10; i++) rig.Client.Tick("pack", 0f, 1f);
                rig.Client.Tick(null, 0f, 7f);

                var sent = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Order(System.Linq.Enumerable.Distinct(rig.Ids)));
                // Ids 90 to 109 are kept out on top of the story's range, so a scene that let any
                // of them through fails here even if the range check alone would pass.
                if (!System.Linq.Enumerable.All(sent, id => id is >= (byte)Msg.SceneEnter and <= 239) ||
                    System.Linq.Enumerable.Any(sent, id => id >= 90 && id <= 109))
                    return Say("    the traffic was [" + string.Join(",", sent) + "]");
            }
            return true;
        });

        return failures;
    }

    /// <summary>The session in a scene keeps the shared world away from the captain, and
    /// the server's answers wait for the game without growing without end.</summary>
    private static int SessionChecks()
    {
        var failures = 0;

        failures += Check("session: in a scene the shared world cannot reach the captain - the character the server sends waits for the scene's end and is handed over then, a teleport is refused, no correction is owed from a snapshot, and the other players and creatures are let go", () =>
        {
            var others = new RemotePlayers();
            // The session is built with no rig around it, so it sends nothing, and the players it
            // is given can be looked at straight away.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), others, null);
            session.JoinForChecks();
            session.SentForChecks = _ => { };

            Receive(session, w => new PlayerAppeared
            {
                NetId = 7,
                Name = "BRAM",
                Level = 3,
                Look = System.Array.Empty<byte>(),
                Gear = System.Array.Empty<byte>(),
            }.Write(w));
            // If player 7 never appeared, the check further down that it is gone would pass with
            // nothing tested, so this guard fails first.
            if (others.Get(7) == null)
                return Say("    the other player was not made (the check is not testing anything)");

            // An input is recorded before the scene, so a later snapshot has a sequence it could
            // reconcile against.
            session.RecordInput(0.016f, Vector3.UnitX, InputFlags.None, 0f, 0f, new Vector3(10f, 5f, 10f), CombatKeys.None, 0);
            session.BeginScene(1, "pack", new Vector3(10f, 5f, 10f), true);
            if (!session.InScene || others.Get(7) != null)
                return Say("    a scene begun left the other players standing");

            // the character the server sends waits for the scene's end
            Receive(session, w => NetMessages.WriteCharacter(w, NetProtocol.Pack(SaveSystem.ToJson(new SaveData()))));
            if (session.TakeCharacter() != null)
                return Say("    a character was handed over in a scene");

            session.ServerMoved(new Vector3(500f, 20f, 500f), 1f);
            if (session.TakeTeleport().HasValue)
                return Say("    a teleport was applied in a scene");

            // AckSeq 2 acknowledges this second input. Feet at 40 are far from the 10.1 recorded,
            // so outside a scene the gap would be owed as a correction; in a scene nothing may be
            // owed.
            session.RecordInput(0.016f, Vector3.UnitX, InputFlags.None, 0f, 0f, new Vector3(10.1f, 5f, 10f), CombatKeys.None, 0);
            session.TakeSnapshot(new Snapshot
            {
                Tick = 1u,
                AckSeq = 2u,
                Feet = new Vector3(40f, 5f, 10f),
                Velocity = Vector3.Zero,
                Health = 10f,
                Others = new List<RemotePose>(),
            });
            if (session.OwedForChecks != Vector3.Zero)
                return Say($"    a snapshot owed {session.OwedForChecks} in a scene");

            session.EndScene(1, new Vector3(12f, 5f, 12f), 0f);
            if (session.InScene)
                return Say("    the scene did not end");
            // The character held back during the scene comes out once the scene ends. The teleport
            // refused in the scene is not queued to apply afterwards.
            if (session.TakeCharacter() == null)
                return Say("    the character that waited was not handed over when the scene ended");
            if (session.TakeTeleport().HasValue)
                return Say("    a teleport was kept from before the scene");
            return true;
        });

        failures += Check("session: the server's answers wait for the game - a verdict, the quests as the server holds them, a pay - and a game that never reads them does not grow without end", () =>
        {
            using var rig = new Rig();

            // a verdict
            Receive(rig.Session, w => new StoryAnswer
            {
                About = StoryAnswers.Quest,
                Verdict = StoryVerdict.OutOfOrder,
                Name = "shipwrecked",
                Objective = "x",
            }.Write(w));

            // the quests, as the server holds them
            Receive(rig.Session, w => new QuestState
            {
                Quests = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    new[] { 1 }, _ => new QuestStateEntry("shipwrecked", -1, true, false))),
            }.Write(w));

            // and a pay
            Receive(rig.Session, w => new QuestPaid
            {
                Quest = "shipwrecked",
                Lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(new[] { 1 }, _ => "+40 COINS")),
            }.Write(w));

            if (rig.Session.StoryAnswers.Count != 1 || rig.Session.StoryAnswers.Peek().Verdict != StoryVerdict.OutOfOrder)
                return Say("    the verdict did not wait");

            var quests = rig.Session.ServerQuests;
            // The property pattern checks that the single entry's id, step and paid flag came
            // through as they were sent, with step -1 passed unchanged.
            if (quests is not { Quests: [{ Id: "shipwrecked", Step: -1, Paid: true }] })
                return Say("    the quests did not wait");

            if (rig.Session.QuestPays.Count != 1)
                return Say("    the pay did not wait");

            // neglected for a long time, the store does not grow: it keeps its last handful
            for (var i = 0; i < 500; i++)
                Receive(rig.Session, w => new StoryAnswer { About = StoryAnswers.Scene, Verdict = StoryVerdict.SceneLeft }.Write(w));
            if (rig.Session.StoryAnswers.Count != 64)
                return Say($"    {rig.Session.StoryAnswers.Count} answers kept");

            return true;
        });

        return failures;
    }

    // ------------------------------------------------------------------ receiving

    /// <summary>Hands the session a message body written by the test, as if it had
    /// come in over the network.</summary>
    private static void Receive(OnlineSession session, System.Action<NetDataWriter> write)
    {
        // CopyData gives the reader a buffer of just the written length, so the session reads only
        // what the test wrote.
        var writer = new NetDataWriter();
        write(writer);
        session.ReceiveForChecks(new NetDataReader(writer.CopyData()));
    }
}
