/*
 * Stages a roadside ambush cutscene, with one-off story actions and a camera pose for each beat.
 * Each frame ShootTheBeat moves the runners and the rifleman, then chooses a camera pose from the
 * ambush run's Beat. The shot finders try a fixed grid of candidate eyes and reject any that are
 * blocked by scenery or vehicles. EmergeShot keeps its winner in EmergeEye and StandTheRifleman
 * stores RiseShot, so later frames reuse them. Steps pass state through the ambush run:
 * FireTheShot stores the Muzzle that StrikeWren aims its smoke from, and WreckTheCar records the
 * Stop, StopFacing and WagonAt that LayTheWreck and OutWithThePistol use.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.Animation;
using Belnozo.Items;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>The bandits stepping out, filmed from across the road where most of them can be seen.</summary>
    CameraPose EmergeShot(JourneyRun run, AmbushRun a, float dt)
    {
        // AmbushPlace gives a base point b and a direction d. Forward offsets run along d, and the
        // search below slides sideways along e.
        System.ValueTuple<System.Numerics.Vector3, System.Numerics.Vector3> y = AmbushPlace(run);
        System.Numerics.Vector3 b = y.Item1;
        System.Numerics.Vector3 d = y.Item2;
        // e is d turned a quarter turn in the ground plane. For example, d = (1,0,0) gives e =
        // (0,0,-1).
        System.Numerics.Vector3 e = new System.Numerics.Vector3(d.Z, 0f, 0f - d.X);
        // The targets are every living runner plus the rifleman, each lifted by
        // V(GravesLookAside). OfType<Mob> drops the appended Rifleman while it is still null.
        System.Collections.Generic.List<System.Numerics.Vector3> f = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Mob>(System.Linq.Enumerable.Append(a.Runners, a.Rifleman)), (Mob m) => m.IsAlive), (Mob m) => m.Feet + System.Numerics.Vector3.UnitY * V(GravesLookAside)));
        // g is the mean of the targets. With nobody alive it falls back to a point V(9f) along d
        // from b, so a division by zero cannot happen.
        System.Numerics.Vector3 g = ((f.Count <= 0) ? (b + d * V(9f) + System.Numerics.Vector3.UnitY * V(GravesLookAside)) : (System.Linq.Enumerable.Aggregate(f, System.Numerics.Vector3.Zero, (System.Numerics.Vector3 sum, System.Numerics.Vector3 p) => sum + p) / (float)f.Count));
        Mob mob = run.Father;
        // A living father turns toward g at rate 6 on every frame and keeps his aim level.
        if (mob != null && mob.IsAlive)
        {
            mob.Aiming = true;
            mob.TurnToward(g, dt, 6f);
            mob.AimPitch = 0f;
        }
        System.Numerics.Vector3 h;
        // The search runs only on the first frame. After that the stored EmergeEye is returned, so
        // clearing it forces a new search.
        if (a.EmergeEye.HasValue)
        {
            h = a.EmergeEye.Value;
        }
        else
        {
            System.Collections.Generic.List<Vehicle> machines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Vehicle>(new Vehicle[2] { run.Car, run.Wagon }));
            // along is g's offset from b projected onto e. The default eye lines up sideways with
            // the group, sits V(6f) back against d and V(4f) up, and is used if every candidate is
            // blocked.
            float along = System.Numerics.Vector3.Dot(g - b, e);
            h = b + e * along - d * V(6f) + System.Numerics.Vector3.UnitY * V(4f);
            // The loops try 3 × 5 × 3 = 45 candidates in array order. A candidate wins only with
            // strictly more men in sight, so ties go to earlier entries. Because best starts at
            // -1, the first unblocked candidate is taken even if it sees nobody.
            int best = -1;
            System.ReadOnlySpan<float> readOnlySpan = new float[3] { 5f, 7f, 3.5f };
            for (int k = 0; k < readOnlySpan.Length; k++)
            {
                float side = readOnlySpan[k];
                System.ReadOnlySpan<float> readOnlySpan2 = new float[5] { 0f, 4f, -4f, 8f, -8f };
                for (int l = 0; l < readOnlySpan2.Length; l++)
                {
                    float lead = readOnlySpan2[l];
                    System.ReadOnlySpan<float> readOnlySpan3 = new float[3] { 3.2f, 4.4f, 2.2f };
                    for (int m = 0; m < readOnlySpan3.Length; m++)
                    {
                        float lift = readOnlySpan3[m];
                        System.Numerics.Vector3 place = b + e * (along + V(lead)) - d * V(side);
                        // The height is whichever is higher: the lift above b, or V(1.4f) above
                        // the ground at that spot. This keeps the eye above a rise.
                        place.Y = System.MathF.Max(b.Y + V(lift), SurfaceTopAt(place.X, place.Z, b.Y) + V(1.4f));
                        // A candidate is skipped if it is inside blocked space or within V(0.8f)
                        // of either vehicle's footprint.
                        if (IsCameraBlocked(place) || System.Linq.Enumerable.Any(machines, (Vehicle m) => NearMachine(m, place, V(0.8f))))
                        {
                            continue;
                        }
                        // A man counts as visible only when the line to him is clear both in the
                        // world test and of the vehicles' boxes.
                        int visibleMen = System.Linq.Enumerable.Count(f, (System.Numerics.Vector3 c) => WolfPack.ClearLine(place, c, new System.Func<System.Numerics.Vector3, bool>(IsCameraBlocked), V(WorldBossNameUnder)) && !MachineInTheWay(place, c, machines));
                        if (visibleMen > best)
                        {
                            best = visibleMen;
                            h = place;
                            if (best == f.Count)
                            {
                                // This break leaves only the lift loop. The outer loops keep
                                // running but cannot replace h, because no count can exceed
                                // f.Count.
                                break;
                            }
                        }
                    }
                }
            }
            a.EmergeEye = h;
            System.Console.WriteLine($"Story: the bandits stepping out filmed from across the road, {best} of {f.Count} of them in sight.");
        }
        return CameraPose.Looking(h, g, 55f);
    }

    /// <summary>Anything between the camera and a bandit?</summary>
    bool MachineInTheWay(Vector3 from, Vector3 to, System.Collections.Generic.IReadOnlyList<Vehicle> machines)
    {
        // The segment is split into at least 2 steps, about one per V(0.4f) of length. Only the
        // interior points k = 1..steps-1 are tested, so with steps = 10 nine points are sampled.
        int steps = System.Math.Max(2, (int)(Vector3.Distance(from, to) / V(0.4f)));
        foreach (Vehicle machine in machines)
        {
            // top is the highest cell row plus one, or 16 when there are no cells. Each row adds
            // 0.25 of height, so top = 8 puts the roof 2 above DrawnPosition. Sample points above
            // the roof pass over the vehicle.
            int top = machine.Machine.Cells.Count > 0 ? System.Linq.Enumerable.Max(machine.Machine.Cells, (Belnozo.Items.VehicleCellData c) => c.Y) + 1 : 16;
            float roof = machine.DrawnPosition.Y + (float)top * 0.125f * 2f;
            for (int k = 1; k < steps; k++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)k / (float)steps);
                if (p.Y < roof && NearMachine(machine, p, V(0.1f)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Is the place within this vehicle? (The oriented box of its cells, grown by the margin.)</summary>
    bool NearMachine(Vehicle machine, Vector3 place, float margin)
    {
        List<VehicleCellData> cells = machine.Machine.Cells;
        // A vehicle with no cells is treated as a flat circle of radius 2.4 around its Position.
        if (cells.Count == 0)
        {
            return WolfPack.FlatMetres(machine.Position, place) < 2.4f;
        }
        // These are the cell-space bounds. The +1 on each maximum covers the far edge of the last
        // cell.
        float x0 = System.Linq.Enumerable.Min(cells, (VehicleCellData c) => c.X);
        float x1 = System.Linq.Enumerable.Max(cells, (VehicleCellData c) => c.X) + 1f;
        float z0 = System.Linq.Enumerable.Min(cells, (VehicleCellData c) => c.Z);
        float z1 = System.Linq.Enumerable.Max(cells, (VehicleCellData c) => c.Z) + 1f;
        // Three corners go through OnMachine to world space. Their Y is dropped, so the box is
        // tested in plan only.
        Vector3 origin = OnMachine(machine, new Vector3(x0, 0f, z0));
        Vector3 along = OnMachine(machine, new Vector3(x1, 0f, z0)) - origin;
        Vector3 across = OnMachine(machine, new Vector3(x0, 0f, z1)) - origin;
        along.Y = (across.Y = 0f);
        float length = along.Length();
        float width = across.Length();
        // A box that collapses to a line or a point falls back to the same circle test.
        if (length < 0.001f || width < 0.001f)
        {
            return WolfPack.FlatMetres(machine.Position, place) < 2.4f;
        }
        Vector3 d = place - origin;
        d.Y = 0f;
        float a = Vector3.Dot(d, along / length);
        float b = Vector3.Dot(d, across / width);
        // place is projected onto the unit along and across edges and must lie strictly inside
        // each range, widened by margin. For example, length 4 with margin 0.8 accepts a between
        // -0.8 and 4.8.
        return a > 0f - margin && a < length + margin && b > 0f - margin && b < width + margin;
    }

    /// <summary>The rifleman, set up ahead of the ambush spot and facing it.</summary>
    void StandTheRifleman(JourneyRun run, AmbushRun a)
    {
        System.ValueTuple<System.Numerics.Vector3, System.Numerics.Vector3> y = AmbushPlace(run);
        System.Numerics.Vector3 b = y.Item1;
        System.Numerics.Vector3 d = y.Item2;
        System.Numerics.Vector3 right = new System.Numerics.Vector3(d.Z, 0f, 0f - d.X);
        // The rifleman stands V(RunnersLead * 4f) ahead of b along d and V(9f) off to the e side,
        // on the ground surface.
        System.Numerics.Vector3 place = b + d * V(RunnersLead * 4f) + right * V(9f);
        place.Y = SurfaceTopAt(place.X, place.Z, b.Y);
        Mob mob = SpawnBandit("bandit", place, true);
        // If SpawnBandit fails, Rifleman and RiseShot stay unset. ShootTheBeat then keeps the
        // previous pose for the Rise and Shot beats, and FireTheShot does nothing.
        if (mob == null)
        {
            return;
        }
        mob.Scripted = true;
        // Facing uses the Atan2(z, x) convention, which matches the (cos Facing, 0, sin Facing)
        // directions used throughout the file.
        mob.Facing = System.MathF.Atan2(b.Z - place.Z, b.X - place.X);
        AnimationClip risen = AnimationLibrary.TryGet("rifle-rise");
        if (risen != null)
        {
            mob.Animation.Start(risen);
        }
        a.Rifleman = mob;
        // The rise shot is worked out at spawn time from this pose. RiflemanShot reuses it
        // afterwards.
        a.RiseShot = RiseShotFor(mob, a);
    }

    /// <summary>A view near the rifleman with a clear line to his chest and his aim, kept clear of the runners.</summary>
    CameraPose RiseShotFor(Mob rifleman, AmbushRun a)
    {
        Vector3 dir = new Vector3(System.MathF.Cos(rifleman.Facing), 0f, System.MathF.Sin(rifleman.Facing));
        Vector3 chest = rifleman.Feet + Vector3.UnitY * V(0.7f);
        // target is a point V(IsleJumpSnap) ahead of the chest along the facing, where the aim
        // points.
        Vector3 target = chest + dir * V(IsleJumpSnap);
        // Living runners, taken V(0.6f) above the feet, are the obstacles the two sight lines must
        // avoid.
        List<Vector3> clear = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(a.Runners, (Mob r) => r.IsAlive), (Mob r) => r.Feet + Vector3.UnitY * V(0.6f)));
        // The loops try 8 swings × 4 ranges = 32 eyes around the feet, and the first one that
        // passes is returned. A swing of 1.1 radians is about 63° off the facing.
        System.ReadOnlySpan<float> readOnlySpan = new float[8] { 1.1f, -1.1f, 1.4f, -1.4f, 0.8f, -0.8f, 1.7f, -1.7f };
        for (int k = 0; k < readOnlySpan.Length; k++)
        {
            float swing = readOnlySpan[k];
            System.ReadOnlySpan<float> readOnlySpan2 = new float[4] { 4f, 3.4f, 4.6f, 2.8f };
            for (int j = 0; j < readOnlySpan2.Length; j++)
            {
                float range = readOnlySpan2[j];
                float heading = rifleman.Facing + swing;
                Vector3 eye = rifleman.Feet + new Vector3(System.MathF.Cos(heading), 0f, System.MathF.Sin(heading)) * V(range);
                // The eye is kept at least V(0.8f) above the ground and never below chest height.
                eye.Y = System.MathF.Max(SurfaceTopAt(eye.X, eye.Z, rifleman.Feet.Y) + V(0.8f), chest.Y);
                // An eye passes only if it is itself unblocked, both lines are clear, and no
                // runner is within V(GravesLookAside) of either segment.
                if (!IsCameraBlocked(eye) && WolfPack.ClearLine(eye, chest, new System.Func<System.Numerics.Vector3, bool>(IsCameraBlocked), V(WorldBossNameUnder)) && WolfPack.ClearLine(eye, target, new System.Func<System.Numerics.Vector3, bool>(IsCameraBlocked), V(WorldBossNameUnder)) && !System.Linq.Enumerable.Any(clear, (System.Numerics.Vector3 o) => FromSegment(o, eye, chest) < V(GravesLookAside) || FromSegment(o, eye, target) < V(GravesLookAside)))
                {
                    return CameraPose.Looking(eye, target, 46f);
                }
            }
        }
        // If every candidate fails, the camera stands V(5f) in front of him and V(2.4f) up,
        // looking at his chest.
        return CameraPose.Looking(rifleman.Feet + dir * V(5f) + Vector3.UnitY * V(2.4f), chest, 42f);
    }

    /// <summary>
    /// Returns the distance from point to the nearest spot on the segment, with the parameter
    /// clamped to [0,1]. For example, from (0,0,0) to (4,0,0) with point (6,3,0) gives 24/16,
    /// clamped to 1, so the distance is √13 ≈ 3.61. The MathF.Max guard means a zero-length segment
    /// measures to from.
    /// </summary>
    static float FromSegment(Vector3 point, Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float amount = System.Math.Clamp(Vector3.Dot(point - from, delta) / System.MathF.Max(0.0001f, delta.LengthSquared()), 0f, 1f);
        return Vector3.Distance(point, from + delta * amount);
    }

    /// <summary>
    /// The muzzle comes from the scene when one exists. Otherwise it is estimated at V(0.7f) ahead
    /// and V(0.25f) up. With no rifleman, Muzzle keeps its previous value.
    /// </summary>
    void FireTheShot(AmbushRun a)
    {
        Mob mob = a.Rifleman;
        if (mob != null)
        {
            System.Numerics.Vector3 muzzle = _scene?.RangedMuzzleWorld(mob) ?? (mob.Position + new System.Numerics.Vector3(System.MathF.Cos(mob.Facing), 0f, System.MathF.Sin(mob.Facing)) * V(0.7f) + System.Numerics.Vector3.UnitY * V(0.25f));
            a.Muzzle = muzzle;
            mob.FireRecoil = 1f;
            Sfx.PlayAt("musket_fire", muzzle, 1f, 1f);
            _entities.SpawnSmoke(muzzle, new System.Numerics.Vector3(System.MathF.Cos(mob.Facing), 0.2f, System.MathF.Sin(mob.Facing)), 1f, new System.Numerics.Vector3(DazeMuffleShare, DazeMuffleShare, 0.82f), 6);
            _scene?.ExtraGlows.Add((muzzle, V(0.6f), new System.Numerics.Vector4(1f, 0.8f, HowlNoseUp, GravesLookAside)));
        }
    }

    void StrikeWren(JourneyRun run, AmbushRun a)
    {
        string path = System.IO.Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3");
        // Scored is true only when the file exists and PlayScore reports success. Hushed is
        // cleared in either case.
        a.Scored = System.IO.File.Exists(path) && _music.PlayScore(path, System.TimeSpan.Zero, 0.05f, 1.6f, loop: false);
        _music.Hushed = false;
        System.Console.WriteLine("Quest: Wren is hit - the song " + (a.Scored ? "begins" : "is missing") + ".");
        // The music and the log line happen even without a girl. The hit effects and the jacket
        // stain need her.
        Mob mob = run.Girl;
        if (mob == null)
        {
            return;
        }
        System.Numerics.Vector3 chest = mob.Position + Vector3.UnitY * V(0.55f);
        a.HeadAt = chest;
        mob.Seated = false;
        AnimationClip collapse = AnimationLibrary.TryGet("collapse-seated");
        if (collapse != null)
        {
            mob.Animation.Start(collapse);
        }
        Audio.Sfx.PlayAt("ball_impact", chest, 1f, 1f);
        Audio.Sfx.PlayAt("hit_flesh", chest, 0.9f);
        // The blood smoke is aimed along chest minus Muzzle after WrenScene.Flat, with 0.2 added
        // upward. It depends on the Muzzle that FireTheShot stored.
        _entities.SpawnSmoke(chest, WrenScene.Flat(chest - a.Muzzle) + Vector3.UnitY * 0.2f, 0.4f, new Vector3(0.55f, 0.05f, 0.05f), 5);
        StainTheJacket();
    }

    /// <summary>Wren's blood on the jacket the player wears.</summary>
    void StainTheJacket()
    {
        // A null return means there is no worn jacket to stain. The crimson count is used only for
        // the log.
        ItemDefinition worn = Belnozo.Core.Intro.Journey.StainTheWornJacket(_player);
        if (worn == null)
        {
            return;
        }
        int stained = System.Linq.Enumerable.Count(worn.ArmourForge.Cells, (ArmourCellData c) => c.Material == ForgeMaterial.VelvetCrimson);
        System.Console.WriteLine($"Quest: Wren's blood on the captain's jacket - {stained} blocks of it.");
    }

    /// <summary>
    /// The car's and wagon's poses must be saved before LayTheWreck removes the car. A missing car
    /// skips everything, including the wreck.
    /// </summary>
    void WreckTheCar(JourneyRun run, AmbushRun a)
    {
        Vehicle data = run.Car;
        if (data == null)
        {
            return;
        }
        a.Stop = data.Position;
        a.StopFacing = data.Facing;
        if (run.Wagon != null)
        {
            a.WagonAt = run.Wagon.Position;
            a.WagonFacing = run.Wagon.Facing;
        }
        Audio.Sfx.PlayAt("car_stop", data.Position, 0.8f);
        LayTheWreck(run, a);
        RecordTheAmbush(a);
    }

    /// <summary>
    /// The live car and any earlier loose wheel are removed first, so a repeated call does not
    /// leave duplicates. run.Car becomes the wreck, or null if that blueprint is missing.
    /// </summary>
    void LayTheWreck(JourneyRun run, AmbushRun a)
    {
        Vehicle car = run.Car;
        if (car != null)
        {
            _vehicles.Remove(car);
        }
        Vehicle wheel = a.LooseWheel;
        if (wheel != null)
        {
            _vehicles.Remove(wheel);
        }
        run.Car = _machines.Find("story_car_wrecked") is VehicleBlueprint crashed ? _vehicles.Place(crashed, a.Stop, a.StopFacing, scenery: true) : null;
        if (run.Car != null)
        {
            run.Car.Pitch = -0.07f;
            run.Car.Bank = 0.1f;
        }
        Vector3 heading = new Vector3(System.MathF.Cos(a.StopFacing), 0f, System.MathF.Sin(a.StopFacing));
        Vector3 right = new Vector3(0f - heading.Z, 0f, heading.X);
        // The wheel lies V(1.9f) ahead of the stop and V(1.6f) to one side, turned 0.6 radians
        // from the car and banked 1.45.
        Vector3 place = a.Stop + heading * V(1.9f) + right * V(1.6f);
        place.Y = SurfaceTopAt(place.X, place.Z, a.Stop.Y);
        a.LooseWheel = _machines.Find("story_loose_wheel") is VehicleBlueprint loose ? _vehicles.Place(loose, place, a.StopFacing + 0.6f, scenery: true) : null;
        if (a.LooseWheel != null)
        {
            a.LooseWheel.Bank = 1.45f;
        }
        // The wagon is rebuilt at WagonAt only when run.Wagon is null. WagonAt is recorded only if
        // a wagon existed at the wreck.
        if (run.Wagon == null && _machines.Find("story_wagon") is VehicleBlueprint cart)
        {
            run.Wagon = _vehicles.Place(cart, a.WagonAt, a.WagonFacing, scenery: true);
        }
    }

    /// <summary>
    /// The father is unseated and unpinned, set V(1.8f) from Stop along the ambush direction, and
    /// given a clone of the pistol rather than the shared definition. His shout is set even if he
    /// is missing.
    /// </summary>
    void OutWithThePistol(JourneyRun run, AmbushRun a, Cutscene cut)
    {
        Mob mob = run.Father;
        if (mob != null)
        {
            mob.Seated = false;
            mob.Pinned = false;
            System.Numerics.Vector3 toward = AmbushPlace(run).Item2;
            System.Numerics.Vector3 at = a.Stop + toward * V(1.8f);
            at.Y = SurfaceTopAt(at.X, at.Z, a.Stop.Y);
            mob.PlaceFeet(at + Vector3.UnitY * 0.05f);
            mob.Facing = System.MathF.Atan2(toward.Z, toward.X);
            ItemDefinition pistol = _items.Find("briarhold_pistol");
            if (pistol != null)
            {
                mob.Outfit?.Equip(pistol.Clone());
            }
            a.FatherAt = at;
        }
        cut.Talk = new StoryTalk(Belnozo.Core.Intro.Ambush.FatherShouts, Gender.Male, DialogueScreen.VoiceOf("BRAM", "BRAMBLE HILL"), DialogueScreen.PersonOf("BRAM", "BRAMBLE HILL"));
    }

    /// <summary>
    /// Any ride is ended before SettleRide. The player starts V(0.6f) above a ground point V(1.2f)
    /// past the wagon, or past himself when there is no wagon, and is thrown forward and up.
    /// </summary>
    void JumpDown(JourneyRun run, AmbushRun a)
    {
        if (_vehicles.Riding != null)
        {
            _vehicles.Eject(_player, announce: false);
        }
        SettleRide();
        System.Numerics.Vector3 dir = AmbushPlace(run).Item2;
        System.Numerics.Vector3 place = run.Wagon?.Position ?? _player.Position;
        System.Numerics.Vector3 at = place + dir * V(1.2f);
        at.Y = SurfaceTopAt(at.X, at.Z, place.Y);
        _player.TeleportTo(at + Vector3.UnitY * V(0.6f));
        _player.Hurl(dir * V(1.6f) + Vector3.UnitY * V(3.2f));
        // _facingYaw and the player's Facing are set together, so the view and the body agree.
        _facingYaw = _player.Facing = System.MathF.Atan2(dir.Z, dir.X);
        TakeUpBlade();
        _player.DrawWeapon();
        a.Jumped = true;
        // StartAt sits another V(1.6f) along and is snapped to the ground, using the landing
        // height as the hint.
        a.StartAt = at + dir * V(1.6f);
        Vector3 start = a.StartAt;
        start.Y = SurfaceTopAt(start.X, start.Z, at.Y);
        a.StartAt = start;
    }

    void ShootTheBeat(JourneyRun run, AmbushRun a, Cutscene cut, float t, float dt)
    {
        // The runners and the rifleman are moved before the camera is chosen, so each pose uses
        // this frame's positions.
        RunTheRunners(run, a, dt);
        AimTheRifleman(run, a, dt);
        Vehicle wagon = run.Wagon;
        // When an arm's guard fails, such as a missing vehicle or mob, control falls to the last
        // arm and the previous pose is kept. Pullout keeps the old eye and fov but re-aims at the
        // car. The OnMachine offsets are in the vehicle's own space.
        cut.Pose = a.Beat switch
        {
            DriveBeat.Pullout when cut.Pose.HasValue && run.Car != null => CameraPose.Looking(cut.Pose.Value.Eye, run.Car.Position + Vector3.UnitY * V(1f), cut.Pose.Value.Fov),
            DriveBeat.TalkA or DriveBeat.TalkB when wagon != null => CameraPose.Looking(OnMachine(wagon, new Vector3(14f, 17f, -13f)), OnMachine(wagon, new Vector3(14f, 11f, 6f)), 50f),
            DriveBeat.Feet when System.Linq.Enumerable.FirstOrDefault(a.Runners, (Mob r) => r.IsAlive) is Mob runner => FeetShot(runner),
            DriveBeat.Rise or DriveBeat.Shot when a.Rifleman != null => RiflemanShot(a.Rifleman, a),
            DriveBeat.Hit when wagon != null => CameraPose.Looking(OnMachine(wagon, new Vector3(27f, 17f, -13f)), OnMachine(wagon, new Vector3(21f, 11f, 6f)), 44f),
            DriveBeat.Skid when run.Car != null => SkidShot(run, run.Car),
            DriveBeat.Father when run.Father is Mob father => CameraPose.Looking(father.Feet + new Vector3(System.MathF.Cos(father.Facing), 0f, System.MathF.Sin(father.Facing)) * V(IntroFunnelBoost) + Vector3.UnitY * V(IsleJumpSnap), father.Position + Vector3.UnitY * V(0.35f), 48f),
            DriveBeat.Emerge => EmergeShot(run, a, dt),
            DriveBeat.Jump => JumpShot(),
            _ => cut.Pose,
        };
        // This relies on the enum order: beats before Father follow the wagon, and later beats
        // follow the father or else the car.
        cut.Subject = ((a.Beat < DriveBeat.Father) ? wagon?.Position : (run.Father?.Position ?? run.Car?.Position));
    }

    /// <summary>
    /// The camera sits low to the runner's left, V(HowlNoseUp) behind him, and looks just ahead of
    /// his feet.
    /// </summary>
    CameraPose FeetShot(Mob runner)
    {
        Vector3 heading = new Vector3(System.MathF.Cos(runner.Facing), 0f, System.MathF.Sin(runner.Facing));
        Vector3 left = new Vector3(0f - heading.Z, 0f, heading.X);
        return CameraPose.Looking(runner.Feet + left * V(1.3f) - heading * V(HowlNoseUp) + Vector3.UnitY * V(0.35f), runner.Feet + heading * V(GravesLookAside) + Vector3.UnitY * V(0.25f), 55f);
    }

    CameraPose RiflemanShot(Mob rifleman, AmbushRun a)
    {
        // The stored rise shot is reused, and computed and stored if it was never set.
        CameraPose shot = a.RiseShot ??= RiseShotFor(rifleman, a);
        float since = ((_cutscene == null) ? 0f : (_cutscene.Clock - a.BeatAt));
        // The Shot beat uses a fixed fov of 38. Otherwise the fov narrows from 46 to 40 as since
        // runs from WorldBossSongGain to WorldBossSongGain + IsleJumpSnap, giving 43 halfway.
        // Without a cutscene, since is 0.
        float grow = ((a.Beat == DriveBeat.Shot) ? 38f : (46f - 6f * System.Math.Clamp((since - WorldBossSongGain) / IsleJumpSnap, 0f, 1f)));
        shot.Fov = grow;
        return shot;
    }

    CameraPose SkidShot(JourneyRun run, Vehicle car)
    {
        Vector3 heading = new Vector3(System.MathF.Cos(car.Facing), 0f, System.MathF.Sin(car.Facing));
        Vector3 left = new Vector3(0f - heading.Z, 0f, heading.X);
        // The eye is V(7.5f) to the left, V(4.5f) ahead and V(1.8f) up. The next line lifts it to
        // at least V(1.4f) above the ground, and it aims V(2f) behind the car's centre.
        Vector3 eye = car.Position + left * V(7.5f) + heading * V(4.5f) + Vector3.UnitY * V(1.8f);
        eye.Y = System.MathF.Max(eye.Y, SurfaceTopAt(eye.X, eye.Z, car.Position.Y) + V(1.4f));
        return CameraPose.Looking(eye, car.Position + Vector3.UnitY * V(0.8f) - heading * V(2f), 54f);
    }

    CameraPose JumpShot()
    {
        // This is a chase view V(3.4f) behind and V(1.9f) above the player, aimed V(2f) ahead,
        // using the facing that JumpDown set.
        Vector3 heading = new Vector3(System.MathF.Cos(_player.Facing), 0f, System.MathF.Sin(_player.Facing));
        return CameraPose.Looking(_player.Position - heading * V(3.4f) + Vector3.UnitY * V(1.9f), _player.Position + heading * V(2f) + Vector3.UnitY * V(GravesLookAside), 60f);
    }
}
