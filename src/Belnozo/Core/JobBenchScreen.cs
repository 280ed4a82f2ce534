/*
 * Runs a timed crafting bench screen where the player copies a pattern piece block by block and
 * then has it judged. Open draws a task from a pool and judges it locally. OpenServed takes a
 * single task, hands the laid cells out through HandedIn, and waits until ShowVerdict or Refused
 * is called back. Begin decides how the piece is built: on a forge shell, on a carpenter's asset
 * canvas, or in a grid of layers stored in _built. Laid turns any of the three into one list of
 * JobCell, which the preview, the check and the judging all compare against the pattern. Update
 * runs the clock, and the draw and pointer handlers all go through the shared Widgets instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using static Belnozo.Items.TradeJobs;

namespace Belnozo.Core;

/// <summary>The shop bench as a screen: the pattern turning on the left, the player's own piece turning
/// beside it, and the bench with the blocks to hand on the right. The clock runs while the piece is laid;
/// running out or handing in judges it, and a work order taken at a counter waits for its answer instead.</summary>
public sealed class JobBenchScreen
{
    /// <summary>
    /// Panel fills, each with its own alpha: the bench frame, the model panels, and the opaque
    /// plates behind the grid or canvas.
    /// </summary>
    static readonly Vector4 Glass = new(0.05f, 0.055f, 0.075f, 0.30f);
    static readonly Vector4 GlassDeep = new(0.04f, 0.045f, 0.06f, 0.38f);
    static readonly Vector4 Canvas = new(0.06f, 0.07f, 0.09f, 0.88f);

    readonly Widgets _w;
    readonly ArmourShellView _shellView;
    readonly AssetCanvasView _assetView;

    /// <summary>
    /// The trade picks the clock length, the pay, the block mapping for paints, and the judging.
    /// </summary>
    JobTrade _trade;
    string _employer = "";
    /// <summary>
    /// Only used when not served: Open sets it and NextPiece draws from it with the seeded _random,
    /// so the same seed gives the same run of tasks.
    /// </summary>
    List<JobPiece> _pool = [];
    Random _random = new();
    TradeJobs.JobTask? _task;
    /// <summary>
    /// The grid piece: each laid cell keyed by column, row and layer, holding its paint; a cell
    /// holds one paint at a time.
    /// </summary>
    readonly Dictionary<(int X, int Y, int Z), int> _built = [];

    /// <summary>The task's piece as it is being built: the shell a smith hammers blocks onto or the
    /// canvas a carpenter saws them onto, null at a table where it is a grid of blocks.</summary>
    ArmourForgeDesign? _shell;
    AssetDesign? _asset;
    /// <summary>
    /// The part of the carpenter's canvas worked on, sized in Begin around the pattern's bounds.
    /// </summary>
    AssetCanvasView.Region _assetRegion;
    /// <summary>
    /// Seconds left on the clock, counted down in Update and clamped at zero when it runs out.
    /// </summary>
    float _left;
    /// <summary>
    /// One spin and tilt shared by both model panels, so the pattern and the player's piece always
    /// turn together.
    /// </summary>
    readonly PreviewTurn _turn = new(0.55f, 0.45f, 1.35f);
    /// <summary>
    /// The grid layer being laid; it stays 0 for shells and assets, where Layers is 1.
    /// </summary>
    int _layer;
    /// <summary>
    /// The paint the next block gets, picked from the stock chips.
    /// </summary>
    int _paint;
    /// <summary>
    /// True while the check dialog is up; laying input is blocked but the clock keeps running.
    /// </summary>
    bool _checking;
    /// <summary>
    /// The blocks-out count found by Check, shown by the check dialog.
    /// </summary>
    int _checkOff;
    /// <summary>
    /// Set when a press went to the shell view, so the matching release goes back to it and not to
    /// the widgets.
    /// </summary>
    bool _pressHeld;

    /// <summary>The verdict once the piece is off the bench.</summary>
    JobVerdict? _verdict;
    /// <summary>
    /// True for a served work order: Submit hands the piece out instead of judging it here.
    /// </summary>
    bool _served;
    /// <summary>
    /// True between handing in and getting an answer, and after asking for another order; the clock
    /// stops and no laying is allowed.
    /// </summary>
    bool _awaiting;
    /// <summary>
    /// A refusal line from outside; DrawHead shows it before any hint, and Begin and Close clear
    /// it.
    /// </summary>
    string _note = "";

    public JobBenchScreen(Widgets widgets)
    {
        _w = widgets;
        _shellView = new ArmourShellView(widgets);
        _assetView = new AssetCanvasView(widgets);
    }

    const float Margin = 40f, Gap = 12f, FootH = 46f;
    const float ChipW = 150f, ChipH = 24f;

    /// <summary>One piece taken: the cash and the standing.</summary>
    public event Action<int, int>? Paid;

    /// <summary>Some of the work went through. The screen raises it when a block lands.</summary>
    public event Action? Struck;

    /// <summary>The bench is done with: the world reopens.</summary>
    public event Action? CloseRequested;

    /// <summary>The piece handed in this pass, to the work order it belongs to.</summary>
    public event Action<IReadOnlyList<JobCell>>? HandedIn;

    /// <summary>Another work order was asked for, the last one having been handed in.</summary>
    public event Action? AnotherAsked;

    /// <summary>
    /// Stays open on a verdict even after _task is gone, so the verdict dialog can still be
    /// answered.
    /// </summary>
    public bool IsOpen => _task is not null || _verdict is not null;

    internal ArmourForgeDesign? ShellForChecks => _shell;

    internal ArmourShellView ShellViewForChecks => _shellView;

    /// <summary>
    /// The clock runs and the piece can be handed in only in this state: a task, no verdict yet,
    /// and no answer awaited.
    /// </summary>
    bool Working => _task is not null && _verdict is null && !_awaiting;

    /// <summary>
    /// Laying also needs the check dialog closed; every click, key and stock handler tests this
    /// before it changes the piece.
    /// </summary>
    bool Laying => Working && !_checking;

    /// <summary>The layers to flick between: one for a shell or an asset, the task's depth for a grid,
    /// one before there is a task.</summary>
    int Layers => _shell is not null ? 1 : _asset is not null ? 1 : _task?.SizeZ ?? 1;

    /// <summary>A new piece for the job just agreed, everything unlaid.</summary>
    public void Open(string employer, JobTrade trade, List<JobPiece> pool, int seed)
    {
        _employer = employer.ToUpperInvariant();
        _trade = trade;
        _pool = pool;
        // A fresh Random from the seed, so the order of tasks drawn from the pool can be repeated.
        _random = new Random(seed);
        _verdict = null;
        _served = false;
        _awaiting = false;
        NextPiece();
    }

    /// <summary>A work order taken at a counter: no pool, the task given with its own time, and another
    /// order asked for rather than the next piece from a pool.</summary>
    public void OpenServed(string employer, JobTrade trade, TradeJobs.JobTask task, float seconds)
    {
        _employer = employer.ToUpperInvariant();
        _trade = trade;
        _pool = [];
        _served = true;
        _awaiting = false;
        // The given seconds pass through Begin, overriding the trade's own timing.
        Begin(task, seconds);
    }

    /// <summary>Take the piece off the bench with the verdict given for it.</summary>
    public void ShowVerdict(JobVerdict verdict)
    {
        // Clearing _awaiting with a verdict set leaves Working false, so the clock stays stopped.
        _awaiting = false;
        _checking = false;
        _verdict = verdict;
        if (verdict.Passed)
        {
            // Only Accepted is raised here; Paid belongs to the local judging in Submit, and a
            // served order's pay is not raised from this screen.
            Accepted?.Invoke();
        }
    }

    /// <summary>Raised when a piece is taken.</summary>
    public event Action? Accepted;

    /// <summary>Handing in was refused: the reason reads at the head of the page and the piece stays on
    /// the bench, unless the time is already out, when it is scrapped.</summary>
    public void Refused(string line)
    {
        _awaiting = false;
        _note = line;
        // With no time left, putting the piece back on the bench would only see Update hand it in
        // again on the next frame. So it is scrapped instead, judged as run out with the largest
        // possible count.
        if (_left <= 0f && _task is not null && _verdict is null)
        {
            _verdict = TradeJobs.Judge(_trade, int.MaxValue, true);
        }
    }

    public bool Served => _served;

    public string Note => _note;

    void NextPiece()
    {
        // A served order has no pool, so asking for another sets _awaiting and raises AnotherAsked
        // without starting a task.
        if (_served)
        {
            _awaiting = true;
            AnotherAsked?.Invoke();
            return;
        }

        Begin(TradeJobs.Pick(_pool, _random));
    }

    /// <summary>
    /// Resets every piece of bench state for the chosen task. The order matters: the common reset
    /// comes before the null check, so a null pick still leaves a cleared bench with _task null,
    /// and IsOpen then reads false once there is no verdict either.
    /// </summary>
    void Begin(TradeJobs.JobTask chosen, float? seconds = null)
    {
        _task = chosen;
        _built.Clear();
        _shell = null;
        _asset = null;
        _verdict = null;
        _checking = false;
        _pressHeld = false;
        _awaiting = false;
        _note = "";
        _left = seconds ?? TradeJobs.Seconds(_trade);
        _turn.Reset();
        _layer = 0;
        _paint = 0;
        if (chosen is null)
        {
            return;
        }

        // The first stock pick is the first pattern cell's paint, or 0 for an empty pattern.
        _paint = chosen.Cells.Count > 0 ? chosen.Cells[0].Paint : 0;
        _left = seconds ?? TradeJobs.Seconds(_trade, chosen.Cells.Count);
        // The piece's kind decides which builder is set up: a shell means a forge shell, a
        // carpenter means the asset canvas, and anything else lays into the grid.
        if (chosen.Piece.Shell is { } shell)
        {
            _shell = new ArmourForgeDesign(shell);
            _shellView.Recentre();
        }
        else if (chosen.Piece.Trade == JobTrade.Carpenter)
        {
            _asset = new AssetDesign();
            // The carpenter's region pads the pattern's bounds and clamps to the 0..31 canvas. For
            // example, cells on X 5..9 give min.X 5 and max.X 10 (Bounds' upper edge is
            // exclusive), so X runs 2..12. Y always starts at 0 and reaches at least 8.
            var (min, max) = Bounds(chosen.Piece.Cells);
            _assetRegion = new AssetCanvasView.Region(
                Math.Max(0, (int)min.X - 3), Math.Min(31, (int)max.X + 2),
                0, Math.Max(8, (int)max.Y + 1),
                Math.Max(0, (int)min.Z - 3), Math.Min(31, (int)max.Z + 2));
            _assetView.Recentre();
        }
        else
        {
            // A fixed grid starts on the middle level; otherwise it starts on the lowest layer the
            // pattern uses, or 0 when it has no cells.
            _layer = chosen.Piece.FixedGrid
                ? ForgeDesign.SpatialIndex(ForgeLayer.Middle)
                : chosen.Cells.Select(c => c.Z).DefaultIfEmpty(0).Min();
        }
    }

    /// <summary>Gone from the bench without a verdict: away from the screen, with the job.</summary>
    public void Close()
    {
        _task = null;
        _shell = null;
        _asset = null;
        _verdict = null;
        _checking = false;
        _served = false;
        _awaiting = false;
        _note = "";
        _built.Clear();
    }

    /// <summary>
    /// Builds the current piece as a fresh list in JobCell form, whatever it is built on. Check,
    /// Submit, the YOURS panel and the laid count all read it, so they always agree.
    /// </summary>
    List<JobCell> Laid()
    {
        if (_shell is not null)
        {
            return _shell.SidedCells()
                .Select(c => new JobCell(c.x, c.y, c.z, (int)c.material, c.side)).ToList();
        }

        if (_asset is not null)
        {
            // Asset cells carry no side, so they are given ArmourSide.Whole, the same as grid
            // cells.
            return _asset.Cells.Select(p => new JobCell(p.Key.x, p.Key.y, p.Key.z, (byte)p.Value, ArmourSide.Whole)).ToList();
        }

        return _built.Select(p => new JobCell(p.Key.X, p.Key.Y, p.Key.Z, p.Value, ArmourSide.Whole)).ToList();
    }

    public void Update(float dt)
    {
        // The preview keeps turning while the clock is stopped, so the verdict screen still
        // animates.
        _turn.Tick(dt);
        if (!Working)
        {
            return;
        }

        var was = _left;
        _left -= dt;
        // A sound plays only when the whole second shown changes. For example, going from 3.2 to
        // 2.9 turns the ceiling from 4 to 3, and 3 is odd, so it plays "clock_tock". The now >= 0
        // test keeps a reading below zero from sounding.
        var shown = (int)MathF.Ceiling(was);
        var now = (int)MathF.Ceiling(_left);
        if (now != shown && now >= 0)
        {
            // the clock ticks and tocks, and the last twenty seconds of it come a little higher and harder
            var late = _left <= 20f;
            Sfx.Play(now % 2 == 0 ? "clock_tick" : "clock_tock", late ? 0.85f : 0.5f, late ? 1.12f : 1f);
        }

        // Once handed in, the piece either has a verdict or is awaited, so Working goes false and
        // this runs only once per piece.
        if (_left <= 0f)
        {
            _left = 0f;
            // Out of time: what is laid goes in as it stands.
            Submit(true);
        }
    }

    /// <summary>
    /// Opens the check dialog with a count of blocks out, measured against the pattern now. It does
    /// not judge or stop the clock.
    /// </summary>
    void Check()
    {
        if (_task is not { } task || !Working)
        {
            return;
        }

        _checkOff = TradeJobs.BlocksOff(task.Cells, Laid());
        _checking = true;
    }

    /// <summary>
    /// ranOut is passed to the judging, and only Update's timeout passes true.
    /// </summary>
    void Submit(bool ranOut = false)
    {
        if (_task is not { } task)
        {
            return;
        }

        _checking = false;
        if (_served)
        {
            // A work order sends the laid cells on and waits for its answer.
            if (_awaiting || _verdict is not null)
            {
                return;
            }

            _awaiting = true;
            _note = "";
            HandedIn?.Invoke(Laid());
            return;
        }

        // A locally judged piece that fails keeps its verdict but raises no events; only a pass
        // raises Accepted and then Paid with the verdict's coin and standing.
        var off = TradeJobs.BlocksOff(task.Cells, Laid());
        _verdict = TradeJobs.Judge(_trade, off, ranOut);
        if (!_verdict.Passed)
        {
            return;
        }

        Accepted?.Invoke();
        Paid?.Invoke(_verdict.Coins, _verdict.Reputation);
    }

    public void OnKeyDown(Key key)
    {
        // Escape leaves from any state, even mid-check or on a verdict, and throws away the piece.
        if (key == Key.Escape)
        {
            Close();
            CloseRequested?.Invoke();
            return;
        }

        if (!Laying)
        {
            return;
        }

        // Up and Down move through the layers, clamped to 0..Layers-1, so a shell or an asset,
        // with one layer, stays on 0.
        if (key == Key.Up)
        {
            _layer = Math.Min(Layers - 1, _layer + 1);
        }

        if (key == Key.Down)
        {
            _layer = Math.Max(0, _layer - 1);
        }
    }

    /// <summary>
    /// A press goes to the first thing that claims it: the preview turn, then the shell view while
    /// laying, then the widgets. Only a press the widgets missed inside the canvas viewport starts
    /// an asset orbit.
    /// </summary>
    public void OnPointerDown(Vector2 position)
    {
        if (_turn.TryGrab(position))
        {
            return;
        }

        if (_shell is not null && Laying)
        {
            _pressHeld = true;
            _shellView.OnPointerDown(position);
            return;
        }

        var hit = _w.Click(position);
        if (_asset is not null && Laying && _assetView.InViewport(position) && !hit)
        {
            _assetView.BeginOrbit(position);
        }
    }

    public void OnPointerUp(Vector2 position)
    {
        // A release counts as a click on the widgets when Release returns false; otherwise the
        // press was a drag of the preview.
        if (_turn.Held)
        {
            if (!_turn.Release())
            {
                _w.Click(position);
            }

            return;
        }

        // A shell press is finished by the shell view; when it returns false, the release is
        // passed on as a click.
        if (_pressHeld)
        {
            _pressHeld = false;
            if (!_shellView.OnPointerUp())
            {
                _w.Click(position);
            }

            return;
        }

        if (_assetView.Orbiting && !_assetView.EndOrbit())
        {
            _w.Click(position);
        }
    }

    /// <summary>Right pulls a block back off, where there is one laid.</summary>
    public void OnPointerRightDown(Vector2 position)
    {
        _w.ClickRight(position);
    }

    /// <summary>
    /// Every view gets each move, whichever one holds the press, so a drag keeps tracking even
    /// outside its panel.
    /// </summary>
    public void OnPointerMove(Vector2 position)
    {
        _w.SetMouse(position);
        _turn.Drag(position);
        _shellView.OnPointerMove(position);
        _assetView.OnPointerMove(position);
    }

    public void OnScroll(float delta)
    {
        if (_task is null)
        {
            return;
        }

        // Unlike the keys, scrolling is not gated on Laying; one notch moves one layer in the
        // sign's direction, clamped to the valid range.
        _layer = Math.Clamp(_layer + MathF.Sign(delta), 0, Layers - 1);
    }

    public void Draw(int width, int height)
    {
        if (_task is not { } task)
        {
            return;
        }

        // Three equal columns below the head. For example, at width 1280 the width is (1280 - 80 -
        // 24) / 3 = 392 each: the pattern, the player's piece, then the bench.
        var x = Margin;
        var top = 88f;
        var modelWidth = (width - Margin * 2 - ChipH) / 3f;
        var panelHeight = height - top - Margin;
        DrawHead(width, task);
        DrawReadout(width);

        // Both panels are framed by the pattern's box, so the player's piece shows at the same
        // scale and position as the pattern.
        var frame = Bounds(task.Piece.Cells);
        DrawModelPanel(x, top, modelWidth, panelHeight, "THE PATTERN", task.Piece.Cells, frame, Widgets.Accent, null);
        DrawModelPanel(x + modelWidth + Gap, top, modelWidth, panelHeight, "YOURS", Laid(), frame, Widgets.GoodText, null);
        // The hole spans both model panels, so a drag over either one turns the shared preview.
        _turn.SetHole(x, top, modelWidth * 2f + Gap, panelHeight);
        _turn.DrawReset(_w, _w.Hot, x + modelWidth - 112f, top + ChipH, ChipH + 76f, ChipH - 4f);
        DrawBench(x + (modelWidth + Gap) * 2f, top, modelWidth, panelHeight, task);
        // The check dialog draws before the verdict, so a verdict, when there is one, always sits
        // on top.
        if (_checking)
        {
            DrawCheck(width, height);
        }

        if (_verdict is not null)
        {
            DrawVerdict(width, height);
        }
    }

    void DrawHead(int width, TradeJobs.JobTask task)
    {
        _w.Ui.TextShadowed(width * 0.5f - BitmapFont.Measure(task.Title, 2) * 0.5f, 22f, 2, Widgets.White,
            task.Title);
        // A refusal first, then the hints while working, else where the piece stands.
        var line = _note.Length > 0
            ? _note
            : Working
                ? _shell is not null
                    ? "CLICK A FACE TO HAMMER A BLOCK ON - RIGHT CLICK TAKES ONE OFF - DRAG TO TURN IT - ESC QUITS THE JOB"
                    : _asset is not null
                        ? "CLICK A FACE TO SAW A BLOCK ON - RIGHT CLICK TAKES ONE OFF - DRAG TO TURN IT - ESC QUITS THE JOB"
                        : "CLICK TO HAMMER A BLOCK - RIGHT CLICK LIFTS ONE - ESC QUITS THE JOB"
                : _awaiting
                    ? "THE CRAFTSMAN IS LOOKING IT OVER"
                    : "THE PIECE IS OFF THE BENCH";
        _w.Ui.TextShadowed(width * 0.5f - BitmapFont.Measure(line, 1) * 0.5f, 48f, 1, Widgets.Dim, line);
    }

    void DrawReadout(int width)
    {
        var (coins, reputation) = TradeJobs.FullPay(_trade);
        var seconds = (int)MathF.Ceiling(_left);
        // The clock turns to the warning colour at 45 seconds and to danger at 20, the same point
        // where the tick grows louder.
        var colour = _left <= 20f ? Widgets.DangerText : _left <= 45f ? Widgets.WarnText : Widgets.White;
        // Shown as minutes and zero-padded seconds: 75 reads 1:15 and 5 reads 0:05.
        var clock = $"{seconds / 60}:{seconds % 60:00}";
        var right = width - Margin;
        _w.Ui.TextShadowed(right - BitmapFont.Measure("TIME LEFT", 1), 18f, 1, Widgets.Dim, "TIME LEFT");
        _w.Ui.TextShadowed(right - BitmapFont.Measure(clock, 4), 34f, 4, colour, clock);
        var pays = $"{coins} COIN AND {reputation} STANDING FOR A PERFECT PIECE";
        _w.Ui.TextShadowed(right - BitmapFont.Measure(pays, 1), 76f, 1, Widgets.Dim, pays);
    }

    /// <summary>The box enclosing some cells.</summary>
    static (Vector3 Min, Vector3 Max) Bounds(IReadOnlyList<JobCell> cells)
    {
        if (cells.Count == 0)
        {
            return (Vector3.Zero, Vector3.One);
        }

        return (
            new Vector3(cells.Min(c => c.X), cells.Min(c => c.Y), cells.Min(c => c.Z)),
            new Vector3(cells.Max(c => c.X) + 1, cells.Max(c => c.Y) + 1, cells.Max(c => c.Z) + 1));
    }

    /// <summary>A framed panel with its heading and block count, the cells turning within it.</summary>
    void DrawModelPanel(float x, float y, float w, float h, string heading,
        IReadOnlyList<JobCell> cells, (Vector3 Min, Vector3 Max) frame, Vector4 tint, string? note)
    {
        _w.Frame(x, y, w, h, GlassDeep);
        _w.Label(x + Gap, y + 10f, 1, heading, tint);
        if (note is not null)
        {
            _w.Label(x + Gap, y + 26f, 1, note, Widgets.Dim);
        }

        if (cells.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f, 1, "NOTHING LAID YET", Widgets.Dim);
            return;
        }

        _w.LabelRight(x + w - Gap, y + 10f, 1, $"{cells.Count} BLOCKS", Widgets.Dim);
        DrawSpinning(cells, frame, x + 8f, y + 44f, w - 16f, h - 56f);
    }

    /// <summary>The cells as shaded cubes, turned by the preview's spin and tilt, painted back to front.</summary>
    void DrawSpinning(IReadOnlyList<JobCell> cells, (Vector3 Min, Vector3 Max) frame,
        float x, float y, float w, float h)
    {
        var yaw = _turn.Spin;
        var cy = MathF.Cos(yaw);
        var sinY = MathF.Sin(yaw);
        var cp = MathF.Cos(_turn.Tilt);
        var sp = MathF.Sin(_turn.Tilt);
        var centre = (frame.Min + frame.Max) * 0.5f;
        var wide = frame.Max - frame.Min;
        // Across is the diagonal of the X-Z footprint, which bounds the width at any spin, so the
        // scale doesn't swing as the piece turns.
        var across = MathF.Max(1f, MathF.Sqrt(wide.X * wide.X + wide.Z * wide.Z));
        var depth = MathF.Max(1f, wide.Y * cp + across * sp);
        // Pixels per block is whichever fits both width and height, capped at 44. For example,
        // with a 300-wide area and an across of 5, the fit is (300 - 24) / 5 = 55.2, so the cap of
        // 44 is used.
        var scale = MathF.Min(MathF.Min((w - ChipH) / across, (h - ChipH) / depth), 44f);

        // Centres the point on the frame, spins it about the vertical axis by yaw, then tilts it;
        // the result's Z is its depth toward the viewer.
        Vector3 View(float px, float py, float pz)
        {
            var sx = px - centre.X;
            var sy = py - centre.Y;
            var sz = pz - centre.Z;
            var u = sx * cy + sz * sinY;
            var v = -sx * sinY + sz * cy;
            return new Vector3(u, sy * cp - v * sp, v * cp + sy * sp);
        }

        // Screen Y runs downward, so the view's Y is subtracted.
        Vector2 Flat(Vector3 v) => new(x + w * 0.5f + v.X * scale, y + h * 0.5f - v.Y * scale);

        // A face normal's depth component, worked the same way as View's Z: a positive value means
        // the face points at the viewer.
        float Toward(int nx, int ny, int nz)
        {
            var lz = -nx * sinY + nz * cy;
            return ny * sp + lz * cp;
        }

        var faces = new List<(float Order, Vector2[] Quad, Vector4 Colour)>();
        // the faces: unit-cube corner indices (&4: upper corner), their shade and their outward normal.
        (int A, int B, int C, int D, float Shade, int Nx, int Ny, int Nz)[] cube =
        {
            (4, 5, 6, 7, 1f, 0, 1, 0),
            (3, 2, 1, 0, 0.45f, 0, -1, 0),
            (1, 2, 6, 5, 0.68f, 1, 0, 0),
            (3, 0, 4, 7, 0.68f, -1, 0, 0),
            (2, 3, 7, 6, 0.84f, 0, 0, 1),
            (0, 1, 5, 4, 0.84f, 0, 0, -1),
        };
        foreach (var c in cells)
        {
            var (x0, x1) = (c.X, c.X + 1);
            var (y0, y1) = (c.Y, c.Y + 1);
            var (z0, z1) = (c.Z, c.Z + 1);

            // Corners 0-3 are the bottom square at y0 and 4-7 the top square at y1, going in the
            // same order, which matches the cube table's indices.
            Span<Vector3> v =
            [
                View(x0, y0, z0), View(x1, y0, z0), View(x1, y0, z1), View(x0, y0, z1),
                View(x0, y1, z0), View(x1, y1, z0), View(x1, y1, z1), View(x0, y1, z1),
            ];

            var tintC = Tint(c.Paint);
            foreach (var (a, b, cc, d, shade, nx, ny, nz) in cube)
            {
                if (Toward(nx, ny, nz) <= 0f)
                {
                    continue;
                }

                Vector2[] quad = [Flat(v[a]), Flat(v[b]), Flat(v[cc]), Flat(v[d])];
                // The mean depth of the four corners is the face's sort key.
                var depthOf = (v[a].Z + v[b].Z + v[cc].Z + v[d].Z) * 0.25f;
                faces.Add((depthOf, quad, new Vector4(tintC * shade, 1f)));
            }
        }

        // Lowest depth first, so faces farther away are drawn before and covered by nearer ones.
        faces.Sort((a, b) => a.Order.CompareTo(b.Order));
        foreach (var (_, quad, colour) in faces)
        {
            _w.Ui.Polygon(quad[0], quad[1], quad[2], quad[3], colour);
        }
    }

    /// <summary>
    /// A paint is mapped by the trade to a block type, and that type's palette colour is used.
    /// </summary>
    Vector3 Tint(int paint) => Blocks.Palette[(byte)BlockOf(_trade, paint)];

    void DrawBench(float x, float y, float w, float h, TradeJobs.JobTask task)
    {
        _w.Frame(x, y, w, h, Glass);
        _w.Label(x + Gap, y + 10f, 1, "THE BENCH", Widgets.Accent);

        // The stock sits over the foot; the piece's own bench takes what is left above it.
        var stockHeight = StockHeight(task, w - ChipH);
        var levelTop = y + h - FootH - stockHeight;
        var gridTop = y + 32f;
        var gridBottom = levelTop - 8f;

        if (_shell is { } shell)
        {
            DrawShellBench(x, gridTop, w, gridBottom - gridTop, shell);
        }
        else if (_asset is { } design)
        {
            DrawCanvasBench(x, gridTop, w, gridBottom - gridTop, design);
        }
        else
        {
            DrawGridBench(x, gridTop, w, gridBottom - gridTop, task);
        }

        DrawStock(x + Gap, levelTop, w - ChipH, task);

        var laid = Laid().Count;
        _w.Label(x + Gap, y + h - 28f, 1, $"{laid} OF {task.Cells.Count} LAID", Widgets.White);
        // Submitting only opens the check dialog, and the button is live only while laying.
        _w.Button(x + w - 212f, y + h - FootH + 4f, 200f, 36f, "SUBMIT PIECE", Check, Widgets.Good, Laying);
    }

    /// <summary>The grid for the block pieces: a row of layer chips to flick between, then the current
    /// layer's cells to lay and lift.</summary>
    void DrawGridBench(float x, float y, float w, float h, TradeJobs.JobTask task)
    {
        var chipsW = w - ChipH;
        var chipsY = y;
        var chipRows = 1;
        float gridX;
        float gridY;
        float gridWidth;
        float gridHeight;
        // A fixed grid flicks among three named levels, whose layer numbers come from ForgeDesign.
        // Any other grid gets one numbered chip per layer of the task's depth.
        if (task.Piece.FixedGrid)
        {
            // Three fixed levels to flick between: back, middle and front.
            (int Layer, string Label)[] levels =
            [
                (ForgeDesign.SpatialIndex(ForgeLayer.Back), "BACK"),
                (ForgeDesign.SpatialIndex(ForgeLayer.Middle), "MIDDLE"),
                (ForgeDesign.SpatialIndex(ForgeLayer.Front), "FRONT"),
            ];
            var chipGap = (chipsW - 16f) / levels.Length;
            for (var i = 0; i < levels.Length; i++)
            {
                var (level, label) = levels[i];
                var count = _built.Count(b => b.Key.Z == level);
                _w.Button(x + Gap + i * (chipGap + 8f), chipsY, chipGap, ChipH,
                    count > 0 ? $"{label} ({count})" : label, () => _layer = level,
                    _layer == level ? Widgets.AccentWash : Widgets.PanelLight, Laying);
            }
        }
        else
        {
            // One chip per layer of the task's depth, wrapping into rows where they don't fit.
            var depth = task.SizeZ;
            // Chips are 26 to 64 wide and wrap into rows. For example, depth 10 over 276 gives
            // (276 - 36) / 10 = 24, raised to 26; then floor(280 / 30) = 9 per row, so 2 rows.
            var chipW = MathF.Max(26f, MathF.Min(64f, (chipsW - (depth - 1) * 4f) / depth));
            var chipsA = Math.Max(1, (int)MathF.Floor((chipsW + 4f) / (chipW + 4f)));
            chipRows = (depth + chipsA - 1) / chipsA;
            for (var i = 0; i < depth; i++)
            {
                var captured = i;
                var count = _built.Count(b => b.Key.Z == i);
                var cx = x + Gap + i % chipsA * (chipW + 4f);
                var cy = chipsY + i / chipsA * 28f;
                // The block count shows on a chip only when it is at least 56 wide, since narrow
                // chips have room for the number alone.
                _w.Button(cx, cy, chipW, ChipH, chipW >= 56f && count > 0 ? $"{i + 1} ({count})" : $"{i + 1}",
                    () => _layer = captured, _layer == i ? Widgets.AccentWash : Widgets.PanelLight, Laying);
            }
        }

        gridY = y + chipRows * 28f + 8f;
        var areaH = h - chipRows * 28f - 8f;
        // Square cells fit both the width and the height left under the chips, clamped to 8..40
        // pixels, and the grid is centred in that area.
        var cell = MathF.Min(chipsW / task.SizeX, areaH / task.SizeY);
        cell = MathF.Max(8f, MathF.Min(cell, 40f));
        gridWidth = cell * task.SizeX;
        gridHeight = cell * task.SizeY;
        gridX = x + Gap + (chipsW - gridWidth) * 0.5f;
        gridY = gridY + (areaH - gridHeight) * 0.5f;
        _w.Ui.Rect(gridX - 6f, gridY - 6f, gridWidth + Gap, gridHeight + Gap, Canvas);
        _w.Ui.RectOutline(gridX - 6f, gridY - 6f, gridWidth + Gap, gridHeight + Gap, 1f, Widgets.Border);

        for (var row = 0; row < task.SizeY; row++)
        {
            for (var col = 0; col < task.SizeX; col++)
            {
                var cx = gridX + col * cell;
                // Rows are flipped so that row 0 is at the bottom, which matches the pattern's Y
                // going up.
                var cy = gridY + (task.SizeY - 1 - row) * cell;
                var at = (col, row, _layer);
                var has = _built.TryGetValue(at, out var laid);
                _w.Ui.Rect(cx + 1f, cy + 1f, cell - 2f, cell - 2f,
                    has ? new Vector4(Tint(laid), 1f) : new Vector4(0.15f, 0.17f, 0.21f, 1f));
                if (!has)
                {
                    _w.Ui.RectOutline(cx + 1f, cy + 1f, cell - 2f, cell - 2f, 1f, new Vector4(0.22f, 0.25f, 0.30f, 1f));
                }

                if (!Laying)
                {
                    continue;
                }

                if (_w.Hovered(cx, cy, cell, cell))
                {
                    _w.Ui.RectOutline(cx, cy, cell, cell, 1f, Widgets.Accent);
                }

                // The paint is read when the cell is drawn. A click with the same paint already
                // there does nothing, so Struck doesn't fire; a different paint overwrites the
                // cell and strikes.
                var paint = _paint;
                _w.Hot(cx, cy, cell, cell, () =>
                {
                    if (_built.TryGetValue(at, out var now) && now == paint)
                    {
                        return;
                    }

                    _built[at] = paint;
                    Struck?.Invoke();
                });
                _w.HotRight(cx, cy, cell, cell, () => _built.Remove(at));
            }
        }

        // the line between handle and blade, where the piece has one
        if (task.Piece.HandleColumns > 0 && task.Piece.HandleColumns < task.SizeX)
        {
            var split = gridX + task.Piece.HandleColumns * cell;
            _w.Ui.Rect(split - 1f, gridY - 6f, 2f, task.SizeY * cell + Gap,
                Widgets.Fade(Widgets.White, 0.45f));
            _w.Label(gridX, gridY - 20f, 1, "HANDLE", Widgets.Dim);
            _w.LabelRight(gridX + gridWidth, gridY - 20f, 1, "BLADE", Widgets.Dim);
        }
        else if (task.Piece.HandleRows > 0 && task.Piece.HandleRows < task.SizeY)
        {
            // The handle rows sit at the bottom, because the rows are flipped.
            var row = gridY + (task.SizeY - task.Piece.HandleRows) * cell;
            _w.Ui.Rect(gridX - 6f, row - 1f, gridWidth + Gap, 2f, Widgets.Fade(Widgets.White, 0.45f));
            _w.Label(gridX, row + 4f, 1, "HANDLE", Widgets.Dim);
            _w.Label(gridX, gridY - 20f, 1, "BLADE", Widgets.Dim);
        }
    }

    /// <summary>The four layers with their block counts, then the shell view on its plate.</summary>
    void DrawShellBench(float x, float y, float w, float h, ArmourForgeDesign shell)
    {
        // Four equal layer chips, each with its layer's tint and its block count; they only show
        // information and take no clicks.
        var chipsW = w - ChipH;
        var chipGap = chipsW / 4f;
        for (var i = 0; i < 4; i++)
        {
            var cx = x + Gap + i * chipGap;
            _w.Ui.Rect(cx, y, chipGap - 2f, 30f, Widgets.Shade);
            _w.Ui.Rect(cx + 8f, y + 8f, 14f, 14f, ArmourShellView.LayerTint(i));
            _w.Ui.RectOutline(cx + 8f, y + 8f, 14f, 14f, 1f, Widgets.Border);
            _w.Label(cx + 30f, y + 11f, 1, $"LAYER {i + 1} - {shell.BlockCountOn(i)}", Widgets.White);
        }

        var plate = (X: x + Gap, Y: y + Margin, W: chipsW, H: h - Margin);
        _w.Ui.Rect(plate.X, plate.Y, plate.W, plate.H, Canvas);
        _w.Ui.RectOutline(plate.X, plate.Y, plate.W, plate.H, 1.0f, Widgets.Border);
        // The shell view does the hammering itself with the current paint as its material. It
        // calls back so the screen can raise Struck, and the Laying flag lets it block input.
        _shellView.Draw(shell, (ForgeMaterial)_paint, plate, () => Struck?.Invoke(), () => { }, Laying);
    }

    /// <summary>The carpenter's plate: the asset canvas over the task's region, with a button to reset
    /// its view.</summary>
    void DrawCanvasBench(float x, float y, float w, float h, AssetDesign asset)
    {
        _w.Label(x + Gap, y + 8f, 1, "THE PLATE", Widgets.Dim);
        _w.Button(x + w - Gap - 120f, y, 120f, ChipH, "RESET VIEW", () => _assetView.Recentre(), Widgets.PanelLight, enabled: true);
        var plate = (X: x + Gap, Y: y + 32f, W: w - ChipH, H: h - 32f);
        _w.Ui.Rect(plate.X, plate.Y, plate.W, plate.H, Canvas);
        _w.Ui.RectOutline(plate.X, plate.Y, plate.W, plate.H, 1f, Widgets.Border);
        // The canvas calls these back for a click or a face click (both paint), and for a right
        // click, which erases. Each handler checks Laying again, since the canvas calls them
        // whatever the screen state.
        _assetView.Draw(asset, plate, _assetRegion, null,
            (cx, cy, cz) =>
            {
                if (!Laying)
                {
                    return;
                }
                // Struck is raised only when Paint returns true.
                if (asset.Paint(cx, cy, cz, (BlockType)(byte)_paint))
                {
                    Struck?.Invoke();
                }
            },
            (_, _, _, cx, cy, cz) =>
            {
                if (!Laying)
                {
                    return;
                }
                if (asset.Paint(cx, cy, cz, (BlockType)(byte)_paint))
                {
                    Struck?.Invoke();
                }
            },
            (cx, cy, cz) =>
            {
                if (Laying)
                {
                    asset.Erase(cx, cy, cz);
                }
            });
    }

    /// <summary>Chips per row for the stock of a bench so wide.</summary>
    static int ChipsPerRow(float w) => Math.Max(1, (int)MathF.Floor((w + 6f) / (ChipW + 6f)));

    /// <summary>The height the stock takes: its heading over its rows of chips.</summary>
    static float StockHeight(TradeJobs.JobTask task, float w)
    {
        // Rows are rounded up and at least one, under a 22-pixel heading; for example, 7 paints at
        // 2 per row take 4 rows, and 22 + 4 × 28 = 134.
        var rows = (task.Piece.Palette.Count + ChipsPerRow(w) - 1) / ChipsPerRow(w);
        return 22f + Math.Max(1, rows) * (ChipH + 4f);
    }

    /// <summary>Their whole stock of blocks, to hand for free.</summary>
    void DrawStock(float x, float y, float w, TradeJobs.JobTask task)
    {
        _w.Label(x, y, 1, "THEIR STOCK - AS MUCH AS YOU LIKE", Widgets.Accent);
        var perRow = ChipsPerRow(w);
        var colWidth = ChipW + 6f;
        var i = 0;
        foreach (var paint in task.Piece.Palette)
        {
            var cx = x + i % perRow * colWidth;
            var cy = y + 22f + i / perRow * (ChipH + 4f);
            i++;
            var picked = paint == _paint;
            _w.Ui.Rect(cx, cy, ChipW, ChipH, picked ? Widgets.AccentWash : Widgets.PanelLight);
            _w.Ui.RectOutline(cx, cy, ChipW, ChipH, 1f, picked ? Widgets.Accent : Widgets.Border);
            _w.Ui.Rect(cx + 5f, cy + 5f, 14f, 14f, new Vector4(Tint(paint), 1f));
            var name = PaintName(_trade, paint);
            // Names longer than 14 characters are cut to the first 14 to fit the chip.
            _w.Label(cx + 26f, cy + 8f, 1, name.Length > 14 ? name[..14] : name, Widgets.White);
            if (Laying)
            {
                var value = paint;
                _w.Hot(cx, cy, ChipW, ChipH, () => _paint = value);
            }
        }
    }

    void DrawCheck(int width, int height)
    {
        _w.Dimmer(width, height);
        // Hot zones with empty actions over the whole screen catch clicks, so the bench under the
        // dialog doesn't take them.
        _w.Hot(0, 0, width, height, () => { });
        _w.HotRight(0, 0, width, height, () => { });

        var dw = 560f;
        var dh = 300f;
        var dx = (width - dw) * 0.5f;
        var dy = (height - dh) * 0.5f;
        var off = _checkOff;
        // Judged as if handed in now, without running out. Green means nothing is out, the warning
        // colour a pass with some out, and danger a scrap.
        var preview = TradeJobs.Judge(_trade, off);
        var colour = off == 0 ? Widgets.GoodText : preview.Passed ? Widgets.WarnText : Widgets.DangerText;

        _w.Frame(dx, dy, dw, dh);
        _w.Ui.Rect(dx, dy, 3f, dh, colour);
        _w.LabelCentred(dx + dw * 0.5f, dy + 26f, 2, $"{_employer} LOOKS IT OVER", Widgets.White);
        _w.LabelCentred(dx + dw * 0.5f, dy + 76f, 3, BlocksOutLine(off), colour);
        var line = preview.Passed
            ? $"HANDED IN NOW IT WOULD FETCH {preview.Coins} COIN AND {preview.Reputation} STANDING"
            : "HANDED IN NOW IT WOULD BE SCRAPPED";
        _w.LabelCentred(dx + dw * 0.5f, dy + 130f, 1, line, Widgets.White);
        _w.LabelCentred(dx + dw * 0.5f, dy + 154f, 1, "THE CLOCK IS STILL RUNNING", Widgets.Dim);
        _w.Button(dx + Margin, dy + dh - 62f, 220f, Margin, "KEEP WORKING", () => _checking = false, enabled: true);
        _w.Button(dx + dw - 260f, dy + dh - 62f, 220f, Margin, "TURN IT IN",
            () => { _checking = false; Submit(); }, Widgets.Good, true);
    }

    /// <summary>Out of place, said plainly.</summary>
    static string BlocksOutLine(int off) => off switch
    {
        0 => "NOTHING OUT OF PLACE",
        1 => "ONE BLOCK OUT",
        _ => $"{off} BLOCKS OUT",
    };

    void DrawVerdict(int width, int height)
    {
        if (_verdict is not { } verdict)
        {
            return;
        }

        _w.Dimmer(width, height);
        // The same click guard as the check dialog; only the two buttons below respond.
        _w.Hot(0, 0, width, height, () => { });
        _w.HotRight(0, 0, width, height, () => { });

        var dw = 560f;
        var dh = 320f;
        var dx = (width - dw) * 0.5f;
        var dy = (height - dh) * 0.5f;
        var colour = verdict.Passed ? Widgets.GoodText : Widgets.DangerText;

        _w.Frame(dx, dy, dw, dh);
        _w.Ui.Rect(dx, dy, 3f, dh, colour);
        _w.LabelCentred(dx + dw * 0.5f, dy + 26f, 3, verdict.Passed ? "TAKEN" : "SCRAPPED", colour);
        _w.LabelCentred(dx + dw * 0.5f, dy + 74f, 1, verdict.Headline, Widgets.White);
        // What came out beside it, so a passed piece never reads as a failure or a failed one as good.
        _w.LabelCentred(dx + dw * 0.5f, dy + 104f, 2,
            verdict.Passed ? $"{BlocksOutLine(verdict.BlocksOff)}  -  {verdict.Coins} COIN" : BlocksOutLine(verdict.BlocksOff),
            colour);

        var row = dy + 150f;
        _w.Label(dx + Margin, row, 1, "BLOCKS OUT", Widgets.Dim);
        _w.LabelRight(dx + dw - Margin, row, 1, $"{verdict.BlocksOff}", Widgets.White);
        row += ChipH;
        _w.Label(dx + Margin, row, 1, "COIN", Widgets.Dim);
        _w.LabelRight(dx + dw - Margin, row, 1, $"{verdict.Coins}", verdict.Coins > 0 ? Widgets.GoodText : Widgets.Dim);
        row += ChipH;
        _w.Label(dx + Margin, row, 1, "STANDING", Widgets.Dim);
        _w.LabelRight(dx + dw - Margin, row, 1, $"{verdict.Reputation}", verdict.Reputation > 0 ? Widgets.GoodText : Widgets.Dim);

        // Another piece goes through NextPiece: a pool draws a new task, and a served order raises
        // AnotherAsked and waits.
        _w.Button(dx + Margin, dy + dh - 62f, 220f, Margin, "ANOTHER PIECE", NextPiece, Widgets.Good, true);
        _w.Button(dx + dw - 260f, dy + dh - 62f, 220f, Margin, "THAT WILL DO", () => { Close(); CloseRequested?.Invoke(); }, enabled: true);
    }
}
