using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The rules of the town board that need a world and a player, kept apart from the screen that
/// shows them. Which jobs a sheet of paper lists, which of them the player has taken, how a kill
/// or a reached place is counted against them and what a finished job is worth.
/// </summary>
/// <remarks>
/// The ledger of accepted jobs lives here and is captured into the save, so a job taken yesterday
/// is still kill-to-count when the player gets back.
/// </remarks>
public sealed class TownBoardKeeper
{
    private readonly VoxelWorld _world;

    private readonly TownNeedDatabase _needs;

    private readonly Dictionary<(int X, int Z), SavedTownBoard> _boards = new Dictionary<(int, int), SavedTownBoard>();

    private readonly List<SavedTownJob> _ledger = new List<SavedTownJob>();

    private readonly List<WorldFeature> _scratch = new List<WorldFeature>();

    private List<TownBoardFeature> _near = new List<TownBoardFeature>();
    /// <summary>
    /// The far-off start point makes the first Nearby call always gather, since no real position
    /// lies within 32 blocks of it.
    /// </summary>
    private Vector3 _nearAt = new Vector3(float.MaxValue, 0f, float.MaxValue);

    private readonly Dictionary<(int X, int Z), int> _buildings = new Dictionary<(int, int), int>();

    private const string WellStructure = "well";

    private readonly List<WorldFeature> _campScratch = new List<WorldFeature>();

    private const int CampReach = 900;

    /// <summary>Standing a cleared place earns its town for each mob that was still in it.</summary>
    public const float PointsPerMobCleared = 0.5f;

    /// <summary>Arm's reach to a board, 3.4 m in voxels.</summary>
    private static readonly float Reach = WorldScale.ToVoxels(3.4f);

    /// <summary>Raised with a word for the HUD toast - a visit, a posting, an acceptance, a delivery.</summary>
    public event Action<string>? Announce;

    /// <summary>
    /// No-election rule — does this place keep its own mayor rather than holding a ballot?
    /// Injected by the host.
    /// </summary>
    public Func<int, int, bool>? NoElectionAt { get; set; }

    public bool NoElection(int siteX, int siteZ)
        => NoElectionAt?.Invoke(siteX, siteZ) == true;

    /// <summary>
    /// Is the town at this point a no-election place, for callers that only hold a point?
    /// False when no town is near.
    /// </summary>
    public bool KeepsItsOwnMayorAt(int worldX, int worldZ)
    {
        var town = TownAt(worldX, worldZ);
        // A point with no town near reads as false, not as a no-election place.
        return town is { } t && NoElection(t.X, t.Z);
    }

    /// <summary>
    /// A player just won the seat. Raised from <see cref="Stand(int, int, float)"/> and from
    /// <see cref="RaiseMayorSeated"/>, so a save load that puts a mayor back on the record does
    /// not announce anyone.
    /// </summary>
    public event Action<int, int, string>? MayorSeated;

    /// <summary>
    /// A seat was given back - the town no longer elects while someone held its office.
    /// Raised from <see cref="Vacate"/>.
    /// </summary>
    public event Action<int, int, string>? MayorVacated;

    /// <summary>Raise <see cref="MayorSeated"/> for a seat settled outside <see cref="Stand(int, int, float)"/>.</summary>
    public void RaiseMayorSeated(int siteX, int siteZ, string village)
    {
        MayorSeated?.Invoke(siteX, siteZ, village);
    }

    /// <summary>
    /// Take the badge back from a town that no longer elects. The record is cleared so the podium
    /// stops saying YOU ARE MAYOR, and the player is told once in plain words. True when there
    /// was a seat to give back.
    /// </summary>
    private bool Vacate(SavedTownBoard board, bool announce = true)
    {
        // Only a held seat in a no-election town is given back. Anywhere else the record is left
        // alone and no event fires.
        if (!board.Mayor || !NoElection(board.X, board.Z))
        {
            return false;
        }

        board.Mayor = false;
        // A board saved without a village name still gets a readable toast.
        string village = board.Village.Length > 0 ? board.Village : "THIS TOWN";
        if (announce)
        {
            Announce?.Invoke(village.ToUpperInvariant() + " KEEPS ITS OWN MAYOR - YOUR CHAIN OF OFFICE IS TAKEN BACK");
        }

        MayorVacated?.Invoke(board.X, board.Z, village);
        return true;
    }

    /// <summary>
    /// Give back every office held in a town that no longer elects. Run at load.
    /// </summary>
    /// <returns>How many seats were given back.</returns>
    public int VacateReserved()
        => _boards.Values.ToList().Count(b => Vacate(b));

    public event Action<TownBoardFeature>? BoardRequested;

    public double PlayedSeconds { get; set; }

    /// <summary>
    /// Set where the host owns the boards and the ledger: <see cref="Update"/> still runs the
    /// clock but neither visits nor delivers, kills and clearings are not counted, and boards are
    /// not re-posted on reading.
    /// </summary>
    public bool Authoritative { get; set; }

    /// <summary>How often the board is restocked, in seconds of play.</summary>
    public double RestockSeconds => Math.Max(60.0, _needs.Settings.RestockHours * 3600.0);

    /// <summary>
    /// Whole restock periods played so far. With RestockHours 2 a period is 7200 s, so at 15000 s
    /// played the epoch is 2.
    /// </summary>
    public int EpochNow => (int)(PlayedSeconds / RestockSeconds);

    /// <summary>
    /// Seconds left in the current period. In the same example that is 7200 - 15000 % 7200 = 7200 -
    /// 600 = 6600.
    /// </summary>
    public double UntilRestock => RestockSeconds - PlayedSeconds % RestockSeconds;

    public TownBoardKeeper(VoxelWorld world, TownNeedDatabase needs)
    {
        _world = world;
        _needs = needs;
    }

    public IEnumerable<SavedTownBoard> Boards => _boards.Values;

    /// <summary>Read-only view of the ledger for co-op sync.</summary>
    public IReadOnlyList<SavedTownJob> Ledger => _ledger;

    // ══════════════════════════════════════════════════════════════════
    // ── General reputation
    // ══════════════════════════════════════════════════════════════════

    /// <summary>
    /// What the board says about the town it is set up in. 0 where there is no board yet.
    /// </summary>
    public int ReputationAt(int siteX, int siteZ)
        => _boards.GetValueOrDefault((siteX, siteZ))?.Reputation ?? 0;

    /// <summary>
    /// How much good standing this town can hold, and so what it reads as a percentage — scaled by
    /// the town's buildings.
    /// </summary>
    public int PointsForFullAt(int siteX, int siteZ) => Reputation.PointsForFull(BuildingsAt(siteX, siteZ));

    /// <summary>
    /// Buildings in the town charted here, the well aside. No charted village → 0.
    /// </summary>
    public int BuildingsAt(int siteX, int siteZ)
    {
        if (BuildingsSource is { } source)
        {
            return source(siteX, siteZ);
        }

        if (BuildingsForChecks is { } checks)
        {
            return checks(siteX, siteZ);
        }

        // Only the world's own count is cached. The injected sources are asked every time.
        if (_buildings.TryGetValue((siteX, siteZ), out int cached))
        {
            return cached;
        }

        int buildings = CountBuildings(siteX, siteZ);
        _buildings[(siteX, siteZ)] = buildings;
        return buildings;
    }

    /// <summary>
    /// An injected building count, read after <see cref="BuildingsSource"/>. Null falls through
    /// to the world's own count.
    /// </summary>
    internal Func<int, int, int>? BuildingsForChecks { get; set; }

    /// <summary>
    /// An injected building count for a place, read before anything else. <c>null</c> (the
    /// default) falls through to <see cref="BuildingsForChecks"/> and then to
    /// <see cref="CountBuildings"/>.
    /// </summary>
    public Func<int, int, int>? BuildingsSource { get; set; }

    private int CountBuildings(int siteX, int siteZ)
    {
        SettlementSite? site = _world.Generator.Settlements.SiteAt(siteX, siteZ)
            ?? _world.Generator.Settlements.Nearest(siteX, siteZ, 6);
        if (site is not { } here)
        {
            return 0;
        }

        var layout = SettlementLayouts.LayoutOf(here);
        if (layout is not null)
        {
            // When there is a base layout, its buildings are counted in place of the current
            // layout's.
            return (SettlementLayouts.BaseLayoutOf(here) ?? layout).Buildings.Count;
        }

        // A town with no layout: the structures on its own ground, else every structure inside
        // the search radius.
        int reach = Math.Max(here.Radius, 160);
        List<WorldFeature> nearby = new List<WorldFeature>();
        _world.Generator.Features.Collect(new RectI(here.X - reach, here.Z - reach, here.X + reach, here.Z + reach), nearby);
        List<VillageGroundFeature> ground = nearby.OfType<VillageGroundFeature>().ToList();
        // The well is never counted. When the search finds no village ground, every structure in
        // reach counts.
        return nearby.OfType<StructureFeature>()
            .Count(b => !string.Equals(b.Name, WellStructure, StringComparison.OrdinalIgnoreCase)
                        && (ground.Count == 0 || ground.Any(g => g.Bounds.Contains(b.OriginX, b.OriginZ))));
    }

    /// <summary>How good the town thinks of you, 0..100.</summary>
    public int PercentAt(int siteX, int siteZ) => Reputation.Percent(ReputationAt(siteX, siteZ), PointsForFullAt(siteX, siteZ));

    /// <summary>
    /// Standing in the nearest town to where the player stands. 0 with no town charted anywhere near.
    /// </summary>
    public int PercentNear(int worldX, int worldZ)
    {
        SettlementSite? town = _world.Generator.Settlements.Nearest(worldX, worldZ, 6);
        return town is { } t ? PercentAt(t.X, t.Z) : 0;
    }

    public Standing StandingAt(int siteX, int siteZ) => Reputation.StandingAt(PercentAt(siteX, siteZ));

    public bool VisitedAt(int siteX, int siteZ) => _boards.GetValueOrDefault((siteX, siteZ))?.Visited == true;

    public bool MayorOf(int siteX, int siteZ)
    {
        SavedTownBoard? have = _boards.GetValueOrDefault((siteX, siteZ));
        // Asking whether the player is mayor can take the seat back, and announce that, when the
        // town no longer elects.
        return have?.Mayor == true && !Vacate(have);
    }

    public SavedTownBoard StateOf(int siteX, int siteZ, string village)
    {
        (int X, int Z) key = (siteX, siteZ);
        if (!_boards.TryGetValue(key, out SavedTownBoard? board))
        {
            board = new SavedTownBoard { X = siteX, Z = siteZ, Village = village };
            _boards[key] = board;
        }
        else if (village.Length > 0)
        {
            board.Village = village;
        }

        return board;
    }

    /// <summary>
    /// Stepping into a town for the first time puts it on the map.
    /// </summary>
    public void Visit(int siteX, int siteZ, string village)
    {
        SavedTownBoard board = StateOf(siteX, siteZ, village);
        if (board.Visited)
        {
            return;
        }

        board.Visited = true;
        Announce?.Invoke(village.ToUpperInvariant() + " - A NEW TOWN ON YOUR MAP");
    }

    /// <summary>
    /// The standing a plot of land buys in the town it lies in.
    /// </summary>
    public int PropertyStanding => 5;

    public void OnPropertyBought(int worldX, int worldZ)
    {
        SettlementSite? town = _world.Generator.Settlements.Nearest(worldX, worldZ, 6);
        if (town is not { } t)
        {
            return;
        }

        SavedTownBoard board = StateOf(t.X, t.Z, t.Name);
        board.Reputation = Reputation.Plus(board.Reputation, PropertyStanding);
        Announce?.Invoke(t.Name.ToUpperInvariant() + " - " + Reputation.NameAt(PercentAt(t.X, t.Z)));
    }

    // ══════════════════════════════════════════════════════════════════
    // ── The notice board (reading the job off it)
    // ══════════════════════════════════════════════════════════════════

    /// <summary>The boards within a town's reach of a place.</summary>
    public IReadOnlyList<TownBoardFeature> Around(Vector3 position) => Nearby(position);

    // The boards near the player are cached and only gathered again once the player has moved
    // 32 blocks from where they were last gathered.
    private List<TownBoardFeature> Nearby(Vector3 position)
    {
        float dx = position.X - _nearAt.X;
        float dz = position.Z - _nearAt.Z;
        // Compared squared, so no square root is taken; a move of exactly 32 blocks or more
        // triggers a new gather.
        if (dx * dx + dz * dz < 32f * 32f)
        {
            return _near;
        }

        _nearAt = position;
        int cx = (int)position.X;
        int cz = (int)position.Z;
        _world.Generator.Features.Collect(
            new RectI(cx - 200, cz - 200, cx + 200, cz + 200), _scratch);
        // The boards are taken into a new list, so reusing _scratch on the next gather does not
        // change the list a caller already holds.
        _near = _scratch.OfType<TownBoardFeature>().ToList();
        return _near;
    }

    /// <summary>The board one can reach right now (roughly arm's length).</summary>
    public TownBoardFeature? Reachable(Vector3 position)
    {
        TownBoardFeature? best = null;
        float bestD2 = Reach * Reach;
        foreach (TownBoardFeature board in Nearby(position))
        {
            float x = board.X + 0.5f - position.X;
            float z = board.Z + 0.5f - position.Z;
            // Distance is measured to the page about 3 blocks above the ground, not to the post's
            // foot.
            float y = board.GroundY + 3f - position.Y;   // head height - the page is hung high
            float d2 = x * x + y * y + z * z;
            // The test is less than or equal, so of boards at the same distance the last one
            // listed wins.
            if (d2 <= bestD2)
            {
                bestD2 = d2;
                best = board;
            }
        }

        return best;
    }

    /// <summary>What 'E' reads off the board - only when one is close enough to read.</summary>
    public string? Prompt(Core.Player player)
    {
        TownBoardFeature? board = Reachable(player.Position);
        if (board is null)
        {
            return null;
        }

        SavedTownBoard memory = Read(board);
        int ready = _ledger.Count(j => j.VillageX == board.SiteX && j.VillageZ == board.SiteZ && j.Complete);
        // Finished jobs for this town take the prompt ahead of open notices.
        if (ready > 0)
        {
            return $"TOWN BOARD - {ready} READY TO HAND IN  E";
        }

        int open = memory.Posted.Count(p => !Taken(p));
        if (open <= 0)
        {
            return "TOWN BOARD  E";
        }

        return $"TOWN BOARD - {open} NEEDS  E";
    }

    /// <summary>The notices on a board as it currently stands, the day's page it would have now.</summary>
    public SavedTownBoard Read(TownBoardFeature board)
    {
        (int X, int Z) key = (board.SiteX, board.SiteZ);
        if (!_boards.TryGetValue(key, out SavedTownBoard? memory))
        {
            memory = new SavedTownBoard { X = board.SiteX, Z = board.SiteZ, Village = board.Village };
            _boards[key] = memory;
        }

        if (memory.Village.Length == 0)
        {
            memory.Village = board.Village;
        }

        int epoch = EpochNow;
        // On a multiplayer client, do not re-post notices from the replica's PlayedSeconds.
        // The host owns the board state; clients get the authoritative board state from the host.
        if (memory.Epoch != epoch && !Authoritative)
        {
            memory.Epoch = epoch;
            memory.Posted = Post(board, epoch);
        }

        return memory;
    }

    /// <summary>
    /// The paper a board at this place would have in this epoch - a pure function of the place
    /// and the epoch, kept apart from the memory of what one actually stepped up to.
    /// </summary>
    public List<SavedTownJob> PostFor(TownBoardFeature board, int epoch) => Post(board, epoch);

    /// <summary>
    /// Adopt another keeper's paper for a place, replacing whatever this keeper had posted there.
    /// </summary>
    public void Adopt(int siteX, int siteZ, string village, int epoch, IEnumerable<SavedTownJob> notices)
    {
        SavedTownBoard board = StateOf(siteX, siteZ, village);
        board.Epoch = epoch;
        board.Posted = notices.ToList();
    }

    /// <summary>
    /// Adopt another keeper's reputation, visited flag and mayorality for a place in one go.
    /// A mayorality in a town that no longer elects is given straight back.
    /// </summary>
    public void AdoptStanding(int siteX, int siteZ, string village, int reputation, bool visited, bool mayor)
    {
        SavedTownBoard board = StateOf(siteX, siteZ, village);
        board.Reputation = Reputation.Sound(reputation);
        board.Visited = visited;
        bool wasMayor = board.Mayor;
        board.Mayor = mayor;
        // Only a seat being set can need giving back. The toast is shown only when the seat was
        // already held before this adopt, so a newly synced seat is taken back quietly.
        if (mayor)
        {
            // Announce only when the seat was already held here.
            Vacate(board, wasMayor);
        }
    }

    /// <summary>Adopt the host's full in-flight jobs ledger wholesale (multiplayer co-op sync).</summary>
    public void AdoptLedger(IEnumerable<SavedTownJob> ledger)
    {
        _ledger.Clear();
        _ledger.AddRange(ledger);
    }

    /// <summary>Host broadcast: authoritative restock epoch and time until the next restock.</summary>
    public void AdoptClock(int epoch, double restockIn)
    {
        // Rebuilds a clock that yields the host's epoch and countdown. With epoch 3, 7200 s
        // periods and 1000 s to go, this is 21600 + 6200 = 27800, so EpochNow is 3 and
        // UntilRestock is 1000. The clamp keeps a wild countdown inside the epoch.
        PlayedSeconds = epoch * RestockSeconds + (RestockSeconds - Math.Clamp(restockIn, 0.0, RestockSeconds));
    }

    public bool Taken(SavedTownJob posted) => _ledger.Any(j => j.Same(posted));

    private List<SavedTownJob> Post(TownBoardFeature board, int epoch)
    {
        IReadOnlyList<TownNeedBlueprint> pool = _needs.Live;
        var notices = new List<SavedTownJob>();
        if (pool.Count == 0)
        {
            return notices;
        }

        // The paper is seeded from the place, not from the visit, so the same board tells
        // everyone the same jobs within an epoch and a different page in the next one.
        var pool2 = new List<TownNeedBlueprint>(pool);
        // The seed holds the site and the epoch, so every reader and every keeper draws the same
        // page for one place within one epoch.
        var random = new Random(StableHash.Of(board.SiteX, board.SiteZ, epoch, 0x7B0A2D));
        // However the settings are filled in, a page asks for between 1 and 12 notices.
        int slots = Math.Clamp(_needs.Settings.Slots, 1, 12);

        List<PoiFeature>? camps = null;
        List<SettlementSite>? neighbours = null;
        // The loop stops when the pool runs dry, so a small pool or many refused needs give a page
        // shorter than the slot count.
        while (notices.Count < slots && pool2.Count > 0)
        {
            int pick = WeightedPick(pool2, random);
            TownNeedBlueprint need = pool2[pick];
            // A drawn need leaves the pool, so no need is posted twice on one page.
            pool2.RemoveAt(pick);

            // Reads that walk the world only happen when they are asked for.
            if (need.Kind == TownNeedKind.ClearPoi)
            {
                // Camps are gathered once per page, and only when a clearing need is drawn.
                camps ??= NearestCamps(board);
            }

            if (need.Kind == TownNeedKind.Deliver)
            {
                neighbours ??= NeighbourVillages(board);
            }

            SavedTownJob? job = Resolve(need, board, random, camps, neighbours);
            if (job is not null)
            {
                notices.Add(job);
            }
        }

        return notices;
    }

    private static int WeightedPick(List<TownNeedBlueprint> pool, Random random)
    {
        // A weight of zero or less still counts as 1, so every live need can be drawn. With
        // weights 3, 0 and 5 the total is 9. A roll of 0 to 2 picks the first, 3 picks the second,
        // and 4 to 8 picks the third.
        int total = pool.Sum(n => Math.Max(1, n.Weight));
        int roll = random.Next(total);
        for (int i = 0; i < pool.Count; i++)
        {
            roll -= Math.Max(1, pool[i].Weight);
            if (roll < 0)
            {
                return i;
            }
        }

        // This keeps the result a valid index for any roll.
        return pool.Count - 1;
    }

    /// <summary>
    /// Turn one need into a posting the player could actually take. Returns null when there is
    /// nothing to play it from, so a board with no neighbours and no camps in reach is just a
    /// shorter page rather than one pointing nowhere.
    /// </summary>
    private SavedTownJob? Resolve(TownNeedBlueprint need, TownBoardFeature board, Random random,
        List<PoiFeature>? camps, List<SettlementSite>? neighbours)
    {
        var job = new SavedTownJob
        {
            Need = need.Id,
            Kind = need.Kind,
            VillageX = board.SiteX,
            VillageZ = board.SiteZ,
            Village = board.Village,
            Amount = Math.Max(1, need.Amount),
            RewardCoins = Math.Max(0, need.RewardCoins),
            RewardReputation = Math.Max(0, need.RewardReputation),
            Target = need.Target,
            Title = need.Name
        };

        switch (need.Kind)
        {
            case TownNeedKind.Cull:
                // The parse ignores case, and the target is rewritten to the enum's own spelling
                // so later matching sees one form.
                if (!Enum.TryParse(need.Target, true, out MobSpecies species))
                {
                    return null;
                }

                job.Target = species.ToString();
                job.TargetName = species.ToString().ToUpperInvariant();
                break;

            case TownNeedKind.Contribute:
                if (!Enum.TryParse(need.Target, true, out ForgeMaterial material))
                {
                    return null;   // a typo'd material must not post an unfillable job
                }
                // The material has to be offered at this board's village tier, or the need is
                // skipped.
                if (!RingGear.MaterialOffered(material, VillageTiers.Of(board.SiteX, board.SiteZ)))
                {
                    return null;   // not worked at (or stocked) where this board stands
                }
                job.Target = material.ToString();
                job.TargetName = ForgeMaterials.Get(material).Display.ToUpperInvariant();
                break;

            case TownNeedKind.ClearPoi:
                if (camps is not { Count: > 0 } mine)
                {
                    return null;
                }

                // The shared random is only drawn from for clearings and deliveries. This keeps
                // the order of draws tied to the order the needs came out.
                PoiFeature camp = mine[random.Next(mine.Count)];
                job.PlaceX = camp.SiteX;
                job.PlaceZ = camp.SiteZ;
                job.PlaceName = camp.Blueprint.Name.Length > 0 ? camp.Blueprint.Name.ToUpperInvariant() : "THE CAMP";
                job.TargetName = job.PlaceName;
                // One clearing finishes it.
                job.Amount = 1;
                break;

            case TownNeedKind.Deliver:
                if (neighbours is not { Count: > 0 } nearby)
                {
                    return null;
                }

                SettlementSite there = nearby[random.Next(nearby.Count)];
                job.PlaceX = there.X;
                job.PlaceZ = there.Z;
                job.PlaceName = there.Name.ToUpperInvariant();
                job.TargetName = job.PlaceName;
                job.Amount = 1;
                break;
        }

        if (job.Title.Length == 0)
        {
            job.Title = DefaultTitle(job);
        }

        return job;
    }

    private static string DefaultTitle(SavedTownJob job) => job.Kind switch
    {
        TownNeedKind.Cull => "Cull the " + job.TargetName,
        TownNeedKind.Contribute => job.TargetName + " for the Town",
        TownNeedKind.ClearPoi => "Clear Out the Camp",
        _ => "Carry the Post",
    };

    /// <summary>
    /// Set by the host: true means a camp is already held, so <see cref="NearestCamps"/> no
    /// longer offers it as a clearing target.
    /// </summary>
    public Func<PoiFeature, bool>? Holds { get; set; }

    private List<PoiFeature> NearestCamps(TownBoardFeature board)
    {
        const int reach = CampReach;
        _world.Generator.Features.Collect(new RectI(
            board.SiteX - reach, board.SiteZ - reach, board.SiteX + reach, board.SiteZ + reach), _campScratch);
        // The four nearest camps with spawners that nobody already holds.
        return _campScratch.OfType<PoiFeature>()
            .Where(p => p.Blueprint.Spawners.Count > 0 && Holds?.Invoke(p) != true)
            .OrderBy(p => (long)(p.SiteX - board.SiteX) * (p.SiteX - board.SiteX)
                        + (long)(p.SiteZ - board.SiteZ) * (p.SiteZ - board.SiteZ))
            .Take(4)
            .ToList();
    }

    /// <summary>
    /// The villages a post could be carried to - never the one the board stands in. Read from
    /// the world: every settlement already carries its neighbours.
    /// </summary>
    private List<SettlementSite> NeighbourVillages(TownBoardFeature board)
    {
        SettlementSites sites = _world.Generator.Settlements;
        SettlementSite? here = sites.SiteAt(board.SiteX, board.SiteZ);
        if (here is not { } home)
        {
            return new List<SettlementSite>();
        }

        var reach = new List<SettlementSite>();
        sites.NeighboursOf(home, reach);
        sites.ProposersOf(home, reach);
        // The board's own site is dropped and duplicates from the two lists are merged. Sorting by
        // X then Z fixes the order, so the seeded draw picks the same village whatever order the
        // world listed them in.
        return reach
            .Where(s => s.X != home.X || s.Z != home.Z)
            .GroupBy(s => (s.X, s.Z))
            .Select(g => g.First())
            .OrderBy(s => s.X)
            .ThenBy(s => s.Z)
            .ToList();
    }

    /// <summary>
    /// Put a notice on the player's own road. Refused once taken - there is no doing the same
    /// thing twice at once, and the ledger is the memory of it.
    /// </summary>
    public bool Accept(SavedTownJob posted)
    {
        if (Taken(posted))
        {
            return false;
        }

        // The ledger holds its own copy with progress reset. Work counted against it does not show
        // on the posted notice, and Taken still matches it through Same.
        SavedTownJob held = posted.Copy();
        // A kill that happened while the page was being read does not count for a contract the
        // player only just took - it has to be found again.
        held.Progress = 0;
        _ledger.Add(held);
        Announce?.Invoke("TAKEN ON - " + held.Title.ToUpperInvariant());
        return true;
    }

    /// <summary>Take a contract off one's own page.</summary>
    public bool Abandon(SavedTownJob job)
    {
        int at = _ledger.FindIndex(j => j.Same(job));
        if (at < 0)
        {
            return false;
        }

        _ledger.RemoveAt(at);
        Announce?.Invoke("JOB GIVEN UP");
        return true;
    }

    /// <summary>Hand over the stuff a delivery job still wants, from what the player is carrying.</summary>
    public int Contribute(Core.Player player, SavedTownJob job)
    {
        // Only a gathering job is handed over.
        if (job.Kind != TownNeedKind.Contribute || job.Complete)
        {
            return 0;
        }

        if (!Enum.TryParse(job.Target, true, out ForgeMaterial material))
        {
            return 0;
        }

        // Only what is both still wanted and carried is given. With Amount 10, Progress 4 and 3
        // carried, give is 3.
        int give = Math.Min(job.Amount - job.Progress, player.MaterialCount(material));
        // When the spend fails, progress is left untouched.
        if (give <= 0 || !player.TrySpendMaterial(material, give))
        {
            return 0;
        }

        job.Progress += give;
        Announce?.Invoke(job.Complete ? job.TargetName + " DELIVERED IN FULL" : $"{job.Progress} OF {job.Amount} {job.TargetName}");
        return give;
    }

    /// <summary>Hand in a finished job and pay for it.</summary>
    public bool TurnIn(Core.Player player, SavedTownJob job)
    {
        int at = _ledger.FindIndex(j => j.Same(job));
        if (at < 0)
        {
            return false;
        }

        SavedTownJob held = _ledger[at];
        if (!held.Complete)
        {
            return false;
        }

        // The job leaves the ledger before any payment, so a second TurnIn of the same job finds
        // nothing and pays nothing.
        _ledger.RemoveAt(at);
        player.GiveCoins(held.RewardCoins);

        (int X, int Z) key = (held.VillageX, held.VillageZ);
        if (!_boards.TryGetValue(key, out SavedTownBoard? board))
        {
            board = new SavedTownBoard { X = held.VillageX, Z = held.VillageZ, Village = held.Village };
            _boards[key] = board;
        }

        board.Reputation = Reputation.Plus(board.Reputation, held.RewardReputation);
        // Taking the notice off the posted page stops it being taken again in the same epoch.
        board.Posted.RemoveAll(p => p.Same(held));   // the notice comes off the board
        Announce?.Invoke($"{held.RewardCoins} COINS - {held.Village.ToUpperInvariant()} THANKS YOU");
        return true;
    }

    /// <summary>
    /// What a cleared place is worth, by how many mobs were still in it when it fell, credited
    /// to the nearest charted town. Null when no mobs were left or no town is near.
    /// </summary>
    /// <param name="mobs">How many belonged to the place when it fell.</param>
    public (string Village, int X, int Z, float Points)? OnPlaceCleared(int worldX, int worldZ, int mobs)
    {
        if (mobs <= 0 || _world.Generator.Settlements.Nearest(worldX, worldZ, 6) is not { } site)
        {
            return null;
        }

        var board = StateOf(site.X, site.Z, site.Name);
        Bank(board, mobs * PointsPerMobCleared);
        // The points returned are the raw credit, not the whole points this call actually added.
        return (site.Name, site.X, site.Z, mobs * PointsPerMobCleared);
    }

    /// <summary>
    /// Credit a fractional amount of standing to a town, keeping the remainder so fractions add
    /// up over several credits.
    /// </summary>
    internal static void Bank(SavedTownBoard board, float points)
    {
        // Fractions carry over between credits. With a remainder of 0.5 and 3 mobs at 0.5 each,
        // pot is 2.0, so 2 whole points are added and the remainder becomes 0.
        float pot = board.ReputationRemainder + points;
        int whole = (int)MathF.Floor(pot);
        board.Reputation = Reputation.Plus(board.Reputation, whole);
        board.ReputationRemainder = pot - whole;
    }

    /// <summary>
    /// Credit standing to a town for work settled elsewhere. Nothing happens for zero or less.
    /// </summary>
    public void OnJobDone(int siteX, int siteZ, string village, int reputation)
    {
        if (reputation <= 0)
        {
            return;
        }

        var board = StateOf(siteX, siteZ, village);
        board.Reputation = Reputation.Plus(board.Reputation, reputation);
    }

    /// <summary>
    /// Credit standing to a town for a mayor's work there. Nothing happens for zero or less.
    /// </summary>
    public void OnMayorWork(int siteX, int siteZ, string village, int points)
    {
        if (points <= 0)
        {
            return;
        }

        var board = StateOf(siteX, siteZ, village);
        board.Reputation = Reputation.Plus(board.Reputation, points);
    }

    /// <summary>
    /// A person's own jobs: resolve each named need against the current world (as the board
    /// does), stamp them with the offerer's name and return them.
    /// </summary>
    public List<SavedTownJob> PersonJobs(string offeredBy, IEnumerable<string> needIds, SettlementSite site)
    {
        var notices = new List<SavedTownJob>();
        var board = new TownBoardFeature(site.Name, site.X, site.Z, site.X, site.Z, 0, null);
        // The offerer's name goes into the seed, so two people in the same town and epoch draw
        // differently.
        var random = new Random(StableHash.Of(site.X, site.Z, EpochNow, StableHash.Of(offeredBy)));

        List<PoiFeature>? camps = null;
        List<SettlementSite>? neighbours = null;
        foreach (string id in needIds)
        {
            TownNeedBlueprint? need = _needs.Find(id);
            if (need is null || !need.Enabled)
            {
                continue;
            }

            if (need.Kind == TownNeedKind.ClearPoi)
            {
                camps ??= NearestCamps(board);
            }

            if (need.Kind == TownNeedKind.Deliver)
            {
                neighbours ??= NeighbourVillages(board);
            }

            SavedTownJob? job = Resolve(need, board, random, camps, neighbours);
            if (job is not null)
            {
                job.OfferedBy = offeredBy;
                notices.Add(job);
            }
        }

        return notices;
    }

    private static int Stable(string text)
    {
        uint hash = 0x811C9DC5u;
        foreach (char c in text)
        {
            hash = (hash ^ char.ToLowerInvariant(c)) * 0x01000193u;
        }

        return (int)hash;
    }

    // ══════════════════════════════════════════════════════════════════
    // ── The mayor's chair (standing to be elected, and the ballot)
    // ══════════════════════════════════════════════════════════════════

    /// <summary>
    /// The town that takes the ballot for a position: the site the point falls in, else the
    /// nearest site.
    /// </summary>
    private SettlementSite? TownAt(int worldX, int worldZ)
    {
        return _world.Generator.Settlements.SiteAt(worldX, worldZ)
            ?? _world.Generator.Settlements.Nearest(worldX, worldZ, 6);
    }

    /// <summary>The outcome of asking the town for the seat.</summary>
    public readonly record struct Election(Ballot Outcome, string Village, int Percent, float Odds);

    public enum Ballot { Won, Lost, TooSoon, NotPopular, AlreadyMayor, NoTown, NotElectable }

    /// <summary>
    /// Stand for mayor where you stand: take the town's ballot, once per season. A lost
    /// election still takes the season's shot — the board has to restock before the town is
    /// asked again.
    /// </summary>
    /// <param name="worldX">Where the player is.</param>
    /// <param name="worldZ">Where the player is.</param>
    /// <param name="roll">A number in [0, 1).</param>
    public Election Stand(int worldX, int worldZ, float roll)
    {
        if (TownAt(worldX, worldZ) is not { } town)
        {
            return new Election(Ballot.NoTown, "", 0, 0f);
        }

        // The no-election check comes before any board is made, so asking a no-election town
        // leaves no new record behind.
        if (NoElection(town.X, town.Z))
        {
            // A place that keeps its own mayor has no ballot to offer; give back a seat still
            // on the record, with no odds.
            SavedTownBoard? held = _boards.GetValueOrDefault((town.X, town.Z));
            if (held is not null)
            {
                Vacate(held);
            }

            return new Election(Ballot.NotElectable, town.Name, 0, 0f);
        }
        SavedTownBoard board = StateOf(town.X, town.Z, town.Name);

        int percent = PercentAt(town.X, town.Z);
        float odds = Reputation.MayorOdds(percent);
        if (board.Mayor)
        {
            return new Election(Ballot.AlreadyMayor, town.Name, percent, odds);
        }

        if (!Reputation.MayStand(percent))
        {
            return new Election(Ballot.NotPopular, town.Name, percent, odds);
        }

        if (board.ElectionEpoch == EpochNow)
        {
            return new Election(Ballot.TooSoon, town.Name, percent, odds);
        }

        // The epoch is stamped before the roll, so a lost ballot still uses up the season.
        board.ElectionEpoch = EpochNow;
        // The player wins when the roll is below the odds. At odds 0.4, a roll of 0.39 wins and
        // 0.4 loses.
        if (roll >= odds)
        {
            return new Election(Ballot.Lost, town.Name, percent, odds);
        }

        board.Mayor = true;
        MayorSeated?.Invoke(town.X, town.Z, town.Name);
        return new Election(Ballot.Won, town.Name, percent, odds);
    }

    /// <summary>
    /// Stand where the podium is, with a random roll for the seat.
    /// </summary>
    public Election Stand(Vector3 podiumAt)
        => Stand((int)MathF.Floor(podiumAt.X), (int)MathF.Floor(podiumAt.Z), (float)_ballot.NextDouble());

    private readonly Random _ballot = new();

    /// <summary>What the podium says, read off the town's own standing where it stands.</summary>
    public string PodiumPrompt(int worldX, int worldZ)
    {
        if (TownAt(worldX, worldZ) is not { } town)
        {
            return "";
        }

        if (NoElection(town.X, town.Z))
        {
            return OwnMayorLine;
        }

        if (MayorOf(town.X, town.Z))
        {
            return "YOU ARE MAYOR OF " + town.Name.ToUpperInvariant();
        }

        int percent = PercentAt(town.X, town.Z);
        if (!Reputation.MayStand(percent))
        {
            return $"THE BALLOT OPENS AT 50% - YOU ARE AT {percent}%";
        }

        int? tried = _boards.GetValueOrDefault((town.X, town.Z))?.ElectionEpoch;
        if (tried == EpochNow)
        {
            return "THIS TOWN HAS VOTED - WAIT FOR THE NOTICES TO CHANGE";
        }

        return $"STAND FOR MAYOR - {Reputation.MayorOdds(percent):P0} CHANCE  E";
    }

    /// <summary>True if <see cref="Stand(int, int, float)"/> would take the ballot here: a town
    /// that elects, no seat held, enough standing and no ballot yet this season.</summary>
    public bool CanStand(int worldX, int worldZ)
    {
        if (TownAt(worldX, worldZ) is not { } town)
        {
            return false;
        }

        if (NoElection(town.X, town.Z))
        {
            return false;
        }

        if (MayorOf(town.X, town.Z))
        {
            return false;
        }

        if (!Reputation.MayStand(PercentAt(town.X, town.Z)))
        {
            return false;
        }

        return _boards.GetValueOrDefault((town.X, town.Z))?.ElectionEpoch != EpochNow;
    }

    /// <summary>The town's answer to a ballot, read aloud as a toast.</summary>
    public static string Says(Election election) => election.Outcome switch
    {
        Ballot.Won => election.Village.ToUpperInvariant() + " ELECTS YOU MAYOR",
        Ballot.Lost => $"{election.Village.ToUpperInvariant()} VOTED AGAINST YOU - {election.Odds:P0} WAS NOT ENOUGH",
        Ballot.TooSoon => "THIS TOWN HAS ALREADY VOTED THIS SEASON",
        Ballot.NotPopular => "YOU ARE ONLY " + Reputation.NameAt(election.Percent) + " HERE",
        Ballot.AlreadyMayor => "YOU ARE ALREADY MAYOR OF " + election.Village.ToUpperInvariant(),
        Ballot.NotElectable => OwnMayorLine,
        _ => "THERE IS NO TOWN HERE TO ELECT YOU",
    };

    /// <summary>
    /// The one line a no-election town says, from the podium and from <see cref="Says"/>.
    /// </summary>
    public const string OwnMayorLine = "THIS TOWN KEEPS ITS OWN MAYOR";

    // ══════════════════════════════════════════════════════════════════
    // ── Counting the work
    // ══════════════════════════════════════════════════════════════════

    /// <summary>A mob died; a kill by the player counts against the first matching cull.</summary>
    public void OnMobKilled(Mob mob)
    {
        if (Authoritative)
        {
            return;
        }

        // Only kills whose last attacker was the player count.
        if (mob.LastAttacker is not Core.Player)
        {
            return;
        }

        CountKill(mob.Kind.Species);
    }

    /// <summary>Count one kill of a species against the first unfinished cull for it.</summary>
    public bool CountKill(MobSpecies species)
    {
        var work = new SavedTownJob { Kind = TownNeedKind.Cull, Target = species.ToString() };
        SavedTownJob? job = FirstInLine(work);
        if (job is null)
        {
            return false;
        }

        // One kill goes to the earliest unfinished cull only, never to two jobs at once.
        job.Progress++;
        if (job.Complete)
        {
            Announce?.Invoke(job.Title.ToUpperInvariant() + " - DONE");
        }

        return true;
    }

    /// <summary>A place was cleared; it finishes the first unfinished clearing job for it.</summary>
    public void OnPoiCleared(int siteX, int siteZ)
    {
        if (Authoritative)
        {
            return;
        }

        CountClearing(siteX, siteZ);
    }

    public bool CountClearing(int siteX, int siteZ)
    {
        var work = new SavedTownJob { Kind = TownNeedKind.ClearPoi, PlaceX = siteX, PlaceZ = siteZ };
        SavedTownJob? job = FirstInLine(work);
        if (job is null)
        {
            return false;
        }

        // A clearing completes the job in one step, whatever the amount.
        job.Progress = job.Amount;
        Announce?.Invoke(job.Title.ToUpperInvariant() + " - DONE");
        return true;
    }

    /// <summary>Reaching a board finishes every post carried to its town.</summary>
    public bool DeliverAt(TownBoardFeature board)
    {
        bool delivered = false;
        foreach (SavedTownJob job in _ledger)
        {
            // Every unfinished delivery to this town is completed, not only the first.
            if (job.Kind == TownNeedKind.Deliver && !job.Complete && job.PlaceX == board.SiteX && job.PlaceZ == board.SiteZ)
            {
                job.Progress = job.Amount;
                Announce?.Invoke("THE POST IS DELIVERED TO " + board.Village.ToUpperInvariant());
                delivered = true;
            }
        }

        return delivered;
    }

    // Two jobs that a single kill or clearing would both count for.
    private static bool SameWork(SavedTownJob a, SavedTownJob b)
    {
        if (a.Kind != b.Kind)
        {
            return false;
        }

        // Deliveries and gatherings never count as the same work, so kills and clearings never
        // advance them.
        return a.Kind switch
        {
            TownNeedKind.Cull => string.Equals(a.Target, b.Target, StringComparison.OrdinalIgnoreCase),
            TownNeedKind.ClearPoi => a.PlaceX == b.PlaceX && a.PlaceZ == b.PlaceZ,
            _ => false,
        };
    }

    // Of several jobs for the same work, the one taken first is counted first.
    private SavedTownJob? FirstInLine(SavedTownJob work)
        => _ledger.FirstOrDefault(j => !j.Complete && SameWork(j, work));

    /// <summary>The unfinished job for the same work that is counted before this one, if any.</summary>
    public SavedTownJob? Ahead(SavedTownJob job)
    {
        if (job.Complete || FirstInLine(job) is not { } first)
        {
            return null;
        }

        // When this job is itself first in line, there is nothing ahead of it.
        return first.Same(job) ? null : first;
    }

    /// <summary>Run the clock, and where this keeper is not the host's replica, visit and deliver.</summary>
    public void Update(float dt, Core.Player player)
    {
        PlayedSeconds += dt;
        if (Authoritative)
        {
            return;
        }

        if (_world.Generator.Settlements.SiteAt((int)player.Position.X, (int)player.Position.Z) is { } town)
        {
            Visit(town.X, town.Z, town.Name);
        }

        TownBoardFeature? board = Reachable(player.Position);
        if (board is null)
        {
            return;
        }

        // Delivery happens just from standing within reach of a board, without reading it.
        DeliverAt(board);
    }

    /// <summary>Read aloud what a town's board would say about a job at this place.</summary>
    public static string ProgressLine(SavedTownJob job) => job.Kind switch
    {
        TownNeedKind.ClearPoi => job.Complete ? "CLEARED" : "NOT YET CLEARED",
        TownNeedKind.Deliver => job.Complete ? "DELIVERED" : "CARRY TO " + job.PlaceName,
        _ => $"{Math.Min(job.Progress, job.Amount)} / {job.Amount}",
    };

    // ══════════════════════════════════════════════════════════════════
    // ── Save and load
    // ══════════════════════════════════════════════════════════════════

    public void CaptureTo(List<SavedTownBoard> boards, List<SavedTownJob> ledger, out double played)
    {
        // These are appended to the caller's lists, and the lists are not cleared first.
        boards.AddRange(_boards.Values);
        ledger.AddRange(_ledger);
        played = PlayedSeconds;
    }

    public void RestoreFrom(IEnumerable<SavedTownBoard>? boards, IEnumerable<SavedTownJob>? ledger, double played)
    {
        _boards.Clear();
        _ledger.Clear();
        // A negative saved clock starts from zero.
        PlayedSeconds = Math.Max(0.0, played);
        foreach (SavedTownBoard board in boards ?? Array.Empty<SavedTownBoard>())
        {
            // A board saved without a page gets an empty one, so readers never meet null.
            board.Posted ??= new List<SavedTownJob>();
            board.Reputation = Reputation.Sound(board.Reputation);
            _boards[(board.X, board.Z)] = board;
        }

        foreach (SavedTownJob job in ledger ?? Array.Empty<SavedTownJob>())
        {
            _ledger.Add(job);
        }

        // A seat held in a town that no longer elects is given back at load.
        VacateReserved();
    }

    /// <summary>Drop the cached nearby boards so the next read gathers them again.</summary>
    public void ForgetNearby()
    {
        _near = new List<TownBoardFeature>();
        // The same far-off point as at construction, so the next Nearby call gathers again
        // whatever the position.
        _nearAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
    }

    public void Clear()
    {
        _boards.Clear();
        _ledger.Clear();
        PlayedSeconds = 0.0;
        // The nearby cache is reset with the rest, so boards from the old world are never handed
        // back after a clear.
        _nearAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
        _near = new List<TownBoardFeature>();
    }
}
