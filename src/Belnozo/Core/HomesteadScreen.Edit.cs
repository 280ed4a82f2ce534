using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Audio;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

internal sealed partial class HomesteadScreen
{
    #region The tools' hooks

    // Each tool other than PIECES lands in a file of its own and gives these their bodies; a
    // tool whose Available has no body is not on the rail.
    partial void BuildingAvailable(ref bool available);
    partial void BuildingDraw();
    partial void BuildingPanel(EditPanel panel);
    partial void BuildingPointer(in EditPointer pointer, ref bool handled);
    partial void BuildingGhost();

    partial void RoadAvailable(ref bool available);
    partial void RoadDraw();
    partial void RoadPanel(EditPanel panel);
    partial void RoadPointer(in EditPointer pointer, ref bool handled);
    partial void RoadGhost();

    partial void PlotAvailable(ref bool available);
    partial void PlotDraw();
    partial void PlotPanel(EditPanel panel);
    partial void PlotPointer(in EditPointer pointer, ref bool handled);
    partial void PlotGhost();

    partial void WallAvailable(ref bool available);
    partial void WallDraw();
    partial void WallPanel(EditPanel panel);
    partial void WallPointer(in EditPointer pointer, ref bool handled);
    partial void WallGhost();

    partial void WallGateAvailable(ref bool available);
    partial void WallGateDraw();
    partial void WallGatePanel(EditPanel panel);
    partial void WallGatePointer(in EditPointer pointer, ref bool handled);
    partial void WallGateGhost();

    partial void ClearTreesAvailable(ref bool available);
    partial void ClearTreesDraw();
    partial void ClearTreesPanel(EditPanel panel);
    partial void ClearTreesPointer(in EditPointer pointer, ref bool handled);
    partial void ClearTreesGhost();

    partial void StationAvailable(ref bool available);
    partial void StationDraw();
    partial void StationPanel(EditPanel panel);
    partial void StationPointer(in EditPointer pointer, ref bool handled);
    partial void StationGhost();
    #endregion

    #region The tools that place and shape
    /// <summary>Whether a tool is there for the owner to reach for.</summary>
    private bool ToolAvailable(EditTool tool)
    {
        // A tool the rite forces is always there.
        if (_forcedTools?.Contains(tool) == true) return true;
        bool available = false;
        switch (tool)
        {
            // Pieces are always offered; every other tool asks its own rule.
            case EditTool.Prop: return true;
            case EditTool.Building: BuildingAvailable(ref available); break;
            case EditTool.Road: RoadAvailable(ref available); break;
            case EditTool.Plot: PlotAvailable(ref available); break;
            case EditTool.Wall: WallAvailable(ref available); break;
            case EditTool.WallGate: WallGateAvailable(ref available); break;
            case EditTool.ClearTrees: ClearTreesAvailable(ref available); break;
            case EditTool.Station: StationAvailable(ref available); break;
        }
        return available;
    }

    /// <summary>The head of each kind, on the rail, in the order they are laid out.</summary>
    private List<EditTool> ToolsOnTheRail()
        => Enum.GetValues<EditTool>().Where(ToolAvailable).ToList();

    /// <summary>Pieces, houses, roads, fields, walls and the station - drawn over the land, at its height.</summary>
    private void DrawPlacedPieces()
    {
        DrawProps();
        BuildingDraw();
        RoadDraw();
        PlotDraw();
        WallDraw();
        WallGateDraw();
        ClearTreesDraw();
        StationDraw();
    }
    #endregion

    #region The armed tool

    /// <summary>The tool's panel, when it has one to show.</summary>
    private void ArmedPanel(EditPanel panel)
    {
        switch (_tool)
        {
            case EditTool.Prop: PropPanel(panel); break;
            case EditTool.Building: BuildingPanel(panel); break;
            case EditTool.Road: RoadPanel(panel); break;
            case EditTool.Plot: PlotPanel(panel); break;
            case EditTool.Wall: WallPanel(panel); break;
            case EditTool.WallGate: WallGatePanel(panel); break;
            case EditTool.ClearTrees: ClearTreesPanel(panel); break;
            case EditTool.Station: StationPanel(panel); break;
        }
    }

    /// <summary>The tool's ghost under the pointer.</summary>
    private void ArmedGhost()
    {
        switch (_tool)
        {
            case EditTool.Prop: PropGhost(); break;
            case EditTool.Building: BuildingGhost(); break;
            case EditTool.Road: RoadGhost(); break;
            case EditTool.Plot: PlotGhost(); break;
            case EditTool.Wall: WallGhost(); break;
            case EditTool.WallGate: WallGateGhost(); break;
            case EditTool.ClearTrees: ClearTreesGhost(); break;
            case EditTool.Station: StationGhost(); break;
        }
    }

    /// <summary>The pointer, handed to the armed tool.</summary>
    private void ArmedPointer(in EditPointer pointer, ref bool handled)
    {
        // Every pointer handed to the armed tool is counted, whether or not the tool acts on it.
        _toolPointers++;
        switch (_tool)
        {
            case EditTool.Prop: PropPointer(pointer, ref handled); break;
            case EditTool.Building: BuildingPointer(pointer, ref handled); break;
            case EditTool.Road: RoadPointer(pointer, ref handled); break;
            case EditTool.Plot: PlotPointer(pointer, ref handled); break;
            case EditTool.Wall: WallPointer(pointer, ref handled); break;
            case EditTool.WallGate: WallGatePointer(pointer, ref handled); break;
            case EditTool.ClearTrees: ClearTreesPointer(pointer, ref handled); break;
            case EditTool.Station: StationPointer(pointer, ref handled); break;
        }
    }

    /// <summary>A tool's name, its icon and its one line of help.</summary>
    private static (string Name, Icon Icon, string Help) ToolWords(EditTool tool) => tool switch
    {
        EditTool.Prop => ("PIECES", Icon.Furniture, "PUT A PIECE FROM YOUR BAG DOWN ON THE LAND. RIGHT-CLICK A PIECE TO LIFT IT."),
        EditTool.Building => ("BUILDINGS", Icon.Piece, "PUT A HOUSE FROM A PLAN YOU OWN ON THE LAND."),
        EditTool.Road => ("ROADS", Icon.Paint, "PAINT A ROAD ON THE LAND. IT IS FREE."),
        EditTool.Plot => ("FARM PLOTS", Icon.Harvesting, "DRAG A FIELD OUT ON THE LAND. IT IS FREE."),
        EditTool.Wall => ("WALLS", Icon.Block, "DRAW A WALL BETWEEN CLICKS. IT COSTS STONE FOR EVERY BLOCK."),
        EditTool.WallGate => ("WALL GATE", Icon.Door, "MARK A GATE IN THE WALL."),
        EditTool.ClearTrees => ("CLEAR TREES", Icon.Carve, "BRUSH THE TREES OFF THE LAND. IT IS FREE."),
        _ => ("BALLOON STATION", Icon.Vehicle, "MOVE THE BALLOONIST'S STATION.")
    };

    /// <summary>Whether the edit is open over land the owner knows, rather than a scrap.</summary>
    private bool EditLive => Mode == HomesteadMode.Edit && _edit != null;

    /// <summary>Whether the modal window is open over the edit, which dims the land and works nothing.</summary>
    public Func<bool>? Asking { get; set; }

    /// <summary>
    /// With no asking delegate set, the edit is never treated as under the modal window.
    /// </summary>
    private bool Asked => Asking?.Invoke() == true;

    #endregion

    #region The view of the land

    /// <summary>Lets go of anything grabbed.</summary>
    public void CancelPointer()
    {
        GmHold.PointerUp();
        // Only the drag is let go of here; the tool and the hold on the land are left for
        // CancelPointer's other calls.
        CancelEditPointer();
        CancelClaimPointer();
    }

    /// <summary>Lets go of an editing drag without touching the tool being used or the hold on the land.</summary>
    private void CancelEditPointer()
    {
        _edrag = EditDrag.None;
        _edragMoved = false;
        _toolDragging = false;
        _hover = null;
    }

    /// <summary>Whichever model is on screen now: the generated run, or the land being cast around it.</summary>
    private ILandView View => _real && _land != null ? _land : _eview;

    /// <summary>Whether the land being laid out is there at all.</summary>
    private bool LandUp => _real ? _land != null : _epatch != null;

    private EditSurface Surface => _surfaceBacking ??= new EditSurface(this);
    private PoiPieces.IView Pieces => _real ? _landScene : Surface;
    private EditClip Clip => _clipBacking ??= new EditClip(_eview);

    /// <summary>Opens onto a founded homestead - generating the run when the world is there to read.</summary>
    public void OpenEdit(EditSession session, RealView? world = null)
    {
        Open(HomesteadMode.Edit);
        IHomesteadHost host = session.Host;
        HomesteadRecord? record = host.Keeper.Get(session.Id);
        // A record that is no longer kept closes the screen before any state is set up for it.
        if (record == null)
        { _edit = null; CloseRequested?.Invoke(); return; }
        _edit = session;
        _editRecord = record;
        // The revision the plan was opened against goes with every Ask and Arrange.
        _baseRevision = record.Revision;
        _work = record.Plan.Copy();
        _undo.Clear();
        _tool = EditTool.Prop;
        _hover = null;
        _hoverFor = -1;
        _rotation = 0;
        _banner = "";
        _bannerUntil = 0;
        _failed = null;
        _eSettling = _eAsking = _eBuilding = false;
        _eBuiltFor = _eclock = 0;
        // Moving the version makes every cache keyed on it, such as the index, the bill and the
        // station reason, stale.
        _planVersion++;
        _indexFor = -1;
        _ctx = null;
        _index = null;
        _bill = null;
        _billFor = -1;
        _epatch = null;
        _epatchTask = null;
        _strokesTask = null;
        _strokes = [];
        _strokesDone = _strokesFailed = false;
        _ephase = EditPhase.Surveying;
        _edrag = EditDrag.None;
        _toolDragging = false;
        // The radius is set before the view is reset and centred below.
        _eview.Radius = host.Rules.V(EditRadiusBlocks);
        _realOptions = world ?? session.World;
        _real = _realOptions is not null;
        _hiddenProps = null;
        _removedFor = -1;
        _landScene.Clear();
        _landScene.Laid = _real ? LaidHouse : null;
        _landScene.LaidWall = _real ? LaidWall : null;
        _laidWalls = null;
        _ground = null;
        _groundTask = null;
        _land = null;
        if (_real)
        {
            // The world's ground is used when it has one; otherwise the host's generator stands
            // in.
            _ground = _realOptions!.Ground is { } g ? new LandGround(g) : new LandGround(host.Generator);
            _land = new WorldLandView { Smooth = _realOptions.Smooth, BaseDistance = host.Rules.V(RealBaseBlocks) };
        }
        ResetEditView();
        _shelfScroll = 0;
        _shelfFilter = 0;
        _propChosen = "";
        _shelf = null;
        int centreX = record.FounderX + record.Desk.X, centreZ = record.FounderZ + record.Desk.Z;
        if (_real)
        {
            CentreOnDesk();
            _land!.Snap();
        }
        else
            StartEditPatch(centreX, centreZ);
        StartStrokes();
    }

    private void CloseEdit()
    {
        _edit = null;
        _eAsking = _eBuilding = false;
        _real = false;
        _land = null;
        _ground = null;
        _groundTask = null;
        _landScene.Clear();
        _epatch = null;
        _epatchTask = null;
        _strokesTask = null;
        _ctx = null;
        _index = null;
        _bill = null;
        _shelf = null;
        _facets.Clear();
        _undo.Clear();
    }

    private void StartEditPatch(int x, int z)
    {
        EditSession session = _edit!;
        IHomesteadHost host = session.Host;
        _epatchTask = Task.Run(() =>
        {
            if (session.SamplePatch is { } sample)
                return sample.Invoke(x, z);
            // The patch and strokes both poll every 15 ms until the rivers are ready, because they
            // are sampled from the generator.
            while (!host.Generator.RiversReady)
                Thread.Sleep(15);
            return TerrainPatch.Sample(host.Generator, x, z, host.Rules);
        });
    }

    private void StartStrokes()
    {
        EditSession session = _edit!;
        IHomesteadHost host = session.Host;
        HomesteadRecord record = _editRecord;
        _strokesTask = Task.Run(() =>
        {
            if (session.BuildStrokes is { } build)
                return build(record);
            while (!host.Generator.RiversReady)
                Thread.Sleep(15);
            return HomesteadPlacement.PublicStrokes(host.Generator, HomesteadPlacement.StrokeWindow(record, host.Rules), host.Rules);
        });
    }

    /// <summary>One frame of the edit: the settle, the land around it, and the flyaway.</summary>
    private void EditUpdate(float dt)
    {
        // While the modal window is open, any drag or hover is let go of at the start of every
        // frame.
        if (Asked) CancelPointer();
        _eclock += dt;
        EditSession session = _edit!;
        IHomesteadHost host = session.Host;
        if (_land != null)
        {
            Vector3 centre = _land.Focus;
            float under = GroundE(centre.X, centre.Z);
            // The focus is held on the ground under it, so the view rides up and down as the
            // height it reads changes.
            if (Math.Abs(under - centre.Y) > 0.01f)
                _land.CentreOn(centre.X, centre.Z, under);
            _land.Step(dt, _groundFunc ??= GroundE);
            // Hover is found again whenever the land's version moves, so the cell under a still
            // cursor stays right during a pan.
            if (_land.Version != _hoverFor)
            { _hoverFor = _land.Version; RefreshHover(); }
        }

        if (_epatchTask is { IsCompleted: true } patching)
        {
            _epatchTask = null;
            if (patching.IsCompletedSuccessfully)
            {
                // Only the first patch sets the view's centre; later patches arrive under a view
                // that has already been panned and leave it where it is.
                bool first = _epatch == null;
                _epatch = patching.Result;
                if (first)
                {
                    int fx = _editRecord.FounderX + _editRecord.Desk.X, fz = _editRecord.FounderZ + _editRecord.Desk.Z;
                    _eview.SetCentre(new Vector3(fx, _epatch.HeightAt(fx, fz) * 1.5f, fz));
                }
            }
            else
                Console.WriteLine($"Homesteads: the land patch of the edit failed - {patching.Exception?.GetBaseException().Message}");
        }
        if (_strokesTask is { IsCompleted: true } cuts)
        {
            _strokesTask = null;
            if (cuts.IsCompletedSuccessfully)
            {
                _strokes = cuts.Result;
                _ground?.UseExactIn(HomesteadPlacement.StrokeWindow(_editRecord, host.Rules));
                StartGroundPrefill();
            }
            else
            {
                // The saved plan cannot be checked on any answer, so nothing
                // here may be answered until the survey completes; Done says so.
                Console.WriteLine($"Homesteads: the roads near the land could not be surveyed - {cuts.Exception?.GetBaseException().Message}");
                // This flag is what keeps a changed plan from being submitted.
                _strokesFailed = true;
            }
            // Dropping the context makes the next Placement call take in the surveyed strokes, or
            // the empty list if the survey failed.
            _ctx = null;
            _indexFor = -1;
            // Only the condition that may open the land: the pieces of it that may simply not be there are
            // never to be waited for.
            _strokesDone = true;
        }
        if (_groundTask is { IsCompleted: true } prefill)
        {
            _groundTask = null;
            if (prefill.IsCompletedSuccessfully)
                _ground?.Adopt(prefill.Result);
            else
                Console.WriteLine($"Homesteads: the ground of the edit could not be worked out ahead - {prefill.Exception?.GetBaseException().Message}");
        }
        // Waiting on the asked arrange: its answer, once there, is handled as the verdict.
        if (_eAsking)
        {
            // Until the answer comes, the frame ends here: no rebuild wait, no phase change, no
            // refetch of the patch.
            if (session.Answer?.Invoke() is { } verdict)
            { _eAsking = false; AfterArrange(verdict); }
            return;
        }
        if (_eBuilding)
        {
            _eBuiltFor += dt;
            // The land is being rebuilt: the screen closes once it has settled, or after twelve seconds at most.
            if (session.Settled() || _eBuiltFor >= 12d)
            { _eBuilding = false; CloseRequested?.Invoke(); }
            return;
        }
        // The edit opens once the land is up and the roads near it are surveyed.
        if (_ephase == EditPhase.Surveying && LandUp && _strokesDone)
            _ephase = EditPhase.Ready;
        if (_ephase != EditPhase.Ready)
            return;
        // The patch is fetched again once the view has moved a third of its reach from the patch's centre.
        if (_epatch != null && _epatchTask == null)
        {
            Vector3 seen = _eview.Centre;
            // The distance is the larger of the two axis offsets. For example, with a PatchExtent
            // of 96, a new patch is started once the view is more than 32 blocks from the patch
            // centre along either axis.
            if (Math.Max(Math.Abs((int)seen.X - _epatch.CentreX), Math.Abs((int)seen.Z - _epatch.CentreZ))
                > host.Rules.PatchExtent / 3)
                StartEditPatch((int)seen.X, (int)seen.Z);
        }
        if (_banner.Length > 0 && _eclock > _bannerUntil)
        { _banner = ""; _failed = null; }
    }

    private void StartGroundPrefill()
    {
        if (_ground == null || _edit == null) return;
        HomesteadRules rules = _edit.Host.Rules;
        RectI bounds = HomesteadPlacement.Bounds(_editRecord, rules).Expanded(rules.V(PanMarginBlocks)); // the forming land, its pan to both sides, and no further
        _groundTask = _ground.Prefill(bounds, (_editRecord.FounderX + _editRecord.Desk.X, _editRecord.FounderZ + _editRecord.Desk.Z), GroundPrefillColumns);
    }

    /// <summary>Re-finds the pointer's column as the land moves under it - a pan never waits for a frame to land under the cursor.</summary>
    private void RefreshHover()
    {
        // While settling, asking or surveying, the last hover is left as it was.
        if (!LandUp || _ephase != EditPhase.Ready || _eSettling || Asked) return;
        Vector2 mouse = _w.Mouse;
        if (!View.Holds(mouse)) return;
        EditPointer hover = PointerAt(EditPointerKind.Move, mouse, _edragMoved);
        _hover = hover.OnLand ? (hover.X, hover.Z) : null;
    }

    /// <summary>The record with the plan being made put into it, with every other piece of land in reach.</summary>
    private PlacementContext Placement()
    {
        // The placement context is reused for less than one second of edit clock; after that it is
        // rebuilt so that other land in reach is seen fresh.
        if (_ctx != null && _eclock - _ctxMade < 1.0) return _ctx;
        EditSession session = _edit!;
        HomesteadOffice.PlacementExtras extras = (session.Extras ?? new HomesteadOffice.PlacementExtras()) with { Strokes = _strokes };
        _ctx = HomesteadOffice.PlacementFor(session.Host, _editRecord, extras);
        _ctxMade = _eclock;
        // A new context makes the old index stale even when the plan version has not moved, so
        // IndexNow rebuilds it on its next call.
        _indexFor = -1;
        return _ctx;
    }

    /// <summary>The index of the settled land in its forming state, where a cell's floor is asked once rather than per stamp.</summary>
    private PlacementIndex IndexNow()
    {
        PlacementContext ctx = Placement();
        // The index is rebuilt only when the plan version moves or the context behind it was
        // remade.
        if (_index == null || _indexFor != _planVersion)
        { _index = HomesteadPlacement.IndexOf(ctx, _work); _indexFor = _planVersion; }
        return _index;
    }

    /// <summary>The candidate answer of the forming plan, kept current as the owner arranges it.</summary>
    private HomesteadOffice.ArrangeBill BillNow()
    {
        // The bill is worked out again when the plan changes, and also every half second of clock
        // even when it has not.
        if (_bill == null || _billFor != _planVersion || _eclock - _billMade > 0.5)
        { _bill = HomesteadOffice.BillFor(_edit!.Host, _editRecord.Plan, _work); _billFor = _planVersion; _billMade = _eclock; }
        return _bill;
    }

    #endregion

    #region The pieces in hand - moved, copied and changed

    /// <summary>The plan as it stands, kept so Undo can put it back.</summary>
    private void Snapshot()
    {
        _undo.Add(_work.Copy());
        // At UndoDepth entries the oldest is dropped, so undo reaches back at most that many
        // arranges.
        if (_undo.Count > UndoDepth) _undo.RemoveAt(0);
    }

    private void Changed()
    { _planVersion++; _failed = null; }

    /// <summary>Puts the last arrange back.</summary>
    private void Undo()
    {
        // An empty history does nothing, and Changed is not called.
        if (_undo.Count == 0) return;
        HomesteadPlan previous = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The snapshot has already been taken off the list, so no other undo entry refers to what
        // the plan now holds.
        _work.Buildings = previous.Buildings;
        _work.Props = previous.Props;
        _work.Roads = previous.Roads;
        _work.Plots = previous.Plots;
        _work.Walls = previous.Walls;
        _work.TreeClear = previous.TreeClear;
        _work.SuspendedWalls = previous.SuspendedWalls;
        _work.WallGates = previous.WallGates;
        Changed();
    }

    private void Banner(string words, double seconds = 6)
    { _banner = words; _bannerUntil = _eclock + seconds; }
    private int FounderX => _editRecord.FounderX;
    private int FounderZ => _editRecord.FounderZ;

    private void PressDone()
    {
        if (!EditLive || _eSettling) return;
        // A failed survey blocks Done only for a changed plan; an unchanged plan may still be
        // closed without being checked.
        if (_strokesFailed && PlanDiffers())
        {
            Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN");
            return;
        }
        if (_edit!.Ask is { } ask)
        {
            // Local and immediate: the reason is there before the details request
            // has reached anyone, instead of a message later and away from the plan.
            if (ask(_baseRevision, _work) is { } blocked) { Banner(blocked); return; }
            // Settling stops a second Done while the answer is awaited, and keeps hover from being
            // refreshed.
            _eSettling = true;
            _eAsking = true;
            return;
        }
        AfterArrange(_edit.Arrange(_baseRevision, _work));
    }

    /// <summary>Acts on the verdict: a failure shows why, a change waits for the land to settle, and otherwise the screen closes.</summary>
    private void AfterArrange(HomesteadOffice.ArrangeResult result)
    {
        if (!result.Ok)
        {
            _eSettling = false;
            Banner(result.Line);
            _failed = result.Failure is { } f ? (f.Kind, f.Index) : null;
            return;
        }
        _eSettling = true;
        // Only a change the land has not yet taken in waits; an accepted plan that changed nothing
        // closes at once.
        if (result.Changed && !_edit!.Settled())
        {
            _eBuilding = true;
            _eBuiltFor = 0;
            // The view comes home to the desk while the land is rebuilt.
            ComeHome();
            return;
        }
        CloseRequested?.Invoke();
    }

    private void ComeHome()
    {
        // With no world view there is nothing to bring home.
        if (_land == null) return;
        ResetEditView();
        CentreOnDesk();
    }

    /// <summary>Whether the plan in hand differs from the saved one.</summary>
    private bool PlanDiffers()
    {
        // Both sides are copies, so the comparison leaves the record and the working plan as they
        // are.
        HomesteadRecord record = _editRecord.Copy();
        record.Plan = _work.Copy();
        return !record.SameAs(_editRecord);
    }

    public bool WoundedInEdit()
    {
        if (!EditLive)
            return false;
        // The warning is shown only while the edit is live; the return tells the caller whether it
        // was.
        Banner(UnderAttackWords);
        return true;
    }

    private void PressDiscard()
    {
        if (!EditLive) return;
        // Settling is set before close is asked for, so a Done pressed in the same frame is
        // ignored.
        _eSettling = true;
        CloseRequested?.Invoke();
    }
    #endregion
}
