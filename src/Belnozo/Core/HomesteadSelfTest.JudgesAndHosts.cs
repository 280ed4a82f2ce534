/*
 * Checks homestead plans against placement rules. Most helpers build a HomesteadPlan from wall
 * cells, gates, houses or clearing runs and pass it to WlJudge or HomesteadPlacement.Validate,
 * getting back a PlacementFailure, or null when the plan passes. Other helpers stamp a planned
 * wall into chunks to find its commonest block, count the walls the planner makes, build a
 * tree-clearing record and look for tree blocks. The nested classes give checks fixed or recorded
 * hosts, plan sources, ground, aim and screens, so claiming, dialogue and balloon travel run
 * without a live game. Helpers that need a caller's locals take them in a small struct passed by
 * ref.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Judges a single wall run on row 50 that ends at lastX. With lastX = 100 the run starts at 80
    /// and covers 21 cells, 80 to 100. It returns the failure's words, or null when the wall
    /// passes.
    /// </summary>
    private static string WallWords(int lastX, ref flo state)
    {
        var ctx = state.roads;
        var plan = new HomesteadPlan
        {
            Walls =
            [
                new CellRun(50, lastX - 20, 21)
            ]
        };
        // The ?. turns a passing plan, where the judge returns null, into null words.
        return WlJudge(ctx, plan)?.Words;
    }
    /// <summary>
    /// Each gate tuple becomes a Cell, and the gates are judged against the one wall held in state.
    /// </summary>
    private static PlacementFailure JudgeGatesOnWall(System.ValueTuple<int, int>[] at, ref flp state)
    {
        var ctx = state.ctx;
        var plan = new HomesteadPlan
        {
            Walls =
            [
                state.wall
            ],
            WallGates = [.. at.Select(g => new Cell(g.Item1, g.Item2))]
        };
        return WlJudge(ctx, plan);
    }
    /// <summary>
    /// Like JudgeGatesOnWall, but the wall is a straight line from (60,30) to (60,120), so gates
    /// can be tried far along a single long run.
    /// </summary>
    private static PlacementFailure JudgeGatesOnLongWall(System.ValueTuple<int, int>[] at, ref flp state) => WlJudge(state.ctx, new HomesteadPlan
    {
        Walls = WlRuns(WlLine((60, 30), (60, 120))),
        WallGates = [.. at.Select(g => new Cell(g.Item1, g.Item2))]
    });
    private static PlacementFailure JudgeCells(IEnumerable<System.ValueTuple<int, int>> cells, System.ValueTuple<int, int>[] gates, ref flq state) => WlJudge(state.ctx, WlPlan(cells, gates));
    /// <summary>
    /// Builds a village wall feature at the given centre, taking its heights from the generator and
    /// its cells and gates from the open piece in state. The two false flags are passed through as
    /// they stand.
    /// </summary>
    private static VillageWallFeature OpenWallAt(int centreX, int centreZ, ref flt state) => new(
        centreX,
        centreZ,
        state.g.NaturalHeight,
        state.style,
        state.openPiece.Cells,
        state.openPiece.Gates,
        false,
        state.g,
        false);
    /// <summary>
    /// Plans one straight wall near the given spot, stamps it into chunks and returns the block
    /// type found most often. Air is not counted. First throws if nothing was stamped, and Single
    /// throws unless the planner yields exactly one wall.
    /// </summary>
    private static BlockType CommonestWallBlock(int at, int onto, ref flv state)
    {
        // The founder corner is rounded to a multiple of 8 by integer division, so at = 13 gives
        // 8. Negative values round toward zero.
        var record = HomesteadCost.Synthetic(54, at / 8 * 8, onto / 8 * 8, 1, 0);
        // Clearing the tree runs leaves the wall as the only thing the planner stamps.
        record.Plan.TreeClear.Clear();
        record.Plan.Walls = WlRuns(WlLine((10, 30), (50, 30)));
        var wall = WlWalls(HomesteadPlanner.Plan(record, state.g, ShippedPlans.Instance)).Single();
        // Growing the bounds by 2 also takes in blocks the wall places just outside its own
        // bounds.
        var area = wall.Bounds.Expanded(2);
        var (low, high) = WlHeights(state.g, area);
        var chunks = WlStamp(wall, area, low, high);
        var counts = new Dictionary<BlockType, int>();
        for (int z = area.MinZ; z <= area.MaxZ; z++)
        {
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                for (int y = low; y <= high; y++)
                {
                    var block = WlAt(chunks, x, y, z);
                    if (block != BlockType.Air)
                    {
                        counts[block] = counts.GetValueOrDefault(block) + 1;
                    }
                }
            }
        }

        return counts.OrderByDescending(c => c.Value).First().Key;
    }

    /// <summary>
    /// A null rules argument falls back to ClaimBook.
    /// </summary>
    private static int WallCount(HomesteadRecord record, HomesteadRules rules, ref flw state) => WlWalls(HomesteadPlanner.Plan(new HomesteadPlanContext(record, state.g, ShippedPlans.Instance, rules ?? ClaimBook))).Count;
    /// <summary>
    /// Judges the 20 to 60 box of wall, with no gates, after opening a gap on row 20. Cells removed
    /// are those with z = 20 and x from 37 to 36 + gap. So gap = 3 removes x = 37, 38 and 39, and
    /// gap = 0 removes nothing. It returns true when the judge finds no failure.
    /// </summary>
    private static bool GapPasses(int gap, ref fml state) => HomesteadSelfTest.WlJudge(state.ctx, HomesteadSelfTest.WlPlan(HomesteadSelfTest.WlBox(20, 20, 60, 60).Where(c => c.Item2 != 20 || c.Item1 <= 20 + 16 || !(c.Item1 < 20 + 16 + gap + 1)), [])) == null;
    /// <summary>
    /// Judges a wall built from the given cells with one gate and the given buildings. Because
    /// there is only one gate, any gate failure carries index 0.
    /// </summary>
    internal static PlacementFailure JudgeWithHouses(PlacementContext ctx, IEnumerable<(int X, int Z)> cells, (int X, int Z) gate, params PlacedBuilding[] houses)
    {
        var plan = new HomesteadPlan
        {
            Walls = HomesteadSelfTest.WlRuns(cells),
            WallGates = [new Cell(gate.X, gate.Z)],
            Buildings = [.. houses],
        };
        return HomesteadSelfTest.WlJudge(ctx, plan);
    }
    /// <summary>
    /// True only for a failure on the first wall gate whose words match exactly. A null failure
    /// gives false.
    /// </summary>
    internal static bool IsGateFailure(PlacementFailure failure, string words) => failure != null && failure.Kind == PieceKind.WallGate && failure.Index == 0 && failure.Words == words;

    /// <summary>
    /// A hut placed on row z = 100 at x = 65 + past with no rotation. For example, past = 5 puts it
    /// at x = 70.
    /// </summary>
    internal static PlacedBuilding HutPast(int past) => new()
    {
        Plan = "wl_hut",
        X = 65 + past,
        Z = 100,
        Rotation = 0,
    };

    /// <summary>
    /// The plan holds only tree-clearing runs, so any failure comes from clearing rules alone.
    /// </summary>
    internal static PlacementFailure JudgeClearing(PlacementContext c, params CellRun[] runs) => HomesteadPlacement.Validate(c, new HomesteadPlan
    {
        TreeClear = [.. runs]
    });
    /// <summary>
    /// Builds a record with a 30 by 30 clearing centred on the tree, using coordinates relative to
    /// the founder corner. A tree 50 east and 60 south of the corner gives rows 45 to 74 and cells
    /// 35 to 64; second shifts the cells 10 further east, to 45 to 74. The record's wall is the 40
    /// to 110 by 40 to 90 box with a gate at (75,40).
    /// </summary>
    private static HomesteadRecord TreeRecord(bool second, ref fms state)
    {
        var record = HomesteadCost.Synthetic(62, state.fx, state.fz, 1, 0);
        record.Plan.TreeClear.Clear();
        var treeX = state.tree.Item1 - state.fx;
        var treeZ = state.tree.Item2 - state.fz;
        var shift = second ? 10 : 0;
        for (int row = 0; row < 30; row++)
        {
            // A CellRun takes a row, a starting x and a length; here that is 30 cells from 15
            // before the tree.
            record.Plan.TreeClear.Add(new CellRun(treeZ - 15 + row, treeX - 15 + shift, 30));
        }

        var cells = WlBox(40, 40, 110, 90);
        var gates = new List<Cell>
        {
            new(75, 40)
        };
        // The second layout adds a wall line running east from (110,90) to (140,90) and a second
        // gate at (60,90).
        if (second)
        {
            cells.AddRange(WlLine((110, 90), (140, 90)));
            gates.Add(new Cell(60, 90));
        }

        record.Plan.Walls = WlRuns(cells);
        record.Plan.WallGates = gates;
        return record;
    }

    internal static bool IsTreeBlock(BlockType b) => b is BlockType.Wood or BlockType.LeavesOak or BlockType.BarkOak;
    /// <summary>
    /// Looks at six blocks in the column, from one below ground to four above. It returns on the
    /// first wood, oak leaf or oak bark block found.
    /// </summary>
    internal static bool TreeNear(VoxelWorld w, int x, int z, int ground)
    {
        for (int y = ground - 1; y <= ground + 4; y++)
        {
            if (IsTreeBlock(w.GetBlock(x, y, z)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Numbers cells in steps of 8 from an offset of 4, with 25 steps to a row, and marks the
    /// sample when that number is below count. For x = 20 and z = 12 the number is 1 × 25 + 2 = 27,
    /// so the sample is marked when count &gt; 27.
    /// </summary>
    internal static WildScene.LandSample LandSample25(int x, int z, int count) => new(true, (z - 4) / 8 * 25 + (x - 4) / 8 < count);
    /// <summary>
    /// Same numbering as LandSample25 but with 50 steps to a row.
    /// </summary>
    internal static WildScene.LandSample LandSample50(int x, int z, int count) => new(true, (z - 4) / 8 * 50 + (x - 4) / 8 < count);
    private static bool LedgerHolds(int x, int z, int margin, ref fnf state) => state.ledger.Contains(x, z, margin);
    /// <summary>
    /// The ?. makes an offender with no shape count as neither polygon nor disc.
    /// </summary>
    internal static bool IsWildPolygon(Offender o) => o.Kind == OffenderKind.Poi && o.Shape?.Type == KeepOutKind.Polygon;
    internal static bool IsWildDisc(Offender o) => o.Kind == OffenderKind.Poi && o.Shape?.Type == KeepOutKind.Disc;

    // Collects what a HomesteadStory contributes into a fresh list.
    private static List<IWildKeepOut> StoryKeepOuts(HomesteadStory s, ref fnp state)
    {
        var contributions = new List<IWildKeepOut>();
        s.Contribute(state.context, contributions);
        return contributions;
    }

    /// <summary>
    /// Bundles a world, an edit rig, a travel keeper and vehicles so checks can drive homestead
    /// balloon travel from one place.
    /// </summary>
    private sealed class StationYard
    {
        public required TerrainGenerator World { get; init; }
        public required EditRig Rig { get; init; }
        public required TravelKeeper Keeper { get; init; }
        public required VehicleKeeper Vehicles { get; init; }
        public HomesteadRecord Record => Rig.Record;
        public (int X, int Z) Cell => StationCell(Rig.Record);

        /// <summary>
        /// Near is the centre of the station cell at height 120. Far lies 4000 cells east of it at
        /// the same height.
        /// </summary>
        public Vector3 Near => new(Cell.X + 0.5f, 120f, Cell.Z + 0.5f);
        public Vector3 Far => new(Cell.X + 4000.5f, 120f, Cell.Z + 0.5f);

        /// <summary>
        /// Balloons and Pilots filter again on every read and return a new list each time, so a
        /// list read earlier does not change after Update.
        /// </summary>
        public List<Vehicle> Balloons => [.. Vehicles.All.Where(TravelKeeper.IsHomesteadBalloon)];

        public List<Villager> Pilots => [.. Villagers.Where(TravelKeeper.IsHomesteadPilot)];

        /// <summary>
        /// Each update passes this yard's own villager list to the keeper.
        /// </summary>
        public void Update(Vector3 at) => Keeper.Update(at, Vehicles, Villagers);
        public List<Villager> Villagers { get; } = [];
        public bool Mine { get; set; } = true;
    }

    /// <summary>
    /// Serves plan definitions by name and records every plan it is asked about. Structure returns
    /// the first definition with a matching name, or null.
    /// </summary>
    private sealed class HousePlans : IPlanHost, IPlanResolver
    {
        private StructureDefinition[] _definitions;

        public HousePlans(params StructureDefinition[] definitions) => _definitions = definitions;

        /// <summary>Which plans the host holds: null holds every plan.</summary>
        public HashSet<string> Held_ { get; set; }

        public int? Keel { get; set; }
        public List<string> Asked { get; } = [];
        public StructureDefinition Structure(string plan) => _definitions.FirstOrDefault(d => d.Name == plan);
        public bool Holds(string plan)
        {
            // Each question is recorded in call order, duplicates included, whether or not the
            // plan is held.
            Asked.Add(plan);
            return Held_ == null || Held_.Contains(plan);
        }
        public IReadOnlyList<HeldPlan> Held()
        {
            var plans = new List<HeldPlan>();
            // Held uses the same Held_ filter as Holds, so a null set lists every definition.
            plans.AddRange(_definitions.Where(d => Held_ == null || Held_.Contains(d.Name)).Select(d =>
                new HeldPlan(d.Name, d.Name, false, d)));
            return plans.AsReadOnly();
        }
        /// <summary>
        /// The area is ignored, so every query returns the same Keel value.
        /// </summary>
        public int? KeelOver(RectI area) => Keel;
    }

    /// <summary>
    /// A claim host whose player starts with the given number of deeds. When deeds is zero or less,
    /// no deed is added.
    /// </summary>
    private sealed class ClaimHost : IHomesteadHost
    {
        public ClaimHost(TerrainGenerator generator, int deeds = 3, HomesteadRules rules = null)
        {
            Generator = generator;
            Rules = rules ?? ClaimBook;
            // Anything the player drops to the ground is collected in Dropped, where checks can
            // inspect it.
            this.Player = new Player { Ground = item => Dropped.Add(item) };
            if (deeds > 0)
            {
                // The count is set on the clone before the clone goes into the inventory.
                var deed = LandDeeds.Mint().Clone();
                deed.Count = deeds;
                this.Player.Inventory.TryAdd(deed);
            }
        }

        public List<ItemDefinition> Dropped { get; } = [];

        public List<Obstacle> Obstacles { get; } = [];

        public string OwnerName { get; set; } = "";

        public HomesteadKeeper Keeper { get; set; } = new();

        public long NowUtc { get; set; } = 1_790_000_000;

        public bool Online => false;
        public long Account { get; set; }
        public Player Player { get; }
        public Vector3 Feet { get; set; }

        public float ReachSlack { get; set; }

        /// <summary>
        /// Returns the obstacles whose X and Z fall inside rect, as a read-only list.
        /// </summary>
        public IReadOnlyList<Obstacle> ObstaclesIn(RectI rect)
        {
            var found = new List<Obstacle>();
            found.AddRange(Obstacles.Where(o => rect.Contains(o.X, o.Z)));
            return found.AsReadOnly();
        }

        public TerrainGenerator Generator { get; }
        public HomesteadRules Rules { get; set; }
        public string AssetName(string assetId) => "ASSET " + assetId;

        public ClaimMode Mode { get; set; }

        public ClaimFacts Facts { get; set; }

        /// <summary>
        /// Owed, SetOwed and NoteHeld all forward to Keeper, so assigning a new Keeper moves them
        /// all to it.
        /// </summary>
        public HomesteadOwed Owed => Keeper.Owed;
        public bool SetOwed(HomesteadOwed owed) => Keeper.SetOwed(owed);
        public bool NoteHeld(int held) => Keeper.NoteHeld(held);

        /// <summary>How many deeds the claimer pockets.</summary>
        public int Deeds => HomesteadOffice.DeedsHeld(Player);

        /// <summary>
        /// Places the feet at height 130, 3 east and 5 south of the square's centre. A square at
        /// (0,0) with Span 32 puts them at (19,130,21).
        /// </summary>
        public void StandIn(SquareKey square) => Feet = new Vector3(
            square.MinX + Rules.Span / 2 + 3f, 130f, square.MinZ + Rules.Span / 2 + 5f);
    }

    /// <summary>
    /// Solid stone below height 64 and air from 64 upward, with every position reported as loaded.
    /// </summary>
    private sealed class DeedGround : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;

        public bool IsLoaded(int wx, int wy, int wz) => true;

        public const float Top = 64f;
    }

    /// <summary>
    /// Aims along +X from an eye at 0.78 of the player's height above the visual feet, with the
    /// crosshair 45 world units ahead in voxels. It gives no muzzle or spear point, Kick does
    /// nothing, and eating goes to the default.
    /// </summary>
    private sealed class DeedAim : ICombatAim
    {
        private Player _player;

        public DeedAim(Player of) => _player = of;
        private Vector3 Eye => _player.VisualFeet + new Vector3(0f, Player.Height * 0.78f, 0f);
        public Vector3 FlatForward => Vector3.UnitX;
        public Vector3 Crosshair => Eye + Vector3.UnitX * WorldScale.ToVoxels(45f);
        public Vector3? Muzzle(Player player) => null;
        public Vector3? SpearCentre(Player player) => null;
        public void Kick(float pitch)
        {
        }

        public void Eat(Player player, ItemDefinition meal) => PlayerCombat.EatDefault(player, meal, false);
    }

    private sealed class Popup
    {
        public required HomesteadScreen Screen { get; init; }
        public required UiRenderer Ui { get; init; }

        public required Widgets Widgets { get; init; }
        public required HomesteadSelfTest.ClaimHost Host { get; init; }
        public required SquareKey Square { get; init; }

        public int Closes;
        public bool Settled;

        /// <summary>
        /// A frame runs in order: begin the UI, begin widgets with the mouse, update the screen,
        /// then draw it. With no mouse the cursor sits at (-1,-1), off the screen, so nothing is
        /// hovered.
        /// </summary>
        public void Frame(Vector2? mouse = null, float dt = 0.016f)
        {
            Ui.Begin(1920, 1080);
            Widgets.BeginFrame(mouse ?? new Vector2(-1f, -1f));
            Screen.Update(dt);
            Screen.Draw(1920, 1080);
        }
    }

    /// <summary>
    /// A world feature that carries only its bounds and the name Mark.
    /// </summary>
    private sealed class Mark : Belnozo.World.Features.WorldFeature
    {
        private Belnozo.World.Features.RectI _bounds;

        public Mark(Belnozo.World.Features.RectI bounds) => _bounds = bounds;
        public override Belnozo.World.Features.RectI Bounds => _bounds;
        public override string Name => "Mark";
    }

    /// <summary>
    /// A sampler that reports plains at height 70 everywhere, with no rivers, and a sea level of
    /// 92.
    /// </summary>
    private sealed class Flat : Belnozo.World.Features.ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => 70;
        public Belnozo.World.Biome NaturalBiome(int wx, int wz) => Belnozo.World.Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => 92;
    }

    private sealed class DeedTalk
    {
        private const int Width = 1920;
        private const int Height = 1080;

        /// <summary>
        /// Sets up a dialogue with a villager of the given type, using the mayor's blueprint for
        /// mayor_assistant while keeping the given type id. First throws if no shipped type
        /// matches.
        /// </summary>
        public DeedTalk(UiRenderer ui, string typeId, int coins,
            Func<Villager, DialogueScreen.LandCounter> land)
        {
            Ui = ui;
            Widgets = new Widgets(ui);
            // Every villager's ring is 1, and land counters come from the land function the caller
            // supplies.
            Box = new DialogueScreen(Widgets)
            {
                RingOf = _ => 1,
                LandOf = land,
            };
            var blueprint = NpcTypeDatabase.Shipped().First(t =>
                t.Id == (typeId == "mayor_assistant" ? "mayor" : typeId));
            Person = new Villager(blueprint, typeId, "Wren Ashdown", "Testholm", (0, 0),
                Vector3.Zero, 0f, "");
            // Deed and owed requests add the villager to Bought or Collected, so checks can see
            // which requests fired.
            Box.DeedRequested += v => Bought.Add(v);
            Box.OwedRequested += v => Collected.Add(v);
            // Empty the purse, then hand over exactly the given coins.
            Player.TrySpend(Player.Coins);
            Player.GiveCoins(coins);
            // The dialogue opens only after the purse is set, so it sees the exact coin count.
            Box.Open(Person, Player);
        }

        public readonly UiRenderer Ui;
        public readonly Widgets Widgets;
        public readonly DialogueScreen Box;
        public readonly Villager Person;
        public readonly Player Player = new();
        public readonly List<Villager> Bought = [];
        public readonly List<Villager> Collected = [];

        public void Frame()
        {
            Ui.Begin(Width, Height);
            Widgets.BeginFrame(new Vector2(-1f, -1f));
            Box.Draw(Width, Height);
        }
        /// <summary>
        /// Searches the rows recorded by the last Draw, so Frame must run first. It returns the
        /// first row with the label, or null when none matches.
        /// </summary>
        public (DialogueScreen.Choice, float)? Row(string label)
        {
            foreach (var row in Box.DrawnForChecks)
            {
                if (row.Item1.Label == label)
                {
                    return row;
                }
            }

            return null;
        }

        /// <summary>
        /// Clicks at x = 530, 16 below the row's top. It then finishes the text and redraws, so the
        /// rows reflect the click. A label that was not drawn returns false without clicking.
        /// </summary>
        public bool Press(string label)
        {
            var row = Row(label);
            if (row is not (_, var rowY))
            {
                return false;
            }
            bool clicked = Widgets.Click(new Vector2(530f, rowY + 16f));
            Box.SayItAll();
            Frame();
            return clicked;
        }
    }

    private sealed partial class DialsRig : IDisposable
    {
        public readonly Belnozo.Rendering.Widgets Widgets;
        public readonly HomesteadBook Book;
        public readonly PlayXpBook Xp;
        public readonly ItemDatabase Items;
        public readonly QuestForgeScreen Bench;
        private readonly TownNeedDatabase _needs;
        private readonly AchievementBook _achievements;
        private readonly QuestRewardBook _pay;
        private readonly AreaClearingBook _clearing;
        private readonly bool _withBook;
    }

    /// <summary>The world cell of the record's balloon station: the founder's corner plus the station's place.</summary>
    private static (int X, int Z) StationCell(HomesteadRecord record) =>
        (record.FounderX + (record.Station?.X ?? 0), record.FounderZ + (record.Station?.Z ?? 0));

    // The locals the wall, tree, ledger and story helpers above share with the checks that call them, passed by ref.

    /// <summary>The context a wall line's words are judged in (a land with roads).</summary>
    private struct flo { public PlacementContext roads; }

    /// <summary>The context and the one wall the gates are judged on.</summary>
    private struct flp { public PlacementContext ctx; public CellRun wall; }

    /// <summary>The context wall cells are judged in.</summary>
    private struct flq { public PlacementContext ctx; }

    /// <summary>The world, the style and the open piece's cells and gates an open wall is stood with.</summary>
    private struct flt
    {
        public TerrainGenerator g;
        public BuildStyle style;
        /// <summary>
        /// The cells and gates are passed unchanged to the VillageWallFeature built by OpenWallAt.
        /// </summary>
        public (IReadOnlyList<(int X, int Z)> Cells, IReadOnlyList<(int X, int Z)> Gates) openPiece;
    }

    /// <summary>The world a wall's commonest block is read in.</summary>
    private struct flv { public TerrainGenerator g; }

    /// <summary>The world the planner counts walls in.</summary>
    private struct flw { public TerrainGenerator g; }

    /// <summary>The context a gap in a box of wall is judged in.</summary>
    private struct fml { public PlacementContext ctx; }

    /// <summary>The founder's corner and the tree a clearing is centred on.</summary>
    private struct fms { public int fx, fz; public (int, int) tree; }

    /// <summary>The ledger a claim is held against.</summary>
    private struct fnf { public ClaimLedger ledger; }

    /// <summary>The wild context a story contributes its keep-outs to.</summary>
    private struct fnp { public WildContext context; }
}
