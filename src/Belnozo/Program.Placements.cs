using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

internal partial class Program
{
    // A report section runs when no filter was given or its name holds
    // the filter text, case aside.
    private static bool SectionSelected(string section, string? only)
    {
        // A null filter selects every section; an empty filter also matches every name.
        return only == null
            || section.Contains(only, StringComparison.OrdinalIgnoreCase);
    }

    // Quotes an argument that holds a space so it can be pasted back
    // onto a command line.
    internal static string QuoteArg(string arg)
    {
        // Only the space character triggers quoting; tabs and embedded quotes pass through
        // unchanged.
        if (!arg.Contains(' '))
        {
            return arg;
        }
        return "\"" + arg + "\"";
    }

    // A cheap fingerprint of a baked model: part count, each part's
    // offset and its opaque vertex data.
    internal static long BakedHash(VoxelModel.Baked baked)
    {
        long hash = baked.Parts.Length;
        foreach ((MeshData mesh, Vector3 offset) in baked.Parts)
        {
            // Offsets are truncated toward zero before mixing, so fractional offsets that differ
            // by less than a unit hash the same, and long arithmetic wraps silently.
            hash = hash * 31L + (long)offset.X * 7L + (long)offset.Y * 5L
                + (long)offset.Z;
            foreach (uint vertex in mesh.OpaqueVertices)
            {
                hash = hash * 31L + vertex;
            }
        }
        return hash;
    }

    // Times the survey and the parallel plate bake at one spot, then
    // bakes the plate again serially and compares the two meshes.
    private static void TimePlateBake(string label, int x, int z,
        TerrainGenerator timeGenerator)
    {
        var watch = Stopwatch.StartNew();
        var survey = new MapSurvey(timeGenerator, x, z, 768, 16);
        long surveyMs = watch.ElapsedMilliseconds;
        int plateChunksY = MapScreen.PlateChunksY(survey);
        // The plate time starts after the survey and stops before the serial bake, so it covers
        // only the parallel bake.
        watch.Restart();
        Action<MicroCanvas> paint = canvas => MapScreen.PaintPlate(
            canvas, survey, null, Array.Empty<(int, int)>(), null);
        VoxelModel.Baked parallel = VoxelModel.Bake(
            paint, 24, plateChunksY, 24, true, false, null);
        long plateMs = watch.ElapsedMilliseconds;
        // The same paint delegate and sizes are reused so that the parallel flag is the only
        // difference between the two bakes.
        VoxelModel.Baked serial = VoxelModel.Bake(
            paint, 24, plateChunksY, 24, false, false, null);
        Console.WriteLine(
            $"{label}: survey {surveyMs} ms, plate {plateMs} ms ({parallel.Parts.Length} chunks)"
            + $" - mesh {(BakedHash(parallel) == BakedHash(serial) ? "matches" : "DIFFERS FROM")} the serial bake");
    }

    // The footprint cells whose four neighbours are all part of the
    // footprint too.
    internal static HashSet<(int, int)> InteriorCells(
        List<BuildingFootCell> plan)
    {
        // Duplicate plan cells collapse here, so a cell listed twice counts once; an empty plan
        // yields an empty set.
        HashSet<(int, int)> cells = plan.Select(c => (c.X, c.Z)).ToHashSet();
        // Only the four edge neighbours are checked, so a cell with a missing diagonal neighbour
        // still counts as interior.
        return cells.Where(c =>
                cells.Contains((c.Item1 - 1, c.Item2))
                && cells.Contains((c.Item1 + 1, c.Item2))
                && cells.Contains((c.Item1, c.Item2 - 1))
                && cells.Contains((c.Item1, c.Item2 + 1)))
            .ToHashSet();
    }
}
