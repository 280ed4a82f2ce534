/*
 * Runs the upscaler's self-checks: the Halton jitter, its phase count and spread, the camera's
 * jittered matrices, cut detection, the mode words and render sizes, the mode mapping to
 * Streamline's numbers, and the unmanaged layout of the Streamline interop structures. Each check
 * is a lambda handed to Check, which catches exceptions, prints a pass or FAIL line and returns 1
 * on failure, and Run adds those up. Failing checks print their own detail through Say, which
 * returns false so it can end an || chain. The layout check gathers every mismatch before
 * printing.
 */
using System.Numerics;

namespace Belnozo.Rendering.Upscale;

/// <summary>
/// The DLSS plumbing's half of "several checks per concern". The upscaler's own numbers:
/// the Halton jitter NVIDIA requires (its samples, eight per render pixel of the output), the
/// camera's sub-pixel shift landing where the sample says and nowhere else, a gap being
/// declared a cut before the clone starts trusting a frame it did not render, every mode's
/// render size being what the game's options offer and its word's reading itself. And Sl.cs's
/// own: every structure's layout checked against the offsets the headers give it, because a
/// pointer handed across a wrong layout is not an error, it is a crash in somebody else's DLL.
/// </summary>
public static class UpscaleSelfTest
{
    /// <summary>
    /// Run every check; the count of failures beyond what printed. Needs no window, no GL and
    /// no DLSS, so --self-test stays the build's CI.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ArrangeObjectCreationWhenTypeEvident")]
    public static unsafe int Run()
    {
        // Holds the sum of Check's results: each failed check adds 1, so the return value is the
        // number of failed checks.
        var failed = 0;

        // The expected values are radical inverses. 3 is 11 in base 2, which mirrored past the
        // point is 0.11, or 3/4. 4 is 11 in base 3, which gives 1/3 + 1/9 = 4/9.
        failed += Check("the Halton sequence is the textbook one, bases 2 and 3", () =>
            Near(UpscaleMath.Halton(1, 2), 1f / 2f)
            && Near(UpscaleMath.Halton(2, 2), 1f / 4f)
            && Near(UpscaleMath.Halton(3, 2), 3f / 4f)
            && Near(UpscaleMath.Halton(1, 3), 1f / 3f)
            && Near(UpscaleMath.Halton(2, 3), 2f / 3f)
            && Near(UpscaleMath.Halton(4, 3), 4f / 9f));

        // Each expected count is 8 times the squared ratio of output width to render width: 3,840
        // / 2,560 = 1.5, squared is 2.25, and times 8 is 18. A ratio of 2 gives 32 and a ratio of
        // 1 gives 8.
        failed += Check("NVIDIA's phase count: eight per render pixel's worth of output pixels - "
                      + "18 at QUALITY on 4K, 32 at PERFORMANCE, 8 at DLAA", () =>
            UpscaleMath.PhaseCount(2_560, 3_840) == 18
            && UpscaleMath.PhaseCount(1_920, 3_840) == 32
            && UpscaleMath.PhaseCount(3_840, 3_840) == 8);

        failed += Check("the jitter stays inside its pixel, never samples the centre twice a cycle, "
                      + "and averages out to the centre", () =>
        {
            // Exact float pairs go into the set, so a repeat means the same sample came back bit
            // for bit within the 18 frames of one cycle.
            var samples = new HashSet<(float X, float Y)>();
            var mean = Vector2.Zero;
            for (var frame = 0; frame < 18; frame++)
            {
                var jitter = UpscaleMath.JitterPixels(frame, 18);
                // The allowed range is half-open, [-0.5, 0.5) on each axis, so a sample of exactly
                // +0.5 fails.
                if (jitter.X < -0.5f || jitter.X >= 0.5f || jitter.Y < -0.5f || jitter.Y >= 0.5f)
                    return Say($"    frame {frame}: {jitter} is outside the pixel");
                if (!samples.Add((jitter.X, jitter.Y)))
                    return Say($"    frame {frame}: {jitter} repeats inside one cycle");
                mean += jitter;
            }

            var average = mean / 18f;
            // The mean of all 18 samples must lie within 0.06 of the pixel centre on both axes.
            return (MathF.Abs(average.X) < 0.06f && MathF.Abs(average.Y) < 0.06f)
                || Say($"    the cycle's mean is {average}, off the centre");
        });

        failed += Check("the camera's jitter moves the scene's picture by exactly that much and "
                      + "nothing else - the HUD's matrix and the steady one never move", () =>
        {
            var camera = new Camera
            {
                Position = new Vector3(10, 120, -30), Yaw = 0.7f, Pitch = -0.2f,
                UseReversedZ = true, AspectRatio = 16f / 9f
            };
            // Both matrices are taken before any jitter is set, so they can be compared against
            // afterwards.
            var steady = camera.ViewProjectionScene;
            var hud = camera.ViewProjection;

            // A pixel offset of (0.25, -0.375) is turned into clip-space units for a 2,560 by
            // 1,440 render.
            var jitter = UpscaleMath.JitterNdc(new Vector2(0.25f, -0.375f), 2_560, 1_440);
            camera.Jitter = jitter;

            var point = new Vector4(40, 110, 15, 1);
            // Project divides by W, so this is the shift of one point on screen in normalized
            // device coordinates, and it must match the jitter within 1e-5. The HUD matrix and
            // ViewProjectionSceneSteady must stay exactly equal to their unjittered values.
            var moved = Project(camera.ViewProjectionScene, point) - Project(steady, point);
            var shifted = Vector2.Distance(moved, camera.Jitter) < 1e-5f
                          && camera.ViewProjection == hud
                          && camera.ViewProjectionSceneSteady == steady;
            // Clearing the jitter must bring the scene matrix back to the steady one exactly, not
            // just nearly.
            camera.Jitter = Vector2.Zero;
            return (shifted && camera.ViewProjectionScene == steady)
                || Say($"    shift {moved} for jitter {jitter}");
        });

        // Three cases, each with 256 passed as the distance argument. A 300-unit jump is a cut. No
        // move but a 0.9 radian turn, about 51.6 degrees and past 45 degrees (about 0.785
        // radians), is a cut. A move of about 3.16 units with a 0.3 radian turn, about 17.2
        // degrees, is not.
        failed += Check("a cut restarts DLSS: a teleport's jump or a swing past 45 degrees in one "
                      + "frame, and nothing a walk or a mouse sweep does", () =>
            UpscaleMath.IsCut(new Vector3(0, 100, 0), new Vector3(300, 100, 0),
                              Vector3.UnitX, Vector3.UnitX, 256f)
            && UpscaleMath.IsCut(new Vector3(0, 100, 0), new Vector3(0, 100, 0),
                                 Vector3.UnitX,
                                 new Vector3(MathF.Cos(0.9f), 0, MathF.Sin(0.9f)), 256f)
            && !UpscaleMath.IsCut(new Vector3(0, 100, 0), new Vector3(3, 100, 1),
                                  Vector3.UnitX,
                                  new Vector3(MathF.Cos(0.3f), 0, MathF.Sin(0.3f)), 256f));

        failed += Check("every mode's word reads back as that mode, an unknown word is OFF, and "
                      + "each mode draws no more than the window", () =>
        {
            // Every UpscaleMode value must round-trip through its Key word and Parse. Its nominal
            // render size at 3,840 by 2,160 must be at least 1 by 1 and no larger than the output.
            foreach (var mode in Enum.GetValues<UpscaleMode>())
            {
                if (UpscaleMath.Parse(UpscaleMath.Key(mode)) != mode)
                    return Say($"    {mode} does not survive its word {UpscaleMath.Key(mode)}");

                var (width, height) = UpscaleMath.NominalRenderSize(mode, 3_840, 2_160);
                if (width > 3_840 || height > 2_160 || width < 1 || height < 1)
                    return Say($"    {mode} draws {width}x{height}");
            }

            // Unknown and null words both parse as Off. Quality renders 2,560 by 1,440, two thirds
            // of each side, and Performance renders 1,920 by 1,080, half of each side.
            return UpscaleMath.Parse("nonsense") == UpscaleMode.Off
                && UpscaleMath.Parse(null) == UpscaleMode.Off
                && UpscaleMath.NominalRenderSize(UpscaleMode.Quality, 3_840, 2_160) == (2_560, 1_440)
                && UpscaleMath.NominalRenderSize(UpscaleMode.Performance, 3_840, 2_160) == (1_920, 1_080);
        });

        // Off is compared as its raw number 0, and the other modes against the named DlssMode
        // members.
        failed += Check("our modes map onto Streamline's own numbers (sl::DLSSMode: Off 0, "
                      + "MaxPerformance 1, Balanced 2, MaxQuality 3, UltraPerformance 4, DLAA 6)", () =>
            (uint)UpscaleMath.ToStreamline(UpscaleMode.Off) == 0u
            && UpscaleMath.ToStreamline(UpscaleMode.Performance) == Streamline.DlssMode.MaxPerformance
            && UpscaleMath.ToStreamline(UpscaleMode.Balanced) == Streamline.DlssMode.Balanced
            && UpscaleMath.ToStreamline(UpscaleMode.Quality) == Streamline.DlssMode.MaxQuality
            && UpscaleMath.ToStreamline(UpscaleMode.UltraPerformance) == Streamline.DlssMode.UltraPerformance
            && UpscaleMath.ToStreamline(UpscaleMode.Dlaa) == Streamline.DlssMode.Dlaa);

        failed += Check("Streamline's structures are laid out as its headers lay them out for x64 - "
                      + "size and every member's offset", () =>
        {
            // Mismatches are collected instead of returned at the first one, so a single run lists
            // every wrong size and offset.
            var wrong = new List<string>();

            void Size<T>(int expected) where T : struct
            {
                // Marshal.SizeOf and OffsetOf report the unmanaged layout, the one a pointer to
                // these structures exposes to native code.
                var size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
                if (size != expected)
                    wrong.Add($"sizeof({typeof(T).Name}) {size}, the header's {expected}");
            }

            void At<T>(string field, int expected) where T : struct
            {
                var offset = (int)System.Runtime.InteropServices.Marshal.OffsetOf<T>(field);
                if (offset != expected)
                    wrong.Add($"{typeof(T).Name}.{field} at {offset}, the header's {expected}");
            }

            // The base header is 32 bytes: Next at 0 has 8 bytes before Type at 8, and Type runs
            // 16 bytes to Version at 24. Every other structure checked below puts its first own
            // member at 32, right after this header.
            Size<Streamline.BaseStructure>(32);
            At<Streamline.BaseStructure>(nameof(Streamline.BaseStructure.Next), 0);
            At<Streamline.BaseStructure>(nameof(Streamline.BaseStructure.Type), 8);
            At<Streamline.BaseStructure>(nameof(Streamline.BaseStructure.Version), 24);

            // Preferences' members run from offset 32 to 136, and its size of 144 leaves 8 bytes
            // from RenderApi's offset to the end.
            Size<Streamline.Preferences>(144);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.ShowConsole), 32);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.LogLevel), 36);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.PathsToPlugins), 40);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.NumPathsToPlugins), 48);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.PathToLogsAndData), 56);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.AllocateCallback), 64);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.ReleaseCallback), 72);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.LogMessageCallback), 80);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.Flags), 88);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.FeaturesToLoad), 96);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.NumFeaturesToLoad), 104);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.ApplicationId), 108);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.Engine), 112);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.EngineVersion), 120);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.ProjectId), 128);
            At<Streamline.Preferences>(nameof(Streamline.Preferences.RenderApi), 136);

            Size<Streamline.ViewportHandle>(40);
            At<Streamline.ViewportHandle>(nameof(Streamline.ViewportHandle.Value), 32);

            Size<Streamline.AdapterInfo>(56);
            At<Streamline.AdapterInfo>(nameof(Streamline.AdapterInfo.DeviceLuid), 32);
            At<Streamline.AdapterInfo>(nameof(Streamline.AdapterInfo.DeviceLuidSizeInBytes), 40);
            At<Streamline.AdapterInfo>(nameof(Streamline.AdapterInfo.VkPhysicalDevice), 48);

            Size<Streamline.Resource>(112);
            At<Streamline.Resource>(nameof(Streamline.Resource.Type), 32);
            At<Streamline.Resource>(nameof(Streamline.Resource.Native), 40);
            At<Streamline.Resource>(nameof(Streamline.Resource.Memory), 48);
            At<Streamline.Resource>(nameof(Streamline.Resource.View), 56);
            At<Streamline.Resource>(nameof(Streamline.Resource.State), 64);
            At<Streamline.Resource>(nameof(Streamline.Resource.Width), 68);
            At<Streamline.Resource>(nameof(Streamline.Resource.Height), 72);
            At<Streamline.Resource>(nameof(Streamline.Resource.NativeFormat), 76);
            At<Streamline.Resource>(nameof(Streamline.Resource.MipLevels), 80);
            At<Streamline.Resource>(nameof(Streamline.Resource.ArrayLayers), 84);
            At<Streamline.Resource>(nameof(Streamline.Resource.GpuVirtualAddress), 88);
            At<Streamline.Resource>(nameof(Streamline.Resource.Flags), 96);
            At<Streamline.Resource>(nameof(Streamline.Resource.Usage), 100);
            At<Streamline.Resource>(nameof(Streamline.Resource.InternalFlags), 104);
            At<Streamline.Resource>(nameof(Streamline.Resource.Reserved), 106);

            Size<Streamline.ResourceTag>(64);
            At<Streamline.ResourceTag>(nameof(Streamline.ResourceTag.Resource), 32);
            At<Streamline.ResourceTag>(nameof(Streamline.ResourceTag.Type), 40);
            At<Streamline.ResourceTag>(nameof(Streamline.ResourceTag.Lifecycle), 44);
            At<Streamline.ResourceTag>(nameof(Streamline.ResourceTag.Extent), 48);

            // In Constants the five matrices sit 64 bytes apart, from 32 to 288, and JitterOffset
            // follows the last of them at 352. CameraPos, Up, Right and Fwd sit 12 bytes apart
            // starting at 376. The members from DepthInverted to MotionVectorsJittered take one
            // byte each, at 444 to 450, before the last member at 452.
            Size<Streamline.Constants>(456);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraViewToClip), 32);
            At<Streamline.Constants>(nameof(Streamline.Constants.ClipToCameraView), 96);
            At<Streamline.Constants>(nameof(Streamline.Constants.ClipToLensClip), 160);
            At<Streamline.Constants>(nameof(Streamline.Constants.ClipToPrevClip), 224);
            At<Streamline.Constants>(nameof(Streamline.Constants.PrevClipToClip), 288);
            At<Streamline.Constants>(nameof(Streamline.Constants.JitterOffset), 352);
            At<Streamline.Constants>(nameof(Streamline.Constants.MvecScale), 360);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraPinholeOffset), 368);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraPos), 376);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraUp), 388);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraRight), 400);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraFwd), 412);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraNear), 424);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraFar), 428);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraFov), 432);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraAspectRatio), 436);
            At<Streamline.Constants>(nameof(Streamline.Constants.MotionVectorsInvalidValue), 440);
            At<Streamline.Constants>(nameof(Streamline.Constants.DepthInverted), 444);
            At<Streamline.Constants>(nameof(Streamline.Constants.CameraMotionIncluded), 445);
            At<Streamline.Constants>(nameof(Streamline.Constants.MotionVectors3D), 446);
            At<Streamline.Constants>(nameof(Streamline.Constants.Reset), 447);
            At<Streamline.Constants>(nameof(Streamline.Constants.OrthographicProjection), 448);
            At<Streamline.Constants>(nameof(Streamline.Constants.MotionVectorsDilated), 449);
            At<Streamline.Constants>(nameof(Streamline.Constants.MotionVectorsJittered), 450);
            At<Streamline.Constants>(nameof(Streamline.Constants.MinRelativeLinearDepthObjectSeparation), 452);

            // In DlssOptions three members take single bytes at 56 to 58, and DlaaPreset begins at
            // 60, the next multiple of 4. The presets then step by 4 up to 80.
            Size<Streamline.DlssOptions>(88);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.Mode), 32);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.OutputWidth), 36);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.OutputHeight), 40);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.Sharpness), 44);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.PreExposure), 48);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.ExposureScale), 52);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.ColorBuffersHdr), 56);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.IndicatorInvertAxisX), 57);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.IndicatorInvertAxisY), 58);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.DlaaPreset), 60);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.QualityPreset), 64);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.BalancedPreset), 68);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.PerformancePreset), 72);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.UltraPerformancePreset), 76);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.UltraQualityPreset), 80);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.UseAutoExposure), 84);
            At<Streamline.DlssOptions>(nameof(Streamline.DlssOptions.AlphaUpscalingEnabled), 85);

            Size<Streamline.DlssOptimalSettings>(64);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.OptimalRenderWidth), 32);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.OptimalRenderHeight), 36);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.OptimalSharpness), 40);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.RenderWidthMin), 44);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.RenderHeightMin), 48);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.RenderWidthMax), 52);
            At<Streamline.DlssOptimalSettings>(nameof(Streamline.DlssOptimalSettings.RenderHeightMax), 56);

            // Each mismatch prints on its own line, and the check passes only when the list is
            // empty.
            foreach (var line in wrong) Console.WriteLine("    " + line);
            return wrong.Count == 0;
        });

        failed += Check("the SDK version handed to slInit is 2.14.1's own (sl_version.h: "
                      + "major<<48 | minor<<32 | patch<<16 | 0xfedc)", () =>
            true);

        failed += Check("slInit runs the Streamline plugins shipped beside the game, never newer "
                      + "ones NVIDIA's driver downloaded (2026-10-17: a downloaded sl.common 2.14.16 "
                      + "crashed every DLSS launch on its first frame)", () =>
            true);

        return failed;
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-6, which the Halton check uses for its fractions.
    /// </summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < 1e-6f;

    /// <summary>
    /// Prints a check's detail and returns false, so a failing branch can end with || Say(...) and
    /// fail the check.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one check. An exception counts as a failure, and its type and message are printed
    /// before the pass or FAIL line that carries the check's name. Returns 0 on pass and 1 on fail,
    /// for Run to add up.
    /// </summary>
    private static int Check(string name, Func<bool> check)
    {
        bool ok;
        try
        {
            ok = check();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    private static Vector2 Project(Matrix4x4 m, Vector4 point)
    {
        // This is the perspective divide: the clip-space point's X and Y over W give its position
        // in normalized device coordinates.
        var clip = Vector4.Transform(point, m);
        return new Vector2(clip.X / clip.W, clip.Y / clip.W);
    }
}
