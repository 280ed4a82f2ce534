using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>
/// A prefab structure placed in the world. It levels the ground under its footprint, door pad
/// and apron, keeps trees off, and stamps the prefab's blocks into chunks.
/// </summary>
public class StructureFeature : WorldFeature, Farlands.IIslandFeature
{
	readonly IPrefab _prefab;
	readonly int _rotation;
	readonly ulong _seed;

	/// <summary>The minimum distance around the footprint that is kept free of trees.</summary>
	const int FellRootClearance = 4;

	/// <summary>The floor level's Y above the ground line: the door cell's height
	/// (<see cref="FloorY0"/>). Walk-off = GroundY + _floorY0.</summary>
	readonly int _floorY0;

	/// <summary>How far out from the doorway the ground is levelled.</summary>
	public const int DoorPadDepth = 3;
	const int DoorPadHalfWidth = 1;

	/// <summary>The level ground past the doorway, as computed at construction.
	/// <see cref="DoorPad"/> is this, or <c>null</c> once the structure is
	/// <see cref="Floating"/>.</summary>
	readonly RectI? _doorPad;

	/// <summary>
	/// Footprint columns that the prefab's own blocks stand on, collected by a dry build at
	/// construction.
	/// </summary>
	readonly System.Collections.Generic.HashSet<(int X, int Z)> _footing;

	/// <summary>The shortest ramp from the door pad out to the surrounding terrain.</summary>
	const int DoorBlendMin = 2;

	/// <summary>The longest ramp from the door pad out to the surrounding terrain.</summary>
	public const int DoorBlendMax = 6;

	/// <summary>How far past the footprint intruding trees are felled.</summary>
	const int FellRadius = 2;

	/// <summary>The quarter-turn rotation (0–3) this structure was placed at.</summary>
	public int Rotation => _rotation;

	/// <summary>The seed of the structure's deterministic random stream.</summary>
	public ulong Seed => _seed;

	public int OriginX { get; }
	public int OriginZ { get; }
	public int GroundY { get; }
	public int WorldSizeX { get; }
	public int WorldSizeZ { get; }

	/// <summary>
	/// Furniture placed inside this structure, or null.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<Belnozo.Items.BuildingFurnitureItem>?
		InteriorFurniture { get; init; }

	/// <summary>
	/// Interior cells that keep their Clip block. When this is set, the build drops its Clip
	/// (<see cref="StructureWriter.DropClip"/>) and <see cref="Stamp"/> puts back exactly these
	/// cells. When it is null, the build keeps its Clip as drawn.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<(int X, int Y, int Z)>? InteriorClip
	{
		get;
		init;
	}

	/// <summary>
	/// The structure hangs in the air. It shapes no terrain and has no door pad.
	/// </summary>
	public bool Floating
	{
		get;
		init;
	}

	public override string Name => _prefab.Name;

	/// <summary>The prefab this structure builds.</summary>
	public IPrefab Prefab => _prefab;

	/// <summary>Where to park the NPC: the design's <c>NpcSpawn</c> cell, rotated and
	/// anchored (<see cref="ToWorldCell"/>) to a world column. Returns <c>null</c> when the
	/// design has none.</summary>
	public (int X, int Z)? NpcSpawnWorld()
	{
		if (_prefab is not AuthoredPrefab { Definition.NpcSpawnX: int lx, Definition.NpcSpawnZ: int lz })
			return null;

		return ToWorldCell(lx, lz);
	}

	/// <summary>The sale sign: the designer's cell mapped to the world
	/// (<see cref="ToWorldCell"/>), plus its facing rotated with the structure. Returns
	/// <c>null</c> when the design has none.</summary>
	public (int X, int Z, int Y, int FaceX, int FaceZ)? SaleSignWorld()
	{
		if (_prefab is not AuthoredPrefab { Definition.SaleSign: StructureSaleSign s })
			return null;

		var (x, z) = ToWorldCell(s.X, s.Z);
		var (ux, uz) = StructureSaleSign.Step(s.Face);

		// This turns the facing by the same clockwise quarter-turns as Cell, so a sign drawn
		// facing local +X faces +Z at rotation 1.
		var (hx, hz) = (_rotation & 3) switch
		{
			1 => (-uz, ux),
			2 => (-ux, -uz),
			3 => (uz, -ux),
			_ => (ux, uz),
		};

		// The tuple order here is X, Z, Y, matching GuardPostsWorld.
		return (x, z, s.Y, hx, hz);
	}

	public System.Collections.Generic.List<(int X, int Z, int Y, int FaceX, int FaceZ)> GuardPostsWorld()
	{
		var posts = new System.Collections.Generic.List<(int, int, int, int, int)>();

		if (_prefab is not AuthoredPrefab { Definition.GuardPosts: var defs } || defs is null)
			return posts;

		foreach (var g in defs)
		{
			var (x, z) = ToWorldCell(g.X, g.Z);
			var (ux, uz) = StructureSaleSign.Step(g.Face);
			var (hx, hz) = (_rotation & 3) switch
			{
				1 => (-uz, ux),
				2 => (-ux, -uz),
				3 => (uz, -ux),
				_ => (ux, uz),
			};

			posts.Add((x, z, g.Y, hx, hz));
		}

		return posts;
	}

	/// <summary>
	/// Maps the prefab-local cell at footprint <c>(lx, lz)</c> to its world column, using the
	/// structure's clockwise rotation. A button authored beside the door therefore ends up on
	/// the door's side, whatever the rotation.
	/// </summary>
	public (int X, int Z) ToWorldCell(int lx, int lz) => Cell(OriginX, OriginZ, _prefab.SizeX, _prefab.SizeZ, _rotation, lx, lz);

	/// <summary>
	/// The world cell for footprint cell <c>(lx, lz)</c> of a prefab <c>sizeX × sizeZ</c>,
	/// rotated <c>rotation</c> and placed at <c>(originX, originZ)</c>. This is the same
	/// mapping that <see cref="ToWorldCell"/> reports for a placed structure.
	/// </summary>
	public static (int X, int Z) Cell(int originX, int originZ, int sizeX, int sizeZ, int rotation, int lx, int lz) =>
		(rotation & 3) switch
		{
			1 => (originX + (sizeZ - 1 - lz), originZ + lx),
			2 => (originX + (sizeX - 1 - lx), originZ + (sizeZ - 1 - lz)),
			3 => (originX + lz, originZ + (sizeX - 1 - lx)),
			_ => (originX + lx, originZ + lz),
		};

	/// <summary>
	/// <see cref="Cell"/> for a continuous position rather than a cell. The footprint's corners
	/// map to the rotated footprint's corners.
	/// </summary>
	public static (float X, float Z) Point(int originX, int originZ, int sizeX, int sizeZ, int rotation, float lx, float lz)
		=> (rotation & 3) switch
		{
			1 => (originX + (sizeZ - lz), originZ + lx),
			2 => (originX + (sizeX - lx), originZ + (sizeZ - lz)),
			3 => (originX + lz, originZ + (sizeX - lx)),
			_ => (originX + lx, originZ + lz),
		};
	public (float X, float Z) ToWorldPoint(float lx, float lz) => Point(OriginX, OriginZ, _prefab.SizeX, _prefab.SizeZ, _rotation, lx, lz);

	/// <summary>
	/// This structure's door in world cells: the prefab's door cell and step through the same
	/// footprint mapping as <see cref="ToWorldCell"/>, plus the door cell's local height.
	/// Returns <c>null</c> when the prefab authors no door.
	/// </summary>
	public (int X, int Z, int StepX, int StepZ, int OpenY)? DoorWorld() => DoorWorld(_prefab, OriginX, OriginZ, _rotation);

	/// <summary>
	/// The door of <paramref name="prefab"/> when it is built at the origin and rotated
	/// <paramref name="rotation"/>. The result holds the door's world cell, the outward step
	/// and the door's local Y. Returns <c>null</c> when the prefab authors no door.
	/// </summary>
	public static (int X, int Z, int StepX, int StepZ, int Y)? DoorWorld(
		IPrefab prefab, int originX, int originZ, int rotation)
	{
		if (prefab is not AuthoredPrefab def) return null;

		int dx, dz, dy;

		if (def.Definition.Doors.Count > 0)
		{
			var door = FreeBuilding.FrontOf(def.Definition.Doors, d => d.Face);

			if (door is null) return null;

			(dx, dz, dy) = (door.X1, (door.Z0 + door.Z1) / 2, door.Y0);
		}
		else if (def.Definition.Ops.FirstOrDefault(op => op.Material == "DOOR") is { } oldD)
		{
			(dx, dz, dy) = (oldD.X1, (oldD.Z0 + oldD.Z1) / 2, oldD.Y0);
		}
		else
		{
			return null;
		}

		int sizeX = prefab.SizeX, sizeZ = prefab.SizeZ;

		// This is the same mapping as Cell, with the door's local X taken as its far edge (X1) and
		// its Z as the midpoint of Z0 and Z1.
		var (cx, cz) = (rotation & 3) switch
		{
			1 => (originX + (sizeZ - 1 - dz), originZ + dx),
			2 => (originX + (sizeX - 1 - dx), originZ + (sizeZ - 1 - dz)),
			3 => (originX + dz, originZ + (sizeX - 1 - dx)),
			_ => (originX + dx, originZ + dz),
		};

		// The outward step is local +X, rotated clockwise with the structure. Rotation 1 gives +Z
		// and rotation 2 gives -X. This assumes doors open toward the prefab's +X side.
		var (sx, sz) = (rotation & 3) switch
		{
			1 => (0, 1),
			2 => (-1, 0),
			3 => (0, -1),
			_ => (1, 0),
		};

		return (cx, cz, sx, sz, dy);
	}

	public override RectI Bounds
	{
		get
		{
			var footprint = Footprint;

			// The bounds must cover the widest zone ShapeColumn touches: the apron, the tree-clear
			// ring, or the pad plus its longest ramp. Columns outside the bounds are rejected
			// early.
			return footprint.Expanded(Math.Max(Math.Max(Apron, KeepsTreesOff), DoorPad is null ? 0 : DoorPadDepth + DoorBlendMax));
		}
	}

	/// <summary>How far out <see cref="ShapeColumn"/> keeps trees off: the tree clearance,
	/// but at least <see cref="FellRootClearance"/>.</summary>
	int KeepsTreesOff => Math.Max(TreeClearance, FellRootClearance);

	/// <summary>The prefab's own footprint: the cells its geometry stands on.</summary>
	public RectI Footprint => RectI.FromSize(OriginX, OriginZ, WorldSizeX, WorldSizeZ);

	/// <summary>
	/// The footprint plus a two-cell ring: the zone that other generators keep clear.
	/// </summary>
	public RectI Reserved => Footprint.Expanded(2);

	/// <summary>How far the levelled apron reaches past the footprint. At 0 or less, the
	/// terrain under the footprint is left unshaped.</summary>
	public int Apron
	{
		get;
		init;
	} = 2;

	/// <summary>How far out from the footprint trees are kept off (at least
	/// <see cref="FellRootClearance"/>).</summary>
	public int TreeClearance
	{
		get;
		init;
	} = 8;

	/// <summary>The surface block paved onto levelled ground.</summary>
	public BlockType PlatformSurface
	{
		get;
		init;
	} = BlockType.Cobble;

	/// <summary>
	/// The block that fills levelled ground.
	/// </summary>
	public BlockType PlatformFiller
	{
		get;
		init;
	} = BlockType.Stone;

	public StructureFeature(
		IPrefab prefab, ITerrainSampler terrain, int centreX, int centreZ, int groundY,
		int rotation, ulong seed)
	{
		_prefab = prefab;
		// Only the low two bits are kept, so any int maps to a quarter-turn from 0 to 3. For
		// example, 5 becomes 1 and -1 becomes 3.
		_rotation = rotation & 3;
		_seed = seed;

		(OriginX, OriginZ, WorldSizeX, WorldSizeZ) = Anchor(centreX, centreZ,
			prefab.SizeX, prefab.SizeZ, _rotation);

		GroundY = groundY;
		_footing = new();
		// This is a dry build with a null chunk. It only fills _footing, which StandsOn reads. It
		// must run before FindDoorPad and before any ShapeColumn call, and it uses the same seed
		// as Stamp so that the footing matches what gets stamped.
		prefab.Build(new StructureWriter(null, prefab, OriginX, GroundY + 1, OriginZ, _rotation, new(seed)) { Footing = _footing });
		// FindDoorPad reads OriginX, OriginZ and Footprint, so it must come after Anchor sets
		// them.
		_doorPad = FindDoorPad();
		_floorY0 = FloorY0(prefab);
	}

	/// <summary>
	/// The floor's height above the ground line: the door cell's local Y, or 1 when the
	/// prefab authors no door.
	/// </summary>
	public static int FloorY0(IPrefab prefab)
	{
		if (DoorWorld(prefab, 0, 0, 0) is not { } floorAt) return 1;

		return floorAt.Y;
	}

	/// <summary>
	/// World Y of the floor at the door, where the player steps out.
	/// </summary>
	public int ThresholdY => GroundY + _floorY0;

	/// <summary>
	/// The footprint origin for a prefab centred on <c>(centreX, centreZ)</c> and rotated
	/// <paramref name="rotation"/> (low 2 bits, +90° steps), plus the footprint's size in
	/// world axes.
	/// </summary>
	public static (int OriginX, int OriginZ, int WorldSizeX, int WorldSizeZ) Anchor(
		int centreX, int centreZ, int sizeX, int sizeZ, int rotation)
	{
		int worldSizeX = (rotation & 1) == 0 ? sizeX : sizeZ;
		int worldSizeZ = (rotation & 1) == 0 ? sizeZ : sizeX;
		// Odd rotations swap the axes. For example, a 5×3 prefab at rotation 1 with centre (10,
		// 10) gets a world size of 3×5 and an origin of (9, 8). Integer halving puts the extra
		// cell of an even size on the high side.
		return (centreX - worldSizeX / 2, centreZ - worldSizeZ / 2, worldSizeX, worldSizeZ);
	}

	public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
	{
		if (Floating) return false;

		var footprint = Footprint;

		// Everything past this check assumes the column is inside the bounds. The final branch
		// bans trees on every column that reaches it.
		if (!Bounds.Contains(wx, wz)) return false;

		// A column that another feature already claimed stays as it is.
		if (shape.Claimed) return false;

		// River columns keep their shape. Only trees are banned there.
		if (shape.River)
		{
			shape.TreesBanned = true;
			return true;
		}

		// The door pad is levelled to the threshold, so the player steps out onto level ground.
		if (DoorPad is { } hub)
		{
			if (hub.Contains(wx, wz))
			{
				// The pad is repaved only where its height actually changes, so pad columns
				// already at threshold height keep their surface.
				Level(ref shape, ThresholdY, shape.Height != ThresholdY);
				return true;
			}
		}

		// Inside the footprint, columns the structure stands on are levelled to the ground line.
		if (footprint.Contains(wx, wz))
		{
			// Only columns the prefab's blocks rest on are flattened to the ground line. Other
			// footprint columns keep their terrain.
			if (StandsOn(wx, wz))
			{
				Level(ref shape, GroundY, true);
				return true;
			}

			// With no apron, the footprint's open cells stay unclaimed. Returning false lets other
			// features still shape them.
			if (Apron <= 0)
			{
				// No apron: keep trees off, but leave the terrain alone.
				shape.TreesBanned = true;
				return false;
			}

			shape.Claimed = true;
			shape.TreesBanned = true;
			// Blend the surface only on the door's side.
			if (OnDoorSide(wx, wz)) shape.Surface = BlendSurface(wx, wz);

			return true;
		}

		// The door's approach: the terrain ramps towards the threshold height, over a distance
		// that grows with the height difference.
		if (DoorPad is { } pad
			&& new { DX = Math.Max(Math.Max(pad.MinX - wx, wx - pad.MaxX),
					Math.Max(pad.MinZ - wz, wz - pad.MaxZ)) }
				is { DX: int dx })
		{
			int delta = shape.Height - ThresholdY;
			// The ramp length equals the height gap, clamped to the range 2 to 6. For example, a
			// gap of 4 ramps over 4 cells.
			int range = Math.Clamp(Math.Abs(delta), DoorBlendMin, DoorBlendMax);

			if (delta != 0 && dx <= range)
			{
				// Rounded, not truncated, so the ramp steps evenly towards the pad's height.
				int y = ThresholdY + (int)MathF.Round(delta * (dx / (float)(range + 1)));

				// Columns the ramp leaves unchanged fall through, so they can still be handled by
				// the apron or the tree-ban branches.
				if (y != shape.Height)
				{
					shape.Height = y;
					shape.Filler = PlatformFiller;
					shape.Claimed = true;
					shape.TreesBanned = true;
					shape.Surface = BlendSurface(wx, wz);

					return true;
				}
			}
		}

		// The apron around the footprint.
		var ring = footprint.Expanded(Apron);

		if (ring.Contains(wx, wz))
		{
			shape.Claimed = true;
			shape.TreesBanned = true;

			// Blend the surface only on the door's side.
			if (OnDoorSide(wx, wz)) shape.Surface = BlendSurface(wx, wz);

			return true;
		}

		shape.TreesBanned = true;

		return true;
	}

	void Level(ref ColumnShape shape, int to, bool paved)
	{
		shape.Height = to;
		shape.Filler = PlatformFiller;

		if (paved) shape.Surface = PlatformSurface;

		shape.Claimed = true;
		shape.TreesBanned = true;
	}

	/// <summary>
	/// The level ground past the door, or <c>null</c> when there is no door or the structure
	/// is <see cref="Floating"/>.
	/// </summary>
	public RectI? DoorPad => Floating ? null : _doorPad;

	/// <summary>
	/// The door pad plus the approach ramp around it: everything that <see cref="ShapeColumn"/>
	/// grades for the door. A survey of already-levelled ground must look here, not only at
	/// the pad.
	/// </summary>
	public RectI? DoorApproach => DoorPad is { } p ? p.Expanded(DoorBlendMax) : null;

	/// <summary>Whether the structure's own blocks stand on the footprint column
	/// <c>(wx, wz)</c>.</summary>
	public bool StandsOn(int wx, int wz) => _footing.Contains((wx, wz));

	RectI? FindDoorPad() => DoorPadFor(_prefab, OriginX, OriginZ, _rotation, Footprint);

	/// <summary>
	/// The levelled pad that a structure's door opens onto: three cells out past its
	/// threshold and three wide (one either side of the step). Returns <c>null</c> when the
	/// prefab authors no door.
	/// </summary>
	public static RectI? DoorPadFor(
		IPrefab prefab, int originX, int originZ, int rotation, RectI footprint)
	{
		if (DoorWorld(prefab, originX, originZ, rotation) is not (int dx, int dz, int sx, int sz, _))

			return null;

		// If the door cell lies inside the footprint, the pad starts one step outward. Otherwise
		// it starts on the door cell itself. Either way, the pad covers DoorPadDepth cells along
		// the step.
		int d = footprint.Contains(dx, dz) ? 1 : 0;
		// The half-width runs across the step. A step of (1, 0) widens the pad in Z by one cell on
		// each side, which gives a pad 3 deep and 3 wide.
		int px = Math.Abs(sz), pz = Math.Abs(sx);
		int minX = dx + sx * d - px, minZ = dz + sz * d - pz;
		int maxX = dx + sx * (d + DoorPadDepth - 1) + px, maxZ = dz + sz * (d + DoorPadDepth - 1) + pz;

		// A negative step makes the max come out lower than the min, so the corners are reordered.
		return new(Math.Min(minX, maxX), Math.Min(minZ, maxZ), Math.Max(minX, maxX), Math.Max(minZ, maxZ));
	}

	/// <summary>
	/// Whether a column lies on the door's side of the footprint's centre, that is, whether
	/// its offset from the centre points the same way as the door's offset.
	/// </summary>
	bool OnDoorSide(int wx, int wz)
	{
		if (DoorWorld() is not { } door) return false;

		float cx = OriginX + WorldSizeX * 0.5f, cz = OriginZ + WorldSizeZ * 0.5f;
		float ox = door.X + 0.5f - cx, oz = door.Z + 0.5f - cz;

		// The dot product of the column's offset and the door's offset, both measured from the
		// centre of the footprint. A result of exactly 0, on the perpendicular line, counts as off
		// the door side.
		return (wx + 0.5f - cx) * ox + (wz + 0.5f - cz) * oz > 0f;
	}

	/// <summary>
	/// The platform surface, fading to gravel with distance from the footprint across the
	/// apron. Per-column noise makes the choice, so the edge is not a hard line.
	/// </summary>
	BlockType BlendSurface(int wx, int wz)
	{
		var f = Footprint;

		// The Chebyshev distance outside the footprint. It is 0 or less inside.
		int dist = Math.Max(Math.Max(f.MinX - wx, wx - f.MaxX), Math.Max(f.MinZ - wz, wz - f.MaxZ));

		// The chance of gravel grows with distance across the apron. At dist ≥ Apron the surface
		// is gravel unless the hash exceeds 1. The Math.Max guard avoids dividing by zero when
		// Apron is 0.
		return Noise.Hash2(wx, wz, (int)_seed) > (float)dist / Math.Max(1, Apron) ? PlatformSurface : BlockType.Gravel;
	}

	public override void Stamp(Chunk chunk)
	{
		// Clear any tree parts that intrude on the build volume first.
		FellIntrudingTrees(chunk);

		var writerAtChunk =
			new StructureWriter(chunk, _prefab, OriginX, GroundY + 1, OriginZ, _rotation,
				new(_seed))
			   { DropClip = InteriorClip is not null };

		// When InteriorClip is set, this build drops every Clip block. The loop below must run
		// after it, or the restored cells would be wiped again.
		_prefab.Build(writerAtChunk);

		if (InteriorClip is not { } keep) return;

		// The build dropped its Clip. Put back only the interior cells that keep theirs.
		writerAtChunk.DropClip = false;

		foreach (var (x, y, z) in keep)
			writerAtChunk.Set(x, y, z, BlockType.Clip);
	}

	/// <summary>
	/// Clears tree blocks from this chunk's share of the build volume. The volume is the
	/// footprint plus a small ring, from the cell above the ground line to a little past the
	/// prefab's top.
	/// </summary>
	void FellIntrudingTrees(Chunk chunk)
	{
		// Clipped to the chunk. The volume starts at the cell above the ground line, so a chunk
		// entirely beneath it does nothing.
		var footprint = Footprint.Expanded(FellRadius);

		// Chunks are 32 cells on each axis. The felling box is clipped to this chunk, so an empty
		// range (x0 > x1 and so on) skips the loops, and nothing outside the chunk is touched.
		int x0 = Math.Max(chunk.OriginX, footprint.MinX), x1 = Math.Min(chunk.OriginX + 32 - 1, footprint.MaxX);
		int z0 = Math.Max(chunk.OriginZ, footprint.MinZ), z1 = Math.Min(chunk.OriginZ + 32 - 1, footprint.MaxZ);
		// The top reaches three cells past the prefab's height, so canopy that overhangs the roof
		// is cleared too. The bottom is the cell above the ground line, so terrain and roots below
		// it are kept.
		int y0 = Math.Max(chunk.OriginY, GroundY + 1), y1 = Math.Min(chunk.OriginY + 32 - 1, GroundY + _prefab.SizeY + 3);

		for (int y = y0; y <= y1; y++)
			for (int z = z0; z <= z1; z++)
				for (int x = x0; x <= x1; x++)
				{
					int lx = x - chunk.OriginX, ly = y - chunk.OriginY, lz = z - chunk.OriginZ;

					if (!Blocks.IsTreePart(chunk.Get(lx, ly, lz))) continue;

					// This writes the raw array directly rather than going through the structure
					// writer, so felling never marks footing and never applies the writer's Clip
					// handling.
					chunk.Raw[Chunk.Index(lx, ly, lz)] = BlockType.Air;
				}
	}

}
