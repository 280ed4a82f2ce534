using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// The world map: the country round the player surveyed into a plate of blocks, stood in front of
/// the eye as a model to turn, pan and zoom, with the names of its villages, places and regions,
/// the quest's marker, the homesteads, the group's members and the graves laid over it. A card
/// tells what is known of a village; a list offers the stops when the map is opened to fly.
/// </summary>
public sealed partial class MapScreen : IDisposable
{
    private readonly Widgets _w;

    /// <summary>The homesteads' colour, on the map and on the HUD's land card.</summary>
    internal static readonly Vector4 LandTeal = new(0.32f, 0.8f, 0.74f, 1f);
    private static readonly Vector4 QuestGold = new(1f, 0.84f, 0.3f, 1f);
    private static readonly Vector4 MateBlue = new(0.45f, 0.72f, 0.98f, 1f);
    private static readonly Vector4 GraveGrey = new(0.7f, 0.7f, 0.74f, 1f);

    // The survey's size: cells across and voxels a cell.
    private const int SurveyCells = 768;
    private const int SurveyStride = 16;

    // How far in front of the eye the plate stands, and how it leans back to face it.
    private static readonly float PlateDistance = WorldScale.ToVoxels(10f);
    private const float Tilt = 1.05f;

    // The card's rows.
    private const float CardRow = 18f;

    private TerrainGenerator? _generator;
    private MapSurvey? _survey;
    private ExplorationKeeper? _fog;
    private IReadOnlyList<(int X, int Z)> _deeds = [];
    private Vector3 _standing;
    private int _level;

    // The plate: baked off the render thread, uploaded where a GL context is at hand.
    private Task<VoxelModel.Baked>? _baking;
    private bool _surveying;
    private VoxelModel? _model;

    // The view: the world point at the plate's middle, the voxels across, the turn.
    private float _centreX, _centreZ;
    private float _span = SurveyCells * SurveyStride / 3f;
    private float _wantSpan = SurveyCells * SurveyStride / 3f;
    private float _yaw;

    // A drag in progress: where it began, and whether it has moved past the slop.
    private Vector2? _dragFrom;
    private Vector2 _dragLast;
    private bool _dragged;
    private bool _rightDown;
    private Vector2 _mouse;

    // The village whose card is up, and the filters.
    private (int X, int Z)? _card;
    private readonly HashSet<MapGood> _filter = new();
    private IReadOnlyList<string> _people = [];
    private bool _armed;

    // Fast travel: the stops on offer, the fare and what the player has.
    private List<(int X, int Z, string Name)> _destinations = new();
    private List<(int X, int Z, string Home, string Line)> _landStops = new();
    private int _fare;
    private int _purse;
    private (int X, int Z)? _stopAt;

    // What was drawn where this frame, for the pointer and the checks.
    private readonly List<(float X, float Y, float W, float H)> _panels = new();
    private readonly List<(Vector2 At, int X, int Z)> _villageMarks = new();
    private readonly List<(Vector2 At, int X, int Z)> _travelMarks = new();
    private float _clock;

    public MapScreen(Widgets widgets)
    {
        _w = widgets;
    }

    // ------------------------------------------------------------------ what the game hands it

    /// <summary>The quest's goal: a town's cell and what to do there.</summary>
    public (int X, int Z, string Ask)? QuestGoal { get; set; }

    /// <summary>A lesson laid over the map, with GOT IT to put it away.</summary>
    public (string Title, IReadOnlyList<string> Lines)? Lesson { get; set; }

    /// <summary>Raised when the lesson's GOT IT is pressed.</summary>
    public event Action? LessonDone;

    /// <summary>What is known of the village at a site, for its card.</summary>
    public Func<int, int, VillageReport>? VillageReport { get; set; }

    /// <summary>The player's own balloon stops: where, the line the list gives it, and the land's name.</summary>
    public Func<IEnumerable<(int X, int Z, string Line, string Home)>>? HomesteadStops { get; set; }

    /// <summary>Hides the Gamemaker's marks (the trailer and the first steps have none).</summary>
    public bool HidesGamemaker { get; set; }

    /// <summary>The group's members, handed in every frame the map is open.</summary>
    public IReadOnlyList<MapMate> Mates { get; set; } = [];

    /// <summary>The homesteads, handed in when the map opens.</summary>
    public IReadOnlyList<MapHomestead> Homesteads { get; set; } = [];

    /// <summary>Where the player has died and left a grave.</summary>
    public IReadOnlyList<(int X, int Z)> Graves { get; set; } = [];

    /// <summary>The places the player has cleared, by region and kind.</summary>
    public IReadOnlyCollection<(int Region, int Kind)> ClearedPlaces { get; set; } = [];

    /// <summary>The player's own pin, set with a right click.</summary>
    public (int X, int Z)? PlayerMarker { get; set; }

    /// <summary>Who lives where, for the people filter.</summary>
    public NpcTypeDatabase? NpcLibrary { get; set; }

    /// <summary>The creatures, for what a place's animals drop.</summary>
    public MobDatabase? MobLibrary { get; set; }

    /// <summary>The items, for what a place's animals drop.</summary>
    public ItemDatabase? ItemLibrary { get; set; }

    /// <summary>The UI's scale this frame, for the names' size.</summary>
    public float UiScale { get; set; } = 1f;

    /// <summary>Raised when a stop is picked while the map is open to fly.</summary>
    public event Action<int, int, string>? TravelPicked;

    /// <summary>The plate, once it is uploaded.</summary>
    public VoxelModel? Model => _model;

    /// <summary>The map's own turn, which the figure on it is turned by.</summary>
    public float Yaw => _yaw;

    /// <summary>Whether the map is open to choose a stop to fly to.</summary>
    public bool Picking { get; private set; }

    // ------------------------------------------------------------------ opening

    /// <summary>
    /// Opens the map on the country round the player: surveys it (off the render thread, the
    /// first time or when the player has gone far) and centres the view on him.
    /// </summary>
    public void Open(TerrainGenerator generator, Vector3 standing, IReadOnlyList<(int X, int Z)> deeds, ExplorationKeeper explored, int level)
    {
        _deeds = deeds;
        _fog = explored;
        _standing = standing;
        _level = level;
        _centreX = standing.X;
        _centreZ = standing.Z;
        _card = null;
        bool far = _survey is null || !ReferenceEquals(generator, _generator)
            || MathF.Abs(standing.X - (_survey.OriginX + _survey.Cells * _survey.Stride * 0.5f)) > _survey.Cells * _survey.Stride * 0.25f
            || MathF.Abs(standing.Z - (_survey.OriginZ + _survey.Cells * _survey.Stride * 0.5f)) > _survey.Cells * _survey.Stride * 0.25f;
        _generator = generator;
        if (far)
        {
            _surveying = true;
            int x = (int)standing.X, z = (int)standing.Z;
            var fog = explored.Snapshot();
            _baking = Task.Run(() =>
            {
                var survey = new MapSurvey(generator, x, z, SurveyCells, SurveyStride);
                _survey = survey;
                return BakePlate(survey, fog, deeds, PlayerMarker);
            });
        }
        else if (_survey is { } survey)
        {
            // Same country: only the fog and the pins are painted again.
            var fog = explored.Snapshot();
            _baking = Task.Run(() => BakePlate(survey, fog, deeds, PlayerMarker));
        }
    }

    /// <summary>Opens the map to choose where to fly: the stops, the fare each, and the purse.</summary>
    public void OpenForTravel(IEnumerable<(int X, int Z, string Name)> destinations, int fare, int purse, (int X, int Z)? stopAt = null)
    {
        _destinations = destinations.ToList();
        _fare = fare;
        _purse = purse;
        _stopAt = stopAt;
        Picking = true;
        // A destination that is one of the owner's own stops is the land's; the rest are villages.
        _landStops = new();
        var own = HomesteadStops?.Invoke().ToList() ?? new();
        foreach (var stop in _destinations)
            foreach (var (x, z, line, home) in own)
                if (x == stop.X && z == stop.Z) _landStops.Add((x, z, home, line));
    }

    /// <summary>Puts the stop list away; the map stays a map.</summary>
    public void StopPicking()
    {
        Picking = false;
        _destinations.Clear();
        _landStops.Clear();
    }

    /// <summary>Puts up the card of the village at a site, and stands the view over it.</summary>
    public void ShowTown(int x, int z)
    {
        _card = (x, z);
        _centreX = x;
        _centreZ = z;
    }

    public void Update(float dt)
    {
        _clock += dt;
        // The zoom eases toward where the wheel asked.
        _span += (_wantSpan - _span) * Math.Clamp(dt * 10f, 0f, 1f);
    }

    /// <summary>Uploads a plate that has finished baking. Called where the GL context is current.</summary>
    public void EnsureModelCurrent(GL gl)
    {
        if (_baking is not { IsCompleted: true } baking) return;
        _baking = null;
        _surveying = false;
        if (!baking.IsCompletedSuccessfully) return;
        _model?.Dispose();
        _model = new VoxelModel(gl, baking.Result, Chunk.Size, Chunk.Size);
    }

    public void Dispose()
    {
        _model?.Dispose();
        _model = null;
    }

    private static VoxelModel.Baked BakePlate(MapSurvey survey, ExplorationKeeper? fog, IReadOnlyList<(int X, int Z)> deeds, (int X, int Z)? marker)
    {
        int per = (survey.Cells + Chunk.Size - 1) / Chunk.Size;
        return VoxelModel.Bake(canvas => PaintPlate(canvas, survey, fog, deeds, marker), per, PlateChunksY(survey), per, parallel: true);
    }

    // ------------------------------------------------------------------ the plate

    /// <summary>Chunks the plate needs upward: the survey's layers, the ground under them and room for the glyphs.</summary>
    public static int PlateChunksY(MapSurvey survey) => (survey.Layers + 2 + 16 + Chunk.Size - 1) / Chunk.Size;

    /// <summary>
    /// Paints the surveyed country into a canvas, a column a cell: the ground under the cover, the
    /// sea at its level, trees as a tuft, villages as a cluster of roofs and places as their
    /// glyph. Country the fog still hides is painted in one dull block; the deeds and the pin
    /// stand as posts.
    /// </summary>
    public static void PaintPlate(MicroCanvas canvas, MapSurvey survey, ExplorationKeeper? fog, IReadOnlyList<(int X, int Z)> deeds, (int X, int Z)? marker)
    {
        int cells = Math.Min(survey.Cells, Math.Min(canvas.SizeX, canvas.SizeZ));
        for (int cz = 0; cz < cells; cz++)
        {
            for (int cx = 0; cx < cells; cx++)
            {
                int top = Math.Clamp(survey.TopAt(cx, cz), 0, canvas.SizeY - 18);
                var cover = survey.CoverAt(cx, cz);
                bool known = fog is null || fog.Seen(survey.OriginX + cx * survey.Stride, survey.OriginZ + cz * survey.Stride);
                if (!known) cover = BlockType.Basalt;
                canvas.Set(cx, 0, cz, BlockType.Stone);
                for (int y = 1; y < top; y++) canvas.Set(cx, y, cz, known ? BlockType.Dirt : BlockType.Basalt);
                canvas.Set(cx, Math.Max(1, top), cz, cover);
                if (known && survey.TreeAt(cx, cz) && top + 1 < canvas.SizeY) canvas.Set(cx, top + 1, cz, BlockType.LeavesOak);
            }
        }
        foreach (var (vx, vz, _, _) in survey.Villages)
        {
            if (fog is not null && !fog.Seen(survey.OriginX + vx * survey.Stride, survey.OriginZ + vz * survey.Stride)) continue;
            // A handful of roofs round the square.
            foreach (var (dx, dz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1), (0, 0) })
                Post(canvas, vx + dx * 2, vz + dz * 2, survey, (dx + dz) % 2 == 0 ? BlockType.RoofTile : BlockType.Thatch, 2);
        }
        foreach (var (px, pz, _, icon, _, _, _) in survey.Pois)
        {
            if (fog is not null && !fog.Seen(survey.OriginX + px * survey.Stride, survey.OriginZ + pz * survey.Stride)) continue;
            if (px < 0 || pz < 0 || px >= cells || pz >= cells) continue;
            PoiGlyph(canvas, cells, px, pz, Math.Clamp(survey.TopAt(px, pz), 0, canvas.SizeY - 18) + 1, icon);
        }
        foreach (var (x, z) in deeds)
            Post(canvas, (x - survey.OriginX) / survey.Stride, (z - survey.OriginZ) / survey.Stride, survey, BlockType.WoolGreen, 4);
        if (marker is var (mx, mz))
            Post(canvas, (mx - survey.OriginX) / survey.Stride, (mz - survey.OriginZ) / survey.Stride, survey, BlockType.AwningRed, 6);
    }

    // A post of a block standing over a cell's ground.
    private static void Post(MicroCanvas canvas, int cx, int cz, MapSurvey survey, BlockType block, int height)
    {
        if (cx < 0 || cz < 0 || cx >= Math.Min(survey.Cells, canvas.SizeX) || cz >= Math.Min(survey.Cells, canvas.SizeZ)) return;
        int top = Math.Clamp(survey.TopAt(cx, cz), 0, canvas.SizeY - 18);
        for (int y = 1; y <= height; y++)
            if (top + y < canvas.SizeY) canvas.Set(cx, top + y, cz, block);
    }

    /// <summary>
    /// A place's glyph stood on the plate, centred on (<paramref name="x"/>, <paramref name="z"/>)
    /// with its foot at layer <paramref name="baseY"/>: a broken wall for a ruin, a tower, a
    /// mine's head frame, a shrine's stone - in opaque blocks, no higher than twelve layers.
    /// </summary>
    public static void PoiGlyph(MicroCanvas canvas, int cells, int x, int z, int baseY, PoiIcon icon)
    {
        void Put(int dx, int dy, int dz, BlockType block)
        {
            int px = x + dx, py = baseY + dy, pz = z + dz;
            if (px >= 0 && pz >= 0 && px < cells && pz < cells && canvas.InBounds(px, py, pz)) canvas.Set(px, py, pz, block);
        }
        switch (icon)
        {
            case PoiIcon.Ruin:
                for (int i = -2; i <= 2; i++) Put(i, 0, 0, BlockType.Cobble);
                for (int i = -2; i <= 0; i++) Put(i, 1, 0, BlockType.Cobble);
                Put(-2, 2, 0, BlockType.Cobble);
                Put(2, 0, 1, BlockType.MossStone);
                break;
            case PoiIcon.Tower:
                for (int y = 0; y < 8; y++)
                {
                    Put(0, y, 0, BlockType.Stone);
                    if (y < 7) Put(1, y, 0, BlockType.Stone);
                }
                Put(0, 8, 0, BlockType.RoofTile);
                Put(1, 7, 0, BlockType.RoofTile);
                break;
            case PoiIcon.Mine:
                for (int y = 0; y < 4; y++)
                {
                    Put(-1, y, 0, BlockType.Plank);
                    Put(1, y, 0, BlockType.Plank);
                }
                Put(-1, 4, 0, BlockType.DarkPlank);
                Put(0, 4, 0, BlockType.DarkPlank);
                Put(1, 4, 0, BlockType.DarkPlank);
                Put(0, 0, 0, BlockType.OreIron);
                break;
            case PoiIcon.Shrine:
                Put(-1, 0, -1, BlockType.Granite);
                Put(1, 0, -1, BlockType.Granite);
                Put(-1, 0, 1, BlockType.Granite);
                Put(1, 0, 1, BlockType.Granite);
                for (int y = 0; y < 3; y++) Put(0, y, 0, BlockType.Sandstone);
                Put(0, 3, 0, BlockType.Brass);
                break;
        }
    }

    /// <summary>
    /// Whether a place shows under the goods filter: everything shows with nothing filtered; a
    /// filter shows only places the player has found that yield one of its goods.
    /// </summary>
    public static bool PassesFilter(HashSet<MapGood> filter, bool found, IReadOnlyList<MapGood> goods)
    {
        if (filter.Count == 0) return true;
        return found && goods.Any(filter.Contains);
    }

    // ------------------------------------------------------------------ the view

    // The camera's rotation, without its position: eye space to the world.
    private static Matrix4x4 EyeToWorld(Camera camera)
    {
        var view = camera.View;
        view.Translation = Vector3.Zero;
        return Matrix4x4.Transpose(view);
    }

    /// <summary>Where the plate's view centre stands: in front of the eye.</summary>
    public Vector3 Anchor(Camera camera) =>
        camera.Position + Vector3.TransformNormal(-Vector3.UnitZ, EyeToWorld(camera)) * PlateDistance;

    // World voxels to the plate's own cells at the current zoom: the span fills most of the view.
    private float CellScale(Camera camera)
    {
        float across = 2f * PlateDistance * MathF.Tan(camera.FovDegrees * MathF.PI / 360f) * camera.AspectRatio;
        float stride = _survey?.Stride ?? SurveyStride;
        return across * 0.9f / MathF.Max(1f, _span / stride);
    }

    /// <summary>
    /// The plate's cells to the world, about <see cref="Anchor"/>: the view centre to the origin,
    /// scaled to the zoom, turned by the map's yaw and leant back to face the eye.
    /// </summary>
    public Matrix4x4 Transform(Camera camera)
    {
        var centre = CellOf(_centreX, _centreZ);
        float s = CellScale(camera);
        return Matrix4x4.CreateTranslation(-centre.X, -BaseLayer(), -centre.Y)
            * Matrix4x4.CreateScale(s)
            * Matrix4x4.CreateRotationY(_yaw)
            * Matrix4x4.CreateRotationX(Tilt)
            * EyeToWorld(camera);
    }

    private float BaseLayer() => _survey is null ? 0f : _survey.Layers * 0.5f;

    // A world point's place on the plate, in cells.
    private Vector2 CellOf(float x, float z)
    {
        if (_survey is not { } survey) return Vector2.Zero;
        return new Vector2((x - survey.OriginX) / survey.Stride, (z - survey.OriginZ) / survey.Stride);
    }

    // A world column's top on the plate, to the world where it is drawn.
    private Vector3? OnPlate(Camera camera, float x, float z, float lift = 1f)
    {
        if (_survey is not { } survey) return null;
        var cell = CellOf(x, z);
        int cx = Math.Clamp((int)cell.X, 0, survey.Cells - 1), cz = Math.Clamp((int)cell.Y, 0, survey.Cells - 1);
        if (cell.X < 0 || cell.Y < 0 || cell.X >= survey.Cells || cell.Y >= survey.Cells) return null;
        var local = new Vector3(cell.X, survey.TopAt(cx, cz) + lift, cell.Y);
        return Anchor(camera) + Vector3.Transform(local, Transform(camera));
    }

    /// <summary>Where the player's figure stands on the plate, or none when he is off it.</summary>
    public Vector3? PlayerOnPlate(Camera camera) => _model is null ? null : OnPlate(camera, _standing.X, _standing.Z);

    // A world column's top on the screen.
    private bool Screen(Camera camera, int width, int height, float x, float z, out Vector2 at, float lift = 1f)
    {
        at = default;
        return OnPlate(camera, x, z, lift) is { } world && Hud.Project(world, camera.ViewProjection, width, height, out at, out _);
    }

    // ------------------------------------------------------------------ the names over the plate

    /// <summary>
    /// What is laid over the plate: the names, then the map's own panels (<see cref="Draw"/> leaves
    /// them to this pass while a plate is up, so the plate does not cover them).
    /// </summary>
    public void DrawNames(int width, int height, Camera camera)
    {
        DrawMarks(width, height, camera);
        DrawChrome(width, height);
    }

    /// <summary>
    /// The names laid over the plate: the regions' placards with their tier, the villages, the
    /// places that pass the filter, the homesteads, the group, the graves, the pin, the quest's
    /// marker and the stops while choosing where to fly.
    /// </summary>
    private void DrawMarks(int width, int height, Camera camera)
    {
        _villageMarks.Clear();
        _travelMarks.Clear();
        if (_survey is not { } survey) return;
        var ui = _w.Ui;
        int scale = UiScale >= 1.5f ? 2 : 1;

        foreach (var region in survey.BiomeRegions)
        {
            int cx = region.X, cz = region.Z;
            if (!Screen(camera, width, height, survey.OriginX + cx * survey.Stride, survey.OriginZ + cz * survey.Stride, out var at, 3f)) continue;
            ui.TextCentred(at.X, at.Y, scale + 1, Widgets.Fade(CharacterTheme.Muted, 0.75f), region.Name.ToUpperInvariant());
            int tier = WorldRings.Count == 0 ? 0 : World.WorldRings.TierAt(survey.OriginX + cx * survey.Stride, survey.OriginZ + cz * survey.Stride);
            if (tier > 0) ui.TextCentred(at.X, at.Y + 8 * (scale + 1), scale, Widgets.Fade(CharacterTheme.Muted, 0.6f), "TIER " + tier);
        }

        foreach (var (vx, vz, _, name) in survey.Villages)
        {
            int x = survey.OriginX + vx * survey.Stride, z = survey.OriginZ + vz * survey.Stride;
            if (!Screen(camera, width, height, x, z, out var at, 4f)) continue;
            bool known = _fog is null || _fog.Seen(x, z);
            _villageMarks.Add((at, x, z));
            if (!PassesPeople(x, z)) continue;
            ui.Rect(at.X - 3f, at.Y - 3f, 6f, 6f, known ? CharacterTheme.Gold : Widgets.Dim);
            ui.TextCentred(at.X, at.Y - 10f - 7 * (scale + 1), scale + 1, known ? CharacterTheme.Text : Widgets.Dim,
                known ? name.ToUpperInvariant() : "?");
            if (QuestGoal is { } goal && goal.X == x && goal.Z == z)
                Marker(at, QuestGold, name.ToUpperInvariant(), QuestGold, goal.Ask, QuestGold, scale);
        }

        foreach (var (px, pz, name, _, resources, creatures, _) in survey.Pois)
        {
            int x = survey.OriginX + px * survey.Stride, z = survey.OriginZ + pz * survey.Stride;
            bool found = _fog is null || _fog.Seen(x, z);
            int cx = px, cz = pz;
            int tier = WorldRings.Count == 0 ? 1 : WorldRings.TierAt(survey.OriginX + cx * survey.Stride, survey.OriginZ + cz * survey.Stride);
            var goods = MapGoods.Place(resources, creatures, tier, MobLibrary, ItemLibrary, survey.BiomeOfCell(cx, cz));
            if (!PassesFilter(_filter, found, goods)) continue;
            if (!found) continue;
            if (!Screen(camera, width, height, x, z, out var at, 12f)) continue;
            ui.TextCentred(at.X, at.Y - 8 * scale, scale, CharacterTheme.Muted, name.ToUpperInvariant());
            if (goods.Count > 0)
                ui.TextCentred(at.X, at.Y + 2f, 1, Widgets.Fade(CharacterTheme.Muted, 0.7f), string.Join(" ", goods.Select(MapGoods.Display)));
        }

        // A goal away from any village gets its marker where it stands.
        if (QuestGoal is { } far && !survey.Villages.Any(v => survey.OriginX + v.Item1 * survey.Stride == far.X && survey.OriginZ + v.Item2 * survey.Stride == far.Z)
            && Screen(camera, width, height, far.X, far.Z, out var farAt, 4f))
            Marker(farAt, QuestGold, "", QuestGold, far.Ask, QuestGold, scale);

        foreach (var land in Homesteads)
        {
            if (!Screen(camera, width, height, land.X, land.Z, out var at, 5f)) continue;
            var tint = land.Mine ? LandTeal : Widgets.Fade(LandTeal, 0.7f);
            ui.Rect(at.X - 4f, at.Y - 4f, 8f, 8f, tint);
            _w.Chip(at.X - BitmapFont.Measure("HOMESTEAD", 1) * 0.5f - 6f, at.Y + 8f, "HOMESTEAD", tint);
            ui.TextCentred(at.X, at.Y - 10f - 7 * scale, scale, tint, land.Name.ToUpperInvariant());
        }

        foreach (var mate in Mates)
        {
            if (!Screen(camera, width, height, mate.X, mate.Z, out var at, 3f)) continue;
            ui.Rect(at.X - 4f, at.Y - 4f, 8f, 8f, MateBlue);
            ui.TextCentred(at.X, at.Y - 10f - 7 * scale, scale, MateBlue, mate.Name.ToUpperInvariant());
            if (mate.Chip.Length > 0) ui.TextCentred(at.X, at.Y + 8f, 1, Widgets.Dim, mate.Chip);
        }

        foreach (var (gx, gz) in Graves)
            if (Screen(camera, width, height, gx, gz, out var at, 2f))
            {
                ui.Rect(at.X - 1f, at.Y - 8f, 2f, 10f, GraveGrey);
                ui.Rect(at.X - 4f, at.Y - 5f, 8f, 2f, GraveGrey);
            }

        if (PlayerMarker is var (mx, mz) && Screen(camera, width, height, mx, mz, out var pin, 7f))
        {
            ui.Rect(pin.X - 3f, pin.Y - 12f, 6f, 6f, Widgets.DangerText);
            ui.Rect(pin.X - 1f, pin.Y - 6f, 2f, 6f, Widgets.DangerText);
        }

        if (Screen(camera, width, height, _standing.X, _standing.Z, out var here, 2f))
            ui.TextCentred(here.X, here.Y + 10f, scale, CharacterTheme.Gold, "YOU");

        if (Picking)
        {
            foreach (var stop in _destinations)
            {
                if (!Screen(camera, width, height, stop.X, stop.Z, out var at, 4f)) continue;
                _travelMarks.Add((at, stop.X, stop.Z));
                bool home = _landStops.Any(s => s.X == stop.X && s.Z == stop.Z);
                var tint = home ? LandTeal : Widgets.Accent;
                ui.RectOutline(at.X - 7f, at.Y - 7f, 14f, 14f, 2f, tint);
            }
        }
    }

    /// <summary>The quest's marker: a diamond over the place, its name and what to do there.</summary>
    private void Marker(Vector2 at, Vector4 diamond, string name, Vector4 nameInk, string ask, Vector4 askInk, int scale)
    {
        var ui = _w.Ui;
        float bob = MathF.Sin(_clock * 3f) * 3f;
        float top = at.Y - 34f - 7 * scale + bob;
        ui.Polygon(new Vector2(at.X, top - 8f), new Vector2(at.X + 8f, top), new Vector2(at.X, top + 8f), new Vector2(at.X - 8f, top), diamond);
        if (name.Length > 0) ui.TextCentred(at.X, top - 22f - 7 * scale, scale + 1, nameInk, name);
        ui.TextCentred(at.X, top - 14f - 7 * scale + (name.Length > 0 ? 7 * (scale + 1) + 4f : 0f), scale, askInk, ask.ToUpperInvariant());
    }

    // Whether a village passes the people filter: no filter, or one of its trades or merchants named.
    private bool PassesPeople(int x, int z)
    {
        if (_people.Count == 0) return true;
        if (VillageReport?.Invoke(x, z) is not { Visited: true } report) return false;
        return _people.Any(p => report.Trades.Contains(p, StringComparer.OrdinalIgnoreCase)
            || report.Merchants.Contains(p, StringComparer.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------ the chrome

    /// <summary>
    /// The map's own panels while no plate is up to draw over; once it is, the names pass
    /// (<see cref="DrawNames"/>) draws them over it.
    /// </summary>
    public void Draw(int width, int height, Camera camera)
    {
        if (_model is null) DrawChrome(width, height);
    }

    /// <summary>The map's own panels: its legend, the filters, the card, the stops and the lesson.</summary>
    private void DrawChrome(int width, int height)
    {
        _panels.Clear();
        if (_surveying || _survey is null)
        {
            _w.LabelCentred(width * 0.5f, height * 0.5f, 3, "SURVEYING THE COUNTRY...", CharacterTheme.Muted);
        }
        DrawLegend(width, height);
        DrawFilters(width, height);
        if (_card is var (cx, cz)) DrawCard(width, height, cx, cz);
        if (Picking) DrawStops(width, height);
        if (_armed) _w.LabelCentred(width * 0.5f, height - 40f, 2, "RIGHT-CLICK TO MARK A PLACE", CharacterTheme.Gold);
        DrawLesson(width, height);
    }

    private void DrawFilters(int width, int height)
    {
        float x = 16f, y = 96f;
        const float w = 150f, row = 26f;
        var goods = Enum.GetValues<MapGood>();
        float h = 30f + goods.Length * row;
        Panel(x, y, w, h);
        _w.Label(x + 10f, y + 10f, 1, "FIND", CharacterTheme.Muted);
        for (int i = 0; i < goods.Length; i++)
        {
            var good = goods[i];
            float ry = y + 28f + i * row;
            bool on = _filter.Contains(good);
            WarmControls.Well(_w.Ui, x + 8f, ry, w - 16f, row - 4f, on, _w.Hovered(x + 8f, ry, w - 16f, row - 4f));
            _w.Label(x + 16f, ry + 7f, 1, MapGoods.Display(good), on ? CharacterTheme.Gold : CharacterTheme.Text);
            _w.Hot(x + 8f, ry, w - 16f, row - 4f, () =>
            {
                if (!_filter.Remove(good)) _filter.Add(good);
            });
        }
    }

    /// <summary>
    /// A village's card: its name, whether it has been visited and the player's standing there, its
    /// tier, its mayor, and the trades and shops it keeps.
    /// </summary>
    private void DrawCard(int width, int height, int x, int z)
    {
        if (VillageReport?.Invoke(x, z) is not { } report) return;
        const float iw = 280f;
        float cw = iw + 24f;
        float h = 44f + CardRow;
        if (report.Tier > 0) h += CardRow;
        bool named = report.MayorName.Length > 0 && !report.Mayor;
        if (named) h += CardRow;
        if (report.Visited) h += CardRow * 2 + (report.Trades.Count + report.Merchants.Count) * CardRow;
        float cx = width - 16f - cw, cy = 96f;
        Panel(cx, cy, cw, h);
        float ix = cx + 12f, row = cy + 12f;
        _w.Label(ix, row, 2, report.Name.ToUpperInvariant(), CharacterTheme.Text);
        row += 24f;
        _w.Label(ix, row, 1, report.Visited ? "VISITED" : "KNOWN BY RUMOUR", CharacterTheme.Muted);
        if (report.Visited) _w.LabelRight(ix + iw, row, 1, $"{report.Standing.ToString().ToUpperInvariant()} {report.Percent}%", CharacterTheme.Gold);
        row += CardRow;
        if (report.Tier > 0)
        {
            _w.Label(ix, row, 1, "VILLAGE TIER", CharacterTheme.Muted);
            _w.LabelRight(ix + iw, row, 1, report.Tier.ToString(), CharacterTheme.Text);
            row += CardRow;
        }
        if (named)
        {
            _w.Label(ix, row, 1, "MAYOR", CharacterTheme.Muted);
            _w.LabelRight(ix + iw, row, 1, report.MayorName.ToUpperInvariant(), CharacterTheme.Text);
            row += CardRow;
        }
        if (report.Mayor)
            _w.Label(ix + iw - BitmapFont.Measure("YOUR TOWN", 1), cy + 14f, 1, "YOUR TOWN", CharacterTheme.Gold);
        if (!report.Visited) return;
        _w.Label(ix, row, 1, "PEOPLE", CharacterTheme.Muted);
        row += CardRow;
        foreach (string trade in report.Trades.Concat(report.Merchants))
        {
            _w.Label(ix + 8f, row, 1, trade.ToUpperInvariant(), CharacterTheme.Text);
            row += CardRow;
        }
        if (report.HomesForSale > 0)
            _w.Label(ix, row, 1, $"{report.HomesForSale} HOME(S) FOR SALE", LandTeal);
    }

    private void DrawStops(int width, int height)
    {
        float w = 320f, row = 30f;
        float h = 44f + _destinations.Count * row;
        float x = width * 0.5f - w * 0.5f, y = height - 24f - h;
        Panel(x, y, w, h);
        _w.Label(x + 12f, y + 12f, 2, "WHERE TO?", CharacterTheme.Text);
        _w.LabelRight(x + w - 12f, y + 14f, 1, $"{_fare} COINS A FLIGHT", CharacterTheme.Muted);
        for (int i = 0; i < _destinations.Count; i++)
        {
            var stop = _destinations[i];
            float ry = y + 38f + i * row;
            bool here = _stopAt is var (sx, sz) && sx == stop.X && sz == stop.Z;
            bool afford = _purse >= _fare;
            bool home = _landStops.Any(s => s.X == stop.X && s.Z == stop.Z);
            WarmControls.Button(_w, x + 8f, ry, w - 16f, row - 4f, stop.Name.ToUpperInvariant(), home ? Icon.Deed : null,
                () => Choose(stop), enabled: !here && afford);
        }
    }

    private void Choose((int X, int Z, string Name) stop)
    {
        TravelPicked?.Invoke(stop.X, stop.Z, stop.Name);
        StopPicking();
    }

    // A panel of the chrome, remembered so a press over it is the panel's.
    private void Panel(float x, float y, float w, float h)
    {
        _panels.Add((x, y, w, h));
        CharacterTheme.Raised(_w.Ui, x, y, w, h, CharacterTheme.Panel);
    }

    private bool OverChrome(Vector2 at) => _panels.Any(p => at.X >= p.X && at.X < p.X + p.W && at.Y >= p.Y && at.Y < p.Y + p.H);

    // ------------------------------------------------------------------ input

    public void OnScroll(float delta)
    {
        float stride = _survey?.Stride ?? SurveyStride;
        _wantSpan = Math.Clamp(_wantSpan * MathF.Pow(0.85f, delta), stride * 24f, stride * SurveyCells);
    }

    public void OnPointerDown(Vector2 at)
    {
        _mouse = at;
        if (_w.Click(at)) return;
        if (OverChrome(at)) return;
        _dragFrom = at;
        _dragLast = at;
        _dragged = false;
    }

    public void OnPointerMove(Vector2 at)
    {
        _mouse = at;
        if (_dragFrom is not { } from) return;
        if (!_dragged && Vector2.Distance(from, at) > 6f) _dragged = true;
        if (!_dragged) return;
        var delta = at - _dragLast;
        _dragLast = at;
        if (_rightDown)
        {
            _yaw += delta.X * 0.008f;
            return;
        }
        // A drag moves the country under the pointer, turned by the map's yaw.
        float perPixel = _span / 1000f;
        float c = MathF.Cos(_yaw), s = MathF.Sin(_yaw);
        _centreX -= (delta.X * c + delta.Y * s) * perPixel;
        _centreZ -= (delta.Y * c - delta.X * s) * perPixel;
    }

    public void OnPointerUp(Vector2 at)
    {
        bool click = _dragFrom is not null && !_dragged;
        _dragFrom = null;
        if (!click) return;
        // A click on a stop flies there; on a village, its card.
        foreach (var (mark, x, z) in _travelMarks)
            if (Vector2.Distance(mark, at) < 12f && _destinations.FirstOrDefault(d => d.X == x && d.Z == z) is { Name: not null } stop)
            {
                if (_purse >= _fare) Choose(stop);
                return;
            }
        foreach (var (mark, x, z) in _villageMarks)
            if (Vector2.Distance(mark, at) < 14f)
            {
                _card = (x, z);
                return;
            }
        _card = null;
    }

    public void OnPointerRightDown(Vector2 at)
    {
        _rightDown = true;
        _dragFrom = at;
        _dragLast = at;
        _dragged = false;
    }

    public void OnPointerRightUp(Vector2 at)
    {
        bool click = _rightDown && !_dragged;
        _rightDown = false;
        _dragFrom = null;
        if (!click || OverChrome(at)) return;
        // A right click marks the village nearest the pointer, or takes the mark away.
        var nearest = _villageMarks.OrderBy(m => Vector2.Distance(m.At, at)).FirstOrDefault();
        if (_villageMarks.Count > 0 && Vector2.Distance(nearest.At, at) < 40f)
            PlayerMarker = PlayerMarker is var (px, pz) && px == nearest.X && pz == nearest.Z ? null : (nearest.X, nearest.Z);
        _armed = false;
    }

    // ------------------------------------------------------------------ for the checks and the bot

    internal IReadOnlyList<(float X, float Y, float W, float H)> PanelsForChecks => _panels;

    internal IReadOnlyList<(int X, int Z, string Home, string Line)> LandStopsForChecks => _landStops;

    /// <summary>The village stop (never a land's) within a few voxels of a place.</summary>
    internal (int X, int Z, string Name)? NearestVillageForChecks(int x, int z)
    {
        foreach (var stop in _destinations)
        {
            if (_landStops.Any(s => s.X == stop.X && s.Z == stop.Z)) continue;
            if (Math.Abs(stop.X - x) <= 4 && Math.Abs(stop.Z - z) <= 4) return stop;
        }
        return null;
    }

    internal Vector2? PickCentreForChecks(int x, int z)
    {
        foreach (var (mark, mx, mz) in _travelMarks)
            if (mx == x && mz == z) return mark;
        return null;
    }

    internal void CentreOnForChecks(int x, int z)
    {
        _centreX = x;
        _centreZ = z;
    }

    internal bool OverChromeForChecks(Vector2 at) => OverChrome(at);

    internal void OverlayForChecks(TerrainGenerator generator, MapSurvey survey, Vector3 standing, ExplorationKeeper? fog, int level)
    {
        _generator = generator;
        _survey = survey;
        _standing = standing;
        _fog = fog;
        _level = level;
        _centreX = standing.X;
        _centreZ = standing.Z;
    }

    internal void ViewForChecks(float x, float z, float span)
    {
        _centreX = x;
        _centreZ = z;
        _span = _wantSpan = span;
    }

    internal void PeopleFilterForChecks(IReadOnlyList<string> people) => _people = people;

    internal void FilterForChecks(IReadOnlyList<MapGood> goods)
    {
        _filter.Clear();
        _filter.UnionWith(goods);
    }

    internal void SurveyingForChecks(bool surveying) => _surveying = surveying;

    internal void ArmForChecks(bool armed, bool picking)
    {
        _armed = armed;
        if (picking) Picking = true;
    }
}
