/*
 * Runs the online session checks and returns how many failed. Each check gets a title and a lambda
 * that returns true on a pass, or returns through Say with a line that explains the failure.
 * RunSession adds up what each Check returns in `failed`. Some checks simulate a link through
 * Link.Run and read its Moved, Peak, Tail and LargestStep. Others drive an OnlineSession directly,
 * by recording inputs, feeding snapshots and received messages, and reconciling per frame. The
 * last group reads the game's own source files and looks for exact guard lines.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Core.Intro;
using Belnozo.Online;
using Belnozo.Rendering;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Checks for the online code: prediction and its corrections, the poses of other players, the wire,
/// the session's sign-in, the plate on the title screen and the game's wiring for online play.
/// </summary>
public static partial class OnlineUiSelfTest
{
    /// <summary>
    /// Runs every check in order and returns the sum of what each Check gave, so a result of 0
    /// means every check passed. A failing check does not stop the ones after it.
    /// </summary>
    private static int RunSession()
    {
        // Running total of the failures. Each `failed += Check(...)` adds that check's result.
        var failed = 0;
        // A session the other machine agrees with: nothing is owed, so nothing is moved - at any
        // frame rate, over any link up to a quarter of a second each way.
        failed += Check("prediction: while the two machines agree nothing is owed and nobody is moved, at any frame rate and any delay up to a quarter of a second each way", () =>
        {
            // Covers every pairing of three frame rates with four one-way delays, which is 12
            // runs. The first run that moves the captain returns at once, so later pairings are
            // not tried.
            foreach (var fps in new[] { 30f, 60f, 144f })
            foreach (var delay in new[] { 0.01f, 0.05f, 0.15f, 0.25f })
            {
                // No starting error, walking, over 5 seconds. Any Moved above zero fails, so even
                // a tiny correction between agreeing machines counts.
                var result = Link.Run(fps, delay, Vector3.Zero, true, 5f);
                if (result.Moved > 0f)
                    return Say($"    at {fps} fps and {delay * 1000f:0} ms each way, agreeing machines moved the captain {result.Moved:0.000} voxels");
            }
            return true;
        });
        failed += Check("prediction: an error between the machines is taken out and stays out - never larger than it began, and inside the tolerance by the end - at every delay and frame rate (the first reading swung without end past 100 ms of round trip)", () =>
        {
            // Covers 3 frame rates, 5 delays and standing or walking, which is 30 runs. The 0.10 s
            // delay is the range in which the check's title places the old swing.
            foreach (var fps in new[] { 30f, 60f, 144f })
            foreach (var delay in new[] { 0.01f, 0.05f, 0.10f, 0.15f, 0.25f })
            foreach (var walking in new[] { false, true })
            {
                // The starting error is (1, 0, 0.5), with a length of about 1.118. Peak may
                // therefore reach about 1.168 before the error counts as grown.
                var start = new Vector3(1f, 0f, 0.5f);
                var result = Link.Run(fps, delay, start, walking, 8f);
                if (result.Peak > start.Length() + 0.05f)
                    return Say($"    at {fps} fps and {delay * 1000f:0} ms each way ({(walking ? "walking" : "standing")}) the error grew from {start.Length():0.00} to {result.Peak:0.00}");
                // The Tail bound of 0.3 voxels is the tolerance the error must sit inside by the
                // end of the 8-second run.
                if (result.Tail > 0.3f)
                    return Say($"    at {fps} fps and {delay * 1000f:0} ms each way ({(walking ? "walking" : "standing")}) the captain was still {result.Tail:0.00} voxels from the server's answer after 8 s");
            }
            return true;
        });
        failed += Check("prediction: a machine that runs a few per cent fast or slow is held to the tolerance's width, and a jolt of a voxel and a half (a block the server has and this client has not) is taken out through a lossy, jittery link", () =>
        {
            // The same three delays are each run twice: first with steady clock drift, then with a
            // mid-run jolt over a bad link.
            foreach (var delay in new[] { 0.025f, 0.10f, 0.25f })
            {
                // The sixth argument is the drift. By this check's own message, 0.02 is 2%. Its
                // bound of 0.45 is looser than the 0.3 used elsewhere, because a drifting clock
                // keeps opening a gap.
                var result = Link.Run(60f, delay, Vector3.Zero, true, 8f, 0.02f);
                if (result.Tail > 0.45f)
                    return Say($"    a 2% drift at {delay * 1000f:0} ms each way left the captain {result.Tail:0.00} voxels out");
                // At 2 s a 1.5-voxel jolt along X is added. By the message two lines down, the
                // last two arguments are 30 ms of jitter and 10% loss.
                var jolt = Link.Run(60f, delay, Vector3.Zero, true, 8f, 0f, (2f, new Vector3(1.5f, 0f, 0f)), 0.03f, 0.1f);
                if (jolt.Tail > 0.3f)
                    return Say($"    a 1.5 voxel jolt at {delay * 1000f:0} ms each way, 10% loss and 30 ms of jitter left the captain {jolt.Tail:0.00} voxels out");
            }
            return true;
        });
        failed += Check("prediction: an error of six voxels or more is taken at once - one correction, the whole of it - and is all gone within a round trip and a blend's tail", () =>
        {
            // An 8-voxel error is injected at 1 s on a 50 ms link. Standing still keeps any other
            // motion out of the measured steps.
            var result = Link.Run(60f, 0.05f, Vector3.Zero, false, 4f, 0f, (1f, new Vector3(8f, 0f, 0f)));
            // A largest single step of 7.5 voxels or more shows that nearly all 8 voxels came in
            // one correction rather than in blend slices.
            if (result.LargestStep < 7.5f)
                return Say($"    an 8 voxel error was taken in steps of at most {result.LargestStep:0.00}: it was blended, not snapped");
            return !(result.Tail > 0.3f) || Say($"    after the snap the captain was still {result.Tail:0.00} voxels out");
        });

        // frame-independant - a second at 40 fps takes exactly as much of a gap as a second at 100
        failed += Check("prediction: the blend is the same correction at any frame rate - after 0.3 s of 2 voxels owed, 1 - e^-2.1 of it is gone whether the frames came at 30 or at 240 a second", () =>
        {
            // The expected removal is 2 · (1 − e^(−7·0.3)) = 2 · (1 − 0.1225) ≈ 1.755 voxels. This
            // is exponential decay at a rate of 7 per second, which depends on elapsed time and
            // not on how it is split into frames.
            var expected = 2f * (1f - MathF.Exp(-7f * 0.3f));
            foreach (var fps in new[] { 30f, 60f, 120f, 144f, 240f })
            {
                // Each frame rate gets a fresh session, so one rate's leftover debt cannot carry
                // into the next.
                using var session = Session();
                var position = new Vector3(10f, 5f, 10f);
                // Records one frame of input at `position` with no movement. That gives the
                // session frame 1 for the snapshot to answer.
                session.RecordInput(1f / fps, Vector3.Zero, InputFlags.None, 0, 0f, position, CombatKeys.None, 0);
                // The server's answer for frame 1 puts the captain 2 voxels further along X. The
                // whole gap must be owed before any of it is paid.
                session.TakeSnapshot(Answer(1, position + new Vector3(2f, 0f, 0f)));
                if ((session.OwedForChecks - new Vector3(2f, 0f, 0f)).Length() > 0.0001f)
                    return Say($"    two voxels between the machines left {session.OwedForChecks} owed");
                var removed = 0f;
                // Frames are rounded to a whole count, so the simulated time is near 0.3 s rather
                // than exact. At 144 fps, 43 frames cover about 0.2986 s and take about 1.753
                // voxels, well inside the 0.02 tolerance.
                var frames = (int)MathF.Round(0.3f * fps);
                for (var frame = 0; frame < frames; frame++)
                    removed += session.Reconcile(1f / fps).X;
                if (MathF.Abs(removed - expected) > 0.02f)
                    return Say($"    at {fps} fps 0.3 s took {removed:0.000} of the 2 voxels, not {expected:0.000}");
            }
            return true;
        });

        failed += Check("prediction: the server moving the captain outright (a landing, a respawn) voids what was owed and every prediction made before it - a snapshot that was already on its way cannot pull them back", () =>
        {
            using var session = Session();
            var position = new Vector3(10f, 5f, 10f);
            session.RecordInput(0.016f, Vector3.Zero, InputFlags.None, 0, 0f, position, CombatKeys.None, 0);
            // A snapshot that was already on its way back when the captain was put somewhere else
            session.TakeSnapshot(Answer(1, position + new Vector3(1.5f, 0f, 0f)));
            // The jump comes after the snapshot has been taken. The check below therefore shows
            // that the jump clears both the debt and the known answer for frame 1.
            session.JumpTo(position + new Vector3(40f, 60f, 40f));
            if (session.OwedForChecks != Vector3.Zero || session.KnownFor(1).HasValue)
                return Say($"    a snapshot for a frame from before the move owed {session.OwedForChecks}");
            // A late answer for frame 1 arrives after the jump and names the new spot. It is fed
            // in before the frames are run.
            session.TakeSnapshot(Answer(1, session.Predicted));

            // The jump put the captain at Y = 65. A frame counts as showing the move if its
            // predicted Y lies between 64.5 and 80, and at least 30 of 120 frames at 60 fps must
            // count.
            var held = 0;
            for (var frame = 0; frame < 120; frame++)
            {
                session.Reconcile(1f / 60f);
                if (session.Predicted.Y is >= 64.5f and <= 80f) held++;
            }
            return held >= 30 || Say($"    the captain had been put 60 voxels up, but only {held} of 120 frames showed it");
        });

        failed += Check("prediction: a snapshot naming a frame already answered, or one with a number that is not a finite one, changes nothing", () =>
        {
            using var session = Session();
            var position = new Vector3(10f, 5f, 10f);
            session.RecordInput(0.016f, Vector3.Zero, InputFlags.None, 0, 0f, position, CombatKeys.None, 0);
            // The first answer agrees with the prediction, so nothing is owed and frame 1 is now
            // answered.
            session.TakeSnapshot(Answer(1, position));
            // A second answer for frame 1 that is 5 voxels off must leave the debt at zero.
            session.TakeSnapshot(Answer(1, position + new Vector3(5f, 0f, 0f)));
            if (session.OwedForChecks != Vector3.Zero) return Say($"    a second answer for the same frame owed {session.OwedForChecks}");
            session.RecordInput(0.016f, Vector3.Zero, InputFlags.None, 0, 0f, position, CombatKeys.None, 0);
            // Frame 2 is recorded just before, so it is a frame still awaiting an answer. Its X is
            // infinity, which must be refused rather than owed.
            session.TakeSnapshot(Answer(2, new Vector3(float.PositiveInfinity, 0f, 0f)));
            return session.OwedForChecks == Vector3.Zero || Say($"    an answer of infinity owed {session.OwedForChecks}");
        });

        failed += Check("poses: a phase that wraps is the short way on, one that stops is taken at once, and a clip that starts again does not run backwards to its start", () =>
        {
            // The expected 0.0584 follows a period of 2π ≈ 6.2832. Going from 6.0 to 0.4 the short
            // way adds 0.6832, so half of it lands at 6.3416, which wraps to 0.0584.
            var first = OnlineSession.LerpPhase(6f, 0.4f, 0.5f);
            if (MathF.Abs(first - 0.058407307f) > 0.001f) return Say($"    a walk phase 6.0 -> 0.4 half way read {first:0.000}, not 0.058");
            var mid = OnlineSession.LerpPhase(1f, 2f, 0.5f);
            if (MathF.Abs(mid - 1.5f) > 0.0001f) return Say($"    a walk phase 1.0 -> 2.0 half way read {mid}");
            // A target phase of exactly 0 is returned at once, even at the half-way point, instead
            // of being interpolated from 2.
            if (OnlineSession.LerpPhase(2f, 0f, 0.5f) is not 0f) return Say("    a stride put back to the standing pose was slid through instead of taken");

            // Local pose builder. The clip is passed through with `!` even when given null.
            RemotePose Pose(string? clip, float time, float phase, Vector3 at) => new()
            { NetId = 1, Position = at, Clip = clip!, ClipTime = time, WalkPhase = phase };
            var begins = Pose("jump", 0.5f, 6f, Vector3.Zero);
            var resumes = Pose("jump", 0.05f, 0.4f, Vector3.UnitX);
            // Same clip, but its time fell from 0.5 to 0.05. The blend must take the new time as
            // it stands rather than interpolating backwards to 0.275.
            if (OnlineSession.Blend(begins, resumes, 0.5f).ClipTime is not 0.05f)
                return Say($"    the same clip starting again read {OnlineSession.Blend(begins, resumes, 0.5f).ClipTime} half way between 0.5 and 0.05 - run backwards");
            // With the time moved forward to 0.6, the half-way blend must read 0.55, which is
            // ordinary interpolation.
            resumes.ClipTime = 0.6f;
            if (MathF.Abs(OnlineSession.Blend(begins, resumes, 0.5f).ClipTime - 0.55f) > 0.0001f)
                return Say("    a clip running on was not interpolated");

            var farTeleported = resumes with { Position = new Vector3(400f, 0f, 0f) };
            // A 400-voxel move at t = 0.5 must still read the old position, so the change is a
            // cut, not a slide.
            if (OnlineSession.Blend(begins, farTeleported, 0.5f).Position != begins.Position)
                return Say("    a player moved 400 voxels in one snapshot was slid there, not cut");
            if (OnlineSession.Blend(begins, farTeleported, 1f).Position != farTeleported.Position)
                return Say("    the cut did not land at the new place");
            // A 1.5-voxel move is an ordinary step, and half way it must read X = 0.75.
            var near = resumes with { Position = new Vector3(1.5f, 0f, 0f) };
            return MathF.Abs(OnlineSession.Blend(begins, near, 0.5f).Position.X - 0.75f) < 0.0001f
                || Say("    an ordinary step was not interpolated");
        });

        failed += Check("poses: a player has a track only if the game was told of them - a pose that overtook its announcement, or arrived after the player was withdrawn, leaves none behind", () =>
        {
            var players = new RemotePlayers();
            // This test builds its own RemotePlayers, so players made by received messages can be
            // looked up and counted directly.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), players);
            session.JoinForChecks();
            // A pose for NetId 7 arrives before any announcement. The player count is not checked
            // here, only that no track was made.
            session.TakeSnapshot(Answer(0, Vector3.Zero, Pose(7, 10f)));
            if (session.TracksForChecks != 0) return Say("    a pose for a player the game had not been told of made a track");

            Receive(session, w => new PlayerAppeared { NetId = 7, Name = "WREN", Level = 3, Look = [], Gear = [] }.Write(w));
            if (players.Get(7) is null) return Say("    PlayerAppeared did not make the player");
            session.TakeSnapshot(Answer(0, Vector3.Zero, Pose(7, 10f)));
            if (session.TracksForChecks != 1) return Say($"    an announced player has {session.TracksForChecks} tracks");

            // PlayerGone for 7 is received first, and then another pose for 7. Both the track and
            // the player must be gone afterwards.
            Receive(session, w => NetMessages.WritePlayerGone(w, 7));
            session.TakeSnapshot(Answer(0, Vector3.Zero, Pose(7, 11f)));
            if (session.TracksForChecks != 0 || players.Count != 0)
                return Say($"    after PlayerGone {session.TracksForChecks} tracks and {players.Count} players remain");

            // The same NetId reappears under another name. It must not inherit the pose of the
            // player who left.
            Receive(session, w => new PlayerAppeared { NetId = 7, Name = "BRAM", Level = 9, Look = [], Gear = [] }.Write(w));
            // Half a second of polling and one posing pass, with no snapshot for the new player.
            // Visible must be false.
            session.Poll(0.5f);
            session.PoseRemotes();
            var player = players.Get(7);
            return player != null && !player.Visible || Say("    a player with no pose yet was drawn at the last player's");
        });

        failed += Check("wire: a blob of 64 KB and more comes back whole (LiteNetLib's own PutBytesWithLength cut its length to 16 bits: 70,000 bytes read as 4,464) - a packed character of 200 KB round-trips, and a length that lies is refused rather than allocated", () =>
        {
            // The fixed seed 7 makes the 200,000 bytes the same on every run, which puts the
            // payload well past 64 KB.
            var save = new byte[200_000];
            new Random(7).NextBytes(save);
            var writer = new NetDataWriter();
            NetMessages.WriteCharacter(writer, save);
            var reader = new NetDataReader(writer.CopyData());
            // The message must begin with id byte 2 before ReadCharacter reads the blob.
            if (reader.GetByte() is not 2) return Say("    the character's id byte did not lead");
            var back = NetMessages.ReadCharacter(reader);
            if (!back.AsSpan().SequenceEqual(save)) return Say($"    200,000 bytes came back as {back.Length}");

            // The cap passed below is 16,777,216. 1,000,000 is under the cap but far longer than
            // the 16 bytes that follow. -5 is negative, and 16,777,217 is one over the cap. Each
            // must throw InvalidDataException.
            foreach (var lie in new[] { 1_000_000, -5, 16_777_217 })
            {
                var blob = new NetDataWriter();
                blob.Put(lie);
                blob.Put(new byte[16]);
                // If GetBlob returns at all, the check fails. Only InvalidDataException is caught,
                // so any other exception leaves this lambda.
                try { NetVectors.GetBlob(new NetDataReader(blob.CopyData()), 16_777_216); return Say($"    a blob claiming {lie} bytes was read"); }
                catch (InvalidDataException) { }
            }
            return true;
        });

        failed += Check("session: the 30-day token is traded for a one-use ticket before the clear-text door - a dead token fails the join as SIGN IN AGAIN (refused BadToken, so the page forgets it), a ban as banned, and a ticket opens the socket and knocks with the TICKET", () =>
        {
            // The third argument stands in for the token-for-ticket exchange. It returns a status,
            // a ticket and a message, and here that is 401 with "SIGN IN AGAIN".
            using var wrong = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "the-token", "T"), new RemotePlayers(),
                _ => Task.FromResult<(int, string?, string?)>((401, "", "SIGN IN AGAIN")));
            wrong.Connect();
            // One Poll is enough for the completed task's answer to be read and the join to end.
            wrong.Poll(0.016f);
            if (wrong.Now is not OnlineSession.Phase.Failed || wrong.Refused is not RefuseReason.BadToken)
                return Say($"    a dead token left the join in {wrong.Now}, refused {wrong.Refused}");

            using var banned = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "the-token", "T"), new RemotePlayers(),
                _ => Task.FromResult<(int, string?, string?)>((403, "", "BANNED")));
            banned.Connect();
            banned.Poll(0.016f);
            if (banned.Refused is not RefuseReason.Banned)
                return Say($"    a banned account read refused {banned.Refused}");

            string? asked = null;
            using var good = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "the-token", "T"), new RemotePlayers(), token =>
                { asked = token; return Task.FromResult<(int, string?, string?)>((200, "one-use-ticket", "")); });
            good.Connect();
            // Straight after Connect, before any Poll, the session must already read Connecting
            // while it waits for the ticket.
            if (good.Now is not OnlineSession.Phase.Connecting) return Say($"    waiting for the ticket read {good.Now}");
            good.Poll(0.016f);
            // After one Poll, the exchange must have been asked with the stored token, and the
            // session must have knocked with the ticket it got back.
            return asked == "the-token" && good.Now is OnlineSession.Phase.Connecting && good.KnockedWith == "one-use-ticket"
                ? true : Say($"    asked with \"{asked}\", now {good.Now}, knocked with \"{good.KnockedWith}\"");
        });

        failed += Check("session: a message this game cannot read ends a join that is waiting on it (it would say JOINING THE WORLD for ever), and costs nothing once the player is in", () =>
        {
            using (var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers()))
            {
                // A Welcome id followed by a single int cannot be read as a Welcome. The join must
                // fail with a Failure set.
                Receive(session, w => { w.Put((byte)Msg.Welcome); w.Put(1); });  // a welcome with nothing in it
                if (session.Now is not OnlineSession.Phase.Failed || session.Failure is null)
                    return Say($"    a Welcome that would not read left the join in {session.Now}");
            }

            using (var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers()))
            {
                Receive(session, w => new Welcome
                {
                    NetId = 1, Name = "WREN", Seed = 1, Epoch = 1, TimeOfDay = 0.5f, DayLength = 600,
                    IsNew = false
                }.Write(w));
                // A complete Welcome moves the join to Waiting, which is what the unreadable
                // character below must break out of.
                if (session.Now is not OnlineSession.Phase.Waiting) return Say($"    a good Welcome left the join in {session.Now}");
                // The packed JSON "null" parses but is not a save, so the join must fail instead
                // of waiting.
                Receive(session, w => NetMessages.WriteCharacter(w, NetProtocol.Pack("null")));   // valid JSON, not a save
                if (session.Now is not OnlineSession.Phase.Failed)
                    return Say($"    a character that is not a save left the join in {session.Now}, waiting for a world that cannot start");
            }

            using (var session = Session())
            {
                // For the session from Session(), which the check requires to read Joined, an
                // unreadable snapshot must leave it Joined.
                Receive(session, w => { w.Put((byte)Msg.Snapshot); w.Put(1); });   // ends inside a vector
                return session.Now is OnlineSession.Phase.Joined || Say($"    a snapshot that would not read took a joined player to {session.Now}");
            }
        });

        failed += Check("personal record: only the personal fields are in what is sent (the six of the player's own, and the beach chest and the road's ambush the server keeps for them - the story bot found the last two left off the wire), and a record that has not changed is not sent again", () =>
        {
            var save = new SaveData();
            save.Player.Level = 42;
            save.Player.Coins = 987654;
            save.Learned = ["tutorial_one"];
            save.Explored = [1, 2, 3];
            // The chest and the ambush carry distinctive values: 111.5 and -2084 and "FAR
            // MORFORD". The text checks below can find them in the JSON.
            save.WreckChest = new SavedWreckChest { X = 111.5f, Y = 79f, Z = 78.5f, Rotation = 2, Opened = true, Looted = true };
            save.Ambush = new SavedAmbush { X = -2084f, Y = 101f, Z = -3456f, FatherDown = true, ReportedName = "FAR MORFORD" };

            var first = OnlineSession.PersonalJson(save);
            // The regex allows whitespace after the colon, so both `"level":42` and `"level": 42`
            // count as the level leaking.
            if (first.Contains("987654") || Regex.IsMatch(first, @"""level"":\s*42")) return Say("    the purse or the level went into the personal record");
            if (!first.Contains("tutorial_one")) return Say("    the tutorials learnt are not in it");
            if (!first.Contains("wreckChest") || !first.Contains("111.5")) return Say("    the chest on the beach is not in what is sent: a player who signs in again has no chest");
            if (!first.Contains("FAR MORFORD") || !first.Contains("-2084"))
                return Say("    the road's ambush is not in what is sent: a player who signs in after it has no wreck and no wagon, and IT WAS AN AMBUSH! cannot begin");

            // and the same values again is not sent at all
            using var session = Session();
            // The same unchanged save is sent twice in a row. Only one packing may follow.
            session.SendPersonal(save);
            session.SendPersonal(save);
            // The packing count can rise after SendPersonal returns, so this loop polls every 5 ms
            // for up to 5 s.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (session.PackedForChecks < 1 && DateTime.UtcNow < deadline) Thread.Sleep(5);
            // A further 50 ms gives a second, unwanted packing time to show up before the count is
            // checked.
            Thread.Sleep(50);
            if (session.PackedForChecks != 1)
                return Say($"    the same record sent twice was packed {session.PackedForChecks} times");
            // Adding one explored entry is enough change for a third send to be packed, which
            // takes the count to 2.
            save.Explored = [1, 2, 3, 4];
            session.SendPersonal(save);
            deadline = DateTime.UtcNow.AddSeconds(5);
            while (session.PackedForChecks < 2 && DateTime.UtcNow < deadline) Thread.Sleep(5);
            return session.PackedForChecks == 2 || Say($"    a changed record was not packed ({session.PackedForChecks})");
        });

        failed += Check("the plate: CONNECTING and JOINING answer CANCEL, a failure before any world is BACK, a connection lost once a world was begun is QUIT - and the title's own buttons are not clickable under any of them", () =>
        {
            // Each row maps a session phase, or none, plus whether a world was begun, to the plate
            // that should show. Joined before the world begins is still Joining, and Waiting after
            // it shows nothing.
            foreach (var (phase, begun, expected) in new (OnlineSession.Phase?, bool, OnlineOverlayMode)[]
            {
                (null, false, OnlineOverlayMode.None),
                (OnlineSession.Phase.Connecting, false, OnlineOverlayMode.Connecting),
                (OnlineSession.Phase.Waiting, false, OnlineOverlayMode.Joining),
                (OnlineSession.Phase.Joined, false, OnlineOverlayMode.Joining),
                (OnlineSession.Phase.Failed, false, OnlineOverlayMode.FailedAtTitle),
                (OnlineSession.Phase.Failed, true, OnlineOverlayMode.FailedInGame),
                (OnlineSession.Phase.Joined, true, OnlineOverlayMode.None),
                (OnlineSession.Phase.Waiting, true, OnlineOverlayMode.None),
                (OnlineSession.Phase.Closed, false, OnlineOverlayMode.None),
            })
            {
                var mode = OnlineOverlay.ModeOf(phase, begun);
                if (mode != expected) return Say($"    ({phase}, world begun {begun}) is {mode}, not {expected}");
            }

            // PressY returns the Y at which NEW GAME fires, or NaN if no press made the handler
            // fire.
            var newGameY = PressY(menu =>
            {
                var hit = false;
                menu.NewGameRequested += () => hit = true;
                return () => hit;
            });
            if (float.IsNaN(newGameY)) return Say("    NEW GAME could not be found on the title menu");

            // Only the four plates that carry a button are tried. Each gets a fresh menu and fresh
            // flags.
            foreach (var showing in new[] { OnlineOverlayMode.Connecting, OnlineOverlayMode.Joining,
                OnlineOverlayMode.FailedAtTitle, OnlineOverlayMode.FailedInGame })
            {
                var (menu, ui, widgets) = Menu();
                var newGame = false;
                var left = false;
                var quit = false;
                menu.NewGameRequested += () => newGame = true;
                // A frame of the title with the plate drawn over it; the plate's button leaves or quits.
                void Show(OnlineOverlayMode mode, string host, string name)
                {
                    Draw(menu, ui, widgets);
                    OnlineOverlay.Draw(widgets, Width, Height, mode, host, name, "", "", () => left = true, () => quit = true);
                }
                // This first frame is what the click under the plate is tested against.
                Show(showing, "the captain", "WREN");

                // A click where NEW GAME is, under the plate - it must not be taken
                widgets.Click(new Vector2(100, newGameY));
                if (newGame) return Say($"    NEW GAME answered a click under the {showing} plate");

                // and the plate's own button is where it reads (CANCEL or QUIT), in the right place
                var panel = new Vector2(960, 588);
                // A new frame is drawn before the button is clicked, so the click meets a plate as
                // drawn this frame.
                Show(showing, "the captain", "WREN");
                if (!widgets.Click(panel)) return Say($"    the {showing} plate has no button where it should be");
                var toGame = showing == OnlineOverlayMode.FailedInGame;
                // FailedInGame must call only the quit callback. Every other plate must call only
                // the leave callback.
                if (quit != toGame || left == toGame)
                    return Say($"    the {showing} plate's button did {(quit ? "QUIT" : left ? "leave" : "nothing")}");
            }

            // The words it carries (a refusal, and why the join ended)
            var (headline, reason) = OnlineOverlay.Words(OnlineOverlayMode.FailedAtTitle, "h", "n", "SIGN IN AGAIN", "");
            if (headline != "OFFLINE" || reason != "SIGN IN AGAIN") return Say($"    a failure reads \"{headline}\" / \"{reason}\"");
            // While joining, the headline is fixed and the last argument, the note, is the line
            // shown under it.
            var (quietHead, quietRead) = OnlineOverlay.Words(OnlineOverlayMode.Joining, "h", "wren", null, "THE GROUND IS BEING MADE");
            return quietHead == "JOINING THE WORLD" && quietRead == "THE GROUND IS BEING MADE"
                ? true : Say($"    joining reads \"{quietHead}\" / \"{quietRead}\"");
        });

        failed += Check("wiring: online the game keeps its hands off the single-player world - no Portal, no flight, no teleport, no unstick, the dungeon door a request to the server, no camp chest, no save or autosave - and lets the online screen watch the session it handed over", () =>
        {
            // These checks read the game's source files from SourceRoot and look for exact text.
            // Rewording a guarded line, even with the same meaning, fails them.
            var root = SourceRoot();
            var game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
            var autosave = File.ReadAllText(Path.Combine(root, "Core", "GameAutosave.cs"));
            var online = File.ReadAllText(Path.Combine(root, "Core", "GameOnlineSession.cs"));

            (string Source, string Text, string Against)[] guards =
            [
                (game, "if (Online && screen == Screen.Portal && !OnlineGamemaker) return;",
                    "OpenScreen refuses the Portal online to anyone the server has not told is the Gamemaker"),
                (game, "if (_screen == Screen.None && !Online) _player.FlyMode = !_player.FlyMode;",
                    "F3 flight is off online"),
                (game, "if (!_worldStarted || Online) return;\n\n        var from = _player.Position;",
                    "TeleportToNearestVillage is shut online"),
                (game, "private void Unstick()\n    {\n        // Online the server owns where the captain stands: it is asked (GameOnlineEdits.cs).\n        if (Online) { OnlineUnstick(); return; }",
                    "Unstick online asks the server and moves nothing of this machine's"),
                (game, "if (Online) return;\n\n            CloseScreen();\n\n            // ONTO THE DECK",
                    "the map's teleport is shut online"),
                (game, "else if (Online ? OnlineDungeonPress() : _dungeons.Interact(_player)) { }",
                    "E at a dungeon door is a request to the server online (its own copy of the dungeon, GameOnlineDungeons.cs) - never this machine's keeper"),
                (game, "else if (!Online && _pois.Interact(_player)) { }",
                    "E at a camp chest is shut online"),
                (autosave, "if (Autosave(\"QUIT\", quitting: true)) Console.WriteLine(\"Saved on the way out.\");",
                    "the save on the way out of the game goes through Autosave, which is shut online"),
                (autosave, "// Never online: the server keeps the character, and no file on this machine is written for it (GameOnlineSession).\n        if (Online) return false;",
                    "Autosave is shut online"),
            ];
            // The first guard whose text is missing fails the check, and its description says
            // which rule is gone.
            foreach (var (source, text, against) in guards)
                if (!ContainsText(source, text)) return Say($"    not found: {against}");

            // Line endings are brought to `\n` and comment lines are dropped, so a mention of
            // _worldStarted in a comment does not count.
            var textOnly = string.Join("\n", online.Replace("\r\n", "\n").Split('\n')
                .Where(line => !line.TrimStart().StartsWith("//") && !line.TrimStart().StartsWith("///")));
            if (textOnly.Contains("_worldStarted", StringComparison.Ordinal))
                return Say("    GameOnlineSession.cs asks _worldStarted, which is true on the title screen");
            if (!ContainsText(online, "_mainMenu?.Online.Observe(_online, _onlineStarted, _onlineNote);"))
                return Say("    the online screen is not told how the session it handed over is getting on (a refusal at the door would never be a plate)");
            if (!ContainsText(online, "private bool OnlineOverlayUp => !(_mainMenu?.Online.Showing ?? false) &&"))
                return Say("    the small plate is drawn and listened to under the online screen's own");
            if (!ContainsText(online, "private bool OnlineInPlay => _onlineStarted && WorldInPlay && _intro is null"))
                return Say("    the personal record is not held back until the world is in play");
            // Counts the three ways OnlineInPlay can gate code in the non-comment text. Fewer than
            // two uses fails.
            var gated = Regex.Matches(textOnly, "if \\(OnlineInPlay\\)|!OnlineInPlay|OnlineInPlay \\?").Count;
            if (gated < 2) return Say("    the personal record is sent from somewhere other than the world in play");

            if (!ContainsText(game, "if (captured && OnlineLost) captured = false;"))
                return Say("    a lost connection does not hold the mouse free");
            if (!ContainsText(game, "if (OnlineLost) return;\n\n        // Any key ends the maker's card."))
                return Say("    a lost connection still takes keys");
            if (!ContainsText(game, "if (OnlineLost)\n        {\n            if (button == MouseButton.Left) _widgets.Click(ToUiSpace(mouse.Position));"))
                return Say("    a lost connection does not route a click to its plate");
            if (!ContainsText(game, "if (OnlineLost) handsOff = true;"))
                return Say("    a lost connection leaves the captain their hands");
            if (!ContainsText(game, "if (OnlineOverlayUp)\n            {\n                if (key == Key.Escape) ForgetOnline();"))
                return Say("    the joining plate does not take the title's keyboard");
            if (!ContainsText(game, "if (WorldBossTakesTheDeath) _respawnTimer = MathF.Min(_respawnTimer, 3f);\n\n            // ONLINE, A DEATH THE SERVER HAS TOO is stood up by the server (its Teleported), not at a bed of this machine's: the respawn waits (GameOnlineSession).\n            HoldRespawnForTheServer(dt);"))
                return Say("    the game's own respawn does not wait for the server's");
            if (!ContainsText(game, "if (_respawnTimer > 3f && !AmbushTakesTheDeath && !RaidTakesTheDeath)\n            {"))
                return Say("    the respawn's own door was reworded (the raid's check reads it)");
            if (!ContainsText(File.ReadAllText(Path.Combine(root, "Core", "GameDeath.cs")),
                    "and give them back to nobody (GameOnlineSession).\n        if (Online) return;")) return Say("    a grave is dug online");

            if (!ContainsText(online, "_player.Respawn(CorrectedSpot(moved.Feet));")) return Say("    the server's teleport does not stand a dead captain up");
            if (!ContainsText(online, "FloatRemoteSwimmers();")) return Say("    other players' swimmers are not floated up to the surface");

            // The loading screen's draw must be found past the start of the file, and the
            // overlay's first draw must come after it.
            var drawnOverLoading = game.IndexOf("LoadingScreen.Draw(_widgets, uiWidth, uiHeight, arrival.Eyebrow", StringComparison.Ordinal);
            var drawnOverSeed = game.IndexOf("DrawOnlineOverlay(uiWidth, uiHeight);", StringComparison.Ordinal);
            // A second overlay draw anywhere after the first, searched from 10 characters past it,
            // fails the check, as does a first overlay draw that comes before the loading screen.
            if (drawnOverLoading <= 0 || drawnOverSeed <= drawnOverLoading
                || game.IndexOf("DrawOnlineOverlay(uiWidth, uiHeight);", drawnOverSeed + 10, StringComparison.Ordinal) >= 0)
                return Say("    the online plate is drawn under the loading screen, or twice");

            if (!ContainsText(online, "if (done.IsCompletedSuccessfully && done.Result is { } signIn) BeginOnline(signIn);"))
                return Say("    a faulted automatic sign-in task would be read for its result");
            if (!ContainsText(online, "if (_online is { Now: not (OnlineSession.Phase.Failed or OnlineSession.Phase.Closed) }) return;"))
                return Say("    a second sign-in replaces a session still being made");

            if (!ContainsText(game, "if (Online)\n        {\n            if (_onlineDayLength is { } serverDay && !IntroHoldsTheClock) _day.Advance(dt, serverDay);"))
                return Say("    the day does not run at the server's length");

            // The arena hold must appear in Game.cs before the online input is recorded, so the
            // recorded input follows the move the hold made.
            var kept = game.IndexOf("KeepToTheArena();", StringComparison.Ordinal);
            var recorded = game.IndexOf("if (Online) RecordOnlineInput(", StringComparison.Ordinal);
            return kept > 0 && recorded > kept || Say("    the input is recorded before the story's holds have moved the captain");
        });
        // The number of checks that failed here, 0 when all passed.
        return failed;
    }
}
