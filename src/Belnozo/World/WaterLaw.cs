namespace Belnozo.World;

using System;
using System.Numerics;

/// <summary>
/// The arithmetic the water scenes and shaders share, kept off the GL path so
/// the scene code can be checked without a device: which voxels reach the GPU
/// volume, where the march starts and stops, and the Fresnel term.
/// </summary>
public static class WaterLaw
{
	/// <summary>The window edge, in voxels.</summary>
	public const int Size = 256;

	/// <summary>256 = 8 chunks; chunk <c>c</c> lives at slot <c>c mod 8</c>.</summary>
	public const int ChunksAcross = Size / 32;

	/// <summary>The slab's cell width across x and z, in voxels.</summary>
	public const int SlabWidth = 4;

	/// <summary>The brick: an eight-voxel cell the march can skip whole when it holds no stop.</summary>
	public const int BrickSize = Size / 32;

	/// <summary>Added before masking so negative coordinates wrap into the window like positive ones.</summary>
	public const int Bias = 1048576;

	/// <summary>The march depth.</summary>
	public const int TraceSteps = 160;

	/// <summary>How many chunk rows the window extends below (and to each side of) the eye's chunk.</summary>
	public const int RowsBelowEye = 4;

	/// <summary>The window: <see cref="ChunksAcross"/> chunks a side, <see cref="RowsBelowEye"/> rows under the eye.</summary>
	public static ChunkPos WindowMinChunk(Vector3 eye)
	{
		// Floor comes before the cast so that negative eye coordinates round down rather than
		// towards zero.
		int cx = VoxelWorld.FloorDiv((int)MathF.Floor(eye.X), 32);
		int cy = VoxelWorld.FloorDiv((int)MathF.Floor(eye.Y), 32);
		int cz = VoxelWorld.FloorDiv((int)MathF.Floor(eye.Z), 32);
		// Only y is held at row 0; x and z may go negative and wrap through Bias.
		return new(cx - RowsBelowEye, Math.Max(0, cy - RowsBelowEye), cz - RowsBelowEye);
	}

	/// <summary>Where a chunk lives: x + z*8 + y*64. <see cref="Bias"/> keeps a negative chunk's low bits in step with its neighbours'.</summary>
	public static int SlotOf(ChunkPos pos) => ((pos.X + Bias) & (ChunksAcross - 1)) + ((pos.Z + Bias) & (ChunksAcross - 1)) * ChunksAcross + ((pos.Y + Bias) & (ChunksAcross - 1)) * ChunksAcross * ChunksAcross;

	/// <summary>(<paramref name="wx"/>, <paramref name="wy"/>, <paramref name="wz"/>) as a wrapped volume texel, in the 3-D texture's order (x, z, y).</summary>
	public static (int X, int Y, int Z) Texel(int wx, int wy, int wz) => ((wx + Bias) & (Size - 1), (wz + Bias) & (Size - 1), (wy + Bias) & (Size - 1));

	/// <summary>The byte the volume holds for a block: 0 for what a water ray passes through, otherwise the block's type.</summary>
	public static byte StopsAt(BlockType block) => block switch
	{
		BlockType.Air or BlockType.Water or BlockType.Glass or BlockType.Flame or BlockType.Clip or BlockType.Glow => 0,
		_ when Blocks.IsGroundCover(block) => 0,
		_ => (byte)block,
	};

	/// <summary>Schlick's approximation, from the cosine between the view and the surface's own normal.</summary>
	public static float Fresnel(float cosine, float f0)
	{
		// Clamped so that back-facing or rounding cosines stay in range. 1 gives f0 and 0 gives 1.
		float c = Math.Clamp(cosine, 0f, 1f);
		return f0 + ((1f - f0) * MathF.Pow(1f - c, 5f));
	}

	/// <summary>A ray's first stop: its distance, the cell, the face axis it crossed (0/1/2 = x/y/z) and <see cref="WaterLaw.StopsAt"/>'s byte.</summary>
	public readonly record struct Hit(float Distance, int X, int Y, int Z, int Axis, byte Block);

	/// <summary>
	/// What a water ray is held and stopped against: where the window sits, and
	/// <see cref="WaterLaw.StopsAt"/> at a voxel (0 = pass).
	/// </summary>
	public interface IVolume
	{
		/// <summary>The window's corner, in volume texels.</summary>
		(int X, int Y, int Z) Min { get; }

		/// <summary>The block's stop byte at a volume texel: 0 = pass (<see cref="WaterLaw.StopsAt"/>).</summary>
		byte Stop(int x, int y, int z);

		/// <summary>Whether the slab cell holding the texel holds any stop.</summary>
		bool SlabHolds(int x, int y, int z);

		/// <summary>Whether the brick holding the texel holds any stop.</summary>
		bool BrickHolds(int x, int y, int z);
	}

	/// <summary>
	/// Marches a ray through the volume's window: clips it to the window, then steps cell by cell,
	/// skipping empty bricks and slabs whole. <paramref name="steps"/> bounds the cells visited and
	/// <paramref name="spent"/> reports how many were. A stop counts only once the ray has crossed a face.
	/// </summary>
	public static bool Trace(IVolume volume, Vector3 origin, Vector3 dir, int steps, out Hit hit, out int spent)
	{
		hit = default;
		spent = 0;
		// Without the nudge a zero component gives an infinite inverse and NaN slab times. The
		// sign is kept, and 0 becomes +1e-5.
		Vector3 d = new(Nudge(dir.X), Nudge(dir.Y), Nudge(dir.Z));
		Vector3 inverse = Vector3.One / d;

		(int minX, int minY, int minZ) = volume.Min;
		Vector3 lo = new(minX, minY, minZ);
		Vector3 window = lo + new Vector3(Size);

		Vector3 t1 = (lo - origin) * inverse;
		Vector3 t2 = (window - origin) * inverse;
		Vector3 near = Vector3.Min(t1, t2);
		Vector3 far = Vector3.Max(t1, t2);
		// Clamped at 0, so an origin inside the window starts the march at the origin itself.
		float enter = MathF.Max(MathF.Max(near.X, near.Y), MathF.Max(near.Z, 0f));
		float exit = MathF.Min(MathF.Min(far.X, far.Y), far.Z);
		if (enter >= exit) return false;

		// -1 means no face has been crossed yet, so a ray that starts inside a solid cell does not
		// stop there.
		int lastAxis = -1;
		(int x, int y, int z) = Inside(origin + (d * enter), (minX, minY, minZ), (Size, Size, Size));
		if (enter > 0f)
		{
			// The face entered is the one with the largest near time.
			lastAxis = near.X >= near.Y && near.X >= near.Z ? 0 : near.Y >= near.Z ? 1 : 2;
			// The entry cell is snapped onto the window's face, because float clamping could leave
			// it one cell inside or outside.
			if (lastAxis == 0) x = d.X > 0 ? minX : minX + Size - 1;
			else if (lastAxis == 1) y = d.Y > 0 ? minY : minY + Size - 1;
			else z = d.Z > 0 ? minZ : minZ + Size - 1;
		}

		for (int s = 0; s < steps; s++)
		{
			// Catches rays that Across stepped out of the window.
			if (enter >= exit || x < minX || y < minY || z < minZ || x >= minX + Size || y >= minY + Size || z >= minZ + Size) return false;
			spent = s + 1;

			// Pass through the largest empty structure around the cell the ray is in
			(int, int, int) cell;
			(int, int, int) cellSize;
			if (!volume.BrickHolds(x, y, z))
			{
				// The shifts assume BrickSize 8 and SlabWidth 4. An arithmetic shift floors
				// negative values, so -3 aligns to -8.
				cell = (x >> 3 << 3, y >> 3 << 3, z >> 3 << 3);
				cellSize = (BrickSize, BrickSize, BrickSize);
			}
			else if (!volume.SlabHolds(x, y, z))
			{
				// A slab is one voxel tall, so y is kept as it is.
				cell = (x >> 2 << 2, y, z >> 2 << 2);
				cellSize = (SlabWidth, 1, SlabWidth);
			}
			else
			{
				byte block = volume.Stop(x, y, z);
				if (block != 0 && lastAxis >= 0)
				{
					hit = new(enter, x, y, z, lastAxis, block);
					return true;
				}
				cell = (x, y, z);
				cellSize = (1, 1, 1);
			}
			// t is measured from the fixed origin, so enter is always the total ray distance, not
			// a per-cell step.
			enter = Leave(origin, inverse, new(cell.Item1, cell.Item2, cell.Item3), new(cellSize.Item1, cellSize.Item2, cellSize.Item3), out lastAxis);
			(x, y, z) = Across(origin + (d * enter), d, cell, cellSize, lastAxis);
		}
		return false;
	}

	private static (int X, int Y, int Z) Inside(Vector3 p, (int X, int Y, int Z) lo, (int X, int Y, int Z) size) => (Math.Clamp((int)MathF.Floor(p.X), lo.X, lo.X + size.X - 1), Math.Clamp((int)MathF.Floor(p.Y), lo.Y, lo.Y + size.Y - 1), Math.Clamp((int)MathF.Floor(p.Z), lo.Z, lo.Z + size.Z - 1));

	/// <summary>The cell the ray enters once it leaves the extent by <paramref name="axis"/>: <paramref name="leaving"/> clamped into the extent, then moved one past it on that axis in the ray's direction.</summary>
	public static (int X, int Y, int Z) Across(Vector3 leaving, Vector3 d, (int X, int Y, int Z) lo, (int X, int Y, int Z) size, int axis)
	{
		(int x, int y, int z) = Inside(leaving, lo, size);
		if (axis == 0) x = d.X > 0 ? lo.X + size.X : lo.X - 1;
		else if (axis == 1) y = d.Y > 0 ? lo.Y + size.Y : lo.Y - 1;
		else z = d.Z > 0 ? lo.Z + size.Z : lo.Z - 1;
		return (x, y, z);
	}

	/// <summary>
	/// Where a ray leaves an extent (its depth) and by which face (0/1/2 = x/y/z).
	/// </summary>
	public static float Leave(Vector3 origin, Vector3 inverse, Vector3 lo, Vector3 size, out int axis)
	{
		// The far face on each axis is the one the ray moves towards. On ties x wins over y, and y
		// wins over z.
		Vector3 t = (lo + new Vector3(inverse.X >= 0 ? size.X : 0, inverse.Y >= 0 ? size.Y : 0, inverse.Z >= 0 ? size.Z : 0) - origin) * inverse;
		if (t.X <= t.Y && t.X <= t.Z) { axis = 0; return t.X; }
		if (t.Y <= t.Z) { axis = 1; return t.Y; }
		axis = 2;
		return t.Z;
	}

	private static float Nudge(float v) => MathF.Abs(v) < 1e-5f ? (v < 0 ? -1e-5f : 1e-5f) : v;
}
