using System.Buffers.Binary;
using System.IO.Compression;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The tools that draw through the game's own GL programs, checked by the picture they leave.</summary>
public class ToolsWindowTests
{
    /// <summary>The thumbnail sheet's raw 3D panel is drawn by the world's voxel program
    /// (voxel.vert/voxel.frag through ItemThumbnailRenderer): a program that compiles but draws
    /// nothing leaves the panel one flat colour.</summary>
    [Fact]
    public void ThumbShotDrawsThePiecesThroughTheVoxelProgram()
    {
        // Needs a display: .ci/run runs the tests under xvfb.
        ToolResult run = ToolRun.Run("--thumbshot");
        Assert.True(run.Code == 0, run.Output);

        var (width, _, rgb) = ReadPng(run.File("thumb_example.png"));
        // The armour's raw render: the 288 px panel at (320, 44) on the sheet.
        int Pixel(int x, int y) => (rgb[(y * width + x) * 3] << 16) | (rgb[(y * width + x) * 3 + 1] << 8) | rgb[(y * width + x) * 3 + 2];
        int well = Pixel(320, 44);
        var colours = new HashSet<int>();
        int drawn = 0;
        for (int y = 44; y < 44 + 288; y++)
            for (int x = 320; x < 320 + 288; x++)
            {
                int c = Pixel(x, y);
                colours.Add(c);
                if (c != well) drawn++;
            }
        Assert.True(drawn > 288 * 288 / 10, $"only {drawn} pixels of the raw panel differ from its backdrop");
        Assert.True(colours.Count > 16, $"the raw panel holds only {colours.Count} colours - no shading reached it");
    }

    /// <summary>Width, height and RGB bytes of an 8-bit truecolour PNG (any row filter).</summary>
    private static (int Width, int Height, byte[] Rgb) ReadPng(string path)
    {
        var (width, height) = ToolRun.PngSize(path);
        byte[] file = File.ReadAllBytes(path);
        Assert.Equal(8, file[24]);
        Assert.Equal(2, file[25]);
        using var idat = new MemoryStream();
        for (int at = 8; at + 8 <= file.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            if (System.Text.Encoding.ASCII.GetString(file, at + 4, 4) == "IDAT") idat.Write(file, at + 8, length);
            at += 12 + length;
        }
        idat.Position = 0;
        using var inflate = new ZLibStream(idat, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        inflate.CopyTo(raw);
        byte[] data = raw.ToArray();
        int stride = width * 3;
        var rgb = new byte[stride * height];
        for (int y = 0; y < height; y++)
        {
            int filter = data[y * (stride + 1)];
            for (int i = 0; i < stride; i++)
            {
                int a = i >= 3 ? rgb[y * stride + i - 3] : 0, b = y > 0 ? rgb[(y - 1) * stride + i] : 0;
                int c = i >= 3 && y > 0 ? rgb[(y - 1) * stride + i - 3] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                int predictor = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                    _ => 0,
                };
                rgb[y * stride + i] = (byte)(data[y * (stride + 1) + 1 + i] + predictor);
            }
        }
        return (width, height, rgb);
    }
}
