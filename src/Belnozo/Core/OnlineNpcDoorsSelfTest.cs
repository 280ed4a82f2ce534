using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

// Townspeople at the shared world's doors (Stage 169). The walker, the door and the world are
// `NpcDoorsSelfTest``s; the network between them is not modelled, it is added: a message takes
// `Latency`, the edits a message carries arrive at the far world one message later still, and in
// the gap the far world is not asking after its own doors. Two worlds, not one: the server opens,
// the client's own `IsOpen` stays shut - a world in which the response to an edit is
// immediate is the gap the Stage 169 test was not held open over.
public static partial class OnlineNpcDoorsSelfTest
{
    const float Dt = 1f / 60f;

    public static int Run()
    {
        var failures = 0;
        // Each check adds 1 on failure, so the returned number is the count of failed checks.
        failures += Check("the wire: a request for a village door reads back what was written, for each of its three kinds; a kind " +
                          "that does not exist is refused; the message is in the edits' family", Wire);
        failures += Check("a townsperson at a shut door SAYS so and waits for the server's edit - never writes the door into their own " +
                          "world - then goes through, and the server shuts it behind them; a handful of requests do it", OneWalkerOverTheWire);
        failures += Check("a slow link (half a second each way) is waited out at the door: they stand a step short of it, never go " +
                          "through it, and arrive; the server never shuts it on them", ASlowLink);
        failures += Check("the next in line is held for over the wire: two townspeople through one opening and one closing, the server " +
                          "holding it for both", HoldsForTheNextOverTheWire);
        failures += Check("a player at the door (the server knows its players) keeps the server from opening it onto them: the townsperson " +
                          "waits, the door opens when the player steps away - and a wait that never ends is given up", ServerKeepsManners);
        failures += Check("a door beyond the server's reach of the captain is this game's own: nothing is asked of the server, the " +
                          "door is worked in the client's world and shut again", FarDoorsAreLocal);
        failures += Check("a story scene begins (the desk is handed the local port): every hold on the server is let go with ONE " +
                          "message, and the scene's doors are this world's own", ASceneLetsGo);
        failures += Check("a link not up (the session not joined, or the world not in play) is no desk: nobody asks, nobody waits, and " +
                          "the walk is the old one", NoLink);
        failures += Check("a village's evening and morning over the wire, at the game's own pace: the people go in and out at the hall door, " +
                          "the server holding it open and shutting it behind them - never through a shut door, never shut on anybody, " +
                          "every door as the server found it, and the messages are a handful a minute",
                          () => AVillageOverTheWire());
        failures += Check("a townsperson stopped at a door by the player's talk still holds it, and one standing in a doorway is never shut " +
                          "in: the hold is renewed while they stand", TalkedToAtTheDoor);
        failures += Check("the sound of a door worked for a walker is made once as it opens and once as it shuts, by the client that saw it " +
                          "- the server makes none", SoundOnce);
        failures += Check("the game's wiring online: the remote port is made for the session and no other, chosen only in the shared world, " +
                          "said through the session's own send, and let go of when the world is begun again", GameIsWired);
        System.Console.WriteLine(failures == 0 ? "All online NPC door checks passed." : $"{failures} online NPC door check(s) FAILED.");
        return failures;
    }

    static int Check(string what, System.Func<bool> check)
    {
        bool ok;
        // A check that throws counts as failed, and its exception and stack are printed.
        try { ok = check(); }
        catch (System.Exception exception)
        { System.Console.WriteLine($"    threw {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}"); ok = false; }
        System.Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    static bool Fail(string why) => NpcDoorsSelfTest.Fail(why);

    // ----- The wire -----------------------------------------------------------------------

    static bool Wire()
    {
        foreach (var op in new[] { NpcDoorOp.Hold, NpcDoorOp.Release, NpcDoorOp.ReleaseAll })
        {
            var written = new NpcDoorRequest
            {
                Op = op, WantOpen = op == NpcDoorOp.Hold,
                Walker = 4711, X = -1470, Y = 114, Z = -6621,
                FeetX = -1467.5f, FeetY = 116f, FeetZ = -6620.25f
            };
            var writer = new LiteNetLib.Utils.NetDataWriter();
            written.Write(writer);
            var reader = new LiteNetLib.Utils.NetDataReader(writer);
            // The message opens with its packet id byte, which is read off here before Read is
            // given the rest.
            if (reader.GetByte() != (byte)Msg.NpcDoor) return Fail($"{op}: the message does not begin with its own id");
            var back = NpcDoorRequest.Read(reader);
            if (back.Op != op || back.WantOpen != written.WantOpen || back.Walker != written.Walker ||
                back.X != written.X || back.Y != written.Y || back.Z != written.Z ||
                back.FeetX != written.FeetX || back.FeetY != written.FeetY || back.FeetZ != written.FeetZ)
                return Fail($"{op}: read back differently");
            // Nothing left over proves Read takes exactly as many bytes as Write puts, so messages
            // can follow one another.
            if (reader.AvailableBytes != 0) return Fail($"{op}: {reader.AvailableBytes} bytes left over");
        }
        // A kind of request that does not exist is not misread as a door.
        var bad = new LiteNetLib.Utils.NetDataWriter();
        bad.Put((byte)Msg.NpcDoor);
        // Kind 9 is past the three kinds, and the rest of the message is filled in so the refusal
        // comes from the kind and not from running short.
        bad.Put((byte)9);
        bad.Put(false);
        bad.Put((ushort)1);
        for (var i = 0; i < 3; i++) bad.Put(0);
        for (var i = 0; i < 3; i++) bad.Put(0f);
        var badReader = new LiteNetLib.Utils.NetDataReader(bad);
        badReader.GetByte();
        try { NpcDoorRequest.Read(badReader); return Fail("a kind of request that does not exist was read"); }
        catch (System.IO.InvalidDataException) { }
        // Nothing in it at all is not misread as a request either.
        var empty = new LiteNetLib.Utils.NetDataReader(new LiteNetLib.Utils.NetDataWriter());
        // An empty reader must fail by running out of data, not with InvalidDataException, so the
        // two refusals are told apart.
        try { NpcDoorRequest.Read(empty); return Fail("a message with nothing in it was read"); }
        catch (System.Exception exception) when (exception is not System.IO.InvalidDataException) { }
        return true;
    }

    static bool OneWalkerOverTheWire()
    {
        var rig = new Rig();
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        var openedAt = -1d;
        var shutAt = -1d;
        var longestWait = 0d;
        rig.Run(30, () =>
        {
            if (rig.Link.Client.IsOpen && openedAt < 0) openedAt = rig.Desk.Now;
            if (openedAt >= 0 && shutAt < 0 && rig.Link.Client.IsShut) shutAt = rig.Desk.Now;
            longestWait = System.Math.Max(longestWait, walker.Pass.Waited);
            return walker.Arrived && shutAt >= 0;
        });
        var said = string.Join(" ", rig.Link.Sent.Select(r =>
            r.Op == NpcDoorOp.Hold ? r.WantOpen ? "H+" : "h" : r.Op == NpcDoorOp.Release ? "R" : "RA"));
        System.Console.WriteLine($"    opened at t={openedAt:0.00}, shut at {shutAt:0.00}; the walker waited at most {longestWait:0.00} s; " +
                                 $"{rig.Link.Sent.Count} requests ({said}); the server worked the door {rig.Link.ServerToggles} times; " +
                                 $"the client wrote {rig.Link.Client.OwnWrites} voxels of its own");
        if (!walker.Arrived || openedAt < 0 || shutAt < 0)
            return Fail($"arrived {walker.Arrived}, opened {openedAt}, shut {shutAt}");
        if (rig.Link.Client.OwnWrites != 0)
            return Fail($"the client wrote {rig.Link.Client.OwnWrites} voxels of the shared world's door into its own world");
        if (rig.Link.ServerToggles != 2)
            return Fail($"the server worked the door {rig.Link.ServerToggles} times: one opening and one shutting are a passage");
        // Half a second is allowed against a tenth-of-a-second link: one round trip plus the extra
        // message the edits wait for.
        if (longestWait > 0.5) return Fail($"the walker waited {longestWait:0.00} s at the door over a link of a tenth of a second");
        if (rig.Link.Sent.Count > 8) return Fail($"{rig.Link.Sent.Count} requests for one passage");
        if (rig.Link.Sent.Count(r => r.Op == NpcDoorOp.Release) != 1)
            return Fail("the walker did not let the door go once, when through it");
        if (rig.Link.Sent.Any(r => r.Op == NpcDoorOp.Hold &&
                (r.X != rig.Link.Server.Cells.Min(c => c.X) || r.Y < 1)))
            return Fail("a request named a voxel off the door");
        if (rig.Remote.Releases != 1) return Fail("the port counts a different number of releases");
        return rig.AllViolations().Count == 0 || Fail(string.Join("; ", rig.AllViolations().Take(3)));
    }

    // Half a second each way: the walker stands a step short of the door, the wait is the link's,
    // and they still arrive.
    static bool ASlowLink()
    {
        var rig = new Rig(latency: 0.5);
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        var longestWait = 0d;
        var closest = 99f;
        rig.Run(40, () =>
        {
            longestWait = System.Math.Max(longestWait, walker.Pass.Waited);
            // Only a shut door and a walker still short of the wall at x = 12 count toward how
            // close they came.
            if (rig.Link.Client.IsShut && walker.Person.Feet.X < 12)
                closest = System.Math.Min(closest, 12 - walker.Person.Feet.X);
            return walker.Arrived && rig.Link.Client.IsShut && rig.Link.ServerToggles >= 2;
        });
        System.Console.WriteLine($"    half a second each way: the walker stood a step short ({closest:0.00} voxels from the leaf) " +
                                 $"and waited {longestWait:0.00} s; server worked the door {rig.Link.ServerToggles} times");
        if (!walker.Arrived) return Fail("the walker never got through");
        if (closest < 0.7f) return Fail($"the walker came to {closest:0.00} voxels from a shut door");
        // With half a second each way the wait must be at least 0.2 s, or the latency was not
        // felt.
        if (longestWait < 0.2) return Fail("a link of a second's round trip did not hold the walker up at all: the latency was not in the check");
        if (longestWait > 2) return Fail($"waited {longestWait:0.0} s");
        return rig.AllViolations().Count == 0 || Fail(string.Join("; ", rig.AllViolations().Take(3)));
    }

    static bool HoldsForTheNextOverTheWire()
    {
        var rig = new Rig();
        var one = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        var two = rig.Add(NpcDoorsSelfTest.Left(2.5f),  NpcDoorsSelfTest.Right(18.5f));
        var transitions = 0;
        var was = false;
        rig.Run(40, () =>
        {
            var open = rig.Link.Client.IsOpen;
            // Each change of the client's door is counted, so one opening and one shutting for two
            // walkers gives 2.
            if (open != was) { transitions++; was = open; }
            return one.Arrived && two.Arrived && rig.Link.Client.IsShut && rig.Link.ServerToggles >= 2;
        });
        System.Console.WriteLine($"    two walkers: the server worked the door {rig.Link.ServerToggles} times; " +
                                 $"the client's door changed {transitions} times; {rig.Link.Sent.Count} requests");
        if (!one.Arrived || !two.Arrived) return Fail("not both got through");
        if (rig.Link.ServerToggles != 2 || transitions != 2)
            return Fail($"two walkers one behind the other cost {rig.Link.ServerToggles} workings of the door and the " +
                        $"client saw it change {transitions} times");
        return rig.AllViolations().Count == 0 || Fail(string.Join("; ", rig.AllViolations().Take(3)));
    }

    // A player stood at the hall door: the client asks, the server - which holds the last the
    // captain sent - sees them there and keeps the door; the townsperson waits, and the door opens
    // when the player steps away. A player who never steps away is a door that never opens, and the
    // townsperson stops asking.
    static bool ServerKeepsManners()
    {
        var rig = new Rig();
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        // The player stands at x = 11.1, just short of the door, where the server sees them among
        // its bodies.
        rig.Link.Players.Add(new DoorBody(new Vector3(11.1f, 1, 11.5f), Player.Width, Player.Height));
        rig.Run(6);
        if (rig.Link.ServerToggles != 0 || !rig.Link.Client.IsShut)
            return Fail("the server opened a door onto a player standing at it");
        if (walker.Arrived || walker.Person.Feet.X > 11.3f)
            return Fail("the walker was not held at the door");
        rig.Link.Players.Clear();
        rig.Run(8, () => walker.Arrived && rig.Link.Client.IsShut && rig.Link.ServerToggles >= 2);
        if (!walker.Arrived) return Fail("the walker did not get through once the way was clear");

        // And the other way: a hold that never ends. The walker gives up, stops asking, and does not
        // go through the shut door.
        var stuck = new Rig();
        var patient = stuck.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        stuck.Link.Players.Add(new DoorBody(new Vector3(11.1f, 1, 11.5f), Player.Width, Player.Height));
        // This run stops only when the walker gives up, with 15 s as the most it waits.
        stuck.Run(15, () => NpcDoorManners.WaitedTooLong(patient.Pass));
        if (!NpcDoorManners.WaitedTooLong(patient.Pass) || patient.Arrived || stuck.Link.ServerToggles != 0)
            return Fail("a wait at a door that never opens was not given up, or the door was walked through");
        return rig.AllViolations().Count == 0 && stuck.AllViolations().Count == 0 ||
               Fail(string.Join("; ", rig.AllViolations().Concat(stuck.AllViolations()).Take(3)));
    }

    static bool FarDoorsAreLocal()
    {
        var rig = new Rig();
        rig.Captain = new Vector3(412f, 1, 11.5f);
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        rig.Run(30, () => walker.Arrived && rig.Link.Client.IsShut && rig.FarLedger.Closed > 0);
        System.Console.WriteLine($"    a village far from the captain: {rig.Link.Sent.Count} requests; " +
                                 $"client opened {rig.FarLedger.Opened} and shut {rig.FarLedger.Closed} in its own world " +
                                 $"({rig.Link.Client.OwnWrites} voxels)");
        if (!walker.Arrived) return Fail("the walker did not get through a far door");
        if (rig.Link.Sent.Count != 0 || rig.Link.ServerToggles != 0)
            return Fail($"a door beyond the server's reach asked the server ({rig.Link.Sent.Count} requests)");
        if (rig.FarLedger.Opened != 1 || rig.FarLedger.Closed != 1 || !rig.Link.Client.IsShut)
            return Fail("a far door was not worked and shut again in the client's own world");
        return rig.AllViolations().Count == 0 || Fail(string.Join("; ", rig.AllViolations().Take(3)));
    }

    // The desk is handed the local port (a story scene, Stage 167): the remote port sends ONE
    // ReleaseAll, and the server lets the door go.
    static bool ASceneLetsGo()
    {
        var rig = new Rig();
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        // The run stops with the walker past x = 10 and the door open, so there is a live hold for
        // the scene to let go of.
        rig.Run(10, () => rig.Link.Client.IsOpen && walker.Person.Feet.X > 10);
        if (!rig.Link.Client.IsOpen) return Fail("the server did not open the door for the walker");
        var sent = rig.Link.Sent.Count;
        var scene = new NpcDoorLedger(rig.Link.Client, d => Doors.Toggle(rig.Link.Client, d), () => []);
        rig.Desk.Use(new LocalDoorPort(scene, rig.Desk));
        // The client is made deaf after the port is swapped, so the ReleaseAll is already sent and
        // only deliveries are dropped.
        rig.Link.Deaf = true;
        var messages = rig.Link.Sent.Count - sent;
        if (messages != 1 || rig.Link.Sent[^1].Op != NpcDoorOp.ReleaseAll)
            return Fail($"{messages} messages at the scene's beginning, the last a {rig.Link.Sent[^1].Op}: one ReleaseAll lets go of everything");
        // The server shuts once the ReleaseAll arrives, a Latency later.
        rig.Run(4, () => rig.Link.Server.IsShut);
        if (!rig.Link.Server.IsShut) return Fail("the server did not let the door go when its client went into a scene");
        // And nothing is said after, however long later it is looked again.
        var said = rig.Link.Sent.Count;
        rig.Run(20, () => walker.Arrived);
        return rig.Link.Sent.Count == said && walker.Arrived ||
               Fail($"after the scene began {rig.Link.Sent.Count - said} more requests were sent, arrived {walker.Arrived}");
    }

    static bool NoLink()
    {
        var rig = new Rig { LinkUp = false };
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        if (rig.Manners.Ready || rig.Desk.Ready) return Fail("a desk whose port is not ready is ready");
        var pass = new Passage();
        // With no link MayGo must let the walker go and leave the passage inactive, so the walk is
        // the one without doors.
        if (!rig.Manners.MayGo(pass, walker.Person, rig.Link.Client, new SingleItemList<Vector3>(NpcDoorsSelfTest.Right(18.5f)), Dt) || pass.Active)
            return Fail("a village with no link looked for a door");
        return rig.Link.Sent.Count == 0 || Fail("a request was said with the link down");
    }

    // ----- A village over the wire ---------------------------------------------------------------

    static bool AVillageOverTheWire()
    {
        // Two worlds from one generator: the server's and the client's.
        var generator = new TerrainGenerator(4242);
        var server = new NpcDoorsSelfTest.EditableGenerated(generator);
        var client = new NpcDoorsSelfTest.EditableGenerated(generator);
        var link = new OnlineNpcDoorsSelfTest.Link<NpcDoorsSelfTest.EditableGenerated>(client, server);
        RemoteDoorPort? remote = null;
        var v = NpcDoorsSelfTest.Village.Make(0.6f, true, village =>
        {
            link.RealBodies = village.RealBodies;
            var local = new LocalDoorPort(village.Ledger, village.Desk);
            remote = new RemoteDoorPort(link.Send, client,
                () => village.Site.X == 0 ? Vector3.Zero : new Vector3(village.Site.X, village.Site.GroundY, village.Site.Z),
                () => true, village.Desk, local);
            return remote;
        }, generator, client);
        if (v == null || remote == null) return Fail("no village with a hall and a well");
        v.BeforeStep = dt => link.Step(dt);

        var people = v.Life.People.ToList();
        var daySeconds = GraphicsTuning.Current.DayLengthSeconds;
        const float Dt = 0.1f;
        // The clock runs from 0.60 to 0.60 for 300 steps first, and the count of minutes starts
        // after it.
        v.Run(0.60f, 0.60f, 300, Dt);
        var measuredFrom = v.Clock;
        // 0.239 of a day at 0.1 s a step runs the clock to the end of the day.
        v.Run(0.76f, 0.999f, (int)(0.239f * daySeconds / Dt), Dt);     // the day runs out
        v.Run(0.20f, 0.35f, (int)(0.15f * daySeconds / Dt), Dt);       // and comes again
        v.Run(0.35f, 0.36f, 300, Dt);                                  // up and about
        // Let the server's last hold run out, and the hall door shut on its books.
        v.Settle(0.36f, Dt, () => link.Ledger.Count > 0 || v.HallDoor.IsOpenIn(server));
        var minutes = (v.Clock - measuredFrom) / 60.0;

        var sent = link.Sent;
        var indoors = people.Count(p => !v.Live.Contains(p) || p.Repose == Repose.Lying);
        var busiest = 0d;
        var times = link.ToggleTimes;
        for (var i = 0; i < times.Count; i++)
        {
            // For each toggle, the toggles in the 60 s from it are counted, so busiest is the most
            // in any minute that starts at a toggle.
            var inAMinute = times.Count(x => x >= times[i] && x < times[i] + 60);
            busiest = System.Math.Max(busiest, inAMinute);
        }
        System.Console.WriteLine($"    {v.Site.Name} over the wire (a tenth of a second each way), a night and a morning at the " +
                                 $"game's pace ({daySeconds:0} s a day): {link.ServerToggles} workings of the doors in {minutes:0.0} minutes " +
                                 $"({link.ServerToggles / minutes:0.0} a minute, {busiest} in the busiest minute); " +
                                 $"{sent.Count} requests up ({sent.Count / minutes:0.0} a minute: " +
                                 $"{sent.Count(r => r.Op == NpcDoorOp.Hold)} holds, " +
                                 $"{sent.Count(r => r.Op == NpcDoorOp.Release)} releases); the client wrote {client.OwnWrites} " +
                                 $"voxels of its own; most through one opening {v.MostThroughOneOpening}, {link.Ledger.Flaps} flaps; " +
                                 $"unburied {v.Life.Unburied}, gave up at a door {v.Life.DoorGaveUp}");
        if (v.Violations.Count > 0 || link.Violations.Count > 0)
            return Fail(string.Join("; ", v.Violations.Concat(link.Violations).Take(4)));
        if (client.OwnWrites != 0)
            return Fail($"the client wrote {client.OwnWrites} voxels of the shared world's doors into its own world");
        if (link.ServerToggles == 0) return Fail("the server worked no door in a whole night and morning");
        if (indoors != 0) return Fail($"{indoors} still indoors in the morning");
        // Every door shut again: the client's own world (it never opened one), the server's, and
        // what the server reports to whoever asks.
        if (DoorState(v).Contains("open") || v.HallDoor.IsOpenIn(server) || v.HallDoor.IsOpenIn(client))
            return Fail($"a door is not as it was found (every door was shut): the client's {DoorState(v)}, " +
                        $"the server's hall door {(v.HallDoor.IsOpenIn(server) ? "open" : "shut")}");
        if (link.Ledger.OpenByUs != 0 || link.Ledger.Count != 0)
            return Fail($"the server's ledger still holds {link.Ledger.Count} door(s) ({link.Ledger.OpenByUs} open)");
        // Every server toggle is an opening or a closing on its ledger, and equal counts leave
        // every door as it was found.
        if (link.ServerToggles != link.Ledger.Opened + link.Ledger.Closed || link.Ledger.Opened != link.Ledger.Closed)
            return Fail($"the server opened {link.Ledger.Opened} and shut {link.Ledger.Closed}");
        if (v.Life.Unburied != 0 || v.Life.DoorGaveUp != 0)
            return Fail($"{v.Life.Unburied} people were found shut in a door, {v.Life.DoorGaveUp} walks given up at one");
        // The limits are 80 requests and 30 door workings a minute, over the minutes from
        // measuredFrom.
        if (sent.Count / minutes > 80) return Fail($"{sent.Count / minutes:0} requests a minute from one village's people");
        return link.ServerToggles / minutes <= 30 || Fail($"{link.ServerToggles / minutes:0} workings of the doors a minute");
    }

    static string DoorState(NpcDoorsSelfTest.Village v)
        => string.Join(",", (v.Life.Manners?.Known ?? []).OrderBy(l => l.Key).Select(l => $"{l.Key}:{(l.IsOpenIn(v.World) ? "open" : "shut")}"));

    // The player comes and the walker stops in the doorway to talk: the hold is renewed while they
    // stand, so the door stays open, and it shuts once they are done and away.
    static bool TalkedToAtTheDoor()
    {
        var rig = new Rig();
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        rig.Run(10, () => rig.Link.Client.IsOpen && walker.Person.Feet.X > 11.8f);
        if (!rig.Link.Client.IsOpen) return Fail("the door did not open");
        // The walker is put in the doorway at x = 12.5 and halted, where a shut door would close
        // on them.
        walker.Person.Place(new Vector3(12.5f, 1, 11.5f), 0);
        walker.Person.Halt();
        // They stand in it for 15 seconds, and the hold is renewed for as long as they stand there.
        for (var step = 0; step < 900; step++)
        {
            // Keep renews the hold each step; without it the server's hold runs out while they
            // stand.
            rig.Manners.Keep(walker.Pass, walker.Person);
            rig.Step();
            // Arrived is set again each step so Step does not walk them on; Keep alone holds the
            // door.
            walker.Arrived = true;             // they were going somewhere their dialogue stopped them from
        }
        var held = rig.Link.Server.IsOpen && rig.Link.Client.IsOpen;
        System.Console.WriteLine($"    fifteen seconds in the doorway: the door is {(held ? "open" : "SHUT")}; " +
                                 $"the server worked it {rig.Link.ServerToggles} times");
        if (!held) return Fail("the door was shut on somebody standing talking in it");

        // Done lets go of the hold, and the walker is moved clear to x = 16 so the server may shut
        // it.
        rig.Manners.Done(walker.Pass);
        walker.Person.Place(new Vector3(16, 1, 11.5f), 0);
        rig.Run(4, () => rig.Link.Server.IsShut);
        return rig.Link.Server.IsShut && rig.AllViolations().Count == 0 ||
               Fail($"shut {rig.Link.Server.IsShut}; " + string.Join("; ", rig.AllViolations().Take(3)));
    }

    static bool SoundOnce()
    {
        var rig = new Rig();
        var walker = rig.Add(NpcDoorsSelfTest.Left(6.5f), NpcDoorsSelfTest.Right(18.5f));
        rig.Run(30, () => walker.Arrived && rig.Link.Client.IsShut && rig.Link.ServerToggles >= 2);
        // Two more seconds are run so a late extra sound would be caught.
        rig.Run(2);    // nothing more
        System.Console.WriteLine("    sounds: " + string.Join(", ", rig.Sounds.Select(s => $"{(s.Opened ? "open" : "shut")}@{s.When:0.0}")));
        return rig.Sounds.Count == 2 && rig.Sounds[0].Opened && !rig.Sounds[1].Opened ||
               Fail($"{rig.Sounds.Count} sounds for one passage");
    }

    // ----- The game's wiring --------------------------------------------------------------------------------

    // The source tree, for the read-the-source checks: the folder holding the solution file, found by
    // walking up from the build output, or the working directory when there is none.
    static string SourceRoot()
    {
        // The search climbs from the build output until a folder holds the solution file.
        for (var at = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory); at is not null; at = at.Parent)
            if (System.IO.File.Exists(System.IO.Path.Combine(at.FullName, "Belnozo.slnx")))
                return System.IO.Path.Combine(at.FullName, "src", "Belnozo");
        return System.IO.Path.Combine(".", "src", "Belnozo");
    }

    // A source file's text, its line ends normalised to "\n".
    static string Source(string relative) => System.IO.File.ReadAllText(System.IO.Path.Combine(SourceRoot(), relative)).Replace("\r\n", "\n");

    // The desk the game keeps, asked of the wiring rather than the game:
    // the port is made for the session, chosen only when the shared world is open, the requests are
    // said through the session's own `SendNpcDoor`, and a world begun again lets go first.
    static bool GameIsWired()
    {
        var game = Source(System.IO.Path.Combine("Core", "GameNpcDoors.cs"));
        var session = Source(System.IO.Path.Combine("Online", "OnlineSession.Edits.cs"));
        // These are exact, ordinal matches on the game's source text, so a change in spacing or
        // naming there fails the check.
        if (!game.Contains("INpcDoorPort? port = !Online || InStoryPhase ? _npcLocalDoors : NpcSharedDoors();", System.StringComparison.Ordinal))
            return Fail("the shared world's port is chosen outside the shared world");
        if (!game.Contains("new RemoteDoorPort(session.SendNpcDoor, _world,", System.StringComparison.Ordinal))
            return Fail("the remote port does not say its requests through the session's own send");
        if (!game.Contains("() => OnlineInPlay && !InStoryPhase", System.StringComparison.Ordinal))
            return Fail("the remote port is ready outside the world in play");
        if (!game.Contains("if (!ReferenceEquals(_npcRemoteFor, session))", System.StringComparison.Ordinal))
            return Fail("the remote port is not made for the session alone");
        if (!game.Contains("_npcRemoteDoors = null;", System.StringComparison.Ordinal) ||
            !game.Contains("_npcDoorDesk.Use(null);", System.StringComparison.Ordinal))
            return Fail("a world begun again does not let go of the last one's holds");
        // The session must return before sending when not joined, with that check right above the
        // send.
        return session.Contains("if (Now != Phase.Joined) return false;\n\n        SendControl(w => request.Write(w));", System.StringComparison.Ordinal) ||
               Fail("the session says a request when it is not joined");
    }

    // The two ends of the link: a message is not delivered until `Latency` has passed, and the edits
    // a delivered message carries arrive at the far world one message later still — the shared
    // world's response to an edit is not immediate, which is the whole of what this stage adds.
    sealed partial class Link<TWorld> where TWorld : class, NpcDoorsSelfTest.ICountedWorld
    {
        public readonly TWorld Client;
        public readonly TWorld Server;
        public readonly NpcDoorLedger Ledger;
        public System.Func<IEnumerable<DoorBody>> RealBodies = () => [];
        public readonly List<DoorBody> Players = [];            // the shared world's other players
        readonly List<(double At, NpcDoorRequest Request)> _up = [];
        readonly List<(double At, List<(int X, int Y, int Z, BlockType Block)> Edits)> _down = [];
        readonly Dictionary<(int, int, int), NpcDoorLeaf> _leaves = [];
        readonly Dictionary<int, HashSet<int>> _walkers = [];   // walker -> the leaves that walker holds by their own doing
        public readonly List<NpcDoorRequest> Sent = [];
        public readonly List<string> Violations = [];
        public double Latency = 0.1;
        public double Now;
        public bool Deaf;                                        // the client's world takes no delivery while a scene is running
        public int ServerToggles;
        public int UpMessages, DownMessages;
        public readonly List<double> ToggleTimes = [];

        public Link(TWorld client, TWorld server)
        {
            Client = client; Server = server;
            Ledger = new NpcDoorLedger(Server, leaf =>
            {
                // Only a door being shut can close on a body, so the bodies are checked just when
                // the leaf is open before the toggle.
                if (leaf.IsOpen)
                    foreach (var body in RealBodies().Concat(Players))
                        if (Doors.ShutsOnBody(leaf, body.Feet, body.Width, body.Height))
                            Violations.Add($"t={Now:0.00}: the server shut a door on a body at {body.Feet:0.0}");
                Doors.Toggle(Server, leaf);
                ServerToggles++;
                ToggleTimes.Add(Now);
                // The edits are read back from the server's world after the toggle, so the client
                // is sent the door's new blocks, not its old ones, and they arrive one Latency
                // later.
                _down.Add((Now + Latency, [.. leaf.Voxels.Select(c => (c.X, c.Y, c.Z, Server.GetBlock(c.X, c.Y, c.Z)))]));
            }, ServerBodies);
        }

        // What the server has on its books: the players, and the walkers its ledger holds doors for.
        IEnumerable<DoorBody> ServerBodies()
        {
            foreach (var body in Players) yield return body;
            // Walkers the ledger holds doors for are reported at the feet their last request gave,
            // not where they stand now, since that is all the server was told.
            foreach (var (walker, feet) in Ledger.HeldWalkers())
                yield return new DoorBody(feet, Villager.Width, Villager.Height, walker);
        }

        public bool Send(NpcDoorRequest request)
        {
            Sent.Add(request);
            _up.Add((Now + Latency, request));
            return true;
        }

        public void Step(float dt)
        {
            Now += dt;
            for (var i = 0; i < _up.Count; i++)
            {
                // A request whose due time is still ahead is left in place; only those at or past
                // Now are heard, so a message sent this step with Latency zero is heard this step.
                if (_up[i].At > Now) continue;
                Hear(_up[i].Request);
                // Removing at i and stepping i back keeps the loop from skipping the entry that
                // slides into the freed slot.
                _up.RemoveAt(i--);
                UpMessages++;
            }
            // The ledger ticks after the step's requests are heard, so a hold and its renewal are
            // counted before the server decides whether to let a door go.
            Ledger.Tick(Now);
            for (var i = 0; i < _down.Count; i++)
            {
                if (_down[i].At > Now) continue;
                if (Deaf)
                {
                    // While deaf, a due delivery is dropped rather than held, so the client's
                    // world does not change under a running scene.
                    _down.RemoveAt(i--);
                    continue;
                }
                // The edits are this world's already: they are applied without being said
                // (`NpcDoorsSelfTest.Room.Delivering`), in the order the server made them.
                Client.Delivering = true;
                foreach (var (x, y, z, block) in _down[i].Edits) Client.SetBlock(x, y, z, block);
                Client.Delivering = false;
                _down.RemoveAt(i--);
                DownMessages++;
            }
        }
    }

    // A whole desk over a link: one client, one server, a captain for the door it does not touch,
    // and the ends of its own wiring (the two real ones are checked where they are made).
    sealed class Rig
    {
        const int WallX = 12;
        static readonly Vector3 Far3 = new(1e6f, 0, 1e6f);
        public readonly Link<NpcDoorsSelfTest.Room> Link;
        public readonly List<NpcDoorsSelfTest.Walker> Walkers = [];
        public readonly List<string> Violations = [];
        public readonly List<(double When, bool Opened)> Sounds = [];
        public readonly NpcDoorDesk Desk = new();
        public readonly NpcDoorLedger FarLedger;               // the client's own world, for a door beyond the server's reach
        public readonly LocalDoorPort Far;
        public readonly RemoteDoorPort Remote;
        public readonly NpcDoorManners Manners;
        public bool LinkUp = true;
        /// <summary>
        /// The captain stands at x = 8, near the door at x = 12, so the door is within the server's
        /// reach unless a check moves him.
        /// </summary>
        public Vector3 Captain = new(8, 1, 11.5f);
        int _next;

        public Rig(double latency = 0.1, NpcDoorsSelfTest.Room? client = null, NpcDoorsSelfTest.Room? server = null)
        {
            // Both worlds start as rooms with a shut door block, so every check begins with the
            // door shut in each.
            Link = new Link<NpcDoorsSelfTest.Room>(client ?? new NpcDoorsSelfTest.Room(BlockType.Door), server ?? new NpcDoorsSelfTest.Room(BlockType.Door))
            { Latency = latency };
            Link.RealBodies = () => Walkers.Select(w => new DoorBody(w.Person.Feet, Villager.Width, Villager.Height, w.Person));
            FarLedger = new NpcDoorLedger(Link.Client, leaf => Doors.Toggle(Link.Client, leaf),
                () => Walkers.Select(w => new DoorBody(w.Person.Feet, Villager.Width, Villager.Height, w.Person)));
            Far = new LocalDoorPort(FarLedger, Desk);
            // Far is handed to the remote port as the port it falls back to for doors beyond the
            // captain's reach; the sound callback stamps each sound with the desk's clock.
            Remote = new RemoteDoorPort(Link.Send, Link.Client, () => Captain, () => LinkUp, Desk, Far,
                (_, opened) => Sounds.Add((Desk.Now, opened)));
            // The remote port is put in use before Manners is made, so the manners start with the
            // link's port.
            Desk.Use(Remote);
            Manners = new NpcDoorManners(Desk);
        }

        public NpcDoorsSelfTest.Walker Add(Vector3 from, Vector3 to)
        {
            var walker = new NpcDoorsSelfTest.Walker(
                Bystanders.Person(new Belnozo.World.Features.SettlementSite(0, 0, 1, 100, "Testholm", Biome.Plains, float.PositiveInfinity), _next++, Bystanders.Shipped, from), to);
            Walkers.Add(walker);
            return walker;
        }

        public void Step(float dt = Dt)
        {
            // The feet are taken before the step so a crossing of the wall plane can be told from
            // where each walker was and is.
            var before = Walkers.Select(w => w.Person.Feet).ToList();
            // The door's state is also taken before the link steps, because a delivery this step
            // may change it.
            var doorWasShut = Link.Client.IsShut;
            Link.Step(dt);
            Desk.Advance(dt);
            foreach (var walker in Walkers)
            {
                var person = walker.Person;
                // An arrived walker is still updated each step so they keep standing; Far3 is
                // passed as a target they never walk toward.
                if (walker.Arrived) { person.Update(dt, Link.Client, Far3); continue; }
                if (Manners.MayGo(walker.Pass, person, Link.Client, new SingleItemList<Vector3>(walker.To), dt))
                {
                    person.WalkToward(Link.Client, walker.To, TownLife.Stroll, dt);
                    var gap = walker.To - person.Feet;
                    // Arrival is within 0.35 voxels on the ground plane only; height is ignored.
                    if (gap.X * gap.X + gap.Z * gap.Z < 0.35f * 0.35f)
                    {
                        walker.Arrived = true;
                        person.Halt();
                        // Done is called on arrival so the walker's hold is released once, which
                        // OneWalkerOverTheWire counts as exactly one Release.
                        Manners.Done(walker.Pass);
                    }
                    continue;
                }
                person.Halt();
                person.Update(dt, Link.Client, Far3);
            }
            var doorIsShut = Link.Client.IsShut;
            // Never stand inside a door that is shut (everyone clears it while shut), and one
            // never walks through one that has been shut.
            for (var i = 0; i < Walkers.Count; i++)
            {
                var feet = Walkers[i].Person.Feet;
                if (Link.Client.IsShut &&
                    Doors.BodyIn(new DoorLeaf(Link.Client.Cells, true, null), feet, Villager.Width, Villager.Height))
                    Violations.Add($"t={Desk.Now:0.00}: walker {i} is inside a SHUT door at {feet:0.00}");
                // The product of the two offsets from the wall plane (x = 12.5) is negative only
                // when the walker crossed it this step; z between 10 and 13 keeps it to the
                // doorway.
                if ((before[i].X - WallX - 0.5f) * (feet.X - WallX - 0.5f) < 0 && feet.Z > 10 && feet.Z < 13 &&
                    doorWasShut && doorIsShut)
                    Violations.Add($"t={Desk.Now:0.00}: walker {i} went through a SHUT door");
            }
        }

        public void Run(double seconds, System.Func<bool>? until = null)
        {
            // The end is fixed from Desk.Now at the start, so Run(seconds) steps about seconds /
            // Dt times; 30 s at 1/60 s is 1800 steps.
            var end = Desk.Now + seconds;
            while (Desk.Now < end)
            {
                Step();
                // The condition is tested after each step, so a Run returns as soon as it holds
                // and never steps past it.
                if (until is not null && until()) return;
            }
        }

        public List<string> AllViolations() => [.. Violations, .. Link.Violations];
    }
}
