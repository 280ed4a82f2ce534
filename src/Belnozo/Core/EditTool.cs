namespace Belnozo.Core;

/// <summary>The homestead editor's tools, in the order the rail lays them out: pieces first, the
/// balloon station last.</summary>
public enum EditTool
{
    Prop,
    Building,
    Road,
    Plot,
    Wall,
    WallGate,
    ClearTrees,
    Station,
}
