namespace Belnozo.Items;

/// <summary>
/// A fine canvas's cells packed for its file: four bytes a cell - the column, the row, the slice and the
/// material's number - as one base-64 string. The material's number is <see cref="MobMaterial"/>'s own,
/// so that enum only ever grows at its end.
/// </summary>
public static class MobCellPacking
{
    /// <summary>The cells packed, or null where one will not fit a byte or names no material.</summary>
    public static string? Pack(IEnumerable<MobCellData> cells)
    {
        var bytes = new List<byte>();
        foreach (var cell in cells)
        {
            if (cell.X is < 0 or > 255 || cell.Y is < 0 or > 255 || cell.S is < 0 or > 255) return null;
            if (!Enum.IsDefined(cell.Material) || (int)cell.Material > 255) return null;
            bytes.Add((byte)cell.X);
            bytes.Add((byte)cell.Y);
            bytes.Add((byte)cell.S);
            bytes.Add((byte)cell.Material);
        }
        return Convert.ToBase64String(bytes.ToArray());
    }

    /// <summary>The cells a packed string holds. A torn string, or a material the enum does not have, is a <see cref="FormatException"/>.</summary>
    public static List<MobCellData> Unpack(string packed)
    {
        byte[] bytes = Convert.FromBase64String(packed);
        if (bytes.Length % 4 != 0) throw new FormatException($"packed cells are {bytes.Length} bytes, not four a cell");
        var cells = new List<MobCellData>(bytes.Length / 4);
        for (int i = 0; i < bytes.Length; i += 4)
        {
            var material = (MobMaterial)bytes[i + 3];
            if (!Enum.IsDefined(material)) throw new FormatException($"packed cell {i / 4} is of material {bytes[i + 3]}, which there is none of");
            cells.Add(new MobCellData { X = bytes[i], Y = bytes[i + 1], S = bytes[i + 2], Material = material });
        }
        return cells;
    }

    /// <summary>
    /// The form a blueprint is written to its file in: a fine canvas's copy with its cells packed and its
    /// list empty; a plain canvas, or cells that will not pack, as it is.
    /// </summary>
    public static MobBlueprint ForFile(MobBlueprint print)
    {
        if (print.Detail < 2 || print.Cells.Count == 0 || Pack(print.Cells) is not { } packed) return print;
        var copy = print.ShallowCopy();
        copy.Cells = new List<MobCellData>();
        copy.CellsPacked = packed;
        return copy;
    }

    /// <summary>Unpacks a blueprint's cells into its list, where it came packed. A list that is there wins.</summary>
    public static void Materialize(MobBlueprint print)
    {
        if (print.CellsPacked is not { } packed) return;
        if (print.Cells.Count == 0 && packed.Length > 0) print.Cells = Unpack(packed);
        print.CellsPacked = null;
    }
}
