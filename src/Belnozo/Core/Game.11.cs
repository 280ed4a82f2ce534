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

    /// <summary>The edit route: the properties page opens the edit pass, and closing the
    /// homestead screen hands the camera back.</summary>
    private void WireHomesteadEdit()
    {
        _properties.EditRequested += OpenHomesteadEdit;
        _homestead.CloseRequested += GiveBackTheCamera;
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
    #region _R_Init

    // Homesteads: the book of rules is loaded and adopted, the quest forge shares it, the
    // homestead screen is built, and the dialogue's deed and owed asks are wired.
    private void InitHomesteads()
    {
        _homesteadBook = HomesteadBook.In(Paths.TownNeeds);
        _homesteadBook.Load();
        HomesteadBook.Adopt(_homesteadBook.Rules);
        _questForge.HomesteadBook = _homesteadBook;
        _homestead = new HomesteadScreen(_widgets);
        _homestead.CloseRequested += CloseScreen;
        _dialogue.DeedRequested += person => OnDeedRequested(person);
        _dialogue.OwedRequested += person => OnOwedRequested(person);
        HomesteadsBuilt();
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
    #region __Tick

    private void TickHomesteads(float dt)
    {
        TickHomesteadWorks(dt);
        TickHomesteadClaims(dt);
    }
    #endregion
    #region __Ui

    // The land offer on the shopkeeper dialogue: whether claims are open, the deed's price,
    // whether anything is owed, and - offline - whether this is a mayor's assistant in a village
    // with a mayor.
    private DialogueScreen.LandCounter LandCounterFor(Villager person)
    {
        // Offline the counter is always treated as open; online only when the server's rules open
        // claims.
        bool authoritative = !Online || HomesteadBook.Current.OnlineOpen;
        int price = LandDeeds.PriceOf(_items.Find("land_deed"));
        bool said = _homesteads is { Snapshot.Owed.IsEmpty: false };
        bool owes = string.Equals(person.TypeId, "mayor_assistant", StringComparison.OrdinalIgnoreCase)
            && !Online && _boards.MayorOf(person.Site.Item1, person.Site.Item2);
        return new DialogueScreen.LandCounter(authoritative, price, said, owes);
    }

    internal void WireDeedDialogue()
    {
        // Land deeds are ensured only while no counter is wired, so this runs once before LandOf
        // is set.
        if (_dialogue.LandOf is null) _items.EnsureLandDeeds();
        _dialogue.LandOf ??= LandCounterFor;
    }
    #endregion
    #region __Edit

    /// <summary>Hands the camera's aim from before the edit pass back to the camera.</summary>
    private void GiveBackTheCamera()
    {
        if (_editCameraWas is { } was) { _camera.Yaw = was.Yaw; _camera.Pitch = was.Pitch; }
        _editCameraWas = null;
    }

    private void OpenHomesteadEdit(string id)
    {
        if (Online && !HomesteadBook.Current.OnlineOpen)
        { Told("LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET"); return; }
        var rec = _homesteads.Get(id);
        // Only the current account's own record can be edited; anything else returns without a
        // message.
        if (rec is null || rec.Owner != HomesteadHostNow.Account) return;
        if (ScriptedFightOn || _player.FightHolds) { Told("NOT NOW - THE FIGHT IS ON"); return; }
        if (!HomesteadOffice.AtOwnDesk(rec, _player.Position)) { Told("EDITING IS DONE AT THE LAND'S OWN DESK"); return; }
        string? cannot = Online ? OnlineEditNotReady(rec) : null;
        if (cannot is not null) { Told(cannot); return; }
        var session = Online ? OnlineEditSession(id) : new EditSession
        {
            Host = HomesteadHostNow,
            Id = id,
            Arrange = (revision, plan) => ArrangeNow(id, revision, plan),
            BuildStrokes = StrokesFor,
            Extras = new HomesteadOffice.PlacementExtras { Plans = ResolverForHomesteads() },
            Settled = () => _homesteadLaying.Count == 0 && !_homesteadGroundWait,
        };
        CloseScreen();
        _homestead.OpenEdit(session, new RealView(true, key => _keyboard.IsKeyPressed(key),
            (x, y, z) => SolidAt(x, y, z)));
        OpenScreen(Screen.Homestead);
        // The leash is set straight away so the first frame is already held to the player's disc.
        if (_homestead.RealCamera is { } pass) pass.Leash = EditLeash();
    }

    private bool SolidAt(int x, int y, int z) =>
        _world.IsLoaded(x, y, z) && Blocks.IsSolid(_world.GetBlock(x, y, z));

    /// <summary>The edit pass's movement disc: centred on the player, as far as the loaded
    /// world reaches.</summary>
    private (float X, float Z, float Radius) EditLeash()
        => (_player.Position.X, _player.Position.Z, (_world.RenderRadius + 1) * 32);

    private bool EditHidesTheClouds(float deckVoxels) =>
        HomesteadEditIsLive && WorldLandView.HidesClouds(_camera.Position.Y, deckVoxels);

    // The wild's keep-outs are kept per record with the window they were found for, and found
    // again only when that window changes.
    private IReadOnlyList<IWildKeepOut> StrokesFor(HomesteadRecord record)
    {
        var rules = HomesteadBook.Current;
        var window = HomesteadPlacement.StrokeWindow(record, rules);
        lock (_homesteadStrokesGate)
            if (_homesteadStrokes.TryGetValue(record.Id, out var held) && held.Window == window) return held.Strokes;
        while (!_world.Generator.RiversReady) Thread.Sleep(15);
        var strokes = HomesteadPlacement.PublicStrokes(_world.Generator, window, rules);
        lock (_homesteadStrokesGate) _homesteadStrokes[record.Id] = (window, strokes);
        return strokes;
    }

    private HomesteadOffice.ArrangeResult ArrangeNow(string id, int baseRevision, HomesteadPlan plan)
    {
        // With no keep-outs held for this id yet, arranging goes ahead with an empty list rather
        // than waiting for a scan.
        IReadOnlyList<IWildKeepOut> strokes = Array.Empty<IWildKeepOut>();
        lock (_homesteadStrokesGate)
            if (_homesteadStrokes.TryGetValue(id, out var held)) strokes = held.Strokes;
        var laid = HomesteadOffice.Arrange(HomesteadHostNow, id, baseRevision, plan,
            new HomesteadOffice.PlacementExtras { Strokes = strokes, Plans = ResolverForHomesteads(), DeskChecked = true });
        if (!laid.Ok) return laid;
        if (laid.Changed)
        {
            _homesteadLaying.Enqueue(PrepareHomestead(laid.Record!));
            _homesteadSaveDue = true;
            if (laid.Bill is { IsFree: false }) Sfx.Play("coins", 0.7f, 1f);
        }
        Told(laid.Line);
        return laid;
    }

    internal bool HomesteadEditIsLive =>
        _screen == Screen.Homestead && _homestead.IsOpen && _homestead.RealCamera is not null;

    private void HomesteadEditFrame()
    {
        TickHomesteadShot();
        if (!HomesteadEditIsLive)
        {
            if (_homesteadEditFrame is not null || _editCameraWas is not null || _editGraphicsWas is not null)
                LeaveHomesteadEditWorld();
            return;
        }
        // The edit pass drives the camera: the pass takes the camera's lens, the camera takes the
        // pass's eye and aim, and the aim from before is kept to hand back.
        var pass = _homestead.RealCamera!;
        // The aim from before is captured only on the first live frame, so the pass's own aim
        // never overwrites it on later frames.
        _editCameraWas ??= (_camera.Yaw, _camera.Pitch);
        pass.FovDegrees = _camera.FovDegrees;
        pass.Aspect = _camera.AspectRatio;
        pass.Near = _camera.NearPlane;
        pass.Leash = EditLeash();
        var (eye, yaw, pitch) = pass.GameCamera;
        _camera.Position = eye;
        _camera.Yaw = yaw;
        _camera.Pitch = pitch;
        // Graphics are stored once per pass and restored in LeaveHomesteadEditWorld; without this
        // guard a second frame would store the already-lowered settings and the originals would be
        // lost.
        if (_editGraphicsWas is null)
        {
            var graph = GraphicsTuning.Current;
            _editGraphicsWas = (graph.DepthOfFieldEnabled, graph.ShadowDistanceMetres);
            graph.DepthOfFieldEnabled = false;
            // Max keeps a longer shadow distance the player already chose, so the edit pass can
            // only raise it.
            graph.ShadowDistanceMetres = MathF.Max(graph.ShadowDistanceMetres, EditShadowMetres);
        }
        // A changed world object drops every per-world helper, because each one holds the old
        // world or its generator.
        if (!ReferenceEquals(_editListsFor, _world))
        {
            _editListsFor = _world;
            _editVillageProps = new VillageProps(_world);
            _editFurniture = new BuildingFurniture(_world, _buildingDatabase);
            _editDetail = new BuildingDetail(_world);
            _editNearGuard = new EditNearGuard(_world.Generator.Features);
            _editNearDetail = Array.Empty<StructureFeature>();
            _homesteadEditFrame = null; // rebuilt below for the new world
        }
        // Built once per world; its scene and hidden sets are refreshed every frame.
        _homesteadEditFrame ??= new LandWorldFrame
        {
            Scene = _homestead.RealScene,
            PropsNearFocus = PropsNearTheEditFocus,
            DetailNearFocus = DetailNearTheEditFocus,
            StyleAt = (x, z) => BuildStyle.ForBiome(_world.Generator.NaturalBiome(x, z)),
            NaturalHeight = _world.Generator.NaturalHeight,
            Terrain = _world.Generator,
        };
        // These are assigned on every frame, even right after building, because the screen may
        // swap its scene and hidden sets between frames.
        _homesteadEditFrame.Scene = _homestead.RealScene;
        _homesteadEditFrame.HiddenProps = _homestead.RealHiddenProps;
        _homesteadEditFrame.HiddenBuildings = _homestead.RealHiddenBuildings;
        _scene.HomesteadEdit = _homesteadEditFrame;
    }

    // The near-focus lists are scanned again only when the guard allows it; otherwise the lists
    // from the last scan stand.
    private IReadOnlyList<(string, Vector3, bool, int)> PropsNearTheEditFocus()
    {
        var focus = _homestead.RealFocus;
        // When the guard refuses, the list kept from the last scan is returned as it is, so
        // callers see the same instance.
        if (!_editNearGuard.Allows(focus)) return _editNearProps;
        // The same list instance is cleared and refilled, so a caller holding it from an earlier
        // frame sees the new contents.
        _editNearProps.Clear();
        _editNearProps.AddRange(_editVillageProps.Near(focus));
        _editNearProps.AddRange(_editFurniture.Near(focus));
        return _editNearProps;
    }

    private IReadOnlyList<StructureFeature> DetailNearTheEditFocus()
    {
        var focus = _homestead.RealFocus;
        if (!_editNearGuard.Allows(focus)) return _editNearDetail;
        return _editNearDetail = _editDetail.Near(focus);
    }

    private void LeaveHomesteadEditWorld()
    {
        _scene.HomesteadEdit = null;
        _scene.ForgetHomesteadEdit();
        _homesteadEditFrame = null;
        if (_editCameraWas is { } was)
        {
            _camera.Yaw = was.Yaw;
            _camera.Pitch = was.Pitch;
            _editCameraWas = null;
        }
        if (_editGraphicsWas is { } shown)
        {
            GraphicsTuning.Current.DepthOfFieldEnabled = shown.DepthOfField;
            GraphicsTuning.Current.ShadowDistanceMetres = shown.ShadowMetres;
            _editGraphicsWas = null;
        }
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
