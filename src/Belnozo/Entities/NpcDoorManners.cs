using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// NPC manners at doors.
/// </summary>
public sealed class NpcDoorManners(NpcDoorDesk desk, Func<int, int, int, DoorRegion> regionAt = null)
{
	/// <summary>
	/// Horizontal distance from the leaf's box past which a walker drops its claim on the door.
	/// </summary>
	private const float AwareReach = 7f;
	/// <summary>
	/// How far past the leaf's plane, on the side it did not start on, a walker must be before it
	/// counts as through.
	/// </summary>
	private const float LeavingReach = 1.5f;
	/// <summary>
	/// Within this gap the hold request is flagged as arriving rather than just approaching.
	/// </summary>
	private const float Arriving = 3f;
	/// <summary>
	/// Close enough that a closed leaf blocks the step, so the walker stops and its wait clock
	/// runs.
	/// </summary>
	private const float StandingReach = 0.9f;
	private const float PatienceSeconds = 12f;
	/// <summary>
	/// Path length, in metres along the horizontal, that Look scans ahead for a door.
	/// </summary>
	private const float LookAhead = 9f;

	/// <summary>
	/// Every voxel of a known leaf maps to the same shared NpcDoorLeaf, so repeat probes skip the
	/// world read.
	/// </summary>
	private readonly Dictionary<(int, int, int), NpcDoorLeaf> _shapes = new();
	private readonly List<NpcDoorLeaf> _leaves = new();

	/// <summary>
	/// The door leaves NPCs have come across so far.
	/// </summary>
	public IReadOnlyList<NpcDoorLeaf> Known => _leaves;

	/// <summary>
	/// True when the desk can manage doors.
	/// </summary>
	public bool Ready => desk.Ready;

	/// <summary>
	/// The npc-door desk.
	/// </summary>
	public NpcDoorDesk Desk => desk;

	/// <summary>
	/// Lets one NPC through a door leaf pair.
	/// </summary>
	public bool MayGo(Passage passage, Villager person, IVoxelSource world,
		IReadOnlyList<Vector3> ahead, float dt)
	{
		// Without a ready port no door can be held, so the passage is cleared without a release
		// call and the walker proceeds as if no door were there.
		var port = desk.Port;
		if (port is null || !port.Ready)
		{
			Abandon(passage);
			return true;
		}
		var now = desk.Now;
		var feet = person.Feet;
		if (passage.Leaf == null)
		{
			// Door scans are throttled to one every 0.1 seconds per passage.
			if (now < passage.NextLook) return true;
			passage.NextLook = now + 0.1f;
			var leaf = Look(world, port, feet, ahead);
			if (leaf == null) return true;
			// A leaf just walked through is ignored for a moment, unless the path ahead crosses
			// back over it.
			if (ReferenceEquals(leaf, passage.Skip) && now < passage.SkipUntil
				&& !LeadsThrough(leaf, feet, ahead)) return true;
			// A door found far down the path is not claimed until the walker is within 6.
			if (leaf.GapTo(feet) > 6f) return true;
			Begin(passage, leaf, person, feet);
		}
		var held = passage.Leaf;
		var gap = held.GapTo(feet);
		if (gap > AwareReach)
		{
			Let(passage, port);
			return true;
		}
		// a walker that has come around to the other side of the leaf is through:
		// the leaf is freed and skipped for a moment.
		var side = (passage.AlongX ? feet.X : feet.Z) - passage.Plane;
		// Side is fixed at Begin; a sign flip alone is not enough, the walker must also clear
		// LeavingReach so jitter at the plane does not count as passing.
		if ((side >= 0 ? 1 : -1) != passage.Side && MathF.Abs(side) >= LeavingReach)
		{
			var left = passage.Leaf;
			Let(passage, port);
			passage.Skip = left;
			passage.SkipUntil = now + 1.5;
			return true;
		}
		// Holds are renewed at most every 0.1 seconds, and the first call after Begin renews at
		// once because NextHold was reset to 0.
		if (now >= passage.NextHold)
		{
			passage.NextHold = now + 0.1f;
			passage.Grant = port.Hold(held, person, feet, gap <= Arriving);
		}
		// An open leaf resets the wait, so patience measures only continuous time spent blocked.
		if (held.IsOpenIn(world))
		{
			passage.Waited = 0f;
			return true;
		}
		if (gap <= StandingReach)
		{
			passage.Waited += dt;
			return false;
		}
		// A closed leaf that is still out of standing reach does not stop the walker yet.
		return true;
	}

	/// <summary>
	/// Keeps the door the walker holds on claimed against the proximity release.
	/// </summary>
	public void Keep(Passage passage, Villager person)
	{
		if (passage.Leaf is not { } held
			|| desk.Port is not { Ready: true } port) return;
		var now = desk.Now;
		// Shares NextHold with MayGo, so keeping and passing never renew a hold twice in one 0.1
		// second window.
		if (now < passage.NextHold) return;
		passage.NextHold = now + 0.1f;
		var feet = person.Feet;
		port.Hold(held, person, feet, held.GapTo(feet) <= Arriving);
	}

	/// <summary>
	/// Lets the door the walker finished with off.
	/// </summary>
	public void Done(Passage passage)
	{
		if (passage.Leaf == null) return;
		// With a port present the release goes through Let even when the port is not ready.
		if (desk.Port != null) Let(passage, desk.Port);
		else Abandon(passage);
	}

	/// <summary>
	/// True once the NPC has kept a closed door waiting past any sane queue.
	/// </summary>
	public static bool WaitedTooLong(Passage passage) => passage.Waited > PatienceSeconds;

	/// <summary>
	/// Backs a villager that has walked into a door closed on top of it off onto
	/// clear ground on the side it stands on.
	/// </summary>
	public bool Rescue(Villager person, IVoxelSource world)
	{
		var feet = person.Feet;
		foreach (var leaf in _leaves)
		{
			// Only closed leaves within 1.5 of the feet are tested against the body.
			if (leaf.GapTo(feet) > 1.5f || leaf.IsOpenIn(world))
				continue;
			if (!leaf.ShutsOn(new DoorBody(feet, Villager.Width, Villager.Height, person)))
				continue;
			// Off to the walker's own side of the leaf, not through to its far side.
			var alongX = leaf.ThinAlongX
				|| (!leaf.ThinAlongZ && MathF.Abs(leaf.Centre.X - feet.X) >= MathF.Abs(leaf.Centre.Z - feet.Z));
			var plane = alongX ? leaf.Centre.X : leaf.Centre.Z;
			var along = alongX ? feet.X : feet.Z;
			// 1.7 from the plane on the walker's own side; a walker exactly on the plane goes to
			// the positive side.
			var target = plane + (along >= plane ? 1f : -1f) * 1.7f;
			person.Place(alongX ? feet with { X = target } : feet with { Z = target }, person.Facing);
			return true;
		}
		return false;
	}

	private void Begin(Passage passage, NpcDoorLeaf leaf, Villager person, Vector3 feet)
	{
		passage.Leaf = leaf;
		passage.Walker = person;
		passage.Waited = 0f;
		// Zero forces the next MayGo or Keep to send a hold straight away.
		passage.NextHold = 0;
		var c = leaf.Centre;
		passage.AlongX = leaf.ThinAlongX
			|| (!leaf.ThinAlongZ && MathF.Abs(c.X - feet.X) >= MathF.Abs(c.Z - feet.Z));
		passage.Plane = passage.AlongX ? c.X : c.Z;
		// A walker exactly on the plane counts as the positive side.
		passage.Side = (passage.AlongX ? feet.X : feet.Z) - passage.Plane >= 0f ? 1 : -1;
	}

	private void Let(Passage passage, INpcDoorPort port)
	{
		// Release needs both leaf and walker; the passage is cleared either way.
		if (passage.Leaf is { } held && passage.Walker is { } walker) port.Release(held, walker);
		passage.Leaf = null;
		passage.Waited = 0f;
	}

	private static void Abandon(Passage passage)
	{
		passage.Leaf = null;
		passage.Waited = 0f;
	}

	private NpcDoorLeaf? Look(IVoxelSource world, INpcDoorPort port, Vector3 feet,
		IReadOnlyList<Vector3> ahead)
	{
		var here = feet;
		var reach = LookAhead;
		for (var i = 0; i < ahead.Count && reach > 0f; i++)
		{
			var goal = ahead[i];
			var distance = MathF.Sqrt((goal.X - here.X) * (goal.X - here.X)
				+ (goal.Z - here.Z) * (goal.Z - here.Z));
			// Each leg is sampled every 0.5, capped by the reach left, with at least one sample. A
			// leg of 2.2 with reach 9 gives 5 samples.
			var steps = Math.Max(1, (int)MathF.Ceiling(MathF.Min(distance, reach) / 0.5f));
			for (var s = 1; s <= steps; s++)
			{
				// Samples past the leg's end clamp to the goal.
				var t = MathF.Min(1f, s * 0.5f / MathF.Max(distance, 1e-4f));
				var p = Vector3.Lerp(here, goal, t);
				var cx = (int)MathF.Floor(p.X);
				var cz = (int)MathF.Floor(p.Z);
				// The small lift keeps feet resting exactly on a block top from flooring into the
				// block below.
				var basePy = (int)MathF.Floor(p.Y + 0.01f);
				// Probes the foot voxel and the two above, so doors found at body height are
				// caught.
				for (var dy = 0; dy <= 2; dy++)
				{
					var leaf = Shape(world, port, cx, basePy + dy, cz);
					if (leaf != null) return leaf;
				}
			}
			// Reach falls by the whole leg, so a leg longer than the reach left ends the scan.
			reach -= distance;
			here = goal;
		}
		return null;
	}

	private static bool LeadsThrough(NpcDoorLeaf leaf, Vector3 feet, IReadOnlyList<Vector3> ahead)
	{
		var c = leaf.Centre;
		var alongX = leaf.ThinAlongX
			|| (!leaf.ThinAlongZ && MathF.Abs(c.X - feet.X) >= MathF.Abs(c.Z - feet.Z));
		var plane = alongX ? c.X : c.Z;
		var side = (alongX ? feet.X : feet.Z) - plane;
		foreach (var goal in ahead)
		{
			var target = (alongX ? goal.X : goal.Z) - plane;
			// The path must land at least 0.5 beyond the plane on the far side to count as leading
			// through.
			if (side * target < 0f && MathF.Abs(target) >= 0.5f) return true;
		}
		return false;
	}

	private NpcDoorLeaf? Shape(IVoxelSource world, INpcDoorPort port, int x, int y, int z)
	{
		// Cached voxels, including those cached as part of a leaf, answer without touching the
		// world.
		if (_shapes.TryGetValue((x, y, z), out var known)) return known;
		if (regionAt?.Invoke(x, y, z) == null
			&& world.GetBlock(x, y, z) != BlockType.Door) return port.OursAt(x, y, z);
		var leaf = Doors.LeafAt(world, x, y, z, null, regionAt);
		if (leaf == null) return null;
		var shape = new NpcDoorLeaf(leaf);
		// Leaves are deduplicated by lowest corner, so two probes into one door share one object.
		var seen = _leaves.Find(l => l.Key == shape.Key);
		if (seen != null) shape = seen;
		else _leaves.Add(shape);
		foreach (var v in shape.Voxels) _shapes[v] = shape;
		// The probed voxel is cached too, even when it is not one of the leaf's voxels.
		_shapes[(x, y, z)] = shape;
		return shape;
	}
}

/// <summary>
/// A body measure, enough to say whether a person would shut a door on it.
/// </summary>
public readonly record struct DoorBody(Vector3 Feet, float Width, float Height, object Owner = null);
