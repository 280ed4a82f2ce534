using System.Numerics;
using Belnozo.World;

namespace Belnozo.Rendering;

// Forwards block edits to a MicroCanvas, shifting every x and z coordinate by a fixed offset
// so that a vehicle's own block space lines up with the canvas's chunk coordinates.
public readonly struct VehicleBrush
{
	/// <summary>
	/// Only x and z are shifted; y passes through unchanged in every method, so vehicle heights map
	/// straight onto canvas heights.
	/// </summary>
	private readonly MicroCanvas c;
	private readonly int ox;
	private readonly int oz;

	public VehicleBrush( MicroCanvas canvas, int offX, int offZ )
	{
		c = canvas;
		ox = offX;
		oz = offZ;
	}

	// A single block, in the vehicle's own block space.
	public void Set( int x, int y, int z, BlockType type )
	{
		c.Set( x + ox, y, z + oz, type );
	}

	// A filled, axis-aligned box.
	public void Box( int x0, int x1, int y0, int y1, int z0, int z1, BlockType type )
	{
		// Both corners get the same offset, so the box keeps its size and the order of each
		// min/max pair is unchanged.
		c.Box( x0 + ox, x1 + ox, y0, y1, z0 + oz, z1 + oz, type );
	}

	// A solid ellipsoid.
	public void Ellipsoid( int cx, int cy, int cz, int rx, int ry, int rz, BlockType type )
	{
		// Only the centre moves; the radii are extents, not positions, so they pass through
		// unshifted.
		c.Ellipsoid( cx + ox, cy, cz + oz, rx, ry, rz, type );
	}

	// A box with rounded corners.
	public void RoundedBox( int x0, int x1, int y0, int y1, int z0, int z1, float radius, BlockType type )
	{
		c.RoundedBox( x0 + ox, x1 + ox, y0, y1, z0 + oz, z1 + oz, radius, type );
	}

	// A capsule between `start` and `end`, both shifted by the offset.
	public void Capsule( Vector3 start, Vector3 end, float startRadius, float endRadius, BlockType type )
	{
		// A zero y component keeps the capsule's height; both ends shift equally, so its length
		// and direction stay the same.
		c.Capsule( start + new Vector3( ox, 0f, oz ), end + new Vector3( ox, 0f, oz ), startRadius, endRadius, type );
	}
}
