using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// What makes brushed steel look different from a matte floor: a polished face mirrors the world it turns to.
///
/// The amount each block's faces mirror is `Blocks.Shine` - a table beside the other block tables, data rather than control flow, because the
/// shader binds it packed (`Blocks.ShinePacked`) while the rest of the game reads it one id at a time. Only metal shines; leather, paper and
/// cloth stay matte.
///
/// The law itself is `GearShineLaw` - one function the vertex and fragment shaders restate and the self-test proves they do.
public static class GearShine
{
    /// What the vertex and fragment shaders look the uniform up by - one constant, so a renamed uniform is changed in one place.
    public const string Uniform = "uGearShine";

    /// The strength every polished piece is shown at, read live from the graphics tuning. Clamped at zero.
    public static float Strength => System.Math.Max(0f, GraphicsTuning.Current.GearShine);

    /// What every world-shaded draw of this frame uses for the reflection, called once a frame before the world geometry: the shine table, and the
    /// zenith and horizon colours to mirror back.
    public static void BindFrame(ShaderProgram program, Vector3 sky, Vector3 haze)
    {
        // The table goes in packed, four ids to a vec4, which is the layout voxel.vert indexes.
        program.SetVector4Array("uShine", Blocks.ShinePacked);
        program.SetVector3("uZenith", ZenithOf(sky));
        program.SetVector3("uHorizon", haze);
        // Zero until the caller turns it up.
        program.SetFloat(Uniform, 0f);
    }

    /// Fixed sky colours for the forge view, where there is no world sky to mirror.
    public static readonly Vector3 StudioZenith = new(0.40f, 0.52f, 0.70f);
    public static readonly Vector3 StudioHorizon = new(0.78f, 0.82f, 0.86f);

    public static void BindStudio(ShaderProgram program)
    {
        program.SetVector4Array("uShine", Blocks.ShinePacked);
        program.SetVector3("uZenith", StudioZenith);
        program.SetVector3("uHorizon", StudioHorizon);
        program.SetFloat(Uniform, 0f);
    }

    /// <summary>
    /// The zenith mirrored is the sky colour at 85%, e.g. sky (1, 1, 1) gives (0.85, 0.85, 0.85).
    /// </summary>
    public static Vector3 ZenithOf(Vector3 sky) => sky * 0.85f;
}

/// The polish law - how a polished metal face is shaded as a function of how it is lit - and nothing else.
///
/// A static class and not bits inside the renderer so the self-test checks the shader's arithmetic rather than a restatement of it. The shader
/// copies these constants; `ShadersAgreeWithTheLaw` reads the copy and fails when they part.
///
/// What polish buys is the world arriving on the surface: part of the diffuse shading gives way to the mirrored environment, the room's ambient
/// light stands in where the sky cannot be seen, and the glint is a Blinn-Phong lobe riding the surface's own tilt.
public static class GearShineLaw
{
    /// The glint's tight exponent and the loose one layered under it.
    public const float GlintPower = 48f;
    public const float GlintGain = 1.5f;
    public const float SheenPower = 8f;
    public const float SheenGain = 0.45f;

    /// How much a face mirrors: `MirrorFloor` head on, `MirrorEdge` more toward its edges; `DiffuseGiven` is how much of the diffuse shading
    /// the mirror takes over.
    public const float MirrorFloor = 0.4f;
    public const float MirrorEdge = 0.45f;
    public const float DiffuseGiven = 0.35f;

    /// A polished face, shaded - `lit` is the matte shade, `albedo` the surface's colour, `sky` and `sun` the frame's.
    public static Vector3 Shade(
        Vector3 lit,
        Vector3 albedo,
        float shine,
        float sun,
        float sky,
        Vector3 normal,
        Vector3 eye,
        Vector3 at,
        Vector3 lightDir,
        Vector3 lightColour,
        Vector3 zenith,
        Vector3 horizon,
        Vector3 ambientGround,
        Vector3 ambient)
    {
        Vector3 n = Vector3.Normalize(normal);
        Vector3 eyeDir = Vector3.Normalize(eye - at);
        float facing = Math.Clamp(Vector3.Dot(n, eyeDir), 0f, 1f);
        // Eases how much sky a face sees: sky 0 gives 0, sky 0.5 gives 0.5·0.65 = 0.325, sky 1
        // gives 1.
        float skyws = sky * (0.3f + 0.7f * sky);  // The sky a face can see, held for the open air and gone under a roof.
        // What the reflected ray sees: the sky above the horizon, the ground below it.
        Vector3 reflected = Vector3.Reflect(-eyeDir, n);
        // Above the horizon it blends to the zenith by a reflected Y of 0.55; below it, it reaches
        // the ground colour by a Y of -0.3.
        Vector3 mirrored = reflected.Y >= 0f
            ? Vector3.Lerp(horizon, zenith, SmoothStep(0f, 0.55f, reflected.Y))
            : Vector3.Lerp(horizon, ambientGround, SmoothStep(0f, -0.3f, reflected.Y));
        // Where the sky cannot be seen, the room's ambient light is mirrored instead.
        mirrored = Vector3.Lerp(ambient, mirrored, skyws);
        mirrored = Vector3.Lerp(new Vector3(Vector3.Dot(mirrored, Luma)), mirrored, 0.5f);  // Half saturation.

        // The part of the albedo that is the metal: its hue, scaled by how bright it is.
        float brightness = Math.Max(albedo.X, Math.Max(albedo.Y, albedo.Z));
        // The albedo is divided by its brightest channel (floored at 0.05 to avoid dividing by
        // zero) and rescaled; e.g. brightness 0.5 gives a factor 0.6 + 0.4·0.5 = 0.8.
        Vector3 tint = albedo / Math.Max(brightness, 0.05f) * (0.6f + MirrorFloor * brightness);

        float grazing = MathF.Pow(1f - facing, 3f);  // Fresnel: toward the edges a polished surface mirrors more.
        // The mirror takes over `DiffuseGiven` of its own weight from the matte shade and adds the tinted reflection.
        float mirror = shine * (MirrorFloor + MirrorEdge * grazing);
        // With shine 0 the mirror weight is 0 and the result is exactly lit, which
        // NoPolishNoChange relies on.
        Vector3 colour = lit * (1f - DiffuseGiven * mirror) + mirrored * tint * mirror;

        // The glint: a hot lobe that rides with the surface's own tilt, so an edge turned toward the sun kindles and the same edge away from it
        // does not. Only where the sun is and the sky can be seen.
        Vector3 half = Vector3.Normalize(lightDir + eyeDir);
        float align = MathF.Max(Vector3.Dot(n, half), 0f);
        float glint = MathF.Pow(align, GlintPower) * GlintGain + MathF.Pow(align, SheenPower) * SheenGain;
        // Fades in only over the first 0.15 of the light's cosine, so faces turned from the light
        // get no glint; sun 0 or sky 0 also remove it.
        glint *= SmoothStep(0f, 0.15f, Vector3.Dot(n, lightDir)) * sun * skyws;

        // The glint is coloured halfway between white and the metal's tint.
        return colour + lightColour * Vector3.Lerp(Vector3.One, tint, 0.5f) * glint * shine;
    }

    /// The shape of GLSL's `smoothstep`.
    public static float SmoothStep(float edge0, float edge1, float x)
    {
        // edge1 may be less than edge0, as the ground blend uses (0, -0.3); equal edges would
        // divide by zero.
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// Rec. 709 luma, named where something takes the grey out of a colour.
    public static readonly Vector3 Luma = new(0.2126f, 0.7152f, 0.0722f);
}

/// The polish law, proved.
///
/// What is proved is the function - `GearShineLaw.Shade` - and that the shaders say what it says: the constants, the sum, and where polish gates
/// on a block's table entry. What is *not* proved is that a driver compiles and runs the shaders, or that the result looks right to the eye.
public static class GearShineSelfTest
{
    public static int Run()
    {
        int failures = 0;
        // Each check prints its own pass or fail line; Run returns the number that failed, so zero
        // means all passed.
        failures += Check("only metal has any polish: every metal the forge works shines, steel brightest, and leather, cloth, felt, velvet, wood, stone, bone and the stock grip have none", OnlyMetalShines);
        failures += Check("the shader's table is the C# table: four ids to a slot, every id where voxel.vert reads it", PackedAsTheShaderReads);
        failures += Check("no polish, no change: a face with none is drawn exactly as the matte path draws it", NoPolishNoChange);
        failures += Check("a steel face turned to the mirror of the sun glints, the same face turned away does not, and a face the light cannot reach never does", GlintsInTheMirror);
        failures += Check("a polished piece shows more of the world toward its edges than head on (Fresnel)", BrighterAtTheEdges);
        failures += Check("a piece shut away from the sky shows the room's own light, never the sky's", NoSkyIndoors);
        failures += Check("what brass shows back of a blue noon sky is gold, never olive", BrassStaysGold);
        failures += Check("the shaders say what the law says: voxel.frag's sum and constants, voxel.vert's polish gate, and one colour for a polished block", ShadersAgreeWithTheLaw);
        return failures;
    }

    // The forge materials that are metal.
    static readonly ForgeMaterial[] Metals = { ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel, ForgeMaterial.Brass, ForgeMaterial.Aluminum };

    static bool OnlyMetalShines()
    {
        // Every forge material's block shines exactly when it is a metal, and no block outside the known metal blocks carries polish.
        foreach (ForgeMaterialInfo m in ForgeMaterials.All)
        {
            bool metal = System.MemoryExtensions.Contains(Metals, m.Material);
            float shine = Blocks.Shine(m.Block);
            if (metal && shine <= 0f) return Say($"    {m.Display} is a metal and has no polish");
            if (!metal && shine != 0f) return Say($"    {m.Display} is not a metal and has polish {shine}");
        }
        if (Blocks.Shine(BlockType.ForgeSteel) < Blocks.Shine(BlockType.ForgeIron)) return Say("    iron is polished brighter than steel");
        if (Blocks.Shine(BlockType.MatSecondary) != 0f) return Say("    the stock painter's grip has polish");
        if (Blocks.Shine(BlockType.MatPrimary) <= 0f) return Say("    the stock painter's blade has no polish");

        var metals = new[] { BlockType.ForgeSteel, BlockType.ForgeSkysteel, BlockType.Metal, BlockType.Brass, BlockType.ForgeCopper, BlockType.ForgeIron, BlockType.AnvilIron, BlockType.Spikes, BlockType.MatPrimary, BlockType.MatAccent };
        // 128 ids are assumed here and in the packing check; every other id must have zero shine.
        for (int id = 0; id < 128; id++)
            if (Blocks.Shine((BlockType)id) != 0f && !System.MemoryExtensions.Contains(metals, (BlockType)id))
                return Say($"    {(BlockType)id} has polish {Blocks.Shine((BlockType)id)} and is not a metal");
        return true;
    }

    static bool PackedAsTheShaderReads()
    {
        // voxel.vert reads `uShine[id >> 2][id & 3]`, and a divergence there shines a different block than the table says.
        var packed = Blocks.ShinePacked;
        // 128 ids at four to a slot means exactly 32 slots.
        if (packed.Length * 4 != 128) return Say($"    {packed.Length} slots hold {packed.Length * 4} ids, not {128}");
        for (int id = 0; id < 128; id++)
        {
            var slot = packed[id >> 2];
            float read = (id & 3) switch { 0 => slot.X, 1 => slot.Y, 2 => slot.Z, _ => slot.W };
            if (read != Blocks.Shine((BlockType)id)) return Say($"    id {id} reads {read}, the table says {Blocks.Shine((BlockType)id)}");
        }
        return true;
    }

    /// <summary>
    /// Palette index 54 is used here as steel's colour.
    /// </summary>
    static Vector3 Steel => Blocks.Palette[54];

    /// A face in the test scene - `lit` is what the matte path would have drawn there and `albedo` its colour, so the test reads the *polish*
    /// rather than a colour.
    static Vector3 Face(
        Vector3 albedo,
        float shine,
        Vector3 normal,
        Vector3 eye,
        float sky = 1f,
        float sun = 1f,
        Vector3? zenith = null,
        Vector3? horizon = null)
    {
        var lit = albedo * 0.9f;
        return GearShineLaw.Shade(lit, albedo, shine, sun, sky, normal, eye, Vector3.Zero, Sun, Noon, zenith ?? Zenith, horizon ?? Horizon, Ground, Ambient);
    }

    static float Luma(Vector3 c) => Vector3.Dot(c, GearShineLaw.Luma);

    static bool NoPolishNoChange()
    {
        var buff = Blocks.Palette[100];
        var drawn = Face(buff, 0f, Vector3.UnitY, new Vector3(3f, 2f, 1f));
        // Exact float equality holds because shine 0 makes the mirror and glint terms exactly
        // zero.
        return drawn == buff * 0.9f || Say($"    a face with no polish came out {drawn}, not {buff * 0.9f}");
    }

    static bool GlintsInTheMirror()
    {
        var eye = new Vector3(-4f, 3f, 2f);
        var toEye = Vector3.Normalize(eye);
        var toMirror = Vector3.Normalize(Sun + toEye);  // The half vector: this normal reflects the sun straight back at the camera.
        // A rotation of 1.1 radians about Y moves the normal well off the half vector, so the
        // glint lobe should nearly vanish.
        var elsewhere = Vector3.Normalize(Vector3.Transform(toMirror, Matrix4x4.CreateRotationY(1.1f)));
        float glint = Luma(Face(Steel, 1f, toMirror, eye));
        float away = Luma(Face(Steel, 1f, elsewhere, eye));
        float matte = Luma(Steel * 0.9f);
        if (glint < matte + 1f) return Say($"    the mirror face is {glint:0.00} against a matte {matte:0.00} - no glint");
        if (away > matte + 0.5f) return Say($"    the face turned away is {away:0.00} - still glinting");
        float shadowed = Luma(Face(Steel, 1f, toMirror, eye, sun: 0f));
        if (shadowed > matte + 0.5f) return Say($"    the mirror face in shadow is {shadowed:0.00} - glinting in the dark");
        // Eye and normal both point away from the sun, so the dot of the normal with the light
        // direction is negative and the glint gate is closed.
        float turned = Luma(Face(Steel, 1f, -Sun, -Sun * 4f));
        return !(turned > matte + 0.5f) || Say($"    a face turned from the light is {turned:0.00}");
    }

    static bool BrighterAtTheEdges()
    {
        // A white world on every side, so every direction mirrors the same light and only the *tilt* is left to tell.
        var white = new Vector3(1f);
        var lit = Steel * 0.3f;  // What the matte floor would have drawn here - dim, so diffuse doesn't drown the reflection.
        // Sun strength 0 removes the glint, so only the Fresnel mirror term differs between the
        // two views.
        Vector3 Seen(Vector3 eye) => GearShineLaw.Shade(lit, Steel, 1f, 0f, 1f, Vector3.UnitZ, eye, Vector3.Zero, Sun, Noon, white, white, white, white);
        float headOn = Luma(Seen(new Vector3(0f, 0f, 4f)));
        float grazing = Luma(Seen(new Vector3(4f, 0f, 0.4f)));
        return grazing > headOn + 0.05f || Say($"    head on {headOn:0.000}, grazing {grazing:0.000}");
    }

    static bool NoSkyIndoors()
    {
        var eye = new Vector3(-3f, 2f, 1f);
        var loud = new Vector3(5f, 0f, 0f);  // A zenith no face could miss - unless the face can't see the sky.
        var indoors = Face(Steel, 1f, Vector3.UnitY, eye, sky: 0f);
        // With sky 0 the mirrored colour is pure ambient, so even loud sky colours must leave the
        // result unchanged.
        var outdoors = Face(Steel, 1f, Vector3.UnitY, eye, sky: 0f, zenith: loud, horizon: new Vector3(0f, 5f, 0f));
        if (Vector3.Distance(indoors, outdoors) > 1e-5f) return Say($"    a sealed room's piece changed with the sky: {indoors} against {outdoors}");
        // Sealed off from the sky it is not dark: the room is what it mirrors.
        return Luma(indoors) > Luma(Steel * 0.9f) * 0.95f || Say($"    a sealed room's piece came out {Luma(indoors):0.00}, darker than matte");
    }

    static bool BrassStaysGold()
    {
        // Measured as the polish alone: whatever brass mirrors of a blue sky must stay gold - red over green over blue.
        var buff = Blocks.Palette[108];
        foreach (var normal in new[] { Vector3.UnitY, -Vector3.UnitX, Vector3.UnitZ })
        {
            // lit is zero, so the result is only the mirrored polish and shows its hue directly.
            var shown = GearShineLaw.Shade(Vector3.Zero, buff, Blocks.Shine(BlockType.Brass), 0f, 1f, normal, new Vector3(-4f, 2.5f, 2f), Vector3.Zero, Sun, Noon, Zenith, Horizon, Ground, Ambient);
            if (shown.X < shown.Y || shown.Y < shown.Z) return Say($"    a brass face turned {normal} shows {shown}: not gold");
        }
        return true;
    }

    static bool ShadersAgreeWithTheLaw()
    {
        // The shaders restate the law rather than read a shared header, so divergence is checked rather than assumed: the sum, the constants, and
        // where the polish comes from. (The shader is loaded relative to the build, not the source tree.)
        string F(float v, string format) => v.ToString(format, CultureInfo.InvariantCulture);
        string vert = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert"));
        string frag = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.frag"));
        // These are exact substring matches; any whitespace or formatting change in the shader
        // source fails this check even if the maths still agrees.
        foreach (string said in new[]
        {
            $"float glint = pow(toward, {F(GearShineLaw.GlintPower, "0.0")}) * {F(GearShineLaw.GlintGain, "0.0")} + pow(toward, {F(GearShineLaw.SheenPower, "0.0")}) * {F(GearShineLaw.SheenGain, "0.00")};",
            $"float mirror = shine * ({F(GearShineLaw.MirrorFloor, "0.00")} + {F(GearShineLaw.MirrorEdge, "0.00")} * fresnel);",
            $"vec3 colour = lit * (1.0 - " + F(GearShineLaw.DiffuseGiven, "0.00") + " * mirror) + shown * tint * mirror;",
            "shown = mix(vec3(dot(shown, vec3(0.2126, 0.7152, 0.0722))), shown, 0.5);",
            "if (vShine > 0.0) color = gearShine(color, albedo, vShine, sun);",
        })
            if (!frag.Contains(said)) return Say("    voxel.frag does not say: " + said);
        foreach (string said in new[]
        {
            "float polish = uGearShine > 0.0 ? uGearShine * uShine[block >> 2u][block & 3u] : 0.0;",
            "if (polish > 0.0) variation = 1.0;",
            "vShine = polish;",
        })
            if (!vert.Contains(said)) return Say("    voxel.vert does not say: " + said);
        return true;
    }

    // The test scene: the sun's direction and light, the sky's zenith and horizon, the ground and the room's ambient light.
    static readonly Vector3 Sun = Vector3.Normalize(new Vector3(0.4f, 0.8f, 0.3f));
    static readonly Vector3 Noon = new(1.2f, 1.15f, 1.05f);
    static readonly Vector3 Zenith = new(0.3f, 0.48f, 0.78f);
    static readonly Vector3 Horizon = new(0.72f, 0.8f, 0.88f);
    static readonly Vector3 Ground = new(0.16f, 0.15f, 0.12f);
    static readonly Vector3 Ambient = new(0.3f, 0.32f, 0.36f);

    static bool Say(string line)
    {
        System.Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// An exception counts as one failure, and the first stack frame mentioning the game's
    /// namespace is printed after it.
    /// </summary>
    static int Check(string name, System.Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (System.Exception ex)
        {
            System.Console.WriteLine("  ERROR  " + name + ": " + ex.Message);
            var frame = (ex.StackTrace ?? "").Split(System.Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame != null) System.Console.WriteLine("         " + frame);
            return 1;
        }
        System.Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }
}

/// Orphans a streaming buffer before it is refilled, so the driver hands out fresh storage instead of waiting on draws still reading the old.
public static class GlStream
{
    public static unsafe void Orphan(GL gl, BufferTargetARB target, int sizeBytes)
        => gl.BufferData(target, (nuint)Math.Max(1, sizeBytes), null, BufferUsageARB.StreamDraw);
}
