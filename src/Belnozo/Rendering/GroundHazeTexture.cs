using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// The ground haze's heights on the GPU: a 128 by 128 single-float texture, a cell at texel
/// (x &amp; 127, z &amp; 127) as the grid keeps it, filtered linearly and wrapped, so fog.glsl reads
/// the ground at p.xz / uGroundHazeSpan. Bound on unit 2, where uGroundHazeHeights samples.
/// </summary>
public sealed class GroundHazeTexture : IDisposable
{
    /// <summary>The texture unit the terrain shaders read the heights from.</summary>
    public const int Unit = 2;

    private readonly GL _gl;
    private readonly uint _texture;

    public unsafe GroundHazeTexture(GL gl)
    {
        _gl = gl;
        _texture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _texture);
        // Storage is allocated once with no data; Upload fills it whole every time.
        gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.R32f,
            GroundHazeGrid.Size, GroundHazeGrid.Size, 0, PixelFormat.Red, PixelType.Float, null);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 0);
        gl.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>Copy the grid's heights up, slot for texel.</summary>
    public unsafe void Upload(GroundHazeGrid grid)
    {
        _gl.BindTexture(TextureTarget.Texture2D, _texture);
        // The array is pinned so its address stays fixed while GL copies from it.
        fixed (float* p = grid.Heights)
            _gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, GroundHazeGrid.Size, GroundHazeGrid.Size,
                PixelFormat.Red, PixelType.Float, p);
        _gl.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>Bind the heights on their unit; the active unit goes back to 0.</summary>
    public void Bind()
    {
        _gl.ActiveTexture(TextureUnit.Texture0 + Unit);
        _gl.BindTexture(TextureTarget.Texture2D, _texture);
        _gl.ActiveTexture(TextureUnit.Texture0);
    }

    public void Dispose() => _gl.DeleteTexture(_texture);
}
