using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// The boss's body projected from a <see cref="MobBlueprint"/> into model units, and the strike tests laid
/// over that body.
/// </summary>
/// <remarks>
/// Everything is given relative to <see cref="Pivot"/>, the centre of the print's base.
/// </remarks>
public sealed class WorldBossFrame
{
    /// <summary>The cells a lump spans on each side, at detail one.</summary>
    public const int BaseLumpCells = 4;

    /// <summary>The sphere the whole beast fills, at the printed size.</summary>
    public const float BaseWeakRadiusUnits = 4.5f;

    /// <summary>How far behind its printed point a head may reach, in cells at detail one.</summary>
    public const int HeadBack = 23;

    /// <summary>How far in front of its printed point a head may reach, in cells at detail one.</summary>
    public const int HeadFront = 3;

    /// <summary>How far above its printed point a head may reach, in cells at detail one.</summary>
    public const int HeadAbove = 16;

    /// <summary>How far below its printed point a head may reach, in cells at detail one.</summary>
    public const int HeadBelow = 7;

    /// <summary>How far to either side of its printed point a head may reach, in cells at detail one.</summary>
    public const int HeadSide = 11;

    /// <summary>The share of a lump's cell size that a lump's hit sphere reaches.</summary>
    public const float WeakRadiusCells = 0.87f;

    /// <summary>The centre of the print's base in model units, for a print of the given detail.</summary>
    public static Vector3 PivotOf(int detail)
    {
        (int wide, _, int deep) = MobDesign.ModelChunks(detail);
        // Each model chunk is 32 cells on a side, so two chunks wide puts the pivot at 32 across.
        return new Vector3(wide * 32 / 2f, 0f, deep * 32 / 2f);
    }

    public int Detail { get; }

    /// <summary>The centre of the print's base — the boss's centre line, and its height.</summary>
    public Vector3 Pivot { get; }

    /// <summary>How many cells tall the body is.</summary>
    public int UnitsTall { get; }

    /// <summary>The printed weak points, relative to the pivot.</summary>
    public IReadOnlyList<Vector3> WeakPoints { get; }

    /// <summary>The index of the weak point sitting highest up, or -1 when there are none.</summary>
    public int Crown { get; }

    /// <summary>The weak points that are heads, highest first.</summary>
    public IReadOnlyList<int> Faces { get; }

    /// <summary>The average of every cell of the body, relative to the pivot.</summary>
    public Vector3 Middle { get; }

    public Vector3 Min { get; }

    public Vector3 Max { get; }

    /// <summary>The centre of every chunk the body fills, relative to the pivot.</summary>
    public IReadOnlyList<Vector3> Lumps { get; }

    /// <summary>The cells a lump spans on each side at the print's detail.</summary>
    public int LumpCells => BaseLumpCells * Detail;

    /// <summary>The radius of the sphere a lump is hit through.</summary>
    public float LumpRadius => LumpCells * WeakRadiusCells;

    /// <summary>The whole boss's sphere, at <see cref="BaseWeakRadiusUnits"/> times its detail.</summary>
    public float WeakRadiusUnits => BaseWeakRadiusUnits * Detail;

    /// <summary>Which head each cell of the print belongs to.</summary>
    public IReadOnlyDictionary<(int X, int Y, int S), int> HeadCells { get; } = new Dictionary<(int, int, int), int>();

    /// <summary>Where each head turns about, by weak point, relative to the pivot.</summary>
    /// <remarks><c>null</c> for a weak point with no head.</remarks>
    public IReadOnlyList<Vector3?> HeadPivots { get; } = Array.Empty<Vector3?>();

    /// <summary>Which head each lump moves with, or -1 when it moves with the body.</summary>
    public IReadOnlyList<int> LumpHeads { get; } = Array.Empty<int>();

    public WorldBossFrame(MobBlueprint print, bool heads = false)
    {
        Detail = print.Detail;
        Pivot = PivotOf(Detail);

        // This starts at one so that an empty print never makes ScaleFor divide by zero.
        int units = 1;
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);
        Vector3 sum = Vector3.Zero;
        var chunks = new HashSet<(int, int, int)>();

        foreach (MobCellData cell in print.Cells)
        {
            units = Math.Max(units, cell.Y + 1);
            Vector3 local = LocalOf(cell.X, cell.Y, cell.S);
            min = Vector3.Min(min, local);
            max = Vector3.Max(max, local);
            sum += local;
            // Integer division is safe here because cell coordinates sit on the print grid, at
            // zero or above.
            chunks.Add((cell.X / LumpCells, cell.Y / LumpCells, cell.S / LumpCells));
        }

        UnitsTall = units;
        // With no cells, min and max would stay at their sentinel extremes, so both are pinned to
        // the pivot.
        Min = print.Cells.Count > 0 ? min : Vector3.Zero;
        Max = print.Cells.Count > 0 ? max : Vector3.Zero;
        Middle = print.Cells.Count == 0 ? Vector3.Zero : sum / print.Cells.Count;

        // Each lump is the chunk its cells inhabit.
        var lumps = new List<Vector3>();
        // This is the chunk's middle cell, taken back by half a cell to the chunk's true centre.
        // LocalOf adds half a cell to every cell.
        lumps.AddRange(chunks.Select(l =>
            LocalOf(l.Item1 * LumpCells + LumpCells / 2, l.Item2 * LumpCells + LumpCells / 2, l.Item3 * LumpCells + LumpCells / 2) - new Vector3(0.5f)));
        Lumps = [.. lumps];

        var weak = print.WeakPoints.Select(w => LocalOf(w.X, w.Y, w.S)).ToList();
        if (weak.Count == 0 && print.Cells.Count > 0)
        {
            // This is the print's centre across in cells. Comparing it with X·2+1 keeps everything
            // in whole numbers when choosing the cell nearest the middle.
            int middle = 64 * Detail;
            // With no printed weak points, the highest and frontmost cell stands in, the most
            // central one on ties, so every non-empty body has a weak point.
            MobCellData top = print.Cells.OrderByDescending(c => c.Y).ThenByDescending(c => c.S)
                .ThenBy(c => Math.Abs(c.X * 2 + 1 - middle)).ThenBy(c => c.X).First();
            weak.Add(LocalOf(top.X, top.Y, top.S));
        }

        WeakPoints = weak;

        // Ties on height go to the point nearest the centre line front to back.
        Crown = weak.Count == 0 ? -1 : weak.IndexOf(weak.OrderByDescending(w => w.Y).ThenBy(w => Math.Abs(w.Z)).First());

        // With four or more points, the lowest is no face when it sits well below all the rest.
        var faces = Enumerable.Range(0, weak.Count).OrderByDescending(i => weak[i].Y).ToList();
        // This threshold is four cells at detail one, and it scales with detail.
        if (faces.Count >= 4 && weak[faces[^1]].Y < weak[faces[^2]].Y - 4f * Detail)
        {
            faces.RemoveAt(faces.Count - 1);
        }

        Faces = faces;

        var headPivots = new Vector3?[weak.Count];
        var lumpHead = new int[Lumps.Count];
        Array.Fill(lumpHead, -1);

        if (heads && print.WeakPoints.Count > 0)
        {
            Dictionary<int, Vector3> local = FindHeads(print, Faces, out Dictionary<(int, int, int), int> headCells);
            HeadCells = headCells;

            for (int i = 0; i < weak.Count; i++)
            {
                if (local.TryGetValue(i, out Vector3 headPivot))
                {
                    headPivots[i] = headPivot;
                }
            }

            // A lump moves with a head when more than half of its cells belong to that head.
            var cellsPerChunk = new Dictionary<(int, int, int), int>();
            var headCellsPerChunk = new Dictionary<(int, int, int, int), int>();
            foreach (MobCellData cell in print.Cells)
            {
                (int, int, int) chunk = (cell.X / LumpCells, cell.Y / LumpCells, cell.S / LumpCells);
                cellsPerChunk[chunk] = cellsPerChunk.GetValueOrDefault(chunk) + 1;
                if (headCells.TryGetValue((cell.X, cell.Y, cell.S), out int head))
                {
                    (int, int, int, int) key = (chunk.Item1, chunk.Item2, chunk.Item3, head);
                    headCellsPerChunk[key] = headCellsPerChunk.GetValueOrDefault(key) + 1;
                }
            }

            List<(int, int, int)> chunkList = chunks.ToList();
            for (int i = 0; i < chunkList.Count; i++)
            {
                (int, int, int) chunk = chunkList[i];
                // Faces are tried in order, so a later face would win any tie. But two heads
                // cannot each hold more than half of one chunk.
                foreach (int face in Faces)
                {
                    // The test is strictly over half. A chunk split evenly stays with the body.
                    if (headCellsPerChunk.GetValueOrDefault((chunk.Item1, chunk.Item2, chunk.Item3, face)) * 2 > cellsPerChunk[chunk])
                    {
                        lumpHead[i] = face;
                    }
                }
            }
        }

        HeadPivots = headPivots;
        LumpHeads = lumpHead;
    }

    /// <summary>
    /// Floods each face's head out of the body's own cells from its printed point, and finds where each head
    /// meets the rest of the body — the spot it turns about.
    /// </summary>
    private Dictionary<int, Vector3> FindHeads(MobBlueprint print, IReadOnlyList<int> faces, out Dictionary<(int, int, int), int> headCells)
    {
        headCells = new Dictionary<(int, int, int), int>();
        var local = new Dictionary<int, Vector3>();

        var bodyCells = new HashSet<(int, int, int)>(print.Cells.Select(c => (c.X, c.Y, c.S)));

        // Cells of the parts split off the trunk are never a head's.
        List<MobCellData> bodyCellsList = print.Cells.Where(c => c.Material is not (MobMaterial.Bone or MobMaterial.Eye or MobMaterial.Horn or MobMaterial.Tooth)).ToList();
        // Skip(1) keeps the trunk, which is the first split part. Every other part's cells are
        // kept out of the heads.
        IEnumerable<MobPart> bodyMays = MobParts.Split(new MobBlueprint { Cells = bodyCellsList, Joints = print.Joints, Feet = print.Feet, Hands = print.Hands, Detail = Detail }).Skip(1);
        var bodyCellSetMay = new HashSet<(int, int, int)>(bodyMays.SelectMany(p => p.Cells).Select(c => (c.X, c.Y, c.S)));

        int back = HeadBack * Detail;
        int front = HeadFront * Detail;
        int above = HeadAbove * Detail;
        int below = HeadBelow * Detail;
        int side = HeadSide * Detail;
        List<MobMarkData> marks = print.WeakPoints;

        (int, int, int)[] steps = [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];

        foreach (int head in faces)
        {
            if (head >= marks.Count)
            {
                continue;
            }

            MobMarkData mark = marks[head];

            var frontier = new Queue<(int, int, int)>();
            // The flood is seeded from every qualifying cell within two cells (scaled by detail)
            // of the mark. This way a mark that is not itself a body cell still starts a head.
            int reach = 2 * Detail;
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dy = -reach; dy <= reach; dy++)
                {
                    for (int ds = -reach; ds <= reach; ds++)
                    {
                        (int, int, int) at = (mark.X + dx, mark.Y + dy, mark.S + ds);
                        // Cells already taken by an earlier face are never taken again. Higher
                        // faces are flooded first, so they win any overlap.
                        if (bodyCells.Contains(at) && !bodyCellSetMay.Contains(at) && !headCells.ContainsKey(at) && HeadFace(head, at))
                        {
                            headCells[at] = head;
                            frontier.Enqueue(at);
                        }
                    }
                }
            }

            while (frontier.Count > 0)
            {
                (int, int, int) at = frontier.Dequeue();
                // The flood only steps to the six face neighbours, so a head is connected through
                // shared faces.
                foreach ((int, int, int) step in steps)
                {
                    (int, int, int) to = (at.Item1 + step.Item1, at.Item2 + step.Item2, at.Item3 + step.Item3);
                    if (bodyCells.Contains(to) && !bodyCellSetMay.Contains(to) && !headCells.ContainsKey(to) && HeadFace(head, to))
                    {
                        headCells[to] = head;
                        frontier.Enqueue(to);
                    }
                }
            }
        }

        // A head's anchor is the average of its cells that touch body cells not of that head.
        var anchors = new Dictionary<int, (Vector3 Sum, int Count)>();
        foreach (KeyValuePair<(int, int, int), int> here in headCells)
        {
            foreach ((int, int, int) step in steps)
            {
                var across = (here.Key.Item1 + step.Item1, here.Key.Item2 + step.Item2, here.Key.Item3 + step.Item3);
                // A neighbour outside the body is open air, not a joint.
                if (!bodyCells.Contains(across))
                {
                    continue;
                }

                if (!headCells.TryGetValue(across, out int shares) || shares != here.Value)
                {
                    (Vector3 Sum, int Count) at = anchors.GetValueOrDefault(here.Value);
                    anchors[here.Value] = (at.Sum + LocalOf(here.Key.Item1, here.Key.Item2, here.Key.Item3), at.Count + 1);
                    // Each cell counts at most once toward its head's anchor.
                    break;
                }
            }
        }

        foreach (int face in faces)
        {
            if (face >= marks.Count)
            {
                continue;
            }

            MobMarkData mark = marks[face];
            // A head that touches no other body cell falls back to a point below and behind its
            // mark.
            local[face] = anchors.TryGetValue(face, out (Vector3 Sum, int Count) at) && at.Count > 0 ? at.Sum / at.Count : LocalOf(mark.X, mark.Y - below / 2, mark.S - back * 3 / 5);
        }

        return local;

        // Whether a cell lies in the band about a face's printed point that its head may take cells from.
        bool InHeadBand(int face, (int X, int Y, int S) at)
        {
            MobMarkData point = marks[face];
            return Math.Abs(at.X - point.X) <= side
                   && at.Y - point.Y <= above && point.Y - at.Y <= below
                   && at.S - point.S <= front && point.S - at.S <= back;
        }

        // The cell's squared distance from a face's printed point.
        float HeadDistanceToMark(int face, (int X, int Y, int S) at)
        {
            MobMarkData point = marks[face];
            return ((at.X - point.X) * (at.X - point.X)) + ((at.Y - point.Y) * (at.Y - point.Y)) + ((at.S - point.S) * (at.S - point.S));
        }

        // Whether a cell is in a face's band and no other face whose band it is in lies nearer.
        bool HeadFace(int face, (int X, int Y, int S) at)
        {
            if (!InHeadBand(face, at))
            {
                return false;
            }

            foreach (int other in faces)
            {
                // Faces past the end of the marks are skipped here as they are in the flood.
                if (other != face && other < marks.Count
                    && InHeadBand(other, at)
                    && HeadDistanceToMark(other, at) < HeadDistanceToMark(face, at))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>A cell in the model's own units, relative to the pivot for the given detail.</summary>
    public static Vector3 Local(int x, int y, int s, int detail)
    {
        (int cx, int cy, int cs) = MobDesign.ChunkCellOf(x, y, s);
        return new Vector3(cx + 0.5f, cy + 0.5f, cs + 0.5f) - PivotOf(detail);
    }

    public Vector3 LocalOf(int x, int y, int s) => Local(x, y, s, Detail);

    /// <summary>The model's fitting to a boss of the given size.</summary>
    public float ScaleFor(float sizeMetres) => WorldScale.ToVoxels(sizeMetres) / UnitsTall;

    /// <summary>Where the boss must stand so that the local point lands at <paramref name="at"/>.</summary>
    public static Vector3 FootFor(Vector3 local, Vector3 at, in BossPose pose) => at - Vector3.Transform(local, pose.Turn);

    /// <summary>
    /// Whether the swing <paramref name="a"/>–<paramref name="b"/> meets the body: first against a sphere
    /// around the whole of it, then against each lump, moved with its head when head transforms are given.
    /// </summary>
    public bool StrikesBody(in BossPose pose, Vector3 a, Vector3 b, out float along, out Vector3 at, IReadOnlyList<Matrix4x4>? heads = null)
    {
        along = 1f;
        at = b;

        Vector3 center = pose.World((Min + Max) * 0.5f);
        // The broad sphere is widened by half the head's back reach, so a head swung away from the
        // rest pose still falls inside it.
        float longSpan = ((Max - Min).Length() * 0.5f + HeadBack * Detail * 0.5f) * pose.Scale;
        if (!WorldBossMath.SegmentHitsSphere(a, b, center, longSpan, out _))
        {
            return false;
        }

        bool hit = false;
        float wide = LumpRadius * pose.Scale;
        for (int i = 0; i < Lumps.Count; i++)
        {
            Vector3 shown = Lumps[i];

            // A lump that moves with a head is tested where that head has carried it.
            if (heads != null && i < LumpHeads.Count && LumpHeads[i] >= 0 && LumpHeads[i] < heads.Count)
            {
                shown = System.Numerics.Vector3.Transform(shown, heads[LumpHeads[i]]);
            }

            // Writing !(t >= along) rather than t < along also lets a NaN t through. The nearest
            // hit along the swing wins.
            if (WorldBossMath.SegmentHitsSphere(a, b, pose.World(shown), wide, out float t) && !(t >= along))
            {
                along = t;
                hit = true;
            }
        }

        if (hit)
        {
            at = Vector3.Lerp(a, b, along);
        }

        return hit;
    }
}
