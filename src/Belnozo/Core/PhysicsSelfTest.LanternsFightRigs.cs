/*
 * Provides self-checks for how a boat's hanging lantern behaves, and helpers that build boss-fight
 * dungeon rigs. RunLanternChecks runs a series of Check calls, each given a lambda that returns
 * pass or fail, and adds what each Check returns to a failure count. Most of the lantern checks
 * build a boat from the factory blueprint, step Swing at 1/60 s and read LanternPoseAt, stops,
 * knock and creak flags or the bench's Room verdict. The fight helpers assemble a three-room
 * fixture, place it as a DungeonFeature in a staged world and wrap it in a FightRig. A FightRig
 * sets the global Sfx.Override, which CloseRigs must clear.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using BwBlock = Belnozo.World.BlockType;

namespace Belnozo.Core;
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Shared size: the boss room's interior width and depth, the wall distance in the one-cell-off
    /// lantern case (11 is the flush case), and, halved to 6, the centre offset WalkToBossCentre
    /// uses.
    /// </summary>
    const int FlaxBlockSize = 12;

    /// <summary>
    /// Gives every test boat the same Id 21 and starts it not afloat; callers that need a floating
    /// boat set Afloat themselves.
    /// </summary>
    private static Belnozo.Entities.Vehicle LanternBoat(
        VehicleBlueprint design, float facing = 0, float headway = 0) => new()
    {
        Kind = VehicleKind.Boat,
        Machine = design,
        Id = 21,
        Afloat = false,
        Facing = facing,
        Headway = headway,
    };

    /// <summary>
    /// Checks run in order and share no boat; each builds its own from VehicleBodies.Factory, so
    /// one failing check cannot disturb the next.
    /// </summary>
    private static int RunLanternChecks()
    {
        int failed = 0;

        // A lantern hangs plumb, whatever the boat is doing around her.
        failed += Check("a ship's lantern hangs plumb: straight down on a still boat, " +
                        "and straight down in the world when she heels or pitches", () =>
        {
            VehicleBlueprint design = VehicleBodies.Factory(VehicleKind.Boat);
            var still = LanternBoat(design);
            // 120 steps of 1/60 s is two seconds of settling on a level, motionless boat.
            for (int i = 0; i < 120; i++) still.Swing(1f / 60f, i * (1f / 60f), 0f);
            LanternPose calm = still.LanternPoseAt(0);
            if (MathF.Abs(calm.Side) > 1e-4f || MathF.Abs(calm.Fore) > 1e-4f)
            {
                Console.WriteLine($"    on a still, level boat it hangs at side {calm.Side:0.0000}, fore {calm.Fore:0.0000}");
                return false;
            }

            // Now the maths by hand: however the mast tips, the flame burns straight down.
            VehicleLanternData lantern = design.Lanterns[0];
            var at = new Vector3(100.5f, 92f, 40.5f);
            var reach = new LanternReachScope { design = design, lantern = lantern, at = at };
            // A pose that matches the hull's tilt (side 0.2 for a 0.2 heel, fore -0.15 for a 0.15
            // pitch) must leave the flame under 1e-3 off plumb. The default pose on a heeled mast
            // must be at least 0.1 voxels off, which shows the measure can detect a tilt at all.
            float shipHeel = HookToLantern(0, 0.2f, new(0.2f, 0), ref reach);
            float probePitch = HookToLantern(0.15f, 0, new(0, -0.15f), ref reach);
            float alongTheMast = HookToLantern(0, 0.2f, default, ref reach);
            Console.WriteLine($"    flame off plumb: heeled {shipHeel:0.00000}, pitched {probePitch:0.00000}, hanging along a heeled mast {alongTheMast:0.000} voxels");
            if (shipHeel > 1e-3f || probePitch > 1e-3f || alongTheMast < 0.1f) return false;

            // And settled in a leaning hull, where the deck is not level at all.
            still.Bank = 0.2f;
            still.Pitch = 0.15f;
            // 2400 steps, 40 s in all. A settled pose is deck-relative, so plumb means side equals
            // the bank (0.2) and fore equals minus the pitch (-0.15), each within 0.005.
            for (int i = 0; i < 40 * 60; i++) still.Swing(1f / 60f, i * (1f / 60f), 0f);
            LanternPose settled = still.LanternPoseAt(0);
            if (MathF.Abs(settled.Side - 0.2f) > 0.005f || MathF.Abs(settled.Fore + 0.15f) > 0.005f)
            {
                Console.WriteLine($"    heeled 0.2 and pitched 0.15, it settled at side {settled.Side:0.000}, fore {settled.Fore:0.000}");
                return false;
            }
            return true;
        });

        // Heel the deck and the lantern swings across, then comes back under her,
        // then settles.
        failed += Check("heel a boat and her lantern swings past plumb, back, and settles over several seconds", () =>
        {
            VehicleBlueprint catboat = VehicleBodies.Factory(VehicleKind.Boat);
            var boat = LanternBoat(catboat);
            // One level step before banking gives the lantern a rest pose, so the 0.2 bank arrives
            // as a sudden change for it to react to.
            boat.Swing(1f / 60f, 0, 0f);
            boat.Bank = 0.2f;

            float farOut = float.MinValue, backUnder = 0;
            for (int t = 1; t <= 20 * 60; t++)
            {
                boat.Swing(1f / 60f, t * (1f / 60f), 0f);
                float side = boat.LanternPoseAt(0).Side;
                // Steps 1 to 90 cover the first 1.5 s; an overshoot past 0.3 means the swing went
                // beyond the new plumb of 0.2.
                if (t <= 90) farOut = MathF.Max(farOut, side);          // before 1.5 s
                // Steps 180 to 300 cover 3 to 5 s. The largest distance from 0.2 there must exceed
                // 0.03, so the swing is still dying out rather than stopping at once.
                if (t is >= 180 and <= 300) backUnder = MathF.Max(backUnder, MathF.Abs(side - 0.2f)); // 3-5 s
            }
            float settled = boat.LanternPoseAt(0).Side;

            Console.WriteLine($"    heeled 0.2: out to {farOut:0.000} in the first 1.5 s, still {backUnder:0.000} off plumb at 3-5 s, {MathF.Abs(settled - 0.2f):0.0000} after 20 s");
            // After 1200 steps (20 s) the side must be within 0.01 of 0.2.
            return farOut > 0.3f && backUnder > 0.03f && MathF.Abs(settled - 0.2f) < 0.01f;
        });

        // Turning flings the lantern outward; gathering way swings it aft, and
        // slowing swings it forward again.
        failed += Check("a turn flings a lantern outward, gathering way swings it aft, and slowing swings it forward", () =>
        {
            VehicleBlueprint design = VehicleBodies.Factory(VehicleKind.Boat);
            var swing = new LanternSwingScope { design = design };

            // A turn of 0.5 must leave the mean side pose below -0.3, and -0.5 above 0.3: the
            // lantern hangs to the side opposite the turn's sign.
            float hardOver = MeanSideSwing(0.5f, ref swing);
            float hardOver2 = MeanSideSwing(-0.5f, ref swing);
            // From headway 0 with +2 the peak fore pose must fall below -0.12 (aft). From headway
            // 10 with -2 it must rise above 0.12 (forward).
            float onHeadway = PeakForeSwing(0, 2f, ref swing);
            float stopping = PeakForeSwing(10f, -2f, ref swing);
            Console.WriteLine($"    turning to starboard it hangs at {hardOver:0.00}, to port {hardOver2:0.00}; speeding up it swings to {onHeadway:0.00}, slowing to {stopping:0.00}");
            return hardOver < -0.3f && hardOver2 > 0.3f && onHeadway < -0.12f && stopping > 0.12f;
        });

        // The catboat's own lantern obeys the boat rules and the bench's rules.
        failed += Check("the catboat's lantern hangs from a block of her, clear of her hull and her boom and well above the water, with room to swing", () =>
        {
            VehicleBlueprint catboat = VehicleBodies.Factory(VehicleKind.Boat);
            // Problem returns null for a boat that keeps every rule, otherwise a message.
            string broken = BoatRules.Problem(catboat);
            if (broken != null)
            {
                Console.WriteLine("    the catboat breaks a boat rule: " + broken);
                return false;
            }
            if (catboat.Lanterns.Count != 1)
            {
                Console.WriteLine($"    the catboat carries {catboat.Lanterns.Count} lanterns");
                return false;
            }
            VehicleLanternData lantern = catboat.Lanterns[0];
            string room = ShipLantern.Room(catboat, lantern);
            if (room != null)
            {
                Console.WriteLine($"    the bench would refuse her own lantern: " + room);
                return false;
            }

            // Its block is solid, and its glass hangs in open air, clear of the hull
            // and the boom's sweep.
            var solid = catboat.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
            // Lantern glass cells may lie in neither a hull cell nor the boom's keep-out region;
            // the hanging block itself must be a hull cell.
            var sail = SailFrame.Of(catboat.Sail);
            var glass = ShipLantern.Cells(lantern).ToList();
            if (!solid.Contains((lantern.X, lantern.Y, lantern.Z)) ||
                glass.Any(c => solid.Contains((c.Item1, c.Item2, c.Item3)) || sail.KeepOut(c.Item1, c.Item2, c.Item3)))
            {
                Console.WriteLine($"    the lantern is not hung from her, or hangs in her hull or the boom's sweep");
                return false;
            }

            float waterline = BoatHull.Of(catboat).Waterline;
            // The lowest glass cell must sit at least 2 above the waterline. The stops must allow
            // about 0.85 each way sideways and aft, but only 0.35 forward.
            int hangingLow = glass.Min(c => c.Item2);
            var stops = ShipLantern.StopsFor(catboat, lantern);
            Console.WriteLine($"    lowest cell {hangingLow} over a waterline of {waterline:0.00}; swings side {stops.SideLow:0.00}..{stops.SideHigh:0.00}, fore {stops.ForeLow:0.00}..{stops.ForeHigh:0.00}");
            return hangingLow >= waterline + 2f &&
                   stops.SideLow <= -0.85f && stops.SideHigh >= 0.85f &&
                   stops.ForeLow <= -0.85f && stops.ForeHigh >= 0.35f;
        });

        // A lantern that would swing into her hull stops against it and bounces off
        // it rather than passing through.
        failed += Check("a lantern swung into the boat knocks on her and bounces off, and never swings through her", () =>
        {
            // The same arm with a wall one cell off (12) and flush (11). With the wall flush, the
            // forward stop must be exactly 0. With it one cell off, the stop must lie between 0.05
            // and 0.4, so it limits the swing without pinning it.
            var offWall = BoomWithWall(FlaxBlockSize);
            var flush = BoomWithWall(11);
            var a = ShipLantern.StopsFor(offWall, offWall.Lanterns[0]);
            var b = ShipLantern.StopsFor(flush, flush.Lanterns[0]);
            Console.WriteLine($"    a cell off the wall: fore up to {a.ForeHigh:0.00}; flush against it: {b.ForeHigh:0.00}; open sides {a.SideLow:0.00}..{a.SideHigh:0.00}, aft {a.ForeLow:0.00}");

            // The bench accepts both placements before the voyage starts.
            if (ShipLantern.Room(offWall, offWall.Lanterns[0]) != null || ShipLantern.Room(flush, flush.Lanterns[0]) != null)
            {
                Console.WriteLine("    the bench refused a lantern with room under it");
                return false;
            }
            bool reachesHull = a.ForeHigh > 0.05f && a.ForeHigh < 0.4f;
            bool stillAligned = b.ForeHigh == 0 && a.SideLow <= -0.85f && a.SideHigh >= 0.85f && a.ForeLow <= -0.85f;
            if (!reachesHull || !stillAligned) return false;

            // And an actual swing: the boat stops dead and the lantern meets its stop.
            VehicleBlueprint catboat = VehicleBodies.Factory(VehicleKind.Boat);
            // The stop the swing is judged against comes from the catboat's computed hull stops,
            // not from a fixed number.
            float stop = BoatHull.Of(catboat).LanternStops[0].ForeHigh;
            var boat = LanternBoat(catboat, 0, 12);
            boat.Swing(1f / 60f, 0, 0f);
            int knocks = 0;
            float reachedFore = float.MinValue, harshest = 0;
            bool bouncedBack = false;
            for (int t = 1; t <= 240; t++)
            {
                // Headway falls by 0.25 per step from 12, reaching 0 after 48 steps (0.8 s). The
                // boat then sits stopped dead while the lantern keeps swinging forward.
                boat.Headway = MathF.Max(0, boat.Headway - 0.25f);
                boat.Swing(1f / 60f, t * (1f / 60f), 0f);
                float fore = boat.LanternPoseAt(0).Fore;
                reachedFore = MathF.Max(reachedFore, fore);
                if (boat.LanternKnocked) { knocks++; harshest = MathF.Max(harshest, boat.KnockStrength); }
                // A swing counts as bounced back once, after at least one knock, the fore pose
                // drops more than 0.1 below the stop.
                if (knocks > 0 && fore < stop - 0.1f) bouncedBack = true; // the swing came off the stop
            }

            Console.WriteLine($"    stopped dead: out to {reachedFore:0.000} against a stop at {stop:0.000}; {knocks} knock(s), the hardest {harshest:0.00}; bounced back {bouncedBack}");
            // The pose may never pass the stop by more than 1e-5, and at least one knock must have
            // a strength above 0.2.
            return reachedFore <= stop + 1e-5f && knocks >= 1 && harshest > 0.2f && bouncedBack;
        });

        // A moored ship in a calm is quiet, because nothing is moving; once something
        // sets the lantern swinging, the chain creaks.
        failed += Check("a big swing creaks the chain, and a lantern hanging quietly makes no sound", () =>
        {
            var boat = LanternBoat(VehicleBodies.Factory(VehicleKind.Boat), 0);
            boat.Afloat = true; // a calm sea and level decks: nothing swings her

            int creaksAtRest = 0, knocksAtRest = 0;
            // Six seconds afloat on a calm, level boat. Any creak or knock here fails the check.
            for (int t = 0; t < 6 * 60; t++)
            {
                boat.Swing(1f / 60f, t * (1f / 60f), 0f);
                if (boat.LanternCreaked) creaksAtRest++;
                if (boat.LanternKnocked) knocksAtRest++;
            }
            if (creaksAtRest != 0 || knocksAtRest != 0)
            {
                Console.WriteLine($"    moored in a calm it creaked {creaksAtRest} and knocked {knocksAtRest} times");
                return false;
            }

            // A full-strength jolt, then 3 s more. The time argument starts at 6 so the clock
            // keeps running on from the quiet spell.
            boat.JoltLanterns(1f);
            int creaksSwinging = 0;
            for (int t = 0; t < 3 * 60; t++)
            {
                boat.Swing(1f / 60f, 6 + t * (1f / 60f), 0f);
                if (boat.LanternCreaked) creaksSwinging++;
            }
            Console.WriteLine($"    after a jolt: {creaksSwinging} creak(s) in 3 s");
            return creaksSwinging >= 1;
        });

        // The editor's own rules, tried one at a time against the same hull, each
        // check changing one thing about it and putting it back afterwards.
        failed += Check("the bench hangs a lantern only from a block of the boat, with room under it, out of the boom's sweep and the water, one to a place", () =>
        {
            // A post at x=4, z=6 rises from y=1 to 10, and an arm runs x=5..8 along y=10. The good
            // lantern hangs from the arm's end at (8,10,6) on a chain of 2.
            VehicleBlueprint machine = Slab(24, FlaxBlockSize, true);
            for (int y = 1; y <= 10; y++) machine.Cells.Add(new VehicleCellData { X = 4, Y = y, Z = 6, Block = BwBlock.ForgeWood });
            for (int x = 5; x <= 8; x++) machine.Cells.Add(new VehicleCellData { X = x, Y = 10, Z = 6, Block = BwBlock.ForgeWood });
            var good = new VehicleLanternData { X = 8, Y = 10, Z = 6, Chain = 2 };

            // Each entry pairs a name, a call to Room and the expected verdict, where null means
            // accepted. Cases that change the machine undo the change in finally, so every case
            // sees the same hull.
            var checks = new (string, Func<string>, string)[]
            {
                ("hung from the arm", () => ShipLantern.Room(machine, good), null),
                ("hung from thin air", () => ShipLantern.Room(machine, new VehicleLanternData { X = 8, Y = 11, Z = 6, Chain = 2 }),
                    "A LANTERN HANGS FROM A BLOCK OF THE BOAT"),
                ("a chain long enough to reach the water", () => ShipLantern.Room(machine, new VehicleLanternData { X = 8, Y = 10, Z = 6, Chain = 3 }),
                    "IT WOULD HANG IN THE WATER - SHORTEN ITS CHAIN"),
                ("a block where its glass goes", () =>
                {
                    // A block at (9,4,6) lands on one of the good lantern's glass cells, as the
                    // Occupies test below confirms. RemoveAt takes off exactly this block because
                    // it was added last.
                    machine.Cells.Add(new VehicleCellData { X = 9, Y = 4, Z = 6, Block = BwBlock.White });
                    try { return ShipLantern.Room(machine, good); }
                    finally { machine.Cells.RemoveAt(machine.Cells.Count - 1); }
                }, "NO ROOM UNDER THERE TO HANG A LANTERN"),
                ("where the boom swings", () =>
                {
                    machine.Sail = new VehicleSailData { X = 20, Y = 1, Z = 6, MastHeight = 20, BoomHeight = 4, Boom = 16 };
                    try { return ShipLantern.Room(machine, good); }
                    finally { machine.Sail = null; }
                }, "THE BOOM SWINGS THROUGH THERE"),
                ("on top of another", () =>
                {
                    // An identical second lantern at (8,10,6) must be refused. Clear then empties
                    // the list, which was empty before this case.
                    machine.Lanterns.Add(good);
                    try { return ShipLantern.Room(machine, new VehicleLanternData { X = 8, Y = 10, Z = 6, Chain = 2 }); }
                    finally { machine.Lanterns.Clear(); }
                }, "ANOTHER LANTERN HANGS THERE"),
            };
            bool passed = true;
            foreach (var (name, settle, expected) in checks)
            {
                string said = settle();
                // string inequality compares text, and a null expected verdict requires Room to
                // return null too. The message prints null as "yes".
                if (said != expected)
                {
                    Console.WriteLine($"    {name}: the bench said \"{said ?? "yes"}\", wanted \"{expected ?? "yes"}\"");
                    passed = false;
                }
            }

            // And Occupies keeps clear exactly the lantern's own cells.
            machine.Lanterns.Add(good);
            // With the good lantern hung, (8,9,6) under the arm and (9,4,6) must be occupied, but
            // (10,4,6) must not be.
            if (!ShipLantern.Occupies(machine, 9, 4, 6) || !ShipLantern.Occupies(machine, 8, 9, 6) || ShipLantern.Occupies(machine, 10, 4, 6))
            {
                Console.WriteLine("    the lantern's cells are not the ones kept clear");
                passed = false;
            }
            return passed;
        });

        // Lanterns survive a save and a load unchanged, and light only after dark.
        failed += Check("a boat's lanterns go through a save and back, and a lantern is lit only after dark", () =>
        {
            string here = Path.GetTempPath();
            // A Guid in the folder name keeps each run's save apart from any other.
            string folder = Path.Combine(here, "belnozo_lanternsave_" + Guid.NewGuid());
            try
            {
                var database = new VehicleDatabase(folder);
                database.Load();
                VehicleBlueprint catboat = database.ForKind(VehicleKind.Boat);
                // Changing a chain and adding a second lantern makes the round trip cover both an
                // edited entry and a new one.
                catboat.Lanterns[0].Chain = 3;
                catboat.Lanterns.Add(new VehicleLanternData { X = 5, Y = 16, Z = 5, Chain = 1 });
                database.Save(catboat);

                var loaded = new VehicleDatabase(folder);
                loaded.Load();
                var back = loaded.ForKind(VehicleKind.Boat).Lanterns;
                // Both lists are compared through their LanternList text, so any difference in a
                // saved field or in order shows up as unequal strings.
                if (LanternList(back) != LanternList(catboat.Lanterns))
                {
                    Console.WriteLine("    saved " + LanternList(catboat.Lanterns) + ", loaded " + LanternList(back));
                    return false;
                }
            }
            finally { try { Directory.Delete(folder, recursive: true); } catch { } }

            // Expected: 0 for arguments 0.9 and 0.12, a partial value in (0.2, 0.8) at 0.0, and
            // exactly 1 at -0.2 and -0.9.
            float noon = Game.BoatLanternNight(0.9f);
            float afternoon = Game.BoatLanternNight(0.12f);
            float sunset = Game.BoatLanternNight(0.0f);
            float afterDark = Game.BoatLanternNight(-0.2f);
            float midnight = Game.BoatLanternNight(-0.9f);
            Console.WriteLine($"    lit: noon {noon:0.00}, afternoon {afternoon:0.00}, sunset {sunset:0.00}, after dark {afterDark:0.00}, midnight {midnight:0.00}");

            bool continuous = true;
            // Steps the argument down by 0.01 and fails if the result ever drops. The check is
            // that lighting never decreases as the argument falls.
            for (float f = 0.9f; f > -0.9f; f -= 0.01f)
                if (Game.BoatLanternNight(f - 0.01f) < Game.BoatLanternNight(f)) continuous = false;
            return noon == 0 && afternoon == 0 && sunset > 0.2f && sunset < 0.8f && afterDark == 1 && midnight == 1 && continuous;
        });

        return failed;
    }
    /// <summary>
    /// Name is the same as Id. Each (wall, offset) pair becomes one socket, in the order given.
    /// </summary>
    private static DungeonRoomBlueprint FightRoom(string id, int x, int y, int z, params (string wall, int offset)[] sockets) => new()
    {
        Id = id,
        Name = id,
        Type = "fight",
        InteriorX = x,
        InteriorY = y,
        InteriorZ = z,
        Sockets = sockets.Select(s => new RoomSocket { Wall = s.wall, Offset = s.offset }).ToList(),
    };

    // Ante-room, boss room, vault in a line, with the boss room's door and bosses
    // chosen by the caller.
    private static (DungeonBlueprint, List<DungeonRoomBlueprint>) FightFixture(
        string bossDoor = "open", string[] bosses = null)
    {
        // The ante-room's north socket at 5 leads to the boss room. The boss room's south and
        // north sockets are both at offset 6, the middle of its 12-wide walls.
        DungeonRoomBlueprint ante = FightRoom("bf_ante", 10, 6, 10, ("north", 5));
        DungeonRoomBlueprint boss = FightRoom("bf_boss", FlaxBlockSize, 16, FlaxBlockSize, ("south", 6), ("north", 6));
        // The boss anchor at (6,1,6) is the boss room's centre, one block above its floor.
        boss.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
        DungeonRoomBlueprint vault = FightRoom("bf_vault", 10, 6, 10, ("south", 5));
        var dungeon = new DungeonBlueprint
        {
            Id = "bf_probe",
            Name = "Fight Probe",
            BossDoor = bossDoor,
            Rooms =
            [
                new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                new DungeonRoomRef { Ref = boss.Id, Sockets = { ["north"] = 2 } },
                new DungeonRoomRef { Ref = vault.Id },
            ],
            Bosses = (bosses ?? ["brute"]).Select(m => new DungeonBoss { Room = 1, Mob = m, SizeMultiplier = 1f }).ToList(),
        };
        return (dungeon, [ante, boss, vault]);
    }

    // A wolf spawner in the ante-room.
    private static void AddAnteWolf(DungeonBlueprint dungeon, List<DungeonRoomBlueprint> rooms)
    {
        // Marker = 0 points at this marker as the ante-room's first, so it must be added before
        // any other marker there.
        rooms[0].Markers.Add(new RoomMarker { Kind = "spawner", X = 5, Y = 1, Z = 3 });
        dungeon.Spawners.Add(new DungeonSpawner { Room = 0, Marker = 0, Mob = "wolf", Count = 1 });
    }

    private static DungeonLayout AssembleFight(DungeonBlueprint dungeon, IReadOnlyList<DungeonRoomBlueprint> rooms)
    {
        // Refs are resolved by matching Id among the given rooms; an unknown Ref resolves to null.
        // Any reported problem throws, so a broken fixture fails loudly and no half-built layout
        // is used.
        var layout = DungeonLayout.Assemble(dungeon, r => rooms.FirstOrDefault(x => x.Id == r.Ref));
        if (layout.Problems.Count > 0)
            throw new InvalidOperationException("the fixture would not assemble: " + string.Join("; ", layout.Problems));
        return layout;
    }

    // The rig most of these checks want: the whole fixture assembled and placed at
    // the given site in a staged world.
    private static FightRig FightRigFor(DungeonBlueprint dungeon, IReadOnlyList<DungeonRoomBlueprint> rooms, int site)
        => FightRigOver(new DungeonFeature(dungeon, AssembleFight(dungeon, rooms), site, site, 120));

    private static FightRig FightRigOver(DungeonFeature feature)
    {
        // The "N" format gives the Guid as bare hex, so the folder name has no dashes or braces.
        string folder = "belnozo-bossfight-" + Guid.NewGuid().ToString("N");
        var (keeper, player, entities, world) = StagedDungeonWorld(folder);
        // Dir records the temp-path folder of this name so CloseRigs can delete it later.
        var rig = new FightRig { Keeper = keeper, Player = player, Entities = entities, World = world, Feature = feature, Dir = Path.Combine(Path.GetTempPath(), folder) };
        // Announcements and cards are collected in the rig's own lists for checks to read
        // afterwards.
        keeper.Announce += rig.Said.Add;
        keeper.Card += rig.Cards.Add;
        // Sfx.Override is a single global, so the last rig built receives the sounds until
        // CloseRigs clears it.
        Sfx.Override = rig.Sounds;
        return rig;
    }

    private static void CloseRigs(params FightRig[] rigs)
    {
        // The override is cleared before any deletion, so it is reset even if a later delete
        // throws something other than IOException.
        Sfx.Override = null;
        foreach (var r in rigs)
            if (r != null && Directory.Exists(r.Dir))
                try { Directory.Delete(r.Dir, true); } catch (IOException) { }
    }

    // A point somewhere inside a placed piece of the dungeon, `lx`/`lz` blocks in
    // from the piece's corner, `ly` blocks up from its floor.
    private static Vector3 RoomPoint(DungeonFeature f, int room, float lx, float ly, float lz)
    {
        PlacedRoom r = f.Layout.Rooms[room];
        // World position = feature origin (WorldX, FloorY, WorldZ) + placed room offset + local
        // offset. For example, a feature at X=100 with a room at X=14 and lx=6.5 gives X=120.5.
        return new(f.WorldX + r.X + lx, f.FloorY + r.Y + ly, f.WorldZ + r.Z + lz);
    }

    private static void WalkTo(FightRig rig, Player player, int room, int lx, int ly, int lz)
        => player.TeleportTo(RoomPoint(rig.Feature, room, lx + 0.5f, ly, lz + 0.5f));

    private static void WalkToBossCentre(FightRig rig, Player player)
        => WalkTo(rig, player, 1, FlaxBlockSize / 2, 0, FlaxBlockSize / 2);

    /// <summary>
    /// Uses room index 2 with the same 6,0,6 offsets and the rig's own player.
    /// </summary>
    private static void WalkToBossCentre2(FightRig rig) => WalkTo(rig, rig.Player, 2, FlaxBlockSize / 2, 0, FlaxBlockSize / 2);

    // The one slab of the boss room that leads out towards `other`. This fixture's
    // boss room has a door at each end, so which end a check is walking towards
    // picks out the right one.
    private static DungeonFeature.SealSlab SlabTowards(DungeonFeature f, int room, int other)
    {
        var slabs = f.SealSlabsOf(room);
        // Single throws if no slab, or more than one, has a doorway touching `other`, so this
        // relies on the fixture having one door per neighbour.
        return slabs.Single(s => { PlacedDoorway d = f.Layout.Doorways[s.Door]; return d.FromRoom == other || d.ToRoom == other; });
    }

    // A point standing just past the middle of this slab's opening, on the boss
    // room's side of it.
    private static Vector3 AcrossSlab(DungeonFeature.SealSlab s, float intoRoom)
    {
        // The bounds are inclusive cells, so the midpoint adds 1. For example, X0=5 and X1=7 give
        // (5+7+1)/2 = 6.5, the middle of three cells.
        float midA = (s.X0 + s.X1 + 1) * 0.5f, midB = (s.Z0 + s.Z1 + 1) * 0.5f;
        int face = s.Axis == 0 ? s.X0 : s.Z0;
        // With Inward positive the room lies on the +side, so the point starts at the far face of
        // the slab's cell. Face 10 and intoRoom 0.5 give 11.5 for Inward +1 and 9.5 for Inward -1.
        float line = (s.Inward > 0 ? face + 1f : face) + s.Inward * intoRoom;
        // Axis 0 puts the crossing line on X and centres the point across Z; otherwise the line is
        // on Z and the point is centred across X. Height is the slab's bottom row.
        return s.Axis == 0 ? new(line, s.Y0, midB) : new(midA, s.Y0, line);
    }

    // The cells a body of this width and height covers with its feet at `feet`.
    private static List<(int, int, int)> BodyCells(Vector3 feet, float width, float height)
    {
        float half = width * 0.5f;
        var cells = new List<(int, int, int)>();
        // Bounds are floored and inclusive. For example, feet (3.5, 2, 3.5), width 0.6 and height
        // 1.8 give x and z both floor(3.2)..floor(3.8) = 3 and y 2..3, so two cells. A top landing
        // exactly on a whole number adds one more layer.
        for (int y = (int)MathF.Floor(feet.Y); y <= (int)MathF.Floor(feet.Y + height); y++)
            for (int z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half); z++)
                for (int x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half); x++)
                    cells.Add((x, y, z));
        return cells;
    }

    // Every cell of a doorway's bore, in world coordinates.
    private static List<(int, int, int)> BoreCells(DungeonFeature f, PlacedDoorway d)
    {
        var cells = new List<(int, int, int)>();
        // Doorway bounds are inclusive and are offset only by the feature's origin, so they are
        // taken as relative to the feature, not to a room.
        for (int y = d.Y0; y <= d.Y1; y++)
            for (int z = d.Z0; z <= d.Z1; z++)
                for (int x = d.X0; x <= d.X1; x++)
                    cells.Add((f.WorldX + x, f.FloorY + y, f.WorldZ + z));
        return cells;
    }

    private static List<(int, int, int)> FightSlabCells(DungeonFeature f, int room)
        => [.. f.SealSlabsOf(room).SelectMany(s => s.Cells())];
}
