using System.Text;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

public static partial class HomesteadOffice
{
    /// <summary>What is still owed, and where it is collected.</summary>
    public static string OwedLine(Goods owed) =>
        $"YOU ARE OWED {Paid.Words(owed)} - COLLECT THE REST AT A MAYOR OR YOUR PROPERTY DESK";

    /// <summary>
    /// Pays what the land owes its owner into the bag - deeds, stone and pieces - as far as the
    /// bag takes them; the rest stays owed and is said.
    /// </summary>
    public static (Paid, string) Collect(IHomesteadHost host)
    {
        var owed = host.Owed.Copy();
        if (owed.IsEmpty) return (Paid.Nothing, "NOTHING IS OWED YOU");
        int deeds = Math.Max(0, owed.Deeds), stone = Math.Max(0, owed.Stone);
        var assets = owed.Assets.ToList();
        var left = new HomesteadOwed();
        var paid = HandBack(host, left, deeds, stone, assets);
        if (!host.SetOwed(left)) return (Paid.Nothing, NotFiledWords);
        string line = paid.Bag.IsNone ? "YOUR BAG IS FULL - MAKE ROOM AND COLLECT AGAIN"
            : $"HERE IS WHAT YOU WERE OWED: {Paid.Words(paid.Bag)}";
        if (!paid.Owed.IsNone) line += " - " + OwedLine(paid.Owed);
        return (paid, line);
    }

    /// <summary>Puts the bag's stone by in the land's purse, where walls are paid from first.
    /// Says how much went and the line.</summary>
    public static (int, string) PutStoneBy(IHomesteadHost host)
    {
        int stone = host.Player.MaterialCount(ForgeMaterial.Stone);
        if (stone <= 0) return (0, "YOU HAVE NO STONE TO PUT BY");
        var owed = host.Owed.Copy();
        owed.Stone += stone;
        if (!host.Player.TrySpendMaterial(ForgeMaterial.Stone, stone)) return (0, "YOU HAVE NO STONE TO PUT BY");
        if (!host.SetOwed(owed))
        {
            host.Player.GiveMaterial(ForgeMaterial.Stone, stone);
            return (0, NotFiledWords);
        }
        return (stone, $"{stone} STONE IS PUT BY - {owed.Stone} STONE WAITS FOR YOUR WALLS");
    }

    /// <summary>Names the land: capitals, digits, spaces and a little punctuation, cut to the
    /// longest a name may be.</summary>
    public static Outcome Rename(IHomesteadHost host, string id, string name)
    {
        if (Mine(host, id, out var record) is { } notMine) return new Outcome(false, notMine, null, null);
        var kept = new StringBuilder();
        foreach (char c in (name ?? "").ToUpperInvariant())
        {
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '\'' or '-' or '.' or '&') kept.Append(c);
            else if (char.IsWhiteSpace(c) && kept.Length > 0 && kept[^1] != ' ') kept.Append(' ');
        }
        string clean = kept.ToString().Trim();
        if (clean.Length > HomesteadRecord.MaxName) clean = clean[..HomesteadRecord.MaxName].TrimEnd();
        if (clean.Length == 0) return new Outcome(false, "THE LAND NEEDS A NAME", null, null);
        if (clean == record.Name) return new Outcome(true, NothingChangedWords, record, null);
        var next = record.Copy();
        next.Name = clean;
        next.Revision = record.Revision + 1;
        if (!host.Keeper.WouldKeep(next) || !host.Keeper.Upsert(next)) return new Outcome(false, NotFiledWords, null, null);
        return new Outcome(true, $"YOUR LAND IS NAMED {clean}", host.Keeper.Get(id) ?? next, null);
    }

    /// <summary>
    /// Gives the whole land up: the record goes, and what stood on it - every piece and the
    /// stone of its walls - comes back to the bag, or waits in the purse. The deeds spent on it
    /// are gone with the land.
    /// </summary>
    public static Outcome Relinquish(IHomesteadHost host, string id)
    {
        if (host.Player.FightHolds || host.Facts.ScriptedFight) return new Outcome(false, FightWords, null, null);
        if (Mine(host, id, out var record) is { } notMine) return new Outcome(false, notMine, null, null);
        var bill = BillFor(host, record.Plan, new HomesteadPlan());
        var chests = ChestsOf(record.Plan).ToList();
        if (!host.Keeper.Remove(id)) return new Outcome(false, NotFiledWords, null, null);
        var owed = host.Owed.Copy();
        var back = HandBack(host, owed, 0, bill.StoneBack, bill.Giving.SelectMany(g => Enumerable.Repeat(g.Asset, g.Count)).ToList());
        host.SetOwed(owed);
        if (chests.Count > 0) host.ChestsLifted(chests);
        string line = $"{record.Name} IS GIVEN UP";
        if (!back.Owed.IsNone) line += " - " + OwedLine(back.Owed);
        return new Outcome(true, line, null, back);
    }

    /// <summary>
    /// Gives one added square back. The first square, where the desk stands, is the land itself;
    /// a square with anything standing on it, or one whose going would cut the land in two, stays.
    /// </summary>
    public static Outcome GiveUpSquare(IHomesteadHost host, string id, Lattice square)
    {
        if (host.Player.FightHolds || host.Facts.ScriptedFight) return new Outcome(false, FightWords, null, null);
        if (Mine(host, id, out var record) is { } notMine) return new Outcome(false, notMine, null, null);
        if (!record.Squares.Contains(square)) return new Outcome(false, "THAT SQUARE IS NOT PART OF THIS LAND", null, null);
        var rules = host.Rules;
        int span = rules.Span;
        var rect = record.SquareRect(square, span);
        if (rect.Contains(record.FounderX + record.Desk.X, record.FounderZ + record.Desk.Z) || record.Squares.Count <= 1)
            return new Outcome(false, "THE PROPERTY DESK STANDS ON THAT SQUARE - GIVE UP THE WHOLE LAND INSTEAD", null, null);
        var plan = record.Plan;
        bool occupied = plan.Buildings.Any(b => rect.Contains(record.FounderX + b.X, record.FounderZ + b.Z))
            || plan.Props.Any(p => rect.Contains(record.FounderX + p.X, record.FounderZ + p.Z))
            || record.Station is { } station && rect.Contains(record.FounderX + station.X, record.FounderZ + station.Z)
            || !RunSet.Union([RunSet.FromRuns(plan.Walls, record.FounderX, record.FounderZ),
                    RunSet.FromRuns(plan.Roads, record.FounderX, record.FounderZ),
                    RunSet.FromRuns(plan.Plots, record.FounderX, record.FounderZ),
                    RunSet.FromRuns(plan.TreeClear, record.FounderX, record.FounderZ)]).ClippedTo(rect).IsEmpty;
        if (occupied) return new Outcome(false, "TAKE WHAT STANDS ON THAT SQUARE AWAY FIRST", null, null);
        var rest = record.Squares.Where(s => s != square).ToList();
        if (!SquareGeometry.Connected(rest)) return new Outcome(false, "GIVING THAT SQUARE UP WOULD CUT YOUR LAND IN TWO", null, null);

        var next = record.Copy();
        next.Squares = rest;
        next.Revision = record.Revision + 1;
        if (!host.Keeper.WouldKeep(next) || !host.Keeper.Upsert(next)) return new Outcome(false, NotFiledWords, null, null);
        return new Outcome(true, "THE SQUARE IS GIVEN BACK", host.Keeper.Get(id) ?? next, null);
    }
}
