using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>A real town on a real wire: the same client the game runs,
/// answered by a server the check holds, with the swaps the server's edits
/// bring committed into a live world.</summary>
internal sealed class OnlineTown : IDisposable
{
    public const int Seed = 4242;
    public const string LayoutId = "large--all-buildings";

    public readonly VillageEditHarness.Standing Stood;
    public readonly TerrainGenerator Generator;
    public readonly VoxelWorld World;
    public readonly int X;
    public readonly int Z;
    public readonly OnlineSession Session;
    public readonly FakeMayorServer Server;
    public readonly OnlineMayorClient Client;
    public readonly MayorHostOnline Host;
    public readonly Player Player = new();

    /// <summary>The mayor keeper on the player's side, a mirror rather than
    /// the authority.</summary>
    public readonly MayorKeeper Mirror = new() { Authoritative = false };

    public long Millis = 1_000_000;
    public long Utc = 1_500_000_000;

    public bool Story;
    public int Heard;
    public int Swapped;
    public int NoSwap;
    public VillageSwap LastSwap;

    /// <summary>How many times the mirror reported a town changed.</summary>
    public int Changes;
    public readonly List<(int, int)> ChangedTowns = new();

    public readonly List<(MayorCall Call, int X, int Z, MayorResult Result)>
        Answers = new();

    private readonly Action<int, int> _engine;

    public OnlineTown(bool planned = true)
    {
        Stood = VillageEditHarness.Stand(Seed, LayoutId) ??
                throw new InvalidOperationException(
                    "no village near the origin of the seed");
        Generator = Stood.Generator;
        X = Stood.Site.X;
        Z = Stood.Site.Z;
        World = new VoxelWorld(null, Generator, 3);

        // Each town change refreshes tiers and raises VillageChanges, which drives the engine
        // below, so a mirror update reaches the live world.
        Mirror.TownChanged += (x, z) =>
        {
            Changes++;
            ChangedTowns.Add((x, z));
            VillageTiers.Touch();
            VillageChanges.Raise(x, z);
        };
        // Tiers are read from the mirror rather than computed on this machine.
        VillageTiers.Use(Mirror.StoredTier, 1);
        Mirror.Restored += VillageTiers.Touch;

        Session = new OnlineSession(
            new OnlineSignIn("127.0.0.1", 1, "token", "tester"),
            new RemotePlayers());
        // Joins without a network; every message goes through the check hooks that FakeMayorServer
        // installs next.
        Session.JoinForChecks();
        Server = new FakeMayorServer(Session);

        // Both clocks are fields, so a check moves time by setting Millis or Utc instead of
        // waiting.
        Client = new OnlineMayorClient(new OnlineMayorBook(() => Millis,
            () => Utc));
        Host = Client.Begin(Player, Mirror, Generator, (_, _) => Story,
            new SessionMayorWire(Session), () => "TESTER", () => Millis);
        Host.Answered += (call, x, z, result) =>
            Answers.Add((call, x, z, result));

        // Runs on each village change: builds the swap from the mirror's current edit and commits
        // it, counting calls, commits and empty swaps apart.
        _engine = (x, z) =>
        {
            Heard++;
            // A town the mirror has no record of passes a null edit.
            VillageSwap swap = Client.Swaps.Prepare(
                Generator, x, z, Mirror.Town(x, z)?.Edit);
            if (swap == null)
            {
                NoSwap++;
                return;
            }
            LastSwap = swap;
            Swapped++;
            VillageWorks.Commit(World, swap);
        };
        // VillageChanges is static, so this handler must be removed in Dispose or it keeps firing
        // into a discarded world.
        VillageChanges.Changed += _engine;

        if (planned) Plan();
    }

    /// <summary>Lay the village out on this machine, the way the host and the
    /// mirror each do for themselves.</summary>
    public void Plan() => Generator.Features.Collect(
        new RectI(X - 220, Z - 220, X + 220, Z + 220), []);

    public SettlementSite Site => Generator.Settlements.Handed(Stood.Site);

    public SettlementLayout Base =>
        SettlementLayouts.BaseLayoutOf(Site);

    public SettlementLayout Effective =>
        SettlementLayouts.LayoutOf(Site);

    /// <summary>The town's revision on the mirror.</summary>
    public int Revision => Mirror.Town(X, Z)?.Revision ?? 0;

    /// <summary>The edit a plan drawn over the effective layout would
    /// send.</summary>
    public VillageEdit Plan(Action<SettlementLayout> change,
        int revision = 0)
    {
        // Drawn over the effective layout, so earlier applied edits carry over; the proposal is
        // still measured against Base.
        SettlementLayout drawn = Effective.Copy();
        change(drawn);
        return MayorRequests.Propose(Base, drawn, X, Z, revision);
    }

    /// <summary>A draught with the church knocked down.</summary>
    public VillageEdit ChurchDown(int revision = 0) => FromDrawn(w =>
        w.Buildings.RemoveAt(w.Buildings.FindIndex(
            b => b.Structure == "church")), revision);

    /// <summary>
    /// Drawn over the base layout, like ChurchDown, so earlier edits are ignored; throws if no
    /// stall exists.
    /// </summary>
    public VillageEdit StallDown(int revision = 0) => FromDrawn(w =>
        w.Buildings.RemoveAt(w.Buildings.FindIndex(b =>
            b.Structure.StartsWith("merchant_stall",
                StringComparison.Ordinal))), revision);

    public VillageEdit FromDrawn(Action<SettlementLayout> change,
        int revision = 0)
    {
        SettlementLayout drawn = Base.Copy();
        change(drawn);
        return MayorRequests.Propose(Base, drawn, X, Z, revision);
    }

    public DeskSeat Seat(int chest = 0, long lastLevy = 0, int rate = 150,
        long seatedAt = 0) => new()
    {
        SiteX = X, SiteZ = Z, Chest = chest, LastLevy = lastLevy,
        SeatedAt = seatedAt, Rate = rate
    };

    public TownBookEntry Entry(bool playerMayor = true, string mayor = "TESTER",
        int tier = 1, int revision = 0) => new()
    {
        SiteX = X, SiteZ = Z, PlayerMayor = playerMayor,
        Mayor = playerMayor ? mayor : "", Tier = (byte)tier,
        Revision = revision
    };

    /// <summary>One frame the way the game runs it: take what arrived, then
    /// tick, with a hook on each seat edge the client reports.</summary>
    public void Frame(Action<bool, int, int> seatNews = null)
    {
        // Arrived words are taken before the tick, so anything Say sent is seen in this same
        // frame.
        Client.TakeWords(Session);
        Client.Tick(seatNews, true);
    }

    public bool Until(Func<bool> condition, int milliseconds = 40_000,
        Action<bool, int, int> seatNews = null)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        // Frames run for up to 40 seconds of real time by default, each followed by a 5 ms sleep,
        // so the session's own threads get time to deliver.
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Frame(seatNews);
            // The condition is checked after each frame, so a condition already true still runs
            // one frame first.
            if (condition()) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    public List<(MayorCall, int, int, MayorResult)> TakeAnswers()
    {
        // Copied before clearing, so answers arriving later land in a fresh batch.
        List<(MayorCall, int, int, MayorResult)> taken = Answers.ToList();
        Answers.Clear();
        return taken;
    }

    public void Dispose()
    {
        // Unhooked first, so no change raised during teardown commits into this world.
        VillageChanges.Changed -= _engine;
        Client.Forget();
        Session.Dispose();
        // Clears the static tier state installed in the constructor, so the next town starts
        // without it.
        VillageTiers.Clear();
    }
}
