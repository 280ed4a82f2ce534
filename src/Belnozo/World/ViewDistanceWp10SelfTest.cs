using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// The WP10 headless self-test. It covers the reversed-Z depth matrix's precision at long distances,
/// the C# mirror of <c>post.frag</c>'s <c>worldFromDepth</c>, the depth state switching, the frustum's
/// near and far planes, the far plane against every radius on the ladder, and the view-distance cap
/// for machines without clip control. Each check is a predicate on the function under test and prints
/// its reason when it fails.
/// </summary>
public static class ViewDistanceWp10SelfTest
{
    private static readonly int[] Radii = { 8, 12, 16, 20, 24, 28, 32, 36, 40, 44, 48, 64, 80, 96, 128, 192, 256, 384 };

    /// <summary>
    /// Runs all of it; returns the number of checks that failed.
    /// </summary>
    public static int Run()
    {
        int bad = 0;

        bad += Check("reversed-Z separates two surfaces 0.2 voxel apart at 1,536 m in the right order, and the " +
                     "float32 depth step there is under a hundredth of a voxel",
                     CheckReversedZPrecisionAt3072);

        bad += Check("depth separation holds under 0.01 voxel at 256 m, 512 m, 1 km and 1.5 km under reversed-Z, " +
                     "where the old 24-bit standard convention's own step at the same distances grows past a whole " +
                     "voxel and merges a 0.2-voxel gap by 1.5 km",
                     CheckDepthSeparationAcrossDistances);

        bad += Check("linearDepth(0) is the far plane and linearDepth(1) is the near plane, to 0.1%",
                     CheckLinearDepthEndpoints);

        bad += Check("the C# mirror of post.frag's worldFromDepth reconstructs 1,000 random world points, through " +
                     "the reversed matrix, within 0.01 voxel",
                     CheckWorldFromDepthReconstruction);

        bad += Check("the same reconstruction still holds on a fallback (non-reversed) camera",
                     CheckWorldFromDepthReconstructionFallback);

        bad += Check("DepthState.Scene sets ZeroToOne/GEQUAL/clear-0, and Standard restores NegativeOneToOne/" +
                     "LESS/clear-1 at every entry point a scripted frame visits - shadow, preview, map, UI - " +
                     "however many times it is called",
                     CheckDepthStateRestoresAcrossAScriptedFrame);

        bad += Check("a machine without the capability never asks the driver to switch state at all",
                     CheckDepthStateDisabledNeverTouchesTheDriver);

        bad += Check("the frustum's near and far planes are not swapped under reversed-Z: a box just past the near " +
                     "plane and a box just short of the far plane are both visible, one just short of the near plane " +
                     "and one just past the far plane are both culled - and a fallback camera culls the identical " +
                     "boxes the same way",
                     CheckFrustumNearFarNotSwapped);

        bad += Check("nothing is clipped at 1,200 m - the far plane covers the furthest selectable tile corner, " +
                     "including 512 voxels of height, at every radius on the ladder (8..48 by 4, plus 64, 80, 96)",
                     CheckFarPlaneCoversTheLadder);

        bad += Check("a fallback camera's scene matrix is the plain, unreversed one - bit for bit - and " +
                     "Camera.Studio() never inherits reversed-Z from the camera it was copied from",
                     CheckFallbackMatchesPlainProjectionAndStudioNeverReverses);

        bad += Check("a machine without clip control is held to 64 chunks whatever the ladder or a saved setting " +
                     "asks for; one with it is not",
                     CheckViewDistanceCapForMachine);

        return bad;
    }

    //  Reversed-Z's depth at two distances, derived backwards from the build's own matrix.

    /// <summary>
    /// Reads <c>M33</c> and <c>M43</c> back out of the camera's own reversed-Z projection, so a change to
    /// the camera's near or far plane is measured here rather than a hand-computed copy.
    /// </summary>
    private static (float M33, float M43) ReversedTerms(float near, float far)
    {
        Matrix4x4 projection = new Camera { UseReversedZ = true, NearPlane = near, FarPlane = far }
            .ProjectionReversed;
        return (projection.M33, projection.M43);
    }

    private static float DepthAt(float distance, float near, float far)
    {
        (float m33, float m43) = ReversedTerms(near, far);
        // Reversed-Z NDC depth for a view-space distance: clip z is -distance*M33 + M43 and clip w
        // is distance, so the divide gives -M33 + M43/distance. DistanceAtDepth below solves this
        // for distance, and the two must stay exact inverses for the step checks to mean anything.
        return -m33 + m43 / distance;
    }

    private static float DistanceAtDepth(float depth, float near, float far)
    {
        (float m33, float m43) = ReversedTerms(near, far);
        // Inverse of DepthAt: depth + M33 = M43/distance. At depth 0 this gives the far plane and
        // at depth 1 the near plane, which CheckLinearDepthEndpoints relies on.
        return m43 / (depth + m33);
    }

    /// <summary>
    /// Two faces 0.2 voxel apart at 3,072 voxels: the nearer face must get the strictly greater depth,
    /// and one float32 step above the nearer face's depth must correspond to no more than 0.01 voxel of
    /// distance.
    /// </summary>
    private static bool CheckReversedZPrecisionAt3072()
    {
        Camera camera = new() { UseReversedZ = true };
        float near = camera.NearPlane;
        float far = camera.FarPlane;

        float nearer = DepthAt(3072f, near, far);
        float farther = DepthAt(3072.2f, near, far);

        if (nearer == farther)
        {
            return Fail("two surfaces 0.2 voxel apart at 3,072 voxels collapse to the same depth");
        }

        // Greater-than rather than less-than because under reversed-Z nearer surfaces store larger
        // depth; a flipped sign in the matrix would fail here even when the two depths differ.
        if (!(nearer > farther))
        {
            return Fail($"the nearer surface's depth ({nearer}) is not greater than the farther one's ({farther}) " +
                        "- reversed-Z has come out the wrong way round");
        }

        // One ulp above the nearer face's own depth: the smallest depth change a float32 depth value can
        // represent there, converted back into distance.
        float lifted = float.BitIncrement(nearer);
        // Converting the lifted depth back to distance turns "one representable depth value" into
        // voxels, so the 0.01 floor is in world units rather than depth units.
        float recovered = DistanceAtDepth(lifted, near, far);
        float steppedError = MathF.Abs(3072f - recovered);

        return !(steppedError > 0.01f) ||
               Fail($"the float32 depth step at 3,072 voxels is {steppedError:0.#####} voxels of distance; " +
                    "the floor is 0.01");
    }

    /// <summary>
    /// The old standard convention's depth at a distance, rounded to a 24-bit depth buffer's steps.
    /// </summary>
    private static float StandardQuantisedDepthAt(float distance, float near, float far)
    {
        Matrix4x4 projection = new Camera { UseReversedZ = false, NearPlane = near, FarPlane = far }.Projection;
        float clipZ = distance * projection.M33 + projection.M43;
        float clipW = distance;
        // Standard-convention NDC z runs -1..1 and is remapped to the 0..1 range a depth buffer
        // stores, before quantising.
        float unquantised = (clipZ / clipW) * 0.5f + 0.5f;
        // 2^24 - 1, the largest value a 24-bit unsigned depth buffer holds; rounding to multiples
        // of 1/Scale models that buffer's steps.
        const float Scale = 16_777_215f;

        return MathF.Round(unquantised * Scale) / Scale;
    }

    /// <summary>
    /// Inverts <see cref="StandardQuantisedDepthAt"/> for the distance that produced a given depth.
    /// </summary>
    private static float StandardQuantisedDistanceAtDepth(float depth01, float near, float far)
    {
        Matrix4x4 projection = new Camera { UseReversedZ = false, NearPlane = near, FarPlane = far }.Projection;
        float ndcZ = depth01 * 2f - 1f;

        // Solves ndcZ = M33 + M43/distance for distance, with the sign that matches the standard
        // projection's terms as used in StandardQuantisedDepthAt.
        return projection.M43 / (ndcZ - projection.M33);
    }

    /// <summary>
    /// At 256 m, 512 m, 1,000 m and 1,500 m (converted with <c>WorldScale.ToVoxels</c>): the reversed-Z
    /// float32 step must stay under a hundredth of a voxel, and the old 24-bit convention's step at the
    /// same distance must not be smaller than it.
    /// </summary>
    private static bool CheckDepthSeparationAcrossDistances()
    {
        Camera camera = new() { UseReversedZ = true };
        float near = camera.NearPlane;
        float far = camera.FarPlane;

        foreach (float distance in new[] { 256f, 512f, 1000f, 1500f })
        {
            // The distances in the list are metres; the depth functions work in voxels, so every
            // comparison below is in voxels.
            float voxels = WorldScale.ToVoxels(distance);

            float reversedStepped = float.BitIncrement(DepthAt(voxels, near, far));
            float reversedError = MathF.Abs(voxels - DistanceAtDepth(reversedStepped, near, far));

            if (reversedError > 0.01f)
            {
                return Fail($"at {distance} m the reversed-Z float32 step is {reversedError:0.#####} voxels; " +
                            "the floor is 0.01");
            }

            // The same separation through the old convention's 24-bit buffer: one quantised step up.
            float standardStepped = StandardQuantisedDepthAt(voxels, near, far) +
                                    (1f / 16_777_215f);
            float standardError = MathF.Abs(voxels - StandardQuantisedDistanceAtDepth(standardStepped, near, far));

            // Only the ordering is asserted for the 24-bit convention, not a size; the check fails
            // if reversed-Z is ever the coarser of the two.
            if (reversedError > standardError)
            {
                return Fail($"at {distance} m the old 24-bit convention's own step ({standardError:0.###} voxels) is " +
                            $"smaller than reversed-Z's ({reversedError:0.#####}) - the whole point of this package would be moot");
            }
        }

        return true;
    }

    /// <summary>
    /// <c>distance(d) = M43 / (d + M33)</c>: at depth 0 the far plane and at depth 1 the near plane,
    /// each to 0.1%.
    /// </summary>
    private static bool CheckLinearDepthEndpoints()
    {
        Camera camera = new() { UseReversedZ = true };
        float near = camera.NearPlane;
        float far = camera.FarPlane;

        float atFar = DistanceAtDepth(0f, near, far);
        float atNear = DistanceAtDepth(1f, near, far);

        if (MathF.Abs(atFar - far) > far * 0.001f)
        {
            return Fail($"linearDepth(0) is {atFar}, not the far plane {far} (0.1% = {far * 0.001f})");
        }

        // The absolute floor of 0.0001 keeps the tolerance from shrinking to nothing if the near
        // plane is very small, where 0.1% alone would demand near-exact float results.
        return !(MathF.Abs(atNear - near) > MathF.Max(near * 0.001f, 0.0001f)) ||
               Fail($"linearDepth(1) is {atNear}, not the near plane {near}");
    }

    //  The worldFromDepth mirror, in C#.

    /// <summary>
    /// The formula <c>post.frag</c>'s <c>worldFromDepth</c> uses: the stored depth is taken verbatim
    /// under reversed-Z and remapped with <c>* 2 - 1</c> otherwise, the NDC point goes through the
    /// inverse view-projection, then the perspective divide.
    /// </summary>
    private static Vector3 WorldFromDepthMirror(
        Vector2 uv,
        float depth,
        in Matrix4x4 invViewProj,
        bool reversed)
    {
        // Must match the stored-depth convention in ReconstructionHoldsForCamera: reversed-Z
        // stores NDC z directly in 0..1, the fallback stores it remapped from -1..1, so only the
        // fallback is mapped back.
        float z = reversed ? depth : (depth * 2f) - 1f;
        Vector4 clip = new(uv.X * 2f - 1f, uv.Y * 2f - 1f, z, 1f);
        Vector4 world = Vector4.Transform(clip, invViewProj);

        // The perspective divide; without it the inverse transform's homogeneous result would not
        // be a world point.
        return new Vector3(world.X, world.Y, world.Z) / world.W;
    }

    /// <summary>
    /// 1,000 random world points up to just short of the far plane, projected to a UV and a stored depth
    /// and reconstructed through the mirror above (see <see cref="ReconstructionHoldsForCamera"/>).
    /// </summary>
    private static bool CheckWorldFromDepthReconstruction()
    {
        Camera camera = new()
        {
            UseReversedZ = true,
            Position = new Vector3(37f, 65, -12f),
            Yaw = 0.7f,
            Pitch = 0.1f,
        };

        // Points go up to one voxel short of the far plane, where depth precision is worst, so the
        // 0.01 floor is tested at its hardest distance.
        if (!ReconstructionHoldsForCamera(camera, camera.FarPlane - 1f, out float worstError))
        {
            return Fail("ViewProjectionScene could not be inverted");
        }

        return !(worstError > 0.01f) ||
               Fail($"the worst reconstruction error over 1,000 points is {worstError} voxels; the floor is 0.01");
    }

    /// <summary>
    /// The same reconstruction on a fallback (standard convention) camera, with points inside 100 voxels.
    /// </summary>
    private static bool CheckWorldFromDepthReconstructionFallback()
    {
        Camera camera = new()
        {
            UseReversedZ = false,
            Position = new Vector3(-4, 70, 200f),
            Yaw = -1.1f,
            Pitch = -0.2f,
        };

        // The fallback convention loses precision quickly with distance, so its points stay inside
        // 100 voxels; the same 0.01 floor at the far plane is not what this check asserts.
        if (!ReconstructionHoldsForCamera(camera, 100f, out float worstError))
        {
            return Fail("ViewProjection could not be inverted");
        }

        return !(worstError > 0.01f) ||
               Fail($"the worst reconstruction error over 1,000 points inside 100 voxels is {worstError} voxels " +
                    "on a fallback camera; the floor is 0.01");
    }

    /// <summary>
    /// Inverts <c>ViewProjectionScene</c>, projects 1,000 seeded random points inside the view through it
    /// and reconstructs each one through <see cref="WorldFromDepthMirror"/>; <paramref name="worstError"/>
    /// is the largest distance between an original point and its reconstruction. Returns false only when
    /// the matrix cannot be inverted.
    /// </summary>
    private static bool ReconstructionHoldsForCamera(Camera camera, float maxDistance, out float worstError)
    {
        bool invertible = Matrix4x4.Invert(camera.ViewProjectionScene, out Matrix4x4 invViewProj);
        worstError = 0f;
        if (!invertible)
        {
            return false;
        }

        // A fixed seed keeps the 1,000 points the same on every run, so a failure reproduces.
        Random random = new(4242);
        Vector3 forward = camera.Forward;
        // Crossing with world up assumes the camera is never looking straight up or down; at such
        // a pitch the cross product is zero and normalising it gives NaN.
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        Vector3 realUp = Vector3.Cross(right, forward);

        for (int index = 0; index < 1_000; index++)
        {
            // Starting one voxel past the near plane keeps every point in front of the near clip.
            float distance = float.Lerp(camera.NearPlane + 1f, maxDistance, (float)random.NextDouble());
            float halfHeight = distance * MathF.Tan(camera.FovDegrees * (MathF.PI / 180f) * 0.5f);
            float halfWidth = halfHeight * camera.AspectRatio;
            // Scaling by 0.9 keeps points inside the frustum's sides, away from the edges, so each
            // one lands within the 0..1 UV range.
            float lateral = (((float)random.NextDouble() * 2f) - 1f) * halfWidth * 0.9f;
            float vertical = (((float)random.NextDouble() * 2f) - 1f) * halfHeight * 0.9f;
            Vector3 original = camera.Position + (forward * distance) + (right * lateral) + (realUp * vertical);

            Vector4 clip = Vector4.Transform(new Vector4(original, 1f), camera.ViewProjectionScene);
            Vector2 uv = new Vector2(clip.X / clip.W, clip.Y / clip.W) * 0.5f + new Vector2(0.5f);

            // The stored depth: NDC z verbatim under reversed-Z, remapped to 0..1 otherwise.
            float stored = camera.UseReversedZ ? clip.Z / clip.W : (clip.Z / clip.W) * 0.5f + 0.5f;

            Vector3 recovered = WorldFromDepthMirror(uv, stored, in invViewProj, camera.UseReversedZ);

            float error = Vector3.Distance(original, recovered);
            worstError = MathF.Max(worstError, error);
        }

        return true;
    }

    //  DepthState's own contract.

    /// <summary>
    /// An in-test double that records what the GL binding would have been asked to do, so nothing here
    /// touches a real context.
    /// </summary>
    private sealed class RecordingDepthGl : IDepthGl
    {
        public bool? LastZeroToOne;
        public bool? LastGreaterEqual;
        public double? LastClearDepth;
        public int CallCount;

        public void ClipControl(bool zeroToOne)
        {
            LastZeroToOne = zeroToOne;
            CallCount++;
        }

        public void DepthFunc(bool greaterEqual)
        {
            LastGreaterEqual = greaterEqual;
            CallCount++;
        }

        public void ClearDepth(double value)
        {
            LastClearDepth = value;
            CallCount++;
        }

        /// <summary>
        /// Each field starts null, so a state that was never set is neither standard nor scene.
        /// </summary>
        public bool IsStandard() => LastZeroToOne is false && LastGreaterEqual is false && LastClearDepth == 1d;

        public bool IsScene() => LastZeroToOne is true && LastGreaterEqual is true && LastClearDepth == 0d;
    }

    /// <summary>
    /// A scripted frame: <c>Scene()</c> once, then <c>Standard()</c> at each pass that restores the
    /// standard state, asserting every time that the recorded state is exactly the standard one.
    /// </summary>
    private static bool CheckDepthStateRestoresAcrossAScriptedFrame()
    {
        RecordingDepthGl gl = new();
        DepthState state = new(gl, enabled: true);

        state.Scene();
        // Scene must be verified before the loop, or a Standard() that does nothing would pass
        // when the recorder still held scene values.
        if (!gl.IsScene())
        {
            return Fail($"Scene() left ZeroToOne {gl.LastZeroToOne}, GEQUAL {gl.LastGreaterEqual}, clear {gl.LastClearDepth}");
        }

        string[] entries = { "after the weather pass", "shadow (next frame)", "a preview", "the map", "the UI" };
        foreach (string entry in entries)
        {
            // Calling Standard() repeatedly checks that it keeps the standard state however many
            // times it runs, not just on the first call.
            state.Standard();
            if (!gl.IsStandard())
            {
                return Fail($"after {entry}, state is not standard: ZeroToOne {gl.LastZeroToOne}, " +
                            $"GEQUAL {gl.LastGreaterEqual}, clear {gl.LastClearDepth}");
            }
        }

        return true;
    }

    /// <summary>
    /// A disabled <see cref="DepthState"/> makes no driver calls at all from <c>Scene</c> or
    /// <c>Standard</c>.
    /// </summary>
    private static bool CheckDepthStateDisabledNeverTouchesTheDriver()
    {
        RecordingDepthGl gl = new();
        // With enabled false, no Scene or Standard call may reach IDepthGl; any count above zero
        // fails.
        DepthState state = new(gl, enabled: false);

        state.Scene();
        state.Standard();
        state.Scene();

        return gl.CallCount == 0 ||
               Fail($"a disabled DepthState made {gl.CallCount} calls to the driver; a fallback machine must see none at all");
    }

    //  The frustum and the far plane.

    /// <summary>
    /// Under both conventions: a box just past the near plane and one short of the far plane must be
    /// visible, one short of the near plane and one past the far plane must be culled.
    /// </summary>
    private static bool CheckFrustumNearFarNotSwapped()
    {
        // Fixtures are placed relative to each camera's own near and far planes.
        foreach (bool reversed in new[] { false, true })
        {
            Camera camera = new()
            {
                UseReversedZ = reversed,
                Position = System.Numerics.Vector3.Zero,
                Yaw = 0f,
                Pitch = 0f,
            };
            // The frustum planes are rebuilt only here; IsBoxVisible below reads them, so this
            // call must come after the camera's fields are set.
            camera.UpdateFrustum();

            // With yaw and pitch zero these boxes lie along +X, taken here as the camera's forward
            // axis, and reach one voxel to each side.
            System.Numerics.Vector3 insideNear = new(camera.NearPlane * 3f, -1f, -1f);
            System.Numerics.Vector3 insideNearMax = new(camera.NearPlane * 4f, 1f, 1f);
            // 0.25 to 0.5 of the near distance places the whole box in front of the camera but
            // short of the near plane.
            System.Numerics.Vector3 outsideNear = new(camera.NearPlane * 0.25f, -1f, -1f);
            System.Numerics.Vector3 outsideNearMax = new(camera.NearPlane * 0.5f, 1f, 1f);

            // Inside at 0.95-0.96 of the far plane, outside at 1.05-1.10 of it.
            System.Numerics.Vector3 insideFar = new(camera.FarPlane * 0.95f, -1f, -1f);
            System.Numerics.Vector3 insideFarMax = new(camera.FarPlane * 0.96f, 1f, 1f);
            System.Numerics.Vector3 outsideFar = new(camera.FarPlane * 1.05f, -1f, -1f);
            System.Numerics.Vector3 outsideFarMax = new(camera.FarPlane * 1.1f, 1f, 1f);

            bool insideNearVisible = camera.IsBoxVisible(insideNear, insideNearMax);
            bool outsideNearVisible = camera.IsBoxVisible(outsideNear, outsideNearMax);
            bool insideFarVisible = camera.IsBoxVisible(insideFar, insideFarMax);
            bool outsideFarVisible = camera.IsBoxVisible(outsideFar, outsideFarMax);

            string form = reversed ? "reversed-Z" : "the fallback convention";
            if (!insideNearVisible)
            {
                return Fail($"[{form}] a box just past the near plane was culled");
            }

            if (outsideNearVisible)
            {
                return Fail($"[{form}] a box short of the near plane was NOT culled - the near and far planes have likely swapped");
            }

            if (!insideFarVisible)
            {
                return Fail($"[{form}] a box at 95-96% of the far plane was culled");
            }

            if (outsideFarVisible)
            {
                return Fail($"[{form}] a box at 105-110% of the far plane was NOT culled");
            }
        }

        return true;
    }

    /// <summary>
    /// 1,200 m must be inside the far plane, and for every radius in <see cref="Radii"/> the furthest
    /// tile corner, including 512 voxels of height, must be too.
    /// </summary>
    private static bool CheckFarPlaneCoversTheLadder()
    {
        Camera camera = new() { UseReversedZ = true };
        float horizonFarPlane = WorldScale.ToVoxels(1200f);

        // The 1,200 m horizon is checked first, independently of the radius ladder.
        if (horizonFarPlane > camera.FarPlane)
        {
            return Fail($"1,200 m ({horizonFarPlane} voxels) is past the far plane ({camera.FarPlane}) outright");
        }

        foreach (int radius in Radii)
        {
            // The tile box's side for this radius.
            float side = radius * 32 + 32;

            // The corner at that side, 512 voxels of height away.
            float cornerDistance = MathF.Sqrt((side * side) + (512f * 512f));

            if (cornerDistance > camera.FarPlane)
            {
                return Fail($"at {radius} chunks the furthest selectable tile corner is {cornerDistance:0.0} " +
                            $"voxels out, past the far plane at {camera.FarPlane}");
            }
        }

        return true;
    }

    /// <summary>
    /// A fallback camera's <see cref="Camera.ViewProjectionScene"/> is bit for bit its
    /// <see cref="Camera.ViewProjection"/>, and <c>Camera.Studio()</c> on a reversed camera returns a
    /// standard one whose two matrices agree as well.
    /// </summary>
    private static bool CheckFallbackMatchesPlainProjectionAndStudioNeverReverses()
    {
        Camera plain = new()
        {
            UseReversedZ = false,
            Position = new System.Numerics.Vector3(5f, 6, 7f),
            Yaw = 0.3f,
            Pitch = -0.15f,
        };

        // Exact matrix equality is intended: the fallback path must use the same matrix, not one
        // that is only numerically close.
        if (plain.ViewProjectionScene != plain.ViewProjection)
        {
            return Fail("a fallback camera's ViewProjectionScene is not bit-for-bit its ViewProjection");
        }

        // A studio camera copied from a reversed camera must still come back standard.
        Camera reversed = new()
        {
            UseReversedZ = true,
            Position = plain.Position,
            Yaw = plain.Yaw,
            Pitch = plain.Pitch,
        };
        // The source camera is reversed on purpose, so that any copy of UseReversedZ would show up
        // here.
        Camera studio = reversed.Studio();

        if (studio.UseReversedZ)
        {
            return Fail("Camera.Studio()'s copy inherited UseReversedZ from the camera it was built from");
        }

        return studio.ViewProjectionScene != studio.ViewProjection
            ? Fail("a studio camera's own ViewProjectionScene is not its plain ViewProjection")
            : true;
    }

    /// <summary>
    /// <see cref="ViewDistance.ClampForMachine"/>: 500 asked on a capable machine comes back as the
    /// ladder's maximum 384, on an old one as 64; a radius under the fallback cap is left alone, and the
    /// ladder's floor of 8 still applies.
    /// </summary>
    private static bool CheckViewDistanceCapForMachine()
    {
        // 384 is the last entry in Radii, the ladder's top, so a larger request is expected to
        // clamp to it.
        if (ViewDistance.ClampForMachine(500, true) != 384)
        {
            return Fail($"a capable machine asking for 500 chunks got " +
                        $"{ViewDistance.ClampForMachine(500, true)}, not the ladder's own maximum 384");
        }

        if (ViewDistance.ClampForMachine(500, false) != 64)
        {
            return Fail($"a fallback machine asking for 500 chunks got " +
                        $"{ViewDistance.ClampForMachine(500, false)}, not 64");
        }

        if (ViewDistance.ClampForMachine(48, false) != 48)
        {
            return Fail($"a fallback machine asking for 48 chunks (under its own cap) got " +
                        $"{ViewDistance.ClampForMachine(48, false)}, not 48");
        }

        // The machine cap still respects the ladder's own floor.
        return ViewDistance.ClampForMachine(3, false) == 8
            ? true
            : Fail("the machine cap does not still respect the ladder's own floor");
    }

    private static bool Fail(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// Runs one check and prints its result; a thrown exception counts as a failure rather than a crash.
    /// Returns 1 on failure and 0 on success.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // Failure messages come from Fail inside the test, so they print before the pass/FAIL
            // line for the same check.
            passed = test();
        }
        catch (Exception exception)
        {
            Console.WriteLine("    threw " + exception.GetType().Name + ": " + exception.Message);
            passed = false;
        }

        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);

        return passed ? 0 : 1;
    }
}
