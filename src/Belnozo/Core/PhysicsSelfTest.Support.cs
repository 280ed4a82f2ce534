using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The small shared pieces the physics checks lean on: a frame drawn the one way every bench
/// check draws it, a village editor on a scratch shelf, and the sums a few checks measure by.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>Whether a species' drop table holds the given material.</summary>
    private static bool mur(MobSpecies species, ForgeMaterial material) =>
        MobDrops.For(species).Any(e => e.ItemId == ItemDefinition.MaterialId(material));

    /// <summary>Whether a piece stands on the floor of the boss's arena.</summary>
    private static bool OnArenaFloor(FurnishedPiece piece, (int floor, float cx, float cz, float radius) arena) =>
        piece.Floor == arena.floor;

    /// <summary>
    /// Whether a wall cell of the structure stands by a piece at its own height: within three
    /// blocks behind its back, or, with anySide, within a block of any of its edges.
    /// </summary>
    private static bool NearCellFace(IReadOnlyDictionary<(int, int, int), string> cells, FurnishedPiece piece, bool anySide)
    {
        int reach = anySide ? 1 : 3;
        (int X, int Z)[] ways = anySide
            ? [(1, 0), (-1, 0), (0, 1), (0, -1)]
            : [(FurnitureBack[piece.Rot, 0], FurnitureBack[piece.Rot, 1])];
        int x0 = (int)MathF.Floor(piece.X0 + 0.05f), x1 = (int)MathF.Floor(piece.X1 - 0.05f);
        int z0 = (int)MathF.Floor(piece.Z0 + 0.05f), z1 = (int)MathF.Floor(piece.Z1 - 0.05f);
        foreach ((int dx, int dz) in ways)
        {
            for (int step = 1; step <= reach; step++)
            {
                // The row of cells just past the edge the way faces, pushed out one block a step.
                int fromX = dx > 0 ? x1 + step : dx < 0 ? x0 - step : x0;
                int toX = dx > 0 ? x1 + step : dx < 0 ? x0 - step : x1;
                int fromZ = dz > 0 ? z1 + step : dz < 0 ? z0 - step : z0;
                int toZ = dz > 0 ? z1 + step : dz < 0 ? z0 - step : z1;
                for (int x = fromX; x <= toX; x++)
                    for (int z = fromZ; z <= toZ; z++)
                        if (cells.ContainsKey((x, piece.Floor, z)) || cells.ContainsKey((x, piece.Floor + 1, z)))
                            return true;
            }
        }
        return false;
    }

    /// <summary>The chunk a world coordinate falls in, counting down through negatives.</summary>
    internal static int mwc(int v) => (int)MathF.Floor(v / (float)Chunk.Size);

    /// <summary>The dungeon light check's one local: how tall the probed room stands.</summary>
    internal struct cna
    {
        public int tall;
    }

    /// <summary>Lays a bare fire on the floor in the middle of a probe cottage, for the relighting to turn into a hearth.</summary>
    private static void House(BuildingBlueprint print) =>
        print.Interior.Add(new BuildingExtraCell { X = 17, Y = 1, Z = 17, Block = BlockType.Flame });

    /// <summary>The furniture a building stands with, by asset, in order.</summary>
    private static string Light(BuildingBlueprint print) =>
        string.Join(", ", print.Furniture.Select(f => f.AssetId));

    /// <summary>A check that did not hold: says why, indented under the check's name, and gives false.</summary>
    private static bool NotSo(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// Open ground for a keeper to dig in: nothing stands anywhere until something is set, and
    /// every block set stays where it was put.
    /// </summary>
    internal sealed class Diggings : IVoxelEditor
    {
        private readonly Dictionary<(int, int, int), BlockType> _set = new();

        public BlockType GetBlock(int wx, int wy, int wz) => _set.GetValueOrDefault((wx, wy, wz), BlockType.Air);
        public bool IsLoaded(int wx, int wy, int wz) => true;
        public void SetBlock(int wx, int wy, int wz, BlockType block) => _set[(wx, wy, wz)] = block;
    }

    /// <summary>
    /// Whether one figure of a tiered ability lies on five steps: five tiers, each reading more
    /// than the one below it. Says which figure does not, with its five readings.
    /// </summary>
    private static bool Lie<TRow>(IReadOnlyList<TRow> tiers, Func<TRow, float> figure, string what)
    {
        List<float> read = tiers.Select(figure).ToList();
        bool steps = read.Count == 5 && read.Zip(read.Skip(1)).All(p => p.Second > p.First);
        if (!steps) Console.WriteLine($"    {what} does not rise at every one of five tiers: {string.Join(", ", read)}");
        return steps;
    }

    /// <summary>Marks a self-check method of the back book, one that takes nothing and says whether it held.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class SelfAttribute : System.Attribute
    {
    }

    /// <summary>A room exactly as the room bench leaves a new one: the given id, the blank label and category, and nothing in it.</summary>
    private static DungeonRoomBlueprint BlankRoom(string id) =>
        new() { Id = id, Name = RoomLabels.BlankName, Type = RoomLabels.BlankCategory };

    /// <summary>The light blocks are lit with right now, for the dungeon the keeper has the player in.</summary>
    private static Vector3 BlockLightNow(DungeonKeeper keeper, Vector3 configured) =>
        DungeonKeeper.BlockLightFor(keeper, configured);

    /// <summary>Whether the light now is the grid's tint, carried at the configured light's own brightness.</summary>
    private static bool GridTinted(DungeonKeeper keeper, Vector3 configured)
    {
        Vector3 light = BlockLightNow(keeper, configured);
        return light != configured
            && light == DungeonTheme.BlockLight(DungeonTheme.Grid, configured)
            && MathF.Abs(DungeonTheme.Luminance(light) - DungeonTheme.Luminance(configured)) < 1e-4f;
    }

    /// <summary>
    /// How long one swing of this weapon takes a captain under the given tuning, measured off a
    /// real swing; null when the captain could not swing it.
    /// </summary>
    private static float? SwingDurationSeconds(CombatConfig config, ItemDefinition weapon)
    {
        CombatConfig previous = CombatTuning.Swap(config);
        try
        {
            Player player = new Player();
            player.EquipDirect(weapon);
            return player.TryAttack() ? player.SwingDuration : null;
        }
        finally { CombatTuning.Swap(previous); }
    }

    /// <summary>A brute stood as a boss along x from the stand by the given offset, in the entities the walker walks among.</summary>
    private static Mob BossAt(float offsetX, EntityManager entities, Vector3 stand, Player walker)
    {
        Mob boss = entities.SpawnAt(MobKind.Brute, stand + new Vector3(offsetX, 0f, 0f));
        boss.IsBoss = true;
        return boss;
    }

    /// <summary>Lets the given seconds pass for the boss alone, a sixtieth at a time, so each boss's clock is its own.</summary>
    private static void LetTimePass(Mob boss, float seconds, EntityManager entities, Vector3 stand, Player walker)
    {
        for (float t = 0f; t < seconds - Frame * 0.5f; t += Frame)
            entities.StepMobForChecks(boss, Frame, walker);
    }

    /// <summary>What one fall into a tier teacher's country left behind: the cards laid, the lines said, the sounds played, and the tier the player holds after.</summary>
    private sealed record LessonFall(List<string> Cards, List<string> Said, List<string> Sounds, int Tier);

    /// <summary>Adds one box of a material to a structure, from corner to corner.</summary>
    private static void AddOp(StructureDefinition definition, int x0, int x1, int y0, int y1, int z0, int z1, string material) =>
        definition.Ops.Add(new StructureOp { Op = "box", X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1, Material = material });

    /// <summary>
    /// An authored voxel the published building lacks counts as lost, unless the style derives it
    /// or a villager's spawn, authored or published, stands in its column.
    /// </summary>
    private static bool CountsAsLost((int X, int Y, int Z) cell, (int X, int Z)? authoredSpawn, (int X, int Z)? publishedSpawn,
        HashSet<(int, int, int)> derived) =>
        !derived.Contains(cell) && !InSpawnColumn(cell, authoredSpawn) && !InSpawnColumn(cell, publishedSpawn);

    /// <summary>A published voxel the author never laid counts as invented, on the same terms as a lost one.</summary>
    private static bool CountsAsInvented((int X, int Y, int Z) cell, (int X, int Z)? authoredSpawn, (int X, int Z)? publishedSpawn,
        HashSet<(int, int, int)> derived) =>
        CountsAsLost(cell, authoredSpawn, publishedSpawn, derived);

    private static bool InSpawnColumn((int X, int Y, int Z) cell, (int X, int Z)? spawn) =>
        spawn is { } at && at.X == cell.X && at.Z == cell.Z;

    /// <summary>A thatch voxel above the roof base with nothing under it: a hip roof rises a course at a time, each on the one below.</summary>
    private static bool HipVoxelMisplaced(KeyValuePair<(int, int, int), BlockType> voxel, Dictionary<(int, int, int), BlockType> voxels, int roofBase)
    {
        (int x, int y, int z) = voxel.Key;
        return voxel.Value == BlockType.Thatch && y > roofBase && !voxels.ContainsKey((x, y - 1, z));
    }

    /// <summary>Whether a wolf-sized route runs from the ground up onto a ledge of the given height.</summary>
    private static bool RoutesUp(int height) =>
        MobPath.Find(new TestTerrain(20, height).GetBlock, new Vector3(14.5f, GroundY + 1f, 0.5f),
            new Vector3(30.5f, GroundY + 1f + height, 0.5f), MobKind.Wolf.Height, MobKind.Wolf.Width, 1200, GroundY) is { Count: > 0 };

    /// <summary>A wolf-sized route across a chasm of the given width, too deep to climb out of; null or empty when there is none.</summary>
    private static List<Vector3>? RouteOverTrench(int width) =>
        MobPath.Find(new Trench(20, width, 20, BlockType.Stone).GetBlock, new Vector3(12.5f, GroundY + 1f, 0.5f),
            new Vector3(30.5f + width, GroundY + 1f, 0.5f), MobKind.Wolf.Height, MobKind.Wolf.Width, 1200, GroundY);

    /// <summary>
    /// A wolf chasing prey across a gap of the given width in the floor, too deep to climb out
    /// of: the height its feet end at, and whether it got over to the far side.
    /// </summary>
    private static float Stand(int gap, ref bool jumped)
    {
        var ground = new Trench(20, gap, 20, BlockType.Stone);
        var wolf = new Mob(MobKind.Wolf, new Vector3(14.5f, GroundY + 1f, 0.5f), 1, new Random(7));
        var prey = new Dummy { Position = new Vector3(20 + gap + 8f, GroundY + 1f, 0.5f) };
        EntityManager.SetStateForChecks(wolf, MobState.Chase);
        for (float t = 0f; t < 4f; t += Frame)
            wolf.Update(ground, Frame, prey, true);
        jumped = wolf.Feet.X - MobKind.Wolf.Width * 0.5f >= 20 + gap;
        return wolf.Feet.Y;
    }

    /// <summary>Notes a stretch of a blow through which the creature fell behind its chasing pace.</summary>
    private static void KeptPace(List<string> lines, string what, float share)
    {
        if (share < 0.9f) lines.Add($"through {what} it kept only {share:P0} of its pace");
    }

    /// <summary>Where a press on drawn words lands: their middle.</summary>
    private static Vector2 ClickSpot(Written words) =>
        new(words.X + (words.Right - words.X) * 0.5f, words.Y + (words.Bottom - words.Y) * 0.5f);

    /// <summary>The words reading exactly text on the same line as a label, nearest it first; null when there are none.</summary>
    private static Written? Pair(List<Written> drawn, Written label, string text) =>
        drawn.Where(w => w.Text == text && w.Y < label.Bottom && label.Y < w.Bottom)
            .OrderBy(w => MathF.Abs(w.X - label.X))
            .Cast<Written?>()
            .FirstOrDefault();

    /// <summary>The quest bench's pay-table check: the bench, what it draws on, and the names it tabled.</summary>
    private sealed class QuestBenchFixture
    {
        public UiRenderer ui = null!;
        public Widgets widgets = null!;
        public QuestForgeScreen bench = null!;
        public HashSet<string> tabled = new();

        /// <summary>One frame of the bench at the talk size, read back as the words on it.</summary>
        public List<Written> writtenNow()
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new Vector2(-1f, -1f));
            bench.Draw(TalkWidth, TalkHeight);
            return ReadBack(ui);
        }
    }

    /// <summary>
    /// The village editor open on one layout over a scratch shelf: it draws at the talk size,
    /// and clicks, keys and undo go through the screen's own handlers. Disposing it deletes the
    /// shelf.
    /// </summary>
    private sealed class EditorBench : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "belnozo_editorbench_" + Guid.NewGuid().ToString("N"));

        public UiRenderer Ui { get; } = new UiRenderer();
        public Widgets Widgets { get; }
        public SettlementForgeScreen Forge { get; }

        public EditorBench(SettlementLayout layout)
        {
            Widgets = new Widgets(Ui);
            Forge = new SettlementForgeScreen(Widgets, new SettlementLayoutDatabase(_folder));
            Forge.EditForChecks(layout);
        }

        public List<SettlementLayoutBuilding> Buildings => Forge.LayoutForChecks!.Buildings;
        public List<SettlementLayoutCell> Gates => Forge.LayoutForChecks!.Gates;
        public List<SettlementLayoutProp> Props => Forge.LayoutForChecks!.Props;

        /// <summary>Draws one frame and says how many quads it queued.</summary>
        public int Frame()
        {
            Ui.Begin(TalkWidth, TalkHeight);
            Widgets.BeginFrame(new Vector2(-1f, -1f));
            Forge.Draw(TalkWidth, TalkHeight);
            return Ui.QueuedForChecks().Count;
        }

        /// <summary>A tap on a point of the screen, with a frame each side so the button it lands on is the one drawn.</summary>
        public void Press(Vector2 at)
        {
            Frame();
            Forge.OnPointerDown(at);
            Forge.OnPointerUp(at);
            Frame();
        }

        /// <summary>A tap on a cell of the plane.</summary>
        public void Click(int x, int z)
        {
            Frame();
            Press(Forge.ScreenOfForChecks(x, z));
        }

        /// <summary>A right click on a cell of the plane.</summary>
        public void RightClick(int x, int z)
        {
            Frame();
            Forge.OnPointerRightDown(Forge.ScreenOfForChecks(x, z));
            Frame();
        }

        /// <summary>One stroke through the given cells, pressed at the first and let go at the last.</summary>
        public void Drag(params (int X, int Z)[] cells)
        {
            Frame();
            Forge.OnPointerDown(Forge.ScreenOfForChecks(cells[0].X, cells[0].Z));
            foreach ((int x, int z) in cells.Skip(1))
            {
                Forge.OnPointerMove(Forge.ScreenOfForChecks(x, z));
                Frame();
            }
            Forge.OnPointerUp(Forge.ScreenOfForChecks(cells[^1].X, cells[^1].Z));
            Frame();
        }

        public void Key(Silk.NET.Input.Key key)
        {
            Forge.OnKeyDown(key);
            Frame();
        }

        /// <summary>CTRL-Z.</summary>
        public void Undo()
        {
            Forge.OnKeyDown(Silk.NET.Input.Key.Z, control: true);
            Frame();
        }

        /// <summary>Everything the open layout holds on its plane, so two planes read alike only when they are alike.</summary>
        public string Print
        {
            get
            {
                SettlementLayout layout = Forge.LayoutForChecks!;
                static string Cells(List<SettlementLayoutCell> cells) => string.Join(";", cells.Select(c => $"{c.X},{c.Z}"));
                return string.Join(" | ",
                    Cells(layout.Roads), Cells(layout.Gates), Cells(layout.Walls), Cells(layout.WallGates),
                    Cells(layout.Plots), Cells(layout.Cliffs), Cells(layout.Trees),
                    string.Join(";", layout.Buildings.Select(b => $"{b.Structure},{b.X},{b.Z},{b.Rotation}")),
                    PropsKey(layout),
                    layout.BalloonStation is { } station ? $"{station.X},{station.Z}" : "");
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch { }
        }
    }

    /// <summary>
    /// Plains land in two flat levels: lowY north of stepZ, highY from stepZ on, with no river,
    /// lake or sea reaching either.
    /// </summary>
    internal sealed class StepTerrain(int stepZ, int lowY, int highY) : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => wz < stepZ ? lowY : highY;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => Math.Min(lowY, highY) - 1;
    }
}
