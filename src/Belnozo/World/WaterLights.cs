namespace Belnozo.World;

using System;
using System.Collections.Generic;
using System.Numerics;

/// <summary>
/// A world's glowing blocks, as the water shader's light uniform. Emitters are grouped per chunk
/// into <see cref="ClusterCell"/> bricks; a cluster's reach is <c>40 + 16 * whole</c>, its colour its
/// emitters' unit colours averaged, and its strength <c>min(sqrt(emission), 3)</c> scaled by how
/// exposed its most open emitters are. The best <see cref="Max"/> clusters near the eye are kept.
/// </summary>
public sealed class WaterLights
{
	/// <summary>The uniform's rows: 32 vec4 pairs (Positions + Colours).</summary>
	public const int Max = 32;

	/// <summary>A cluster's cell edge, in voxels.</summary>
	public const int ClusterCell = 8;

	private VoxelWorld? _world;
	private int _frames;

	/// <summary>What <see cref="Gather"/> last filled.</summary>
	public int Count { get; private set; }

	/// <summary>
	/// Picks: for each drawn chunk with emitters near the eye (re-clustered only when its light epoch
	/// changes), every cluster within <paramref name="reachVoxels"/> scored
	/// <c>shown / (1 + distance**2 / 256)</c>. Fills <see cref="Positions"/>/<see cref="Colours"/>
	/// (one row per light: position xyz + reach w, colour xyz + phase w) and sets <see cref="Count"/>.
	/// </summary>
	public void Gather(VoxelWorld world, Vector3 eye, float reachVoxels, Vector3 fireColour)
	{
		Count = 0;
		// Cached clusters belong to a single world, so switching worlds drops all of them.
		if (!ReferenceEquals(world, _world))
		{
			_known.Clear();
			_world = world;
		}
		// 0 in full light and 1 in darkness; it lifts shown towards whole further down.
		float dark = 1f - Math.Clamp(world.SampleLight(eye).Item1, 0f, 1f);
		// Example: reach 100 gives 4 rows, so a 9x9x9 block of chunks is scanned.
		int rows = (int)MathF.Ceiling(reachVoxels / 32f);
		ChunkPos at = VoxelWorld.WorldToChunk(eye);
		float limit = reachVoxels * reachVoxels;
		for (int y = -rows; y <= rows; y++)
			for (int z = -rows; z <= rows; z++)
				for (int x = -rows; x <= rows; x++)
				{
					ChunkPos pos = new(at.X + x, at.Y + y, at.Z + z);
					if (!world.TryGetDrawnChunk(pos, out Chunk? chunk, out byte[]? light, out int epoch) || !chunk.HasEmitters) continue;
					// Clusters are rebuilt only when the chunk's light epoch moves; otherwise the
					// cached array is reused.
					if (!_known.TryGetValue(pos, out (int Epoch, Cluster[] Clusters) cached) || cached.Epoch != epoch)
					{
						cached = (epoch, ClustersOf(chunk, light, fireColour));
						_known[pos] = cached;
					}
					foreach (Cluster c in cached.Clusters)
					{
						float away = Vector3.DistanceSquared(c.Position, eye);
						if (away > limit) continue;
						// The darker it is at the eye, the closer a cluster counts to its whole strength
						float shown = MathF.Max(c.Shown, dark * c.Whole);
						if (shown <= 0.001f) continue;
						Cluster rowUp = c with { Shown = shown };
						// Example: shown 2 at 16 voxels away scores 2 / (1 + 256/256) = 1.
						Offer(rowUp, shown / (1f + (away / 256f)));
					}
				}
		for (int i = 0; i < Count; i++)
		{
			Cluster c = _chosen[i];
			Positions[i] = new(c.Position, c.Reach);
			Colours[i] = new(c.Colour * c.Shown, PhaseOf(c.Position));
		}

		// Every 240 frames, drop cached chunks that have fallen well outside the gathered rows
		if (++_frames % 240 == 0)
		{
			// Twice the scanned rows plus 2, so chunks just outside the scan are kept cached.
			int window = rows * 2 + 2;
			foreach (ChunkPos pos in _known.Keys)
				if (Math.Abs(pos.X - at.X) > window || Math.Abs(pos.Y - at.Y) > window || Math.Abs(pos.Z - at.Z) > window)
					_known.Remove(pos);
		}
	}

	/// <summary>Inserted at its score's slot: descending, ties keeping scan order, at most <see cref="Max"/> kept.</summary>
	private void Offer(Cluster cluster, float score)
	{
		int i = Count;
		if (i == Max)
		{
			// On a tie with the weakest kept score, the newcomer is dropped.
			if (score <= _scores[Max - 1]) return;
			i = Max - 1;
		}
		else
		{
			Count++;
		}
		// The strict < keeps an earlier cluster ahead of a later one with an equal score.
		while (i > 0 && _scores[i - 1] < score)
		{
			_scores[i] = _scores[i - 1];
			_chosen[i] = _chosen[i - 1];
			i--;
		}
		_scores[i] = score;
		_chosen[i] = cluster;
	}

	/// <summary>
	/// Per-cluster flicker offset in [0, 1), hashed from the voxel holding the position, so
	/// neighbouring clusters flicker out of phase.
	/// </summary>
	internal static float PhaseOf(Vector3 p)
	{
		int h = ((int)MathF.Floor(p.X) * 73856093) ^ ((int)MathF.Floor(p.Y) * 19349663) ^ ((int)MathF.Floor(p.Z) * 83492791);
		h = (h ^ (h >>> 13)) * unchecked((int)0x5bd1e995);
		// Only the low 16 bits are used, divided by 65536, so the result stays in [0, 1).
		return ((h ^ (h >>> 15)) & 0xffff) / 65536f;
	}

	/// <summary>A source's own unit colour: lava burns orange, and a bloom's glow is its brightest channel normalised.</summary>
	internal static Vector3 ColourOf(BlockType block, Vector3 fireColour) => block switch
	{
		BlockType.Lava => new(1f, 0.36f, 0.08f),
		BlockType.CrystalBloom => Brightest(Blocks.Palette[(int)BlockType.CrystalBloom]),
		_ => fireColour,
	};

	private static Vector3 Brightest(Vector3 c)
	{
		float max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
		// A black palette entry would divide by about zero, so white is used in its place.
		return max > 1e-4f ? c / max : Vector3.One;
	}

	/// <summary>
	/// One chunk's clusters: emitting voxels grouped into <see cref="ClusterCell"/> bricks, each
	/// averaged by emission. An emitter's exposure is the brightest light among its own cell (when not
	/// opaque) and its non-opaque neighbours of another block; past the chunk edge it counts as full.
	/// </summary>
	public static Cluster[] ClustersOf(Chunk chunk, byte[] light, Vector3 fireColour)
	{
		// 4**3 cells, no allocation churn: a chunk is re-clustered only when its light changes
		Span<float> exposed = stackalloc float[64], shown = stackalloc float[64];
		Span<Vector3> sum = stackalloc Vector3[64], tint = stackalloc Vector3[64];
		exposed.Clear();
		shown.Clear();
		sum.Clear();
		tint.Clear();
		// Light levels are read only when the array covers the whole chunk; otherwise every open
		// neighbour counts as 15 and the emitter's own cell is ignored.
		bool sleepy = light.Length == 32 * 32 * 32;
		foreach (int slot in chunk.Emitters)
		{
			// The slot layout is x + z*32 + y*1024, matching the light array's index.
			int x = slot & 31, z = (slot >> 5) & 31, y = slot >> 10;
			BlockType block = chunk.Get(x, y, z);
			float emit = Blocks.Emission(block) / 255f;
			if (emit <= 0) continue;
			int e = -1;
			// The emitter's own cell, when light passes through it
			if (!Blocks.IsOpaque(block) && sleepy) e = light[slot] & 15;
			for (int n = 0; n < 6; n++)
			{
				int nx = x + (n == 0 ? -1 : n == 1 ? 1 : 0), ny = y + (n == 2 ? -1 : n == 3 ? 1 : 0), nz = z + (n == 4 ? -1 : n == 5 ? 1 : 0);
				// Past the chunk edge the emitter counts as fully exposed
				if ((uint)nx >= 32 || (uint)ny >= 32 || (uint)nz >= 32)
				{
					e = Math.Max(e, 15);
					continue;
				}
				BlockType neighbour = chunk.Get(nx, ny, nz);
				// Opaque neighbours and ones of the same block feed nothing
				if (Blocks.IsOpaque(neighbour) || neighbour == block) continue;
				e = Math.Max(e, sleepy ? light[Chunk.Index(nx, ny, nz)] & 15 : 15);
			}
			// An emitter that is opaque and fully enclosed by opaque blocks or its own kind stays
			// at -1 and is skipped.
			if (e < 0) continue;
			// 4x4x4 cells, in the same order as slots. Example: (9, 17, 3) gives 1 + 0*4 + 2*16 =
			// 33.
			int slot2 = (x / ClusterCell) + ((z / ClusterCell) * (32 / ClusterCell)) + ((y / ClusterCell) * (32 / ClusterCell) * (32 / ClusterCell));
			// Exposure reaches full weight at light level 6; level 0 gives 0.
			float weight = SmoothStep(0f, 6f, e);
			Vector3 at = new(chunk.OriginX + x + 0.5f, chunk.OriginY + y + 0.5f, chunk.OriginZ + z + 0.5f);
			sum[slot2] += at * emit;
			tint[slot2] += ColourOf(block, fireColour) * emit;
			shown[slot2] += emit;
			exposed[slot2] += emit * weight;
		}
		int members = 0;
		// Counted first so that the array is sized exactly, with one entry per occupied cell.
		for (int i = 0; i < shown.Length; i++) if (shown[i] > 0) members++;
		Cluster[] clusters = new Cluster[members];
		int cursor = 0;
		for (int slot = 0; slot < shown.Length; slot++)
		{
			if (shown[slot] <= 0) continue;
			// Example: total emission 4 gives whole 2 and reach 40 + 32 = 72.
			float whole = MathF.Min(MathF.Sqrt(shown[slot]), 3f);
			// Scaled by the emission-weighted mean exposure, so seen never exceeds whole.
			float seen = whole * (exposed[slot] / shown[slot]);
			clusters[cursor++] = new(sum[slot] / shown[slot], tint[slot] / shown[slot], seen, whole, ReachFor(whole));
		}
		return clusters;
	}

	/// <summary>Lit reach in voxels: 40 plus 16 per unit of whole strength.</summary>
	internal static float ReachFor(float whole) => 40f + (16f * whole);

	private static float SmoothStep(float edge0, float edge1, float x)
	{
		float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
		return t * t * (3f - 2f * t);
	}

	/// <summary>The upload arrays: 4 floats per row (xyz + reach, colour xyz + phase), both <see cref="Max"/> rows.</summary>
	public Vector4[] Positions { get; } = new Vector4[Max];
	/// <summary>See <see cref="Positions"/>.</summary>
	public Vector4[] Colours { get; } = new Vector4[Max];

	private readonly Dictionary<ChunkPos, (int Epoch, Cluster[] Clusters)> _known = [];
	private readonly float[] _scores = new float[Max];
	private readonly Cluster[] _chosen = new Cluster[Max];

	/// <summary>A cluster: its emission-weighted centre, averaged unit colour, shown amount, whole strength, and reach.</summary>
	public readonly record struct Cluster(Vector3 Position, Vector3 Colour, float Shown, float Whole, float Reach);
}
