using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// Which columns round the eye are roofed, and how high, for the rain's curtain: a drop is drawn
/// only above the highest roof of its column. A column is walked at most once for a while, and no
/// more than <see cref="Budget"/> columns a frame; a column not known this frame is not waited
/// for - its drop falls through. Known columns are walked again after <see cref="StaleFrames"/>
/// frames, so a roof taken away stops sheltering.
/// </summary>
public sealed class RoofCache
{
    /// <summary>Columns walked in one frame at most.</summary>
    public const int Budget = 192;

    /// <summary>Frames a walked column is trusted before it is walked again.</summary>
    public const int StaleFrames = 30;

    /// <summary>What a column with no roof holds.</summary>
    private const int NoRoof = int.MinValue;

    private readonly Dictionary<(int X, int Z), (int Roof, int Frame)> _columns = new();
    private IVoxelSource? _world;
    private int _fromY, _toY;
    private int _frame;
    private int _walked;

    /// <summary>How many columns are known.</summary>
    public int Count => _columns.Count;

    /// <summary>
    /// Start a frame: roofs are looked for from <paramref name="fromY"/> up to <paramref name="toY"/>,
    /// and columns further than <paramref name="reach"/> from the centre are forgotten.
    /// </summary>
    public void BeginFrame(IVoxelSource world, int fromY, int toY, int centreX, int centreZ, int reach)
    {
        // A different band of heights makes every roof already known a different answer.
        if (!ReferenceEquals(world, _world) || fromY != _fromY || toY != _toY) _columns.Clear();
        _world = world;
        _fromY = fromY;
        _toY = toY;
        _frame++;
        _walked = 0;
        int keep = reach + 8;
        List<(int, int)>? gone = null;
        foreach (var column in _columns.Keys)
        {
            if (Math.Abs(column.X - centreX) > keep || Math.Abs(column.Z - centreZ) > keep)
                (gone ??= new()).Add(column);
        }
        if (gone is not null) foreach (var column in gone) _columns.Remove(column);
    }

    /// <summary>The frame is over: nothing more is walked until the next begins.</summary>
    public void EndFrame() => _walked = Budget;

    /// <summary>Whether a drop at height <paramref name="y"/> over column x, z falls: nothing roofs it from above.</summary>
    public bool Falls(int x, int z, float y)
    {
        if (_world is null) return true;
        bool known = _columns.TryGetValue((x, z), out var column);
        if ((!known || _frame - column.Frame >= StaleFrames) && _walked < Budget)
        {
            _walked++;
            column = (Walk(_world, x, z), _frame);
            _columns[(x, z)] = column;
            known = true;
        }
        return !known || column.Roof == NoRoof || y > column.Roof;
    }

    public void Clear()
    {
        _columns.Clear();
        _world = null;
    }

    /// <summary>The highest block of a column within the band that stops rain, or <see cref="NoRoof"/>.</summary>
    private int Walk(IVoxelSource world, int x, int z)
    {
        for (int y = _toY; y >= _fromY; y--)
        {
            // Rain falls through a tree's canopy; anything else that roofs stops it.
            BlockType block = world.IsLoaded(x, y, z) ? world.GetBlock(x, y, z) : BlockType.Air;
            if (SkyCover.IsRoof(block) && !Blocks.IsTreePart(block)) return y;
        }
        return NoRoof;
    }
}
