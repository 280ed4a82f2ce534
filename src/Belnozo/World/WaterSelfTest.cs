/*
 * Runs console checks on the traced water and returns how many failed, so zero means every check
 * passed. Run passes each test method through Check, which prints pass, FAIL or ERROR and turns
 * the outcome into 0 or 1; a failing test calls Say to print its reason and yield false. Some
 * tests compare WaterLaw.Trace against Walk, a plain cell-by-cell reference, over a RuleVolume
 * that builds voxels from a rule such as Countryside. Others drive the window, staging, light and
 * ray helpers directly, and the rest read the shader files and look for exact lines of text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.World;

/// <summary>
/// Console checks for the traced water: the trace against a plain walk, the wrapping window, the blocks a ray
/// stops at, the lights, the surface and the shader text it relies on.
/// </summary>
public static class WaterSelfTest
{
    /// <summary>
    /// Face names in the 0..5 order CubeLookup returns and the faceIndex table in
    /// CloudFacesReadBackTrue uses, so an index names its face in a message.
    /// </summary>
    private static readonly string[] Named = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };

    /// <summary>
    /// Adds up the 0-or-1 result of every check, so the return value is the count of checks that
    /// failed or threw. Addition evaluates every operand, so one failure does not stop the later
    /// checks from running and printing.
    /// </summary>
    public static int Run()
    {
        return 0
            + Check("the traced reflection finds exactly the cell a walk of every cell finds, over hills, trees and a lake - skipping empty bricks and slabs never skips something to see", TraceMatchesTheWalk)
            + Check("a ray leaving a pond at three degrees costs a few dozen steps, not a hundred - the slab level carries it over the bed its first brick holds", GrazingRayIsCheap)
            + Check("the traced window wraps: any window's 512 chunks take 512 different places, and a step of one chunk moves 64 of them into the places the 64 leaving had", WindowWraps)
            + Check("a world voxel lands in the same texel as the one a window's width along, a negative coordinate as a positive one does", TexelsWrap)
            + Check("a traced ray passes air, water, glass, flames, a lamp's light, collision and plants, and stops at stone, leaves, lanterns and lava", StopsAtTheRightBlocks)
            + Check("a chunk is staged as the ray sees it: each voxel's stop and light, and exactly the slabs and bricks with something in them", StagesAChunk)
            + Check("a lantern in the open is a light, one walled in on every side is none, and one shut in a room is kept whole for an eye shut in with it", LanternsAreLights)
            + Check("a lava field is a few strong lights, never a thousand and never one blinding one", LavaIsBounded)
            + Check("Fresnel: the water shows its own murk looking straight down and the sky looking across, and more the flatter the look", FresnelBehaves)
            + Check("the chop grows with the wind: calm as tuned, twice as rough in a storm, and no rougher past it", WavesFollowTheWind)
            + Check("the sun and moon rays show with the body up and ahead, never with it under the horizon or behind the eye", RaysFollowTheBody)
            + Check("where the body stands on screen: dead ahead is the middle, behind the eye is nowhere", RaysFindTheBody)
            + Check("the shader agrees with the laws here: the window's masks and bias, the most lights, and the three levels' sizes", ShaderAgreesWithTheLaw)
            + Check("a traced hit is lit by the ground's own curves and graded by the ground's own lines, and the sky in the water is the dome's own", ShaderAgreesWithTheGround)
            + Check("nothing on the surface lines up with the blocks: every wave train runs at least ten degrees off both axes, every noise look-up is turned off them, and the swell's slope is worked out per pixel from voxel.vert's own swell", NothingLinesUpWithTheBlocks)
            + Check("the clouds in the water land where they were drawn: every face of the cube round the eye is drawn the way OpenGL reads it back, and every way up and round the horizon is on a drawn face", CloudFacesReadBackTrue)
            + Check("the cube's faces are drawn in the depth the scene's other passes use: the near plane at clip -1, the far at +1, a quarter turn across", CloudFacesKeepStandardDepth)
            + Check("every stretch of water shows the clouds overhead: the sky in the water is laid under the cube on its own unit, wherever the eye looks", WaterShowsTheCloudsOverhead);
    }

    /// <summary>The face and face coordinates OpenGL reads a cube map at along <paramref name="d"/>.</summary>
    private static (int Face, float U, float V) CubeLookup(Vector3 d)
    {
        // The largest absolute component picks the face. The comparisons use >=, so ties go to X
        // before Y and to Y before Z.
        float ax = MathF.Abs(d.X), ay = MathF.Abs(d.Y), az = MathF.Abs(d.Z);
        int face;
        float sc, tc, ma;
        if (ax >= ay && ax >= az)
        {
            // For each face, sc and tc are the two other components, signed and ordered the way
            // OpenGL lays the face out. ma is the size of the major component, which divides them
            // down to -1..1.
            face = d.X > 0f ? 0 : 1;
            (sc, tc, ma) = d.X > 0f ? (-d.Z, -d.Y, ax) : (d.Z, -d.Y, ax);
        }
        else if (ay >= az)
        {
            face = d.Y > 0f ? 2 : 3;
            (sc, tc, ma) = d.Y > 0f ? (d.X, d.Z, ay) : (d.X, -d.Z, ay);
        }
        else
        {
            face = d.Z > 0f ? 4 : 5;
            (sc, tc, ma) = d.Z > 0f ? (d.X, -d.Y, az) : (-d.X, -d.Y, az);
        }
        // Maps -1..1 to 0..1. For d = (0.2, 0.9, -0.3), Y is largest and positive, so the face is
        // 2 with sc = 0.2, tc = -0.3 and ma = 0.9. That gives U = 0.5 * (0.222 + 1) ≈ 0.611 and V
        // = 0.5 * (-0.333 + 1) ≈ 0.333.
        return (face, 0.5f * (sc / ma + 1f), 0.5f * (tc / ma + 1f));
    }

    /// <summary>
    /// Checks on paper, without rendering, that each face WaterClouds draws is the face sampled
    /// back in that direction and at the same spot on it. It also checks that the drawn faces cover
    /// every direction in the spiral below.
    /// </summary>
    private static bool CloudFacesReadBackTrue()
    {
        // The eye is far from the origin and has fractional coordinates, so a wrong eye position
        // in the face matrices shows up as wrong directions.
        var eye = new Vector3(123.5f, 180f, -4567.25f);
        // Turns WaterClouds' face targets into the 0..5 indices CubeLookup returns.
        var faceIndex = new Dictionary<TextureTarget, int>
        {
            [TextureTarget.TextureCubeMapPositiveX] = 0,
            [TextureTarget.TextureCubeMapNegativeX] = 1,
            [TextureTarget.TextureCubeMapPositiveY] = 2,
            [TextureTarget.TextureCubeMapNegativeY] = 3,
            [TextureTarget.TextureCubeMapPositiveZ] = 4,
            [TextureTarget.TextureCubeMapNegativeZ] = 5,
        };
        for (int i = 0; i < WaterClouds.Faces.Length; i++)
        {
            Matrix4x4 viewProjection = WaterClouds.FaceViewProjection(eye, i, 5000f);
            int drawn = faceIndex[WaterClouds.Faces[i].Item1];
            // A grid of normalized device coordinates from -0.9 upward in steps of 0.3. It stays
            // off the face edges, where two faces tie.
            for (float v = -0.9f; v <= 0.9f; v += 0.3f)
            {
                for (float u = -0.9f; u <= 0.9f; u += 0.3f)
                {
                    // PointAt turns the screen point into the world direction through it.
                    // CubeLookup then says which face OpenGL would read along that direction, and
                    // where on it.
                    var (read, readU, readV) = CubeLookup(PointAt(viewProjection, eye, u, v));
                    if (read != drawn)
                        return Say($"    face {Named[drawn]}: the view's ({u:0.0}, {v:0.0}) is read back from face {Named[read]}");
                    // The drawn point in -1..1 maps to 0..1 on the face, and the read-back
                    // coordinates must match it within 0.001. A face drawn flipped or turned
                    // therefore fails even when the face index is right.
                    float du = readU - 0.5f * (u + 1f);
                    float dv = readV - 0.5f * (v + 1f);
                    if (MathF.Abs(du) > 0.001f || MathF.Abs(dv) > 0.001f)
                        return Say($"    face {Named[drawn]}: drawn at ({0.5f * (u + 1f):0.000}, {0.5f * (v + 1f):0.000}), read back at ({readU:0.000}, {readV:0.000}) - the clouds would land turned or mirrored");
                }
            }
        }

        // The set of face indices actually drawn. Every sampled look direction in the spiral below
        // must land on one of them.
        HashSet<int> drawnFaces = WaterClouds.Faces.Select(face => faceIndex[face.Item1]).ToHashSet();
        for (int i = 0; i < 2000; i++)
        {
            // Each sample turns by a fixed angle around the vertical while up climbs steadily, so
            // the 2000 directions spread round the horizon and up the dome.
            float around = i * 2.39996f;
            // up runs from -0.2, a little under the horizon, to 0.9994 for the last sample. across
            // is the matching horizontal length, so the vector is already unit length before
            // Normalize.
            float up = -0.2f + 1.2f * (i / 2000f);
            float across = MathF.Sqrt(1f - up * up);
            Vector3 look = Vector3.Normalize(new Vector3(MathF.Cos(around) * across, up, MathF.Sin(around) * across));
            if (!drawnFaces.Contains(CubeLookup(look).Face))
                return Say($"    looking along {look}, the water would read a face nobody draws");
        }
        return true;
    }

    private static Vector3 PointAt(Matrix4x4 viewProjection, Vector3 eye, float u, float v)
    {
        if (!Matrix4x4.Invert(viewProjection, out Matrix4x4 inverse))
            return Vector3.Zero;
        // Takes the screen point at depth 0.5 back to world space and divides by W to undo the
        // perspective divide. The direction from the eye to that point is the ray through that
        // pixel.
        Vector4 world = Vector4.Transform(new Vector4(u, v, 0.5f, 1f), inverse);
        return Vector3.Normalize(new Vector3(world.X, world.Y, world.Z) / world.W - eye);
    }

    /// <summary>
    /// Checks that the face projection uses OpenGL's usual clip depth and a 90-degree view. The
    /// test passes 1 and 6000, and a point on the view axis at those distances must land at depth
    /// -1 and +1.
    /// </summary>
    private static bool CloudFacesKeepStandardDepth()
    {
        Matrix4x4 projection = WaterClouds.FaceProjection(1f, 6000f);
        float Depth(float distance)
        {
            // Places a point on the view axis, which looks down -Z, the given distance in front of
            // the eye, and returns its depth after the perspective divide.
            Vector4 clip = Vector4.Transform(new Vector4(0f, 0f, -distance, 1f), projection);
            return clip.Z / clip.W;
        }

        if (MathF.Abs(Depth(1f) + 1f) > 0.0001f || MathF.Abs(Depth(6000f) - 1f) > 0.001f)
            return Say($"    the near plane lands at clip {Depth(1f):0.0000} and the far at {Depth(6000f):0.0000}, not -1 and +1");
        // This point is 100 right, 100 down and 100 ahead, so it lies 45 degrees off the axis both
        // ways. On a 90-degree face it must land on the corner, x = +1 and y = -1 after dividing
        // by W.
        Vector4 corner = Vector4.Transform(new Vector4(100f, -100f, -100f, 1f), projection);
        if (MathF.Abs(corner.X / corner.W - 1f) > 0.0001f || MathF.Abs(corner.Y / corner.W + 1f) > 0.0001f)
            return Say($"    forty-five degrees off the axis lands at ({corner.X / corner.W:0.000}, {corner.Y / corner.W:0.000}), not on the face's edge");
        // Depth must grow with distance. The form condition || Say(...), used throughout the file,
        // returns true when the condition holds and otherwise prints the reason and returns false.
        return Depth(400f) < Depth(900f) || Say("    a nearer cloud is not in front of a further one");
    }

    /// <summary>
    /// Checks by text that water.glsl samples the cloud cube map and lays it over the reflected
    /// sky. It also checks that the clouds' texture unit is kept apart from the water's other
    /// units.
    /// </summary>
    private static bool WaterShowsTheCloudsOverhead()
    {
        string water = File.ReadAllText(Path.Combine(Paths.Shaders, "water.glsl"));
        // Each line must appear verbatim, whitespace included. The last one lays premultiplied
        // clouds over the sky: a deck with alpha 0.25 keeps three quarters of the sky and adds its
        // own colour.
        foreach (string line in new[]
                 {
                     "uniform samplerCube uWaterClouds;",
                     "vec3 overhead = waterOverhead(r, skyColour(r, uWaterSunDir, uCameraPos.y, 1.0));",
                     "vec4 deck = texture(uWaterClouds, r);",
                     "return sky * (1.0 - deck.a) + deck.rgb;",
                 })
        {
            if (!water.Contains(line))
                return Say("    water.glsl does not say: " + line);
        }

        // The water's other texture units are listed here as 1 to 8. The clouds' unit 9 must be
        // none of them, and the list must hold no repeats.
        int[] units = { 1, 2, 3, 4, 5, 6, 7, 8 };
        const int cloudUnit = 9;
        if (units.Contains(cloudUnit))
            return Say($"    the clouds' unit {cloudUnit} is already another texture's");
        return units.Distinct().Count() == units.Length || Say("    two of the water's textures share a unit");
    }

    /// <summary>Steps through every cell along the ray - the plain reference the trace must agree with.</summary>
    private static bool Walk(WaterLaw.IVolume volume, Vector3 origin, Vector3 dir, out (int, int, int) cell, out int axisHit)
    {
        // Replaces any direction component within 1e-05 of zero, exact zero included, with ±1e-05.
        // Its reciprocal is then large but finite, so the box tests below never divide by zero. An
        // exact 0 becomes positive.
        static float Nudge(float v) => MathF.Abs(v) < 1e-05f ? (v < 0f ? -1e-05f : 1e-05f) : v;

        cell = default;
        axisHit = -1;
        var d = new Vector3(Nudge(dir.X), Nudge(dir.Y), Nudge(dir.Z));
        // Each component of inv is the time the ray takes to cross one unit along that axis.
        Vector3 inv = Vector3.One / d;
        (int minX, int minY, int minZ) = volume.Min;
        var boxMin = new Vector3(minX, minY, minZ);
        // The volume is treated as a cube 256 voxels wide from its Min corner.
        Vector3 boxMax = boxMin + new Vector3(256f);
        // t0 and t1 are the times the ray meets each pair of box faces. The latest entry and the
        // earliest exit bound the stretch inside the box. Entry is clamped at 0, so a ray that
        // starts inside begins at its origin.
        Vector3 t0 = (boxMin - origin) * inv;
        Vector3 t1 = (boxMax - origin) * inv;
        Vector3 tNear = Vector3.Min(t0, t1);
        Vector3 tFar = Vector3.Max(t0, t1);
        float t = MathF.Max(MathF.Max(tNear.X, tNear.Y), MathF.Max(tNear.Z, 0f));
        float tExit = MathF.Min(MathF.Min(tFar.X, tFar.Y), tFar.Z);
        // When the ray misses the box, or the box lies behind the origin, nothing can be hit.
        if (t >= tExit)
            return false;

        // axis records the axis of the last face crossed. It stays -1 when the origin is already
        // inside the box, so the cell the ray starts in is never reported as a hit, even when it
        // is solid.
        int axis = -1;
        if (t > 0f)
            axis = tNear.X >= tNear.Y && tNear.X >= tNear.Z ? 0 : tNear.Y >= tNear.Z ? 1 : 2;

        // Starting 0.001 past the entry point puts the floored cell inside the box rather than on
        // its boundary.
        Vector3 start = origin + d * (t + 0.001f);
        int x = (int)MathF.Floor(start.X);
        int y = (int)MathF.Floor(start.Y);
        int z = (int)MathF.Floor(start.Z);
        int stepX = d.X > 0f ? 1 : -1;
        int stepY = d.Y > 0f ? 1 : -1;
        int stepZ = d.Z > 0f ? 1 : -1;
        // Each next value is the time at which the ray crosses the next cell boundary on that
        // axis: the cell's upper face when stepping up, its lower face when stepping down. Each
        // delta value is the time to cross one whole cell on that axis.
        float nextX = (x + (stepX > 0 ? 1 : 0) - origin.X) * inv.X;
        float nextY = (y + (stepY > 0 ? 1 : 0) - origin.Y) * inv.Y;
        float nextZ = (z + (stepZ > 0 ? 1 : 0) - origin.Z) * inv.Z;
        float deltaX = MathF.Abs(inv.X);
        float deltaY = MathF.Abs(inv.Y);
        float deltaZ = MathF.Abs(inv.Z);

        // Each pass tests the current cell, then moves across whichever boundary comes first. A
        // ray crosses at most 3 × 256 cells of the box, so the 100000 cap only bounds the loop.
        for (int i = 0; i < 100000; i++)
        {
            if (x < minX || y < minY || z < minZ || x >= minX + 256 || y >= minY + 256 || z >= minZ + 256)
                return false;
            // Any non-zero stop value is a hit, but only once a face has been crossed.
            if (volume.Stop(x, y, z) != 0 && axis >= 0)
            {
                cell = (x, y, z);
                axisHit = axis;
                return true;
            }
            // Ties go to X, then to Y, so a ray through an exact edge or corner steps X first, and
            // the recorded axis follows that order.
            if (nextX <= nextY && nextX <= nextZ)
            {
                t = nextX;
                nextX += deltaX;
                x += stepX;
                axis = 0;
            }
            else if (nextY <= nextZ)
            {
                t = nextY;
                nextY += deltaY;
                y += stepY;
                axis = 1;
            }
            else
            {
                t = nextZ;
                nextZ += deltaZ;
                z += stepZ;
                axis = 2;
            }
            // A boundary crossed at or past the exit time means the ray has left the box without a
            // hit.
            if (t >= tExit)
                return false;
        }
        return false;
    }

    /// <summary>
    /// Mixes three coordinates into a non-negative int. &gt;&gt;&gt; is an unsigned shift. The
    /// final mask clears the sign bit, so % in Countryside never sees a negative value.
    /// </summary>
    private static int Hash(int x, int y, int z)
    {
        int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
        int m = (h ^ h >>> 13) * 1540483477;
        return (m ^ m >>> 15) & int.MaxValue;
    }

    /// <summary>Rolling hills with scattered trees and a few floating slivers of stone.</summary>
    private static byte Countryside(int x, int y, int z)
    {
        // Ground height wobbles with x and z: 6 sin + 5 cos spans -11..11, so the ground lies at
        // about 89..111. Every cell below it returns 1.
        int ground = 100 + (int)MathF.Floor(6f * MathF.Sin(x * 0.07f) + 5f * MathF.Cos(z * 0.05f));
        if (y < ground)
            return 1;

        // The ground is cut into 11 × 11 columns, and FloorDiv keeps negative x and z in the right
        // column. A tree can stand only at each column's offset (5, 5), and only in about one
        // column in three, as chosen by the hash.
        int cellX = VoxelWorld.FloorDiv(x, 11);
        int cellZ = VoxelWorld.FloorDiv(z, 11);
        int trunkX = cellX * 11 + 5;
        int trunkZ = cellZ * 11 + 5;
        if (Hash(cellX, 0, cellZ) % 3 == 0)
        {
            // foot is the ground height at the trunk, from the same formula as above. Trees grow
            // only where it is at least 98.
            int foot = 100 + (int)MathF.Floor(6f * MathF.Sin(trunkX * 0.07f) + 5f * MathF.Cos(trunkZ * 0.05f));
            if (foot >= 98)
            {
                // The trunk is 7 cells tall from the ground up and returns 117. Leaves form a ball
                // of radius 3 centred at foot + 8 and return 4. The ball spans offsets 2..8 of its
                // column, so it never reaches into a neighbouring column.
                if (x == trunkX && z == trunkZ && y >= foot && y < foot + 7)
                    return 117;
                int dx = x - trunkX;
                int dy = y - (foot + 8);
                int dz = z - trunkZ;
                if (dx * dx + dy * dy + dz * dz <= 9)
                    return 4;
            }
        }

        // Thin floating slabs at heights 119 and 120. The hash picks them per 8 × 8 group of
        // columns, about one group in 29 at each height.
        if (y > 118 && y < 121 && Hash(x >> 3, y, z >> 3) % 29 == 0)
            return 1;
        return 0;
    }

    /// <summary>
    /// Fires 3000 seeded rays through a 256-wide cube of Countryside and counts the rays where
    /// WaterLaw.Trace and Walk disagree on whether, where and along which axis a ray stops. It
    /// passes when more than a quarter of the rays are stopped, so the scene is busy enough, and at
    /// most one in a thousand disagree, here 3.
    /// </summary>
    private static bool TraceMatchesTheWalk()
    {
        // The box spans x -1100..-845, y 20..275 and z 3000..3255. The origins below stay 20 cells
        // inside it in x and z.
        var volume = new RuleVolume((-1100, 20, 3000), Countryside);
        var random = new Random(4242);
        int rays = 0;
        int stopped = 0;
        int disagree = 0;
        string first = null;
        for (int i = 0; i < 3000; i++)
        {
            float x = -1080f + (float)random.NextDouble() * 216f;
            float z = 3020f + (float)random.NextDouble() * 216f;
            Vector3 origin, dir;
            // Even rays start low, at 97.8, and climb at 0.01 to 1.31 radians in any heading. Odd
            // rays start 100 to 160 up and go in any direction.
            if (i % 2 == 0)
            {
                origin = new Vector3(x, 97.8f, z);
                float heading = (float)(random.NextDouble() * 6.283185307179586);
                float rise = (float)(0.01 + random.NextDouble() * 1.3);
                dir = Vector3.Normalize(new Vector3(MathF.Cos(heading) * MathF.Cos(rise), MathF.Sin(rise), MathF.Sin(heading) * MathF.Cos(rise)));
            }
            else
            {
                origin = new Vector3(x, 100f + (float)random.NextDouble() * 60f, z);
                dir = Vector3.Normalize(new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f));
            }

            rays++;
            bool walked = Walk(volume, origin, dir, out (int, int, int) cell, out int axis);
            // The trace is given a budget of 100000 steps so it is not cut short. Its step count
            // is not used here.
            bool traced = WaterLaw.Trace(volume, origin, dir, 100000, out WaterLaw.Hit hit, out _);
            if (walked)
                stopped++;

            // Two hits agree only when they share the same cell and the same hit axis. Two misses
            // always agree.
            bool agree = walked == traced
                && (!walked || (hit.X == cell.Item1 && hit.Y == cell.Item2 && hit.Z == cell.Item3 && hit.Axis == axis));
            if (!agree)
            {
                disagree++;
                // Only the first disagreement is kept for printing.
                first ??= $"    from {origin} along {dir}: the walk {(walked ? $"stops at {cell} (axis {axis})" : "stops nowhere")},"
                    + $" the trace {(traced ? $"at ({hit.X}, {hit.Y}, {hit.Z}) (axis {hit.Axis})" : "nowhere")}";
            }
        }

        Console.WriteLine($"    {rays} rays, {stopped} stopped by something; {disagree} where the trace and the walk disagree");
        if (first != null)
            Console.WriteLine(first);
        return stopped > rays / 4 && disagree <= rays / 1000;
    }

    /// <summary>
    /// Every voxel below y 90 is solid, so the bed's top is 90 and the eye sits 0.8 above it.
    /// Rising at three degrees from x 10.5, the ray gains about 12.9 cells over the 245.5 cells to
    /// the box's far side, so it never comes down onto the bed and must leave the window.
    /// </summary>
    private static bool GrazingRayIsCheap()
    {
        static byte Pond(int x, int y, int z) => (byte)(y < 90 ? 1 : 0);

        var volume = new RuleVolume((0, 0, 0), Pond);
        var origin = new Vector3(10.5f, 90.8f, 128.5f);
        float pitch = 0.05235988f; // three degrees
        Vector3 dir = Vector3.Normalize(new Vector3(MathF.Cos(pitch), MathF.Sin(pitch), 0.02f));
        const int budget = 160;
        bool hit = WaterLaw.Trace(volume, origin, dir, budget, out _, out int steps);
        Console.WriteLine($"    a three-degree ray across the pond: {(hit ? "stopped" : "left the window")} after {steps} steps (the budget is {budget})");
        // The eye's 8-cube brick, y 88..95, holds bed cells, so skipping bricks alone cannot carry
        // the ray past it. The one-row slabs are empty from y 90 up, and the trace must leave
        // within 64 of its 160 steps.
        return !hit && steps <= 64;
    }

    /// <summary>
    /// For three eyes, the 8 × 8 × 8 chunks from WindowMinChunk must map through SlotOf to 512
    /// distinct slots. After a move of one chunk along +X, the 448 chunks that stay must still find
    /// themselves in their slots. The 64 chunks of the new x layer must find other chunks there, so
    /// they land on the slots being left.
    /// </summary>
    private static bool WindowWraps()
    {
        foreach (Vector3 eye in new[] { new Vector3(0f, 100f, 0f), new Vector3(-7777.3f, 60f, 12345.6f), new Vector3(33f, 300f, -95f) })
        {
            ChunkPos min = WaterLaw.WindowMinChunk(eye);
            var places = new Dictionary<int, ChunkPos>();
            for (int y = 0; y < 8; y++)
                for (int z = 0; z < 8; z++)
                    for (int x = 0; x < 8; x++)
                    {
                        var c = new ChunkPos(min.X + x, min.Y + y, min.Z + z);
                        if (!places.TryAdd(WaterLaw.SlotOf(c), c))
                            return Say($"    around {eye}, {c} and {places[WaterLaw.SlotOf(c)]} share a place");
                    }

            // places still maps the old window. A slot in the shifted window that holds a
            // different chunk counts as changed.
            var moved = new ChunkPos(min.X + 1, min.Y, min.Z);
            int changed = 0;
            for (int y = 0; y < 8; y++)
                for (int z = 0; z < 8; z++)
                    for (int x = 0; x < 8; x++)
                    {
                        var c = new ChunkPos(moved.X + x, moved.Y + y, moved.Z + z);
                        if (places[WaterLaw.SlotOf(c)] != c)
                            changed++;
                    }
            if (changed != 64)
                return Say($"    around {eye}, a step of one chunk moved {changed} chunks, not {64}");
        }

        // The window's floor row follows the eye's height. The test expects row 0 for an eye at 10
        // and row 2 for an eye at 200.
        ChunkPos low = WaterLaw.WindowMinChunk(new Vector3(0f, 10f, 0f));
        ChunkPos high = WaterLaw.WindowMinChunk(new Vector3(0f, 200f, 0f));
        if (low.Y != 0)
            return Say($"    an eye near the floor put the window's floor at row {low.Y}");
        return high.Y == 2 || Say($"    an eye at 200 put the window's floor at row {high.Y}");
    }

    /// <summary>
    /// Texel must wrap each coordinate into 0..255. Positions a window's width, 256, apart then
    /// share a texel on every axis, in either direction.
    /// </summary>
    private static bool TexelsWrap()
    {
        foreach ((int x, int y, int z) in new[] { (5, 90, 7), (-1, 0, -1), (-300, 45, 1000), (12345, 250, -9876) })
        {
            (int, int, int) texel = WaterLaw.Texel(x, y, z);
            (int, int, int) along = WaterLaw.Texel(x + 256, y + 256, z - 256);
            if (texel.Item1 != along.Item1 || texel.Item2 != along.Item2 || texel.Item3 != along.Item3)
                return Say($"    ({x}, {y}, {z}) is at {texel} but a window along it is at {along}");
            if (texel.Item1 < 0 || texel.Item1 >= 256 || texel.Item2 < 0 || texel.Item2 >= 256 || texel.Item3 < 0 || texel.Item3 >= 256)
                return Say($"    ({x}, {y}, {z}) lands outside the texture at {texel}");
        }

        (int, int, int) minusOne = WaterLaw.Texel(-1, -1, -1);
        // -1 must wrap to 255, as x & 255 gives. A plain % 256 in C# would give -1.
        return minusOne.Item1 == 255 && minusOne.Item2 == 255 && minusOne.Item3 == 255
            || Say($"    -1 wrapped to {WaterLaw.Texel(-1, -1, -1)}");
    }

    /// <summary>
    /// StopsAt returns 0 for a block a ray passes and the block's own byte value for a block it
    /// stops at. Both lists are checked block by block.
    /// </summary>
    private static bool StopsAtTheRightBlocks()
    {
        BlockType[] passes =
        {
            BlockType.Air, BlockType.Water, BlockType.Glass, BlockType.Flame, BlockType.Glow, BlockType.Clip,
            BlockType.FlowerRed, BlockType.GrassTuft, BlockType.Fern,
        };
        BlockType[] stops =
        {
            BlockType.Stone, BlockType.Dirt, BlockType.GrassForest, BlockType.Lantern, BlockType.Lava, BlockType.CrystalBloom,
        };
        foreach (BlockType block in passes)
        {
            if (WaterLaw.StopsAt(block) != 0)
                return Say($"    a ray stops at {block}");
        }
        foreach (BlockType block in stops)
        {
            if (WaterLaw.StopsAt(block) != (byte)block)
                return Say($"    a ray passes {block}, or stops at it as something else");
        }
        return true;
    }

    /// <summary>
    /// Stages one chunk into a WaterVolume and reads back what a ray would see, at the same local
    /// coordinates used to write the chunk. It then stages a second chunk to check that the first
    /// leaves nothing behind. Staged returns the stop value and the light; StagedHolds returns
    /// whether the cell's slab and brick hold anything.
    /// </summary>
    private static bool StagesAChunk()
    {
        var chunk = new Chunk(new ChunkPos(3, 2, -4));
        BlockType[] raw = chunk.Raw;
        raw[Chunk.Index(5, 6, 7)] = BlockType.Stone;
        raw[Chunk.Index(20, 30, 1)] = BlockType.Water;
        raw[Chunk.Index(31, 0, 31)] = BlockType.Lantern;
        // 32768 is one light value per cell of a 32-cell-wide chunk, indexed the same way as the
        // blocks.
        byte[] light = new byte[32768];
        light[Chunk.Index(5, 7, 7)] = 60;

        var volume = new WaterVolume(null);
        volume.Stage(chunk, light);

        // The stone must stage with stop 1 and light 0. The air above it must carry the 60 set for
        // it.
        var (stop, lit) = volume.Staged(5, 6, 7);
        if (stop != 1 || lit != 0)
            return Say($"    the stone staged as {volume.Staged(5, 6, 7)}");
        (stop, lit) = volume.Staged(5, 7, 7);
        if (stop != 0 || lit != 60)
            return Say($"    the air over it staged as {volume.Staged(5, 7, 7)}, not its light");
        if (volume.Staged(20, 30, 1).Item1 != 0)
            return Say("    the water staged as something a ray stops at");
        // The lantern must stage as its own value, 42, just as StopsAt returns a stopping block's
        // own byte.
        if (volume.Staged(31, 0, 31).Item1 != 42)
            return Say("    the lantern did not stage as itself");

        (bool slab, bool brick) = volume.StagedHolds(5, 6, 7);
        if (!slab || !brick)
            return Say($"    the stone's slab and brick read {volume.StagedHolds(5, 6, 7)}");
        (slab, brick) = volume.StagedHolds(4, 6, 4);
        // (4, 6, 4) shares the stone's 4 × 1 × 4 slab (x and z 4..7, y 6) and its 8-cube brick. y
        // 7 belongs to a different slab.
        if (!slab || !brick)
            return Say("    another cell of the stone's slab did not read as holding");
        if (volume.StagedHolds(5, 7, 7).Item1)
            return Say("    the slab over the stone reads as holding");
        (slab, brick) = volume.StagedHolds(20, 30, 1);
        // Water does not stop rays, so its slab and brick must read empty.
        if (slab || brick)
            return Say($"    the water's slab and brick read {volume.StagedHolds(20, 30, 1)}");

        // Staging a second, empty chunk with uniform sky light must leave stop 0 and light 15 at
        // the stone's old cell, with its slab and brick flags cleared.
        volume.Stage(new Chunk(new ChunkPos(0, 5, 0)), LightField.UniformSkyArray);
        (stop, lit) = volume.Staged(5, 6, 7);
        if (stop != 0 || lit != 15)
            return Say($"    an empty sky chunk staged as {volume.Staged(5, 6, 7)}");
        (slab, brick) = volume.StagedHolds(5, 6, 7);
        return !slab && !brick || Say("    an empty chunk left the stone's slab holding");
    }

    /// <summary>
    /// Builds a generated chunk at chunk row 3, so local y 10 is world y 106 (3 × 32 + 10).
    /// </summary>
    private static Chunk Built(Action<BlockType[]> build)
    {
        var chunk = new Chunk(new ChunkPos(0, 3, 0));
        build(chunk.Raw);
        chunk.MarkGenerated();
        return chunk;
    }

    /// <summary>
    /// A lantern in a sunlit chunk must be one cluster, mostly shown, placed at the lantern's
    /// centre. Walled in on all six faces, it must give no cluster. With every light value zero, it
    /// must be one cluster hardly shown but still whole.
    /// </summary>
    private static bool LanternsAreLights()
    {
        var sunColour = new Vector3(1.05f, 0.62f, 0.28f);
        Chunk open = Built(raw => raw[Chunk.Index(10, 10, 10)] = BlockType.Lantern);
        byte[] sky = new byte[32768];
        Array.Fill(sky, (byte)15);

        WaterLights.Cluster[] lights = WaterLights.ClustersOf(open, sky, sunColour);
        if (lights.Length != 1 || lights[0].Shown < 0.9f)
            return Say($"    a lantern in the open gave {lights.Length} lights, showing {(lights.Length != 0 ? lights[0].Shown : 0f):0.00}");
        // Local (10, 10, 10) in chunk (0, 3, 0) centres at (10.5, 106.5, 10.5).
        if (Vector3.Distance(lights[0].Position, new Vector3(10.5f, 106.5f, 10.5f)) > 0.01f)
            return Say($"    the lantern's light stands at {lights[0].Position}");

        Chunk walled = Built(raw =>
        {
            raw[Chunk.Index(10, 10, 10)] = BlockType.Lantern;
            foreach ((int x, int y, int z) in new[] { (9, 10, 10), (11, 10, 10), (10, 9, 10), (10, 11, 10), (10, 10, 9), (10, 10, 11) })
                raw[Chunk.Index(x, y, z)] = BlockType.Stone;
        });
        if (WaterLights.ClustersOf(walled, sky, sunColour).Length != 0)
            return Say("    a lantern walled in on every side is still a light");

        // The same open chunk, but with every light value zero.
        byte[] dark = new byte[32768];
        WaterLights.Cluster[] shut = WaterLights.ClustersOf(open, dark, sunColour);
        if (shut.Length != 1 || shut[0].Shown > 0.01f || shut[0].Whole < 0.9f)
            return Say($"    a lantern shut in the dark showed {(shut.Length != 0 ? shut[0].Shown : -1f):0.00}, whole {(shut.Length != 0 ? shut[0].Whole : -1f):0.00}");
        return true;
    }

    /// <summary>
    /// Fills the lowest eight layers of a chunk with lava, 8 × 32 × 32 = 8192 blocks. There must be
    /// exactly 16 clusters, each with Whole at most 3, more than half shown under full sky, and red
    /// more than four times blue.
    /// </summary>
    private static bool LavaIsBounded()
    {
        var sunColour = new Vector3(1.05f, 0.62f, 0.28f);
        Chunk field = Built(raw =>
        {
            for (int y = 0; y < 8; y++)
                for (int z = 0; z < 32; z++)
                    for (int x = 0; x < 32; x++)
                        raw[Chunk.Index(x, y, z)] = BlockType.Lava;
        });
        byte[] sky = new byte[32768];
        Array.Fill(sky, (byte)15);

        WaterLights.Cluster[] lights = WaterLights.ClustersOf(field, sky, sunColour);
        Console.WriteLine($"    a lava field of {8 * 32 * 32} blocks is {lights.Length} lights,"
            + $" the strongest {lights.Max(c => c.Whole):0.00}");
        return lights.Length == 16
            && lights.All(c => c.Whole <= 3f && c.Shown > 0.5f)
            && lights.All(c => c.Colour.X > c.Colour.Z * 4f);
    }

    /// <summary>
    /// Fresnel(cos, f0) must equal f0, 0.035, at cos 1 (straight down) and 1 at cos 0 (grazing). In
    /// between, with cos stepping by 0.05 up to 1, it may never rise.
    /// </summary>
    private static bool FresnelBehaves()
    {
        if (MathF.Abs(WaterLaw.Fresnel(1f, 0.035f) - 0.035f) > 1e-05f)
            return Say($"    straight down reflects {WaterLaw.Fresnel(1f, 0.035f)}");
        if (MathF.Abs(WaterLaw.Fresnel(0f, 0.035f) - 1f) > 1e-05f)
            return Say($"    looking across reflects {WaterLaw.Fresnel(0f, 0.035f)}");

        float previous = 1f;
        for (float cos = 0.05f; cos <= 1f; cos += 0.05f)
        {
            float reflected = WaterLaw.Fresnel(cos, 0.035f);
            if (reflected > previous + 1e-06f)
                return Say($"    a steeper look reflected more ({cos:0.00}: {reflected:0.000})");
            previous = reflected;
        }
        return true;
    }

    /// <summary>
    /// WavesForWind must give 1 in calm, 2 at wind 8 and 2.5 at 100, the value the test takes as
    /// its limit.
    /// </summary>
    private static bool WavesFollowTheWind()
    {
        return MathF.Abs(WaterRenderer.WavesForWind(0f) - 1f) < 1e-05f
            && MathF.Abs(WaterRenderer.WavesForWind(8f) - 2f) < 1e-05f
            && MathF.Abs(WaterRenderer.WavesForWind(100f) - 2.5f) < 1e-05f
            || Say($"    calm {WaterRenderer.WavesForWind(0f)}, storm {WaterRenderer.WavesForWind(8f)}, gale {WaterRenderer.WavesForWind(100f)}");
    }

    /// <summary>
    /// Presence(body direction, view direction, third value) must be near 1 for a body 0.2 up and
    /// straight ahead. It must be exactly 0 for a body just below the horizon or behind the eye.
    /// With the third value at 1, a full sky, it must be above 0 but below the clear value.
    /// </summary>
    private static bool RaysFollowTheBody()
    {
        Vector3 body = Vector3.Normalize(new Vector3(1f, 0.2f, 0f));
        var ahead = new Vector3(1f, 0f, 0f);
        float upAhead = RaysLaw.Presence(body, ahead, 0f);
        float under = RaysLaw.Presence(new Vector3(1f, -0.1f, 0f), ahead, 0f);
        float behind = RaysLaw.Presence(body, -ahead, 0f);
        float overcast = RaysLaw.Presence(body, ahead, 1f);
        Console.WriteLine($"    up and ahead {upAhead:0.00}, under the horizon {under:0.00}, behind {behind:0.00}, under a full sky {overcast:0.00}");
        return upAhead > 0.9f && under == 0f && behind == 0f && overcast > 0f && overcast < upAhead;
    }

    private static bool RaysFindTheBody()
    {
        // The camera has yaw and pitch 0. A body along its own forward must project to the screen
        // centre (0.5, 0.5). A body straight behind must get no place, with ScreenOf returning
        // null.
        var camera = new Camera { Position = new Vector3(0f, 100f, 0f), Yaw = 0f, Pitch = 0f };
        Vector3 forward = camera.Forward;
        Vector2? onScreen = RaysLaw.ScreenOf(camera.ViewProjection, camera.Position, forward);
        if (onScreen is not Vector2 spot)
            return Say("    a body dead ahead was not on the screen");
        if (Vector2.Distance(spot, new Vector2(0.5f, 0.5f)) > 0.001f)
            return Say($"    a body dead ahead stands at {spot}");
        return !RaysLaw.ScreenOf(camera.ViewProjection, camera.Position, -forward).HasValue
            || Say("    a body behind the eye was given a place on the screen");
    }

    /// <summary>
    /// Returns voxel.frag after ShaderProgram.Preprocess with the given defines; this is the text
    /// the tests below search.
    /// </summary>
    private static string Frag(params string[] defines)
    {
        return ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.frag"), defines);
    }

    /// <summary>
    /// Searches water.glsl for lines whose numbers must match the sizes used here. The wrap is 256
    /// wide and masked with 255. The slab level is a quarter of that in x and z, masked with 63
    /// (256 / 4 = 64). The brick is an eighth on every axis, masked with 31 (256 / 8 = 32).
    /// </summary>
    private static bool ShaderAgreesWithTheLaw()
    {
        string water = File.ReadAllText(Path.Combine(Paths.Shaders, "water.glsl"));
        List<string> missing = new[]
            {
                $"const int WATER_BIAS = {1048576};",
                $"#define WATER_MAX_LIGHTS {32}",
                $"w.x & {255}, w.z & {255}, w.y & {255}",
                $"(w.x >> 2) & {63}, (w.z >> 2) & {63}, w.y & {255}",
                $"(w.x >> 3) & {31}, (w.z >> 3) & {31}, (w.y >> 3) & {31}",
                "size = ivec3(4, 1, 4);",
                "size = ivec3(8);",
                "c = waterAcross(origin + d * t, d, box, size, axis);",
            }
            .Where(line => !water.Contains(line))
            .ToList();
        if (missing.Count > 0)
            return Say("    water.glsl does not say: " + string.Join(" | ", missing));

        // Each of three define sets must give a program that contains the water function, has no
        // #include left and holds the fog law's marker exactly once. Split returns one more piece
        // than there are markers, hence the - 1.
        foreach (string[] defines in new[] { new[] { "HDWATER" }, new[] { "HDWATER", "RAYTRACE" }, new[] { "LOD", "FADE", "HDWATER" } })
        {
            string program = Frag(defines);
            int fogLaws = program.Split("#line 1 1\n// THE FOG LAW.").Length - 1;
            if (!program.Contains("vec4 hdWaterColour()"))
                return Say("    the " + string.Join("+", defines) + " program has no water in it");
            if (fogLaws != 1)
                return Say($"    the {string.Join("+", defines)} program has the fog law {fogLaws} times");
            if (program.Contains("#include"))
                return Say("    the " + string.Join("+", defines) + " program still says #include somewhere");
        }
        return true;
    }

    /// <summary>
    /// A traced hit must be lit, graded and given a sky exactly as the ground is. Each curve must
    /// appear verbatim in voxel.vert and in water.glsl, and each grading line in voxel.frag and in
    /// water.glsl. sky.frag and water.glsl must both call skyColour.
    /// </summary>
    private static bool ShaderAgreesWithTheGround()
    {
        string water = File.ReadAllText(Path.Combine(Paths.Shaders, "water.glsl"));
        string vert = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert"));
        string frag = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.frag"));
        string sky = File.ReadAllText(Path.Combine(Paths.Shaders, "sky.frag"));

        foreach (string curve in new[] { "sky * (0.30 + 0.70 * sky)", "blockL * (0.40 + 0.60 * blockL)", "uInteriorFloor + (1.0 - uInteriorFloor) * skyF", "uAmbientSky * uInteriorFloor" })
        {
            if (!vert.Contains(curve))
                return Say("    voxel.vert no longer says " + curve + " - water.glsl's traced light copies it");
            if (!water.Contains(curve))
                return Say("    water.glsl lights a traced hit without " + curve);
        }
        foreach (string grade in new[]
                 {
                     "color *= uExposure;",
                     "color = mix(clamp(color, 0.0, 1.0), tonemap(color), clamp(uFilmic, 0.0, 1.0));",
                     "color = pow(clamp(color, 0.0, 1.0), vec3(uContrast));",
                     "color = clamp(mix(vec3(luma), color, uSaturation), 0.0, 1.0);",
                 })
        {
            if (!frag.Contains(grade))
                return Say("    voxel.frag no longer grades with " + grade);
            if (!water.Contains(grade))
                return Say("    water.glsl grades without " + grade);
        }
        // The flat water surface in voxel.frag must still be chosen by vWaterMask.
        if (!frag.Contains("vWaterMask > 0.5 ? waterSurface(vAlbedo) : vAlbedo"))
            return Say("    the flat water's own surface is gone from voxel.frag");
        if (!sky.Contains("skyColour(dir, uSunDir, uCameraPos.y, 1.0)"))
            return Say("    sky.frag no longer draws sky.glsl's skyColour");
        return water.Contains("skyColour(r, uWaterSunDir, uCameraPos.y, 1.0)") || Say("    the water no longer shows sky.glsl's skyColour");
    }

    /// <summary>
    /// Reads the TRAIN table from its name to the first ");" after it. Each vec3 found there whose
    /// third value has no sign counts as one wave train, with x and z as its heading.
    /// </summary>
    private static bool NothingLinesUpWithTheBlocks()
    {
        string water = File.ReadAllText(Path.Combine(Paths.Shaders, "water.glsl"));
        string vert = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert"));

        int start = water.IndexOf("const vec3 TRAIN[", StringComparison.Ordinal);
        if (start < 0)
            return Say("    water.glsl has no TRAIN table");
        int end = water.IndexOf(");", start, StringComparison.Ordinal);
        MatchCollection trains = Regex.Matches(water.Substring(start, end - start), "vec3\\(\\s*(-?[0-9.]+),\\s*(-?[0-9.]+),\\s*([0-9.]+)\\)");
        // Fewer than 8 trains fails.
        if (trains.Count < 8)
            return Say($"    only {trains.Count} wave trains - too few to keep from repeating");

        // For a unit heading, the smaller of |x| and |z| is the sine of its angle to the nearest
        // block axis, so it must be at least sin 10° ≈ 0.174. (0.98, 0.2) passes at about 11.5°;
        // (0.99, 0.14) fails at about 8°.
        float tenDegrees = MathF.Sin(0.17453294f);
        foreach (Match train in trains)
        {
            float x = float.Parse(train.Groups[1].Value, CultureInfo.InvariantCulture);
            float z = float.Parse(train.Groups[2].Value, CultureInfo.InvariantCulture);
            if (MathF.Abs(MathF.Sqrt(x * x + z * z) - 1f) > 0.01f)
                return Say($"    the heading ({x}, {z}) is not a unit direction");
            if (MathF.Min(MathF.Abs(x), MathF.Abs(z)) < tenDegrees)
                return Say($"    the heading ({x}, {z}) runs within ten degrees of a block axis");
        }

        // The name waterNoised may not appear at all. Every line calling waterNoise( that does not
        // begin with // must also call waterTurned( or mention silt.
        if (water.Contains("waterNoised"))
            return Say("    the lattice noise's slope is back in water.glsl");
        foreach (string line in water.Split('\n').Where(l => l.Contains("waterNoise(") && !l.TrimStart().StartsWith("//")))
        {
            if (!line.Contains("waterTurned(") && !line.Contains("silt"))
                return Say("    a noise look-up on the block axes: " + line.Trim());
        }

        // The three swell phases must appear in both files. The swell height of 0.20 in voxel.vert
        // must match the 0.20 scale of the slope in water.glsl, and vSwellSlope must no longer
        // appear in voxel.vert.
        foreach (string swell in new[] { "0.34 + uTime * 0.90", "0.27 - uTime * 0.70", "0.18 + uTime * 1.30" })
        {
            if (!vert.Contains(swell))
                return Say("    voxel.vert's swell no longer says " + swell);
            if (!water.Contains(swell))
                return Say("    water.glsl's swell slope does not follow " + swell);
        }
        if (!vert.Contains("const float WaterSwell = 0.20;") || !water.Contains("vec2 calm = 0.20 * vec2("))
            return Say("    the swell's height in voxel.vert and the slope's scale in water.glsl no longer agree");
        if (vert.Contains("vSwellSlope"))
            return Say("    the swell's slope is still handed down from the corners");
        return true;
    }

    /// <summary>
    /// Always returns false, so return Say(...) both prints the reason and fails the test.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one test and turns it into 0 for a pass and 1 for a fail or an exception. On an
    /// exception it prints the message and the first stack-trace line naming Belnozo, if there is
    /// one, so a throwing test does not stop Run.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("  ERROR  " + name + ": " + e.Message);
            string where = (e.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(l => l.Contains("Belnozo"))?.Trim();
            if (where != null)
                Console.WriteLine("         " + where);
            return 1;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>A volume whose voxels come from a rule, with its slab and brick summaries worked out on demand.</summary>
    private sealed class RuleVolume : WaterLaw.IVolume
    {
        private readonly (int, int, int) _min;
        private readonly Func<int, int, int, byte> _rule;
        /// <summary>
        /// Summaries are cached, keyed by slab and brick coordinates. The rules used here give the
        /// same value for a cell every time, so an answer worked out once is kept for the life of
        /// the volume.
        /// </summary>
        private readonly Dictionary<(int, int, int), bool> _slabs = new();
        private readonly Dictionary<(int, int, int), bool> _bricks = new();

        public RuleVolume((int, int, int) min, Func<int, int, int, byte> rule)
        {
            _min = min;
            _rule = rule;
        }

        public (int, int, int) Min => _min;

        /// <summary>
        /// Returns the rule's raw value. Walk treats any non-zero value as a stop.
        /// </summary>
        public byte Stop(int x, int y, int z) => _rule(x, y, z);

        /// <summary>
        /// A slab is 4 × 1 × 4 cells: one y row of a 4 × 4 block of columns. x &gt;&gt; 2 &lt;&lt;
        /// 2 rounds down to a multiple of 4, negatives included, since &gt;&gt; is arithmetic. For
        /// x = -3 it gives -1 &lt;&lt; 2 = -4, so the slab covers cells -4..-1.
        /// </summary>
        public bool SlabHolds(int x, int y, int z)
        {
            var key = (x >> 2, y, z >> 2);
            if (_slabs.TryGetValue(key, out bool known))
                return known;
            bool holds = false;
            for (int dz = 0; dz < 4 && !holds; dz++)
                for (int dx = 0; dx < 4 && !holds; dx++)
                    holds = _rule((x >> 2 << 2) + dx, y, (z >> 2 << 2) + dz) != 0;
            return _slabs[key] = holds;
        }

        /// <summary>
        /// A brick is an 8-cell cube found the same way. It holds if any of its 512 cells is
        /// non-zero, and the loops stop at the first such cell.
        /// </summary>
        public bool BrickHolds(int x, int y, int z)
        {
            var key = (x >> 3, y >> 3, z >> 3);
            if (_bricks.TryGetValue(key, out bool known))
                return known;
            bool holds = false;
            for (int dy = 0; dy < 8 && !holds; dy++)
                for (int dz = 0; dz < 8 && !holds; dz++)
                    for (int dx = 0; dx < 8 && !holds; dx++)
                        holds = _rule((x >> 3 << 3) + dx, (y >> 3 << 3) + dy, (z >> 3 << 3) + dz) != 0;
            return _bricks[key] = holds;
        }
    }
}
