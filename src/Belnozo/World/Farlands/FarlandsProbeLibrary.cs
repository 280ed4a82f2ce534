/*
 * Builds six fixed probe blueprints for measuring the sky generator and saves chosen sets of them
 * through PoiDatabase. Three micro probes (watch, cairn, shrine) take their habitat as a
 * parameter, so Write can save them for either land. Three island probes (hamlet, islet, keep)
 * always use PoiHabitat.Island and are saved by WriteIslands. Both writers delete the target
 * directory first, then save only the probes whose flags are true, and return the database.
 * Geometry is built in code from nested loops, so a probe's block count follows from its loop
 * bounds.
 */
using System.Collections.Generic;
using System.IO;
using Belnozo.Items;

namespace Belnozo.World.Farlands
{
    /// <summary>
    /// Hand-authored probe POI blueprints for measuring the sky generator - a
    /// micro keep for each purpose and one resource camp, saved through the
    /// ordinary POI pipeline (PoiDatabase save/load).
    /// </summary>
    internal static class FarlandsProbeLibrary
    {
        /// <summary>
        /// Each constant is the Id of exactly one blueprint below, in the same order: Watch for
        /// FallenWatch, on through Keep for IslandKeep.
        /// </summary>
        public const string Watch = "probe_fallen_watch";
        public const string Cairn = "probe_skystone_cairn";
        public const string Shrine = "probe_windward_shrine";
        public const string Hamlet = "probe_hanging_hamlet";
        public const string Islet = "probe_lookout_islet";
        public const string Keep = "probe_island_keep";

        /// <summary>Habitat is a parameter, so one probe serves both lands.</summary>
        public static PoiBlueprint FallenWatch(PoiHabitat habitat = PoiHabitat.Sky) => new PoiBlueprint
        {
            Id = Watch, Name = "Fallen Watch (probe)", Tier = 3, Size = PoiSize.Micro,
            Habitat = habitat, Chance = 40,
            Purpose = PoiPurpose.Both, Icon = PoiIcon.Tower,
            Buildings = new List<PoiBuilding>
            {   // part: shattered_tower
                new PoiBuilding { Structure = "shattered_tower", X = 0, Z = 0 },
            },
            Chests = new List<PoiChest>
            {   // loot_chest_common
                new PoiChest { X = 12, Z = 2, Asset = "loot_chest_common",
                    Loot = new List<LootEntry> { new LootEntry { ItemId = "rolled", Chance = 60 } } },
            },
            Spawners = new List<PoiSpawner> { new PoiSpawner { X = -14, Z = 10, Mob = "wolf", Count = 2 } },
            Resources = new List<PoiResource>
            {   // ring-picked stone pit on the scree scatter
                new PoiResource { X = 17, Z = -13, RingOre = true,
                    Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Scree) },
            },
        };

        /// <summary>
        /// Resource-purpose micro probe: a solid stepped block pile with four ring-ore stone pits
        /// placed about 15 cells out on each side.
        /// </summary>
        public static PoiBlueprint SkystoneCairn(PoiHabitat habitat = PoiHabitat.Sky)
        {
            // stepped cairn: four shrinking layers, granite cap
            var blocks = new List<AssetCellData>();
            // Layer y runs 0 to 3 with half-width r = 3 - y, so each square is 7x7, 5x5, 3x3 and
            // 1x1, giving 49 + 25 + 9 + 1 = 84 cells centred on the origin.
            for (int y = 0; y < 4; y++)
            {
                // At y = 3, r is 0, so the cap is a single cell; it is the only cell the Granite
                // branch below ever reaches.
                int r = 3 - y;
                for (int z = -r; z <= r; z++)
                    for (int x = -r; x <= r; x++)
                        blocks.Add(new AssetCellData { X = x, Y = y, Z = z, Block = y == 3 ? BlockType.Granite : BlockType.Stone });
            }

            // Blocks carries the cairn shape; there are no buildings or chests, only one wolf
            // spawner and the pits.
            return new PoiBlueprint
            {
                Id = Cairn, Name = "Skystone Cairn (probe)", Tier = 4, Size = PoiSize.Micro,
                Habitat = habitat, Chance = 40,
                Purpose = PoiPurpose.Resources, Icon = PoiIcon.Mine,
                Blocks = blocks,
                Spawners = new List<PoiSpawner> { new PoiSpawner { X = 10, Z = 12, Mob = "wolf", Count = 2 } },
                Resources = new List<PoiResource>
                {   // wild stone pits off the camp
                    new PoiResource { X = 15, Z = 0, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Cluster) },
                    new PoiResource { X = -15, Z = 4, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Outcrop) },
                    new PoiResource { X = 3, Z = -16, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Cluster) },
                    new PoiResource { X = -4, Z = 15, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Scree) },
                },
            };
        }

        /// <summary>
        /// Looting micro probe made of a floor, four pillars and two lintels, all built as blocks.
        /// It is the only probe here with Chance 20.
        /// </summary>
        public static PoiBlueprint WindwardShrine(PoiHabitat habitat = PoiHabitat.Sky)
        {
            // 7x7 stone floor
            var blocks = new List<AssetCellData>();
            // The floor at y = 0 spans -3 to 3 on both axes, giving 49 Stone cells.
            for (int z = -3; z <= 3; z++)
                for (int x = -3; x <= 3; x++)
                    blocks.Add(new AssetCellData { X = x, Y = 0, Z = z, Block = BlockType.Stone });

            // four granite pillars
            var pillars = new (int X, int Z)[] { (-2, -2), (2, -2), (-2, 2), (2, 2) };
            // Each pillar stands on the floor, one cell in from its corner, and fills y = 1 to 4.
            // That makes 4 x 4 = 16 Granite cells.
            foreach (var (px, pz) in pillars)
                for (int y = 1; y <= 4; y++)
                    blocks.Add(new AssetCellData { X = px, Y = y, Z = pz, Block = BlockType.Granite });

            // stone lintels across the pillar tops
            for (int x = -2; x <= 2; x++)
            {
                // The lintels sit at y = 5, one above the pillar tops, along the pillar rows z =
                // -2 and z = 2. Their ends at x = ±2 rest on the pillars. That adds 10 cells, for
                // 75 blocks in total.
                blocks.Add(new AssetCellData { X = x, Y = 5, Z = -2, Block = BlockType.Stone });
                blocks.Add(new AssetCellData { X = x, Y = 5, Z = 2, Block = BlockType.Stone });
            }

            // The braziers at x = ±6 and the chest at z = 8 lie outside the 7x7 floor.
            return new PoiBlueprint
            {
                Id = Shrine, Name = "Windward Shrine (probe)", Tier = 4, Size = PoiSize.Micro,
                Habitat = habitat, Chance = 20,
                Purpose = PoiPurpose.Looting, Icon = PoiIcon.Shrine,
                Blocks = blocks,
                Props = new List<PoiProp>
                {   // brazier_iron x2
                    new PoiProp { AssetId = "brazier_iron", X = -6, Z = 0 },
                    new PoiProp { AssetId = "brazier_iron", X = 6, Z = 0 },
                },
                Chests = new List<PoiChest>
                {   // loot_chest_common
                    new PoiChest { X = 0, Z = 8, Asset = "loot_chest_common",
                        Loot = new List<LootEntry> { new LootEntry { ItemId = "rolled", Chance = 80 } } },
                },
                Spawners = new List<PoiSpawner> { new PoiSpawner { X = 0, Z = -12, Mob = "wolf", Count = 2 } },
            };
        }

        /// <summary>Floating hamlet on an island (probe_hanging_hamlet):
        /// a road base, three ruin house/well parts and trees, with ring-ore
        /// stone pits and a chest. Full size so its parts fit its
        /// footprint.</summary>
        public static PoiBlueprint HangingHamlet(IslandStyle style = IslandStyle.None)
        {
            // The main road is two cells wide (Z = 4 and 5) and runs from x = -24 to 24, giving 49
            // x 2 = 98 cells.
            var roads = new List<PoiCell>();
            for (int x = -24; x <= 24; x++) { roads.Add(new PoiCell { X = x, Z = 4 }); roads.Add(new PoiCell { X = x, Z = 5 }); }
            // A two-wide branch at x = 20 to 21 runs from z = 6 to 22, giving 34 cells. It ends
            // just short of the well at (20, 24), so the road totals 132 cells.
            for (int z = 6; z <= 22; z++) { roads.Add(new PoiCell { X = 20, Z = z }); roads.Add(new PoiCell { X = 21, Z = z }); }

            // Of the island probes, only this one lets the caller choose the island style.
            return new PoiBlueprint
            {
                Id = Hamlet, Name = "Hanging Hamlet (probe)", Tier = 3, Size = PoiSize.Full,
                Habitat = PoiHabitat.Island,
                // pinned style; None leaves the island style unpinned
                Island = style == IslandStyle.None ? null : new PoiIsland { Style = style },
                Chance = 60, Purpose = PoiPurpose.Both, Icon = PoiIcon.Ruin,
                Buildings = new List<PoiBuilding>
                {   // ruined chapel, ruined cottage, well
                    new PoiBuilding { Structure = "ruined_chapel", X = 0, Z = -14 },
                    new PoiBuilding { Structure = "ruined_cottage", X = -30, Z = 22, Rotation = 1 },
                    new PoiBuilding { Structure = "well", X = 20, Z = 24 },
                },
                Roads = roads,
                Trees = new List<PoiCell>
                {
                    new PoiCell { X = 34, Z = -8 }, new PoiCell { X = 40, Z = 4 },
                    new PoiCell { X = -40, Z = -6 }, new PoiCell { X = -36, Z = -20 },
                },
                Chests = new List<PoiChest>
                {   // loot_chest_common
                    new PoiChest { X = 6, Z = -4, Asset = "loot_chest_common",
                        Loot = new List<LootEntry> { new LootEntry { ItemId = "rolled", Chance = 80 } } },
                },
                Spawners = new List<PoiSpawner> { new PoiSpawner { X = 30, Z = 14, Mob = "wolf", Count = 2 } },
                Resources = new List<PoiResource>
                {   // ring-picked stone pits on the island
                    new PoiResource { X = 44, Z = -26, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Cluster) },
                    new PoiResource { X = -46, Z = 30, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Outcrop) },
                },
            };
        }

        /// <summary>Shattered tower on its own rocky islet
        /// (probe_lookout_islet) - measures the island stamp under a
        /// micro.</summary>
        public static PoiBlueprint LookoutIslet() => new PoiBlueprint
        {
            Id = Islet, Name = "Lookout Islet (probe)", Tier = 3, Size = PoiSize.Micro,
            Habitat = PoiHabitat.Island, Island = new PoiIsland { Style = IslandStyle.Rocky },
            Chance = 40,
            Purpose = PoiPurpose.Both, Icon = PoiIcon.Tower,
            Buildings = new List<PoiBuilding>
            {   // shattered_tower on the islet crest
                new PoiBuilding { Structure = "shattered_tower", X = 0, Z = 0 },
            },
            Chests = new List<PoiChest>
            {   // loot_chest_common
                new PoiChest { X = 12, Z = 2, Asset = "loot_chest_common",
                    Loot = new List<LootEntry> { new LootEntry { ItemId = "rolled", Chance = 60 } } },
            },
            Spawners = new List<PoiSpawner> { new PoiSpawner { X = -14, Z = 10, Mob = "wolf", Count = 2 } },
            Resources = new List<PoiResource>
            {   // ring-picked stone pit
                new PoiResource { X = 17, Z = -13, RingOre = true, Asset = ResourceSpots.PitAsset(ResourceKind.Stone, PitShape.Scree) },
            },
        };

        /// <summary>Ruined keep on a high ruin island (probe_island_keep),
        /// ringed by ruined walls.</summary>
        public static PoiBlueprint IslandKeep()
        {
            // The cell list traces the full square perimeter at ±40 around the keep, with no gap,
            // and becomes the Walls list.
            var gate = new List<PoiCell>();
            // Each x adds one cell to the Z = -40 edge and one to the Z = 40 edge: 81 cells each,
            // 162 in total.
            for (int x = -40; x <= 40; x++)
            {
                gate.Add(new PoiCell { X = x, Z = -40 });
                gate.Add(new PoiCell { X = x, Z = 40 });
                // The side edges skip x = ±40 because those four corner cells were already added
                // by the top and bottom edges. That leaves 79 cells per side, so the ring has 162
                // + 158 = 320 cells, none of them duplicated.
                if (x > -40 && x < 40)
                {
                    gate.Add(new PoiCell { X = -40, Z = x });
                    gate.Add(new PoiCell { X = 40, Z = x });
                }
            }
            // This is the only probe that pins an island altitude, set with IslandBand.High. It is
            // also the only one with a three-wolf spawner.
            return new PoiBlueprint
            {
                Id = Keep, Name = "Island Keep (probe)", Tier = 4, Size = PoiSize.Full,
                Habitat = PoiHabitat.Island,
                Island = new PoiIsland { Style = IslandStyle.Ruin, Altitude = IslandBand.High },
                Chance = 30, Purpose = PoiPurpose.Looting, Icon = PoiIcon.Ruin,
                Buildings = new List<PoiBuilding>
                {
                    new PoiBuilding { Structure = "ruined_keep", X = 0, Z = 0 },
                },
                Walls = gate,
                WallsRuined = true,
                Chests = new List<PoiChest>
                {   // loot_chest_common
                    new PoiChest { X = 0, Z = 26, Asset = "loot_chest_common",
                        Loot = new List<LootEntry> { new LootEntry { ItemId = "rolled", Chance = 80 } } },
                },
                Spawners = new List<PoiSpawner> { new PoiSpawner { X = 0, Z = -26, Mob = "wolf", Count = 3 } },
            };
        }

        /// <summary>Builds the island probes (hamlet, islet, keep) in their
        /// own database, replacing any existing directory.</summary>
        public static PoiDatabase WriteIslands(string dir,
                                               bool hamlet = true, bool islet = true, bool keep = true)
        {
            // Deleting the whole directory first means the returned database holds only the probes
            // saved below. Any earlier contents, including other blueprints, are lost.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            // The database is created over the fresh path before any Save call.
            var db = new PoiDatabase(dir);
            // Each flag only skips its probe. With all three false, the result is an empty
            // database over the cleared path. The hamlet is saved with the default None style, so
            // its island style stays unpinned.
            if (hamlet) db.Save(HangingHamlet());
            if (islet) db.Save(LookoutIslet());
            if (keep) db.Save(IslandKeep());
            return db;
        }

        /// <summary>
        /// Saves the three micro probes built with the given habitat. The default is Sky; passing
        /// another habitat reuses the same shapes for the other land.
        /// </summary>
        public static PoiDatabase Write(string dir,
                                        PoiHabitat habitat = PoiHabitat.Sky,
                                        bool fallenWatch = true, bool cairn = true, bool shrine = true)
        {
            // As in WriteIslands, the directory is removed first. Calling Write and WriteIslands
            // on the same path therefore keeps only the second call's probes.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);

            var db = new PoiDatabase(dir);
            // The habitat argument is passed unchanged to every probe, so all probes saved in one
            // call share it.
            if (fallenWatch) db.Save(FallenWatch(habitat));
            if (cairn) db.Save(SkystoneCairn(habitat));
            if (shrine) db.Save(WindwardShrine(habitat));
            return db;
        }
    }
}
