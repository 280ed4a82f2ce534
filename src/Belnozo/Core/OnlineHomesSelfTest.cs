/*
 * Runs four checks of the personal-home messages and returns how many failed. Each check goes
 * through Check, which turns a false result or an exception into one failure, and each check's
 * reason is printed by Say. Session builds an OnlineSession whose outgoing messages are collected
 * as raw bytes in a list the check owns. JoinForChecks and ReceiveForChecks then drive the session
 * from that list. For the cross-process check, AskChild starts this same executable with the child
 * section's name and the ask as hex. RunChild decodes that ask, prints a one-home view as hex
 * between two markers, and AskChild cuts the bytes back out of the child's output.
 */
using System.Diagnostics;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Checks the personal homes on the wire:
///   * a home ask goes out only once joined, under its own id, and reads back whole;
///   * a home view heard lands in the session's queue, and a deed crosses it whole;
///   * the view's two lists keep their own caps and stay in step;
///   * another process (the host is another program) reads the ask, and its answer reads whole here.
/// No network is opened: the session is joined for checks, and the child speaks through its output.
/// </summary>
public static class OnlineHomesSelfTest
{
    public const string Section = "Online homes";

    /// <summary>The child-process section the answer prints under.</summary>
    public const string ChildSection = "Online homes (child)";

    /// <summary>
    /// Runs the checks in order and adds up their failures, so a result of zero means every check
    /// passed.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += Check("A HOME ASK GOES OUT ONLY WHEN JOINED: before the join nothing is sent and the sequence is 0; joined, the ask goes out under HomeRequest (210) with the sequence it returned, and its kind, plot, name and furniture read back as they were given", AskOnTheWire);
        failures += Check("A HOME VIEW HEARD IS KEPT FOR THE GAME: the session queues it, and the deed in it comes back as it was saved - its doors, its spawn, its furniture - without the owner, mine and version that belong to the wire", ViewIsKept);
        failures += Check("THE VIEW'S LISTS KEEP THEIR OWN CAPS: 130 homes go out as 128, and the removed plots after them still read in step", ViewCaps);
        failures += Check("ANOTHER PROCESS READS THE ASK (the host is another program): a child reads the furnish ask from its bytes and answers the deed it names, and the answer, heard by the session here, gives the keeper that deed with its name and furniture", AnotherProcess);
        return failures;
    }

    /// <summary>
    /// Prints the reason and always returns false. A check can then fail with `return Say(...)`, or
    /// write `passed || Say(...)`, where the reason is printed only when the test on the left is
    /// false.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// An exception inside a check is printed with its type and message and counted as a failure,
    /// so one broken check does not stop the others. The 1 or 0 it returns is what Run adds up.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>A session that never opens a socket: its sign-in names this machine only, and
    /// what it sends goes to <paramref name="sent"/>.</summary>
    private static OnlineSession Session(List<byte[]> sent)
    {
        var session = new OnlineSession(new OnlineSignIn("localhost", 1, "t", "T"), new RemotePlayers());
        // Every message the session would send is appended to the caller's list as its bytes. The
        // checks then read those bytes with NetDataReader, id byte first.
        session.SentForChecks = sent.Add;
        return session;
    }

    /// <summary>
    /// Builds a new ask on every call, so the ask handed to SendHome and the one compared against
    /// are separate objects. The second piece has Upper set, so that flag's round trip is checked
    /// as well.
    /// </summary>
    private static HomeRequest Furnish() => new()
    {
        Kind = HomeAsk.Furnish, X = 120, Z = -48, Name = "THE MILL HOUSE",
        Furniture =
        [
            new FurnitureLine { Asset = "bed_simple", X = 2, Z = 3, Rotation = 1 },
            new FurnitureLine { Asset = "storage_chest", X = 4, Z = 1, Rotation = 2, Upper = true },
        ],
    };

    /// <summary>
    /// Compares the pieces pairwise in order. Zip stops at the shorter list, so only the Count test
    /// catches a piece that was lost or added.
    /// </summary>
    private static bool SameFurniture(List<FurnitureLine> a, List<FurnitureLine> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Asset == p.Second.Asset && p.First.X == p.Second.X
            && p.First.Z == p.Second.Z && p.First.Rotation == p.Second.Rotation && p.First.Upper == p.Second.Upper);

    private static bool AskOnTheWire()
    {
        var sent = new List<byte[]>();
        using var session = Session(sent);
        // Before the join, SendHome must return 0 and leave the list empty; 0 is the sequence of
        // an ask that did not go out.
        if (session.SendHome(Furnish()) != 0u || sent.Count != 0)
            return Say($"    before the join the ask went out ({sent.Count} message(s))");
        session.JoinForChecks();
        uint seq = session.SendHome(Furnish());
        if (seq == 0u || sent.Count != 1) return Say($"    joined: sequence {seq}, {sent.Count} message(s) sent");
        // The first byte of a sent message is its id and the rest is the body, so HomeRequest.Read
        // is given the reader after the id byte has been taken.
        var r = new NetDataReader(sent[0]);
        var id = r.GetByte();
        if (id != (byte)Msg.HomeRequest) return Say($"    the ask went out under {id}, not {(byte)Msg.HomeRequest}");
        var back = HomeRequest.Read(r);
        var given = Furnish();
        // Furnish never sets Seq, so the Seq read back can only have been stamped by the session,
        // and it must equal the value SendHome returned.
        if (back.Seq != seq || back.Kind != given.Kind || back.X != given.X || back.Z != given.Z || back.Name != given.Name)
            return Say($"    read back seq {back.Seq} (sent {seq}), {back.Kind} at ({back.X},{back.Z}) '{back.Name}'");
        if (!SameFurniture(back.Furniture, given.Furniture))
            return Say($"    {back.Furniture.Count} piece(s) read back of {given.Furniture.Count}, or not the same");
        return true;
    }

    private static bool ViewIsKept()
    {
        // Every field holds a value that is not the default, so a field the wire dropped or
        // swapped would show up in the comparison. DoorsOpen has a gap between its two set bits,
        // so a shifted or cut-short mask would also differ.
        var deed = new SavedHome
        {
            X = 64, Z = 96, Home = "cottage_small", Name = "HOME", Rotation = 3, GroundY = 71, Paid = 450,
            DoorsOpen = 0b101, Respawn = true, SpawnX = 66, SpawnY = 72, SpawnZ = 99,
            Furniture = [new SavedFurniture { Asset = "table_round", X = 1, Z = 2, Rotation = 1 }],
        };
        var w = new NetDataWriter();
        // Write puts the id byte first, which is what ReceiveForChecks expects. ViewCaps skips
        // that byte itself because it calls HomeView.Read directly.
        new HomeView { Kind = HomeViewKind.Upsert, Homes = [HomeRecord.Of(deed, "OWNER", true, 7)] }.Write(w);
        using var session = Session([]);
        // The session reads the whole message and dispatches it by id. A view it keeps lands in
        // the HomeViews queue, which is the only place this check looks.
        session.ReceiveForChecks(new NetDataReader(w.CopyData()));
        if (!session.HomeViews.TryDequeue(out var view)) return Say("    the view was not kept");
        if (view.Kind != HomeViewKind.Upsert || view.Homes.Count != 1)
            return Say($"    kept {view.Kind} with {view.Homes.Count} home(s)");
        var record = view.Homes[0];
        // Owner, Mine and Version exist only on the wire record and are checked here. ToDeed below
        // must bring back only the deed's own fields.
        if (record.Owner != "OWNER" || !record.Mine || record.Version != 7)
            return Say($"    the wire's fields read '{record.Owner}', mine {record.Mine}, version {record.Version}");
        var back = record.ToDeed();
        if (back.X != deed.X || back.Z != deed.Z || back.Home != deed.Home || back.Name != deed.Name
            || back.Rotation != deed.Rotation || back.GroundY != deed.GroundY || back.Paid != deed.Paid
            || back.DoorsOpen != deed.DoorsOpen || back.Respawn != deed.Respawn
            || (back.SpawnX, back.SpawnY, back.SpawnZ) != (deed.SpawnX, deed.SpawnY, deed.SpawnZ))
            return Say($"    the deed came back as {back.Home} '{back.Name}' at ({back.X},{back.Z}), doors {back.DoorsOpen}, spawn ({back.SpawnX},{back.SpawnY},{back.SpawnZ})");
        if (back.Furniture.Count != 1 || back.Furniture[0].Asset != "table_round" || back.Furniture[0].Rotation != 1)
            return Say($"    {back.Furniture.Count} piece(s) came back");
        return true;
    }

    private static bool ViewCaps()
    {
        var view = new HomeView { Kind = HomeViewKind.Mine };
        // Writes 130 homes against a cap the check's name gives as 128. Because the last home read
        // back has X equal to MaxHomes - 1, the writer keeps the first MaxHomes homes and drops
        // the rest.
        for (var i = 0; i < 130; i++) view.Homes.Add(new HomeRecord { X = i, Z = -i, Home = "cottage_small" });
        // The removed plots are written after the capped homes. If the count written for the homes
        // disagreed with the number actually written, these two plots would read back wrong.
        view.Removed.Add((5, 6));
        view.Removed.Add((-7, 8));
        var w = new NetDataWriter();
        view.Write(w);
        var r = new NetDataReader(w.CopyData());
        // Skips the id byte, because HomeView.Read takes only the body.
        r.GetByte();
        var back = HomeView.Read(r);
        if (back.Homes.Count != TownMsg.MaxHomes) return Say($"    {back.Homes.Count} homes read back, not {TownMsg.MaxHomes}");
        if (back.Homes[^1].X != TownMsg.MaxHomes - 1) return Say($"    the last home read is at {back.Homes[^1].X}");
        if (back.Removed.Count != 2 || back.Removed[0] != (5, 6) || back.Removed[1] != (-7, 8))
            return Say($"    removed read back as {string.Join(" ", back.Removed)}");
        return true;
    }

    /// <summary>
    /// The child's side: reads the ask from its bytes (args[2], hex) and answers, between markers,
    /// the deed it names as a view of one changed holding. An ask that is not a home ask is refused.
    /// </summary>
    public static int RunChild(string[] args)
    {
        // AskChild passes "--selftest", the section name and the hex ask, so the ask is the third
        // argument; a shorter argument list is refused with exit code 1.
        if (args.Length < 3)
        {
            Console.WriteLine("HOMES-REFUSED no ask given");
            return 1;
        }
        var r = new NetDataReader(Convert.FromHexString(args[2]));
        var id = r.GetByte();
        if (id != (byte)Msg.HomeRequest)
        {
            Console.WriteLine($"HOMES-REFUSED {id} is not a home ask");
            return 1;
        }
        var ask = HomeRequest.Read(r);
        // The answer echoes the ask's plot, name and furniture. Version carries the ask's Seq,
        // which lets the parent check that this answer belongs to its own ask.
        var record = new HomeRecord
        {
            X = ask.X, Z = ask.Z, Name = ask.Name, Furniture = ask.Furniture,
            Owner = "CHILD", Mine = true, Version = (int)ask.Seq,
        };
        var w = new NetDataWriter();
        new HomeView { Kind = HomeViewKind.Upsert, Homes = [record] }.Write(w);
        // The markers let the parent find the hex among anything else the process prints on its
        // output.
        Console.WriteLine("HOMES-BEGIN");
        Console.WriteLine(Convert.ToHexString(w.CopyData()));
        Console.WriteLine("HOMES-END");
        return 0;
    }

    private static byte[]? AskChild(byte[] ask)
    {
        // Starts this same executable again. Its output is redirected so it can be read here;
        // standard error is redirected too but never read.
        ProcessStartInfo startInfo = new(Environment.ProcessPath!, ["--selftest", ChildSection, Convert.ToHexString(ask)])
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(startInfo)!;
        // ReadToEnd returns only once the child closes its output. The wait after it allows up to
        // 120000 ms for the process to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(120000);
        var begin = output.IndexOf("HOMES-BEGIN", StringComparison.Ordinal);
        var end = output.IndexOf("HOMES-END", StringComparison.Ordinal);
        // A missing or out-of-order marker is no answer at all.
        return begin < 0 || end < begin ? null : Convert.FromHexString(output[(begin + "HOMES-BEGIN".Length)..end].Trim());
    }

    private static bool AnotherProcess()
    {
        var sent = new List<byte[]>();
        using var session = Session(sent);
        session.JoinForChecks();
        var given = Furnish();
        uint seq = session.SendHome(given);
        if (sent.Count != 1) return Say($"    {sent.Count} message(s) sent");
        var answer = AskChild(sent[0]);
        if (answer == null) return Say("    the child answered nothing");
        session.ReceiveForChecks(new NetDataReader(answer));
        if (!session.HomeViews.TryDequeue(out var view) || view.Homes.Count != 1)
            return Say("    the child's answer was not kept as a view of one home");
        // A Version equal to the sequence this session returned shows that the child answered this
        // ask and not another one.
        if (view.Homes[0].Version != (int)seq) return Say($"    the child answered ask {view.Homes[0].Version}, not {seq}");
        // Gives the child's deed to a HomeKeeper on a new world, then checks that the keeper owns
        // the asked plot (120, -48) and holds the same name and pieces.
        var keeper = new HomeKeeper(new VoxelWorld(null, 4242));
        keeper.SetDeed(view.Homes[0].ToDeed());
        if (!keeper.Owns(given.X, given.Z)) return Say($"    the keeper does not own ({given.X},{given.Z})");
        // Single throws if the keeper holds no deed or more than one, and Check counts that as a
        // failure.
        var deed = keeper.Deeds.Single();
        if (deed.Name != given.Name || deed.Furniture.Count != given.Furniture.Count
            || !deed.Furniture.Zip(given.Furniture).All(p => p.First.Asset == p.Second.Asset && p.First.Upper == p.Second.Upper))
            return Say($"    the deed reads '{deed.Name}' with {deed.Furniture.Count} piece(s)");
        return true;
    }
}
