/*
 * Renders item thumbnails off-screen and builds the signatures that tell one item's picture from
 * another's. ItemThumbnailRenderer draws into a fixed 512-pixel framebuffer. Draw photographs an
 * item repeatedly to fit it to that buffer, then takes a final shot with depth, and Resolve
 * returns flipped copies with linear depth. Finish or FinishAll then turn that result into sized
 * pictures through ThumbnailFinish. Each photograph restores the GL state it captured, and both
 * scratch buffers belong to the instance, so one Draw must end before the next begins on it;
 * ItemThumbnails hashes an item's visible fields and blueprint contents with 64-bit FNV-1a,
 * caching blueprint hashes per object and material items per material.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using GL = Silk.NET.OpenGL.GL;
using Buffer = System.Buffer;

namespace Belnozo.Rendering;

/// <summary>
/// The angles an item's thumbnail is photographed from, in radians.
/// </summary>
public readonly record struct ThumbnailLook(
    float ArmourYaw, float ArmourLean, float WeaponYaw, float WeaponLean,
    float ObjectYaw = 0.45f, float ObjectPitch = 0.34f, float ArmourPitch = 0.12f,
    float LimbPitch = 0.32f,
    float BuildingYaw = -0.95079637f)
{
    /// <summary>The yaw the studio camera looks along.</summary>
    public const float FacingViewer = -MathF.PI / 2f;
    /// <summary>The look every thumbnail is photographed with by default.</summary>
    public static readonly ThumbnailLook Default =
        new(-1.1707964f, 0f, 0.45f, 0f);
}

/// <summary>
/// Draws an item into a small off-screen framebuffer and reads the pixels
/// back, producing its thumbnail with the same vertex path the game uses.
///
/// Exclusively used from the GPU thread, which already owns the context.
/// </summary>
public sealed class ItemThumbnailRenderer : IDisposable, IThumbnailPainter
{
    /// <summary>
    /// Side of the square off-screen buffer in pixels; every picture is drawn at this size and only
    /// resized later, and Draw's fitting arithmetic measures against it.
    /// </summary>
    public const int SuperSize = 512;
    private static readonly float NearPlane = WorldScale.ToVoxels(0.1f);
    private static readonly float FarPlane = WorldScale.ToVoxels(60f);

    private static readonly float Distance = WorldScale.ToVoxels(2.5f);
    private static readonly float FurnitureSize = WorldScale.ToVoxels(0.62f);
    private static readonly Vector3 SunDirection =
        Vector3.Normalize(new Vector3(-0.42f, 0.78f, 0.62f));

    private readonly GL _gl;
    private readonly ShaderProgram _shader;
    private readonly SceneRenderer _scene;
    private uint _framebuffer;
    private uint _colour;
    private uint _depth;
    /// <summary>
    /// The share of the buffer's side that the item's larger bounding-box side is scaled to in
    /// Draw, leaving a border so the fitted shot does not touch the edge.
    /// </summary>
    private const float FillOfBuffer = 0.86f;
    private const float Fov = 24f;
    private const float ArmourScale = 0.62f;
    private const float WeaponScale = 0.62f;

    /// <summary>
    /// Optional: when set, its Standard() is called at the start of every photograph; when null
    /// that step is skipped.
    /// </summary>
    public DepthState? Depth { get; set; }

    public ThumbnailLook Look { get; set; } = ThumbnailLook.Default;

    /// <summary>
    /// The three finishing strengths; Settings reads them afresh on each Finish call, so changing
    /// them affects later finishes without drawing again.
    /// </summary>
    public float Occlusion { get; set; } = 0.7f;
    public float Shadow { get; set; } = 0.42f;
    public float Falloff { get; set; } = 0.14f;

    /// <summary>
    /// The read-back buffers, held once and reused by every picture this renderer draws;
    /// the finished result is copied out, so the next picture simply overwrites them.
    /// </summary>
    private readonly byte[] _scratchColour = new byte[SuperSize * SuperSize * 4];
    /// <summary>
    /// 512 × 512 × 4 = 1,048,576 colour bytes and 262,144 depth floats; depth is filled only by the
    /// final, withDepth photograph of a Draw.
    /// </summary>
    private readonly float[] _scratchDepth = new float[SuperSize * SuperSize];

    /// <summary>
    /// Creates the colour and depth textures at SuperSize with nearest filtering and attaches both
    /// to one framebuffer; the binding is returned to 0 before an incomplete status throws, so a
    /// failure still leaves the default framebuffer bound.
    /// </summary>
    public ItemThumbnailRenderer(GL gl, ShaderProgram shader, SceneRenderer scene)
    {
        _gl = gl;
        _shader = shader;
        _scene = scene;
        _framebuffer = gl.GenFramebuffer();
        _colour = gl.GenTexture();
        _depth = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _colour);
        gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, SuperSize, SuperSize,
            0, PixelFormat.Rgba, PixelType.UnsignedByte, ReadOnlySpan<byte>.Empty);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.BindTexture(TextureTarget.Texture2D, _depth);
        gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.DepthComponent32f, SuperSize, SuperSize,
            0, PixelFormat.DepthComponent, PixelType.Float, ReadOnlySpan<byte>.Empty);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _colour, 0);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _depth, 0);
        GLEnum status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"the thumbnail framebuffer is incomplete: {status}");
        }
    }

    /// <summary>
    /// Renders the item and writes a square straight-alpha rgba8 picture.
    /// </summary>
    public byte[] Render(ItemDefinition item, int size, float margin = 0.07f)
    {
        (byte[] colour, float[] depth) = Draw(item);
        // Draw always works at SuperSize, so size and margin only affect the finishing step.
        return Finish(colour, depth, size, margin);
    }

    /// <summary>
    /// Draws the item once at the largest size and returns its picture and its depth; sizes
    /// are then derived from that with <c>Finish</c>, so any set of sizes costs one picture.
    /// </summary>
    public (byte[] Colour, float[] Depth) Draw(ItemDefinition item)
    {
        using WeaponRest.Scope level = WeaponRest.Wielded(0f);
        // Up to six measuring passes follow, each drawn without depth; factor multiplies every
        // preview scale in Photograph. The wielding scope opened above covers all of them and the
        // final shot, and is disposed when Draw returns.
        float factor = 1f;
        int size = SuperSize;
        for (int pass = 0; pass < 6; pass++)
        {
            Photograph(item, factor, withDepth: false);
            // Bounds start inverted so the first opaque pixel sets all four; maxX still at -1
            // after the scan means no pixel qualified.
            int minX = size, maxX = -1, minY = size, maxY = -1;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A pixel counts as the item only when its alpha is at least 128, so faint
                    // edges do not widen the box.
                    if (_scratchColour[(y * size + x) * 4 + 3] >= 128)
                    {
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y);
                        maxY = Math.Max(maxY, y);
                    }
                }
            }
            // Nothing opaque was drawn: the result is a fully transparent 512-pixel picture with
            // all-zero depth, and no final photograph is taken.
            if (maxX < 0) return (new byte[size * size * 4], new float[size * size]);
            // Touching any edge means the item may be cropped, so its true extent is unknown; the
            // factor shrinks to 45% and the next pass measures again. If all six passes touch an
            // edge, the loop ends and the last shrunken factor is used as it stands.
            if (minX == 0 || minY == 0 || maxX == size - 1 || maxY == size - 1)
            {
                factor = Math.Clamp(factor * 0.45f, 0.02f, 8f);
                continue;
            }
            // The box fits, so the factor is rescaled once to make its larger side fill 86% of the
            // buffer: a 200 × 150 box at factor 1 gives 1 × 0.86 × 512 / 200 = 2.2016. Both paths
            // clamp to 0.02..8.
            factor = Math.Clamp(factor * FillOfBuffer * size / Math.Max(maxX - minX + 1, maxY - minY + 1), 0.02f, 8f);
            break;
        }
        // Only this fitted shot reads depth, because Resolve needs it and the measuring passes do
        // not.
        Photograph(item, factor, withDepth: true);
        return Resolve();
    }

    private (byte[] Colour, float[] Depth) Resolve()
    {
        // The scratch buffers are reused across renders, so the returned
        // arrays are fresh copies: only the finished result is kept after this.
        var colour = new byte[_scratchColour.Length];
        var depth = new float[_scratchDepth.Length];
        for (int y = 0; y < SuperSize; y++)
        {
            // ReadPixels stores the bottom row first, so row y of the result takes row 511 - y of
            // the scratch data, making both arrays top-row-first.
            int source = (SuperSize - 1 - y) * SuperSize;
            Buffer.BlockCopy(_scratchColour, source * 4, colour, y * SuperSize * 4, SuperSize * 4);
            for (int x = 0; x < SuperSize; x++)
            {
                // Stored depth in 0..1 is mapped to -1..1, then back to a linear distance. At ndc
                // -1 the formula gives 2nf / 2f = NearPlane; at ndc 1, the cleared value where
                // nothing was drawn, it gives 2nf / 2n = FarPlane.
                float ndc = _scratchDepth[source + x] * 2f - 1f;
                depth[y * SuperSize + x] = 2f * NearPlane * FarPlane / (FarPlane + NearPlane - ndc * (FarPlane - NearPlane));
            }
        }
        return (colour, depth);
    }

    private void Photograph(ItemDefinition item, float factor, bool withDepth)
    {
        // Viewport, framebuffer, clear colour, program, vertex array, depth function and mask and
        // four capabilities are captured here and put back in the finally block, even when drawing
        // throws.
        var priorViewport = new int[4];
        _gl.GetInteger(GetPName.Viewport, new Span<int>(priorViewport));
        _gl.GetInteger(GetPName.DrawFramebufferBinding, out int priorFramebuffer);
        var priorClear = new float[4];
        _gl.GetFloat(GetPName.ColorClearValue, new Span<float>(priorClear));
        _gl.GetInteger(GetPName.CurrentProgram, out int priorProgram);
        _gl.GetInteger(GetPName.VertexArrayBinding, out int priorVertexArray);
        int priorDepthFunc, priorDepthMask;
        _gl.GetInteger(GetPName.DepthFunc, out priorDepthFunc);
        _gl.GetInteger(GetPName.DepthWritemask, out priorDepthMask);
        bool priorBlend = _gl.IsEnabled(EnableCap.Blend);
        bool priorDepthTest = _gl.IsEnabled(EnableCap.DepthTest);
        bool priorCullFace = _gl.IsEnabled(EnableCap.CullFace);
        bool priorScissor = _gl.IsEnabled(EnableCap.ScissorTest);
        try
        {
        Depth?.Standard();
        // Binding the Framebuffer target sets both draw and read targets, so the ReadPixels calls
        // below read this buffer's attachments.
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        _gl.Viewport(0, 0, SuperSize, SuperSize);
        _gl.Disable(EnableCap.ScissorTest);
        _gl.Disable(EnableCap.Blend);
        _gl.Enable(EnableCap.DepthTest);
        _gl.Enable(EnableCap.CullFace);
        _gl.CullFace(TriangleFace.Back);
        _gl.FrontFace(FrontFaceDirection.Ccw);
        _gl.DepthMask(true);
        _gl.DepthFunc(DepthFunction.Less);
        // Clearing to transparent black at depth 1 gives every undrawn pixel alpha 0, which Draw's
        // alpha test treats as empty, and far-plane depth once Resolve linearises it.
        _gl.ClearDepth(1);
        _gl.ClearColor(0f, 0f, 0f, 0f);
        _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

        // character is true only for Armour and vehicle only for Weapon; every other category
        // takes the furnishing path below.
        bool character = item.Category == ItemCategory.Armour;
        bool vehicle = item.Category == ItemCategory.Weapon;
        // Pitch follows the category: Armour uses -ArmourPitch for the chest slot and -LimbPitch
        // otherwise, Weapon uses 0, and anything else -ObjectPitch; with the defaults a chest
        // piece is seen at -0.12 radians.
        var camera = new Camera
        {
            Position = Vector3.Zero,
            Yaw = ThumbnailLook.FacingViewer,
            Pitch = character ? -(item.Slot == EquipSlot.Chest ? Look.ArmourPitch : Look.LimbPitch) : vehicle ? 0f : -Look.ObjectPitch,
            FovDegrees = Fov,
            AspectRatio = 1f,
            NearPlane = NearPlane,
            FarPlane = FarPlane
        };
        _shader.Use();
        _shader.SetMatrix("uViewProj", camera.ViewProjection);
        _shader.SetVector3("uCameraPos", camera.Position);
        UseStudioLighting();
        _shader.SetFloat("uAlpha", 1f);
        Vector3 anchor = camera.PointAtNdc(0f, 0f, Distance);
        // DrawPreviewVehicle is tried first for every item, at 0.55 of the armour scale; only when
        // it returns false does the category choose the draw. A furnishing draw that also returns
        // false falls back to DrawPreviewItem with no lean.
        if (!_scene.DrawPreviewVehicle(item, anchor, Look.ObjectYaw, ArmourScale * factor * 0.55f))
        {
            if (character)
            {
                _scene.DrawPreviewArmour(item, anchor, Look.ArmourYaw, ArmourScale * factor, Look.ArmourLean);
            }
            else if (vehicle)
            {
                _scene.DrawPreviewItem(item, anchor, Look.WeaponYaw, WeaponScale * factor, Look.WeaponLean);
            }
            else
            {
                // Assets whose name begins with "structure:" turn to BuildingYaw instead of
                // ObjectYaw; the ordinal comparison matches the prefix exactly, case included.
                bool floorCovering = item.Asset.StartsWith("structure:", StringComparison.Ordinal);
                if (!_scene.DrawPreviewFurnishing(item, anchor, floorCovering ? Look.BuildingYaw : Look.ObjectYaw, FurnitureSize * factor))
                {
                    _scene.DrawPreviewItem(item, anchor, Look.ObjectYaw, WeaponScale * factor, 0f);
                }
            }
        }
        // Rows are read with no padding, so pixel (x, y) sits at index y × 512 + x, the layout
        // Draw and Resolve index with.
        _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        _gl.ReadPixels(0, 0, SuperSize, SuperSize, PixelFormat.Rgba, PixelType.UnsignedByte, new Span<byte>(_scratchColour));
        if (withDepth)
        {
            _gl.ReadPixels(0, 0, SuperSize, SuperSize, PixelFormat.DepthComponent, PixelType.Float, new Span<float>(_scratchDepth));
        }
        }
        finally
        {
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)priorFramebuffer);
            _gl.Viewport(priorViewport[0], priorViewport[1], (uint)priorViewport[2], (uint)priorViewport[3]);
            _gl.ClearColor(priorClear[0], priorClear[1], priorClear[2], priorClear[3]);
            _gl.DepthFunc((DepthFunction)priorDepthFunc);
            _gl.DepthMask(priorDepthMask != 0);
            _gl.UseProgram((uint)priorProgram);
            _gl.BindVertexArray((uint)priorVertexArray);
            Restore(EnableCap.Blend, priorBlend);
            Restore(EnableCap.DepthTest, priorDepthTest);
            Restore(EnableCap.CullFace, priorCullFace);
            Restore(EnableCap.ScissorTest, priorScissor);
        }
    }

    /// <summary>Restores one binary capability to what it was before the thumbnail.</summary>
    private void Restore(EnableCap cap, bool wasOn)
    {
        if (wasOn) _gl.Enable(cap);
        else _gl.Disable(cap);
    }

    /// <summary>
    /// Sets fixed studio lighting on the shader, with no shadow, time zero and fixed sun, ambient
    /// and fog colours; exposure, filmic, contrast, saturation and light wrap follow
    /// GraphicsTuning.Current. It also writes FogFrame.Current and FogFrame.CurrentColour, which
    /// stay set after the photograph ends.
    /// </summary>
    internal void UseStudioLighting()
    {
        _shader.SetVector3("uSunDir", SunDirection);
        _shader.SetVector3("uLightColour", new Vector3(1.24f, 1.20f, 1.10f));
        _shader.SetVector3("uAmbientSky", new Vector3(0.32f, 0.34f, 0.40f));
        _shader.SetVector3("uAmbientGround", new Vector3(0.20f, 0.18f, 0.16f));
        _shader.SetFloat("uLightWrap", GraphicsTuning.Current.LightWrap);
        _shader.SetVector3("uFogColor", new Vector3(0.62f, 0.74f, 0.92f));
        FogFrame.None.Apply(_shader);
        FogFrame.Current = FogFrame.None;
        FogFrame.CurrentColour = new Vector3(0.62f, 0.74f, 0.92f);
        _shader.SetFloat("uShadowStrength", 0f);
        _shader.SetFloat("uExposure", GraphicsTuning.Current.Exposure);
        _shader.SetFloat("uFilmic", GraphicsTuning.Current.Filmic);
        _shader.SetFloat("uContrast", GraphicsTuning.Current.Contrast);
        _shader.SetFloat("uSaturation", GraphicsTuning.Current.Saturation);
        _shader.SetInt("uWaterBlock", (int)BlockType.Water);
        _shader.SetFloat("uTime", 0f);
        _shader.SetVector2("uLightOverride", new Vector2(1f, 0f));
        _shader.SetFloat("uFlicker", 1f);
        _shader.SetFloat("uInteriorFloor", 1f);
        _shader.SetVector3("uBlockLightColour", Vector3.Zero);
        GearShine.BindStudio(_shader);
    }

    /// <summary>
    /// Finishes a drawn picture and its depth into a square picture of the given size.
    /// </summary>
    public byte[] Finish(byte[] colour, float[] depth, int size, float margin = 0.07f)
        => ThumbnailFinish.Finish(colour, depth, size, Settings, margin);

    /// <summary>
    /// One Settings value serves every size; paired with Draw, a whole set of sizes costs a single
    /// photograph sequence.
    /// </summary>
    public byte[][] FinishAll(byte[] colour, float[] depth, int[] sizes, float margin = 0.07f)
        => ThumbnailFinish.FinishAll(colour, depth, sizes, Settings, margin);

    /// <summary>
    /// Built anew on each access, so a finish uses the property values at the moment it is called.
    /// </summary>
    private FinishSettings Settings => new(Occlusion, Shadow, Falloff);


    /// <summary>
    /// Zeroing the handles makes a second Dispose return at once instead of deleting the objects
    /// twice.
    /// </summary>
    public void Dispose()
    {
        if (_framebuffer == 0) return;
        _gl.DeleteFramebuffer(_framebuffer);
        _gl.DeleteTexture(_colour);
        _gl.DeleteTexture(_depth);
        _framebuffer = _colour = _depth = 0;
    }

}

/// <summary>
/// The shared thumbnail service and the signatures that tell one item's picture from another's.
/// </summary>
public static class ItemThumbnails
{
    /// <summary>
    /// The 64-bit FNV-1a offset basis and prime; each Mix XORs in a value and then multiplies by
    /// the prime, wrapping modulo 2^64.
    /// </summary>
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static ItemThumbnailService? Current { get; set; }
    public static float UiScale { get; set; } = 1f;

    /// <summary>What a blueprint's content hashes to, kept against the blueprint itself.</summary>
    private static readonly ConditionalWeakTable<object, StrongBox<ulong>> Contents = new();

    /// <summary>The item made for each forge material, made once and kept.</summary>
    private static readonly Dictionary<ForgeMaterial, ItemDefinition> Materials = new();

    /// <summary>
    /// A paired item hashes a tag and then its two sides' signatures in order, ignoring its own
    /// fields, so swapping Left and Right changes the result. Other items mix their identifying and
    /// visual fields in a fixed order, and each blueprint adds its cached content hash, or 0 when
    /// absent.
    /// </summary>
    public static long SignatureOf(ItemDefinition item)
    {
        ulong hash = FnvOffset;
        DualPair? pair = item.Pair;
        if (pair != null)
        {
            Mix(ref hash, 0xA11CE);
            Mix(ref hash, (ulong)SignatureOf(pair.Left));
            Mix(ref hash, (ulong)SignatureOf(pair.Right));
            return unchecked((long)hash);
        }
        Mix(ref hash, item.Id);
        Mix(ref hash, (ulong)(int)item.Category);
        Mix(ref hash, (ulong)(int)item.Archetype);
        Mix(ref hash, (ulong)(int)item.Slot);
        Mix(ref hash, (ulong)(int)item.Ammo);
        Mix(ref hash, item.Material);
        Mix(ref hash, item.Asset);
        Mix(ref hash, item.Vehicle);
        Mix(ref hash, item.Visual.Primary);
        Mix(ref hash, item.Visual.Secondary);
        Mix(ref hash, item.Visual.Accent);
        Mix(ref hash, item.Forge is { } g ? ContentOf(g) : 0);
        Mix(ref hash, item.ArmourForge is { } a ? ContentOf(a) : 0);
        // A different effect is a different picture, so it cannot share one.
        Mix(ref hash, (ulong)(int)item.VisualEffect);
        return unchecked((long)hash);
    }

    /// <summary>
    /// What a blueprint's content hashes to, cached against the blueprint itself,
    /// so its cells are walked only once.
    /// </summary>
    private static ulong ContentOf(object blueprint) => Contents.GetValue(blueprint, b =>
    {
        // Blueprints of any other type hash to 0. GetValue runs this factory once per blueprint
        // object and keeps the box only while that object is alive, so two distinct objects with
        // equal contents are each walked once and give the same value.
        ulong hash = blueprint switch
        {
            ForgeBlueprint f => Hash(f),
            ArmourBlueprint a => Hash(a),
            _ => 0
        };
        return new StrongBox<ulong>(hash);
    }).Value;

    /// <summary>A forge material's item, made once and cached.</summary>
    internal static ItemDefinition OfMaterial(ForgeMaterial material)
    {
        // The lock means concurrent callers for the same material receive one shared instance
        // rather than each creating its own.
        lock (Materials)
        {
            if (!Materials.TryGetValue(material, out ItemDefinition? item))
            {
                Materials[material] = item = ItemDefinition.NewMaterial(material);
            }
            return item;
        }
    }

    /// <summary>
    /// A leading tag starts this hash apart from an armour hash of similar fields; cells are mixed
    /// in their stored order, so the same cells in another order give a different hash.
    /// </summary>
    private static ulong Hash(ForgeBlueprint blueprint)
    {
        ulong hash = FnvOffset;
        void Mix(ulong value)
        {
            hash ^= value;
            hash *= FnvPrime;
        }
        Mix(0xF04E);
        Mix((ulong)(int)blueprint.Kind);
        Mix((uint)blueprint.Width);
        Mix((uint)blueprint.Height);
        Mix((uint)blueprint.StringTrim);
        foreach (ForgeCellData cell in blueprint.Cells)
        {
            Mix((uint)cell.X);
            Mix((uint)cell.Y);
            Mix((ulong)(int)cell.Layer);
            Mix((ulong)(int)cell.Material);
        }
        return hash;
    }

    /// <summary>
    /// Mixes its own leading tag, then kind and canvas version, then each cell's position, material
    /// and side in stored order; changing any of them changes the signature of any item whose
    /// ArmourForge is this blueprint.
    /// </summary>
    private static ulong Hash(ArmourBlueprint blueprint)
    {
        ulong hash = FnvOffset;
        void Mix(ulong value)
        {
            hash ^= value;
            hash *= FnvPrime;
        }
        Mix(0xA2400);
        Mix((ulong)(int)blueprint.Kind);
        Mix((uint)blueprint.CanvasVersion);
        foreach (ArmourCellData cell in blueprint.Cells)
        {
            Mix((uint)cell.X);
            Mix((uint)cell.Y);
            Mix((uint)cell.Z);
            Mix((ulong)(int)cell.Material);
            Mix((ulong)(int)cell.Side);
        }
        return hash;
    }

    private static void Mix(ref ulong hash, ulong value)
    {
        hash ^= value;
        hash *= FnvPrime;
    }

    /// <summary>
    /// A null string mixes 0xFFFF, and every other string mixes 0xFFFE after its characters, so
    /// adjacent strings cannot run together: "ab" then "c" puts the terminator after b, unlike "a"
    /// then "bc".
    /// </summary>
    private static void Mix(ref ulong hash, string? text)
    {
        if (text is null)
        {
            Mix(ref hash, 0xFFFFu);
            return;
        }
        foreach (char character in text) Mix(ref hash, character);
        Mix(ref hash, 0xFFFEu);
    }
}
