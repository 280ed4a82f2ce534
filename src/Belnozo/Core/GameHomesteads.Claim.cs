using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ---------------- land pages --------------------------------

    // Hire one purchased balloonist: asked of the server online, through the
    // office on a local world.
    private void HireABalloonist(string id)
    {
        // Online, the server's reply line is shown, and nothing is laid or saved on this side.
        if (Online) { RefreshLandPage(OnlineLandAsk(HsAskKind.Hire, id).Line); return; }
        var outcome = HomesteadOffice.Hire(HomesteadHostNow, id,
            new HomesteadOffice.PlacementExtras { Plans = ResolverForHomesteads() });
        if (outcome.Ok)
        {
            // The change is laid now, and the world saved once it has landed.
            _homesteadLaying.Enqueue(PrepareHomestead(outcome.Record!));
            // Only a flag; TickHomesteadClaims saves after the laying queue is empty and a second
            // has passed.
            _homesteadSaveDue = true;
            Audio.Sfx.Play("coins", GravesLookAside, 1f);
        }
        RefreshLandPage(outcome.Line);
    }

    // The balloon stations of the store's records, rebuilt only when the snapshot changes.
    private System.Collections.Generic.IReadOnlyList<Belnozo.Entities.HomesteadStation> _balloonStations = [];
    private Belnozo.Entities.HomesteadSnapshot? _balloonStationsOf;

    // The player's own stops: position, stop name and home name.
    private System.Collections.Generic.IEnumerable<(int, int, string, string)> LandStopsNow()
        => BalloonStationsNow().Where(s => s.Mine)
            .Select(s => (s.X, s.Z, s.StopName, s.Name));

    private System.Collections.Generic.IReadOnlyList<Belnozo.Entities.HomesteadStation> BalloonStationsNow()
    {
        if (_homesteads is not { } store) return [];
        var snap = store.Snapshot;
        // Compared by reference, so the station list is rebuilt only when the store swaps in a new
        // snapshot object.
        if (!ReferenceEquals(snap, _balloonStationsOf))
        {
            _balloonStationsOf = snap;
            _balloonStations = snap.Records.Where(r => r.Station != null)
                .Select(r => Belnozo.Entities.HomesteadStation.Of(r, r.Station!, r.Owner == 0))
                .ToArray();
        }
        return _balloonStations;
    }

    // One of the player's saved plans, by id.
    private Belnozo.World.Homesteads.SavedPlan? HomesteadPlanOnTheShelf(string id)
        => HomesteadShelfNow().Find(id);

    // The player's own shelf. Reloaded ONLY when the shelf's folder itself changed
    // (HomesteadPlanSync.ShelfPrint).
    private Belnozo.Items.PlanShelf HomesteadShelfNow()
    {
        string print = HomesteadPlanSync.ShelfPrint(Paths.PlayerBuildings);
        // The print of the folder decides the reload; if it differs from the stored one, for
        // example after it is cleared to an empty string, the shelf loads again.
        if (_homesteadShelf == null || print != _homesteadShelfPrint)
        {
            var shelf = new Belnozo.Items.PlanShelf(Paths.PlayerBuildings, 0);
            shelf.Load();
            _homesteadShelf = shelf;
            _homesteadShelfPrint = print;
        }
        return _homesteadShelf;
    }

    // Keep the local store's records in step with the whole shelf.
    private void SyncHomesteadPlans()
    {
        if (Online || !_homesteads.Authoritative) return;
        HomesteadPlanSync.Sync(_homesteads, HomesteadShelfNow().All, null);
    }

    // A kept plan makes the cached listing stale; on a local world with homes the
    // store is synced with the shelf, the kept plan included.
    private void HomesteadPlanKept(Belnozo.World.Homesteads.SavedPlan plan)
    {
        // Clearing the stored print forces the next HomesteadShelfNow call to reload the shelf, so
        // the kept plan is picked up.
        _homesteadShelfPrint = "";
        // A local store with no records is not synced here.
        if (Online || _homesteads is not { Authoritative: true } store || store.Count == 0) return;
        HomesteadPlanSync.Sync(store, HomesteadShelfNow().All, plan);
    }

    // ===================== Claim a park ====================

    // Which home a spot is, by name.
    private string? HomesteadNameAt(Vector3 at) => _homesteads == null ? null
        : HomesteadLand.NameAt(_homesteads.Snapshot.Records,
            (int)float.Floor(at.X), (int)float.Floor(at.Z), HomesteadBook.Current.Span);

    // The claim seam over this game's own stores, made once.
    internal IHomesteadHost HomesteadHostNow => _homesteadHostBacking ??= new HomesteadHost(this);

    // What the player stands in, for the claim's first bounce.
    private ClaimFacts HomesteadFactsNow() => new(
        !_player.IsAlive,
        _player.IsSwimming,
        _player.Riding,
        _player.FlyMode,
        Napping,
        _dungeons.Inside != null,
        ScriptedFightOn,
        _player.FightHolds);

    // Obstacles inside a square: graves and the vehicles on the ground.
    private System.Collections.Generic.IReadOnlyList<Obstacle> ObstaclesIn(RectI rect)
    {
        var found = new System.Collections.Generic.List<Obstacle>();
        foreach (var grave in _graves.All)
        {
            int x = (int)float.Floor(grave.X), z = (int)float.Floor(grave.Z);
            if (rect.Contains(x, z)) found.Add(new Obstacle(x, z, ObstacleKind.Grave));
        }
        foreach (var ship in _vehicles.All)
        {
            int x = (int)float.Floor(ship.Position.X), z = (int)float.Floor(ship.Position.Z);
            if (rect.Contains(x, z)) found.Add(new Obstacle(x, z, ObstacleKind.Machine));
        }
        return found;
    }

    // A local claim: through the office, then the laying, the save, the rewards
    // and the map revealed around the new square.
    private HomesteadOffice.ClaimResult ClaimNow(SquareKey square, WildScene scene)
    {
        HomesteadOffice.ClaimResult outcome = HomesteadOffice.Claim(HomesteadHostNow, scene, square);
        if (!outcome.Ok) return outcome;
        var book = HomesteadBook.Current;
        _homesteadLaying.Enqueue(PrepareHomestead(outcome.Record!));
        _homesteadSaveDue = true;
        Audio.Sfx.Play("coins", 1f, 1f);
        Audio.Sfx.Play("level_up", GravesLookAside, 1f);
        Told(outcome.Line);
        if (outcome.PaysXp) GrantPlayXp(PlayXp.ForHomestead(_playXp.Rules));
        if (outcome.Founded) _achievements.Earn("town.homestead", _player);
        // The reveal is centred on the square and reaches about three quarters of the span plus
        // 32; for a span of 64 that is 64 × 0.72 + 32 ≈ 78.
        _explored.Reveal(new Vector3(square.MinX + book.Span / 2f, _player.Position.Y, square.MinZ + book.Span / 2f),
            book.Span * 0.72f + 32);
        return outcome;
    }

    // The land browser's rows over the player's own records: the nearest town,
    // the natural biome at the centre, and whether the player is at its desk.
    private System.Collections.Generic.IReadOnlyList<LandRow> LandRowsNow()
    {
        var book = HomesteadBook.Current;
        var rows = new System.Collections.Generic.List<LandRow>();
        foreach (var record in _homesteads.Snapshot.Records.Where(r => r.Owner == 0))
        {
            // The centre is the founder corner plus half the span, using whole-number division;
            // for a span of 33 that adds 16.
            int cx = record.FounderX + book.Span / 2, cz = record.FounderZ + book.Span / 2;
            var town = HomesteadOffice.NearestTown(_world.Generator, cx, cz, 2);
            rows.Add(HomesteadOffice.RowOf(record, book, town?.Name ?? "",
                _world.Generator.NaturalBiome(cx, cz).ToString(),
                HomesteadOffice.AtOwnDesk(record, _player.Position)));
        }
        return rows;
    }

    // Refill the open page from the store as a command changed it.
    private void RefreshLandPage(string? line)
    {
        _properties.SetLand(LandRowsNow(), _homesteads.Owed, _player.MaterialCount(ForgeMaterial.Stone), visitorOf: OnlineVisitorOf());
        _properties.Say(line);
    }

    private void TickHomesteadClaims(float dt)
    {
        // Land is open on a local world, and online where the book opens it.
        _hud.LandOpen = !Online || HomesteadBook.Current.OnlineOpen;

        // The landings, once each - a failure is logged; the record keeps it for
        // the next load.
        while (_homesteadLaying.Count > 0 && _homesteadLaying.Peek().IsCompleted)
        {
            Task<HomesteadWorks.Prepared> task = _homesteadLaying.Dequeue();
            // Each applied change starts a new wait for the ground and resets its timer to zero.
            if (task.IsCompletedSuccessfully) { ApplyHomestead(task.Result); _homesteadGroundWait = true; _homesteadGroundWaited = 0; }
            else Console.WriteLine($"Homesteads: laying a change failed - {task.Exception?.GetBaseException().Message}. It is in the record and is laid at the next load.");
        }

        // Hold until the laid ground is made, twelve seconds at most.
        if (_homesteadGroundWait)
        {
            _homesteadGroundWaited += dt;
            // The 12-second limit stops a stuck ground check from holding the save forever.
            if (HomesteadGroundMade() || _homesteadGroundWaited >= 12.0)
                _homesteadGroundWait = false;
        }

        _entities.HomesteadFence ??= HomesteadOffice.SpawnFenceFor(() => _homesteads);

        // The first tick the player can act in: what the land still owes is collected
        // once, locally.
        if (!_homesteadOwedPaid && _player.IsAlive)
        {
            _homesteadOwedPaid = true;
            if (!Online && !_homesteads.Owed.IsEmpty)
            {
                var paid = HomesteadOffice.Collect(HomesteadHostNow).Item1;
                // Whatever could not be paid stays owed and is told; the bag message appears only
                // when everything was paid.
                if (_homesteads.Owed is var left && !left.IsEmpty)
                    Told(HomesteadOffice.OwedLine(new HomesteadOffice.Goods(left.Deeds, left.Stone, left.Assets)));
                else if (!paid.Bag.IsNone) Told("YOUR LAND'S REFUNDS ARE IN YOUR BAG");
            }
        }

        _landCard.Update(LandLabelAt(_player.Position), dt);

        // A claim's or a hire's save, a second after the layings are done.
        if (_homesteadSaveDue && _screen == Screen.None && _homesteadLaying.Count == 0)
        {
            if ((_homesteadSaveAt += dt) >= 1.0)
            {
                _homesteadSaveAt = 0;
                // If the autosave fails, the flag stays set and the save is tried again a second
                // later.
                if (Autosave("HOMESTEAD", null))
                    _homesteadSaveDue = false;
            }
        }
    }

    // The HUD's land name: whose land the spot is, or none.
    private string? LandLabelAt(Vector3 at)
    {
        if (_homesteads is not { Count: > 0 } store) return null;
        var book = HomesteadBook.Current;
        string? id = store.LedgerFor(book).Snapshot().HomesteadAt(
            (int)float.Floor(at.X), (int)float.Floor(at.Z));
        var record = id == null ? null : store.Snapshot.Find(id);
        if (record == null) return null;
        // Records with an owner of 0 belong to the player; any other owner is someone else.
        return record.Owner != 0
            ? (record.OwnerName.Length > 0 ? record.OwnerName : "SOMEBODY") + "'S LAND"
            : record.Name + " - YOUR LAND";
    }
    private bool DeedInHand => LandDeeds.Is(_player.Wielded);

    // Opens the claim page. A refusal is said now and opens nothing.
    private void OpenClaim()
    {
        if (Online)
        {
            if (!HomesteadBook.Current.OnlineOpen) { Told("LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET"); return; }
            OpenOnlineClaim();
            return;
        }
        string? refusal = HomesteadOffice.MayClaimHere(HomesteadFactsNow());
        if (refusal != null) { Told(refusal); return; }
        // A local claim is checked first against what the player is doing, such as swimming,
        // riding or fighting; online this check is not made.
        _homestead.OpenClaim(new ClaimSession
        {
            Host = HomesteadHostNow,
            Extra = [new HomesteadStory(_storyCamp, null)],
            Claim = ClaimNow,
            Settled = () => _homesteadLaying.Count == 0 && !_homesteadGroundWait,
            PlaceNear = (x, z) => HomesteadOffice.NearestTown(_world.Generator, x, z, 2)?.Name ?? "",
        });
        OpenScreen(Screen.Homestead);
    }
}
