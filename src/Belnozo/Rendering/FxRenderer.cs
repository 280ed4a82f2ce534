using System;
using System.IO;
using System.Numerics;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// Simple world-space triangles (and quads built from them) for bolts and placement ghosts: lightning, hit flashes, where a block is about to go.
/// One dynamic vertex buffer filled from scratch each frame; blended batches write no depth so they never punch holes in the scene.
///
/// Each triangle takes distance fog the way the voxel shader does - the vertices are uploaded in world space - so a far glow fades with the world
/// around it.
public sealed class FxRenderer : IDisposable
{
    /// <summary>
    /// Each vertex is three position floats then four colour floats; the attribute offsets in the
    /// constructor and the order in Push both rely on this count.
    /// </summary>
    const int MaxVertices = 65536;
    const int FloatsPerVertex = 7;

    readonly GL _gl;
    readonly ShaderProgram _shader;
    readonly uint _vao, _vbo;
    readonly float[] _vertices;
    int _floatCount;
    int _uploaded;

    /// <summary>
    /// The caller's GL context must be current; the buffer is sized once here and never grows, so
    /// maxVertices bounds every frame's batch.
    /// </summary>
    public unsafe FxRenderer(GL gl, string shaderDirectory, int maxVertices = MaxVertices)
    {
        // maxVertices sizes the buffer once; each vertex is 7 floats (position and colour).
        _vertices = new float[maxVertices * FloatsPerVertex];
        _gl = gl;
        _shader = new ShaderProgram(gl,
            Path.Combine(shaderDirectory, "fx.vert"),
            Path.Combine(shaderDirectory, "fx.frag"));

        _vao = _gl.GenVertexArray();
        _gl.BindVertexArray(_vao);
        _vbo = _gl.GenBuffer();
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // Storage is allocated with no data and filled in End; attribute 0 reads floats 0-2 and
        // attribute 1 reads floats 3-6 of each 28-byte vertex.
        _gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(_vertices.Length * sizeof(float)), null, BufferUsageARB.DynamicDraw);
        uint stride = FloatsPerVertex * sizeof(float);
        _gl.EnableVertexAttribArray(0);
        _gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, (void*)0);
        _gl.EnableVertexAttribArray(1);
        _gl.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, stride, (void*)(3 * sizeof(float)));
        _gl.BindVertexArray(0);
    }

    /// <summary>
    /// Call once per frame before adding shapes; clearing _uploaded also means DrawAgain draws
    /// nothing until End has run again.
    /// </summary>
    public void Begin()
    {
        _floatCount = 0;
        _uploaded = 0;
    }

    /// Corners in the order given, one colour for all three.
    public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector4 colour)
    {
        // A triangle that does not fit is dropped whole, so the buffer never holds a partial
        // triangle and the count stays a multiple of three vertices.
        if (_floatCount + 3 * FloatsPerVertex > _vertices.Length) return;
        Push(a, colour); Push(b, colour); Push(c, colour);
    }

    /// Quad split into two triangles; corners in winding order (a, b, c, d).
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 colour) { Triangle(a, b, c, colour); Triangle(a, c, d, colour); }

    /// A quad whose corners may differ - the gradient an ember or a swatch glow wants, fading out at its rim. Corner order matches Quad: a, b, c, d.
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 colourA, Vector4 colourB, Vector4 colourC, Vector4 colourD)
    {
        // All six vertices are checked together, so a gradient quad is either drawn whole or not
        // at all.
        if (_floatCount + 6 * FloatsPerVertex > _vertices.Length) return;
        Push(a, colourA); Push(b, colourB); Push(c, colourC);
        Push(a, colourA); Push(c, colourC); Push(d, colourD);
    }

    /// A halo: a flat disc in the plane spanned by right and up, fading to nothing at its rim - the soft cloud a lit scrap throws round itself.
    public void Glow(Vector3 centre, Vector3 right, Vector3 up, float radius, Vector4 colour, int segments = 14)
    {
        // Each segment pushes nine vertices (three triangles); the whole disc is checked up front,
        // so a glow is never half drawn. With 14 segments that is 126 vertices.
        if (_floatCount + segments * 9 * FloatsPerVertex > _vertices.Length) return;
        // The inner ring is drawn at 55% of the given alpha and the rim at zero, so the disc fades
        // linearly out to its edge.
        var edge = new Vector4(colour.X, colour.Y, colour.Z, colour.W * 0.55f);
        var rim = new Vector4(colour.X, colour.Y, colour.Z, 0);
        for (int s = 0; s < segments; s++)
        {
            // Angles step one full turn in equal slices, so segment s runs from s/segments to
            // (s+1)/segments of 2π and the last segment closes on the first.
            float a0 = s * MathF.Tau / segments, a1 = (s + 1) * MathF.Tau / segments;
            // right and up are used as given and not normalised, so their lengths stretch the disc
            // into an ellipse.
            Vector3 d0 = right * MathF.Cos(a0) + up * MathF.Sin(a0), d1 = right * MathF.Cos(a1) + up * MathF.Sin(a1);
            // An inner ring keeps the core bright and lets the alpha carry the falloff, so the cloud reads as light and not as a flat disc.
            Vector3 i0 = centre + d0 * (radius * 0.4f), i1 = centre + d1 * (radius * 0.4f);
            Vector3 o0 = centre + d0 * radius, o1 = centre + d1 * radius;
            // Core fan triangle from the centre to the inner ring, then the two triangles of the
            // outer band from the inner ring to the rim.
            Push(centre, colour); Push(i0, edge); Push(i1, edge);
            Push(i0, edge); Push(o0, rim); Push(o1, rim);
            Push(i0, edge); Push(o1, rim); Push(i1, edge);
        }
    }

    /// Axis-aligned cube, drawn as six quads with winding outward.
    public void Cube(Vector3 centre, float halfSize, Vector4 colour)
    {
        float h = halfSize;
        Vector3 c = centre;
        var lbf = c + new Vector3(-h, -h, -h); var rbf = c + new Vector3(h, -h, -h);
        var ltf = c + new Vector3(-h, h, -h);  var rtf = c + new Vector3(h, h, -h);
        var lbk = c + new Vector3(-h, -h, h);  var rbk = c + new Vector3(h, -h, h);
        var ltk = c + new Vector3(-h, h, h);   var rtk = c + new Vector3(h, h, h);
        Quad(lbf, rbf, rtf, ltf, colour);
        Quad(rbk, lbk, ltk, rtk, colour);
        Quad(lbk, lbf, ltf, ltk, colour);
        Quad(rbf, rbk, rtk, rtf, colour);
        Quad(lbk, rbk, rbf, lbf, colour);
        Quad(ltf, rtf, rtk, ltk, colour);
    }

    /// A `Cube` with faces shaded the way blocks are shaded - a ghost is the block about to go down, so it wears the block's face shading
    /// to read as that block rather than as a flat highlight.
    public void Block(Vector3 centre, float halfSize, Vector4 colour)
    {
        // Only the RGB channels are scaled; alpha is left alone so a ghost's translucency is the
        // same on every face.
        static Vector4 Shade(Vector4 c, float l) => new(c.X * l, c.Y * l, c.Z * l, c.W);
        float h = halfSize;
        Vector3 c0 = centre;
        var lbf = c0 + new Vector3(-h, -h, -h); var rbf = c0 + new Vector3(h, -h, -h);
        var ltf = c0 + new Vector3(-h, h, -h);  var rtf = c0 + new Vector3(h, h, -h);
        var lbk = c0 + new Vector3(-h, -h, h);  var rbk = c0 + new Vector3(h, -h, h);
        var ltk = c0 + new Vector3(-h, h, h);   var rtk = c0 + new Vector3(h, h, h);

        // Top 1.0, south/north 0.78, west/east 0.66, bottom 0.45.
        Quad(lbf, rbf, rtf, ltf, Shade(colour, 0.78f));
        // Back face (+Z), shaded like the front.
        Quad(rbk, lbk, ltk, rtk, Shade(colour, 0.78f));
        // -X and +X faces take the 0.66 shade.
        Quad(lbk, lbf, ltf, ltk, Shade(colour, 0.66f));
        Quad(rbf, rbk, rtk, rtf, Shade(colour, 0.66f));
        // Bottom face 0.45; the top face below keeps the unscaled colour.
        Quad(lbk, rbk, rbf, lbf, Shade(colour, 0.45f));
        Quad(ltf, rtf, rtk, ltk, colour);
    }

    /// An oriented box: `length` along `forward`, `width` across (along the cross product of forward and up), `thick` along `up`.
    /// Each half-extent given separately. Used for hit flashes.
    public void Box(Vector3 centre, Vector3 forward, Vector3 up, float halfLength, float halfWidth, float halfThick, Vector4 colour)
    {
        var f = forward * halfLength;
        var u = up * halfThick;
        // forward and up are expected to be unit length and at right angles; otherwise the cross
        // product changes the width and the box is skewed.
        var r = Vector3.Cross(forward, up) * halfWidth;
        var lbf = centre - f - u - r; var rbf = centre + f - u - r;
        var ltf = centre - f + u - r; var rtf = centre + f + u - r;
        var lbk = centre - f - u + r; var rbk = centre + f - u + r;
        var ltk = centre - f + u + r; var rtk = centre + f + u + r;
        Quad(lbf, rbf, rtf, ltf, colour);
        Quad(rbk, lbk, ltk, rtk, colour);
        Quad(lbk, lbf, ltf, ltk, colour);
        Quad(rbf, rbk, rtk, rtf, colour);
        Quad(lbk, rbk, rbf, lbf, colour);
        Quad(ltf, rtf, rtk, ltk, colour);
    }

    void Push(Vector3 position, Vector4 colour)
    {
        _vertices[_floatCount++] = position.X;
        _vertices[_floatCount++] = position.Y;
        _vertices[_floatCount++] = position.Z;
        _vertices[_floatCount++] = colour.X;
        _vertices[_floatCount++] = colour.Y;
        _vertices[_floatCount++] = colour.Z;
        _vertices[_floatCount++] = colour.W;
    }

    /// <summary>
    /// Counts vertices added since Begin, including ones End has not drawn yet.
    /// </summary>
    public int VertexCount => _floatCount / FloatsPerVertex;

    /// Vertices the buffer holds at all - `End` cannot draw more than this. `Triangle`, `Quad` and `Glow` drop what does not fit
    /// rather than overrunning the buffer.
    public int Capacity => _vertices.Length / FloatsPerVertex;

    public unsafe void End(Matrix4x4 viewProjection, bool solid = false)
    {
        // An empty batch changes no GL state and leaves _uploaded as Begin set it.
        if (_floatCount == 0) return;

        _shader.Use();
        _shader.SetMatrix("uViewProj", viewProjection);
        // Distance fog's eye: the world point the inverse view-projection takes NDC (0,0,-1) to - where an upload's clip space begins.
        // If the matrix cannot be inverted the origin stands in.
        Vector3 eye = Vector3.Zero;
        // The fog eye is where NDC (0,0,-1) maps back to in world space; if the matrix is singular
        // or w is near zero, the origin is used instead.
        if (Matrix4x4.Invert(viewProjection, out var inverse))
        {
            var near = Vector4.Transform(new Vector4(0, 0, -1, 1), inverse);
            if (MathF.Abs(near.W) > 1e-6f) eye = new Vector3(near.X, near.Y, near.Z) / near.W;
        }
        _shader.SetVector3("uCameraPos", eye);
        _shader.SetVector3("uFogColor", FogFrame.CurrentColour);
        // Reset to full opacity, since DrawAgain may have left a different scale on this program.
        _shader.SetFloat("uAlphaScale", 1f);
        FogFrame fog = FogFrame.Current;
        fog.Apply(_shader);

        // A solid batch writes depth like world geometry; a blended one writes none, so later
        // transparent draws are not hidden behind it.
        if (solid)
        {
            _gl.Disable(EnableCap.Blend);
            _gl.DepthMask(true);
        }
        else
        {
            _gl.Enable(EnableCap.Blend);
            _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            _gl.DepthMask(false);
        }
        // Culling is off because shapes are built with mixed windings (a Glow can face either
        // way), so every triangle must show from both sides.
        _gl.Disable(EnableCap.CullFace);

        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // The store is orphaned before the sub-upload so this frame's write does not wait on last
        // frame's draw, which still reads the old data.
        GlStream.Orphan(_gl, BufferTargetARB.ArrayBuffer, _vertices.Length * sizeof(float));
        fixed (float* ptr = _vertices)
            _gl.BufferSubData(BufferTargetARB.ArrayBuffer, IntPtr.Zero, (nuint)(_floatCount * sizeof(float)), ptr);
        // Remembered so DrawAgain can redraw exactly this batch without uploading it again.
        _uploaded = _floatCount / FloatsPerVertex;
        _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)_uploaded);
        _gl.BindVertexArray(0);

        // Puts back the default state this class assumes the rest of the frame expects: culling
        // on, depth writes on, blending off.
        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
    }

    /// Draws the batch `End` just drew again, blended and without depth writes, with a different depth test and opacity, without
    /// touching the vertex buffer. `restore` is the depth test put back afterwards.
    public void DrawAgain(DepthFunction depthFunc, DepthFunction restore, float alphaScale)
    {
        // Uses whatever matrix and fog uniforms End last set on this shader; only the opacity
        // scale and the depth test change.
        if (_uploaded == 0) return;
        _shader.Use();
        _shader.SetFloat("uAlphaScale", alphaScale);
        _gl.Enable(EnableCap.Blend);
        _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _gl.DepthMask(false);
        _gl.Disable(EnableCap.CullFace);
        _gl.DepthFunc(depthFunc);
        _gl.BindVertexArray(_vao);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)_uploaded);
        _gl.BindVertexArray(0);
        _gl.DepthFunc(restore);
        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
        // Put back to 1 so a later End or other user of the program is not left with a faded
        // scale.
        _shader.SetFloat("uAlphaScale", 1f);
    }

    public void Dispose()
    {
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteVertexArray(_vao);
        _shader.Dispose();
    }
}
