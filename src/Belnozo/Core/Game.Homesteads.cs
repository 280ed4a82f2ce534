using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed unsafe partial class Game : IDisposable
{
    #region _RC
    #region __Install

    private void InstallHomesteads(VoxelWorld world)
    {
        var installed = HomesteadWorks.Install(world.Generator, _homesteads.Snapshot.Records, ResolverForHomesteads());
        if (installed.Laid > 0) Console.WriteLine($"Homesteads: {installed.Laid} laid, {installed.Squares} squares kept clear of the wilds' places.");
    }

    // Which page the deed book opens to: the land page when standing at a land's own desk, on a
    // reopen the office itself asked for, or when there are holdings but no saved homes.
    private void HomesteadOfficeOpened()
    {
        var rows = LandRowsNow();
        // One row at its own desk is enough to open on the land page.
        bool atTheLand = rows.Any(r => r.AtOwnDesk);
        bool reopen = _reopenOnLand;
        // The reopen flag is used once and cleared, so only the next opening after a rename lands
        // on the land page.
        _reopenOnLand = false;
        _properties.SetLand(rows, _homesteads.Owed, _player.MaterialCount(ForgeMaterial.Stone),
            OnlineVisitorOf(), atTheLand || reopen || (!_homes.Deeds.Any() && rows.Count > 0));
    }

    /// <summary>A deed bought from a villager who sells them: refused during a scripted fight,
    /// sent to the host when online, otherwise bought here and answered in the dialogue.</summary>
    private void OnDeedRequested(Villager person)
    {
        if (!LandDeeds.SoldBy(person.TypeId)) return;
        if (ScriptedFightOn) { _dialogue.Said("NOT NOW - THE FIGHT IS ON", false); return; }
        if (Online)
        {
            // Only a server whose rules open land claims takes the ask; otherwise say so.
            var counted = false;
            if (HomesteadBook.Current.OnlineOpen) OnlineBuyDeed(person, ref counted);
            if (!counted) _dialogue.Said("LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET", false);
            return;
        }
        var sale = LandDeeds.Buy(_player, _items, out _, out int paid);
        if (sale == DeedSale.Bought) Sfx.Play("coins", 1f, 1f);
        _dialogue.Said(LandDeeds.Says(sale, paid, _player), sale == DeedSale.Bought);
    }

    // On a server: the deed ask goes to the host through the session, and the reply comes back later.
    private void OnlineBuyDeed(Villager person, ref bool handled)
    {
        var session = _online;
        if (session is null) return;
        var seq = session.SendHomestead(new HsAsk { Kind = HsAskKind.BuyDeed, Who = OnlineShopLink.Ref(person) });
        // A zero sequence means nothing was sent, so no reply is awaited and the talk sequence
        // keeps its old value.
        if (seq == 0) return;
        _onlineTalkSeq = seq;
        handled = true;
    }

    /// <summary>The land levy and the estate income at the counter: collect what is owed and tell
    /// how the account stands now; online the ask goes to the host first.</summary>
    private void OnOwedRequested(Villager person)
    {
        if (!LandDeeds.SoldBy(person.TypeId)) return;
        if (ScriptedFightOn) { _dialogue.Said("NOT NOW - THE FIGHT IS ON", false); return; }
        if (Online) { OnlineCollectAt(person); return; }
        var (paid, line) = HomesteadOffice.Collect(HomesteadHostNow);
        if (!paid.Bag.IsNone) Sfx.Play("coins", 0.8f, 1f);
        _dialogue.Said(line, !paid.Bag.IsNone);
        _homesteadSaveDue = true;
    }

    /// <summary>
    /// Wires the properties page and the homestead screen: rename, give up, give up a square,
    /// collect, put stone by, closing on a hit, and the edit and balloon routes.
    /// </summary>
    private void HomesteadsBuilt()
    {
        _properties.RenameRequested += id =>
        {
            var rec = _homesteads.Get(id);
            if (rec is null) return;
            // The office reopens on the land page once the rename form is done.
            _reopenOnLand = true;
            CloseScreen();
            _homestead.OpenRename(id, rec.Name);
            OpenScreen(Screen.Homestead);
        };
        _homestead.RenameCancelled += () =>
        {
            CloseScreen();
            OpenBench(BenchKind.Office);
        };
        _homestead.RenameDone += (id, name) =>
        {
            var used = Online ? OnlineLandAsk(HsAskKind.Rename, id, name)
                : HomesteadOffice.Rename(HomesteadHostNow, id, name);
            Told(used.Line);
            if (used.Ok) _homesteadSaveDue = true;
            CloseScreen();
            OpenBench(BenchKind.Office);
        };
        _properties.GiveUpRequested += id =>
        {
            if (Online) { RefreshLandPage(OnlineLandAsk(HsAskKind.Relinquish, id).Line); return; }
            var gave = HomesteadOffice.Relinquish(HomesteadHostNow, id);
            if (gave.Ok) { _homesteadLaying.Enqueue(PrepareHomesteadRemoval(id)); _homesteadSaveDue = true; }
            RefreshLandPage(gave.Line);
        };
        _properties.GiveUpSquareRequested += (id, i, j) =>
        {
            if (Online) { RefreshLandPage(OnlineLandAsk(HsAskKind.GiveUpSquare, id, "", i, j).Line); return; }
            // checked makes a square index outside the short range throw instead of wrapping to
            // another square.
            var gave = HomesteadOffice.GiveUpSquare(HomesteadHostNow, id, new Lattice(checked((short)i), checked((short)j)));
            if (gave.Ok) { _homesteadLaying.Enqueue(PrepareHomestead(gave.Record!)); _homesteadSaveDue = true; }
            RefreshLandPage(gave.Line);
        };
        _properties.CollectRequested += () =>
        {
            if (Online) { RefreshLandPage(OnlineLandAsk(HsAskKind.Collect).Line); return; }
            var line = HomesteadOffice.Collect(HomesteadHostNow).Item2;
            _homesteadSaveDue = true;
            RefreshLandPage(line);
        };
        _properties.PutStoneByRequested += () =>
        {
            if (Online) { RefreshLandPage(OnlineLandAsk(HsAskKind.PutStoneBy).Line); return; }
            var line = HomesteadOffice.PutStoneBy(HomesteadHostNow).Item2;
            _homesteadSaveDue = true;
            RefreshLandPage(line);
        };
        // A hit closes the homestead screen, unless the edit pass takes it.
        _player.Hurt += _ =>
        {
            // When the edit pass takes the hit, the screen stays open.
            if (_screen == Screen.Homestead && _homestead.IsOpen && _homestead.WoundedInEdit()) return;
            if (_screen == Screen.Homestead && _homestead.IsOpen) CloseScreen();
        };
        _hud.LandCard = _landCard;
        WireHomesteadEdit();
        WireHomesteadBalloon();
    }

    /// <summary>The balloon line: hiring from the properties page, a moved station relaid and
    /// saved, the map's homestead stops, and the travel stations for the current world only.</summary>
    private void WireHomesteadBalloon()
    {
        _properties.HireRequested += HireABalloonist;
        _homestead.StationMoved += record =>
        {
            _homesteadLaying.Enqueue(PrepareHomestead(record));
            _homesteadSaveDue = true;
            Sfx.Play("pickup", 0.6f, 1f);
        };
        _map.HomesteadStops = LandStopsNow;
        TravelKeeper.StationsOfTheGame = generator =>
            ReferenceEquals(generator, _world?.Generator) ? BalloonStationsNow()
                : Array.Empty<HomesteadStation>();
    }

    // Leaving the homestead or properties screen clears the pending save time.
    private void HomesteadClosed(Screen screen)
    {
        // A zero save time means no save is pending.
        if (screen == Screen.Homestead || screen == Screen.Properties) _homesteadSaveAt = 0;
    }

    private void TickHomesteadWorks(float dt)
    {
        _homesteadRetells.Tick(dt, again => _lodField?.InvalidateArea(again));
    }
    #endregion
    #region __World

    // Offline the keeper is authoritative; online the host is.
    private void BeginHomesteads()
    {
        // The keeper is replaced and the queue and flags cleared, so nothing from a previous world
        // is laid or saved in the new one.
        _homesteads = new HomesteadKeeper { Authoritative = !Online };
        _homesteadLaying.Clear();
        _homesteadGroundWait = false;
        _homesteadSaveDue = false;
        _homesteadOwedPaid = false;
    }

    private void CaptureHomesteads(SaveData data)
    {
        _homesteads.CaptureTo(data.Homesteads, data.HomesteadPlans, out var owed, out int heldMost);
        data.HomesteadOwed = owed;
        data.HomesteadsHeldMost = heldMost;
    }

    private void RestoreHomesteads(SaveData save)
    {
        _homesteads.RestoreFrom(save.Homesteads, save.HomesteadPlans, save.HomesteadOwed,
            save.HomesteadsHeldMost);
    }
    #endregion
    #region ___Map

    /// <summary>
    /// The homesteads' pins, as the map carries them: founder centre, name, owner, square count,
    /// and whether the record belongs to the given account.
    /// </summary>
    private IReadOnlyList<MapHomestead> HomesteadMarks()
    {
        if (_homesteads is null) return Array.Empty<MapHomestead>();
        // Passing 0 as the account means no pin is marked as the player's own unless a record's
        // owner is 0.
        return MarksOf(_homesteads.Snapshot.Records, HomesteadBook.Current.Span, 0);
    }

    internal static IReadOnlyList<MapHomestead> MarksOf(IEnumerable<HomesteadRecord> records, int span, long me)
    {
        // The pin sits at the founder corner plus half the span, so a span of 48 puts it 24 voxels
        // in on both axes; odd spans round down, so 49 also gives 24.
        int half = span / 2;
        return [.. records.Select(r => new MapHomestead(r.FounderX + half, r.FounderZ + half,
            r.Name, r.OwnerName, r.Squares.Count, r.Owner == me))];
    }
    #endregion
    #region __Placement

    private void HomesteadPlansFound(ref IPlanResolver plans)
    {
        _homesteads.PlanSource = HomesteadPlanOnTheShelf;
        // Interlocked.Exchange returns the old flag, so the PlanKept handler is attached at most
        // once, however many resolvers are built.
        if (Interlocked.Exchange(ref _homesteadPlanKeptWired, 1) == 0)
            _buildingForge.PlanKept += HomesteadPlanKept;
        plans = new HomesteadPlanResolver(_player, HomesteadHostNow.Account, () => _homesteads.Snapshot.Plans,
            area => HomesteadSky.KeelOver(_world.Generator, area), SyncHomesteadPlans);
    }

    /// <summary>The plan resolver for homestead work: the shipped plans with the account's own
    /// plans wired in.</summary>
    private IPlanResolver ResolverForHomesteads() { IPlanResolver r = ShippedPlans.Instance; HomesteadPlansFound(ref r); return r; }
    #endregion
    #region ___Pool

    // Preparing runs in a background task against the current generator; applying happens on
    // this thread.
    internal Task<HomesteadWorks.Prepared> PrepareHomestead(HomesteadRecord record)
    {
        // The generator and resolver are read on this thread before Task.Run, so the task keeps
        // working against them even if the world changes meanwhile.
        var generator = _world.Generator;
        var plans = ResolverForHomesteads();
        return Task.Run(() => HomesteadWorks.Prepare(generator, record, plans));
    }

    internal Task<HomesteadWorks.Prepared> PrepareHomesteadRemoval(string id)
    {
        var generator = _world.Generator;
        // int.MaxValue is passed as the removal's limit so nothing caps it.
        return Task.Run(() => HomesteadWorks.PrepareRemoval(generator, id, int.MaxValue));
    }

    internal HomesteadWorks.Done ApplyHomestead(HomesteadWorks.Prepared prepared)
    {
        // A prepared result that no longer fits the current generator comes back null and is
        // logged and skipped with an empty Done instead of being committed.
        var forgotten = HomesteadWorks.Rebased(_world.Generator, prepared, out string why);
        if (forgotten is null)
        {
            Console.WriteLine($"Homesteads: {prepared.Id} not laid - {why}.");
            return new HomesteadWorks.Done(Array.Empty<RectI>(), 0, 0, false, why);
        }
        prepared = forgotten;
        // Bodies are only set down offline, where this keeper is authoritative.
        if (!Online) SetDownTheBodiesIn(HomesteadWorks.Changing(prepared.Swap));
        var done = HomesteadWorks.Commit(_world, prepared, null, null, area => _lodField?.InvalidateArea(area));
        // The remade ground is invalidated again over the next few seconds.
        _homesteadRetells.Add(done.Ground, 3f);
        Console.WriteLine(
            $"Homesteads: {prepared.Id} {(prepared.Removal ? "taken away" : "laid")} - {prepared.Swap.Gone.Count} " +
            $"footprints gone, {prepared.Swap.Came.Count} come; {done.Columns} columns of ground made again, " +
            $"{done.Forgotten} block edits forgotten.");
        return done;
    }

    internal bool HomesteadGroundMade() => HomesteadWorks.GroundMade(_world, _player.Position);

    // Anyone standing where something comes or goes is set down: the player, out of any vehicle
    // first, and every mob, which may be dismissed instead.
    private void SetDownTheBodiesIn(IReadOnlyList<RectI> changing)
    {
        if (changing.Count == 0) return;
        var bodies = new List<HomesteadWorks.Body>();
        if (HomesteadWorks.InsideAny(_player.Position, changing))
        {
            // The player is ejected from any vehicle before the body is recorded, so the position
            // taken is the one after leaving it.
            _vehicles.Eject(_player);
            bodies.Add(new HomesteadWorks.Body("player", _player.Position, Player.Width, Player.Height,
                _player.TeleportTo, null));
        }
        // Every mob is handed over, not just those inside; SetDownIn sorts out which ones stand in
        // a changing area.
        foreach (var mob in _entities.Mobs)
            { var m = mob; bodies.Add(new HomesteadWorks.Body("mob", m.Feet, m.Kind.Width, m.Height,
                m.PlaceFeet, () => _entities.Dismiss(m))); }
        var done = HomesteadWorks.SetDownIn(_world, changing, bodies);
        if (!done.Nobody)
            Console.WriteLine($"Homesteads: {done.Inside} bodies stood where something comes or goes - {done.SetDown} set down, {done.Removed} taken out, {done.Left} left.");
    }
    #endregion
    #region __Shot
    #region __Shot_R_Model

    internal HomesteadShotRequest? HomeShot { get; init; }

    /// <summary>Writes a shot log line stamped with the shot clock.</summary>
    private void HsSay(string line)
        => Console.WriteLine($"SHOT [{_hsClock.ToString("F1", CultureInfo.InvariantCulture)}]: {line}");
    #endregion
    #endregion
    #endregion
}
