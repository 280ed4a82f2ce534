using System.Numerics;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// One depth texture, rendered into from the sun's side of the scene, which later passes
/// sample to know which surfaces the sun can reach at all.
///
/// The projection is orthographic, so the resolution is spread evenly over the volume
/// around the focus rather than spent on the horizon.
/// </summary>
public sealed class ShadowMap : IDisposable
{
    private readonly GL _gl;
    private readonly uint _fbo;
    private readonly uint _depth;

    public int Resolution { get; }
    public Matrix4x4 LightViewProj { get; private set; } = Matrix4x4.Identity;

    public unsafe ShadowMap(GL gl, int resolution)
    {
        _gl = gl;
        // Example: a requested 100 becomes 256 and 10000 becomes 8192.
        Resolution = Math.Clamp(resolution, 256, 8192);

        _depth = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.DepthComponent24, (uint)Resolution, (uint)Resolution,
            0, PixelFormat.DepthComponent, PixelType.Float, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToBorder);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToBorder);

        // Everything outside the shadow volume is treated as lit rather than unlit: nothing
        // outside it was drawn into the map, so it should not be able to take light away.
        var white = stackalloc float[4] { 1f, 1f, 1f, 1f };
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureBorderColor, white);

        _fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            TextureTarget.Texture2D, _depth, 0);

        // There is no colour to write.
        _gl.DrawBuffer(DrawBufferMode.None);
        _gl.ReadBuffer(ReadBufferMode.None);

        var status = _gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // When incomplete, the framebuffer is still kept and Begin still binds it; nothing here
        // stores the failure.
        if (status != GLEnum.FramebufferComplete)
        {
            // Reported rather than thrown, which would take down a game for the sake of a shadow.
            Console.WriteLine($"Shadow map framebuffer incomplete ({status}); shadows will be disabled.");
        }

        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>
    /// The centre of the shadow volume, snapped to a whole texel, and its half-width.
    /// </summary>
    public Vector3 Centre { get; private set; }
    public float Radius { get; private set; }

    public void Aim(Vector3 focus, Vector3 lightDirection, float radius)
    {
        // Aim and Build both clamp the radius, so a zero or negative radius gives a 2-unit-wide
        // volume.
        Radius = MathF.Max(1f, radius);
        (LightViewProj, Centre) = Build(focus, lightDirection, Radius, Resolution);
    }

    /// <summary>
    /// Pure, so a test can check where a point lands in the map without a GL context.
    ///
    /// The eye sits three radii up the sun's ray from the centre, and the far plane two
    /// radii past it.
    /// </summary>
    public static (Matrix4x4 LightViewProj, Vector3 Centre) Build(Vector3 focus, Vector3 lightDirection, float radius, int resolution)
    {
        radius = MathF.Max(1f, radius);
        // lightDirection points toward the sun, since the eye is placed along it from the centre;
        // a zero vector normalizes to NaN.
        var toward = Vector3.Normalize(lightDirection);

        // Centring on a whole texel stops the shadow map sliding by fractions of a texel as
        // the focus moves, which reads as the shadows' edges shimmering.
        var texel = radius * 2f / Math.Max(1, resolution);
        var centre = new Vector3(
            MathF.Floor(focus.X / texel) * texel,
            MathF.Floor(focus.Y / texel) * texel,
            MathF.Floor(focus.Z / texel) * texel);

        // Three radii leaves the whole volume, one radius deep around the centre, between the eye
        // and the far plane.
        var distance = radius * 3f;
        var eye = centre + toward * distance;

        // Looking almost straight up or down makes UnitY nearly parallel to the view ray, which
        // gives CreateLookAt a degenerate basis.
        var up = MathF.Abs(toward.Y) > 0.99f ? Vector3.UnitZ : Vector3.UnitY;
        var view = Matrix4x4.CreateLookAt(eye, centre, up);
        // Example: radius 64 gives a far plane of 192 + 128 = 320, two radii past the centre at
        // 192.
        var projection = Orthographic(radius * 2f, radius * 2f, 0.1f, distance + radius * 2f);

        // Row vectors, so view * projection applies the view first.
        return (view * projection, centre);
    }

    /// <summary>
    /// Where a world point lands in the light's normalized device coordinates, or NaN when
    /// the transform leaves no usable w.
    /// </summary>
    public static Vector3 ToNdc(Matrix4x4 lightViewProj, Vector3 worldPoint)
    {
        var clip = Vector4.Transform(new Vector4(worldPoint, 1f), lightViewProj);
        // The orthographic matrix always leaves w at 1; the NaN case only arises for other
        // matrices passed in.
        return Math.Abs(clip.W) < 1e-6f ? new Vector3(float.NaN) : new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
    }

    private static Matrix4x4 Orthographic(float width, float height, float near, float far)
    {
        var depth = far - near;
        return new Matrix4x4
        {
            M11 = 2f / width,
            M22 = 2f / height,
            M33 = -2f / depth,
            M43 = -(far + near) / depth,
            M44 = 1f,
        };
    }

    public void Begin()
    {
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        _gl.Viewport(0, 0, (uint)Resolution, (uint)Resolution);
        _gl.Clear(ClearBufferMask.DepthBufferBit);

        // The front faces are culled, so an occluder only leaves its back faces in the map
        // and a lit face does not claim its own depth and shadow itself.
        _gl.CullFace(TriangleFace.Front);
    }

    /// <summary>Restores what the world pass expects, so nothing after this has to.</summary>
    public void End(int framebufferWidth, int framebufferHeight)
    {
        _gl.CullFace(TriangleFace.Back);
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        // A zero or negative size is raised to 1, since the viewport cannot take a zero extent.
        _gl.Viewport(0, 0, (uint)Math.Max(1, framebufferWidth), (uint)Math.Max(1, framebufferHeight));
    }

    public void BindForReading(TextureUnit unit)
    {
        _gl.ActiveTexture(unit);
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
    }

    public void Dispose()
    {
        _gl.DeleteFramebuffer(_fbo);
        _gl.DeleteTexture(_depth);
    }
}
