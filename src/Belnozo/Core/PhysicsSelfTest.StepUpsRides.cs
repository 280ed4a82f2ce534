/*
 * Runs self-checks for movement physics, drawn-feet smoothing, vehicle banking, ride poses,
 * vehicle thumbnails, forge sword layout and first-ring loot withholding; each returns true on a
 * pass. Most checks build a small test world, drive a Player, VoxelBody, Mob or Vehicle tick by
 * tick and compare positions, speeds or poses against fixed tolerances. Failures print an indented
 * reason to the console before returning false. The drawn-feet check shares one Findings list
 * across Climbing and Gliding: Climbing records each tick's actual and drawn feet height, and
 * Gliding turns that record into finding lines that the caller prints together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Ledge height in voxels that StepsUpALedge and EyeLagsBehindStepUp expect the player to
    /// climb; StepsUpALedge expects to end at 41 plus this, and EyeLagsBehindStepUp expects a bare
    /// body to report it as the rise.
    /// </summary>
    const int ClimbHeight = 2;

    private sealed partial class SelfChecks
    {
        /// <summary>
        /// Finds a material item barred from ring 1 but allowed at ring int.MaxValue, gives it to a
        /// throwaway mob as loot, and requires MapGoods.Drops to leave it out for ring 1 and
        /// include it for the top ring.
        /// </summary>
        internal bool FirstRingWithholdsFloorMaterial()
        {
            // Both static rule sets are reset before any ring rule is read, so the outcome depends
            // only on their reset state.
            Belnozo.World.BiomeRules.Reset();
            Belnozo.World.WorldRings.Reset();

            // Loading and EnsureMaterialItems both run before the lookups by MaterialId below.
            var items = new Belnozo.Items.ItemDatabase(Paths.Items, true);
            items.Load();
            items.EnsureMaterialItems();
            // Walks ForgeMaterial values in declaration order and keeps the first whose item
            // exists, is refused at ring 1 and is allowed at int.MaxValue, the highest ring number
            // an int can hold.
            var floor = System.Enum.GetValues<Belnozo.Items.ForgeMaterial>()
                .Select(m => items.Find(Belnozo.Items.ItemDefinition.MaterialId(m)))
                .FirstOrDefault(b => b != null && !Belnozo.Items.RingGear.Allowed(b, 1)
                                     && Belnozo.Items.RingGear.Allowed(b, int.MaxValue));
            // With no such material there is nothing to test, so this is reported as a FLOOR
            // failure of the fixture rather than a pass.
            if (floor == null)
            {
                return Fail("    FLOOR: no material is held back by the first ring - nothing to prove");
            }

            // The blueprint's only loot entry is the chosen item, with a nonzero chance, so any
            // promise of its good can come from this entry alone.
            var carrier = new Belnozo.Items.MobBlueprint { Id = "probe_carrier", Name = "Probe Carrier",
                Loot = [new Belnozo.Items.LootEntry { ItemId = floor.Id, Chance = 50 }] };
            var kind = Belnozo.Entities.MobKind.FromBlueprint(carrier, null);
            // The item's Material string is parsed back to the enum; Enum.Parse throws if the
            // string is not a ForgeMaterial name.
            var good = MapGoods.Of(System.Enum.Parse<Belnozo.Items.ForgeMaterial>(floor.Material));
            if (MapGoods.Drops([kind], 1, items).Contains(good))
            {
                return Fail("    " + floor.Id + " is promised in the first ring");
            }
            // The "||" turns a missing late-ring promise into a printed failure, since Fail's
            // result becomes the return value.
            return MapGoods.Drops([kind], int.MaxValue, items).Contains(good)
                || Fail("    " + floor.Id + " is never promised");
        }
        /// <summary>
        /// Drops a player from 60 onto ground whose top is at 41 with no push; it must rest within
        /// 0.05 of 41 and report OnGround.
        /// </summary>
        internal bool SettlesOnFlatGround()
        {
            // With int.MaxValue as the first argument, the raised part begins beyond any reachable
            // X, and height 0 leaves only the flat floor.
            var flat = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(0.5f, 60f, 0.5f) };
            Simulate(player, flat, Vector3.Zero, 3f);
            return Near(player.Position.Y, 41f, 0.05f) && player.OnGround;
        }
        /// <summary>
        /// Checks three things: which pushes read as backing up, that sprint adds nothing while
        /// backing up, and that backing up with sprint held spends no stamina.
        /// </summary>
        internal bool BackingUpNeverSprints()
        {
            // At view yaw 0, forward is +X: any push with a negative X part must read as backing
            // up, while sidesteps, forward diagonals and no push must not.
            foreach ((Vector3 movement, bool expected, string phrase) in new[]
            {
                (new Vector3(1f, 0f, 0f), false, "straight ahead"),
                (new Vector3(-1f, 0f, 0f), true, "straight back"),
                (new Vector3(0f, 0f, 1f), false, "a sidestep"),
                (new Vector3(0f, 0f, -1f), false, "the other sidestep"),
                (new Vector3(-1f, 0f, 1f), true, "a back diagonal"),
                (new Vector3(-1f, 0f, -1f), true, "the other back diagonal"),
                (new Vector3(1f, 0f, 1f), false, "a forward diagonal"),
                (new Vector3(1f, 0f, -1f), false, "the other forward diagonal"),
                (Vector3.Zero, false, "standing still")
            })
            {
                if (Player.BackingUp(movement, 0f) != expected)
                {
                    // The printed reading is the opposite of the expected one, i.e. the reading
                    // the code actually gave.
                    System.Console.WriteLine($"    {phrase} is read as {(expected ? "forward" : "backing up")}");
                    return false;
                }
            }
            // At yaw π the player faces −X, so a push along +X is away from the facing and must
            // count as backing up.
            if (!Player.BackingUp(new Vector3(1f, 0f, 0f), MathF.PI))
            {
                System.Console.WriteLine("    walking east while facing west is not read as backing up");
                return false;
            }

            var forward = new Vector3(1f, 0f, 0f);
            var backward = new Vector3(-1f, 0f, 0f);
            float walked = DistanceCoveredIn(forward, false);
            float ran = DistanceCoveredIn(forward, true);
            float backedUp = DistanceCoveredIn(backward, true);
            // Fixture guard: a sprint must beat a walk by more than 10%, e.g. a walk of 4.0 needs
            // a sprint over 4.4, or the next comparison could not tell whether sprint was dropped.
            if (ran <= walked * 1.1f)
            {
                System.Console.WriteLine($"    a sprint covers {ran:0.##} against a walk's {walked:0.##} - the fixture " +
                    "cannot tell a sprint from a walk");
                return false;
            }
            // Backing up with sprint held must match a plain walk within 1%, e.g. 3.96 to 4.04 for
            // a walk of 4.0.
            if (MathF.Abs(backedUp - walked) > walked * 0.01f)
            {
                System.Console.WriteLine($"    backing up with sprint held covered {backedUp:0.###} against a walk's {walked:0.###}");
                return false;
            }

            var flat = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
            float staminaBefore = player.Stamina;
            // 120 ticks of 1/60 make two seconds; the fifth Update argument is the sprint flag,
            // held true throughout.
            for (int i = 0; i < 120; i++)
            {
                player.Update(flat, 1f / 60f, backward, false, true, false, 0f);
            }
            // Any drop in stamina fails, so backing up may leave stamina as it was or refill it.
            if (player.Stamina < staminaBefore)
            {
                System.Console.WriteLine($"    two seconds of backing up spent {staminaBefore - player.Stamina:0.#} stamina");
                return false;
            }
            System.Console.WriteLine($"    a second covers {walked:0.##} walking, {ran:0.##} sprinting and {backedUp:0.##} " +
                "backing away with sprint held, and backing away costs no breath");
            return true;
        }
        /// <summary>
        /// A 1-voxel kerb starts at X 8; walking +X from X 2.5 the player must pass X 12 and stand
        /// on the kerb top at 42.
        /// </summary>
        internal bool StepsUpOneBlock()
        {
            var world = new TestTerrain(8, 1);
            var player = new Player { Position = new Vector3(2.5f, 41f, 0.5f) };

            Simulate(player, world, new Vector3(1f, 0f, 0f), 4f);

            return player.Position.X > 12f && Near(player.Position.Y, 42f, 0.1f);
        }
        /// <summary>
        /// Same walk over a ClimbHeight-voxel ledge: with ClimbHeight 2 the player must end near
        /// 43.
        /// </summary>
        internal bool StepsUpALedge()
        {
            const int start = 8;
            var world = new TestTerrain(start, ClimbHeight);
            var player = new Player { Position = new Vector3(2.5f, 41f, 0.5f) };

            Simulate(player, world, new Vector3(1f, 0f, 0f), 4f);

            return player.Position.X > 12f
                && Near(player.Position.Y, 41f + ClimbHeight, 0.1f);
        }
        /// <summary>
        /// Checks that a step-up moves the feet at once but leaves the eye behind, that the eye
        /// then catches up quickly without ever dropping back, and that a teleport leaves no lag.
        /// </summary>
        internal bool EyeLagsBehindStepUp()
        {
            const int start = 8;
            var world = new TestTerrain(start, ClimbHeight);

            // A bare body half a voxel short of the ledge face at X 8; the 0.4 move carries it
            // onto the ledge, so StepRise must report the full 2-voxel rise.
            var humped = new VoxelBody(Player.Width, Player.Height, Player.StepHeight)
            {
                Position = new Vector3(start - 0.5f, 41f, 0.5f)
            };
            humped.Move(world, new Vector3(0.4f, 0f, 0f));

            if (!Near(humped.StepRise, ClimbHeight, 0.05f))
            {
                System.Console.WriteLine($"    a {ClimbHeight}-voxel ledge was reported as a rise of {humped.StepRise:0.00}");
                return false;
            }

            // The next move happens on the ledge top, so StepRise must be exactly zero; a rise
            // left over from the earlier move would fail here.
            humped.Move(world, new Vector3(0.4f, 0f, 0f));
            if (humped.StepRise != 0f)
            {
                System.Console.WriteLine($"    a move on the level reported a rise of {humped.StepRise:0.00}");
                return false;
            }

            var player = new Player { Position = new Vector3(2.5f, 41f, 0.5f) };
            // The eye height is feet minus EyeLag; it is tracked each level tick so it holds the
            // last pre-step value when the step comes.
            float standingEye = player.Position.Y - player.EyeLag;
            int stepTick = -1;
            float risen = 0f;
            // Runs at most 240 ticks (four seconds at 60 Hz) and stops on the first tick that
            // rises half a voxel or more.
            for (int i = 0; i < 4 * 60 && stepTick < 0; i++)
            {
                float wasY = player.Position.Y;
                player.Update(world, 1f / 60f, new Vector3(1f, 0f, 0f), sprintHeld: false,
                    jump: false, dodge: false);

                if (player.EyeLag < 0f)
                {
                    System.Console.WriteLine("    the eye ran ahead of the feet");
                    return false;
                }
                // Walking on the level rises far less than 0.5 per tick, so a smaller rise is a
                // level tick, where any lag above 1e-4 fails.
                if (player.Position.Y - wasY < 0.5f)
                {
                    if (player.EyeLag > 1e-4f)
                    {
                        System.Console.WriteLine($"    the eye lagged {player.EyeLag:0.000} on level ground");
                        return false;
                    }
                    standingEye = player.Position.Y - player.EyeLag;
                }
                else
                {
                    stepTick = i;
                    risen = player.Position.Y - wasY;
                }
            }
            if (stepTick < 0)
            {
                System.Console.WriteLine("    never stepped up onto the ledge");
                return false;
            }
            // Right after the step the eye must sit within 0.05 of its pre-step height, so EyeLag
            // must have absorbed almost the whole rise.
            float eyeNow = player.Position.Y - player.EyeLag;
            if (!Near(eyeNow, standingEye, 0.05f))
            {
                System.Console.WriteLine($"    the feet rose {risen:0.00} and the eye jumped {eyeNow - standingEye:0.00} with them");
                return false;
            }

            float before = player.EyeLag;
            float afterFirstTenth = -1f;
            int arrived = -1;
            // Follows the next 30 ticks, half a second at 60 Hz: EyeLag may only shrink, tick 6
            // gives the lag a tenth of a second on, and arrived keeps the first tick whose lag is
            // exactly zero.
            for (int tick = 1; tick <= 30; tick++)
            {
                player.Update(world, 1f / 60f, new Vector3(1f, 0f, 0f), sprintHeld: false,
                    jump: false, dodge: false);

                if (player.EyeLag > before + 1e-4f)
                {
                    System.Console.WriteLine($"    the eye dropped back at tick {tick}: {before:0.000} -> {player.EyeLag:0.000}");
                    return false;
                }
                before = player.EyeLag;
                if (tick == 6)
                {
                    afterFirstTenth = before;
                }
                if (before == 0f && arrived < 0)
                {
                    arrived = tick;
                }
            }
            // By a tenth of a second at most 40% of the rise may still be owed, e.g. a rise of 2
            // allows a lag of at most 0.8.
            if (afterFirstTenth > risen * 0.4f)
            {
                System.Console.WriteLine($"    a tenth of a second on, {afterFirstTenth / risen:P0} of the step was still owed");
                return false;
            }
            // The lag must reach exactly zero within the 30 ticks and no later than tick WallRise.
            if (arrived < 0 || arrived > WallRise)
            {
                System.Console.WriteLine($"    the eye had not arrived a quarter-second on (lag {before:0.000})");
                return false;
            }

            // Walks over the ledge again, then teleports 10 up; EyeLag must be exactly zero after
            // a teleport.
            player.TeleportTo(new Vector3(2.5f, 41f, 0.5f));
            Simulate(player, world, new Vector3(1f, 0f, 0f), 1.5f);
            player.TeleportTo(player.Position + new Vector3(0f, 10f, 0f));
            if (player.EyeLag != 0f)
            {
                System.Console.WriteLine($"    a teleport left the eye {player.EyeLag:0.000} behind");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gathers findings from three player climbs and a wolf chasing up a ledge, then prints
        /// them together; the check passes only when none were found.
        /// </summary>
        internal bool DrawnFeetFollowGlide()
        {
            // The list must be created here: Climbing and Gliding add to c.lines, and a default
            // Findings has a null list.
            var c = new Findings { lines = new List<string>() };
            Climbing("the player running up the bench's stairs", new BenchStairs(GroundY),
                new Vector3(0.5f, 40.001f, 6.5f), Vector3.UnitZ, MathF.PI / 2, true, 150, ref c);
            Climbing("the player walking up block rises", new Staircase(),
                new Vector3(2.5f, 41.001f, 0.5f), Vector3.UnitX, 0f, false, 240, ref c);
            Climbing("the player running up block rises", new Staircase(),
                new Vector3(2.5f, 41.001f, 0.5f), Vector3.UnitX, 0f, true, 150, ref c);

            // Ledge of height 2 at X 20; the wolf starts at X 14 on the ground, and the dummy
            // target stands at X 60 on the ledge top, so the chase has to climb it.
            var terrain = new TestTerrain(20, 2);
            // The fixed seed makes the wolf's run the same every time the check runs.
            var mob = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf, new Vector3(14f, 40f + 1f, 0.5f), 1, new Random(7));
            var player = new Dummy { Position = new Vector3(60f, 40f + 3f, 0.5f) };
            // The starting pair is recorded before any update so Gliding can measure the first
            // tick's rise.
            var tracked = new List<(float actual, float shown)> { (mob.Feet.Y, mob.VisualFeet.Y) };
            int visiblyLifted = 0;
            int driftedFrames = 0;
            for (int i = 0; i < 6 * 60; i++)
            {
                mob.Update(terrain, 1f / 60f, player, true);
                tracked.Add((mob.Feet.Y, mob.VisualFeet.Y));

                // Only frames where the drawn feet trail the real feet by more than half a voxel
                // are checked, since only there would drawing at Feet rather than VisualFeet show
                // a difference.
                if (mob.VisualFeet.Y < mob.Feet.Y - 0.5f)
                {
                    visiblyLifted++;
                    var frame = Belnozo.Rendering.SceneRenderer.CreatureFrameOf(mob);
                    var person = Belnozo.Rendering.SceneRenderer.PersonStateForChecks(mob).Position;
                    // Both the creature frame and the person state used for drawing must sit
                    // within 1e-3 of VisualFeet.
                    if (Vector3.Distance(frame.Position, mob.VisualFeet) > 1e-3f
                        || Vector3.Distance(person, mob.VisualFeet) > 1e-3f)
                    {
                        driftedFrames++;
                    }
                }
            }
            // A chase that never produced such a frame tested nothing, so it is recorded as a
            // finding rather than passing.
            if (visiblyLifted == 0)
            {
                c.lines.Add("never caught the wolf mid-glide to see where it is drawn");
            }
            if (driftedFrames > 0)
            {
                c.lines.Add($"a creature mid-glide was drawn off its drawn feet in {driftedFrames} frame(s)");
            }

            Gliding("a wolf chasing up a block", tracked, ref c);

            foreach (string line in c.lines)
            {
                System.Console.WriteLine("    " + line);
            }
            return c.lines.Count == 0;
        }
        /// <summary>
        /// A body moving at 6 along +X crosses a 1-voxel kerb face at X 8 during a 1.5 move; the
        /// step must keep X speed within 1e-3 and raise the body at least half a voxel.
        /// </summary>
        internal bool KerbKeepsSpeed()
        {
            var world = new TestTerrain(8, 1);
            var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight)
            {
                Position = new Vector3(7f, 41f, 0.5f),
                Velocity = new Vector3(6f, 0f, 0f)
            };

            body.Move(world, new Vector3(1.5f, 0f, 0f));

            if (body.Velocity.X < 6f - 1e-3f)
            {
                System.Console.WriteLine($"    the kerb took the speed: {body.Velocity.X:0.000} of 6.000");
                return false;
            }
            if (body.Position.Y < 41.5f)
            {
                System.Console.WriteLine("    never climbed the kerb at all");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same move into a wall GroundY voxels tall; the X velocity must be exactly zero after the
        /// move.
        /// </summary>
        internal bool WallStopsSpeed()
        {
            var world = new TestTerrain(8, GroundY);
            var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight)
            {
                Position = new Vector3(7f, 41f, 0.5f),
                Velocity = new Vector3(6f, 0f, 0f)
            };

            body.Move(world, new Vector3(1.5f, 0f, 0f));

            if (body.Velocity.X != 0f)
            {
                System.Console.WriteLine($"    a wall left {body.Velocity.X:0.000} of the speed behind");
                return false;
            }
            return true;
        }
        /// <summary>
        /// A diagonal move whose X part is stopped and whose Z part steps up: X velocity must be
        /// exactly zero while Z keeps at least 5.999 of its 6.
        /// </summary>
        internal bool CliffAndKerbSplitSpeed()
        {
            var world = new CliffAndKerb();
            var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight)
            {
                Position = new Vector3(7.35f, 41f, 2.35f),
                Velocity = new Vector3(6f, 0f, 6f)
            };

            body.Move(world, new Vector3(0.25f, 0f, 0.25f));

            if (body.Velocity.X != 0f)
            {
                System.Console.WriteLine($"    the cliff handed back {body.Velocity.X:0.000} on X");
                return false;
            }
            if (body.Velocity.Z < 6f - 1e-3f)
            {
                System.Console.WriteLine($"    the kerb took the Z speed: {body.Velocity.Z:0.000} of 6.000");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Checks that a plane leans only in the phase with Fly's first flag set, that the lean
        /// follows the turn's direction within 0.05 to 0.45 rad and levels out when the turning
        /// stops, and that a car never leans.
        /// </summary>
        internal bool PlaneBanksOnlyInFlight()
        {
            var plane = Belnozo.Rendering.VehicleBodies.Factory(Belnozo.Rendering.VehicleKind.Plane);
            var flyer = new Belnozo.Entities.Vehicle
            {
                Id = 1, Kind = Belnozo.Rendering.VehicleKind.Plane, Machine = plane, Ridden = true, Airspeed = 25f
            };

            // Facing turns 2/60 rad per tick, 2 rad over 60 ticks; with Fly's first flag false and
            // third true, Bank must stay within 1e-4 of zero.
            for (int i = 0; i < 60; i++)
            {
                flyer.Facing += 2f / 60f;
                flyer.Fly(1f / 60f, false, false, true,
                    0f, true);
                flyer.Advance(1f / 60f, 0f, 0f);
            }
            if (MathF.Abs(flyer.Bank) > 1e-4f)
            {
                System.Console.WriteLine($"    taxiing, it leaned {flyer.Bank:0.000}");
                return false;
            }

            // Airspeed goes back to 25 so the flying phase starts from the same speed whatever the
            // first phase did to it.
            flyer.Airspeed = 25f;
            for (int i = 0; i < 60; i++)
            {
                flyer.Facing += 2f / 60f;
                flyer.Fly(1f / 60f, true, false, false,
                    0f, true);
                flyer.Advance(1f / 60f, 0f, 0f);
            }
            float banked = flyer.Bank;
            // Turning with increasing Facing must bank positive; 0.05 rules out a lean too small
            // to count and 0.45 caps how far over it may go.
            if (banked <= 0.05f)
            {
                System.Console.WriteLine($"    turning one way banked it {banked:0.000} - wrong way or not at all");
                return false;
            }
            if (banked > 0.45f)
            {
                System.Console.WriteLine($"    it banked {banked:0.000} rad - too far over");
                return false;
            }

            for (int i = 0; i < 60; i++)
            {
                flyer.Facing -= 2f / 60f;
                flyer.Fly(1f / 60f, true, false, false,
                    0f, true);
                flyer.Advance(1f / 60f, 0f, 0f);
            }
            // Reversing the turn must carry Bank past −0.05, not just back toward zero.
            if (flyer.Bank >= -0.05f)
            {
                System.Console.WriteLine($"    turning back left it at {flyer.Bank:0.000}, from {banked:0.000}");
                return false;
            }

            // Three seconds with Facing held still; the bank must settle within 0.02 of level.
            for (int i = 0; i < 3 * 60; i++)
            {
                flyer.Fly(1f / 60f, true, false, false,
                    0f, true);
                flyer.Advance(1f / 60f, 0f, 0f);
            }
            if (MathF.Abs(flyer.Bank) > 0.02f)
            {
                System.Console.WriteLine($"    it stayed banked at {flyer.Bank:0.000} flying straight");
                return false;
            }

            var car = new Belnozo.Entities.Vehicle
            {
                Id = 2, Kind = Belnozo.Rendering.VehicleKind.Car,
                Machine = Belnozo.Rendering.VehicleBodies.Factory(Belnozo.Rendering.VehicleKind.Car),
                Ridden = true
            };
            // The car is only advanced, never flown, and must not lean at all while turning.
            for (int i = 0; i < 60; i++)
            {
                car.Facing += 2f / 60f;
                car.Advance(1f / 60f, 0f, 0f);
            }
            if (MathF.Abs(car.Bank) > 1e-4f)
            {
                System.Console.WriteLine($"    the car leaned {car.Bank:0.000} into a turn");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Every vehicle kind's thumbnail must fill at least 100 marks on a grid of at least 4 by
        /// 4, every kind except the balloon must show some running gear, the car must be longer
        /// than tall, and the balloon taller than wide.
        /// </summary>
        internal bool VehicleThumbnailsHaveShape()
        {
            foreach (var kind in Belnozo.Rendering.VehicleBodies.All)
            {
                var (w, h, filled, marks) = Belnozo.Rendering.ItemIcon.Thumbnail(kind);
                if (kind != Belnozo.Rendering.VehicleKind.Balloon && marks <= 0)
                {
                    System.Console.WriteLine($"    the {kind} projected no running gear");
                    return false;
                }
                if (filled < 100)
                {
                    System.Console.WriteLine($"    the {kind} projected only {filled} marks");
                    return false;
                }
                if (w < 4 || h < 4)
                {
                    System.Console.WriteLine($"    the {kind} projected a {w}x{h} grid");
                    return false;
                }
            }

            // Item1 is the grid width and Item2 the height, as in the deconstruction above.
            var car = Belnozo.Rendering.ItemIcon.Thumbnail(Belnozo.Rendering.VehicleKind.Car);
            if (car.Item1 <= car.Item2)
            {
                System.Console.WriteLine($"    the car is {car.Item1} long and {car.Item2} tall");
                return false;
            }
            var balloon = Belnozo.Rendering.ItemIcon.Thumbnail(Belnozo.Rendering.VehicleKind.Balloon);
            if (balloon.Item2 <= balloon.Item1)
            {
                System.Console.WriteLine($"    the balloon is {balloon.Item1} wide and {balloon.Item2} tall");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Balloon riders must get the Standing pose and every other kind Seated; both poses must
        /// stop the walk cycle, so the legs match and there is no bob.
        /// </summary>
        internal bool RidersDoNotWalk()
        {
            foreach (var kind in Belnozo.Rendering.VehicleBodies.All)
            {
                var pose = Belnozo.Rendering.VehicleBodies.RidePoseFor(kind);
                var want = kind == Belnozo.Rendering.VehicleKind.Balloon ? RidePose.Standing : RidePose.Seated;
                if (pose != want)
                {
                    System.Console.WriteLine($"    a {kind} rider is {pose}, wanted {want}");
                    return false;
                }

                // Uses the same walking state RidePosesHoldLegs checks for leg swing, changing
                // only Ride, so any leg movement here comes from the walk not being stopped.
                var rigPose = Belnozo.Rendering.CharacterRig.PoseFor(
                    new Belnozo.Rendering.CharacterState(Vector3.Zero, 0f, 0f, 1.2f, 1f, false, 0f, default)
                    {
                        Ride = pose
                    }, false);
                if (MathF.Abs(rigPose.LegLeft - rigPose.LegRight) > 1e-4f || MathF.Abs(rigPose.Bob) > 1e-4f)
                {
                    System.Console.WriteLine($"    a {kind} rider was still walking: {rigPose.LegLeft:0.000}/{rigPose.LegRight:0.000}");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Checks leg poses against a walking baseline: Standing holds the legs straight, Seated
        /// bends both alike past 0.5, and a pitched seat bends them further and tips the body.
        /// </summary>
        internal bool RidePosesHoldLegs()
        {
            var walking = new Belnozo.Rendering.CharacterState(Vector3.Zero, 0f, 0f, 1.2f, 1f, false, 0f, default);
            var afoot = Belnozo.Rendering.CharacterRig.PoseFor(walking, false);
            // Fixture guard: if the plain walking state swings the legs less than 0.05, the still
            // legs checked below would prove nothing.
            if (MathF.Abs(afoot.LegLeft) < 0.05f)
            {
                System.Console.WriteLine("    the walking pose had still legs to begin with");
                return false;
            }

            var onABalloon = Belnozo.Rendering.CharacterRig.PoseFor(walking with
            {
                Ride = RidePose.Standing
            }, false);
            if (MathF.Abs(onABalloon.LegLeft) > 1e-4f || MathF.Abs(onABalloon.LegRight) > 1e-4f
                || MathF.Abs(onABalloon.Bob) > 1e-4f)
            {
                System.Console.WriteLine($"    a balloon rider was still walking: {onABalloon.LegLeft:0.000}");
                return false;
            }

            var seated = Belnozo.Rendering.CharacterRig.PoseFor(walking with
            {
                Ride = RidePose.Seated
            }, false);
            if (seated.LegLeft <= 0.5f || MathF.Abs(seated.LegLeft - seated.LegRight) > 1e-4f)
            {
                System.Console.WriteLine($"    seated legs read {seated.LegLeft:0.00} and {seated.LegRight:0.00}");
                return false;
            }

            var climbing = Belnozo.Rendering.CharacterRig.PoseFor(walking with
            {
                Ride = RidePose.Seated, RidePitch = 0.4f
            }, false);
            // RidePitch 0.4 must bend the legs further than level seating and tilt the body
            // forward.
            if (climbing.LegLeft <= seated.LegLeft || climbing.BodyPitch <= 0f)
            {
                System.Console.WriteLine($"    a climbing rider sat level: legs {climbing.LegLeft:0.00}, torso {climbing.BodyPitch:0.00}");
                return false;
            }
            return MathF.Abs(seated.Bob) < 1e-4f && MathF.Abs(seated.LiftLeft) < 1e-4f;
        }
        /// <summary>
        /// Walking +X up the Staircase from X 2.5 at 41, the player must pass X 16 and end above
        /// 45, more than four voxels up.
        /// </summary>
        internal bool ClimbsStaircase()
        {
            var world = new Staircase();
            var player = new Player { Position = new Vector3(2.5f, 41f, 0.5f) };

            Simulate(player, world, new Vector3(1f, 0f, 0f), 6f);

            return player.Position.X > 16f && player.Position.Y > 45f;
        }
        /// <summary>
        /// Walks the 8-step bench stairs up and down, facing along the walk and backing, at every
        /// floor height from 8 to 300 (293 floors, 1172 walks); each walk must end at its goal
        /// without the player ever inside a block.
        /// </summary>
        internal bool BenchStairsNeverSwallow()
        {
            var climbs = new (string name, bool down, float forward, float facing)[]
            {
                ("up, facing up", false, 1f, MathF.PI / 2),
                ("up, backing", false, 1f, -MathF.PI / 2),
                ("down, facing down", true, -1f, -MathF.PI / 2),
                ("down, backing", true, -1f, MathF.PI / 2)
            };

            // Fixture guard: at floor 30, Z 10.5 just above the floor must be inside a step and Z
            // 7.5 must be free, or InsideABlock could not catch being swallowed.
            var bench = new BenchStairs(30);
            if (!InsideABlock(bench, new Vector3(0.5f, 30.001f, 10.5f))
                || InsideABlock(bench, new Vector3(0.5f, 30.001f, 7.5f)))
            {
                System.Console.WriteLine("    FLOOR: the inside-a-block test cannot tell a step from the floor in front of it");
                return false;
            }

            var failures = new List<string>();
            int tried = 0, failed = 0;
            foreach (var c in climbs)
            {
                for (int floor = 8; floor <= 300; floor++)
                {
                    var world = new BenchStairs(floor);
                    var player = new Player();
                    // Upward walks start at Z 6.5 on the floor; downward walks start at Z 22.5
                    // eight voxels up, on the top.
                    float start = c.down ? 22.5f : 6.5f;
                    float startY = c.down ? floor + 8 : floor;
                    player.TeleportTo(new Vector3(0.5f, startY + 0.001f, start));

                    int insideSteps = 0;
                    for (int tick = 0; tick < 4 * 60; tick++)
                    {
                        player.Update(world, 1f / 60f, new Vector3(0f, 0f, c.forward), sprintHeld: false,
                            jump: false, dodge: false, viewYaw: c.facing);
                        if (InsideABlock(world, player.Position))
                        {
                            insideSteps++;
                        }
                    }
                    tried++;

                    float rose = player.Position.Y - floor;
                    // Up counts as arrived above 7.99, nearly the full eight voxels; down counts
                    // only within 0.01 of the floor.
                    bool arrived = c.down ? rose < 0.01f : rose > 7.99f;
                    bool ok = insideSteps == 0 && arrived;
                    if (!ok)
                    {
                        failed++;
                        // Every failure is counted, but only the first six are described, to keep
                        // the output short.
                        if (failures.Count < 6)
                        {
                            failures.Add($"{c.name} from a floor at {floor}: {insideSteps} tick(s) inside a step, ended {rose:0.00} up");
                        }
                    }
                }
            }
            if (failed > 0)
            {
                System.Console.WriteLine($"    {failed} of {tried} walks went wrong:");
                foreach (string line in failures)
                {
                    System.Console.WriteLine("      " + line);
                }
                return false;
            }
            System.Console.WriteLine($"    {tried} walks over {8} steps, floors 8 to 300, four ways each: every one arrived, none inside a step");
            return true;
        }
        /// <summary>
        /// An 8-voxel wall at X 8 is too tall to step: the player must stay short of X 8 at height
        /// 41.
        /// </summary>
        internal bool TallWallBlocks()
        {
            var world = new TestTerrain(8, 8);
            var player = new Player { Position = new Vector3(2.5f, 41f, 0.5f) };

            Simulate(player, world, new Vector3(1f, 0f, 0f), 4f);

            return player.Position.X < 8f && Near(player.Position.Y, 41f, 0.1f);
        }
        /// <summary>
        /// Same wall and walk as TallWallBlocks with Simulate's extra flag set true; only the X
        /// limit is checked.
        /// </summary>
        internal bool CrouchedWalkBlockedByWall()
        {
            var world = new TestTerrain(8, 8);
            var player = new Player { Position = new Vector3(2.5f, 41f, 0.5f) };

            Simulate(player, world, new Vector3(1f, 0f, 0f), 4f, true);

            return player.Position.X < 8f;
        }
        /// <summary>
        /// A fresh sword design must have wood core cells in the middle layer of the centre column
        /// for rows 0 to 3, and row 4 empty.
        /// </summary>
        internal bool SwordStartsWithCore()
        {
            var design = new Belnozo.Items.ForgeDesign(Belnozo.Items.ForgeWeaponKind.Sword);
            // Integer division picks the centre column, e.g. a width of 7 gives column 3.
            int centre = design.Width / 2;
            for (int y = 0; y < 4; y++)
            {
                var cell = design.At(centre, y, Belnozo.Items.ForgeLayer.Middle);
                if (cell is not { IsCore: true, Material: Belnozo.Items.ForgeMaterial.Wood })
                {
                    return false;
                }
            }
            var tipCell = design.At(centre, 4, Belnozo.Items.ForgeLayer.Middle);
            return tipCell == null;
        }
        /// <summary>
        /// Iron placed on the empty row 4 above the core must be accepted and stored as a non-core
        /// iron cell.
        /// </summary>
        internal bool IronExtendsSwordTip()
        {
            var design = new Belnozo.Items.ForgeDesign(Belnozo.Items.ForgeWeaponKind.Sword);
            int centre = design.Width / 2;
            if (!design.CanPlace(centre, 4, Belnozo.Items.ForgeLayer.Middle)
                || !design.TryPlace(centre, 4, Belnozo.Items.ForgeLayer.Middle, Belnozo.Items.ForgeMaterial.Iron))
            {
                return false;
            }
            var cell = design.At(centre, 4, Belnozo.Items.ForgeLayer.Middle);
            // The property pattern fails on a null cell, so .Value is read only when a cell
            // exists.
            return cell is { IsCore: false } && cell.Value.Material == Belnozo.Items.ForgeMaterial.Iron;
        }
    }

    /// <summary>How far a player on flat ground, facing along +X, carries in one second of a push, with sprint held or not.</summary>
    private static float DistanceCoveredIn(Vector3 wish, bool sprint)
    {
        // Uses the same flat ground and start as the backing-up check and runs 60 ticks of Step
        // with view yaw 0.
        var flat = new TestTerrain(int.MaxValue, 0);
        var player = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
        Vector3 start = player.Position;
        for (int i = 0; i < 60; i++)
            player.Update(flat, Step, wish, false, sprint, false, 0f);
        // Only the X–Z distance counts, so any vertical settling does not add to the figure.
        return Vector2.Distance(new Vector2(start.X, start.Z), new Vector2(player.Position.X, player.Position.Z));
    }

    /// <summary>The drawn-feet check's findings, each a line to print.</summary>
    private struct Findings
    {
        /// <summary>
        /// Shared by every finding source; each entry is printed on its own line, and an empty list
        /// means a pass.
        /// </summary>
        public List<string> lines;
    }

    /// <summary>
    /// Walks a player up a climb, facing one way and pushed another, and notes in c where the
    /// feet it is drawn on stop gliding after the body.
    /// </summary>
    private static void Climbing(string what, IVoxelSource world, Vector3 start, Vector3 wish, float facing,
        bool sprint, int ticks, ref Findings c)
    {
        var player = new Player();
        player.TeleportTo(start);
        // The start pair is recorded before the first tick so the first rise is measured from the
        // start.
        var tracked = new List<(float actual, float shown)> { (player.Position.Y, player.VisualFeet.Y) };
        for (int i = 0; i < ticks; i++)
        {
            player.Update(world, Step, wish, false, sprint, false, facing);
            tracked.Add((player.Position.Y, player.VisualFeet.Y));
        }
        // A climb that rose less than one voxel is reported on its own; its record is not passed
        // to Gliding.
        if (player.Position.Y < start.Y + 1f)
        {
            c.lines.Add($"{what}: never climbed, ended {player.Position.Y - start.Y:0.00} up");
            return;
        }
        Gliding(what, tracked, ref c);
    }

    /// <summary>
    /// Reads a climb frame by frame: the drawn feet never stand over the body's, never snap up
    /// with a step but take it over frames, and have caught the body up by the end.
    /// </summary>
    private static void Gliding(string what, List<(float actual, float shown)> tracked, ref Findings c)
    {
        // steps counts real rises, snapped counts the steps the drawn feet followed at once, and
        // above counts frames with the drawn feet over the real ones.
        int steps = 0, snapped = 0, above = 0;
        for (int i = 1; i < tracked.Count; i++)
        {
            var (wasActual, wasShown) = tracked[i - 1];
            var (actual, shown) = tracked[i];
            if (shown > actual + 1e-3f) above++;
            // A rise of half a voxel or more in one frame is a step; the drawn feet take less
            // than half of it at once.
            float rise = actual - wasActual;
            // E.g. feet rising from 41 to 42 in one frame is a step of 1; drawn feet going from 41
            // to 41.3 glide, while 41.5 or more counts as a snap.
            if (rise >= 0.5f)
            {
                steps++;
                if (shown - wasShown >= rise * 0.5f) snapped++;
            }
        }
        // A record with no step tested nothing, so it becomes a FLOOR finding and the other tests
        // are skipped.
        if (steps == 0)
        {
            c.lines.Add($"{what}: FLOOR: no step up was ever taken");
            return;
        }
        if (above > 0)
            c.lines.Add($"{what}: the drawn feet stood over the body in {above} frame(s)");
        if (snapped > 0)
            c.lines.Add($"{what}: the drawn feet snapped up with {snapped} of {steps} step(s) instead of gliding");
        var (lastActual, lastShown) = tracked[^1];
        // After the final frame the drawn feet must be within 0.05 of the real ones.
        if (MathF.Abs(lastActual - lastShown) > 0.05f)
            c.lines.Add($"{what}: the drawn feet ended {lastActual - lastShown:0.00} behind the body");
    }
}
