/*
 * Checks the mayor's request and reply messages by writing them with LiteNetLib writers and
 * reading the bytes back. Every read starts just past the leading message code, the way Wire and
 * PastCode position the reader. Chunks cuts a plan into pieces and feeds them to
 * MayorChunkAssembler in and out of order. Refusals hands the readers malformed byte strings and
 * expects InvalidDataException from Read and false from TryRead. Outcomes maps every rule outcome
 * to its wire outcome and back. Run adds one for each failed check, and Check turns any exception
 * into a failure so the later checks still run.
 */
using System.IO;
using System.Text;
using Belnozo.Online;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The mayor's messages on the wire: an ask and an answer read back as written, a plan cut into
/// full-size chunks and put back together only in turn, a message that breaks the rules refused
/// in words (never another exception), and the rule's outcomes carried across and back.
/// </summary>
public static class MayorWireSelfTest
{
    public const string Section = "Mayor wire";

    public static int Run()
    {
        var failures = 0;
        failures += Check("AN ASK AND AN ANSWER READ BACK AS WRITTEN: a Collect ask under 30 carries no plan; a reply under 31 keeps its outcome, its line, what was spent and its revision, and a line past 160 letters goes out cut", RoundTrips);
        failures += Check("A PLAN GOES IN FULL-SIZE CHUNKS AND COMES BACK ONLY IN TURN: 20,000 bytes go as 8,192, 8,192 and 3,616 and come back whole; a chunk out of turn, a short chunk before the last, or a new first chunk voids the plan open; nothing past 64 KB is cut", Chunks);
        failures += Check("A MESSAGE THAT BREAKS THE RULES IS REFUSED IN WORDS: a Collect carrying a chunk, a plan of 9 chunks, a kind of ask or an outcome that names nothing, a negative revision, bytes left over, or a message cut short all say InvalidDataException, and TryRead says no", Refusals);
        failures += Check("THE RULE'S OUTCOMES CROSS AND COME BACK: every outcome the wire carries comes back as itself (short as the purse, too soon as the cooldown), waiting goes as a refusal, and every wire outcome has its own words", Outcomes);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Prints the exception type and message, then pass or FAIL, and returns 1 on failure so Run
    /// can sum the results.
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

    /// <summary>The bytes a writer puts down, with the leading message code read off.</summary>
    private static NetDataReader Wire(Action<NetDataWriter> write, out byte code)
    {
        var w = new NetDataWriter();
        write(w);
        // CopyData gives the reader exactly the bytes that would be sent. GetByte then consumes
        // the code, leaving the reader at the body that Read expects.
        var r = new NetDataReader(w.CopyData());
        code = r.GetByte();
        return r;
    }

    private static bool RoundTrips()
    {
        // Make returns a list of requests; a Collect carries no plan, so it must come out as
        // exactly one.
        var asked = MayorRequest.Make(7, MayorAskKind.Collect, -320, 448, 12);
        if (asked.Count != 1) return Say($"    a Collect was made as {asked.Count} requests");
        var r = Wire(asked[0].Write, out var code);
        if (code != 30) return Say($"    the ask went under {code}");
        var ask = MayorRequest.Read(r);
        // A plan-free ask must read back with ChunkCount 0, empty Data and IsLast set.
        if (ask.Seq != 7 || ask.Kind != MayorAskKind.Collect || ask.SiteX != -320 || ask.SiteZ != 448 || ask.BaseRevision != 12
            || ask.ChunkCount != 0 || ask.Data.Length != 0 || !ask.IsLast)
            return Say($"    the ask read back as {ask.Kind} {ask.Seq} at {ask.SiteX},{ask.SiteZ} revision {ask.BaseRevision}, {ask.ChunkCount} chunks");

        // Of takes Seq from the ask, which is why the reply must read back with Seq 7.
        var reply = MayorReply.Of(ask, new MayorResult(true, "COLLECTED", Spent: 0, Earned: 340, Reputation: 9, Revision: 13, Outcome: MayorOutcome.Done));
        var back = MayorReply.Read(Wire(reply.Write, out code));
        if (code != 31) return Say($"    the reply went under {code}");
        if (!back.Ok || back.Seq != 7 || back.Line != "COLLECTED" || back.Earned != 340 || back.Spent != 0 || back.Reputation != 9 || back.Revision != 13)
            return Say($"    the reply read back as {back.Outcome} '{back.Line}' +{back.Earned} -{back.Spent} rep {back.Reputation} rev {back.Revision}");
        // ToResult turns the wire reply back into a MayorResult, whose outcome must be
        // MayorOutcome.Done again.
        var result = back.ToResult();
        if (!result.Ok || result.Earned != 340 || result.Outcome != MayorOutcome.Done) return Say($"    the rule reads {result}");

        // A 200-letter line must arrive cut to 160, and a refusal must not read as Ok.
        var longLine = MayorReply.Refusal(ask, MayorWireOutcome.Refused, new string('A', 200));
        var cut = MayorReply.Read(Wire(longLine.Write, out _));
        if (cut.Line.Length != 160 || cut.Ok) return Say($"    a 200-letter line came back {cut.Line.Length} letters long");
        // With no line given, Words must fall back to what LineOf gives for the outcome.
        if (MayorReply.Refusal(ask, MayorWireOutcome.Stale).Words != MayorWire.LineOf(MayorWireOutcome.Stale))
            return Say("    a refusal with no line does not read the outcome's words");
        return true;
    }

    private static bool Chunks()
    {
        var text = new string('x', 20000);
        // 'x' takes one byte as text, so 20,000 bytes split at 8,192 give 8,192 + 8,192 + 3,616.
        var pieces = MayorChunks.Split(text);
        if (!pieces.Select(p => p.Length).SequenceEqual([8192, 8192, 3616])) return Say($"    cut as {string.Join(", ", pieces.Select(p => p.Length))}");
        // Offer's first argument has this type; the 1 and 2 below are two such keys.
        var assembler = new MayorChunkAssembler<int>();
        byte[] whole = [];
        for (int i = 0; i < pieces.Count; i++)
        {
            // Each Offer must answer Pending until the last index, then Complete, handing out the
            // joined bytes through whole.
            var state = assembler.Offer(1, i, pieces.Count, pieces[i], out whole);
            if (state != (i == pieces.Count - 1 ? ChunkState.Complete : ChunkState.Pending)) return Say($"    chunk {i} was {state}");
        }
        if (MayorChunks.TextOf(whole) != text) return Say($"    {whole.Length} bytes came back, not the plan");

        assembler.Offer(1, 0, 3, pieces[0], out _);
        // After chunk 0 of 3, jumping to index 2 must return Bad, close the open plan and make
        // Voided 1.
        if (assembler.Offer(1, 2, 3, pieces[2], out _) != ChunkState.Bad || assembler.Open || assembler.Voided != 1)
            return Say($"    a chunk out of turn left the plan open {assembler.Open}, voided {assembler.Voided}");
        assembler.Offer(1, 0, 3, pieces[0], out _);
        // pieces[2] is 3,616 bytes, short of a full chunk, so it is refused as index 1 of 3;
        // Voided becomes 2.
        if (assembler.Offer(1, 1, 3, pieces[2], out _) != ChunkState.Bad) return Say("    a short chunk before the last was taken");
        assembler.Offer(1, 0, 3, pieces[0], out _);
        assembler.Offer(2, 0, 3, pieces[0], out _);
        // Key 2's first chunk displaces key 1's open plan, bringing Voided to 3, and leaves key
        // 2's plan open.
        if (assembler.Voided != 3 || !assembler.Open) return Say($"    a new first chunk voided {assembler.Voided} in all");
        try
        {
            // 65,537 is one byte over 64 KB (65,536), so Split must throw ArgumentException
            // instead of returning chunks.
            MayorChunks.Split(new string('x', 65537));
            return Say("    a plan past 64 KB was cut");
        }
        catch (ArgumentException) { }
        // These two bytes are not valid UTF-8, so TextOf must return null rather than text.
        if (MayorChunks.TextOf([0xC3, 0x28]) != null) return Say("    bytes that are no text read as text");
        return true;
    }

    /// <summary>Whether a reader of these bytes is refused in words, and TryRead says no.</summary>
    private static bool Refused<T>(byte[] bytes, Func<NetDataReader, T> read, Func<NetDataReader, bool> tryRead)
    {
        try
        {
            // Only InvalidDataException counts as refused; any other exception escapes to Check
            // and fails the check.
            read(PastCode(bytes));
            return false;
        }
        catch (InvalidDataException) { }
        // A fresh reader is used because Read has already moved the first one.
        return !tryRead(PastCode(bytes));
    }

    /// <summary>A reader of these bytes, past the message code, as the session hands a message on.</summary>
    private static NetDataReader PastCode(byte[] bytes)
    {
        var r = new NetDataReader(bytes);
        r.GetByte();
        return r;
    }

    private static byte[] Written(Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        return w.CopyData();
    }

    private static bool Refusals()
    {
        // A valid Collect, whose bytes are reused below with a zero byte added or the tail cut
        // off.
        var plain = new MayorRequest { Seq = 1, Kind = MayorAskKind.Collect, SiteX = 5, SiteZ = 6 };
        var bad = new List<(string Why, byte[] Bytes)>
        {
            ("a Collect carrying a chunk", Written(new MayorRequest { Seq = 1, Kind = MayorAskKind.Collect, ChunkCount = 1, Data = [1] }.Write)),
            ("a plan of 9 chunks", Written(new MayorRequest { Seq = 1, Kind = MayorAskKind.Judge, ChunkCount = 9, Data = [1] }.Write)),
            ("a kind of ask that names nothing", Written(new MayorRequest { Seq = 1, Kind = (MayorAskKind)77 }.Write)),
            ("bytes left over", [.. Written(plain.Write), 0]),
            ("a message cut short", Written(plain.Write)[..10]),
        };
        foreach (var (why, bytes) in bad)
            if (!Refused(bytes, MayorRequest.Read, r => MayorRequest.TryRead(r, out _))) return Say($"    {why} was read");
        var badReplies = new List<(string Why, byte[] Bytes)>
        {
            ("an outcome that names nothing", Written(new MayorReply { Kind = MayorAskKind.View, Outcome = (MayorWireOutcome)200 }.Write)),
            ("a negative revision", Written(new MayorReply { Kind = MayorAskKind.View, Revision = -1 }.Write)),
        };
        foreach (var (why, bytes) in badReplies)
            if (!Refused(bytes, MayorReply.Read, r => MayorReply.TryRead(r, out _))) return Say($"    a reply with {why} was read");
        // A good ask must still pass TryRead, which shows the refusals above come from each fault
        // rather than from a reader that refuses everything.
        if (!MayorRequest.TryRead(PastCode(Written(plain.Write)), out var good) || good.SiteZ != 6)
            return Say("    a good ask was refused");
        return true;
    }

    private static bool Outcomes()
    {
        foreach (var outcome in Enum.GetValues<MayorOutcome>())
        {
            var wire = MayorWire.FromRule(outcome);
            var back = MayorWire.ToRule(wire);
            // Waiting, Spoiled and Nothing have no wire outcome of their own and must go as
            // Refused; every other rule outcome must come back as itself.
            bool carried = outcome is not (MayorOutcome.Waiting or MayorOutcome.Spoiled or MayorOutcome.Nothing);
            if (carried && back != outcome) return Say($"    {outcome} went as {wire} and came back {back}");
            if (!carried && wire != MayorWireOutcome.Refused) return Say($"    {outcome} went as {wire}");
        }
        if (MayorWire.FromRule(MayorOutcome.Short) != MayorWireOutcome.Purse || MayorWire.FromRule(MayorOutcome.TooSoon) != MayorWireOutcome.Cooldown)
            return Say("    short or too soon go under another name");
        var words = Enum.GetValues<MayorWireOutcome>().Select(MayorWire.LineOf).ToList();
        // Comparing the distinct count with the full count catches any two wire outcomes sharing a
        // line.
        if (words.Distinct().Count() != words.Count) return Say("    two wire outcomes share their words");
        foreach (var kind in Enum.GetValues<MayorAskKind>())
            if (MayorWire.AskOf(MayorWire.CallOf(kind)) != kind) return Say($"    {kind} does not cross to a call and back");
        return true;
    }
}
