using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// How a dungeon looks: the blocks its shell, floor, trim, locked doors and fight seals are
/// stamped in, and the tint its block light takes. A blueprint names its theme by word
/// (<see cref="Items.DungeonBlueprint.Theme"/>); no word, or a word no theme answers to, is stone.
/// </summary>
public sealed class DungeonTheme
{
    /// <summary>The direction the grid's light is tinted toward: cool, with more blue than red.</summary>
    private static readonly Vector3 GridTint = new(0.8f, 0.9f, 1f);

    /// <summary>Plain stone: stone walls and ceiling, a cobbled floor, dark plank doors and seals,
    /// and lanterns on the walls.</summary>
    public static readonly DungeonTheme Stone = new("stone", "STONE", BlockType.Stone, BlockType.Cobble, null, false,
        BlockType.DarkPlank, BlockType.DarkPlank, lit: true);

    /// <summary>The grid: panel walls with neon lines along their feet and tops, a floor grid every
    /// <see cref="GridSpacing"/> cells, hot neon in a shut door, and no lanterns.</summary>
    public static readonly DungeonTheme Grid = new("grid", "GRID", BlockType.GridPanel, BlockType.GridPanel, BlockType.GridLine, false,
        BlockType.GridLineHot, BlockType.GridLineHot, lit: false);

    /// <summary>How far apart the grid's floor lines run.</summary>
    public const int GridSpacing = 12;

    private DungeonTheme(string id, string label, BlockType shell, BlockType floor, BlockType? trim, bool cornerLines,
        BlockType seal, BlockType locked, bool lit)
    {
        Id = id;
        Label = label;
        Shell = shell;
        Floor = floor;
        Trim = trim;
        CornerLines = cornerLines;
        Seal = seal;
        Locked = locked;
        Lit = lit;
    }

    /// <summary>The word a blueprint names the theme by.</summary>
    public string Id { get; }

    /// <summary>What the editor calls it.</summary>
    public string Label { get; }

    /// <summary>The block of walls, ceiling and corridor casing.</summary>
    public BlockType Shell { get; }

    /// <summary>The block of floors off the floor lines, and of corridor floors.</summary>
    public BlockType Floor { get; }

    /// <summary>The line block run along the walls' feet and tops; null for none.</summary>
    public BlockType? Trim { get; }

    /// <summary>Whether lines also run up the corners.</summary>
    public bool CornerLines { get; }

    /// <summary>The block a fight's doorway layers slam shut with.</summary>
    public BlockType Seal { get; }

    /// <summary>The block a locked doorway stands filled with until it opens.</summary>
    public BlockType Locked { get; }

    /// <summary>Whether the stamp hangs lanterns on the walls.</summary>
    public bool Lit { get; }

    /// <summary>The theme the editor's button steps to next.</summary>
    public DungeonTheme Next => ReferenceEquals(this, Stone) ? Grid : Stone;

    /// <summary>The theme a blueprint's word names, without regard to case; stone for anything
    /// else.</summary>
    public static DungeonTheme For(string? word) =>
        string.Equals(word?.Trim(), Grid.Id, StringComparison.OrdinalIgnoreCase) ? Grid : Stone;

    /// <summary>The default floor block of a cell of a room's floor course.</summary>
    public BlockType FloorAt(int x, int z)
    {
        if (ReferenceEquals(this, Grid) && (x % GridSpacing == 0 || z % GridSpacing == 0)) return BlockType.GridLineDim;
        return Floor;
    }

    /// <summary>The shell block at a room's own coordinates, -1..size on each axis: trim along the
    /// walls' base and top rows where the theme has one (never up the corners unless it asks), the
    /// shell everywhere else.</summary>
    public BlockType ShellAt(int x, int y, int z, int ix, int iy, int iz)
    {
        if (Trim is not BlockType trim) return Shell;
        bool sideWall = (x == -1 || x == ix) && z >= 0 && z < iz;
        bool endWall = (z == -1 || z == iz) && x >= 0 && x < ix;
        if (y < 0 || y >= iy) return Shell;
        if (CornerLines && (x == -1 || x == ix) && (z == -1 || z == iz)) return trim;
        if (!(sideWall || endWall)) return Shell;
        return y == 0 || y == iy - 1 ? trim : Shell;
    }

    /// <summary>The block light inside a dungeon of this theme: the configured light outside any
    /// dungeon and in stone, and in the grid the same brightness turned cool.</summary>
    public static Vector3 BlockLight(DungeonTheme? theme, Vector3 configured)
    {
        if (theme is null || !ReferenceEquals(theme, Grid)) return configured;
        float luminance = Luminance(configured);
        if (luminance <= 0f) return configured;
        return GridTint * (luminance / Luminance(GridTint));
    }

    /// <summary>The light's brightness as the eye weighs its channels.</summary>
    public static float Luminance(Vector3 colour) => 0.2126f * colour.X + 0.7152f * colour.Y + 0.0722f * colour.Z;
}
