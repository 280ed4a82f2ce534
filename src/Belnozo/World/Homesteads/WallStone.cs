namespace Belnozo.World.Homesteads;

/// One village's wall stone laid out once and read by everything
/// else that tests it: its gatehouses, its solid cells, and the
/// chambers the walls shut away. Each fact is worked out on first
/// use and kept; nothing is mutated.
internal sealed class WallStone
{
    /// <summary>
    /// Each entry is one wall piece's parts, in the order the pieces were given.
    /// </summary>
    private readonly List<WallLine.WallParts> _walls;
    /// <summary>
    /// Left null until Solid is first read, then kept for every later read.
    /// </summary>
    private RunSet? _solid;
    /// <summary>
    /// Built from Solid on first read, so reading Trapped also fills _solid.
    /// </summary>
    private List<WallChamber>? _trapped;

    internal WallStone(IReadOnlyList<WallPiece> pieces)
    {
        // ToList runs PartsOf for every piece here, once, so later reads never redo the layout.
        _walls = pieces.Select(WallLine.PartsOf).ToList();
    }

    /// Every gatehouse of the stone, in the order laid down.
    public IEnumerable<WallGatehouse> Gatehouses =>
        _walls.SelectMany(w => w.Gatehouses);

    /// The gatehouses whose gates include the given marker.
    public IEnumerable<WallGatehouse> GatehousesOf((int X, int Z) marker) =>
        Gatehouses.Where(h => h.Gates.Contains(marker));

    /// The cells the stone solidly closes, as a run set.
    public RunSet Solid => _solid ??= WallLine.SolidOf(_walls);

    /// The chambers the walls shut away, found from the columns the
    /// solid cells block.
    public List<WallChamber> Trapped =>
        _trapped ??= WallLine.ShutIn(WallLine.Blocked(Solid, WallLine.BodyColumns));
}
