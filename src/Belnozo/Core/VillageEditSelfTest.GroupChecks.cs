using System.Numerics;
using System.Threading.Tasks;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The checks the groups name that stand as instance bodies elsewhere, the state their pieces
/// share, and the FOR SALE boards' cache check.
/// </summary>
public static partial class VillageEditSelfTest
{
    private static bool EditsWhatExistsOnItsGround() => new Checks().SwapIsKept();

    private static bool RingWithoutWrightCheck() => new Checks().MayorTiersCommitments();

    private static bool EditSetDuringPlanningIsKept() => isi.cgok.cgtc();

    private static bool FarCountryToldOfEveryChange() => isi.cgok.cgte();

    private static bool PilotStandsOnMovedStation() => isi.cgok.cgtf();

    private static bool RemovedBuildingDoorsLetGo() => isi.cgok.cgtg();

    private static bool GameAndServerApplyChanges() => isi.cgok.cgtk();

    /// <summary>
    /// Whether every column of the area lies within the village ground's rim, measured from the
    /// site toward that column.
    /// </summary>
    private static bool Swept(RectI area, ref SettlementSite site)
    {
        ite a = new() { site = site };
        return RimHolds(area, ref a);
    }

    /// <summary>The features the standing world's planner stands over the window.</summary>
    private static List<WorldFeature> Planned(VillageEditHarness.Standing standing, RectI window)
    {
        isy a = new() { cell = window };
        return FeaturesAt(standing, ref a);
    }

    /// <summary>The layout the standing village was drawn from; empty where it has none.</summary>
    private static string LayoutOf(VillageEditHarness.Standing standing)
        => SettlementLayouts.BaseLayoutOf(SiteOf(standing))?.Id ?? "";

    /// <summary>
    /// A house taken down keeps its FOR SALE board in the home keeper's cache while the player
    /// stands still, and loses it once the keeper is told; the other boards stay.
    /// </summary>
    private static bool ForSaleBoardsForgottenWhenTold()
    {
        VillageEditHarness.Standing? stood = VillageEditHarness.Stand(4242, Pinned, 0, banner: null);
        if (stood is null)
        {
            return Say("    no village");
        }
        using VoxelWorld world = new(null, stood.Generator, 3);
        SettlementSite site = SiteOf(stood);
        SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);
        HomeKeeper homes = new(world);
        Vector3 at = new(site.X + 0.5f, site.GroundY, site.Z + 0.5f);
        List<HomeSignFeature> before = homes.Near(at).ToList();
        List<WorldFeature> plan = PlanOf(stood);
        // The board whose house is one of the layout's buildings, matched by the house's origin.
        SettlementLayoutBuilding? house = null;
        HomeSignFeature? board = null;
        foreach (HomeSignFeature sign in before)
        {
            house = layout.Buildings.FirstOrDefault(b => LinesOf(plan, site, b).Any(line =>
                plan.OfType<StructureFeature>().Any(s => Line(s) == line && s.OriginX == sign.HomeX && s.OriginZ == sign.HomeZ)));
            if (house is null) continue;
            board = sign;
            break;
        }
        if (board is null || house is null || before.Count < 2)
        {
            return Say($"    FLOOR: {before.Count} FOR SALE boards near the village's middle, none of a layout house among them");
        }

        VillageEdit edit = VillageEdit.Against(layout, site.X, site.Z, 0);
        edit.Removed = [Building(house.Structure, house.X, house.Z, house.Rotation)];
        VillageSwap? swap = VillageWorks.Prepare(stood.Generator, site.X, site.Z, edit);
        if (swap is null || stood.Generator.Features.ReplaceVillage(swap) is null)
        {
            return Say("    taking the house down is no swap");
        }
        if (!homes.Near(at).Contains(board))
        {
            return Say("    the keeper let the board go before it was told");
        }
        homes.ForgetNearby();
        List<HomeSignFeature> after = homes.Near(at).ToList();
        if (after.Any(s => s.HomeX == board.HomeX && s.HomeZ == board.HomeZ))
        {
            return Say("    the board of the house taken down is still found after the keeper was told");
        }
        return after.Count == before.Count - 1
            || Say($"    {before.Count} boards before, {after.Count} after: the others went with it");
    }

    private sealed partial class isi
    {
        /// <summary>The one instance the checks are asked through.</summary>
        internal static readonly isi cgok = new();

        /// <summary>The door ledger's bodies, made once: no body stands in these checks.</summary>
        internal static Func<IEnumerable<DoorBody>>? cgpo;
    }

    /// <summary>The rim question's state: the site the rim is read from.</summary>
    private struct ite
    {
        public SettlementSite site;
    }

    /// <summary>The planner question's state: the area collected.</summary>
    private struct isy
    {
        public RectI cell;
    }

    /// <summary>The raced planning's state: the world raced, its village, and the gate the held cell waits on.</summary>
    private sealed class ith
    {
        public VillageEditHarness.Standing? raced;
        public SettlementSite site;
        public ManualResetEventSlim gate = null!;

        /// <summary>Plans the village's own ground; waits at the held cell.</summary>
        internal List<WorldFeature> cgxz()
        {
            List<WorldFeature> planned = new();
            raced!.Generator.Features.Collect(new RectI(site.X - 1, site.Z - 1, site.X + 1, site.Z + 1), planned);
            return planned;
        }

        /// <summary>Lets the held cell go a moment after the edit is set.</summary>
        internal async Task cgya()
        {
            await Task.Delay(250);
            gate.Set();
        }

        /// <summary>The buildings compared.</summary>
        internal bool cgyb(WorldFeature f) => f is StructureFeature;
    }

    /// <summary>The doors check's state: the village, its plan, the world and the old doorway's cells.</summary>
    private sealed class iti
    {
        public SettlementSite site;
        public List<WorldFeature> plain = null!;
        public VoxelWorld world = null!;
        public List<((int, int, int) Cell, BlockType Block)> lotCells = [];

        /// <summary>Works one leaf on the world.</summary>
        internal void cgyc(DoorLeaf leaf) => Doors.Toggle(world, leaf);

        /// <summary>A cell and the block it holds now.</summary>
        internal ((int, int, int) Cell, BlockType Block) cgyd((int X, int Y, int Z) v) => (v, world.GetBlock(v.X, v.Y, v.Z));

        /// <summary>A cell the world keeps as an override, which a save would keep.</summary>
        internal bool cgye((int X, int Y, int Z) v) => world.OverrideAt(v.X, v.Y, v.Z).HasValue;

        /// <summary>A cell whose block is not the one noted.</summary>
        internal bool cgyf((int X, int Y, int Z) v) => !lotCells.Contains(cgyd(v));
    }

    /// <summary>One lot of the doors check: the building and the structure that stands it.</summary>
    private sealed class itj
    {
        public iti cgyg = null!;
        public SettlementLayoutBuilding b = null!;

        internal bool cgyh(StructureFeature s) => LinesOf(cgyg.plain, cgyg.site, b).Contains(Line(s));
    }
}
