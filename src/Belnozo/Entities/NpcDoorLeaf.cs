using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// A door leaf read out of the world, with the membership asked again rather than pinned.
/// </summary>
public sealed class NpcDoorLeaf
{
	private readonly DoorLeaf _whenOpen;

	/// <summary>
	/// The voxels the leaf is made of.
	/// </summary>
	public IReadOnlyList<(int, int, int)> Voxels { get; }

	/// <summary>
	/// The blocks the leaf was authored with.
	/// </summary>
	public IReadOnlyDictionary<(int, int, int), BlockType> Authored { get; }

	/// <summary>
	/// The leaf's lowest corner, which tells one leaf from another.
	/// </summary>
	public (int, int, int) Key { get; }

	public int MinX { get; }

	public int MaxX { get; }

	public int MinY { get; }

	public int MaxY { get; }

	public int MinZ { get; }

	public int MaxZ { get; }

	public NpcDoorLeaf(DoorLeaf leaf)
	{
		Voxels = leaf.Voxels;
		Authored = leaf.Authored;
		// A copy of the leaf marked open, fed to the shut test so it asks about the leaf as it
		// would close.
		_whenOpen = new DoorLeaf(Voxels, true, Authored);
		// Start extremes so the first voxel sets every bound; with no voxels the bounds stay
		// inverted and Contains always fails.
		MinX = MinY = MinZ = int.MaxValue;
		MaxX = MaxY = MaxZ = int.MinValue;
		foreach (var (vx, vy, vz) in Voxels)
		{
			MinX = Math.Min(MinX, vx);
			MaxX = Math.Max(MaxX, vx);
			MinY = Math.Min(MinY, vy);
			MaxY = Math.Max(MaxY, vy);
			MinZ = Math.Min(MinZ, vz);
			MaxZ = Math.Max(MaxZ, vz);
		}
		Key = (MinX, MinY, MinZ);
	}

	/// <summary>
	/// Whether the voxel is part of the leaf now, by bounding box and then by membership.
	/// </summary>
	public bool Contains(int x, int y, int z)
	{
		if (x < MinX || x > MaxX || y < MinY || y > MaxY || z < MinZ || z > MaxZ) return false;
		foreach (var (vx, vy, vz) in Voxels)
			if (vx == x && vy == y && vz == z) return true;
		return false;
	}

	/// <summary>
	/// Whether every voxel of the leaf is air now.
	/// </summary>
	public bool IsOpenIn(IVoxelSource world)
	{
		foreach (var (vx, vy, vz) in Voxels)
			if (world.GetBlock(vx, vy, vz) != BlockType.Air) return false;
		// A leaf with no voxels never reads as open.
		return Voxels.Count > 0;
	}

	/// <summary>
	/// A leaf carrying what the world holds for these voxels now, for the actuator to swing.
	/// </summary>
	public DoorLeaf In(IVoxelSource world) => new(Voxels, IsOpenIn(world), Authored);

	/// <summary>
	/// Horizontal distance to the leaf from a body, the reach measures all read as.
	/// </summary>
	public float GapTo(Vector3 point)
	{
		// Block max edges sit at Max+1. Feet at X 3.5 against a leaf spanning X 5 to 5 give dx
		// 1.5.
		var dx = MathF.Max(MathF.Max(MinX - point.X, point.X - (MaxX + 1)), 0f);
		var dz = MathF.Max(MathF.Max(MinZ - point.Z, point.Z - (MaxZ + 1)), 0f);
		return MathF.Sqrt(dx * dx + dz * dz);
	}

	/// <summary>
	/// Midpoint of the leaf's bounding box, the point the walker is measured against
	/// on its axis.
	/// </summary>
	public Vector3 Centre => new((MinX + MaxX + 1) * 0.5f, (MinY + MaxY + 1) * 0.5f, (MinZ + MaxZ + 1) * 0.5f);

	/// <summary>
	/// True when the leaf runs along Z.
	/// </summary>
	public bool ThinAlongX => MaxX - MinX < MaxZ - MinZ;

	/// <summary>
	/// True when the leaf runs along X.
	/// </summary>
	public bool ThinAlongZ => MaxZ - MinZ < MaxX - MinX;

	/// <summary>
	/// Whether the leaf sits where a body's footprint stands, wide ways and high.
	/// </summary>
	public bool Crowds(DoorBody body)
	{
		var half = body.Width * 0.5f;
		// The box is widened across the leaf's thin axis, or both ways when the
		// leaf has none, so a body beside either face counts as crowding it.
		var minx = (float)MinX;
		var maxx = MaxX + 1f;
		var minz = (float)MinZ;
		var maxz = MaxZ + 1f;
		// 0.8 is added on each side of the widened axis, beyond the half body width.
		if (ThinAlongX) { minx -= 0.8f; maxx += 0.8f; }
		else if (ThinAlongZ) { minz -= 0.8f; maxz += 0.8f; }
		else
		{
			minx -= 0.8f;
			maxx += 0.8f;
			minz -= 0.8f;
			maxz += 0.8f;
		}
		var acrossX = body.Feet.X + half > minx && body.Feet.X - half < maxx;
		var acrossZ = body.Feet.Z + half > minz && body.Feet.Z - half < maxz;
		// Vertical overlap of the body column with the leaf's block span, top at MaxY+1.
		var overHead = body.Feet.Y + body.Height > MinY && body.Feet.Y < MaxY + 1;
		return acrossX && acrossZ && overHead;
	}

	/// <summary>
	/// Whether the leaf would be shut on this body, asked of the same sweep the player is.
	/// </summary>
	public bool ShutsOn(DoorBody body)
	{
		// Plus 0.3: the player's sweep is built around a 0.3 inset kept so a wall
		// grazing an edge neither blocks nor slides you.
		return Doors.ShutsOnBody(_whenOpen, body.Feet, body.Width + 0.3f, body.Height);
	}
}
