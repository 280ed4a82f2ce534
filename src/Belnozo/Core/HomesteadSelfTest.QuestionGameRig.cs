/*
 * Test doubles for the homestead self-test. AskBox stands in for a save, discard or stay question;
 * its GuardFor builds the QuestionGuard that Hands asks before any handler sees a press, release,
 * move, wheel, key or typed character. QuestionGame wraps an uninitialized Game: its constructor
 * installs the widgets, the three screens and the land screen by reflection and puts the game on
 * the None screen, and only then are Show, GoOnline, Call, Guard and Up meaningful. EditRoom
 * drives a HomesteadScreen frame by frame. The remaining classes are views, sinks, world features,
 * terrain samplers and voxel sources.
 */
using System.Numerics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using Silk.NET.Maths;

namespace Belnozo.Core;

/// <summary>
/// The new-game walk-through, driven against the real <see cref="Game"/>: its state
/// fields are read and set via reflection, and its input goes through the same guard
/// the game asks first.
/// </summary>
internal static partial class HomesteadSelfTest
{
    private sealed partial class FixedPlans : IPlanResolver
    {
        /// <summary>
        /// Returns the first definition whose Name equals the plan exactly, or null when none
        /// matches; with duplicate names the earlier entry wins.
        /// </summary>
        public StructureDefinition? Structure(string plan) =>
            definitions.FirstOrDefault(d => d.Name == plan);
    }

    /// <summary>
    /// Each answer bumps its own counter, and when CloseOnAnswer is set any answer also clears Up,
    /// so Frame stops drawing and the guard's up-check reads false.
    /// </summary>
    private sealed class AskBox
    {
        /// <summary>
        /// Declined is only bumped through the guard's decline callback, never by a button.
        /// </summary>
        public int Saves, Discards, Stays, Declined;
        /// <summary>
        /// Running sum of every wheel delta the guard hands to the box.
        /// </summary>
        public float Wheeled;
        public bool Up, CloseOnAnswer;
        /// <summary>
        /// Centre of the button row; the panel and all three buttons are laid out around this
        /// point.
        /// </summary>
        public System.Numerics.Vector2 Discard;

        /// <summary>
        /// Taking the counter by ref lets one helper serve all four counters.
        /// </summary>
        private void Answered(ref int counter)
        {
            counter++;
            if (CloseOnAnswer) Up = false;
        }

        /// <summary>
        /// Draws nothing unless Up. The dimmer and a full-screen hot area are registered before the
        /// panel and buttons, and a click landing on the hot area counts as a Stay. With Discard =
        /// (960, 540), bw = 130 and bh = 32: by = 524, SAVE starts at x 753, DISCARD at 895, STAY
        /// at 1037 (12 px gaps), and the panel spans x 741 to 1179 and y 468 to 612.
        /// </summary>
        public void Frame(Widgets w, int width, int height)
        {
            if (!Up) return;
            w.Dimmer(width, height);
            w.Hot(0, 0, width, height, () => Answered(ref Stays));
            float bw = 130, bh = 32;
            float by = Discard.Y - bh * 0.5f;
            w.Frame(Discard.X - bw * 1.5f - 24, by - 56, bw * 3 + 24 + 24, bh + 112, new System.Numerics.Vector4(0.10f, 0.09f, 0.07f, 0.98f));
            w.Button(Discard.X - bw * 1.5f - 12, by, bw, bh, "SAVE", () => Answered(ref Saves), Widgets.Good);
            w.Button(Discard.X - bw * 0.5f, by, bw, bh, "DISCARD", () => Answered(ref Discards), Widgets.Danger);
            w.Button(Discard.X + bw * 0.5f + 12, by, bw, bh, "STAY", () => Answered(ref Stays));
        }

        /// <summary>
        /// The guard for this box: widget clicks, hover, the wheel, a decline, and the
        /// pointer cancel on the land screen.
        /// </summary>
        public QuestionGuard GuardFor(Belnozo.Rendering.Widgets w, HomesteadScreen land) => new(
            () => Up,
            at => w.Click(at),
            at => w.SetMouse(at),
            delta => Wheeled += delta,
            () => Answered(ref Declined),
            () => { if (land == null) return false; land.CancelPointer(); return true; });
    }
    /// <summary>
    /// One window's worth of input.  A <see cref="QuestionGuard"/>, when given, is asked
    /// first on every entry point; only what it does not take reaches the handlers.
    /// </summary>
    private sealed class Hands {
        /// <summary>
        /// Every handler defaults to a no-op, so a test sets only the ones it needs through init.
        /// </summary>
        public Action<Vector2> OnDown { get; init; } = _ => { };
        public Action<Vector2> OnUp { get; init; } = _ => { };
        public Action<Vector2> OnRightDown { get; init; } = _ => { };
        public Action<Vector2> OnRightUp { get; init; } = _ => { };
        public Action<Vector2> OnOver { get; init; } = _ => { };
        public Action<float> OnWheel { get; init; } = _ => { };
        public Action<Key, bool> OnKey { get; init; } = (_, _) => { };
        public Action<char> OnType { get; init; } = _ => { };
        /// <summary>
        /// When null, every event goes straight to the handlers.
        /// </summary>
        private readonly QuestionGuard? _guard;
        private readonly Widgets _widgets;

        public Hands(QuestionGuard? guard, Widgets widgets)
        {
            _guard = guard;
            _widgets = widgets;
        }

        public void Press(Vector2 at, MouseButton button = MouseButton.Left)
        {
            // The == true test treats a missing guard, whose result is null, the same as a guard
            // that did not take the press.
            if (_guard?.Press(button, at) == true) return;
            // Any button other than Left, including middle, goes to the right-button handlers.
            if (button == MouseButton.Left) OnDown(at);
            else OnRightDown(at);
        }

        public void Release(Vector2 at, MouseButton button = MouseButton.Left)
        {
            // The guard gets only the button on release, not the position.
            if (_guard?.Release(button) == true) return;
            if (button == MouseButton.Left) OnUp(at);
            else OnRightUp(at);
        }

        /// <summary>
        /// Both consumers of the mouse: the widgets' <c>SetMouse</c> first, then the
        /// land's hover.
        /// </summary>
        public void Move(Vector2 at)
        {
            // A move the guard takes reaches neither the widgets nor the land's hover.
            if (_guard?.Move(at) == true) return;
            _widgets.SetMouse(at);
            OnOver(at);
        }

        /// <summary>
        /// The delta reaches OnWheel when there is no guard or the guard returns false.
        /// </summary>
        public void Turn(float delta) { if (_guard?.Wheel(delta) != true) OnWheel(delta); }

        public void KeyDown(Key key, bool ctrl = false)
        {
            // The ctrl flag is not passed to the guard; only the handler sees it.
            if (_guard?.KeyDown(key) == true) return;
            OnKey(key, ctrl);
        }

        /// <summary>
        /// The guard's Typed receives no character; if it takes the keystroke, OnType is skipped.
        /// </summary>
        public void Type(char c) { if (_guard?.Typed() != true) OnType(c); }
    }

    /// <summary>
    /// An uninitialized real <see cref="Game"/> whose hidden fields, methods, and
    /// properties are reached by reflection.  The widget field is set to the widgets the
    /// screens here are built on.
    /// </summary>
    private sealed class QuestionGame
    {
        /// <summary>
        /// Only non-public instance members are found, so public members of Game cannot be reached
        /// through Field, Call or Property.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly Type GameType = typeof(Game);
        /// <summary>
        /// Resolved once in a static initializer; if the nested enum is absent, the throw surfaces
        /// as a TypeInitializationException on first use of QuestionGame.
        /// </summary>
        private static readonly Type ScreenType = GameType.GetNestedType("Screen", BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("Game.Screen is gone");

        /// <summary>
        /// GetUninitializedObject runs no constructor or field initializer, so every field of the
        /// game is zero or null until Set writes it.
        /// </summary>
        public object Target { get; } = RuntimeHelpers.GetUninitializedObject(GameType);
        public AmountScreen Amount { get; }
        public SalvageScreen Salvage { get; }
        public ReportScreen Report { get; }

        /// <summary>
        /// The screens are built on the same widgets the game receives. Setting _screen comes last
        /// so the game is fully wired before it is put on a screen.
        /// </summary>
        public QuestionGame(Widgets widgets, HomesteadScreen land)
        {
            Amount = new AmountScreen(widgets);
            Salvage = new SalvageScreen(widgets);
            Report = new ReportScreen(widgets);
            Set("_widgets", widgets);
            Set("_amount", Amount);
            Set("_salvage", Salvage);
            Set("_report", Report);
            Set("_homestead", land);
            Show("None");
        }

        /// <summary>
        /// Looks the field up on every call; nothing is cached.
        /// </summary>
        private static System.Reflection.FieldInfo Field(string name) =>
            GameType.GetField(name, Hidden) ?? throw new InvalidOperationException("Game." + name + " is gone");
        public void Set(string field, object value) => Field(field).SetValue(Target, value);
        /// <summary>
        /// The null-forgiving cast unboxes directly, so reading a null field as a value type
        /// throws.
        /// </summary>
        public T Get<T>(string field) => (T)Field(field).GetValue(Target)!;

        /// <summary>Puts the game on the named screen.</summary>
        public void Show(string screen) => Set("_screen", Enum.Parse(ScreenType, screen));

        /// <summary>
        /// The state a started online session leaves behind: <c>_online</c>,
        /// <c>_onlineStarted</c>, and <c>_worldStarted</c>.
        /// </summary>
        public void GoOnline(OnlineSession session, bool started = true)
        {
            // _worldStarted is set to true whatever started is, so started = false models a
            // session that exists but has not started.
            Set("_online", session);
            Set("_onlineStarted", started);
            Set("_worldStarted", true);
        }

        /// <summary>
        /// Overloads are matched by name and argument count only, not by parameter types, so two
        /// same-count overloads trigger the ambiguity throw below.
        /// </summary>
        public object? Call(string method, params object?[] args)
        {
            System.Collections.Generic.List<System.Reflection.MethodInfo> overloads = GameType.GetMethods(Hidden)
                .Where(m => m.Name == method && !m.IsGenericMethodDefinition && m.GetParameters().Length == args.Length).ToList();
            System.Reflection.MethodInfo form = overloads.FirstOrDefault()
                ?? throw new InvalidOperationException($"Game.{method} with {args.Length} argument(s) is gone");
            // Ambiguity is a harness defect, never a finding about the game.
            if (overloads.Count > 1) throw new InvalidOperationException(
                $"Game.{method} with {args.Length} argument(s) is declared {overloads.Count} times: " +
                string.Join(" | ", overloads.Select(m => m.ToString())));
            // ExceptionDispatchInfo rethrows the inner exception with its original stack trace.
            // The trailing throw is never reached.
            try { return form.Invoke(Target, args); }
            // TargetInvocationException carries the real fault as InnerException - a
            // check that threw deep in Game must report THAT, not the wrapper.
            catch (TargetInvocationException wrapped) when (wrapped.InnerException is { } cause) { ExceptionDispatchInfo.Capture(cause).Throw(); throw; }
        }

        /// <summary>
        /// Looks up a non-public instance property on every read, so the value is always current.
        /// </summary>
        private object? Property(string name) =>
            (GameType.GetProperty(name, Hidden)
            ?? throw new InvalidOperationException("Game." + name + " is gone")).GetValue(Target);
        /// <summary>
        /// Reads the game's Question property on each access instead of keeping one guard.
        /// </summary>
        public QuestionGuard Guard => (QuestionGuard)Property("Question")!;
        public bool Up => (bool)Property("QuestionUp")!;
    }

    /// <summary>
    /// Counts every corner passed through ToView and every facet added. ToView throws
    /// InsufficientExecutionStackException when the stack is close to exhaustion, so deep recursion
    /// in piece building shows up as an ordinary exception. RotateDir negates Z, and Project keeps
    /// X and Y.
    /// </summary>
    private sealed class StackProbeView : PoiPieces.IView
    {
        public int Corners;
        public int Facets;
        public Vector3 ToView(Vector3 point) { Corners++; if (!RuntimeHelpers.TryEnsureSufficientExecutionStack()) throw new InsufficientExecutionStackException(); return point; }
        public Vector3 RotateDir(Vector3 direction) => new(direction.X, direction.Y, -direction.Z);
        public Vector2 Project(Vector3 view) => new(view.X, view.Y);
        public void Add(PoiPieces.Facet facet) => Facets++;
    }

    /// <summary>
    /// Test keep-out shaped as a stroke of width 4 along a line, reported as travel.
    /// </summary>
    private sealed class StrokeRailFeature(RectI bounds, Vector2[] line, string label) : WorldFeature, IWildKeepOut
    {
        public override RectI Bounds => bounds;
        public override string Name => "Rail line";
        /// <summary>
        /// The keep-out is a stroke of width 4 following the given points.
        /// </summary>
        public KeepOutShape Shape => KeepOutShape.Stroke(line, 4);
        public int Margin => -1;
        public OffenderKind Kind => OffenderKind.Travel;
        public string Label => label;
    }

    private sealed class EditRoom
    {
        public required HomesteadScreen Screen { get; init; }
        public required UiRenderer Ui { get; init; }
        public required Widgets Widgets { get; init; }
        public required EditRig Rig { get; init; }
        public int Closes, Arranges, PatchSamples;

        /// <summary>
        /// Renders at a fixed 1920 by 1080. The default mouse of (-1, -1) lies off screen, so no
        /// widget is hovered. The order is renderer begin, widget frame, screen update, then draw.
        /// </summary>
        public void Frame(Vector2? mouse = null, float dt = 0.016f)
        {
            Ui.Begin(1920, 1080);
            Widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
            Screen.Update(dt);
            Screen.Draw(1920, 1080);
        }

        /// <summary>
        /// Adding 0.5 aims at the centre of the cell; lift raises the projected point.
        /// </summary>
        public Vector2 At(int cellX, int cellZ, float lift = 0f) => Screen.ScreenOfEditForChecks(cellX + 0.5f, cellZ + 0.5f, lift);
        /// <summary>
        /// Offsets are taken from the founder cell: with the founder at (100, 200), rel (2, -1)
        /// gives world (102, 199).
        /// </summary>
        public (int x, int z) World((int, int) rel) => (Rig.Record.FounderX + rel.Item1, Rig.Record.FounderZ + rel.Item2);
        /// <summary>
        /// The move comes first so the screen has a pointer position before the down and up at the
        /// same point. The frame that follows lets the click's result be updated and drawn.
        /// </summary>
        public void Click(int cellX, int cellZ)
        {
            Vector2 at = At(cellX, cellZ);
            Screen.OnPointerMove(at);
            Screen.OnPointerDown(at);
            Screen.OnPointerUp(at);
            Frame();
        }
        public void ClickRel((int, int) rel) { (int wx, int wz) = World(rel); Click(wx, wz); }
        /// <summary>
        /// Moves the pointer only, with no press, then runs one frame.
        /// </summary>
        public void Hover((int, int) rel)
        {
            (int wx, int wz) = World(rel);
            Screen.OnPointerMove(At(wx, wz));
            Frame();
        }
    }

    /// <summary>
    /// Every column has the same height and is plains with no river, and the sea level is 0.
    /// </summary>
    private sealed class RealFlatLand(int height) : Belnozo.World.Features.ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => height;
        public Belnozo.World.Biome NaturalBiome(int wx, int wz) => Belnozo.World.Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => 0;
    }

    /// <summary>A direct-call facet collector, independent of world projection.</summary>
    private sealed class FacetCollector : PoiPieces.IView
    {
        /// <summary>
        /// Keeps every facet. RotateDir forces Z to 1 and Project uses X and Z, giving a top-down
        /// projection.
        /// </summary>
        public readonly List<PoiPieces.Facet> Facets = [];
        public Vector3 ToView(Vector3 point) => point;
        public Vector3 RotateDir(Vector3 direction) => new(direction.X, direction.Y, 1);
        public Vector2 Project(Vector3 view) => new(view.X, view.Z);
        public void Add(PoiPieces.Facet facet) => Facets.Add(facet);
    }

    /// <summary>Counts facets and passes everything else on to a real scene.</summary>
    private sealed class CountingSink(LandScene inner) : PoiPieces.IWorldSink
    {
        public int Facets;
        public Vector3 ToView(Vector3 point) => point;
        public Vector3 RotateDir(Vector3 direction) => new(direction.X, direction.Y, 1);
        public Vector2 Project(Vector3 view) => new(view.X, view.Z);
        public void Add(PoiPieces.Facet facet) => Facets++;
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 fill, Action? rightClick = null) =>
            inner.AddQuad(a, b, c, d, fill, rightClick);
        public void AddProp(string assetId, float cx, float baseY, float cz, int rotation, float alpha, Action? rightClick, Vector4? tint) =>
            inner.AddProp(assetId, cx, baseY, cz, rotation, alpha, rightClick, tint);
        public void AddHouse(StructureDefinition definition, string key, int cx, int cz,
            int rotation, float baseY, bool massing, Action? rightClick, Vector4? tint) =>
            inner.AddHouse(definition, key, cx, cz, rotation, baseY, massing, rightClick, tint);
        public void AddMark(Vector3 tip, Vector3 left, Vector3 right, Vector4 fill) => inner.AddMark(tip, left, right, fill);
    }

    /// <summary>A region marker with no voxel side effects of its own.</summary>
    private sealed class BoxFeature(RectI bounds, string name = "Box") : WorldFeature
    {
        public override RectI Bounds => bounds;
        public override string Name => name;
    }

    /// <summary>Raises every column inside its bounds by a fixed amount.</summary>
    private sealed class RaiseFeature(RectI bounds, int by) : WorldFeature
    {
        public override RectI Bounds => bounds;
        public override string Name => "Raise";
        /// <summary>
        /// Returns false and leaves the shape alone outside the bounds. Inside, a column of height
        /// 64 with by = 3 becomes 67, and a negative by lowers it.
        /// </summary>
        public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
        {
            if (!bounds.Contains(wx, wz)) return false;
            shape.Height += by;
            return true;
        }
    }

    /// <summary>Source that contributes nothing.</summary>
    private sealed class NoSource : IFeatureSource
    {
        public int StreamId => 19_249;
        /// <summary>
        /// Plan adds no features.
        /// </summary>
        public void Plan(PlanContext context, List<WorldFeature> into) { }
    }

    private readonly record struct RoadsColumn(int Height, BlockType Top, ulong Digest, bool Rooted);

    private sealed class RoadsClaimMarker(RectI bounds) : WorldFeature
    {
        public override RectI Bounds => bounds;
        public override string Name => "Claim marker";
        /// <summary>
        /// Only columns that are inside the bounds and already claimed turn to a Snow surface;
        /// their height is untouched.
        /// </summary>
        public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
        {
            if (!bounds.Contains(wx, wz) || !shape.Claimed) return false;
            shape.Surface = BlockType.Snow;
            return true;
        }
    }

    private sealed class RoadsTerrain : ITerrainSampler
    {
        public int SeaLevel => 66;
        /// <summary>
        /// Shift binds tighter than ^, so the last term is (wx &gt;&gt; 5) ^ (wz &gt;&gt; 5). For
        /// wx = 40 and wz = 48 this gives 60 + 3·1 + 2·3 + 2·0 = 69. Heights range from 60 to 77,
        /// so some columns lie below the sea level of 66.
        /// </summary>
        public int NaturalHeight(int wx, int wz) =>
            60 + 3 * ((wx >> 3) & 3) + 2 * ((wz >> 4) & 3) + 2 * ((wx >> 5 ^ wz >> 5) & 1);
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
    }

    /// <summary>Mutable plot occupancy that counts how often it is asked.</summary>
    private sealed class PlotsLand
    {
        /// <summary>
        /// Cells in this set are reported as not standable.
        /// </summary>
        public HashSet<(int, int)> Wet { get; } = [];
        public long Asked;
        public bool Standable(int x, int z)
        {
            // Interlocked keeps the count exact when Standable is asked from several threads.
            Interlocked.Increment(ref Asked);
            return !Wet.Contains((x, z));
        }
    }

    /// <summary>Resolves plans by name from a fixed list of definitions.</summary>
    private sealed class PlotsPlans(params StructureDefinition[] definitions) : IPlanResolver
    {
        /// <summary>
        /// The first definition with an exactly equal Name is returned, or null.
        /// </summary>
        public StructureDefinition? Structure(string plan) =>
            definitions.FirstOrDefault(d => d.Name == plan);
    }

    private sealed class PlotsDirtFloor(int top) : IVoxelSource
    {
        /// <summary>
        /// Dirt at and below top, air above, and every position counts as loaded.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy > top ? BlockType.Air : BlockType.Dirt;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// Flat stone floor with nothing above it, and a "chunk not loaded" switch.
    /// Deliberately does NOT track edits.
    /// </summary>
    private sealed class FlatGround(int top, bool loaded) : IVoxelSource
    {
        /// <summary>
        /// Stone at and below top, air above; IsLoaded returns the same flag for every position.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy > top ? BlockType.Air : BlockType.Stone;
        public bool IsLoaded(int wx, int wy, int wz) => loaded;
    }
}
