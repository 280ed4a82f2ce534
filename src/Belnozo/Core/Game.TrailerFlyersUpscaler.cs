using Belnozo.World.Features;
using System.Runtime.InteropServices;
using System.Numerics;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Core;
using Belnozo.Rendering;
using static Belnozo.Core.Quests;
using Belnozo.Core.Intro;
using Belnozo.Core.Trailer;
using Belnozo.Rendering.Upscale;
using Belnozo.World.Homesteads;
using Belnozo;
using Silk.NET.Maths;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Pins a layout that has a drafter's office onto the nearest village within four cells of
    /// (x, z) that is not in the sky and is not the story's town or smithy, and returns that
    /// village. Null when no office layout is known or no such village is near.
    /// </summary>
    private static SettlementSite? PinADraftersVillage(TerrainGenerator generator, SaveData save,
        int x, int z, string id)
    {
        // The first listed office layout that resolves is used; if none resolves there is nothing
        // to pin and no village is touched.
        var office = OfficeLayouts.Select(SettlementLayouts.ById).FirstOrDefault(l => l is not null);
        if (office is null)
        {
            return null;
        }
        // The story's town and smithy are never repinned, so their layouts stay as the story
        // expects.
        var keep = new List<(int X, int Z)>();
        if (save.StoryTown is { } town)
        {
            keep.Add((town.X, town.Z));
            keep.Add((town.SmithX, town.SmithZ));
        }
        var cell = FeaturePlanner.CellOf(x);
        var row = FeaturePlanner.CellOf(z);
        SettlementSite? nearest = null;
        var nearestSq = float.MaxValue;
        for (var dz = -4; dz <= 4; dz++)
        {
            for (var dx = -4; dx <= 4; dx++)
            {
                if (generator.Settlements.In(cell + dx, row + dz) is not { IsSky: false } candidate
                    || Kept(candidate, keep))
                {
                    continue;
                }
                // Squared distance in float, with the first factor cast, so large coordinates
                // cannot overflow int.
                var sq = (candidate.X - x) * (float)(candidate.X - x)
                    + (float)(candidate.Z - z) * (candidate.Z - z);
                if (sq < nearestSq)
                {
                    nearest = candidate;
                    nearestSq = sq;
                }
            }
        }
        if (nearest is not { } site)
        {
            return null;
        }
        // The pinned key is per office layout, so repeated calls reuse the same key.
        var key = "trailer-drafters:" + office.Id;
        // A copy is registered so the pinned layout is separate from the shared one.
        SettlementLayouts.RegisterPinned(key, office.Copy());
        generator.Settlements.PinLayout(site.X, site.Z, 40, key);
        Console.WriteLine($"Trailer {id}: no village near is drawn with a drafter's office - "
            + $"{site.Name} is built from '{office.Name}', which has one.");
        // The site is looked up again after pinning so the returned one reflects the new layout;
        // the old site is the fallback.
        return generator.Settlements.Nearest(site.X, site.Z, 6) ?? site;
    }

    /// <summary>
    /// The nearest village whose layout has a drafter's office, searching outward ring by ring
    /// up to <paramref name="rings"/> cells; the sky's villages are left out.
    /// </summary>
    private static SettlementSite? NearestDrafters(TerrainGenerator generator, int x, int z, int rings = 12)
    {
        var cell = FeaturePlanner.CellOf(x);
        var row = FeaturePlanner.CellOf(z);
        for (var r = 0; r <= rings; r++)
        {
            SettlementSite? nearest = null;
            var nearestSq = float.MaxValue;
            for (var dz = -r; dz <= r; dz++)
            {
                for (var dx = -r; dx <= r; dx++)
                {
                    // Only cells on ring r are checked, so each ring examines just its new border
                    // and the closest ring with a match ends the search.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r)
                    {
                        continue;
                    }
                    if (generator.Settlements.In(cell + dx, row + dz) is not { IsSky: false } site)
                    {
                        continue;
                    }
                    var layout = SettlementLayouts.LayoutOf(site);
                    if (layout is null || !layout.Buildings.Any(b =>
                            b.Structure.Equals(DrafterOffices.Structure, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    var sq = (site.X - x) * (float)(site.X - x) + (float)(site.Z - z) * (site.Z - z);
                    if (sq < nearestSq)
                    {
                        nearest = site;
                        nearestSq = sq;
                    }
                }
            }
            // Returning at the first ring with any match means a nearer village on a farther ring
            // in true distance can be passed over.
            if (nearest is not null)
            {
                return nearest;
            }
        }
        return null;
    }

    /// <summary>
    /// Dismisses every flyer's pilot and removes the flyers' machines, so the next trip puts
    /// them out afresh.
    /// </summary>
    private void ClearTheFlyers()
    {
        foreach (var flyer in _flyers)
        {
            // A pilot already gone from the mob list is not dismissed again.
            if (flyer.Pilot is { } pilot && _entities.Mobs.Contains(pilot))
            {
                _entities.Dismiss(pilot);
            }
            _vehicles.Remove(flyer.Machine);
        }
        _flyers.Clear();
        // Cleared so the next trip puts its flyers out afresh.
        _flyersOut = false;
    }

    /// <summary>
    /// Puts the trip's flyers out once, then flies them on each tick and sounds them.
    /// </summary>
    private void TickTrailerFlyers(TrailerScene scene, float dt)
    {
        if (scene.Flyers.Count == 0)
        {
            return;
        }
        // Flyers go out only when the player rides something or the trip was staged from
        // start_position alone; otherwise the tick waits and tries again next frame.
        if (!_flyersOut)
        {
            var facing = MathF.Atan2(_camera.FlatForward.Z, _camera.FlatForward.X);
            if (_vehicles.Riding is { } mine)
            {
                PutOutTheFlyers(scene.Flyers, mine.Position, facing);
            }
            else if (scene.Start is null && _trailerStaged)
            {
                // A trip staged away from anything - start_position alone - flies the world
                // from the spot it made, so an aerial start is an aerial start and not only
                // one for a player already standing on something.
                PutOutTheFlyers(scene.Flyers, _player.Position, facing);
            }
            // The frame that puts flyers out does not also fly them, so they start exactly where
            // they were placed.
            return;
        }
        foreach (var flyer in _flyers)
        {
            FlyOn(flyer, dt);
        }
        SoundTheFlyers();
    }

    /// <summary>
    /// Every flyer goes out relative to the given position and facing - ahead, to the side and
    /// up - or on an orbit around the trip's focus, and each named pilot is given his machine's
    /// seat. A flyer whose machine is missing from the library stays home, and says so.
    /// </summary>
    private void PutOutTheFlyers(List<TrailerFlyer> wanted, Vector3 from, float facing)
    {
        // Set before the loop, so flyers whose machines are missing are never retried on later
        // ticks.
        _flyersOut = true;
        var forward = new Vector3(MathF.Cos(facing), 0, MathF.Sin(facing));
        var right = new Vector3(-MathF.Sin(facing), 0, MathF.Cos(facing));
        foreach (var flyer in wanted)
        {
            var blueprint = _machines.ForKind(flyer.Kind);
            if (blueprint is null)
            {
                Console.WriteLine($"Trailer: no {flyer.Kind} in the machine library - that flyer stays home.");
                continue;
            }
            var at = from + forward * WorldScale.ToVoxels(flyer.Ahead)
                    + right * WorldScale.ToVoxels(flyer.Side)
                    + Vector3.UnitY * WorldScale.ToVoxels(flyer.Rise);
            var course = facing + flyer.Heading;
            var orbiting = flyer.Orbit > 0;
            var centre = Vector3.Zero;
            var radius = 0f;
            var angle = 0f;
            var spin = 0f;
            if (orbiting)
            {
                // The orbit is about the trip's focus, or the point ahead of the start when
                // there is none, and the flyer starts on it at the angle of the start plus
                // its own offset.
                centre = _trailerFocus is { } focus
                    ? focus
                    : from + forward * WorldScale.ToVoxels(flyer.Ahead);
                radius = (_trailerFocus is { } set ? _trailerFocusRadius : 0f)
                       + WorldScale.ToVoxels(flyer.Orbit);
                angle = MathF.Atan2(from.Z - centre.Z, from.X - centre.X)
                      + flyer.Angle * MathF.PI / 180f;
                // Angular speed is linear speed over radius; the radius is floored at 1 so a
                // zero-radius orbit cannot divide by zero.
                spin = WorldScale.ToVoxels(flyer.Speed) / MathF.Max(1f, radius)
                     * (flyer.Clockwise ? -1f : 1f);
                at = new Vector3(centre.X + radius * MathF.Cos(angle),
                                 centre.Y + WorldScale.ToVoxels(flyer.Rise),
                                 centre.Z + radius * MathF.Sin(angle));
                // Counter-clockwise around a point the course is the angle advanced
                // a quarter turn, and the spin's sign flips it the other way.
                course = angle + MathF.Sign(spin) * MathF.PI / 2;
            }
            var vehicle = _vehicles.Place(blueprint, at, course, true);
            if (vehicle is null)
            {
                continue;
            }
            // No gust may knock a photographed flyer about: the pass the trailer sets is
            // the pass it gets, the same in every run.
            vehicle.GustPushes = false;
            vehicle.FarSeen = true;
            // A plane's prop has to turn from the first frame on, the instant a pilot is
            // given it.
            vehicle.Throttle = flyer.Kind == VehicleKind.Plane ? 0.8f : WorldBossNameUnder;
            vehicle.Airspeed = flyer.Kind == VehicleKind.Plane ? flyer.Speed : 0f;
            var put = new Flyer
            {
                Machine = vehicle,
                Course = course,
                Speed = flyer.Speed,
                Weave = MathF.Max(0f, flyer.Weave),
                Period = MathF.Max(1f, flyer.WeavePeriod),
                Clock = _flyers.Count * 1.7f,
                Orbiting = orbiting,
                Centre = centre,
                Radius = radius,
                Angle = angle,
                Spin = spin,
            };
            // The pilot is spawned before the flyer is listed and seated at once, so he is aboard
            // from the first frame.
            put.Pilot = SpawnFlyerPilot(flyer.Pilot, at, course);
            _flyers.Add(put);
            SeatThePilot(put);
        }
        Console.WriteLine($"Trailer: {_flyers.Count(f => f.Machine.Kind == VehicleKind.Plane)} aeroplane(s) and "
            + $"{_flyers.Count(f => f.Machine.Kind == VehicleKind.Balloon)} balloon(s) out in the sky ahead"
            + $"{(_flyers.Any(f => f.Pilot is null) ? " (some with nobody aboard)" : "")}.");
    }

    /// <summary>
    /// Flies one flyer a step: along its course, with the settled weave drawn around it - or,
    /// for the orbit, on the circle it is flying - climbing when ground rises ahead. An
    /// aeroplane pitches, banks into its turn and spins its prop; a balloon just goes.
    /// </summary>
    private void FlyOn(Flyer flyer, float dt)
    {
        var vehicle = flyer.Machine;
        var plane = vehicle.Kind == VehicleKind.Plane;
        flyer.Clock += dt;
        float course;
        if (flyer.Orbiting)
        {
            // The angle is kept within one turn either side of zero so it never grows without
            // bound over a long trip.
            flyer.Angle = MathF.IEEERemainder(flyer.Angle + flyer.Spin * dt, MathF.PI * 2);
            course = flyer.Angle + MathF.Sign(flyer.Spin) * MathF.PI / 2;
            flyer.Turn = flyer.Spin;
        }
        else
        {
            var phase = flyer.Clock * MathF.PI * 2 / flyer.Period;
            course = flyer.Course + flyer.Weave * MathF.Sin(phase);
            // The turn rate is the time derivative of the weaving course, used below to bank into
            // the weave.
            flyer.Turn = flyer.Weave * MathF.PI * 2 / flyer.Period * MathF.Cos(phase);
        }
        vehicle.Facing = course;
        var forward = new Vector3(MathF.Cos(course), 0, MathF.Sin(course));
        var rising = SolidAhead(vehicle.Position, forward,
            plane ? 40f : 15f,
            plane ? 5f : 8f);
        var climb = rising ? (plane ? 9f : 3f) : 0f;
        if (flyer.Orbiting)
        {
            // Held on the circle at its current height, and raised only by ground in its path.
            var held = new Vector3(flyer.Centre.X + flyer.Radius * MathF.Cos(flyer.Angle),
                vehicle.Position.Y, flyer.Centre.Z + flyer.Radius * MathF.Sin(flyer.Angle));
            // The orbit's height is never pulled back down; climbing over ground keeps the new
            // height on later laps.
            vehicle.Position = held + Vector3.UnitY * (WorldScale.ToVoxels(climb) * dt);
        }
        else
        {
            vehicle.Position += forward * (WorldScale.ToVoxels(flyer.Speed) * dt)
                              + Vector3.UnitY * (WorldScale.ToVoxels(climb) * dt);
        }
        // The airframe's pitch and bank are only ever derived from the flight, never stored
        // by the trip.
        var ease = 1 - MathF.Exp(-4.2f * dt);
        if (plane)
        {
            vehicle.Pitch += ((rising ? WorldBossNameUnder : 0f) - vehicle.Pitch) * ease;
            var bank = flyer.Orbiting
                ? Math.Clamp(MathF.Atan(flyer.Speed * flyer.Turn / 9.8f), -0.55f, 0.55f)
                : Math.Clamp(flyer.Turn * WorldBossNameUnder, GravesLookDown, WorldBossNameUnder);
            vehicle.Bank += (bank - vehicle.Bank) * ease;
            vehicle.Whirl = MathF.IEEERemainder(vehicle.Whirl + (6f
                + ThrowFromMetres * vehicle.Throttle) * dt, MathF.PI * 2);
        }
        SeatThePilot(flyer);
    }

    /// <summary>
    /// Whether solid ground lies along `forward` within `metres` of the feet, from two metres
    /// below them to `above` metres over them - sampled every four metres along the way and
    /// every second block up.
    /// </summary>
    private bool SolidAhead(in Vector3 feet, in Vector3 forward, float metres, float above)
    {
        var ahead = WorldScale.ToVoxels(metres);
        var step = WorldScale.ToVoxels(4f);
        // Ground is checked from two metres below the feet, so terrain just under a low flyer
        // counts as ahead.
        var low = (int)MathF.Floor(feet.Y - WorldScale.ToVoxels(2f));
        var high = (int)MathF.Floor(feet.Y + WorldScale.ToVoxels(above));
        for (var s = step; s <= ahead; s += step)
        {
            var p = feet + forward * s;
            var px = (int)MathF.Floor(p.X);
            var pz = (int)MathF.Floor(p.Z);
            // Every second block is sampled, so a single-block-thick layer can be missed.
            for (var y = low; y <= high; y += 2)
            {
                if (_world.GetBlock(px, y, pz) != 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The nearest four aeroplanes hum - looped and mixed in per frame - and the rest are
    /// silenced.
    /// </summary>
    private void SoundTheFlyers()
    {
        var eye = _camera.Position;
        var heard = 0;
        foreach (var flyer in _flyers
            .Where(f => f.Machine.Kind == VehicleKind.Plane)
            .OrderBy(f => Vector3.DistanceSquared(f.Machine.Position, eye)))
        {
            var vehicle = flyer.Machine;
            // The list is sorted nearest first, so the count keeps the four closest planes looping
            // and stops the rest.
            if (heard++ < 4)
            {
                Sfx.Loop(vehicle.SoundHandle, vehicle.Machine.LoopSound, vehicle.Position,
                    0.55f + vehicle.Throttle * GrabBegins, 1f + vehicle.Throttle * 0.35f);
            }
            else
            {
                Sfx.StopLoop(vehicle.SoundHandle);
            }
        }
    }

    /// <summary>
    /// Spawns the pilot from the named design, falling back to Wren's - scripted, spared and
    /// pinned in place. Null when neither design resolves.
    /// </summary>
    private Mob? SpawnFlyerPilot(string design, Vector3 at, float facing)
    {
        // The named design is tried first and Wren's second; a candidate is used only when both
        // its design and its kind resolve.
        foreach (var candidate in new[] { design, "wren" })
        {
            if (_mobDatabase.Find(candidate) is not { } blueprint
                || _entities.ResolveNamed(candidate) is not { } kind)
            {
                continue;
            }
            var mob = _entities.SpawnAt(kind, at, 1, persistent: true);
            _entities.ApplyDesign(mob, blueprint);
            mob.Scripted = true;
            mob.Spared = true;
            mob.Pinned = true;
            mob.Facing = facing;
            return mob;
        }
        return null;
    }

    /// <summary>
    /// Sits the pilot on his machine's seat, seated or standing as the machine is ridden, and
    /// turns him with the machine.
    /// </summary>
    private void SeatThePilot(Flyer flyer)
    {
        // With no scene yet there is no seated-feet pose to place the pilot by, so he is left
        // where he is.
        if (flyer.Pilot is not { } pilot || _scene is not {} drawn)
        {
            return;
        }
        var vehicle = flyer.Machine;
        var mount = OnMachine(vehicle, new Vector3(vehicle.Machine.SeatX, vehicle.Machine.SeatY,
                                                   vehicle.Machine.SeatZ));
        var seated = VehicleBodies.RidePoseFor(vehicle.Kind) == RidePose.Seated;
        pilot.Pinned = true;
        pilot.Halt();
        pilot.Seated = seated;
        pilot.PlaceFeet(seated ? drawn.SeatedFeet(pilot, mount) : mount);
        pilot.Facing = vehicle.Facing;
    }

    /// <summary>
    /// Removes the boat ahead and dismisses its rider - a vehicle belongs to the trip that put
    /// it out, so the rider goes too.
    /// </summary>
    private void ClearTheLead()
    {
        if (_leadRider is { } rider && _entities.Mobs.Contains(rider))
        {
            _entities.Dismiss(rider);
        }
        if (_leadBoat is { } boat)
        {
            _vehicles.Remove(boat);
        }
        _leadRider = null;
        _leadBoat = null;
    }

    /// <summary>
    /// Puts the boat ahead out once the player rides a boat, then moves it along its facing at
    /// the speed the trailer chose while there is water ahead, slowing to a stop where there is
    /// none, and lets the water carry it like any other boat.
    /// </summary>
    private void TickTrailerLead(TrailerScene scene, float dt)
    {
        var wanted = scene.Lead;
        if (wanted is null)
        {
            return;
        }
        if (_leadBoat is null)
        {
            // Out once the player rides a boat - and not before.
            if (_vehicles.Riding is { Kind: VehicleKind.Boat } mine)
            {
                PutOutTheLead(wanted, mine);
            }
            return;
        }
        var boat = _leadBoat;
        // The boat moves along its own facing only; the water then carries it.
        var heading = new Vector3(MathF.Cos(boat.Facing), 0, MathF.Sin(boat.Facing));
        var step = WorldScale.ToVoxels(wanted.Speed) * dt;
        var target = boat.Position + heading * step;
        // Water is tested six metres beyond the next position, so the boat starts slowing before
        // it reaches the shore.
        var floats = BoatWater.AfloatAt(_world, target + heading * WorldScale.ToVoxels(6f));
        // Without water ahead headway drains at 4 m/s per second down to zero, so a boat at 12 m/s
        // stops in 3 s.
        var headway = floats ? wanted.Speed : MathF.Max(0f, boat.Headway - 4f * dt);
        if (!floats)
        {
            step = WorldScale.ToVoxels(headway) * dt;
        }
        boat.Position += heading * step;
        boat.Headway = headway;
        // Always kept afloat and off the ground, so the carrying step never beaches the lead boat.
        boat.Afloat = true;
        boat.Aground = false;
        _vehicles.Carry(boat, dt, step);
        SeatTheLeadRider(boat);
    }

    /// <summary>
    /// Places the boat ahead the trailer's distance in front of the player's boat, level with
    /// it, with Wren aboard where he can be spawned. No open water there and it waits, and
    /// says so.
    /// </summary>
    private void PutOutTheLead(TrailerLead lead, Vehicle mine)
    {
        var forward = new Vector3(MathF.Cos(mine.Facing), 0, MathF.Sin(mine.Facing));
        var at = mine.Position + forward * WorldScale.ToVoxels(lead.Metres);
        // Levelled with the player's boat so the water test is made at the player's height.
        at.Y = mine.Position.Y;
        if (!BoatWater.AfloatAt(_world, at))
        {
            Console.WriteLine($"Trailer: no open water {lead.Metres:F0} m ahead of the captain's "
                + $"boat for the boat ahead - it waits.");
            return;
        }
        var blueprint = _machines.ForKind(VehicleKind.Boat);
        if (blueprint is null)
        {
            return;
        }
        // If placement fails nothing is recorded, so the tick tries again on a later frame.
        if (_vehicles.Place(blueprint, at, mine.Facing, true) is not { } boat)
        {
            return;
        }
        boat.Afloat = true;
        boat.Aground = false;
        boat.Headway = lead.Speed;
        _leadBoat = boat;
        var rider = SpawnWren(at, forward);
        if (rider is not null)
        {
            _leadRider = rider;
            SeatTheLeadRider(boat);
        }
        Console.WriteLine($"Trailer: the boat ahead is out {lead.Metres:F0} m in front of the "
            + $"captain's, sailing at {lead.Speed:F0} m/s{(_leadRider is null ? " with nobody at its helm" : "")}.");
    }

    /// <summary>
    /// Seats the boat ahead's rider on its seat and turns him with the boat.
    /// </summary>
    private void SeatTheLeadRider(Vehicle boat)
    {
        if (_leadRider is not { } rider || _scene is not { } drawn)
        {
            return;
        }
        var mount = new Vector3(boat.Machine.SeatX, boat.Machine.SeatY, boat.Machine.SeatZ);
        rider.Pinned = true;
        rider.Halt();
        rider.Seated = true;
        rider.PlaceFeet(drawn.SeatedFeet(rider, OnMachine(boat, mount)));
        rider.Facing = boat.Facing;
    }

    /// <summary>The day length in force: the host's when online and known, otherwise the local graphics tuning's.</summary>
    private float TrapDayLengthNow =>
        Online && _onlineDayLength is { } theirs ? theirs : GraphicsTuning.Current.DayLengthSeconds;

    /// <summary>
    /// Re-points the trap keeper's lent day clock at the day length in force now. Online the
    /// keeper reads the day clock and day length live, so the dungeon clocks its traps by the
    /// same day the game keeps whenever the host's values arrive; offline nothing is lent.
    /// </summary>
    private void LendTheTrapClock()
    {
        var keeper = _dungeons;
        if (keeper is null)
        {
            return;
        }
        if (Online)
        {
            // The delegates are made once and reused, and read the day length live each call, so a
            // host value arriving later takes effect without re-lending.
            _trapDayClock ??= () => _day.TimeOfDay * (double)TrapDayLengthNow;
            _trapDayLength ??= () => TrapDayLengthNow;
            // Re-pointed every tick, so going offline or online switches the keeper's clock on the
            // very next tick.
            keeper.TrapClock = _trapDayClock;
            keeper.TrapDayLength = _trapDayLength;
        }
        else
        {
            keeper.TrapClock = null;
            keeper.TrapDayLength = null;
        }
    }

    /// <summary>
    /// Sounds the traps of the dungeon the player is in, heard from the camera, and silences
    /// them anywhere else.
    /// </summary>
    private void TickTrapSounds()
    {
        LendTheTrapClock();
        // Sounds play only inside a dungeon that has at least one trap; every other case silences,
        // so leaving a dungeon never leaves a loop running.
        if (_dungeons is { Inside: not null, Traps: { Any: true } clock })
        {
            _trapAmbience.Tick(clock, _dungeons.TrapSeconds, _dungeons.TrapDay, _camera.Position);
        }
        else
        {
            _trapAmbience.Silence();
        }
    }

    /// <summary>
    /// The traps of the dungeon the player is in and the clock they run by, as the renderer is
    /// told about them. Null outside every dungeon.
    /// </summary>
    private TrapScene? TrapSceneNow()
    {
        // The same test as the sound tick, so the renderer and the sounds agree on when traps
        // exist.
        if (_dungeons is not { Inside: not null, Traps: { Any: true } traps })
        {
            return null;
        }
        return new TrapScene(traps, _dungeons.TrapSeconds, _dungeons.TrapDay);
    }

    /// <summary>
    /// Starts the DLSS runtime on a background task, so the frame never waits for it; until it
    /// arrives the settings page says it is still starting.
    /// </summary>
    private void StartUpscaler()
    {
        try
        {
            // The task is stored and only taken up later by TakeUpUpscaler; a throw from starting
            // it is caught here so the game still runs without DLSS.
            _upscalerStarting = Upscaler.Begin();
            _upscalerWhyNot = "still starting";
        }
        catch (Exception e)
        {
            Upscaler.Log($"DLSS could not start: {e}");
            _upscalerWhyNot = "DLSS could not start";
        }
    }

    /// <summary>
    /// Takes up the background start once it has finished - never blocking the frame - and, on
    /// arrival, hands it the renderer to build its passes with; a failure is logged and the
    /// reason shown on the settings page.
    /// </summary>
    private void TakeUpUpscaler()
    {
        // Only a finished task is taken, so the frame never blocks on the background start; a task
        // still running is left for a later frame.
        if (_upscalerStarting is not { IsCompleted: true } starting)
        {
            return;
        }
        // Cleared before the result is read, so a faulted or throwing finish is taken up once and
        // never retried each frame.
        _upscalerStarting = null;
        try
        {
            // A faulted or cancelled task gives no session; reading Result only on success keeps
            // the fault from being rethrown here.
            var session = starting is { IsCompletedSuccessfully: true, Result: { } arrived } ? arrived : null;
            if (starting.Exception is { } failure)
            {
                Upscaler.Log($"DLSS could not start: {failure.GetBaseException()}");
            }
            _upscaler = session is null ? null : Upscaler.Finish(_gl, Paths.Shaders, session);
        }
        catch (Exception e)
        {
            Upscaler.Log($"DLSS could not start: {e}");
            _upscaler = null;
        }
        // A live session clears the reason; otherwise the runtime's own reason wins over the
        // generic one.
        _upscalerWhyNot = _upscaler is not null ? null : Upscaler.Unavailable ?? "DLSS could not start";
        ShowUpscalerOn(_settingsPage);
    }

    // --------------------------------------------------------- the upscaler's frame path

    /// <summary>
    /// Shows where the upscaler stands on the settings page: available, or the reason - the
    /// runtime's own when the session failed, otherwise the one recorded while starting.
    /// </summary>
    private void ShowUpscalerOn(SettingsPage page)
    {
        page.UpscalerAvailable = _upscaler is { Failed: false };
        // A session that exists but has failed reports the runtime's reason, while no session at
        // all reports the reason recorded during start-up.
        page.UpscalerWhyNot = page.UpscalerAvailable
            ? null
            : _upscaler?.Failed == true ? Upscaler.Unavailable : _upscalerWhyNot;
    }

    /// <summary>
    /// One step along the upscaler modes, clamped at either end, and saved to the graphics
    /// tuning.
    /// </summary>
    private void StepUpscaler(int direction)
    {
        var modes = Enum.GetValues<UpscaleMode>();
        // An unknown current mode gives index -1, so a step up lands on the first mode and a step
        // down clamps to it as well.
        var at = Math.Clamp(Array.IndexOf(modes, UpscaleMath.Parse(GraphicsTuning.Current.Upscaler)) + Math.Sign(direction),
                            0, modes.Length - 1);
        GraphicsTuning.SaveUpscaler(Paths.ContentRoot, modes[at]);
    }

    /// <summary>
    /// The frame's upscaling half, before the scene draws: picks the render size for the
    /// chosen mode, prepares the session's targets for it - drawing at window size without the
    /// pass when that fails - resets the history on a mode change or a camera cut, and jitters
    /// the camera by this frame's sub-pixel offset. Returns the size to render at; the window's
    /// own, with no jitter, when upscaling is off or the session is not up.
    /// </summary>
    private Vector2D<int> BeginUpscaleFrame(GraphicsConfig graphics, Vector2D<int> window)
    {
        // Cleared first so that every early return below renders unjittered; a jitter left over
        // from an upscaled frame would shake a window-size frame.
        _camera.Jitter = Vector2.Zero;
        TakeUpUpscaler();
        var mode = UpscaleMath.Parse(graphics.Upscaler);
        if (mode == UpscaleMode.Off || _upscaler is not { Failed: false } session || _post is null
            || window.X <= 0 || window.Y <= 0)
        {
            // Object motion is switched off only on the frame upscaling stops, and only when there
            // is a post stage to tell.
            if (_upscaling && _post is not null)
            {
                _post.WantsObjectMotion = false;
            }
            _upscaling = false;
            // Any later return to upscaling then starts from fresh history rather than blending
            // frames from before the pause.
            _upscaleReset = true;
            return window;
        }
        var (renderWidth, renderHeight) = session.RenderSize(mode, window.X, window.Y);
        _settingsPage.UpscalerRenderSize = (renderWidth, renderHeight);
        // A failed prepare falls back to window size for this frame and refreshes the settings
        // page, which may now show the session's own failure reason.
        if (!session.Prepare(renderWidth, renderHeight, window.X, window.Y))
        {
            ShowUpscalerOn(_settingsPage);
            _post.WantsObjectMotion = false;
            _upscaling = false;
            return window;
        }
        // History accumulated at another mode's render size cannot be reused, so a mode change
        // restarts it, as does resuming after a pause.
        if (!_upscaling || mode != _upscaleMode)
        {
            _upscaleReset = true;
        }
        _upscaling = true;
        _upscaleMode = mode;
        _post.WantsObjectMotion = true;

        // A jump of the eye or the view restarts the accumulated history (see UpscaleMath.IsCut).
        var forward = _camera.Forward;
        // The previous eye and view are compared against the current ones with a threshold of 256;
        // the stored values are then updated every upscaled frame so the check always measures one
        // frame's change.
        if (UpscaleMath.IsCut(_upscaleEye, _camera.Position, _upscaleForward, forward, 256f))
        {
            _upscaleReset = true;
        }
        _upscaleEye = _camera.Position;
        _upscaleForward = forward;

        // The frame counter advances once per upscaled frame and is never reset here, so the
        // jitter sequence keeps cycling through its phases across mode changes; the phase count
        // follows the ratio of window to render width.
        _jitterPixels = UpscaleMath.JitterPixels(_upscaleFrame++, UpscaleMath.PhaseCount(renderWidth, window.X));
        // The pixel offset is turned into clip-space units at the render size, so the same
        // sub-pixel jitter moves the projection by a smaller amount at a larger render width.
        _camera.Jitter = UpscaleMath.JitterNdc(_jitterPixels, renderWidth, renderHeight);
        return new Vector2D<int>(renderWidth, renderHeight);
    }
}
