using System.Numerics;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The blocked-correction cases of the session. A correction the blocks refuse
/// stays owed, and what was done is what is taken. After half a second the
/// correction is forced. A body put on with the blocks does not rise over the
/// wall and ends up near the server's place.
/// </summary>
public static partial class OnlineReconcileSelfTest
{
    private static int BlockedCorrectionRule()
    {
        int failures = 0;

        failures += Check("the session counts what the body DID: a correction the blocks refuse stays owed (the debt restated by the next answer is the same), only what was done counts as taken, it is held for half a second and then the placer is told to force; a placer that does half halves the debt", static () =>
        {
            // Two voxels between the machines. The placer is told what WAS done:
            // for a while it is nothing, and the debt is the whole two voxels.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers());
            session.JoinForChecks();
            uint seq = 0;
            Vector3 feet = new(0, 110, 0);
            void Start()
            {
                seq++;
                session.RecordInput(1f / 60f, Vector3.Zero, InputFlags.None, 0, 0, feet, CombatKeys.None, 0);
            }

            void AnswerAt(Vector3 at)
            {
                session.TakeSnapshot(new Snapshot
                {
                    Tick = seq,
                    AckSeq = seq,
                    Feet = at,
                    Health = 20f,
                    Others = new List<RemotePose>(),
                });
            }

            Start();
            AnswerAt(feet + new Vector3(2, 0, 0));
            var apart = session.OwedForChecks - new Vector3(2, 0, 0);
            if (apart.Length() > 0.0001f)
                return Say($"    two voxels between the machines left {session.OwedForChecks} owed");

            Start();
            var forces = new List<float>();
            // Sixty frames at 1/60 s is one second. That is twice the hold, so forcing must begin
            // within it.
            for (int frame = 0; frame < 60; frame++)
            {
                float at = frame * (1f / 60f);
                if (session.Reconcile(1f / 60f, (_, _, force) =>
                    {
                        if (force)
                        {
                            forces.Add(at);
                        }

                        // The placer refuses every step. The debt must then stay the full two
                        // voxels, and Reconcile must report zero done.
                        return Vector3.Zero;
                    }) != Vector3.Zero)
                    return Say("    a placer that did nothing was reported as having done something");
            }

            apart = session.OwedForChecks - new Vector3(2, 0, 0);
            if (apart.Length() > 0.0001f)
                return Say($"    after sixty refused frames the debt is {session.OwedForChecks}, not the two voxels it was");
            // The bound is 55 rather than 60, which leaves slack for frames that may not count as
            // refusals.
            if (session.Corrections.Refused < 55)
                return Say($"    {session.Corrections.Refused} of sixty refusals counted");
            // first forced at the half second
            if (forces.Count == 0 || forces[0] < OnlineSession.BlockedHoldSeconds - 2f / 60f || forces[0] > OnlineSession.BlockedHoldSeconds + 3f / 60f)
                return Say($"    the placer was first told to force at {(forces.Count == 0 ? "never" : forces[0].ToString("F2"))} s, not at {OnlineSession.BlockedHoldSeconds} s");
            if (MathF.Abs(OnlineSession.BlockedHoldSeconds - 0.5f) > 1e-6f)
                return Say($"    BlockedHoldSeconds is {OnlineSession.BlockedHoldSeconds}, not the half second ruled");

            // the next answer restates the same debt, so it does not grow
            AnswerAt(feet + new Vector3(2, 0, 0));
            apart = session.OwedForChecks - new Vector3(2, 0, 0);
            if (apart.Length() > 0.0001f)
                return Say($"    the next answer restated the debt as {session.OwedForChecks}");

            // what the placer DOES is what is reported: doing half of what it was
            // asked, the session reports that half and the rest stays owed
            Start();
            Vector3 wantedFirst = Vector3.Zero;
            var told = session.Reconcile(1f / 60f, (wanted, _, _) =>
            {
                wantedFirst = wanted;
                return wanted * 0.5f;
            });
            // Reconcile must return exactly what the placer returned, here half of wanted, and not
            // what it asked for.
            var taken = told - wantedFirst * 0.5f;
            if (taken.Length() > 1e-6f)
                return Say("    the session did not report what the placer did");
            Vector3 beforeDoingHalf = session.OwedForChecks;
            AnswerAt(feet + new Vector3(2, 0, 0));
            apart = session.OwedForChecks - beforeDoingHalf;
            // After half a frame's step the debt falls just below 2, between 1.8 and 1.99. The
            // next answer to the same place must leave it unchanged, so it is not recounted.
            return apart.Length() < 0.0001f && beforeDoingHalf.X > 1.8f && beforeDoingHalf.X < 1.99f
                ? true
                : Say($"    a half done step left {beforeDoingHalf} owed and the next answer {session.OwedForChecks}");
        });

        failures += Check("the old nap's displacement, put right: a body a wall away from the server's place (the stand the nap used to step it to) is held at the wall's face - it does not rise, ever - and goes back through to the server's place when it has been refused for half a second", static () =>
        {
            // The raw run is the control. It must show the body climbing at least 12 voxels, or
            // the placed run's small rise would prove nothing.
            float riseRaw = CorrectedRise(placed: false);
            float risePlaced = CorrectedRise(placed: true);
            Console.WriteLine($"    (the body raw-corrected rose {riseRaw:F1} voxels over the wall; put on with the blocks, {risePlaced:F1}, and ended {lastApart:F2} from the server's place)");
            if (riseRaw < 12f)
                return Say($"    the raw correction lifted the body only {riseRaw:F1} voxels: the premise is gone (the check is not testing anything)");
            // put on with the blocks, the body never gets off the ground, and it
            // ends up near the server's place once the correction is forced
            return risePlaced < 0.5f && lastApart < 1.5f
                ? true
                : Say($"    put on with the blocks the body rose {risePlaced:F1} voxels and ended {lastApart:F2} from the server's place");
        });

        return failures;
    }

    /// <summary>
    /// A body pushed by corrections toward a place across a wall: the body and
    /// the server's place stand on either side of the wall. An answer goes out
    /// every third frame and arrives three frames later. Returns how far the
    /// body's height rose above the floor; how far it ends up from the server's
    /// place is left in lastApart.
    /// </summary>
    private static float CorrectedRise(bool placed)
    {
        // The wall spans x 0..1 and stands 31 voxels tall. The body starts at x 3 and the server's
        // place is at x -1.5, on the other side.
        var room = new Room().With(0, 1, 110, 140, 0, 40); // the wall
        var serverPlace = new Vector3(-1.5f, Room.Floor + Skin, 5.5f);
        var player = new Player { Position = new Vector3(3f, Room.Floor + Skin, 5.5f) };
        using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers());
        session.JoinForChecks();
        uint seq = 0;
        // Answers are queued with the frame they arrive on. This models three frames of latency
        // between sending and taking.
        var inFlight = new Queue<(int At, Snapshot Answer)>();
        float peakY = player.Position.Y;
        const float dt = 1f / 60f;
        // the raw step: straight at the server's place, which stands across the wall
        OnlineSession.CorrectionPlacer raw = (wanted, _, _) =>
        {
            player.Position += wanted;
            return wanted;
        };
        OnlineSession.CorrectionPlacer put = (wanted, owed, force) =>
            CorrectionMove.Place(player, room, wanted, owed, force);
        for (int frame = 0; frame < 180; frame++)
        {
            // Every answer due by this frame is taken before Reconcile, so the debt this frame
            // reflects them.
            while (inFlight.Count > 0 && inFlight.Peek().At <= frame)
            {
                session.TakeSnapshot(inFlight.Dequeue().Answer);
            }

            session.Reconcile(dt, placed ? put : raw);
            player.Update(room, dt, Vector3.Zero);
            seq++;
            session.RecordInput(dt, Vector3.Zero, InputFlags.None, 0, 0, player.Position, CombatKeys.None, 0);
            // Only every third input gets a server answer. Each one names the same fixed place, so
            // the debt is restated and does not pile up.
            if (seq % 3 == 0)
            {
                inFlight.Enqueue((frame + 3, new Snapshot
                {
                    Tick = seq, AckSeq = seq, Feet = serverPlace, Health = 20f,
                    Others = new List<RemotePose>(),
                }));
            }

            peakY = MathF.Max(peakY, player.Position.Y);
        }

        lastApart = Vector3.Distance(player.Position, serverPlace);
        return peakY - Room.Floor;
    }
}
