/*
 * Self-tests for the online story's wire messages, scene table, stage facts and phase tracker,
 * each check printing "pass" or "FAIL" with its name and adding 1 to a failure count when it
 * fails. Run adds up the counts that the check groups return. Each group is a sum of Check calls.
 * Check runs one test lambda and turns a false result or an exception into a failure. Inside a
 * test, Say prints the reason and yields false. Wire writes a message, reads back its leading id
 * byte and hands over a reader set at the body. A few checks read source files from disk through
 * SourceRoot and Source and search their text.
 */
using System.Numerics;
using LiteNetLib.Utils;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// Self-tests for the online story: the messages the game and a server send each other
/// (ids 230-239), the table of scenes and which quest may play one, the stages that begin a
/// scene or leave the player in the shared world, and the tracker that turns the scene of
/// each frame into entering, switching and leaving.
/// </summary>
public static partial class OnlineStorySelfTest
{
    /// <summary>Runs every check and returns how many failed.</summary>
    public static int Run()
    {
        // Each group returns how many of its checks failed, so the sum is 0 only when none failed;
        // the groups print in the order they are added here.
        int failures = 0;
        failures += WireChecks();
        failures += SceneChecks();
        failures += FactsChecks();
        failures += TrackerChecks();
        failures += ClientChecks();
        failures += SessionChecks();
        failures += LedgerChecks();
        failures += GoodsChecks();
        failures += EditsChecks();
        failures += SinglePlayerChecks();
        failures += ReviewChecks();
        failures += AbandonChecks();
        return failures;
    }

    /// <summary>
    /// Returning false lets a test end with "condition || Say(...)" or "return Say(...)": the
    /// reason line is printed first, then Check prints the FAIL line under it.
    /// </summary>
    static bool Say(string line) { System.Console.WriteLine(line); return false; }
    static int Check(string name, Func<bool> test)
    {
        // An exception counts as a failure instead of stopping the run, so the remaining checks
        // still execute and the exception's type and message are printed.
        bool ok;
        try { ok = test(); }
        catch (Exception ex) { System.Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        System.Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// The first byte read back is the message id. After it the reader sits at the start of the
    /// body, which is where each message's Read is called in these checks.
    /// </summary>
    static (byte msg, NetDataReader r) Wire(Action<NetDataWriter> write)
    {
        NetDataWriter w = new NetDataWriter();
        write(w);
        // The reader is built over a copy of the written bytes, so Read sees exactly what Write
        // produced and nothing after it.
        NetDataReader r = new NetDataReader(w.CopyData());
        return (r.GetByte(), r);
    }

    // Some checks read the source off disk: from the folder above the build output that holds
    // the solution file, or from the current folder when there is none.
    static string SourceRoot()
    {
        // If no ancestor holds the solution file, d runs out to null and paths fall back to the
        // working folder; a file then missing makes the read throw inside the check, which Check
        // counts as a failure.
        DirectoryInfo? d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "Belnozo.slnx"))) d = d.Parent;
        return Path.Combine(d?.FullName ?? ".", "src", "Belnozo");
    }
    /// <summary>
    /// Turning CRLF into LF makes the text searches behave the same whichever line endings the
    /// checkout uses.
    /// </summary>
    static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine([SourceRoot(), ..path])).Replace("\r\n", "\n");

    static int WireChecks() => 0
        + Check("story: the messages sit in the story's ids (230-236 of 230-239), distinct, " +
                "none an id another package owns - and only the server's three are for a client to read",
            () =>
            {
                // These seven ids must be distinct bytes, lie in 230-239, be claimed by none of
                // the other dispatchers listed below, and exactly the last three must be
                // ForClient.
                Msg[] ids = [Msg.SceneEnter, Msg.SceneLeave, Msg.QuestReport, Msg.ScenePos,
                             Msg.StoryAnswer, Msg.QuestState, Msg.QuestPaid];
                // Distinct runs on the byte values, so two enum members that share an underlying
                // byte are caught even if their names differ.
                if (ids.Select(m => (byte)m).Distinct().Count() != ids.Length) return Say("    two share an id");
                if (ids.Any(m => (byte)m < 230 || (byte)m > 239)) return Say("    one is outside 230-239");
                if (ids.Any(m => RemoteMobs.Handles(m) || RemotePois.Handles(m) || CombatMsg.Handles(m)
                    || RemoteGroup.Handles(m) || ItemMsg.Handles(m) || RemoteEdits.Handles(m)))
                    return Say("    another package's dispatcher claims one");
                // Where keeps the array order, so SequenceEqual also fixes the client-readable
                // three as StoryAnswer, QuestState, QuestPaid; the two extra calls spot-check that
                // messages a client sends are not marked for a client.
                return (ids.Where(StoryMsg.ForClient).SequenceEqual([Msg.StoryAnswer, Msg.QuestState, Msg.QuestPaid])
                        && !StoryMsg.ForClient(Msg.QuestReport) && !StoryMsg.ForClient(Msg.SceneEnter))
                    || Say("    ForClient disagrees");
            })
        + Check("story: a scene begun, left, a place, a quest report, an answer, the quests and a pay" +
                " each read back exactly what was written",
            () =>
            {
                // Each round trip follows the same pattern: write, compare the id byte, Read the
                // body, then compare every field. The values are non-zero, and some are fractional
                // or negative, so a dropped or swapped field cannot match by chance.
                var (id, r) = Wire(new SceneEnter { Seq = 7, Scene = "pack", Feet = new Vector3(1.5f, 2.5f, -3.5f) }.Write);
                if (id != (byte)Msg.SceneEnter) return Say("    SceneEnter");
                SceneEnter enter = SceneEnter.Read(r);
                if (enter.Seq != 7 || enter.Scene != "pack" || enter.Feet != new Vector3(1.5f, 2.5f, -3.5f)) return Say("    SceneEnter");
                (id, r) = Wire(new SceneLeave { Seq = 9, Feet = new Vector3(10, 20, 30), Facing = 1.25f, FrameSeq = 4000000000u }.Write);
                // FrameSeq 4000000000 is above int.MaxValue (2147483647), so the comparison only
                // holds if all 32 bits come back as an unsigned value.
                if (id != (byte)Msg.SceneLeave) return Say("    SceneLeave");
                SceneLeave leave = SceneLeave.Read(r);
                if (leave.Seq != 9 || leave.Facing != 1.25f || leave.FrameSeq != 4000000000u || leave.Feet != new Vector3(10, 20, 30)) return Say("    SceneLeave");
                (id, r) = Wire(new ScenePos { Seq = 3, Feet = new Vector3(-1, 2, 3) }.Write);
                if (id != (byte)Msg.ScenePos) return Say("    ScenePos");
                ScenePos pos = ScenePos.Read(r);
                if (pos.Seq != 3 || pos.Feet != new Vector3(-1, 2, 3)) return Say("    ScenePos");
                (id, r) = Wire(new QuestReport { Kind = StoryKind.Step, Quest = "shipwrecked", Objective = "kill_the_pack", Index = 1, Held = true,
                                                 Feet = new Vector3(5, 6, 7) }.Write);
                if (id != (byte)Msg.QuestReport) return Say("    QuestReport");
                QuestReport report = QuestReport.Read(r);
                if (report.Kind != StoryKind.Step || report.Quest != "shipwrecked" || report.Objective != "kill_the_pack"
                    || report.Index != 1 || !report.Held || report.Feet != new Vector3(5, 6, 7)) return Say("    QuestReport");
                (id, r) = Wire(new StoryAnswer { About = StoryAnswers.Quest, Verdict = StoryVerdict.TooFast, Seq = 11,
                                                 Name = "shipwrecked", Objective = "eat_something", Feet = new Vector3(1, 2, 3) }.Write);
                if (id != (byte)Msg.StoryAnswer) return Say("    StoryAnswer");
                StoryAnswer answer = StoryAnswer.Read(r);
                if (answer.About != StoryAnswers.Quest || answer.Verdict != StoryVerdict.TooFast || answer.Seq != 11
                    || answer.Name != "shipwrecked" || answer.Objective != "eat_something" || answer.Feet != new Vector3(1, 2, 3)) return Say("    StoryAnswer");
                // The second values, -1 and 3, check that a negative and a positive number both
                // survive. The entries are compared with != against the originals.
                var q = new QuestState { Quests = [new("shipwrecked", -1, true, false),
                                                   new("back_on_your_feet", 3, false, false)] };
                (id, r) = Wire(q.Write);
                var back = QuestState.Read(r);
                if (id != (byte)Msg.QuestState || back.Quests.Count != 2 || back.Quests[0] != q.Quests[0]
                    || back.Quests[1] != q.Quests[1]) return Say("    QuestState");
                var paid = new QuestPaid { Quest = "shipwrecked", Lines = ["+40 COINS", "+ 3 WOOD"] };
                (id, r) = Wire(paid.Write);
                if (id != (byte)Msg.QuestPaid) return Say("    QuestPaid");
                QuestPaid got = QuestPaid.Read(r);
                // The property pattern fails on a null list as well as on a wrong count, and binds
                // l for the two line checks.
                if (got.Quest != "shipwrecked" || got.Lines is not { Count: 2 } l
                    || l[0] != "+40 COINS" || l[1] != "+ 3 WOOD") return Say("    QuestPaid");
                return true;
            })
        + Check("story: what a hostile peer could make the other side hold is bounded - a scene or " +
                "quest id over its length reads as empty, a state of 255 quests reads 32, a pay of 255 lines reads 12",
            () =>
            {
                // An over-long id must come back with length 0, so a Read that shortens the string
                // to a prefix still fails this check.
                if (SceneEnter.Read(Wire(new SceneEnter { Seq = 1, Scene = new string('s', 200), Feet = Vector3.Zero }.Write).r).Scene.Length != 0)
                    return Say("    a 200 letter scene id was read whole");
                var report = QuestReport.Read(Wire(new QuestReport { Kind = StoryKind.Start, Quest = new string('q', 200),
                                                   Objective = new string('o', 200), Feet = Vector3.Zero }.Write).r);
                if (report.Quest.Length != 0 || report.Objective.Length != 0) return Say("    a 200 letter quest or objective id was read whole");
                // Hand-built QuestState packet: the id byte, a ushort 0, a count byte claiming
                // 255, then 40 entries shaped as string, short, bool, bool. Read must stop at 32
                // even though more entries are present.
                NetDataWriter many = new NetDataWriter();
                many.Put((byte)Msg.QuestState);
                many.Put((ushort)0);
                many.Put((byte)255);
                for (int i = 0; i < 40; i++)
                {
                    many.Put("quest" + i);
                    many.Put((short)i);
                    many.Put(false);
                    many.Put(false);
                }
                NetDataReader rq = new NetDataReader(many.CopyData());
                // Skip the id byte by hand, as Wire does, so Read starts at the body.
                rq.GetByte();
                if (QuestState.Read(rq).Quests.Count != 32) return Say("    a state of 255 quests was not cut to 32");
                // The same bound for QuestPaid: quest id "q", a count byte of 255, and 20 lines
                // actually written; Read must return 12.
                NetDataWriter pay = new NetDataWriter();
                pay.Put((byte)Msg.QuestPaid);
                pay.Put("q");
                pay.Put((byte)255);
                for (int i = 0; i < 20; i++) pay.Put("line" + i);
                NetDataReader rp = new NetDataReader(pay.CopyData());
                rp.GetByte();
                if (QuestPaid.Read(rp).Lines.Count != 12) return Say("    a pay of 255 lines was not cut to 12");
                // And a packet cut short is never read past its end.
                NetDataReader short_ = new NetDataReader(new SceneEnter { Seq = 1, Scene = "pack", Feet = Vector3.One }.AsBytes()[..4]);
                // Only the id byte and three body bytes remain after the slice.
                short_.GetByte();
                // The check passes on any exception; a Read that returns from the three leftover
                // bytes is the failure.
                try { SceneEnter.Read(short_); return Say("    a cut-short SceneEnter was read"); }
                catch (Exception) { return true; }
            });

    /// <summary>
    /// Gives the full serialised message, id byte included, so the cut-short check can slice a
    /// prefix of it.
    /// </summary>
    static byte[] AsBytes(this SceneEnter m) { NetDataWriter w = new NetDataWriter(); m.Write(w); return w.CopyData(); }

    static int SceneChecks() => 0
        + Check("scenes: the table is sound - unique ids, every quest named is a quest of the story, a speed " +
                "and a longest time for each, and the reach grows with the time",
            () =>
            {
                // Comparing the distinct id count with the table count catches a duplicate without
                // naming it.
                if (StoryScenes.All.Select(s => s.Id).Distinct().Count() != StoryScenes.All.Count) return Say("    two scenes share an id");
                foreach (StoryScene scene in StoryScenes.All)
                {
                    // A scene must be reachable some way: open to any quest, by ticket, or through
                    // at least one listed quest.
                    if (!scene.AnyQuest && !scene.ByTicket && scene.Quests.Length == 0) return Say($"    '{scene.Id}' belongs to no quest, to any, and to no ticket");
                    if (scene.Quests.Any(q => Quests.Find(q) == null)) return Say($"    '{scene.Id}' names a quest the story does not have");
                    if (scene.SpeedMetres <= 0 || scene.MaxSeconds <= 0) return Say($"    '{scene.Id}' has no speed or no longest");
                    if (StoryScenes.Find(scene.Id) != scene) return Say($"    '{scene.Id}' is not found by its id");
                    // With the same third argument of 0, the reach for 10 must be strictly greater
                    // than the reach for 1.
                    if (StoryScenes.ReachVoxels(scene, 10, 0) <= StoryScenes.ReachVoxels(scene, 1, 0)) return Say($"    '{scene.Id}' reaches no further in more time");
                }
                // && binds tighter than ||, so Say runs only when either the unknown id or null
                // finds a scene.
                return StoryScenes.Find("the-vanish") == null && StoryScenes.Find(null) == null
                    || Say("    a scene nobody made was found");
            })
        + Check("scenes: a scene is allowed to the quest it belongs to - on, or just over - and to no other; " +
                "a player with no quest on has none, and a cutscene's owner with no scene of its own is allowed " +
                "under any quest on",
            () =>
            {
                StoryLedger book = new StoryLedger(0);
                StoryScene pack = StoryScenes.Find("pack")!;
                StoryScene raid = StoryScenes.Find("raid")!;
                StoryScene cutscene = StoryScenes.Find("cutscene")!;          // no quest of its own: a cutscene is under every quest now on
                // The second argument to SceneAllowed rises through this check (0, 2, 11, 911),
                // next to the values given to Start (1), Step (3 + i) and Finish (10).
                if (book.SceneAllowed(pack, 0) || book.SceneAllowed(cutscene, 0)) return Say("    a scene was allowed with no quest at all");
                book.Start("shipwrecked", false, 1, Vector3.Zero, null);
                if (!book.SceneAllowed(pack, 2) || !book.SceneAllowed(cutscene, 2)) return Say("    the first quest's own scene (or a cutscene) was refused while it is on");
                if (book.SceneAllowed(raid, 2)) return Say("    the raid's scene was allowed under the first quest");
                book.MinScale = 0;
                // Every objective of the first quest is stepped in table order, index i at 3 + i,
                // before the quest is finished at 10.
                for (int i = 0; i < Quests.Shipwrecked.Objectives.Count; i++)
                    book.Step("shipwrecked", Quests.Shipwrecked.Objectives[i].Id, i, false, 3 + i, Vector3.Zero, null);
                book.Finish("shipwrecked", 10, out _);
                // After Finish at 10, the quest's own scene is still allowed at 11 and the raid
                // still refused, but at 911 the quest's scene is refused too, so the allowance
                // after a finish is bounded.
                return (book.SceneAllowed(pack, 11) && !book.SceneAllowed(raid, 11) && !book.SceneAllowed(pack, 911))
                    || Say("    the aftermath of a quest over was not allowed for a while, or went on for ever");
            });

    /// <summary>Every stage of a story run is either a scene (and then the one the table has)
    /// or a free stretch of the shared world - never neither, for a stage added to the story
    /// and left out of both - and the rule the table and the caller share is right when a
    /// body is underground or in a world boss's fight.</summary>
    static int FactsChecks() => 0
        + Check("scenes: every stage of every run is either a scene (and the one the table has) or a free " +
                "stretch of the shared world - none unclassified",
            SayStoryMapAgrees)
        + Check("scenes: underground or in a world boss's fight no scene of the story plays; the first of " +
                "two that hold wins (the raid over a cutscene, a chapter over the one before it)",
            SayTheNextChapterWins)
        + Check("scenes: every scene the facts can name is a scene the server has",
            SayServerKnowsTheStretches);

    static int TrackerChecks() => 0
        + Check("phase: a scene begun is an Enter, the same scene going on nothing, a different one a Switch " +
                "- and the player is out of the phase only after the beat has run out",
            () =>
            {
                // Traced: null gives None; "pack" gives Enter with Seq 1; "pack" again gives None;
                // "skeleton" gives Switch with Seq 2; five 1 s frames of null give None and keep
                // the scene; a further 1.1 s (6.1 s in all) gives Leave with Seq 3 and a null
                // Scene. Seq rises by one on each edge.
                var t = new StoryPhaseTracker();
                if (t.Update(null, 1, false) != StoryPhaseTracker.Edge.None || t.Scene != null) return Say("    a frame with no scene made one");
                if (t.Update("pack", 0.016f, false) != StoryPhaseTracker.Edge.Enter || t.Scene != "pack" || t.Seq != 1)
                    return Say("    the first frame of a scene was not an Enter");
                if (t.Update("pack", 0.016f, false) != StoryPhaseTracker.Edge.None) return Say("    a scene going on made an edge");
                if (t.Update("skeleton", 0.016f, false) != StoryPhaseTracker.Edge.Switch || t.Scene != "skeleton" || t.Seq != 2)
                    return Say("    the next chapter was not a Switch");
                for (int i = 0; i < 5; i++)
                    if (t.Update(null, 1, false) != StoryPhaseTracker.Edge.None) return Say($"    left after only {i + 1} s of no scene (the beat is 6)");
                if (t.Scene != "skeleton") return Say("    the scene was dropped inside the beat");
                return (t.Update(null, 1.1f, false) is StoryPhaseTracker.Edge.Leave && t.Scene == null && t.Seq == 3)
                    || Say("    the beat ran out and the player was not left");
            })
        + Check("phase: when the story hands the captain a FREE STRETCH (the wood, the oven, the flax, " +
                "the windmill, the walk to town, the old mill) the player is out of the phase after half " +
                "a second, not six - the server drops a press from a phased body unanswered, and E at " +
                "the woodpile after Wren's gift took several tries (the Gamemaker: 'I cant gather the " +
                "wood ... I just got it after several E presses'; the story bot's log: eight presses, " +
                "six and a half seconds, the same at the first flax) - and a chapter's beat is still six",
            () =>
            {
                var t = new StoryPhaseTracker();
                t.Update("cutscene", 0.016f, false);
                // With the third argument true, 0.3 s of no scene is still None and 0.6 s in total
                // is a Leave, so the free-stretch beat ends between those two times.
                if (t.Update(null, 0.3f, true) != StoryPhaseTracker.Edge.None)
                    return Say("    left before half a second of a free stretch");
                if (t.Update(null, 0.3f, true) != StoryPhaseTracker.Edge.Leave || t.Scene != null)
                    return Say("    a free stretch kept the player in the phase for more than a second");
                // The same cutscene with the third argument false stays None through five seconds,
                // so the short beat applies only while that flag is set.
                var chapter = new StoryPhaseTracker();
                chapter.Update("cutscene", 0.016f, false);
                for (int i = 0; i < 5; i++)
                    if (chapter.Update(null, 1, false) != StoryPhaseTracker.Edge.None)
                        return Say("    a beat between chapters was cut short");
                // IsFree spot checks: four objectives count as free stretches, four others do not,
                // and null is not free.
                bool free = StoryFacts.IsFree("gather_wood") && StoryFacts.IsFree("harvest_flax")
                    && StoryFacts.IsFree("cook_the_meat") && StoryFacts.IsFree("gather_linen_and_wool")
                    && !StoryFacts.IsFree("sleep_in_the_big_bed") && !StoryFacts.IsFree("board_the_wagon")
                    && !StoryFacts.IsFree("survive_the_ambush") && !StoryFacts.IsFree("survive_the_raid")
                    && !StoryFacts.IsFree(null);
                // These are literal text searches in two source files, so renaming or reformatting
                // those lines fails this check even when behaviour is unchanged.
                string hook = Source(["Core", "GameOnlineStory.cs"]);
                string clear = Source(["Online", "OnlineSession.Edits.cs"]);
                return (chapter.Update(null, 1.1f, false) is StoryPhaseTracker.Edge.Leave && free
                    && hook.Contains("Story.Tick(_abandonHold ? null : facts.Scene(), _player.Facing, dt, facts.FreeStretch)")
                    && hook.Contains("session.Edits.ReleaseInFlight();")
                    && clear.Contains("public void ReleaseInFlight() => Array.Clear(_inFlight);"))
                    || Say("    the objectives, the beat between chapters, or the game's two hooks are not as they were made");
            })
        + Check("phase: a beat between two chapters does not blink the player back into the world - the " +
                "next chapter inside it is a Switch with no leaving; one after it is a leaving and a new Enter",
            () =>
            {
                // Traced: "pack" enters; four seconds of null stay inside the beat; "skeleton" is
                // a Switch and restarts the beat, so four more seconds are None. Then the fifth
                // second is None, the sixth (exactly 6 s) is Leave, two more are None, and "meal"
                // after the leave is an Enter, not a Switch.
                var t = new StoryPhaseTracker();
                t.Update("pack", 0.1f, false);
                for (int i = 0; i < 4; i++) t.Update(null, 1, false);                       // the beat starts, does not run out
                if (t.Update("skeleton", 0.1f, false) != StoryPhaseTracker.Edge.Switch) return Say("    the chapter inside the beat was not a Switch");
                for (int i = 0; i < 4; i++)
                    if (t.Update(null, 1, false) != StoryPhaseTracker.Edge.None) return Say("    the beat did not start again");
                var edges = new List<StoryPhaseTracker.Edge>();
                for (int i = 0; i < 4; i++) edges.Add(t.Update(null, 1, false));
                edges.Add(t.Update("meal", 0.1f, false));
                return (edges.SequenceEqual([StoryPhaseTracker.Edge.None, StoryPhaseTracker.Edge.Leave, StoryPhaseTracker.Edge.None,
                                             StoryPhaseTracker.Edge.None, StoryPhaseTracker.Edge.Enter]))
                    || Say("    the edges were " + string.Join(",", edges));
            })
        + Check("phase: the server ending a scene resets the tracker (a scene that is still on is asked " +
                "for anew)",
            () =>
            {
                // After Reset the tracker holds no scene, so the same "raid" on the next frame
                // counts as an Enter instead of a continuing None.
                var t = new StoryPhaseTracker();
                t.Update("raid", 0.1f, false);
                t.Reset();
                return (t.Scene == null && t.Update("raid", 0.1f, false) == StoryPhaseTracker.Edge.Enter)
                    || Say("    after a reset the scene was not begun again");
            });
}
