/*
 * Self-checks of how an online client mirrors homestead content that the server tells it, and acts
 * on that content. Three partial-class routines each run named Check cases and return the sum of
 * what Check gives back. ContentMirror drives a ToldLedger through Take (ledger feeds),
 * TakeContent (content feeds), FeedInto and FeedContentsInto to fill HomesteadKeeper instances,
 * and it watches each keeper's Changed event. ContentLay steps an OnlineLay through Note, Take and
 * LayFollows against such a mirror, using explicit times in seconds. ContentScreen opens an edit
 * screen whose ask and answer delegates are closures the case scripts frame by frame. Each case
 * builds its own mirror, keeper and lay, so no state passes from one case to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Runs three mirror cases. Each case folds its stages into named boolean flags, and the Say
    /// message after || lists every flag, so a failure shows which stage broke.
    /// </summary>
    private static int ContentMirror()
    {
        // Accumulates what Check returns for each case; it is returned at the end as this
        // routine's count.
        var failures = 0;

        failures += Check("A CONTENT IS FILED IN THE MIRROR APART FROM THE LEDGER (HR63): a "
            + "content told for a homestead the keeper holds puts its plan in the record (Changed once, "
            + "for that homestead) and a second feed files nothing; a content told BEFORE its homestead "
            + "waits and is filed the moment the ledger names it; the ledger's own feed never wipes the "
            + "plan, and a revision the ledger moves on to leaves the content at the revision it was made "
            + "at (ContentIs says so); a FORGET empties the plan (Changed once); a homestead the ledger "
            + "drops loses its content; a new Replace forgets every content; a second keeper is given the "
            + "whole", () =>
        {
            // Starts from a Replace ledger naming hs_a (owner 1, revision 3) and hs_b (owner 2,
            // revision 4), as the later Owner and Revision checks read the ContentSummary
            // arguments; no contents are held yet.
            var toldLedger = new ToldLedger();
            toldLedger.Take(ContentLedger(replace: true, ContentSummary("hs_a", 1, 3, "N"),
                ContentSummary("hs_b", 2, 4, "N")));
            var keeper = new HomesteadKeeper { Authoritative = false };
            var changed = new List<string>();
            // Changed records every id the keeper reports, so a check can test both which
            // homesteads changed and how many times.
            keeper.Changed += changed.Add;
            toldLedger.FeedInto(keeper);
            // Whatever the ledger feed itself raised is cleared, so the checks below count only
            // what the content feed causes.
            changed.Clear();
            // ContentPlan(n) yields a plan with n props, as the Props.Count checks read it: 4
            // here, 7 and 5 later, and 2 and 3 in the lay cases.
            var planA = ContentPlan(4);

            // Told for a homestead the keeper holds: the plan goes in, Changed once, and a second
            // feed of the same content files nothing.
            toldLedger.TakeContent(ContentOf("hs_a", 3, planA));
            // Told BEFORE its homestead: held, filed when the ledger names it.
            toldLedger.TakeContent(ContentOf("hs_late", 1, planA));
            // FeedContentsInto returns how many contents it filed. It returns 1 here: hs_late has
            // no record yet, so its content waits in the mirror rather than being dropped.
            var first = toldLedger.FeedContentsInto(keeper);
            // ContentIs compares against the revision the content was told at (3), not a later
            // one. hs_b has neither a held content nor any plan props.
            var filed = first == 1 && changed.SequenceEqual(new[] { "hs_a" })
                && PlanJson(keeper.Get("hs_a")!.Plan) == PlanJson(planA)
                && keeper.Get("hs_b")!.Plan.Props.Count == 0
                && toldLedger.HasContent("hs_a") && toldLedger.ContentIs("hs_a", 3)   // the revision
                && !toldLedger.ContentIs("hs_a", 4)                                   // not a stale one
                && !toldLedger.HasContent("hs_b");
            changed.Clear();
            // Feeding the same held content again must file nothing and raise no Changed, so
            // repeated feeds leave the keeper quiet.
            var again = toldLedger.FeedContentsInto(keeper) == 0 && changed.Count == 0;
            // A non-Replace ledger now adds hs_late. The ledger feed creates its record, and the
            // next content feed files the content that has waited since before the homestead was
            // named.
            toldLedger.Take(ContentLedger(replace: false,
                ContentSummary("hs_late", 1, 1, "N")));
            toldLedger.FeedInto(keeper);
            toldLedger.FeedContentsInto(keeper);
            // The `is { } lateRec` pattern both null-checks the record and binds it for the plan
            // comparison.
            var late = keeper.Get("hs_late") is { } lateRec && PlanJson(lateRec.Plan) == PlanJson(planA);

            // A ledger edit alone leaves the plan alone (the content feed writes it: the
            // rename bumps the ledger's revision; the content still in hand names the old one).
            changed.Clear();
            // Revision 4 with a new name moves hs_a on in the ledger, while the held content stays
            // at revision 3.
            toldLedger.Take(ContentLedger(replace: false,
                ContentSummary("hs_a", 1, 4, "RENAMED")));
            toldLedger.FeedInto(keeper);
            toldLedger.FeedContentsInto(keeper);
            // After both feeds, the record carries the ledger's revision 4 and its new name but
            // still holds planA. ContentIs holds only for 3, which leaves hs_a waiting on revision
            // 4's content.
            var ledgerLeft = keeper.Get("hs_a")!.Revision == 4
                && keeper.Get("hs_a")!.Name == "RENAMED"
                && PlanJson(keeper.Get("hs_a")!.Plan) == PlanJson(planA)
                && !toldLedger.ContentIs("hs_a", 4)
                && toldLedger.ContentIs("hs_a", 3);   // it waits for #4's content

            // The content caught up: the plan is the newer one; a forget empties it.
            var planB = ContentPlan(7);
            // A content at revision 4 with a 7-prop plan replaces planA, and the keeper raises
            // Changed once for hs_a.
            toldLedger.TakeContent(ContentOf("hs_a", 4, planB));
            changed.Clear();
            toldLedger.FeedContentsInto(keeper);
            var caughtUp = changed.SequenceEqual(new[] { "hs_a" })
                && keeper.Get("hs_a")!.Plan.Props.Count == 7 && toldLedger.ContentIs("hs_a", 4);
            changed.Clear();
            // Revision 0 with a null plan is the forget form: it empties Props and Walls, drops
            // the held content and adds one to ContentsForgotten.
            toldLedger.TakeContent(ContentOf("hs_a", 0, null));
            toldLedger.FeedContentsInto(keeper);
            var forgot = changed.SequenceEqual(new[] { "hs_a" })
                && keeper.Get("hs_a")!.Plan.Props.Count == 0 && keeper.Get("hs_a")!.Plan.Walls.Count == 0
                && !toldLedger.HasContent("hs_a") && toldLedger.ContentsForgotten == 1;

            // The ledger drops a homestead whose content is told: gone from both (HR63).
            toldLedger.Take(new HsLedger { Replace = false, Mine = 1, OnlineOpen = true,
                Removed = new List<string>(1) { "hs_late" } });
            // Feeding a ledger that lists hs_late under Removed drops both the keeper's record and
            // the mirror's held content of hs_late.
            toldLedger.FeedInto(keeper);
            var dropped = !toldLedger.HasContent("hs_late") && keeper.Get("hs_late") == null;

            // A second keeper is given the whole mirror; a new Replace forgets every content.
            toldLedger.TakeContent(ContentOf("hs_b", 4, planA));
            // hs_b gets planA at revision 4 and is filed into the first keeper before the second
            // keeper exists.
            toldLedger.FeedContentsInto(keeper);
            // A fresh keeper fed the ledger, then the contents, receives every content still held.
            // Only hs_b remains, so the count is 1, which shows the mirror keeps contents after
            // filing them.
            var second = new HomesteadKeeper { Authoritative = false };
            toldLedger.FeedInto(second);
            var alsoSecond = toldLedger.FeedContentsInto(second) == 1
                && PlanJson(second.Get("hs_b")!.Plan) == PlanJson(planA);
            // A new Replace empties ContentIds, even though it names the same homesteads at the
            // same revisions.
            toldLedger.Take(ContentLedger(replace: true,
                ContentSummary("hs_a", 1, 4, "N"), ContentSummary("hs_b", 2, 4, "N")));
            var replacedGone = !toldLedger.HasContent("hs_b") && toldLedger.ContentIds.Count == 0;

            // && binds tighter than ||, so Say runs only when one of the nine flags is false.
            return filed && again && late && ledgerLeft && caughtUp && forgot && dropped
                && alsoSecond && replacedGone
                || Say($"    filed one {filed} ({first}), the same again {again}, a late one {late}, "
                    + $"the ledger's feed keeps the plan {ledgerLeft}, a newer content {caughtUp}, "
                    + $"a forget {forgot}, a dropped homestead {dropped}, a second keeper {alsoSecond}, "
                    + $"a Replace {replacedGone}");
        });

        // Game.ToldRecord builds a record straight from the mirror: owner, revision, squares and
        // desk come from the ledger summary, and the plan comes from a held content when there is
        // one.
        failures += Check("THE INTRO LAYS THE LAND AS THE SERVER TOLD IT, CONTENT AND ALL "
            + "(HR33, HR63): a homestead the server told the content of is a record with the plan in it - "
            + "the squares and desk of the ledger (the viewer's own land as owner 0) and the plan of the "
            + "content; one it told none of is the ledger's land alone", () =>
        {
            var mirror = new ToldLedger();
            mirror.Take(ContentLedger(replace: true, ContentSummary("hs_a", 1, 3, "N"),
                ContentSummary("hs_b", 2, 4, "N")));
            mirror.TakeContent(ContentOf("hs_a", 3, ContentPlan(5)));
            // hs_a, owner 1 in its summary, comes back as owner 0 because it is the viewer's own.
            // Its one square and a Desk.X of 100 come from the ledger summary, and its plan is the
            // 5-prop content.
            var told = Game.ToldRecord(mirror, mirror.Find("hs_a"));
            // hs_b has no content, so its record keeps owner 2 and revision 4 with no props and no
            // roads.
            var bare = Game.ToldRecord(mirror, mirror.Find("hs_b"));
            return told.Owner == 0 && told.Revision == 3 && told.Squares.Count == 1
                && told.Desk.X == 100
                && PlanJson(told.Plan) == PlanJson(ContentPlan(5))
                && bare.Owner == 2 && bare.Revision == 4 && bare.Plan.Props.Count == 0
                    && bare.Plan.Roads.Count == 0
                || Say($"    a: owner {told.Owner}, {told.Plan.Props.Count} pieces; b: owner "
                    + $"{bare.Owner}, {bare.Plan.Props.Count} pieces");
        });

        failures += Check("A CONTENT THAT SAYS THE PLAN IS THE SAME MOVES THE REVISION AND KEEPS THE "
            + "PLAN (HR63; review wire #4): the ledger moves a homestead on to a new revision (a rename) "
            + "and the edit may not open until the content is of it; the server says the plan is the same, "
            + "and the content is of the new revision - the plan the keeper holds untouched, nothing "
            + "filed, nothing to lay again - and the old revision is no longer the content's; a SAME for "
            + "a content this client does not hold is nothing", () =>
        {
            // Same setup as the first case, reduced to hs_a: content at revision 3 with 4 props is
            // filed, then a rename moves the ledger to revision 4.
            var mirror = new ToldLedger();
            mirror.Take(ContentLedger(replace: true, ContentSummary("hs_a", 1, 3, "N")));
            var keeper = new HomesteadKeeper { Authoritative = false };
            var changed = new List<string>();
            keeper.Changed += changed.Add;
            mirror.FeedInto(keeper);
            mirror.TakeContent(ContentOf("hs_a", revision: 3, ContentPlan(4)));
            mirror.FeedContentsInto(keeper);
            mirror.Take(ContentLedger(replace: false, ContentSummary("hs_a", 1, 4, "RENAMED")));
            mirror.FeedInto(keeper);
            // After the rename the content is still of revision 3, so ContentIs(4) is false; this
            // is the waiting state that a SAME resolves.
            var waiting = !mirror.ContentIs("hs_a", 4) && mirror.ContentIs("hs_a", 3);
            changed.Clear();
            // ContentsHeard is captured here so the check below can show that a SAME is not
            // counted as a heard content.
            var heard = mirror.ContentsHeard;

            // The server did not build it: SAME, #4, the plan untouched.
            mirror.TakeContent(new HsContent { Id = "hs_a", Revision = 4, Same = true });
            // A SAME carries no plan. The mirror moves its held content to revision 4, but
            // FeedContentsInto files nothing (returns 0) because the plan did not change.
            var filed = mirror.FeedContentsInto(keeper);
            // ContentOf returns the held content, whose plan still has the 4 props of the
            // revision-3 content; ContentsSame counts this one SAME.
            var moved = mirror.ContentIs("hs_a", 4) && !mirror.ContentIs("hs_a", 3)
                && mirror.ContentsSame == 1 && mirror.ContentsHeard == heard
                && mirror.ContentOf("hs_a")!.Plan.Props.Count == 4;
            // The keeper's record is at revision 4 from the ledger feed, its plan is untouched,
            // and no Changed was raised.
            var kept = filed == 0 && changed.Count == 0
                && PlanJson(keeper.Get("hs_a")!.Plan) == PlanJson(ContentPlan(4))
                && keeper.Get("hs_a")!.Revision == 4;

            // A SAME for a content she does not hold: nothing happens.
            mirror.TakeContent(ContentOf("hs_a", revision: 0, null));
            // After the forget, the mirror holds nothing for hs_a, so this SAME is ignored: no
            // content appears and ContentsSame stays at 1.
            mirror.TakeContent(new HsContent { Id = "hs_a", Revision = 5, Same = true });
            var unknown = !mirror.HasContent("hs_a") && mirror.ContentsSame == 1;
            return waiting && moved && kept && unknown
                || Say($"    waiting {waiting}, moved {moved} (same counted "
                    + $"{mirror.ContentsSame}), kept {kept} ({filed} filed, {changed.Count} "
                    + $"changes), a same for nothing held {unknown}");
        });
        return failures;
    }

    /// <summary>
    /// Runs two lay cases: one steps OnlineLay's batching with explicit clock values in seconds,
    /// the other checks LayFollows and where the game's code asks it.
    /// </summary>
    private static int ContentLay()
    {
        var failures = 0;

        failures += Check("WHAT THE CLIENT LAYS, AND WHEN (HR63): nothing is done until a homestead's "
            + "land is noted; then at most ONE batch a second - a note within the second waits for it "
            + "and is not lost - with a step for each homestead in Id order and the latest word on each "
            + "winning; a homestead whose content is held is LAID (from the record the keeper holds, its "
            + "revision counted as laid); one taken away, or the keeper no longer holds, is REMOVED; one "
            + "whose laid content was forgotten is FORGOTTEN once; one the server told nothing of is not "
            + "touched", () =>
        {
            // Four homesteads at revision 3: hs_a and hs_b get contents of 2 and 3 props, while
            // hs_c and hs_d get none.
            var mirror = new ToldLedger();
            mirror.Take(ContentLedger(replace: true,
                ContentSummary("hs_a", 1, 3, "N"), ContentSummary("hs_b", 1, 3, "N"),
                ContentSummary("hs_c", 1, 3, "N"), ContentSummary("hs_d", 1, 3, "N")));
            var keeper = new HomesteadKeeper { Authoritative = false };
            mirror.TakeContent(ContentOf("hs_a", 3, ContentPlan(2)));
            mirror.TakeContent(ContentOf("hs_b", 3, ContentPlan(3)));
            mirror.FeedInto(keeper);
            mirror.FeedContentsInto(keeper);

            var lay = new OnlineLay();
            // Take(now, keeper, mirror) returns the steps due at time now. With no notes it
            // returns none, and Pending stays 0.
            var nothingYet = lay.Take(100, keeper, mirror).Count == 0 && lay.Pending == 0;

            // Noted off-order: hs_a laid, hs_b laid, hs_c (held but no content) left alone.
            lay.Note("hs_b", false);
            lay.Note("hs_a", false);
            lay.Note("hs_c", false);
            // hs_gone is named in no ledger, so it has no record and comes out as a Remove step.
            lay.Note("hs_gone", false);
            lay.Note("hs_d", false);
            // The second note for hs_d, marked true, overrides the first because the latest word
            // wins. hs_d is removed even though the keeper still holds it.
            lay.Note("hs_d", true);
            // Steps come out sorted by Id (hs_a, hs_b, hs_d, hs_gone), not in note order. hs_c has
            // a record but no content, so it gets no step.
            var steps = lay.Take(100, keeper, mirror);
            var shape = string.Join(",", steps.Select(s => $"{s.Kind}:{s.Id}"));
            // Each Lay step carries the keeper's record with its plan. LaidUpTo is true for the
            // revision laid (3) and false for a later revision or a homestead never laid.
            var batch = shape == "Lay:hs_a,Lay:hs_b,Remove:hs_d,Remove:hs_gone"
                && lay.Pending == 0 && steps[0].Record.Plan.Props.Count == 2
                && steps[1].Record.Plan.Props.Count == 3 && lay.LaidUpTo("hs_a", 3)
                && lay.LaidUpTo("hs_b", 3) && !lay.LaidUpTo("hs_a", 4) && !lay.LaidUpTo("hs_c", 1);
            // Within the second nothing is done (a batch at most once a second); the note waits.
            lay.Note("hs_a", false);
            // The batch at 100 holds the next one back until 101. Takes at 100.4 and 100.99 return
            // nothing, while Pending stays 1, so the note is not lost.
            var rateLimited = lay.Take(100.4, keeper, mirror).Count == 0 && lay.Pending == 1
                && lay.Take(100.99, keeper, mirror).Count == 0;
            // At 101.0, one second after the last batch, the waiting note comes through as a
            // single Lay of hs_a.
            var again = lay.Take(101.0, keeper, mirror) is { Count: 1 } redo
                && redo[0].Kind == OnlineLayKind.Lay && redo[0].Id == "hs_a" && lay.Pending == 0;

            // hs_a's content is forgotten: on the next lay she is forgotten once.
            mirror.TakeContent(ContentOf("hs_a", 0, null));
            // Feeding the forget empties the keeper's plan. The next step for hs_a must be a
            // Forget carrying that empty record, after which neither LaidUpTo nor LaidContent
            // keeps hs_a.
            mirror.FeedContentsInto(keeper);
            lay.Note("hs_a", false);
            // 102.5 is more than a second after 101.0, so this Take is due.
            var forget = lay.Take(102.5, keeper, mirror) is { Count: 1 } one
                && one[0].Kind == OnlineLayKind.Forget && one[0].Id == "hs_a"
                && one[0].Record.Plan.Props.Count == 0 && !lay.LaidUpTo("hs_a", 3)
                && !lay.LaidContent.Contains("hs_a");
            // ... and once only.
            lay.Note("hs_a", false);
            // At 104.0 a fresh note for hs_a yields no step: the forget is not repeated, and with
            // no content held there is nothing to lay.
            var forgotOnce = lay.Take(104.0, keeper, mirror).Count == 0;

            // Bulk notes and clearing.
            lay.NoteAll(["hs_b"]);
            // NoteAll takes a collection of ids; the one id here leaves exactly one pending.
            var noted = lay.Pending == 1;
            lay.Clear();
            // Clear drops pending notes and every record of what was laid, so LaidUpTo turns false
            // even at revision 1.
            var cleared = lay.Pending == 0 && lay.LaidContent.Count == 0 && !lay.LaidUpTo("hs_b", 1);

            return nothingYet && batch && rateLimited && again && forget && forgotOnce
                && noted && cleared
                || Say($"    nothing {nothingYet}, the batch {batch} "
                    + $"({string.Join(",", shape)}), early {rateLimited}, late {again}, "
                    + $"forget {forget}, once {forgotOnce}, noted {noted}, cleared {cleared}");
        });

        failures += Check("THE LEDGER'S CHANGE NEVER WRITES THE SQUARES OF A HOMESTEAD THE LAY "
            + "WILL TAKE UP (HR10, HR30; review G4 #1): the store of squares kept clear of the "
            + "wilds' places is what the engine's prepare compares the new squares with to find "
            + "the wild places a change KEEPS OUT or LETS BACK and make their ground again - so a "
            + "homestead that is gone, whose content is told, or whose content is laid here (and "
            + "will be forgotten or changed) is left to its lay, and only one the server has told "
            + "nothing of has its squares kept clear at once; the game asks this before it writes "
            + "the store, when a change reaches the mirror and at the first frame of play", () =>
        {
            // hs_none gets no content, while hs_told and hs_laid get 2-prop contents at revision
            // 3.
            var mirror = new ToldLedger();
            mirror.Take(ContentLedger(replace: true,
                ContentSummary("hs_none", 1, 3, "N"), ContentSummary("hs_told", 1, 3, "N"),
                ContentSummary("hs_laid", 1, 3, "N")));
            mirror.TakeContent(ContentOf("hs_told", 3, ContentPlan(2)));
            mirror.TakeContent(ContentOf("hs_laid", 3, ContentPlan(2)));
            var keeper = new HomesteadKeeper { Authoritative = false };
            mirror.FeedInto(keeper);
            mirror.FeedContentsInto(keeper);
            var lay = new OnlineLay();
            lay.Note("hs_laid", false);
            // Take at 100 lays hs_laid, so the lay now counts that content as laid.
            lay.Take(100, keeper, mirror);                       // lays hs_laid
            // The forget only reaches the mirror and is not fed to the keeper, so hs_laid's laid
            // content still stands in the lay.
            mirror.TakeContent(ContentOf("hs_laid", 0, null));   // ... and the content is told forgotten
            // LayFollows(id, gone, mirror) is false for a present homestead with nothing told and
            // nothing laid. It is true for told content, for a gone homestead, and for laid
            // content that is now forgotten.
            var nothingTold = !lay.LayFollows("hs_none", false, mirror);
            var told = lay.LayFollows("hs_told", false, mirror);
            var gone = lay.LayFollows("hs_none", true, mirror);
            var forgotten = lay.LayFollows("hs_laid", false, mirror);
            lay.Note("hs_laid", false);
            // Two seconds after the first batch the Forget lands, leaving hs_laid with nothing
            // laid or told, so its squares are again the ledger change's to write.
            lay.Take(102, keeper, mirror);                       // the forget lands
            var afterForget = !lay.LayFollows("hs_laid", false, mirror);

            // The game's own two places: the ledger's change writes no squares without the
            // lay-follows branch, and the first frame of play guards the same write too.
            var code = ContentCode("Core", "GameOnlineHomesteads.cs");
            var changed = ContentMethod(code, @"private void OnlineLandChanged\(string id\)");
            var first = ContentMethod(code, @"private void FeedTheLedger\(OnlineSession session\)");
            // Both bodies are tested for a LayFollows( call placed before HomesteadWorks.LayLand(,
            // and the changed-land body must not call SetClearSquares( at all.
            var wired = Wired(changed, @"LayFollows\(", "a change in the mirror writes the squares "
                    + "without asking whether a lay follows")
                && Ordered(changed, "LayFollows(", "HomesteadWorks.LayLand(",
                    "the squares are written before the lay is asked about")
                && Wired(first, @"LayFollows\(", "the first frame of play writes the squares of a "
                    + "homestead whose lay follows")
                && Ordered(first, "LayFollows(", "HomesteadWorks.LayLand(",
                    "the first frame writes the squares before the lay is asked about")
                && !Regex.IsMatch(changed, @"SetClearSquares\(");   // the unguarded write is gone
            // Five behaviour flags plus the wiring flag; Say reports each one only when some flag
            // is false.
            return nothingTold && told && gone && forgotten && afterForget && wired
                || Say($"    nothing told {nothingTold}, content told {told}, gone {gone}, laid and "
                    + $"forgotten {forgotten}, after the forget {afterForget}, wired {wired}");
        });

        return failures;
    }

    /// <summary>An edit room wired as the client's own (HR36): DONE answers by work and bag in one
    /// ask; the screen is a record, a keeper and the build-strokes of it.</summary>
    private static EditRoom OpenOnlineEditRoom(EditRig rig, Func<int, HomesteadPlan, string?> ask,
        Func<HomesteadOffice.ArrangeResult?> answer, Func<bool>? settled = null)
    {
        // Builds the renderer and widgets the screen draws with; the room counts each
        // CloseRequested in Closes.
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var room = new EditRoom { Screen = new HomesteadScreen(widgets), Ui = ui, Widgets = widgets,
            Rig = rig };
        room.Screen.CloseRequested += () => room.Closes++;
        // The session takes the caller's ask and answer delegates. BuildStrokes returns an empty
        // collection, and Settled defaults to never true, so a changed answer holds BUILDING...
        // until the caller supplies a settled delegate.
        room.Screen.OpenEdit(new EditSession { Host = rig.Host, Id = rig.Id, Ask = ask,
            Answer = answer, BuildStrokes = _ => [], Settled = settled ?? (() => false),
            SamplePatch = (cx, cz) => TerrainPatch.Sample(rig.World, cx, cz, rig.Host.Rules) }, null);
        // Waits for the survey with a limit of 20000, then draws one frame so the screen is live
        // before the caller clicks.
        room.Screen.EditSurveyAndWaitForChecks(20000);
        room.Frame();
        return room;
    }

    /// <summary>
    /// Runs the online edit-screen case inside WithParityAssets, scripting DONE through the ask and
    /// answer closures.
    /// </summary>
    private static int ContentScreen()
    {
        var failures = 0;

        failures += Check("ONLINE, DONE ASKS AND THE SCREEN IS SETTLING... UNTIL THE SERVER "
            + "SPEAKS (HR36): DONE sends the base revision and the whole working plan ONCE and "
            + "settles nothing here (the bag and the record are the server's); the screen then says "
            + "SETTLING... and stays open through any number of frames and another DONE or Escape; a "
            + "refusal puts the server's words on the banner, ends the waiting and keeps the screen "
            + "(and the work), so it can be asked again; "
            + "an answer that took the plan and changed the land holds the screen at BUILDING... until "
            + "the told land stands, then closes it; one that changed nothing closes it at once; an "
            + "ask that could not be sent puts its words on the banner and waits for nothing", () =>
        {
            return WithParityAssets(() =>
            {
                var rig = NewEditRig(4);
                var baseRevision = rig.Record.Revision;
                // The ask: one copy of (base revision, working plan); what it files answers next.
                var sent = new List<(int Base, HomesteadPlan Plan)>();
                // When notSent is set, ask returns it as the words of an ask that could not be
                // sent; otherwise each ask is recorded in sent with its base revision and plan.
                string? notSent = null;
                HomesteadOffice.ArrangeResult? word = null;
                var settled = false;
                var room = OpenOnlineEditRoom(rig, (revision, plan) =>
                {
                    if (notSent is not null) return notSent;
                    sent.Add((revision, plan.Copy()));
                    return null;
                }, () =>
                {
                    // Reading word and then nulling it makes each scripted answer a one-shot:
                    // later frames see null, meaning no reply yet.
                    var result = word;
                    word = null;
                    return result;
                }, () => settled);
                var screen = room.Screen;
                // Choosing pp_chair and clicking two rig cells puts two props into the working
                // plan.
                screen.ChooseForChecks("pp_chair");
                room.ClickRel(rig.Cells[0]);
                room.ClickRel(rig.Cells[1]);

                screen.DoneForChecks();
                room.Frame();
                // Exactly one ask, with the record's revision as base and both new chairs. The
                // land keeps its 4 pp_chair and the record stays empty at its base revision, since
                // nothing is laid until the server answers.
                var asked =
                       sent.Count == 1 && sent[0].Base == baseRevision
                    && sent[0].Plan.Props.Count == 2
                    && screen.AskingForChecks && room.Arranges == 0 && room.Closes == 0
                    && rig.Count("pp_chair") == 4 // the client lays nothing of the published plan
                    && rig.Record.Plan.Props.Count == 0 && rig.Record.Revision == baseRevision;

                // The reply comes some frames later: the server's web is single-flight - a second
                // DONE in between must not send the work a second time.
                for (var frame = 0; frame < 5; frame++) room.Frame(null, 0.5f);
                // Five half-second frames pass with no answer, then DONE and Escape are pressed
                // while asking: neither sends again nor closes the screen.
                screen.DoneForChecks();
                screen.OnKeyDown(Silk.NET.Input.Key.Escape, false, false);
                room.Frame();
                var waits = sent.Count == 1 && screen.AskingForChecks && room.Closes == 0
                    && screen.EditLiveForChecks;

                // A refusal (the land changed round the plan): the words on the banner, the
                // screen on, the work kept.
                word = HomesteadOffice.ArrangeResult.Refused(
                    "YOUR LAND CHANGED - OPEN IT AGAIN");
                // The refusal is picked up on this frame: asking ends, the banner shows its text
                // exactly, and the two-prop work stays editable.
                room.Frame();
                var refused =
                       !screen.AskingForChecks && room.Closes == 0
                    && screen.BannerForChecks == "YOUR LAND CHANGED - OPEN IT AGAIN"
                    && screen.WorkForChecks.Props.Count == 2
                    && screen.EditLiveForChecks;
                // ... and it can be asked again.
                screen.DoneForChecks();
                // A fresh DONE after a refusal sends again, so sent now holds two asks, both with
                // the two chairs.
                var asksAgain = sent.Count == 2 && sent[1].Plan.Props.Count == 2
                    && screen.AskingForChecks;

                // A move that took the plan and changed the land: BUILDING..., then the screen
                // closes once the told land stands.
                word = new HomesteadOffice.ArrangeResult(true,
                    "YOUR LAND IS ARRANGED", null, Changed: true, null, null, null);
                room.Frame();
                // Changed: true means the land changed, so the screen stays at BUILDING until
                // Settled returns true.
                var building = !screen.AskingForChecks && screen.BuildingForChecks
                    && room.Closes == 0;
                // Settled turning true lets the next frame leave BUILDING... and close the screen
                // exactly once.
                settled = true;
                room.Frame(null, 0.1f);
                var closed = !screen.BuildingForChecks && room.Closes == 1;

                // A successful move that changed nothing closes at once, asking nothing more.
                var roomTwo = OpenOnlineEditRoom(rig, (_, _) => null,
                    () => new HomesteadOffice.ArrangeResult(true, "NOTHING CHANGED", null,
                        Changed: false, null, null, null), () => false);
                // roomTwo reuses the rig with an ask that always sends and an answer that replies
                // at once with Changed: false.
                roomTwo.Screen.DoneForChecks();
                roomTwo.Frame();
                // Changed: false closes the screen on the first frame after DONE, without waiting
                // for Settled.
                var nothingChanged = roomTwo.Closes == 1
                    && !roomTwo.Screen.AskingForChecks && !roomTwo.Screen.BuildingForChecks;

                // An ask that could not be answered: its words on the banner, nothing in flight.
                notSent = "THE LAND OFFICE IS NOT ANSWERING";
                // Here ask returns the notSent text, so DONE fails before anything is in flight:
                // the banner is set, the screen is not asking, and it stays open and editable.
                var roomThree = OpenOnlineEditRoom(rig, (_, _) => notSent, () => null);
                roomThree.Screen.DoneForChecks();
                var unsent = !roomThree.Screen.AskingForChecks
                    && roomThree.Screen.BannerForChecks == notSent
                    && roomThree.Closes == 0 && roomThree.Screen.EditLiveForChecks;

                return asked && waits && refused && asksAgain && building && closed
                    && nothingChanged && unsent
                    || Say($"    asked once {asked}, waits {waits}, a refusal {refused}, "
                        + $"asks again {asksAgain}, BUILDING {building}, closed {closed}, "
                        + $"nothing changed {nothingChanged}, unsent {unsent}");
            });
        });

        return failures;
    }
}
