namespace Belnozo.World.Rivers;

public static partial class RiverNetReport
{
    /// <summary>
    /// The PICTURE: one pixel for every lattice node, the sea dark blue, the land shaded green to
    /// brown by its height, the lakes flooded at their level in light blue, the river segments in
    /// blue over it and the falls in red.
    /// </summary>
    static void Draw(Drainage d, RiverNetwork network, string png)
    {
        var l = d.Lattice;
        int side = l.Side;
        var rgb = new byte[side * side * 3];
        for (int node = 0; node < l.NodeCount; node++)
        {
            int wx = l.WorldX(node), wz = l.WorldZ(node);
            var (r, g, b) = d.H[node] <= TerrainGenerator.Sea ? SeaColour : network.LakeLevel(wx, wz) >= 0 ? LakeColour : Land(d.H[node]);
            Put(rgb, side, l.Column(node), l.Row(node), r, g, b);
        }
        // Each segment is stepped at a quarter of the spacing, so no node it passes is missed.
        foreach (var s in network.Segments)
        {
            float dx = s.BX - s.AX, dz = s.BZ - s.AZ;
            int steps = Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz) * 4f / l.Spacing));
            for (int k = 0; k <= steps; k++)
            {
                float t = k / (float)steps;
                PutWorld(rgb, l, s.AX + dx * t, s.AZ + dz * t, RiverColour);
            }
        }
        foreach (var fall in network.Falls)
            PutWorld(rgb, l, fall.X, fall.Z, FallColour);
        PngFile.Write(png, side, side, rgb);
        Console.WriteLine($"wrote {png} ({side} x {side}, one pixel per {l.Spacing}-voxel node)");
    }

    /// <summary>
    /// One square region at full resolution, a pixel for every column: the channels' water, the
    /// lakes, the falls, and the land by the drainage's height at the nearest node. The file is the
    /// zoom spec's last field.
    /// </summary>
    static void DrawZoom(Drainage d, RiverNetwork network, string file, int cx, int cz, int size)
    {
        var l = d.Lattice;
        var rgb = new byte[size * size * 3];
        int x0 = cx - size / 2, z0 = cz - size / 2;
        for (int pz = 0; pz < size; pz++)
        for (int px = 0; px < size; px++)
        {
            int wx = x0 + px, wz = z0 + pz;
            (byte, byte, byte) colour;
            if (network.LakeLevel(wx, wz) >= 0) colour = LakeColour;
            else if (network.Sample(wx, wz).Clearance < 0f) colour = RiverColour;
            else if (!l.Contains(wx, wz)) colour = (0, 0, 0);
            else
            {
                short h = d.H[l.Nearest(wx, wz)];
                colour = h <= TerrainGenerator.Sea ? SeaColour : Land(h);
            }
            Put(rgb, size, px, pz, colour.Item1, colour.Item2, colour.Item3);
        }
        foreach (var fall in network.Falls)
        {
            int px = (int)MathF.Floor(fall.X) - x0, pz = (int)MathF.Floor(fall.Z) - z0;
            if (px >= 0 && pz >= 0 && px < size && pz < size) Put(rgb, size, px, pz, FallColour.Item1, FallColour.Item2, FallColour.Item3);
        }
        PngFile.Write(file, size, size, rgb);
        Console.WriteLine($"wrote {file} ({size} x {size} voxels round ({cx}, {cz}))");
    }

    /// <summary>The drawn geometry's counts and the time each stage of the drawing took.</summary>
    static void PrintGeometry(Drainage d, RiverNetwork network)
    {
        var s = network.Stats;
        Console.WriteLine();
        Console.WriteLine("=== the drawn geometry ===");
        Console.WriteLine($"drawn          {network.Segments.Length:N0} segments, {network.Falls.Length:N0} falls, {network.Lakes.Length:N0} lakes " +
            $"({network.Lakes.Sum(k => (long)k.WetCells):N0} wet cells), {network.ShoreEdges.Length:N0} shore edges, " +
            $"{network.BasinRaiseLevel.Count(r => r != 0):N0} basins raised, {network.CellsHoldingSeveralLakes().Count:N0} grid cells holding several lakes");
        Console.WriteLine($"wander         {s.WanderCoursesBent:N0} courses bent, {s.WanderLobes:N0} lobes, {s.WanderLengthAdded:N0} voxels added, {s.WanderMs:0} ms");
        Console.WriteLine($"channels       {s.ChannelsRead:N0} read, {s.ChannelsStraight:N0} straight, {s.ChannelLobes:N0} lobes, {s.ChannelLengthAdded:N0} voxels added, {s.ChannelMs:0} ms");
        Console.WriteLine($"timings        smooth {s.SmoothMs:0} ms, profile {s.ProfileMs:0} ms, falls {s.FallMs:0} ms, segments {s.SegmentMs:0} ms, " +
            $"lakes {s.LakeMs:0} ms, grid {s.GridMs:0} ms, total {s.TotalMs:0} ms");
        Console.WriteLine($"memory         {network.RetainedBytes / 1024.0 / 1024.0:0.0} MB held; hash {network.Hash:X16} over drainage {d.Key}");
    }

    static readonly (byte, byte, byte) SeaColour = (20, 40, 110);
    static readonly (byte, byte, byte) LakeColour = (90, 150, 230);
    static readonly (byte, byte, byte) RiverColour = (30, 90, 230);
    static readonly (byte, byte, byte) FallColour = (230, 40, 30);

    /// <summary>Green at the shore to brown at 200 and over.</summary>
    static (byte, byte, byte) Land(int height)
    {
        float t = Math.Clamp((height - TerrainGenerator.Sea) / (200f - TerrainGenerator.Sea), 0f, 1f);
        return ((byte)(60 + 100 * t), (byte)(140 - 40 * t), (byte)(50 + 20 * t));
    }

    static void Put(byte[] rgb, int width, int x, int y, byte r, byte g, byte b)
    {
        int i = (y * width + x) * 3;
        rgb[i] = r; rgb[i + 1] = g; rgb[i + 2] = b;
    }

    static void PutWorld(byte[] rgb, RiverLattice l, float x, float z, (byte, byte, byte) colour)
    {
        if (!l.Contains(x, z)) return;
        int node = l.Nearest(x, z);
        Put(rgb, l.Side, l.Column(node), l.Row(node), colour.Item1, colour.Item2, colour.Item3);
    }
}
