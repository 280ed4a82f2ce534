/*
 * Runs the in-world homestead edit pass: opening it from the properties page after several checks,
 * driving the game camera from the pass every frame, and putting the camera's aim and the graphics
 * settings back when the pass ends. The offline EditSession sends plans to ArrangeNow and asks
 * StrokesFor for keep-outs, and both share one cache of strokes guarded by _homesteadStrokesGate.
 * HomesteadEditFrame runs each frame: while the edit is live it saves the aim and graphics once,
 * and once it is not, LeaveHomesteadEditWorld restores them. Helper lists for the edit view are
 * built again whenever the world object changes.
 */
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

public sealed partial class Game
{
    /// <summary>The edit route: the properties page opens the edit pass, and closing the
    /// homestead screen hands the camera back.</summary>
    private void WireHomesteadEdit()
    {
        _properties.EditRequested += OpenHomesteadEdit;
        // InitHomesteads also subscribes CloseScreen to this event, so closing the homestead
        // screen both closes it and restores the aim saved before the pass.
        _homestead.CloseRequested += GiveBackTheCamera;
    }

    #region __Edit

    /// <summary>Hands the camera's aim from before the edit pass back to the camera.</summary>
    private void GiveBackTheCamera()
    {
        if (_editCameraWas is { } was) { _camera.Yaw = was.Yaw; _camera.Pitch = was.Pitch; }
        // Clearing the saved aim keeps LeaveHomesteadEditWorld from restoring it a second time.
        _editCameraWas = null;
    }

    private void OpenHomesteadEdit(string id)
    {
        // Online, editing is refused until the server's rules open land claims.
        if (Online && !HomesteadBook.Current.OnlineOpen)
        { Told("LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET"); return; }
        var rec = _homesteads.Get(id);
        // Unknown ids and records not owned by the current host's account are dropped without a
        // message.
        if (rec is null || rec.Owner != HomesteadHostNow.Account) return;
        if (ScriptedFightOn || _player.FightHolds) { Told("NOT NOW - THE FIGHT IS ON"); return; }
        // The checks run in order and the first refusal is told: fight first, then desk, then,
        // online, the server's readiness.
        if (!HomesteadOffice.AtOwnDesk(rec, _player.Position)) { Told("EDITING IS DONE AT THE LAND'S OWN DESK"); return; }
        string? cannot = Online ? OnlineEditNotReady(rec) : null;
        if (cannot is not null) { Told(cannot); return; }
        // Settled reports true only once the laying queue is empty and no ground wait is pending.
        var session = Online ? OnlineEditSession(id) : new EditSession
        {
            Host = HomesteadHostNow,
            Id = id,
            Arrange = (revision, plan) => ArrangeNow(id, revision, plan),
            BuildStrokes = StrokesFor,
            Extras = new HomesteadOffice.PlacementExtras { Plans = ResolverForHomesteads() },
            Settled = () => _homesteadLaying.Count == 0 && !_homesteadGroundWait,
        };
        // Whatever screen was open is closed before the homestead screen opens on the edit.
        CloseScreen();
        _homestead.OpenEdit(session, new RealView(true, key => _keyboard.IsKeyPressed(key),
            (x, y, z) => SolidAt(x, y, z)));
        OpenScreen(Screen.Homestead);
        // The leash is set at once so the pass has a disc before the first edit frame, which
        // refreshes it every frame.
        if (_homestead.RealCamera is { } pass) pass.Leash = EditLeash();
    }

    /// <summary>
    /// Cells that are not loaded count as not solid.
    /// </summary>
    private bool SolidAt(int x, int y, int z) =>
        _world.IsLoaded(x, y, z) && Blocks.IsSolid(_world.GetBlock(x, y, z));

    /// <summary>The edit pass's movement disc: centred on the player, as far as the loaded
    /// world reaches.</summary>
    private (float X, float Z, float Radius) EditLeash()
        => (_player.Position.X, _player.Position.Z, (_world.RenderRadius + 1) * 32);

    /// <summary>
    /// Clouds are hidden only while the edit is live and HidesClouds agrees for the camera's
    /// height.
    /// </summary>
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
        // With no strokes cached for this id, arranging goes ahead with an empty list; only
        // StrokesFor fills the cache.
        IReadOnlyList<IWildKeepOut> strokes = Array.Empty<IWildKeepOut>();
        lock (_homesteadStrokesGate)
            if (_homesteadStrokes.TryGetValue(id, out var held)) strokes = held.Strokes;
        // DeskChecked is set because OpenHomesteadEdit checked the desk before the session was
        // made.
        var laid = HomesteadOffice.Arrange(HomesteadHostNow, id, baseRevision, plan,
            new HomesteadOffice.PlacementExtras { Strokes = strokes, Plans = ResolverForHomesteads(), DeskChecked = true });
        // A refused arrangement returns before Told, so its line is left to the caller.
        if (!laid.Ok) return laid;
        if (laid.Changed)
        {
            // Only a changed record is queued for laying and marks a save due; the coins sound
            // needs a bill that is not free.
            _homesteadLaying.Enqueue(PrepareHomestead(laid.Record!));
            _homesteadSaveDue = true;
            if (laid.Bill is { IsFree: false }) Sfx.Play("coins", 0.7f, 1f);
        }
        Told(laid.Line);
        return laid;
    }

    /// <summary>
    /// Live needs all three: the homestead screen current, open, and a real camera pass present.
    /// </summary>
    internal bool HomesteadEditIsLive =>
        _screen == Screen.Homestead && _homestead.IsOpen && _homestead.RealCamera is not null;

    private void HomesteadEditFrame()
    {
        TickHomesteadShot();
        if (!HomesteadEditIsLive)
        {
            // The leave step runs only while something from the edit is still held, so it runs
            // once after the pass ends.
            if (_homesteadEditFrame is not null || _editCameraWas is not null || _editGraphicsWas is not null)
                LeaveHomesteadEditWorld();
            return;
        }
        // The edit pass drives the camera: the pass takes the camera's lens, the camera takes the
        // pass's eye and aim, and the aim from before is kept to hand back.
        var pass = _homestead.RealCamera!;
        // The ??= keeps the aim from before the pass; without it the pass's own aim, written below
        // each frame, would be saved instead.
        _editCameraWas ??= (_camera.Yaw, _camera.Pitch);
        pass.FovDegrees = _camera.FovDegrees;
        pass.Aspect = _camera.AspectRatio;
        pass.Near = _camera.NearPlane;
        pass.Leash = EditLeash();
        var (eye, yaw, pitch) = pass.GameCamera;
        _camera.Position = eye;
        _camera.Yaw = yaw;
        _camera.Pitch = pitch;
        // Saved and changed once: depth of field goes off and shadow distance is raised to at
        // least EditShadowMetres but never lowered.
        if (_editGraphicsWas is null)
        {
            var graph = GraphicsTuning.Current;
            _editGraphicsWas = (graph.DepthOfFieldEnabled, graph.ShadowDistanceMetres);
            graph.DepthOfFieldEnabled = false;
            graph.ShadowDistanceMetres = MathF.Max(graph.ShadowDistanceMetres, EditShadowMetres);
        }
        // A different world object rebuilds every helper and drops the frame so it is made again
        // for that world.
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
        // When the guard refuses, the same list object from the last scan comes back; otherwise it
        // is cleared and refilled with village props, then furniture.
        if (!_editNearGuard.Allows(focus)) return _editNearProps;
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
        // Each saved value is restored only if it was saved, then cleared so the next live frame
        // saves afresh.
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
}
