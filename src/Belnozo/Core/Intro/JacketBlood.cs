using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>
/// Wren's blood on the jacket she made: crimson velvet over part of its front, only on the blocks
/// that face her (+Z, with nothing in front of them), laid the same way every time.
/// </summary>
public static class JacketBlood
{
    /// <summary>The stain's share of the jacket: an eighth, held between a twentieth and a third.</summary>
    private const int ShareOfCells = 8;

    /// <summary>
    /// A stained copy of the jacket under an id of its own, the same name and still a quest item;
    /// null for a jacket with no drawing. The clean jacket is left as it is.
    /// </summary>
    public static ItemDefinition? Stained(ItemDefinition clean)
    {
        if (clean.ArmourForge is not { } drawing) return null;
        var bloodied = clean.Clone();
        bloodied.Id = Journey.BloodiedJacketId;
        bloodied.ArmourForge = Stain(drawing);
        return bloodied;
    }

    /// <summary>
    /// The drawing with the stain laid on a copy: the front-facing blocks nearest a point low on
    /// the left of the chest turn to crimson velvet. The drawing itself is untouched.
    /// </summary>
    public static ArmourBlueprint Stain(ArmourBlueprint drawing)
    {
        var stained = drawing.Clone();
        var filled = stained.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
        var front = stained.Cells.Where(c => c.Z > 0 && !filled.Contains((c.X, c.Y, c.Z + 1))).ToList();
        if (front.Count == 0) return stained;

        int total = stained.Cells.Count;
        int wanted = Math.Clamp(total / ShareOfCells, total / 20 + 1, Math.Max(1, total / 3));
        wanted = Math.Min(wanted, front.Count);

        // The wound sits a third of the way across and up the front.
        float minX = front.Min(c => c.X), maxX = front.Max(c => c.X);
        float minY = front.Min(c => c.Y), maxY = front.Max(c => c.Y);
        float cx = float.Lerp(minX, maxX, 0.35f), cy = float.Lerp(minY, maxY, 0.4f);
        // A fixed ragged edge: each block's distance is nudged by a hash of where it is.
        foreach (var cell in front
            .OrderBy(c => (c.X - cx) * (c.X - cx) + (c.Y - cy) * (c.Y - cy) + Ragged(c.X, c.Y) * 6f)
            .ThenBy(c => c.Y).ThenBy(c => c.X)
            .Take(wanted))
        {
            cell.Material = ForgeMaterial.VelvetCrimson;
        }
        return stained;
    }

    /// <summary>
    /// The jacket seen from the front, a line of text a row, top row first: '#' for a block,
    /// 'x' for blood, a space for none - the block nearest the viewer in each column.
    /// </summary>
    public static IEnumerable<string> FrontView(ArmourBlueprint drawing)
    {
        if (drawing.Cells.Count == 0) yield break;
        int minX = drawing.Cells.Min(c => c.X), maxX = drawing.Cells.Max(c => c.X);
        int minY = drawing.Cells.Min(c => c.Y), maxY = drawing.Cells.Max(c => c.Y);
        var nearest = drawing.Cells
            .GroupBy(c => (c.X, c.Y))
            .ToDictionary(g => g.Key, g => g.MaxBy(c => c.Z)!);
        for (int y = maxY; y >= minY; y--)
        {
            var row = new char[maxX - minX + 1];
            for (int x = minX; x <= maxX; x++)
                row[x - minX] = nearest.TryGetValue((x, y), out var cell)
                    ? cell.Material == ForgeMaterial.VelvetCrimson ? 'x' : '#'
                    : ' ';
            yield return new string(row);
        }
    }

    private static float Ragged(int x, int y)
    {
        unchecked
        {
            int n = x * 73856093 ^ y * 19349663;
            n = (n ^ (n >>> 13)) * 1540483477;
            n ^= n >>> 15;
            return (n & 0xFFFF) / (float)0xFFFF;
        }
    }
}
