/*
 * Runs console self-checks of the online world boss. Each named check is a lambda passed to Check,
 * which catches any throw, prints pass or FAIL and returns 0 or 1, so Run returns the number of
 * failed checks. The groups cover the wire messages, the story scene, the server's rules, the boss
 * card, the session, the game's wiring and the island itself. Many checks build real fights,
 * sessions and arenas and step them frame by frame at Dt. Others read the game's and the server's
 * source through SourceRoot and require exact lines, or a set order of lines. The boss design is
 * loaded once and kept in _tempest for every fight helper.
 */
using Silk.NET.Maths;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.Core.WorldBoss;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// End-to-end checks that the world boss goes online: the model rules, the wire messages, and the
/// captain's game and an ally's decided by the server — one fight, every legal body taking part,
/// a party's arena and kit.
/// </summary>
public static class OnlineWorldBossSelfTest
{
    /// <summary>
    /// One frame at sixty frames a second. Loops count frames of it, so 60 frames are one second,
    /// 5400 are ninety seconds and 7200 are two minutes.
    /// </summary>
    private const float Dt = 1f / 60f;
    /// <summary>
    /// The boss design cached by Tempest for every fight built here. It stays null until the first
    /// load finds the design, so each call tries again while it is null.
    /// </summary>
    private static MobBlueprint? _tempest;

    /// <summary>
    /// The ally's rules. AllyOnTheDeck judges where the feet are, WaitingToBeStood limits the wait
    /// to be placed on the island, and NewTelling picks the one new telling per heard frame.
    /// AllyMayShow is given (ground loaded, tellings heard, seconds arriving). With ground and at
    /// least one telling it lifts the black at once. With either one missing it holds until some
    /// point between 19.9 and 20.1 seconds, then lifts anyway. The last check requires the game's
    /// source to call these rules.
    /// </summary>
    private static int AllyChecks() =>
        0
        + Check("ally: the server's standing the body on the island is told by where the feet are - over the deck (inside its width, near its height) is the island; the beach, a body in the sky above it or below it, and a number that is not a number are not", () =>
        {
            // The default arena: centred at 1000, -2000 with a deck of 300 and a boss of size 76,
            // as TheArena builds it.
            var arena = TheArena();
            // A spot part way across the deck, raised 0.05 so the feet are just above the floor
            // and not exactly on it. The near-height tolerance is then exercised.
            var onTheDeck = arena.OnDeck(-arena.Radius * 0.45f, 0f) + new Vector3(0f, 0.05f, 0f);
            // Both the inner spot and one at nine tenths of the radius must count, so the band
            // near the rim still belongs to the deck.
            if (!WorldBossOnline.AllyOnTheDeck(onTheDeck, arena)
                || !WorldBossOnline.AllyOnTheDeck(arena.OnDeck(arena.Radius * 0.9f, 0f), arena))
                return Say("    a body on the deck is not on it");
            // A point near the world origin, far from the arena's place at 1000, -2000, stands for
            // the beach the body landed on.
            if (WorldBossOnline.AllyOnTheDeck(new Vector3(0f, 95f, 0f), arena))
                return Say("    the beach is the island");
            // WorldScale.ToVoxels turns the 40 metres into voxels. The offset is only vertical, so
            // only the height test can refuse these two points.
            if (WorldBossOnline.AllyOnTheDeck(onTheDeck + new Vector3(0f, WorldScale.ToVoxels(40f), 0f), arena)
                || WorldBossOnline.AllyOnTheDeck(onTheDeck - new Vector3(0f, WorldScale.ToVoxels(40f), 0f), arena))
                return Say("    a body 40 m over or under the deck is on it");
            // Half a radius past the rim on X, with Y moved to the floor's height, so that only
            // the width is wrong.
            if (WorldBossOnline.AllyOnTheDeck(arena.Middle + new Vector3(arena.Radius * 1.5f, 0f, 0f)
                + new Vector3(0f, arena.Floor - arena.Middle.Y, 0f), arena))
                return Say("    a body past the deck's width is on it");
            // A NaN X and an infinite Y must both be refused. The result is true only when neither
            // of them counts as on the deck.
            return WorldBossOnline.AllyOnTheDeck(new Vector3(float.NaN, arena.Floor, arena.Middle.Z), arena)
                || WorldBossOnline.AllyOnTheDeck(new Vector3(arena.Middle.X, float.PositiveInfinity, arena.Middle.Z), arena)
                ? Say("    a body that is not a number is on the deck") : true;
        })

        + Check("ally: the wait to be stood on the island - Ready said, the game waits on while the body is not over the deck, begins the moment it is, and gives up past the time the server is allowed (a round trip and a good deal more)", () =>
        {
            var arena = TheArena();
            // A landing point off the arena, the kind of place an ally waits at before the server
            // moves the body.
            var landed = new Vector3(112f, 95f, 78f);
            var onTheDeck = arena.OnDeck(-arena.Radius * 0.45f, 0f) + new Vector3(0f, 0.05f, 0f);
            // WaitingToBeStood takes (feet, arena, seconds waited). At 0 s and at 9.9 s a body off
            // the deck still waits, and at 10.1 s it gives up. The limit therefore lies between
            // 9.9 and 10.1 seconds.
            if (WorldBossOnline.WaitingToBeStood(landed, arena, 0f) != WorldBossOnline.AllyWait.Wait)
                return Say("    it does not wait at the start");
            if (WorldBossOnline.WaitingToBeStood(landed, arena, 9.9f) != WorldBossOnline.AllyWait.Wait)
                return Say("    it gives up before its time");
            if (WorldBossOnline.WaitingToBeStood(landed, arena, 10.1f) != WorldBossOnline.AllyWait.GiveUp)
                return Say("    it waits for ever");
            // A body over the deck ends the wait as OnTheIsland, already half a second in.
            if (WorldBossOnline.WaitingToBeStood(onTheDeck, arena, 0.5f) != WorldBossOnline.AllyWait.OnTheIsland)
                return Say("    it does not begin when the body is on the island");
            // At 15 s, past the give-up time, a body on the deck still counts as on the island.
            // Being on the deck wins over the clock.
            return WorldBossOnline.WaitingToBeStood(onTheDeck, arena, 15f) == WorldBossOnline.AllyWait.OnTheIsland
                ? true : Say("    a body on the island at the last second was given up on");
        })

        + Check("ally: the black over an ally's arrival lifts when the ground round the arena is there AND the captain's first telling has come - one without the other waits - and past the time it lifts anyway (a fight is not held hostage by a slow ground)", () =>
            WorldBossOnline.AllyMayShow(true, 1, 0.5f) && WorldBossOnline.AllyMayShow(true, 40, 3f)
                ? (WorldBossOnline.AllyMayShow(true, 0, 5f) ? Say("    it lifts on no telling at all")
                    : WorldBossOnline.AllyMayShow(false, 5, 5f) ? Say("    it lifts on no ground")
                    : WorldBossOnline.AllyMayShow(false, 0, 19.9f) ? Say("    it lifts before its time")
                    : WorldBossOnline.AllyMayShow(false, 0, 20.1f) || Say("    it never lifts"))
                : Say("    the black does not lift with the ground and a telling"))

        + Check("ally: the telling an ally's game takes in is the newest NEW one that is this fight's and reads - none when nothing new came, none (but counted) for another fight's or one that is not a telling - and counted once", () =>
        {
            // A fight already on its island, with seed 3. toIsle is the captain's frame fed to
            // each Tick.
            var (fight, toIsle) = OnTheIsle(3);
            // Two seconds of the fight, so the telling carries a running island and not a freshly
            // skipped one.
            for (var i = 0; i < 120; i++) fight.Tick(Dt, SkyFrame.None, toIsle);
            // A telling with no events, trimmed to a room of 1000 bytes.
            var bytes = fight.Tell(System.Array.Empty<FightEvent>(), 1000);
            var heard = new BossFrame { Ticket = 7, Data = bytes };
            var counted = 0;
            // NewTelling takes (frames heard, ref counted, latest frame, this fight's ticket). A
            // frame is new only when the heard count is past counted. With nothing heard it must
            // return null and leave counted at 0.
            if (WorldBossOnline.NewTelling(0, ref counted, null, 7) is not null || counted != 0)
                return Say("    a telling out of nothing");
            // Heard count 1 against counted 0: the frame is new, matches ticket 7 and reads, so
            // its state comes back and counted becomes 1.
            var state = WorldBossOnline.NewTelling(1, ref counted, heard, 7);
            if (state is null || state.Stage != FightStage.Isle || counted != 1)
                return Say("    the telling that came was not taken");
            // Same heard count again: nothing new, so nothing is returned even though the frame
            // itself is good.
            if (WorldBossOnline.NewTelling(1, ref counted, heard, 7) is not null)
                return Say("    one telling taken twice");
            // Heard count 2 with ticket 8 against 7: refused, but counted still advances to 2. An
            // unreadable or foreign frame is therefore not looked at again.
            if (WorldBossOnline.NewTelling(2, ref counted, heard, 8) is not null || counted != 2)
                return Say("    another fight's telling was taken (or not counted)");
            // Five bytes are not a telling. ReadState refuses them, and the heard count 3 is still
            // recorded.
            if (WorldBossOnline.NewTelling(3, ref counted,
                        new BossFrame { Ticket = 7, Data = new byte[] { 1, 2, 3, 4, 5 } }, 7) is not null || counted != 3)
                return Say("    garbage was taken as a telling (or not counted)");
            // A frame with null Data is refused without a throw and still counted.
            if (WorldBossOnline.NewTelling(4, ref counted, new BossFrame { Ticket = 7, Data = null }, 7) is not null || counted != 4)
                return Say("    a telling with no bytes was taken");
            // After the bad frames, the good frame under heard count 5 is taken again, because
            // only the count decides what is new.
            return WorldBossOnline.NewTelling(5, ref counted, heard, 7) is not null && counted == 5 ? true : Say("    a good telling after the bad ones was not taken");
        })

        + Check("ally wiring: an ally's game decides by those rules - the wait, the black and the telling go through WorldBossOnline, and the conditions they replace are not written out again beside them", () =>
        {
            // Source reads the file under src/Belnozo with line ends normalised to \n, so the
            // exact texts below match on any checkout.
            var game = Source("Core", "GameOnlineWorldBossGroup.cs");
            // The exact call text, argument names included, must appear. Renaming a variable at
            // the call site fails this check just as dropping the call does.
            if (!game.Contains("WorldBossOnline.WaitingToBeStood(_player.Position, arena, run.AllyFor)"))
                return Say("    the wait is not the rule's");
            if (!game.Contains("WorldBossOnline.AllyMayShow(loaded, run.TellsHeard, run.Arriving)"))
                return Say("    the black is not the rule's");
            if (!game.Contains("WorldBossOnline.NewTelling(session.BossFramesHeard, ref run.TellsHeard, session.BossFrameLatest, run.Ticket)"))
                return Say("    the telling is not the rule's");
            // The lower-level calls must be absent from the game file, so that no hand-written
            // copy of a rule sits beside the call to it.
            return !game.Contains("WorldBossOnline.AllyOnTheDeck(_player.Position, arena)")
                && !game.Contains("run.Arriving > WorldBossOnline.AllyGroundSeconds")
                && !game.Contains("WorldBossFight.ReadState(") ? true : Say("    a rule is written out again in the game");
        })

        + Check("link: a telling's room is the link's own single packet less the message's header - never more than the wire's cap, never below nothing - and the wire's cap and its header fit the game's link (1020 bytes: its NetManager discovers no larger MTU; the first real captain's game was lost to a telling of 1100 that the cap of the day let through)", () =>
        {
            // BossFrameRoomFor(mtu) is the packet size less seven header bytes, capped at the
            // wire's 1000 and floored at 0. Worked examples: 1020 − 7 = 1013 and 1432 − 7 = 1425,
            // both capped to 1000. A null size also gives the cap.
            if (OnlineSession.BossFrameRoomFor(1020) != 1000
                || OnlineSession.BossFrameRoomFor(1432) != 1000
                || OnlineSession.BossFrameRoomFor(null) != 1000)
                return Say("    a link that carries the whole cap is given less");
            // 508 − 7 = 501, below the cap, so the link's own size decides.
            if (OnlineSession.BossFrameRoomFor(508) != 501)
                return Say($"    a small link: {OnlineSession.BossFrameRoomFor(508)}");
            // 3 − 7 and −9 − 7 are negative and come back as 0, not as a negative room.
            return OnlineSession.BossFrameRoomFor(0) == 0 && OnlineSession.BossFrameRoomFor(3) == 0
                && OnlineSession.BossFrameRoomFor(-9) == 0 || Say("    a link of no room has some");
        })

        + Check("link: the session's telling is never the thing that throws in the game's frame - one that fits the room is sent whole (the id, the ticket, the length, the bytes), one a byte over is not sent and is counted, and the session says it is over the link's size before the link does", () =>
        {
            // A sign-in to the loopback address. The checks only need a session object;
            // JoinForChecks marks it joined.
            var ticket = new OnlineSignIn("127.0.0.1", 1, "t", "T");
            using var session = new OnlineSession(ticket, new RemotePlayers());
            var sent = new List<byte[]>();
            // Every message the session sends is collected here, so its bytes can be checked.
            session.SentForChecks = b => sent.Add(b);
            session.JoinForChecks();
            // The room is read after joining, from the session's own link.
            var room = session.BossFrameRoom;
            // Exactly the room fits. One byte over, and 4000 bytes, must both be refused without a
            // throw and counted as too big.
            session.SendBossFrame(9, new byte[room]);
            session.SendBossFrame(9, new byte[room + 1]);
            session.SendBossFrame(9, new byte[4000]);
            // One message only, of room + 7 bytes: the seven header bytes BossFrameRoomFor
            // subtracts. Its first byte is the BossFrame id.
            if (sent.Count != 1 || sent[0].Length != room + 7 || sent[0][0] != (byte)Msg.BossFrame)
                return Say($"    {sent.Count} sent, the first {sent.FirstOrDefault()?.Length} bytes (room {room})");
            return session.BossFramesSent == 1 && session.BossFramesTooBig == 2
                ? true : Say($"    {session.BossFramesSent} sent, {session.BossFramesTooBig} too big");
        })

        + Check("link wiring: the captain's telling is trimmed to what the LINK carries and the session's own send checks the link's size again - both ask the peer, never a constant", () =>
        {
            // Split(...).Length − 1 counts the occurrences of the text. Two are needed: one for
            // the room and one for the send's guard.
            var session = Source("Online", "OnlineSession.Boss.cs");
            var game = Source("Core", "GameOnlineWorldBossGroup.cs");
            if (session.Split("GetMaxSinglePacketSize(LiteNetLib.DeliveryMethod.ReliableSequenced)").Length - 1 < 2)
                return Say("    the session does not ask the link (the room and the send's guard)");
            // The send compares the written message, header included, with the peer's packet size,
            // and counts and drops it rather than passing an oversized packet to the link.
            if (!session.Contains("if (_writer.Length > _peer.GetMaxSinglePacketSize(LiteNetLib.DeliveryMethod.ReliableSequenced)) { BossFramesTooBig++; return; }"))
                return Say("    the send does not refuse what the link would throw on");
            // The data alone is also checked against BossFrameRoom before anything is written.
            if (!session.Contains("if (data.Length > BossFrameRoom) { BossFramesTooBig++; return; }"))
                return Say("    a telling is judged by the wire's cap alone");
            // The captain trims to the session's room and never to the BossMsg.MaxFrame constant.
            return game.Contains("Tell(run.Gathered, session.BossFrameRoom)")
                && !game.Contains("Tell(run.Gathered, BossMsg.MaxFrame)") ? true : Say("    the captain's game trims to a constant");
        })

        + Check("stage: the server reads the island's stage out of a telling (with the stair) and nothing else - Isle, the island lost (the captain fell) and the victory each as told; a stage that is no stage, or a head that is cut, is refused", () =>
        {
            // Seed 35 on the island. The ninety frames below (1.5 s) clear events each frame, so
            // the tellings carry state only.
            var (fight, toIsle) = OnTheIsle(35);
            for (var i = 0; i < 90; i++) { fight.Tick(Dt, SkyFrame.None, toIsle); fight.ClearEvents(); }
            var pillars = new List<(int X, int Z, int Size, int Height)>();
            // PeekPillars reads the stage and the pillar list without a full ReadState. Told
            // writes and reads back the fight as a wire would.
            if (!WorldBossFight.PeekPillars(Told(fight), pillars, out var stage) || stage != FightStage.Isle)
                return Say($"    the island read as {stage}");
            // LoseIsle and RestartIsle move the stage to IsleLost and back. The peeked stage must
            // follow each change.
            fight.LoseIsle();
            if (!WorldBossFight.PeekPillars(Told(fight), pillars, out stage) || stage != FightStage.IsleLost)
                return Say($"    the captain's fall read as {stage}");
            fight.RestartIsle();
            if (!WorldBossFight.PeekPillars(Told(fight), pillars, out stage) || stage != FightStage.Isle)
                return Say($"    the island begun again read as {stage}");
            // A stage that is no stage is refused.
            var bytes = Told(fight).RawData.ToArray();
            // Byte 0 is the version that ReadState checks (the mirror checks change it to refuse a
            // telling), so it is left alone. This check treats index 1 as the stage and writes a
            // value that must not read as one.
            bytes[1] = 99;
            if (WorldBossFight.PeekPillars(new NetDataReader(bytes), pillars, out _))
                return Say("    a stage that is no stage was read");
            // No whole head, no stage.
            return !WorldBossFight.PeekPillars(new NetDataReader(bytes.AsSpan(0, 4).ToArray()), pillars, out _)
                ? true : Say("    a cut head was read");
        })

        + Check("join rules: the server asks to the island only a member of the captain's group who is alive, arrived, in the shared world, in no party or phase, in no dungeon copy and in no fight - and starts no fight for a player in a dungeon copy or a party (the game's own WhyNot is the second door: a game that is underground, in a scene or busy says Declined)", () =>
        {
            // The server's sources sit in the Belnozo.Server folder beside src/Belnozo. Both files
            // get the same \n normalisation as Source.
            var ally = File.ReadAllText(Path.Combine(SourceRoot(), "..",
                    "Belnozo.Server", "ServerWorldBoss.Group.cs")).Replace("\r\n", "\n");
            var group = File.ReadAllText(Path.Combine(SourceRoot(), "..",
                    "Belnozo.Server", "ServerWorldBoss.cs")).Replace("\r\n", "\n");
            // Each condition must appear word for word in the Group file that decides who is
            // asked. A missing one means an ally could be asked without it.
            foreach (var rule in new[]
            {
                "m.State == SessionState.Playing", "m.InWorld", "m.GroupPhase == 0", "m.Party is null", "m.Arrived",
                "m.Player.IsAlive", "!m.IntroPending", "m.Instance is null && m.Joining is null", "!Holds(m)",
                "SameGroup(captain.NetId, m.NetId)",
            })
                if (!ally.Contains(rule, StringComparison.Ordinal))
                    return Say($"    an ally may be asked without '{rule}'");
            // Starting a fight for a player in a dungeon copy, or joining one, must return 409.
            if (!group.Contains("if (target.Instance is not null || target.Joining is not null) return new HostResult(409,"))
                return Say("    a fight is started for a player in a dungeon copy");
            // The same 409 for a player in a party or in a group phase other than 0.
            if (!group.Contains("if (target.Party is not null || target.GroupPhase != 0) return new HostResult(409,"))
                return Say("    a fight is started for a player in a party");
            // The ally count is compared with WorldBossOnline.MostAllies, so a group is never
            // asked past that size.
            return ally.Contains("fight.Allies.Count >= WorldBossOnline.MostAllies")
                ? true : Say("    the group asked is not held to a group's size");
        })

        + Check("ally pilot: the harness's hands are inert without BW_WORLDBOSS_PILOT - the devices are the game's own, the pilot's frame returns at once, and the pilot presses keys and buttons only (it moves nothing and strikes nothing by calling the fight's or the server's rules)", () =>
        {
            // The keyboard and mouse are wrapped only when WorldBossPilot is set; otherwise the
            // game keeps its own devices.
            var game = Source("Core", "Game.cs");
            if (!game.Contains("if (WorldBossPilot is not null) (_keyboard, _mouse) = WrapForTheWorldBossPilot(_keyboard, _mouse);"))
                return Say("    the devices are wrapped whatever the environment says");
            var pilot = Source("Core", "GameWorldBossPilot.cs");
            // Both the wrapper and the pilot's frame must return at once when WorldBossPilot is
            // null.
            if (!pilot.Contains("if (WorldBossPilot is null) return (keyboard, mouse);")
                || !pilot.Contains("if (WorldBossPilot is null || _pilotKeys is not { } keys || _pilotMouse is not { } mouse) return;"))
                return Say("    the pilot runs without being asked for");
            // The pilot is switched on only through the BW_WORLDBOSS_PILOT environment variable.
            if (!pilot.Contains("Environment.GetEnvironmentVariable(\"BW_WORLDBOSS_PILOT\")"))
                return Say("    the pilot is not asked for by BW_WORLDBOSS_PILOT");
            // Rule calls the pilot must never make. It may act only through the wrapped keys and
            // buttons, as a player would.
            foreach (var forbidden in new[]
            {
                "StrikeOrb(", "DamageBoss(", "TeleportTo(", "SkipToIsle(",
                "SendBossReport(", "SendBossAllyReady(", "SendBossFrame(",
            })
                if (pilot.Contains(forbidden, StringComparison.Ordinal))
                    return Say($"    the pilot calls {forbidden}");
            // The invitation is accepted by the same PartyCommand the invitation card sends.
            return pilot.Contains("session.PartyCommand(GqCommandKind.Accept)")
                ? true : Say("    the pilot does not answer the invitation with the card's own press");
        });

    /// <summary>
    /// Sums the failures of every group. 0 means all checks passed. The group checks include the
    /// arena, mirror, party and ally checks.
    /// </summary>
    public static int Run() => 0
        + WireChecks()
        + SceneChecks()
        + RuleChecks()
        + CardChecks()
        + SessionChecks()
        + WiringChecks()
        + GroupChecks();

    /// <summary>
    /// Prints the line and returns false. `return Say(...)` fails a check with a reason, and `ok ||
    /// Say(...)` passes true through and prints only on failure.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one check and turns it into a count: 0 for pass, 1 for fail.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            // A throw anywhere in the lambda, such as a missing source file or a null design,
            // becomes a FAIL with the exception's type and message. It does not stop the other
            // checks.
            ok = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            ok = false;
        }

        // The verdict is printed after any lines the check printed while failing.
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>One message written and read back the way the network hands it over: id first.</summary>
    private static (byte Id, NetDataReader Reader) Wire(Action<NetDataWriter> write)
    {
        // The writer gets the id byte first, as every message does.
        var writer = new NetDataWriter();
        write(writer);
        // CopyData gives a buffer of exactly the written length, so the reader sees no trailing
        // bytes.
        var reader = new NetDataReader(writer.CopyData());
        // The id is read off first, so the reader comes back positioned at the message body, where
        // each Read starts.
        return (reader.GetByte(), reader);
    }

    /// <summary>
    /// Walks up from the build folder to the folder holding Belnozo.slnx; if none is found,
    /// falls back to the current directory.
    /// </summary>
    private static string SourceRoot()
    {
        // Starts in the build output folder and climbs parent folders until one holds
        // Belnozo.slnx.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // With no such folder the path becomes relative to the current directory. Any missing file
        // then throws in Source, and Check reports that check as a FAIL.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Reads a source file under src/Belnozo from path parts and replaces \r\n with \n. Patterns
    /// written with \n then match whatever line ends the checkout uses.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(System.IO.Path.Combine(SourceRoot(), System.IO.Path.Combine(path)))
            .Replace("\r\n", "\n");

    // --- the wire ----------------------------------------------------------------------------------

    private static int WireChecks() => 0
        + Check("boss wire: the messages sit in the boss's ids (130-132 of 130-139), distinct, none an id another package owns - and only the server's two are for a client to read", () =>
        {
            // The three boss messages: the server's begin and answer, and the client's report.
            var ids = new[] { Msg.BossBegin, Msg.BossReport, Msg.BossAnswer };
            if (ids.Distinct().Count() != ids.Length) return Say("    two share an id");
            // Every id must fall in the boss's block, 130 to 139 inclusive.
            if (ids.Any(m => (byte)m is < 130 or > 139)) return Say("    one is outside 130-139");
            // Each of the other packages' dispatchers must decline every boss id, or a message
            // could be handled twice.
            if (ids.Any(m => RemoteMobs.Handles(m) || RemotePois.Handles(m) || CombatMsg.Handles(m)
                || RemoteGroup.Handles(m) || ItemMsg.Handles(m) || RemoteEdits.Handles(m)
                || StoryMsg.ForClient(m) || GmMsg.Handles(m) || TownMsg.Handles(m)
                || WxMsg.Handles(m) || RemoteGroupQuest.Handles(m)))
                return Say("    another package's dispatcher claims one");
            // ForClient must pick exactly BossBegin and BossAnswer in that order and refuse
            // BossReport, which only goes client to server. Handles must claim all three.
            return ids.Where(BossMsg.ForClient).SequenceEqual(new[] { Msg.BossBegin, Msg.BossAnswer })
                && !BossMsg.ForClient(Msg.BossReport)
                && ids.All(BossMsg.Handles)
                ? true : Say("    ForClient or Handles disagrees");
        })

        + Check("boss wire: a ticket, a report and an answer each read back exactly what was written", () =>
        {
            // 4,000,000,000 is above int.MaxValue (2,147,483,647). The ticket comes back whole
            // only if it travels as an unsigned 32-bit value.
            var (id, r) = Wire(new BossBegin { Ticket = 4_000_000_000, Design = "hollow_tempest", From = new Vector3(1.5f, 2.5f, -3.5f) }.Write);
            if (id != (byte)Msg.BossBegin || BossBegin.Read(r) is not { Ticket: 4_000_000_000, Design: "hollow_tempest" } b
                || b.From != new Vector3(1.5f, 2.5f, -3.5f))
                return Say("    BossBegin");
            // Every report kind round-trips, including any added later, because the loop walks the
            // enum itself.
            foreach (var kind in Enum.GetValues<BossReportKind>())
            {
                (id, r) = Wire(new BossReport { Ticket = 9, Kind = kind }.Write);
                if (id != (byte)Msg.BossReport || BossReport.Read(r) is not { Ticket: 9 } rep || rep.Kind != kind)
                    return Say($"    BossReport {kind}");
            }
            (id, r) = Wire(new BossAnswer { Ticket = 9, About = BossReportKind.Won,
                                            Verdict = BossVerdict.Paid, Lines = new() { "+2400 XP", "+2000 COINS" } }.Write);
            // The answer's ticket, subject, verdict and both text lines must come back in order.
            if (id != (byte)Msg.BossAnswer || BossAnswer.Read(r) is not { Ticket: 9, About: BossReportKind.Won,
                                                                          Verdict: BossVerdict.Paid } ans
                || ans.Lines is not { Count: 2 } l || l[0] != "+2400 XP" || l[1] != "+2000 COINS")
                return Say("    BossAnswer");
            return true;
        })

        + Check("boss wire: what a hostile peer could make the other side hold is bounded - a boss id over its length reads as empty, an answer of 255 lines reads 8, a line over its length reads empty", () =>
        {
            // A 200-letter design name reads back empty, not cut short. An over-long string is
            // dropped whole.
            if (BossBegin.Read(Wire(new BossBegin { Ticket = 1, Design = new string('d', 200),
                                                    From = Vector3.Zero }.Write).Reader).Design.Length != 0)
                return Say("    a 200 letter boss id was read whole");
            // 255 lines of 300 letters: the count and each end up their caps.
            var w = new NetDataWriter();
            // The answer is built by hand, so the count can claim 255 lines. The layout is id,
            // ticket, kind, verdict, line count, then the lines; the second line is 300 letters.
            w.Put((byte)Msg.BossAnswer); w.Put((uint)7); w.Put((byte)BossReportKind.IsleReached);
            w.Put((byte)BossVerdict.Accepted); w.Put((byte)255);
            for (var i = 0; i < 255; i++) w.Put(i == 1 ? new string('x', 300) : "+1 COIN");
            var r = new NetDataReader(w.CopyData());
            // The id byte is skipped, as Wire does, so BossAnswer.Read starts at the ticket.
            r.GetByte();
            var got = BossAnswer.Read(r);
            // Only 8 lines are kept out of 255. The over-long second line becomes empty, and the
            // first keeps its text.
            return got.Lines.Count == 8 && got.Lines[1].Length == 0 && got.Lines[0] == "+1 COIN"
                ? true : Say($"    {got.Lines.Count} lines, the long one {got.Lines[1].Length} letters");
        });

    // --- the scene the fight takes ------------------------------------------------------------------

    private static int SceneChecks() => 0
        + Check("boss scene: 'worldboss' is in the table as a TICKET's scene - no quest, not any quest's - at the gunship's speed, for at most the fight's longest", () =>
        {
            // The scene table's worldboss entry: opened by a ticket and tied to no quest.
            var scene = StoryScenes.Find("worldboss");
            // 60 m/s for the gunship and at most 2700 s (45 minutes). It is the table's only
            // ticket scene.
            return scene is { ByTicket: true, AnyQuest: false, Quests.Length: 0 }
                && scene.SpeedMetres == 60f
                && scene.MaxSeconds == 2700f
                && StoryScenes.All.Count(s => s.ByTicket) == 1
                ? true : Say($"    {scene}");
        })

        + Check("boss scene: no quest allows it - not with none on, not with each quest on, not just after each is over - the ticket is the only door", () =>
        {
            var scene = StoryScenes.Find("worldboss")!;
            // A ledger with no quest started must not allow the scene.
            if (new StoryLedger(0).SceneAllowed(scene, 0)) return Say("    allowed with no quest at all");
            // Every main and side quest is tried twice: running, and just finished.
            foreach (var quest in Quests.All.Concat(Quests.Side))
            {
                // MinScale = 0 is set on each ledger before the quest starts.
                var on = new StoryLedger(0) { MinScale = 0 };
                on.Keeper.Start(quest);
                if (on.SceneAllowed(scene, 1)) return Say($"    allowed under '{quest.Id}'");
                var over = new StoryLedger(0) { MinScale = 0 };
                over.Keeper.Start(quest);
                // Every objective is completed and the quest finished at time 5, then the scene is
                // asked for at time 6, just after.
                for (var i = 0; i < quest.Objectives.Count; i++) over.Keeper.Complete(quest.Objectives[i].Id);
                over.Finish(quest.Id, 5, out _);
                if (over.SceneAllowed(scene, 6)) return Say($"    allowed just after '{quest.Id}'");
            }
            return true;
        })

        + Check("boss facts: a fight on is the scene 'worldboss' - above everything the story could be doing, even underground - and a game with no fight on names it never", () =>
        {
            // WorldBoss alone names the worldboss scene.
            if (new StoryFacts { WorldBoss = true }.Scene() != "worldboss") return Say("    the fight is not 'worldboss'");
            // Every other fact set at once, underground included. The fight must still win.
            var while_busy = new StoryFacts
            {
                WorldBoss = true, Away = true, RaidHolds = true, Cutscene = true, ChestUnlooted = true,
                Vigil = true, Aftermath = true, Payback = Belnozo.Core.Intro.PaybackStage.Camp, Pack = PackStage.Fight,
            };
            if (while_busy.Scene() != "worldboss")
                return Say($"    a busy story won over the fight: '{while_busy.Scene()}'");
            // Facts without the fight must behave as before: Away hides the raid, RaidHolds alone
            // is "raid", and no facts give no scene.
            if (new StoryFacts { Away = true, RaidHolds = true }.Scene() is not null
                || new StoryFacts { RaidHolds = true }.Scene() != "raid"
                || new StoryFacts().Scene() is not null)
                return Say("    the old facts changed");
            return true;
        })

        + Check("boss tracker: the fight is a phase begun and left like any scene - Enter when it begins, nothing while it goes on, Leave only once the beat after it has run out", () =>
        {
            // Update takes (scene or null, seconds, a flag). The first frame with a scene gives
            // Enter and records it.
            var tracker = new StoryPhaseTracker();
            if (tracker.Update("worldboss", 0.016f, false) != StoryPhaseTracker.Edge.Enter || tracker.Scene != "worldboss")
                return Say("    not an Enter");
            // Five more seconds in the same scene give no edge.
            if (tracker.Update("worldboss", 5f, false) != StoryPhaseTracker.Edge.None) return Say("    a fight going on made an edge");
            // Three seconds after the scene goes null there is still no edge. The trailing beat
            // lasts more than 3 s.
            if (tracker.Update(null, 3f, false) != StoryPhaseTracker.Edge.None) return Say("    the fight over left at once");
            // Four more seconds, seven in all, give Leave. The beat ends after 3 s and by 7 s.
            return tracker.Update(null, 4f, false) == StoryPhaseTracker.Edge.Leave ? true : Say("    the fight over never left");
        });

    // --- the rules, as the server keeps them ----------------------------------------------------------

    private static int RuleChecks() => 0
        + Check("boss rules: a win is judged by the clocks alone - no island is OutOfOrder, too soon from the scene's beginning or from the island is TooFast, the least of both is Paid", () =>
        {
            // JudgeWin takes (seconds since the scene began, seconds since the island, or null).
            // The least times are 50 and 20 here.
            var scene = 50d;
            var isle = 20d;
            // No island clock is OutOfOrder. 49.99 s of scene, or 19.99 s of island, is TooFast.
            // Exactly 50 and 20 is Paid, so each limit is inclusive.
            return WorldBossOnline.JudgeWin(9999, null) == BossVerdict.OutOfOrder
                && WorldBossOnline.JudgeWin(scene - 0.01, 9999) == BossVerdict.TooFast
                && WorldBossOnline.JudgeWin(9999, isle - 0.01) == BossVerdict.TooFast
                && WorldBossOnline.JudgeWin(scene, isle) == BossVerdict.Paid
                && WorldBossOnline.JudgeWin(9999, 9999) == BossVerdict.Paid
                && scene > 0 && isle > 0
                && scene > isle
                ? true : Say("    a verdict is wrong");
        })

        + Check("boss rules: the reach the fight may take a body to is the arena's distance, the leash and the slack - and grows with each", () =>
        {
            // A leash of 480 m. The reach is computed for arena distances of 1000 and 3000 m, and
            // for a leash of 900 m.
            var card = new WorldBossCard { LeashMetres = 480 };
            var near = WorldBossOnline.ReachRadiusMetres(1000, card);
            var far = WorldBossOnline.ReachRadiusMetres(3000, card);
            var loose = WorldBossOnline.ReachRadiusMetres(1000, new WorldBossCard { LeashMetres = 900 });
            // 1000 + 480 leaves 300 m of slack in 1780. 3000 − 1000 = 2000 and 900 − 480 = 420
            // show the reach grows one for one with distance and with leash.
            return near == 1780f && far - near == 2000
                && loose - near == 420
                ? true : Say($"    {near} {far} {loose}");
        })

        + Check("boss rules: the pay is the card's - the levels' worth of the NEXT level, the coins, the things - bounded, and a card that says nonsense pays nothing it should not", () =>
        {
            // One level and 2000 coins, the card's defaults, paid at level 7.
            var card = new WorldBossCard { RewardLevels = 1, RewardCoins = 2000 };
            var at7 = WorldBossOnline.PayFor(card, 7);
            // One level pays exactly ExperienceForLevel of the given level, with the coins and no
            // things.
            if (at7.Experience != Player.ExperienceForLevel(7) || at7.Coins != 2000 || at7.Items.Count != 0)
                return Say($"    one level at 7: {at7.Experience} / {at7.Coins}");
            var two = WorldBossOnline.PayFor(new WorldBossCard { RewardLevels = 2.5f }, 7);
            // Fractional levels scale that amount and round to the nearest whole point.
            if (two.Experience != (int)MathF.Round(Player.ExperienceForLevel(7) * 2.5f)) return Say($"    two and a half levels: {two.Experience}");
            // The same card pays more at level 30 than at level 3.
            if (WorldBossOnline.PayFor(card, 30).Experience <= WorldBossOnline.PayFor(card, 3).Experience)
                return Say("    a higher level paid no more");
            // An infinite level count, int.MaxValue coins and 40 things of int.MaxValue each. The
            // first thing has a blank id.
            var greedy = WorldBossOnline.PayFor(new WorldBossCard
            {
                RewardLevels = float.PositiveInfinity,
                RewardCoins = int.MaxValue,
                RewardItems = Enumerable.Range(0, 40).Select(i => new QuestRewardItem
                {
                    ItemId = i == 0 ? "" : $"x{i}", Count = int.MaxValue,
                }).ToList(),
            }, 5);
            // Infinite levels pay 0, coins are capped at 100,000 and counts at 999. Nine or ten
            // things are accepted, whether the blank one is dropped inside the capped list or the
            // list is cut after it.
            if (greedy.Experience != 0 || greedy.Coins != 100000
                || greedy.Items.Count is not (9 or 10)
                || greedy.Items.Any(i => i.Count > 999 || string.IsNullOrWhiteSpace(i.ItemId)))
                return Say($"    nonsense: {greedy.Experience} / {greedy.Coins} / {greedy.Items.Count} things");
            // Zero levels and negative coins pay nothing.
            var negative = WorldBossOnline.PayFor(new WorldBossCard { RewardLevels = 0, RewardCoins = -5 }, 5);
            var low = WorldBossOnline.PayFor(card, -4);
            // Level −4 is paid as level 1, so the level is raised to at least 1 before the lookup.
            return negative is { Experience: 0, Coins: 0 } && low.Experience == Player.ExperienceForLevel(1)
                ? true : Say($"    zero {negative!.Experience}/{negative.Coins}, below one {low.Experience}");
        })

        + Check("boss rules: a game takes a ticket up unless it is in the fight, not ready, dead, in a scene, busy, underground or has no such boss - and says which, in that order", () =>
        {
            // Free: in none of the seven, knows it.
            if (Pel(false, true, true, false, false, false, true) is not null)
                return Say("    a free game could not take it up");
            // Seven cases, each with exactly one flag against the free default. They follow
            // WhyNot's order: in the fight, not ready, dead, in a scene, busy, underground, no
            // such boss.
            var reasons = new[]
            {
                Pel(true, true, true, false, false, false, true), Pel(false, false, true, false, false, false, true),
                Pel(false, true, false, false, false, false, true), Pel(false, true, true, true, false, false, true),
                Pel(false, true, true, false, true, false, true), Pel(false, true, true, false, false, true, true),
                Pel(false, true, true, false, false, false, false),
            };
            // Each single flag must give a distinct, non-empty reason. The next lines require that
            // with several flags the reason of the first one in order wins.
            if (reasons.Any(string.IsNullOrEmpty) || reasons.Distinct().Count() != reasons.Length)
                return Say($"    a reason is missing or twice: [{string.Join(" | ", reasons)}]");
            // Several at once give the first of them.
            return Pel(true, false, false, true, true, true, false) == reasons[0]
                && Pel(alive: false, scene: true, knows: false) == reasons[2]
                ? true : Say("    the order of reasons changed");
            // A local helper whose defaults describe a free game, so each call names only the
            // flags that differ from it.
            static string? Pel(bool inFight = false, bool ready = true, bool alive = true, bool scene = false,
                               bool busy = false, bool under = false, bool knows = true) =>
                WorldBossOnline.WhyNot(inFight, ready, alive, scene, busy, under, knows);
        })

        + Check("boss rules: the fight owes the server the island reached at the island's stage (its loss, the win - a fight skipped past it reached it) and the win at the win - each once, in that order, nothing in the air", () =>
        {
            // ReportsDue takes (stage, island already reported, win already reported). The sky
            // stages and the grab owe nothing.
            foreach (var stage in new[] { FightStage.Sky, FightStage.SkyLost, FightStage.Grab })
                if (WorldBossOnline.ReportsDue(stage, false, false).Count != 0)
                    return Say($"    {stage} owes a report");
            // The island owes IsleReached, and so does its loss, since the island was reached
            // before the captain fell.
            if (!WorldBossOnline.ReportsDue(FightStage.Isle, false, false)
                    .SequenceEqual(new[] { BossReportKind.IsleReached }))
                return Say("    the island owes no island");
            if (!WorldBossOnline.ReportsDue(FightStage.IsleLost, false, false)
                    .SequenceEqual(new[] { BossReportKind.IsleReached }))
                return Say("    the island's loss owes no island");
            // Once reported, the island is not owed again.
            if (WorldBossOnline.ReportsDue(FightStage.Isle, true, false).Count != 0)
                return Say("    the island owed twice");
            // A victory with no island report owes both, IsleReached first and then Won.
            if (!WorldBossOnline.ReportsDue(FightStage.Victory, false, false)
                    .SequenceEqual(new[] { BossReportKind.IsleReached, BossReportKind.Won }))
                return Say("    the win skipped past the island owes both, island first");
            // With the island reported, the victory owes only Won.
            if (!WorldBossOnline.ReportsDue(FightStage.Victory, true, false)
                    .SequenceEqual(new[] { BossReportKind.Won }))
                return Say("    the win owes the win");
            // With both reported, nothing is due.
            return WorldBossOnline.ReportsDue(FightStage.Victory, true, true).Count == 0
                ? true : Say("    the win owed twice");
        });

    // --- the sign on the card -------------------------------------------------------------------------

    private static int CardChecks() => 0
        + Check("boss card: a card saved before the pay existed reads as the defaults - one level, two thousand coins, no things - and the pay survives a save and a read; a copy owns its things", () =>
        {
            // Enums are written as names by the string converter, as a saved card would have them.
            var enums = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
            };
            // JSON holding only Health and SizeMetres stands for a card saved before the pay
            // fields; the pay must come from the defaults.
            var old = System.Text.Json.JsonSerializer.Deserialize<WorldBossCard>(
                "{\"Health\":9000,\"SizeMetres\":50}", enums)!;
            if (old.Health != 9000 || old.RewardLevels != 1 || old.RewardCoins != 2000 || old.RewardItems.Count != 0)
                return Say($"    an old card read {old.RewardLevels} / {old.RewardCoins} / {old.RewardItems.Count}");
            var mine = new WorldBossCard { RewardLevels = 3, RewardCoins = 12,
                                           RewardItems = new() { new QuestRewardItem { ItemId = "iron_sword", Count = 2 } } };
            // The card is written and read back with the same options.
            var back = System.Text.Json.JsonSerializer.Deserialize<WorldBossCard>(
                System.Text.Json.JsonSerializer.Serialize(mine, enums), enums)!;
            if (back.RewardLevels != 3 || back.RewardCoins != 12 || back.RewardItems is not { Count: 1 } things
                || things[0] is not { ItemId: "iron_sword", Count: 2 })
                return Say("    the pay did not survive a save");
            // Clone must deep-copy the list and its items. Changing a count and adding an item on
            // the copy must leave the card's one item at 2.
            var copy = mine.Clone();
            copy.RewardItems[0].Count = 9;
            copy.RewardItems.Add(new QuestRewardItem { ItemId = "x", Count = 1 });
            return mine.RewardItems is [{ Count: 2 }] ? true : Say("    a copy shares its things with the card");
        });

    // --- the session's side of it ---------------------------------------------------------------------

    private static int SessionChecks() => 0
        + Check("boss session: the server's word waits for the game - a ticket, a verdict - and a game that never reads them does not grow without end", () =>
        {
            // A joined session that is fed bytes through Receive, just as the network would
            // deliver them.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers());
            session.JoinForChecks();
            Receive(session, new BossBegin { Ticket = 5, Design = "hollow_tempest", From = new Vector3(1, 2, 3) }.Write);
            Receive(session, new BossAnswer { Ticket = 5, About = BossReportKind.Won, Verdict = BossVerdict.Paid,
                                              Lines = new() { "+5 XP" } }.Write);
            // The begin waits in BossBegins until the game reads it.
            if (session.BossBegins.Count != 1 || session.BossBegins.Peek() is not { Ticket: 5, Design: "hollow_tempest" })
                return Say("    the ticket did not wait");
            // The answer waits in BossAnswers with its lines, and BossAnswersHeard counts it.
            if (session.BossAnswers.Count != 1 || session.BossAnswers.Peek() is not { Verdict: BossVerdict.Paid, Lines: { Count: 1 } lines }
                || lines[0] != "+5 XP" || session.BossAnswersHeard != 1)
                return Say("    the verdict did not wait");
            // Five hundred more of each, none of them read by the game.
            for (var i = 0; i < 500; i++)
            {
                Receive(session, new BossBegin { Ticket = (uint)i, Design = "x" }.Write);
                Receive(session, new BossAnswer { Ticket = (uint)i, Verdict = BossVerdict.Accepted, Lines = new() }.Write);
            }
            // Each queue is held to 16 entries however many arrive.
            return session.BossBegins.Count == 16 && session.BossAnswers.Count == 16
                ? true : Say($"    {session.BossBegins.Count} tickets, {session.BossAnswers.Count} verdicts kept");
        })

        + Check("boss session: a report goes up as the one message with the ticket and the kind - never an amount - and nothing is sent by a session that is not joined", () =>
        {
            var ticket = new OnlineSignIn("127.0.0.1", 1, "t", "T");
            using var session = new OnlineSession(ticket, new RemotePlayers());
            var sent = new List<byte[]>();
            session.SentForChecks = b => sent.Add(b);
            // Before JoinForChecks a report sends nothing and the sent counter stays 0.
            session.SendBossReport(3, BossReportKind.Won);            // not joined: nothing
            if (sent.Count != 0 || session.BossReportsSent != 0) return Say("    a session not joined sent a report");
            session.JoinForChecks();
            session.SendBossReport(3, BossReportKind.IsleReached);
            session.SendBossReport(3, BossReportKind.Won);
            var last = new NetDataReader(sent.Last());
            // Two messages, both BossReport. Each is 6 bytes: the id, the 4-byte ticket and the
            // kind, and never an amount. The last must read back as ticket 3, Won.
            if (sent.Count != 2 || sent.Any(b => b[0] != (byte)Msg.BossReport)
                || last.GetByte() != (byte)Msg.BossReport
                || BossReport.Read(last) is not { Ticket: 3, Kind: BossReportKind.Won }
                || sent[1].Length != 6 || session.BossReportsSent != 2)
                return Say($"    {sent.Count} reports, the last {sent.LastOrDefault()?.Length} bytes");
            return true;
        })

        + Check("boss session: the fight is a scene like the story's - begun, it takes the session out of the shared world's way (the other players, the creatures and a teleport are let go) and ends with a SceneLeave", () =>
        {
            var players = new RemotePlayers();
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), players);
            var sent = new List<byte[]>();
            session.JoinForChecks();
            // The hook is set after joining, so only the scene's own messages are collected.
            session.SentForChecks = b => sent.Add(b);
            // Another player appears with NetId 7. The scene must later let this player go.
            Receive(session, new PlayerAppeared { NetId = 7, Name = "BRAM", Level = 3,
                                                  Look = System.Array.Empty<byte>(), Gear = System.Array.Empty<byte>() }.Write);
            if (players.Get(7) is null) return Say("    the other player was not made");
            // BeginScene with send: true must send SceneBegin, enter the scene and drop the other
            // players.
            session.BeginScene(1, "worldboss",
                               new Vector3(10, 5, 10), send: true);
            if (!session.InScene || session.SceneName != "worldboss" || players.Get(7) is not null)
                return Say("    the fight's scene did not take the session out of the world");
            // A server move during the scene must not leave a teleport for the game to take.
            session.ServerMoved(new Vector3(500, 20, 500), 1f);
            if (session.TakeTeleport() is not null) return Say("    a teleport was applied in the fight");
            session.EndScene(2, new Vector3(10, 5, 10), 0f);
            // Exactly SceneBegin then SceneLeave were sent, and the session is out of the scene.
            return sent.Count == 2 && sent[0][0] == (byte)Msg.SceneBegin && sent[1][0] == (byte)Msg.SceneLeave
                && !session.InScene
                ? true : Say($"    [{string.Join(",", sent.Select(b => b[0]))}]");
        });

    /// <summary>
    /// Unlike Wire, the id byte is left in the buffer, because ReceiveForChecks reads and
    /// dispatches on it itself.
    /// </summary>
    private static void Receive(OnlineSession session, Action<NetDataWriter> write)
    {
        var writer = new NetDataWriter();
        write(writer);
        session.ReceiveForChecks(new NetDataReader(writer.CopyData()));
    }

    // --- the wiring through the captain's own tick ------------------------------------------------------

    private static int WiringChecks() => 0
        + Check("boss wiring: the story's tick hears the server first, takes a ticket up BEFORE the scene is worked out (so the fight is the scene on the same frame) and the answer that admits the scene is the one for the fight's own", () =>
        {
            // IndexOf with Ordinal gives −1 for a missing text, and each −1 fails the order test
            // below.
            var game = Source("Core", "GameOnlineStory.cs");
            int hear = game.IndexOf("while (session.StoryAnswers.TryDequeue(out var answer)) HearStoryAnswer(session, answer);", StringComparison.Ordinal);
            int boss = game.IndexOf("TickOnlineWorldBoss(session, dt);", StringComparison.Ordinal);
            int tick = game.IndexOf("switch (Story.Tick(", StringComparison.Ordinal);
            // The answers must be drained first, then the boss tick taking a ticket up, then
            // Story.Tick. The fight is then a scene on that same frame.
            if (hear < 0 || boss < hear || tick < boss)
                return Say($"    the order is wrong: answers {hear}, boss {boss}, tick {tick}");
            // Only the captain's run (Ally false) counts as the fight in the facts, and Away is
            // the dungeon's inside.
            if (!game.Contains("WorldBoss = _worldBoss is { Ally: false },")
                || !game.Contains("Away = _dungeons.Inside is not null,"))
                return Say("    the facts do not name the fight");
            // The \n in the pattern relies on Source's normalised line ends. The admitting answer
            // must be the one for WorldBossOnline.SceneId.
            if (!game.Contains("case StoryVerdict.SceneEntered when answer.Name == WorldBossOnline.SceneId:\n                WorldBossAdmitted();"))
                return Say("    the admitting answer is not the fight's own");
            // When the server ends the scene, the game must end the fight.
            return game.Contains("EndTheFightByTheServer();")
                ? true : Say("    a scene the server ends does not end the fight");
        })

        // A ticket's scene is no quest's: asking the server for the fight's scene must not be held
        // back whatever the captain's quests are doing, while the scenes of quests still wait.
        + Check("boss scene: the world boss's scene is asked of the server whatever the captain's quests are doing - a ticket's scene is no quest's, so the story client's rule that holds back a scene whose quest has not begun (the sergeant's cutscene) never holds it - and the scenes of quests still wait", () =>
        {
            // A fresh QuestKeeper: no quest on and nothing done.
            var brand = new QuestKeeper();                 // a fresh captain: no quest on, nothing done
            var scene = StoryScenes.Find("worldboss");
            if (scene is null || !scene.ByTicket) return Say("    the world boss's scene is not a ticket's");
            // The ticket's scene must never wait for a quest. Otherwise a new captain would play
            // the fight and never be admitted.
            if (StoryClient.SceneWaitsForItsQuest(brand, "worldboss"))
                return Say("    a captain with no quest on would play the fight and never be admitted to it");
            // The first scene tied to a quest. If the table has none, this half of the check
            // passes without testing anything.
            var quest = StoryScenes.All.FirstOrDefault(s => !s.AnyQuest && !s.ByTicket);
            return quest is null || StoryClient.SceneWaitsForItsQuest(brand, quest.Id)
                ? true : Say($"    a quest's scene ('{quest.Id}') no longer waits for its quest");
        })

        + Check("boss wiring: online the captain does not leave the ground until the server has taken the scene - the begin returns before LaunchTheFight, the tick and the camera wait for it, and a single-player fight is launched at once", () =>
        {
            // The ticket is recorded, then the online branch logs and returns, and only after that
            // does LaunchTheFight appear. Offline the run falls through to the launch.
            var game = Source("Core", "GameWorldBossFight.cs");
            int ticket = game.IndexOf("Ticket = ticket?.Ticket ?? 0,", StringComparison.Ordinal);
            int sent = game.IndexOf("if (run.Online)\n        {\n            Console.WriteLine($\"World boss: {design.Name}'s fight under ticket", StringComparison.Ordinal);
            int launch = game.IndexOf("        LaunchTheFight(run);\n    }", StringComparison.Ordinal);
            if (ticket < 0 || sent < ticket || launch < sent)
                return Say($"    ticket {ticket}, online {sent}, launch {launch}");
            // Online, the tick returns until the run is launched.
            if (!game.Contains("if (run.Online && !run.Launched) return;"))
                return Say("    the tick does not wait");
            // The same guard must appear at least twice, the second time in the camera's code.
            if (game.Split("if (run.Online && !run.Launched) return;").Length - 1 < 2)
                return Say("    the camera does not wait");
            // The arena is found from where the sky SAID the captain stood, not from the captain's
            // copy of where he was.
            if (!game.Contains("ticket?.From ?? _player.Position"))
                return Say("    the arena is not found from the place the server held the body");
            // The launch must be its own method taking the run.
            return game.Contains("private void LaunchTheFight(WorldBossRun run)")
                ? true : Say("    no LaunchTheFight");
        })

        + Check("boss wiring: everything online in the fight is under run.Online - the reports, the end told, the unlock put back - so a single-player fight is not touched by any of it", () =>
        {
            var game = Source("Core", "GameWorldBossFight.cs");
            // Each online action sits under run.Online. The end report is also skipped when the
            // server ended the fight, and the unlock is restored only if it was off before.
            var guarded = game.Contains("if (run.Online) ReportTheFight(run);")
                && game.Contains("if (run.Online && !serverEnded) ReportTheEnd(run);")
                && game.Contains("if (run.Online && !run.UnlockedWas && _player.UnlockedAll) _player.ToggleUnlockAll();");
            // The two report names together must appear exactly twice in the file.
            var calls = game.Split("ReportTheFight(").Length - 1
                + game.Split("ReportTheEnd(").Length - 1;
            return guarded && calls == 2 ? true : Say($"    guarded {guarded}, {calls} calls");
        })

        + Check("boss wiring: Escape held in the air (a test bench's skip) is the Gamemaker's alone online, and unchanged offline", () =>
            Source("Core", "GameWorldBossClimb.cs").Contains("&& (!run.Online || OnlineGamemaker);")
                ? true : Say("    the skip is not the Gamemaker's"))

        + Check("boss wiring: the server's win paid is shown under the boss's name (the caption keeps), the paid lines go to the chat, and the answer for another ticket changes nothing", () =>
        {
            // Only the answer for the current run's ticket is shown. Each paid line goes to the
            // chat, and the caption is held for a long time.
            var game = Source("Core", "GameOnlineWorldBoss.cs");
            return game.Contains("if (_worldBoss is { } run && run.Ticket == answer.Ticket)")
                && game.Contains("foreach (string line in answer.Lines) _chat.Notice(line);")
                && game.Contains("run.CaptionFor = 1000f;")
                ? true : Say("    the pay is not shown");
        })

        + Check("boss wiring: a ticket the game cannot take up is given back (Declined), and one given up before the captain left the ground says Left - the two are not the same word", () =>
            Source("Core", "GameOnlineWorldBoss.cs").Contains("session.SendBossReport(begin.Ticket, BossReportKind.Declined);")
                && Source("Core", "GameOnlineWorldBoss.cs").Contains("session.SendBossReport(run.Ticket, BossReportKind.Left);")
                && Source("Core", "GameOnlineWorldBoss.cs").Contains("if (run.Waited > WorldBossAdmitSeconds) AbandonTheFight(session, run, \"THE SERVER WOULD NOT START THE FIGHT\");")
                ? true : Say("    the words are mixed"))

        + Check("boss wiring: the fight's own parts (the gunship, the arena, the kit) are the scene's local objects - the server hears of none (no upstream message but the three of the fight carries any of them)", () =>
            new[] { typeof(BossReport) }.SelectMany(t => t.GetFields()).Select(f => f.FieldType).ToList()
                .All(t => t == typeof(uint) || t == typeof(BossReportKind))
            && typeof(BossBegin).GetFields().All(f => f.FieldType != typeof(MobBlueprint))
                ? true : Say("    a boss report carries more than a ticket and a kind"));

    // --- the island ------------------------------------------------------------------------------------

    private static int GroupChecks() => 0 + ArenaChecks() + MirrorChecks() + PartyChecks() + AllyChecks();

    /// <summary>The arena the fight and the server raise: a fixed spot, the deck its own size,
    /// facing one way.</summary>
    private static WorldBossArena TheArena(float x = 1000f, float z = -2000f, int deck = 300, float boss = 76f)
    {
        // Builds the arena from the boss's size, the place (x, 0, z), the deck size and a facing
        // along +Z. Equal arguments give an equal arena and seed.
        return WorldBossArena.For(boss, new Vector3(x, 0, z),
                                  deck, new Vector3(0, 0, 1));
    }

    /// <summary>A body run on an arena the way the fight runs one - the same <see cref="Player.Update"/>,
    /// given the world its placement asks for.</summary>
    private static Player Standing(ArenaWorld world, Vector3 at)
    {
        // The body is placed directly, then updated for sixty frames (one second) with no movement
        // or input, so it falls and settles on whatever the world holds below.
        var player = new Player();
        player.TeleportTo(at);
        for (var i = 0; i < 60; i++) player.Update(world, Dt, Vector3.Zero, jump: false, sprintHeld: false, dodge: false, null);
        return player;
    }

    private static int ArenaChecks() => 0
        + Check("arena: the shared arena is the same in every process and from every end - its blocks from the stable seed are the same twice, a different arena has a different seed, and the single-player arena (no seed) is untouched", () =>
        {
            // Two arenas built from the same arguments, and one moved a single unit on X.
            var a = TheArena();
            var b = TheArena();
            var otherPlace = TheArena(x: 1001);
            // The seed must be equal for equal places and differ for a place one unit away.
            if (a.StableSeed != b.StableSeed || a.StableSeed == otherPlace.StableSeed)
                return Say("    the seed is not a function of the place");
            // Blocks from the same seed must give a non-empty list that is equal element by
            // element in order.
            var first = a.Blocks(a.StableSeed).ToList();
            var second = b.Blocks(b.StableSeed).ToList();
            if (first.Count == 0 || !first.SequenceEqual(second))
                return Say($"    two makes of one arena differ ({first.Count} / {second.Count})");
            // A different seed is a different set of blocks.
            var swapped = a.Blocks(a.StableSeed + 1).ToList();
            // Blocks within 10 of the middle on X and Z. The seed must change the list, and that
            // spot must be solid.
            var here = first.Where(t => Math.Abs(t.X - (int)a.Middle.X) < 10 && Math.Abs(t.Z - (int)a.Middle.Z) < 10).ToHashSet();
            return first.SequenceEqual(swapped) || here.Count == 0
                ? Say("    the seed moved nothing") : true;
        })

        + Check("arena: ArenaWorld answers every block of the arena exactly (a thousand sampled, and every one of a thousand cells off it is air), is loaded everywhere, and holds a lens as deep as the arena says", () =>
        {
            var arena = TheArena();
            // The world holding one arena, answered block by block for the body.
            var world = new ArenaWorld(arena);
            var blocks = arena.Blocks(arena.StableSeed).ToList();
            // ToDictionary throws on a repeated position, so this line also requires that each
            // position occurs once in the arena.
            var solid = blocks.ToDictionary(t => (t.X, t.Y, t.Z), t => t.Type);
            // The world must hold exactly as many blocks as the arena lists.
            if (world.Count != blocks.Count) return Say($"    {world.Count} blocks against {blocks.Count}");
            // A fixed seed keeps the sampled cells the same on every run.
            var rng = new Random(5);
            for (var i = 0; i < 1000; i++)
            {
                // A thousand random arena blocks must read back with their exact type.
                var (x, y, z, block) = blocks[rng.Next(blocks.Count)];
                if (world.GetBlock(x, y, z) != block)
                    return Say($"    ({x},{y},{z}) is {world.GetBlock(x, y, z)}, not {block}");
            }
            // Up to 4000 tries to find 1000 cells that are not arena blocks. Each must read as
            // air.
            for (int i = 0, sampled = 0; i < 4000 && sampled < 1000; i++)
            {
                var x = (int)arena.Middle.X + rng.Next(-200, 200);
                // The box tried is ±200 around the middle on X and Z, from 120 below the deck top
                // to 40 above it.
                var y = arena.DeckTop + rng.Next(-120, 40);
                var z = (int)arena.Middle.Z + rng.Next(-200, 200);
                if (solid.ContainsKey((x, y, z))) continue;
                sampled++;
                if (world.GetBlock(x, y, z) != BlockType.Air) return Say($"    ({x},{y},{z}) is not air");
            }
            // The lowest block. The deck top's height over it must be more than 10 and no more
            // than the arena's LensDepth.
            var floor = blocks.Min(t => t.Y);
            // Far points must report loaded, so the body is never held up waiting for chunks that
            // never come.
            return world.IsLoaded(0, 0, 0) && world.IsLoaded(999_999, -500, -999_999)
                && arena.DeckTop - floor <= arena.LensDepth && arena.DeckTop - floor > 10
                    ? true : Say($"    loaded or lens wrong ({arena.DeckTop - floor} deep, the arena says {arena.LensDepth})");
        })

        + Check("arena: a body runs on ArenaWorld by the very Player.Update - dropped on the deck's near half it settles standing on the deck's top, and is not off the platform", () =>
        {
            var arena = TheArena();
            var world = new ArenaWorld(arena);
            // Dropped six units over the player start, then settled for a second.
            var player = Standing(world, arena.PlayerStart + new Vector3(0, 6, 0));
            // On the ground, within 0.15 of the floor's height, and not counted as off the
            // platform.
            return player.OnGround && Math.Abs(player.Position.Y - arena.Floor) < 0.15f
                && !world.OffThePlatform(player.Position)
                    ? true : Say($"    {player.Position} on ground {player.OnGround}, floor {arena.Floor}");
        })

        + Check("arena: walking off the rim is a fall to the void - the body leaves the deck, and is OFF THE PLATFORM (dead at once, the fight's rule) before it has dropped two metres", () =>
        {
            var arena = TheArena();
            var world = new ArenaWorld(arena);
            var player = Standing(world, arena.PlayerStart);
            // The walk direction is the opposite of the arena's Toward.
            var away = -arena.Toward;
            var off = false;
            var dropped = 0f;
            // Up to 1200 frames, twenty seconds, of sprinting. The loop stops the first frame the
            // world calls the body off the platform.
            for (var i = 0; i < 1200 && !off; i++)
            {
                // The last argument is the facing angle taken from the walk direction by Atan2(z,
                // x).
                player.Update(world, Dt, away, jump: false, sprintHeld: true, dodge: false, MathF.Atan2(away.Z, away.X));
                off = world.OffThePlatform(player.Position);
                // How far the body has fallen below the floor at that frame.
                dropped = arena.Floor - player.Position.Y;
            }
            // Off the platform before falling ToVoxels(4), still in the air, and beyond 0.8 of the
            // radius along the walk. The rim was reached, not some hole near the middle.
            return off && dropped < WorldScale.ToVoxels(4) && !player.OnGround
                && Vector3.Dot(player.Position - arena.Middle, away) > arena.Radius * 0.8f
                    ? true : Say($"    off {off}, fell {dropped / 2f:F1} m, on ground {player.OnGround}");
        })

        + Check("arena: the stair is solid when the server is told it - a body dropped over a pillar four blocks high stands on its top, and on the deck again when the stair is taken down; a pillar of no size or no height is not made", () =>
        {
            var arena = TheArena();
            var world = new ArenaWorld(arena);
            // A spot on the deck for the pillar. Its cell coordinates are cut to whole numbers.
            var onDeck = arena.OnDeck(-arena.Radius * 0.3f, 0f);
            var x = (int)onDeck.X;
            var z = (int)onDeck.Z;
            // A pillar given as (x, z, size, height): 3 wide and 4 high.
            world.SetPillars(new[] { (x, z, 3, 4) });
            // Dropped at x + 1.5, z + 1.5, inside a 3-wide footprint, from 9 over the floor. It
            // must settle at floor + 4, on the pillar's top.
            var up = Standing(world, new Vector3(x + 1.5f, arena.Floor + 9, z + 1.5f));
            if (!up.OnGround || Math.Abs(up.Position.Y - (arena.Floor + 4)) > 0.15f)
                return Say($"    on the pillar: {up.Position.Y - arena.Floor} over the deck");
            // With the stair cleared, the same drop must land on the deck again.
            world.SetPillars(Array.Empty<(int, int, int, int)>());
            var back = Standing(world, new Vector3(x + 1.5f, arena.Floor + 9, z + 1.5f));
            if (Math.Abs(back.Position.Y - arena.Floor) > 0.15f) return Say("    the stair taken down left the pillar");
            // Size 0, height 0 and size 99 are each refused, so no pillar is kept and the cell
            // above the deck top stays air.
            world.SetPillars(new[] { (x, z, 0, 4), (x, z, 3, 0), (x, z, 99, 4) });
            return world.PillarCount == 0 && world.GetBlock(x, arena.DeckTop + 1, z) == BlockType.Air
                ? true : Say("    a pillar of no size or no height was made");
        })

        + Check("arena: the stair is bounded - at most sixteen pillars, none taller than the box holds - whatever the captain's game says", () =>
        {
            var arena = TheArena();
            var world = new ArenaWorld(arena);
            var x = (int)arena.Middle.X;
            var z = (int)arena.Middle.Z;
            // Fifty pillars four apart, far more than the cap.
            world.SetPillars(Enumerable.Range(0, 50).Select(i => (x + i * 4, z, 3, 5)));
            // Sixteen are kept.
            if (world.PillarCount != 16) return Say($"    {world.PillarCount} pillars kept");
            // A height of 9999 is cut. The column must be stone 40 over the deck top and air at
            // 41, so the box's top is DeckTop + 40.
            world.SetPillars(new[] { (x, z, 3, 9999) });
            return world.GetBlock(x, arena.DeckTop + 40, z) == BlockType.Stone
                && world.GetBlock(x, arena.DeckTop + 40 + 1, z) == BlockType.Air
                    ? true : Say("    a pillar taller than the box was made");
        });

    /// <summary>The world boss's design as the codex holds it.</summary>
    private static MobBlueprint? Tempest()
    {
        if (_tempest is not null) return _tempest;
        // A new temporary folder each load, named with eight hex digits of a new Guid, so runs do
        // not share one.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                         "belnozo_onlinewb_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The database is given the temporary folder, and Load fills it before the design is
            // looked up by id.
            var mobs = new MobDatabase(dir);
            mobs.Load();
            _tempest = mobs.Find("hollow_tempest");
        }
        finally
        {
            // The folder is removed whether or not the load threw. A failed delete is ignored, so
            // a cleanup failure cannot hide the load's result.
            try { Directory.Delete(dir, true); } catch { }
        }

        return _tempest;
    }

    /// <summary>A fight taken to its island on the shared arena, the captain standing over the
    /// arena's start.</summary>
    private static (WorldBossFight Fight, IsleFrame ToIsle) OnTheIsle(int seed = 17)
    {
        // The deck is sized for the design's world-boss size, so the fight and the arena agree.
        var arena = TheArena(deck: 300, boss: Tempest()!.WorldBoss!.SizeMetres);
        var fight = new WorldBossFight(Tempest()!, null, arena, seed);
        // SkipToIsle moves the fight straight to its island stage.
        fight.SkipToIsle();
        // The captain's frame is four units over the player start, in the air and alive, and it is
        // fed to every Tick.
        return (fight, new IsleFrame(arena.PlayerStart + new Vector3(0f, 4f, 0f),
                                     OnGround: false, Alive: true));
    }

    /// <summary>The telling as it comes down a wire: read straight back.</summary>
    private static NetDataReader Told(WorldBossFight fight, IReadOnlyList<FightEvent>? events = null)
    {
        var w = new NetDataWriter();
        // With no events given, an empty list is written.
        fight.WriteState(w, events ?? System.Array.Empty<FightEvent>());
        return new NetDataReader(w.CopyData());
    }

    private static int MirrorChecks() => 0
        + Check("mirror: a fight on its island is told and read back whole - the stage, the move, the wave, the bar, the stair, the orb, the rings, marks, cracks, stone and beams, the heads and the weak points - at every tenth of a second of two minutes of the fight, and a telling stays inside what the wire carries", () =>
        {
            var (fight, toIsle) = OnTheIsle();
            // The mirror uses seed 1, unlike the fight. Whatever it matches must therefore have
            // come through the tellings and not from the same random numbers.
            var mirror = new WorldBossFight(Tempest()!, null, fight.Arena, seed: 1);
            // BecomeMirror makes this fight follow ApplyState and MirrorTick instead of running
            // its own fight.
            mirror.BecomeMirror();
            var biggest = 0;
            var tellings = 0;
            var trimmed = 0;
            var told = 0f;
            // Two simulated minutes of the fight on the captain's side, a telling every tenth of a
            // second carrying what the section of the clock produced, the mirror read straight off
            // the bytes between two of those.
            for (var frame = 0; frame < 7200; frame++)
            {
                fight.Tick(Dt, SkyFrame.None, toIsle);
                // After 45 seconds a waiting orb is struck, and an open stun is hit for 40. The
                // fight then moves through its phases during the two minutes.
                if (fight.Orb == WorldBossFight.OrbState.Waiting && fight.Clock > 45f) fight.StrikeOrb(fight.OrbAt);
                if (fight.StunOpen) fight.DamageBoss(40f);
                // Frames between tellings clear their events and skip. 0.1 less six frames of 1/60
                // is zero within float rounding, so a telling falls every sixth or seventh frame:
                // over a thousand in 7200 frames.
                if ((told -= Dt) > 0f) { fight.ClearEvents(); continue; }
                told = 0.1f;
                var all = new NetDataWriter();
                fight.WriteState(all, fight.Events);
                // Whether the full state fits 1000 bytes. If it does not, Tell must trim it, and
                // the mirror may then hold fewer hazards.
                var whole = all.Length <= 1000;
                if (!whole) trimmed++;
                var bytes = fight.Tell(fight.Events, 1000);
                biggest = Math.Max(biggest, bytes.Length);
                tellings++;
                fight.ClearEvents();
                // A refused telling fails at once, with the clock and size printed.
                if (WorldBossFight.ReadState(new NetDataReader(bytes)) is not { } state)
                    return Say($"    a telling at {fight.Clock:F1} s was refused ({bytes.Length} bytes)");
                mirror.ApplyState(state);
                // The mirror is carried on for a tenth of a second, the gap until the next
                // telling.
                mirror.MirrorTick(0.1f);
                if (mirror.Stage != fight.Stage || mirror.Move != fight.Move || mirror.Wave != fight.Wave
                    || mirror.Orb != fight.Orb || mirror.PillarsSinking != fight.PillarsSinking
                    || mirror.Shattered != fight.Shattered)
                    return Say($"    at {fight.Clock:F1} s: {mirror.Stage}/{mirror.Move}/{mirror.Wave}/{mirror.Orb} against {fight.Stage}/{fight.Move}/{fight.Wave}/{fight.Orb}");
                if (MathF.Abs(mirror.Health - fight.Health) > 0.01f)
                    return Say($"    the bar: {mirror.Health} against {fight.Health}");
                // Pillars must match in place, size and height, and in how far they have risen,
                // within 1e-4.
                if (mirror.Pillars.Count != fight.Pillars.Count
                    || !mirror.Pillars.Zip(fight.Pillars).All(p =>
                        p.First.X == p.Second.X && p.First.Z == p.Second.Z
                        && p.First.Size == p.Second.Size && p.First.Height == p.Second.Height
                        && MathF.Abs(p.First.Up - p.Second.Up) < 1e-4f))
                    return Say($"    the stair differs at {fight.Clock:F1} s ({mirror.Pillars.Count} / {fight.Pillars.Count})");
                if (mirror.WeakPoints.Count != fight.WeakPoints.Count
                    || !mirror.WeakPoints.Zip(fight.WeakPoints).All(p => p.First.Broken == p.Second.Broken))
                    return Say("    the weak points differ");
                var stonesNow = fight.Chunks.Count(c => !c.Gone);
                var beamsNow = fight.Beams.Count(b => b.Alpha > 0 || b.Burning);
                // When whole, stones and beams must match the fight's live counts exactly. When
                // trimmed, the mirror may have fewer but never more.
                if (whole ? mirror.Chunks.Count != stonesNow : mirror.Chunks.Count > stonesNow)
                    return Say($"    the stone: {mirror.Chunks.Count} against {stonesNow} at {fight.Clock:F1} s{(whole ? "" : " (trimmed)")}");
                if (whole ? mirror.Beams.Count != beamsNow : mirror.Beams.Count > beamsNow)
                    return Say("    the beams differ");
                if (mirror.HeadTurns.Count != fight.HeadTurns.Count)
                    return Say("    the heads differ in number");
                if (MathF.Abs(mirror.StunLeft - fight.StunLeft) > 0.2f)
                    return Say($"    the stun: {mirror.StunLeft} against {fight.StunLeft}");
                if (Vector3.Distance(mirror.Pose.Position, fight.Pose.Position) > 0.01f
                    || MathF.Abs(mirror.Pose.Pitch - fight.Pose.Pitch) > 1e-4f
                    || MathF.Abs(mirror.Flare - fight.Flare) > 1e-4f)
                    return Say($"    the pose at {fight.Clock:F1} s: {mirror.Pose.Position} against {fight.Pose.Position}");
                mirror.ClearEvents();
            }
            Console.WriteLine($"    (two minutes of the island: {tellings} tellings, the largest {biggest} bytes, {trimmed} trimmed to the link)");
            // More than a thousand tellings, none over 1000 bytes, and at most one in five
            // trimmed.
            return tellings > 1000 && biggest <= 1000 && trimmed * 5 <= tellings
                ? true : Say($"    {tellings} tellings, the largest {biggest} bytes, {trimmed} trimmed");
        })

        + Check("mirror: between two tellings the island is carried on and shown smooth - a tenth of a second behind, never far from the fight: the boss's pose within ten metres (it falls at seventy a second), a ring's radius within a metre and a half, the bar within a metre, at every frame of ninety seconds", () =>
        {
            var (fight, toIsle) = OnTheIsle(23);
            var mirror = new WorldBossFight(Tempest()!, null, fight.Arena, seed: 1);
            mirror.BecomeMirror();
            // Seconds since the last telling. The mirror is compared every frame, not only when a
            // telling arrives.
            var since = 0f;
            var worstPose = 0f;
            var worstRing = 0f;
            var worstBar = 0f;
            var looks = 0;
            var barLooks = 0;
            var ringFrames = 0;
            var barFrames = 0;
            var checking = false;
            var worstWhere = "";
            for (var frame = 0; frame < 5400; frame++)
            {
                fight.Tick(Dt, SkyFrame.None, toIsle);
                if (fight.Orb == WorldBossFight.OrbState.Waiting && fight.Clock > 45f) fight.StrikeOrb(fight.OrbAt);
                if (fight.StunOpen) fight.DamageBoss(40f);
                since += Dt;
                // A telling falls once at least a tenth of a second has built up. It is written,
                // read and applied in one step.
                if (since >= 0.1f)
                {
                    since = 0f;
                    var w = new NetDataWriter();
                    fight.WriteState(w, fight.Events);
                    mirror.ApplyState(WorldBossFight.ReadState(new NetDataReader(w.CopyData()))!);
                    mirror.ClearEvents();
                    // Comparison starts only after the first telling, since before that the mirror
                    // holds no fight.
                    checking = true;
                }

                fight.ClearEvents();
                // Between tellings the mirror runs on by itself, one frame at a time.
                mirror.MirrorTick(Dt);
                if (!checking) continue;
                worstPose = MathF.Max(worstPose, Vector3.Distance(mirror.Pose.Position, fight.Pose.Position));
                ringFrames += fight.Rings.Count(r => !r.Done);
                if (fight.BarAt is not null) barFrames++;
                // Only rings older than the time since the last telling plus two frames, so they
                // were alive when told. Rings within 3 m of their largest size are left out.
                foreach (var r in fight.Rings.Where(r => !r.Done && r.Age > since + 1f / 30f && r.Radius < r.Max - WorldScale.ToVoxels(3f)))
                {
                    var live = r;
                    // The mirror's ring is matched by a centre within one unit and the nearest
                    // radius. An unmatched ring is skipped, not failed.
                    var m = mirror.Rings.Where(q => !q.Done && Vector3.Distance(q.Centre, live.Centre) < 1f)
                        .OrderBy(q => MathF.Abs(q.Radius - live.Radius)).FirstOrDefault();
                    if (m is null) continue;
                    looks++;
                    if (MathF.Abs(m.Radius - live.Radius) > worstRing)
                    {
                        worstRing = MathF.Abs(m.Radius - live.Radius);
                        worstWhere = $"clock {fight.Clock:F2}: live r {live.Radius / 2f:F1} m age {live.Age:F2} speed {live.Speed / 2f:F1} shove {live.Shove} max {live.Max / 2f:F0}; mirror r {m.Radius / 2f:F1} age {m.Age:F2} (told {since:F3} s ago)";
                    }
                }

                // The bar is compared only on frames where both sides have one.
                if (fight.BarAt is { } at && mirror.BarAt is { } shown)
                {
                    barLooks++;
                    worstBar = MathF.Max(worstBar, MathF.Abs(at - shown));
                }
            }
            Console.WriteLine($"    (worst: {worstWhere}; pose {worstPose / 2f:F2} m, ring {worstRing / 2f:F2} m over {looks} looks, bar {worstBar / 2f:F2} m over {barLooks}; the fight had {ringFrames} ring-frames and {barFrames} bar-frames)");
            // The limits are 10 m for the pose, 1.5 m for a ring and 1.2 m for the bar, converted
            // to voxels. At least 50 ring and 20 bar comparisons are needed, so a fight with too
            // few rings or bars fails. Messages print voxels halved.
            return worstPose < WorldScale.ToVoxels(10f) && worstRing < WorldScale.ToVoxels(1.5f)
                && worstBar < WorldScale.ToVoxels(1.2f) && looks > 50 && barLooks > 20
                    ? true : Say($"    pose {worstPose / 2f:F2} m, ring {worstRing / 2f:F2} m ({looks}), bar {worstBar / 2f:F2} m ({barLooks})");
        })

        + Check("mirror: a telling is refused whole, and the mirror left as it was, when it is not one this release makes - another version, a cut message, a number that is not a number - and a thousand buffers of nonsense are refused without a throw", () =>
        {
            var (fight, toIsle) = OnTheIsle(5);
            for (var i = 0; i < 600; i++) fight.Tick(Dt, SkyFrame.None, toIsle);
            var w = new NetDataWriter();
            // One Slam with index 2, so a read-back can be checked for its event.
            fight.WriteState(w, new[] { new FightEvent(FightEventKind.Slam, Vector3.One, 1f, 2) });
            var bytes = w.CopyData();
            var good = WorldBossFight.ReadState(new NetDataReader(bytes));
            if (good is null || good.Events.Count != 1 || good.Events[0] is not { Kind: FightEventKind.Slam, Index: 2 })
                return Say("    a good telling was refused or lost its event");
            var wrong = (byte[])bytes.Clone();
            // Byte 0 is the version. Any other value must be refused whole.
            wrong[0] = 9;
            if (WorldBossFight.ReadState(new NetDataReader(wrong)) is not null) return Say("    another version was taken");
            // Half the bytes, and no bytes at all, must both be refused without a throw.
            if (WorldBossFight.ReadState(new NetDataReader(bytes[..(bytes.Length / 2)])) is not null)
                return Say("    half a telling was taken");
            if (WorldBossFight.ReadState(new NetDataReader(System.Array.Empty<byte>())) is not null)
                return Say("    nothing was taken for a telling");
            var nan = (byte[])bytes.Clone();
            BitConverter.GetBytes(float.NaN).CopyTo(nan, 21);   // the flare's zone
            if (WorldBossFight.ReadState(new NetDataReader(nan)) is not null) return Say("    a flare that is not a number was taken");
            var rng = new Random(3);
            // A thousand random buffers of 0 to 399 bytes. A third of them start with the version
            // byte, so the body reader is exercised. A throw here would fail the check through
            // Check.
            for (var i = 0; i < 1000; i++)
            {
                var junk = new byte[rng.Next(0, 400)];
                rng.NextBytes(junk);
                if (junk.Length != 0 && rng.Next(3) == 0) junk[0] = 1;   // right version, wrong body
                WorldBossFight.ReadState(new NetDataReader(junk));
            }
            // A refused telling leaves the mirror where it was.
            var mirror = new WorldBossFight(Tempest()!, null, fight.Arena, seed: 1);
            mirror.BecomeMirror();
            mirror.ApplyState(good);
            var before = mirror.Pose.Position;
            WorldBossFight.ReadState(new NetDataReader(nan));
            return mirror.Pose.Position == before && mirror.Mirrored
                ? true : Say("    the mirror moved on a refused telling");
        })

        + Check("mirror: the server reads the stair out of a telling and nothing else (PeekPillars) - the very pillars of the fight, whole blocks high - and refuses what is not a telling", () =>
        {
            var (fight, toIsle) = OnTheIsle(seed: 9);
            // Up to 2400 frames (40 s), stopping once there is at least one pillar and each has
            // risen to its height.
            for (var i = 0; i < 2400 && (fight.Pillars.Count == 0 || !fight.Pillars.All(p => p.Up >= p.Height)); i++)
                fight.Tick(Dt, SkyFrame.None, toIsle);
            if (fight.Pillars.Count < 3) return Say("    no stair was laid");
            var w = new NetDataWriter();
            fight.WriteState(w, System.Array.Empty<FightEvent>());
            var pillars = new List<(int X, int Z, int Size, int Height)>();
            if (!WorldBossFight.PeekPillars(new NetDataReader(w.CopyData()), pillars) || pillars.Count != fight.Pillars.Count)
                return Say($"    {pillars.Count} pillars peeked of {fight.Pillars.Count}");
            // Peeked heights are the whole blocks risen, Floor(Up), in the fight's pillar order.
            if (!pillars.Zip(fight.Pillars).All(p => p.First == (p.Second.X, p.Second.Z, p.Second.Size, (int)MathF.Floor(p.Second.Up))))
                return Say("    a pillar differs");
            // Three bytes, and no bytes, must both be refused.
            if (WorldBossFight.PeekPillars(new NetDataReader(new byte[] { 1, 2, 3 }), new List<(int, int, int, int)>())
                || WorldBossFight.PeekPillars(new NetDataReader(System.Array.Empty<byte>()), new List<(int, int, int, int)>()))
                return Say("    nonsense was taken for a telling");
            return true;
        })

        + Check("mirror: the events told reach the mirror once, in order; a stone told by a number keeps its shape across the tellings that carry it; a stone no longer told is gone; and a fight that is not a mirror is not moved by MirrorTick", () =>
        {
            var (fight, _) = OnTheIsle(seed: 31);
            var mirror = new WorldBossFight(Tempest()!, null, fight.Arena, seed: 1);
            mirror.BecomeMirror();
            var events = new List<FightEvent>
            {
                new(FightEventKind.Slam, Vector3.UnitX, 1f, 0),
                new(FightEventKind.Drop, Vector3.UnitY, 0.5f, 3),
            };
            var w = new NetDataWriter();
            fight.WriteState(w, events);
            mirror.ApplyState(WorldBossFight.ReadState(new NetDataReader(w.CopyData()))!);
            // Both events arrive in the order written, with their kind and index kept.
            if (mirror.Events.Count != 2 || mirror.Events[0].Kind != FightEventKind.Slam || mirror.Events[1].Index != 3)
                return Say("    the events did not arrive in order");
            // A stone in flight on the mirror: told every time with its shape, carried on locally.
            var rock = new WorldBossFight.Chunk { Id = 7, Kind = WorldBossFight.ChunkKind.Thrown, Position = Vector3.Zero,
                                                  Velocity = new Vector3(0f, -4f, 0f), Radius = 3, Block = BlockType.Stone };
            // A telling of the real fight with one extra stone, id 7, falling at 4 units a second.
            var s = WorldBossFight.ReadState(Told(fight))!;
            s.Chunks.Add(rock);
            mirror.ApplyState(s);
            // The shape the mirror gave stone 7 on arrival.
            var lumps = mirror.Chunks.Single(c => c.Id == 7).Lumps;
            // A quarter second at −4 a second brings Y to −1. Anything above −0.9 means the stone
            // was not carried on.
            mirror.MirrorTick(0.25f);
            if (mirror.Chunks.Single(c => c.Id == 7).Position.Y > -0.9f) return Say("    a stone in flight was not carried on");
            // The next telling carries it again with the same shape: no second stone.
            s.Chunks[^1] = new WorldBossFight.Chunk { Id = 7, Kind = WorldBossFight.ChunkKind.Thrown, Position = new Vector3(0, -1, 0),
                                                      Velocity = new Vector3(0f, -4f, 0f), Radius = 3, Block = BlockType.Stone };
            // The same id told again at its new place must keep the Lumps it already has, not get
            // a second stone or a new shape.
            mirror.ApplyState(s);
            if (mirror.Chunks.Single(c => c.Id == 7).Lumps != lumps) return Say("    a stone told again was given a new shape");
            // And a telling that names none takes the stone away.
            s.Chunks.RemoveAt(s.Chunks.Count - 1);
            // A telling without id 7 removes the stone from the mirror.
            mirror.ApplyState(s);
            if (mirror.Chunks.Any(c => c.Id == 7)) return Say("    a stone no longer told stayed");
            // The fight itself is untouched by all of this.
            var poseBefore = fight.Pose.Position;
            // MirrorTick on a fight that is not a mirror must leave its pose as it was.
            fight.MirrorTick(1f);
            return fight.Pose.Position == poseBefore && !fight.Mirrored
                ? true : Say("    MirrorTick moved a fight that is not a mirror");
        });

    // --- a party on the island ------------------------------------------------------------------------

    private static int PartyChecks() => 0
        + Check("party: a telling is ONE packet - with every list at its most the whole telling is past it, and Tell trims it to fit (the boss, the bar, the stair and the orb always stay) and the reader takes it", () =>
        {
            var (fight, toIsle) = OnTheIsle(seed: 31);
            // Three seconds on the island with events cleared. The lists are then emptied and
            // refilled by hand.
            for (var i = 0; i < 180; i++) { fight.Tick(Dt, SkyFrame.None, toIsle); fight.ClearEvents(); }
            // Everything the fight could be drawing at once, at the sizes the lists allow.
            fight.Rings.Clear(); fight.Marks.Clear(); fight.Cracks.Clear(); fight.Chunks.Clear(); fight.Beams.Clear();
            // 12 rings, 24 marks, 8 cracks, 40 held stones, 8 burning beams and 24 events: the
            // sizes the lists allow at once.
            for (var i = 0; i < 12; i++)
                fight.Rings.Add(new() { Centre = fight.Arena.Middle + new Vector3(i, 0, 0), Radius = 3 + i, Speed = 9, Max = 40, Age = 1 });
            for (var i = 0; i < 24; i++)
                fight.Marks.Add(new() { At = fight.Arena.Middle + new Vector3(0, 0, i), Radius = 2, Left = 1, Total = 2 });
            for (var i = 0; i < 8; i++)
                fight.Cracks.Add(new() { From = fight.Arena.Middle, Dir = new Vector3(1, 0, i), Length = 30, Show = 5, Front = 2, Speed = 8 });
            for (var i = 0; i < 40; i++)
                fight.Chunks.Add(new() { Id = i + 1, Kind = WorldBossFight.ChunkKind.Held, Position = fight.Arena.Middle + new Vector3(i, 20, 0),
                                         Velocity = new Vector3(1, 2, 3), Radius = 2, Face = i % 8, Orbit = i });
            for (var i = 0; i < 8; i++)
                fight.Beams.Add(new() { Kind = WorldBossFight.BeamKind.Sweep, Face = i, From = fight.Arena.Middle,
                                        To = fight.Arena.Middle + new Vector3(30, 0, i), Radius = 2, Alpha = 1, Burning = true });
            var events = Enumerable.Range(0, 24).Select(i =>
                new FightEvent(FightEventKind.Slam, fight.Arena.Middle + new Vector3(i, 0, 0), 1f, i)).ToList();
            var all = new NetDataWriter();
            fight.WriteState(all, events);
            // The full telling must exceed 1000 bytes. Otherwise the trimming below would never be
            // exercised.
            if (all.Length <= 1000) return Say($"    the worst case is only {all.Length} bytes - the check proves nothing");

            // The trimmed bytes keep the fight: the stage, the boss and the stair are never the
            // thing cut.
            var bytes = fight.Tell(events, 1000);
            // The trimmed telling fits and reads. The stage, every pillar and the boss's pose
            // survive, and some rings and stones remain.
            if (bytes.Length > 1000) return Say($"    the trimmed telling is {bytes.Length} bytes");
            var partial = WorldBossFight.ReadState(new NetDataReader(bytes));
            if (partial is null) return Say("    the trimmed telling was refused");
            if (partial.Stage != fight.Stage) return Say("    the stage was lost");
            if (partial.Pillars.Count != fight.Pillars.Count) return Say("    the stair was cut");
            if (Vector3.Distance(partial.Pose.Position, fight.Pose.Position) > 0.01f) return Say("    the boss's pose was cut");
            if (partial.Rings.Count == 0 || partial.Chunks.Count == 0) return Say("    the trimming took the hazards altogether");
            // A telling that fits is sent whole, byte for byte; one that does not is not.
            var small = fight.Tell(System.Array.Empty<FightEvent>(), 1000);
            var whole = new NetDataWriter();
            fight.WriteState(whole, System.Array.Empty<FightEvent>());
            // The short telling must fit. It equals the untrimmed bytes exactly when those fit,
            // and differs when they do not.
            return small.Length <= 1000 && small.AsSpan().SequenceEqual(whole.CopyData()) == (whole.Length <= 1000)
                    ? true : Say("    a telling that fits is not told whole");
        })

        + Check("party: a party costs the fight more in its numbers and nothing else - alone nothing changes; five make the hounds' cap, the share of health a boss's blow takes and the bar a blow takes off what PartyScale says", () =>
        {
            var (fight, _) = OnTheIsle(seed: 33);
            var baseHounds = fight.HoundsCap;
            var baseShare = fight.HitShare;
            // Alone, the party is 1 and the hound cap and hit share are the card's own.
            if (fight.Party != 1 || baseHounds != fight.Card.HoundsAtOnce || MathF.Abs(baseShare - fight.Card.HitShare) > 1e-6f)
                return Say($"    alone: party {fight.Party}, hounds {baseHounds}, hit {baseShare}");
            fight.SetParty(5);
            // PartyScale(party, card hounds) gives (strength, guards, hounds). For five, the hound
            // cap must be its hounds and more than alone.
            var (strength, guards, hounds) = WorldBossOnline.PartyScale(5, fight.Card.HoundsAtOnce);
            if (fight.HoundsCap != hounds || hounds <= baseHounds) return Say($"    five: hounds {fight.HoundsCap} against {hounds}");
            // The share of health a boss's blow takes is the card's share times guards, capped at
            // 0.9.
            if (MathF.Abs(fight.HitShare - MathF.Min(0.9f, fight.Card.HitShare * guards)) > 1e-6f)
                return Say($"    five: a blow takes {fight.HitShare}");
            // A party past five is held to five; a party of none is alone.
            fight.SetParty(99);
            if (fight.Party != 5) return Say("    a party past a group's was not held to a group's");
            fight.SetParty(0);
            if (fight.Party != 1 || fight.HoundsCap != baseHounds) return Say("    a party of none is not alone");
            // The strength divides the bar's blow - the same blow from a party takes less of the boss.
            var topOfIt = new IsleFrame(fight.Arena.Middle + new Vector3(0f, WorldScale.ToVoxels(4f), 0f), false, true);
            // Up to twenty seconds for the orb to start waiting.
            for (var i = 0; i < 1200 && fight.Orb != WorldBossFight.OrbState.Waiting; i++)
            {
                fight.Tick(Dt, SkyFrame.None, topOfIt);
                fight.ClearEvents();
            }

            // The strike lands 0.8 m off the orb's spot and must still be accepted.
            if (fight.Orb != WorldBossFight.OrbState.Waiting
                || !fight.StrikeOrb(fight.OrbAt + new Vector3(WorldScale.ToVoxels(0.8f), 0, 0)))
                return Say("    the orb never came or could not be struck");
            // Up to ten seconds for the stun to open.
            for (var i = 0; i < 600 && !fight.StunOpen; i++) { fight.Tick(Dt, SkyFrame.None, topOfIt); fight.ClearEvents(); }
            if (!fight.StunOpen) return Say("    it never fell");
            // A blow of 60 alone takes exactly 60. The same blow after SetParty(5) takes 60 /
            // strength.
            var soloTook = fight.DamageBoss(60);
            fight.SetParty(5);
            var multTook = fight.DamageBoss(60);
            return MathF.Abs(soloTook - 60) < 1e-3f
                && MathF.Abs(multTook - 60 / strength) < 1e-3f
                    ? true : Say($"    a blow of 60 took {soloTook} alone and {multTook} from a party of five");
        })

        + Check("party: the stunned crown's stand-in is streamed to a party's allies and kept undrawn - announced once as the plainest species, flagged Unseen, sized as it is - and an Unseen creature that is not the crown's is not streamed; a puppet made of it stays Unseen when posed", () =>
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            // Wild spawns are switched off, so only the three creatures added below can be
            // streamed.
            var entities = new EntityManager(world, items, seed: 21) { SuppressWildSpawns = true };
            var captain = new Player { Position = new Vector3(0f, 64f, 0f) };
            var sent = new List<GqHostMobs>();
            // A hosted party whose outgoing creature messages are collected in sent. The other
            // callbacks do nothing.
            var party = new HostedParty(() => entities, () => captain, () => items, _ => null,
                                        sent.Add, (_, _) => { }, _ => { });
            // The stand-in as the captain's game puts it on the island: a pinned Unseen body.
            // Another undrawn creature rides along on the same party, and a creature drawn as
            // usual last of all.
            var crown = new Mob(MobKind.Slime, new Vector3(5f, 64f, 0f), 1, new Random(5)) { Unseen = true, StreamUnseen = true, Pinned = true, Scripted = true };
            // Unseen without StreamUnseen, so it must not be streamed.
            var hidden = new Mob(MobKind.Wolf, new Vector3(9f, 64f, 0f), 1, new Random(6)) { Unseen = true };
            var plain = new Mob(MobKind.Wolf, new Vector3(12f, 64f, 0f), 1, new Random(7));
            entities.AddMobForChecks(crown);
            entities.AddMobForChecks(hidden);
            entities.AddMobForChecks(plain);
            // One tick of 0.1 s with no people and no blows queued.
            party.Tick(0.1f, true, System.Array.Empty<GqPerson>(), new Queue<GqHostBlow>());
            var announced = sent.Where(m => m.Kind == GqMobsKind.Announce).SelectMany(m => m.Announced).ToList();
            // Only the crown and the plain wolf are announced.
            if (announced.Count != 2) return Say($"    {announced.Count} creatures announced, wanted the crown and the plain wolf");
            // NumberOf gives 0 for a creature that is not streamed.
            if (party.NumberOf(crown) == 0 || party.NumberOf(plain) == 0 || party.NumberOf(hidden) != 0)
                return Say("    the wrong creatures were streamed");
            var wire = announced.First(x => x.NetId == party.NumberOf(crown));
            // The crown goes flagged Unseen, with no design and the Slime species.
            if (!wire.Flags.HasFlag(MobFlags.Unseen) || wire.Design.Length != 0 || wire.Species != (byte)MobKind.Slime)
                return Say($"    the crown went as {wire.Flags} / '{wire.Design}' / {wire.Species}");
            if (announced.First(x => x.NetId == party.NumberOf(plain)).Flags.HasFlag(MobFlags.Unseen))
                return Say("    a plain creature was flagged Unseen");
            // And the ally's game makes of it a body that is Unseen and kept undrawn, and a plain
            // wolf's is the model as it always was.
            var puppet = RemoteMobs.MakePuppet(null, items, wire);
            if (puppet is null || !puppet.Unseen || !puppet.StreamUnseen)
                return Say("    the puppet of the crown is not undrawn");
            // A plain wolf's puppet is not kept undrawn.
            var wolf = RemoteMobs.MakePuppet(null, items, announced.First(x => x.NetId == party.NumberOf(plain)));
            return wolf is not null && !wolf.StreamUnseen ? true : Say("    a plain puppet is kept undrawn");
        })

        + Check("party wiring: the captain's game counts the party into the fight, gathers the frame's events before the fight clears them, and tells the island - all under run.Online and never from an ally's mirror; the arena is raised from the stable seed online; the crown's stand-in is streamed only online", () =>
        {
            var game = Source("Core", "GameWorldBossFight.cs");
            var group = Source("Core", "GameOnlineWorldBossGroup.cs");
            int party = game.IndexOf("if (run.Online) fight.SetParty(WorldBossPlayers(run));", StringComparison.Ordinal);
            int tick = game.IndexOf("fight.Tick(dt, sky, isle);", StringComparison.Ordinal);
            int gather = game.IndexOf("if (run.Online) GatherForTheAllies(run);", StringComparison.Ordinal);
            // The search for ClearEvents starts at the gather, or at 0 if the gather is missing,
            // so it finds the clear that follows the gather.
            int clear = game.IndexOf("fight.ClearEvents();", gather < 0 ? 0 : gather, StringComparison.Ordinal);
            int tell = game.IndexOf("if (run.Online) TellTheAllies(run, dt);", StringComparison.Ordinal);
            // The party is set before the tick, the events are gathered after it, then cleared,
            // then told.
            if (party < 0 || tick < party || gather < tick || clear < gather || tell < clear)
                return Say($"    the order is wrong: party {party}, tick {tick}, gather {gather}, clear {clear}, tell {tell}");
            // Online the arena is raised from the stable seed, so the captain and each ally build
            // the same blocks. Offline it uses the unseeded Blocks.
            if (!game.Contains("run.Online ? arena.Blocks(arena.StableSeed) : arena.Blocks()"))
                return Say("    the arena is not raised from the stable seed online");
            if (!game.Contains("mob.StreamUnseen = run.Online;"))
                return Say("    the stand-in is not streamed online only");
            // A party is counted only online, only by the captain, and only while the session
            // hosts the party.
            if (!group.Contains("run.Online && !run.Ally && _online is { } session && session.Party.Hosting"))
                return Say("    an ally or an offline game counts a party");
            return group.Contains("session.SendBossFrame(run.Ticket, run.Fight.Tell(run.Gathered, session.BossFrameRoom));")
                    ? true : Say("    the telling is not trimmed to what the link carries");
        })

        + Check("party wiring: an ally's game plays the captain's fight as a mirror - the tick, the end and the keys branch on run.Ally; the story's facts do not name the fight for an ally (it would ask the server for a scene it has no ticket for); the server's hour waits; the hands are off under the black; the fight is left from the pause menu online", () =>
        {
            var fight = Source("Core", "GameWorldBossFight.cs");
            var story = Source("Core", "GameOnlineStory.cs");
            var session = Source("Core", "GameOnlineSession.cs");
            var game = Source("Core", "Game.cs");
            var pause = Source("Core", "PauseMenu.cs");
            var ally = Source("Core", "GameOnlineWorldBossGroup.cs");
            var online = Source("Core", "GameOnlineWorldBoss.cs");
            // The tick, the end and the keys each branch on run.Ally.
            if (!fight.Contains("if (run.Ally) { TickWorldBossAlly(run, dt); return; }"))
                return Say("    the tick does not branch for an ally");
            if (!fight.Contains("if (run.Ally) { EndWorldBossAlly(run, tellServer: !serverEnded,"))
                return Say("    the end does not branch for an ally");
            if (!fight.Contains("if (run.Ally) return key is Key.H or Key.E"))
                return Say("    an ally's keys are the captain's");
            // An ally breaks out of the captain's fall, so it does not die of it.
            if (!fight.Contains("if (run.Ally) break;   // (the captain fell"))
                return Say("    an ally dies of the captain's fall");
            if (!story.Contains("WorldBoss = _worldBoss is { Ally: false },"))
                return Say("    an ally asks for the fight's scene");
            // The server's hour is taken only when an ally is not holding the clock.
            if (!session.Contains("!WorldBossAllyHoldsTheClock && session.TakeClock()"))
                return Say("    the server's hour is taken from an ally in the fight");
            if (!game.Contains("if (WorldBossAllyWaits) handsOff = true;"))
                return Say("    an ally's hands are not off under the black");
            // The leave row is shown online as well as with tools.
            if (!pause.Contains("if (f.LeavesFight && (tools || f.Online)) rows.Add(PauseRowKind.LeaveFight);"))
                return Say("    an online fight cannot be left from the pause menu");
            if (!online.Contains("TickOnlineWorldBossAlly(session);"))
                return Say("    the invitation is never taken up");
            // The ally raises the arena from the stable seed and sends Ready for the run's ticket.
            return ally.Contains("session.SendBossAllyReady(run.Ticket, true);")
                && ally.Contains("arena.Blocks(arena.StableSeed)")
                ? true : Say("    the ally does not raise the shared arena and say Ready");
        });
}
