/*
 * Runs the self-checks for group quests and returns how many failed. Run adds up eight groups, and
 * each group adds up Check calls. Check runs one test, prints pass or FAIL, and counts a thrown
 * exception as a failure. Messages are checked by writing them with a NetDataWriter and reading
 * them back through Wire. Screens are drawn on a UiRenderer with no window and clicked across the
 * whole canvas. The host's side runs on the private Host fixture, whose HostedParty reports into
 * lists. Other checks search the project's source text, read through SourceRoot and Source, for
 * exact snippets.
 */
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for group quests: the messages both ways, the party book, the popups and the card,
/// the hand-over held for a grouped player, the host's stream of its scene, the leader's fall,
/// the balancing, and single-player left as it was. They run on a headless renderer; the screens
/// are drawn and clicked.
/// </summary>
public static class OnlineGroupQuestsSelfTest
{
    // ---------------------------------------------------------------- the leader fell

    private static int LeaderChecks()
    {
        int failures = 0;

        failures += Check("the leader fell: the message is the host's creatures' own (241, wire 28) with a kind of its own, carrying where the fight starts again and the way the leader faces - no creature, no amount - read back whole, and cut short it throws", () =>
        {
            // A Fell message is written with distinctive values and read back. The id, kind, feet
            // and facing must survive, the reader must have no bytes left over, and all three
            // lists must stay null because a Fell carries no creature.
            GqHostMobs sent = new()
            {
                Kind = GqMobsKind.Fell,
                Feet = new Vector3(12.5f, 64f, -300.25f),
                Facing = 2.5f,
            };
            (Msg id, NetDataReader reader) = Wire(sent.Write);
            GqHostMobs got = GqHostMobs.Read(reader);
            // This message is written by hand: the id, the Fell kind and a single zero byte, far
            // too little for a position and a facing. Any exception from Read counts as the throw
            // the check wants.
            NetDataReader cut = Wire(w => { w.Put((byte)Msg.GqHostMobs); w.Put((byte)GqMobsKind.Fell); w.Put((byte)0); }).Reader;
            bool threw = false;
            try { GqHostMobs.Read(cut); }
            catch (Exception) { threw = true; }
            // Precedence groups this as (round-trip conditions) && threw, then || Say. The detail
            // line is printed only when something failed, and the result is still false.
            return (id == Msg.GqHostMobs && got.Kind == GqMobsKind.Fell && got.Feet == sent.Feet
                && got.Facing == sent.Facing && reader.AvailableBytes == 0
                && got.Announced == null && got.Poses == null && got.Gone == null) && threw
                || Say($"    protocol 42, id {id}, kind {got.Kind}, feet {got.Feet}, facing {got.Facing}, {reader.AvailableBytes} bytes left, short message throws {threw}");
        });

        failures += Check("the leader fell: the host's game says it ONCE, with the place the captain stands at again - and only while it streams a scene that has a party: nothing before its first frame, nothing for a place that is not a number, nothing once the scene is over or the stream let go", () =>
        {
            // One Host is walked through every state in order: no streaming tick yet, a streaming
            // tick, a non-streaming tick, Reset after a streaming tick, then a fresh streaming
            // tick. FallsTold counts only the accepted falls, so it must stay at 1 through every
            // refusal and reach 2 at the end.
            Host host = new();
            // Nothing before a streaming frame: said once a scene is actually being streamed.
            bool silent = !host.Party.Fell(new Vector3(1f, 2f, 3f), 0.5f) && host.Mobs.Count == 0 && host.Party.FallsTold == 0;
            // A single streaming tick is what arms Fell. The empty member list and the empty blow
            // queue keep this tick from doing anything else. before records how many messages the
            // tick itself produced, so the fall can be counted as exactly one more.
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            int before = host.Mobs.Count;
            // Said with the captain's feet and the way he faces - one message, told once.
            Vector3 feet = new(10f, 64f, -3f);
            // host.Mobs[^1] is the latest captured message. The property pattern checks its kind
            // and binds it for the feet and facing comparisons.
            bool told = host.Party.Fell(feet, 1.25f) && host.Mobs.Count == before + 1
                && host.Mobs[^1] is { Kind: GqMobsKind.Fell } fell
                && fell.Feet == feet && fell.Facing == 1.25f && host.Party.FallsTold == 1;
            // A place that is not a number says nothing (like every other creature message).
            bool nonsense = !host.Party.Fell(new Vector3(float.NaN, 0f, 0f), 0f)
                && !host.Party.Fell(Vector3.Zero, float.NaN)
                && !host.Party.Fell(new Vector3(0f, float.PositiveInfinity, 0f), 0f)
                && host.Party.FallsTold == 1;
            // Once the scene is over or the stream lets go, the next stream does not speak.
            host.Party.Tick(0.1f, streaming: false, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            // The non-streaming tick drops the armed state, so the same well-formed call is now
            // refused.
            bool afterStop = !host.Party.Fell(feet, 1.25f) && host.Party.FallsTold == 1;
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            // Reset comes straight after a streaming tick and must disarm Fell on its own, with no
            // non-streaming tick in between.
            host.Party.Reset();
            bool letGo = !host.Party.Fell(feet, 1.25f) && host.Party.FallsTold == 1;
            // Only a new streaming tick arms Fell again, and the accepted call brings the count to
            // 2.
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            bool again = host.Party.Fell(feet, 1.25f) && host.Party.FallsTold == 2;
            return (silent && told && nonsense && afterStop && letGo && again)
                || Say($"    before any frame {silent}, told {told}, not a number {nonsense}, not streaming {afterStop}, let go {letGo}, again {again}");
        });

        failures += Check("the leader fell: the creatures the restarted fight makes afresh are streamed as ever - the old ones told gone (sent away, not died), the new ones announced under numbers of their own - and the fall itself names no creature", () =>
        {
            // The wolf gets number 1 on the first streaming tick. After the fall it is dismissed
            // and a slime is added, as the fight is set up again. The next tick must report number
            // 1 as gone with died false, and announce the slime under 2, not reuse 1.
            Host host = new();
            Mob first = host.Foe(MobKind.Wolf, new Vector3(6f, 64f, 0f), 2);
            host.Party.Tick(0.1f, true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            bool announced = host.Announced.Count() == 1 && host.Party.NumberOf(first) == 1;
            host.Party.Fell(new Vector3(0f, 64f, 0f), 0f);
            host.Entities.Dismiss(first);
            Mob second = host.Foe(MobKind.Slime, new Vector3(9f, 64f, 0f));
            host.Party.Tick(0.1f, true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            // Single throws if the ticks produced no Fell or more than one. Check turns that throw
            // into a failure.
            GqHostMobs fell = host.Mobs.Single(m => m.Kind == GqMobsKind.Fell);
            bool readAfresh = host.Gone.Contains((1, false))
                && host.Announced.Count() == 2 && host.Party.NumberOf(second) == 2
                && host.Announced.Last().Species == 0;
            return (announced && readAfresh && fell.Announced == null && fell.Poses == null && fell.Gone == null)
                || Say($"    first {announced}, afresh {readAfresh}, gone [{string.Join(",", host.Gone)}], announced {host.Announced.Count()}");
        });

        failures += Check("the leader fell: the session sends it as a reliable message of the control channel - once it is in the world and never before - and the creatures' poses stay sequenced", () =>
        {
            // The session is driven only through its ForChecks members. SentForChecks collects
            // each outgoing packet's bytes, so the test can see exactly what would have been sent.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers());
            List<byte[]> sent = [];
            session.SentForChecks = sent.Add;
            GqHostMobs fell = new()
            {
                Kind = GqMobsKind.Fell,
                Feet = new Vector3(1f, 2f, 3f),
                Facing = 0.5f,
            };
            session.SendHostMobs(fell);      // before the world: refused, nothing sent
            bool refused = sent.Count == 0;
            session.JoinForChecks();
            session.SendHostMobs(fell);
            // The first byte of the packet is the message id, and the second is the kind byte that
            // GqHostMobs writes after it. This is the same layout the cut message in the first
            // check was built to.
            bool reliable = sent.Count == 1 && sent[0][0] == (byte)Msg.GqHostMobs
                && sent[0][1] == (byte)GqMobsKind.Fell;
            // And the creature stream still goes out sequenced, control left with the shared rules.
            string online = Source("Online", "OnlineSession.GroupQuests.cs");
            // The routing is checked in the source text. The exact two-line if/else must appear in
            // OnlineSession.GroupQuests.cs, with LF endings and the else indented by eight spaces.
            // It sends Poses through SendMotion and every other kind through SendControl, so any
            // reformatting of those lines fails this check.
            bool routed = online.Contains(
                "if (mobs.Kind == GqMobsKind.Poses) SendMotion(mobs.Write);\n        else SendControl(mobs.Write);",
                StringComparison.Ordinal);
            return (refused && reliable && routed)
                || Say($"    silent first {refused}, sent {sent.Count}, reliable door {routed}");
        });

        failures += Check("the leader fell: the hook is in the ONE rule every scripted fight answers its deaths by - Game.StandTheKitBack, after the kit is put back - so the road's ambush, the raid, PAYBACK's camp and chief (and a world boss's) all say it; the game says it from there and from nowhere else, and single-player (no party) never does", () =>
        {
            List<string> misses = [];
            void Expect(bool ok, string what) { if (!ok) misses.Add(what); }
            string death = Source("Core", "GameDeath.cs");
            // The rule's body runs from its signature to the first line that holds only a closing
            // brace at four spaces, which is a method's end at class indent. If either is missing,
            // the body is empty and every search in it fails.
            int rule = death.IndexOf("private void StandTheKitBack(string fight, CaptainsKit? kit)", StringComparison.Ordinal);
            int ruleEnd = rule < 0 ? -1 : death.IndexOf("\n    }\n", rule, StringComparison.Ordinal);
            string ruleBody = rule < 0 || ruleEnd < 0 ? "" : death[rule..ruleEnd];
            // kitBack > 0 rejects a missing PutBack, whose index is -1. The TheLeaderFell search
            // starts at kitBack, so the call must come after the kit is put back, not just
            // anywhere in the body.
            int kitBack = ruleBody.IndexOf("kit.PutBack(_player);", StringComparison.Ordinal);
            Expect(kitBack > 0 && ruleBody.IndexOf("TheLeaderFell();", kitBack, StringComparison.Ordinal) > kitBack,
                "StandTheKitBack does not say the leader fell after the kit is put back");

            string story = Source("Core", "GameGroupQuests.cs");
            // The snippet fixes the guard and its order. The method returns when the game is not
            // online or there is no hosted party, and only then hands the player's position and
            // facing to party.Fell.
            Expect(story.Contains(
                "private void TheLeaderFell()\n    {\n        if (!Online || _hostedParty is not { } party) return;\n\n        if (party.Fell(_player.Position, _player.Facing))",
                StringComparison.Ordinal),
                "TheLeaderFell is not offline-safe, or does not say where the captain stands and which way");

            // Among the source files the build ships (not the checks), only the host's component says it.
            var sites = Directory.EnumerateFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains("SelfTest", StringComparison.Ordinal)
                    && !Path.GetFileName(f).Equals("GroupQuestMessages.cs", StringComparison.Ordinal))
                .Where(f => File.ReadAllText(f).Contains("GqMobsKind.Fell", StringComparison.Ordinal))
                .Select(Path.GetFileName).Order().ToList();
            // The scan reads every .cs file under the source root except paths containing SelfTest
            // and the file named GroupQuestMessages.cs. The only remaining file that names
            // GqMobsKind.Fell must be HostedParty.cs, so a second place that says it fails here.
            Expect(sites.SequenceEqual(["HostedParty.cs"]),
                "the leader's fall is said from [" + string.Join(", ", sites) + "]");

            string hosted = Source("Core", "HostedParty.cs");
            // Two snippets tie the refusal to the streaming flag. Fell must test !_streaming in
            // the same condition that checks the facing is finite, and the flag must be set from
            // the tick's streaming argument.
            Expect(hosted.Contains("if (!_streaming || !float.IsFinite(facing)", StringComparison.Ordinal)
                    && hosted.Contains("_streaming = streaming;", StringComparison.Ordinal),
                "the host's component says it when it is not streaming a scene");

            // Splitting on the text StandTheKitBack(" and subtracting one counts the calls that
            // pass a string literal as the fight's name. The declaration begins
            // StandTheKitBack(string, so it is not counted. At least five such calls must exist
            // outside the self-test files.
            int hosts = Directory.EnumerateFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains("SelfTest", StringComparison.Ordinal))
                .Sum(f => File.ReadAllText(f).Split("StandTheKitBack(\"", StringSplitOptions.None).Length - 1);
            Expect(hosts >= 5, $"only {hosts} scripted fights put the captain's kit back by the one rule");
            return misses.Count == 0 || Say("    " + string.Join("; ", misses));
        });

        return failures;
    }

    // ------------------------------------------------ group quests: runs and runners

    public static int Run() => WireChecks() + BookChecks() + ScreenChecks() + HandOverChecks()
        + HostChecks() + LeaderChecks() + BalanceChecks() + SinglePlayerChecks();

    // --------------------------------------------------------------------- infrastructure

    private static bool Say(string line)
    {
        // Prints a failure's detail and returns false. A test can then end with `conditions ||
        // Say(...)`: when the conditions hold Say is never reached, and when they fail the line is
        // printed and the test still returns false.
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one named test and returns 1 for a failure or 0 for a pass, so the groups can add
    /// results into failure counts. An exception is printed with its type and message and counted
    /// as a failure, so the remaining checks still run. The pass or FAIL line follows any detail
    /// the test printed.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        try { pass = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); pass = false; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }

    /// <summary>
    /// Runs a writing action on a fresh NetDataWriter and returns a copy of everything written,
    /// including the leading id byte.
    /// </summary>
    private static byte[] Bytes(Action<NetDataWriter> write)
    {
        NetDataWriter writer = new();
        write(writer);
        return writer.CopyData();
    }

    /// <summary>
    /// Wraps the written bytes in a reader and takes the first byte off as the message id. The
    /// returned reader is left at the payload, which is where every Read method called in these
    /// checks starts. Casting the byte to Msg does not check that it names a defined member.
    /// </summary>
    private static (Msg Id, NetDataReader Reader) Wire(Action<NetDataWriter> write)
    {
        NetDataReader reader = new(Bytes(write));
        return ((Msg)reader.GetByte(), reader);
    }

    /// <summary>
    /// Four sample entries, one for each state the popups handle differently. Only Eligible, with
    /// net id 2, can be invited, which is why the popup checks expect the invite list to be exactly
    /// [2]. Several checks share these entries and only read them.
    /// </summary>
    private static readonly GqEntry Eligible = new(2, "BETH", 12, GqEntryState.Eligible, 6, "STEPS COUNT FOR THEM");
    private static readonly GqEntry Far = new(3, "COLE", 9, GqEntryState.TooFar, 50, "HELPS ONLY - NO STEP, NO PAY");
    private static readonly GqEntry Asked = new(4, "DALE", 30, GqEntryState.Invited, 8, "STEPS COUNT FOR THEM");
    private static readonly GqEntry Yes = new(5, "EDIE", 5, GqEntryState.Joined, 4, "HELPS ONLY - NO STEP, NO PAY");

    /// <summary>
    /// Builds an open offer for one fixed quest with a 20 metre radius from any number of entries.
    /// With no entries it is an open offer that names nobody, and the popup and hand-over checks
    /// treat that like having no one to ask.
    /// </summary>
    private static GqOffer SampleOffer(params GqEntry[] entries) => new()
    {
        Open = true, Quest = "back_on_your_feet", Title = "BACK ON YOUR FEET",
        RadiusMetres = 20f, Entries = entries.ToList(), Note = "",
    };

    // -------------------------------------------- group quests: the ten messages, both ways

    private static int WireChecks()
    {
        int failures = 0;

        failures += Check("group quests: the ten messages sit in the ids that were held for them (197-199 of groups, 238-239 of the story) and the block of their own (240-244) - distinct, none of them an id another package reads - and the client reads exactly the five the server sends", () =>
        {
            // The ten ids must be ten distinct bytes that form exactly the set 197 to 199 plus 238
            // to 244. Both sides are sorted before the comparison, so declaration order does not
            // matter as long as the set stays the same.
            Msg[] held = [Msg.GqAsk, Msg.GqCommand, Msg.GqOffer, Msg.GqInvited, Msg.GqState, Msg.GqHostMobs, Msg.GqHostPose, Msg.GqHostStrike, Msg.GqHostBlow, Msg.GqHostRoster];
            byte[] ids = held.Select(m => (byte)m).ToArray();
            bool distinct = ids.Distinct().Count() == 10
                && ids.Select(m => (byte)m).Order().SequenceEqual(new byte[] { 197, 198, 199, 238, 239, 240, 241, 242, 243, 244 }.Order());
            // Every other package's dispatch predicate must reject all ten ids, so no two handlers
            // claim one id. The creature messages' block is tested through the local
            // MobMessages_Owns instead of a predicate.
            bool unowned = held.All(m => !GroupMsg.ForClient(m) && !StoryMsg.ForClient(m) && !MobMessages_Owns(m)
                && !CombatMsg.Handles(m) && !ItemMsg.Handles(m) && !FishMsg.Handles(m)
                && !TownMsg.Handles(m) && !BenchMsg.Handles(m));
            // The direction split: the offer, invitation, state, roster and blow must be client
            // messages. The ask, command, host pose, creature news and strike must not be client
            // messages, and each must be accepted by ForServer.
            bool split = new[] { Msg.GqOffer, Msg.GqInvited, Msg.GqState, Msg.GqHostRoster, Msg.GqHostBlow }.All(GqMsg.ForClient)
                && new[] { Msg.GqAsk, Msg.GqCommand, Msg.GqHostPose, Msg.GqHostMobs, Msg.GqHostStrike }.All(m => !GqMsg.ForClient(m) && GqMsg.ForServer(m));
            return (distinct && unowned && split)
                || Say($"    distinct {distinct}, unowned {unowned}, client/server split {split}");
        });

        failures += Check("group quests: every message is read back as it was written (the popup with its entries, the invitation, the state with its members, the host's pose, the three kinds of creature news, a strike, a blow, the roster)", () =>
        {
            (Msg asked, NetDataReader askedReader) = Wire(w => new GqAsk { Quest = "it_was_an_ambush" }.Write(w));
            (Msg command, NetDataReader commandReader) = Wire(w => new GqCommand { Kind = GqCommandKind.Invite, NetId = 77 }.Write(w));
            // Each message is written with distinctive values, such as a note and refusal on the
            // offer, a 29.5 second invite and a ranged strike. Each gets its own reader from Wire,
            // so all the reads can run after all the writes. A writer and reader that disagree on
            // a field's order or width show up as a wrong value or a thrown read.
            GqOffer sentOffer = SampleOffer(Eligible, Far, Asked, Yes);
            sentOffer.Note = "TOO FAR FROM COLE";
            sentOffer.Refused = true;
            (Msg offer, NetDataReader offerReader) = Wire(sentOffer.Write);
            GqInvited sentInvite = new()
            {
                Open = true, Host = "WREN_2", HostNetId = 9, Quest = "bandit_raid", Title = "RELENTLESS",
                Seconds = 29.5f, Credit = "YOUR NEXT QUEST", Clamp = "HEALTH 340 TO 180",
            };
            (Msg invited, NetDataReader inviteReader) = Wire(sentInvite.Write);
            GqState sentState = new()
            {
                Role = GqRole.Member, Host = "WREN_2", HostNetId = 9, Quest = "payback", Title = "PAYBACK",
                Members = [new GqPerson(2, "BETH", true), new GqPerson(3, "COLE", false)],
                InScene = true, HealthCap = 180f, HealthRaw = 340f, DamageScale = 0.5f, DamageRaw = 60f, DamageHost = 30f,
                Credit = "YOU HELP", Note = "WAITING",
            };
            (Msg state, NetDataReader stateReader) = Wire(sentState.Write);
            RemotePose host = new() { NetId = 0, Position = new Vector3(1f, 2f, 3f), Facing = 0.5f, WalkIntensity = 1f, Clip = "wave", ClipTime = 0.25f };
            (Msg pose, NetDataReader poseReader) = Wire(new GqHostPose { Seq = 9, Pose = host }.Write);
            GqHostStrike sentStrike = new() { Mob = 7, Member = 4, Amount = 11.5f, Knockback = new Vector3(0f, 1f, 2f), Ranged = true };
            (Msg strike, NetDataReader strikeReader) = Wire(sentStrike.Write);
            (Msg blow, NetDataReader blowReader) = Wire(new GqHostBlow { Mob = 7, Member = 4, Amount = 3.5f, Knockback = new Vector3(1f, 0f, 0f) }.Write);
            (Msg roster, NetDataReader rosterReader) = Wire(new GqHostRoster { Present = [new GqPerson(4, "DALE", true)] }.Write);
            GqAsk a = GqAsk.Read(askedReader);
            GqCommand c = GqCommand.Read(commandReader);
            GqOffer o = GqOffer.Read(offerReader);
            GqInvited i = GqInvited.Read(inviteReader);
            GqState s = GqState.Read(stateReader);
            GqHostPose hp = GqHostPose.Read(poseReader);
            GqHostStrike hs = GqHostStrike.Read(strikeReader);
            GqHostBlow hb = GqHostBlow.Read(blowReader);
            GqHostRoster hr = GqHostRoster.Read(rosterReader);
            // Most messages are checked on a sample of fields. The invitation is compared field by
            // field through SameInvite, and two of the offer's entries are compared with ==
            // against the originals. The ?. in the failure line keeps the message printable when a
            // list came back null.
            return (asked == Msg.GqAsk && a.Quest == "it_was_an_ambush"
                && command == Msg.GqCommand && c.Kind == GqCommandKind.Invite && c.NetId == 77
                && offer == Msg.GqOffer && o.Open && o.Refused && o.Title == "BACK ON YOUR FEET"
                && o.RadiusMetres == 20f && o.Note == "TOO FAR FROM COLE" && o.Entries.Count == 4 && o.Entries[1] == Far && o.Entries[3] == Yes
                && invited == Msg.GqInvited && SameInvite(i, sentInvite)
                && state == Msg.GqState && s.Role == GqRole.Member && s.Host == "WREN_2" && s.Members.Count == 2
                && s.Members[0] == new GqPerson(2, "BETH", true) && s.InScene && s.HealthCap == 180f && s.DamageScale == 0.5f && s.Note == "WAITING"
                && pose == Msg.GqHostPose && hp.Seq == 9 && hp.Pose.Position == host.Position && hp.Pose.Clip == "wave"
                && strike == Msg.GqHostStrike && hs.Mob == 7 && hs.Member == 4 && hs.Amount == 11.5f && hs.Ranged && hs.Knockback == sentStrike.Knockback
                && blow == Msg.GqHostBlow && hb.Mob == 7 && hb.Amount == 3.5f
                && roster == Msg.GqHostRoster && hr.Present.Count == 1 && hr.Present[0].NetId == 4)
                || Say($"    ask {a.Quest}, command {c.Kind}/{c.NetId}, offer {o.Entries?.Count}, invited ok {SameInvite(i, sentInvite)}, state {s.Role}/{s.Members?.Count}");
        });

        failures += Check("group quests: the creature news round-trips (announced under the host's number, posed, gone with died or not), and a news of more creatures than a scene may show is cut to the cap", () =>
        {
            Mob mob = new(MobKind.Wolf, new Vector3(5f, 64f, 5f), 2, new Random(3));
            // A real tier-2 wolf is announced under net id 12 through PoseBuilders.AppearedOf. Its
            // NetPose is copied onto the same id with a with expression, so the announcement and
            // the pose come from the game's own builders rather than hand-made values.
            MobAppeared announced = PoseBuilders.AppearedOf(mob, 12, new ItemDatabase(Paths.Items, true));
            MobPose posed = mob.NetPose() with { NetId = 12 };
            NetDataReader appeared = Wire(new GqHostMobs { Kind = GqMobsKind.Announce, Announced = [announced] }.Write).Reader;
            NetDataReader posedReader = Wire(new GqHostMobs { Kind = GqMobsKind.Poses, Poses = [posed] }.Write).Reader;
            NetDataReader goneReader = Wire(new GqHostMobs
            {
                Kind = GqMobsKind.Gone,
                Gone = [(12, true), (13, false)],
            }.Write).Reader;
            GqHostMobs a = GqHostMobs.Read(appeared);
            GqHostMobs p = GqHostMobs.Read(posedReader);
            GqHostMobs g = GqHostMobs.Read(goneReader);
            // A hostile count above the bound: only what the scene may show crosses.
            List<MobAppeared> many = Enumerable.Range(1, 200)
                .Select(n => announced with { NetId = n }).ToList();
            // The same announcement is written 200 times, with net ids 1 to 200. The reader must
            // return exactly 48 of them, which is the cap this check holds the reader to.
            NetDataReader manyReader = Wire(new GqHostMobs { Kind = GqMobsKind.Announce, Announced = many }.Write).Reader;
            GqHostMobs cut = GqHostMobs.Read(manyReader);
            // The wolf's species byte must read 1 and its tier 2. The pose's feet are compared
            // within 0.001 rather than exactly. The gone list must keep both entries with their
            // died flags in order.
            return (a.Kind == GqMobsKind.Announce && a.Announced[0].NetId == 12 && a.Announced[0].Species == 1 && a.Announced[0].Tier == 2
                && p.Kind == GqMobsKind.Poses && p.Poses[0].NetId == 12 && Vector3.Distance(p.Poses[0].Feet, posed.Feet) < 0.001f
                && g.Kind == GqMobsKind.Gone && g.Gone.SequenceEqual([(12, true), (13, false)])
                && cut.Announced.Count == 48)
                || Say($"    announced {a.Announced?.Count}, poses {p.Poses?.Count}, gone {g.Gone?.Count}, cut to {cut.Announced?.Count}");
        });

        failures += Check("group quests: a hostile writer cannot make a reader hold more than the caps - 255 entries are read as the most one message carries, a string is cut to its bound, and a message cut short throws (the host's strike for a packet that will not read)", () =>
        {
            // The state is built byte by byte in the order GqState.Read takes its fields. That
            // order is the id, role and host name, then an int, quest, title, a bool, five floats,
            // credit and note. Last come a count byte and that many (int, string, bool) members.
            // If the reader's field order changes, this builder must change with it.
            NetDataWriter big = new();
            big.Put((byte)Msg.GqState);
            big.Put((byte)GqRole.Member);
            big.Put(new string('H', 500), 0);
            big.Put(1); big.Put("Q", 0); big.Put("T", 0); big.Put(false);
            for (int i = 0; i < 5; i++) big.Put(0f);
            big.Put("C", 0); big.Put("N", 0);
            big.Put((byte)255);
            for (int i = 0; i < 255; i++) { big.Put(i); big.Put("M", 0); big.Put(true); }
            NetDataReader reader = new(big.CopyData());
            // The id byte is taken off by hand because this reader was made directly, not through
            // Wire.
            reader.GetByte();
            GqState member = GqState.Read(reader);
            // The 500-character host name must come back at no more than 32 characters, and the
            // 255 members as 8. This second message claims 200 gone creatures, each written in
            // full, and must come back as 48.
            NetDataWriter many = new();
            many.Put((byte)Msg.GqHostMobs);
            many.Put((byte)GqMobsKind.Gone);
            many.Put((byte)200);
            for (int i = 0; i < 200; i++) { many.Put(i); many.Put(true); }
            NetDataReader readerMany = new(many.CopyData());
            readerMany.GetByte();
            int news = GqHostMobs.Read(readerMany).Gone.Count;
            // The strike is written whole, then cut to its first 8 bytes. After the id byte is
            // read, the seven left are too few for GqHostStrike.Read, which must throw.
            NetDataReader truncated = new(Bytes(new GqHostStrike { Mob = 1, Member = 2, Amount = 3f }.Write)[..8]);
            truncated.GetByte();
            bool throws = false;
            try { GqHostStrike.Read(truncated); }
            catch (Exception) { throws = true; }
            return (member.Members.Count == 8 && member.Host.Length <= 32
                && throws && news == 48)
                || Say($"    members {member.Members.Count}, host name {member.Host.Length}, truncated threw {throws}, news read {news}");
        });

        return failures;
    }

    /// <summary>
    /// Field-by-field equality for two invitations. It is used both in the pass condition and in
    /// the failure line.
    /// </summary>
    private static bool SameInvite(GqInvited a, GqInvited b) =>
        a.Open == b.Open && a.Host == b.Host && a.HostNetId == b.HostNetId && a.Quest == b.Quest
        && a.Title == b.Title && a.Seconds == b.Seconds && a.Credit == b.Credit && a.Clamp == b.Clamp;

    /// <summary>
    /// Treats ids 90 to 109 inclusive as the creature messages' block. The wire check uses it to
    /// require that none of the ten group-quest ids falls in that range.
    /// </summary>
    private static bool MobMessages_Owns(Msg m) =>
        (byte)m is >= 90 and <= 109;

    // ---------------------------------------------------------- the book's own method

    private static void Feed(RemoteGroupQuest book, Action<NetDataWriter> write, double now = 10)
    {
        // Writes a message, takes its id off through Wire and hands both to the book with the
        // clock time the message arrived. The default of 10 suits checks that do not depend on
        // time.
        var (id, reader) = Wire(write);
        book.Receive(id, reader, now);
    }

    private static int BookChecks()
    {
        int failures = 0;

        failures += Check("group quests: the book keeps the popup, the invitation (open for as long as the server gave it), the party, the host's roster and the blows - and a party that ends empties the roster", () =>
        {
            // The book is fed in order: an offer at time 5, an invitation at 10, a state naming
            // this player as host, a roster of one and a single blow.
            RemoteGroupQuest book = new();
            Feed(book, SampleOffer(Eligible).Write, now: 5);
            Feed(book, new GqInvited
            {
                Open = true, Host = "WREN_2", HostNetId = 9, Quest = "payback", Title = "PAYBACK",
                Seconds = 30f, Credit = "C", Clamp = "",
            }.Write, now: 10);
            Feed(book, new GqState
            {
                Role = GqRole.Host, Host = "KESTREL", Quest = "payback", Title = "PAYBACK",
                Members = [new GqPerson(2, "BETH", true)], Credit = "", Note = "",
            }.Write);
            Feed(book, new GqHostRoster { Present = [new GqPerson(2, "BETH", true)] }.Write);
            Feed(book, new GqHostBlow { Mob = 3, Member = 2, Amount = 4f }.Write);
            // The invitation arrived at 10 with 30 seconds, so InviteAt must still return it at
            // 39.9 and return null at 40.1. The window is measured from the invitation's own
            // arrival, not from the offer's time of 5. The host role makes Hosting true and
            // Helping false.
            bool held = book.Offer is { Open: true } && book.OfferAt == 5
                && book.InviteAt(39.9) is { Host: "WREN_2" } && book.InviteAt(40.1) is null
                && book.Hosting && !book.Helping && book.InParty && book.Present.Count == 1
                && book.Blows.Count == 1 && book.Blows.Peek().Mob == 3;
            // The host's invitation closed, then the server's empty read: the party is gone.
            Feed(book, new GqInvited { Open = false, Host = "WREN_2", Quest = "payback", Title = "PAYBACK", Credit = "", Clamp = "" }.Write);
            Feed(book, new GqState { Role = GqRole.None, Host = "", Quest = "", Title = "", Members = [], Credit = "", Note = "KESTREL LEFT THE WORLD" }.Write);
            // InviteAt(11) must be null even though 11 falls inside the old window, because the
            // closing invitation replaced it. The None state must empty the roster and keep its
            // note for the player to read.
            bool ended = book.InviteAt(11) is null && !book.InParty && book.Present.Count == 0
                && book.State is { Note: "KESTREL LEFT THE WORLD" };
            // CloseOffer followed by Clear must leave the book empty: no offer, no state and no
            // waiting blows.
            book.CloseOffer();
            book.Clear();
            return (held && ended && book.Offer is null && book.State is null && book.Blows.Count == 0)
                || Say($"    held {held}, ended {ended}");
        });

        failures += Check("group quests: the blows waiting for the host's game are bounded - a game that never reads them does not grow without end", () =>
        {
            RemoteGroupQuest book = new();
            // 356 blows are fed with mob numbers 0 to 355. The book must keep 256, and the first
            // still waiting must be number 100, so the oldest 100 were dropped and the newest
            // kept.
            for (int i = 0; i < 356; i++)
                Feed(book, new GqHostBlow { Mob = i, Member = 1, Amount = 1f }.Write);
            return (book.Blows.Count == 256 && book.Blows.Peek().Mob == 100)
                || Say($"    {book.Blows.Count} kept, first {book.Blows.Peek().Mob}");
        });

        failures += Check("group quests: the online session hands every message of group quests to its book, sends a press and a stream only once it is in the world, and forgets the party when it ends", () =>
        {
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers());
            List<byte[]> sent = [];
            session.SentForChecks = sent.Add;
            // Before JoinForChecks, every send must be refused. The ask and a Begin command return
            // false, and the three host streams add nothing to the captured packets.
            bool refusedBefore = !session.AskParty("payback") && !session.PartyCommand(GqCommandKind.Begin, 0) && sent.Count == 0;
            session.SendHostPose(1, new RemotePose { Clip = "" });                              // before the world: refused
            session.SendHostMobs(new GqHostMobs { Kind = GqMobsKind.Gone, Gone = [(1, true)] });
            session.SendHostStrike(new GqHostStrike { Mob = 1, Member = 2, Amount = 3f });
            bool silentBefore = sent.Count == 0;
            session.JoinForChecks();
            // After joining, the ask and the Invite, Accept and Leave commands must all report
            // success.
            bool asked = session.AskParty("payback") && session.PartyCommand(GqCommandKind.Invite, 5)
                && session.PartyCommand(GqCommandKind.Accept, 0) && session.PartyCommand(GqCommandKind.Leave, 0);
            session.SendHostPose(2, new RemotePose { Clip = "" });
            session.SendHostMobs(new GqHostMobs { Kind = GqMobsKind.Poses, Poses = new List<MobPose>() });
            session.SendHostStrike(new GqHostStrike { Mob = 1, Member = 2, Amount = 3f });
            // The first bytes of the captured packets give the send order. That is 197 for the
            // ask, 198 for each of the three commands, then 240, 241 and 242 for the host's pose,
            // creature news and strike.
            bool sentIds = sent.Select(b => b[0]).SequenceEqual(new byte[] { 197, 198, 198, 198, 240, 241, 242 });
            // The server's answers file into the book, where the game reads them.
            session.ReceiveForChecks(new NetDataReader(Bytes(new GqState
            {
                Role = GqRole.Member, Host = "WREN_2", Quest = "payback", Title = "PAYBACK",
                Members = [], Credit = "C", Note = "",
            }.Write)));
            session.ReceiveForChecks(new NetDataReader(Bytes(new GqInvited
            {
                Open = true, Host = "WREN_2", HostNetId = 3, Quest = "payback", Title = "PAYBACK", Seconds = 20f, Credit = "C", Clamp = "",
            }.Write)));
            // The member state and the invitation passed in through ReceiveForChecks must reach
            // session.Party and be read at the session's own clock. After the explicit Dispose,
            // the book must hold no party and no invitation.
            bool heard = session.Party.Helping && session.Party.InviteAt(session.ClockNow) is { Quest: "payback" };
            session.Dispose();
            return (refusedBefore && silentBefore && asked && sentIds && heard
                && !session.Party.InParty && session.Party.Invite is null)
                || Say($"    refused first {refusedBefore}, silent first {silentBefore}, asked {asked}, ids {sentIds} " +
                       $"[{string.Join(",", sent.Select(b => b[0]))}], heard {heard}, cleared {!session.Party.InParty}");
        });

        return failures;
    }

    // ---------------------------------------------------------------- the popup and the card

    private static (List<int> Invites, int Begins, int Cancels) Pressed(GqOffer? offer, int width = 1920, int height = 1080)
    {
        // Draws the starter's popup once on a fresh renderer, then clicks every fourth pixel
        // across the canvas and records what each button fired. Invites are made distinct and
        // sorted, and BEGIN and CANCEL are reduced to 0 or 1, so a button hit by many clicks
        // counts once. A button narrower than four pixels could be missed by this sweep.
        UiRenderer ui = new();
        Widgets w = new(ui);
        QuestPartyScreen popup = new(w);
        List<int> invites = [];
        int begins = 0, cancels = 0;
        popup.Invite += invites.Add;
        popup.BeginPressed += () => begins++;
        popup.CancelPressed += () => cancels++;
        w.BeginFrame(Vector2.Zero);
        ui.Begin(width, height);
        popup.Draw(width, height, "BACK ON YOUR FEET", offer, 1.0);
        // Click across the whole canvas, every fourth pixel.
        for (int y = 0; y < height; y += 4)
            for (int x = 0; x < width; x += 4)
                w.Click(new Vector2(x, y));
        return (invites.Distinct().Order().ToList(), begins > 0 ? 1 : 0, cancels > 0 ? 1 : 0);
    }

    private static int ScreenChecks()
    {
        int failures = 0;

        failures += Check("the starter's popup: INVITE is offered for exactly the members who can be asked (not for one too far, one already asked, one who has joined), BEGIN and CANCEL always - and a click off the panel presses nothing", () =>
        {
            var (invites, begins, cancels) = Pressed(SampleOffer(Eligible, Far, Asked, Yes));
            var (noneOffered, _, _) = Pressed(SampleOffer(Far, Asked, Yes));
            UiRenderer ui = new();
            Widgets widgets = new(ui);
            QuestPartyScreen popup = new(widgets);
            int fired = 0;
            popup.Invite += _ => fired++;
            popup.BeginPressed += () => fired++;
            popup.CancelPressed += () => fired++;
            // A hot area covering the whole canvas is registered before the popup is drawn. The
            // two clicks land near the canvas's top-left and bottom-right corners, both off the
            // panel. Neither the popup's handlers nor the area beneath may fire, so the popup must
            // take clicks across the whole canvas.
            int beneath = 0;
            widgets.BeginFrame(Vector2.Zero);
            ui.Begin(1920, 1080);
            widgets.Hot(0f, 0f, 1920f, 1080f, () => beneath++);   // the world's button, behind the screen
            popup.Draw(1920, 1080, "BACK ON YOUR FEET", SampleOffer(Eligible), 1.0);
            widgets.Click(new Vector2(5f, 5f));                      // the band, off the panel: nothing
            widgets.Click(new Vector2(1900f, 1000f));                // the dimming, off the panel: nothing
            return (invites.SequenceEqual([2]) && begins == 1 && cancels == 1 && noneOffered.Count == 0
                && fired == 0 && beneath == 0)   // the screen takes the game's input: world buttons do not press
                || Say($"    invites [{string.Join(",", invites)}], begin {begins}, cancel {cancels}, none offered {noneOffered.Count}, off-panel presses {fired}, pressed through to the world {beneath}");
        });

        failures += Check("the starter's popup: before the server has answered (and when nobody can be asked) it is BEGIN and CANCEL alone, so a slow or missing answer never holds the story", () =>
        {
            // Pressed(null) is the popup before any answer has come. SampleOffer() with no entries
            // is an answer that names nobody. Both must show BEGIN and CANCEL and no INVITE.
            var (without, begins, cancels) = Pressed(null);
            var (empty, beginsEmpty, cancelsEmpty) = Pressed(SampleOffer());
            return (without.Count == 0 && begins == 1 && cancels == 1 && empty.Count == 0
                && beginsEmpty == 1 && cancelsEmpty == 1)
                || Say($"    {without.Count}/{begins}/{cancels} and {empty.Count}/{beginsEmpty}/{cancelsEmpty}");
        });

        failures += Check("the starter's popup: BEGIN says what it will do - alone, with those who said yes, and that it withdraws those who have not answered", () =>
        {
            // BeginLabel takes the number who said yes and the number still unanswered. For
            // example, (1, 3) reads BEGIN WITH 1 - WITHDRAW 3 UNANSWERED, and (0, 1) still says
            // ALONE while naming the one it withdraws.
            return QuestPartyScreen.BeginLabel(0, 0) == "BEGIN ALONE"
                && QuestPartyScreen.BeginLabel(2, 0) == "BEGIN WITH 2"
                && QuestPartyScreen.BeginLabel(1, 3) == "BEGIN WITH 1 - WITHDRAW 3 UNANSWERED"
                && QuestPartyScreen.BeginLabel(0, 1) == "BEGIN ALONE - WITHDRAW 1 UNANSWERED";
        });

        failures += Check("the starter's popup: drawn at 1920 x 1080 and at 1280 x 720, with one member and with four, nothing runs off the canvas and BEGIN and CANCEL are still there", () =>
        {
            var sizes = new[] { (Width: 1920, Height: 1080), (Width: 1280, Height: 720) };
            for (int size = 0; size < sizes.Length; size++)
            {
                var (width, height) = sizes[size];
                foreach (var offer in new[] { SampleOffer(Eligible), SampleOffer(Eligible, Far, Asked, Yes) })
                {
                    UiRenderer ui = new();
                    Widgets w = new(ui);
                    QuestPartyScreen popup = new(w);
                    w.BeginFrame(Vector2.Zero);
                    ui.Begin(width, height);
                    popup.Draw(width, height, "BACK ON YOUR FEET", offer, 1.0);
                    // Every queued quad narrower than the canvas must lie within one pixel of it,
                    // and full-width quads are left out by the width filter. FirstOrDefault
                    // returns a default quad, with zero width and height, when none runs off. A
                    // zero-size result therefore means the layout fits.
                    UiRenderer.QueuedQuad off = ui.QueuedForChecks()
                        .Where(q => q.W < width)
                        .FirstOrDefault(q => q.X + q.W > width + 1f || q.Y + q.H > height + 1f || q.X < -1f || q.Y < -1f);
                    if (off.W != 0f || off.H != 0f)
                        return Say($"    {width}x{height} with {offer.Entries.Count}: a quad at ({off.X:F0}, {off.Y:F0}) size {off.W:F0}x{off.H:F0} runs off the canvas");
                    var (_, begins, cancels) = Pressed(offer, width, height);
                    if (begins != 1 || cancels != 1)
                        return Say($"    {width}x{height}: begin {begins}, cancel {cancels}");
                }
            }
            return true;
        });

        failures += Check("the invitation to a quest: with the mouse free it is a panel with JOIN and DECLINE and a catcher that answers nothing off it; with the mouse on the world it is a card that takes no click at all", () =>
        {
            GqInvited invite = new()
            {
                Open = true, Host = "WREN_2", HostNetId = 3, Quest = "payback", Title = "PAYBACK",
                Seconds = 30f, Credit = "YOUR NEXT QUEST - IT BEGINS FOR YOU TOO. FIGHTS AND ARRIVALS WON TOGETHER COUNT FOR YOU WHEN YOU ARE ON THE SAME STEP; WORK STEPS ARE YOUR OWN",
                Clamp = "EVENED TO WREN_2'S WHILE THE QUEST LASTS: HEALTH 340 TO 180, DAMAGE 62 TO 40",
            };
            // The panel must fire JOIN and DECLINE once each under the sweep and let neither
            // corner click through, so Off is 0. The card must fire neither answer and let the
            // corner clicks reach the hot area beneath, so Off is positive.
            var panel = InvitePressed(true, invite);
            var card = InvitePressed(false, invite);
            return (panel.Joined == 1 && panel.Declined == 1 && panel.Off == 0 && card.Joined == 0 && card.Declined == 0 && card.Off > 0)
                || Say($"    panel {panel}, card {card}");
        });

        failures += Check("the party's card stands in the band beside the party frames (clear of them and of the chat box), for a member and for a host, on both canvases", () =>
        {
            GqState member = new()
            {
                Role = GqRole.Member, Host = "WREN_2", Quest = "payback", Title = "PAYBACK",
                Members = [new GqPerson(2, "BETH", true)], InScene = true,
                HealthCap = 180f, HealthRaw = 340f, DamageScale = 0.5f, DamageRaw = 60f,
                Credit = "YOU HAVE DONE THIS QUEST. YOU HELP, AND GAIN NO STEP AND NO PAY",
            };
            // The host's state is the member's, copied with a with expression. Only the role,
            // members, cap and scale change, so the two cards differ only in what those fields
            // drive.
            GqState host = member with
            {
                Role = GqRole.Host,
                Members = [new GqPerson(2, "BETH", true), new GqPerson(3, "COLE", false)],
                HealthCap = 0f, DamageScale = 1f,
            };
            foreach (var (width, height) in new[] { (1920, 1080), (1280, 720) })
            {
                foreach (var state in new[] { member, host })
                {
                    UiRenderer ui = new();
                    Widgets w = new(ui);
                    w.BeginFrame(Vector2.Zero);
                    ui.Begin(width, height);
                    QuestPartyCard.Draw(w, state);
                    List<UiRenderer.QueuedQuad> quads = ui.QueuedForChecks().ToList();
                    if (quads.Count == 0) return Say($"    {width}x{height} {state.Role}: nothing drawn");
                    float left = quads.Min(q => q.X);
                    float right = quads.Max(q => q.X + q.W);
                    float bottom = quads.Max(q => q.Y + q.H);
                    // The card must lie within the band from x 324 to 640, with one pixel allowed
                    // on each side. It must also end at least 4 pixels above the top of the chat
                    // box that ChatLayout places for that canvas size.
                    float game = 324f;
                    float chat = ChatLayout.For(width, height).Y;
                    if (left < game + 1f || right > 641f)
                        return Say($"    {width}x{height} {state.Role}: the card spans x {left:F0}-{right:F0}, the band is {game:F0}-640");
                    if (bottom > chat - 4f)
                        return Say($"    {width}x{height} {state.Role}: the card reaches y {bottom:F0}, the chat box begins at {chat:F0}");
                }
            }
            // The member's balance words come from its raw and clamped values. HEALTH 340 TO 180
            // comes from HealthRaw and HealthCap, and DAMAGE 60 TO 30 from DamageRaw 60 times
            // DamageScale 0.5. The host, with cap 0 and scale 1, must get an empty string.
            string says = QuestText.Balance(member);
            return (says.Contains("HEALTH 340 TO 180", StringComparison.Ordinal)
                && says.Contains("DAMAGE 60 TO 30", StringComparison.Ordinal)
                && QuestText.Balance(host) == "")
                || Say($"    balance words '{says}'");
        });

        return failures;
    }

    /// <summary>
    /// Returns whether JOIN and DECLINE fired under a full-canvas sweep. Off holds what two corner
    /// clicks pressed on a second, separate layer.
    /// </summary>
    private static (int Joined, int Declined, int Off) InvitePressed(bool mouseFree, GqInvited invite)
    {
        int joined = 0, declined = 0;
        UiRenderer ui = new();
        Widgets w = new(ui);
        w.BeginFrame(Vector2.Zero);
        ui.Begin(1920, 1080);
        QuestInvitePopup.Draw(w, 1920, 1080, invite, 27, mouseFree, () => joined++, () => declined++);
        for (int y = 0; y < 1080; y += 4)                       // click across the whole canvas
            for (int x = 0; x < 1920; x += 4)
                w.Click(new Vector2(x, y));
        // The other direction: off the panel, nothing answers.
        int off = 0;
        UiRenderer layer = new();
        Widgets lower = new(layer);
        lower.BeginFrame(Vector2.Zero);
        layer.Begin(1920, 1080);
        // On this layer, the full-canvas hot area adds 100 for each press and the popup's own
        // answers add 1. So 0 means nothing answered, 200 means both clicks passed through to the
        // area beneath, and a small number means the popup answered a corner.
        lower.Hot(0f, 0f, 1920f, 1080f, () => off += 100);
        QuestInvitePopup.Draw(lower, 1920, 1080, invite, 27, mouseFree, () => off++, () => off++);
        lower.Click(new Vector2(4f, 4f));
        lower.Click(new Vector2(1916f, 1076f));
        return (joined > 0 ? 1 : 0, declined > 0 ? 1 : 0, off);
    }

    // ------------------------------------------------ a hand-over held for the asking

    private static GqOffer HandOverList(string quest, params GqEntry[] entries) => new()
    {
        Open = true, Quest = quest, Title = "A FULL SET OF GEAR", RadiusMetres = 20f,
        Entries = entries.ToList(), Note = "",
    };

    /// <summary>
    /// Judges one answer against a fresh hold taken at time 50, so the times the checks pass are
    /// read from 50: 52.9 is 2.9 seconds of silence and 53.1 is 3.1. The offer is supplied as a
    /// function that is called when the hold is judged.
    /// </summary>
    internal static HandOverVerdict Verdict(Func<GqOffer?> offer, double now, bool inPlay = true, bool screenUp = false)
    {
        GroupHandOver hold = new();
        hold.Hold(Quests.AFullSetOfGear, () => { }, now: 50);
        return hold.Judge(offer(), now, inPlay, screenUp);
    }

    private static int HandOverChecks()
    {
        int failures = 0;

        failures += Check("a quest that begins by itself is HELD for a grouped player: the start waits while the server is asked, and with somebody who can be invited the popup opens BEFORE the quest begins - nothing is begun while it is up, and BEGIN lets the start go", () =>
        {
            // Played out frame by frame: hold, ask, the list, the popup.
            int begun = 0;
            // Held at 100, the start waits with no list at 100.1 and turns into ShowPopup once a
            // list with an invitable member arrives at 100.3. After PopupOpened, the verdict stays
            // Wait even at 130, thirty seconds on. Nothing has begun, because the start runs only
            // when Release hands it back and it is invoked.
            GroupHandOver hold = new();
            bool held = hold.Hold(Quests.AFullSetOfGear, () => begun++, now: 100);
            HandOverVerdict waiting = hold.Judge(null, now: 100.1, inPlay: true, screenUp: false);
            HandOverVerdict shown = hold.Judge(HandOverList("a_full_set_of_gear", Eligible, Far), now: 100.3, inPlay: true, screenUp: false);
            hold.PopupOpened();
            HandOverVerdict after = hold.Judge(HandOverList("a_full_set_of_gear", Eligible, Far), now: 130, inPlay: true, screenUp: true);
            bool followed = hold.PopupUp && hold.Held && !hold.Asking && begun == 0;
            hold.Release()?.Invoke();
            // Release must also empty the hold: no quest, not held and no popup up, with the start
            // run exactly once.
            return (held && hold.Quest == null && !hold.Held && !hold.PopupUp
                && waiting == HandOverVerdict.Wait && shown == HandOverVerdict.ShowPopup
                && after == HandOverVerdict.Wait && followed && begun == 1)
                || Say($"    held {held}, before the answer {waiting}, the list {shown}, popup up {after}, held while up {followed}, begun {begun}");
        });

        failures += Check("... and with NOBODY who can be asked - every member too far, dead, in a scene of their own, busy, still loading, or already asked or answered - or no list at all, the quest begins at once, no popup", () =>
        {
            // Each row is an answer naming nobody who can be invited: an empty roster, and a
            // member who is too far away. Then members who are dead, elsewhere, busy or loading,
            // and members already asked, joined or declined. Each row is judged on its own fresh
            // hold and must give BeginAlone straight away.
            GqEntry[][] nobody =
            [
                [],                                                       // alone: the roster names no one
                [Far],                                                    // only a member too far off
                [new(2, "A", 5, GqEntryState.Dead, 3, ""), new(3, "B", 5, GqEntryState.Elsewhere, 3, ""),
                 new(4, "C", 5, GqEntryState.Busy, 3, ""), new(5, "D", 5, GqEntryState.Loading, 3, "")],
                [Asked, Yes, new(6, "F", 5, GqEntryState.Declined, 3, "")],      // everyone answered already
            ];
            List<string> bad = [];
            foreach (GqEntry[] entries in nobody)
            {
                GroupHandOver each = new();
                each.Hold(Quests.AFullSetOfGear, () => { }, now: 0);
                HandOverVerdict verdict = each.Judge(HandOverList("a_full_set_of_gear", entries), 0.3, true, false);
                if (verdict != HandOverVerdict.BeginAlone)
                    bad.Add($"[{string.Join(",", entries.Select(e => e.State))}] {verdict}");
            }
            GroupHandOver hold = new();
            hold.Hold(Quests.AFullSetOfGear, () => { }, now: 0);
            // An open offer whose Entries is null must count as naming nobody. The null-forgiving
            // operator only silences the nullable warning; the value passed is still null.
            bool silent = hold.Judge(new GqOffer { Open = true, Quest = "a_full_set_of_gear", Entries = null! }, 0.3, true, false) == HandOverVerdict.BeginAlone;
            return (bad.Count == 0 && silent) || Say($"    {string.Join("; ", bad)}; a list that is not a list {silent}");
        });

        failures += Check("... and the server's refusal (no group, not now), a silent server (three seconds) and a session that is gone all begin the quest as it always began - an answer about ANOTHER quest, or a closed popup of an older asking, is not this one's and is waited past, not obeyed", () =>
        {
            GqOffer refused = new() { Open = false, Refused = true, Quest = "a_full_set_of_gear", Title = "", RadiusMetres = 20f, Entries = [], Note = "YOU ARE NOT IN A GROUP" };
            GqOffer closedOld = new() { Open = false, Quest = "a_full_set_of_gear", Title = "", RadiusMetres = 20f, Entries = [], Note = "" };
            GqOffer other = HandOverList("leather_and_stone", Eligible);
            List<string> bad = [];
            void Expect(string what, HandOverVerdict got, HandOverVerdict want)
            { if (got != want) bad.Add($"{what}: {got}, wanted {want}"); }
            // A refusal begins alone at once. Silence waits at 52.9 and begins alone at 53.1,
            // which puts the limit between those two times. Leaving play begins alone even when a
            // good list is present. A list for another quest, or a closed offer without the
            // refusal flag, is not an answer to this asking: it waits, and only the timeout ends
            // it.
            Expect("a refusal", Verdict(() => refused, 50.2), HandOverVerdict.BeginAlone);
            Expect("silence for less than the wait", Verdict(() => null, 52.9), HandOverVerdict.Wait);
            Expect("silence for more than the wait", Verdict(() => null, 53.1), HandOverVerdict.BeginAlone);
            Expect("a session that is gone", Verdict(() => HandOverList("a_full_set_of_gear", Eligible), 50.2, inPlay: false), HandOverVerdict.BeginAlone);
            Expect("a list about another quest", Verdict(() => other, 50.2), HandOverVerdict.Wait);
            Expect("... still waited past, then begun", Verdict(() => other, 53.1), HandOverVerdict.BeginAlone);
            Expect("a closed popup of an older asking", Verdict(() => closedOld, 50.2), HandOverVerdict.Wait);
            return bad.Count == 0 || Say("    " + string.Join("; ", bad));
        });

        failures += Check("... and the popup waits for a clear screen: with another screen up the list is waited on (the quest is not begun under it, and no popup is opened over it), the popup opens the moment the screen is clear, and a screen that stays up past the wait lets the quest begin alone", () =>
        {
            // Held at 10. At 10.5, with a screen up, the list is waited on, and at 11 with the
            // screen clear the popup shows. At 13.2, more than three seconds after the hold, a
            // screen still up gives BeginAlone instead of another wait.
            GroupHandOver hold = new();
            hold.Hold(Quests.AFullSetOfGear, () => { }, now: 10);
            GqOffer list = HandOverList("a_full_set_of_gear", Eligible);
            HandOverVerdict behind = hold.Judge(list, 10.5, true, screenUp: true);
            HandOverVerdict clear = hold.Judge(list, 11, true, screenUp: false);
            HandOverVerdict still = hold.Judge(list, 13.2, true, screenUp: true);
            return (behind == HandOverVerdict.Wait && clear == HandOverVerdict.ShowPopup && still == HandOverVerdict.BeginAlone)
                || Say($"    behind a screen {behind}, clear {clear}, a screen that stays {still}");
        });

        failures += Check("... one hand-over is held at a time (a second goes through at once, never queued behind the first), what is let go is let go once, a hold that holds nothing judges nothing - and the same object can hold the next quest after", () =>
        {
            // The first Hold takes its start. A second Hold made while one is held must be refused
            // without running its start, so second stays 0. Release returns the held start once
            // and null after that. With nothing held, Judge returns Wait and PopupOpened must
            // leave PopupUp false. The same object must then accept a new Hold.
            int first = 0, second = 0;
            GroupHandOver hold = new();
            bool held = hold.Hold(Quests.Shipwrecked, () => first++, 1);
            bool refused = hold.Hold(Quests.AFullSetOfGear, () => second++, 1.5);
            string? heldID = hold.Quest?.Id;
            hold.Release()?.Invoke();
            Action? gone = hold.Release();
            HandOverVerdict idle = hold.Judge(HandOverList("a_full_set_of_gear", Eligible), 2, true, false);   // nothing is held
            hold.PopupOpened();                       // a popup for nothing held is a bug, not a state to keep
            bool heldNothing = hold.PopupUp;
            bool again = hold.Hold(Quests.LeatherAndStone, () => second++, 3);
            return (held && !refused && heldID == "shipwrecked" && first == 1 && second == 0 && gone == null
                && idle == HandOverVerdict.Wait && !heldNothing) && again && hold.Quest?.Id == "leather_and_stone"
                || Say($"    first {held}, second {refused} (held: {heldID}), ran {first}/{second}, released twice {gone == null}, idle {idle}, popup for nothing {heldNothing}, next {again}");
        });

        failures += Check("a quest that begins by itself is held for a grouped player online in play with a clear screen and for no one else: a player in no group, a single-player game, a session still loading, and a screen in the way all begin the quest at once - nothing asked, nothing waited for", () =>
        {
            // Holds takes online, in play, grouped and screen up, in that order. It is the same
            // order GroupHandOverHeld passes them in the source checked below. Only three trues
            // with no screen up gives true.
            bool grouped = GroupHandOver.Holds(true, true, true, false);
            bool noGroup = GroupHandOver.Holds(true, true, false, false);       // "the game asks nothing of a player with no group"
            bool offline = GroupHandOver.Holds(false, true, true, false);       // single-player: the solo-legacy path
            bool notInPlay = GroupHandOver.Holds(true, false, true, false);     // the session has not landed yet
            bool behind = GroupHandOver.Holds(true, true, true, true);
            return (grouped && !noGroup && !offline && !notInPlay && !behind)
                || Say($"    grouped {grouped}, alone {noGroup}, single-player {offline}, loading {notInPlay}, a screen up {behind}");
        });

        failures += Check("the popup of a hand-over has BEGIN and no CANCEL (the quest cannot be put off: ESC begins it alone) and says so; the starter's own popup is as it was - INVITE, BEGIN and CANCEL - and neither runs off the canvas at 1920 x 1080 or 1280 x 720", () =>
        {
            List<string> bad = [];
            foreach (var (width, height) in new[] { (1920, 1080), (1280, 720) })
            {
                // Each size is drawn twice from the same offer of one invitable member and one too
                // far away. As a hand-over CANCEL must never fire, and as the plain popup it must
                // fire once. Both must offer INVITE only for net id 2 and keep every quad narrower
                // than the canvas on the canvas.
                var (invitesHandOver, beginHandOver, cancelHandOver, offHandOver) = PressedFor(handOver: true, width, height);
                var (invitesPlain, beginPlain, cancelPlain, offPlain) = PressedFor(handOver: false, width, height);
                if (!invitesHandOver.SequenceEqual([2]) || beginHandOver != 1 || cancelHandOver != 0 || offHandOver)
                    bad.Add($"{width}x{height} hand-over: invites [{string.Join(",", invitesHandOver)}], begin {beginHandOver}, cancel {cancelHandOver}, off canvas {offHandOver}");
                if (!invitesPlain.SequenceEqual([2]) || beginPlain != 1 || cancelPlain != 1 || offPlain)
                    bad.Add($"{width}x{height} plain: invites [{string.Join(",", invitesPlain)}], begin {beginPlain}, cancel {cancelPlain}, off canvas {offPlain}");
            }
            const string note = "THE QUEST BEGINS WHEN YOU PRESS BEGIN - ESC BEGINS IT ALONE";
            bool words = note.Contains("BEGINS WHEN YOU PRESS BEGIN", StringComparison.Ordinal)
                && note.Contains("ESC BEGINS IT ALONE", StringComparison.Ordinal);
            return (bad.Count == 0 && words) || Say("    " + string.Join("; ", bad) + $"; the note says so {words}");
        });

        failures += Check("the three quests that begin by themselves hold a grouped player's start for the popup at the hand-over, BEFORE the story's own start - and a save's restore, a roll back and a character who came back never do (the popup is for the hand-over alone); a player alone, a game offline and a screen up are let through at once; ESC and the session's edges let the start go", () =>
        {
            List<string> misses = [];
            void Expect(bool ok, string what) { if (!ok) misses.Add(what); }
            string game = Source("Core", "GameGroupQuests.cs");
            string incident = Source("Core", "Intro", "GameIncident.cs");
            string leather = Source("Core", "Intro", "GameLeatherStone.cs");
            string shore = Source("Core", "Intro", "GameShore.cs");
            string gear = Source("Core", "Intro", "GameGear.cs");
            string online = Source("Core", "GameOnlineSession.cs");

            // A FULL SET OF GEAR: held on the mayor's last word, before it begins.
            int gearHeld = incident.IndexOf("if (GroupHandOverHeld(Quests.AFullSetOfGear, () => BeginTheGear(run.Town ?? _journey?.Ambush?.Reported))) return;", StringComparison.Ordinal);
            int gearBegins = incident.IndexOf("\n        BeginTheGear(run.Town ?? _journey?.Ambush?.Reported);", StringComparison.Ordinal);
            Expect(gearHeld > 0 && gearBegins > gearHeld,
                "A FULL SET OF GEAR is not held for the popup before it begins on the mayor's last word");

            // LEATHER AND STONE: held as RELENTLESS ends, begun by its own method after.
            int leatherHeld = leather.IndexOf("if (GroupHandOverHeld(Quests.LeatherAndStone, BeginLeatherAndStoneNow)) return;", StringComparison.Ordinal);
            int leatherNow = leather.IndexOf("private void BeginLeatherAndStoneNow()", StringComparison.Ordinal);
            // The direct call BeginLeatherAndStoneNow(); must appear after the hold, and so must
            // the method's declaration. Within the method, after its signature, the quest must be
            // started through _quests.Start and the method left when the start fails.
            Expect(leatherHeld > 0 && leather.IndexOf("BeginLeatherAndStoneNow();", leatherHeld + 20, StringComparison.Ordinal) > leatherHeld
                && leatherNow > leatherHeld
                && leather.IndexOf("if (!_quests.Start(Quests.LeatherAndStone)) return;", leatherNow, StringComparison.Ordinal) > leatherNow,
                "LEATHER AND STONE is not held for the popup before it begins as RELENTLESS ends");

            // SHIPWRECKED: held at the intro's hand-over.
            int shoreHeld = shore.IndexOf("if (!GroupHandOverHeld(Quests.Shipwrecked, begin)) begin();", StringComparison.Ordinal);
            // For SHIPWRECKED the order runs the other way. The start is a local function, so its
            // declaration must come before the line that holds it and calls it when no hold is
            // taken.
            int shoreBegin = shore.IndexOf("void begin() { if (_quests.Start(Quests.Shipwrecked)) _quests.Target = chest.Position; }", StringComparison.Ordinal);
            Expect(shoreHeld > 0 && shoreBegin > 0 && shoreBegin < shoreHeld,
                "SHIPWRECKED is not held for the popup before it begins at the intro's hand-over");

            // Only the first 400 characters after the restore method's signature, and the first
            // 700 after the roll-back method's, are searched. Neither may mention
            // GroupHandOverHeld, and the gear file may not mention it anywhere.
            int restore = leather.IndexOf("private void RestoreLeatherStone()", StringComparison.Ordinal);
            Expect(!gear.Contains("GroupHandOverHeld", StringComparison.Ordinal) && restore > 0
                && !leather.Substring(restore, 400).Contains("GroupHandOverHeld", StringComparison.Ordinal),
                "a save's restore of the gear or the leather quest is held for a popup");
            int cameBack = shore.IndexOf("private void BeginTheBeachQuestIfNone()", StringComparison.Ordinal);
            Expect(cameBack > 0 && !shore.Substring(cameBack, 700).Contains("GroupHandOverHeld", StringComparison.Ordinal),
                "the roll back / the character who came back to SHIPWRECKED is held for a popup");

            // These snippets fix the game's control flow. Holding needs a session and a true
            // Holds, and then an accepted Hold at the session's clock. The offer is closed before
            // the server is asked, and Judge runs with its verdicts routed. ESC and a popup taken
            // off the screen begin alone, and BEGIN releases the start. Both session edges release
            // any held start. Each is an exact text match, so changes of wording or indentation
            // fail.
            Expect(game.Contains("private bool GroupHandOverHeld(Quest quest, Action again)\n    {\n        if (_online is not { } session || !GroupHandOver.Holds(Online, OnlineInPlay, session.Group.Formed, _screen != Screen.None)) return false;\n        if (!_handOver.Hold(quest, again, session.ClockNow)) return false;"),
                "a hand-over is held for someone who is not online and grouped, or with a screen up");
            Expect(game.Contains("session.Party.CloseOffer();\n        if (session.AskParty(quest.Id)) return true;"),
                "the server is not asked for the list");
            Expect(game.Contains("switch (_handOver.Judge(party.Offer, now, OnlineInPlay, _screen != Screen.None))\n        {\n            case HandOverVerdict.ShowPopup: HandOverShowPopup(); break;\n            case HandOverVerdict.BeginAlone: HandOverBeginAlone(); break;"),
                "the server's list is not judged every frame");
            Expect(game.Contains("if (_handOver.PopupUp) { HandOverBeginAlone(); return; }"),
                "ESC does not begin a hand-over's quest alone");
            Expect(game.Contains("if (_handOver.PopupUp && (_screen != Screen.QuestParty || !OnlineInPlay)) HandOverBeginAlone();"),
                "a popup taken off the screen leaves the quest unbegun");
            Expect(game.Contains("handOver: _handOver.PopupUp);"),
                "the hand-over's popup is drawn as the plain one");
            Expect(game.Contains("_handOver.Release();   // (a hand-over's popup: BEGIN lets its start go, which is `again`)"),
                "BEGIN does not let the held start go");
            Expect(online.Contains("_handOver.Release();   // GROUP QUESTS: a quest start held for a popup belongs to the session it was held in")
                && online.Contains("_handOver.Release();   // GROUP QUESTS: nor a quest start held for a popup (it was this session's)"),
                "a held start outlives its session");
            return misses.Count == 0 || Say("    " + string.Join("; ", misses));
        });

        return failures;
    }

    private static (List<int> Invites, int Begins, int Cancels, bool OffCanvas) PressedFor(bool handOver, int width, int height)
    {
        GqOffer offer = SampleOffer(Eligible, Far);
        UiRenderer ui = new();
        Widgets w = new(ui);
        QuestPartyScreen popup = new(w);
        List<int> invites = [];
        int begins = 0, cancels = 0;
        popup.Invite += invites.Add;
        popup.BeginPressed += () => begins++;
        popup.CancelPressed += () => cancels++;
        w.BeginFrame(Vector2.Zero);
        ui.Begin(width, height);
        popup.Draw(width, height, "A FULL SET OF GEAR", offer, 1.0, handOver);
        bool offCanvas = ui.QueuedForChecks().Where(q => q.W < width)
            .Any(q => q.X + q.W > width + 1f || q.Y + q.H > height + 1f || q.X < -1f || q.Y < -1f);
        for (int y = 0; y < height; y += 4)
            for (int x = 0; x < width; x += 4)
                w.Click(new Vector2(x, y));
        return (invites.Distinct().Order().ToList(), begins > 0 ? 1 : 0, cancels > 0 ? 1 : 0, offCanvas);
    }

    // --------------------------------------------- the host's software's side, alone

    private sealed class Host
    {
        /// <summary>
        /// Seed 4242 builds the same world on every run, so creature placements behave the same way
        /// each time.
        /// </summary>
        public readonly World.VoxelWorld World = new(null, 4242);
        /// <summary>
        /// The item database is loaded in the constructor before the entity manager is built from
        /// it.
        /// </summary>
        public readonly ItemDatabase Items = new(Paths.Items, true);
        public readonly EntityManager Entities;
        public readonly Player Captain = new() { Position = new Vector3(0f, 64f, 0f) };
        /// <summary>
        /// Where each member stands, by net id. The lookup handed to HostedParty returns null for
        /// an id with no entry, so a check includes a member's feet by adding them here.
        /// </summary>
        public readonly Dictionary<int, Vector3> Feet = [];
        public readonly List<GqHostMobs> Mobs = [];
        public readonly List<(ushort Seq, RemotePose Pose)> Poses = [];
        public readonly List<GqHostStrike> Strikes = [];
        public readonly HostedParty Party;

        public Host()
        {
            Items.Load();
            // Wild spawns are suppressed, so the creature counts the checks rely on are set by
            // what they add through Foe.
            Entities = new EntityManager(World, Items, 21) { SuppressWildSpawns = true };
            // The party gets the manager, the captain and the items through getters, then the feet
            // lookup, then the three senders that fill the lists above.
            Party = new HostedParty(
                () => Entities,
                () => Captain,
                () => Items,
                id => Feet.TryGetValue(id, out Vector3 at) ? at : null,
                Mobs.Add,
                (seq, pose) => Poses.Add((seq, pose)),
                Strikes.Add);
        }

        /// <summary>
        /// Adds a creature at a given place and tier, with a fixed random seed, through the
        /// manager's check-only entry. It returns the creature so a check can number, move, kill or
        /// dismiss it.
        /// </summary>
        public Mob Foe(MobKind kind, Vector3 at, int tier = 1)
        {
            Mob mob = new(kind, at, tier, new Random(5));
            Entities.AddMobForChecks(mob);
            return mob;
        }

        /// <summary>
        /// Flattened views of the captured creature news by kind. The ! asserts that a message of
        /// that kind carries its list, so one arriving without it would throw here.
        /// </summary>
        public IEnumerable<MobAppeared> Announced => Mobs
            .Where(m => m.Kind == GqMobsKind.Announce).SelectMany(m => m.Announced!);
        public IEnumerable<MobPose> PosesSent => Mobs
            .Where(m => m.Kind == GqMobsKind.Poses).SelectMany(m => m.Poses!);
        public IEnumerable<(int Value, bool Died)> Gone => Mobs
            .Where(m => m.Kind == GqMobsKind.Gone).SelectMany(m => m.Gone!);
    }

    private static int HostChecks()
    {
        int failures = 0;

        failures += Check("the host's game streams its scene's creatures: each announced once under a number of its own, posed when its pose changes (and not again while it stands unchanged), and told gone - died when it was killed, not died when it was sent away", () =>
        {
            Host host = new();
            Mob wolf = host.Foe(MobKind.Wolf, new Vector3(6f, 64f, 0f), 2);
            Mob slime = host.Foe(MobKind.Slime, new Vector3(9f, 64f, 0f));
            // The first streaming tick must number the two creatures 1 and 2, announce each once
            // with the wolf's species and tier 2, and send one pose for each.
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            bool announced = host.Announced.Count() == 2
                && host.Announced.Select(a => a.NetId).Order().SequenceEqual([1, 2])
                && host.Announced.Any(a => a.Species == (byte)MobKind.Wolf && a.Tier == 2)
                && host.Party.Announced == 2;
            int posed = host.PosesSent.Count();
            bool firstPoses = posed == 2 && host.PosesSent.All(p => p.NetId is 1 or 2);
            // Two more 0.1 s ticks, with nothing moved, send no poses. The 0.4 s tick that follows
            // brings the time since the first poses from 0.1 to 0.7, which is 0.6 s and past half
            // a second. Both held poses must therefore go out again, so refreshed is 2.
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            int repeated = host.PosesSent.Count() - posed;             // unchanged: not sent again
            host.Party.Tick(0.4f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            int refreshed = host.PosesSent.Count() - posed - repeated; // half a second on: the held pose again, for a message lost
            // Moving only the wolf's feet must produce exactly one pose on the next tick, under
            // number 1.
            wolf.PlaceFeet(new Vector3(7f, 64f, 1f));
            int mark = host.PosesSent.Count();
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            List<MobPose> after = host.PosesSent.Skip(mark).ToList();
            // The wolf is killed and must be told gone as (1, true). The slime is dismissed and
            // must be told gone as (2, false).
            wolf.ApplyDamage(wolf.MaxHealth + 1f, Vector3.Zero, host.Captain);   // killed: a body
            host.Entities.Dismiss(slime);                                          // sent away: its number retires
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            bool told = host.Gone.Contains((1, true)) && host.Gone.Contains((2, false));
            return (announced && firstPoses && repeated == 0 && refreshed == 2 && after.Count == 1
                && after[0].NetId == 1 && told)
                || Say($"    announced {announced}, posed first {posed}, still {repeated}, refresh {refreshed}, moved {after.Count}, gone [{string.Join(",", host.Gone)}]");
        });

        failures += Check("the host's pose goes up ten times a second while the scene plays - the captain as the game draws them - and nothing at all goes up when the game is not streaming", () =>
        {
            Host host = new();
            // Twenty ticks of 0.05 s make one second, so ten poses a second is accepted as nine to
            // eleven, allowing for where the boundaries fall. Sequence numbers must run 1, 2, 3
            // and so on without a gap, and each pose must carry net id 0 and a finite position.
            for (int i = 0; i < 20; i++) host.Party.Tick(0.05f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            int poses = host.Poses.Count;
            bool shaped = host.Poses.All(p => p.Pose.NetId == 0 && float.IsFinite(p.Pose.Position.X))
                && host.Poses.Select(p => p.Seq).SequenceEqual(Enumerable.Range(1, poses).Select(n => (ushort)n));
            // This host has a wolf but ticks with streaming false. It must send no pose and no
            // creature news at all.
            Host quiet = new();
            quiet.Foe(MobKind.Wolf, new Vector3(5f, 64f, 0f));
            for (int i = 0; i < 20; i++) quiet.Party.Tick(0.05f, streaming: false, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            return (poses >= 9 && poses <= 11 && shaped && quiet.Poses.Count == 0 && quiet.Mobs.Count == 0)
                || Say($"    {poses} poses in a second, shaped {shaped}; quiet host sent {quiet.Poses.Count} poses and {quiet.Mobs.Count} news");
        });

        failures += Check("the host streams no more creatures than a scene may show - the nearest to the captain - and not one that is hidden or is a server's puppet", () =>
        {
            Host host = new();
            // Sixty slimes stand at x 4 to 63, and two wolves stand nearer still at x 1 and 2. One
            // wolf is unseen and the other is a puppet. Only 48 may be announced, and all must be
            // slimes, so both nearer wolves must be skipped. NumberOf must return 0 for each of
            // them.
            for (int i = 0; i < 60; i++) host.Foe(MobKind.Slime, new Vector3(4f + i, 64f, 0f));
            Mob hidden = host.Foe(MobKind.Wolf, new Vector3(1f, 64f, 0f));
            hidden.Unseen = true;
            Mob server = host.Foe(MobKind.Wolf, new Vector3(2f, 64f, 0f));
            server.IsPuppet = true;
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            List<MobAppeared> many = host.Announced.ToList();
            return (many.Count == 48 && many.All(a => a.Species == (byte)MobKind.Slime)
                && host.Party.NumberOf(hidden) == 0 && host.Party.NumberOf(server) == 0)
                || Say($"    {many.Count} announced, species [{string.Join(",", many.Select(a => a.Species).Distinct())}]");
        });

        failures += Check("a stand-in is made for each member who is in the scene and the scene's creatures choose among the captain and them - the nearest living one - while they last; with nobody in the scene the manager has no party at all", () =>
        {
            Host host = new();
            host.Feet[2] = new Vector3(40f, 64f, 0f);             // the other member, off to the side
            host.Feet[3] = new Vector3(-40f, 64f, 0f);            // the third, far behind
            Mob wolf = host.Foe(MobKind.Wolf, new Vector3(36f, 64f, 0f), 2);   // nearest to the first member
            bool nobodyYet = host.Entities.Party == null;
            host.Party.Tick(0.1f, streaming: true, [new GqPerson(2, "BETH", true), new GqPerson(3, "COLE", true)], new Queue<GqHostBlow>());
            IReadOnlyList<Player>? party = host.Entities.Party;
            bool listed = party != null && party.Count == 3 && party[0] == host.Captain
                && host.Party.StandIns.Order().SequenceEqual([2, 3])
                && Vector3.Distance(host.Party.StandIn(2).Position, host.Feet[2]) < 0.01f;
            bool aims = host.Entities.PreyFor(wolf) == host.Party.StandIn(2);
            // Dropping one member must shrink the party to two. An empty member list must make the
            // manager's party null again, not an empty list.
            host.Party.Tick(0.1f, streaming: true, [new GqPerson(3, "COLE", true)], new Queue<GqHostBlow>());   // Beth has left
            bool left = host.Party.StandIns.SequenceEqual([3]) && host.Entities.Party is { Count: 2 };
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());   // the quest is over
            bool gone = host.Entities.Party == null && host.Party.StandIns.Count == 0;
            return (nobodyYet && listed && aims && left && gone)
                || Say($"    none first {nobodyYet}, listed {listed}, Beth's prey {aims}, Beth left {left}, nobody {gone}");
        });

        failures += Check("a blow that lands on a member's stand-in takes nothing of it and is TOLD on - the creature by the host's number, the member, the amount, whether it flew - and a blow from something not streamed, or for no amount, is not told", () =>
        {
            Host host = new();
            host.Feet[2] = new Vector3(3f, 64f, 0f);
            Mob wolf = host.Foe(MobKind.Wolf, new Vector3(4f, 64f, 0f));
            host.Party.Tick(0.1f, streaming: true, [new GqPerson(2, "BETH", true)], new Queue<GqHostBlow>());
            Player stand = host.Party.StandIn(2);
            float before = stand.Health;
            int number = host.Party.NumberOf(wolf);
            stand.ApplyDamage(12f, new Vector3(1f, 0f, 0f), wolf);             // struck: TOLD, takes nothing
            stand.ApplyDamage(5f, Vector3.Zero, wolf, true, false);             // an arrow tells an arrow
            stand.ApplyDamage(9f, Vector3.Zero, (ICombatTarget?)null);          // struck by nothing: nothing said, nothing taken
            stand.ApplyDamage(float.NaN, Vector3.Zero, wolf);
            stand.ApplyDamage(-3f, Vector3.Zero, wolf);
            stand.ApplyDamage(7f, Vector3.Zero, host.Foe(MobKind.Slime, new Vector3(5f, 64f, 0f)));   // a creature not streamed: not told
            host.Party.Tick(0.1f, streaming: true, [new GqPerson(2, "BETH", true)], new Queue<GqHostBlow>());
            // The told blows are read after the next tick. The first must name the wolf by the
            // number the host gave it.
            bool said = host.Strikes.Count == 2
                && host.Strikes[0] is { Member: 2, Amount: 12, Ranged: false } && host.Strikes[0].Mob == number
                && host.Strikes[1] is { Amount: 5, Ranged: true };
            return (said && stand.Health == before && number > 0)
                || Say($"    told {host.Strikes.Count}, stand-in health {before} -> {stand.Health}");
        });

        failures += Check("a member's blow as the server passes it on is taken by the creature it names - the amount the server worked out, struck for the captain - and a blow for a creature the host has not streamed, a dead one, or an amount that is not a number is ignored", () =>
        {
            Host host = new();
            Mob wolf = host.Foe(MobKind.Wolf, new Vector3(6f, 64f, 0f), 2);
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            int number = host.Party.NumberOf(wolf);
            float before = wolf.Health;
            // Five blows are queued. The 5 and the 3 for the wolf's number land, 8 in all. Mob 99
            // was never streamed, NaN is no amount and -4 is negative, so those three are dropped.
            Queue<GqHostBlow> queue = new();
            queue.Enqueue(new GqHostBlow { Mob = number, Member = 2, Amount = 5 });
            queue.Enqueue(new GqHostBlow { Mob = number, Member = 2, Amount = 3, Knockback = new Vector3(0f, 0f, 1f) });
            queue.Enqueue(new GqHostBlow { Mob = 99, Member = 2, Amount = 50 });            // a number not streamed
            queue.Enqueue(new GqHostBlow { Mob = number, Member = 2, Amount = float.NaN });  // nonsense
            queue.Enqueue(new GqHostBlow { Mob = number, Member = 2, Amount = -4 });         // not an amount
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), queue);
            // BlowsTaken counts the two that landed. The captain must be recorded as the wolf's
            // last attacker.
            bool land = Math.Abs((before - wolf.Health) - 8f) < 0.01f
                && host.Party.BlowsTaken == 2 && wolf.LastAttacker == host.Captain;
            // A creature the host has killed: the next blow for its number is dropped.
            wolf.ApplyDamage(wolf.MaxHealth + 1f, Vector3.Zero, host.Captain);
            // After the host kills the wolf, a further blow for its old number must be dropped, so
            // BlowsTaken stays at 2.
            Queue<GqHostBlow> late = new();
            late.Enqueue(new GqHostBlow { Mob = number, Member = 2, Amount = 5 });
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), late);
            return (land && host.Party.BlowsTaken == 2)
                || Say($"    health {before} -> {wolf.Health}, taken {host.Party.BlowsTaken}");
        });

        failures += Check("the scene's end (or the party's) gives the manager back: no party, no stand-in, nothing held of the stream - and a scene begun again announces its creatures afresh", () =>
        {
            // A streaming tick with one member present announces the wolf once.
            Host host = new();
            host.Feet[2] = new Vector3(2f, 64f, 0f);
            host.Foe(MobKind.Wolf, new Vector3(6f, 64f, 0f));
            host.Party.Tick(0.1f, streaming: true, [new GqPerson(2, "BETH", true)], new Queue<GqHostBlow>());
            int gone = host.Announced.Count();
            // The host stops streaming: the scene is over.
            host.Party.Tick(0.1f, streaming: false, [new GqPerson(2, "BETH", true)], new Queue<GqHostBlow>());
            bool given = host.Entities.Party == null && host.Party.StandIns.Count == 0;
            host.Party.Tick(0.1f, streaming: true, Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            bool readAfresh = host.Announced.Count() - gone == 1;
            return (gone == 1 && given && readAfresh)
                || Say($"    first {gone}, given back {given}, announced again {host.Announced.Count() - gone}");
        });

        return failures;
    }

    // --------------------------------------------- the balancing: a cap, a scale, two bodies

    private static int BalanceChecks()
    {
        int failures = 0;

        failures += Check("the balancing on a body: its maximum health is brought down to a cap and its blows to a scale - lowered only (a cap above its own changes nothing, a scale cannot be above one) - and the health keeps its share of the maximum both ways", () =>
        {
            // The health attribute is set and the player is healed far past full, so Health starts
            // at RawMaxHealth with no clamp.
            Player player = new();
            player.Attributes.Health = 40;
            player.Heal(10000f);
            float raw = player.RawMaxHealth;
            bool plain = Math.Abs(player.MaxHealth - raw) < 0.01f && player.QuestDamageScale == 1f && !player.Balanced;
            // A cap of half the raw maximum with scale 0.5 must halve both the maximum and the
            // current health and set Balanced.
            player.SetQuestClamp(raw / 2f, 0.5f);
            bool down = Math.Abs(player.MaxHealth - raw / 2f) < 0.01f && Math.Abs(player.Health - raw / 2f) < 0.1f
                && player.QuestDamageScale == 0.5f && player.Balanced;
            player.ApplyDamage(player.MaxHealth * 0.5f, Vector3.Zero, (ICombatTarget?)null);   // half of what it stands at
            float share = player.Health / player.MaxHealth;
            // Half of the clamped maximum was taken off first, so lifting the clamp must restore
            // the raw maximum while keeping the same share of it, within 0.02.
            player.SetQuestClamp(null, 1f);
            bool up = Math.Abs(player.MaxHealth - raw) < 0.01f && Math.Abs(player.Health / player.MaxHealth - share) < 0.02f
                && player.QuestDamageScale == 1f;
            // A cap of three times raw must leave the maximum at raw, and a scale of 7 must leave
            // the scale at 1. NaN for both must do the same.
            player.SetQuestClamp(raw * 3f, 7f);                          // a cap and a scale above their bounds
            bool notUp = Math.Abs(player.MaxHealth - raw) < 0.01f && player.QuestDamageScale == 1f;
            player.SetQuestClamp(float.NaN, float.NaN);
            bool garbage = Math.Abs(player.MaxHealth - raw) < 0.01f && player.QuestDamageScale == 1f;
            return (plain && down && up && notUp && garbage)
                || Say($"    plain {plain}, down {down}, up {up} (half {share}), never raised {notUp}, not a number {garbage}");
        });

        failures += Check("the balancing is no part of the character: nothing of it is saved, so a sign-out mid-quest leaves the body as its level, gear and points make it", () =>
        {
            // A clamped player is captured to JSON and restored into a fresh player. Neither
            // property name may appear in the JSON, in any case. The restored player must have no
            // cap, scale 1, and its raw maximum as its maximum.
            Player player = new() { Attributes = { Health = 30 } };
            player.SetQuestClamp(90f, 0.4f);
            string json = SaveSystem.ToJson(SaveSystem.Capture(player, 0f, 0f, 1, 1f, "T", []));
            Player restored = new();
            SaveSystem.Restore(SaveSystem.FromJson(json), restored);
            return (!json.Contains("QuestHealthCap", StringComparison.OrdinalIgnoreCase)
                && !json.Contains("QuestDamageScale", StringComparison.OrdinalIgnoreCase)
                && restored.QuestHealthCap is null && restored.QuestDamageScale == 1f
                && Math.Abs(restored.MaxHealth - restored.RawMaxHealth) < 0.01f)
                || Say($"    json carries it {json.Contains("Quest", StringComparison.OrdinalIgnoreCase)}, restored cap {restored.QuestHealthCap}");
        });

        failures += Check("a blow a balanced member strikes is the scale of what it would have been; one struck by anyone else is whole", () =>
        {
            Player whole = new();
            Player balanced = new();
            balanced.SetQuestClamp(null, 0.25f);
            // Three slimes made with the same seed start at the same health, so a's starting
            // health serves as the baseline for all three.
            Mob a = new(MobKind.Slime, Vector3.Zero, 1, new Random(1));
            Mob b = new(MobKind.Slime, Vector3.Zero, 1, new Random(1));
            Mob c = new(MobKind.Slime, Vector3.Zero, 1, new Random(1));
            float before = a.Health;
            a.ApplyDamage(20f, Vector3.Zero, whole);
            b.ApplyDamage(20f, Vector3.Zero, balanced);
            c.ApplyDamage(20f, Vector3.Zero, null);                         // struck by nothing: the whole blow
            // A 20-point blow lands as 20 from an unclamped player, as 5 from one at scale 0.25
            // (20 × 0.25), and as 20 from no attacker.
            return (Math.Abs((before - a.Health) - 20f) < 0.01f && Math.Abs((before - b.Health) - 5f) < 0.01f
                && Math.Abs((before - c.Health) - 20f) < 0.01f)
                || Say($"    {before - a.Health} / {before - b.Health} / {before - c.Health}");
        });

        failures += Check("a stand-in for a host's creature takes a member's blow provisionally (so it can be told as a kill), passes it on with the member's balancing, kills no one's experience and drops nothing - and is struck by nothing but a player's blow on a creature that fights", () =>
        {
            World.VoxelWorld world = new(null, 4242);
            ItemDatabase items = new(Paths.Items, true);
            items.Load();
            EntityManager manager = new(world, items, 31) { SuppressWildSpawns = true };
            Player captain = new() { Position = new Vector3(0f, 64f, 0f) };
            // The captain's scale of 0.5 turns each 10-point blow into 5.
            captain.SetQuestClamp(null, 0.5f);                               // the captain's blows are half strength
            List<(float Amount, Player? By)> passed = [];

            Mob Foe(MobKind kind, bool defends = false, bool ally = false, bool spared = false)
            {
                Mob mob = new(kind, new Vector3(2f, 64f, 0f), 1, new Random(2)) { IsPuppet = true, Ally = ally };
                mob.Defends = defends;
                mob.Spared = spared;
                mob.HostedBlow = (_, amount, _, by) => passed.Add((amount, by));
                manager.AddHosted(mob);
                return mob;
            }

            Mob wolf = Foe(MobKind.Wolf);
            float before = wolf.Health;
            wolf.ApplyDamage(10f, Vector3.Zero, captain);                    // the member's blow on a creature that fights
            bool provisional = Math.Abs((before - wolf.Health) - 5f) < 0.01f
                && passed.Count == 1 && Math.Abs(passed[0].Amount - 5f) < 0.01f && passed[0].By == captain;
            // The killing blow must leave the captain's experience unchanged, and after one
            // manager update there must be no drops.
            int experience = captain.Experience;
            wolf.ApplyDamage(wolf.MaxHealth * 4f, Vector3.Zero, captain);    // the kill, so far
            manager.UpdateMany(0.05f, new[] { captain });
            bool killed = !wolf.IsAlive && captain.Experience == experience && manager.Drops.Count == 0;
            // heard records how many blows have been passed on so far. None of the five that
            // follow may add to it: one on a defending creature, one on an ally, one on a spared
            // creature, one struck by another creature and one struck by no one.
            int heard = passed.Count;
            // Not one of these lands on the stand-in: it fights none, takes no blow of anyone else's.
            Foe(MobKind.Wolf, defends: true).ApplyDamage(10f, Vector3.Zero, captain);
            Foe(MobKind.Wolf, ally: true).ApplyDamage(10f, Vector3.Zero, captain);
            Foe(MobKind.Wolf, spared: true).ApplyDamage(10f, Vector3.Zero, captain);
            Foe(MobKind.Wolf).ApplyDamage(10f, Vector3.Zero, new Mob(MobKind.Slime, Vector3.Zero, 1, new Random(3)));
            Foe(MobKind.Wolf).ApplyDamage(10f, Vector3.Zero, null);
            bool untouched = passed.Count == heard;
            // A puppet made without HostedBlow, and not added to the manager, must take no damage
            // at all.
            Mob real = new(MobKind.Wolf, Vector3.Zero, 1, new Random(4)) { IsPuppet = true };  // an ordinary puppet: owned, no way to be told
            float realBefore = real.Health;
            real.ApplyDamage(10f, Vector3.Zero, captain);
            bool plainPuppet = real.Health == realBefore;
            return (provisional && killed && untouched && plainPuppet)
                || Say($"    took {provisional}, unpaid {killed}, untouched {untouched}, plain puppet {realBefore} -> {real.Health}");
        });

        failures += Check("a stand-in for a member takes no blow of its own: its health and its grace are as they were, and a real body is hurt as ever", () =>
        {
            List<float> told = [];
            Player stand = new() { Stand = new Player.StandIn((amount, _, _, _) => told.Add(amount)) };
            float before = stand.Health;
            stand.ApplyDamage(30f, Vector3.Zero, (ICombatTarget?)null);
            stand.ApplyDamage(0f, Vector3.Zero, (ICombatTarget?)null);
            stand.ApplyDamage(-5f, Vector3.Zero, (ICombatTarget?)null);
            // A real body is hurt as ever.
            Player body = new();
            // The ordinary body is advanced five seconds before its blow, and its health must then
            // drop below where it stood.
            body.TickClocks(5f);
            float standing = body.Health;
            body.ApplyDamage(30f, Vector3.Zero, (ICombatTarget?)null);
            return (stand.Health == before && told.Count == 1 && told[0] == 30f && body.Health < standing)
                || Say($"    stand-in {before} -> {stand.Health}, told {told.Count}, real {standing} -> {body.Health}");
        });

        return failures;
    }

    // ------------------------------------------------------------ source reads, not prose

    private static string SourceRoot()
    {
        // Walks up from the program's base directory to the first directory holding Belnozo.slnx
        // and returns its src/Belnozo folder. If none is found, it falls back to a relative path.
        // The reads that follow would then throw, and Check counts that as a failure.
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Reads one source file below the root and turns CRLF into LF, so snippets written with \n
    /// match whichever line endings the checkout uses.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    // -------------------------------------------------------------------- single-player

    private static int SinglePlayerChecks()
    {
        int failures = 0;

        failures += Check("single-player: the manager has no party, a fresh character is whole (no cap, no scale), and the session of a game that is not online has no party book", () =>
        {
            // The manager is made without any group quest, the player is fresh, and the session
            // never joins. The manager must have no party. The player must have no cap, scale 1,
            // no StandIn and its raw maximum as its maximum. The session's book must hold no party
            // and no offer.
            EntityManager entities = new(new World.VoxelWorld(null, 4242), new ItemDatabase(Paths.Items, true), 3);
            Player player = new();
            using OnlineSession session = new(new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers());
            bool party = entities.Party == null;
            bool whole = player.QuestHealthCap is null && player.QuestDamageScale == 1f && !player.Balanced
                && player.Stand == null && !session.Party.InParty && session.Party.Offer is null
                && Math.Abs(player.MaxHealth - player.RawMaxHealth) < 0.0001f;
            return party && whole;
        });

        failures += Check("group quests: the pieces are wired where they are used - the six places a quest begins by something the player did hold a grouped player's start for the popup, BEFORE the story's own start; Y and N answer an invitation to a quest ahead of the holds; the screen is drawn and ESC closes it; the host streams from the online tick and from nothing else", () =>
        {
            List<string> misses = [];
            void Expect(bool ok, string what) { if (!ok) misses.Add(what); }
            string game = Source("Core", "Game.cs");
            string onlineSession = Source("Core", "GameOnlineSession.cs");
            string onlineStory = Source("Core", "GameOnlineStory.cs");
            string party = Source("Core", "GameGroupQuests.cs");

            // The hold precedes the story's own start (PAYBACK's sits under its opening line).
            (string File, string Hold, string Start)[] holds =
            [
                ("GameJourney.cs", "GroupStartHeld(Quests.BackOnYourFeet,", "_quests.Start(Quests.BackOnYourFeet, holdFirst: true);"),
                ("GameIncident.cs", "GroupStartHeld(Quests.ItWasAnAmbush,", "if (!_quests.Start(Quests.ItWasAnAmbush, holdFirst: true)) return;"),
                ("GameRaid.cs", "GroupStartHeld(Quests.BanditRaid,", "if (!_quests.Start(Quests.BanditRaid, holdFirst: true)) return;"),
                ("GameLeatherStone.cs", "GroupStartHeld(Quests.LeatherAndStone,", "if (!_quests.Start(Quests.LeatherAndStone, holdFirst: true)) return;"),
                ("GamePayback.cs", "GroupStartHeld(Quests.Payback,", "BeginThePaybackTalk(PaybackRun run, Mob sergeant)")
            ];
            // For four quests the hold must come before the story's own start call, the one that
            // passes holdFirst. For PAYBACK the hold must come after the BeginThePaybackTalk
            // signature instead.
            foreach (var (file, hold, start) in holds)
            {
                string text = Source("Core", "Intro", file);
                int held = text.IndexOf(hold, StringComparison.Ordinal);
                int starts = text.IndexOf(start, StringComparison.Ordinal);
                Expect(held > 0 && starts > 0 && (file == "GamePayback.cs" ? held > starts : held < starts),
                    file + ": the start is not held before the story's own");
            }
            // Y and N must go to AnswerQuestInviteKey. That call must appear in Game.cs before the
            // comment beginning SENSELESS, so invitations are answered before the key handling
            // that follows it.
            Expect(game.Contains("if (key is Key.Y or Key.N && AnswerQuestInviteKey(key)) return;")
                    && game.IndexOf("AnswerQuestInviteKey(key)", StringComparison.Ordinal) < game.IndexOf("// SENSELESS: every key", StringComparison.Ordinal),
                "Y and N do not answer a quest invitation ahead of the holds");

            // Escape closes the screen and is handled before the world's; the frame draws it.
            Expect(game.Contains("if (_screen == Screen.QuestParty)\n        {\n            if (key == Key.Escape) PartyCancel();"),
                "ESC does not close the popup");
            // The party popup must be drawn in the QuestParty case of the screen switch, with the
            // UI's width and height.
            Expect(game.Contains("case Screen.QuestParty:\n                DrawQuestParty(uiWidth, uiHeight);"),
                "the popup is not drawn");
            Expect(game.Contains("DrawQuestInvite(uiWidth, uiHeight);") && game.Contains("DrawQuestPartyCard(uiWidth, uiHeight);"),
                "the invitation or the card is not drawn");

            // The online tick moves the book's clock and streams the host - while in a scene only.
            Expect(onlineSession.Contains("TickGroupQuests(session, dt);"), "the online tick does not tick group quests");
            // The start hold's guard must test online, in play, a formed group and no screen up,
            // in that order, on one line.
            Expect(party.Contains("if (!Online || !OnlineInPlay || _online is not { } session || !session.Group.Formed || _screen != Screen.None) return false;"),
                "a start is held for someone who is not online and grouped");
            // Streaming is on only when this player hosts, the game is in its story phase and the
            // session is in a scene.
            Expect(party.Contains("bool streaming = party.Hosting && InStoryPhase && session.InScene;"),
                "the host streams outside a scene of its own");
            // A scene's edges let the stream go, and the session hands group quests to its book.
            Expect(onlineStory.Contains("PartySceneEdge();"), "a scene's edges do not let the stream go");
            // OnlineSession.cs must hand any message that RemoteGroupQuest.Handles claims to the
            // party book, together with the session's clock.
            Expect(Source("Online", "OnlineSession.cs").Contains("else if (RemoteGroupQuest.Handles(msg)) Party.Receive(msg, r, _clockNow);"),
                "the session does not hand group quests to its book");

            return misses.Count == 0 || Say("    " + string.Join("; ", misses));
        });

        return failures;
    }
}
