/*
 * Stands a test village with a seated mayor and a place found for the office, and wires the voxel
 * world, mayor keeper, town boards, villager spawner and mayor office together around it. Stand
 * tries layouts in turn and returns the first one that yields a spot. The constructor subscribes
 * two handlers to the static VillageChanges.Changed event: one rebuilds the village works and one
 * makes the spawner forget villagers. Dispose must run so later fixtures stop triggering those
 * handlers. The counters and lists record what the wiring did, and Snapshot folds all the state
 * into one comparable string.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>A mayored town standing on a test village, with the office, the keeper and the
    /// village's hearers wired the way the game wires them.</summary>
    private sealed class SpecialTown : IDisposable
    {
        /// <summary>The town on the ground, its mayor seated and a spot found for the office.
        /// Null, with the reason, when no layout gives one.</summary>
        public static SpecialTown Stand(out string problem, SettlementLayout custom = null)
        {
            List<string> tried = [];
            // With no custom layout, each id in SpecialLayoutPreference is tried in order. With a
            // custom layout only its id is tried, so the loop runs once.
            foreach (string layoutId in custom == null ? SpecialLayoutPreference : [custom.Id])
            {
                var stood = custom == null ? VillageEditHarness.Stand(4242, layoutId)
                    : VillageEditHarness.Stand(4242, layout: custom);
                if (stood is null)
                {
                    // The reason is kept so the final problem message names every layout that
                    // failed.
                    tried.Add($"{layoutId} (no village)");
                    continue;
                }
                var town = new SpecialTown(stood, layoutId);
                // The collected features go into a list that is thrown away. Only the side effects
                // of collecting over the square 220 blocks each way of the site are wanted here.
                town.Generator.Features.Collect(new RectI(town.X - 220, town.Z - 220, town.X + 220, town.Z + 220), []);
                // The board state is marked mayored before the event is raised. The constructor's
                // MayorSeated handler then seats the mayor in the keeper through MayorSeats.Seat.
                town.Boards.StateOf(town.X, town.Z, town.Site.Name).Mayor = true;
                town.Boards.RaiseMayorSeated(town.X, town.Z, town.Site.Name);
                var held = town.Keeper.Holding(town.X, town.Z);
                // A missing holding, or one whose chest is not zero, means the seat did not start
                // fresh. Disposing first takes this town's handlers off the static event before
                // returning null.
                if (held is null || held.Chest != 0)
                {
                    problem = "the seat's holding was not begun";
                    town.Dispose();
                    return null;
                }
                town.Player.GiveCoins(200_000);
                // For built-in layouts the office spot is searched for, nearest the well first.
                // For a custom layout it is taken from the layout's own buildings, preferring a
                // block_bank entry over a drafters_office one.
                town.Spot = custom is null
                    ? town.FindSpot("drafters_office", _ => { }, (0, 0))
                    : custom.Buildings.FirstOrDefault(b => b.Structure == "block_bank")
                      ?? custom.Buildings.FirstOrDefault(b => b.Structure == "drafters_office");
                if (town.Spot is not null)
                {
                    problem = null;
                    return town;
                }
                // A village that stood but gave no spot is listed without a suffix, unlike the
                // "(no village)" case.
                tried.Add(layoutId);
                town.Dispose();
            }
            problem = "no spot for the office, by the mayor's rules and the planner's trial, in "
                + string.Join(", ", tried);
            return null;
        }
        private SpecialTown(VillageEditHarness.Standing stood, string layoutId)
        {
            Stood = stood;
            LayoutId = layoutId;
            Generator = stood.Generator;
            X = stood.Site.X;
            Z = stood.Site.Z;
            World = new VoxelWorld(null, Generator, viewChunks: 3);
            // Now reads the Clock field through a lambda, so a test moves time by assigning Clock.
            Keeper = new MayorKeeper { Authoritative = true, Now = () => Clock };
            // Told counts every TownChanged. Awards stores its value at each award, showing how
            // many notices came before it.
            Keeper.TownChanged += (_, _) => Told++;
            Keeper.TownChanged += (x, z) =>
            {
                // Forwards each town change to the static VillageChanges event, which reaches the
                // handlers added by Hear below.
                VillageTiers.Touch(); Belnozo.Entities.VillageChanges.Raise(x, z);
            };
            VillageTiers.Use(Keeper.StoredTier, int.MaxValue);
            Keeper.Restored += VillageTiers.Touch;
            // The boards' working directory comes back in _needs and is deleted in Dispose.
            Boards = MayorIntegrationSelfTest.Boards(World, out _needs);
            Boards.MayorSeated += (x, z, village) =>
                MayorSeats.Seat(Keeper, x, z, village, Clock, Story);
            // A fresh GUID-named temp directory per fixture keeps type files from being shared
            // between fixtures. Dispose deletes it.
            _types = Path.Combine(Path.GetTempPath(), "belnozo-special-types-"
                + Guid.NewGuid().ToString("N"));
            var types = new NpcTypeDatabase(_types); types.Load();
            Spawner = new VillagerSpawner(Generator, MayorIntegrationSelfTest.Library,
                MayorIntegrationSelfTest.Mobs, types)
            { Mayored = Boards.MayorOf };
            // Rebuilds the village works from the keeper's current edit. When Prepare gives null
            // nothing is committed and LastSwap keeps the previous swap.
            Hear((x, z) =>
            {
                Heard.Add($"engine v{Generator.Features.Version}");
                var prepared = VillageWorks.Prepare(Generator, x, z, Keeper.Town(x, z)?.Edit);
                if (prepared is null) return;
                LastSwap = prepared;
                VillageWorks.Commit(World, prepared, null);
            });
            // Handlers run in subscription order, so each change adds an "engine" entry and then a
            // "people" entry to Heard, each stamped with the feature version.
            Hear((x, z) =>
            {
                Heard.Add($"people v{Generator.Features.Version}");
                Spawner.Forget(x, z, Villagers);
            });
            Office = new MayorOffice(new MayorFacts
            {
                Player = Player,
                Keeper = Keeper,
                World = Generator,
                IsMayor = (x, z) => Boards.MayorOf(x, z),
                IsStoryTown = (_, _) => Story,
                Award = (x, z, village, points) =>
                {
                    // Before is the keeper's revision when the award is made, or -1 when the
                    // keeper has no town there.
                    Awards.Add((Keeper.Town(x, z)?.Revision ?? -1, Told, points));
                    Boards.OnMayorWork(x, z, village, points);
                },
                TierSteps = int.MaxValue,
                Now = () => Clock,
                Saved = () => Saves++,
            });
        }
        public readonly string LayoutId;
        public readonly VillageEditHarness.Standing Stood;
        public readonly VoxelWorld World;
        public readonly TerrainGenerator Generator;
        public readonly MayorKeeper Keeper;
        public readonly TownBoardKeeper Boards;
        public readonly VillagerSpawner Spawner;
        public readonly MayorOffice Office;
        public readonly Player Player = new Player();
        public readonly List<Villager> Villagers = [];
        public readonly int X, Z;
        public bool Story;

        public long Clock = 1_900_000_000;
        public int Told, Saves;
        public readonly List<string> Heard = [];
        public readonly List<(int Before, int Hearers, int Points)> Awards = [];
        readonly string _needs;
        readonly string _types;
        readonly List<Action<int, int>> _hearers = [];

        /// <summary>Heard into the same list the game's own seam is heard into, and let go of
        /// on the way out, so the next fixture is not heard over this one.</summary>
        private void Hear(Action<int, int> hearer)
        {
            // Kept so Dispose removes exactly the handlers this fixture added.
            _hearers.Add(hearer);
            Belnozo.Entities.VillageChanges.Changed += hearer;
        }
        public VillageSwap LastSwap;

        /// <summary>The mayor's town as the generator hands it back.</summary>
        public SettlementSite Site => Generator.Settlements.Handed(Stood.Site);
        public SettlementLayout Base => SettlementLayouts.BaseLayoutOf(Site);

        /// <summary>The layout the village stands as, edits and all: the document the
        /// generator reads.</summary>
        public SettlementLayout Effective => SettlementLayouts.LayoutOf(Site);
        /// <summary>
        /// Reads 0 when the keeper holds no town at the site.
        /// </summary>
        public int Revision => Keeper.Town(X, Z)?.Revision ?? 0;
        /// <summary>
        /// The centre of the site block, one block above ground.
        /// </summary>
        public Vector3 Well => new(X + 0.5f, Site.GroundY + 1, Z + 0.5f);
        public int Tier => VillageTiers.Of(X, Z);

        /// <summary>A document as it would be offered: a copy of the effective layout with the
        /// change made, proposed against the base.</summary>
        public VillageEdit Plan(Action<SettlementLayout> change)
        {
            // Effective is copied, so the change never alters the live layout. The proposal is
            // made against the base layout at this town.
            var trial = Effective.Copy(); change(trial);
            return MayorRequests.Propose(Base, trial, X, Z, 0, null);
        }
        public SettlementLayoutBuilding Spot, Bought;

        /// <summary>The mayored homes the town carried before the spend: the diff's floor.</summary>
        public int CountBeforeBuy;

        /// <summary>The buildings as they stood before the purchase.</summary>
        public string BuildingsBeforeBuy = "";
        public string Buildings() => VillageEditHarness.Buildings(Generator, Site,
            VillageEditHarness.GroundOf(Generator, Site));

        /// <summary>Whether a building stands where the layout puts it, as the buildings read.</summary>
        public bool Stands(SettlementLayoutBuilding b)
        {
            var define = StructureLibrary.Find(b.Structure);
            // An unknown structure name cannot stand, so the check fails at once.
            if (define is null) return false;
            // Anchor turns the town-relative position, size and rotation into a world origin. The
            // rotation is masked to 0–3, so 5 reads as r1.
            var (originX, originZ, _, _) = StructureFeature.Anchor(X + b.X, Z + b.Z, define.SizeX, define.SizeZ, b.Rotation);
            return Buildings().Split('\n').Any(line =>
                line.StartsWith($"{b.Structure}@{originX},{originZ} r{b.Rotation & 3} ",
                    StringComparison.Ordinal));
        }
        public StructureFeature OfficeFeature()
        {
            List<WorldFeature> fs = [];
            Generator.Features.Collect(new RectI(X - 220, Z - 220, X + 220, Z + 220), fs);
            // Gives the first drafters_office structure feature in the square, or null if none is
            // found.
            return fs.OfType<StructureFeature>().FirstOrDefault(f => f.Name == "drafters_office");
        }

        /// <summary>The first place a building of this design fits, nearest `near` first: a
        /// standing the rules allow and the office accepts, with nothing else moved.</summary>
        public SettlementLayoutBuilding FindSpot(string design, Action<SettlementLayout> change,
            (int X, int Z) near)
        {
            var trial = Effective.Copy(); change(trial);
            List<(int X, int Z, int Rot)> offers = [];
            // Steps of 6 from -140 to 136 give 47 values on each axis. With 4 rotations that makes
            // 8,836 offers.
            for (int cx = -140; cx <= 140; cx += 6)
                for (int cz = -140; cz <= 140; cz += 6)
                    for (int rot = 0; rot < 4; rot++)
                        offers.Add((cx, cz, rot));
            int tried = 0;
            // Offers are ordered by squared distance from near. OrderBy is stable, so ties keep
            // grid order: x, then z, then rotation.
            foreach (var s in offers.OrderBy(s =>
                (s.X - near.X) * (s.X - near.X) + (s.Z - near.Z) * (s.Z - near.Z)))
            {
                // A non-null reason from CanAdd means the rules refuse the offer. Such refusals do
                // not count toward the limit.
                if (VillagePlacement.CanAdd(Site, trial, Base, Tier, design,
                        s.X, s.Z, s.Rot, Generator) is not null) continue;
                var overlap = new SettlementLayoutBuilding { Structure = design, X = s.X, Z = s.Z, Rotation = s.Rot };
                // Plan copies Effective afresh, not trial, so the change is applied again before
                // the candidate is added.
                if (Office.Judge(X, Z, Plan(l => { change(l); l.Buildings.Add(overlap); })).Ok) return overlap;
                // Only offers the office turns down are counted, so at most 61 are judged before
                // the search gives up.
                if (++tried > 60) break;
            }
            return null;
        }
        public string EnsureBought()
        {
            // Once bought, later calls return success without buying again.
            if (Bought != null) return "";
            if (Spot is null) return "no spot for the office";
            // Both baselines are captured before the commit, so tests can diff the town after the
            // purchase.
            CountBeforeBuy = VillageBuildings.Count(Effective, Tier);
            BuildingsBeforeBuy = Buildings();
            // The current revision goes with the commit as the one the plan was made against.
            var result = Office.Commit(X, Z, Plan(l => l.Buildings.Add(Spot)), Revision);
            // On failure Bought stays null, so a later call tries the purchase again.
            if (!result.Ok) return $"the purchase was {result.Outcome} '{result.Line}'";
            Bought = Spot;
            return "";
        }

        /// <summary>Every piece of the mayor's town, in one line, so a rebuild that leaves
        /// anything behind shows what it was.</summary>
        public string Snapshot()
        {
            // A null HighWater prints as empty fields between the slashes.
            var towns = string.Join(";", Keeper.Towns.Select(r =>
                $"{r.X},{r.Z}:{r.Tier}:{r.Revision}:{r.Edit?.ToJson()}:{r.HighWater?.Homes}/{r.HighWater?.Specials}/{r.HighWater?.Stalls}"));
            var seats = string.Join(";", Keeper.Holdings.Select(h =>
                $"{h.X},{h.Z}:{h.Chest}:{h.LastLevy}:{h.SeatedAt}"));
            // Fields are joined with '|' in a fixed order, so two snapshots compare as plain
            // strings.
            return $"{Player.Coins}|{towns}|{seats}|{Boards.ReputationAt(X, Z)}|{Told}|{Heard.Count}|{Saves}|{Generator.Features.Version}|{Generator.Settlements.EditOf(X, Z)?.ToJson()}";
        }
        public void Dispose()
        {
            // Handlers come off the static event first, so a failure in the disposal or deletions
            // below cannot leave them subscribed.
            foreach (var hearer in _hearers) Belnozo.Entities.VillageChanges.Changed -= hearer;
            _hearers.Clear();
            World.Dispose();
            if (Directory.Exists(_needs)) Directory.Delete(_needs, true);
            if (Directory.Exists(_types)) Directory.Delete(_types, true);
        }
    }
}
