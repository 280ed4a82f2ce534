using System.Numerics;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Immediate-mode 2D renderer for every menu, screen and panel in the game. Widgets push
/// solid rectangles, bitmap text and coloured polygons in pixel coordinates; the frame is
/// flushed at <see cref="End"/>. Everything between <see cref="Begin"/> and
/// <see cref="End"/> is one batch — last drawn wins.
/// </summary>
public sealed partial class UiRenderer : IDisposable
{
    private const int FloatsPerVertex = 8; // 2 pos + 2 uv + 4 colour
    /// <summary>
    /// Quads one frame may queue before <see cref="Quad"/> drops the rest.
    /// </summary>
    internal const int MaxQuads = 131_072;

    private readonly GL? _gl;
    private readonly ShaderProgram? _shader;
    private readonly uint _vao;
    private readonly uint _vbo;
    private readonly uint _atlas;
    // Float count rather than a byte count, matching how the capacity limit is stated.
    private int _floatCount;
    private readonly float[] _vertices = new float[MaxQuads * 6 * FloatsPerVertex];
    private readonly float _solidU0, _solidV0, _solidU1, _solidV1;

    // --- pictures ---
    // A picture draws as a whole, so a frame cuts the batch at each one's recorded position:
    // every quad queued before it goes first, and the rest after.
    private ShaderProgram? _pictureShader;
    private uint _pictureVao, _pictureVbo;
    private readonly List<QueuedPicture> _pictures = [];
    private readonly List<UiPicture> _owned = [];
    /// <summary>
    /// Pictures build their own shader lazily from this directory.
    /// </summary>
    private readonly string _shaderDirectory = "";
    /// <summary>
    /// This scratch array holds the single picture quad rebuilt for each draw, so no allocation
    /// happens per picture.
    /// </summary>
    private readonly float[] _pictureQuad = new float[6 * FloatsPerVertex];
    private Vector2 _screenSize = Vector2.One;

    /// <summary>Quads queued so far this frame.</summary>
    internal int QuadsQueued => _floatCount / (6 * FloatsPerVertex);

    /// <summary>Quads left before <see cref="Quad"/> drops what comes next.</summary>
    internal int QuadsLeft => MaxQuads - QuadsQueued;

    internal readonly record struct QueuedQuad(float X, float Y, float W, float H, float U, Vector4 Colour);

    internal readonly record struct QueuedPicture(int AfterQuads, float X, float Y, float W, float H,
        float U0, float V0, float U1, float V1, UiPicture Picture, float Alpha);

    /// <summary>
    /// Every quad the widgets have queued, as rectangles read back from the vertex array. A
    /// headless renderer has no vertex buffer, so this is how a headless screen is asked what it
    /// decided to draw.
    /// </summary>
    internal List<QueuedQuad> QueuedForChecks()
    {
        var quads = new List<QueuedQuad>(_floatCount / (6 * FloatsPerVertex));
        // Each quad takes six vertices of eight floats. Corner 0 gives the position, corner 1
        // gives the right edge and corner 2 gives the bottom edge. For a Polygon these describe
        // only the span of its first corners, not its true shape.
        for (var vertex = 0; vertex + 6 * FloatsPerVertex <= _floatCount; vertex += 6 * FloatsPerVertex)
        {
            var x = _vertices[vertex];
            var y = _vertices[vertex + 1];
            var w = _vertices[vertex + FloatsPerVertex] - x;
            var h = _vertices[vertex + 2 * FloatsPerVertex + 1] - y;
            var colour = new Vector4(_vertices[vertex + 4], _vertices[vertex + 5],
                _vertices[vertex + 6], _vertices[vertex + 7]);
            quads.Add(new QueuedQuad(x, y, w, h, _vertices[vertex + 2], colour));
        }
        return quads;
    }

    /// <summary>
    /// The four corners <see cref="Polygon"/> queued. A <see cref="QueuedQuad"/> records one
    /// corner and the extent, so a warped wedge needs this to be told apart from the rectangle
    /// it spans.
    /// </summary>
    internal (Vector2 TopLeft, Vector2 TopRight, Vector2 BottomRight, Vector2 BottomLeft)
        CornersForChecks(int index)
    {
        // The index counts queued quads in order, text glyphs and rectangles included, not just
        // polygons. Vertices 0, 1, 2 and 5 are a, b, c and d as Polygon wrote them.
        var vertex = index * 6 * FloatsPerVertex;
        Vector2 At(int v) => new(_vertices[vertex + v * FloatsPerVertex],
            _vertices[vertex + v * FloatsPerVertex + 1]);
        return (At(0), At(1), At(2), At(5));
    }

    /// <summary>The U a character's cell is sampled at — a check only needs to know a glyph was
    /// addressed at all.</summary>
    internal static float CellU(char glyph) => GlyphUv(BitmapFont.IndexOf(glyph)).U0;

    /// <param name="shaderDirectory">
    /// Directory holding <c>ui.vert</c>, <c>ui.frag</c> and <c>uipicture.frag</c>.
    /// </param>
    public unsafe UiRenderer(GL gl, string shaderDirectory)
    {
        _gl = gl;
        _shaderDirectory = shaderDirectory;
        _shader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "ui.vert"), Path.Combine(shaderDirectory, "ui.frag"));
        _atlas = UploadAtlas();
        (_solidU0, _solidV0, _solidU1, _solidV1) = GlyphUv(BitmapFont.IndexOf('\t'));

        _vao = _gl.GenVertexArray();
        _gl.BindVertexArray(_vao);
        _vbo = _gl.GenBuffer();
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // GL_STREAM_DRAW — the interface is rebuilt wholesale every frame.
        _gl.BufferData(BufferTargetARB.ArrayBuffer,
            (nuint)(_vertices.Length * sizeof(float)), null, BufferUsageARB.StreamDraw);

        // The three attributes are position, UV and colour at float offsets 0, 2 and 4, matching
        // AddVertex's order.
        const uint stride = FloatsPerVertex * sizeof(float);
        _gl.EnableVertexAttribArray(0);
        _gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, (void*)0);
        _gl.EnableVertexAttribArray(1);
        _gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, (void*)(2 * sizeof(float)));
        _gl.EnableVertexAttribArray(2);
        _gl.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, stride, (void*)(4 * sizeof(float)));
        _gl.BindVertexArray(0);
    }

    /// <summary>A renderer that queues quads but never builds a buffer or a shader. Only for
    /// checks: <see cref="Begin"/>, the widgets and <see cref="End"/> then run unchanged, so a
    /// headless screen runs the same code as a drawn one, then gets read back through
    /// <see cref="QueuedForChecks"/>.</summary>
    internal UiRenderer()
    {
        _headless = true;
        (_solidU0, _solidV0, _solidU1, _solidV1) = GlyphUv(BitmapFont.IndexOf('\t'));
    }
    /// <summary>
    /// With this field set, End and Dispose never touch GL, which is why _gl and _shader may be
    /// null.
    /// </summary>
    private readonly bool _headless;

    private static (float U0, float V0, float U1, float V1) GlyphUv(int index)
    {
        // Each atlas cell is 6 pixels wide and a glyph fills the first 5. Index 3 therefore
        // samples from 18/AtlasWidth to 23/AtlasWidth across the full height.
        float left = index * 6;
        return (left / BitmapFont.AtlasWidth, 0f,
            (left + 5f) / BitmapFont.AtlasWidth, 1f);
    }

    private (float X, float Y, float W, float H)? _clip;

    public void Begin(int screenWidth, int screenHeight)
    {
        // The screen size feeds the uScreenSize uniform, so widgets can work in pixel coordinates.
        _screenSize = new Vector2(screenWidth, screenHeight);
        _floatCount = 0;
        _pictures.Clear();
        // Start unclipped — a stale clip from the last frame would trim this one.
        _clip = null;
    }

    /// <summary>
    /// Restrict the quads queued after this call to the given rectangle, discarding the parts
    /// outside it.
    /// </summary>
    public void ClipTo(float x, float y, float w, float h) => _clip = (x, y, x + MathF.Max(0, w), y + MathF.Max(0, h));

    public void Unclip() => _clip = null;

    /// <summary>
    /// The pictures queued this frame, for a check to assert against — drawn or not.
    /// </summary>
    internal IReadOnlyList<QueuedPicture> PicturesForChecks => _pictures;

    /// <summary>
    /// Draw a <see cref="UiPicture"/> into the region. A picture draws as a whole, not quad by
    /// quad, so the frame cuts its batch at this one's recorded position: the quads queued before
    /// it go first, the rest go after.
    /// </summary>
    public void Picture(float x, float y, float w, float h, UiPicture picture,
        float u0 = 0f, float v0 = 0f, float u1 = 1f, float v1 = 1f, float alpha = 1f)
        => _pictures.Add(new QueuedPicture(QuadsQueued, x, y, w, h, u0, v0, u1, v1, picture, alpha));

    public void Rect(float x, float y, float w, float h, Vector4 color)
    {
        // Only the chrome tones take ChromeAlpha; other colours keep theirs.
        if (ChromeAlpha < 1f
            && (color == Widgets.Panel || color == Widgets.PanelLight || color == Widgets.Shade))
            color.W = ChromeAlpha;
        Quad(x, y, w, h, _solidU0, _solidV0, _solidU1, _solidV1, color);
    }

    /// <summary>
    /// Alpha given to the pure chrome tones (<see cref="Widgets.Panel"/>, <see cref="Widgets.Shade"/>
    /// and <see cref="Widgets.PanelLight"/>) while below one, so signal colours keep theirs.
    /// </summary>
    public float ChromeAlpha = 1f;

    public void RectOutline(float x, float y, float w, float h, float thickness, Vector4 color)
    {
        // The top and bottom bars span the full width and the sides fit between them, so no pixel
        // is drawn twice and translucent outlines have even corners. When h is less than twice the
        // thickness, the side bars get a negative height.
        Rect(x, y, w, thickness, color);
        Rect(x, y + h - thickness, w, thickness, color);
        Rect(x, y + thickness, thickness, h - 2 * thickness, color);
        Rect(x + w - thickness, y + thickness, thickness, h - 2 * thickness, color);
    }

    /// <summary>
    /// An arbitrary quadrilateral with corners in order, queued as two triangles. Every corner is
    /// solid-white UV, so the whole shape carries a flat colour.
    /// </summary>
    public void Polygon(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector4 color)
    {
        // Not clipped.
        if (_floatCount + 6 * FloatsPerVertex > _vertices.Length) return;
        AddVertex(a.X, a.Y, _solidU0, _solidV0, color);
        AddVertex(b.X, b.Y, _solidU1, _solidV0, color);
        AddVertex(c.X, c.Y, _solidU1, _solidV1, color);
        AddVertex(a.X, a.Y, _solidU0, _solidV0, color);
        AddVertex(c.X, c.Y, _solidU1, _solidV1, color);
        AddVertex(d.X, d.Y, _solidU0, _solidV1, color);
    }

    /// <summary>A segment as a thin quad.</summary>
    public void Line(Vector2 from, Vector2 to, float thickness, Vector4 color)
    {
        var delta = to - from;
        var length = delta.Length();
        // A near-zero segment has no direction for a normal and is dropped.
        if (length < 0.0001f) return;

        // perpendicular normalised, halved to centre the stroke on the segment
        var normal = new Vector2(-delta.Y, delta.X) / length * (thickness * .5f);
        // Lines go through Polygon, so they ignore ClipTo as well.
        Polygon(from + normal, to + normal, to - normal, from - normal, color);
    }

    public void Text(float x, float y, int scale, Vector4 color, string text)
    {
        var cursorX = x;
        // Glyphs are 5×7 units and advance 6, which leaves a one-unit gap. At scale 2 a glyph is
        // 10×14 pixels and the next one starts 12 pixels on.
        var glyphW = 5 * scale;
        var glyphH = 7 * scale;

        foreach (var ch in text)
        {
            // The cursor still advances for a space, so spacing matches BitmapFont.Measure.
            if (ch != ' ') // no reason to spend a quad on a space
            {
                var (u0, v0, u1, v1) = GlyphUv(BitmapFont.IndexOf(ch));
                Quad(cursorX, y, glyphW, glyphH, u0, v0, u1, v1, color);
            }
            cursorX += 6 * scale;
        }
    }

    /// <summary>
    /// Text with a drop shadow offset one scale unit down and right.
    /// </summary>
    public void TextShadowed(float x, float y, int scale, Vector4 color, string text)
    {
        // The shadow goes first so the fill draws over it, at 70% of the text's alpha.
        Text(x + scale, y + scale, scale, new Vector4(0, 0, 0, color.W * .7f), text);
        Text(x, y, scale, color, text);
    }

    public void TextCentred(float centreX, float y, int scale, Vector4 color, string text)
        => TextShadowed(centreX - BitmapFont.Measure(text, scale) * .5f, y, scale, color, text);

    /// <summary>
    /// Text at a fractional scale, centred on both axes, with a drop shadow offset by the rounded
    /// scale and at least one pixel.
    /// </summary>
    public void TextCentredScaled(float centreX, float centreY, float scale, Vector4 color, string text)
    {
        // Width assumes a 6-unit advance per character with no trailing-gap trim. With "AB" at
        // scale 1.5 the width is 18, x is centre minus 9 and y is centre minus 5.25.
        var width = text.Length * 6 * scale;
        var x = centreX - width * .5f;
        var y = centreY - 7f * scale * .5f;
        // MathF.Round rounds halves to even: scale 2.4 gives a 2-pixel shadow offset and scale 0.5
        // is raised to 1.
        var pad = MathF.Max(1, MathF.Round(scale));
        ScaledRun(x + pad, y + pad, scale, new Vector4(0, 0, 0, color.W * .7f), text);
        ScaledRun(x, y, scale, color, text);
    }

    /// <summary>Draw a run at a fractional scale. Shared by the drop-shadow pass so the shadow cannot drift from the fill.</summary>
    private void ScaledRun(float x, float y, float scale, Vector4 color, string text)
    {
        var cursorX = x;
        var glyphW = 5f * scale;
        var glyphH = 7f * scale;
        foreach (var ch in text)
        {
            if (ch != ' ')
            {
                var (u0, v0, u1, v1) = GlyphUv(BitmapFont.IndexOf(ch));
                Quad(cursorX, y, glyphW, glyphH, u0, v0, u1, v1, color);
            }
            cursorX += 6f * scale;
        }
    }

    /// <summary>
    /// Capacity is checked before clipping, so a quad that the clip would discard still stops
    /// queuing once the array is full; any quad that would not fit whole is dropped silently.
    /// </summary>
    private void Quad(float x, float y, float w, float h, float u0, float v0, float u1, float v1, Vector4 c)
    {
        if (_floatCount + 6 * FloatsPerVertex > _vertices.Length) return;

        // Trim the quad by interpolating its UVs across the cut, so a partially clipped glyph
        // still samples only the pixels that survive.
        if (_clip is var (cx0, cy0, cx1, cy1) && w > 0 && h > 0)
        {
            var left = MathF.Max(x, cx0); var top = MathF.Max(y, cy0);
            var right = MathF.Min(x + w, cx1); var bottom = MathF.Min(y + h, cy1);
            if (right <= left || bottom <= top) return; // wholly outside

            var du = (u1 - u0) / w; var dv = (v1 - v0) / h;
            var nu0 = u0 + (left - x) * du; var nu1 = u0 + (right - x) * du;
            var nv0 = v0 + (top - y) * dv; var nv1 = v0 + (bottom - y) * dv;
            (x, y, w, h, u0, v0, u1, v1) = (left, top, right - left, bottom - top, nu0, nv0, nu1, nv1);
        }

        AddVertex(x, y, u0, v0, c);
        AddVertex(x + w, y, u1, v0, c);
        AddVertex(x + w, y + h, u1, v1, c);
        AddVertex(x, y, u0, v0, c);
        AddVertex(x + w, y + h, u1, v1, c);
        AddVertex(x, y + h, u0, v1, c);
    }

    private void AddVertex(float x, float y, float u, float v, Vector4 c)
    {
        _vertices[_floatCount++] = x;
        _vertices[_floatCount++] = y;
        _vertices[_floatCount++] = u;
        _vertices[_floatCount++] = v;
        _vertices[_floatCount++] = c.X;
        _vertices[_floatCount++] = c.Y;
        _vertices[_floatCount++] = c.Z;
        _vertices[_floatCount++] = c.W;
    }

    public unsafe void End()
    {
        // Headless mode keeps the quads and pictures queued until the next Begin, so checks can read them back.
        if (_headless) return;

        // Every frame passes here, even one that queues nothing, so released pictures
        // always get their textures freed.
        SweepReleasedPictures();

        // State changes and the upload are skipped when nothing was queued, once released textures
        // have been swept.
        if (_floatCount == 0 && _pictures.Count == 0) return;

        // Depth testing and culling are turned off so overlays always draw over the scene whatever
        // their winding. They are turned back on at the end, and blending is turned off.
        _gl!.Disable(EnableCap.DepthTest);
        _gl.Disable(EnableCap.CullFace);
        _gl.Enable(EnableCap.Blend);
        _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

        _shader!.Use();
        _shader.SetVector2("uScreenSize", _screenSize);
        _shader.SetInt("uAtlas", 0);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _atlas);
        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        fixed (float* ptr = _vertices)
            _gl.BufferSubData(BufferTargetARB.ArrayBuffer, 0, (nuint)(_floatCount * sizeof(float)), ptr);

        var total = _floatCount / FloatsPerVertex;
        var drawn = 0;
        foreach (var queued in _pictures)
        {
            // AfterQuads counts quads and DrawArrays counts vertices, hence the factor of six.
            // Clamping keeps each run inside what is already drawn and what is queued, so a
            // picture recorded at quad 3 first draws vertices 0 to 17.
            var upTo = Math.Clamp(queued.AfterQuads * 6, drawn, total);
            if (upTo > drawn)
            {
                _gl.DrawArrays(PrimitiveType.Triangles, drawn, (uint)(upTo - drawn));
                drawn = upTo;
            }
            // Pictures are drawn in the order they were queued, each over every quad queued before
            // it and under every quad queued after it.
            DrawPicture(queued);
            // DrawPicture rebinds texture 0, the picture shader and its VAO; the quads the next run
            // adds must sample the atlas, through the ui shader, into the batch's own VAO.
            _shader.Use();
            _gl.ActiveTexture(TextureUnit.Texture0);
            _gl.BindTexture(TextureTarget.Texture2D, _atlas);
            _gl.BindVertexArray(_vao);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        }
        if (drawn < total)
            _gl.DrawArrays(PrimitiveType.Triangles, drawn, (uint)(total - drawn));

        _gl.BindVertexArray(0);
        _gl.Disable(EnableCap.Blend);
        _gl.Enable(EnableCap.CullFace);
        _gl.Enable(EnableCap.DepthTest);
        _floatCount = 0;
        _pictures.Clear();
    }

    private unsafe void DrawPicture(QueuedPicture queued)
    {
        var picture = queued.Picture;
        // A released picture, or one whose RGBA array is shorter than width × height × 4 bytes, is
        // skipped. The quads around it still draw.
        if (picture.Released || picture.Rgba.Length < picture.Width * picture.Height * 4) return;

        // The picture shader, VAO and one-quad buffer are built on the first picture actually
        // drawn, so a frame without pictures never loads uipicture.frag.
        if (_pictureShader == null)
        {
            _pictureShader = new ShaderProgram(_gl!, Path.Combine(_shaderDirectory, "ui.vert"),
                Path.Combine(_shaderDirectory, "uipicture.frag"));
            _pictureVao = _gl!.GenVertexArray();
            _gl.BindVertexArray(_pictureVao);
            _pictureVbo = _gl.GenBuffer();
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _pictureVbo);
            _gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(6 * FloatsPerVertex * sizeof(float)),
                null, BufferUsageARB.StreamDraw);
            const uint stride = FloatsPerVertex * sizeof(float);
            _gl.EnableVertexAttribArray(0);
            _gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, (void*)0);
            _gl.EnableVertexAttribArray(1);
            _gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, (void*)(2 * sizeof(float)));
            _gl.EnableVertexAttribArray(2);
            _gl.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, stride, (void*)(4 * sizeof(float)));
        }

        // Texture unit 0 is made active before binding, because the picture shader reads uPicture
        // from unit 0.
        _gl!.ActiveTexture(TextureUnit.Texture0);
        if (picture.Texture == 0)
        {
            picture.Texture = _gl.GenTexture();
            _owned.Add(picture);
            _gl.BindTexture(TextureTarget.Texture2D, picture.Texture);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
            // A negative Uploaded value makes the upload below allocate storage with TexImage2D.
            // Later versions reuse that storage through TexSubImage2D at the picture's current
            // width and height.
            picture.Uploaded = -1; // no dimensions committed to the texture object yet
        }
        else
            _gl.BindTexture(TextureTarget.Texture2D, picture.Texture);

        // RGBA rows are always a multiple of four bytes, so 4-byte unpack alignment reads them as they are.
        if (picture.Uploaded != picture.Version)
        {
            // RGBA rows are always a multiple of four bytes, so 4-byte unpack alignment reads them
            // as they are.
            _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            fixed (byte* pixels = picture.Rgba)
            {
                if (picture.Uploaded < 0)
                    _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
                        (uint)picture.Width, (uint)picture.Height, 0,
                        PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
                else
                    _gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0,
                        (uint)picture.Width, (uint)picture.Height,
                        PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            }
            // Recording the version means an unchanged picture is not uploaded again on later
            // frames.
            picture.Uploaded = picture.Version;
        }

        var x = queued.X; var y = queued.Y; var w = queued.W; var h = queued.H;
        var tint = new Vector4(1, 1, 1, queued.Alpha);
        var quad = _pictureQuad;
        var n = 0;
        void Vertex(float vx, float vy, float u, float v)
        { quad[n++] = vx; quad[n++] = vy; quad[n++] = u; quad[n++] = v;
          quad[n++] = tint.X; quad[n++] = tint.Y; quad[n++] = tint.Z; quad[n++] = tint.W; }
        Vertex(x, y, queued.U0, queued.V0);
        Vertex(x + w, y, queued.U1, queued.V0);
        Vertex(x + w, y + h, queued.U1, queued.V1);
        Vertex(x, y, queued.U0, queued.V0);
        Vertex(x + w, y + h, queued.U1, queued.V1);
        Vertex(x, y + h, queued.U0, queued.V1);

        _pictureShader.Use();
        _pictureShader.SetVector2("uScreenSize", _screenSize);
        _pictureShader.SetInt("uPicture", 0);
        // uTransparent passes the picture's Transparent flag to the fragment shader.
        _pictureShader.SetInt("uTransparent", picture.Transparent ? 1 : 0);
        _gl.BindVertexArray(_pictureVao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _pictureVbo);
        fixed (float* ptr = quad)
            _gl.BufferSubData(BufferTargetARB.ArrayBuffer, 0, (nuint)(quad.Length * sizeof(float)), ptr);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 6);
    }

    /// <summary>
    /// Delete the textures of pictures released since the last frame.
    /// </summary>
    private void SweepReleasedPictures()
    {
        // Walking backwards lets RemoveAt run without skipping the next entry.
        for (var i = _owned.Count - 1; i >= 0; i--)
        {
            if (!_owned[i].Released) continue;
            _gl!.DeleteTexture(_owned[i].Texture);
            _owned[i].Texture = 0;
            _owned.RemoveAt(i);
        }
    }

    public void Dispose()
    {
        if (_headless) return;
        // Only textures this renderer created are deleted. A picture is added to _owned exactly
        // once, when its texture id is generated.
        foreach (var picture in _owned)
        {
            _gl!.DeleteTexture(picture.Texture);
            picture.Texture = 0;
        }
        _owned.Clear();
        if (_pictureShader != null)
        {
            _gl!.DeleteVertexArray(_pictureVao);
            _gl.DeleteBuffer(_pictureVbo);
            _pictureShader.Dispose();
        }
        _gl!.DeleteVertexArray(_vao);
        _gl.DeleteBuffer(_vbo);
        // The atlas and the main buffers belong to this renderer alone and are freed last.
        _gl.DeleteTexture(_atlas);
        _shader!.Dispose();
    }
}
