using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// one random farm as a story site gives it: the ground poi, the farmhouse, the field anchors.
//
// this is what story checks judge by. a line names the random point it's about (door, woodpile,
// flax row, mill floor), and the runtime reads those from here — there's no fixed farm on disk
// any more, every game is a fresh one.
public sealed class StoryFarm
{
	public StoryFarm(SavedStorySite site, IReadOnlyList<WorldFeature> features)
	{
		Site = site;
		Features = features;
	}

	public SavedStorySite Site { get; }
	public IReadOnlyList<WorldFeature> Features { get; }

	/// <summary>
	/// Only the first ground feature counts; any further ones are ignored.
	/// </summary>
	public PoiFeature? Ground => Features.OfType<PoiFeature>().FirstOrDefault();
	public StructureFeature? House => Features.OfType<StructureFeature>().FirstOrDefault(f => f.Name == "bramble_farmhouse");

	// above the middle of the ground — where the bell hangs, and what "is there anything here" measures from.
	public Vector3 Centre => new Vector3(Site.X + 0.5f, Ground?.GroundY ?? 92, Site.Z + 0.5f);

	// the outer door: where it stands and which way it faces.
	public (Vector3 Stand, Vector3 Out)? Door
	{
		get
		{
			var h = House;
			if (h == null) return null;
			var spot = h.DoorWorld();
			if (spot == null) return null;
			var (x, z, dx, dz, doorY) = spot.Value;
			// The half-block offsets centre the stand point on its cell; the door's height is
			// relative to the house's ground.
			return (new Vector3(x + 0.5f, h.GroundY + doorY, z + 0.5f), new Vector3(dx, 0, dz));
		}
	}

	// which way the site faces, from its turn.
	public Vector3 Front => Site.Turn switch
	{
		1 => Vector3.UnitX,
		2 => Vector3.UnitZ,
		3 => -Vector3.UnitX,
		_ => -Vector3.UnitZ,
	};

	// the way out, as points the player walks: a spot out beyond the first gate, then the road cell
	// furthest toward the front, then the road cell nearest the door.
	public List<Vector3> Way()
	{
		var ground = Ground;
		// With no ground or no roads the way is empty, even if there is a gate.
		if (ground == null || ground.Blueprint.Roads.Count == 0) return new List<Vector3>();

		var roads = ground.Blueprint.Roads;
		var front = Front;
		Vector3 World(PoiCell c)
		{
			var x = Site.X + c.X;
			var z = Site.Z + c.Z;
			return new Vector3(x + 0.5f, ground.HeightAt(x, z), z + 0.5f);
		}

		// the road cell furthest to the front, and the one nearest the door (or, with no door, the one
		// furthest to the back).
		var end = roads.MaxBy(c => c.X * front.X + c.Z * front.Z)!;
		// Distance is measured in world X/Z against the door's stand spot, so cells are offset by
		// the site first.
		var beyond = Door is { } door
			? roads.MinBy(c => Vector2.Distance(new Vector2(Site.X + c.X, Site.Z + c.Z), new Vector2(door.Stand.X, door.Stand.Z)))!
			: roads.MinBy(c => c.X * front.X + c.Z * front.Z)!;
		// One cell can be both furthest front and nearest the door; it is listed once, never
		// twice.
		var points = beyond == end
			? new List<Vector3> { World(end) }
			: new List<Vector3> { World(end), World(beyond) };

		// and a point forty blocks out past the first gate, in the gate's direction from the centre.
		var gate = ground.Blueprint.Gates.FirstOrDefault();
		if (gate != null)
		{
			var len = MathF.Sqrt(gate.X * gate.X + gate.Z * gate.Z);
			// A gate at the centre has no direction of its own, so it falls back to +X rather than
			// dividing by a near-zero length.
			var (ox, oz) = len < 1f ? (1f, 0f) : (gate.X / len, gate.Z / len);
			// Worked: gate (3,4) gives length 5 and unit (0.6,0.8), so the point sits 24 blocks
			// further along X and 32 along Z from the gate cell.
			var wx = Site.X + gate.X + (int)MathF.Round(ox * 40f);
			var wz = Site.Z + gate.Z + (int)MathF.Round(oz * 40f);
			// Goes in at the front, so the walk reads far point, road end, then the cell by the
			// door.
			points.Insert(0, new Vector3(wx + 0.5f, ground.HeightAt(wx, wz), wz + 0.5f));
		}
		return points;
	}

	// the woodpile the acorn logs stand on when a line NAMES it as such: the ground's first resource.
	// null when there is none, so the caller is told, and the line stays where it was.
	public Vector3? Woodpile
	{
		get
		{
			var ground = Ground;
			var r = ground?.Blueprint.Resources.FirstOrDefault();
			return r == null ? null : ground!.ResourceWorld(r);
		}
	}

	// the farmhouse piece a line names: which piece, and which storey. the name is all the save
	// names — "the wheel" is the one on the main floor, "the wheel above" the warehouse's own — so
	// which storey a piece belongs to has to come from the design, the same phases as drawing it.
	// null means the design named nothing of that kind, which isn't yours to walk to.
	public (Vector3 At, int Heading)? HousePiece(string assetId, bool? upper = default)
	{
		var house = House;
		// Without interior furniture there is nothing named, so the design's list is not used
		// here, unlike the mill.
		if (house?.InteriorFurniture is not { } furnishings) return default;
		var design = BuildingDesign.ResolveDesign(house.Name);
		if (design == null) return default;

		var (lx, lz) = BuildingExport.PublishOffset(design);
		foreach (var f in furnishings)
			if (string.Equals(f.AssetId, assetId, StringComparison.OrdinalIgnoreCase) &&
				(upper is not { } u || f.Upper == u) &&
				BuildingDesign.ResolveAsset(f.AssetId) is { } asset)
				return BuildingFurniture.PieceAt(house, design, f, asset, lx, lz);
		return default;
	}

	// the floor a windmill line is judged on: its own blueprint's names (the great one's, if there is one).
	public StructureFeature? Windmill =>
		Features.OfType<StructureFeature>().FirstOrDefault(f => f.Name == "farm_windmill_great")
		?? Features.OfType<StructureFeature>().FirstOrDefault(f => f.Name == "farm_windmill");

	public (Vector3 At, int Heading)? MillPiece(string assetId)
	{
		if (Windmill is not { } mill) return null;
		var design = BuildingDesign.ResolveDesign(mill.Name);
		if (design == null) return null;
		var (lx, lz) = BuildingExport.PublishOffset(design);
		// A mill with no furniture of its own falls back to its design's list.
		foreach (var f in mill.InteriorFurniture ?? design.Furniture)
			if (string.Equals(f.AssetId, assetId, StringComparison.OrdinalIgnoreCase) &&
				BuildingDesign.ResolveAsset(f.AssetId) is { } asset)
				return BuildingFurniture.PieceAt(mill, design, f, asset, lx, lz);
		return null;
	}

	// where milo's bags stand — the flax rows the farm growth gave out, all of them.
	//
	// Only the flax that grows — the ring of open ground around the settlement can carry flax of its
	// own, and that is not a row in anyone's field.
	//
	// Cached: the growth is laid once per settlement, so the answer can't change.
	List<Vector3>? _flax;
	/// <summary>
	/// Cached on first read; with no ground the empty list is cached too, so ground added later is
	/// not seen.
	/// </summary>
	public IReadOnlyList<Vector3> Flax => _flax ??= Ground is { } ground
		? ground.Blueprint.Resources.Where(r => r.Kind == ResourceKind.Flax && !r.RingOre && ground.Grows(r))
			.Select(ground.ResourceWorld).ToList()
		: new();

	// a point some blocks out in front of the outer door, on its outward side — where the line's
	// first guard is made to stand so the player walks up to be spoken to by it. If there's no door,
	// a few blocks off the bell instead.
	public Vector3 BeforeTheDoor(float blocksOut, float blocksAside = 0)
	{
		// With no door the offsets are applied along world axes from the centre: blocksOut along
		// +Z, blocksAside along +X.
		if (Door is not var (stand, outward))
			return Centre + new Vector3(blocksAside, 0, blocksOut);
		// Outward turned a quarter about Y; for outward (0,0,-1) this gives (1,0,0).
		var right = new Vector3(-outward.Z, 0, outward.X);
		return stand + outward * blocksOut + right * blocksAside;
	}
}
