namespace Belnozo.Rendering;

// A CPU-painted RGBA picture that the renderer uploads as a texture.
public sealed class UiPicture
{
    /// <summary>
    /// The uploaded texture's id; the renderer keeps it on this picture.
    /// </summary>
    internal uint Texture;
    /// <summary>
    /// -1 cannot match any version set by bumping up from 0, so the first check always uploads.
    /// </summary>
    internal int Uploaded = -1;

    public UiPicture(int width, int height)
    {
        Width = width;
        Height = height;
        // Four bytes per pixel; zero-filled, so the picture starts fully transparent black.
        Rgba = new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>True when the picture is drawn without an opaque backing.</summary>
    public bool Transparent { get; init; }

    /// <summary>4·Width·Height bytes, RGBA8.</summary>
    public byte[] Rgba { get; }

    /// <summary>Bumped after painting; the renderer re-uploads once per new version.</summary>
    public int Version { get; set; }

    /// <summary>Set once <see cref="Release"/> was called.</summary>
    public bool Released { get; private set; }

    /// <summary>Marks the picture as released.</summary>
    public void Release() => Released = true;
}
