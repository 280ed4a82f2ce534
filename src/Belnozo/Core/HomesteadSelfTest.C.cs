using System;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // ============================================================
    // THE CLIENT'S SIDE OF THE LAND (HR36, HR63): the online session, the
    // game's feed and lay, the edit and the screen are pinned on their
    // code, and the online edit's session is kept apart from the
    // single-player one.
    // ============================================================
    private static int ContentWiring()
    {
        // Each Check adds to this count, and the method hands back the count of failed checks, so
        // zero means every check passed.
        int fails = 0;
        fails += Check("THE CLIENT'S SIDE OF THE LAND IN THE WORLD IS WIRED (HR36, HR63; pinned on CODE, " +
            "by meaning where a line may be spelt another way): the session takes a Content " +
            "message into its ledger; the game files the contents into its keeper right after " +
            "the ledger's own feed; a change in the mirror is noted for the lay and the lay " +
            "follows OnlineLay's word, a lay through the engine's prepare, a removal as the " +
            "last word, a forget as the engine's install; the first frame of play notes " +
            "every content held; the edit opens online only on a land whose content is the " +
            "revision the ledger says, over the server's session, and settles by asking; the " +
            "word on the arrangement reaches the screen; the online host names a piece as the " +
            "single-player host does; the intro lays the content too", () =>
        {
            // Each pin matches the files' code as text, so renaming or reformatting a pinned line
            // reads as a failure here even when its behaviour has not changed.
            string session = ContentCode(["Online", "OnlineSession.Homesteads.cs"]);
            string game = ContentCode(["Core", "GameOnlineHomesteads.cs"]);
            string edit = ContentCode(["Core", "GameHomesteads.Edit.cs"]);
            string screen = ContentCode(["Core", "HomesteadScreen.Edit.cs"]);
            // A failed pin returns false straight away, so the first broken link is the one
            // reported and the checks after it are not reached.
            if (!Pins(session,
                    ("if (msg == HsMsg.Content)", "the session does not take a Content message"),
                    ("Ledger.TakeContent(HsContent.Read(r));", "the session does not keep the content it is told")))
                return false;
            // whose CALL it is, not where the file is: FeedContentsInto is
            // pinned by the call in the feed, not by the file that declares it.
            string lay = ContentMethod(game, @"private void LayTheTold\(OnlineSession session\)");
            // Each method body is cut out by its declaration pattern, and the patterns are regular
            // expressions, so parentheses and '?' are escaped; a changed signature breaks the cut
            // and not the behaviour.
            string feed = ContentMethod(game, @"private void FeedTheLedger\(OnlineSession session\)");
            string mirrored = ContentMethod(game,
                @"partial void HomesteadLedgerChanged\(string id, bool gone\)\s*\{");
            string heard = ContentMethod(game,
                @"private void HeardHomestead\(HsResult word\)");
            string ask = ContentMethod(game,
                @"private string\? OnlineArrangeAsk\(string id, int revision, HomesteadPlan plan\)");
            string edits = ContentMethod(game,
                @"private EditSession OnlineEditSession\(string id\)");
            string open = ContentMethod(game,
                @"private string\? OnlineEditNotReady\(HomesteadRecord record\)");
            // The patterns take any argument name (\w+) and free whitespace, so a rename of a
            // local still passes and only the call itself is pinned.
            if (!Wired(feed, @"\bFeedContentsInto\(\s*\w+\s*\)", "the contents are not filed into the keeper"))
                return false;
            if (!Wired(mirrored, @"_onlineLay\.Note\(\s*\w+\s*,\s*\w+\s*\)", "a change in the mirror is not noted for the lay"))
                return false;
            if (!Wired(feed, @"_onlineLay\.NoteAll\([^;]*ContentIds", "the first frame of play does not note the contents held"))
                return false;
            // The [^;]* gaps hold the clock, the keeper and the ledger to one statement, in that
            // order, without fixing how the arguments are spelt.
            if (!Wired(lay, @"_onlineLay\.Take\([^;]*ClockNow[^;]*keeper[^;]*Ledger", "the lay does not follow OnlineLay's word"))
                return false;
            // three lines: a placed land is laid through the engine's
            // prepare, a lifted one is removed through the engine, and a
            // forgotten one goes back through the engine's own install.
            if (!Wired(lay, @"_homesteadLaying\.Enqueue\(\s*PrepareHomestead\(\s*\w+\.Record!?\s*\)\s*\)", "a content is not laid through the engine's prepare"))
                return false;
            // Removal is matched on the land's Id, not its Record, because a land being taken away
            // may have no record left to hand on.
            if (!Wired(lay, @"_homesteadLaying\.Enqueue\(\s*PrepareHomesteadRemoval\(\s*\w+\.Id\s*\)\s*\)", "a homestead taken away is not taken away through the engine"))
                return false;
            // The optional '!' takes the Record with or without a null-forgiving mark, so either
            // spelling passes.
            if (!Wired(lay, @"HomesteadWorks\.Install\(\s*_world\.Generator\s*,\s*\[\s*\w+\.Record!?\s*\]", "a forgotten content does not go back to the ledger's land"))
                return false;
            if (!Wired(game, @"BuildingDesign\.ResolveAsset\(\s*\w+\s*\)\??\.Name\s*\?\?\s*\w+", "the online host does not name a piece as the single-player host does"))
                return false;
            if (!Wired(game, @"\bToldRecord\(\s*\w+\s*,\s*\w+\s*\)", "the intro does not lay the content told"))
                return false;
            if (!Wired(ask, @"Kind\s*=\s*HsAskKind\.Arrange\b", "the edit does not ask the server to arrange the land"))
                return false;
            if (!Wired(ask, @"Packed\s*=\s*packed\b", "the arrangement is not sent as a packed plan"))
                return false;
            // The 'Seq != 0' guard is part of the pin, so an unsequenced word (Seq 0) cannot be
            // taken as the answer to an arrangement while no ask is outstanding.
            if (!Wired(heard, @"word\.Seq\s*!=\s*0\s*&&\s*word\.Seq\s*==\s*_onlineArrangeSeq", "the word on the arrangement does not reach the edit"))
                return false;
            // the ORDER in the feed: a check of the call alone reads green on
            // a feed that files the contents before its ledger has put the
            // homestead in the keeper.
            if (!Ordered(feed, "FeedInto(", "FeedContentsInto(",
                    "the contents are filed before the ledger has put the homestead in the keeper"))
                return false;
            if (!Wired(open, @"ContentIs\(\s*record\.Id\s*,\s*record\.Revision\s*\)", "the online edit does not wait for the content of the revision the ledger says"))
                return false;
            // The '.*' gaps only hold Ask, Answer and Settled to this order on one line of the
            // method, so splitting the initializer over several lines makes this check fail.
            if (!Wired(edits, @"Ask\s*=.*Answer\s*=.*Settled\s*=",
                    "the online edit's session does not ask, hear the answer and hold at BUILDING..."))
                return false;
            if (!Wired(edits, @"Placeable\s*=\s*piece\s*=>\s*assetOf\(piece\)\s+is\s+not\s+null",
                    "the online shelf is not the game's furnishings alone (HR39)"))
                return false;
            string openEdit = ContentMethod(edit,
                @"private void OpenHomesteadEdit\(string id\)");
            // The refusal must tell the player and return inside one brace block, so a Told that
            // falls through into the edit does not pass.
            if (!Wired(openEdit, @"if \(Online[^)]*\)\s*\{\s*Told\(LandDeeds\.NotOpenOnline\);\s*return;\s*\}",
                    "the edit is not refused while the online land office is shut"))
                return false;
            // the edit is not opened online on a land whose content is not told yet
            if (!Wired(openEdit,
                    @"Online && OnlineEditNotReady\(record\) is \{ \} \w+\)\s*\{\s*Told\(\w+\);\s*return;\s*\}",
                    "the online edit is opened on a land that is not told yet"))
                return false;
            // Only the online branch of the ternary is pinned; the single-player session it falls
            // back to is checked separately below.
            if (!Wired(openEdit, @"Online \? OnlineEditSession\(id\) :", "the online edit is not made over the server's session"))
                return false;
            // the screen's own calls: DONE asks when the session can, an
            // answered word settles as the office's would, a held frame says
            // SETTLING, and DONE asks before it settles by itself
            return Pins(screen,
                (@"if (_edit!.Ask is { } ask)", "DONE does not ask when the session can"),
                (@"edit.Answer?.Invoke() is { } answer", "the screen does not hear the server's word"),
                (@"AfterArrange(answer);", "the server's word is not settled as an office's"),
                (@"""SETTLING"" + new string('.'", "the screen does not say SETTLING...")) &&
                Ordered(screen, @"if (_edit!.Ask is { } ask)", "AfterArrange(_edit.Arrange(_baseRevision, _work));",
                    "DONE settles here before it asks");
        });
        // A HOOK WITH A BODY IS A METHOD, ONE WITHOUT IS NOTHING (review
        // wire #2): a partial method that a package has written is compiled
        // into the assembly and is found by reflection; one without a body
        // is not.
        fails += Check("A HOOK WITH A BODY IS A METHOD, ONE WITHOUT IS NOTHING (the seam the server's " +
            "door asks what is built by, review wire #2): a partial method that a package has " +
            "written is in the assembly and is found by its name; the server's door derives from " +
            "the same fact which kinds of piece have a placement rule - so it opens for a kind the " +
            "day its package lands, with no line to delete", () =>
            typeof(Game).GetMethod("OpenClaim",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic) is not null ||
            Say("    Game.OpenClaim, a partial method with a body, is not found by reflection"));
        // THE TWO SESSIONS STAY APART (HR36, review wire #7): the single-player
        // session never asks, and the online one never settles a plan itself.
        // The pin fails closed: an empty match is a fail, never a silent pass.
        fails += Check("THE ONLINE EDIT'S SESSION IS NOT THE SINGLE-PLAYER ONE (HR36): the " +
            "Ask and Answer exist on the session, the single-player session never has them " +
            "(its DONE settles at once), and the office's door is called only from the " +
            "single-player path - nothing in the online session settles a plan itself", () =>
        {
            // Both sessions are cut from raw source, so text in comments inside them counts toward
            // the Contains tests below.
            string game = ContentCode(["Core", "GameOnlineHomesteads.cs"]);
            // The closing match on eight spaces and '};' ties this cut to the file's indentation;
            // the lazy '.*?' stops at the first such line, so it is the first EditSession
            // initializer in the file.
            string single = System.Text.RegularExpressions.Regex.Match(
                ContentCode(["Core", "GameHomesteads.Edit.cs"]),
                @"new EditSession\s*\{.*?\n        \};",
                System.Text.RegularExpressions.RegexOptions.Singleline).Value;
            // The cut ends at the first line holding only a four-space-indented '}', which is the
            // method's own closing brace at the file's layout.
            string online = System.Text.RegularExpressions.Regex.Match(game,
                @"private EditSession OnlineEditSession\(string id\).*?\n    }\n",
                System.Text.RegularExpressions.RegexOptions.Singleline).Value;
            // '&&' binds tighter than '||', so Say runs only when some condition fails. An empty
            // cut fails either Length test, so a missing match cannot pass by containing nothing.
            return single.Length > 0 &&
                !single.Contains("Ask =", StringComparison.Ordinal) &&
                !single.Contains("Answer =", StringComparison.Ordinal) &&
                single.Contains("Arrange = (revision, plan) => ArrangeNow(id, revision, plan)",
                    StringComparison.Ordinal) &&
                online.Length > 0 &&
                !online.Contains("ArrangeNow(", StringComparison.Ordinal) &&
                !online.Contains("HomesteadOffice.Arrange(", StringComparison.Ordinal) ||
                Say($"    single player's session has {single.Length} chars, the online one {online.Length}");
        });
        // This is the number of failed checks in the section, and the caller adds it to its own
        // total.
        return fails;
    }
}
