using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest {
    private static readonly Dictionary<float, char> GlyphByCell = BuildGlyphByCell();
    private static readonly int[,] FurnitureBack = new[,] { { 0, -1 }, { 1, 0 }, { 0, 1 }, { -1, 0 } };

    private static readonly string[] EveryStateAWeaponCanBeIn =
    {
        "held out of a bar cell", "held out of a bag square",
        "left in a plain bag square", "left in a bar cell"
    };

    private static readonly Lazy<VoxelWorld> StagedWorld
        = new(() => new VoxelWorld(null, 11));
    private static readonly string[] BoughTroop =
    {
        "monkey_scamp", "monkey_scamp_masked", "monkey_scamp_tufted",
        "monkey_bough", "monkey_bough_langur", "monkey_bough_colobus",
        "monkey_howler", "monkey_howler_longnose", "monkey_ape",
        "monkey_king"
    };

    private static readonly (int X, int Y) HangingHand = (35, 13);

    private static readonly string[] LiftGoldenPlaces =
    {
        "poi_blackpine_camp",
        "poi_fisherman_hut",
        "poi_ashgrove_farm",
        "poi_hollowbell_cathedral"
    };

    private static readonly int[] FlaxSeeds = { 4242, 20260904 };

    /// <summary>Spawns a wolf ahead of the player, deals it a killing blow from <paramref name="by"/> and reports whether it died.</summary>
    private static bool KillsTestWolf(ICombatTarget by, [Optional, DefaultParameterValue(false)] bool ally, ref KillScope scope)
    {
        // The seed is added to the distance and then bumped, so each wolf in one scope stands one
        // block further out and draws from a different random stream.
        var mob = new Mob(MobKind.Wolf, scope.player.Position + new Vector3(0, 0, 20 + scope.seed), 1, new Random(scope.seed++))
        {
            Ally = ally
        };
        scope.entities.AddMobForChecks(mob);
        // One 60Hz frame.
        mob.ApplyDamage(mob.Health + 1f, Vector3.Zero, by);
        // One 60Hz frame lets the entity list process the death before IsAlive is read.
        scope.entities.Update(1f / 60f, scope.player);
        return !mob.IsAlive;
    }

    /// <summary>The text between <paramref name="from"/> and the next <paramref name="to"/>, or empty.</summary>
    private static string Between(
        string from,
        string to,
        ref GameTextScope scope)
    {
        int i = scope.game.IndexOf(from, StringComparison.Ordinal);
        // The search for the end marker starts after the start marker, so the same text used for
        // both does not match itself; the slice keeps the start marker and drops the end one.
        int j = i < 0 ? -1 : scope.game.IndexOf(to, i + from.Length, StringComparison.Ordinal);
        return i >= 0 && j >= 0 ? scope.game[i..j] : "";
    }

    /// <summary>
    /// Kills a creature left on its last legs with one use of <paramref name="weapon"/> and returns
    /// the achievements held afterwards, or null when the kill did not happen.
    /// </summary>
    internal static IReadOnlyList<string>? AchievementsAfterKill(Archetype weapon)
    {
        var (keeper, entities, _) = AchievementRig();
        var out_ = new Vector3(1, 0, 0);
        Mob target;
        if (weapon is Archetype.Sword or Archetype.Axe)
        {
            var player = new Player { Position = new Vector3(200, 64, 200) };
            player.Equipment.Equip(ItemDefinition.NewWeapon(weapon));
            // The target stands one and a half world units ahead in the swing direction, within
            // reach of a melee swing.
            target = OnLastLegs(entities, MobKind.Brute, player.Position + out_ * WorldScale.ToVoxels(1.5f));
            SwingThrough(entities, player, out_);
        }
        else if (weapon == Archetype.Bow)
        {
            // Loosed far enough that the arrow is still in flight for some frames.
            var player = new Player { Position = new Vector3(0, 120, 0) };
            var bow = ItemDefinition.NewWeapon(Archetype.Bow);
            player.Inventory.TryAdd(bow);
            player.EquipFromInventory(bow);
            var arrowBundle = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            arrowBundle.Id = "arrow";
            arrowBundle.Count = 3;
            player.Inventory.TryAdd(arrowBundle);
            target = OnLastLegs(entities, MobKind.Wolf, new Vector3(60, 119, 0));
            // A refused shot, for example with no ammunition found, ends the check as no kill.
            if (!entities.FireRanged(player, new Vector3(55, 120, 0), out_, out _)) return null;
            // Up to one second of frames, stopping as soon as the target dies.
            for (int i = 0; i < 60 && target.IsAlive; i++) entities.Update(1f / 60f, player);
        }
        else if (weapon == Archetype.Musket)
        {
            var player = new Player { Position = new Vector3(0, 120, 0) };
            var musket = ItemDefinition.NewWeapon(Archetype.Musket);
            player.Inventory.TryAdd(musket);
            player.EquipFromInventory(musket);
            var shotBundle = ItemDefinition.NewAmmo(AmmoKind.Bullet);
            shotBundle.Id = "lead_ball";
            shotBundle.Count = 2;
            player.Inventory.TryAdd(shotBundle);
            // A non-null result from TryBeginReload is taken as a refusal to reload.
            if (player.TryBeginReload() is not null) return null;
            // About two and a half seconds on flat test terrain give the reload time to finish
            // before the musket is checked.
            Simulate(player, new TestTerrain(int.MaxValue, 0), Vector3.Zero, 2.4f, false);
            if (!player.MusketLoaded) return null;
            target = OnLastLegs(entities, MobKind.Wolf, new Vector3(60, 119, 0));
            if (!entities.FireRanged(player, new Vector3(55, 120, 0), out_, out _)) return null;
            for (int i = 0; i < 60 && target.IsAlive; i++) entities.Update(1f / 60f, player);
        }
        else
        {
            var player = new Player { Position = new Vector3(0, 120, 0) };
            var spear = ItemDefinition.NewWeapon(Archetype.Spear);
            // The spear goes into a reserve slot rather than being added, which is the state
            // ThrowSpear is tested from.
            player.Inventory.Place(Inventory.ReserveIndex(0), spear);
            player.EquipFromInventory(spear);
            target = OnLastLegs(entities, MobKind.Wolf, new Vector3(60, 119, 0));
            if (!entities.ThrowSpear(player, new Vector3(56, 120, 0), out_)) return null;
            // Up to two seconds, twice the window of the bow and musket.
            for (int i = 0; i < 120 && target.IsAlive; i++) entities.Update(1f / 60f, player);
        }

        // When no frame loop ran to the kill, the last-legs target is still alive and no
        // achievements are reported.
        if (target.IsAlive) return null;
        return new List<string>(Achievements.All.Where(achievement => keeper.Has(achievement.Id)).Select(achievement => achievement.Id));
    }

    /// <summary>
    /// Total experience: the part of the current level already earned plus the requirement of
    /// every level below it. <see cref="Player.Experience"/> alone is only the current level's part.
    /// </summary>
    internal static int TotalExperience(Player p)
    {
        int total = p.Experience;
        // Levels below the current one contribute their full requirement: at level 3 with 40
        // experience, the total is 40 plus the requirements of levels 1 and 2.
        for (int i = 1; i < p.Level; i++) total += Player.ExperienceForLevel(i);
        return total;
    }

    /// <summary>Points earned on the way from level one to the player's level.</summary>
    internal static int PointsEarned(Player p)
    {
        int total = 0;
        // Starts at 2 because level one is where the player begins and earns nothing for reaching
        // it; a level-1 player gets 0.
        for (int i = 2; i <= p.Level; i++) total += PlayerAttributes.PointsForReaching(i);
        return total;
    }

    /// <summary>The stamped coin amount: "COINS" at the amount's column.</summary>
    internal static Written? CoinsLine(List<Written> lines) =>
        lines.Where(w => w.Text == "COINS" && MathF.Abs(w.X - (GmTools.FormX + 12f)) < 1f)
            .Select(w => (Written?)w).FirstOrDefault();

    /// <summary>The text between <paramref name="from"/> and the next <paramref name="to"/>, or empty.</summary>
    private static string Between(
        string from,
        string to,
        ref GameFileScope scope)
    {
        int i = scope.game.IndexOf(from, StringComparison.Ordinal);
        int j = i < 0 ? -1 : scope.game.IndexOf(to, i + from.Length, StringComparison.Ordinal);
        return i >= 0 && j >= 0 ? scope.game[i..j] : "";
    }

    /// <summary>Whether <paramref name="inner"/> lies within <paramref name="outer"/>, with a small tolerance.</summary>
    internal static bool FitsInside((float X, float Y, float W, float H) inner, (float X, float Y, float W, float H) outer) =>
        inner.X >= outer.X - 1e-2f && inner.Y >= outer.Y - 1e-2f &&
        inner.X + inner.W <= outer.X + outer.W + 1e-2f && inner.Y + inner.H <= outer.Y + outer.H + 1e-2f;

    /// <summary>The water cleared to air for <paramref name="drop"/> blocks below the surface from x 20 on.</summary>
    private static Harbour DrainedHarbour(int drop)
    {
        var water = new Harbour();
        // The lambda reads water.Surface when called, so a later change to the surface moves the
        // drained band with it.
        water.Shape = (x, y, _) => x >= 20 && y >= water.Surface - drop && y < water.Surface
            ? BlockType.Air : null;
        return water;
    }

    /// <summary>A boat trimmed to <paramref name="wind"/> for <paramref name="seconds"/> at 60 frames a second.</summary>
    private static Vehicle Sail(Vector2 wind, bool sailing,
        [Optional, DefaultParameterValue(4f)] float seconds, ref SailScope scope)
    {
        var boat = new Vehicle { Kind = VehicleKind.Boat, Machine = scope.design, Id = 7, Afloat = true, Facing = 0f };
        // Whole frames only: 4 seconds give 240 ticks, and a fraction of a frame is dropped.
        for (int i = 0; i < (int)(seconds * 60f); i++) boat.Trim(1f / 60f, wind, sailing);
        return boat;
    }

    /// <summary>The horizontal distance from the hook to the lantern's heart at one pose.</summary>
    private static float HookToLantern(float pitch, float bank, LanternPose pose, ref LanternReachScope scope)
    {
        var hook = VehicleRig.WorldPointOf(scope.design, ShipLantern.Hook(scope.lantern), scope.at, 0.7f, pitch, bank);
        var heart = VehicleRig.LanternHeart(scope.design, 0, pose, scope.at, 0.7f, pitch, bank);
        return new Vector2(heart.X - hook.X, heart.Z - hook.Z).Length();
    }

    /// <summary>
    /// The lantern's mean sideways swing over the last four of twelve seconds of a steady turn
    /// at <paramref name="rate"/>, one tick per frame.
    /// </summary>
    private static float MeanSideSwing(float rate, ref LanternSwingScope scope)
    {
        var boat = LanternBoat(scope.design, facing: 0, headway: 10);
        // A first swing at time zero settles the lantern before the turn begins.
        boat.Swing(1f / 60f, 0f, 0);
        float s = 0f;
        int n = 0;
        for (int i = 1; i <= 720; i++)
        {
            boat.Facing += rate * (1f / 60f);
            boat.Swing(1f / 60f, i * (1f / 60f), 0);
            // Only frames 481 to 720, the last four seconds, are averaged, so the swing left over
            // from the start of the turn is left out; n is 240.
            if (i > 480) { s += boat.LanternPoseAt(0).Side; n++; }
        }
        return s / n;
    }

    /// <summary>
    /// The lantern's largest fore-and-aft swing over three seconds while the headway changes
    /// by <paramref name="by"/> per second.
    /// </summary>
    private static float PeakForeSwing(float from, float by, ref LanternSwingScope scope)
    {
        var boat = LanternBoat(scope.design, facing: 0, headway: from);
        boat.Swing(1f / 60f, 0f, 0);
        float lead = 0f;
        for (int i = 1; i <= 180; i++)
        {
            boat.Headway += by * (1f / 60f);
            boat.Swing(1f / 60f, i * (1f / 60f), 0);
            float f = boat.LanternPoseAt(0).Fore;
            // Keeps the signed value of the largest swing, so the result shows which way the
            // lantern led.
            if (MathF.Abs(f) > MathF.Abs(lead)) lead = f;
        }
        return lead;
    }

    /// <summary>A slab with a mast and boom carrying one lantern, and a wall at <paramref name="wallX"/>.</summary>
    internal static VehicleBlueprint BoomWithWall(int wallX)
    {
        var blueprint = Slab(longX: 24, acrossZ: FlaxBlockSize, seatAboard: true);
        // A mast ten high at x 1, with a boom along y 10 out to x 9 where the lantern hangs.
        for (int y = 1; y <= 10; y++)
            blueprint.Cells.Add(new VehicleCellData { X = 1, Y = y, Z = 6, Block = BlockType.ForgeWood });
        for (int x = 2; x <= 9; x++)
            blueprint.Cells.Add(new VehicleCellData { X = x, Y = 10, Z = 6, Block = BlockType.ForgeWood });
        // The wall spans y 2 to 9 and z 3 to 9 around the lantern's z of 6, in reach of its swing.
        for (int y = 2; y <= 9; y++)
            for (int z = 3; z <= 9; z++)
                blueprint.Cells.Add(new VehicleCellData { X = wallX, Y = y, Z = z, Block = BlockType.White });
        blueprint.Lanterns.Add(new VehicleLanternData { X = 9, Y = 10, Z = 6, Chain = 2 });
        return blueprint;
    }

    /// <summary>Every lantern as x,y,z,chain, joined by semicolons.</summary>
    internal static string LanternList(IEnumerable<VehicleLanternData> ls) =>
        string.Join(";", ls.Select(l => $"{l.X},{l.Y},{l.Z},{l.Chain}"));

    /// <summary>
    /// Places a side room <paramref name="gap"/> cells from a boss room <paramref name="bossWide"/>
    /// wide and checks the joint: no door at three or more apart, otherwise one open door with
    /// solid jambs whose seal layer the boss fight shuts.
    /// </summary>
    private static bool CheckRoomJoint(
        int bossWide,
        int gap,
        ref JointScope scope)
    {
        FightRig? rig = null;
        try
        {
            var (blueprint, rooms) = FightFixture();
            var boss = rooms[1];
            boss.InteriorX = bossWide;
            var side = FightRoom("bf_touch", 10, 10, GroundY);
            blueprint.Rooms[0].Sockets["east"] = 3;
            blueprint.Rooms.Add(new DungeonRoomRef { Ref = side.Id, ShiftLateral = 10, ShiftY = -2 });
            rooms.Add(side);
            // The seed depends on the boss width, so each width gets its own layout; a width of 12
            // gives seed 13680.
            rig = FightRigFor(blueprint, rooms, 13_200 + bossWide * 40);
            var feature = rig.Feature;
            var bossRoom = feature.Layout.Rooms[1];
            var sideRoom = feature.Layout.Rooms[3];
            // The wall column between the two rooms: the boss one's last cell to the side one's first.
            int c = sideRoom.X - (bossRoom.X + bossRoom.Room.InteriorX);
            var doors = feature.Layout.Doorways
                .Where(d => (d.FromRoom == 1 && d.ToRoom == 3) || (d.FromRoom == 3 && d.ToRoom == 1)).ToList();
            // The side room is shifted down two, so its floor must sit below the boss room's; an
            // equal or higher floor means the shift was not applied.
            if (c != gap || sideRoom.Y >= bossRoom.Y)
            {
                scope.lines.Add($"FLOOR: the side room stands {c} from the boss room ({gap} meant), its floor at {sideRoom.Y} against {bossRoom.Y}");
                return false;
            }
            // At three or more cells apart the rooms are too far for a joint, and any door between
            // them counts as a failure.
            if (gap >= 3)
            {
                scope.lines.Add($"{gap} apart: {doors.Count} door(s) through the rock");
                return doors.Count == 0;
            }
            // Close enough for a joint: exactly one door between the rooms.
            if (doors.Count != 1)
            {
                scope.lines.Add($"{gap} apart: {doors.Count} door(s) between the boss room and the room against it");
                return false;
            }
            // Every cell of the door's opening through the wall, read from the stamped bricks.
            var door = doors[0];
            int doorX = sideRoom.X - 1;
            // With no gap the door column is the only wall cell, so the opening starts and ends at
            // doorX; otherwise it runs from the first cell past the boss room's interior up to
            // doorX.
            int oX = gap == 0 ? doorX : bossRoom.X + bossRoom.Room.InteriorX;
            var slab = new List<(int X, int Y, int Z)>();
            for (int y = door.Y0; y <= door.Y1; y++)
                for (int z = door.Z0; z <= door.Z1; z++)
                    for (int x = oX; x <= doorX; x++)
                        slab.Add((feature.WorldX + x, feature.FloorY + y, feature.WorldZ + z));
            // Every cell of the opening must be air; one solid brick means the door was not carved
            // through the whole wall.
            int solid = slab.Count(c => StampAt(rig, c) != BlockType.Air);
            int floorY = feature.FloorY + (door.Y0 + door.Y1) / 2;
            int midZ = feature.WorldZ + (door.Z0 + door.Z1) / 2;
            // The jambs are the cells just past each side of the opening in z, at the door's
            // middle height; both must be solid so the door has a frame.
            int jambs = new[] { (feature.WorldX + doorX, floorY, feature.WorldZ + door.Z0 - 1),
                                (feature.WorldX + doorX, floorY, feature.WorldZ + door.Z1 + 1) }
                .Count(c => StampAt(rig, c) != BlockType.Air);
            // The cells right in front of and behind the opening at floor level must be air,
            // otherwise the door opens onto a step or a wall.
            int step = new[] { (feature.WorldX + oX - 1, feature.FloorY + door.Y0, midZ),
                               (feature.WorldX + doorX + 1, feature.FloorY + door.Y0, midZ) }
                .Count(c => StampAt(rig, c) != BlockType.Air);
            // An empty slab would pass the solid-count test trivially, so it is rejected on its
            // own.
            if (slab.Count == 0 || solid != 0 || jambs != 2 || step != 0)
            {
                scope.lines.Add($"{gap} apart: {solid} of {slab.Count} cells between the rooms left solid, " +
                    $"{jambs} of 2 jambs standing, {step} solid cell(s) in front of the door");
                return false;
            }
            // The boss room's seal layer for this door sits in the wall column.
            int index = feature.Layout.Doorways.IndexOf(door);
            var seals = feature.SealSlabsOf(1).Where(s => s.Door == index).ToList();
            int wallX = feature.WorldX + (gap == 0 ? doorX : bossRoom.X + bossRoom.Room.InteriorX);
            // The seal layer must be one column thick and sit exactly in the wall column worked
            // out above.
            if (seals.Count != 1 || seals[0].X0 != wallX || seals[0].X1 != wallX)
            {
                scope.lines.Add($"{gap} apart: the boss room holds {seals.Count} layer(s) for the door, " +
                    $"at x {(seals.Count > 0 ? seals[0].X0 : 0)} where {wallX} was due");
                return false;
            }
            if (!ShutInBossRoom(rig)) return false;
            var layer = seals[0].Cells().ToList();
            int shut = CountOverride(rig, layer, BlockType.DarkPlank);
            scope.lines.Add($"{gap} apart: a {door.Z1 - door.Z0 + 1}x{door.Y1 - door.Y0 + 1} door through {doorX - oX + 1} of wall, " +
                $"and {shut} of its {layer.Count} layer cells shut by the fight");
            // An empty layer would make shut equal its count at zero, so a non-empty layer is
            // required for success.
            return shut == layer.Count && layer.Count > 0;
        }
        finally
        {
            // Runs on every path, including the early returns and a throw from the fixture, and is
            // given null when the rig was never built.
            CloseRigs(rig);
        }
    }

    /// <summary>Records one check line, marked when it is wrong.</summary>
    private static void Check(bool right, string line, ref RoomCheckScope scope)
    {
        // Once one check fails, ok stays false for the rest of the scope.
        scope.ok &= right;
        scope.lines.Add(line + (right ? "" : " - WRONG"));
    }

    /// <summary>The room at a world point.</summary>
    private static int RoomAt(Vector3 at, ref RoomCheckScope scope) => scope.f.RoomAtWorld(at.X, at.Y, at.Z);

    /// <summary>Prints and returns false - the statement form of a failing check.</summary>
    internal static bool Fail(string line) { Console.WriteLine(line); return false; }

    /// <summary>The charge's consequences, measured with the sound override live.</summary>
    internal static (Vector3 Velocity, bool Impact, int Particles) ChargeOutcome(MobKind kind)
    {
        string save = "belnozo-brawlcharge-" + Guid.NewGuid().ToString("N");
        var (_, player, entities, _) = StagedDungeonWorld(save);
        var sounds = new SoundLog();
        // Sounds are captured from here on; the finally block restores the default so later checks
        // play normally.
        Sfx.Override = sounds;
        try
        {
            float kingY = 612;
            var mob = new Mob(kind, new Vector3(0.5f, kingY, 0.5f), 1, new Random(1));
            mob.Abilities.Add(MobSpecialAttack.Charge.ToString());
            mob.Scripted = true;
            entities.AddMobForChecks(mob);
            // The player stands just past the creature's half-width plus 0.6, inside the charge's
            // path.
            player.TeleportTo(new Vector3(0.5f + kind.Width * 0.5f + 0.6f, kingY, 0.5f));
            mob.ChargeDirection = Vector3.UnitX;
            mob.ChargeTime = 0.9f;
            int before = entities.Particles.Count;
            // A single frame, so the velocity, sound and particle count reflect the charge's first
            // contact.
            entities.Update(1 / 60f, player);
            return (player.Velocity, sounds.Played.Contains("slam_boom"),
                entities.Particles.Count - before);
        }
        finally
        {
            Sfx.Override = null;
            // Only an IOException is swallowed; a missing folder or a file still held open does
            // not fail the check.
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), save), true); } catch (IOException) { }
        }
    }

    /// <summary>The fight fixture with the basin marker added to the boss room.</summary>
    private static (DungeonBlueprint Blueprint, List<DungeonRoomBlueprint> Rooms) FixtureWithBasin(ref BasinScope scope)
    {
        var (blueprint, rooms) = FightFixture();
        rooms[1].Markers.Add(scope.basin);
        return (blueprint, rooms);
    }

    /// <summary>The fight fixture with a creature that does not exist and a brute boss in room two.</summary>
    internal static (DungeonBlueprint Blueprint, List<DungeonRoomBlueprint> Rooms) FixtureWithMissingCreature()
    {
        var (blueprint, rooms) = FightFixture(bosses: new[] { "no_such_creature" });
        blueprint.Bosses.Add(new DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f });
        return (blueprint, rooms);
    }

    /// <summary>
    /// Kills <paramref name="mob"/> and runs one frame and one fight tick; true when the player's
    /// level or experience changed or a new payout was recorded.
    /// </summary>
    private static bool KillChangesProgress(Mob mob, ref FightScope fight, ref PayoutScope payout)
    {
        var before = (fight.rig.Player.Level, fight.rig.Player.Experience);
        int paid = payout.paidFor.Count;
        // Four times the maximum health ensures the kill whatever health the mob has left.
        mob.ApplyDamage(mob.MaxHealth * 4f, Vector3.Zero, fight.rig.Player);
        fight.rig.Entities.Update(1f / 60f, fight.rig.Player);
        FightTicks(fight.rig, 1);
        // Any change to level or experience counts, so a level-up that resets experience is still
        // detected.
        return fight.rig.Player.Level != before.Level || fight.rig.Player.Experience != before.Experience
            || payout.paidFor.Count != paid;
    }

    /// <summary>Writes the rig's save into the library folder and reads it back.</summary>
    private static SaveData SaveRoundTrip(FightRig rig, string name, ref LibraryScope scope)
    {
        string path = Path.Combine(scope.library, name);
        SaveSystem.Write(SaveLikeGame(rig), path);
        return SaveSystem.Read(path);
    }

    // The locals each split check hands to its pieces above, one struct a check.

    /// <summary>The kill checks' captain, world and the seed each new wolf takes.</summary>
    internal struct KillScope
    {
        public Player player;
        public int seed;
        public EntityManager entities;
    }

    /// <summary>The game's source, read once, for the hand-over check.</summary>
    internal struct GameFileScope
    {
        public string game;
    }

    /// <summary>The game's source, read once, for the fight experience check.</summary>
    internal struct GameTextScope
    {
        public string game;
    }

    /// <summary>The boat the sail checks trim.</summary>
    internal struct SailScope
    {
        public VehicleBlueprint design;
    }

    /// <summary>The boat, its lantern and where it floats, for the lantern reach check.</summary>
    internal struct LanternReachScope
    {
        public VehicleBlueprint design;
        public VehicleLanternData lantern;
        public Vector3 at;
    }

    /// <summary>The boat the lantern swing checks rock.</summary>
    internal struct LanternSwingScope
    {
        public VehicleBlueprint design;
    }

    /// <summary>The room-joint check's lines.</summary>
    internal struct JointScope
    {
        public List<string> lines;
    }

    /// <summary>The room check's verdict, its lines and the dungeon it walks.</summary>
    internal struct RoomCheckScope
    {
        public bool ok;
        public List<string> lines;
        public DungeonFeature f;
    }

    /// <summary>The reset basin the basin checks lay in the boss room.</summary>
    internal struct BasinScope
    {
        public RoomMarker basin;
    }

    /// <summary>The fight the payout check is in.</summary>
    private struct FightScope
    {
        public FightRig rig;
    }

    /// <summary>The creatures the payout check has seen paid for.</summary>
    internal struct PayoutScope
    {
        public List<Mob> paidFor;
    }

    /// <summary>The scratch library the save checks write to.</summary>
    internal struct LibraryScope
    {
        public string library;
    }
}
