/*
 * Checks five item and trade messages by round-tripping each one: Reread writes a message with its
 * Write method and reads it back with its Read method. Every mismatch is added to a list instead
 * of returning at the first one. All of them are printed together at the end, and the check passes
 * only if the list is empty.
 */
using System.Collections.Generic;
using Belnozo.Online;

namespace Belnozo.Core;

public static partial class OnlineItemsSelfTest
{
    /// <summary>
    /// Each of the server's answers is written and read back through its own reader, and every
    /// field must come back as it went: a result with its words, a settled, a counter asked for and
    /// shown, a basket and the basket's result.
    /// </summary>
    private static bool AnswersCrossTheWire()
    {
        // Collects every field that came back different, so one run reports all the broken
        // messages and not just the first.
        var bad = new List<string>();
        // A refused result carries both an outcome and a line of words, so the enum and the string
        // are both tested.
        var result = new ItemResult { Seq = 41, Outcome = ItemOutcome.Refused, Line = "Your bag is full." };
        var resultBack = Reread<ItemResult>(result.Write, ItemResult.Read);
        if (resultBack.Seq != result.Seq || resultBack.Outcome != result.Outcome || resultBack.Line != result.Line)
            bad.Add("a result came back different");

        var settled = new ItemSettled { Seq = 42 };
        if (Reread<ItemSettled>(settled.Write, ItemSettled.Read).Seq != settled.Seq)
            bad.Add("a settled came back different");

        // A negative X tests that signed coordinates keep their sign on the wire. Is compares the
        // merchant read back with this one.
        var who = new MerchantRef { X = -310, Z = 77, Type = "smith", Name = "Orla" };
        var ask = new CounterAsk { Who = who };
        if (!Reread<CounterAsk>(ask.Write, CounterAsk.Read).Who.Is(who))
            bad.Add("a counter asked for named another merchant");

        // Left includes -1, so negative counts must survive. RotatesIn is compared exactly; 312.5
        // is exactly representable as a float, so a correct round trip gives equality.
        var shown = new CounterIs
        {
            Who = who, Outcome = CounterOutcome.Shown,
            Goods = ["stone_shortsword", "bread"], Left = [3, -1], RotatesIn = 312.5f, Explain = "Fresh today."
        };
        var shownBack = Reread<CounterIs>(shown.Write, CounterIs.Read);
        if (!shownBack.Who.Is(who) || shownBack.Outcome != shown.Outcome || shownBack.RotatesIn != shown.RotatesIn
            || shownBack.Explain != shown.Explain || shownBack.Goods.Length != 2 || shownBack.Goods[0] != "stone_shortsword"
            || shownBack.Goods[1] != "bread" || shownBack.Left[0] != 3 || shownBack.Left[1] != -1)
            bad.Add("a counter shown came back different");

        var basket = new TradeRequest
        {
            Seq = 43, Who = who,
            Sells = [new TradeSell { Square = 12, Id = "wolf_pelt", Count = 4, Amount = 20 }],
            Buys = [new TradeBuy { Index = 1, Id = "bread", Lots = 2 }]
        };
        var basketBack = Reread<TradeRequest>(basket.Write, TradeRequest.Read);
        if (basketBack.Seq != basket.Seq || !basketBack.Who.Is(who) || basketBack.Sells.Count != 1 || basketBack.Buys.Count != 1
            || basketBack.Sells[0].Square != 12 || basketBack.Sells[0].Id != "wolf_pelt" || basketBack.Sells[0].Count != 4
            || basketBack.Sells[0].Amount != 20 || basketBack.Buys[0].Index != 1 || basketBack.Buys[0].Id != "bread"
            || basketBack.Buys[0].Lots != 2)
            bad.Add("a basket came back different");

        // The result reuses the basket's Seq of 43, so the pair matches as a request and its
        // answer would.
        var paid = new TradeResult { Seq = 43, Outcome = TradeOutcome.Done, Bought = 2, Sold = 4, Line = "Thank you kindly." };
        var paidBack = Reread<TradeResult>(paid.Write, TradeResult.Read);
        if (paidBack.Seq != paid.Seq || paidBack.Outcome != paid.Outcome || paidBack.Bought != paid.Bought
            || paidBack.Sold != paid.Sold || paidBack.Line != paid.Line)
            bad.Add("a basket's result came back different");

        // Indented by four spaces, the same as the reasons the other checks print.
        foreach (var line in bad) System.Console.WriteLine("    " + line);
        return bad.Count == 0;
    }
}
