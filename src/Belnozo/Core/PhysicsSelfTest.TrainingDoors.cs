using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A proof of who asks what. For every type the floor sells in, each training
    /// kind is asked about in every ring, through the same talk the player's click
    /// opens, and each drawn lesson row is read back. The lesson must be the row's
    /// label, and the row must end in its answer: KNOWN, NOT HERE, FREE, or the
    /// price in the colour of whether it can be paid.
    ///
    /// A plans board is not one page. MORE PLANS turns it six lessons at a time,
    /// EARLIER PLANS turns it back, and BACK always ends the list. The greeting's
    /// speech says "FURTHER OUT" exactly when a lesson is taught in another ring.
    /// </summary>
    static bool ProveTrainingDoors(Belnozo.Rendering.UiRenderer ui)
    {
        // Counted across every type, kind and ring, and checked against the floor at the end, so a
        // run that silently skips most cases still fails.
        int lessonPages = 0, lessonRows = 0;
        var answers = new HashSet<string>();

        foreach (var type in Belnozo.Items.NpcTypeDatabase.Shipped())
        foreach (var kind in Enum.GetValues<TrainingKind>())
        {
            var taught = Belnozo.Items.Trainings.TaughtBy(type.Id).Where(o => o.Kind == kind).ToList();
            string teaching = DialogueScreen.AskLabel(type.Id, kind);

            for (int ring = 1; ring <= WorldRings.Count; ring++)
            {
                var talk = new Talk(ui, type, ring, 1000);
                if (taught.Count > 1)
                {
                    // With more than one lesson of a kind, one taught in this ring is learned
                    // first so that a KNOWN row is drawn beside rows that are still unknown.
                    var only = taught.FirstOrDefault(o => Belnozo.Items.Trainings.TaughtIn(o, ring));
                    if (only != null) talk.Player.Learn(only.Id);
                }
                // One frame has to be drawn before the greeting's rows can be read, because
                // DrawnForChecks only holds what the last frame laid out.
                talk.Frame();

                var asked = talk.Box.DrawnForChecks
                    .Select(p => p.Choice.Label)
                    .Where(l => l.EndsWith(" PLANS", StringComparison.Ordinal)
                             || l is "OTHER NEWS" or "MORE PLANS" or "EARLIER PLANS").ToList();
                // The greeting offers one PLANS topic for every kind, in enum order, whether or
                // not this type teaches that kind.
                var expected = Enum.GetValues<TrainingKind>().Select(k => k + " PLANS").ToList();
                if (!asked.SequenceEqual(expected))
                {
                    Console.WriteLine($"    a {type.Id}'s greeting in ring {ring} asks [{string.Join(", ", asked)}], not [{string.Join(", ", expected)}]");
                    return false;
                }

                if (taught.Count == 0)
                {
                    // A type that teaches nothing of this kind must not show its training row, and
                    // there is nothing further to check in this ring.
                    if (talk.Row(teaching) is not null)
                    {
                        Console.WriteLine($"    a {type.Id} can be asked about {kind} training, and teaches none");
                        return false;
                    }
                    continue;
                }
                if (!talk.Press(teaching))
                {
                    Console.WriteLine($"    a {type.Id} in ring {ring} could not be asked about {kind} training");
                    return false;
                }

                // Only plans are paged. Every other kind fits on one page, however many lessons it
                // has.
                int pages = kind == TrainingKind.Plan ? DialogueScreen.PlanPages(taught.Count) : 1;
                string speech = "";
                for (int page = 0; page < pages; page++)
                {
                    // Pages hold six lessons. For example, 14 plans make pages of 6, 6 and 2.
                    var shown = pages > 1 ? taught.Skip(page * 6).Take(6).ToList() : taught;
                    var paged = new List<string>();
                    if (page + 1 < pages) paged.Add("MORE PLANS");
                    if (page > 0) paged.Add("EARLIER PLANS");

                    lessonPages++;
                    var drawn = talk.Box.DrawnForChecks;
                    var written = ReadBack(ui);
                    // The speech is read from the first page only, because the FURTHER OUT check
                    // below covers the whole list.
                    if (page == 0) speech = SpeechOf(written, talk.Box.LaidOutForChecks);
                    // A page holds its lessons, then MORE PLANS if a later page exists, then
                    // EARLIER PLANS if an earlier page exists, and BACK as the last row.
                    if (drawn.Count != shown.Count + paged.Count + 1
                     || !drawn.Skip(shown.Count).Take(paged.Count).Select(p => p.Choice.Label).SequenceEqual(paged)
                     || drawn[^1].Choice.Label != "BACK")
                    {
                        Console.WriteLine($"    a {type.Id}'s {kind} page {page + 1} of {pages} in ring {ring} drew "
                            + $"[{string.Join(", ", drawn.Select(p => p.Choice.Label))}] for {shown.Count} lessons, the lines [{string.Join(", ", paged)}] and BACK");
                        return false;
                    }

                    for (int i = 0; i < shown.Count; i++)
                    {
                        var o = shown[i];
                        float y = drawn[i].Y;
                        bool known = talk.Player.KnowsTraining(o.Id);
                        bool here = Trainings.TaughtIn(o, ring);
                        // The talk was opened with 1000, so a lesson priced at exactly 1000 can
                        // still be paid for.
                        bool priced = 1000 >= o.Price;
                        // The checks run in this order: KNOWN beats NOT HERE, and NOT HERE beats
                        // any price. A price of zero reads FREE.
                        var mark = known ? ("KNOWN", Widgets.GoodText)
                            : !here ? ("NOT HERE", Widgets.DangerText)
                            : o.Price > 0 ? (o.Price.ToString("N0"), priced ? Widgets.GoodText : Widgets.DangerText)
                            : ("FREE", Widgets.GoodText);
                        string answer = known ? "known" : !here ? "not here" : o.Price > 0 ? (priced ? "priced" : "too dear") : "free";

                        // A row's text sits within the 32 units above the row's Y.
                        var row = written.Where(w => w.Y < y && w.Y >= y - 32).ToList();
                        // The label must start left of this edge. Plan rows get 72 more units,
                        // which leaves room for whatever is drawn before the label.
                        float labelEdge = 178f + (kind == TrainingKind.Plan ? 72f : 0f);
                        var lesson = row.FirstOrDefault(w => w.X < labelEdge);
                        var ending = row.OrderByDescending(w => w.Right).FirstOrDefault();
                        // The lesson is the label and the mark ends the row.
                        if (lesson.Text != o.Display.ToUpperInvariant())
                        {
                            Console.WriteLine($"    row {i} of a {type.Id}'s {kind} page in ring {ring} reads '{lesson.Text}', not '{o.Display.ToUpperInvariant()}'");
                            return false;
                        }
                        // The mark has to be right-aligned to 902 within half a unit, so a mark
                        // that merely appears somewhere in the row does not pass.
                        if (ending.Text != mark.Item1 || ending.Colour != mark.Item2 || MathF.Abs(ending.Right - 902f) > 0.5f)
                        {
                            Console.WriteLine($"    {o.Id} on a {type.Id}'s page in ring {ring} ends in '{ending.Text}' at {ending.Right} - wanted '{mark.Item1}' ending at {902f}, in {(mark.Item2 == Widgets.GoodText ? "GoodText" : "DangerText")}");
                            return false;
                        }

                        answers.Add(answer);
                        lessonRows++;
                    }

                    // Each page except the last must turn with MORE PLANS before the next page's
                    // rows are read.
                    if (page + 1 < pages && !talk.Press("MORE PLANS"))
                    {
                        Console.WriteLine($"    a {type.Id}'s plans page {page + 1} in ring {ring} could not be turned");
                        return false;
                    }
                }

                bool furtherOut = taught.Any(o => !Trainings.TaughtIn(o, ring));
                if (speech.Length == 0 || speech.Contains("FURTHER OUT", StringComparison.Ordinal) != furtherOut)
                {
                    Console.WriteLine($"    a {type.Id}'s {kind} page in ring {ring} says '{speech}' with lessons further out={furtherOut}");
                    return false;
                }
            }
        }

        string[] expectedAnswers = { "known", "not here", "free", "priced", "too dear" };
        // The floor requires at least two rings, six pages and thirty rows per ring, and every one
        // of the five answers seen at least once.
        if (WorldRings.Count < 2 || lessonPages < 6 * WorldRings.Count || lessonRows < 30 * WorldRings.Count
            || expectedAnswers.Any(a => !answers.Contains(a)))
        {
            Console.WriteLine($"    FLOOR: {lessonPages} pages and {lessonRows} lesson rows, answers seen [{string.Join(", ", answers)}]");
            return false;
        }
        Console.WriteLine($"    {lessonPages} lesson pages, {lessonRows} rows, every answer in its column");
        return true;
    }

    // What the talk's page is saying right now.
    static string SpeechNow(Belnozo.Rendering.UiRenderer ui, Talk talk)
        => SpeechOf(ReadBack(ui), talk.Box.LaidOutForChecks);
}
