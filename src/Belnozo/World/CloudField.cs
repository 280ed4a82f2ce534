using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// The cloud deck as boxes on a cell grid: fine cells around the eye out to the fine reach, then
/// rings whose cells double each time out to the deck's reach. Cover is decided per mass of cells
/// in a noise domain that drifts with the wind a whole fine cell at a time; the fraction of a cell
/// is handed to the shader as an offset. Far boxes are squashed into the camera's depth range and
/// fade into the fog before the deck's rim.
/// </summary>
public static class CloudField
{
    /// <summary>The deck never reaches past this many of its cells.</summary>
    private const int CeilingCells = 512;

    /// <summary>The fewest cells a deck reaches.</summary>
    private const int LeastCells = 3;

    /// <summary>The fine window never reaches past this many of its cells, so the deck's boxes fit
    /// the room the renderer keeps for them whatever the dial asks.</summary>
    private const int FineCeilingCells = 32;

    /// <summary>An authored cell size in voxels, never under one.</summary>
    public static int CellVoxels(float cellMetres) => Math.Max(1, WorldScale.ToVoxelsInt(cellMetres));

    /// <summary>The furthest a deck of this cell size reaches, a whole number of its cells.</summary>
    public static int ReachCeiling(int cellVoxels) => Math.Max(1, cellVoxels) * CeilingCells;

    /// <summary>
    /// The deck for these dials: the reach and the fine reach rounded up to whole cells (so every dial
    /// inside one cell plans the same deck) and held under the ceiling, the rings that double out to
    /// the reach, where the fog takes it, and where the far boxes start to be squashed.
    /// </summary>
    public static CloudPlan Plan(WeatherConfig configuration, float farVoxels, float cameraFar)
    {
        int cell = CellVoxels(configuration.CloudCellMetres);
        int ceiling = ReachCeiling(cell);

        int reach = Math.Clamp(WholeCells(WorldScale.ToVoxels(configuration.CloudRadiusMetres), cell), LeastCells * cell, ceiling);
        // The fine window is a whole number of the first ring's cells, so that ring's cells start on
        // its inner edge, and it never holds more than FineCeilingCells of its own cells out.
        int fineReach = Math.Clamp(WholeCells(WorldScale.ToVoxels(configuration.CloudFineRadiusMetres), 2 * cell), 2 * cell, FineCeilingCells * cell);

        // Each ring doubles the cell and the distance covered, until the reach is covered.
        int rings = 0;
        if (fineReach >= reach) fineReach = reach;
        long covered = fineReach;
        while (covered < reach)
        {
            covered <<= 1;
            rings++;
        }
        int coarsest = cell << rings;
        // The reach is a whole number of the coarsest cells, so the last ring tiles out to it.
        reach = Math.Min(WholeCells(reach, coarsest), ceiling / coarsest * coarsest);

        // The fog takes the deck a coarsest cell inside its rim: as far as the snapped centre can
        // leave the eye from it.
        float fadeFar = reach - coarsest;

        // Past the furthest land the eye can see - a chunk past the view's far distance, from as
        // high as the world's lid - the boxes are pulled in, and they never pass the far plane.
        float limit = MathF.Max(1f, cameraFar * 0.95f);
        float land = farVoxels + Chunk.Size;
        float start = Math.Clamp(MathF.Sqrt(land * land + (float)VoxelWorld.Height * VoxelWorld.Height), 1f, limit);

        return new CloudPlan(cell, coarsest, fineReach, reach, rings, fadeFar, start, limit,
            Math.Clamp(configuration.CloudMaxCoverage, 0f, 1f));
    }

    private static int WholeCells(float voxels, int cell) => (int)MathF.Ceiling(MathF.Max(0f, voxels) / cell) * cell;

    /// <summary>How many fine cells the wind has carried the deck.</summary>
    public static float DriftCells(float driftMetres, int fineCellVoxels) =>
        WorldScale.ToVoxels(driftMetres) / Math.Max(1, fineCellVoxels);

    /// <summary>The drift past its last whole fine cell, in voxels: what the shader adds on.</summary>
    public static float DriftOffsetVoxels(float driftMetres, int fineCellVoxels)
    {
        int cell = Math.Max(1, fineCellVoxels);
        return WorldScale.ToVoxels(driftMetres) - MathF.Floor(DriftCells(driftMetres, cell)) * cell;
    }

    /// <summary>
    /// Where the deck is centred, in the drifted grid (add the whole cells of drift for the world):
    /// the eye snapped to its coarsest cell, so the rings only move when the eye crosses one.
    /// </summary>
    public static (int X, int Z) Centre(in CloudPlan plan, float driftMetres, float eyeX, float eyeZ)
    {
        int coarsest = Math.Max(1, plan.CoarsestCellVoxels);
        int shift = WholeShift(driftMetres, plan.FineCellVoxels);
        int x = (int)MathF.Floor((eyeX - shift) / coarsest) * coarsest;
        int z = (int)MathF.Floor(eyeZ / coarsest) * coarsest;
        return (x, z);
    }

    private static int WholeShift(float driftMetres, int fineCellVoxels) =>
        (int)MathF.Floor(DriftCells(driftMetres, fineCellVoxels)) * Math.Max(1, fineCellVoxels);

    /// <summary>
    /// Lays the deck's boxes for this cover into <paramref name="into"/>: each ring's cloudy cells,
    /// joined into runs along X, over the square the reach spans round the snapped centre.
    /// </summary>
    public static void Boxes(float driftMetres, float coverage, in CloudPlan plan, int deckVoxels, float eyeX, float eyeZ,
        List<CloudBox> into)
    {
        into.Clear();
        float cover = Math.Clamp(coverage, 0f, plan.MaxCoverage);
        if (cover <= 0f || plan.ReachVoxels <= 0) return;

        var tuning = WeatherTuning.Current;
        int fine = Math.Max(1, plan.FineCellVoxels);
        int mass = fine * Math.Max(1, tuning.CloudMassCells);
        int shift = WholeShift(driftMetres, fine);
        var (deckX, centreZ) = Centre(in plan, driftMetres, eyeX, eyeZ);
        int centreX = deckX + shift;
        // The world's lid caps the deck: a box keeps under it, thinned and lowered to the room left.
        int room = Math.Max(1, VoxelWorld.Height - deckVoxels);

        int inner = 0;
        for (int ring = 0; ring <= plan.Rings; ring++)
        {
            int cell = fine << ring;
            int outer = Math.Min(plan.ReachVoxels, plan.FineReachVoxels << ring);
            if (outer <= inner) continue;

            // Cell indices in the drifted domain, so a box's world X is its cell times the size plus
            // the whole drift.
            int lowX = FloorDiv(centreX - outer - shift, cell), highX = FloorDiv(centreX + outer - shift, cell);
            int lowZ = FloorDiv(centreZ - outer, cell), highZ = FloorDiv(centreZ + outer, cell);
            for (int cz = lowZ; cz <= highZ; cz++)
            {
                int runStart = 0, runLength = 0, runBase = 0, runThickness = 0;
                for (int cx = lowX; cx <= highX + 1; cx++)
                {
                    bool cloud = false;
                    int baseVoxels = 0, thickness = 0;
                    if (cx <= highX)
                    {
                        float midX = cx * cell + shift + cell * 0.5f;
                        float midZ = cz * cell + cell * 0.5f;
                        float ax = MathF.Abs(midX - centreX), az = MathF.Abs(midZ - centreZ);
                        // The ring is the square out to its outer edge less the inner rings' square.
                        bool inRing = MathF.Max(ax, az) < outer && MathF.Max(ax, az) >= inner;
                        if (inRing)
                        {
                            float noiseX = cx * cell + cell * 0.5f, noiseZ = midZ;
                            float value = Hash(FloorDiv((int)noiseX, mass), FloorDiv((int)noiseZ, mass));
                            if (value < cover)
                            {
                                cloud = true;
                                // Denser masses sit lower steps and stand thicker.
                                float depth = 1f - value / cover;
                                int steps = Math.Max(0, tuning.CloudBaseStepsAtFullCover);
                                baseVoxels = (int)MathF.Round((1f - depth) * cover * steps) * tuning.CloudBaseStepVoxels;
                                thickness = Math.Max(1, (int)MathF.Round(tuning.CloudThicknessVoxels
                                    * float.Lerp(1f, MathF.Max(1f, tuning.CloudHeavyThickness), depth * cover)));
                                thickness = Math.Min(thickness, room);
                                baseVoxels = Math.Min(baseVoxels, room - thickness);
                            }
                        }
                    }

                    bool joins = cloud && runLength > 0 && baseVoxels == runBase && thickness == runThickness;
                    if (joins)
                    {
                        runLength++;
                        continue;
                    }
                    if (runLength > 0)
                        into.Add(new CloudBox(runStart, cz, runLength, cell, shift, runBase, runThickness));
                    runLength = 0;
                    if (cloud)
                    {
                        runStart = cx;
                        runLength = 1;
                        runBase = baseVoxels;
                        runThickness = thickness;
                    }
                }
            }
            inner = outer;
        }
    }

    private static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

    /// <summary>A mass's value in [0, 1), the same for the same mass on every build.</summary>
    private static float Hash(int x, int z)
    {
        uint h = (uint)x * 0x8DA6B343u ^ (uint)z * 0xD8163841u;
        h ^= h >> 13;
        h *= 0x5BD1E995u;
        h ^= h >> 15;
        return (h & 0xFFFFFF) / (float)0x1000000;
    }

    /// <summary>The box's corners in world voxels, on the deck, moved on by <paramref name="shiftVoxels"/>.</summary>
    public static CloudExtent Extent(CloudBox box, int deckVoxels, float shiftVoxels)
    {
        float minX = box.CellX * box.CellVoxels + box.ShiftVoxels + shiftVoxels;
        float minZ = box.CellZ * box.CellVoxels;
        float minY = deckVoxels + box.BaseVoxels;
        return new CloudExtent(minX, minY, minZ,
            minX + box.LengthCells * box.CellVoxels, minY + box.ThicknessVoxels, minZ + box.CellVoxels);
    }

    /// <summary>
    /// How much of the fog a box at this distance takes: none before <paramref name="fadeStart"/> of
    /// the way to <paramref name="fadeFar"/>, all of it from there on, smoothly between.
    /// </summary>
    public static float FogWeight(float distance, float fadeFar, float fadeStart)
    {
        if (fadeFar <= 0f || distance >= fadeFar) return 1f;
        float start = Math.Clamp(fadeStart, 0f, 0.999f) * fadeFar;
        if (distance <= start) return 0f;
        float t = (distance - start) / (fadeFar - start);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Where a box at this distance is drawn: as it is up to the squash start, then pulled in ever
    /// closer to the limit, which it never reaches, keeping the order of distances.
    /// </summary>
    public static float ShellDistance(float distance, float squashStart, float squashLimit)
    {
        if (distance <= squashStart || squashLimit <= squashStart) return distance;
        float room = squashLimit - squashStart;
        return squashStart + room * (1f - MathF.Exp(-(distance - squashStart) / room));
    }

    /// <summary>
    /// How far the sky this deck fills may miss the cover asked of it: the masses are few on a
    /// small or coarse deck, so its cover is a rougher sample.
    /// </summary>
    public static float CoverTolerance(in CloudPlan plan)
    {
        int mass = Math.Max(1, plan.FineCellVoxels * Math.Max(1, WeatherTuning.Current.CloudMassCells));
        double across = 2.0 * plan.ReachVoxels / mass;
        double masses = Math.Max(1.0, across * across);
        return (float)Math.Min(0.5, 0.02 + 3.0 / Math.Sqrt(masses));
    }
}
