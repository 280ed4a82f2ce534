using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// A homestead's square: no trees on the columns of its tree-clear set inside it.
/// </summary>
public sealed class HomesteadSquareFeature : WorldFeature
{
    private readonly RectI _square;

    public HomesteadSquareFeature(Lattice at, RectI square, RunSet treeClear)
    {
        At = at;
        _square = square;
        // Only the part inside the square matters.
        TreeClear = treeClear.ClippedTo(square);
    }

    public Lattice At { get; }
    public RectI Square => _square;
    public RunSet TreeClear { get; }

    public override RectI Bounds => _square;
    public override string Name => "Homestead";

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_square.Contains(wx, wz) || !TreeClear.Contains(wx, wz)) return false;
        shape.TreesBanned = true;
        return true;
    }
}
