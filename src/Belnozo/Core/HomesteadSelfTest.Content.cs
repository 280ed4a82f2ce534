/*
 * Tests how a homestead's content and plan survive the trip over the network, using LiteNetLib
 * writers and readers and the plan packer. Helpers build sample plans, summaries, ledgers and
 * content messages. Messages are written into a NetDataWriter and read back through a
 * NetDataReader. Malformed byte layouts are written by hand to confirm that the reader throws on
 * them. ContentWire runs three Check calls and adds up what they return. ContentCode,
 * ContentMethod and Wired strip line comments from named source text, cut a method's braced body
 * out by brace balance, and match regex patterns against it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Online;
using Belnozo.World.Homesteads;
using LiteNetLib.Utils;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>A plan for the round trips: every list there is, in both directions.</summary>
    private static HomesteadPlan ContentPlan(int props = 3)
        => new()
           {
               Buildings = [
                   new PlacedBuilding { Plan = "cottage_small", X = 60, Z = 70, Rotation = 1 },
                   new PlacedBuilding { Plan = "hp_00112233445566ff", X = 90, Z = 40, Suspended = true }
               ],
               Props = Enumerable.Range(0, props).Select(i => new PlacedProp
                                                              {
                                                                  Asset = "pp_chair",
                                                                  X = 20 + i * 4,
                                                                  Z = 30,
                                                                  Rotation = (byte)(i & 3),
                                                                  Suspended = i == 2
                                                              }).ToList(),
               Roads = [new CellRun(10, 5, 30)],
               Plots = [new CellRun(50, 60, 8)],
               Walls = [new CellRun(100, 0, 100)],
               TreeClear = [new CellRun(5, 5, 9)],
               SuspendedWalls = [new CellRun(7, 7, 7)],
               WallGates = [new Cell(50, 100)]
           };

    /// <summary>The JSON of a plan, as a homestead record carries it.</summary>
    private static string PlanJson(HomesteadPlan plan)
        => new HomesteadRecord { Id = "x", Plan = plan }.ToJson();

    /// <summary>A summary of a homestead, as the ledger carries it.</summary>
    private static HsSummary ContentSummary(string id, long owner, int revision, string name = "N")
        => new()
           {
               Id = id,
               Owner = owner,
               OwnerName = "O" + owner,
               Name = name,
               FounderX = 1000,
               FounderZ = 2000,
               Squares = [(0, 0)],
               Revision = revision,
               DeskX = 100,
               DeskZ = 100,
               Founded = 1700000000L
           };

    /// <summary>A ledger reply carrying the given summaries.</summary>
    private static HsLedger ContentLedger(bool replace, params HsSummary[] upserts)
        => new() { Replace = replace, Mine = 1, OnlineOpen = true, Upserts = upserts.ToList() };

    /// <summary>A homestead's content as it goes on the wire: the plan packed, or empty for none.</summary>
    private static HsContent ContentOf(string id, int revision, HomesteadPlan? plan)
        => new()
           {
               Id = id,
               Revision = revision,
               Packed = plan == null
                            ? []
                            : HsPlans.Pack(plan)
           };

    /// <summary>
    /// Writes a message and reads it straight back. The reader is built over the same writer, so
    /// whatever the write action puts is exactly what the read function sees.
    /// </summary>
    private static T ContentReread<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        // A fresh writer for each call, so one round trip never carries bytes left over from
        // another.
        var w = new NetDataWriter();
        write(w);
        var r = new NetDataReader(w);
        // Skips one leading byte before reading. Every write passed in must therefore start with a
        // single message-id byte, which is how the hand-built layouts in ContentWire begin.
        r.GetByte();
        // The read function sees only the body that follows the id byte.
        return read(r);
    }

    /// <summary>
    /// True when the round trip throws anything, false when it completes. An exception thrown by
    /// the write action also counts as a refusal.
    /// </summary>
    private static bool ContentRefuses<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        // The result is discarded; only whether an exception escapes matters here.
        try { ContentReread(write, read); }
        catch (Exception) { return true; }

        // The read completed, so the bytes were accepted.
        return false;
    }

    /// <summary>The named source with line comments stripped (outside string literals).</summary>
    private static string ContentCode(params string[] parts)
    {
        // Splitting on '\n' leaves any '\r' at the end of each line, and the join below keeps it,
        // so line endings come back as they were.
        string[] lines = Read(parts).Split('\n');
        // Each line is scanned on its own, and the in-string flag starts over on every line.
        for (int j = 0; j < lines.Length; j++)
        {
            string line = lines[j];
            // Whether the scan is currently inside a double-quoted literal, where a // does not
            // start a comment.
            bool string_ = false;
            for (int i = 0; i < line.Length; i++)
                if (string_)
                {
                    // A backslash inside a string skips the character after it, so an escaped
                    // quote such as \" does not end the literal.
                    if (line[i] == '\\') i++;
                    else if (line[i] == '"') string_ = false;
                }
                else if (line[i] == '"') string_ = true;
                else if (line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/')
                {
                    // Cuts the line just before the //. For example, `var s = "a//b"; // note`
                    // keeps `var s = "a//b"; ` because that first // lies inside the quotes.
                    lines[j] = line[..i];
                    // The rest of the line is comment, so scanning it further is pointless.
                    break;
                }
        }

        // Puts the lines back together with the same '\n' separators, so positions line up line
        // for line with the source.
        return string.Join('\n', lines);
    }

    /// <summary>Whether the pattern is found in the code; says why when it is not.</summary>
    private static bool Wired(string code, string pattern, string why)
        => code.Length > 0 && Regex.IsMatch(code, pattern, RegexOptions.Singleline) ||
           Say($"    {why} (/{pattern}/)");

    /// <summary>The braced region the signature opens, by brace balance.</summary>
    private static string ContentMethod(string code, string signature)
    {
        // The signature is used as a regex, so any parentheses and other metacharacters in it must
        // be escaped by the caller.
        Match m = Regex.Match(code, signature);
        // An empty result here makes any Wired check on the region fail, because Wired requires
        // non-empty code.
        if (!m.Success) return "";

        // When the signature's match already ends with '{', that brace opens the body; otherwise
        // the first '{' after the match is used.
        int start = m.Value.EndsWith('{') ? m.Index + m.Length - 1 : code.IndexOf('{', m.Index + m.Length);
        // No brace follows the match, so there is no body to return.
        if (start < 0) return "";

        // Counts open minus closed braces from the opening brace. The region ends when the count
        // returns to zero.
        int depth = 0;
        // For `void F() { if (a) { b(); } }` the depth goes 1, 2, 1, 0, and the slice runs from
        // the signature's start through the final brace.
        for (int i = start; i < code.Length; i++)
            if (code[i] == '{') depth++;
            else if (code[i] == '}' && --depth == 0) return code[m.Index..(i + 1)];

        // The braces never balanced before the end of the code.
        return "";
    }

    // --- The content on the wire: the message a homestead's body travels in ---

    private static int ContentWire()
    {
        // Each Check adds its result here, and the sum is what ContentWire returns.
        int fail = 0;

        // Checks the content message itself: a full round trip, an empty one meaning forget, the
        // Same form, size and id limits at each end, and the message's direction.
        fail += Check("THE CONTENT ON THE WIRE (HR63; message 43): a content is written and read back whole " +
                      "- the homestead, the revision, the packed plan, byte for byte; an empty one is the word to " +
                      "FORGET and says so; one that says the plan is the SAME carries the new revision and no plan, is " +
                      "not a forget, and a SAME that carries a plan is refused at both ends; a content over 64 KB is " +
                      "refused at the writer and an id past 40 characters at the reader (refused whole, never clamped); " +
                      "it is the server's message to a client, in the family's range, and the family's other ids are as " +
                      "they were",
                      () =>
                      {
                          // A plan with three props, so the one suspended prop (i == 2) is
                          // included in the packed bytes.
                          var packed = HsPlans.Pack(ContentPlan(3));
                          var whole = ContentReread(w =>
                                                            new HsContent
                                                            {
                                                                Id = "hs_abc",
                                                                Revision = 7,
                                                                Packed = packed
                                                            }.Write(w), HsContent.Read);
                          // Compares the packed bytes one by one, not by reference, and requires
                          // that a message carrying a plan is not read as a forget.
                          bool same = whole.Id == "hs_abc" &&
                                      whole.Revision == 7 &&
                                      whole.Packed.SequenceEqual(packed) &&
                                      !whole.Forget;

                          // The same id and revision with no packed bytes, which must come back as
                          // a forget.
                          var gone = ContentReread(w =>
                                                           new HsContent
                                                           {
                                                               Id = "hs_abc",
                                                               Revision = 7,
                                                               Packed = []
                                                           }.Write(w), HsContent.Read);
                          bool forget = gone.Forget && gone.Packed.Length == 0 && gone.Id == "hs_abc";

                          bool tooBig = false;
                          try
                          {
                              // 65537 is 64 × 1024 + 1, one byte past 64 KB, so the writer must
                              // throw InvalidDataException.
                              var big = new HsContent { Id = "hs_x", Revision = 1, Packed = new byte[65537] };
                              big.Write(new NetDataWriter());
                          }
                          catch (InvalidDataException) { tooBig = true; }

                          // Fields are written by hand rather than through HsContent.Write, so the
                          // reader's id check is reached even if the writer would refuse the
                          // message.
                          bool longId = ContentRefuses<HsContent>(w =>
                                                                          {
                                                                              w.Put((byte)HsMsg.Content);
                                                                              // 41 characters, one past the 40 the reader allows.
                                                                              w.Put(new string('x', 41), 0);
                                                                              w.Put(1);
                                                                              w.PutBlob([]);
                                                                              w.Put(false);
                                                                          }, HsContent.Read);
                          bool bigBlob = ContentRefuses<HsContent>(w =>
                                                                           {
                                                                               w.Put((byte)HsMsg.Content);
                                                                               w.Put("hs_x", 0);
                                                                               w.Put(1);
                                                                               // The same one-byte-over blob size, this time fed
                                                                               // straight to the reader.
                                                                               w.PutBlob(new byte[65537]);
                                                                               w.Put(false);
                                                                           }, HsContent.Read);

                          // Same = true with revision 9 and no plan. It must keep the new revision
                          // and must not be read as a forget.
                          var same2 = ContentReread(w =>
                                                            new HsContent
                                                            {
                                                                Id = "hs_abc",
                                                                Revision = 9,
                                                                Packed = [],
                                                                Same = true
                                                            }.Write(w), HsContent.Read);
                          // Also requires that the earlier full and forget messages did not come
                          // back marked Same, so the flag is not set by default.
                          bool reused = same2.Same &&
                                        same2.Revision == 9 &&
                                        same2.Packed.Length == 0 &&
                                        !same2.Forget &&
                                        same2.Id == "hs_abc" &&
                                        !whole.Same &&
                                        !gone.Same;
                          bool sameWrite = false;
                          try
                          {
                              // A Same message that also carries a plan; the writer must throw
                              // InvalidDataException.
                              var both = new HsContent { Id = "hs_x", Revision = 1, Packed = [1, 2, 3], Same = true };
                              both.Write(new NetDataWriter());
                          }
                          catch (InvalidDataException) { sameWrite = true; }

                          // The same contradiction written by hand, with a 3-byte plan and Same
                          // true, so that the reader's own refusal is tested.
                          bool sameRead = ContentRefuses<HsContent>(w =>
                                                                           {
                                                                               w.Put((byte)HsMsg.Content);
                                                                               w.Put("hs_x", 0);
                                                                               w.Put(1);
                                                                               w.PutBlob([1, 2, 3]);
                                                                               w.Put(true);
                                                                           }, HsContent.Read);
                          // HsContent must be a server-to-client message that the family handles.
                          // The ask (a rename among its kinds) stays a message that does not go to the client.
                          bool theWay = HsMsg.ForClient(HsMsg.Content) && HsMsg.Handles(HsMsg.Content) &&
                                        !HsMsg.ForClient(HsMsg.Ask);

                          // Reports which parts failed, through Say, only when any one of them is
                          // false.
                          return
                              same && forget && reused && sameWrite && sameRead && tooBig && longId && bigBlob && theWay ||
                              Say($"    whole {same}, forget {forget}, same {reused}, a same with a plan refused at the writer " +
                                  $"{sameWrite} and the reader {sameRead}, a big one refused at the writer {tooBig}, a long id {longId}, " +
                                  $"a big blob {bigBlob}, ids {theWay}");
                      });

        // Checks plan packing: a round trip, lenient reading of nulls, the unpacked-size bound,
        // and each kind of input that is not a plan.
        fail += Check("A PLAN ON THE WIRE (HR61, HR63): a plan with a piece of everything is packed and read back as " +
                      "the same plan (compared by its JSON); a list that is null, or holds a null piece, comes back " +
                      "whole without the null; a document that unpacks to more than 256 KB is refused as TOO BIG (a " +
                      "bomb costs the reader nothing), bytes that are not Brotli, JSON that is not a plan, JSON that is " +
                      "null and an empty document are refused as not a plan, and the refusal leaves an empty plan",
                      () =>
                      {
                          // Six props, so prop rotations cycle 0 to 3 and wrap back to 0 and 1.
                          var plan = ContentPlan(6);
                          // Plans are compared by their serialized JSON, so every list and field
                          // must survive the pack and unpack.
                          bool round = HsPlans.TryUnpack(HsPlans.Pack(plan), out var back, out _) &&
                                       PlanJson(back) == PlanJson(plan);
                          // A null list and a null entry must be dropped rather than refused; key
                          // order inside a wall entry does not matter. Lists missing from the
                          // document come back empty.
                          bool lenient = HsPlans.TryUnpack(NetProtocol.Pack("{\"props\":[null,{\"asset\":\"a\",\"x\":1,\"z\":2}],\"roads\":null," +
                                                                            "\"walls\":[{\"z\":1,\"x0\":2,\"len\":3}]}"), out var lib, out _) &&
                                         lib.Props.Count == 1 && lib.Props[0].Asset == "a" &&
                                         lib.Roads.Count == 0 && lib.Walls.Count == 1 && lib.Buildings.Count == 0;
                          // The whitespace packs very small but unpacks past MaxUnpacked. The
                          // refusal must come from the unpacked size, and the out plan must still
                          // be usable and empty.
                          bool bomb = !HsPlans.TryUnpack(NetProtocol.Pack(new string(' ', HsPlans.MaxUnpacked + 100)), out var bad,
                                                         out string reason) && reason == "TOO BIG" && bad.Props.Count == 0;
                          // The braces add 2 bytes to MaxUnpacked - 4 spaces, which lands 2 bytes
                          // under the bound. This checks that the bound is not off by a small
                          // amount.
                          bool inside = HsPlans.TryUnpack(NetProtocol.Pack("{" + new string(' ', HsPlans.MaxUnpacked - 4) + "}"),
                                                          out _, out _);
                          // Eight bytes that are not a Brotli stream; the refusal reason must be
                          // NOT A PLAN.
                          bool notJson = !HsPlans.TryUnpack([1, 2, 3, 4, 5, 6, 7, 8], out _, out string burned) &&
                                         burned == "NOT A PLAN";
                          // A JSON array and the JSON literal null both parse but are not plans.
                          bool notAPlan = !HsPlans.TryUnpack(NetProtocol.Pack("[1,2,3]"), out _, out _) &&
                                          !HsPlans.TryUnpack(NetProtocol.Pack("null"), out _, out _);
                          // An empty byte array gives NO PLAN, and a null one is refused as well.
                          bool empty = !HsPlans.TryUnpack([], out _, out string nothing) && nothing == "NO PLAN" &&
                                       !HsPlans.TryUnpack(null, out _, out _);

                          // Each flag is named in the failure report, so a failure shows which
                          // kind of input went wrong.
                          return round && lenient && bomb && inside && notJson && notAPlan && empty ||
                                 Say($"    round trip {round}, lenient {lenient}, a bomb {bomb}, one just inside the bound {inside}, " +
                                     $"garbage {notJson}, not a plan {notAPlan}, nothing {empty}");
                      });

        // Checks the capped read used for asks: each list is counted against the rules' caps while
        // it is read, and refused once it goes over.
        fail += Check("A PLAN IS COUNTED BEFORE IT IS BUILT (HR61, HR79; review wire #3): a server reading an ask " +
                      "with the book's caps counts every list of the document as it reads - props against the 3,000 a " +
                      "homestead holds (TOO MANY PIECES), buildings, the painted lists and the gates against theirs " +
                      "(TOO MUCH) - and refuses a list that is over before a piece of it is built; a list AT its cap is " +
                      "read; null entries count; a bomb of ninety thousand empty pieces costs a fraction of the memory " +
                      "it costs read without the caps; a list under a name the reader does not bind, a list nested in a " +
                      "piece and a document that is not one are no concern of the count",
                      () =>
                      {
                          // Default rules supply the caps that a server reader passes to
                          // TryUnpack.
                          var caps = new HomesteadRules();

                          // A document OVER a list, read by a reader that holds caps.
                          bool over(string name, int count, string one, string reason) =>
                              !HsPlans.TryUnpack(NetProtocol.Pack(Document(name, count, one)), out _, out string got,
                                                 caps) && got == reason;
                          // A document AT a list's cap, read by the same reader.
                          bool at(string name, int count, string one) =>
                              HsPlans.TryUnpack(NetProtocol.Pack(Document(name, count, one)), out _, out _, caps);

                          // One past the prop cap is refused as TOO MANY PIECES, and exactly at
                          // the cap is accepted, which pins the bound to the cap itself.
                          bool props = over("props", caps.MaxProps + 1, "{\"asset\":\"a\"}", "TOO MANY PIECES") &&
                                       at("props", caps.MaxProps, "{\"asset\":\"a\"}");
                          bool buildings = over("buildings", caps.MaxBuildings + 1, "{\"plan\":\"p\"}", "TOO MUCH") &&
                                           at("buildings", caps.MaxBuildings, "{\"plan\":\"p\"}");
                          // All five cell-run lists share MaxRuns, and each is tested both over
                          // and at that cap.
                          bool runs = Enumerable.All(new[] { "roads", "plots", "walls", "treeClear", "suspendedWalls" },
                                                     n => over(n, caps.MaxRuns + 1, "{\"z\":1,\"x0\":2,\"len\":3}", "TOO MUCH") &&
                                                          at(n, caps.MaxRuns, "{\"z\":1,\"x0\":2,\"len\":3}"));
                          bool gates = over("wallGates", caps.MaxWallGates + 1, "{\"x\":1,\"z\":2}", "TOO MUCH") &&
                                       at("wallGates", caps.MaxWallGates, "{\"x\":1,\"z\":2}");
                          // Entries that are null still count toward the cap, even though a
                          // lenient read drops them.
                          bool nullsCount = over("props", caps.MaxProps + 1, "null", "TOO MANY PIECES");

                          // 87,000 empty props, far over any cap. Packed, the repeated text stays
                          // small, while reading it all would build every piece.
                          var storm = NetProtocol.Pack(Document("props", 87000, "{}"));
                          // A first read whose allocation is not measured, so the measured read
                          // that follows excludes costs paid only once.
                          HsPlans.TryUnpack(storm, out _, out _, caps);
                          // Counts only this thread's allocations, which brackets the single
                          // TryUnpack call below.
                          long before = GC.GetAllocatedBytesForCurrentThread();
                          bool refused = !HsPlans.TryUnpack(storm, out _, out string burned, caps) &&
                                         burned == "TOO MANY PIECES";
                          // Bytes allocated by the capped read that refuses the document.
                          long armed = GC.GetAllocatedBytesForCurrentThread() - before;
                          before = GC.GetAllocatedBytesForCurrentThread();
                          // The same document read with no caps, which builds every piece.
                          HsPlans.TryUnpack(storm, out _, out _);               // the same document read without the caps
                          // Bytes allocated by the uncapped read, used as the yardstick for the
                          // capped one.
                          long built = GC.GetAllocatedBytesForCurrentThread() - before;

                          // "Props" with a capital P is not a name the reader binds, so 500 over
                          // the cap is neither counted nor read into Props.
                          bool otherNames = HsPlans.TryUnpack(NetProtocol.Pack(
                                                                  Document("Props", caps.MaxProps + 500,
                                                                           "{\"asset\":\"a\"}")), out var oddly, out _,
                                                              caps) && oddly.Props.Count == 0;
                          // Deep arrays inside a prop and a 9000-element top-level array under an
                          // unbound name add nothing to the count; the single prop is still read.
                          bool nested = HsPlans.TryUnpack(NetProtocol.Pack(
                                                              "{\"props\":[{\"asset\":\"a\"," + "\"deep\":[1,2,[3,4,[5,6,7]]]}]," +
                                                              "\"junk\":[" + string.Join(",", Enumerable.Repeat("1", 9000)) + "]}"),
                                                          out var looked, out _, caps) && looked.Props.Count == 1;
                          // Truncated JSON is still NOT A PLAN when caps are given, rather than a
                          // count error.
                          bool notAPlanStill = !HsPlans.TryUnpack(NetProtocol.Pack("{\"props\":[{},{}"), out _,
                                                                  out string one, caps) && one == "NOT A PLAN";
                          // A top-level array with caps is refused as NOT A PLAN as well.
                          bool torn = !HsPlans.TryUnpack(NetProtocol.Pack("[1,2,3]"), out _, out string two, caps) &&
                                      two == "NOT A PLAN";

                          // The capped read must allocate under 3,000,000 bytes and less than a
                          // quarter of what the uncapped read allocates.
                          return (props && buildings && runs && gates && nullsCount && refused && armed < 3_000_000 &&
                                  armed * 4 < built && otherNames && nested && notAPlanStill && torn) ||
                                 Say($"    props {props}, buildings {buildings}, runs {runs}, gates {gates}, nulls {nullsCount}; the bomb refused " +
                                     $"{refused} for {armed:N0} bytes counted against {built:N0} built; unbound names {otherNames}, " +
                                     $"nested {nested}, torn {notAPlanStill}, not a plan {torn}");
                      });

        // The total from all three checks.
        return fail;
    }

    /// <summary>A plan document holding one list: <paramref name="count"/> copies of <paramref name="one"/> under
    /// <paramref name="name"/>.</summary>
    private static string Document(string name, int count, string one) =>
        "{\"" + name + "\":[" + string.Join(",", Enumerable.Repeat(one, count)) + "]}";
}
