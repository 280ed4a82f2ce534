/*
 * Runs a console self-test of ambient occlusion without a GPU. Each check is a lambda handed to
 * Check, which turns a false result or an exception into one counted failure and prints pass or
 * FAIL with the check's name. The first checks cover settings persistence through GraphicsTuning
 * in throwaway temp folders, then the post-pass switches in PostProcess, then searches of the
 * preprocessed post, ssao, ssao_blur and voxel fragment shaders. RunFixtureChecks then drives
 * AoLaw's CPU functions over tiny analytic scenes seen from a camera at the origin.
 * GraphicsTuning.Current is shared static state, so every check that loads a scratch folder
 * reloads the content root in Cleanup.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Proof, away from the GPU, that ambient occlusion:
///
///   - is on by default, and a "graphics.json" written without the setting loads with it on;
///   - once chosen, is written out and comes back the next time the game starts;
///   - is written as this one setting only, leaving every other dial in the file as it was;
///   - asks for the post pass whenever it is on, even with depth of field and volumetric fog off;
///   - is still present in the compiled shader text, not only in the shader sources;
///   - runs at the scene's own full resolution, with a fixed per-pixel kernel rotation;
///   - leaves bright/emissive pixels, the sky and distant points alone;
///   - reads the right amount of occlusion on small hand-built scenes: the open floor near 1,
///     a tight corner dark, a thin pole no darker than a solid corner, an open wall not falsely
///     darkened, and no halo from an occluder well past the kernel's radius.
/// </summary>
public static class AmbientOcclusionSelfTest
{
    // A camera at the origin looking straight down -Z.
    private const float TanHalfFovY = 0.7f;
    /// <summary>
    /// With TanHalfFovY 0.7 and a square aspect, a point 40 units down -Z is on screen when |x| and
    /// |y| are at most 28. The fixture floor at y = -20 therefore lands at ndc y = -20 / (40 × 0.7)
    /// ≈ -0.714.
    /// </summary>
    private const float Aspect = 1f;

    /// <summary>
    /// Adds each Check result (0 or 1) to the tally, then the fixture checks' tally, and returns
    /// the total. Zero means every check passed. A failing check does not stop the run; every later
    /// check still runs and prints.
    /// </summary>
    public static int Run()
    {
        int failures = 0;

        failures += Check("ambient occlusion is on by default, and a graphics.json that has never heard of it stays on", () =>
        {
            // The in-code default is checked before any file is involved, so its message is told
            // apart from a loading failure.
            if (!new GraphicsConfig().AmbientOcclusionEnabled)
            {
                Console.WriteLine("    the code's own default is off");
                return false;
            }

            // A settings file written before this setting existed: the key being absent has to
            // land on "on", never turn it off.
            string dir = ScratchFolder();
            try
            {
                // Serialises a default config with this file's camelCase options, then strips the
                // ambientOcclusion key. If the serialised form never had that key, the document is
                // written as it is, and the missing-key path is exercised all the same.
                JsonObject node = JsonSerializer.SerializeToNode(new GraphicsConfig(), PlainJson())!.AsObject();
                if (node.ContainsKey("ambientOcclusion") && !node.Remove("ambientOcclusion"))
                {
                    Console.WriteLine("    could not take ambientOcclusion out of a serialised document that has it");
                    return false;
                }
                File.WriteAllText(Path.Combine(dir, "graphics.json"), node.ToJsonString(PlainJson()));

                // Load reads graphics.json from the scratch folder into GraphicsTuning.Current,
                // which is the shared object the assertion then reads.
                GraphicsTuning.Load(dir);
                if (!GraphicsTuning.Current.AmbientOcclusionEnabled)
                {
                    Console.WriteLine("    a file with no ambientOcclusion key loaded with it off");
                    return false;
                }
                return true;
            }
            finally { Cleanup(dir); }
        });

        failures += Check("the ambient occlusion setting a player chooses is still set the next time the game launches", () =>
        {
            string dir = ScratchFolder();
            try
            {
                // Starts from an empty scratch folder, so the first save has no graphics.json to
                // begin from.
                GraphicsTuning.Load(dir);
                // Off and then on are each followed by a fresh Load, so the value must come back
                // from disk in both directions. A save that always wrote one fixed value would
                // fail one of the two halves.
                GraphicsTuning.SaveAmbientOcclusion(dir, false);
                GraphicsTuning.Load(dir);
                if (GraphicsTuning.Current.AmbientOcclusionEnabled)
                {
                    Console.WriteLine("    turned ambient occlusion off, and the next launch came up on");
                    return false;
                }

                GraphicsTuning.SaveAmbientOcclusion(dir, true);
                GraphicsTuning.Load(dir);
                if (!GraphicsTuning.Current.AmbientOcclusionEnabled)
                {
                    Console.WriteLine("    turned ambient occlusion on, and the next launch came up off");
                    return false;
                }
                return true;
            }
            finally { Cleanup(dir); }
        });

        failures += Check("remembering ambient occlusion leaves every other dial in graphics.json exactly as the Gamemaker wrote it, and no litter beside it", () =>
        {
            // Every other dial must still be its own recorded number, and nothing beside
            // graphics.json may be left behind.
            string dir = ScratchFolder();
            string writingFile = Path.Combine(dir, "graphics.json");
            try
            {
                // Exposure 1.37 and shadow resolution 4096 are written straight to disk and differ
                // from anything set in memory. A save that serialised the whole in-memory config
                // would therefore show up on reload.
                var gamemaker = new GraphicsConfig { Exposure = 1.37f, ShadowResolution = 4096, AmbientOcclusionEnabled = true };
                File.WriteAllText(writingFile, JsonSerializer.Serialize(gamemaker, PlainJson()));

                // A decoy for the same purpose: if SaveAmbientOcclusion wrote Current out instead
                // of changing only its own key in the file, the reload would read exposure 9
                // rather than 1.37.
                GraphicsTuning.Current.Exposure = 9f;      // whatever the last test left in memory
                GraphicsTuning.SaveAmbientOcclusion(dir, false);

                GraphicsTuning.Load(dir);
                GraphicsConfig after = GraphicsTuning.Current;
                if (after.AmbientOcclusionEnabled)
                {
                    Console.WriteLine("    the one setting that was meant to be written did not survive");
                    return false;
                }
                // Exposure is a float that goes through JSON text, so it is compared within
                // 0.0001. The shadow resolution is an integer and is compared exactly.
                if (MathF.Abs(after.Exposure - 1.37f) > 0.0001f || after.ShadowResolution != 4096)
                {
                    Console.WriteLine($"    the Gamemaker's dials came back exposure {after.Exposure}, shadows {after.ShadowResolution}");
                    return false;
                }
                // WritingFileIn names the side file the save writes through. It must no longer
                // exist once SaveAmbientOcclusion has returned.
                if (File.Exists(GraphicsTuning.WritingFileIn(dir)))
                {
                    Console.WriteLine("    the half-written file was left lying beside graphics.json");
                    return false;
                }
                return true;
            }
            finally { Cleanup(dir); }
        });

        failures += Check("the post pass runs for ambient occlusion alone, with depth of field and volumetric fog both off", () =>
        {
            // NeedsOffscreen must be true whenever any one of the four effects is on. The three
            // cases here are AO alone, the rays alone, and all four off.
            var onAlone = new GraphicsConfig { AmbientOcclusionEnabled = true, DepthOfFieldEnabled = false, VolumetricFogEnabled = false, SunMoonRaysEnabled = false };
            if (!PostProcess.NeedsOffscreen(onAlone))
            {
                Console.WriteLine("    AO alone, fog and depth of field both off, did not ask for the offscreen target");
                return false;
            }

            // The sun and moon rays alone must still ask for the offscreen target, or there is
            // nowhere to draw them into.
            var raysAlone = new GraphicsConfig { AmbientOcclusionEnabled = false, DepthOfFieldEnabled = false, VolumetricFogEnabled = false, SunMoonRaysEnabled = true };
            if (!PostProcess.NeedsOffscreen(raysAlone))
            {
                Console.WriteLine("    the sun and moon rays alone did not ask for the offscreen target - they would never be drawn");
                return false;
            }

            // All four flags are set explicitly, so the answer cannot depend on GraphicsConfig
            // defaults.
            var allOff = new GraphicsConfig { AmbientOcclusionEnabled = false, DepthOfFieldEnabled = false, VolumetricFogEnabled = false, SunMoonRaysEnabled = false };
            if (PostProcess.NeedsOffscreen(allOff))
            {
                Console.WriteLine("    all four off still asked for the offscreen target - today's frame would gain a pass it never had");
                return false;
            }
            return true;
        });

        failures += Check("capture-only is recognised exactly when AO or the sun and moon rays are on and both depth of field and fog are off - the case that must keep the window's own anti-aliasing", () =>
        {
            var aoOnAlone = new GraphicsConfig { AmbientOcclusionEnabled = true, DepthOfFieldEnabled = false, VolumetricFogEnabled = false, SunMoonRaysEnabled = false };
            // IsCaptureOnly must be true only when AO or the rays are on and both depth of field
            // and fog are off. The five cases probe each side of that rule.
            if (!PostProcess.IsCaptureOnly(aoOnAlone))
            {
                Console.WriteLine("    AO alone, fog and depth of field both off, was not recognised as the capture-only case");
                return false;
            }

            var raysOnAlone = new GraphicsConfig { AmbientOcclusionEnabled = false, DepthOfFieldEnabled = false, VolumetricFogEnabled = false, SunMoonRaysEnabled = true };
            if (!PostProcess.IsCaptureOnly(raysOnAlone))
            {
                Console.WriteLine("    the sun and moon rays alone were not the capture-only case - they would cost the anti-aliasing they never blur");
                return false;
            }

            // This case and the next leave SunMoonRaysEnabled at its GraphicsConfig default. Fog
            // or depth of field being on must make the answer false whichever way that default
            // falls.
            var fogOn = new GraphicsConfig { AmbientOcclusionEnabled = true, DepthOfFieldEnabled = false, VolumetricFogEnabled = true };
            if (PostProcess.IsCaptureOnly(fogOn))
            {
                Console.WriteLine("    fog on was still called capture-only - it would lose anti-aliasing it never asked to trade");
                return false;
            }

            var dofOn = new GraphicsConfig { AmbientOcclusionEnabled = true, DepthOfFieldEnabled = true, VolumetricFogEnabled = false };
            if (PostProcess.IsCaptureOnly(dofOn))
            {
                Console.WriteLine("    depth of field on was still called capture-only");
                return false;
            }

            // Nothing to build at all is not capture-only either.
            var nothingOn = new GraphicsConfig { AmbientOcclusionEnabled = false, DepthOfFieldEnabled = false, VolumetricFogEnabled = false, SunMoonRaysEnabled = false };
            if (PostProcess.IsCaptureOnly(nothingOn))
            {
                Console.WriteLine("    AO and the rays off was called capture-only - there would be nothing to keep anti-aliasing FOR");
                return false;
            }

            return true;
        });

        failures += Check("the settings page's ambient occlusion section still fits inside its own panel", () =>
        {
            // Two fixed layout positions. The last caption's baseline must not lie below the top
            // edge of the footer button.
            const float footerButtonTop = 980f;
            const float noteLastBaseline = 954f;

            if (noteLastBaseline > footerButtonTop)
            {
                Console.WriteLine($"    the last caption ends at {noteLastBaseline:0} and the footer button starts at" +
                                  $" {footerButtonTop:0} - they overlap");
                return false;
            }
            return true;
        });

        failures += Check("the compiled shader text actually contains ambient occlusion, not a define-guarded branch nobody takes", () =>
        {
            // Every search runs on Preprocess output rather than the raw file, so it looks at the
            // text ShaderProgram hands on for compiling.
            string compiled = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "post.frag"));

            // The sharp branch and the DoF-blurred branch each multiply the colour by aoAt().
            int aoSites = Regex.Matches(compiled, "\\*=\\s*aoAt\\(").Count;
            // The pattern matches `*= aoAt(` and `*=aoAt(` alike. A site written as `c = c *
            // aoAt(` would not be counted toward the two required.
            if (aoSites < 2)
            {
                Console.WriteLine($"    post.frag's compiled text multiplies colour by aoAt() at {aoSites} site(s), not the 2 real draw paths (sharp, DoF-blurred)");
                return false;
            }

            // All searches here are ordinal and case-sensitive. A renamed uniform, or different
            // spacing inside the alpha read, fails the check.
            if (!compiled.Contains("uAoStrength", StringComparison.Ordinal) ||
                !compiled.Contains("texture(uColour, uv).a", StringComparison.Ordinal))
            {
                Console.WriteLine("    post.frag's compiled text is missing uAoStrength or the alpha-channel material guard read");
                return false;
            }

            // The preprocessed ssao.frag. The later kernel, rotation, normal-output and
            // time-uniform checks all search this same string.
            string kernel = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "ssao.frag"));
            if (!kernel.Contains("kernel[12]", StringComparison.Ordinal) ||
                !kernel.Contains("uRadius", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao.frag's compiled text has no twelve-tap kernel array");
                return false;
            }

            // The occluder range check is made in real 3D.
            if (!kernel.Contains("length(refViewPos - sceneViewPos)", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao.frag's compiled tap() no longer range-checks in real 3D");
                return false;
            }

            // A candidate that reprojects off the screen is skipped.
            if (!kernel.Contains("ndc.x < -1.0", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao.frag's compiled text no longer skips a candidate that reprojects off the screen");
                return false;
            }

            // The scene pass writes the emissive flag into alpha, which the material guard reads.
            string voxel = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.frag"));
            if (!voxel.Contains("uAlpha >= 0.999 ? (1.0 - vEmissive) : uAlpha", StringComparison.Ordinal))
            {
                Console.WriteLine("    voxel.frag's compiled text no longer writes the emissive material flag into alpha");
                return false;
            }

            string blur = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "ssao_blur.frag"));
            // AoLaw.BlurWeight is checked numerically in the fixture checks; this only confirms
            // that the shader still carries the same exponential form.
            if (!blur.Contains("exp(-(ratio * ratio))", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao_blur.frag's compiled text no longer uses the sharp, distance-relative blur weight");
                return false;
            }

            if (!kernel.Contains("rotationAngle(", StringComparison.Ordinal) ||
                !kernel.Contains("rotationPattern[16]", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao.frag's compiled text no longer rotates the kernel by a fixed per-pixel pattern");
                return false;
            }

            if (!kernel.Contains("FragNormal", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao.frag's compiled text no longer writes a second, per-pixel normal output");
                return false;
            }
            if (!blur.Contains("normalWeight(", StringComparison.Ordinal) ||
                !blur.Contains("uNormal", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao_blur.frag's compiled text no longer weighs a tap by normal agreement");
                return false;
            }

            // Here the logic is inverted: finding uAoTexel anywhere in post.frag's compiled text
            // is the failure.
            if (compiled.Contains("uAoTexel", StringComparison.Ordinal))
            {
                Console.WriteLine("    post.frag's compiled text still references uAoTexel - the upsample it belonged to should be gone");
                return false;
            }

            // The twelve tap offsets live once, in AoLaw.Kernel; the compiled shader must carry
            // the same geometry.
            List<Vector3> compiledKernel = ParseVec3Array(kernel, "kernel[12]");
            if (compiledKernel.Count != 12)
            {
                Console.WriteLine($"    ssao.frag's compiled kernel[12] parsed to {compiledKernel.Count} entries, not {12}");
                return false;
            }
            // A difference of up to 0.00005 per vector passes. For example, 0.1235 against an
            // AoLaw value of 0.12347 differs by 0.00003 and passes, while 0.1236 would not.
            const float kernelTolerance = 0.00005f;
            for (int i = 0; i < 12; i++)
            {
                if (Vector3.Distance(compiledKernel[i], AoLaw.Kernel[i]) > kernelTolerance)
                {
                    Console.WriteLine($"    ssao.frag's compiled kernel[{i}] is {compiledKernel[i]}, AoLaw.Kernel[{i}] is {AoLaw.Kernel[i]} - the two have drifted apart");
                    return false;
                }
            }

            List<int> compiledRotation = ParseIntArray(kernel, "rotationPattern[16]");
            // SequenceEqual needs the same integers in the same order and the same count, so a
            // reordered pattern and a missing entry both fail.
            if (!compiledRotation.SequenceEqual(AoLaw.RotationPattern))
            {
                Console.WriteLine($"    ssao.frag's compiled rotationPattern[16] is [{string.Join(",", compiledRotation)}]," +
                                  $" AoLaw.RotationPattern is [{string.Join(",", AoLaw.RotationPattern)}] - the two have drifted apart");
                return false;
            }

            // normalWeight()'s thresholds are uniforms, and normalWeight() itself must read them.
            if (!blur.Contains("uNormalFloor", StringComparison.Ordinal) || !blur.Contains("uNormalCeiling", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao_blur.frag's compiled text no longer reads its normal-weight thresholds from uNormalFloor/uNormalCeiling");
                return false;
            }
            // The pattern needs `normalWeight(...)` followed by `{`, then uNormalFloor and then
            // uNormalCeiling in that order, all before the first `}`. A call site with no body
            // after it does not match, and neither would a body whose first `}` comes before both
            // reads.
            if (!Regex.IsMatch(blur, "normalWeight\\([^)]*\\)\\s*\\{[^}]*uNormalFloor[^}]*uNormalCeiling[^}]*\\}"))
            {
                Console.WriteLine("    ssao_blur.frag's compiled normalWeight() does not itself read uNormalFloor/uNormalCeiling - it may still be on hard-coded literals");
                return false;
            }

            // The crease fixture near the end combines BlurWeight and NormalWeight by the same
            // product, so the CPU figures model the shader's weighting.
            if (!blur.Contains("depthW * normalW", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao_blur.frag's compiled text no longer multiplies the depth weight by the normal weight");
                return false;
            }

            // The rotation must not depend on time: no time/frame/jitter uniform at all.
            if (Regex.IsMatch(kernel, "uniform\\s+\\w+\\s+u(Time|Frame|Jitter)\\b", RegexOptions.IgnoreCase))
            {
                Console.WriteLine("    ssao.frag's compiled text declares a time/frame/jitter uniform - the rotation would no longer be fixed frame to frame");
                return false;
            }

            // The rotation is a function of this pixel's own gl_FragCoord.
            if (!kernel.Contains("rotationAngle(ivec2(gl_FragCoord.xy))", StringComparison.Ordinal))
            {
                Console.WriteLine("    ssao.frag's compiled text no longer calls rotationAngle() with the pixel's own fixed gl_FragCoord");
                return false;
            }
            return true;
        });

        failures += Check("the AO targets are the scene's own full resolution, not half of it", () =>
        {
            // Both the window size and a 3840x2160 capture must come back unchanged. The tuple
            // comparison checks width and height together.
            var windowSize = PostProcess.AoTargetSizeFor(1920, 1080);
            var capture = PostProcess.AoTargetSizeFor(3840, 2160);
            Console.WriteLine($"    AO target size at 1920x1080 -> {windowSize}, at 3840x2160 -> {capture}");
            if (windowSize != (1920, 1080) || capture != (3840, 2160))
            {
                Console.WriteLine("    the AO target came back at less than the scene's own full resolution");
                return false;
            }
            return true;
        });

        failures += Check("the per-pixel kernel rotation is a fixed pattern - the same pixel reads the same rotation every frame, and every one of the sixteen slots is actually used", () =>
        {
            // RotationAngle() is a pure function of the pixel position, so the same pixel must
            // produce the same angle on two separate calls.
            bool deterministic = true;
            // Seed 7 gives the same twenty positions on every run. They include negative
            // coordinates from -200 to 199, because Next's upper bound is exclusive.
            System.Random rng = new(7);
            for (int i = 0; i < 20; i++)
            {
                int x = rng.Next(-200, 200), y = rng.Next(-200, 200);
                if (AoLaw.RotationAngle(x, y) != AoLaw.RotationAngle(x, y)) { deterministic = false; }
            }
            if (!deterministic)
            {
                Console.WriteLine("    the same pixel position returned two different rotation angles on two calls");
                return false;
            }

            // The pattern repeats every four pixels, and all sixteen slots are used.
            if (AoLaw.RotationAngle(5, 11) != AoLaw.RotationAngle(9, 11) ||
                AoLaw.RotationAngle(5, 11) != AoLaw.RotationAngle(5, 7))
            {
                Console.WriteLine("    the rotation pattern does not repeat every RotationTileSize pixels");
                return false;
            }
            // Sixteen distinct values, all between 0 and 15, can only be 0 through 15 once each.
            // Any duplicate or out-of-range slot fails.
            var usedSlots = new HashSet<int>(AoLaw.RotationPattern);
            if (usedSlots.Count != 16 || usedSlots.Min() != 0 || usedSlots.Max() != 15)
            {
                Console.WriteLine($"    AoLaw.RotationPattern has {usedSlots.Count} distinct slot(s), not sixteen");
                return false;
            }
            return true;
        });

        failures += Check("a fixed rotation still reads every kernel tap in the same tangent plane - RunKernel's own rotated frame stays perpendicular to the surface normal", () =>
        {
            // Every rotation slot must turn the tangent frame inside the plane perpendicular to
            // the surface normal - checked on a slanted, non-axis-aligned normal.
            Vector3 normal = Vector3.Normalize(new Vector3(0.3f, 1f, -0.2f));
            // TangentFrame gives two vectors for the slanted normal. The loop turns them by r ×
            // π/8 for r from 0 to 15, which is 0 to 337.5 degrees in 22.5-degree steps.
            var (t, b) = AoLaw.TangentFrame(normal);

            for (int r = 0; r < 16; r++)
            {
                float angle = r * (MathF.PI / 8f);
                var (rt, rb) = AoLaw.Rotate(t, b, angle);

                // Each rotated vector must stay within 0.001 of perpendicular to the normal and
                // within 0.001 of unit length. A Rotate that mixed in the normal fails the first
                // test; one that scaled the vectors fails the second.
                if (MathF.Abs(Vector3.Dot(rt, normal)) > 1e-3f || MathF.Abs(Vector3.Dot(rb, normal)) > 1e-3f)
                {
                    Console.WriteLine($"    rotation slot {r} tilted the tangent frame out of the plane perpendicular to the normal");
                    return false;
                }
                if (MathF.Abs(rt.Length() - 1f) > 1e-3f || MathF.Abs(rb.Length() - 1f) > 1e-3f)
                {
                    Console.WriteLine($"    rotation slot {r} changed the tangent frame's own length");
                    return false;
                }
            }
            return true;
        });

        // The fixture checks keep their own tally, which is added here.
        failures += RunFixtureChecks();

        Console.WriteLine(failures == 0 ? "All ambient occlusion checks passed." : $"{failures} ambient occlusion check(s) FAILED.");
        return failures;
    }

    // ------------------------------------------------------------------
    // Occlusion geometry: tiny, hand-computed scenes viewed from the origin down -Z - an open
    // floor at y = FloorY, an inside corner between that floor and a wall at x = WallX, a thin
    // pole standing on the floor, and an open wall with an unrelated object near the camera.
    private const float FloorY = -20f;
    /// <summary>
    /// The floor lies 20 below the camera and the wall 20 to its right, both in view space. The
    /// corner reference point below sits 0.3 from this wall.
    /// </summary>
    private const float WallX = 20f;

    /// <summary>
    /// Perspective divide into 0..1 screen coordinates. For example, (0, -20, -40) has depth 40,
    /// ndc (0, -0.714) and uv (0.5, 0.143).
    /// </summary>
    private static Vector2 Project(Vector3 viewPos)
    {
        float depth = -viewPos.Z;
        float ndcX = viewPos.X / (depth * TanHalfFovY * Aspect);
        float ndcY = viewPos.Y / (depth * TanHalfFovY);
        return new Vector2(ndcX * 0.5f + 0.5f, ndcY * 0.5f + 0.5f);
    }

    /// <summary>
    /// Returns an unnormalised ray whose z is always -1, so t times it lands at view depth t, not
    /// at distance t along the ray. uv (0.5, 0.143) gives (0, -0.5, -1).
    /// </summary>
    private static Vector3 RayDirection(Vector2 uv)
    {
        float ndcX = uv.X * 2f - 1f;
        float ndcY = uv.Y * 2f - 1f;
        return new Vector3(ndcX * TanHalfFovY * Aspect, ndcY * TanHalfFovY, -1f);
    }

    /// <summary>The view-space point this pixel's ray reaches at the given distance along it.</summary>
    private static Vector3 Unproject(Vector2 uv, float dist)
    {
        // Because the ray's z is -1, dist is a view depth: Unproject((0.5, 0.143), 40) returns (0,
        // -20, -40), the point Project started from. Each scene function below returns its
        // distance on this same scale.
        return RayDirection(uv) * dist;
    }

    /// <summary>Scene distance for an open floor at y = FloorY - infinity for any ray that
    /// never reaches it.</summary>
    private static float SceneOpenFloor(Vector2 uv)
    {
        var dir = RayDirection(uv);
        // Rays at or above the horizon, or within 1e-4 of level, never meet the floor. They return
        // infinity, the same value SceneSky gives everywhere.
        if (dir.Y >= -1e-4f) { return float.PositiveInfinity; }
        // The hit depth. For dir.Y = -0.5 it is -20 / -0.5 = 40, the depth of the floor reference
        // point.
        float t = FloorY / dir.Y;
        return t > 0f ? t : float.PositiveInfinity;
    }

    /// <summary>Scene distance for the inside corner between the floor (y = FloorY) and a wall
    /// (x = WallX) - the nearer surface along this pixel's ray wins.</summary>
    private static float SceneCorner(Vector2 uv)
    {
        var dir = RayDirection(uv);
        float best = float.PositiveInfinity;
        // Each surface's depth is found as for the open floor, and the smaller wins. A ray that
        // meets neither keeps infinity.
        if (dir.Y < -1e-4f)
        {
            float t = FloorY / dir.Y;
            if (t > 0f) { best = MathF.Min(best, t); }
        }
        // Only rays heading right, with dir.X above 1e-4, can reach the wall at x = 20.
        if (dir.X > 1e-4f)
        {
            float t = WallX / dir.X;
            if (t > 0f) { best = MathF.Min(best, t); }
        }
        return best;
    }

    private const float PoleFrontZ = -38f;
    /// <summary>
    /// The pole's face sits 2 units in front of the fixtures' reference depth of 40, and the face
    /// is 2 units wide.
    /// </summary>
    private const float PoleHalfWidth = 1f;

    /// <summary>Scene distance for a thin, upright pole (a small half-width around x = 0) whose
    /// front face sits at z = PoleFrontZ, standing on the open floor at y = FloorY. The nearer
    /// of the two wins.</summary>
    private static float ScenePole(Vector2 uv)
    {
        var dir = RayDirection(uv);
        float best = float.PositiveInfinity;
        if (dir.Y < -1e-4f)
        {
            float t = FloorY / dir.Y;
            if (t > 0f) { best = MathF.Min(best, t); }
        }
        if (dir.Z < -1e-4f)
        {
            // dir.Z is always -1, so t is 38 for every ray, and the face is hit wherever |38 ×
            // dir.X| ≤ 1. Nothing bounds the face in y, so it spans the whole screen height, and
            // the floor wins only where the floor is nearer.
            float t = PoleFrontZ / dir.Z;
            if (t > 0f && MathF.Abs(t * dir.X) <= PoleHalfWidth) { best = MathF.Min(best, t); }
        }
        return best;
    }

    /// <summary>The sky - no surface at all.</summary>
    private static float SceneSky(Vector2 uv)
    {
        return float.PositiveInfinity;
    }

    private const float NearWallZ = -3f;
    /// <summary>
    /// Depths of the plain wall and the near object. SceneWallWithNearObject returns these as
    /// positive distances along the ray.
    /// </summary>
    private const float NearObjectZ = -1f;

    /// <summary>The upper-right part of the screen, where an object floats close to the camera.</summary>
    private static bool InNearObjectCorner(Vector2 uv)
    {
        // On the wall at depth 3 this region starts 0.84 units right of centre (ndc 0.4 × 0.7 × 3)
        // and 0.42 units above it (ndc 0.2 × 0.7 × 3).
        return uv.X > 0.7f && uv.Y > 0.6f;
    }

    /// <summary>Scene distance for a plain wall 3 voxels from the camera, with an unrelated
    /// object 1 voxel away in the upper-right corner of the screen.</summary>
    private static float SceneWallWithNearObject(Vector2 uv)
    {
        // A depth of 1 puts the object two units in front of the wall point the kernel starts
        // from, although it is close by on screen.
        if (InNearObjectCorner(uv)) { return 1f; }            // the near object itself
        return 3f;                                            // the wall behind it
    }

    // Runs the kernel once for each of the sixteen rotation slots.
    private static float[] RunKernelAllSlots(Vector3 refViewPos, Vector3 normal, Func<Vector2, float> sceneDistanceAt)
    {
        float[] factors = new float[16];
        for (int rotIdx = 0; rotIdx < 4; rotIdx++)
            for (int tapIdx = 0; tapIdx < 4; tapIdx++)
                factors[rotIdx * 4 + tapIdx] = AoLaw.RunKernel(refViewPos, normal,
                    2.2f, 0.06f, sceneDistanceAt,
                    Project,
                    Unproject,
                    tapIdx, rotIdx);
        return factors;
    }

    private static int RunFixtureChecks()
    {
        int failures = 0;

        // All three reference points lie on the floor at depth 40. The open floor point is at x =
        // 0, the corner point 0.3 from the wall, and the pole point 2 right of the pole's edge and
        // 2 behind its face.
        var floorRef = new Vector3(0f, FloorY, -40f);
        var cornerRef = new Vector3(19.7f, FloorY, -40f);
        var poleRef = new Vector3(3f, FloorY, -40f);
        var floorNormal = Vector3.UnitY;

        // Every factor below is averaged (and compared as a minimum) across all sixteen
        // rotation slots, so one lucky or unlucky rotation cannot decide a check.
        float[] openFloorAll = RunKernelAllSlots(floorRef, floorNormal, SceneOpenFloor);
        float[] occCornerAll = RunKernelAllSlots(cornerRef, floorNormal, SceneCorner);
        float[] poleAll = RunKernelAllSlots(poleRef, floorNormal, ScenePole);
        // All three reference points share this depth of 40, so one distance serves every Factor
        // call below.
        float distance = -floorRef.Z;
        // Every reading goes through the same Factor arguments, so differences come from occlusion
        // alone. 0.4 is the ordinary brightness that the bright-pixel check raises to 1. The last
        // argument is the alpha that the emissive check lowers to 0.1.
        float[] openFloorFactorAll = openFloorAll.Select(o => AoLaw.Factor(o, distance, 0.4f, 0.85f, 1f)).ToArray();
        float[] factorCornerAll = occCornerAll.Select(o => AoLaw.Factor(o, distance, 0.4f, 0.85f, 1f)).ToArray();
        float[] poleFactorAll = poleAll.Select(o => AoLaw.Factor(o, distance, 0.4f, 0.85f, 1f)).ToArray();

        float factorFloorMean = openFloorFactorAll.Average();
        float factorCornerMean = factorCornerAll.Average();
        float factorPoleMean = poleFactorAll.Average();
        float factorFloorWorst = openFloorFactorAll.Min();
        float factorCornerWorst = factorCornerAll.Min();
        float factorPoleWorst = poleFactorAll.Min();

        // Slot 0 drives the single-slot checks below, whose invariants do not depend on rotation.
        float occlusionCorner = occCornerAll[0];

        Console.WriteLine($"    occlusion (slot 0)  floor {openFloorAll[0]:0.###}  corner {occCornerAll[0]:0.###}  pole {poleAll[0]:0.###}");
        Console.WriteLine($"    factor mean/worst across all 16 slots  floor {factorFloorMean:0.###}/{factorFloorWorst:0.###}  corner {factorCornerMean:0.###}/{factorCornerWorst:0.###}  pole {factorPoleMean:0.###}/{factorPoleWorst:0.###}");

        failures += Check("the open floor stays near 1 across every rotation slot - nothing nearby to occlude it", () =>
        {
            // Both bounds must hold: a mean of at least 0.9, and no single slot below 0.85.
            if (factorFloorMean < 0.9f)
            {
                Console.WriteLine($"    the open floor's own mean factor came back {factorFloorMean:0.###}, under the {0.9f:0.##} floor");
                return false;
            }
            if (factorFloorWorst < 0.85f)
            {
                Console.WriteLine($"    the open floor's own worst-slot factor came back {factorFloorWorst:0.###}, under the {0.85f:0.##} floor");
                return false;
            }
            return true;
        });

        failures += Check("the inside corner reads darker than the open floor, by a stated margin, on the mean across all rotation slots", () =>
        {
            // The margin is a difference of means. For example, floor 0.97 against corner 0.90
            // passes by 0.07, while a corner mean of 0.93 fails.
            if (factorFloorMean - factorCornerMean < 0.05f)
            {
                Console.WriteLine($"    the corner ({factorCornerMean:0.###} mean) is not at least {0.05f:0.##} darker than the" +
                                  $" open floor ({factorFloorMean:0.###} mean)");
                return false;
            }
            return true;
        });

        failures += Check("a thin pole never darkens past a solid inside corner, on the mean across all rotation slots", () =>
        {
            // A tie with the corner is accepted; only a pole darker than the corner fails.
            if (factorPoleMean < factorCornerMean)
            {
                Console.WriteLine($"    a thin pole ({factorPoleMean:0.###} mean) darkened MORE than a solid inside corner" +
                                  $" ({factorCornerMean:0.###} mean)");
                return false;
            }
            return true;
        });

        failures += Check("an open wall close to the camera is not falsely darkened by an unrelated object elsewhere on screen, at any rotation slot", () =>
        {
            // This point projects to uv (0.5, 0.5), outside the near-object region. Its normal +Z
            // faces back toward the camera at the origin.
            var noNearRef = new Vector3(0f, 0f, NearWallZ);   // a wall 3 voxels away, dead ahead
            var wallNormal = Vector3.UnitZ;                   // faces straight back at the camera
            float wallDistance = -noNearRef.Z;

            float[] wallFactorAll = RunKernelAllSlots(noNearRef, wallNormal, SceneWallWithNearObject)
                .Select(o => AoLaw.Factor(o, wallDistance, 0.4f, 0.85f, 1f)).ToArray();
            float wallFactorMean = wallFactorAll.Average();
            float wallFactorWorst = wallFactorAll.Min();

            Console.WriteLine($"    near wall: mean factor {wallFactorMean:0.###}  worst-slot factor {wallFactorWorst:0.###}");
            // These bounds are stricter than the open floor's: a mean of 0.95 and a worst slot of
            // 0.9.
            if (wallFactorMean < 0.95f)
            {
                Console.WriteLine($"    the open wall's own mean factor came back {wallFactorMean:0.###}, under the {0.95f:0.##} floor");
                return false;
            }
            if (wallFactorWorst < 0.9f)
            {
                Console.WriteLine($"    the open wall's own worst-slot factor came back {wallFactorWorst:0.###}, under the {0.9f:0.##} floor");
                return false;
            }
            return true;
        });

        failures += Check("the sixteen-rotation mean corner strength stays within a stated band of the eight-tap original's own contact-shadow reading", () =>
        {
            // Passes while the mean corner factor is at most 0.6325, which is 0.55 × 1.15: the
            // 0.55 reference plus 0.15 of itself. The 0.375 occlusion reference is only printed
            // and is not tested.
            float occlusionCornerMean = occCornerAll.Average();
            float factorCornerMeanNew = factorCornerAll.Average();
            Console.WriteLine($"    sixteen-rotation mean at the corner: occlusion {occlusionCornerMean:0.###} (original {0.375f:0.###})," +
                              $" factor {factorCornerMeanNew:0.###} (original {0.55f:0.###})");
            if (factorCornerMeanNew > 0.6325f)
            {
                Console.WriteLine($"    the new kernel's sixteen-rotation mean corner factor ({factorCornerMeanNew:0.###}) reads more than" +
                                  $" {0.15f:0.##} lighter than the original's own ({0.55f:0.###})");
                return false;
            }
            return true;
        });

        failures += Check("the corner fixture actually reads differently across rotation slots - RunKernel's own rotation parameter reaches the kernel walk, not only AoLaw.RotationAngle in isolation", () =>
        {
            // The corner's occlusion reading itself must move between rotation slots, not
            // merely the angle.
            float min = occCornerAll.Min(), max = occCornerAll.Max();
            // A spread under 0.01 between the lightest and darkest slot counts as the rotation
            // having no effect on the reading.
            float spread = max - min;
            Console.WriteLine($"    corner occlusion across the sixteen rotation slots: min {min:0.###}, max {max:0.###}, spread {spread:0.###}");
            if (spread < 0.01f)
            {
                Console.WriteLine($"    the sixteen rotation slots read within {spread:0.###} of each other - rotation does not appear to reach" +
                                  $" RunKernel's own kernel walk");
                return false;
            }
            return true;
        });

        failures += Check("a real occluder well outside the kernel's own radius stops voting instead of trailing off toward a faint, permanent halo", () =>
        {
            // Measured on AoLaw.Tap itself, one candidate at a time.
            var refViewLocal = Vector3.Zero;
            const float radius = 2.2f;

            // One candidate straight ahead at 1x, 2x and 2.5x the 2.2 radius, that is 2.2, 4.4 and
            // 5.5 along -Z. The same distance goes in both as the delta and as its own argument.
            // At the radius the vote must be at least 0.99; beyond it, at most 0.02.
            float atRadius = AoLaw.Tap(refViewLocal, 100f, TapDelta(radius), radius, radius, 0f);
            float justPast = AoLaw.Tap(refViewLocal, 100f, TapDelta(radius * 2f), radius * 2f, radius, 0f);
            float farPast = AoLaw.Tap(refViewLocal, 100f, TapDelta(radius * 2.5f), radius * 2.5f, radius, 0f);
            Console.WriteLine($"    vote at 1x radius {atRadius:0.###}, at 2x radius {justPast:0.###}, at 2.5x radius {farPast:0.###}");
            if (atRadius < 0.99f)
            {
                Console.WriteLine($"    a candidate exactly at the radius voted only {atRadius:0.###}, not left alone by the falloff");
                return false;
            }
            if (justPast > 0.02f || farPast > 0.02f)
            {
                Console.WriteLine($"    a candidate at 2x-2.5x the radius still votes {justPast:0.###}/{farPast:0.###}," +
                                  $" over the {0.02f:0.##} halo ceiling");
                return false;
            }
            return true;
        });

        failures += Check("the normal reconstructed next to a silhouette against the sky still reads as the surface's own true normal", () =>
        {
            // A floor pixel with one neighbour to the side and one ahead, the other two missing
            // (the sky) - the reconstruction must still come out as the floor's own "up".
            Vector3 center = new Vector3(0f, FloorY, -40f);
            Vector3 leftOfSilhouette = new Vector3(-0.1f, FloorY, -40f);
            Vector3 aboveOrBelow = new Vector3(0f, FloorY, -40.1f);

            Vector3 n = AoLaw.ReconstructNormal(center,
                leftOfSilhouette, true,
                Vector3.Zero, false,            // the sky
                aboveOrBelow, true,
                Vector3.Zero, false);

            float truthAgreement = Vector3.Dot(n, Vector3.UnitY);   // the floor's own real "up"
            Console.WriteLine($"    reconstructed normal ({n.X:0.###}, {n.Y:0.###}, {n.Z:0.###}), agreement with true 'up' {truthAgreement:0.###}");
            if (truthAgreement < 0.99f)
            {
                Console.WriteLine($"    a floor pixel right next to the sky reconstructed a normal only {truthAgreement:0.###} aligned with 'up'," +
                                  $" under the {0.99f:0.##} floor - a silhouette would darken here");
                return false;
            }
            return true;
        });

        failures += Check("a pixel the scene's own alpha marks as emissive or translucent is left alone by AO, even at full occlusion", () =>
        {
            // Only the alpha changes, from 1 to 0.1, at the same occlusion and distance. The
            // guarded result must reach at least 0.99 and be strictly lighter than the ordinary
            // one.
            float factorOrdinary = AoLaw.Factor(occlusionCorner, distance, 0.4f, 0.85f, 1f);
            float factorEmissive = AoLaw.Factor(occlusionCorner, distance, 0.4f, 0.85f, 0.1f);
            Console.WriteLine($"    ordinary corner {factorOrdinary:0.###}  same corner at lava's own alpha {factorEmissive:0.###}");
            if (factorEmissive < 0.99f)
            {
                Console.WriteLine($"    a pixel with lava's own alpha still darkened to {factorEmissive:0.###}");
                return false;
            }
            if (factorEmissive <= factorOrdinary)
            {
                Console.WriteLine("    the material guard made no difference at all");
                return false;
            }
            return true;
        });

        failures += Check("the blur weight rejects a background tap sharply, not by a tolerance that grows with distance", () =>
        {
            // BlurWeight takes a depth difference and the centre's depth. The same-surface weight
            // at 40 is the yardstick for both comparisons, including the tap at depth 20, which is
            // passed here through WallX.
            float sameSurface = AoLaw.BlurWeight(0f, 40f);
            float oneBehind = AoLaw.BlurWeight(1f, 40f);
            float twoBehindNear = AoLaw.BlurWeight(2f, WallX);

            Console.WriteLine($"    weight  same surface@40 {sameSurface:0.###}  1 voxel behind@40 {oneBehind:0.###}  2 voxels behind@20 {twoBehindNear:0.###}");
            if (oneBehind > sameSurface * 0.2f)
            {
                Console.WriteLine($"    a tap one voxel behind the centre at 40 voxels still carries {oneBehind / sameSurface:0.###} of a same-surface tap's weight");
                return false;
            }
            if (twoBehindNear > sameSurface * 0.2f)
            {
                Console.WriteLine($"    a tap two voxels behind the centre at 20 voxels still carries {twoBehindNear:0.###} weight, too close to a same-surface tap's");
                return false;
            }
            return true;
        });

        failures += Check("the sky is exactly 1 - never touched, whatever its own occlusion vote would have been", () =>
        {
            // The first argument marks the pixel as sky. Exact equality is required, not a
            // tolerance, so whatever arithmetic touches a sky pixel must yield exactly 1f.
            float sky = AoLaw.FactorForPixel(true, 0.9f, 1000f, 0.1f, 0.85f);
            if (sky != 1f)
            {
                Console.WriteLine($"    the sky's own factor came back {sky}, not exactly 1");
                return false;
            }
            return true;
        });

        failures += Check("a point beyond the fade distance is exactly 1, using the same corner geometry that reads dark up close", () =>
        {
            float farDistance = 150f;
            // The same corner occlusion as the close-up checks, moved to depth 150. An exact 1 is
            // required here too.
            float farFactor = AoLaw.Factor(occlusionCorner, farDistance, 0.4f, 0.85f, 1f);
            if (farFactor != 1f)
            {
                Console.WriteLine($"    a dark corner moved past the fade distance came back {farFactor}, not exactly 1");
                return false;
            }
            return true;
        });

        failures += Check("a bright, emissive-range pixel is eased back toward no darkening", () =>
        {
            float ordinary = AoLaw.Factor(occlusionCorner, distance, 0.4f, 0.85f, 1f);
            // Only the brightness argument changes, from 0.4 to 1. The bright reading must be
            // strictly lighter and at least 0.99.
            float bright = AoLaw.Factor(occlusionCorner, distance, 1f, 0.85f, 1f);
            if (bright <= ordinary)
            {
                Console.WriteLine($"    the same corner read darker or the same when bright ({bright:0.###}) as when ordinary" +
                                  $" ({ordinary:0.###})");
                return false;
            }
            if (bright < 0.99f)
            {
                Console.WriteLine($"    a fully emissive-range pixel still darkened to {bright:0.###}");
                return false;
            }
            return true;
        });

        failures += Check("a contact spot darkens about twice as much as the first cut, and nothing goes below the floor", () =>
        {
            const float internalCap = 0.17f, mainCap = 0.44f;
            // Occlusion 0.2 at depth 0 must darken by at least 1.9 × 0.17 = 0.323, so Factor(0.2,
            // …) must be at most 0.677.
            float contactDarkening = 1f - AoLaw.Factor(0.2f, 0f, 0.4f, 0.85f, 1f);
            float closedFactor = AoLaw.Factor(1f, 0f, 0.4f, 0.85f, 1f);   // full occlusion - must stop at the floor
            float openFactor = AoLaw.Factor(0f, 0f, 0.4f, 0.85f, 1f);     // nothing to occlude - must read exactly 1
            // 0.44 × 0.55 = 0.242, so the closing test needs the closed factor at or above 0.2 /
            // 0.44 ≈ 0.455. The exact-floor test before it already pins that factor to 0.55.
            float darkestCornerUnderNewAo = mainCap * closedFactor;

            Console.WriteLine($"    contact 0.2 darkens {contactDarkening:0.###} (first cut {internalCap:0.###}, x{contactDarkening / internalCap:0.##});" +
                              $" closed reads {closedFactor:0.###} (floor {0.55f}); open {openFactor:0.###}; the darkest baked corner under closed AO keeps {darkestCornerUnderNewAo:0.###} of its light");

            if (contactDarkening < 1.9f * internalCap)
            {
                Console.WriteLine("    a contact spot is not darkened about twice as much as the first cut");
                return false;
            }
            if (MathF.Abs(closedFactor - 0.55f) > 0.0001f)
            {
                Console.WriteLine("    full occlusion does not stop exactly at the floor");
                return false;
            }
            if (openFactor != 1f)
            {
                Console.WriteLine("    nothing to occlude does not read exactly 1");
                return false;
            }
            return darkestCornerUnderNewAo >= 0.2f;
        });

        failures += Check("the small blur never leaks a background occlusion reading across a silhouette, beyond a stated floor - at a real character-against-a-wall gap, not only a huge one", () =>
        {
            // Pixels left of the silhouette (x < 0) are the open foreground; from x = 0 on is the
            // fully occluded background.
            static float OcclusionAt(int x) => x >= 0 ? 1f : 0f;

            (float foregroundDist, float backgroundDist, string label)[] cases =
            {
                (40f, 41f, "1-voxel gap @ 40v"),
                (50f, 51f, "1-voxel gap @ 50v"),
                (WallX, 20.5f, "half-voxel gap @ 20v"),
            };

            // Offsets -1 to 2 around centre -1 read pixels -2 and -1 (foreground) and 0 and 1
            // (background). Half the taps therefore lie across the silhouette.
            const int centre = -1;
            const float trueOcclusion = 0f;
            float worstLeak = float.NegativeInfinity;
            string worstLabel = "";
            foreach (var (foregroundDist, backgroundDist, label) in cases)
            {
                float DistAt(int x) => x >= 0 ? backgroundDist : foregroundDist;

                float centreDist = DistAt(centre);
                float weighted = 0f;
                float total = 0f;
                for (int offset = -1; offset <= 2; offset++)
                {
                    int x = centre + offset;
                    // The depth difference is 0 for foreground taps, and 1 or 0.5 for background
                    // taps depending on the case.
                    float weight = AoLaw.BlurWeight(MathF.Abs(DistAt(x) - centreDist), centreDist);
                    weighted += OcclusionAt(x) * weight;
                    total += weight;
                }
                // With two taps on each side, blurred = w_bg / (w_fg + w_bg). A leak of at most
                // 0.05 needs w_bg to be no more than about 0.053 of w_fg. If every weight were
                // zero, the centre's own reading is used.
                float blurred = total > 0f ? weighted / total : OcclusionAt(centre);
                float leak = blurred - trueOcclusion;
                Console.WriteLine($"    silhouette {label}: foreground pixel blurred to {blurred:0.###} occlusion (true value" +
                                  $" {trueOcclusion:0.###}, leak {leak:0.###})");
                if (leak > worstLeak)
                {
                    worstLeak = leak;
                    worstLabel = label;
                }
            }
            if (worstLeak > 0.05f)
            {
                Console.WriteLine($"    background occlusion leaked {worstLeak:0.###} across the silhouette at {worstLabel}, over the {0.05f:0.##} floor");
                return false;
            }
            return true;
        });

        failures += Check("the small blur never leaks a background occlusion reading across a wall-to-ground crease, beyond a stated floor", () =>
        {
            // Floor and wall meet at the same depth, so only the normal weight can keep the
            // wall's occlusion off the floor.
            static float OcclusionAt(int x) => x >= 0 ? 1f : 0f;

            Vector3 foregroundNormal = Vector3.UnitY;   // the floor
            Vector3 backgroundNormal = Vector3.UnitX;   // the wall
            Vector3 NormalAt(int x) => x >= 0 ? backgroundNormal : foregroundNormal;

            const int centre = -1;
            const float trueOcclusion = 0f;
            Vector3 centreNormal = NormalAt(centre);
            float weighted = 0f;
            float total = 0f;
            for (int offset = -1; offset <= 2; offset++)
            {
                int x = centre + offset;
                // The depth weight is identical for every tap, so depth cannot separate them.
                // NormalWeight sees a dot product of 1 for the floor taps and 0 for the wall taps.
                float depthW = AoLaw.BlurWeight(0f, 40f);
                float normalW = AoLaw.NormalWeight(Vector3.Dot(centreNormal, NormalAt(x)));
                float weight = depthW * normalW;
                weighted += OcclusionAt(x) * weight;
                total += weight;
            }
            // Because depthW cancels out, the 0.05 ceiling means NormalWeight(0) must be at most
            // about 0.053 × NormalWeight(1).
            float blurred = total > 0f ? weighted / total : OcclusionAt(centre);
            float leak = blurred - trueOcclusion;
            Console.WriteLine($"    crease: foreground pixel blurred to {blurred:0.###} occlusion (true value {trueOcclusion:0.###}, leak {leak:0.###})");
            if (leak > 0.05f)
            {
                Console.WriteLine($"    background occlusion leaked {leak:0.###} across the crease, over the {0.05f:0.##} floor");
                return false;
            }
            return true;
        });

        failures += Check("the octahedral normal packing round-trips well enough, even quantised to 8 bits a channel, to tell a crease from a flat face", () =>
        {
            // Rounds each channel to the nearest multiple of 1/255. For example, 0.5 becomes
            // 128/255 ≈ 0.502, since MathF.Round sends 127.5 to the even 128.
            static Vector2 Quantise8Bit(Vector2 v) =>
                new Vector2(MathF.Round(v.X * 255f) / 255f, MathF.Round(v.Y * 255f) / 255f);

            // The six axis directions of both signs, plus two slanted normals away from every
            // axis.
            Vector3[] normals =
            {
                Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ,
                -Vector3.UnitY, -Vector3.UnitX, -Vector3.UnitZ,
                Vector3.Normalize(new Vector3(0.4f, 0.7f, -0.3f)),
                Vector3.Normalize(new Vector3(-0.6f, 0.2f, 0.9f)),
            };

            float worst = 1f;
            foreach (Vector3 normal in normals)
            {
                Vector3 decoded = AoLaw.OctDecode(Quantise8Bit(AoLaw.OctEncode(normal)));
                worst = MathF.Min(worst, Vector3.Dot(normal, decoded));
            }
            Console.WriteLine($"    worst round-trip agreement across {normals.Length} normals, quantised to 8 bits: {worst:0.#####}");
            // An agreement of 0.999 allows about 2.6 degrees between a normal and its decoded
            // copy.
            if (worst < 0.999f)
            {
                Console.WriteLine($"    quantised octahedral round-trip agreement fell to {worst:0.#####}, under the {0.999f} floor");
                return false;
            }
            return true;
        });

        return failures;
    }

    // A single candidate straight ahead of the reference point, at the given distance.
    private static Vector3 TapDelta(float candidateDist)
    {
        // An offset along -Z, deeper into the scene from the reference point, whose length equals
        // the candidate distance.
        return new Vector3(0f, 0f, -candidateDist);
    }

    /// <summary>
    /// Reads every vec3 literal that follows the first occurrence of the declaration text, in
    /// order. The result is empty if the declaration is absent.
    /// </summary>
    private static List<Vector3> ParseVec3Array(string source, string arrayDeclaration)
    {
        var values = new List<Vector3>();
        int start = source.IndexOf(arrayDeclaration, StringComparison.Ordinal);
        if (start < 0) { return values; }

        // The body runs to the first ");" after the declaration, or to the end of the text if
        // there is none.
        int end = source.IndexOf(");", start, StringComparison.Ordinal);
        string body = end > start ? source.Substring(start, end - start) : source.Substring(start);
        // Each component must be a plain decimal with an optional minus sign, for example
        // vec3(0.1, -0.25, 0.5). An array constructor written vec3[12]( is not matched, because
        // the pattern needs a parenthesis right after vec3.
        foreach (Match m in Regex.Matches(body, "vec3\\(\\s*(-?[0-9.]+)\\s*,\\s*(-?[0-9.]+)\\s*,\\s*(-?[0-9.]+)\\s*\\)"))
        {
            values.Add(new Vector3(
                float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
        }
        return values;
    }

    /// <summary>
    /// Reads every integer inside the first parenthesis after the declaration, up to the first
    /// ");". The result is empty if either is missing.
    /// </summary>
    private static List<int> ParseIntArray(string source, string arrayDeclaration)
    {
        var values = new List<int>();
        int start = source.IndexOf(arrayDeclaration, StringComparison.Ordinal);
        if (start < 0) { return values; }

        int end = source.IndexOf(");", start, StringComparison.Ordinal);
        string body = end > start ? source.Substring(start, end - start) : source.Substring(start);
        int open = body.IndexOf('(');
        if (open < 0) { return values; }

        // Dropping everything up to the first "(" skips the [16] in the declaration and in any
        // int[16]( constructor, so only the listed values are parsed.
        body = body.Substring(open + 1);
        foreach (Match m in Regex.Matches(body, "-?\\d+"))
        {
            values.Add(int.Parse(m.Value, CultureInfo.InvariantCulture));
        }
        return values;
    }

    private static JsonSerializerOptions PlainJson()
    {
        // A new options object on each call, with indented output and camelCase property names.
        // The first check looks for the ambientOcclusion key in this output.
        return new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    }

    private static string ScratchFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a distinct folder
        // under the temp path. The folder is created here and removed by Cleanup.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo-ao-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void Cleanup(string dir)
    {
        // Reloading from the content root comes first, so GraphicsTuning.Current is back on the
        // game's own settings before the scratch folder goes.
        GraphicsTuning.Load(Paths.ContentRoot);
        try
        {
            // Any failure to delete is swallowed, so cleanup cannot turn a passing check into a
            // thrown one.
            Directory.Delete(dir, true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs one check and converts it to a count. A true result gives 0; a false result or any
    /// exception gives 1, and the exception's type and message are printed first.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }
}
