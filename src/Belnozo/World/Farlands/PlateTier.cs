using System;

namespace Belnozo.World.Farlands;

/// <summary>
/// One tier of the far lands' plate lattice, in the polar frame of <see cref="FarlandsView"/>:
/// rows run outward from the view's inner radius, each row a ring of cells around the circle.
/// Rows are <see cref="FarlandsRules.CoarseCellR"/> (or the fine size) deep at the line and may
/// deepen by the tier's growth factor per row outward; each row holds as many cells as fit its
/// circumference at the tier's tangential size. Pure functions of the row number, so
/// <see cref="FarlandsPlates"/> can decode any site without storing one.
/// </summary>
public sealed class PlateTier
{
    private readonly float _cellR;
    private readonly float _cellT;
    private readonly float _growth;
    private readonly float _rIn;
    private readonly int _lastRow;

    public PlateTier(int salt, float cellR, float cellT, float growth, float weight, int reach, bool merges, float rIn)
    {
        Salt = salt;
        _cellR = cellR;
        _cellT = cellT;
        _growth = growth;
        Weight = weight;
        Reach = reach;
        Merges = merges;
        _rIn = rIn;
        _lastRow = Row(FarlandsRules.RowReach);
    }

    /// <summary>The tier's hash salt, added to the far seed for every site draw.</summary>
    public int Salt { get; }

    /// <summary>How many rows and cells either side of the query the nearest-site search walks.</summary>
    public int Reach { get; }

    /// <summary>The site jitter, as a share of the row's depth.</summary>
    public float Weight { get; }

    /// <summary>Whether leaf sites fold into a neighbouring plate.</summary>
    public bool Merges { get; }

    /// <summary>The row holding a radial offset from the inner radius, within the tier's rows.</summary>
    public int RowAt(float u) => Math.Clamp(Row(u), FarlandsRules.RowFirst, _lastRow);

    private int Row(float u)
    {
        if (u < 0f || _growth == 1f) return (int)MathF.Floor(u / _cellR);
        return (int)MathF.Floor(MathF.Log(1f + u * (_growth - 1f) / _cellR) / MathF.Log(_growth));
    }

    /// <summary>The radial offset of a row's inner edge from the inner radius.</summary>
    public float Top(int row)
    {
        if (row <= 0 || _growth == 1f) return row * _cellR;
        return _cellR * (MathF.Pow(_growth, row) - 1f) / (_growth - 1f);
    }

    /// <summary>How deep a row is, radially.</summary>
    public float Depth(int row) => row <= 0 ? _cellR : _cellR * MathF.Pow(_growth, row);

    /// <summary>How many cells ring the circle in a row; never fewer than three.</summary>
    public int N(int row)
    {
        float middle = MathF.Max(_rIn + Top(row) + Depth(row) * 0.5f, 1f);
        float width = _cellT * (row <= 0 ? 1f : MathF.Pow(_growth, row));
        return Math.Max(3, (int)MathF.Round(MathF.Tau * middle / width));
    }

    /// <summary>
    /// The share of a row's sites that are leaves a neighbour may host: none on a tier that does
    /// not merge, else growing from <see cref="FarlandsRules.MergeMin"/> to
    /// <see cref="FarlandsRules.MergeMax"/> between the merge radii.
    /// </summary>
    public float LeafShare(int row)
    {
        if (!Merges) return 0f;
        float grow = FarMath.Smooth(FarlandsRules.MergeGrowFrom, FarlandsRules.MergeGrowTo, Top(row));
        return FarlandsRules.MergeMin + (FarlandsRules.MergeMax - FarlandsRules.MergeMin) * grow;
    }
}
