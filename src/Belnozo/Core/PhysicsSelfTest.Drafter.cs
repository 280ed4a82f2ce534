using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>The drafter asks about drafting and about plans, with his land unset or
    /// open, and never about FORGE TRAINING or GEAR TRAINING. With land not sold he asks
    /// nothing and only the exit is drawn. The smiths ask neither line, and their lines
    /// do not change when land is not sold.</summary>
    private static bool CheckTheDrafterServesTheOrders()
    {
        var shipped = Belnozo.Items.NpcTypeDatabase.Shipped();
        var drafter = shipped.First(t => t.Id == "drafter");
        var orders = new[] { "INQUIRE ABOUT DRAFTING", "INQUIRE ABOUT PLANS" };

        // Both counters hold the same 5,000; only the first flag differs, so any change in lines
        // comes from land being sold or not.
        var closed = new DialogueScreen.LandCounter(false, 5_000, false, false);
        var open = new DialogueScreen.LandCounter(true, 5_000, false, false);

        // Ring 1 and the last ring bound the range, so a ring-dependent line shows up at either
        // end.
        foreach (int ring in new[] { 1, WorldRings.Count })
        {
            foreach (DialogueScreen.LandCounter? whoseLand in
                new DialogueScreen.LandCounter?[] { null, open })
            {
                // With whoseLand null, LandOf is left at its default, which must behave like open
                // land.
                var talk = new Talk(ui!, drafter, ring, 0);
                if (whoseLand is { } given)
                    talk.Box.LandOf = _ => given;

                var asks = Asks(talk);
                if (!asks.SequenceEqual(orders))
                    return Fail($"    the drafter in ring {ring} ({(whoseLand == null ? "land unset" : "land open")}) asks [{string.Join(", ", asks)}]");

                // A live line has a choice behind it and is not faded; being listed alone is not
                // enough.
                foreach (string line in orders)
                    if (talk.Row(line) is not ({ Chosen: not null, Faded: false }, _))
                        return Fail($"    '{line}' is not a live line");

                if (talk.Row("INQUIRE ABOUT FORGE TRAINING") is not null
                    || talk.Row("INQUIRE ABOUT GEAR TRAINING") is not null)
                    return Fail("    the drafter is still asked about FORGE or GEAR training");
            }

            // With land not sold, the drafter asks nothing and only the exit is drawn.
            var shutBank = new Talk(ui!, drafter, ring, 5_000) { Box = { LandOf = _ => closed } };
            // The drafting lines must also refuse a press, and the exit must be the one row drawn.
            if (Asks(shutBank).Count != 0
                || shutBank.Press(orders[0]) || shutBank.Press(orders[1])
                || shutBank.Box.DrawnForChecks.Count != 1
                || shutBank.Box.DrawnForChecks[0].Item1.Label != "SAY NOTHING AND WALK AWAY")
            {
                return Fail($"    the drafter in ring {ring} still asks while land is not sold: " +
                    $"[{string.Join(", ", shutBank.Box.DrawnForChecks.Select(d => d.Item1.Label))}]");
            }

            foreach (string role in new[] { "blacksmith", "armorer", "carpenter", "engineer" })
            {
                var smith = shipped.First(t => t.Id == role);
                var seen = Asks(new Talk(ui!, smith, ring, 0));

                // With land not sold the smith's lines carry on unchanged, and neither
                // shows the drafter's lines.
                var shut = new Talk(ui!, smith, ring, 0) { Box = { LandOf = _ => closed } };
                // An empty list would make the unchanged check pass trivially, so each smith must
                // ask something.
                if (seen.Count == 0 || !seen.SequenceEqual(Asks(shut))
                    || seen.Any(q => q == "INQUIRE ABOUT DRAFTING" || q == "INQUIRE ABOUT PLANS"))
                    return Fail($"    a {role} in ring {ring} asks [{string.Join(", ", seen)}] and, with land not sold, [{string.Join(", ", Asks(shut))}]");
            }
        }

        return true;
    }

    /// <summary>Talking to a drafter: a purse a coin short sees the Drafting lesson in
    /// red and cannot buy it, a full purse buys it and opens the drafting table, the
    /// lesson then reads KNOWN, the DRAFTING row greys out and the PLANS row stays
    /// open.</summary>
    private static bool CheckTheDrafterWhoDraws()
    {
        var drafter = Belnozo.Items.NpcTypeDatabase.Shipped().First(t => t.Id == "drafter");
        var learn = Belnozo.Items.Trainings.Find("learn_draft");

        // One coin under the price, so the lesson must be refused and the purse left at
        // learn.Price - 1, with the reply naming the shortfall as 1.
        var short1 = new Talk(ui!, drafter, 1, learn.Price - 1);
        short1.Frame();
        if (!short1.Press("INQUIRE ABOUT DRAFTING"))
            return Fail("    the drafter could not be asked about drafting");
        if (!Reply(short1).Contains("DRAW A BUILDING", StringComparison.Ordinal)
            || Reply(short1).Contains("FORGE", StringComparison.Ordinal))
            return Fail($"    he introduces drafting as '{Reply(short1)}'");
        // The tag is checked as text, so the lesson price must format as "2,500"; a short purse
        // must see it in the danger colour.
        if (PriceTag(short1, "LEARN TO DRAFT") is not ("2,500", var spell1) || spell1 != Widgets.DangerText)
            return Fail($"    a purse a coin short sees the lesson at {PriceTag(short1, "LEARN TO DRAFT")}");
        if (!short1.Press("LEARN TO DRAFT") || short1.Player.KnowsTraining(learn.Id)
            || short1.Player.Coins != learn.Price - 1 || !Reply(short1).Contains("1 SHORT", StringComparison.Ordinal))
            return Fail($"    2,499 coin bought the lesson, or was taken for it: '{Reply(short1)}'");

        // Thirty coins over the price, so a correct sale leaves exactly 30 and any double charge
        // or missed charge shows in the count.
        var talk = new Talk(ui!, drafter, 1, learn.Price + 30);
        talk.Frame();
        if (!talk.Press("INQUIRE ABOUT DRAFTING"))
            return Fail("    the drafter could not be asked about drafting with a full purse");
        if (PriceTag(talk, "LEARN TO DRAFT") is not ("2,500", var spell2) || spell2 != Widgets.GoodText)
            return Fail($"    a full purse sees the lesson at {PriceTag(talk, "LEARN TO DRAFT")}");

        // The table must start shut, or the later open check would prove nothing about the lesson
        // itself.
        if (Belnozo.Items.Trainings.BenchOpen(Belnozo.Items.BenchKind.Drafting, talk.Player))
            return Fail("    the drafting table was open before the lesson");
        if (!talk.Press("LEARN TO DRAFT") || !talk.Player.KnowsTraining(learn.Id)
            || talk.Player.Coins != 30 || Reply(talk) != "THERE. NOW YOU KNOW HOW TO DRAFT.")
            return Fail($"    2,500 coin did not buy the lesson ({talk.Player.Coins} left): '{Reply(talk)}'");
        if (!Belnozo.Items.Trainings.BenchOpen(Belnozo.Items.BenchKind.Drafting, talk.Player))
            return Fail("    the drafting table stayed shut after the lesson");
        // Once known, the row shows KNOWN with no choice behind it, and a second press must
        // neither succeed nor take coin.
        if (talk.Row("LEARN TO DRAFT") is not ({ Price: "KNOWN", Chosen: null }, _)
            || talk.Press("LEARN TO DRAFT") || talk.Player.Coins != 30)
            return Fail("    the lesson is not a KNOWN line that takes no second press");
        // The DRAFTING row is read from the top-level list, so the test has to leave the lesson
        // list first.
        if (!talk.Press("BACK"))
            return Fail("    BACK did not go back");
        // Learning the only drafting lesson greys out the inquiry with its reason, but PLANS below
        // must stay live.
        if (talk.Row("INQUIRE ABOUT DRAFTING") is not ({ Faded: true, Chosen: null, Reason: "NOTHING LEFT TO TEACH YOU" }, _)
            || talk.Press("INQUIRE ABOUT DRAFTING"))
            return Fail("    with the lesson learned, the DRAFTING row is not a greyed NOTHING LEFT TO TEACH YOU");
        if (talk.Row("INQUIRE ABOUT PLANS") is not ({ Faded: false, Chosen: not null }, _))
            return Fail("    learning to draft shut the PLANS row");

        return true;
    }

    /// <summary>Draws a frame and lists the INQUIRE ABOUT lines the person offers, in the order drawn.</summary>
    private static List<string> Asks(Talk talk)
    {
        talk.Frame();
        return talk.Box.DrawnForChecks.Select(d => d.Choice.Label)
            .Where(l => l.StartsWith("INQUIRE ABOUT ", StringComparison.Ordinal)).ToList();
    }

    /// <summary>What the person last said back.</summary>
    private static string Reply(Talk talk) => talk.Box.AnswerForChecks;

    /// <summary>The price drawn beside a line and its colour, or null when the line is not drawn.</summary>
    private static (string Price, Vector4 Colour)? PriceTag(Talk talk, string label) =>
        talk.Row(label) is ({ } choice, _) ? (choice.Price, choice.PriceColour) : null;
}
