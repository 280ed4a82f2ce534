/*
 * Small private holder classes inside PhysicsSelfTest, each keeping the state one self-test check
 * needs and exposing methods that can be handed to the code under test as delegates: room
 * resolvers, block lookups, predicates, and short scripted runs of crafting, trading, dungeons and
 * a forge screen. Fields are public and are expected to be filled in by the calling check before
 * any method runs, and no holder verifies this. Several holders keep a dictionary of chunks keyed
 * by chunk coordinates and answer block queries from it. WallSite builds such a dictionary itself
 * by collecting terrain features around a site and stamping the village wall it finds into fresh
 * chunks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class MobBoostCheck
    {
        /// <summary>
        /// Count of cases passed to Judge, whether they matched or not, so the caller can report
        /// how many were checked.
        /// </summary>
        public int judged;
        /// <summary>
        /// Collects one readable line per mismatch found by Judge; it must be created by the caller
        /// before Judge is first called.
        /// </summary>
        public List<string> wrong;
        /// <summary>
        /// Reference kind that the stat comparisons below measure against, so each predicate
        /// answers "is this kind lower or different than the plain one".
        /// </summary>
        public Belnozo.Entities.MobKind plainStarling;
        /// <summary>
        /// Reference blueprint for the weapon and off-hand comparisons, which look at blueprint
        /// item ids rather than at the kind.
        /// </summary>
        public Belnozo.Items.MobBlueprint plainPrint;
        /// <summary>
        /// Reference kind used only by the temper comparisons, which are measured against it rather
        /// than against plainStarling.
        /// </summary>
        public Belnozo.Entities.MobKind plainMeek;

        internal void Judge(string what, Belnozo.Items.MobBlueprint print, Belnozo.Items.MobStatOverride card, Belnozo.Entities.MobBoost expected)
        {
            // Counted before the comparison, so every case adds to the total whatever the result.
            judged++;
            // The boost comes from folding the blueprint together with the override card; the
            // result is compared with the expected value using the type's inequality operator.
            Belnozo.Entities.MobBoost boost = PhysicsSelfTest.FoldedBoosts(print, card);
            if (boost != expected)
            {
                wrong.Add($"{what} wore {boost}, not {expected}");
            }

        }

        internal bool HasLessHealth(Belnozo.Entities.MobKind k)
        {
            // Strictly lower only: equal health counts as not weaker.
            return k.BaseHealth < plainStarling.BaseHealth;
        }

        internal bool HitsSofter(Belnozo.Entities.MobKind k)
        {
            return k.BaseDamage < plainStarling.BaseDamage;
        }

        internal bool ChasesSlower(Belnozo.Entities.MobKind k)
        {
            return k.ChaseSpeedMetres < plainStarling.ChaseSpeedMetres;
        }

        internal bool IsShorter(Belnozo.Entities.MobKind k)
        {
            return k.HeightMetres < plainStarling.HeightMetres;
        }

        internal bool AttacksSlower(Belnozo.Entities.MobKind k)
        {
            // A larger interval means more time between attacks, so the comparison is greater-than
            // here while the other stat checks use less-than.
            return k.AttackInterval > plainStarling.AttackInterval;
        }

        internal bool ReachesShorter(Belnozo.Entities.MobKind k)
        {
            return k.AttackRangeMetres < plainStarling.AttackRangeMetres;
        }

        internal bool WalkSpeedDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            // Written as a negated equality so any difference, up or down, counts.
            return !(k.WalkSpeedMetres == plainStarling.WalkSpeedMetres);
        }

        internal bool AggroRangeDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            return !(k.AggroRangeMetres == plainStarling.AggroRangeMetres);
        }

        internal bool ExperienceDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            return !(k.ExperienceReward == plainStarling.ExperienceReward);
        }

        internal bool DropChanceDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            return !(k.DropChance == plainStarling.DropChance);
        }

        internal bool NameDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            return k.Name != plainStarling.Name;
        }

        internal bool WeaponDiffers(Belnozo.Entities.MobKind kind, Belnozo.Items.MobBlueprint p)
        {
            // Compares the blueprint's item id with the plain blueprint's; the kind argument is
            // not consulted.
            return p.WeaponItemId != plainPrint.WeaponItemId;
        }

        internal bool OffHandDiffers(Belnozo.Entities.MobKind kind, Belnozo.Items.MobBlueprint p)
        {
            return p.OffHandItemId != plainPrint.OffHandItemId;
        }

        internal bool TemperDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            return !(k.Temper == plainMeek.Temper);
        }

        internal bool TemperStillDiffers(Belnozo.Entities.MobKind k, Belnozo.Items.MobBlueprint print)
        {
            return !(k.Temper == plainMeek.Temper);
        }

    }

    /// <summary>
    /// A world holding one room: every room reference resolves to the same blueprint, and blocks
    /// come from the chunk dictionary.
    /// </summary>
    private sealed class SingleRoomWorld
    {
        public Belnozo.Items.DungeonRoomBlueprint room;
        public Dictionary<(int, int, int), Belnozo.World.Chunk> chunks;

        internal Belnozo.Items.DungeonRoomBlueprint ResolveRoom(Belnozo.Items.DungeonRoomRef roomRef)
        {
            return room;
        }

        internal Belnozo.World.BlockType BlockAt(int wx, int wy, int wz)
        {
            (int, int, int) key = new(Belnozo.World.VoxelWorld.FloorDiv(wx, 32), Belnozo.World.VoxelWorld.FloorDiv(wy, 32), Belnozo.World.VoxelWorld.FloorDiv(wz, 32));
            // The key holds chunk coordinates: floor division by 32 keeps negative positions in
            // the right chunk, so wx = -1 gives chunk -1 rather than 0.
            Belnozo.World.Chunk chunk;
            if (!chunks.TryGetValue(key, out chunk))
            {
                // Positions outside every stored chunk read as Stone, so areas not generated
                // behave as solid rock.
                return Belnozo.World.BlockType.Stone;
            }

            // World coordinates are turned into chunk-local ones by subtracting the chunk's origin
            // before indexing its raw block array.
            return chunk.Raw[Belnozo.World.Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
        }

    }

    private sealed class MusicLists
    {
        public Dictionary<Belnozo.Audio.MusicCategory, IReadOnlyList<string>> world;

        internal IReadOnlyList<string> TracksFor(Belnozo.Audio.MusicCategory c)
        {
            // The dictionary indexer throws KeyNotFoundException for a category with no entry, so
            // the caller must fill every category it asks about.
            return world[c];
        }

    }

    /// <summary>
    /// Two rooms resolved by id, plus a chunk dictionary for block queries.
    /// </summary>
    private sealed class StackedRooms
    {
        public Belnozo.Items.DungeonRoomBlueprint lower;
        public Belnozo.Items.DungeonRoomBlueprint upper;
        public Dictionary<(int, int, int), Belnozo.World.Chunk> chunks;

        internal Belnozo.Items.DungeonRoomBlueprint ResolveRoom(Belnozo.Items.DungeonRoomRef r)
        {
            // The lower room is tested first, so if both rooms shared an id the lower one would
            // always be returned.
            if (!(r.Ref == lower.Id))
            {
                if (!(r.Ref == upper.Id))
                {
                    // A reference naming neither room resolves to null.
                    return null;
                }

                return upper;
            }

            return lower;
        }

        internal Belnozo.World.BlockType BlockAt(int wx, int wy, int wz)
        {
            (int, int, int) key = new(Belnozo.World.VoxelWorld.FloorDiv(wx, 32), Belnozo.World.VoxelWorld.FloorDiv(wy, 32), Belnozo.World.VoxelWorld.FloorDiv(wz, 32));
            Belnozo.World.Chunk chunk;
            if (!chunks.TryGetValue(key, out chunk))
            {
                return Belnozo.World.BlockType.Stone;
            }

            return chunk.Raw[Belnozo.World.Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
        }

    }

    /// <summary>
    /// Same shape as StackedRooms: an entry room and a pit room resolved by id, with block queries
    /// over a chunk dictionary.
    /// </summary>
    private sealed class PitRooms
    {
        public Belnozo.Items.DungeonRoomBlueprint ante;
        public Belnozo.Items.DungeonRoomBlueprint pit;
        public Dictionary<(int, int, int), Belnozo.World.Chunk> chunks;

        internal Belnozo.Items.DungeonRoomBlueprint ResolveRoom(Belnozo.Items.DungeonRoomRef r)
        {
            // Checked in order ante then pit; any other id yields null.
            if (!(r.Ref == ante.Id))
            {
                if (!(r.Ref == pit.Id))
                {
                    return null;
                }

                return pit;
            }

            return ante;
        }

        internal Belnozo.World.BlockType BlockAt(int wx, int wy, int wz)
        {
            (int, int, int) key = new(Belnozo.World.VoxelWorld.FloorDiv(wx, 32), Belnozo.World.VoxelWorld.FloorDiv(wy, 32), Belnozo.World.VoxelWorld.FloorDiv(wz, 32));
            Belnozo.World.Chunk chunk;
            if (!chunks.TryGetValue(key, out chunk))
            {
                // As in the other room worlds, a missing chunk answers Stone.
                return Belnozo.World.BlockType.Stone;
            }

            return chunk.Raw[Belnozo.World.Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
        }

    }

    /// <summary>
    /// State of a dungeon placed by the real placement source: the random source used for room
    /// choice, the stamped chunks, the boss door cells and the assembled layout.
    /// </summary>
    private sealed class PlacedDungeon
    {
        public Belnozo.World.Features.StructureRandom rng;
        public Dictionary<(int, int, int), Belnozo.World.Chunk> chunks;
        public List<(int, int, int)> bossDoor;
        public Belnozo.World.Features.DungeonLayout layout;

        internal Belnozo.Items.DungeonRoomBlueprint ResolveRoom(Belnozo.Items.DungeonRoomRef r)
        {
            // Room choice is delegated to the placement source together with the stored random
            // source, so resolving depends on that source's state.
            return Belnozo.World.Features.DungeonPlacementSource.Resolve(r, rng);
        }

        internal Belnozo.World.BlockType BlockAt(int wx, int wy, int wz)
        {
            (int, int, int) key = new(Belnozo.World.VoxelWorld.FloorDiv(wx, 32), Belnozo.World.VoxelWorld.FloorDiv(wy, 32), Belnozo.World.VoxelWorld.FloorDiv(wz, 32));
            Belnozo.World.Chunk chunk;
            if (!chunks.TryGetValue(key, out chunk))
            {
                return Belnozo.World.BlockType.Stone;
            }

            return chunk.Raw[Belnozo.World.Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
        }

        internal bool IsNotDarkPlank((int, int, int) c)
        {
            // True for every block other than DarkPlank, including the Stone returned for
            // positions outside the stored chunks.
            return !(BlockAt(c.Item1, c.Item2, c.Item3) == Belnozo.World.BlockType.DarkPlank);
        }

        internal bool IsNotBossDoor((int, int, int) c)
        {
            // List.Contains compares the tuples by value, so any cell equal to a stored boss door
            // cell is excluded.
            return !bossDoor.Contains(c);
        }

        internal bool IsSolid((int, int, int) c)
        {
            // Anything but Air counts as solid, so unstored positions, which read as Stone, are
            // solid too.
            return BlockAt(c.Item1, c.Item2, c.Item3) != Belnozo.World.BlockType.Air;
        }

        /// <summary>
        /// A chest fits when its room index lies within the layout and its marker index lies within
        /// that room's marker list.
        /// </summary>
        internal bool ChestFits(Belnozo.Items.DungeonChest c)
        {
            // Both bounds are checked before indexing, so a negative or too-large room index
            // returns false instead of throwing.
            if (c.Room >= 0 && c.Room < layout.Rooms.Count && c.Marker >= 0)
            {
                // Example: a room with 3 markers accepts markers 0, 1 and 2; marker 3 returns
                // false.
                return c.Marker < layout.Rooms[c.Room].Room.Markers.Count;
            }

            return false;
        }

    }

    /// <summary>
    /// One room and one asset, used to pick out props made from that asset and to measure prop glow
    /// heights.
    /// </summary>
    private sealed class PropRoom
    {
        public Belnozo.Items.DungeonRoomBlueprint room;
        public Belnozo.Items.AssetBlueprint asset;

        internal Belnozo.Items.DungeonRoomBlueprint ResolveRoom(Belnozo.Items.DungeonRoomRef r)
        {
            if (!(r.Ref == room.Id))
            {
                // Only the held room's id resolves; anything else gives null.
                return null;
            }

            return room;
        }

        internal bool IsAssetProp(Belnozo.World.Features.DungeonFeature.DungeonProp p)
        {
            return p.AssetId == asset.Id;
        }

        internal int LowestGlow(Belnozo.Items.BuildingFurnitureItem item)
        {
            // Takes the smallest Y among the glow cells computed for the item at the room's
            // interior height; Enumerable.Min throws on an empty sequence, so an item with no glow
            // cells cannot be passed here.
            return Enumerable.Min(Belnozo.World.Features.DungeonFeature.PropGlow(item, room.InteriorY), ((int, int, int) c) => c.Item2);
        }

    }

    /// <summary>
    /// A site position plus chunks, used to find features belonging to that site and read blocks
    /// near it.
    /// </summary>
    private sealed class SiteWorld
    {
        public int siteX;
        public int siteZ;
        public Dictionary<(int, int, int), Belnozo.World.Chunk> chunks;

        /// <summary>
        /// A feature belongs to the site when both its site coordinates match exactly.
        /// </summary>
        internal bool IsSitePoi(Belnozo.World.Features.PoiFeature f)
        {
            if (f.SiteX == siteX)
            {
                return f.SiteZ == siteZ;
            }

            return false;
        }

        internal bool IsSiteDungeon(Belnozo.World.Features.DungeonFeature f)
        {
            // The dungeon is looked for 20 blocks along X from the site, at the same Z.
            if (f.SiteX == siteX + 20)
            {
                return f.SiteZ == siteZ;
            }

            return false;
        }

        internal Belnozo.World.BlockType BlockAt(int wx, int wy, int wz)
        {
            (int, int, int) key = new(Belnozo.World.VoxelWorld.FloorDiv(wx, 32), Belnozo.World.VoxelWorld.FloorDiv(wy, 32), Belnozo.World.VoxelWorld.FloorDiv(wz, 32));
            Belnozo.World.Chunk chunk;
            if (!chunks.TryGetValue(key, out chunk))
            {
                // Unlike the room worlds, a missing chunk answers Air here, so empty surroundings
                // read as open space.
                return Belnozo.World.BlockType.Air;
            }

            return chunk.Raw[Belnozo.World.Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
        }

    }

    /// <summary>
    /// A single-room world like SingleRoomWorld, with an extra DarkPlank predicate and a second
    /// resolver.
    /// </summary>
    private sealed class RoomWorld
    {
        public Belnozo.Items.DungeonRoomBlueprint room;
        public Dictionary<(int, int, int), Belnozo.World.Chunk> chunks;

        internal Belnozo.Items.DungeonRoomBlueprint ResolveRoom(Belnozo.Items.DungeonRoomRef roomRef)
        {
            return room;
        }

        internal Belnozo.World.BlockType BlockAt(int wx, int wy, int wz)
        {
            (int, int, int) key = new(Belnozo.World.VoxelWorld.FloorDiv(wx, 32), Belnozo.World.VoxelWorld.FloorDiv(wy, 32), Belnozo.World.VoxelWorld.FloorDiv(wz, 32));
            Belnozo.World.Chunk chunk;
            if (!chunks.TryGetValue(key, out chunk))
            {
                return Belnozo.World.BlockType.Stone;
            }

            return chunk.Raw[Belnozo.World.Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)];
        }

        internal bool IsNotDarkPlank((int, int, int) c)
        {
            return !(BlockAt(c.Item1, c.Item2, c.Item3) == Belnozo.World.BlockType.DarkPlank);
        }

        /// <summary>
        /// Returns the same room as ResolveRoom whatever the reference.
        /// </summary>
        internal Belnozo.Items.DungeonRoomBlueprint ResolveSameRoom(Belnozo.Items.DungeonRoomRef roomRef)
        {
            return room;
        }

    }

    /// <summary>
    /// Pairs a dungeon blueprint with a room database so a layout can be assembled from real room
    /// lookups.
    /// </summary>
    private sealed class RoomDatabaseLayout
    {
        public Belnozo.Items.DungeonBlueprint dungeon;
        public Belnozo.Items.DungeonRoomDatabase rooms;

        internal Belnozo.World.Features.DungeonLayout Assemble()
        {
            // Each room reference is resolved by looking up its Ref in the database; whatever Find
            // returns for an unknown id is passed straight to the assembler.
            return Belnozo.World.Features.DungeonLayout.Assemble(dungeon, (Belnozo.Items.DungeonRoomRef r) => rooms.Find(r.Ref));
        }

    }

    /// <summary>
    /// Trade counters and two villagers, used to read how much of a furnisher's stock is left.
    /// </summary>
    private sealed class MerchantStock
    {
        public Belnozo.Items.MerchantCounters counters;
        public Belnozo.Entities.Villager furnisher;
        public Belnozo.Entities.Villager general;

        internal int? FurnisherLeft(int i)
        {
            // Returns whatever the counters report for the furnisher at that index, which may be
            // null.
            return counters.Left(furnisher, i);
        }

    }

    /// <summary>
    /// A player and trade counters used to buy repeatedly from a villager through the trade screen.
    /// </summary>
    private sealed class MerchantBuyer
    {
        public Player player;
        public Belnozo.Items.MerchantCounters counters;
        public Belnozo.Entities.Villager furnisher;

        internal int BuyUpToTen(Belnozo.Entities.Villager seller, int index)
        {
            int bought = 0;
            ItemDefinition item;
            int paid;
            // Buying stops at ten purchases or at the first result other than Bought, whichever
            // comes first; the item and price reported by each purchase are discarded.
            while (bought < 10 && TradeScreen.Buy(player, counters, seller, index, out item, out paid) == TradeScreen.Purchase.Bought)
            {
                bought++;
            }

            // Example: a stock of 3 gives 3, and a stock of 15 stops at 10.
            return bought;
        }

        /// <summary>
        /// Reports whether the furnisher's remaining count is anything other than a value from 1 to
        /// 3.
        /// </summary>
        internal bool StockOutOfRange(int i)
        {
            int? left = counters.Left(furnisher, i);
            bool result = false;
            if (left.HasValue)
            {
                int value = left.GetValueOrDefault();
                if (value >= 1)
                {
                    // Only a present value in 1..3 sets result, so null, 0, negatives and 4 or
                    // more all make the method return true.
                    result = value <= 3;
                }
            }

            return !result;
        }

    }

    /// <summary>
    /// A site position with the furniture, player and keeper needed to inspect chests near the
    /// player.
    /// </summary>
    private sealed class ChestSite
    {
        public int siteX;
        public int siteZ;
        public Belnozo.Entities.BuildingFurniture furniture;
        public Player player;
        public Belnozo.Entities.PoiKeeper keeper;

        internal bool IsSitePoi(Belnozo.World.Features.PoiFeature f)
        {
            if (f.SiteX == siteX)
            {
                return f.SiteZ == siteZ;
            }

            return false;
        }

        internal bool CommonChestsUnlocked()
        {
            // Gathers furniture near the player, taking the keeper's open interior chest cells
            // into account, keeps entries whose first element is "loot_chest_common", and requires
            // the third element to be false for each; with no such chest nearby the result is
            // true.
            return Enumerable.All(Enumerable.Where(furniture.Near(player.Position, keeper.OpenInteriorChestCells(player.Position)), p => p.Item1 == "loot_chest_common"), p => !p.Item3);
        }

    }

    /// <summary>
    /// Two weapon definitions, one from an override card and one from a design, used to count which
    /// one spawned creatures carry.
    /// </summary>
    private sealed class WeaponCheck
    {
        public ItemDefinition cardWeapon;
        public ItemDefinition designWeapon;
        public List<string> lines;
        public Belnozo.Items.DungeonRoomBlueprint hall;
        public List<ItemDefinition> weapons;

        internal bool CountHeld(string where, IReadOnlyList<Belnozo.Entities.Mob> spawned)
        {
            // A creature with no outfit or no main-hand item is recorded as "nothing", so it
            // counts toward neither weapon.
            List<string> held = Enumerable.ToList(Enumerable.Select(spawned, (Belnozo.Entities.Mob m) => m.Outfit?.MainHand?.Id ?? "nothing"));
            int fromCard = Enumerable.Count(held, (string h) => h == cardWeapon.Id);
            int fromDesign = Enumerable.Count(held, (string h) => h == designWeapon.Id);
            // The summary line is added whether or not the counts match, so the caller always gets
            // one line per call.
            lines.Add($"{where}: {spawned.Count} creatures - {fromCard} holding the card's {cardWeapon.Name}, {fromDesign} the design's {designWeapon.Name}");
            // Passes only for exactly four creatures split two and two; five creatures with two of
            // each would fail.
            return spawned.Count == 4 && fromCard == 2 && fromDesign == 2;
        }

        internal Belnozo.Items.DungeonRoomBlueprint ResolveHall(Belnozo.Items.DungeonRoomRef roomRef)
        {
            return hall;
        }

        internal bool IsWeapon(string id, int i)
        {
            // Indexes the weapons list directly, so an index out of range throws rather than
            // returning false.
            return id == weapons[i].Id;
        }

    }

    /// <summary>
    /// Structure definition, terrain and a placed stack, used to check that ground under stacked
    /// buildings is flattened to one height.
    /// </summary>
    private sealed class LiftCheck
    {
        public Belnozo.World.Features.StructureDefinition def;
        public StepTerrain terrain;
        public Belnozo.World.Features.PoiFeature stack;

        /// <summary>
        /// Builds a stack with or without joining, places it, and counts footprint tiles whose
        /// height is not 100.
        /// </summary>
        internal (bool Level, int Tiles, int Resting) LevelUnder(bool join)
        {
            PoiBlueprint poiBlueprint = PhysicsSelfTest.LiftStack(def, join);
            // Placed at 1000, 1000 with 100, the same coordinates and height that the footprints
            // and the level test below use.
            Belnozo.World.Features.PoiFeature poiFeature = new(poiBlueprint, 1000, 1000, 100, terrain);
            int uneven = 0;
            int height = 0;
            // Only the first four buildings of the blueprint are inspected; any beyond that are
            // ignored.
            foreach (PoiBuilding building in Enumerable.Take(poiBlueprint.Buildings, 4))
            {
                Belnozo.World.Features.RectI footprint = PhysicsSelfTest.LiftFootprint(building, def, 1000, 1000);
                for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
                {
                    for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                    {
                        height = poiFeature.HeightAt(x, z);
                        // Example: a 3 by 3 footprint with two raised tiles gives uneven = 2 and
                        // Level false.
                        if (height != 100)
                        {
                            uneven++;
                        }
                    }
                }
            }

            // Resting is the height of the last tile visited, not of every tile; with no tiles
            // visited it stays 0.
            return (Level: uneven == 0, Tiles: uneven, Resting: height);
        }

        internal int BaseOf(PoiBuilding b)
        {
            return stack.BuildingBase(b);
        }

    }

    /// <summary>
    /// Builds labelled positions for spawners and bosses of one blueprint so checks can report
    /// which mark failed.
    /// </summary>
    private sealed class PoiMarks
    {
        public PoiBlueprint poi;

        internal (string Name, int X, int Z, int Rise) SpawnerMark(PoiSpawner s)
        {
            // The name carries the blueprint id, the mob and the grid position, so two spawners of
            // the same mob are still told apart by position.
            return ($"{poi.Id} pack {s.Mob} at ({s.X},{s.Z})", s.X, s.Z, s.Rise);
        }

        internal (string Name, int X, int Z, int Rise) BossMark(PoiBoss b)
        {
            return ($"{poi.Id} boss at ({b.X},{b.Z})", b.X, b.Z, b.Rise);
        }

    }

    /// <summary>
    /// A player and an achievement keeper, used to run a crafting session and check the
    /// achievements it grants.
    /// </summary>
    private sealed class CraftRun
    {
        public Player player;
        public Belnozo.Entities.AchievementKeeper keeper;

        /// <summary>
        /// Runs one craft at a bench and returns the material kinds that were settled, or null when
        /// settling fails.
        /// </summary>
        internal List<ForgeMaterial> Craft(Belnozo.Entities.AchievementKeeper journal, BenchKind bench, ItemDefinition item, ForgeMaterial[] cells, ForgeMaterial[] already = null)
        {
            BenchSession.Open(bench, player);
            try
            {
                // Materials already on the bench are tallied and a baseline taken before the new
                // cells are tallied, keeping them apart from this craft's cells.
                if (already != null)
                {
                    BenchSession.Tally(already);
                    BenchSession.TakeBaseline();
                }

                BenchSession.Tally(cells);
                // Settling is done against the player; a null result means the craft did not go
                // through, and the journal is then not told.
                List<(ForgeMaterial Kind, int Count, int Cost)> settled = BenchSession.Ledger.Settle(player);
                if (settled == null)
                {
                    return null;
                }

                // One kind per settled line, in the ledger's order; counts and costs are dropped.
                List<ForgeMaterial> used = Enumerable.ToList(Enumerable.Select(settled, ((ForgeMaterial Kind, int Count, int Cost) line) => line.Kind));
                journal.OnCrafted(player, item, used);
                return used;
            }
            finally
            {
                // The session is closed in finally, so an early null return or an exception still
                // closes the bench.
                BenchSession.Close();
            }
        }

        internal bool HasCraftedWith(ForgeMaterial m)
        {
            // Asks the keeper whether the craft-with achievement for the given material has been
            // earned.
            return keeper.Has(Belnozo.Items.Achievements.CraftWith(m));
        }

    }

    /// <summary>
    /// Dungeon blueprints, a room, the keeper and the entities needed to enter a dungeon, kill its
    /// boss and count completions.
    /// </summary>
    private sealed class DungeonRun
    {
        public DungeonBlueprint vault;
        public DungeonBlueprint crypt;
        public int finished;
        public Belnozo.Items.DungeonRoomBlueprint room;
        public Belnozo.Entities.DungeonKeeper dungeons;
        public Player player;
        public Belnozo.Entities.EntityManager entities;
        public DungeonBlueprint den;
        public Belnozo.Items.DungeonRoomBlueprint denRoom;

        internal IEnumerable<DungeonBlueprint> VaultAndCrypt()
        {
            // Returns a fresh two-element collection on each call.
            return [vault, crypt];
        }

        internal void CountFinished(DungeonBlueprint dungeon, Player who)
        {
            // Counts calls only; the dungeon and player are not inspected.
            finished++;
        }

        /// <summary>
        /// Returns null on success, or a short message naming the dungeon and the step that failed.
        /// </summary>
        internal string ClearBoss(DungeonBlueprint dungeon, int site)
        {
            // Every room reference resolves to the one stored room, so the layout's shape comes
            // only from the blueprint.
            Belnozo.World.Features.DungeonLayout layout = Belnozo.World.Features.DungeonLayout.Assemble(dungeon, (Belnozo.Items.DungeonRoomRef _) => room);
            if (layout.Problems.Count > 0)
            {
                return dungeon.Id + " would not assemble";
            }

            // The dungeon is placed with its site value used for both coordinates and 120 as the
            // third value.
            Belnozo.World.Features.DungeonFeature dungeonFeature = new(dungeon, layout, site, site, 120, false, false);
            dungeons.Enter(dungeonFeature, player);
            // One frame of 1/60 s after entering is run before the boss is looked for.
            dungeons.Update(1f / 60f, player);
            // The first living boss found is used; with several bosses, the others are left alone.
            Belnozo.Entities.Mob mob = Enumerable.FirstOrDefault(entities.Mobs, (Belnozo.Entities.Mob m) => m.IsBoss && m.IsAlive);
            if (mob == null)
            {
                return dungeon.Id + " staged no boss";
            }

            // Damage of four times max health is dealt, so the kill does not depend on the boss's
            // exact health.
            mob.ApplyDamage(mob.MaxHealth * 4f, Vector3.Zero);
            if (mob.IsAlive)
            {
                return dungeon.Id + "'s boss survived four times its health";
            }

            // Six more frames of 1/60 s run after the kill, giving the keeper updates in which to
            // act on the death before the caller inspects the result.
            for (int i = 0; i < 6; i++)
            {
                dungeons.Update(1f / 60f, player);
            }

            return null;
        }

        internal IEnumerable<DungeonBlueprint> DenOnly()
        {
            // Like VaultAndCrypt, a fresh collection holding only the den.
            return [den];
        }

        internal Belnozo.Items.DungeonRoomBlueprint ResolveDenRoom(Belnozo.Items.DungeonRoomRef roomRef)
        {
            return denRoom;
        }

    }

    /// <summary>
    /// A renderer, widgets, a forge screen and a blueprint, used to drive the screen with pointer
    /// events and read back what it drew.
    /// </summary>
    private sealed class ForgeScreenCheck
    {
        public Belnozo.Rendering.UiRenderer ui;
        public Belnozo.Rendering.Widgets widgets;
        public PoiForgeScreen bench;
        public PoiBlueprint open;

        internal List<Written> Redraw()
        {
            // The frame is begun at the talk dimensions and the widget pointer is set to (-1, -1)
            // before drawing.
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new Vector2(-1f, -1f));
            bench.Draw(TalkWidth, TalkHeight);
            // The text written this frame is read back from the renderer so checks can inspect it.
            return PhysicsSelfTest.ReadBack(ui);
        }

        internal (int X, int Z)? ClickAt(Vector2 at)
        {
            // The cursor is read after the move but before the press and release, so the value
            // returned is the cell under the pointer before the click is handled.
            bench.OnPointerMove(at);
            (int X, int Z)? cursorForChecks = bench.CursorForChecks;
            bench.OnPointerDown(at);
            bench.OnPointerUp(at);
            // A redraw follows the click; its read-back result is discarded here.
            Redraw();
            return cursorForChecks;
        }

        internal bool IsGate(PoiCell c)
        {
            // Compares with the first wall gate only, so the blueprint must have at least one gate
            // or this throws.
            if (c.X == open.WallGates[0].X)
            {
                return c.Z == open.WallGates[0].Z;
            }

            return false;
        }

    }

    private sealed partial class WallSite
    {
        /// <summary>
        /// Chooses the wall's direction: false runs the wall along X, true along Z.
        /// </summary>
        public bool northSouth;
        public int siteX;
        /// <summary>
        /// Multiplies the distance from the site, so its sign picks which side of the site the wall
        /// lies on.
        /// </summary>
        public int side;
        public int siteZ;

        /// <summary>
        /// Maps a position t along the wall and an offset s outward into world cells, at distance
        /// 30 + s from the site across the wall.
        /// </summary>
        internal (int X, int Z) CellAt(int t, int s)
        {
            if (!northSouth)
            {
                // Example: siteX 100, siteZ 200, side -1, t 5, s 0 gives (105, 170); with
                // northSouth true it gives (70, 205).
                return (X: siteX + t, Z: siteZ + side * (30 + s));
            }

            return (X: siteX + side * (30 + s), Z: siteZ + t);
        }

        internal PoiBlueprint WallBlueprint(string id, bool ruined)
        {
            PoiBlueprint poiBlueprint = new()
            {
                Id = id,
                Name = id,
                Tier = 1,
                WallsRuined = ruined,
            };
            // Wall cells run along t from -40 through GroundY at offset 0, and are stored relative
            // to the site.
            for (int i = -40; i <= GroundY; i++)
            {
                (int, int) cell = CellAt(i, 0);
                int x = cell.Item1;
                int z = cell.Item2;
                poiBlueprint.Walls.Add(new PoiCell
                {
                    X = x - siteX,
                    Z = z - siteZ,
                });
            }

            (int, int) gate = CellAt(0, 0);
            int gateX = gate.Item1;
            int gateZ = gate.Item2;
            poiBlueprint.WallGates.Add(new PoiCell
            {
                X = gateX - siteX,
                Z = gateZ - siteZ,
            });
            return poiBlueprint;
        }

        internal (Belnozo.World.Features.PoiFeature, Belnozo.World.Features.VillageWallFeature, Func<int, int, int, Belnozo.World.BlockType>) BuildWall(string id)
        {
            SingleRoomWorld cells = new();
            // The manual placement list is locked while it is replaced, so only this site's
            // placement is registered when features are collected.
            lock (Belnozo.World.Features.PoiPlacementSource.Manual)
            {
                Belnozo.World.Features.PoiPlacementSource.Manual.Clear();
                Belnozo.World.Features.PoiPlacementSource.Manual.Add((siteX, siteZ, id));
            }

            // A fixed seed, so each run collects the same features.
            Belnozo.World.TerrainGenerator terrainGenerator = new(20260827);
            List<Belnozo.World.Features.WorldFeature> features = new();
            (int, int) start = CellAt(-40, 0);
            int startX = start.Item1;
            int startZ = start.Item2;
            (int, int) end = CellAt(GroundY, 0);
            int endX = end.Item1;
            int endZ = end.Item2;
            // The search rectangle covers the site and both ends of the wall line, widened by 8 on
            // every side.
            terrainGenerator.Features.Collect(new Belnozo.World.Features.RectI(Math.Min(siteX, Math.Min(startX, endX)) - 8, Math.Min(siteZ, Math.Min(startZ, endZ)) - 8, Math.Max(siteX, Math.Max(startX, endX)) + 8, Math.Max(siteZ, Math.Max(startZ, endZ)) + 8), features);
            // The POI is matched by exact site coordinates and the wall by containing the gate
            // cell; either may be missing, giving null.
            Belnozo.World.Features.PoiFeature poi = Enumerable.FirstOrDefault(Enumerable.OfType<Belnozo.World.Features.PoiFeature>((IEnumerable)features), IsSitePoi);
            Belnozo.World.Features.VillageWallFeature villageWall = Enumerable.FirstOrDefault(Enumerable.OfType<Belnozo.World.Features.VillageWallFeature>((IEnumerable)features), ContainsGate);
            cells.chunks = new Dictionary<(int, int, int), Belnozo.World.Chunk>();
            // When either feature is missing the chunk dictionary stays empty, and the returned
            // lookup then answers Stone everywhere.
            if (poi != null && villageWall != null)
            {
                // Vertically the stamped chunks span from the POI's ground minus 32 up to its
                // ground plus GroundY; horizontally they cover the wall's bounds.
                for (int cy = Belnozo.World.VoxelWorld.FloorDiv(poi.GroundY - 32, 32); cy <= Belnozo.World.VoxelWorld.FloorDiv(poi.GroundY + GroundY, 32); cy++)
                {
                    for (int cz = Belnozo.World.VoxelWorld.FloorDiv(villageWall.Bounds.MinZ, 32); cz <= Belnozo.World.VoxelWorld.FloorDiv(villageWall.Bounds.MaxZ, 32); cz++)
                    {
                        for (int cx = Belnozo.World.VoxelWorld.FloorDiv(villageWall.Bounds.MinX, 32); cx <= Belnozo.World.VoxelWorld.FloorDiv(villageWall.Bounds.MaxX, 32); cx++)
                        {
                            Belnozo.World.Chunk chunk = new(new Belnozo.World.ChunkPos(cx, cy, cz));
                            // Each new chunk receives only the wall's blocks, so other features do
                            // not appear in the lookup.
                            villageWall.Stamp(chunk);
                            cells.chunks[(cx, cy, cz)] = chunk;
                        }
                    }
                }
            }

            // The block lookup is returned as a delegate over the holder's chunks; its room field
            // is never set.
            return (poi, villageWall, cells.BlockAt);
        }

        internal bool IsSitePoi(Belnozo.World.Features.PoiFeature f)
        {
            if (f.SiteX == siteX)
            {
                return f.SiteZ == siteZ;
            }

            return false;
        }

        internal bool ContainsGate(Belnozo.World.Features.VillageWallFeature w)
        {
            // Uses the gate cell at t = 0, s = 0, so the wall found must have bounds that include
            // the gate.
            return w.Bounds.Contains(CellAt(0, 0).Item1, CellAt(0, 0).Item2);
        }

    }

}
