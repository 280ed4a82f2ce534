/*
 * Holds the fixtures for several PhysicsSelfTest checks: a journal frame, a quest forge bench,
 * clicks on dungeon spawner and boss cards, save refusals, a chest that should reopen after its
 * dungeon is left, and the layout and reach checks of the ember spire place. Each drawing scene
 * starts the renderer, starts a widget frame, draws one screen, then reads the written text back
 * through ReadBack. The ember spire checks return true when they pass and otherwise return
 * RiseSay's result for a message. The tower checks share the ddy and ddz structs by ref with muy
 * and muz, which add one line per failing spawner or boss to the struct's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class JournalScene
    {
        public DungeonBlueprint vault;
        public AchievementKeeper keeper;
        public ItemDatabase items;
        public ItemDatabase shelf;

        /// <summary>
        /// Returns a one-element collection holding vault, even when vault is null.
        /// </summary>
        internal IEnumerable<DungeonBlueprint> Vaults()
        {
            return [vault];
        }
        /// <summary>
        /// The renderer is begun before the widget frame, and both before the journal draws, so the
        /// read-back covers this frame's writes. The widget frame starts with the pointer at (-1,
        /// -1).
        /// </summary>
        internal string DrawJournal(ref dcy scene)
        {
            scene.ui.Begin(TalkWidth, TalkHeight);
            scene.widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
            // Besides keeper, every item in items and shelf, the call passes null or default for
            // each remaining argument.
            scene.journal.Draw(TalkWidth, TalkHeight, keeper, items.All, shelf, null, null, default, null, null, null);
            // Joins the text of every written entry with " | ", so a check can search the whole
            // frame as one string.
            return string.Join(" | ", PhysicsSelfTest.ReadBack(scene.ui).Select(w => w.Text));
        }
    }
    private sealed class ForgeBenchScene
    {
        public UiRenderer ui;
        public Widgets widgets;
        public QuestForgeScreen bench;
        public HashSet<string> tabled;
        /// <summary>
        /// Uses the same order as DrawJournal, but returns the written entries themselves instead
        /// of one joined string.
        /// </summary>
        internal List<Written> DrawBench()
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
            bench.Draw(TalkWidth, TalkHeight);
            return PhysicsSelfTest.ReadBack(ui);
        }
        /// <summary>
        /// Only the name is upper-cased, so tabled must hold names already in upper case: "Deep
        /// Diver" matches only a "DEEP DIVER" entry.
        /// </summary>
        internal bool IsUntabled(Achievement achievement)
        {
            return !tabled.Contains(achievement.Name.ToUpperInvariant());
        }
    }

    private sealed class DungeonCardScene
    {
        public UiRenderer ui;
        public Widgets widgets;
        public DungeonForgeScreen forge;
        public DungeonBlueprint open;
        public DungeonSpawner spawner;
        public (string, float, float, float, float) attack;
        public DungeonBoss boss;
        /// <summary>
        /// Unlike the journal and bench draws, this keeps the widgets' current pointer position
        /// instead of resetting it.
        /// </summary>
        internal void Frame(Action draw)
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(widgets.Mouse);
            draw();
        }
        /// <summary>
        /// Clicks the spawner card's attack row, whose x and y offsets from the card's corner are
        /// held in attack. With Item2 = 40, Item3 = 80 and offset 5, the click lands at (145, 287).
        /// </summary>
        internal float? ClickSpawnerAttack(float offset)
        {
            Frame(() => forge.DrawSpawnerCardForChecks(100f, 200f, 360f, open, spawner));
            // The click comes after the card has been drawn, and the override is read after the
            // click. A null result means no attack interval is set.
            widgets.Click(new System.Numerics.Vector2(100f + attack.Item2 + offset, 200f + attack.Item3 + 7f));
            return spawner.Override.AttackInterval;
        }
        /// <summary>
        /// Draws the boss panel at (1336, 140), 398 wide, then clicks 1498 + offset across and 14
        /// below the row position the forge reports.
        /// </summary>
        internal float? ClickBossAttack(float offset)
        {
            Frame(() => forge.DrawBossForChecks(1336f, 140f, 398f, open));
            // Read only after the frame has been drawn.
            float feet = forge.BossAttackRowForChecks;
            widgets.Click(new System.Numerics.Vector2(1498f + offset, feet + 4f + 10f));
            return boss.Override.AttackInterval;
        }
    }

    private sealed class SaveRefusalScene
    {
        public DungeonRoomBlueprint hall;
        public DungeonKeeper keeper;
        public Player player;
        /// <summary>
        /// Ignores the reference and hands back the same room blueprint for every room.
        /// </summary>
        internal DungeonRoomBlueprint Hall(DungeonRoomRef reference)
        {
            return hall;
        }
        /// <summary>
        /// A null from RefuseSave means the save goes through and is logged as "saves". Otherwise
        /// the reason is logged, giving for example "after the boss: &lt;reason&gt;". The caller
        /// must create scene.answers before the first call.
        /// </summary>
        internal string Refuse(string when, ref ddn scene)
        {
            string reason = keeper.RefuseSave(player);
            scene.answers.Add(when + ": " + (reason ?? "saves"));
            return reason;
        }
    }

    private sealed class ForfeitScene
    {
        public DungeonRoomBlueprint room;
        public DungeonKeeper keeper;
        public Player player;
        /// <summary>
        /// Returns true only when the chest offers to open on the first visit and offers again
        /// after the player opens it, leaves and re-enters. Otherwise it returns false.
        /// </summary>
        internal bool ChestReopens(string dungeonId, bool hasBoss, int siteX)
        {
            // A one-room probe with a single chest in room 0, whose loot always rolls. A boss is
            // added to room 0 only when hasBoss is set.
            DungeonBlueprint probe = new DungeonBlueprint
            {
                Id = dungeonId,
                Name = "Forfeit Test",
                Rooms = [new DungeonRoomRef { Ref = "room_forfeit_probe" }],
                Bosses = hasBoss ? [new DungeonBoss { Room = 0 }] : [],
                Chests = [new DungeonChest { Room = 0, Marker = 0, Loot = [new LootEntry { ItemId = "rolled", Chance = 100f }] }],
            };
            // Every room reference is resolved to the same room, so the room must hold at least
            // one marker for the chest and for the teleport.
            DungeonLayout layout = DungeonLayout.Assemble(probe, _ => room);
            DungeonFeature feature = new(probe, layout, siteX, 9500, 120);
            keeper.Enter(feature, player);
            Vector3Int marker = feature.MarkerWorld(0, room.Markers[0]);
            // Adding 0.5 to X and Z puts the player at the centre of the marker's block.
            player.TeleportTo(new System.Numerics.Vector3(marker.X + 0.5f, marker.Y, marker.Z + 0.5f));
            bool opens = keeper.Prompt(player) == "OPEN CHEST  E";
            if (!opens)
            {
                return false;
            }

            // The chest is opened before leaving, so the second prompt shows whether the opened
            // state lasted past Leave and Enter.
            keeper.Interact(player);
            keeper.Leave(player);
            keeper.Enter(feature, player);
            player.TeleportTo(new System.Numerics.Vector3(marker.X + 0.5f, marker.Y, marker.Z + 0.5f));
            bool nothingSeeAfter = keeper.Prompt(player) == "OPEN CHEST  E";
            keeper.Leave(player);
            return nothingSeeAfter;
        }
    }
    private sealed partial class EmberSpireScene
    {
        public PoiBlueprint place;
    /// <summary>
    /// Passes when RingOneLootProblem finds no problem. Otherwise the problem is handed to RiseSay,
    /// indented four spaces.
    /// </summary>
    internal bool LootRingHolds()
    {
                string hold = RingOneLootProblem(place);
                return hold == null || RiseSay("    " + hold);
    }
    internal bool IsFurnished()
    {
                return FurnishedByTheTeachings(place, 240, 22f);
    }
    /// <summary>
    /// Checks a four-storey tower of 48 pieces: each structure must exist, fit within 48 × 64 × 48,
    /// have a forge design and be furnished, and its lift must be 0, 64, 128 or 192. A null lift
    /// fails that last test. The first failure ends the check.
    /// </summary>
    internal bool PiecesStack()
    {
                if (place == null)
                {
                    return RiseSay("    no poi_ember_spire");
                }
                if (place.Buildings.Count != 48)
                {
                    return RiseSay($"    {place.Buildings.Count} buildings, not forty-eight");
                }
                foreach (PoiBuilding piece in place.Buildings)
                {
                    StructureDefinition def = StructureLibrary.Find(piece.Structure);
                    if (def == null)
                    {
                        return RiseSay("    no structure " + piece.Structure);
                    }
                    if (def.SizeX > 48 || def.SizeZ > 48 || def.SizeY > 64)
                    {
                        return RiseSay($"    {piece.Structure} is {def.SizeX} x {def.SizeY} x {def.SizeZ}: the forge holds {48} x {64} x {48}");
                    }
                    if (BuildingDesign.ResolveDesign(piece.Structure) == null)
                    {
                        return RiseSay("    " + piece.Structure + " has no forge design");
                    }
                    if (!piece.Furnished)
                    {
                        return RiseSay("    " + piece.Structure + " is not furnished by this place");
                    }
                    if (piece.Lift is not (0 or 64 or 128 or 192))
                    {
                        return RiseSay("    " + piece.Structure + " has a lift of " + (piece.Lift.HasValue ? piece.Lift.ToString() : "none"));
                    }
                }
                // The ground storey must hold 16 pieces and fill a 192 × 192 square. For example,
                // a 4 × 4 grid of 48 × 48 footprints has a 192 × 192 bounding box, and its areas
                // sum to 16 × 2304 = 36864.
                List<PoiBuilding> ground = place.Buildings.Where((PoiBuilding b) => b.Lift == 0).ToList();
                if (ground.Count != 16)
                {
                    return RiseSay($"    {ground.Count} ground pieces, not sixteen");
                }
                // Anchor turns each piece's position, size and rotation into the footprint
                // rectangle it covers.
                List<(int X, int Z, int W, int D)> footprint = ground.Select((PoiBuilding g) =>
                {
                    StructureDefinition def = StructureLibrary.Find(g.Structure);
                    return StructureFeature.Anchor(g.X, g.Z, def.SizeX, def.SizeZ, g.Rotation);
                }).ToList();
                int minX = footprint.Min(b => b.X);
                int minZ = footprint.Min(b => b.Z);
                int maxX = footprint.Max(b => b.X + b.W);
                int maxZ = footprint.Max(b => b.Z + b.D);
                // Summed as long so that large footprints cannot overflow int.
                long area = footprint.Sum(b => (long)b.W * b.D);
                if (maxX - minX != 192 || maxZ - minZ != 192 || area != 36864L)
                {
                    return RiseSay($"    the ground pieces cover {area} cells of a {maxX - minX} x {maxZ - minZ} square");
                }
                // Every higher piece must stand on a piece seated one rise below,
                // at the same cell and rotation.
                foreach (PoiBuilding up in place.Buildings.Where((PoiBuilding b) => b.Lift > 0))
                {
                    // A piece at lift 128, for example, needs a piece at lift 64 with the same X,
                    // Z and rotation.
                    if (!place.Buildings.Any((PoiBuilding g) => g.Lift == up.Lift - 64 && g.X == up.X && g.Z == up.Z && g.Rotation == up.Rotation))
                    {
                        return RiseSay($"    {up.Structure} (lift {up.Lift}) has no piece under it");
                    }
                }
                // Within each lift, no two pieces may share an (X, Z) position. Pieces are grouped
                // by lift, so pieces on different storeys may share a cell.
                foreach (var level in place.Buildings.GroupBy((PoiBuilding b) => b.Lift))
                {
                    HashSet<(int, int)> placed = new HashSet<(int, int)>();
                    foreach (PoiBuilding piece in level)
                    {
                        if (!placed.Add((piece.X, piece.Z)))
                        {
                            return RiseSay($"    two pieces of the level at lift {level.Key} stand at ({piece.X},{piece.Z})");
                        }
                    }
                }
                return true;
    }
    /// <summary>
    /// Requires exactly one boss, standing on the roof deck, with no spawner above it. The boss
    /// must be present from the start, appear only once and name a creature.
    /// </summary>
    internal bool BossStandsOnRoof()
    {
                if (place == null)
                {
                    return RiseSay("    no place");
                }
                if (place.Bosses.Count != 1)
                {
                    return RiseSay($"    {place.Bosses.Count} bosses");
                }
                PoiBoss boss = place.Bosses[0];
                // The top of the tower is the highest lift plus structure height, with a null lift
                // taken as 0. This relies on every structure being found, as PiecesStack checks.
                // With a top lift of 192 and a height of 64, roofFloor is 256, so the boss's rise
                // must be 240 to 255.
                int roofFloor = place.Buildings.Max((PoiBuilding b) => (b.Lift ?? 0) + StructureLibrary.Find(b.Structure).SizeY);
                if (boss.Rise < 240 || boss.Rise >= roofFloor)
                {
                    return RiseSay($"    the boss's rise is {boss.Rise}: the roof deck is at 241 and the tower is {roofFloor} high");
                }
                if (boss.Rise > 256)
                {
                    return RiseSay($"    the boss's rise {boss.Rise} is past the forge's most, {256}");
                }
                foreach (PoiSpawner spawner in place.Spawners)
                {
                    if (spawner.Rise > boss.Rise)
                    {
                        return RiseSay($"    a {spawner.Mob} pack stands higher than the boss ({spawner.Rise} against {boss.Rise})");
                    }
                }
                if (boss.WaitsForTheClear || !boss.OnceOnly)
                {
                    return RiseSay("    the Keeper must stand from the start and never come back");
                }
                if (string.IsNullOrEmpty(boss.Card.Mob))
                {
                    return RiseSay("    the boss names no creature");
                }
                return true;
    }
    /// <summary>
    /// Each raised spawner and boss must stand on a solid tower block with clear space above it.
    /// Anything at rise 0 is not checked. Only the first 24 failures are printed, but any failure
    /// fails the check.
    /// </summary>
    internal bool PacksStandOnFloors()
    {
                PhysicsSelfTest.ddy tower = default;
                (StructureDefinition, int, int)? whole = place != null ? PhysicsSelfTest.GreatBoughWhole(place) : null;
                if (!whole.HasValue)
                {
                    return RiseSay($"    no tower to read");
                }
                tower.whole = whole.GetValueOrDefault();
                tower.cells = StructureCells.Of(tower.whole.Item1).Blocks;
                tower.bad = new List<string>();
                foreach (PoiSpawner spawner in place.Spawners.Where((PoiSpawner s) => s.Rise > 0))
                {
                    PhysicsSelfTest.muy($"a {spawner.Mob} pack at ({spawner.X},{spawner.Z})", spawner.X, spawner.Z, spawner.Rise, ref tower);
                }
                foreach (PoiBoss boss in place.Bosses.Where((PoiBoss b) => b.Rise > 0))
                {
                    PhysicsSelfTest.muy($"the boss at ({boss.X},{boss.Z})", boss.X, boss.Z, boss.Rise, ref tower);
                }
                foreach (string item in tower.bad.Take(24))
                {
                    Console.WriteLine("    " + item);
                }
                return tower.bad.Count == 0;
    }
    /// <summary>
    /// Walks the tower once. Every raised spawner, the boss and each chest placed inside a building
    /// must then have a walked position within three cells on its level.
    /// </summary>
    internal bool EverythingReachable()
    {
                PhysicsSelfTest.ddz tower = default;
                (StructureDefinition, int, int)? whole = place != null ? PhysicsSelfTest.GreatBoughWhole(place) : null;
                if (!whole.HasValue)
                {
                    return RiseSay($"    no tower to walk");
                }
                tower.whole = whole.GetValueOrDefault();
                tower.reached = new HashSet<(int, int, int)>();
                // Walk fills reached with the (x, y, z) positions a body can stand in and returns
                // a count of spots per feet level, used only in the failure report.
                Dictionary<int, int> feetByLevel = FreeBuildingSelfTest.Walk(tower.whole.Item1, tower.reached);
                tower.missed = new List<string>();
                foreach (PoiSpawner spawner in place.Spawners.Where(delegate(PoiSpawner s) { return s.Rise > 0; }))
                {
                    PhysicsSelfTest.muz("a " + spawner.Mob + " pack", spawner.X, spawner.Z, spawner.Rise, ref tower);
                }
                foreach (PoiBoss boss in place.Bosses.Where(delegate(PoiBoss s) { return s.Rise > 0; }))
                {
                    PhysicsSelfTest.muz("the boss", boss.X, boss.Z, boss.Rise, ref tower);
                }
                // Only chests placed inside a building are checked, by finding the furniture they
                // sit on.
                foreach (PoiChest chest in place.Chests.Where(delegate(PoiChest c) { return c.InteriorBuilding.HasValue; }))
                {
                    int bid = chest.InteriorBuilding.GetValueOrDefault();
                    PoiBuilding building = place.Buildings[bid];
                    // Uses the first furniture item whose asset id matches the chest's, ignoring
                    // case.
                    BuildingFurnitureItem piece = building.Furniture.FirstOrDefault(delegate(BuildingFurnitureItem f) { return string.Equals(f.AssetId, chest.Asset, StringComparison.OrdinalIgnoreCase); });
                    if (piece == null)
                    {
                        tower.missed.Add($"a {chest.Asset} at ({chest.InteriorLocalX},{chest.InteriorLocalZ}) of building {bid} has no furniture to stand on");
                        continue;
                    }
                    // A missing lift counts as 0. With a lift of 64 and furniture at Y 3, feet
                    // stand at 68, and the message reports floor 67.
                    int floor = building.Lift.GetValueOrDefault() + piece.Y + 1;
                    // Subtracting the tower origin turns place coordinates into tower cells,
                    // matching the keys in reached.
                    int x = chest.X - tower.whole.Item2;
                    int z = chest.Z - tower.whole.Item3;
                    bool standsBeside = false;
                    // Searches a 7 × 7 square centred on the chest, stopping at the first reached
                    // cell.
                    for (int dx = -3; dx <= 3 && !standsBeside; dx++)
                    {
                        for (int dz = -3; dz <= 3 && !standsBeside; dz++)
                        {
                            bool reach = tower.reached.Contains((x + dx, floor, z + dz));
                            if (reach)
                            {
                                standsBeside = true;
                            }
                        }
                    }
                    if (!standsBeside)
                    {
                        tower.missed.Add($"a {chest.Asset} at tower cell ({x},{z}) on floor {floor - 1}: nobody can stand beside it");
                    }
                }
                foreach (string item in tower.missed.Take(24))
                {
                    Console.WriteLine("    " + item);
                }
                // When more than 24 items are missed, the remainder is reported as a count.
                if (tower.missed.Count > 24)
                {
                    Console.WriteLine($"    ... and {tower.missed.Count - 24} more");
                }
                if (tower.missed.Count > 0)
                {
                    // The per-level spot counts, sorted by feet level, are printed only when
                    // something was missed, to show which levels the walk reached.
                    Console.WriteLine("    levels reached (feet course: spots): " + string.Join(" ", feetByLevel.OrderBy((KeyValuePair<int, int> b) => b.Key).Select((KeyValuePair<int, int> b) => $"{b.Key}: {b.Value}")));
                }
                return tower.missed.Count == 0;
    }
    }

    /// <summary>The screens one journal draw reads.</summary>
    private struct dcy
    {
        internal UiRenderer ui;
        internal Widgets widgets;
        internal JournalScreen journal;
    }

    /// <summary>What each refused save answered.</summary>
    private struct ddn
    {
        /// <summary>
        /// Holds one "when: answer" line per Refuse call.
        /// </summary>
        internal List<string> answers;
    }

    /// <summary>The blocks of the whole tower, and what stands on none of its floors.</summary>
    private struct ddy
    {
        /// <summary>
        /// The tower structure and its origin, which is subtracted from place coordinates to give
        /// tower cells.
        /// </summary>
        internal (StructureDefinition Whole, int X, int Z) whole;
        /// <summary>
        /// Material names keyed by tower cell (x, y, z). A missing key means the cell is empty.
        /// </summary>
        internal IReadOnlyDictionary<(int, int, int), string> cells;
        internal List<string> bad;
    }

    /// <summary>
    /// Whether a thing placed at the place's (<paramref name="x"/>, <paramref name="z"/>) with its
    /// feet <paramref name="rise"/> over the ground stands on a solid block of the tower with room
    /// for a body over it, and notes it bad when not.
    /// </summary>
    private static void muy(string what, int x, int z, int rise, ref ddy tower)
    {
        int tx = x - tower.whole.X, tz = z - tower.whole.Z;
        // The block at the rise itself is the floor the thing stands on.
        if (!Solid(tx, rise, tz, ref tower))
        {
            tower.bad.Add($"{what} at tower cell ({tx},{tz}) has no floor on course {rise}");
            return;
        }
        // The body is as tall as the player, in whole blocks.
        int room = (int)MathF.Ceiling(Player.Height);
        for (int h = 1; h <= room; h++)
            if (Solid(tx, rise + h, tz, ref tower))
            {
                tower.bad.Add($"{what} at tower cell ({tx},{tz}) on course {rise}: a block {h} over its floor leaves no room for a body");
                return;
            }

        // A door is not counted as solid, so a door neither serves as a floor nor blocks the space
        // above one.
        static bool Solid(int x, int y, int z, ref ddy tower)
            => tower.cells.TryGetValue((x, y, z), out string? material) && material != "DOOR" && BuildingPalette.IsSolid(material);
    }

    /// <summary>The walk of the whole tower, and what of it could not be stood beside.</summary>
    private struct ddz
    {
        internal (StructureDefinition Whole, int X, int Z) whole;
        internal HashSet<(int, int, int)> reached;
        internal List<string> missed;
    }

    /// <summary>
    /// Whether the walk stood a body within three cells of a thing placed at the place's
    /// (<paramref name="x"/>, <paramref name="z"/>) with its feet <paramref name="rise"/> over the
    /// ground - the walk's course one above the ground's - and notes it missed when not.
    /// </summary>
    private static void muz(string what, int x, int z, int rise, ref ddz tower)
    {
        // The walk records feet one course above the floor block, so the level searched is rise +
        // 1.
        int tx = x - tower.whole.X, tz = z - tower.whole.Z, level = rise + 1;
        // Checks the 49 cells within three cells on each axis, and returns as soon as one of them
        // was reached.
        for (int dz = -3; dz <= 3; dz++)
            for (int dx = -3; dx <= 3; dx++)
                if (tower.reached.Contains((tx + dx, level, tz + dz))) return;
        tower.missed.Add($"{what} at tower cell ({tx},{tz}) on course {level}: nobody can stand beside it");
    }

    /// <summary>
    /// What a place's chests would pay wrongly in a ring-1 area, where the place takes the ring's
    /// tier unless it fixes a higher one of its own: a bow, or anything the first ring may not
    /// have. Null when every roll holds.
    /// </summary>
    private static string? RingOneLootProblem(PoiBlueprint? place)
    {
        // A null place is reported as a problem rather than passing.
        if (place == null) return "no place";
        // The origin lies in the first ring; the tier is taken as PoiFeature.Tier takes it.
        int ringTier = Belnozo.World.WorldRings.TierAt(0, 0);
        // Taking the maximum lets a place raise its tier but not lower it. With a ring tier of 1,
        // a place tier of 0 gives tier 1 and passes, while a place tier of 2 gives tier 2 and is
        // reported.
        int tier = Math.Max(place.Tier, ringTier);
        if (tier != ringTier) return $"the place fixes its own tier at {place.Tier}, past the first ring's {ringTier}";
        // A fresh item database is loaded for each call.
        var items = new ItemDatabase(Paths.Items, seedDerived: true);
        items.Load();
        // A fixed seed makes the rolls repeat from run to run.
        var random = new Random(20260101);
        // Each chest is rolled 40 times, and the first bow, or the first item the ring does not
        // allow, is returned as the problem.
        for (int i = 0; i < place.Chests.Count; i++)
            for (int roll = 0; roll < 40; roll++)
                foreach (ItemDefinition item in LootTable.Roll(place.Chests[i].Loot, items, tier, random))
                {
                    if (item.Category == ItemCategory.Weapon && item.Archetype == Archetype.Bow)
                        return $"the chest at ({place.Chests[i].X},{place.Chests[i].Z}) pays a bow, {item.Id}";
                    if (!RingGear.Allowed(item, ringTier))
                        return $"the chest at ({place.Chests[i].X},{place.Chests[i].Z}) pays {item.Id}, which the first ring may not have";
                }
        return null;
    }
}
