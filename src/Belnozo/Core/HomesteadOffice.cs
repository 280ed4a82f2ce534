using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The land office: every door that changes a homestead goes through here, on the host it is
/// handed (the game's own stores on a local world, a session's on the server). A claim founds a
/// homestead or adds a square to one; an arrangement files a new plan and settles its bill; a hire
/// stands a balloonist on the land; and what the land owes its owner is collected, put by, given
/// up or renamed. Each door asks its gates first and changes nothing when it refuses.
/// </summary>
public static partial class HomesteadOffice
{
    public const string FightWords = "NOT NOW - THE FIGHT IS ON";
    public const string GoneWords = "THAT LAND IS GONE";
    public const string NotYoursWords = "THIS IS NOT YOUR LAND";
    public const string NotAtDeskWords = "EDITING IS DONE AT THE LAND'S OWN DESK";
    public const string StaleWords = "YOUR LAND CHANGED - OPEN IT AGAIN";
    public const string NothingChangedWords = "NOTHING CHANGED";
    public const string NoDeedWords = "YOU HAVE NO LAND DEED - A MAYOR SELLS THEM";
    public const string NoDeskWords = "THERE IS NOWHERE LEVEL FOR THE DESK";
    public const string FullWords = "THIS LAND HOLDS AS MUCH AS IT MAY";
    public const string NotFiledWords = "THE LAND OFFICE CANNOT KEEP THAT";

    /// <summary>What a claim came to: the kind it was, and the record filed when it went through.</summary>
    public sealed record ClaimResult(bool Ok, string Line, ClaimKind Kind, HomesteadRecord? Record, bool Founded, bool PaysXp)
    {
        public static ClaimResult Refused(string line, ClaimKind kind) => new(false, line, kind, null, false, false);
    }

    /// <summary>What a land door came to, and the record as it stands after.</summary>
    public sealed record Outcome(bool Ok, string Line, HomesteadRecord? Record, Paid? Back);

    /// <summary>Deeds, stone and pieces (by asset id), counted together.</summary>
    public sealed record Goods(int Deeds, int Stone, IReadOnlyList<string> Assets)
    {
        public static Goods None { get; } = new(0, 0, []);

        public bool IsNone => Deeds <= 0 && Stone <= 0 && Assets.Count == 0;
    }

    /// <summary>Where goods handed back went: into the bag, or owed in the land's purse.</summary>
    public sealed record Paid(Goods Bag, Goods Owed)
    {
        public static Paid Nothing { get; } = new(Goods.None, Goods.None);

        /// <summary>Goods in words: "3 DEEDS AND 400 STONE", "NOTHING" for none.</summary>
        public static string Words(Goods goods)
        {
            var parts = new List<string>();
            if (goods.Deeds > 0) parts.Add(goods.Deeds == 1 ? "1 DEED" : $"{goods.Deeds} DEEDS");
            if (goods.Stone > 0) parts.Add($"{goods.Stone} STONE");
            if (goods.Assets.Count > 0) parts.Add(goods.Assets.Count == 1 ? "1 PIECE" : $"{goods.Assets.Count} PIECES");
            return parts.Count switch
            {
                0 => "NOTHING",
                1 => parts[0],
                _ => string.Join(", ", parts.Take(parts.Count - 1)) + " AND " + parts[^1],
            };
        }
    }

    /// <summary>What the host adds to a placement: the plans behind buildings, the strokes of the
    /// public ways near the land, the assets and what may stand, and whether the host has already
    /// checked the owner is at the desk.</summary>
    public sealed record PlacementExtras
    {
        public IPlanResolver? Plans { get; init; }
        public IReadOnlyList<IWildKeepOut>? Strokes { get; init; }
        public Func<string, AssetBlueprint?>? AssetOf { get; init; }
        public Func<string, bool>? Placeable { get; init; }
        public bool DeskChecked { get; init; }
    }

    /// <summary>The gates of the body: what the player is doing that keeps a claim off; null when
    /// nothing does.</summary>
    public static string? MayClaimHere(ClaimFacts facts)
    {
        if (facts.ScriptedFight || facts.FightHolds) return FightWords;
        if (facts.Dead) return "NOT WHILE YOU ARE DOWN";
        if (facts.Swimming) return "NOT IN THE WATER - STAND ON DRY LAND";
        if (facts.Riding) return "GET DOWN FROM YOUR MOUNT FIRST";
        if (facts.Flying) return "COME DOWN TO THE GROUND FIRST";
        if (facts.Napping) return "NOT WHILE YOU SLEEP";
        if (facts.Underground) return "LAND IS CLAIMED UNDER THE OPEN SKY";
        return null;
    }

    /// <summary>
    /// Claims a square: founds a homestead on it, or adds it to one the owner holds beside it. The
    /// gates, then a deed, the reach, the wild, the ledger, the desk, and the keeper's own word -
    /// and only when the keeper has filed the land is the deed spent, once.
    /// </summary>
    public static ClaimResult Claim(IHomesteadHost host, WildScene scene, SquareKey square)
    {
        var rules = host.Rules;
        if (MayClaimHere(host.Facts) is { } gate)
            return ClaimResult.Refused(gate, ClaimKind.FirstHomestead);
        if (host.Player.FightHolds)
            return ClaimResult.Refused(FightWords, ClaimKind.FirstHomestead);
        if (FindDeed(host.Player) is not { } deed)
            return ClaimResult.Refused(NoDeedWords, ClaimKind.FirstHomestead);

        double reach = rules.ClaimReach + host.ReachSlack;
        var (cx, cz) = square.Centre(rules.Span);
        double away = Math.Sqrt(Math.Pow(host.Feet.X - cx, 2) + Math.Pow(host.Feet.Z - cz, 2));
        if (away > reach)
            return ClaimResult.Refused("STAND NEARER THE SQUARE TO CLAIM IT", ClaimKind.FirstHomestead);

        var wild = scene.Check(square);
        if (!wild.Ok)
            return ClaimResult.Refused(wild.Reason.Length > 0 ? wild.Reason : "THIS LAND CANNOT BE CLAIMED", ClaimKind.FirstHomestead);

        var ledger = host.Keeper.LedgerFor(rules);
        var verdict = ledger.Judge(square, host.Account, host.Mode, rules);
        if (!verdict.Ok)
            return ClaimResult.Refused(verdict.Reason, verdict.Kind);

        HomesteadRecord record;
        bool founded = verdict.Kind != ClaimKind.AddOn;
        if (founded)
        {
            if (ChooseDesk(host.Generator, rules, square, host.Feet) is not { } desk)
                return ClaimResult.Refused(NoDeskWords, verdict.Kind);
            long now = host.NowUtc;
            record = new HomesteadRecord
            {
                Id = HomesteadRecord.IdFor(host.Account, square.MinX, square.MinZ, now),
                Owner = host.Account,
                OwnerName = host.OwnerName,
                Name = HomesteadRecord.DefaultName(host.OwnerName),
                FounderX = square.MinX,
                FounderZ = square.MinZ,
                Squares = [new Lattice(0, 0)],
                Desk = desk,
                Revision = 1,
                FoundedUtc = now,
                Stamp = StampOfNow(),
            };
        }
        else
        {
            if (host.Keeper.Get(verdict.Homestead) is not { } standing)
                return ClaimResult.Refused(LedgerSnapshot.BookChangedWords, verdict.Kind);
            record = standing.Copy();
            var at = new Lattice(
                checked((short)Math.Floor((square.MinX - record.FounderX) / (double)rules.Span)),
                checked((short)Math.Floor((square.MinZ - record.FounderZ) / (double)rules.Span)));
            if (!record.Squares.Contains(at)) record.Squares.Add(at);
            record.Revision++;
        }

        if (!host.Keeper.WouldKeep(record) || !host.Keeper.Upsert(record))
            return ClaimResult.Refused(NotFiledWords, verdict.Kind);

        host.Player.ConsumeOne(deed);
        int held = host.Keeper.Of(host.Account).Count;
        bool rose = host.NoteHeld(held);
        string line = founded
            ? $"{record.Name} IS YOURS - ONE DEED SPENT"
            : $"THE SQUARE IS ADDED TO {record.Name} - ONE DEED SPENT";
        return new ClaimResult(true, line, verdict.Kind, host.Keeper.Get(record.Id) ?? record, founded, founded && rose);
    }

    private static WorldStamp StampOfNow() => new() { Audit = HomesteadAudit.Version };

    /// <summary>The first land deed the bag holds, or null.</summary>
    private static ItemDefinition? FindDeed(Player player) =>
        player.Inventory.Items.FirstOrDefault(i => LandDeeds.Is(i) && i.Count > 0);

    /// <summary>How many land deeds the player carries.</summary>
    public static int DeedsHeld(Player player) =>
        player.Inventory.Items.Where(i => LandDeeds.Is(i)).Sum(i => Math.Max(0, i.Count));

    /// <summary>How many of one asset the player carries as pieces in the bag.</summary>
    public static int AssetsInBag(Player player, string assetId) =>
        player.Inventory.Items.Where(i => IsAsset(i, assetId)).Sum(i => Math.Max(0, i.Count));

    private static bool IsAsset(ItemDefinition item, string assetId) =>
        item.Category == ItemCategory.Asset && string.Equals(item.Asset, assetId, StringComparison.Ordinal);

    /// <summary>Whether a square has somewhere level and dry for the property desk.</summary>
    public static bool DeskFits(TerrainGenerator generator, HomesteadRules rules, SquareKey square) =>
        ChooseDesk(generator, rules, square, null) is not null;

    /// <summary>
    /// Where on a square the property desk stands, relative to the square's corner: the spot on the
    /// snap grid nearest the feet (the middle, with none) whose reserve is all dry ground within a
    /// block of level, inside the square. Null where the square has no such spot.
    /// </summary>
    public static DeskSpot? ChooseDesk(TerrainGenerator generator, HomesteadRules rules, SquareKey square, Vector3? feet)
    {
        int span = rules.Span, snap = Math.Max(1, rules.Snap), reserve = Math.Max(0, rules.DeskReserve);
        var standable = HomesteadPlacement.StandableOn(generator);
        var (mx, mz) = square.Centre(span);
        float fx = feet is { } f && f != Vector3.Zero ? f.X : mx, fz = feet is { } g && g != Vector3.Zero ? g.Z : mz;
        int reachCells = Math.Max(1, rules.DeskSearch) * snap;
        var spots = new List<(int X, int Z, float D)>();
        for (int z = reserve; z + reserve < span; z += snap)
            for (int x = reserve; x + reserve < span; x += snap)
            {
                float d = MathF.Sqrt(MathF.Pow(square.MinX + x - fx, 2) + MathF.Pow(square.MinZ + z - fz, 2));
                if (d <= reachCells + span) spots.Add((x, z, d));
            }
        spots.Sort((a, b) => a.D != b.D ? a.D.CompareTo(b.D) : a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        var heights = new Dictionary<(int, int), int?>();
        int? Ground(int x, int z)
        {
            if (!heights.TryGetValue((x, z), out var h))
                heights[(x, z)] = h = standable(x, z) ? generator.NaturalHeight(x, z) : null;
            return h;
        }
        foreach (var (x, z, _) in spots)
        {
            int wx = square.MinX + x, wz = square.MinZ + z;
            int low = int.MaxValue, high = int.MinValue;
            bool fits = true;
            for (int dz = -reserve; dz <= reserve && fits; dz++)
                for (int dx = -reserve; dx <= reserve && fits; dx++)
                {
                    if (Ground(wx + dx, wz + dz) is not { } h) { fits = false; break; }
                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                    fits = high - low <= 1;
                }
            if (fits) return new DeskSpot { X = x, Z = z, Rotation = 0 };
        }
        return null;
    }

    /// <summary>Whether the feet stand within a bench's reach of the land's desk, with the
    /// host's reading slack.</summary>
    public static bool AtOwnDesk(HomesteadRecord record, Vector3 feet, float slack = 0f)
    {
        float dx = record.FounderX + record.Desk.X + 0.5f - feet.X;
        float dz = record.FounderZ + record.Desk.Z + 0.5f - feet.Z;
        return dx * dx + dz * dz <= MathF.Pow(BenchKeeper.Reach + MathF.Max(0f, slack), 2);
    }

    /// <summary>The town nearest a place within a rim of planning cells: its name and how far it
    /// is, in voxels.</summary>
    public static (string Name, int Distance)? NearestTown(TerrainGenerator generator, int x, int z, int townRim)
    {
        if (generator.Settlements.Nearest(x, z, townRim) is not { } town) return null;
        double d = Math.Sqrt((double)(town.X - x) * (town.X - x) + (double)(town.Z - z) * (town.Z - z));
        return (town.Name, (int)Math.Round(d));
    }

    /// <summary>One row of the OWNED LAND page.</summary>
    public static LandRow RowOf(HomesteadRecord record, HomesteadRules rules, string town, string biome, bool atOwnDesk)
    {
        var plan = record.Plan;
        return new LandRow(record.Id, record.Name, town, biome, record.Squares.Count, plan.Buildings.Count,
            plan.Props.Count, plan.Buildings.Count(b => b.Suspended) + plan.Props.Count(p => p.Suspended),
            record.FoundedUtc, record.Review, atOwnDesk, record.Station is not null,
            record.FounderX, record.FounderZ, rules.Span, record.Desk.X, record.Desk.Z,
            record.Squares.Select(s => ((int)s.I, (int)s.J)).ToList(),
            plan.Buildings.Select(b => (b.X, b.Z)).ToList(),
            plan.Props.Select(p => (p.X, p.Z)).ToList());
    }

    /// <summary>How many of each asset a plan stands on the land.</summary>
    public static Dictionary<string, int> PieceCounts(HomesteadPlan plan)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var prop in plan.Props ?? [])
            if (prop is { Asset.Length: > 0 }) counts[prop.Asset] = counts.GetValueOrDefault(prop.Asset) + 1;
        return counts;
    }

    /// <summary>The placement the land is judged by: the host's ground and what stands near the
    /// land, with the extras the host adds.</summary>
    public static PlacementContext PlacementFor(IHomesteadHost host, HomesteadRecord record, PlacementExtras? extras)
    {
        var rules = host.Rules;
        var generator = host.Generator;
        var around = HomesteadPlacement.Bounds(record, rules).Expanded(Math.Max(0, rules.ObstacleClear));
        var context = new PlacementContext
        {
            Record = record,
            Rules = rules,
            Standable = HomesteadPlacement.StandableOn(generator),
            NaturalHeight = generator.NaturalHeight,
            Obstacles = host.ObstaclesIn(around),
            Strokes = extras?.Strokes ?? [],
            Plans = extras?.Plans ?? ShippedPlans.Instance,
            AssetOf = extras?.AssetOf ?? (id => BuildingDesign.ResolveAsset(id)),
            Placeable = extras?.Placeable ?? (id => HomesteadPlacement.PlaceableAsset(id)),
        };
        return context;
    }

    /// <summary>The fence that keeps wild spawns off every claimed square.</summary>
    public static Func<int, int, bool> SpawnFenceFor(Func<HomesteadKeeper?> store) => (x, z) =>
    {
        if (store() is not { Count: > 0 } keeper) return false;
        var rules = HomesteadBook.Current;
        return keeper.LedgerFor(rules).Contains(x, z, Math.Max(0, rules.SpawnFence));
    };

    // The record a door works on, or why it may not: gone, or another's.
    private static string? Mine(IHomesteadHost host, string id, out HomesteadRecord record)
    {
        record = host.Keeper.Get(id)!;
        if (record is null) return GoneWords;
        if (record.Owner != host.Account) return NotYoursWords;
        return null;
    }
}
