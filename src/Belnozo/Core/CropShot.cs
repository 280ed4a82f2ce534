using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// `--cropshot [out=crops.png] [px=6]`: every crop in the three forms a planted one takes on its
/// block - seedling, growing and ripe - drawn from its own cells (<see cref="CropArt.Cells"/>)
/// as little cubes seen from above the south-east corner, a row a crop, with no window.
/// </summary>
public static class CropShot
{
    private static readonly Vector3 Backdrop = new(0.16f, 0.17f, 0.20f);
    private static readonly Vector3 Ground = new(0.36f, 0.27f, 0.18f);
    private static readonly Vector3 Label = new(0.90f, 0.88f, 0.82f);
    private static readonly string[] Stages = ["SEEDLING", "GROWING", "RIPE"];

    public static int Run(string[] args)
    {
        string file = args.Length > 1 && !args[1].Contains('=') ? args[1] : "crops.png";
        int px = 6;
        foreach (string word in args.Skip(1))
        {
            if (word.StartsWith("out=", StringComparison.Ordinal)) file = word[4..];
            else if (word.StartsWith("px=", StringComparison.Ordinal) && int.TryParse(word[3..], out int p)) px = Math.Clamp(p, 2, 16);
        }

        var kinds = Enum.GetValues<CropKind>();
        // A cell of the sheet holds a block's footprint (four cells to a block) and the tallest
        // form, with room for its label.
        int tallest = kinds.Max(k => Enumerable.Range(0, 3).Max(s => CropArt.HeightVoxels(k, s))) * 4;
        int cellW = (int)(12 * px * 0.87f) + 2 * px, cellH = (tallest + 8) * px + 24;
        int margin = 16, labelW = 100;
        var raster = new SoftRaster(margin * 2 + labelW + 3 * cellW, margin * 2 + 20 + kinds.Length * cellH);
        raster.Fill(Backdrop);
        for (int s = 0; s < 3; s++)
            raster.Text(margin + labelW + s * cellW + 4, margin, Stages[s], 2, Label);

        int drawn = 0;
        for (int row = 0; row < kinds.Length; row++)
        {
            int top = margin + 20 + row * cellH;
            raster.Text(margin, top + cellH / 2, kinds[row].ToString().ToUpperInvariant(), 2, Label);
            for (int s = 0; s < 3; s++)
            {
                var cells = CropArt.Cells(kinds[row], s);
                drawn += cells.Count;
                var origin = new Vector2(margin + labelW + s * cellW + cellW / 2f, top + cellH - 8 * px);
                // The block the plant stands on, one block square and a quarter deep.
                for (int z = 0; z < 4; z++)
                    for (int x = 0; x < 4; x++)
                        Cube(raster, origin, px, x, -1, z, Ground);
                foreach (var cell in cells)
                    Cube(raster, origin, px, cell.X, cell.Y, cell.Z, Blocks.Def(cell.Block).Colour);
            }
        }

        PngFile.Write(file, raster.Width, raster.Height, raster.Rgb);
        Console.WriteLine($"cropshot: {kinds.Length} crops in 3 forms, {drawn} cells -> {Path.GetFullPath(file)} ({raster.Width}x{raster.Height})");
        return 0;
    }

    // One cell as a cube of side px, its top and its two faces toward the viewer (+X and +Z) lit
    // apart; the depth keeps the nearer cube in front.
    private static void Cube(SoftRaster raster, Vector2 origin, int px, int x, int y, int z, Vector3 colour)
    {
        Vector3 P(float cx, float cy, float cz) => new(
            origin.X + (cx - cz) * 0.87f * px,
            origin.Y + (cx + cz) * 0.5f * px - cy * px,
            -(cx + cy + cz));
        void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float shade)
        {
            raster.Triangle(a, b, c, shade, shade, shade, colour);
            raster.Triangle(a, c, d, shade, shade, shade, colour);
        }
        Face(P(x, y + 1, z), P(x + 1, y + 1, z), P(x + 1, y + 1, z + 1), P(x, y + 1, z + 1), 1.0f);
        Face(P(x + 1, y, z), P(x + 1, y + 1, z), P(x + 1, y + 1, z + 1), P(x + 1, y, z + 1), 0.78f);
        Face(P(x, y, z + 1), P(x + 1, y, z + 1), P(x + 1, y + 1, z + 1), P(x, y + 1, z + 1), 0.62f);
    }
}
