/*
 * Describes a wall by key, grid cells, gate pairs, centre cell and a pair of quad indices.
 */
namespace Belnozo.Core;

internal sealed class SceneWall
{
    public required string Key { get; init; }

    public required System.Collections.Generic.IReadOnlyList<(int X, int Z)> Cells { get; init; }

    public required System.Collections.Generic.IReadOnlyList<(int, int)> Gates { get; init; }

    public required int CentreX { get; init; }

    public required int CentreZ { get; init; }

    public required int FirstQuad { get; init; }

    public required int EndQuad { get; init; }

    /// <summary>
    /// The only settable member; every other property must be supplied at initialisation and cannot
    /// change afterwards.
    /// </summary>
    public bool Standing { get; set; }
}
