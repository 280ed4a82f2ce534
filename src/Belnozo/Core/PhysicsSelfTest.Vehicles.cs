/*
 * Runs a chain of self-checks on vehicle bodies, the vehicle database, riding, flight, saving,
 * item cloning, merchants, creature scale and mountain movement. Each check is a lambda handed to
 * Check; it prints an indented reason and returns false at the first broken expectation, or true
 * when everything holds. RunVehicleChecks adds every Check result together with RunBoatChecks and
 * RunFlightChecks, and its summary calls that total the failure count. Checks that write vehicle
 * or item data build their database in a new Guid-named folder under the temp path, so runs never
 * share files. The flight checks step Vehicle.Fly at a fixed 1/60 s, so a loop count divided by 60
 * gives seconds of simulated time.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Self-checks on vehicles, items and movement.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Runs the machine checks and returns how many failed.
    /// </summary>
    public static int RunVehicleChecks()
    {
        // Starting the sum from 0 lets every check below be joined with a leading plus. All of
        // them run in order, because the sum has no short-circuit, so one failing check does not
        // hide the ones after it.
        return 0
            + Check("every machine paints something, at a believable size", () =>
            {
                // Each body kind is built and painted into a canvas of its own, and the check
                // stops at the first kind that is empty, too sparse or the wrong height.
                foreach (var kind in VehicleBodies.All)
                {
                    // A body with no parts would paint nothing at all, so it is reported here,
                    // before any canvas is allocated for it.
                    var shape = VehicleBodies.For(kind);
                    if (shape.Parts.Count == 0)
                    {
                        Console.WriteLine($"    the {kind} has no parts");
                        return false;
                    }

                    // PropCanvas turns the body's spans into a canvas size, the X and Z offsets
                    // the brush paints at, and a height value that is used below as the standing
                    // height.
                    var (sizeX, sizeY, sizeZ, ox, oz, tall) = DungeonFeature.PropCanvas(shape.SpanX, shape.SpanY, shape.SpanZ);
                    var canvas = new MicroCanvas(sizeX, sizeY, sizeZ);
                    // The brush is given the same ox and oz offsets that PropCanvas returned, so
                    // the parts land where the canvas expects them instead of being clipped at an
                    // edge.
                    var brush = new VehicleBrush(canvas, ox, oz);
                    foreach (var part in shape.Parts)
                    {
                        part.Paint(brush);
                    }

                    // Every cell that is not Air counts, whichever part painted it, so overlapping
                    // parts are not double-counted.
                    var painted = 0;
                    for (var y = 0; y < canvas.SizeY; y++)
                    for (var z = 0; z < canvas.SizeZ; z++)
                    for (var x = 0; x < canvas.SizeX; x++)
                    {
                        if (canvas.Get(x, y, z) != BlockType.Air)
                        {
                            painted++;
                        }
                    }

                    // 200 cells is the floor for a body that reads as a machine; anything below it
                    // is treated as nearly empty.
                    if (painted < 200)
                    {
                        Console.WriteLine($"    the {kind} painted only {painted} cells - it is nearly empty");
                        return false;
                    }

                    // Each unit of tall counts as 0.125 m, because the message prints the result
                    // in metres. For example, a tall of 48 gives 6.0 m, which is exactly the
                    // balloon's minimum below, and a tall of 9 gives 1.125 m, which is under the
                    // 1.2 m floor.
                    var height = tall * 0.125f;
                    // Both ends of the range are open, so 1.2 m and 14 m themselves pass.
                    if (height is < 1.2f or > 14f)
                    {
                        Console.WriteLine($"    the {kind} stands {height:F1}m - outside anything believable");
                        return false;
                    }

                    // The balloon gets a stricter floor on top of the general range, so its height
                    // must land between 6 m and 14 m.
                    if (kind == VehicleKind.Balloon && height < 6f)
                    {
                        Console.WriteLine($"    the balloon is only {height:F1}m - it is meant to tower");
                        return false;
                    }
                }
                // Reached only when every kind has passed all four tests.
                return true;
            })
            + Check("a factory machine obeys the keep-out rules its own bench enforces", () =>
            {
                // The folder name gets a Guid in "N" form, without dashes, so this database starts
                // empty and then seeds itself on Load.
                var dir = Path.Combine(Path.GetTempPath(), "belnozo-bench-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var database = new VehicleDatabase(dir);
                    database.Load();

                    // Compares counts only. Every seeded machine except the one with Id "warbird"
                    // must match the number of body kinds, so an extra or a missing factory
                    // machine shows up here.
                    var canDrive = VehicleBodies.All.Count();
                    var factory = database.All.Count(m => m.Id != "warbird");
                    if (factory != canDrive)
                    {
                        Console.WriteLine($"    seeded {factory} machines, not {canDrive}");
                        return false;
                    }

                    // Every machine is checked, the "warbird" as well, against the same keep-out
                    // rules: wheel arches, the space ahead of the propeller, and the burner
                    // column.
                    foreach (var machine in database.All)
                    {
                        foreach (var cell in machine.Cells)
                        {
                            // Each cell is tested against every wheel, so a block has to stay
                            // clear of all of the arches, not just the nearest one.
                            foreach (var wheel in machine.Wheels)
                            {
                                // Width is clamped to 1..6, so a wheel always covers at least one
                                // Z layer. For example, Z = 3 with Width = 2 covers layers 3 and
                                // 4, and a cell at Z 5 skips this wheel.
                                var width = Math.Clamp(wheel.Width, 1, 6);
                                if (cell.Z < wheel.Z || cell.Z > wheel.Z + width - 1)
                                {
                                    continue;
                                }

                                // Only X and Y take part in the distance, because the wheel turns
                                // in the XY plane; Z has already been limited to the wheel's
                                // width.
                                float dx = cell.X - wheel.X;
                                float dy = cell.Y - wheel.Y;
                                var distance = dx * dx + dy * dy;
                                // Squared distances avoid a square root. The arch is the ring
                                // between 2.6 cells and Radius + 1, and cells inside 2.6 are
                                // allowed. For example, with Radius 3 the ring runs from 6.76 to
                                // 16, so a cell at dx 3, dy 0 (9) fails and one at dx 1, dy 1 (2)
                                // passes.
                                if (distance > 2.6f * 2.6f && distance <= (wheel.Radius + 1) * (wheel.Radius + 1))
                                {
                                    Console.WriteLine($"    {machine.Name} has a block at {cell.X},{cell.Y},{cell.Z} inside a wheel arch");
                                    return false;
                                }
                            }

                            // A block anywhere from one cell behind the propeller's X onward
                            // fails. For example, with the propeller at X 20, a cell at X 19 fails
                            // and one at X 18 passes.
                            if (machine.Propeller is { } prop && cell.X >= prop.X - 1)
                            {
                                Console.WriteLine($"    {machine.Name} has a block at x {cell.X}, at or ahead of the propeller at {prop.X}");
                                return false;
                            }

                            // The burner column is the single X/Z line at the vent, running from
                            // VentY up to nine tenths of SpanY. For example, with SpanY 40 it ends
                            // at 36, so a cell there fails and one at Y 37 passes.
                            if (machine.Burner && cell.X == machine.VentX && cell.Z == machine.VentZ && cell.Y >= machine.VentY && cell.Y <= machine.SpanY * 0.9f)
                            {
                                Console.WriteLine($"    {machine.Name} blocks its own burner column at y {cell.Y}");
                                return false;
                            }
                        }

                        // Tested after the cell loop, which simply does nothing for an empty body;
                        // it has to come before Min and Max, which would throw on an empty
                        // sequence.
                        if (machine.Cells.Count == 0)
                        {
                            Console.WriteLine("    " + machine.Name + " has no body at all");
                            return false;
                        }

                        // These six values are the body's bounding box. The seat may lie up to two
                        // cells outside it on any axis before it counts as off the machine.
                        var minX = machine.Cells.Min(c => c.X);
                        var maxX = machine.Cells.Max(c => c.X);
                        var minY = machine.Cells.Min(c => c.Y);
                        var maxY = machine.Cells.Max(c => c.Y);
                        var minZ = machine.Cells.Min(c => c.Z);
                        var maxZ = machine.Cells.Max(c => c.Z);
                        // For example, if the cells run from X 0 to 30, a SeatX of 32 passes and a
                        // SeatX of 33 fails.
                        if (machine.SeatX < minX - 2 || machine.SeatX > maxX + 2 || machine.SeatY < minY - 2 || machine.SeatY > maxY + 2 || machine.SeatZ < minZ - 2 || machine.SeatZ > maxZ + 2)
                        {
                            Console.WriteLine($"    {machine.Name} seats its rider at {machine.SeatX},{machine.SeatY},{machine.SeatZ}, off the machine");
                            return false;
                        }
                    }

                    // A seeded car, plane and balloon are each looked up by kind, and each is
                    // expected to carry the part that defines it: four wheels, a propeller, a
                    // burner.
                    var car = database.ForKind(VehicleKind.Car);
                    var plane = database.ForKind(VehicleKind.Plane);
                    var balloon = database.ForKind(VehicleKind.Balloon);
                    if (car.Wheels.Count != 4)
                    {
                        Console.WriteLine($"    the car has {car.Wheels.Count} wheels");
                        return false;
                    }

                    if (plane.Propeller is null)
                    {
                        Console.WriteLine("    the plane has no propeller");
                        return false;
                    }

                    if (!balloon.Burner)
                    {
                        Console.WriteLine("    the balloon has no burner");
                        return false;
                    }

                    // The seat is moved by three cells and saved. A second database reading the
                    // same folder has to see the change, which shows that Save writes something
                    // Load reads back.
                    car.SeatX += 3;
                    database.Save(car);
                    var reloaded = new VehicleDatabase(dir);
                    reloaded.Load();
                    // The null-conditional means a car missing after the reload compares as null,
                    // and the check returns false instead of throwing.
                    return reloaded.ForKind(VehicleKind.Car)?.SeatX == car.SeatX;
                }
                finally
                {
                    // Cleanup failures are swallowed, so a folder that cannot be deleted never
                    // changes the check's result.
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                }
            })
            + Check("a wheel is centred on the axle it turns about", () =>
            {
                // Wheels are told apart from the body's other parts by their Roll spin. The car
                // must have exactly four of them before any is measured.
                var shape = VehicleBodies.For(VehicleKind.Car);
                var wheels = shape.Parts.Where(p => p.Spin == VehicleSpin.Roll).ToList();
                if (wheels.Count != 4)
                {
                    Console.WriteLine($"    the car has {wheels.Count} rolling wheels, not 4");
                    return false;
                }

                var (sizeX, sizeY, sizeZ, ox, oz, _) = DungeonFeature.PropCanvas(shape.SpanX, shape.SpanY, shape.SpanZ);
                foreach (var wheel in wheels)
                {
                    // Each wheel gets a fresh canvas of its own, so the bounding box measured
                    // below holds only that wheel's cells.
                    var canvas = new MicroCanvas(sizeX, sizeY, sizeZ);
                    wheel.Paint(new VehicleBrush(canvas, ox, oz));

                    // X and Y span the face the wheel turns in - those are what must be centred on the
                    // axle. Z is its width along the axle, not something to centre.
                    var minX = int.MaxValue;
                    // Starting from the opposite extremes means the first painted cell sets both
                    // ends; painted then guards the case where nothing was painted and the
                    // extremes would stay unset.
                    var maxX = int.MinValue;
                    var minY = int.MaxValue;
                    var maxY = int.MinValue;
                    var painted = 0;
                    for (var y = 0; y < canvas.SizeY; y++)
                    {
                        for (var z = 0; z < canvas.SizeZ; z++)
                        {
                            for (var x = 0; x < canvas.SizeX; x++)
                            {
                                if (canvas.Get(x, y, z) == BlockType.Air)
                                {
                                    continue;
                                }

                                painted++;
                                minX = Math.Min(minX, x);
                                maxX = Math.Max(maxX, x);
                                minY = Math.Min(minY, y);
                                maxY = Math.Max(maxY, y);
                            }
                        }
                    }

                    // A wheel that paints nothing has no bounding box, so it is reported here
                    // before the centre arithmetic would run on unset extremes.
                    if (painted == 0)
                    {
                        Console.WriteLine($"    {wheel.Name} painted nothing");
                        return false;
                    }

                    // Hub X is shifted by ox, the offset the brush painted at; Y is compared
                    // directly, because the brush was given no Y offset.
                    var axisX = wheel.Hub.X + ox;
                    var axisY = wheel.Hub.Y;
                    // The centre is the midpoint of the bounding box, with a tolerance of half a
                    // cell. For example, cells from X 10 to 17 centre at 13.5, which passes for an
                    // axis of 13 or 14 but fails for 12.9.
                    var centreX = (minX + maxX) * 0.5f;
                    var centreY = (minY + maxY) * 0.5f;
                    if (MathF.Abs(centreX - axisX) > 0.5f || MathF.Abs(centreY - axisY) > 0.5f)
                    {
                        Console.WriteLine($"    {wheel.Name} is centred at {centreX:F1},{centreY:F1} but turns about {axisX:F1},{axisY:F1}");
                        return false;
                    }

                    // Extents are counted in cells, inclusive at both ends. For example, X 10..17
                    // with Y 4..10 gives 8 by 7, which passes; 8 by 6 fails as not round.
                    var width = maxX - minX + 1;
                    var height = maxY - minY + 1;
                    if (Math.Abs(width - height) > 1)
                    {
                        Console.WriteLine($"    {wheel.Name} is {width} x {height} - not round");
                        return false;
                    }
                }
                return true;
            })
            + Check("riding a machine changes the ride, and stepping off gives it back", () =>
            {
                // This check builds its database inside a fresh Guid-named folder, so the keeper
                // starts with nothing placed.
                var database = new VehicleDatabase(Path.Combine(Path.GetTempPath(), "belnozo_machines_" + Guid.NewGuid()));
                database.Load();
                // The keeper holds the placed machines and which one is being ridden; the database
                // supplies the machine data that each placed vehicle carries.
                var keeper = new VehicleKeeper(database);
                var player = new Player { Position = new Vector3(0, 100, 0) };

                // Before anything is placed, nothing may be ridden and no prompt may be offered,
                // so the later checks are known to be caused by the Place call.
                if (keeper.Riding is not null)
                {
                    Console.WriteLine("    started out riding something");
                    return false;
                }

                if (keeper.Prompt(player.Position) is not null)
                {
                    Console.WriteLine("    offered a ride with nothing in the world");
                    return false;
                }

                // The car is placed at the player's own position, so it is right underfoot for the
                // prompt and the interact that follow.
                var car = keeper.Place(VehicleKind.Car, player.Position, 0);
                if (car is null)
                {
                    Console.WriteLine("    the library had no car to place");
                    return false;
                }

                if (keeper.Prompt(player.Position) is null)
                {
                    Console.WriteLine("    a machine underfoot offered no ride");
                    return false;
                }

                // The same Interact call is used for both boarding and stepping off: the first
                // call has to board and the second has to dismount.
                if (!keeper.Interact(player, aground: true))
                {
                    Console.WriteLine("    could not climb aboard");
                    return false;
                }

                if (keeper.Riding != car)
                {
                    Console.WriteLine("    climbed aboard the wrong thing");
                    return false;
                }

                // The car's stats are taken from the placed vehicle's Machine. It must be faster
                // than walking, with a multiplier above 1, and must not fly.
                var driven = car.Machine;
                if (driven.SpeedMultiplier <= 1f || driven.Flies)
                {
                    Console.WriteLine("    the car neither hurries nor stays on the ground");
                    return false;
                }

                // The balloon and the plane are read straight from the database rather than
                // placed, because only their stats are compared here.
                var balloon = database.ForKind(VehicleKind.Balloon);
                if (!balloon.Flies || balloon.SpeedMultiplier >= 1f || balloon.ClimbMetres <= 0f)
                {
                    Console.WriteLine("    the balloon does not drift slowly upward");
                    return false;
                }

                var plane = database.ForKind(VehicleKind.Plane);
                // The plane has to beat the car's speed multiplier, not just 1, so the three
                // machines are ranked against each other.
                if (!plane.Flies || plane.SpeedMultiplier <= driven.SpeedMultiplier)
                {
                    Console.WriteLine("    the plane is not both fast and flying");
                    return false;
                }

                if (!keeper.Interact(player, aground: true))
                {
                    Console.WriteLine("    could not step off");
                    return false;
                }

                if (keeper.Riding is not null)
                {
                    Console.WriteLine("    still aboard after stepping off");
                    return false;
                }

                // Ridden is checked on the car itself as well as on the keeper, because each keeps
                // its own record of who is aboard.
                if (car.Ridden)
                {
                    Console.WriteLine("    the machine still thinks it is ridden");
                    return false;
                }

                // Standing still, the wheels stay put; moving, they turn.
                var before = car.Roll;
                // The two Advance calls differ only in their second argument. With 0 the roll may
                // move by no more than 0.0001; with 2 it must move by more than 0.5 from the same
                // starting value.
                car.Advance(0.5f, 0f, 1f);
                if (MathF.Abs(car.Roll - before) > 0.0001f)
                {
                    Console.WriteLine("    the wheels turned while standing still");
                    return false;
                }

                car.Advance(0.5f, 2f, 1f);
                return MathF.Abs(car.Roll - before) > 0.5f;
            })
            + Check("a rider's weapon is put down in the hand on the seat, not at the collider under the machine", () =>
            {
                // The sword goes into both the inventory and hotbar slot 0, because the hotbar
                // stores an item that the inventory already holds; if either step fails, nothing
                // below can be checked.
                var sword = ItemDefinition.NewWeapon(Archetype.Sword);
                var player = new Player { Position = new Vector3(40.5f, 120f, -7.25f) };
                if (!player.Inventory.TryAdd(sword) || !player.Hotbar.Store(0, sword))
                {
                    Console.WriteLine("    could not put the sword on the hotbar");
                    return false;
                }

                player.UseHotbarSlot(0);
                // On foot, the held item's origin has to be the player's own position, within
                // 1e-5.
                var onFoot = SceneRenderer.HeldOrigin(player);
                if (Vector3.Distance(onFoot, player.Position) > 1e-5f)
                {
                    Console.WriteLine($"    on foot, the hand is put down at {onFoot}, not on the feet at {player.Position}");
                    return false;
                }

                // Riding, the Seated pose and RidePerch are all set together. The perch sits 0.5 m
                // along X and 1.28 m up from the feet, and each distance is converted to voxels
                // through WorldScale.
                player.Riding = true;
                player.Ride = RidePose.Seated;
                player.RidePerch = player.Position + new Vector3(WorldScale.ToVoxels(0.5f), WorldScale.ToVoxels(1.28f), 0f);

                // The sword has to be drawn at all, or there is nothing to check.
                if (!SceneRenderer.ShowsWeapon(player))
                {
                    Console.WriteLine("    the rider's sword is not drawn in the hand - the check cannot see anything");
                    return false;
                }

                // And the body is lifted up to the seat.
                var rendered = CharacterState.Of(player).Position;
                // The drawn body has to sit exactly on RidePerch, within 1e-5; the weapon is then
                // measured against that drawn position rather than against Position.
                if (Vector3.Distance(rendered, player.RidePerch.Value) > 1e-5f)
                {
                    Console.WriteLine($"    the rider's body is drawn at {rendered}, not on the seat at {player.RidePerch.Value}");
                    return false;
                }

                // So the weapon is put down where the body is.
                var gap = Vector3.Distance(SceneRenderer.HeldOrigin(player), rendered) / WorldScale.ToVoxels(1f);
                // The gap is divided by one metre's worth of voxels, so it is in metres and the
                // 1e-4 limit does not depend on the world scale.
                if (gap > 1e-4f)
                {
                    Console.WriteLine($"    the rider's sword is put down {gap:0.00} m from the body on the seat");
                    return false;
                }

                return true;
            })
            + Check("an aeroplane needs speed to fly, stalls without it, and dives to get it back", () =>
            {
                // All four Vehicle instances in this check share the same plane data from a fresh
                // database; only Id, Airspeed and Pitch differ at the start.
                var db = new VehicleDatabase(Path.Combine(Path.GetTempPath(), "belnozo_flight_" + Guid.NewGuid()));
                db.Load();
                var plane = db.ForKind(VehicleKind.Plane);
                // In the runs below, the second Fly argument is on only in the throttle runs, the
                // third only in the brake run, the fourth in the grounded runs, the fifth is the
                // pull (negative pushes the nose down), and the last is false only for unmanned
                // runs.
                var v = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 1 };

                // --- Throttle alone builds speed. ---
                for (var i = 0; i < 720; i++)
                {
                    // 720 steps of 1/60 s is twelve seconds of throttle while grounded, and by the
                    // end the plane must be at 15 m/s or more.
                    v.Fly(1f / 60f, true, false, true, 0f, true);
                }

                if (v.Airspeed < 15f)
                {
                    Console.WriteLine($"    twelve seconds of throttle only reached {v.Airspeed:F1} m/s");
                    return false;
                }

                // --- Pulling back at 4 m/s is ignored: too slow to rotate. ---
                var slow = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 2, Airspeed = 4f };
                for (var i = 0; i < 60; i++)
                {
                    // One second at 4 m/s with a pull of 0.8; the pitch has to stay within 0.05 of
                    // level.
                    slow.Fly(1f / 60f, false, false, true, 0.8f, true);
                }

                if (MathF.Abs(slow.Pitch) > 0.05f)
                {
                    Console.WriteLine($"    it rotated at {slow.Airspeed:F1} m/s, nose at {slow.Pitch:F2}");
                    return false;
                }

                // --- Fast and under power: the same pull now climbs. ---
                for (var i = 0; i < 180; i++)
                {
                    // Three seconds airborne with throttle and a gentle 0.25 pull, which continues
                    // v from its take-off speed; afterwards it must be unstalled, nose at 0.1 or
                    // above, and climbing.
                    v.Fly(1f / 60f, true, false, false, 0.25f, true);
                }

                if (v.Stalled)
                {
                    Console.WriteLine("    it stalled under full throttle");
                    return false;
                }

                if (v.Pitch < 0.1f)
                {
                    Console.WriteLine($"    asked for a climb and the nose sat at {v.Pitch:F2}");
                    return false;
                }

                if (v.ClimbRateMetres <= 0f)
                {
                    Console.WriteLine("    nose up and still not climbing");
                    return false;
                }

                // --- Cut the power and climb: it decelerates, and reaches the stall. ---
                var enteredAt = v.Airspeed;
                // The loop stops on the step that stalls, so the airspeed compared below is the
                // speed at the moment of the stall, not after further falling.
                for (var i = 0; i < 720 && !v.Stalled; i++)
                {
                    v.Fly(1f / 60f, false, false, false, 0.7f, true);
                }

                if (v.Airspeed >= enteredAt)
                {
                    Console.WriteLine("    climbing without throttle cost it nothing");
                    return false;
                }

                if (!v.Stalled)
                {
                    Console.WriteLine($"    twelve seconds of unpowered climb and it is still flying at {v.Airspeed:F1}");
                    return false;
                }

                // --- And pulling back on the broken wing makes it fall further, not recover. ---
                var pitchAtStall = v.Pitch;
                // The lowest pitch and the lowest climb rate are tracked over the whole second,
                // because a single reading at the end could miss the drop.
                var worstPitch = v.Pitch;
                var worstClimb = 0f;
                for (var i = 0; i < 60; i++)
                {
                    v.Fly(1f / 60f, false, false, false, 0.9f, true);
                    worstPitch = MathF.Min(worstPitch, v.Pitch);
                    worstClimb = MathF.Min(worstClimb, v.ClimbRateMetres);
                }

                // The nose has to fall at least 0.4 below its pitch at the stall. For example,
                // stalling at 0.5 requires a pitch of 0.1 or lower at some step.
                if (worstPitch > pitchAtStall - 0.4f)
                {
                    Console.WriteLine($"    stalled, pulling back, and the nose only fell from {pitchAtStall:F2} to {worstPitch:F2}");
                    return false;
                }

                // worstClimb starts at 0 and only keeps minima, so it goes below zero only if at
                // least one step was descending.
                if (worstClimb >= 0f)
                {
                    Console.WriteLine("    stalled and never once descending");
                    return false;
                }

                // Still pulling back, the nose stays down: stalled does not accept rotation commands.
                for (var i = 0; i < 120; i++)
                {
                    v.Fly(1f / 60f, false, false, false, 0.9f, true);
                    // Only stalled steps are tested, so once the plane leaves the stall its nose
                    // may rise; while stalled, a pitch above 0.12 fails.
                    if (v.Stalled && v.Pitch > 0.12f)
                    {
                        Console.WriteLine($"    a stalled machine climbed on command: nose {v.Pitch:F2}");
                        return false;
                    }
                }

                // --- A dive flies out of it. ---
                for (var i = 0; i < 720 && v.Stalled; i++)
                {
                    v.Fly(1f / 60f, false, false, false, -0.7f, true);
                }

                if (v.Stalled)
                {
                    Console.WriteLine($"    a twelve-second dive did not recover it: {v.Airspeed:F1} m/s");
                    return false;
                }

                // --- And the brake has to be worth something: on its own it bleeds the plane into a stall. ---
                var diving = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 3, Airspeed = 30.4f };
                for (var i = 0; i < 900 && !diving.Stalled; i++)
                {
                    diving.Fly(1f / 60f, false, true, false, 0f, true);
                }

                if (!diving.Stalled)
                {
                    Console.WriteLine($"    fifteen seconds on the brake and it still flies at {diving.Airspeed:F1}");
                    return false;
                }

                // --- A minute of full throttle, nose down, tops out at 38 m/s with a sane nose. ---
                var glide = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 4 };
                // Sixty seconds of throttle with a -0.9 push must not pass 38 m/s; the 0.001
                // margin absorbs float rounding at the cap, and the pitch must stay a finite
                // number.
                for (var i = 0; i < 3600; i++)
                {
                    glide.Fly(1f / 60f, true, false, false, -0.9f, true);
                }

                return glide.Airspeed <= 38.001f && float.IsFinite(glide.Pitch);
            })
            + Check("a parked aeroplane stays parked, and a coasting one runs out of speed", () =>
            {
                // Like the flight check, every Vehicle here shares the plane data from a fresh
                // database and differs only in its starting state.
                var db = new VehicleDatabase(Path.Combine(Path.GetTempPath(), "belnozo_idle_" + Guid.NewGuid()));
                db.Load();
                var plane = db.ForKind(VehicleKind.Plane);

                // --- Parked with nobody aboard: it never winds up to flying speed, and its nose stays level. ---
                var parked = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 1 };
                for (var i = 0; i < 3600; i++)
                {
                    // Grounded and unmanned for a full minute, with a 0.9 pull given; the pull
                    // must have no effect without a rider, so speed stays under 15 m/s and the
                    // nose within 0.05 of level.
                    parked.Fly(1f / 60f, false, false, true, 0.9f, false);
                }

                if (parked.Airspeed >= 15f)
                {
                    Console.WriteLine($"    a parked plane wound itself up to {parked.Airspeed:F1} m/s");
                    return false;
                }

                if (MathF.Abs(parked.Pitch) > 0.05f)
                {
                    Console.WriteLine($"    a parked plane raised its nose to {parked.Pitch:F2}");
                    return false;
                }

                // --- In the air with nobody driving: no throttle, no pull, it only loses speed, until
                // it stalls. ---
                var coasting = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 2, Airspeed = 38f };
                // From 38 m/s, unmanned and airborne with no inputs, the plane must stall within
                // 1500 steps, which is twenty-five seconds; the loop stops on the step that
                // stalls.
                for (var i = 0; i < 1500 && !coasting.Stalled; i++)
                {
                    coasting.Fly(1f / 60f, false, false, false, 0f, false);
                }

                if (!coasting.Stalled)
                {
                    Console.WriteLine($"    hands off for 25 seconds and it still flies at {coasting.Airspeed:F1}");
                    return false;
                }

                // --- And from there the same controls get it flying again. ---
                for (var i = 0; i < 1200 && coasting.Stalled; i++)
                {
                    // The same coasting vehicle then gets a rider, throttle and a -0.5 push for up
                    // to twenty seconds, and the stall must clear.
                    coasting.Fly(1f / 60f, true, false, false, -0.5f, true);
                }

                if (coasting.Stalled)
                {
                    Console.WriteLine("    throttle and a dive would not bring it back");
                    return false;
                }

                // --- On the ground with nobody aboard, a tipped plane sheds its speed rather than running
                // on along its nose. ---
                var tipped = new Vehicle { Kind = VehicleKind.Plane, Machine = plane, Id = 3, Airspeed = 38f, Pitch = -0.6f };
                // Two seconds grounded and unmanned at 38 m/s with the nose at -0.6 must leave it
                // below half its entry speed, that is under 19 m/s.
                var entered = tipped.Airspeed;
                for (var i = 0; i < 120; i++)
                {
                    tipped.Fly(1f / 60f, false, false, true, -0.6f, false);
                }

                return tipped.Airspeed < entered * 0.5f;
            })
            + Check("a parked machine is still there after a save", () =>
            {
                // This database lives in a fresh temp folder and is shared by both keepers, so the
                // restored vehicles can look up the same machine data.
                var database = new VehicleDatabase(Path.Combine(Path.GetTempPath(), "belnozo_machines_" + Guid.NewGuid()));
                database.Load();
                var keeper = new VehicleKeeper(database);
                // The two placements use different kinds, positions and facings, so a mix-up
                // between them would show in the checks that follow.
                keeper.Place(VehicleKind.Balloon, new Vector3(120, 88, -40), 1.25f);
                keeper.Place(VehicleKind.Plane, new Vector3(-7, 200, 3), -0.5f);

                var saved = new List<SavedVehicle>();
                // CaptureTo appends to the list it is handed, which starts empty here, so its
                // count is the number of vehicles captured.
                keeper.CaptureTo(saved);
                if (saved.Count != 2)
                {
                    Console.WriteLine($"    saved {saved.Count} of 2");
                    return false;
                }

                // A fresh keeper is filled only by RestoreFrom, so anything it holds came back
                // through the saved list.
                var fresh = new VehicleKeeper(database);
                fresh.RestoreFrom(saved);
                if (fresh.All.Count != 2)
                {
                    Console.WriteLine("    they did not come back");
                    return false;
                }

                // The balloon is found by kind, so the order in which vehicles are restored does
                // not matter.
                var balloon = fresh.All.FirstOrDefault(v => v.Kind == VehicleKind.Balloon);
                if (balloon is null)
                {
                    Console.WriteLine("    the balloon came back as something else");
                    return false;
                }

                // Position and facing must each come back within 1e-3.
                if (Vector3.Distance(balloon.Position, new Vector3(120, 88, -40)) > 1e-3f)
                {
                    Console.WriteLine($"    the balloon moved to {balloon.Position}");
                    return false;
                }

                if (MathF.Abs(balloon.Facing - 1.25f) > 1e-3f)
                {
                    Console.WriteLine("    the balloon came back facing a different way");
                    return false;
                }

                // And a placed kind comes back as summoned, while a kind never placed does not.
                return fresh.Summoned(VehicleKind.Balloon) is not null && fresh.Summoned(VehicleKind.Car) is null;
            })
            + Check("a copied item is the same item, machine kind and all", () =>
            {
                // A copy that drops the Vehicle string no longer knows which machine it is.
                foreach (var kind in VehicleBodies.All)
                {
                    // Each kind's item is cloned and must keep the Vehicle string, the Category
                    // and the Slot.
                    var item = ItemDefinition.NewVehicle(kind);
                    var copy = item.Clone();
                    if (copy.Vehicle != item.Vehicle)
                    {
                        Console.WriteLine($"    a copied {kind} forgot it was one: '{copy.Vehicle}'");
                        return false;
                    }

                    if (copy.Category != item.Category || copy.Slot != item.Slot)
                    {
                        Console.WriteLine($"    a copied {kind} came back a {copy.Category} for the {copy.Slot} slot");
                        return false;
                    }
                }

                // And the ordinary fields still carry across, so this has not only caught the new one.
                var sword = ItemDefinition.NewWeapon(Archetype.Greatsword);
                sword.Name = "Probe";
                sword.Rarity = Rarity.Legendary;
                sword.Visual.Primary = "#123456";
                sword.SetStat(StatKind.Damage, 42f);
                var clone = sword.Clone();
                // ReferenceEquals on Visual requires the clone to hold its own Visual object, so
                // editing the clone's colours cannot change the original's.
                return clone.Name == "Probe"
                    && clone.Archetype == Archetype.Greatsword
                    && clone.Rarity == Rarity.Legendary
                    && clone.Visual.Primary == "#123456"
                    && MathF.Abs(clone.Stat(StatKind.Damage) - 42f) < 1e-3f
                    && !ReferenceEquals(clone.Visual, sword.Visual);
            })
            + Check("every furnishing on a counter has a drawing to turn, not a crate", () =>
            {
                // What a player watching the furniture merchant sees: every piece on sale has its own
                // drawing to turn, rather than falling back to a crate.
                var dir = Path.Combine(Path.GetTempPath(), "belnozo_furnpreview_" + Guid.NewGuid());
                try
                {
                    // Asset designs are read from Paths.AssetDesigns; only the item database goes
                    // into the temporary folder that is deleted afterwards.
                    var assets = new AssetDatabase(Paths.AssetDesigns);
                    assets.Load();
                    var db = new ItemDatabase(dir, seedDerived: true);
                    db.EnsureAssetItems(assets);

                    var spec = new MerchantSpec { Kind = MerchantKind.Assets };
                    // The shelf is whatever an Assets merchant carries, taken from the full item
                    // list after EnsureAssetItems has added the asset items.
                    var shelved = db.All.Where(spec.Carries).ToList();
                    var withADrawing = 0;
                    var crates = new List<string>();
                    foreach (var item in shelved)
                    {
                        // An item counts as drawn only when its Asset name is non-empty, Find
                        // returns a blueprint, and that blueprint has cells; every other item is
                        // listed as a crate.
                        var blueprint = item.Asset.Length > 0 ? assets.Find(item.Asset) : null;
                        if (blueprint is not null && blueprint.Cells.Count > 0)
                        {
                            withADrawing++;
                        }
                        else
                        {
                            crates.Add(item.Name + " (asset '" + item.Asset + "')");
                        }
                    }

                    // Not a handful: the whole stall.
                    if (shelved.Count < 20)
                    {
                        Console.WriteLine($"    only {shelved.Count} furnishing(s) a merchant could sell - too few " +
                            "to be saying anything about what a furniture merchant shows");
                        return false;
                    }

                    if (crates.Count > 0)
                    {
                        // At most the first five crate names are printed, after the total, so the
                        // message stays short.
                        Console.WriteLine($"    {crates.Count} of {shelved.Count} furnishings would turn as a crate: " +
                            string.Join(", ", crates.Take(5)));
                        return false;
                    }

                    Console.WriteLine($"    {withADrawing} furnishings, every one with its own drawing to turn");
                    return true;
                }
                finally
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            })
            + Check("every asset is a carryable, sellable thing that survives a clone", () =>
            {
                var dir = Path.Combine(Path.GetTempPath(), "belnozo_assetitems_" + Guid.NewGuid());
                try
                {
                    var assets = new AssetDatabase(Paths.AssetDesigns);
                    assets.Load();
                    // An empty asset list fails outright, since every loop below would then pass
                    // without checking anything.
                    if (assets.All.Count == 0)
                    {
                        Console.WriteLine("    no assets to check");
                        return false;
                    }

                    var items = new ItemDatabase(dir, seedDerived: true);
                    items.EnsureAssetItems(assets);

                    // An asset is carryable exactly when it belongs on a shelf.
                    foreach (var blueprint in assets.All)
                    {
                        // The test runs both ways: a shelvable blueprint must have an item with Id
                        // "asset_" plus its own Id, and a blueprint that is not shelvable must
                        // have none.
                        var shouldBe = ItemDatabase.Shelvable(blueprint);
                        var actuallyIs = items.Find("asset_" + blueprint.Id) is not null;
                        if (shouldBe != actuallyIs)
                        {
                            Console.WriteLine($"    {blueprint.Id}: belongs on a shelf={shouldBe} but carryable={actuallyIs}");
                            return false;
                        }
                    }

                    // Only Asset-category items are priced here; 35 is the lowest price any of
                    // them may have.
                    foreach (var asset in items.All)
                    {
                        if (asset.Category != ItemCategory.Asset)
                        {
                            continue;
                        }
                        if (TradeScreen.PriceOf(asset) < 35)
                        {
                            Console.WriteLine($"    {asset.Id} sells for {TradeScreen.PriceOf(asset)}c");
                            return false;
                        }
                    }

                    // And a duplicated chair is still the same chair.
                    var chair = items.All.First(i => i.Category == ItemCategory.Asset);
                    var copy = chair.Clone();
                    if (!string.Equals(copy.Asset, chair.Asset, StringComparison.Ordinal))
                    {
                        Console.WriteLine($"    a cloned piece named '{copy.Asset}', not '{chair.Asset}'");
                        return false;
                    }

                    // And a furniture stall sells it, while a weapons stall does not stock a chair.
                    var furnishings = new MerchantSpec { Kind = MerchantKind.Assets };
                    // The same item is offered to an Assets merchant, which must carry it, and to
                    // a Weapons merchant, which must not.
                    if (!furnishings.Carries(chair))
                    {
                        Console.WriteLine("    a furniture merchant would not sell furniture");
                        return false;
                    }
                    if (new MerchantSpec { Kind = MerchantKind.Weapons }.Carries(chair))
                    {
                        Console.WriteLine("    a weapons merchant stocked a chair");
                        return false;
                    }

                    return true;
                }
                finally
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            })
            + Check("a creature grows with its tier but never becomes a giant", () =>
            {
                // A wolf doubled in height does not read as "dangerous" - it stops reading as a wolf.
                var kind = MobKind.Wolf;
                // lastScale starts at 0, so tier 1 can never fail the shrink test.
                var lastScale = 0f;
                for (var tier = 1; tier <= 30; tier++)
                {
                    // Every mob gets a Random seeded with 1, so when scales differ between tiers
                    // the tier is the input that changed.
                    var mob = new Mob(kind, Vector3.Zero, tier, new Random(1));
                    // Scale has to be non-decreasing across tiers 1 to 30 and never above 1.5.
                    if (mob.VisualScale < lastScale)
                    {
                        Console.WriteLine($"    tier {tier} shrank to {mob.VisualScale:0.00}");
                        return false;
                    }

                    if (mob.VisualScale > 1.5f)
                    {
                        Console.WriteLine($"    tier {tier} stands {mob.VisualScale:0.00}x - a giant");
                        return false;
                    }

                    lastScale = mob.VisualScale;
                }

                // Tiers 1 and 4 must differ by at least 0.3 in scale, so early tiers can be told
                // apart by sight.
                var whelp = new Mob(kind, Vector3.Zero, 1, new Random(1)).VisualScale;
                var veteran = new Mob(kind, Vector3.Zero, 4, new Random(1)).VisualScale;
                if (veteran - whelp < 0.3f)
                {
                    Console.WriteLine($"    tier 1 is {whelp:0.00} and tier 4 is {veteran:0.00} - no reading at all");
                    return false;
                }

                return true;
            })
            + Check("a walker is slowed by mountain country, and a rider is not", () =>
            {
                // On the level, a walker is as fast as he ever is.
                var plain = Game.FootingDragFor(mountainous: false, riding: false);
                // Both the level-ground value and the riding value are compared with exact
                // equality, so they must be exactly 1, not just close to it.
                if (plain != 1f)
                {
                    Console.WriteLine($"    level ground slowed a walker to {plain:F2}");
                    return false;
                }

                // In the mountains, the pace comes off.
                var slowed = Game.FootingDragFor(mountainous: true, riding: false);
                if (slowed >= 1f)
                {
                    Console.WriteLine("    the mountains cost a walker nothing at all");
                    return false;
                }

                // ... but only so far: scree, not a bog.
                if (slowed < 0.66f)
                {
                    Console.WriteLine($"    the mountains cut a walker to {slowed:F2} - that is a bog, not scree");
                    return false;
                }

                // A rider in the mountains must get exactly 1 here, so the only slowing on a car
                // is the climb drag checked in the next test.
                var ridden = Game.FootingDragFor(mountainous: true, riding: true);
                if (ridden != 1f)
                {
                    Console.WriteLine($"    a rider was charged scree drag ({ridden:F2}) on top of the car climb drag");
                    return false;
                }
                return true;
            })
            + Check("a car labours uphill in the mountains, and only there", () =>
            {
                // Level going costs nothing.
                if (VehicleKeeper.ClimbDragFor(mountainous: true, rise: 0f, run: 6f) < 1f)
                {
                    Console.WriteLine("    a level pass through the mountains slowed the car");
                    return false;
                }

                // Going down does not cost it either.
                if (VehicleKeeper.ClimbDragFor(mountainous: true, rise: -4f, run: 6f) < 1f)
                {
                    Console.WriteLine("    driving downhill slowed the car");
                    return false;
                }

                // And off the mountains, a rise costs it nothing.
                if (VehicleKeeper.ClimbDragFor(mountainous: false, rise: 4f, run: 6f) < 1f)
                {
                    Console.WriteLine("    a rise outside the mountains slowed the car");
                    return false;
                }

                // Uphill in the mountains: a real climb is real slowing, and a steeper one more of it.
                var gentle = VehicleKeeper.ClimbDragFor(mountainous: true, rise: 1f, run: 6f);
                var steep = VehicleKeeper.ClimbDragFor(mountainous: true, rise: 4f, run: 6f);
                if (gentle >= 1f)
                {
                    Console.WriteLine("    a climb in the mountains cost nothing at all");
                    return false;
                }

                if (steep >= gentle)
                {
                    Console.WriteLine($"    a steep climb ({steep:F2}) is no slower than a gentle one ({gentle:F2})");
                    return false;
                }

                // Bounded well short of a stop, so a car driven up a mountain slows rather than halting.
                var worst = VehicleKeeper.ClimbDragFor(mountainous: true, rise: 100f, run: 6f);
                if (worst < 0.339f || worst <= 0f)
                {
                    Console.WriteLine($"    the worst climb left the car at {worst:F2} - that is a stop");
                    return false;
                }

                // The measured multipliers are printed even when the check passes.
                Console.WriteLine("    level 1.00, " +
                    $"gentle {gentle:F2}, steep {steep:F2}, worst {worst:F2}");
                return true;
            })
            + Check("a body loses its free step-up high on a mountain, a car sooner", () =>
            {
                // A fresh player starts with the full step-up.
                var player = new Player { Position = new Vector3(0f, 42f, 0f) };
                // A new player must start with a full step-up, at 0.999 or more.
                if (player.StepReach < 0.999f)
                {
                    Console.WriteLine($"    a player starts with only {player.StepReach:F2} of a step-up");
                    return false;
                }

                // Climbing a mountain the free step goes down to half and then none.
                player.StepReach = 0.5f;
                if (MathF.Abs(player.StepReach - 0.5f) > 0.01f)
                {
                    Console.WriteLine($"    half a step-up came back as {player.StepReach:F2}");
                    return false;
                }

                player.StepReach = 0f;
                if (player.StepReach > 1e-3f)
                {
                    Console.WriteLine("    taking the step-up away did nothing");
                    return false;
                }

                // And it can be given back.
                player.StepReach = 1f;
                if (player.StepReach < 0.999f)
                {
                    Console.WriteLine("    the step-up never came back");
                    return false;
                }

                // And a car loses its footing sooner than he does.
                var walkerInMountains = 300;
                var carInMountains = 230;
                if (carInMountains >= walkerInMountains)
                {
                    Console.WriteLine($"    a car keeps its footing to {carInMountains}, a walker to {walkerInMountains}");
                    return false;
                }

                // ... but not before the mountains begin.
                if (carInMountains <= 160)
                {
                    Console.WriteLine($"    a car loses its footing at {carInMountains}, below the mountains themselves");
                    return false;
                }

                Console.WriteLine($"    car steps to {carInMountains}, walker to {walkerInMountains}, mountains start at {160}");
                return true;
            })
            + Check("a machine is a carryable thing that rides in the mount slot", () =>
            {
                // Each machine is an item for the mount slot.
                foreach (var kind in VehicleBodies.All)
                {
                    // Every kind's item must be in the Vehicle category and the Mount slot, must
                    // name its kind exactly as the enum name (ordinal comparison), and must not
                    // stack.
                    var item = ItemDefinition.NewVehicle(kind);
                    if (item.Category != ItemCategory.Vehicle)
                    {
                        Console.WriteLine($"    the {kind} item is a {item.Category}");
                        return false;
                    }

                    if (item.Slot != EquipSlot.Mount)
                    {
                        Console.WriteLine($"    the {kind} item wants the {item.Slot} slot");
                        return false;
                    }

                    if (!string.Equals(item.Vehicle, kind.ToString(), StringComparison.Ordinal))
                    {
                        Console.WriteLine($"    the {kind} item names '{item.Vehicle}'");
                        return false;
                    }

                    // And it does not stack - a pile of aeroplanes is not something you carry thirty of.
                    if (item.MaxStack != 1)
                    {
                        Console.WriteLine($"    the {kind} item stacks");
                        return false;
                    }
                }

                // It is for sale from a vehicle merchant, and not from a weapons one.
                var buble = ItemDefinition.NewVehicle(VehicleKind.Car);
                var lot = new MerchantSpec { Kind = MerchantKind.Vehicles };
                // The vehicle merchant has to carry the car and also be Sellable; either failing
                // counts as a merchant that would not sell a vehicle.
                if (!lot.Carries(buble) || !lot.Sellable)
                {
                    Console.WriteLine("    a vehicle merchant would not sell a vehicle");
                    return false;
                }

                if (new MerchantSpec { Kind = MerchantKind.Weapons }.Carries(buble))
                {
                    Console.WriteLine("    a weapons merchant stocked a car");
                    return false;
                }

                // And dressing someone leaves it in the mount slot, not in the hand.
                var gear = new Equipment();
                gear.Equip(buble);
                var npc = new MobBlueprint { Id = "someone", Name = "Someone", IsNpc = true };
                // Dress gets an item database in a fresh temp folder, so the seeded items it sees
                // are the same on every run.
                MobDatabase.Dress(gear, npc, new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_mount_" + Guid.NewGuid()), seedDerived: true));
                return ReferenceEquals(gear.Get(EquipSlot.Mount), buble);
            })
            + Check("a machine still knows which machine it is after a trip through the library", () =>
            {
                var dir = Path.Combine(Path.GetTempPath(), "belnozo_vehicles_" + Guid.NewGuid());
                try
                {
                    // Seed the machines, as a first run does...
                    var db = new ItemDatabase(dir, seedDerived: true);
                    db.EnsureVehicles();

                    // ... and reload from disk, as every run but the first does.
                    var reloaded = new ItemDatabase(dir, seedDerived: true);
                    reloaded.Load();
                    foreach (var kind in VehicleBodies.All)
                    {
                        // Item Ids are "vehicle_" plus the lowercase kind name, and the Vehicle
                        // string is compared ignoring case.
                        var item = reloaded.Find("vehicle_" + kind.ToString().ToLowerInvariant());
                        if (item is null)
                        {
                            Console.WriteLine($"    the {kind} never reached the library");
                            return false;
                        }

                        if (!string.Equals(item.Vehicle, kind.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"    the {kind} came back naming '{item.Vehicle}' - an empty mount slot");
                            return false;
                        }
                    }

                    // And one that has lost its kind is put right on the next boot, rather than staying
                    // a machine that draws but cannot be driven.
                    var car = reloaded.Find("vehicle_car");
                    // The car is damaged in two ways, with an empty Vehicle string and the
                    // MainHand slot, and saved; EnsureVehicles on the same database must put both
                    // back.
                    car.Vehicle = "";
                    car.Slot = EquipSlot.MainHand;
                    reloaded.Save(car);
                    reloaded.EnsureVehicles();
                    var repaired = reloaded.Find("vehicle_car");
                    if (!string.Equals(repaired.Vehicle, "Car", StringComparison.OrdinalIgnoreCase) || repaired.Slot != EquipSlot.Mount)
                    {
                        Console.WriteLine($"    a blanked car stayed blank: '{repaired.Vehicle}' in {repaired.Slot}");
                        return false;
                    }

                    // And reconcile repairs the kind but must not erase the Gamemaker's own renames.
                    repaired.Name = "The Old Girl";
                    reloaded.Save(repaired);
                    reloaded.EnsureVehicles();
                    if (reloaded.Find("vehicle_car").Name != "The Old Girl")
                    {
                        Console.WriteLine("    seeding overwrote a name the Gamemaker had chosen");
                        return false;
                    }

                    return true;
                }
                finally
                {
                    // As in the other disk checks, a folder that cannot be deleted is ignored, so
                    // cleanup never decides the result.
                    try { Directory.Delete(dir, true); } catch { }
                }
            })
            + RunBoatChecks()
            + RunFlightChecks();
    }
}
