using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private static Vector3 SeamOnTheBody(in MobGrip hand, in CreatureHold.ShooterState state, ref LimbCtx a)
    {
        // Poses the arm with the same grip, state and body as the other hand checks, then adds the
        // pose's float offset, as HandAndSeamGap does.
        var pose = CreatureHold.PoseLimb(MobPartKind.Arm, hand.ArmOrder, a.grip, in state, a.other, a.body);
        return CreatureHold.PointOnLimb(CreatureHold.HandOf(in hand), CreatureHold.JointOf(in hand), pose.Swing, a.body,
            a.limbScale, pose.Yaw) + pose.FloatBy;
    }

    private static void Check(string what, bool right, ref GripCtx a)
    {
        // Any single wrong check leaves the whole run failed, because ok is only ever cleared
        // here.
        a.ok &= right;
        // Passing checks are listed unmarked, so the report still shows everything that was
        // checked.
        a.lines.Add(what + (right ? "" : " - WRONG"));
    }

    private static CreatureHold.DrawnWeapon Drawn(ItemDefinition weapon, ref GripCtx a)
        => new(RangedHold.ModelHeightVoxels, VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(weapon),
            RangedHold.ItemScaleFor(weapon) * a.growth, RangedHold.ReleaseUnits(weapon), a.growth);

    /// <summary>
    /// Every field except the archetype, pitch and the optional drawn weapon is fixed, so checks
    /// differ only in those.
    /// </summary>
    private static CreatureHold.ShooterState Shooter(ItemDefinition weapon, float pitch, [Optional, DefaultParameterValue(true)] bool drawn, ref GripCtx a)
        => new(0, 1, 0, 0, true, weapon.Archetype, false, pitch, 0, 0, default(CreatureOverlay), 0, false, false, 0,
            SwingStyle.Stab, null, 0, drawn ? Drawn(weapon, ref a) : null, 0, default(SwingCue), 1, 0, 0);

    private static (Vector3 Hand, float GapDegrees) HandAndSeamGap(in MobGrip hand, in CreatureHold.ShooterState state, ref GripCtx a)
    {
        var pose = CreatureHold.PoseLimb(MobPartKind.Arm, hand.ArmOrder, a.grip, in state, a.other, a.body);
        var joint = CreatureHold.JointOf(in hand);
        var hand3 = CreatureHold.PointOnLimb(CreatureHold.HandOf(in hand), joint, pose.Swing, a.body, a.body.Scale, pose.Yaw) + pose.FloatBy;

        // Where the arm ends and the fist begins, at the angles the arm is actually posed - this carries it through the same turns.
        var turned = Vector3.Transform(CreatureHold.HandOf(in hand) - joint,
            Matrix4x4.CreateRotationZ(pose.Swing) * Matrix4x4.CreateRotationY(pose.Yaw));
        // The seam runs from the shoulder joint, moved into body space around the pivot and
        // scaled, to the posed hand point.
        var seam = hand3 - (joint - a.body.Pivot) * a.body.Scale;
        // Both vectors are normalised so the dot product is the cosine of the angle between them.
        float cos = Vector3.Dot(Vector3.Normalize(turned), Vector3.Normalize(seam));
        // Clamping keeps Acos defined when rounding pushes the cosine just past ±1; the result is
        // in degrees, 0 meaning the fist lines up with the arm.
        return (hand3, MathF.Acos(Math.Clamp(cos, -1f, 1f)) * 180f / MathF.PI);
    }

    private static Matrix4x4 HeldFrame(in CreatureHold.ShooterState state, CharacterRig.HeldStyle style, ref GripCtx a)
    {
        // Only valid for states built with a drawn weapon; a Shooter built with drawn false has no
        // weapon here.
        var held = state.Weapon!.Value;
        return CreatureHold.HeldItemTransform(a.grip, state, a.body, style, held.WorldHeight, held.Scale, held.Pivot,
            held.UnitScale, a.other);
    }

    /// <summary>
    /// A small asset made of whole blocks: each <paramref name="blocks"/> entry becomes 4³ plank cells, so a list's
    /// coordinates read straight off the <em>block</em> grid.
    /// </summary>
    internal static AssetBlueprint BlueprintOf(string id, params (int BX, int BY, int BZ)[] blocks)
    {
        var cells = new List<AssetCellData>();
        // Each block becomes 64 cells; e.g. block (1,0,2) covers X 4..7, Y 0..3, Z 8..11.
        foreach (var (bx, by, bz) in blocks)
            for (int dz = 0; dz < 4; dz++)
                for (int dy = 0; dy < 4; dy++)
                    for (int dx = 0; dx < 4; dx++)
                        cells.Add(new AssetCellData { X = bx * 4 + dx, Y = by * 4 + dy, Z = bz * 4 + dz, Block = BlockType.Plank });
        return new AssetBlueprint { Id = id, Name = id, Cells = cells };
    }

    /// <summary>
    /// A plank foundation over the 10..25 rectangle, with a plank upper floor over the same rectangle when
    /// <paramref name="upstairs"/> is set.
    /// </summary>
    internal static BuildingDesign Design(bool upstairs)
    {
        var d = new BuildingDesign();
        d.PaintFoundationRect(10, 10, 25, 25, true);
        d.ConfirmFoundation(BuildingMaterial.Plank);
        if (upstairs) { d.PaintUpperRect(10, 10, 25, 25, true); d.ConfirmUpperFloor(BuildingMaterial.Plank); }
        return d;
    }

    /// <summary>
    /// True only when all four side neighbours are in the plan; diagonal neighbours are not
    /// checked.
    /// </summary>
    private static bool Spanned(int x, int z, ref PhysicsSelfTest.DesignPlan a) => a.plan.Contains((x - 1, z)) && a.plan.Contains((x + 1, z)) && a.plan.Contains((x, z - 1)) && a.plan.Contains((x, z + 1));

    /// <summary>
    /// Strict comparisons, so rectangles that only share an edge do not count as overlapping.
    /// </summary>
    internal static bool RectsOverlap((string Label, float X, float Y, float W, float H) a, (string Label, float X, float Y, float W, float H) b)
        => a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;

    /// <summary>A plain aggressive mob blueprint for the checks, optionally adjusted by <paramref name="change"/>.</summary>
    internal static MobBlueprint DefaultPrint(Action<MobBlueprint>? change = null)
    {
        var print = new MobBlueprint { Id = "test_starling", Name = "Starling", HealthPoints = 40f, DamagePoints = 10f,
            HeightMetres = 1.5f, WalkSpeedMetres = 2f, ChaseSpeedMetres = 5f, AttackRangeMetres = 2f,
            AttackInterval = 1.25f, AggroRangeMetres = 20f, Nature = MobTemper.Aggressive };
        // The change runs after all defaults are set, so it can override any of them.
        change?.Invoke(print);
        return print;
    }

    /// <summary>The mob kind a stat override places on a blueprint, with no species given.</summary>
    internal static MobKind StockKind(MobBlueprint print, MobStatOverride card)
        => card.Place(print, null, out _);

    /// <summary>The boosts of the mob kind a stat override places on a blueprint.</summary>
    internal static MobBoost FoldedBoosts(MobBlueprint print, MobStatOverride card)
        => StockKind(print, card).Boosts;

    /// <summary>
    /// A two-room dungeon whose second room is shifted <paramref name="dy"/> up and <paramref name="lat"/> sideways.
    /// </summary>
    internal static DungeonBlueprint ShiftedChild(int dy, int lat)
        => new()
        {
            Id = "test_shift", Name = "Shift", Tier = 1,
            Rooms = new() {
                new() { Ref = "room_antechamber", Sockets = { ["north"] = 1 } },
                new() { Ref = "room_guard_post", ShiftY = dy, ShiftLateral = lat }
            }
        };

    internal static DungeonLayout Stitched(DungeonBlueprint print)
        => DungeonLayout.Assemble(print, r => DungeonPlacementSource.Resolve(r, new StructureRandom(42)));

    /// <summary>The lowest <c>Y</c> among the cells a furniture item clips in the design.</summary>
    private static int FirmOn(BuildingFurnitureItem item, ref FurnitureCtx a)
        => BuildingFurniture.ClipFor(a.design, item).Min(p => p.Item2);

    /// <summary>The lowest <c>Y</c> among the cells a furniture item lights in the design.</summary>
    private static int GlowThrough(BuildingFurnitureItem item, ref FurnitureCtx a)
        => BuildingFurniture.GlowFor(a.design, item).Min(p => p.Item2);

    /// <summary>Two lever-probe rooms, the second opened by a lever in the first when <paramref name="levered"/> is set.</summary>
    internal static DungeonBlueprint LeverProbe(bool levered) => new() { Id = levered ? "d_lever" : "d_loose", Name = "Levered",
        Rooms = new() {
            new() { Ref = "room_lever_probe", Sockets = { ["north"] = 1 } },
            new() { Ref = "room_lever_probe" } },
        Levers = levered ? new() { new() { Room = 0, X = 3, Y = 0, Z = 3, Door = 1 } } : new() };

    /// <summary>
    /// Whether a <paramref name="spanX"/> × <paramref name="spanZ"/> span placed at the given offset sits centred, to half a
    /// block, in a grid of 32-block chunks and stays inside it.
    /// </summary>
    internal static bool CenteredInGrid((int ChunksX, int, int ChunksZ, int X, int Z, int) s, int spanX, int spanZ)
    {
        // The span is centred when its own midpoint lies within half a block of the grid's
        // midpoint; e.g. 4 chunks give a 128-block grid with midpoint 64, so a 20-wide span must
        // start between 53.5 and 54.5.
        float midX = s.ChunksX * 32 * 0.5f;
        float midZ = s.ChunksZ * 32 * 0.5f;
        if (MathF.Abs(s.X + spanX * 0.5f - midX) > 0.5f) return false;
        if (MathF.Abs(s.Z + spanZ * 0.5f - midZ) > 0.5f) return false;
        // Centring alone does not keep a span wider than the grid inside it, so the four bounds
        // are checked separately.
        return s.X >= 0 && s.Z >= 0 && s.X + spanX <= s.ChunksX * 32 && s.Z + spanZ <= s.ChunksZ * 32;
    }

    private static MusicManager PlaylistManager(IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>> lists, ref MusicCtx a)
    {
        var music = new MusicManager(a.root, null);
        music.UsePlaylists(lists);
        return music;
    }

    /// <summary>A thin bone figure: a bar across the top, legs hanging from it and a row of bones between them.</summary>
    internal static MobDesign GauntDesign()
    {
        var design = new MobDesign();
        // The top bar spans X 24..39 in the single layer Z 10.
        for (int x = 24; x <= 39; x++)
            design.Paint(x, FlaxBlockSize, 10, MobMaterial.Bone);
        // The leg and bone columns run from Y 11 down to 4 at the listed X positions.
        for (int y = 11; y >= 4; y--)
            foreach (int x in new[] { 24, 25, 29, 30, 31, 32, 33, 34, 38, 39 })
                design.Paint(x, y, 10, MobMaterial.Bone);
        // A single row at Y 8 joins the columns between them.
        foreach (int x in new[] { 26, 27, 28, 35, 36, OuterHandX })
            design.Paint(x, 8, 10, MobMaterial.Bone);
        return design;
    }

    internal static List<MobPart> ArmsOf(MobDesign d)
        => MobParts.Split(d.ToBlueprint("gaunt", new MobBlueprint(), false)).Where(p => p.Kind == MobPartKind.Arm).ToList();

    internal static NpcTypeBlueprint TraderType(bool rotates)
        => new() { Id = "trader", Name = "Trader", Merchant = new MerchantSpec { Kind = MerchantKind.Anything, StockSize = 6, Rotates = rotates } };

    internal static Villager VillagerOf(NpcTypeBlueprint type, string name)
        => new(type, type.Id, name, "Testing", (100, 200), Vector3.Zero, 0f, "", Gender.Male, null);

    /// <summary>A fresh item database in a temporary folder, stocked with fourteen chairs.</summary>
    internal static (ItemDatabase Items, string Folder) ShelfDatabase()
    {
        // A fresh GUID folder per call keeps runs from sharing or overwriting each other's saved
        // items.
        var folder = Path.Combine(Path.GetTempPath(), "belnozo-shelf-" + Guid.NewGuid().ToString("N"));
        var items = new ItemDatabase(folder, true);
        // Load runs before the saves, so the fourteen chairs are added to whatever the new
        // database starts with.
        items.Load();
        for (int i = 0; i < 14; i++)
            items.Save(new ItemDefinition { Id = $"shelf_chair_{i:00}", Name = $"Chair {i}", Category = ItemCategory.Asset, Price = GroundY + i });
        return (items, folder);
    }

    internal static Villager ShelfSeller(MerchantKind kind, bool rotates, string name)
    {
        var type = new NpcTypeBlueprint { Id = "shelf_" + kind, Name = kind + " seller" };
        type.Merchant = new MerchantSpec { Kind = kind, StockSize = FlaxBlockSize, Rotates = rotates };
        return new Villager(type, type.Id, name, "Testing", (100, 200), Vector3.Zero, 0f, "", Gender.Male, null);
    }

    internal static List<SavedMerchantCounter> RoundTrip(List<SavedMerchantCounter> saved)
        => JsonSerializer.Deserialize<List<SavedMerchantCounter>>(JsonSerializer.Serialize(saved))!;

    private static float HealthAt(float? custom, int tier, ref HealthCtx a)
    {
        var kind = MobKind.FromBlueprint(new MobStatOverride { HealthPoints = custom }.Apply(a.design), MobSpecies.Brute);
        // A fixed random seed keeps max health the same between runs for the same tier.
        return new Mob(kind, new Vector3(8f, 64f, 8f), tier, new Random(7), null).MaxHealth;
    }

    /// <summary>How far past its own half-width a mob of the given size still reaches along X.</summary>
    private static float ReachAt(float multiplier, ref ReachCtx a)
    {
        var kind = MobKind.FromBlueprint(new MobStatOverride { SizeMultiplier = multiplier }.Apply(a.design), MobSpecies.Brute);
        var mob = new Mob(kind, new Vector3(0f, 64f, 0f), 1, new Random(7), null);
        // The blueprint range alone is not what combat uses; the current tuning scale is applied
        // first.
        float range = kind.AttackRange * CombatTuning.Current.MobAttackRangeScale;
        float x = 0f;
        // Steps outward 0.05 along X until the mob's reach exceeds its scaled attack range; the
        // 400 cap ends the loop if reach never exceeds it.
        while (x < 400f && mob.ReachTo(new Vector3(x, 64f, 0f)) <= range)
            x += 0.05f;
        // Subtracting half the body width leaves only the reach beyond the mob's own edge, so
        // sizes can be compared with one another.
        return x - kind.Width * 0.5f;
    }

    /// <summary>
    /// Out-of-range rooms report "GONE" instead of throwing, so a removed room shows up in the
    /// check text.
    /// </summary>
    private static string RoomRefAt(int room, ref RoomCtx a)
        => room < 0 || room >= a.open.Rooms.Count ? "GONE" : a.open.Rooms[room].Ref;

    private static string RoomRefAt(int room, ref OpeningCtx a)
        => room < 0 || room >= a.open.Rooms.Count ? "GONE" : a.open.Rooms[room].Ref;

    private static void Check(string what, bool right, ref TalkCtx a)
    {
        a.ok &= right;
        a.lines.Add(what + (right ? "" : " - WRONG"));
    }

    internal static string ListOrCount(IReadOnlyList<string> ids)
        => ids.Count <= 6 ? "[" + string.Join(", ", ids) + "]" : $"{ids.Count} rows";

    /// <summary>
    /// Order matters: the same ids in another order do not match.
    /// </summary>
    internal static bool Shows(IReadOnlyList<string> shown, params string[] ids) => shown.SequenceEqual(ids);

    private static void Layout(ref TalkCtx a)
    {
        a.ui.Begin(TalkWidth, TalkHeight);
        // A pointer at (-1,-1) lies off the panel, so no control is hovered during layout.
        a.widgets.BeginFrame(new Vector2(-1f, -1f));
        a.panel.Draw(TalkWidth, TalkHeight);
    }

    private static void LootLayout(ref TalkCtx a)
    {
        a.ui.Begin(TalkWidth, TalkHeight);
        a.widgets.BeginFrame(new Vector2(-1f, -1f));
        a.bench.DrawLootPickerForChecks(TalkWidth, TalkHeight);
    }

    /// <summary>How many cells of a raised building's footprint end up off the natural terrain height.</summary>
    private static int LiftAndCount(int lift, ref LiftCtx a)
    {
        var print = new PoiBlueprint { Id = "floater", Name = "Floater" };
        print.Buildings.Add(new PoiBuilding { Structure = a.def.Name, X = 0, Z = 0, Lift = lift });
        // Both the feature and the lifted footprint are placed at (1000, 1000), so they cover the
        // same cells.
        var feature = new PoiFeature(print, 1000, 1000, 100, a.terrain, null, false, null);
        var lifted = LiftFootprint(print.Buildings[0], a.def, 1000, 1000);
        var strayed = 0;
        for (int z = lifted.MinZ; z <= lifted.MaxZ; z++)
        for (int x = lifted.MinX; x <= lifted.MaxX; x++)
            if (feature.HeightAt(x, z) != a.terrain.NaturalHeight(x, z)) strayed++;
        return strayed;
    }

    private static void Layout(ref BenchCtx a)
    {
        a.ui.Begin(TalkWidth, TalkHeight);
        a.widgets.BeginFrame(new Vector2(-1f, -1f));
        a.bench.Draw(TalkWidth, TalkHeight);
    }

    internal static PoiBlueprint PoiOf(string name, params (int X, int Z, int Rotation)[] at)
    {
        var print = new PoiBlueprint { Name = name };
        foreach (var (x, z, rotation) in at)
            print.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = x, Z = z, Rotation = rotation });
        return print;
    }

    internal static Written? FindWritten(List<Written> lines, string text)
    {
        // Returns the first exact text match, or null when none matches.
        foreach (var w in lines)
            if (w.Text == text) return w;
        return null;
    }

    internal static int CopperOreOn(List<ItemDefinition> floor)
        => floor.Where(i => i.Material == "CopperOre").Sum(i => i.Count);

    internal static float MeanX(IEnumerable<AssetCellData> cells) => (float)cells.Average(c => c.X);

    internal static float MeanZ(IEnumerable<AssetCellData> cells) => (float)cells.Average(c => c.Z);

    private static Belnozo.Entities.Mob StalkerAt(float away, bool boss, Belnozo.Entities.MobState state, ref PhysicsSelfTest.BossLaunchCtx a)
    {
        var mob = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Brute, a.player.Position + new System.Numerics.Vector3(away, 0f, 0f),
            3, new System.Random(7), null) { IsBoss = boss };
        Belnozo.Entities.EntityManager.SetStateForChecks(mob, state);
        return mob;
    }

    /// <summary>Shows the two glyph control characters as '#' and '*', so text can be compared as plain ASCII.</summary>
    internal static string AsciiWide(string text) => text.Replace('\u0004', '#').Replace('\u0005', '*');

    internal static Belnozo.Entities.Mob Scaled(int tier)
        => new(Belnozo.Entities.MobKind.Brute, new System.Numerics.Vector3(100f, 64f, 100f), tier, new System.Random(7), null);

    /// <summary>
    /// Alpha is ignored, so faded warning text still counts as warning text.
    /// </summary>
    internal static bool IsWarnText(Vector4 c) => c.X == Widgets.WarnText.X && c.Y == Widgets.WarnText.Y && c.Z == Widgets.WarnText.Z;

    /// <summary>The grid-room check's floor plan: the foundation's columns.</summary>
    internal struct DesignPlan
    {
        public HashSet<(int, int)> plan;
    }

    /// <summary>The seam check's hand grips, body and limb scale.</summary>
    private struct LimbCtx
    {
        public MobGrip grip;
        public MobGrip? other;
        public CreatureHold.Metrics body;
        public float limbScale;
    }

    /// <summary>The grip checks' hands, body and growth, with their verdict and lines.</summary>
    private struct GripCtx
    {
        public MobGrip grip;
        public MobGrip? other;
        public CreatureHold.Metrics body;
        public float growth;
        public bool ok;
        public List<string> lines;
    }

    /// <summary>The furniture check's building.</summary>
    private struct FurnitureCtx
    {
        public BuildingBlueprint design;
    }

    /// <summary>The playlist check's music folder.</summary>
    private struct MusicCtx
    {
        public string root;
    }

    /// <summary>The boss health check's design.</summary>
    private struct HealthCtx
    {
        public MobBlueprint design;
    }

    /// <summary>The boss reach check's design.</summary>
    private struct ReachCtx
    {
        public MobBlueprint design;
    }

    /// <summary>The room-removal check's open dungeon.</summary>
    private struct RoomCtx
    {
        public DungeonBlueprint open;
    }

    /// <summary>The room-insertion check's open dungeon.</summary>
    private struct OpeningCtx
    {
        public DungeonBlueprint open;
    }

    /// <summary>The loot picker checks' screen, panel and bench, with their verdict and lines.</summary>
    private struct TalkCtx
    {
        public bool ok;
        public List<string> lines;
        public UiRenderer ui;
        public Widgets widgets;
        public LootPanel panel;
        public PoiForgeScreen bench;
    }

    /// <summary>The lift check's structure and the land under it.</summary>
    private struct LiftCtx
    {
        public StructureDefinition def;
        public ITerrainSampler terrain;
    }

    /// <summary>The bench list check's screen and bench.</summary>
    private struct BenchCtx
    {
        public UiRenderer ui;
        public Widgets widgets;
        public PoiForgeScreen bench;
    }

    /// <summary>The boss bar check's captain.</summary>
    private struct BossLaunchCtx
    {
        public Player player;
    }
}
