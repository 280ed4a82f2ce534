using Belnozo;
using Silk.NET.OpenGL;


namespace Belnozo.Core;

/// <summary>One ThinkSheet result. <see cref="Rgb"/> (<see cref="Width"/>×<see cref="Height"/>)
/// is a pixel map. <see cref="Cells"/> holds the per-cell reports.
/// <see cref="Header"/>/<see cref="Rows"/> are the grid.</summary>
public sealed class SheetResult
{
    // A temporal column — one entry per frame.
    public List<FrameReport> Frames { get; } = new();

    /// <summary>The cells' results, each as self-described by <see cref="CellReport"/>.</summary>
    public List<CellReport> Cells { get; } = new();

    public List<string> Header { get; } = new();            // header names
    /// <summary>
    /// Nothing here keeps the tag count equal to Cells or Frames.
    /// </summary>
    public List<string> Rows { get; } = new();              // the cell tags, one per row
    /// <summary>
    /// Width and Height start at zero and nothing here ties them to Rgb's length; as an RGB map a
    /// 4×2 image takes 24 bytes, three per pixel.
    /// </summary>
    public int Width, Height;
    /// <summary>Pixel buffer, RGB.</summary>
    public byte[] Rgb = Array.Empty<byte>();
}
