namespace Belnozo.Core
{
    /// <summary>
    /// The mayor's desk standing the way it stands in the game: ONE site, with a
    /// real generator above it, a real world under it, a real keeper in front of
    /// it, and one player whose purse is his own.
    /// </summary>
    sealed class RealOffice : System.IDisposable
    {
        /// <summary>The site, its apron, and the plan entry one visit measures.</summary>
        public readonly VillageEditHarness.Standing Stood;
        public readonly Belnozo.World.TerrainGenerator Generator;
        public readonly Belnozo.World.VoxelWorld World;
        public readonly Belnozo.Entities.MayorKeeper Keeper;
        public readonly MayorOffice Office;
        public readonly Player Player = new Player();

        /// <summary>
        /// A fixed starting value so every run sees the same time; the keeper and the office both
        /// read it through their Now delegates, so moving it moves both.
        /// </summary>
        public long Clock = 1900000000;
        /// <summary>
        /// Counts the office's Saved calls, so a check can tell whether an action reached the save
        /// step.
        /// </summary>
        public int Saves;
        /// <summary>
        /// Every point award the office hands out, in order; only the points are kept, the other
        /// award arguments are dropped.
        /// </summary>
        public readonly System.Collections.Generic.List<int> Points = new System.Collections.Generic.List<int>();

        public int X { get { return Stood.Site.X; } }
        public int Z { get { return Stood.Site.Z; } }

        /// <summary>The town the desk is standing in, by its handing.</summary>
        public Belnozo.World.Features.SettlementSite Site
        {
            // Read on every access rather than cached, so a town the keeper has changed is seen as
            // it stands now.
            get { return Generator.Settlements.Handed(Stood.Site); }
        }

        public Belnozo.World.Features.SettlementLayout Base
        {
            // The layout the site was generated with, before any of the mayor's edits.
            get { return Belnozo.World.Features.SettlementLayouts.BaseLayoutOf(Site); }
        }

        public Belnozo.World.Features.SettlementLayout Effective
        {
            // The layout after edits are applied; compare with Base to see what a plan changed.
            get { return Belnozo.World.Features.SettlementLayouts.LayoutOf(Site); }
        }

        RealOffice(VillageEditHarness.Standing stood)
        {
            Stood = stood;
            Generator = stood.Generator;
            // The world is built here rather than taken from the standing, so each office pours
            // its plans into a world it owns and disposes.
            World = new Belnozo.World.VoxelWorld(null, Generator, 3);
            Keeper = new Belnozo.Entities.MayorKeeper { Authoritative = true, Now = () => Clock };
            Keeper.TownChanged += (x, z) =>
            {
                // The game's own hook for this, beside the client's: the tier is
                // read after the shape changes.
                Belnozo.World.VillageTiers.Touch();
                // Raised after Touch, so listeners, including this office's own hearer, read the
                // tier as it is after the change.
                Belnozo.Entities.VillageChanges.Raise(x, z);
            };
            // The game's hook for this, installed for THIS world's lifetime.
            Belnozo.World.VillageTiers.Use(Keeper.StoredTier, int.MaxValue);
            // A restored keeper brings stored tiers back, so the cached tier reading is touched
            // again.
            Keeper.Restored += Belnozo.World.VillageTiers.Touch;
            // What a client does when its keeper is told a town has changed: pour
            // the new plan down, so the lots stand where it put them.
            _hearer = (x, z) =>
            {
                // A null swap means there is nothing to pour, and Commit is skipped; a town with
                // no edit passes a null edit.
                var swap = VillageWorks.Prepare(Generator, x, z, Keeper.Town(x, z)?.Edit);
                if (swap != null) VillageWorks.Commit(World, swap);
            };
            // Subscribed to a static event, so Dispose must unhook it or a disposed world would
            // keep taking plans.
            Belnozo.Entities.VillageChanges.Changed += _hearer;

            Office = new MayorOffice(new MayorFacts
            {
                Player = Player,
                Keeper = Keeper,
                World = Generator,
                // This town is HIS - so the desk is his to work on, the way the
                // game asks it.
                IsMayor = (_, _) => true,
                IsStoryTown = (_, _) => false,
                Owners = null,
                Award = (_, _, _, points) => Points.Add(points),
                // No ceiling in this room: this fixture is where the BIG towns
                // are raised, and it is the world's own reach a row runs into.
                TierSteps = int.MaxValue,
                Now = () => Clock,
                Saved = () => Saves++,
            });
        }

        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the same delegate instance.
        /// </summary>
        readonly System.Action<int, int> _hearer;

        /// <summary>Stands the reference town - large, all buildings - with his purse in hand.</summary>
        public static RealOffice Stand()
        {
            var stood = VillageEditHarness.Stand(4242, "large--all-buildings", 0, null);
            // A null standing means the reference town could not be stood, and callers get null
            // rather than a half-built office.
            if (stood == null) return null;

            var room = new RealOffice(stood);
            // Collects features over a 440-block square centred on the site, so the generator has
            // every town in reach in hand before the keeper is seated; the collected list is
            // discarded.
            room.Generator.Features.Collect(new Belnozo.World.Features.RectI(
                room.X - 220, room.Z - 220, room.X + 220, room.Z + 220),
                new System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>());
            // The seat goes down after the office exists, so the TownChanged hook is already in
            // place when the keeper first hears of the town.
            Belnozo.Entities.MayorSeats.Seat(room.Keeper, room.X, room.Z, room.Site.Name, room.Clock, false);
            // 200000 coins leaves the purse clear of any cost a check is likely to run into.
            room.Player.GiveCoins(200000);
            return room;
        }

        public void Dispose()
        {
            Belnozo.Entities.VillageChanges.Changed -= _hearer;
            // Undoes the Use call in the constructor, so the next world starts with no tier hook
            // from this one.
            Belnozo.World.VillageTiers.Clear();
            World.Dispose();
        }
    }
}
