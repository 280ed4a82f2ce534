using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

/// <summary>Trade jobs: a worker builds a craftsman's piece at his bench against the clock,
/// and the stockpile pays by how closely the built blocks match the piece's cells.</summary>
public static class TradeJobs {
    /// <summary>Blocks a worker is expected to set per second; with the trade's time this
    /// bounds how many cells an ordinary piece may have.</summary>
    public const float BlocksPerSecond = 0.75f;

    /// <summary>Time multiplier for a long piece (more cells than MaxCells), and the cell
    /// limit such a piece may reach (MaxCellsLong).</summary>
    public const float LongShift = 1.5f;

    /// <summary>A piece more blocks off than this is scrap.</summary>
    public const int ScrapAt = 3;

    /// <summary>Depth of a layered forge piece.</summary>
    public const int ForgeLayers = 3;

    /// <summary>How far from the bench the craftsman stands while the work is set down.</summary>
    public const float StandOffVoxels = 1.7f;

    /// <summary>The time allowed for an ordinary piece of this trade.</summary>
    public static float Seconds(JobTrade trade) => trade switch {
        JobTrade.Weaponsmith => 120f,
        JobTrade.Armorer => 300f,
        _ => 240f
    };
    /// <summary>
    /// Rounded trade time times BlocksPerSecond, never below 1: Weaponsmith 120 × 0.75 = 90,
    /// Armorer 300 × 0.75 = 225, Carpenter 240 × 0.75 = 180.
    /// </summary>
    public static int MaxCells(JobTrade trade) => System.Math.Max(1, (int)System.MathF.Round(Seconds(trade) * BlocksPerSecond));

    /// <summary>The longest piece a trade offers: LongShift times the time of an ordinary
    /// one, at BlocksPerSecond.</summary>
    public static int MaxCellsLong(JobTrade trade) => System.Math.Max(1, (int)System.MathF.Round(Seconds(trade) * LongShift * BlocksPerSecond));

    /// <summary>How long a piece takes: the trade's time for ordinary work, stretched by
    /// LongShift for pieces past MaxCells.</summary>
    public static float Seconds(JobTrade trade, int cells) {
        // The comparison is strict, so a piece of exactly MaxCells cells still gets the ordinary
        // time. A Weaponsmith piece of 91 cells gets 120 × 1.5 = 180 seconds.
        return cells > MaxCells(trade) ? Seconds(trade) * LongShift : Seconds(trade);
    }

    /// <summary>The trade an NPC type works at, or null if it offers no work.</summary>
    public static JobTrade? TradeOf(string npcTypeId) => npcTypeId.Trim().ToLowerInvariant() switch {
        "blacksmith" => JobTrade.Weaponsmith,
        "armorer" => JobTrade.Armorer,
        "carpenter" => JobTrade.Carpenter,
        _ => null
    };

    /// <summary>Whether an NPC type offers a day's work at a trade.</summary>
    public static bool Hires(string npcTypeId) => TradeOf(npcTypeId) != null;

    /// <summary>What a flawless day pays at the stockpile: a fixed amount of coins and notes
    /// per trade.</summary>
    public static (int Coins, int Notes) FullPay(JobTrade trade) => trade switch {
        JobTrade.Weaponsmith => (33, 1),
        JobTrade.Armorer => (44, 1),
        _ => (50, 1) // Carpenter
    };

    /// <summary>The trade whose work is set down at this bench, or null if none.</summary>
    public static JobTrade? TradeOf(BenchKind bench) => bench switch {
        BenchKind.Weapon => JobTrade.Weaponsmith,
        BenchKind.Armour => JobTrade.Armorer,
        BenchKind.Carpenter => JobTrade.Carpenter,
        _ => null
    };

    /// <summary>The bench a trade's work is set down at.</summary>
    public static BenchKind BenchOf(JobTrade trade) => trade switch {
        JobTrade.Weaponsmith => BenchKind.Weapon,
        JobTrade.Armorer => BenchKind.Armour,
        _ => BenchKind.Carpenter
    };

    /// <summary>The craftsman's spoken offer of a day's work.</summary>
    public static string Offer(JobTrade trade) => trade switch {
        JobTrade.Weaponsmith => "I COULD USE A SECOND PAIR OF HANDS ON THE BLADES. MY STEEL, MY BENCH, YOUR WORK.",
        JobTrade.Armorer => "I COULD USE A SECOND PAIR OF HANDS AT THE PLATE. MY STOCK, MY BENCH, YOUR WORK.",
        _ => "I COULD USE A SECOND PAIR OF HANDS ON THE FURNITURE. MY TIMBER, MY BENCH, YOUR WORK."
    };

    /// <summary>The craftsman's tool, put in his hand when the work begins: a hammer for the
    /// smiths, a saw for the carpenter.</summary>
    public static ItemDefinition ToolOf(JobTrade trade) => trade == JobTrade.Carpenter
        ? new ItemDefinition {
            Id = "tool_hand_saw",
            Name = "Hand Saw",
            Category = ItemCategory.Weapon,
            Archetype = Archetype.Sword,
            Visual = new ItemVisual { Primary = "#B9BEC4", Secondary = "#8A5A2B", Accent = "#4A3320" }
        }
        : new ItemDefinition {
            Id = "tool_smith_hammer",
            Name = "Smith's Hammer",
            Category = ItemCategory.Weapon,
            Archetype = Archetype.Hammer,
            Visual = new ItemVisual { Primary = "#8E9297", Secondary = "#6B4A2B", Accent = "#3B3C40" }
        };

    /// <summary>Where a craftsman stands while the piece is set down, and his heading facing
    /// the bench. 'from' picks the side of the bench; with no horizontal offset the east side
    /// is used.</summary>
    public static (System.Numerics.Vector3 Spot, float Heading) BenchStance(
        System.Numerics.Vector3 bench, System.Numerics.Vector3 from)
    {
        // Only the horizontal offset picks the side, so Y is zeroed before normalising. Otherwise
        // height would pull the craftsman toward or away from the bench.
        var outward = from - bench;
        outward.Y = 0f;
        // An offset under 0.01 in length counts as none and falls back to east (+X), which avoids
        // normalising a zero vector.
        outward = outward.LengthSquared() > 0.0001f
            ? System.Numerics.Vector3.Normalize(outward)
            : new System.Numerics.Vector3(1f, 0f, 0f);
        var spot = bench + outward * Belnozo.World.WorldScale.ToVoxels(StandOffVoxels);
        // The craftsman stands level with the bench whatever the height of 'from'.
        spot.Y = bench.Y;
        // The heading comes from the negated outward vector, so it points from the spot back at
        // the bench.
        return (spot, System.MathF.Atan2(-outward.Z, -outward.X));
    }

    /// <summary>The pieces a trade can offer at this tier: furniture blueprints for the
    /// carpenter, forge weapons or armour plates for the smiths. Pieces that cannot be placed
    /// at the bench or exceed MaxCellsLong are left out.</summary>
    public static List<JobPiece> Pool(ItemDatabase items, AssetDatabase assets, JobTrade trade, int tier)
    {
        var pool = new List<JobPiece>();
        if (trade == JobTrade.Carpenter)
        {
            foreach (var asset in assets.All)
            {
                // Empty assets are skipped before Distinct, so the Max calls in Furniture always
                // have cells.
                if (asset.Cells.Count == 0 || !FurnitureOffered(asset, tier)) continue;
                // Duplicates are dropped before the placement test and the cell count, so the
                // limit counts each position once.
                var cells = Distinct(asset.Cells.Select(c => new JobCell(c.X, c.Y, c.Z, (byte)c.Block, ArmourSide.Whole)));
                // The cell count is checked only after placement has been tested on the
                // de-duplicated cells.
                if (UnplaceableFurniture(cells).Count > 0) continue;
                if (cells.Count > MaxCellsLong(trade)) continue;
                pool.Add(Furniture(asset.Id, asset.Name, cells));
            }
        }
        else
        {
            foreach (var item in items.All)
            {
                if (!RingGear.Allowed(item, tier)) continue;
                var piece = Read(item, assets, trade);
                // Null is returned when an item has no design for this trade or an armour plate
                // cannot be placed, so both are skipped here.
                if (piece == null || piece.Cells.Count == 0 ||
                    piece.Cells.Count > MaxCellsLong(trade)) continue;
                pool.Add(piece);
            }
        }
        return pool;
    }
    /// <summary>The pieces of the pool that the day plan leaves selectable for this worker.</summary>
    public static List<JobPiece> Selectable(ItemDatabase items, AssetDatabase assets,
        JobTrade trade, int tier, int visited)
    {
        var all = Pool(items, assets, trade, tier);
        // The day plan returns indices into 'all', so the list passed to it and the list indexed
        // below must be the same one.
        var day = TradeDayPlan.Selectable(all, trade, tier, visited);
        var pool = new List<JobPiece>(day.Count);
        foreach (int i in day) pool.Add(all[i]);
        return pool;
    }

    /// <summary>A furniture blueprint is offered only if every block made of a forge material
    /// is a material offered at this tier.</summary>
    private static bool FurnitureOffered(AssetBlueprint asset, int tier)
    {
        foreach (var c in asset.Cells)
        {
            var material = MaterialOfBlock(c.Block);
            // MaterialOfBlock skips ores, so ore blocks never keep a blueprint out of the pool.
            if (material is { } m && !RingGear.MaterialOffered(m, tier)) return false;
        }
        return true;
    }

    /// <summary>The non-ore forge material whose block this is, if any.</summary>
    private static ForgeMaterial? MaterialOfBlock(Belnozo.World.BlockType block)
    {
        foreach (var info in ForgeMaterials.All)
            if (info.Block == block && !ForgeMaterials.IsOre(info.Material)) return info.Material;
        return null;
    }

    /// <summary>Project one item's design into a trade piece (null if the item has none for
    /// this trade, or an armour plate cannot be placed at the bench).</summary>
    public static JobPiece Read(ItemDefinition item, AssetDatabase assets, JobTrade trade)
    {
        if (trade == JobTrade.Weaponsmith)
        {
            if (item.Category != ItemCategory.Weapon || item.Forge is not { Cells.Count: > 0 } forge) return null;
            // Each cell keeps the forge layer it sits on as its depth.
            var cells = forge.Cells.Select(c => new JobCell(c.X, c.Y, ForgeDesign.SpatialIndex(c.Layer), (int)c.Material, ArmourSide.Whole)).ToList();
            var bench = new ForgeDesign(forge.Kind);
            // Axe and Musket pieces keep handle columns and drop handle rows; every other kind is
            // the reverse.
            bool ranged = forge.Kind is ForgeWeaponKind.Axe or ForgeWeaponKind.Musket;
            return Frame(item.Id, item.Name, trade, cells, System.Math.Max(1, forge.Width), System.Math.Max(1, forge.Height),
                ranged ? 0 : bench.HandleRows, ranged ? bench.HandleColumns : 0);
        }
        if (trade == JobTrade.Armorer)
        {
            if (item.Category != ItemCategory.Armour || item.ArmourForge is not { Cells.Count: > 0 } plate) return null;
            var cells = Distinct(plate.Cells.Select(c => new JobCell(c.X, c.Y, c.Z, (int)c.Material, ArmourForgeDesign.SideOf(plate.Kind, c))));
            if (Unplaceable(plate.Kind, cells).Count > 0) return null;
            return Shell(item, plate.Kind, cells);
        }
        // Asset items read through Read are moved by Seat to start at the origin, unlike pool
        // furniture, which keeps its coordinates.
        if (item.Category != ItemCategory.Asset || item.Asset.Length == 0) return null;
        var asset = assets.Find(item.Asset);
        if (asset is not { Cells.Count: > 0 }) return null;
        return Frame(item, trade, asset.Cells.Select(c => new JobCell(c.X, c.Y, c.Z, (byte)c.Block, ArmourSide.Whole)).ToList());
    }

    private static JobPiece Frame(ItemDefinition item, JobTrade trade, List<JobCell> cells)
        => Frame(item.Id, item.Name.Length > 0 ? item.Name : item.Id, trade, cells, 0, 0);

    /// <summary>Cells an armour bench can never place: placement is retried until no more
    /// cells can be set, and whatever is left is returned.</summary>
    public static List<JobCell> Unplaceable(ArmourPieceKind kind, IReadOnlyList<JobCell> cells)
    {
        var bench = new ArmourForgeDesign(kind);
        var pending = new List<JobCell>(cells);
        // Whether a cell can be placed may depend on cells set earlier, so the list is retried
        // pass after pass. The loop stops once a pass places nothing. Each call starts from a
        // fresh, empty bench.
        while (pending.Count > 0)
        {
            int before = pending.Count;
            // Only cells that TryPlace accepts are removed. The cells left over are the ones no
            // order of placement could set.
            pending.RemoveAll(c =>
                bench.TryPlace(c.Side, c.X, c.Y, c.Z, (ForgeMaterial)c.Paint));
            if (pending.Count == before) break;
        }
        return pending;
    }

    /// <summary>The same question for the carpenter's bench.</summary>
    public static List<JobCell> UnplaceableFurniture(IReadOnlyList<JobCell> cells)
    {
        var bench = new AssetDesign();
        var pending = new List<JobCell>(cells);
        while (pending.Count > 0)
        {
            int before = pending.Count;
            // The stored paint is cast back to the block type, as in BlockOf.
            pending.RemoveAll(c => bench.Paint(c.X, c.Y, c.Z, (Belnozo.World.BlockType)(byte)c.Paint));
            if (pending.Count == before) break;
        }
        return pending;
    }

    /// <summary>A carpenter's piece: the asset's cells as they stand, sized by their maximum
    /// coordinates.</summary>
    private static JobPiece Furniture(string id, string name, List<JobCell> cells)
    {
        string gemId = id, title = name.Length > 0 ? name : id;
        // Furniture coordinates are kept as recorded, so the size runs from 0 to the largest
        // coordinate.
        int sizeX = cells.Max(c => c.X) + 1, sizeY = cells.Max(c => c.Y) + 1, sizeZ = cells.Max(c => c.Z) + 1;
        var set = cells;
        var order = new List<int>();
        // The paint order lists each material once, in ascending value.
        order.AddRange(cells.Select(c => c.Paint).Distinct().OrderBy(p => p));
        return new JobPiece(gemId, title, JobTrade.Carpenter, sizeX, sizeY, sizeZ, set, [.. order], false, 0,
            0, null);
    }

    /// <summary>An armourer's piece: the plate's cells, sized by their extent on each axis.</summary>
    private static JobPiece Shell(ItemDefinition item, ArmourPieceKind kind, List<JobCell> cells)
    {
        string id = item.Id, name = item.Name.Length > 0 ? item.Name : item.Id;
        // Armour size is each axis's span from smallest to largest coordinate. The cells
        // themselves are not shifted.
        int sizeX = cells.Max(c => c.X) - cells.Min(c => c.X) + 1;
        int sizeY = cells.Max(c => c.Y) - cells.Min(c => c.Y) + 1;
        int sizeZ = cells.Max(c => c.Z) - cells.Min(c => c.Z) + 1;
        var set = Distinct(cells);
        var order = new List<int>();
        order.AddRange(cells.Select(c => c.Paint).Distinct().OrderBy(p => p));
        return new JobPiece(id, name, JobTrade.Armorer, sizeX, sizeY, sizeZ, set, [.. order], false, 0,
            0, kind);
    }

    /// <summary>Assemble a cell set into a piece. A layered piece (grid given) keeps its
    /// cells and grid size with ForgeLayers of depth; any other piece is moved to start at
    /// the origin and sized by its cells.</summary>
    private static JobPiece Frame(
        string id, string name, JobTrade trade, List<JobCell> cells, int gridW = 0, int gridH = 0,
        int handleRows = 0, int handleColumns = 0)
    {
        // A staged piece keeps its grid coordinates and is not moved by Seat, so cells stay where
        // the forge grid puts them.
        bool staged = gridW > 0 && gridH > 0; // layered pieces never clamp
        var pool = staged ? cells : Seat(cells);
        var set = Distinct(pool);
        string gemId = id, title = name.Length > 0 ? name : id;
        // A staged piece is sized by its grid and ForgeLayers, not by its cells. Any other piece
        // is sized by its largest coordinate plus one, after Seat has moved it to the origin.
        int sizeX = staged ? gridW : set.Max(c => c.X) + 1;
        int sizeY = staged ? gridH : set.Max(c => c.Y) + 1;
        int sizeZ = staged ? ForgeLayers : set.Max(c => c.Z) + 1;
        var order = new List<int>();
        order.AddRange(set.Select(c => c.Paint).Distinct().OrderBy(p => p));
        return new JobPiece(gemId, title, trade, sizeX, sizeY, sizeZ, set, [.. order], staged,
            staged ? handleRows : 0, staged ? handleColumns : 0, null);
    }

public sealed record JobTask(
        JobPiece Piece, string Title, IReadOnlyList<JobCell> Cells, int SizeX, int SizeY, int SizeZ);

    /// <summary>A piece as its list of tasks: the whole piece as a single task, or none if it
    /// is too long to be made.</summary>
    public static List<JobTask> Tasks(JobPiece piece)
    {
        // Pieces over MaxCellsLong give no tasks, so Pick returns null for them.
        if (piece.Cells.Count > MaxCellsLong(piece.Trade)) return new List<JobTask>(); // too long for anywhere to be made
        return new List<JobTask> { new JobTask(piece, piece.Name.ToUpperInvariant(), piece.Cells,
            piece.SizeX, piece.SizeY, piece.SizeZ) };
    }

    public static JobTask Pick(List<JobPiece> pool, Random random)
    {
        // An empty pool gives null rather than throwing from Random.Next.
        if (pool.Count == 0) return null;
        // Every piece in the pool is equally likely, whatever its size.
        var tasks = Tasks(pool[random.Next(pool.Count)]);
        // There is at most one task today, so the second draw always picks index 0 when a task
        // exists.
        return tasks.Count == 0 ? null : tasks[random.Next(tasks.Count)];
    }

    /// <summary>Drops cells recorded twice at the same side and position; the last one wins.</summary>
    private static List<JobCell> Distinct(IEnumerable<JobCell> cells)
    {
        var seen = new Dictionary<(ArmourSide, int, int, int), JobCell>();
        // Writing by key means the last cell recorded at a side and position replaces earlier
        // ones.
        foreach (var cell in cells) seen[(cell.Side, cell.X, cell.Y, cell.Z)] = cell;
        return seen.Values.ToList();
    }

    /// <summary>Move a piece's cells so they start at (0,0,0).</summary>
    private static List<JobCell> Seat(List<JobCell> cells)
    {
        int minX = cells.Min(c => c.X), minY = cells.Min(c => c.Y), minZ = cells.Min(c => c.Z);
        // The copy with 'with' keeps each cell's paint and side and changes only the coordinates.
        return cells.Select(c => c with { X = c.X - minX, Y = c.Y - minY, Z = c.Z - minZ }).ToList();
    }


    /// <summary>The block type of a recorded paint at this bench: the carpenter's cells store
    /// the block itself, the other trades' a ForgeMaterial.</summary>
    public static Belnozo.World.BlockType BlockOf(JobTrade trade, int paint) => trade == JobTrade.Carpenter
        ? (Belnozo.World.BlockType)(byte)paint
        : ForgeMaterials.Get((ForgeMaterial)paint).Block;

    /// <summary>Display name of a recorded paint at this bench, upper-cased.</summary>
    public static string PaintName(JobTrade trade, int paint)
        => trade == JobTrade.Carpenter
            ? ((Belnozo.World.BlockType)(byte)paint).ToString().ToUpperInvariant()
            : ForgeMaterials.Get((ForgeMaterial)paint).Display.ToUpperInvariant();

    /// <summary>How many cells off the built piece is, counted over target AND built cells so
    /// a missing block is an error just like a wrong-material one (and an extra one too).</summary>
    public static int BlocksOff(IReadOnlyList<JobCell> target, IReadOnlyList<JobCell> built)
    {
        // Keys include the side, so one position on two armour sides counts as two cells. A
        // position recorded twice keeps its last paint.
        var want = new Dictionary<(ArmourSide Side, int X, int Y, int Z), int>();
        foreach (var c in target) want[(c.Side, c.X, c.Y, c.Z)] = c.Paint;
        var have = new Dictionary<(ArmourSide Side, int X, int Y, int Z), int>();
        foreach (var c in built) have[(c.Side, c.X, c.Y, c.Z)] = c.Paint;
        int off = 0;
        foreach (var (key, paint) in want)
        {
            if (!have.TryGetValue(key, out int got)) off++;
            else if (got != paint) off++;
        }
        // Each built cell with no target cell counts once, so an extra block costs as much as a
        // missing or wrong one.
        foreach (var key in have.Keys) if (!want.ContainsKey(key)) off++;
        return off;
    }

    /// <summary>Judge a finished piece: running out of time or more than ScrapAt blocks off
    /// is scrap and pays nothing; otherwise the coins are a share of the trade's full pay
    /// by blocks off, and the notes are paid in full.</summary>
    public static JobVerdict Judge(JobTrade trade, int blocksOff, bool ranOut = false)
    {
        // The second value of FullPay is the notes, which a passing piece is paid in full.
        var (fullCoins, fullScrap) = FullPay(trade);
        // Running out of time is checked before the tolerance, so even a perfect piece is scrap
        // once time has run out.
        if (ranOut) return new JobVerdict(blocksOff, false, 0, 0, "OUT OF TIME - THE PIECE IS SCRAP");
        // Exactly ScrapAt blocks off still passes; ScrapAt + 1 is scrap.
        if (blocksOff > ScrapAt) return new JobVerdict(blocksOff, false, 0, 0, blocksOff + " BLOCKS OUT - THE PIECE IS SCRAP");
        // Inside the tolerance: the coins shrink with each block off, at least one coin.
        float fraction = blocksOff switch { 0 => 1f, 1 => BlocksPerSecond, 2 => 0.5f, _ => 0.25f };
        // MathF.Round rounds halves to even. For the Weaponsmith's 33 coins this gives 33, 25
        // (24.75), 16 (16.5) and 8 (8.25). For the Carpenter's 50 it gives 50, 38 (37.5), 25 and
        // 12 (12.5). The Max keeps a passing piece at one coin or more.
        int coins = System.Math.Max(1, (int)System.MathF.Round(fullCoins * fraction));
        string judged = blocksOff switch
        {
            0 => "PERFECT - THAT IS THE PIECE",
            1 => "ONE BLOCK OUT - CLOSE ENOUGH TO SELL",
            2 => "TWO BLOCKS OUT - IT WILL DO",
            _ => "THREE BLOCKS OUT - BARELY PASSABLE"
        };
        return new JobVerdict(blocksOff, true, coins, fullScrap, judged);
    }
}
