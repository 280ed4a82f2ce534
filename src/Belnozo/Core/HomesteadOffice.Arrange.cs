using System.Text;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

public static partial class HomesteadOffice
{
    /// <summary>What an arrangement came to: the record filed, whether it changed the land, the
    /// bill it settled, where what came back went, and the piece the land refused.</summary>
    public sealed record ArrangeResult(bool Ok, string Line, HomesteadRecord? Record, bool Changed,
        ArrangeBill? Bill, Paid? Back, PlacementFailure? Failure)
    {
        public static ArrangeResult Refused(string line, PlacementFailure? failure = null, ArrangeBill? bill = null) =>
            new(false, line, null, false, bill, null, failure);
    }

    /// <summary>
    /// The bill of a plan against the record it would replace: the pieces it takes from the bag
    /// and gives back, and the stone its walls cost or give back at the book's rate - paid from the
    /// purse put by first, then the bag. Worked out from the record every time, never taken from a
    /// screen.
    /// </summary>
    public sealed class ArrangeBill
    {
        public int PiecesUsed { get; init; }
        public int PiecesBack { get; init; }
        public long WallCellsBefore { get; init; }
        public long WallCellsAfter { get; init; }
        public int StoneToPay { get; init; }
        public int StoneBack { get; init; }
        /// <summary>The stone to hand: the bag and what is put by.</summary>
        public int StoneHeld { get; init; }
        /// <summary>What the player is short of, in words; null when the bill can be paid.</summary>
        public string? Short { get; init; }

        public bool Affordable => Short is null;

        public bool IsFree => PiecesUsed == 0 && StoneToPay == 0;

        // Each asset's pieces taken from the bag, and given back.
        internal IReadOnlyList<(string Asset, int Count)> Using { get; init; } = [];
        internal IReadOnlyList<(string Asset, int Count)> Giving { get; init; } = [];
    }

    /// <summary>The stone of a bill beside what is to hand.</summary>
    public static string StoneLine(int held, int toPay) => toPay > held
        ? $"YOU HAVE {held} STONE (BAG + PUT BY) - THIS NEEDS {toPay}"
        : $"THE WALLS TAKE {toPay} OF YOUR {held} STONE - WHAT IS PUT BY GOES FIRST";

    public static ArrangeBill BillFor(IHomesteadHost host, HomesteadPlan saved, HomesteadPlan work)
    {
        var rules = host.Rules;
        var before = PieceCounts(saved);
        var after = PieceCounts(work);
        var using_ = new List<(string, int)>();
        var giving = new List<(string, int)>();
        string? shortWords = null;
        foreach (var (asset, count) in after)
        {
            int more = count - before.GetValueOrDefault(asset);
            if (more <= 0) continue;
            using_.Add((asset, more));
            int have = AssetsInBag(host.Player, asset);
            if (have < more && shortWords is null) shortWords = $"YOU HAVE {have} OF ASSET {asset} - THIS NEEDS {more}";
        }
        foreach (var (asset, count) in before)
        {
            int fewer = count - after.GetValueOrDefault(asset);
            if (fewer > 0) giving.Add((asset, fewer));
        }

        long cellsBefore = WallCells(saved), cellsAfter = WallCells(work);
        double rate = rules.WallStonePerCell;
        // Up for what is paid and down for what comes back, so no draw-and-lift loop mints stone.
        int toPay = cellsAfter > cellsBefore ? (int)Math.Min(int.MaxValue, Math.Ceiling((cellsAfter - cellsBefore) * rate - 1e-9)) : 0;
        int back = cellsBefore > cellsAfter ? (int)Math.Min(int.MaxValue, Math.Floor((cellsBefore - cellsAfter) * rate + 1e-9)) : 0;
        int held = (int)Math.Min(int.MaxValue, (long)Math.Max(0, host.Owed.Stone) + host.Player.MaterialCount(ForgeMaterial.Stone));
        if (shortWords is null && toPay > held) shortWords = StoneLine(held, toPay);

        return new ArrangeBill
        {
            PiecesUsed = using_.Sum(u => u.Item2),
            PiecesBack = giving.Sum(g => g.Item2),
            WallCellsBefore = cellsBefore,
            WallCellsAfter = cellsAfter,
            StoneToPay = toPay,
            StoneBack = back,
            StoneHeld = held,
            Short = shortWords,
            Using = using_,
            Giving = giving,
        };
    }

    // Every wall cell a plan stands, standing or set aside, each counted once.
    private static long WallCells(HomesteadPlan plan) =>
        RunSet.Union([RunSet.FromRuns(plan.Walls ?? [], 0, 0), RunSet.FromRuns(plan.SuspendedWalls ?? [], 0, 0)]).Cells;

    /// <summary>
    /// Files a new plan for the land, all or nothing: the gates, the revision the plan was made
    /// against, the land's own word on every piece, and then the bill - worked out here from the
    /// record, never taken from the caller. What the plan takes leaves the bag (stone from the purse
    /// put by first); what it gives back goes to the bag, and what will not fit waits in the purse.
    /// </summary>
    public static ArrangeResult Arrange(IHomesteadHost host, string id, int baseRevision, HomesteadPlan plan, PlacementExtras? extras = null)
    {
        var rules = host.Rules;
        if (host.Facts.ScriptedFight || host.Facts.FightHolds || host.Player.FightHolds)
            return ArrangeResult.Refused(FightWords, null, null);
        if (Mine(host, id, out var record) is { } notMine)
            return ArrangeResult.Refused(notMine, null, null);
        if (!(extras?.DeskChecked ?? false) && !AtOwnDesk(record, host.Feet, host.ReachSlack))
            return ArrangeResult.Refused(NotAtDeskWords, null, null);
        if (baseRevision != record.Revision)
            return ArrangeResult.Refused(StaleWords, null, null);

        var work = Tidy(plan);
        var next = record.Copy();
        next.Plan = work;
        // More houses than the book lets a land hold is refused whole, before any piece is judged.
        if ((work.Buildings?.Count ?? 0) > rules.MaxBuildings)
            return ArrangeResult.Refused(FullWords, null, null);
        // So is more runs of any one kind, or more gates, than the book lets a land hold.
        if (work.Roads.Count > rules.MaxRuns || work.Plots.Count > rules.MaxRuns || work.Walls.Count > rules.MaxRuns
            || work.TreeClear.Count > rules.MaxRuns || work.SuspendedWalls.Count > rules.MaxRuns
            || work.WallGates.Count > rules.MaxWallGates)
            return ArrangeResult.Refused(FullWords, null, null);
        // The land's word comes first: a plan left as it was is still refused where the land has
        // since changed under it (a road drawn through a piece).
        var context = PlacementFor(host, record, extras);
        if (HomesteadPlacement.Validate(context, work) is { } failure)
            return ArrangeResult.Refused(failure.Words, failure, null);
        if (next.SameAs(record))
            return new ArrangeResult(true, NothingChangedWords, record, false, BillFor(host, record.Plan, work), Paid.Nothing, null);

        var bill = BillFor(host, record.Plan, work);
        if (bill.Short is { } shortWords)
            return ArrangeResult.Refused(shortWords, null, bill);

        next.Revision = record.Revision + 1;
        if (Encoding.UTF8.GetByteCount(next.ToJson()) > rules.MaxRecordBytes)
            return ArrangeResult.Refused(FullWords, null, bill);
        if (!host.Keeper.WouldKeep(next))
            return ArrangeResult.Refused(NotFiledWords, null, bill);

        var lifted = ChestsOf(record.Plan).Except(ChestsOf(work)).ToList();
        GiveChests(host, work);
        if (!host.Keeper.Upsert(next))
            return ArrangeResult.Refused(NotFiledWords, null, bill);

        // Paid: the stone from the purse first and then the bag, and each piece from the bag.
        var owed = host.Owed.Copy();
        int fromPurse = Math.Min(Math.Max(0, owed.Stone), bill.StoneToPay);
        owed.Stone -= fromPurse;
        host.Player.TrySpendMaterial(ForgeMaterial.Stone, bill.StoneToPay - fromPurse);
        foreach (var (asset, count) in bill.Using) TakeAssets(host.Player, asset, count);

        // Given back: the bag first, the purse for what will not fit.
        var back = HandBack(host, owed, 0, bill.StoneBack, bill.Giving.SelectMany(g => Enumerable.Repeat(g.Asset, g.Count)).ToList());
        host.SetOwed(owed);
        if (lifted.Count > 0) host.ChestsLifted(lifted);

        var filed = host.Keeper.Get(id) ?? next;
        return new ArrangeResult(true, SettledLine(bill, back), filed, true, bill, back, null);
    }

    /// <summary>
    /// Moves the balloon station to a new spot on the land, judged against the plan in hand (the
    /// record's, with none): the gates and the revision as for an arrangement, then the station's
    /// own rules. The same spot again changes nothing.
    /// </summary>
    public static Outcome MoveStation(IHomesteadHost host, string id, int baseRevision, BalloonStation now,
        HomesteadPlan? work = null, PlacementExtras? extras = null)
    {
        if (host.Facts.ScriptedFight || host.Facts.FightHolds || host.Player.FightHolds)
            return new Outcome(false, FightWords, null, null);
        if (Mine(host, id, out var record) is { } notMine)
            return new Outcome(false, notMine, null, null);
        if (!(extras?.DeskChecked ?? false) && !AtOwnDesk(record, host.Feet, host.ReachSlack))
            return new Outcome(false, NotAtDeskWords, null, null);
        if (baseRevision != record.Revision)
            return new Outcome(false, StaleWords, null, null);
        if (record.Station is not { } standing)
            return new Outcome(false, "NO BALLOONIST WORKS THIS LAND - HIRE ONE AT THE PROPERTY DESK", null, null);

        var spot = new BalloonStation { X = now.X, Z = now.Z, Rotation = now.Rotation & 3 };
        if (spot.X == standing.X && spot.Z == standing.Z && spot.Rotation == standing.Rotation)
            return new Outcome(true, NothingChangedWords, record, null);

        var plan = work ?? record.Plan;
        var index = HomesteadPlacement.IndexOf(PlacementFor(host, record, extras), plan);
        if (HomesteadPlacement.CheckStation(index, plan, spot.X, spot.Z) is { } why)
            return new Outcome(false, why, null, null);

        var next = record.Copy();
        next.Station = spot;
        next.Revision = record.Revision + 1;
        if (!host.Keeper.WouldKeep(next) || !host.Keeper.Upsert(next))
            return new Outcome(false, NotFiledWords, null, null);
        return new Outcome(true, "THE BALLOON STATION IS MOVED", host.Keeper.Get(id) ?? next, null);
    }

    // The plan as filed: no null lists, and every turn a quarter in 0..3.
    private static HomesteadPlan Tidy(HomesteadPlan plan)
    {
        var work = (plan ?? new HomesteadPlan()).Copy();
        foreach (var building in work.Buildings) building.Rotation = (byte)(building.Rotation & 3);
        foreach (var prop in work.Props) prop.Rotation = (byte)(prop.Rotation & 3);
        return work;
    }

    private static IEnumerable<string> ChestsOf(HomesteadPlan plan) =>
        (plan.Props ?? []).Where(p => p.ChestId is { Length: > 0 }).Select(p => p.ChestId!);

    // A storage chest set down with no chest behind it is given one from the host's store.
    private static void GiveChests(IHomesteadHost host, HomesteadPlan plan)
    {
        if (host.Chests is not { } store) return;
        foreach (var prop in plan.Props)
            if (prop.ChestId is null && StorageRules.IsStorageChest(prop.Asset)) prop.ChestId = store.Create().Id;
    }

    // Takes so many of one asset's pieces out of the bag.
    private static void TakeAssets(Player player, string asset, int count)
    {
        foreach (var item in player.Inventory.Items.Where(i => IsAsset(i, asset)).ToList())
        {
            if (count <= 0) break;
            count -= player.Inventory.TakeFrom(item, count);
        }
    }

    /// <summary>
    /// Hands goods to the player: into the bag as far as it takes them, and what will not fit is
    /// added to the purse <paramref name="owed"/> - nothing is dropped on the ground.
    /// </summary>
    private static Paid HandBack(IHomesteadHost host, HomesteadOwed owed, int deeds, int stone, IReadOnlyList<string> assets)
    {
        var player = host.Player;
        int deedsKept = 0, stoneKept = 0;
        var assetsKept = new List<string>();
        var assetsOwed = new List<string>();

        for (int i = 0; i < deeds; i++)
        {
            var deed = LandDeeds.Mint();
            deed.Count = 1;
            if (player.Inventory.TryAdd(deed)) deedsKept++;
        }
        owed.Deeds += deeds - deedsKept;

        int left = stone;
        while (left > 0)
        {
            var stack = ItemDefinition.NewMaterial(ForgeMaterial.Stone);
            int size = Math.Min(left, Math.Max(1, stack.MaxStack));
            stack.Count = size;
            player.Inventory.TryAdd(stack);
            int kept = size - Math.Max(0, stack.Count);
            stoneKept += kept;
            left -= size;
            if (kept < size) { owed.Stone += left + size - kept; left = 0; }
        }

        foreach (var asset in assets)
        {
            var piece = ItemDefinition.NewAsset(asset, host.AssetName(asset));
            piece.Count = 1;
            if (player.Inventory.TryAdd(piece)) assetsKept.Add(asset);
            else { owed.Assets.Add(asset); assetsOwed.Add(asset); }
        }

        return new Paid(new Goods(deedsKept, stoneKept, assetsKept),
            new Goods(deeds - deedsKept, stone - stoneKept, assetsOwed));
    }

    private static string SettledLine(ArrangeBill bill, Paid back)
    {
        var parts = new List<string> { "YOUR LAND IS SETTLED" };
        if (bill.PiecesUsed > 0) parts.Add(bill.PiecesUsed == 1 ? "1 PIECE USED" : $"{bill.PiecesUsed} PIECES USED");
        if (bill.PiecesBack > 0) parts.Add(bill.PiecesBack == 1 ? "1 PIECE BACK" : $"{bill.PiecesBack} PIECES BACK");
        if (bill.StoneToPay > 0) parts.Add($"{bill.StoneToPay} STONE PAID");
        if (bill.StoneBack > 0) parts.Add($"{bill.StoneBack} STONE BACK");
        if (!back.Owed.IsNone) parts.Add($"{Paid.Words(back.Owed)} WAIT IN YOUR PURSE AT A MAYOR OR YOUR PROPERTY DESK");
        return string.Join(" - ", parts);
    }
}
