/*
 * The claiming side of the homestead screen. OpenClaim centres a square on the player's feet and
 * starts two background tasks: one samples the terrain patch and one builds the wild scene.
 * ClaimUpdate collects their results each tick, moves from Surveying to Ready once both are in,
 * and closes the screen after Settling. Keys and pointer drags all move the square through
 * MoveSquare, which snaps it to the grid, clamps it to the player's reach and lets a nearby free
 * edge of their own land pull it over. Judge merges the scene, ledger, deed, distance and desk
 * checks into a cached Judgement, and PressClaim submits the square. The declarations also hold
 * the state of the editing, plan, field, shelf, road, station, tree and wall tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homestead screen. In claiming mode it carries the patch the player stands on, the square they
/// would take drawn over that ground, and the judgement of that square.
/// </summary>
internal sealed partial class HomesteadScreen
{
    // ------------------------------------------------------------------ claiming

    private ClaimSession? _claim;
    /// <summary>
    /// Surveying until both the patch and the scene have arrived, Ready while the square may be
    /// moved and claimed, and Settling after a successful claim until the session reports it
    /// settled or 12 seconds pass.
    /// </summary>
    private ClaimPhase _phase;

    private readonly PatchView _view;
    private TerrainPatch? _patch;
    /// <summary>
    /// Non-null only while a sample is in flight, because ClaimUpdate nulls it as soon as the task
    /// completes.
    /// </summary>
    private Task<TerrainPatch>? _patchTask;

    private WildScene? _scene;
    /// <summary>
    /// ClaimUpdate only looks for a stale scene while this is null, so at most one scene build runs
    /// at a time.
    /// </summary>
    private Task<WildScene>? _sceneTask;

    /// <summary>
    /// The minimum corner of the candidate square in world blocks, aligned to rules.Snap;
    /// ClaimUpdate re-clamps it every tick so its centre stays within reach of the feet.
    /// </summary>
    private SquareKey _square;

    // The derived judgement, computed once per (square, land version, scene, deeds held, where the player
    // stands, gate) rather than every time it is asked for.
    private Judgement? _judged;
    /// <summary>
    /// The key Judge compares before reusing _judged. Scene is compared by reference, so any
    /// rebuilt scene forces a fresh judgement. Fingerprint is floor(X)*31+floor(Z) of the feet, so
    /// most one-block steps change it, though two spots can share a value.
    /// </summary>
    private (SquareKey Square, long Keeper, WildScene? Scene, int Deeds, int Fingerprint, string? Gate) _judgedFor;

    // Whether the desk could stand on a square, cached for the scene it was asked against.
    private readonly Dictionary<SquareKey, bool> _deskFits = new();
    /// <summary>
    /// The scene the _deskFits entries were computed against; any other scene reference clears the
    /// dictionary.
    /// </summary>
    private WildScene? _deskFitsFor;

    /// <summary>
    /// The _clock time of the last stale-scene check, which holds those checks to one every half
    /// second.
    /// </summary>
    private double _sceneChecked;

    /// <summary>
    /// A press on the square becomes a Square drag. A press on bare ground starts as Ground, turns
    /// into Orbit once the pointer travels past DragSlop, and counts as a click to place the square
    /// if it is released before that.
    /// </summary>
    private enum DragKind { None, Square, Ground, Orbit }
    private DragKind _drag;
    private Vector2 _dragFrom;
    private Vector2 _dragStart;
    private Vector2 _grab; // where on the square the drag took hold, in world blocks
    /// <summary>
    /// Becomes true once the pointer has moved more than DragSlop from _dragStart and stays true
    /// until the next press.
    /// </summary>
    private bool _dragMoved;

    // The thing the player is waiting on, said in one line - because a button that silently refuses
    // reads as a broken button. It fades after a few seconds.
    private string _note = "";
    /// <summary>
    /// Set by Say to five seconds past _clock; ClaimUpdate empties _note once _clock passes it.
    /// </summary>
    private double _noteUntil;
    /// <summary>
    /// Seconds summed from dt in ClaimUpdate. This is the only time base for notes and scene checks
    /// in claiming.
    /// </summary>
    private double _clock;

    private enum ClaimPhase { Surveying, Ready, Settling }
    /// <summary>
    /// Seconds spent in Settling, reset by PressClaim and compared against the 12-second limit.
    /// </summary>
    private double _settledFor;
    private string _settledLine = "";
    /// <summary>
    /// The label PressClaim picks from the claim kind: the record's name for an add-on, otherwise
    /// new or first homestead.
    /// </summary>
    private string _settledMode = "";

    // Free squares beside the player's own land, refreshed when the land version changes.
    private List<SquareKey> _magnets;
    /// <summary>
    /// The land version _magnets was built for. OpenClaim sets it to -1, so the first Magnet call
    /// rebuilds the list whenever the keeper's version differs from that.
    /// </summary>
    private long _magnetsFor;
    private int _quadsDrawn;

    /// <summary>
    /// Screen pixels the pointer must travel from the press point before a press counts as a drag.
    /// </summary>
    private const float DragSlop = 5f;
    private const float PostHeight = 26f;

    // ------------------------------------------------------------------ the name

    private RenameState? _rename;

    private readonly Widgets _w;

    // ------------------------------------------------------------------ editing

    private const int EditRadiusBlocks = 110;
    private const int PanMarginBlocks = 60;
    private const int PanStepBlocks = 24;
    private const int PanBigStepBlocks = 120;
    private const float EditStartZoom = 2.2f;
    private const int RealBaseBlocks = 175;
    private const int UndoDepth = 32;
    private const int PieceDetailBudget = 14000;

    private EditSession? _edit;
    private HomesteadRecord? _editRecord;
    private HomesteadPlan? _work;
    private int _baseRevision;
    private readonly List<HomesteadPlan> _undo;
    private readonly PatchView _eview;
    private TerrainPatch? _epatch;
    private bool _real;
    private RealView _realOptions;
    private WorldLandView _land;
    private LandGround _ground;
    private readonly LandScene _landScene;
    private Task<TerrainPatch>? _epatchTask;
    private Task<IReadOnlyList<IWildKeepOut>>? _strokesTask;
    private IReadOnlyList<IWildKeepOut>? _strokes;
    private bool _strokesFailed;
    private EditPhase _ephase;
    private EditTool _tool;
    private (int X, int Z)? _hover;
    private int _rotation;
    private string _banner;
    private double _bannerUntil;
    private (PieceKind Kind, int Index)? _failed;
    private bool _eSettling;
    private bool _eAsking;
    private bool _eBuilding;
    private double _eBuiltFor;
    private double _eclock;
    private int _planVersion;
    private PlacementContext _ctx;
    private PlacementIndex _index;
    private int _indexFor;
    private double _ctxMade;
    private HomesteadOffice.ArrangeBill _bill;
    private int _billFor;
    private double _billMade;
    private int _equadsDrawn;
    private int _efacetsDrawn;
    private readonly List<PoiPieces.Facet> _facets;
    private readonly PoiPieces.GhostCache _ghost;
    private EditSurface _surfaceBacking;
    private EditClip _clipBacking;
    private EditDrag _edrag;
    private Vector2 _edragFrom;
    private Vector2 _edragStart;
    private bool _edragMoved;
    private bool _toolDragging;
    private int _toolPointers;
    private bool _strokesDone;
    private Func<float, float, float>? _groundFunc;
    private Task<LandGround.Prefilled>? _groundTask;
    private const int GroundPrefillColumns = 600000;
    private int _hoverFor;

    public const string UnderAttackWords = "YOU ARE UNDER ATTACK - PRESS DONE WHEN YOU ARE READY TO LEAVE";

    private Func<int, int, float>? _columnFunc;
    private HashSet<(string, int, int)> _hiddenProps;
    private HashSet<string> _laidWalls;
    private int _removedFor;
    private List<(PlacedBuilding, StructureDefinition, int, int, int, int)> _removed;
    private HashSet<EditTool> _forcedTools;

    // ------------------------------------------------------------------ plans and houses

    private string? _planChosen;
    private int _planScroll;
    private int _planFilter;
    private IReadOnlyList<HeldPlan>? _plansHeld;
    private int _plansFor;
    private double _plansMade;
    private (int, int, int, string, int, double)? _houseGhostFor;
    private string? _houseGhostReason;
    private IReadOnlyList<string>? _houseGhostAdvice;
    private IReadOnlyList<string>? _houseAdvice;

    /// <summary>What a Make of a shell of this form needs, cached per form.</summary>
    private readonly Dictionary<string, int> _houseCost = new();

    private readonly Dictionary<(string Material, int Points, int S, int B), float> _houseFloors = new();

    private EditSession? _houseSession;

    // ------------------------------------------------------------------ fields

    private const int PlotQuadBudget = 6000;

    /// <summary>The fields' height above the ground.</summary>
    private const float PlotLift = 0.45f;

    /// <summary>Each plot's inset from its own square's footprint - a seam between neighbouring strips.</summary>
    private const float PlotSeam = 0.06f;

    private PlotBrush _plotBrush;
    private (int X, int Z)? _plotFrom;
    private (int, int) _plotTo;
    private string? _plotLast;
    private int _plotLastFor;
    private PlotGround _plotGround;
    private int _plotGroundFor;
    private Vector2[]? _plotAbove;
    private Vector2[]? _plotBelow;
    private long _plotCorners;

    public const string PlotTooBigWords = "THAT FIELD IS TOO BIG TO TILL AT ONCE - DRAG IT IN PARTS";
    public const string PlotOnlineWords = "ONLINE A FIELD IS BARE DIRT - SOWING IS SINGLE PLAYER FOR NOW.";
    internal const float PlotLiftForChecks = 0.45f;

    // ------------------------------------------------------------------ the shelf

    private List<ShelfEntry>? _shelf;
    private int _shelfFor;
    private double _shelfMade;
    private int _shelfScroll;
    private int _shelfFilter;
    private string? _propChosen;
    private string? _reason;
    private (int, int, int, string, int, double)? _ghostFor;
    private string? _ghostReason;

    // ------------------------------------------------------------------ roads

    private int _roadBrush;
    private bool _roadErase;
    private bool _roadOpen;
    private (int X, int Z)? _roadLast;
    private bool _roadSnapped;
    private object? _roadSession;
    private RunSet _roadSet;
    private int _roadSetFor;
    private List<RectI>? _roadRects;
    private int _roadRectsFor;
    private RoadAdvice _roadAdvice;
    private int _roadAdviceFor;
    private int _roadAdviceAsked;
    private Task<RoadAdvice>? _roadAdviceTask;
    private const int RoadQuadBudget = 3500;

    // ------------------------------------------------------------------ stations

    private System.Nullable<System.ValueTuple<int, int, int, int, double>> _stationGhostFor;
    private string _stationReason;

    // ------------------------------------------------------------------ trees

    private int _treeBrush;
    private bool _treeErase;
    private bool _treeStroke;
    private bool _treeSnapshotted;
    private (int X, int Z)? _treeLast;
    private RunSet _treeWorld;
    private int _treeWorldFor;

    // ------------------------------------------------------------------ walls

    private const int WallDrawCeiling = 2400;
    private const float WashLift = 13f;
    private (int X, int Z)? _wallFrom;
    private int _wallPenVersion;
    private IReadOnlyList<WallPiece>? _wallPieces;
    private int _wallPiecesFor;
    private (int, int, bool, int, int, int, double)? _wallGhostFor;
    private string? _wallGhostReason;
    private List<(int, int)>? _wallGhostCells;
    private int _wallGhostNew;
    private (int, int, int, double)? _gateGhostFor;
    private string? _gateGhostReason;
    private (int X, int Z)? _gateGhostCell;
    private (int, double)? _wallCheckFor;
    private PlacementFailure _wallCheck;
    private const string TooLongWords = "THAT LINE IS TOO LONG - CLICK A CORNER NEARER";

    // ------------------------------------------------------------------ opening and closing a claim

    public void OpenClaim(ClaimSession session)
    {
        // The mode must be switched first, because ClaimLive reads Mode alongside _claim.
        Open(HomesteadMode.Claim);
        _claim = session;
        _phase = ClaimPhase.Surveying;
        _patch = null;
        _patchTask = null;
        _scene = null;
        _sceneTask = null;
        _judged = null;
        _drag = DragKind.None;
        _note = "";
        _noteUntil = 0;
        _clock = 0;
        _settledFor = 0;
        _settledLine = "";
        // A new empty list together with _magnetsFor = -1 makes Magnet rebuild the candidates on
        // its first call.
        _magnets = new List<SquareKey>();
        _magnetsFor = -1;
        _view.Reset();

        HomesteadRules rules = session.Host.Rules;
        Vector3 feet = session.Host.Feet;
        // Subtracting half the span puts the feet at the square's centre. For example, feet at X
        // 103.7 with Span 32 give 103 - 16 = 87 before SnapNearest aligns it to the snap grid.
        // ClampToReach then pulls it in if needed.
        _square = ClampToReach(new SquareKey(
            SquareGeometry.SnapNearest((int)MathF.Floor(feet.X) - rules.Span / 2, rules.Snap),
            SquareGeometry.SnapNearest((int)MathF.Floor(feet.Z) - rules.Span / 2, rules.Snap)));
        // Both tasks start together; ClaimUpdate leaves Surveying only once each has delivered.
        StartPatch();
        StartScene();
    }

    /// <summary>
    /// Only the references are dropped. A task still running is not cancelled, and its result is
    /// never read because _patchTask and _sceneTask are null.
    /// </summary>
    private void CloseClaim()
    {
        _claim = null;
        _patch = null;
        _scene = null;
        _patchTask = null;
        _sceneTask = null;
        _judged = null;
    }

    private void StartPatch()
    {
        // The session and the feet are read on the calling thread, so the worker samples around
        // where the player stood when sampling began.
        ClaimSession claim = _claim!;
        IHomesteadHost host = claim.Host;
        int x = (int)MathF.Floor(host.Feet.X);
        int z = (int)MathF.Floor(host.Feet.Z);
        _patchTask = Task.Run(() =>
        {
            // A session-supplied sampler replaces local sampling entirely, and in that case
            // nothing waits on the rivers.
            var sample = claim.SamplePatch;
            if (sample != null)
                return sample(x, z);
            // Polls every 15 ms on a pool thread until the generator reports its rivers ready, so
            // the screen keeps drawing while it waits.
            while (!host.Generator.RiversReady)
                Thread.Sleep(15);
            return TerrainPatch.Sample(host.Generator, x, z, host.Rules);
        });
    }

    private void StartScene()
    {
        ClaimSession claim = _claim!;
        IHomesteadHost host = claim.Host;
        // The window is centred on the feet, and the land version is captured now so the scene is
        // built against the land as it stood at this moment.
        RectI window = WildScene.WindowAround((int)MathF.Floor(host.Feet.X), (int)MathF.Floor(host.Feet.Z), host.Rules);
        long land = host.Keeper.LandVersion;
        _sceneTask = Task.Run(() =>
        {
            var build = claim.BuildScene;
            if (build != null)
                return build(window, land);
            while (!host.Generator.RiversReady)
                Thread.Sleep(15);
            return WildScene.Build(host.Generator, window, claim.Extra, host.Rules, land);
        });
    }

    // ------------------------------------------------------------------ moving the square

    /// <summary>Pulls a square back inside the claim reach of where the player stands, snapped to the grid.</summary>
    private SquareKey ClampToReach(SquareKey wanted)
    {
        IHomesteadHost host = _claim!.Host;
        HomesteadRules rules = host.Rules;
        int span = rules.Span;
        // Reach is measured from the square's centre, so the allowed area is a circle around the
        // feet.
        double centreX = wanted.MinX + span / 2d;
        double centreZ = wanted.MinZ + span / 2d;
        double dx = centreX - host.Feet.X;
        double dz = centreZ - host.Feet.Z;
        // The reach is shortened by three quarters of a snap step and floored at 1, leaving room
        // for the snap that follows. For example, ClaimReach 64 and Snap 8 give 58.
        double reach = Math.Max(1d, rules.ClaimReach - rules.Snap * 0.75);
        double distance = Math.Sqrt(dx * dx + dz * dz);
        // The centre is pulled straight back toward the feet onto the reach circle. For example,
        // an offset of (80, 60) is 100 away, and with reach 58 it becomes (46.4, 34.8).
        if (distance > reach)
        {
            centreX = host.Feet.X + dx / distance * reach;
            centreZ = host.Feet.Z + dz / distance * reach;
        }
        // The centre is turned back into a minimum corner, rounded, then aligned to the grid.
        return new SquareKey(
            SquareGeometry.SnapNearest((int)Math.Round(centreX - span / 2d), rules.Snap),
            SquareGeometry.SnapNearest((int)Math.Round(centreZ - span / 2d), rules.Snap));
    }

    /// <summary>
    /// All square moves from keys, drags, clicks and OnMe pass through here.
    /// </summary>
    private void MoveSquare(int minX, int minZ)
    {
        HomesteadRules rules = _claim!.Host.Rules;
        SquareKey next = ClampToReach(new SquareKey(
            SquareGeometry.SnapNearest(minX, rules.Snap),
            SquareGeometry.SnapNearest(minZ, rules.Snap)));
        // The magnet candidate is clamped again because a free neighbour can lie outside the reach
        // circle.
        SquareKey? magnet = Magnet(next);
        if (magnet.HasValue)
            next = ClampToReach(magnet.Value);
        // The note is cleared only when the square actually changes, since any message was about
        // the old position.
        if (next != _square)
        {
            _square = next;
            _note = "";
        }
    }

    /// <summary>The free square beside the player's own land nearest to <paramref name="at"/>, if one is close enough to pull.</summary>
    private SquareKey? Magnet(SquareKey at)
    {
        IHomesteadHost host = _claim!.Host;
        long land = host.Keeper.LandVersion;
        // The candidate list is rebuilt only when the keeper's land version changes; otherwise the
        // cached list is scanned.
        if (_magnetsFor != land)
        {
            _magnetsFor = land;
            _magnets = new List<SquareKey>();
            // Every record owned by this account adds each of its free neighbouring lattice cells,
            // stored by the cell rectangle's minimum corner.
            foreach (HomesteadRecord record in host.Keeper.Snapshot.Records.Where(r => r.Owner == host.Account))
            {
                foreach (Lattice free in SquareGeometry.FreeNeighbours(record.Squares))
                {
                    RectI rect = record.SquareRect(free, host.Rules.Span);
                    _magnets.Add(new SquareKey(rect.MinX, rect.MinZ));
                }
            }
        }

        SquareKey? best = null;
        int bestDistance = int.MaxValue;
        foreach (SquareKey candidate in _magnets)
        {
            // Chebyshev distance in blocks, so a candidate pulls when it is within 28 on both
            // axes. For example, a candidate at (96, 64) against (80, 70) gives max(16, 6) = 16
            // and pulls. On ties the earlier candidate wins because the comparison is strict.
            int distance = Math.Max(Math.Abs(candidate.MinX - at.MinX), Math.Abs(candidate.MinZ - at.MinZ));
            if (distance <= 28 && distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return best;
    }

    private void Nudge(Vector2 direction, int steps)
    {
        HomesteadRules rules = _claim!.Host.Rules;
        // The move follows whichever world axis the camera direction leans on more, so keys follow
        // the view; exact ties go to X.
        Vector2 axis = Math.Abs(direction.X) >= Math.Abs(direction.Y)
            ? new Vector2(Math.Sign(direction.X), 0f)
            : new Vector2(0f, Math.Sign(direction.Y));
        // Each step is one snap unit, so shift (five steps) moves five times rules.Snap.
        MoveSquare(_square.MinX + (int)axis.X * rules.Snap * steps, _square.MinZ + (int)axis.Y * rules.Snap * steps);
    }

    private void OnMe()
    {
        IHomesteadHost host = _claim!.Host;
        HomesteadRules rules = host.Rules;
        // The same centring on the feet as OpenClaim, but through MoveSquare, so a nearby free
        // edge can pull the square.
        MoveSquare((int)MathF.Floor(host.Feet.X) - rules.Span / 2, (int)MathF.Floor(host.Feet.Z) - rules.Span / 2);
    }

    private void BesideMyLand()
    {
        // Called only to make sure _magnets matches the current land version; its result is
        // discarded.
        Magnet(_square);
        IHomesteadHost host = _claim!.Host;
        SquareKey? best = null;
        double bestDistance = double.MaxValue;
        int span = host.Rules.Span;
        foreach (SquareKey candidate in _magnets)
        {
            double dx = candidate.MinX + span / 2d - host.Feet.X;
            double dz = candidate.MinZ + span / 2d - host.Feet.Z;
            double reach = Math.Max(1d, host.Rules.ClaimReach - host.Rules.Snap * 0.75);
            // Candidates are filtered by the same shortened reach around the feet that
            // ClampToReach uses, then the one nearest the current square wins.
            if (dx * dx + dz * dz > reach * reach)
                continue;
            // Squared distance to the current square. Among candidates within reach, the nearest
            // wins, and ties keep the first found.
            double distance = Math.Pow(candidate.MinX - _square.MinX, 2d) + Math.Pow(candidate.MinZ - _square.MinZ, 2d);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        if (best.HasValue)
        {
            // Set directly without ClampToReach; the candidate already lies within the
            // shortened reach used when dragging.
            _square = best.Value;
            return;
        }
        Say("NO FREE EDGE OF YOUR LAND IS WITHIN REACH");
    }

    private void Say(string words)
    {
        _note = words;
        _noteUntil = _clock + 5d;
    }

    private bool ClaimLive => Mode == HomesteadMode.Claim && _claim != null;

    // ------------------------------------------------------------------ input

    private void CancelClaimPointer()
    {
        _drag = DragKind.None;
        _dragMoved = false;
    }

    private void ClaimKey(Key key, bool shift)
    {
        // Keys do nothing while Asked is true or after the claim has been sent.
        if (Asked)
            return;
        if (_phase == ClaimPhase.Settling)
            return;
        // Shift multiplies the move to five snap steps.
        int steps = shift ? 5 : 1;
        Vector2 forward = _view.Forward;
        Vector2 right = _view.Right;
        switch (key)
        {
            case Key.W:
            case Key.Up:
                Nudge(forward, steps);
                return;
            case Key.S:
            case Key.Down:
                Nudge(-forward, steps);
                return;
            case Key.D:
            case Key.Right:
                Nudge(right, steps);
                return;
            case Key.A:
            case Key.Left:
                Nudge(-right, steps);
                return;
            case Key.R:
                _view.Reset();
                return;
        }
    }

    private void ClaimDown(Vector2 position)
    {
        if (Asked)
        {
            CancelPointer();
            return;
        }
        _dragFrom = _dragStart = position;
        _dragMoved = false;
        _drag = DragKind.None;
        // While settling, or outside the 3D view, the press goes to the widgets as a click
        // instead.
        if (_phase == ClaimPhase.Settling || !_view.Holds(position))
        {
            _w.Click(position, false);
            return;
        }
        // Unproject finds the ground point under the pointer from the patch heights. Before the
        // patch arrives, every press in the view becomes a Ground press.
        if (_patch != null && _view.Unproject(position, _patch.HeightAt, out float x, out float z))
        {
            HomesteadRules rules = _claim!.Host.Rules;
            if (_square.Rect(rules.Span).Contains((int)MathF.Floor(x), (int)MathF.Floor(z)))
            {
                _drag = DragKind.Square;
                // The offset of the grab point inside the square, so the square keeps that point
                // under the pointer instead of jumping to it.
                _grab = new Vector2(x - _square.MinX, z - _square.MinZ);
                return;
            }
        }
        _drag = DragKind.Ground;
    }

    private void ClaimMove(Vector2 position)
    {
        if (Asked)
        {
            CancelPointer();
            return;
        }
        if (_drag == DragKind.None)
            return;
        // A press only becomes a drag after crossing DragSlop; from then on every move acts, even
        // if the pointer comes back near the start.
        if (!_dragMoved && Vector2.Distance(position, _dragStart) > DragSlop)
        {
            _dragMoved = true;
            if (_drag == DragKind.Ground)
                _drag = DragKind.Orbit;
        }
        if (!_dragMoved)
            return;

        if (_drag == DragKind.Square)
        {
            // Subtracting the grab offset turns the pointer's ground point back into a new minimum
            // corner.
            if (_patch != null && _view.Unproject(position, _patch.HeightAt, out float x, out float z))
                MoveSquare((int)MathF.Round(x - _grab.X), (int)MathF.Round(z - _grab.Y));
        }
        else if (_drag == DragKind.Orbit)
        {
            // The view turns by the movement since the last event: 0.012 per pixel of horizontal
            // travel for yaw and 0.008 per pixel of vertical travel for pitch.
            _view.Turn(_view.Yaw + (position.X - _dragFrom.X) * 0.012f, _view.Pitch + (position.Y - _dragFrom.Y) * 0.008f);
        }
        // Updated after every acting move, so orbiting works from deltas rather than from the
        // press point.
        _dragFrom = position;
    }

    private void ClaimUp(Vector2 position)
    {
        if (Asked)
        {
            CancelPointer();
            return;
        }
        // The drag is cleared before acting, so a release always ends the gesture.
        DragKind drag = _drag;
        bool moved = _dragMoved;
        _drag = DragKind.None;
        // A ground press released within DragSlop centres the square on the clicked point. For
        // example, a click at (140.3, 90.8) with Span 32 calls MoveSquare(124, 75).
        if (drag == DragKind.Ground && !moved && _patch != null
            && _view.Unproject(position, _patch.HeightAt, out float x, out float z))
        {
            HomesteadRules rules = _claim!.Host.Rules;
            MoveSquare((int)MathF.Round(x - rules.Span / 2f), (int)MathF.Round(z - rules.Span / 2f));
        }
    }

    private void ClaimScroll(float wheel)
    {
        if (Asked)
            return;
        if (!_view.Holds(_w.Mouse))
            return;
        // Each wheel unit scales the zoom by 1.12, and negative wheel values divide by it. For
        // example, wheel 2 multiplies the zoom by about 1.254.
        _view.Zoomed(_view.Zoom * MathF.Pow(1.12f, wheel));
    }

    // ------------------------------------------------------------------ the tick

    private void ClaimUpdate(float dt)
    {
        // Any drag in progress is dropped while Asked is true, even though the tick carries on.
        if (Asked)
            CancelPointer();
        _clock += dt;
        ClaimSession claim = _claim!;
        IHomesteadHost host = claim.Host;

        // The field is read once into a local and nulled before the result is used, so each
        // finished task is handled exactly once.
        Task<TerrainPatch>? patchTask = _patchTask;
        if (patchTask != null && patchTask.IsCompleted)
        {
            _patchTask = null;
            // A failure is only logged. Since the patch is requested only on opening, a failed
            // sample leaves the screen in Surveying.
            if (patchTask.IsCompletedSuccessfully)
                _patch = patchTask.Result;
            else
                Console.WriteLine("Homesteads: the land patch failed - " + patchTask.Exception?.GetBaseException().Message);
        }

        Task<WildScene>? sceneTask = _sceneTask;
        if (sceneTask != null && sceneTask.IsCompleted)
        {
            _sceneTask = null;
            // If a rebuild fails, the previous scene stays in use and the half-second check can
            // start another build. If the first build fails, _scene stays null and no retry
            // happens, because the check requires a scene.
            if (sceneTask.IsCompletedSuccessfully)
                _scene = sceneTask.Result;
            else
                Console.WriteLine("Homesteads: the country survey failed - " + sceneTask.Exception?.GetBaseException().Message);
        }

        if (_phase == ClaimPhase.Surveying && _patch != null && _scene != null)
        {
            _phase = ClaimPhase.Ready;
            _view.SetCentre(new Vector3(_patch.CentreX, _patch.HeightAt(_patch.CentreX, _patch.CentreZ) * 1.5f, _patch.CentreZ));
        }

        if (_phase == ClaimPhase.Settling)
        {
            _settledFor += dt;
            // Closes as soon as the session reports the claim settled, or after 12 seconds
            // regardless.
            if (claim.Settled() || _settledFor >= 12d)
                CloseRequested?.Invoke();
            return;
        }
        if (_phase != ClaimPhase.Ready)
            return;

        // Re-clamped every tick because the player can walk, which moves the reach circle.
        SquareKey clamped = ClampToReach(_square);
        if (clamped != _square)
            _square = clamped;

        // A new scene is built when the square leaves the scene's window, or when the scene's key
        // no longer matches one computed from the current land version and extras. The key test is
        // skipped when the session supplies its own BuildScene.
        if (_sceneTask == null && _clock - _sceneChecked > 0.5)
        {
            _sceneChecked = _clock;
            if (_scene != null
                && (!_scene.Covers(_square)
                    || (_scene.Key != WildScene.KeyFor(host.Generator, _scene.Window, host.Rules, host.Keeper.LandVersion, claim.Extra)
                        && claim.BuildScene == null)))
                StartScene();
        }

        // The session's Heard callback is polled each tick, and any non-empty line replaces the
        // note.
        string? heard = claim.Heard?.Invoke();
        if (heard != null && heard.Length > 0)
            Say(heard);

        if (_note.Length > 0 && _clock > _noteUntil)
            _note = "";
    }

    // ------------------------------------------------------------------ the judgement

    private Judgement Judge()
    {
        IHomesteadHost host = _claim!.Host;
        HomesteadRules rules = host.Rules;
        int deeds = HomesteadOffice.DeedsHeld(host.Player);
        // The fingerprint of where the player stands, using the same formula stored in _judgedFor.
        int standing = (int)MathF.Floor(host.Feet.X) * 31 + (int)MathF.Floor(host.Feet.Z);
        long land = host.Keeper.LandVersion;
        // A non-null gate blocks Ok below, but it is not added to Reasons.
        string? gate = HomesteadOffice.MayClaimHere(host.Facts);

        if (_judged != null)
        {
            var was = _judgedFor;
            if (was.Square == _square && was.Keeper == land && ReferenceEquals(was.Scene, _scene)
                && was.Deeds == deeds && was.Fingerprint == standing && was.Gate == gate)
                return _judged;
        }

        var judged = new Judgement { Gate = gate };
        if (_scene == null || !_scene.Covers(_square))
        {
            // While the scene is missing or does not cover the square, the judgement only reports
            // that checking is under way; no rules are applied.
            judged.Checking = true;
        }
        else
        {
            judged.Wild = _scene.Check(_square);
            judged.Ledger = host.Keeper.LedgerFor(rules).Judge(_square, host.Account, host.Mode, rules);
            judged.Kind = judged.Ledger.Kind;

            // Reasons are gathered in order: overlap refusals from the ledger first, then wild
            // offenders, then any other ledger refusal, then the deed, distance and desk checks.
            if (!judged.Ledger.Ok && judged.Ledger.Refusal == LedgerRefusal.Overlaps)
            {
                foreach (string words in judged.Ledger.Reasons)
                    judged.Reasons.Add(new Reason(words, null, judged.Ledger));
            }
            foreach (Offender offender in judged.Wild.Offenders)
                judged.Reasons.Add(new Reason(offender.Words, offender, null));
            if (!judged.Ledger.Ok && judged.Ledger.Refusal != LedgerRefusal.Overlaps)
            {
                foreach (string words in judged.Ledger.Reasons)
                    judged.Reasons.Add(new Reason(words, null, judged.Ledger));
            }
            if (deeds <= 0)
                judged.Reasons.Add(new Reason("YOU HAVE NO LAND DEED", null, null));

            double dx = _square.MinX + rules.Span / 2d - host.Feet.X;
            double dz = _square.MinZ + rules.Span / 2d - host.Feet.Z;
            // This test uses ClaimReach plus the host's ReachSlack, a looser bound than the
            // shortened reach ClampToReach enforces.
            if (dx * dx + dz * dz > Math.Pow(rules.ClaimReach + host.ReachSlack, 2d))
                judged.Reasons.Add(new Reason("THAT IS TOO FAR FROM WHERE YOU STAND", null, null));

            // The desk check runs only when the wild and ledger checks both passed and the claim
            // is not an add-on, and its answer is cached per scene in DeskFitsHere.
            if (judged.Wild.Ok && judged.Ledger.Ok && judged.Kind != ClaimKind.AddOn && !DeskFitsHere(host, rules, _square))
                judged.Reasons.Add(new Reason(HomesteadOffice.NoDeskWords, null, null));

            // DistinctBy keeps the first Reason for each text, so the order above decides which
            // offender or ledger is attached to a repeated line.
            judged.Reasons = judged.Reasons.DistinctBy(r => r.Words).ToList();
            // Ok requires every check to pass and no reason at all, including the desk and
            // distance reasons, which have no flag of their own.
            judged.Ok = judged.Wild.Ok && judged.Ledger.Ok && deeds > 0 && judged.Gate == null && judged.Reasons.Count == 0;
        }

        _judged = judged;
        _judgedFor = (_square, land, _scene, deeds, standing, gate);
        return judged;
    }

    private bool DeskFitsHere(IHomesteadHost host, HomesteadRules rules, SquareKey square)
    {
        // The cache is keyed only by the scene reference and the square; the generator and rules
        // passed in are not part of the key.
        if (!ReferenceEquals(_deskFitsFor, _scene))
        {
            _deskFits.Clear();
            _deskFitsFor = _scene;
        }
        if (_deskFits.TryGetValue(square, out bool fits))
            return fits;
        return _deskFits[square] = HomesteadOffice.DeskFits(host.Generator, rules, square);
    }

    private void PressClaim()
    {
        // Does nothing until the phase is Ready and a scene exists.
        if (_phase != ClaimPhase.Ready || _scene == null)
            return;
        // On refusal, the session's line becomes the note and the cached judgement is dropped, so
        // the next Judge recomputes it.
        HomesteadOffice.ClaimResult result = _claim!.Claim(_square, _scene);
        if (!result.Ok)
        {
            Say(result.Line);
            _judged = null;
            return;
        }
        // From here ClaimUpdate only counts down to closing, and keys and view presses are
        // ignored.
        _phase = ClaimPhase.Settling;
        _settledFor = 0;
        _settledLine = result.Line;
        _settledMode = result.Kind == ClaimKind.AddOn
            ? "ADDED TO " + (result.Record?.Name ?? "YOUR LAND")
            : result.Kind == ClaimKind.NewHomestead ? "NEW HOMESTEAD" : "FIRST HOMESTEAD";
    }

    // ------------------------------------------------------------------ drawing

    private (float X, float Y, float W, float H) ViewRect()
        => (GmTools.ViewX, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH - 40f);

    private void DrawClaim(int width, int height)
    {
        // Shell returns a horizontal shift, which is added to the x of every panel drawn after it.
        float shift = GmTools.Shell(_w, width, height);
        DrawClaimHeader(width);
        DrawClaimView(GmTools.ViewX + shift, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        DrawClaimKey(GmTools.LibX + shift);
        DrawClaimForm(GmTools.FormX + shift, GmTools.FormY, 408f, GmTools.FormH);
    }
}
