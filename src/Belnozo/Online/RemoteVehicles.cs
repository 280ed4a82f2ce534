using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// The machines other people are driving, made present here as real vehicles built from their
/// drawings. A machine whose drawing never arrives is not drawn at all.
/// </summary>
public sealed class RemoteVehicles
{
    private sealed class Standing
    {
        public readonly Vehicle Vehicle;
        public Vector3 Last;
        public Standing(Vehicle vehicle) { Vehicle = vehicle; Last = vehicle.Position; }
    }

    /// <summary>
    /// What the networker received and the game side acts on: what to build, who has gone.
    /// </summary>
    private abstract record Event;
    private sealed record Appear(VehicleAppeared Machine) : Event;
    private sealed record Gone(int NetId, VehicleGoneReason Reason) : Event;

    /// <summary>
    /// Per vehicle, the last few poses heard, oldest first, each stamped with the local clock when
    /// it arrived; capped at KeptSamples.
    /// </summary>
    private readonly Dictionary<int, List<(double T, VehiclePose Pose)>> _samples = new Dictionary<int, List<(double, VehiclePose)>>();
    /// <summary>
    /// Only the newest pose for a vehicle not yet announced; it seeds the samples if the appearance
    /// follows within OrphanSeconds.
    /// </summary>
    private readonly Dictionary<int, (double T, VehiclePose Pose)> _orphans = new Dictionary<int, (double, VehiclePose)>();
    private readonly Dictionary<int, Standing> _standing = new Dictionary<int, Standing>();
    private readonly Queue<Event> _events = new Queue<Event>();
    /// <summary>
    /// First is when the wait began and never moves; Last is when the design was last asked for,
    /// moved forward on each re-ask.
    /// </summary>
    private readonly List<(VehicleAppeared Machine, double First, double Last)> _waiting = new List<(VehicleAppeared, double, double)>();
    /// <summary>
    /// Design ids match without regard to case, so a sent drawing is found whatever case the
    /// appearance uses.
    /// </summary>
    private readonly Dictionary<string, VehicleBlueprint> _foreign = new Dictionary<string, VehicleBlueprint>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Machines seen, as the body each one was given.</summary>
    public int Announced { get; private set; }
    public long PosesTaken { get; private set; }
    public int PosesBeforeAppearance { get; private set; }
    /// <summary>
    /// Arrivals whose drawing never came, and were not drawn.
    /// </summary>
    public int Unbuildable { get; private set; }
    public int Count => _standing.Count;

    /// <summary>A drawing another machine's driver sent, if it has come.</summary>
    public VehicleBlueprint Drawing(string id) => _foreign.GetValueOrDefault(id);

    /// <summary>The answers the server gave to a question this machine put.</summary>
    public Queue<VehicleAnswer> Answers { get; } = new Queue<VehicleAnswer>();

    /// <summary>Drawings this machine does not have, for the server to supply.</summary>
    public Queue<string> DesignAsks { get; } = new Queue<string>();

    private const double OrphanSeconds = 2.0;
    private const int KeptSamples = 8;
    public const float InterpolationDelay = 0.1f;

    // --- the networker's side ---

    public static bool Handles(Msg msg) => VehMsg.Handles(msg) && VehMsg.ForClient(msg);

    /// <summary>How long a machine waits for its drawing before it is given up.</summary>
    public const double DrawingWaitSeconds = 10;

    public void Receive(Msg msg, NetDataReader r, double clock)
    {
        switch (msg)
        {
            case Msg.VehicleAppeared:
            {
                VehicleAppeared a = VehicleAppeared.Read(r);
                List<(double T, VehiclePose Pose)> held = new List<(double, VehiclePose)>();
                // An orphan older than OrphanSeconds is dropped rather than kept, so a stale pose
                // cannot pull a fresh vehicle back.
                if (_orphans.Remove(a.NetId, out (double T, VehiclePose Pose) kept) && clock - kept.T <= OrphanSeconds)
                {
                    held.Add(kept);
                }
                // Replaces any earlier sample list, so a repeated appearance starts its
                // interpolation afresh.
                _samples[a.NetId] = held;
                _events.Enqueue(new Appear(a));
                Announced++;
                break;
            }
            case Msg.VehicleGone:
            {
                VehicleGone g = VehicleGone.Read(r);
                _samples.Remove(g.NetId);
                _orphans.Remove(g.NetId);
                _events.Enqueue(new Gone(g.NetId, g.Reason));
                break;
            }
            case Msg.VehicleState:
                foreach (VehiclePose p in VehicleStateMsg.Read(r))
                {
                    PosesTaken++;
                    if (!_samples.TryGetValue(p.NetId, out List<(double T, VehiclePose Pose)> list))
                    {
                        PosesBeforeAppearance++;
                        _orphans[p.NetId] = (clock, p);
                        continue;
                    }
                    list.Add((clock, p));
                    // Drops the oldest once there are more than eight, keeping at most eight; at a
                    // send rate of 20 per second that is 0.4 s of history, enough for the 0.1 s
                    // delay.
                    if (list.Count > KeptSamples) list.RemoveAt(0);
                }
                break;
            case Msg.VehicleDesign:
            {
                // Another machine's drawing, kept by id. One that will not read is skipped and the
                // machine waits out its wait rather than being drawn wrong.
                VehicleDesignMsg d = VehicleDesignMsg.Read(r);
                try
                {
                    VehicleBlueprint vb = VehicleDatabase.FromJson(NetProtocol.Unpack(d.Packed));
                    // The id comes from the message, not the drawing, so later lookups by that id
                    // find it.
                    if (vb != null) { vb.Id = d.Id; _foreign[d.Id] = vb; }
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException)
                {
                    Console.Error.WriteLine("Online: a machine's drawing could not be read (" + ex.Message + ").");
                }
                break;
            }
            case Msg.VehicleAnswer:
            {
                Answers.Enqueue(VehicleAnswer.Read(r));
                while (Answers.Count > 32) Answers.Dequeue();
                break;
            }
            default:
                break;
        }
    }

    // --- the game's side ---

    public void Sync(
        VehicleKeeper keeper,
        double clock,
        float dt,
        Action<Vehicle, VehicleAppeared> appeared = null,
        Action<Vehicle, VehicleGoneReason> gone = null)
    {
        while (_events.Count > 0)
        {
            switch (_events.Dequeue())
            {
                case Appear a:
                    Build(keeper, a.Machine, clock, appeared);
                    break;
                case Gone g:
                    // A vehicle still waiting for its drawing is dropped too, so it is never built
                    // after it has gone.
                    _waiting.RemoveAll(w => w.Machine.NetId == g.NetId);
                    if (_standing.Remove(g.NetId, out Standing standing))
                    {
                        gone?.Invoke(standing.Vehicle, g.Reason);
                        // The callback runs before removal, so it still sees the vehicle in the
                        // keeper.
                        keeper.Remove(standing.Vehicle);
                    }
                    break;
            }
        }

        // A machine whose drawing is still coming is drawn once it arrives, within the wait, and
        // not at all after it: then it is nothing, said once, rather than drawn wrongly.
        for (int i = _waiting.Count - 1; i >= 0; i--)
        {
            (VehicleAppeared Machine, double First, double Last) w = _waiting[i];
            if (Resolve(w.Machine.Design) != null)
            {
                _waiting.RemoveAt(i);
                // Build finds the drawing this time, so it is not put back on the waiting list.
                Build(keeper, w.Machine, clock, appeared);
            }
            else if (clock - w.First > DrawingWaitSeconds)
            {
                _waiting.RemoveAt(i);
                Unbuildable++;
                // Its samples go too, or poses would keep piling up for a vehicle that will never
                // stand.
                _samples.Remove(w.Machine.NetId);
                Console.WriteLine("Online: a machine of design '" + w.Machine.Design + "' has no drawing here; it is not drawn.");
            }
            else if (clock - w.Last > OrphanSeconds)
            {
                // Re-asks for the design every OrphanSeconds while waiting; with a 10 s wait that
                // is about four more asks after the first.
                _waiting[i] = (w.Machine, w.First, clock);
                DesignAsks.Enqueue(w.Machine.Design);
            }
        }

        if (_orphans.Count > 0)
        {
            // ToList copies the keys first because the dictionary cannot be changed while
            // enumerated.
            foreach (int id in _orphans.Where(o => clock - o.Value.T > OrphanSeconds).Select(o => o.Key).ToList())
            {
                _orphans.Remove(id);
            }
        }

        // Runs after events so a vehicle built this frame is posed at once from any seeded sample.
        Pose(keeper, clock, dt);
    }

    public void Clear(VehicleKeeper keeper = null)
    {
        if (keeper != null)
        {
            foreach (Standing s in _standing.Values) keeper.Remove(s.Vehicle);
        }
        _standing.Clear();
        _samples.Clear();
        _orphans.Clear();
        _events.Clear();
        _waiting.Clear();
        Answers.Clear();
        DesignAsks.Clear();
    }

    /// <summary>
    /// What this one has to build from: the database's drawing, else a drawing another driver sent.
    /// </summary>
    private VehicleBlueprint Resolve(string design) => VehicleDatabase.Resolve(design) ?? _foreign.GetValueOrDefault(design);

    private void Build(VehicleKeeper keeper, VehicleAppeared a, double clock, Action<Vehicle, VehicleAppeared> appeared)
    {
        // A second appearance for the same id replaces the standing vehicle instead of leaving
        // two.
        if (_standing.Remove(a.NetId, out Standing old))
        {
            keeper.Remove(old.Vehicle);
        }
        VehicleBlueprint blueprint = Resolve(a.Design);
        if (blueprint == null)
        {
            _waiting.Add((a, clock, clock));
            DesignAsks.Enqueue(a.Design);
            return;
        }

        Vehicle body = keeper.PlaceRemote(blueprint, a.Position, a.Facing, a.NetId, (a.Flags & VehicleFlags.Mine) != 0, a.Owner);
        // The appearance carries no pitch, speed or throttle, so those start at zero until poses
        // arrive.
        body.ApplyRemote(
            a.Position,
            a.Facing,
            0f,
            0f,
            0f,
            (a.Flags & VehicleFlags.Ridden) != 0,
            (a.Flags & VehicleFlags.Afloat) != 0,
            (a.Flags & VehicleFlags.Aground) != 0,
            (a.Flags & VehicleFlags.Airborne) != 0,
            (a.Flags & VehicleFlags.Stalled) != 0,
            (a.Flags & VehicleFlags.Burning) != 0);
        _standing[a.NetId] = new Standing(body);
        appeared?.Invoke(body, a);
    }

    private void Pose(VehicleKeeper keeper, double clock, float dt)
    {
        // Poses are shown 0.1 s behind the clock so there is usually a later sample to blend
        // towards.
        double target = clock - InterpolationDelay;
        foreach (var pair in _standing)
        {
            int id = pair.Key;
            Standing standing = pair.Value;
            Vehicle vehicle = standing.Vehicle;

            // The machine the keeper is riding is already where its body is.
            if (ReferenceEquals(keeper.Riding, vehicle))
            {
                standing.Last = vehicle.Position;
                continue;
            }

            // With nothing heard yet, the vehicle stays where it was built, and Last follows it so
            // the next move is not a jump.
            if (!_samples.TryGetValue(id, out List<(double T, VehiclePose Pose)> list) || list.Count == 0)
            {
                standing.Last = vehicle.Position;
                continue;
            }
            (VehiclePose a, VehiclePose b, float t) = Bracket(list, target);
            VehiclePose Pose = Blend(a, b, t);
            vehicle.ApplyRemote(
                Pose.Position,
                Pose.Facing,
                Pose.Pitch,
                Pose.Speed,
                Pose.Throttle,
                (Pose.Flags & VehicleFlags.Ridden) != 0,
                (Pose.Flags & VehicleFlags.Afloat) != 0,
                (Pose.Flags & VehicleFlags.Aground) != 0,
                (Pose.Flags & VehicleFlags.Airborne) != 0,
                (Pose.Flags & VehicleFlags.Stalled) != 0,
                (Pose.Flags & VehicleFlags.Burning) != 0);

            // The horizontal distance actually moved by this body this frame.
            float moved = Vector3.Distance(
                new Vector3(standing.Last.X, 0f, standing.Last.Z),
                new Vector3(vehicle.Position.X, 0f, vehicle.Position.Z));
            standing.Last = vehicle.Position;

            // A horizontal move over 32 voxels in one frame counts as a jump, and is not passed on
            // as movement, so wheels and wake do not spin from it.
            if (moved > 32f)
            {
                moved = 0f;
            }
            if (vehicle.Kind is VehicleKind.Boat)
            {
                vehicle.Churn(dt, moved);
            }
            vehicle.Advance(dt, moved, VehicleKeeper.WheelRadiusVoxels);
        }
    }

    /// <summary>
    /// The two poses a moment lands between, and how far between them it is. A moment later than
    /// the last one heard holds there; one before the first holds at it.
    /// </summary>
    internal static (VehiclePose A, VehiclePose B, float T) Bracket(List<(double T, VehiclePose Pose)> samples, double at)
    {
        // A moment before the first sample holds at that sample; samples must be non-empty and in
        // time order.
        if (at <= samples[0].T)
        {
            return (samples[0].Pose, samples[0].Pose, 0f);
        }
        for (int i = 1; i < samples.Count; i++)
        {
            // Finds the first sample at or after the moment; the one before it is strictly
            // earlier.
            if (!(samples[i].T < at))
            {
                (double T, VehiclePose Pose) a = samples[i - 1];
                (double T, VehiclePose Pose) b = samples[i];
                // Two samples with the same stamp would divide by zero, so the later one is taken
                // whole.
                float t = b.T > a.T ? (float)((at - a.T) / (b.T - a.T)) : 1f;
                return (a.Pose, b.Pose, Math.Clamp(t, 0f, 1f));
            }
        }
        // A moment past every sample holds at the newest rather than guessing ahead.
        return (samples[^1].Pose, samples[^1].Pose, 0f);
    }

    /// <summary>
    /// Position, heading (the short way round), pitch, speed and throttle are blended between two
    /// poses; the flags are taken from the later one. Poses too far apart are not blended: the
    /// earlier one is held.
    /// </summary>
    internal static VehiclePose Blend(VehiclePose a, VehiclePose b, float t)
    {
        if (t <= 0f) return a;
        if (t >= 1f) return b;
        // The same 32-voxel jump limit as in Pose: a teleport snaps, here by holding the earlier
        // pose until t reaches 1.
        if (Vector3.DistanceSquared(a.Position, b.Position) > 32f * 32f) return a;
        // Fields that are not blended come from whichever pose is nearer in time.
        VehiclePose pose = t < 0.5f ? a : b;
        pose.Position = Vector3.Lerp(a.Position, b.Position, t);
        // IEEERemainder puts the turn in [-π, π], so going from 350° to 10° turns 20° forward, not
        // 340° back.
        pose.Facing = a.Facing + MathF.IEEERemainder(b.Facing - a.Facing, MathF.Tau) * t;
        pose.Pitch = a.Pitch + ((b.Pitch - a.Pitch) * t);
        pose.Speed = a.Speed + ((b.Speed - a.Speed) * t);
        pose.Throttle = a.Throttle + ((b.Throttle - a.Throttle) * t);
        pose.Flags = b.Flags;
        return pose;
    }
}
