namespace Belnozo.Rendering;

/// <summary>
/// The blade of a weapon that breaks apart at rest: its voxels, counted in diagonal slices from
/// the corner where it leaves the handle, one slice on for each row out along the shaft or
/// column across. Gaps open either side of one slice at a time and walk up the blade and back;
/// every block past the walking slice stands one gap further from the handle, so the weapon is
/// two blocks longer while it breaks. A bow's blade is its two limbs, out from a grip in the
/// middle.
/// </summary>
public sealed class BladeBreak
{
    /// <summary>The width of one gap, in model units.</summary>
    public const float Gap = 1f;

    readonly HashSet<(int X, int Y, int Z)> _voxels;

    BladeBreak(HashSet<(int X, int Y, int Z)> voxels, int lowX, int upFrom, int downFrom)
    {
        _voxels = voxels;
        LowX = lowX;
        UpFrom = upFrom;
        DownFrom = downFrom;
        int most = 0;
        foreach (var (x, y, _) in voxels)
        {
            most = Math.Max(most, SliceOf(x, y));
        }
        Slices = most + 1;
    }

    /// <summary>
    /// The blade made of <paramref name="voxels"/>, or null when there are none. With
    /// <paramref name="bowGripRows"/> the blade is a bow's, split at the gap the grip leaves.
    /// </summary>
    public static BladeBreak? Of(IEnumerable<(int X, int Y, int Z)> voxels, (int Low, int High)? bowGripRows)
    {
        var set = voxels.ToHashSet();
        if (set.Count == 0)
        {
            return null;
        }
        int lowX = set.Min(v => v.X);
        if (bowGripRows is null)
        {
            return new BladeBreak(set, lowX, set.Min(v => v.Y), int.MinValue);
        }
        // A bow's limbs stand either side of the widest run of empty rows, where the grip is.
        var rows = set.Select(v => v.Y).Distinct().OrderBy(y => y).ToList();
        if (rows.Count < 2)
        {
            return new BladeBreak(set, lowX, rows[0], int.MinValue);
        }
        int split = 1;
        for (int i = 2; i < rows.Count; i++)
        {
            if (rows[i] - rows[i - 1] > rows[split] - rows[split - 1])
            {
                split = i;
            }
        }
        return new BladeBreak(set, lowX, rows[split], rows[split - 1]);
    }

    /// <summary>How many blade voxels there are.</summary>
    public int Count => _voxels.Count;

    /// <summary>How many slices the blade is cut into.</summary>
    public int Slices { get; }

    /// <summary>The blade's first column.</summary>
    public int LowX { get; }

    /// <summary>The first row of the blade above the handle.</summary>
    public int UpFrom { get; }

    /// <summary>A bow's last row below its grip; below every row for any other blade.</summary>
    public int DownFrom { get; }

    public bool Holds(int x, int y, int z) => _voxels.Contains((x, y, z));

    /// <summary>Which way along the shaft a row moves away from the handle: up, down, or 0 for the handle's own rows.</summary>
    public int SideOf(int y) => y >= UpFrom ? 1 : y <= DownFrom ? -1 : 0;

    /// <summary>The diagonal slice a voxel of the blade is in.</summary>
    public int SliceOf(int x, int y)
    {
        int along = y >= UpFrom ? y - UpFrom : y <= DownFrom ? DownFrom - y : 0;
        return along + x - LowX;
    }

    /// <summary>
    /// How far a voxel stands from its place along the shaft, away from the handle, with the
    /// gaps at <paramref name="walk"/>'s place opened by its level: a gap before the walking
    /// slice and one after it.
    /// </summary>
    public float Lift((float Place, float Level) walk, int x, int y)
    {
        float slice = SliceOf(x, y);
        float lift = Math.Clamp(slice - walk.Place + 1f, 0f, 1f) + Math.Clamp(slice - walk.Place, 0f, 1f);
        return SideOf(y) * Gap * walk.Level * lift;
    }

    /// <summary>
    /// The blade as the shader reads it: one row of bits for each row of the three middle
    /// layers of the model (z 14 to 16), bit x set for a blade voxel.
    /// </summary>
    internal int[] Cells()
    {
        var rows = new int[3 * 32];
        foreach (var (x, y, z) in _voxels)
        {
            int layer = z - 14;
            if ((uint)layer < 3u && (uint)y < 32u && (uint)x < 32u)
            {
                rows[layer * 32 + y] |= 1 << x;
            }
        }
        return rows;
    }
}
