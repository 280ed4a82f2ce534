using System;
using System.Linq;
using System.Numerics;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The ledger's own arithmetic: what the claim ledger decides for a square
/// against the homesteads it holds - overlap, add-ons, the distance rules,
/// the caps, the grid, snapshots and versions.
/// </summary>
internal static partial class HomesteadSelfTest
{
    private static int WildLedger()
    {
        return 0 + Check("OVERLAP: a square that runs into land anybody holds - the owner's too - is 'THIS LAND IS ALREADY SOMEBODY'S'; one that only shares an edge is how an add-on sits", () =>
        {
            var bed = LedgerOf(Held("hs_a", 1, "ASH", 0, 0, (0, 0)));
            foreach (var (x, y) in new[] { (0, 0), (8, 8), (-192, 0), (192, -192), (104, 104) })
            {
                var v = Judge(bed, x, y, 1, ClaimMode.Single);
                if (v.Ok || v.Refusal != LedgerRefusal.Overlaps
                                  || v.Reason != "THIS LAND IS ALREADY SOMEBODY'S" || v.OtherHomestead != "hs_a")
                    return Say($"    ({x},{y}) should overlap: {Say(v)}");
            }
            // THE EDGE: a square sitting exactly 200 past the held one on an
            // axis shares an edge with it.
            foreach (var (x, y) in new[] { (200, 0), (-200, 0), (0, 200), (0, -200) })
            {
                var v = Judge(bed, x, y, 1, ClaimMode.Single);
                if (v is null || !v.Ok || v.Kind != ClaimKind.AddOn || v.Homestead != "hs_a")
                    return Say($"    ({x},{y}) shares an edge and should be an add-on");
            }
            return true;
        })
        + Check("THE MODE IS READ FROM GEOMETRY, never a button: the same square is a FIRST HOMESTEAD for an owner with no land, an ADD-ON beside a held one, a NEW HOMESTEAD a thousand blocks off - and a corner touch is no add-on", () =>
        {
            var a2 = LedgerOf(Held("hs_a", 1, "ASH", 0, 0, (0, 0)));
            // Owner 2 holds nothing, so the geometry alone makes this a first homestead. In single
            // mode no distance to other players is checked.
            var first   = Judge(a2, 200, 0,    2, ClaimMode.Single);   // no land held
            var addOn   = Judge(a2, 200, 0,    1, ClaimMode.Single);   // shares the edge at 200
            var fresh   = Judge(a2, 1200, 0,   1, ClaimMode.Single);   // a thousand blocks off
            // A square that touches only at a corner has a gap of 0. It is therefore judged as a
            // new homestead that is too near, not as an add-on.
            var corner  = Judge(a2, 200, 200,  1, ClaimMode.Single);   // touches a corner, shares no edge
            return first is { Ok: true, Kind: ClaimKind.FirstHomestead }
                && addOn  is { Ok: true, Kind: ClaimKind.AddOn }
                && fresh  is { Ok: true, Kind: ClaimKind.NewHomestead }
                && corner is { Ok: false, Refusal: LedgerRefusal.TooNearOwnLand }
                && corner.Reason == "TOO NEAR YOUR LAND TO START A NEW HOMESTEAD - 0 BLOCKS, NEEDS 1,000 (OR JOIN IT)"
                || Say($"    {Say(first)} / {Say(addOn)} / {Say(fresh)} / {Say(corner)}");
        })
        + Check("H4.1 THE THOUSAND: on the axis 992 is refused and 1000 allowed; on a diagonal 999.7 is refused (reported 999) and exactly 1000.0 and 1001.3 are allowed - Euclidean, edge to edge", () =>
        {
            // The distance between two squares is Euclidean and edge to edge:
            // on an axis it is the span, on a diagonal the square root.
            var bed = LedgerOf(Held("hs_a", 1, "ASH", 0, 0, (0, 0)));
            // The held square covers 0..199, so a square at 1192 leaves a gap of 1192-200 = 992.
            var axisShort = Judge(bed, 1192, 0, 1, ClaimMode.Single);
            var axisOk    = Judge(bed, 1200, 0, 1, ClaimMode.Single);
            // Both offsets are measured from the held square's far corner at (200,200): 640 and
            // 768 apart, 640²+768² = 999424, about 999.7. The gap is reported truncated to 999, so
            // a diagonal just short of the thousand is still refused.
            var diagShort = Judge(bed, 840, 968, 1, ClaimMode.Single);   // sqrt(999424) = 999.7
            // The offsets are 600 and 800, and 600²+800² = 1000000 exactly, so the limit is
            // inclusive: a gap equal to the thousand is allowed.
            var diagOk    = Judge(bed, 800, 1000, 1, ClaimMode.Single);  // sqrt(1000000) = 1000
            // The offsets are 704 and 712, so 704²+712² = 1002560, about 1001.3.
            var exact     = Judge(bed, 904, 912, 1, ClaimMode.Single);   // sqrt(1002560) = 1001.3
            return axisShort is { Ok: false, Gap: 992, Needed: 1000 }
                && axisShort.Reason == "TOO NEAR YOUR LAND TO START A NEW HOMESTEAD - 992 BLOCKS, NEEDS 1,000 (OR JOIN IT)"
                && axisOk is { Ok: true, Kind: ClaimKind.NewHomestead }
                && diagShort is { Ok: false, Gap: 999 } && diagOk.Ok && exact.Ok
                || Say($"    {Say(axisShort)} / {Say(axisOk)} / {Say(diagShort)} gap {diagShort.Gap} / {Say(diagOk)} / {Say(exact)}");
        })
        + Check("H4.3 THE FOUR HUNDRED (online): another account's land at 392 is refused - 'TOO NEAR WREN'S LAND - 392 BLOCKS, NEEDS 400' - and at 400 allowed; a diagonal 399.8 refused, 400.0 allowed; a single-player ledger never asks", () =>
        {
            var bed = LedgerOf(Held("hs_w", 2, "Wren", 0, 0, (0, 0)));
            var axisShort = Judge(bed, 592, 0, 1, ClaimMode.Online);     // 392 off the axis
            var axisOk    = Judge(bed, 600, 0, 1, ClaimMode.Online);     // 400
            // The offsets are 136 and 376 from Wren's corner at (200,200), so 136²+376² = 159872,
            // about 399.8.
            var diagShort = Judge(bed, 336, 576, 1, ClaimMode.Online);   // sqrt(159872) = 399.8
            // The offsets are 240 and 320, and 240²+320² = 160000, exactly the 400.
            var diagOk    = Judge(bed, 440, 520, 1, ClaimMode.Online);   // sqrt(160000) = 400
            // The same square that is refused online is allowed here, because the distance to
            // another account's land is only asked in online mode.
            var own       = Judge(bed, 592, 0, 1, ClaimMode.Single);     // single player never asks
            return axisShort is { Ok: false, Refusal: LedgerRefusal.TooNearAnotherPlayer }
                && axisShort.Gap == 392 && axisShort.Needed == 400
                && axisShort.Reason == "TOO NEAR WREN'S LAND - 392 BLOCKS, NEEDS 400"
                && axisShort.OtherOwner == "Wren"
                && axisOk.Ok && axisOk.Kind == ClaimKind.FirstHomestead
                && diagShort is { Ok: false, Gap: 399 } && diagOk.Ok && own.Ok
                || Say($"    {Say(axisShort)} / {Say(axisOk)} / {Say(diagShort)} / {Say(diagOk)} / {Say(own)}");
        })
        + Check("THE 400 IS SYMMETRIC: every claim AND every add-on is judged, so nobody can grow towards a neighbour either - Wren's add-on that would come within 392 of Ash is refused, one at 400 is allowed", () =>
        {
            // Wren grows towards Ash one add-on at a time: at 600 and at 400
            // from Ash the add-on is allowed, at 200 it is refused.
            var near = Judge(LedgerOf(Held("hs_a", 1, "Ash", 0, 0, (0, 0)), Held("hs_w", 2, "Wren", 1000, 0, (0, 0))), 800, 0, 2, ClaimMode.Online);                    // 600 from Ash
            // Wren already holds the square at 800..999, so this add-on spans 600..799 and sits
            // 600-200 = 400 from Ash's square, exactly the limit.
            var edge = Judge(LedgerOf(Held("hs_a", 1, "Ash", 0, 0, (0, 0)), Held("hs_w", 2, "Wren", 1000, 0, (0, 0), (-1, 0))), 600, 0, 2, ClaimMode.Online);           // 400 from Ash
            // This add-on spans 400..599 and sits only 200 from Ash. It shares an edge with Wren's
            // own land, yet it is still refused.
            var nearBy = Judge(LedgerOf(Held("hs_a", 1, "Ash", 0, 0, (0, 0)), Held("hs_w", 2, "Wren", 1000, 0, (0, 0), (-1, 0), (-2, 0))), 400, 0, 2, ClaimMode.Online);  // 200 from Ash
            return near is { Ok: true, Kind: ClaimKind.AddOn } && edge is { Ok: true, Kind: ClaimKind.AddOn }
                && nearBy is { Ok: false, Refusal: LedgerRefusal.TooNearAnotherPlayer, Gap: 200 }
                || Say($"    {Say(near)} / {Say(edge)} / {Say(nearBy)}");
        })
        + Check("H4.4 THE BOX (online): ten squares wide is allowed and the eleventh is 'A HOMESTEAD MAY NOT BE WIDER THAN 2,000 BLOCKS' - along either axis; single player has no box", () =>
        {
            // TEN WIDE: nine held and the tenth added - and the eleventh, along
            // either axis and on either side; offline there is no box.
            var tenRow = Enumerable.Range(0, 10).Select(i => (i, 0)).ToArray();
            var tenCol = Enumerable.Range(0, 10).Select(j => (0, j)).ToArray();
            var five = LedgerOf(Held("hs_r", 1, "ASH", 0, 0, tenRow));
            var col  = LedgerOf(Held("hs_c", 1, "ASH", 0, 0, tenCol));
            // Nine held squares span 0..1799, and the one at 1800 brings the width to ten squares,
            // 2000 voxels, which is still allowed.
            var ten  = Judge(LedgerOf(Held("hs_n", 1, "ASH", 0, 0, tenRow.Take(9).ToArray())), 1800, 0, 1, ClaimMode.Online);   // the tenth
            var wide = Judge(five, 2000, 0, 1, ClaimMode.Online);                         // the eleventh here
            var tall = Judge(col, 0, 2000, 1, ClaimMode.Online);                          // a column - refused too
            // Growing to the negative side also makes eleven squares, so the width is measured
            // over the whole footprint, not from the founder.
            var minus = Judge(five, -200, 0, 1, ClaimMode.Online);                        // the wall is two-sided
            // The same square is refused online but allowed offline, because the width box is an
            // online rule only.
            var free = Judge(five, 2000, 0, 1, ClaimMode.Single);                         // no wall offline
            return ten is { Ok: true, Kind: ClaimKind.AddOn }
                && wide is { Ok: false, Refusal: LedgerRefusal.TooWide }
                && wide.Reason == "A HOMESTEAD MAY NOT BE WIDER THAN 2,000 BLOCKS"
                && tall.Refusal == LedgerRefusal.TooWide && minus.Refusal == LedgerRefusal.TooWide
                && free.Ok
                || Say($"    {Say(ten)} / {Say(wide)} / {Say(tall)} / {Say(minus)} / {Say(free)}");
        })
        + Check("THE CAPS: online a fifth homestead is 'YOU HOLD AS MANY HOMESTEADS AS THE WORLD ALLOWS' (the fourth is allowed), single player has no such cap; a homestead of the square cap takes no more (online 100, single player 400, the dials)", () =>
        {
            // Each homestead is 1200 apart, which leaves a gap of exactly 1000 between neighbours.
            // That meets the thousand, so only the count cap can refuse.
            Func<int, HomesteadRecord> held = n => Held($"hs_{n}", 1, "ASH", n * 1200, 0, (0, 0));
            var four = LedgerOf(held(0), held(1), held(2));                    // three held; a fourth
            var capFour = LedgerOf(held(0), held(1), held(2), held(3));        // four held; a fifth

            // The square at 3600 is the slot held(3) takes in the next ledger, so the fourth is
            // judged at the same spacing.
            var fourth   = Judge(four, 3600, 0, 1, ClaimMode.Online);
            var fifth    = Judge(capFour, 4800, 0, 1, ClaimMode.Online);
            var fifthSp  = Judge(capFour, 4800, 0, 1, ClaimMode.Single);
            // THE SQUARE CAP, the dials moved to three: a homestead of the cap
            // takes no more, online and offline alike.
            var thin = WildBook with { OnlineMaxSquares = 3, SpMaxSquares = 3 };
            var full   = LedgerOf(Held("hs_s", 1, "ASH", 0, 0, (0, 0), (1, 0)));   // two squares, under the 3 cap
            var capSq = LedgerOf(Held("hs_s", 1, "ASH", 0, 0, (0, 0), (1, 0), (2, 0)));
            // The ledger's own book is WildBook, yet the judgment uses the book passed in here, so
            // the lowered square cap applies.
            var takes   = Judge(full,   400, 0, 1, ClaimMode.Online,   thin);      // a third square - allowed
            var refuses = Judge(capSq,  600, 0, 1, ClaimMode.Online,   thin);      // a fourth square - refused
            var takesSp = Judge(full,   400, 0, 1, ClaimMode.Single,   thin);
            var refusSp = Judge(capSq,  600, 0, 1, ClaimMode.Single,   thin);
            return fourth.Ok
                && fifth is { Ok: false, Refusal: LedgerRefusal.TooManyHomesteads }
                && fifth.Reason == "YOU HOLD AS MANY HOMESTEADS AS THE WORLD ALLOWS"
                && fifthSp.Ok
                && takes.Ok && refuses.Refusal == LedgerRefusal.HomesteadFull
                && takesSp.Ok && refusSp.Refusal == LedgerRefusal.HomesteadFull
                || Say($"    {Say(fourth)} / {Say(fifth)} / {Say(fifthSp)} / {Say(takes)} / {Say(refuses)} / {Say(takesSp)} / {Say(refusSp)}");
        })
        + Check("A CORNER OFF THE EIGHT-GRID IS REFUSED (a request names its corner and the corner snaps): 3, -5 and 4 are not on the grid, 0 and -8 are; at two voxels a block too", () =>
        {
            // A request names its own corner and the corner snaps, so the game
            // never meets this refusal; the ledger refuses it anyway.
            var bed = new ClaimLedger(WildBook);
            var unitTwo = WildBook with { VoxelsPerBlock = 2 };
            // A corner of 1000001 is odd and therefore off any even grid. Large values must be
            // refused, not wrapped.
            foreach (var (x, y) in new[] { (3, 0), (0, 5), (-5, 0), (0, -3), (4, 4), (1000001, 0) })
            {
                var v = Judge(bed, x, y, 1, ClaimMode.Single);
                if (v is null || v.Ok || v.Refusal != LedgerRefusal.OffGrid)
                    return Say($"    ({x},{y}) should be off the grid");
            }
            foreach (var (x, y) in new[] { (0, 0), (-8, 16), (800, -1200) })
            {
                if (!Judge(bed, x, y, 1, ClaimMode.Single).Ok)
                    return Say($"    ({x},{y}) is on the grid");
            }
            // With two voxels a block the grid changes, so the ledger must be made with the same
            // book it is judged with. Otherwise BookChanged would answer first.
            return Judge(new ClaimLedger(unitTwo), 5, 0, 1, ClaimMode.Single, unitTwo).Refusal == LedgerRefusal.OffGrid
                && Judge(new ClaimLedger(unitTwo), 8, 0, 1, ClaimMode.Single, unitTwo).Ok
                || Say("    unit 2");
        })
        + Check("THE ADD-ON IS ON THE FOUNDER'S LATTICE and shares a full edge: a square off the lattice by 8, or on it but two steps away, is no add-on (and is too near to be a new homestead)", () =>
        {
            // The founder's corner at (40,80) fixes the lattice, so add-ons must sit at 40 plus a
            // multiple of 200 on x.
            var bed = LedgerOf(Held("hs_a", 1, "ASH", 40, 80, (0, 0)));          // lattice x: 40, 240, 440...
            var beside  = Judge(bed, 240, 80, 1, ClaimMode.Single);
            // The held square ends at 239, so a square at 248 is 8 away. It is off the lattice,
            // therefore not an add-on, and far too near for a new homestead.
            var offsetX = Judge(bed, 248, 80, 1, ClaimMode.Single);     // off the lattice by 8
            // A square at 440 leaves a gap of 440-240 = 200. It is on the lattice but shares no
            // edge.
            var twoAway = Judge(bed, 440, 80, 1, ClaimMode.Single);     // on the lattice but not touching
            return beside is { Ok: true, Kind: ClaimKind.AddOn }
                && offsetX is { Ok: false, Refusal: LedgerRefusal.TooNearOwnLand, Gap: 8 }
                && twoAway is { Ok: false, Refusal: LedgerRefusal.TooNearOwnLand, Gap: 200 }
                || Say($"    {Say(beside)} / {Say(offsetX)} / {Say(twoAway)}");
        })
        + Check("EVERY REASON IS LISTED in the order the rules are read, the first is the verdict: a square too near the owner's own land and another player's names both", () =>
        {
            // TWO rules broken at once, the two wall lines in their order.
            var both = Judge(LedgerOf(Held("hs_a", 1, "ASH", 0, 0, (0, 0)),
                                 Held("hs_w", 2, "WREN", 0, 400, (0, 0))), 560, 200, 1, ClaimMode.Online);
            return !both.Ok && both.Reasons.Count == 2
                && both.Refusal == LedgerRefusal.TooNearOwnLand
                && both.Reason.StartsWith("TOO NEAR YOUR LAND") && both.Reasons[1].StartsWith("TOO NEAR WREN'S LAND")
                || Say($"    {Say(both)} ({string.Join(" / ", both.Reasons)})");
        })
        + Check("the ledger's POINT QUESTIONS: a column in a square or within the margin of one (the wild spawns' fence, 8 voxels) is held, the next is not - across a planning-cell boundary too; HomesteadAt names the homestead", () =>
        {
            // A column covered by a square or within the margin around it is
            // held; HomesteadAt says whose.
            var ledger = LedgerOf(Held("hs_a", 1, "ASH", 920, 40, (0, 0)));      // 920..1119
            // This square ends at 1023, so with the 8 margin columns up to 1031 are held. Column
            // 1032 is not held, and neither is 1030 without the margin.
            var wide = LedgerOf(Held("hs_e", 1, "ASH", 824, 40, (0, 0)));        // 824..1023
            bool Ok(int x, int z, int margin) => ledger.Contains(x, z, margin);
            // Column 1030 is held only through the margin.
            return wide.Contains(1030, 100, 8) && wide.Contains(1031, 100, 8) && !wide.Contains(1032, 100, 8)
                && !wide.Contains(1030, 100, 0)   // with no margin the column is outside
                && Ok(920, 40, 0) && Ok(1119, 239, 0) && !Ok(1120, 100, 0) && !Ok(919, 100, 0)
                && Ok(1127, 100, 8) && !Ok(1128, 100, 8) && Ok(912, 100, 8) && !Ok(911, 100, 8)
                && Ok(1060, 247, 8) && !Ok(1060, 248, 8) && Ok(1126, 246, 8)
                && ledger.Snapshot().HomesteadAt(1023, 100) == "hs_a" && ledger.Snapshot().HomesteadAt(1024, 100) == "hs_a"
                && ledger.Snapshot().HomesteadAt(1200, 100) is null
                || Say($"    a point question is wrong");
        })
        + Check("A SNAPSHOT IS AN IMMUTABLE VALUE and the version counts every change: a held snapshot answers as it did; Upsert, Replace and Remove each raise the version; a record with no squares or no id is not taken", () =>
        {
            // A snapshot taken earlier answers as it did; every change raises
            // the version; a record with no squares or no id is left out and
            // changes nothing; a remove of nothing changes nothing.
            var book = new ClaimLedger(WildBook);
            var start = book.Version;
            book.Upsert(Held("hs_a", 1, "ASH", 0, 0, (0, 0)));
            var before = book.Snapshot();
            var after = book.Version;
            book.Upsert(Held("hs_b", 1, "ASH", 2000, 0, (0, 0)));
            var grew = book.Version;
            // A rejected record returns false and must leave the version untouched. Otherwise
            // every snapshot holder would see a change that never happened.
            var corrupt = !book.Upsert(new HomesteadRecord { Id = "hs_x" })     // no footprint
                       && !book.Upsert(Held("", 1, "ASH", 0, 0, (0, 0)))        // no id
                       && book.Version == grew;
            book.Remove("hs_a");
            var shrank = book.Version;
            // Removing an id that is not held returns false and does not raise the version.
            var remove = !book.Remove("hs_a") && book.Version == shrank;        // nothing held: nothing changes
            book.Replace(new[] { Held("hs_c", 1, "ASH", 0, 0, (0, 0)) });
            return before.Count == 1 && before.Version == after
                && book.Count == 1 && book.Snapshot().Ids.SequenceEqual(new[] { "hs_c" })
                && start < after && after < grew && grew < shrank && shrank < book.Version
                && corrupt && remove
                && !before.Judge(new SquareKey(0, 0), 1, ClaimMode.Single, WildBook).Ok
                || Say("    snapshot or version wrong");
        })
        + Check("A HOSTILE RECORD CANNOT STOP THE LEDGER: one whose lattice runs off the integers is left out, a repeated square is one square, and the ledger judges the rest", () =>
        {
            // One whose lattice runs off the integers is left out, so the
            // ledger still judges the rest - and a repeated square is one square.
            var hostile = Held("hs_h", 9, "X", 2147483647 - 100, 2147483647 - 100,
                                   (0, 0), (30000, 30000), (0, 0));
            // The square (0,0) is listed twice here, and SquareCount must still be 1.
            var benigh = Held("hs_a", 1, "ASH", 0, 0, (0, 0), (0, 0));
            var book = LedgerOf(hostile, benigh);
            // The hostile record is gone, so the square at 200 is an add-on to hs_a alone.
            return book.Count == 1 && book.Snapshot().SquareCount == 1
                && Judge(book, 200, 0, 1, ClaimMode.Single).Ok
                || Say($"    count {book.Count} squares {book.Snapshot().SquareCount}");
        })
        + Check("the verdict is a pure function: eight threads judging the same squares against one snapshot all get the same answers", () =>
        {
            // Eight threads, the same snapshot, the same answers.
            var book = LedgerOf(Held("hs_a", 1, "ASH", 0, 0, (0, 0), (1, 0)),
                                    Held("hs_w", 2, "WREN", 3000, 0, (0, 0)));
            var snapshot = book.Snapshot();
            string Answer()
            {
                var sb = new System.Text.StringBuilder();
                foreach (var (x, y) in new[] { (0, 0), (1, 0), (400, 0), (2000, 0), (3000, 0), (4000, 0), (-200, 0), (0, 200), (512, 512) })
                {
                    // Only the shared snapshot is read here. Any state a verdict changed would
                    // make the threads' strings differ.
                    var v = snapshot.Judge(new SquareKey(x, y), 1, ClaimMode.Online, WildBook);
                    sb.Append(v.Ok ? $"{v.Kind}" : $"{v.Refusal}|{v.Reason}").Append(';');
                }
                return sb.ToString();
            }
            var expected = Answer();
            var answers = new string[8];
            // Each thread writes only its own slot, so the array needs no lock.
            System.Threading.Tasks.Parallel.For(0, 8, i => answers[i] = Answer());
            return answers.All(a => a == expected) || Say("    the threads disagreed");
        })
        + Check("the contact in a refusal is the nearest approach: the points are the gap apart, so the popup's leader line is the real one", () =>
        {
            // The two nearest points of the two squares: the held square's
            // corner at (200,200) and the candidate's at (504,344) - 304 and
            // 144 apart, so the gap is sqrt(113152).
            var v = Judge(LedgerOf(Held("hs_w", 2, "WREN", 0, 0, (0, 0))), 504, 344, 1, ClaimMode.Online);
            var len = Vector2.Distance(v.OnOther, v.OnSquare);
            // Float corners allow a small tolerance against the exact root of 113152.
            var ran = !v.Ok && Math.Abs(len - Math.Sqrt((double)304 * 304 + (double)144 * 144)) < 0.5;
            return ran && v.OnOther == new Vector2(200, 200) && v.OnSquare == new Vector2(504, 344)
                || Say($"    {Say(v)} {len} {v.OnOther} {v.OnSquare}");
        })
        + Check("A BOOK OF ANOTHER SQUARE SIZE IS REFUSED, NEVER THROWN (the L0 review's m5): a ledger made for 200-voxel squares, asked with the unit dial at two or the square at a hundred blocks, says 'THE LAND OFFICE'S BOOK HAS CHANGED - OPEN IT AGAIN' on either host; a ledger made for the new book judges as ever", () =>
        {
            var a    = LedgerOf(Held("hs_a", 1, "ASH", 0, 0, (0, 0)));
            foreach (var asked in new HomesteadRules[] { WildBook with { VoxelsPerBlock = 2 }, WildBook with { SquareBlocks = 100 } })
            {
                foreach (var mode in new ClaimMode[] { ClaimMode.Single, ClaimMode.Online })
                {
                    // The square is at 1600, far from the held land, so no distance or overlap
                    // rule can refuse first. The only reason left is the changed book, and it must
                    // be the sole reason.
                    var v = a.Judge(new SquareKey(1600, 0), 1, mode, asked);   // far from the held land
                    if (v is null || v.Ok || v.Refusal != LedgerRefusal.BookChanged
                                  || v.Reason != "THE LAND OFFICE'S BOOK HAS CHANGED - OPEN IT AGAIN"
                                  || v.Reason != "THE LAND OFFICE'S BOOK HAS CHANGED - OPEN IT AGAIN"
                                  || v.Reasons.Count != 1)
                        return Say($"    {mode}, a square of {asked.Span}: {Say(v)}");
                }
            }
            // A ledger made for the new book judges as ever.
            var beds = new ClaimLedger(WildBook with { VoxelsPerBlock = 2 });
            // With two voxels a block the comment puts this homestead at 400 voxels wide, so its
            // edge neighbour is at 400.
            beds.Replace(new[] { Held("hs_a", 1, "ASH", 0, 0, (0, 0)) });   // a 400-voxel homestead, against the same book
            var addOn = Judge(beds, 400, 0, 1, ClaimMode.Single, WildBook with { VoxelsPerBlock = 2 });
            if (addOn is null || !addOn.Ok || addOn.Kind != ClaimKind.AddOn)
                return Say("    the ledgers made for their books do not judge as ever");
            // The original ledger, asked with its own book, still judges normally after the
            // mismatched questions.
            var asChanged = Judge(a, 200, 0, 1, ClaimMode.Single);   // the right book judges as ever
            return asChanged is not null && asChanged.Ok && asChanged.Kind == ClaimKind.AddOn
                || Say("    the ledgers made for their books do not judge as ever");
        });
    }
}
