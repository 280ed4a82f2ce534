/*
 * Self-tests for the homestead bench wiring and for the drafter. The first group reads source
 * files as plain text and uses Pins, Between and Ordered to check that certain lines exist and
 * appear in a set order. The drafter groups instead run live game code: the shipped person list,
 * the training catalogue, player purses and the online teaching requests. Every group returns the
 * sum of its Check calls. RunDrafter adds those sums together. The private helpers build players
 * holding an exact coin count and order-free fingerprints of blueprints and outfit pieces, so two
 * designs can be compared as strings.
 */
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Each Check result is added to the leading 0. This group has one check, and its lambda
    /// inspects source text instead of driving the bench.
    /// </summary>
    private static int DialsWiring() =>
        0
        + Check(
            "THE GAME HANDS THE BENCH THE BOOK IT PUT IN FORCE: in the land screen's init, "
                + "after the Gamemaker's book is adopted and so after the bench was built; the "
                + "bench saves through the book, puts it in force and ensures the deed, in that "
                + "order, and its SAVE, REVERT, tab-bar questions and strip all know the page",
            () =>
            {
                // The pins below match exact substrings of these files, so any change to a pinned
                // line, even in spacing, fails the check.
                string game = Read("Core", "Game.cs");
                string himself = Read("Core", "GameHomesteads.cs");
                string bench = Read("Core", "QuestForgeScreen.cs");
                string page = Read("Core", "QuestForgeScreen.Homestead.cs");
                if (
                    !Pins(
                        himself,
                        ("_questForge.HomesteadBook = _homesteadBook;", "the bench is not handed the homestead book")
                    )
                    || !Ordered(
                        himself,
                        "HomesteadBook.Adopt(_homesteadBook.Rules);",
                        "_questForge.HomesteadBook = _homesteadBook;",
                        "the bench is handed the book before it is put in force"
                    )
                    || !Ordered(
                        game,
                        "_questForge = new QuestForgeScreen(",
                        "InitHomesteads();",
                        "the land screen's init (which hands the bench its book) runs before the bench is built"
                    )
                )
                    return false;
                // Between cuts the text from SaveHomestead's signature up to PressDial. A pinned
                // line that moves into some other method therefore stops counting.
                string save = Between(page, "private void SaveHomestead()", "private void PressDial(");
                // The save steps must run Set, then Save, then Adopt, then EnsureLandDeeds. Each
                // Ordered call checks one neighbouring pair, and the three pairs together fix the
                // whole chain. In the pinned line, the null-conditional call skips the deed step
                // when items is null.
                if (
                    !Pins(
                        save,
                        ("land.Set(draft);", "SAVE does not give the book the draft"),
                        ("land.Save();", "SAVE does not write the book"),
                        ("HomesteadBook.Adopt(land.Rules);", "SAVE does not put the book in force"),
                        (
                            "items?.EnsureLandDeeds();",
                            "SAVE does not ensure the deed again (the D package's follow-up)"
                        )
                    )
                    || !Ordered(
                        save,
                        "land.Set(draft);",
                        "land.Save();",
                        "the book is written before it is given the draft"
                    )
                    || !Ordered(
                        save,
                        "land.Save();",
                        "HomesteadBook.Adopt(land.Rules);",
                        "the book is put in force before it is written"
                    )
                    || !Ordered(
                        save,
                        "HomesteadBook.Adopt(land.Rules);",
                        "items?.EnsureLandDeeds();",
                        "the deed is ensured before the book is in force"
                    )
                )
                    return false;
                // SaveAll is bounded by OnScroll, and homestead saving must come before the
                // board's _boardTouched branch.
                string saveAll = Between(bench, "private void SaveAll()", "public void OnScroll(");
                // DiscardWork is bounded by Changed, and the revert pin requires the draft to be
                // rebuilt as a copy of the original only when an original exists.
                string revert = Between(bench, "public void DiscardWork()", "private bool Changed()");
                // The whole-bench pins cover four things: the tab bar's unsaved-change test,
                // picking the book on open only while no draft exists, adding the HOMESTEAD tab
                // only when a book is set, and keeping the homestead page out of scrolling. The
                // last pin requires the settable nullable property that the game assigns.
                return Pins(saveAll, ("SaveHomestead();", "SAVE does not save the homestead dials"))
                    && Ordered(
                        saveAll,
                        "SaveHomestead();",
                        "if (_boardTouched)",
                        "the homestead dials are saved after the board's"
                    )
                    && Pins(revert, ("if (_homeOriginal is { } land) _homeDraft = land.Copy();", "REVERT does not put the homestead dials back"))
                    && Pins(
                        bench,
                        ("|| XpChanged() || HomesteadChanged();", "the tab bar is not told of unsaved homestead dials"),
                        (
                            "if (_homeDraft is null && HomesteadBook is { } land) PickHomestead(land);",
                            "the bench does not pick the book on open"
                        ),
                        (
                            "if (HomesteadBook is not null) pages = [.. pages, (BenchPage.Homestead, \"HOMESTEAD\", Icon.Deed)];",
                            "the HOMESTEAD switch is not there only with the book"
                        ),
                        (
                            "if (_page is BenchPage.Clearing or BenchPage.PlayXp or BenchPage.Homestead) return;",
                            "the page scrolls"
                        ),
                        ("public sealed partial class QuestForgeScreen(", "the bench is not split into the page's own file")
                    )
                    && Pins(
                        page,
                        ("public HomesteadBook? HomesteadBook { get; set; }", "the bench has no door for the book")
                    );
            }
        );
    /// <summary>
    /// Runs all eight drafter groups and adds their results into one int.
    /// </summary>
    internal static int RunDrafter() =>
        0 + DrafterPerson() + DrafterLesson() + DrafterTable() + DrafterMayor() + DrafterOutfit()
        + DrafterPlans() + DrafterHomes() + DrafterContent();
    /// <summary>A purse at exactly <paramref name="coins"/>.</summary>
    private static Player DrafterPurse(int coins)
    {
        // A fresh player's starting balance is moved to the target by topping up or spending the
        // difference. For example, a player starting at 100 coins with a target of 2,499 is given
        // 2,399, while a target of 0 spends all 100.
        Player player = new();
        if (player.Coins < coins)
            player.GiveCoins(coins - player.Coins);
        else if (player.Coins > coins)
            player.TrySpend(player.Coins - coins);
        return player;
    }

    /// <summary>A print's cells in a fixed order - two prints compare equal iff they hold the same cells.</summary>
    private static string DrafterCells(AssetBlueprint print) =>
        string.Join(
            ";",
            print
                .Cells.Select(c => $"{c.X},{c.Y},{c.Z},{(int)c.Block}")
                .Order(System.StringComparer.Ordinal)
        );

    /// <summary>The same for an outfit piece: every filled cell and its material.</summary>
    private static string DrafterPiece(ArmourForgeDesign design) =>
        string.Join(
            ";",
            design.FilledCells()
                .Select(c => $"{c.Item1},{c.Item2},{c.Item3},{(int)c.Item4}")
                .Order(System.StringComparer.Ordinal)
        );

    /// <summary>The drafter is a real shipped person, but with no counter, no job and a greeting of his own. (HR43)</summary>
    private static int DrafterPerson() =>
        0
        + Check(
            "the drafter is a shipped person in his own office (HR43): a type with no counter, "
                + "no jobs and three upper-case lines, taught by Teacher.Drafter and never a craftsman "
                + "who hires (H3.6) - and the teachers everybody else was are unchanged",
            () =>
            {
                // The shipped list is read once. The office-sharing count and the teacher scan
                // then look at the same set of types.
                List<NpcTypeBlueprint> people = NpcTypeDatabase.Shipped();
                NpcTypeBlueprint drafter = people.FirstOrDefault(t => t.Id == "drafter");
                if (drafter is null)
                    return Say("    the world does not ship a drafter");
                if (drafter.Name != "Drafter" || drafter.Display != "Drafter")
                    return Say($"    he is called '{drafter.Name}'");
                if (drafter.Building != "drafters_office")
                    return Say($"    he lives in '{drafter.Building}', not the drafters_office");
                // The count includes the drafter himself, so a result of exactly 1 means no other
                // type lives in drafters_office.
                if (people.Count(t => t.Building == drafter.Building) != 1)
                    return Say("    another type lives in the drafter's office");
                if (drafter.Jobs.Count != 0)
                    return Say($"    the drafter offers {drafter.Jobs.Count} job(s)");
                // A counter is judged by the merchant block: trading must be off and the kind must
                // remain Supplier.
                if (drafter.Merchant.Trades || drafter.Merchant.Kind != MerchantKind.Supplier)
                    return Say("    the drafter keeps a counter");
                // Each line must be non-empty and equal to its own invariant upper-case form.
                // "HELLO" passes; "Hello" fails.
                if (drafter.Dialogue.Count != 3 || drafter.Dialogue.Any(l => l.Length == 0 || l != l.ToUpperInvariant()))
                    return Say("    the drafter's greeting is not three upper-case lines");
                // The padded, mixed-case id requires TeacherOf to trim the id and ignore case, not
                // just match it exactly.
                if (Trainings.TeacherOf("drafter") != Teacher.Drafter || Trainings.TeacherOf("  Drafter ") != Teacher.Drafter)
                    return Say("    TeacherOf does not name him a drafter");
                // This is the reverse direction: no other shipped id may map to Teacher.Drafter.
                if (people.Any(t => t.Id != "drafter" && Trainings.TeacherOf(t.Id) == Teacher.Drafter))
                    return Say("    somebody else teaches as a drafter");
                // A fixed table of other ids and the teacher each must still map to, including the
                // empty id mapping to Nobody.
                foreach ((string id, Teacher teacher) in new[]
                {
                    ("blacksmith", Teacher.Blacksmith), ("armorer", Teacher.Armorer),
                    ("carpenter", Teacher.Carpenter), ("engineer", Teacher.Engineer),
                    ("mayor", Teacher.Nobody), ("mayor_assistant", Teacher.Nobody),
                    ("merchant", Teacher.Nobody), ("", Teacher.Nobody),
                })
                {
                    if (Trainings.TeacherOf(id) != teacher)
                        return Say($"    '{id}' teaches as {Trainings.TeacherOf(id)}, not {teacher}");
                }
                // Being a teacher must not also make him a hiring craftsman. Hires must be false
                // and TradeOf must be null.
                if (TradeJobs.Hires("drafter") || TradeJobs.TradeOf("drafter") is not null)
                    return Say("    the drafter is listed as a craftsman who hires");
                // The property pattern passes only for a non-null badge of Teacher kind with the
                // Piece mark. The message calls For again just to print what was actually found.
                if (NpcBadges.For(drafter, "drafter", landOpen: true) is not { Kind: BadgeKind.Teacher, Mark: Icon.Piece })
                    return Say($"    the drafter wears {NpcBadges.For(drafter, "drafter", landOpen: true)?.Mark.ToString() ?? "nothing"} and not the teacher's PIECE mark");
                return true;
            }
        );

    /// <summary>"Learn to Draft": 2,500 coin, a forge-kind lesson from the drafter at the drafting table. (HR47)</summary>
    private static int DrafterLesson() =>
        0
        + Check(
            "learn to draft (HR47): 2,500 coin, taught by the drafter in every ring and by nobody "
                + "else, a FORGE-kind lesson on the drafting table - and the only lesson that opens "
                + "that table",
            () =>
            {
                // Ring state is static, so it is reset here. This keeps an earlier check's ring
                // count or biome lookup from affecting the loop below.
                WorldRings.Reset();
                WorldRings.BiomeAt = null;
                const string id = "learn_draft";
                const int price = 2500;
                if (id != "learn_draft" || price != 2500)
                    return Say("    the lesson's id or price constant moved");
                // Find looks the lesson up by id, and a null result means the catalogue lacks it.
                TrainingOffer offer = Trainings.Find(id);
                if (offer is null)
                    return Say("    there is no learn_draft in the catalogue");
                if (
                    offer.Display != "Learn to Draft"
                    || offer.Price != 2500
                    || offer.Teacher != Teacher.Drafter
                    || offer.Bench != BenchKind.Drafting
                )
                    return Say($"    the lesson is '{offer.Display}' at {offer.Price} from {offer.Teacher} on the {offer.Bench} bench");
                if (offer.Kind != TrainingKind.Forge)
                    return Say($"    the lesson is {offer.Kind} training");
                if (!Trainings.TaughtBy("drafter").Contains(offer))
                    return Say("    the drafter does not teach it");
                // Rings are numbered from 1 up to and including Count. Each ring must both allow
                // the lesson and list it among the drafter's offers there.
                for (int ring = 1; ring <= WorldRings.Count; ring++)
                    if (
                        !Trainings.TaughtIn(offer, ring)
                        || !Trainings.OfferedBy("drafter", ring).Contains(offer)
                    )
                        return Say($"    ring {ring} does not offer it (it is taught everywhere)");
                // The other known teachers are checked by id, so a second source of the lesson
                // under a different offer object is still caught.
                foreach (string person in new[]
                {
                    "blacksmith", "armorer", "carpenter", "engineer", "mayor", "mayor_assistant", "merchant",
                })
                    if (Trainings.TaughtBy(person).Any(o => o.Id == offer.Id))
                        return Say($"    '{person}' teaches it too");
                // Every catalogue entry on the Drafting bench is collected. Because && binds
                // tighter than ||, the return is true only when exactly one id is collected and
                // that id is learn_draft. Otherwise the Say result is returned, carrying the list.
                List<string> opens = Trainings
                    .All.Where(o => o.Bench == BenchKind.Drafting)
                    .Select(o => o.Id)
                    .ToList();
                return opens.Count == 1 && opens[0] == id || Say($"    the drafting table opens for: {string.Join(", ", opens)}");
            }
        )
        + Check(
            "paying for the lesson (HR47): 2,499 buys nothing and takes nothing; 2,500 takes "
                + "2,500 and teaches it and opens the table; asking again charges nothing; the "
                + "online lesson door (BenchRequests.Teach) runs the same rule and only for the drafter",
            () =>
            {
                // Make sure no bench session is left open from an earlier check.
                BenchSession.Close();
                TrainingOffer lesson = Trainings.Find("learn_draft");
                // A purse of 2,499 is one coin short. Teach must return ShortOfCoin and leave both
                // the coins and the player's knowledge untouched.
                Player poor = DrafterPurse(2499);
                if (Trainings.Teach(poor, lesson, 1) != Lesson.ShortOfCoin || poor.Coins != 2499 || poor.KnowsTraining("learn_draft"))
                    return Say("    2,499 coin bought it, or was taken for it");
                Player rich = DrafterPurse(2500);
                // The table must start shut, so that opening it is tied to learning the lesson.
                if (Trainings.BenchOpen(BenchKind.Drafting, rich))
                    return Say("    the table opened before the lesson");
                // With exactly 2,500 coins, the price takes everything: 2,500 − 2,500 = 0 left.
                if (Trainings.Teach(rich, lesson, 1) != Lesson.Taught || rich.Coins != 0 || !rich.KnowsTraining("learn_draft"))
                    return Say($"    2,500 coin did not buy it ({rich.Coins} left)");
                if (!Trainings.BenchOpen(BenchKind.Drafting, rich))
                    return Say("    the table stayed shut after the lesson");
                // The purse is refilled to 2,500 so that a second charge would show up as a drop.
                // Teach must answer AlreadyKnown and the coins must stay at 2,500.
                rich.GiveCoins(2500);
                if (Trainings.Teach(rich, lesson, 1) != Lesson.AlreadyKnown || rich.Coins != 2500)
                    return Say("    a second lesson was charged for, or taught");
                // UNLOCK ALL must open the table through the bench check alone, without recording
                // the lesson as learned.
                Player patron = new();
                patron.ToggleUnlockAll();
                if (!Trainings.BenchOpen(BenchKind.Drafting, patron) || patron.KnowsTraining("learn_draft"))
                    return Say("    UNLOCK ALL does not open the table, or taught the lesson");
                Player online = DrafterPurse(2500);
                // The online path takes the lesson id and the teacher id as strings. It must reach
                // the same result as the direct path: the outcome is Done, the purse falls to 0
                // and the lesson is known.
                Made made = BenchRequests.Teach(online, "learn_draft", "drafter", 1);
                if (made.Outcome != Belnozo.Online.ItemOutcome.Done || online.Coins != 0 || !online.KnowsTraining("learn_draft"))
                    return Say($"    the online door did not teach it ({made.Outcome}, {made.Line})");
                // Each refuser starts with enough coin, so any refusal can come only from the
                // teacher id. The outcome must not be Done, and the coins and knowledge must stay
                // unchanged.
                foreach (string refuser in new[] { "mayor", "mayor_assistant", "blacksmith" })
                {
                    Player turned = DrafterPurse(2500);
                    if (BenchRequests.Teach(turned, "learn_draft", refuser, 1).Outcome == Belnozo.Online.ItemOutcome.Done
                        || turned.Coins != 2500 || turned.KnowsTraining("learn_draft"))
                        return Say($"    a '{refuser}' taught the drafting lesson");
                }
                return true;
            }
        );

}
