/*
 * Renders the sky's clouds into a cube map around a given eye, so the water shader can sample them
 * by direction. The constructor allocates the cube, a depth renderbuffer and a framebuffer, and
 * records whether that framebuffer is complete. Capture then attaches each listed face in turn,
 * clears it, and asks the sky renderer to draw clouds with that face's view-projection. Capture
 * puts the caller's viewport, clear colour and framebuffer bindings back afterwards, and sets
 * Fresh once a capture has actually run.
 */
using System.Numerics;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed partial class WaterClouds : IDisposable
{
    /// <summary>
    /// Each entry pairs a cube face target with its look direction and its up vector, which is the
    /// one OpenGL's cube map layout uses for that face. The negative Y face has no entry, so
    /// Capture draws only five faces.
    /// </summary>
    public static readonly (TextureTarget, Vector3, Vector3)[] Faces =
    [
        (TextureTarget.TextureCubeMapPositiveX,  Vector3.UnitX,  -Vector3.UnitY),
        (TextureTarget.TextureCubeMapNegativeX, -Vector3.UnitX,  -Vector3.UnitY),
        (TextureTarget.TextureCubeMapPositiveY,  Vector3.UnitY,   Vector3.UnitZ),
        (TextureTarget.TextureCubeMapPositiveZ,  Vector3.UnitZ,  -Vector3.UnitY),
        (TextureTarget.TextureCubeMapNegativeZ, -Vector3.UnitZ,  -Vector3.UnitY),
    ];

    /// <summary>
    /// Edge length in pixels shared by every cube face, the depth renderbuffer and the capture
    /// viewport.
    /// </summary>
    public const int Size = 128;
    public const float Near = 1f;

    private readonly GL _gl;
    private readonly uint _cube;
    private readonly uint _depth;
    private readonly uint _fbo;
    /// <summary>
    /// False when the framebuffer check failed, in which case Capture does nothing and Fresh stays
    /// false.
    /// </summary>
    private readonly bool _complete;

    public uint Texture => _cube;
    /// <summary>
    /// Set only by Capture, and nothing in this class sets it back to false.
    /// </summary>
    public bool Fresh { get; private set; }

    /// <summary>
    /// The cube the clouds are captured into, one colour face at a time, with a shared depth
    /// buffer so the cloud boxes sort among themselves.
    /// </summary>
    public unsafe WaterClouds(GL gl)
    {
        _gl = gl;
        _cube = gl.GenTexture();
        gl.BindTexture(TextureTarget.TextureCubeMap, _cube);
        // All six faces get storage, including the one below that is never drawn, so the cube is
        // complete and samples as transparent there.
        for (int i = 0; i < 6; i++)
            gl.TexImage2D(TextureTarget.TextureCubeMapPositiveX + i, 0, InternalFormat.Rgba8,
                Size, Size, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapR, (int)GLEnum.ClampToEdge);
        gl.BindTexture(TextureTarget.TextureCubeMap, 0);

        _depth = gl.GenRenderbuffer();
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _depth);
        gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, Size, Size);
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);

        // The current draw framebuffer is read first so that its binding can be restored once
        // setup is done.
        gl.GetInteger(GetPName.DrawFramebufferBinding, out int prior);
        _fbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        // The first listed face is attached here only so completeness can be checked, because
        // Capture reattaches each face before drawing it.
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            Faces[0].Item1, _cube, 0);
        gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            RenderbufferTarget.Renderbuffer, _depth);
        _complete = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == GLEnum.FramebufferComplete;
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)prior);
    }

    /// <summary>
    /// A 90-degree, square-aspect perspective in System.Numerics row-vector layout that maps view
    /// depth -near to NDC -1 and -far to +1. With near 1 and far 100, the depth terms are 101/-99 ≈
    /// -1.02 and 200/-99 ≈ -2.02, so a point at z = -1 gives clip z -1 and w 1.
    /// </summary>
    public static Matrix4x4 FaceProjection(float near, float far) => new(
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, (far + near) / (near - far), -1,
        0, 0, 2f * far * near / (near - far), 0);

    public static Matrix4x4 FaceViewProjection(Vector3 eye, int face, float far)
    {
        (TextureTarget, Vector3, Vector3) f = Faces[face];
        // The view comes before the projection because row-vector matrices apply from left to
        // right.
        return Matrix4x4.CreateLookAt(eye, eye + f.Item2, f.Item3) * FaceProjection(Near, far);
    }

    public void Capture(SkyRenderer sky, Vector3 eye, float far)
    {
        if (!_complete) return;

        // The saved state is restored after the loop. The depth write mask set below is left on.
        Span<int> viewport = stackalloc int[4];
        Span<float> clear = stackalloc float[4];
        _gl.GetInteger(GetPName.Viewport, viewport);
        _gl.GetFloat(GetPName.ColorClearValue, clear);
        _gl.GetInteger(GetPName.DrawFramebufferBinding, out int priorDraw);
        _gl.GetInteger(GetPName.ReadFramebufferBinding, out int priorRead);

        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        _gl.Viewport(0, 0, Size, Size);
        _gl.ClearColor(0f, 0f, 0f, 0f);
        // Depth writes must be enabled, or the depth clear inside the loop would be masked out.
        _gl.DepthMask(true);

        for (int i = 0; i < Faces.Length; i++)
        {
            _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer,
                FramebufferAttachment.ColorAttachment0, Faces[i].Item1, _cube, 0);
            // All faces share one depth buffer, so depth is cleared along with each face's colour.
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            sky.DrawCloudsThrough(FaceViewProjection(eye, i, far), eye);
        }

        _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, (uint)priorDraw);
        _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, (uint)priorRead);
        _gl.Viewport(viewport[0], viewport[1], (uint)viewport[2], (uint)viewport[3]);
        _gl.ClearColor(clear[0], clear[1], clear[2], clear[3]);
        Fresh = true;
    }

    public void Dispose()
    {
        _gl.DeleteFramebuffer(_fbo);
        _gl.DeleteRenderbuffer(_depth);
        _gl.DeleteTexture(_cube);
    }
}
