namespace Belnozo.World;

/// <summary>
/// The water mesh checks: a chunk of water meshed on its own, its surface read back from the
/// offsets the mesher packs into each water corner.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>One water face as meshed: its face index, the column it stands at, and the least
    /// and greatest height of its corners.</summary>
    private readonly record struct WaterQuad(int Face, int X, int Z, float Bottom, float Top, float[] Heights, (int X, int Z)[] Corners);

    /// <summary>A chunk with a stone bed to y 5 and water from 6 up to the level each column
    /// <paramref name="level"/> gives, meshed alone.</summary>
    private static List<WaterQuad> MeshWater(Func<int, int, int> level)
    {
        var chunk = new Chunk(new ChunkPos(0, 0, 0));
        for (int z = 0; z < Chunk.Size; z++)
            for (int x = 0; x < Chunk.Size; x++)
            {
                for (int y = 0; y <= 5; y++) chunk.Raw[Chunk.Index(x, y, z)] = BlockType.Stone;
                for (int y = 6; y <= level(x, z); y++) chunk.Raw[Chunk.Index(x, y, z)] = BlockType.Water;
            }
        chunk.MarkGenerated();
        var mesh = ChunkMesher.Build(chunk, new Neighborhood(new Chunk[27], 0, true));
        var quads = new List<WaterQuad>();
        var verts = mesh.WaterVertices;
        for (int i = 0; i + 3 < verts.Length; i += 4)
        {
            var heights = new float[4];
            var corners = new (int, int)[4];
            int face = 0;
            for (int k = 0; k < 4; k++)
            {
                uint p = verts[i + k];
                int x = (int)(p & 63), y = (int)((p >>> 6) & 63), z = (int)((p >>> 12) & 63);
                face = (int)((p >>> 18) & 7);
                // The surface offset rides in the AO bits (low two) and the tint bits (high two);
                // a corner that carries none stands where its cell's corner does.
                int encoded = ChunkMesher.AoOf(p) | ((int)(p >>> 30) << 2);
                heights[k] = encoded == 0 ? y : y + (encoded - 8) / 8f;
                corners[k] = (x, z);
            }
            int cx = corners.Min(c => c.Item1), cz = corners.Min(c => c.Item2);
            quads.Add(new WaterQuad(face, cx, cz, heights.Min(), heights.Max(), heights, corners));
        }
        return quads;
    }

    /// <summary>A sea of one level meshes its whole top at that level: no corner of its surface
    /// steps, since no two columns it averages differ.</summary>
    private static bool WaterRamps_OnlyStepOnAValuesBoundaryNotAcrossOne()
    {
        var tops = MeshWater((_, _) => 10).Where(q => q.Face == 2).ToList();
        if (tops.Count == 0) { Console.WriteLine("    a flat sea meshed no surface at all"); return false; }
        foreach (var quad in tops)
            if (quad.Bottom != 11f || quad.Top != 11f)
            {
                Console.WriteLine($"    the flat sea's surface over ({quad.X},{quad.Z}) runs {quad.Bottom:0.###} to {quad.Top:0.###}, not flat at 11");
                return false;
            }
        return true;
    }

    /// <summary>Where the water's level steps up one voxel the surface ramps across the step - the
    /// corners on the line stand between the two levels and no corner climbs more than half a voxel
    /// from its neighbour - and the face left under the step is no full wall.</summary>
    private static bool WaterHangsAOneVoxelStepFromLand()
    {
        var quads = MeshWater((x, _) => x < 16 ? 10 : 11);
        var tops = quads.Where(q => q.Face == 2 && q.Z == 16).OrderBy(q => q.X).ToList();
        var line = new SortedDictionary<int, float>();
        foreach (var quad in tops)
            for (int k = 0; k < 4; k++)
                if (quad.Corners[k].Z == 16) line[quad.Corners[k].X] = quad.Heights[k];
        if (!line.TryGetValue(16, out float onStep))
        { Console.WriteLine("    the stepped water meshed no surface over the step"); return false; }
        if (!(onStep > 11f && onStep < 12f))
        { Console.WriteLine($"    the surface on the step stands at {onStep:0.###}, not between the levels 11 and 12"); return false; }
        float? last = null;
        foreach (var (x, height) in line)
        {
            if (last is float before && MathF.Abs(height - before) > 0.5f + 0.001f)
            { Console.WriteLine($"    the surface climbs {height - before:0.###} from one corner to the next at x {x}: a wall, not a ramp"); return false; }
            last = height;
        }
        foreach (var skirt in quads.Where(q => q.Face == 1 && q.X == 16 && q.Z == 16))
            if (skirt.Top - skirt.Bottom >= 1f)
            { Console.WriteLine($"    under the step the water shows a face {skirt.Top - skirt.Bottom:0.###} high: a wall"); return false; }
        return true;
    }

    /// <summary>Where the water's level steps up two voxels its face toward the lower water hangs as
    /// one sheet from the lower level to the upper, with no notch left open between its cells.</summary>
    private static bool WaterRidgeHangsATwoVoxelWaterfall()
    {
        var faces = MeshWater((x, _) => x < 16 ? 10 : 12)
            .Where(q => q.Face == 1 && q.X == 16 && q.Z == 16)
            .OrderBy(q => q.Bottom).ToList();
        if (faces.Count == 0) { Console.WriteLine("    the two-voxel step meshed no face toward the lower water"); return false; }
        if (faces[0].Bottom > 11f)
        { Console.WriteLine($"    the sheet starts at {faces[0].Bottom:0.###}, above the lower water's surface at 11"); return false; }
        float reached = faces[0].Top;
        foreach (var face in faces.Skip(1))
        {
            if (face.Bottom > reached + 0.001f)
            { Console.WriteLine($"    the sheet is notched: open from {reached:0.###} to {face.Bottom:0.###}"); return false; }
            reached = MathF.Max(reached, face.Top);
        }
        if (reached < 13f - 0.001f)
        { Console.WriteLine($"    the sheet reaches only {reached:0.###}, short of the upper water's surface at 13"); return false; }
        return true;
    }
}
