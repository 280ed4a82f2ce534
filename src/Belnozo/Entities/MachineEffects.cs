using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Entities;

/// <summary>
/// What a vehicle puts in the air, and where it comes out: burner flame, engine and stack smoke,
/// wingtip streamers, road dust and bow spray.
///
/// The rules stay here; <see cref="Plan"/> only lists the emissions of one tick. Each vent is turned
/// into a world point through the craft's rig when it has one, so the puffs stay where they were spent.
/// </summary>
public sealed class MachineEffects
{
    /// <summary>The balloon burner's flame - a warm orange.</summary>
    public static readonly Vector3 SootColour = new(1f, 0.72f, 0.35f);

    /// <summary>The engine's own smoke: a pale grey.</summary>
    public static readonly Vector3 EngineColour = new(0.72f, 0.72f, 0.74f);

    /// <summary>The stack behind the driver's seat: a darker grey than the engine's smoke.</summary>
    public static readonly Vector3 PipeColour = new(0.6f, 0.6f, 0.62f);

    /// <summary>The wingtip streamers: near-white.</summary>
    public static readonly Vector3 StreamerColour = new(0.92f, 0.94f, 0.98f);

    public readonly record struct Emission(What What, Vector3 At, Vector3 Direction, float Strength, Vector3 Colour, int Cubes);
    public enum What : byte { Smoke, Dust, Spray }

    private float _ventTimer;
    private float _sprayTimer;

    /// <summary>The headway, in m/s, below which a hull throws no spray.</summary>
    public const float SprayHeadwayMetres = 5f;

    /// <summary>
    /// Boats return early through PlanSpray, so the vent timer below is never spent for a hull and
    /// only the spray timer runs.
    /// </summary>
    public void Plan(Vehicle machine, bool onGround, bool ascending, Vector3 feet, float dt,
        VehicleRig? rig, List<Emission> into)
    {
        // A hull has no engine and no exhaust: what it leaves is a bow wave.
        if (machine.Kind == VehicleKind.Boat) { PlanSpray(machine, dt, into); return; }

        var design = machine.Machine;
        _ventTimer -= dt;
        if (_ventTimer <= 0f)
        {
            // The gap to the next puff shrinks with throttle: a balloon vents every 0.1 s idle and
            // 0.05 s flat out, other craft every 0.16 s down to 0.06 s.
            _ventTimer = design.Kind == VehicleKind.Balloon ? 0.1f - 0.05f * machine.Throttle
                                                            : 0.16f - 0.1f * machine.Throttle;
            if (design.Kind == VehicleKind.Balloon)
            {
                // The balloon's burner fires while it is throttled or climbing; a climb throws a
                // bigger, stronger flame than a burner that is merely on.
                if (machine.Throttle > 0.05f | ascending)
                {
                    // A balloon has one vent, beneath the envelope where the burner sits.
                    var from = Mark(machine, rig,
                        new Vector3((float)design.VentX, (float)design.VentY, (float)design.VentZ), drawn: true);
                    // A climb gives strength 1 and 5 cubes; a burner only held open gives 0.25 and
                    // 2.
                    into.Add(new Emission(What.Smoke, from, Vector3.UnitY,
                        ascending ? 1f : 0.25f, SootColour, Cubes: ascending ? 5 : 2));
                }
            }
            else if (machine.Kind == VehicleKind.Car)
            {
                // The engine's own smoke, rising with the throttle.
                var from = Mark(machine, rig,
                    new Vector3((float)design.EngineX, (float)design.EngineY, (float)design.EngineZ), drawn: false);
                into.Add(new Emission(What.Smoke, from, Vector3.UnitY, machine.Throttle, EngineColour, Cubes: 2));
                // Below 0.15 throttle only the engine smokes; the stack joins in above it.
                if (machine.Throttle > 0.15f)
                {
                    // Under power the stack behind the seat smokes too, leaning back off the heading.
                    var exhaust = Mark(machine, rig,
                        new Vector3((float)design.VentX, (float)design.VentY, (float)design.VentZ), drawn: true);
                    var back = new Vector3(-MathF.Cos(machine.Facing), 0f, -MathF.Sin(machine.Facing));
                    // Mostly upward with a 0.4 lean astern, so the stack smoke trails behind a
                    // moving vehicle.
                    into.Add(new Emission(What.Smoke, exhaust, back * 0.4f + Vector3.UnitY, machine.Throttle,
                        PipeColour, Cubes: 2));
                }
            }
            else if (machine.Kind == VehicleKind.Plane && !onGround && !machine.Stalled)
            {
                // A flying plane trails a streamer from each of its four wingtips, thrown back off
                // the heading.
                var tail = new Vector3(-MathF.Cos(machine.Facing), 0f, -MathF.Sin(machine.Facing));
                // All four tips come out in one tick with the same strength, so the streamers stay
                // level with each other.
                foreach (var (tipX, tipY, tipZ) in new[]
                    { (design.TipLeftX, design.TipLeftY, design.TipLeftZ),
                      (design.TipRightX, design.TipRightY, design.TipRightZ),
                      (design.TipLowLeftX, design.TipLowLeftY, design.TipLowLeftZ),
                      (design.TipLowRightX, design.TipLowRightY, design.TipLowRightZ) })
                {
                    var tip = Mark(machine, rig, new Vector3((float)tipX, (float)tipY, (float)tipZ), drawn: false);
                    into.Add(new Emission(What.Smoke, tip, tail * 2.2f, machine.Throttle,
                        StreamerColour, Cubes: 1));
                }
            }
        }

        // Road dust only where a ground vehicle is working the ground at more than a quarter throttle.
        if (design.Kind == VehicleKind.Car && machine.Throttle > 0.25f && onGround)
        {
            // This points along the heading, the opposite of the astern vector used for the stack
            // and streamers.
            var behind = new Vector3(MathF.Cos(machine.Facing), 0f, MathF.Sin(machine.Facing));
            // Dust starts at the feet rather than a vent cell, and is planned every tick whatever
            // the vent timer says.
            into.Add(new Emission(What.Dust, feet, behind, machine.Throttle, Vector3.One, Cubes: 0));
        }
    }

    /// <summary>The water a hull's bows throw: nothing while it is not afloat or below
    /// <see cref="SprayHeadwayMetres"/>; above that a spray from both bows, thrown out to the side and
    /// a little astern, coming faster and stronger as the headway builds to 14 m/s more, and riding
    /// the gust.</summary>
    public void PlanSpray(Vehicle boat, float dt, List<Emission> into)
    {
        // The spray timer is only counted down while afloat at speed, so a stopped hull picks up
        // its old remainder when it next gets going.
        if (!boat.Afloat || boat.Headway < SprayHeadwayMetres) return;

        _sprayTimer -= dt;
        if (_sprayTimer > 0f) return;

        // How hard the bows are throwing, 0..1.
        var thrown = Math.Clamp((boat.Headway - SprayHeadwayMetres) / 14f, 0f, 1f);
        // The gap runs from 0.09 s at 5 m/s down to 0.04 s at 19 m/s and beyond; for example 12
        // m/s gives thrown 0.5 and a 0.065 s gap.
        _sprayTimer = 0.09f - 0.05f * thrown;

        var (ahead, _, beam) = VehicleKeeper.Reach(boat.Machine);
        // This is the heading turned a quarter; the sign below puts it on one bow or the other.
        var inward = new Vector3(-MathF.Sin(boat.Facing), 0f, MathF.Cos(boat.Facing));
        var bowingWith = new Vector3(MathF.Cos(boat.Facing), 0f, MathF.Sin(boat.Facing));

        foreach (var sign in new[] { 1f, -1f })
        {
            // Each bow sits ahead by the reach less 0.9 beam and out by 0.8 beam, so both stay
            // inside the hull's outline.
            var bow = boat.Position
                + bowingWith * (ahead - beam * 0.9f)
                + inward * sign * beam * 0.8f;
            // The throw itself: out to the side and a little astern.
            into.Add(new Emission(What.Spray, bow, inward * sign - bowingWith * 0.3f,
                0.35f + 0.65f * thrown + 0.4f * boat.Gust, Vector3.One, Cubes: 0));
        }
    }

    /// <summary>A vent's cell as a world point, through the craft's rig where it has one and from its
    /// blueprint otherwise; drawn points follow the drawn position and bank.</summary>
    private static Vector3 Mark(Vehicle machine, VehicleRig? rig, Vector3 cell, bool drawn)
    {
        // Drawn vents follow the drawn position and bank so the puff stays on the picture; the
        // rest use the true position with no roll.
        var origin = drawn ? machine.DrawnPosition : machine.Position;
        var roll = drawn ? machine.Bank : 0f;
        return rig is null
            ? VehicleRig.WorldPointOf(machine.Machine, cell, origin, machine.Facing, machine.Pitch, roll)
            : rig.WorldPoint(cell, origin, machine.Facing, machine.Pitch, roll);
    }
}
