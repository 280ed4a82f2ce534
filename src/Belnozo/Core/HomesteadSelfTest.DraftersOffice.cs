using System;
using System.Linq;
using Belnozo;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    internal static bool TheDraftersOffice()
    {
        // THE DEFINITION. The id the library has, the kind it is read by and
        // the label the desk shows it under.
        if (!VillageCatalogue.SpecialNames.Contains(SpecialOffice, StringComparer.Ordinal))
            return Say($"    VillageCatalogue.SpecialNames does not name '{SpecialOffice}' ({string.Join(", ", VillageCatalogue.SpecialNames)}) - a mayor can never buy, take down, count or be paid for it");
        if (VillageCatalogue.SpecialNames.Distinct(StringComparer.Ordinal).Count() != VillageCatalogue.SpecialNames.Count)
            return Say("    a name is listed twice in the special buildings");
        if (!VillageCatalogue.SpecialNames.Contains("engineers_garage", StringComparer.Ordinal))
            return Say("    FLOOR: the engineer's garage (the model of this chain) is not a special building");

        var office = StructureLibrary.Find(SpecialOffice);
        if (office == null) return Say($"    FLOOR: the structure library has no '{SpecialOffice}'");
        if (VillageCatalogue.Classify(office) != VillageClass.Special)
            return Say($"    the office is {VillageCatalogue.Classify(office)} by its definition, not Special");
        if (VillageCatalogue.Classify(SpecialOffice) != VillageClass.Special)
            return Say($"    the office is {VillageCatalogue.Classify(SpecialOffice)} by its name, not Special");
        if (!VillageCatalogue.IsForSale(VillageClass.Special) || !VillageCatalogue.IsBuilding(VillageClass.Special) || !VillageBuildings.Counts(SpecialOffice))
            return Say("    the office is not for sale, not a building or not counted by the tax");
        if (VillageCatalogue.LabelOf(SpecialOffice) != "DRAFTERS OFFICE")
            return Say($"    the desk labels the office '{VillageCatalogue.LabelOf(SpecialOffice)}', not DRAFTERS OFFICE");
        // The garage must need a wright; the office must not.
        if (VillageCatalogue.NeedsAWright(SpecialOffice))
            return Say("    the office needs a wright: only the garage and the wright's stall do");
        var withAWorkshop = VillageCatalogue.SpecialNames.Where(VillageCatalogue.NeedsAWright).ToList();
        if (withAWorkshop.Count != 1 || withAWorkshop[0] != "engineers_garage")
            return Say($"    the special buildings that need a wright are [{string.Join(", ", withAWorkshop)}], not the garage alone");

        // THE PRICE. Whatever the mayor's book charges for a special building is
        // what the office costs - never refunded.
        MayorBook.Reset();
        // The finally puts the default book back even when a check returns early. Without it,
        // later checks would run under a 777 or 1 price.
        try
        {
            // Three books are tried so the office's price and reward must follow whatever book is
            // adopted. The 777/9 and 1/0 books rule out a price or reward that is fixed in code,
            // and the zero reward also tests that nothing is paid when the book says nothing.
            foreach (var book in new[] { MayorBook.Default, MayorBook.Default with { SpecialPrice = 777, RepSpecial = 9 }, MayorBook.Default with { SpecialPrice = 1, RepSpecial = 0 } })
            {
                MayorBook.Adopt(book);
                // Comparing with the church ties the office to the shared special price rather
                // than to a price of its own.
                if (VillageCatalogue.Price(SpecialOffice) != book.SpecialPrice
                    || VillageCatalogue.Price(SpecialOffice) != VillageCatalogue.Price("church"))
                    return Say($"    the office costs {VillageCatalogue.Price(SpecialOffice)} with the special price at {book.SpecialPrice} (the church costs {VillageCatalogue.Price("church")})");

                var without = SpecialVillage(false);
                var with = SpecialVillage(true);
                // WHAT IS ASKED. Putting it up costs the book's special price on
                // top of what is there.
                if (VillageCatalogue.Cost(without, with) != book.SpecialPrice)
                    return Say($"    putting the office up costs {VillageCatalogue.Cost(without, with)}, not the special price {book.SpecialPrice}");
                // Taking it down is free: no coin either way, no refund.
                if (VillageCatalogue.Cost(with, without) != 0) return Say("    taking the office down costs coin or refunds some (removal is free, no refund)");
                // WHAT IS PAID. One reward for 'a special building': the book's
                // placement credit, the same as for any other special building.
                var reward = MayorRewards.For(book, without, with, null);
                var repAtOne = reward.Points;
                // The armorer goes into a copy, so the village without an office stays unchanged
                // for the next comparison. The armorer's reward is the yardstick for "any other
                // special building".
                var armorer = without.Copy(); armorer.Buildings.Add(SpecialB("armorer", -100, 100, 0));
                // The office must pay exactly the book's special reward, and the same as the
                // armorer. With the 777/9 book, that means 9 points from both.
                if (repAtOne != book.RepSpecial || repAtOne != MayorRewards.For(book, without, armorer, null).Points)
                    return Say($"    the office pays {repAtOne} reputation, the book's special reward is {book.RepSpecial} (an armorer pays {MayorRewards.For(book, without, armorer, null).Points})");
            }
        }
        finally { MayorBook.Reset(); }

        // THE CATALOGUE. Offered to every village at every tier, as a building
        // on its own shelf (after the homes, before the stalls), at the book's
        // special price - and greyed where the village already has one.
        var withoutOffice = SpecialVillage(false);
        var withOffice = SpecialVillage(true);
        foreach (var tier in VillageTiers.Ladder)
        {
            var rows = VillageCatalogue.Offered(default, tier, withoutOffice);
            var row = rows.FirstOrDefault(r => r.Structure == SpecialOffice);
            if (row == null) return Say($"    tier {tier}: the desk's list has no row for the office");
            if (row.Class != VillageClass.Special || row.Price != VillageCatalogue.Price(VillageClass.Special)
                || !row.Buyable || row.Label != "DRAFTERS OFFICE")
                return Say($"    tier {tier}: the row is {row.Class} at {row.Price}, {(row.Buyable ? "live" : "greyed: " + row.Reason)}, labelled '{row.Label}'");
            // Rows are indexed in the desk's order. No stall may come before the office's
            // position, and no home after it.
            var at = rows.ToList().IndexOf(row);
            if (rows.Take(at).Any(r => r.Class == VillageClass.Stall) || rows.Skip(at + 1).Any(r => r.Class == VillageClass.Home))
                return Say($"    tier {tier}: the office is not on the special shelf (after the homes, before the stalls)");
            // A null reason means nothing blocks the office at this tier.
            var why = VillageCatalogue.WhyNot(SpecialOffice, tier, withoutOffice.Buildings.Select(b => b.Structure));
            if (why != null) return Say($"    tier {tier}: a village without an office is told '{why}'");
            // A village that already has one cannot have another.
            var again = VillageCatalogue.Offered(default, tier, withOffice).First(r => r.Structure == SpecialOffice);
            // A second office must be greyed with exactly this reason text, because the desk shows
            // it word for word.
            if (again.Buyable || again.Reason != "THE VILLAGE HAS ONE ALREADY")
                return Say($"    tier {tier}: a village that has one is offered another ({again.Reason ?? "live"})");
        }
        // THE TAX. Every building a village has counts toward the next rung, the
        // office included.
        foreach (var tier in VillageTiers.Ladder)
            if (VillageBuildings.Count(withOffice, tier) != VillageBuildings.Count(withoutOffice, tier) + 1)
                return Say($"    tier {tier}: the tax counts {VillageBuildings.Count(withOffice, tier)} buildings in a village with the office and {VillageBuildings.Count(withoutOffice, tier)} without");

        // THE HIGH-WATER MARK. The office counts as a special building.
        if (MayorRewards.CountsOf(withOffice).Specials != MayorRewards.CountsOf(withoutOffice).Specials + 1)
            return Say("    the high-water mark does not count the office as a special building");

        // The last building of the village with the office is taken to be the office. A null
        // answer means removal is allowed.
        var sold = VillagePlacement.CanRemove(default, withOffice, withOffice.Buildings.Last(), null, true);
        if (sold != null) return Say($"    the office cannot be taken down: '{sold}'");

        return true;
    }

    internal static bool TheDraftersOfficeOnTheDeskAndInAPlan()
    {
        // The rings, tiers and book are global. They are reset so the bench starts from the
        // default book whatever ran before.
        Belnozo.World.WorldRings.Reset();
        VillageTiers.Clear();
        MayorBook.Reset();
        var host = FakeMayorHost.Of(SpecialVillage(false), purse: 20000);
        using var b = new DeskBench(host);
        b.Frame();

        // Rows are located by their drawn position. A smaller Y is higher on the desk.
        float RowY(string type) => b.Where("row_" + type).Y;

        // THE DESK. The row is on the shelf the host built, live, at the
        // book's price.
        var office = b.State.View.Offered.FirstOrDefault(o => o.Structure == SpecialOffice);
        if (office == null || office.Class != VillageClass.Special || !office.Buyable || office.Price != MayorBook.Current.SpecialPrice)
            return Say($"    the host's catalogue has no live special row for the office ({office?.Class} {office?.Price} {office?.Reason})");
        if (!b.Desk.SeenForChecks.ContainsKey("row_" + SpecialOffice)) return Say("    the desk draws no row for the office");
        // SPECIAL BUILDINGS is its own shelf, after the homes and before the
        // stalls.
        var homeBottom = b.State.View.Offered.Where(o => o.Class == VillageClass.Home).Select(o => o.Structure).ToList();
        var stallTop = b.State.View.Offered.Where(o => o.Class == VillageClass.Stall).Select(o => o.Structure).ToList();
        // Every home row must sit above the office and every stall row below it. The Max and Min
        // calls need at least one home and one stall row to be offered.
        if (!(homeBottom.Max(RowY) < RowY(SpecialOffice) && RowY(SpecialOffice) < stallTop.Min(RowY)))
            return Say("    the office is not drawn on the SPECIAL BUILDINGS shelf (after every home, before every stall)");
        if (!SpecialWritten(b).Any(w => w.Text == "DRAFTERS OFFICE")) return Say("    the row is not labelled DRAFTERS OFFICE");
        if (!SpecialText(b).Contains("SPECIAL BUILDINGS", StringComparison.Ordinal)) return Say("    the shelf is never headed SPECIAL BUILDINGS");

        // PICKING IT UP. Onto a free spot, so the plan carries the name the
        // library has.
        var spot = b.FreeSpot(SpecialOffice);
        b.PickRow(SpecialOffice);
        if (b.State.Held?.Item1 != SpecialOffice) return Say("    a live row does not pick the office up");
        // The office must be set down at a spot the bench reports as free, so placement does not
        // fail and the plan keeps the library's name.
        b.ClickPlane(spot.Item1, spot.Item2);
        if (!b.State.Plan.Buildings.Any(s => s.Structure == SpecialOffice)) return Say("    the office is not in the plan where it was set down");
        if (b.State.Held != null) return Say("    the office is still on the cursor");
        // The line the committee reads names the price it was priced at, the
        // book's.
        var price = MayorBook.Current.SpecialPrice;
        var repHere = MayorBook.Current.RepSpecial;
        // The summary is checked against the current book, formatted the way the taxes format
        // money.
        if (SpecialRowValue(b, "COST OF CHANGES") != MayorTaxes.Money(price)
            || SpecialRowValue(b, "REPUTATION EARNED") != $"+{repHere}")
            return Say($"    the buy column says COST OF CHANGES '{SpecialRowValue(b, "COST OF CHANGES")}' and REPUTATION EARNED '{SpecialRowValue(b, "REPUTATION EARNED")}', not {MayorTaxes.Money(price)} and +{repHere}");

        // CONFIRM sends the same plan of the same village to the same host.
        b.Press("confirm");
        // Exactly one commit must arrive, adding the office alone and removing nothing. Any other
        // shape falls through to the report at the end.
        if (host.Commits == 1 && host.LastCommitted is { Added: { Count: 1 }, Removed: { Count: 0 } } v0 && v0.Added[0].Structure == SpecialOffice)
        {
            // The purse must drop by the special price and nothing else. With a 777 price, 20000
            // becomes 19223.
            if (host.View.Purse != 20000 - price) return Say($"    the purse is {host.View.Purse} after the office, not {20000 - price}");
            var cornerY = b.Where("row_" + SpecialOffice).Y;
            if (!SpecialWritten(b).Any(w => w.Text == "THE VILLAGE HAS ONE ALREADY")) return Say("    the row does not say THE VILLAGE HAS ONE ALREADY once the office is bought");
            b.PickRow(SpecialOffice);
            // A greyed row must not pick up the building, even though the same call picked it up
            // while the row was live.
            if (b.State.Held != null) return Say("    a greyed row picked the office up again");

            // THE CARD AND THE POPUP. Selecting the building the village has
            // names it, says it is a special building, and offers removal - and
            // the remove is the village's own, which the book pays nothing for.
            var held = b.State.Plan;
            // The index is looked up in the plan held after the commit, because the click selects
            // by position.
            var at = MayorDeskFixture.IndexOfStructure(held, SpecialOffice);
            if (at < 0) return Say("    FLOOR: the village the host holds after the commit does not list the office");
            b.ClickBuilding(at);
            if (b.State.Selected != at) return Say($"    a click on the office selected {b.State.Selected}");
            if (!SpecialText(b).Contains("DRAFTERS OFFICE", StringComparison.Ordinal) || !SpecialText(b).Contains("SPECIAL BUILDING", StringComparison.Ordinal) || !b.Has("remove"))
                return Say("    the card does not name the office, its kind and offer REMOVE");
            var before = held.Buildings.Count;
            b.Press("remove");
            // REMOVE only opens the question. The plan must keep its count and stay clean until
            // the answer.
            if (b.State.Asking != MayorAsk.Remove || b.State.Dirty || b.State.Plan.Buildings.Count != before)
                return Say("    REMOVE did not ask, or changed the plan before the answer");
            var popup = SpecialText(b);
            if (!popup.Contains("REMOVE BUILDING?", StringComparison.Ordinal) || !popup.Contains("KEEP IT", StringComparison.Ordinal)
                || !popup.Contains("DRAFTERS OFFICE IS TAKEN DOWN", StringComparison.Ordinal))
                return Say("    the popup does not name what it asks");
            // KEEP IT must close the question with the office still in place and the plan still
            // clean.
            b.Press("ask_keep");
            if (b.State.Asking != MayorAsk.None || b.State.Dirty || !b.State.Plan.Buildings.Any(s => s.Structure == SpecialOffice))
                return Say("    KEEP IT did not keep the office");
            b.Press("remove");
            b.Press("ask_confirm");
            if (b.State.Plan.Buildings.Any(s => s.Structure == SpecialOffice) || !b.State.Dirty)
                return Say("    REMOVE BUILDING did not take the office out of the plan");
            // Taking the office down must be judged acceptable, at 0 coin and 0 reputation.
            if (b.State.Judged is not { Ok: true, Spent: 0, Reputation: 0 })
                return Say($"    taking the office down was judged {b.State.Judged?.Outcome} at {b.State.Judged?.Spent} coin and +{b.State.Judged?.Reputation} - it is free and earns nothing");

            // IT IS IN THE UNDO HISTORY.
            b.Key(Key.Z, true);
            // One Undo (Z with the modifier) must restore the office and leave the plan clean
            // again. Because && binds before ||, Say runs only when the undo fails.
            return b.State.Plan.Buildings.Any(s => s.Structure == SpecialOffice) && !b.State.Dirty || Say("    one Undo does not put the office back");
        }
        return Say($"    CONFIRM sent {host.Commits} plan(s); the building sent is {host.LastCommitted?.Added.FirstOrDefault()?.Structure ?? "none"}");
    }
}
