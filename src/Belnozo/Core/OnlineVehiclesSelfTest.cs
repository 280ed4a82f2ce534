/*
 * Runs the online vehicle self-test and returns how many checks failed. Each group method adds up
 * the 0-or-1 results of `Check`, and `Run` adds up the groups. The checks cover several things:
 * they round-trip messages through a LiteNetLib writer and reader, drive `VehicleKeeper` and
 * `RemoteVehicles` the way the game would (messages go in through `Feed`, and `Sync` then applies
 * them at a given clock), and step `OnlineSession`'s ride reconciliation frame by frame. They also
 * sample `MachineEffects` plans and HUD plates, judge bench orders, and search the game's own
 * source text for exact lines and their order. The one piece of shared state is the static
 * `VehicleDatabase.Resolve`: every call to `Machines()` overwrites it, and `Run` puts the saved
 * resolver back when it finishes.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The online ride's checks (PRD 38): the wire, the book sharing machines out,
/// the keeper's rule about a rider's account, the ride being steered by what the
/// server says, the pilot being seated for the renderer, and what the single
/// player's scene already did, which has to stay what it was.
/// </summary>
public static class OnlineVehiclesSelfTest
{
    /// <summary>The 60 Hz step the machines' effects are run at in these checks.</summary>
    private const float Frame60 = 1f / 60f;

    /// <summary>
    /// Runs each group in a fixed order and returns the total number of failed checks, so zero
    /// means every check passed. The order only decides the order in which the results are printed.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        // The resolver is saved because every group that calls `Machines()` points the static
        // resolver at its own database. The `finally` puts the saved one back even when a group
        // throws outside a `Check`, so a test database does not outlive the run.
        Func<string, VehicleBlueprint?> saved = VehicleDatabase.Resolve;
        try
        {
            failures += WireChecks();
            failures += KeeperChecks();
            failures += BookChecks();
            failures += SessionChecks();
            failures += RideNumbersChecks();
            failures += EffectsChecks();
            failures += PlateChecks();
            failures += BenchChecks();
            failures += WiringChecks();
        }
        finally
        {
            // Restoring here, and not after the last group, also covers the case where a group
            // throws while reading a source file outside a `Check`.
            VehicleDatabase.Resolve = saved;
        }
        return failures;
    }

    /// <summary>
    /// Prints the line and returns false, so a test can end with `condition || Say(...)`. The
    /// message prints only when the condition is false, and the lambda still returns false. Because
    /// `&amp;&amp;` binds tighter than `||`, a whole chain `a &amp;&amp; b &amp;&amp; c ||
    /// Say(...)` works the same way.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one named test and turns its result into 0 for pass or 1 for fail, which the groups add
    /// up. A test that throws counts as a failure rather than stopping the run.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception e)
        {
            // The exception's type and message are printed before the FAIL line, so the detail
            // appears just above the name of the check that threw.
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            ok = false;
        }
        // Every check prints exactly one pass or FAIL line. Any lines a test printed through `Say`
        // appear above it.
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Writes one message, copies its bytes into a fresh reader and reads off the first byte as the
    /// message id. This leaves the reader at the start of the body, which is where each message
    /// type's `Read` is called once a listener has taken the id. Checking `AvailableBytes == 0`
    /// afterwards shows that `Read` took exactly what `Write` put down.
    /// </summary>
    private static (byte Id, NetDataReader Reader) Wire(Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        var r = new NetDataReader(w.CopyData());
        return (r.GetByte(), r);
    }

    /// <summary>
    /// Counts the bytes a write produces, including the id byte the message writes for itself. The
    /// size checks below compare against this count.
    /// </summary>
    private static int Size(Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        return w.Length;
    }

    /// <summary>
    /// The source tree beside the built tree, found by climbing to the
    /// solution file, so the wiring is checked against the text that runs.
    /// </summary>
    private static string SourceRoot()
    {
        // Walks up from the build output folder until it finds the folder holding Belnozo.slnx.
        // If no such folder exists on the way to the root, dir ends up null and the path is built
        // under the current directory instead, so a wiring check then fails on a missing file
        // rather than on a null.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
        {
            dir = dir.Parent;
        }
        // The `src/Belnozo` part is added here, so `Source("Core", "Game.cs")` reads
        // `src/Belnozo/Core/Game.cs` under the folder found above.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Line endings are turned into plain `\n` because several wiring checks cut fixed-length
    /// windows of characters after a marker (`Substring(summon, 200)`, `Within(game, update,
    /// 600)`). With CRLF files those windows would cover less text and could miss the line they
    /// look for.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine(new[] { SourceRoot() }.Concat(path).ToArray()))
            .Replace("\r\n", "\n");

    /// <summary>The machines from the game's own files, resolution pointed at them.</summary>
    private static VehicleDatabase Machines()
    {
        // Every group that needs machines builds its own database from the game's vehicle files,
        // so the checks run against the same stock car, boat, plane and balloon the game ships.
        var db = new VehicleDatabase(Paths.Vehicles);
        db.Load();
        // The test resolver first looks a design up by its exact id. Failing that, it treats the
        // name as a `VehicleKind` without regard to case, so "car" or "boat" resolves to the stock
        // machine of that kind. A name such as "made-car_0a1b2c" matches neither and resolves to
        // null, which is how the book checks get a machine that has to wait for its drawing.
        VehicleDatabase.Resolve = name =>
        {
            var found = db.Find(name);
            return found is not null ? found
                : Enum.TryParse(name, ignoreCase: true, out VehicleKind kind) ? db.ForKind(kind) : null;
        };
        return db;
    }

    // -----------------------------------------------------------------------
    // The wire.
    // -----------------------------------------------------------------------

    private static int WireChecks()
    {
        var failures = 0;

        // Pins the package's message ids to the 70–79 band, with 78 and 79 reserved. It also pins
        // which way each message travels: Appeared, State, Answer and RideState are the client's
        // to read, while Request and DesignAsk are not. The last clause says the book
        // (`RemoteVehicles`) takes the Design message, which carries a drawing, but not a Request.
        failures += Check("the package owns message ids 70-79 and handles no other package's; 78-79 are held;"
            + " the server's own messages are the client's to read and the requests are not", () =>
        {
            // Appeared and DesignAsk are two of the package's own ids, while `AchievementState`
            // and `Inputs` are ids from elsewhere in `Msg`. The scan below casts every byte value
            // from 0 to 69 and from 80 to 255 (`Range(80, 176)` ends at 255) to `Msg`, so any true
            // answer outside 70–79 fails the check.
            if (!VehMsg.Handles(VehMsg.Appeared) || !VehMsg.Handles(VehMsg.DesignAsk) || VehMsg.Handles(Msg.AchievementState)
                || VehMsg.Handles(Msg.Inputs))
            {
                return false;
            }
            // Nothing outside the package's own range.
            if (Enumerable.Range(0, 70).Any(id => VehMsg.Handles((Msg)(byte)id))
                || Enumerable.Range(80, 176).Any(id => VehMsg.Handles((Msg)(byte)id)))
            {
                return false;
            }
            // What a client reads and what it does not.
            return VehMsg.ForClient(VehMsg.Appeared) && VehMsg.ForClient(VehMsg.State)
                && VehMsg.ForClient(VehMsg.Answer) && VehMsg.ForClient(VehMsg.RideState)
                && !VehMsg.ForClient(VehMsg.Request) && !VehMsg.ForClient(VehMsg.DesignAsk)
                && !RemoteVehicles.Handles(VehMsg.Request) && RemoteVehicles.Handles(VehMsg.Design);
        });

        failures += Check("RideState carries the frame it answers and the machine's airspeed (or headway)"
            + " and nose whole, in thirteen bytes; a message cut short throws and takes nothing", () =>
        {
            // The values round-trip exactly because 17.625 is 17 + 5/8 and −0.375 is −3/8, both
            // exact in binary floating point, so the equality tests below are fair. An `AckSeq`
            // above 65535 shows the frame number is not cut down to two bytes on the wire.
            var m = new VehicleRideState { AckSeq = 123456, Speed = 17.625f, Pitch = -0.375f };
            var (id, r) = Wire(m.Write);
            var back = VehicleRideState.Read(r);
            // Besides the field values, this checks that the first byte is the RideState id and
            // that no bytes are left over, so `Write` and `Read` agree on the layout.
            if (id != (byte)VehMsg.RideState || back.AckSeq != 123456 || back.Speed != 17.625f
                || back.Pitch != -0.375f || r.AvailableBytes != 0)
            {
                return Say("    the message did not come back whole");
            }
            // Thirteen bytes is what an id byte, a four-byte unsigned frame number and two
            // four-byte floats take together, so nothing else travels in the message.
            if (Size(m.Write) != 13)
            {
                return Say($"    {Size(m.Write)} bytes, not thirteen");
            }
            // The cut-short message holds only the id and a frame number, so `Read` runs out of
            // bytes before the speed. Any exception type counts as a pass, because the check only
            // asks that a short message is not read as a whole one.
            var cut = Wire(w => { w.Put((byte)VehMsg.RideState); w.Put(5u); }).Reader;
            try
            {
                VehicleRideState.Read(cut);
                return Say("    a cut-short RideState was read");
            }
            catch (Exception)
            {
                return true;
            }
        });

        failures += Check("Appeared, Gone, Design, Request, Answer and DesignAsk come back as they went", () =>
        {
            // Three flags are set together so that a lost bit would show, and the position's parts
            // (1.5, 64, −20.25) are exact in binary, so the vector can be compared with `!=`.
            var appeared = new VehicleAppeared
            {
                NetId = 7,
                Design = "my-sloop_ab12cd",
                Kind = VehicleKind.Boat,
                Owner = "DECKHAND12",
                Flags = VehicleFlags.Afloat | VehicleFlags.Mine | VehicleFlags.Fresh,
                Position = new Vector3(1.5f, 64f, -20.25f),
                Facing = 1.25f,
            };
            var (id, r) = Wire(appeared.Write);
            var back = VehicleAppeared.Read(r);
            if (id != (byte)VehMsg.Appeared || back.NetId != 7 || back.Design != "my-sloop_ab12cd"
                || back.Kind != VehicleKind.Boat || back.Owner != "DECKHAND12" || back.Flags != appeared.Flags
                || back.Position != appeared.Position || back.Facing != 1.25f || r.AvailableBytes != 0)
            {
                return Say("    Appeared");
            }

            // Gone carries the machine number and the reason; `PutAway` is one of the
            // `VehicleGoneReason` values.
            var gone = new VehicleGone { NetId = 9, Reason = VehicleGoneReason.PutAway };
            (id, r) = Wire(gone.Write);
            var backGone = VehicleGone.Read(r);
            if (id != (byte)VehMsg.Gone || backGone.NetId != 9 || backGone.Reason != VehicleGoneReason.PutAway)
            {
                return Say("    Gone");
            }

            // The packed drawing is compared byte by byte with `SequenceEqual`, because comparing
            // two arrays with `==` would compare references, not contents.
            var design = new VehicleDesignMsg { Id = "x", Packed = [1, 2, 3, 4] };
            (id, r) = Wire(design.Write);
            var backDesign = VehicleDesignMsg.Read(r);
            if (id != (byte)VehMsg.Design || backDesign.Id != "x"
                || !backDesign.Packed.SequenceEqual((byte[])[1, 2, 3, 4]))
            {
                return Say("    Design");
            }

            // A request names only a sequence number, what is asked and the machine number; the
            // session check later pins that this is all a request carries.
            var request = new VehicleRequest { Seq = 12, Kind = VehicleAsk.Mount, NetId = 33 };
            (id, r) = Wire(request.Write);
            var backRequest = VehicleRequest.Read(r);
            if (id != (byte)VehMsg.Request || backRequest.Seq != 12 || backRequest.Kind != VehicleAsk.Mount
                || backRequest.NetId != 33)
            {
                return Say("    Request");
            }

            // An answer carries its own sequence number, so the game can match it to the request
            // it answers, plus a line of text to show the player.
            var answer = new VehicleAnswer
            {
                Seq = 12, Kind = VehicleAnswerKind.Ejected, NetId = 0, Line = "THROWN FROM THE MOTOR CAR",
            };
            (id, r) = Wire(answer.Write);
            var backAnswer = VehicleAnswer.Read(r);
            if (id != (byte)VehMsg.Answer || backAnswer.Seq != 12 || backAnswer.Kind != VehicleAnswerKind.Ejected
                || backAnswer.Line != "THROWN FROM THE MOTOR CAR")
            {
                return Say("    Answer");
            }

            var ask = new VehicleDesignAsk { Id = "my-sloop_ab12cd" };
            (id, r) = Wire(ask.Write);
            // The last round trip returns its own result: true if DesignAsk came back, and
            // otherwise `Say` prints the name and returns false.
            return (id == (byte)VehMsg.DesignAsk && VehicleDesignAsk.Read(r).Id == "my-sloop_ab12cd")
                || Say("    DesignAsk");
        });

        failures += Check("a pose keeps its place and facing exactly and its nose, speed and throttle to the byte;"
            + " the flags come back whole", () =>
        {
            // The pose mixes values that must come back exactly (position 100.5, 70, −3 and facing
            // −2) with pitch, speed and throttle, which the check lets come back only
            // approximately.
            var pose = new VehiclePose
            {
                NetId = 4, Position = new Vector3(100.5f, 70f, -3f), Facing = -2f, Pitch = 0.6f,
                Speed = 33f, Throttle = 0.5f,
                Flags = VehicleFlags.Ridden | VehicleFlags.Airborne | VehicleFlags.Burning,
            };
            NetDataReader r = Wire(w =>
            {
                // The second pose is made with `with`, which copies the first pose and changes
                // only its number and a negative speed, so the sign of a speed is checked as well.
                // The trailing `0, 2` are the start index and the count passed to `Write`.
                VehicleStateMsg.Write(w, [pose, pose with { NetId = 5, Speed = -2.5f }], 0, 2);
            }).Reader;
            var poses = VehicleStateMsg.Read(r);
            // The tolerances give how much each packed field may lose: pitch within 0.01, speed
            // within 0.2 and throttle within 0.005. Position and facing are compared exactly. The
            // second pose's speed, −2.5, must keep its sign within the same 0.2.
            return poses.Count == 2 && poses[0].NetId == 4 && poses[0].Position == pose.Position
                && poses[0].Facing == -2f && MathF.Abs(poses[0].Pitch - 0.6f) < 0.01f
                && MathF.Abs(poses[0].Speed - 33f) < 0.2f && MathF.Abs(poses[0].Throttle - 0.5f) < 0.005f
                && poses[0].Flags == pose.Flags && MathF.Abs(poses[1].Speed - -2.5f) < 0.2f
                || Say($"    {poses.Count} poses");
        });

        // Ties the size of a pose to the figure the host budgets with, 32 bytes, and the size of a
        // full State message to 900 bytes.
        failures += Check("a pose takes no more than the bytes the host counts it at, and a full State"
            + " message fits a datagram", () =>
        {
            var pose = new VehiclePose { NetId = 4, Position = new Vector3(1f, 2f, 3f), Facing = 1f };
            var one = Size(w => pose.Write(w));
            // Twenty-four poses is the most a State message carries, as the next check shows. At
            // 32 bytes each that is 768 bytes before the header, which leaves room under 900.
            var full = Size(w => VehicleStateMsg.Write(
                w, Enumerable.Repeat(pose, 24).ToList(), 0, 24));
            return one <= 32 && full <= 900
                || Say($"    a pose is {one} bytes (counted at 32), a full message {full}");
        });

        failures += Check("a State of more poses than the limit is read to the limit, and a pose at a"
            + " place that is not a number is not kept", () =>
        {
            // Forty poses, more than a State may carry, with each pose's x set to its index so the
            // poses are easy to tell apart.
            var poses = Enumerable.Range(0, 40)
                .Select(i => new VehiclePose { NetId = i, Position = new Vector3(i, 0f, 0f) }).ToList();
            var back = VehicleStateMsg.Read(Wire(w =>
            {
                // The header is written by hand with a count byte of 40, because the message's own
                // `Write` might cap the count. This way `Read` itself faces a count above its
                // limit and has to stop at 24.
                w.Put((byte)VehMsg.State);
                w.Put((byte)40);
                foreach (VehiclePose p in poses) p.Write(w);
            }).Reader);
            // A pose at NaN sits before a valid one. Getting exactly one pose back, and it being
            // number 2, shows that `Read` drops the bad pose and carries on reading the rest of
            // the message.
            var kept = VehicleStateMsg.Read(Wire(w =>
            {
                VehicleStateMsg.Write(w,
                [
                    new VehiclePose { NetId = 1, Position = new Vector3(float.NaN, 0f, 0f) },
                    new VehiclePose { NetId = 2, Position = new Vector3(1f, 0f, 0f) },
                ], 0, 2);
            }).Reader);
            // 24 is the read limit. `kept[0].NetId == 2` makes sure the NaN pose is the one
            // dropped, not the valid one.
            return back.Count == 24 && kept.Count == 1 && kept[0].NetId == 2
                || Say($"    {back.Count} read, {kept.Count} kept");
        });

        failures += Check("a machine of a kind this build does not know is a car; a message cut short throws"
            + " and takes nothing", () =>
        {
            var back = VehicleAppeared.Read(Wire(w =>
            {
                // The Appeared message is built field by field in the order this check expects
                // `Read` to take them: number, design, a kind byte of 200 that no `VehicleKind`
                // uses, owner, flags, position and facing.
                w.Put((byte)VehMsg.Appeared); w.Put(1); w.Put("x");
                w.Put((byte)200); w.Put("o"); w.Put((byte)0);
                NetVectors.PutVector(w, Vector3.Zero); w.Put(0f);
            }).Reader);
            // An unknown kind byte does not throw; it falls back to a car, so a machine from a
            // newer build can still be shown.
            if (back.Kind != VehicleKind.Car)
            {
                return Say("    a kind of 200 was not a car");
            }
            // This message holds only the id and a number, so reading the design string runs out
            // of bytes. Any exception counts as the pass.
            var cut = Wire(w => { w.Put((byte)VehMsg.Appeared); w.Put(1); }).Reader;
            try
            {
                VehicleAppeared.Read(cut);
                return Say("    a cut-short Appeared was read");
            }
            catch (Exception)
            {
                return true;
            }
        });

        failures += Check("the input flags the ride adds sit above the old ones and change none of them;"
            + " a frame carries them whole", () =>
        {
            // Sets old and new flag bits together with the other frame fields. If adding the
            // ride's flags had moved any of the old bits, the comparison below would fail.
            var frame = new InputFrame
            {
                Seq = 5, Dt = 0.016f,
                Flags = InputFlags.Sprint | InputFlags.Face | InputFlags.Ahead | InputFlags.FreeLook,
                FaceYaw = 1f, Pitch = 0.2f,
            };
            var w = new NetDataWriter();
            frame.Write(w);
            var back = InputFrame.Read(new NetDataReader(w.CopyData()));
            // The frame must be the same size with these flags as with none, so the flags field
            // has a fixed width and the ride's bits add no bytes to every frame.
            return back.Flags == frame.Flags
                && Size(f => frame.Write(f)) == Size(f => (frame with { Flags = InputFlags.None }).Write(f))
                || Say("    the frame changed size or flags");
        });

        failures += Check("a pose aboard a machine carries how the body sits, the nose and the machine;"
            + " a pose on foot carries none of it (the bytes it always did)", () =>
        {
            var walking = new RemotePose
            {
                NetId = 3, Position = new Vector3(1f, 2f, 3f), Clip = "",
                Flags = PoseFlags.None,
            };
            // `with` copies the walking pose and adds only the riding fields, so any difference in
            // size comes from those fields alone.
            var riding = walking with
            {
                Flags = PoseFlags.Riding, RideSeat = 2, RidePitch = 0.4f, RideVehicle = 77,
            };
            var w = new NetDataWriter();
            riding.Write(w);
            var r = new NetDataReader(w.CopyData());
            var back = RemotePose.Read(r);
            // Riding adds exactly nine bytes and walking adds none, so a pose on foot stays the
            // size it was. The read-back also has to take every byte, leaving `AvailableBytes` at
            // zero.
            return Size(riding.Write) == Size(walking.Write) + 9
                && back.Flags == PoseFlags.Riding && back.RideSeat == 2
                && MathF.Abs(back.RidePitch - 0.4f) < 1e-6f && back.RideVehicle == 77 && r.AvailableBytes == 0
                || Say($"    {Size(riding.Write)} against {Size(walking.Write)}");
        });

        return failures;
    }

    // -----------------------------------------------------------------------
    // The keeper's own behaviour, unchanged.
    // -----------------------------------------------------------------------

    /// <summary>A car of the game's own, placed for the named player (PRD 38 D).</summary>
    private static Vehicle PlaceCar(VehicleKeeper keeper, VehicleDatabase db, Vector3 at, long owner = 0L) =>
        owner != 0L
            ? keeper.PlaceOwned(db.ForKind(VehicleKind.Car), at, 0f, keeper.TakeId(), owner, "O" + owner)
            : keeper.Place(db.ForKind(VehicleKind.Car), at, 0f, scenery: false);

    /// <summary>
    /// The keeper checks share one database. `PlaceCar` places an owned car through `PlaceOwned`,
    /// with a fresh id and the name "O" plus the owner's number (owner 7 becomes "O7"), or an
    /// unowned one through `Place` when the owner is 0.
    /// </summary>
    private static int KeeperChecks()
    {
        var failures = 0;
        // Loading the database here also points the static resolver at it until `Run` restores the
        // old one.
        var db = Machines();

        failures += Check("a machine with an owner is climbed into by that account alone: the keeper reaches"
            + " a machine that is its pilot's or nobody's, never another's - and never one a client marked LOCKED",
            () =>
        {
            // Both keepers are built over one fleet, so each sees machines the other placed, as
            // two players' keepers on one server would. `PilotId` is the account each keeper acts
            // for.
            var fleet = new VehicleFleet();
            var keeperA = new VehicleKeeper(db, fleet) { PilotId = 7L };
            var keeperB = new VehicleKeeper(db, fleet) { PilotId = 8L };
            Vehicle mine = keeperA.PlaceOwned(db.ForKind(VehicleKind.Car), new Vector3(10f, 64f, 10f), 0f,
                                              keeperA.TakeId(), ownerId: 7, ownerName: "SEVEN");
            // One unit along x from the car, well within reach, so only ownership decides whether
            // the car is reachable.
            var near = new Vector3(11f, 64f, 10f);
            if (keeperA.Reachable(near) != mine)
            {
                return Say("    the owner did not reach their own machine");
            }
            // The same car, seen from the same spot, is out of reach for the keeper whose pilot is
            // account 8.
            if (keeperB.Reachable(near) is not null)
            {
                return Say("    another account reached it");
            }
            // A machine nobody owns is anybody's to take.
            Vehicle nobodys = PlaceCar(keeperA, db, new Vector3(30f, 64f, 30f), owner: 0L);
            // An account that owns nothing, on a third keeper over the same fleet, still reaches
            // the unowned car.
            var keeperC = new VehicleKeeper(db, fleet) { PilotId = 99L };
            if (keeperC.Reachable(new Vector3(31f, 64f, 30f)) != nobodys)
            {
                return Say("    a machine nobody owns was not anybody's");
            }
            // A machine the owner locked can be climbed into by nobody at all.
            mine.Locked = true;
            // Once the car is locked, even its owner's keeper finds nothing in reach.
            return keeperA.Reachable(near) is null || Say("    a locked machine was reached");
        });

        failures += Check("two keepers over one fleet see each other's machines; each rider is aboard one machine,"
            + " a machine has one rider, and ids are never shared", () =>
        {
            var fleet = new VehicleFleet();
            var keeperA = new VehicleKeeper(db, fleet) { PilotId = 1L };
            var keeperB = new VehicleKeeper(db, fleet) { PilotId = 2L };
            // Both ids come from `TakeId` on two different keepers over one fleet, and they must
            // differ. Both keepers' `All` must count both machines, so `All` lists the whole
            // fleet.
            Vehicle carA = PlaceCar(keeperA, db, new Vector3(0f, 64f, 0f), owner: 1L);
            var carB = PlaceCar(keeperB, db, new Vector3(2f, 64f, 0f), owner: 2L);
            if (carA.Id == carB.Id || keeperA.All.Count != 2 || keeperB.All.Count != 2)
            {
                return Say("    ids or lists");
            }
            var playerA = new Player { Position = new Vector3(0.5f, 64f, 0f) };
            var playerB = new Player { Position = new Vector3(2.5f, 64f, 0f) };
            // A successful mount must show on both sides: the keeper's `Riding` and the machine's
            // `Ridden`.
            if (!keeperA.Mount(playerA, carA) || keeperA.Riding != carA || !carA.Ridden)
            {
                return Say("    A did not mount");
            }
            // A again, onto the other machine, is refused.
            if (keeperA.Mount(playerA, carB))
            {
                return Say("    a rider climbed into a second machine");
            }
            // B on A's machine is refused; on their own it is not.
            if (keeperB.Mount(playerB, carA))
            {
                return Say("    B climbed into A's ridden machine");
            }
            if (!keeperB.Mount(playerB, carB) || keeperB.Riding != carB)
            {
                return Say("    B did not mount their own");
            }
            // A's dismount must clear A's side only; B's keeper still shows B riding car B.
            keeperA.Dismount(playerA);
            return keeperA.Riding is null && !carA.Ridden && keeperB.Riding == carB
                || Say("    dismounting changed the other keeper");
        });

        failures += Check("Interact is a Dismount when aboard and a reach-and-Mount when not (single-player's"
            + " press is what it was), and a dismount in the air is refused LAND FIRST", () =>
        {
            // The keeper is built without a fleet, the way single-player builds it.
            var keeper = new VehicleKeeper(db);
            Vehicle car = PlaceCar(keeper, db, new Vector3(0f, 64f, 0f));
            var player = new Player { Position = new Vector3(1f, 64f, 0f) };
            var lines = new List<string>();
            // Lines the keeper announces are collected so the check can see the refusal text.
            keeper.Announce += lines.Add;
            // When the rider is not aboard, Interact reaches for the car one unit away and mounts
            // it.
            if (!keeper.Interact(player, aground: true) || keeper.Riding != car)
            {
                return Say("    E did not climb in");
            }
            // When the rider is aboard but not on the ground, Interact still returns true, meaning
            // it dealt with the press, but the rider stays aboard and the keeper announces "LAND
            // FIRST".
            if (!keeper.Interact(player, aground: false) || keeper.Riding != car || !lines.Contains("LAND FIRST"))
            {
                return Say("    E in the air stepped off");
            }
            // Aboard and on the ground, Interact steps the rider off, and the keeper, the car and
            // the player all show it.
            if (!keeper.Interact(player, aground: true) || keeper.Riding is not null || car.Ridden || player.Riding)
            {
                return Say("    E aboard did not step off");
            }
            // Four hundred units away there is nothing in reach, so Interact returns false and the
            // press is left unhandled.
            var far = new Player { Position = new Vector3(400f, 64f, 0f) };
            return !keeper.Interact(far, aground: true) || Say("    E far from any machine was taken");
        });

        failures += Check("a machine placed for the server carries its number, its owner and no gust's shove;"
            + " one a game was told of carries the server's number, is REMOTE, and is locked unless it is the"
            + " player's", () =>
        {
            var keeper = new VehicleKeeper(db);
            // Placed for the server with the given number 41, owner 5 and name "FIVE". Such a
            // machine is not remote, not scenery and not pushed by gusts.
            Vehicle theirs = keeper.PlaceOwned(
                db.ForKind(VehicleKind.Boat), Vector3.Zero, 0f, 41, 5L, "FIVE");
            // A machine the server told of: the 90 is the server's number, while the keeper gives
            // it a local id of its own, which the check requires to differ from 90.
            Vehicle remote = keeper.PlaceRemote(
                db.ForKind(VehicleKind.Car), Vector3.One, 0f, 90, mine: false, ownerName: "SOMEONE");
            Vehicle ours = keeper.PlaceRemote(
                db.ForKind(VehicleKind.Car), Vector3.UnitX * 40f, 0f, 91, mine: true, ownerName: "ME");
            // `FindNet` looks machines up by the server's number. It finds 90, but 0 or an unknown
            // number give null. `Summoned(Car)` returns the machine marked `mine`, not the other
            // player's car.
            if (theirs.Id != 41 || theirs.NetId != 41 || theirs.OwnerId != 5L
                || theirs.OwnerName != "FIVE" || theirs.GustPushes || theirs.Scenery || theirs.Remote
                || remote.NetId != 90 || !remote.Remote || !remote.Locked || remote.GustPushes
                || remote.Id == 90 || ours.Locked || keeper.FindNet(90) != remote || keeper.FindNet(0) is not null
                || keeper.FindNet(12345) is not null || keeper.Summoned(VehicleKind.Car) != ours)
            {
                return Say($"    {keeper.Summoned(VehicleKind.Car)?.NetId}");
            }
            return true;
        });

        failures += Check("a gust shoves a sailing boat in single-player and does not online: the same boat,"
            + " the same wind, the same gust - one with GustPushes off keeps the way it had", () =>
        {
            // The two boats differ only in `GustPushes`, so any difference in headway between them
            // comes from the gust.
            Vehicle pushes = GustingBoat(db, true);
            Vehicle steady = GustingBoat(db, false);
            var headway = 14f;
            var gusted = 0f;
            var steadyHeadway = 0f;
            var seen = false;
            // At most 2400 frames, forty seconds at 60 Hz, which gives a gust time to come. The
            // loop stops early once the difference shows.
            for (var i = 0; i < 2400; i++)
            {
                // Both boats get the same wind, (6, 0), on every frame, and both sail with the
                // same arguments, so they see the same weather.
                pushes.Trim(Frame60, new Vector2(6f, 0f), true);
                steady.Trim(Frame60, new Vector2(6f, 0f), true);
                pushes.Sail(Frame60, true, false, false, headway);
                steady.Sail(Frame60, true, false, false, headway);
                // Once the pushed boat's gust passes 0.5, both headways are sampled. The loop
                // breaks as soon as the pushed boat is more than 0.05 ahead.
                if (pushes.Gust > 0.5f)
                {
                    seen = true;
                    gusted = pushes.Headway;
                    steadyHeadway = steady.Headway;
                    if (gusted > steadyHeadway + 0.05f)
                    {
                        break;
                    }
                }
            }
            // `steady.Gust > 0` shows the gust still blows for the boat with `GustPushes` off.
            // Only its shove on headway is turned off, not the gust itself.
            return seen && gusted > steadyHeadway + 0.05f && steady.Gust > 0f
                || Say($"    gusted {seen}, shoved {gusted:F2}, steady {steadyHeadway:F2}");
        });

        failures += Check("a body is seated on a machine by one rule for the server and the renderer:"
            + " the perch is the seat mark where the machine stands, lowered for a sitting rider and not for"
            + " a standing one; getting off puts the body back on its feet", () =>
        {
            VehicleKeeper keeper = new(db);
            Vehicle car = keeper.Place(db.ForKind(VehicleKind.Car), new Vector3(100f, 70f, 100f), 0.7f, false);
            Vehicle balloon = keeper.Place(db.ForKind(VehicleKind.Balloon), new Vector3(100f, 70f, 100f), 0.7f, false);
            // The seat mark is taken into the world using the drawn position, facing, pitch and
            // bank, the same transform the renderer uses for the machine.
            Vector3 seat = VehicleRig.WorldPointOf(car.Machine,
                new Vector3(car.Machine.SeatX, car.Machine.SeatY, car.Machine.SeatZ),
                car.DrawnPosition, car.Facing, car.Pitch, car.Bank);
            // The perch is computed from the default rider scale, the scale the server uses when
            // it has no body to measure.
            Vector3 perch = VehicleKeeper.PerchOf(car, VehicleKeeper.DefaultRiderScale);
            var player = new Player();
            VehicleKeeper.SeatBody(player, car, VehicleKeeper.DefaultRiderScale);
            // For a car, the seated perch must equal the body's recorded perch, sit lower than the
            // seat mark and share its x to within 1e-4.
            var seated = player.Ride == RidePose.Seated && player.RidePerch == perch
                && perch.Y < seat.Y && MathF.Abs(perch.X - seat.X) < 1e-4f;
            // A standing rider keeps its feet on the deck - the seat mark
            // only lowers a seated rider.
            VehicleKeeper.SeatBody(player, balloon, VehicleKeeper.DefaultRiderScale);
            Vector3 standAt = VehicleRig.WorldPointOf(balloon.Machine,
                new Vector3(balloon.Machine.SeatX, balloon.Machine.SeatY, balloon.Machine.SeatZ),
                balloon.DrawnPosition, balloon.Facing, balloon.Pitch, balloon.Bank);
            // For the balloon, the body stands with its perch exactly on the seat mark, so no
            // lowering was applied.
            var standing = player.Ride == RidePose.Standing && player.RidePerch == standAt;
            // Off the machine, the pose over.
            VehicleKeeper.SeatBody(player, null, VehicleKeeper.DefaultRiderScale);
            return seated && standing && player.Ride == RidePose.None && player.RidePerch is null
                && player.RideBank == 0f && player.RidePitch == 0f
                || Say($"    seated {seated}, standing {standing}");
        });

        failures += Check("a machine nobody here is steering takes the server's word: a boat her headway and"
            + " whether she floats, an aeroplane her airspeed, nose and wheels, a car its throttle - and the"
            + " wheels roll by the ground it covered", () =>
        {
            var keeper = new VehicleKeeper(db);
            Vehicle boat = keeper.PlaceRemote(
                db.ForKind(VehicleKind.Boat), Vector3.Zero, 0f, 1, mine: false, ownerName: "X");
            Vehicle plane = keeper.PlaceRemote(
                db.ForKind(VehicleKind.Plane), Vector3.Zero, 0f, 2, mine: false, ownerName: "X");
            Vehicle car = keeper.PlaceRemote(
                db.ForKind(VehicleKind.Car), Vector3.Zero, 0f, 3, mine: false, ownerName: "X");
            // The arguments are position, facing, pitch, speed and throttle, then six flags. The
            // boat gets speed 7.5 and throttle 0.4, with its first two flags (ridden and afloat,
            // as the check expects) set.
            boat.ApplyRemote(new Vector3(5f, 64f, 6f), 1f, 0f, 7.5f, 0.4f, true, true, false, false, false, false);
            // The plane gets a pitch of 0.3 and a speed of 22, which must show up as its airspeed,
            // and its first and fourth flags set; the check then expects it to be airborne.
            plane.ApplyRemote(new Vector3(5f, 90f, 6f), 1f, 0.3f, 22f, 0.6f, true, false, false, true, false, false);
            // The car gets no speed, only a throttle of 0.7, which must come through unchanged.
            car.ApplyRemote(new Vector3(5f, 64f, 6f), 1f, 0f, 0f, 0.7f, true, false, false, false, false, false);
            // The wheel roll is noted before `Advance`, so the check sees the wheels turn because
            // of the ground covered and not because of the server's numbers.
            float roll = car.Roll;
            // `Advance` moves the car 0.1 seconds at speed 3 with the keeper's wheel radius. Its
            // `Roll` must change and its `Whirl` must no longer be zero.
            car.Advance(0.1f, 3f, VehicleKeeper.WheelRadiusVoxels);
            return boat.Headway == 7.5f && boat.Afloat && boat.Ridden && boat.Position.X == 5f
                && plane.Airspeed == 22f && MathF.Abs(plane.Pitch - 0.3f) < 1e-6f && plane.Airborne
                && car.Throttle == 0.7f && car.Roll != roll && car.Whirl != 0f
                || Say($"    {boat.Headway} {plane.Airspeed} {car.Roll}");
        });

        return failures;
    }

    /// <summary>A still, afloat boat, shoved by gusts or not.</summary>
    private static Vehicle GustingBoat(VehicleDatabase db, bool pushes)
    {
        // Each boat gets a fresh keeper of its own, so the two boats share only the database, not
        // a fleet or any state.
        var keeper = new VehicleKeeper(db);
        Vehicle boat = keeper.Place(db.ForKind(VehicleKind.Boat), Vector3.Zero, 0f, false);
        boat.GustPushes = pushes;
        // Set afloat by hand because the boat is placed at the origin without any water check.
        boat.Afloat = true;
        return boat;
    }

    // -----------------------------------------------------------------------
    // The book.
    // -----------------------------------------------------------------------

    /// <summary>Feed one message to the book as a listener would read it off the wire.</summary>
    private static void Feed(RemoteVehicles book, double clock, Action<NetDataWriter> write)
    {
        // `Wire` has already taken the id byte, so the book gets the id as a `Msg` plus a reader
        // at the message body. The clock is the arrival time the book is told the message came at.
        var (id, reader) = Wire(write);
        book.Receive((Msg)id, reader, clock);
    }

    private static int BookChecks()
    {
        var failures = 0;
        // The book checks resolve "car" and "boat" to the stock machines through the resolver
        // `Machines` installs.
        var db = Machines();

        failures += Check("an announcement stands up a machine of the game's own class: remote, under the"
            + " server's number, locked unless it is the player's, where it was told - and the game is told"
            + " it came, and whether it was fresh", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            var seen = new List<(int NetId, bool Fresh)>();
            // Both announcements arrive at clock 1.0. The first has no flags, so it is neither the
            // player's nor fresh.
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "car", Kind = VehicleKind.Car, Owner = "SOMEONE",
                Position = new Vector3(10f, 64f, 20f), Facing = 0.5f,
            }.Write(w));
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 6, Design = "boat", Kind = VehicleKind.Boat, Owner = "ME",
                Flags = VehicleFlags.Mine | VehicleFlags.Fresh, Position = new Vector3(40f, 64f, 20f),
            }.Write(w));
            // `Sync` is where announced machines are stood up in the keeper. The first callback
            // gets each new vehicle together with its announcement, and is used here to record the
            // number and whether Fresh was set.
            book.Sync(keeper, 1.0, 0.016f, (v, a) => seen.Add((v.NetId, (a.Flags & VehicleFlags.Fresh) != 0)), null);
            Vehicle? car = keeper.FindNet(5);
            Vehicle? ours = keeper.FindNet(6);
            // The pair order (5, false) then (6, true) shows the appeared callback runs in the
            // order the announcements came. The `Reachable` pair shows a locked car of someone
            // else's is not reachable while the player's own boat is.
            return book.Count == 2
                && car is not null && car.Remote && car.Locked
                && car.OwnerName == "SOMEONE" && car.Position == new Vector3(10f, 64f, 20f)
                && ours is not null && ours.Remote && !ours.Locked && ours.Kind == VehicleKind.Boat
                && seen.SequenceEqual([(5, false), (6, true)])
                // And a click where one stands finds it (the game's Reachable).
                && keeper.Reachable(new Vector3(40.5f, 64f, 20f)) == ours
                && keeper.Reachable(new Vector3(10.5f, 64f, 20f)) == null
                || Say($"    {book.Count} standing, {string.Join(",", seen)}");
        });

        failures += Check("a machine is moved to where the server had it 100 ms ago, between the two poses"
            + " that bracket that moment - not to the newest, not past it", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "car", Kind = VehicleKind.Car, Position = Vector3.Zero,
            }.Write(w));
            // Three poses arrive 50 ms apart, at 1.0, 1.05 and 1.10, with x at 0, 10 and 20 and
            // facing at 0, 1 and 2.
            Feed(book, 1.0, w => VehicleStateMsg.Write(w, [new VehiclePose { NetId = 5, Position = new Vector3(0f, 64f, 0f), Facing = 0f }], 0, 1));
            Feed(book, 1.05, w => VehicleStateMsg.Write(w, [new VehiclePose
            {
                NetId = 5, Position = new Vector3(10f, 64f, 0f), Facing = 1f,
                Flags = VehicleFlags.Ridden, Throttle = 0.5f,
            }], 0, 1));
            Feed(book, 1.10, w => VehicleStateMsg.Write(w, [new VehiclePose
            {
                NetId = 5, Position = new Vector3(20f, 64f, 0f), Facing = 2f,
                Flags = VehicleFlags.Ridden, Throttle = 0.5f,
            }], 0, 1));
            // Render time 1.125 - 0.1 = 1.025: halfway between the first and second poses.
            book.Sync(keeper, 1.125, 0.016f, null, null);
            Vehicle v = keeper.FindNet(5)!;
            // At render time 1.025 the machine is a quarter of the way from the pose at 1.0 to the
            // pose at 1.10, half of the way between the first two: x 0 + (10 − 0) × 0.5 = 5 and
            // facing 0.5.
            if (MathF.Abs(v.Position.X - 5f) > 0.05f || MathF.Abs(v.Facing - 0.5f) > 0.01f)
            {
                return Say($"    at {v.Position.X:F2}, facing {v.Facing:F2}");
            }
            // A tick with no new pose: held where the server last had it, not extrapolated on.
            book.Sync(keeper, 1.2, 0.016f, null, null);
            // Render time 1.1 lands exactly on the newest pose, so x is 20. That pose's Ridden
            // flag and throttle of 0.5 are carried onto the machine too.
            return MathF.Abs(v.Position.X - 20f) < 0.05f && v.Ridden && MathF.Abs(v.Throttle - 0.5f) < 0.01f
                || Say($"    held at {v.Position.X:F2}");
        });

        failures += Check("a move of more than a few seconds' flight between two poses is a cut, not a slide"
            + " across the country; a pose before its announcement is kept a moment and used, and a stale one"
            + " is let go", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            // The move arrives before the announcement - held.
            Feed(book, 1.0, w => VehicleStateMsg.Write(w, [new VehiclePose { NetId = 8, Position = new Vector3(3f, 64f, 0f) }], 0, 1));
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 8, Design = "car", Kind = VehicleKind.Car, Position = new Vector3(3f, 64f, 0f),
            }.Write(w));
            // `Sync` at 1.2 stands machine 8 up from its announcement.
            book.Sync(keeper, 1.2, 0.016f, null, null);
            // Then a cut: 5 km away in one tick.
            Feed(book, 1.3, w => VehicleStateMsg.Write(w, [new VehiclePose { NetId = 8, Position = new Vector3(5000f, 64f, 0f) }], 0, 1));
            Vehicle v = keeper.FindNet(8)!;
            var cut = true;
            // Render times from 1.25 to about 1.55 cover the stretch between the old pose and the
            // far one. Any x strictly between 100 and 4900 would mean the book slid the machine
            // part of the way.
            for (var t = 1.25; t < 1.6; t += 0.05)
            {
                book.Sync(keeper, t, 0.016f, null, null);
                float x = v.Position.X;
                if (x > 100f && x < 4900f)
                {
                    cut = false;   // A slide across the country, not a move in 200 ms.
                }
            }
            // After the loop, the machine must sit exactly at the far pose's x.
            cut &= v.Position.X == 5000f;
            // A pose about a machine that is not announced in time is let go.
            Feed(book, 2.0, w => VehicleStateMsg.Write(w, [new VehiclePose { NetId = 9, Position = new Vector3(7f, 64f, 0f) }], 0, 1));
            book.Sync(keeper, 5.0, 0.016f, null, null);
            Feed(book, 5.0, w => new VehicleAppeared
            {
                NetId = 9, Design = "car", Kind = VehicleKind.Car, Position = new Vector3(1f, 64f, 0f),
            }.Write(w));
            book.Sync(keeper, 5.2, 0.016f, null, null);
            Vehicle? eager = keeper.FindNet(9);
            // `PosesBeforeAppearance` is 2 because it counts both early poses, for machines 8 and
            // 9. Machine 9 sitting below x = 2, at its announced x of 1, shows the stale pose at x
            // = 7 was never used.
            return cut && book.PosesBeforeAppearance == 2
                && eager is not null && eager.Position.X < 2f
                || Say($"    cut {cut}, orphans {book.PosesBeforeAppearance}");
        });

        failures += Check("a machine gone is taken out of the keeper, after the game has been told why - a"
            + " rider aboard it is the game's to step off first", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "car", Kind = VehicleKind.Car, Flags = VehicleFlags.Mine,
                Position = Vector3.Zero,
            }.Write(w));
            // Marked `Mine`, so the machine is not locked and the player's keeper can mount it.
            book.Sync(keeper, 1.0, 0.016f, null, null);
            Vehicle machine = keeper.FindNet(5)!;
            var player = new Player { Position = new Vector3(1f, 64f, 0f) };
            keeper.Mount(player, machine);
            VehicleGoneReason? told = null;
            var riderWasAboard = false;
            Feed(book, 2.0, w => new VehicleGone { NetId = 5, Reason = VehicleGoneReason.PutAway }.Write(w));
            // The gone callback runs while the machine is still in the keeper, with the rider
            // still aboard. The callback's own `Eject` is what steps them off before the book
            // takes the machine out.
            book.Sync(keeper, 2.0, 0.016f, null, (v, reason) =>
            {
                told = reason;
                // The game's own teardown: the rider steps off before the machine is taken out.
                riderWasAboard = keeper.Riding == v;
                keeper.Eject(player, announce: false);
            });
            // After the callback, the machine is gone from the keeper, the keeper is empty, nobody
            // is riding and the book holds nothing.
            return told == VehicleGoneReason.PutAway && riderWasAboard && keeper.FindNet(5) is null
                && keeper.All.Count == 0 && keeper.Riding is null && !player.Riding && book.Count == 0
                || Say($"    {told} {keeper.All.Count}");
        });

        failures += Check("the machine this game's captain is riding is not moved by the server's poses of it"
            + " (the captain's feet are the server's correction), and one nobody rides is", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "car", Kind = VehicleKind.Car, Flags = VehicleFlags.Mine, Position = Vector3.Zero,
            }.Write(w));
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 6, Design = "car", Kind = VehicleKind.Car, Flags = VehicleFlags.Mine,
                Position = new Vector3(50f, 64f, 0f),
            }.Write(w));
            book.Sync(keeper, 1.0, 0.016f, null, null);
            Vehicle aboard = keeper.FindNet(5)!;
            // Mounted through this keeper, so this machine is the one the game itself is riding.
            keeper.Mount(new Player(), aboard);
            // Moved locally, as the game's own steering would, to x = 3, away from both its
            // announced place and the server's pose.
            aboard.Position = new Vector3(3f, 64f, 0f);
            Feed(book, 1.0, w => VehicleStateMsg.Write(w, [
                new VehiclePose { NetId = 5, Position = new Vector3(99f, 64f, 0f) },
                new VehiclePose { NetId = 6, Position = new Vector3(80f, 64f, 0f) },
            ], 0, 2));
            // At render time 1.2 the only poses are from 1.0, so machine 6 is held at x = 80.
            // Machine 5 stays where the game put it, because its rider steers it here.
            book.Sync(keeper, 1.3, 0.016f, null, null);
            return aboard.Position.X == 3f && MathF.Abs(keeper.FindNet(6)!.Position.X - 80f) < 0.01f
                || Say($"    {aboard.Position.X} {keeper.FindNet(6)!.Position.X}");
        });

        failures += Check("a machine wearing a design this game has no file of waits for its drawing, asks"
            + " for it, is stood up when it comes, and is given up on after ten seconds", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            // A copy of the stock car under a new id and name. It is never added to the database,
            // so the test resolver finds nothing for it.
            VehicleBlueprint made = VehicleDatabase.Copy(db.ForKind(VehicleKind.Car));
            made.Id = "made-car_0a1b2c";
            made.Name = "Made Car";
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "made-car_0a1b2c", Kind = VehicleKind.Car, Position = Vector3.Zero,
            }.Write(w));
            book.Sync(keeper, 1.0, 0.016f, null, null);
            // After `Sync` nothing is stood up. The book has queued exactly the missing design's
            // id on `DesignAsks`, and the check dequeues that id.
            if (book.Count != 0 || !book.DesignAsks.TryDequeue(out string? asked) || asked != "made-car_0a1b2c")
            {
                return Say("    it did not wait and ask");
            }
            // The drawing arrives as the design's JSON packed by `NetProtocol.Pack`. The `Sync` at
            // 1.6 builds the machine from it, and the name "Made Car" shows the received drawing
            // was used and not a stock car.
            Feed(book, 1.5, w => new VehicleDesignMsg { Id = "made-car_0a1b2c", Packed = NetProtocol.Pack(VehicleDatabase.ToJson(made)) }.Write(w));
            book.Sync(keeper, 1.6, 0.016f, null, null);
            if (book.Count != 1 || keeper.FindNet(5) is not { } standing || standing.Machine.Name != "Made Car")
            {
                return Say("    the drawing did not stand it up");
            }
            // A machine whose design the server never sent, never answered:
            // asked for again, and given up on by ten seconds.
            Feed(book, 2.0, w => new VehicleAppeared
            {
                NetId = 6, Design = "never-sent_ffffff", Kind = VehicleKind.Car, Position = Vector3.Zero,
            }.Write(w));
            // Announced at 2.0 under a design that never arrives. The `Sync` at 2.0 asks for it
            // and the one at 4.5 asks again, so more than one ask is queued.
            book.Sync(keeper, 2.0, 0.016f, null, null);
            book.Sync(keeper, 4.5, 0.016f, null, null);
            var asked2 = book.DesignAsks.Count > 1;
            // At 13.0, eleven seconds after the announcement, the machine has waited past ten
            // seconds. It counts as unbuildable, is never stood up, and the book still holds only
            // the made car.
            book.Sync(keeper, 13.0, 0.016f, null, null);
            return asked2 && book.Unbuildable == 1 && keeper.FindNet(6) is null && book.Count == 1
                || Say($"    asks {book.DesignAsks.Count}, given up {book.Unbuildable}");
        });

        failures += Check("a boat the server says is under way leaves a wake behind her and a car's wheels"
            + " turn by the ground it covers; an empty machine does neither", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "boat", Kind = VehicleKind.Boat, Position = Vector3.Zero,
            }.Write(w));
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 6, Design = "car", Kind = VehicleKind.Car, Position = new Vector3(0f, 64f, 30f),
            }.Write(w));
            // Forty ticks 50 ms apart, two seconds in all. Each tick moves both machines 1.2 units
            // along x, 24 units a second, with the boat afloat and doing 12 and the car at half
            // throttle.
            for (var i = 0; i < 40; i++)
            {
                var clock = 1.0 + i * 0.05;
                Feed(book, clock, w => VehicleStateMsg.Write(w, [
                    new VehiclePose
                    {
                        NetId = 5, Position = new Vector3(i * 1.2f, 64f, 0f),
                        Speed = 12f, Flags = VehicleFlags.Ridden | VehicleFlags.Afloat,
                    },
                    new VehiclePose
                    {
                        NetId = 6, Position = new Vector3(i * 1.2f, 64f, 30f),
                        Throttle = 0.5f, Flags = VehicleFlags.Ridden,
                    },
                ], 0, 2));
                // Each `Sync` runs 0.2 seconds after the newest pose, with a 0.05 step, so the
                // machines move along the poses as they would on screen.
                book.Sync(keeper, clock + 0.2, 0.05f, null, null);
            }
            Vehicle boat = keeper.FindNet(5)!;
            Vehicle car = keeper.FindNet(6)!;
            // The boat's wake has to gather more than three points, and the car's wheels have to
            // have turned, from the motion alone.
            return boat.Wake.Count > 3 && car.Roll != 0f
                || Say($"    wake {boat.Wake.Count}, roll {car.Roll}");
        });

        failures += Check("the answers wait for the game in the order they came, no more than thirty-two"
            + " of them; clearing forgets the lot and takes the machines out of the keeper", () =>
        {
            VehicleKeeper keeper = new(db);
            RemoteVehicles book = new();
            // Fifty refusals numbered 0 to 49 all arrive at once.
            for (var i = 0; i < 50; i++)
            {
                Feed(book, 1.0, w => new VehicleAnswer { Seq = (uint)i, Kind = VehicleAnswerKind.Refused, Line = "NOT NOW" }.Write(w));
            }
            // The book keeps at most thirty-two answers and drops the oldest, so 50 − 32 = 18 is
            // the oldest left at the front of the queue.
            if (book.Answers.Count != 32 || book.Answers.Peek().Seq != 18)
            {
                return Say($"    {book.Answers.Count} held, the oldest {book.Answers.Peek().Seq}");
            }
            Feed(book, 1.0, w => new VehicleAppeared
            {
                NetId = 5, Design = "car", Kind = VehicleKind.Car, Position = Vector3.Zero,
            }.Write(w));
            book.Sync(keeper, 1.0, 0.016f, null, null);
            // `Clear` is given the keeper because it removes the book's machines from it as well
            // as forgetting the book's own records and answers.
            book.Clear(keeper);
            return book.Count == 0 && keeper.All.Count == 0 && book.Answers.Count == 0
                || Say("    clearing left something");
        });

        return failures;
    }

    // -----------------------------------------------------------------------
    // The session.
    // -----------------------------------------------------------------------

    private static OnlineSession Hearing()
    {
        // The session is joined for the checks through `JoinForChecks` before anything is fed to
        // it.
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
        session.JoinForChecks();
        return session;
    }

    /// <summary>
    /// Unlike the book's `Feed`, this leaves the id byte in, because the session reads the id
    /// itself and routes the message from it.
    /// </summary>
    private static void Feed(OnlineSession session, Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        session.ReceiveForChecks(new NetDataReader(w.CopyData()));
    }

    private static int SessionChecks()
    {
        var failures = 0;

        failures += Check("the session routes the vehicle messages to its book and asks the server for nothing"
            + " but a request: E, E aboard and H say the machine's number or nothing, and never a place", () =>
        {
            using OnlineSession session = Hearing();
            var sent = new List<byte[]>();
            // Every message the session sends is captured as bytes instead of going out.
            session.SentForChecks = sent.Add;
            Feed(session, w => new VehicleAppeared
            {
                NetId = 5, Design = "car", Kind = VehicleKind.Car, Position = Vector3.Zero,
            }.Write(w));
            Feed(session, w => new VehicleAnswer
            {
                Seq = 1, Kind = VehicleAnswerKind.Mounted, NetId = 5, Line = "RIDING THE MOTOR CAR",
            }.Write(w));
            // Each request returns its sequence number. The three requests must be numbered one
            // after another.
            uint mount = session.AskVehicle(VehicleAsk.Mount, 5);
            uint dismount = session.AskVehicle(VehicleAsk.Dismount, 0);
            uint summon = session.AskVehicle(VehicleAsk.Summon, 0);
            session.AskDesign("my-sloop_ab12cd");
            // The Appeared and Answer messages, fed to the session, must end up in its book: one
            // announcement and one queued answer.
            if (session.Machines.Announced != 1 || session.Machines.Answers.Count != 1)
            {
                return Say("    the messages did not reach the book");
            }
            // Three requests plus the design ask make four messages sent.
            if (dismount != mount + 1 || summon != dismount + 1 || sent.Count != 4)
            {
                return Say($"    {sent.Count} messages, numbers {mount} {dismount} {summon}");
            }
            // The first sent message's id byte is skipped, so `Read` starts at the body.
            var r = new NetDataReader(sent[0]);
            r.GetByte();
            var first = VehicleRequest.Read(r);
            // Ten bytes is an id byte, a four-byte sequence number, a one-byte ask and a four-byte
            // machine number. The request carries no position.
            return first.Kind == VehicleAsk.Mount && first.NetId == 5 && first.Seq == mount
                && r.AvailableBytes == 0 && sent[0].Length == 1 + 4 + 1 + 4
                || Say($"    a request is {sent[0].Length} bytes");
        });

        failures += Check("a player posed aboard a machine is seated: the pose carries Ride and the nose into"
            + " the state the rig draws, the machine they sit on is the one the server named, and a player on"
            + " foot has none", () =>
        {
            var noParts = new List<ItemDefinition>();
            var riding = new RemotePose
            {
                NetId = 3, Position = new Vector3(1f, 2f, 3f), Clip = "", Lean = 0.2f,
                Flags = PoseFlags.Riding, RideSeat = 2, RidePitch = 0.35f, RideVehicle = 12,
            };
            var walking = riding with { Flags = PoseFlags.None };
            // `StateOf` builds the state the rig draws from a pose. An empty parts list is enough
            // because only the ride fields are checked.
            CharacterState seated = OnlineSession.StateOf(riding, noParts);
            CharacterState alone = OnlineSession.StateOf(walking, noParts);
            var players = new RemotePlayers();
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), players, null);
            session.JoinForChecks();
            // The remote player has to be known before a snapshot that poses them.
            Feed(session, w => new PlayerAppeared
            {
                NetId = 3, Name = "ROWAN", Level = 4, Look = [], Gear = [],
            }.Write(w));
            Feed(session, w => new Snapshot { Tick = 1, Others = [riding] }.Write(w));
            // `Poll` and then `PoseRemotes` apply the snapshot to the remote players. After that,
            // player 3 must be riding machine 12, the number from the pose.
            session.Poll(1f);
            session.PoseRemotes();
            if (seated.Ride == RidePose.Seated && MathF.Abs(seated.RidePitch - 0.35f) < 1e-6f
                && seated.Position == riding.Position
                && alone.Ride == RidePose.None && alone.RidePitch == 0f
                && players.Get(3) is { RidingVehicle: 12 })
            {
                return true;
            }
            return Say($"    ride {seated.Ride}, remote on {players.Get(3)?.RidingVehicle}");
        });

        return failures;
    }

    // -----------------------------------------------------------------------
    // The machine's own speed and nose (PRD 38.14).
    // -----------------------------------------------------------------------

    /// <summary>The tolerances, the ratchet (a state, not a sum) and the spread over a second.</summary>
    private static int RideNumbersChecks()
    {
        // Checks how the session reconciles the machine's own speed and pitch against the server's
        // word for a named frame: a difference within a small tolerance is ignored, larger ones
        // are paid off over frames, and far larger ones are taken at once.
        var failures = 0;

        failures += Check("the machine's own numbers are held against the server's word for the frame it"
            + " names: a difference past the tolerance is owed, taken at the feet's own rate down to nothing"
            + " and no further, never taken twice (a state, not a sum) - and nothing is owed while the two"
            + " agree", () =>
        {
            using OnlineSession session = Hearing();
            // These add up what `ReconcileRide` has paid so far. The recorded numbers include
            // them, as a machine that had taken the correction would.
            var takenSpeed = 0f;
            var takenPitch = 0f;
            // Each frame records an input and the machine's own numbers,
            // with whatever has been taken of the server's word so far.
            void Frame()
            {
                session.RecordInput(Frame60, System.Numerics.Vector3.Zero, InputFlags.None, 0f, 0f,
                    System.Numerics.Vector3.Zero, CombatKeys.None, 0);
                session.RecordRide(10f + takenSpeed, 0.2f + takenPitch);
            }
            // Asks the session how much of the owed difference to pay this frame and adds it to
            // the running totals.
            void Take()
            {
                (float paidSpeed, float paidPitch) = session.ReconcileRide(Frame60);
                takenSpeed += paidSpeed;
                takenPitch += paidPitch;
            }
            // Ten frames are recorded first, so the acknowledgements for frames 4 and 6 below name
            // frames the session holds.
            for (var i = 0; i < 10; i++)
            {
                Frame();
            }
            // A difference inside the tolerance is not owed, and is not taken either.
            HearRide(session, 4, 10.1f, 0.21f);
            (float faintY, float faintP) = session.RideOwed;
            // Against the recorded 10 and 0.2, the server's 10.1 and 0.21 differ by 0.1 and 0.01.
            // That is inside the tolerance, so nothing is owed.
            if (faintY != 0f || faintP != 0f)
            {
                return Say($"    a difference inside the tolerance was owed: {session.RideOwed}");
            }
            // A difference of three in speed and 0.1 in the nose is owed.
            HearRide(session, 6, 13f, 0.3f);
            (float owedYaw, float owedPitch) = session.RideOwed;
            // Against frame 6's 10 and 0.2, the server's 13 and 0.3 leave 3 owed in speed and 0.1
            // in pitch.
            if (MathF.Abs(owedYaw - 3f) > 0.0001f || MathF.Abs(owedPitch - 0.1f) > 0.0001f)
            {
                return Say($"    owed {session.RideOwed}, not (3, 0.1)");
            }
            // Six frames; the differences melt in, never all at once.
            for (var i = 0; i < 6; i++)
            {
                Take();
                Frame();
            }
            // Some, but not all, of the three must have been paid: more than 0.5 and less than
            // 2.5.
            if (takenSpeed <= 0.5f || takenSpeed >= 2.5f)
            {
                return Say($"    after six frames {takenSpeed:F2} of the three had been taken:"
                    + " it is blended, not all at once and not none");
            }
            // Hearing the same word again for a later frame adds nothing.
            HearRide(session, 12, 13f, 0.3f);
            (float left, float leftP) = session.RideOwed;
            if (MathF.Abs(left - (3f - takenSpeed)) > 0.001f || MathF.Abs(leftP - (0.1f - takenPitch)) > 0.0001f)
            {
                return Say($"    owed {session.RideOwed} after taking {takenSpeed:F3}, not {3f - takenSpeed:F3}");
            }
            // Whatever is owed melts away eventually, and is not gone before it is paid.
            for (var i = 0; i < 90; i++)
            {
                Take();
                Frame();
            }
            (float allY, float allP) = session.RideOwed;
            // In the end, the totals must reach 3 and 0.1 within small margins, and what is owed
            // must be exactly zero, not a tiny remainder.
            if (MathF.Abs(takenSpeed - 3f) > 0.02f || MathF.Abs(takenPitch - 0.1f) > 0.003f
                || allY != 0f || allP != 0f)
            {
                return Say($"    in the end {takenSpeed:F3} and {takenPitch:F3} were taken (3 and 0.1),"
                    + $" {session.RideOwed} still owed");
            }
            // A difference far past the tolerance is taken whole.
            HearRide(session, 100, 10f + takenSpeed + 9f, 0.2f + takenPitch);
            (float paid, _) = session.ReconcileRide(Frame60);
            if (MathF.Abs(paid - 9f) > 0.001f)
            {
                return Say($"    a difference of nine was blended ({paid:F2} taken), not taken whole");
            }
            HearRide(session, 101, float.NaN, 0f);                   // A word that is nothing is dropped
            HearRide(session, 9999, 1f, 1f);                         // An ack past our frames is not recorded
            if (session.RideOwed != (0f, 0f))
            {
                return Say($"    a word that is nothing was believed: {session.RideOwed}");
            }
            // Forgetting a ride forgets what is owed with it.
            HearRide(session, 102, 10f + takenSpeed + 20f, 0.2f + takenPitch);
            session.ForgetRide();
            return session.RideOwed == (0f, 0f) && session.ReconcileRide(0.1f) == (0f, 0f)
                || Say("    forgetting left something owed");
        });

        failures += Check("the answers of a game that is not riding change nothing: no frame was recorded,"
            + " so there is nothing for a word to be held against", () =>
        {
            using OnlineSession session = Hearing();
            // With no frame recorded there is nothing to compare against, so a word of 20 and 0.5
            // leaves nothing owed.
            HearRide(session, 5, 20f, 0.5f);
            return session.RideOwed == (0f, 0f)
                && session.ReconcileRide(0.1f) == (0f, 0f);
        });

        failures += Check("wiring: a frame takes what the server's word owes the machine BEFORE steering it,"
            + " and records the machine's numbers AFTER it has followed the body - the frame sent carries the"
            + " correction as the feet's does; a new ride, an eject and a move outright forget it", () =>
        {
            string game = Source("Core", "Game.cs");
            string vehicles = Source("Core", "GameOnlineVehicles.cs");
            string online = Source("Online", "OnlineSession.cs");
            var missing = new List<string>();
            // Each marker's position comes from `IndexOf`, which returns −1 when the text is
            // missing. Comparing positions then checks the order of the steps in the frame.
            var correction = game.IndexOf("if (Online) TakeOnlineRideCorrection(aboard, dt);", StringComparison.Ordinal);
            var steer = game.IndexOf("_vehicles.SteerBoat(dt, _player, _world, keyAhead, keyAstern, press: sprint);",
                                     StringComparison.Ordinal);
            var follow = game.IndexOf("_vehicles.Update(dt, _player, WheelRadiusVoxels);", StringComparison.Ordinal);
            var record = game.IndexOf("if (Online) RecordOnlineRide();", StringComparison.Ordinal);
            // The correction must be found and must come before the steering. A missing steering
            // line (−1) also fails here.
            if (correction < 0 || steer < correction)
            {
                missing.Add("the correction is not taken before the machine is steered");
            }
            if (follow < 0 || record < follow)
            {
                missing.Add("the numbers are not recorded after the machine followed the body");
            }
            if (!vehicles.Contains("session.ReconcileRide(dt)", StringComparison.Ordinal)
                || !vehicles.Contains("session.RecordRide(", StringComparison.Ordinal))
            {
                missing.Add("the session is not asked");
            }
            // Splitting on the forget call gives one more piece than there are calls, so at least
            // three calls must appear in the vehicles file.
            if (vehicles.Split("_online?.ForgetRide();", StringSplitOptions.None).Length - 1 < 3)
            {
                missing.Add("a new ride, an eject and a machine gone do not forget it");
            }
            if (!online.Contains("else if (msg == VehMsg.RideState) TakeRideState(VehicleRideState.Read(r));",
                                 StringComparison.Ordinal))
            {
                missing.Add("the message is not routed");
            }
            if (!online.Contains("ForgetRide();   // VEHICLES: the machine's numbers were of frames before the move",
                                 StringComparison.Ordinal))
            {
                missing.Add("a move outright does not forget it");
            }
            return missing.Count == 0 || Say("    " + string.Join("; ", missing));
        });

        return failures;
    }

    /// <summary>Take a RideState off the session's ear, as a game would.</summary>
    private static void HearRide(OnlineSession session, uint ack, float speed, float pitch)
    {
        // Builds a RideState and feeds it to the session through the same path a message off the
        // wire takes.
        Feed(session, w => new VehicleRideState { AckSeq = ack, Speed = speed, Pitch = pitch }.Write(w));
    }

    // -----------------------------------------------------------------------
    // The machine's own effects (PRD 38.22): the game's own markings, and
    // each machine's clocks kept apart.
    // -----------------------------------------------------------------------

    /// <summary>What the machine put into the air, running its own clocks at 60 Hz for `seconds`.</summary>
    private static List<MachineEffects.Emission> Puffs(
        Vehicle machine, bool onGround, bool ascending, double seconds, Vector3? feet = null)
    {
        // Runs a machine's effects for the given time at 60 Hz and gathers everything emitted.
        var all = new List<MachineEffects.Emission>();
        var frame = new List<MachineEffects.Emission>();
        // The small margin keeps floating-point drift in the summed frame times from adding an
        // extra frame. One second is 60 frames, and half a second is 30.
        for (var t = 0.0; t < seconds - 1e-9; t += Frame60)
        {
            // `Plan` adds to the list it is given, so the frame list is cleared each time before
            // the frame's emissions are copied into the total.
            frame.Clear();
            // The feet default to the machine's own position. No rig is passed.
            machine.Effects.Plan(machine, onGround, ascending, feet ?? machine.Position, Frame60, null, frame);
            all.AddRange(frame);
        }
        return all;
    }

    /// <summary>A machine from the game's own catalogue, standing still and at a throttle.</summary>
    private static Vehicle Stand(VehicleKeeper keeper, VehicleDatabase db, VehicleKind kind,
                                 Vector3 at, float facing = 0f, float throttle = 0f)
    {
        // Each machine is placed with the given facing and throttle and marked as ridden, the way
        // a machine with a rider on it would be.
        Vehicle machine = keeper.Place(db.ForKind(kind), at, facing, scenery: false);
        machine.Throttle = throttle;
        machine.Ridden = true;
        return machine;
    }

    private static int EffectsChecks()
    {
        var failures = 0;
        var db = Machines();

        failures += Check("a car under way puffs smoke out of the ENGINE BLOCK (its mark, rising, more with the"
            + " throttle), the exhaust out of the pipe backward when it works hard, and throws dirt behind its"
            + " wheels from where it touches the ground - and a car at rest throws none of the last two", () =>
        {
            // A car facing 0.7 at a throttle of 0.8.
            Vehicle car = Stand(new VehicleKeeper(db), db, VehicleKind.Car, new Vector3(100f, 70f, 100f), 0.7f, 0.8f);
            VehicleBlueprint machine = car.Machine;
            var at = new Vector3(100f, 70f, 100f);
            var plan = new List<MachineEffects.Emission>();
            // One frame on the ground from a fresh machine gives exactly one engine puff, one
            // exhaust puff and one burst of dirt. The dirt's source is the feet point passed in.
            car.Effects.Plan(car, onGround: true, ascending: false, at, Frame60, null, plan);
            // The engine mark is taken into the world from the car's position, facing and pitch
            // only. The vent below uses the drawn position and the bank as well, so the check pins
            // which transform each mark uses.
            Vector3 engine = VehicleRig.WorldPointOf(machine,
                new Vector3(machine.EngineX, machine.EngineY, machine.EngineZ), car.Position, car.Facing, car.Pitch);
            Vector3 vent = VehicleRig.WorldPointOf(machine,
                new Vector3(machine.VentX, machine.VentY, machine.VentZ), car.DrawnPosition, car.Facing, car.Pitch, car.Bank);
            List<MachineEffects.Emission> smoke = plan.Where(e => e.What == MachineEffects.What.Smoke
                && e.Colour == MachineEffects.EngineColour).ToList();
            List<MachineEffects.Emission> pipe = plan.Where(e => e.What == MachineEffects.What.Smoke
                && e.Colour == MachineEffects.PipeColour).ToList();
            List<MachineEffects.Emission> dust = plan.Where(e => e.What == MachineEffects.What.Dust).ToList();
            // The engine puff rises straight up with a strength equal to the throttle and two
            // cubes.
            if (smoke.Count != 1 || smoke[0].At != engine || smoke[0].Direction != Vector3.UnitY
                || smoke[0].Strength != 0.8f || smoke[0].Cubes != 2)
            {
                return Say("    the engine block's puff");
            }
            if (pipe.Count != 1 || pipe[0].At != vent || pipe[0].Direction.Y != 1f
                || pipe[0].Strength != 0.8f)
            {
                return Say("    the exhaust");
            }
            // The exhaust blows out the back of the car, away from her heading.
            var back = new Vector3(-MathF.Cos(car.Facing), 0f, -MathF.Sin(car.Facing));
            // The exhaust's flat part must be the reverse of the heading scaled to 0.4, so it
            // blows out behind the car whatever way she faces.
            if (Vector3.Distance(pipe[0].Direction with { Y = 0 }, back * 0.4f) > 1e-5f)
            {
                return Say("    the exhaust does not blow backward");
            }
            // And the dirt from a wheel, thrown along the heading.
            if (dust.Count != 1 || dust[0].At != at || dust[0].Strength != 0.8f
                || Vector3.Distance(dust[0].Direction, new Vector3(MathF.Cos(car.Facing), 0f, MathF.Sin(car.Facing))) > 1e-5f)
            {
                return Say("    the dirt");
            }
            // At 0.8 throttle, ten to fifteen breaths of the engine in a second.
            var busy = Puffs(car, onGround: true, ascending: false, seconds: 1).Count(e => e.Colour == MachineEffects.EngineColour);
            if (busy is < 10 or > 15)
            {
                return Say($"    {busy} breaths of the engine in a second at 0.8 throttle");
            }
            // In the air there are no wheels to dirty.
            if (Puffs(car, onGround: false, ascending: false, seconds: 0.5).Any(e => e.What == MachineEffects.What.Dust))
            {
                return Say("    a car in the air threw dirt");
            }
            // At rest the engine ticks over, five to eight breaths a second, and nothing else.
            car.Throttle = 0f;
            // With the throttle at zero, the engine puffs five to eight times a second, one every
            // 7.5 to 12 frames, and there is no exhaust and no dirt.
            var idle = Puffs(car, onGround: true, ascending: false, seconds: 1);
            var n = idle.Count(e => e.Colour == MachineEffects.EngineColour);
            return n is >= 5 and <= 8 && idle.All(e => e.Colour != MachineEffects.PipeColour
                                                       && e.What != MachineEffects.What.Dust)
                || Say($"    {n} ticks at rest, pipe or dirt among {idle.Count}");
        });

        failures += Check("an aeroplane in real flight trails a streamer off each of its four wing tips, in the"
            + " wind's colour, backward - and one on the ground, or stalled, trails none", () =>
        {
            VehicleKeeper keeper = new(db);
            // A plane facing 1.1 at a throttle of 0.6, placed at a height of 90.
            Vehicle plane = Stand(keeper, db, VehicleKind.Plane, new Vector3(100f, 90f, 100f), 1.1f, 0.6f);
            VehicleBlueprint machine = plane.Machine;
            var flight = new List<MachineEffects.Emission>();
            plane.Effects.Plan(plane, onGround: false, ascending: false, plane.Position, Frame60, null, flight);
            // The four wing-tip marks are cast to float before they are taken into the world with
            // the plane's position, facing and pitch.
            var wings = new[]
                { new Vector3((float)machine.TipLeftX, (float)machine.TipLeftY, (float)machine.TipLeftZ),
                  new Vector3((float)machine.TipRightX, (float)machine.TipRightY, (float)machine.TipRightZ),
                  new Vector3((float)machine.TipLowLeftX, (float)machine.TipLowLeftY, (float)machine.TipLowLeftZ),
                  new Vector3((float)machine.TipLowRightX, (float)machine.TipLowRightY, (float)machine.TipLowRightZ) }
                .Select(t => VehicleRig.WorldPointOf(machine, t, plane.Position, plane.Facing, plane.Pitch)).ToList();
            // Every streamer is expected to leave opposite the heading, scaled to 2.2.
            var back = new Vector3(-MathF.Cos(plane.Facing), 0f, -MathF.Sin(plane.Facing)) * 2.2f;
            // Exactly four emissions, each a one-cube smoke in the streamer colour with the
            // throttle's strength and the backward direction. Every tip must have one emission
            // starting exactly at it.
            if (flight.Count != 4 || !flight.All(e => e.What == MachineEffects.What.Smoke
                && e.Colour == MachineEffects.StreamerColour && e.Cubes == 1 && e.Strength == 0.6f
                && e.Direction == back) || !wings.All(t => flight.Any(e => e.At == t)))
            {
                return Say($"    {flight.Count} streamers in flight");
            }
            // On the ground - or fallen out of the air - the wings drag no smoke.
            if (Puffs(plane, onGround: true, ascending: false, seconds: 0.5).Count != 0)
            {
                return Say("    an aeroplane on the ground trailed streamers");
            }
            // A second plane is given an airspeed of 8 and the flags this check treats as a stall.
            // Half a second of its frames must show no streamers.
            Vehicle stalled = Stand(keeper, db, VehicleKind.Plane, new Vector3(100f, 90f, 100f), throttle: 0.6f);
            stalled.ApplyRemote(stalled.Position, 0f, 0f, 8f, 0.6f, true, false, false, true, true, false);
            return Puffs(stalled, onGround: false, ascending: false, seconds: 0.5).Count == 0
                || Say("    a stalled aeroplane trailed streamers");
        });

        failures += Check("a balloon's soot rises from its burner only while it climbs - more when its rider"
            + " asks for it, a little while the throttle is still up, none while it comes down in silence", () =>
        {
            VehicleKeeper keeper = new(db);
            // A balloon with no throttle.
            Vehicle died = Stand(keeper, db, VehicleKind.Balloon, new Vector3(100f, 90f, 100f));
            VehicleBlueprint machine = died.Machine;
            Vector3 burner = VehicleRig.WorldPointOf(machine,
                new Vector3(machine.VentX, machine.VentY, machine.VentZ), died.DrawnPosition, died.Facing, died.Pitch, died.Bank);
            // Neither climbing nor throttled, a full second produces nothing.
            if (Puffs(died, onGround: false, ascending: false, seconds: 1).Count != 0)
            {
                return Say("    a balloon with no burner lit made soot");
            }
            var climbing = new List<MachineEffects.Emission>();
            Vehicle ascent = Stand(keeper, db, VehicleKind.Balloon, new Vector3(100f, 90f, 100f));
            // A second balloon, climbing, gives on its first frame one soot puff from the burner,
            // straight up, at full strength and five cubes.
            ascent.Effects.Plan(ascent, onGround: false, ascending: true, ascent.Position, Frame60, null, climbing);
            if (climbing.Count != 1 || climbing[0].At != burner || climbing[0].Direction != Vector3.UnitY
                || climbing[0].Strength != 1f || climbing[0].Cubes != 5 || climbing[0].Colour != MachineEffects.SootColour)
            {
                return Say("    the burner's soot while climbing");
            }
            // With the throttle at 0.4 and no climb, the burner puffs seven to fourteen times a
            // second, each puff weak (0.25) and small (two cubes).
            died.Throttle = 0.4f;
            List<MachineEffects.Emission> idling = Puffs(died, onGround: false, ascending: false, seconds: 1);
            var count = idling.Count;
            return count is >= 7 and <= 14 && idling.All(e => e.Strength == 0.25f && e.Cubes == 2)
                || Say($"    {count} puffs of an idling burner");
        });

        failures += Check("a boat going hard throws spray off both shoulders of her bow - more the faster she"
            + " goes and in a gust - and a boat slow, aground or at rest throws none", () =>
        {
            // A boat facing 0.4, marked afloat below.
            Vehicle boat = Stand(new VehicleKeeper(db), db, VehicleKind.Boat, new Vector3(100f, 64f, 100f), 0.4f);
            boat.Afloat = true;
            // At a headway of 4, a full second gives no spray.
            boat.Headway = 4f;
            if (Puffs(boat, onGround: true, ascending: false, seconds: 1).Count != 0)
            {
                return Say("    a boat at four metres a second threw spray");
            }
            boat.Headway = 12f;
            var going = new List<MachineEffects.Emission>();
            boat.Effects.Plan(boat, onGround: true, ascending: false, boat.Position, Frame60, null, going);
            // The two sprays come off either shoulder, a little back of the bow.
            (float reach, _, float beam) = VehicleKeeper.Reach(boat.Machine);
            var heading = new Vector3(MathF.Cos(boat.Facing), 0f, MathF.Sin(boat.Facing));
            // Turning the heading by a quarter turn in the flat plane gives the sideways
            // direction, (−z, 0, x).
            var sideways = new Vector3(-heading.Z, 0f, heading.X);
            // Each spray comes from 0.9 beams back from the bow's reach and 0.8 beams out to one
            // side; port and starboard differ only in the sign.
            var port = boat.Position + heading * (reach - beam * 0.9f) - sideways * beam * 0.8f;
            var starboard = boat.Position + heading * (reach - beam * 0.9f) + sideways * beam * 0.8f;
            if (going.Count != 2 || !going.All(e => e.What == MachineEffects.What.Spray)
                || !going.Any(e => e.At == port) || !going.Any(e => e.At == starboard))
            {
                return Say($"    {going.Count} sprays, not one off each shoulder");
            }
            // The expected strength works out to 0.35 + 0.65 × 0.5 = 0.675.
            const float gust = 0.5f;
            const float strength = 0.35f + 0.65f * gust;
            if (MathF.Abs(going[0].Strength - strength) > 1e-4f)
            {
                return Say($"    the spray's strength {going[0].Strength:F3}");
            }
            // And the faster the run, the more spray.
            boat.Headway = 18f;
            var fast = Puffs(boat, onGround: true, ascending: false, seconds: 1);
            boat.Headway = 8f;
            var slow = Puffs(boat, onGround: true, ascending: false, seconds: 1);
            if (fast.Count <= slow.Count || fast.Max(e => e.Strength) <= slow.Max(e => e.Strength))
            {
                return Say($"    {fast.Count} sprays at 18 and {slow.Count} at 8");
            }
            // Aground she throws nothing at all.
            boat.Headway = 12f;
            // Aground and not afloat, even at a headway of 12, the boat throws no spray.
            boat.Aground = true;
            boat.Afloat = false;
            if (Puffs(boat, onGround: true, ascending: false, seconds: 1).Count != 0)
            {
                return Say("    a boat aground threw spray");
            }
            return true;
        });

        failures += Check("a player's own design puffs from ITS marks, not the game's: a car drawn longer, with"
            + " its engine and its pipe elsewhere, smokes from where its bench marked them", () =>
        {
            // A copy of the stock car with its marks moved.
            VehicleKeeper keeper = new(db);
            VehicleBlueprint stock = db.ForKind(VehicleKind.Car);
            // A copy made through JSON and back, so changing its marks leaves the stock car
            // untouched.
            var mine = VehicleDatabase.FromJson(VehicleDatabase.ToJson(stock));
            mine.Id = "made-car_000001";
            // The body is made 24 longer, the engine mark moved 20 forward and the vent moved 10
            // back.
            mine.SpanX = stock.SpanX + 24;
            mine.EngineX = stock.EngineX + 20;
            mine.VentX = stock.VentX - 10;
            var where = new Vector3(50f, 70f, 50f);
            Vehicle car = keeper.Place(mine, where, 0.3f, scenery: false);
            car.Throttle = 0.9f;
            car.Ridden = true;
            var plan = new List<MachineEffects.Emission>();
            car.Effects.Plan(car, onGround: true, ascending: false, where, Frame60, null, plan);
            // The same transform is used for both marks, so the two expected points differ only
            // because the marks do.
            Vector3 theirs = VehicleRig.WorldPointOf(mine,
                new Vector3(mine.EngineX, mine.EngineY, mine.EngineZ), where, 0.3f);
            Vector3 stocks = VehicleRig.WorldPointOf(stock,
                new Vector3(stock.EngineX, stock.EngineY, stock.EngineZ), where, 0.3f);
            // Requiring the two points to differ makes sure the check cannot pass just because the
            // moved mark landed where the stock one was.
            return plan.Any(e => e.Colour == MachineEffects.EngineColour && e.At == theirs)
                && theirs != stocks
                || Say($"    the puff came from {plan.FirstOrDefault(e => e.Colour == MachineEffects.EngineColour).At}, its mark is {theirs}, the stock car's {stocks}");
        });

        failures += Check("every machine keeps clocks of its own: two cars at full throttle puff on their own"
            + " time, and one that has just begun is not held back by the other's last puff", () =>
        {
            VehicleKeeper keeper = new(db);
            Vehicle first = Stand(keeper, db, VehicleKind.Car, new Vector3(10f, 70f, 10f), throttle: 1f);
            Vehicle second = Stand(keeper, db, VehicleKind.Car, new Vector3(30f, 70f, 10f), throttle: 1f);
            // Three frames, 0.05 seconds, run on the first car only.
            Puffs(first, onGround: true, ascending: false, seconds: 0.05);   // The first has just smoked...
            var startsNow = new List<MachineEffects.Emission>();
            // The second car's first frame must already have smoke, so its clock did not wait on
            // the first car's puffs. The two cars' `Effects` must be different objects.
            second.Effects.Plan(second, onGround: true, ascending: false, second.Position, Frame60, null, startsNow);
            // ...and the second, beginning only now, has its own puff waiting for it.
            return startsNow.Any(e => e.What == MachineEffects.What.Smoke)
                && !ReferenceEquals(first.Effects, second.Effects)
                || Say("    the second car's first frame made no smoke");
        });

        failures += Check("wiring: the captain's machine and every machine another player rides put their"
            + " effects into the air by the one rule - the game plans, the particles are fed from the plan,"
            + " and the others are asked once a frame online, within seventy metres, never the captain's own"
            + " and never one nobody is aboard", () =>
        {
            string game = Source("Core", "Game.cs");
            string session = Source("Core", "GameOnlineVehicles.cs");
            var failures = new List<string>();

            var update = game.IndexOf("private void DriveVehicleEffects(float dt)", StringComparison.Ordinal);
            // Returns the stretch of text starting at the marker and running for up to `span`
            // characters, cut short at the end of the file. If the marker was not found it returns
            // an empty string, so every search in it fails.
            string Within(string text, int at, int span)
            {
                var start = Math.Max(0, at);
                return at < 0 ? "" : text[start..Math.Min(text.Length, at + span)];
            }
            // The captain's machine is fed to the shared effects method within the first 600
            // characters of the per-frame method, with the player's ground state, climb and feet.
            if (!Within(game, update, 600)
                .Contains("PutMachineEffectsInTheAir(aboard, dt, onGround: _player.OnGround, ascending: _ascending, feet: _player.Position);",
                          StringComparison.Ordinal))
            {
                failures.Add("the captain's machine");
            }
            var putting = game.IndexOf("private void PutMachineEffectsInTheAir(", StringComparison.Ordinal);
            // The checks below look only inside the first 1400 characters of the method that puts
            // effects into the air.
            var body = Within(game, putting, 1400);
            if (!body.Contains("_scene.VehicleRigFor(machine.Machine)", StringComparison.Ordinal))
            {
                failures.Add("the machine's own drawing");
            }
            if (!body.Contains("machine.Effects.Plan(machine, onGround, ascending, feet, dt, rig, _machineEmissions);",
                               StringComparison.Ordinal))
            {
                failures.Add("the plan");
            }
            if (!body.Contains("_entities.SpawnSmoke(", StringComparison.Ordinal)
                || !body.Contains("_entities.SpawnFootDust(", StringComparison.Ordinal)
                || !body.Contains("_entities.SpawnSpray(", StringComparison.Ordinal))
            {
                failures.Add("the particles");
            }
            // The intro's boat is the same rule.
            if (!game.Contains("private void DriveBoatSpray(Vehicle boat, float dt) => "
                               + "PutMachineEffectsInTheAir(boat, dt", StringComparison.Ordinal))
            {
                failures.Add("the intro's boat");
            }
            // No second copy of the clocks in the game.
            if (game.Contains("_ventTimer", StringComparison.Ordinal)
                || game.Contains("_sprayTimer", StringComparison.Ordinal))
            {
                failures.Add("a second copy of the clocks");
            }
            // Online: every other machine someone is riding, asked once a frame.
            if (!session.Contains("TickOtherMachines(dt);", StringComparison.Ordinal))
            {
                failures.Add("the frame's call");
            }
            var tick = session.IndexOf("private void TickOtherMachines(float dt)", StringComparison.Ordinal);
            var other = Within(session, tick, 1100);
            // The per-frame pass over other machines skips any that are not remote, have no rider,
            // or are the one the captain is riding.
            if (!other.Contains(
                    "if (!other.Remote || !other.Ridden || ReferenceEquals(other, _vehicles.Riding)) continue;",
                    StringComparison.Ordinal))
            {
                failures.Add("who is asked");
            }
            if (!other.Contains("OtherEffectsReachMetres", StringComparison.Ordinal)
                || !other.Contains(
                    "onGround: !other.Airborne, ascending: other.Burning, feet: other.Position", StringComparison.Ordinal))
            {
                failures.Add("what they are told");
            }
            return failures.Count == 0 || Say("    " + string.Join(", ", failures));
        });

        failures += Check("a remote rider is seated by the scale every body is built to: the player's own rig,"
            + " a remote player's and the server's default are one number (Player.Height over the model's"
            + " units), so DefaultRiderScale IS the real scale", () =>
        {
            // The player's own rig and a remote player's rig are both built at `Player.Height`.
            // Each rig's scale must equal `DefaultRiderScale` to within 1e-6.
            var own = CharacterRig.Headless(Player.Height, VillagerBodies.PlayerLook()).Scale;
            var remote = CharacterRig.Headless(Player.Height, RemoteLook.AvatarOf(new RemotePlayer())).Scale;
            // The renderer's two rig factories are read to confirm they build bodies at the same
            // height the scales above came from.
            var source = Source("Rendering", "SceneRenderer.cs");
            var remotes = Source("Rendering", "SceneRendererRemote.cs");
            return MathF.Abs(own - VehicleKeeper.DefaultRiderScale) < 1e-6f
                && MathF.Abs(remote - VehicleKeeper.DefaultRiderScale) < 1e-6f
                && source.Contains("=> CharacterRig.From(_gl, Player.Height, VillagerBodies.PlayerLook());",
                                   StringComparison.Ordinal)
                && remotes.Contains(
                    "player => CharacterRig.From(_gl, Player.Height, RemoteLook.AvatarOf(player)),",
                    StringComparison.Ordinal)
                || Say($"    own {own}, remote {remote}, default {VehicleKeeper.DefaultRiderScale}");
        });

        return failures;
    }

    // -----------------------------------------------------------------------
    // The card over the machines (PRD 45): the owner and what the machine is.
    // -----------------------------------------------------------------------

    private static int PlateChecks()
    {
        var failures = 0;
        var db = Machines();

        failures += Check("a machine somebody else left standing wears its owner's name and what it is, over"
            + " the highest thing it carries - and not a machine that is this player's, one somebody is"
            + " aboard, scenery, one this game made itself (single-player's), one with no owner named, or"
            + " one out of range", () =>
        {
            // The machines, each on its own spot: one somebody else left
            // standing, and one of each kind that wears no card.
            var keeper = new VehicleKeeper(db);
            var net = 1;
            // The eye stands 1.6 metres above the ground at a height of 64, at the origin.
            Vector3 eye = new Vector3(0f, 64f + WorldScale.ToVoxels(1.6f), 0f);
            // Places a machine the server told of at the given distance in metres along x, with an
            // optional sideways offset in z. Machine numbers count up from 1.
            Vehicle driver(VehicleKind kind, float metres, string owner, bool mine = false, float z = 0f)
            {
                Vector3 at = new(WorldScale.ToVoxels(metres), 64f, WorldScale.ToVoxels(z));
                return keeper.PlaceRemote(db.ForKind(kind), at, 0f, net++, mine: mine, ownerName: owner);
            }
            // The only machine that should wear a card: somebody else's, left standing eight
            // metres away.
            Vehicle theirs = driver(VehicleKind.Car, metres: 8f, owner: "Driver");
            Vehicle yours = driver(VehicleKind.Car, metres: 9f, owner: "Me", mine: true, z: 2f);
            Vehicle ridden = driver(VehicleKind.Balloon, metres: 6f, owner: "Pilot", z: -3f);
            ridden.Ridden = true;
            Vehicle scenery = driver(VehicleKind.Boat, metres: 7f, owner: "Nobody", z: 4f);
            scenery.Scenery = true;
            Vehicle nameless = driver(VehicleKind.Car, metres: 5f, owner: "", z: -5f);
            Vehicle far = driver(VehicleKind.Plane, metres: 60f, owner: "Far", z: 0f);
            // A machine this game placed itself, not from the server, six metres off.
            Vehicle own = keeper.Place(db.ForKind(VehicleKind.Car),
                new Vector3(WorldScale.ToVoxels(4f), 64f, WorldScale.ToVoxels(6f)), 0f, scenery: false);
            // Of the seven machines, only one may have a card. On failure the lines of every card
            // are printed.
            var cards = Hud.MachinePlates(keeper.All, eye);
            if (cards.Count != 1)
            {
                return Say($"    {cards.Count} cards: {string.Join(" | ", cards.Select(p => p.Line))}");
            }
            Hud.MachinePlate plate = cards[0];
            // The expected top of the machine is worked out from the height of its drawn span,
            // scaled by 0.125 and doubled.
            float height = VehicleBodies.Span(theirs.Machine).Item2 * 0.125f * 2f;
            // The card reads the owner's name in capitals with an apostrophe-s, then the machine's
            // name in capitals.
            if (plate.NetId != theirs.NetId || plate.Line != "DRIVER'S " + theirs.Machine.Name.ToUpperInvariant())
            {
                return Say($"    the card reads \"{plate.Line}\"");
            }
            // The card hangs over the machine itself, not over its feet.
            if (plate.Anchor.X != theirs.Position.X ||
                MathF.Abs(plate.Anchor.Y - (theirs.Position.Y + height + WorldScale.ToVoxels(0.35f))) > 1e-4f)
            {
                return Say($"    the card hangs at {plate.Anchor}, not over the machine's top");
            }
            // At eight metres the card is at full strength.
            if (plate.Fade < 0.99f)
            {
                return Say($"    the card at eight metres is {plate.Fade:F2} strong");
            }
            // From 50 metres along x, the plane at 60 metres is now in range and must have its
            // card.
            if (!Hud.MachinePlates(keeper.All,
                    new Vector3(WorldScale.ToVoxels(50f), 64f + WorldScale.ToVoxels(1.6f), 0f))
                .Any(p => p.Line.StartsWith("FAR'S", StringComparison.Ordinal)))
            {
                return Say("    the plane that was far off had no card when the eye came near");
            }
            // Twenty metres from the machine, its card fades.
            var fading = Hud.MachinePlates(keeper.All,
                    new Vector3(WorldScale.ToVoxels(-12f), 64f + WorldScale.ToVoxels(1.6f), 0f))
                .FirstOrDefault(p => p.NetId == theirs.NetId);
            var fadingFade = fading.Fade;
            // The fade is zero at 28 metres and one at no distance at all.
            return fadingFade > 0.02f && fadingFade < 0.95f
                && Hud.MachinePlateFade(WorldScale.ToVoxels(28f)) == 0f
                && Hud.MachinePlateFade(0f) == 1f
                && cards.All(p => p.NetId != yours.NetId && p.NetId != ridden.NetId
                                  && p.NetId != scenery.NetId && p.NetId != nameless.NetId
                                  && p.NetId != far.NetId && p.NetId != own.NetId)
                || Say($"    the card at twenty metres is {fading.Fade:F2} strong");
        });

        failures += Check("the HUD hangs the card in the world pass: the owner's name and the machine,"
            + " centred over the machine's top; none for single-player's machines (the game hands the HUD"
            + " none there)", () =>
        {
            // The item database gets a folder of its own under the temp path, named by a fresh
            // GUID, and the folder is deleted in the `finally`.
            var dir = Path.Combine(Path.GetTempPath(), "bw_machineplates_" + Guid.NewGuid().ToString("N"));
            try
            {
                var ui = new UiRenderer();
                var hud = new Hud(ui);
                // The world is built with no graphics context, and wild spawns are turned off.
                var entities = new EntityManager(new VoxelWorld(gl: null!, seed: 4242),
                                                 new ItemDatabase(dir, true), 7, null) { SuppressWildSpawns = true };
                // The camera is at the eye's height at the origin, level, looking along yaw 0
                // toward the car ten metres off.
                var camera = new Camera
                {
                    Position = new Vector3(0f, 64f + WorldScale.ToVoxels(1.6f), 0f),
                    Yaw = 0f, Pitch = 0f, AspectRatio = 1920f / 1080f,
                };
                var keeper = new VehicleKeeper(db);
                Vehicle machine = keeper.PlaceRemote(db.ForKind(VehicleKind.Car),
                    new Vector3(WorldScale.ToVoxels(10f), 64f, 0f), 0f, 1, mine: false, ownerName: "Driver");
                // The frame is started, the overlays are drawn with the machines, and the text the
                // HUD queued is read back with `TextOf`.
                ui.Begin(1920, 1080);
                hud.DrawWorldOverlays(1920, 1080, camera, entities, [], null, keeper.All);
                List<(string Line, float X, float BaselineY)> words = TextOf(ui);
                var expected = "DRIVER'S " + machine.Machine.Name.ToUpperInvariant();
                if (words.Count != 1 || words[0].Line != expected)
                {
                    return Say($"    the HUD drew [{string.Join(" | ", words.Select(d => d.Line))}],"
                        + $" not \"{expected}\"");
                }
                // And where it stands: centred over the machine, just above its top.
                if (!Hud.Project(Hud.MachinePlateAnchor(machine), camera.ViewProjection, 1920, 1080, out var where, out _))
                {
                    return Say("    the card's anchor does not project");
                }
                if (MathF.Abs(words[0].X - where.X) > 3f || words[0].BaselineY > where.Y
                    || where.Y - words[0].BaselineY > 40f)
                {
                    return Say($"    the card is not over the machine: at {words[0].X:0},{words[0].BaselineY:0}"
                        + $" against the anchor {where.X:0},{where.Y:0}");
                }
                // A second frame, drawn with no machines, must queue no text at all.
                ui.Begin(1920, 1080);
                hud.DrawWorldOverlays(1920, 1080, camera, entities, [], null, null);
                return TextOf(ui).Count == 0 || Say("    a call with no machines drew a card");
            }
            finally
            {
                // A failure to delete the temp folder is ignored, so the cleanup cannot turn a
                // pass into a failure.
                try
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch (IOException)
                {
                }
            }
        });

        failures += Check("wiring: the game hands the HUD the machines the server told it of, online only,"
            + " after the other players", () =>
        {
            string game = Source("Core", "Game.cs");
            string hud = Source("Core", "Hud.cs");
            var remotes = hud.IndexOf(
                "if (remotes is not null) DrawRemotePlates(width, height, camera, entities, villagers, remotes);",
                StringComparison.Ordinal);
            var machines = hud.IndexOf(
                "if (machines is not null) DrawMachinePlates(width, height, camera, machines);",
                StringComparison.Ordinal);
            // The game hands over its machines only online, and the HUD draws the machine plates
            // after the remote players' plates.
            return game.Contains("machines: Online ? _vehicles.All : null,", StringComparison.Ordinal)
                && remotes > 0 && machines > remotes
                && hud.Contains("DrawWorldOverlays(width, height, camera, entities, villagers ?? [], remotes, machines);",
                                StringComparison.Ordinal)
                || Say($"    {remotes} {machines}");
        });

        return failures;
    }

    // -----------------------------------------------------------------------
    // The shared bench's machine orders (PRD 38.25): the rig on the wire, the
    // server's id for a drawing, and the bench's judgement of a rig.
    // -----------------------------------------------------------------------

    private static int BenchChecks()
    {
        var failures = 0;
        var db = Machines();

        failures += Check("a machine's marks and rig go on the wire as numbers and come back whole;"
            + " an order for anything else carries none, and a machine order without one says so", () =>
        {
            // A copy of the stock boat is sent as a machine order. Its rig must come back with the
            // sail, the mast, the boom, the lantern count and the first mark equal to the boat's.
            var boat = VehicleDatabase.Copy(db.ForKind(VehicleKind.Boat));
            var read = Wire(BenchRequests.MachineOrder(boat).Write);
            MachineRig? rigBack = BenchOrder.Read(read.Reader).Rig;
            if (rigBack is null || !rigBack.HasSail || rigBack.Lanterns.Count != boat.Lanterns.Count
                || rigBack.MastX != boat.Sail!.X || rigBack.MastHeight != boat.Sail.MastHeight
                || rigBack.Boom != boat.Sail.Boom || rigBack.Marks[0] != boat.EngineX
                || read.Reader.AvailableBytes != 0)
            {
                return Say("    the rig did not come back");
            }
            // A machine order without a rig reads back with none.
            var none = BenchOrder.Read(Wire(new BenchOrder { Work = BenchWork.Machine, Rig = null }.Write).Reader);
            // No rig rides any other order: a weapon order is the same size
            // with one as without.
            var limp = new BenchOrder { Work = BenchWork.Weapon, Rig = new MachineRig { HasSail = true } };
            // A weapon order is the same size with a rig attached as without, so no rig bytes are
            // written for any order that is not a machine.
            var withRig = Size(limp.Write);
            var without = Size((limp with { Rig = null }).Write);
            return none.Rig is null && withRig == without
                || Say($"    a sword order is {withRig} bytes with a rig and {without} without");
        });

        failures += Check("a rig that names more lanterns than any boat carries is read to the limit and marked,"
            + " so the order is refused whole", () =>
        {
            var rig = new MachineRig();
            for (var i = 0; i < 9; i++)
            {
                // Nine lanterns are written, one more than the eight a rig is read to.
                rig.Lanterns.Add(((sbyte)i, (sbyte)1, (sbyte)1, (byte)2));
            }
            BenchOrder back = BenchOrder.Read(Wire(w =>
                new BenchOrder { Work = BenchWork.Machine, Rig = rig }.Write(w)).Reader);
            // Reading stops at eight lanterns and sets `TooMany`, so the order can be refused
            // rather than used with its list cut short.
            return back.Rig is { TooMany: true } && back.Rig.Lanterns.Count == 8
                || Say("    the long list was not marked");
        });

        failures += Check("the server's id for a machine is the shelf's id and six digits of the whole drawing:"
            + " the same drawing the same id, one cell or one lantern or one mark different another, and"
            + " the digits are not the client's to choose", () =>
        {
            var boat = VehicleDatabase.Copy(db.ForKind(VehicleKind.Boat));
            // The same drawing given twice, once as a fresh copy, must get the same id, so the id
            // depends on the drawing's contents and not on the object.
            var first = BenchRequests.MachineId("my-sloop", boat);
            var again = BenchRequests.MachineId("my-sloop", VehicleDatabase.Copy(boat));
            var movedCell = VehicleDatabase.Copy(boat);
            // Three changed drawings: one cell added far out, the engine mark moved by one, and
            // the sail taken away. Each must get an id of its own.
            movedCell.Cells.Add(new VehicleCellData { X = 100, Y = 100, Z = 100, Block = World.BlockType.ForgeWood });
            var movedMark = VehicleDatabase.Copy(boat);
            movedMark.EngineX += 1;
            var noSail = VehicleDatabase.Copy(boat);
            noSail.Sail = null;
            string[] all = [first,
                BenchRequests.MachineId("my-sloop", movedCell), BenchRequests.MachineId("my-sloop", movedMark),
                BenchRequests.MachineId("my-sloop", noSail)];
            // All four ids differ. Each is the shelf id, an underscore and six characters, and a
            // hundred-character shelf id is trimmed so the whole id stays at or below 47
            // characters.
            return first == again && all.Distinct().Count() == 4
                && first.StartsWith("my-sloop_", StringComparison.Ordinal)
                && first.Length == "my-sloop_".Length + 6
                && BenchRequests.MachineId(new string('x', 100), boat).Length <= 47
                || Say("    " + string.Join(" ", all));
        });

        failures += Check("the rig is judged as the wright's bench judges it: the game's own boat passes;"
            + " a sail through the hull, a mast, boom or cloth outside the bench's, a lantern with nothing"
            + " to hang from or on no chain, five lanterns, and a sail on a car do not", () =>
        {
            var failures = new List<string>();
            // The game's own boat, sail and lanterns as it already carries them, passes.
            if (MachineRigProblem(db, VehicleKind.Boat, _ => { }) is { } own)
            {
                failures.Add("the catboat was refused: " + own);
            }
            // A sail the bench would not allow and a lantern off the hull.
            if (MachineRigProblem(db, VehicleKind.Boat, b => { b.Sail!.X = 2; b.Sail.Boom = 40; }) is null)
            {
                failures.Add("a boom past the stern");
            }
            if (MachineRigProblem(db, VehicleKind.Boat, b => b.Sail!.MastHeight = 4) is null)
            {
                failures.Add("a stump of a mast");
            }
            if (MachineRigProblem(db, VehicleKind.Boat, b => b.Sail!.Boom = 90) is null)
            {
                failures.Add("a boom of ninety");
            }
            if (MachineRigProblem(db, VehicleKind.Boat, b => b.Sail!.Cloth = World.BlockType.Stone) is null)
            {
                failures.Add("stone sailcloth");
            }
            if (MachineRigProblem(db, VehicleKind.Boat, b => b.Lanterns[0].X = 120) is null)
            {
                failures.Add("a lantern off the hull");
            }
            if (MachineRigProblem(db, VehicleKind.Boat, b => b.Lanterns[0].Chain = 0) is null)
            {
                failures.Add("a chain of nothing");
            }
            if (MachineRigProblem(db, VehicleKind.Boat, b =>
                {
                    // Four more lanterns on the stock boat's first lantern's x and y, at z from 1
                    // to 4, all on a chain of 2, making five lanterns with the boat's own.
                    for (var i = 0; i < 4; i++)
                    {
                        b.Lanterns.Add(new VehicleLanternData
                        {
                            X = b.Lanterns[0].X, Y = b.Lanterns[0].Y, Z = i + 1, Chain = 2,
                        });
                    }
                }) is null)
            {
                failures.Add("five lanterns");
            }
            // A car carries no sail.
            if (MachineRigProblem(db, VehicleKind.Car, c => c.Sail = new VehicleSailData { X = 5, Y = 1, Z = 5 }) is null)
            {
                failures.Add("a sail on a car");
            }
            return failures.Count == 0 || Say("    " + string.Join("; ", failures));
        });

        return failures;
    }

    /// <summary>The bench's judgement over a rigged copy of a machine from the catalogue; null when it passes.</summary>
    private static string? MachineRigProblem(VehicleDatabase db, VehicleKind kind, Action<VehicleBlueprint> change)
    {
        // The changed copy is used only to take the rig from.
        var drawn = VehicleDatabase.Copy(db.ForKind(kind));
        change(drawn);
        MachineRig rig = BenchRequests.RigOf(drawn);
        // The rig is then applied to a fresh copy of the stock machine with its sail and lanterns
        // removed, so whatever sail and lanterns the result has come from the rig alone.
        // `ApplyRig` returns the reason for a refusal, or null.
        var shape = VehicleDatabase.Copy(db.ForKind(kind));
        shape.Sail = null;
        shape.Lanterns = [];
        return BenchRequests.ApplyRig(shape, rig);
    }

    // -----------------------------------------------------------------------
    // The game's own wiring: the Mount slot, E and H, the frame's order, and
    // the server's answers.
    // -----------------------------------------------------------------------

    private static int WiringChecks()
    {
        var failures = 0;

        failures += Check("the Mount slot's item is held while its machine stands (online): refused to come out,"
            + " refused another over it - and free in single-player, where nothing sets the flag", () =>
        {
            var player = new Player();
            ItemDefinition car = ItemDefinition.NewVehicle(VehicleKind.Car);
            ItemDefinition boat = ItemDefinition.NewVehicle(VehicleKind.Boat);
            player.Inventory.TryAdd(car);
            player.Equipment.Equip(car);
            player.Inventory.TryAdd(boat);
            // Marks the Mount slot as in use.
            player.MountInUse = true;
            var takenOff = BagRequests.Unequip(player, EquipSlot.Mount);
            var putOver = BagRequests.Equip(player, boat);
            // While the slot is in use, taking the car off is refused with the line telling the
            // player to put the machine away first. Equipping the boat over it is refused too, and
            // the car stays in the slot.
            var held = !takenOff.Done && takenOff.Line == "PUT YOUR MACHINE AWAY FIRST  H" && !putOver.Done
                && ReferenceEquals(player.Equipment.Get(EquipSlot.Mount), car);
            // Once the flag is cleared, the same unequip succeeds and empties the slot. A new
            // player starts with the flag off.
            player.MountInUse = false;
            var freed = BagRequests.Unequip(player, EquipSlot.Mount);
            return held && freed.Done && player.Equipment.Get(EquipSlot.Mount) is null && !new Player().MountInUse
                || Say($"    held {held}, freed {freed.Done}");
        });

        // The three sources are read once, outside any check, and shared by the remaining checks.
        string game = Source("Core", "Game.cs");
        string session = Source("Core", "GameOnlineSession.cs");
        string vehicles = Source("Core", "GameOnlineVehicles.cs");

        failures += Check("wiring: E asks the server online and the keeper's own Interact is only the single-player"
            + " branch; H asks the server before it does anything; the keys are noted where the ride is steered"
            + " and sent with the frame", () =>
        {
            var missing = new List<string>();
            if (!game.Contains("else if (Online ? OnlineVehicleInteract() : _vehicles.Interact(_player, aground: _player.OnGround, world: _world))"))
            {
                missing.Add("E");
            }
            var summon = game.IndexOf("private void SummonMount()", StringComparison.Ordinal);
            // The `if (Online)` branch has to be within the first 200 characters of `SummonMount`
            // and the online call within the first 260, so the online branch comes before anything
            // else the method does.
            if (summon < 0 || !game.Substring(summon, 200).Contains("if (Online)", StringComparison.Ordinal)
                || !game.Substring(summon, 260).Contains("OnlineSummonMount();", StringComparison.Ordinal))
            {
                missing.Add("H");
            }
            // The keys are noted in three forms: while steering, while not steering but with Alt
            // read, and with everything off.
            if (!game.Contains("NoteRideKeys(keyAhead, keyAstern, AltIsDown());")
                || !game.Contains("NoteRideKeys(false, false, AltIsDown());")
                || !game.Contains("NoteRideKeys(false, false, false);"))
            {
                missing.Add("keys");
            }
            if (!session.Contains("flags | held | RideFlags()"))
            {
                missing.Add("flags");
            }
            return missing.Count == 0 || Say("    " + string.Join(", ", missing));
        });

        failures += Check("wiring: a frame steers the ride in the order the server steers it in - the machine"
            + " reads the keys, the ground's footing, the body's step, THEN the input is recorded, THEN the"
            + " machine follows the body", () =>
        {
            // Each search starts from the previous match, so each marker has to come after the one
            // before. If a marker is missing, `IndexOf` gives −1, and the next search, started at
            // −1, throws. `Check` counts that as a failure.
            var steer = game.IndexOf("_vehicles.SteerBoat(dt, _player, _world, keyAhead, keyAstern, press: sprint);",
                                     StringComparison.Ordinal);
            var footing = game.IndexOf("ApplyMountainFooting();", steer, StringComparison.Ordinal);
            var step = game.IndexOf("_player.Update(_world, dt, wish, jump, sprint, descend,", footing,
                                    StringComparison.Ordinal);
            var record = game.IndexOf("if (Online) RecordOnlineInput(", step, StringComparison.Ordinal);
            var follow = game.IndexOf("_vehicles.Update(dt, _player, WheelRadiusVoxels);", record,
                                      StringComparison.Ordinal);
            return steer > 0 && footing > steer && step > footing && record > step && follow > record
                || Say($"    {steer} {footing} {step} {record} {follow}");
        });

        failures += Check("wiring: the server's machines are stood up and moved every frame the world is the"
            + " captain's, the answers carried out, other people's riders seated after they are posed, and a"
            + " new world forgets the last one's machines", () =>
        {
            var benches = session.IndexOf("TickOnlineBenches(session);", StringComparison.Ordinal);
            // The vehicles are ticked after the benches, and the remote riders are seated after
            // `PoseRemotes`, searched the same way from the earlier match.
            var machines = session.IndexOf("TickOnlineVehicles(session, dt);", benches, StringComparison.Ordinal);
            var posed = session.IndexOf("session.PoseRemotes();", StringComparison.Ordinal);
            var seated = session.IndexOf("SeatRemoteRiders();", posed, StringComparison.Ordinal);
            return benches > 0 && machines > benches && posed > 0 && seated > posed
                && game.Contains("_online?.Machines.Clear();")
                && vehicles.Contains("machines.Sync(_vehicles, session.ClockNow, dt, MachineAppeared, MachineGone);")
                && vehicles.Contains("_vehicles.SoundOthers();")
                || Say($"    {benches} {machines} {posed} {seated}");
        });

        failures += Check("wiring: the game takes what the server says as the truth of a ride - Mounted climbs"
            + " the captain in with the keeper's own Mount, Dismounted and Ejected step them off with Eject -"
            + " and never moves a machine of its own accord", () =>
        {
            var at = vehicles.IndexOf("private void TakeVehicleAnswer", StringComparison.Ordinal);
            // The answer handler's text runs from its declaration to the end of the file. The
            // place and remove checks below search the whole vehicles file.
            var handler = at < 0 ? "" : vehicles.Substring(at);
            return handler.Contains("_vehicles.Mount(_player, machine, _world)")
                && handler.Contains("_vehicles.Eject(_player, announce: false)")
                && handler.Contains("case VehicleAnswerKind.Dismounted:")
                && handler.Contains("case VehicleAnswerKind.Ejected:")
                && !vehicles.Contains("_vehicles.Place(") && !vehicles.Contains("_vehicles.Remove(")
                || Say("    the answer handler");
        });

        return failures;
    }

    /// <summary>The lines of text the renderer queued, each with its centre and baseline.</summary>
    private static List<(string Line, float X, float BaselineY)> TextOf(UiRenderer ui)
    {
        // The U coordinate of the tab cell marks solid fills, which are not letters, and those
        // quads are left out.
        var solid = UiRenderer.CellU('\t');
        // Maps each character's U coordinate in the font back to the character. Only capitals,
        // digits and the few marks a card can use are known.
        var glyph = new Dictionary<float, char>();
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-.'";
        foreach (var c in chars)
        {
            glyph[UiRenderer.CellU(c)] = c;
        }
        // Keeps only quads that are not solid fills, not fully black and not nearly transparent.
        var queued = ui.QueuedForChecks()
            .Where(q => q.U != solid && q.Colour.X + q.Colour.Y + q.Colour.Z > 0f && q.Colour.W > 0.01f)
            .ToList();
        var lines = new List<(string Line, float X, float BaselineY)>();
        // Quads that share a rounded Y are treated as one line of text.
        foreach (var row in queued.GroupBy(q => (int)MathF.Round(q.Y)))
        {
            var cells = row.OrderBy(q => q.X).ToList();
            // The advance between letters is taken as 6 for every 7 of cell height, in whole
            // units: a cell 14 high gives an advance of 12.
            var pitch = 6f * MathF.Round(cells[0].H / 7f);
            var line = new System.Text.StringBuilder();
            for (var i = 0; i < cells.Count; i++)
            {
                if (i > 0)
                {
                    // A gap of more than one advance between neighbouring quads becomes spaces:
                    // two advances give one space.
                    line.Append(' ', Math.Max(0, (int)MathF.Round((cells[i].X - cells[i - 1].X) / pitch) - 1));
                }
                // Any U the map does not know becomes "?".
                line.Append(glyph.GetValueOrDefault(cells[i].U, '?'));
            }
            // The line's X is the middle between the first cell's left edge and the last cell's
            // right edge. Its baseline is the row's rounded Y.
            lines.Add((line.ToString(), (cells[0].X + cells[^1].X + cells[^1].W) * 0.5f, row.Key));
        }
        return lines;
    }
}
