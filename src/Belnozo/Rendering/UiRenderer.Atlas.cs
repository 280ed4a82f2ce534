using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed partial class UiRenderer
{
    /// <summary>The vertices queued this frame, eight floats each (position, atlas UV, colour), for a software paint of the frame.</summary>
    internal ReadOnlySpan<float> VerticesForShots => _vertices.AsSpan(0, _floatCount);

    /// <summary>Floats per queued vertex.</summary>
    internal const int VertexFloats = FloatsPerVertex;

    /// <summary>
    /// Builds the font atlas texture: white everywhere, with the glyphs' ink in the alpha, so a
    /// quad's colour tints it and the solid cell draws a flat rectangle. Nearest filtering keeps
    /// the pixel letters sharp at every scale.
    /// </summary>
    private unsafe uint UploadAtlas()
    {
        byte[] ink = BitmapFont.Rasterise();
        var rgba = new byte[ink.Length * 4];
        for (int i = 0; i < ink.Length; i++)
        {
            rgba[i * 4] = 255;
            rgba[i * 4 + 1] = 255;
            rgba[i * 4 + 2] = 255;
            rgba[i * 4 + 3] = ink[i];
        }
        uint texture = _gl!.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, texture);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        fixed (byte* pixels = rgba)
        {
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
                (uint)BitmapFont.AtlasWidth, (uint)BitmapFont.Height, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        }
        _gl.BindTexture(TextureTarget.Texture2D, 0);
        return texture;
    }
}
