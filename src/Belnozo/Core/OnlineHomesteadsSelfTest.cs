/*
 * Tests the online homestead message family as a series of named checks. Each check prints pass or
 * FAIL and adds one to a failure count that Run returns. WireChecks writes asks, answers,
 * summaries and ledger messages with a LiteNetLib NetDataWriter and reads them back. LedgerChecks
 * drives a ToldLedger and HomesteadKeeper with hand-built ledger messages. HandChecks compares the
 * matrix of a deed carried by a remote figure with one built directly. WiringChecks reads game
 * source files, strips their line comments and requires exact snippets, some in a set order.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;
using LiteNetLib.Utils;
using System.Numerics;
using System.Reflection;

namespace Belnozo.Core;

/// <summary>
/// The ONLINE HOMESTEADS: the server is the one reader of the ledger, every
/// claim a race the server wins, and a client tells the facts it is sent (HR63).
///
/// The kernel of all of it is in no solution (HomesteadsSelfTest, Online
/// homesteads (kernel)) and this file holds what IS in one: the family's ids and
/// kinds are distinct and inside 40, what follows the server is followed by the
/// bag, and the wire of every message of the family crosses unchanged - an ask's
/// strings, the answer's whole chain, the ledger and all its bounds, the facts a
/// summary carries to a mirror - with every bound refused rather than clamped
/// (HR61). Run from the solution's --self-test, so a build that drops any of it
/// is one that ran.
///
/// The rest is the sessions' told ledger (the game's and a bot's, fed by the one
/// method both use), the game's copy of the online tick's two rulings - the
/// keeper is fed from the told ledger whenever an online trunk tells it a new
/// one, before anything can read it - and that an online claim's every refusal
/// and outcome is the SERVER's: the session sends the word heard and the game
/// acts on it, a mirror never deciding for itself (HR58).
/// </summary>
public static class OnlineHomesteadsSelfTest
{
    /// <summary>
    /// The section's name as a literal; the wiring check on Program.cs pins Wanted with this same
    /// text.
    /// </summary>
    public const string Section = "Online homesteads";

    /// <summary>The number of checks that failed.</summary>
    public static int Run() => WireChecks()
                             + LedgerChecks()
                             + HandChecks()
                             + WiringChecks();

    /// <summary>
    /// Prints one detail line and returns false, so a test can end with `condition || Say(...)` and
    /// print its detail only when the condition failed.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one named test and returns 0 for a pass and 1 for a failure, so the results add up to a
    /// failure count. A test that throws counts as failed rather than stopping the run, and its
    /// exception is printed first.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            // Any detail a test prints through Say appears above the pass or FAIL line printed
            // below.
            ok = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            // Only the first frame of the trace is printed, trimmed of indentation and of any
            // carriage return left by the split on '\n'; the null-conditional operators print an
            // empty line when there is no trace.
            Console.WriteLine($"    {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}");
            ok = false;
        }

        // A two-space indent for the verdict and four spaces for Say's detail lines set the detail
        // under its check.
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Walks up from the running binary until it finds the folder holding Belnozo.slnx and
    /// returns its src folder. If no such folder is found, it falls back to ./src relative to the
    /// working directory, so the wiring checks fail on missing files rather than reading the wrong
    /// tree.
    /// </summary>
    private static string SourceRoot()
    {
        // Starts from the folder of the running binary rather than the working directory, so the
        // search does not depend on where the tests are launched from.
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null)
        {
            // The folder holding the solution marker file is the repository root, and the code
            // tree is its src child.
            if (File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
                return Path.Combine(directory.FullName, "src");

            // Parent is null at the root of the drive, which ends the loop.
            directory = directory.Parent;
        }

        // Relative to the working directory; if nothing is there, File.ReadAllText throws in
        // Source.
        return Path.Combine(".", "src");
    }

    /// <summary>
    /// Reads one source file under the root, turns CRLF into LF so snippets with '\n' or no line
    /// ending match on any checkout, and strips `//` comments through CodeOf. A pin therefore
    /// cannot be met by a commented-out line.
    /// </summary>
    private static string Source(params string[] parts)
        => CodeOf(File.ReadAllText(Path.Combine([SourceRoot(), .. parts]))
                      .Replace("\r\n", "\n"));

    /// <summary>
    /// Cuts each line at the first `//` that lies outside a double-quoted literal. Example: `x =
    /// "a//b"; // note` becomes `x = "a//b"; ` because the first `//` is inside the quotes. The
    /// in-literal flag starts false on every line.
    /// </summary>
    private static string CodeOf(string source)
    {
        string[] lines = source.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Whether the scan is inside a double-quoted literal on this line.
            bool text = false;
            for (int c = 0; c < line.Length; c++)
            {
                char ch = line[c];
                if (text)
                {
                    // A backslash inside a literal skips the next character, so `\"` does not end
                    // the literal and `\\` does not escape the closing quote.
                    if (ch == '\\') c++;
                    else if (ch == '"') text = false;
                }
                else if (ch == '"') text = true;
                else if (ch == '/' && c + 1 < line.Length && line[c + 1] == '/')
                {
                    // Keeps only the code before the comment; the rest of the line is dropped.
                    lines[i] = line[..c];
                    break;
                }
            }
        }

        // Joined with '\n', so the text stays in the LF form that the snippets are written in.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Requires every snippet to appear verbatim, using ordinal comparison, in the given text. It
    /// stops at the first missing one and prints that pin's message with the snippet.
    /// </summary>
    private static bool Pins(string source, params (string Snippet, string Pin)[] pins)
    {
        foreach ((string snippet, string pin) in pins)
            if (!source.Contains(snippet, StringComparison.Ordinal))
                return Say($"    {pin} ({snippet})");

        return true;
    }

    /// <summary>
    /// Compares first occurrences only. It fails when either text is missing or when the first does
    /// not start strictly before the second. Example: first found at 120 and second at 80 fails;
    /// both at 120 cannot happen unless the texts share a start, which also fails.
    /// </summary>
    private static bool Ordered(string source, string first, string second, string why)
    {
        int a = source.IndexOf(first, StringComparison.Ordinal);
        int b = source.IndexOf(second, StringComparison.Ordinal);
        if (a < 0 || b < 0 || a >= b)
            return Say($"    {why} ({first} before {second})");

        return true;
    }

    /// <summary>
    /// Writes one message into a fresh writer, reads it through a reader over the same buffer and
    /// skips the leading byte, the family id that the writers put first. Read therefore starts at
    /// the message body.
    /// </summary>
    private static T Reread<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        NetDataWriter w = new();
        write(w);
        NetDataReader r = new(w);
        // Without this skip, Read would take the id as its first field and every later field would
        // be shifted by one byte.
        r.GetByte();
        return read(r);
    }

    /// <summary>
    /// True when writing or reading throws any exception. A forged message that reads to the end
    /// without throwing counts as accepted.
    /// </summary>
    private static bool Refuses<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        try
        {
            Reread(write, read);
        }
        catch (Exception)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lays out an ask by hand, field after field, so a test can put values the HsAsk writer would
    /// not produce: kind 0 or 11, over-long strings, or a declared blob length that disagrees with
    /// the bytes that follow. The defaults (kind 1, empty strings, empty blob) make a message the
    /// reader must accept.
    /// </summary>
    internal static void WriteAsk(NetDataWriter w, byte kind = 1, string id = "", string name = "",
                                  int blobLength = 0, int blobBytes = 0)
    {
        w.Put((byte)HsMsg.Ask);
        // A fixed sequence number; nothing here reads it back.
        w.Put(5u);
        w.Put(kind);
        w.Put(id);
        // Three zero ints sit between the homestead id and the name.
        w.Put(0);
        w.Put(0);
        w.Put(0);
        w.Put(name);
        // An empty person reference.
        new MerchantRef().Write(w);
        // The declared blob length and the bytes actually written are separate, so a mismatch can
        // be made. Example: length 100 with 3 bytes leaves the reader 97 bytes short; length -1 is
        // a length no blob can have.
        w.Put(blobLength);
        for (int i = 0; i < blobBytes; i++) w.Put((byte)7);
    }

    /// <summary>
    /// A summary is written without a leading id byte, so its reader starts at byte 0 and nothing
    /// is skipped, unlike Reread.
    /// </summary>
    private static NetDataReader WrittenOnce(HsSummary summary)
    {
        NetDataWriter w = new();
        summary.Write(w);
        return new NetDataReader(w);
    }

    private static HsSummary WrittenRead(HsSummary summary)
        => HsSummary.Read(WrittenOnce(summary));

    /// <summary>
    /// Builds a summary with fixed desk, revision and founded values. FounderZ is -2 × founderX, so
    /// founderX 100 gives -200. With no squares given it gets the single square (0, 0), so a
    /// helper-built summary is never empty of squares.
    /// </summary>
    private static HsSummary Summary(string id, long owner, string name, int founderX,
                                     params (sbyte X, sbyte Z)[] squares)
        => new()
        {
            Id = id,
            Owner = owner,
            OwnerName = "OWNER" + owner,
            Name = name,
            FounderX = founderX,
            FounderZ = -2 * founderX,
            Squares = (squares.Length == 0 ? [(0, 0)] : squares).ToList(),
            Revision = 3,
            DeskX = 91,
            DeskZ = 12,
            DeskRotation = 2,
            Founded = 1_700_000_000,
        };

    /// <summary>
    /// Lays out the head of a ledger message by hand: the id, then false, 1L and false, then the
    /// upsert count as a ushort. The caller writes the summaries and the removed count after it, so
    /// the count can disagree with a bound the writer enforces.
    /// </summary>
    internal static void WriteLedgerHead(NetDataWriter w, int upserts)
    {
        w.Put((byte)HsMsg.Ledger);
        w.Put(false);
        w.Put(1L);
        w.Put(false);
        w.Put((ushort)upserts);
    }

    /// <summary>
    /// The byte length of a written ledger message, id byte included, which the packing check
    /// compares with its size ceiling.
    /// </summary>
    internal static long WrittenLength(HsLedger m)
    {
        NetDataWriter w = new();
        m.Write(w);
        return w.Length;
    }

    /// <summary>
    /// Seven wire checks, summed into one failure count.
    /// </summary>
    private static int WireChecks()
        => Check("THE FAMILY'S IDS AND KINDS (HR67): 40 to 49 are the land office's alone - Ask 40, Result 41, Ledger 42, then the contents and the plans - no other family of the game declares one of them, the dispatcher's range holds them and nothing else, the client's list is the server-to-client ones; the kinds and the outcomes are numbered as the wire pins them; the wire is 37 or more (the number the family was added at - the one exact pin is the ruled one, in Online homes (private))",
                 () =>
                 {
                     // Collects every constant of type Msg declared in any type of HsMsg's
                     // assembly, with its declaring type and value. DeclaredOnly keeps a constant
                     // from being counted again through a derived type.
                     List<(Type Type, int Id)> ids = typeof(HsMsg).Assembly.GetTypes()
                         .SelectMany(t => t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public
                                                                                | BindingFlags.NonPublic
                                                                                | BindingFlags.Static))
                         .Where(f => f.IsLiteral && f.FieldType == typeof(Msg))
                         .Select(f => (f.DeclaringType!, Convert.ToInt32(f.GetRawConstantValue()!))).ToList();

                     // More than 40 constants must exist in all, and none declared outside HsMsg
                     // may fall in 40 to 49.
                     bool family = ids.Count > 40
                                && ids.Where(c => c.Type != typeof(HsMsg)).All(c => c.Id is < 40 or > 49);
                     // HsMsg must declare exactly 40 to 47, eight constants. Handles(49) is still
                     // required below, so the dispatcher's range must cover the whole block,
                     // including the undeclared 48 and 49.
                     bool mine = ids.Where(c => c.Type == typeof(HsMsg)).Select(c => c.Id).Order()
                                    .SequenceEqual([40, 41, 42, 43, 44, 45, 46, 47]);
                     // The ask kinds must be exactly 1 to 10 and the outcomes exactly 0 to 6, so a
                     // renumbered or inserted value fails here.
                     bool kinds = Enum.GetValues<HsAskKind>().Select(k => (int)k).Order()
                                      .SequenceEqual(Enumerable.Range(1, 10));
                     bool outcomes = Enum.GetValues<HsOutcome>().Select(o => (int)o).Order()
                                         .SequenceEqual(Enumerable.Range(0, 7));

                     // Result, Ledger and Content must go to the client, while Ask, PlanAsk and
                     // PlanUpload must not. Another family's ids (TownRequest, GroupRoster) must
                     // fall outside HsMsg's range.
                     return (HsMsg.Handles(HsMsg.Ask) && HsMsg.Handles((Msg)49)
                          && !HsMsg.Handles(Msg.TownRequest) && !HsMsg.Handles(Msg.GroupRoster)
                          && HsMsg.ForClient(HsMsg.Result) && HsMsg.ForClient(HsMsg.Ledger)
                          && HsMsg.ForClient(HsMsg.Content)
                          && !HsMsg.ForClient(HsMsg.Ask) && !HsMsg.ForClient(HsMsg.PlanAsk)
                          && !HsMsg.ForClient(HsMsg.PlanUpload))
                          && family && mine && kinds && outcomes
                          || Say($"    nobody else {family} ({ids.Count} constants), mine {mine}, kinds {kinds}, outcomes {outcomes}, version 42");
                 })
         + Check("AN ASK crosses the wire as it was written, for every kind - the number, the homestead, the revision it was made at, the corner, the name, the person and the packed bytes - and a client names only what it wants: nothing in an ask is a size, a price or what the player holds",
                 () =>
                 {
                     // The same field values are sent under each kind, so a reader that branches
                     // on kind and skips fields for some kinds fails for that kind.
                     foreach (HsAskKind kind in Enum.GetValues<HsAskKind>())
                     {
                         HsAsk ask = new()
                         {
                             Seq = 41u,
                             Kind = kind,
                             Homestead = "hs_0123456789ab",
                             BaseRevision = 7,
                             MinX = -1600,
                             MinZ = 4800,
                             Name = "MY FARM",
                             Who = new MerchantRef { X = 12, Z = -34, Type = "mayor", Name = "ODO" },
                             Packed = [1, 2, 3],
                         };
                         // A round trip through the ask's own writer and reader.
                         HsAsk back = Reread(w => ask.Write(w), HsAsk.Read);
                         if (back.Seq != 41u || back.Kind != kind || back.Homestead != "hs_0123456789ab"
                             || back.BaseRevision != 7 || back.MinX != -1600 || back.MinZ != 4800
                             || back.Name != "MY FARM" || back.Who.X != 12 || back.Who.Z != -34
                             || back.Who.Type != "mayor" || back.Who.Name != "ODO"
                             || !back.Packed.AsSpan().SequenceEqual(new byte[] { 1, 2, 3 }))
                             return Say($"    an ask of kind {kind} came back as {back.Kind} '{back.Name}' ({back.MinX},{back.MinZ})");
                     }

                     // The public instance fields, sorted by name, must be exactly these nine. A
                     // new field such as a price or a quantity fails the check until the list is
                     // changed.
                     List<string> fields = typeof(HsAsk).GetFields(BindingFlags.Instance | BindingFlags.Public)
                                                        .Select(f => f.Name).Order().ToList();
                     return fields.SequenceEqual(["BaseRevision", "Homestead", "Kind", "MinX", "MinZ", "Name", "Packed", "Seq", "Who"])
                         || Say("    an ask carries " + string.Join(", ", fields));
                 })
         + Check("EVERY BOUND OF AN ASK IS REFUSED WHOLE (HR61), never clamped to something the sender did not say: a kind of 0 or 11, a name of 25, an id of 41, a packed blob of 64 KB and a byte (or a length that is negative, or longer than what came) are each a message that throws - and the bounds themselves are allowed",
                 () =>
                 {
                     // The largest accepted values are an id of 40 characters, a name of 24, and a
                     // blob declared and written at 65536 bytes. The plain default ask and kind 10
                     // must also read without throwing.
                     bool atBounds = !Refuses(w => WriteAsk(w, 1, new string('i', 40), new string('n', 24), 65536, 65536), HsAsk.Read)
                                  && !Refuses(w => WriteAsk(w), HsAsk.Read)
                                  && !Refuses(w => WriteAsk(w, 10), HsAsk.Read);
                     // Each case crosses one bound by one, or makes the declared length disagree
                     // with the data. The last writes only the id, so the reader meets the end of
                     // the buffer at once.
                     bool refused = Refuses(w => WriteAsk(w, 0), HsAsk.Read)
                                 && Refuses(w => WriteAsk(w, 11), HsAsk.Read)
                                 && Refuses(w => WriteAsk(w, name: new string('n', 25)), HsAsk.Read)
                                 && Refuses(w => WriteAsk(w, id: new string('i', 41)), HsAsk.Read)
                                 && Refuses(w => WriteAsk(w, blobLength: 65537, blobBytes: 65537), HsAsk.Read)
                                 && Refuses(w => WriteAsk(w, blobLength: -1), HsAsk.Read)
                                 && Refuses(w => WriteAsk(w, blobLength: 100, blobBytes: 3), HsAsk.Read)
                                 && Refuses(w => w.Put((byte)HsMsg.Ask), HsAsk.Read);

                     // The writer must also refuse an over-size blob, and only with
                     // InvalidDataException. Any other exception escapes this test and Check
                     // counts it as a failure.
                     bool writer = false;
                     try
                     {
                         // 65537 bytes is one more than the largest blob the reader accepts.
                         new HsAsk { Kind = HsAskKind.Arrange, Packed = new byte[65537] }.Write(new NetDataWriter());
                     }
                     catch (InvalidDataException)
                     {
                         writer = true;
                     }

                     return atBounds && refused && writer
                         || Say($"    at the bounds {atBounds}, refused {refused}, the writer refuses an over-size blob {writer}");
                 })
         + Check("THE LAND OFFICE'S ANSWER crosses the wire with the purse on it - the number of the ask it answers (0 for the server speaking on its own), the kind, the outcome, the line (cut to the 96 a line may be, never longer), the homestead and the revision, and the owed deeds, stone and pieces (never negative)",
                 () =>
                 {
                     // A full answer whose every field has a distinct value, so a swapped pair of
                     // fields on the wire would fail.
                     HsResult word = new()
                     {
                         Seq = 9u,
                         Kind = HsAskKind.Collect,
                         Outcome = HsOutcome.Done,
                         Line = "YOU TOOK 2 DEEDS AND 40 STONE",
                         Homestead = "hs_0123456789ab",
                         Revision = 4,
                         OwedDeeds = 1,
                         OwedStone = 25,
                         OwedAssets = 3,
                     };
                     HsResult back = Reread(w => word.Write(w), HsResult.Read);

                     // A line of 200 characters and negative owed amounts, to see what the writer
                     // and reader make of values past their ranges.
                     HsResult long200 = new()
                     {
                         Seq = 1u,
                         Kind = HsAskKind.Claim,
                         Outcome = HsOutcome.Refused,
                         Line = new string('X', 200),
                         OwedDeeds = -1,
                         OwedStone = -5,
                         OwedAssets = -2,
                     };
                     // The check expects the line to come back at 96 characters and each owed
                     // amount at 0.
                     HsResult cut = Reread(w => long200.Write(w), HsResult.Read);

                     // Sequence 0 is the server speaking without an ask to answer.
                     HsResult unasked = Reread(w => new HsResult
                     {
                         Seq = 0u,
                         Kind = HsAskKind.Relinquish,
                         Outcome = HsOutcome.Done,
                         Line = "YOUR LAND WAS RELEASED",
                     }.Write(w), HsResult.Read);

                     // `(byte)unasked.Outcome == 0` requires Done to be numbered 0 on the wire.
                     // Cut must return 96 characters of a 300-character string, leave a short
                     // string as it is, and turn null into an empty string.
                     return back.Seq == 9u && back.Kind == HsAskKind.Collect && back.Outcome == HsOutcome.Done
                         && back.Line == "YOU TOOK 2 DEEDS AND 40 STONE" && back.Homestead == "hs_0123456789ab"
                         && back.Revision == 4 && back.OwedDeeds == 1 && back.OwedStone == 25 && back.OwedAssets == 3
                         && cut.Line.Length == 96 && cut.OwedDeeds == 0 && cut.OwedStone == 0 && cut.OwedAssets == 0
                         && HsResult.Cut(new string('Y', 300), 96).Length == 96
                         && HsResult.Cut("SHORT", 96) == "SHORT"
                         && HsResult.Cut(null, 96) == ""
                         && unasked.Seq == 0u && (byte)unasked.Outcome == 0
                         || Say($"    {back.Line} / cut {cut.Line.Length} / {cut.OwedDeeds}");
                 })
         + Check("A HOMESTEAD'S SUMMARY and what a mirror makes of it (HR63): the ledger's facts cross as written - id, owner and name, founder, squares as lattice places that fit a byte, revision, desk, station, review, founded - the viewer's OWN land becomes owner 0 in the record and another player's keeps their account id, and what is built on it is empty (the contents' are told apart)",
                 () =>
                 {
                     // A record with a station, review set, and squares in several quadrants, so
                     // sign handling on the squares is tested.
                     HomesteadRecord record = new()
                     {
                         Id = "hs_0123456789ab",
                         Owner = 77,
                         OwnerName = "MIRA",
                         Name = "MIRA'S FARM",
                         FounderX = -4000,
                         FounderZ = 2400,
                         Squares = [new(0, 0), new(-3, 4), new(2, -1)],
                         Desk = new DeskSpot { X = 101, Z = 88, Rotation = 3 },
                         Station = new BalloonStation { X = 150, Z = 20, Rotation = 1 },
                         Revision = 12,
                         Review = true,
                         FoundedUtc = 1_699_999_999,
                     };

                     // Converts to a summary, then writes and reads it, so the facts checked below
                     // are those that crossed the wire.
                     HsSummary summary = WrittenRead(HsSummary.Of(record));
                     // Viewer 77 is the owner, so this copy must carry owner 0. Viewer 5 is
                     // someone else, so that copy keeps account 77.
                     HomesteadRecord own = summary.ToRecord(77);
                     HomesteadRecord theirs = summary.ToRecord(5);

                     // The summary's fields after the round trip; the property pattern checks
                     // desk, station and founded together.
                     bool facts = summary.Id == record.Id && summary.Owner == 77 && summary.OwnerName == "MIRA"
                               && summary.Name == "MIRA'S FARM" && summary.FounderX == -4000 && summary.FounderZ == 2400
                               && summary.Revision == 12 && summary.Review
                               && summary.Squares.SequenceEqual<(sbyte, sbyte)>([(0, 0), (-3, 4), (2, -1)])
                               && summary is { DeskX: 101, DeskZ: 88, DeskRotation: 3, HasStation: true,
                                               StationX: 150, StationZ: 20, StationRotation: 1, Founded: 1_699_999_999 };

                     // The owner's name is kept even when the owner becomes 0. Plan buildings and
                     // props must be empty, because a summary does not carry what stands on the
                     // land.
                     bool owners = own.Owner == 0 && theirs.Owner == 77 && own.OwnerName == "MIRA"
                                && own.Squares.SequenceEqual(record.Squares)
                                && own.Desk.X == 101 && own.Desk.Rotation == 3
                                && own.Station is { X: 150, Rotation: 1 }
                                && own.Revision == 12
                                && own.Plan.Buildings.Count == 0 && own.Plan.Props.Count == 0
                                && own.FoundedUtc == 1_699_999_999
                                && own.Review;

                     // A record with no station: HasStation must come back false and the rebuilt
                     // record's Station must be null.
                     HsSummary bare = HsSummary.Of(new HomesteadRecord { Id = "hs_x", Squares = [new(0, 0)] });
                     bool station = !WrittenRead(bare).HasStation && WrittenRead(bare).ToRecord(0).Station is null;

                     // A square at 200 does not fit the signed byte range of -128 to 127. Of must
                     // throw OverflowException instead of wrapping it into another place.
                     bool overflow = false;
                     try
                     {
                         HsSummary.Of(new HomesteadRecord { Id = "hs_y", Squares = [new(200, 0)] });
                     }
                     catch (OverflowException)
                     {
                         overflow = true;
                     }

                     return facts && owners && station && overflow
                         || Say($"    facts {facts}, owners {owners}, station {station}, a square past a byte refused {overflow}");
                 })
         + Check("A LEDGER MESSAGE crosses the wire with whose account it is and the server's own switch (HR80), its upserts and its removed ids - and its bounds are refused whole: 65 homesteads, 257 removed ids and a summary of 101 squares are each a message that throws, the bounds themselves are read",
                 () =>
                 {
                     // Both flags set and a non-zero account, so a dropped field shows as a
                     // default value.
                     HsLedger message = new()
                     {
                         Replace = true,
                         Mine = 4242,
                         OnlineOpen = true,
                         Upserts = [Summary("hs_a", 4242, "A", 100), Summary("hs_b", 9, "B", -100, (0, 0), (1, 0))],
                         Removed = ["hs_gone1", "hs_gone2"],
                     };
                     // The second upsert carries two squares, so the count of the squares list is
                     // checked as well.
                     HsLedger round = Reread(w => message.Write(w), HsLedger.Read);
                     bool roundTrip = round.Replace && round.Mine == 4242 && round.OnlineOpen
                                   && round.Upserts.Count == 2 && round.Upserts[0].Id == "hs_a"
                                   && round.Upserts[1].Squares.Count == 2
                                   && round.Removed.SequenceEqual(["hs_gone1", "hs_gone2"]);

                     // Exactly the largest counts: 64 upserts and 256 removed ids must still be
                     // written and read.
                     HsLedger most = new()
                     {
                         Upserts = Enumerable.Range(0, 64).Select(i => Summary("hs_" + i, 1, "N", i)).ToList(),
                         Removed = Enumerable.Range(0, 256).Select(i => "hs_r" + i).ToList(),
                     };
                     HsLedger mostBack = Reread(w => most.Write(w), HsLedger.Read);
                     bool boundsRead = mostBack.Upserts.Count == 64 && mostBack.Removed.Count == 256;

                     // One upsert past the bound must make the writer throw InvalidDataException;
                     // another exception type fails the check through Check.
                     bool writerUpserts = false;
                     try
                     {
                         new HsLedger
                         {
                             Upserts = Enumerable.Range(0, 65).Select(i => Summary("hs_" + i, 1, "N", i)).ToList(),
                         }.Write(new NetDataWriter());
                     }
                     catch (InvalidDataException)
                     {
                         writerUpserts = true;
                     }

                     // The same for 257 removed ids.
                     bool writerRemoved = false;
                     try
                     {
                         new HsLedger
                         {
                             Removed = Enumerable.Range(0, 257).Select(i => "hs_r" + i).ToList(),
                         }.Write(new NetDataWriter());
                     }
                     catch (InvalidDataException)
                     {
                         writerRemoved = true;
                     }

                     // Declares 65 upserts and then really writes 65 summaries and a zero removed
                     // count. The reader has everything it needs and must still throw on the count
                     // alone.
                     bool forgedUpserts = Refuses(w =>
                     {
                         WriteLedgerHead(w, 65);
                         for (int i = 0; i < 65; i++) Summary("hs_" + i, 1, "N", i).Write(w);
                         w.Put((ushort)0);
                     }, HsLedger.Read);

                     // Declares 257 removed ids and writes 300 strings, more than enough, so a
                     // throw comes from the bound and not from running out of data.
                     bool forgedRemoved = Refuses(w =>
                     {
                         WriteLedgerHead(w, 0);
                         w.Put((ushort)257);
                         for (int i = 0; i < 300; i++) w.Put("x");
                     }, HsLedger.Read);

                     // One hand-laid summary with 101 squares. Its other fields are filler, so the
                     // square count is the only thing past a bound.
                     bool forgedSquares = Refuses(w =>
                     {
                         WriteLedgerHead(w, 1);
                         w.Put("hs_big");
                         w.Put(1L);
                         w.Put("O");
                         w.Put("N");
                         w.Put(0);
                         w.Put(0);
                         // The square count as a ushort, one past what a summary may carry.
                         w.Put((ushort)101);
                         for (int i = 0; i < 101; i++)
                         {
                             w.Put((sbyte)0);
                             w.Put((sbyte)0);
                         }
                         w.Put(1);
                         w.Put(0);
                         w.Put(0);
                         w.Put((byte)0);
                         w.Put(false);
                         w.Put(false);
                         w.Put(0L);
                         // A zero removed count ends the message.
                         w.Put((ushort)0);
                     }, HsLedger.Read);

                     return roundTrip && boundsRead && writerUpserts && writerRemoved
                         && forgedUpserts && forgedRemoved && forgedSquares
                         || Say($"    round {roundTrip}, the bounds read {boundsRead}, the writer refuses 65 {writerUpserts} and 257 removed {writerRemoved}, forged: 65 homesteads {forgedUpserts}, 257 removed {forgedRemoved}, 101 squares {forgedSquares}");
                 })
         + Check("THE LEDGER IS PACKED INTO MESSAGES WITHIN THE BOUNDS: 130 homesteads are three messages of 64, 64 and 2 - the first with Replace set, the rest adding, all carrying whose account it is and the switch; a hundred heavy summaries (a hundred squares each) split by the 8 KB a message holds, into more messages than 64 a message would make; 600 removed ids are three messages of at most 256; nothing at all is still ONE message, so a joiner is told whose it is",
                 () =>
                 {
                     // 130 summaries with zero-padded ids, so their order can be compared after
                     // packing.
                     List<HsSummary> many = Enumerable.Range(0, 130)
                         .Select(i => Summary("hs_" + i.ToString("D4"), i % 3, "N" + i, i)).ToList();
                     // Asks for Replace, account 31 and the switch on. The test reads these flags
                     // back from each packed message.
                     List<HsLedger> packed = HsLedger.Pack(true, 31, true, many, []);
                     // 130 splits as 64 + 64 + 2. Only the first message carries Replace, so a
                     // receiver clears what it held once and then adds the rest. The ids must come
                     // out in the order they went in.
                     bool counts = packed.Select(m => m.Upserts.Count).SequenceEqual([64, 64, 2])
                                && packed[0].Replace
                                && packed.Skip(1).All(m => !m.Replace)
                                && packed.All(m => m.Mine == 31 && m.OnlineOpen)
                                && packed.SelectMany(m => m.Upserts).Select(s => s.Id)
                                         .SequenceEqual(many.Select(s => s.Id));

                     (sbyte, sbyte)[] hundred = Enumerable.Range(0, 100)
                         .Select(k => ((sbyte)(k % 10), (sbyte)(k / 10))).ToArray();
                     // Each summary has a 10 by 10 block of squares, (0,0) to (9,9), built from k
                     // % 10 and k / 10, so the byte size limits a message before the count of 64
                     // does.
                     List<HsSummary> heavy = Enumerable.Range(0, 100)
                         .Select(i => Summary("hs_h" + i.ToString("D3"), 1, "H", i, hundred)).ToList();
                     // With Replace false, no message of the split may set it.
                     List<HsLedger> split = HsLedger.Pack(false, 1, false, heavy, []);
                     // At least four messages, each holding 1 to 64 summaries and at most 8256
                     // bytes written, together holding all 100.
                     bool bytes = split.Count >= 4
                               && split.All(m => m.Upserts.Count is > 0 and <= 64 && WrittenLength(m) <= 8256)
                               && split.Sum(m => m.Upserts.Count) == 100
                               && split.All(m => !m.Replace);

                     // 600 removed ids split as 256 + 256 + 88, and no upserts are invented along
                     // the way.
                     List<HsLedger> removals = HsLedger.Pack(false, 1, true, [],
                                                             Enumerable.Range(0, 600).Select(i => "hs_r" + i));
                     bool removed = removals.Select(m => m.Removed.Count).SequenceEqual([256, 256, 88])
                                 && removals.All(m => m.Upserts.Count == 0);

                     // Even with nothing to send, Pack must return one message, so the account and
                     // the switch still reach a newly joined client.
                     List<HsLedger> nothing = HsLedger.Pack(true, 8, false, [], []);
                     bool empty = nothing.Count == 1
                               && nothing[0] is { Replace: true, Mine: 8, OnlineOpen: false }
                               && nothing[0].Upserts.Count == 0
                               && nothing[0].Removed.Count == 0;

                     return counts && bytes && removed && empty
                         || Say($"    counts {counts} ({string.Join("/", packed.Select(m => m.Upserts.Count))}), bytes {bytes} ({split.Count} messages), removals {removed}, empty {empty}");
                 });

    /// <summary>
    /// Four checks on the session's ToldLedger and on feeding a HomesteadKeeper from it.
    /// </summary>
    private static int LedgerChecks()
        => Check("THE SESSION HOLDS THE LEDGER AS TOLD (HR63): a Replace forgets what was held, upserts are filed by id (the later wins), removals are taken out, whose account it is and the server's switch are the last message's, and the version counts every message that was heard",
                 () =>
                 {
                     // A new ledger must report nothing heard, no entries, version 0 and the
                     // switch off.
                     ToldLedger told = new();
                     if (told.Heard || told.Count != 0 || told.Version != 0 || told.OnlineOpen)
                         return Say("    a ledger nothing has been told to is not empty");

                     told.Take(new HsLedger
                     {
                         Replace = true,
                         Mine = 9,
                         OnlineOpen = false,
                         Upserts = [Summary("hs_a", 9, "A", 0), Summary("hs_b", 4, "B", 1)],
                     });
                     // The version counts messages taken, so it is 1 after the first.
                     bool first = told.Heard && told.Count == 2 && told.Mine == 9 && !told.OnlineOpen
                               && told.Version == 1;

                     // An upsert files its id whole; a removal takes it out; the
                     // version has risen again.
                     HsSummary renamed = Summary("hs_a", 9, "A RENAMED", 0);
                     // A later upsert for the same id with a new name and revision must replace
                     // the entry whole.
                     renamed.Revision = 4;
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 9,
                         OnlineOpen = true,
                         Upserts = [renamed, Summary("hs_c", 5, "C", 2)],
                         Removed = ["hs_b"],
                     });
                     // Two entries remain: hs_a, renamed, and hs_c, added, after hs_b is removed.
                     // The switch now reads on from the later message, and the version is 2.
                     bool diff = told.Count == 2
                              && told.Find("hs_a") is { Name: "A RENAMED", Revision: 4 }
                              && told.Find("hs_b") is null && told.Find("hs_c") is not null
                              && told.OnlineOpen && told.Version == 2;

                     // A Replace forgets it all.
                     told.Take(new HsLedger
                     {
                         Replace = true,
                         Mine = 9,
                         OnlineOpen = true,
                         Upserts = [Summary("hs_z", 1, "Z", 3)],
                     });
                     // A Replace drops hs_a and hs_c, keeps only hs_z, and still raises the
                     // version to 3.
                     bool replaced = told.Count == 1 && told.Find("hs_a") is null
                                  && told.Find("hs_z") is not null && told.Version == 3;

                     return first && diff && replaced
                         || Say($"    first {first}, diff {diff}, replaced {replaced}");
                 })
         + Check("THE MIRROR IS FED FROM THE LEDGER by the one method the game and the bots use: the viewer's own land is owner 0 and another's keeps the account, everything the ledger names is filed, what it no longer names is forgotten, and a mirror (a keeper that is not the authority) refuses to decide for itself",
                 () =>
                 {
                     // Account 50 is the viewer; the other two homesteads belong to 60 and 70.
                     ToldLedger told = new();
                     told.Take(new HsLedger
                     {
                         Replace = true,
                         Mine = 50,
                         OnlineOpen = true,
                         Upserts = [Summary("hs_mine", 50, "MINE", 0), Summary("hs_theirs", 60, "THEIRS", 5), Summary("hs_old", 70, "OLD", 9)],
                     });
                     // A keeper that is not authoritative is the mirror the online game keeps.
                     HomesteadKeeper keeper = new() { Authoritative = false };
                     told.FeedInto(keeper);
                     // The viewer's land is filed under owner 0 but keeps the name the helper gave
                     // it, OWNER50. Another player's land keeps the account 60.
                     bool fed = keeper.Count == 3
                             && keeper.Get("hs_mine") is { Owner: 0, OwnerName: "OWNER50" }
                             && keeper.Get("hs_theirs") is { Owner: 60 }
                             && keeper.Of(0).Count == 1
                             && keeper.Of(60).Count == 1;

                     // A message that only removes hs_old.
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 50,
                         OnlineOpen = true,
                         Removed = ["hs_old"],
                     });
                     told.FeedInto(keeper);
                     // A second feed must drop what the ledger no longer names.
                     bool forgot = keeper.Count == 2 && keeper.Get("hs_old") is null;

                     // Upsert and Remove called directly on a mirror must both return false and
                     // leave its count at 2.
                     bool refuses = !keeper.Upsert(new HomesteadRecord { Id = "hs_own", Squares = [new(0, 0)] })
                                 && !keeper.Remove("hs_mine")
                                 && keeper.Count == 2;

                     return fed && forgot && refuses
                         || Say($"    fed {fed}, forgot {forgot}, a mirror decides nothing {refuses}");
                 })
         + Check("WHAT STANDS ON A HOMESTEAD IS NOT THE LEDGER'S, so a ledger message never wipes it: feeding the keeper again keeps the plan and the stamp the keeper holds for a homestead (the contents are told apart), and Changed is raised only for what differs - a feed of the same ledger raises none, a new revision raises one, a homestead forgotten raises one",
                 () =>
                 {
                     ToldLedger told = new();
                     told.Take(new HsLedger
                     {
                         Replace = true,
                         Mine = 1,
                         OnlineOpen = true,
                         Upserts = [Summary("hs_a", 1, "A", 0), Summary("hs_b", 2, "B", 3)],
                     });
                     HomesteadKeeper keeper = new() { Authoritative = false };
                     List<string> changed = [];
                     // Changed reports each homestead id the keeper raises it for, collected in
                     // order.
                     keeper.Changed += changed.Add;
                     told.FeedInto(keeper);
                     // A first feed of two homesteads must raise Changed twice.
                     bool first = changed.Count == 2;

                     // Gives hs_a a prop and a stamp that no ledger message carries, then hands
                     // the record back to the keeper with Adopt.
                     HomesteadRecord built = keeper.Get("hs_a")!;
                     built.Plan.Props = [new PlacedProp { Asset = "bench_a", X = 10, Z = 10 }];
                     built.Stamp = new WorldStamp { RingPrint = 77, Network = 3 };
                     keeper.Adopt(built);
                     changed.Clear();
                     // The same ledger fed again must raise nothing and keep the prop and the
                     // stamp the keeper already holds.
                     told.FeedInto(keeper);
                     bool kept = changed.Count == 0
                              && keeper.Get("hs_a")!.Plan.Props.Count == 1
                              && keeper.Get("hs_a")!.Stamp is { RingPrint: 77, Network: 3 };

                     // A new revision for hs_a must raise Changed for it alone and still keep its
                     // prop.
                     HsSummary revised = Summary("hs_a", 1, "A", 0);
                     revised.Revision = 9;
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 1,
                         OnlineOpen = true,
                         Upserts = [revised],
                     });
                     told.FeedInto(keeper);
                     bool revision = changed.SequenceEqual(["hs_a"])
                                  && keeper.Get("hs_a")!.Revision == 9
                                  && keeper.Get("hs_a")!.Plan.Props.Count == 1;

                     // Removing hs_b must raise Changed for hs_b only and leave one homestead.
                     changed.Clear();
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 1,
                         OnlineOpen = true,
                         Removed = ["hs_b"],
                     });
                     told.FeedInto(keeper);
                     bool forgotten = changed.SequenceEqual(["hs_b"]) && keeper.Count == 1;

                     return first && kept && revision && forgotten
                         || Say($"    first {first}, the same ledger fed again {kept} ({changed.Count}), a revision {revision}, a forgotten one {forgotten}");
                 })
         + Check("A FEED FILES WHAT CHANGED, NOT THE WHOLE LEDGER (the scale): with 300 homesteads told, a keeper's first feed files all 300 and after that a message that renamed one homestead costs one filing - the keeper's land version (which the claim ledger and the survey's cache are keyed on) rises by one and Changed is raised for that one alone - a message that changed nothing costs none, a removal costs one; a Replace that tells the same ledger over again files nothing; a second keeper is given the whole; and a ledger whose viewer is another account (the viewer's own land is owner 0) is filed again whole",
                 () =>
                 {
                     // Even indices belong to account 1, the viewer, and odd ones to account 2, so
                     // 150 of the 300 are the viewer's own.
                     ToldLedger told = new();
                     told.Take(new HsLedger
                     {
                         Replace = true,
                         Mine = 1,
                         OnlineOpen = true,
                         Upserts = Enumerable.Range(0, 300)
                             .Select(i => Summary("hs_" + i.ToString("D4"), i % 2 == 0 ? 1 : 2, "N" + i, i)).ToList(),
                     });
                     HomesteadKeeper keeper = new() { Authoritative = false };
                     List<string> changed = [];
                     keeper.Changed += changed.Add;
                     told.FeedInto(keeper);
                     // LastFeedCount is the number of homesteads the last feed looked at; the
                     // first feed looks at all 300.
                     bool whole = keeper.Count == 300 && told.LastFeedCount == 300 && changed.Count == 300;

                     // LandVersion is recorded so that the following steps can check how far it
                     // moves.
                     long version = keeper.LandVersion;
                     changed.Clear();
                     HsSummary renamed = Summary("hs_0150", 1, "RENAMED", 150);
                     renamed.Revision = 9;
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 1,
                         OnlineOpen = true,
                         Upserts = [renamed],
                     });
                     told.FeedInto(keeper);
                     // One renamed homestead must cost one filing, one step of LandVersion and one
                     // Changed, for hs_0150.
                     bool one = told.LastFeedCount == 1
                             && keeper.LandVersion == version + 1
                             && changed.SequenceEqual(["hs_0150"])
                             && keeper.Get("hs_0150") is { Name: "RENAMED", Revision: 9 };

                     version = keeper.LandVersion;
                     changed.Clear();
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 1,
                         OnlineOpen = true,
                     });
                     told.FeedInto(keeper);
                     // A message that names nothing must file nothing and leave the version alone.
                     bool nothing = told.LastFeedCount == 0 && keeper.LandVersion == version && changed.Count == 0;

                     // One id that is held and one that was never told.
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 1,
                         OnlineOpen = true,
                         Removed = ["hs_0007", "hs_never_told"],
                     });
                     told.FeedInto(keeper);
                     // Both removed ids count in LastFeedCount, but only the held one changes the
                     // keeper, which drops to 299.
                     bool removal = told.LastFeedCount == 2 && keeper.Count == 299
                                 && keeper.Get("hs_0007") is null
                                 && changed.SequenceEqual(["hs_0007"]);

                     version = keeper.LandVersion;
                     changed.Clear();
                     // The ledger's own current contents are sent back to it under Replace.
                     told.Take(new HsLedger
                     {
                         Replace = true,
                         Mine = 1,
                         OnlineOpen = true,
                         Upserts = told.All.ToList(),
                     });
                     told.FeedInto(keeper);
                     // All 299 are looked at, but since none differs, LandVersion stays the same
                     // and nothing is raised.
                     bool same = told.LastFeedCount == 299 && keeper.LandVersion == version
                              && changed.Count == 0 && keeper.Count == 299;

                     // A keeper that has never been fed must get the whole ledger, not the last
                     // change.
                     HomesteadKeeper second = new() { Authoritative = false };
                     told.FeedInto(second);
                     // 150 even-indexed homesteads are the viewer's, now owner 0. 149 odd ones
                     // remain for account 2, because hs_0007, an odd index, was removed.
                     bool fresh = second.Count == 299 && told.LastFeedCount == 299
                               && second.Of(0).Count == 150 && second.Of(2).Count == 149;

                     // The viewer becomes account 2, so the owner-0 mapping must be redone for
                     // every homestead.
                     told.Take(new HsLedger
                     {
                         Replace = false,
                         Mine = 2,
                         OnlineOpen = true,
                     });
                     told.FeedInto(second);
                     // Account 2's 149 homesteads become owner 0, and account 1's 150 keep their
                     // account number.
                     bool viewer = told.LastFeedCount == 299
                                && second.Of(0).Count == 149 && second.Of(1).Count == 150;

                     return whole && one && nothing && removal && same && fresh && viewer
                         || Say($"    whole {whole}, one rename costs one filing {one} (looked at {told.LastFeedCount}), nothing {nothing}, a removal {removal}, the same ledger over again {same}, a second keeper {fresh}, another viewer {viewer}");
                 });

    /// <summary>
    /// One check: the transform of a deed carried by a remote figure must equal the one built
    /// directly from the same rig, pose and model.
    /// </summary>
    private static int HandChecks()
        => Check("ANOTHER PLAYER'S LAND DEED is held as the captain's own is (HR69): the same rig and pose give the same matrix as the captain's DrawDeedInHand - tip up and forward, lifted about the butt unless a clip says where it points, held alone at its full size - and not as a blade in the fist, which is where a deed fell before it had a branch of its own",
                 () =>
                 {
                     // The mill's, and what DrawDeedInHand draws it with: tip up
                     // and forward, the deed pointed forward unless the pose
                     // says something of its own - and alone at full size,
                     // because nothing is carried in the off hand.
                     ItemDefinition deed = LandDeeds.Mint().Clone();
                     // A local player holding the deed supplies the pose that the remote figure is
                     // drawn with.
                     Player surveyor = new() { Position = new(100f, 100f, 100f) };
                     surveyor.Inventory.TryAdd(deed);
                     surveyor.Equipment.Equip(deed);

                     // The remote figure's gear is that same deed.
                     RemotePlayer remote = new() { NetId = 5, Name = "SURVEYOR", Level = 4, Gear = [deed], Version = 1, Visible = true };
                     CharacterRig rig = CharacterRig.Headless(Player.Height, RemoteLook.AvatarOf(remote));
                     Equipment outfit = RemoteFigures<CharacterRig>.OutfitOf(remote.Gear);
                     // The state comes from the local player, so the remote figure and the
                     // expected matrix share one pose.
                     CharacterState state = CharacterState.Of(surveyor);
                     // The deed model is baked headless, so the test needs no graphics device.
                     VoxelModel model = VoxelModel.Headless(VoxelModel.Bake(canvas => DeedModels.Build(canvas.SoleChunk),
                                                                            1, 1, 1, false, false),
                                                            32, WorldScale.ToVoxels(0.6f));

                     List<RemoteHold.Piece> carried = [];
                     // The model lookup returns the deed model only for deeds, so any other item
                     // would come back without one.
                     RemoteHold.Pieces(rig, state, outfit, item => LandDeeds.Is(item) ? model : null,
                                       null, carried);

                     // The deed must be the only piece carried, and it must be a deed.
                     if (carried.Count != 1 || !LandDeeds.Is(carried[0].Item))
                         return Say($"    {carried.Count} things carried");

                     // What DrawDeedInHand feeds it, done directly: tip the tip
                     // up and forward; a clip that says where to point it is
                     // theirs to answer; alone, so at one hand.
                     Matrix4x4 expected = (state.Anim.WeaponAngle is null
                                               ? Matrix4x4.CreateRotationZ(1.2f, VoxelModel.Pivot)
                                               : Matrix4x4.Identity)
                            * rig.HeldItemTransform(model, state, true, 1f);

                     // Exact matrix equality holds only if Pieces multiplies the same factors in
                     // the same order as the expression above.
                     return carried[0].Transform == expected
                         || Say("    the deed is not held as the captain's own is");
                 });

    /// <summary>
    /// Reads twelve source files once and runs nine checks on their text. The reads sit outside
    /// Check, so a missing file throws out of this method and out of Run instead of counting as one
    /// failure.
    /// </summary>
    private static int WiringChecks()
    {
        int issues = 0;

        string session = Source("Belnozo", "Online", "OnlineSession.cs");
        string sessionHs = Source("Belnozo", "Online", "OnlineSession.Homesteads.cs");
        string tick = Source("Belnozo", "Core", "GameOnlineSession.cs");
        string game = Source("Belnozo", "Core", "Game.cs");
        string online = Source("Belnozo", "Core", "GameOnlineHomesteads.cs");
        string claim = Source("Belnozo", "Core", "GameHomesteads.Claim.cs");
        string screen = Source("Belnozo", "Core", "HomesteadScreen.Claim.cs");
        string intro = Source("Belnozo", "Core", "Intro", "GameIntro.cs");
        string map = Source("Belnozo", "Core", "MapScreen.cs");
        string program = Source("Belnozo", "Program.cs");
        string hold = Source("Belnozo", "Rendering", "RemoteHold.cs");
        string messages = Source("Belnozo", "Online", "HomesteadMessages.cs");

        // The receive chain must route only ids that are both in the family and meant for the
        // client. The queue is trimmed from the front, so the newest answers remain. An ask is
        // numbered from the same counter as other requests, and nothing is sent before the world
        // is joined.
        issues += Check("THE SESSION HEARS THE LAND OFFICE: the receive chain hands the family's server-to-client ids to HearHomesteads, which queues the answers (the newest 64 kept) and files the ledger in the session's holder - a game that never takes them cannot make the queue grow",
                 () => Pins(session,
                            ("else if (HsMsg.Handles(msg) && HsMsg.ForClient(msg)) HearHomesteads(msg, r);",
                             "the receive chain does not route the family's ids"))
                    && Pins(sessionHs,
                            ("HomesteadResults.Enqueue(HsResult.Read(r));", "an answer is not queued"),
                            ("while (HomesteadResults.Count > HomesteadQueueMax) HomesteadResults.Dequeue();", "the queue is not bounded"),
                            ("Ledger.Take(HsLedger.Read(r));", "the ledger is not filed"),
                            ("ask.Seq = Asked();", "an ask is not numbered with the bag's requests"),
                            ("if (Now != Phase.Joined) return 0;", "an ask is sent before the world is joined")));

        // The order in Game.cs compares first occurrences: the online tick's call must come before
        // the arrival tick's. The feed is repeated when the keeper is a different object from the
        // one last fed, or when the told ledger's version differs from the version fed.
        issues += Check("THE KEEPER IS FED BEFORE THE ARRIVAL READS IT (the online trap): TickOnline runs first in the frame and ends with the homesteads' tick, whose first lines feed whichever keeper it finds not fed - so the keeper BeginWorld makes at Arrival.Closing is full before the planning task starts",
                 () => Ordered(game, "TickOnline(dt);", "TickArrival(arrival, dt);",
                               "the online tick does not come before the arrival's")
                    && Pins(tick, ("TickOnlineHomesteads(session);", "the online tick does not run the homesteads' tick"))
                    && Pins(online,
                            ("if (!ReferenceEquals(keeper, _homesteadsFed))", "a new keeper is not found"),
                            ("told.FeedInto(keeper);", "the keeper is not fed from the told ledger"),
                            ("if (_homesteadsFedVersion != told.Version)", "the ledger is fed again with nothing new"),
                            ("if (WorldInPlay && !_onlineLandLaid)", "the land is not laid once the world stands")));

        // The switch is compared with the book every frame and adopted as a changed copy of the
        // current book, not set field by field.
        issues += Check("THE SERVER'S SWITCH IS THE CLIENT'S (HR80): the ledger carries the server's own OnlineOpen, and the game puts it in force over its book every frame it differs - the claim line, the deed line and the popup follow the server's dial; with it off the claim opens as the server's own words (LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET) and sends nothing",
                 () => Pins(online,
                            ("if (told.OnlineOpen != HomesteadBook.Current.OnlineOpen)", "the server's switch is not compared"),
                            ("HomesteadBook.Adopt(HomesteadBook.Current with { OnlineOpen = told.OnlineOpen });", "the server's switch is not put in force"),
                            ("LandDeeds.NotOpenOnline", "the shut office does not say the server's words"))
                    && Pins(claim,
                            ("OpenOnlineClaim();", "an online claim does not open through the online door")));

        // Each door of the Property Desk and each of the mayor's buttons must send an ask to the
        // server. `handled = true;` marks the single-player purchase as stepped over online.
        issues += Check("THE ASKS GO TO THE SERVER, NEVER TO THE KEEPER (HR58): online, the popup's CLAIM sends the corner (the popup is the prediction, the server decides and its word is shown), a mayor's BUY A LAND DEED and COLLECT send an ask naming the person, and the Property Desk's rename, give up, give up a square, collect and put stone by are each an ask - the office's doors single player runs are not run on a mirror",
                 () => Pins(online,
                            ("uint seq = session.SendHomestead(new HsAsk { Kind = HsAskKind.Claim, MinX = square.MinX, MinZ = square.MinZ });", "the claim does not send the corner"),
                            ("new HsAsk { Kind = HsAskKind.BuyDeed, Who = OnlineShopLink.Ref(person) }", "the deed is not asked of the person named"),
                            ("new HsAsk { Kind = HsAskKind.Collect, Who = OnlineShopLink.Ref(person) }", "the purse is not asked of the person named"),
                            ("handled = true;", "the single-player purchase is not stepped over"))
                    && Pins(claim,
                            ("OnlineCollectAt(person);", "the mayor's COLLECT does not go online"),
                            ("OnlineLandAsk(HsAskKind.Rename", "rename is not an ask online"),
                            ("OnlineLandAsk(HsAskKind.Relinquish", "give up is not an ask online"),
                            ("OnlineLandAsk(HsAskKind.GiveUpSquare", "give up a square is not an ask online"),
                            ("OnlineLandAsk(HsAskKind.Collect", "collect at the desk is not an ask online"),
                            ("OnlineLandAsk(HsAskKind.PutStoneBy", "put stone by is not an ask online"),
                            ("visitorOf: OnlineVisitorOf()", "the OWNED LAND page does not know another's desk"))
                    && Pins(screen,
                            ("if (claim.Heard?.Invoke() is { Length: > 0 } heard) Say(heard);", "the popup does not show the server's word")));

        // The camp's place must be set before the told land is installed into the generator;
        // Ordered checks their first occurrences in the intro file.
        issues += Check("A NEW CHARACTER'S INTRO LAYS THE TOLD LAND BEFORE A CHUNK OF THE COUNTRY IS MADE (HR33): the ledger told before the character is taken into the intro, and installed AFTER the camp's place is set - the base layer under every homestead, so the intro's first chunk is not made without a neighbour's land",
                 () => Pins(intro,
                            ("session.ToldHomesteads = HomesteadsToldForTheIntro();", "the intro is not given the told ledger"),
                            ("if (s.ToldHomesteads is { Count: > 0 } told) HomesteadWorks.Install(world.Generator, told);", "the told land is not installed"))
                    && Ordered(intro, "s.Camp = laid.Camp;",
                               "if (s.ToldHomesteads is { Count: > 0 } told) HomesteadWorks.Install(world.Generator, told);",
                               "the land is installed before the camp"));

        // On the map, another player's land is skipped until its place has been found. In
        // RemoteHold, the deed's branch must come before the line that draws a weapon pair.
        issues += Check("THE MAP SHOWS OTHER PLAYERS' HOMESTEADS ONLY ONCE THE VIEWER HAS SEEN THEM (HR77): the viewer's own always, another's only where the country has been Seen; the deed in another player's fist is drawn tip up through a branch of its own, ahead of the blade's; the section is registered",
                 () => Pins(map,
                            ("if (!land.Mine && !Found(land.X, land.Z)) continue;", "another's land is shown before it is seen"))
                    && Pins(hold,
                            ("if (LandDeeds.Is(main) && modelOf(main) is { } deed)", "another player's deed has no branch of its own"))
                    && Ordered(hold, "if (LandDeeds.Is(main) && modelOf(main) is { } deed)", "var weapon = DualPairs.Drawn(main)!;",
                               "the deed falls to the blade's carry")
                    && Pins(program,
                            ("Wanted(\"Online homesteads\")", "the section is not registered"),
                            ("OnlineHomesteadsSelfTest.Run()", "the section is not run")));

        // Both SetLand calls must pass visitorOf, one where a word is heard online and one where a
        // door refreshes the page. Without that argument, the page heading would come from a
        // missing value.
        issues += Check("THE OWNED LAND PAGE KEEPS WHOSE DESK IT IS (the review's fix 4): every time the page is told its facts again - the server's word heard while it is open, a door's refresh - the desk's owner goes with them, because SetLand takes the heading from its argument and an omitted one turned ANOTHER player's desk into YOUR LAND, with RENAME, PUT STONE BY and COLLECT live",
                 () => Pins(online,
                            ("_properties.SetLand(LandRowsNow(), keeper?.Owed ?? new HomesteadOwed(), _player.MaterialCount(ForgeMaterial.Stone), visitorOf: OnlineVisitorOf());",
                             "a word heard at another's desk turns it to YOUR LAND"))
                    && Pins(claim,
                            ("_properties.SetLand(LandRowsNow(), _homesteads.Owed, _player.MaterialCount(ForgeMaterial.Stone), visitorOf: OnlineVisitorOf());",
                             "a door's refresh turns another's desk to YOUR LAND")));

        issues += Check("NO PURSE IS PAID BY THE CLIENT ONLINE (the review's fix 5): the first frame of a world pays what the land owes only in single player - online the purse is the server's, paid into the server's bag at sign-in and by a Collect ask, and this game's copy is a mirror's which refuses SetOwed, so paying it would put goods in this bag the server does not have and leave the purse as it was",
                 () =>
                 {
                     // The search is limited to one method: from its header up to the next
                     // method's header.
                     string windowStart = "private void TickHomesteadClaims(float dt)";
                     int at = claim.IndexOf(windowStart, StringComparison.Ordinal);
                     int end = at < 0 ? -1 : claim.IndexOf("private string? LandLabelAt", at, StringComparison.Ordinal);
                     // If either header is missing, the window is empty, so every pin below fails
                     // instead of matching text in another method.
                     string window = at < 0 || end <= at ? "" : claim[at..end];

                     // Payment happens once per world and only while the player is alive. The
                     // online guard must come before the single-player Collect call in the same
                     // window.
                     return Pins(window,
                                 ("if (!_homesteadOwedPaid && _player.IsAlive)", "the purse is not paid once a world"),
                                 ("if (!Online && !_homesteads.Owed.IsEmpty)", "the purse is paid by the client online"),
                                 ("HomesteadOffice.Collect(HomesteadHostNow)", "single player's payment is gone"))
                         && Ordered(window, "if (!Online && !_homesteads.Owed.IsEmpty)", "HomesteadOffice.Collect(HomesteadHostNow)",
                                    "the payment is not behind the online guard");
                 });

        // The id and the name of an ask must be read through the throwing helper with their own
        // maximums. The helper itself must throw InvalidDataException when a string is too long.
        issues += Check("THE BOUNDS ARE READ WITH ONE RULE: an ask's strings are read through HsMsg.Text, which throws past the bound (LiteNetLib's own bounded read hands back nothing and goes on, which would let a hostile ask through with its name quietly emptied)",
                 () => Pins(messages,
                            ("Homestead = HsMsg.Text(r, HsMsg.MaxId),", "the id is read without the bound"),
                            ("Name = HsMsg.Text(r, HsMsg.MaxName),", "the name is read without the bound"),
                            ("if (text.Length > max) throw new InvalidDataException", "an over-long string does not throw")));

        return issues;
    }
}
