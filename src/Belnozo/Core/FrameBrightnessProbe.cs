/*
 * Captures a small, downscaled copy of the window's default framebuffer and reads it back into
 * memory, in three steps: a same-size blit into a window-sized resolve texture, a linear-filtered
 * blit into a fixed 64 x 36 target, and a ReadPixels into one reused array. Both targets are
 * created lazily on the first SampleFrame call, and the resolve target is rebuilt whenever the
 * window size changes. Any exception thrown along the way turns into a null result instead of
 * propagating. Dispose frees whichever GL objects were actually created.
 */
using System;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// Downsamples the window's back buffer to a small RGBA image and reads it back, so the
/// brightness of a frame can be measured without reading the whole framebuffer.
/// </summary>
public sealed class FrameBrightnessProbe : IDisposable
{
    /// <summary>
    /// The 64 x 36 size keeps a 16:9 shape. The readback is 64 * 36 * 4 = 9216 bytes.
    /// </summary>
    public const int SampleWidth = 64;
    public const int SampleHeight = 36;

    readonly GL _gl;
    /// <summary>
    /// The fixed-size downsample target. _ready becomes true only after its framebuffer reports
    /// complete.
    /// </summary>
    uint _fbo;
    uint _colour;
    bool _ready;
    /// <summary>
    /// The window-sized resolve target. It is recreated whenever the window size differs from
    /// _resolveWidth and _resolveHeight.
    /// </summary>
    uint _resolveFbo;
    uint _resolveColour;
    /// <summary>
    /// Makes the glGetError check run after the first sample only, so later frames never pay for
    /// that query.
    /// </summary>
    bool _loggedError;
    /// <summary>
    /// -1 acts as a sentinel that no real window size matches.
    /// </summary>
    int _resolveWidth = -1;
    int _resolveHeight = -1;
    /// <summary>
    /// SampleFrame returns this same array on every call, so the caller must copy the data before
    /// the next sample overwrites it.
    /// </summary>
    readonly byte[] _readback = new byte[SampleWidth * SampleHeight * 4];

    public FrameBrightnessProbe(GL gl)
    {
        _gl = gl;
    }

    /// <summary>
    /// Runs its setup only while _ready is false. Binding framebuffer 0 at the end sends later
    /// drawing back to the window.
    /// </summary>
    unsafe void EnsureTarget()
    {
        if (_ready)
            return;

        _colour = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _colour);
        // Passing null allocates the texture storage without uploading any pixels.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, SampleWidth, SampleHeight, 0,
            PixelFormat.Rgba, PixelType.UnsignedByte, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _colour, 0);
        // If the framebuffer is incomplete, _ready stays false and SampleFrame returns null.
        _ready = _gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == GLEnum.FramebufferComplete;
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>
    /// Keeps the existing resolve target while the size is unchanged. On a resize from 1920 x 1080
    /// to 1280 x 720, the old texture and framebuffer are deleted and new 1280 x 720 ones are made.
    /// </summary>
    unsafe void EnsureResolveTarget(int width, int height)
    {
        if (_resolveFbo != 0 && _resolveWidth == width && _resolveHeight == height)
            return;

        if (_resolveColour != 0)
            _gl.DeleteTexture(_resolveColour);
        if (_resolveFbo != 0)
            _gl.DeleteFramebuffer(_resolveFbo);

        _resolveColour = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _resolveColour);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)width, (uint)height, 0,
            PixelFormat.Rgba, PixelType.UnsignedByte, null);
        // Nearest filtering is enough here, because the resolve blit copies pixels 1:1.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _resolveFbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _resolveFbo);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _resolveColour, 0);
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        _resolveWidth = width;
        _resolveHeight = height;
    }

    /// <summary>
    /// Returns the downsampled RGBA frame, or null when it cannot be sampled. The returned buffer
    /// is reused by the next call.
    /// </summary>
    public byte[]? SampleFrame(int windowWidth, int windowHeight)
    {
        try
        {
            EnsureTarget();
            // A zero or negative size, such as a minimized window, returns null before any blit is
            // issued.
            if (!_ready || windowWidth <= 0 || windowHeight <= 0)
                return null;

            EnsureResolveTarget(windowWidth, windowHeight);

            // Resolve the (possibly multisampled) back buffer at full size first, then scale down.
            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
            // GL requires equal source and destination rectangles when blitting from a
            // multisampled buffer. That is why the first blit keeps the full size and only the
            // second one scales.
            _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _resolveFbo);
            _gl.BlitFramebuffer(0, 0, windowWidth, windowHeight, 0, 0, windowWidth, windowHeight,
                (uint)ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _resolveFbo);
            _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _fbo);
            // At 1920 x 1080, each of the 64 x 36 output pixels covers a 30 x 30 block of the
            // resolved image.
            _gl.BlitFramebuffer(0, 0, windowWidth, windowHeight, 0, 0, SampleWidth, SampleHeight,
                (uint)ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Linear);

            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _fbo);
            // Pack alignment 1 makes GL write rows tightly into _readback. The next line puts back
            // GL's default of 4.
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            _gl.ReadPixels<byte>(0, 0, SampleWidth, SampleHeight, PixelFormat.Rgba, PixelType.UnsignedByte,
                new Span<byte>(_readback));
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);

            // Resets every framebuffer binding to the window, so that rendering after the probe is
            // unaffected.
            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
            _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            if (!_loggedError)
            {
                _loggedError = true;
                GLEnum error = _gl.GetError();
                if (error != GLEnum.NoError)
                    Console.Error.WriteLine($"Belnozo: FrameBrightnessProbe GL error after its first sample: {error}");
            }
            // Rows arrive bottom-up, in GL's order.
            return _readback;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A handle of 0 means the object was never created, so it is skipped.
    /// </summary>
    public void Dispose()
    {
        if (_colour != 0)
            _gl.DeleteTexture(_colour);
        if (_fbo != 0)
            _gl.DeleteFramebuffer(_fbo);
        if (_resolveColour != 0)
            _gl.DeleteTexture(_resolveColour);
        if (_resolveFbo != 0)
            _gl.DeleteFramebuffer(_resolveFbo);
    }
}
