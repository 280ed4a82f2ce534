/*
 * Self-checks for four areas of the game: how ring tiers scale creatures, which tier a dungeon's
 * creatures fight at, how a themed dungeon's keeper changes the block light and seals a boss
 * fight, how the Ember Spire place is built and stocked, and how an aeroplane takes off and
 * stalls. Each check builds its own fixture (a fight rig, a place loaded from disk, or a vehicle
 * keeper over a temporary folder), drives it through the same calls the game uses, prints one line
 * and returns whether it held. The public Run methods add up each Check's result into a failure
 * count. Every rig and temporary folder is released in a finally block, so a check that returns
 * early or throws leaves nothing behind for the next one.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using WorldBlockType = Belnozo.World.BlockType;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    // ------------------------------------------------------------------------------------------------------------------
    // Every tier of the book and five past its last ring: an instance's trim is the trim of the highest ring at or below
    // its tier, and its creatures' damage never drops from one tier to the next.
    // ------------------------------------------------------------------------------------------------------------------

    private static bool TierPastEveryRing()
    {
        using TrimmedRings trimmed = new();
        // The ring with the highest tier. The loop below runs five tiers past it so the open-ended
        // tail is tested too.
        RingSpec last = trimmed.Book.Rings.OrderBy(r => r.Tier).Last();
        // Holds the previous tier's total damage factor. Starting at zero means tier 1 always
        // passes the never-drops test.
        float last_trim = 0f;
        for (int zone_tier = 1; zone_tier <= last.Tier + 5; zone_tier++)
        {
            // The governing ring is the highest one at or below this tier. LINQ's Last throws on
            // an empty sequence, so the book must hold a ring at tier 1 or lower. For example,
            // with rings at tiers 1, 3 and 6, tier 5 takes ring 3's trim and tier 9 takes ring
            // 6's.
            RingSpec past = trimmed.Book.Rings.Where(r => r.Tier <= zone_tier).OrderBy(r => r.Tier).Last();
            (float health, float trim, _) = WorldRings.MobScalesForTier(zone_tier);
            // The total damage factor is the tier curve times the ring trim. It may stay level
            // from one tier to the next but must never fall, even where a new ring's trim is lower
            // than the last.
            float hurt = Mob.TierCurve(CombatTuning.Current.MobDamageTierCurve, zone_tier) * trim;
            // The trims are compared exactly, not within a tolerance, because the scales must be
            // the ring's own stored values and not a recomputed number.
            if (trim != past.MobDamageScale || health != past.MobHealthScale
                || hurt < last_trim)
            {
                Console.WriteLine($"    a tier-{zone_tier} instance takes damage trim {trim} (x{hurt:0.##} in all) where ring tier {past.Tier}'s {past.MobDamageScale} was due, after x{last_trim:0.##} at the tier below");
                return false;
            }
            // Remember this tier's total so the next tier is held to at least it.
            last_trim = hurt;
        }
        Console.WriteLine($"    tiers 1 to {last.Tier + 5}: past the last ring (tier {last.Tier}) an instance keeps its trim, and its creatures only grow harder");
        return true;
    }

    // ------------------------------------------------------------------------------------------------------------------
    // The creature's tier in a dungeon, for every authored tier in every ring:
    //   - an instanced dungeon fights at the tier its settings give, with that tier's trim
    //   - any other fights at its door's zone tier, with that zone's trim
    // The old rule (the higher of the two tiers, trimmed by the ring the creature stands in) must differ often enough to be
    // told apart.
    // ------------------------------------------------------------------------------------------------------------------
    private static bool DungeonTierRule(bool instance, int[] authored)
    {
        using TrimmedRings trimmed = new();
        // checks counts the dungeons entered. knew_it counts those where the old rule gives a
        // different damage. zones collects the distinct zone tiers probed. trouble keeps the first
        // mismatch seen.
        int checks = 0;
        int knew_it = 0;
        HashSet<int> zones = new();
        string? trouble = null;

        // Every authored tier is tried in every ring, so the run covers authored.Length ×
        // WorldRings.Count dungeons.
        foreach (int settings_tier in authored)
        {
            for (int ring = 0; ring < WorldRings.Count; ring++)
            {
                // The probe stands midway through the ring, on the diagonal.
                int probe = (int)(((ring == 0 ? 0 : WorldRings.OuterRadiusVoxels(ring - 1)) + WorldRings.OuterRadiusVoxels(ring)) / 2 / MathF.Sqrt(2f));
                (DungeonBlueprint dungeon, List<DungeonRoomBlueprint> rooms) = FightFixture("open");
                // Adds a wolf to the antechamber, the creature whose scaling is read below.
                AddAnteWolf(dungeon, rooms);
                // The authored tier goes on the blueprint before the feature is built from it.
                dungeon.Tier = settings_tier;
                DungeonFeature feature = new(dungeon, AssembleFight(dungeon, rooms), probe, probe, 120, instance);
                FightRig rig = FightRigOver(feature);
                // The try/finally closes the rig on every path, including the early return when no
                // wolf wakes.
                try
                {
                    rig.Keeper.Enter(feature, rig.Player);
                    // One tick at 60 Hz after entering, so the antechamber's creatures are spawned
                    // before they are looked up.
                    rig.Keeper.Update(1f / 60f, rig.Player);
                    Mob wolf = rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss);
                    if (wolf == null)
                    {
                        Console.WriteLine($"    FLOOR: nothing woke in the antechamber of a dungeon in ring {ring + 1}");
                        return false;
                    }
                    // The zone tier at the dungeon's door. The probe is where the feature was
                    // placed.
                    int zone_tier = WorldRings.TierAt(probe, probe);
                    // An instance fights at its settings' tier, any other at its door's zone tier.
                    int due = instance ? settings_tier : zone_tier;
                    // First throws if no ring has the due tier, so every authored tier and every
                    // zone tier must match a ring in the book.
                    RingSpec spec = trimmed.Book.Rings.First(r => r.Tier == due);
                    (float trim_health, float trim_damage) = (spec.MobHealthScale, spec.MobDamageScale);
                    // The expected damage and health are each the creature's base value times the
                    // tier curve times the due ring's trim.
                    float due_hits = wolf.Kind.BaseDamage * Mob.TierCurve(CombatTuning.Current.MobDamageTierCurve, due) * trim_damage;
                    float due_health = wolf.Kind.BaseHealth * Mob.TierCurve(CombatTuning.Current.MobHealthTierCurve, due) * trim_health;
                    // The old rule: the higher of the two tiers, trimmed by the ring the creature stands in.
                    (float health_then, float damage_then, float animation_then) =
                        WorldRings.MobScalesAt((int)wolf.Feet.X, (int)wolf.Feet.Z);
                    // The old rule's figure: the tier curve at the higher of the two tiers, times
                    // the damage trim returned by MobScalesAt at the wolf's feet.
                    float health_there = wolf.Kind.BaseDamage * Mob.TierCurve(
                        CombatTuning.Current.MobDamageTierCurve, Math.Max(settings_tier, zone_tier)) * damage_then;

                    checks++;
                    zones.Add(zone_tier);
                    // A difference of more than 0.01 counts toward showing that the two rules can
                    // be told apart.
                    if (MathF.Abs(health_there - due_hits) > 0.01f) { knew_it++; }
                    // The feature, the wolf's tier, its damage and its maximum health must all
                    // match the new rule. Damage and health allow 0.01 for float rounding.
                    if (feature.Tier != due || wolf.Tier != due || MathF.Abs(wolf.Damage - due_hits) > 0.01f
                        || MathF.Abs(wolf.MaxHealth - due_health) > 0.01f)
                    {
                        // ??= keeps only the first mismatch, but the loop runs on so that the
                        // coverage counts below are complete.
                        trouble ??= $"authored tier {settings_tier} in ring {ring + 1} (a tier-{zone_tier} zone): the wolf fights at tier {wolf.Tier}, {wolf.Damage:0.##} damage and {wolf.MaxHealth:0.#} health, where tier {due}, {due_hits:0.##} and {due_health:0.#} were due";
                    }
                }
                finally
                {
                    CloseRigs(rig);
                }
            }
        }

        // A floor on the test itself. It needs every dungeon entered, at least three distinct zone
        // tiers, and at least two cases where the old rule differs. Without these, a pass would
        // not show which rule the code follows.
        if (checks != authored.Length * WorldRings.Count || zones.Count < 3 || knew_it < 2)
        {
            Console.WriteLine($"    FLOOR: {checks} dungeons entered across {zones.Count} zone tiers, the old rule different in {knew_it} - nothing to tell apart");
            return false;
        }
        // Mismatches are reported only after the floor holds, so a test too thin to tell the rules
        // apart reports as such and not as a rule failure.
        if (trouble != null) { Console.WriteLine("    " + trouble); return false; }
        Console.WriteLine($"    {checks} dungeons entered ({string.Join(", ", authored.Select(t => "tier " + t))} in each of {WorldRings.Count} rings): " +
            $"every creature fights at {(instance ? "the tier its settings give" : "its door's zone tier")} with that {(instance ? "tier's" : "zone's")} trim; the old rule differed in {knew_it} of them");
        return true;
    }

    // ------------------------------------------------------------------------------------------------------------------
    // A themed dungeon's own keeper checks: the block light going in and out of stone and grid dungeons, and a grid
    // dungeon's boss fight sealed with the theme's own block.
    // ------------------------------------------------------------------------------------------------------------------

    internal static int RunDungeonThemeKeeperChecks()
    {
        // Each Check adds its own result to this count, which is returned to the caller.
        int failures = 0;
        failures += Check("THE LIGHT, in the keeper: block light is the configured firelight outside every dungeon and inside a stone one, the cool tint at the same luminance inside a grid one - going in, leaving and moving between dungeons", () =>
        {
            FightRig? rig = null;
            try
            {
                (DungeonBlueprint stone, List<DungeonRoomBlueprint> stone_rooms) = FightFixture("open");
                // Two dungeons built from the same fixture. The second one only changes its theme
                // to grid, so any change in the light comes from the theme alone.
                DungeonFeature in_stone = new(stone, AssembleFight(stone, stone_rooms), 15200, 15200, 120, false);
                (DungeonBlueprint grid, List<DungeonRoomBlueprint> grid_rooms) = FightFixture("open");
                grid.Theme = "grid";
                DungeonFeature in_grid = new(grid, AssembleFight(grid, grid_rooms), 15300, 15300, 120, false);
                // The rig is built over the stone dungeon. The same keeper then enters both
                // features in turn.
                rig = FightRigOver(in_stone);
                var keeper = rig.Keeper;
                Vector3 configured = new(1.05f, 0.62f, 0.28f);
                // With no dungeon given, BlockLightFor must hand back the configured colour
                // unchanged.
                bool nobody = DungeonKeeper.BlockLightFor(null, configured) == configured;
                bool outside = BlockLightNow(keeper, configured) == configured;
                keeper.Enter(in_stone, rig.Player);
                bool in_stone_lit = BlockLightNow(keeper, configured) == configured;
                keeper.Leave(rig.Player);
                bool left_stone = BlockLightNow(keeper, configured) == configured;
                // Entering the grid dungeon straight after leaving the stone one. The steps below
                // also move between dungeons with no Leave in between, so the light must follow
                // whichever dungeon was entered last.
                keeper.Enter(in_grid, rig.Player);
                bool grid_tinted = GridTinted(keeper, configured);
                keeper.Enter(in_stone, rig.Player);
                bool moved_to_stone = BlockLightNow(keeper, configured) == configured;
                keeper.Enter(in_grid, rig.Player);
                bool back_in_grid = GridTinted(keeper, configured);
                keeper.Leave(rig.Player);
                bool left_grid = BlockLightNow(keeper, configured) == configured;
                Console.WriteLine($"    nobody {nobody}, outside {outside}, in stone {in_stone_lit}, left it {left_stone}, in the grid tinted {grid_tinted}, moved to stone {moved_to_stone}, back in the grid {back_in_grid}, left it {left_grid}");
                // Every stage is printed above, so a failure shows which move left the wrong
                // light.
                return nobody & outside & in_stone_lit & left_stone & grid_tinted & moved_to_stone & back_in_grid & left_grid;
            }
            finally
            {
                CloseRigs(rig);
            }
        });

        failures += Check("A BOSS FIGHT IN A GRID DUNGEON: the boss door is hot neon as stamped, the hall's clearing opens it to Air, the fight shuts the boss room's wall layer with hot neon (the theme's seal, never dark plank), and a win writes Air back", () =>
        {
            FightRig? rig = null;
            try
            {
                // Three rooms in a line: the antechamber's north socket joins the hall, and the
                // hall's north socket joins the boss room. The boss room's index, 2, is the one
                // used for the door and wall cells below.
                DungeonRoomBlueprint ante = FightRoom("dtk_ante", 10, 6, 10, [("north", 5)]);
                DungeonRoomBlueprint hall = FightRoom("dtk_hall", 10, 6, 10, [("south", 5), ("north", 5)]);
                // The hall's single spawner marker is the one the dungeon's spawner uses (room 1,
                // marker 0), with one wolf. Clearing that wolf is what opens the boss door under
                // allRoomsCleared.
                hall.Markers.Add(new RoomMarker { Kind = "spawner", X = 5, Y = 1, Z = 5 });
                DungeonRoomBlueprint boss_room = FightRoom("dtk_boss", FlaxBlockSize, 16, FlaxBlockSize, [("south", 6)]);
                boss_room.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
                DungeonBlueprint dungeon = new()
                {
                    Id = "dtk_grid_fight",
                    Name = "Grid Fight",
                    Theme = "grid",
                    BossDoor = "allRoomsCleared",
                    Repopulate = "onReEntry",
                    Rooms =
                    [
                        new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                        new DungeonRoomRef { Ref = hall.Id, Sockets = { ["north"] = 2 } },
                        new DungeonRoomRef { Ref = boss_room.Id },
                    ],
                    Spawners = [new DungeonSpawner { Room = 1, Marker = 0, Mob = "wolf", Count = 1 }],
                    Bosses = [new DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f }],
                };
                // Builds the dungeon and its rig in one step. The rig's feature is used from here
                // on.
                rig = FightRigFor(dungeon, [ante, hall, boss_room], 15400);
                DungeonFeature feature = rig.Feature;
                // The boss room's wall-layer cells and the doorway cells leading into it. The door
                // and seal counts are taken over these two lists.
                List<(int, int, int)> wall = FightSlabCells(feature, 2);
                List<(int, int, int)> door = feature.DoorwayCellsInto(2);
                // Before entering, each doorway cell must carry the grid theme's hot-neon block
                // from stamping and have no override yet. An empty doorway fails this outright.
                bool stamped = door.Count > 0 && door.All(c => StampAt(rig, c) == WorldBlockType.GridLineHot)
                    && door.All(c => !OverrideOf(rig, c).HasValue);

                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1);
                // Walks the player into room 1, the hall, so its wolf is staged on the next tick.
                WalkTo(rig, rig.Player, 1, 5, 0, 5);
                FightTicks(rig, 1);
                Mob? wolf = rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss && m.IsAlive);
                if (wolf == null) { return ThemeSay("    the hall staged no wolf"); }
                // Killing the only hall creature clears every room with a spawner, so after one
                // tick the boss door's cells should be overridden to Air.
                KillMob(wolf);
                FightTicks(rig, 1);
                int bored = CountOverride(rig, door, WorldBlockType.Air);

                WalkTo(rig, rig.Player, 2, 6, 0, 6);
                // Walks into the boss room and ticks until it seals. The wall layer must then be
                // entirely the theme's hot neon, with no dark plank.
                bool shut = TickUntilSealed(rig, 2);
                int neon = CountOverride(rig, wall, WorldBlockType.GridLineHot);
                int plank = CountOverride(rig, wall, WorldBlockType.DarkPlank);
                List<Mob> bosses = LiveBosses(rig);
                if (bosses is not { Count: 1 }) { return ThemeSay("    the boss room staged no single boss"); }
                Mob boss = bosses[0];
                KillMob(boss);
                FightTicks(rig, 1);
                // After the boss dies and one tick passes, the whole wall layer must be overridden
                // to Air.
                int reopened = CountOverride(rig, wall, WorldBlockType.Air);

                Console.WriteLine($"    boss door stamped hot neon {stamped} ({door.Count} cells); the hall cleared: {bored} of {door.Count} bore cells Air; the fight: sealed {shut}, {neon} of {wall.Count} wall-layer cells hot neon, {plank} dark plank; the boss falls: {reopened} Air");
                // Each count is compared to the full size of its cell list, so a single cell left
                // in the wrong block fails the check.
                return stamped && bored == door.Count && shut && neon == wall.Count && plank == 0 && reopened == wall.Count;
            }
            finally
            {
                CloseRigs(rig);
            }
        });
        return failures;
    }

    /// <summary>
    /// Prints the reason and returns false, so a check can fail in one return statement.
    /// </summary>
    private static bool ThemeSay(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    // ------------------------------------------------------------------------------------------------------------------
    // The Ember Spire, as the place database holds it.
    // ------------------------------------------------------------------------------------------------------------------

    public static int RunEmberSpireChecks()
    {
        // The place is loaded once from the game's place data. place may be null; each check is
        // then left to report that on its own.
        PoiDatabase pois = new(Paths.Pois);
        pois.Load();
        var place = pois.Find(EmberSpireId);

        int failures = 0;
        // Each check gets its own new scene over the same place, so no state carries from one
        // check to the next.
        failures += Check("the Ember Spire takes its tier from the ring like every other place: in a ring-1 area its chests pay no bow and nothing the first ring may not have",
            () => new EmberSpireScene { place = place }.LootRingHolds());
        failures += Check("the Ember Spire's chambers are furnished as the dungeons taught: chests flush with a clear box before them, chairs facing their tables, no lamp in a piece or a chest's box, the Keeper's roof bare",
            () => new EmberSpireScene { place = place }.IsFurnished());
        failures += Check("the Ember Spire is forty-eight forge-sized buildings stacked on four levels by lifts of 0, 64, 128 and 192, each over one of the level below",
            () => new EmberSpireScene { place = place }.PiecesStack());
        failures += Check("the Beaconkeeper stands on the roof, higher than every other floor of the place, and is the place's only boss",
            () => new EmberSpireScene { place = place }.BossStandsOnRoof());
        failures += Check("every pack, chest and the boss of the Ember Spire stands on a floor of the whole tower with room for a body over it",
            () => new EmberSpireScene { place = place }.PacksStandOnFloors());
        failures += Check("the game's own body can walk from the road outside the gate up every stair and across every terrace to every chest, every pack's floor and the Beaconkeeper on his dais",
            () => new EmberSpireScene { place = place }.EverythingReachable());
        failures += Check("every piece of furniture in the Ember Spire stands whole on its floor, inside its room's walls and clear of the others, and a chest is the one piece on its block",
            () => new clj { place = place }.FurnitureRestsOnFloors());
        failures += Check("the Cinderwatch is whole: every creature the Ember Spire names is a design that exists, and the faction's six are armed PEOPLE (NPCs) on the game's own body, wearing four real armour pieces each - nothing painted on",
            () => TheCinderwatchIsWhole(place));
        // Passed as a method group rather than a lambda; it does not use the place.
        failures += Check("the Cinderwatch's plate is theirs alone: the generated steel and skysteel armour the shops and drops carry is not restated from it",
            new ckf().annr);
        failures += Check("the Ember Spire's loot and cards are in range: its boss drops an epic at the least, every chest is a real chest with a table, and the packs are never more than eight",
            () => LootIsInRange(place));
        return failures;
    }

    // --------------------------------------------------------------------------------------------------------------
    // Flight: taking off, climbing, holding height and stalling.
    // --------------------------------------------------------------------------------------------------------------

    /// <summary>An aeroplane flown off the given field the way the game ticks it - full throttle, the nose held at the
    /// wanted pitch - recording when it left the ground, its best airspeed and the highest it got.</summary>
    private static TakeoffRun FlyOff(IVoxelSource field, float above, float wantedPitch, float seconds = 8f, float startY = 41f, float startAirspeed = 0f)
    {
        // A fresh folder name built from a GUID, so parallel or repeated runs never share vehicle
        // files. It is deleted in the finally block.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_takeoff_" + Guid.NewGuid());
        try
        {
            VehicleDatabase vehicles = new(dir); vehicles.Load();
            VehicleKeeper keeper = new(vehicles);
            // The pilot starts at the centre of the voxel column, at startY plus the extra drop
            // height. The plane is placed at the pilot's position and then mounted.
            Player pilot = new() { Position = new Vector3(0.5f, startY + above, 0.5f), Facing = 0f };
            Vehicle v = keeper.Place(vehicles.ForKind(VehicleKind.Plane), pilot.Position, 0f, false); v.Airspeed = startAirspeed;
            keeper.Mount(pilot, v, field);

            float best = 0f, highest = pilot.Position.Y;
            float? left = null;
            const float Dt = 1f / 60f;
            // With the defaults this is 8 / (1/60) = 480 ticks. Each tick runs steer, then the
            // pilot's own update, then the vehicle update, and that order is kept throughout.
            for (int i = 0; i < (int)(seconds / Dt); i++)
            {
                keeper.Steer(Dt, pilot, throttle: true, brake: false, lookPitch: wantedPitch, holding: true);
                pilot.Update(field, Dt, new Vector3(1f, 0f, 0f), false, true, false, 0f);
                keeper.Update(Dt, pilot, VehicleKeeper.WheelRadiusVoxels);
                best = MathF.Max(best, v.Airspeed);
                highest = MathF.Max(highest, pilot.Position.Y);
                _ = pilot.OnGround;
                // Take-off is the first tick with airspeed at least 15 and height above 42, which
                // is more than one voxel above the default start of 41. For example, at tick 90 it
                // records 90 / 60 = 1.5 seconds. left stays null if this never happens.
                if (left == null && v.Airspeed >= 15f && pilot.Position.Y > 42f)
                {
                    left = i * Dt;
                }
            }
            // The best airspeed and highest point cover the whole run, not just the time up to
            // take-off.
            return new TakeoffRun(left, best, highest);
        }
        finally { try { Directory.Delete(dir, recursive: true); } catch (IOException) { } }
    }

    /// <summary>Logs one line of a flight check's failure and fails it.</summary>
    private static bool FlightSay(string why) { Console.WriteLine(why); return false; }

    /// <summary>
    /// Each flight check flies a plane over a RoughField. Spacing 0 gives level ground; other
    /// spacings set the kerb interval.
    /// </summary>
    public static int RunFlightChecks()
    {
        int failures = 0;

        failures += Check("an aeroplane takes off from level ground in about a second and a half, and climbs when its nose is raised - and holds its height with the nose level", () =>
        {
            TakeoffRun climbing = FlyOff(new RoughField(spacing: 0), above: 0f, wantedPitch: 0.30f);
            TakeoffRun level = FlyOff(new RoughField(spacing: 0), above: 0f, wantedPitch: 0f);
            // The pattern `is not <= 3f` is also true when LeftAt is null, so a plane that never
            // took off fails here too.
            if (climbing.LeftAt is not <= 3f) { return FlightSay("took " + (climbing.LeftAt?.ToString("F1") ?? "no time at all - it never") + " seconds to leave a level field"); }
            if (climbing.Highest < 60f) { return FlightSay($"asked for a climb it only reached y {climbing.Highest:F1}"); }
            // && binds tighter than ||, so FlightSay runs only when the level run did not both
            // reach 30 m/s and stay below y 43. It then returns false.
            return level.BestAirspeed > 30f && level.Highest < 43f
                   || FlightSay($"nose level it reached {level.BestAirspeed:F1} m/s and y {level.Highest:F1}");
        });

        failures += Check("an aeroplane takes off from ground with a kerb every eight voxels, every four voxels, and from a drop onto such ground: a hop over a kerb is not a flight, so it is not stalled and does not lose its speed", () =>
        {
            (string Case, RoughField field, float above)[] cases =
            [
                ("a kerb every 16", new RoughField(spacing: 16), 0f),
                ("a kerb every 8", new RoughField(spacing: 8), 0f),
                ("a kerb every 4", new RoughField(spacing: 4), 0f),
                ("a kerb every 8, from a drop", new RoughField(spacing: 8), 2f),
                ("a kerb every 4, from a drop", new RoughField(spacing: 4), 2f),
            ];
            // Cases run in order and the first failure returns. The cases with above 2 start the
            // plane two voxels up, so it lands onto the kerbed ground.
            foreach ((string cs, RoughField field, float above) in cases)
            {
                TakeoffRun took = FlyOff(field, above, wantedPitch: 0.30f);
                // The limit here is four seconds, a second looser than on level ground. A null
                // LeftAt fails through the same pattern as above.
                if (took.LeftAt is not <= 4f) { return FlightSay($"    over {cs} it never took off (best {took.BestAirspeed:F1} m/s, highest y {took.Highest:F1})"); }
                if (took.Highest < 60f) { return FlightSay($"    over {cs} it left the ground and did not climb (highest y {took.Highest:F1})"); }
            }
            return true;
        });

        failures += Check("the undercarriage's give is for the wheels alone: an aeroplane that is slow and has been off the ground for longer than that is stalling - nose forced down, falling - with no ground to hold it up", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_stall_" + Guid.NewGuid());
            try
            {
                VehicleDatabase vehicles = new(dir); vehicles.Load();
                RoughField field = new(spacing: 0);
                VehicleKeeper keeper = new(vehicles);
                // The plane starts at y 90 with airspeed 6 and the throttle off. That is well
                // under the take-off speed of 15 used in FlyOff, with nothing beneath it to stop a
                // fall within the run.
                Player pilot = new() { Position = new Vector3(0.5f, 90f, 0.5f), Facing = 0f };
                Vehicle v = keeper.Place(vehicles.ForKind(VehicleKind.Plane), pilot.Position, 0f, false); v.Airspeed = 6f;
                keeper.Mount(pilot, v, field);

                float lowest = 0f;
                bool stalled = false;
                const float Dt = 1f / 60f;
                // 90 ticks, a second and a half at 60 Hz. The pilot asks for a raised nose (0.4)
                // the whole time, so any fall in pitch comes from the stall.
                for (int i = 0; i < 90; i++)
                {
                    keeper.Steer(Dt, pilot, throttle: false, brake: false, lookPitch: 0.4f, holding: true);
                    pilot.Update(field, Dt, new Vector3(1f, 0f, 0f), false, false, false, 0f);
                    keeper.Update(Dt, pilot, VehicleKeeper.WheelRadiusVoxels);
                    // lowest starts at zero, so only a nose that goes below level is recorded.
                    lowest = MathF.Min(lowest, v.Pitch);
                    // |= latches the stall flag, so one stalled tick is enough even if the stall
                    // ends before the run does.
                    stalled |= v.Stalled;
                }
                // To pass, the plane must have stalled, pitched below −0.3 despite the raised nose
                // asked for, and lost more than three voxels of height.
                return stalled && lowest < -0.3f && pilot.Position.Y < 87f || FlightSay($"    stalled {stalled}, nose down to {lowest:F2}, y {pilot.Position.Y:F1} from 90");
            }
            finally { try { Directory.Delete(dir, recursive: true); } catch (IOException) { } }
        });

        return failures;
    }

    // --------------------------------------------------------------------------------------------------------------
    // The foe harness: a throwaway mob library with a plain creature and a peaceful person, and on request two hostile
    // people - one carrying a ranged weapon, one without.
    // --------------------------------------------------------------------------------------------------------------
    private static MobDatabase FoeLibrary(bool withFoes = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_foes_" + Guid.NewGuid());
        // The folder is created before the database is built over it, and each blueprint is saved
        // into it at once.
        Directory.CreateDirectory(dir);
        MobDatabase mobs = new(dir);
        mobs.Save(new MobBlueprint { Id = "wolfish", Name = "Wolfish" });
        mobs.Save(new MobBlueprint { Id = "baker", Name = "Baker", IsNpc = true });
        if (withFoes)
        {
            // The two hostile people differ only in the ranged weapon. The baker is a person who
            // is not hostile.
            mobs.Save(new MobBlueprint { Id = "zz_bandit", Name = "Bandit", IsNpc = true, Hostile = true, RangedWeapon = "musket" });
            mobs.Save(new MobBlueprint { Id = "aa_raider", Name = "Raider", IsNpc = true, Hostile = true });
        }
        return mobs;
    }

    /// <summary>
    /// The Ember Spire's creatures: every one it names is a design the library holds, and the
    /// Cinderwatch's six are armed people wearing four real armour pieces each.
    /// </summary>
    private static bool TheCinderwatchIsWhole(PoiBlueprint? place)
    {
        if (place == null) return RiseSay("    no place");
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var items = new ItemDatabase(Paths.Items, seedDerived: true);
        items.Load();

        // The names come from the spawners and from the boss cards together, with duplicates
        // removed. An id passes if the library holds it or if it parses, ignoring case, as a
        // MobSpecies value.
        foreach (string id in place.Spawners.Select(s => s.Mob).Concat(place.Bosses.Select(b => b.Card.Mob)).Distinct())
        {
            if (mobs.Find(id) == null && !Enum.TryParse<MobSpecies>(id, true, out _))
                return RiseSay($"    the place names '{id}', which is no design");
        }

        foreach (string id in new[] { "cinder_pikeman", "cinder_lamper", "cinder_bellringer", "cinder_maul", "cinder_captain", "cinder_beaconkeeper" })
        {
            MobBlueprint? person = mobs.Find(id);
            if (person == null) return RiseSay($"    no {id} in the creature library");
            if (!person.IsNpc) return RiseSay($"    {id} is not a person");
            // Precedence groups this as "cannot hold a weapon, or has neither a melee nor a ranged
            // weapon id". One non-empty id is enough.
            if (!MobArms.CanHoldWeapon(person) || person.WeaponItemId.Length == 0 && person.RangedWeapon.Length == 0)
                return RiseSay($"    {id} carries no weapon");
            // An id the item library lacks gives a null category, which is not Armour, so missing
            // items count as unreal as well.
            List<string> unreal = person.ArmourItemIds.Where(a => items.Find(a)?.Category != ItemCategory.Armour).ToList();
            // The count must be exactly four. For example, three real armour ids still fail.
            if (person.ArmourItemIds.Count != 4 || unreal.Count > 0)
                return RiseSay($"    {id} wears {person.ArmourItemIds.Count} pieces, {unreal.Count} of them no armour the library holds");
        }
        return true;
    }

    /// <summary>
    /// The Ember Spire's loot and packs: its boss drops an epic at the least, every chest is a
    /// real chest with a loot table, and no pack is more than eight.
    /// </summary>
    private static bool LootIsInRange(PoiBlueprint? place)
    {
        if (place == null) return RiseSay("    no place");
        var items = new ItemDatabase(Paths.Items, seedDerived: true);
        items.Load();
        // A loot line counts if its own rarity is Epic or Legendary, or if its item's rarity is at
        // least Epic. When the item is missing, the lifted comparison with null is false.
        bool EpicOrBetter(LootEntry line) =>
            line.Rarity is Rarity.Epic or Rarity.Legendary || items.Find(line.ItemId)?.Rarity >= Rarity.Epic;

        foreach (PoiBoss boss in place.Bosses)
        {
            // A boss with an empty loot list fails here, because Any over nothing is false.
            if (!boss.Card.Loot.Any(EpicOrBetter))
                return RiseSay($"    the boss {boss.Card.Mob} drops nothing epic or better");
        }
        foreach (PoiChest chest in place.Chests)
        {
            // The asset must both start with "loot_chest", compared ordinally, and resolve to a
            // building asset. Passing one test alone does not pass the chest.
            if (!chest.Asset.StartsWith("loot_chest", StringComparison.Ordinal) || BuildingDesign.ResolveAsset(chest.Asset) == null)
                return RiseSay($"    the chest at ({chest.X},{chest.Z}) is a '{chest.Asset}', no chest the game has");
            if (chest.Loot.Count == 0)
                return RiseSay($"    the chest at ({chest.X},{chest.Z}) has no loot table");
        }
        foreach (PoiSpawner pack in place.Spawners)
        {
            // The size must be between 1 and 8 inclusive, so an empty pack fails as well as one of
            // nine.
            if (pack.Count < 1 || pack.Count > 8)
                return RiseSay($"    a {pack.Mob} pack at ({pack.X},{pack.Z}) is {pack.Count} strong");
        }
        return true;
    }
}
