using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;
using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// What is on screen and how. Owns the models, the pass structure of a frame, the extra glows and
/// flames handed in for this frame, and the palette the item drawings wear.
/// </summary>
public sealed partial class SceneRenderer : IDisposable
{
    private readonly GL _gl;
    private readonly ShaderProgram _shader;
    private readonly Dictionary<MobSpecies, VoxelModel> _mobs = new();
    private readonly Dictionary<Archetype, VoxelModel> _weapons = new();
    private readonly Dictionary<ForgeBlueprint, VoxelModel> _forgeModels = new();
    private readonly Dictionary<(ForgeBlueprint Design, WeaponEffect Effect), VoxelModel> _forgeEffectModels = new();
    private readonly Dictionary<ArmourBlueprint, VoxelModel> _armourModels = new();
    private readonly Dictionary<(ArmourBlueprint Design, WeaponEffect Effect), VoxelModel> _armourEffectModels = new();
    private readonly Dictionary<string, VoxelModel> _meatModels = new();
    private readonly Dictionary<string, VoxelModel> _furnitureModels = new();

    /// <summary>The scale every weapon is drawn at.</summary>
    public const float WeaponScale = 1.25f;

    /// <summary>How much bigger a forged blade is drawn on top of <see cref="WeaponScale"/>.</summary>
    public const float ForgedWeaponScaleBoost = 1.5f;
    private readonly Dictionary<string, VoxelModel> _designedMobs = new();
    private readonly Dictionary<string, DesignedMobRig> _designedRigs = new();
    private readonly Vector3[] _palette = new Vector3[128];
    private CharacterRig _player;
    private CharacterRig _defaultLookRig;
    private readonly VoxelModel _armourHeld;
    private readonly VoxelModel _smithHammer;
    private readonly VoxelModel _handSaw;
    private readonly VoxelModel _draftingPencil;

    /// <summary>The factory's hand tools are drawn a little smaller than the weapons.</summary>
    private const float ToolScale = 0.7f;
    private readonly FxRenderer _fx;
    private readonly SwingTrail _trail = new();
    private readonly SwingTrail _trailLeft = new();
    private readonly Dictionary<string, CharacterRig> _villagerRigs = new();

    private readonly VoxelModel _ammoArrows;
    private readonly VoxelModel _ammoBullets;
    private readonly VoxelModel _crate;
    private readonly VoxelModel _joint;
    private readonly VoxelModel _coinPile;
    private readonly VoxelModel _arrowFlight;
    private readonly VoxelModel _bulletFlight;

    /// <summary>Where each keyed object stood last frame and where it stands this frame.</summary>
    private Dictionary<object, Vector3> _motionThen = new(ReferenceEqualityComparer.Instance);
    private Dictionary<object, Vector3> _motionNow = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Whether moving objects write their motion into the second colour target while they are drawn.
    /// </summary>
    public bool ObjectMotion { get; set; }

    public bool PlayerRedEyes
    {
        get => _player.RedEyes;
        set => _player.RedEyes = value;
    }

    /// <summary>
    /// Opens the object-motion section: last frame's positions become the reference and the second
    /// colour target takes writes.
    /// </summary>
    private void BeginObjectMotion()
    {
        // With ObjectMotion off, _motionSection stays false, so MoveWith and EndObjectMotion both
        // return at once and the second colour target is never unmasked.
        if (!ObjectMotion) return;
        (_motionThen, _motionNow) = (_motionNow, _motionThen);
        _motionNow.Clear();
        // Enables writes to draw buffer 1 only while the section is open. EndObjectMotion masks it
        // again, so the static passes and the terrain never write motion there.
        _gl.ColorMask(1u, true, true, true, true);
        _shader.SetFloat("uObjectMotion", 1f);
        // Starts at zero motion so the first draw in the section does not inherit a value left
        // over from an earlier frame.
        _shader.SetVector3("uMotion", Vector3.Zero);
        _motionSection = true;
    }

    private void MoveWith(object? key, Vector3 position)
    {
        if (!_motionSection) return;
        Vector3 motion = Vector3.Zero;
        // A null key means "draw as not moving": motion stays zero and nothing is recorded.
        if (key is not null)
        {
            // A key seen for the first time, with no entry last frame, reports zero motion for
            // this frame rather than a jump from the origin.
            if (_motionThen.TryGetValue(key, out Vector3 then)) motion = position - then;
            // The dictionaries compare by reference, so two equal-valued keys that are different
            // objects are tracked separately. A key used twice in one frame keeps its last
            // position.
            _motionNow[key] = position;
        }
        _shader.SetVector3("uMotion", motion);
    }

    private void EndObjectMotion()
    {
        if (!_motionSection) return;
        _shader.SetFloat("uObjectMotion", 0f);
        _shader.SetVector3("uMotion", Vector3.Zero);
        _gl.ColorMask(1u, false, false, false, false);
        _motionSection = false;
    }
    private bool _motionSection;

    /// <summary>
    /// Everything in the world for one frame.
    /// </summary>
    public void RenderWorld(VoxelWorld world, Camera camera,
        Player player, EntityManager entities, IReadOnlyList<Villager> villagers, bool drawPlayer,
        IReadOnlyList<(string AssetId, Vector3 At, bool Lit, int Seed)>? dungeonProps = null,
        IReadOnlyList<Vehicle>? vehicles = null, Vehicle? riding = null, GpuTimer? timer = null,
        float entityCullRadius = float.MaxValue, Action? drawFarCountry = null,
        IReadOnlyList<StructureFeature>? buildingDetail = null,
        int floraCards = 0, Action? drawFlora = null, bool deferTranslucent = false, Action? drawLoose = null,
        IReadOnlyList<(StructureFeature Detail, float Stage)>? rotors = null,
        IReadOnlyList<HomeSignFeature>? saleSigns = null,
        IReadOnlyCollection<RemotePlayer>? remotes = null)
    {
        timer?.Begin(GpuPass.Entities);
        UsePalette(null);
        // Starts from the identity transform so the prop and detail passes do not inherit a model
        // matrix from the previous frame's last draw.
        _shader.SetMatrix("uModel", Matrix4x4.Identity);
        // The homestead edit swaps in its own props and detail before either is drawn.
        if (HomesteadEdit is not null)
        {
            BeginHomesteadEditFrame();
            // Edit mode replaces the caller's props and detail before they are drawn, so the lists
            // below may differ from the arguments passed in.
            dungeonProps = EditProps(dungeonProps);
            buildingDetail = EditDetail(buildingDetail);
        }

        HitchLog.Lap("before world");

        if (dungeonProps is not null && dungeonProps.Count > 0)
            DrawProps(world, dungeonProps, camera.Position, entityCullRadius);
        HitchLog.Lap("props");
        if (buildingDetail is not null && buildingDetail.Count > 0)
            DrawBuildingDetail(world, buildingDetail, camera.Position, entityCullRadius);
        HitchLog.Lap("building detail");

        if (HomesteadEdit is not null)
            DrawHomesteadEdit(world, camera, entityCullRadius);
        if (rotors is not null && rotors.Count > 0)
            DrawRotors(world, rotors, camera.Position, entityCullRadius);
        if (saleSigns is not null && saleSigns.Count > 0)
            DrawSaleSigns(world, saleSigns, camera.Position, entityCullRadius);
        if (FarmBeds is { Count: > 0 }) DrawFarmBeds(world, camera);

        // Object motion opens after the static passes: what is drawn from here on may move.
        BeginObjectMotion();
        if (Traps is not null) DrawTraps(world, camera.Position, entityCullRadius);
        if (vehicles is not null && vehicles.Count > 0)
            DrawVehicles(world, vehicles, camera.Position, entityCullRadius);
        HitchLog.Lap("rotors signs vehicles");
        if (drawLoose is not null)
        {
            // Loose drawings have no key, so they are drawn with zero motion instead of the last
            // object's motion.
            MoveWith(null, default);
            drawLoose();
            // drawLoose may change the palette and the model matrix, so both are reset before the
            // creatures are drawn.
            UsePalette(null);
            _shader.SetMatrix("uModel", Matrix4x4.Identity);
        }
        DrawCreatures(world, entities, camera.Position, entityCullRadius);
        HitchLog.Lap("creatures");
        DrawVillagers(world, villagers, camera.Position, entityCullRadius);
        HitchLog.Lap("villagers");
        if (remotes is not null) DrawRemotes(world, remotes, camera.Position, entityCullRadius);
        // Loot, handed items and projectiles are drawn with zero motion, so they do not inherit
        // the last remote player's or villager's motion.
        MoveWith(null, default);
        DrawGroundLoot(world, entities, camera.Position);
        if (Handed is { } handed) DrawHanded(world, handed);
        DrawProjectiles(world, entities);
        DrawThrownSpears(world, entities);

        // The player is skipped underground even when drawPlayer is true.
        if (drawPlayer && !player.Underground)
        {
            UsePalette(null);
            // Keyed by the player object and placed at the visual feet, so the player's motion
            // follows the drawn position rather than the simulated one.
            MoveWith(player, player.VisualFeet);
            SetLightOverride(world, player.Position + new Vector3(0f, Player.Height * 0.5f, 0f),
                LanternLightOf(riding));
            // A shield on its own does not count as holding a weapon for the rig's pose, but an
            // armour preview or a held tool does.
            bool weapon = ShowsWeapon(player) && !Shields.IsShield(ShownWeapon(player))
                          || player.HeldArmourPreview is not null || player.HeldTool is not null;
            using var wielded = WeaponRest.Wielded(player.WeaponIdleSeconds);
            // The skeleton body takes the place of the normal rig, held item and stowed weapon; it
            // draws only its own held item.
            if (DrawSkeletonBody(_shader, player)) { DrawSkeletonHeld(player); }
            else
            {
                _player.Draw(_shader, player, weapon);
                DrawHeldItem(player);
                CharacterState state = CharacterState.Of(player);
                DrawStowedWeapon(state, player.Equipment, state.Position);
            }
            DrawCatch(world, player);
        }

        // This must close before world.RenderOpaque so terrain and plants leave the motion target
        // untouched. Every path above reaches it, because the player block is the only conditional
        // part.
        EndObjectMotion();

        UsePalette(null);
        _shader.SetMatrix("uModel", Matrix4x4.Identity);
        // (-1, -1) switches off the per-object light override that the player draw set, so terrain
        // uses its own lighting.
        _shader.SetVector2("uLightOverride", new Vector2(-1f, -1f));
        timer?.Begin(GpuPass.WorldOpaque);
        HitchLog.Lap("loot projectiles player");
        // The flora category count is passed on only when there is a flora pass to use it;
        // otherwise it is zero.
        _shader.SetInt("uFloraCategories", drawFlora == null ? 0 : floraCards);
        world.RenderOpaque(_shader, camera, timer);
        if (drawFlora is not null) drawFlora();
        if (drawFarCountry is not null) drawFarCountry();
        // The flora and far-country callbacks may bind their own shader programs, so this shader
        // is bound again before the ghosts and translucent blocks are drawn.
        _shader.Use();
        if (HomesteadEdit is not null) DrawHomesteadEditGhosts(world, camera, entityCullRadius);
        if (FarmGhost is not null) DrawFarmGhost(world, camera, entityCullRadius);
        // When the caller defers translucent blocks, it must draw them itself after this returns.
        if (!deferTranslucent) world.RenderTranslucent(_shader, timer);
    }

    /// <summary>
    /// Maps the model's up onto a direction. Straight down, where the axis is degenerate, is half a
    /// turn about X.
    /// </summary>
    internal static Matrix4x4 OrientAlong(Vector3 along)
    {
        // The dot product is clamped so that rounding slightly past ±1 cannot make Acos return
        // NaN.
        float c = Math.Clamp(Vector3.Dot(Vector3.UnitY, along), -1f, 1f);
        // Within about 0.8° of straight up, no turn is needed.
        if (c > 0.9999f) return Matrix4x4.Identity;
        // Near straight down, the cross product with up is almost zero and cannot be normalised,
        // so a half turn about X is used instead.
        if (c < -0.9999f) return Matrix4x4.CreateRotationX(MathF.PI);
        return Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.UnitY, along)), MathF.Acos(c));
    }

    /// <summary>
    /// Places a flying spear drawing along a direction. <paramref name="slide"/> is how far the
    /// drawing is moved down before it is turned; without it, half its height, so it turns about its
    /// middle.
    /// </summary>
    internal static Matrix4x4 FlyingSpearTransform(ItemFrame frame, float scale, Vector3 along,
        float? slide = null)
        => frame.CentreAndScale(scale) * Matrix4x4.CreateTranslation(0f,
               -(slide ?? frame.WorldHeight * scale * 0.5f), 0f)
           * OrientAlong(along);

    public List<(Vehicle Vehicle, string Id, Vector3 From, Vector3 Forward, float MoveAmount)> Carried { get; } = new();

    /// <summary>
    /// Glows to draw this frame beyond the entities' own.
    /// </summary>
    public List<(Vector3 At, float Intensity, Vector4 Colour)> ExtraGlows { get; } = new();
    public List<(Vector3 At, float Size, int Seed)> ExtraFlames { get; } = new();
    public List<(Vector3 A, Vector3 B, Vector3 C, Vector3 D, Vector4 ColourA, Vector4 ColourB, Vector4 ColourC, Vector4 ColourD)> GroundQuads { get; } = new();

    /// <summary>
    /// Prop models by asset key and whether they are lit.
    /// </summary>
    private readonly Dictionary<(string Key, bool Lit), VoxelModel> _props = new();

    /// <summary>
    /// The props still being baked: one per (model key, lit) pair not yet uploaded. These go to a
    /// worker so the game thread is free while the mesh is built; value is the bake and its quad count.
    /// </summary>
    private readonly Dictionary<(string Key, bool Lit), Task<(VoxelModel.Baked Mesh, int Quads)>> _propJobs = new();

    /// <summary>
    /// The pairs that would not bake, remembered so a model that throws is tried once rather than once a
    /// frame.
    /// </summary>
    private readonly HashSet<(string Key, bool Lit)> _propsFailed = new();
    /// <summary>
    /// At most this many finished prop bakes are uploaded each frame, which spreads the GL upload
    /// cost when many props finish together.
    /// </summary>
    internal const int PropUploadsPerFrame = 3;
    private int _propUploadBudget = PropUploadsPerFrame;

    private readonly Dictionary<string, BuildingDetailCacheEntry> _buildingDetail = new Dictionary<string, BuildingDetailCacheEntry>();
    private readonly HashSet<string> _buildingDetailSeen = new HashSet<string>();
    private readonly Dictionary<string, Task<PreparedBuildingDetail>> _buildingDetailJobs =
        new Dictionary<string, Task<PreparedBuildingDetail>>();
    private readonly Dictionary<(StructureDefinition Definition, BuildStyle Style), VoxelModel> _rotors = new();
    private readonly Dictionary<(int, int, int, int, int), (BuildingDetailModel Model, int Quads)> _saleSigns = new();
    private readonly HashSet<(int, int, int, int, int)> _saleSignsSeen = new();

    private const int ProvisionalRebake = 30;

    /// <summary>How many detail bakes run at once.</summary>
    internal const int DetailJobsInFlight = 2;

    /// <summary>How many finished detail bakes are uploaded per frame.</summary>
    internal const int DetailUploadsPerFrame = 2;
    private int _detailFrame;
    private int _saleSignFrame;

    private const float MiniatureScale = 0.18f;

    public const float PairApartMetres = 0.14f;

    /// <summary>
    /// Block widths the food models are scaled and centred to.
    /// </summary>
    private const float MeatCanvasMetres = 1.0f;

    /// <summary>
    /// Block widths the furniture models are scaled and centred to.
    /// </summary>
    private const float FurnitureCanvasMetres = 4.0f;

    private readonly Dictionary<string, VehicleRig> _vehicleRigs = new();
    private readonly Dictionary<string, VoxelModel> _machineItems = new();

    private const float KelvinAngle = 0.34f;
    private readonly Dictionary<Belnozo.Items.ForgeMaterial, VoxelModel> _materialModels = new();

    public const float LanternFire = 0.5f;

    private readonly List<(Vector3, BlockType)> _flameScratch = new();

    internal const float FlameDrawMetres = 56f;

    public const float LitterRadiusMetres = 18f;
    public const float SpeckRadiusMetres = 9f;
    public const float AmbientAmount = 0.2f;
    public const int MaxLitter = 210;
    public const int MaxSpecks = 140;
    public const int FloorSearchVoxels = 28;
    public const int IndoorCeilingVoxels = 40;
    private readonly GroundHeightCache _litterGround = new();
    private readonly Dictionary<string, Task<VoxelModel.Baked>> _structureBakes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CharacterRig> _designRigs = new();

    public IReadOnlyList<(Vector3 At, float Radius)> LootSpots { get; set; } = Array.Empty<(Vector3, float)>();

    /// <summary>
    /// How long each planning pass took, in milliseconds.
    /// </summary>
    internal readonly List<float> EditPassMs = new();
    private readonly List<(string AssetId, Vector3 At, bool Lit, int Seed)> _editWorldProps = new();
    private readonly List<(string AssetId, Vector3 At, bool Lit, int Seed)> _editPlainProps = new();
    private readonly List<(string AssetId, Vector3 At, bool Lit, int Seed)> _editOneProp = new();
    private readonly HashSet<(string AssetId, int At0, int At1, int At2)> _editSeenProps = new();
    private readonly List<StructureFeature> _editWorldDetail = new();
    private readonly HashSet<StructureFeature> _editSeenDetail = new();

    /// <summary>
    /// Prefix of asset ids that come from a structure definition.
    /// </summary>
    public const string StructureAssetPrefix = "structure:";

    public const float CardFront = MathF.PI / 2f;

    private const float CardStandOff = 8f;

    internal const float DeedMetres = 0.6f;
    private VoxelModel _deedRoll;
    private long _editTicks;
    private FxRenderer _landSolids;
    private FxRenderer _landDecals;
    internal const float FaintAlpha = 0.72f;
    internal const float XRayAlpha = 0.5f;
    private int _ghostFrame;
    private const int GhostJobsInFlight = 2;
    private const int GhostUploadsPerFrame = 1;
    private const int GhostHousesKept = 24;
    private int _ghostUploads;
    private int _wallUploads;
    private const int GhostWallJobsInFlight = 1;
    private const int GhostWallsKept = 8;
    private const float WallProud = 0.012f;
    internal const float DecalXRayAlpha = 0.8f;
    private readonly Dictionary<(StructureDefinition Definition, BuildStyle Style, int Variant), GhostHouse> _ghostHouses = new();
    private readonly Dictionary<string, GhostWall> _ghostWalls = new();

    internal const float FarmGhostAlpha = 0.6f;
    internal const float FarmGhostWash = 0.78f;
    internal const int BedTile = 32;
    internal const float BedReach = 96f;
    private const int BedRise = 64;
    private const int BedJobsInFlight = 2;
    private const int BedUploadsPerFrame = 2;
    private const int BedRecheck = 30;
    private int _bedFrame;
    private readonly Dictionary<string, VoxelModel> _farmModels = new();
    private readonly List<(string AssetId, Vector3 At, bool Lit, int Seed)> _farmGhostProp = new();
    private readonly Dictionary<(RectI Bed, int TileX, int TileZ), BedTileEntry> _bedTiles = new();
    private readonly Dictionary<(RectI Bed, int TileX, int TileZ), (Task<BuildingDetailModel.Prepared> Job, (ChunkPos Chunk, int Version)[] Sources)> _bedJobs = new();
    private readonly HashSet<(RectI Bed, int TileX, int TileZ)> _bedSeen = new();

    public const float PoleMetres = 2.3f;
    internal const float PoleCarryLift = 1.2f;
    public const string SkeletonDesignId = "skeleton";
    private VoxelModel _pole;
    private VoxelModel _baitTin;
    private readonly Dictionary<string, VoxelModel> _fishModels = new();
    private readonly Dictionary<int, Vector3> _remoteRodTips = new();

    internal const float LampDrawRadius = 180f;
    private const float LampReach = 20f;
    private const float LampSpread = 0.25f;
    public const float LootFire = 0.4f;
    private const float LootGlowRadius = 48f;
    private RemoteFigures<CharacterRig> _remoteFigures;
    private readonly List<RemoteHold.Piece> _remoteCarried = new();
    private const float SerpentGlow = 0.85f;

    public const float TrapDrawRadius = 72f;
    public const int TrapCubeBudget = 800;
    public const int TrapCubesPerGeyser = 72;
    public const int TrapGlowBudget = 40;
    private int _trapCubesLeft;
    private int _trapGlowsLeft;
    private DungeonTraps _trapMotionOwner;
    private readonly Dictionary<PlacedTrap, object[]> _trapMotionKeys = new(ReferenceEqualityComparer.Instance);

    public SceneRenderer(GL gl, ShaderProgram shader)
    {
        _gl = gl;
        _shader = shader;
        _fx = new FxRenderer(gl, Paths.Shaders, 65_536);
        _player = BuildPlayerRig();
        _mobs[MobSpecies.Slime] = new VoxelModel(gl, ModelLibrary.Slime, 16, MobKind.Slime.Height);
        _mobs[MobSpecies.Wolf] = new VoxelModel(gl, ModelLibrary.Wolf, 16, MobKind.Wolf.Height);
        _mobs[MobSpecies.Skeleton] = new VoxelModel(gl, ModelLibrary.Skeleton, 30, MobKind.Skeleton.Height);
        _mobs[MobSpecies.Brute] = new VoxelModel(gl, ModelLibrary.Brute, 34, MobKind.Brute.Height);
        {
            foreach (Archetype archetype in Enum.GetValues<Archetype>())
            {
                // One model is built per archetype in advance, so drawing a weapon never builds a
                // model mid-frame.
                _weapons[archetype] = new VoxelModel(gl, ModelLibrary.Weapon(archetype),
                    BedTile, Belnozo.World.WorldScale.ToVoxels(1f)) { Shines = true };
            }
        }
        _armourHeld = new VoxelModel(gl, ModelLibrary.ArmourHeld,
            BedTile, Belnozo.World.WorldScale.ToVoxels(1f)) { Shines = true };
        _smithHammer = new VoxelModel(gl, ModelLibrary.SmithHammer,
            BedTile, Belnozo.World.WorldScale.ToVoxels(1f)) { Shines = true };
        _handSaw = new VoxelModel(gl, ModelLibrary.HandSaw,
            BedTile, Belnozo.World.WorldScale.ToVoxels(1f)) { Shines = true };
        _draftingPencil = new VoxelModel(gl, ModelLibrary.DraftingPencil,
            BedTile, Belnozo.World.WorldScale.ToVoxels(1f));
        _arrowFlight = new VoxelModel(gl, ModelLibrary.Arrow, BedTile,
            Belnozo.World.WorldScale.ToVoxels(DecalXRayAlpha));
        _bulletFlight = new VoxelModel(gl, ModelLibrary.Bullet, BedTile,
            Belnozo.World.WorldScale.ToVoxels(0.35f));
        _ammoArrows = new VoxelModel(gl, ModelLibrary.ArrowSheaf, BedTile,
            Belnozo.World.WorldScale.ToVoxels(0.75f));
        _ammoBullets = new VoxelModel(gl, ModelLibrary.BulletPile, BedTile,
            Belnozo.World.WorldScale.ToVoxels(0.45f));
        _crate = new VoxelModel(gl, ModelLibrary.WoodenCrate, BedTile,
            Belnozo.World.WorldScale.ToVoxels(0.5f));
        _joint = new VoxelModel(gl, ModelLibrary.Joint, BedTile,
            Belnozo.World.WorldScale.ToVoxels(0.35f));
        _coinPile = new VoxelModel(gl, Belnozo.Items.Coins.Build, BedTile,
            Belnozo.World.WorldScale.ToVoxels(0.32f));
        // The shared palette starts as the block palette.
        Belnozo.World.Blocks.Palette.CopyTo(_palette);
    }

    /// <summary>
    /// Gives the next draw this item's own colours in <c>uPalette[48..50]</c>, then binds the palette.
    /// With <paramref name="visual"/> null the colours stay as they are.
    /// </summary>
    private void UsePalette(ItemVisual? visual)
    {
        if (visual is not null)
        {
            // Slots 48 to 50 hold the item's primary, secondary and accent colours. These slots
            // are overwritten, so the block colours that the constructor copied there are lost
            // until something writes them again.
            _palette[48] = ParseHex(visual.Primary);
            _palette[49] = ParseHex(visual.Secondary);
            _palette[50] = ParseHex(visual.Accent);
        }
        // The whole palette is uploaded on every call, including calls with null.
        BindPalette(_shader);
    }

    public void BindPalette(ShaderProgram program)
    {
        program.SetVector3Array("uPalette", _palette);
    }

    /// <summary>
    /// Hex is the text colours are stored in (such as "#6b4f33"); anything shorter than six digits
    /// reads as a light grey.
    /// </summary>
    public static Vector3 ParseHex(string hex)
    {
        // Blank, empty or whitespace-only text gives light grey (0.8, 0.8, 0.8) rather than
        // throwing, so a missing colour in an item visual still draws.
        if (string.IsNullOrWhiteSpace(hex)) return new Vector3(0.8f, 0.8f, 0.8f);
        // Only leading '#' characters are dropped; "#6b4f33" and "6b4f33" read the same, and
        // "##6b4f33" also reads the same because TrimStart removes every leading '#'.
        ReadOnlySpan<char> span = hex.AsSpan().TrimStart('#');
        // Fewer than six digits after the '#' falls back to the same grey. Digits past the sixth
        // are ignored, so an eight-digit value with alpha reads only its first three pairs.
        if (span.Length < 6) return new Vector3(0.8f, 0.8f, 0.8f);
        // Each channel is one two-digit pair in red, green, blue order. For example, "6b" is 107,
        // which gives about 0.42 if HexByte divides by 255 the way ToHex multiplies.
        return new Vector3(
                HexByte(span[..2]),
                HexByte(span.Slice(2, 2)),
                HexByte(span.Slice(4, 2)));
    }

    /// <summary>
    /// The hex text <see cref="ParseHex"/> reads back.
    /// </summary>
    public static string ToHex(Vector3 colour)
    {
        // Rounds to the nearest byte and clamps, so channels outside 0..1 write 00 or FF. For
        // example, 0.42 × 255 = 107.1, which rounds to 107 and is written as "6B".
        static int Byte(float v) => Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        // Always six uppercase digits after '#', so ParseHex reads the result back without falling
        // into the short-text grey.
        return $"#{Byte(colour.X):X2}{Byte(colour.Y):X2}{Byte(colour.Z):X2}";
    }

    public void EnsureDesignedMob(MobBlueprint print, bool rebuild = false)
    {
        if (print.IsWorldBoss) return;
        // Without rebuild, a blueprint already built as either a single model or a rig is left
        // alone.
        if (!rebuild && (_designedMobs.ContainsKey(print.Id) || _designedRigs.ContainsKey(print.Id))) return;
        if (print.Cells.Count == 0) return;
        // Old models are disposed before the new one is made, so a rebuild never leaves two GPU
        // models for one id.
        if (_designedMobs.Remove(print.Id, out var old)) old.Dispose();
        if (_designedRigs.Remove(print.Id, out var oldRig)) oldRig.Dispose();
        // A posed creature is its limbs joined at hinges, each on its own model. An unlimbed
        // design is one model.
        if (print.Joints.Count > 0)
        {
            var rig = new DesignedMobRig(_gl, print);
            // A rig with joints but no limbs is thrown away and the design falls through to a
            // single model.
            if (rig.HasLimbs) _designedRigs[print.Id] = rig;
            else rig.Dispose();
            if (rig.HasLimbs) return;
        }
        // The model is sized to the design's detail and scaled to the creature's height in metres.
        var (chunksX, chunksY, chunksZ) = MobDesign.ModelChunks(print.Detail);
        var tall = 1;
        // The height in cells is counted from the highest cell, at least one, so a design whose
        // cells all sit at y 0 is one cell tall.
        foreach (var c in print.Cells) tall = Math.Max(tall, c.Y + 1);
        _designedMobs[print.Id] = new VoxelModel(_gl, canvas =>
        {
            foreach (var c in print.Cells)
            {
                // Each cell maps to its place in the model's micro-voxel grid.
                var (mx, my, mz) = MobDesign.ChunkCellOf(c.X, c.Y, c.S);
                canvas.Set(mx, my, mz, MobDesign.BlockOf(c.Material));
            }
        }, chunksX, chunksY, chunksZ, tall, WorldScale.ToVoxels(print.HeightMetres));
    }
}
