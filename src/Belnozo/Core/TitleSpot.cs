/*
 * Defines the fixed title-screen camera spots and turns each one into a world and a shot for the
 * title backdrop. A spot's land comes from its seed, and its feature planning is fenced to the
 * cells around its eye. Any pinned point of interest or village layout is laid over the planned
 * features, and the pose becomes a VistaSubject whose eye is checked against solid blocks. Fence
 * applies the pin itself, so it should run before planning and before Subject is asked for the
 * camera. All is the catalogue, and Named searches it.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.Core;

// Title-screen spots. Each one is a fixed place the backdrop flies to:
// where it flies from, how it frames, and anything it has to show when its
// shot wants a feature that nothing plans on its own. This is the one place those
// are decided.
public sealed record TitleSpot
{
    public const int RiverHalfExtent = 16384;
    public const int FenceRadius = 1;
    public const int PlanReach = 12544;
    /// <summary>
    /// Margin added to a blueprint's reach before ApplyPin scales it by 1.5 and adds 80 to get the
    /// radius it clears around the pin.
    /// </summary>
    private const int PinKeepOff = 24;

    private readonly string id;

    private readonly string caption;

    private readonly int seed;

    private readonly Vector3 eye;

    private readonly float yaw;

    private readonly float pitch;

    private readonly float hour;

    /// <summary>
    /// These field initialisers are the defaults for any spot that leaves the property unset: a
    /// 384-chunk view, a subject 200 units ahead, centred framing, a sweep of 0.06 and a truck pose
    /// at 14.
    /// </summary>
    private readonly int viewChunks = 384;

    private readonly Vector3? anchorAt;

    private readonly float range = 200f;

    private readonly float back;

    private readonly float frameX = 0.5f;

    private readonly float frameY = 0.5f;

    private readonly float sweep = 0.06f;

    private readonly float truck;

    private readonly float truckThroughPoseAt = 14f;

    private readonly Vector3? focus;

    private readonly Vector3[] marks = [];

    private readonly bool beforeVillage;

    private readonly string shows;

    private readonly TitlePin pin;

    private readonly TitleLayoutPin villageLayout;

    private readonly TitlePatrol patrol;

    public required string Id { get => id; init => id = value; }
    public required string Caption { get => caption; init => caption = value; }
    public required int Seed { get => seed; init => seed = value; }
    public required Vector3 Eye { get => eye; init => eye = value; }
    public required float Yaw { get => yaw; init => yaw = value; }
    public required float Pitch { get => pitch; init => pitch = value; }
    public required float Hour { get => hour; init => hour = value; }
    public int ViewChunks { get => viewChunks; init => viewChunks = value; }
    // When null the subject stands where Range ahead of the eye happens to put it.
    public Vector3? AnchorAt { get => anchorAt; init => anchorAt = value; }
    public float Range { get => range; init => range = value; }
    // How much further back the camera stands than the spot's eye.
    public float Back { get => back; init => back = value; }
    public float FrameX { get => frameX; init => frameX = value; }
    public float FrameY { get => frameY; init => frameY = value; }
    public float Sweep { get => sweep; init => sweep = value; }
    public float Truck { get => truck; init => truck = value; }
    public float TruckThroughPoseAt { get => truckThroughPoseAt; init => truckThroughPoseAt = value; }
    // Where the camera points, which need not be what it is orbiting; the
    // subject itself when null.
    public Vector3? Focus { get => focus; init => focus = value; }
    public Vector3[] Marks { get => marks; init => marks = value; }
    public bool BeforeVillage { get => beforeVillage; init => beforeVillage = value; }
    public string Shows { get => shows; init => shows = value; }
    // What Shows plants, where, and which way round. Null where the spot has no pin.
    public TitlePin Pin { get => pin; init => pin = value; }
    // Laid on the world by ApplyPin; null everywhere but the village spots.
    public TitleLayoutPin VillageLayout { get => villageLayout; init => villageLayout = value; }
    // The spot only turns the creatures on and says where they walk.
    public TitlePatrol Patrol { get => patrol; init => patrol = value; }

    /// <summary>
    /// True exactly when a patrol is set, so giving a spot a Patrol is what switches its creatures
    /// on.
    /// </summary>
    public bool Creatures => Patrol != null;

    // The spot filed under a name, or null where there is none.
    public static TitleSpot Named(string id)
    {
        // The comparison ignores case, so "wyngate" finds Wyngate. It returns the first match in
        // All, or null when nothing matches.
        return All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Without an anchor, the subject lies Range ahead along the yaw, with height from the pitch's
    /// tangent. With pitch -0.2 and Range 200 it sits about 40.5 below the eye.
    /// </summary>
    public Vector3 Target => AnchorAt ?? new Vector3(
        Eye.X + MathF.Cos(Yaw) * Range,
        Eye.Y + MathF.Tan(Pitch) * Range,
        Eye.Z + MathF.Sin(Yaw) * Range);

    /// <summary>
    /// Moves only in the horizontal plane along the heading and leaves Y unchanged. A negative back
    /// moves the eye forward. Without an anchor, Subject's stand-off therefore comes to Range plus
    /// Back, such as 200 + 60 = 260.
    /// </summary>
    public Vector3 EyeBacked(float back)
    {
        return new Vector3(Eye.X - MathF.Cos(Yaw) * back, Eye.Y, Eye.Z - MathF.Sin(Yaw) * back);
    }

    internal (TerrainGenerator, RiverNetwork) Land()
    {
        // The same seed and RiverHalfExtent always go to land planning, so a spot's terrain
        // depends only on its Seed.
        return TitleWorld.LandPlanned(Seed, RiverHalfExtent);
    }

    /// <summary>
    /// With cx as the eye's cell, radius 1 covers cells cx-1 to cx+1. In world units that runs from
    /// (cx-1)*1024 up to (cx+2)*1024, a span of 3072 whose upper edge belongs to the next cell.
    /// </summary>
    internal RectI FenceBlock(int radius = FenceRadius)
    {
        int cx = FeaturePlanner.CellOf((int)Eye.X);
        int cz = FeaturePlanner.CellOf((int)Eye.Z);
        return new RectI((cx - radius) * 1024, (cz - radius) * 1024, (cx + radius + 1) * 1024, (cz + radius + 1) * 1024);
    }

    internal void Fence(TerrainGenerator world, int radius = FenceRadius)
    {
        int cx0 = FeaturePlanner.CellOf((int)Eye.X);
        int cz0 = FeaturePlanner.CellOf((int)Eye.Z);
        // Chebyshev distance in cells: with radius 1, the eye's cell and its eight neighbours pass
        // and every other cell is fenced out.
        world.Features.Fence = (cx, cz) => Math.Abs(cx - cx0) <= radius && Math.Abs(cz - cz0) <= radius;
        // The pin goes on after the fence is set, so the layout and the overlaid point of interest
        // apply to the fenced world.
        ApplyPin(world);
    }

    /// <summary>
    /// Returns the features planted for the pin, or null when there is no pin or it could not be
    /// planted. The village layout is applied even in those cases.
    /// </summary>
    internal List<WorldFeature> ApplyPin(TerrainGenerator world)
    {
        if (VillageLayout is { } layout)
        {
            TitleLayouts.Apply(world, layout, Id);
        }

        if (Pin is not { } poiPin)
        {
            return null;
        }

        PoiBlueprint blueprint = PoiPlacementSource.Pois.Find(poiPin.Poi);
        // The placement source is only looked up once the blueprint is found, so a missing
        // blueprint and a missing source both end at the same log line.
        PoiPlacementSource source = blueprint == null
            ? null
            : world.Features.Sources.OfType<PoiPlacementSource>().FirstOrDefault();
        if (source == null)
        {
            Console.WriteLine($"Title spot {Id}: the POI library holds no '{poiPin.Poi}' - the spot shows without it.");
            return null;
        }

        // Clears the pin's spot before planting. For a blueprint reach of 40 the radius is
        // ceil((40 + 24) * 1.5) + 80 = 176.
        world.Features.Clear(poiPin.X, poiPin.Z, poiPin.X, poiPin.Z, MathF.Ceiling((blueprint.Reach() + PinKeepOff) * 1.5f) + 80f);
        // The blueprint is turned by the pin's Turn before planning at the pin's X and Z.
        List<WorldFeature> planned = source.PlanStory(blueprint.Turned(poiPin.Turn), poiPin.X, poiPin.Z, false, null);
        if (planned == null)
        {
            Console.WriteLine($"Title spot {Id}: '{poiPin.Poi}' plans nothing at ({poiPin.X}, {poiPin.Z}) - the spot shows without it.");
            return null;
        }

        // Overlays the planned features on the world's features; the same list is returned to the
        // caller.
        world.Features.Overlay(planned);
        return planned;
    }

    internal void Plan(TerrainGenerator world, int radius = FenceRadius, CancellationToken cancel = default)
    {
        // Blocks until the ring of cells around the eye is planned. A cancel that arrives during
        // that wait is then raised by the next line.
        world.Features.PlanAhead((int)Eye.X, (int)Eye.Z, radius, cancel).Wait();
        cancel.ThrowIfCancellationRequested();
        // After the cells, planning extends over PlanReach around the eye.
        TitleWorld.PlanRound(world, Eye, PlanReach);
    }

    internal VistaSubject Subject(TerrainGenerator world)
    {
        // The camera stands at the eye pulled back by Back; the subject is Target, which is either
        // the anchor or a point ahead of the eye.
        Vector3 stand = EyeBacked(Back);
        Vector3 target = Target;
        float dx = stand.X - target.X;
        float dz = stand.Z - target.Z;
        float standOff = MathF.Sqrt(dx * dx + dz * dz);
        // The bearing points from the subject to the camera, which is the direction the shot
        // orbits out along.
        float bearing = MathF.Atan2(dz, dx);
        float ground = TitleShow.GroundAt(world, target, standOff, bearing);

        // While trucking, the sweep is zeroed and 45 is passed instead of 0. The truck offset is
        // -Truck times TruckThroughPoseAt, so Thornfield's 1 and 4 give -4.
        var shot = new VistaShot(Caption, standOff, stand.Y - ground, FrameX, FrameY,
            Truck != 0f ? 0f : Sweep, 90f, bearing, stand.Y,
            Truck, -Truck * TruckThroughPoseAt, Truck != 0f ? 45f : 0f);

        var subject = new VistaSubject(target, [shot])
        {
            Foot = new Vector3(stand.X, ground, stand.Z),
            Focus = Focus ?? target,
            ElevationDegrees = float.RadiansToDegrees(MathF.Atan2(target.Y - stand.Y, standOff)),
            Score = 1f
        };

        // The subject is built before this check. A stand-off under 1 means an anchor lying almost
        // straight below or above the camera, and NaN comes from a bad pose.
        if (!float.IsFinite(standOff) || !float.IsFinite(stand.Y) || standOff < 1f)
        {
            throw new InvalidOperationException($"spot {Id}: its pose gives no camera (stand-off {standOff}, eye height {stand.Y})");
        }

        // Probes the eye at no drift and at drifts of -1 and 1, so the camera is not buried in
        // terrain anywhere across its range of movement.
        foreach (float drift in new[] { 0f, -1f, 1f })
        {
            Vector3 at = TitleShow.EyeAlong(world, target, shot, drift);
            if (SolidAt(world, at) is BlockType inside)
            {
                throw new InvalidOperationException($"spot {Id}: the eye at ({at.X:0.0}, {at.Y:0.0}, {at.Z:0.0}), {drift:+0;-0;0} of the drift, is inside {inside}");
            }
        }

        return subject;
    }

    internal static BlockType? SolidAt(TerrainGenerator world, Vector3 at)
    {
        // Floor rather than a cast, so -0.5 goes to block -1 and not 0.
        int x = (int)MathF.Floor(at.X);
        int y = (int)MathF.Floor(at.Y);
        int z = (int)MathF.Floor(at.Z);
        // Builds and generates a fresh 32-block chunk for each query, so every call costs one full
        // chunk generation.
        var chunk = new Chunk(new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32)));
        world.Generate(chunk);
        BlockType block = chunk.Get(x - chunk.OriginX, y - chunk.OriginY, z - chunk.OriginZ);
        // Air and other non-solid blocks give null, so callers can pattern-match on the solid
        // block.
        return Blocks.IsSolid(block) ? block : null;
    }

    /// <summary>
    /// Named searches this list in order. Each entry overrides only the defaults its shot needs:
    /// Mine and Thornfield set a Patrol, giving one number per waypoint. Thornfield sets Truck, and
    /// the Woods and Mine entries pin a point of interest.
    /// </summary>
    public static readonly IReadOnlyList<TitleSpot> All =
    [
        new TitleSpot
        {
            // The anchor fixes the orbit centre while Focus aims the camera elsewhere. Back 60
            // pulls the camera behind the eye, and the village layout is laid on by ApplyPin.
            Id = "Wyngate", Caption = "THE CABLE BRIDGE AT OLD WYNGATE",
            Seed = 557494309,
            Eye = new Vector3(2177.01f, 125.24f, -1974.14f),
            Yaw = 39.133923f, Pitch = -0.1414f, Hour = 0.607f,
            AnchorAt = new Vector3(2203.85f, 97.05f, -1777.96f),
            Back = 60f, FrameX = 0.4f,
            Focus = new Vector3(2101, 97.05f, -1800),
            BeforeVillage = true,
            VillageLayout = new TitleLayoutPin(2547, -1450, "village-layout-1-2", 200)
        },
        new TitleSpot
        {
            Id = "Woods", Caption = "THE RIVER THROUGH THE WOODS",
            Seed = 1934366874,
            Eye = new Vector3(1433.64f, 125.92f, 365.82f),
            Yaw = -1.1518f, Pitch = -0.198f, Hour = 0.303f,
            Focus = new Vector3(1430, 119, 262),
            Marks = [
                new Vector3(1398, 124, 270),
                new Vector3(1442, 124, 263),
                new Vector3(1474, 124, 259),
                new Vector3(1416, 124, 196)],
            Shows = "poi_ironbark_camp",
            Pin = new TitlePin("poi_ironbark_camp", 1426, 265, 0)
        },
        new TitleSpot
        {
            Id = "Mine", Caption = "HOLLOWDEEP MINE",
            Seed = 1934366874,
            Eye = new Vector3(3765.70f, 146.56f, -3419.05f),
            Yaw = -4.1775f, Pitch = -0.19f, Hour = 0.435f,
            Marks = [
                new Vector3(3749, 150, -3355),
                new Vector3(3700, 145, -3369),
                new Vector3(3724, 145, -3404)],
            Back = 30f, FrameX = 0.40f,
            Shows = "poi_hollowdeep_mine",
            Pin = new TitlePin("poi_hollowdeep_mine", 3749, -3374, 0),
            Patrol = new TitlePatrol(
                [
                    new Vector3(3722, 139, -3391),
                    new Vector3(3746, 139, -3391),
                    new Vector3(3768, 139, -3388),
                    new Vector3(3746, 139, -3386),
                    new Vector3(3722, 139, -3387)],
                [2, 0, 3, 0, 1.5f],
                3)
        },
        new TitleSpot
        {
            Id = "Thornfield", Caption = "THORNFIELD FARM",
            Seed = 1934366874,
            Eye = new Vector3(2846.97f, 138.75f, 396.39f),
            Yaw = 2.75f, Pitch = -0.185f, Hour = 0.444f,
            Shows = "poi_thornfield_farm", Back = 0f, FrameX = 0.42f,
            Truck = 1f, TruckThroughPoseAt = 4f,
            Pin = new TitlePin("poi_thornfield_farm", 2795, 405, 0),
            Patrol = new TitlePatrol(
                [
                    new Vector3(2801, 134, 402),
                    new Vector3(2791, 134, 402),
                    new Vector3(2791, 134, 386),
                    new Vector3(2801, 134, 386)],
                [2, 3, 2, 3],
                3)
        },
    ];
}
